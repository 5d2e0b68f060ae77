/*
 * Presents a modal bottom sheet for collecting serial numbers against one serial pick item, built
 * entirely in code and bound to that item for SKU, progress, count and the list of picked entries.
 * Serials come either from typing or scanning into the entry box, or from a barcode scanner page
 * opened with the camera icon. Both paths trim the value, check it with SerialDataAccess against
 * the item's location and item master, reject duplicates, and then add a one-quantity
 * PickEntryModel to the item. The sheet slides up when the page appears, and it slides down before
 * the modal is popped on overlay tap or Done.
 */
using Core.Elements;
using Core.SimpleViews.Picking.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core.Data;
using Core.Views;
using System;

namespace Core.SimpleViews.Picking.Views
{
    public class SerialPickSheet : ContentPage
    {
        /// <summary>
        /// Single source for every binding, check, add and remove in the sheet; bindings name it as
        /// an explicit source, so they do not depend on the page's BindingContext.
        /// </summary>
        private readonly ISerialPickItem _item;
        private readonly Border _sheet;
        /// <summary>
        /// Set on the first dismissal and never cleared, so repeated overlay taps or Done presses
        /// during the slide-out cannot start a second animation or pop a second modal.
        /// </summary>
        private bool _dismissing;
        private Entry _entry;
        /// <summary>
        /// Stops a second camera tap from pushing another scanner page while the first push is
        /// still running; it is cleared when the push completes, not when scanning ends.
        /// </summary>
        private bool _isExecuting;

        public SerialPickSheet(ISerialPickItem item)
        {
            _item = item;
            BackgroundColor = Colors.Transparent;

            // Dimmed overlay — tap to dismiss
            Grid overlay = new Grid
            {
                BackgroundColor = Colors.Black.WithAlpha(0.5f)
            };
            TapGestureRecognizer overlayTap = new TapGestureRecognizer();
            // Any tap on the dimmed area dismisses the sheet through the same guarded path as the
            // Done button.
            overlayTap.Tapped += async (_, _) => await DismissAsync();
            overlay.GestureRecognizers.Add(overlayTap);

            _sheet = BuildSheet();
            // Starts the sheet 700 units down; its height is capped at 640 and it is
            // bottom-aligned, so it begins fully hidden below the page until OnAppearing slides it
            // in.
            _sheet.TranslationY = 700;

            // Later grid children draw on top, so the sheet covers the overlay where the two
            // overlap, and only taps outside the sheet reach the overlay.
            Content = new Grid
            {
                Children = { overlay, _sheet }
            };
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Slides the sheet from its hidden offset of 700 up to 0 over 350 ms.
            await _sheet.TranslateTo(0, 0, 350, Easing.CubicOut);
        }

        private async Task DismissAsync()
        {
            if (_dismissing) return;
            _dismissing = true;
            // Reverses the entry animation, from 0 to 700 over 250 ms, before the page is removed.
            await _sheet.TranslateTo(0, 700, 250, Easing.CubicIn);
            // Pops without the platform animation because the sheet has already slid out of view.
            await Navigation.PopModalAsync(false);
        }

        private Border BuildSheet()
        {
            Border sheet = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                {
                    CornerRadius = new CornerRadius(20, 20, 0, 0)
                },
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.End,
                MaximumHeightRequest = 640
            };
            // Sheet background follows the light or dark app theme.
            sheet.SetAppThemeColor(Border.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // The serial list takes the Star row, so it gets whatever height remains after the
            // header and entry section, within the 640 cap.
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            grid.Add(BuildHeader(), 0, 0);
            grid.Add(BuildSerialList(), 0, 1);
            grid.Add(BuildEntrySection(), 0, 2);

            sheet.Content = grid;
            return sheet;
        }

        private View BuildHeader()
        {
            VerticalStackLayout vstack = new VerticalStackLayout
            {
                Spacing = 12,
                Padding = new Thickness(20, 14, 20, 0)
            };

            // Drag handle
            vstack.Add(new Border
            {
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 3 },
                HeightRequest = 4,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.Center,
                BackgroundColor = Colors.Gray.WithAlpha(0.35f)
            });

            // Item info row
            HorizontalStackLayout itemRow = new HorizontalStackLayout { Spacing = 12 };

            Border iconBorder = new Border
            {
                HeightRequest = 40,
                WidthRequest = 40,
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                Content = new Label
                {
                    FontFamily = "GoogleIcons",
                    Text = "\uF206",
                    FontSize = 20,
                    TextColor = ZenColor.SaveButtonBackground,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            };
            iconBorder.SetAppThemeColor(Border.BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.12f),
                ZenColor.SaveButtonBackground.WithAlpha(0.25f));

            Label skuLabel = new Label
            {
                Text = _item.SKU,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold
            };
            skuLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            Label nameLabel = new Label
            {
                Text = _item.Description,
                FontSize = 13,
                TextColor = Colors.Gray,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            VerticalStackLayout infoStack = new VerticalStackLayout
            {
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center
            };
            infoStack.Add(skuLabel);
            infoStack.Add(nameLabel);

            itemRow.Add(iconBorder);
            itemRow.Add(infoStack);
            vstack.Add(itemRow);

            // Progress row
            Grid progressGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            ProgressBar progressBar = new ProgressBar
            {
                HeightRequest = 6,
                VerticalOptions = LayoutOptions.Center
            };
            // Progress is read from the item and updates whenever the item raises change
            // notification for it.
            progressBar.SetBinding(ProgressBar.ProgressProperty,
                new Binding("Progress", source: _item));
            progressBar.SetAppThemeColor(ProgressBar.ProgressColorProperty,
                ZenColor.SaveButtonBackground, ZenColor.SaveButtonBackground);
            progressBar.SetAppThemeColor(ProgressBar.BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.12f),
                ZenColor.SaveButtonBackground.WithAlpha(0.25f));

            Label countLabel = new Label
            {
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };
            countLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            // Count text comes from the item's SerialCountDisplay.
            countLabel.SetBinding(Label.TextProperty,
                new Binding("SerialCountDisplay", source: _item));

            progressGrid.Add(progressBar, 0, 0);
            progressGrid.Add(countLabel, 1, 0);
            vstack.Add(progressGrid);

            // Divider above serials list
            vstack.Add(new BoxView
            {
                HeightRequest = 1,
                Margin = new Thickness(0, 4, 0, 0),
                BackgroundColor = Colors.Gray.WithAlpha(0.15f)
            });

            return vstack;
        }

        private View BuildSerialList()
        {
            Label emptyLabel = new Label
            {
                Text = "No serials scanned yet",
                FontSize = 14,
                TextColor = Colors.Gray,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 28)
            };
            // The placeholder is shown only while the item's HasEntries is false, because the
            // converter inverts the value.
            emptyLabel.SetBinding(Label.IsVisibleProperty,
                new Binding("HasEntries", source: _item, converter: new InverseBoolConverter()));

            FlexLayout flexLayout = new FlexLayout
            {
                Padding = new Thickness(20, 14),
                Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
                Direction = Microsoft.Maui.Layouts.FlexDirection.Row,
                JustifyContent = Microsoft.Maui.Layouts.FlexJustify.Start,
                AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Start
            };
            // Each element of PickEntries becomes one chip inside the wrapping row layout, and the
            // chips follow changes to that collection.
            flexLayout.SetBinding(BindableLayout.ItemsSourceProperty,
                new Binding("PickEntries", source: _item));
            // CreateSerialChip runs once per entry, and each chip's BindingContext is its own
            // PickEntryModel.
            BindableLayout.SetItemTemplate(flexLayout, new DataTemplate(CreateSerialChip));

            // Both the chips and the placeholder sit inside one ScrollView, so a long list scrolls
            // within the middle row instead of pushing the entry section off the sheet.
            return new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Children = { flexLayout, emptyLabel }
                }
            };
        }

        /// <summary>
        /// Builds the view for one picked entry, showing its serial text and a remove icon.
        /// </summary>
        private View CreateSerialChip()
        {
            Border chip = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(10, 7),
                Margin = new Thickness(0, 0, 8, 8)
            };
            chip.SetAppThemeColor(Border.BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.08f),
                ZenColor.SaveButtonBackground.WithAlpha(0.20f));
            chip.SetAppThemeColor(Border.StrokeProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.35f),
                ZenColor.SaveButtonBackground.WithAlpha(0.50f));

            HorizontalStackLayout row = new HorizontalStackLayout { Spacing = 8 };

            row.Add(new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uEF6B",
                FontSize = 13,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center
            });

            Label serialLabel = new Label
            {
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center
            };
            serialLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            // No source is given, so the path resolves against the chip's inherited context, which
            // is the entry's SerialDisplay.
            serialLabel.SetBinding(Label.TextProperty, "SerialDisplay");
            row.Add(serialLabel);

            Label removeIcon = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uE5CD",
                FontSize = 16,
                TextColor = Colors.Gray,
                VerticalOptions = LayoutOptions.Center
            };
            TapGestureRecognizer removeTap = new TapGestureRecognizer();
            removeTap.Tapped += (sender, _) =>
            {
                // The sender is the remove icon, which inherits the chip's PickEntryModel as
                // context; the item is then asked to remove that exact entry.
                if (sender is VisualElement ve &&
                    ve.BindingContext is PickEntryModel entry)
                    _item.RemoveEntry(entry);
            };
            removeIcon.GestureRecognizers.Add(removeTap);
            row.Add(removeIcon);

            chip.Content = row;
            return chip;
        }

        private View BuildEntrySection()
        {
            VerticalStackLayout vstack = new VerticalStackLayout
            {
                Spacing = 12,
                Padding = new Thickness(20, 10, 20, 32)
            };

            // Divider above entry row
            vstack.Add(new BoxView
            {
                HeightRequest = 1,
                BackgroundColor = Colors.Gray.WithAlpha(0.15f)
            });

            // Entry + camera row
            Border entryBorder = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                HeightRequest = 52,
                Padding = new Thickness(4, 0)
            };
            entryBorder.SetAppThemeColor(Border.StrokeProperty, Colors.LightGray, Colors.DarkGray);
            entryBorder.SetAppThemeColor(Border.BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
            // While the item reports it cannot take another entry, the whole input row, including
            // the camera icon, is disabled.
            entryBorder.SetBinding(Border.IsEnabledProperty,
                new Binding("CanAddEntry", source: _item));
            // Opacity is also driven by CanAddEntry through a converter, so the disabled state is
            // visible.
            entryBorder.SetBinding(Border.OpacityProperty,
                new Binding("CanAddEntry", converter: new CanAddEntryOpacityConverter(), source: _item));

            Grid entryGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(50))
                }
            };

            _entry = new Entry
            {
                Placeholder = "Scan or type serial number",
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(12, 0, 0, 0),
                BackgroundColor = Colors.Transparent,
                ReturnType = ReturnType.Done
            };
            _entry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
            _entry.SetAppThemeColor(Entry.PlaceholderColorProperty, Colors.Gray, Colors.DarkGray);
            // Completed covers pressing Done on the keyboard, as well as scanners that send a
            // return after the text.
            _entry.Completed += OnSerialEntryCompleted;
            // Unfocused also commits, so text left in the box when focus moves away is not lost.
            _entry.Unfocused += OnSerialEntryUnfocused;

            // Camera icon
            Label cameraIcon = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uF206",
                FontSize = 24,
                TextColor = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            TapGestureRecognizer cameraTap = new TapGestureRecognizer();
            cameraTap.Tapped += OnCameraTapped;
            cameraIcon.GestureRecognizers.Add(cameraTap);

            entryGrid.Add(_entry, 0, 0);
            entryGrid.Add(cameraIcon, 1, 0);
            entryBorder.Content = entryGrid;
            vstack.Add(entryBorder);

            // Done button
            EnhancedButton doneBtn = new EnhancedButton
            {
                Text = "Done",
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                BackgroundColor = ZenColor.SaveButtonBackground,
                CornerRadius = 12,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.Fill
            };
            // Done only closes the sheet; entries are already added to the item as each serial is
            // accepted.
            doneBtn.Clicked += async (_, _) => await DismissAsync();
            vstack.Add(doneBtn);

            return vstack;
        }

        // ── Input helpers ────────────────────────────────────────────────────────

        private void OnSerialEntryCompleted(object sender, EventArgs e)
        {
            // Routes the finished entry text to the shared commit path.
            if (sender is Entry e_)
                CommitSerial(e_);
        }

        private void OnSerialEntryUnfocused(object sender, FocusEventArgs e)
        {
            // Commits only non-blank text; because CommitSerial clears the box, an unfocus that
            // follows a Completed finds it empty, and the serial is not committed a second time.
            if (sender is Entry e_ && !string.IsNullOrWhiteSpace(e_.Text))
                CommitSerial(e_);
        }

        private async void CommitSerial(Entry entry)
        {
            // Takes the trimmed text, then clears and refocuses the box before any checks, so the
            // next serial can be entered while alerts are shown.
            string serial = entry.Text?.Trim();
            entry.Text = string.Empty;
            entry.Focus();

            // Blank input, or an item that cannot take more entries, is dropped without a message.
            if (string.IsNullOrWhiteSpace(serial) || !_item.CanAddEntry)
                return;

            // Checks that the serial is valid and not reserved for this item's location and item
            // master; on failure the user is told and nothing is added.
            if (!SerialDataAccess.CheckValidSerialNotReserved(serial, _item.LocationId, _item.ItemMasterId))
            {
                await DisplayAlert("Invalid Serial",
                    $"Serial \"{serial}\" is not available for {_item.SKU} at this location.", "OK");
                return;
            }

            // Rejects a serial already present in any existing entry's Serials, using an exact
            // string match. For example, with entries holding A1 and B2, scanning B2 shows the
            // duplicate alert.
            if (_item.HasEntries && _item.PickEntries.Any(e => e.Serials.Contains(serial)))
            {
                await DisplayAlert("Duplicate Serial",
                    $"Serial \"{serial}\" has already been added.", "OK");
                return;
            }

            // Each accepted serial becomes its own entry with a quantity of 1 and a one-element
            // serial list.
            _item.AddEntry(new PickEntryModel
            {
                Quantity = 1,
                Serials = new List<string> { serial }
            });
        }

        /// <summary>
        /// Opens the scanner as a modal and handles at most one scan result through a self-removing
        /// handler.
        /// </summary>
        private async void OnCameraTapped(object sender, TappedEventArgs e)
        {
            if (_isExecuting)
                return;

            _isExecuting = true;

            // Nothing opens if the item cannot take another entry, and the guard is reset so a
            // later tap can try again.
            if (!_item.CanAddEntry)
            {
                _isExecuting = false;
                return;
            }

            BarcodeScannerPage scanPage = new BarcodeScannerPage();

            EventHandler<string> handler = null;
            // The handler is declared before assignment so it can refer to itself and unsubscribe.
            handler = async (sender, barcode) =>
            {
                // Unsubscribing first means later BarcodeScanned events from the same page run
                // none of this.
                scanPage.BarcodeScanned -= handler;
                // The scanner page is popped on the main thread, because the event may be raised
                // from another thread.
                if (sender is Page page)
                    await MainThread.InvokeOnMainThreadAsync(() => page.Navigation.PopModalAsync());

                // The same trimming and blank check as typed input; a blank scan closes the
                // scanner and adds nothing.
                string serial = barcode?.Trim();
                if (string.IsNullOrWhiteSpace(serial))
                    return;

                // The same availability check as typed input; the alert is marshalled to the main
                // thread.
                if (!SerialDataAccess.CheckValidSerialNotReserved(serial, _item.LocationId, _item.ItemMasterId))
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                        DisplayAlert("Invalid Serial",
                            $"Serial \"{serial}\" is not available for {_item.SKU} at this location.", "OK"));
                    return;
                }

                // This duplicate test ignores case and skips entries whose Serials is null.
                if (_item.HasEntries && _item.PickEntries.Any(e =>
                        e.Serials?.Any(s => string.Equals(s, serial, StringComparison.OrdinalIgnoreCase)) == true))
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                        DisplayAlert("Duplicate Serial",
                            $"Serial \"{serial}\" has already been added.", "OK"));
                    return;
                }

                // The add is posted to the main thread and checks CanAddEntry again, since that
                // value was last read before the scanner opened.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (_item.CanAddEntry)
                    {
                        _item.AddEntry(new PickEntryModel { Quantity = 1, Serials = new List<string>(1) { serial } });
                    }
                });
            };

            scanPage.BarcodeScanned += handler;
            await Navigation.PushModalAsync(scanPage);
            // Reached once the push has finished, while the scanner may still be open; the scan
            // handler runs independently of this flag.
            _isExecuting = false;
        }
    }
}
