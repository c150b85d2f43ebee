/*
 * Validates invitation links and hosts the app in an embedded browser window with native helpers.
 * `Invitation` accepts only root HTTPS links on the configured or alternate origin and turns them
 * into a link on the configured origin. Both QR image scanning and the `--self-test` switch use
 * it. `MainWindow` loads the origin in WebView2 and cancels navigation to other origins. It turns
 * the special paths `/native-update` and `/native-scan` into native update checks and image scans,
 * and tracks downloads in a dictionary so their handlers can be detached when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ZXing;

namespace Feijian {
internal static class Program {
    internal static string Origin = BuildConfig.Origin;
    private const string AlternateOrigin = "https://feijian-hub.example/";
    /// <summary>
    /// Returns true and sets `target` only when `input` is a valid invitation; otherwise `target`
    /// stays null. The target is always built from `Origin`, so a link on the alternate origin is
    /// moved to the configured one.
    /// </summary>
    internal static bool Invitation(string input, out string target) {
        target = null;
        Uri uri;
        Uri canonical;
        if (!Uri.TryCreate(input, UriKind.Absolute, out uri) || !Uri.TryCreate(Origin, UriKind.Absolute, out canonical)) { return false; }
        // Comparing the scheme-and-authority prefix, not just the host, rejects lookalike hosts,
        // other ports and user info. The path must be exactly root, and a query string is also
        // refused.
        if (uri.Scheme != Uri.UriSchemeHttps || (uri.GetLeftPart(UriPartial.Authority) != canonical.GetLeftPart(UriPartial.Authority) && uri.GetLeftPart(UriPartial.Authority) != new Uri(AlternateOrigin).GetLeftPart(UriPartial.Authority)) || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.UserInfo.Length != 0) { return false; }
        string fragment = uri.Fragment;
        // `Substring(6)` skips the six characters of `#pair=`, and the regex needs at least one
        // URL-safe character, so a bare `#pair=` fails.
        if (fragment.StartsWith("#pair=", StringComparison.Ordinal) && Regex.IsMatch(fragment.Substring(6), "^[A-Za-z0-9_-]+$")) { target = Origin + fragment; return true; }
        // Exactly eight digits: `#join=12345678` passes, `#join=1234567` fails.
        if (Regex.IsMatch(fragment, "^#join=[0-9]{8}$")) { target = Origin + fragment; return true; }
        return false;
    }
    [STAThread]
    private static int Main(string[] args) {
        // Exit code 0 means every expected accept and reject held, and 1 means at least one
        // failed; no window is shown in this mode.
        if (args.Length > 0 && args[0] == "--self-test") {
            string t;
            if (!Invitation(Origin + "#join=12345678", out t) || t != Origin + "#join=12345678" || !Invitation(Origin + "#pair=abc_123", out t) || !Invitation("https://feijian-hub.example/#pair=abc_123", out t) || t != Origin + "#pair=abc_123" || !Invitation("https://feijian-hub.example/#join=12345678", out t) || t != Origin + "#join=12345678" || Invitation("https://evil.example/#pair=abc", out t) || Invitation("https://feijian-hub.example.evil.example/#pair=abc", out t) || Invitation("https://user@feijian-hub.example/#pair=abc", out t) || Invitation("https://feijian-hub.example:444/#pair=abc", out t) || Invitation("https://feijian-hub.example/?x=1#pair=abc", out t) || Invitation("https://feijian-hub.example/foo#pair=abc", out t) || Invitation("https://feijian-hub.example/#join=1234567", out t)) { return 1; }
            return 0;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainWindow());
        return 0;
    }
}

internal sealed class MainWindow : Form {
    private readonly WebView2 web;
    private readonly ToolStripLabel downloadStatus = new ToolStripLabel();
    /// <summary>
    /// Each active download is mapped to its progress handler, so the handlers can be unsubscribed
    /// on completion or when the form closes; the count also feeds the status text.
    /// </summary>
    private readonly Dictionary<CoreWebView2DownloadOperation, EventHandler<object>> downloads = new Dictionary<CoreWebView2DownloadOperation, EventHandler<object>>();
    /// <summary>
    /// `checking` stops overlapping update checks. `updateDialogOpen` blocks new checks while the
    /// update dialog is showing. `interactivePending` records that a user asked for the check in
    /// progress, so its result gets a message box.
    /// </summary>
    private bool checking, updateDialogOpen, interactivePending;
    public MainWindow() {
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "飞笺"; Width = 1000; Height = 760; MinimumSize = new Size(500, 450); StartPosition = FormStartPosition.CenterScreen;
        var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        var scan = new ToolStripButton("从图片扫码");
        toolbar.Items.Add(scan);
        var update = new ToolStripButton("检查更新");
        update.Click += async (_, __) => await CheckUpdate(true);
        toolbar.Items.Add(update);
        toolbar.Items.Add(downloadStatus);
        toolbar.Dock = DockStyle.Top;
        web = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(web); Controls.Add(toolbar);
        scan.Click += (_, __) => Scan();
        Shown += async (_, __) => {
            // The silent startup check runs without being awaited, so it overlaps browser
            // initialisation.
            CheckUpdate(false);
            try {
                // A fixed user data folder keeps cookies and site storage across runs.
                string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Feijian", "WebView2Profile");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
                await web.EnsureCoreWebView2Async(environment);
                // Handlers are attached before the first `Navigate`, so the initial load also
                // passes the origin check.
                web.CoreWebView2.NavigationStarting += OnNavigationStarting;
                web.CoreWebView2.DownloadStarting += OnDownloadStarting;
                // Marking the request handled without supplying a window suppresses every popup.
                web.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                web.CoreWebView2.Navigate(Program.Origin);
            } catch (Exception ex) { MessageBox.Show("无法启动内嵌浏览器，请确认已安装 Microsoft Edge WebView2 Runtime。\r\n" + ex.Message, "飞笺"); }
        };
    }
    /// <summary>
    /// A single delegate serves both progress and state events. Progress updates the status text,
    /// and any end state unsubscribes and removes the entry before reporting.
    /// </summary>
    private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e) {
        CoreWebView2DownloadOperation operation = e.DownloadOperation;
        // Declared null first so the delegate can refer to itself when unsubscribing.
        EventHandler<object> changed = null;
        changed = delegate(object _, object __) {
            // Events can arrive after the form is gone, and touching the toolbar then would fail.
            if (IsDisposed || Disposing) { return; }
            if (operation.State == CoreWebView2DownloadState.InProgress) {
                ulong total = operation.TotalBytesToReceive.GetValueOrDefault();
                // Unknown total size yields 0 and shows only the item count; otherwise 512 of 2048
                // bytes shows 25%.
                downloadStatus.Text = total > 0 ? "正在保存 " + (long)(operation.BytesReceived * 100.0 / total) + "%（" + downloads.Count + " 项）" : "正在保存（" + downloads.Count + " 项）";
                return;
            }
            operation.StateChanged -= changed;
            operation.BytesReceivedChanged -= changed;
            downloads.Remove(operation);
            if (operation.State == CoreWebView2DownloadState.Completed) {
                // The count already excludes this finished item, so with nothing left it reports
                // plain completion.
                downloadStatus.Text = downloads.Count > 0 ? "正在保存（" + downloads.Count + " 项）" : "保存完成";
                ShowSaved(operation.ResultFilePath);
                return;
            }
            string failure = operation.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled ? "下载已取消" : "下载失败";
            downloadStatus.Text = downloads.Count > 0 ? failure + "，仍有 " + downloads.Count + " 项进行中" : failure;
        };
        downloads.Add(operation, changed);
        operation.StateChanged += changed;
        operation.BytesReceivedChanged += changed;
        downloadStatus.Text = "正在保存（" + downloads.Count + " 项）";
    }
    /// <summary>
    /// Shows a non-modal notice owned by the main window, so browsing continues. An empty result
    /// path shows nothing.
    /// </summary>
    private void ShowSaved(string path) {
        if (string.IsNullOrEmpty(path)) { return; }
        var notice = new Form { Text = "下载完成", ClientSize = new Size(440, 115), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedToolWindow, ShowInTaskbar = false };
        var label = new Label { Left = 15, Top = 15, Width = 410, Height = 36, AutoEllipsis = true, Text = "已保存：" + Path.GetFileName(path) };
        var open = new Button { Left = 175, Top = 65, Width = 125, Text = "打开所在文件夹" };
        var stay = new Button { Left = 310, Top = 65, Width = 110, Text = "留在飞笺" };
        // Explorer's `/select,` argument opens the folder with the file highlighted. The notice
        // stays open if launching fails so the error has a parent.
        open.Click += delegate { try { Process.Start("explorer.exe", "/select,\"" + path + "\""); notice.Close(); } catch (Exception ex) { MessageBox.Show(notice, "无法打开文件夹：" + ex.Message, "飞笺"); } };
        stay.Click += delegate { notice.Close(); };
        notice.Controls.AddRange(new Control[] { label, open, stay });
        notice.Show(this);
    }
    /// <summary>
    /// Detaches every remaining download handler so no callback targets the closed form.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) {
        foreach (KeyValuePair<CoreWebView2DownloadOperation, EventHandler<object>> item in downloads) { item.Key.StateChanged -= item.Value; item.Key.BytesReceivedChanged -= item.Value; }
        downloads.Clear();
        base.OnFormClosed(e);
    }
    /// <summary>
    /// If `interactive` is false, "up to date" and failures are silent. An interactive request
    /// arriving mid-check upgrades the running check instead of starting another.
    /// </summary>
    private async Task CheckUpdate(bool interactive) {
        if (checking) {
            if (interactive) { interactivePending = true; }
            return;
        }
        // While the dialog is open, any request is dropped without a message.
        if (updateDialogOpen) { return; }
        checking = true;
        interactivePending = interactive;
        try {
            UpdateInfo update = await Task.Run(() => Updates.Check());
            // The form may have closed during the background request.
            if (IsDisposed || Disposing) { return; }
            if (update == null) {
                if (interactivePending) { MessageBox.Show(this, "当前已是最新版本。" + Environment.NewLine + "当前版本：" + Updates.CurrentVersion + "（build " + Updates.CurrentBuild + "）", "检查更新"); }
                return;
            }
            updateDialogOpen = true;
            try {
                using (var dialog = new UpdateDialog(update)) { dialog.ShowDialog(this); }
            } finally { updateDialogOpen = false; }
        } catch (Exception ex) {
            if (interactivePending && !IsDisposed) { MessageBox.Show(this, "检查更新失败，请稍后重试。" + Environment.NewLine + ex.Message, "检查更新"); }
        } finally {
            // Reset in `finally` so an exception or early return never leaves checks blocked.
            checking = false;
            interactivePending = false;
        }
    }
    /// <summary>
    /// Decodes a QR code from a chosen image file and navigates only if its text is a valid
    /// invitation. Decode and load errors are shown in a message box.
    /// </summary>
    private void Scan() {
        using (var picker = new OpenFileDialog { Title = "选择包含飞笺二维码的图片", Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件|*.*" }) {
            if (picker.ShowDialog(this) != DialogResult.OK) { return; }
            try {
                using (var bitmap = new Bitmap(picker.FileName)) {
                    ZXing.Result result = new BarcodeReader().Decode(bitmap);
                    string target;
                    // Other barcode formats are rejected even if their text would pass validation.
                    if (result == null || result.BarcodeFormat != BarcodeFormat.QR_CODE || !Program.Invitation(result.Text, out target)) {
                        MessageBox.Show("未识别到本站有效的飞笺二维码。", "飞笺"); return;
                    }
                    web.CoreWebView2.Navigate(target);
                }
            } catch (Exception ex) { MessageBox.Show("无法识别图片：" + ex.Message, "飞笺"); }
        }
    }
    /// <summary>
    /// Cancels any navigation whose scheme and authority differ from `Origin`, including
    /// unparseable URLs, and turns the special native paths into local actions.
    /// </summary>
    private void OnNavigationStarting(object s, CoreWebView2NavigationStartingEventArgs e) {
        Uri destination;
        Uri canonical;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out destination) || !Uri.TryCreate(Program.Origin, UriKind.Absolute, out canonical) || destination.GetLeftPart(UriPartial.Authority) != canonical.GetLeftPart(UriPartial.Authority)) { e.Cancel = true; return; }
        // The trailing-slash form is also accepted here. The action is queued with `BeginInvoke`
        // so the navigation event returns before any dialog opens.
        if (destination.AbsolutePath == "/native-update" || destination.AbsolutePath == "/native-update/") { e.Cancel = true; BeginInvoke(new Action(async delegate { await CheckUpdate(true); })); return; }
        if (destination.AbsolutePath == "/native-scan") { e.Cancel = true; BeginInvoke(new Action(Scan)); }
    }
}
}
