// Stand-in for the company's web service: an ASP.NET Core minimal API on loopback that serves every
// route src/Rest/RestManager.cs calls, does the work on its in-memory state (seeded from seed.json or
// the file given with --seed), and builds the device databases with the app's own table classes.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--seed file.json]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class Program
    {
        public static async Task Main(string[] args) => await WebService.Build(args).RunAsync();
    }

    public static partial class WebService
    {
        /// <summary>Builds the web service; --seed names the JSON file its state starts from.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var seed = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
            var state = State.Load(seed);
            var databases = new Databases(state, Path.Combine(Path.GetTempPath(), "webservice-" + Guid.NewGuid().ToString("N")));
            builder.Services.AddSingleton(state);
            builder.Services.AddSingleton(databases);

            var app = builder.Build();
            app.Use(async (context, next) =>
            {
                try
                {
                    if (!Authenticate(context, state))
                        throw new ApiError(401, "401", "Unauthorized");
                    await next();
                }
                catch (ApiError e)
                {
                    await Write(context, e.Status, new { code = e.Code, message = e.Message, parameter = e.Parameter });
                }
                catch (JsonException e)
                {
                    await Write(context, 400, new { code = "BAD_REQUEST", message = e.Message, parameter = (string)null });
                }
            });
            MapAuthAndSync(app, state, databases);
            MapOrders(app, state);
            MapTransferOrders(app, state);
            MapCycleCounts(app, state);
            MapInventory(app, state);
            return app;
        }

        // ------------------------------------------------------------ transport

        /// <summary>Public calls pass; /services/rest needs the SecureKey header (the database calls the
        /// Auth0Session header or sessionId), /rest needs Basic securekey:mobiletoken with X-ZenMobileAuth.</summary>
        static bool Authenticate(HttpContext context, State state)
        {
            var path = context.Request.Path.Value ?? "";
            lock (state.Lock)
            {
                if (path.StartsWith("/api/auth/") || path.StartsWith("/files/"))
                    return true;
                if (path.StartsWith("/services/rest/users/") && path.EndsWith("db") || path.EndsWith("/users/dbs"))
                {
                    var id = context.Request.Headers["Auth0Session"].FirstOrDefault() ?? context.Request.Query["sessionId"].FirstOrDefault();
                    var session = state.Sessions.FirstOrDefault(s => s.Id == id);
                    context.Items["user"] = session == null ? null : state.User(session.UserId);
                    return session != null;
                }
                if (path.StartsWith("/services/rest/"))
                {
                    var key = context.Request.Headers["SecureKey"].FirstOrDefault();
                    var user = state.Users.FirstOrDefault(u => !string.IsNullOrEmpty(key) && u.SecureKey == key);
                    context.Items["user"] = user;
                    return user != null;
                }
                if (path.StartsWith("/rest/"))
                {
                    var header = context.Request.Headers.Authorization.FirstOrDefault() ?? "";
                    if (!header.StartsWith("Basic ") || context.Request.Headers["X-ZenMobileAuth"].FirstOrDefault() != "1")
                        return false;
                    string pair;
                    try { pair = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
                    catch (FormatException) { return false; }
                    var user = state.Users.FirstOrDefault(u => pair == u.SecureKey + ":" + u.MobileToken);
                    context.Items["user"] = user;
                    return user != null;
                }
            }
            return false;
        }

        static UserRow CurrentUser(HttpContext context) => (UserRow)context.Items["user"];

        static async Task Write(HttpContext context, int status, object body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonConvert.SerializeObject(body));
        }

        static IResult Json(object body) => Results.Content(JsonConvert.SerializeObject(body), "application/json");

        static async Task<JToken> Body(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            var text = await reader.ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JToken.Parse(text);
        }

        static async Task<T> Body<T>(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            var text = await reader.ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? default : JsonConvert.DeserializeObject<T>(text);
        }

        /// <summary>Reads a property of a JSON object whatever the case of its name.</summary>
        static JToken Get(JToken token, string name) =>
            token is JObject o ? o.GetValue(name, StringComparison.OrdinalIgnoreCase) : null;

        static bool Flag(HttpRequest request, string name) =>
            bool.TryParse(request.Query[name].FirstOrDefault(), out var value) && value;
    }
}
