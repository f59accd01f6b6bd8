/*
 * Tests that AppConfig keeps settings apart per account, moves an older top-level Room field into
 * channel 1, sets aside a file it cannot parse and falls back to defaults, replaces a loopback
 * server address with DefaultServer, and reads back the last used account. Each test builds its
 * files through TestEnv.NewAccount and the AppConfig path helpers, so the asserts are about what
 * lands on disk and what Load makes of it.
 */
namespace QuaviTra.Tests;

public class AppConfigTests
{
    [Fact]
    public void Settings_are_saved_per_account_and_loaded_back()
    {
        var a = TestEnv.NewAccount("cfg");
        var cfg = AppConfig.Load(a);
        cfg.ChromePath = "/opt/chrome";
        cfg.AutoStart = true;
        cfg.Stealth = false;
        cfg.SkipDouyinLogin = true;
        cfg.CollectMode = "poll";
        cfg.Channel("2").Room = "123456789";
        cfg.Save();

        var back = AppConfig.Load(a);
        // The saved config must sit under TestEnv.Root, the tests' own directory.
        Assert.StartsWith(TestEnv.Root, AppConfig.AccountConfigPath(a));
        Assert.Equal(("/opt/chrome", true, false, true, "poll"), (back.ChromePath, back.AutoStart, back.Stealth, back.SkipDouyinLogin, back.CollectMode));
        Assert.Equal("123456789", back.Channel("2").Room);
        Assert.Contains(AppConfig.SafeAccount(a), AppConfig.SavedAccounts());
        // An account that was never saved loads with AutoStart false, so a Save for one account
        // does not leak into another.
        Assert.False(AppConfig.Load(TestEnv.NewAccount("other")).AutoStart);
    }

    [Fact]
    public void Legacy_top_level_room_moves_into_channel_1_and_is_not_written_again()
    {
        var a = TestEnv.NewAccount("legacy");
        Directory.CreateDirectory(AppConfig.AccountDir(a));
        // The file is written by hand in the older shape: Room at the top level, LastChannel "7"
        // and an extra Code field.
        File.WriteAllText(AppConfig.AccountConfigPath(a), "{\"Account\":\"" + a + "\",\"Room\":\"live.douyin.com/998877\",\"Code\":\"x\",\"LastChannel\":\"7\"}");

        var cfg = AppConfig.Load(a);

        Assert.Equal("live.douyin.com/998877", cfg.Channel("1").Room);
        // After the move, LastChannel is expected as "1", not the "7" that was in the file.
        Assert.Equal("1", cfg.LastChannel);
        // No Save is called, so this reads what Load itself wrote back: Channels.1.Room is present
        // and the top-level Room is gone.
        using var saved = System.Text.Json.JsonDocument.Parse(File.ReadAllText(AppConfig.AccountConfigPath(a)));
        Assert.False(saved.RootElement.TryGetProperty("Room", out _));
        Assert.Equal("live.douyin.com/998877", saved.RootElement.GetProperty("Channels").GetProperty("1").GetProperty("Room").GetString());
    }

    [Fact]
    public void Broken_config_is_copied_aside_and_defaults_are_used()
    {
        var a = TestEnv.NewAccount("broken");
        Directory.CreateDirectory(AppConfig.AccountDir(a));
        File.WriteAllText(AppConfig.AccountConfigPath(a), "{ not json");

        var cfg = AppConfig.Load(a);

        Assert.Equal(a, cfg.Account);
        Assert.Equal(AppConfig.DefaultServer, cfg.Server);
        // The copy set aside keeps the broken text byte for byte, next to the config under the
        // suffix ".损坏备份".
        Assert.Equal("{ not json", File.ReadAllText(AppConfig.AccountConfigPath(a) + ".损坏备份"));
    }

    [Fact]
    public void A_local_test_server_address_is_sent_back_to_the_default()
    {
        var a = TestEnv.NewAccount("srv");
        Directory.CreateDirectory(AppConfig.AccountDir(a));
        // Only Server is present; Load is expected to swap this loopback address for
        // DefaultServer.
        File.WriteAllText(AppConfig.AccountConfigPath(a), "{\"Server\":\"http://127.0.0.1:8080\"}");
        Assert.Equal(AppConfig.DefaultServer, AppConfig.Load(a).Server);
    }

    [Fact]
    public void Last_account_round_trips()
    {
        var a = TestEnv.NewAccount("last");
        AppConfig.WriteLastAccount(a);
        Assert.Equal(a, AppConfig.ReadLastAccount());
    }
}
