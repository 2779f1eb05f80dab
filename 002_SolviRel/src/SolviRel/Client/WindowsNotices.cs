/*
 * Windows notifications through WinForms' NotifyIcon: a balloon notification that Windows shows in
 * its notification area, one icon per notice, and a click on it opens that notice's target in the
 * window. The WinRT toast API for net48 is not used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SolviRel.Client {
sealed class WindowsNotices : IDisposable {
    /// <summary>One icon per tag; each icon's Tag holds its notice's target.</summary>
    readonly Dictionary<string, NotifyIcon> icons = new Dictionary<string, NotifyIcon>();
    readonly Action<NoticeTarget> open;

    internal WindowsNotices(Action<NoticeTarget> open) { this.open = open; }

    /// <summary>
    /// Windows shows one balloon per icon, so each tag gets its own icon and target; a later notice
    /// with the same tag replaces that tag's notice only.
    /// </summary>
    internal string Show(string tag, string title, string text, NoticeTarget target) {
        if (string.IsNullOrEmpty(tag) || target == null) throw new IOException("通知内容无效。");
        target.Validate();
        Remove(tag);
        var icon = new NotifyIcon { Icon = SystemIcons.Information, Text = "园区租赁 · 提醒", Tag = target, Visible = true };
        icon.BalloonTipClicked += delegate { Clicked(tag); };
        icons[tag] = icon;
        icon.ShowBalloonTip(10000, title, text, ToolTipIcon.Info);
        return "Windows 通知已发送。若没有看到，请检查 Windows 的通知设置和专注助手。";
    }

    /// <summary>A click on a notice removes it and opens its own target; a notice already gone opens nothing.</summary>
    internal void Clicked(string tag) {
        NotifyIcon icon;
        if (!icons.TryGetValue(tag, out icon)) return;
        var target = (NoticeTarget)icon.Tag;
        Remove(tag); open(target);
    }

    void Remove(string tag) {
        NotifyIcon icon;
        if (!icons.TryGetValue(tag, out icon)) return;
        icons.Remove(tag);
        icon.Visible = false; icon.Dispose();
    }

    internal void Clear() { foreach (var tag in icons.Keys.ToList()) Remove(tag); }

    public void Dispose() { Clear(); }
}
}
