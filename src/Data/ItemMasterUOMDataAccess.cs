/*
 * Looks up per-item units of measure in the itemmasteruom table of the reference database, under
 * the shared locker. A unit name is first resolved to a uomid through
 * UnitOfMeasurementDataAccess.GetByName, then the row for that item and unit is read.
 * GetMultiplerForBaseUOM turns a missing unit or row into a multiplier of 1, while GetUOMByName
 * returns null.
 */
using System.Collections.Generic;
using System.Linq;
using Core.Rest;
using Core.Rest.RequestModels;
using SQLite;

namespace Core.Data
{
    public class ItemMasterUOMDataAccess : ReferenceDataAccess
    {
        /// <summary>
        /// Returns the row's quantity, so an item whose named unit holds 12 yields 12. An unknown
        /// name or a missing item row yields 1, which leaves a quantity unchanged when it is
        /// multiplied.
        /// </summary>
        public static int GetMultiplerForBaseUOM(int imasterId, string uomName)
        {
            lock (locker)
            {
                var uom = UnitOfMeasurementDataAccess.GetByName(uomName);
                if (uom == null)
                {
                    return 1;
                }
                var imUOM = ReferenceConn.Query<ItemMasterUom>("select * from itemmasteruom where imasterid = ? and uomid = ?", imasterId, uom.uomid).FirstOrDefault();
                if (imUOM == null)
                {
                    return 1;
                }
                else
                {
                    return imUOM.quantity;
                }
            }
        }
        
        public static ItemMasterUom GetUOMByName(int imasterId, string uomName)
        {
            lock (locker)
            {
                var uom = UnitOfMeasurementDataAccess.GetByName(uomName);
                if (uom == null)
                {
                    return null;
                }
                var imUOM = ReferenceConn.Query<ItemMasterUom>("select * from itemmasteruom where imasterid = ? and uomid = ?", imasterId, uom.uomid).FirstOrDefault();

                return imUOM;
            }
        }

        public static ItemMasterUom GetItemMasterUOMByAltBarcode(string altBarcode)
        {
            lock (locker)
            {
                // Barcode match ignoring ASCII case; returns the first row or null.
                return ReferenceConn.Query<ItemMasterUom>("select * from itemmasteruom where barcode = ? collate nocase", altBarcode).FirstOrDefault();
            }
        }


        public static ItemMasterUom GetByImUomId(int imuomid)
        {
            lock (locker)
            {
                return ReferenceConn.Query<ItemMasterUom>("select * from itemmasteruom where imuomid = ?", imuomid).FirstOrDefault();
            }
        }

        public static List<ItemMasterUom> GetUomsForItemMasterId(int imasterid)
        {
            lock (locker)
            {
                return ReferenceConn.Query<ItemMasterUom>("select * from itemmasteruom where imasterid = ?", imasterid);
            }
        }

    }
}
