/*
 * Drives the host workflow through a recording double, along with the firewall, argument and
 * office-network checks it depends on. Effects appends one name per effect call and mutates a live
 * LanStatus the way enabling and restoring would, so the tests can assert exact step order, which
 * steps a retry skips, and the exit codes ResumeExitCode derives from status and journal.
 * HostState carries phase, ownership and error between Continue and Disable calls, which lets one
 * state object be resumed after each failure. The remaining tests check rule shape, parsing round
 * trips and network choice against fixed plans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GarriRex.Tests {
public class HostTests {
    internal static FirewallPlan Plan(bool domain = false) {
        return new FirewallPlan { programDirectory = @"C:\Rent", serverId = Fixtures.ServerId, runId = "5d6e7f80-91a2-4b3c-8d4e-5f60718293a4",
            ownerSid = Fixtures.Sid, address = "192.168.1.20", prefixLength = 24, port = 8443, includeDomain = domain };
    }

    /// <summary>
    /// OwnsFirewall and OwnsDiscovery fix what the add steps report. True means this run added the
    /// rule, and false means it was already present.
    /// </summary>
    sealed class Effects : IHostEffects {
        internal readonly List<string> Calls = new List<string>();
        internal readonly LanStatus Live = new LanStatus { configFile = @"C:\Rent\配置\config.json", programDirectory = @"C:\Rent", serverId = Fixtures.ServerId,
            sourceOrigin = "http://127.0.0.1:8080", initialized = true, port = 8443, interfaces = new InterfaceChoice[0] };
        internal readonly FakeTrustStore Store = new FakeTrustStore();
        internal bool OwnsFirewall = true, OwnsDiscovery = false; internal Exception ShareFailure, FirewallRemovalFailure;
        public LanStatus Status() { return Live; }
        public void CheckNetwork(HostState state) { Calls.Add("network"); }
        public Connection MakeCertificate(HostState state) { Calls.Add("certificate"); return Fixtures.Connection(); }
        public Connection ReadConnection(HostState state) { Calls.Add("read"); return Fixtures.Connection(); }
        /// <summary>
        /// Mirrors enabling LAN. The source origin is rebuilt from the firewall address and port,
        /// and the certificate directory comes from the state.
        /// </summary>
        public void Configure(HostState state) { Calls.Add("configure"); Live.lanEnabled = true; Live.certificateDirectory = state.certificateDirectory; Live.sourceOrigin = Network.Origin(state.firewall.address, state.firewall.port); }
        public bool AddFirewall(HostState state) { Calls.Add("firewall"); return OwnsFirewall; }
        public void RemoveFirewall(HostState state) { Calls.Add("remove-firewall"); if (FirewallRemovalFailure != null) throw FirewallRemovalFailure; }
        public bool AddDiscoveryFirewall(HostState state) { Calls.Add("discovery"); return OwnsDiscovery; }
        public void RemoveDiscoveryFirewall(HostState state) { Calls.Add("remove-discovery"); }
        /// <summary>
        /// The trust steps call the real Trust logic against the fake store, so the trust state and
        /// roots can be asserted.
        /// </summary>
        public void AddTrust(HostState state, Connection connection, Action save) { Calls.Add("trust"); Trust.Add(Store, connection, state.trust, Fixtures.Sid, true, save); }
        public void RemoveTrust(HostState state, Connection connection, Action save) { Calls.Add("untrust"); Trust.Remove(Store, connection, state.trust, Fixtures.Sid, save); }
        public void Share(HostState state, Connection connection) { Calls.Add("share"); if (ShareFailure != null) throw ShareFailure; }
        public void Restore(HostState state) { Calls.Add("restore"); Live.lanEnabled = false; Live.certificateDirectory = null; Live.sourceOrigin = "http://127.0.0.1:8080"; }
    }

    /// <summary>
    /// The certificate directory contains the runId, which is what ties the live HTTPS setup to
    /// this journal.
    /// </summary>
    static HostState State(Effects effects) {
        var plan = Plan();
        return new HostState { ownerSid = Fixtures.Sid, configFile = effects.Live.configFile, programDirectory = @"C:\Rent", serverId = Fixtures.ServerId,
            runId = plan.runId, sourceOrigin = effects.Live.sourceOrigin, certificateDirectory = @"C:\Rent\配置\局域网证书-" + plan.runId, firewall = plan };
    }

    [Fact]
    public void ContinueRunsEveryStepInOrderAndResumesAfterAFailure() {
        var effects = new Effects { ShareFailure = new IOException("磁盘已满") };
        var state = State(effects); var phases = new List<string>();
        // With the fourth argument false, Continue throws before any effect runs; that is why
        // Calls later starts with a single network entry.
        Assert.Throws<IOException>(() => HostWorkflow.Continue(state, effects, true, false, true, () => { }));
        // The callback sees each phase as the workflow moves through it, and the run fails at
        // share.
        var failure = Assert.Throws<IOException>(() => HostWorkflow.Continue(state, effects, true, true, true, () => phases.Add(state.phase)));
        Assert.Contains("磁盘已满", failure.Message);
        // The failing message is kept in lastError for the next attempt.
        Assert.Equal("磁盘已满", state.lastError);
        Assert.Equal(new[] { "network", "certificate", "configure", "firewall", "discovery", "trust", "share" }, effects.Calls);
        Assert.Equal(new[] { "checking-office-network", "creating-certificate", "configuring-https", "firewall", "discovery-firewall", "host-user-trust", "public-handoff" }, phases.Distinct());
        // An unfinished journal gives exit code 1.
        Assert.Equal(1, HostWorkflow.ResumeExitCode(effects.Live, state));
        effects.ShareFailure = null; effects.Calls.Clear();
        HostWorkflow.Continue(state, effects, true, true, true, () => { });
        // On retry, certificate creation becomes a read of the existing connection and configure
        // is skipped. Firewall, discovery and trust run again before share succeeds.
        Assert.Equal(new[] { "network", "read", "firewall", "discovery", "trust", "share" }, effects.Calls);
        Assert.Equal("awaiting-host-restart", state.phase);
        // The firewall rule is owned (added). The discovery rule is preexisting because
        // OwnsDiscovery is false.
        Assert.Equal(new[] { "added", "preexisting", "added" }, new[] { state.firewallState, state.discoveryFirewallState, state.trust.state });
        Assert.Equal(0, HostWorkflow.ResumeExitCode(effects.Live, state));
        // A changed address makes a finished setup need attention again.
        effects.Live.addressChanged = true;
        Assert.Equal(1, HostWorkflow.ResumeExitCode(effects.Live, state));
    }

    [Fact]
    public void ContinueRefusesAForeignHttpsSetup() {
        var effects = new Effects(); var state = State(effects);
        // LAN is already enabled with a certificate directory that differs from this run's, so
        // Continue must stop before calling any effect.
        effects.Live.lanEnabled = true; effects.Live.certificateDirectory = @"C:\Other";
        Assert.Contains("不属于这次记录", Assert.Throws<IOException>(() => HostWorkflow.Continue(state, effects, true, true, true, () => { })).Message);
        Assert.Empty(effects.Calls);
    }

    [Fact]
    public void DisableRestoresThenRemovesOnlyOwnedRulesAndTrust() {
        var effects = new Effects { FirewallRemovalFailure = new IOException("UAC 已取消") };
        var state = State(effects);
        HostWorkflow.Continue(state, effects, true, true, true, () => { });
        effects.Calls.Clear();
        // Without the consent flag, Disable throws before doing anything.
        Assert.Throws<IOException>(() => HostWorkflow.Disable(state, effects, true, false, () => { }));
        // Firewall removal fails, yet the trust cleanup still runs. The failure is reported only
        // afterwards.
        var failure = Assert.Throws<IOException>(() => HostWorkflow.Disable(state, effects, true, true, () => { }));
        Assert.Contains("防火墙清理未完成", failure.Message);
        Assert.Equal(new[] { "restore", "remove-firewall", "read", "untrust" }, effects.Calls);
        // coreRestored records that restore is done, so the retry below skips it.
        Assert.True(state.coreRestored); Assert.Equal("removed", state.trust.state); Assert.Empty(effects.Store.Roots);
        effects.FirewallRemovalFailure = null; effects.Calls.Clear();
        HostWorkflow.Disable(state, effects, true, true, () => { });
        // The retry repeats only the cleanup steps that are still outstanding.
        Assert.Equal(new[] { "remove-firewall", "read", "untrust" }, effects.Calls);
        Assert.Equal("disabled", state.phase);
        Assert.Equal(0, HostWorkflow.ResumeExitCode(effects.Live, state));
        // Once disabled, the same state cannot be continued.
        Assert.Contains("已恢复本机配置", Assert.Throws<IOException>(() => HostWorkflow.Continue(state, effects, true, true, true, () => { })).Message);
    }

    [Fact]
    public void ResumeExitCodeWithoutJournal() {
        var live = new Effects().Live;
        // With no status, the exit code is 1. With status but no journal, it is 0 unless recovery
        // is available.
        Assert.Equal(1, HostWorkflow.ResumeExitCode(null, null));
        Assert.Equal(0, HostWorkflow.ResumeExitCode(live, null));
        live.recoveryAvailable = true;
        Assert.Equal(1, HostWorkflow.ResumeExitCode(live, null));
    }

    [Fact]
    public void ExpectedRuleIsNarrowAndDiscoveryIsItsUdpTwin() {
        var rule = Plan(true).Expected();
        Assert.Equal(new object[] { 6, "8443", "192.168.1.20", "192.168.1.0/24", 3, 1, 1, true, false }, new object[] { rule.protocol, rule.localPorts, rule.localAddress, rule.remoteAddress, rule.profiles, rule.direction, rule.action, rule.enabled, rule.edgeTraversal });
        Assert.Equal(Plan().Program, rule.application);
        var discovery = Plan().DiscoveryPlan().Expected();
        // Protocol 17 is UDP. The discovery rule listens on any local address and keeps the same
        // remote /24.
        Assert.Equal(new object[] { 17, "48765", "*", "192.168.1.0/24", 2 }, new object[] { discovery.protocol, discovery.localPorts, discovery.localAddress, discovery.remoteAddress, discovery.profiles });
        Assert.NotEqual(rule.name, discovery.name);
        Assert.False(rule.Same(discovery));
    }

    [Fact]
    public void PlanArgumentsReadBackThroughTheHelperParser() {
        var plan = Plan(true).DiscoveryPlan();
        plan.officeNetwork = new OfficeIdentity { adapterId = "11111111-2222-4333-8444-555555555555", connectionId = "21111111-2222-4333-8444-555555555555", networkId = "31111111-2222-4333-8444-555555555555", category = 0 };
        var values = Arguments.Parse(plan.Args("--firewall-apply"), "--firewall-apply");
        // Encoding the plan to arguments and parsing them back must give identical JSON. On Mono,
        // the path check refuses instead.
        try { Assert.Equal(Json.Encode(plan), Json.Encode(FirewallElevation.Parse(values, "--firewall-apply"))); }
        catch (IOException error) when (Type.GetType("Mono.Runtime") != null) { Assert.Equal("不接受路径别名或上级目录。", error.Message); }
        // A missing --office-category is reported by name.
        values.Remove("--office-category");
        Assert.Contains("--office-category", Assert.Throws<IOException>(() => FirewallElevation.Parse(values, "--firewall-apply")).Message);
        // Asking to act on a public network is refused with a message naming Public.
        values = Arguments.Parse(Plan().Args("--firewall-remove").Select(value => value == "private" ? "public" : value).ToArray(), "--firewall-remove");
        Assert.Contains("Public", Assert.Throws<IOException>(() => FirewallElevation.Parse(values, "--firewall-remove")).Message);
    }

    [Fact]
    public void FirewallAddsOwnsAndRemovesOnlyTheExactRule() {
        var store = new FakeFirewallStore(); var plan = Plan();
        // A refusing gate must leave the store empty.
        Assert.Throws<IOException>(() => Firewall.Add(store, new FakeGate { Refusal = new IOException("公用网络") }, plan));
        Assert.Empty(store.Rules);
        // Add returns true when it creates the rule and false when the exact rule already exists.
        Assert.True(Firewall.Add(store, new FakeGate(), plan));
        Assert.False(Firewall.Add(store, new FakeGate(), plan));
        // Removal with the third argument false is refused.
        Assert.Throws<IOException>(() => Firewall.Remove(store, plan, false));
        // Widening the stored rule's remote address makes both Add and Remove refuse, because the
        // rule no longer matches exactly.
        store.Rules[plan.Name].remoteAddress = "*";
        Assert.Throws<IOException>(() => Firewall.Add(store, new FakeGate(), plan));
        Assert.Throws<IOException>(() => Firewall.Remove(store, plan, true));
        // Restoring the exact expected rule lets removal proceed.
        store.Rules[plan.Name] = plan.Expected();
        Firewall.Remove(store, plan, true);
        Assert.Empty(store.Rules);
    }

    static OfficeCandidate Candidate(string address, uint index) { return new OfficeCandidate { choice = new InterfaceChoice { address = address }, index = index }; }

    [Fact]
    public void OfficeNetworkChoosesOnlyAProvenConnection() {
        var a = Candidate("192.168.1.20", 4); var b = Candidate("10.0.0.5", 7);
        // A preferred address selects the candidate that matches it.
        Assert.Same(b, OfficeNetwork.Choose(new[] { a, b }, "10.0.0.5", index => null));
        Assert.Same(a, OfficeNetwork.Choose(new[] { a }, null, index => null));
        var c = Candidate("10.0.0.6", 4);
        Assert.Same(c, OfficeNetwork.Choose(new[] { a, c }, null, index => index == 4 ? "10.0.0.6" : null));
        // Two candidates with no preference and no proof are refused as ambiguous; an empty list
        // is refused too.
        Assert.Contains("多个", Assert.Throws<IOException>(() => OfficeNetwork.Choose(new[] { a, b }, null, index => null)).Message);
        Assert.Throws<IOException>(() => OfficeNetwork.Choose(new OfficeCandidate[0], null, index => null));
    }

    [Fact]
    public void ConfirmedPrivateChangesOnlyTheConsentedSingleConnection() {
        var plan = Plan();
        plan.officeNetwork = new OfficeIdentity { adapterId = "11111111-2222-4333-8444-555555555555", connectionId = "21111111-2222-4333-8444-555555555555", networkId = "31111111-2222-4333-8444-555555555555", category = 0 };
        var current = new OfficeIdentity { adapterId = plan.officeNetwork.adapterId, connectionId = plan.officeNetwork.connectionId, networkId = plan.officeNetwork.networkId, category = 0 };
        int category = 0;
        // A requested category of 2 is refused.
        Assert.Throws<IOException>(() => OfficeNetwork.ApplyConfirmedPrivate(plan, current, 2, value => category = value, () => category));
        // A setter that changes nothing, read back as 0, fails verification.
        Assert.Throws<IOException>(() => OfficeNetwork.ApplyConfirmedPrivate(plan, current, 1, value => { }, () => 0));
        OfficeNetwork.ApplyConfirmedPrivate(plan, current, 1, value => category = value, () => category);
        Assert.Equal(1, category);
        // A different networkId means it is not the connection that was consented to.
        current.networkId = "41111111-2222-4333-8444-555555555555";
        Assert.Throws<IOException>(() => OfficeNetwork.ApplyConfirmedPrivate(plan, current, 1, value => category = value, () => category));
        plan.officeNetwork.category = 1;
        // A plan recording category 1 is refused with the 明确授权 message.
        Assert.Contains("明确授权", Assert.Throws<IOException>(() => OfficeNetwork.ApplyConfirmedPrivate(plan, current, 1, value => { }, () => 1)).Message);
    }
}
}
