using Core.Elements;
using Core.Rest;
using Core.Views;

namespace Core
{
    // The other version's pages, named only by legacy code (the one-to-one toolbar toggle in
    // Views/SettingsToolBarMenu.cs, Classes/QuantityLabelUtility.cs and the legacy list cells).
    // The current version does their work in SimpleViews (ReceivePage, ReceiveWithoutPOPage,
    // PickItemPage); these hold only the static members that legacy code reads, and nothing opens
    // them.

    /// <summary>
    /// Legacy purchase-order receive page.
    /// </summary>
    public class ReceivePOPage : ContentPage
    {
        public static ImprovedComboBox<Core.Data.ItemMaster> itemSearchBar;
    }

    /// <summary>
    /// Legacy receive-without-PO item page.
    /// </summary>
    public class ReceiveWithoutPOItemsPage : ContentPage
    {
        public static ImprovedComboBox<Core.Data.ItemMaster> itemSearchBar;
    }

    /// <summary>
    /// Legacy customer-order pick page.
    /// </summary>
    public class PickCOPage : ContentPage
    {
        public static ImprovedComboBox<CustomerOrderItemAllocation> orderSearchBar;
        public static DataListLoadable<CustomerOrderItemAllocation> CustomerOrderItemList;
    }

    /// <summary>
    /// Legacy transfer-order pick page.
    /// </summary>
    public class PickTOPage : ContentPage
    {
        public static ImprovedComboBox<TransferOrderItemAllocation> orderSearchBar;
        public static DataListLoadable<TransferOrderItemAllocation> TransferOrderItemList;
    }

    /// <summary>
    /// Legacy pick-list page, as Elements/PickDataListCell.cs reads it (that file names it
    /// PickingPage): the list's screen mode and the orders seen fully picked. Named apart so it
    /// doesn't shadow SimpleViews' PickingPage.
    /// </summary>
    public class LegacyPickingPage : ContentPage
    {
        public static string ScreenMode;
        public static ZenObservableCollection<OrderProgress> percentComplete = new ZenObservableCollection<OrderProgress>();
        public static ZenObservableCollection<OrderProgress> transferPercentComplete = new ZenObservableCollection<OrderProgress>();
    }
}
