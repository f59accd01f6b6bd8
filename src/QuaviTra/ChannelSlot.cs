/*
 * Claims one numbered channel directory under an account by keeping its .lock file open
 * exclusively and locked in a static stream until released or the process exits. Acquire drops any
 * held claim, then tries channels in preference order, first those whose profile has the login
 * cookie, then any. TryTake does the locking, and Release closes the stream. OtherRunningChannels
 * probes the other lock files the same way to see which are held. Only one claim is held at a time
 * because _hold is shared.
 */
using System.IO;

namespace QuaviTra;

/// <summary>
/// 通道占位（按账号分的 "c{N}" 凭证包）。
/// 同账号同时运行两份应用会共用同一组凭证，会互相干扰，所以对活跃的账号每个通道最多一份。
/// 占位靠通道目录下 .lock 文件的独占打开，进程退出时自动释放。
/// </summary>
public static class ChannelSlot
{
    /// <summary>
    /// The open lock stream; disposing it frees the claim.
    /// </summary>
    private static FileStream? _hold;
    public static string Acquired { get; private set; } = "";

    /// <summary>按偏好顺序先找已登录抖音的空闲通道，否则取首个空闲的；抢到就一直持有到退出。</summary>
    public static string Acquire(string account, string prefer)
    {
        Release();
        var dir = AppConfig.AccountDir(account);
        foreach (var ch in Order(prefer))
        {
            // TryTake keeps the lock on success, so the first claimable channel ends the search.
            if (HasDouyin(account, ch) && TryTake(dir, ch)) { Acquired = ch; return ch; }
        }
        foreach (var ch in Order(prefer))
        {
            if (TryTake(dir, ch)) { Acquired = ch; return ch; }
        }
        // Empty means no channel could be claimed.
        return "";
    }

    /// <summary>该通道的浏览器配置里已有抖音登录 Cookie 才算。</summary>
    private static bool HasDouyin(string account, string ch)
        => ProfileSeeder.HasDouyinCookie(AppConfig.ChannelProfile(account, ch));

    private static bool TryTake(string dir, string ch)
    {
        var chDir = Path.Combine(dir, "c" + ch);
        try
        {
            Directory.CreateDirectory(chDir);
            _hold = new FileStream(Path.Combine(chDir, ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            _hold.Lock(0, 1);   // Mono 在 Linux 上不管 FileShare，靠这把锁挡住别的进程
            Acquired = ch;
            return true;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (Exception ex) { Logger.Warn($"通道 {ch} 抢锁异常: {ex.Message}"); }
        // If the file opened but Lock failed, closing the stream here leaves the file free for
        // others.
        _hold?.Dispose();
        _hold = null;
        return false;
    }

    public static void Release()
    {
        try { _hold?.Dispose(); } catch { }
        _hold = null;
        Acquired = "";
    }

    /// <summary>账号下正在运行的其他通道。</summary>
    public static List<string> OtherRunningChannels(string account)
    {
        var list = new List<string>();
        for (int i = 1; i <= AppConfig.MaxChannels; i++)
        {
            var ch = i.ToString();
            if (ch == Acquired) continue;
            var lockFile = Path.Combine(AppConfig.AccountDir(account), "c" + ch, ".lock");
            if (!File.Exists(lockFile)) continue;
            try
            {
                // Opening and locking succeed only when nobody else holds the file, and using
                // closes it again at once; an IOException means it is held and counts as running.
                using (var fs = new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) fs.Lock(0, 1);
            }
            catch (IOException) { list.Add(ch); }
            catch { }
        }
        return list;
    }

    private static IEnumerable<string> Order(string prefer)
    {
        // For example, prefer "2" with MaxChannels 3 yields 2, 1, 3; other prefer values give 1 up
        // to MaxChannels in order.
        if (prefer is "1" or "2" or "3") yield return prefer;
        for (int i = 1; i <= AppConfig.MaxChannels; i++)
        {
            var ch = i.ToString();
            if (ch != prefer) yield return ch;
        }
    }
}
