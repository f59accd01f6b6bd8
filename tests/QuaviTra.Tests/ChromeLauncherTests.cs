/*
 * Checks how ChromeLauncher vets a configured browser path and picks debugging ports. FindBrowser
 * is expected to return the path of a Chrome or Edge executable that exists, with surrounding
 * quotes stripped, and to throw BrowserMissingException for anything else. A RoomEngine given a
 * browser that is too old or cannot start must throw BrowserBrokenException straight from RunAsync
 * and stay Stopped. PickFreePort is expected to skip a port already in use.
 */
using System.Net;
using System.Net.Sockets;

namespace QuaviTra.Tests;

public class ChromeLauncherTests
{
    [Fact]
    public void A_browser_path_that_is_neither_Chrome_nor_Edge_is_refused_and_one_too_old_or_not_startable_is_broken()
    {
        var firefox = Path.Combine(TestEnv.Root, "firefox.exe");
        File.WriteAllText(firefox, "");
        Assert.Throws<ChromeLauncher.BrowserMissingException>(() => ChromeLauncher.FindBrowser(firefox));
        Assert.Throws<ChromeLauncher.BrowserMissingException>(() => ChromeLauncher.FindBrowser(Path.Combine(TestEnv.Root, "nowhere", "chrome.exe")));
        var chrome = Path.Combine(TestEnv.Root, "msedge.exe");
        File.WriteAllText(chrome, "");
        Assert.Equal(chrome, ChromeLauncher.FindBrowser("\"" + chrome + "\""));

        // A browser the engine starts itself fails RunAsync at once, before its task, so the fix dialog gets the type.
        var old = Path.Combine(TestEnv.Root, "old", "chrome.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
        // The runtime's core library, copied under a chrome.exe name, gives a real PE file whose
        // version counts as too old.
        File.Copy(typeof(object).Assembly.Location, old);   // file version 4.x
        var stuck = Path.Combine(TestEnv.Root, "chrome");
        File.WriteAllText(stuck, "");                        // not executable
        foreach (var path in new[] { old, stuck })
        {
            var cfg = new AppConfig { ChromePath = path, CollectMode = "page" };
            var room = new RoomEngine(cfg, ChromeLauncher.PickFreePort(9400), Path.Combine(TestEnv.Root, "profile-broken"), 0, null!, "", default, true);
            // RunAsync is called without awaiting, so Record.Exception only sees an exception
            // thrown before the task is returned.
            Assert.IsType<ChromeLauncher.BrowserBrokenException>(Record.Exception(() => { room.RunAsync(); }));
            Assert.Equal(RoomEngine.RoomState.Stopped, room.State);
        }
    }

    [Fact]
    public void A_taken_port_is_open_and_the_next_free_one_of_the_block_is_picked()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try
        {
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            Assert.True(ChromeLauncher.PortOpen(port));
            var free = ChromeLauncher.PickFreePort(port);
            Assert.InRange(free, port + 1, port + 19);
            Assert.False(ChromeLauncher.PortOpen(free));
        }
        finally { l.Stop(); }
    }
}
