/*
 * Wraps data-access calls for receiving goods with no purchase order: supplier lists, locations in
 * the user's warehouse, and saving a receipt. Saving writes the receipt header before its items
 * and serials, and those child rows take their receipt id from the header.
 */
using Core.Data;

namespace Core.SimpleViews.Receiving.Services
{
    public class ReceiveWithoutPOService : IReceiveWithoutPO
    {
        public List<Supplier> GetSuppliers()
        {
            return SupplierDataAccess.GetSuppliers(false, 0);
        }

        public List<InvLocation> GetLocations()
        {
            // The null-forgiving operator does no check, so calling this with no logged-in user
            // throws when whid is read.
            return LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser!.whid);
        }

        public InvLocation? GetDefaultLocation()
        {
            return LocationDataAccess.GetDefaultLocation(App.LoggedInUser!.whid);
        }

        public void SaveReceipt(Receipt receipt, List<ReceivedNoPoItem> items, List<ReceivedNoPoSerial> serials)
        {
            PurchaseOrderDataAccess.SaveReceivedReceiptNoPo(receipt);
            // The id is read after the header save, so items and serials get whatever receiptid
            // that save left on the receipt.
            int receiptId = receipt.receiptid;

            foreach (var item in items)
            {
                item.receiptid = receiptId;
                // A null lot becomes an empty string and a null expiry becomes the minimum-date
                // string before each item is written.
                if (item.lotnumber == null)
                    item.lotnumber = "";
                if (item.expirydate == null)
                    item.expirydate = "0001-01-01 00:00:00";
                PurchaseOrderDataAccess.SaveReceivedNoPoItem(item);
            }

            foreach (var serial in serials)
            {
                serial.receiptid = receiptId;
                SerialDataAccess.SaveReceivedNoPoSerial(serial);
            }
        }
    }
}
