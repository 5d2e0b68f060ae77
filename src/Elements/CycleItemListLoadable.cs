using Core.Rest;

namespace Core.Elements
{
    /// <summary>
    /// The other version's list of the items counted at one cycle-count location, one
    /// CycleCountItemListCell a row. CountModal adds an item to it when the item is counted as new.
    /// </summary>
    public class CycleItemListLoadable : DataListLoadable<ItemMaster>
    {
        public CycleItemListLoadable() : base(ListViewCachingStrategy.RecycleElement, false)
        {
            _Table.ItemTemplate = new DataTemplate(typeof(CycleCountItemListCell));
        }

        public override async Task LoadDataListAsync()
        {
            if (_AsyncAction != null)
                _Table.ItemsSource = await _AsyncAction;
        }

        /// <summary>
        /// Adds the item as the last row.
        /// </summary>
        public Task AddItem(ItemMaster item)
        {
            List<ItemMaster> items = _Items;
            items.Add(item);
            _Table.ItemsSource = items;
            return Task.CompletedTask;
        }
    }
}
