// One device box on the place map: name, layers, use against capacity.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

class MapDev
{
    public string Name = string.Empty, Detail = string.Empty, Layers = string.Empty;
    public double Used, Cap;
    public double Progress = -1;    // below 0: no transfer bar
    public Color Col;
    public bool Bad;

    // Draws the box: name, layers, detail, and a bar of use against capacity (or of the transfer).
    public void Draw(Graphics g, Rectangle r, Font f)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Th.Round(r, 6))
        {
            using (var b = new SolidBrush(Th.Mix(Th.Card, Col, .12))) g.FillPath(b, path);
            using (var p = new Pen(Bad ? Th.Bad : Col, Bad ? 2 : 1)) g.DrawPath(p, path);
        }
        var flags = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        using (var bold = new Font(f, FontStyle.Bold)) TextRenderer.DrawText(g, Name, bold, new Rectangle(r.X + 8, r.Y + 4, r.Width - 16, 18), Th.Text, flags);
        TextRenderer.DrawText(g, Layers, f, new Rectangle(r.X + 8, r.Y + 22, r.Width - 16, 16), Th.Muted, flags);
        TextRenderer.DrawText(g, Detail, f, new Rectangle(r.X + 8, r.Y + 38, r.Width - 16, 16), Bad ? Th.Bad : Th.Muted, flags);
        double share = Progress >= 0 ? Progress : Cap > 0 ? Used / Cap : 0;
        var bar = new Rectangle(r.X + 8, r.Bottom - 9, r.Width - 16, 4);
        using (var b = new SolidBrush(Th.Border)) g.FillRectangle(b, bar);
        using (var b = new SolidBrush(Bad ? Th.Bad : Col)) g.FillRectangle(b, bar.X, bar.Y, (int)(bar.Width * Math.Max(0, Math.Min(1, share))), bar.Height);
    }
}
