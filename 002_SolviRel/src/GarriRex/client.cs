/*
 * Creates a private certificate authority and an IP-bound server certificate, then checks, trusts
 * and untrusts that exact authority for the current Windows user. Certificates.Make writes the key
 * material and a connection file. Trust.Add and Trust.Remove drive an ITrustStore and record
 * ownership in a TrustReceipt, saving it before and after each store change. PinnedBootstrapProbe
 * accepts an HTTPS reply only when CertificatePin matches the pinned CA, address and expiry.
 * ClientEntry adds or removes the desktop shortcut only after that check passes in the current
 * session, and only when ClientState proves the shortcut's exact bytes belong to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace GarriRex {
internal static class Certificates {
    internal static string Pem(string label, byte[] bytes) {
        string base64 = Convert.ToBase64String(bytes);
        var sb = new StringBuilder("-----BEGIN " + label + "-----\n");
        // Splits the base64 text into 64-character lines, with the last line holding the rest; 100
        // characters become lines of 64 and 36.
        for (int i = 0; i < base64.Length; i += 64) sb.Append(base64.Substring(i, Math.Min(64, base64.Length-i))).Append('\n');
        return sb.Append("-----END ").Append(label).Append("-----\n").ToString();
    }
    internal static Connection Make(string directory, string address, int port, string serverId) {
        // All inputs are checked before anything is generated, so an invalid address, port or id
        // leaves no directory behind.
        Paths.Absolute(directory, false); Paths.NotSystem(directory); byte[] ip=Network.PrivateV4(address); Network.Port(port); Product.Uuid(serverId);
        using(new DirectoryPins(Path.GetDirectoryName(directory))) {
        // A directory that already exists is refused rather than reused, so a failed run can never
        // be mixed with new keys; the error below asks for a fresh directory for the same reason.
        if (NativeFiles.Exists(directory)) throw new IOException("证书目录已存在，请选择一个新目录。");
        // Rounding through Unix seconds drops sub-second ticks, so the createdAt text describes
        // exactly the instant used for the certificates.
        var created=DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()); var expires=created.AddDays(365);
        using(var caKey=new RSACng(3072)) using(var serverKey=new RSACng(2048)) {
            var ca=new CertificateRequest(new X500DistinguishedName("CN=GarriRex "+serverId+" CA"),caKey,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA with path length zero, so it can sign server
            // certificates but no further authorities.
            ca.CertificateExtensions.Add(new X509BasicConstraintsExtension(true,true,0,true));
            ca.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign|X509KeyUsageFlags.CrlSign,true));
            ca.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(ca.PublicKey,false));
            // Both certificates start five minutes before creation so a client clock a little
            // behind still accepts them; the CA lasts five years, the server certificate 365 days.
            using(var caCert=ca.CreateSelfSigned(created.AddMinutes(-5),created.AddYears(5))) {
                var server=new CertificateRequest(new X500DistinguishedName("CN=GarriRex "+serverId),serverKey,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
                server.CertificateExtensions.Add(new X509BasicConstraintsExtension(false,false,0,true));
                server.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,true));
                server.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection{new Oid("1.3.6.1.5.5.7.3.1")},false));
                // Builds the subject alternative name as a sequence holding a single IP-address
                // entry for the checked private IPv4 address; CertificatePin later rebuilds these
                // same bytes and compares them exactly.
                server.CertificateExtensions.Add(new X509Extension("2.5.29.17",Der.Tag(48,Der.Tag(0x87,ip)),false));
                server.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(server.PublicKey,false));
                byte[] serial=new byte[16];
                using(var random=RandomNumberGenerator.Create()) random.GetBytes(serial);
                // Clears the top bit so the DER serial is positive and sets the low bit so the
                // first byte is never zero; 0xFF becomes 0x7F and 0x80 becomes 0x01.
                serial[0]=(byte)(serial[0]&127|1);
                using(X509Certificate2 serverCert=server.Create(caCert.SubjectName,X509SignatureGenerator.CreateForRSA(caKey,RSASignaturePadding.Pkcs1),created.AddMinutes(-5),expires,serial))
                {
                    byte[] cer=caCert.Export(X509ContentType.Cert);
                    // expiresAt is read back from the issued certificate rather than computed,
                    // because CertificatePin demands that NotAfter equal it exactly.
                    var connection=new Connection{serverId=serverId,origin=Network.Origin(address,port),caCertificate=Convert.ToBase64String(cer),caSha256=Product.Hash(cer),createdAt=created.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture),expiresAt=serverCert.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture)};
                    // Validates the connection before any file is written, so an invalid record
                    // never reaches disk.
                    connection.Validate(false);
                    byte[] key=Der.PrivateKey(serverKey);
                    try {
                        using(var store=new PrivateDirectory(directory)) {
                            store.Write("ca.cer",cer);
                            store.Text("ca.pem",Pem("CERTIFICATE",cer));
                            store.Text("server.pem",Pem("CERTIFICATE",serverCert.RawData));
                            store.Text("server-key.pem",Pem("RSA PRIVATE KEY",key));
                            store.Text("connection.garrirex",Json.Encode(connection,131072)+"\n");
                        }
                    } catch(Exception ex) { throw new IOException("证书未生成完整，请保留当前目录和错误信息，重试时使用新目录："+ex.Message,ex); }
                    finally { Array.Clear(key,0,key.Length); }
                    return connection;
                }
            }
        }
        }
    }
}

/// <summary>
/// Wraps each change to the current user's Root store in the confirm callback supplied by the
/// caller; reads run without it.
/// </summary>
internal sealed class CurrentUserTrustStore : ITrustStore {
    private readonly Action<Action> confirm;
    internal CurrentUserTrustStore(Action<Action> confirm) {
        if (confirm==null) throw new ArgumentNullException("confirm");
        this.confirm=confirm;
    }
    private static bool Contains(X509Store store,byte[] certificate) {
        // Scans every certificate without stopping early, so each enumerated instance is still
        // disposed; matching is on the full raw bytes.
        bool found=false; foreach(X509Certificate2 cert in store.Certificates) using(cert) { if(Product.Equal(cert.RawData,certificate)) found=true; }
        return found;
    }
    public bool Contains(byte[] certificate) {
        using(var store=new X509Store(StoreName.Root,StoreLocation.CurrentUser)) { store.Open(OpenFlags.OpenExistingOnly); return Contains(store,certificate); }
    }
    public bool AddIfAbsent(byte[] certificate) {
        bool added=false;
        confirm(delegate {
            using(var store=new X509Store(StoreName.Root,StoreLocation.CurrentUser))
            using(var cert=new X509Certificate2(certificate)) {
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                if (Contains(store,certificate)) return;
                store.Add(cert);
                // Re-reads the store after Add, because Windows asks the user before a
                // current-user root is added; a declined prompt leaves it absent and becomes an
                // error instead of a false success.
                if (!Contains(store,certificate)) throw new IOException("未获 Windows 确认。请在“安全警告”中选择“是”后重试。");
                added=true;
            }
        });
        return added;
    }
    public void RemoveExact(byte[] certificate) {
        confirm(delegate {
            using(var store=new X509Store(StoreName.Root,StoreLocation.CurrentUser)) {
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                foreach(X509Certificate2 cert in store.Certificates) using(cert) {
                    if(!Product.Equal(cert.RawData,certificate)) continue;
                    // A matching entry that carries a private key is left alone and the whole
                    // removal stops.
                    if(cert.HasPrivateKey) throw new IOException("同证书包含其他安装关联的私钥，未移除。请管理员核对。");
                    store.Remove(cert);
                }
                // Checks again after removal, since a root installed by policy or an administrator
                // can stay visible to this user.
                if (Contains(store,certificate)) throw new IOException("当前用户仍可见该根证书，可能由策略或管理员管理；未声称撤销成功。");
            }
        });
    }
}

internal sealed class TrustReceipt { public string state="none"; public string ownerSid; public string caSha256;
    /// <summary>
    /// A receipt is usable only when its state is one of the known values and both its owner SID
    /// and CA hash match; anything else is refused rather than taken over.
    /// </summary>
    internal void Validate(Connection connection,string sid) {
        if(!"none|planned|added|preexisting|uncertain|removed".Split('|').Contains(state)||ownerSid!=sid||caSha256!=connection.caSha256)
            throw new IOException("证书归属记录不属于当前用户或此接入证书，不能接管或删除。");
    }
}
internal static class Trust {
    /// <summary>
    /// Only a receipt that ends as added permits later removal; a CA that was already trusted, or
    /// whose adding cannot be proven, is recorded so it is kept.
    /// </summary>
    internal static string Add(ITrustStore store,Connection connection,TrustReceipt receipt,string sid,bool consent,Action save) {
        if (!consent) throw new IOException("必须明确同意向当前 Windows 用户的受信任根证书库添加证书。");
        connection.Validate(false); receipt.Validate(connection,sid); bool existed=store.Contains(connection.CaBytes);
        if (existed) {
            // When the CA is already present: planned or uncertain becomes uncertain, since an
            // earlier attempt may have added it; none, preexisting or removed becomes preexisting;
            // added stays added.
            if(receipt.state!="added") { receipt.state = receipt.state=="planned"?"uncertain":(receipt.state=="uncertain"?"uncertain":"preexisting"); save(); }
            return receipt.state=="added" ? "接入证书已受信任。" : "此证书的新增归属未确认，撤销时将保留。";
        }
        // The planned state is saved before the store changes, so if the process stops mid-add the
        // next run sees planned and downgrades to uncertain instead of claiming ownership.
        receipt.state="planned"; save();
        bool added;
        try { added=store.AddIfAbsent(connection.CaBytes); }
        catch(Exception ex) { throw new IOException("添加证书未能确认，请保留现有证书并重试核验："+ex.Message,ex); }
        if (!store.Contains(connection.CaBytes)) throw new IOException("未能读回精确证书；保留待核对记录，不认为信任已完成。");
        // AddIfAbsent returns false when the certificate turned up between the two checks, so
        // ownership is not claimed.
        receipt.state=added?"added":"preexisting";
        try { save(); } catch(Exception ex) { receipt.state="uncertain"; throw new IOException("证书信任已配置，但归属记录未能保存，不能安全自动撤销。请保留接入文件与错误，按 SHA-256 核对 Windows 证书："+ex.Message,ex); }
        return added?"已向当前 Windows 用户添加精确 CA；尚未验证主机连接或业务登录。":"证书在添加前已存在，保留原归属。";
    }
    internal static string Remove(ITrustStore store,Connection connection,TrustReceipt receipt,string sid,Action save) {
        connection.Validate(true); receipt.Validate(connection,sid);
        // Only a receipt in the added state allows removal; every other state reports what was
        // kept and changes nothing.
        if (receipt.state!="added") return receipt.state=="removed"?"本工具新增的证书已撤销。":"未删除预先存在、管理员安装或无法证明归属的证书。";
        store.RemoveExact(connection.CaBytes);
        if (store.Contains(connection.CaBytes)) throw new IOException("证书仍被 Windows 信任，不能声称已移除。");
        receipt.state="removed"; save(); return "已撤销本工具为当前用户新增的精确 CA；未改动其他用户或管理员证书。";
    }
}

internal static class CertificatePin {
    internal static bool Accept(Connection connection,X509Certificate certificate,X509Chain chain,SslPolicyErrors errors) {
        // Requires a clean platform validation and a chain of at least server plus root, so a
        // self-signed server certificate alone never passes.
        if (errors!=SslPolicyErrors.None || certificate==null || chain==null || chain.ChainElements.Count<2) return false;
        if (chain.ChainStatus.Any(status=>status.Status!=X509ChainStatusFlags.NoError)) return false;
        // The last chain element must be byte-for-byte the pinned CA, not merely some trusted
        // root.
        if (!Product.Equal(chain.ChainElements[chain.ChainElements.Count-1].Certificate.RawData,connection.CaBytes)) return false;
        try {
            connection.RequireCurrent();
            using(X509Certificate2 actual=new X509Certificate2(certificate)) using(X509Certificate2 authority=new X509Certificate2(connection.CaBytes)) using(RSA key=authority.GetRSAPublicKey()) {
                int port; byte[] ip=Network.PrivateV4(Network.AddressOf(connection.origin,out port)); byte[] expectedSan=Der.Tag(48,Der.Tag(0x87,ip));
                X509Extension[] sans=actual.Extensions.Cast<X509Extension>().Where(extension=>extension.Oid.Value=="2.5.29.17").ToArray();
                // Also requires exactly one subject alternative name equal to the rebuilt expected
                // bytes, an expiry equal to the recorded expiresAt, and a signature that verifies
                // with the pinned CA key.
                return key!=null && sans.Length==1 && Product.Equal(expectedSan,sans[0].RawData) && actual.NotAfter.ToUniversalTime()==Connection.Time(connection.expiresAt).UtcDateTime && Der.VerifyCertificate(actual.RawData,key);
            }
        } catch(CryptographicException) { return false; } catch(IOException) { return false; }
    }
}
internal sealed class PinnedBootstrapProbe : IBootstrapProbe {
    internal static void ValidateResponse(Connection connection,int status,string contentType,string body) {
        // Only the media type before any semicolon is compared, so "application/json;
        // charset=utf-8" passes while redirects and HTML pages fail.
        if (status!=200 || contentType==null || !contentType.Split(new char[]{';'})[0].Trim().Equals("application/json",StringComparison.OrdinalIgnoreCase))
            throw new IOException("主机没有返回正常的 JSON 接入状态；不接受重定向、网页登录跳转或其他服务。");
        var value=Json.Object(body,65536);
        if (Json.String(value,"serverId")!=connection.serverId) throw new IOException("接入包与主机账套不符，请联系负责人重新获取接入文件。");
        if (!Json.Boolean(value,"initialized")) throw new IOException("此主机尚未完成本机管理员初始化；员工端不能创建或重置账号。");
    }
    internal static HttpWebRequest Request(Connection connection) {
        connection.Validate(false);
        // Sets the process-wide protocol to TLS 1.2, which affects every later request in the
        // process.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        var request=(HttpWebRequest)WebRequest.Create(connection.origin+"/api/bootstrap");
        request.Method="GET"; request.AllowAutoRedirect=false; request.CookieContainer=null; request.UseDefaultCredentials=false;
        request.Credentials=null; request.PreAuthenticate=false; request.Proxy=null; request.Timeout=12000; request.ReadWriteTimeout=8000;
        // A fresh connection group and no keep-alive stop a pooled connection that was validated
        // earlier from being reused without the pin callback running.
        request.KeepAlive=false; request.ConnectionGroupName="GarriRex-"+Guid.NewGuid().ToString("N"); request.Accept="application/json";
        request.UserAgent="IndustrialRent-LAN/1"; request.ServerCertificateValidationCallback=delegate(object sender,X509Certificate certificate,X509Chain chain,SslPolicyErrors errors){
            return CertificatePin.Accept(connection,certificate,chain,errors);
        }; return request;
    }
    public void Check(Connection connection) {
        HttpWebRequest request=Request(connection);
        // The timer aborts the request after 15 seconds as an overall limit, in addition to the
        // per-phase timeouts.
        using(var timer=new Timer(delegate{request.Abort();},null,15000,Timeout.Infinite))
        try {
            using(var response=(HttpWebResponse)request.GetResponse()) {
                // A declared length over 32 KiB is refused at once; a length of -1, meaning
                // unknown, falls through to the counted read below.
                if(response.ContentLength>32768) throw new IOException("主机接入响应超过 32 KiB，已拒绝。");
                using(Stream stream=response.GetResponseStream())
                using(var memory=new MemoryStream()) {
                    byte[] buffer=new byte[4096]; int n;
                    while((n=stream.Read(buffer,0,buffer.Length))!=0) {
                        // Counts bytes while reading, so an undeclared or false length still
                        // cannot push the body past 32768 bytes.
                        if(memory.Length+n>32768) throw new IOException("主机接入响应超过 32 KiB，已中止。");
                        memory.Write(buffer,0,n);
                    }
                    ValidateResponse(connection,(int)response.StatusCode,response.ContentType,Product.Utf8.GetString(memory.ToArray()));
                }
            }
        } catch(WebException ex) {
            // Disposes an error response so its connection is released before the error is
            // rethrown.
            if(ex.Response!=null) ex.Response.Dispose();
            throw new IOException("尚未连接主机（"+ex.Status+"）。证书信任与联网是两回事：请先让负责人关闭向导、恢复主机，核对同一局域网、防火墙、固定 IP 和证书有效期。不能忽略 HTTPS 错误。",ex);
        } finally { request.Abort(); }
    }
}

internal sealed class ClientState {
    public string format="industrial-garrirex-client-state", serverId, origin, caSha256, ownerSid, connectionStatus="not-checked";
    public int formatVersion=1;
    public TrustReceipt trust;
    public string shortcutPath, shortcutSha256; public bool shortcutOwned;
    /// <summary>
    /// A new state binds the owner SID and CA hash of both the record and its trust receipt to the
    /// current user and this connection.
    /// </summary>
    internal static ClientState New(Connection connection) {
        return new ClientState{serverId=connection.serverId,origin=connection.origin,caSha256=connection.caSha256,ownerSid=Product.Sid,trust=new TrustReceipt{ownerSid=Product.Sid,caSha256=connection.caSha256}};
    }
    internal void Validate(Connection connection) {
        // Any mismatch of format, version, user, server, origin or CA rejects the record instead
        // of adopting it.
        if(format!="industrial-garrirex-client-state"||formatVersion!=1||ownerSid!=Product.Sid||serverId!=connection.serverId||caSha256!=connection.caSha256||origin!=connection.origin||trust==null)
            throw new IOException("员工接入记录的用户、账套、来源或证书身份不符，请联系维护人员核对。");
        trust.Validate(connection,Product.Sid);
        if(shortcutPath!=null) Paths.Absolute(shortcutPath,false);
        if(shortcutSha256!=null) Product.Sha256(shortcutSha256);
        if(shortcutOwned && (shortcutPath==null||shortcutSha256==null)) throw new IOException("快捷方式归属记录不完整。");
    }
}
internal static class ClientRecords {
    internal static string DirectoryFor(Connection connection) {
        string root=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,Environment.SpecialFolderOption.DoNotVerify);
        // The folder name combines the server id with the first 12 characters of the CA hash, so a
        // new CA for the same server gets separate records.
        Paths.Absolute(root,false); return Path.Combine(root,"IndustrialGarriRex-"+connection.serverId+"-"+connection.caSha256.Substring(0,12));
    }
    internal static ClientState Load(RecordFile file,Connection connection) {
        // A null read means no record yet and yields a fresh state; both paths are validated
        // against the connection.
        string text=file.Read(); var state=text==null?ClientState.New(connection):Json.Decode<ClientState>(text,65536);
        state.Validate(connection); return state;
    }
}
internal static class ClientEntry {
    internal static string Name(Connection connection) { return "园区租赁-"+connection.serverId+".url"; }
    /// <summary>
    /// The comment line embeds server id, user SID and CA hash, so the exact bytes, and so the
    /// stored hash, differ for each user and CA.
    /// </summary>
    internal static byte[] Bytes(Connection connection,string sid) { return Product.Utf8.GetBytes("[InternetShortcut]\r\nURL="+connection.origin+"/\r\n; industrial-garrirex:"+connection.serverId+":"+sid+":"+connection.caSha256+"\r\n"); }
    internal static string Create(Connection connection,ClientState state,string desktop,bool verifiedThisSession,Action save) {
        if(!verifiedThisSession) throw new IOException("必须在本次窗口成功验证 HTTPS 和账套身份后才能创建或打开入口。");
        connection.Validate(false); state.Validate(connection); Paths.Absolute(desktop,false); string path=Path.Combine(desktop,Name(connection)); Paths.Absolute(path,false);
        byte[] content=Bytes(connection,Product.Sid); using(new DirectoryPins(desktop)) {
            if(NativeFiles.Exists(path)) {
                // An existing file is accepted only when the state owns it at this path with this
                // hash and its current bytes match; otherwise nothing is overwritten.
                if(!state.shortcutOwned || state.shortcutPath!=path || state.shortcutSha256!=Product.Hash(content) || !Product.Equal(Paths.Read(path,4096,false),content)) throw new IOException("桌面已有同名入口，但不能证明是本接入包创建的精确内容。未覆盖；可用“仅打开浏览器”。");
                return path;
            }
            // Path and hash are saved with ownership false before writing, so a crash after the
            // write never leaves a claimed shortcut that was not verified.
            state.shortcutPath=path; state.shortcutSha256=Product.Hash(content); state.shortcutOwned=false; save();
            Paths.WriteNew(path,content); state.shortcutOwned=true;
            // If the final save fails, ownership is reset in memory and the error says the
            // shortcut exists without a saved ownership record.
            try { save(); } catch(Exception ex) { state.shortcutOwned=false; throw new IOException("入口已创建，但归属记录未保存，请联系维护人员核对："+ex.Message,ex); }
            return path;
        }
    }
    internal static string Remove(Connection connection,ClientState state,string desktop,Action save) {
        state.Validate(connection); Paths.Absolute(desktop,false); string path=Path.Combine(desktop,Name(connection));
        if(!state.shortcutOwned) return "没有可证明归属的桌面入口，未删除其他快捷方式。"; byte[] expected=Bytes(connection,Product.Sid);
        if(state.shortcutPath!=path || state.shortcutSha256!=Product.Hash(expected)) throw new IOException("入口归属路径或目标与预期不符，未删除。");
        // Deletes only when the file's bytes equal the expected content; a file that is already
        // gone still clears ownership.
        using(new DirectoryPins(desktop)) if(NativeFiles.Exists(path)) Paths.DeleteExact(path,expected);
        state.shortcutOwned=false; save(); return "已移除本接入包创建的精确桌面入口。";
    }
    internal static void Open(Connection connection,bool verifiedThisSession) {
        if(!verifiedThisSession) throw new IOException("请先成功验证主机连接。"); connection.Validate(false);
        // Opens the origin through the shell, which hands it to the user's default browser.
        Process.Start(new ProcessStartInfo(connection.origin+"/") { UseShellExecute=true });
    }
}
internal interface IBootstrapProbe {
    void Check(Connection connection);
}
/// <summary>
/// Lets Trust run its ownership rules against any store; CurrentUserTrustStore is the Windows
/// implementation.
/// </summary>
internal interface ITrustStore {
    bool Contains(byte[] certificate);
    bool AddIfAbsent(byte[] certificate);
    void RemoveExact(byte[] certificate);
}
}
