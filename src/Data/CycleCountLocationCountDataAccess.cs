/*
 * Stores claimed cycle counts, their locations and item lists, counted quantities, stock
 * adjustments and removed-location markers in the local SQLite database, and converts between
 * those rows and the REST models. Nearly all database work runs inside lock (locker), and methods
 * that call one another while holding it rely on C# locks being reentrant on the same thread. Most
 * queries are scoped to App.Settings.lastcompanyid, and some also to the logged-in user's userid
 * or whid. A cycle count or location is identified by its server id when that is nonzero,
 * otherwise by its local offline id, and most methods build their WHERE clause from whichever one
 * is set. Counted quantities live in cyclecountlocationcomplete with a draft flag, while claimed
 * work lives in offlinecyclecount, offlinecyclecountlocation and offlineitemmaster.
 */
using Core.Rest;
using Core.SimpleViews.CycleCount.Models;
using SQLite;


namespace Core.Data
{
	/// <summary>
	/// Every member is static and works through the inherited BaseConn and locker, so the empty
	/// constructor holds no state of its own.
	/// </summary>
	public class CycleCountLocationCountDataAccess : BaseDataAccess
	{
		public CycleCountLocationCountDataAccess()
		{

		}
		/// <summary>
		/// Groups the current user's non-draft counts for the current company by the four ids of
		/// their location, so each location's counted items can be sent as one batch.
		/// </summary>
		public static Dictionary<Tuple<int, int, int, int>, List<CycleCountItemCount>> GetCycleCountLocationCountsForRest()
		{
			List<CycleCountLocationCount> dataCounts = new List<CycleCountLocationCount>();

			lock (locker)
			{
				// Only rows with draft = 0 are read, so work the user has saved as a draft is left
				// out of the upload.
				dataCounts = BaseConn.Query<CycleCountLocationCount>("select * from cyclecountlocationcomplete where userid = ? and companyid = ? and draft = 0 order by cyclecountid", App.LoggedInUser.userid, App.Settings.lastcompanyid);
			}
			var scannedCounts = new Dictionary<Tuple<int, int, int, int>, List<CycleCountItemCount>>() { };

			foreach (var dataCount in dataCounts)
			{
				// The key holds both the server ids and the offline ids, so a location counted
				// offline (server ids 0) stays separate from one with server ids. Two rows with
				// ids (5, 12, 0, 0) end up as one key holding a list of two items.
				var key = new Tuple<int, int, int, int>(dataCount.cyclecountid, dataCount.cyclecountlocationid, dataCount.offlinecyclecountid, dataCount.offlinecyclecountlocationid);
				// The first row seen for a key creates its list, and later rows with the same four
				// ids are appended to it.
				if (!scannedCounts.ContainsKey(key))
				{
					scannedCounts.Add(key, new List<CycleCountItemCount>());
				}

				scannedCounts[key].Add(new CycleCountItemCount(dataCount));
			}
			return scannedCounts;
		}
		/// <summary>
		/// Returns the final (draft = 0) counts for one offline cycle count, for this user and
		/// company. DeleteClaimedCycleCountLocationOfflineById uses the size of this list to decide
		/// what happens to the parent cycle count.
		/// </summary>
		public static List<CycleCountLocationCount> GetCompletedLocationsByOfflineCycleCountId(int offlineCycleCountId)
		{
			var completedLocations = new List<CycleCountLocationCount>();

			lock (locker)
			{
				completedLocations = BaseConn.Query<CycleCountLocationCount>("select * from cyclecountlocationcomplete where offlinecyclecountid = ? and userid = ? and companyid = ? and draft = 0", offlineCycleCountId, App.LoggedInUser.userid, App.Settings.lastcompanyid);
			}
			return completedLocations;
		}
		/// <summary>
		/// Writes each row back by its primary key, taking the lock once for the whole list rather
		/// than once per row.
		/// </summary>
		public static void updateCompletedCycleCountLocations(List<CycleCountLocationCount> completedCycleCountLocations)
		{
			lock (locker)
			{
				foreach (var ccl in completedCycleCountLocations)
				{
					BaseConn.Update(ccl);
				}
			}
		}

		/// <summary>
		/// Removes the draft rows of one location before new counts are written, so drafts are
		/// replaced rather than added to. The filter covers company and draft flag but not user.
		/// </summary>
		public static void deleteDraftCountsForCycleCountLocation(CycleCountLocation cycleCountLocation)
		{
			// A location whose CycleCountId is above zero is matched by server ids. With
			// CycleCountId 0 and offline ids 3 and 7, the delete targets offlinecyclecountid = 3
			// and offlinecyclecountlocationid = 7.
			bool isOnline = cycleCountLocation.CycleCountId > 0;
			var where = isOnline ? "cyclecountid = ? and cyclecountlocationid = ?" : "offlinecyclecountid = ? and offlinecyclecountlocationid = ?";

			lock (locker)
			{
				BaseConn.Query<CycleCountLocationCount>("delete from cyclecountlocationcomplete where " + where + " and companyid = ? and draft = 1",
					isOnline ? cycleCountLocation.CycleCountId : cycleCountLocation.OfflineCycleCountId,
					isOnline ? cycleCountLocation.CycleCountLocationId : cycleCountLocation.OfflineCycleCountLocationId,
					App.Settings.lastcompanyid);
			}
		}

		/// <summary>
		/// Returns the distinct location ids whose counts belong to a completed but not yet
		/// approved cycle count in the current company and the user's warehouse.
		/// </summary>
		public static List<int> GetCompletedButNotApprovedLocations()
		{
			lock (locker)
			{
				try
				{
					// The CASE expressions choose the join key per cycle count: the server id when
					// it is above zero, otherwise the offline id, so counts taken before the
					// server knew the cycle count still join. Approved NULL is treated like 0, and
					// zero or NULL location ids are dropped.
					const string sql = @"SELECT DISTINCT cclc.locationid
						FROM offlinecyclecount occ
						JOIN cyclecountlocationcomplete cclc
						  ON (
							   CASE
								 WHEN occ.cyclecountid > 0 THEN occ.cyclecountid
								 ELSE occ.offlinecyclecountid
							   END
							   =
							   CASE
								 WHEN occ.cyclecountid > 0 THEN cclc.cyclecountid
								 ELSE cclc.offlinecyclecountid
							   END
							 )
						WHERE occ.CompanyId   = ?
						  AND occ.WarehouseId = ?
						  AND occ.Completed   = 1
						  AND (occ.Approved = 0 OR occ.Approved IS NULL)
						  AND cclc.locationid IS NOT NULL
						  AND cclc.locationid > 0
						ORDER BY cclc.locationid";

					var results = BaseConn.Query<CycleCountCompletedNotApprovedLocationResult>(
						sql,
						App.Settings.lastcompanyid,
						App.LoggedInUser.whid
					);

					return results
						.Select(r => r.locationid)
						.ToList();
				}
				catch (System.Exception)
				{
					// Any database error yields an empty list instead of propagating, so callers
					// cannot tell a failure from "no locations".
					return new List<int>();
				}
			}
		}
		#region Overlays

		/// <summary>
		/// Writes the counted items for one location into cyclecountlocationcomplete, either as a
		/// draft or as a final count depending on the draft flag.
		/// </summary>
		public static void SaveCycleCountLocationCountFromRest(CycleCountLocation cycleCountLocation, List<CycleCountItemCount> items, bool draft)
		{
			lock (locker)
			{
				// Existing drafts for the location are deleted first, so saving a draft again
				// replaces it and saving a final count leaves no stale draft behind. The nested
				// call takes locker again, which works because the lock is reentrant on this
				// thread.
				deleteDraftCountsForCycleCountLocation(cycleCountLocation);

				foreach (var item in items)
				{
					var dbCount = new CycleCountLocationCount();

					dbCount.userid = App.LoggedInUser.userid;
					// Both the server ids and the offline ids of the location are stored on each
					// row, so the counts can be found by either pair later.
					dbCount.cyclecountid = cycleCountLocation.CycleCountId;
					dbCount.cyclecountlocationid = cycleCountLocation.CycleCountLocationId;
					dbCount.imasterid = item.IMasterId;
					dbCount.lotnumber = item.LotNumber;
					dbCount.expirationdate = item.ExpirationDate;
					dbCount.serial = item.Serial;
					dbCount.expected = item.Expected;
					dbCount.found = item.Found;
					dbCount.damaged = item.Damaged;
					dbCount.companyid = App.Settings.lastcompanyid;
					dbCount.offlinecyclecountid = cycleCountLocation.OfflineCycleCountId;
					dbCount.offlinecyclecountlocationid = cycleCountLocation.OfflineCycleCountLocationId;
					// cycleCountLocation.Location must be non-null here, or this line throws.
					dbCount.locationid = cycleCountLocation.Location.Id;
					// Stored as 1 or 0, matching the draft = 0 and draft = 1 filters used by the
					// read and delete queries.
					dbCount.draft = draft ? 1 : 0;
					dbCount.unexpected = item.Unexpected;

					BaseConn.Insert(dbCount);
				}
			}
		}
		/// <summary>
		/// Inserts a claimed cycle count as a new offlinecyclecount row and returns that row as
		/// read back, so the caller gets its generated offlinecyclecountid.
		/// </summary>
		public static OfflineCycleCount SaveClaimedCycleCountOffline(Core.Rest.CycleCount cycleCount)
		{
			var offlineCycleCount = ConvertCycleCountToOffline(cycleCount);
			lock (locker)
			{
				BaseConn.Insert(offlineCycleCount);
				// The newest row by rowid is taken as the one just inserted; holding locker across
				// the insert and this read keeps other locked writers from inserting in between.
				// First() throws if the table is empty.
				return BaseConn.Query<OfflineCycleCount>("select * from offlinecyclecount order by rowid desc limit 1 ").First();
			}
		}
		/// <summary>
		/// Stores a claimed location with its item list and returns the generated
		/// offlinecyclecountlocationid. The conversion on the next line already writes item rows
		/// and appends default-location items to cycleCountLocation.Items.
		/// </summary>
		public static int SaveClaimedCycleCountLocation(CycleCountLocation cycleCountLocation)
		{
			// This conversion runs before the lock is taken, and it inserts item rows whose
			// OfflineCycleCountLocationId is 0 because the location row does not exist yet.
			var offlineCycleCountLocation = ConvertCycleCountLocationToOffline(cycleCountLocation);
			offlineCycleCountLocation.CompanyId = App.Settings.lastcompanyid;

			lock (locker)
			{
				BaseConn.Insert(offlineCycleCountLocation);
				// The newest row by rowid is read back to learn the offlinecyclecountlocationid
				// that the insert generated.
				var savedOfflineLocation = BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation order by rowid desc limit 1 ").First();
				//default items given count of 0, then card below will be updated with actual counts
				var defaultLocItems = ItemMasterWarehouseDataAccess.GetItemMastersFromDefaultLocation(cycleCountLocation.Location.Id);
				// Items whose default location is this location are turned into REST items so they
				// can be merged into the counted list with an expected quantity of 0.
				var restDefaultLocItems = new List<Core.Rest.ItemMaster>();

				foreach (var item in defaultLocItems)
				{
					restDefaultLocItems.Add(ConvertBetaItemMasterToRestItemMaster(item));
				}

				// When Items is null, no item rows are rewritten and only the location row is
				// kept. Otherwise, default items already present in Items by IMasterId are
				// dropped, which includes those the conversion appended, so the list is not
				// doubled.
				if (cycleCountLocation.Items != null)
				{
					//if there are items in default location that are not in the count, need to remove them from this location
					restDefaultLocItems.RemoveAll(x => cycleCountLocation.Items.Exists(y => y.IMasterId == x.IMasterId));

					//delete previous
					DeleteOfflineItemsForCycleCountLocation(cycleCountLocation.CycleCountLocationId, cycleCountLocation.CycleCountId, savedOfflineLocation.OfflineCycleCountId, savedOfflineLocation.offlinecyclecountlocationid);
					// Item rows written during conversion carry no offline location id yet.
					BaseConn.Execute("delete from offlineitemmaster where CycleCountId = ? and CycleCountLocationId = ? and OfflineCycleCountId = ? and OfflineCycleCountLocationId = 0 and CompanyId = ?",
						cycleCountLocation.CycleCountId, cycleCountLocation.CycleCountLocationId, savedOfflineLocation.OfflineCycleCountId, App.Settings.lastcompanyid);

					// After the old rows, including the conversion's rows with offline location id
					// 0, are deleted, the remaining default items are appended and the whole list
					// is written again.
					cycleCountLocation.Items.AddRange(restDefaultLocItems);
					//add current list
					foreach (var item in cycleCountLocation.Items)
					{
						// These rows now carry the real offline location id and offline cycle
						// count id, so GetOfflineItemMastersByLocationId can find them by the
						// offline id.
						var offlineItemMaster = ConvertItemMasterToOffline(
							item,
							cycleCountLocation.CycleCountId,
							cycleCountLocation.CycleCountLocationId,
							savedOfflineLocation.offlinecyclecountlocationid,
							savedOfflineLocation.OfflineCycleCountId);

						BaseConn.Insert(offlineItemMaster);
					}
				}

				// The caller receives the local id; the location's server id, if any, stays in
				// cycleCountLocation.
				return savedOfflineLocation.offlinecyclecountlocationid;
			}
		}
		/// <summary>
		/// Maps one REST inventory line to an item count row. The stock adjustment id and company
		/// are set by SaveOfflineInventoryItem, not here.
		/// </summary>
		static private OfflineCycleCountItemCount ConvertInventoryItemToOfflineCycleItemCount(InventoryItemNewRest invItem)
		{
			return new OfflineCycleCountItemCount
			{
				LotNumber = invItem.lotNumber,
				ExpirationDate = invItem.expirationDate,
				Serial = invItem.serialNumber,
				LocationId = invItem.locationId,
				LocationName = invItem.locationName,
				Found = invItem.found,
				Damaged = invItem.damaged,
			};
		}
		/// <summary>
		/// Maps a stored item count back to the REST shape; the explicit casts narrow the stored
		/// Found and Damaged values to int.
		/// </summary>
		static private InventoryItemNewRest ConvertOfflineInventoryItemToRest(OfflineCycleCountItemCount offlineCCItem)
		{
			return new InventoryItemNewRest
			{
				locationId = offlineCCItem.LocationId,
				locationName = offlineCCItem.LocationName,
				found = (int)offlineCCItem.Found,
				damaged = (int)offlineCCItem.Damaged,
				serialNumber = offlineCCItem.Serial,
				lotNumber = offlineCCItem.LotNumber,
				expirationDate = offlineCCItem.ExpirationDate,
			};
		}
		/// <summary>
		/// Inserts one inventory line tagged with its parent stock adjustment id.
		/// DeleteAllOfflineCycleCounts keeps rows whose OfflineStockAdjustmentId is nonzero, so
		/// this tag is what keeps stock adjustment lines separate from cycle count lines.
		/// </summary>
		public static void SaveOfflineInventoryItem(InventoryItemNewRest inventoryItem, int offlineStockAdjustmentId)
		{
			lock (locker)
			{
				var offlineCCItem = ConvertInventoryItemToOfflineCycleItemCount(inventoryItem);
				offlineCCItem.OfflineStockAdjustmentId = offlineStockAdjustmentId;
				offlineCCItem.CompanyId = App.Settings.lastcompanyid;

				BaseConn.Insert(offlineCCItem);
			}
		}

		static private OfflineStockAdjustment ConvertStockAdjustmentOffline(StockAdjustment stockAdjustment)
		{
			return new OfflineStockAdjustment
			{
				IMasterId = stockAdjustment.itemId,
				IMasterSku = stockAdjustment.itemSku,
				WarehouseId = stockAdjustment.warehouseId,
				WarehouseName = stockAdjustment.warehouseName,
				ClientId = stockAdjustment.clientId,
				ClientName = stockAdjustment.clientName,
				Note = stockAdjustment.note,
			};
		}
		static private StockAdjustment ConvertOfflineStockAdjustmentToRest(OfflineStockAdjustment offlineStockAdjustment)
		{
			return new StockAdjustment
			{
				itemId = offlineStockAdjustment.IMasterId,
				itemSku = offlineStockAdjustment.IMasterSku,
				warehouseId = offlineStockAdjustment.WarehouseId,
				warehouseName = offlineStockAdjustment.WarehouseName,
				clientId = offlineStockAdjustment.ClientId,
				clientName = offlineStockAdjustment.ClientName,
				note = offlineStockAdjustment.Note,
			};
		}

		/// <summary>
		/// Returns the inventory lines of one offline stock adjustment for the current company,
		/// converted to REST items; an unknown id gives an empty list.
		/// </summary>
		public static List<InventoryItemNewRest> GetInventoryItemsRest(int offlineStockAdjustmentId)
		{
			List<InventoryItemNewRest> inventoryItems = new List<InventoryItemNewRest>();
			lock (locker)
			{
				var offlineCCItems = BaseConn.Query<OfflineCycleCountItemCount>("select * from offlinecyclecountitemcount where OfflineStockAdjustmentId = ? and CompanyId = ?", offlineStockAdjustmentId, App.Settings.lastcompanyid);

				foreach (var offlineCCItem in offlineCCItems)
				{
					inventoryItems.Add(ConvertOfflineInventoryItemToRest(offlineCCItem));
				}
			}
			return inventoryItems;
		}
		/// <summary>
		/// Rebuilds every offline stock adjustment of the current company with its inventory lines.
		/// The nested GetInventoryItemsRest call takes locker again while it is already held, which
		/// the reentrant lock allows.
		/// </summary>
		public static List<StockAdjustment> GetStockAdjustments()
		{
			List<StockAdjustment> stockAdjustments = new List<StockAdjustment>();
			lock (locker)
			{
				var offlineStockAdjustments = BaseConn.Query<OfflineStockAdjustment>("select * from offlinestockadjustment where CompanyId = ?", App.Settings.lastcompanyid);
				foreach (var offlineStockAdjustment in offlineStockAdjustments)
				{
					StockAdjustment stockAdjustment = ConvertOfflineStockAdjustmentToRest(offlineStockAdjustment);
					// The local id is copied onto the REST object so the adjustment can later be
					// passed to DeleteStockAdjustmentById.
					stockAdjustment.offlinestockadjustmentid = offlineStockAdjustment.offlinestockadjustmentid;
					//get inventory for stockAdjustment
					stockAdjustment.inventory = GetInventoryItemsRest(offlineStockAdjustment.offlinestockadjustmentid);
					stockAdjustments.Add(stockAdjustment);
				}
			}
			return stockAdjustments;
		}
		/// <summary>
		/// Stores a stock adjustment and then each of its inventory lines under the generated
		/// offlinestockadjustmentid.
		/// </summary>
		public static void SaveStockAdjustmentOffline(StockAdjustment stockAdjustment)
		{
			var offlineStockAdjustment = ConvertStockAdjustmentOffline(stockAdjustment);
			offlineStockAdjustment.CompanyId = App.Settings.lastcompanyid;
			lock (locker)
			{
				BaseConn.Insert(offlineStockAdjustment);
				// Only the id column is selected; the newest rowid is taken as the row just
				// inserted while the lock is held.
				var savedStockAdjustment = BaseConn.Query<OfflineStockAdjustment>("select offlinestockadjustmentid from offlinestockadjustment order by rowid desc limit 1 ").First();
				// stockAdjustment.inventory must be non-null, or the loop throws after the parent
				// row has already been inserted.
				foreach (var item in stockAdjustment.inventory)
				{
					SaveOfflineInventoryItem(item, savedStockAdjustment.offlinestockadjustmentid);
				}
			}
		}

		/// <summary>
		/// Deletes a claimed cycle count together with its locations and item rows. A nonzero
		/// cycleCountId selects by server id; with cycleCountId 0 and offlineCycleCountId 9, all
		/// three deletes match offline id 9. Counted rows in cyclecountlocationcomplete are not
		/// touched.
		/// </summary>
		public static void DeleteClaimedCycleCountOfflineById(int cycleCountId, int offlineCycleCountId = 0)
		{
			var isOnline = cycleCountId != 0;
			var where1 = isOnline ? "CycleCountId = " + cycleCountId : "offlinecyclecountid = " + offlineCycleCountId;
			var where2 = isOnline ? "CycleCountId = " + cycleCountId : "OfflineCycleCountId = " + offlineCycleCountId;
			lock (locker)
			{
				BaseConn.Query<OfflineCycleCount>("delete from offlinecyclecount where " + where1 + " and CompanyId = " + App.Settings.lastcompanyid);
				BaseConn.Query<OfflineCycleCountLocation>("delete from offlinecyclecountlocation where " + where2 + " and CompanyId = " + App.Settings.lastcompanyid);
				BaseConn.Query<OfflineItemMaster>("delete from offlineitemmaster where " + where2 + " and CompanyId = " + App.Settings.lastcompanyid);
			}
		}
		/// <summary>
		/// Removes one claimed location and its item rows, then decides the fate of the parent
		/// cycle count if no location of it remains offline.
		/// </summary>
		public static void DeleteClaimedCycleCountLocationOfflineById(int cycleCountId, int cycleCountLocationId, int offlineCycleCountId = 0, int offlineCycleCountLocationId = 0)
		{
			// Whether the location is matched by server or offline id depends only on
			// cycleCountLocationId; the cycle count part is chosen separately from cycleCountId
			// below.
			var isOnline = cycleCountLocationId != 0;

			var cclWhere = isOnline ? "CycleCountLocationId = " + cycleCountLocationId : "offlinecyclecountlocationid = " + offlineCycleCountLocationId;
			// ccWhere and imWhere select the same cycle count but differ in column casing for the
			// two tables they are used on.
			var ccWhere = cycleCountId != 0 ? $"CycleCountId = {cycleCountId}" : $"offlinecyclecountid = {offlineCycleCountId}";
			var imWhere = cycleCountId != 0 ? $"CycleCountId = {cycleCountId}" : $"OfflineCycleCountId = {offlineCycleCountId}";
			var itemWhere = cycleCountLocationId != 0 ? $"CycleCountLocationId = {cycleCountLocationId}" : $"OfflineCycleCountLocationId = {offlineCycleCountLocationId}";
			lock (locker)
			{
				// The location delete is limited to the given cycle count as well as the location
				// id, so a location id from another cycle count is not affected.
				BaseConn.Query<OfflineCycleCountLocation>("delete from offlinecyclecountlocation where " + imWhere + " and " + cclWhere + " and CompanyId = " + App.Settings.lastcompanyid);
				BaseConn.Query<OfflineItemMaster>("delete from offlineitemmaster where " + imWhere + " and " + itemWhere + " and CompanyId = " + App.Settings.lastcompanyid);

				//if all locations completed or cancelled, delete cyclecount
				if (!AreCycleCountLocationsSavedOffline(cycleCountId, offlineCycleCountId))
				{
					// GetOfflineCycleCount returns null when no parent row matches, and the
					// MadeOffline checks below then throw, so the parent row must exist when the
					// last location is removed.
					var currentCycleCount = GetOfflineCycleCount(cycleCountId, offlineCycleCountId);
					// The final counts are looked up by the offline id passed in; their number
					// decides between the branches below.
					var publishedCounts = GetCompletedLocationsByOfflineCycleCountId(offlineCycleCountId);

					if (currentCycleCount.MadeOffline && publishedCounts.Count == 0)
					{
						//if cc was made offline and this is the last location, cancelling should delete whole offlinecyclecount
						BaseConn.Query<OfflineCycleCount>("delete from offlinecyclecount where " + ccWhere + " and CompanyId = " + App.Settings.lastcompanyid);
					}
					else if (!currentCycleCount.MadeOffline && publishedCounts.Count == 0)
					{
						//if cc was not made offline and this is the last claimed location, cancelling lowers the location count
						BaseConn.Query<OfflineCycleCount>("update offlinecyclecount set LocationCount = " + (currentCycleCount.LocationCount - 1) + " where " + ccWhere + " and CompanyId = " + App.Settings.lastcompanyid);
					}
					else if (!currentCycleCount.MadeOffline && publishedCounts.Count > 0)
					{
						//if cc was not made offline and has completed locations, mark it completed
						BaseConn.Query<OfflineCycleCount>("update offlinecyclecount set Completed = true, LocationCount = " + (currentCycleCount.LocationCount - 1) + " where " + ccWhere + " and CompanyId = " + App.Settings.lastcompanyid);

					}
					//do nothing on IsCCMadeOffline == true and completedLocations > 0
					BaseConn.Query<OfflineItemMaster>("delete from offlineitemmaster where " + imWhere + " and CompanyId = " + App.Settings.lastcompanyid);
				}
			}
		}

		/// <summary>
		/// Deletes an offline stock adjustment and its inventory lines; ids of zero or below are
		/// ignored.
		/// </summary>
		public static void DeleteStockAdjustmentById(int offlineStockAdjustmentId)
		{
			lock (locker)
			{
				if (offlineStockAdjustmentId > 0)
				{
					BaseConn.Query<OfflineStockAdjustment>("delete from offlinestockadjustment where offlinestockadjustmentid = " + offlineStockAdjustmentId + " and CompanyId = " + App.Settings.lastcompanyid);
					BaseConn.Query<OfflineCycleCountItemCount>("delete from offlinecyclecountitemcount where offlinestockadjustmentid = " + offlineStockAdjustmentId + " and CompanyId = " + App.Settings.lastcompanyid);
				}
			}
		}
		/// <summary>
		/// Deletes the item rows of one location. Nonzero offline ids take precedence over server
		/// ids: with cclid 20, ccid 5, offCcId 0 and offCcLocation 8, rows with
		/// OfflineCycleCountLocationId = 8 and CycleCountId = 5 are deleted.
		/// </summary>
		public static void DeleteOfflineItemsForCycleCountLocation(int cclid, int ccid, int offCcId = 0, int offCcLocation = 0)
		{
			var clIdStr = offCcLocation == 0 ? $"CycleCountLocationId = {cclid}" : $"OfflineCycleCountLocationId = {offCcLocation}";
			var ccIdStr = offCcId == 0 ? $"CycleCountId = {ccid}" : $"OfflineCycleCountId = {offCcId}";
			lock (locker)
			{
				BaseConn.Query<OfflineCycleCountItemCount>("delete from offlineitemmaster where " + clIdStr + " and " + ccIdStr + " and CompanyId = " + App.Settings.lastcompanyid);
			}
		}
		/// <summary>
		/// Clears all claimed cycle count data of the current company. Counted rows in
		/// cyclecountlocationcomplete and removed-location markers are kept.
		/// </summary>
		public static void DeleteAllOfflineCycleCounts()
		{
			lock (locker)
			{
				BaseConn.Query<OfflineCycleCount>("delete from offlinecyclecount where CompanyId = ?", App.Settings.lastcompanyid);
				BaseConn.Query<OfflineCycleCountLocation>("delete from offlinecyclecountlocation where CompanyId = ?", App.Settings.lastcompanyid);
				//clear out only items claimed through cc, not through stockadj too
				BaseConn.Query<OfflineCycleCountItemCount>("delete from offlinecyclecountitemcount where CompanyId = ? and OfflineStockAdjustmentId = 0", App.Settings.lastcompanyid);
				// Item master rows are removed for the whole company, with no split between cycle
				// counts.
				BaseConn.Query<OfflineItemMaster>("delete from offlineitemmaster where CompanyId = ?", App.Settings.lastcompanyid);
			}
		}
		#endregion

		#region Utilities
		/// <summary>
		/// True when at least one offlinecyclecount row matches the server id, or the offline id
		/// when the server id is 0. The match is by id alone, with no company filter.
		/// </summary>
		public static bool IsCycleCountSavedOffline(int cycleCountId, int offCcId = 0)
		{
			var matchingCounts = new List<OfflineCycleCount>();
			var whereClause = cycleCountId != 0 ? "CycleCountId = " + cycleCountId : "offlinecyclecountid = " + offCcId;

			lock (locker)
			{
				matchingCounts = BaseConn.Query<OfflineCycleCount>("select * from offlinecyclecount where " + whereClause);
			}
			if (matchingCounts != null && matchingCounts.Count > 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// True when the location is stored for the current company, matched by server location id
		/// when nonzero, otherwise by offline location id.
		/// </summary>
		public static bool IsCycleCountLocationSavedOffline(int cycleCountLocationId, int offCclId = 0)
		{
			var matchingLocations = new List<OfflineCycleCountLocation>();
			var whereClause = cycleCountLocationId != 0 ? "CycleCountLocationId = " + cycleCountLocationId : "offlinecyclecountlocationid = " + offCclId;
			lock (locker)
			{
				matchingLocations = BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation where " + whereClause + " and CompanyId = " + App.Settings.lastcompanyid);
			}
			if (matchingLocations != null && matchingLocations.Count > 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// True only when exactly one location of the cycle count is still not completed; none or
		/// two or more open locations give false.
		/// </summary>
		public static bool LastLocationInCycleCount(int cycleCountId, int offlineCycleCountId = 0)
		{
			var openLocations = new List<OfflineCycleCountLocation>();
			var whereClause = cycleCountId != 0 ? "CycleCountId = " + cycleCountId : "OfflineCycleCountId = " + offlineCycleCountId;

			lock (locker)
			{
				openLocations = BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation where " + whereClause + " and CompanyId = " + App.Settings.lastcompanyid + " and Completed = 0");
			}
			if (openLocations != null && openLocations.Count == 1)
			{
				return true;
			}
			return false;
		}
		//Check if OfflineCycleCount is saved and contains locations (not just empty CC)
		public static bool AreCycleCountLocationsSavedOffline(int cycleCountId, int offlineCycleCountId = 0)
		{
			// Used by DeleteClaimedCycleCountLocationOfflineById right after a location delete:
			// false there means the removed location was the last one of its cycle count.
			var locations = new List<OfflineCycleCountLocation>();
			var whereClause = cycleCountId != 0 ? "CycleCountId = " + cycleCountId : "OfflineCycleCountId = " + offlineCycleCountId;

			lock (locker)
			{
				locations = BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation where " + whereClause + " and CompanyId = " + App.Settings.lastcompanyid);
			}
			if (locations != null && locations.Count > 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the cycle counts stored for the current company and the user's warehouse as REST
		/// objects, optionally limited to those created offline.
		/// </summary>
		public static List<Core.Rest.CycleCount> GetOfflineCycleCounts(bool getNewOfflineCycleCounts = false)
		{
			var offlineCycleCounts = new List<OfflineCycleCount>();
			var restCycleCounts = new List<Core.Rest.CycleCount>();
			// The default filter accepts MadeOffline 0 or 1, so rows holding any other value in
			// that column are not returned either way.
			var whereMadeOffline = getNewOfflineCycleCounts ? "and MadeOffline = 1" : "and (MadeOffline = 0 or MadeOffline = 1)";

			lock (locker)
			{
				try
				{
					// A failed query is swallowed, leaving the empty list, so the method returns
					// no cycle counts instead of throwing.
					offlineCycleCounts = BaseConn.Query<OfflineCycleCount>("select * from offlinecyclecount where CompanyId = " + App.Settings.lastcompanyid + " and WarehouseId = " + App.LoggedInUser.whid + " " + whereMadeOffline);
				}
				catch (Exception)
				{
				}

			}
			if (offlineCycleCounts != null)
			{
				foreach (var occ in offlineCycleCounts)
				{
					var restOCC = ConvertOfflineToCycleCount(occ);
					restCycleCounts.Add(restOCC);
				}
			}
			return restCycleCounts;
		}
		/// <summary>
		/// Maps offlinecyclecount rows straight onto row view models by column name, for the
		/// current company and warehouse; errors give an empty list.
		/// </summary>
		public static List<CycleCountRowVm> GetOfflineCycleCountsMVVM()
		{
			lock (locker)
			{
				try
				{
					return BaseConn.Query<CycleCountRowVm>("select * from offlinecyclecount where CompanyId = " + App.Settings.lastcompanyid + " and WarehouseId = " + App.LoggedInUser.whid);
				}
				catch (Exception)
				{
					return new List<CycleCountRowVm>();
				}
			}
		}

		/// <summary>
		/// Same query as GetCompletedButNotApprovedLocations without the approval filter, so
		/// locations of approved completed cycle counts are included too.
		/// </summary>
		public static List<int> GetCompletedLocations()
		{
			lock (locker)
			{
				try
				{
					const string sql = @"SELECT DISTINCT cclc.locationid
						FROM offlinecyclecount occ
						JOIN cyclecountlocationcomplete cclc
						  ON (
							   CASE
								 WHEN occ.cyclecountid > 0 THEN occ.cyclecountid
								 ELSE occ.offlinecyclecountid
							   END
							   =
							   CASE
								 WHEN occ.cyclecountid > 0 THEN cclc.cyclecountid
								 ELSE cclc.offlinecyclecountid
							   END
							 )
						WHERE occ.CompanyId   = ?
						  AND occ.WarehouseId = ?
						  AND occ.Completed   = 1
						  AND cclc.locationid IS NOT NULL
						  AND cclc.locationid > 0
						ORDER BY cclc.locationid
					";

					var results = BaseConn.Query<CycleCountCompletedLocationResult>(
						sql,
						App.Settings.lastcompanyid,
						App.LoggedInUser.whid
					);

					return results
						.Select(r => r.locationid)
						.ToList();
				}
				catch (Exception)
				{
					return new List<int>();
				}
			}
		}

		/// <summary>
		/// Returns, per item, the stock already accounted for by completed cycle counts of the
		/// current company and the user's warehouse.
		/// </summary>
		public static List<InvItem> GetAccountedStockForCompletedCycleCounts()
		{
			List<InvItem> accountedItems = null;
			// The inner query sums found minus damaged per item and cycle count, using the server
			// id or, when that is 0, the offline id as group key; it reads every row regardless of
			// draft flag or user. Example: item 9 found 10 and damaged 2 in one count and found 5
			// in another gives 8 + 5 = 13.
			var query = @"select
				  ss.imasterid,
				  sum(ss.stock) as stockquantity
				from offlinecyclecount occ
				join (
				  select
					COALESCE(NULLIF(cclc.cyclecountid,0), cclc.offlinecyclecountid) AS group_id,
					cclc.imasterid,
					coalesce(sum(cclc.found),0) - coalesce(sum(cclc.damaged),0) as stock
				  from cyclecountlocationcomplete cclc
				  where cclc.imasterid is not null
				  group by group_id, cclc.imasterid
				) ss
				  ON COALESCE(NULLIF(occ.cyclecountid,0), occ.offlinecyclecountid) = ss.group_id
				where occ.CompanyId = ? and occ.WarehouseId = ? and occ.Completed = 1
				group by ss.imasterid";

			lock (locker)
			{
				try
				{
					accountedItems = BaseConn.Query<InvItem>(query, App.Settings.lastcompanyid, App.LoggedInUser.whid);
				}
				catch (Exception)
				{
				}
			}
			// A failed query leaves accountedItems null, which becomes an empty list here.
			return accountedItems ?? new List<InvItem>();
		}


		/// <summary>
		/// Returns the current company's cycle count by server id, or by offline id when the server
		/// id is 0, or null when none matches.
		/// </summary>
		public static OfflineCycleCount GetOfflineCycleCount(int cycleCountId, int offlineCycleCountId = 0)
		{
			var whereClause = cycleCountId != 0 ? "CycleCountId = " + cycleCountId : "offlinecyclecountid = " + offlineCycleCountId;
			lock (locker)
			{
				return BaseConn.Query<OfflineCycleCount>("select * from offlinecyclecount where " + whereClause + " and CompanyId = " + App.Settings.lastcompanyid).FirstOrDefault();
			}
		}

		/// <summary>
		/// Writes all columns of the row back by its primary key, so cc must be a row read from the
		/// table or carry its offlinecyclecountid.
		/// </summary>
		public static void UpdateOfflineCycleCount(OfflineCycleCount cc)
		{
			lock (locker)
			{
				BaseConn.Update(cc);
			}
		}

		/// <summary>
		/// Sets the notify address by offline id only, so a cycle count must have a local row
		/// before this is called.
		/// </summary>
		public static void UpdateNotifyEmail(string email, int offlineCycleCountId)
		{
			lock (locker)
			{
				BaseConn.Query<OfflineCycleCount>("update offlinecyclecount set NotifyEmail = ? where offlinecyclecountid = ? and CompanyId = ?", email, offlineCycleCountId, App.Settings.lastcompanyid);
			}
		}
		/// <summary>
		/// Returns stored locations as REST objects with their item lists. onlyCompleted forces
		/// includeCompleted, giving three filters: open only (default), open and completed, or
		/// completed only.
		/// </summary>
		public static List<CycleCountLocation> GetOfflineCycleCountLocations(int cycleCountId = 0, int offlineCycleCountId = 0, bool includeCompleted = false, bool onlyCompleted = false)
		{
			if (onlyCompleted)
			{
				includeCompleted = true;
			}
			var offlineLocations = new List<OfflineCycleCountLocation>();
			var restLocations = new List<CycleCountLocation>();
			var completedFilter = onlyCompleted ? "Completed = " + 1 + "" : "(Completed = " + 1 + " or Completed = " + 0 + ")";
			var statusFilter = includeCompleted ? completedFilter : "Completed = " + 0;
			lock (locker)
			{
				//GROUP BY CycleCountLocationId because of errors displaying dupes when finishing locations continuously
				if (cycleCountId > 0)
				{
					// The group by collapses duplicate rows of one location id to a single row,
					// with SQLite choosing which row's other columns are returned.
					offlineLocations = BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation where CycleCountId = " + cycleCountId + " and CompanyId = " + App.Settings.lastcompanyid + " and " + statusFilter + " group by CycleCountLocationId order by CycleCountLocationId");
				}
				else if (cycleCountId == 0 && offlineCycleCountId > 0)
				{
					offlineLocations = BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation where OfflineCycleCountId = " + offlineCycleCountId + " and CompanyId = " + App.Settings.lastcompanyid + " and " + statusFilter + " group by offlinecyclecountlocationid order by offlinecyclecountlocationid");
				}
				else
				{
					// With neither id above zero, locations of every cycle count in the current
					// company are returned.
					offlineLocations = BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation where " + statusFilter + " and CompanyId = " + App.Settings.lastcompanyid + " group by offlinecyclecountlocationid order by offlinecyclecountlocationid");
				}
			}
			if (offlineLocations != null)
			{
				foreach (var occl in offlineLocations)
				{
					// Each conversion runs one more query to load that location's item rows.
					var restOCCL = ConvertOfflineToCycleCountLocation(occl);
					restLocations.Add(restOCCL);
				}
			}
			return restLocations;
		}
		/// <summary>
		/// Uses the same filters and id choice as GetOfflineCycleCountLocations, but builds row
		/// view models without loading item lists.
		/// </summary>
		public static List<CycleCountLocationRowVm> GetCycleCountLocationsMVVM(int cycleCountId = 0, int offlineCycleCountId = 0, bool includeCompleted = false, bool onlyCompleted = false)
		{
			if (onlyCompleted)
			{
				includeCompleted = true;
			}

			var offlineLocations = new List<OfflineCycleCountLocation>();
			var completedFilter = onlyCompleted ? "Completed = " + 1 + "" : "(Completed = " + 1 + " or Completed = " + 0 + ")";
			var statusFilter = includeCompleted ? completedFilter : "Completed = " + 0;

			lock (locker)
			{
				//GROUP BY CycleCountLocationId because of errors displaying dupes when finishing locations continuously
				if (cycleCountId > 0)
				{
					offlineLocations = BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation where CycleCountId = " + cycleCountId + " and CompanyId = " + App.Settings.lastcompanyid + " and " + statusFilter + " group by CycleCountLocationId order by CycleCountLocationId");
				}
				else if (cycleCountId == 0 && offlineCycleCountId > 0)
				{
					offlineLocations = BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation where OfflineCycleCountId = " + offlineCycleCountId + " and CompanyId = " + App.Settings.lastcompanyid + " and " + statusFilter + " group by offlinecyclecountlocationid order by offlinecyclecountlocationid");
				}
				else
				{
					offlineLocations = BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation where " + statusFilter + " and CompanyId = " + App.Settings.lastcompanyid + " group by offlinecyclecountlocationid order by offlinecyclecountlocationid");
				}
			}
			return offlineLocations.Select(offlineLoc => new CycleCountLocationRowVm(offlineLoc)).ToList();
		}


		/// <summary>
		/// Returns one stored location, matched by server location id or offline location id, and
		/// by server cycle count id or offline cycle count id. First() throws when nothing matches.
		/// </summary>
		public static OfflineCycleCountLocation GetOfflineCycleCountLocation(int cycleCountLocationId, int ccid, int offCclocationId = 0, int offCcId = 0)
		{
			var offlineCCL = new OfflineCycleCountLocation();

			var whereClause = cycleCountLocationId != 0 ? "CycleCountLocationId = " + cycleCountLocationId : "offlinecyclecountlocationid = " + offCclocationId;
			var whereClause2 = ccid != 0 ? "CycleCountId = " + ccid : "OfflineCycleCountId = " + offCcId;

			lock (locker)
			{
				offlineCCL = BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation where " + whereClause + " and " + whereClause2 + " and CompanyId = " + App.Settings.lastcompanyid).First();
			}
			return offlineCCL;
		}

		/// <summary>
		/// Writes the location row back, and when items is non-null replaces its item rows with the
		/// given list.
		/// </summary>
		public static void UpdateOfflineCycleCountLocation(OfflineCycleCountLocation ccl, List<Core.Rest.ItemMaster> items)
		{
			lock (locker)
			{
				BaseConn.Update(ccl);

				if (items != null)
				{
					//only update items when posting. When opening to view, keep original values from positing
					DeleteOfflineItemsForCycleCountLocation(ccl.CycleCountLocationId, ccl.CycleCountId, ccl.OfflineCycleCountId, ccl.offlinecyclecountlocationid);

					foreach (Core.Rest.ItemMaster item in items)
					{
						// The new item rows carry both offline ids of the location.
						var offlineItemMaster = ConvertItemMasterToOffline(item, ccl.CycleCountId, ccl.CycleCountLocationId, ccl.offlinecyclecountlocationid, ccl.OfflineCycleCountId);
						BaseConn.Insert(offlineItemMaster);
					}
				}
			}
		}
		/// <summary>
		/// Returns the item rows of one location, matched by server location id when above zero,
		/// otherwise by offline location id, for the current company.
		/// </summary>
		public static List<OfflineItemMaster> GetOfflineItemMastersByLocationId(int cycleCountLocationId, int offlineCycleCountLocationId = 0)
		{
			var offlineItemMasters = new List<OfflineItemMaster>();
			var whereClause = cycleCountLocationId > 0 ? "CycleCountLocationId = " + cycleCountLocationId : "OfflineCycleCountLocationId = " + offlineCycleCountLocationId;

			lock (locker)
			{
				offlineItemMasters = BaseConn.Query<OfflineItemMaster>("select * from offlineitemmaster where " + whereClause + " and CompanyId = " + App.Settings.lastcompanyid);
			}
			return offlineItemMasters;
		}
		#endregion

		#region Data Conversions

		/// <summary>
		/// Stores many cycle counts and their locations in one transaction, so a failure leaves
		/// none of them written. offlineParents[i] must be the converted form of
		/// sourceCycleCounts[i].
		/// </summary>
		public static void SaveCycleCountsAndLocationsOffline(
		List<OfflineCycleCount> offlineParents,
		List<Core.Rest.CycleCount> sourceCycleCounts,      // same order as offlineParents
		List<OfflineCycleCountLocation> offlineLocationsToInsert)
		{
			lock (locker)
			{
				BaseConn.RunInTransaction(() =>
				{
					// 1) Parents
					BaseConn.InsertAll(offlineParents, recursive: true);

					// 2) Map PK -> FK on locations (fast by index)
					for (int i = 0; i < sourceCycleCounts.Count; i++)
					{
						// InsertAll sets the generated primary key on each inserted object, so the
						// parent's new id can be read back here by index.
						int newParentId = offlineParents[i].offlinecyclecountid;

						foreach (var loc in sourceCycleCounts[i].CycleCountLocations)
						{
							// The new parent id is written onto the source location so the
							// conversion copies it, linking each location row to its parent; the
							// source objects are changed by this.
							loc.OfflineCycleCountId = newParentId;
							// Converting also writes the location's item rows and appends
							// default-location items to its Items list; anything already in
							// offlineLocationsToInsert is inserted as well.
							offlineLocationsToInsert.Add(ConvertCycleCountLocationToOffline(loc));
						}
					}

					// 3) Locations in chunks 
					for (int i = 0; i < offlineLocationsToInsert.Count; i += 100)
					{
						// Inserts in slices of at most 100 rows: 250 locations go in as 100, 100
						// and 50.
						var chunk = offlineLocationsToInsert.GetRange(i, Math.Min(100, offlineLocationsToInsert.Count - i));
						BaseConn.InsertAll(chunk, recursive: true);
					}
				});
			}
		}
		/// <summary>
		/// Copies a REST cycle count onto a new row, or onto the given one. Passing an existing row
		/// keeps its offlinecyclecountid, so an Update afterwards targets that row.
		/// </summary>
		public static OfflineCycleCount ConvertCycleCountToOffline(Core.Rest.CycleCount cycleCount, OfflineCycleCount offlineCycleCount = null)
		{
			if (offlineCycleCount == null)
			{
				offlineCycleCount = new OfflineCycleCount();
			}
			offlineCycleCount.CycleCountId = cycleCount.CycleCountId;
			// Company and Warehouse must be non-null; the user fields below instead fall back to 0
			// and an empty name when their object is null.
			offlineCycleCount.CompanyId = cycleCount.Company.CompanyId;
			offlineCycleCount.WarehouseId = cycleCount.Warehouse.WarehouseId;
			offlineCycleCount.WarehouseName = cycleCount.Warehouse.WarehouseName;
			offlineCycleCount.UserId = cycleCount.User != null ? cycleCount.User.UserId : 0;
			offlineCycleCount.UserName = cycleCount.User != null ? cycleCount.User.UserName : string.Empty;
			offlineCycleCount.CounterUserId = cycleCount.Counter != null ? cycleCount.Counter.UserId : 0;
			offlineCycleCount.CounterUserName = cycleCount.Counter != null ? cycleCount.Counter.UserName : string.Empty;
			offlineCycleCount.Claimed = cycleCount.Claimed;
			offlineCycleCount.ClaimerUserId = cycleCount.Claimer != null ? cycleCount.Claimer.UserId : 0;
			offlineCycleCount.ClaimerUserName = cycleCount.Claimer != null ? cycleCount.Claimer.UserName : string.Empty;
			offlineCycleCount.DateStarted = cycleCount.DateStarted;
			offlineCycleCount.InProgress = cycleCount.InProgress;
			offlineCycleCount.Completed = cycleCount.Completed;
			offlineCycleCount.CompletedByUserId = cycleCount.CompletedBy != null ? cycleCount.CompletedBy.UserId : 0;
			offlineCycleCount.CompletedByUserName = cycleCount.CompletedBy != null ? cycleCount.CompletedBy.UserName : string.Empty;
			offlineCycleCount.CompletedDate = cycleCount.CompletedDate;
			offlineCycleCount.Approved = cycleCount.Approved;
			offlineCycleCount.ApprovedByUserId = cycleCount.ApprovedBy != null ? cycleCount.ApprovedBy.UserId : 0;
			offlineCycleCount.ApprovedByUserName = cycleCount.ApprovedBy != null ? cycleCount.ApprovedBy.UserName : string.Empty;
			offlineCycleCount.ApprovedDate = cycleCount.ApprovedDate;
			offlineCycleCount.Accuracy = cycleCount.Accuracy;
			offlineCycleCount.LocationCount = cycleCount.LocationCount;
			offlineCycleCount.CompletedLocationCount = cycleCount.CompletedLocationCount;
			offlineCycleCount.ColorIndex = cycleCount.ColorIndex;

			// MadeOffline is stored with the row; GetOfflineCycleCounts filters on it and location
			// deletion chooses between deleting and decreasing LocationCount by it.
			offlineCycleCount.MadeOffline = cycleCount.MadeOffline;

			return offlineCycleCount;
		}
		/// <summary>
		/// Builds a REST cycle count from a stored row, including its local offlinecyclecountid.
		/// </summary>
		public static Core.Rest.CycleCount ConvertOfflineToCycleCount(OfflineCycleCount offlineCycleCount)
		{
			Core.Rest.CycleCount restCC = new Core.Rest.CycleCount();

			var company = new Core.Rest.CompanyMini();
			company.CompanyId = offlineCycleCount.CompanyId;
			var warehouse = new Core.Rest.WarehouseMini();
			warehouse.WarehouseId = offlineCycleCount.WarehouseId;
			warehouse.WarehouseName = offlineCycleCount.WarehouseName;
			// A user object is always created, even when the stored id is 0, so a null user saved
			// by ConvertCycleCountToOffline comes back as a user with id 0 and an empty name.
			var user = new Core.Rest.UserMini();
			user.UserId = offlineCycleCount.UserId;
			user.UserName = offlineCycleCount.UserName;
			var counter = new Core.Rest.UserMini();
			counter.UserId = offlineCycleCount.CounterUserId;
			counter.UserName = offlineCycleCount.CounterUserName;
			var claimer = new Core.Rest.UserMini();
			claimer.UserId = offlineCycleCount.ClaimerUserId;
			claimer.UserName = offlineCycleCount.ClaimerUserName;
			var completedBy = new Core.Rest.UserMini();
			completedBy.UserId = offlineCycleCount.CompletedByUserId;
			completedBy.UserName = offlineCycleCount.CompletedByUserName;
			var approvedBy = new Core.Rest.UserMini();
			approvedBy.UserId = offlineCycleCount.ApprovedByUserId;
			approvedBy.UserName = offlineCycleCount.ApprovedByUserName;

			restCC.CycleCountId = offlineCycleCount.CycleCountId;
			restCC.Company = company;
			restCC.Warehouse = warehouse;
			restCC.User = user;
			restCC.Counter = counter;
			restCC.Claimed = offlineCycleCount.Claimed;
			restCC.Claimer = claimer;
			restCC.DateStarted = offlineCycleCount.DateStarted;
			restCC.InProgress = offlineCycleCount.InProgress;
			restCC.Completed = offlineCycleCount.Completed;
			restCC.CompletedBy = completedBy;
			restCC.CompletedDate = offlineCycleCount.CompletedDate;
			restCC.Approved = offlineCycleCount.Approved;
			restCC.ApprovedBy = approvedBy;
			restCC.ApprovedDate = offlineCycleCount.ApprovedDate;
			restCC.Accuracy = offlineCycleCount.Accuracy;
			restCC.LocationCount = offlineCycleCount.LocationCount;
			restCC.CompletedLocationCount = offlineCycleCount.CompletedLocationCount;
			restCC.ColorIndex = offlineCycleCount.ColorIndex;
			restCC.MadeOffline = offlineCycleCount.MadeOffline;
			restCC.OfflineCycleCountId = offlineCycleCount.offlinecyclecountid;

			return restCC;
		}

		/// <summary>
		/// Copies a REST location onto a location row and, as side effects, writes the location's
		/// item rows to the database and appends default-location items to
		/// cycleCountLocation.Items. CompanyId comes from the current settings, not from the
		/// location.
		/// </summary>
		public static OfflineCycleCountLocation ConvertCycleCountLocationToOffline(CycleCountLocation cycleCountLocation, OfflineCycleCountLocation offlineCycleCountLocation = null)
		{
			if (offlineCycleCountLocation == null)
			{
				offlineCycleCountLocation = new OfflineCycleCountLocation();
			}
			offlineCycleCountLocation.CycleCountLocationId = cycleCountLocation.CycleCountLocationId;
			offlineCycleCountLocation.CycleCountId = cycleCountLocation.CycleCountId;
			offlineCycleCountLocation.Completed = cycleCountLocation.Completed;
			offlineCycleCountLocation.LocationId = cycleCountLocation.Location.Id;
			offlineCycleCountLocation.LocationName = cycleCountLocation.Location.Name;
			offlineCycleCountLocation.OfflineCycleCountId = cycleCountLocation.OfflineCycleCountId;
			offlineCycleCountLocation.CompanyId = App.Settings.lastcompanyid;

			// Item rows are written with this object's offlinecyclecountlocationid, which is 0 for
			// a new object that has not been inserted yet.
			SaveCycleCountItemsOffline(cycleCountLocation.Items,
				cycleCountLocation.CycleCountId, cycleCountLocation.CycleCountLocationId,
				offlineCycleCountLocation.offlinecyclecountlocationid, offlineCycleCountLocation.OfflineCycleCountId);

			//default items given count of 0, then card below will be updated with actual counts
			var defaultLocItems = ItemMasterWarehouseDataAccess.GetItemMastersFromDefaultLocation(offlineCycleCountLocation.LocationId);
			// Default items whose IMasterId is already in the list are dropped, so each item
			// appears once.
			if (cycleCountLocation.Items != null)
			{
				//if there are items in default location that are not in the count, need to remove them from this location
				defaultLocItems.RemoveAll(x => cycleCountLocation.Items.Exists(y => y.IMasterId == x.imasterid));
			}

			var restDefaultLocItems = new List<Core.Rest.ItemMaster>();

			foreach (var item in defaultLocItems)
			{
				restDefaultLocItems.Add(ConvertBetaItemMasterToRestItemMaster(item));
			}

			// ItemMasterIds lists the ids of the merged list joined by commas, for example
			// "12,15,40"; it stays empty when Items is null, and then the default items are not
			// stored either.
			var itmIDs = "";
			if (cycleCountLocation.Items != null)
			{
				cycleCountLocation.Items.AddRange(restDefaultLocItems);
				foreach (var item in cycleCountLocation.Items)
				{
					itmIDs += item.IMasterId + ",";
				}
				// The items were saved before the default items were appended, so the default
				// items appear in ItemMasterIds but not as item rows written here.
				itmIDs = itmIDs.TrimEnd(',');
			}
			offlineCycleCountLocation.ItemMasterIds = itmIDs;

			offlineCycleCountLocation.ColorIndex = cycleCountLocation.ColorIndex;
			return offlineCycleCountLocation;
		}
		/// <summary>
		/// Converts the items and inserts them in slices of 100 inside one transaction. It takes no
		/// lock itself, so it runs under the caller's lock only where the caller holds one.
		/// </summary>
		public static void SaveCycleCountItemsOffline(
		List<Core.Rest.ItemMaster> items,
		int cycleCountId,
		int cycleCountLocationId,
		int offlineCycleCountLocationId = 0,
		int offlineCycleCountId = 0)
		{
			// A null list writes nothing; an empty list runs an empty transaction.
			if (items == null)
			{
				return;
			}

			// Map all JSON items → OfflineItemMaster list (FAST)
			var itemList = items.Select(item => ConvertItemMasterToOffline(item, cycleCountId, cycleCountLocationId, offlineCycleCountLocationId, offlineCycleCountId)).ToList();

			BaseConn.RunInTransaction(() =>
			{
				for (int i = 0; i < itemList.Count; i += 100)
				{
					var chunk = itemList.GetRange(i, Math.Min(100, itemList.Count - i));
					BaseConn.InsertAll(chunk, recursive: true);
				}
			});
		}





		/// <summary>
		/// Builds a REST location from a stored row and loads its item rows, by server location id
		/// when above zero, otherwise by offline location id.
		/// </summary>
		public static Core.Rest.CycleCountLocation ConvertOfflineToCycleCountLocation(OfflineCycleCountLocation offlineCycleCountLocation)
		{
			Core.Rest.CycleCountLocation restCCL = new Core.Rest.CycleCountLocation();
			var location = new Core.Rest.LocationMini();
			location.Id = offlineCycleCountLocation.LocationId;
			location.Name = offlineCycleCountLocation.LocationName;
			restCCL.CycleCountLocationId = offlineCycleCountLocation.CycleCountLocationId;
			restCCL.CycleCountId = offlineCycleCountLocation.CycleCountId;
			restCCL.Completed = offlineCycleCountLocation.Completed;
			restCCL.Location = location;
			restCCL.OfflineCycleCountId = offlineCycleCountLocation.OfflineCycleCountId;
			restCCL.OfflineCycleCountLocationId = offlineCycleCountLocation.offlinecyclecountlocationid;

			var offlineItems = GetOfflineItemMastersByLocationId(offlineCycleCountLocation.CycleCountLocationId, offlineCycleCountLocation.offlinecyclecountlocationid);
			var restItemMasters = new List<Core.Rest.ItemMaster>();
			if (offlineItems != null)
			{
				foreach (var item in offlineItems)
				{
					restItemMasters.Add(ConvertOfflineToItemMaster(item));
				}
			}

			restCCL.Items = restItemMasters;
			restCCL.ColorIndex = offlineCycleCountLocation.ColorIndex;
			return restCCL;
		}
		/// <summary>
		/// Converts ItemMaster (Data version).
		/// </summary>
		/// <param name="dataItemMaster"></param>
		public static Core.Rest.ItemMaster ConvertDataToRestItemMaster(Core.Data.ItemMaster dataItemMaster)
		{
			// Only id, SKU, description and UOM are copied; lot, expiry, serial and expected keep
			// their defaults.
			return new Core.Rest.ItemMaster
			{
				IMasterId = dataItemMaster.imasterid,
				SKU = dataItemMaster.imastersku,
				Description = dataItemMaster.imasterdesc,
				UOM = dataItemMaster.imasteruom,
			};
		}
		/// <summary>
		/// Builds an item row tied to both the server and offline ids of its location and cycle
		/// count, with CompanyId taken from the current settings.
		/// </summary>
		public static OfflineItemMaster ConvertItemMasterToOffline(Core.Rest.ItemMaster itemMaster, int cycleCountId, int cycleCountLocationId,
			int offlineCycleCountLocationId = 0, int offlineCycleCountId = 0)
		{
			return new OfflineItemMaster
			{
				IMasterId = itemMaster.IMasterId,
				CycleCountId = cycleCountId,
				CycleCountLocationId = cycleCountLocationId,
				SKU = itemMaster.SKU,
				Description = itemMaster.Description,
				UOM = itemMaster.UOM,
				LotNumber = itemMaster.LotNumber,
				ExpirationDate = itemMaster.ExpirationDate,
				Serial = itemMaster.Serial,
				Expected = itemMaster.Expected,
				CompanyId = App.Settings.lastcompanyid,
				OfflineCycleCountLocationId = offlineCycleCountLocationId,
				OfflineCycleCountId = offlineCycleCountId
			};
		}
		/// <summary>
		/// Maps an item row back to a REST item master; the row's cycle count and location ids are
		/// not carried over.
		/// </summary>
		public static Core.Rest.ItemMaster ConvertOfflineToItemMaster(OfflineItemMaster offlineItemMaster)
		{
			return new Core.Rest.ItemMaster
			{
				IMasterId = offlineItemMaster.IMasterId,
				SKU = offlineItemMaster.SKU,
				Description = offlineItemMaster.Description,
				UOM = offlineItemMaster.UOM,
				LotNumber = offlineItemMaster.LotNumber,
				ExpirationDate = offlineItemMaster.ExpirationDate,
				Serial = offlineItemMaster.Serial,
				Expected = offlineItemMaster.Expected
			};
		}
		/// <summary>
		/// Turns a default-location item into a REST item with an expected quantity of 0 and empty
		/// lot and serial. Perishable items (perishable = 1) get DateTime.MinValue as expiry,
		/// others get null.
		/// </summary>
		public static Core.Rest.ItemMaster ConvertBetaItemMasterToRestItemMaster(ItemMaster betaItemMaster)
		{
			return new Core.Rest.ItemMaster
			{
				IMasterId = betaItemMaster.imasterid,
				SKU = betaItemMaster.imastersku,
				Description = betaItemMaster.imasterdesc,
				UOM = betaItemMaster.imasteruom,
				LotNumber = "",
				ExpirationDate = betaItemMaster.perishable != 1 ? null : DateTime.MinValue,
				Serial = "",
				Expected = 0
			};
		}
		#endregion
		#region Helpers

		/// <summary>
		/// Returns the set of server location ids with final counts in one cycle count for this
		/// user and company; several count rows of one location add its id once.
		/// </summary>
		public static HashSet<int> GetCycleCountLocationsById(int cycleCountId)
		{
			lock (locker)
			{
				var clids = BaseConn.Query<CycleCountLocationCount>("select cyclecountlocationid from cyclecountlocationcomplete where cyclecountid = ? and userid = ? and companyid = ? and draft = 0", cycleCountId, App.LoggedInUser.userid, App.Settings.lastcompanyid);
				HashSet<int> clidsSet = new HashSet<int>();

				foreach (var clid in clids)
				{
					clidsSet.Add(clid.cyclecountlocationid);
				}

				return clidsSet;
			}
		}

		/// <summary>
		/// Picks the draft lookup by server ids when CycleCountId is above zero, otherwise by
		/// offline ids, matching the rule in deleteDraftCountsForCycleCountLocation.
		/// </summary>
		public static List<CycleCountLocationCount> GetCycleCountLocationsDraftCounts(CycleCountLocation cycleCountLocation)
		{
			if (cycleCountLocation.CycleCountId > 0)
			{
				return GetCycleCountLocationsDraftCountsByOnlineId(cycleCountLocation);
			}
			else
			{
				return GetCycleCountLocationsDraftCountsByOfflineId(cycleCountLocation);
			}
		}

		/// <summary>
		/// Returns draft rows of one location by its offline ids for the current company, without a
		/// user filter.
		/// </summary>
		public static List<CycleCountLocationCount> GetCycleCountLocationsDraftCountsByOfflineId(CycleCountLocation cycleCountLocation)
		{
			lock (locker)
			{
				return BaseConn.Query<CycleCountLocationCount>("select * from cyclecountlocationcomplete where offlinecyclecountid = ? and offlinecyclecountlocationid = ? and companyid = ? and draft = 1", cycleCountLocation.OfflineCycleCountId, cycleCountLocation.OfflineCycleCountLocationId, App.Settings.lastcompanyid);
			}
		}

		/// <summary>
		/// Same query as the overload above, taking the two offline ids directly instead of a
		/// location object.
		/// </summary>
		public static List<CycleCountLocationCount> GetCycleCountLocationsDraftCountsByOfflineId(int offlineCycleCountId, int offlineCycleCountLocationId)
		{
			lock (locker)
			{
				return BaseConn.Query<CycleCountLocationCount>("select * from cyclecountlocationcomplete where offlinecyclecountid = ? and offlinecyclecountlocationid = ? and companyid = ? and draft = 1", offlineCycleCountId, offlineCycleCountLocationId, App.Settings.lastcompanyid);
			}
		}

		/// <summary>
		/// Requires all four ids to match, so it finds only drafts saved with the same server and
		/// offline ids as the given location.
		/// </summary>
		public static List<CycleCountLocationCount> GetCycleCountLocationsDraftCountsTest(CycleCountLocation cycleCountLocation)
		{
			lock (locker)
			{
				return BaseConn.Query<CycleCountLocationCount>("select * from cyclecountlocationcomplete where offlinecyclecountid = ? and offlinecyclecountlocationid = ? and cyclecountid = ? and cyclecountlocationid = ? and companyid = ? and draft = 1", cycleCountLocation.OfflineCycleCountId, cycleCountLocation.OfflineCycleCountLocationId, cycleCountLocation.CycleCountId, cycleCountLocation.CycleCountLocationId, App.Settings.lastcompanyid);
			}
		}

		/// <summary>
		/// Returns draft rows of one location by its server ids for the current company.
		/// </summary>
		public static List<CycleCountLocationCount> GetCycleCountLocationsDraftCountsByOnlineId(CycleCountLocation cycleCountLocation)
		{
			lock (locker)
			{
				return BaseConn.Query<CycleCountLocationCount>("select * from cyclecountlocationcomplete where cyclecountid = ? and cyclecountlocationid = ? and companyid = ? and draft = 1", cycleCountLocation.CycleCountId, cycleCountLocation.CycleCountLocationId, App.Settings.lastcompanyid);
			}
		}

		/// <summary>
		/// Deletes both draft and final counts of one location for this user and company. Each id
		/// pair falls back to its offline id when the server id is 0.
		/// </summary>
		public static void RemoveCycleCountLocationCountsByIds(int cycleCountId, int cycleCountLocationId, int offlineCycleCountId = 0, int offlineCycleCountLocationId = 0)
		{
			var cycleCountWhere = cycleCountId != 0 ? "cyclecountid = " + cycleCountId : "offlinecyclecountid = " + offlineCycleCountId;
			var cycleCountLocationWhere = cycleCountLocationId != 0 ? "cyclecountlocationid = " + cycleCountLocationId : "offlinecyclecountlocationid = " + offlineCycleCountLocationId;

			lock (locker)
			{
				BaseConn.Execute("delete from cyclecountlocationcomplete where " + cycleCountWhere + " and " + cycleCountLocationWhere + " and userid = " + App.LoggedInUser.userid + " and companyid = " + App.Settings.lastcompanyid);
			}
		}

		/// <summary>
		/// Records that a location was removed while offline, keeping both server and offline ids,
		/// so the removal can be read back later.
		/// </summary>
		public static void AddRemoveCycleCountLocation(int cycleCountId, int cycleCountLocationId, int offlineCycleCountId, int offlineLocationId)
		{
			lock (locker)
			{
				BaseConn.Insert(new OfflineRemovedCycleCountLocation()
				{
					cycleCountId = cycleCountId,
					cycleCountLocationId = cycleCountLocationId,
					offlineCycleCountId = offlineCycleCountId,
					offlineCycleCountLocationId = offlineLocationId,
					companyId = App.Settings.lastcompanyid
				});
			}
		}
		/// <summary>
		/// Returns the removal records of the current company; DeleteRemovedCycleCountLocations
		/// clears them, so they should be read first.
		/// </summary>
		public static List<OfflineRemovedCycleCountLocation> GetRemoveCycleCountLocations()
		{
			List<OfflineRemovedCycleCountLocation> removedCCL = new List<OfflineRemovedCycleCountLocation>();
			lock (locker)
			{
				removedCCL = BaseConn.Query<OfflineRemovedCycleCountLocation>("select * from offlineremovedcyclecountlocation where companyId = " + App.Settings.lastcompanyid);
			}
			return removedCCL;
		}
		/// <summary>
		/// Deletes every removal record of the current company at once, not just those already
		/// read.
		/// </summary>
		public static void DeleteRemovedCycleCountLocations()
		{
			lock (locker)
			{
				BaseConn.Query<OfflineRemovedCycleCountLocation>("delete from offlineremovedcyclecountlocation where companyId = " + App.Settings.lastcompanyid);
			}
		}
		/// <summary>
		/// True when the location belongs to any stored cycle count of the current company and the
		/// user's warehouse that is not approved; completed but unapproved cycle counts count as
		/// active.
		/// </summary>
		public static bool IsLocationInActiveCycleCount(int locationId)
		{
			lock (locker)
			{
				try
				{
					// The CASE picks the join condition per location: server cycle count ids when
					// the location has one above zero, otherwise offline ids.
					const string sql =
						"SELECT COUNT(1)\r\n" +
						"                        FROM offlinecyclecountlocation occl\r\n" +
						"                        INNER JOIN offlinecyclecount occ\r\n" +
						"                            ON (CASE WHEN occl.CycleCountId > 0 \r\n" +
						"                                     THEN occl.CycleCountId     = occ.CycleCountId\r\n" +
						"                                     ELSE occl.OfflineCycleCountId = occ.offlinecyclecountid\r\n" +
						"                                END)\r\n" +
						"                        WHERE occl.LocationId  = ?\r\n" +
						"                          AND occl.CompanyId   = ?\r\n" +
						"                          AND occ.WarehouseId  = ?\r\n" +
						"                          AND (occ.Approved = 0 OR occ.Approved IS NULL)";
					var count = BaseConn.ExecuteScalar<int>(sql, locationId, App.Settings.lastcompanyid, App.LoggedInUser.whid);
					return count > 0;
				}
				catch (Exception)
				{
					// A query error is reported as "not in an active cycle count".
					return false;
				}
			}
		}
		#endregion

		/// <summary>
		/// Row shape for the location id query; sqlite-net fills locationid from the column of the
		/// same name.
		/// </summary>
		private class CycleCountCompletedNotApprovedLocationResult
		{
			public int locationid { get; set; }
		}

		/// <summary>
		/// Same row shape, used by GetCompletedLocations.
		/// </summary>
		private class CycleCountCompletedLocationResult
		{
			public int locationid { get; set; }
		}
	}
}
