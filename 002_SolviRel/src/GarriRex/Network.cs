/*
 * Addresses the LAN tools accept: a canonical RFC 1918 IPv4 address, its subnet, a TCP port, and
 * the https origin built from an address and port.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace GarriRex {
internal static class Network {
    internal static string Origin(string address, int port) {
        PrivateV4(address); Port(port);
        return "https://" + address + ":" + port.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Only dotted decimal that prints back unchanged passes, so "010.0.0.1" or "10.1" is refused.
    /// </summary>
    internal static byte[] PrivateV4(string address) {
        IPAddress parsed;
        if (address == null || !Regex.IsMatch(address, "\\A[0-9]{1,3}(\\.[0-9]{1,3}){3}\\z") || !IPAddress.TryParse(address, out parsed) || parsed.ToString() != address)
            throw new IOException("只接受规范的 RFC1918 私有 IPv4 地址。");
        byte[] bytes = parsed.GetAddressBytes();
        if (bytes[0] == 10 || (bytes[0] == 172 && (bytes[1] & 0xF0) == 16) || (bytes[0] == 192 && bytes[1] == 168)) return bytes;
        throw new IOException("只接受规范的 RFC1918 私有 IPv4 地址。");
    }
    internal static string AddressOf(string origin, out int port) {
        Match match = Regex.Match(origin ?? "", "\\Ahttps://([0-9.]+):([0-9]{1,5})\\z");
        if (!match.Success) throw new IOException("来源必须是 https://私有IPv4:端口。");
        string address = match.Groups[1].Value;
        port = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        if (Origin(address, port) != origin) throw new IOException("来源必须是 https://私有IPv4:端口。");
        return address;
    }
    /// <summary>
    /// The prefix may not reach outside the private block the address lies in (10/8, 172.16/12,
    /// 192.168/16) and leaves at least two host bits.
    /// </summary>
    internal static string Subnet(string address, int prefixLength) {
        byte[] bytes = PrivateV4(address);
        int least = bytes[0] == 10 ? 8 : bytes[0] == 172 ? 12 : 16;
        if (prefixLength < least || prefixLength > 30) throw new IOException("子网前缀长度无效。");
        for (int bit = prefixLength; bit < 32; bit++) bytes[bit / 8] &= (byte)~(0x80 >> (bit % 8));
        return new IPAddress(bytes).ToString() + "/" + prefixLength.ToString(CultureInfo.InvariantCulture);
    }
    internal static int Port(int port) {
        if (port < 1 || port > 65535) throw new IOException("端口必须在 1 到 65535 之间。");
        return port;
    }
}
}
