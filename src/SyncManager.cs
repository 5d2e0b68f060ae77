/*
 * Keeps the local SQLite databases in step with the server and uploads local inventory changes.
 * ForceSync asks GetZenDatabasesAsync for the reference, core and inventory descriptors, then
 * DownloadDatabases installs each one through SaveDatabase and reloads App.ItemMasters, and
 * CheckValidWarehouse runs last. ProcessInventoryData sends local inventory changes as a gzipped,
 * base64 slim database and can then start ForceSync for the next version. Each database's data
 * access connection is closed before its file is replaced and reset afterwards. Progress goes out
 * as SyncMessager string keys, and the static IsSyncing flag makes a second ForceSync return at
 * once while one is running.
 */
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using Sentry;
using SQLite;

namespace Core
{
    public static class SyncManager
    {
        /// <summary>
        /// True from just after ForceSync's guards pass until its finally block runs; the internal
        /// setter lets other code in the assembly change it.
        /// </summary>
        public static bool IsSyncing { get; internal set; }


        private static string DocumentsPath;

        private static string mErrorDownloadRefernceDatabase = ZenLocalization.ZenStrings.ErrorDownloadRefernceDatabase;
        private static string mErrorDownloadCoreDatabase = ZenLocalization.ZenStrings.ErrorDownloadCoreDatabase;
        private static string mErrorDownloadInventoryDatabase = ZenLocalization.ZenStrings.ErrorDownloadInventoryDatabase;
        private static string mErrorProcessInventoryData = ZenLocalization.ZenStrings.ErrorProcessInventoryData;
        private static string mConnectionError = ZenLocalization.ZenStrings.ConnectionError;


        /// <summary>
        /// This single instance is the sender for every MessagingCenter notification sent here, so
        /// subscribers listen for messages from a SyncMessager.
        /// </summary>
        private static SyncMessager Messager = new SyncMessager();
        /// <summary>
        /// Returns at once when a sync is already running or there is no internet access.
        /// nextVersion is passed on as getNext. Any exception, offline or not, ends the sync
        /// without a message, and the finally block clears IsSyncing.
        /// </summary>
        public static async Task ForceSync(bool fromReconnect = false, bool nextVersion = false)
        {
            // we are currently fetching data
            if (IsSyncing)
                return;

            // we are not connected
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                return;

            // Set only after both guards, so an early return never leaves the flag set.
            IsSyncing = true;

            try
            {
                var dbs = await GetZenDatabasesAsync(nextVersion);

                // Runs on a thread-pool thread, and the warehouse check starts only after
                // DownloadDatabases has finished.
                await Task.Run(async () =>
                {
                    await DownloadDatabases(dbs, fromReconnect);
                    await CheckValidWarehouse();
                });
            }
            catch (OfflineException oex)
            {
                // Handle offline-related issues
                return;
            }
            catch (Exception ex)
			{
				return;
			}
			finally
            {
                IsSyncing = false;
            }
        }

		/// <summary>
		/// Installs only the inventory database, outside ForceSync and without touching IsSyncing.
		/// If the descriptor request fails offline, the method returns quietly. Any other failure
		/// is reported and leaves invDb null, so nothing is installed. No SyncMessager notification
		/// is sent.
		/// </summary>
		public static async Task DownloadInventory()
		{
			Rest.ZenDatabases invDb = null;
			try
			{
				invDb = await Rest.RestManager.GetInventoryDb();
			}
			catch (OfflineException oex)
			{
				// Handle offline-related issues
				return;
			}
			catch (Exception ex)
			{
				await App.ReportException(ex, "Error checking inventory database");
			}

			if (invDb != null)
			{
				if (Helpers.StringHelper.StringContainsText(invDb.InvData?.Database))
				{
					try
					{
						// The connection is closed so SaveDatabase can replace the file, then
						// reopened.
						Data.InventoryDataAccess.CloseConnection();
						await SaveDatabase(invDb.InvData.Database, invDb.InvData.MD5, "zen_inventory");
						Data.InventoryDataAccess.ResetConnection();
					}
					catch (OfflineException oex)
					{
						// Handle offline-related issues
					}
					catch (Exception ex)
					{
						// Reopened after a failed install as well; SaveDatabase moves the new file
						// into place only after its checksum passes, so the old file is still
						// there.
						Data.InventoryDataAccess.ResetConnection();
						await App.ReportException(ex, "Inventory Install Error");
					}
				}
			}
		}

		/// <summary>
		/// Requests the three descriptors one after another. A null response leaves that property
		/// at the new object's default, which DownloadDatabases treats as nothing to install.
		/// Exceptions from RestManager reach the caller.
		/// </summary>
		public static async Task<Rest.ZenDatabases> GetZenDatabasesAsync(bool getNext = false)
        {
            var dbs = new Rest.ZenDatabases();

            // Actual REST calls made matter... so please do not change them

            var refDb = await Rest.RestManager.GetReferenceDb(getNext);
            if (refDb != null)
                dbs.ReferenceData = refDb.ReferenceData;

            // A 500 ms pause between requests; with both pauses the three calls take at least one
            // second.
            await System.Threading.Tasks.Task.Delay(500);

            var coreDb = await Rest.RestManager.GetCoreDb(getNext);
            if (coreDb != null)
                dbs.CoreData = coreDb.CoreData;

            await System.Threading.Tasks.Task.Delay(500);

            var invDb = await Rest.RestManager.GetInventoryDb(getNext);
            if (invDb != null)
                dbs.InvData = invDb.InvData;

            return dbs;
        }

        /// <summary>
        /// Before installing, replays saved REST requests when a user is logged in and the call is
        /// not from a reconnect, ignoring any error from that. After the three steps it sends one
        /// overall success or failure message. It then stamps lastsync with UTC now whatever the
        /// outcome, rebuilds the lexicon and refreshes the current page.
        /// </summary>
        public static async Task DownloadDatabases(Rest.ZenDatabases dbs, bool fromReconnect = false)
        {
            Exception ex;
            var hasErrors = false;

            if (App.LoggedInUser != null && !fromReconnect)
            {
                try
                {
                    Rest.RestRecoveryManager.ProcessSavedRequests();
                }
                catch (Exception)
                {
                }
            }


			// A descriptor with no Database text skips the download and falls to the else branch.
			if (Helpers.StringHelper.StringContainsText(dbs?.ReferenceData?.Database))
            {
                try
                {
                    Data.ReferenceDataAccess.CloseConnection();
                    await SaveDatabase(dbs.ReferenceData.Database, dbs.ReferenceData.MD5, "zen_reference");
                    Data.ReferenceDataAccess.ResetConnection();
                    await Task.Run(() => {
                        // Clears and reloads App.ItemMasters from the newly installed reference
                        // database. RebuildItemMasterLookup runs after each Add, so loading 3
                        // items runs it 3 times.
                        App.ItemMasters.Clear();

                        foreach (var itemMaster in Data.ItemMasterDataAccess.GetItemMasters(false))
                        {
                            App.ItemMasters.Add(itemMaster);
                            App.RebuildItemMasterLookup();
                        }
                    });

                    Messager.SendMessage(SyncMessager.DownloadReferenceSuccess);
                }
                catch (Exception ex1)
                {
                    ex = ex1;
                    Data.ReferenceDataAccess.ResetConnection();
                    if (!string.IsNullOrEmpty(dbs.ReferenceData.Database))
                    {
                        // The overall failure is sent here and again by the summary at the end,
                        // because hasErrors is also set.
                        Messager.SendMessage(SyncMessager.DownloadDatabasesFailure);
                        hasErrors = true;
                    }

                    await App.ReportException(ex, "Reference Install Error");
                }
            }
            else
            {
                // Without a new reference database, item masters are read from the local one only
                // when the list is empty; a non-empty list is kept as is.
                await Task.Run(() => {
					if (App.ItemMasters.Count > 0)
                        return;

                    App.ItemMasters.Clear();
                    foreach (var itemMaster in Data.ItemMasterDataAccess.GetItemMasters(false))
                    {
                        App.ItemMasters.Add(itemMaster);
						App.RebuildItemMasterLookup();
					}			
				});
                // Reported as success even though nothing was downloaded.
                Messager.SendMessage(SyncMessager.DownloadReferenceSuccess);
            }

            // The order is reference, inventory, core; each step fails independently and sets
            // hasErrors without stopping the later ones.
            if (Helpers.StringHelper.StringContainsText(dbs?.InvData?.Database))
            {
                try
                {
                    Data.InventoryDataAccess.CloseConnection();
                    await SaveDatabase(dbs.InvData.Database, dbs.InvData.MD5, "zen_inventory");
                    Data.InventoryDataAccess.ResetConnection();

                    Messager.SendMessage(SyncMessager.DownloadInventorySuccess);
                }
                catch (Exception ex1)
                {
                    ex = ex1;
                    Data.InventoryDataAccess.ResetConnection();
					if (!string.IsNullOrEmpty(dbs.InvData.Database))
					{
						// Only the inventory failure key is sent here; the overall failure comes
						// from the summary.
						Messager.SendMessage(SyncMessager.DownloadInventoryFailure);
						hasErrors = true;
					}

					await App.ReportException(ex, "Inventory Install Error");
                }
            }
            else
            {
                // Skipping the inventory download counts as success.
                Messager.SendMessage(SyncMessager.DownloadInventorySuccess);
            }

            if (Helpers.StringHelper.StringContainsText(dbs?.CoreData?.Database))
            {
                try
                {
                    Data.CoreDataAccess.CloseConnection();
                    await SaveDatabase(dbs.CoreData.Database, dbs.CoreData.MD5, "zen_core");
                    Data.CoreDataAccess.ResetConnection();

                    Messager.SendMessage(SyncMessager.DownloadCoreSuccess);
                }
                catch (Exception ex1)
                {
                    ex = ex1;
                    Data.CoreDataAccess.ResetConnection();
                    if (!string.IsNullOrEmpty(dbs.CoreData.Database))
                    {
                        // As with inventory, only the core failure key is sent here.
                        Messager.SendMessage(SyncMessager.DownloadCoreFailure);
                        hasErrors = true;
                    }

                    await App.ReportException(ex, "Core Install Error");
                }
            }
            else
            {
				// With no core download, a SimpleMessage goes through WeakReferenceMessenger
				// instead of the SyncMessager core key.
				WeakReferenceMessenger.Default.Send(new Helpers.SimpleMessage("Core download completed"));
			}



            if (hasErrors)
            {
                Messager.SendMessage(SyncMessager.DownloadDatabasesFailure);
            }
            else
            {                
                Messager.SendMessage(SyncMessager.DownloadDatabasesSuccess);
            }

            // Updated after every run, including runs with errors.
            App.Settings.lastsync = System.DateTime.UtcNow;

            Core.Lang.Lexicon.Build();
            // Refresh page so the new data will reflect in the UI.
            Classes.GenericPageRefresh.RefreshPage();
        }

        /// <summary>
        /// Uploads only when GetChangesCount is positive; with no changes it reports success
        /// without a request. An OfflineException reaches the caller as a new OfflineException, and
        /// the changes stay. Other upload errors send ProcessInventoryFailure and also keep the
        /// changes. When fromReconnect is true it then runs ForceSync with nextVersion true, unless
        /// an offline exception was thrown.
        /// </summary>
        public static async Task ProcessInventoryData(bool fromReconnect = false)
        {
            if(Data.InventoryDataAccess.GetChangesCount() > 0)
            {
                Data.InventoryDataAccess.CreateSlimDatabase();

                var compressedDatabase = CompressData(Data.InventoryDataAccess.GetDatabasePath(true));

                // The MD5 covers the gzip bytes, not the raw database, and is lowercased, so hex
                // "AB12…" is sent as "ab12…". If CompressData returned null, ComputeHash throws
                // here, before the try, and the exception reaches the caller.
                var md5 = GetCheckSum(compressedDatabase).ToLower();
                var b64 = Convert.ToBase64String(compressedDatabase);

                try
				{
					await Rest.RestManager.ProcessInvDb(b64, md5);

					// Runs only after a successful upload, so failed changes stay queued locally.
					Data.InventoryDataAccess.PurgeChanges();
					Messager.SendMessage(SyncMessager.ProcessInventorySuccess);
                }
				catch (OfflineException)
				{
					// Handle offline-related issues
					throw new OfflineException();
				}
                catch (Exception)
                {
                    Messager.SendMessage(SyncMessager.ProcessInventoryFailure);
                }
			}
            else
            {
				Messager.SendMessage(SyncMessager.ProcessInventorySuccess);
			}

            if (fromReconnect)
                await ForceSync(fromReconnect, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Downloads a gzip file into {AppDataDirectory}/{lastcompanyid}/{name}.sqlite. It writes
        /// to a ".download" temp file first, so a failed download or checksum leaves the existing
        /// database in place. Errors are reported, then rethrown.
        /// </summary>
        private static async Task SaveDatabase(string databaseUri, string databaseMD5, string databaseName)
        {
            // An empty URI is a no-op, not an error.
            if (string.IsNullOrEmpty(databaseUri))
                return;

            string dbFilename = $"{databaseName}.sqlite";

            HttpClient client = new HttpClient();
            try
            {
				string workingDir = $"{App.Settings.lastcompanyid.ToString()}";
                string workingPath = Path.Combine(FileSystem.AppDataDirectory, workingDir);
				// For example, lastcompanyid 42 and name zen_core give
				// AppDataDirectory/42/zen_core.sqlite, written first as zen_core.sqlite.download.
				string dbPath = Path.Combine(FileSystem.AppDataDirectory, workingDir, dbFilename);

				// CreateDirectory does nothing when the folder already exists.
				Directory.CreateDirectory(workingPath);

				string downloadPath = dbPath + ".download";

				byte[] compressedDatabase;
				using (var response = await client.GetAsync(databaseUri))
				{
					// A status outside 2xx throws HttpRequestException, which is reported and
					// rethrown by the catch below.
					response.EnsureSuccessStatusCode();
					compressedDatabase = await response.Content.ReadAsByteArrayAsync();
				}

				// The whole response is held in memory, then decompressed into the temp file. The
				// streams are closed before the file is hashed below.
				using (var gzipStream = new MemoryStream(compressedDatabase))
				using (var fileStream = new FileStream(downloadPath, FileMode.Create, FileAccess.Write))
				using (var decompressionStream = new System.IO.Compression.GZipStream(gzipStream, System.IO.Compression.CompressionMode.Decompress))
					await decompressionStream.CopyToAsync(fileStream);

				// The expected MD5 may match either the gzip bytes or the decompressed file; only
				// when both differ is the temp file deleted and the install aborted. An empty or
				// whitespace expected value never matches, so such a download always fails.
				if (!CheckSumMatches(databaseMD5, GetCheckSum(compressedDatabase))
					&& !CheckSumMatches(databaseMD5, GetCheckSum(downloadPath)))
				{
					File.Delete(downloadPath);
					throw new InvalidDataException($"Checksum mismatch for {dbFilename}");
				}

				// Replaces the live file in one move, overwriting it, only after the checksum
				// passes.
				File.Move(downloadPath, dbPath, true);
            }
            catch (Exception ex)
            {
                await App.ReportException(ex, $"Failed downloading {dbFilename}");
                throw;
            }
        }

        /// <summary>
        /// Trims the expected value and compares without case, since both GetCheckSum overloads
        /// return uppercase hex; " ab12 " matches "AB12".
        /// </summary>
        private static bool CheckSumMatches(string expected, string actual)
        {
            return !string.IsNullOrWhiteSpace(expected)
                && string.Equals(expected.Trim(), actual, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hashes the file on disk. BitConverter gives "AB-12-…", and removing the dashes gives the
        /// same uppercase form as the byte[] overload.
        /// </summary>
        private static string GetCheckSum(string filename)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = File.OpenRead(filename))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Uppercase hex with two characters per byte ("X2"), so an MD5 hash gives 32 characters.
        /// </summary>
        private static string GetCheckSum(byte[] input) 
        { 
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create(); 
            byte[] hash = md5.ComputeHash(input); 
            System.Text.StringBuilder sb = new System.Text.StringBuilder(); 
            
            for (int i = 0; i < hash.Length;  i++) { 
                sb.Append(hash[i].ToString("X2")); 
            } 
            
            return sb.ToString(); 
        }

        /// <summary>
        /// Gzips the whole file into memory and returns the bytes, or null on any error such as a
        /// missing file.
        /// </summary>
        private static byte[] CompressData(string filename)
        {
            try
            {
                using (var memStream = new MemoryStream())
                using (var compressionStream = new System.IO.Compression.GZipStream(memStream, System.IO.Compression.CompressionMode.Compress))
                using (var instream = new FileStream(filename, FileMode.Open))
                {
                     var bufferSize = 2048;
                     var chunkofinput = new byte[bufferSize];
                     // bufferSize doubles as the read count: a read of 0 ends the loop, and a
                     // short read makes later reads ask for that smaller size.
                     while(bufferSize > 0)
                     {
                        bufferSize = instream.Read(chunkofinput, 0, bufferSize);
                        if (bufferSize > 0) 
                            compressionStream.Write(chunkofinput, 0, bufferSize);
                     }
                     compressionStream.Flush();
                     // Closing the gzip stream writes its trailer before the bytes are copied;
                     // MemoryStream.ToArray still works after the stream is closed.
                     compressionStream.Close();

                    return memStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

		/// <summary>
		/// Returns true and sends the user back to a new login page when nobody is logged in, or
		/// when a warehouse-restricted user has no allowed warehouse ids. Before that it clears the
		/// session fields, and if SSO was on it turns SSO off and logs out of the SSO client.
		/// Otherwise it returns false. A restricted user whose current whid is not allowed is first
		/// moved to the first allowed warehouse.
		/// </summary>
		public static async Task<bool> CheckValidWarehouse()
		{
            bool invalidSession = false;
            List<int> allowedWarehouseIds = new List<int>();
			// Redownload any warehouse restrictions in case they've been updated.
			if (App.LoggedInUser == null)
			{
				invalidSession = true;
			}
            else
            {
				allowedWarehouseIds = Data.UserDataAccess.GetUserRestrictWarehouseIds(App.LoggedInUser.userid);
				// Users without restriction stay valid even when their allowed list is empty.
				invalidSession = App.LoggedInUser.restrictwarehouses == true && allowedWarehouseIds.Count == 0;
			}

            if (invalidSession)
            {
                App.LoggedInUser = null;
                App.restfulSession = null;
                App.userPassForReconnectingSession = null;

                if (App.SSOEnabled)
                {
                    App.SSOEnabled = false;
                    // Logout errors, offline or not, are ignored so the return to the login page
                    // still happens.
                    try
                    {
                        await App._auth0Client.LogoutAsync();
					}
					catch (OfflineException oex)
					{
						// Handle offline-related issues
					}
					catch (Exception e)
					{
					}
				}

				// Both UI steps are queued on the main thread: the alert shows on the current
				// NavigationPage's page, then the main page is replaced. The method returns true
				// without waiting for either.
				MainThread.BeginInvokeOnMainThread(async () => {
					await (Microsoft.Maui.Controls.Application.Current.MainPage as NavigationPage).CurrentPage.DisplayAlert("Error", "You do not have access to any warehouses", "Ok");
				});


				MainThread.BeginInvokeOnMainThread(async () =>
				{
					var loginpage = new LoginPage();

					loginpage.SSOAvailable = App.subdomainSSOEnabled;
					loginpage.ImageSource = App.Settings.siteskin;
					Microsoft.Maui.Controls.Application.Current.MainPage = new NavigationPage(loginpage)
					{
						BarBackgroundColor = ZenColor.NavBarBackground,
						BarTextColor = ZenColor.NavBarText
					};
				});
				return true;
			}
			
			// Reaching here means the user is non-null, and for restricted users allowedWarehouseIds is
			// non-empty, so FirstOrDefault returns a real id.
			if(App.LoggedInUser.restrictwarehouses && !allowedWarehouseIds.Contains(App.LoggedInUser.whid))
			{
				var firstAcessWarehouseId = allowedWarehouseIds.FirstOrDefault();

				try
				{
					// The server change comes first; the local whid and warehouse update only if
					// it succeeds, and otherwise the old warehouse stays.
					await Core.Rest.RestManager.ChangeWarehouse(App.LoggedInUser.userid, firstAcessWarehouseId);
					App.LoggedInUser.whid = firstAcessWarehouseId;
					Data.WarehouseDataAccess.setWarehouse();
				}
				catch (Exception ex)
				{
					//ignore change warehouse error. It will re-use old prefered warehouse
				}
			}

			return false;
		}
	}

	
	/// <summary>
	/// MessagingCenter keys for sync progress; in each pair the success key ends in 1 and the
	/// failure key in 0. Both SendMessage overloads always return true.
	/// </summary>
	public class SyncMessager
	{

		public const string GetSessionSuccess = "getsession1";
		public const string GetSessionFailure = "getsession0";

		public const string DownloadDatabasesSuccess = "downloaddatabases1";
		public const string DownloadDatabasesFailure = "downloaddatabases0";

		public const string DownloadReferenceSuccess = "downloadreference1";
		public const string DownloadReferenceFailure = "downloadreference0";

		public const string DownloadCoreSuccess = "downloadcore1";
		public const string DownloadCoreFailure = "downloadcore0";

		public const string DownloadInventorySuccess = "downloadinventory1";
		public const string DownloadInventoryFailure = "downloadinventory0";

		public const string ProcessInventorySuccess = "processinventory1";
		public const string ProcessInventoryFailure = "processinventory0";

		/// <summary>
		/// Sends with this instance as sender and no payload, so subscribers register for
		/// SyncMessager senders.
		/// </summary>
		public bool SendMessage(string messageType)
		{
			MessagingCenter.Send(this, messageType);
			return true;
		}

		/// <summary>
		/// Same as above but carries a string payload.
		/// </summary>
		public bool SendMessage(string messageType, string message)
		{
			MessagingCenter.Send(this, messageType, message);
			return true;
		}
	}
}
