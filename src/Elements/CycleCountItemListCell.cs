/*
 * A list cell for cycle count rows: it builds a set of theme-colored labels and an
 * ImprovedItemCard, and only the card becomes the cell's view. When an ItemMaster is bound, the
 * cell looks up the item's image name and warehouse par level through data-access calls, then
 * fills the card by mapping the item to ItemCardDetailData. A nonzero Anomaly paints the card and
 * labels in a fixed anomaly color; otherwise the theme-aware colors are set again, so a cell bound
 * to a normal row after an anomaly row does not keep the anomaly look. Appearing creates a
 * cancellation source, and disappearing cancels it, disposes it and drops the SKU-keyed
 * MessagingCenter subscriptions.
 */
using Core;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Core.Helpers;
using Core.Lang;
using Core.Rest;
using Core.ZenLocalization;
using System;
using CycleCountDetailPage = Core.SimpleViews.CycleCount.CycleCountItemPage; // the other version's count page: CycleCountItemPage counts a location now

namespace Core.Elements
{
    public class CycleCountItemListCell : ViewCell
    {
        #region methods members
        public ItemCardLabel colOne, colTwo, colThree, colFour, colFive, colSix, colSeven, expected, foundLabel, colOneHeader, colTwoHeader, colThreeHeader, colFourHeader, colFiveHeader, colSixHeader, serialLabel, expiryLabel, lotLabel, parLevelLabel;
        private Image colFourI, colFiveI, colSixI, colSevenI;
        public ContentView cv, cvTwo, cvHeader, cvTwoHeader, cvThree, cvFour, cvFive;
        /// <summary>
        /// Caption strings are read from ZenStrings once, when the cell is constructed.
        /// </summary>
        private string mSKU, mDescription, mUOM, mLotNumber, mExp, mSerialNumber;
        /// <summary>
        /// Set back to false in OnDisappearing, together with the unsubscribe calls for the current
        /// SKU.
        /// </summary>
        private bool alreadySubscribed = false;
        ImprovedItemCard grid;
        /// <summary>
        /// Taken from IMasterId on each bind and used for the image lookup.
        /// </summary>
        int itemID;
        /// <summary>
        /// Read once in the constructor, so the image URL uses the company that was current when
        /// the cell was created.
        /// </summary>
        int companyId;

        /// <summary>
        /// Null until OnAppearing runs; each appearance creates a new source, and each
        /// disappearance cancels it, disposes it and clears the field.
        /// </summary>
        CancellationTokenSource _cts;

        public CycleCountItemListCell()
        {
            mSKU = ZenStrings.SKU;
            mDescription = ZenStrings.Description;
            mUOM = ZenStrings.UOM;
            mLotNumber = ZenStrings.LotNumber;
            mExp = ZenStrings.Exp;
            mSerialNumber = ZenStrings.SerialNumber;
            companyId = App.Settings.lastcompanyid;
            grid = new ImprovedItemCard(false);

            //Columns
            colOne = new ItemCardLabel();
            // Each label gets a light/dark pair: black text on GridCellBackground in the light
            // theme, and white text on ListCellBackgroundEvenDark in the dark theme.
            colOne.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colOne.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);
            // Middle truncation keeps both the start and the end of a long SKU visible.
            colOne.LineBreakMode = LineBreakMode.MiddleTruncation;

            colTwo = new ItemCardLabel();
            colTwo.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colTwo.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);
            colTwo.LineBreakMode = LineBreakMode.TailTruncation;
            // The description is held to one line and cut at the end.
            colTwo.MaxLines = 1;

            colThree = new ItemCardLabel();
            colThree.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colThree.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            colFour = new ItemCardLabel();
            colFour.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colFour.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            colFive = new ItemCardLabel();
            colFive.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colFive.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            colSix = new ItemCardLabel();
            colSix.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colSix.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            colSeven = new ItemCardLabel();
            colSeven.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colSeven.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            expected = new ItemCardLabel();
            expected.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            expected.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            foundLabel = new ItemCardLabel();
            foundLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);
            foundLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            // The caption comes from the Lexicon with a colon appended, and it is not bound to the
            // item.
            foundLabel.Text = $"{Lexicon.GetField("CYCLECOUNT", "CCFFOUND")}:";

            cv = new ContentView();
            cv.Content = colOne;
            cv.SetAppThemeColor(ContentView.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);
            // The right padding is negative, so the SKU label extends 2 units past the content
            // view's right edge.
            cv.Padding = new Thickness(5, 0, -2, 0);
            // These string bindings resolve against whatever binding context the labels receive,
            // using the SKU, Description and FoundString property names.
            colOne.SetBinding(Label.TextProperty, "SKU");
            colOne.FontAttributes = FontAttributes.Bold;
            colTwo.SetBinding(Label.TextProperty, "Description");
            expected.SetBinding(Label.TextProperty, "FoundString");
            expected.FontAttributes = FontAttributes.Bold;
            serialLabel = new ItemCardLabel();
            serialLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            serialLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);
            expiryLabel = new ItemCardLabel();
            expiryLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            expiryLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);
            lotLabel = new ItemCardLabel();
            lotLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            lotLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);
            parLevelLabel = new ItemCardLabel();
            parLevelLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            parLevelLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            // Only the card is the cell's visible content.
            View = grid;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            var itemMaster = this.BindingContext as ItemMaster;
            // If the context is null or not an ItemMaster, the method returns early and the card
            // keeps its previous content and colors.
            if (itemMaster == null)
                return;

            itemID = itemMaster.IMasterId;

            var imageUrl = Data.ItemMasterDataAccess.GetItemImageById(itemID);
            // With companyId 7 and image name "a.png", the URL becomes
            // "{webserviceurl}/customer/7/images/items/a.png". If no image name is found, the URL
            // is empty and the card gets a null image.
            var imgsrc = StringHelper.StringContainsText(imageUrl) ? $"{App.Settings.webserviceurl}/customer/{companyId}/images/items/{imageUrl}" : "";
            // A missing expiration gives an empty string rather than null, unlike Lot and Serial
            // below. A present date is shown as month/day/year after the Exp caption.
            var dateString = itemMaster.ExpirationDate == null ? "" : $"{ZenStrings.Exp}: {itemMaster.ExpirationDate.Value.ToString("MM/dd/yyyy")}";

            // The image source and the date string are computed from itemMaster outside the
            // mapping. The other fields are read from the item passed into the lambda. ParLevel
            // makes a data-access call for the warehouse par level each time the mapping runs.
            grid.BindTo(itemMaster,
                (item) => new ItemCardDetailData
                {
                    ItemCardImage = string.IsNullOrWhiteSpace(imgsrc) ? null : ImageSource.FromUri(new Uri(imgsrc)),
                    Sku = item.SKU,
                    Description = item.Description,
                    Qty = item.FoundString,
                    Lot = StringHelper.StringContainsText(item.LotNumber) ? $"{ZenStrings.LotNumber}" + ": " + $"{item.LotNumber}" : null,
                    Expiration = dateString,
                    Serial = StringHelper.StringContainsText(item.Serial) ? $"{ZenStrings.SerialNoWithColonAndTrailingSpace}" + " " + $"{item.Serial}" : null,
                    ParLevel = $"{Lexicon.GetConcept("WAREHOUSE")} {Lexicon.GetField("ITEMMASTER", "IMFPARLEVEL")}: {Data.ItemMasterWarehouseDataAccess.GetItemMasterParLevel(item.IMasterId)}"
                });

            // The early return keeps resetColor from overwriting the anomaly colors that were just
            // applied.
            if (itemMaster.Anomaly != 0)
            {
                SetAnomalyColors();
                return;
            }
            resetColor();
        }

        /// <summary>
        /// Applies single fixed colors that do not follow the app theme. The anomaly background and
        /// LabelTextDark text are used in both light and dark modes.
        /// </summary>
        private void SetAnomalyColors()
        {
            // The card itself is recolored as well as the individual labels.
            grid.BackgroundColor = ZenColor.CycleCountAnomaly;

            colOne.BackgroundColor = ZenColor.CycleCountAnomaly;
            colOne.TextColor = ZenColor.LabelTextDark;
            colTwo.BackgroundColor = ZenColor.CycleCountAnomaly;
            colTwo.TextColor = ZenColor.LabelTextDark;
            foundLabel.BackgroundColor = ZenColor.CycleCountAnomaly;
            foundLabel.TextColor = ZenColor.LabelTextDark;
            expected.BackgroundColor = ZenColor.CycleCountAnomaly;
            expected.TextColor = ZenColor.LabelTextDark;
            lotLabel.BackgroundColor = ZenColor.CycleCountAnomaly;
            lotLabel.TextColor = ZenColor.LabelTextDark;
            expiryLabel.BackgroundColor = ZenColor.CycleCountAnomaly;
            expiryLabel.TextColor = ZenColor.LabelTextDark;
            serialLabel.BackgroundColor = ZenColor.CycleCountAnomaly;
            serialLabel.TextColor = ZenColor.LabelTextDark;
            parLevelLabel.BackgroundColor = ZenColor.CycleCountAnomaly;
            parLevelLabel.TextColor = ZenColor.LabelTextDark;
        }

        /// <summary>
        /// Reapplies the same light/dark pairs the constructor set, replacing any fixed anomaly
        /// colors from an earlier bind.
        /// </summary>
        private void resetColor()
        {
            // The card's dark background is GridCellBackgroundDark, while the labels use
            // ListCellBackgroundEvenDark.
            grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);

            colOne.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colOne.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            colTwo.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colTwo.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            expected.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            expected.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            foundLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);
            foundLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            lotLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            lotLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            expiryLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            expiryLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            serialLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            serialLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);

            parLevelLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            parLevelLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.ListCellBackgroundEvenDark);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // A fresh source is needed because OnDisappearing disposes the previous one and sets
            // the field to null.
            _cts = new CancellationTokenSource();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // The null-conditional calls allow a disappearance with no matching appearance.
            // Clearing the field afterwards prevents a second Cancel or Dispose on the same
            // source.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;

            // Message names end with the bound item's SKU, so SKU "A100" unsubscribes
            // "CycleDataShowCheckboxA100" and "CycleDataHideCheckboxA100". Without an ItemMaster
            // context, nothing is unsubscribed and the flag keeps its value.
            if (BindingContext is ItemMaster item)
            {
                alreadySubscribed = false;
                MessagingCenter.Unsubscribe<CycleCountDetailPage>(this, $"CycleDataShowCheckbox{item.SKU}");
                MessagingCenter.Unsubscribe<CycleCountDetailPage>(this, $"CycleDataHideCheckbox{item.SKU}");
            }
        }
        #endregion methods members
    }
}
