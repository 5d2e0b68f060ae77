/*
 * Draws one receivable row as three labels showing its id, an icon glyph and its supplier or
 * warehouse, each bound by property name to the row's binding context. Colours follow the light or
 * dark theme, with grid and label backgrounds matching so no seams show.
 */
using Core.Classes;
using Core.Helpers;
using Core.Lang;
using Core.Rest;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Core.Elements
{
    public class ReceiveDataListCell : ViewCell
    {
        public DataListCellLabel numberLabel;
        public DataListCellLabel supplierLabel;
        public DataListCellLabel materialIcon;
        /// <summary>
        /// Holds the number label with 10 units of left padding; the grid places this view, not the
        /// label, in the first column.
        /// </summary>
        public ContentView cv;

        public ReceiveDataListCell()
        {
            var listGrid = new DataListCellGrid();
            listGrid.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
            // Star widths 1, .5 and 1 split the row 40%, 20% and 40%.
            listGrid.ColumnDefinitions =
            [
                    new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    },
                    new ColumnDefinition
                    {
                        Width = new GridLength(.5, GridUnitType.Star)
                    },
                    new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    }
                ];
            numberLabel = new DataListCellLabel();
            materialIcon = new DataListCellLabel();
            supplierLabel = new DataListCellLabel();

            numberLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
            materialIcon.HorizontalOptions = LayoutOptions.CenterAndExpand;
            supplierLabel.HorizontalOptions = LayoutOptions.StartAndExpand;

            numberLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            numberLabel.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

            materialIcon.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            materialIcon.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

            supplierLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            supplierLabel.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

            cv = new ContentView();
            cv.Content = numberLabel;
            cv.Padding = new Thickness(10, 0, 0, 0);

            numberLabel.SetBinding(Label.TextProperty, "AltId");
            materialIcon.SetBinding(Label.TextProperty, "MaterialIcon");
            // The bound object needs AltId, MaterialIcon and SupplierOrWarehouse properties for
            // these labels to show text.
            supplierLabel.SetBinding(Label.TextProperty, "SupplierOrWarehouse");

            // MaterialIcon text is drawn with the GoogleIcons font rather than the default one.
            materialIcon.FontFamily = "GoogleIcons";
            listGrid.ColumnSpacing = 0.0;
            listGrid.RowSpacing = 0.0;
            listGrid.Add(cv, 0, 0);
            listGrid.Add(materialIcon, 1, 0);
            listGrid.Add(supplierLabel, 2, 0);
            this.View = listGrid;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The explicit cast throws InvalidCastException when the binding context is not a
            // Receivable; a null context passes.
            Receivable receivable = (Receivable)BindingContext;
        }
    }
}
