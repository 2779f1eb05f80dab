/*
 * Supplies shared test data and Windows-side doubles. The constants give a server id and an owner
 * SID. The CA bytes and the built staff tool are read from disk when the type is initialized, so a
 * missing file fails every test that touches Fixtures. Connection builds certificate records with
 * dates relative to now. Invitation and Payload rebuild the appended invitation format the parser
 * expects. The in-memory trust store, firewall store and network gate let the host workflow run
 * without touching the machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GarriRex.Tests {
/// <summary>Test data and doubles for the Windows-side interfaces the programs declare.</summary>
static class Fixtures {
    internal const string ServerId = "3f2a1c4e-8b7d-4e6f-9a0b-1c2d3e4f5a6b";
    internal const string Sid = "S-1-5-21-1000-2000-3000-1001";
    /// <summary>
    /// Read from ca.cer beside the test assembly. The same bytes feed both caCertificate and
    /// caSha256.
    /// </summary>
    internal static readonly byte[] Ca = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(Fixtures).Assembly.Location), "ca.cer"));
    /// <summary>
    /// Formats to whole seconds with a Z suffix in the invariant culture, dropping fractional
    /// seconds.
    /// </summary>
    internal static string Utc(DateTimeOffset value) { return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }
    /// <summary>A connection of 365 days that expires after the given number of days from now.</summary>
    internal static Connection Connection(double expiresInDays = 300) {
        // createdAt is always 365 days before expiresAt. The default 300 gives a certificate
        // created 65 days ago, while -1 gives one created 366 days ago that expired yesterday.
        return new Connection { serverId = ServerId, origin = "https://192.168.1.20:8443", caCertificate = Convert.ToBase64String(Ca),
            caSha256 = Product.Hash(Ca), createdAt = Utc(DateTimeOffset.UtcNow.AddDays(expiresInDays - 365)), expiresAt = Utc(DateTimeOffset.UtcNow.AddDays(expiresInDays)) };
    }
    internal static string Root(params string[] parts) {
        // Walks up from the assembly directory until a parent contains 001_GarriRex.
        var directory = new DirectoryInfo(Path.GetDirectoryName(typeof(Fixtures).Assembly.Location));
        while (!Directory.Exists(Path.Combine(directory.FullName, "001_GarriRex"))) directory = directory.Parent;
        return Path.Combine(new[] { directory.FullName }.Concat(parts).ToArray());
    }
    internal static readonly byte[] ClientExe = File.ReadAllBytes(Root("001_GarriRex", "lan-windows", "员工电脑接入.exe"));
    /// <summary>Appends a payload and its trailer to the built staff tool, as the invitation service does.</summary>
    internal static byte[] Invitation(string payload) {
        // The result is the tool, then the UTF-8 payload, then a 25-byte ASCII marker, a 4-byte
        // uint length in BitConverter's machine byte order, and SHA-256 of the payload and of the
        // tool. For a 500-byte payload, the file grows by 500 + 93 bytes.
        byte[] body = Product.Utf8.GetBytes(payload);
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return ClientExe.Concat(body).Concat(Encoding.ASCII.GetBytes("INDUSTRIAL-RENT-INVITE-1\n")).Concat(BitConverter.GetBytes((uint)body.Length))
                .Concat(sha.ComputeHash(body)).Concat(sha.ComputeHash(ClientExe)).ToArray();
    }
    internal static string Payload(Connection connection, DateTimeOffset expiresAt) {
        // The token is 43 characters: 42 'A' followed by 'E'.
        return Json.Encode(new { format = "industrial-rent-employee-invitation", formatVersion = 1, applicationVersion = InvitationPacket.ApplicationVersion,
            connection, invitation = new { id = "0c1d2e3f-4a5b-4c6d-8e7f-9a0b1c2d3e4f", token = new string('A', 42) + "E", expiresAt = Utc(expiresAt) } });
    }
    /// <summary>
    /// A valid packet that expires in two days.
    /// </summary>
    internal static InvitationPacket Packet() { return InvitationPacket.Parse(Invitation(Payload(Connection(), DateTimeOffset.UtcNow.AddDays(2)))); }
}

sealed class FakeTrustStore : ITrustStore {
    internal readonly List<byte[]> Roots = new List<byte[]>();
    internal bool Decline;
    /// <summary>
    /// Certificates are compared by byte content, not by reference.
    /// </summary>
    public bool Contains(byte[] certificate) { return Roots.Any(root => Product.Equal(root, certificate)); }
    /// <summary>
    /// Returns false when the certificate is already present. With Decline set, it adds nothing and
    /// returns false.
    /// </summary>
    public bool AddIfAbsent(byte[] certificate) { if (Contains(certificate)) return false; if (!Decline) Roots.Add(certificate); return !Decline; }
    /// <summary>
    /// Removes every byte-equal entry, not only the first.
    /// </summary>
    public void RemoveExact(byte[] certificate) { Roots.RemoveAll(root => Product.Equal(root, certificate)); }
}

sealed class FakeFirewallStore : IFirewallStore {
    /// <summary>
    /// Rules are keyed by name. Add throws on a duplicate name, as Dictionary.Add does.
    /// </summary>
    internal readonly Dictionary<string, FirewallRule> Rules = new Dictionary<string, FirewallRule>();
    public FirewallRule Find(string name) { FirewallRule rule; return Rules.TryGetValue(name, out rule) ? rule : null; }
    public void Add(FirewallRule rule) { Rules.Add(rule.name, rule); }
    public void Remove(string name) { Rules.Remove(name); }
}

sealed class FakeGate : INetworkGate {
    /// <summary>
    /// When set, RequireTrusted throws this exception, simulating a refused network.
    /// </summary>
    internal Exception Refusal;
    public void RequireTrusted(FirewallPlan plan) { if (Refusal != null) throw Refusal; }
}
}
