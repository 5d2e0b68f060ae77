/*
 * Runs the serial-number scan list used when moving inventory, capped at a given quantity. Each
 * scanned text is trimmed, uppercased and cleared from the search bar. It is dropped if it is
 * empty or the list is full, rejected if already listed or absent from the available serials, and
 * otherwise inserted at the top. The row collection comes from the caller and is changed in place,
 * so the caller sees every add and remove. Every change refreshes the count label.
 */
using Core.Data;
using Core.Elements;

namespace Core.Views.Elements
{
    public class MoveInventorySerialLayout : SerialLayout
    {
        double quantity;
        List<Serial> AvailableSerials;
        ZenObservableCollection<SerialViewModelContainer> Serials;
        public ZenSearchBar SearchBar { get => SerialScan; }

        /// <summary>
        /// Ends with UpdateCount so the label shows the count from the start, for example 0 of 3.
        /// </summary>
        public MoveInventorySerialLayout(List<Serial> availableSerials, double qty, ZenObservableCollection<SerialViewModelContainer> serials)
        {
            this.Serials = serials;
            AvailableSerials = availableSerials;
            SerialListView.ItemsSource = Serials;
            SerialListView.ItemTemplate = new DataTemplate(typeof(SerialListCell));
            SerialListView.AutomationId = AutomationIDs.MoveInventoryPageIds.SerialListView;
            _CloseButton.AutomationId = AutomationIDs.MoveInventoryPageIds.SerialCloseButton;

            quantity = qty;
            SerialScan.AutomationId = AutomationIDs.MoveInventoryPageIds.SerialSearchBar;

            UpdateCount();
        }
        protected override void AddSerial()
        {
            if (!string.IsNullOrEmpty(SerialScan.Text))
            {
                SerialScan.Text = SerialScan.Text.Trim();
            }
            // The serial lookup compares with exact equality, so after " ab12 " becomes "AB12" it
            // matches only an available serialno stored as "AB12".
            var serialNo = SerialScan.Text?.ToUpper();
            // Clearing before the checks leaves the field empty for the next scan, even when this
            // input is rejected.
            SerialScan.Text = "";
            // Once the count equals quantity, further scans are dropped with no label change and
            // no refocus.
            if (string.IsNullOrEmpty(serialNo) || Serials.Count == quantity)
            {
                return;
            }

            var dup = false;
            foreach (var svm in Serials)
            {
                if (svm.SVM.SerialNumber == serialNo)
                {
                    ResultLabel.Text = mAlreadyScanned;
                    dup = true;
                    break;
                }
            }
            if (!dup)
            {
                var foundItem = AvailableSerials.FirstOrDefault(s => s.serialno == serialNo);
                if (foundItem == null)
                {
                   ResultLabel.Text = mSerialNotFound;
                }
                else
                {
                    // Each row's command calls RemoveSerial with that row's serial number.
                    var svm = new SerialViewModel(serialNo, new Command<string>((s) => { RemoveSerial(s); }), AutomationIDs.MoveInventoryPageIds.StockSerial(serialNo));
                    // Index 0 keeps the newest scan at the top of the list.
                    Serials.Insert(0, new SerialViewModelContainer(serialNo, svm));
                    UpdateCount();
                }
            }
            SerialScan.Entry.Focus();
        }
        /// <summary>
        /// Removes the first row whose serial matches, and does nothing when none matches; the
        /// count is refreshed only when a row was actually removed.
        /// </summary>
        protected override void RemoveSerial(string serialNo)
        {
            SerialViewModelContainer? removedItem = null;
            foreach (var svm in Serials)
            {
                if (svm.SVM.SerialNumber == serialNo)
                {
                    removedItem = svm;
                    break;
                }
            }
            if (removedItem != null && Serials.Remove(removedItem))
            {
                UpdateCount();
            }
        }

        private void UpdateCount()
        {
            ResultLabel.Text = string.Format(mResults, mSerialNumber, Serials.Count, quantity);
            // For example, 3 scanned against a quantity of 3 appends the limit-reached text.
            if (Serials.Count == quantity) ResultLabel.Text += " " + mLimitReached;
        }

        /// <summary>
        /// Unfocus is run on the main thread, so callers on other threads can use this.
        /// </summary>
        public async Task RemoveSearchFocus()
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                SerialScan.Unfocus();
            });
        }
    }
}
