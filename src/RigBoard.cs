// The board view of the Place page: machines and their devices; a click on a device reports its place.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

class RigBoard : Control
{
    public event Action<int> DevClicked;   // device index, -1 RAM, -2 drive
    public List<MapStop> Stops = new List<MapStop>();
    public List<int> Locs = new List<int>();           // the place of each device box, in drawing order

    const int Left0 = 190, TileW = 220, TileH = 62, Pad = 8;
    readonly List<Rectangle> tiles = new List<Rectangle>();

    public RigBoard() { DoubleBuffered = true; ResizeRedraw = true; Cursor = Cursors.Hand; }

    int PerRow { get { return Math.Max(1, (Width - Left0) / (TileW + Pad)); } }

    // Lays the tiles out for the current width; returns the height they take.
    int Place()
    {
        tiles.Clear();
        int y = 6;
        foreach (MapStop s in Stops)
        {
            for (int k = 0; k < s.Devs.Count; k++) tiles.Add(new Rectangle(Left0 + k % PerRow * (TileW + Pad), y + k / PerRow * (TileH + Pad), TileW, TileH));
            y += Math.Max(1, (s.Devs.Count + PerRow - 1) / PerRow) * (TileH + Pad) + 6;
        }
        return y;
    }

    public int NeedHeight() { return Math.Max(60, Place()); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(Th.Card);
        Place();
        var flags = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        int t = 0;
        foreach (MapStop s in Stops)
        {
            if (s.Devs.Count == 0) continue;
            Rectangle first = tiles[t];
            using (var bold = new Font(Font, FontStyle.Bold)) TextRenderer.DrawText(g, s.Rig, bold, new Rectangle(8, first.Y + 8, Left0 - 16, 18), s.Helper ? Th.Brand2 : Th.Text, flags);
            TextRenderer.DrawText(g, s.Sub, Font, new Rectangle(8, first.Y + 28, Left0 - 16, 16), Th.Muted, flags);
            foreach (MapDev d in s.Devs) d.Draw(g, tiles[t++], Font);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        Place();
        for (int i = 0; i < tiles.Count && i < Locs.Count; i++)
            if (tiles[i].Contains(e.Location) && DevClicked != null) DevClicked(Locs[i]);
    }
}
