using System.Collections.Generic;

namespace Core.Data
{
    public class WarehouseDataAccess : CoreDataAccess
    {
        public static Warehouse GetWarehouse(int whid)
        {
            lock (locker)
            {
                return Conn.Find<Warehouse>(whid);
            }
        }

        public static List<Warehouse> GetWarehouses()
        {
            lock (locker)
            {
                return Conn.Query<Warehouse>("select * from warehouse order by whname");
            }
        }

        /// <summary>
        /// Stores the logged in user's current warehouse in the local user row, so a resumed or
        /// offline session starts in the warehouse the user last chose.
        /// </summary>
        public static void setWarehouse()
        {
            if (App.LoggedInUser == null)
                return;

            lock (locker)
            {
                Conn.Execute("update users set whid = ? where userid = ?", App.LoggedInUser.whid, App.LoggedInUser.userid);
            }
        }
    }
}
