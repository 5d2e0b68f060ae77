/*
 * Holds one received line (location, serial or lot data, expiry and quantity) and builds a
 * one-line summary of it in DisplayText. Changing Quantity notifies listeners for both Quantity
 * and DisplayText, so a bound summary picks up the new count.
 */
using Core.Classes;

namespace Core.SimpleViews.Receiving.Models
{
    public class ReceivedEntryModel : ZenModel
    {
        /// <summary>
        /// A new entry starts at a quantity of one rather than zero.
        /// </summary>
        private double _quantity = 1;

        public string? SerialNumber { get; set; }
        public string? LotNumber { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string LocationName { get; set; } = "";

        public List<string> SerialNumbers { get; set; } = new();

        public double Quantity
        {
            get => _quantity;
            set
            {
                // Listeners are notified only when the value actually differs. DisplayText is
                // notified too because its text includes the quantity.
                if (_quantity != value)
                {
                    _quantity = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayText));
                }
            }
        }
        public int LocationId { get; set; }

        public string DisplayText
        {
            get
            {
                var parts = new List<string>();

                if (!string.IsNullOrEmpty(LocationName))
                    parts.Add(LocationName);

                // The SerialNumbers list is used only when it holds two or more entries. With zero
                // or one entry, the single SerialNumber property is shown instead.
                if (SerialNumbers.Count > 1)
                    parts.Add($"SN: {string.Join(", ", SerialNumbers)}");
                else if (!string.IsNullOrEmpty(SerialNumber))
                    parts.Add($"SN: {SerialNumber}");

                if (!string.IsNullOrEmpty(LotNumber))
                    parts.Add($"Lot: {LotNumber}");

                if (ExpirationDate.HasValue)
                    parts.Add($"Exp: {ExpirationDate.Value:MM/dd/yy}");

                if (parts.Count == 0)
                    parts.Add($"Qty: {Quantity:F0}");
                else
                    parts.Add($"Qty: {Quantity:F0}");

                // For example, LocationName "A1", LotNumber "L7" and Quantity 2.4 give "A1 · Lot:
                // L7 · Qty: 2", because F0 rounds to a whole number.
                return string.Join(" · ", parts);
            }
        }
    }
}
