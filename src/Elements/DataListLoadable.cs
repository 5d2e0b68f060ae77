namespace Core.Elements
{
    /// <summary>
    /// A list that loads its rows itself: an optional header grid in row 0 and a ListView in row
    /// 1. A subclass sets the header's columns and labels, the table's row template, and fills
    /// the table in LoadDataListAsync (typically awaiting _AsyncAction).
    /// </summary>
    public abstract class DataListLoadable<T> : Grid
    {
        protected Grid _Header;
        protected ListView _Table;
        protected Task<List<T>> _AsyncAction;

        /// <summary>
        /// The rows the table shows now.
        /// </summary>
        public List<T> _Items => _Table.ItemsSource?.OfType<T>().ToList() ?? new List<T>();

        protected DataListLoadable(ListViewCachingStrategy cachingStrategy, bool hasHeader = true)
        {
            RowSpacing = 0;
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = hasHeader ? GridLength.Auto : new GridLength(0) },
                new RowDefinition { Height = GridLength.Star }
            };

            _Header = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                IsVisible = hasHeader
            };

            _Table = new ListView(cachingStrategy)
            {
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                SelectionMode = ListViewSelectionMode.Single,
                VerticalOptions = LayoutOptions.Fill
            };

            this.Add(_Header, 0, 0);
            this.Add(_Table, 0, 1);
        }

        /// <summary>
        /// Loads the rows into the table.
        /// </summary>
        public abstract Task LoadDataListAsync();
    }
}
