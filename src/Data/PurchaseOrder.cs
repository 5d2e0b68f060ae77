/*
 * Extends a purchase order header with its list of lines, Items.
 */
using System.Collections.Generic;

namespace Core.Data
{
    public class PurchaseOrder : PurchaseOrderHeader
    {
        public List<PurchaseOrderLine> Items { get; set; }

        /// <summary>
        /// Copies fifteen header fields, one by one, from the given header into this object. Items
        /// is left unchanged, and a null argument throws. A field added to PurchaseOrderHeader is
        /// not copied unless it is also added here.
        /// </summary>
        public void MapHeaderFields(PurchaseOrderHeader purchaseOrderHeader)
        {
            pohid = purchaseOrderHeader.pohid;
            pohaltid = purchaseOrderHeader.pohaltid;
            whid = purchaseOrderHeader.whid;
            pohrequiredby = purchaseOrderHeader.pohrequiredby;
            pohshipmethod = purchaseOrderHeader.pohshipmethod;
            pohterms = purchaseOrderHeader.pohterms;
            pohpreparedby = purchaseOrderHeader.pohpreparedby;
            pohprepareddate = purchaseOrderHeader.pohprepareddate;
            pohsupplierid = purchaseOrderHeader.pohsupplierid;
            clientid = purchaseOrderHeader.clientid;
            pohcreateddate = purchaseOrderHeader.pohcreateddate;
            purchasedforclient = purchaseOrderHeader.purchasedforclient;
            notes = purchaseOrderHeader.notes;
            suppliername = purchaseOrderHeader.suppliername;
            colorIndex = purchaseOrderHeader.colorIndex;
        }
    }
}
