/*
 * Provides one-way value converters for Move Inventory bindings. One turns any non-null value into
 * true. Two turn a "detail missing" flag into a color: red when it is set, otherwise the
 * save-button color, as a faint background or as a full text color. ConvertBack throws
 * NotSupportedException in every converter, so use them only in one-way bindings.
 */
using Core.Classes;
using Core.Data;
namespace Core.SimpleViews.MoveInventory;
/// <summary>
/// Returns true for any non-null value and false for null. One-way only: ConvertBack throws.
/// </summary>
internal class NotNullToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value != null;
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

internal class DetailMissingToColorConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true selects red. False, null or a non-bool value gets the save color, both at
    /// 12% alpha.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is true
            ? Microsoft.Maui.Graphics.Colors.Red.WithAlpha(0.12f)
            : ZenColor.SaveButtonBackground.WithAlpha(0.12f);
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

internal class DetailMissingToTextColorConverter : IValueConverter
{
    /// <summary>
    /// Same test as the background converter, but at full opacity for text.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is true
            ? Microsoft.Maui.Graphics.Colors.Red
            : ZenColor.SaveButtonBackground;
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
