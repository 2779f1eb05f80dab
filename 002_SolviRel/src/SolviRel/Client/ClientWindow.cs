/*
 * Main window of the desktop client. It finds and pairs with a company host, then shows the
 * company's web system in WebView2 and keeps that view on the company origin. It also polls the
 * host for reminders and turns them into Windows notifications. On start it checks or loads the
 * saved company, then either opens the browser or begins discovery; a 15-second timer then polls
 * and checks for updates. ClientState holds the saved company and notification binding, which
 * every path reads. Closing and updating both go through a save-confirmation exchange with the
 * page, which sets canExit before Close.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using GarriRex;
namespace SolviRel.Client {
 /// <summary>
 /// Every handler here runs on the UI thread, and work done off-thread inside Task.Run only returns
 /// values. That lets the bool flags below act as lock-free guards against overlapping async clicks
 /// and timer ticks.
 /// </summary>
 sealed class ClientWindow:Form {
  readonly Options options; readonly ClientState state; readonly WindowsNotices notices;
  /// <summary>
  /// Not readonly because StartBrowser replaces the control after a process failure; event handlers
  /// compare against browser.CoreWebView2 to ignore events from a replaced instance.
  /// </summary>
  WebView2 browser=new WebView2(){Dock=DockStyle.Fill,Visible=false};
  readonly Label status=new Label(){Dock=DockStyle.Fill,Height=32,Padding=new Padding(10,7,10,0),Text="正在打开……"};
  readonly Button update=new Button(){Dock=DockStyle.Right,Width=140,Text="更新软件",Visible=false},recover=new Button(){Dock=DockStyle.Right,Width=140,Text="恢复业务窗口",Visible=false};
  readonly ClientUpdates clientUpdates; readonly Func<PairingSession,Offer[]> discover;
  /// <summary>
  /// nextUpdate starts at MinValue so the first tick after a company is saved runs an update check;
  /// CheckUpdate then pushes it five minutes ahead.
  /// </summary>
  bool discovering,joining,discoveryStarted,checkingUpdate; DateTime nextUpdate=DateTime.MinValue; Dictionary<string,object> readyUpdate;
  readonly Panel onboarding=new Panel(){Dock=DockStyle.Fill,Padding=new Padding(36)}; readonly ListBox hosts=new ListBox(){Dock=DockStyle.Top,Height=130}; readonly Label pairingCode=new Label(){Dock=DockStyle.Top,Height=100,TextAlign=ContentAlignment.MiddleCenter};
  readonly Button search=new Button(){Text="搜索公司主机",AutoSize=true},connect=new Button(){Text="加入所选公司",AutoSize=true,Enabled=false};
  readonly NotifyIcon tray=new NotifyIcon(){Icon=SystemIcons.Application,Text="园区租赁",Visible=true}; readonly System.Windows.Forms.Timer pollTimer=new System.Windows.Forms.Timer(){Interval=15000};
  /// <summary>
  /// exitPending blocks navigation and target delivery while a save confirmation or update is
  /// running; canExit is the only thing that lets OnFormClosing actually close the form.
  /// </summary>
  readonly CancellationTokenSource cancellation=new CancellationTokenSource(); PairingSession pairing; bool startingBrowser,browserReady,polling,exitPending,canExit,browserFailed,browserUnresponsive,resourcesDisposed;
  string notificationStatus="登录后接收 Windows 通知。",lastErrorType="",notificationFailure;
  /// <summary>
  /// bindingGeneration is incremented whenever the binding is replaced or cleared, so a Poll that
  /// captured an older value discards its result.
  /// </summary>
  NoticeTarget pendingTarget; int bindingGeneration;
  /// <summary>
  /// exitRequestIds records whether the current page said in its hello that it echoes request ids;
  /// legacyExitOutstanding tracks an unanswered id-less prepare-exit so its late reply cannot
  /// satisfy a newer request.
  /// </summary>
  bool exitRequestIds,legacyExitOutstanding; string exitRequestId; TaskCompletionSource<bool> exitReply;
  internal ClientWindow(Options options,ClientState state,WindowsNotices notices,Func<PairingSession,Offer[]> discover=null) {
   // Discovery can be injected; by default it is just the session's own Discover, run later on a
   // worker thread.
   this.options=options; this.state=state; this.notices=notices; this.discover=discover??delegate(PairingSession session) {
    return session.Discover();
   };
   clientUpdates=new ClientUpdates(options.Isolated);
   Text="园区租赁"; Font=new Font("Microsoft YaHei UI",10f); StartPosition=FormStartPosition.CenterScreen;
   Size=new Size(1180,790); MinimumSize=new Size(850,600);
   var bottom=new Panel(){Dock=DockStyle.Bottom,Height=36};
   bottom.Controls.Add(status);
   bottom.Controls.Add(update);
   bottom.Controls.Add(recover);
   // Docked controls are laid out from the last added, so the bottom bar claims its strip first
   // and the browser and onboarding panel fill the rest.
   Controls.Add(browser); Controls.Add(onboarding); Controls.Add(bottom);
   var copy=new Label(){Dock=DockStyle.Top,Height=80,Text="加入公司\r\n\r\n先连上公司的 Wi-Fi，或插好公司的网线。",AutoSize=false};
   var buttons=new FlowLayoutPanel(){Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(0,16,0,16)}; buttons.Controls.Add(search); buttons.Controls.Add(connect);
   // Top-docked children stack with the last added on top, giving the order: text, host list,
   // buttons, pairing code.
   onboarding.Controls.Add(pairingCode); onboarding.Controls.Add(buttons); onboarding.Controls.Add(hosts); onboarding.Controls.Add(copy);
   var menu=new ContextMenuStrip();
   menu.Items.Add("打开园区租赁",null,delegate(object sender,EventArgs e) {
    OpenTarget(null);
   });
   menu.Items.Add("测试 Windows 通知",null,delegate(object sender,EventArgs e) {
    TestNotice();
   });
   menu.Items.Add("导出故障信息",null,delegate(object sender,EventArgs e) {
    ExportSupport();
   });
   // The tray exit goes through ExitSafely; a plain Close would only hide the window.
   menu.Items.Add("退出软件",null,async delegate(object sender,EventArgs e) {
    await ExitSafely();
   });
   tray.ContextMenuStrip=menu;
   tray.DoubleClick+=delegate(object sender,EventArgs e) {
    OpenTarget(null);
   };
   search.Click+=async delegate(object sender,EventArgs e) {
    await Search();
   };
   connect.Click+=async delegate(object sender,EventArgs e) {
    await Join();
   };
   hosts.SelectedIndexChanged+=delegate {
    // Connect is enabled only for a real Offer while no discovery or join is running and no
    // company is saved yet.
    connect.Enabled=hosts.SelectedItem is Offer&&!discovering&&!joining&&state.Company==null;
   };
   update.Click+=async delegate(object sender,EventArgs e) {
    await ApplyDownloadedUpdate();
   };
   recover.Click+=async delegate(object sender,EventArgs e) {
    try {
     await StartBrowser(null);
    } catch(Exception error) { Fail(error); }
   };
   // Each tick polls first; an update check follows only with a saved company, none already
   // running and the five-minute spacing elapsed.
   pollTimer.Tick+=async delegate {
    await Poll();
    if(clientUpdates.Enabled&&state.Company!=null&&!checkingUpdate&&DateTime.UtcNow>=nextUpdate) await CheckUpdate();
   };
   // With an origin option, the first run looks up and saves the local company, and a saved
   // company with a different origin is refused. Background start stays hidden; otherwise the
   // window opens the browser, reports isolation, or searches. Polling starts in every case that
   // does not throw.
   Shown+=async delegate {
    try {
     if(options.Origin!=null) {
      if(state.Company==null) state.SetCompany(await Task.Run(delegate() {
       return ClientHttp.CheckLocalCompany(options.Origin);
      }));
      else if(state.Company.origin!=options.Origin) throw new IOException("主机地址与已保存的公司不同，请先保护原草稿并由负责人迁移。");
     }
     if(options.Background) Hide();
     else if(state.Company!=null) await StartBrowser(null);
     else if(options.Isolated) SetStatus("隔离测试不修改同网连接。",null);
     else await Search();
     if(!IsDisposed) {
      pollTimer.Start(); await Poll();
     }
    } catch(Exception error) { Fail(error); }
   };
  }
  /// <summary>
  /// Only the exception type name is kept, for the support export; the message is never stored.
  /// </summary>
  internal void SetStatus(string text,Exception error) {
   status.Text=text;
   if(error!=null) lastErrorType=error.GetType().Name;
  }
  /// <summary>
  /// The message goes through Program.Safe before display, and the dialog appears only when the
  /// window is visible, so background runs stay silent.
  /// </summary>
  void Fail(Exception error) {
   SetStatus(Program.Safe(error.Message),error);
   if(Visible) MessageBox.Show(this,Program.Safe(error.Message),"园区租赁",MessageBoxButtons.OK,MessageBoxIcon.Warning);
  }
  /// <summary>
  /// One discovery at a time, never during a join, after a company is saved or after disposal.
  /// </summary>
  async Task Search() {
   if(resourcesDisposed||discovering||joining||state.Company!=null) return;
   if(options.Isolated) { Fail(new IOException("隔离测试不修改同网连接。")); return; }
   discovering=discoveryStarted=true; search.Enabled=connect.Enabled=hosts.Enabled=false;
   hosts.Items.Clear(); pairingCode.Text="";
   try {
    // Each search replaces the pairing session; sessions share the window's cancellation token, so
    // Dispose cancels a running search.
    if(pairing!=null) pairing.Dispose();
    pairing=new PairingSession(cancellation.Token);
    SetStatus("正在找公司主机……",null);
    // The local copy pins this session for the worker delegate even if pairing is replaced
    // meanwhile.
    PairingSession session=pairing;
    Offer[] found=await Task.Run(delegate() {
     return discover(session);
    });
    // The window may have closed while discovery ran; return before touching controls, and finally
    // checks again.
    if(IsDisposed||resourcesDisposed) return;
    hosts.Items.AddRange(found);
    // Selecting here fires SelectedIndexChanged while discovering is still true, so connect stays
    // disabled until finally recomputes it.
    if(found.Length==1) hosts.SelectedIndex=0;
    SetStatus(found.Length==0?"没找到主机。请确认主机已开机，并已开启“让同事连接”，再重新搜索。":found.Length==1?"找到主机了，点“加入所选公司”继续。":"找到了多台，请让负责人确认选哪一台。",null);
   } catch(OperationCanceledException) { if(!resourcesDisposed) SetStatus("已取消搜索。",null); }
   catch(Exception error) { if(!resourcesDisposed) Fail(error); }
   finally {
    discovering=false;
    if(!IsDisposed&&!resourcesDisposed) { search.Text="重新搜索公司主机"; search.Enabled=hosts.Enabled=true;
     connect.Enabled=hosts.SelectedItem is Offer&&state.Company==null; }
   }
  }
  async Task Join() {
   var selected=hosts.SelectedItem as Offer;
   if(resourcesDisposed||discovering||joining||state.Company!=null||selected==null||pairing==null) return;
   joining=true; search.Enabled=connect.Enabled=false; hosts.Enabled=false;
   try {
    // The runtime is ensured before pairing, so an approved pairing can go straight to the
    // browser.
    await EnsureRuntime();
    await Task.Run(delegate() {
     pairing.Begin(selected);
    });
    pairingCode.Font=new Font(Font.FontFamily,22f,FontStyle.Bold);
    // The code is split after four characters for reading aloud, e.g. "12345678" shows as "1234
    // 5678"; a code shorter than four characters throws and lands in the catch.
    pairingCode.Text=pairing.Code.Substring(0,4)+"  "+pairing.Code.Substring(4);
    SetStatus("请负责人在“系统管理 → 连接同事电脑”核对配对码并同意。",null);
    string startAddress=await Task.Run(delegate() {
     // Blocks on a worker thread until the host approves; the returned address becomes the first
     // page opened.
     return pairing.AwaitApproval();
    });
    // No is the default button, so pressing Enter does not trust the certificate; declining
    // returns before any trust is added.
    if(MessageBox.Show(this,"负责人已同意。两边显示的配对码是否都是 "+pairing.Code+"？\r\n\r\n确认后，将为当前 Windows 用户信任这家公司的连接证书。","核对配对码",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes){
     SetStatus("已取消，未添加证书。",null); return;
    }
    var receipt=new TrustReceipt(); receipt.ownerSid=Product.Sid; receipt.caSha256=pairing.Connection.caSha256;
    // The store's invoker runs each action directly on the calling thread, and the final callback
    // persists the receipt through state.
    Trust.Add(new CurrentUserTrustStore(delegate(Action action) { action(); }),pairing.Connection,receipt,Product.Sid,true,delegate() {
     state.SaveTrust(receipt);
    });
    await Task.Run(delegate() {
     // The probe runs after trust is added but before the company is saved, so a failure here
     // leaves Join available to retry.
     new PinnedBootstrapProbe().Check(pairing.Connection);
    });
    // Once saved, Search and Join refuse to run and the app stays bound to this company.
    state.SetCompany(new SavedCompany{origin=pairing.Connection.origin,serverId=pairing.Connection.serverId,connection=pairing.Connection});
    await StartBrowser(startAddress);
   } catch(OperationCanceledException) { SetStatus("已取消配对。",null); }
   catch(Exception error) { Fail(error); }
   finally {
    joining=false;
    if(!IsDisposed) {
     search.Enabled=true; hosts.Enabled=true;
     connect.Enabled=hosts.SelectedItem is Offer&&state.Company==null;
    }
   }
  }
  bool Allowed(string address,bool allowBlob=false) {
   if(state.Company==null||string.IsNullOrWhiteSpace(address)) return false;
   if(allowBlob&&address.StartsWith("blob:"+state.Company.origin+"/",StringComparison.Ordinal)) return true;
   Uri uri; return Uri.TryCreate(address,UriKind.Absolute,out uri)&&uri.UserInfo.Length==0&&
    uri.GetLeftPart(UriPartial.Authority)==state.Company.origin&&
    (uri.Scheme=="http"||uri.Scheme=="https");
  }
  async Task StartBrowser(string address) {
   if(state.Company==null||startingBrowser) return;
   // A working browser is reused, and only an allowed address is navigated to; a disallowed one is
   // dropped silently.
   if(browser.CoreWebView2!=null&&!browserFailed) {
    if(address!=null&&Allowed(address)) browser.CoreWebView2.Navigate(address);
    return;
   }
   startingBrowser=true; bool started=false;
   try {
    if(browserFailed) {
     Show(); Activate();
     // Confirmation is asked only for an unresponsive renderer, which may still hold input;
     // declining returns early and finally keeps the failed state.
     if(browserUnresponsive&&MessageBox.Show(this,"业务窗口暂时没有响应。恢复将重新打开页面，尚未保存的输入可能丢失。\r\n\r\n现在恢复？","恢复业务窗口",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
     // The replacement takes the old child index so docking against the bottom bar is unchanged.
     int index=Controls.GetChildIndex(browser);
     Controls.Remove(browser); browser.Dispose();
     browser=new WebView2(){Dock=DockStyle.Fill,Visible=false};
     Controls.Add(browser); Controls.SetChildIndex(browser,index);
     browserFailed=browserUnresponsive=false;
    }
    await EnsureRuntime();
    // Browser data is kept in the profile directory from state rather than the default folder.
    var environment=await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,state.ProfileDirectory);
    await browser.EnsureCoreWebView2Async(environment);
    var core=browser.CoreWebView2;
    core.Settings.UserAgent=core.Settings.UserAgent+" RentWindows/1";
    core.Settings.AreDevToolsEnabled=false;
    core.Settings.AreBrowserAcceleratorKeysEnabled=false;
    core.Settings.IsPasswordAutosaveEnabled=false;
    core.Settings.IsGeneralAutofillEnabled=false;
    core.Settings.AreHostObjectsAllowed=false;
    core.Settings.AreDefaultContextMenusEnabled=false;
    core.Settings.IsStatusBarEnabled=false;
    // Top-level navigation outside the company origin is always cancelled; during a save
    // confirmation all navigation is cancelled, so the page being asked stays loaded.
    core.NavigationStarting+=delegate(object sender,CoreWebView2NavigationStartingEventArgs e) {
     if(!Allowed(e.Uri)) { e.Cancel=true; SetStatus("已阻止打开公司系统以外的地址。",null); }
     else if(exitPending) { e.Cancel=true; SetStatus("正在确认保存，请稍后再打开页面。",null); }
    };
    // A new document invalidates the old page's hello and exit handshake, so readiness resets and
    // any pending exit wait resolves as not ready.
    core.ContentLoading+=delegate {
     if(!ReferenceEquals(browser.CoreWebView2,core)) return;
     browserReady=exitRequestIds=legacyExitOutstanding=false;
     if(exitReply!=null) exitReply.TrySetResult(false);
    };
    // Frames may also use about:blank and same-origin blob URLs.
    core.FrameNavigationStarting+=delegate(object sender,CoreWebView2NavigationStartingEventArgs e) {
     if(e.Uri!="about:blank"&&!Allowed(e.Uri,true)) e.Cancel=true;
    };
    // Certificate errors are always cancelled; there is no override path.
    core.ServerCertificateErrorDetected+=delegate(object sender,CoreWebView2ServerCertificateErrorDetectedEventArgs e) {
     e.Action=CoreWebView2ServerCertificateErrorAction.Cancel;
     SetStatus("公司连接证书无效。请联系负责人，不能忽略此错误。",null);
    };
    // Every permission request is denied without prompting.
    core.PermissionRequested+=delegate(object sender,CoreWebView2PermissionRequestedEventArgs e) {
     e.State=CoreWebView2PermissionState.Deny; e.Handled=true;
    };
    core.WebMessageReceived+=OnMessage;
    core.NavigationCompleted+=delegate(object sender,CoreWebView2NavigationCompletedEventArgs e) {
     if(!e.IsSuccess) SetStatus("暂时无法打开公司系统，请检查主机和网络连接。",null);
     else SetStatus(notificationStatus,null);
    };
    // Only process exits and an unresponsive renderer mark the browser failed; other failure kinds
    // are ignored.
    core.ProcessFailed+=delegate(object sender,CoreWebView2ProcessFailedEventArgs e) {
     if(!ReferenceEquals(browser.CoreWebView2,core)||(e.ProcessFailedKind!=CoreWebView2ProcessFailedKind.BrowserProcessExited&&e.ProcessFailedKind!=CoreWebView2ProcessFailedKind.RenderProcessExited&&e.ProcessFailedKind!=CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)) return;
     browserFailed=true;
     browserUnresponsive=e.ProcessFailedKind==CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
     browserReady=false; recover.Visible=true;
     if(exitReply!=null) exitReply.TrySetResult(false);
     SetStatus("业务窗口异常，请点“恢复业务窗口”；未保存的输入可能丢失。",null);
    };
    core.NewWindowRequested+=delegate(object sender,CoreWebView2NewWindowRequestedEventArgs e) {
     // Handled without a NewWindow means no popup window opens.
     e.Handled=true;
     SetStatus("请在原件预览中查看或下载文件。",null);
    };
    // Downloads must come from the company origin or its blobs. A missing name or one over 120
    // characters is replaced by a default, and the user always picks the destination.
    core.DownloadStarting+=delegate(object sender,CoreWebView2DownloadStartingEventArgs e) {
     if(!Allowed(e.DownloadOperation.Uri,true)) { e.Cancel=true; return; }
     string suggested=Path.GetFileName(e.ResultFilePath);
     if(string.IsNullOrWhiteSpace(suggested)||suggested.Length>120) suggested="园区租赁导出文件";
     using(var dialog=new SaveFileDialog{FileName=suggested,OverwritePrompt=true,RestoreDirectory=true}) {
      if(dialog.ShowDialog(this)!=DialogResult.OK) { e.Cancel=true; return; }
      e.ResultFilePath=dialog.FileName; e.Handled=true;
     }
    };
    // The view switches only after every handler is attached; started becomes true only once
    // navigation is issued.
    onboarding.Visible=false; browser.Visible=true;
    recover.Visible=false;
    core.Navigate(address??state.Company.origin+"/"); started=true;
   } catch(Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException error) {
    // Rewrapped as an IOException with user-facing text; finally still marks the browser failed.
    throw new IOException("微软显示组件尚不可用。请重新打开软件重试，不需要覆盖安装或删除资料。",error);
   } finally {
    // Any failure before navigation leaves browserFailed set, so the next StartBrowser recreates
    // the control and the recover button shows.
    if(!started) { browserFailed=true; recover.Visible=true; }
    startingBrowser=false;
   }
  }
  /// <summary>
  /// Isolated runs never install. Otherwise installation needs the user's consent, and progress
  /// text is marshalled to the UI thread with BeginInvoke, skipped once the window is gone.
  /// </summary>
  async Task EnsureRuntime() {
   if(RuntimeSetup.Available()) return;
   if(options.Isolated) throw new IOException("隔离测试缺少 WebView2，未安装系统组件。");
   if(MessageBox.Show(this,"打开业务界面需要微软显示组件。\r\n\r\n现在联网下载并安装？","安装显示组件",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes) throw new IOException("显示组件尚未安装，请重新打开软件继续安装。");
   await RuntimeSetup.Install(state.Root,cancellation.Token,delegate(string text) {
    if(!IsDisposed&&IsHandleCreated) BeginInvoke((MethodInvoker)delegate() { SetStatus(text,null); });
   });
  }
  void Send(object message) {
   // Messages are posted only while the current page is on the company origin; otherwise they are
   // dropped.
   if(browser.CoreWebView2!=null&&Allowed(browser.CoreWebView2.Source)) browser.CoreWebView2.PostWebMessageAsJson(Json.Encode(message,128*1024));
  }
  void NoticeStatus(string text,Exception error=null) {
   notificationStatus=text; SetStatus(text,error);
   Send(new{protocol=1,kind="notification-status",text=text});
  }
  /// <summary>
  /// async void, so every failure is caught below and shown as status. Messages from a replaced
  /// browser or another origin are ignored, and protocol must be 1.
  /// </summary>
  async void OnMessage(object sender,CoreWebView2WebMessageReceivedEventArgs e) {
   if(!ReferenceEquals(sender,browser.CoreWebView2)||!Allowed(e.Source)) return;
   try {
    var message=Json.Object(e.WebMessageAsJson,64*1024);
    if(Json.Integer(message,"protocol")!=1) throw new IOException("电脑端消息版本不兼容。");
    string kind=Json.String(message,"kind");
    if(kind=="hello") {
     // The id capability is fixed by the first hello of each page load; a repeated hello cannot
     // change it mid-page.
     if(!browserReady) exitRequestIds=message.ContainsKey("exitRequestIds")&&Json.Boolean(message,"exitRequestIds");
     browserReady=true;
     Send(new{protocol=1,kind="configuration",installationId=state.InstallationId});
     Send(new{protocol=1,kind="notification-status",text=notificationStatus});
     // Delivers any target queued while the page was not ready.
     SendTarget();
    } else if(kind=="notification-account") {
     var binding=new NoticeBinding{serverId=Json.String(message,"serverId"),userId=Json.String(message,"userId"),deviceId=Json.String(message,"id"),token=Json.String(message,"token"),expiresAt=(long)message["expiresAt"]};
     // The binding is validated against the company before anything changes, and the generation
     // bump makes an in-flight Poll discard its result.
     binding.Validate(state.Company); bindingGeneration++;
     // The same user on the same server keeps the seen ids, so shown reminders are not repeated; a
     // different account clears old notices and the stored failure.
     if(state.Binding!=null&&state.Binding.userId==binding.userId&&state.Binding.serverId==binding.serverId) binding.seen=state.Binding.seen;
     else { notificationFailure=null; if(!options.Isolated) notices.Clear(); }
     state.SetBinding(binding);
     NoticeStatus(notificationFailure??"Windows 后台提醒已开启。",null);
     // Polls at once instead of waiting up to 15 seconds for the timer.
     await Poll();
    } else if(kind=="notification-clear") {
     bindingGeneration++; state.SetBinding(null); notificationFailure=null;
     if(!options.Isolated) notices.Clear(); NoticeStatus("当前账号未开启 Windows 提醒。",null);
    } else if(kind=="notification-test") TestNotice();
    else if(kind=="support-export") ExportSupport();
    else if(kind=="exit-ready") {
     // With ids, a reply counts only if a wait is pending and its id matches. Without ids, it
     // counts only if a legacy request is outstanding and the reply carries no id. Anything else
     // is ignored.
     if(exitRequestId!=null) {
      if(exitReply==null||!message.ContainsKey("requestId")||Json.String(message,"requestId")!=exitRequestId) return;
     } else if(!legacyExitOutstanding||message.ContainsKey("requestId")) return;
     bool ready=Json.Boolean(message,"ready"); legacyExitOutstanding=false;
     // A legacy reply arriving after the wait timed out is consumed, and the user is asked to
     // retry.
     if(exitReply==null) { NoticeStatus("上次保存确认已收到，请重新退出或更新。",null); return; }
     if(!ready) NoticeStatus(message.ContainsKey("reason")?Json.String(message,"reason"):"请先保存当前工作。",null);
     exitReply.TrySetResult(ready);
    }
   } catch(Exception error) { NoticeStatus("电脑端操作未完成："+Program.Safe(error.Message),error); }
  }
  void TestNotice() {
   try {
    if(options.Isolated) throw new IOException("隔离运行不会注册 Windows 通知。");
    if(state.Binding==null) throw new IOException("请先登录并打开本人提醒开关。");
    // Each test uses a fresh tag ("test-" plus 32 hex digits), and the status shows the text
    // returned by Show.
    string delivered=notices.Show("test-"+Guid.NewGuid().ToString("N"),"园区租赁 · 测试通知","通知连接正常，点击返回软件。",new NoticeTarget{kind="notifications"});
    notificationFailure=null;
    NoticeStatus(delivered,null);
   } catch(Exception error) {
    notificationFailure="Windows 通知未能发送："+Program.Safe(error.Message);
    NoticeStatus(notificationFailure,error);
    if(Visible) MessageBox.Show(this,notificationFailure,"园区租赁",MessageBoxButtons.OK,MessageBoxIcon.Warning);
   }
  }
  /// <summary>
  /// Only one poll runs at a time. Company, binding and generation are captured first so later
  /// changes can be detected when the request returns.
  /// </summary>
  async Task Poll() {
   if(polling||state.Company==null||state.Binding==null||IsDisposed) return;
   polling=true;
   var binding=state.Binding; var company=state.Company; int generation=bindingGeneration;
   try {
    string polled=await Task.Run(delegate() {
     return ClientHttp.Get(company,"/api/desktop/notifications",binding.token,2*1024*1024);
    });
    // Drops the result if the binding changed or was cleared while the request ran.
    if(IsDisposed||generation!=bindingGeneration||!ReferenceEquals(state.Binding,binding)) return;
    List<Dictionary<string,object>> items=NoticePoll.Validate(polled,company,binding);
    if(items.Count==0) { NoticeStatus(notificationFailure??"Windows 后台提醒已开启。",null); return; }
    if(options.Isolated) { NoticeStatus("隔离运行：收到提醒，未注册或发送 Windows 通知。",null); return; }
    // More than three items collapse into one notice whose tag joins all ids with "|", e.g. five
    // items give one notice reporting five unread; one to three items each get their own notice
    // and target.
    if(items.Count>3) notices.Show(string.Join("|",items.Select(delegate(Dictionary<string,object> item) {
     return Json.String(item,"id");
    })),"园区租赁 · 待办提醒","有 "+items.Count+" 项未读提醒，点击查看。",new NoticeTarget{kind="notifications"});
    else foreach(var item in items) notices.Show(Json.String(item,"id"),"园区租赁 · 待办提醒","有待处理事项，点击查看。",Json.Decode<NoticeTarget>(Json.Encode(item["target"],128*1024),64*1024));
    notificationFailure=null;
    // New ids are appended and Distinct keeps first occurrences; Reverse, Take(3000), Reverse
    // keeps the newest 3000 in order. For example, 2999 old ids plus 3 new drop the two oldest.
    binding.seen=binding.seen.Concat(items.Select(delegate(Dictionary<string,object> item) {
     return Json.String(item,"id");
    })).Distinct().Reverse().Take(3000).Reverse().ToArray();
    state.SetBinding(binding); NoticeStatus("Windows 后台提醒已开启。",null);
   } catch(WebException error) {
    var response=error.Response as HttpWebResponse;
    bool unauthorized=response!=null&&response.StatusCode==HttpStatusCode.Unauthorized;
    // The error response is disposed before anything else is checked.
    if(response!=null) response.Dispose();
    if(generation==bindingGeneration&&ReferenceEquals(state.Binding,binding)) {
     // 401 means the token is gone: the binding is cleared and notices removed. Other network
     // errors only report status, and both apply only if the binding is unchanged.
     if(unauthorized) {
      bindingGeneration++; state.SetBinding(null); notificationFailure=null;
      if(!options.Isolated) notices.Clear();
      NoticeStatus("提醒授权已失效，请重新登录。",error);
     } else NoticeStatus("暂时连不上主机。网络恢复后会继续接收提醒。",error);
    }
   } catch(Exception error) {
    // Other errors become notificationFailure, which stays in the status until a successful
    // delivery or a new account clears it.
    if(generation==bindingGeneration) {
     notificationFailure="Windows 提醒未就绪："+Program.Safe(error.Message);
     NoticeStatus(notificationFailure,error);
    }
   } finally { polling=false; }
  }
  /// <summary>
  /// Validates and queues the target, brings the window forward, then starts the browser or, once
  /// only, a search. The target is sent now if the page is ready, otherwise on its hello.
  /// </summary>
  internal async void OpenTarget(NoticeTarget target) {
   try {
    if(target!=null) { target.Validate(); pendingTarget=target; }
    Show(); WindowState=FormWindowState.Normal; Activate();
    if(!exitPending&&state.Company!=null) await StartBrowser(null);
    else if(!exitPending&&!options.Isolated&&!discoveryStarted) await Search();
    SendTarget();
   } catch(Exception error) { Fail(error); }
  }
  void SendTarget() {
   // The target waits until the page is ready and no exit is pending, and it is sent once.
   if(exitPending||!browserReady||pendingTarget==null) return;
   Send(new{protocol=1,kind="open",target=pendingTarget}); pendingTarget=null;
  }
  async Task ExitSafely() {
   if(exitPending) return;
   // Disabling the browser keeps the user from editing while the page is asked to confirm its
   // save.
   exitPending=true; browser.Enabled=false;
   try {
    if(!await ConfirmSavedWork()) { Show(); Activate(); return; }
    canExit=true; Close();
   } catch(Exception error) { Fail(error); }
   finally { exitPending=false; if(!IsDisposed) { browser.Enabled=true; SendTarget(); } }
  }
  internal Task ExitForUpdate() { return ExitSafely(); }
  /// <summary>
  /// A failed browser is reopened and false is returned so the user checks drafts. A created but
  /// not-ready page throws, while no browser at all means nothing to lose. Otherwise prepare-exit
  /// is sent and the reply awaited for up to 15 seconds; page reloads and crashes resolve it as
  /// false.
  /// </summary>
  async Task<bool> ConfirmSavedWork() {
   if(browserFailed) {
    await StartBrowser(null);
    SetStatus("业务窗口已尝试重新打开，请核对草稿并保存后再退出或更新。",null);
    return false;
   }
   if(browser.CoreWebView2!=null&&!browserReady) throw new IOException("业务窗口尚未就绪。请先确认草稿已保存。");
   if(!browserReady) return true;
   if(exitReply!=null) throw new IOException("正在确认草稿保存，请稍后重试。");
   if(legacyExitOutstanding) throw new IOException("上一轮保存尚未确认，请等待完成后再退出或更新。");
   // RunContinuationsAsynchronously keeps TrySetResult in message and event handlers from running
   // this method's continuation inline.
   var reply=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
   exitReply=reply; exitRequestId=exitRequestIds?Guid.NewGuid().ToString("D"):null;
   try {
    if(exitRequestIds) Send(new{protocol=1,kind="prepare-exit",requestId=exitRequestId});
    else { legacyExitOutstanding=true; Send(new{protocol=1,kind="prepare-exit"}); }
    Task completed=await Task.WhenAny(reply.Task,Task.Delay(15000));
    if(!ReferenceEquals(completed,reply.Task)) throw new IOException("没有收到草稿保存确认，窗口仍保留。请先回到业务页面。");
    return await reply.Task;
   } finally {
    // Clears the pending request only if it is still this one.
    if(ReferenceEquals(exitReply,reply)) { exitReply=null; exitRequestId=null; }
   }
  }
  async Task CheckUpdate() {
   // The next check is scheduled five minutes after this one starts, whatever its outcome.
   checkingUpdate=true; nextUpdate=DateTime.UtcNow.AddMinutes(5);
   try {
    var checkResult=await clientUpdates.Check(state.Company);
    if(IsDisposed) return;
    if(GarriRex.Json.Boolean(checkResult,"ready")) {
     readyUpdate=checkResult;
     update.Visible=true; update.Text="更新到 "+GarriRex.Json.String(checkResult,"version");
     SetStatus("软件更新已下载。请完成当前工作后点更新。",null);
     // When hidden, the update is applied at once, still through the saved-work confirmation.
     if(!Visible) await ApplyDownloadedUpdate();
    }
   } catch(Exception error) { if(!IsDisposed) SetStatus("软件更新未就绪："+Program.Safe(error.Message),error); }
   finally { checkingUpdate=false; }
  }
  async Task ApplyDownloadedUpdate() {
   // Uses the same exitPending gate as ExitSafely, so exit and update cannot overlap; the launch
   // happens before Close.
   if(readyUpdate==null||exitPending) return;
   exitPending=true; browser.Enabled=false; update.Enabled=false;
   try {
    if(!await ConfirmSavedWork()) { Show(); Activate(); return; }
    await clientUpdates.Launch(readyUpdate);
    canExit=true; Close();
   } catch(Exception error) { Fail(error); }
   finally { exitPending=false; if(!IsDisposed) { browser.Enabled=true; update.Enabled=true; SendTarget(); } }
  }
  void ExportSupport() {
   try {
    // The default name uses local time as yyyyMMdd-HHmm. The content is version numbers, two flags
    // and the last error type name.
    using(var dialog=new SaveFileDialog{FileName="园区租赁故障信息-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".json",Filter="故障信息 (*.json)|*.json",RestoreDirectory=true}) {
     if(dialog.ShowDialog(this)!=DialogResult.OK) return;
     string data=Json.Encode(new{format="industrial-rent-client-support",formatVersion=1,applicationVersion=System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3),exportedAt=DateTimeOffset.UtcNow.ToString("O"),windowsVersion=Environment.OSVersion.Version.ToString(),webViewVersion=browser.CoreWebView2==null?null:browser.CoreWebView2.Environment.BrowserVersionString,companyConfigured=state.Company!=null,notificationsConfigured=state.Binding!=null,errorType=lastErrorType,note="不包含账号、凭证、合同、金额、账本、原件或草稿；未自动上传。"},128*1024);
     File.WriteAllText(dialog.FileName,data,Product.Utf8);
     SetStatus("故障信息已导出，不含业务数据；请自行交给维护人员。",null);
    }
   } catch(Exception error) { Fail(error); }
  }
  protected override void OnFormClosing(FormClosingEventArgs e) {
   // Without canExit, closing only hides to the tray; a Windows shutdown instead starts the save
   // confirmation, which closes the form if the page agrees.
   if(!canExit) {
    e.Cancel=true;
    if(e.CloseReason==CloseReason.WindowsShutDown) _=ExitSafely();
    else { Hide(); SetStatus("软件已收起，后台提醒仍在运行。",null); }
   }
   base.OnFormClosing(e);
  }
  protected override void Dispose(bool disposing) {
   // Runs once; cancelling first ends pending discovery, pairing and installs before their owners
   // are disposed, and the tray icon is hidden before disposal.
   if(disposing&&!resourcesDisposed) {
    resourcesDisposed=true; cancellation.Cancel(); pollTimer.Stop(); pollTimer.Dispose();
    if(pairing!=null) pairing.Dispose();
    tray.Visible=false; tray.ContextMenuStrip.Dispose(); tray.Dispose(); browser.Dispose(); cancellation.Dispose();
   }
   base.Dispose(disposing);
  }
 }
}
