/*
 * Keeps the entry's text a number in range by rewriting it from inside its own TextChanged
 * handler. TryRead is the one parser behind Value, the Max setter and those checks: it uses the
 * current culture and reads whole numbers unless AllowFractions is set. Empty text is allowed
 * while typing and becomes 0 only on Completed or Unfocused.
 */
using System.Globalization;

namespace Core.Views.Elements
{
    /// <summary>
    /// The quantity entry of an ItemPicker: accepts only a number from 0 to Max (whole numbers
    /// unless fractions are allowed); a text over Max becomes Max, and an entry left empty reads
    /// as 0 when it is submitted or loses the focus.
    /// </summary>
    public class ItemPickerEntry : Entry
    {
        /// <summary>
        /// Starts unbounded; the setter turns a negative limit into 0.
        /// </summary>
        private int _max = int.MaxValue;
        private bool _correcting;

        public int Max
        {
            get => _max;
            set
            {
                _max = value < 0 ? 0 : value;
                // Lowering Max trims a current value above it: text 15 becomes 10 when Max is set
                // to 10.
                if (TryRead(Text, out var current) && current > _max)
                {
                    Text = FormatValue(_max);
                }
            }
        }

        public bool AllowFractions { get; }

        public ItemPickerEntry(bool allowFractions = false)
        {
            AllowFractions = allowFractions;
            Keyboard = Keyboard.Numeric;
            HorizontalTextAlignment = TextAlignment.Center;
            FontSize = 20;
            // Set before the handler is attached, so this first text is not checked.
            Text = "0";
            TextChanged += OnTextChanged;
            Completed += (s, e) => FillEmpty();
            Unfocused += (s, e) => FillEmpty();
        }

        /// <summary>
        /// Empty or unreadable text reads as 0.
        /// </summary>
        public double Value => TryRead(Text, out var value) ? value : 0;

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Empty text is allowed mid-edit; FillEmpty turns it into 0 later.
            if (_correcting || string.IsNullOrEmpty(e.NewTextValue))
            {
                return;
            }

            string corrected = null;
            if (!TryRead(e.NewTextValue, out var value))
            {
                // Keeps a fraction being typed ("1.") and otherwise undoes the keystroke.
                var partial = AllowFractions && (e.NewTextValue.EndsWith(".") || e.NewTextValue.EndsWith(","))
                    && TryRead(e.NewTextValue.TrimEnd('.', ','), out _);
                // Text that does not parse is kept only when fractions are allowed and it is a
                // readable number plus one trailing separator; anything else brings back the
                // previous text, or 0 when there was none.
                if (!partial)
                {
                    corrected = e.OldTextValue ?? "0";
                }
            }
            else if (value > Max)
            {
                // Over Max snaps to Max: with Max 5, typing 57 gives 5.
                corrected = FormatValue(Max);
            }
            else if (value < 0)
            {
                // A negative number that parses becomes 0.
                corrected = "0";
            }

            if (corrected != null)
            {
                // The flag makes the handler return at once when the assignment below raises
                // TextChanged again.
                _correcting = true;
                Text = corrected;
                _correcting = false;
            }
        }

        private void FillEmpty()
        {
            if (string.IsNullOrWhiteSpace(Text))
            {
                Text = "0";
            }
        }

        private bool TryRead(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            if (AllowFractions)
            {
                // Float style accepts surrounding whitespace, a sign, a decimal separator and an
                // exponent, all in the current culture's format.
                return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
            }
            // Integer style accepts whitespace and a sign but no separator, so 2.5 fails when
            // fractions are off.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var whole))
            {
                value = whole;
                return true;
            }
            return false;
        }

        private static string FormatValue(double value)
        {
            return value.ToString(CultureInfo.CurrentCulture);
        }
    }
}
