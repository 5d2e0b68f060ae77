/*
 * Builds a data-list row in code: a three-column grid whose labels are bound by property name to
 * the row's CycleCountId, DateStarted and LocationListString.
 */
namespace Core.Elements
{
    /// <summary>
    /// Row of CycleDataListLoadable: the count's number, the date it started and its locations,
    /// in the header's columns (1, 2 and 3 stars).
    /// </summary>
    public class CycleCountDataListCell : ViewCell
    {
        public CycleCountDataListCell()
        {
            // The columns split the width 1:2:3; in a 360-wide row, for example, they get 60, 120
            // and 180 units.
            DataListCellGrid grid = new DataListCellGrid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) },
                }
            };
            // Every row uses the even background, in its light and dark variants.
            grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

            DataListCellLabel number = new DataListCellLabel { Padding = new Thickness(10, 0, 0, 0) };
            DataListCellLabel started = new DataListCellLabel();
            DataListCellLabel locations = new DataListCellLabel();
            foreach (DataListCellLabel label in new[] { number, started, locations })
                label.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            // The bindings name properties as strings, so renaming a property leaves its column
            // empty with no build error.
            number.SetBinding(Label.TextProperty, "CycleCountId");
            // Dates show as a two-digit month, a two-digit day and a four-digit year.
            started.SetBinding(Label.TextProperty, "DateStarted", stringFormat: "{0:MM/dd/yyyy}");
            locations.SetBinding(Label.TextProperty, "LocationListString");

            grid.Add(number, 0, 0);
            grid.Add(started, 1, 0);
            grid.Add(locations, 2, 0);
            View = grid;
        }
    }
}
