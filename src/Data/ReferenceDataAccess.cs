/*
 * Owns the single static SQLite connection to the reference database and the lock that data-access
 * subclasses hold around their queries. The database file lives in a folder named after the last
 * company id, so the connection must be opened or reopened after that setting is known.
 * ResetConnection swaps in a fresh connection, and CloseConnection drops it.
 */
using System;
using SQLite;
using Core.Elements;

namespace Core.Data
{
    public class ReferenceDataAccess
    {
        protected static object locker = new object();

        private static SQLiteConnection _referenceConn;
        public static SQLiteConnection ReferenceConn { get => _referenceConn; set => _referenceConn = value; }

        public ReferenceDataAccess()
        {
            if (ReferenceConn == null)
            {
                // Opens the connection only when none exists yet; the true argument is
                // sqlite-net's storeDateTimeAsTicks flag.
                ReferenceConn = new SQLiteConnection(GetDatabasePath(), true);
            }
        }

        public static string GetDatabasePath()
        {
            var sqliteFilename = "zen_reference.sqlite";
            var basePath = Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
            // Example: company 42 gives AppDataDirectory/42/zen_reference.sqlite.
            var lastCompanyId = App.Settings.lastcompanyid.ToString();

            // Ensure that a folder of the same name as the last company ID exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(basePath, lastCompanyId));
            return System.IO.Path.Combine(basePath, lastCompanyId, sqliteFilename);
        }

        public static void CreateTables()
        {
            // sqlite-net creates each table if it is missing and adds columns for new properties,
            // leaving existing rows in place.
            ReferenceConn.CreateTable<ItemMaster>();
            ReferenceConn.CreateTable<ItemMasterUom>();
            ReferenceConn.CreateTable<ItemMasterWh>();
        }


        public static int GetVersion()
        {
            try
            {
                // Opens a connection if none exists. user_version is 0 in a new SQLite file, and 0
                // is also returned on any error.
                if (ReferenceConn == null)
                    ResetConnection();

                lock (locker)
                {
                    var result = ReferenceConn.ExecuteScalar<int>("PRAGMA user_version");
                    return result;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static void ResetConnection()
        {
            lock (locker)
            {
                // The new connection is assigned before the old one is closed, and errors while
                // closing are ignored, so a failure to close does not undo the switch.
                var oldConn = ReferenceConn;
                ReferenceConn = new SQLiteConnection(GetDatabasePath(), true);
                try
                {
                    oldConn?.Close();
                }
                catch (Exception)
                {

                }
            }
        }

        public static void CloseConnection()
        {
            // The null check runs outside the lock; setting null here makes the next GetVersion
            // call reopen the connection.
            if (ReferenceConn != null)
            {
                lock (locker)
                {
                    ReferenceConn.Close();
                    ReferenceConn = null;
                }
            }
        }
    }
}
