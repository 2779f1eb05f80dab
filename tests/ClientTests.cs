/*
 * Exercises the staff client's checks with xUnit: notice polling, binding and company validation,
 * option parsing, HTTP to a local host, UDP discovery, Windows notices, pairing restarts and
 * sealed approvals. The shared helpers build JSON text and records around Fixtures.ServerId, so
 * each check can vary one field at a time. The network tests first start a responder task on a
 * loopback HttpListener or UdpClient, then call the client code, then wait for the responder. Each
 * expected refusal is asserted as an IOException, except the 401 refusal, which surfaces as a
 * WebException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SolviRel.Client;
using Xunit;

namespace GarriRex.Tests {
public class ClientTests {
    /// <summary>
    /// 43 characters long. The test listener accepts it only as the exact bearer value, and
    /// swapping 'a' for 'b' produces a token that gets refused.
    /// </summary>
    const string Token = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJ0123456";
    /// <summary>
    /// The default origin is loopback port 8080. The tests pass other origins to show them refused.
    /// </summary>
    static SavedCompany Local(string origin = "http://127.0.0.1:8080") { return new SavedCompany { origin = origin, serverId = Fixtures.ServerId }; }
    static NoticeBinding Binding(params string[] seen) {
        // The fixed userId is the one Answer echoes back in the accepted case. The ids passed in
        // become seen, which marks those notices as already shown.
        return new NoticeBinding { serverId = Fixtures.ServerId, userId = "6a7b8c9d-0e1f-4a2b-8c3d-4e5f60718293", deviceId = "7b8c9d0e-1f2a-4b3c-9d4e-5f6071829304", token = Token, expiresAt = 1900000000000L, seen = seen };
    }
    /// <summary>
    /// Builds a poll reply by string concatenation. The items are joined as raw JSON, so whatever
    /// Item returns is inserted unescaped.
    /// </summary>
    static string Answer(string userId, params string[] items) { return "{\"serverId\":\"" + Fixtures.ServerId + "\",\"userId\":\"" + userId + "\",\"items\":[" + string.Join(",", items) + "]}"; }
    /// <summary>
    /// A kind containing a space and an uppercase letter lets the test probe kind validation.
    /// </summary>
    static string Item(string id, string kind = "notifications") { return "{\"id\":\"" + id + "\",\"target\":{\"kind\":\"" + kind + "\"}}"; }

    [Fact]
    public void NoticePollKeepsOnlyUnseenItemsOfThisAccount() {
        // With n-1 already seen, a reply holding n-1 and n-2 should yield only n-2.
        var binding = Binding("n-1");
        var items = NoticePoll.Validate(Answer(binding.userId, Item("n-1"), Item("n-2", "contract")), Local(), binding);
        Assert.Equal("n-2", Json.String(items.Single(), "id"));
        // The refused replies are a foreign userId, the same id twice, a malformed kind, and a
        // reply lacking serverId and userId.
        foreach (var text in new[] { Answer(Guid.NewGuid().ToString(), Item("n-3")), Answer(binding.userId, Item("n-3"), Item("n-3")), Answer(binding.userId, Item("n-3", "Bad Kind")), "{\"items\":[]}" })
            Assert.Throws<IOException>(() => NoticePoll.Validate(text, Local(), binding));
    }

    [Fact]
    public void BindingAndCompanyBelongTogether() {
        // A binding whose serverId matches the company validates. A different serverId, or a
        // five-character token, is refused.
        Binding().Validate(Local());
        var other = Binding(); other.serverId = Guid.NewGuid().ToString();
        var badToken = Binding(); badToken.token = "short";
        Assert.Throws<IOException>(() => other.Validate(Local()));
        Assert.Throws<IOException>(() => badToken.Validate(Local()));
        // Connection(-1) expired a day ago. Even so, the company whose origin and serverId match
        // that connection still validates.
        var connection = Fixtures.Connection(-1);
        new SavedCompany { origin = connection.origin, serverId = connection.serverId, connection = connection }.Validate();
        // The refused companies are a loopback origin paired with a LAN connection, an origin that
        // differs from the connection's, an origin with a path, and a non-loopback http origin
        // with no connection.
        foreach (var company in new[] { new SavedCompany { origin = "http://127.0.0.1:8080", serverId = Fixtures.ServerId, connection = connection },
                new SavedCompany { origin = "https://192.168.1.21:8443", serverId = Fixtures.ServerId, connection = connection }, Local("http://127.0.0.1:8080/app"), Local("http://192.168.1.20:8080") })
            Assert.Throws<IOException>(() => company.Validate());
    }

    [Fact]
    public void OptionsAcceptOnlyTheLocalOrigin() {
        var options = Options.Parse(new[] { "--origin", "http://127.0.0.1:3000", "--background" });
        // Isolated stays false when its flag is absent.
        Assert.Equal("http://127.0.0.1:3000", options.Origin); Assert.True(options.Background); Assert.False(options.Isolated);
        Assert.Throws<IOException>(() => Options.Parse(new[] { "--origin", "http://192.168.1.20:3000" }));
        // Port 70000 exceeds 65535, so it is refused just like a non-loopback host.
        Assert.Throws<IOException>(() => Options.Parse(new[] { "--origin", "http://127.0.0.1:70000" }));
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port, which is read and then released for
    /// HttpListener to take.
    /// </summary>
    static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }

    [Fact]
    public void LocalHostIsCheckedAndPolledWithItsToken() {
        // The serving lambda captures initialized, so flipping it changes later bootstrap answers.
        string origin = "http://127.0.0.1:" + FreePort(); bool initialized = false;
        using (var listener = new HttpListener()) {
            listener.Prefixes.Add(origin + "/"); listener.Start();
            var serving = Task.Run(() => {
                while (listener.IsListening) {
                    // GetContext throws once the listener is stopped or disposed, which ends the
                    // serving task.
                    HttpListenerContext context; try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    // Bootstrap answers without authorization. Any other path needs the exact
                    // bearer token; otherwise the body is null, which becomes a 401 with "{}".
                    string body = context.Request.Url.AbsolutePath == "/api/bootstrap" ? "{\"serverId\":\"" + Fixtures.ServerId + "\",\"initialized\":" + (initialized ? "true" : "false") + "}"
                        : context.Request.Headers["Authorization"] == "Bearer " + Token ? new string(' ', 100) + "{\"ok\":true}" : null;
                    context.Response.StatusCode = body == null ? 401 : 200; context.Response.ContentType = "application/json";
                    byte[] bytes = Product.Utf8.GetBytes(body ?? "{}"); context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
                }
            });
            Assert.Contains("初始化", Assert.Throws<IOException>(() => ClientHttp.CheckLocalCompany(origin)).Message);
            initialized = true;
            var company = ClientHttp.CheckLocalCompany(origin);
            Assert.Equal(Fixtures.ServerId, company.serverId);
            // EndsWith is used because the body is space-padded.
            Assert.EndsWith("{\"ok\":true}", ClientHttp.Get(company, "/api/desktop/notifications", Token, 1024));
            Assert.Throws<IOException>(() => ClientHttp.Get(company, "/api/desktop/notifications", Token, 64));
            // The 401 surfaces as a WebException whose Response carries the status.
            var refused = Assert.Throws<WebException>(() => ClientHttp.Get(company, "/api/desktop/notifications", Token.Replace('a', 'b'), 1024));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
            listener.Stop();
        }
    }

    [Fact]
    public void DiscoveryKeepsEachValidHostOnce() {
        using (var host = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        using (var session = new PairingSession(CancellationToken.None)) {
            // Broadcast is redirected to the loopback host socket, so the discover datagram
            // reaches this test.
            session.Broadcast = (IPEndPoint)host.Client.LocalEndPoint;
            var answering = Task.Run(() => {
                IPEndPoint client = null;
                // The host echoes the discover message's nonce in every offer.
                var discover = Json.Object(Product.Utf8.GetString(host.Receive(ref client)), 65536);
                Assert.Equal("discover", Json.String(discover, "kind"));
                // Three offers are sent: a duplicate origin and a public-address origin. Only one
                // distinct LAN offer should survive.
                foreach (var origin in new[] { "https://192.168.1.20:8443", "https://192.168.1.20:8443", "https://8.8.8.8:443" }) {
                    byte[] offer = Product.Utf8.GetBytes(Json.Encode(new { protocol = 1, kind = "offer", nonce = Json.String(discover, "nonce"), name = "前台主机", origin, serverId = Fixtures.ServerId }));
                    host.Send(offer, offer.Length, client);
                }
            });
            var offers = session.Discover();
            answering.Wait();
            // ToString joins the name and the origin with two spaces.
            Assert.Equal("前台主机  https://192.168.1.20:8443", offers.Single().ToString());
            // Peer records the sender endpoint of the offer.
            Assert.Equal(session.Broadcast, offers.Single().Peer);
        }
    }

    [Fact]
    public void EachNoticeOpensItsOwnTargetUntilClickedOrCleared() {
        var opened = new List<string>();
        using (var notices = new WindowsNotices(target => opened.Add(target.kind))) {
            // n-1 is shown twice. The second show replaces the first, so n-1 now targets payment.
            foreach (var notice in new[] { "n-1 notifications", "n-2 contract", "n-3 bill", "n-1 payment" })
                notices.Show(notice.Split(' ')[0], "园区租赁 · 待办提醒", "有待处理事项，点击查看。", new NoticeTarget { kind = notice.Split(' ')[1] });
            // n-2 opens contract and n-1 opens payment. The repeated n-1 click finds no icon and
            // opens nothing.
            notices.Clicked("n-2"); notices.Clicked("n-1"); notices.Clicked("n-1");
            // Clear disposes n-3's icon, so clicking it afterwards opens nothing; the result is
            // contract, then payment.
            notices.Clear(); notices.Clicked("n-3");
            Assert.Equal(new[] { "contract", "payment" }, opened);
        }
    }

    [Fact]
    public void JoinBeginsAfreshAfterAFailedPairing() {
        using (var host = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        using (var session = new PairingSession(CancellationToken.None)) {
            var offer = new Offer { Peer = (IPEndPoint)host.Client.LocalEndPoint, Name = "前台主机", Origin = "https://192.168.1.20:8443", ServerId = Fixtures.ServerId };
            var sessions = new List<string>();
            var answering = Task.Run(() => {
                // Answers exactly two begin messages, recording each session id.
                while (sessions.Count < 2) {
                    IPEndPoint client = null;
                    var begin = Json.Object(Product.Utf8.GetString(host.Receive(ref client)), 65536); sessions.Add(Json.String(begin, "session"));
                    // The pair-key reply has an empty publicKey and an extra field. The client is
                    // expected to refuse it with its field-mismatch message.
                    byte[] key = Product.Utf8.GetBytes(Json.Encode(new { protocol = 1, kind = "pair-key", session = sessions.Last(), publicKey = "", unexpected = true }));
                    host.Send(key, key.Length, client);
                }
            });
            for (int attempt = 0; attempt < 2; attempt++) {
                var failure = Record.Exception(() => session.Begin(offer));
                // On Mono the ECDH type fails to load, so the test ends early there.
                if (failure is TypeLoadException && Type.GetType("Mono.Runtime") != null) return; // Mono lacks CNG's ECDiffieHellmanCng.
                Assert.Equal("JSON 字段与约定不符。", Assert.IsType<IOException>(failure).Message);
            }
            answering.Wait();
            // Two distinct session ids show that the second Begin started a new session instead of
            // reusing the failed one.
            Assert.Equal(2, sessions.Distinct().Count());
        }
    }

    [Fact]
    public void ApprovalIsAcceptedOnlyWithItsMacAndForTheChosenCompany() {
        // Seeded Random instances give fixed 32-byte encryption and authentication keys on every
        // run.
        var material = new PairingMaterial { Encryption = new byte[32], Authentication = new byte[32] };
        new Random(7).NextBytes(material.Encryption); new Random(8).NextBytes(material.Authentication);
        var offer = new Offer { Origin = "https://192.168.1.20:8443", ServerId = Fixtures.ServerId };
        // Seals an approval: AES with a fresh IV (CBC with PKCS7 by Aes.Create's defaults), plus a
        // MAC over kind, session, iv and ciphertext joined by newlines.
        Func<Connection, Dictionary<string, object>> seal = connection => {
            using (var aes = Aes.Create()) {
                aes.Key = material.Encryption; aes.GenerateIV();
                byte[] plain = Product.Utf8.GetBytes(Json.Encode(new { start = offer.Origin + "/#welcome", connection }));
                string iv = Convert.ToBase64String(aes.IV), ciphertext = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
                return new Dictionary<string, object> { { "protocol", 1 }, { "kind", "pair-approved" }, { "session", "s" }, { "iv", iv }, { "ciphertext", ciphertext },
                    { "mac", Convert.ToBase64String(PairingSession.Mac(material.Authentication, "pair-approved\ns\n" + iv + "\n" + ciphertext)) } };
            }
        };
        Connection received;
        // Approval returns the sealed start address and passes the decrypted connection out.
        Assert.Equal(offer.Origin + "/#welcome", PairingSession.Approval(seal(Fixtures.Connection()), material, "s", offer, out received));
        Assert.Equal(Fixtures.ServerId, received.serverId);
        // A zeroed MAC must fail verification before anything is decrypted or used.
        var tampered = seal(Fixtures.Connection()); tampered["mac"] = Convert.ToBase64String(new byte[32]);
        Assert.Contains("核验", Assert.Throws<IOException>(() => PairingSession.Approval(tampered, material, "s", offer, out received)).Message);
        var elsewhere = Fixtures.Connection(); elsewhere.serverId = Guid.NewGuid().ToString();
        Assert.Throws<IOException>(() => PairingSession.Approval(seal(elsewhere), material, "s", offer, out received));
        // Unlike the saved-company check above, an approval carrying an expired connection is
        // refused.
        Assert.Throws<IOException>(() => PairingSession.Approval(seal(Fixtures.Connection(-1)), material, "s", offer, out received));
    }
}
}
