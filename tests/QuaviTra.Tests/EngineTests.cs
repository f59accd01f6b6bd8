/*
 * Runs the whole Engine against the stub control server and a stub Douyin room. Login creates an
 * account, signs in, and prepares its AppConfig for a room and a collection mode. Each test then
 * starts RunAsync, drives the server's admin endpoints, and waits with Stand.Until for the
 * engine's visible effects.
 */
namespace QuaviTra.Tests;

/// <summary>Engine as MainForm drives it: a server login, then RunAsync until stopped.</summary>
public class EngineTests
{
    internal static async Task<(AppConfig Cfg, ServerClient Srv, string Token, string User)> Login(string room, string mode = "poll")
    {
        var user = await Stand.Account();
        var srv = new ServerClient(Stand.Server);
        var login = await srv.LoginAsync(user, "pw", "feeder");
        Assert.True(login.Ok, login.Msg);
        var cfg = AppConfig.Load(user);
        cfg.CollectMode = mode;
        cfg.ChromePath = Path.Combine(Stand.RepoRoot, "stubs", "chrome");
        cfg.Channel(cfg.LastChannel).Room = room;
        return (cfg, srv, login.Token, user);
    }

    [Fact]
    public async Task A_queued_reply_clip_is_pulled_and_played()
    {
        var log = Path.Combine(TestEnv.Root, "mci-" + Guid.NewGuid().ToString("N") + ".log");
        // Set before the engine starts, so its audio playback writes open and play results to this
        // per-test log, which the test then reads.
        Environment.SetEnvironmentVariable("QUAVITRA_MCI_LOG", log);
        var (webRid, _) = await Stand.Room();
        var (cfg, srv, token, user) = await Login(webRid);
        var engine = new Engine(cfg, srv, token, "1");
        var run = engine.RunAsync();
        using (var resp = await new HttpClient().PostAsync(Stand.Server + "/admin/reply?user=" + user, new ByteArrayContent(new byte[3000])))
            Assert.True(resp.IsSuccessStatusCode);

        await Stand.Until(() => Task.FromResult(File.Exists(log) && File.ReadAllText(log).Contains("play")), 20, "clip played");
        engine.Stop();
        await run;

        var lines = File.ReadAllLines(log);
        // Exactly one successful open is expected, and its line names the temp file the 3000-byte
        // clip was saved as.
        var open = Assert.Single(lines, l => l.Contains("open") && l.Contains("rc=0"));
        var file = System.Text.RegularExpressions.Regex.Match(open, "teldeza_reply_[0-9]+\\.mp3").Value;
        Assert.NotEmpty(file);
        Assert.Contains(lines, l => l.Contains("play") && l.Contains("rc=0") && l.Contains("bytes=3000"));
        Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), file)));
    }

    [Fact]
    public async Task A_server_notice_becomes_a_hint_and_a_kicked_session_stops_with_its_message()
    {
        var (webRid, _) = await Stand.Room();
        var (cfg, srv, token, user) = await Login(webRid);
        await Stand.Post(Stand.Server + "/admin/notice", new { notice = "请换到新直播间" });
        var engine = new Engine(cfg, srv, token, "1");
        var hints = new List<string>();
        engine.Hint += h => { lock (hints) hints.Add(h); };
        var run = engine.RunAsync();
        await Stand.Until(() => Task.FromResult(hints.Contains("请换到新直播间")), 20, "notice shown");

        // Three more logins on the same account push this engine's session out as the oldest,
        // since a fourth session ends the first.
        for (int i = 0; i < 3; i++) await new ServerClient(Stand.Server).LoginAsync(user, "pw", "feeder");

        // The kicked session ends RunAsync with an InvalidOperationException that carries the
        // server's message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => run);
        Assert.Contains("这个账号已在其他地方登录", ex.Message);
        Assert.False(engine.Running);
    }
}
