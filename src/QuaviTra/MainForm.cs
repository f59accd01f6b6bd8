using System.Diagnostics;

namespace QuaviTra;

/// <summary>
/// 主窗口：账号密码 + 日志框 + 高级设置。
/// </summary>
public sealed class MainForm : Form
{
    // 工具型做法：根据窗口内容切两档高度，不要每次打开都是一个空荡的大窗口
    private const int NarrowHeight = 458;
    private const int AdvancedHeight = 592;

    private AppConfig _cfg = new();
    private ServerClient? _srv;
    private Engine? _engine;
    private string _loadedAccount = "";   // _cfg 当前装的是哪个账号的
    private string _channel = "";         // 采集窗口编号
    private string _token = "";
    private bool _closing;
    private bool _exitConfirmed;          // 用户已确认「停掉采集再退出」，避免二次弹问
    private bool _roomEdited;             // 客户手动改过直播间文本框
    private bool _suppressRoomEvent;      // 程序自动填入时别当成手动修改

    // 登录状态：点「开始采集」或点「登录 / 重新登录」才真正登录，输账号不会自动打服务器
    private bool _loginOk;
    private string _loginAccount = "";
    private string _loginPwdKey = "";
    private string _loginUserName = "";
    private string _loginExpire = "";
    private string _updateUrl = "";          // 最新版下载地址（托盘气泡点击时跳转用）
    private bool _starting;               // 正在登录 / 启动窗口，防止重复点击

    // —— 控件 ——
    private readonly TextBox txtUser = new();
    private readonly TextBox txtPwd = new() { UseSystemPasswordChar = true };
    private readonly Button btnLogin = new() { Text = "登录", Width = 64, Height = 29 };
    private readonly CheckBox chkRemember = new() { Text = "记住密码", AutoSize = true };
    private readonly TextBox txtRoom = new()
    {
#if !NETFRAMEWORK
        PlaceholderText = "留空 = 自动识别这个抖音号的直播间；也可以直接粘分享文字/链接/房间号"
#else
        AccessibleDescription = "留空 = 自动识别这个抖音号的直播间；也可以直接粘分享文字/链接/房间号"
#endif
    };
    private readonly Label lblInfo = new() { AutoSize = false, Height = 20, ForeColor = Color.DimGray, AutoEllipsis = true };
    private readonly Button btnScan = new() { Text = "扫码登录", Width = 100, Height = 32 };
    private readonly Button btnRelogin = new() { Text = "重新登录", Width = 96, Height = 32 };
    private readonly Button btnStart = new() { Text = "开始采集", Width = 120, Height = 36 };
    private readonly Button btnStop = new() { Text = "停止", Width = 90, Height = 36, Enabled = false };
    private readonly Label lblState = new() { AutoSize = false, Height = 44, ForeColor = Color.DimGray };
    private readonly ListBox lstLog = new() { IntegralHeight = false };

    // 高级设置（默认折叠）
    private readonly CheckBox chkAdv = new() { Text = "高级设置 ▾", AutoSize = true };
    private readonly Panel pnlAdv = new() { Visible = false, Height = 96, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox txtChromePath = new();
    private readonly CheckBox chkAuto = new() { Text = "启动后自动开始采集", AutoSize = true };
    private readonly CheckBox chkStealth = new() { Text = "隐身模式（采集浏览器完全隐藏）", AutoSize = true };
    private readonly CheckBox chkNoLogin = new() { Text = "不登录抖音也能采集（必须填直播间，实验功能）", AutoSize = true };

    // 采集通道：页面（开浏览器读）/ 免浏览器（省内存、不用扫码）
    private static readonly (string Key, string Label)[] ChannelChoices =
    {
        ("page", "开页面（默认，最稳）"),
        ("poll", "免浏览器（省内存、不用扫码）"),
    };
    private readonly ComboBox cboChannel = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
    private readonly Label lblChannel = new() { Text = "采集通道", AutoSize = true };
    private readonly NotifyIcon _tray = new() { Text = "TELDEZA 采集客户端" };
    private readonly System.Windows.Forms.Timer _uiTimer = new() { Interval = 800 };
    private readonly System.Windows.Forms.Timer _chromePathSaveTimer = new() { Interval = 800 };
    private readonly ToolTip _tip = new() { AutoPopDelay = 8000 };

    public MainForm()
    {
        Text = $"TELDEZA 采集客户端 v{AppConfig.ClientVersion}";
        ClientSize = new Size(600, NarrowHeight);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(140, 90);

        // ——— 顶部：账号 / 密码 / 登录 ———
        var lblUser = new Label { Text = "账号", AutoSize = true, Left = 12, Top = 18 };
        txtUser.SetBounds(46, 14, 138, 27);
        var lblPwd = new Label { Text = "密码", AutoSize = true, Left = 192, Top = 18 };
        txtPwd.SetBounds(226, 14, 96, 27);
        btnLogin.SetBounds(328, 13, 64, 29);
        chkRemember.SetBounds(400, 17, 86, 24);
        var lnkPay = new LinkLabel { Text = "开通/续费", AutoSize = true };
        lnkPay.SetBounds(494, 18, 94, 21);
        lnkPay.LinkClicked += (s, e) => OpenWeb();

        // ——— 第二行：直播间 ———
        var lblRoom = new Label { Text = "直播间", AutoSize = true, Left = 12, Top = 56 };
        txtRoom.SetBounds(60, 52, 528, 27);
        txtRoom.TextChanged += (s, e) => { if (!_suppressRoomEvent) _roomEdited = true; };
        lblInfo.SetBounds(12, 82, 576, 20);

        // ——— 第三行：扫码登录 / 启动采集 / 停止 ———
        btnScan.SetBounds(12, 106, 100, 32);
        btnRelogin.SetBounds(118, 106, 96, 32);
        chkNoLogin.SetBounds(222, 110, 366, 24);
        lblState.SetBounds(12, 138, 576, 46);
        btnStart.SetBounds(12, 190, 120, 36);
        btnStart.FlatStyle = FlatStyle.Flat;
        btnStart.FlatAppearance.BorderSize = 0;
        btnStart.BackColor = Color.FromArgb(0, 120, 215);
        btnStart.ForeColor = Color.White;
        btnStop.SetBounds(140, 190, 90, 36);
        var lblMulti = new Label
        {
            Text = "一个窗口采一个直播间；要再采一个，再双击一次本程序",
            AutoSize = true,
            Left = 246, Top = 200,
            ForeColor = Color.Firebrick,
        };

        // ——— 日志框 ———
        lstLog.SetBounds(12, 232, 576, 148);

        // ——— 日志目录 + 一键上传 ———
        var btnOpenLog = new Button { Text = "打开日志目录", Left = 12, Top = 386, Width = 110, Height = 28 };
        var btnZip = new Button { Text = "上传日志给客服", Left = 130, Top = 386, Width = 120, Height = 28 };
        btnOpenLog.Click += (s, e) =>
        {
            Directory.CreateDirectory(AppConfig.LogDir);
            Process.Start(new ProcessStartInfo("explorer.exe", AppConfig.LogDir) { UseShellExecute = true });
        };
        btnZip.Click += BtnZip_Click;

        // ——— 高级设置（折叠）———
        chkAdv.SetBounds(12, 420, 100, 23);
        // The form height switches between the two constants, so the advanced panel below 446 fits
        // only in the taller size.
        chkAdv.CheckedChanged += (s, e) => { pnlAdv.Visible = chkAdv.Checked; ClientSize = new Size(600, chkAdv.Checked ? AdvancedHeight : NarrowHeight); };
        var lblChromeHint = new Label
        {
            Text = "浏览器路径（留空自动找 Chrome / Edge；只有装在其他盘才需要填，只填 Chrome 或 Edge）",
            AutoSize = true, Left = 16, Top = 8
        };
        txtChromePath.SetBounds(16, 30, 400, 27);
        chkAuto.SetBounds(16, 64, 200, 24);
        chkStealth.SetBounds(226, 64, 330, 24);
        lblChannel.SetBounds(16, 96, 62, 23);
        cboChannel.SetBounds(80, 93, 190, 24);
        foreach (var (_, label) in ChannelChoices)
            cboChannel.Items.Add(label);
        cboChannel.SelectedIndex = 0;
        cboChannel.SelectedIndexChanged += (s, e) =>
        {
            // Index -1 is possible while the selection is being cleared, so it is ignored.
            if (cboChannel.SelectedIndex >= 0 && cboChannel.SelectedIndex < ChannelChoices.Length)
            {
                _cfg.CollectMode = ChannelChoices[cboChannel.SelectedIndex].Key;
                // Changes are saved only when an account is loaded. Before that, the change stays
                // in memory and may be replaced when LoadAccount loads a config.
                if (!string.IsNullOrWhiteSpace(_loadedAccount))
                    _cfg.Save();
                SayChannelTip();
            }
        };
        pnlAdv.Controls.AddRange(new Control[] { lblChromeHint, txtChromePath, chkAuto, chkStealth, lblChannel, cboChannel });
        pnlAdv.SetBounds(12, 446, 576, 130);

        Controls.AddRange(new Control[]
        {
            lblUser, txtUser, lblPwd, txtPwd, btnLogin, chkRemember, lnkPay,
            lblRoom, txtRoom, lblInfo, btnScan, btnRelogin, chkNoLogin, lblState, btnStart, btnStop, lblMulti,
            lstLog, btnOpenLog, btnZip, chkAdv, pnlAdv,
        });

        // ——— 提示（都用悬停提示挂在控件上）———
        _tip.SetToolTip(txtUser, "网页端注册的账号；一个账号最多同时采 3 个直播间");
        _tip.SetToolTip(txtPwd, "密码只加密保存在本机，换电脑要重新登录");
        _tip.SetToolTip(btnLogin, "点一下确认这个账号能不能用（密码对不对、有没有到期）。放心点，不会影响正在采集的窗口");
        _tip.SetToolTip(lnkPay, "打开网页端：开通账号 / 续费月卡 / 配置话术");
        _tip.SetToolTip(btnScan, "没开始采集也能点：会打开浏览器窗口让你扫码登录抖音；采集中点它 = 把窗口挪出来/收回");
        _tip.SetToolTip(btnRelogin, "换一个抖音号：退出当前抖音账号并释放这个窗口绑定的直播间，重新扫码（没开始采集也能点）");
        _tip.SetToolTip(txtRoom, "留空就行：扫码登录后自动认出这个抖音号的直播间。\n也可以把抖音里「分享 → 复制链接」得到的一整段文字直接粘进来，不用自己挑链接。\n直播间地址、v.douyin.com 短链、主播主页链接、房间号，都能认。");
        _tip.SetToolTip(lstLog, "运行日志：登录失败、被踢、余额/到期等都会写在这里");
        btnStart.Click += (s, e) => StartAsync(false);
        btnStop.Click += BtnStop_Click;
        btnScan.Click += BtnScan_Click;
        btnRelogin.Click += BtnRelogin_Click;
        btnLogin.Click += BtnLogin_Click;
        txtUser.Leave += (s, e) => SwitchAccountIfChanged();

        // 浏览器路径：改动要保存下来
        txtChromePath.TextChanged += (s, e) =>
        {
            // TextChanged also fires when LoadAccount fills this box. The check stops those fills
            // from being written into a config that is not yet the loaded account's.
            if (string.IsNullOrWhiteSpace(_loadedAccount)) return;   // 正在载入账号时不要互相覆盖
            _cfg.ChromePath = txtChromePath.Text.Trim();
            _chromePathSaveTimer.Stop();
            // Restarting the 800 ms timer on every keystroke means the save happens once, after
            // typing pauses for 800 ms.
            _chromePathSaveTimer.Start();                            // 防抖，停顿后才写盘
        };
        txtChromePath.Leave += (s, e) =>
        {
            if (string.IsNullOrWhiteSpace(_loadedAccount)) return;
            _chromePathSaveTimer.Stop();
            _cfg.ChromePath = txtChromePath.Text.Trim();
            // Leaving the box saves immediately and cancels the pending timed save. A failed save
            // is ignored here.
            try { _cfg.Save(); } catch { }
        };
        chkAuto.CheckedChanged += (s, e) =>
        {
            _cfg.AutoStart = chkAuto.Checked;
            if (!string.IsNullOrWhiteSpace(_loadedAccount))
                _cfg.Save();
        };
        chkStealth.CheckedChanged += (s, e) =>
        {
            _cfg.Stealth = chkStealth.Checked;
            if (!string.IsNullOrWhiteSpace(_loadedAccount))
                _cfg.Save();
            _tip.SetToolTip(chkStealth, chkStealth.Checked
                ? "采集时这台电脑上看不到浏览器：屏幕上没有、任务栏没有、Alt+Tab 也翻不到（默认）。改动下次启动浏览器时生效"
                : "窗口显示在桌面上（非隐身）。改动下次启动浏览器时生效");
        };
        chkNoLogin.CheckedChanged += (s, e) =>
        {
            _cfg.SkipDouyinLogin = chkNoLogin.Checked;
            if (!string.IsNullOrWhiteSpace(_loadedAccount))
                _cfg.Save();
            _tip.SetToolTip(chkNoLogin, chkNoLogin.Checked
                ? "打开后不用扫码登录抖音，直接填直播间（房间号/分享链接）就能采。\n直播间必须填：留空 = 自动识别「这个号自己的直播间」，那只能先登录才知道是哪个号。\n语音房不支持（仍要扫码）。改动下次点「开始采集」时生效"
                : "关闭时按原流程：先扫码登录抖音，直播间可以留空（自动识别）");
        };

        chkRemember.CheckedChanged += (s, e) =>
        {
            _cfg.RememberPwd = chkRemember.Checked;
            if (!string.IsNullOrWhiteSpace(_loadedAccount))
            {
                // Unchecking clears the stored encrypted password at once, but only when an
                // account is loaded. Otherwise the change reaches the file only at the next
                // successful login.
                if (!chkRemember.Checked) _cfg.PasswordEnc = "";
                _cfg.Save();
            }
        };

        Logger.LineAdded += line =>
        {
            if (IsDisposed) return;
            try
            {
                // Logger may fire from any thread, including after the handle is gone. BeginInvoke
                // failures are swallowed, so a closing form never throws from logging.
                if (InvokeRequired) { try { BeginInvoke(new Action(() => AddLog(line))); } catch { } }
                else AddLog(line);
            }
            catch { }
        };

        // 托盘（本工具应长时间坐着采集：用户没看见窗口时双击托盘能回来停）
        _tray.Icon = SystemIcons.Shield;
        _tray.Text = "TELDEZA 采集客户端";
        _tray.Visible = true;
        _tray.DoubleClick += (s, e) => RestoreFromTray();
        _tray.BalloonTipClicked += (s, e) =>   // 升级气泡 → 直接跳下载页
        {
            if (_updateUrl.Length == 0) return;
            try { Process.Start(new ProcessStartInfo(_updateUrl) { UseShellExecute = true }); }
            catch (Exception ex) { Logger.Warn("气泡点击打开下载页失败: " + ex.Message); }
        };
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("显示主界面", null, (s, e) => RestoreFromTray());
        trayMenu.Items.Add("开始采集", null, (s, e) => { RestoreFromTray(); if (_engine == null && !_starting) StartAsync(false); });
        trayMenu.Items.Add("停止", null, (s, e) => BtnStop_Click(s, e));
        trayMenu.Items.Add("打开网页端", null, (s, e) => OpenWeb());
        trayMenu.Items.Add("检查更新", null, (s, e) => CheckUpdateAsync(showIfLatest: true));
        trayMenu.Items.Add("退出", null, TrayExit_Click);
        _tray.ContextMenuStrip = trayMenu;

        // ——— 定时器：扫码窗口状态、直播中/未开播/离线、绑定的抖音号，都不产生事件 ———
        _uiTimer.Tick += (s, e) => RefreshUi();
        _uiTimer.Start();
        _chromePathSaveTimer.Tick += (s, e) =>
        {
            _chromePathSaveTimer.Stop();
            if (string.IsNullOrWhiteSpace(_loadedAccount)) return;
            _cfg.ChromePath = txtChromePath.Text.Trim();
            try { _cfg.Save(); } catch { }
        };

        FormClosing += MainForm_FormClosing;
        Load += MainForm_Load;
        // 窗口第一次显示时清掉输入框的选中状态
        Shown += (s, e) =>
        {
            try
            {
                txtUser.SelectionLength = 0;
                txtPwd.SelectionLength = 0;
            }
            catch { }
        };
    }

    /// <summary>载入某账号的配置。fillInputs=true 时把账号/密码/直播间填进输入框。</summary>
    private void LoadAccount(string account, bool fillInputs)
    {
        _cfg = AppConfig.Load(account);
        AppConfig.Current = _cfg;
        _loadedAccount = account;

        if (fillInputs)
        {
            // The account box is filled only when it is empty. This keeps the text the user typed
            // when switching arrives through SwitchAccountIfChanged.
            if (string.IsNullOrWhiteSpace(txtUser.Text)) txtUser.Text = account;
            var pwd = Dpapi.Unprotect(_cfg.PasswordEnc);
            if (!string.IsNullOrEmpty(pwd)) txtPwd.Text = pwd;
            chkRemember.Checked = _cfg.RememberPwd;
            // The room shown is the one stored for the channel used last, not a fixed channel.
            SetRoomText(_cfg.Channel(_cfg.LastChannel).Room);
            txtChromePath.Text = _cfg.ChromePath;
            chkAuto.Checked = _cfg.AutoStart;
            chkStealth.Checked = _cfg.Stealth;
            chkNoLogin.Checked = _cfg.SkipDouyinLogin;
            var ci = Array.FindIndex(ChannelChoices,
                c => string.Equals(c.Key, _cfg.CollectMode, StringComparison.OrdinalIgnoreCase));
            // An unknown or empty CollectMode falls back to index 0, the "page" choice.
            cboChannel.SelectedIndex = ci >= 0 ? ci : 0;
            SayChannelTip();
        }
        UpdateInfoLabel();
    }

    private void SetRoomText(string room)
    {
        // try/finally guarantees the suppress flag is reset even if setting Text throws.
        // _roomEdited is cleared after it, because a programmatic fill is never a user edit.
        _suppressRoomEvent = true;
        try { txtRoom.Text = room; }
        finally { _suppressRoomEvent = false; }
        _roomEdited = false;
    }

    /// <summary>输入框里填了另一个账号时，切过去（采集中别换）。</summary>
    private void SwitchAccountIfChanged()
    {
        var account = txtUser.Text.Trim();
        // The account cannot be switched while an engine runs. The engine was built on the current
        // _cfg, and LoadAccount would replace _cfg and AppConfig.Current beneath it.
        if (account.Length == 0 || account == _loadedAccount || _engine != null) return;
        Logger.Info("切换账号：" + _loadedAccount + " → " + account);
        LoadAccount(account, fillInputs: true);
    }

    /// <summary>
    /// An empty password box falls back to the stored DPAPI-encrypted password. A remembered
    /// password therefore still works for login and auto-start when the box was never filled.
    /// </summary>
    private string CurrentPassword => txtPwd.Text.Length > 0 ? txtPwd.Text : Dpapi.Unprotect(_cfg.PasswordEnc);

    /// <summary>
    /// This is the first 16 hex characters (8 bytes) of the SHA-256 of the password. It is only
    /// compared with the key stored at login, to notice that the password box changed since then,
    /// so the plain password is not kept in a field. A null password hashes as an empty string.
    /// </summary>
    private static string PwdKey(string pwd) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(pwd ?? ""))).Substring(0, 16);

    /// <summary>
    /// This becomes false as soon as the account or password in the boxes differs from the pair
    /// that last passed login. Editing either box therefore shows "未登录" without any server call.
    /// </summary>
    private bool IsLoggedIn =>
        _loginOk && _loginAccount == txtUser.Text.Trim() && _loginPwdKey == PwdKey(CurrentPassword);

    private void UpdateInfoLabel()
    {
        var user = txtUser.Text.Trim();
        if (string.IsNullOrWhiteSpace(user) && string.IsNullOrWhiteSpace(_loadedAccount))
        {
            lblInfo.ForeColor = Color.DimGray;
            lblInfo.Text = "第一次使用：填网页端注册的账号密码 → 点「登录」→ 点「扫码登录」";
            _tip.SetToolTip(lblInfo, lblInfo.Text);
            return;
        }
        var loggedIn = IsLoggedIn;
        var shownUser = loggedIn && !string.IsNullOrWhiteSpace(_loginUserName)
            ? _loginUserName : string.IsNullOrWhiteSpace(_cfg.UserName) ? (user.Length > 0 ? user : _loadedAccount) : _cfg.UserName;
        var expire = ExpireText(loggedIn && !string.IsNullOrWhiteSpace(_loginExpire) ? _loginExpire : _cfg.ExpireAt);
        var ch = !string.IsNullOrEmpty(_channel) ? _channel : _cfg.LastChannel;
        var dy = _cfg.Channel(ch).Douyin;
        var accounts = AppConfig.SavedAccounts().Count;

        var pieces = new List<string>
        {
            "账号 " + shownUser,
            loggedIn ? "已连服务端" : "未登录",
            expire,
        };
        pieces.Add(string.IsNullOrWhiteSpace(dy) ? "抖音未登录" : "抖音 " + dy);
        if (accounts > 1) pieces.Add($"本机还有 {accounts - 1} 个账号");

        lblInfo.ForeColor = loggedIn ? Color.SeaGreen : Color.DimGray;
        lblInfo.Text = string.Join("　·　", pieces);
        _tip.SetToolTip(lblInfo, lblInfo.Text + (loggedIn ? "" : "\n（点右边「登录」确认账号可用）"));
    }

    private static string ExpireText(string expireAt)
    {
        // An empty expiry is shown as unlimited. Text that does not parse as a date is shown as it
        // stands.
        if (string.IsNullOrWhiteSpace(expireAt)) return "月卡不限";
        if (!DateTime.TryParse(expireAt, out var dt)) return "月卡：" + expireAt;
        // Only dates are compared. An expiry later today gives 0 days left, and any earlier day
        // gives a negative value, shown as expired. For example, expiry three days from today
        // shows "月卡剩 3 天".
        var left = (dt.Date - DateTime.Today).Days;
        if (left < 0) return "已到期（" + dt.ToString("yyyy-MM-dd") + "）";
        return $"月卡剩 {left} 天（{dt:yyyy-MM-dd}）";
    }

    private void UpdateTitle()
    {
        var user = string.IsNullOrWhiteSpace(_cfg.UserName) ? _cfg.Account : _cfg.UserName;
        if (string.IsNullOrWhiteSpace(user))
            Text = $"TELDEZA 采集客户端 v{AppConfig.ClientVersion}";
        else if (string.IsNullOrEmpty(_channel))
            Text = $"TELDEZA 采集客户端 v{AppConfig.ClientVersion} · {user}";
        else
            Text = $"TELDEZA 采集客户端 v{AppConfig.ClientVersion} · {user} · 窗口 {_channel}";
        _tray.Text = string.IsNullOrWhiteSpace(user) ? "TELDEZA 采集客户端" : "TELDEZA 采集 · " + user;
    }

    private void OpenWeb()
    {
        try
        {
            Logger.Info("打开网页端: https://collector.example");
            Process.Start(new ProcessStartInfo("https://collector.example") { UseShellExecute = true });
        }
        catch (Exception ex) { Logger.Warn("打开网页端失败: " + ex.Message); }
    }

    private string ServerUrl =>
        !string.IsNullOrWhiteSpace(_cfg.Server) ? _cfg.Server.Trim() : "https://collector.example";

    private void MainForm_Load(object? sender, EventArgs e)
    {
        // 不让任何控件一开始就拿到焦点（避免窗口显示时文本被选中）
        try { ActiveControl = null; } catch { }

        var last = AppConfig.ReadLastAccount();
        if (!string.IsNullOrWhiteSpace(last))
        {
            LoadAccount(last, fillInputs: true);
            Logger.Info("自动载入上次账号: " + last);
        }
        else
        {
            txtRoom.Text = "";
            UpdateInfoLabel();
        }
        UpdateTitle();
        RefreshUi();

        var autoStart = Environment.GetCommandLineArgs().Any(a => a.Equals("-auto", StringComparison.OrdinalIgnoreCase));
        // Auto-start needs an account in the box and a password, typed or remembered, plus either
        // the -auto command-line flag or the saved AutoStart setting.
        if ((autoStart || _cfg.AutoStart) && !string.IsNullOrWhiteSpace(txtUser.Text) && CurrentPassword.Length > 0)
        {
            // 启动后自动开始采集（含开机自启快捷方式带 -auto）
            Logger.Info("自动启动采集");
            StartAsync(false);
        }

        // 自动检查更新（后台、静默；服务层没这个接口或网络不通都不打扰客户）
        CheckUpdateAsync(showIfLatest: false);

        // 启动 25 秒后静默上传一次本机日志（客户遇到问题，客服不用等他点「上传日志」）
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(25000);
                LogUpload.AutoUpload("客户端启动", 1);
            }
            catch { }
        });

        Logger.Info("主窗口就绪：" + Text);
    }

    /// <summary>检查更新：向服务器取最新版本；有新版就提示并给出下载地址（showIfLatest 时"已是最新"也弹一下）。</summary>
    private async Task CheckUpdateAsync(bool showIfLatest)
    {
        try
        {
            using var sc = new ServerClient(ServerUrl);
            var (latest, downloadUrl, notes) = await sc.GetVersionAsync();

            if (string.IsNullOrWhiteSpace(latest) || string.IsNullOrWhiteSpace(downloadUrl))
            {
                if (showIfLatest)
                    MessageBox.Show("服务器未发布新版本信息，当前已是最新。", "TELDEZA 客户端",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A missing assembly version is treated as 0.0.0, so any parseable published version
            // counts as newer.
            var current = typeof(AppConfig).Assembly.GetName().Version ?? new Version(0, 0, 0);
            // Version compares component by component, so 1.2.10 > 1.2.9. A published string that
            // does not parse is treated as not newer, and no dialog appears unless showIfLatest is
            // set.
            if (Version.TryParse(latest, out var latestVer) && latestVer > current)
            {
                // The URL is remembered for the balloon click handler. An empty _updateUrl makes
                // that click do nothing.
                _updateUrl = downloadUrl;
                Logger.Warn("发现新版本 " + latest + "（当前 " + current + "），下载地址: " + downloadUrl);

                // 托盘气泡 + 弹窗
                _tray.ShowBalloonTip(10000, "TELDEZA 客户端有新版本 " + latest, "点这个气泡直接下载（也可以点主界面的弹窗）", ToolTipIcon.Info);
                ShowUpdateDialog(latest, current.ToString(3), notes ?? "", downloadUrl);
            }
            else if (showIfLatest)
            {
                MessageBox.Show("当前已是最新版本（" + current + "）。", "TELDEZA 客户端",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("检查更新失败: " + ex.Message);
        }
    }

    private void ShowUpdateDialog(string latest, string current, string notes, string url)
    {
        Action show = () =>
        {
            try
            {
                using var dlg = new UpdateDialog(latest, current, notes, url);
                // The dialog is owned by the form only when the form is visible. While it is
                // hidden in the tray, it opens unowned so it is not tied to an invisible owner.
                if (Visible && !IsDisposed) dlg.ShowDialog(this);
                else dlg.ShowDialog();
                if (dlg.Opened) Logger.Info("已复制下载地址并打开浏览器下载新版本");
                else if (dlg.Copied) Logger.Info("已复制下载地址（客户选择手动下载）");
                else Logger.Info("客户选择了以后再说，跳过本次升级");
            }
            catch (Exception ex)
            {
                // 弹窗失败（极少见）就退回原先的 MessageBox，至少弹窗也得让客户看得到
                Logger.Warn("更新提示窗失败，退回 MessageBox: " + ex.Message);
                MessageBox.Show(
                    $"发现新版本 {latest}（当前 {current}）\n\n" +
                    (string.IsNullOrWhiteSpace(notes) ? "" : notes + "\n\n") +
                    $"下载地址：\n{url}\n\n" +
                    "下载后关闭本程序、用新文件覆盖旧文件即可。\n" +
                    "账号和抖音登录态都在本机 AppData 里，升级不会丢（多开出的窗口也一样）。",
                    "TELDEZA 客户端 更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };

        // The dialog is marshalled to the UI thread when called from another thread. A BeginInvoke
        // failure is swallowed.
        if (InvokeRequired)
        {
            try { BeginInvoke(show); } catch { }
        }
        else
        {
            show();
        }
    }

    private void AddLog(string line)
    {
        lstLog.Items.Add(line);
        while (lstLog.Items.Count > 300) lstLog.Items.RemoveAt(0);
        lstLog.TopIndex = lstLog.Items.Count - 1;
    }

    private async void BtnZip_Click(object? sender, EventArgs e)
    {
        var btn = sender as Button;
        try
        {
            if (btn != null) { btn.Enabled = false; btn.Text = "正在上传…"; }
            Logger.Info("客户点了「上传日志给客服」，开始上传");
            var result = await LogUpload.UploadAsync("客户手动点上传", silent: true);
            MessageBox.Show(result.StartsWith("已上传")
                ? "日志已经传到服务器了。\n\n客服那边可以直接看到，你不用再发文件。"
                : "上传没成功：" + result + "\n\n已改成打包到桌面，把这个文件发给客服即可。"
                , "TELDEZA 客户端", MessageBoxButtons.OK,
                result.StartsWith("已上传") ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // The desktop zip is made only when the upload result does not start with "已上传". The
            // user sees the failure message before the zip dialog.
            if (!result.StartsWith("已上传")) FallbackZip();
        }
        catch (Exception ex)
        {
            Logger.Warn("上传日志失败，退回打包：" + ex.Message);
            FallbackZip();
        }
        finally
        {
            if (btn != null) { btn.Enabled = true; btn.Text = "上传日志给客服"; }
        }
    }

    private void FallbackZip()
    {
        try
        {
            Directory.CreateDirectory(AppConfig.LogDir);
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var dest = Path.Combine(desktop, $"ZDB客户端日志_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            // CreateFromDirectory throws if the destination exists. The name has one-second
            // resolution, so this only matters for two clicks within the same second.
            if (File.Exists(dest)) File.Delete(dest);
            System.IO.Compression.ZipFile.CreateFromDirectory(AppConfig.LogDir, dest);
            Logger.Info("日志包已生成 " + dest);
            MessageBox.Show("日志包已保存到桌面：\n" + dest + "\n\n把这个文件发给客服即可（多开的所有窗口日志都在里面）。",
                "TELDEZA 客户端", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("打包也失败了: " + ex.Message, "TELDEZA 客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ———— UI ↔ 引擎 ————
    private void RefreshUi()
    {
        if (IsDisposed) return;
        try
        {
            var room = _engine?.Room;
            // Scan and Relogin stay usable during collection, since both act on a running engine.
            // Login and Start are only available with no engine.
            btnScan.Enabled = !_starting;
            btnRelogin.Enabled = !_starting;
            btnLogin.Enabled = !_starting && _engine == null;
            btnScan.Text = room is { WindowShown: true } ? "收回窗口" : "扫码登录";
            btnStart.Enabled = !_starting && _engine == null;
            btnStop.Enabled = _engine != null;
            lblState.Text = ComposeStatus(room);
            // A null room, meaning no engine yet, falls to the default grey.
            lblState.ForeColor = room?.State switch
            {
                RoomEngine.RoomState.Error => Color.FromArgb(190, 30, 30),
                RoomEngine.RoomState.WaitingLogin => Color.FromArgb(190, 110, 0),
                RoomEngine.RoomState.Live => Color.FromArgb(20, 125, 60),
                _ => Color.DimGray,
            };
        }
        catch { }
    }

    private void SayChannelTip()
    {
        var mode = _cfg.CollectMode;
        _tip.SetToolTip(cboChannel, mode == "poll"
            ? "不开浏览器、不用扫码登录抖音：一条网络请求/秒直接读弹幕。\n" +
              "好处：省内存、电脑上看不到浏览器、抖音改页面也不受影响。\n" +
              "注意：① 直播间必须填（没有浏览器就认不出「你自己的直播间」）；\n" +
              "      ② 主播主页链接认不了，要填直播间地址或房间号；\n" +
              "      ③ 这条路是我们跟着别的软件抄的，抖音哪天改了就采不到 —— 采不到就改回「开页面」。"
            : "开一个浏览器窗口读直播间的弹幕（原来的做法，最稳）。\n" +
              "直播间可以留空：扫完码自动认出你自己的直播间。\n" +
              "缺点：多占一点内存；个别电脑会弹人机验证，需要手动拖一下滑块。");
    }

    private string ComposeStatus(RoomEngine? room)
    {
        // _starting with no engine covers the span from the click until the engine object exists.
        if (_starting && _engine == null) return "正在登录 / 启动窗口…";
        if (_engine == null)
        {
            if (!IsLoggedIn) return "未开始采集";
            return "已登录。点「扫码登录」登录抖音，再点「开始采集」";
        }
        if (room == null) return "已登录，正在启动…";
        var core = room.StateText;
        if (room.State == RoomEngine.RoomState.Live) core += $"（已上报 {room.Reported} 条）";
        if (room.Dropped > 0) core += $"（网络不稳，{room.Dropped} 条未送达）";
        if (room.State == RoomEngine.RoomState.Error && !string.IsNullOrWhiteSpace(room.Error)) core += "：" + room.Error;
        // _channel is read directly. It is non-empty here, because _channel is set before the
        // engine exists and is cleared only after _engine is nulled.
        return core + $"　·　窗口 {_channel} · 端口 {room.Port}";
    }

    // ———— 登录 ————
    private async void BtnLogin_Click(object? sender, EventArgs e)
    {
        if (_starting) return;
        if (await CheckAccountAsync())
            return;   // 校验通过后别处不用再动；校验失败已经弹窗说明了
        Logger.Info("登录校验未通过");
    }

    /// <summary>校验账号：有效就返回 true、顺带保存账号和密码；失败会弹窗说明。</summary>
    private async Task<bool> CheckAccountAsync()
    {
        var account = txtUser.Text.Trim();
        if (account.Length == 0)
        {
            MessageBox.Show("请先填账号（网页端注册的账号）。\n\n还没有账号？点右上角「开通/续费」去网页端开通。",
                "TELDEZA 客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtUser.Focus();
            return false;
        }
        var pwd = CurrentPassword;
        if (pwd.Length == 0)
        {
            MessageBox.Show("请填密码。", "TELDEZA 客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtPwd.Focus();
            return false;
        }

        // The account's config is loaded without touching the inputs, so the password and room the
        // user typed stay as they are.
        if (account != _loadedAccount)
            LoadAccount(account, fillInputs: false);

        btnLogin.Enabled = false;
        btnLogin.Text = "登录中";
        try
        {
            Logger.Info("校验账号：" + account);
            using var sc = new ServerClient(ServerUrl);
            var result = await sc.CheckAsync(account, pwd);
            if (!result.Ok)
            {
                _loginOk = false;
                Logger.Warn("登录失败: " + result.Msg);
                UpdateInfoLabel();
                MessageBox.Show(result.Msg + (result.Expired ? "\n\n续费后再点一次「登录」就行，不用重装。" : ""),
                    result.Expired ? "账号已到期" : "登录失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // For an expired account, the web page opens after the dialog so the user can
                // renew.
                if (result.Expired) OpenWeb();
                return false;
            }
            _loginOk = true;
            _loginAccount = account;
            _loginPwdKey = PwdKey(pwd);
            _loginUserName = result.UserName;
            _loginExpire = result.ExpireAt;
            _cfg.Account = account;
            _cfg.UserName = result.UserName;
            _cfg.ExpireAt = result.ExpireAt;
            _cfg.Server = ServerUrl;
            _cfg.RememberPwd = chkRemember.Checked;
            // An unchecked box stores an empty encrypted password, which removes any previously
            // remembered one.
            _cfg.PasswordEnc = chkRemember.Checked ? Dpapi.Protect(pwd) : "";
            _cfg.Save();
            AppConfig.WriteLastAccount(account);
            UpdateTitle();
            UpdateInfoLabel();
            RefreshUi();
            Logger.Info($"登录成功：{result.UserName}（{account}）· 到期={result.ExpireAt} · 这个号现在有 {result.Channels}/{result.MaxChannels} 个采集窗口");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error("登录请求异常: " + ex.Message);
            MessageBox.Show("连不上服务器：\n" + ex.Message + "\n\n请检查网络后重试；一直不行把「打包日志给客服」发给我们。",
                "登录失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally
        {
            btnLogin.Text = "登录";
            RefreshUi();
        }
    }

    // ———— 扫码登录 / 窗口开关 ————
    private async void BtnScan_Click(object? sender, EventArgs e)
    {
        if (_starting) return;
        var room = _engine?.Room;
        if (room == null)
        {
            Logger.Info("点「扫码登录」：还没开始采集，先启动窗口用于扫码");
            if (!await CheckAccountAsync()) return;   // 没通过校验就不开窗口
            StartAsync();
            return;
        }
        // room is non-null here, so _engine was non-null when it was read. The call toggles the
        // current window visibility.
        try { await _engine!.ShowWindowAsync(!room.WindowShown); }
        catch (Exception ex)
        {
            Logger.Error("窗口操作失败: " + ex.Message);
            MessageBox.Show("操作失败: " + ex.Message, "TELDEZA 客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // 重新登录：退出当前抖音登录态 + 释放绑定的直播间，重开窗口让客户重新扫码
    private async void BtnRelogin_Click(object? sender, EventArgs e)
    {
        if (_starting) return;
        var hadEngine = _engine != null;
        var confirmText =
            "重新登录会做三件事：\n\n1. " +
            (hadEngine ? "停止当前采集\n2. " : "") +
            "清掉这个窗口记住的抖音登录态\n" +
            (hadEngine ? "3. " : "2. ") + "释放它上次绑定的直播间，打开窗口让你重新扫码\n\n" +
            "什么时候用：想换一个抖音号、或者之前绑错了直播间。\n\n确定重新登录？";
        if (MessageBox.Show(confirmText, "重新登录", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        if (!hadEngine)
        {
            // Without an engine, a relogin is just a start with freshDouyin, after the account
            // check passes.
            if (!await CheckAccountAsync()) return;   // 没通过校验就不走重新登录
            StartAsync(freshDouyin: true);
            return;
        }

        var account = txtUser.Text.Trim();
        var channel = _channel;
        // The engine may exist before a channel is assigned. Stopping in that state is refused,
        // with a message.
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(channel))
        {
            MessageBox.Show("还没真正开始采集，先点「开始采集」。", "TELDEZA 客户端", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        btnRelogin.Enabled = false;
        btnScan.Enabled = false;
        try
        {
            Logger.Info("[窗口" + channel + "] 用户点了「重新登录」：停止采集 + 清抖音登录态");
            _engine?.Stop();
            for (int i = 0; i < 80; i++)
            {
                // StartAsync's finally clears both _engine and _channel, so both being empty means
                // the previous run has fully unwound. The loop waits at most 80 × 500 ms = 40 s,
                // then carries on regardless. StartAsync will then refuse to start if _engine is
                // still set.
                if (_engine == null && _channel.Length == 0) break;
                await Task.Delay(500);
            }
            // This extra second gives the browser process time to exit after the engine has gone,
            // before its profile is cleared.
            await Task.Delay(1000);   // 等 Chrome 进程彻底退出，文件才放锁
            Logger.Info("[窗口" + channel + "] 开始重新登录，请在弹出窗口里扫码");
            StartAsync(freshDouyin: true);
        }
        catch (Exception ex)
        {
            Logger.Error("重新登录失败: " + ex.Message);
            MessageBox.Show("重新登录失败: " + ex.Message, "TELDEZA 客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { RefreshUi(); }
    }

    // ———— 启动 / 停止 ————
    private async Task StartAsync(bool freshDouyin = false)
    {
        if (_starting || _engine != null)
        {
            Logger.Info("已经在启动/采集中，忽略重复的启动请求");
            return;
        }

        var account = txtUser.Text.Trim();
        var pwd = CurrentPassword;
        var room = txtRoom.Text.Trim();
        Logger.Info($"开始: 账号=[{account}] 直播间=[{room}] 重新登录={freshDouyin} 记住密码={chkRemember.Checked}");
        if (account.Length == 0)
        {
            MessageBox.Show("请先填账号（网页端注册的账号）。\n\n还没有账号？点右上角「开通/续费」去网页端开通。",
                "TELDEZA 客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtUser.Focus();
            return;
        }
        if (pwd.Length == 0)
        {
            MessageBox.Show("请填密码。", "TELDEZA 客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtPwd.Focus();
            return;
        }
        if (room.Length == 0)
        {
            Logger.Info("直播间留空：扫码登录后自动识别这个抖音号的直播间");
        }

        if (account != _loadedAccount)
            LoadAccount(account, fillInputs: false);

        _starting = true;
        SetInputs(false);
        RefreshUi();
        var loggedIn = false;

        try
        {
            // 占一个采集窗口槽：同一账号最多 3 个，不同账号各算各的（超出会报「已满」）
            var ch = ChannelSlot.Acquire(account, _cfg.LastChannel);
            if (ch.Length == 0)
            {
                Logger.Warn($"窗口已满：{account} 本机已有 {AppConfig.MaxChannels} 个窗口在采");
                MessageBox.Show(
                    $"这个账号已经开了 {AppConfig.MaxChannels} 个采集窗口。\n\n" +
                    "要采新的直播间，请先关掉一个窗口（点「停止」或退出），或者用另一个账号登录。",
                    "窗口已满", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _channel = ch;
            AppConfig.CurrentAccount = account;
            AppConfig.CurrentChannel = ch;
            UpdateTitle();

            _srv = new ServerClient(ServerUrl);
            if (freshDouyin)
            {
                // 换抖音号：清掉这个窗口记住的登录态，也别带着上次绑定的直播间重开
                ProfileSeeder.ClearDouyinLogin(AppConfig.ChannelProfile(account, ch), $"[窗口{ch}]");
                var chCfg0 = _cfg.Channel(ch);
                if (!string.IsNullOrWhiteSpace(chCfg0.Room)) Logger.Info("[窗口" + ch + "] 已释放原来绑定的直播间 " + chCfg0.Room);
                // Room, RoomName and Douyin are cleared together, so the label and the next start
                // do not show the previous account's name against an unbound window.
                chCfg0.Room = "";
                chCfg0.RoomName = "";
                chCfg0.Douyin = "";
                _cfg.Save();
                // SetRoomText also resets _roomEdited. Without that, the check after login could
                // treat the cleared box as a user edit.
                SetRoomText("");          // 直播间留空 = 扫码后自动识别这个号自己的直播间
                UpdateInfoLabel();
            }
            var roomText = freshDouyin ? "" : room;   // 重新登录时不带着刚释放的直播间
            var r = await _srv.LoginAsync(account, pwd, "feeder");
            if (!r.Ok)
            {
                Logger.Warn("登录失败: " + r.Msg);
                MessageBox.Show(r.Msg + (r.Expired ? "\n\n续费后重新点「开始采集」即可，不用重装。" : ""),
                    r.Expired ? "账号已到期" : "登录失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (r.Expired) OpenWeb();
                return;
            }
            _token = r.Token;

            // loggedIn becomes true only after a successful login, so the finally block never
            // sends a logout for a session that was never opened.
            loggedIn = true;
            _loginOk = true;
            _loginAccount = account;
            _loginPwdKey = PwdKey(pwd);
            _loginUserName = r.UserName;
            _loginExpire = r.ExpireAt;
            Logger.Info($"登录成功 {r.UserName}（{r.User}）窗口 {ch} · 服务端在线 {r.Channels}/{r.MaxChannels} · 到期={r.ExpireAt}");
            var chCfg = _cfg.Channel(ch);
            // The stored room for this channel replaces the box text only when the user has not
            // typed in the box since it was last filled. An empty stored room never overrides, and
            // that includes one just cleared by freshDouyin.
            if (!_roomEdited && !string.IsNullOrWhiteSpace(chCfg.Room) && chCfg.Room != roomText)
            {
                roomText = chCfg.Room;                       // 上次采的这个窗口，客户没改就接着采
                SetRoomText(roomText);
                Logger.Info($"窗口 {ch} 上次采的是直播间 {roomText}，已自动填入");
            }
            // 本窗口直播间：客户填了就采这个，没填就标记"自动识别当前抖音号自己的直播间"
            chCfg.Room = roomText;

            _cfg.Account = account;
            _cfg.UserName = r.UserName;
            _cfg.ExpireAt = r.ExpireAt;
            _cfg.LastChannel = ch;
            _cfg.Server = ServerUrl;
            _cfg.ChromePath = txtChromePath.Text.Trim();
            _cfg.RememberPwd = chkRemember.Checked;
            _cfg.PasswordEnc = chkRemember.Checked ? Dpapi.Protect(pwd) : "";
            _cfg.Save();
            AppConfig.WriteLastAccount(account);
            UpdateTitle();
            UpdateInfoLabel();

            // Only channel "1" receives the legacy profile migration. Other channels start from
            // their own profile directory.
            if (ch == "1")
                ProfileSeeder.MigrateLegacyProfile(AppConfig.ChannelProfile(account, ch), "[窗口1]");

            _engine = new Engine(_cfg, _srv, _token, ch);
            _engine.Hint += h =>
            {
                Action show = () =>
                {
                    lblInfo.ForeColor = Color.DarkOrange;
                    lblInfo.Text = h;
                    _tip.SetToolTip(lblInfo, h);
                    try { _tray.ShowBalloonTip(10000, "TELDEZA 客户端", h, ToolTipIcon.Info); } catch { }
                };
                try
                {
                    if (IsDisposed) return;
                    if (InvokeRequired) BeginInvoke(show); else show();
                }
                catch { }
            };
            // 房间失败要让用户看到（靠托盘气泡发现问题）
            _engine.RoomFaulted += f =>
            {
                if (IsDisposed) return;
                try
                {
                    if (InvokeRequired)
                    {
                        try { BeginInvoke(new Action(() => _tray.ShowBalloonTip(6000, "TELDEZA 客户端",
                            "采集出错: " + f, ToolTipIcon.Warning))); } catch { }
                    }
                    else _tray.ShowBalloonTip(6000, "TELDEZA 客户端", "采集出错: " + f, ToolTipIcon.Warning);
                }
                catch { }
            };

            _engine.DouyinDetected += name =>   // 非 UI 线程调用
            {
                if (IsDisposed) return;
                void Save()
                {
                    try
                    {
                        // This uses the ch captured at start rather than _channel. _channel is
                        // cleared when collection stops, and a late event must still land on the
                        // window that produced it.
                        var chCfg = _cfg.Channel(ch);   // 绑在启动时的窗口编号上，不跟随客户切到别的窗口
                        chCfg.Douyin = name;
                        if (string.IsNullOrWhiteSpace(chCfg.RoomName))
                            chCfg.RoomName = name;
                        _cfg.LastChannel = ch;
                        _cfg.Save();
                        UpdateInfoLabel();
                        Logger.Info("这个窗口登录的抖音账号：" + name);
                    }
                    catch (Exception ex) { Logger.Warn("保存抖音昵称失败: " + ex.Message); }
                }
                try
                {
                    // The engine raises this event off the UI thread. BeginInvoke posts Save to
                    // the UI thread, and a throw because the handle is already gone is swallowed.
                    if (InvokeRequired) BeginInvoke(Save);
                    else Save();
                }
                catch { }
            };

            // 自动识别窗口绑到的直播间（非 UI 线程调用）：写回直播间框 + 配置，下次启动免动
            _engine.RoomDetected += (r, name) =>
            {
                if (IsDisposed) return;
                void Save()
                {
                    try
                    {
                        // SetRoomText keeps the detected room from being counted as a manual edit,
                        // so the next start still treats it as the remembered room.
                        SetRoomText(r);
                        var chCfg = _cfg.Channel(ch);
                        chCfg.Room = r;
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            chCfg.Douyin = name;
                            chCfg.RoomName = name;
                        }
                        _cfg.LastChannel = ch;
                        _cfg.Save();
                        UpdateInfoLabel();
                        Logger.Info("已自动绑定直播间 " + r + (string.IsNullOrWhiteSpace(name) ? "" : "（抖音号：" + name + "）"));
                    }
                    catch (Exception ex) { Logger.Warn("保存自动识别的直播间失败: " + ex.Message); }
                }
                try
                {
                    if (InvokeRequired) BeginInvoke(Save);
                    else Save();
                }
                catch { }
            };

            // _starting is cleared before RunAsync because RunAsync lasts for the whole collection
            // session. Left set, it would keep Scan, Relogin and Login disabled and make
            // ComposeStatus report "starting" throughout.
            _starting = false;
            RefreshUi();

            // This await returns only when collection ends, whether from Stop() or a failure.
            // Everything after it, and the finally block, is the teardown.
            await _engine.RunAsync();
            Logger.Info("采集已结束");
        }
        catch (Exception ex)
        {
            Logger.Error("采集停止: " + ex.Message);
            // 故障瞬间静默把日志传上去（客户感知不到，客服打开就有了）
            try { LogUpload.AutoUpload("采集报错：" + ex.Message, 10); } catch { }
            // Missing or broken browser exceptions get a dialog that offers the download page. Any
            // other exception is shown as a plain message box.
            var tip = ex is ChromeLauncher.BrowserMissingException or ChromeLauncher.BrowserBrokenException
                ? "浏览器有问题，采集已停止（点开弹窗按提示装个最新版 Chrome）"
                : "采集已停止: " + ex.Message;
            _tray.ShowBalloonTip(5000, "TELDEZA 客户端", tip, ToolTipIcon.Warning);
            if (ex is ChromeLauncher.BrowserMissingException)
                ShowBrowserFixDialog(ex, "缺少浏览器");
            else if (ex is ChromeLauncher.BrowserBrokenException)
                ShowBrowserFixDialog(ex, "浏览器太老或连不上");
            else
                MessageBox.Show(ex.Message, "TELDEZA 客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // _engine is cleared first. The wait loops in StopThenClose and BtnRelogin_Click also
            // wait for _channel, cleared only after the logout and the slot release below, so a
            // close does not end the process with them pending. Logout runs only when LoginAsync
            // succeeded and produced a token. The channel slot is released on every path,
            // including the early "window full" return (Acquire returned empty then, so there is
            // nothing held), login failure and exceptions.
            _engine = null;
            if (loggedIn && _srv != null && _token.Length > 0)
                await _srv.LogoutAsync(_token);
            try { _srv?.Dispose(); } catch { }
            _srv = null;
            _token = "";
            ChannelSlot.Release();
            _channel = "";
            AppConfig.CurrentChannel = "";
            _starting = false;
            UpdateTitle();
            SetInputs(true);
            RefreshUi();
        }
    }

    /// <summary>浏览器找不到/装不上时的帮助弹窗：一键打开 Chrome 下载页。</summary>
    private void ShowBrowserFixDialog(Exception ex, string title)
    {
        var go = MessageBox.Show(
            ex.Message + "\n\n要现在帮你打开 Chrome 下载页吗？\n" +
            "（页面上点一下蓝色的「下载 Chrome」，装完回来点「开始采集」就行，本软件不用重装）",
            title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        if (go != DialogResult.Yes) return;

        if (ChromeLauncher.OpenDownloadPage("https://www.google.cn/chrome/", out var err))
        {
            Logger.Info("已帮客户打开 Chrome 下载页: https://www.google.cn/chrome/");
        }
        else
        {
            MessageBox.Show(
                "没能自动打开浏览器。\n\n请用手机访问这个地址：\nhttps://www.google.cn/chrome/\n\n" +
                "下载后把安装包传到这台电脑上，双击安装；装完回来点「开始采集」。\n\n" +
                "（打不开页面就找客服，" + err + "）",
                "TELDEZA 客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void BtnStop_Click(object? sender, EventArgs e)
    {
        Logger.Info("正在停止…");
        // The stop is asynchronous. The finally block in StartAsync does the reset, and RefreshUi
        // re-enables buttons on its next tick.
        _engine?.Stop();
        btnStop.Enabled = false;
    }

    private void SetInputs(bool enabled)
    {
        txtUser.Enabled = txtPwd.Enabled = txtRoom.Enabled = enabled;
        chkRemember.Enabled = enabled;
        txtChromePath.Enabled = chkAuto.Enabled = chkStealth.Enabled = chkNoLogin.Enabled = enabled;
        chkAdv.Enabled = enabled;
    }

    private void RestoreFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        Logger.Info($"窗口关闭请求（原因={e.CloseReason}，采集中={_engine != null}）");
        try
        {
            // Without a loaded account, _cfg is not tied to any account, so nothing is written.
            if (!string.IsNullOrWhiteSpace(_loadedAccount))   // 没载入账号时不保存
            {
                var newPath = txtChromePath.Text.Trim();   // 保存上次记住的浏览器路径
                if (_cfg.ChromePath != newPath) { _cfg.ChromePath = newPath; _cfg.Save(); }
            }
        }
        catch { }

        // Once _closing is set, the stop has already been done by StopThenClose or by the shutdown
        // branch. This pass only hides the tray icon and lets the close go through. Without this
        // return, the Close() that StopThenClose issues would reach the "collecting" confirmation
        // again.
        if (_closing) { _tray.Visible = false; return; }   // 收尾在 StopThenClose 里

        // 系统关机 / 任务管理器结束：直接停掉采集
        if (e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing)
        {
            _closing = true;
            _tray.Visible = false;
            try { _engine?.Stop(); } catch { }
            return;
        }

        // 采集中且用户还没确认过：问一下，确认后停止采集再关闭（要继续采集点最小化）
        if (_engine != null && !_exitConfirmed)
        {
            var r = MessageBox.Show(
                "正在采集弹幕。\n\n关闭窗口会停止采集，并把采集用的浏览器一起关掉。\n\n" +
                "想让它继续在后台采、只是不想看到这个窗口：点「取消」，再点右上角的「—」最小化。",
                "TELDEZA 客户端", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.OK)
            {
                e.Cancel = true;
                return;
            }
            _exitConfirmed = true;
            // The close is cancelled even after the user agrees. The engine has to stop first, and
            // StopThenClose calls Close() again once it has. That second request then passes
            // through the _closing branch above.
            e.Cancel = true;
            StopThenClose();
            return;
        }

        _closing = true;
        _tray.Visible = false;
    }

    /// <summary>停掉采集后再关闭窗口（托盘菜单「退出」和关闭窗口共用）。</summary>
    private async void StopThenClose()
    {
        _exitConfirmed = true;
        try { lblInfo.ForeColor = Color.DarkOrange; lblInfo.Text = "正在停止采集、关闭采集浏览器…"; } catch { }
        try { _engine?.Stop(); } catch { }

        // 最多等 8 秒让采集停下，不冻住界面；超时就强制关掉采集浏览器再退出
        for (var i = 0; i < 160 && (_engine != null || _channel.Length > 0); i++)
        {
            try { await Task.Delay(50); } catch { break; }
        }
        // Still non-null here means RunAsync did not return within 8 s. Room may already be null,
        // hence the null-conditional call.
        if (_engine != null)
        {
            Logger.Warn("退出时采集 8 秒没停干净，强制关掉采集浏览器");
            try { _engine.Room?.ForceStop(); } catch { }

            // 强制关掉后再留半秒收尾
            try { await Task.Delay(500); } catch { }
        }

        Logger.Info("采集已停止，客户端退出");
        _closing = true;
        _tray.Visible = false;
        try { Close(); } catch { }
    }

    private void TrayExit_Click(object? sender, EventArgs e)
    {
        // 同一账号还有别的窗口在采时别让客户误以为会停 —— 只关这一个窗口
        var others = ChannelSlot.OtherRunningChannels(_loadedAccount);
        if (_engine != null)
        {
            if (MessageBox.Show(
                    "正在采集中，确定退出？\n" +
                    "退出后这个窗口的采集停止、它的 Chrome 会关闭。" +
                    (others.Count > 0 ? "\n\n同一账号的其它窗口（" + string.Join("、", others) + "）不受影响。" : ""),
                    "TELDEZA 客户端", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // _exitConfirmed is set here as well, so the FormClosing triggered later by
            // StopThenClose does not ask a second time.
            _exitConfirmed = true;
            StopThenClose();
            return;
        }
        // Without a running engine there is nothing to stop. _closing makes FormClosing skip the
        // confirmation and just hide the tray icon.
        _closing = true;
        _tray.Visible = false;
        Close();
    }
}
