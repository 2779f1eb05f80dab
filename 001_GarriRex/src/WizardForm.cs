/*
 * Base window for a single-column wizard. Subclasses stack controls into a scrolling table with
 * Row, make buttons with Button and Buttons, and start work through Run. Run executes a
 * string-returning function on a worker thread and disables every registered action control
 * meanwhile. It shows a progress label, then writes the returned text or the exception message
 * into Output. Worker code reports phases with ReportProgress and moves interactive steps onto the
 * UI thread with ConfirmOnUi. The shared Busy flag blocks re-entry and stops the form from closing
 * while work runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarriRex;

internal class WizardForm : Form
{
    /// <summary>
    /// Every Row call appends one row to this single column, and AutoScroll lets tall pages scroll.
    /// </summary>
    protected readonly TableLayoutPanel Page = new()
    {
        Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(18), AutoScroll = true,
    };
    protected readonly TextBox Output = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Fill, BackColor = Color.White, MinimumSize = new Size(100, 120),
    };
    /// <summary>
    /// This label starts hidden and is placed by Row directly above Output, so Output must be added
    /// through Row for progress to show.
    /// </summary>
    private readonly Label operation = new()
    {
        Name = "operationProgress", AutoSize = true, Visible = false,
        ForeColor = Color.FromArgb(25, 123, 112), MaximumSize = new Size(700, 0),
    };
    protected readonly List<Control> Actions = new();
    /// <summary>
    /// Ticks once a second while Run is active, so the waited-seconds suffix keeps counting between
    /// phase changes.
    /// </summary>
    private readonly Timer progressTimer = new() { Interval = 1000 };
    private DateTime phaseBegan;
    private string? progressText;
    protected bool Busy;

    internal WizardForm(string title)
    {
        Text = title;
        Font = new Font("Microsoft YaHei UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(960, 860);
        MinimumSize = new Size(790, 700);
        BackColor = Color.FromArgb(246, 249, 250);
        Controls.Add(Page);
        // While Busy is set, closing is cancelled and a message box explains why.
        FormClosing += (_, args) =>
        {
            if (Busy)
            {
                args.Cancel = true;
                MessageBox.Show(this, "正在处理，请先完成或取消 Windows 提示。", "请稍候");
            }
        };
        progressTimer.Tick += (_, _) => UpdateProgressText();
    }

    /// <summary>
    /// Fill rows take the remaining height at 100 percent, while other rows size to their content
    /// and dock to the top. Passing Output first adds the progress label through a recursive call,
    /// which gives the label the row just before Output.
    /// </summary>
    protected void Row(Control control, bool fill)
    {
        if (control == Output)
        {
            Row(operation, false);
        }
        Page.RowCount++;
        Page.RowStyles.Add(fill
            ? new RowStyle(SizeType.Percent, 100F)
            : new RowStyle(SizeType.AutoSize));
        control.Margin = new Padding(0, 0, 0, 9);
        Page.Controls.Add(control, 0, Page.RowCount - 1);
        if (!fill)
        {
            control.Dock = DockStyle.Top;
        }
    }

    protected Label LabelText(string text, bool heading) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(850, 0),
        Font = new Font(Font.FontFamily, heading ? 16F : 10F,
            heading ? FontStyle.Bold : FontStyle.Regular),
    };

    /// <summary>
    /// When action is true the button goes into Actions, so Run disables it during work.
    /// </summary>
    protected Button Button(string text, EventHandler handler, bool action)
    {
        var button = new Button
        {
            Text = text, AutoSize = true, Padding = new Padding(9, 5, 9, 5),
            Margin = new Padding(0, 0, 8, 5),
        };
        button.Click += handler;
        if (action)
        {
            Actions.Add(button);
        }
        return button;
    }

    protected FlowLayoutPanel Buttons(params Control[] controls)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        panel.Controls.AddRange(controls);
        return panel;
    }

    /// <summary>
    /// A call made while already busy returns without running action. The finally block re-enables
    /// controls even when action throws. UpdateButtons runs both before and after the work.
    /// </summary>
    protected async Task Run(Func<string> action)
    {
        if (Busy)
        {
            return;
        }
        Busy = true;
        foreach (var control in Actions)
        {
            control.Enabled = false;
        }
        UseWaitCursor = true;
        UpdateButtons();
        operation.Visible = true;
        // Clearing progressText keeps the next report from being skipped as a repeat of the last
        // run's final message.
        progressText = null;
        ReportProgress("正在处理……");
        progressTimer.Start();
        Output.ForeColor = SystemColors.WindowText;
        try
        {
            Output.Text = await Task.Run(action);
        }
        catch (Exception exception)
        {
            Output.ForeColor = Color.FromArgb(184, 78, 72);
            Output.Text = exception.Message;
        }
        finally
        {
            progressTimer.Stop();
            operation.Visible = false;
            Busy = false;
            UseWaitCursor = false;
            foreach (var control in Actions)
            {
                control.Enabled = true;
            }
            UpdateButtons();
        }
    }

    private void UpdateProgressText()
    {
        // Elapsed time is clamped at zero, and the suffix appears only from 5 seconds on. For
        // example, 4.9 s shows the bare text, while 7.2 s appends 7 seconds.
        var seconds = Math.Max(0, (int)(DateTime.UtcNow - phaseBegan).TotalSeconds);
        operation.Text = progressText + (seconds < 5 ? "" : $"（已等待 {seconds} 秒）");
    }

    protected void ReportProgress(string message)
    {
        // Workers call this method, so it re-runs itself synchronously on the UI thread.
        if (InvokeRequired)
        {
            Invoke((MethodInvoker)(() => ReportProgress(message)));
            return;
        }
        // A repeated message keeps the phase's original start time, so the count runs from the
        // first report.
        if (progressText == message)
        {
            return;
        }
        progressText = message;
        phaseBegan = DateTime.UtcNow;
        UpdateProgressText();
        Output.Text = message;
        Output.Refresh();
    }

    /// <summary>
    /// Runs action on the UI thread while the calling worker waits. If Invoke raises a
    /// TargetInvocationException, the inner exception is rethrown with its stack preserved, so Run
    /// displays the real message.
    /// </summary>
    protected void ConfirmOnUi(Action action)
    {
        if (InvokeRequired)
        {
            try { Invoke((MethodInvoker)(() => ConfirmOnUi(action))); }
            catch (TargetInvocationException exception)
            {
                if (exception.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                }
                throw;
            }
            return;
        }
        ReportProgress("等待 Windows 确认：请在“安全警告”中选择“是”或“否”。");
        // The wait cursor is dropped and the window brought forward so the user can respond. The
        // earlier cursor state is restored even if action throws.
        var oldWaitCursor = UseWaitCursor;
        UseWaitCursor = false;
        Cursor.Current = Cursors.Default;
        Activate();
        BringToFront();
        operation.Refresh();
        try
        {
            action();
        }
        finally
        {
            UseWaitCursor = oldWaitCursor;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            progressTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Hook that runs whenever Run changes Busy; the default does nothing.
    /// </summary>
    protected virtual void UpdateButtons()
    {
    }

    protected static string Desktop() => Paths.Absolute(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolderOption.DoNotVerify), false);
}
