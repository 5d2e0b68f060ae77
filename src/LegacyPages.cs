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
}
