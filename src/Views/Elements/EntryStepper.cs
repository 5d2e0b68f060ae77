/*
 * A numeric input control that places an Entry between a minus and a plus Button in a Grid inside
 * a Border, and keeps the Entry text in step with a two-way bindable Value. Changes to Value go to
 * PaintFromValue, which clamps to Minimum..Maximum, rounds when IsInteger, enables or disables the
 * buttons and writes the text. Typed text flows back through a soft check on each keystroke and a
 * commit on Completed or Unfocused. The shared _updating flag stops these paths from feeding each
 * other. Holding a button starts an async loop that nudges Value on the main thread until release.
 */
using Microsoft.Maui.Controls.Shapes;
using System.Globalization;

namespace Core.Views.Elements {
    public class EntryStepper : ContentView {
        // ---------- Bindable Properties ----------
        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(double), typeof(EntryStepper), 0d,
                BindingMode.TwoWay, propertyChanged: OnValueChanged);

        /// <summary>
        /// Changing Minimum or Maximum runs OnMinMaxChanged, which writes a clamped Value back to
        /// the binding and then repaints.
        /// </summary>
        public static readonly BindableProperty MinimumProperty =
            BindableProperty.Create(nameof(Minimum), typeof(double), typeof(EntryStepper), 0d,
                BindingMode.OneWay, propertyChanged: OnMinMaxChanged);

        /// <summary>
        /// With the default Minimum of 0 this gives a 0..100 range.
        /// </summary>
        public static readonly BindableProperty MaximumProperty =
            BindableProperty.Create(nameof(Maximum), typeof(double), typeof(EntryStepper), 100d,
                BindingMode.OneWay, propertyChanged: OnMinMaxChanged);

        /// <summary>
        /// There is no change handler: Step is read only when Nudge runs, and a Step of 0 is
        /// treated as 1 there.
        /// </summary>
        public static readonly BindableProperty StepProperty =
            BindableProperty.Create(nameof(Step), typeof(double), typeof(EntryStepper), 1d,
                BindingMode.OneWay);

        /// <summary>
        /// There is no change handler, so a new setting shows on the next repaint or commit; when
        /// true, the text is printed as a whole number and Format is ignored.
        /// </summary>
        public static readonly BindableProperty IsIntegerProperty =
            BindableProperty.Create(nameof(IsInteger), typeof(bool), typeof(EntryStepper), true,
                BindingMode.OneWay);

        public static readonly BindableProperty PlaceholderProperty =
            BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(EntryStepper), "0",
                BindingMode.OneWay, propertyChanged: OnPlaceholderChanged);

        // "G" = shortest round-trippable double representation; good default for Value.
        public static readonly BindableProperty FormatProperty =
            BindableProperty.Create(nameof(Format), typeof(string), typeof(EntryStepper), "G",
                BindingMode.OneWay);

        /// <summary>
        /// Stored as a float. The buttons receive it truncated to an int (12.7 becomes 12), while
        /// the Border shape receives the full value.
        /// </summary>
        public static readonly BindableProperty CornerRadiusProperty =
            BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(EntryStepper), 12f,
                BindingMode.OneWay, propertyChanged: OnCornerRadiusChanged);

        public static readonly BindableProperty ButtonWidthProperty =
            BindableProperty.Create(nameof(ButtonWidth), typeof(double), typeof(EntryStepper), 75d,
                BindingMode.OneWay, propertyChanged: OnButtonWidthChanged);

        public static readonly BindableProperty EntryWidthProperty =
            BindableProperty.Create(nameof(EntryWidth), typeof(double), typeof(EntryStepper), 100d,
                BindingMode.OneWay, propertyChanged: OnEntryWidthChanged);

        /// <summary>
        /// Also sets the Entry height so all three cells share one row height, and it feeds the
        /// automatic font size in UpdateFontSizes.
        /// </summary>
        public static readonly BindableProperty ButtonHeightProperty =
            BindableProperty.Create(nameof(ButtonHeight), typeof(double), typeof(EntryStepper), 75d,
                BindingMode.OneWay, propertyChanged: OnButtonHeightChanged);

        /// <summary>
        /// The constructor's UpdateFontSizes overwrites this default unless FontSize was already
        /// set: with ButtonHeight 75 it becomes 41.25.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(nameof(FontSize), typeof(double), typeof(EntryStepper), 24d,
                BindingMode.OneWay, propertyChanged: OnFontSizeChanged);

        /// <summary>
        /// This is separate from VisualElement.IsEnabled; it only switches the inner Grid and its
        /// opacity.
        /// </summary>
        public static readonly BindableProperty EnabledProperty =
            BindableProperty.Create(nameof(Enabled), typeof(bool), typeof(EntryStepper), true, propertyChanged: OnEnabledChanged);

        // ---------- CLR Properties ----------
        public double Value {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }
        public double Minimum {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }
        public double Maximum {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }
        public double Step {
            get => (double)GetValue(StepProperty);
            set => SetValue(StepProperty, value);
        }
        public bool IsInteger {
            get => (bool)GetValue(IsIntegerProperty);
            set => SetValue(IsIntegerProperty, value);
        }
        public string Placeholder {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }
        public string Format {
            get => (string)GetValue(FormatProperty);
            set => SetValue(FormatProperty, value);
        }
        public float CornerRadius {
            get => (float)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
        public double ButtonWidth {
            get => (double)GetValue(ButtonWidthProperty);
            set => SetValue(ButtonWidthProperty, value);
        }
        public double EntryWidth {
            get => (double)GetValue(EntryWidthProperty);
            set => SetValue(EntryWidthProperty, value);
        }
        public double ButtonHeight {
            get => (double)GetValue(ButtonHeightProperty);
            set => SetValue(ButtonHeightProperty, value);
        }
        public double FontSize {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }
        public bool Enabled {
            get => (bool)GetValue(EnabledProperty);
            set => SetValue(EnabledProperty, value);
        }
        /// <summary>
        /// Reports the focus of the inner Entry, not of the control itself.
        /// </summary>
        public bool EntryFocused => _entry.IsFocused;

        // ---------- Private fields ----------
        private readonly Button _minusBtn;
        private readonly Button _plusBtn;
        private readonly Entry _entry;
        /// <summary>
        /// True while the control itself writes Value or the Entry text. Every Value or text
        /// handler returns early while it is set, so a write from text does not repaint the Entry
        /// in the middle of an edit.
        /// </summary>
        private bool _updating; // guard to avoid feedback loops
        /// <summary>
        /// Non-null only while a press-and-hold repeat is running; each StartRepeat replaces it.
        /// </summary>
        private CancellationTokenSource? _repeatCts;
        /// <summary>
        /// The Grid holding all three children, and the target of the Enabled handler.
        /// </summary>
        Grid container;

        private static void OnButtonWidthChanged(
BindableObject b, object o, object n) {
            var s = (EntryStepper)b;
            var w = (double)n;
            s._minusBtn.WidthRequest = w;
            s._plusBtn.WidthRequest = w;
        }
        /// <summary>
        /// Button and Entry heights move together; the font is then recomputed only if FontSize has
        /// never been set.
        /// </summary>
        private static void OnButtonHeightChanged(BindableObject b, object o, object n) {
            var s = (EntryStepper)b;
            var h = (double)n;
            s._minusBtn.HeightRequest = h;
            s._plusBtn.HeightRequest = h;
            s._entry.HeightRequest = h;

            // Auto-size font if not explicitly set
            s.UpdateFontSizes();
        }
        private static void OnEntryWidthChanged(BindableObject b, object o, object n) {
            var s = (EntryStepper)b;
            s._entry.WidthRequest = (double)n;
        }

        private static void OnFontSizeChanged(BindableObject b, object o, object n) {
            var s = (EntryStepper)b;
            var f = (double)n;
            s._minusBtn.FontSize = f;
            s._plusBtn.FontSize = f;
            s._entry.FontSize = f;
        }

        /// <summary>
        /// The int cast truncates toward zero, so fractional radii round down on the buttons only.
        /// </summary>
        private static void OnCornerRadiusChanged(BindableObject b, object o, object n) {
            var s = (EntryStepper)b;
            var r = (float)n;
            s._minusBtn.CornerRadius = (int)r;
            s._plusBtn.CornerRadius = (int)r;
            // Update container border if present
            if (s.Content is Border border) {
                // With Content still the Border built by the constructor, a new RoundRectangle
                // replaces its stroke shape on every change.
                border.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(r) };
            }
        }

        private static void OnPlaceholderChanged(BindableObject b, object o, object n) {
            var s = (EntryStepper)b;
            s._entry.Placeholder = (string)n;
        }

        /// <summary>
        /// Disabling the Grid disables the Entry and both buttons together; 0.6 opacity marks the
        /// disabled state.
        /// </summary>
        private static void OnEnabledChanged(BindableObject b, object o, object n) {
            var s = (EntryStepper)b;
            bool v = (bool)n;

            // this disables the numeric entry control and buttons:
            s.container.IsEnabled = v;

            // optional: visual “disabled” cue
            s.container.Opacity = v ? 1.0 : 0.6;
        }


        /// <summary>
        /// The children copy the current property values, which here are still the defaults. From
        /// then on, the static change handlers keep them in step.
        /// </summary>
        public EntryStepper() {
            _minusBtn = new Button {
                Text = "−",
                WidthRequest = ButtonWidth,
                CornerRadius = (int)CornerRadius,
                Padding = new Thickness(0),
                HeightRequest = ButtonHeight,
                FontAttributes = FontAttributes.Bold,
                FontSize = FontSize
            };

            _plusBtn = new Button {
                Text = "+",
                WidthRequest = ButtonWidth,
                CornerRadius = (int)CornerRadius,
                Padding = new Thickness(0),
                HeightRequest = ButtonHeight,
                FontAttributes = FontAttributes.Bold,
                FontSize = FontSize
            };

            // Keyboard.Numeric only chooses the on-screen keyboard; all text is still parsed by
            // the handlers below.
            _entry = new Entry {
                WidthRequest = EntryWidth,
                HorizontalTextAlignment = TextAlignment.Center,
                Keyboard = Keyboard.Numeric,
                Placeholder = Placeholder,
                HeightRequest = ButtonHeight,
                FontAttributes = FontAttributes.Bold,
                FontSize = FontSize
            };

            // for text
            _entry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);

            // for buttons
            _minusBtn.SetAppThemeColor(BackgroundColorProperty, ZenColor.PopupCancelBackgroundDark, ZenColor.PopupCancelBackgroundDark);
            _minusBtn.SetAppThemeColor(Entry.TextColorProperty, Colors.White, Colors.White);
            _plusBtn.SetAppThemeColor(BackgroundColorProperty, ZenColor.SaveButtonBackground, ZenColor.SaveButtonBackground);
            _plusBtn.SetAppThemeColor(Entry.TextColorProperty, Colors.White, Colors.White);

            // Layout: three columns, all auto width
            container = new Grid {
                Padding = new Thickness(4),
                ColumnDefinitions = {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };


            var shell = new Border {
                Padding = new Thickness(0),
                Content = container
            };

            // background for whole group
            shell.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            Content = shell; // keep control’s content as the thin border

            // The columns are minus, Entry, plus; the Auto widths take each child's WidthRequest.
            container.Add(_minusBtn, 0, 0);
            container.Add(_entry, 1, 0);
            container.Add(_plusBtn, 2, 0);


            // Events
            _entry.Completed += Entry_Commit;
            // Both events run the same commit, so pressing return and then leaving the box commits
            // twice; the second pass only repaints the same value.
            _entry.Unfocused += Entry_Commit;
            // Runs on every keystroke and on every text write by PaintFromValue; the _updating
            // guard drops the latter.
            _entry.TextChanged += Entry_TextChanged_SoftValidate;

            // Press starts the repeat loop and release cancels it. Clicked then adds one step, so
            // a quick tap gives a single step because the loop's 350 ms delay is cancelled before
            // it nudges.
            _minusBtn.Pressed += (_, __) => StartRepeat(-1);
            _minusBtn.Released += (_, __) => StopRepeat();
            _minusBtn.Clicked += (_, __) => Nudge(-1);

            _plusBtn.Pressed += (_, __) => StartRepeat(1);
            _plusBtn.Released += (_, __) => StopRepeat();
            _plusBtn.Clicked += (_, __) => Nudge(+1);

            // With the defaults (Value 0, Minimum 0, Maximum 100) the text shows "0", the minus
            // button starts disabled and the plus button enabled.
            PaintFromValue();
            UpdateFontSizes();
        }

        // ---------- Property handlers ----------
        static void OnValueChanged(BindableObject bindable, object oldValue, object newValue) {
            // Skipped whenever the change came from a guarded write inside the control.
            var c = (EntryStepper)bindable;
            c.PaintFromValue();
        }

        /// <summary>
        /// The coerce may set Value, which already repaints; the explicit repaint still covers the
        /// case where Value did not change but a bound button state did.
        /// </summary>
        static void OnMinMaxChanged(BindableObject bindable, object oldValue, object newValue) {
            var c = (EntryStepper)bindable;
            c.CoerceValueWithinRange();
            c.PaintFromValue();
        }

        private void UpdateFontSizes() {
            // Example: ButtonHeight 75 gives 75 × 0.55 = 41.25; ButtonHeight 16 gives 8.8, raised
            // to the floor of 10.
            if (!IsSet(FontSizeProperty)) // custom logic to detect default usage
            {
                FontSize = Math.Max(10, ButtonHeight * 0.55);
            }
        }

        /// <summary>
        /// Runs when Minimum or Maximum changes: clamps and rounds Value and writes the result back,
        /// so Value and any bound source stay within the new range. A Value set out of range is
        /// only shown clamped, because a binding can set it before the range that goes with it.
        /// </summary>
        private void CoerceValueWithinRange() {
            // Skipped during the control's own writes so a range change cannot overwrite a value
            // being committed.
            if (_updating) return;

            double v = Value;
            if (v < Minimum) v = Minimum;
            if (v > Maximum) v = Maximum;
            if (IsInteger)
                v = Math.Round(v, 0, MidpointRounding.AwayFromZero);
            // Example: range 0..10 and IsInteger with Value 12.4 writes 10; the TwoWay mode sends
            // that 10 back to the source. An equal value raises no change.
            Value = v;
        }

        /// <summary>
        /// Clamps only a local copy, so the shown text and button states can differ from Value.
        /// Example: Value 150 with Maximum 100 shows "100" with plus disabled, while Value stays
        /// 150.
        /// </summary>
        private void PaintFromValue() {
            if (_updating) return;

            // Set before writing _entry.Text so the TextChanged handler and any nested repaint
            // return at once.
            _updating = true;
            double v = Value;
            if (v < Minimum) v = Minimum;
            if (v > Maximum) v = Maximum;
            if (IsInteger) v = Math.Round(v, 0, MidpointRounding.AwayFromZero);

            // Disable buttons at bounds
            _minusBtn.IsEnabled = v > Minimum;
            _plusBtn.IsEnabled = v < Maximum;

            // The value is already rounded, so the int cast only drops the fractional zero;
            // otherwise Format, "G" by default, is applied in the current culture.
            string text = IsInteger
                ? ((int)Math.Round(v)).ToString(CultureInfo.CurrentCulture)
                : v.ToString(Format, CultureInfo.CurrentCulture);

            _entry.Text = text;

            _updating = false;
        }

        /// <summary>
        /// Parse current entry text into Value (for commit actions: typing "30", losing focus, pressing Entry).
        /// Empty or invalid text leaves Value unchanged.
        /// </summary>
        private void CommitFromText() {
            if (_updating) return;

            string? raw = _entry.Text?.Trim();
            if (string.IsNullOrWhiteSpace(raw)) {
                return;
            }

            // NumberStyles.Float accepts a sign, decimal point, exponent and surrounding spaces
            // but no group separators, so "1,000" fails in a culture where the comma groups
            // digits. The current culture decides the decimal mark.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)) {
                if (IsInteger) v = Math.Round(v, 0, MidpointRounding.AwayFromZero);
                v = Math.Clamp(v, Minimum, Maximum);
                // The write is guarded, so the Entry keeps the user's text rather than being
                // repainted.
                if (Math.Abs(v - Value) > double.Epsilon) {
                    _updating = true;
                    Value = v;
                    _updating = false;
                }
            }
        }

        /// <summary>
        /// Committing first makes the step start from the number the user sees, not from a stale
        /// Value.
        /// </summary>
        private void Nudge(int direction) {
            // Ensure we start from current, coerced value
            CommitFromText();

            // Only a zero Step falls back to 1; a negative Step is kept and reverses the button
            // directions.
            double step = Math.Abs(Step) <= 0 ? 1.0 : Step;
            // Example: Value 7, Step 5, Maximum 10, plus gives 12, clamped to 10. With IsInteger
            // and Step 0.5, 3 becomes 3.5 and rounds away from zero to 4.
            double next = Math.Clamp(Value, Minimum, Maximum) + (direction * step);

            if (IsInteger) next = Math.Round(next, 0, MidpointRounding.AwayFromZero);
            next = Math.Clamp(next, Minimum, Maximum);

            Value = next; // will repaint via handler
        }

        // ---------- Repeat behavior (like native steppers) ----------
        private void StartRepeat(int direction) {
            // Stopping first means at most one loop runs, even if a Pressed event arrives without
            // its Released.
            StopRepeat();
            _repeatCts = new CancellationTokenSource();
            // The task is discarded; cancellation ends it through the TaskCanceledException thrown
            // by Task.Delay, which nothing observes.
            _ = RepeatLoop(direction, _repeatCts.Token);
        }

        private void StopRepeat() {
            // Null or an already cancelled source needs nothing done; otherwise the source is
            // cancelled, disposed and dropped.
            if (_repeatCts is { IsCancellationRequested: false }) {
                _repeatCts.Cancel();
                _repeatCts.Dispose();
                _repeatCts = null;
            }
        }

        /// <summary>
        /// Waits 350 ms and then nudges every 60 ms, roughly 16 steps per second.
        /// ConfigureAwait(false) lets the loop resume off the UI thread, which is why each Nudge is
        /// posted to the main thread.
        /// </summary>
        private async Task RepeatLoop(int direction, CancellationToken token) {
            // initial delay then repeat
            await Task.Delay(350, token).ConfigureAwait(false);
            while (!token.IsCancellationRequested) {
                // marshal UI update
                MainThread.BeginInvokeOnMainThread(() => Nudge(direction));
                await Task.Delay(60, token).ConfigureAwait(false);
            }
        }

        // ---------- Entry helpers ----------
        private void Entry_TextChanged_SoftValidate(object? sender, TextChangedEventArgs? e) {
            // This return is what drops the TextChanged raised by PaintFromValue's own text write.
            if (_updating) return;

            // Soft validation: while typing allow intermediate states like "-" or "."
            string? raw = e?.NewTextValue?.Trim();
            // Clearing the box sets Value to Minimum at once, but the guarded write leaves the box
            // empty until a commit repaints it.
            if (string.IsNullOrWhiteSpace(raw)) {
                // Empty while typing: allow but coerce back to minimum
                if (Math.Abs(Value - Minimum) > double.Epsilon) {
                    _updating = true;
                    Value = Minimum;
                    _updating = false;
                }
                return;
            }

            // These prefixes do not parse yet, so they leave Value alone rather than resetting it.
            bool intermediate = raw == "-" || raw == "." || raw == "-.";
            if (intermediate) {
                // wait for more characters
                return;
            }

            // Each parsable keystroke updates Value live. Example: with Maximum 100, typing "250"
            // gives 2, then 25, then 100, while the box still reads "250" until commit.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)) {
                if (IsInteger) v = Math.Round(v, 0, MidpointRounding.AwayFromZero);
                v = Math.Clamp(v, Minimum, Maximum);
                // Because the write is guarded, OnValueChanged does not repaint, so the button
                // states are set by hand just below.
                if (Math.Abs(v - Value) > double.Epsilon) {
                    _updating = true;
                    Value = v;
                    _updating = false;
                }

                // Keep buttons enabled/disabled state immediate
                _minusBtn.IsEnabled = Value > Minimum;
                _plusBtn.IsEnabled = Value < Maximum;
            }
        }

        // GLOBAL entry function
        // Entry_Commit Handles:
        // TAB = Completed
        // or TAP OUTSIDE OF = UnFocused
        private void Entry_Commit(object? sender, EventArgs e) {
            if (_updating) return;

            // The guard covers every Value write in the try, so none of them repaint; the finally
            // block clears it and repaints once with the final value.
            _updating = true;
            try {
                string? raw = _entry.Text?.Trim();
                if (string.IsNullOrWhiteSpace(raw)) {
                    // revert to min on empty commit
                    Value = Minimum;
                    return;
                }

                // Text that fails to parse, such as a lone "-", leaves Value as it was, and the
                // repaint below restores that value's text.
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)) {
                    if (IsInteger) v = Math.Round(v, 0, MidpointRounding.AwayFromZero);
                    v = Math.Clamp(v, Minimum, Maximum);
                    Value = v;
                }
            } finally {
                _updating = false;
                // Example: text "250" with Maximum 100 commits 100, and the box is rewritten to
                // "100".
                PaintFromValue();
            }
        }

        /// <summary>
        /// Lets callers on any thread take focus off the Entry; the task completes once Unfocus has
        /// run on the main thread.
        /// </summary>
        public async Task UnfocusEntry() {
            await MainThread.InvokeOnMainThreadAsync(() => _entry.Unfocus());
        }

        /// <summary>
        /// Gives each inner child its own AutomationId so UI tests can reach the Entry and the
        /// buttons directly.
        /// </summary>
        public void SetAutomationIds(string entryId, string plusId, string minusId) {
            _entry.AutomationId = entryId;
            _plusBtn.AutomationId = plusId;
            _minusBtn.AutomationId = minusId;
        }

    }
}
