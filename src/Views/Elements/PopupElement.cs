/*
 * Builds a modal page whose root grid layers a transparent tap target under a centred card, so a
 * tap beside the card reaches the background and a tap on it reaches the card. Inside the card, an
 * auto row holds the optional close button and a star row holds the content. Both tap handlers and
 * outside callers go through ClosePopupElement, which pops this page from the modal stack once.
 */
namespace Core.Views.Elements
{
    /// <summary>
    /// A modal page that shows a view as a card over a dimmed background. With
    /// closeOnBackgroundTap a tap beside the card closes it; with showCloseButton the card has a
    /// close button. Push it with PushModalAsync and close it with ClosePopupElement.
    /// </summary>
    public class PopupElement : ContentPage
    {
        private bool _closing;

        public View PopupContent { get; }

        public PopupElement(View content, bool closeOnBackgroundTap = true, bool showCloseButton = true)
        {
            PopupContent = content;
            // Half-transparent black dims whatever shows through behind the page; the padding
            // keeps the card off the screen edges.
            BackgroundColor = Colors.Black.WithAlpha(0.5f);
            Padding = new Thickness(20, 40);

            // The card fills the width up to 600 units and centres vertically; a stroke thickness
            // of 0 draws no outline.
            var card = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Padding = new Thickness(12),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill,
                MaximumWidthRequest = 600
            };
            card.SetAppThemeColor(Border.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            var cardLayout = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                }
            };

            if (showCloseButton)
            {
                // An icon-font label rather than a Button, so taps reach it through a gesture
                // recognizer.
                var closeButton = new Label
                {
                    Text = "\ue5cd", // close
                    FontFamily = "GoogleIcons",
                    FontSize = 24,
                    HorizontalOptions = LayoutOptions.End,
                    AutomationId = "PopupCloseButton"
                };
                closeButton.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
                var closeTap = new TapGestureRecognizer();
                closeTap.Tapped += async (s, e) => await ClosePopupElement();
                closeButton.GestureRecognizers.Add(closeTap);
                cardLayout.Add(closeButton, 0, 0);
            }

            // With null content the card holds only the close row.
            if (content != null)
            {
                cardLayout.Add(content, 0, 1);
            }
            card.Content = cardLayout;

            var root = new Grid();
            if (closeOnBackgroundTap)
            {
                // Added before the card, so the card is drawn above it and keeps its own taps.
                var background = new BoxView { Color = Colors.Transparent };
                var backgroundTap = new TapGestureRecognizer();
                backgroundTap.Tapped += async (s, e) => await ClosePopupElement();
                background.GestureRecognizers.Add(backgroundTap);
                root.Add(background);
            }
            root.Add(card);

            Content = root;
        }

        /// <summary>
        /// Closes the popup when it is still open; a second call while closing does nothing.
        /// </summary>
        public async Task ClosePopupElement()
        {
            // Returns while a close is running or once the page is off the modal stack, so quick
            // repeated taps pop once and never pop another page.
            if (_closing || !Navigation.ModalStack.Contains(this))
            {
                return;
            }
            _closing = true;
            try
            {
                await Navigation.PopModalAsync(true);
            }
            finally
            {
                // Cleared after the pop even if it throws, so a failed close can be tried again.
                _closing = false;
            }
        }
    }
}
