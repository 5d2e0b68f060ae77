// Stand-in for the CommunityToolkit.Maui package, which no registry here serves.
// Only the members that the app calls: AvatarView, StatusBarBehavior, StatusBarStyle and ToObservableCollection.
using System.Collections.ObjectModel;

namespace CommunityToolkit.Maui.Views
{
    /// <summary>A round view that shows an image, or its text (initials) when there is no image.</summary>
    public class AvatarView : Border
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(AvatarView), string.Empty, propertyChanged: (b, o, n) => ((AvatarView)b).Refresh());
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(AvatarView), Colors.Black, propertyChanged: (b, o, n) => ((AvatarView)b).label.TextColor = (Color)n);
        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(AvatarView), null, propertyChanged: (b, o, n) => ((AvatarView)b).Refresh());

        readonly Label label = new() { HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
        readonly Image image = new() { Aspect = Aspect.AspectFill };

        public AvatarView() => Refresh();

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
        public double FontSize { get => label.FontSize; set => label.FontSize = value; }
        public FontAttributes FontAttributes { get => label.FontAttributes; set => label.FontAttributes = value; }
        public CornerRadius CornerRadius { get; set; }

        void Refresh()
        {
            label.Text = Text;
            image.Source = ImageSource;
            Content = ImageSource == null ? label : image;
        }
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum StatusBarStyle { Default, LightContent, DarkContent }
}

namespace CommunityToolkit.Maui.Behaviors
{
    /// <summary>Holds the colour and style of the phone's status bar; the phone host has no status bar to paint.</summary>
    public class StatusBarBehavior : Behavior<Page>
    {
        public Color StatusBarColor { get; set; }
        public CommunityToolkit.Maui.Core.StatusBarStyle StatusBarStyle { get; set; }
    }
}

namespace CommunityToolkit.Maui.Core.Extensions
{
    public static class ObservableCollectionExtensions
    {
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source) => new(source);
    }
}
