/*
 * Runs Trust.Add and Trust.Remove against a fake root store and follows the receipt's state
 * through planned, added, preexisting, uncertain and removed, including when the save callback
 * fires. Connection.Parse is checked to reject expired, altered, public-origin or extra-field
 * payloads. PinnedBootstrapProbe.ValidateResponse is checked against status, server id and the
 * initialized flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace GarriRex.Tests {
public class TrustTests {
    /// <summary>
    /// Binds the fixture SID and the connection's CA hash, leaving state at its default so Add
    /// starts from scratch.
    /// </summary>
    static TrustReceipt Receipt(Connection connection) { return new TrustReceipt { ownerSid = Fixtures.Sid, caSha256 = connection.caSha256 }; }

    [Fact]
    public void AddedTrustIsRecordedBeforeAndAfterAndRemovedOnce() {
        var store = new FakeTrustStore(); var connection = Fixtures.Connection(); var receipt = Receipt(connection); var saved = new List<string>();
        // With the boolean argument false, Add throws and no save is recorded.
        Assert.Throws<IOException>(() => Trust.Add(store, connection, receipt, Fixtures.Sid, false, () => { }));
        // The callback captures receipt.state at each save, so the expected sequence shows the
        // receipt is persisted both before and after the root is added.
        Trust.Add(store, connection, receipt, Fixtures.Sid, true, () => saved.Add(receipt.state));
        Assert.Equal(new[] { "planned", "added" }, saved);
        // A second Add of an already added root returns a status message instead of adding it
        // again.
        Assert.Equal("接入证书已受信任。", Trust.Add(store, connection, receipt, Fixtures.Sid, true, () => { }));
        // Removal under a SID other than the receipt's owner is refused.
        Assert.Throws<IOException>(() => Trust.Remove(store, connection, receipt, "S-1-5-21-1-2-3-999", () => { }));
        // Removal still works with an expired connection and leaves the store empty.
        Trust.Remove(store, Fixtures.Connection(-1), receipt, Fixtures.Sid, () => saved.Add(receipt.state));
        Assert.Equal("removed", receipt.state); Assert.Empty(store.Roots);
    }

    [Fact]
    public void TrustThatCannotBeProvenOwnIsKept() {
        // A root already in the store before Add is marked preexisting, and Remove then leaves it
        // in place.
        var store = new FakeTrustStore(); var connection = Fixtures.Connection();
        store.Roots.Add(connection.CaBytes);
        var receipt = Receipt(connection);
        Trust.Add(store, connection, receipt, Fixtures.Sid, true, () => { });
        Assert.Equal("preexisting", receipt.state);
        Trust.Remove(store, connection, receipt, Fixtures.Sid, () => { });
        Assert.Single(store.Roots);
        // A receipt left at planned, as after an Add interrupted between its two saves, becomes
        // uncertain instead of added.
        var interrupted = Receipt(connection); interrupted.state = "planned";
        Trust.Add(store, connection, interrupted, Fixtures.Sid, true, () => { });
        Assert.Equal("uncertain", interrupted.state);
        // When the store declines the addition, Add throws and the receipt stays at planned.
        var declined = Receipt(connection); var empty = new FakeTrustStore { Decline = true };
        Assert.Throws<IOException>(() => Trust.Add(empty, connection, declined, Fixtures.Sid, true, () => { }));
        Assert.Equal("planned", declined.state);
    }

    [Fact]
    public void ConnectionParsesCurrentAndReadsExpiredOnlyWhenAllowed() {
        // Encoding and re-parsing a current fixture preserves the server id; the second argument
        // false rejects expired connections.
        var current = Connection.Parse(Json.Encode(Fixtures.Connection()), false);
        Assert.Equal(Fixtures.ServerId, current.serverId);
        Assert.Equal(79, current.Fingerprint().Length);
        string expired = Json.Encode(Fixtures.Connection(-1));
        Assert.Contains("到期", Assert.Throws<IOException>(() => Connection.Parse(expired, false)).Message);
        // The same expired text parses when expiry is allowed.
        Connection.Parse(expired, true);
        // An altered CA hash, a public origin and an unknown extra property are each rejected even
        // when expiry is allowed.
        var tampered = Fixtures.Connection(); tampered.caSha256 = new string('0', 64);
        var publicOrigin = Fixtures.Connection(); publicOrigin.origin = "https://8.8.8.8:443";
        foreach (var text in new[] { Json.Encode(tampered), Json.Encode(publicOrigin), Json.Encode(Fixtures.Connection()).Replace("{", "{\"extra\":1,") })
            Assert.Throws<IOException>(() => Connection.Parse(text, true));
    }

    [Fact]
    public void BootstrapAnswerMustBeDirectJsonOfTheSameInitializedServer() {
        var connection = Fixtures.Connection();
        // Accepts status 200 with a JSON content type carrying a charset parameter, the matching
        // server id and initialized set to true.
        PinnedBootstrapProbe.ValidateResponse(connection, 200, "application/json; charset=utf-8", "{\"serverId\":\"" + Fixtures.ServerId + "\",\"initialized\":true}");
        // A redirect status fails even with a JSON content type.
        Assert.Throws<IOException>(() => PinnedBootstrapProbe.ValidateResponse(connection, 302, "application/json", "{}"));
        // A different server id and initialized false each fail with their own distinct message
        // text.
        Assert.Contains("不符", Assert.Throws<IOException>(() => PinnedBootstrapProbe.ValidateResponse(connection, 200, "application/json", "{\"serverId\":\"" + Guid.NewGuid() + "\",\"initialized\":true}")).Message);
        Assert.Contains("初始化", Assert.Throws<IOException>(() => PinnedBootstrapProbe.ValidateResponse(connection, 200, "application/json", "{\"serverId\":\"" + Fixtures.ServerId + "\",\"initialized\":false}")).Message);
    }
}
}
