// One row of the Place board (a GPU, RAM or the drive): its layer sliders, labels, stacked bar and the table chip.
using System;
using System.Drawing;
using System.Windows.Forms;

class Lane : Panel
{
    public int Dest;                        // lane index: GPUs, then RAM, then the drive
    public bool IsRam, IsDrive, Whole;      // Whole: a remote device taken as one block
    public bool HasExperts, Dense;
    public Color Col;
    public string Title = string.Empty, Sub = string.Empty, Info = string.Empty;
    public double Cap, CoreGB, KvGB, ExpGB, OtherGB, TableGB;
    public Slider SCore = new Slider(), SExp = new Slider();
    public Label LCore = new Label { AutoSize = false, UseMnemonic = false }, LExp = new Label { AutoSize = false, UseMnemonic = false };
    public Label Chip;                      // the big-table chip while it sits here

    /// <summary>
    /// TextW is the left column for the title, subtitle and chip; LabelW is the column for the
    /// value labels right of the sliders. The sliders and the bar get the width between them.
    /// </summary>
    const int TextW = 270, LabelW = 230;

    public Lane()
    {
        DoubleBuffered = true; ResizeRedraw = true; AllowDrop = true; Height = 78;
        Controls.Add(SCore); Controls.Add(SExp);
        Controls.Add(LCore); Controls.Add(LExp);
    }

    /// <summary>
    /// The experts slider gets a second row only for a lane that has experts and is neither a
    /// remote device taken whole nor the drive. LayoutParts uses this for both the height and the
    /// visibility.
    /// </summary>
    bool TwoRows { get { return HasExperts && !Whole && !IsDrive; } }

    // Places the sliders, labels and chip for the current width.
    public void LayoutParts()
    {
        Height = TwoRows ? 104 : 78;
        // Slider width: with Width 800 it is 800 - 270 - 230 - 20 = 280. It never drops below 80,
        // so a very narrow lane pushes the labels past its right edge.
        int sw = Math.Max(80, Width - TextW - LabelW - 20);
        SCore.SetBounds(TextW, 8, sw, 28); LCore.SetBounds(TextW + sw + 8, 12, LabelW, 20);
        SExp.SetBounds(TextW, 40, sw, 28); LExp.SetBounds(TextW + sw + 8, 44, LabelW, 20);
        // The drive lane has no sliders; OnPaint draws its Info text in that area instead.
        SCore.Visible = LCore.Visible = !IsDrive;
        SExp.Visible = LExp.Visible = TwoRows;
        // A chip left on this lane is pinned under the subtitle, in the text column.
        if (Chip != null) { Chip.Left = 14; Chip.Top = 48; }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var path = Th.Round(new RectangleF(0.5f, 0.5f, Width - 2, Height - 2), 8))
        {
            using (var b = new SolidBrush(Th.Card)) g.FillPath(b, path);
            using (var p = new Pen(Th.Border)) g.DrawPath(p, path);
        }
        using (var b = new SolidBrush(Col)) g.FillRectangle(b, 1, 8, 4, Height - 16);
        var flags = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        using (var bold = new Font(Font, FontStyle.Bold)) TextRenderer.DrawText(g, Title, bold, new Rectangle(14, 8, TextW - 20, 18), Th.Text, flags);
        TextRenderer.DrawText(g, Sub, Font, new Rectangle(14, 28, TextW - 20, 16), Th.Muted, flags);
        if (IsDrive) TextRenderer.DrawText(g, Info, Font, new Rectangle(TextW, 12, Width - TextW - 12, 36), Th.Muted, TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        // The stacked bar: core, KV, experts, other parts and tables against the capacity.
        double used = CoreGB + KvGB + ExpGB + OtherGB + TableGB, full = Math.Max(Cap, used);
        var bar = new Rectangle(TextW, Height - 18, Width - TextW - 140, 8);
        using (var b = new SolidBrush(Th.Input)) g.FillRectangle(b, bar);
        float x = bar.X;
        var parts = new[] { CoreGB, KvGB, ExpGB, OtherGB, TableGB };
        var cols = new[] { Col, Th.Mix(Col, Color.White, .45), Th.Mix(Col, Th.Bg, .4), Th.Muted, Th.TableColor };
        // The full > 0 guard skips drawing when there is no capacity and nothing used, which
        // avoids dividing by zero.
        for (int i = 0; i < parts.Length && full > 0; i++)
        {
            float w = (float)(bar.Width * parts[i] / full);
            using (var b = new SolidBrush(cols[i])) g.FillRectangle(b, x, bar.Y, w, bar.Height);
            x += w;
        }
        // The capacity mark is drawn only when a known capacity is exceeded.
        if (Cap > 0 && used > Cap) using (var p = new Pen(Th.Bad, 2)) g.DrawLine(p, bar.X + (float)(bar.Width * Cap / full), bar.Y - 3, bar.X + (float)(bar.Width * Cap / full), bar.Bottom + 3);
        // The label reads like "30.0 / 24.0 GB", in the bad colour when over capacity. With Cap 0
        // only the used figure shows.
        TextRenderer.DrawText(g, used.ToString("0.0") + (Cap > 0 ? " / " + Cap.ToString("0.0") : string.Empty) + " GB", Font, new Rectangle(Width - 130, Height - 23, 120, 16), used > Cap && Cap > 0 ? Th.Bad : Th.Muted, flags);
    }
}
