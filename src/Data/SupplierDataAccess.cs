using System.Collections.Generic;
using System.Linq;

namespace Core.Data
{
    public class SupplierDataAccess : CoreDataAccess
    {
        /// <summary>
        /// All suppliers by name. With restrictToUser only those the logged in user may receive
        /// from (when the user is restricted); a clientId above 0 keeps that client's suppliers.
        /// </summary>
        public static List<Supplier> GetSuppliers(bool restrictToUser = false, int clientId = 0)
        {
            List<Supplier> suppliers;
            lock (locker)
            {
                suppliers = clientId > 0
                    ? Conn.Query<Supplier>("select * from supplier where clientid = ? order by suppliername", clientId)
                    : Conn.Query<Supplier>("select * from supplier order by suppliername");
            }

            if (restrictToUser && App.LoggedInUser != null && App.LoggedInUser.restrictsuppliers)
            {
                var allowed = new HashSet<int>(UserDataAccess.GetUserRestrictSupplierIds(App.LoggedInUser.userid));
                suppliers = suppliers.Where(s => allowed.Contains(s.supplierid)).ToList();
            }
            return suppliers;
        }
    }
}
