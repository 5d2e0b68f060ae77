/*
 * Renders one order row in the pick list. Six Star columns hold the order number, ordered date,
 * customer name, ordered count, picked count and a progress bar. A warning icon marks partially
 * allocated orders when partial orders are enabled. In portrait the three middle columns are
 * hidden and collapsed to zero width. The mode is read from PickingPage.ScreenMode when the cell
 * is built and when it appears. Later changes arrive through MessagingCenter messages, which the
 * cell subscribes to only while it is on screen. When the bound Order, or an awaited count lookup,
 * shows the order fully picked, the cell records a completed OrderProgress in PickingPage's
 * customer or transfer collection.
 */
using Core.Data;
using Core.Rest;
using PickingPage = Core.LegacyPickingPage; // the other version's pick list (src/LegacyPages.cs)

namespace Core.Elements;

public class PickDataListCell : ViewCell
{
	/// <summary>
	/// Must hold a started count lookup before LoadItemDataListAsync runs. Awaiting a null task
	/// throws, and that method's catch reports the error.
	/// </summary>
	protected Task<OrderCount> _AsyncAction = null;

    public DataListCellLabel colOne;
    public DataListCellLabel colTwo;
    public DataListCellLabel colThree;
    public DataListCellLabel colFour;
    public DataListCellLabel colFive;
    /// <summary>
    /// Partial-allocation icon placed beside the order number. It starts hidden and is shown from
    /// Order.PartiallyAllocated.
    /// </summary>
    public Image colSeven;

    /// <summary>
    /// Progress bar in the last column, driven by picked plus drop-ship over ordered.
    /// </summary>
    public ColorProgressBar colSix;

    /// <summary>
    /// Wraps column 0 so that padding applies to the order number (and the icon, if present).
    /// </summary>
    public ContentView cv;
    /// <summary>
    /// Wraps the progress bar so it gets a right margin inside its column.
    /// </summary>
    public ContentView cvTwo;

    /// <summary>
    /// Kept as fields so the same delegates can be called directly in OnAppearing and registered
    /// with MessagingCenter.
    /// </summary>
    private Action<PickingPage> _landscapeHandler;
    private Action<PickingPage> _portraitHandler;

    public PickDataListCell()
	{
		DataListCellGrid grid = new DataListCellGrid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Star },
			}
		};
		grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

        colOne = new DataListCellLabel();
        colTwo = new DataListCellLabel();
        colThree = new DataListCellLabel();
        colFour = new DataListCellLabel();
        colFive = new DataListCellLabel();
        colSeven = new Image
        {
            IsVisible = false,
            Source = "partialAllocationerrororange.png"
        };
        colSix = new ColorProgressBar();
        colSix.ProgressColor = ZenColor.ListProgressBar;

        colOne.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        colTwo.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        colThree.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        colFour.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        colFive.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

        colOne.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
        colTwo.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
        colThree.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
        colFour.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
        colFive.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

        // Any mode other than "PickListPortrait", including null, gives the landscape layout.
        if (PickingPage.ScreenMode != null && PickingPage.ScreenMode == "PickListPortrait")
        {
            colThree.IsVisible = false;
            colFour.IsVisible = false;
            colFive.IsVisible = false;
            // A zero Star width collapses each column. Columns 0, 1 and 5 then share the full
            // width; hiding the labels alone would leave empty columns.
            grid.ColumnDefinitions[2].Width = new GridLength(0, GridUnitType.Star);
            grid.ColumnDefinitions[3].Width = new GridLength(0, GridUnitType.Star);
            grid.ColumnDefinitions[4].Width = new GridLength(0, GridUnitType.Star);
        }
        else
        {
            colThree.IsVisible = true;
            colFour.IsVisible = true;
            colFive.IsVisible = true;
            grid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            grid.ColumnDefinitions[3].Width = new GridLength(1, GridUnitType.Star);
            grid.ColumnDefinitions[4].Width = new GridLength(1, GridUnitType.Star);
        }



        StackLayout sl = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Children = { colOne, colSeven }
        };
        cv = new ContentView();

        // Only when the setting is 1 is the icon part of the visual tree. Otherwise colSeven's
        // IsVisible has no visible effect.
        if (App.Settings.enablepartialorders == 1)
        {
            cv.Content = sl;
        }
        else
        {
            cv.Content = colOne;
        }

        cv.Padding = new Thickness(10, 0, -2, 0);
        grid.ColumnSpacing = 0;
        grid.RowSpacing = 0;

        cvTwo = new ContentView();
        colSix.VerticalOptions = LayoutOptions.Center;
        cvTwo.Content = colSix;
        cvTwo.Padding = new Thickness(0, 0, 5, 0);

        // colFour and colFive are not bound; their text is set in code from counts.
        colOne.SetBinding(Label.TextProperty, "OrderNumber");
        // The ordered date is shown as month/day/year.
        colTwo.SetBinding(Label.TextProperty, "OrderedDate", stringFormat: "{0:MM/dd/yyyy}");
        colThree.SetBinding(Label.TextProperty, "CustomerFullName");

        grid.Add(cv, 0, 0);
        grid.Add(colTwo, 1, 0);
        grid.Add(colThree, 2, 0);
        grid.Add(colFour, 3, 0);
        grid.Add(colFive, 4, 0);
        grid.Add(cvTwo, 5, 0);

        View = grid;

        // These handlers are subscribed while the cell is on screen and change the columns of every
        // row on screen when the picking page rotates.
        _landscapeHandler = sender =>
        {
            colThree.IsVisible = true;
            colFour.IsVisible = true;
            colFive.IsVisible = true;
            grid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            grid.ColumnDefinitions[3].Width = new GridLength(1, GridUnitType.Star);
            grid.ColumnDefinitions[4].Width = new GridLength(1, GridUnitType.Star);
        };

        _portraitHandler = sender =>
        {
            colThree.IsVisible = false;
            colFour.IsVisible = false;
            colFive.IsVisible = false;
            grid.ColumnDefinitions[2].Width = new GridLength(0, GridUnitType.Star);
            grid.ColumnDefinitions[3].Width = new GridLength(0, GridUnitType.Star);
            grid.ColumnDefinitions[4].Width = new GridLength(0, GridUnitType.Star);
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Reapplies the current mode each time the cell appears, since rotation messages sent
        // while it was unsubscribed were missed.
        if (PickingPage.ScreenMode != null && PickingPage.ScreenMode == "PickListPortrait")
        {
            _portraitHandler(null);
        }
        else
        {
            _landscapeHandler(null);
        }
        // A null source accepts these messages from any PickingPage instance. The cell itself is
        // the subscriber key used to unsubscribe.
        MessagingCenter.Subscribe<PickingPage>(this, "PickListLandscape", _landscapeHandler, null);
        MessagingCenter.Subscribe<PickingPage>(this, "PickListPortrait", _portraitHandler, null);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Off-screen cells stop reacting to rotation; OnAppearing subscribes again.
        MessagingCenter.Unsubscribe<PickingPage>(this, "PickListLandscape");
        MessagingCenter.Unsubscribe<PickingPage>(this, "PickListPortrait");
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // A non-Order or null context skips all updates and leaves the previous values showing.
        Order order = this.BindingContext as Order;

        if (order != null)
        {


            colSeven.IsVisible = order.PartiallyAllocated;

            double counted = order.PickedCount;
            double dropship = order.DropShipCount;
            double qty = order.OrderedCount;


            colFour.Text = qty.ToString();
            colFive.Text = counted.ToString();


            // Drop-ship quantity counts only once something is picked. For example, picked 3,
            // drop-ship 2 and ordered 5 gives (3+2)/5 = 1. Picked 0 gives progress 0 even when
            // drop-ship covers the order.
            if (counted > 0)
            {
                colSix.Progress = (counted + dropship) / qty;
            }
            else
            {
                colSix.Progress = 0;
            }

            // Exact equality: only a sum equal to the ordered count records completion. For
            // example, 6 of 5 gives 1.2 and is not recorded.
            if (colSix.Progress == 1)
            {
                OrderProgress op = new OrderProgress();

                // Uses the customer order id when it is positive, otherwise the transfer order id.
                // The same test picks the collection below.
                op.OrderId = order.CustomerOrderId > 0 ? order.CustomerOrderId : order.TransferOrderId;
                op.IsCompleted = 1;

                ZenObservableCollection<OrderProgress> percentComplete = order.CustomerOrderId > 0 ? PickingPage.percentComplete : PickingPage.transferPercentComplete;

                // Replaces the first entry with the same id instead of adding another one on each
                // rebind.
                OrderProgress orderProgress = percentComplete.FirstOrDefault(p => p.OrderId == op.OrderId);

                if (orderProgress != null)
                {
                    percentComplete.Remove(orderProgress);
                }

                percentComplete.Add(op);
            }
        }

    }


    public async Task LoadItemDataListAsync()
    {

        OrderCount counts;
        try
        {
            // ConfigureAwait(false) lets the rest run off the UI thread, so control updates are
            // posted to the main thread below.
            counts = await _AsyncAction.ConfigureAwait(false);


            MainThread.BeginInvokeOnMainThread(() =>
            {
                // A null result is treated as all-zero counts, which leaves the labels at 0 and
                // the progress at 0.
                if(counts == null)
                {
                    counts = new OrderCount();
                    counts.AllocatedCount = 0;
                    counts.DropShipCount = 0;
                    counts.NonMaterialCount = 0;
                    counts.OrderedCount = 0;
                    counts.PickedCount = 0;
                    counts.ShippedCount = 0;
                }

                colFour.Text = counts.OrderedCount.ToString();
                colFive.Text = counts.PickedCount.ToString();

                //Use Picked qty for progress percent
                if (counts.PickedCount != 0)
                {
                    // Tested with != 0 here, where OnBindingContextChanged tests > 0. Worked
                    // example: picked 3, drop-ship 2, ordered 5 gives 1.
                    colSix.Progress = (counts.PickedCount + counts.DropShipCount)  / counts.OrderedCount;
                }
                else
                {
                    colSix.Progress = 0;
                }

                
                if (colSix.Progress == 1)

                {
                    // Direct cast, so a context of another type throws inside the posted action,
                    // outside the try below.
                    Order order = (Order)BindingContext;
                    OrderProgress op = new OrderProgress();

                    // Unlike OnBindingContextChanged, this adds the entry without first removing
                    // one with the same id.
                    if (order is not null)
                    {
                        if (order.CustomerOrderId > 0)
                        {
                            op.OrderId = order.CustomerOrderId;
                            op.IsCompleted = 1;
                            PickingPage.percentComplete.Add(op);
                        }
                        else
                        {
                            op.OrderId = order.TransferOrderId;
                            op.IsCompleted = 1;
                            PickingPage.transferPercentComplete.Add(op);
                        }
                    }
                }
                
            });
        }
        catch (Exception ex)
        {
            // Covers a null task and failures from the lookup. Exceptions thrown later inside the
            // main-thread action are not caught here.
            App.ReportException(ex);
        }
    }
}
