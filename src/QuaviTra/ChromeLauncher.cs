using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace QuaviTra;

// 找浏览器（Chrome / Edge）、带远程调试端口启动它，以及端口探测。
public static class ChromeLauncher
{
    /// <summary>比这个主版本还老的浏览器不支持我们用到的调试命令。</summary>
    private const int MinMajorVersion = 90;

    /// <summary>找不到浏览器，或者填的路径不是 Chrome / Edge。</summary>
    public sealed class BrowserMissingException : Exception
    {
        public BrowserMissingException(string message) : base(message) { }
    }

    /// <summary>浏览器版本太老，或者启动不起来。</summary>
    public sealed class BrowserBrokenException : Exception
    {
        public BrowserBrokenException(string message) : base(message) { }
    }

    public static bool PortOpen(int port)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { Blocking = false };
            // 本机端口，1 秒连不上就当没开。非阻塞连接后直接 Poll，不等线程池，机器忙时也不误判。
            try { s.Connect(IPAddress.Loopback, port); }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.WouldBlock or SocketError.InProgress) { }
            return s.Poll(1_000_000, SelectMode.SelectWrite) && !s.Poll(0, SelectMode.SelectError);
        }
        catch { return false; }
    }

    /// <summary>端口上是不是 Chrome 的调试接口：/json/version 里有 "Browser"。</summary>
    public static async Task<bool> IsChromeDebugAsync(int port, int timeoutMs)
    {
        try
        {
            using var http = new HttpClient(new HttpClientHandler { Proxy = null, UseProxy = false })
            { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            using var doc = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/version"));
            return doc.RootElement.TryGetProperty("Browser", out _);
        }
        catch { return false; }
    }

    /// <summary>该通道 20 个端口一段（9222 / 9242 / 9262 起），取第一个没人用的。</summary>
    public static int PickFreePort(int basePort)
    {
        for (int p = basePort; p < basePort + 20; p++)
        {
            try
            {
                var l = new TcpListener(IPAddress.Loopback, p);
                l.Start();
                l.Stop();
                return p;
            }
            catch (SocketException) { }
        }
        return basePort;
    }

    public static bool OpenDownloadPage(string url, out string err)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            err = "";
            return true;
        }
        catch (Exception ex) { err = ex.Message; return false; }
    }

    /// <summary>
    /// 填了路径就用它（只认 Chrome 或 Edge）；没填就按 Windows 常见安装位置先找 Chrome 再找 Edge。
    /// </summary>
    public static string FindBrowser(string configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            var path = configured.Trim().Trim('"');
            var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            if (name is not ("chrome" or "msedge"))
                throw new BrowserMissingException($"浏览器路径只能填 Chrome 或 Edge（chrome.exe / msedge.exe），现在填的是：{path}");
            if (!File.Exists(path))
                throw new BrowserMissingException($"浏览器路径不存在：{path}\n请改正「高级设置 → 浏览器路径」，或者留空让软件自动找。");
            return path;
        }
        var places = new List<string>();
        foreach (var root in new[]
                 {
                     Environment.GetEnvironmentVariable("ProgramFiles"),
                     Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                     Environment.GetEnvironmentVariable("LOCALAPPDATA"),
                 })
            if (!string.IsNullOrEmpty(root)) places.Add(Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe"));
        foreach (var root in new[]
                 {
                     Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
                     Environment.GetEnvironmentVariable("ProgramFiles"),
                 })
            if (!string.IsNullOrEmpty(root)) places.Add(Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe"));
        return places.FirstOrDefault(File.Exists)
               ?? throw new BrowserMissingException("这台电脑上没找到 Chrome 或 Edge 浏览器。\n装好 Chrome 后再点「开始采集」；装在其他盘的话，在「高级设置 → 浏览器路径」里填上。");
    }

    /// <summary>浏览器文件版本；读不到版本信息时返回空串。</summary>
    public static string BrowserVersion(string path)
    {
        try { return FileVersionInfo.GetVersionInfo(path).FileVersion ?? ""; }
        catch { return ""; }
    }

    /// <summary>带调试端口和独立 profile 启动浏览器，窗口放在 (left, top)。</summary>
    public static Process Launch(string path, int port, string profile, int left, int top, int width, int height)
    {
        var major = 0;
        try { major = FileVersionInfo.GetVersionInfo(path).FileMajorPart; } catch { }
        // 读不到版本（0）就不拦，交给调试端口是否能连上来判断。
        if (major > 0 && major < MinMajorVersion)
            throw new BrowserBrokenException($"浏览器版本太老（{BrowserVersion(path)}），请装最新版 Chrome。");
        Directory.CreateDirectory(profile);
        var args = $"--remote-debugging-port={port} --user-data-dir=\"{profile}\" --no-first-run --no-default-browser-check " +
                   $"--window-position={left},{top} --window-size={width},{height} about:blank";
        try
        {
            return Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false })
                   ?? throw new BrowserBrokenException("浏览器启动失败：" + path);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new BrowserBrokenException($"浏览器启动失败（{ex.Message}）：{path}");
        }
    }
}
