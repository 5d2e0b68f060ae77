using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Core.Rest
{
    /// <summary>
    /// One expected stock line of a cycle-count location (item, lot, expiry, serial and the
    /// expected quantity), as the web service sends it in CycleCountLocation.Items. The counting
    /// screens write the counted values (Found, Damaged, ...) on the same object, and the list
    /// cells bind to it, so changes are notified.
    /// </summary>
    public class ItemMaster : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int IMasterId { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public string LotNumber { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string Serial { get; set; }
        public int Expected { get; set; }

        private int found;
        public int Found
        {
            get => found;
            set => SetField(ref found, value);
        }

        private int damaged;
        public int Damaged
        {
            get => damaged;
            set => SetField(ref damaged, value);
        }

        /// <summary>
        /// Non-zero when the line is flagged as an anomaly; the list shows it in warning colours.
        /// </summary>
        private int anomaly;
        public int Anomaly
        {
            get => anomaly;
            set => SetField(ref anomaly, value);
        }

        /// <summary>
        /// 1 for an item that was found but not expected at the location.
        /// </summary>
        public int Unexpected { get; set; }

        #region Set by the counting screens

        private bool accountedForInCycleCount;
        public bool AccountedForInCycleCount
        {
            get => accountedForInCycleCount;
            set => SetField(ref accountedForInCycleCount, value);
        }

        private string foundString;
        public string FoundString
        {
            get => foundString;
            set => SetField(ref foundString, value);
        }

        #endregion

        public ItemMaster()
        {

        }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
