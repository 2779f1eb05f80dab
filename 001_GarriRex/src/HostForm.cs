/*
 * Runs the Windows Forms wizard that lets other office computers reach this host over the LAN. It
 * has two layouts: a beginner layout with a single confirmation box, and a full layout with a
 * network adapter list, three consent check boxes and a folder for the employee access package.
 * Each action runs inside the base class's Run. It re-reads the core status and the journaled
 * HostState, then lets HostWorkflow carry out or undo the phases. ExitCode stays 1 unless a final
 * read-back satisfies HostWorkflow.ResumeExitCode, and the host window relies on that code.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace GarriRex {
 /// <summary>
 /// The share directory is only ever offered as a new GUID-named child of the chosen parent folder,
 /// so an existing folder is never picked as the package folder.
 /// </summary>
 internal sealed class HostForm:WizardForm {
  /// <summary>
  /// status and state are replaced by every RefreshStatus, Enable and Disable run. office is set
  /// only by beginner detection, and is cleared on each refresh.
  /// </summary>
  readonly ICoreLan core; readonly bool beginner,firstSetup; OfficeSelection office; LanStatus status; HostState state; readonly ComboBox adapter=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=700};readonly CheckBox domain=new CheckBox{Text="同时允许公司域网络",AutoSize=true},drafts=new CheckBox{Text="已确认所有员工草稿已同步或导出，主机已停止",AutoSize=true},firewall=new CheckBox{Text="同意经 Windows 授权，仅为所选办公室子网添加窄范围防火墙规则",AutoSize=true},trust=new CheckBox{Text="同意为主机当前 Windows 用户添加并信任本次生成的 CA 证书",AutoSize=true};readonly TextBox share=new TextBox{ReadOnly=true,Width=560};readonly Label context,completion;readonly Button start,disable,open,close;internal int ExitCode{get;private set;}
  internal HostForm(ICoreLan core):this(core,false){}
  /// <summary>
  /// ExitCode starts at 1, so closing before any confirmed success reports failure.
  /// </summary>
  internal HostForm(ICoreLan core,bool beginner,bool firstSetup=false):base(beginner?"园区租赁 · 其他电脑连接":"园区租赁 · 局域网配置"){this.core=core;this.beginner=beginner;this.firstSetup=firstSetup;ExitCode=1;if(beginner){Size=new Size(800,620);MinimumSize=new Size(750,570);}
   Row(LabelText(beginner?"让办公室的其他电脑连接":"让同一办公室电脑安全使用原来的账套",true),false);Row(LabelText(beginner?"设置完成后，同事可在软件中搜索主机并申请加入。":"建议在路由器为主机保留固定 IP。更换地址前先同步或导出员工草稿；证书一年到期后需停用、重新配置并发送新接入包。",false),false);context=LabelText("正在检查连接……",false);Row(context,false);
   // The open button pins the share directory while it starts the Windows directory's explorer.exe
   // on it. It refuses to run until the journal marks the share as ready.
   if(!beginner){Row(adapter,false);Row(domain,false);Row(drafts,false);Row(firewall,false);Row(trust,false);}var pick=Button("选择接入包父目录",(_,__)=>{using(var picker=new FolderBrowserDialog{Description="选择父目录，用于新建员工接入文件夹",ShowNewFolderButton=false})if(picker.ShowDialog(this)==DialogResult.OK)share.Text=System.IO.Path.Combine(picker.SelectedPath,"员工电脑接入-"+Guid.NewGuid().ToString("D"));},true);if(!beginner)Row(Buttons(share,pick),false);Row(Output,true);start=Button(beginner?"开始设置":"启用 / 重试未完成步骤",async(_,__)=>await Enable(),true);disable=Button(beginner?"关闭同事连接":"停用并恢复原本机配置",async(_,__)=>await Disable(),true);open=Button("打开员工接入文件夹",(_,__)=>{try{if(state==null||!state.shareReady)throw new System.IO.IOException("尚未完成接入目录。");using(new DirectoryPins(state.shareDirectory))System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"),Arguments.Quote(state.shareDirectory)){UseShellExecute=true});}catch(Exception ex){Output.Text=ex.Message;}},true);
   if(beginner)Row(Buttons(start,Button("重新检测",async(_,__)=>await RefreshStatus(),true),disable),false);else{Row(Buttons(start,disable,Button("只读刷新",async(_,__)=>await RefreshStatus(),true),open),false);}
   close=Button("关闭（主机保持停止）",(_,__)=>Close(),false);Row(Buttons(close),false);completion=LabelText("状态尚未确认，关闭后主机将保持停止。",false);Row(completion,false);
   // The status check first runs when the form is shown, not in the constructor.
   Row(LabelText(beginner?"仅在公司的办公网络使用。":"设置完成后请关闭向导，让主机恢复运行，再由员工验证连接并登录。",false),false);Actions.AddRange(new Control[]{adapter,domain,drafts,firewall,trust,share});Shown+=async(_,__)=>await RefreshStatus();}
  /// <summary>
  /// Returns null when the journal directory or state.json is missing. Otherwise it pins the
  /// directory, requires it to be private, and reads at most 64 KiB. The decoded state must then
  /// pass Validate against the current status before it is returned.
  /// </summary>
  static HostState LoadState(LanStatus status){string d=HostState.JournalDirectory(status.configFile),f=System.IO.Path.Combine(d,"state.json");if(!NativeFiles.Exists(d))return null;using(new DirectoryPins(d)){NativeFiles.AssertPrivateDirectory(d);if(!NativeFiles.Exists(f))return null;var value=Json.Decode<HostState>(Product.Utf8.GetString(Paths.Read(f,64*1024,false)),64*1024);value.Validate(status);return value;}}
  /// <summary>
  /// The adapter list is rebuilt on every call. The previous choice is matched again by address and
  /// prefix length, and the only entry is picked when there is exactly one. While a state exists
  /// whose core configuration is not restored, the selection is forced to the journaled firewall
  /// address so a resumed run keeps its subnet.
  /// </summary>
  void Display(){if(status==null)return;context.Text=beginner?(office==null?"":"当前网络："+office.name):("账套："+(status.serverId??"未初始化")+"\r\n配置："+status.configFile+"\r\n最近查询来源："+status.sourceOrigin+(status.addressChanged?"  【地址已变化，须先停用后重配】":""));var oldChoice=adapter.SelectedItem as InterfaceChoice;adapter.Items.Clear();adapter.Items.AddRange(status.interfaces.Cast<object>().ToArray());if(oldChoice!=null)adapter.SelectedItem=status.interfaces.FirstOrDefault(value=>value.address==oldChoice.address&&value.prefixLength==oldChoice.prefixLength);if(adapter.SelectedIndex<0&&status.interfaces.Length==1)adapter.SelectedIndex=0;if(state!=null){share.Text=state.shareDirectory;domain.Checked=state.firewall.includeDomain;if(!state.coreRestored)adapter.SelectedItem=status.interfaces.FirstOrDefault(value=>value.address==state.firewall.address&&value.prefixLength==state.firewall.prefixLength);}UpdateButtons();}
  /// <summary>
  /// Returns early while start is still null. ready means a confirmed success is waiting for the
  /// host restart with no recorded error. canDisable also covers a leftover recovery record or an
  /// unfinished or failed journal. Example: in beginner mode with ready true, start is disabled and
  /// its text reads as finished.
  /// </summary>
  protected override void UpdateButtons(){if(start==null)return;if(Busy){close.Enabled=false;close.Text="等待设置完成";if(beginner)completion.Text="";return;}close.Enabled=true;bool ready=ExitCode==0&&status!=null&&status.lanEnabled&&state!=null&&state.phase=="awaiting-host-restart"&&state.lastError==null,canDisable=status!=null&&(status.lanEnabled||status.recoveryAvailable||(state!=null&&(state.phase!="disabled"||state.lastError!=null)));start.Enabled=!Busy&&!(beginner&&ready)&&status!=null&&status.initialized&&!status.addressChanged&&(!beginner||office!=null||(state!=null&&state.phase!="disabled"))&&(state==null||!state.coreRestored||state.phase=="disabled");disable.Enabled=Busy?false:canDisable;if(beginner){disable.Visible=canDisable;start.Text=ready?"已完成设置":(state!=null&&state.phase!="disabled"?"重试设置":"开始设置");}open.Enabled=!Busy&&state!=null&&state.shareReady;adapter.Enabled=!Busy&&(state==null||state.coreRestored);domain.Enabled=adapter.Enabled;close.Text=ExitCode==0?"关闭返回主机":"关闭（主机保持停止）";completion.Text=ExitCode==0?(state!=null&&state.phase=="awaiting-host-restart"?"下一步：关闭返回主机 → 由主机窗口恢复运行 → 把完整员工接入文件夹发给同网电脑验证。本向导不自行启动主机。":"关闭返回主机后，由父窗口恢复原本机运行。本次没有确认启用局域网，不应把旧接入包当成当前可用入口。"):"本次状态未确认或操作未全部完成；关闭将返回非零退出码，主机保持停止。请重试未完成步骤，或确认草稿后停用恢复，再返回主机。";if(beginner){close.Text=ExitCode==0?"返回主机":"关闭，稍后重试";completion.Text=ExitCode==0?(status!=null&&status.lanEnabled?"同事安装时选择“加入已有公司”，然后搜索主机；在“系统管理 → 连接同事电脑”核对配对码。":"也可以稍后设置，先使用这台电脑记账。"):"设置尚未完成。请重试；仍失败时请联系维护人员。";}}
  /// <summary>
  /// ExitCode is reset before the run, so any exception thrown inside it leaves the nonzero code in
  /// place.
  /// </summary>
  async System.Threading.Tasks.Task RefreshStatus(){ExitCode=1;await Run(()=>{ReportProgress("正在检查当前设置……");status=core.Status();state=LoadState(status);office=null;var text=beginner?"点击“开始设置”。出现 Windows 提示时，请在提示窗口中确认。":(state==null?"状态只读查询完成。请选择检测到的办公室网卡并逐项确认。":state.Summary());if(!status.initialized)text+="\r\n请先返回软件，创建管理员账号。";if(status.interfaces.Length==0)text+=beginner?"\r\n未检测到办公网络，请先连接公司的网络。":"\r\n没有可用的 RFC1918 办公网卡；请先连入可信办公室网络。";if(status.addressChanged)text+=beginner?"\r\n网络已变化。请让同事同步或导出未同步工作，再关闭同事连接并重新设置。":"\r\nDHCP 地址或网段已变化：不要改旧网址清草稿，请先确认同步/导出，再停用后重配。";
   // Once a certificate exists, the connection is required to still match while the core is not
   // restored. During awaiting-host-restart, the firewall state is also checked through
   // WindowsNetworkGate. All of this happens before ExitCode is recomputed.
   if(state!=null&&state.certificateReady){var connection=state.ReadConnection();if(!beginner)text+="\r\n\r\nCA SHA-256（请独立核对）：\r\n"+connection.Fingerprint();if(!state.coreRestored)connection.RequireCurrent();if(state.phase=="awaiting-host-restart")new WindowsNetworkGate().RequireTrusted(state.firewall);}
   // The office network is detected only in beginner mode, and only when nothing is enabled, no
   // recovery is pending and no active journal exists. Otherwise office stays null.
   ExitCode=HostWorkflow.ResumeExitCode(status,state);if(beginner&&ExitCode==0&&status.lanEnabled)text="同事连接已设置，请返回软件核对同事的配对申请。";if(beginner&&status.initialized&&!status.lanEnabled&&!status.recoveryAvailable&&(state==null||state.phase=="disabled")){ReportProgress("正在识别办公室网络……");office=OfficeNetwork.Detect(status);}return text;});Display();}
  /// <summary>
  /// The reminder to sync and export work is left out on a first setup.
  /// </summary>
  internal static string OfficeConsent(string name,bool firstSetup)=>"确认“"+name+"”是公司的办公网络吗？\r\n\r\n允许其他电脑连接，并为当前 Windows 用户添加并信任本软件的安全证书。\r\n若需改为“专用网络”，原有文件共享也可能随之开启。"+(firstSetup?"":"\r\n\r\n请先让同事保存并同步工作；未同步内容请先导出。")+"\r\n\r\n公共场所网络请选“否”。";
  /// <summary>
  /// Maps the journal phase to progress text. Only the six setup phases are numbered, and any
  /// unknown phase falls to a generic saving message.
  /// </summary>
  internal static string PhaseText(string phase){switch(phase){case"checking-office-network":return"1/6 检查办公网络；出现 Windows 授权时请确认。";case"creating-certificate":return"2/6 正在准备安全连接……";case"configuring-https":return"3/6 正在保存连接设置……";case"firewall":return"4/6 允许其他电脑连接；出现 Windows 授权时请确认。";case"host-user-trust":return"5/6 等待 Windows 的“安全警告”确认。";case"public-handoff":return"6/6 正在完成连接设置……";case"awaiting-host-restart":return"正在确认设置结果……";case"restoring-original-configuration":return"正在恢复原来的连接设置……";case"disabled":return"正在确认撤销结果……";default:return"正在保存当前步骤……";}}
  /// <summary>
  /// In beginner mode, the domain profile is included only when the detected office network's
  /// category equals the domain profile. The dialog's default button is No.
  /// </summary>
  async System.Threading.Tasks.Task Enable(){if(!beginner&&(!drafts.Checked||!firewall.Checked||!trust.Checked)){Output.Text="请先逐项确认草稿/主机停止、防火墙授权以及主机当前用户证书信任。";return;}var selected=beginner?office?.choice:(adapter.SelectedItem as InterfaceChoice);bool includeDomain=beginner?(office!=null&&office.identity.category==GarriRexHost.DomainProfile):domain.Checked;var chosenShare=beginner?null:share.Text;if(beginner){var name=office==null?"原来的办公室连接":office.name;bool firstTime=firstSetup&&status!=null&&!status.lanEnabled&&!status.recoveryAvailable&&state==null;if(MessageBox.Show(this,OfficeConsent(name,firstTime),"确认办公网络",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;}
   // original is the serialized state as it was loaded, kept for the concurrency check below. The
   // run is refused when there is no active journal but the core is already enabled or holds a
   // recovery record, because that configuration has no matching owner record.
   ExitCode=1;await Run(()=>{ReportProgress("正在检查设置……");status=core.Status();var existing=LoadState(status);var original=existing==null?null:Json.Encode(existing,128*1024);if((existing==null||existing.phase=="disabled")&&(status.lanEnabled||status.recoveryAvailable))throw new System.IO.IOException("主机已有恢复记录，但本向导缺少对应归属，请先由维护人员核对并停用原连接配置。");
    // A new state is built when there is no journal or the old one is disabled. Resuming keeps the
    // existing state, but choosing a different share folder resets shareReady so the package is
    // produced again.
    if(existing==null||existing.phase=="disabled"){if(selected==null)throw new System.IO.IOException("请选择连接办公室网络的网卡。");state=HostState.New(status,selected,includeDomain);if(beginner){if(office==null)throw new System.IO.IOException("尚未安全确认办公室连接，请点击重新检测。");state.firewall.officeNetwork=office.identity;state.firewall.Validate();}if(!string.IsNullOrWhiteSpace(chosenShare)&&(existing==null||chosenShare!=existing.shareDirectory))state.shareDirectory=Paths.Absolute(chosenShare,false);}else{state=existing;if(!string.IsNullOrWhiteSpace(chosenShare)&&chosenShare!=state.shareDirectory){state.shareDirectory=Paths.Absolute(chosenShare,false);state.shareReady=false;}}
    state.CheckDestinations(status);using(var journal=new RecordFile(HostState.JournalDirectory(status.configFile),"state.json")){
     // A file that is missing on both sides compares as null equal to null. Any other difference
     // means another window has written the journal since it was loaded, and the run stops before
     // overwriting it.
     var currentBytes=journal.Read();var current=currentBytes==null?null:Json.Encode(Json.Decode<HostState>(currentBytes,64*1024),128*1024);if(current!=original)throw new System.IO.IOException("另一向导窗口已更新归属记录；请刷新后重试，未覆盖。");
     // A state from a different run is archived under its runId. An existing archive must match
     // byte for byte or the run stops; a new archive is written only when none exists.
     if(existing!=null&&existing.runId!=state.runId){var archive=System.IO.Path.Combine(journal.Directory,"已停用-"+existing.runId+".json");var expected=Product.Utf8.GetBytes(Json.Encode(existing,128*1024)+"\r\n");if(!NativeFiles.Exists(archive))Paths.WriteNew(archive,expected);else if(!Product.Equal(Paths.Read(archive,64*1024,false),expected))throw new System.IO.IOException("旧向导归属存档已变化，未覆盖。");}
     // The state is journaled before any effect runs, and again after each phase via
     // the save action, so an interrupted run resumes from the last saved phase. The consents are
     // the three check boxes, or the confirmation box in the simple window; the host window
     // restarts the host after this wizard closes.
     journal.Save(state);HostWorkflow.Continue(state,new WindowsHostEffects(core,new CurrentUserTrustStore(ConfirmOnUi)),beginner||drafts.Checked,beginner||firewall.Checked,beginner||trust.Checked,()=>{journal.Save(state);ReportProgress(PhaseText(state.phase));});
    }status=core.Status();var text=beginner?"连接已准备。让同事打开软件搜索主机，再到“系统管理 → 连接同事电脑”核对配对码。":state.Summary()+"\r\n\r\nCA SHA-256（供员工独立核对）：\r\n"+state.ReadConnection().Fingerprint()+"\r\n\r\n请关闭返回主机，等待主机恢复；再把完整员工接入文件夹发给员工。";if(HostWorkflow.ResumeExitCode(status,state)!=0)throw new System.IO.IOException("操作后回读状态尚不满足恢复主机条件；关闭后主机将保持停止，请刷新核对。\r\n"+state.Summary());ExitCode=0;return text;});Display();if(beginner&&ExitCode==0&&status!=null&&status.lanEnabled)Close();}
  /// <summary>
  /// In full mode, the same three check boxes must be ticked before the undo can start.
  /// </summary>
  async System.Threading.Tasks.Task Disable(){if(!beginner&&(!drafts.Checked||!firewall.Checked||!trust.Checked)){Output.Text="停用也会改变浏览器来源。须先确认草稿已同步/导出和主机已停止，并明确同意只撤销自有规则与自有信任。";return;}
   // With no journal, only core.Disable is called. Firewall rules and certificates are left
   // untouched because nothing proves this tool added them.
   if(MessageBox.Show(this,beginner?"关闭后，同事将暂时无法连接。请先让同事同步或导出未同步工作。\r\n\r\n只移除本程序新增的连接规则和证书，账号、账本及办公网络类型不变。员工电脑的图标和证书需在员工电脑上移除。":"确认恢复原本机网址？所有设备须先同步或导出草稿。\r\n只删除本工具可证明新增且完整匹配的规则/主机用户证书。员工电脑须各自撤销。保留账本、备份、原配置、证书与接入包。","明确停用局域网",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;ExitCode=1;await Run(()=>{status=core.Status();state=LoadState(status);if(state==null){if(!status.recoveryAvailable&&!status.lanEnabled)throw new System.IO.IOException("没有可恢复的本工具配置。");core.Disable();status=core.Status();ExitCode=HostWorkflow.ResumeExitCode(status,null);if(ExitCode!=0)throw new System.IO.IOException("恢复后回读状态不完整，主机将保持停止；没有删除任何归属不明的规则或证书。");return"原本机网络配置已恢复。\r\n缺少当前用户的向导归属记录：没有删除任何防火墙规则或证书。请维护人员核对原操作用户与记录，不能假定清理完成。";}
    // Disabling goes ahead only if the journal on disk still equals the state loaded in this Run.
    // The consents are the check boxes, or the confirmation box in the simple window; Disable
    // skips what an earlier attempt finished, so a half-finished disable can be retried.
    using(var journal=new RecordFile(HostState.JournalDirectory(status.configFile),"state.json")){var current=journal.Read();if(current==null||Json.Encode(Json.Decode<HostState>(current,64*1024),128*1024)!=Json.Encode(state,128*1024))throw new System.IO.IOException("另一向导窗口已更新归属记录；请刷新后重试，未覆盖。");HostWorkflow.Disable(state,new WindowsHostEffects(core,new CurrentUserTrustStore(ConfirmOnUi)),beginner||drafts.Checked,beginner||(firewall.Checked&&trust.Checked),()=>{journal.Save(state);ReportProgress(PhaseText(state.phase));});}
    // Success is reported only after a fresh status read satisfies ResumeExitCode. Otherwise
    // ExitCode stays 1.
    status=core.Status();if(HostWorkflow.ResumeExitCode(status,state)!=0)throw new System.IO.IOException("恢复后回读状态不完整，主机将保持停止，请刷新核对。\r\n"+state.Summary());ExitCode=0;return beginner?"同事连接已关闭，返回软件可继续在这台电脑记账。":state.Summary()+"\r\n\r\n请关闭返回主机。员工电脑的证书/入口需用各自接入工具撤销；预先存在的信任与规则会保留。";});Display();}
 }
}
