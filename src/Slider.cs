// A flat slider: Max steps, the user may drag up to Limit; ValueChanged on every change, DragDone when the mouse lets go.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

class Slider : Control {
    int max = 10, val;
    bool drag;
    public int Limit = 10;
    public Color Fill = Th.Accent;
    public event EventHandler ValueChanged, DragDone;

    public Slider() { Height = 28; Cursor = Cursors.Hand; DoubleBuffered = true; }

    public int Max { get { return max; } set { max = Math.Max(0, value); if (val > max) Value = max; Invalidate(); } }
    public int Value {
        get { return val; }
        set { int v = Math.Max(0, Math.Min(max, value)); if (v == val) return; val = v; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); }
    }

    int X(int v) { return 8 + (int)((Width - 16) * (max == 0 ? 0 : (double)v / max)); }
    void Pick(int x) { Value = Math.Min(Limit, (int)Math.Round((x - 8) * (double)max / Math.Max(1, Width - 16))); }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (!Enabled) return; drag = true; Pick(e.X); }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (drag) Pick(e.X); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (!drag) return; drag = false; if (DragDone != null) DragDone(this, EventArgs.Empty); }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        int y = Height / 2, x = X(val);
        using (var p = new Pen(Th.Border, 4)) g.DrawLine(p, 8, y, Width - 8, y);
        if (Limit < max) using (var p = new Pen(Th.Mix(Th.Border, Th.Bad, .4), 4)) g.DrawLine(p, X(Limit), y, Width - 8, y);
        using (var p = new Pen(Enabled ? Fill : Th.Muted, 4)) g.DrawLine(p, 8, y, x, y);
        using (var b = new SolidBrush(Enabled ? Fill : Th.Muted)) g.FillEllipse(b, x - 7, y - 7, 14, 14);
    }
}
