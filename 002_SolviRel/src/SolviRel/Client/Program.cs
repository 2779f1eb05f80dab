/*
 * Starts the staff desktop client: one copy per Windows user and data folder. A second copy hands
 * over to the first through SingleClient and exits; the first serves its pipe into the window's
 * thread (open a notice target, or exit for a software update) and runs ClientWindow.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GarriRex;

namespace SolviRel.Client {
static class Program {
    [STAThread]
    static int Main(string[] args) {
        try {
            var options = Options.Parse(args);
            // ClientState checks the folder: a local absolute path of at most 190 characters.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                options.Isolated ? "SolviRel.Client-isolated" : "SolviRel.Client");
            using (var single = new SingleClient(root)) {
                if (!single.Owns) { single.Forward(null); return 0; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var state = new ClientState(root);
                ClientWindow window = null;
                using (var notices = new WindowsNotices(target => window.OpenTarget(target)))
                using (window = new ClientWindow(options, state, notices)) {
                    // The window's handle exists before Listen, so the pipe thread has a window to post to.
                    IntPtr handle = window.Handle;
                    single.Listen(target => window.BeginInvoke((MethodInvoker)(() => window.OpenTarget(target))),
                        error => window.BeginInvoke((MethodInvoker)(() => window.SetStatus(Safe(error.Message), error))),
                        () => window.BeginInvoke((MethodInvoker)(() => window.ExitForUpdate())));
                    Application.Run(window);
                }
            }
            return 0;
        } catch (Exception error) {
            MessageBox.Show(Safe(error.Message), "园区租赁", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }

    /// <summary>
    /// Error texts reach the status line and message boxes from anywhere, the update agent's
    /// standard error among them, so control characters become spaces and the text is cut to 300
    /// characters.
    /// </summary>
    internal static string Safe(string message) {
        string text = new string((message ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        if (text.Length == 0) return "操作未完成，请重试。";
        return text.Length > 300 ? text.Substring(0, char.IsHighSurrogate(text[299]) ? 299 : 300) + "……" : text;
    }
}
}
