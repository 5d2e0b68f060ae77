/*
 * Maps true to full opacity and anything else to 0.45; converting back throws.
 */
using System.Globalization;

namespace Core.SimpleViews.Picking.Views;

class BoolToOpacityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c) => value is true ? 1.0 : 0.45;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
