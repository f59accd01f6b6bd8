/*
 * Checks ProfileSeeder on fake browser profiles: whether a profile counts as logged in to Douyin,
 * clearing that login, and moving a per-account legacy profile into channel 1's folder. Cookie
 * stores are files with an SQLite header followed by plain row text.
 */
namespace QuaviTra.Tests;

public class ProfileSeederTests
{
    /// <summary>
    /// The layout is account/c1/profile, so the legacy profile at account/profile sits two levels
    /// up.
    /// </summary>
    private static string NewProfile() => Path.Combine(TestEnv.Root, "profiles", Guid.NewGuid().ToString("N"), "c1", "profile");

    private static void WriteCookies(string file, string rows)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // ISO-8859-1 writes each character, including NULs and control characters, as a single
        // byte.
        File.WriteAllText(file, "SQLite format 3\0\u0001\u0002" + rows, System.Text.Encoding.GetEncoding("ISO-8859-1"));
    }

    /// <summary>
    /// In the last case, sessionid appears only under another host and douyin.com has a different
    /// cookie, so neither counts.
    /// </summary>
    [Theory]
    [InlineData("Default/Network/Cookies", "\u0013.douyin.comsessionidv10abc/", true)]
    [InlineData("Default/Cookies", ".douyin.comsessionid1a2b3c/", true)]
    [InlineData("Default/Network/Cookies", ".douyin.comsessionid_ssv10abc/", false)]
    [InlineData("Default/Network/Cookies", ".example.comsessionidv10abc/.douyin.comttwid", false)]
    public void Douyin_login_is_a_sessionid_cookie_of_douyin_com(string store, string rows, bool loggedIn)
    {
        var profile = NewProfile();
        WriteCookies(Path.Combine(profile, store), rows);
        Assert.Equal(loggedIn, ProfileSeeder.HasDouyinCookie(profile));
    }

    [Fact]
    public void Clearing_the_login_removes_both_cookie_stores_and_their_journals()
    {
        var profile = NewProfile();
        foreach (var f in new[] { "Default/Network/Cookies", "Default/Network/Cookies-journal", "Default/Cookies" })
            WriteCookies(Path.Combine(profile, f), ".douyin.comsessionidv10/");
        File.WriteAllText(Path.Combine(profile, "Default", "Preferences"), "{}");

        ProfileSeeder.ClearDouyinLogin(profile, "[窗口1]");

        Assert.False(ProfileSeeder.HasDouyinCookie(profile));
        // Only Preferences remains, so the legacy Default/Cookies store and the journal were
        // removed too.
        Assert.Equal(new[] { "Preferences" }, Directory.GetFiles(Path.Combine(profile, "Default"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));
    }

    [Fact]
    public void The_legacy_account_profile_moves_to_channel_1_only_when_channel_1_has_none()
    {
        var profile = NewProfile();
        var legacy = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(profile)!)!, "profile");
        WriteCookies(Path.Combine(legacy, "Default", "Cookies"), ".douyin.comsessionidv10/");

        ProfileSeeder.MigrateLegacyProfile(profile, "[窗口1]");
        Assert.False(Directory.Exists(legacy));
        Assert.True(ProfileSeeder.HasDouyinCookie(profile));

        // A legacy folder left beside a channel that already has cookies is not moved.
        Directory.CreateDirectory(legacy);
        ProfileSeeder.MigrateLegacyProfile(profile, "[窗口1]");
        Assert.True(Directory.Exists(legacy));
        Assert.True(ProfileSeeder.HasDouyinCookie(profile));
    }
}
