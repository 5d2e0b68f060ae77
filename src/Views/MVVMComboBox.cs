using Core.Views.Barcodes;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows.Input;

namespace Core.Views
{
    /// <summary>
    /// A bindable, searchable picker: an entry to type or scan into, a drop-down list of the
    /// items that match the text, an optional camera button and a button that opens the whole
    /// list.
    ///
    /// Typing filters ItemsSource with FilterFunction into Matches (plain data, so a page or a
    /// host without a screen can read and pick from it). Submitting the text (enter, or a
    /// hardware scanner's keystrokes followed by enter) and a camera read both go through the
    /// same matching: a typed barcode such as "WHID-3" whose type is BarcodeType (any type when
    /// BarcodeType is empty) selects the item whose IdMemberPath value is its number; otherwise
    /// the first item for which ExactMatchFunction holds is selected. A selection sets
    /// SelectedItem, raises SelectionChanged and runs ItemSelectedCommand; after that the text is
    /// cleared (ClearTextAfterSelectionOrScan) or shows the selected item.
    ///
    /// A camera read is also handed to BarcodeScanned with the parsed BarcodeResult after the
    /// matching, unless it is a typed code that matched here. When a page handles scans itself
    /// (it subscribed to BarcodeScanned), a camera read of an untyped code is left to that page
    /// instead of being matched here.
    /// </summary>
    public class MVVMComboBox : ContentView
    {
        /// <summary>
        /// At most this many matches are listed; typing more narrows the list.
        /// </summary>
        private const int MaxMatches = 50;

        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(MVVMComboBox), null,
                propertyChanged: OnItemsSourceChanged);

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(MVVMComboBox), null,
                BindingMode.TwoWay, propertyChanged: OnSelectedItemChanged);

        public static readonly BindableProperty ItemSelectedCommandProperty =
            BindableProperty.Create(nameof(ItemSelectedCommand), typeof(ICommand), typeof(MVVMComboBox), null);

        private readonly ZenSearchEntry _entry;
        private readonly Label _clearButton;
        private readonly Label _dropDownButton;
        private readonly Label _cameraButton;
        private readonly CollectionView _matchesView;
        private readonly ObservableCollection<object> _matches = new ObservableCollection<object>();

        private SourceListener _sourceListener;
        private bool _settingText;
        private bool _isScanning;
        private bool _isEditable = true;
        private bool _includeBarcode;
        private bool _disableDropdown;
        private bool _isDropDownOpen;

        /// <summary>
        /// Raised with the new SelectedItem on every change of it, a null included.
        /// </summary>
        public event EventHandler<object> SelectionChanged;

        /// <summary>
        /// Raised on every change of the text, typed or set.
        /// </summary>
        public event EventHandler<TextChangedEventArgs> TextChanged;

        /// <summary>
        /// Raised when the text is submitted (enter or a hardware scanner), after the matching.
        /// </summary>
        public event EventHandler Completed;

        /// <summary>
        /// Raised for each barcode read with the camera button, after the matching (not for a typed
        /// code that matched). The read value is in Text while the handlers run.
        /// </summary>
        public event EventHandler<BarcodeResult> BarcodeScanned;

        /// <summary>
        /// Raised when the entry takes the focus.
        /// </summary>
        public new event EventHandler<FocusEventArgs> Focused;

        public MVVMComboBox()
        {
            _entry = new ZenSearchEntry
            {
                ClearButtonVisibility = ClearButtonVisibility.Never
            };
            _entry.SetAppThemeColor(Entry.TextColorProperty, ZenColor.SearchBarText, ZenColor.SearchBarTextDark);
            _entry.SetAppThemeColor(Entry.PlaceholderColorProperty, ZenColor.SearchBarPlaceholder, ZenColor.SearchBarPlaceholderDark);
            _entry.TextChanged += OnEntryTextChanged;
            _entry.Completed += OnEntryCompleted;
            _entry.Focused += (s, e) => Focused?.Invoke(this, e);

            _clearButton = CreateIconButton("\ue5cd", "ComboBoxClear", OnClearTapped); // close
            _clearButton.IsVisible = false;
            _dropDownButton = CreateIconButton("\ue5c5", "ComboBoxOpenList", OnDropDownTapped); // arrow_drop_down
            _cameraButton = CreateIconButton("\ue412", "ComboBoxCamera", OnCameraTapped); // photo_camera
            _cameraButton.IsVisible = false;

            var entryRow = new Grid
            {
                ColumnSpacing = 2,
                Padding = new Thickness(8, 0, 4, 0),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            entryRow.Add(_entry, 0, 0);
            entryRow.Add(_clearButton, 1, 0);
            entryRow.Add(_dropDownButton, 2, 0);
            entryRow.Add(_cameraButton, 3, 0);

            var entryBorder = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Content = entryRow,
                MinimumHeightRequest = 44
            };
            entryBorder.SetAppThemeColor(Border.BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
            entryBorder.SetAppThemeColor(Border.StrokeProperty, ZenColor.ListSeperator, ZenColor.ListSeperatorDark);

            _matchesView = new CollectionView
            {
                ItemsSource = _matches,
                SelectionMode = SelectionMode.Single,
                IsVisible = false,
                MaximumHeightRequest = 250,
                ItemTemplate = new DataTemplate(CreateMatchRow)
            };
            _matchesView.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
            _matchesView.SelectionChanged += OnMatchTapped;

            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children = { entryBorder, _matchesView }
            };
        }

        #region Properties

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public ICommand ItemSelectedCommand
        {
            get => (ICommand)GetValue(ItemSelectedCommandProperty);
            set => SetValue(ItemSelectedCommandProperty, value);
        }

        public string Text
        {
            get => _entry.Text;
            set => _entry.Text = value;
        }

        public string Placeholder
        {
            get => _entry.Placeholder;
            set => _entry.Placeholder = value;
        }

        /// <summary>
        /// The property of an item shown as its text; empty means the item's ToString().
        /// </summary>
        public string DisplayMemberPath { get; set; }

        /// <summary>
        /// The property of an item that a typed barcode's number and a typed number are compared
        /// with.
        /// </summary>
        public string IdMemberPath { get; set; }

        /// <summary>
        /// (item, text) → whether the item belongs in the list for the text. By default the
        /// item's display text contains the text, ignoring case.
        /// </summary>
        public Func<object, string, bool> FilterFunction { get; set; }

        /// <summary>
        /// (item, text) → whether the submitted or scanned text names exactly this item. By
        /// default the display text equals the text (ignoring case) or the id equals it.
        /// </summary>
        public Func<object, string, bool> ExactMatchFunction { get; set; }

        /// <summary>
        /// False makes the text read-only: the list is then opened with the list button only.
        /// </summary>
        public bool IsEditable
        {
            get => _isEditable;
            set
            {
                _isEditable = value;
                _entry.IsReadOnly = !value;
            }
        }

        /// <summary>
        /// Shows the camera button.
        /// </summary>
        public bool IncludeBarcode
        {
            get => _includeBarcode;
            set
            {
                _includeBarcode = value;
                _cameraButton.IsVisible = value;
            }
        }

        /// <summary>
        /// The barcode type (the letters before '-' or '+') this box resolves by id; empty
        /// accepts any type.
        /// </summary>
        public string BarcodeType { get; set; }

        public bool ClearTextAfterSelectionOrScan { get; set; } = true;

        /// <summary>
        /// No list is ever shown: the box is only a scan and search field.
        /// </summary>
        public bool DisableDropdown
        {
            get => _disableDropdown;
            set
            {
                _disableDropdown = value;
                _dropDownButton.IsVisible = !value;
                if (value)
                {
                    CloseDropDown();
                }
            }
        }

        /// <summary>
        /// The items listed under the entry for the current text.
        /// </summary>
        public IReadOnlyList<object> Matches => _matches;

        public bool IsDropDownOpen => _isDropDownOpen;

        #endregion

        #region Public methods

        /// <summary>
        /// Focuses the entry (the box itself takes no focus).
        /// </summary>
        public new bool Focus()
        {
            return _entry.Focus();
        }

        public new void Unfocus()
        {
            _entry.Unfocus();
        }

        public void SetEntryFocus()
        {
            if (Dispatcher != null && Dispatcher.IsDispatchRequired)
            {
                Dispatcher.Dispatch(() => _entry.Focus());
            }
            else
            {
                _entry.Focus();
            }
        }

        /// <summary>
        /// The entry the text is typed or scanned into.
        /// </summary>
        protected ZenSearchEntry SearchEntry => _entry;

        /// <summary>
        /// Selects the item that the typed text names exactly, when the text is not already the
        /// selected item's.
        /// </summary>
        protected void CommitTypedText()
        {
            var text = _entry.Text?.Trim();
            if (string.IsNullOrEmpty(text)
                || (SelectedItem != null && string.Equals(text, GetDisplayText(SelectedItem).Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            var match = FindExactMatch(text);
            if (match != null)
            {
                CloseDropDown();
                SelectItem(match);
            }
        }

        #endregion

        #region Matching

        /// <summary>
        /// The text shown for an item: its DisplayMemberPath value, else its ToString().
        /// </summary>
        public string GetDisplayText(object item)
        {
            if (item == null)
            {
                return string.Empty;
            }
            var value = ReadMember(item, DisplayMemberPath);
            return (value ?? item)?.ToString() ?? string.Empty;
        }

        protected object GetId(object item)
        {
            return ReadMember(item, IdMemberPath);
        }

        protected IEnumerable<object> AllItems()
        {
            return ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>();
        }

        protected virtual bool DefaultFilter(object item, string text)
        {
            return GetDisplayText(item).Contains(text, StringComparison.OrdinalIgnoreCase);
        }

        protected virtual bool DefaultExactMatch(object item, string text)
        {
            if (string.Equals(GetDisplayText(item).Trim(), text, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            var id = GetId(item);
            return id != null && string.Equals(id.ToString(), text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first item that the text names exactly, or null.
        /// </summary>
        protected virtual object FindExactMatch(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            var match = ExactMatchFunction ?? DefaultExactMatch;
            foreach (var item in AllItems())
            {
                if (item != null && match(item, text))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// The item whose IdMemberPath value equals the id, or null.
        /// </summary>
        protected virtual object FindById(int id)
        {
            if (string.IsNullOrEmpty(IdMemberPath))
            {
                return null;
            }
            foreach (var item in AllItems())
            {
                var value = GetId(item);
                if (value != null && Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) == id.ToString(System.Globalization.CultureInfo.InvariantCulture))
                {
                    return item;
                }
            }
            return null;
        }

        private void UpdateMatches(string text)
        {
            var filter = FilterFunction ?? DefaultFilter;
            var found = string.IsNullOrEmpty(text)
                ? AllItems().Take(MaxMatches).ToList()
                : AllItems().Where(i => i != null && filter(i, text)).Take(MaxMatches).ToList();

            _matches.Clear();
            foreach (var item in found)
            {
                _matches.Add(item);
            }
        }

        #endregion

        #region Scans and submitted text

        /// <summary>
        /// True when a page takes the scans of this box itself.
        /// </summary>
        protected virtual bool HasScanHandler => BarcodeScanned != null;

        /// <summary>
        /// A submitted text is matched like a camera read when true (a hardware scanner types the
        /// code and presses enter).
        /// </summary>
        protected virtual bool TreatSubmitAsScan => false;

        /// <summary>
        /// Hands a camera read (or a submitted code, see TreatSubmitAsScan) to the page.
        /// </summary>
        protected virtual void RaiseBarcodeScanned(BarcodeResult result)
        {
            BarcodeScanned?.Invoke(this, result);
        }

        /// <summary>
        /// Called when nothing matched a submitted or scanned text and no page took the scan.
        /// </summary>
        protected virtual void OnNoMatch(BarcodeResult result)
        {
        }

        /// <summary>
        /// Matches a submitted or scanned code and selects what it names.
        /// </summary>
        protected void ProcessCode(string code, bool asScan)
        {
            var result = BarcodeResult.Parse(code);
            var pageHandlesScan = asScan && HasScanHandler;
            object match = null;

            if (result.IsTypedBarcode && (string.IsNullOrEmpty(BarcodeType) || result.IsType(BarcodeType)))
            {
                match = FindById(result.Id.Value);
            }

            // An untyped code that a page takes itself is left to the page.
            if (match == null && !(pageHandlesScan && !result.IsTypedBarcode))
            {
                match = FindExactMatch(code);
            }

            if (match != null)
            {
                SelectItem(match);
            }
            else if (pageHandlesScan && result.IsTypedBarcode)
            {
                // The page reads no selection as a typed code that nothing matched.
                SelectedItem = null;
            }

            // A typed code that matched here is handled; the page takes the rest.
            if (pageHandlesScan && !(result.IsTypedBarcode && match != null))
            {
                RaiseBarcodeScanned(result);
            }
            else if (match == null)
            {
                OnNoMatch(result);
            }
        }

        private void OnEntryCompleted(object sender, EventArgs e)
        {
            var code = _entry.Text?.Trim();
            if (!string.IsNullOrEmpty(code))
            {
                CloseDropDown();
                ProcessCode(code, TreatSubmitAsScan);
            }
            Completed?.Invoke(this, EventArgs.Empty);
        }

        private async void OnCameraTapped(object sender, TappedEventArgs e)
        {
            if (_isScanning || !IsEnabled)
            {
                return;
            }
            _isScanning = true;
            try
            {
                var code = await CameraScanner.ScanAsync(this);
                if (string.IsNullOrWhiteSpace(code))
                {
                    return;
                }

                CloseDropDown();
                SetText(code);
                ProcessCode(code, true);
            }
            finally
            {
                _isScanning = false;
            }
        }

        #endregion

        #region Selection

        /// <summary>
        /// Selects an item as a user pick. Picking the item that is already selected raises
        /// the selection again, so scanning the same code twice acts twice.
        /// </summary>
        protected void SelectItem(object item)
        {
            if (item == null)
            {
                return;
            }
            if (Equals(SelectedItem, item))
            {
                OnSelectionMade(item);
            }
            else
            {
                SelectedItem = item;
            }
        }

        private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((MVVMComboBox)bindable).OnSelectionMade(newValue);
        }

        private void OnSelectionMade(object item)
        {
            var textBefore = _entry.Text;

            SelectionChanged?.Invoke(this, item);

            if (item != null && ItemSelectedCommand?.CanExecute(item) == true)
            {
                ItemSelectedCommand.Execute(item);
            }

            if (item == null)
            {
                return;
            }

            CloseDropDown();
            var stillSelected = Equals(SelectedItem, item);
            if (ClearTextAfterSelectionOrScan)
            {
                // Text a handler wrote itself is left alone.
                if (_entry.Text == textBefore)
                {
                    SetText(string.Empty);
                }
            }
            else if (stillSelected)
            {
                SetText(GetDisplayText(item));
            }

            if (stillSelected)
            {
                OnAfterSelection(item);
            }
        }

        /// <summary>
        /// Runs after a selection has been handled and the text updated.
        /// </summary>
        protected virtual void OnAfterSelection(object item)
        {
        }

        private void OnMatchTapped(object sender, SelectionChangedEventArgs e)
        {
            var item = e.CurrentSelection?.FirstOrDefault();
            if (item == null)
            {
                return;
            }
            _matchesView.SelectedItem = null;
            SelectItem(item);
        }

        #endregion

        #region Text and list

        /// <summary>
        /// Sets the text without filtering (TextChanged is still raised).
        /// </summary>
        private void SetText(string text)
        {
            _settingText = true;
            try
            {
                _entry.Text = text;
            }
            finally
            {
                _settingText = false;
            }
            UpdateClearButton();
        }

        private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateClearButton();

            if (!_settingText && !DisableDropdown && IsEditable)
            {
                if (string.IsNullOrEmpty(e.NewTextValue))
                {
                    CloseDropDown();
                }
                else
                {
                    UpdateMatches(e.NewTextValue);
                    SetDropDownOpen(true);
                }
            }

            TextChanged?.Invoke(this, e);
        }

        private void OnDropDownTapped(object sender, TappedEventArgs e)
        {
            if (DisableDropdown || !IsEnabled)
            {
                return;
            }
            if (_isDropDownOpen)
            {
                CloseDropDown();
                return;
            }

            // With a selection shown as text, the whole list opens, not just that one item.
            var text = _entry.Text;
            if (SelectedItem != null && string.Equals(text, GetDisplayText(SelectedItem), StringComparison.Ordinal))
            {
                text = string.Empty;
            }
            UpdateMatches(text);
            SetDropDownOpen(true);
        }

        private void OnClearTapped(object sender, TappedEventArgs e)
        {
            if (!IsEnabled)
            {
                return;
            }
            CloseDropDown();
            SelectedItem = null;
            SetText(string.Empty);
        }

        private void CloseDropDown()
        {
            SetDropDownOpen(false);
        }

        private void SetDropDownOpen(bool open)
        {
            _isDropDownOpen = open && !DisableDropdown;
            _matchesView.IsVisible = _isDropDownOpen;
            OnPropertyChanged(nameof(IsDropDownOpen));
        }

        private bool _showClearButton;

        /// <summary>
        /// Shows the clear button (clears text and selection) while there is text.
        /// </summary>
        protected void SetClearButtonEnabled(bool enabled)
        {
            _showClearButton = enabled;
            UpdateClearButton();
        }

        private void UpdateClearButton()
        {
            _clearButton.IsVisible = _showClearButton && !string.IsNullOrEmpty(_entry.Text);
        }

        private View CreateMatchRow()
        {
            var label = new Label
            {
                FontSize = 15,
                Padding = new Thickness(12, 10),
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            label.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            label.BindingContextChanged += (s, e) => label.Text = GetDisplayText(label.BindingContext);
            return label;
        }

        private Label CreateIconButton(string glyph, string automationId, EventHandler<TappedEventArgs> tapped)
        {
            var button = new Label
            {
                Text = glyph,
                FontFamily = "GoogleIcons",
                FontSize = 24,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(4, 0),
                AutomationId = automationId
            };
            button.SetAppThemeColor(Label.TextColorProperty, ZenColor.SaveButtonBackground, ZenColor.SaveButtonBackground);
            var tap = new TapGestureRecognizer();
            tap.Tapped += tapped;
            button.GestureRecognizers.Add(tap);
            return button;
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == AutomationIdProperty.PropertyName && _entry != null && !string.IsNullOrEmpty(AutomationId))
            {
                _entry.AutomationId = AutomationId + "_Entry";
                _clearButton.AutomationId = AutomationId + "_Clear";
                _dropDownButton.AutomationId = AutomationId + "_OpenList";
                _cameraButton.AutomationId = AutomationId + "_Camera";
                _matchesView.AutomationId = AutomationId + "_Matches";
            }
        }

        #endregion

        #region Items source

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var box = (MVVMComboBox)bindable;
            box._sourceListener?.Detach();
            box._sourceListener = newValue is INotifyCollectionChanged observable
                ? new SourceListener(box, observable)
                : null;
            box.RefreshOpenList();
        }

        private void RefreshOpenList()
        {
            if (!_isDropDownOpen)
            {
                return;
            }
            if (Dispatcher != null && Dispatcher.IsDispatchRequired)
            {
                Dispatcher.Dispatch(RefreshOpenList);
                return;
            }

            var text = _entry.Text;
            if (SelectedItem != null && string.Equals(text, GetDisplayText(SelectedItem), StringComparison.Ordinal))
            {
                text = string.Empty;
            }
            UpdateMatches(text);
        }

        /// <summary>
        /// Follows changes of the items source while holding the box only weakly, so a long-lived
        /// source (such as App.ItemMasters) does not keep every box ever made alive.
        /// </summary>
        private sealed class SourceListener
        {
            private readonly WeakReference<MVVMComboBox> _box;
            private readonly INotifyCollectionChanged _source;

            public SourceListener(MVVMComboBox box, INotifyCollectionChanged source)
            {
                _box = new WeakReference<MVVMComboBox>(box);
                _source = source;
                _source.CollectionChanged += OnCollectionChanged;
            }

            public void Detach()
            {
                _source.CollectionChanged -= OnCollectionChanged;
            }

            private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                if (_box.TryGetTarget(out var box))
                {
                    box.RefreshOpenList();
                }
                else
                {
                    Detach();
                }
            }
        }

        #endregion

        private static object ReadMember(object item, string memberPath)
        {
            if (item == null || string.IsNullOrEmpty(memberPath))
            {
                return null;
            }

            object current = item;
            foreach (var part in memberPath.Split('.'))
            {
                if (current == null)
                {
                    return null;
                }
                var type = current.GetType();
                var property = type.GetProperty(part, BindingFlags.Public | BindingFlags.Instance);
                if (property != null)
                {
                    current = property.GetValue(current);
                    continue;
                }
                var field = type.GetField(part, BindingFlags.Public | BindingFlags.Instance);
                if (field == null)
                {
                    return null;
                }
                current = field.GetValue(current);
            }
            return current;
        }
    }
}
