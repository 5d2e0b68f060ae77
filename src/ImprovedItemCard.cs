/*
 * Builds an inventory item card as a three-column grid with an image and check mark on the left
 * and text labels for quantity, par level, SKU, description and, in the full variant, location,
 * expiration, lot, unit of measure and serial. The constructor creates and places every element
 * once; BuildCard then only sets text, visibility and spans from an ItemCardDetailData. BindTo
 * feeds BuildCard from any source object through a mapping function and re-runs it whenever the
 * source raises PropertyChanged. Image size and the location block's position follow the main
 * display orientation, rechecked after each build and on display changes while a handler is
 * attached.
 */
using Core.Helpers;
using Microsoft.Maui.Graphics;
using Core.Elements;

namespace Core
{
    internal class ImprovedItemCard : Grid
    {
        /// <summary>
        /// Fixed at construction: simple cards get five rows, never add the location grid or the
        /// expiration, lot, unit and serial labels, and BuildCard skips those labels.
        /// </summary>
        private readonly bool _isSimple;

        private readonly Image _itemImage;
        private readonly Image _checkMark;
        private readonly Grid _locationGrid;
        private readonly Image _locationIcon;
        private readonly ItemCardLabel _locationLabel;
        private readonly ItemCardLabel _qtyLabel;
        private readonly ItemCardLabel _parLevelLabel;
        private readonly ItemCardLabel _skuLabel;
        private readonly ItemCardLabel _descLabel;
        private readonly ItemCardLabel _expLabel;
        private readonly ItemCardLabel _lotLabel;
        private readonly ItemCardLabel _serialLabel;
        private readonly ItemCardLabel _uomLabel;
        /// <summary>
        /// The bound source and a type-erased mapping are kept together so OnSourcePropertyChanged
        /// can rerun the mapping without knowing the source type.
        /// </summary>
        private object _boundSource;

        private Func<object, ItemCardDetailData> _mapFunc;
        /// <summary>
        /// Full-card tint layer; it starts hidden and is shown, coloured and faded per build
        /// through ShowOpacityOverlay, OverlayColor and OverlayOpacity.
        /// </summary>
        private readonly BoxView _overlay;

        #region Data Binding

        /// <summary>
        /// The source currently subscribed to, kept so the handler can be detached when the card is
        /// bound to another source.
        /// </summary>
        private System.ComponentModel.INotifyPropertyChanged _npc;

        /// <summary>
        /// Replaces any earlier binding, so one card tracks at most one source at a time; the first
        /// build is queued on the main thread, while later rebuilds run directly from the source's
        /// PropertyChanged.
        /// </summary>
        public void BindTo<T>(T source, Func<T, ItemCardDetailData> map)
        {
            // Unsubscribe if we previously bound
            if (_npc is not null)
                _npc.PropertyChanged -= OnSourcePropertyChanged;

            _boundSource = source;
            // Wraps the typed map so it can be stored in an object-based field; the cast is valid
            // because only this method writes _boundSource, using the same T.
            _mapFunc = o => map((T)o);

            // Keep BindingContext in sync (useful if you also need bindable children elsewhere)
            BindingContext = source;

            // First pass (defer to the current UI frame to ensure handler/safe page)
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Uses the typed map and source captured here rather than the stored fields, so
                // this pass still renders the source given to this call.
                ApplyMapping(map, source);
            });

            // Subscribe for live updates
            _npc = source as System.ComponentModel.INotifyPropertyChanged;
            // Sources that do not implement INotifyPropertyChanged are rendered once and never
            // refreshed.
            if (_npc is not null)
                _npc.PropertyChanged += OnSourcePropertyChanged;
        }

        /// <summary>
        /// The property name is ignored: any change rebuilds every label from a fresh mapping.
        /// </summary>
        private void OnSourcePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_boundSource is not null && _mapFunc is not null)
            {
                var data = _mapFunc(_boundSource);
                BuildCard(data);
            }
        }

        private void ApplyMapping<T>(Func<T, ItemCardDetailData> map, T source)
        {
            var data = map(source);
            BuildCard(data);
        }

        #endregion

        void AddWithSpan(IView view, int row, int column, int rowSpan, int columnSpan) => GridExtensions.AddWithSpan(this, view, row, column, rowSpan, columnSpan);

        public ImprovedItemCard(bool isSimple)
        {
            // Create UI elements
            _itemImage = new()
            {
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            _checkMark = new()
            {
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                IsVisible = false,
            };

            _locationIcon = new()
            {
                Source = "locationicon.png"
            };

            _locationLabel = new();
            _qtyLabel = new();
            _parLevelLabel = new();

            _skuLabel = new();
            _descLabel = new();

            _expLabel = new();
            _lotLabel = new();
            _serialLabel = new();
            _uomLabel = new();

            _overlay = new BoxView
            {
                IsVisible = false,
                InputTransparent = true
            };


            _isSimple = isSimple;

            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);

            // Set gridlayout display options

            // If the card is set to simple, it has 5 rows and displays less information

            HorizontalOptions = LayoutOptions.Fill;
            VerticalOptions = LayoutOptions.Fill;
            RowSpacing = 5;
            ColumnSpacing = 5;
            Padding = 10;
            // Star widths 0.65 : 1 : 1 over a total of 2.65 give the image column about 24.5% of
            // the width and each text column about 37.7%.
            ColumnDefinitions = new ColumnDefinitionCollection()
            {
                new() {Width = new GridLength(.65, GridUnitType.Star) },
                new() {Width = new GridLength(1, GridUnitType.Star) },
                new() {Width = new GridLength(1, GridUnitType.Star) }
            };
            // Six equal rows leave row 5 for the expiration, lot, unit and serial labels; the
            // simple card has no such row.
            if (!_isSimple)
            {
                RowDefinitions = new RowDefinitionCollection()
                {
                    new() { Height = new GridLength(1, GridUnitType.Star) },
                    new() { Height = new GridLength(1, GridUnitType.Star) },
                    new() { Height = new GridLength(1, GridUnitType.Star) },
                    new() { Height = new GridLength(1, GridUnitType.Star) },
                    new() { Height = new GridLength(1, GridUnitType.Star) },
                    new() { Height = new GridLength(1, GridUnitType.Star) }
                };
            }
            else
            {
                RowDefinitions = new RowDefinitionCollection()
                {
                    new() { Height = new GridLength(1, GridUnitType.Star) },
                    new() { Height = new GridLength(1, GridUnitType.Star) },
                    new() { Height = new GridLength(1, GridUnitType.Star) },
                    new() { Height = new GridLength(1, GridUnitType.Star) },
                    new() { Height = new GridLength(1, GridUnitType.Star) }
                };
            }

            _skuLabel.HorizontalOptions = LayoutOptions.Start;
            _descLabel.HorizontalOptions = LayoutOptions.Start;
            _qtyLabel.HorizontalOptions = LayoutOptions.End;
            _parLevelLabel.HorizontalOptions = LayoutOptions.Start;
            _locationLabel.HorizontalOptions = LayoutOptions.Start;
            _expLabel.HorizontalOptions = LayoutOptions.Start;
            _lotLabel.HorizontalOptions = LayoutOptions.Center;
            _serialLabel.HorizontalOptions = LayoutOptions.Start;
            _uomLabel.HorizontalOptions = LayoutOptions.End;

            // Icon and location text sit side by side; the 0.3 : 1 star split gives the icon about
            // 23% of this inner grid.
            _locationGrid = new Grid()
            {
                ColumnDefinitions =
                    [
                        new ColumnDefinition { Width = new GridLength(0.3, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                    ],
                HorizontalOptions = LayoutOptions.Start,
            };
            _locationGrid.Add(_locationIcon, 0, 0);
            _locationGrid.Add(_locationLabel, 1, 0);

            // Image and check mark share column 0 across every row; the check mark is added later,
            // so it draws on top when both are visible.
            AddWithSpan(_itemImage, 0, 0, _isSimple ? 5 : 6, 1);
            AddWithSpan(_checkMark, 0, 0, _isSimple ? 5 : 6, 1);

            if (!_isSimple)
            {
                // Added with no position; ApplyOrientationLayout later sets its row, column and
                // spans.
                Add(_locationGrid);
            }

            // Par level spans columns 0–1 of row 0 while quantity takes column 2, aligned to the
            // end.
            AddWithSpan(_parLevelLabel, 0, 0, 1, 2);
            AddWithSpan(_qtyLabel, 0, 2, 1, 1);

            AddWithSpan(_skuLabel, 1, 1, 1, 2);
            // Description fills rows 2–4 of columns 1–2, so in the full card it stops just above
            // the bottom row.
            AddWithSpan(_descLabel, 2, 1, 3, 2);

            if (!_isSimple)
            {
                // Expiration and serial both start in column 0 of row 5; BuildCard adjusts the
                // serial span from which of them has text.
                AddWithSpan(_expLabel, 5, 0, 1, 1);
                AddWithSpan(_lotLabel, 5, 1, 1, 1);
                AddWithSpan(_uomLabel, 5, 2, 1, 1);

                AddWithSpan(_serialLabel, 5, 0, 1, 2);
            }

            // A negative margin equal to the card's padding of 10 lets the overlay reach the
            // card's outer edges.
            _overlay.Margin = new Thickness(-10);
            // Spans every row and column, computed from the counts set above, so it must be added
            // after the definitions exist.
            AddWithSpan(_overlay, 0, 0, RowDefinitions.Count, ColumnDefinitions.Count);

            // Initial responsive layout
            ApplyImageSize();
            ApplyOrientationLayout();
        }

        /// <summary>
        /// Each text field is shown only when it holds non-whitespace text, and null becomes an
        /// empty string; the card's own layout is not rebuilt, only contents, visibility and spans
        /// change.
        /// </summary>
        public void BuildCard(ItemCardDetailData data)
        {
            _itemImage.Source = data.ItemCardImage;
            _itemImage.IsVisible = data.ItemCardImage is not null;

            _checkMark.Source = data.Checkmark;
            _checkMark.IsVisible = data.Checkmark is not null;

            _locationLabel.Text = data.Location ?? "";
            // In a simple card the location grid is never added, so it is kept hidden whatever
            // Location holds.
            _locationGrid.IsVisible = !_isSimple && !string.IsNullOrWhiteSpace(data.Location);

            if (data.Qty is not null)
            {
                // When Qty is a valid icon glyph it is drawn with the icon font, otherwise the
                // font resets to default; a null Qty leaves the font from the previous build
                // unchanged.
                _qtyLabel.FontFamily = GoogleIconsHelper.IsValidIconGlyph(data.Qty) ? "GoogleIcons" : null;
            }
            _qtyLabel.Text = data.Qty ?? "";
            _qtyLabel.IsVisible = !string.IsNullOrWhiteSpace(data.Qty);

            _parLevelLabel.Text = data.ParLevel ?? "";
            _parLevelLabel.IsVisible = !string.IsNullOrWhiteSpace(data.ParLevel);

            _skuLabel.Text = data.Sku ?? "";
            _skuLabel.IsVisible = !string.IsNullOrWhiteSpace(data.Sku);

            _descLabel.Text = data.Description ?? "";
            _descLabel.IsVisible = !string.IsNullOrWhiteSpace(data.Description);

            if (!_isSimple)
            {
                _expLabel.Text = data.Expiration ?? "";
                _expLabel.IsVisible = !string.IsNullOrWhiteSpace(data.Expiration);

                _lotLabel.Text = data.Lot ?? "";
                _lotLabel.IsVisible = !string.IsNullOrWhiteSpace(data.Lot);

                _uomLabel.Text = data.Uom ?? "";
                _uomLabel.IsVisible = !string.IsNullOrWhiteSpace(data.Uom);

                _serialLabel.Text = data.Serial ?? "";
                _serialLabel.IsVisible = !string.IsNullOrWhiteSpace(data.Serial);

                // With no expiration but a serial, the serial widens to columns 0–1; in every
                // other case both revert to one column, undoing an earlier widening.
                if (!_expLabel.IsVisible && _serialLabel.IsVisible)
                    Grid.SetColumnSpan(_serialLabel, 2);
                else
                {
                    Grid.SetColumnSpan(_serialLabel, 1);
                    Grid.SetColumnSpan(_expLabel, 1);
                }
            }

            _overlay.IsVisible = data.ShowOpacityOverlay;
            _overlay.Opacity = data.OverlayOpacity;
            // Without an OverlayColor the overlay takes the card's background colour, so only
            // Opacity changes what shows.
            _overlay.Color = data.OverlayColor ?? BackgroundColor;

            _overlay.HorizontalOptions = LayoutOptions.Fill;
            _overlay.VerticalOptions = LayoutOptions.Fill;

            ApplyImageSize();
            ApplyOrientationLayout();
        }

        /// <summary>
        /// Portrait gives 75 by 75 for the image and check mark; every other orientation, including
        /// an unknown one, gives 120 by 120.
        /// </summary>
        private void ApplyImageSize()
        {
            DisplayOrientation orientation = DeviceDisplay.MainDisplayInfo.Orientation;

            int size = orientation == DisplayOrientation.Portrait ? 75 : 120;

            _itemImage.HeightRequest = size;
            _itemImage.WidthRequest = size;
            _checkMark.HeightRequest = size;
            _checkMark.WidthRequest = size;
        }

        /// <summary>
        /// Portrait puts the location in row 0 across columns 0–1; any other orientation narrows it
        /// to column 1 only.
        /// </summary>
        private void ApplyOrientationLayout()
        {

            // If this is a simple grid, the location doesn't appear, we show less information
            if (_isSimple) return;

            DisplayOrientation orientation = DeviceDisplay.MainDisplayInfo.Orientation;

            if (orientation == DisplayOrientation.Portrait)
            {
                // Location spans 2 columns in row 0
                Grid.SetRow(_locationGrid, 0);
                Grid.SetColumn(_locationGrid, 0);          // optional, default 0
                Grid.SetColumnSpan(_locationGrid, 2);
                Grid.SetRowSpan(_locationGrid, 1);
            }
            else // Landscape
            {
                Grid.SetRow(_locationGrid, 0);
                Grid.SetColumn(_locationGrid, 1);
                Grid.SetColumnSpan(_locationGrid, 1);
                Grid.SetRowSpan(_locationGrid, 1);
            }
        }

        /// <summary>
        /// Raised by the static display event only while this card has a handler.
        /// </summary>
        private void OnDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
        {
            // Just re-run the layout code
            ApplyImageSize();
            ApplyOrientationLayout();
        }

        /// <summary>
        /// Attaching subscribes to the static display event and refreshes the layout; detaching
        /// unsubscribes so the event stops holding a reference to the card.
        /// </summary>
        protected override void OnHandlerChanged()
        {
            base.OnHandlerChanged();

            if (Handler is not null)
            {
                DeviceDisplay.MainDisplayInfoChanged += OnDisplayInfoChanged;
                ApplyImageSize();
                ApplyOrientationLayout();
            }
            else
            {
                DeviceDisplay.MainDisplayInfoChanged -= OnDisplayInfoChanged;
            }
        }

    }
}
