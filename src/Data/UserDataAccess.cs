/*
 * Reads users, their roles and their warehouse and supplier restriction lists from the core
 * database. Each method holds the shared locker while it queries Conn. The restriction lookups
 * return only ids, which GetSuppliers puts into a set to filter suppliers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.Data
{
    /// <summary>
    /// Users, their roles and their restrictions, read from the core database.
    /// </summary>
    public class UserDataAccess : CoreDataAccess
    {
        public static User GetUser(int userid)
        {
            lock (locker)
            {
                // Looks up by primary key and returns null when no user has that id.
                return Conn.Find<User>(userid);
            }
        }

        /// <summary>
        /// Finds the user whose login name and SHA-1 password hash (lower-case hex) match; null
        /// when none does.
        /// </summary>
        public static User GetUserByLoginCredentials(string username, string passwordHash)
        {
            lock (locker)
            {
                // Both sides go through lower(), so "Admin" matches "admin" and upper-case hex
                // matches the stored hash. If several rows match, only the first is returned.
                return Conn.Query<User>("select * from users where lower(userloginname) = lower(?) and lower(userpasswordhash) = lower(?)", username, passwordHash).FirstOrDefault();
            }
        }

        public static List<Roles> GetAllUserRoles(int userid)
        {
            lock (locker)
            {
                return Conn.Query<Roles>("select * from userroles where userid = ?", userid);
            }
        }

        public static List<int> GetUserRestrictWarehouseIds(int userid)
        {
            lock (locker)
            {
                return Conn.Query<UserRestrictWarehouses>("select * from userrestrictwarehouses where userid = ?", userid).Select(w => w.whid).ToList();
            }
        }

        public static List<int> GetUserRestrictSupplierIds(int userid)
        {
            lock (locker)
            {
                // GetSuppliers calls this only when the user's restrictsuppliers flag is set. An
                // empty list then leaves no suppliers.
                return Conn.Query<UserRestrictSuppliers>("select * from userrestrictsuppliers where userid = ?", userid).Select(s => s.supplierid).ToList();
            }
        }
    }
}
