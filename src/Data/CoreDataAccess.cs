using System;
using SQLite;

namespace Core.Data
{
    /// <summary>
    /// Owns the single static SQLite connection and the lock that is shared by all core data
    /// access classes (users, roles, warehouses, locations, suppliers, units of measure).
    /// </summary>
    public class CoreDataAccess
    {
        protected static object locker = new object();

        private static SQLiteConnection _coreConn;
        public static SQLiteConnection CoreConn { get => _coreConn; set => _coreConn = value; }

        /// <summary>
        /// Creating any instance opens the connection lazily if none exists. The second argument
        /// asks SQLite-net to store DateTime values as ticks.
        /// </summary>
        public CoreDataAccess()
        {
            if (CoreConn == null)
            {
                CoreConn = new SQLiteConnection(GetDatabasePath(), true);
            }
        }

        /// <summary>
        /// The database is kept per company, under a folder named after the last company id, in
        /// the same place SyncManager saves the downloaded zen_core file.
        /// </summary>
        public static string GetDatabasePath()
        {
            var sqliteFilename = "zen_core.sqlite";
            var basePath = Microsoft.Maui.Storage.FileSystem.AppDataDirectory;
            var lastCompanyId = App.Settings.lastcompanyid.ToString();

            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(basePath, lastCompanyId));
            return System.IO.Path.Combine(basePath, lastCompanyId, sqliteFilename);
        }

        /// <summary>
        /// Returns the connection, opening it first when it was closed or never opened.
        /// </summary>
        protected static SQLiteConnection Conn
        {
            get
            {
                if (CoreConn == null)
                    ResetConnection();
                return CoreConn;
            }
        }

        public static int GetVersion()
        {
            try
            {
                if (CoreConn == null)
                    ResetConnection();

                lock (locker)
                {
                    return CoreConn.ExecuteScalar<int>("PRAGMA user_version");
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The new connection is opened before the old one is closed, so CoreConn is never null
        /// while the lock is held. Errors from closing the old connection are ignored.
        /// </summary>
        public static void ResetConnection()
        {
            lock (locker)
            {
                var oldConn = CoreConn;
                CoreConn = new SQLiteConnection(GetDatabasePath(), true);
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
            if (CoreConn != null)
            {
                lock (locker)
                {
                    CoreConn.Close();
                    CoreConn = null;
                }
            }
        }
    }
}
