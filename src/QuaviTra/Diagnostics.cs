using System.Runtime.InteropServices;

namespace QuaviTra;

// 环境诊断：上传日志时附在包头，客服一眼看出浏览器、端口、采集设置。
public static class Diagnostics
{
    /// <summary>网页日志（RoomEngine 写，只有通道 1 写这一个文件）。</summary>
    public static string BrowserLogPath => Path.Combine(AppConfig.LogDir, "browser.log");

    public static List<string> Snapshot()
    {
        var cfg = AppConfig.Current;
        var lines = new List<string>();
        try
        {
            var path = ChromeLauncher.FindBrowser(cfg.ChromePath);
            var version = ChromeLauncher.BrowserVersion(path);
            lines.Add($"浏览器：{path}（{(version.Length > 0 ? version : "版本未知")}）");
        }
        catch (Exception e) { lines.Add("浏览器：未找到（" + e.Message + "）"); }
        // 三个通道的调试端口：9222 / 9242 / 9262
        for (int i = 0; i < AppConfig.MaxChannels; i++)
        {
            var port = 9222 + i * 20;
            lines.Add($"通道 {i + 1} 调试端口 {port}：" + (ChromeLauncher.PortOpen(port) ? "已打开" : "未打开"));
        }
        lines.Add($"采集通道：{cfg.CollectMode}｜隐身：{cfg.Stealth}｜不登录抖音：{cfg.SkipDouyinLogin}");
        lines.Add("运行时：" + RuntimeInformation.FrameworkDescription + " / " + RuntimeInformation.OSDescription);
        return lines;
    }
}
