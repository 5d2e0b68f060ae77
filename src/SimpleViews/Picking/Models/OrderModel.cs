using Core.Classes;
using Core.Lang;
using Core.Rest;
using Core.ZenLocalization;

namespace Core.SimpleViews.Picking.Models;

/// <summary>
/// One customer or transfer order card on the picking list, built from the order the web service
/// (or the offline store) returned. The original order is kept for claiming and opening.
/// </summary>
public class OrderModel : ZenModel
{
    public OrderModel(Order order)
    {
        OriginalOrder = order;
    }

    public Order OriginalOrder { get; }

    /// <summary>
    /// A customer order id above 0 marks a customer order; anything else is a transfer order.
    /// </summary>
    public bool IsCustomerOrder => OriginalOrder.CustomerOrderId > 0;

    public int OrderId => IsCustomerOrder ? OriginalOrder.CustomerOrderId : OriginalOrder.TransferOrderId;

    public string OrderNumber => OriginalOrder.OrderNumber ?? OrderId.ToString();

    public string CustomerName => OriginalOrder.CustomerFullName ?? "";

    public string TypeDisplay => IsCustomerOrder ? Lexicon.GetConcept("CUSTOMERORDER", false) : ZenStrings.TransferOrder;

    public string DateDisplay => OriginalOrder.OrderedDate.HasValue ? OriginalOrder.OrderedDate.Value.ToString("MMM dd") : "";

    /// <summary>
    /// Dropshipped units count toward progress once something is picked; with nothing picked the
    /// bar stays at 0. For example 3 picked plus 1 dropshipped of 8 ordered gives 0.5.
    /// </summary>
    public double Progress
    {
        get
        {
            if (OriginalOrder.PickedCount <= 0 || OriginalOrder.OrderedCount <= 0)
                return 0;
            return Math.Min(1, (double)(OriginalOrder.PickedCount + OriginalOrder.DropShipCount) / OriginalOrder.OrderedCount);
        }
    }

    public string ProgressDisplay => $"{OriginalOrder.PickedCount} / {OriginalOrder.OrderedCount} picked";

    public bool IsClaimedByMe => OriginalOrder.PickClaimerId != 0 && OriginalOrder.PickClaimerId == App.LoggedInUser?.userid;

    public bool IsClaimedByOther => OriginalOrder.PickClaimerId != 0 && OriginalOrder.PickClaimerId != App.LoggedInUser?.userid;

    public string StatusDisplay =>
        Progress >= 1 ? "Picked" :
        IsClaimedByOther ? "Claimed" :
        IsClaimedByMe ? "Claimed by you" :
        OriginalOrder.PartiallyAllocated ? "Partially allocated" :
        OriginalOrder.PickedCount > 0 ? "In progress" : "Ready";

    public Color StatusColor =>
        Progress >= 1 ? Colors.Green :
        IsClaimedByOther ? Colors.Red :
        IsClaimedByMe ? ZenColor.SaveButtonBackground :
        OriginalOrder.PartiallyAllocated || OriginalOrder.PickedCount > 0 ? Colors.Orange : Colors.Gray;
}
