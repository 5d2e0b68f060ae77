// Stand-in for the company's web service: sign-in, sessions, warehouse change, the device databases
// and the upload of receipts.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using Core.Rest;
using Core.Rest.Responses;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static partial class WebService
    {
        static void MapAuthAndSync(WebApplication app, State state, Databases databases)
        {
            app.MapPut("/api/auth/mobile", async (HttpRequest request) =>
            {
                var body = await Body(request);
                var login = (string)Get(body, "username");
                var password = (string)Get(body, "password");
                lock (state.Lock)
                {
                    var user = state.Users.FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase) && u.Password == password);
                    if (user == null)
                        return Json(new ZenSessionResponse { Error = "Invalid username or password" });
                    var session = new Session { Id = Guid.NewGuid().ToString("N"), UserId = user.Id, Created = DateTime.Now };
                    state.Sessions.Add(session);
                    return Json(new ZenSessionResponse { Session = new ZenSession { id = session.Id, userId = user.Id, companyId = state.Company.Id } });
                }
            });

            // Single sign-on is a sign-in service that isn't here: no domain is configured and its login refuses.
            app.MapGet("/api/auth/sso/status", () => Json(new SSOStatusResponse { Status = new SSOStatus { SiteSkin = new SSOSiteSkin() } }));
            app.MapGet("/api/auth/sso/mobile", () => Json(new ZenSessionResponse { Error = "Single sign-on is not available" }));

            app.MapPut("/services/rest/users/{userId:int}/changewarehouse/{warehouseId:int}", (int userId, int warehouseId) =>
            {
                lock (state.Lock)
                {
                    var user = state.User(userId) ?? throw new ApiError(404, "USER_NOT_FOUND", $"User {userId} not found", userId.ToString());
                    if (state.Warehouse(warehouseId) == null || (user.RestrictWarehouses && !user.AllowedWarehouses.Contains(warehouseId)))
                        throw new ApiError(403, "WAREHOUSE_NOT_ALLOWED", $"Warehouse {warehouseId} is not allowed", warehouseId.ToString());
                    user.WarehouseId = warehouseId;
                    state.CoreVersion++;
                    return Json(new UserMini { UserId = user.Id, UserName = user.Name });
                }
            });

            foreach (var kind in new[] { "reference", "core", "inventory" })
            {
                app.MapGet($"/services/rest/users/{kind}db", (HttpRequest request) =>
                {
                    var file = Describe(request, databases, kind, request.Query[kind + "version"].FirstOrDefault(), Flag(request, "getNext"));
                    return Json(kind switch
                    {
                        "reference" => new ZenDatabases { ReferenceData = file },
                        "core" => new ZenDatabases { CoreData = file },
                        _ => new ZenDatabases { InvData = file },
                    });
                });
            }
            app.MapGet("/services/rest/users/dbs", (HttpRequest request) => Json(new ZenDatabases
            {
                ReferenceData = Describe(request, databases, "reference", request.Query["referenceversion"].FirstOrDefault(), false),
                CoreData = Describe(request, databases, "core", request.Query["coreversion"].FirstOrDefault(), false),
                InvData = Describe(request, databases, "inventory", request.Query["inventoryversion"].FirstOrDefault(), false),
            }));
            app.MapGet("/files/{name}", (string name) =>
            {
                var path = databases.FilePath(name);
                return File.Exists(path) ? Results.File(path, "application/gzip") : Results.NotFound();
            });

            app.MapPost("/services/rest/receiving/process", async (HttpContext context) =>
            {
                var body = await Body(context.Request);
                var encoded = (string)Get(body, "encodedDb") ?? throw new ApiError(400, "NO_DATABASE", "encodedDb is missing");
                var gzip = Convert.FromBase64String(encoded);
                var checkSum = Convert.ToHexString(MD5.HashData(gzip)).ToLowerInvariant();
                if (!string.Equals(checkSum, (string)Get(body, "checkSum"), StringComparison.OrdinalIgnoreCase))
                    throw new ApiError(400, "CHECKSUM_MISMATCH", "The upload's checksum doesn't match");
                var userId = (int?)Get(Get(body, "authProperties"), "userId") ?? CurrentUser(context).Id;
                var file = Path.Combine(Path.GetTempPath(), $"upload-{Guid.NewGuid():N}.sqlite");
                using (var input = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
                using (var output = File.Create(file))
                    input.CopyTo(output);
                try
                {
                    var upload = Databases.ReadUpload(file);
                    lock (state.Lock)
                    {
                        if (!state.ProcessedUploads.Add(checkSum))
                            return Json(new { success = true, duplicate = true });
                        ApplyReceipts(state, userId, upload);
                    }
                }
                finally
                {
                    File.Delete(file);
                }
                return Json(new { success = true });
            });
        }

        static ZenDatabaseFile Describe(HttpRequest request, Databases databases, string kind, string clientVersion, bool getNext)
        {
            var (version, file, md5) = databases.Get(kind);
            if (!getNext && int.TryParse(clientVersion, out var have) && have == version)
                return new ZenDatabaseFile { Database = "", MD5 = "" };
            return new ZenDatabaseFile { Database = $"{request.Scheme}://{request.Host}/files/{file}", MD5 = md5 };
        }

        static DateTime? UploadDate(string text) =>
            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date > DateTime.MinValue ? date : null;

        /// <summary>Applies the receipts of an uploaded inventory database: stock and serials arrive at
        /// their locations, purchase-order lines count what was delivered, and a fully received PO closes.</summary>
        static void ApplyReceipts(State state, int userId, (List<Core.Data.Receipt> Receipts, List<Core.Data.ReceivedItem> Items, List<Core.Data.ReceivedSerial> Serials, List<Core.Data.ReceivedNoPoItem> NoPoItems, List<Core.Data.ReceivedNoPoSerial> NoPoSerials) upload)
        {
            foreach (var received in upload.Items)
            {
                var po = state.PurchaseOrders.FirstOrDefault(p => p.Lines.Any(l => l.Id == received.polid));
                var line = po?.Lines.First(l => l.Id == received.polid);
                if (line == null)
                    continue;
                var serials = upload.Serials.Where(s => s.polid == received.polid && s.invlocationid == received.invlocationid).Select(s => s.serialno).ToList();
                line.Received += received.deliveredquantity;
                state.Receive(userId, line.ItemId, received.invlocationid, received.lotnumber, UploadDate(received.expirydate), InSingleUnits(state, line.ItemId, received.delivereduom, received.deliveredquantity), serials, "receipt " + po.Number);
                upload.Serials.RemoveAll(s => s.polid == received.polid && s.invlocationid == received.invlocationid);
                po.Closed = po.Lines.All(l => l.Received >= l.Quantity);
            }
            foreach (var received in upload.NoPoItems)
            {
                var serials = upload.NoPoSerials.Where(s => s.receiptid == received.receiptid && s.imasterid == received.imasterid && s.invlocationid == received.invlocationid).Select(s => s.serialno).ToList();
                var location = received.invtargetlocationid > 0 ? received.invtargetlocationid : received.invlocationid;
                state.Receive(userId, received.imasterid, location, received.lotnumber, UploadDate(received.expirydate), InSingleUnits(state, received.imasterid, received.delivereduom, received.deliveredquantity), serials, "receipt without PO " + received.ponumber);
            }
        }

        /// <summary>A quantity in a pack unit (a BOX of 10) as single units, by the item's unit table.</summary>
        static double InSingleUnits(State state, int itemId, string uom, double quantity)
        {
            var unit = state.Uoms.FirstOrDefault(u => string.Equals(u.Name, uom, StringComparison.OrdinalIgnoreCase));
            return quantity * (state.ItemUoms.FirstOrDefault(u => u.ItemId == itemId && u.UomId == unit?.Id)?.Quantity ?? 1);
        }
    }
}
