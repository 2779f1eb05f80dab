/*
 * Adds or removes one named firewall rule through IFirewallStore, only after INetworkGate has
 * confirmed that the plan's adapter sits on an accepted network. Add runs the network check first,
 * then looks up the name: an identical rule returns false, a differing one throws, and a missing
 * one is written and read back. Remove deletes only when the caller holds ownership and the stored
 * rule still matches the plan exactly. WindowsNetworkGate finds the single connected adapter
 * holding the plan's IPv4 address and prefix, then walks COM network objects to read that
 * adapter's category, releasing each COM object in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Management;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace GarriRex {
internal sealed class FirewallRule {
    public string name, application, description, grouping, localPorts, remotePorts, localAddress, remoteAddress, interfaceTypes, interfaces, service;
    public int protocol, profiles, direction, action; public bool enabled, edgeTraversal;
    /// <summary>
    /// Application is compared case-insensitively; every other string uses ordinal equality. A null
    /// argument yields false, so a read-back that finds nothing counts as a mismatch.
    /// </summary>
    internal bool Same(FirewallRule other) { return other != null && name == other.name && string.Equals(application, other.application, StringComparison.OrdinalIgnoreCase) && description == other.description && grouping == other.grouping && localPorts == other.localPorts && remotePorts == other.remotePorts && localAddress == other.localAddress && remoteAddress == other.remoteAddress && protocol == other.protocol && profiles == other.profiles && direction == other.direction && action == other.action && enabled == other.enabled && edgeTraversal == other.edgeTraversal && interfaceTypes == other.interfaceTypes && interfaces == other.interfaces && service == other.service; }
}
internal static class Firewall {
    internal static bool Add(IFirewallStore store, INetworkGate networks, FirewallPlan plan) {
        FirewallRule expected = plan.Expected(); networks.RequireTrusted(plan);
        // An identical existing rule returns false, which tells the caller it did not add the rule
        // and so does not own it.
        FirewallRule found = store.Find(plan.Name); if (found != null) { if (!expected.Same(found)) throw new IOException("已有同名但不同范围/归属的防火墙规则；未覆盖、未扩大权限。"); return false; }
        store.Add(expected);
        // Write success is not final truth; require a full independent read-back.
        FirewallRule verify = store.Find(plan.Name);
        if (!expected.Same(verify)) throw new IOException("防火墙调用后无法核实完整规则，不能认为已放行；请保留规则和恢复记录。");
        return true;
    }
    /// <summary>
    /// The owned flag should come from an earlier Add that returned true; without it nothing is
    /// deleted.
    /// </summary>
    internal static void Remove(IFirewallStore store, FirewallPlan plan, bool owned) {
        if (!owned) throw new IOException("没有成功新增此规则的归属记录，不能删除预先存在或归属不明的规则。");
        FirewallRule expected = plan.Expected(); FirewallRule found = store.Find(plan.Name);
        // A rule that is already gone counts as removed, so repeated calls are harmless.
        if (found == null) return;
        if (!expected.Same(found)) throw new IOException("防火墙规则已被修改，拒绝删除；请让管理员按完整名称核对，不能清理其他规则。");
        store.Remove(plan.Name);
        // The rule is looked up again after removal, because a successful Remove call alone does
        // not prove the rule is gone.
        if (store.Find(plan.Name) != null) throw new IOException("规则移除后仍可读到同名项，不能声称已撤销。");
    }
}
internal sealed class WindowsNetworkGate : INetworkGate {
    public void RequireTrusted(FirewallPlan plan) {
        plan.Validate();
        // When the plan names an office network, the network read now must still match the stored
        // one before any adapter check runs.
        if (plan.officeNetwork != null) OfficeNetwork.RequireSame(plan, OfficeNetwork.Read(plan, out _));
        // The stored adapter identity must still be the same connected IPv4 adapter and prefix.
        var adapters = NetworkInterface.GetAllNetworkInterfaces().Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.GetIPProperties().UnicastAddresses.Any(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip.Address.ToString() == plan.address && Prefix(ip.IPv4Mask.GetAddressBytes()) == plan.prefixLength)).ToArray();
        // Both zero matches and several matches are rejected, because the category lookup below
        // needs exactly one adapter.
        if (adapters.Length != 1) throw new IOException("所选 IPv4/子网已变化、未连接或不唯一，请刷新后重新选择。");
        // The adapter Id must parse as a Guid so it can be compared with the adapter ids that the
        // COM connections report.
        Guid id; if (!Guid.TryParse(adapters[0].Id, out id)) throw new IOException("无法可靠识别所选 Windows 网卡。");
        object mgrObj = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), true));
        bool sawTarget = false;
        try {
            dynamic mgr = mgrObj; object networks = mgr.GetNetworks(1);
            try {
                foreach (object item in (IEnumerable)networks) {
                    try {
                        dynamic network = item; object connections = network.GetNetworkConnections();
                        try {
                            foreach (object connection in (IEnumerable)connections) {
                                try {
                                    // Connections on other adapters are skipped, and only the
                                    // chosen adapter's network category is tested.
                                    if (((INetworkConnection)connection).GetAdapterId() != id) continue;
                                    int category = (int)network.GetCategory();
                                    if (category == 0) throw new IOException("所选网卡属于“公用网络”。请确认这是可信的办公室网络，再到 Windows 网络设置中将其改为“专用网络”。");
                                    if (category == GarriRexHost.DomainProfile && !plan.includeDomain) throw new IOException("所选网卡是域网络，请先勾选“同时允许公司域网络”。");
                                    // Category 1 always passes; DomainProfile passes only when
                                    // includeDomain is set, and every other value is rejected.
                                    if (category != 1 && category != GarriRexHost.DomainProfile) throw new IOException("无法确认所选网卡属于专用/域网络，已停止。");
                                    sawTarget = true;
                                } finally { Marshal.FinalReleaseComObject(connection); }
                            }
                        } finally { Marshal.FinalReleaseComObject(connections); }
                    } finally { Marshal.FinalReleaseComObject(item); }
                }
            } finally { Marshal.FinalReleaseComObject(networks); }
        } finally { Marshal.FinalReleaseComObject(mgrObj); }
        // If no connection matched the adapter, there is no category to check, so the rule is
        // refused.
        if (!sawTarget) throw new IOException("Windows 未返回所选网卡的网络类别；不能安全开放，请检查网络连接后重试。");
    }
    internal static int Prefix(byte[] mask) { int n=0; bool ended=false; foreach(var b in mask) for(int i=7;i>=0;i--){ bool one=(b&(1<<i))!=0; if(one && ended) return -1; if(one) n++; else ended=true;} return n; }
}
}
