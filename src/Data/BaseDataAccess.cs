/*
 * Manages the shared SQLite connection to the app's offline storage database and keeps that
 * database's schema current. The constructor or ResetConnection opens one static connection to a
 * file under the app data folder, and each schema helper takes the shared locker before using it.
 * CreateTables goes through the tables one by one: it adds any missing columns through
 * checkForColumns, ImprovedColumnCheck or raw ALTER TABLE statements, then probes row 1 with Get,
 * and calls CreateTable when the probe or an ALTER throws. ResetAllConnections replaces this
 * connection and three other data-access connections with fresh ones in a single step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using Microsoft.Maui.Storage;

namespace Core.Data
{
    public class BaseDataAccess
    {
        /// <summary>
        /// This is the core class for accessing the local SQLite Database
        /// To create a new class inherit from this.
        /// This DB should be used to store things other than reference data.  We have a separate DB for reference material
        /// </summary>
        protected static object locker = new object();
        /// <summary>
        /// One connection per process, shared by all instances and subclasses. It stays null until
        /// the first constructor call or ResetConnection, and ResetConnection or
        /// ResetAllConnections later swap it for a new connection.
        /// </summary>
        protected static SQLiteConnection BaseConn;

        public BaseDataAccess()
        {
            // Only the first instance opens the connection; later instances reuse the existing
            // one.
            if (BaseConn == null)
            {
                // The second argument is sqlite-net's storeDateTimeAsTicks flag, so DateTime
                // values are written as tick counts.
                BaseConn = new SQLiteConnection(GetDatabasePath(), true);
            }
        }

        /// <summary>
        /// Return the local path and name of the database for base used in local SQLite database
        /// </summary>
        /// <returns></returns>
        public static string GetDatabasePath()
        {
            string dbName = "zen_base.sqlite";
            string basePath = FileSystem.AppDataDirectory;

            // Create offlinestorage folder if it doesn't exist
            string offlineFolder = Path.Combine(basePath, "offlinestorage");
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // open does no harm. The folder must exist before SQLite can create the database file
            // in it.
            Directory.CreateDirectory(offlineFolder);

            // Full DB path
            var fullPath = Path.Combine(offlineFolder, dbName);
            // The result is AppDataDirectory/offlinestorage/zen_base.sqlite.
            return fullPath;
        }

        /// <summary>
        /// Takes an existing table name and a list of columns and if any of them aren't in the table they are added
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="stringColumns">array of any columns that might be strings, so we know to have an empty default string as the declared default.  This is because if you drop a new varchar column in that is null it can cause a conversion error in SQLite</param>
        /// <param name="columnsToFind"></param>
        public static void checkForColumns(string tableName, string[] stringColumns, string[] columnsToFind)
        {
            lock (locker)
            {
                // GetTableInfo returns an empty list for a table that does not exist. Every
                // requested column then counts as missing and the ALTER below throws, and
                // CreateTables relies on that exception to fall through to CreateTable.
                var columns = BaseConn.GetTableInfo(tableName);
                foreach (string column in columnsToFind)
                {
                    // Names are matched by an exact, case-sensitive comparison against the names
                    // SQLite reports.
                    var col = columns.Find(delegate (SQLiteConnection.ColumnInfo col) { return col.Name.Equals(column); });
                    if (col == null)
                    {
                        // Columns named in stringColumns get an empty-string default and all other
                        // columns an integer zero default, both NOT NULL, so existing rows receive
                        // a value instead of null. Example: with stringColumns {"LocationName"}
                        // and columnsToFind {"LocationId","LocationName"} on a table lacking both,
                        // LocationId is added as INT DEFAULT 0 and LocationName as VARCHAR DEFAULT
                        // ''.
                        if (stringColumns.Contains(column))
                        {
                            BaseConn.Execute("ALTER TABLE " + tableName + " ADD COLUMN " + column + " VARCHAR NOT NULL DEFAULT ''");
                        }
                        else
                        {
                            BaseConn.Execute("ALTER TABLE " + tableName + " ADD COLUMN " + column + " INT NOT NULL DEFAULT 0");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delete a column in a particular table, some useful processing before calling to ensure correct table and column names
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnName"></param>
        public static void DeleteColumn(string tableName, string columnName)
        {
            lock (locker)
            {
                var columns = BaseConn.GetTableInfo(tableName);
                var col = columns.Find(delegate (SQLiteConnection.ColumnInfo col) { return col.Name.Equals(columnName); });
                // The column is dropped only when it is present, so repeated calls on the same
                // table do nothing after the first.
                if (col != null)
                {
                    BaseConn.Execute("ALTER TABLE " + tableName + " DROP COLUMN " + columnName);
                }
            }
        }

        /// <summary>
        /// Takes an existing table name and a list columns (including column name, data type, and default value) and if any of them aren't in the table they are added. To create the tuple of parameters to pass to this method call CreateColumn() for each
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="values">list of column names with their data type as strings with a default value</param>
        public static void ImprovedColumnCheck(string tableName, List<Tuple<string, string, string>> values)
        {
            lock (locker)
            {
                var columns = BaseConn.GetTableInfo(tableName);
                foreach (var value in values)
                {
                    // Only Item1, the column name, is compared against the existing columns; the
                    // type and constraint text play no part in the check.
                    var col = columns.Find(delegate (SQLiteConnection.ColumnInfo col) { return col.Name.Equals(value.Item1); });
                    if (col == null)
                    {
                        // The three tuple items are joined verbatim as name, type, then constraint
                        // text. Example: ("Found", "INT", "NOT NULL DEFAULT 0") on
                        // offlineitemmaster gives ALTER TABLE offlineitemmaster ADD COLUMN Found
                        // INT NOT NULL DEFAULT 0. An empty third item adds a nullable column with
                        // no default.
                        BaseConn.Execute("ALTER TABLE " + tableName + " ADD COLUMN " + value.Item1 + " " + value.Item2 + " " + value.Item3);
                    }
                }
            }
        }


        /// <summary>
        ///  helper method to create a column with its name, SQL data type, and default value, should only ahve the caller supply the actually name
        /// </summary>
        /// <param name="columnName"></param>
        /// <param name="columnType"></param>
        /// <param name="columnDefault"></param>
        /// <returns></returns>
        public static Tuple<string, string, string> CreateColumn(string columnName, string columnType, string columnDefault)
        {
            // Only packs the three strings, in order, into the tuple shape ImprovedColumnCheck
            // reads; nothing is validated here.
            return new Tuple<string, string, string>(columnName, columnType, columnDefault);
        }

        public static void CreateTables()
        {
            // Makes sure a connection exists even if no instance has been constructed yet.
            if (BaseConn == null)
            {
                ResetConnection();
            }

            lock (locker)
            {
                try
                {
                    // Get throws when the table is missing or has no row with key 1, so both a
                    // fresh database and an emptied settings table end up in the catch block.
                    // Otherwise row 1 is read and written back unchanged.
                    BaseConn.Update(BaseConn.Get<DeviceSettings>(1));
                    BaseConn.Get<DeviceSettings>(1);
                }
                catch (Exception ex)
                {
                    // CreateTable builds the table from the DeviceSettings mapping; if the table
                    // already exists, its data is left in place.
                    BaseConn.CreateTable<DeviceSettings>();
                    Console.WriteLine("Created Table Device Settings");

                    // Default settings row with key 1. The Find guard avoids a duplicate-key
                    // insert when row 1 exists but the Update or Get above threw for another
                    // reason.
                    DeviceSettings ds = new DeviceSettings();
                    ds.devicesettinsid = 1;
                    ds.enablebarcodeapplication = 1;
                    ds.enableonetoonescanning = 0;
                    ds.enablepartialorders = 0;
                    ds.enabledarkmode = 0;
                    ds.LastUserSessionId = -1;
                    if (BaseConn.Find<DeviceSettings>(1) == null)
                    {
                        BaseConn.Insert(ds);
                    }
                }

                try
                {
                    // Each block from here on follows one pattern: add missing columns, probe row
                    // 1, and call CreateTable if anything throws. An ALTER on a missing table and
                    // a probe on an empty table both reach CreateTable, which creates the table or
                    // leaves the existing one as it is. An empty stringColumns array means every
                    // added column is INT NOT NULL DEFAULT 0.
                    checkForColumns("offlineclaims", new string[] { }, new string[] { "offlinecyclecountid" });
                    BaseConn.Get<OfflineClaims>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineClaims>();
                }

                try
                {
                    checkForColumns("customerorderpick", new string[] { }, new string[] { "companyid", "whid" });
                    BaseConn.Get<CustomerOrderPick>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<CustomerOrderPick>();
                }

                try
                {
                    checkForColumns("customerorderpickserial", new string[] { }, new string[] { "companyid", "whid" });
                    BaseConn.Get<CustomerOrderPickSerial>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<CustomerOrderPickSerial>();
                }

                try
                {
                    checkForColumns("transferorderpick", new string[] { }, new string[] { "companyid", "whid" });
                    BaseConn.Get<TransferOrderPick>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<TransferOrderPick>();
                }

                try
                {
                    checkForColumns("transferorderpickserial", new string[] { }, new string[] { "companyid", "whid" });
                    BaseConn.Get<TransferOrderPickSerial>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<TransferOrderPickSerial>();
                }

                try
                {
                    // ImprovedColumnCheck is used here because draft and unexpected need the
                    // BOOLEAN type with a FALSE default, which checkForColumns cannot express.
                    ImprovedColumnCheck("cyclecountlocationcomplete", new List<Tuple<string, string, string>>
                    {
                        new Tuple<string, string, string>("draft", "BOOLEAN", "NOT NULL DEFAULT FALSE"),
                        new Tuple<string, string, string>("unexpected", "BOOLEAN", "NOT NULL DEFAULT FALSE")
                    });
                    checkForColumns("cyclecountlocationcomplete", new string[] { }, new string[] { "companyid", "offlinecyclecountid", "offlinecyclecountlocationid", "locationid" });
                    BaseConn.Get<CycleCountLocationCount>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<CycleCountLocationCount>();
                }

                
                try
                {
                    checkForColumns("offlineorder", new string[] { }, new string[] { "CompanyId", "PickedCount", "DropShipCount", "OrderedCount", "WhId" });
                    BaseConn.Get<CycleCountLocationCount>(1);

                    if (BaseConn.GetTableInfo("offlineorder").Find(delegate (SQLiteConnection.ColumnInfo o) { return o.Name.Equals("PartiallyAllocated"); }) == null)
                    {
                        // PartiallyAllocated is added as a nullable BOOL with no default, so
                        // existing orders read it as null.
                        BaseConn.Execute("ALTER TABLE " + "offlineorder" + " ADD COLUMN " + "PartiallyAllocated" + " " + "BOOL" + " " + "NULL");
                    }

                    BaseConn.Get<OfflineOrder>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineOrder>();
                }

                try
                {
                    BaseConn.Get<OfflineCustomerOrderItem>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineCustomerOrderItem>();
                }

                try
                {
                    BaseConn.Get<OfflineTransferOrderItem>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineTransferOrderItem>();
                }

                try
                {
                    BaseConn.Get<OfflineSerial>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineSerial>();
                }


                try
                {
                    // The column list is read once and each column is checked separately, so a
                    // table missing only one of them gets just that one.
                    var columns = BaseConn.GetTableInfo("offlinecyclecount");
                    if (columns.Find(delegate (SQLiteConnection.ColumnInfo cc) { return cc.Name.Equals("MadeOffline"); }) == null)
                    {
                        BaseConn.Execute("ALTER TABLE offlinecyclecount ADD COLUMN MadeOffline BOOLEAN NOT NULL DEFAULT 0");
                    }
                    if (columns.Find(delegate (SQLiteConnection.ColumnInfo cc) { return cc.Name.Equals("NotifyEmail"); }) == null)
                    {
                        // NotifyEmail is nullable with no default, unlike MadeOffline above.
                        BaseConn.Execute("ALTER TABLE offlinecyclecount ADD COLUMN NotifyEmail VARCHAR(80)");
                    }

                    BaseConn.Get<OfflineCycleCount>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineCycleCount>();
                }

                try
                {
                    var columns = BaseConn.GetTableInfo("offlinecyclecountlocation");

                    // The same read-once, per-column check as the block above, written out by
                    // hand. Both added columns default to 0.
                    var compIdColumn = columns.Find(delegate (SQLiteConnection.ColumnInfo cc) { return cc.Name.Equals("CompanyId"); });
                    var ccIdColumn = columns.Find(delegate (SQLiteConnection.ColumnInfo cc) { return cc.Name.Equals("OfflineCycleCountId"); });
                    if (compIdColumn == null)
                    {
                        BaseConn.Execute("ALTER TABLE offlinecyclecountlocation ADD COLUMN CompanyId INT NOT NULL DEFAULT 0");
                    }
                    if (ccIdColumn == null)
                    {
                        BaseConn.Execute("ALTER TABLE offlinecyclecountlocation ADD COLUMN OfflineCycleCountId INT NOT NULL DEFAULT 0");
                    }

                    BaseConn.Get<OfflineCycleCountLocation>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineCycleCountLocation>();
                }

                try
                {
                    checkForColumns("offlinestockadjustment", new string[] { }, new string[] { "CompanyId", "OfflineInvItemId" });
                    BaseConn.Get<OfflineStockAdjustment>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineStockAdjustment>();
                }

                try
                {
                    // LocationName is the only string column here, so it is the only one that gets
                    // the empty-string default. OfflineStockAdjustmentId is added first; the next
                    // line then drops the differently spelled OfflineStockAdjustementId column if
                    // the table has one.
                    checkForColumns("offlinecyclecountitemcount", new string[] { "LocationName" }, new string[] { "OfflineStockAdjustmentId", "LocationId", "LocationName", "CompanyId" });
                    DeleteColumn("offlinecyclecountitemcount", "OfflineStockAdjustementId");
                    BaseConn.Get<OfflineCycleCountItemCount>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineCycleCountItemCount>();
                }

                try
                {
                    checkForColumns("offlineitemmaster", new string[] { }, new string[] { "CompanyId", "OfflineCycleCountLocationId", "OfflineCycleCountId" });
                    // Both helpers run against the same table: checkForColumns adds the id
                    // columns, and ImprovedColumnCheck adds Found, Damaged and Anomaly as NOT NULL
                    // with a default of 0.
                    ImprovedColumnCheck("offlineitemmaster", new List<Tuple<string, string, string>>
                    {
                        new Tuple<string, string, string>("Found", "INT", "NOT NULL DEFAULT 0"),
                        new Tuple<string, string, string>("Damaged", "INT", "NOT NULL DEFAULT 0"),
                        new Tuple<string, string, string>("Anomaly", "INT", "NOT NULL DEFAULT 0")
                    });

                    BaseConn.Get<OfflineItemMaster>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineItemMaster>();
                }

                try
                {
                    checkForColumns("transferorderreceiveoffline", new string[] { }, new string[] { "Shipped" });
                    BaseConn.Get<TransferOrderReceiveOffline>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<TransferOrderReceiveOffline>();
                }

                try
                {
                    BaseConn.Get<TagOffline>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<TagOffline>();
                }

                try
                {
                    // ShippedCount is REAL NOT NULL DEFAULT 0, so existing rows read as zero
                    // shipped.
                    ImprovedColumnCheck("transferorderitemreceiveoffline", new List<Tuple<string, string, string>>
                    {
                        new Tuple<string, string, string>("ShippedCount", "REAL", "NOT NULL DEFAULT 0")
                    });
                    BaseConn.Get<TransferOrderItemReceiveOffline>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<TransferOrderItemReceiveOffline>();
                }
                try
                {
                    // CreateColumn builds the same name, type and default tuple as the literal
                    // Tuple constructions used above.
                    ImprovedColumnCheck("offlinetransferorderrequest",
                        new List<Tuple<string, string, string>>()
                        {
                            CreateColumn("note", "VARCHAR", "NOT NULL DEFAULT ''")
                        });
                    BaseConn.Get<OfflineTransferOrderRequest>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineTransferOrderRequest>();
                }

                try
                {
                    BaseConn.Get<OfflineTransferOrderRequestItems>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineTransferOrderRequestItems>();
                }

                try
                {
                    BaseConn.Get<EditedOfflineTransferOrderRequest>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<EditedOfflineTransferOrderRequest>();
                }

                try
                {
                    // UOM and the six Userfield columns are given empty constraint text, so they
                    // are nullable VARCHAR columns and existing rows hold null in them.
                    ImprovedColumnCheck("invitemsrest",
                        new List<Tuple<string, string, string>>()
                        {
                            CreateColumn("UOM", "VARCHAR", ""),
                            CreateColumn("Userfield1", "VARCHAR", ""),
                            CreateColumn("Userfield2", "VARCHAR", ""),
                            CreateColumn("Userfield3", "VARCHAR", ""),
                            CreateColumn("Userfield4", "VARCHAR", ""),
                            CreateColumn("Userfield5", "VARCHAR", ""),
                            CreateColumn("Userfield6", "VARCHAR", ""),
                        });
                    BaseConn.Get<InvItemsRestObject>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<InvItemsRestObject>();
                }

                try
                {
                    BaseConn.Get<SimpleSerialObject>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<SimpleSerialObject>();
                }

                try
                {
                    BaseConn.Get<OfflineRemovedCycleCountLocation>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<OfflineRemovedCycleCountLocation>();
                }

                try
                {
                    BaseConn.Get<UserSession>(1);
                }
                catch (Exception ex)
                {
                    BaseConn.CreateTable<UserSession>();
                }
            }
        }

        public static void ResetAllConnections()
        {
            lock (locker)
            {
                // All four replacement connections are opened before any field changes. The fields
                // are then swapped, and only after that are the old connections closed and
                // disposed, so each field always points at an open connection. Only this class's
                // locker is held during the swap.
                var baseConn = BaseConn;
                var baseConnnew = new SQLiteConnection(GetDatabasePath(), true);

                var coreConn = CoreDataAccess.CoreConn;
                var coreConnnew = new SQLiteConnection(CoreDataAccess.GetDatabasePath(), true);

                var referenceConn = ReferenceDataAccess.ReferenceConn;
                var referenceConnnew = new SQLiteConnection(ReferenceDataAccess.GetDatabasePath(), true);

                var inventoryConn = InventoryDataAccess.InventoryConn;
                var inventoryConnnew = new SQLiteConnection(InventoryDataAccess.GetDatabasePath(false), true);

                BaseConn = baseConnnew;
                CoreDataAccess.CoreConn = coreConnnew;
                ReferenceDataAccess.ReferenceConn = referenceConnnew;
                InventoryDataAccess.InventoryConn = inventoryConnnew;

                try
                {
                    // The null-conditional calls skip connections that were never opened. Any
                    // exception here is discarded, and the new connections are already in place by
                    // this point.
                    baseConn?.Close();
                    baseConn?.Dispose();
                    coreConn?.Close();
                    coreConn?.Dispose();
                    referenceConn?.Close();
                    referenceConn?.Dispose();
                    inventoryConn?.Close();
                    inventoryConn?.Dispose();
                }
                catch
                {
                    // ignored
                }
            }
        }

        public static void ResetConnection()
        {
            lock (locker)
            {
                // Uses the same swap-then-close order as ResetAllConnections, but for BaseConn
                // alone. The old connection is closed but not disposed, and any failure to close
                // it is discarded.
                var baseConn = BaseConn;
                BaseConn = new SQLiteConnection(GetDatabasePath(), true);

                try
                {
                    baseConn?.Close();
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }
    }
}
