/*
 * GET requests to the saved company. HTTPS is accepted only through CertificatePin with the
 * company's pinned connection, as PinnedBootstrapProbe does; plain HTTP only for the host computer's
 * own 127.0.0.1 origin. A refusal such as 401 stays a WebException for the caller to read.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using GarriRex;

namespace SolviRel.Client {
static class ClientHttp {
    internal static string Get(SavedCompany company, string path, string token, int maximum) {
        company.Validate();
        return Request(company.origin, company.connection, path, token, maximum);
    }

    /// <summary>
    /// The local host's company, from its /api/bootstrap answer; only an initialized host counts.
    /// </summary>
    internal static SavedCompany CheckLocalCompany(string origin) {
        var answer = Json.Object(Request(origin, null, "/api/bootstrap", null, 65536), 65536);
        if (!Json.Boolean(answer, "initialized")) throw new IOException("此主机尚未完成本机管理员初始化，请先在主机上创建管理员账号。");
        var company = new SavedCompany { origin = origin, serverId = Json.String(answer, "serverId") };
        company.Validate();
        return company;
    }

    static string Request(string origin, Connection connection, string path, string token, int maximum) {
        var uri = new Uri(origin + path);
        if (!path.StartsWith("/", StringComparison.Ordinal) || uri.GetLeftPart(UriPartial.Authority) != origin) throw new IOException("请求地址不属于当前公司。");
        bool local = uri.Scheme == "http" && uri.Host == "127.0.0.1";
        if (!local && (uri.Scheme != "https" || connection == null)) throw new IOException("公司连接缺少证书，不能访问。");
        var request = (HttpWebRequest)WebRequest.Create(uri);
        request.Method = "GET"; request.AllowAutoRedirect = false; request.Proxy = null; request.UseDefaultCredentials = false;
        request.Timeout = 12000; request.ReadWriteTimeout = 8000; request.KeepAlive = false;
        request.ConnectionGroupName = "SolviRel-" + Guid.NewGuid().ToString("N"); request.Accept = "application/json"; request.UserAgent = "RentWindows/1";
        if (!local) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => CertificatePin.Accept(connection, certificate, chain, errors);
        }
        if (token != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
        using (var watchdog = new Timer(_ => request.Abort(), null, 30000, Timeout.Infinite))
        using (var response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("主机没有返回正常结果（" + (int)response.StatusCode + "）。");
            using (var stream = response.GetResponseStream())
            using (var collected = new MemoryStream()) {
                byte[] buffer = new byte[8192]; int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) != 0) {
                    if (collected.Length + count > maximum) throw new IOException("主机响应超过允许大小。");
                    collected.Write(buffer, 0, count);
                }
                return Product.Utf8.GetString(collected.ToArray());
            }
        }
    }
}
}
