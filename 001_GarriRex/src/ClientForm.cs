/*
 * Runs the staff-machine connection window for one Connection: it shows the host address,
 * identifier, CA SHA-256 fingerprint and certificate expiry, then lets the user optionally add the
 * CA to the current Windows user's trust store and probe the host. Each action reads and saves a
 * ClientState in a state.json record under the connection's client directory. A successful probe
 * sets the verified flag, which gates creating the desktop entry and opening the browser. Revoke
 * removes the desktop entry and trust added by this tool, recording whether either step failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
namespace GarriRex {
  internal sealed class ClientForm : WizardForm {
    private readonly Connection connection;
    private readonly Button connect, retry, shortcut, browser;
    private readonly CheckBox fingerprint = new CheckBox{Text="已通过当面/电话等独立渠道，向负责人核对完整 CA SHA-256 指纹", AutoSize=true};
    private readonly CheckBox consent = new CheckBox{Text="明确同意将此 CA 添加到当前 Windows 用户的“受信任的根证书颁发机构”（不是全机信任）", AutoSize=true};
    /// <summary>
    /// Becomes true only after the pinned probe succeeds in this window. Connect and Revoke reset
    /// it, so Open needs a fresh success each time.
    /// </summary>
    private bool verified;
    internal ClientForm(Connection connection) : base("园区租赁 · 员工电脑接入") {
      this.connection=connection; Size=new Size(950,740);
      Row(LabelText("连接原账套，不复制账本，不重新注册管理员",true),false);
      Row(new TextBox{ReadOnly=true,Multiline=true,Height=125,ScrollBars=ScrollBars.Vertical,BackColor=Color.White,
        Text="主机地址："+connection.origin+"\r\n账套标识："+connection.serverId+"\r\nCA SHA-256（必须独立核对）：\r\n"+connection.Fingerprint()+"\r\n叶证书到期："+connection.expiresAt},false);
      Row(LabelText("请与负责人独立核对指纹；不认识发件人或指纹不符时请停止。须与主机处于同一办公网段，勿忽略证书警告。",false),false);
      Row(fingerprint,false); Row(consent,false); Row(Output,true);
      connect=Button("同意添加证书并验证主机",async delegate{await Connect(true);},true);
      retry=Button("仅重试连接（不添加信任）",async delegate{await Connect(false);},true);
      shortcut=Button("创建桌面入口并打开",async delegate{await Open(true);},true);
      browser=Button("仅打开浏览器",async delegate{await Open(false);},true);
      Row(Buttons(connect,retry,shortcut,browser),false);
      Row(Buttons(Button("撤销本工具新增的信任和入口",async delegate{await Revoke();},true),Button("关闭",delegate{Close();},false)),false);
      Row(LabelText("连接成功后，使用已有业务账号登录。IP 变化或证书一年到期时，先同步或导出草稿，再联系负责人重新配置并发包。",false),false);
      Actions.Add(fingerprint);Actions.Add(consent);
      Output.Text="尚未添加证书、创建入口或联系主机。先核对上方地址与指纹。\r\n负责人必须先关闭主机向导，让主机恢复运行。";
      // An expired package replaces the intro text, and UpdateButtons then keeps connect and retry
      // disabled.
      if(Connection.Time(connection.expiresAt)<=DateTimeOffset.UtcNow) Output.Text="这个接入包已到期，不能再添加信任或连接。可以明确撤销本工具新增的证书/入口；请联系负责人重新发包。";
      UpdateButtons();
    }
    /// <summary>
    /// Returns early while the buttons are not yet assigned. For example, an expired package
    /// disables all four buttons even if verified is true; an unexpired, unverified package that is
    /// not busy enables only connect and retry.
    /// </summary>
    protected override void UpdateButtons(){if(connect==null)return;bool valid=Connection.Time(connection.expiresAt)>DateTimeOffset.UtcNow;connect.Enabled=retry.Enabled=!Busy&&valid;browser.Enabled=shortcut.Enabled=!Busy&&verified&&valid;}
    private async Task Connect(bool addTrust) {
      // Only the trust-adding path requires both boxes to be ticked; retry probes using only the
      // trust Windows already has.
      if(addTrust&&(!fingerprint.Checked||!consent.Checked)){Output.Text="请先核对完整指纹，并勾选同意添加证书。";return;}
      verified=false;
      await Run(delegate{
        connection.Validate(false);
        using(var record=new RecordFile(ClientRecords.DirectoryFor(connection),"state.json")){
          ClientState state=ClientRecords.Load(record,connection);string message="本次未添加信任；仅使用 Windows 既有信任进行验证。";
          // The save callback lets Trust.Add persist its changes to state as it goes, and its
          // returned text becomes the start of the final message.
          if(addTrust) message=Trust.Add(new CurrentUserTrustStore(ConfirmOnUi),connection,state.trust,Product.Sid,true,delegate{record.Save(state);});
          ReportProgress("正在连接公司主机……");
          // Pending is written before the probe, so a failed probe leaves pending on disk. The
          // wrapped IOException still carries the trust message, so the user sees whether trust
          // was added.
          state.connectionStatus="pending";record.Save(state);
          try{new PinnedBootstrapProbe().Check(connection);}
          catch(Exception caught){throw new IOException(message+"\r\n\r\n主机连接：尚未通过。\r\n"+caught.Message,caught);}
          state.connectionStatus="verified-not-logged-in";record.Save(state);verified=true;
          return message+"\r\n\r\n已连接主机。\r\n请创建桌面入口或打开浏览器，使用已有业务账号登录。";
        }});
    }
    private async Task Open(bool create) {
      if(!verified){Output.Text="请先在此窗口成功验证连接。";return;}
      // The desktop path is resolved before Run starts and is only needed when a shortcut is
      // created.
      string desktop=create?Desktop():null;await Run(delegate{
        if(create){using(var record=new RecordFile(ClientRecords.DirectoryFor(connection),"state.json")){ClientState state=ClientRecords.Load(record,connection);ClientEntry.Create(connection,state,desktop,verified,delegate{record.Save(state);});}}
        ClientEntry.Open(connection,verified);
        return (create?"已创建或核对本接入包的当前用户桌面入口，并请求浏览器打开。":"已请求默认浏览器打开主机网址，没有创建快捷方式。")+"\r\n业务登录仍由浏览器完成，工具不能声称你已登录。";
      });
    }
    private async Task Revoke() {
      if(MessageBox.Show(this,"仅撤销本工具为此 Windows 用户新增且仍精确匹配的根证书和桌面入口？\r\n预先存在/管理员安装的信任不删除；浏览器与本机草稿不删除。","明确撤销员工接入",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
      verified=false;string desktop=Desktop();
      // Without this user's record directory, nothing is removed and nothing is written.
      await Run(delegate{string d=ClientRecords.DirectoryFor(connection);if(!NativeFiles.Exists(d))return "没有此 Windows 用户的接入归属记录。未删除任何证书、快捷方式或浏览器数据。";
        using(var record=new RecordFile(d,"state.json")){ClientState state=ClientRecords.Load(record,connection);var output=new System.Collections.Generic.List<string>();var failures=new System.Collections.Generic.List<string>();
          // Entry removal and trust removal each have their own try, so a failure in the first
          // does not skip the second; both outcomes are joined in the result.
          try{output.Add(ClientEntry.Remove(connection,state,desktop,delegate{record.Save(state);}));}catch(Exception entryFailure){failures.Add("入口撤销未完成："+entryFailure.Message);}
          try{output.Add(Trust.Remove(new CurrentUserTrustStore(ConfirmOnUi),connection,state.trust,Product.Sid,delegate{record.Save(state);}));}catch(Exception trustFailure){failures.Add("信任撤销未完成："+trustFailure.Message);}
          // Any single failure marks the status as revocation-partial instead of the full revoked
          // state.
          state.connectionStatus=failures.Count==0?"revoked-or-preserved-preexisting":"revocation-partial";record.Save(state);
          return String.Join("\r\n",output.Concat(failures))+"\r\n没有删除浏览器配置或任何草稿。";
        }});
    }
  }
  /// <summary>
  /// An IOException subtype that carries only a message.
  /// </summary>
  internal sealed class InvitationException : IOException { internal InvitationException(string message):base(message){} }
}
