/*
 * Stores and checks serial numbers in the inventory database, under the shared locker. The serials
 * table holds each serial's item, location and its reservation by transfer or customer order id.
 * The receivedserial table holds serials captured while receiving, tied to a purchase order line
 * by polid. The check methods return whether at least one row matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core.Rest;

namespace Core.Data
{
    public class SerialDataAccess : InventoryDataAccess
    {

        public static int SaveSerial(Serial serial)
        {
            lock (locker)
            {
                return InventoryConn.Insert(serial);
            }
        }

        public static Serial GetSerialForItemMaster(string serialNo, int imasterId)
        {
            lock (locker)
            {
                // Exact, case-sensitive match on the serial for this item; returns the first row
                // or null.
                return InventoryConn.Query<Serial>("select * from serials where imasterid = ? and serialno = ?", imasterId, serialNo).FirstOrDefault();
            }
        }

        
        public static ReceivedSerial GetReceivedSerialForItemMaster(string serialNo, int imasterId)
        {
            lock (locker)
            {
                return InventoryConn.Query<ReceivedSerial>("select * from receivedserial where imasterid = ? and serialno = ?", imasterId, serialNo).FirstOrDefault();
            }
        }
        
        public static List<Serial> GetSerialsForItemMasterAndLocationId(int imasterId, int invLocationId)
        {
            lock (locker)
            {
                return InventoryConn.Query<Serial>("select * from serials where imasterid = ? and invlocationid = ?", imasterId, invLocationId);                
            }
        }
        
        public static bool CheckSerialNumberExists(string sn)
        {
            lock (locker)
            {
                // True when the serial exists for any item at any location.
                return InventoryConn.Query<Serial>("select * from serials where serialno = ?", sn).FirstOrDefault() != null;
            }
        }
        
        public static bool CheckValidSerialForTransferOrderItem(string sn, int transferOrderItemId)
        {
            lock (locker)
            {
                // Valid only when the serial is reserved for this transfer order item id; location
                // and item are not checked.
                return InventoryConn.Query<Serial>("select * from serials where serialno = ? and reservefortransferid = ?", sn, transferOrderItemId).FirstOrDefault() != null;
            }
        }

        public static bool CheckValidSerialForCustomerOrderItem(string sn, int customerOrderItemId)
        {
            lock (locker)
            {
                return InventoryConn.Query<Serial>("select * from serials where serialno = ? and reservefororderid = ?", sn, customerOrderItemId).FirstOrDefault() != null;
            }
        }
        
        public static bool CheckValidSerialNotReserved(string sn, int locationId, int imasterId)
        {
            lock (locker)
            {
                // UPPER on both sides makes the match ignore ASCII case, so "ab12" finds "AB12".
                // Zero in both reservation columns means the serial is free; it must also be at
                // this location and belong to this item.
                return InventoryConn.Query<Serial>(
                    "select * from serials where UPPER(serialno) = UPPER(?) and invlocationid = ? and imasterid = ? and reservefortransferid = 0 and reservefororderid = 0"
                    , sn
                    , locationId
                    , imasterId).FirstOrDefault() != null;
            }
        }
        
        public static int SaveReceivedSerial(string serialNo, int polId, int imasterId, int locationId) 
        {
            lock (locker)
            {
                // polid is the key that GetReceivedItems joins on to attach this serial to its
                // received item.
                var newItem = new ReceivedSerial()
                {
                    serialno = serialNo,
                    polid = polId,
                    imasterid = imasterId,
                    invlocationid = locationId
                };
                return InventoryConn.Insert(newItem);
            }
        }

        /// <summary>
        /// Runs synchronously and returns an already-completed task, discarding the insert count.
        /// </summary>
        public static Task SaveReceivedSerialAsync(string serialNo, int polId, int imasterId, int locationId)
        {
            SaveReceivedSerial(serialNo, polId, imasterId, locationId);
            return Task.CompletedTask;
        }

        public static int SaveReceivedNoPoSerial(ReceivedNoPoSerial receivedSerial)
        {
            lock (locker)
            {
                return InventoryConn.Insert(receivedSerial);
            }
        }

    }
}
