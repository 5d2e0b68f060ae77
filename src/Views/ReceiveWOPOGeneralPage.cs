/*
 * Builds a three-step receiving screen for goods that arrive without a purchase order. A carousel
 * shows the general, item and confirm templates, and all three are given the same
 * ReceiveWOPOModel. Previous and Next buttons sit beneath the carousel. Swiping is turned off, so
 * the buttons and messenger messages are the only ways the step changes, and currentIndex is kept
 * equal to the carousel position on every path. Templates talk to the page through
 * WeakReferenceMessenger: simple messages send the user back to step 0 or step 1 or update the
 * title, and location messages store a location on the model. Handlers are registered in the
 * constructor, removed when the page disappears and added again when it reappears.
 */
using Core.Classes;
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.Templates.ReceiveWOPO;
using CommunityToolkit.Mvvm.Messaging;
using ZXing.Net.Maui;

namespace Core.Views;

public class ReceiveWOPOGeneralPage : ContentPage
{
    /// <summary>
    /// The one model passed by reference to all three carousel objects; its Supplier gates the Next
    /// button and its Location is filled in from messages.
    /// </summary>
    ReceiveWOPOModel pageModel;
    /// <summary>
    /// The two handlers are kept in fields so OnAppearing can register the same delegates again
    /// after OnDisappearing removed them.
    /// </summary>
    MessageHandler<object, MessageHelper<SimpleMessage>> simpleMessageHandler;
    MessageHandler<object, MessageHelper<ComplexMessage<InvLocation>>> locationMessageHandler;
    /// <summary>
    /// Index of the step on screen, 0 to 2. The buttons move it by one, the message handlers set it
    /// directly, and the Scrolled handler overwrites it with the carousel's centred item.
    /// </summary>
    int currentIndex = 0;
    bool pageLoaded = false;

    public List<ReceiveWOPOCarouselObject> CarouselPages { get; set; }
    public ReceiveWOPOGeneralPage()
    {
        Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Microsoft.Maui.Controls.PlatformConfiguration.iOS>(), true);
        HideSoftInputOnTapped = true;
        SettingsToolBarMenu toolBarMenu = new SettingsToolBarMenu();
        toolBarMenu.AddSettingsToolBar(this, true, false);

        Title = ZenLocalization.ZenStrings.Receive + " " + string.Format(ZenLocalization.ZenStrings.WithoutPO, Lang.Lexicon.GetConcept("PURCHASEORDER"));
        this.SetAppThemeColor(Page.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        pageModel = new ReceiveWOPOModel();
        pageModel.Receipt = new Receipt();
        // The receipt starts with an empty ponumber, since this flow receives without a purchase
        // order.
        pageModel.Receipt.ponumber = "";

        ReceiveWOPOCarouselObject generalTemplate = new ReceiveWOPOCarouselObject(ref pageModel)
        {
            Type = typeof(GeneralTemplate)
        };
        ReceiveWOPOCarouselObject itemTemplate = new ReceiveWOPOCarouselObject(ref pageModel)
        {
            Type = typeof(ItemTemplate)
        };
        ReceiveWOPOCarouselObject confirmTemplate = new ReceiveWOPOCarouselObject(ref pageModel)
        {
            Type = typeof(ConfirmTemplate)
        };

        // List order is step order: 0 general, 1 item, 2 confirm. The message handlers and the
        // button logic use these indices.
        CarouselPages = new List<ReceiveWOPOCarouselObject>(){
                generalTemplate,
                itemTemplate,
                confirmTemplate
            };
        // Loop, swipe and bounce are off, so the user can only change steps through the buttons,
        // and Next applies the supplier check.
        CarouselView carouselView = new CarouselView()
        {
            ItemTemplate = new CarouselManager(CarouselContentType.ReceiveWOPO),
            Loop = false,
            IsSwipeEnabled = false,
            IsBounceEnabled = false
        };
        carouselView.BindingContext = this;
        // The binding resolves CarouselPages on this page because the page itself is the
        // carousel's binding context.
        carouselView.SetBinding(CarouselView.ItemsSourceProperty, "CarouselPages");


        // Handles three page-level commands from the templates: jump to step 0 when the supplier
        // is missing, retitle the page with the chosen supplier's name, or jump to the item step
        // at index 1. Each jump also sets currentIndex, so later button clicks count from the
        // right step.
        WeakReferenceMessenger.Default.Register<MessageHelper<SimpleMessage>>(this, simpleMessageHandler = (recipient, message) =>
        {
            if (message.Value.Message == "ReceiveWOPOMissingSupplier")
            {
                carouselView.ScrollTo(0, position: ScrollToPosition.MakeVisible);
                currentIndex = 0;
            }
            if (message.Value.Message == "updateTitle")
            {
                Title = String.Format(ZenLocalization.ZenStrings.ReceivingFrom, pageModel.Supplier.suppliername);
            }
            if (message.Value.Message == "stayOnPage")
            {
                carouselView.ScrollTo(1, position: ScrollToPosition.MakeVisible);
                currentIndex = 1;
            }
        });

        WeakReferenceMessenger.Default.Register<MessageHelper<ComplexMessage<InvLocation>>>(this, locationMessageHandler = (recipient, message) =>
        {
            if (message.Value.Message == "ReceiveWOPOUpdateGeneralLocation")
            {
                // Overwrites the model's location with the one carried in the message.
                pageModel.Location = message.Value.Data;
            }
        });

        Grid easyNav = new Grid()
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            RowDefinitions = new RowDefinitionCollection
                        {
                            new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) }

                        },

            ColumnDefinitions = new ColumnDefinitionCollection
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                        },
            ColumnSpacing = 10
        };

        // Previous starts hidden and disabled because the carousel opens on step 0.
        EnhancedButton prevBtn = new EnhancedButton()
        {
            Text = ZenLocalization.ZenStrings.Previous,
            BackgroundColor = ZenColor.CancelButtonBackground,
            TextColor = ZenColor.ButtonText,
            IsEnabled = false,
            IsVisible = false

        };
        EnhancedButton nextBtn = new EnhancedButton()
        {
            Text = ZenLocalization.ZenStrings.Next,
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor = ZenColor.ButtonText

        };

        // Rebuilds button state from the centred index. With three pages, index 2 shows only
        // Previous, index 1 shows both buttons, and index 0 hides Previous. After each scroll it
        // broadcasts ForceUnfocus to any listeners.
        carouselView.Scrolled += (object sender, ItemsViewScrolledEventArgs e) => 
        {
            //if on last page enable only previous 
            if (e.CenterItemIndex > 0 && e.CenterItemIndex == CarouselPages.Count - 1)
            {
                prevBtn.IsEnabled = true;
                nextBtn.IsEnabled = false;
                nextBtn.IsVisible = false;
            }
            else if (e.CenterItemIndex > 0)
            {
                prevBtn.IsEnabled = true;
                nextBtn.IsEnabled = true;
                nextBtn.IsVisible = true;
                prevBtn.IsVisible = true;
            }
            else
            {
                prevBtn.IsEnabled = false;
                prevBtn.IsVisible = false;
                nextBtn.IsEnabled = true;
            }

            // Keeps currentIndex in step with the carousel, whatever caused the scroll.
            currentIndex = e.CenterItemIndex;


            WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("ForceUnfocus")));
        };

        prevBtn.Clicked += (object sender, EventArgs e) =>
        {
            currentIndex--;
            // Both ScrollTo and Position are set, so the carousel's scroll offset and its bound
            // position agree on the new step.
            carouselView.ScrollTo(currentIndex, position: ScrollToPosition.MakeVisible, animate: true);
            carouselView.Position = currentIndex;
        };
        nextBtn.Clicked += (object sender, EventArgs e) =>
        {
            // Moving forward needs a supplier. When Supplier is null, Next sends
            // ShowSupplierPicker and leaves the index unchanged. For example, on step 0 with no
            // supplier, a click sends ShowSupplierPicker and currentIndex stays 0; once a supplier
            // is set, the next click moves currentIndex to 1.
            if (pageModel.Supplier == null)
            {
                WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("ShowSupplierPicker")));
            }
            else
            {
                currentIndex++;
                carouselView.ScrollTo(currentIndex, position: ScrollToPosition.MakeVisible, animate: true);
                carouselView.Position = currentIndex;
            }
        };

        easyNav.Add(prevBtn, 0, 0);
        easyNav.Add(nextBtn, 1, 0);

        // The carousel takes all remaining height in the star row, and the button bar takes a
        // fixed 50-unit row below it.
        Grid grid = new Grid()
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) }

            },

            Padding = 10,
            RowSpacing = 10
        };

        grid.Add(carouselView, 0, 0);
        grid.Add(easyNav, 0, 1);

        Content = grid;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Registers only when not already registered. On first appearance the constructor has
        // already registered, and WeakReferenceMessenger throws if a recipient is registered twice
        // for the same message type.
        if (!WeakReferenceMessenger.Default.IsRegistered<MessageHelper<SimpleMessage>>(this))
            WeakReferenceMessenger.Default.Register<MessageHelper<SimpleMessage>>(this, simpleMessageHandler);
        if (!WeakReferenceMessenger.Default.IsRegistered<MessageHelper<ComplexMessage<InvLocation>>>(this))
            WeakReferenceMessenger.Default.Register<MessageHelper<ComplexMessage<InvLocation>>>(this, locationMessageHandler);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Unregistering on disappear stops hidden instances of this page from reacting to messages
        // meant for the visible one.
        WeakReferenceMessenger.Default.Unregister<MessageHelper<SimpleMessage>>(this);
        WeakReferenceMessenger.Default.Unregister<MessageHelper<ComplexMessage<InvLocation>>>(this);
        // UnregisterAll removes only this page's registrations on the default messenger, so other
        // live pages keep receiving messages.
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}
