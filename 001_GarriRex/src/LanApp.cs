/*
 * Drives LAN setup for a host installation and builds the bundle handed to employee PCs. NodeCore
 * finds the program directory and runs its bundled runtime\node.exe on deployment\lan.cjs with a
 * verb, then parses the JSON the script prints. Status turns that reply into a checked LanStatus;
 * Enable and Disable accept only a "configured" reply. Pe checks executable headers for both
 * node.exe and the client program. ClientPackage checks the client executable against its
 * build.json hash before writing it, the connection file and a readme into a new directory.
 */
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
    /// <summary>
    /// Require reads the DOS and PE headers and throws unless the stream holds an x64 PE32+ image
    /// between 512 bytes and 128 MiB whose subsystem is Windows GUI (2) when gui is true or console
    /// (3) otherwise; it leaves Position at 0 so callers can read the stream again.
    /// </summary>
    internal static class Pe {
        internal static void Require(Stream stream, bool gui) {
            if (stream.Length < 512 || stream.Length > 134217728) throw new IOException("可执行文件大小不合理。");
            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);
            if (reader.ReadUInt16() != 0x5A4D) throw new IOException("不是 Windows 可执行文件。");
            stream.Position = 0x3C;
            uint offset = reader.ReadUInt32();
            // The offset must point past the 64-byte DOS header, and offset + 96 covers every
            // field read below, the last ending at offset + 94; the long addition cannot wrap the
            // uint.
            if (offset < 0x40 || offset + 96L > stream.Length) throw new IOException("PE 头部越界。");
            stream.Position = offset;
            if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664) throw new IOException("必须使用 Windows x64 可执行文件。");
            // The optional header starts 24 bytes after the PE offset: the 4-byte signature plus
            // the 20-byte COFF header.
            stream.Position = offset + 24;
            if (reader.ReadUInt16() != 0x20B) throw new IOException("必须使用 PE32+ x64 可执行文件。");
            // In a PE32+ optional header the Subsystem field sits at byte 68.
            stream.Position = offset + 24 + 68;
            if (reader.ReadUInt16() != (gui ? 2 : 3)) throw new IOException("Windows 程序子系统类型不正确。");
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
            // The subnet sent by the host must equal the one recomputed here from address and
            // prefix length, so a mismatched pair is rejected.
            if (string.IsNullOrEmpty(name) || name.Length > 512 || name.Any(char.IsControl) || subnet != Network.Subnet(address, prefixLength))
                throw new IOException("主机返回的网卡或子网信息无效。");
        }
    }

    /// <summary>
    /// Property names are lower-case to match the keys of the JSON status reply decoded into this
    /// type.
    /// </summary>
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
            // The program directory in the reply is normalised and compared case-insensitively
            // with the one this tool targets, so a reply about another installation is refused.
            if (format != "industrial-garrirex-status" || formatVersion != 1 ||
                !string.Equals(Paths.Absolute(programDirectory, false), program, StringComparison.OrdinalIgnoreCase))
                throw new IOException("主机状态协议或程序目录不匹配。");
            // The return values are discarded; these calls serve only as path checks.
            Paths.Absolute(configFile, false); Paths.Absolute(dataDir, false); Paths.Absolute(backupDir, false);
            if (updateDir != null) Paths.Absolute(updateDir, false);
            // With no explicit config the reply's config is accepted as is.
            if (explicitConfig != null && !string.Equals(configFile, explicitConfig, StringComparison.OrdinalIgnoreCase))
                throw new IOException("返回的配置不是明确指定的原配置；不能操作另一套安装。");
            // serverId is checked only once the installation reports itself initialized.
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
        /// <summary>
        /// A null config means no --config argument is passed, leaving the choice to the script.
        /// </summary>
        internal NodeCore(string program, string config) { Program = Paths.Absolute(program, false); Config = config == null ? null : Paths.Absolute(config, false); }

        /// <summary>
        /// An explicit path wins; otherwise the executable's directory and then its parent are
        /// tried, and the first that contains host.cjs is returned.
        /// </summary>
        internal static string Discover(string explicitProgram) {
            if (explicitProgram != null) return Paths.Absolute(explicitProgram, false);
            string executable = Path.GetDirectoryName(Application.ExecutablePath);
            foreach (string candidate in new[] { executable, Path.GetDirectoryName(executable) })
                if (candidate != null && NativeFiles.Exists(Path.Combine(candidate, "host.cjs"))) {
                    // The file is opened and released at once, so only the checks made when it is
                    // opened apply.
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
                // node.exe must be an x64 console program (gui false).
                Pe.Require(nodeFile.Stream, false);
                List<string> args = new List<string> { "--disable-warning=ExperimentalWarning", script, verb };
                args.AddRange(extra);
                if (Config != null) { args.Add("--config"); args.Add(Config); }
                // Each argument is quoted separately before joining, so paths with spaces stay
                // single arguments.
                ProcessStartInfo info = new ProcessStartInfo(node, string.Join(" ", args.Select(Arguments.Quote)))
                { WorkingDirectory = Program, UseShellExecute = false, CreateNoWindow = true,
                  RedirectStandardOutput = true, RedirectStandardError = true,
                  StandardOutputEncoding = Product.Utf8, StandardErrorEncoding = Product.Utf8 };
                // Dropping these variables stops the caller's Node or Electron settings from
                // changing how the child runtime loads the script.
                info.EnvironmentVariables.Remove("NODE_OPTIONS"); info.EnvironmentVariables.Remove("NODE_PATH");
                info.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
                using (Process process = new Process { StartInfo = info }) {
                    if (!process.Start()) throw new IOException("无法启动随附 Node 维护模块。");
                    StringBuilder output = new StringBuilder(), errors = new StringBuilder();
                    Exception outputFailure = null, errorFailure = null;
                    // Both pipes are drained on their own threads so the child cannot block on a
                    // full pipe while this thread waits for it to exit.
                    Thread outputThread = new Thread(() => { try { Drain(process.StandardOutput, output); } catch (Exception error) { outputFailure = error; } });
                    Thread errorThread = new Thread(() => { try { Drain(process.StandardError, errors); } catch (Exception error) { errorFailure = error; } });
                    outputThread.IsBackground = true; errorThread.IsBackground = true;
                    outputThread.Start(); errorThread.Start();
                    // After the 60-second limit only this child is killed; the readers are joined
                    // so they are finished before the exception is thrown.
                    if (!process.WaitForExit(60000)) {
                        process.Kill(); process.WaitForExit();
                        outputThread.Join(); errorThread.Join();
                        throw new IOException("主机维护调用超时（仅结束本次启动的维护子进程）。操作可能部分保存；请刷新状态或明确停用，不能假定已回退。");
                    }
                    outputThread.Join(); errorThread.Join();
                    // A reader failure, including Drain's 64 KiB overflow, makes the whole call
                    // fail even when the exit code is 0.
                    if (outputFailure != null || errorFailure != null)
                        throw new IOException("读取维护输出失败：" + (outputFailure ?? errorFailure).Message);
                    if (process.ExitCode != 0) {
                        string message = errors.ToString().Trim();
                        // A JSON error object on stderr has its "message" string shown; any other
                        // stderr text is shown trimmed as it is.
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

        /// <summary>
        /// Reading continues after the 65536-character cap so the child is never blocked, but later
        /// data is dropped and an exception follows; e.g. with 65000 characters held, a
        /// 2048-character read gives 67048, sets the flag, and nothing more is appended.
        /// </summary>
        private static void Drain(StreamReader source, StringBuilder destination) {
            char[] buffer = new char[2048];
            int count;
            bool exceeded = false;
            while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
                if (destination.Length + count > 65536) exceeded = true;
                else if (!exceeded) destination.Append(buffer, 0, count);
            }
            if (exceeded) throw new IOException("维护模块输出超过 64 KiB，未按成功处理。");
        }

        public LanStatus Status() {
            Dictionary<string, object> raw = Invoke("status");
            // These typed reads make a wrong field type fail before the reply is re-encoded and
            // decoded into LanStatus.
            Json.Integer(raw, "formatVersion"); Json.Integer(raw, "port"); Json.Boolean(raw, "initialized"); Json.Boolean(raw, "lanEnabled");
            LanStatus status = Json.Decode<LanStatus>(Json.Encode(raw, 131072), 65536);
            status.Validate(Program, Config); return status;
        }

        /// <summary>
        /// Any reply other than status "configured" with needsHostRestart true is treated as a
        /// failure.
        /// </summary>
        private void Configured(Dictionary<string, object> result) {
            if (Json.String(result, "status") != "configured" || !Json.Boolean(result, "needsHostRestart"))
                throw new IOException("维护模块没有确认配置完成，不能继续假定已启用。");
        }

        public void Enable(string directory, string address, int prefix) {
            // Directory and address/prefix are checked locally before the child process is
            // started.
            Paths.Absolute(directory, false); Network.Subnet(address, prefix);
            // The prefix is formatted with the invariant culture so the script always receives
            // plain ASCII digits.
            Configured(Invoke("enable", "--certificate-dir", directory, "--address", address,
                "--prefix-length", prefix.ToString(CultureInfo.InvariantCulture), "--offline-work", "confirmed"));
        }
        public void Disable() { Configured(Invoke("disable", "--offline-work", "confirmed")); }
    }

    internal static class ClientPackage {
        /// <summary>
        /// Reads build.json (at most 32 KiB), requires format version 1, reads the client
        /// executable (at most 32 MiB), and returns its bytes only when Product.Hash matches the
        /// manifest entry and the image is an x64 GUI program.
        /// </summary>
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
            if (Product.Hash(bytes) != Json.String(digests, "员工电脑接入.exe")) throw new IOException("员工接入程序与构建清单不一致，拒绝发包。");
            using (MemoryStream pe = new MemoryStream(bytes)) Pe.Require(pe, true);
            return bytes;
        }
        internal static void Create(string path, string program, Connection connection) {
            // The connection and client build are checked before PrivateDirectory is constructed,
            // so a bad build fails before anything is written.
            connection.Validate(false); byte[] client = Executable(program);
            using (PrivateDirectory bundle = new PrivateDirectory(path)) {
                bundle.Write("员工电脑接入.exe", client);
                bundle.Text("connection.garrirex", Json.Encode(connection, 131072) + "\n");
                // The readme repeats origin, account set, CA fingerprint and expiry from the
                // connection, with CRLF line endings.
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
