/*
 * Formats timestamped log lines, appends them to a daily file per account and channel, and raises
 * LineAdded for each line.
 */
namespace QuaviTra;

public static class Logger
{
    private static readonly object _lock = new();

    public static event Action<string>? LineAdded;

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg) => Write("ERROR", msg);

    private static void Write(string lvl, string msg)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] [{lvl}] {msg}";
        // The lock serializes appends from concurrent threads, and file errors are swallowed so
        // logging never throws.
        lock (_lock)
        {
            try
            {
                // Example: no account and channel "2" write to client-未登录-2-yyyyMMdd.log.
                var account = string.IsNullOrEmpty(AppConfig.CurrentAccount) ? "未登录" : AppConfig.CurrentAccount;
                var channel = string.IsNullOrEmpty(AppConfig.CurrentChannel) ? "-" : AppConfig.CurrentChannel;
                Directory.CreateDirectory(AppConfig.LogDir);
                File.AppendAllText(Path.Combine(AppConfig.LogDir, $"client-{account}-{channel}-{DateTime.Now:yyyyMMdd}.log"), line + "\n");
            }
            catch { }
        }
        // Raised outside the lock, even when the file write failed; subscriber exceptions are
        // ignored.
        try { LineAdded?.Invoke(line); } catch { }
    }
}
