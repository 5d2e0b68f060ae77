/*
 * Defines a bare card-style grid with the themed cell background, a fixed requested height of 120
 * and tight spacing, but no rows, columns or children of its own. Setup later fills in the row and
 * column definitions for the chosen orientation. Placing content in those cells and reading the
 * public override and edge fields are left to the code that creates the card.
 */
using Core.Elements;

namespace Core
{
    internal class ItemCard : Grid
    {
        public bool childLocationOverride = false;

        public int left;
        public int right;
        public int top;
        public int bottom;

        public bool receiveOverride = false;

        /// <summary>
        /// Sets only appearance and sizing; the grid has no definitions until Setup runs.
        /// </summary>
        public ItemCard()
        {
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);
            HorizontalOptions = LayoutOptions.Fill;
            // Only the top gets padding, 5 units, so content reaches the sides and bottom of the
            // card.
            Padding = new Thickness(0, 5, 0, 0);
            HeightRequest = 120;
            ColumnSpacing = 0;
            // A spacing of −1 draws neighbouring rows one unit into each other rather than leaving
            // a gap between them.
            RowSpacing = -1;
        }

        /// <summary>
        /// Calling it again replaces both definition collections, so children keep their row and
        /// column numbers but land in the new grid.
        /// </summary>
        public void Setup(String mode)
        {
            // The comparison is exact and case-sensitive: only "Landscape" gives twelve columns,
            // any other string, including null, gives six.
            if (mode == "Landscape")
            {
                ColumnDefinitions = new ColumnDefinitionCollection()
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                };
                // Five full rows plus a 0.25 star row total 5.25 stars, so the last row takes
                // about 4.8% of the available height and each other row about 19%.
                RowDefinitions = new RowDefinitionCollection()
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(0.25, GridUnitType.Star) },
                };
            }
            else
            {
                // Six equal columns give each one about 16.7% of the width, where landscape gives
                // each of twelve about 8.3%.
                ColumnDefinitions = new ColumnDefinitionCollection()
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                };
                RowDefinitions = new RowDefinitionCollection()
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(0.25, GridUnitType.Star) },
                };
            }
        }

    }
}
