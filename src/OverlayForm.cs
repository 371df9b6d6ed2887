using System.Drawing;
using Microsoft.Win32;

namespace TorlaRo;

/// <summary>
/// Small borderless always-on-top overlay at the top right of the primary screen: one row per
/// reading, read again every second; right-click for the shortcut menu.
/// </summary>
internal sealed class OverlayForm : Form
{
    private const int Pad = 6, RowHeight = 18;
    private readonly SensorReader _reader = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly int _labelWidth;
    private List<(string Label, string Value)> _rows = [];

    public OverlayForm()
    {
        Text = "LORVAREL Vitals";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        DoubleBuffered = true;
        BackColor = Color.Black;
        ForeColor = Color.White;
        Font = new Font(FontFamily.GenericMonospace, 9f);
        // Fan labels are at most 12 characters wide.
        _labelWidth = TextRenderer.MeasureText(new string('W', 12), Font).Width;
        ContextMenuStrip = CreateMenu();
        _timer.Tick += (_, _) => Poll();
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        Poll();
        _timer.Start();
    }

    /// <summary>The rows the overlay paints for one poll: label, then values; "--" stands for a missing reading.</summary>
    internal static List<(string Label, string Value)> Rows(Vitals v)
    {
        var rows = new List<(string Label, string Value)>
        {
            ("CPU", $"{N(v.CpuTemp)} °C  {N(v.CpuUsage)} %  {N(v.CpuPower)} W"),
            ("GPU", $"{N(v.GpuTemp)} °C  {N(v.GpuUsage)} %  {N(v.GpuPower)} W  {N(v.GpuPowerLimit)} % limit"),
            ("RAM", $"{N(v.RamUsage)} %  {N(v.RamUsed, "0.0")} / {N(v.RamTotal, "0.0")} GB"),
        };
        rows.AddRange(v.Fans.Select(f => (f.Label, $"{N(f.Rpm)} RPM  {N(f.Control)} %")));
        if (!v.DriverInstalled) rows.Add(("Driver", "PawnIO driver is not installed: most sensors are unavailable"));
        if (v.Error is not null) rows.Add(("Error", v.Error));
        return rows;
    }

    private static string N(float? value, string format = "0") => value?.ToString(format) ?? "--";

    private void Poll()
    {
        _rows = Rows(_reader.Read());
        var width = _rows.Max(r => TextRenderer.MeasureText(r.Value, Font).Width);
        ClientSize = new Size(_labelWidth + width + 4 * Pad, _rows.Count * RowHeight + 2 * Pad);
        var area = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(area.Right - Width, area.Top);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var x = _labelWidth + 2 * Pad;
        for (var i = 0; i < _rows.Count; i++)
        {
            var y = Pad + i * RowHeight;
            TextRenderer.DrawText(e.Graphics, _rows[i].Label, Font, new Point(Pad, y), Color.Silver);
            TextRenderer.DrawText(e.Graphics, _rows[i].Value, Font, new Point(x + Pad, y), ForeColor);
        }
        e.Graphics.DrawLine(Pens.DimGray, x, Pad, x, ClientSize.Height - Pad);
    }

    private ContextMenuStrip CreateMenu()
    {
        var desktop = new ToolStripMenuItem("Desktop shortcut", null, (_, _) => Try(Shortcuts.CreateDesktop));
        var startMenu = new ToolStripMenuItem("Start menu shortcut", null, (_, _) => Try(Shortcuts.CreateStartMenu));
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            desktop,
            startMenu,
            new ToolStripMenuItem("Remove shortcuts", null,
                (_, _) => Try(() => MessageBox.Show(this, $"Removed {Shortcuts.RemoveAll()} shortcut(s).", Text))),
            new ToolStripMenuItem("Exit", null, (_, _) => Close()),
        });
        // A link may come or go while the app runs, so the checks are read as the menu opens.
        menu.Opening += (_, _) =>
        {
            desktop.Checked = Shortcuts.DesktopExists;
            startMenu.Checked = Shortcuts.StartMenuExists;
        };
        return menu;
    }

    /// <summary>Shows a failure (e.g. no Windows Script Host) in a message box instead of throwing.</summary>
    private void Try(Action action)
    {
        try { action(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // After sleep the sensors may be gone or stale, so the computer is opened afresh.
        if (e.Mode == PowerModes.Resume) _reader.Reopen();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _timer.Dispose();
        _reader.Dispose();
        base.OnFormClosed(e);
    }
}
