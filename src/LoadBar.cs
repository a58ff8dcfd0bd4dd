// A progress bar with its text on it; a percent below zero means busy with no figure.
using System;
using System.Drawing;
using System.Windows.Forms;

class LoadBar : Control {
    /// <summary>
    /// A pct below zero means busy mode with a moving block instead of a fill.
    /// </summary>
    double pct;
    string text = "";
    Color? col;
    int phase;
    readonly Timer spin = new Timer { Interval = 80 };

    /// <summary>
    /// Each tick moves phase by 4 and wraps at 100: 25 ticks of 80 ms, so one sweep takes about 2
    /// seconds.
    /// </summary>
    public LoadBar() { Height = 26; DoubleBuffered = true; spin.Tick += (s, e) => { phase = (phase + 4) % 100; Invalidate(); }; }

    public void Set(double pct, string text, Color? c = null) {
        this.pct = pct; this.text = text ?? ""; col = c;
        // The timer runs only in busy mode, so a figured bar does not repaint on its own.
        if (pct < 0) spin.Start(); else spin.Stop();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; var r = new Rectangle(Padding.Left, Padding.Top, Width - Padding.Horizontal - 1, Height - Padding.Vertical - 1);
        Color f = col ?? Th.Accent;
        using (var b = new SolidBrush(Th.Input)) g.FillRectangle(b, r);
        using (var b = new SolidBrush(Th.Mix(Th.Input, f, .55))) {
            // A quarter-width block slides from the left edge to the right edge. With width 200
            // and phase 50 it starts at X + 150 * 50 / 100 = X + 75.
            if (pct < 0) g.FillRectangle(b, r.X + (r.Width - r.Width / 4) * phase / 100, r.Y, r.Width / 4, r.Height);
            else g.FillRectangle(b, r.X, r.Y, (int)(r.Width * Math.Min(100, pct) / 100), r.Height);
        }
        using (var p = new Pen(Th.Border)) g.DrawRectangle(p, r);
        TextRenderer.DrawText(g, text, Font, r, Th.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// The timer is disposed with the control so its ticks stop.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) spin.Dispose(); base.Dispose(disposing); }
}
