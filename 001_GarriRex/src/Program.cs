/*
 * Holds both entry points, HostProgram.Main for the host tool and ClientProgram.Main for the
 * employee tool, plus the interfaces their workflows call through. Each Main parses its arguments,
 * handles one-shot modes that print a single JSON line and return, and otherwise opens a form.
 * Every exception lands in Startup.Failure, and the gui flag decides whether that failure is also
 * shown as a dialog, so each mode sets it to match how it reports. Startup also locates the
 * default connection file and performs read-only validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Principal;

namespace GarriRex
{
    /// <summary>
    /// Each interface lists the operations a workflow may perform, so an implementation other than
    /// the Windows one can be passed in, as InvitationForm allows for invitation effects.
    /// </summary>
    internal interface ICoreLan
    {
        LanStatus Status();
        void Enable(string certificateDirectory, string address, int prefixLength);
        void Disable();
    }

    internal interface IFirewallStore
    {
        FirewallRule Find(string name);
        void Add(FirewallRule rule);
        void Remove(string name);
    }

    internal interface IHostEffects
    {
        LanStatus Status();
        void CheckNetwork(HostState state);
        Connection MakeCertificate(HostState state);
        Connection ReadConnection(HostState state);
        void Configure(HostState state);
        bool AddFirewall(HostState state);
        void RemoveFirewall(HostState state);
        bool AddDiscoveryFirewall(HostState state);
        void RemoveDiscoveryFirewall(HostState state);
        void AddTrust(HostState state, Connection connection, Action save);
        void RemoveTrust(HostState state, Connection connection, Action save);
        void Share(HostState state, Connection connection);
        void Restore(HostState state);
    }

    internal interface IInvitationEffects
    {
        DateTimeOffset UtcNow { get; }
        void PrepareTrust(Connection connection);
        void CheckHost(Connection connection);
        void CreateEntry(Connection connection);
        void OpenJoin(string address);
        /// <summary>
        /// The result distinguishes no record, a completed removal and a partial one.
        /// </summary>
        InvitationRevocation Revoke(Connection connection);
    }

    /// <summary>
    /// A COM interface imported as dual; its members must stay in this order because calls are
    /// bound by vtable slot position, not by name.
    /// </summary>
    [ComImport]
    [Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface INetworkConnection
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetNetwork();
        /// <summary>
        /// VariantBool maps the COM VARIANT_BOOL return, where true is -1, onto a .NET bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool IsConnectedToInternet();
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool IsConnected();
        int GetConnectivity();
        Guid GetConnectionId();
        Guid GetAdapterId();
        int GetDomainType();
    }

    internal interface INetworkGate
    {
        void RequireTrusted(FirewallPlan plan);
    }

    /// <summary>
    /// The same slot-order rule applies here; BStr marshals strings as COM BSTRs in both
    /// directions.
    /// </summary>
    [ComImport]
    [Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    internal interface IOfficeNetwork
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetName();
        void SetName([MarshalAs(UnmanagedType.BStr)] string name);
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDescription();
        void SetDescription([MarshalAs(UnmanagedType.BStr)] string description);
        Guid GetNetworkId();
        int GetDomainType();
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetNetworkConnections();
        /// <summary>
        /// Each of the two times arrives split into low and high 32-bit halves through out
        /// parameters.
        /// </summary>
        void GetTimeCreatedAndConnected(out uint createdLow, out uint createdHigh, out uint connectedLow, out uint connectedHigh);
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool IsConnectedToInternet();
        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool IsConnected();
        int GetConnectivity();
        int GetCategory();
        void SetCategory(int category);
    }

    /// <summary>
    /// Zero is NoRecord, so a default value reads as nothing recorded.
    /// </summary>
    internal enum InvitationRevocation
    {
        NoRecord = 0,
        Completed = 1,
        Partial = 2,
    }

    internal static class Startup
    {
        /// <summary>
        /// Must run before any window is created, since WinForms rejects
        /// SetCompatibleTextRenderingDefault after the first window exists; each form-building path
        /// here calls it just before building its form.
        /// </summary>
        internal static void Gui()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        /// <summary>
        /// Returns exit code 1 and writes one failed JSON line to stderr in every case, so console
        /// callers can read the error even when a dialog is also shown.
        /// </summary>
        internal static int Failure(Exception error, bool gui)
        {
            if (gui) MessageBox.Show(error.Message, "园区租赁 · 操作未完成", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Console.Error.WriteLine(Json.Encode(new { state = "failed", error = error.Message, saved = false }));
            return 1;
        }

        /// <summary>
        /// Without --connection the file is connection.garrirex beside the executable, so an EXE in
        /// a Tools folder reads Tools\connection.garrirex; a supplied value goes through
        /// Paths.Absolute instead.
        /// </summary>
        internal static string ConnectionFile(Dictionary<string, string> args)
        {
            string supplied;
            return !args.TryGetValue("--connection", out supplied)
                ? Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "connection.garrirex")
                : Paths.Absolute(supplied, false);
        }

        /// <summary>
        /// Reads with false as the second argument, unlike the client's form path, which passes
        /// true; read errors propagate to the caller's catch, and success prints a validated line
        /// and returns 0.
        /// </summary>
        internal static int Validate(string file)
        {
            Connection connection = Connection.Read(file, false);
            Console.WriteLine(Json.Encode(new { state = "validated", connection, written = false, executed = false, saved = false }));
            return 0;
        }
    }

    internal static class HostProgram
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Arguments.Streams();
            // GUI mode is assumed only with no arguments, so an argument-parsing error from a
            // console run is reported on stderr alone.
            bool gui = args.Length == 0;
            try
            {
                // The command modes below are detected with ContainsKey only, and each one returns
                // before the default form path.
                Dictionary<string, string> values = Arguments.Parse(args,
                    "--make-certificate", "--validate-connection", "--plan-firewall",
                    "--firewall-apply", "--firewall-remove", "--office-network-apply",
                    "--advanced", "--first-setup", "--help");
                if (values.ContainsKey("--make-certificate"))
                {
                    // gui is cleared before Only runs, so a rejected argument combination is not
                    // shown as a dialog.
                    gui = false;
                    Arguments.Only(values, "--make-certificate", "--to", "--address", "--port", "--server-id");
                    string to = Arguments.Need(values, "--to");
                    // The generated material is written to the --to directory, and the connection
                    // file is reported as connection.garrirex inside it.
                    var connection = Certificates.Make(to, Arguments.Need(values, "--address"), Arguments.Number(values, "--port"), Arguments.Need(values, "--server-id"));
                    Console.WriteLine(Json.Encode(new
                    {
                        state = "certificate-material-created", directory = to,
                        connectionFile = Path.Combine(to, "connection.garrirex"),
                        connection, written = false, executed = false, saved = true
                    }));
                    return 0;
                }
                if (values.ContainsKey("--validate-connection"))
                {
                    gui = false;
                    Arguments.Only(values, "--validate-connection", "--connection");
                    return Startup.Validate(Startup.ConnectionFile(values));
                }
                // Modes are tried in this array order and the first one present wins; planning
                // stays console-only, while the three applying modes set gui so their failures
                // also show a dialog.
                foreach (string mode in new[] { "--plan-firewall", "--firewall-apply", "--firewall-remove", "--office-network-apply" })
                {
                    if (values.ContainsKey(mode))
                    {
                        gui = mode != "--plan-firewall";
                        // The plan is parsed before branching, so a plan-only run goes through the
                        // same parsing as an applying run and only prints its expected result.
                        FirewallPlan plan = FirewallElevation.Parse(values, mode);
                        if (mode == "--plan-firewall")
                        {
                            Console.WriteLine(Json.Encode(new { state = "plan-only", expected = plan.Expected(), written = false, saved = false }));
                            return 0;
                        }
                        // Removal and office-network application are selected by the two flags;
                        // --firewall-apply passes both as false.
                        return FirewallElevation.Run(plan, mode == "--firewall-remove", mode == "--office-network-apply");
                    }
                }
                if (values.ContainsKey("--help"))
                {
                    Arguments.Only(values, "--help");
                    Console.WriteLine("局域网配置.exe --program <绝对程序目录> [--config <绝对配置文件>]\r\n隔离材料：--make-certificate --to <不存在的新目录> --address <RFC1918 IPv4> --port <1..65535> --server-id <UUID>\r\n只读校验：--validate-connection --connection <绝对接入文件>");
                    return 0;
                }

                // Both --program and --config are optional; TryGetValue leaves null when a key is
                // absent, and that null is passed on to Discover and NodeCore.
                Arguments.Only(values, "--program", "--config", "--advanced", "--first-setup");
                string program, config;
                values.TryGetValue("--program", out program);
                values.TryGetValue("--config", out config);
                gui = true;
                Startup.Gui();
                NodeCore core = new NodeCore(NodeCore.Discover(program), config);
                // The first flag is true unless --advanced is given, the second only with
                // --first-setup; the form is disposed after its message loop ends, and its
                // ExitCode becomes the process exit code.
                using (HostForm form = new HostForm(core, !values.ContainsKey("--advanced"), values.ContainsKey("--first-setup")))
                {
                    Application.Run(form);
                    return form.ExitCode;
                }
            }
            catch (Exception error)
            {
                return Startup.Failure(error, gui);
            }
        }
    }

    internal static class ClientProgram
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Arguments.Streams();
            bool gui = args.Length == 0;
            try
            {
                Dictionary<string, string> values = Arguments.Parse(args,
                    "--validate-connection", "--validate-invitation", "--help");
                // Unlike the host, help is checked before any command mode.
                if (values.ContainsKey("--help"))
                {
                    Arguments.Only(values, "--help");
                    Console.WriteLine("个人邀请文件：直接运行负责人单独发来的 EXE，无需填写网络参数。\r\n维护模式：员工电脑接入.exe [--connection <绝对接入文件>]\r\n加载不会添加信任或创建入口。\r\n只读连接校验：--validate-connection --connection <绝对接入文件>\r\n只读邀请校验：--validate-invitation --invitation-file <绝对个人邀请EXE>");
                    return 0;
                }
                if (values.ContainsKey("--validate-connection"))
                {
                    gui = false;
                    Arguments.Only(values, "--validate-connection", "--connection");
                    return Startup.Validate(Startup.ConnectionFile(values));
                }
                if (values.ContainsKey("--validate-invitation"))
                {
                    gui = false;
                    Arguments.Only(values, "--validate-invitation", "--invitation-file");
                    var read = InvitationPacket.TryRead(Arguments.Need(values, "--invitation-file"));
                    // A null result means the file carries no personal invitation, which is
                    // reported as an IOException through Failure.
                    if (read == null)
                        throw new IOException("这只是通用接入组件，没有个人邀请。请向负责人领取专属邀请。");
                    Console.WriteLine(Json.Encode(read.SafeReport()));
                    return 0;
                }
                Arguments.Only(values, "--connection");
                // An explicit --connection skips the embedded-invitation check entirely; without
                // it the running EXE is read, and only when that carries no invitation does
                // control fall through to the connection file beside it.
                var packet = !values.ContainsKey("--connection")
                    ? InvitationPacket.TryRead(Application.ExecutablePath)
                    : null;
                if (packet != null)
                {
                    gui = true;
                    Startup.Gui();
                    // Returns 0 once the invitation window closes, whatever the workflow did.
                    Application.Run(new InvitationForm(packet));
                    return 0;
                }
                // The connection is read with true as the second argument before the form is
                // built, so a read error ends in Failure with no form shown.
                Connection connection = Connection.Read(Startup.ConnectionFile(values), true);
                gui = true;
                Startup.Gui();
                Application.Run(new ClientForm(connection));
                return 0;
            }
            catch (Exception error)
            {
                return Startup.Failure(error, gui);
            }
        }
    }
}
