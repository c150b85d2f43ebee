/*
 * Drives a shown MainWindow through the WebView2 stub, reading its private fields by reflection
 * and pumping the Windows Forms message loop until each awaited state appears. Start waits for the
 * address box to reach Program.Origin, so every test begins after the window's first navigation.
 * The tests check the browser profile folder, the cancelling of navigations off the origin, and
 * the native-scan page that walks a file dialog to a QR image and follows its invitation. They
 * also check the download status line against a local HttpListener through progress, cancel,
 * completion and failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using ZXing;

namespace Feijian.Tests {
public class MainWindowTests {
    /// <summary>
    /// GetField gives null for a wrong name, and GetValue on that null then throws, so a renamed
    /// field fails the test here.
    /// </summary>
    private static T Field<T>(MainWindow window, string name) {
        return (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    private static string Address(MainWindow window) {
        // The stub WebView2 adds its address TextBox as its first child, so Controls[0].Text is
        // the address last navigated to, or the one put back after a cancelled navigation.
        return Field<WebView2>(window, "web").Controls[0].Text;
    }

    /// <summary>
    /// Handles queued UI messages every 10 ms until done holds, so events the stub raises through
    /// Invoke or BeginInvoke from worker threads run on this thread; after 20 seconds the assertion
    /// fails the test.
    /// </summary>
    private static void Pump(Func<bool> done) {
        DateTime until = DateTime.Now.AddSeconds(20);
        while (!done()) {
            Assert.True(DateTime.Now < until, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static MainWindow Start() {
        var window = new MainWindow();
        window.Show();
        // Program.Origin is read on each check, so a test that changes it before Start waits for
        // its own origin.
        Pump(() => Address(window) == Program.Origin);
        return window;
    }

    [Fact]
    public void StartOpensTheBrowserAtOriginWithItsProfile() {
        using (MainWindow window = Start()) {
            // Passes if MainWindow hands this path to CreateAsync, which in the stub creates the
            // folder it is given.
            Assert.True(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Feijian", "WebView2Profile")));
        }
    }

    [Fact]
    public void NavigationOffOriginIsCancelledAndTheAddressStays() {
        using (MainWindow window = Start()) {
            CoreWebView2 core = Field<WebView2>(window, "web").CoreWebView2;
            var cancelled = new List<bool>();
            // Handlers run in the order they were added, so this one, added after Start, records
            // Cancel as the window's own handler left it.
            core.NavigationStarting += (s, e) => cancelled.Add(e.Cancel);
            core.Navigate("https://evil.example/");
            // Even the hub host that invitations may name is cancelled when navigated to directly;
            // two true values mean both were refused.
            core.Navigate("https://feijian-hub.example/#join=12345678");
            Assert.Equal(new[] { true, true }, cancelled);
            // On a cancel the stub writes the previous address back into the box, so the origin
            // staying there shows neither navigation went through.
            Assert.Equal(Program.Origin, Address(window));
        }
    }

    [Fact]
    public void NativeScanOpensTheDialogAndFollowsTheInvitation() {
        string image = Path.Combine(Path.GetTempPath(), "feijian-invitation.png");
        // The code holds a hub invitation, which the window must rebuild on Program.Origin to give
        // the address awaited below.
        using (Bitmap code = new BarcodeWriter { Format = BarcodeFormat.QR_CODE, Options = { Width = 200, Height = 200 } }.Write("https://feijian-hub.example/#join=12345678")) { code.Save(image); }
        using (MainWindow window = Start())
        using (var timer = new System.Windows.Forms.Timer { Interval = 500 }) {
            bool driven = false;
            // The first box to open is the file dialog, which is given the image; any later one,
            // such as a message that the code was refused, is closed so that the test fails.
            timer.Tick += delegate {
                // Application.OpenForms keeps forms in the order they were opened, so the last one
                // is taken as the newest box.
                Form top = Application.OpenForms.Cast<Form>().Last();
                if (top == window) { return; }
                if (driven) { top.Close(); return; }
                driven = true;
                // Writes the image path into the dialog's focused control and presses its accept
                // button, as a user typing the file name would.
                top.ActiveControl.Text = image;
                top.AcceptButton.PerformClick();
            };
            timer.Start();
            Field<WebView2>(window, "web").CoreWebView2.Navigate(Program.Origin + "native-scan");
            // A refused or unread code never gives this address, so such a run times out in Pump.
            Pump(() => Address(window) == Program.Origin + "#join=12345678");
        }
    }

    [Fact]
    public void DownloadsReportProgressCompletionCancelAndFailure() {
        var release = new ManualResetEvent(false);
        // Port 0 lets the system choose a free port; the probe is stopped so HttpListener can bind
        // that port next.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // "/" is a page; "/hold/<name>" sends 4 of 8 bytes and the rest once released; "/fail/<name>"
        // sends 4 of 8 bytes and drops the connection.
        new Thread(() => {
            while (true) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => {
                    HttpListenerResponse response = context.Response;
                    string[] parts = context.Request.Url.AbsolutePath.Split('/');
                    try {
                        if (parts.Length < 3) { response.Close(); return; }
                        // A Content-Disposition that starts with attachment is what makes the stub
                        // treat the response as a download; parts[2] is the name after hold or
                        // fail.
                        response.AddHeader("Content-Disposition", "attachment; filename=" + parts[2]);
                        // Announcing 8 bytes gives the stub a TotalBytesToReceive of 8, so 4 bytes
                        // read is 50% and a download that stops short is not complete.
                        response.ContentLength64 = 8;
                        response.OutputStream.Write(new byte[4], 0, 4);
                        response.OutputStream.Flush();
                        // Aborting after 4 bytes breaks the connection, so the stub's read fails
                        // or ends short and, as nothing was cancelled, it reports NetworkFailed.
                        if (parts[1] == "fail") { response.Abort(); return; }
                        // Both hold downloads wait on this ManualResetEvent, so one Set releases
                        // every waiting handler.
                        release.WaitOne();
                        response.OutputStream.Write(new byte[4], 0, 4);
                        response.Close();
                    } catch (Exception) { }
                });
            }
        }) { IsBackground = true }.Start();
        string origin = Program.Origin;
        // Pointing Program.Origin at the local listener makes navigations to it count as on the
        // origin; the finally block puts the old value back for the other tests.
        Program.Origin = "http://127.0.0.1:" + port + "/";
        try {
            using (MainWindow window = Start()) {
                CoreWebView2 core = Field<WebView2>(window, "web").CoreWebView2;
                ToolStripLabel status = Field<ToolStripLabel>(window, "downloadStatus");
                var operations = new List<CoreWebView2DownloadOperation>();
                core.DownloadStarting += (s, e) => operations.Add(e.DownloadOperation);
                core.Navigate(Program.Origin + "hold/feijian-a.bin");
                core.Navigate(Program.Origin + "hold/feijian-b.bin");
                // Each download has 4 of its 8 bytes at this point, so the awaited line reads 50%
                // for 2 items.
                Pump(() => status.Text == "正在保存 50%（2 项）");
                // Cancel aborts the first request, so its read stops, the stub deletes the partial
                // file and reports UserCanceled.
                operations[0].Cancel();
                Pump(() => status.Text == "下载已取消，仍有 1 项进行中");
                release.Set();
                // Release sends the last 4 bytes of the second download, whose 8 received bytes
                // then equal the announced length, so it completes.
                Pump(() => status.Text == "保存完成");
                Form notice = Application.OpenForms.Cast<Form>().Single(f => f.Text == "下载完成");
                Assert.Equal("已保存：" + Path.GetFileName(operations[1].ResultFilePath), notice.Controls[0].Text);
                // The stub saves into the user's Downloads folder, so the test removes the file it
                // left there.
                File.Delete(operations[1].ResultFilePath);
                core.Navigate(Program.Origin + "fail/feijian-c.bin");
                Pump(() => status.Text == "下载失败");
            }
        } finally {
            Program.Origin = origin;
            // Setting the event again frees any handler thread still waiting when a step failed
            // early, before the listener closes.
            release.Set();
            listener.Close();
        }
    }
}
}
