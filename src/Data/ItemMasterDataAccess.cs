/*
 * Reads item master rows from the reference database, with every ReferenceConn call made inside a
 * lock on the shared locker. Several lookups check App.LoggedInUser.restrictcategories. When it is
 * set, they join userrestrictcategories on the user id so that only items in that user's
 * categories come back; otherwise they read itemmaster directly. Results are returned as
 * ItemMaster lists, id lists, or ComboBoxListData collections in which SKU, UPC, the five user
 * fields and the description are aliased onto RowText, Id, Detail1–Detail6 and Description.
 * GetAllSkusAndUpcsToLower pairs each row with a lower-cased copy, and the image helpers turn a
 * stored image file name into a web address.
 */
using Core.Rest;
using Core.Rest.RequestModels;
using Core.Views.Elements.DataLists.Cells;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.Data
{
    /// <summary>
    /// Pairs an item as read with a second copy whose SKU and UPC are lower-cased;
    /// GetAllSkusAndUpcsToLower fills both from the same row.
    /// </summary>
    public class ItemMasterContainer
    {
        /// <summary>
        /// Separate object from Original, so lowering its imastersku and imasterupc leaves
        /// Original's values as stored.
        /// </summary>
        public ItemMaster ItemMasterToLower { get; set; }
        public ItemMaster Original { get; set; }
    }
    
    public class ItemMasterDataAccess : ReferenceDataAccess
    {
        /// <summary>
        /// Only active items, sorted by SKU. Users with restricted categories see only items in
        /// their own categories. False removes non-inventory items.

        /// </summary>
        public static List<ItemMaster> GetItemMasters(bool includeNonInventory = true)
        {
            // The null-conditional with == true sends a missing logged-in user to the unrestricted
            // branch instead of throwing.
            if (App.LoggedInUser?.restrictcategories == true)
            {
                // Both variants bind the user id to the single ? placeholder; the join yields one
                // row per matching restriction entry for that user.
                string query = includeNonInventory ? "select im.* from itemmaster im inner join userrestrictcategories urc on urc.categoryid = im.categoryid where urc.userid = ? and im.active = 1 order by im.imastersku" : "select im.* from itemmaster im inner join userrestrictcategories urc on urc.categoryid = im.categoryid where urc.userid = ? and im.active = 1 and im.noninventory = 0 order by im.imastersku";

                lock (locker)
                {
                    return ReferenceConn.Query<ItemMaster>(query, App.LoggedInUser.userid);
                }
            }
            else
            {
                string query = includeNonInventory ? "select * from itemmaster where active = 1 order by imastersku" : "select * from itemmaster where noninventory = 0 and active = 1 order by imastersku";
                lock (locker)
                {
                    return ReferenceConn.Query<ItemMaster>(query);
                }
            }
        }

        /// <summary>
        /// Reads every row, inactive ones included, with no category restriction; whole rows are
        /// loaded and only imasterid is kept. With false, only rows where imasterkit is 0 are
        /// returned.
        /// </summary>
        public static List<int> GetItemMasterIds(bool includeKits = true)
        {
            string query = includeKits ? "select * from itemmaster" : "select * from itemmaster where imasterkit = 0";
            var retVal = new List<int>();

            lock (locker)
            {
                var results = ReferenceConn.Query<ItemMaster>(query);
                foreach (var result in results)
                {
                
                    retVal.Add(result.imasterid);
                }
            }

            return retVal;
        }
        
        /// <summary>
        /// Only categoryid is selected, so the mapped objects carry just that field before being
        /// projected to ints; a user with no entries gets an empty list.
        /// </summary>
        public static List<int> GetUserRestrictCategoryIds(int userid)
        {
            lock (locker)
            {
                return ReferenceConn.Query<UserRestrictCategories>("select categoryid from userrestrictcategories where userid = ?", userid).Select(r => r.categoryid).ToList();
            }
        }
        
        /// <summary>
        /// The restricted branch has no active filter and no ordering. The unrestricted branch
        /// either delegates to GetItemMasters (active items, sorted by SKU, non-inventory included)
        /// or runs its own active, non-kit query sorted by SKU.
        /// </summary>
        public static List<ItemMaster> GetRestrictedItemMastersForLoggedInUser(bool includeKits = true)
        {
            string query = includeKits ? "select * from itemmaster im inner join userrestrictcategories urc on urc.categoryid = im.categoryid where urc.userid = ?"  : "select * from itemmaster im inner join userrestrictcategories urc on urc.categoryid = im.categoryid where urc.userid = ? and im.imasterkit = 0";

            // Unlike GetItemMasters, restrictcategories is read without a null check, so a
            // logged-in user is required here.
            if (App.LoggedInUser.restrictcategories)
            {
                lock (locker)
                {
                    return ReferenceConn.Query<ItemMaster>(query, App.LoggedInUser.userid);
                }
            }
            else
            {
                if (includeKits)
                {
                    // Called outside this method's lock; GetItemMasters takes the lock itself.
                    return GetItemMasters();
                }
                lock (locker)
                {
                    return ReferenceConn.Query<ItemMaster>("select * from itemmaster where active = 1 and imasterkit = 0 order by imastersku");
                }
            } 
        }
        
        
        /// <summary>
        /// With kits included, the restricted query selects only imasterid, so the mapped
        /// ItemMaster objects carry nothing else. The unrestricted branch returns all ids, active
        /// or not, from GetItemMasterIds.
        /// </summary>
        public static List<int> GetRestrictedItemMasterIdsForLoggedInUser(bool includeKits = true)
        {
            string query = includeKits ? "select im.imasterid from itemmaster im inner join userrestrictcategories urc on urc.categoryid = im.categoryid where urc.userid = ?"  : "select * from itemmaster im inner join userrestrictcategories urc on urc.categoryid = im.categoryid where urc.userid = ? and im.imasterkit = 0";
            var retVal = new List<int>();

            if (App.LoggedInUser.restrictcategories)
            {
                lock (locker)
                {
                    var results = ReferenceConn.Query<ItemMaster>(query, App.LoggedInUser.userid);

                    foreach (var result in results)
                    {   
                        retVal.Add(result.imasterid);
                    }
                }
            }
            else
            {
                return GetItemMasterIds(includeKits);
            } 

            return retVal;
        }

        public static ZenObservableCollection<ComboBoxListData> GetItemMastersForComboBox(bool includeImasterKits = true)
        {
            string query = "";
            // The fragment ends in "and " or " where " and must be followed directly by a
            // condition. For a restricted user 7 the statement reads "... from itemmaster im inner
            // join userrestrictcategories urc on ... where urc.userid = 7 and active = 1 ...". The
            // user id is written into the SQL text rather than bound.
            string filter = (App.LoggedInUser.restrictcategories) ? $" im inner join userrestrictcategories urc on urc.categoryid = im.categoryid where urc.userid = {App.LoggedInUser.userid} and " : " where ";
            if (includeImasterKits)
            {
                query = $"select imastersku as RowText, imasterid as Id, imasterupc as Detail1, userfield1 as Detail2, userfield2 as Detail3, userfield3 as Detail4, userfield4 as Detail5, userfield5 as Detail6, imasterdesc as Description from itemmaster {filter} active = 1 order by imastersku";
            }
            else
            {
                query = $"select imastersku as RowText, imasterid as Id, imasterupc as Detail1, userfield1 as Detail2, userfield2 as Detail3, userfield3 as Detail4, userfield4 as Detail5, userfield5 as Detail6, imasterdesc as Description from itemmaster {filter} active = 1 and imasterkit = 0 order by imastersku";
            }
            lock (locker)
            {
                // The query rows are wrapped in a new ZenObservableCollection for binding to a
                // combo box.
                return new ZenObservableCollection<ComboBoxListData>(ReferenceConn.Query<ComboBoxListData>(query));
            }
        }

        /// <summary>
        /// Same projection as GetItemMastersForComboBox, narrowed to active rows where any of eight
        /// columns contains the text. The extra condition is ANDed onto active = 1, and the result
        /// is sorted by SKU.
        /// </summary>
        public static ZenObservableCollection<ComboBoxListData> GetFilteredItems(string text, bool includeImasterKits = true)
        {
            string query = "";
            string filter = (App.LoggedInUser.restrictcategories) ? $" im inner join userrestrictcategories urc on urc.categoryid = im.categoryid where urc.userid = {App.LoggedInUser.userid} and " : " where ";
            if (includeImasterKits)
            {
                query = $"select imastersku as RowText, imasterid as Id, imasterupc as Detail1, userfield1 as Detail2, userfield2 as Detail3, userfield3 as Detail4, userfield4 as Detail5, userfield5 as Detail6, imasterdesc as Description from itemmaster {filter} active = 1";
            }
            else
            {
                query = $"select imastersku as RowText, imasterid as Id, imasterupc as Detail1, userfield1 as Detail2, userfield2 as Detail3, userfield3 as Detail4, userfield4 as Detail5, userfield5 as Detail6, imasterdesc as Description from itemmaster {filter} active = 1 and imasterkit = 0";
            }
            query += " AND (imastersku LIKE ? OR imasterupc LIKE ? OR imasterdesc LIKE ? OR userfield1 LIKE ? OR userfield2 LIKE ? OR userfield3 LIKE ? OR userfield4 LIKE ? OR userfield5 LIKE ? ) ORDER BY imastersku";
            // Eight copies of one bound value, one for each ? in the LIKE clause; the restricted
            // filter puts the user id in the text, so it adds no argument. For text "ab" every
            // placeholder receives "%ab%". SQLite's LIKE ignores case for ASCII letters by
            // default.
            var args = Enumerable.Repeat<object>($"%{text}%", 8).ToArray();
            lock (locker)
            {
                return new ZenObservableCollection<ComboBoxListData>(ReferenceConn.Query<ComboBoxListData>(query, args));
            }
        }

        /// <summary>
        /// Both sides are lower-cased, so a column must equal the whole text, ignoring case. It
        /// returns the first match by SKU order, or null. text must not be null because ToLower is
        /// called on it.
        /// </summary>
        public static ItemMaster GetItemByFilter(string text, bool includeImasterKits = true)
        {
            string query = "";
            string filter = (App.LoggedInUser.restrictcategories) ? $" im inner join userrestrictcategories urc on urc.categoryid = im.categoryid where urc.userid = {App.LoggedInUser.userid} and " : " where ";
            if (includeImasterKits)
            {
                query = $"select * from itemmaster {filter} active = 1";
            }
            else
            {
                query = $"select * from itemmaster {filter} active = 1 and imasterkit = 0";
            }
            query += " AND (LOWER(imastersku) = ? OR LOWER(imasterupc) = ? OR LOWER(imasterdesc) = ? OR LOWER(userfield1) = ? OR LOWER(userfield2) = ? OR LOWER(userfield3) = ? OR LOWER(userfield4) = ? OR LOWER(userfield5) = ? ) ORDER BY imastersku";
            var args = Enumerable.Repeat<object>(text.ToLower(), 8).ToArray();
            lock (locker)
            {
                return ReferenceConn.Query<ItemMaster>(query, args).FirstOrDefault();
            }
        }
        
        public static ItemMaster GetItemMasterById(int itemmasterId)
        {
            lock (locker)
            {
                // Looks up by primary key; sqlite-net's Get throws rather than returning null when
                // no row has that id.
                return ReferenceConn.Get<ItemMaster>(itemmasterId);
            }
        }
        
        public static List<ItemMaster> GetItemMasterByCode(string code)
        {
            lock (locker)
            {
                // Exact, case-sensitive match on either SKU or UPC, inactive rows included;
                // several rows can match.
                return ReferenceConn.Query<ItemMaster>("select * from itemmaster where imastersku = ? OR imasterupc = ? ", code, code);
            }
        }
        
        /// <summary>
        /// Copies only the listed fields. Others, such as userfield1–userfield5, stay at their
        /// defaults in newItem.
        /// </summary>
        private static void SetItemMaster(ItemMaster newItem, ItemMaster original)
        {
            newItem.active = original.active;
            newItem.clientid = original.clientid;
            newItem.imastercategory = original.imastercategory;
            newItem.imasterdesc = original.imasterdesc;
            newItem.imastereconorder = original.imastereconorder;
            newItem.imasterid = original.imasterid;
            newItem.imasterimage = original.imasterimage;
            newItem.imasterkit = original.imasterkit;
            newItem.imasterleadtime = original.imasterleadtime;
            newItem.imasterprice = original.imasterprice;
            newItem.imastersku = original.imastersku;
            newItem.imasteruom = original.imasteruom;
            newItem.imasterupc = original.imasterupc;
            newItem.imasterweight = original.imasterweight;
            newItem.leakageriskid = original.leakageriskid;
            newItem.minccfrequencyid = original.minccfrequencyid;
            newItem.perishable = original.perishable;
            newItem.serialized = original.serialized;
            newItem.tracklot = original.tracklot;
        }
        
        /// <summary>
        /// Covers every itemmaster row, inactive ones included, with no category restriction. For a
        /// row with SKU "AB-1", Original keeps "AB-1" and ItemMasterToLower holds "ab-1". Every row
        /// needs a non-null imastersku and imasterupc, or ToLower throws.
        /// </summary>
        public static List<ItemMasterContainer> GetAllSkusAndUpcsToLower()
        {
            
            var container = new List<ItemMasterContainer>();
            lock (locker)
            {
                var results = ReferenceConn.Query<ItemMaster>("select * from itemmaster");
                foreach (var result in results)
                {   
                    var newContainer = new ItemMasterContainer();
                    var original = new ItemMaster();
                    // Two fresh copies are made so that lowering one cannot alter the other or the
                    // queried row.
                    SetItemMaster(original, result);
                    var newItemToLower = new ItemMaster();
                    SetItemMaster(newItemToLower, result);

                    newContainer.Original = original;
                    newItemToLower.imastersku = newItemToLower.imastersku.ToLower();
                    newItemToLower.imasterupc = newItemToLower.imasterupc.ToLower();
                    newContainer.ItemMasterToLower = newItemToLower;
                    
                    container.Add(newContainer);
                }
            }

            return container;
        }
        public static List<ItemMaster> GetItemMasterBySKU(string code)
        {
            lock (locker)
            {
                // COLLATE NOCASE folds ASCII case only, so "ab-1" finds "AB-1"; inactive rows are
                // included.
                return ReferenceConn.Query<ItemMaster>("select * from itemmaster where imastersku = ? COLLATE NOCASE", code);
            }
        }
        
        public static List<ItemMaster> GetItemMasterByUPC(string code)
        {
            lock (locker)
            {
                return ReferenceConn.Query<ItemMaster>("select * from itemmaster where imasterupc = ? COLLATE NOCASE", code);
            }
        }
        
        public static string GetItemImageBySku(string code)
        {
            lock (locker)
            {
                // sqlite-net translates this LINQ into SQL. It returns the image name of the first
                // row whose SKU or UPC exactly equals code, and "" when there is no such row or
                // the image is null.
                return ReferenceConn.Table<ItemMaster>()
                    .Where(item => item.imastersku == code || item.imasterupc == code)
                    .Select(item => item.imasterimage)
                    .FirstOrDefault() ?? "";
            }
        }
        
        public static string GetItemImageById(int itemmasterid)
        {
            lock (locker)
            {
                return ReferenceConn.Table<ItemMaster>()
                    .Where(item => item.imasterid == itemmasterid)
                    .Select(item => item.imasterimage)
                    .FirstOrDefault() ?? "";
            }
        }

        public static Uri GetItemImageUriById(int imasterid)
        {
            // An empty image name still produces an address, ending in "/images/items/".
            var imageFullFileName = GetItemImageById(imasterid);
            return new ($"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{imageFullFileName}");
        }

    }
}
