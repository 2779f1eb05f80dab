/*
 * Windows notifications through WinForms' NotifyIcon: a balloon notification that Windows shows in
 * its notification area, and a click on it opens the notice's target in the window. The WinRT toast
 * API for net48 is not used.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SolviRel.Client {
sealed class WindowsNotices : IDisposable {
    readonly NotifyIcon icon = new NotifyIcon { Icon = SystemIcons.Information, Text = "园区租赁 · 提醒", Visible = false };
    readonly Action<NoticeTarget> open;
    NoticeTarget shown;

    internal WindowsNotices(Action<NoticeTarget> open) {
        this.open = open;
        icon.BalloonTipClicked += delegate { var target = shown; Clear(); open(target); };
    }

    /// <summary>
    /// Windows shows one balloon per icon at a time, so a later notice replaces the earlier one and
    /// its target.
    /// </summary>
    internal string Show(string tag, string title, string text, NoticeTarget target) {
        if (string.IsNullOrEmpty(tag) || target == null) throw new IOException("通知内容无效。");
        target.Validate();
        shown = target;
        icon.Visible = true;
        icon.ShowBalloonTip(10000, title, text, ToolTipIcon.Info);
        return "Windows 通知已发送。若没有看到，请检查 Windows 的通知设置和专注助手。";
    }

    internal void Clear() { shown = null; icon.Visible = false; }

    internal static string Quote(string text) { return GarriRex.Arguments.Quote(text); }

    public void Dispose() { icon.Visible = false; icon.Dispose(); }
}
}
