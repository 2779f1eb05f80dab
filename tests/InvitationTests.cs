/*
 * Checks invitation parsing on the built staff tool and the invitation workflow's steps. Parsing
 * is fed real tool bytes with a trailer appended by Fixtures.Invitation, so integrity, expiry and
 * reporting are tested on the actual layout. The workflow tests drive IInvitationEffects through a
 * recording double whose failures and clock are settable, then assert the calls made and the flags
 * the workflow exposes after each Continue or Revoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace GarriRex.Tests {
public class InvitationTests {
    [Fact]
    public void BuiltToolWithAppendedInvitationParsesAndReports() {
        var packet = Fixtures.Packet();
        var report = Json.Object(Json.Encode(packet.SafeReport()), 65536);
        Assert.Equal("invitation-locally-validated", Json.String(report, "status"));
        Assert.Equal(Fixtures.ServerId, Json.String(report, "serverId"));
        // The join address is the connection origin plus /#join=, then the invitation id, a dot,
        // and the token.
        Assert.Equal("https://192.168.1.20:8443/#join=0c1d2e3f-4a5b-4c6d-8e7f-9a0b1c2d3e4f." + new string('A', 42) + "E", packet.JoinAddress());
    }

    [Fact]
    public void BuiltToolAloneIsTheRequiredPeWithoutInvitation() {
        // A tool with no trailer parses to null rather than failing, while 4096 zero bytes throw
        // InvitationException.
        Assert.Null(InvitationPacket.Parse(Fixtures.ClientExe));
        var manifest = Json.Object(System.IO.File.ReadAllText(Fixtures.Root("001_GarriRex", "lan-windows", "build.json")), 65536);
        // The build manifest's SHA-256 for the tool must equal the hash of the bytes under test.
        Assert.Equal(Product.Hash(Fixtures.ClientExe), Json.String((Dictionary<string, object>)manifest["executableSha256"], "员工电脑接入.exe"));
        Assert.Throws<InvitationException>(() => InvitationPacket.Parse(new byte[4096]));
    }

    [Fact]
    public void OneChangedByteFailsIntegrity() {
        byte[] file = Fixtures.Invitation(Fixtures.Payload(Fixtures.Connection(), DateTimeOffset.UtcNow.AddDays(2)));
        // Offset 700 lies inside the tool and ClientExe.Length + 5 inside the payload. The trailer
        // hashes both, so either flip fails.
        foreach (int offset in new[] { 700, Fixtures.ClientExe.Length + 5 }) {
            byte[] changed = (byte[])file.Clone(); changed[offset] ^= 1;
            Assert.Throws<InvitationException>(() => InvitationPacket.Parse(changed));
        }
    }

    [Fact]
    public void ExpiredOrOverlongInvitationIsRefused() {
        // Expired a minute ago gives the 到期 message.
        var expired = Assert.Throws<InvitationException>(() => InvitationPacket.Parse(Fixtures.Invitation(Fixtures.Payload(Fixtures.Connection(), DateTimeOffset.UtcNow.AddMinutes(-1)))));
        Assert.Contains("到期", expired.Message);
        // Eight days is refused as too long. Packet's two days is accepted.
        var overlong = Assert.Throws<InvitationException>(() => InvitationPacket.Parse(Fixtures.Invitation(Fixtures.Payload(Fixtures.Connection(), DateTimeOffset.UtcNow.AddDays(8)))));
        Assert.Contains("有效时间", overlong.Message);
    }

    sealed class Effects : IInvitationEffects {
        internal readonly List<string> Calls = new List<string>();
        /// <summary>
        /// Setting HostFailure or EntryFailure makes that step throw, and Revocation fixes what
        /// Revoke reports.
        /// </summary>
        internal Exception HostFailure, EntryFailure; internal InvitationRevocation Revocation = InvitationRevocation.Completed;
        /// <summary>
        /// Now lets a test move the clock past the invitation's expiry.
        /// </summary>
        internal DateTimeOffset Now = DateTimeOffset.UtcNow;
        public DateTimeOffset UtcNow { get { return Now; } }
        public void PrepareTrust(Connection connection) { Calls.Add("trust"); }
        public void CheckHost(Connection connection) { Calls.Add("host"); if (HostFailure != null) throw HostFailure; }
        public void CreateEntry(Connection connection) { Calls.Add("entry"); if (EntryFailure != null) throw EntryFailure; }
        public void OpenJoin(string address) { Calls.Add("open " + address); }
        public InvitationRevocation Revoke(Connection connection) { Calls.Add("revoke"); return Revocation; }
    }

    internal sealed class NoEffects : IInvitationEffects {
        public DateTimeOffset UtcNow { get { return DateTimeOffset.UtcNow; } }
        public void PrepareTrust(Connection connection) { } public void CheckHost(Connection connection) { } public void CreateEntry(Connection connection) { }
        /// <summary>
        /// Every step does nothing, and Revoke reports NoRecord.
        /// </summary>
        public void OpenJoin(string address) { } public InvitationRevocation Revoke(Connection connection) { return InvitationRevocation.NoRecord; }
    }

    [Fact]
    public void ContinueTrustsChecksCreatesAndOpensThenRetrySkipsTrust() {
        var effects = new Effects { HostFailure = new IOException("offline") };
        var workflow = new InvitationWorkflow(Fixtures.Packet(), effects);
        // Without consent, Continue calls no effects.
        Assert.Equal("没有继续设置。", workflow.Continue(false, true));
        Assert.Empty(effects.Calls);
        Assert.Contains("无法安全连接公司主机", workflow.Continue(true, true));
        // Trust was confirmed before the host check failed, so the attempt counts as failed and
        // unverified.
        Assert.True(workflow.LastAttemptFailed && workflow.TrustConfirmed && !workflow.VerifiedThisAttempt);
        effects.HostFailure = null; effects.EntryFailure = new UnauthorizedAccessException(); effects.Calls.Clear();
        Assert.Contains("桌面图标未创建", workflow.Continue(true, true));
        // The retry skips trust. The entry failure does not stop the browser from being opened.
        Assert.Equal(new[] { "host", "entry", "open https://192.168.1.20:8443/#join=0c1d2e3f-4a5b-4c6d-8e7f-9a0b1c2d3e4f." + new string('A', 42) + "E" }, effects.Calls);
        Assert.True(workflow.BrowserRequested && !workflow.EntryReady);
    }

    [Fact]
    public void ContinueAfterExpiryNeedsNewInvitation() {
        // Three days ahead is past the packet's two-day expiry, so nothing runs and a new
        // invitation is required.
        var effects = new Effects { Now = DateTimeOffset.UtcNow.AddDays(3) };
        var workflow = new InvitationWorkflow(Fixtures.Packet(), effects);
        Assert.Contains("已过期", workflow.Continue(true, false));
        Assert.True(workflow.NeedsNewInvitation);
        Assert.Empty(effects.Calls);
    }

    [Fact]
    public void RevokeClearsTrustOnlyWhenComplete() {
        var effects = new Effects();
        var workflow = new InvitationWorkflow(Fixtures.Packet(), effects);
        Assert.Equal("没有撤销任何设置。", workflow.Revoke(false));
        workflow.Continue(true, false);
        // A partial revocation keeps consent but clears TrustConfirmed. Only a completed one
        // clears consent.
        effects.Revocation = InvitationRevocation.Partial;
        Assert.Contains("部分连接设置未移除", workflow.Revoke(true));
        Assert.True(workflow.ConsentGiven && !workflow.TrustConfirmed);
        effects.Revocation = InvitationRevocation.Completed;
        Assert.Equal("本程序新增的连接设置已移除，业务账号不变。", workflow.Revoke(true));
        Assert.False(workflow.ConsentGiven);
    }
}
}
