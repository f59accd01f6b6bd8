using System.Text;
using System.Text.RegularExpressions;

namespace QuaviTra;

// 浏览器 profile 里的抖音登录态：查、清、从旧版目录迁移。
public static class ProfileSeeder
{
    /// <summary>Cookie 库：新版 Chrome 在 Default/Network/Cookies，老版在 Default/Cookies。</summary>
    private static string[] CookieFiles(string profile) =>
    [
        Path.Combine(profile, "Default", "Network", "Cookies"),
        Path.Combine(profile, "Default", "Cookies"),
    ];

    /// <summary>
    /// SQLite 行里 host_key、top_frame_site_key、name 依次紧挨着存成明文，
    /// 所以 "….douyin.com" 后面紧跟 "sessionid"（不是 sessionid_ss）就是抖音的登录 Cookie。
    /// </summary>
    private static readonly Regex SessionRx = new(@"douyin\.com(?:https?://[\w.\-]*)?sessionid(?!_)", RegexOptions.Compiled);

    public static bool HasDouyinCookie(string profile)
    {
        foreach (var f in CookieFiles(profile))
        {
            if (!File.Exists(f)) continue;
            try
            {
                // 浏览器开着时文件被它占用，所以要 FileShare.ReadWrite。
                using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var ms = new MemoryStream();
                fs.CopyTo(ms);
                if (SessionRx.IsMatch(Encoding.GetEncoding("ISO-8859-1").GetString(ms.ToArray()))) return true;
            }
            catch (Exception ex) { Logger.Warn("读取 Cookie 库失败: " + ex.Message); }
        }
        return false;
    }

    /// <summary>删掉 Cookie 库及其日志文件 = 退出抖音登录。</summary>
    public static void ClearDouyinLogin(string profile, string tag)
    {
        int n = 0;
        foreach (var f in CookieFiles(profile))
        {
            foreach (var p in new[] { f, f + "-journal" })
            {
                try { if (File.Exists(p)) { File.Delete(p); n++; } }
                catch (Exception ex) { Logger.Warn($"{tag} 删除 {p} 失败: {ex.Message}"); }
            }
        }
        Logger.Info($"{tag} 已清掉抖音登录态（删除 {n} 个 Cookie 文件）");
    }

    /// <summary>旧版每个账号只有一个 accounts\&lt;账号&gt;\profile；通道 1 的 profile 还没有时把它搬过来。</summary>
    public static void MigrateLegacyProfile(string profile, string tag)
    {
        try
        {
            var channelDir = Path.GetDirectoryName(profile)!;
            var legacy = Path.Combine(Path.GetDirectoryName(channelDir)!, "profile");
            if (!Directory.Exists(legacy) || Directory.Exists(profile)) return;
            Directory.CreateDirectory(channelDir);
            Directory.Move(legacy, profile);
            Logger.Info($"{tag} 旧版浏览器环境已迁移到 {profile}");
        }
        catch (Exception ex) { Logger.Warn($"{tag} 迁移旧版浏览器环境失败: {ex.Message}"); }
    }
}
