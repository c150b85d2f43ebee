// Stand-in for the Microsoft Edge WebView2 runtime and its WinForms control, compiled on builds that
// are not for Windows, where the runtime is missing. It renders no page: the control shows the
// address it is at in a text box (Enter navigates there, as a link would), and a navigation requests
// the address only to hand an attachment on as a download into the user's Downloads folder.
using System;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
public enum CoreWebView2DownloadInterruptReason { None, NetworkFailed, UserCanceled }

public class CoreWebView2Environment {
    /// <summary>
    /// The browserExecutableFolder argument is ignored here, whereas WebView2 uses it to find the
    /// runtime to load; this stub only creates the user data folder.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public bool Handled { get; set; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs {
    public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
}

public class CoreWebView2 {
    private readonly Control owner;
    private readonly TextBox address;
    private string source;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    /// <summary>
    /// NewWindowRequested is never raised in this stub, unlike WebView2, which raises it when a
    /// page asks to open a new window.
    /// </summary>
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    internal CoreWebView2(Control owner, TextBox address) { this.owner = owner; this.address = address; }
    public void Navigate(string uri) {
        var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        if (NavigationStarting != null) { NavigationStarting(this, e); }
        if (e.Cancel) { address.Text = source; return; }
        address.Text = source = uri;
        Task.Run(() => {
            WebRequest request = WebRequest.Create(uri);
            WebResponse response = request.GetResponse();
            string disposition = response.Headers["Content-Disposition"];
            if (disposition == null || !disposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase)) { response.Close(); return; }
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(folder);
            var operation = new CoreWebView2DownloadOperation(owner, request, Path.Combine(folder, Path.GetFileName(new ContentDisposition(disposition).FileName)));
            owner.Invoke(new Action(() => { if (DownloadStarting != null) { DownloadStarting(this, new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation }); } }));
            operation.Save(response);
        });
    }
}

public class CoreWebView2DownloadOperation {
    private readonly Control owner;
    private readonly WebRequest request;
    private volatile bool canceled;
    public event EventHandler<object> BytesReceivedChanged;
    public event EventHandler<object> StateChanged;
    public CoreWebView2DownloadState State { get; private set; }
    public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
    public string ResultFilePath { get; private set; }
    public long BytesReceived { get; private set; }
    public ulong? TotalBytesToReceive { get; private set; }
    internal CoreWebView2DownloadOperation(Control owner, WebRequest request, string path) { this.owner = owner; this.request = request; ResultFilePath = path; }
    public void Cancel() { canceled = true; request.Abort(); }
    internal void Save(WebResponse response) {
        if (response.ContentLength >= 0) { TotalBytesToReceive = (ulong)response.ContentLength; }
        bool complete = false;
        try {
            using (response) using (Stream input = response.GetResponseStream()) using (FileStream output = File.Create(ResultFilePath)) {
                var buffer = new byte[8192];
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0 && !canceled) {
                    output.Write(buffer, 0, n);
                    BytesReceived += n;
                    owner.BeginInvoke(new Action(() => { if (BytesReceivedChanged != null) { BytesReceivedChanged(this, null); } }));
                }
                complete = !canceled && (TotalBytesToReceive == null || (ulong)BytesReceived == TotalBytesToReceive);
            }
        } catch (Exception) { }
        if (!complete) { File.Delete(ResultFilePath); }
        owner.BeginInvoke(new Action(() => {
            State = complete ? CoreWebView2DownloadState.Completed : CoreWebView2DownloadState.Interrupted;
            InterruptReason = complete ? CoreWebView2DownloadInterruptReason.None : canceled ? CoreWebView2DownloadInterruptReason.UserCanceled : CoreWebView2DownloadInterruptReason.NetworkFailed;
            if (StateChanged != null) { StateChanged(this, null); }
        }));
    }
}
}

namespace Microsoft.Web.WebView2.WinForms {
public class WebView2 : Control {
    private readonly TextBox address = new TextBox { Dock = DockStyle.Top };
    public Microsoft.Web.WebView2.Core.CoreWebView2 CoreWebView2 { get; private set; }
    public WebView2() {
        Controls.Add(address);
        address.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter && CoreWebView2 != null) { e.SuppressKeyPress = true; CoreWebView2.Navigate(address.Text); } };
    }
    /// <summary>
    /// The environment argument is ignored in this stub, while WebView2 takes its browser and user
    /// data folders from it.
    /// </summary>
    public Task EnsureCoreWebView2Async(Microsoft.Web.WebView2.Core.CoreWebView2Environment environment) {
        if (CoreWebView2 == null) { CoreWebView2 = new Microsoft.Web.WebView2.Core.CoreWebView2(this, address); }
        return Task.FromResult(0);
    }
}
}
