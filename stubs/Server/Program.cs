// Stand-in host for server.example and Douyin's live/www/v hosts on this machine, not the real services.
// One Kestrel on 127.0.0.1:443 with the certificate stubs/setup.sh makes; routes are told apart by Host.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuaviTra.Stubs;

string state = Environment.GetEnvironmentVariable("QUAVITRA_STUBS_STATE") ?? "/var/lib/quavitra-stubs";
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(state, "server.crt"), Path.Combine(state, "server.key"));

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

var app = builder.Build();
app.Use(async (ctx, next) =>
{
    await next();
    var r = ctx.Request;
    Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {r.Method} {r.Host}{r.Path}{r.QueryString} -> {ctx.Response.StatusCode}");
});
app.UseWebSockets();
Control.Map(app, Path.Combine(state, "logpacks"));
Douyin.Map(app);
app.Run();

namespace QuaviTra.Stubs
{
    /// <summary>Reads loose JSON request bodies: a missing or malformed body is an empty object.</summary>
    public static class Json
    {
        public static async Task<JsonObject> Body(HttpRequest req)
        {
            try { return await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { return new JsonObject(); }
        }

        public static bool Has(JsonObject o, string key) => o[key] != null;

        /// <summary>A string as posted; any other value as its JSON text; "" when missing.</summary>
        public static string Str(JsonObject o, string key) => o[key] switch
        {
            null => "",
            JsonValue v when v.TryGetValue(out string? s) => s,
            var n => n.ToJsonString()
        };

        public static bool Bool(JsonObject o, string key, bool missing) =>
            o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : missing;
    }
}
