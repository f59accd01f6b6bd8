namespace QuaviTra;

/// <summary>
/// 发现新版本时的提示窗：两个版本号、更新说明、下载地址，外加「立即下载 / 复制地址 / 以后再说」。
/// </summary>
public sealed class UpdateDialog : Form
{
    private readonly string _url;

    /// <summary>点了「立即下载」（地址已复制并交给浏览器打开）。</summary>
    public bool Opened { get; private set; }
    /// <summary>下载地址已复制到剪贴板。</summary>
    public bool Copied { get; private set; }

    public UpdateDialog(string latest, string current, string notes, string url)
    {
        _url = url;
        Text = "TELDEZA 客户端 有新版本";
        ClientSize = new Size(460, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var lblVer = new Label { Text = $"发现新版本 {latest}（当前 {current}）", AutoSize = true, Left = 16, Top = 16 };
        lblVer.Font = new Font(lblVer.Font, FontStyle.Bold);
        var txtNotes = new TextBox
        {
            Text = string.IsNullOrWhiteSpace(notes) ? "（没有更新说明）" : notes,
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        };
        txtNotes.SetBounds(16, 44, 428, 130);
        var lblUrl = new Label { Text = "下载地址", AutoSize = true, Left = 16, Top = 186 };
        var txtUrl = new TextBox { Text = url, ReadOnly = true };
        txtUrl.SetBounds(16, 208, 428, 27);
        var btnOpen = new Button { Text = "立即下载" };
        btnOpen.SetBounds(16, 252, 120, 34);
        var btnCopy = new Button { Text = "复制地址" };
        btnCopy.SetBounds(144, 252, 110, 34);
        var btnLater = new Button { Text = "以后再说", DialogResult = DialogResult.Cancel };
        btnLater.SetBounds(334, 252, 110, 34);
        btnOpen.Click += (s, e) =>
        {
            Copy();
            Opened = ChromeLauncher.OpenDownloadPage(_url, out var err);
            if (!Opened) Logger.Warn("打开下载页失败: " + err);
            Close();
        };
        btnCopy.Click += (s, e) => Copy();
        CancelButton = btnLater;
        Controls.AddRange(new Control[] { lblVer, txtNotes, lblUrl, txtUrl, btnOpen, btnCopy, btnLater });
    }

    private void Copy()
    {
        try
        {
            Clipboard.SetText(_url);
            Copied = true;
        }
        catch (Exception ex) { Logger.Warn("复制下载地址失败: " + ex.Message); }
    }
}
