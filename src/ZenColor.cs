/*
 * Holds the app's colours as static read-only values, built once from hex strings or MAUI's Colors
 * and grouped by where they are used. Views either set one directly or hand a light and a dark
 * pair to SetAppThemeColor, which switches with the theme. Several names have no Dark partner, and
 * some views pass one colour for both themes or use a dark-named value on its own.
 */
namespace Core
{
    /// <summary>
    /// The app's colour palette. A name ending in "Dark" is the dark-theme variant of the name
    /// without it; callers pass both to SetAppThemeColor.
    /// </summary>
    public static class ZenColor
    {
        // Brand colours
        public static readonly Color QuaralixBlue = Color.FromArgb("#1565C0");
        /// <summary>
        /// Background of ItemPicker's All button.
        /// </summary>
        public static readonly Color ZenBlueGray = Color.FromArgb("#607D8B");
        public static readonly Color ZenCharcoalGray = Color.FromArgb("#36454F");

        // Pages
        public static readonly Color PageBackground = Color.FromArgb("#F5F5F5");
        public static readonly Color PageBackgroundDark = Color.FromArgb("#121212");

        // Navigation bar and menus
        public static readonly Color NavBarBackground = Color.FromArgb("#263238");
        /// <summary>
        /// The same white instance as ButtonText, so the two match unless one is reassigned in
        /// code.
        /// </summary>
        public static readonly Color NavBarText = Colors.White;
        public static readonly Color MenuBackground = Color.FromArgb("#FFFFFF");

        // Text
        public static readonly Color LabelText = Color.FromArgb("#212121");
        public static readonly Color LabelTextDark = Color.FromArgb("#E0E0E0");
        /// <summary>
        /// Text colour of ItemPicker's buttons; SaveButtonBackground below is both the plus
        /// button's background and ZenSearchBar's camera icon colour.
        /// </summary>
        public static readonly Color ButtonText = Colors.White;

        // Buttons
        public static readonly Color SaveButtonBackground = Color.FromArgb("#F57C00");
        public static readonly Color CancelButtonBackground = Color.FromArgb("#78909C");
        public static readonly Color PopupCancelBackground = Color.FromArgb("#9E9E9E");
        /// <summary>
        /// Besides its dark-theme role, this is the fixed background of ItemPicker's minus button
        /// in either theme.
        /// </summary>
        public static readonly Color PopupCancelBackgroundDark = Color.FromArgb("#616161");

        // Entries and search bars
        public static readonly Color EntryBackground = Color.FromArgb("#FFFFFF");
        /// <summary>
        /// EntryBackground and this field are the light and dark backgrounds of ItemPickerEntry.
        /// </summary>
        public static readonly Color EntryBackgroundDark = Color.FromArgb("#2C2C2C");
        /// <summary>
        /// ZenSearchBar passes this pair and the placeholder pair below to SetAppThemeColor for its
        /// entry.
        /// </summary>
        public static readonly Color SearchBarText = Color.FromArgb("#212121");
        public static readonly Color SearchBarTextDark = Color.FromArgb("#F5F5F5");
        public static readonly Color SearchBarPlaceholder = Color.FromArgb("#757575");
        public static readonly Color SearchBarPlaceholderDark = Color.FromArgb("#9E9E9E");

        // Grids and lists
        public static readonly Color GridCellBackground = Color.FromArgb("#FFFFFF");
        public static readonly Color GridCellBackgroundDark = Color.FromArgb("#1E1E1E");
        public static readonly Color ListCellBackgroundEven = Color.FromArgb("#ECEFF1");
        public static readonly Color ListCellBackgroundEvenDark = Color.FromArgb("#252525");
        public static readonly Color ListHeaderBackground = Color.FromArgb("#CFD8DC");
        public static readonly Color ListHeaderBackgroundDark = Color.FromArgb("#37474F");
        public static readonly Color ListHeaderText = Color.FromArgb("#263238");
        public static readonly Color ListHeaderTextDark = Color.FromArgb("#ECEFF1");
        public static readonly Color ListSeperator = Color.FromArgb("#BDBDBD");
        public static readonly Color ListSeperatorDark = Color.FromArgb("#424242");
        public static readonly Color PopupLineSeperator = Color.FromArgb("#BDBDBD");
        /// <summary>
        /// Holds the same value as SaveButtonBackground but is a separate field, so changing one
        /// leaves the other as it is.
        /// </summary>
        public static readonly Color ListProgressBar = Color.FromArgb("#F57C00");

        // States
        public static readonly Color CycleCountAnomaly = Color.FromArgb("#F9A825");
    }
}
