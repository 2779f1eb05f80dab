/*
 * Reads, adds and removes Windows Firewall rules through the HNetCfg COM policy object. The
 * constructor creates the policy and its rule collection once, and Dispose releases both. Find
 * walks every rule, matches names case-insensitively and converts the one match into a
 * FirewallRule through Snapshot, which normalizes address and port text. Add first checks that the
 * firewall is on for the requested profiles, then fills a new rule object with SetDetached and
 * adds it to the collection.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace GarriRex {
  internal sealed class WindowsFirewallStore : IFirewallStore, IDisposable {
    private readonly object policyObject;
    private readonly object rulesObject;
    internal WindowsFirewallStore() {
      var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true); policyObject = Activator.CreateInstance(type);
      // If reading Rules fails, the policy object is released before rethrowing, because Dispose
      // cannot run after a constructor throws.
      try { dynamic policy = policyObject; rulesObject = policy.Rules; }
      catch { Marshal.FinalReleaseComObject(policyObject); throw; }
    }
    internal void RequireEnabled(int profiles) {
      dynamic policy = policyObject;
      // Only profile bits 1 and 2 are tested, so any other bits set in profiles pass without a
      // check.
      foreach (int profile in new[] { 1, 2 }) {
        if ((profiles & profile) != 0 && !(bool)policy.FirewallEnabled[profile]) throw new IOException("所选网络的 Windows 防火墙已关闭，请让管理员恢复保护后重试。");
      }
    }
    private static string Addresses(string value, bool subnet) {
      if (string.IsNullOrEmpty(value)) return "*";
      string[] parts = value.Split('/');
      if (!subnet) return parts.Length == 2 && (parts[1] == "32" || parts[1] == "255.255.255.255") ? parts[0] : value;
      if (parts.Length != 2 || parts[1].IndexOf('.') < 0) return value;
      IPAddress mask;
      if (!IPAddress.TryParse(parts[1], out mask) || mask.AddressFamily != AddressFamily.InterNetwork) return value;
      int prefix = WindowsNetworkGate.Prefix(mask.GetAddressBytes());
      return prefix < 0 ? value : parts[0] + "/" + prefix.ToString(CultureInfo.InvariantCulture);
    }
    internal static FirewallRule Snapshot(object item) {
      dynamic r = item;
      object ifaces = r.Interfaces; string interfaces = "";
      // Interfaces may be a single value or an array, and an array's entries are joined with
      // commas.
      if (ifaces != null) { var arr = ifaces as Array; interfaces = arr == null ? Convert.ToString(ifaces, CultureInfo.InvariantCulture) : string.Join(",", arr.Cast<object>().Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))); }
      return new FirewallRule {
        name = (string)r.Name, application = (string)r.ApplicationName, description = (string)r.Description, grouping = (string)r.Grouping,
        protocol = (int)r.Protocol, localPorts = (string)r.LocalPorts, remotePorts = string.IsNullOrEmpty((string)r.RemotePorts) ? "*" : (string)r.RemotePorts,
        localAddress = Addresses((string)r.LocalAddresses, false), remoteAddress = Addresses((string)r.RemoteAddresses, true), profiles = (int)r.Profiles,
        direction = (int)r.Direction, action = (int)r.Action, enabled = (bool)r.Enabled, edgeTraversal = (bool)r.EdgeTraversal, interfaceTypes = (string)r.InterfaceTypes, interfaces = interfaces, service = (string)r.ServiceName ?? ""
      };
    }
    public FirewallRule Find(string name) {
      FirewallRule found = null;
      foreach (object x in (IEnumerable)rulesObject) {
        // A second name match throws instead of picking one. The finally block releases every
        // enumerated COM object, whether it was skipped, matched or threw.
        try { dynamic item = x; if (!string.Equals((string)item.Name, name, StringComparison.OrdinalIgnoreCase)) continue; if (found != null) throw new IOException("存在多个同名规则，拒绝猜测或批量删除。"); found = Snapshot(x); }
        finally { Marshal.FinalReleaseComObject(x); }
      }
      return found;
    }
    internal static void SetDetached(object created, FirewallRule expected) {
      dynamic r = created;
      r.Name = expected.name; r.Description = expected.description; r.Grouping = expected.grouping;
      r.ApplicationName = expected.application; r.Protocol = expected.protocol;
      // RemotePorts, Direction, Action, EdgeTraversal, InterfaceTypes and Enabled are set to fixed
      // values, so the matching fields of expected are ignored.
      r.LocalPorts = expected.localPorts; r.RemotePorts = "*"; r.LocalAddresses = expected.localAddress; r.RemoteAddresses = expected.remoteAddress;
      r.Profiles = expected.profiles; r.Direction = 1; r.Action = 1; r.EdgeTraversal = false; r.InterfaceTypes = "All"; r.Enabled = true;
    }
    public void Add(FirewallRule expected) {
      RequireEnabled(expected.profiles);
      var type = Type.GetTypeFromProgID("HNetCfg.FWRule", true);
      object rule = Activator.CreateInstance(type);
      // The local rule reference is released even if setting properties or adding fails.
      try { SetDetached(rule, expected); dynamic rules = rulesObject; rules.Add(rule); }
      finally { Marshal.FinalReleaseComObject(rule); }
    }
    /// <summary>
    /// Unlike Add, no firewall-enabled check is made before removal.
    /// </summary>
    public void Remove(string name) { dynamic rules = rulesObject; rules.Remove(name); }
    /// <summary>
    /// The rule collection is released before the policy that supplied it.
    /// </summary>
    public void Dispose() { Marshal.FinalReleaseComObject(rulesObject); Marshal.FinalReleaseComObject(policyObject); }
  }
}
