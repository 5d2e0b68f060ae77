/*
 * Lists uppercase concept keys as public const strings. Being const, each value is copied at
 * compile time into every assembly that uses it, so a changed value takes effect there only after
 * a rebuild. Five values match Sections constants and three match Fields constants, so keys from
 * different classes can compare equal.
 */
namespace Core.Lang;

public static class Concepts
{
    public const string PurchasingConcept = "PURCHASING";
    public const string ReceivingConcept = "RECEIVING";
    public const string InventoryConcept = "INVENTORY";
    public const string DeliveryConcept = "DELIVERY";
    public const string ReceiptsConcept = "RECEIPTS";
    public const string OrdersConcept = "ORDERS";
    public const string AddressConcept = "ADDRESS";
    public const string WorkOrderConcept = "WORKORDERS";
    public const string CustomersConcept = "CUSTOMERS";
    public const string PurchaseOrderConcept = "PURCHASEORDER";
    public const string CustomerOrderConcept = "CUSTOMERORDER";
    public const string TransferOrderConcept = "TRANSFERORDER";
    public const string ClientConcept = "CLIENT";
    public const string CycleCountConcept = "CYCLECOUNT";
    public const string ItemsConcept = "ITEMMASTER";
    public const string SuppliersConcept = "SUPPLIER";
    public const string WarehouseConcept = "WAREHOUSE";
    public const string WarehouseTransferConcept = "WAREHOUSETRANSFER";
    public const string LocationConcept = "LOCATION";
    public const string ShipmentConcept = "SHIPMENT";
    public const string ReorderItemsConcept = "REORDERITEMS";
}
