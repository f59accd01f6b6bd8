/*
 * Keeps per-account settings as JSON under the local app data folder, in one directory per account
 * named by SafeAccount. Load reads an account's config.json, resets a blank or loopback server
 * address to DefaultServer, and moves legacy top-level room data into channel 1. Save writes
 * through a temp file and then replaces the old file. Each channel has its own ChannelCfg, and
 * Room and RoomName read the channel named by LastChannel. A separate last.json remembers which
 * account to prefill at start. Errors are logged or swallowed, not thrown.
 */
using System.IO;
using System.Text.Json;

namespace QuaviTra
{
    /// <summary>
    /// 全局配置 —— 按"账号"隔离。每个账号独占一个目录：
    ///   %LOCALAPPDATA%\QuaviTra\accounts\<账号>\config.json            账号自己的配置
    ///   %LOCALAPPDATA%\QuaviTra\accounts\<账号>\c<通道>\profile\       该通道的独立浏览器环境
    ///   %LOCALAPPDATA%\QuaviTra\last.json                              上一次使用的账号
    /// 不同账号的通道、缓存、密码互不影响。
    /// </summary>
    public sealed class AppConfig
    {
        public const string DefaultServer = "https://server.example";
        public const int MaxChannels = 3;

        /// <summary>客户端版本号（三段）。优先读进程文件的 ProductVersion，其次读程序集版本，再不行退到内置值。</summary>
        public static readonly System.Version ClientVersion = ReadVersion();

        /// <summary>
        /// Returns only major.minor.build: ProductVersion "1.2.3+abc" becomes 1.2.3, and "1.2"
        /// becomes 1.2.0 because a missing build part is -1 and Math.Max raises it to 0. Any
        /// exception gives 0.5.0.
        /// </summary>
        private static System.Version ReadVersion()
        {
            try
            {
                // 单文件发行版里程序集版本不可靠，以进程文件的版本信息为准
                var path = System.Environment.ProcessPath;
                if (!string.IsNullOrEmpty(path))
                {
                    var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "";
                    int plus = fv.IndexOf('+'); if (plus > 0) fv = fv.Substring(0, plus);   // 去掉 git 提交后缀
                    if (System.Version.TryParse(fv, out var v))
                        return new System.Version(v.Major, v.Minor, System.Math.Max(v.Build, 0));
                }
                // Reached when there is no process path or the ProductVersion does not parse.
                var asm = typeof(AppConfig).Assembly.GetName().Version;
                return asm == null ? new System.Version(0, 5, 0) : new System.Version(asm.Major, asm.Minor, System.Math.Max(asm.Build, 0));
            }
            catch { return new System.Version(0, 5, 0); }
        }

        /// <summary>登录成功后是否自动启动抓取</summary>
        public bool AutoStart { get; set; } = false;
        /// <summary>跳过抖音登录</summary>
        public bool SkipDouyinLogin { get; set; } = false;

        /// <summary>旧版本的顶层字段，只用于迁移，为 null 时不落盘</summary>
        [System.Text.Json.Serialization.JsonPropertyName("Code")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyCode { get; set; }
        /// <summary>
        /// LegacyRoom alone owns the JSON name "Room" because the computed Room property is
        /// JsonIgnore; WhenWritingNull keeps it out of the file once migration sets it to null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("Room")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyRoom { get; set; }

        /// <summary>
        /// A process-wide instance that starts with default values.
        /// </summary>
        public static AppConfig Current { get; set; } = new AppConfig();

        public string Server { get; set; } = DefaultServer;
        public string Account { get; set; } = "";
        public string PasswordEnc { get; set; } = "";      // Base64(DPAPI CurrentUser)
        public bool RememberPwd { get; set; } = true;
        public string UserName { get; set; } = "";
        public string ExpireAt { get; set; } = "";
        public string ChromePath { get; set; } = "";
        public bool Stealth { get; set; } = true;
        public string CollectMode { get; set; } = "page";   // page | poll（免浏览器）

        /// <summary>上次使用的通道号（"1"~"3"）——下次启动优先进它</summary>
        public string LastChannel { get; set; } = "1";
        /// <summary>每个通道各自的直播间（最多 3 个，互不影响、各自独立的浏览器环境）</summary>
        public Dictionary<string, ChannelCfg> Channels { get; set; } = new Dictionary<string, ChannelCfg>();

        /// <summary>
        /// Serialized inside Channels, keyed by the channel number as a string.
        /// </summary>
        public sealed class ChannelCfg
        {
            public string Room { get; set; } = "";
            public string RoomName { get; set; } = "";
            /// <summary>该通道绑定的抖音账号</summary>
            public string Douyin { get; set; } = "";
        }

        // ---------------- 路径 ----------------
        private static string LocalAppData => System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        public static string Root => Path.Combine(LocalAppData, "QuaviTra");
        public static string AccountsRoot => Path.Combine(Root, "accounts");
        public static string LogDir => Path.Combine(Root, "logs");
        public static string LastAccountPath => Path.Combine(Root, "last.json");

        /// <summary>把账号字符串变成合法的文件夹名（Windows 不允许 \ / : * ? " &lt; &gt; |）</summary>
        public static string SafeAccount(string account)
        {
            // Null becomes empty and the name is trimmed; every invalid file-name character and
            // every dot turns into '_', so "a.b/c" becomes "a_b_c".
            string a = (account ?? "").Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) a = a.Replace(c, '_');
            // The explicit slash replacements also cover platforms where '\\' is a legal file-name
            // character.
            return a.Replace(".", "_").Replace("\\", "_").Replace("/", "_");
        }
        public static string AccountDir(string account) => Path.Combine(AccountsRoot, SafeAccount(account));
        public static string AccountConfigPath(string account) => Path.Combine(AccountDir(account), "config.json");
        /// <summary>账号 + 通道 唯一确定浏览器环境</summary>
        public static string ChannelProfile(string account, string channel) =>
            Path.Combine(AccountDir(account), "c" + channel, "profile");

        /// <summary>列出本机已经建过配置的账号</summary>
        public static List<string> SavedAccounts()
        {
            var list = new List<string>();
            try
            {
                if (!Directory.Exists(AccountsRoot)) return list;
                // Only folders that contain config.json count, and the folder name is returned,
                // which is the SafeAccount form rather than the typed account.
                foreach (var dir in Directory.GetDirectories(AccountsRoot))
                    if (File.Exists(Path.Combine(dir, "config.json"))) list.Add(Path.GetFileName(dir));
            }
            catch { /* 枚举有权限问题时视作空，不影响主流程 */ }
            return list;
        }

        public static AppConfig Load(string account)
        {
            var cfg = new AppConfig { Account = account ?? "" };
            // A blank account gets defaults without touching disk, and Save later refuses to write
            // them.
            if (string.IsNullOrWhiteSpace(account)) return cfg;     // 没输账号就根本不动配置
            try
            {
                string path = AccountConfigPath(account);
                if (!File.Exists(path))
                {
                    // 这是首次启动，属预期路径，只留个 Info 足矣
                    Logger.Info($"账号 [{account}] 首次使用，新建配置 {path}");
                    return cfg;
                }
                // Deserialization uses default options, so property names match case-sensitively.
                var j = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path));
                if (j == null) return cfg;
                // If the file has no account, the argument is used, so Save writes back to the
                // same folder.
                j.Account = string.IsNullOrWhiteSpace(j.Account) ? account : j.Account;
                if (string.IsNullOrWhiteSpace(j.Server)) j.Server = DefaultServer;
                // The reset to DefaultServer is held in memory and reaches disk only with a later
                // Save.
                if (j.Server.Contains("127.0.0.1") || j.Server.Contains("localhost"))
                {
                    Logger.Warn($"配置里的服务地址是 {j.Server}（本机测试地址），已改回 {DefaultServer}");
                    j.Server = DefaultServer;
                }
                // Migration may call Save, so it runs after Account and Server are settled.
                j.MigrateLegacyFields();
                return j;
            }
            catch (Exception e)
            {
                Logger.Error("配置加载失败: " + e.ToString());
                // A copy of the unreadable file is kept beside it with a fixed suffix before
                // defaults are returned, because the next Save overwrites the original.
                try { File.Copy(AccountConfigPath(account), AccountConfigPath(account) + ".损坏备份", true); } catch { }
                return cfg;
            }
        }

        /// <summary>
        /// 老版本把直播间存在顶层字段 Room/Code；现在真实来源是 Channels[通道]。
        /// 这里把旧字段并入通道 1 并立刻写回，之后旧字段就不再落盘。
        /// </summary>
        private void MigrateLegacyFields()
        {
            // A JSON null for Channels is replaced with an empty dictionary.
            if (Channels == null) Channels = new Dictionary<string, ChannelCfg>();
            // If channel 1 already has an entry, that entry wins and the legacy room is dropped
            // without being copied.
            if (!string.IsNullOrWhiteSpace(LegacyRoom) && !Channels.ContainsKey("1"))
            {
                Channels["1"] = new ChannelCfg { Room = LegacyRoom };
                Logger.Info($"[迁移] 旧配置的直播间已并入通道 1：{LegacyRoom}");
                LegacyRoom = null;
                // Writes back at once so the next Load already sees Channels["1"]; Save logs its
                // own failures, and migration then repeats on the next Load.
                try { Save(); } catch { }
            }
            LegacyRoom = null; LegacyCode = null;        // 真实来源只有 Channels[当前通道]
            // Any other value, including an empty one, resets to "1".
            if (LastChannel != "1" && LastChannel != "2" && LastChannel != "3") LastChannel = "1";
        }

        public void Save()
        {
            if (string.IsNullOrWhiteSpace(Account)) return;     // 没登录不写盘
            string path = AccountConfigPath(Account);
            // Writing to a temp file first means a failed write leaves the old config.json intact.
            string tmp = path + ".tmp";
            try
            {
                Directory.CreateDirectory(AccountDir(Account));
                File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, _opt));
                // 新建时直接 Move；覆盖时交给 OS 做原子替换，替换失败则退回覆盖复制。
                if (File.Exists(path))
                {
                    // A null backup name means no backup is made; on IOException the temp file is
                    // copied over the target and then removed.
                    try { File.Replace(tmp, path, null); }
                    catch (IOException) { File.Copy(tmp, path, true); try { File.Delete(tmp); } catch { } }
                }
                else File.Move(tmp, path);
            }
            catch (Exception e)
            {
                // Any failure removes the temp file and only logs, so callers never get an
                // exception from Save.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                Logger.Warn("配置保存失败: " + e.Message);
            }
        }

        /// <summary>
        /// Get-or-create: an unknown channel gets an empty ChannelCfg that is stored and saved, so
        /// reading Room for a new LastChannel adds an entry to Channels.
        /// </summary>
        public ChannelCfg Channel(string ch)
        {
            if (Channels == null) Channels = new Dictionary<string, ChannelCfg>();
            if (!Channels.TryGetValue(ch, out var c)) { c = new ChannelCfg(); Channels[ch] = c; }
            return c;
        }

        /// <summary>当前通道生效的直播间（只有这一个来源,见 MigrateLegacyFields）</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string Room => Channel(LastChannel).Room;
        /// <summary>
        /// JsonIgnore here and on Room keeps these computed values out of config.json.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string RoomName => Channel(LastChannel).RoomName;

        // ---------------- 上一次使用的账号（启动时自动填充） ----------------
        /// <summary>读取上次成功使用的账号；读不到返回空串</summary>
        public static string ReadLastAccount()
        {
            try
            {
                if (!File.Exists(LastAccountPath)) return "";
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(LastAccountPath));
                // Expects an object with an "account" string; a missing file, a parse error or a
                // non-string value gives an empty string.
                return doc.RootElement.TryGetProperty("account", out var a) ? a.GetString() ?? "" : "";
            }
            catch { return ""; }
        }
        public static void WriteLastAccount(string account)
        {
            try
            {
                Directory.CreateDirectory(Root);
                // The anonymous object serializes under the property name "account", the one
                // ReadLastAccount looks up; failures are ignored.
                File.WriteAllText(LastAccountPath, System.Text.Json.JsonSerializer.Serialize(new { account }));
            }
            catch { }
        }

        /// <summary>当前运行的账号与通道。</summary>
        public static string CurrentAccount { get; set; } = "";
        public static string CurrentChannel { get; set; } = "";
        /// <summary>
        /// Produces indented output; only Save uses these options.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions _opt = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
    }
}
