/*
 * The WebView2 runtime that the business window needs: whether it is installed, and installing it
 * with Microsoft's Evergreen bootstrapper, downloaded into the client's own folder and run silently.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace SolviRel.Client {
/// <summary>
/// Available asks WebView2 for an installed browser version. Install runs on a pool thread: it
/// downloads the bootstrapper to a uniquely named file under root, runs it silently, confirms the
/// result with Available, and deletes the file whatever the outcome. Cancellation reaches the
/// download through CancelAsync and the installer through polling.
/// </summary>
static class RuntimeSetup {
    const string Bootstrapper = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    internal static bool Available() {
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (WebView2RuntimeNotFoundException) { return false; }
    }

    internal static Task Install(string root, CancellationToken token, Action<string> progress) {
        return Task.Run(delegate {
            // The GUID in the name keeps two installs from writing the same file.
            string setup = Path.Combine(root, "MicrosoftEdgeWebview2Setup-" + Guid.NewGuid().ToString("N") + ".exe");
            try {
                progress("正在下载微软显示组件……");
                using (var client = new WebClient())
                using (token.Register(client.CancelAsync)) {
                    client.DownloadProgressChanged += (sender, e) => progress("正在下载微软显示组件……" + e.ProgressPercentage + "%");
                    // A cancelled download also arrives as AggregateException, so the token is
                    // checked first and cancellation is reported as cancellation, not as a network
                    // failure.
                    try { client.DownloadFileTaskAsync(new Uri(Bootstrapper), setup).Wait(); }
                    catch (AggregateException error) { token.ThrowIfCancellationRequested(); throw new IOException("微软显示组件下载失败，请检查网络后重试。", error.InnerException); }
                }
                progress("正在安装微软显示组件，请稍候……");
                using (var process = Process.Start(new ProcessStartInfo(setup, "/silent /install") { UseShellExecute = false, CreateNoWindow = true })) {
                    // Waiting in 500 ms steps lets a cancellation kill the installer within about
                    // half a second.
                    while (!process.WaitForExit(500)) {
                        if (token.IsCancellationRequested) { process.Kill(); token.ThrowIfCancellationRequested(); }
                    }
                    // A zero exit code alone is not enough; the runtime must also be found
                    // afterwards.
                    if (process.ExitCode != 0 || !Available()) throw new IOException("微软显示组件未安装完成（代码 " + process.ExitCode + "）。请重新打开软件重试。");
                }
                progress("微软显示组件已安装。");
            } finally { if (File.Exists(setup)) File.Delete(setup); }
        }, token);
    }
}
}
