/*
 * The connection file (connection.garrirex) and the connection inside an invitation: the company's
 * server id, its https origin on the office LAN, the pinned CA in Base64 DER with its SHA-256, and
 * the UTC times at which the material was made and at which the server certificate expires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarriRex {
internal sealed class Connection {
    public string format = "industrial-garrirex-connection";
    public int formatVersion = 1;
    public string serverId, origin, caCertificate, caSha256, createdAt, expiresAt;

    internal byte[] CaBytes { get { return Convert.FromBase64String(caCertificate); } }
    /// <summary>
    /// The CA hash in upper case, in sixteen groups of four, so it can be read out by phone.
    /// </summary>
    internal string Fingerprint() {
        return string.Join(" ", Enumerable.Range(0, 16).Select(i => caSha256.Substring(i * 4, 4).ToUpperInvariant()));
    }
    internal static DateTimeOffset Time(string text) {
        if (text == null || !Regex.IsMatch(text, "\\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\\.[0-9]{1,7})?Z\\z"))
            throw new IOException("时间必须是 UTC 格式。");
        DateTime value;
        if (!DateTime.TryParseExact(text, new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'" }, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value))
            throw new IOException("时间必须是 UTC 格式。");
        return new DateTimeOffset(value, TimeSpan.Zero);
    }
    /// <summary>
    /// Exactly the eight known fields, each in its own type, are accepted before Validate runs.
    /// </summary>
    internal static Connection Parse(string text, bool expired) {
        Dictionary<string, object> value = Json.Object(text, 131072);
        Json.Keys(value, "format", "formatVersion", "serverId", "origin", "caCertificate", "caSha256", "createdAt", "expiresAt");
        var connection = new Connection { format = Json.String(value, "format"), formatVersion = Json.Integer(value, "formatVersion"),
            serverId = Json.String(value, "serverId"), origin = Json.String(value, "origin"), caCertificate = Json.String(value, "caCertificate"),
            caSha256 = Json.String(value, "caSha256"), createdAt = Json.String(value, "createdAt"), expiresAt = Json.String(value, "expiresAt") };
        connection.Validate(expired);
        return connection;
    }
    internal static Connection Read(string path, bool expired) {
        return Parse(Product.Utf8.GetString(Paths.Read(path, 131072, false)), expired);
    }
    /// <summary>
    /// With expired true an out-of-date connection still passes, so its trust and entries can be
    /// revoked; with false it must also be current.
    /// </summary>
    internal void Validate(bool expired) {
        if (format != "industrial-garrirex-connection" || formatVersion != 1) throw new IOException("接入文件格式或版本不受支持。");
        Product.Uuid(serverId);
        int port; Network.AddressOf(origin, out port);
        Product.Sha256(caSha256);
        byte[] ca;
        try { ca = CaBytes; } catch (FormatException error) { throw new IOException("接入文件中的 CA 证书不是 Base64。", error); }
        catch (ArgumentNullException error) { throw new IOException("接入文件缺少 CA 证书。", error); }
        if (ca.Length == 0 || ca.Length > 16384 || Convert.ToBase64String(ca) != caCertificate || Product.Hash(ca) != caSha256)
            throw new IOException("接入文件中的 CA 证书与其 SHA-256 不符。");
        if (Time(createdAt) >= Time(expiresAt)) throw new IOException("接入文件的有效期无效。");
        if (!expired) RequireCurrent();
    }
    internal void RequireCurrent() {
        if (Time(expiresAt) <= DateTimeOffset.UtcNow) throw new IOException("接入证书已到期，请联系负责人重新配置并发送新接入包。");
    }
}
}
