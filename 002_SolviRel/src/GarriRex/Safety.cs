/*
 * Reaches the disk only along local paths that are checked before use, and keeps directory handles
 * open while work is done inside them. Paths validates the text of a path, and NativeFiles opens
 * each directory or file so that it can confirm what was actually opened. DirectoryPins holds that
 * open chain for CheckedFile, PrivateDirectory and RecordFile. RecordFile keeps one size-limited
 * record behind a lock file and saves it through a temporary file only if the record is unchanged
 * since it was read. Der builds DER for an RSA private key and checks an RSA signature over the
 * body of a DER certificate.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace GarriRex {
 /// <summary>
 /// Thin kernel32 wrappers that report each failure as an IOException carrying the path and the
 /// system error message.
 /// </summary>
 internal static class NativeFiles {
  const uint Access=0x80000000u, DirectoryAccess=0x80u, Share=1u, OpenExisting=3u, OpenReparse=0x00200000u;
  const uint Backup=0x02000000u, FileInformation=4u;
  internal const uint Reparse=0x400u, Directory=0x10u;
  [DllImport("kernel32.dll",EntryPoint="CreateFileW",CharSet=CharSet.Unicode,SetLastError=true)] static extern SafeFileHandle CreateFileW(string path,uint access,uint share,IntPtr security,uint disposition,uint flags,IntPtr template);
  [DllImport("kernel32.dll",EntryPoint="GetFileInformationByHandle",SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle handle,out Information information);
  [DllImport("kernel32.dll",EntryPoint="GetFinalPathNameByHandleW",CharSet=CharSet.Unicode,SetLastError=true)] static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle,System.Text.StringBuilder value,uint length,uint flags);
  [DllImport("kernel32.dll",EntryPoint="GetFileAttributesW",CharSet=CharSet.Unicode,SetLastError=true)] static extern uint GetFileAttributesW(string path);
  [DllImport("kernel32.dll",EntryPoint="CreateDirectoryW",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool CreateDirectoryW(string path,ref SecurityAttributes security);
  [DllImport("kernel32.dll",EntryPoint="SetFileInformationByHandle",SetLastError=true)] static extern bool SetFileInformationByHandle(SafeFileHandle handle,int kind,ref Disposition information,uint size);
  [StructLayout(LayoutKind.Sequential)] struct Information { internal uint attributes;internal System.Runtime.InteropServices.ComTypes.FILETIME creation,access,write;internal uint volume,sizeHigh,sizeLow,links,indexHigh,indexLow; }
  [StructLayout(LayoutKind.Sequential)] struct SecurityAttributes { internal int length;internal IntPtr descriptor;internal int inherit; }
  [StructLayout(LayoutKind.Sequential)] struct Disposition { [MarshalAs(UnmanagedType.Bool)] internal bool delete; }
  static IOException Failure(string operation,string path){ return new IOException(operation+"："+path+"（"+new Win32Exception(Marshal.GetLastWin32Error()).Message+"）"); }
  /// <summary>
  /// Only the two listed error codes mean absent; any other failure throws, so an unreadable entry
  /// is never treated as missing.
  /// </summary>
  internal static bool Exists(string path){ uint value=GetFileAttributesW(path);if(value!=0xFFFFFFFFu)return true;int code=Marshal.GetLastWin32Error();if(code==2||code==3)return false;throw Failure("无法检查文件",path); }
  /// <summary>
  /// Opens the entry itself rather than a link target because of OpenReparse, then checks the
  /// opened object against the request: no reparse attribute, the directory flag must match the
  /// request, and a file must have exactly one link. It then compares the final path, with the
  /// "\\?\" prefix and trailing backslashes removed, with the requested path, ignoring case. A
  /// mapped drive or alias therefore resolves to a different string and is rejected. The handle is
  /// disposed on every failure and returned only after all checks pass.
  /// </summary>
  internal static SafeFileHandle Open(string path,bool directory,bool remove,bool replaceableRead=false){ SafeFileHandle h=CreateFileW(path,(directory?DirectoryAccess:Access)|(remove?0x00010000u:0),directory?Share|2u:replaceableRead?Share|4u:Share,IntPtr.Zero,OpenExisting,OpenReparse|(directory?Backup:0),IntPtr.Zero);if(h.IsInvalid){h.Dispose();throw Failure("无法安全打开",path);}try{Information info;if(!GetFileInformationByHandle(h,out info))throw Failure("无法核对文件身份",path);if((info.attributes&Reparse)!=0||((info.attributes&Directory)!=0)!=directory||(!directory&&info.links!=1))throw new IOException("不接受符号链接、重解析点、硬链接或特殊文件："+path);System.Text.StringBuilder builder=new System.Text.StringBuilder(1024);uint length=GetFinalPathNameByHandleW(h,builder,(uint)builder.Capacity,0);if(length==0||length>=builder.Capacity)throw Failure("无法核对真实路径",path);string actual=builder.ToString();if(actual.StartsWith(@"\\?\",StringComparison.Ordinal))actual=actual.Substring(4);string expected=path.TrimEnd('\\');if(!string.Equals(expected,actual.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))throw new IOException("不接受映射盘、路径别名或重定向路径："+path);return h;}catch{h.Dispose();throw;} }
  /// <summary>
  /// The rules are protected, so nothing is inherited from the parent, and only the owner SID and
  /// LocalSystem get full control, which is passed on to children. CreateDirectoryW fails if the
  /// path exists, so an existing folder is never adopted. The descriptor stays pinned until that
  /// call returns.
  /// </summary>
  internal static void NewPrivateDirectory(string path){ System.Security.AccessControl.DirectorySecurity acl=new System.Security.AccessControl.DirectorySecurity();SecurityIdentifier owner=new SecurityIdentifier(Product.Sid);acl.SetOwner(owner);acl.SetAccessRuleProtection(true,false);foreach(SecurityIdentifier sid in new[]{owner,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null)})acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid,System.Security.AccessControl.FileSystemRights.FullControl,System.Security.AccessControl.InheritanceFlags.ContainerInherit|System.Security.AccessControl.InheritanceFlags.ObjectInherit,System.Security.AccessControl.PropagationFlags.None,System.Security.AccessControl.AccessControlType.Allow));GCHandle descriptor=GCHandle.Alloc(acl.GetSecurityDescriptorBinaryForm(),GCHandleType.Pinned);try{SecurityAttributes attributes=new SecurityAttributes{length=Marshal.SizeOf(typeof(SecurityAttributes)),descriptor=descriptor.AddrOfPinnedObject(),inherit=0};if(!CreateDirectoryW(path,ref attributes))throw Failure("目标文件夹必须尚不存在，不能覆盖",path);}finally{descriptor.Free();} }
  /// <summary>
  /// Deny rules are allowed here; any Allow rule for a SID other than the owner or LocalSystem,
  /// inherited or explicit, rejects the folder, as does a change of owner or unprotected rules.
  /// </summary>
  internal static void AssertPrivateDirectory(string path){ System.Security.AccessControl.DirectorySecurity acl=System.IO.Directory.GetAccessControl(path);if(!acl.AreAccessRulesProtected||!acl.GetOwner(typeof(SecurityIdentifier)).Value.Equals(Product.Sid,StringComparison.Ordinal))throw new IOException("工具记录文件夹的所有者或隔离权限已改变，拒绝写入："+path);string system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null).Value;foreach(System.Security.AccessControl.FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier)))if(rule.AccessControlType==System.Security.AccessControl.AccessControlType.Allow&&rule.IdentityReference.Value!=Product.Sid&&rule.IdentityReference.Value!=system)throw new IOException("工具记录文件夹向其他用户开放了权限，拒绝写入："+path); }
  /// <summary>
  /// Marks the file behind this handle for deletion, so the object removed is the one already
  /// opened and checked, not whatever the path names later.
  /// </summary>
  internal static void Delete(SafeFileHandle handle,string path){ Disposition disposition=new Disposition{delete=true};if(!SetFileInformationByHandle(handle,(int)FileInformation,ref disposition,(uint)Marshal.SizeOf(typeof(Disposition))))throw Failure("无法删除已核实归属的文件",path); }
 }
 internal static class Paths {
  /// <summary>
  /// The (\.|$) tail also matches names with extensions, so "nul.txt" is rejected just like "NUL".
  /// </summary>
  static readonly Regex Reserved=new Regex("^(CON|PRN|AUX|NUL|CLOCK\\$|CONIN\\$|CONOUT\\$|COM[1-9¹²³]|LPT[1-9¹²³])(?:\\.|$)",RegexOptions.IgnoreCase);
  /// <summary>
  /// Checks a single name. Names ending in a space or dot are rejected because Windows trims those
  /// characters, which would let two names point to the same entry. Non-NFC text and control or
  /// format characters are refused too.
  /// </summary>
  internal static void Component(string part){ if(string.IsNullOrEmpty(part)||part.Length>120||part=="."||part==".."||part.EndsWith(" ",StringComparison.Ordinal)||part.EndsWith(".",StringComparison.Ordinal)||part.IndexOfAny(new[]{'<','>',':','"','/','\\','|','?','*'})>=0||part.Any(c=>char.IsControl(c)||char.GetUnicodeCategory(c)==System.Globalization.UnicodeCategory.Format)||!part.IsNormalized(System.Text.NormalizationForm.FormC)||Reserved.IsMatch(part))throw new IOException("路径含有上级目录、非法字符或 Windows 保留名称。"); }
  /// <summary>
  /// A trailing or doubled backslash yields an empty part that Component rejects; for example
  /// "C:\a\" fails. GetFullPath must return the input unchanged (ignoring case), so any form that
  /// normalization would rewrite is refused.
  /// </summary>
  internal static string Absolute(string value,bool driveRoot){ if(string.IsNullOrEmpty(value)||value.Length>240||!Regex.IsMatch(value,@"^[A-Za-z]:\\")||value.IndexOf('/')>=0)throw new IOException("只接受本机磁盘上不超过 240 字符的规范绝对路径；不能使用 UNC、设备路径或相对路径。");if(value.Length==3){if(!driveRoot)throw new IOException("不能使用磁盘根目录。");}else foreach(string part in value.Substring(3).Split('\\'))Component(part);string full=Path.GetFullPath(value);if(!string.Equals(full,value,StringComparison.OrdinalIgnoreCase))throw new IOException("不接受路径别名或上级目录。");return full; }
  /// <summary>
  /// The separator is required, so "C:\AB" is not inside "C:\A", while "C:\A" counts as inside
  /// itself.
  /// </summary>
  internal static bool Inside(string parent,string path){ string a=parent.TrimEnd('\\'),b=path.TrimEnd('\\');return string.Equals(a,b,StringComparison.OrdinalIgnoreCase)||b.StartsWith(a+"\\",StringComparison.OrdinalIgnoreCase); }
  internal static void FixedDisk(string path){ DriveInfo drive=new DriveInfo(Path.GetPathRoot(path));if(!drive.IsReady||drive.DriveType!=DriveType.Fixed||(drive.DriveFormat!="NTFS"&&drive.DriveFormat!="ReFS"))throw new IOException("请选择本机 NTFS/ReFS 固定磁盘，不接受网络盘、可移动盘或无权限保护的磁盘。"); }
  /// <summary>
  /// Missing folders, such as an unset ProgramW6432, are skipped instead of matching everything.
  /// </summary>
  internal static void NotSystem(string path){ foreach(string parent in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetEnvironmentVariable("ProgramW6432")})if(!string.IsNullOrEmpty(parent)&&Inside(parent,path))throw new IOException("不能把接入材料或工具记录写入系统程序目录。"); }
  /// <summary>
  /// Size is checked before copying and again afterwards, because a stream opened for replaceable
  /// reading may grow in between. With a maximum of 0, any non-empty file throws.
  /// </summary>
  internal static byte[] Read(string path,int maximum,bool replaceableRead=false){ using(CheckedFile file=new CheckedFile(path,false,replaceableRead)){ if(file.Stream.Length>maximum)throw new IOException("文件超过允许大小："+path);using(MemoryStream buffer=new MemoryStream()){file.Stream.CopyTo(buffer);if(buffer.Length>maximum)throw new IOException("文件在读取时超过允许大小。");return buffer.ToArray();}} }
  /// <summary>
  /// CreateNew refuses to overwrite. The parent chain stays pinned while the bytes are written, and
  /// Flush(true) pushes them to disk before the handle closes.
  /// </summary>
  internal static void WriteNew(string path,byte[] bytes){ Absolute(path,false);using(new DirectoryPins(Path.GetDirectoryName(path)))using(FileStream stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);} }
  /// <summary>
  /// Length is compared first so that a file of a different size is never read in full. The delete
  /// mark is set while the checked handle is still open.
  /// </summary>
  internal static void DeleteExact(string path,byte[] bytes){ using(CheckedFile file=new CheckedFile(path,true,false)){if(file.Stream.Length!=bytes.Length)throw new IOException("归属文件内容已变化，未删除："+path);using(MemoryStream buffer=new MemoryStream()){file.Stream.CopyTo(buffer);if(!Product.Equal(bytes,buffer.ToArray()))throw new IOException("归属文件内容已变化，未删除："+path);}NativeFiles.Delete(file.Stream.SafeFileHandle,path);} }
 }
 /// <summary>
 /// Holds a verified handle for every directory from the drive root down to the path. Handles are
 /// released in reverse order.
 /// </summary>
 internal sealed class DirectoryPins:IDisposable {
  internal readonly string Path; readonly List<SafeFileHandle> handles=new List<SafeFileHandle>();
  /// <summary>
  /// The drive root is allowed here. Each level is opened through NativeFiles.Open, so every
  /// ancestor is checked for links and aliases. If one level fails, the handles already taken are
  /// released before rethrowing.
  /// </summary>
  internal DirectoryPins(string path){ Path=Paths.Absolute(path,true);Paths.FixedDisk(path);string root=System.IO.Path.GetPathRoot(path);try{handles.Add(NativeFiles.Open(root,true,false,false));foreach(string part in path.Substring(root.Length).Split(new[]{'\\'},StringSplitOptions.RemoveEmptyEntries)){root=System.IO.Path.Combine(root,part);handles.Add(NativeFiles.Open(root,true,false,false));}}catch{Dispose();throw;} }
  public void Dispose(){ for(int i=handles.Count-1;i>=0;i--)handles[i].Dispose();handles.Clear(); }
 }
 /// <summary>
 /// A read stream over one verified file whose parent directories stay pinned until disposal.
 /// </summary>
 internal sealed class CheckedFile:IDisposable {
  readonly DirectoryPins parent;internal readonly FileStream Stream;
  /// <summary>
  /// The parents are pinned before the file is opened; on failure both are released in reverse
  /// order.
  /// </summary>
  internal CheckedFile(string path,bool remove,bool replaceableRead=false){Paths.Absolute(path,false);parent=new DirectoryPins(System.IO.Path.GetDirectoryName(path));SafeFileHandle handle=null;try{handle=NativeFiles.Open(path,false,remove,replaceableRead);Stream=new FileStream(handle,FileAccess.Read);}catch{if(handle!=null)handle.Dispose();parent.Dispose();throw;}}
  public void Dispose(){ if(Stream!=null)Stream.Dispose();parent.Dispose(); }
 }
 /// <summary>
 /// Creates a new owner-only folder and writes files into it that did not exist before.
 /// </summary>
 internal sealed class PrivateDirectory:IDisposable {
  readonly DirectoryPins parent,self;internal readonly string Path;
  /// <summary>
  /// NewPrivateDirectory fails if the folder exists, so an instance always owns a folder it created
  /// itself.
  /// </summary>
  internal PrivateDirectory(string path){Path=Paths.Absolute(path,false);Paths.NotSystem(path);parent=new DirectoryPins(System.IO.Path.GetDirectoryName(path));try{NativeFiles.NewPrivateDirectory(path);self=new DirectoryPins(path);}catch{parent.Dispose();throw;}}
  /// <summary>
  /// The name must be a single valid component. WriteNew refuses existing files, so each name can
  /// be written only once.
  /// </summary>
  internal void Write(string name,byte[] bytes){Paths.Component(name);Paths.WriteNew(System.IO.Path.Combine(Path,name),bytes);}
  internal void Text(string name,string text){Write(name,Product.Utf8.GetBytes(text));}
  public void Dispose(){if(self!=null)self.Dispose();parent.Dispose();}
 }
 /// <summary>
 /// Keeps one record file in a private folder. A lock file opened with FileShare.None keeps a
 /// second instance out while this one is alive.
 /// </summary>
 internal sealed class RecordFile:IDisposable {
  readonly DirectoryPins pins;readonly FileStream lease;internal readonly string Directory,File;byte[] previous;
  /// <summary>
  /// A missing directory is created while its parent is pinned, and then its permissions are
  /// checked even when it already existed. An existing lock file is read with a maximum of 0, so it
  /// must be a plain, empty, checked file. The current record, up to 64 KiB, is kept as a snapshot
  /// for the comparison in Save.
  /// </summary>
  internal RecordFile(string directory,string file){Directory=Paths.Absolute(directory,false);Paths.Component(file);Paths.NotSystem(directory);using(new DirectoryPins(System.IO.Path.GetDirectoryName(directory))){if(!NativeFiles.Exists(directory))NativeFiles.NewPrivateDirectory(directory);}pins=new DirectoryPins(directory);try{NativeFiles.AssertPrivateDirectory(directory);string operation=System.IO.Path.Combine(directory,"操作锁");if(NativeFiles.Exists(operation))Paths.Read(operation,0);lease=new FileStream(operation,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);File=System.IO.Path.Combine(directory,file);previous=NativeFiles.Exists(File)?Paths.Read(File,65536):null;}catch{if(lease!=null)lease.Dispose();pins.Dispose();throw;}}
  internal string Read(){ return previous==null?null:Product.Utf8.GetString(previous); }
  /// <summary>
  /// The bytes are written to a new temporary file in the same folder and then moved or replaced
  /// over the record. Before that, the folder permissions are checked again, and the file on disk
  /// must match the snapshot, or still be absent if no record existed before. The snapshot is
  /// updated only after the switch succeeds. On failure the temporary file is kept, and its path is
  /// reported.
  /// </summary>
  internal void Save(object value){byte[] bytes=Product.Utf8.GetBytes(Json.Encode(value,131072)+"\r\n");if(bytes.Length>65536)throw new IOException("工具记录超过大小限制。");NativeFiles.AssertPrivateDirectory(Directory);if(previous==null&&NativeFiles.Exists(File))throw new IOException("工具记录被其他操作创建，未覆盖。");if(previous!=null&&!Product.Equal(previous,Paths.Read(File,65536)))throw new IOException("工具记录在操作期间被修改，未覆盖。");string temporary=System.IO.Path.Combine(Directory,".写入-"+Guid.NewGuid().ToString("D"));Paths.WriteNew(temporary,bytes);try{if(previous==null)System.IO.File.Move(temporary,File);else System.IO.File.Replace(temporary,File,null);previous=bytes;}catch(Exception error){throw new IOException("工具记录未能原子保存；已保留待核对文件 "+temporary+"。不要据此认为系统操作已回退："+error.Message,error);}}
  public void Dispose(){if(lease!=null)lease.Dispose();pins.Dispose();}
 }
 internal static class Der {
  /// <summary>
  /// Lengths below 128 use one byte; longer lengths are written big-endian behind 0x80 plus the
  /// byte count. For 300 content bytes the header is tag, 0x82, 0x01, 0x2C.
  /// </summary>
  internal static byte[] Tag(byte tag,params byte[][] values){ byte[] content=values.SelectMany(v=>v).ToArray();List<byte> output=new List<byte>{tag};if(content.Length<128)output.Add((byte)content.Length);else{List<byte> length=new List<byte>();for(int remaining=content.Length;remaining>0;remaining>>=8)length.Insert(0,(byte)remaining);output.Add((byte)(0x80|length.Count));output.AddRange(length);}output.AddRange(content);return output.ToArray(); }
  /// <summary>
  /// Leading zeros are stripped, keeping at least one byte, and a zero is added back if the high
  /// bit is set, so the value stays positive. For example, {0,0,0x85} becomes 02 02 00 85.
  /// </summary>
  static byte[] Integer(byte[] bytes){ int first=0;while(first<bytes.Length-1&&bytes[first]==0)first++;byte[] value=bytes.Skip(first).ToArray();if(value.Length==0)value=new byte[1];if((value[0]&0x80)!=0)value=new byte[1].Concat(value).ToArray();return Tag(0x02,value); }
  /// <summary>
  /// Writes version zero, then the key parameters in the order shown. The private arrays taken from
  /// the export are cleared afterwards, but the returned encoding still contains them.
  /// </summary>
  internal static byte[] PrivateKey(System.Security.Cryptography.RSA rsa){ var p=rsa.ExportParameters(true);try{return Tag(0x30,Integer(new byte[]{0}),Integer(p.Modulus),Integer(p.Exponent),Integer(p.D),Integer(p.P),Integer(p.Q),Integer(p.DP),Integer(p.DQ),Integer(p.InverseQ));}finally{foreach(byte[] value in new[]{p.D,p.P,p.Q,p.DP,p.DQ,p.InverseQ})if(value!=null)Array.Clear(value,0,value.Length);} }
  /// <summary>
  /// Reads one element at index and moves index past it, returning the element with or without its
  /// header. Long-form lengths may use one to three bytes, may not start with zero and must be at
  /// least 0x80. So "81 05" is rejected, and "82 01 2C" gives 300.
  /// </summary>
  static byte[] Element(byte[] bytes,ref int index,byte tag,bool includeTag){ int start=index;if(index+2>bytes.Length||bytes[index++]!=tag)throw new IOException("证书 DER 结构无效。");int length=bytes[index++];if((length&0x80)!=0){int count=length&0x7F;length=0;if(count==0||count>3||index+count>bytes.Length||bytes[index]==0)throw new IOException("证书 DER 长度无效。");for(int i=0;i<count;i++)length=(length<<8)|bytes[index++];if(length<0x80)throw new IOException("证书 DER 长度不是最短形式。");}if(length<0||index+length>bytes.Length)throw new IOException("证书 DER 长度越界。");int contentStart=index;index+=length;return bytes.Skip(includeTag?start:contentStart).Take(includeTag?index-start:length).ToArray(); }
  /// <summary>
  /// Malformed DER throws, while a mismatch returns false. The outer sequence must use up all of
  /// raw, and its three elements must use up the certificate. The signed body is kept with its
  /// header, and the algorithm element must equal the fixed bytes exactly. The bit string's first
  /// byte must be zero and is dropped before the signature is checked with SHA-256 and PKCS#1
  /// padding.
  /// </summary>
  internal static bool VerifyCertificate(byte[] raw,System.Security.Cryptography.RSA publicKey){ int index=0;byte[] certificate=Element(raw,ref index,0x30,false);if(index!=raw.Length)return false;int inner=0;byte[] body=Element(certificate,ref inner,0x30,true),algorithm=Element(certificate,ref inner,0x30,true),expected=new byte[]{0x30,0x0D,0x06,0x09,0x2A,0x86,0x48,0x86,0xF7,0x0D,0x01,0x01,0x0B,0x05,0x00},signature=Element(certificate,ref inner,0x03,false);return Product.Equal(algorithm,expected)&&inner==certificate.Length&&signature.Length>1&&signature[0]==0&&publicKey.VerifyData(body,signature.Skip(1).ToArray(),System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.RSASignaturePadding.Pkcs1); }
 }
}
