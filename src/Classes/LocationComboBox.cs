using Core.Data;
using Core.Views;

namespace Core.Classes
{
    /// <summary>
    /// An MVVMComboBox over the stock locations the page gives it, shown and searched by name. A typed barcode of any type selects the location
    /// with that id; a scanned or typed name selects the location of that name.
    /// </summary>
    public class LocationComboBox : MVVMComboBox
    {
        private bool _includeClearButton = true;

        /// <summary>
        /// After a selection the entry takes the focus again, ready for the next scan.
        /// </summary>
        public bool FocusSelfAfterSelection { get; set; } = true;

        /// <summary>
        /// Shows a button that clears the chosen location.
        /// </summary>
        public bool IncludeClearButton
        {
            get => _includeClearButton;
            set
            {
                _includeClearButton = value;
                SetClearButtonEnabled(value);
            }
        }

        public LocationComboBox()
        {
            DisplayMemberPath = nameof(InvLocation.ilname);
            IdMemberPath = nameof(InvLocation.ilid);
            Placeholder = Core.ZenLocalization.ZenStrings.ScanOrSearchLocation;
            IncludeBarcode = true;
            SetClearButtonEnabled(true);
            FilterFunction = (item, text) => item is InvLocation loc
                && ((loc.ilname?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (loc.ildescription?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false));
            ExactMatchFunction = (item, text) => item is InvLocation loc
                && string.Equals(loc.ilname?.Trim(), text?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        protected override void OnAfterSelection(object item)
        {
            if (FocusSelfAfterSelection)
            {
                SetEntryFocus();
            }
        }
    }
}
