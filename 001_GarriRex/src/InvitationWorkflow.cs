/*
 * Runs employee setup for a parsed invitation and the matching removal. InvitationWorkflow owns
 * the user-visible state and calls IInvitationEffects in a fixed order: prepare trust, probe the
 * host, optionally create a desktop entry, then open the join page. It re-checks the packet's
 * expiry against the effects clock between those steps. WindowsInvitationEffects is the production
 * implementation; it loads a per-connection state.json record for each change and hands
 * certificate, probe and entry work to injected helpers. The workflow turns the listed exception
 * types into Chinese status messages, and WindowsInvitationEffects.Revoke turns them into recorded
 * failure codes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;

namespace GarriRex
{
    /// <summary>
    /// Apart from Revoke, these methods let exceptions reach the workflow; each record-based method
    /// opens its own RecordFile and disposes it before returning.
    /// </summary>
    internal sealed class WindowsInvitationEffects : IInvitationEffects
    {
        private readonly ITrustStore trust;
        private readonly IBootstrapProbe probe;
        private readonly Func<Connection, string> recordDirectory;
        private readonly Func<string> desktopDirectory;
        private readonly Action<string> openBrowser;
        private readonly Func<DateTimeOffset> clock;
        /// <summary>
        /// Returns a new array and reflects only the latest Revoke call, since Revoke clears the
        /// list first.
        /// </summary>
        internal string[] RevocationFailures { get { return revocationFailures.ToArray(); } }
        /// <summary>
        /// Production wiring: confirm goes to the trust store, and the desktop path is resolved
        /// with DoNotVerify, so the folder's existence is not checked. The browser is opened by
        /// shell-executing the address and disposing the Process handle at once, and the clock is
        /// wall-clock UTC.
        /// </summary>
        internal WindowsInvitationEffects(Action<Action> confirm) : this(new CurrentUserTrustStore(confirm), new PinnedBootstrapProbe(), ClientRecords.DirectoryFor, delegate { return Paths.Absolute(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify), false); }, delegate(string address) { using (var process = Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })) { } }, delegate { return DateTimeOffset.UtcNow; }) { }
        private readonly System.Collections.Generic.List<string> revocationFailures = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Every effect goes through these six dependencies, so the workflow can run against
        /// substitutes.
        /// </summary>
        internal WindowsInvitationEffects(ITrustStore trust, IBootstrapProbe probe, Func<Connection, string> recordDirectory, Func<string> desktopDirectory, Action<string> openBrowser, Func<DateTimeOffset> clock)
        {
            this.trust = trust;
            this.probe = probe;
            this.recordDirectory = recordDirectory;
            this.desktopDirectory = desktopDirectory;
            this.openBrowser = openBrowser;
            this.clock = clock;
        }

        public DateTimeOffset UtcNow { get { return clock(); } }

        /// <summary>
        /// Validation runs before the record is opened. The save callback handed to Trust.Add lets
        /// intermediate trust state reach disk, and "pending" is saved only after Trust.Add
        /// returns; if it throws, the status is not changed.
        /// </summary>
        public void PrepareTrust(Connection connection)
        {
            connection.Validate(false);
            using (var record = new RecordFile(recordDirectory(connection), "state.json"))
            {
                var state = ClientRecords.Load(record, connection);
                // Add to Windows itself can succeed while a later local write fails.
                // Persist every transition that has become true before rethrowing so
                // later sign-out can reliably remove a certificate added by this seam.
                Trust.Add(trust, connection, state.trust, Product.Sid, true, delegate { record.Save(state); });
                // Overwrites whatever status the loaded record held.
                state.connectionStatus = "pending";
                record.Save(state);
            }
        }

        public void CheckHost(Connection connection)
        {
            probe.Check(connection);
        }

        /// <summary>
        /// The status is changed in memory only; this method itself never saves, so it reaches disk
        /// only through the callback ClientEntry.Create receives.
        /// </summary>
        public void CreateEntry(Connection connection)
        {
            using (var record = new RecordFile(recordDirectory(connection), "state.json"))
            {
                var state = ClientRecords.Load(record, connection);
                state.connectionStatus = "verified-not-logged-in";
                ClientEntry.Create(connection, state, desktopDirectory(), true, delegate { record.Save(state); });
            }
        }

        public void OpenJoin(string address)
        {
            openBrowser(address);
        }

        /// <summary>
        /// Records a "stage:kind" code and continues; exception types not listed here, including
        /// InvitationException, still propagate.
        /// </summary>
        private void RevokeStep(string stage, Action action)
        {
            try { action(); }
            catch (IOException) { revocationFailures.Add(stage + ":io-or-ownership"); }
            catch (UnauthorizedAccessException) { revocationFailures.Add(stage + ":access-denied"); }
            catch (SecurityException) { revocationFailures.Add(stage + ":security-policy"); }
            catch (CryptographicException) { revocationFailures.Add(stage + ":certificate"); }
            catch (FormatException) { revocationFailures.Add(stage + ":invalid-format"); }
            catch (ArgumentException) { revocationFailures.Add(stage + ":invalid-argument"); }
            catch (InvalidOperationException) { revocationFailures.Add(stage + ":invalid-state"); }
            catch (Win32Exception) { revocationFailures.Add(stage + ":windows-operation"); }
        }

        /// <summary>
        /// A missing record directory returns NoRecord without opening or creating anything.
        /// Loading the record is not wrapped, so its failures reach the caller. Entry, trust and
        /// record save then run as separate steps, so one failure does not skip the next.
        /// </summary>
        public InvitationRevocation Revoke(Connection connection)
        {
            revocationFailures.Clear();
            var directory = recordDirectory(connection);
            if (!NativeFiles.Exists(directory)) return InvitationRevocation.NoRecord;
            using (var record = new RecordFile(directory, "state.json"))
            {
                var state = ClientRecords.Load(record, connection);
                // `verified-not-logged-in` also covers a preserved entry with no
                // management record, so remove any recorded entry before recording a
                // deliberate reset. A pre-existing certificate remains protected in
                // the trust journal even when this step sees a current root match.
                RevokeStep("entry", delegate { ClientEntry.Remove(connection, state, desktopDirectory(), delegate { record.Save(state); }); });
                // Runs whatever the entry step did; the shared save callback keeps journal updates
                // on disk as they happen.
                RevokeStep("trust", delegate { Trust.Remove(trust, connection, state.trust, Product.Sid, delegate { record.Save(state); }); });
                // Example: a CryptographicException in the trust step gives
                // "revocation-partial:trust:certificate".
                state.connectionStatus = revocationFailures.Count == 0 ? "revoked-or-preserved-preexisting" : "revocation-partial:" + string.Join(",", revocationFailures);
                // A failure here is added after the status was computed, so it is missing from the
                // stored text but still makes the result Partial.
                RevokeStep("record", delegate { record.Save(state); });
                return revocationFailures.Count == 0 ? InvitationRevocation.Completed : InvitationRevocation.Partial;
            }
        }
    }

    /// <summary>
    /// ConsentGiven and TrustConfirmed persist across Continue calls; the other per-attempt flags
    /// are reset at the start of each attempt. Only this class sets NeedsNewInvitation, and only to
    /// true.
    /// </summary>
    internal sealed class InvitationWorkflow
    {
        private readonly InvitationPacket packet;
        private readonly IInvitationEffects effects;
        internal bool ConsentGiven { get; private set; }
        internal bool TrustConfirmed { get; private set; }
        internal bool VerifiedThisAttempt { get; private set; }
        internal bool BrowserRequested { get; private set; }
        internal bool EntryReady { get; private set; }
        internal bool NeedsNewInvitation { get; private set; }
        internal bool LastAttemptFailed { get; private set; }

        /// <summary>
        /// Both arguments are required; a null either way gives the personal-invitation message.
        /// </summary>
        internal InvitationWorkflow(InvitationPacket packet, IInvitationEffects effects)
        {
            if (packet == null || effects == null) throw new ArgumentException("需要负责人提供的个人邀请。");
            this.packet = packet;
            this.effects = effects;
        }

        /// <summary>
        /// Expiry is judged by the effects clock; any expiry failure marks NeedsNewInvitation
        /// before rethrowing.
        /// </summary>
        private void Current()
        {
            try { packet.RequireCurrent(effects.UtcNow); }
            catch (InvitationException) { NeedsNewInvitation = true; throw; }
        }

        /// <summary>
        /// Returns a user message instead of throwing for the listed exception types; progress,
        /// when given, receives a short status before each slow step.
        /// </summary>
        internal string Continue(bool consent, bool createDesktopEntry, Action<string> progress = null)
        {
            VerifiedThisAttempt = false;
            BrowserRequested = false;
            EntryReady = false;
            LastAttemptFailed = false;
            // Declining returns before any expiry check or effect, leaving ConsentGiven and
            // TrustConfirmed as they were.
            if (!consent) return "没有继续设置。";
            // Selects the failure message. It stays "trust" through the check after PrepareTrust,
            // and "probe" through entry creation and the check before the browser step.
            string phase = "trust";
            try
            {
                Current();
                ConsentGiven = true;
                // Trust is prepared at most once per workflow, so a retry after a probe or browser
                // failure goes straight to the probe.
                if (!TrustConfirmed)
                {
                    if (progress != null) progress("正在准备安全连接……");
                    effects.PrepareTrust(packet.Connection);
                    TrustConfirmed = true;
                }
                Current();
                phase = "probe";
                if (progress != null) progress("正在连接公司主机……");
                effects.CheckHost(packet.Connection);
                Current();
                VerifiedThisAttempt = true;
                // Entry creation is optional; its listed failures only leave EntryReady false and
                // the join page still opens, while an InvitationException aborts the attempt.
                if (createDesktopEntry)
                {
                    try { effects.CreateEntry(packet.Connection); EntryReady = true; }
                    catch (InvitationException) { throw; }
                    catch (IOException) { EntryReady = false; }
                    catch (UnauthorizedAccessException) { EntryReady = false; }
                    catch (SecurityException) { EntryReady = false; }
                    catch (CryptographicException) { EntryReady = false; }
                    catch (FormatException) { EntryReady = false; }
                    catch (ArgumentException) { EntryReady = false; }
                    catch (InvalidOperationException) { EntryReady = false; }
                    catch (Win32Exception) { EntryReady = false; }
                }
                // A browser/shell handoff can start a server-timed join session.
                // Re-prove all local bindings immediately before crossing that edge.
                Current();
                phase = "browser";
                if (progress != null) progress("正在打开账号设置页面……");
                // JoinAddress runs RequireCurrent again, this time against wall-clock UTC rather
                // than the effects clock.
                effects.OpenJoin(packet.JoinAddress());
                BrowserRequested = true;
                // The second line appears only when a desktop entry was requested and says whether
                // it was created.
                return "请在浏览器中设置用户名和密码。\r\n" + (createDesktopEntry ? (EntryReady ? "下次可从桌面图标登录。" : "桌面图标未创建，可先在网页继续。") : "");
            }
            catch (InvitationException) { NeedsNewInvitation = true; VerifiedThisAttempt = false; LastAttemptFailed = true; return "这份邀请已过期或不可用，请向负责人领取新邀请。"; }
            catch (IOException) { return ConnectionFailure(phase); }
            catch (UnauthorizedAccessException) { return ConnectionFailure(phase); }
            catch (SecurityException) { return ConnectionFailure(phase); }
            catch (CryptographicException) { return ConnectionFailure(phase); }
            catch (FormatException) { return ConnectionFailure(phase); }
            catch (ArgumentException) { return ConnectionFailure(phase); }
            catch (WebException) { return ConnectionFailure(phase); }
            catch (InvalidOperationException) { return ConnectionFailure(phase); }
            catch (Win32Exception) { return ConnectionFailure(phase); }
        }

        /// <summary>
        /// A trust-phase failure points to the Windows prompt, and a probe failure clears
        /// VerifiedThisAttempt. Anything else is treated as a browser failure; TrustConfirmed is
        /// kept, so a retry skips trust preparation.
        /// </summary>
        private string ConnectionFailure(string phase)
        {
            LastAttemptFailed = true;
            if (phase == "trust") return "连接设置未完成。请处理 Windows 提示后重试；仍失败请联系负责人。";
            if (phase == "probe") { VerifiedThisAttempt = false; return "无法安全连接公司主机。请让负责人确认主机已启动、网络正常，再点“重试”。"; }
            return "账号页未打开，请点“重试”；仍失败请联系负责人。";
        }

        /// <summary>
        /// Declining leaves every flag unchanged. Otherwise the per-attempt flags are cleared
        /// before any removal is attempted.
        /// </summary>
        internal string Revoke(bool consent)
        {
            if (!consent) return "没有撤销任何设置。";
            VerifiedThisAttempt = false;
            BrowserRequested = false;
            LastAttemptFailed = false;
            try
            {
                var result = effects.Revoke(packet.Connection);
                // Cleared for every returned result, so the next Continue prepares trust again.
                TrustConfirmed = false;
                EntryReady = false;
                // A partial removal keeps ConsentGiven and reports failure so the user can retry.
                if (result == InvitationRevocation.Partial)
                {
                    LastAttemptFailed = true;
                    return "部分连接设置未移除，请重试或联系负责人。";
                }
                ConsentGiven = false;
                // Both NoRecord and Completed end consent; only the message differs.
                return result == InvitationRevocation.NoRecord ? "没有找到本程序的连接记录。" : "本程序新增的连接设置已移除，业务账号不变。";
            }
            catch (IOException) { return RevocationFailure(); }
            catch (UnauthorizedAccessException) { return RevocationFailure(); }
            catch (SecurityException) { return RevocationFailure(); }
            catch (CryptographicException) { return RevocationFailure(); }
            catch (FormatException) { return RevocationFailure(); }
            catch (ArgumentException) { return RevocationFailure(); }
            catch (InvalidOperationException) { return RevocationFailure(); }
            catch (Win32Exception) { return RevocationFailure(); }
        }

        /// <summary>
        /// Reached when effects.Revoke itself throws, for example while loading the record;
        /// TrustConfirmed is cleared so the next Continue repeats trust preparation.
        /// </summary>
        private string RevocationFailure()
        {
            TrustConfirmed = false;
            LastAttemptFailed = true;
            return "连接设置未能移除，请重试或联系负责人。";
        }
    }
}
