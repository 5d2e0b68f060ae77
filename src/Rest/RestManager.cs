/*
 * Routes every call to the web service through one static pipeline. Public methods build a
 * relative path and an optional JSON body and pass them to RequestAsync, which calls
 * ActualRequestAsync and turns network-level failures into OfflineException; the returned string
 * is then deserialized with Newtonsoft.Json into app models. The base address is resolved once in
 * the static constructor from saved device settings and kept in ServiceUrl. Each request
 * normalizes that address, builds a fresh HttpClient, and picks a path prefix and authentication
 * header from the useNewApi, usePublicApi and oldApiPublic flags together with App.LoggedInUser,
 * App.GainAccessToRest and App.userSession. A shared TimeOutSeconds value is read by the next
 * request and then reset, so the database download methods raise it just before their call.
 * Several methods also write results into local data stores, merge REST data with offline records,
 * or fall back to local counts when the device is offline.
 */
using System.Net.Http.Headers;
using  Core.Helpers;
using Core.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ZXing;
using Auth0.OidcClient;
using Duende.IdentityModel.OidcClient;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Networking;
using Newtonsoft.Json;
using OperationCanceledException = System.OperationCanceledException;
using SentryLevel = Sentry.SentryLevel;
using System.Security.Cryptography.X509Certificates;

namespace Core.Rest
{
    /// <summary>
    /// Handle calls to web api
    /// </summary>
    public static class RestManager
    {

        /// <summary>
        /// HTTP verbs a request can use. ActualRequestAsync has explicit cases only for Put, Delete
        /// and Post, so Get, Head, Options and Trace all reach its default branch and are sent as a
        /// GET.
        /// </summary>
        public enum HttpMethodType
        {
            Get,
            Put,
            Delete,
            Head,
            Options,
            Post,
            Trace
        }

        /// <summary>
        /// App's Service Url
        /// </summary>
        public static string ServiceUrl;

        /// <summary>
        /// Response cache
        /// </summary>
        private static RestCache Cache;

        //Timeout in seconds
        private static int TimeOutSeconds = 32;

        /// <summary>
        /// Initializing auto property
        /// </summary>
        static RestManager()
        {
            // Runs once, before the class is first used. Settings may be null when none are
            // stored; in that case the default address is used in memory only and nothing is
            // saved.
            var settings = DeviceSettingsDataAccess.GetDeviceSettings();

            // Each mode has an insecure and a secure default address. A stored value equal to the
            // insecure one is upgraded to the secure one and written back, so the upgrade happens
            // once and later starts read the secure value directly.
            var oldServiceUrl = "http://app.inventory-service.example";
            var newServiceUrl = "https://app.inventory-service.example";
            // App.QuaralixMode swaps both defaults for a second service's pair, so the upgrade
            // only matches the address that belongs to the active mode.
            if (App.QuaralixMode)
            {
                oldServiceUrl = "http://app.allocation-service.example";
                newServiceUrl = "https://app.allocation-service.example";
            }

            if (settings != null && settings.webserviceurl != null && settings.webserviceurl != "")
            {
                if (settings.webserviceurl.Equals(oldServiceUrl))
                {
                    settings.webserviceurl = newServiceUrl;
                    DeviceSettingsDataAccess.UpdateSettings(settings);
                }
                // Any other stored address, including one without a scheme, is kept as it is;
                // NormalizeServiceUrl adds the scheme later, at request time.
                ServiceUrl = settings.webserviceurl;
            }
            else if (settings != null)
            {
                // Settings exist but the address is null or empty: the secure default is filled in
                // and persisted, so later starts take the first branch.
                settings.webserviceurl = newServiceUrl;
                ServiceUrl = settings.webserviceurl;
                DeviceSettingsDataAccess.UpdateSettings(settings);
            }
            else
            {
                ServiceUrl = newServiceUrl;
            }
            
            // The response cache lives for the lifetime of the process, and FlushCache is the only
            // member here that touches it.
            Cache = new RestCache();
        }

        public static void FlushCache()
        {
            Cache.Flush();
        }

        /// <summary>
        /// Method should be called to process web request 
        /// </summary>
        /// <param name="endPoint">End point for service url. ServiceUrl + endPoint</param>
        /// <returns></returns>
        private static async Task<string> RequestAsync(string endPoint, HttpMethodType methodtype, bool expectedStatusCode = false, bool useNewApi = false, string content = "", bool usePublicApi = false, bool oldApiPublic = false)
        {
            // Parameter order differs between the two methods: content is fifth here but third in
            // ActualRequestAsync, so take care with argument order when changing either signature.
            // ApiException, JSON errors and any other exception type not caught below pass through
            // to the caller unchanged.
            try
            {
                // The async method is awaited, so these catch blocks see exceptions thrown both
                // before and after its first await.
                return await ActualRequestAsync(endPoint, methodtype, content, expectedStatusCode, useNewApi, usePublicApi, oldApiPublic).ConfigureAwait(false);
            }
            catch (SocketException ex)
            {
                // Handle all "no network connection" cases - failed DNS lookups, no route to host, 
                // refused connections, no interface has been initialized when attempting to resolve 
                // the address.

                throw new OfflineException();
            }
            catch (WebException ex)
            {
                // Exception for unhandled http status codes. 
                // Erroneous or unexpected HTTP status codes from the server.

                throw new OfflineException();
            }
            catch (OperationCanceledException ex)
            {
                // HttpClient reports an elapsed timeout as a TaskCanceledException, which derives
                // from OperationCanceledException. A request that exceeds its TimeOutSeconds
                // therefore reaches callers as offline rather than as an error.
                throw new OfflineException();
            }
            catch (OfflineException ex)
            {
                // The inner method raises OfflineException when there is no network access or an
                // Android IO error occurs. It is rethrown as a new instance, so callers see one
                // exception type for these connectivity failures.
                throw new OfflineException();
            }
        }
        #region Normalizing Service Url
        private static string NormalizeServiceUrl(string serviceUrl)
        {
            // A missing or whitespace-only address is rejected. ActualRequestAsync catches this,
            // reports it and returns an empty string instead of sending anything.
            if (string.IsNullOrEmpty(serviceUrl) || string.IsNullOrWhiteSpace(serviceUrl))
            {
                throw new InvalidOperationException("ServiceUrl is not configured");
            }

            // Surrounding whitespace and every trailing slash are removed so that exactly one
            // slash can be appended later; for example " host/api// " becomes "host/api".
            serviceUrl = serviceUrl.Trim().TrimEnd('/');

            if (!serviceUrl.StartsWith("http://") && !serviceUrl.StartsWith("https://"))
            {
                serviceUrl = "https://" + serviceUrl;
            }

            return serviceUrl;
        }
        #endregion

        /// <summary>
        /// This actually deals with the asychronous HTTPClient call and proper parsing
        /// </summary>
        /// <param name="endPoint"></param>
        /// <param name="methodtype"></param>
        /// <param name="expectedStatusCode"></param>
        /// <param name="useNewApi"></param>
        /// <param name="content"></param>
        /// <param name="usePublicApi"></param>
        /// <param name="oldApiPublic"></param>
        /// <returns></returns>
        private static async Task<string> ActualRequestAsync(string endPoint, HttpMethodType methodtype, string content, bool expectedStatusCode = false, bool useNewApi = false, bool usePublicApi = false, bool oldApiPublic = false)
        {
            // Checked first, so a device with no network access fails fast with OfflineException,
            // which RequestAsync rethrows, before any client is built.
            if (Connectivity.NetworkAccess == NetworkAccess.None)
                throw new OfflineException();

            //rest user should only be null if the app is not logged in, so we return a blank and will be ignored
            if (App.LoggedInUser == null && !usePublicApi)
                return "";



            // Declared outside the try so the HttpRequestException handler can still read the
            // failed response's body and status code. It stays null when the request fails before
            // any response arrives.
            HttpResponseMessage response = null;
            try
            {
                // A new HttpClient is created and disposed for each call, so the headers, base
                // address and timeout set below apply to this request alone.
                using (var client = new HttpClient())
                {
                    string savedServiceUrl = null;
                    try
                    {
                        savedServiceUrl = NormalizeServiceUrl(ServiceUrl);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // A misconfigured address is reported and then handled like a logged-out
                        // call: the caller gets an empty string, which JsonConvert deserializes to
                        // null for reference types.
                        await App.ReportException(ex, "Service url (" + ServiceUrl + ") not configured properly");
                        return "";
                    }

                    // The trailing slash makes the base a directory, so a relative path such as
                    // "rest/inventory/move" resolves beneath it instead of replacing its last
                    // segment.
                    client.BaseAddress = new Uri(savedServiceUrl + "/");
                    // The final path is serviceEndpoint + endPoint. Old-API and new-API callers
                    // pass endPoint with a leading slash ("services/rest" + "/cyclecounts/").
                    // Public callers pass it without one and get an empty prefix ("" +
                    // "api/auth/mobile").
                    var serviceEndpoint = "services/rest";

                    // New API: Basic authentication. When App.GainAccessToRest is set it is used
                    // verbatim as the Basic credential; otherwise the credential is the Base64 of
                    // the logged-in user's securekey and mobiletoken joined by a colon, which
                    // relies on App.LoggedInUser being set.
                    if (useNewApi == true)
                    {
                        serviceEndpoint = "rest";
                        string basic = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(App.LoggedInUser.securekey + ":" + App.LoggedInUser.mobiletoken));
                        var authToken = App.GainAccessToRest ?? basic;
                        client.DefaultRequestHeaders.Add("Authorization", "Basic " + authToken);
                        client.DefaultRequestHeaders.Add("X-ZenMobileAuth", "1");
                    }
                    else if (useNewApi == false && usePublicApi == false)
                    {
                        // Old API: the key goes in a SecureKey header, preferring
                        // App.GainAccessToRest over the user's own securekey.
                        var gainaccestorest = App.GainAccessToRest != null ? App.GainAccessToRest : App.LoggedInUser.securekey;
                        client.DefaultRequestHeaders.Add("SecureKey", gainaccestorest);
                    }
                    else
                    {
                        // Public calls. With oldApiPublic, the old "services/rest" prefix is kept
                        // and the current session id is sent in a session header instead of a key;
                        // this is how the database download methods authenticate, and it needs
                        // App.userSession to be set. Otherwise the path has no prefix and an empty
                        // SecureKey header is sent.
                        serviceEndpoint = oldApiPublic == true ? "services/rest" : "";
                        if (oldApiPublic == true)
                        {
                            client.DefaultRequestHeaders.Add("Auth0Session", App.userSession.SessionId);

                        }
                        else
                        {
                            client.DefaultRequestHeaders.Add("SecureKey", "");

                        }
                    }
                    oldApiPublic = false;
                    // Every request asks for JSON, but the body is still returned as a raw string
                    // and parsed by the caller.
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // The timeout is read from the shared field, which is then immediately
                    // restored to 32 seconds. A longer value set by a caller therefore applies
                    // only to the next request that reaches this line: GetCoreDb sets 300 and its
                    // request gets 300 seconds, while a request after it gets 32.
                    client.Timeout = TimeSpan.FromSeconds(TimeOutSeconds);
                    TimeOutSeconds = 32;


                    //switch http method type
                    switch (methodtype)
                    {
                        // Put and Post send content as a UTF-8 JSON body. Delete and the default
                        // GET branch send no body, so content is ignored for them.
                        case HttpMethodType.Put:
                            var putcontent = new StringContent(content, System.Text.Encoding.UTF8, "application/json");
                            response = await client.PutAsync(serviceEndpoint + endPoint, putcontent).ConfigureAwait(false);
                            // Setting expectedStatusCode means the caller wants error responses
                            // back as text. The status check is skipped and the error body is
                            // returned like a success body; EditTransferOrderRequest and
                            // CancelTransferOrders read ErrorResponse details this way.
                            if (!expectedStatusCode)
                            {
                                response.EnsureSuccessStatusCode();
                            }
                            break;
                        case HttpMethodType.Delete:
                            response = await client.DeleteAsync(serviceEndpoint + endPoint).ConfigureAwait(false);
                            if (!expectedStatusCode)
                            {
                                response.EnsureSuccessStatusCode();
                            }
                            break;
                        case HttpMethodType.Post:

                            var postcontent = new StringContent(content, System.Text.Encoding.UTF8, "application/json");
                            response = await client.PostAsync(serviceEndpoint + endPoint, postcontent).ConfigureAwait(false);

                            if (!expectedStatusCode)
                            {
                                response.EnsureSuccessStatusCode();
                            }
                            break;
                        default:
                            response = await client.GetAsync(serviceEndpoint + endPoint).ConfigureAwait(false);
                            if (!expectedStatusCode)
                            {
                                response.EnsureSuccessStatusCode();
                            }
                            break;
                    }


                    // Reached for successful responses, or for any status when expectedStatusCode
                    // is set.
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);


                }
            }
            catch (Java.IO.IOException ex) when (ex.Message?.Contains("No address associated with hostname") == true)
            {
                // Include other DNS-related error messages as necessary
                throw new OfflineException();
            }
            catch (Java.IO.IOException)
            {

                // Any other Android IO failure is also treated as offline.
                throw new OfflineException();
            }
            catch (HttpRequestException httpError)
            {
                // EnsureSuccessStatusCode throws HttpRequestException after a response exists, so
                // the error body can be read here. When the exception came before any response,
                // response is null and an empty string is used instead.
                var stringResponse = response?.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : "";

                ErrorResponse error;


                // JsonConvert returns null for the empty string, which leaves error null and makes
                // the fallback below use the library's message.
                error = JsonConvert.DeserializeObject<ErrorResponse>(stringResponse);


                // The server's own message wins when present; otherwise the HTTP library's message
                // is used. The status code, null when there was no response, goes with it into
                // ApiException, which RequestAsync lets through unchanged.
                string message = httpError.Message;
                if (!string.IsNullOrEmpty(error?.Message))
                {
                    message = error.Message;
                }
                throw new ApiException(message, response?.StatusCode);
            }
        }


        /// <summary>
        /// Call to update stock levels (adjustments & IV)
        /// </summary>
        /// <param name="sai">Object that will be converted into JSON to be sent in stock adjust</param>
        /// <returns></returns>
        public static async Task<string> UpdateStockLevelsAsync(StockAdjustment sai)
        {
            // POST to the new API's cycle-count adjustment endpoint, with the serialized
            // StockAdjustment as the whole body. The raw response text is returned, and a
            // non-success status becomes ApiException.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(sai);

            return await RequestAsync("/cycle-counts/adjustments/", HttpMethodType.Post, false, true, json).ConfigureAwait(false);
        }

        public static async Task<object> MoveInventoryAsync(MoveInventoryModel moveInventoryModel)
        {
            // Both overloads send the same PUT to the new API with expectedStatusCode set, so
            // error responses come back as text instead of ApiException. The result is the raw
            // string, typed as object.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(moveInventoryModel);

            return await RequestAsync("/inventory/move", HttpMethodType.Put, true, true, json).ConfigureAwait(false);

        }

        public static async Task<object> MoveInventoryAsync(Core.SimpleViews.MoveInventory.MoveInventoryRequest moveInventoryRequest)
        {
            // Same request as the overload above; only the serialized model differs.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(moveInventoryRequest);

            return await RequestAsync("/inventory/move", HttpMethodType.Put, true, true, json).ConfigureAwait(false);

        }

        private static async Task<int> GetInventoryPageCount(int invLocationId, int warehouseId)
        {

            // Requests 100 items per page but reads only meta.totalPages from the response; the
            // items on that first page are not kept.
            var jsonString = await RequestAsync(String.Format("/inventory/items?perPage=100&warehouseId={0}&locationId={1}", warehouseId, invLocationId), HttpMethodType.Get, false, true).ConfigureAwait(false);
            var obj = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString) as Newtonsoft.Json.Linq.JObject;
            return (int)obj["meta"]["totalPages"];
        }

        public static async Task GetInventoryOld()
        {
            var warehouses = WarehouseDataAccess.GetWarehouses();
            // Local rows are cleared first so each warehouse's fresh list replaces them. A failure
            // to clear is ignored so the download still runs.
            try {
                StockInvItemsDataAccess.DeleteStockItemsBeta();
            } catch (Exception ex) {
                //there is no datatable stockinvitems
            }
            // Warehouses are fetched one after another on the old API with view_mode=all, and each
            // result is saved offline under its warehouse id before the next request starts. An
            // exception on one warehouse stops the rest.
            foreach (var warehouse in warehouses)
            {
               
                var json = await RequestAsync(string.Format("/inventory?warehouse_id={0}&view_mode=all", warehouse.whid), HttpMethodType.Get).ConfigureAwait(false);
                OfflineManager.SaveStockInvItemsOfflineBeta(JsonConvert.DeserializeObject<List<InventoryItem>>(json), warehouse.whid);
            }
        }

        public static async Task<List<InvItemsRestObject>> GetInventoryForWarehouseLocationId(int locationId)
        {
            // The location is looked up within the logged-in user's warehouse. This await has no
            // ConfigureAwait(false), so the code below resumes on the caller's context.
            var json = await RequestAsync(String.Format("/inventory/{0}?warehouseId={1}", locationId, App.LoggedInUser.whid), HttpMethodType.Get);
            var items = JsonConvert.DeserializeObject<List<InvItemsRestObject>>(json);
            // Each item is completed with local context: company and warehouse ids, a
            // MoveInventoryItem built from the item, and empty strings in place of a null upc or
            // category, so later code sees strings rather than null.
            foreach (var item in items)
            {
                item.companyid = App.Settings.lastcompanyid;
                item.warehouseId = App.LoggedInUser.whid;
                item.moveItemObj = new MoveInventoryItem(item);
                item.upc = item.upc ?? String.Empty;
                item.category = item.category ?? String.Empty;
            }

           
            // Items whose item master is not in the user's permitted list are dropped. This filter
            // must run after the loop, because it reads the master id through the moveItemObj
            // built there. For example, with permitted ids {4, 9}, items for masters 4, 7 and 9
            // leave 4 and 9.
            var permittedItemMasterIds = ItemMasterDataAccess.GetRestrictedItemMasterIdsForLoggedInUser(true);
            items.RemoveAll(item => !permittedItemMasterIds.Contains(item.moveItemObj.itemMaster.imasterid));
           
            return items;
        }

        public static async Task GetInventory()
        {
            var warehouses = WarehouseDataAccess.GetWarehouses();
            var locations = LocationDataAccess.TotalLocations();
            // Serial inventory is downloaded location by location, one request at a time, for
            // every location of every locally stored warehouse. The number of requests equals the
            // total location count across those warehouses.
            foreach (var warehouse in warehouses)
            {
                var locationsForWarehouse = LocationDataAccess.GetLocationsForWarehouse(warehouse.whid);
                foreach (var location in locationsForWarehouse)
                {
                    await GetSerialInventory(location.ilid, warehouse.whid).ConfigureAwait(false);
                }
            }

        }

        public static async Task GetInventoryAsync()
        {
            // Delegates to GetInventoryOld, the per-warehouse download, not to GetInventory's
            // per-location serial download.
            await GetInventoryOld();
        }

        private static async Task GetSerialInventory(int invLocationId, int warehouseId)
        {
            // New API, filtered by warehouse and location. The list sits under the wrapper's
            // inventory property and is saved offline, keyed by the same location and warehouse.
            var json = await RequestAsync(String.Format("/inventory/serials?warehouseId={0}&locationId={1}", warehouseId, invLocationId), HttpMethodType.Get, false, true).ConfigureAwait(false);
            var items = JsonConvert.DeserializeObject<InvItemsRestObjectList>(json).inventory;

            OfflineManager.SaveInvItemSerialsOffline(items, invLocationId, warehouseId);
        }


        public static async Task<List<CustomerOrder>> GetCustomerOrdersAsync(string status, bool includeAllocation = false, bool includeItems = false, bool includeAllWarehouses = false)
        {
            // Booleans are sent using bool.ToString(), giving "True" or "False" in the query;
            // status is appended as passed.
            var json = await RequestAsync("/customerorders" + "?status=" + status + "&includeAllocation=" + includeAllocation.ToString() + "&includeItems=" + includeItems.ToString() + "&includeAllWarehouses=" + includeAllWarehouses.ToString(), HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<List<CustomerOrder>>(json);
        }

        public static async Task<int> GetCustomerOrdersCountAsync(string status, bool partiallyAllocated = false)
        {
            var json = await RequestAsync("/customerorders/count" + "?status=" + status + "&partiallyAllocated=" + partiallyAllocated.ToString(), HttpMethodType.Get).ConfigureAwait(false);
            // The count endpoint returns an object rather than a bare number, so the value is read
            // from RestCount.Count.
            var obj = JsonConvert.DeserializeObject<RestCount>(json);

            return obj.Count;
        }

        public static async Task<CustomerOrder> GetCustomerOrderByIdAsync(int id)
        {
            var json = await RequestAsync("/customerorders/" + id.ToString(), HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<CustomerOrder>(json);
        }

        public static async Task<UserMini> GetPickClaimCustomerOrderByIdAsync(int id)
        {
            var json = await RequestAsync("/customerorders/" + id.ToString() + "/claim", HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<UserMini>(json);
        }


        public static async Task<UserMini> ClaimCustomerOrderByIdAsync(int id, int userid = 0)
        {
            // The body identifies the claiming user by id plus that user's stored securekey and
            // mobiletoken, read from local data. userid defaults to 0, so the local user store
            // must hold a row for whatever id is passed.
            var user = UserDataAccess.GetUser(userid);
            var json = JsonConvert.SerializeObject(new { userid = userid, ids = new { userid, user.securekey, user.mobiletoken } });

            json = await RequestAsync("/customerorders/" + id.ToString() + "/claim", HttpMethodType.Put, false, false, json).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<UserMini>(json);
        }

        public static async Task<UserMini> UnClaimCustomerOrderByIdAysnc(int id)
        {
            // Unclaiming is a DELETE on the same claim path, and the reply is parsed as a
            // UserMini.
            var json = await RequestAsync("/customerorders/" + id.ToString() + "/claim", HttpMethodType.Delete).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<UserMini>(json);
        }

        public static async Task<OrderCount> GetCustomerOrderCountsByIdAsync(int id)
        {
            var json = await RequestAsync("/customerorders/" + id.ToString() + "/counts", HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<OrderCount>(json);
        }

        public static async Task<List<CustomerOrderItem>> GetCustomerOrderItemsByIdAsync(int id)
        {
            var json = await RequestAsync("/customerorders/" + id.ToString() + "/items", HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<List<CustomerOrderItem>>(json);
        }

        public static async Task<List<CustomerOrderItemAllocation>> GetCustomerOrderAllocationByIdAsync(int id)
        {
            // Pick lines come from the items/pick path. They are sorted by location name, and each
            // is then decorated with local item-master data.
            var json = await RequestAsync("/customerorders/" + id.ToString() + "/items/pick", HttpMethodType.Get).ConfigureAwait(false);

            var items = JsonConvert.DeserializeObject<List<CustomerOrderItemAllocation>>(json);
            // OrderBy is a stable sort, so lines sharing a location name keep the server's order.
            items = items.OrderBy(orderedItem => orderedItem.Location.Name).ToList();
            // Item masters are loaded once and matched per line with a linear Find on imasterid.
            // Lines whose master is not stored locally keep their user fields as received.
            var masters = ItemMasterDataAccess.GetItemMasters(true);
            foreach (var item in items)
            {

                var itemMaster = masters.Find(iMaster => iMaster.imasterid == item.ItemMaster.IMasterId);
                if (itemMaster != null)
                {
                    item.Userfield1 = itemMaster.userfield1;
                    item.Userfield2 = itemMaster.userfield2;
                    item.Userfield3 = itemMaster.userfield3;
                    item.Userfield4 = itemMaster.userfield4;
                    item.Userfield5 = itemMaster.userfield5;
                }
                // The line quantity is what is already picked plus what is still allocated; for
                // example, 2 picked and 3 allocated give 5.
                item.LineItemQuantity = item.PickedQuantity + item.AllocatedQuantity;
            }
            return items;
        }

        public static async Task<List<CustomerOrderItemAllocation>> PickCustomerOrderByIdAsync(int id, List<CustomerOrderItemPick> items)
        {
            // The pick list is PUT to the same items/pick path. The reply is parsed as the updated
            // allocation list, without the sorting and enrichment done in the GET above.
            var json = JsonConvert.SerializeObject(items);

            json = await RequestAsync("/customerorders/" + id.ToString() + "/items/pick", HttpMethodType.Put, false, false, json).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<List<CustomerOrderItemAllocation>>(json);
        }


        public static async Task<List<TransferOrder>> GetTransferOrdersAsync(string status, bool includeAllocation = false, bool includeItems = false, bool includeAllWarehouses = false)
        {
            // The transfer-order methods from here mirror the customer-order ones above, against
            // the old API's transferorders paths.
            var json = await RequestAsync("/transferorders" + "?status=" + status + "&includeAllocation=" + includeAllocation.ToString() + "&includeItems=" + includeItems.ToString() + "&includeAllWarehouses=" + includeAllWarehouses.ToString(), HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<List<TransferOrder>>(json);
        }

        public async static Task<int> GetTransferOrdersCountAysnc(string status, bool partiallyAllocated = false)
        {
            var json = await RequestAsync("/transferorders/count" + "?status=" + status + "&partiallyAllocated=" + partiallyAllocated.ToString(), HttpMethodType.Get).ConfigureAwait(false);
            var obj = JsonConvert.DeserializeObject<RestCount>(json);

            return obj.Count;

        }

        public static async Task<TransferOrder> GetTransferOrderByIdAsync(int id)
        {
            var json = await RequestAsync("/transferorders/" + id.ToString(), HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<TransferOrder>(json);
        }


        public static async Task<UserMini> GetPickClaimTransferOrderByIdAsync(int id)
        {
            var json = await RequestAsync("/transferorders/" + id.ToString() + "/claim", HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<UserMini>(json);
        }

        public static async Task<UserMini> ClaimTransferOrderByIdAsync(int id, int userid = 0)
        {
            var user = UserDataAccess.GetUser(userid);
            // Same claim body as the customer-order version, so the user row for userid must exist
            // locally.
            var json = JsonConvert.SerializeObject(new { userid = userid, ids = new { userid, user.securekey, user.mobiletoken } });

            json = await RequestAsync("/transferorders/" + id.ToString() + "/claim", HttpMethodType.Put, false, false, json).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<UserMini>(json);
        }

        public static async Task<UserMini> UnClaimTransferorderByIdAsync(int id)
        {
            var json = await RequestAsync("/transferorders/" + id.ToString() + "/claim", HttpMethodType.Delete).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<UserMini>(json);
        }

        public static async Task<OrderCount> GetTransferOrderCountsByIdAsync(int id)
        {
            var json = await RequestAsync("/transferorders/" + id.ToString() + "/counts", HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<OrderCount>(json);
        }

        public static async Task<List<TransferOrderItem>> GetTransferOrderItemsByIdAsync(int id)
        {
            var json = await RequestAsync("/transferorders/" + id.ToString() + "/items", HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<List<TransferOrderItem>>(json);
        }

        public static async Task<List<TransferOrderItemAllocation>> GetTransferOrderAllocationByIdAsync(int id)
        {
            // Same sorting, item-master enrichment and quantity sum as
            // GetCustomerOrderAllocationByIdAsync, applied to transfer-order lines.
            var json = await RequestAsync("/transferorders/" + id.ToString() + "/items/pick", HttpMethodType.Get).ConfigureAwait(false);

            var items = JsonConvert.DeserializeObject<List<TransferOrderItemAllocation>>(json);
            items = items.OrderBy(orderedItem => orderedItem.Location.Name).ToList();
            var masters = ItemMasterDataAccess.GetItemMasters(true);
            foreach (var item in items)
            {

                var itemMaster = masters.Find(iMaster => iMaster.imasterid == item.ItemMaster.IMasterId);
                if (itemMaster != null)
                {
                    item.Userfield1 = itemMaster.userfield1;
                    item.Userfield2 = itemMaster.userfield2;
                    item.Userfield3 = itemMaster.userfield3;
                    item.Userfield4 = itemMaster.userfield4;
                    item.Userfield5 = itemMaster.userfield5;
                }
                item.LineItemQuantity = item.PickedQuantity + item.AllocatedQuantity;
            }
            return items;
        }

        public static async Task<List<TransferOrderItemAllocation>> PickTransferOrderByIdAsync(int id, List<TransferOrderItemPick> items)
        {
            var json = JsonConvert.SerializeObject(items);

            json = await RequestAsync("/transferorders/" + id.ToString() + "/items/pick", HttpMethodType.Put, false, false, json).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<List<TransferOrderItemAllocation>>(json);
        }


        /*
         * Receive TO
         */

        /// <summary>
        /// Return the number of pages TO request pages there are
        /// </summary>
        /// <returns></returns>
        public static async Task<int> GetTotalPagesForTransferOrderCount()
        {
            // Asks the new API's transfer-orders listing (hyphenated path, unlike the old API's
            // transferorders) for one page of 100 open orders, only to read meta.totalPages.
            var jsonString = await RequestAsync("/transfer-orders/?open=true&perPage=100", HttpMethodType.Get, false, true).ConfigureAwait(false);
            var obj = JsonConvert.DeserializeObject(jsonString) as Newtonsoft.Json.Linq.JObject;
            int returnValue = 0;
            // A body that does not parse to a JSON object gives 0 pages. This includes the empty
            // string returned when no user is logged in, and GetReceivableTransferOrders turns 0
            // pages into an empty list.
            if (obj != null)
                returnValue = (int)obj["meta"]["totalPages"];
            return returnValue;
        }

        /// <summary>
        /// This method gets all of the receivable transfer orders.
        /// It requests the given number of pages in parallel.
        /// </summary>
        /// <param name="forWhid"></param>
        /// <returns></returns>
        public static async Task<List<TransferOrderReceive>> GetReceivableTransferOrders(int forWhid = 0, int totalPages = 1, bool includeShippedCount = true)
        {
            // One request per page, from 1 to totalPages, is started at once and all are awaited
            // together. Task.WhenAll returns results in page order, so flattening keeps the
            // server's paging order. A totalPages of 0 makes the range and the result empty, and a
            // negative value makes Enumerable.Range throw.
            List<TransferOrderReceive> receiveOrders = (await Task.WhenAll(Enumerable.Range(1, totalPages).Select(async page =>
            {
                var jsonString = await RequestAsync($"/transfer-orders/?open=true&perPage=100&page={page}&includeItemShippedCount={includeShippedCount.ToString().ToLower()}", HttpMethodType.Get, false, true).ConfigureAwait(false);
                // A page that deserializes to null or lacks the list contributes nothing, instead
                // of failing the whole set.
                return JsonConvert.DeserializeObject<TransferOrderReceiveList>(jsonString)?.TransferOrderReceives ?? new List<TransferOrderReceive>();
            }))).SelectMany(x => x).ToList();

            // A forWhid of 0 or less keeps orders for all destinations; a positive value keeps
            // only orders whose destination warehouse matches.
            if (forWhid > 0)
                receiveOrders.RemoveAll(o => o.DestinationWarehouse.WarehouseId != forWhid);

            return receiveOrders;
        }


        public static async Task<TransferOrder> ReceiveTransferOrder(List<TransferOrderItemReceiveExtra> toItems, int transferOrderId, int locationId, bool stageLocationId = false)
        {
            string json = null;
            // Each item is converted one-to-one into the wire shape. With stageLocationId, the
            // same location id is sent both as stagingLocation and as locationId.
            var returnTOItems = new TransferOrderReceiveItem[toItems.Count];
            for (int i = 0; i < toItems.Count; i++)
            {
                returnTOItems[i] = new TransferOrderReceiveItem(toItems[i]);
            }

            if (stageLocationId)
            {
                json = JsonConvert.SerializeObject(new
                {
                    stagingLocation = locationId,
                    locationId = locationId,
                    transferOrderItems = returnTOItems
                });
            }
            else
            {
                json = JsonConvert.SerializeObject(new
                {
                    locationId = locationId,
                    transferOrderItems = returnTOItems
                });
            }

            // New API PUT to the order's receive path. The body carries one location for all
            // items, unlike ReceiveTransferOrderMVVM, which splits them by location.
            return JsonConvert.DeserializeObject<TransferOrder>(await RequestAsync($"/transfer-orders/{transferOrderId}/receive", HttpMethodType.Put, false, true, json)
                .ConfigureAwait(false));
        }


        public static async Task<TransferOrder> ReceiveTransferOrderMVVM(List<TransferOrderItemReceiveExtra> toItems, int transferOrderId, bool stageLocationId = false)
        {
            // Items are grouped by location, then by transfer-order item, and each inner group is
            // merged into one wire item built from its first member. The initializer then
            // overrides quantity with the sum of ReceivedQuantity, and overrides serialNumbers
            // with the comma-separated lists split, trimmed, stripped of empties and de-duplicated
            // ignoring case. For example, two rows for item 7 at location 3, with quantities 2 and
            // 1 and serials "A, b" and "B,C", become one item with quantity 3 and serials A, b, C.
            var groupedItems = toItems
    .GroupBy(x => x.LocationId)
    .ToDictionary(
        g => g.Key,
        g => g.GroupBy(x => x.TransferOrderItemId)
              .Select(itemGroup => new TransferOrderReceiveItem(itemGroup.First()) // Assumes constructor takes an item and initializes from it
              {
                  quantity = itemGroup.Sum(x => x.ReceivedQuantity),
                  serialNumbers = itemGroup.Where(x => !string.IsNullOrEmpty(x.SerialNumbers))
                                           .SelectMany(x => x.SerialNumbers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                                           .Distinct(StringComparer.OrdinalIgnoreCase)
                                           .ToArray()
              }).ToList());



            TransferOrder lastTransferOrder = null;
            // One PUT is sent per location, sequentially, and only the last reply is kept and
            // returned. An empty input sends nothing and returns null. If a later request fails,
            // earlier locations have already been received on the server.
            foreach (var transferGroup in groupedItems)
            {
                var locationId = transferGroup.Key;
                var returnTOItems = transferGroup.Value;

                object jsonObject = null; 
                // The staging variant repeats the location id as stagingLocation, as in
                // ReceiveTransferOrder.
                if (!stageLocationId)
                {
                    jsonObject = new
                    {
                        locationId = locationId,
                        transferOrderItems = returnTOItems
                    };
                }
                else
                {
                    jsonObject = new
                    {
                        stagingLocation = locationId,
                        locationId = locationId,
                        transferOrderItems = returnTOItems
                    };
                }

                string json = JsonConvert.SerializeObject(jsonObject);
                lastTransferOrder = JsonConvert.DeserializeObject<TransferOrder>(await RequestAsync($"/transfer-orders/{transferOrderId}/receive", HttpMethodType.Put, false, true, json).ConfigureAwait(false));

            }


            
            return lastTransferOrder;
        }



        /// <summary>
        /// Create a new frame in for a transfer order
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static async Task<TransferOrderResponse> CreateTransferOrderRequest(TransferOrderRequest request)
        {
            TransferOrderResponse order = null;
            try
            {
                // Without items, only the header fields, offlineItems and notes are serialized, so
                // the body has no items property at all. With items, the whole request object is
                // sent.
                var json = request.items == null || request.items.Count == 0 ? JsonConvert.SerializeObject(
                new
                {
                    originWarehouseId = request.originWarehouseId,
                    originWarehouseName = request.originWarehouseName,
                    destinationWarehouseId = request.destinationWarehouseId,
                    destinationWarehouseName = request.destinationWarehouseName,
                    requiredBy = request.requiredBy,
                    offlineItems = request.offlineItems,
                    notes = request.notes
                }) : JsonConvert.SerializeObject(request);

                // New API POST. A non-success status becomes ApiException, which the general
                // handler below reports, and the method then returns null.
                var orderResponse = await RequestAsync("/transfer-orders/", HttpMethodType.Post, false, true, json).ConfigureAwait(false);

                order = JsonConvert.DeserializeObject<TransferOrderResponse>(orderResponse);
            }
            catch (OfflineException ex)
            {

                // Offline: the request is stored locally only when it has offline items, marked
                // with "--" in place of a server id. Requests without offline items are not
                // stored, and null is returned. A failure to save is reported, not thrown.
                if (request.offlineItems != null && request.offlineItems.Count != 0)
                {

                    request.TransferOrderId = "--";
                    try
                    {
                        TransferOrderRequestDataAccess.SaveTransferOrderRequest(request);
                    }
                    catch (Exception ey)
                    {
                        await App.ReportException(ey, "Failed To Save Order Offline");
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure, including ApiException and JSON errors, is reported and
                // swallowed, so callers detect failure here only by a null result.
                await App.ReportException(e, "Failed To save order");
            }

            return order;
        }

        public static async Task<TransferOrderResponse> EditTransferOrderRequest(Core.Data.TransferOrderReceiveOffline order, List<TransferOrderRequestItem> items = null, List<OfflineTransferOrderRequestItems> offlineItemsForCatch = null)
        {

            TransferOrderResponse orderResponse = null;
            try
            {

                // The edit is rebuilt as a full TransferOrderRequest from the offline record.
                // RequiredBy is converted by formatting it with ToString and parsing the text back
                // with DateTime.Parse.
                TransferOrderRequest request = new TransferOrderRequest
                {
                    originWarehouseId = order.OriginWarehouseId,
                    originWarehouseName = order.OriginWarehouseName,
                    destinationWarehouseId = order.DestinationWarehouseId,
                    destinationWarehouseName = order.DestinationWarehouseName,
                    requiredBy = DateTime.Parse(order.RequiredBy.ToString()),
                    items = items,
                    notes = order.Notes,
                };
                var json = JsonConvert.SerializeObject(request);

                // expectedStatusCode is set, so an error status does not throw; the body comes
                // back as text and is checked below.
                var orderResponseString = await RequestAsync("/transfer-orders/" + order.TransferOrderId.ToString(), HttpMethodType.Put, true, true, json);

                orderResponse = JsonConvert.DeserializeObject<TransferOrderResponse>(orderResponseString);

                // A reply whose TransferOrderId is 0 or less is treated as an error and reparsed
                // as ErrorResponse. A null reply makes the lifted comparison false and is returned
                // as null. The ApiException thrown here is caught by the general handler below and
                // reported, and the method then returns the parsed reply rather than throwing.
                if (orderResponse?.TransferOrderId <= 0)
                {
                    ErrorResponse error = JsonConvert.DeserializeObject<ErrorResponse>(orderResponseString);
                    throw new ApiException(error.Message, error.Code, error.Parameter);
                }
            }
            catch (OfflineException ex)
            {
                // Offline is the one failure passed on to the caller, as a new OfflineException.
                throw new OfflineException();

            }
            catch (Exception e)
            {

                await App.ReportException(e, "Failed To Save Edited Transer Order Request");
            }
            return orderResponse;
        }

        public static async Task<TransferOrderResponse> CancelTransferOrders(int transferOrderId, EditedOfflineTransferOrderRequest edit)
        {
            // The cancel body carries only the acting user's id and name.
            var editRequest = new
            {
                user = new
                {
                    userId = edit.userId,
                    userName = edit.userName
                }
            };
            TransferOrderResponse orderResponse = new TransferOrderResponse();
            var json = JsonConvert.SerializeObject(editRequest);
            // expectedStatusCode is set, so an error status returns its body. There is no handler
            // in this method, so the ApiException raised for a non-positive id reaches the caller.
            var orderResponseString = await RequestAsync($"/transfer-orders/" + transferOrderId.ToString() + "/cancel", HttpMethodType.Put, true, true, json);
            orderResponse = JsonConvert.DeserializeObject<TransferOrderResponse>(orderResponseString);
            if (orderResponse.TransferOrderId <= 0)
            {
                ErrorResponse error = JsonConvert.DeserializeObject<ErrorResponse>(orderResponseString);
                throw new ApiException(error.Message, error.Code, error.Parameter);
            }

            return orderResponse;

        }


        public static async Task<List<Order>> GetOrdersAysnc(string status, bool includeAllocation = false, bool includeItems = false, bool includeAllWarehouses = false)
        {
            // Both requests are started before either is awaited, so they run concurrently; the
            // awaits below then collect them in turn.
            var customerOrdersTask = GetCustomerOrdersAsync(status, includeAllocation, includeItems, includeAllWarehouses);
            var transferOrdersTask = GetTransferOrdersAsync(status, includeAllocation, includeItems, includeAllWarehouses);

            var customerOrders = await customerOrdersTask;
            var transferOrders = await transferOrdersTask;

            // Transfer orders are added first and customer orders after, each wrapped in Order. A
            // null list from either side counts as empty.
            var ordersToReturn = new List<Order>();


            if (transferOrders == null)
                transferOrders = new List<TransferOrder>();

            foreach (var transferOrder in transferOrders)
            {
                var order = new Order(transferOrder);

                ordersToReturn.Add(order);
            }




            foreach (var customerOrder in customerOrders ?? new List<CustomerOrder>())
            {
                var order = new Order(customerOrder);

                ordersToReturn.Add(order);
            }


            return ordersToReturn;
        }

        public static async Task<int> GetOrdersCountAsync(string status)
        {
            try
            {
                // The two counts are fetched one after the other and added; for example, 4
                // customer and 2 transfer orders give 6. If either reports offline, the whole
                // total comes from the local store instead.
                var customerOrdersCount = await GetCustomerOrdersCountAsync(status).ConfigureAwait(false);
                var transferOrdersCount = await GetTransferOrdersCountAysnc(status).ConfigureAwait(false);

                return (customerOrdersCount + transferOrdersCount);
            }
            catch (OfflineException)
            {
                return OfflineManager.GetOrdersCount();
            }
        }

        public static async Task<OrderCount> GetOrderCountsByIdAsync(int customerOrderId, int transferOrderId)
        {
            // A positive customer-order id takes precedence; otherwise the transfer-order id is
            // used as given, even when it is 0.
            if (customerOrderId > 0)
            {
                return await GetCustomerOrderCountsByIdAsync(customerOrderId).ConfigureAwait(false);
            }
            else
            {
                return await GetTransferOrderCountsByIdAsync(transferOrderId).ConfigureAwait(false);
            }
        }

        //normal cycle counts
        public static async Task<List<CycleCountNewRest>> GetCycleCountsNewApiAsync(bool completed = false, bool expectedStatusCode = false)
        {
            // New API cycle counts filtered to type normal, with the list read from the CCList
            // wrapper.
            var json = await RequestAsync("/cycle-counts/?type=normal", HttpMethodType.Get, expectedStatusCode, useNewApi: true).ConfigureAwait(false);

            var cclist = JsonConvert.DeserializeObject<CCList>(json);
            return cclist.CycleCounts;
        }

        public static async Task<List<CycleCount>> GetCycleCountsAsync(bool expectedStatusCode = false, bool includeLocations = false)
        {

            // Old API list, optionally including locations. With expectedStatusCode set, an error
            // body is returned instead of throwing, and it is inspected below.
            var json = await RequestAsync("/cyclecounts/" + "?includeLocations=" + includeLocations.ToString(), HttpMethodType.Get, expectedStatusCode).ConfigureAwait(false);

            // In that mode the result is only a signal: a body whose text contains "401" gives an
            // empty list, and any other body gives null.
            if (expectedStatusCode)
            {
                var jsonObject = JsonConvert.DeserializeObject(json);
                var str = jsonObject.ToString();
                if (str.Contains("401"))
                {
                    return new List<CycleCount>();
                }
                return default(List<CycleCount>);
            }


            return JsonConvert.DeserializeObject<List<CycleCount>>(json);
        }

        public static async Task<CycleCount> CreateCycleCount(List<int> locationIds, int claimerId)
        {
            // The body lists the chosen locations, the claiming user and a fixed source tag, and
            // is POSTed to the old API.
            var json = JsonConvert.SerializeObject(
            new
            {
                locations = locationIds.ToArray(),
                claimerId = claimerId,
                source = "ZENMOBILE"
            });

            var jsonResponse = await RequestAsync("/cyclecounts/", HttpMethodType.Post, false, false, json);

            return JsonConvert.DeserializeObject<CycleCount>(jsonResponse);
        }

        public static async Task<int> GetCycleCountsCountAsync()
        {
            try
            {
                // Falls back to the locally stored cycle-count count when offline; other errors
                // propagate.
                var json = await RequestAsync("/cyclecounts/count", HttpMethodType.Get).ConfigureAwait(false);
                var obj = JsonConvert.DeserializeObject<RestCount>(json);

                return obj.Count;
            }
            catch (OfflineException)
            {
                return OfflineManager.GetCycleCountsCount();
            }
        }

        public static async Task<CycleCount> GetCycleCountByIdAsync(int id)
        {
            var json = await RequestAsync("/cyclecounts/" + id.ToString(), HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<CycleCount>(json);
        }

        public static async Task<UserMini> ClaimCycleCountAsync(int id, int userid = 0)
        {
            var user = UserDataAccess.GetUser(userid);
            var json = JsonConvert.SerializeObject(new { userid = userid, ids = new { userid, user.securekey, user.mobiletoken } });

            json = await RequestAsync("/cyclecounts/" + id.ToString() + "/claim", HttpMethodType.Put, false, false, json).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<UserMini>(json);
        }

        public static async Task<UserMini> UnClaimCycleCountAsync(int id)
        {
            var json = await RequestAsync("/cyclecounts/" + id.ToString() + "/claim", HttpMethodType.Delete).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<UserMini>(json);
        }

        public static async Task<List<CycleCountLocation>> GetCycleCountLocationsByIdAsync(int id)
        {
            var json = await RequestAsync("/cyclecounts/" + id.ToString() + "/locations", HttpMethodType.Get).ConfigureAwait(false);

            var locations = JsonConvert.DeserializeObject<List<CycleCountLocation>>(json);

            // Each location from the server is mirrored locally. A location already saved offline
            // has the server data merged into its offline record and its items updated; a new one
            // is saved as claimed. The server list itself is returned unchanged.
            foreach (var restLocation in locations)
            {
                var savedOffline = CycleCountLocationCountDataAccess.IsCycleCountLocationSavedOffline(restLocation.CycleCountLocationId);
                if (savedOffline)
                {
                    var offlineLocation = CycleCountLocationCountDataAccess.GetOfflineCycleCountLocation(restLocation.CycleCountLocationId, id);
                    offlineLocation = CycleCountLocationCountDataAccess.ConvertCycleCountLocationToOffline(restLocation, offlineLocation);

                    CycleCountLocationCountDataAccess.UpdateOfflineCycleCountLocation(offlineLocation, restLocation.Items);
                }
                else
                {
                    CycleCountLocationCountDataAccess.SaveClaimedCycleCountLocation(restLocation);
                }

            }
            return locations;
        }

        public static async Task<CycleCountLocation> GetCycleCountLocationAsync(int ccid, int id)
        {
            var json = await RequestAsync("/cyclecounts/" + ccid.ToString() + "/locations/" + id.ToString(), HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<CycleCountLocation>(json);
        }

        public static async Task ProcessCycleCountLocationAsync(int ccid, int id, List<CycleCountItemCount> items)
        {
            // Counted items are PUT with the source tag. The reply is ignored, so success is
            // signalled only by the absence of an exception.
            var json = JsonConvert.SerializeObject(new { items, source = "ZENMOBILE" });
            await RequestAsync("/cyclecounts/" + ccid.ToString() + "/locations/" + id.ToString(), HttpMethodType.Put, false, false, json).ConfigureAwait(false);
        }

        public static async Task<CycleCount> UpdateNotifyEmailAsync(int ccid, string notifyEmail)
        {
            // The anonymous object gives the JSON property the name notifyEmail, and the reply is
            // parsed as the updated cycle count.
            var json = JsonConvert.SerializeObject(new { notifyEmail });
            var data = await RequestAsync("/cyclecounts/" + ccid.ToString() + "/notifyemail", HttpMethodType.Put, false, false, json).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<CycleCount>(data);
        }

        public static async Task<string> RemoveCycleCountLocationAsync (int ccid, int id)
        {
            // DELETE on the location's path; the raw reply is returned to the caller.
            var json = JsonConvert.SerializeObject(new { source = "ZENMOBILE" });
            var data = await RequestAsync("/cyclecounts/" + ccid.ToString() + "/locations/" + id.ToString(), HttpMethodType.Delete, false, false, json).ConfigureAwait(false);
            return data;
        }

        public static async Task<List<InvItemsRestObject>> GetItemsAsync(int Page = 0, int PerPage = 15)
        {
            // Old API item page, ordered by SKU; Page defaults to 0 and PerPage to 15.
            var json = await RequestAsync("/items?" + "&page=" + Page.ToString() + "&perpage=" + PerPage.ToString() + "&order_by=SKU", HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<List<InvItemsRestObject>>(json);
        }

        public static async Task<List<InventoryItemLocation>> GetItemLocationsAsync(int imasterid)
        {
            var json = await RequestAsync("/inventory/" + imasterid.ToString() + "/locations", HttpMethodType.Get).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<List<InventoryItemLocation>>(json);
        }

        public static async Task<List<InventoryStockAdjustItem>> GetItemLocationsSplitAsync(int imasterid)
        {
            // Split location entries for an item master are fetched, and each entry is then given
            // the id of a local InvItem in OfflineInvItemId.
            var json = await RequestAsync("/inventory/" + imasterid.ToString() + "/locations/split", HttpMethodType.Get).ConfigureAwait(false);
            var stockItems = new List<InventoryStockAdjustItem>();
            // A parse failure is swallowed and leaves the list empty, so the method then returns
            // no entries.
            try
            {
                stockItems = JsonConvert.DeserializeObject<List<InventoryStockAdjustItem>>(json);
            }
            catch (Exception ex)
            {
            }
            
            // An entry already in local inventory just copies its offline id. Any other entry gets
            // a new temporary local row built from it.
            foreach (var item in stockItems)
            {
                var invItem = InventoryDataAccess.GetInvItemByInvItemId(item.InvItemId);
                if (invItem != null)
                {

                    item.OfflineInvItemId = invItem.offlineinvitemid;
                    continue;
                }
                else
                {
                    // The item master must exist locally, because its price is read for
                    // purchasedprice.
                    var iMaster = ItemMasterDataAccess.GetItemMasterById(item.IMasterId);
                    // The new row is marked delivered, accepted and put away, with stock equal to
                    // the entry's Expected value, unpicked, and temp set to 1. datelost is the
                    // year-one date, the same value as DateTime.MinValue.
                    invItem = new InvItem()
                    {
                        invitemid = item.InvItemId,
                        whid = App.LoggedInUser.whid,
                        imasterid = item.IMasterId,
                        deliveredquantity = item.Expected,
                        datedelivered = DateTime.UtcNow,
                        expirydate = item.ExpiryDate,
                        putaway = 1,
                        accepted = 1,
                        stockquantity = item.Expected,
                        invlocationid = Convert.ToInt32(item.LocationId),
                        targetlocationid = Convert.ToInt32(item.TargetLocationId),
                        purchasedprice = iMaster.imasterprice,
                        lotnumber = item.LotNumber,
                        picked = 0,
                        pickedbyuserid = 0,
                        datelost = DateTime.Parse("0001-01-01 00:00:00"),
                        temp = 1
                    };

                    // The insert returns the local id, which is written back onto the entry.
                    var offlineId = InventoryDataAccess.InsertNewInvItem(invItem);
                    item.OfflineInvItemId = offlineId;
                }
                
            }
            return stockItems;
        }

        public static async Task<Dictionary<Tuple<int, int>, List<Serial>>> GetAvailableSerialsForCustomerOrder(int coid)
        {
            var json = await RequestAsync("/serials?customer_order=" + coid.ToString(), HttpMethodType.Get).ConfigureAwait(false);
            var serials = JsonConvert.DeserializeObject<List<AvailableSerials>>(json);

            // Serial groups are keyed by item master and location. A repeated key appends to the
            // list stored for the first group with that key, so that list object from the response
            // is extended in place. For example, groups (5,2)[a], (5,2)[b] and (6,2)[c] give two
            // keys: (5,2) with a and b, and (6,2) with c.
            var ret = new Dictionary<Tuple<int, int>, List<Serial>>();
            foreach (var s in serials)
            {
                var t = new Tuple<int, int>(s.ItemMasterId, s.LocationId);
                if (ret.ContainsKey(t))
                {
                    ret[t].AddRange(s.Serials);
                }
                else
                {
                    ret.Add(t, s.Serials);
                }
            }
            return ret;
        }

        public static async Task<Dictionary<Tuple<int, int>, List<Serial>>> GetAvailableSerialsForTransferOrder(int toid)
        {
            // Same grouping as the customer-order version, applied to a transfer order's serials.
            var json = await RequestAsync("/serials?transfer_order=" + toid.ToString(), HttpMethodType.Get).ConfigureAwait(false);
            var serials = JsonConvert.DeserializeObject<List<AvailableSerials>>(json);

            var ret = new Dictionary<Tuple<int, int>, List<Serial>>();
            foreach (var s in serials)
            {
                var t = new Tuple<int, int>(s.ItemMasterId, s.LocationId);
                if (ret.ContainsKey(t))
                {
                    ret[t].AddRange(s.Serials);
                }
                else
                {
                    ret.Add(t, s.Serials);
                }
            }
            return ret;
        }

        /* 
         * ADDITIONAL FOR AUTH (Mobile)
         */

        /// <summary>
        /// change your warehouse in the api. (Essentially same as frontend)
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="whid"></param>
        /// <returns></returns>
        public static async Task<string> ChangeWarehouse(int userId, int whid)
        {
            // PUT with no body on the old API; the raw reply is returned.
            var jsonString = await RequestAsync("/users/" + userId + "/changewarehouse/" + whid, HttpMethodType.Put).ConfigureAwait(false);
            return jsonString;

        }





        /* 
         * NEW ADDITIONAL FOR AUTH (Mobile)
         */


        /*  
         *  mobile SSO login with the new backend authentication, using the identity token
         */
        public static async Task<ZenSessionResponse> ssoMobileLogin(string identityToken, string nonce)
        {
            string subdomain = App.Settings.webserviceurl.Split('.')[0].Split('/')[2];

            // The token and nonce travel in the query string of a public GET with no path prefix.
            var sessionUrl = $"api/auth/sso/mobile?subdomain={subdomain}&idToken={identityToken}&nonce={nonce}";

            try
            {
                // usePublicApi lets this run with no logged-in user, and it sends an empty
                // SecureKey header.
                var jsonString = await RequestAsync(sessionUrl, HttpMethodType.Get, false, false, "", true).ConfigureAwait(false);

                // Check if response is HTML instead of JSON
                if (string.IsNullOrEmpty(jsonString) || jsonString.TrimStart().StartsWith("<"))
                {
                    // Up to the first 500 characters of the body are reported. The caller gets a
                    // response carrying only an error message rather than an exception, and an
                    // empty body takes this path too.
                    await App.ReportException(new Exception($"HTML Response Received: {jsonString?.Substring(0, Math.Min(jsonString.Length, 500))}"), "SSO HTML Response");

                    return new ZenSessionResponse
                    {
                        
                        Error = $"Server returned an HTML error page instead of JSON data."
                    };
                }

                return JsonConvert.DeserializeObject<ZenSessionResponse>(jsonString);
            }
            catch (JsonReaderException jsonEx)
            {
                // Every failure, offline included, ends as a ZenSessionResponse with Error set, so
                // callers check Error instead of catching.
                await App.ReportException(jsonEx, "SSO JSON Parse Error");
                return new ZenSessionResponse
                {
                    
                    Error = "Invalid response format from authentication service."
                };
            }
            catch (Exception ex)
            {
                await App.ReportException(ex, "SSO Login Error");
                return new ZenSessionResponse
                {
                   
                    Error = $"Authentication failed. Please try again."
                };
            }
        }


        /* 
         *  mobile login 
         */
        public static async Task<ZenSessionResponse> mobileLogin(string username, string password)
        {
            var json = JsonConvert.SerializeObject(new { username, password });

            // Credentials go in a PUT body on the public path. Unlike the SSO login, failures are
            // not caught here and reach the caller: offline as OfflineException, error statuses as
            // ApiException.
            var jsonString = await RequestAsync("api/auth/mobile", HttpMethodType.Put, false, false, json, true).ConfigureAwait(false);

            return JsonConvert.DeserializeObject<ZenSessionResponse>(jsonString);
        }

        /* 
         *  Gets the sso status based on subdomain
         */
        public static async Task<SSOStatus> GetSSOStatusForSubdomain()
        {
            // Same subdomain extraction as ssoMobileLogin.
            string subdomain = App.Settings.webserviceurl.Split('.')[0].Split('/')[2];

            var jsonString = await RequestAsync("api/auth/sso/status?subdomain=" + subdomain, HttpMethodType.Get, false, false, "", true);
            var ssoResponse = JsonConvert.DeserializeObject<SSOStatusResponse>(jsonString);

            // Only the Status part of the response is returned.
            return ssoResponse.Status;
        }

        /* 
         * Processes the "full/temporarydb" inventory file into the user's account 
         */
        public static async Task ProcessInvDb(string encodedDb, string checkSum)
        {

            // The body pairs the encoded database and its checksum with the current session id as
            // a sync token, the session's user id and the logged-in user's warehouse.
            // App.userSession and App.LoggedInUser must both be set.
            var json = JsonConvert.SerializeObject(
                new
                {
                    authProperties = new { concurrentSyncToken = App.userSession.SessionId, userId = App.userSession.UserId, warehouseId = App.LoggedInUser.whid},
                    encodedDb = encodedDb,
                    checkSum = checkSum,
                    source = "ZENMOBILE"
                });

            // Old API POST authenticated with the user's key; the reply is discarded.
            await RequestAsync("/receiving/process", HttpMethodType.Post, false, false, json);

        }

        /* 
         * NEW Gets the Databases from the API.
         * For normal sync
         */
        public static async Task<ZenDatabases> GetZenDatabases()
        {
            string sessionId = App.userSession.SessionId;
            // The local version of each of the three databases is sent along with the session id.
            int coreVersion = CoreDataAccess.GetVersion();
            int inventoryVersion = InventoryDataAccess.GetVersion();
            int referenceVersion = ReferenceDataAccess.GetVersion();

            // Raises the timeout for the request on the next line only, because ActualRequestAsync
            // resets it to 32 after reading it.
            TimeOutSeconds = 300;
            // oldApiPublic routes this through the old prefix with the session header instead of a
            // key. Request failures propagate, while a parse failure is reported and gives null.
            var jsonString = await RequestAsync($"/users/dbs?sessionId={sessionId}&coreversion={coreVersion}&inventoryversion={inventoryVersion}&referenceversion={referenceVersion}", HttpMethodType.Get, false, false, "", true, true);

            try
            {
                return JsonConvert.DeserializeObject<ZenDatabases>(jsonString);
            }

            catch (Exception ex)
            {
                await App.ReportException(ex, "");
            }

            return null;
        }
        /* 
         * Gets the Reference database individually
         * Do not need to reference the temporary databse anymore
         * For mobile
         */
        public static async Task<ZenDatabases> GetReferenceDb(bool getNext = false)
        {


            string sessionId = App.userSession.SessionId;
            int referenceVersion = ReferenceDataAccess.GetVersion();

            TimeOutSeconds = 300;
            var stopWatch = new Stopwatch();
            stopWatch.Start();


            // Start and completion notices are broadcast through the weak-reference messenger to
            // any listeners.
            WeakReferenceMessenger.Default.Send(new SimpleMessage("Reference database download started"));

            var json = "";



            try
            {
                // getNext goes into the query as "True" or "False". A failed request is swallowed
                // and leaves json empty; JsonConvert then returns null for it, so the caller gets
                // null with no exception and no report.
                json = await RequestAsync($"/users/referencedb?sessionId={sessionId}&referenceversion={referenceVersion}&getNext={getNext}", HttpMethodType.Get, false, false, "", true, true);

            }
            catch (Exception ex)
            {
            }

            try
            {
                // The completion notice is sent before parsing, and sent again at the end if
                // parsing throws, so listeners can receive it twice.
                WeakReferenceMessenger.Default.Send(new SimpleMessage("Reference database download completed"));
                return JsonConvert.DeserializeObject<ZenDatabases>(json);
            }
            catch (Exception ex)
            {

                // Elapsed seconds are measured from just before the request and are sent with the
                // report only when parsing fails.
                stopWatch.Stop();
                var time = stopWatch.Elapsed.TotalSeconds;
                await App.ReportException(ex, "Reference Database Error", time);
            }

            WeakReferenceMessenger.Default.Send(new SimpleMessage("Reference database download completed"));
            stopWatch.Stop();
            return null;

        }
        /* 
         * Gets the Inventory database individually
         * Do not need to reference the temporary databse anymore
         * For mobile
         */
        public static async Task<ZenDatabases> GetInventoryDb(bool getNext = false)
        {

            string sessionId = App.userSession.SessionId;
            int inventoryVersion = InventoryDataAccess.GetVersion();

            TimeOutSeconds = 300;

            WeakReferenceMessenger.Default.Send(new SimpleMessage("Inventory download started"));
            var stopWatch = new Stopwatch();
            stopWatch.Start();


            var json = "";

            try
            {
                // Same flow as GetReferenceDb, for the inventory database: a 300-second timeout,
                // start and completion notices, swallowed request failures, and null on any
                // failure.
                json = await RequestAsync($"/users/inventorydb?sessionId={sessionId}&inventoryversion={inventoryVersion}&getNext={getNext}", HttpMethodType.Get, false, false, "", true, true);
            }
            catch (Exception ex)
            {
            }

            try
            {
                WeakReferenceMessenger.Default.Send(new SimpleMessage("Inventory download completed"));
                return JsonConvert.DeserializeObject<ZenDatabases>(json);
            }
            catch (Exception ex)
            {

                stopWatch.Stop();
                var time = stopWatch.Elapsed.TotalSeconds;
                await App.ReportException(ex, "Inventory Database Error", time);
            }

            stopWatch.Stop();
            WeakReferenceMessenger.Default.Send(new SimpleMessage("Inventory download completed"));
            return null;
        }


        public static async Task<ZenDatabases> GetCoreDb(bool getNext = false)
        {
            string sessionId = App.userSession.SessionId;
            int coreVersion = CoreDataAccess.GetVersion();

            TimeOutSeconds = 300;


            WeakReferenceMessenger.Default.Send(new SimpleMessage("Core download started"));
            var stopWatch = new Stopwatch();
            stopWatch.Start();


            var json = "";


            try
            {
                // Same flow again for the core database, with its own version number and notice
                // texts.
                json = await RequestAsync($"/users/coredb?sessionId={sessionId}&coreversion={coreVersion}&getNext={getNext}", HttpMethodType.Get, false, false, "", true, true);
            }
            catch (Exception ex)
            {
            }

            try
            {
                WeakReferenceMessenger.Default.Send(new SimpleMessage("Core download completed"));
                return JsonConvert.DeserializeObject<ZenDatabases>(json);
            }
            catch (Exception ex)
            {
                stopWatch.Stop();
                var time = stopWatch.Elapsed.TotalSeconds;
                await App.ReportException(ex, "Core Database Error", time);
            }


            stopWatch.Stop();
            WeakReferenceMessenger.Default.Send(new SimpleMessage("Core download completed"));
            return null;
        }
    }
}
