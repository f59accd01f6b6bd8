/*
 * Tests how ChannelSlot.Acquire picks a channel: one whose lock file is held by another process is
 * passed over and is then listed by OtherRunningChannels, and a free channel whose browser profile
 * already holds a Douyin session is taken instead of the one asked for. Acquire leaves its choice
 * in static state (Acquired), so each test calls ChannelSlot.Release in a finally block.
 */
using System.Diagnostics;

namespace QuaviTra.Tests;

public class ChannelSlotTests
{
    /// <summary>Another process that holds a POSIX lock on the file, as a second running copy of the app does.</summary>
    private static Process HoldLock(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A python3 child takes an exclusive fcntl.lockf on the first byte of the file and sleeps
        // for 120 seconds; python3 must be on PATH.
        var p = Process.Start(new ProcessStartInfo("python3",
            "-c \"import fcntl,sys,time; f=open(sys.argv[1],'a+'); fcntl.lockf(f, fcntl.LOCK_EX, 1, 0); print('locked', flush=True); time.sleep(120)\" \"" + path + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Reading "locked" blocks until the child holds the lock, so Acquire never runs before the
        // lock exists.
        Assert.Equal("locked", p.StandardOutput.ReadLine());
        return p;
    }

    [Fact]
    public void A_channel_held_by_another_process_is_skipped_and_named_as_running()
    {
        var a = TestEnv.NewAccount("slot");
        using var other = HoldLock(Path.Combine(AppConfig.AccountDir(a), "c1", ".lock"));
        try
        {
            // Channel 1 was asked for but is held, so the expected answer is 2.
            Assert.Equal("2", ChannelSlot.Acquire(a, "1"));
            Assert.Equal(new[] { "1" }, ChannelSlot.OtherRunningChannels(a));
        }
        finally { ChannelSlot.Release(); other.Kill(); }
    }

    [Fact]
    public void A_free_channel_already_logged_in_to_Douyin_is_preferred()
    {
        var a = TestEnv.NewAccount("slot");
        var cookies = Path.Combine(AppConfig.ChannelProfile(a, "3"), "Default", "Network", "Cookies");
        Directory.CreateDirectory(Path.GetDirectoryName(cookies)!);
        // A fake Cookies file whose bytes contain "douyin.com" and "sessionid"; the test expects
        // Acquire to read this as a Douyin login for channel 3.
        File.WriteAllText(cookies, "SQLite format 3\0....douyin.comsessionidv10xyz/");
        try
        {
            // Channel 2 was asked for, yet 3 is expected because its profile looks logged in.
            Assert.Equal("3", ChannelSlot.Acquire(a, "2"));
            Assert.Equal("3", ChannelSlot.Acquired);
        }
        finally { ChannelSlot.Release(); }
    }
}
