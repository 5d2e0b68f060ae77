/*
 * Each child is fitted when it is added and again whenever its Column, Row or their spans change,
 * via the PropertyChanged subscription; FitChild only ever adds definitions. Removing a child
 * unsubscribes it but leaves every column and row in place, so the grid never shrinks.
 */
namespace Core.Views.Elements.DataLists.Cells
{
    /// <summary>
    /// A grid that grows to fit its children: a child placed in a column or row past the defined
    /// ones adds star columns or auto rows up to it, so callers can place views without writing
    /// every definition first. With startWithColumn the grid begins with one star column.
    /// </summary>
    public class ZenGrid : Grid
    {
        public ZenGrid(bool startWithColumn = false)
        {
            RowSpacing = 0;
            ColumnSpacing = 0;
            if (startWithColumn)
            {
                AddColumn();
            }
        }

        public void AddColumn(double width = 1, GridUnitType type = GridUnitType.Star)
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, type) });
        }

        public void AddRow(double height = 1, GridUnitType type = GridUnitType.Auto)
        {
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(height, type) });
        }

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            // The subscription lets a later Grid.SetColumn or SetRow on an added child still grow
            // the grid.
            if (child is BindableObject bindable)
            {
                bindable.PropertyChanged += OnChildPropertyChanged;
                FitChild(bindable);
            }
        }

        protected override void OnChildRemoved(Element child, int oldLogicalIndex)
        {
            base.OnChildRemoved(child, oldLogicalIndex);
            if (child is BindableObject bindable)
            {
                bindable.PropertyChanged -= OnChildPropertyChanged;
            }
        }

        /// <summary>
        /// Other property changes are ignored, so a text or colour change never adds definitions.
        /// </summary>
        private void OnChildPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is BindableObject bindable
                && (e.PropertyName == ColumnProperty.PropertyName || e.PropertyName == RowProperty.PropertyName
                    || e.PropertyName == ColumnSpanProperty.PropertyName || e.PropertyName == RowSpanProperty.PropertyName))
            {
                FitChild(bindable);
            }
        }

        private void FitChild(BindableObject child)
        {
            // Example: a child at column 2 with span 1 needs 3, so an empty grid gets three star
            // columns.
            var neededColumns = GetColumn(child) + GetColumnSpan(child);
            // A single child at column 0, span 1, on a grid with no definitions is left alone,
            // since the grid then lays out as one implicit column. Once any definition exists, the
            // count is topped up.
            if (neededColumns > 1 || ColumnDefinitions.Count > 0)
            {
                while (ColumnDefinitions.Count < neededColumns)
                {
                    AddColumn();
                }
            }

            var neededRows = GetRow(child) + GetRowSpan(child);
            if (neededRows > 1 || RowDefinitions.Count > 0)
            {
                while (RowDefinitions.Count < neededRows)
                {
                    AddRow();
                }
            }
        }
    }
}
