using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GarriRex {
    internal static class CertificatePin {
        internal static bool Accept(Connection connection, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) {
            // Any platform TLS error, or a chain with no separate root above the leaf, fails
            // closed before the pin checks run.
            if (errors != SslPolicyErrors.None || certificate == null || chain == null || chain.ChainElements.Count < 2)
                return false;
            if (chain.ChainStatus.Any(status => status.Status != X509ChainStatusFlags.NoError)) return false;
            // The last chain element must be byte-for-byte the CA shipped in the connection file;
            // a chain that merely ends in some other trusted root is rejected.
            if (!Product.Equal(chain.ChainElements[chain.ChainElements.Count - 1].Certificate.RawData, connection.CaBytes))
                return false;
            try {
                connection.RequireCurrent();
                using (X509Certificate2 leaf = new X509Certificate2(certificate))
                using (X509Certificate2 anchor = new X509Certificate2(connection.CaBytes))
                using (RSA key = anchor.GetRSAPublicKey()) {
                    int address;
                    // The leaf must carry exactly one subjectAltName, and its DER must equal a
                    // GeneralNames sequence holding only the host's private IPv4 address as an
                    // iPAddress entry (context tag 7), so a certificate naming any other host or
                    // address is refused.
                    byte[] expected = Der.Tag(0x30, Der.Tag(0x87, Network.PrivateV4(Network.AddressOf(connection.origin, out address))));
                    X509Extension[] sans = leaf.Extensions.Cast<X509Extension>().Where(extension => extension.Oid.Value == "2.5.29.17").ToArray();
                    return key != null && sans.Length == 1 && Product.Equal(expected, sans[0].RawData)
                        && leaf.NotAfter.ToUniversalTime() == Connection.Time(connection.expiresAt).UtcDateTime
                        && Der.VerifyCertificate(leaf.RawData, key);
                }
            } catch (CryptographicException) { return false; }
            catch (IOException) { return false; }
        }
    }

    internal sealed class PinnedBootstrapProbe : IBootstrapProbe {
        internal static void ValidateResponse(Connection connection, int status, string contentType, string body) {
            // Only a direct 200 with a JSON media type is accepted; parameters after ';', such as
            // charset, are ignored.
            if (status != 200 || contentType == null || !contentType.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase))
                throw new IOException("主机没有返回正常的 JSON 接入状态；不接受重定向、网页登录跳转或其他服务。");
            Dictionary<string, object> payload = Json.Object(body, 65536);
            if (Json.String(payload, "serverId") != connection.serverId)
                throw new IOException("接入包与主机账套不符，请联系负责人重新获取接入文件。");
            if (!Json.Boolean(payload, "initialized"))
                throw new IOException("此主机尚未完成本机管理员初始化；员工端不能创建或重置账号。");
        }

        internal static HttpWebRequest Request(Connection connection) {
            connection.Validate(false);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(connection.origin + "/api/bootstrap");
            request.Method = "GET";
            request.AllowAutoRedirect = false;
            request.CookieContainer = null;
            request.UseDefaultCredentials = false;
            request.Credentials = null;
            request.PreAuthenticate = false;
            request.Proxy = null;
            request.Timeout = 12000;
            request.ReadWriteTimeout = 8000;
            request.KeepAlive = false;
            // A fresh connection group per request keeps this probe from reusing a pooled
            // connection whose certificate was accepted by a different callback.
            request.ConnectionGroupName = "GarriRex-" + Guid.NewGuid().ToString("N");
            request.Accept = "application/json";
            request.UserAgent = "IndustrialRent-LAN/1";
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                CertificatePin.Accept(connection, certificate, chain, errors);
            return request;
        }

        public void Check(Connection connection) {
            HttpWebRequest request = Request(connection);
            // The watchdog aborts after 15 s, covering the whole exchange, including a body that
            // trickles in under the per-read 8 s timeout.
            using (System.Threading.Timer watchdog = new System.Threading.Timer(_ => request.Abort(), null, 15000, Timeout.Infinite)) {
                try {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // A declared length over 32 KiB is refused up front; the loop below
                        // enforces the same limit when no length or a false one is sent.
                        if (response.ContentLength > 32768) throw new IOException("主机接入响应超过 32 KiB，已拒绝。");
                        using (Stream stream = response.GetResponseStream())
                        using (MemoryStream collected = new MemoryStream()) {
                            byte[] buffer = new byte[4096]; int count;
                            while ((count = stream.Read(buffer, 0, buffer.Length)) != 0) {
                                // The check runs before each write, so the buffer never holds more
                                // than 32768 bytes.
                                if (collected.Length + count > 32768) throw new IOException("主机接入响应超过 32 KiB，已中止。");
                                collected.Write(buffer, 0, count);
                            }
                            ValidateResponse(connection, (int)response.StatusCode, response.ContentType, Product.Utf8.GetString(collected.ToArray()));
                        }
                    }
                } catch (WebException error) {
                    if (error.Response != null) error.Response.Dispose();
                    throw new IOException("尚未连接主机（" + error.Status + "）。证书信任与联网是两回事：请先让负责人关闭向导、恢复主机，核对同一局域网、防火墙、固定 IP 和证书有效期。不能忽略 HTTPS 错误。", error);
                }
                finally { request.Abort(); }
            }
        }
    }

    internal sealed class ClientState {
        public string format = "industrial-garrirex-client-state";
        public int formatVersion = 1;
        public string serverId, origin, caSha256, ownerSid;
        public string connectionStatus = "not-checked";
        public TrustReceipt trust;
        public string shortcutPath, shortcutSha256;
        public bool shortcutOwned;
        internal static ClientState New(Connection connection) {
            return new ClientState { serverId = connection.serverId, origin = connection.origin,
                caSha256 = connection.caSha256, ownerSid = Product.Sid,
                trust = new TrustReceipt { ownerSid = Product.Sid, caSha256 = connection.caSha256 } };
        }
        internal void Validate(Connection connection) {
            if (format != "industrial-garrirex-client-state" || formatVersion != 1 || ownerSid != Product.Sid
                || serverId != connection.serverId || caSha256 != connection.caSha256
                || origin != connection.origin || trust == null)
                throw new IOException("员工接入记录的用户、账套、来源或证书身份不符，请联系维护人员核对。");
            trust.Validate(connection, Product.Sid);
            if (shortcutPath != null) Paths.Absolute(shortcutPath, false);
            if (shortcutSha256 != null) Product.Sha256(shortcutSha256);
            if (shortcutOwned && (shortcutPath == null || shortcutSha256 == null))
                throw new IOException("快捷方式归属记录不完整。");
        }
    }

    internal static class ClientRecords {
        internal static string DirectoryFor(Connection connection) {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            Paths.Absolute(root, false);
            // The folder name includes the server id and the first 12 hex characters of the CA
            // hash, so different hosts or reissued CAs keep separate records.
            return Path.Combine(root, "IndustrialGarriRex-" + connection.serverId + "-" + connection.caSha256.Substring(0, 12));
        }

        internal static ClientState Load(RecordFile file, Connection connection) {
            string existing = file.Read();
            // A missing record starts a fresh state for this user and connection; a loaded one
            // must pass the same validation, so a record copied from another user or host is
            // rejected.
            ClientState state = existing == null ? ClientState.New(connection) : Json.Decode<ClientState>(existing, 65536);
            state.Validate(connection); return state;
        }
    }

    internal static class ClientEntry {
        internal static string Name(Connection connection) { return "园区租赁-" + connection.serverId + ".url"; }

        internal static byte[] Bytes(Connection connection, string sid) {
            return Product.Utf8.GetBytes("[InternetShortcut]\r\nURL=" + connection.origin + "/\r\n" +
                "; industrial-garrirex:" + connection.serverId + ":" + sid + ":" + connection.caSha256 + "\r\n");
        }

        internal static string Create(Connection connection, ClientState state, string desktop, bool verifiedThisSession, Action save) {
            // Entries are only created after this window has verified HTTPS and the server
            // identity in the current session.
            if (!verifiedThisSession) throw new IOException("必须在本次窗口成功验证 HTTPS 和账套身份后才能创建或打开入口。");
            connection.Validate(false); state.Validate(connection); Paths.Absolute(desktop, false);
            string path = Path.Combine(desktop, Name(connection)); Paths.Absolute(path, false);
            byte[] bytes = Bytes(connection, Product.Sid);
            using (new DirectoryPins(desktop)) {
                if (NativeFiles.Exists(path)) {
                    // An existing entry is reused only when the record says it is owned, at this
                    // path, with this hash, and the file bytes match exactly; anything else is
                    // left untouched rather than overwritten.
                    if (!state.shortcutOwned || state.shortcutPath != path || state.shortcutSha256 != Product.Hash(bytes) ||
                        !Product.Equal(Paths.Read(path, 4096, false), bytes))
                        throw new IOException("桌面已有同名入口，但不能证明是本接入包创建的精确内容。未覆盖；可用“仅打开浏览器”。");
                    return path;
                }
                // The intended path and hash are saved with ownership false before the file is
                // written, so a crash between the write and the second save never leaves a record
                // claiming a file that was not proven written.
                state.shortcutPath = path; state.shortcutSha256 = Product.Hash(bytes); state.shortcutOwned = false;
                save();
                Paths.WriteNew(path, bytes);
                state.shortcutOwned = true;
                try { save(); }
                catch (Exception error) { state.shortcutOwned = false; throw new IOException("入口已创建，但归属记录未保存，请联系维护人员核对：" + error.Message, error); }
                return path;
            }
        }

        internal static string Remove(Connection connection, ClientState state, string desktop, Action save) {
            state.Validate(connection); Paths.Absolute(desktop, false);
            string path = Path.Combine(desktop, Name(connection));
            // Without a recorded ownership nothing is deleted, so a same-named shortcut made by
            // someone else survives.
            if (!state.shortcutOwned) return "没有可证明归属的桌面入口，未删除其他快捷方式。";
            byte[] bytes = Bytes(connection, Product.Sid);
            if (state.shortcutPath != path || state.shortcutSha256 != Product.Hash(bytes))
                throw new IOException("入口归属路径或目标与预期不符，未删除。");
            using (new DirectoryPins(desktop)) {
                // DeleteExact is given the expected bytes, so a file whose content changed since
                // creation is not removed by this path.
                if (NativeFiles.Exists(path)) Paths.DeleteExact(path, bytes);
            }
            // Ownership is cleared even when the file was already gone, so a user-deleted entry
            // does not block later creation.
            state.shortcutOwned = false; save();
            return "已移除本接入包创建的精确桌面入口。";
        }

        internal static void Open(Connection connection, bool verifiedThisSession) {
            if (!verifiedThisSession) throw new IOException("请先成功验证主机连接。");
            connection.Validate(false);
            Process.Start(new ProcessStartInfo(connection.origin + "/") { UseShellExecute = true });
        }
    }

    internal static class Pe {
        internal static void Require(Stream stream, bool gui) {
            // Size must be between 512 bytes and 128 MiB (134217728).
            if (stream.Length < 512 || stream.Length > 134217728) throw new IOException("可执行文件大小不合理。");
            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);
            if (reader.ReadUInt16() != 0x5A4D) throw new IOException("不是 Windows 可执行文件。");
            stream.Position = 0x3C;
            uint offset = reader.ReadUInt32();
            // The PE header offset must leave room for the signature, file header and the
            // optional-header fields read below: 4 + 20 + 72 bytes fits within 96.
            if (offset < 0x40 || offset + 96L > stream.Length) throw new IOException("PE 头部越界。");
            stream.Position = offset;
            if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664) throw new IOException("必须使用 Windows x64 可执行文件。");
            stream.Position = offset + 24;
            if (reader.ReadUInt16() != 0x20B) throw new IOException("必须使用 PE32+ x64 可执行文件。");
            // The Subsystem field sits 68 bytes into the PE32+ optional header; 2 is Windows GUI,
            // 3 is console, so the node runtime must be console and the client must be GUI.
            stream.Position = offset + 24 + 68;
            if (reader.ReadUInt16() != (gui ? 2 : 3)) throw new IOException("Windows 程序子系统类型不正确。");
            // The stream is rewound so callers can keep reading from the start.
            stream.Position = 0;
        }
    }

    internal sealed class InterfaceChoice {
        public string name { get; set; }
        public string address { get; set; }
        public string subnet { get; set; }
        public int prefixLength { get; set; }
        public override string ToString() { return name + "  " + address + "/" + prefixLength + "（仅允许 " + subnet + "）"; }
        internal void Validate() {
            // The subnet text must equal the one recomputed from address and prefix, so a
            // displayed subnet cannot disagree with what will be enabled.
            if (string.IsNullOrEmpty(name) || name.Length > 512 || name.Any(char.IsControl) || subnet != Network.Subnet(address, prefixLength))
                throw new IOException("主机返回的网卡或子网信息无效。");
        }
    }

    internal sealed class LanStatus {
        public string format { get; set; }
        public int formatVersion { get; set; }
        public string configFile { get; set; }
        public string programDirectory { get; set; }
        public string dataDir { get; set; }
        public string backupDir { get; set; }
        public string updateDir { get; set; }
        public string serverId { get; set; }
        public string sourceOrigin { get; set; }
        public bool initialized { get; set; }
        public bool lanEnabled { get; set; }
        public bool addressChanged { get; set; }
        public bool recoveryAvailable { get; set; }
        public int port { get; set; }
        public string certificateDirectory { get; set; }
        public InterfaceChoice[] interfaces { get; set; }
        internal void Validate(string program, string explicitConfig) {
            if (format != "industrial-garrirex-status" || formatVersion != 1 ||
                !string.Equals(Paths.Absolute(programDirectory, false), program, StringComparison.OrdinalIgnoreCase))
                throw new IOException("主机状态协议或程序目录不匹配。");
            Paths.Absolute(configFile, false); Paths.Absolute(dataDir, false); Paths.Absolute(backupDir, false);
            if (updateDir != null) Paths.Absolute(updateDir, false);
            // When a config was named explicitly, the host must report the same file, so this
            // never acts on a different installation.
            if (explicitConfig != null && !string.Equals(configFile, explicitConfig, StringComparison.OrdinalIgnoreCase))
                throw new IOException("返回的配置不是明确指定的原配置；不能操作另一套安装。");
            // A server id is only required once the host is initialized.
            if (initialized) Product.Uuid(serverId);
            Network.Port(port);
            if (interfaces == null || interfaces.Length > 128) throw new IOException("网卡列表缺失或过大。");
            foreach (InterfaceChoice choice in interfaces) choice.Validate();
            if (certificateDirectory != null) Paths.Absolute(certificateDirectory, false);
            if (string.IsNullOrEmpty(sourceOrigin) || sourceOrigin.Length > 2048 || sourceOrigin.Any(char.IsControl))
                throw new IOException("原来源记录无效。");
        }
    }

    internal sealed class NodeCore : ICoreLan {
        internal readonly string Program, Config;
        internal NodeCore(string program, string config) { Program = Paths.Absolute(program, false); Config = config == null ? null : Paths.Absolute(config, false); }

        internal static string Discover(string explicitProgram) {
            if (explicitProgram != null) return Paths.Absolute(explicitProgram, false);
            string executable = Path.GetDirectoryName(Application.ExecutablePath);
            foreach (string candidate in new[] { executable, Path.GetDirectoryName(executable) })
                if (candidate != null && NativeFiles.Exists(Path.Combine(candidate, "host.cjs"))) {
                    // Opening host.cjs through CheckedFile applies its checks before the folder is
                    // accepted as the program directory.
                    using (new CheckedFile(Path.Combine(candidate, "host.cjs"), false, false)) { }
                    return candidate;
                }
            throw new IOException("找不到正式主机程序，请从主机窗口打开局域网配置，或明确提供 --program。");
        }

        private Dictionary<string, object> Invoke(string verb, params string[] extra) {
            string node = Path.Combine(Program, "runtime", "node.exe");
            string script = Path.Combine(Program, "deployment", "lan.cjs");
            using (new DirectoryPins(Program))
            using (CheckedFile nodeFile = new CheckedFile(node, false, false))
            using (new CheckedFile(script, false, false)) {
                Pe.Require(nodeFile.Stream, false);
                List<string> args = new List<string> { "--disable-warning=ExperimentalWarning", script, verb };
                args.AddRange(extra);
                if (Config != null) { args.Add("--config"); args.Add(Config); }
                ProcessStartInfo info = new ProcessStartInfo(node, string.Join(" ", args.Select(Arguments.Quote)))
                { WorkingDirectory = Program, UseShellExecute = false, CreateNoWindow = true,
                  RedirectStandardOutput = true, RedirectStandardError = true,
                  StandardOutputEncoding = Product.Utf8, StandardErrorEncoding = Product.Utf8 };
                // These variables could inject modules or switch the runtime's mode, so they are
                // removed before launching the bundled node.
                info.EnvironmentVariables.Remove("NODE_OPTIONS"); info.EnvironmentVariables.Remove("NODE_PATH");
                info.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
                using (Process process = new Process { StartInfo = info }) {
                    if (!process.Start()) throw new IOException("无法启动随附 Node 维护模块。");
                    StringBuilder output = new StringBuilder(), errors = new StringBuilder();
                    Exception outputFailure = null, errorFailure = null;
                    // Both pipes are drained on separate threads so a child filling one pipe
                    // cannot deadlock while the other is waited on.
                    Thread outputThread = new Thread(() => { try { Drain(process.StandardOutput, output); } catch (Exception error) { outputFailure = error; } });
                    Thread errorThread = new Thread(() => { try { Drain(process.StandardError, errors); } catch (Exception error) { errorFailure = error; } });
                    outputThread.IsBackground = true; errorThread.IsBackground = true;
                    outputThread.Start(); errorThread.Start();
                    if (!process.WaitForExit(60000)) {
                        // After Kill the second wait and the joins ensure the reader threads
                        // finish before the exception leaves the using block that disposes the
                        // process.
                        process.Kill(); process.WaitForExit();
                        outputThread.Join(); errorThread.Join();
                        throw new IOException("主机维护调用超时（仅结束本次启动的维护子进程）。操作可能部分保存；请刷新状态或明确停用，不能假定已回退。");
                    }
                    outputThread.Join(); errorThread.Join();
                    if (outputFailure != null || errorFailure != null)
                        throw new IOException("读取维护输出失败：" + (outputFailure ?? errorFailure).Message);
                    if (process.ExitCode != 0) {
                        string message = errors.ToString().Trim();
                        // Node may report failure as a JSON object on stderr; only its string
                        // message field replaces the raw text.
                        if (message.StartsWith("{", StringComparison.Ordinal)) {
                            Dictionary<string, object> failure = Json.Object(message, 65536);
                            object value;
                            if (failure.TryGetValue("message", out value) && value is string) message = (string)value;
                        }
                        throw new IOException("主机维护未完成：" + message);
                    }
                    return Json.Object(output.ToString(), 65536);
                }
            }
        }

        private static void Drain(StreamReader source, StringBuilder destination) {
            char[] buffer = new char[2048];
            int count;
            bool exceeded = false;
            while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
                // Reading continues after the limit so the child is not blocked on a full pipe,
                // but once exceeded nothing more is appended and the call fails.
                if (destination.Length + count > 65536) exceeded = true;
                else if (!exceeded) destination.Append(buffer, 0, count);
            }
            if (exceeded) throw new IOException("维护模块输出超过 64 KiB，未按成功处理。");
        }

        public LanStatus Status() {
            Dictionary<string, object> raw = Invoke("status");
            // These typed reads reject wrong-typed fields before the round trip through
            // Encode/Decode, which might otherwise coerce them.
            Json.Integer(raw, "formatVersion"); Json.Integer(raw, "port"); Json.Boolean(raw, "initialized"); Json.Boolean(raw, "lanEnabled");
            LanStatus status = Json.Decode<LanStatus>(Json.Encode(raw, 131072), 65536);
            status.Validate(Program, Config); return status;
        }

        private void Configured(Dictionary<string, object> result) {
            // Success requires both the configured status and an explicit needsHostRestart flag; a
            // missing flag is treated as not done.
            if (Json.String(result, "status") != "configured" || !Json.Boolean(result, "needsHostRestart"))
                throw new IOException("维护模块没有确认配置完成，不能继续假定已启用。");
        }

        public void Enable(string directory, string address, int prefix) {
            Paths.Absolute(directory, false); Network.Subnet(address, prefix);
            Configured(Invoke("enable", "--certificate-dir", directory, "--address", address,
                "--prefix-length", prefix.ToString(CultureInfo.InvariantCulture), "--offline-work", "confirmed"));
        }
        public void Disable() { Configured(Invoke("disable", "--offline-work", "confirmed")); }
    }

    internal static class ClientPackage {
        internal static byte[] Executable(string program) {
            string directory = Path.Combine(Paths.Absolute(program, false), "lan-windows");
            string executable = Path.Combine(directory, "员工电脑接入.exe");
            Dictionary<string, object> manifest = Json.Object(Product.Utf8.GetString(Paths.Read(Path.Combine(directory, "build.json"), 32768, false)), 65536);
            if (Json.String(manifest, "format") != "industrial-garrirex-windows" || Json.Integer(manifest, "formatVersion") != 1)
                throw new IOException("员工接入程序的构建清单无效。");
            object hashes;
            Dictionary<string, object> digests = manifest.TryGetValue("executableSha256", out hashes) ? hashes as Dictionary<string, object> : null;
            if (digests == null) throw new IOException("员工接入程序缺少 SHA-256 清单。");
            byte[] bytes = Paths.Read(executable, 32 * 1024 * 1024, false);
            // The executable must match its build manifest hash and be a GUI x64 PE before it is
            // copied into a package.
            if (Product.Hash(bytes) != Json.String(digests, "员工电脑接入.exe")) throw new IOException("员工接入程序与构建清单不一致，拒绝发包。");
            using (MemoryStream pe = new MemoryStream(bytes)) Pe.Require(pe, true);
            return bytes;
        }
        internal static void Create(string path, string program, Connection connection) {
            connection.Validate(false); byte[] client = Executable(program);
            // The bundle holds the client, the connection file and the readme; the host's private
            // key and certificate directory are never written here.
            using (PrivateDirectory bundle = new PrivateDirectory(path)) {
                bundle.Write("员工电脑接入.exe", client);
                bundle.Text("connection.garrirex", Json.Encode(connection, 131072) + "\n");
                bundle.Text("接入必读.txt", "园区租赁 · 同一办公室局域网接入\r\n\r\n请完整复制本文件夹到员工 Windows 电脑，再双击“员工电脑接入.exe”。\r\n" +
                    "来源：" + connection.origin + "\r\n账套：" + connection.serverId + "\r\nCA SHA-256：" + connection.Fingerprint() + "\r\n" +
                    "请通过当面/电话等独立方式与负责人核对完整指纹后，再同意添加当前 Windows 用户根证书。\r\n" +
                    "负责人须先关闭主机向导并恢复主机。连接成功后，创建入口并使用已有业务账号登录。\r\n" +
                    "证书到期：" + connection.expiresAt + "。请提前同步或导出草稿，并联系负责人重新配置、发包。\r\n" +
                    "建议在路由器为主机保留固定 IP。地址变化时，先同步或导出草稿，再停用并重新配置。\r\n" +
                    "撤销请再次打开本工具，选择撤销本工具新增的证书和入口。\r\n" +
                    "不要发送 server-key.pem、整个证书目录、业务文件或口令。\r\n");
            }
        }
    }
}
