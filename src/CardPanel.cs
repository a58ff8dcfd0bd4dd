// A page card: a panel with a rounded outline.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

class CardPanel : Panel {
    public CardPanel() { DoubleBuffered = true; ResizeRedraw = true; }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The outline is inset half a pixel so the one-pixel pen falls on whole pixels, and shrunk
        // by two so the right and bottom edges stay inside the panel.
        using (var path = Th.Round(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), 10))
        using (var p = new Pen(Th.Border)) e.Graphics.DrawPath(p, path);
    }
}
