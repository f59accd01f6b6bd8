// Stand-in for Douyin's hosts live.douyin.com, www.douyin.com and v.douyin.com (shared/douyin.md),
// not the real service. Everything it answers comes from state set through its admin calls.
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using NorviLin;

namespace QuaviTra.Stubs;

public static class Douyin
{
    private sealed record Chat(long Seq, string Nickname, string Content);

    private sealed class Push
    {
        public required WebSocket Socket;
        public readonly SemaphoreSlim Sending = new(1, 1);
    }

    private sealed class Room
    {
        public string WebRid = "", RoomId = "", Nickname = "", SecUid = "";
        public bool Live;
        public long Seq;                                   // cursor of the last chat; 0 before any
        public readonly List<Chat> Chats = new();
        public readonly List<Push> Sockets = new();
        public string Ext => $"room_id:{RoomId}|cursor:{Seq}";
    }

    private sealed record Account(string Nickname, string WebRid);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Room> Rooms = new();             // by web_rid
    private static readonly Dictionary<string, Account?> PendingQr = new();     // token -> the phone's account once scanned
    private static readonly Dictionary<string, Account> Cookies = new();        // sessionid -> account
    private static readonly Dictionary<string, string> Shorts = new();          // code -> long link
    private static long _logId;

    public static void Map(WebApplication app)
    {
        MapWww(app.MapGroup("").RequireHost("www.douyin.com"));
        MapLive(app.MapGroup("").RequireHost("live.douyin.com"));
        MapShort(app.MapGroup("").RequireHost("v.douyin.com"));
    }

    // ---------------- www.douyin.com: QR login and the logged-in account ----------------

    private static void MapWww(RouteGroupBuilder g)
    {
        g.MapGet("/", (HttpRequest req) =>
        {
            if (AccountOf(req) is { } a)
                return Html($"<h1>抖音</h1><p>已登录：<span id=\"nickname\">{Enc(a.Nickname)}</span></p>");
            string token = NewId();
            lock (Gate) PendingQr[token] = null;
            return Html(
                "<h1>扫码登录</h1><p>打开抖音 App 扫一扫（二维码替身）：</p>" +
                $"<p id=\"qr\" data-token=\"{Enc(token)}\"><code>{Enc(token)}</code></p><p id=\"state\">等待扫码</p>\n" +
                "<script>\n" +
                $"var token = {Js(token)};\n" +
                "function check() {\n" +
                "  fetch('/passport/qr/check?token=' + encodeURIComponent(token), { credentials: 'include' })\n" +
                "    .then(function (r) { return r.json(); })\n" +
                "    .then(function (d) { if (d.status === 'confirmed' || d.status === 'expired') location.reload(); else setTimeout(check, 1000); })\n" +
                "    .catch(function () { setTimeout(check, 1000); });\n" +
                "}\n" +
                "setTimeout(check, 1000);\n" +
                "</script>");
        });

        g.MapGet("/passport/qr/check", (HttpContext ctx) =>
        {
            string token = ctx.Request.Query["token"].ToString();
            lock (Gate)
            {
                if (!PendingQr.TryGetValue(token, out var a)) return Results.Json(new { status = "expired" });
                if (a == null) return Results.Json(new { status = "waiting" });
                PendingQr.Remove(token);
                string sid = NewId();
                Cookies[sid] = a;
                ctx.Response.Headers.Append("Set-Cookie", $"sessionid={sid}; Domain=.douyin.com; Path=/; Secure; HttpOnly; Max-Age=2592000");
                return Results.Json(new { status = "confirmed" });
            }
        });

        g.MapGet("/aweme/v1/web/user/profile/self/", (HttpRequest req) =>
            AccountOf(req) is { } a
                ? Results.Json(new { status_code = 0, user = new { nickname = a.Nickname, web_rid = a.WebRid } })
                : Results.Json(new { status_code = 8 }));

        // The phone confirms the given pending QR, or every pending one when token is "".
        g.MapPost("/admin/scan", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            string token = Json.Str(b, "token");
            var a = new Account(Json.Str(b, "nickname"), Json.Str(b, "web_rid"));
            lock (Gate)
            {
                var tokens = PendingQr.Where(p => p.Value == null && (token.Length == 0 || p.Key == token)).Select(p => p.Key).ToList();
                foreach (var t in tokens) PendingQr[t] = a;
                return tokens.Count > 0
                    ? Results.Json(new { ok = true, confirmed = tokens.Count })
                    : Results.NotFound(new { ok = false, msg = "no pending QR" });
            }
        });
    }

    // ---------------- live.douyin.com: rooms, the push socket and im/fetch ----------------

    private static void MapLive(RouteGroupBuilder g)
    {
        g.MapGet("/{web_rid}", (string web_rid) =>
        {
            Room? r;
            lock (Gate) r = Rooms.GetValueOrDefault(web_rid);
            if (r == null) return Results.NotFound();
            string url = "wss://live.douyin.com/webcast/im/push/v2/?room_id=" + Uri.EscapeDataString(r.RoomId);
            return Html(
                $"<h1 id=\"owner\">{Enc(r.Nickname)}</h1><p id=\"status\">{(r.Live ? "直播中" : "未开播")}</p>" +
                "<p>推送：<span id=\"ws\">连接中</span>，收到 <span id=\"frames\">0</span> 帧</p>\n" +
                "<script>\n" +
                "(function () {\n" +
                $"  var url = {Js(url)}, frames = 0;\n" +
                "  function show(id, text) { document.getElementById(id).textContent = text; }\n" +
                "  function open() {\n" +
                "    var ws = new WebSocket(url);\n" +
                "    ws.binaryType = 'arraybuffer';\n" +
                "    ws.onopen = function () { show('ws', '已连接'); };\n" +
                "    ws.onmessage = function () { show('frames', String(++frames)); };\n" +
                "    ws.onclose = function () { show('ws', '已断开，稍后重连'); setTimeout(open, 3000); };\n" +
                "  }\n" +
                "  open();\n" +
                "})();\n" +
                "</script>",
                r.Nickname + "的直播间 - 抖音直播");
        });

        g.Map("/webcast/im/push/v2/", async (HttpContext ctx) =>
        {
            Room? r;
            lock (Gate) r = ByRoomId(ctx.Request.Query["room_id"].ToString());
            if (r == null) { ctx.Response.StatusCode = 404; return; }
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var push = new Push { Socket = ws };
            lock (Gate) r.Sockets.Add(push);
            try
            {
                // Heartbeats and acks from the page are read and dropped.
                var buf = new byte[4096];
                while (ws.State == WebSocketState.Open)
                {
                    var got = await ws.ReceiveAsync(buf, ctx.RequestAborted);
                    if (got.MessageType == WebSocketMessageType.Close)
                    {
                        await push.Sending.WaitAsync();
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
                        finally { push.Sending.Release(); }
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally { lock (Gate) r.Sockets.Remove(push); }
        });

        g.MapGet("/webcast/room/web/enter/", (HttpRequest req) =>
        {
            lock (Gate)
            {
                if (!Rooms.TryGetValue(req.Query["web_rid"].ToString(), out var r))
                    return Results.Json(new { data = new { data = Array.Empty<object>() } });
                return Results.Json(new { data = new { data = new[] { new { id_str = r.RoomId, status = r.Live ? 2 : 4, owner = new { nickname = r.Nickname } } } } });
            }
        });

        g.MapGet("/webcast/room/reflow/info/", (HttpRequest req) =>
        {
            string roomId = req.Query["room_id"].ToString(), secUid = req.Query["sec_user_id"].ToString();
            lock (Gate)
            {
                var r = roomId.Length > 0 ? ByRoomId(roomId)
                      : secUid.Length > 0 ? Rooms.Values.FirstOrDefault(x => x.SecUid == secUid)
                      : null;
                if (r == null) return Results.Json(new { data = new { } });
                return Results.Json(new { data = new { room = new { id_str = r.RoomId, status = r.Live ? 2 : 4, owner = new { web_rid = r.WebRid, nickname = r.Nickname } } } });
            }
        });

        g.MapGet("/webcast/im/fetch/", (HttpRequest req) =>
        {
            lock (Gate)
            {
                var r = ByRoomId(req.Query["room_id"].ToString());
                if (r == null) return Results.NotFound();
                // An empty cursor gets no chats, only where to start; a cursor c gets the chats after c.
                var chats = long.TryParse(req.Query["cursor"].ToString(), out long c) ? r.Chats.Where(x => x.Seq > c) : Enumerable.Empty<Chat>();
                return Results.Bytes(Response(chats, r), "application/protobuf");
            }
        });

        g.MapPost("/admin/room", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            string webRid = Json.Str(b, "web_rid"), roomId = Json.Str(b, "room_id");
            if (webRid.Length == 0 || roomId.Length == 0) return Results.BadRequest(new { ok = false, msg = "web_rid and room_id are required" });
            lock (Gate)
            {
                if (!Rooms.TryGetValue(webRid, out var r)) Rooms[webRid] = r = new Room { WebRid = webRid };
                r.RoomId = roomId;
                r.Nickname = Json.Str(b, "nickname");
                r.Live = Json.Bool(b, "live", true);
                r.SecUid = Json.Str(b, "sec_uid");
                return Results.Json(new { ok = true, web_rid = r.WebRid, room_id = r.RoomId, nickname = r.Nickname, live = r.Live, sec_uid = r.SecUid });
            }
        });

        // One chat: kept for im/fetch and pushed, as one PushFrame, to every open push socket of the room.
        g.MapPost("/admin/chat", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            byte[] frame;
            List<Push> sockets;
            string cursor;
            lock (Gate)
            {
                if (!Rooms.TryGetValue(Json.Str(b, "web_rid"), out var r)) return Results.NotFound(new { ok = false, msg = "no such room" });
                var chat = new Chat(++r.Seq, Json.Str(b, "nickname"), Json.Str(b, "content"));
                r.Chats.Add(chat);
                cursor = r.Seq.ToString();
                var frameBytes = new List<byte>();
                frameBytes.AddRange(Pb.Vint(2, (ulong)++_logId));
                frameBytes.AddRange(Pb.Ld(7, "msg"));
                frameBytes.AddRange(Pb.Ld(8, Gzip(Response(new[] { chat }, r))));
                frame = frameBytes.ToArray();
                sockets = r.Sockets.ToList();
            }
            int sent = 0;
            foreach (var p in sockets)
            {
                await p.Sending.WaitAsync();
                try
                {
                    await p.Socket.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);
                    sent++;
                }
                catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
                finally { p.Sending.Release(); }
            }
            return Results.Json(new { ok = true, cursor, sockets = sent });
        });
    }

    // ---------------- v.douyin.com: short links ----------------

    private static void MapShort(RouteGroupBuilder g)
    {
        g.MapGet("/{code}", (string code) =>
        {
            string? url;
            lock (Gate) url = Shorts.GetValueOrDefault(code);
            if (url == null) return Results.NotFound();
            return Results.Redirect(url);
        });

        g.MapPost("/admin/short", async (HttpRequest req) =>
        {
            var b = await Json.Body(req);
            string code = Json.Str(b, "code"), url = Json.Str(b, "url");
            if (code.Length == 0 || url.Length == 0) return Results.BadRequest(new { ok = false, msg = "code and url are required" });
            lock (Gate) Shorts[code] = url;
            return Results.Json(new { ok = true, code, url });
        });
    }

    // ---------------- helpers ----------------

    /// <summary>
    /// A Response: field 1 one Message per chat (1 method, 2 ChatMessage { 2 User { 3 nickname }, 3 content }),
    /// field 2 the room's cursor, field 5 its internal_ext.
    /// </summary>
    private static byte[] Response(IEnumerable<Chat> chats, Room r)
    {
        var o = new List<byte>();
        foreach (var c in chats)
        {
            var chatMessage = Pb.Ld(2, Pb.Ld(3, c.Nickname)).Concat(Pb.Ld(3, c.Content)).ToArray();
            o.AddRange(Pb.Ld(1, Pb.Ld(1, "WebcastChatMessage").Concat(Pb.Ld(2, chatMessage)).ToArray()));
        }
        o.AddRange(Pb.Ld(2, r.Seq.ToString()));
        o.AddRange(Pb.Ld(5, r.Ext));
        return o.ToArray();
    }

    private static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest)) gz.Write(data);
        return ms.ToArray();
    }

    private static Room? ByRoomId(string roomId) =>
        roomId.Length == 0 ? null : Rooms.Values.FirstOrDefault(r => r.RoomId == roomId);

    private static Account? AccountOf(HttpRequest req)
    {
        string? sid = req.Cookies["sessionid"];
        if (sid == null) return null;
        lock (Gate) return Cookies.GetValueOrDefault(sid);
    }

    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static string Enc(string s) => WebUtility.HtmlEncode(s);

    /// <summary>A JS string literal, with &lt; &gt; &amp; escaped so it is safe inside a script tag.</summary>
    private static string Js(string s) => JsonSerializer.Serialize(s);

    private static IResult Html(string body, string title = "抖音") =>
        Results.Content($"<!doctype html>\n<html><head><meta charset=\"utf-8\"><title>{Enc(title)}</title></head>\n<body>\n{body}\n</body></html>\n",
            "text/html; charset=utf-8");
}
