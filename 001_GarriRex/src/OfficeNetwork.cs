/*
 * Requests, runs and checks the elevated Windows helper that adds or removes firewall rules, and
 * finds the one office connection whose network category it may switch. Parse turns helper
 * arguments into a validated FirewallPlan. Request relaunches the current executable through a
 * "runas" prompt with those arguments and reads its exit code. Run, inside that elevated process,
 * checks administrator rights, its own path and the held program files before it acts. Detect
 * pairs hardware, non-virtual Ethernet or Wi-Fi adapters with LanStatus interfaces and lets Choose
 * pick one by route. Visit finds the single network holding a connected connection on the plan's
 * adapter, and Read, RequireSame and SetConfirmedPrivate build on it.
 */
namespace GarriRex {
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
internal static class FirewallElevation {
/// <summary>解析 Windows 助手专用的参数。</summary>
internal static FirewallPlan Parse(Dictionary<string,string> arguments, string mode) {
    // The accepted keys include the four optional office keys and the optional --purpose.
    Arguments.Only(arguments, mode, "--program", "--server-id", "--run-id", "--owner-sid", "--address", "--prefix-length", "--port", "--profiles", "--office-adapter", "--office-connection", "--office-network", "--office-category", "--purpose");
    var profiles = Arguments.Need(arguments, "--profiles");
    // Only these two profile strings pass, so any other value is refused before a plan exists;
    // "private-domain" is what sets includeDomain.
    if(profiles != "private" && profiles != "private-domain") throw new System.IO.IOException("只允许专用或明确选择的专用加域网络，永不接受 Public。");
    // --purpose may be absent or exactly "discovery"; its presence alone then sets discovery on
    // the plan.
    if(arguments.ContainsKey("--purpose") && arguments["--purpose"] != "discovery") throw new System.IO.IOException("防火墙用途无效。");
    var plan = new FirewallPlan {programDirectory = Arguments.Need(arguments, "--program"), serverId = Arguments.Need(arguments, "--server-id"),
        runId = Arguments.Need(arguments, "--run-id"), ownerSid = Arguments.Need(arguments, "--owner-sid"), address = Arguments.Need(arguments, "--address"),
        prefixLength = Arguments.Number(arguments, "--prefix-length"), port = Arguments.Number(arguments, "--port"), includeDomain = profiles == "private-domain",
        discovery = arguments.ContainsKey("--purpose")};
    // Any one office key causes all four to be read together, so the office identity is never
    // built from part of the set.
    if(new[]{"--office-adapter", "--office-connection", "--office-network", "--office-category"}.Any(arguments.ContainsKey))
        plan.officeNetwork = new OfficeIdentity {adapterId = Arguments.Need(arguments, "--office-adapter"),
            connectionId = Arguments.Need(arguments, "--office-connection"), networkId = Arguments.Need(arguments, "--office-network"),
            category = Arguments.Number(arguments, "--office-category")};
    // Validation runs only after the optional office identity is attached to the plan.
    plan.Validate();
    return plan;
}
/// <summary>以管理员身份执行 Windows 防火墙和必要的 Public/Private 网络识别。</summary>
internal static int Run(FirewallPlan plan, bool remove, bool officeOnly = false) {
    // Run validates the plan itself instead of relying on Parse having done it.
    plan.Validate();
    if(!new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
        throw new System.IO.IOException("请从局域网向导发起防火墙授权，并确认 Windows 权限提示。");
    var expected = System.IO.Path.Combine(plan.programDirectory, "lan-windows", "局域网配置.exe");
    // The running helper must be exactly lan-windows\局域网配置.exe under the plan's program directory,
    // compared case-insensitively; any other executable stops here.
    if(!string.Equals(Paths.Absolute(System.Windows.Forms.Application.ExecutablePath, false), expected, StringComparison.OrdinalIgnoreCase))
        throw new System.IO.IOException("防火墙助手必须来自本次明确指定程序的 lan-windows 目录，不能为其他任意程序放行。");
    // The directory pin and the three checked files stay open around the whole change, so they are
    // held until the firewall or network step ends.
    using(new DirectoryPins(plan.programDirectory))
    using(var program = new CheckedFile(plan.Program, false, false))
    using(var host = new CheckedFile(System.IO.Path.Combine(plan.programDirectory, "host.cjs"), false, false))
    using(var lan = new CheckedFile(System.IO.Path.Combine(plan.programDirectory, "deployment", "lan.cjs"), false, false)) {
        // The program file is checked as a PE image before any change is made.
        Pe.Require(program.Stream, false);
        // Office-only mode changes the network category and never opens the firewall store.
        if(officeOnly) {OfficeNetwork.SetConfirmedPrivate(plan); return 0;}
        using(var store = new WindowsFirewallStore()) {
            if(remove) { Firewall.Remove(store, plan, true); return 0; }
            // Exit code 10 carries a false result from Firewall.Add back to Request.
            return Firewall.Add(store, new WindowsNetworkGate(), plan) ? 0 : 10;
        }
    }
}
/// <summary>用标准 UAC 授权助手（不使用持久管理员服务或直接修改防火墙 COM）。</summary>
internal static bool Request(FirewallPlan plan, bool remove, bool officeOnly = false) {
    plan.Validate();
    // The helper is this same executable, so Run's path check passes only when it sits in
    // lan-windows under programDirectory.
    var host = Paths.Absolute(System.Windows.Forms.Application.ExecutablePath, false);
    using(new CheckedFile(host, false, false)) {
    // The mode flag puts office-only ahead of remove; each argument is quoted, then joined with
    // spaces.
    var info = new System.Diagnostics.ProcessStartInfo(host,
        string.Join(" ", plan.Args(officeOnly ? "--office-network-apply" : remove ? "--firewall-remove" : "--firewall-apply").Select(Arguments.Quote))){
        // Shell execution with "runas" raises the elevation prompt; no output is captured, so the
        // result returns only through the exit code.
        UseShellExecute = true, Verb = "runas", WorkingDirectory = System.IO.Path.GetDirectoryName(host)};
    System.Diagnostics.Process process;
    try { process = System.Diagnostics.Process.Start(info); }
    catch(System.ComponentModel.Win32Exception e) {
        // Code 1223 is reported as a cancelled prompt; other launch failures carry the Win32
        // message.
        if(e.NativeErrorCode == 1223) throw new System.IO.IOException("已取消 UAC：未确认防火墙配置；HTTPS 配置和证书可能已保存，可重试或明确停用。", e);
        throw new System.IO.IOException("无法打开防火墙授权程序：" + e.Message, e);
    }
    // Waits with no timeout; exit 10 gives false only for apply, while on remove it throws like
    // any other nonzero code.
    using(process) { process.WaitForExit(); if(process.ExitCode == 10 && !remove) return false; if(process.ExitCode != 0) throw new System.IO.IOException("防火墙授权程序未成功完成（代码 " + process.ExitCode + "）。请看授权窗口的具体错误；未自动回退配置。"); return true; }
    }
}
}
internal sealed class OfficeIdentity {
    public string adapterId, connectionId, networkId;
    public int category;
    internal void Validate(){
        // Each id must parse in "D" form, be non-empty and format back to the same text, so an
        // upper-case or braced GUID fails because ToString("D") yields lower case without braces.
        Guid g; foreach(var id in new[]{adapterId, connectionId, networkId})
            if(!Guid.TryParseExact(id, "D", out g) || g==Guid.Empty || g.ToString("D")!=id) throw new System.IO.IOException("Windows 办公连接标识不是规范 GUID。");
        // Category must be 0, 1 or 2.
        if(category<0 || category>2) throw new System.IO.IOException("办公室连接的安全类别无效。");
    }
    /// <summary>
    /// Tag validates first, then joins the four values with newlines, category last.
    /// </summary>
    internal string Tag { get { Validate(); return adapterId + "\n" + connectionId + "\n" + networkId + "\n" + category; } }
    /// <summary>
    /// Category is left out on purpose so RequireSame can judge it separately.
    /// </summary>
    internal bool Same(OfficeIdentity other){return other!=null && adapterId==other.adapterId && connectionId==other.connectionId && networkId==other.networkId;}
}
internal sealed class OfficeCandidate { internal InterfaceChoice choice; internal uint index; internal string adapterId; }
internal sealed class OfficeSelection { internal InterfaceChoice choice; internal OfficeIdentity identity; internal string name; }
internal static class OfficeNetwork {
    [DllImport("iphlpapi.dll", ExactSpelling=true)] static extern uint GetBestRoute2(IntPtr luid, uint index, IntPtr source, ref Sockaddr destination, uint options, IntPtr row, out Sockaddr bestSource);
    /// <summary>
    /// Only the family at offset 0 and the IPv4 address at offset 4 are read; the struct keeps a
    /// fixed 28-byte size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit,Size=28)] struct Sockaddr{ [FieldOffset(0)] internal ushort family; [FieldOffset(4)] internal uint address; }
    static string PreferredSource(uint index) {
        // BitConverter is used both ways (ToUInt32 here, GetBytes on return), so the address bytes
        // keep the order they were written in.
        var destination = new Sockaddr{family=2, address=BitConverter.ToUInt32(IPAddress.Parse("1.1.1.1").GetAddressBytes(), 0)};
        // A 256-byte buffer receives the route row and is freed in finally.
        var row = Marshal.AllocHGlobal(256);
        try {
            Sockaddr result; uint code = GetBestRoute2(IntPtr.Zero, index, IntPtr.Zero, ref destination, 0, row, out result);
            // These two codes mean no usable route and give null instead of an error.
            if(code == 1168 || code == 1231) return null;
            if(code != 0) throw new System.IO.IOException("Windows 无法确认当前办公连接，请连接办公室网络后重试。");
            // A non-IPv4 source also gives null.
            return result.family == 2 ? new IPAddress(BitConverter.GetBytes(result.address)).ToString() : null;
        } finally { Marshal.FreeHGlobal(row); }
    }
    internal static OfficeCandidate Choose(OfficeCandidate[] candidates, string preferred, Func<uint,string> perInterface) {
        if(candidates.Length==0) throw new System.IO.IOException("没有检测到可用的办公网络，请接上办公室网线或 Wi-Fi 后重试。");
        var routeMatches = candidates.Where(item=>item.choice.address==preferred).ToArray();
        if(routeMatches.Length==1) return routeMatches[0];
        // A lone candidate is accepted even when it does not match the route.
        if(candidates.Length==1) return candidates[0];
        var indexes = candidates.Select(item=>item.index).Distinct().ToArray();
        // When every candidate shares one interface index, that interface's own source address
        // decides; e.g. two addresses on one adapter.
        if(indexes.Length==1) { string local = perInterface(indexes[0]); routeMatches = candidates.Where(item=>item.choice.address==local).ToArray(); if(routeMatches.Length==1) return routeMatches[0]; }
        // Anything still ambiguous is refused rather than guessed.
        throw new System.IO.IOException("这台电脑同时连接了多个无法安全区分的网络。软件没有猜选；请由维护人员确认办公连接，业务人员无需填写网络参数。");
    }
    internal static OfficeSelection Detect(LanStatus status) {
        // Maps adapter GUID to interface index for hardware, non-virtual adapters only; Add throws
        // if a GUID repeats.
        var byGuid = new Dictionary<Guid,uint>();
        try { var scope=new System.Management.ManagementScope(@"root\StandardCimv2");
            using(var searcher=new System.Management.ManagementObjectSearcher(scope, new System.Management.ObjectQuery("SELECT InterfaceGuid, InterfaceIndex, HardwareInterface, Virtual FROM MSFT_NetAdapter"))) {
            searcher.Options.Timeout = TimeSpan.FromSeconds(15);
            using(var results=searcher.Get()) foreach(System.Management.ManagementObject row in results ){using(row){
                // Both flags must be real bools, so missing or null values exclude the adapter.
                Guid id; if(row["HardwareInterface"] is bool && (bool)row["HardwareInterface"] && row["Virtual"] is bool && !(bool)row["Virtual"] && Guid.TryParse(Convert.ToString(row["InterfaceGuid"]),out id))
                    byGuid.Add(id, Convert.ToUInt32(row["InterfaceIndex"]));
            }}
            }
        } catch(System.Management.ManagementException e) { throw new System.IO.IOException("Windows 未提供可核实的办公连接信息，请联系维护人员。没有修改任何网络设置。", e); }
        catch(UnauthorizedAccessException e) { throw new System.IO.IOException("公司策略不允许识别办公连接，请联系维护人员。没有修改任何网络设置。", e); }
        var candidates = new List<OfficeCandidate>();
        foreach(var adapter in NetworkInterface.GetAllNetworkInterfaces()) {
            Guid id;
            // Only running adapters that WMI listed are considered.
            if(adapter.OperationalStatus != OperationalStatus.Up || !Guid.TryParse(adapter.Id, out id) || !byGuid.ContainsKey(id)) continue;
            if(adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet && adapter.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;
            foreach(UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses) {
                if(address.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                // A candidate needs exactly one LanStatus interface with the same address and the
                // same prefix length derived from the mask.
                var matches = status.interfaces.Where(item=>item.address==address.Address.ToString() && item.prefixLength==WindowsNetworkGate.Prefix(address.IPv4Mask.GetAddressBytes())).ToArray();
                if(matches.Length==1) candidates.Add(new OfficeCandidate{choice=matches[0], adapterId=id.ToString("D"), index=byGuid[id]});
            }
        }
        // With no candidates Choose throws, so no route is queried; index 0 asks for the overall
        // route, and PreferredSource itself is the per-interface fallback.
        var selected = Choose(candidates.ToArray(), candidates.Count==0 ? null : PreferredSource(0), PreferredSource);
        // The temporary plan carries only address and prefix, all Visit needs.
        var plan = new FirewallPlan{address=selected.choice.address, prefixLength=selected.choice.prefixLength};
        string name; var identity = Read(plan, out name);
        // The adapter found by Visit must be the one chosen, or the connection changed between the
        // two scans.
        if(identity.adapterId != selected.adapterId) throw new System.IO.IOException("办公室连接在识别时发生变化，请刷新后重试。");
        return new OfficeSelection{choice=selected.choice, identity=identity, name=name};
    }
    internal static OfficeIdentity Read(FirewallPlan plan, out string name) {
        string foundName = null;
        // A blank name, one over 256 characters or one with control characters becomes fixed text.
        var result = Visit(plan, (network, identity, count) => {foundName=network.GetName(); if(string.IsNullOrWhiteSpace(foundName)||foundName.Length>256||foundName.Any(char.IsControl)) foundName="当前办公室连接";});
        name = foundName; return result;
    }
    internal static void RequireSame(FirewallPlan plan, OfficeIdentity current) {
        // Ids must match and category must be equal, except recorded 0 with current 1 is accepted,
        // so a check after SetConfirmedPrivate still passes; recorded 1 with current 0 fails.
        if(plan.officeNetwork==null || !plan.officeNetwork.Same(current) || (current.category!=plan.officeNetwork.category && !(plan.officeNetwork.category==0 && current.category==1)))
            throw new System.IO.IOException("办公室连接已变化，或安全策略已调整。软件没有更改其他网络，请重新确认当前办公室连接。");
    }
    internal static bool NeedsPrivate(FirewallPlan plan) {
        if(plan.officeNetwork==null) return false;
        string name; var identity=Read(plan,out name); RequireSame(plan, identity);
        // True only when the category is still 0.
        return identity.category==0;
    }
    internal static void SetConfirmedPrivate(FirewallPlan plan) {
        // Only a plan recorded with category 0 may change the category.
        if(plan.officeNetwork==null || plan.officeNetwork.category!=0) throw new System.IO.IOException("没有对这条办公室连接的明确授权，未改变网络安全类别。");
        // The change runs inside Visit while the matched network object is still held.
        Visit(plan, (network,identity,count)=>ApplyConfirmedPrivate(plan,identity,count,network.SetCategory,network.GetCategory));
        // Reads again after release to confirm the change held.
        string name; var after=Read(plan,out name); RequireSame(plan,after);
        if(after.category!=1) throw new System.IO.IOException("办公室连接更改后未能确认，不能认为已经配置完成。");
    }
    internal static void ApplyConfirmedPrivate(FirewallPlan plan, OfficeIdentity current, int count, Action<int> set, Func<int> get) {
        if(plan.officeNetwork==null || plan.officeNetwork.category!=0) throw new System.IO.IOException("没有对这条办公室连接的明确授权，未改变网络安全类别。");
        RequireSame(plan,current);
        // Already at 1, nothing is set.
        if(current.category==1) return;
        // count is the number of connected connections on that network; more than one stops the
        // change.
        if(count!=1) throw new System.IO.IOException("这个网络同时关联多个连接，不能自动修改；请让维护人员处理。");
        set(1);
        // The value is read back, so a refused change is caught here.
        if(get()!=1) throw new System.IO.IOException("Windows 或公司策略未允许办公室连接，请联系维护人员。未放行公用网络。");
    }
    static OfficeIdentity Visit(FirewallPlan plan, Action<IOfficeNetwork,OfficeIdentity,int> action) {
        // Exactly one running adapter may carry the plan's address and prefix.
        var addresses = NetworkInterface.GetAllNetworkInterfaces().Where(adapter=>adapter.OperationalStatus==OperationalStatus.Up && adapter.GetIPProperties().UnicastAddresses.Any(ip=>ip.Address.AddressFamily==AddressFamily.InterNetwork && ip.Address.ToString()==plan.address && WindowsNetworkGate.Prefix(ip.IPv4Mask.GetAddressBytes())==plan.prefixLength)).ToArray();
        Guid adapterId; if(addresses.Length!=1 || !Guid.TryParse(addresses[0].Id,out adapterId)) throw new System.IO.IOException("办公连接已经变化或不可用，请刷新后重试。");
        // The manager is created from this CLSID; the true argument makes a missing class throw.
        var manager=Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), true));
        OfficeIdentity found=null; object foundNetwork=null; int foundCount=0;
        try {
            dynamic dynamicManager=manager;
            object networks=dynamicManager.GetNetworks(1);
            try {
            foreach(object networkObject in (System.Collections.IEnumerable)networks) {
                bool keep=false;
                try {
                    var network=(IOfficeNetwork)networkObject;
                    object connectionsObject=network.GetNetworkConnections(); OfficeIdentity match=null; int activeCount=0;
                    try {
                        foreach(object connectionObject in (System.Collections.IEnumerable)connectionsObject) {
                            try {
                                var connection=(INetworkConnection)connectionObject;
                                // Only connected connections are counted or matched.
                                if(!connection.IsConnected()) continue;
                                activeCount++;
                                if(connection.GetAdapterId()==adapterId) {
                                    // Two connections on the same adapter within one network are
                                    // refused.
                                    if(match!=null) throw new System.IO.IOException("不能唯一确认办公室连接，未修改设置。");
                                    match=new OfficeIdentity{adapterId=adapterId.ToString("D"), connectionId=connection.GetConnectionId().ToString("D"), networkId=network.GetNetworkId().ToString("D"), category=network.GetCategory()};
                                }
                            } finally {Marshal.FinalReleaseComObject(connectionObject);}
                        }
                    } finally {Marshal.FinalReleaseComObject(connectionsObject);}
                    if(match==null) continue;
                    // The adapter matching in two networks is also refused.
                    if(found!=null) throw new System.IO.IOException("不能唯一确认办公室网络，未修改设置。");
                    // keep leaves the matched network unreleased so action can use it; the outer
                    // finally releases it.
                    match.Validate(); found=match; foundNetwork=networkObject; foundCount=activeCount; keep=true;
                } finally {if(!keep) Marshal.FinalReleaseComObject(networkObject);}
            }
            // action runs before the network list and manager are released.
            if(foundNetwork!=null) action((IOfficeNetwork)foundNetwork,found,foundCount);
            } finally {Marshal.FinalReleaseComObject(networks);}
        } finally {
            if(foundNetwork!=null) Marshal.FinalReleaseComObject(foundNetwork);
            Marshal.FinalReleaseComObject(manager);
        }
        // With no match, this throws only after every COM object is released.
        if(found==null) throw new System.IO.IOException("Windows 尚未识别当前办公网络，请稍后重试。");
        return found;
    }
}
}
