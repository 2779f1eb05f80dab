/*
 * Shows the employee invitation page: explanatory labels, a desktop-shortcut checkbox, a
 * borderless status box and four actions, all driving one InvitationWorkflow built from the
 * packet. The agree button and the remove button hand Continue and Revoke to the base class's Run,
 * and UpdateButtons rereads the workflow's flags to relabel, enable and show controls. When no
 * effects object is passed, Windows effects are built with ConfirmOnUi as their confirmation
 * callback.
 */
using System;
using System.Windows.Forms;

namespace GarriRex
{
    internal sealed class InvitationForm : WizardForm
    {
        private readonly InvitationWorkflow workflow;
        private readonly CheckBox desktopEntry = new CheckBox
        {
            Name = "invitation-desktop",
            Text = "创建桌面快捷方式",
            AutoSize = true,
            Checked = true,
        };
        private readonly Button proceed;
        private readonly Button close;
        private readonly Button revoke;

        /// <summary>
        /// Passes null effects, which the other constructor replaces with the Windows
        /// implementation.
        /// </summary>
        internal InvitationForm(InvitationPacket packet) : this(packet, null)
        {
        }

        internal InvitationForm(InvitationPacket packet, IInvitationEffects effects) : base("园区租赁 · 我的公司邀请")
        {
            workflow = new InvitationWorkflow(packet, effects ?? new WindowsInvitationEffects(ConfirmOnUi));
            Size = new System.Drawing.Size(640, 470);
            MinimumSize = new System.Drawing.Size(600, 440);

            Row(LabelText("开通员工账号", true), false);
            Row(LabelText("接下来设置你的用户名和密码。", false), false);
            Row(LabelText("继续将为当前 Windows 用户添加并信任公司证书。\r\n请只使用负责人发给你的邀请，不要转发。", false), false);
            Row(desktopEntry, false);
            Actions.Add(desktopEntry);

            Output.Name = "invitation-status";
            Output.BorderStyle = BorderStyle.None;
            Output.BackColor = BackColor;
            Output.ScrollBars = ScrollBars.Vertical;
            Output.TabStop = false;
            Output.MinimumSize = new System.Drawing.Size(100, 95);
            Row(Output, true);

            proceed = Button("同意并继续", async (sender, args) =>
            {
                // The checkbox is read into a local at click time, so the workflow call gets a
                // plain bool rather than the control.
                bool createEntry = desktopEntry.Checked;
                await Run(() => workflow.Continue(consent: true, createDesktopEntry: createEntry, progress: ReportProgress));
            }, true);
            proceed.Name = "invitation-continue";
            close = Button("取消", (sender, args) => Close(), false);
            close.Name = "invitation-close";
            revoke = Button("移除本机连接", async (sender, args) =>
            {
                // Button2, which is No, is the default, so Enter declines; any answer other than
                // Yes returns before Revoke runs.
                if (MessageBox.Show(this,
                        "移除本程序新增的公司证书和桌面图标？\r\n原有设置、业务账号和账目不变。",
                        "移除本机连接", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                await Run(() => workflow.Revoke(consent: true));
            }, true);
            revoke.Name = "invitation-revoke";
            var help = new LinkLabel
            {
                Name = "invitation-help",
                Text = "连接说明",
                AutoSize = true,
                Margin = new System.Windows.Forms.Padding(0, 10, 0, 0)
            };
            help.LinkClicked += (sender, args) => MessageBox.Show(
                this,
                "Windows 可能会要求确认证书，请先核对邀请来自公司负责人。浏览器出现证书警告时，请停止并联系负责人，不要跳过警告。\r\n\r\n桌面图标只打开登录页，不保存邀请或密码。账号是否开通，以网页结果为准。\r\n\r\n移除连接只处理本程序新增且能核对归属的证书和图标，不动原有设置、浏览器资料或业务账号。邀请过期时，请向负责人领取新邀请。",
                "连接说明",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            Actions.Add(help);
            Row(Buttons(proceed, close, revoke, help), false);

            Output.Text = "";
            Resize += (sender, args) => WrapLabels();
            WrapLabels();
            UpdateButtons();
        }

        private void WrapLabels()
        {
            // The wrap width is the page's inner width less 22, floored at 200: a client width of
            // 600 with 40 of padding gives 538, while 250 with 40 gives 188 and is raised to 200.
            int width = Math.Max(200, Page.ClientSize.Width - Page.Padding.Horizontal - 22);
            foreach (Control control in Page.Controls)
            {
                if (control is Label)
                {
                    // A maximum height of 0 leaves height unbounded, so a label wraps at this
                    // width and grows taller instead of clipping.
                    control.MaximumSize = new System.Drawing.Size(width, 0);
                }
            }
        }

        protected override void UpdateButtons()
        {
            // Returns while the buttons have not yet been created; the constructor's final call is
            // the first to reach the rest.
            if (proceed == null) return;
            // The main button and the checkbox stay disabled once a new invitation is needed,
            // while remove and close only wait for Busy to clear.
            proceed.Enabled = !Busy && !workflow.NeedsNewInvitation;
            // Before consent the label asks for agreement; afterwards it offers to reopen the
            // account page if the browser was requested, otherwise to retry.
            proceed.Text = !workflow.ConsentGiven
                ? "同意并继续"
                : workflow.BrowserRequested ? "再次打开账号页" : "重试";
            desktopEntry.Enabled = !Busy && !workflow.NeedsNewInvitation;
            revoke.Visible = workflow.ConsentGiven;
            revoke.Enabled = !Busy;
            close.Enabled = !Busy;
            close.Text = workflow.ConsentGiven ? "关闭" : "取消";
            // Run resets the colour before each attempt, so only a failed last attempt is shown in
            // the error colour.
            if (workflow.LastAttemptFailed)
            {
                Output.ForeColor = System.Drawing.Color.FromArgb(184, 78, 72);
            }
        }
    }
}
