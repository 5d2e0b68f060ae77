/*
 * Uppercase section keys as const strings. Five of them match Concepts values, so the two sets
 * overlap.
 */
namespace Core.Lang;

public static class Sections
{
    public const string PurchasingSection = "PURCHASING";
    public const string ReceivingSection = "RECEIVING";
    public const string InventorySection = "INVENTORY";
    public const string OrdersSection = "ORDERS";
    public const string WorkOrdersSection = "WORKORDERS";
    public const string QuickIssueSection = "QUICKISSUE";
    public const string ShippingSystemSection = "SHIPPINGSYSTEM";
    public const string MobileAppSection = "MOBILEAPP";
}
