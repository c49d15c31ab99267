/*
 * Draws a CheckBox as a pill-shaped on/off switch in the UiTheme colours and replaces the standard
 * painting entirely. When disabled, the track is translucent and the knob muted.
 */
using System.Drawing.Drawing2D;

namespace Syrinor.Uploader.Tray;

/// <summary>
/// An on/off switch: a CheckBox drawn as a rounded track with a sliding knob.
/// </summary>
sealed class SyrinorSwitch : CheckBox
{
    public SyrinorSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(46, 24);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? UiTheme.Surface);
        var d = Height - 1;
        using var track = new GraphicsPath();
        track.AddArc(0, 0, d, d, 90, 180);
        track.AddArc(Width - 1 - d, 0, d, d, 270, 180);
        track.CloseFigure();
        var color = Checked ? UiTheme.Accent : UiTheme.Line;
        using (var brush = new SolidBrush(Enabled ? color : Color.FromArgb(90, color)))
            g.FillPath(brush, track);
        var knob = d - 6;
        using var knobBrush = new SolidBrush(Enabled ? UiTheme.Text : UiTheme.Muted);
        // At the default 46×24 size, d is 23 and the knob is 17, so the knob sits at x 3 when off
        // and at x 25 (46−1−23+3) when on, three pixels inside each end.
        g.FillEllipse(knobBrush, Checked ? Width - 1 - d + 3 : 3, 3, knob, knob);
    }
}
