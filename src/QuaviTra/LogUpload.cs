using System.Text;

namespace QuaviTra;

/// <summary>
/// 客户端日志上传：把环境诊断 + 最近的日志文件打成一个文本包，直接 POST 到中转的
/// /api/client/logpack?tag=douyin。
///
/// 上传包上限约 6MB（单个日志文件最多取末 1MB）。
/// </summary>
public static class LogUpload
{
    private const int MaxBytes = 6 * 1024 * 1024;     // 整包上限（防一次过大）
    private const int TailPerFile = 1024 * 1024;      // 单个日志文件最多取末 1MB

    /// <summary>
    /// A single shared client that bypasses any system proxy. Each request times out after 60
    /// seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { Proxy = null, UseProxy = false,
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate })
    { Timeout = TimeSpan.FromSeconds(60) };

    private static DateTime _lastAuto = DateTime.MinValue;
    private static readonly object _lock = new();

    /// <summary>上一次上传的结果（给界面显示）。</summary>
    public static string LastResult { get; private set; } = "";

    /// <summary>异常后台自动上传：10 分钟内只传一次，避免崩溃循环刷屏。后台执行、不阻塞调用方。</summary>
    public static void AutoUpload(string reason, int minGapMinutes = 10)
    {
        lock (_lock)
        {
            // The check and the timestamp update share the lock so that concurrent errors start
            // only one upload.
            if ((DateTime.Now - _lastAuto).TotalMinutes < minGapMinutes) return;
            // The time is stamped before the upload runs, so a failed upload still uses up the
            // interval.
            _lastAuto = DateTime.Now;
        }
        // Fire-and-forget: every exception is caught inside, so nothing escapes to the caller or
        // goes unobserved.
        _ = Task.Run(async () =>
        {
            try { var r = await UploadAsync(reason, silent: true); Logger.Info("日志已自动上传（" + reason + "）：" + r); }
            catch (Exception e) { Logger.Warn("日志自动上传失败（不影响采集）：" + e.Message); }
        });
    }

    /// <summary>收集日志+诊断并上传到中转。返回结果文字。</summary>
    public static async Task<string> UploadAsync(string reason, bool silent = false)
    {
        string server = (AppConfig.Current.Server ?? "https://relay.example").TrimEnd('/');
        // The account comes from the config account, then CurrentAccount, then "anon".
        string acct = string.IsNullOrWhiteSpace(AppConfig.Current?.Account)
            ? (string.IsNullOrWhiteSpace(AppConfig.CurrentAccount) ? "anon" : AppConfig.CurrentAccount)
            : AppConfig.Current.Account;
        string ver = AppConfig.ClientVersion.ToString(3);
        string body = BuildBundle(reason);
        string url = server + "/api/client/logpack?tag=douyin&ver=" + Uri.EscapeDataString(ver) + "&acc=" + Uri.EscapeDataString(acct);
        using var content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };
        using var resp = await Http.PostAsync(url, content);
        string respText = (await resp.Content.ReadAsStringAsync()).Trim();
        if (resp.IsSuccessStatusCode)
        {
            // 提取返回的文件名方便核查（可选）
            string name = "";
            // A non-JSON reply, or one without "name", leaves the name empty and does not fail the
            // upload.
            try { using var doc = System.Text.Json.JsonDocument.Parse(respText); if (doc.RootElement.TryGetProperty("name", out var n)) name = n.GetString() ?? ""; } catch { }
            LastResult = "已上传（" + (body.Length / 1024) + "KB）" + (name.Length > 0 ? " " + name : "");
            Logger.Info("日志上传成功（" + reason + "）：" + LastResult);
        }
        else
        {
            // Only the first 80 characters of the reply are shown.
            LastResult = "上传失败：HTTP " + (int)resp.StatusCode + " " + respText.Substring(0, Math.Min(80, respText.Length));
            Logger.Warn("日志上传失败（" + reason + "）：" + LastResult);
        }
        return LastResult;
    }

    /// <summary>组装上传文本：客户端采集环境（系统/配置/账号）+ 各日志文件末段。</summary>
    private static string BuildBundle(string reason)
    {
        var sb = new StringBuilder();
        sb.AppendLine("======== TELDEZA 客户端日志（直接上传，非 zip）========");
        sb.AppendLine("上传原因：" + reason);
        sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("版本：" + AppConfig.ClientVersion.ToString(3));
        sb.AppendLine("账号：" + (AppConfig.Current?.Account ?? AppConfig.CurrentAccount ?? ""));
        sb.AppendLine("通道：" + AppConfig.CurrentChannel);
        sb.AppendLine("服务端：" + (AppConfig.Current?.Server ?? "https://relay.example"));
        sb.AppendLine("电脑名：" + Environment.MachineName);
        sb.AppendLine("系统：" + Environment.OSVersion.VersionString + " / " + (Environment.Is64BitOperatingSystem ? "64 位" : "32 位"));
        sb.AppendLine("Windows 用户：" + Environment.UserName);
        sb.AppendLine("时区：" + TimeZoneInfo.Local.DisplayName);
        sb.AppendLine("进程位数：" + (Environment.Is64BitProcess ? "64" : "32") + "｜CPU 核数：" + Environment.ProcessorCount);
#if !NETFRAMEWORK
        sb.AppendLine("内存：" + (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024) + " MB");
#else
        sb.AppendLine("内存：" + (new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / 1024 / 1024) + " MB");
#endif
        // 环境诊断（依赖/助手/网页等）
        try { foreach (var l in Diagnostics.Snapshot()) sb.AppendLine(l); }
        catch (Exception e) { sb.AppendLine("（环境诊断收集失败：" + e.Message + "）"); }
        sb.AppendLine();
        sb.AppendLine("======== 日志文件 ========");
        var files = new List<string>();
        try
        {
            if (Directory.Exists(AppConfig.LogDir))
                files.AddRange(Directory.GetFiles(AppConfig.LogDir, "*.log").OrderByDescending(File.GetLastWriteTime));
            var bk = Diagnostics.BrowserLogPath;
            // The browser log goes in front so it always falls within the eight files taken below.
            if (File.Exists(bk)) files.Insert(0, bk); // 网页日志优先
        }
        catch { }
        // At most eight files, newest first after the browser log.
        foreach (var f in files.Take(8))
        {
            // The limit is checked only before each file, so one file can push the builder past
            // MaxBytes; the trim at the end handles that.
            if (sb.Length > MaxBytes) break;
            try
            {
                var fi = new FileInfo(f);
                sb.AppendLine();
                sb.AppendLine("---- " + fi.Name + "（" + (fi.Length / 1024) + "KB，末 " + (TailPerFile / 1024) + "KB）----");
                // FileShare.ReadWrite lets this read a log that the logger still has open for
                // writing.
                using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // A file smaller than 1MB is read from offset 0. For a 3MB file, reading starts at
                // 2MB.
                var start = Math.Max(0, fs.Length - TailPerFile);
                fs.Seek(start, SeekOrigin.Begin);
                using var sr = new StreamReader(fs, Encoding.UTF8);
                sb.AppendLine(sr.ReadToEnd());
            }
            catch (Exception e) { sb.AppendLine("（读取失败：" + e.Message + "）"); }
        }
        string result = sb.ToString();
        // Keeps the last MaxBytes characters, so an oversized package loses its header lines first
        // while the newest log text survives.
        if (result.Length > MaxBytes) result = result.Substring(result.Length - MaxBytes); // 防过大守卫
        return result;
    }
}
