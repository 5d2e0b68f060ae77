/*
 * Plain data holders for the dashboard: one stat card (title, value text, icon glyph, accent
 * colour, loading flag) and one quick-action tile naming a page type. Their properties raise no
 * change notifications.
 */
using System.Runtime.CompilerServices;

namespace Core.SimpleViews.Dashboard.ViewModels;

public class DashboardStatVm
{
    public string Title { get; set; } = "";
    public string Value { get; set; } = "—";
    public string Icon { get; set; } = "";
    public Color AccentColor { get; set; } = Colors.Gray;
    public bool IsLoading { get; set; } = true;
}

public class DashboardNavItemVm
{
    public string Title { get; set; } = "";
    public string Icon { get; set; } = "";
    public Color AccentColor { get; set; } = Colors.Gray;
    public Type PageType { get; set; } = typeof(object);
}
