using System.Collections.Generic;

namespace Core.Data
{
    /// <summary>
    /// The stock lines and serials cached in the base database for offline stock views, kept per
    /// company.
    /// </summary>
    public class StockInvItemsDataAccess : BaseDataAccess
    {
        public StockInvItemsDataAccess() : base() { }

        /// <summary>
        /// Removes the current company's cached stock lines before a new download. Throws when the
        /// table does not exist yet.
        /// </summary>
        public static void DeleteStockItemsBeta()
        {
            lock (locker)
            {
                BaseConn.Execute("delete from invitemsrest where companyid = ?", App.Settings.lastcompanyid);
            }
        }

        /// <summary>
        /// Removes the current company's cached serials at one location.
        /// </summary>
        public static void DeleteStockItemSerials(int invLocationId)
        {
            lock (locker)
            {
                BaseConn.Execute("delete from simpleserialobject where invlocationid = ? and companyid = ?", invLocationId, App.Settings.lastcompanyid);
            }
        }

        public static void InsertStockItems(List<InvItemsRestObject> items)
        {
            lock (locker)
            {
                BaseConn.InsertAll(items, runInTransaction: true);
            }
        }

        public static void InsertStockItemSerials(List<SimpleSerialObject> serials)
        {
            lock (locker)
            {
                BaseConn.InsertAll(serials, runInTransaction: true);
            }
        }
    }
}
