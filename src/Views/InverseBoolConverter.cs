using System.Globalization;

namespace Core.Views
{
    /// <summary>
    /// true ↔ false, both ways (e.g. IsEnabled bound to IsBusy). A value that is not a bool
    /// counts as false, so it converts to true.
    /// </summary>
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }
    }
}
