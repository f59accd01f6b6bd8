/*
 * Helper calls for the tests. They create accounts and rooms on the stub servers, post chats, read
 * back what the control server received, and poll until a background effect appears. All calls
 * share one HttpClient that skips the proxy and does not follow redirects, and Post fails the test
 * on any non-success status.
 */
using System.Text;
using System.Text.Json;

namespace QuaviTra.Tests;

/// <summary>The stand-ins' own admin calls (stubs/Server), which only tests and tries make.</summary>
internal static class Stand
{
    public const string Server = AppConfig.DefaultServer;
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };

    public static string RepoRoot { get; } = FindRoot();

    private static string FindRoot()
    {
        // Walks up from the test binaries until a folder holds QuaviTra.slnx, so stubs/ paths
        // resolve from the repository root.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "QuaviTra.slnx"))) d = d.Parent!;
        return d.FullName;
    }

    public static async Task<string> Post(string url, object body)
    {
        using var resp = await Http.PostAsync(url, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        var text = await resp.Content.ReadAsStringAsync();
        Assert.True(resp.IsSuccessStatusCode, url + " → " + (int)resp.StatusCode + " " + text);
        return text;
    }

    public static async Task<JsonElement> Get(string url)
    {
        using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
        // The root is cloned because the JsonDocument is disposed on return, after which its
        // elements could no longer be read.
        return doc.RootElement.Clone();
    }

    /// <summary>A new account on the control stand-in, paid for 30 days unless told otherwise.</summary>
    public static async Task<string> Account(bool paid = true)
    {
        var user = TestEnv.NewAccount("u");
        await Post(Server + "/admin/account", new
        {
            user, password = "pw", userName = "主播" + user,
            expireAt = DateTime.Now.AddDays(paid ? 30 : -1).ToString("yyyy-MM-dd HH:mm:ss")
        });
        return user;
    }

    /// <summary>A live room on the Douyin stand-in; returns its web_rid and room_id.</summary>
    public static async Task<(string WebRid, string RoomId)> Room(bool live = true, string secUid = "")
    {
        // n is a non-negative 31-bit number, so web_rid runs from 100000000 to 2247483647 and
        // room_id has 19 digits; for n = 42 they are 100000042 and 7300000000000000042.
        var n = (ulong)Guid.NewGuid().GetHashCode() & 0x7FFFFFFF;
        var webRid = (100000000UL + n).ToString();
        var roomId = (7300000000000000000UL + n).ToString();
        await Post("https://live.douyin.com/admin/room", new { web_rid = webRid, room_id = roomId, nickname = "房主" + n, live, sec_uid = secUid });
        return (webRid, roomId);
    }

    public static Task Chat(string webRid, string nickname, string content) =>
        Post("https://live.douyin.com/admin/chat", new { web_rid = webRid, nickname, content });

    /// <summary>The chat texts the control stand-in received for that account.</summary>
    public static async Task<List<string>> Danmu(string user) =>
        (await Get(Server + "/admin/danmu")).EnumerateArray()
            .Where(e => e.GetProperty("account").GetString() == user)
            .Select(e => e.GetProperty("text").GetString()!).ToList();

    /// <summary>Waits for a condition that a background job makes true.</summary>
    public static async Task Until(Func<Task<bool>> ok, int seconds, string what)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!await ok())
        {
            // The condition is checked before the deadline, so a true result on the last try still
            // passes; each false result waits 300 ms.
            if (DateTime.Now > end) throw new TimeoutException(what);
            await Task.Delay(300);
        }
    }
}
