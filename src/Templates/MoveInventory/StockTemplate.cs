/*
 * Builds the stock step of an inventory move: a search combo box, a total of line items and a list
 * of item cards bound to the carousel object's Model, with an activity indicator laid over all
 * three rows. Typing filters Model.filteredInventoryItems from Model.inventoryItems after a 300 ms
 * pause. Leaving the search bar or tapping a combo entry resolves a single row and selects it in
 * the list. Selecting a row either adds one unit, when one-to-one scanning is on and the row came
 * from a search, or opens a modal popup to edit and save the quantity. Serialized items that are
 * not moved in full get a second popup for serials, and saves announce the list with an
 * "UpdateConfirmListForEasyMove" message. The fromSearch and selectionMade flags carry state from
 * the search handlers to the selection handler and are cleared when a selection is finished or
 * cancelled.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Collections;
using CommunityToolkit.Mvvm.Messaging;
using Core.AutomationIDs;
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.Views;
using Core.Views.Elements;
using Core.Views.Elements.DataLists;
using Core.Views.Elements.DataLists.Cells;
using Microsoft.Maui.Layouts;
using ZXing.Net.Maui;

namespace Core.Templates.MoveInventory
{
    /// <summary>
    /// A Grid whose BindingContext must be a MoveInventoryCarouselObject for search, selection and
    /// the bindings set in OnBindingContextChanged to work.
    /// </summary>
    public class StockTemplate : Grid
    {
        private ZenObservableCollection<ComboBoxListData> data;
        private ImprovedComboBox<ComboBoxListData> itemComboBox;
        private MoveInventoryCarouselObject carouselObject;

        private CollectionView collection;

        private List<ItemMaster> itemMasters = new List<ItemMaster>();
        /// <summary>
        /// Set once a search or combo tap has chosen a row, so SearchBar_ItemTapped ignores further
        /// taps until a save, cancel, serial close or "removeSelection" message clears it.
        /// </summary>
        private bool selectionMade;

        /// <summary>
        /// True when SearchBar_Unfocused picked the row; with one-to-one scanning enabled it makes
        /// the selection add one unit instead of opening the quantity popup.
        /// </summary>
        private bool fromSearch;

        /// <summary>
        /// Started and stopped by the "runIndicator" and "endIndicator" messages, which also
        /// disable and re-enable the card list.
        /// </summary>
        private ActivityIndicator activityIndicator = new ActivityIndicator();

        private Grid totalLineItemsGrid;
        private ZenGridLabel totalLineItemsLabel;
        private ZenGridLabel totalLineItemCount;
        /// <summary>
        /// Owned by SearchBar_TextChanged: each change cancels the previous token, so only the last
        /// text in a quick burst is processed.
        /// </summary>
        private CancellationTokenSource _textChangedCTS;

        public StockTemplate()
        {
            data = new ZenObservableCollection<ComboBoxListData>();

            HorizontalOptions = LayoutOptions.Fill;
            VerticalOptions = LayoutOptions.Fill;
            RowSpacing = 15;
            // Row 0 takes the remaining height for the combo box, row 1 is a fixed 50-unit bar for
            // the line item total, and row 2 sizes to the card list.
            this.RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) },
            };

            totalLineItemsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            // Backgrounds follow the page background in both light and dark themes.
            totalLineItemsGrid.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            totalLineItemsLabel = new ZenGridLabel
            {
                Text = "Total Line Items: ",
                HorizontalTextAlignment = TextAlignment.Center,
            };
            totalLineItemsLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            // Shows "0" until OnBindingContextChanged binds it to the count of
            // Model.inventoryItems.
            totalLineItemCount = new ZenGridLabel
            {
                Text = "0",
                HorizontalTextAlignment = TextAlignment.Center,
            };
            totalLineItemCount.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            totalLineItemsGrid.Add(totalLineItemsLabel, 0, 0);
            totalLineItemsGrid.Add(totalLineItemCount, 1, 0);

            // Routes the search bar events to the handlers below: gaining focus clears existing
            // text, text changes filter the list, losing focus looks up an exact match, and a
            // tapped entry selects the matching row.
            var comboBoxActions = new ComboBoxActions
            {
                SearchGainedFocus = SearchBar_Focused,
                SearchLostFocus = SearchBar_Unfocused,
                TextChanged = SearchBar_TextChanged,
                ItemSelected = SearchBar_ItemTapped,
                DisabledDropDown = true
            };

            itemComboBox = new ImprovedComboBox<ComboBoxListData>(comboBoxActions, true)
            {
                Padding = 5
            };
            itemComboBox.SearchBar.AutomationId = MoveInventoryPageIds.StockItemSearchBar;

            // Single selection: each pick raises Collection_SelectionChanged, and the handlers set
            // SelectedItem back to null afterwards so the same row can be picked again.
            collection = new CollectionView
            {
                SelectionMode = SelectionMode.Single,
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 10 }
            };
            collection.AutomationId = MoveInventoryPageIds.StockItemCollectionView;

            #region ItemTemplate

            // Each card waits for its BindingContext; rows that are not InvItemsRestObject or that
            // have no moveItemObj are left unbound.
            collection.ItemTemplate = new DataTemplate(() =>
            {
                ImprovedItemCard card = new ImprovedItemCard(false);

                card.BindingContextChanged += (s,e)=>
                {
                    if (card.BindingContext is not InvItemsRestObject item)
                    {
                        return;
                    }

                    if (item.moveItemObj is null)
                    {
                        return;
                    }

                    // Maps the move item to card data; a non-blank imgSource goes through new Uri,
                    // so it must be an absolute URI, and detailMissing tints the card red at 0.25
                    // opacity.
                    card.BindTo(item.moveItemObj, mi =>
                    {
                        return new ItemCardDetailData
                        {
                            Sku = mi.sku,
                            Qty = mi.qtyToMoveOutOfStock,
                            Description = mi.description,
                            Expiration = mi.expiryString,
                            Lot = mi.lotNumberString,
                            ItemCardImage = !string.IsNullOrWhiteSpace(mi.imgSource) ? ImageSource.FromUri(new Uri(mi.imgSource)) : null,
                            ShowOpacityOverlay = mi.detailMissing,
                            OverlayOpacity = 0.25,
                            OverlayColor = Colors.Red
                        };
                    });
                };

                return card;
            });

            #endregion

            // Grid.Add takes column then row, so the three views stack in rows 0, 1 and 2 of the
            // single column.
            this.Add(itemComboBox, 0, 0);
            this.Add(totalLineItemsGrid, 0, 1);
            this.Add(collection, 0, 2);

            activityIndicator.Color = App.QuaralixMode ? ZenColor.QuaralixBlue : ZenColor.SaveButtonBackground;
            activityIndicator.Scale = .5;
            // AddWithSpan places the indicator at row 0, column 0, spanning three rows and one
            // column, so it covers the whole template.
            this.AddWithSpan(activityIndicator, 0, 0, 3, 1);

            // Each message string is tested separately; while "runIndicator" has the list
            // disabled, Collection_SelectionChanged drops any selection until "endIndicator"
            // enables it again.
            WeakReferenceMessenger.Default.Register<SimpleMessage>(this, (r, m) =>
            {
                if (m.Message == "removeSelection")
                {
                    selectionMade = false;
                    collection.SelectedItem = null;
                }

                if (m.Message == "runIndicator")
                {
                    activityIndicator.IsRunning = true;
                    collection.IsEnabled = false;
                }

                if (m.Message == "endIndicator")
                {
                    activityIndicator.IsRunning = false;
                    collection.IsEnabled = true;
                }
            });

            collection.SelectionChanged += Collection_SelectionChanged;

            // The combo box source is loaded on the dispatcher once the view is loaded; ListItems
            // is assigned before SetFinalData is called.
            Loaded += async (sender, e) =>
            {
                await Dispatcher.DispatchAsync(() =>
                {
                    itemComboBox.ListItems = ItemMasterDataAccess.GetItemMastersForComboBox(true);
                    itemComboBox.SetFinalData();
                });
            };

            AutomationId = MoveInventoryPageIds.StockCarousel;
        }

        /// <summary>
        /// Handles a picked row in one of two ways: a one-to-one scan changes the quantity in
        /// place, otherwise a modal popup is built with the SKU, the bound move quantity, optional
        /// lot and expiry, a picker capped at stock, and Move All, Cancel and Save buttons.
        /// </summary>
        private async void Collection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedItem to null raises this handler again with an empty selection,
            // which the next check turns into a return.
            if (!collection.IsEnabled)
            {
                collection.SelectedItem = null;
                return;
            }

            // Only InvItemsRestObject rows are handled; the empty selection caused by a reset also
            // returns here.
            if (e.CurrentSelection.FirstOrDefault() is not InvItemsRestObject selectedRow)
            {
                return;
            }

            MoveInventoryItem item = selectedRow.moveItemObj;

            // The direct cast requires BindingContext to be a MoveInventoryCarouselObject: another
            // type throws InvalidCastException, and null fails when Model is read.
            MoveInventoryCarouselObject carouselObject = (MoveInventoryCarouselObject)BindingContext;

            MoveInventoryModel model = carouselObject.Model;


            if (item is null)
            {
                return;
            }

            // The search bar loses focus before any change; the one-to-one path focuses it again
            // when done.
            if (itemComboBox.SearchBar.IsFocused)
            {
                itemComboBox.SearchBar.Unfocus();
            }

            // One-to-one scanning adds a unit per scan. Example: stock 3 and quantity 1 gives 2
            // with moveAll false; quantity 2 gives 3 with moveAll true; at quantity 3 the else
            // branch clears the selection and refocuses the search bar without changing the item.
            if (App.Settings.enableonetoonescanning == 1 && fromSearch)
            {
                if (item.quantity < item.stock)
                {
                    item.quantity++;
                    item.moveAll = (item.quantity == item.stock);
                }
                else
                {
                    selectionMade = false;
                    collection.SelectedItem = null;
                    itemComboBox.SearchBar.Focus();
                    return;
                }

                // A serialized item that is not moving all its stock needs serials chosen, so the
                // serial popup opens with the origin location's serials, the new quantity and the
                // serials already picked.
                if (!item.moveAll && item.itemMaster.serialized == 1)
                {
                    MoveInventorySerialLayout serialLayout = new MoveInventorySerialLayout(SerialDataAccess.GetSerialsForItemMasterAndLocationId(item.itemId, model.originLocationId), item.quantity, item.serials);
                    PopupElement popup = new PopupElement(serialLayout, true, true);
                    popup.AutomationId = MoveInventoryPageIds.SerialPopup;

                    // On close, serials are added for the request, the confirm list is refreshed,
                    // and detailMissing is set unless the serial count equals the quantity; for
                    // example, quantity 3 with 2 serials leaves the card flagged.
                    serialLayout.CloseButton.Clicked += async (_, _) =>
                    {
                        WeakReferenceMessenger.Default.Send<SimpleMessage>(new SimpleMessage("removeFocus"));
                        itemComboBox.SearchBar.Focus();
                        item.AddSerialsForRest();
                        WeakReferenceMessenger.Default.Send<ComplexMessage<ZenObservableCollection<InvItemsRestObject>>>(new ComplexMessage<ZenObservableCollection<InvItemsRestObject>>("UpdateConfirmListForEasyMove", model.inventoryItems));

                        if (item.serials.Count < item.quantity)
                        {
                            item.detailMissing = true;
                        }
                        else if (item.serials.Count > item.quantity)
                        {
                            item.detailMissing = true;
                        }
                        else
                        {
                            item.detailMissing = false;
                        }

                        await popup.ClosePopupElement();
                    };

                    await Navigation.PushModalAsync(popup);
                }
                else
                {
                    itemComboBox.SearchBar.Focus();
                }

                // Here the flags and selection are reset right away, before the serial popup is
                // closed, so the next scan starts clean.
                fromSearch = false;
                selectionMade = false;
                collection.SelectedItem = null;

                return;
            }


            // Quantity popup path, used when one-to-one scanning is off or the row was not found
            // by SearchBar_Unfocused.
            ZenGrid grid = new ZenGrid(false);
            grid.VerticalOptions = LayoutOptions.Fill;
            grid.HorizontalOptions = LayoutOptions.Fill;
            grid.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            ItemPicker picker = new ItemPicker(showAllOption: false, showFractionKeyboard: false);
            picker.SetAutomationIds(MoveInventoryPageIds.StockPickerEntry,
                MoveInventoryPageIds.StockPickerIncreaseLabelButton,
                MoveInventoryPageIds.StockPickerDecreaseLabelButton);
            // The entry's maximum is the stock cast to int, and it starts at the item's current
            // quantity.
            picker.PickerEntry.Max = (int)item.stock;
            picker.PickerEntry.Text = item.quantity.ToString();
            picker.VerticalOptions = LayoutOptions.Center;

            EnhancedButton allItems = new EnhancedButton
            {
                BackgroundColor = ZenColor.ZenBlueGray,
                Text = ZenLocalization.ZenStrings.MoveAll,
                TextColor = Colors.White,
                AutomationId = MoveInventoryPageIds.MoveAllButton
            };

            // Move All only fills the entry with the maximum; nothing is written to the item until
            // Save parses it.
            allItems.Clicked += (_, _) =>
            {
                picker.PickerEntry.Text = picker.PickerEntry.Max.ToString();
            };

            ZenGrid buttonGrid = new ZenGrid(false)
            {
                Padding = 10,
                ColumnSpacing = 10
            };
            buttonGrid.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            EnhancedButton saveItems = new EnhancedButton
            {
                BackgroundColor = ZenColor.SaveButtonBackground,
                Text = ZenLocalization.ZenStrings.Save,
                TextColor = Colors.White,
                AutomationId = MoveInventoryPageIds.StockSaveButton
            };

            saveItems.Clicked += async (_, _) =>
            {
                picker.PickerEntry.Unfocus();

                bool shownSerialPanel = false;
                // Text that is not a whole number leaves the popup open; otherwise the value
                // is taken as entered.
                if (!int.TryParse(picker.PickerEntry.Text, out int enteredQuantity))
                {
                    return;
                }
                // moveAll is true only when the entered quantity equals stock; for example, 5 of 5
                // skips the serial popup, while 3 of 5 on a serialized item opens it.
                item.quantity = enteredQuantity;
                item.moveAll = (item.quantity == item.stock);

                MoveInventorySerialLayout serialLayout;

                // The quantity popup is popped before the serial popup is pushed, so one modal is
                // open at a time; in this branch the selection flags are reset only when the
                // serial popup closes.
                if (!item.moveAll && item.itemMaster.serialized == 1)
                {
                    shownSerialPanel = true;
                    serialLayout = new MoveInventorySerialLayout(SerialDataAccess.GetSerialsForItemMasterAndLocationId(item.itemId, model.originLocationId), item.quantity, item.serials);
                    PopupElement popup = new PopupElement(serialLayout, true, true);

                    serialLayout.CloseButton.Clicked += async (_, _) =>
                    {
                        WeakReferenceMessenger.Default.Send<SimpleMessage>(new SimpleMessage("removeFocus"));
                        item.AddSerialsForRest();
                        WeakReferenceMessenger.Default.Send<ComplexMessage<ZenObservableCollection<InvItemsRestObject>>>(new ComplexMessage<ZenObservableCollection<InvItemsRestObject>>("UpdateConfirmListForEasyMove", model.inventoryItems));
                        selectionMade = false;
                        fromSearch = false;
                        collection.SelectedItem = null;


                        // Same count rule as the one-to-one path: any mismatch between serials and
                        // quantity flags the card.
                        if (item.serials.Count < item.quantity)
                        {
                            item.detailMissing = true;
                        }
                        else if (item.serials.Count > item.quantity)
                        {
                            item.detailMissing = true;
                        }
                        else
                        {
                            item.detailMissing = false;
                        }

                        await popup.ClosePopupElement();
                    };
                    await Navigation.PopModalAsync();
                    await Navigation.PushModalAsync(popup);
                }

                // A save without serials closes the quantity popup, returns focus to the combo box
                // and sends the full inventoryItems for the confirm list.
                if (!shownSerialPanel)
                {
                    fromSearch = false;
                    selectionMade = false;
                    collection.SelectedItem = null;
                    await Navigation.PopModalAsync();
                    itemComboBox.Focus();

                    WeakReferenceMessenger.Default.Send<ComplexMessage<ZenObservableCollection<InvItemsRestObject>>>(new ComplexMessage<ZenObservableCollection<InvItemsRestObject>>("UpdateConfirmListForEasyMove",model.inventoryItems));
                }
            };

            EnhancedButton denyItems = new EnhancedButton
            {
                BackgroundColor = ZenColor.CancelButtonBackground,
                Text = ZenLocalization.ZenStrings.Cancel,
                TextColor = Colors.White,
                AutomationId = MoveInventoryPageIds.StockCancelButton
            };

            // Cancel leaves item.quantity unchanged, since only Save writes to it.
            denyItems.Clicked += async (_, _) =>
            {
                picker.PickerEntry.Unfocus();

                selectionMade = false;
                collection.SelectedItem = null;
                fromSearch = false;
                await Navigation.PopModalAsync();
            };

            buttonGrid.Add(denyItems, 0, 0);
            buttonGrid.Add(saveItems, 1, 0);

            
                grid.RowSpacing = 15;



            #region Expiration Date and/or Lot Number

            // Lot and expiry share one row. With both, lot sits on the left and expiry is
            // right-aligned in a second column; with one, it sits alone. With neither, the empty
            // lot label fills this grid, but the grid is never added to the popup.
            ZenGrid lotExpiryGrid = new ZenGrid(true);
            lotExpiryGrid.AddColumn();

            ZenLabel lotLabel = new ZenLabel();
            lotLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            ZenLabel expLabel = new ZenLabel();
            expLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            lotExpiryGrid.VerticalOptions = LayoutOptions.Center;

            bool hasLot = false;
            bool hasExp = false;

            if (item.expirationDate is not null)
            {
                expLabel.Text = item.expiryString;
                expLabel.FontSize = 16;
                hasExp = true;
            }

            if (item.lotNumber is not null)
            {
                lotLabel.Text = $"{ZenLocalization.ZenStrings.LotNumber} {item.lotNumber}";
                lotLabel.FontSize = 16;
                hasLot = true;
            }

            if (hasLot && hasExp)
            {
                lotExpiryGrid.Add(lotLabel, 0, 0);
                expLabel.HorizontalTextAlignment = TextAlignment.End;
                lotExpiryGrid.Add(expLabel, 1, 0);
            }
            else if (hasExp)
            {
                lotExpiryGrid.Add(expLabel, 0, 0);
            }
            else
            {
                lotExpiryGrid.Add(lotLabel, 0, 0);
            }

            #endregion


            #region SKU LAYOUT

            ZenLabel skuLabel = new ZenLabel();
            skuLabel.Text = item.sku;
            skuLabel.FontAttributes = FontAttributes.Bold;
            skuLabel.VerticalOptions = LayoutOptions.Start;
            skuLabel.HorizontalOptions = LayoutOptions.Center;
            skuLabel.HorizontalTextAlignment = TextAlignment.Center;
            skuLabel.FontSize = 30;
            skuLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            #endregion

            #region Move Details

            ZenLabel moveDetails = new ZenLabel();
            // Bound rather than set, so the label takes qtyToMoveOutOfStock from the item through
            // the binding.
            moveDetails.BindingContext = item;
            moveDetails.FontAttributes = FontAttributes.Bold;
            moveDetails.VerticalOptions = LayoutOptions.Start;
            moveDetails.HorizontalOptions = LayoutOptions.Center;
            moveDetails.HorizontalTextAlignment = TextAlignment.Center;
            moveDetails.FontSize = 22;
            moveDetails.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            moveDetails.SetBinding(Label.TextProperty, "qtyToMoveOutOfStock");

            #endregion

            // Five rows hold SKU, move details, picker, Move All and buttons. A sixth is added
            // when lot or expiry exists, which puts lot and expiry in row 2 and moves the rest
            // down one. Example with a lot only: SKU 0, details 1, lot 2, picker 3, Move All 4,
            // buttons 5.
            grid.AddRow(1, GridUnitType.Auto); //0
            grid.AddRow(1, GridUnitType.Auto); //1
            grid.AddRow(1, GridUnitType.Auto); //2
            grid.AddRow(1, GridUnitType.Auto); //3
            grid.AddRow(1, GridUnitType.Auto); //4

            if (hasLot || hasExp)
            {
                grid.AddRow(1, GridUnitType.Auto);
                grid.Add(lotExpiryGrid, 0, 2);
            }

            grid.Add(skuLabel, 0, 0);
            grid.Add(moveDetails, 0, 1);
            grid.Add(picker, 0, hasLot || hasExp ? 3 : 2);
            grid.Add(allItems, 0, hasLot || hasExp ? 4 : 3);
            grid.Add(buttonGrid, 0, hasLot || hasExp ? 5 : 4);

            ScrollView sv = new ScrollView();
            HorizontalOptions = LayoutOptions.Fill;
            VerticalOptions = LayoutOptions.Fill;
            sv.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            sv.Content = grid;

            // The whole popup content scrolls; Save and Cancel close it with PopModalAsync.
            PopupElement detailPopup = new PopupElement(sv, true, true);

            await Navigation.PushModalAsync(detailPopup);
        }

        /// <summary>
        /// Clears leftover text when the search bar gains focus, so a new scan does not append to
        /// the last one.
        /// </summary>
        private void SearchBar_Focused(object sender, FocusEventArgs e)
        {
            if (itemComboBox.SearchBar.Text.StringContainsText())
            {
                itemComboBox.SearchBar.Text = string.Empty;
            }
        }

        /// <summary>
        /// Resolves the finished search text to a single row of filteredInventoryItems and selects
        /// it, marking the selection as coming from a search.
        /// </summary>
        private void SearchBar_Unfocused(object sender, FocusEventArgs e)
        {
            if (sender is not ZenSearchEntry searchBar)
            {
                return;
            }

            if (BindingContext is not MoveInventoryCarouselObject moveCarouselObject)
            {
                return;
            }

            string txt = searchBar.Text;

            if (!txt.StringContainsText())
            {
                return;
            }

            // An "IM+" prefix carries an item master id: "IM+42" parses 42 from the text after the
            // '+' and matches imasterid exactly; an id that does not parse does nothing.
            if (txt.StartsWith("IM+"))
            {
                if (!int.TryParse(txt.Substring(txt.IndexOf('+') + 1), out int id))
                {
                    return;
                }

                InvItemsRestObject item = moveCarouselObject.Model.filteredInventoryItems.Find(item => item.imasterid == id);

                if (item is not null)
                {
                    // The flags are set before SelectedItem because that assignment raises
                    // Collection_SelectionChanged, which reads fromSearch.
                    fromSearch = true;
                    selectionMade = true;
                    collection.SelectedItem = item;
                }
            }
            else
            {
                // Otherwise the text must equal the SKU, or the item master UPC when moveItemObj
                // exists, ignoring case. Only the filtered list is searched, so the row must have
                // passed the current filter.
                InvItemsRestObject item = moveCarouselObject.Model.filteredInventoryItems.Find(x => x.sku.Equals(txt, StringComparison.CurrentCultureIgnoreCase)
                                                                                           ||  x.moveItemObj is not null && x.moveItemObj.itemMaster.imasterupc.Equals(txt, StringComparison.CurrentCultureIgnoreCase));

                if (item is null)
                {
                    // Fallback: an alternate barcode maps to a unit-of-measure record, and its
                    // imasterid picks the row.
                    ItemMasterUom? imUom = ItemMasterUOMDataAccess.GetItemMasterUOMByAltBarcode(txt);

                    if (imUom != null)
                    {
                        item = moveCarouselObject.Model.filteredInventoryItems.Find(im => im.imasterid == imUom.imasterid);
                    }
                }

                if (item is not null)
                {
                    fromSearch = true;
                    selectionMade = true;
                    collection.SelectedItem = item;
                }
            }

        }

        /// <summary>
        /// Debounced filter: each change waits 300 ms and is dropped if another change arrives
        /// first. Typing "A" then "AB" quickly cancels the wait started for "A", so only "AB"
        /// filters the list.
        /// </summary>
        private async void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            string txt = e.NewTextValue;

            // Cancel any existing delay
            _textChangedCTS?.Cancel();
            _textChangedCTS = new CancellationTokenSource();
            var token = _textChangedCTS.Token;

            // Delay before processing (debouncing)
            try
            {
                await Task.Delay(300, token);
            }
            catch (TaskCanceledException)
            {
                // Task was cancelled, exit the method
                return;
            }

            if (BindingContext is not MoveInventoryCarouselObject moveInventoryCarouselObject)
            {
                return;
            }

            // Empty text copies the full inventoryItems list back into the filtered list.
            if (!txt.StringContainsText())
            {
                await Dispatcher.DispatchAsync(() =>
                {
                    moveInventoryCarouselObject.Model.filteredInventoryItems.Clear();
                    moveInventoryCarouselObject.Model.filteredInventoryItems.AddRange(moveInventoryCarouselObject.Model.inventoryItems);
                });
                return;
            }

            // For "IM+" text the id is matched as a substring of imasterid: "IM+42" keeps ids 42,
            // 142 and 420. TryParse drops leading zeros, so "IM+042" also searches for "42".
            if (txt.StartsWith("IM+"))
            {
                if (!int.TryParse(txt.Substring(txt.IndexOf('+') + 1), out int id))
                {
                    return;
                }

                await Dispatcher.DispatchAsync(() =>
                {
                    moveInventoryCarouselObject.Model.filteredInventoryItems.Clear();
                    moveInventoryCarouselObject.Model.filteredInventoryItems.AddRange(moveInventoryCarouselObject.Model.inventoryItems.FindAll(item => item.imasterid.ToString().Contains(id.ToString())));
                });
            }
            else
            {
                // Free text keeps rows whose sku, description, upc or category contain it,
                // ignoring case in the current culture.
                await Dispatcher.DispatchAsync(() =>
                {
                    moveInventoryCarouselObject.Model.filteredInventoryItems.Clear();
                    moveInventoryCarouselObject.Model.filteredInventoryItems.AddRange(moveInventoryCarouselObject.Model.inventoryItems.FindAll(item => item.sku.Contains(txt, StringComparison.CurrentCultureIgnoreCase) 
                                                                                                                            || item.description.Contains(txt, StringComparison.CurrentCultureIgnoreCase) 
                                                                                                                            || item.upc.Contains(txt, StringComparison.CurrentCultureIgnoreCase )
                                                                                                                            || item.category.Contains(txt, StringComparison.CurrentCultureIgnoreCase)));
                });

                // The count is read after the awaited dispatch has refilled the list. Only when
                // nothing matched is the alternate barcode tried, and its item master's rows
                // replace the empty result.
                if (moveInventoryCarouselObject.Model.filteredInventoryItems.Count == 0)
                {
                    ItemMasterUom? imUom = ItemMasterUOMDataAccess.GetItemMasterUOMByAltBarcode(txt);

                    if (imUom != null)
                    {
                        await Dispatcher.DispatchAsync(() =>
                        {
                            moveInventoryCarouselObject.Model.filteredInventoryItems.Clear();
                            moveInventoryCarouselObject.Model.filteredInventoryItems.AddRange(moveInventoryCarouselObject.Model.inventoryItems.FindAll(im => im.imasterid == imUom.imasterid));
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Selects the filtered row whose imasterid equals the tapped combo entry's Id.
        /// selectionMade blocks re-entry while a selection is in progress, and it is set before the
        /// entry's type is checked.
        /// </summary>
        private void SearchBar_ItemTapped(object sender, SelectedItemChangedEventArgs e)
        {
            if(selectionMade)
            {
                return;
            }

            if (BindingContext is not MoveInventoryCarouselObject moveInventoryCarouselObject)
            {
                return;
            }

            selectionMade = true;

            if (e.SelectedItem is not ComboBoxListData item)
            {
                return;
            }

            InvItemsRestObject? fItem = moveInventoryCarouselObject.Model.filteredInventoryItems.Find(row => row.imasterid == item.Id);

            if (fItem is not null)
            {
                collection.SelectedItem = fItem;
            }
        }

        /// <summary>
        /// Rebinds on each context change: the list shows Model.filteredInventoryItems, while the
        /// total shows the count of Model.inventoryItems, so the total does not shrink when a
        /// search filters the list.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            collection.BindingContext = BindingContext;
            collection.SetBinding(ItemsView.ItemsSourceProperty, "Model.filteredInventoryItems");

            totalLineItemCount.BindingContext = BindingContext;
            totalLineItemCount.SetBinding(Label.TextProperty, "Model.inventoryItems.Count");
        }
    }
}
