/*
 * Dialog that lists EccCard entries from Ecc.Cards, draws each one itself, and offers actions on
 * all of them or on the selected ones. When the form is first shown, LoadCards fills the cards
 * field and the ListBox in the same order, and DrawCard then reads cards by item index. Switch
 * calls Ecc.Set on supported cards; for unsupported ones it offers MakeUsb, which filters cards
 * through UsbStick, runs UsbStickForm, writes a script file and starts a process on it. Extra
 * either copies Ecc.Diag to the clipboard or saves Ecc.LinuxScript, depending on Os.Win, and each
 * paid action first passes main.PaidGateFor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Calnetro;

class EccWindow : Form
{
    readonly MainForm main;
    ListBox list;
    Label status;
    CheckBox all;
    /// <summary>
    /// Must stay index-aligned with list.Items, because DrawCard looks up cards[e.Index]; LoadCards
    /// is the only place that replaces both.
    /// </summary>
    List<EccCard> cards = new List<EccCard>();

    public EccWindow(MainForm m)
    {
        main = m; Text = Loc.S("pTgXrk4Tt5OnpN8HZDzzRP19qgvR"); ClientSize = new Size(1000, 680);
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        BackColor = Th.Bg; ForeColor = Th.Text; Font = new Font(Loc.S("QYDf5DsRUZ4="), 9.5f);

        Controls.Add(new Label { Left = 24, Top = 16, Width = 700, Height = 36, Text = Loc.S("pTgXrk4Tt5OnpN8HZDzzRP19qgvRHLH3LMdyqH7JXTjzquNE"), Font = new Font(Loc.S("chlWrg=="), 18f) });
        Controls.Add(new Label
        {
            Left = 24, Top = 54, Width = 950, Height = 40, ForeColor = Th.Muted, UseMnemonic = false,
            Text = Loc.S("V6b7qzVUYafZXTEDkKzrTyF9jdjlQVZurt6gPUOBuL8GKjiS0eQWF268xOJ2QJLv1h0tO42g5gMdfsDe4zRDjauFGSV60aL+Elhjw9DlNV9ysMxbLEiAtLRNFGaU1+UxVSWx314+QpHq+wImc5qc7gBafa+Os3RguO3PHWZ8mtrgHBg47JHDFQqesdESaTHPrfMcXmDB3vIpWSC2yBY5eJrl/gRMMYWX6DRXZLPbXCJNka33Ti5mx9utDFxovskNckaXpeoUPGPEnd4MQmG1weV1QZXu1RwiOoup4QtOba3XpTFY3rLMFiR6lae2CFJrwsznLg5itclaPleasvoEH3CE2+B+UGquigk5TpPn")
        });

        Tile(Loc.S("LH7wQ/Mto7HiHabz"), Loc.S("N9tzEwhl1o7E+WbHurQVEAa99huhTCx8J8UolH3zMUaX2e7JDtv/JRiaxn/zB4yvuLNmd8j+"), Th.Warn, 24, 100, Loc.S("TYzlhDodZbw="));
        Tile(Loc.S("b4jeiz5GQJa5vajTkjfK4j64"), Loc.S("YYTe7iw="), Th.Good, 512, 100, Loc.S("TYDRhzoRUqSGgLDdjg=="));

        Controls.Add(new Label { Left = 24, Top = 262, Width = 400, Height = 24, Text = Loc.S("TIieiy8mfoT1IrvjuZotpjuBbqU="), Font = new Font(Loc.S("chlWrg=="), 11f) });
        list = new ListBox
        {
            Left = 24, Top = 290, Width = 952, Height = 210, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 64,
            BorderStyle = BorderStyle.None, BackColor = Th.Card, ForeColor = Th.Text, IntegralHeight = false, SelectionMode = SelectionMode.MultiExtended
        };
        list.DrawItem += DrawCard;
        Controls.Add(list);
        all = new CheckBox { Left = 24, Top = 512, AutoSize = true, Text = Loc.S("U4nUqz1QdrPZ"), Checked = true, ForeColor = Th.Text };
        Controls.Add(all);
        // Selecting any item unticks the all-cards box, so Switch and MakeUsb then act on the
        // selection; clearing the selection does not tick it again.
        list.SelectedIndexChanged += (s, e) => { if (list.SelectedIndices.Count > 0) all.Checked = false; };

        var bOn = Btn(Loc.S("pd3ThCl+qonV779ebks="), 130, 506, 170, true);
        bOn.Click += (s, e) => Switch(false);
        var bOff = Btn(Loc.S("TYfywydPEAukVJ9HmJ7o4oAXhx226x5V1Q=="), 310, 506, 150, false);
        bOff.Click += (s, e) => Switch(true);
        var bUsb = Btn(Loc.S("LH7wQ/Mruq/OO5PYobu2Ddqt573x6w=="), 470, 506, 190, false);
        // Passing null makes MakeUsb choose its own cards and reset the mode to false.
        bUsb.Click += (s, e) => MakeUsb(null, false);
        new ToolTip().SetToolTip(bUsb, Loc.S("LH7wQ/MtoKLKFo6wmoA1k+eZXn8yTg=="));
        var bRe = Btn(Loc.S("jAf9LqBPwegACcuFrGxkLcE="), 670, 506, 110, false);
        bRe.Click += (s, e) => LoadCards();
        var bExtra = Btn(Os.Win ? Loc.S("jZopITn94uHS683O+KPTyORev9ubpg==") : Loc.S("2IC+lzCYYp5OBp6H2kPrMlZNYRGrSu8=pUcL"), 790, 506, 186, false);
        bExtra.Click += (s, e) => Extra();

        status = new Label { Left = 24, Top = 552, Width = 952, Height = 70, ForeColor = Th.Muted, UseMnemonic = false, Font = new Font(Loc.S("QYDf5DsRUZ4="), 9.5f) };
        Controls.Add(status);
        var bClose = Btn(Loc.S("TZgMgw=="), 856, 630, 120, false); bClose.Click += (s, e) => Close();

        // Loading runs on Shown rather than in the constructor, so the window is already visible
        // while Ecc.Cards works under the wait cursor.
        Shown += (s, e) => LoadCards();
    }

    /// <summary>
    /// Creates a 34-pixel-high flat button, adds it to the form and returns it so the caller can
    /// attach a Click handler; primary buttons get the accent fill and white text.
    /// </summary>
    Button Btn(string t, int x, int y, int w, bool primary)
    {
        var b = new Button { Text = t, Left = x, Top = y, Width = w, Height = 34, FlatStyle = FlatStyle.Flat, Font = new Font(Loc.S("chlWrg=="), 9.5f), Cursor = Cursors.Hand, BackColor = primary ? Th.Accent : Th.Input, ForeColor = primary ? Color.White : Th.Text };
        b.FlatAppearance.BorderColor = primary ? Th.Accent : Th.Border;
        Controls.Add(b); return b;
    }

    /// <summary>
    /// Adds a fixed 464x150 panel whose Paint handler redraws a 4-pixel colour bar, the title, the
    /// tag at x=100 and the body wrapped in the remaining rectangle; fonts and brushes are created
    /// and disposed on each paint.
    /// </summary>
    void Tile(string title, string tag, Color c, int x, int y, string body)
    {
        var p = new Panel { Left = x, Top = y, Width = 464, Height = 150, BackColor = Th.Card };
        Controls.Add(p);
        p.Paint += (s, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var B = new SolidBrush(c)) g.FillRectangle(B, 0, 0, 4, p.Height);
            using (var f = new Font(Loc.S("chlWrg=="), 12f)) using (var B = new SolidBrush(c)) g.DrawString(title, f, B, 16, 10);
            using (var f = new Font(Loc.S("QYDf5DsRUZ4="), 9f)) using (var B = new SolidBrush(Th.Muted)) g.DrawString(tag, f, B, 100, 14);
            using (var f = new Font(Loc.S("QYDf5DsRUZ4="), 9.25f)) using (var B = new SolidBrush(Th.Text)) g.DrawString(body, f, B, new RectangleF(16, 40, p.Width - 28, p.Height - 44));
        };
    }

    void LoadCards()
    {
        // When Os.Win is false and the named environment variable is unset, the list is emptied
        // and Ecc.Cards is never called.
        if (!Os.Win && Environment.GetEnvironmentVariable(Loc.S("IIyMrzF1Zpzj")) == null)
        {
            cards = new List<EccCard>(); list.Items.Clear();
            status.Text = Loc.S("TobHqxpCeIb4IaFthsv8uWUlgkz6DFBg/rvj5np7rLFrJyONiNgZaniXzw7BSomskT+3Nf94xIg="); return;
        }
        Cursor = Cursors.WaitCursor;
        // A thrown exception is not shown directly: the list becomes empty and the message goes
        // into Ecc.LastError, which the empty-list branch below shows.
        try { cards = Ecc.Cards(); }
        catch (Exception e) { cards = new List<EccCard>(); Ecc.LastError = Loc.S("IYmb+iVFvoGeQXQkiebtv40=") + e.Message; }
        finally { Cursor = Cursors.Default; }

        // BeginUpdate/EndUpdate keeps the ListBox from repainting once per added item.
        list.BeginUpdate(); list.Items.Clear();
        foreach (var c in cards) list.Items.Add(c);
        list.EndUpdate();

        status.ForeColor = Th.Muted;
        // Branches are checked in order: empty list, then any pending card (shown in the warning
        // colour), then no supported card, then the normal text.
        if (cards.Count == 0)
            status.Text = Ecc.LastError.Length > 0 ? Ecc.LastError : Loc.S("XIqYyhN1JLTLDzRQ1q/zGixxxg==");
        else if (cards.Any(c => c.Pending))
        {
            status.Text = Loc.S("Vdp/PPIBQeM9MfSEtdYslM68bnLgwy9ujC19YHqBdO8Ya5R6Nr6fJkvIvh78d8jIFEKmtlhQLVMvi1Oytxjgq9agmyDXMBRkemASC0jBk13oJkOIg8=");
            status.ForeColor = Th.Warn;
        }
        else if (cards.All(c => !c.Supported))
            status.Text = Loc.S("e6MEfCPAnzuUM9bkSPPboOI7AtXrQU554Gv97/I=");
        else
            status.Text = Loc.S("ic2J6ADlm3WY9L2i40q09Lff");
        // Two per card that is on, e.g. three such cards give 6, appended with a plural suffix
        // only when the count is not 1; with no card on, nothing is appended.
        double est = cards.Count(c => c.IsOn) * 2.0;
        if (est > 0) status.Text += Loc.S("i8ffIdRXEmFBYGDsoJOcX5kUV2ClhqhwJRp0ALb+57J11ZgJhYKvF7Xq") + cards.Count(c => c.IsOn) + Loc.S("MobZ+To=") + (cards.Count(c => c.IsOn) == 1 ? "" : Loc.S("YQ==")) + Loc.S("0ARvdUbCLYqfvQj4s6/g7h4qvbee9SC1/F60dPX5") + est.ToString(Loc.S("Ig==")) + Loc.S("PYCR6Zrc4dKhrJaWu8mg377Vu7K9r5gdhpmIhDv00OuU3fzxTf59Ln861+iSGH/FhMk0MZfue9ZZ8vQmyyu99WozWQ==");
    }

    void DrawCard(object s, DrawItemEventArgs e)
    {
        // The ListBox can raise DrawItem with index -1, and the index must also be inside cards,
        // or the lookup would throw.
        if (e.Index < 0 || e.Index >= cards.Count) return;
        var c = cards[e.Index]; var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var r = e.Bounds;
        bool sel = (e.State & DrawItemState.Selected) != 0;
        using (var b = new SolidBrush(sel ? Th.Input : Th.Card)) g.FillRectangle(b, r);
        if (sel) using (var B = new SolidBrush(Th.Accent)) g.FillRectangle(B, r.X, r.Y + 6, 4, r.Height - 12);

        // Badge text precedence: a nonzero CmError wins, then a supported card shows
        // ModeText(CurrentMode), otherwise SizeSaysOn picks one of three texts for true, false and
        // null.
        string state = c.CmError != 0 ? Loc.S("Qrf3yRJ0SQ==")
            : c.Supported ? Loc.S("e8e+qz1zNZeJWcLBkfaGCl9dTg==") + EccCard.ModeText(c.CurrentMode)
            : c.SizeSaysOn == true ? Loc.S("TaaFiCZGKf/SHAJHgvnwHT6+q/rJ8SvWxj0gvdg=") : c.SizeSaysOn == false ? Loc.S("b/28wy94zNPlWJ9Elv/gNQZ09fezmQ==") : Loc.S("UKVJnCtG7L/hGBBJ");
        // Badge colour follows the same order, e.g. a card that is unsupported, has no error,
        // SizeSaysOn null and IsOn false gets Th.Muted, not Th.Warn.
        var col = c.CmError != 0 ? Th.Bad : (!c.Supported && c.SizeSaysOn == null) ? Th.Muted : (c.IsOn ? Th.Good : Th.Warn);
        var rr = new RectangleF(r.Right - 130, r.Y + 10, 112, 24);
        using (var pth = Th.Round(rr, 12))
        using (var b = new SolidBrush(Color.FromArgb(40, col))) g.FillPath(b, pth);
        using (var f = new Font(Loc.S("QYDf5DsRUZ4="), 9f)) using (var B = new SolidBrush(col)) g.DrawString(state, f, B, rr, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        using (var f = new Font(Loc.S("QYDf5DsRUZ4="), 10.5f)) using (var B = new SolidBrush(Th.Text)) g.DrawString(Loc.S("QYDe5zxQIA==") + (e.Index + 1) + Loc.S("MsWY") + c.Model, f, B, r.X + 16, r.Y + 8);
        // The VRAM part is added only when VramBytes is positive.
        string sub = Loc.S("03YnEpklTAzVh3EGlz+k") + c.Pci + (c.VramBytes > 0 ? Loc.S("MsWYSekRJPc=") + c.VramGB.ToString(Loc.S("IsuI")) + Loc.S("fQ==") : "");
        string note; var noteCol = Th.Muted;
        // The second line shows the Note for unsupported cards, the desired mode for pending ones,
        // and the Sec and Ded counts for cards that are on when Sec is not negative; negative Ded
        // shows as 0, and any positive count switches the note to the warning colour.
        if (!c.Supported) note = c.Note ?? "";
        else if (c.Pending) { note = Loc.S("8GMqqypEdrnZXQ==") + EccCard.ModeText(c.DesiredMode) + Loc.S("wg8WzyTc7hOzWIkTZ+EPZtLIA4A="); noteCol = Th.Warn; }
        else if (c.IsOn && c.Sec >= 0) { note = Loc.S("P9Ae+UKrUmuhDuWKk6LKg0U=") + c.Sec + Loc.S("zZNEYD7C9k8LMPArSxi6Am2qR9VU+i446/R9xIrvpMAv92NqSpwlp8WCQpQBQikyIkZMNO5I") + Math.Max(0, c.Ded); if (c.Sec > 0 || c.Ded > 0) noteCol = Th.Warn; }
        else note = c.CurrentMode == 0 ? Loc.S("Q9rRzTZXKdJjCjqcFS8gCNe6YHliQ45puaZHD0yEdGlS78bb0aGWfPsn3FZ7Ph4a0zVA0Yog") : string.Empty;
        using (var f = new Font(Loc.S("QYDf5DsRUZ4="), 8.75f))
        {
            using (var b = new SolidBrush(Th.Muted)) g.DrawString(sub, f, b, r.X + 16, r.Y + 30);
            using (var b = new SolidBrush(noteCol)) g.DrawString(note, f, b, r.X + 16, r.Y + 45);
        }
        using (var pen = new Pen(Th.Border)) g.DrawLine(pen, r.X + 10, r.Bottom - 1, r.Right - 10, r.Bottom - 1);
    }

    void Switch(bool on)
    {
        // Stops at once if main.PaidGateFor returns false; when Os.Win is false the action is
        // handled entirely by Extra.
        if (!main.PaidGateFor(Loc.S("p9jHwGl8VEHn1bzoQ/vRLdFg23xxZSrW/7gGj0uLapOHC9u5C7GNrJRKZd27zP4Ry1sjeA=="))) return;
        if (!Os.Win) { Extra(); return; }
        // Uses every loaded card while the all-cards box is ticked, otherwise only the selected
        // items.
        var pick = all.Checked ? cards.ToList() : list.SelectedItems.Cast<EccCard>().ToList();
        if (pick.Count == 0) { MessageBox.Show(this, Loc.S("Qozb4H5QJLTLDzQDn6e8GypwyNfnEkAnvMTyIFLV7PAAZWyC3fpEdmaxkOA3W5i8jA=="), Loc.S("XoTawztDYA=="), MessageBoxButtons.OK); return; }
        var ok = pick.Where(c => c.Supported).ToList();
        // Unsupported cards that have a CmError fall into neither group and are skipped without a
        // message.
        var bad = pick.Where(c => !c.Supported && c.CmError == 0).ToList();
        if (bad.Count > 0)
        {
            var w = MessageBox.Show(this, (bad.Count == 1 ? Loc.S("J/SOuNY4A5jKnNLGlo6Rrdnmvnt4") : Loc.S("J/SOuNY4A5jKnNLGlo6Rrdnmvnt4") + bad.Count + Loc.S("MofX6ixVd/fCHCZG")) + Loc.S("pIWAjilqJG6JEN31bbrjwWFmhu/mv/ed1CD7+1Ke2IUvms6154WU5qnVPY3TMyy+ggKB0jiJ7Q2ckw6q9Vp42o1gRRR8TLAYKol1F8cxOJO7WjkJyYDBCfjXNCSPmvdf3CI9YLMwVcfWlfVdU9K8urOvbIv+/0kQQC63QQ/lLutYOPGHWG0jMnOVfQ=="), Loc.S("XoTawztDYPeHXR1Gm6buFmJQq/iu") + (on ? Loc.S("Xas=") : Loc.S("XaP+")), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Passing the list keeps both the chosen cards and the requested mode in MakeUsb;
            // afterwards the supported cards are still processed below.
            if (w == DialogResult.Yes) MakeUsb(bad, on);
        }
        if (ok.Count == 0) return;
        var msg = (on ? Loc.S("oq6lvy1GLKHkGZn1oPXamW922LixxSMgvyJl7MXwCAoPpuCh75cD83ae9y5QG1wwkRcSjReE") : Loc.S("oq6lvy1GLKHkGZn1oPXamW922LixxSMgvyJl7MXwCAoPpuCh/pld8Hmj/ki1X0xSwbM5tNXCUVxijA==")) + ok.Count + (ok.Count == 1 ? Loc.S("MobZ+ToODt0=") : Loc.S("MobZ+TpCO92g")) + (on ? Loc.S("peu/8NBNH9zh5NV7e5PeDWYaBL/gVyA0qS1EnDj84ItPaeDPix/1jZWZ8h0iYtt3X2v59tEb1VM=") : Loc.S("peu/8NBNH9zh5NV7e5PeDWYaBL/gVyA0qS1EnDj84P4U/uWV21FXvkp2ouT6")) + Loc.S("");
        if (MessageBox.Show(this, msg, Loc.S("bamDP0oHWD6/XVP9dGTr1XMu"), MessageBoxButtons.YesNo, on ? MessageBoxIcon.Question : MessageBoxIcon.Warning) != DialogResult.Yes) return;
        var failed = new List<string>();
        // Ecc.Set returns null on success; each non-null result is kept with the card's Pci for
        // the summary.
        foreach (var c in ok) { var err = Ecc.Set(c, on); if (err != null) failed.Add(Loc.S("kY3e") + c.Pci + Loc.S("KMU=") + err); }
        // Reloading before the result messages lets the Pending check use the cards' new state.
        LoadCards();
        if (failed.Count > 0) MessageBox.Show(this, string.Join(Loc.S("GA=="), failed), Loc.S("XoTawztDYA=="), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else if (cards.Any(c => c.Pending))
            MessageBox.Show(this, Loc.S("VorW7nARVrLZCTFRgunoByc1uPiuFVsnu93wP1/X7N4UMX2ZnuUMUiqv1fAiSI67jlUEeoyJ8RVeLZPW4yoM") + (on ? Loc.S("YA==") : Loc.S("bQ==")) + Loc.S("MorWqypZYffJHCJHhenlADc1i9PvD1NivoM="), Loc.S("XoTawztDYA=="), MessageBoxButtons.OK);
        else MessageBox.Show(this, Loc.S("cLzf7gJj1p7KqAbJ2Ehr8uz2wkqyGu2ucdwstkv63HU=") + (ok.Count == 1 ? Loc.S("N7u/6kowhQ==") : Loc.S("N7u/6kow0Bk=")) + Loc.S("ax+CZS9lToRRBkI9G2XLrykf9Occ1Ks/w5w/SUI="), Loc.S("XoTawztDYA=="), MessageBoxButtons.OK);
    }

    void MakeUsb(List<EccCard> pre, bool on)
    {
        if (!main.PaidGateFor(Loc.S("p8L/2hj9Q8DWs7H3SW7ciQkjSIg="))) return;
        if (!Os.Win) { MessageBox.Show(this, Loc.S("IPqEtkSk/F5KYBf3rPdT4tgBXIkr2w404ZwLsUMczETNPdO8zZmMkX39Y1aOf5nU79Gd/o2niwTrCSqJXcOJzQqM4WS1gXDGlw=="), Loc.S("XoTawztDYA=="), MessageBoxButtons.OK); return; }
        // Only cards without a CmError whose DevId passes UsbStick.IsNavi21, or is 0, are
        // eligible.
        var navi = cards.Where(c => c.CmError == 0 && (UsbStick.IsNavi21(c.DevId) || c.DevId == 0)).ToList();
        if (navi.Count == 0) { MessageBox.Show(this, Loc.S("BKNJKiX5OpQV1/cHwrl8E/5vK0ce/19MW6RbNXV41VgOnVp/d4SMKCebwHXpkXsU2slBPQ=="), Loc.S("XoTawztDYA=="), MessageBoxButtons.OK); return; }
        string payloadError = UsbStick.CheckPayload();
        if (payloadError != null) { MessageBox.Show(this, payloadError, Loc.S("XoTawztDYA=="), MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        if (pre == null)
        {
            // Without a given list, the choice comes from the all-cards box or the selection and
            // the mode is forced to false.
            pre = all.Checked ? navi.ToList() : list.SelectedItems.Cast<EccCard>().ToList();
            on = false;
        }
        // Drops given cards that are not eligible; the check depends on Contains finding the same
        // objects that are held in navi.
        pre = pre.Where(c => navi.Contains(c)).ToList();

        using (var dlg = new UsbStickForm(navi, pre, on))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) { status.Text = Loc.S("e6MEfHK1xrWKXhx+0kDoDOMteQ=="); return; }
            // The gate is checked a second time before anything is unpacked or written.
            if (!main.PaidGateFor(Loc.S("p8L/2hj9Q8DWs7H3SW7ciQkjSIg="))) return;
            string payload;
            // Unpack returns null on success, otherwise an error text that is shown before
            // returning.
            string err = UsbStick.Unpack(out payload);
            if (err != null) { MessageBox.Show(this, err, Loc.S("XoTawztDYA=="), MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Loc.S("XoTawztDYA=="));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, Loc.S("7+eB2nf/837P/DEwunkc4oaFWuE="));
            // The script is built from the dialog's disk, mode and picked cards and written as
            // UTF-8 with a byte-order mark.
            File.WriteAllText(path, UsbStick.Script(dlg.Disk, dlg.On, dlg.Picked, navi), new System.Text.UTF8Encoding(true));
            // Only Win32Exception is caught; in that case UsbStick.Cleanup runs and the status
            // line reports it instead of the success text.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Loc.S("ps/PzUn2aI7Kwt4sutuvq/l8ptN1"), Loc.S("TIWd+SkMW/y7Yo7Ns1nhbWvdOuHhp35ujffSakyLylWxk/jZv/q0a9s7Qmpo59UY4kNV3dp2t6b9yHkpbk6KdPqMo9okgtgMB594lSs+5SfBaEIjNFf5zTnzppA=") + path + Loc.S("MA==")) { Verb = Loc.S("YJDW6i0="), UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { UsbStick.Cleanup(); status.Text = Loc.S("e6MEfMtdtDtOnjatpRBoul4aw0A74xZzNYecYDNWvQkC0kzVnzWABit60CuQyjoGJKCY"); return; }
            status.ForeColor = Th.Accent;
            status.Text = Loc.S("YI6R44BSq0/VrMVmcFqxR1oPsAX/ZsBDZBvspQ==") + (dlg.On ? Loc.S("Xas=") : Loc.S("XaP+")) + Loc.S("5he+P3UGMzay17nnqgWZQ/x1CJ/57YSKWwFWD98YEaNaSb3WxM3Z1qEn9gfQcWoo/w==");
        }
    }

    void Extra()
    {
        if (Os.Win)
        {
            // Clipboard access can throw, so the failure message goes to the status line; a fixed
            // text is copied when Ecc.Diag is empty.
            try { Clipboard.SetText(Ecc.Diag.Length > 0 ? Ecc.Diag : Loc.S("HKbFyix/LJGVaaLKFY6t")); status.Text = Loc.S("P5sl41hhxEzb1DreZ5zj39jtidfRzNU+0IsydGA="); }
            catch (Exception ex) { status.Text = Loc.S("pafA1S9gUEqJN9L4Uu/ezIQ=") + ex.Message; }
            return;
        }
        // When Os.Win is false, the save dialog is the only way out; cancelling writes nothing.
        using (var sfd = new SaveFileDialog { FileName = Loc.S("d4bb1DJYaqLSUyNL"), Filter = Loc.S("QY3d5zIRd7TYFCBXiuOyHCo=") })
        {
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            // One substring of Ecc.LinuxScript is replaced before the file is written.
            File.WriteAllText(sfd.FileName, Ecc.LinuxScript().Replace(Loc.S("H+8="), Loc.S("GA==")));
            // Any failure while starting the process on the saved file is ignored; the status text
            // below is set either way.
            try { System.Diagnostics.Process.Start(Loc.S("cY3V5Do="), Loc.S("OZ2YqQ==") + sfd.FileName + Loc.S("MA==")); } catch { }
            status.Text = Loc.S("QYTO7joR") + sfd.FileName + Loc.S("Vw8WzyeqMIbjJSeYM+KWHC/CkA==") + sfd.FileName + Loc.S("Vw8WzyeriKNYJi4FRoBAWmniE87pYWIoet3dsFs=");
        }
    }
}
