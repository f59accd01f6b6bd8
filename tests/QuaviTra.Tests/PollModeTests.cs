/*
 * Runs RoomEngine in poll mode against stub Douyin and control servers. Chats posted to a room
 * must each be reported exactly once. Room texts the mode cannot use must leave the engine in
 * Error with a fixed message. A batch the control server rejects must be held and resent before
 * anything new.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuaviTra.Tests;

/// <summary>RoomEngine's no-browser mode (CollectMode "poll") against the Douyin and control stand-ins.</summary>
public class PollModeTests
{
    /// <summary>
    /// Ports start at 9500, apart from the 9300 and 9400 used by the page-mode and launcher tests.
    /// </summary>
    private static RoomEngine Engine(AppConfig cfg, ServerClient srv, string token, CancellationToken ct = default) =>
        new(cfg, ChromeLauncher.PickFreePort(9500), Path.Combine(TestEnv.Root, "unused-profile"), 0, srv, token, ct, false);

    [Fact]
    public async Task Each_posted_chat_is_reported_once_as_the_cursor_moves_on()
    {
        var (webRid, _) = await Stand.Room();
        var (cfg, srv, token, user) = await EngineTests.Login("https://live.douyin.com/" + webRid);
        var room = Engine(cfg, srv, token);
        var run = room.RunAsync();
        await Stand.Until(() => Task.FromResult(room.State == RoomEngine.RoomState.Live), 15, "live");
        Assert.Equal(webRid, room.HeartbeatRoom);
        // Poll mode has no window, so asking to show one is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => room.ShowWindowAsync(true));
        await Task.Delay(2500);   // the first fetch, with an empty cursor, only learns where the room stands

        await Stand.Chat(webRid, "观众甲", "主播好");
        // Waiting for exactly one report before posting the next chat shows the first was not sent
        // twice.
        await Stand.Until(async () => (await Stand.Danmu(user)).Count == 1, 15, "first chat");
        await Stand.Chat(webRid, "观众乙", "来了");
        await Stand.Until(async () => (await Stand.Danmu(user)).Count >= 2, 15, "second chat");
        // A further pause lets any duplicate report arrive before the final count.
        await Task.Delay(2500);

        Assert.Equal(new[] { "观众甲：主播好", "观众乙：来了" }, await Stand.Danmu(user));
        Assert.Equal(2, room.Reported);
        room.Stop();
        await run;
        Assert.Equal(RoomEngine.RoomState.Stopped, room.State);
    }

    [Theory]
    [InlineData("", "免浏览器模式必须填直播间")]
    [InlineData("https://www.douyin.com/user/MS4wLjABAAAAnoroom", "免浏览器认不了主播主页链接，请填直播间地址或房间号")]
    [InlineData("随便写的字", "认不出直播间：随便写的字")]
    public async Task Rooms_the_mode_cannot_use_are_refused(string text, string error)
    {
        var (cfg, srv, token, _) = await EngineTests.Login(text);
        var room = Engine(cfg, srv, token);
        // RunAsync returns normally for an unusable room; the failure appears only in State and
        // Error.
        await room.RunAsync();
        Assert.Equal(RoomEngine.RoomState.Error, room.State);
        Assert.Equal(error, room.Error);
    }

    [Fact]
    public async Task A_batch_the_server_did_not_take_is_kept_and_sent_again_first()
    {
        var (webRid, _) = await Stand.Room();
        var (cfg, _, _, _) = await EngineTests.Login(webRid);
        var bodies = new List<string>();
        // Binding port 0 and stopping again borrows a free port number for the HttpListener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var http = new HttpListener();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            // A control server that fails the first three report calls (one ReportAsync), then takes everything.
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                int n;
                lock (bodies) { bodies.Add(body); n = bodies.Count; }
                // Calls one to three get 500 and an empty object. From the fourth call on,
                // accepted equals the number of type keys in the body, one per reported item.
                ctx.Response.StatusCode = n <= 3 ? 500 : 200;
                var answer = Encoding.UTF8.GetBytes(n <= 3 ? "{}" : "{\"accepted\":" + System.Text.RegularExpressions.Regex.Matches(body, "\"type\"").Count + "}");
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
        });
        try
        {
            var room = Engine(cfg, new ServerClient($"http://127.0.0.1:{port}/"), "t");
            var run = room.RunAsync();
            await Stand.Until(() => Task.FromResult(room.State == RoomEngine.RoomState.Live), 15, "live");
            await Task.Delay(2500);
            await Stand.Chat(webRid, "观众丙", "第一条");
            // Dropped reaching 1 shows the failed batch was kept; Reported reaching 1 with Dropped
            // back at 0 shows it was resent.
            await Stand.Until(() => Task.FromResult(room.Dropped == 1), 20, "dropped");
            await Stand.Until(() => Task.FromResult(room.Reported == 1), 20, "re-sent");
            Assert.Equal(0, room.Dropped);
            // All four calls, failed and accepted, carry the same chat first, so the kept batch
            // went out again ahead of anything else.
            lock (bodies)
                Assert.All(bodies.Take(4), b => Assert.Equal("观众丙：第一条",
                    System.Text.Json.JsonDocument.Parse(b).RootElement.GetProperty("items")[0].GetProperty("text").GetString()));
            room.Stop();
            await run;
        }
        finally { http.Stop(); }
    }
}
