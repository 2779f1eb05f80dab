/*
 * Keeps one Windows user's client data in a directory that only that user and LocalSystem can
 * access. The data is an installation id, the saved company, a trust receipt, and notification
 * credentials encrypted with DPAPI for the current user. The constructor creates or adopts that
 * directory, checks its owner, and loads and validates whatever is already saved. Every save goes
 * through Write, which writes a temporary file and swaps it in. The public setters take a lock so
 * saves do not interleave.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
namespace SolviRel.Client {
internal sealed class SavedCompany { public string origin; public string serverId; public GarriRex.Connection connection; internal void Validate() { GarriRex.Product.Uuid(serverId); Uri uri; if(!Uri.TryCreate(origin,UriKind.Absolute,out uri) || uri.GetLeftPart(UriPartial.Authority)!=origin || uri.UserInfo.Length!=0 || uri.Query.Length!=0 || uri.Fragment.Length!=0) throw new IOException("公司地址格式无效。"); if(uri.Scheme=="http" && uri.Host=="127.0.0.1" && uri.Port>0) { if(connection!=null) throw new IOException("本机地址不能混入局域网证书。"); return; } int ignored; GarriRex.Network.AddressOf(origin,out ignored); if(connection!=null) { connection.Validate(true); if(connection.origin!=origin || connection.serverId!=serverId) throw new IOException("公司身份与证书不一致。"); } } }
/// <summary>
/// A null company, or one with a different serverId, is rejected first. The token must be exactly
/// 43 characters from A–Z, a–z, 0–9, '_' and '-'. seen may hold at most 3000 entries, none null and
/// none longer than 180 characters. expiresAt must be between 1 and 8640000000000000.
/// </summary>
internal sealed class NoticeBinding { public string serverId,userId,deviceId,token; public long expiresAt; internal void Validate(SavedCompany company) { if(company==null || serverId!=company.serverId) throw new IOException("电脑通知不属于当前公司。"); GarriRex.Product.Uuid(serverId); GarriRex.Product.Uuid(userId); GarriRex.Product.Uuid(deviceId); if(!Regex.IsMatch(token??"","^[A-Za-z0-9_-]{43}$") || seen==null || seen.Length>3000 || Array.Exists(seen,value=>value==null||value.Length>180)) throw new IOException("电脑通知凭证格式无效。"); if(expiresAt<1 || expiresAt>8640000000000000L) throw new IOException("电脑通知有效期无效。"); } public string[] seen=new string[0]; }
/// <summary>
/// Root must be an absolute local path, no longer than 190 characters, and not a UNC share. A new
/// root gets a protected ACL: inherited rules are dropped, and only the current user and
/// LocalSystem get full control, which also flows to child files and folders. An existing root
/// owned by someone else is refused rather than taken over. Steps run in a fixed order.
/// InstallationId comes first because the DPAPI entropy includes it, so notifications.bin will not
/// decrypt under another installation. Company loads before Binding because Binding.Validate needs
/// it. The decrypted bytes are cleared afterwards.
/// </summary>
internal sealed class ClientState { readonly byte[] entropy; readonly object sync=new object(); internal readonly string Root; internal readonly string InstallationId; internal SavedCompany Company; internal NoticeBinding Binding; internal ClientState(string root) { Root=GarriRex.Paths.Absolute(root,false); GarriRex.Paths.NotSystem(Root); if(Root.StartsWith("\\\\",StringComparison.Ordinal) || Root.Length>190) throw new IOException("电脑资料必须保存在本机短路径。"); string parent=Path.GetDirectoryName(Root); using(new GarriRex.DirectoryPins(parent)) if(!Directory.Exists(Root)) { DirectorySecurity security=new DirectorySecurity(); var owner=WindowsIdentity.GetCurrent().User; security.SetOwner(owner); security.SetAccessRuleProtection(true,false); foreach(var sid in new[]{owner,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null)}) security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow)); Directory.CreateDirectory(Root,security); } using(var pin=new GarriRex.DirectoryPins(Root)) { if(Directory.GetAccessControl(Root).GetOwner(typeof(SecurityIdentifier)).Value!=WindowsIdentity.GetCurrent().User.Value) throw new IOException("电脑资料属于另一个 Windows 用户，不能接管。"); string file=Path.Combine(Root,"identity.json"); if(File.Exists(file)) InstallationId=GarriRex.Json.String(GarriRex.Json.Object(ReadText("identity.json"),65536),"installationId"); else { InstallationId=Guid.NewGuid().ToString("D"); Write("identity.json",GarriRex.Product.Utf8.GetBytes(GarriRex.Json.Encode(new{installationId=InstallationId},131072))); } GarriRex.Product.Uuid(InstallationId); entropy=GarriRex.Product.Utf8.GetBytes("RentWindows/1:"+InstallationId); if(File.Exists(Path.Combine(Root,"company.json"))) { Company=GarriRex.Json.Decode<SavedCompany>(ReadText("company.json"),65536); Company.Validate(); } if(File.Exists(Path.Combine(Root,"notifications.bin"))) { var bytes=ProtectedData.Unprotect(Read("notifications.bin",1048576),entropy,DataProtectionScope.CurrentUser); try { Binding=GarriRex.Json.Decode<NoticeBinding>(GarriRex.Product.Utf8.GetString(bytes),1048576); Binding.Validate(Company); } finally { Array.Clear(bytes,0,bytes.Length); } } } }
 /// <summary>
 /// Because it sits under Root, the WebView2 profile inherits the root's restricted access rules.
 /// </summary>
 internal string ProfileDirectory { get { return Path.Combine(Root,"WebView2"); } }
 /// <summary>
 /// The size limit is checked before the buffer is allocated. A file that ends early throws instead
 /// of returning partial data.
 /// </summary>
 byte[] Read(string name,int maximum) { using(var item=new GarriRex.CheckedFile(Path.Combine(Root,name),false,false)) { if(item.Stream.Length>maximum) throw new IOException("电脑配置超过大小限制。"); var bytes=new byte[(int)item.Stream.Length]; int offset=0,read; while(offset<bytes.Length && (read=item.Stream.Read(bytes,offset,bytes.Length-offset))>0) offset+=read; if(offset!=bytes.Length) throw new IOException("电脑配置读取不完整。"); return bytes; } }
 string ReadText(string name) { return GarriRex.Product.Utf8.GetString(Read(name,65536)); }
 /// <summary>
 /// The temporary name is unique and hidden behind a leading dot, and CreateNew refuses to reuse an
 /// existing file. Flush(true) writes the data to disk before the swap. File.Replace or Move then
 /// installs it whole, so a reader never sees a half-written file. An existing target is opened
 /// through CheckedFile before it is replaced, just as Read opens it.
 /// </summary>
 void Write(string name,byte[] bytes) { using(var parent=new GarriRex.DirectoryPins(Root)) { string file=Path.Combine(Root,name),temporary=Path.Combine(Root,"."+name+"-"+Guid.NewGuid().ToString("N")); if(File.Exists(file)) { using(new GarriRex.CheckedFile(file,false,false)) {} } using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { stream.Write(bytes,0,bytes.Length); stream.Flush(true); } if(File.Exists(file)) File.Replace(temporary,file,null); else File.Move(temporary,file); } }
 /// <summary>
 /// Once a company is saved, its serverId and origin cannot change; a matching value can still
 /// update the connection. Company is set only after the write succeeds.
 /// </summary>
 internal void SetCompany(SavedCompany value) { value.Validate(); lock(sync) { if(Company!=null && (Company.serverId!=value.serverId || Company.origin!=value.origin)) throw new IOException("这台电脑已连接另一地址。请先保存并导出原来的离线草稿，再由负责人迁移；没有覆盖原资料。"); Write("company.json",GarriRex.Product.Utf8.GetBytes(GarriRex.Json.Encode(value,131072))); Company=value; } }
 internal void SaveTrust(GarriRex.TrustReceipt value) { lock(sync) Write("trust.json",GarriRex.Product.Utf8.GetBytes(GarriRex.Json.Encode(value,131072))); }
 /// <summary>
 /// Passing null deletes the file and clears Binding. Any other value is checked against the
 /// current Company, encrypted, and written. The plaintext JSON is wiped even if the write fails.
 /// </summary>
 internal void SetBinding(NoticeBinding value) { lock(sync){ if(value==null) { string file=Path.Combine(Root,"notifications.bin"); if(File.Exists(file)) { using(var parent=new GarriRex.DirectoryPins(Root)) using(new GarriRex.CheckedFile(file,false,false)){} File.Delete(file); } Binding=null; return; } value.Validate(Company); var raw=GarriRex.Product.Utf8.GetBytes(GarriRex.Json.Encode(value,1048576)); try { Write("notifications.bin",ProtectedData.Protect(raw,entropy,DataProtectionScope.CurrentUser)); } finally { Array.Clear(raw,0,raw.Length); } Binding=value; } } }
}
