/*
 * Checks for and hands off software updates when this computer is set up as a client. The
 * constructor works out the program, root and config paths from where the executable sits, and
 * turns updates on only if a role file says so. Check asks the current company for its update
 * source, confirms that it belongs to that company, and pipes it to a Node agent bundled with the
 * program. That agent's JSON reply can then be passed to Launch. Launch checks the helper's
 * location and hash, starts it, and waits for it to confirm it has taken over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
namespace SolviRel.Client {
internal sealed class ClientUpdates { readonly string program,root,config; internal readonly bool Enabled;
 /// <summary>
 /// The program directory is the parent of the executable's folder, and root is one level above
 /// that. For X\A\B\app.exe, program is X\A and root is X. Enabled stays false when isolated is set
 /// or the role file is missing.
 /// </summary>
 internal ClientUpdates(bool isolated) { program=Directory.GetParent(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath)).FullName; root=Directory.GetParent(program).FullName; config=Path.Combine(root,"配置","config.json"); string mode=Path.Combine(root,"配置","电脑角色.json"); if(!isolated && File.Exists(mode)) Enabled=GarriRex.Json.String(GarriRex.Json.Object(GarriRex.Product.Utf8.GetString(GarriRex.Paths.Read(mode,2048,false)),65536),"mode")=="client"; }
 /// <summary>
 /// The HTTP response may be up to 2 MiB, and the agent's output is parsed with a 64 KiB limit. The
 /// serverId check stops an update source from another company from reaching the agent.
 /// NODE_OPTIONS and NODE_PATH are removed so inherited settings cannot change how node loads the
 /// agent. Standard output and error are both read while waiting for exit, so neither pipe can fill
 /// up and block the agent. If the agent runs past 10 minutes it is killed. A nonzero exit throws
 /// the agent's error text, or a generic message when that text is empty.
 /// </summary>
 internal async Task<Dictionary<string,object>> Check(SavedCompany company) { string request=await Task.Run(()=>ClientHttp.Get(company,"/api/desktop/update-source",null,2097152)); var package=GarriRex.Json.Object(request,2097152); if(GarriRex.Json.String(package,"serverId")!=company.serverId) throw new IOException("软件更新来源不是当前公司。"); string node=Path.Combine(program,"runtime","node.exe"); var info=new ProcessStartInfo(node,"--disable-warning=ExperimentalWarning "+ GarriRex.Arguments.Quote(Path.Combine(program,"updates","desktop-agent.cjs"))+" check --program "+GarriRex.Arguments.Quote(program)+" --config "+GarriRex.Arguments.Quote(config)) { UseShellExecute=false, CreateNoWindow=true, WorkingDirectory=program, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true, StandardOutputEncoding=GarriRex.Product.Utf8, StandardErrorEncoding=GarriRex.Product.Utf8 }; info.EnvironmentVariables.Remove("NODE_OPTIONS"); info.EnvironmentVariables.Remove("NODE_PATH"); using(Process process=Process.Start(info)) { var input=GarriRex.Product.Utf8.GetBytes(request); process.StandardInput.BaseStream.Write(input,0,input.Length); process.StandardInput.Close(); var output=process.StandardOutput.ReadToEndAsync(); var error=process.StandardError.ReadToEndAsync(); if(!await Task.Run(()=>process.WaitForExit(600000))) { process.Kill(); throw new IOException("软件下载超时，现有程序仍保留。"); } string text=await output; string errorText=await error; if(process.ExitCode!=0) throw new IOException(string.IsNullOrWhiteSpace(errorText)?"软件更新准备失败。":errorText); return GarriRex.Json.Object(text,65536); } }
 /// <summary>
 /// jobId must be a UUID, the hash must be a SHA-256 value, and helper must be an absolute path.
 /// The helper must sit at root\更新\client-runtime\releases\&lt;release&gt;\desktop\应用程序更新.exe. Its
 /// whole file is read and hashed before it starts. The parent id and the UTC start ticks let the
 /// helper identify this exact process. One newline-terminated apply command is sent. Only the
 /// reply line {"ready":true} within 15 seconds counts as success; anything else throws.
 /// </summary>
 internal async Task Launch(Dictionary<string,object> update) { string jobId=GarriRex.Json.String(update,"jobId"),helper=GarriRex.Json.String(update,"helper"),hash=GarriRex.Json.String(update,"helperSha256"); GarriRex.Product.Uuid(jobId); GarriRex.Product.Sha256(hash); GarriRex.Paths.Absolute(helper,false); string package=Directory.GetParent(Path.GetDirectoryName(helper)).FullName; if(Path.GetFileName(helper)!="应用程序更新.exe" || Path.GetFileName(Path.GetDirectoryName(helper))!="desktop" || Directory.GetParent(package).FullName!=Path.Combine(root,"更新","client-runtime","releases")) throw new IOException("员工更新助手不属于此安装。"); using(var helperFile=new GarriRex.CheckedFile(helper,false,false)) { var bytes=new byte[(int)helperFile.Stream.Length]; int offset=0; while(offset<bytes.Length) { int read=helperFile.Stream.Read(bytes,offset,bytes.Length-offset); if(read==0) throw new IOException("更新助手读取不完整。"); offset+=read; } if(GarriRex.Product.Hash(bytes)!=hash) throw new IOException("员工更新助手发生变化。"); } var parent=Process.GetCurrentProcess(); var info=new ProcessStartInfo(helper,"--client --program "+GarriRex.Arguments.Quote(program)+" --config "+GarriRex.Arguments.Quote(config)+" --job "+jobId+" --parent "+parent.Id+" --parent-start "+parent.StartTime.ToUniversalTime().Ticks) { UseShellExecute=false, WorkingDirectory=Path.GetDirectoryName(helper), RedirectStandardInput=true, RedirectStandardOutput=true, StandardOutputEncoding=GarriRex.Product.Utf8 }; using(Process process=Process.Start(info)) { var command=GarriRex.Product.Utf8.GetBytes(GarriRex.Json.Encode(new {command="apply",protocol=1,jobId},131072)+"\n"); process.StandardInput.BaseStream.Write(command,0,command.Length); process.StandardInput.BaseStream.Flush(); var line=process.StandardOutput.ReadLineAsync(); if(await Task.WhenAny(line,Task.Delay(15000))!=line || await line!="{\"ready\":true}") throw new IOException("更新助手未确认接管，业务窗口仍保留。"); } }
}
}
