/*
 * Pairs this computer with a company host on the office LAN. The host side is the company host
 * program, which is not in this repository, so this header is the exchange both sides are held to.
 * Every message is one UDP datagram of UTF-8 JSON with "protocol":1 and a "kind", sent to UDP 48765,
 * the port the host wizard's discovery rule opens to the office subnet; the host answers the sender.
 *
 *   discover       client -> broadcast  nonce                          16 random bytes, Base64
 *   offer          host -> client       nonce, name, origin, serverId  origin https://<RFC 1918>:<port>
 *   pair-begin     client -> host       session, serverId, publicKey, device
 *   pair-key       host -> client       session, publicKey             P-256, 65-byte uncompressed point, Base64
 *   pair-wait      client -> host       session                        once a second until approved or declined
 *   pair-pending   host -> client       session                        the owner has not decided yet
 *   pair-declined  host -> client       session
 *   pair-approved  host -> client       session, iv, ciphertext, mac
 *
 * Both sides derive keys with PairingMaterial.Derive from SHA-256 of the ECDH shared secret (CNG's
 * hash derivation) and the transcript
 *   "garrirex-pairing/1\n" + serverId + "\n" + origin + "\n" + session + "\n" + client key + "\n" + host key
 * with the keys as sent. The owner approves on the host once both screens show the same eight-digit
 * code. The approval's plaintext is {"start":"<address on the origin>","connection":{the fields of
 * connection.garrirex}}, encrypted with AES-256-CBC and PKCS#7 padding under the Encryption key with a
 * random 16-byte iv. mac is HMAC-SHA256 under the Authentication key over
 *   "pair-approved\n" + session + "\n" + iv + "\n" + ciphertext
 * with iv and ciphertext in Base64 as sent, and it is checked before anything is decrypted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using GarriRex;

namespace SolviRel.Client {
sealed class PairingSession : IDisposable {
    internal const int Port = 48765;
    /// <summary>Where discovery is sent; a setting, so that a test can point it at this machine.</summary>
    internal IPEndPoint Broadcast = new IPEndPoint(IPAddress.Broadcast, Port);
    readonly CancellationToken token;
    readonly UdpClient socket = new UdpClient(0) { EnableBroadcast = true };
    /// <summary>The ECDiffieHellmanCng key, held by its interface so the class loads where CNG is missing.</summary>
    IDisposable ecdh; PairingMaterial material; Offer offer; string session;
    internal string Code { get; private set; }
    internal GarriRex.Connection Connection { get; private set; }

    internal PairingSession(CancellationToken token) { this.token = token; socket.Client.ReceiveTimeout = 500; }

    static string Random(int count) { var bytes = new byte[count]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes); return Convert.ToBase64String(bytes); }

    void Send(IPEndPoint to, object message) { byte[] bytes = Product.Utf8.GetBytes(Json.Encode(message, 65536)); socket.Send(bytes, bytes.Length, to); }

    /// <summary>
    /// The next protocol-1 JSON datagram before the deadline, or null; anything else that arrives is
    /// ignored, and cancellation is seen at least every half second.
    /// </summary>
    Dictionary<string, object> Receive(DateTime deadline, out IPEndPoint from) {
        while (true) {
            token.ThrowIfCancellationRequested();
            from = null;
            if (DateTime.UtcNow >= deadline) return null;
            byte[] bytes;
            try { bytes = socket.Receive(ref from); }
            catch (SocketException error) when (error.SocketErrorCode == SocketError.TimedOut || error.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            try { var message = Json.Object(Product.Utf8.GetString(bytes), 65536); if (Json.Integer(message, "protocol") == 1 && message.ContainsKey("kind")) return message; }
            catch (IOException) { } catch (ArgumentException) { }
        }
    }

    internal Offer[] Discover() {
        string nonce = Random(16);
        Send(Broadcast, new { protocol = 1, kind = "discover", nonce });
        var offers = new List<Offer>(); DateTime deadline = DateTime.UtcNow.AddSeconds(3);
        IPEndPoint from; Dictionary<string, object> message;
        while ((message = Receive(deadline, out from)) != null) {
            try {
                if (Json.String(message, "kind") != "offer" || Json.String(message, "nonce") != nonce) continue;
                Json.Keys(message, "protocol", "kind", "nonce", "name", "origin", "serverId");
                string name = Json.String(message, "name"), origin = Json.String(message, "origin"), serverId = Product.Uuid(Json.String(message, "serverId"));
                int port; Network.AddressOf(origin, out port);
                if (name.Length == 0 || name.Length > 64 || name.Any(char.IsControl)) continue;
                if (!offers.Any(item => item.ServerId == serverId && item.Origin == origin)) offers.Add(new Offer { Peer = from, Name = name, Origin = origin, ServerId = serverId });
            } catch (IOException) { }
        }
        return offers.ToArray();
    }

    /// <summary>An answer of one of these kinds from the chosen host for this session, or null at the deadline.</summary>
    Dictionary<string, object> Answer(DateTime deadline, params string[] kinds) {
        IPEndPoint from; Dictionary<string, object> message;
        while ((message = Receive(deadline, out from)) != null) {
            try { if (from.Equals(offer.Peer) && Json.String(message, "session") == session && kinds.Contains(Json.String(message, "kind"))) return message; }
            catch (IOException) { }
        }
        return null;
    }

    /// <summary>Starts a pairing with this host; a later call, such as a retry after a failed host check, starts afresh.</summary>
    internal void Begin(Offer offer) {
        Reset();
        this.offer = offer; session = Random(16);
        var own = new ECDiffieHellmanCng(256); ecdh = own;
        string key = Convert.ToBase64String(new byte[] { 4 }.Concat(own.PublicKey.ToByteArray().Skip(8)).ToArray());
        Send(offer.Peer, new { protocol = 1, kind = "pair-begin", session, serverId = offer.ServerId, publicKey = key, device = Environment.MachineName });
        var reply = Answer(DateTime.UtcNow.AddSeconds(10), "pair-key");
        if (reply == null) throw new IOException("主机没有回应配对请求。请确认主机已开启“让同事连接”后重新搜索。");
        Json.Keys(reply, "protocol", "kind", "session", "publicKey");
        string hostKey = Json.String(reply, "publicKey");
        material = PairingMaterial.Derive(own, hostKey, "garrirex-pairing/1\n" + offer.ServerId + "\n" + offer.Origin + "\n" + session + "\n" + key + "\n" + hostKey);
        Code = material.Code;
    }

    /// <summary>Waits, for at most ten minutes and cancellably, for the owner's decision on the host.</summary>
    internal string AwaitApproval() {
        if (material == null) throw new IOException("请先开始配对。");
        for (DateTime end = DateTime.UtcNow.AddMinutes(10); DateTime.UtcNow < end;) {
            DateTime next = DateTime.UtcNow.AddSeconds(1);
            Send(offer.Peer, new { protocol = 1, kind = "pair-wait", session });
            var reply = Answer(next, "pair-pending", "pair-declined", "pair-approved");
            if (reply == null) continue;
            string kind = Json.String(reply, "kind");
            if (kind == "pair-declined") throw new IOException("负责人没有同意这台电脑加入。");
            if (kind == "pair-approved") { GarriRex.Connection connection; string start = Approval(reply, material, session, offer, out connection); Connection = connection; return start; }
            token.WaitHandle.WaitOne(next - DateTime.UtcNow > TimeSpan.Zero ? next - DateTime.UtcNow : TimeSpan.Zero);
        }
        throw new IOException("等待负责人同意已超时，请重新搜索并配对。");
    }

    /// <summary>
    /// Checks the approval's MAC, decrypts it, and accepts only a current connection and a start
    /// address of the chosen company.
    /// </summary>
    internal static string Approval(Dictionary<string, object> reply, PairingMaterial material, string session, Offer offer, out GarriRex.Connection connection) {
        Json.Keys(reply, "protocol", "kind", "session", "iv", "ciphertext", "mac");
        string iv = Json.String(reply, "iv"), ciphertext = Json.String(reply, "ciphertext");
        if (!Product.Equal(Convert.FromBase64String(Json.String(reply, "mac")), Mac(material.Authentication, "pair-approved\n" + session + "\n" + iv + "\n" + ciphertext)))
            throw new IOException("主机的同意没有通过配对密钥核验，未添加任何证书。");
        byte[] plain, encrypted = Convert.FromBase64String(ciphertext);
        using (var aes = Aes.Create()) {
            aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7; aes.Key = material.Encryption; aes.IV = Convert.FromBase64String(iv);
            using (var decryptor = aes.CreateDecryptor()) plain = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
        }
        var approval = Json.Object(Product.Utf8.GetString(plain), 131072);
        Json.Keys(approval, "start", "connection");
        connection = GarriRex.Connection.Parse(Json.Encode(approval["connection"], 131072), false);
        if (connection.origin != offer.Origin || connection.serverId != offer.ServerId) throw new IOException("主机发来的连接与所选公司不一致。");
        string start = Json.String(approval, "start"); Uri uri;
        if (!Uri.TryCreate(start, UriKind.Absolute, out uri) || uri.GetLeftPart(UriPartial.Authority) != offer.Origin) throw new IOException("主机发来的开始地址不属于所选公司。");
        return start;
    }

    internal static byte[] Mac(byte[] key, string text) { using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(Product.Utf8.GetBytes(text)); }

    /// <summary>Ends the earlier pairing, if any: its ECDH key is disposed, its derived keys cleared, and its code and connection dropped.</summary>
    void Reset() {
        if (ecdh != null) ecdh.Dispose();
        if (material != null) { Array.Clear(material.Encryption, 0, material.Encryption.Length); Array.Clear(material.Authentication, 0, material.Authentication.Length); }
        ecdh = null; material = null; Code = null; Connection = null;
    }

    public void Dispose() { socket.Close(); Reset(); }
}
}
