/*
 * Keeps a per-run record of setting up this PC as a LAN host, and drives the setup and its undo
 * step by step. HostState holds what the run has done and checks a loaded record against the live
 * LanStatus. WindowsHostEffects performs the side effects: certificates, HTTPS configuration,
 * firewall rules with elevation prompts, current-user trust and the staff share folder.
 * HostWorkflow.Continue runs these in a fixed order and calls the save callback after each step,
 * so an interrupted run can be resumed from the same record. Disable undoes only what the record
 * marks as done by this run, and ResumeExitCode turns the record and status into 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GarriRex
{
    /// <summary>
    /// Per-run record that HostWorkflow updates step by step and hands to the save callback;
    /// Validate must accept it before it is trusted again.
    /// </summary>
    internal sealed class HostState
    {
        /// <summary>
        /// Validate compares both values literally and refuses any record with a different format
        /// name or version.
        /// </summary>
        public string format = "industrial-garrirex-host-state"; public int formatVersion = 1;
        public string ownerSid; public string configFile; public string programDirectory; public string serverId;
        public string runId; public string certificateDirectory; public string sourceOrigin;
        public FirewallPlan firewall;
        /// <summary>
        /// Validate allows only these five values, and only "added" lets Disable remove the rule.
        /// </summary>
        public string firewallState = "none"; // none/planned/added/preexisting/removed
        /// <summary>
        /// Same value set as firewallState, but for the rule built by FirewallPlan.DiscoveryPlan.
        /// </summary>
        public string discoveryFirewallState = "none";
        /// <summary>
        /// Validate requires that coreConfigured implies certificateReady, and that a certificate
        /// comes with a trust receipt.
        /// </summary>
        public TrustReceipt trust; public bool certificateReady; public bool coreConfigured;
        public bool coreRestored; public bool shareReady; public string shareDirectory;
        /// <summary>
        /// Stage clears lastError and Failure sets it; ResumeExitCode reports 1 for any record
        /// whose lastError is not null.
        /// </summary>
        public string phase = "prepared"; public string lastError;

        /// <summary>
        /// The folder sits next to the config file, and its name ends with the first 16 characters
        /// of a hash of the lowercased path, so paths that differ only in letter case share one
        /// folder.
        /// </summary>
        internal static string JournalDirectory(string configFile)
        {
            Paths.Absolute(configFile, false);
            return Path.Combine(Path.GetDirectoryName(configFile),
                "局域网向导-" + Product.Hash(Product.Utf8.GetBytes(configFile.ToLowerInvariant())).Substring(0, 16));
        }
        /// <summary>
        /// The chosen interface must match a detected one on both address and prefix length; any
        /// other address is refused even if it would be valid.
        /// </summary>
        internal static HostState New(LanStatus status, InterfaceChoice choice, bool domain)
        {
            if (!status.initialized) throw new IOException("请先在本机创建管理员账号。");
            choice.Validate();
            if (!status.interfaces.Any(item => item.address == choice.address && item.prefixLength == choice.prefixLength))
                throw new IOException("只能选择刚刚检测到的网卡，不接受另一个来源。");
            // A new runId on each call gives every run fresh certificate and share directories,
            // and the firewall plan carries the same id so Validate can tie them together.
            string runId = Guid.NewGuid().ToString("D");
            var state = new HostState
            {
                ownerSid = Product.Sid, configFile = status.configFile, programDirectory = status.programDirectory,
                serverId = status.serverId, runId = runId, sourceOrigin = status.sourceOrigin,
                certificateDirectory = Path.Combine(Path.GetDirectoryName(status.configFile), "局域网证书-" + runId),
                firewall = new FirewallPlan
                {
                    programDirectory = status.programDirectory, serverId = status.serverId, runId = runId,
                    ownerSid = Product.Sid, address = choice.address, prefixLength = choice.prefixLength,
                    port = status.port, includeDomain = domain
                }
            };
            // The share folder is a sibling of the program directory rather than inside it, which
            // CheckDestinations requires.
            string parent = Path.GetDirectoryName(status.programDirectory);
            state.shareDirectory = Path.Combine(parent, "维护接入资料-" + runId);
            // New returns a record only after both checks pass, so it starts out in a form that
            // Validate accepts on reload.
            state.Validate(status);
            state.CheckDestinations(status);
            return state;
        }
        internal void Validate(LanStatus status)
        {
            if (format != "industrial-garrirex-host-state" || formatVersion != 1 ||
                ownerSid != Product.Sid || configFile != status.configFile ||
                programDirectory != status.programDirectory || serverId != status.serverId ||
                firewall == null)
                throw new IOException("向导归属记录与当前用户、程序、配置或账套不同，拒绝接管。");
            Product.Uuid(runId);
            // The certificate directory must equal the path derived from configFile and runId, so
            // a record pointing anywhere else is refused.
            if (certificateDirectory != Path.Combine(Path.GetDirectoryName(configFile), "局域网证书-" + runId))
                throw new IOException("证书目录不属于本次向导的固定新目录。");
            Paths.Absolute(certificateDirectory, false); Paths.Absolute(shareDirectory, false);
            firewall.Validate();
            if (firewall.programDirectory != programDirectory || firewall.serverId != serverId ||
                firewall.runId != runId || firewall.ownerSid != ownerSid)
                throw new IOException("防火墙计划与向导归属不符。");
            // The stored plan must be the main one; the discovery plan is always derived from it
            // and never stored.
            if (firewall.discovery || !new[] { "none", "planned", "added", "preexisting", "removed" }.Contains(firewallState) ||
                !new[] { "none", "planned", "added", "preexisting", "removed" }.Contains(discoveryFirewallState))
                throw new IOException("防火墙归属状态无效。");
            // Continue keeps this rule by creating the certificate before it calls Configure.
            if (coreConfigured && !certificateReady) throw new IOException("向导配置与证书准备记录不一致。");
            // Once a certificate exists, the connection file is read again and checked through
            // ReadConnection, and the trust receipt is validated against it.
            if (certificateReady)
            {
                Connection c = ReadConnection();
                if (trust == null) throw new IOException("主机证书信任记录缺失。");
                trust.Validate(c, ownerSid);
            }
        }
        /// <summary>
        /// Each containment test runs in both directions; for example, a certificate folder inside
        /// the data directory, or a backup directory inside the share folder, throws. Null
        /// directories are skipped.
        /// </summary>
        internal void CheckDestinations(LanStatus status)
        {
            string[] others = { status.programDirectory, status.dataDir, status.backupDir, status.updateDir };
            foreach (string other in others.Where(value => value != null))
                if (Paths.Inside(other, certificateDirectory) || Paths.Inside(certificateDirectory, other) ||
                    Paths.Inside(other, shareDirectory) || Paths.Inside(shareDirectory, other))
                    throw new IOException("证书和员工接入目录必须位于程序、账本、备份、更新目录之外。若配置仍在程序目录内，请先由维护人员改用外置配置。");
            // The share folder is handed to staff, while the error text describes the certificate
            // folder as holding the private key, so neither may contain the other.
            if (Paths.Inside(certificateDirectory, shareDirectory) || Paths.Inside(shareDirectory, certificateDirectory))
                throw new IOException("员工接入目录不能包含私钥目录，二者必须分开。");
        }
        /// <summary>
        /// Reads connection.garrirex from the certificate folder and rejects it unless its server
        /// id and origin match this plan's server and the firewall plan's address and port.
        /// </summary>
        internal Connection ReadConnection()
        {
            Connection c = Connection.Read(Path.Combine(certificateDirectory, "connection.garrirex"), true);
            if (c.serverId != serverId || c.origin != Network.Origin(firewall.address, firewall.port))
                throw new IOException("证书材料的账套或来源不属于当前计划。");
            return c;
        }
        /// <summary>
        /// Builds the multi-line status text that Failure adds to errors; a firewallState other
        /// than added, preexisting or removed is reported as unconfirmed.
        /// </summary>
        internal string Summary()
        {
            return "证书材料：" + (certificateReady ? "已生成（未共享私钥）" : "未确认") +
                "\r\n主机网络配置：" + (coreRestored ? "原本机配置已恢复" : coreConfigured ? "HTTPS 已保存，需主机恢复运行" : "未确认启用，请刷新核对") +
                "\r\n防火墙：" + (firewallState == "added" ? "本工具已新增并核验" : firewallState == "preexisting" ? "精确规则已存在但不归本次删除" : firewallState == "removed" ? "本次规则已撤销" : "未确认") +
                "\r\n同网发现：" + (discoveryFirewallState == "added" || discoveryFirewallState == "preexisting" ? "UDP 48765，仅所选办公子网" : "尚未放行或已停用") +
                "\r\n主机当前用户信任：" + (trust == null ? "未操作" : trust.state) +
                "\r\n员工接入目录：" + (shareReady ? shareDirectory : "尚未完成") +
                "\r\n远程联网/业务登录：本向导不作成功声明，须主机恢复后由员工工具单独验证。";
        }
    }

    /// <summary>
    /// Windows implementation of IHostEffects on top of the core LAN service, the trust store, the
    /// firewall store and elevation prompts.
    /// </summary>
    internal sealed class WindowsHostEffects : IHostEffects
    {
        private readonly ICoreLan core; private readonly ITrustStore trust;
        internal WindowsHostEffects(ICoreLan core, ITrustStore trust) { this.core = core; this.trust = trust; }
        public LanStatus Status() { return core.Status(); }
        /// <summary>
        /// Any elevated change for a private network happens first, so the trusted-network gate
        /// checks the state after that change.
        /// </summary>
        public void CheckNetwork(HostState state)
        {
            if (OfficeNetwork.NeedsPrivate(state.firewall))
                FirewallElevation.Request(state.firewall, false, true);
            new WindowsNetworkGate().RequireTrusted(state.firewall);
        }
        public Connection MakeCertificate(HostState state)
        {
            return Certificates.Make(state.certificateDirectory, state.firewall.address, state.firewall.port, state.serverId);
        }
        public Connection ReadConnection(HostState state) { return state.ReadConnection(); }
        public void Configure(HostState state) { core.Enable(state.certificateDirectory, state.firewall.address, state.firewall.prefixLength); }
        /// <summary>
        /// owned is true only when the record already says "added", so an existing matching rule is
        /// not newly claimed here.
        /// </summary>
        public bool AddFirewall(HostState state) { return AddRule(state.firewall, state.firewallState == "added"); }
        public bool AddDiscoveryFirewall(HostState state) { return AddRule(state.firewall.DiscoveryPlan(), state.discoveryFirewallState == "added"); }
        /// <summary>
        /// Returns whether this run owns the rule. A matching existing rule returns owned
        /// unchanged, and a differing one throws without being overwritten. Otherwise the rule is
        /// added through an elevation prompt and read back from a new store to confirm it matches
        /// exactly.
        /// </summary>
        private static bool AddRule(FirewallPlan plan, bool owned)
        {
            using (var store = new WindowsFirewallStore())
            {
                store.RequireEnabled(plan.Profiles);
                FirewallRule existing = store.Find(plan.Name);
                if (existing != null)
                {
                    if (!plan.Expected().Same(existing)) throw new IOException("规则已被修改，未覆盖。");
                    return owned;
                }
            }
            bool ownNew = FirewallElevation.Request(plan, false, false);
            using (var check = new WindowsFirewallStore())
                if (!plan.Expected().Same(check.Find(plan.Name)))
                    throw new IOException("UAC 返回后规则核验失败，不能确认放行。");
            return ownNew;
        }
        public void RemoveFirewall(HostState state) { RemoveRule(state.firewall, state.firewallState == "added"); }
        public void RemoveDiscoveryFirewall(HostState state) { RemoveRule(state.firewall.DiscoveryPlan(), state.discoveryFirewallState == "added"); }
        /// <summary>
        /// Does nothing for rules this run does not own. A missing rule counts as already gone, and
        /// a changed one is refused. After the elevated removal, a new store confirms the rule no
        /// longer exists.
        /// </summary>
        private static void RemoveRule(FirewallPlan plan, bool owned)
        {
            if (!owned) return;
            using (var store = new WindowsFirewallStore())
            {
                FirewallRule rule = store.Find(plan.Name);
                if (rule == null) return;
                if (!plan.Expected().Same(rule)) throw new IOException("规则被修改，拒绝删除；请管理员核对 " + plan.Name);
            }
            FirewallElevation.Request(plan, true, false);
            using (var check = new WindowsFirewallStore())
                if (check.Find(plan.Name) != null) throw new IOException("授权后仍存在本次规则，未确认删除。");
        }
        /// <summary>
        /// Passes the stored receipt and the save callback, so Trust can record its progress while
        /// it works.
        /// </summary>
        public void AddTrust(HostState state, Connection connection, Action save)
        {
            Trust.Add(trust, connection, state.trust, Product.Sid, true, save);
        }
        public void RemoveTrust(HostState state, Connection connection, Action save)
        {
            Trust.Remove(trust, connection, state.trust, Product.Sid, save);
        }
        /// <summary>
        /// The first call builds the package. Once shareReady is set, later calls only check that
        /// the folder still holds the exact package for the current connection.
        /// </summary>
        public void Share(HostState state, Connection connection)
        {
            if (state.shareReady)
            {
                using (new DirectoryPins(state.shareDirectory))
                {
                    // Both name lists are sorted ordinally, so the comparison demands exactly
                    // these three names: any extra or missing entry fails.
                    string[] existing = Directory.GetFileSystemEntries(state.shareDirectory).Select(Path.GetFileName)
                        .OrderBy(name => name, StringComparer.Ordinal).ToArray();
                    string[] expected = new[] { "员工电脑接入.exe", "connection.garrirex", "接入必读.txt" }
                        .OrderBy(name => name, StringComparer.Ordinal).ToArray();
                    // The executable is compared byte for byte with the package executable (read
                    // up to 32 MiB), and the connection by its JSON encoding (up to 128 KiB).
                    if (!existing.SequenceEqual(expected) ||
                        !Product.Equal(Paths.Read(Path.Combine(state.shareDirectory, "员工电脑接入.exe"), 32 * 1024 * 1024, false),
                            ClientPackage.Executable(state.programDirectory)) ||
                        Json.Encode(Connection.Read(Path.Combine(state.shareDirectory, "connection.garrirex"), false), 128 * 1024) !=
                            Json.Encode(connection, 128 * 1024))
                        throw new IOException("员工接入目录已改变或含有额外文件，拒绝宣称可安全共享。请另选一个新目录重新制作。");
                    // The readme must be readable within 16 KiB, but its contents are not
                    // compared.
                    Paths.Read(Path.Combine(state.shareDirectory, "接入必读.txt"), 16 * 1024, false);
                }
                return;
            }
            ClientPackage.Create(state.shareDirectory, state.programDirectory, connection);
        }
        /// <summary>
        /// Disable calls this only while LAN is on or the core reports recovery data.
        /// </summary>
        public void Restore(HostState state) { core.Disable(); }
    }

    internal static class HostWorkflow
    {
        /// <summary>
        /// Returns 0 only for a settled outcome. With no record, that means LAN is off and there is
        /// no recovery data. Any address change, identity mismatch or recorded error gives 1.
        /// </summary>
        internal static int ResumeExitCode(LanStatus status, HostState state)
        {
            if (status == null || status.addressChanged) return 1;
            if (state == null)
                return !status.lanEnabled && !status.recoveryAvailable ? 0 : 1;
            if (state.lastError != null || state.configFile != status.configFile ||
                state.serverId != status.serverId || state.programDirectory != status.programDirectory)
                return 1;
            // A disabled run counts as done only if the restore is recorded, LAN is off, and the
            // source origin is back to the one recorded at preparation.
            if (state.phase == "disabled")
                return state.coreRestored && !status.lanEnabled && !status.recoveryAvailable &&
                    status.sourceOrigin == state.sourceOrigin ? 0 : 1;
            // An enabled run needs every step finished and the live certificate folder and origin
            // matching the record; only trust also accepts "uncertain".
            if (state.phase != "awaiting-host-restart" || state.coreRestored || !state.coreConfigured ||
                !state.certificateReady || !state.shareReady || !status.lanEnabled || !status.initialized ||
                state.trust == null || state.firewall == null ||
                !new[] { "added", "preexisting" }.Contains(state.firewallState) ||
                !new[] { "added", "preexisting" }.Contains(state.discoveryFirewallState) ||
                !new[] { "added", "preexisting", "uncertain" }.Contains(state.trust.state) ||
                !string.Equals(status.certificateDirectory, state.certificateDirectory, StringComparison.OrdinalIgnoreCase) ||
                status.sourceOrigin != Network.Origin(state.firewall.address, state.firewall.port))
                return 1;
            return 0;
        }

        /// <summary>
        /// Saves the phase before the step's side effect, so a crash or error leaves a record of
        /// the step that was under way.
        /// </summary>
        private static void Stage(HostState state, string phase, Action save)
        { state.phase = phase; state.lastError = null; save(); }

        /// <summary>
        /// Saves the error message on the record. If that save fails too, its message is appended
        /// instead of hiding the first one. The exception is returned, not thrown, with the
        /// original as its inner exception.
        /// </summary>
        private static IOException Failure(HostState state, Exception failure, Action save)
        {
            state.lastError = failure.Message; string recordFailure = failure.Message;
            try { save(); } catch (Exception record) { recordFailure += "\r\n另有归属记录保存失败：" + record.Message; }
            return new IOException("操作未全部完成，未自动回滚、未删除证书或业务文件。\r\n" +
                recordFailure + "\r\n\r\n" + state.Summary() +
                "\r\n可在同一记录重试；若要换 IP/证书，请确认草稿后先停用并恢复原配置。", failure);
        }

        internal static void Continue(HostState state, IHostEffects effects, bool drafts,
            bool firewallConsent, bool trustConsent, Action save)
        {
            if (!drafts || !firewallConsent || !trustConsent)
                throw new IOException("必须确认员工草稿已同步或导出，并分别同意窄范围防火墙及主机当前用户证书信任。");
            // A restored record is finished; re-enabling its old origin would need a new plan from
            // HostState.New.
            if (state.coreRestored) throw new IOException("这次操作已恢复本机配置；请建立新的证书和接入计划，不能重新启用旧来源。");
            try
            {
                LanStatus status = effects.Status();
                if (status.serverId != state.serverId || status.configFile != state.configFile)
                    throw new IOException("账套或配置路径在准备后变化，已停止。");
                if (!status.initialized) throw new IOException("原账套的初始化状态异常，请联系维护人员核对。");
                // LAN that is already on is accepted only with this run's certificate folder and
                // origin; coreConfigured is then adopted so Configure is not called again.
                if (status.lanEnabled)
                {
                    if (!string.Equals(status.certificateDirectory, state.certificateDirectory, StringComparison.OrdinalIgnoreCase) ||
                        status.sourceOrigin != Network.Origin(state.firewall.address, state.firewall.port))
                        throw new IOException("当前 HTTPS 来源不属于这次记录，不能覆盖或扩大访问。");
                    state.coreConfigured = true; save();
                }
                else if (state.coreConfigured || status.recoveryAvailable)
                    throw new IOException("已有部分配置或恢复记录；请先明确停用恢复，不能盲目重复启用。");
                // Because this check comes after the adoption above, an adopted configuration
                // stays saved even when the run stops here.
                if (status.addressChanged)
                    throw new IOException("主机地址或子网已变化。请先同步或导出员工草稿，再停用并重新配置同事连接。");
                Stage(state, "checking-office-network", save);
                effects.CheckNetwork(state);
                Connection connection;
                // The certificate is made once, and the receipt pins its CA hash. The save right
                // after lets a retry read the connection again instead of making a new one.
                if (!state.certificateReady)
                {
                    Stage(state, "creating-certificate", save);
                    connection = effects.MakeCertificate(state);
                    state.certificateReady = true;
                    state.trust = new TrustReceipt { ownerSid = state.ownerSid, caSha256 = connection.caSha256 };
                    save();
                }
                else connection = effects.ReadConnection(state);
                // Applied to both new and re-read connections.
                connection.RequireCurrent();
                // Configured only after the certificate exists, which keeps the rule Validate
                // checks.
                if (!state.coreConfigured) { Stage(state, "configuring-https", save); effects.Configure(state); state.coreConfigured = true; save(); }
                Stage(state, "firewall", save);
                bool resumed = state.firewallState == "planned";
                if (state.firewallState != "added" && state.firewallState != "preexisting")
                {
                    state.firewallState = "planned"; save();
                }
                // The firewall state is saved as "planned" before the elevation prompt, so a crash
                // after the rule is added still leaves a record that this run was adding it, and a
                // retry from "planned" keeps the rule it finds as its own.
                state.firewallState = effects.AddFirewall(state) || resumed ? "added" : "preexisting"; save();
                Stage(state, "discovery-firewall", save);
                // Same pattern as the main rule. From "none", if a matching rule already exists,
                // AddRule returns false and resumedDiscovery is false, so the result is
                // "preexisting"; from "planned", the same rule ends up "added".
                bool resumedDiscovery = state.discoveryFirewallState == "planned";
                if (state.discoveryFirewallState != "added" && state.discoveryFirewallState != "preexisting")
                {
                    state.discoveryFirewallState = "planned"; save();
                }
                state.discoveryFirewallState = effects.AddDiscoveryFirewall(state) || resumedDiscovery ? "added" : "preexisting"; save();
                Stage(state, "host-user-trust", save);
                // The save callback is passed in so trust changes are recorded even if a later
                // step fails.
                effects.AddTrust(state, connection, save);
                Stage(state, "public-handoff", save);
                // If Share throws, shareReady stays false, and a retry goes through
                // ClientPackage.Create again.
                effects.Share(state, connection);
                // "awaiting-host-restart" is the only phase, besides "disabled", that
                // ResumeExitCode can report as 0.
                state.shareReady = true; state.phase = "awaiting-host-restart"; save();
            }
            catch (Exception error) { throw Failure(state, error, save); }
        }

        /// <summary>
        /// Restores the original core configuration first, then removes only the rules and trust
        /// this run added, collecting every failure.
        /// </summary>
        internal static void Disable(HostState state, IHostEffects effects, bool drafts,
            bool removalConsent, Action save)
        {
            if (!drafts || !removalConsent)
                throw new IOException("停用前须确认员工草稿已同步/导出，并同意仅撤销本工具自有的规则和证书。");
            try
            {
                LanStatus status = effects.Status();
                if (status.serverId != state.serverId || status.configFile != state.configFile)
                    throw new IOException("当前账套或配置已变化，不能自动恢复。");
                // The certificate folder is compared only while the core still holds a
                // configuration or recovery data to restore.
                if (status.lanEnabled || status.recoveryAvailable)
                {
                    if (!string.Equals(status.certificateDirectory, state.certificateDirectory, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("当前局域网恢复记录已属于另一批证书/操作，不能用旧向导恢复或删除其配置。");
                }
                // Restores once. With no configuration and no recovery data left, the run is
                // treated as restored only if the origin equals the one recorded at preparation.
                if (!state.coreRestored)
                {
                    Stage(state, "restoring-original-configuration", save);
                    if (status.lanEnabled || status.recoveryAvailable) effects.Restore(state);
                    else if (status.sourceOrigin != state.sourceOrigin)
                        throw new IOException("找不到可核对的原来源，不能假定已恢复。");
                    state.coreRestored = true; save();
                }
                // The cleanups run independently: a failure in one does not stop the others, and
                // each success is saved as "removed" so a retry skips it.
                var issues = new List<string>();
                // "preexisting" rules are never removed here, only those recorded as "added".
                if (state.discoveryFirewallState == "added")
                    try { effects.RemoveDiscoveryFirewall(state); state.discoveryFirewallState = "removed"; save(); }
                    catch (Exception error) { issues.Add("同网发现规则清理未完成：" + error.Message); }
                if (state.firewallState == "added")
                    try { effects.RemoveFirewall(state); state.firewallState = "removed"; save(); }
                    catch (Exception error) { issues.Add("本机配置已恢复，但防火墙清理未完成：" + error.Message); }
                // Trust removal is tried whenever a certificate was made, using the connection
                // read again from the certificate folder.
                if (state.certificateReady)
                    try
                    {
                        Connection connection = effects.ReadConnection(state);
                        effects.RemoveTrust(state, connection, save);
                    }
                    catch (Exception error) { issues.Add("本机配置已恢复，但主机当前用户信任撤销未完成：" + error.Message); }
                // The phase becomes "disabled" only when there are no issues; otherwise Failure
                // records the joined messages together with the summary.
                if (issues.Count > 0) throw new IOException(string.Join("\r\n", issues));
                state.phase = "disabled"; state.lastError = null; save();
            }
            catch (Exception error) { throw Failure(state, error, save); }
        }
    }
}
