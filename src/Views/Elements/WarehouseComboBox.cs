using Core.Data;

namespace Core.Views.Elements
{
    /// <summary>
    /// An MVVMComboBox over the warehouses, shown and searched by name; with
    /// excludeCurrentWarehouse the logged-in user's current warehouse is left out (a transfer
    /// request asks another warehouse for stock). SelectedWhid is 0 while none is chosen.
    /// </summary>
    public class WarehouseComboBox : MVVMComboBox
    {
        public int SelectedWhid => (SelectedItem as Warehouse)?.whid ?? 0;

        public WarehouseComboBox(bool excludeCurrentWarehouse)
        {
            DisplayMemberPath = nameof(Warehouse.whname);
            IdMemberPath = nameof(Warehouse.whid);
            BarcodeType = "WHID";
            IncludeBarcode = true;
            ClearTextAfterSelectionOrScan = false;
            Placeholder = string.Format(ZenLocalization.ZenStrings.SelectWarehouse, Core.Lang.Lexicon.GetConcept("WAREHOUSE", false));

            var warehouses = WarehouseDataAccess.GetWarehouses() ?? new List<Warehouse>();
            if (excludeCurrentWarehouse && App.LoggedInUser != null)
            {
                warehouses = warehouses.Where(w => w.whid != App.LoggedInUser.whid).ToList();
            }
            ItemsSource = warehouses;
        }

        /// <summary>
        /// Takes the focus from the entry and commits what was typed, so a warehouse name typed
        /// in full counts as chosen.
        /// </summary>
        public void UnfocusEntry()
        {
            SearchEntry.Unfocus();
            CommitTypedText();
        }
    }
}
