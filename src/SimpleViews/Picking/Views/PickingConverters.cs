using System.Globalization;
using Core.ZenLocalization;

namespace Core.SimpleViews.Picking.Views
{
    /// <summary>
    /// The claim button shows "Unclaim" while the order is claimed by this user (CanPick true), and
    /// "Claim" otherwise.
    /// </summary>
    public class BoolToClaimTextConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is true ? "Unclaim" : ZenStrings.Claim;

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// True for a null value, so a placeholder shows only while there is nothing to display.
    /// </summary>
    public class NullToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c) => value is null;

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Full opacity while another entry can be added, dimmed once the item is full.
    /// </summary>
    public class CanAddEntryOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c) => value is true ? 1.0 : 0.4;

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }
}
