/*
 * Runs page-mode collection end to end, with RoomEngine driving a real browser against stub Douyin
 * and control servers. One test logs in by a simulated QR scan. It expects the scanning account's
 * room to be found, announced through the engine's events, and collected. The other test pastes a
 * short link or anchor homepage and expects it resolved to the live room's web_rid. Both stop and
 * await RunAsync so the browser and its port are released.
 */
namespace QuaviTra.Tests;

/// <summary>Page mode through Debian's Chromium (stubs/chrome) and the stand-ins; one browser at a time.</summary>
[Collection("browser")]
public class PageModeTests
{
    /// <summary>
    /// The scan is retried for up to 30 seconds until the stub Douyin server accepts it, sent with
    /// an empty token and the nickname and web_rid it carries.
    /// </summary>
    private static async Task ScanQr(string nickname, string webRid) =>
        await Stand.Until(async () =>
        {
            using var resp = await new HttpClient().PostAsync("https://www.douyin.com/admin/scan",
                new StringContent(System.Text.Json.JsonSerializer.Serialize(new { token = "", nickname, web_rid = webRid }), System.Text.Encoding.UTF8, "application/json"));
            return resp.IsSuccessStatusCode;
        }, 30, "QR shown");

    [Fact]
    public async Task Collection_after_a_QR_login_reports_the_chats_of_the_account_s_own_room_and_stops()
    {
        var (webRid, _) = await Stand.Room();
        // An empty room makes the engine find the room through the Douyin login itself.
        var (cfg, srv, token, user) = await EngineTests.Login("", mode: "page");
        var engine = new Engine(cfg, srv, token, "1");
        string? douyin = null, detected = null;
        engine.DouyinDetected += n => douyin = n;
        engine.RoomDetected += (r, n) => detected = r + "/" + n;
        var run = engine.RunAsync();
        RoomEngine? room = null;
        try
        {
            // The QR window is brought on screen once the state says so.
            await Stand.Until(() => Task.FromResult(engine.Room is { State: RoomEngine.RoomState.WaitingLogin, WindowShown: true }), 40, "QR window shown");
            room = engine.Room!;
            await ScanQr("扫码人", webRid);
            await Stand.Until(() => Task.FromResult(room.State == RoomEngine.RoomState.Live), 40, "live");
            Assert.Equal("扫码人", douyin);
            Assert.Equal(webRid + "/扫码人", detected);
            Assert.False(room.WindowShown);
            Assert.Equal("https://live.douyin.com/" + webRid, room.HeartbeatRoomUrl);

            await Task.Delay(3000);
            await Stand.Chat(webRid, "观众丁", "你好呀");
            await Stand.Until(async () => (await Stand.Danmu(user)).Contains("观众丁：你好呀"), 20, "chat reported");
            Assert.Equal(1, room.Reported);
        }
        finally
        {
            engine.Stop();
            await run;
        }
        Assert.Equal(RoomEngine.RoomState.Stopped, room!.State);
        // The browser's debugging port no longer answering shows that Stop closed the browser.
        await Stand.Until(() => Task.FromResult(!ChromeLauncher.PortOpen(room.Port)), 10, "browser closed");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_pasted_short_link_or_anchor_homepage_is_resolved_to_the_live_room(bool homepage)
    {
        var code = "s" + Guid.NewGuid().ToString("N").Substring(0, 7);
        var secUid = "MS4wLjABAAAA" + code;
        var (webRid, roomId) = await Stand.Room(secUid: secUid);
        // Maps the short code on the stub short-link host to the reflow link that carries the
        // room_id.
        await Stand.Post("https://v.douyin.com/admin/short", new { code, url = "https://webcast.amemv.com/douyin/webcast/reflow/" + roomId });
        var text = homepage ? $"主播主页 https://www.douyin.com/user/{secUid}?from=share" : $"主播正在直播，复制打开抖音 https://v.douyin.com/{code}/ 一起看";
        var (cfg, srv, token, _) = await EngineTests.Login(text, mode: "page");
        // Skips the QR login so the test exercises only link resolution.
        cfg.SkipDouyinLogin = true;
        var room = new RoomEngine(cfg, ChromeLauncher.PickFreePort(9300), Path.Combine(TestEnv.Root, "profile-" + code), 1, srv, token, default, true);
        var run = room.RunAsync();
        try
        {
            // Error is waited for too, so a failed resolution ends the wait at once and its
            // message shows in the Assert.Null below.
            await Stand.Until(() => Task.FromResult(room.State is RoomEngine.RoomState.Live or RoomEngine.RoomState.Error), 40, "live");
            Assert.Null(room.Error);
            Assert.Equal(webRid, room.HeartbeatRoom);
            await room.ShowWindowAsync(true);
            Assert.True(room.WindowShown);
        }
        finally
        {
            room.Stop();
            await run;
        }
        Assert.Equal(RoomEngine.RoomState.Stopped, room.State);
    }
}
