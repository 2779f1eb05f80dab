/*
 * One narrow inbound rule this wizard asks the elevated helper to add or remove: the host's bundled
 * node.exe, on the chosen office address, reachable only from that address's subnet, for one
 * server and one run. The discovery plan is the same rule for UDP 48765 on any local address, since
 * the clients' discover datagram is sent to the broadcast address, not to the host's own.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace GarriRex {
internal static class GarriRexHost {
    /// <summary>The network-list category of a domain network, as OfficeIdentity.category holds it.</summary>
    internal const int DomainProfile = 2;
}
internal sealed class FirewallPlan {
    internal const int DiscoveryPort = 48765;
    public string programDirectory, serverId, runId, ownerSid, address;
    public int prefixLength, port;
    public bool includeDomain, discovery;
    public OfficeIdentity officeNetwork;

    internal void Validate() {
        Product.Uuid(serverId); Product.Uuid(runId);
        if (ownerSid == null || !Regex.IsMatch(ownerSid, "\\AS-1-[0-9]+(-[0-9]+){1,14}\\z")) throw new IOException("防火墙计划的用户 SID 无效。");
        Network.Subnet(address, prefixLength); Network.Port(port);
        if (officeNetwork != null) officeNetwork.Validate();
        Paths.Absolute(programDirectory, false);
    }
    /// <summary>One rule name per server, run and purpose, so a rule of another run is never taken for this one.</summary>
    internal string Name { get { return "园区租赁局域网-" + serverId + "-" + runId + (discovery ? "-同网发现" : ""); } }
    internal string Program { get { return Path.Combine(programDirectory, "runtime", "node.exe"); } }
    /// <summary>Windows firewall profile bits: 2 is private, 1 is domain; public (4) is never set.</summary>
    internal int Profiles { get { return 2 | (includeDomain ? 1 : 0); } }
    internal FirewallRule Expected() {
        return new FirewallRule {
            name = Name, application = Program, description = "园区租赁：仅允许所选办公室子网访问本机" + (discovery ? "同网发现" : "HTTPS"),
            grouping = "园区租赁局域网", protocol = discovery ? 17 : 6,
            localPorts = (discovery ? DiscoveryPort : port).ToString(CultureInfo.InvariantCulture), remotePorts = "*",
            localAddress = discovery ? "*" : address, remoteAddress = Network.Subnet(address, prefixLength), profiles = Profiles,
            direction = 1, action = 1, enabled = true, edgeTraversal = false, interfaceTypes = "All", interfaces = "", service = ""
        };
    }
    /// <summary>The helper's command line for this plan; FirewallElevation.Parse reads it back to an equal plan.</summary>
    internal string[] Args(string mode) {
        var args = new List<string> { mode, "--program", programDirectory, "--server-id", serverId, "--run-id", runId, "--owner-sid", ownerSid,
            "--address", address, "--prefix-length", prefixLength.ToString(CultureInfo.InvariantCulture),
            "--port", port.ToString(CultureInfo.InvariantCulture), "--profiles", includeDomain ? "private-domain" : "private" };
        if (discovery) args.AddRange(new[] { "--purpose", "discovery" });
        if (officeNetwork != null) args.AddRange(new[] { "--office-adapter", officeNetwork.adapterId, "--office-connection", officeNetwork.connectionId,
            "--office-network", officeNetwork.networkId, "--office-category", officeNetwork.category.ToString(CultureInfo.InvariantCulture) });
        return args.ToArray();
    }
    internal FirewallPlan DiscoveryPlan() {
        var plan = (FirewallPlan)MemberwiseClone();
        plan.discovery = true;
        return plan;
    }
}
}
