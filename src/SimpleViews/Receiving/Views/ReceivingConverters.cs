using System.Globalization;

namespace Core.SimpleViews.Receiving.Views;

#region Chevron / detail-missing chip converters

/// <summary>
/// Expanded cards show an up chevron, collapsed cards a down chevron (GoogleIcons glyphs).
/// </summary>
public class BoolToChevronConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // expand_less when expanded, expand_more otherwise (null and non-bool count as collapsed).
        return value is true ? "\ue5ce" : "\ue5cf";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Status chip background: a red tint while a line still misses details, the save colour tint
/// once it is complete.
/// </summary>
public class BoolToChipColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true
            ? Colors.Red.WithAlpha(0.12f)
            : ZenColor.SaveButtonBackground.WithAlpha(0.12f);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Status chip stroke: a red outline while details are missing; a complete line gets a faint
/// outline in the save colour.
/// </summary>
public class BoolToChipStrokeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        Color color = value is true
            ? Colors.Red.WithAlpha(0.6f)
            : ZenColor.SaveButtonBackground.WithAlpha(0.35f);
        // Border.Stroke is a Brush, so the colour is wrapped when the target asks for one.
        if (targetType == typeof(Brush))
            return new SolidColorBrush(color);
        return color;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// A line missing details gets a thicker chip outline so it stands out in the list.
/// </summary>
public class BoolToChipStrokeThicknessConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? 1.5 : 1.0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Text colour on the status chip: full red while details are missing, the save colour otherwise.
/// </summary>
public class BoolToChipTextColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? Colors.Red : ZenColor.SaveButtonBackground;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Status chip icon: a warning glyph while details are missing, a check glyph once complete.
/// </summary>
public class BoolToStatusIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // error_outline / check_circle
        return value is true ? "\ue001" : "\ue86c";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

#endregion

#region Nullable expiry date converters

/// <summary>
/// DatePicker.Date cannot be null, so a missing expiry shows today. ConvertBack hands the picked
/// date back as a nullable date.
/// </summary>
public class NullableDateToDateConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is DateTime date ? date : DateTime.Today;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is DateTime date ? date : (DateTime?)null;
    }
}

/// <summary>
/// Expiry chip background: a red tint while no expiry is set, the save colour tint once it is.
/// </summary>
public class NullableDateChipBgConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is DateTime
            ? ZenColor.SaveButtonBackground.WithAlpha(0.08f)
            : Colors.Red.WithAlpha(0.08f);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Expiry chip stroke, matching the background: red without a date, the save colour with one.
/// </summary>
public class NullableDateChipStrokeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        Color color = value is DateTime
            ? ZenColor.SaveButtonBackground.WithAlpha(0.4f)
            : Colors.Red.WithAlpha(0.5f);
        if (targetType == typeof(Brush))
            return new SolidColorBrush(color);
        return color;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Expiry chip icon: an "add date" glyph while unset, an event glyph once a date is chosen.
/// </summary>
public class NullableDateIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // event / edit_calendar
        return value is DateTime ? "\ue878" : "\ue742";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Expiry chip text colour: red while unset, the save colour once a date is chosen.
/// </summary>
public class NullableDateTextColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is DateTime ? ZenColor.SaveButtonBackground : Colors.Red;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Expiry chip text: the date as MM/dd/yyyy (the format of ReceiveLineItemModel.ExpiryDisplay),
/// or a prompt while no date is set.
/// </summary>
public class NullableDateDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is DateTime date ? date.ToString("MM/dd/yyyy") : "Set expiry";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

#endregion
