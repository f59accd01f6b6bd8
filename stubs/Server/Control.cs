// Stand-in for the control server at server.example (shared/server.md), not the real service.
// A billing stand-in: every account is unpaid until admin/account pays it, and register is always
// refused. All state is in memory, except log packs, which are saved as files.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace QuaviTra.Stubs;

public static class Control
{
    private const int MaxChannels = 3;

    private sealed class Account
    {
        public string User = "", Password = "", UserName = "", ExpireAt = "";
        public readonly Queue<byte[]> Replies = new();
    }

    private sealed record Session(string Token, string User);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Account> Accounts = new();
    private static readonly List<Session> Sessions = new();      // oldest first
    private static readonly List<object> Danmu = new();
    private static string _notice = "", _noticeId = "";
    private static int _lastNoticeId, _lastPack;
    private static string _latest = "", _url = "", _notes = "";

    public static void Map(WebApplication app, string packDir)
    {
        var g = app.MapGroup("").RequireHost("server.example");

        g.MapPost("/api/client/register", () => Results.Json(new { ok = false, msg = "注册码无效" }));
        g.MapPost("/api/client/login", async (HttpRequest req) => Login(await Json.Body(req), true));
        g.MapPost("/api/client/check", async (HttpRequest req) => Login(await Json.Body(req), false));

        g.MapPost("/api/client/logout", (HttpRequest req) =>
        {
            string token = req.Headers["X-Client-Token"].ToString();
            lock (Gate) Sessions.RemoveAll(s => s.Token == token);
            return Results.Json(new { ok = true });
        });

        g.MapPost("/api/client/danmu", async (HttpRequest req) =>
        {
            if (UserOf(req) is not { } user) return Results.Unauthorized();
            var b = await Json.Body(req);
            string room = Json.Str(b, "room"), source = Json.Str(b, "source"), time = Now();
            int n = 0;
            lock (Gate)
            {
                if (b["items"] is JsonArray items)
                    foreach (var it in items.OfType<JsonObject>())
                    {
                        Danmu.Add(new { account = user, room, source, type = Json.Str(it, "type"), text = Json.Str(it, "text"), time });
                        n++;
                    }
            }
            return Results.Json(new { accepted = n });
        });

        g.MapPost("/api/client/heartbeat", (HttpRequest req) =>
        {
            if (UserOf(req) == null) return Results.Unauthorized();
            lock (Gate) return Results.Json(new { notice = _notice, noticeId = _noticeId });
        });

        g.MapGet("/api/client/pull", (HttpRequest req) =>
        {
            if (UserOf(req) is not { } user) return Results.Unauthorized();
            lock (Gate)
            {
                return Accounts.TryGetValue(user, out var a) && a.Replies.Count > 0
                    ? Results.Bytes(a.Replies.Dequeue(), "audio/mpeg")
                    : Results.NoContent();
            }
        });

        g.MapGet("/api/client/version", () =>
        {
            lock (Gate) return Results.Json(new { latest = _latest, url = _url, notes = _notes });
        });

        g.MapPost("/api/client/logpack", async (HttpRequest req) =>
        {
            string text = await new StreamReader(req.Body).ReadToEndAsync();
            int n;
            lock (Gate) n = ++_lastPack;
            string name = $"{DateTime.Now:yyyyMMdd-HHmmss}-{n}-{Safe(req.Query["acc"])}-{Safe(req.Query["tag"])}-{Safe(req.Query["ver"])}.txt";
            Directory.CreateDirectory(packDir);
            await File.WriteAllTextAsync(Path.Combine(packDir, name), text);
            return Results.Json(new { name });
        });

        // The stand-in's own calls, for tests and tries.
        g.MapPost("/admin/account", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            string user = Json.Str(b, "user");
            if (user.Length == 0) return Results.BadRequest(new { ok = false, msg = "user is required" });
            lock (Gate)
            {
                if (!Accounts.TryGetValue(user, out var a)) Accounts[user] = a = new Account { User = user, UserName = user };
                if (Json.Has(b, "password")) a.Password = Json.Str(b, "password");
                if (Json.Has(b, "userName")) a.UserName = Json.Str(b, "userName");
                if (Json.Has(b, "expireAt")) a.ExpireAt = Json.Str(b, "expireAt");
                return Results.Json(new { ok = true, user, userName = a.UserName, expireAt = a.ExpireAt, paid = Paid(a.ExpireAt) });
            }
        });

        g.MapPost("/admin/notice", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            lock (Gate)
            {
                _notice = Json.Str(b, "notice");
                _noticeId = (++_lastNoticeId).ToString(CultureInfo.InvariantCulture);
                return Results.Json(new { ok = true, notice = _notice, noticeId = _noticeId });
            }
        });

        g.MapPost("/admin/reply", async (HttpRequest req) =>
        {
            string user = req.Query["user"].ToString();
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            lock (Gate)
            {
                if (!Accounts.TryGetValue(user, out var a)) return Results.NotFound(new { ok = false, msg = "no such account" });
                a.Replies.Enqueue(ms.ToArray());
                return Results.Json(new { ok = true, queued = a.Replies.Count });
            }
        });

        g.MapPost("/admin/version", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            lock (Gate)
            {
                _latest = Json.Str(b, "latest"); _url = Json.Str(b, "url"); _notes = Json.Str(b, "notes");
                return Results.Json(new { ok = true, latest = _latest, url = _url, notes = _notes });
            }
        });

        g.MapGet("/admin/danmu", () =>
        {
            lock (Gate) return Results.Json(Danmu.ToArray());
        });

        g.MapGet("/admin/logpacks", () =>
            Results.Json(Directory.Exists(packDir)
                ? Directory.GetFiles(packDir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()
                : Array.Empty<string>()));
    }

    /// <summary>login (withSession) and check: the same answer, but check opens no session.</summary>
    private static IResult Login(JsonObject b, bool withSession)
    {
        string user = Json.Str(b, "user"), password = Json.Str(b, "password");
        lock (Gate)
        {
            if (!Accounts.TryGetValue(user, out var a) || a.Password != password)
                return Results.Json(new { ok = false, msg = "账号或密码错误" });
            if (!Paid(a.ExpireAt))
                return Results.Json(new { ok = false, expired = true, expireAt = a.ExpireAt, msg = "账号已到期，请续费后再登录" });
            if (!withSession)
                return Results.Json(new { ok = true, user, userName = a.UserName, channels = Count(user), maxChannels = MaxChannels, expireAt = a.ExpireAt });

            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Sessions.Add(new Session(token, user));
            // A fourth session ends the oldest one of that account; its token then gets 401.
            while (Count(user) > MaxChannels) Sessions.Remove(Sessions.First(s => s.User == user));
            return Results.Json(new { ok = true, token, user, userName = a.UserName, channels = Count(user), maxChannels = MaxChannels, expireAt = a.ExpireAt });
        }
    }

    private static int Count(string user) => Sessions.Count(s => s.User == user);

    private static string? UserOf(HttpRequest req)
    {
        string token = req.Headers["X-Client-Token"].ToString();
        lock (Gate) return Sessions.FirstOrDefault(s => s.Token == token)?.User;
    }

    /// <summary>Paid means expireAt parses as a date and lies in the future.</summary>
    private static bool Paid(string expireAt) =>
        DateTime.TryParse(expireAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d) && d > DateTime.Now;

    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Keeps a query value usable in a file name: ASCII letters, digits, '.' and '_'; anything else becomes '_'.</summary>
    private static string Safe(string? s)
    {
        var chars = (s ?? "").Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' ? c : '_').ToArray();
        return chars.Length == 0 ? "_" : new string(chars);
    }
}
