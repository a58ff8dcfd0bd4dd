// The place map: the machines a token passes through, their devices, and the layer colour strips.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

class PoolMap : Control
{
    public List<MapStop> Stops = new List<MapStop>();
    public List<string> Hops = new List<string>();   // the link between stop i and i+1
    public Color[] CoreCol = new Color[0], ExpCol = new Color[0];

    const int BoxW = 210, DevH = 60, Gap = 90, Head = 38;

    public PoolMap() { DoubleBuffered = true; ResizeRedraw = true; }

    int PerRow { get { return System.Math.Max(1, (Width - 20 + Gap) / (BoxW + Gap)); } }
    int RowH { get { return Head + System.Math.Max(1, Stops.Select(s => s.Devs.Count).DefaultIfEmpty(1).Max()) * (DevH + 6) + 16; } }

    // The height that shows every stop (wrapped to the width) and the two strips.
    public int NeedHeight()
    {
        int rows = (Stops.Count + PerRow - 1) / PerRow;
        return System.Math.Max(60, rows * RowH + (CoreCol.Length > 0 ? 40 : 0) + 10);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(Th.Card);
        var flags = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        if (Stops.Count == 0) { TextRenderer.DrawText(g, "Open a model to see where its layers go.", Font, new Rectangle(10, 10, Width - 20, 20), Th.Muted, flags); return; }
        for (int i = 0; i < Stops.Count; i++)
        {
            MapStop s = Stops[i];
            int x = 10 + i % PerRow * (BoxW + Gap), y = 6 + i / PerRow * RowH;
            using (var bold = new Font(Font, FontStyle.Bold)) TextRenderer.DrawText(g, s.Rig, bold, new Rectangle(x, y, BoxW, 18), s.Offline ? Th.Bad : s.Helper ? Th.Brand2 : Th.Text, flags);
            TextRenderer.DrawText(g, s.Sub, Font, new Rectangle(x, y + 18, BoxW, 16), Th.Muted, flags);
            for (int k = 0; k < s.Devs.Count; k++) s.Devs[k].Draw(g, new Rectangle(x, y + Head + k * (DevH + 6), BoxW, DevH), Font);
            if (i < Stops.Count - 1 && (i + 1) % PerRow != 0)
            {
                int ay = y + Head + DevH / 2;
                using (var p = new Pen(Th.Muted, 2) { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor }) g.DrawLine(p, x + BoxW + 6, ay, x + BoxW + Gap - 6, ay);
                if (i < Hops.Count) TextRenderer.DrawText(g, Hops[i], Font, new Rectangle(x + BoxW, ay - 20, Gap, 16), Th.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
        }
        if (CoreCol.Length == 0) return;
        int top = (Stops.Count + PerRow - 1) / PerRow * RowH + 8;
        float w = (Width - 20f) / CoreCol.Length;
        for (int l = 0; l < CoreCol.Length; l++)
        {
            using (var b = new SolidBrush(CoreCol[l])) g.FillRectangle(b, 10 + l * w, top, System.Math.Max(1, w - 1), 10);
            if (l < ExpCol.Length) using (var b = new SolidBrush(ExpCol[l])) g.FillRectangle(b, 10 + l * w, top + 14, System.Math.Max(1, w - 1), 10);
        }
        TextRenderer.DrawText(g, "layers 0 … " + (CoreCol.Length - 1) + ": core above, experts below", Font, new Rectangle(10, top + 26, Width - 20, 14), Th.Muted, flags);
    }
}
