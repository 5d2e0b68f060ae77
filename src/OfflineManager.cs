using System;
using System.Collections.Generic;
using System.Linq;
using Core.Data;
using Core.Rest;
using System.Threading.Tasks;
using Auth0.OidcClient;
using System.Diagnostics;
using Microsoft.Maui.Storage;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Maui.ApplicationModel;
using CommunityToolkit.Maui.Core;
using SQLite;
using ZXing;

namespace Core
{
    public static class OfflineManager
    {
        /// <summary>
        /// Queries all orders that have been stored offline
        /// </summary>
        /// <param name="fullyAllocated">A flag for fully allocated orders, as of 2.0.0 this is now defaulted to true to only retirve fully allocated orders, however if set to false, this is now strictly used only for not allocated orders.</param>
        /// <returns></returns>
        public static List<Order> GetOfflineOrders(bool fullyAllocated = true)
        {
            var orders = CustomerOrderPickDataAccess.GetOfflineOrders(fullyAllocatedOnly: fullyAllocated);
            return orders;
        }

        /// <summary>
        /// Saves offline order, items, and serials that are created during a partial allocation flow.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="items">The customer order item allocations gathered so far in the order allocation flow.</param>
        /// <param name="serials"></param>
        private static void CheckCustomerOrderOrderAndItemsExist(Order order, List<CustomerOrderItemAllocation> items, List<Serial> serials)
        {
            //Checking to see if order has already been saved
            if(CustomerOrderPickDataAccess.IsCustomerOrderSavedOffline(order.CustomerOrderId))
            {
                //Update current order
                CustomerOrderPickDataAccess.UpdateOfflineOrder(order);

                var oItems = CustomerOrderPickDataAccess.GetOfflineCustomerOrderItems(order.CustomerOrderId);
                foreach(var item in items)
                {
                    var oi = oItems.Find((offlineItem) =>
                    {
                        return offlineItem.CustomerOrderItemId == item.CustomerOrderItemId;
                    });

                    if(oi == null)
                    {
                        //add
                        CustomerOrderPickDataAccess.AddOfflineCustomerOrderItem(item);
                    }
                    else
                    {
                        //update
                        CustomerOrderPickDataAccess.UpdateOfflineCustomerOrderItem(item);
                    }
                }

                //Get offline availabe serials to compare too
                var oAvailableSerials = CustomerOrderPickDataAccess.GetAvailableOfflineCustomerOrderSerials(customerOrderId: order.CustomerOrderId);
                var oSerials = oAvailableSerials.SelectMany((x) =>
                {
                    return (x.Value);
                }).ToList();

                foreach(var serial in serials)
                {
                    var s = oSerials.Find((offlineSerial) =>
                    {
                        return offlineSerial.SerialId == serial.SerialId;
                    });
                    if(s == null)
                    {
                        CustomerOrderPickDataAccess.AddOfflineCustomerOrderSerial(serial, order.CustomerOrderId);
                    }
                    else
                    {
                        //Attempt to update serials in case they were updated
                        CustomerOrderPickDataAccess.UpdateOfflineOrderSerial(serial, coId: order.CustomerOrderId);
                    }
                }
            }
            //order has not been saved
            else
            {
                CustomerOrderPickDataAccess.SaveClaimedCustomerOrderOffline(order, items, serials);
            }
        }

        /// <summary>
        /// Saves offline order, items, and serials that are created during a partial allocation flow.
        /// </summary>
        /// <param name="order"></param>
        /// <param name="items">The transfer order item allocations gathered so far in the order allocation flow.</param>
        /// <param name="serials"></param>
        private static void CheckTansferOrderOrderAndItemsExist(Order order, List<TransferOrderItemAllocation> items, List<Serial> serials)
        {
            //Checking to see if order has already been saved
            if(CustomerOrderPickDataAccess.IsTransferOrderSavedOffline(order.TransferOrderId))
            {
                //Update current order
                CustomerOrderPickDataAccess.UpdateOfflineOrder(order);

                var oItems = CustomerOrderPickDataAccess.GetOfflineTransferOrderItems(order.TransferOrderId);
                foreach(var item in items)
                {
                    var oi = oItems.Find((offlineItem) =>
                    {
                        return offlineItem.TransferOrderItemId == item.TransferOrderItemId;
                    });

                    if(oi == null)
                    {
                        //add
                        CustomerOrderPickDataAccess.AddOfflineTransferOrderItem(item);
                    }
                    else
                    {
                        //update
                        CustomerOrderPickDataAccess.UpdateOfflineTransferOrderItem(item);
                    }
                }

                //Get offline availabe serials to compare too
                var oAvailableSerials = CustomerOrderPickDataAccess.GetAvailableOfflineTransferOrderSerials(transferOrderId: order.TransferOrderId);
                var oSerials = oAvailableSerials.SelectMany((x) =>
                {
                    return (x.Value);
                }).ToList();

                foreach(var serial in serials)
                {
                    var s = oSerials.Find((offlineSerial) =>
                    {
                        return offlineSerial.SerialId == serial.SerialId;
                    });
                    if(s == null)
                    {
                        CustomerOrderPickDataAccess.AddOfflineTransferOrderSerial(serial, order.TransferOrderId);
                    }
                    else
                    {
                        //Attempt to update serials in case they were updated
                        CustomerOrderPickDataAccess.UpdateOfflineOrderSerial(serial, toId: order.TransferOrderId);
                    }
                }
            }
            //order has not been saved
            else
            {
                CustomerOrderPickDataAccess.SaveClaimedTransferOrderOffline(order, items, serials);
            }
        }


        private static async Task<bool> SaveOrdersOffline()
        {
            //First line of getting offline orders. Building these objects to store
            Task<List<Order>> ordersTask;
            if (App.Settings.enablepartialorders == 1)
                ordersTask = PartialOrderManagement.RemoveUnallocatedOrders(true, true);
            else
                ordersTask = RestManager.GetOrdersAysnc("pick", includeAllocation: true, includeItems: true);
            List<Order> orders = null;

            // Try to get orders from server
            try
            {
                orders = await ordersTask;

                CustomerOrderPickDataAccess.DeleteAllOfflineOrders();
            }
            catch (OfflineException oe)
            {
                return false;
            }
            catch(Exception e)
            {
                App.ReportException(e);
                return false;
            }


            await Task.Run(() =>
            {
                var customerOrders = orders.Where((c) => { return c.CustomerOrderId > 0; }).ToList();
                var tempCoItems = customerOrders.SelectMany((coi) => coi.COItems).Select((ocoi) => CustomerOrderPickDataAccess.ConvertCustomerOrderItemToOffline(ocoi, null)).ToList();

                var transferOrders = orders.Where((t) => { return t.TransferOrderId > 0; }).ToList();
                var tempToItems = transferOrders.SelectMany((toi) => toi.TOItems).Select((otoi) => CustomerOrderPickDataAccess.ConvertTransferOrderItemToOffline(otoi, null)).ToList();

                var tempOrder = orders.Select((c) => { return CustomerOrderPickDataAccess.ConvertOrderToOffline(c, null); }).ToList();
                var tempTOrder = transferOrders.Select((t) => { return CustomerOrderPickDataAccess.ConvertOrderToOffline(t, null); }).ToList();


                List<OfflineSerial> allSerials = new List<OfflineSerial>();
                foreach (var customerOrder in customerOrders)
                {
                    Dictionary<Tuple<int, int>, List<Serial>> coSerials = new Dictionary<Tuple<int, int>, List<Serial>>();

                    try
                    {
                        // Treat this like a dictionary of available serials for both customer and transfer orders
                        var iMasters = ItemMasterDataAccess.GetItemMasters(true);
                        foreach (var item in customerOrder.COItems)
                        {
                            var matchingMaster = iMasters.Find(iMaster => iMaster.imasterid == item.ItemMaster.IMasterId);
                            if (matchingMaster != null)
                            {
                                item.Userfield1 = matchingMaster.userfield1;
                                item.Userfield2 = matchingMaster.userfield2;
                                item.Userfield3 = matchingMaster.userfield3;
                                item.Userfield4 = matchingMaster.userfield4;
                                item.Userfield5 = matchingMaster.userfield5;
                            }
                        }

                        foreach (var availSerial in customerOrder.AvailableSerials)
                        {
                            var key = new Tuple<int, int>(availSerial.ItemMasterId, availSerial.LocationId);
                            if (coSerials.ContainsKey(key))
                            {
                                coSerials[key].AddRange(availSerial.Serials);
                            }
                            else
                            {
                                coSerials.Add(key, availSerial.Serials);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        //Do nothing, we will just move on to the next iteration 
                        continue;
                    }

                    // Getting an array array of serials, but need a flat array
                    var coOfflineSerials = coSerials.SelectMany((x) =>
                    {
                        return (x.Value);
                    }).ToList().Select((s) => CustomerOrderPickDataAccess.ConvertSerialToOfflineSerial(s, null)).ToList();

                    coOfflineSerials.ForEach((s) =>
                    {
                        s.AvailableForCustomerOrderId = customerOrder.CustomerOrderId;
                        s.AvailableForTransferOrderId = 0;
                    });

                    allSerials.AddRange(coOfflineSerials);
                }

                foreach (var transferOrder in transferOrders)
                {
                    Dictionary<Tuple<int, int>, List<Serial>> toSerials = new Dictionary<Tuple<int, int>, List<Serial>>();

                    try
                    {
                        // Treat this like a dictionary of available serials for both customer and transfer orders
                        var iMasters = ItemMasterDataAccess.GetItemMasters(true);
                        foreach (var item in transferOrder.TOItems)
                        {
                            var matchingMaster = iMasters.Find(iMaster => iMaster.imasterid == item.ItemMaster.IMasterId);
                            if (matchingMaster != null)
                            {
                                item.Userfield1 = matchingMaster.userfield1;
                                item.Userfield2 = matchingMaster.userfield2;
                                item.Userfield3 = matchingMaster.userfield3;
                                item.Userfield4 = matchingMaster.userfield4;
                                item.Userfield5 = matchingMaster.userfield5;
                            }
                        }
                        foreach (var availSerial in transferOrder.AvailableSerials)
                        {
                            var key = new Tuple<int, int>(availSerial.ItemMasterId, availSerial.LocationId);
                            if (toSerials.ContainsKey(key))
                            {
                                toSerials[key].AddRange(availSerial.Serials);
                            }
                            else
                            {
                                toSerials.Add(key, availSerial.Serials);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        //Do nothing, we will just move on to the next iteration 
                        continue;
                    }

                    // Getting an array array of serials, but need a flat array
                    var toOfflineSerials = toSerials.SelectMany((x) =>
                    {
                        return (x.Value);
                    }).ToList().Select((s) => CustomerOrderPickDataAccess.ConvertSerialToOfflineSerial(s, null)).ToList();

                    toOfflineSerials.ForEach((s) =>
                    {
                        s.AvailableForTransferOrderId = transferOrder.TransferOrderId;
                        s.AvailableForCustomerOrderId = 0;
                    });

                    allSerials.AddRange(toOfflineSerials);
                }

                CustomerOrderPickDataAccess.SaveOrdersOffline(tempOrder, tempCoItems, tempToItems, allSerials);
            });

            return true;
        }

        /// <summary>
        /// Updates the Claim Status of an order in Offline DB
        /// </summary>
        /// <param name="order"></param>
        /// <param name="claimerId"></param>
        /// <returns></returns>
        public static UserMini UpdateClaimOnOfflineOrder(Order order, int claimerId = 0)
        {
            //Update the claimer of the order
            CustomerOrderPickDataAccess.UpdateClaimOnOrder(order, claimerId);
            ClaimDataAccess.SaveClaimOffline(claimerId, coid: order.CustomerOrderId, toid: order.TransferOrderId);
            //Return the claimer to be recooreded in the current class instance
            return GetClaimer(order);
        }

        /// <summary>
        /// Checks to see if the order exists in offline database
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static bool CheckOfflineOrderExists(Order order)
        {
            if(order.CustomerOrderId > 0)
                return CustomerOrderPickDataAccess.IsCustomerOrderSavedOffline(order.CustomerOrderId);
            else
                return CustomerOrderPickDataAccess.IsTransferOrderSavedOffline(order.TransferOrderId);
        }

        /// <summary>
        /// Gets the item allocations that were offline. 
        /// </summary>
        /// <param name="customerOrderId"></param>
        /// <returns></returns>
        public static List<CustomerOrderItemAllocation> GetCustomerOrderItemsAllocationById(int customerOrderId)
        {
            return CustomerOrderPickDataAccess.GetOfflineCustomerOrderItems(customerOrderId);
        }
        
        /// <summary>
        /// Gets the item allocations that are offline.
        /// </summary>
        /// <param name="transferOrderId"></param>
        /// <returns></returns>
        public static List<TransferOrderItemAllocation> GetTransferOrderItemsAllocationById(int transferOrderId)
        {
            return CustomerOrderPickDataAccess.GetOfflineTransferOrderItems(transferOrderId);
        }

        /// <summary>
        /// Gets the claimer of a specified order. Will return null if data has not been stored offline.
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static UserMini GetClaimer(Order order)
        {
            if(CheckOfflineOrderExists(order))
            {
                var offlineOrder = CustomerOrderPickDataAccess.GetOfflineOrder(order);
                return new UserMini()
                {
                    UserId = offlineOrder.PickClaimerId
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the orders count that are stored offline.
        /// </summary>
        /// <returns></returns>
        public static int GetOrdersCount()
        {
            var orders = GetOfflineOrders(fullyAllocated: App.Settings.enablepartialorders == 0);
            return orders.Count;
        }

        /// <summary>
        /// Gets cycle counts that have been saved offline
        /// </summary>
        /// <returns></returns>
        public static int GetCycleCountsCount()
        {
            return GetCycleCounts().Count;
        }

        /// <summary>
        /// Gets cycle counts that have been saved offline
        /// </summary>
        /// <returns></returns>
        public static List<CycleCount> GetCycleCounts()
        {
            return CycleCountLocationCountDataAccess.GetOfflineCycleCounts(getNewOfflineCycleCounts: false);
        }

        /// <summary>
        /// Gets cycle count locations that have been saved offline by cycle count Id.
        /// </summary>
        /// <param name="cycleCountId"></param>
        /// <param name="offlineCycleCountId"></param>
        /// <returns></returns>
        public static List<CycleCountLocation> GetCycleCountLocationsById(int cycleCountId, int offlineCycleCountId = 0)
        {
            return CycleCountLocationCountDataAccess.GetOfflineCycleCountLocations(cycleCountId, offlineCycleCountId);
        }

        /// <summary>
        /// Gets all cycle count locations that have been saved offline
        /// </summary>
        /// <returns></returns>
        public static List<CycleCountLocation> GetAllCycleCountLocations()
        {
            return CycleCountLocationCountDataAccess.GetOfflineCycleCountLocations();
        }

        /// <summary>
        /// Updates the claim status of a cycle count.
        /// </summary>
        /// <param name="ccId"></param>
        /// <param name="claimerId"></param>
        /// <returns></returns>
        public static UserMini UpdateCycleCountClaim(int ccId, int claimerId, int offCcId = 0)
        {
            // Update the state of cycle count in offline data
            var cc = CycleCountLocationCountDataAccess.GetOfflineCycleCount(ccId, offCcId);
            ClaimDataAccess.SaveClaimOffline(claimerId, ccid: ccId, coid: 0, toid: 0); 
            cc.ClaimerUserId = claimerId;
            cc.Claimed = true;
            UpdateCycleCount(cc);

            // Return the claimer for ccId
            return new UserMini()
            {
                UserId = claimerId
            };
        }

        /// <summary>
        /// Updates cycle count in offline storage.
        /// </summary>
        /// <param name="cc"></param>
        public static void UpdateCycleCount(OfflineCycleCount cc)
        {
            CycleCountLocationCountDataAccess.UpdateOfflineCycleCount(cc);
        }

        /// <summary>
        /// Saves Cycle Count to offline storage.
        /// </summary>
        /// <param name="cc"></param>
        /// <returns></returns>
        public static CycleCount SaveCycleCountOffline(CycleCount cc)
        {
            // Save the new cycle count in offline storage
            var offlineCC = CycleCountLocationCountDataAccess.SaveClaimedCycleCountOffline(cc);

            // Save each cycle count location with the new offline cycle count as a foreign key
            foreach (var ccl in cc.CycleCountLocations)
            {
                ccl.OfflineCycleCountId = offlineCC.offlinecyclecountid;
                CycleCountLocationCountDataAccess.SaveClaimedCycleCountLocation(ccl);
            }

            return CycleCountLocationCountDataAccess.ConvertOfflineToCycleCount(offlineCC);
        }

        /// <summary>
        /// Saves cycle counts and locations to offline storage
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> SaveCycleCountsOffline()
        {
            // Check if the user has access to see all cycle counts, if not then return
            var userRoles = UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid);
            if(UserRoleManager.CheckStockTakerRole(userRoles) == false)
            {
                return false;
            }

            //Get cycle counts from Rest
            List<CycleCount> cycleCounts;
            try
            {
                cycleCounts = await RestManager.GetCycleCountsAsync(includeLocations: true);

                CycleCountLocationCountDataAccess.DeleteAllOfflineCycleCounts();
            }
            catch (OfflineException ex)
            {
                return false;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error fetching cycle counts: " + ex.Message);
                App.ReportException(ex);
                return false;
            }


            await Task.Run(() =>
            {
                List<OfflineCycleCount> tempCC = cycleCounts.Select((cc) => { return CycleCountLocationCountDataAccess.ConvertCycleCountToOffline(cc, null); }).ToList();

                List<OfflineCycleCountLocation> tempCCL = new List<OfflineCycleCountLocation>();
                CycleCountLocationCountDataAccess.SaveCycleCountsAndLocationsOffline(tempCC, cycleCounts, tempCCL);
            });

            return true;
        }

        /// <summary>
        /// Saves Stock Adjustment to offline data.
        /// </summary>
        /// <param name="sa"></param>
        public static void SaveStockAdjustmentOffline(StockAdjustment sa)
        {
            CycleCountLocationCountDataAccess.SaveStockAdjustmentOffline(sa);
        }

        /// <summary>
        /// Gets inventory item locations by invetory item master id.
        /// </summary>
        /// <param name="imasterid"></param>
        /// <returns></returns>
        public static List<InventoryItemLocation> GetInvetoryItemLocations(int imasterid)
        {
            return InventoryDataAccess.GetInventoryItemLocations(imasterid);
        }

        /// <summary>
        /// Gets a list of inventory items
        /// </summary>
        /// <returns></returns>
        public static List<InventoryItem> GetInvetoryItems()
        {
            return InventoryDataAccess.GetInventoryItems();
        }

        /// <summary>
        /// Gets a list of inventory stock adjust items by master id from offline storage.
        /// </summary>
        /// <param name="imasterid"></param>
        /// <returns></returns>
        public static List<InventoryStockAdjustItem> GetSplitInventoryStockAdjustItems(int imasterid)
        {
            return InventoryDataAccess.GetSplitLocationInvItems(imasterid);
        }

        /// <summary>
        /// Gets all stock adjustments from offline storage.
        /// </summary>
        /// <returns></returns>
        public static List<StockAdjustment> GetStockAdjustments()
        {
            return CycleCountLocationCountDataAccess.GetStockAdjustments();
        }

        /// <summary>
        /// Deletes a stock adjustment with the specified id from offline storage.
        /// </summary>
        /// <param name="stockAdjustmentId"></param>
        public static void DeleteStockAdjustmentById(int stockAdjustmentId)
        {
            CycleCountLocationCountDataAccess.DeleteStockAdjustmentById(stockAdjustmentId);
        }

        /// <summary>
        /// Gets a user from storage using login credentials to log in offline.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static User GetUserByLoginCredentials(string username, string password)
        {
            //As a precaution, reset the connections
            CoreDataAccess.ResetConnection();
            InventoryDataAccess.ResetConnection();
            ReferenceDataAccess.ResetConnection();
            BaseDataAccess.ResetConnection();

            SHA1Managed sha1 = new SHA1Managed();
            var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(password));
            string hashString = string.Concat(hash.Select(h => h.ToString("x2")));

            try
            {
                return UserDataAccess.GetUserByLoginCredentials(username, hashString);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the offline transfer order receive by transfer order id, company id, amd offline transfer order receive id.
        /// </summary>
        /// <param name="transferOrderId"></param>
        /// <param name="companyId"></param>
        /// <param name="offlineId"></param>
        /// <returns></returns>
        public static TransferOrderReceive GetTransferOrderReceive(int transferOrderId, int companyId, int offlineId = 0)
        {
            var offlineTansferOrderReceive = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(transferOrderId, companyId, offlineId);
            var res = TransferOrderReceiveDataAccess.ConvertOfflineTransferOrderReceiveToRest(offlineTansferOrderReceive);

            //Get item receives and tags
            res.Tags = TransferOrderReceiveDataAccess.GetTagsForTransferOrderReceive(companyId, offlineTansferOrderReceive.OfflineTransferOrderReceiveId);
            res.Items = TransferOrderReceiveDataAccess.GetTransferOrderItemReceives(companyId, offlineTansferOrderReceive.OfflineTransferOrderReceiveId);
            return res;
        }

        /// <summary>
        /// Gets the open transfer order receives for the last company and the user's warehouse
        /// </summary>
        /// <returns></returns>
        public static List<TransferOrderReceive> GetTransferOrderReceives()
        {
            var lastCompanyId = App.Settings.lastcompanyid;
            var res = TransferOrderReceiveDataAccess.GetTransferOrderReceives(lastCompanyId, App.LoggedInUser.whid);
            foreach(var item in res)
            {
                //Get the offline item
                var offlineTansferOrderReceive = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(item.TransferOrderId, lastCompanyId);
                //Get the items
                item.Tags = TransferOrderReceiveDataAccess.GetTagsForTransferOrderReceive(lastCompanyId, offlineTansferOrderReceive.OfflineTransferOrderReceiveId);
                item.Items = TransferOrderReceiveDataAccess.GetTransferOrderItemReceives(lastCompanyId, offlineTansferOrderReceive.OfflineTransferOrderReceiveId);
            }

            res.RemoveAll((tor) => { return tor.Cancelled || tor.Completed;});
            return res;
        }

        /// <summary>
        /// Gets the tag by tagId, the companyId and the offlineTransferOrderReceiveId
        /// </summary>
        /// <param name="tagId"></param>
        /// <param name="companyId"></param>
        /// <param name="offlineTransferOrderReceiveId"></param>
        /// <returns></returns>
        public static Tag GetTag(int tagId, int companyId, int offlineTransferOrderReceiveId)
        {
            var tag = TransferOrderReceiveDataAccess.GetOfflineTag(tagId, companyId, offlineTransferOrderReceiveId);
            var res = TransferOrderReceiveDataAccess.ConvertOfflineTagToRest(tag);

            return res;
        }

        /// <summary>
        /// Gets Offline Transfer Order Item Receive
        /// </summary>
        /// <param name="transferOrderId"></param>
        /// <param name="companyId"></param>
        /// <param name="offlineTransferOrderReceiveId"></param>
        /// <param name="offlineTransferOrderItemId"></param>
        /// <returns></returns>
        public static TransferOrderItemReceiveExtra GetTransferOrderItemReceive(int transferOrderId, int companyId, int offlineTransferOrderReceiveId, int offlineTransferOrderItemId = 0)
        {
            var tansferOrderItemReceive = TransferOrderReceiveDataAccess.GetTransferOrderItemReceive(transferOrderId, companyId, offlineTransferOrderReceiveId, offlineTransferOrderItemId);
            var res = TransferOrderReceiveDataAccess.ConvertOfflineTransferOrderItemReceiveToRest(tansferOrderItemReceive);

            return res;
        }

        /// <summary>
        /// Saves Transfer Order Receives offline. Doesn't save until a user ones online. Then a complete data sync will be preformed.
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> SaveTransferOrderReceivesOffline()
        {
            List<TransferOrderReceive> orders;
            try
            {
                // Since some users have hundreds or even thousands of transfer order receives we need to get a count per page when we save offline for faster perfomance
                var pages = await RestManager.GetTotalPagesForTransferOrderCount();
                orders = await RestManager.GetReceivableTransferOrders(totalPages: pages);
                TransferOrderReceiveDataAccess.DeleteAllTransferOrderReceiveData();
            }
            catch
            {
                return false;
            }
            await Task.Run(() =>
            {
                var tempOrders = orders.Select((o) =>
                {
                    return TransferOrderReceiveDataAccess.ConvertTransferOrderReceiveToOffline(o);
                }).ToList();

                
                List<TagOffline> tagsOffline = new List<TagOffline>();
                var itemReceivesOffline = new List<TransferOrderItemReceiveOffline>();

                TransferOrderReceiveDataAccess.SaveTransferOrderReceives(tempOrders);

                for (int i = 0; i < orders.Count; i++)
                {
                    var offlineOrderId = tempOrders[i].OfflineTransferOrderReceiveId;
                    foreach (var tag in orders[i].Tags)
                    {
                        tagsOffline.Add(TransferOrderReceiveDataAccess.ConvertTagToOffline(tag, offlineOrderId));
                    }
                    foreach (var itemRecieve in orders[i].Items)
                    {
                        var itemReceiveExtra = new TransferOrderItemReceiveExtra(itemRecieve);
                        itemReceivesOffline.Add(TransferOrderReceiveDataAccess.ConvertTransferOrderItemReceiveToOffline(itemReceiveExtra, offlineOrderId));
                    }
                }
                TransferOrderReceiveDataAccess.SaveTagsAndItemsForTransferOrderReceive(tagsOffline, itemReceivesOffline);
            });
            return true;
        }

        /// <summary>
        /// Saves a single transfer order offline that has already been received.
        /// </summary>
        /// <param name="tor"></param>
        /// <returns></returns>
        public static async Task SaveSingleTransferOrderOffline(TransferOrderReceive tor)
        {
            await Task.Run(() => 
            {
                var offlineId = TransferOrderReceiveDataAccess.SaveTransferOrderReceive(tor);

                List<TagOffline> tagsOffline = new List<TagOffline>();
                var itemReceivesOffline = new List<TransferOrderItemReceiveOffline>();

                foreach (var tag in tor.Tags)
                {
                    tagsOffline.Add(TransferOrderReceiveDataAccess.ConvertTagToOffline(tag, offlineId));
                }
                foreach (var itemRecieve in tor.Items)
                {
                    var itemReceiveExtra = new TransferOrderItemReceiveExtra(itemRecieve);
                    itemReceivesOffline.Add(TransferOrderReceiveDataAccess.ConvertTransferOrderItemReceiveToOffline(itemReceiveExtra, offlineId));
                }

                TransferOrderReceiveDataAccess.SaveTagsAndItemsForTransferOrderReceive(tagsOffline, itemReceivesOffline);
            });
        }

        /// <summary>
        /// Process any claim states when the user has connection to the internet. sets states on the server
        /// </summary>
        /// <returns></returns>
        public static async Task ProcessClaims()
        {
            try
            {
                var coClaimers = ClaimDataAccess.GetOfflineCustomerOrderClaims();

                foreach (var claim in coClaimers)
                {
                    if(claim.userid > 0)
                    {
                        try
                        {
                            await RestManager.ClaimCustomerOrderByIdAsync(claim.customerorderid, claim.userid);
                        }
                        catch (Exception ex)
                        {
                            ClaimDataAccess.DeleteClaim(claim.customerorderid, 0,0);
                        }
                    }
                    else
                    {
                        try
                        {
                            await RestManager.UnClaimCustomerOrderByIdAysnc(claim.customerorderid);
                        }
                        catch (Exception ex)
                        {
                            ClaimDataAccess.DeleteClaim(claim.customerorderid, 0,0);
                        }
                    }
                }

                var toClaimers = ClaimDataAccess.GetOfflineTansferOrderClaims();

                foreach (var claim in toClaimers)
                {
                    if(claim.userid > 0)
                    {
                        try
                        {
                            await RestManager.ClaimTransferOrderByIdAsync(claim.transferorderid, claim.userid);
                        }
                        catch (Exception ex)
                        {
                            ClaimDataAccess.DeleteClaim(0,claim.transferorderid,0);
                        }
                    }
                    else
                    {
                        try
                        {
                            await RestManager.UnClaimTransferorderByIdAsync(claim.transferorderid);
                        }
                        catch (Exception ex)
                        {
                            ClaimDataAccess.DeleteClaim(0,claim.transferorderid,0);
                        }
                    }
                }

                var ccClaims = ClaimDataAccess.GetOfflineCycleCountClaims();

                foreach (var claim in ccClaims)
                {
                    if(claim.userid > 0)
                    {
                        try
                        {
                            await RestManager.ClaimCycleCountAsync(claim.cyclecountid, claim.userid);
                        }
                        catch (Exception ex)
                        {
                            ClaimDataAccess.DeleteClaim(0, 0, claim.cyclecountid);
                        }
                    }
                    else
                    {
                        try
                        {
                            await RestManager.UnClaimCycleCountAsync(claim.cyclecountid);
                        }
                        catch (Exception ex)
                        {
                            ClaimDataAccess.DeleteClaim(0, 0, claim.cyclecountid);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                //Will be using SQLite connector so not much can go wrong with this code, won't implement exception handling
            }
        }

        /// <summary>
        /// Save offline data. Will tell you if the orders alone was saved or orders and cycle
        /// </summary>
        /// <param name="ordersOnly"></param>
        /// <returns></returns>
        public static async Task<bool> SaveOfflineTableData(bool ordersOnly = false)
        {
            //First saving customer and transfer orders. 
            var saved = await SaveOrdersOffline();
            if (ordersOnly)
            {
                return saved;
            }
            saved = await SaveCycleCountsOffline();
            saved = await SaveTransferOrderReceivesOffline();
            return saved;
        }

        /// <summary>
        /// Saves offline table data Synchronously. Does not have an impact on the UI thread.
        /// </summary>
        /// <param name="ordersOnly"></param>
        public static void SaveOfflineTableDataSynchronously(bool ordersOnly = false)
        {

            // Run the offline save process in a background task so as to not tie up the UI thread
            Task.Run(async () =>
            {
                try
                {
                    //First saving customer and transfer orders. 
                    await SaveOrdersOffline();
                    if (ordersOnly)
                    {
                        return;
                    }

                    await SaveCycleCountsOffline();
                    await SaveTransferOrderReceivesOffline();
                }
                catch (Exception ex)
                {
                    await App.ReportException(ex, "Failed to save data offline");
                }
            });
        }

        /// <summary>
        /// This method will place all data online then perform any process that needs to run when entering offline. OfflineData.SaveOfflineTableData
        /// should have already been called.
        /// </summary>
        /// <returns></returns>
        public static async Task AttemptRestServices()
        {
            try
            {
                await RestManager.ChangeWarehouse(App.LoggedInUser.userid, App.LoggedInUser.whid);
            }
            catch (Exception ex)
            {
                App.ReportException(ex);
                // catch any user saving errors - offline most likely. 
            }

            //Then process any data that couldn't be processed as offline.
            await RestRecoveryManager.ProcessNewCycleCountsRequestAsync();

            await ProcessClaims();

            RestRecoveryManager.ProcessSavedRequests();

        }


        public static void SaveInvItemSerialsOffline(List<InvItemsRestObject> stock,
            int invLocationId, int whid)
        {
            if (stock != null)
            {
                StockInvItemsDataAccess.DeleteStockItemSerials(invLocationId);
                foreach (InvItemsRestObject item in stock)
                {
                    item.imasterid = item.item.id;
                    if (item.serials != null)
                    {
                        foreach (var serial in item.serials)
                        {
                            serial.companyid = App.Settings.lastcompanyid;
                            serial.imasterid = item.imasterid;
                            serial.invlocationid = invLocationId;
                            serial.warehouseId = whid;
                        }

                        StockInvItemsDataAccess.InsertStockItemSerials(item.serials);
                    }
                }
            }
        }

        public static async Task SaveStockInvItemsOffline()
        {
            var currentPage = 0;
            var perPage = 500; //if this is changed check StockInvItemsDataAccess.GetStockItems
            List<InvItemsRestObject> items = null;

            try{
                StockInvItemsDataAccess.DeleteStockItemsBeta();
            }catch(Exception ex){}
            // While we have more than one page, download them all
            while(currentPage == 0 || items?.Count == perPage){
                items = await RestManager.GetItemsAsync(currentPage, perPage);
                if(items != null){
                    try{
                        StockInvItemsDataAccess.InsertStockItems(items);
                    }catch(Exception ex){}
                }
                currentPage += 1;
            }            
        }

        public static void SaveStockInvItemsOfflineBeta(List<InventoryItem> stock, int whid)
        {
            if(stock != null){
                var items = new List<InvItemsRestObject>();
                foreach(var item in stock){
                    var itemRestObject = new InvItemsRestObject();
                    itemRestObject.imasterid = item.Item.IMasterId;
                    itemRestObject.inStock = (int)item.InStock;
                    itemRestObject.allocated = (int)item.Allocated;
                    itemRestObject.invLocationId = item.Location.Id;
                    itemRestObject.companyid = App.Settings.lastcompanyid;
                    itemRestObject.sku = item.Item.SKU;
                    itemRestObject.upc = item.UPC;
                    itemRestObject.description = item.Item.Description;
                    itemRestObject.category = item.Item.Category.Name;
                    itemRestObject.lotNumber = item.LotNumber;
                    itemRestObject.warehouseId = whid;
                    items.Add(itemRestObject);
                }
                try{
                    StockInvItemsDataAccess.InsertStockItems(items);
                }catch(Exception ex){}
            }
        }
    }
}
