// Stand-in for the web services the tool signs in to and fetches from: the password grant, the
// module list and files with their storage blobs, device management and the inventory sheet.
// Everything it serves comes from data.json; registrations and sheet rows are kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class Services
{
    public static void Main(string[] args)
    {
        var url = args.Length > 0 ? args[0] : "http://localhost:5099";
        var data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");
        Create(url, data).Run();
    }

    public static WebApplication Create(string url, string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile));
        var secret = RandomNumberGenerator.GetBytes(32);
        var tokens = new ConcurrentDictionary<string, (string user, string org, string scope)>();
        var devices = new ConcurrentDictionary<string, JsonNode>();
        var sheets = new ConcurrentDictionary<string, List<List<string>>>();

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            await next();
            var cache = context.Request.Headers.CacheControl.Count > 0 ? $" (Cache-Control: {context.Request.Headers.CacheControl})" : "";
            Console.WriteLine($"services: {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}{cache}");
        });

        string Sign(string text) => Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        string Base64Url(object value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // The caller's token, if this service issued it for the given scope and the subscription key is right.
        (string user, string org, string scope)? Caller(HttpRequest request, string scope)
        {
            var bearer = request.Headers.Authorization.ToString();
            if (request.Headers["Ocp-Apim-Subscription-Key"] != (string)data["subscriptionKey"] || !bearer.StartsWith("Bearer "))
                return null;
            return tokens.TryGetValue(bearer.Substring(7), out var t) && t.scope == (string)data[scope] ? t : null;
        }

        app.MapPost("/token", (HttpRequest request) =>
        {
            var form = request.Form;
            var account = data["accounts"].AsArray().FirstOrDefault(a => (string)a["username"] == form["username"] && (string)a["password"] == form["password"]);
            if (form["grant_type"] != "password" || form["client_id"] != (string)data["clientId"])
                return Results.BadRequest(new { error = "invalid_request", error_description = "Unknown grant type or client." });
            if (form["scope"] != (string)data["moduleScope"] && form["scope"] != (string)data["deviceScope"])
                return Results.BadRequest(new { error = "invalid_scope", error_description = "Unknown scope." });
            if (account == null)
                return Results.BadRequest(new { error = "invalid_grant", error_description = "The username or password is incorrect." });
            var header = Base64Url(new { alg = "HS256", typ = "JWT" });
            var payload = Base64Url(new Dictionary<string, object>
            {
                ["sub"] = (string)account["username"],
                ["extension_OrgCode"] = (string)account["orgCode"],
                ["scp"] = form["scope"].ToString(),
                ["exp"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
            });
            var token = $"{header}.{payload}.{Sign(header + "." + payload)}";
            tokens[token] = ((string)account["username"], (string)account["orgCode"], form["scope"]);
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });

        app.MapGet("/api/module/all-for-headsets", (HttpRequest request) =>
            Caller(request, "moduleScope") is { } caller && request.Headers["x-ent-org-code"] == caller.org
                ? Results.Json(new { data = data["modules"] })
                : Results.Unauthorized());

        app.MapGet("/api/module/file", (HttpRequest request, string filename) =>
        {
            if (Caller(request, "moduleScope") == null)
                return Results.Unauthorized();
            var file = (string)data["files"][filename];
            return file == null ? Results.NotFound() : Results.File(Convert.FromBase64String(file), "image/png");
        });

        app.MapGet("/api/module/file/sas", (HttpRequest request, string filename) =>
            Caller(request, "moduleScope") == null
                ? Results.Unauthorized()
                : Results.Json(new { data = new { sasUri = $"{url}/blob/{Uri.EscapeDataString(filename)}?sv=2024-11-04&sig={Sign(filename)}" } }));

        app.MapGet("/blob/{name}", (string name, string sig) =>
        {
            if (sig != Sign(name))
                return Results.StatusCode(403);
            var blob = (string)data["blobs"][name];
            return blob == null ? Results.NotFound() : Results.File(Convert.FromBase64String(blob), "application/octet-stream");
        });

        app.MapPost("/mdm/devices", async (HttpRequest request) =>
        {
            if (Caller(request, "deviceScope") == null)
                return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body);
            var created = new JsonArray();
            var failed = new JsonObject();
            foreach (var device in body?["Devices"]?.AsArray() ?? new JsonArray())
            {
                var serial = (string)device?["SerialNumber"];
                if (string.IsNullOrEmpty(serial))
                    failed["(none)"] = "SerialNumber is required";
                else if (!devices.TryAdd(serial, device.DeepClone()))
                    failed[serial] = $"Device {serial} is already registered";
                else
                    created.Add(new JsonObject { ["serialNumber"] = serial });
            }
            return Results.Json(new JsonObject { ["validationFailedInfo"] = failed, ["devices"] = created, ["createDevicesFailedInfo"] = new JsonObject() });
        });

        app.MapDelete("/mdm/devices", async (HttpRequest request) =>
        {
            if (Caller(request, "deviceScope") == null)
                return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(request.Body);
            var serials = body?["SerialNumbers"]?.AsArray().Select(s => (string)s).ToList() ?? new List<string>();
            var deleted = serials.Where(s => s != null && devices.TryRemove(s, out _)).ToList();
            return deleted.Count == 0 ? Results.NotFound() : Results.Json(new { deleted });
        });

        app.MapPost("/mdm/devices/{serial}/token", (HttpRequest request, string serial) =>
        {
            if (Caller(request, "deviceScope") == null)
                return Results.Unauthorized();
            return devices.ContainsKey(serial) ? Results.Text("dt_" + Sign("device:" + serial).Substring(0, 24)) : Results.NotFound();
        });

        app.MapPost("/v4/spreadsheets/{sheet}/values/{range}:append", async (HttpRequest request, string sheet, string range) =>
        {
            var body = await JsonSerializer.DeserializeAsync<Dictionary<string, List<List<string>>>>(request.Body);
            var rows = sheets.GetOrAdd(sheet + "/" + range, _ => new List<List<string>>());
            lock (rows)
                rows.AddRange(body["values"]);
            return Results.Json(new { spreadsheetId = sheet, updates = new { updatedRange = range, updatedRows = body["values"].Count } });
        });

        app.MapGet("/v4/spreadsheets/{sheet}/values/{range}", (string sheet, string range) =>
        {
            var rows = sheets.GetOrAdd(sheet + "/" + range, _ => new List<List<string>>());
            lock (rows)
                return Results.Json(new { range, values = rows.ToList() });
        });

        return app;
    }
}
