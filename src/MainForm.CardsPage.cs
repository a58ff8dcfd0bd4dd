/*
 * Builds the Cards page and provides the layout and logging helpers shared with other pages.
 * PageCards puts card panels at fixed coordinates in a scrolling panel. Buttons made through
 * CardBtn log their exceptions, and paid ones are recorded so RefreshCardsLock can enable them
 * from Paid. PaidGate checks Paid again on each click. FixCardsIn grows cards whose subtitle wraps
 * and pushes the controls below them down. Reflow closes the vertical gaps left by hidden
 * view-tagged sections, measuring from rectangles recorded the first time it sees each control.
 * CLog appends coloured lines to cardLog from any thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

partial class MainForm : Form
{
    void FixCardsIn(Control parent)
    {
        // Every child except a card panel is handled first, so containers nested at any depth are
        // done before this level's cards move.
        foreach (Control c in parent.Controls) if (!(c is CardPanel)) FixCardsIn(c);
        var cards = parent.Controls.OfType<CardPanel>().ToList();
        if (cards.Count == 0) return;
        var dCard = new Dictionary<Control, int>();
        var top0 = new Dictionary<Control, int>(); var bot0 = new Dictionary<Control, int>();
        // Edges are recorded before any card grows, and the push pass below measures from these
        // original edges. dCard starts at 0, so only cards that grow push anything.
        foreach (Control c in parent.Controls) { top0[c] = c.Top; bot0[c] = c.Bottom; dCard[c] = 0; }

        foreach (var card in cards)
        {
            // The subtitle is found by its exact position (17, 37) and its tag. A card without
            // one, or with empty text, keeps its size.
            var sub = card.Controls.OfType<Label>().FirstOrDefault(l => l.Top == 37 && l.Left == 17 && (l.Tag as string) == ll.S("f5DM7jo="));
            if (sub == null || string.IsNullOrEmpty(sub.Text)) continue;
            var title = card.Controls.OfType<Label>().FirstOrDefault(l => l.Top == 12 && l.AutoSize);
            // Header controls sit near the top (above 44) and more than 200 px right of the
            // subtitle, such as the buttons on the title row.
            var header = card.Controls.Cast<Control>().Where(k => k != sub && k != title && k.Top < 44 && k.Left > sub.Left + 200).ToList();
            // The subtitle is narrowed to end 12 px before the leftmost header control, but never
            // below 240 px or above its current width. For example, at Left 17 with a button at
            // 806, the width becomes 806 - 12 - 17 = 777.
            if (header.Count > 0) sub.Width = Math.Max(240, Math.Min(sub.Width, header.Min(k => k.Left) - 12 - sub.Left));
            // Do not resize the card to match the shortened subtitle. Only make the subtitle fit the
            // space left of the panel's other controls so it keeps out of the buttons' lane.
            int sH = TextRenderer.MeasureText(sub.Text, sub.Font, new Size(sub.Width, int.MaxValue), TextFormatFlags.WordBreak).Height + 2;
            // The body is every undocked control other than the subtitle, the title and the
            // header.
            var other = card.Controls.Cast<Control>().Where(k => k != sub && k != title && !header.Contains(k) && k.Dock == DockStyle.None).ToList();
            // The top of the highest body control is where the subtitle's room ends. With no body,
            // the card's height is used.
            int origH = other.Count > 0 ? other.Min(k => k.Top) : card.Height;
            // For example, sub.Top 37 with text 40 px high needs 37 + 40 + 4 = 81. With the body
            // starting at 64, the card grows by 17.
            int need = sub.Top + sH + 4 - origH;           // grow the card only as much as the text needs
            // The height is at least the measured text, and otherwise no taller than the room
            // above the body.
            sub.Height = Math.Max(sH, Math.Min(sub.Height, origH - sub.Top - 2));
            if (need > 0)
            {
                foreach (Control k in other) k.Top += need;
                // dCard keeps the growth so the pass below can push siblings that sit under this
                // card.
                card.Height += need; dCard[card] = need;
            }
        }

        // covered records the shift each control receives. Working in original top order means
        // every control above is settled first. A control moves by the largest shift plus growth
        // among controls that ended at or above its top (within 2 px) and overlap it horizontally.
        // So if card A grows 17, B below it moves 17, and C below B moves covered[B] + dCard[B] =
        // 17.
        var covered = new Dictionary<Control, int>();
        foreach (Control c in parent.Controls.OfType<Control>().OrderBy(x => top0[x]))
        {
            int p = 0;
            foreach (Control o in parent.Controls)
                if (o != c && bot0[o] <= top0[c] + 2 && o.Left < c.Right && o.Right > c.Left && covered.ContainsKey(o))
                    p = Math.Max(p, covered[o] + dCard[o]);
            covered[c] = p;
            if (p > 0) c.Top = top0[c] + p;
        }
    }
    void ApplyView()
    {
        // Reflow runs first, and it also shows or hides the tagged sections. After that,
        // advInside, the other layouts and PerformLayout on all four pages work on the new
        // positions.
        foreach (Panel p in new[] { pgSetup, pgTune, pgRun }) Reflow(p);
        foreach (Control c in advInside) c.Visible = !simpleView;
        if (bView != null) bView.Text = simpleView ? ll.S("U4nUqy1UcKPDEzdQ") : ll.S("");
        LayoutExpert();
        LayoutRun();
        foreach (Panel p in new[] { pgSetup, pgTune, pgRun, pgExpert }) p.PerformLayout();
    }
    // Collapse vertical gaps: hidden Advanced-only and Simple-only panels are taken out of the
    // flow, and every remaining panel is shifted up to close the space they leave.
    void Reflow(Panel p)
    {
        // Scrolling back to the top keeps Top values in unscrolled coordinates. Otherwise the
        // rectangles recorded in home would be offset by the scroll.
        p.AutoScrollPosition = Point.Empty;
        var inPanel = p.Controls.Cast<Control>().Where(k => k.Dock == DockStyle.None).ToList();
        // home keeps each control's first-seen rectangle, and every reflow measures from it.
        // Toggling the view repeatedly therefore never adds up shifts.
        foreach (Control c in inPanel) if (!home.ContainsKey(c)) home[c] = new Rectangle(c.Left, c.Top, c.Width, c.Height);
        var hiddenBands = new List<int[]>();
        foreach (Control c in inPanel)
        {
            if (!Hidden(c)) continue;
            // A band runs from the control's home top to its bottom plus 12 px of the gap below
            // it.
            var h = home[c]; int a = h.Top, b = h.Bottom + 12;
            // Collapse only sections with no visible content directly alongside.
            // Everything else reflows up.
            bool alongside = inPanel.Any(o => o != c && !Hidden(o) && home[o].Top < b && home[o].Bottom > a);
            // When visible content overlaps the band vertically, the band is not collapsed, so
            // that neighbour does not move.
            if (!alongside) hiddenBands.Add(new[] { a, b });
        }
        var merged = new List<int[]>();                       // coalesce into a clean, gap-free run
        // Bands are sorted by their start. One that starts at or before the previous band's end
        // extends it, so [100,212] and [200,320] become one band [100,320] worth 220 px instead of
        // 232.
        foreach (var r in hiddenBands.OrderBy(x => x[0]))
            if (merged.Count > 0 && r[0] <= merged[merged.Count - 1][1]) merged[merged.Count - 1][1] = Math.Max(merged[merged.Count - 1][1], r[1]);
            else merged.Add(new[] { r[0], r[1] });
        p.SuspendLayout();
        foreach (Control c in inPanel)
        {
            // Only Advanced/Simple-tagged sections show or hide with the view. Untagged content
            // (an empty placeholder, an informational label) keeps its own fixed visibility.
            if (advanced.Contains(c) || simpleOnly.Contains(c)) c.Visible = !Hidden(c);
            int top = home[c].Top;
            // Only bands ending at or above the control's home top (with 1 px tolerance) count. A
            // control inside or above a band is therefore not moved by it.
            int shift = merged.Where(g => g[1] <= top + 1).Sum(g => g[1] - g[0]);
            c.Top = top - shift;
        }
        p.ResumeLayout();
    }
    void CLog(string s, Color c)
    {
        // Messages are dropped while the log is not built yet or after it is disposed.
        if (cardLog == null || cardLog.IsDisposed) return;
        // Called from another thread, it posts itself to the UI thread and returns. A failed
        // BeginInvoke is ignored.
        if (cardLog.InvokeRequired) { try { cardLog.BeginInvoke(new Action(delegate { CLog(s, c); })); } catch { } return; }
        // Putting the caret at the end and setting the colour first makes the appended text take
        // colour c. The colour is then reset and the box scrolls to the new line.
        cardLog.SelectionStart = cardLog.TextLength; cardLog.SelectionColor = c;
        cardLog.AppendText(s + ll.S("H+8=")); cardLog.SelectionColor = cardLog.ForeColor; cardLog.ScrollToCaret();
    }

    // Paid actions unlock with a pro licence, owner status or a licence that carries the tool.
    bool Paid { get { return isPro || licOwner || LicHasTool(ll.S("")); } }
    /// <summary>
    /// When the gate fails, it shows a status, opens the licence dialog and returns false, so the
    /// button's action does not run.
    /// </summary>
    bool PaidGate() { if (Paid) return true; Status(ll.S("Ro3Z/98Hl/bvIVWN4wk8GuK8qIfaNAK2jh5hAwNewbpEzKmEnUQGJ4/7+US8EVz1qoZmhMGvoMvULYIc4zMm670RHxz2tsP4Acujt3xvW7Tn+z=="), Th.Warn); ShowLicense(); return false; }
    /// <summary>
    /// Paid buttons go into cardsPaid for RefreshCardsLock, and their click passes PaidGate again.
    /// Any exception from the action is logged to the card log instead of leaving the handler.
    /// </summary>
    Button CardBtn(Control p, string t, int x, int y, int w, bool primary, bool paid, Action act)
    { var b = B(p, t, x, y, w, primary, 32); if (paid) cardsPaid.Add(b); b.Click += delegate { if (paid && !PaidGate()) return; try { act(); } catch (Exception ex) { CLog(ll.S("QpfX6TJUae2K") + ex.Message, Th.Bad); } }; return b; }
    void RefreshCardsLock()
    {
        if (pgCards == null) return;
        // StyleButton runs again so the look matches the new enabled state.
        foreach (Control b in cardsPaid) { b.Enabled = Paid; StyleButton((Button)b); }   // disabled (greyed) until a purchase is activated
        // The lock notice is shown only on Windows, the one platform where the paid sections stay
        // visible.
        if (lCardsLock != null) lCardsLock.Visible = !Paid && Os.Win;
    }

    Panel PageCards()
    {
        // Cards sit at fixed absolute positions down one auto-scrolling panel, and each Top is set
        // past the bottom of the card above. For example, 14 + 196 = 210, so the next card starts
        // at 220.
        var P = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Th.Bg };

        var cd = Card(P, ll.S(""), 14, 14, 1232, 196, Os.Win ? ll.S("") : ll.S(""));
        CardBtn(cd, ll.S(""), 806, 14, 206, true, false, delegate { ShowRuntimes(null, false); });
        // Diagnostics are free for everyone (no PaidGate).
        CardBtn(cd, ll.S(""), 1020, 14, 196, false, false, FindCards);
        CardBtn(cd, ll.S(""), 1020, 50, 196, false, false, ShowEcc);
        cardGrid = Grid(cd, 17, 64, 1198, 122);
        cardGrid.ScrollBars = ScrollBars.Vertical; cardGrid.AllowUserToResizeRows = false;
        foreach (string h in new[] { ll.S("UYTK7w=="), ll.S("RIDW7zFD"), "PCIe", ll.S("QZHZ/ytC"), ll.S("qsLqg1YN") })
            cardGrid.Columns.Add(h, h);
        // One weight per column, in the order the five columns were added above.
        int[] weights = { 240, 70, 95, 120, 260 };
        for (int i = 0; i < weights.Length; i++) cardGrid.Columns[i].FillWeight = weights[i];

        var bl = Card(P, ll.S(""), 14, 220, 1232, 196, ll.S(""));
        lCudaInfo = new Label { Left = 20, Top = 66, Width = 1190, Height = 40, UseMnemonic = false, Font = new Font(ll.S("QYDf5DsRUZ4="), 9.25f), Text = ll.S("") };
        bl.Controls.Add(lCudaInfo);
        CardBtn(bl, ll.S("UY3d6DU="), 17, 110, 100, false, false, DoCudaCheck);
        CardBtn(bl, ll.S(""), 127, 110, 190, false, false, delegate { PTools.Open(ll.S("")); });
        CardBtn(bl, ll.S(""), 327, 110, 210, false, false, delegate { ShowRuntimes(null, false); });
        CardBtn(bl, ll.S(""), 547, 110, 250, true, false, ShowBuild);
        CardBtn(bl, ll.S("R5bdqypZYffMFD5KhaH5C2J3ndLiBQ=="), 807, 110, 200, false, false, UseBuiltLlama);
        lCudaTools = new Label { Left = 20, Top = 152, Width = 1190, Height = 36, UseMnemonic = false, ForeColor = Th.Muted, Font = new Font(ll.S("QYDf5DsRUZ4="), 8.75f), Text = ll.S("") };
        bl.Controls.Add(lCudaTools);

        // "Needs a licence" notice for the paid blocks below.
        lCardsLock = new Label { Left = 30, Top = 422, Width = 900, Height = 40, Font = new Font(ll.S(""), 9.5f), ForeColor = Th.Warn, UseMnemonic = false, Text = ll.S("") };
        P.Controls.Add(lCardsLock);

        // Activate stays in its own lane so the paid-section note cannot cover it.
        CardBtn(P, ll.S(""), 940, 426, 150, true, false, ShowLicense);

        var pk = Card(P, ll.S(""), 14, 466, 1232, 250, ll.S(""));
        L(pk, ll.S(""), 17, 92, 170);
        // Choosing a folder opens the package straight away. An empty result leaves the box as it
        // was.
        tDrvPkg = Txt(pk, 230, 90, 690); CardBtn(pk, ll.S(""), 930, 90, 90, false, false, delegate {
            string f = PickFolder(ll.S("")); if (f != string.Empty) { tDrvPkg.Text = f; OpenPkg(); } });
        CardBtn(pk, ll.S(""), 1028, 90, 130, false, false, AutoFindPkg);
        lDrvInfo = new Label { Left = 20, Top = 128, Width = 1190, Height = 24, ForeColor = Th.Muted, UseMnemonic = false, Text = "" };
        pk.Controls.Add(lDrvInfo);
        CardBtn(pk, ll.S(""), 17, 160, 230, true, true, DoPatch);
        // Runs in the background through RunCards, so the cards are found again when it finishes.
        // It is registered as a paid button.
        CardBtn(pk, ll.S("RpDK5X5eavf5EDFRgundDCFwm8iuLFFqtd/5"), 257, 160, 230, false, true, delegate { RunCards(ll.S("QID6ygw="), delegate { ReBar.Apply(gpuList, false, CLog); }); });
        CardBtn(pk, ll.S(""), 497, 160, 170, false, false, DoUnpatch);
        var bTools = CardBtn(pk, ll.S(""), 677, 160, 250, false, false, ShowTools);
        // A failure while creating the tooltip is ignored.
        try { new ToolTip().SetToolTip(bTools, ll.S("")); } catch { }
        pk.Controls.Add(new Label { Left = 20, Top = 202, Width = 1200, Height = 40, ForeColor = Th.Text, Font = new Font(ll.S("QYDf5DsRUZ4="), 8.75f), UseMnemonic = false, Text = ll.S("") });
        var tt = Card(P, ll.S(""), 14, 730, 1232, 250, ll.S(""));
        L(tt, ll.S(""), 17, 92, 228); tRkRun = Txt(tt, 250, 90, 670);
        CardBtn(tt, ll.S(""), 930, 90, 90, false, false, delegate { string f = PickFolder(ll.S("")); if (f != string.Empty) tRkRun.Text = f; });
        L(tt, ll.S(""), 17, 128, 170); tRkBuild = Txt(tt, 250, 126, 670);
        CardBtn(tt, ll.S(""), 930, 126, 90, false, false, delegate { string f = PickFolder(ll.S("Qozb4H5Ia6LYXTxPl6T9QSFlmJvsFF1rvo3mPEqdqe1SbWyD27ELWW/9x+oiQdyjzhQlesOy8RVMaJKd4yFJ1g==")); if (f != string.Empty) tRkBuild.Text = f; });
        CardBtn(tt, ll.S(""), 17, 166, 160, false, false, DoRocmCheck);
        CardBtn(tt, ll.S(""), 187, 166, 230, true, true, DoRocmApply);
        CardBtn(tt, ll.S(""), 427, 166, 100, false, false, delegate { RunCards(ll.S(""), delegate { RocmFix.UndoBuild(tRkBuild.Text.Trim(), CLog); }); });
        var note = new Label { Left = 20, Top = 206, Width = 1200, Height = 36, ForeColor = Th.Muted, Font = new Font(ll.S("QYDf5DsRUZ4="), 8.75f), UseMnemonic = false, Text = ll.S("U4PM7iwRcL/DDnwDhqb1ATY1pNrsKVF1vorzc3WcuOoCZWyK3LEFQyqp2OZ2Wp2ix1Ukd4+s9UlZfZCT4DZAm7fXWCpwleTlH1MwgsWpKVx3tMRVbmKcovkGYHWPy/8rEmy+iwc+Uder7xVjeIbIrxFAer6OrHROju3PHSpgzM33BFx48A==") };
        tt.Controls.Add(note);
        // Log on its own full-width panel, out of the lock-note's way.
        var lp = Card(P, ll.S(""), 14, 994, 1232, 210, ll.S(""));
        cardLog = new RichTextBox { Left = 16, Top = 54, Width = 1200, Height = 142, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.None, ReadOnly = true, Font = new Font(ll.S(""), 9f) };
        lp.Controls.Add(cardLog);
        // The card above ends at 416, so the log moves up to 430 when the sections between are
        // hidden.
        if (!Os.Win)   // driver-package and ROCm sections are hidden here
        {
            foreach (Control c in new Control[] { lCardsLock, pk, tt })
                c.Visible = false;
            foreach (Control b in P.Controls.Cast<Control>().Where(x => x is Button && x.Text == ll.S("")).ToList()) b.Visible = false;
            foreach (Control b in bl.Controls.Cast<Control>().Where(x => x is Button && (x.Text.StartsWith("") || x.Text.StartsWith(ll.S("R5bdqypZYffMFD5KhaH5Cw==")))).ToList()) b.Visible = false;
            lCudaTools.Text = ll.S("");
            lp.Top = 430;          // log moves up under the cards
        }
        return P;
    }
}
