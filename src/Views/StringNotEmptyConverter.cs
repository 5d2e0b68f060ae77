using System.Globalization;

namespace Core.Views
{
    /// <summary>
    /// True when the value, as text, has any character other than white space (e.g. IsVisible
    /// of a chip bound to an optional text).
    /// </summary>
    public class StringNotEmptyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrWhiteSpace(value?.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
