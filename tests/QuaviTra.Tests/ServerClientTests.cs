/*
 * Calls each ServerClient endpoint against the stub control server, first setting up accounts,
 * notices, clips and versions through its admin calls. The tests cover account check, login and
 * its session limit, reporting until logout, heartbeat notices, clip pulls, version lookup, log
 * upload and registration.
 */
namespace QuaviTra.Tests;

public class ServerClientTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own client.
    /// </summary>
    private readonly ServerClient _srv = new(Stand.Server);

    [Fact]
    public async Task Check_tells_paid_unpaid_and_wrong_password_apart()
    {
        var user = await Stand.Account(paid: false);
        var unpaid = await _srv.CheckAsync(user, "pw");
        Assert.False(unpaid.Ok);
        // The account was made with an expiry one day in the past, and Check reports it as
        // Expired, not as a bad password.
        Assert.True(unpaid.Expired);

        await Stand.Post(Stand.Server + "/admin/account", new { user, expireAt = DateTime.Now.AddDays(10).ToString("yyyy-MM-dd HH:mm:ss") });
        var paid = await _srv.CheckAsync(user, "pw");
        Assert.True(paid.Ok, paid.Msg);
        // UserName is the display name that Stand.Account registered.
        Assert.Equal("主播" + user, paid.UserName);
        Assert.Equal(DateTime.Today.AddDays(10), DateTime.Parse(paid.ExpireAt).Date);

        var wrong = await _srv.CheckAsync(user, "nope");
        Assert.False(wrong.Ok);
        Assert.False(wrong.Expired);
        Assert.NotEmpty(wrong.Msg);
    }

    [Fact]
    public async Task Reports_are_counted_until_the_session_ends()
    {
        var user = await Stand.Account();
        var login = await _srv.LoginAsync(user, "pw", "feeder");
        Assert.True(login.Ok, login.Msg);
        Assert.Equal(3, login.MaxChannels);

        // ReportAsync returns the server's accepted count, here both items, and takes an optional
        // room id.
        Assert.Equal(2, await _srv.ReportAsync(login.Token, [("chat", "甲：你好"), ("chat", "乙：来了")], "123456789"));
        Assert.Equal(new[] { "甲：你好", "乙：来了" }, await Stand.Danmu(user));

        await _srv.LogoutAsync(login.Token);
        // After logout the token is rejected with AuthExpiredException.
        await Assert.ThrowsAsync<AuthExpiredException>(() => _srv.ReportAsync(login.Token, [("chat", "丙：晚了")]));
    }

    [Fact]
    public async Task A_fourth_login_ends_the_oldest_session()
    {
        var user = await Stand.Account();
        var first = await _srv.LoginAsync(user, "pw", "feeder");
        // Three more logins bring the account to four sessions, one more than the MaxChannels of
        // 3, so the first token is ended.
        for (int i = 0; i < 3; i++) Assert.True((await _srv.LoginAsync(user, "pw", "feeder")).Ok);
        await Assert.ThrowsAsync<AuthExpiredException>(() => _srv.HeartbeatAsync(first.Token));
    }

    [Fact]
    public async Task Heartbeat_carries_the_notice_and_a_new_id_for_each_new_notice()
    {
        var user = await Stand.Account();
        var token = (await _srv.LoginAsync(user, "pw", "feeder")).Token;
        await Stand.Post(Stand.Server + "/admin/notice", new { notice = "直播间已更换" });
        var a = await _srv.HeartbeatAsync(token, "123456789", "https://live.douyin.com/123456789");
        // Posting the same text again still yields a new NoticeId, so identical texts are told
        // apart by id.
        await Stand.Post(Stand.Server + "/admin/notice", new { notice = "直播间已更换" });
        var b = await _srv.HeartbeatAsync(token);
        Assert.Equal("直播间已更换", a.Notice);
        Assert.Equal(a.Notice, b.Notice);
        Assert.NotEqual(a.NoticeId, b.NoticeId);
    }

    [Fact]
    public async Task Pull_gives_a_queued_clip_once_then_nothing()
    {
        var user = await Stand.Account();
        var token = (await _srv.LoginAsync(user, "pw", "feeder")).Token;
        var clip = new byte[] { 0xFF, 0xFB, 1, 2, 3 };
        using (var resp = await new HttpClient().PostAsync(Stand.Server + "/admin/reply?user=" + user, new ByteArrayContent(clip)))
            Assert.True(resp.IsSuccessStatusCode);
        Assert.Equal(clip, await _srv.PullAsync(token));
        // The first pull takes the clip off the queue, so a second pull gets null.
        Assert.Null(await _srv.PullAsync(token));
    }

    [Fact]
    public async Task Version_and_log_upload_and_register()
    {
        await Stand.Post(Stand.Server + "/admin/version", new { latest = "9.9.9", url = "https://dl.example/QuaviTra-9.9.9.zip", notes = "修复" });
        Assert.Equal(("9.9.9", "https://dl.example/QuaviTra-9.9.9.zip", "修复"), await _srv.GetVersionAsync());

        // AppConfig.Current is set to a fresh account before the upload.
        AppConfig.Current = new AppConfig { Account = await Stand.Account() };
        var result = await LogUpload.UploadAsync("测试", silent: true);
        Assert.StartsWith("已上传", result);
        // The pack's name is the last word of the result text and must appear in the server's list
        // of log packs.
        var name = result.Split(' ').Last();
        Assert.Contains(name, (await Stand.Get(Stand.Server + "/admin/logpacks")).EnumerateArray().Select(e => e.GetString()));

        var reg = await _srv.RegisterAsync("ANY-CODE", "feeder");
        Assert.False(reg.ok);
        Assert.Equal("注册码无效", reg.msg);
    }
}
