// The MainForm shell: header, navigation, pages, the control makers, the status bar and the shared tables.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm : Form {
    /// <summary>
    /// Index order must match Pages() and the page numbers ShowPage uses. Each name becomes a nav
    /// button 112 px to the right of the one before.
    /// </summary>
    static readonly string[] NavNames = { "Setup", "Place", "Tune", "Run", "Expert", "Cards", "Help" };
    /// <summary>
    /// Powers of two from 2^9 (512) to 2^20 (1048576).
    /// </summary>
    static readonly int[] CtxSteps = { 512, 1024, 2048, 4096, 8192, 16384, 32768, 65536, 131072, 262144, 524288, 1048576 };
    /// <summary>
    /// BwNames and BwBits run in parallel: the label at index i pairs with the bits per second at
    /// i, where 0 means no limit. Both arrays must keep the same length and order.
    /// </summary>
    static readonly string[] BwNames = { "No limit", "10 Mbit/s", "25 Mbit/s", "50 Mbit/s", "100 Mbit/s", "250 Mbit/s", "500 Mbit/s", "1 Gbit/s" };
    static readonly long[] BwBits = { 0, 10000000, 25000000, 50000000, 100000000, 250000000, 500000000, 1000000000 };
    // The rig grid's role column: 1 lends its devices, 2 answers prompts.
    static readonly string[] Roles = { "None", "Helper", "Answers" };
    Label lTitle;

    static string CfgDir {
        // The folder is created on every read. CreateDirectory does nothing when it already
        // exists, so callers can write into it straight away.
        get { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APP); Directory.CreateDirectory(d); return d; }
    }
    // The main settings file's name.
    string CfgFileName() { return APP + ".cfg"; }

    static string Dur(double s) {
        // Negative, NaN or infinite input shows as "0 s".
        if (s < 0 || double.IsNaN(s) || double.IsInfinity(s)) s = 0;
        long t = (long)Math.Round(s);
        // Rounded seconds are shown in three ranges. For example, 42 gives "42 s", 125 gives "2
        // min 05 s", and 3725 gives "1 h 02 min", since seconds are dropped from an hour on.
        return t < 60 ? t + " s" : t < 3600 ? (t / 60) + " min " + (t % 60).ToString("00") + " s" : (t / 3600) + " h " + (t % 3600 / 60).ToString("00") + " min";
    }
    static string Rate(double bps) {
        // Uses decimal units. For example, 1.5e9 gives "1.5 GB/s", 2500000 gives "2.5 MB/s", and
        // 800 gives "1 KB/s", because the last format rounds.
        if (bps >= 1e9) return (bps / 1e9).ToString("0.0") + " GB/s";
        if (bps >= 1e6) return (bps / 1e6).ToString("0.0") + " MB/s";
        return (bps / 1e3).ToString("0") + " KB/s";
    }

    Panel Page() { return new Panel { Dock = DockStyle.Fill, AutoScroll = true, Visible = false }; }

    CardPanel Card(Control parent, string title, int x, int y, int w, int h, string sub = null) {
        var c = new CardPanel { Left = x, Top = y, Width = w, Height = h };
        c.Controls.Add(new Label { Left = 17, Top = 12, AutoSize = true, Text = title, UseMnemonic = false, Font = new Font(Font.FontFamily, 11f, FontStyle.Bold) });
        // The subtitle label is added only when sub is non-null. It spans the card width less 17
        // px of margin on each side.
        if (sub != null) c.Controls.Add(new Label { Left = 17, Top = 37, Width = w - 34, Height = 20, Text = sub, UseMnemonic = false, Tag = ll.S("f5DM7jo=") });
        parent.Controls.Add(c);
        return c;
    }

    Button B(Control parent, string text, int x, int y, int w, bool primary, int h = 32) {
        // Tag records the primary flag, and StyleButton compares against it. Changing Tag later
        // would change the look.
        var b = new Button { Left = x, Top = y, Width = w, Height = h, Text = text, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, UseMnemonic = false, Tag = primary ? ll.S("YpfR5j9DfQ==") : null };
        parent.Controls.Add(b); StyleButton(b);
        // The button is styled again when its enabled state changes, so a disabled primary button
        // loses its accent colours.
        b.EnabledChanged += (s, e) => StyleButton(b);
        return b;
    }
    // MainForm.LoadMap.cs's name for ll.
    string B(string s) { return ll.S(s); }

    Label L(Control parent, string text, int x, int y, int w, string tag = null) {
        var l = new Label { Left = x, Top = y, Width = w, Height = 22, Text = text, Tag = tag, UseMnemonic = false };
        parent.Controls.Add(l); return l;
    }
    CheckBox K(Control parent, string text, int x, int y, int w, bool on = false) {
        var k = new CheckBox { Left = x, Top = y, Width = w, Height = 24, Text = text, Checked = on, UseMnemonic = false };
        parent.Controls.Add(k); return k;
    }
    NumericUpDown N(Control parent, int x, int y, int w, decimal min, decimal max, decimal val, decimal step = 1, int dec = 0) {
        var n = new NumericUpDown { Left = x, Top = y, Width = w, Minimum = min, Maximum = max, DecimalPlaces = dec, Increment = step, BorderStyle = BorderStyle.FixedSingle };
        // val is clamped into [min, max] before it is assigned, because NumericUpDown.Value throws
        // ArgumentOutOfRangeException outside that range. Minimum and Maximum are already set in
        // the initializer.
        n.Value = Math.Max(min, Math.Min(max, val));
        parent.Controls.Add(n); return n;
    }
    ComboBox C(Control parent, int x, int y, int w, string[] items = null) {
        var c = new ComboBox { Left = x, Top = y, Width = w, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        // The first item is selected whenever any are given. A null or empty array leaves
        // SelectedIndex at -1.
        if (items != null) { c.Items.AddRange(items); if (items.Length > 0) c.SelectedIndex = 0; }
        parent.Controls.Add(c); return c;
    }
    TextBox T(Control parent, int x, int y, int w, string text) {
        var t = new TextBox { Left = x, Top = y, Width = w, Text = text, BorderStyle = BorderStyle.FixedSingle };
        parent.Controls.Add(t); return t;
    }
    TextBox Txt(Control parent, int x, int y, int w) { return T(parent, x, y, w, string.Empty); }

    // A radio button that looks like a button.
    RadioButton Chip(Control box, string text, int x, int w, bool on) {
        // Top is 0, so every chip sits on the top edge of its box and callers set only x.
        var r = new RadioButton { Left = x, Top = 0, Width = w, Height = 28, Text = text, Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleCenter, Checked = on, Cursor = Cursors.Hand, UseMnemonic = false, Tag = ll.S("") };
        r.CheckedChanged += (s, e) => StyleChip(r);
        box.Controls.Add(r); StyleChip(r); return r;
    }
    void StyleChip(RadioButton r) {
        r.BackColor = r.Checked ? Th.Accent : Th.Input;
        r.ForeColor = r.Checked ? Color.White : (r.Enabled ? Th.Text : Th.Muted);
        r.FlatAppearance.BorderColor = r.Checked ? Th.Accent : Th.Border;
        r.FlatAppearance.CheckedBackColor = Th.Accent;
        r.FlatAppearance.MouseOverBackColor = r.Checked ? Th.Accent : Th.Hover;
    }
    void StyleButton(Button b) {
        // A button counts as primary only while it is enabled. A disabled primary is drawn with
        // the plain colours and muted text.
        bool primary = (b.Tag as string) == ll.S("YpfR5j9DfQ==") && b.Enabled;
        b.BackColor = primary ? Th.Accent : Th.Input;
        b.ForeColor = primary ? Color.White : (b.Enabled ? Th.Text : Th.Muted);
        b.FlatAppearance.BorderColor = primary ? Th.Accent : Th.Border;
        b.FlatAppearance.MouseOverBackColor = primary ? Th.Mix(Th.Accent, Color.White, .15) : Th.Hover;
    }

    DataGridView Grid(Control parent, int x, int y, int w, int h) {
        // Columns fill the width, so callers control relative widths only through FillWeight.
        var g = new DataGridView { Left = x, Top = y, Width = w, Height = h, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BorderStyle = BorderStyle.None, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            EnableHeadersVisualStyles = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = 28 };
        g.RowTemplate.Height = 26;
        parent.Controls.Add(g); return g;
    }

    string PickFolder(string description) {
        // Returns an empty string when the dialog is cancelled.
        using (var d = new FolderBrowserDialog { Description = description }) return d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : string.Empty;
    }

    void BuildHeader() {
        header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.FromArgb(17, 20, 30) };
        lTitle = new Label { Left = 18, Top = 18, AutoSize = true, Text = APP + "  " + VERSION, ForeColor = Color.White, Font = new Font(Font.FontFamily, 16f, FontStyle.Bold), UseMnemonic = false };
        // bTheme and bGoPro get no Left here. PlaceHeaderButtons sets their positions each time
        // the header resizes.
        bTheme = new Button { Width = 110, Height = 32, Top = 20, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(30, 36, 50), Cursor = Cursors.Hand };
        bTheme.FlatAppearance.BorderColor = Color.FromArgb(60, 68, 86);
        bTheme.Click += (s, e) => { Th.Set(!Th.Dark); ApplyTheme(); };
        bGoPro = new Button { Width = 130, Height = 32, Top = 20, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Th.Brand1, Cursor = Cursors.Hand, Text = "Licence" };
        bGoPro.FlatAppearance.BorderSize = 0;
        bGoPro.Click += (s, e) => ShowLicense();
        header.Controls.AddRange(new Control[] { lTitle, bTheme, bGoPro });
        BuildViewButton();
        header.Resize += (s, e) => PlaceHeaderButtons();
    }

    void BuildNav() {
        nav = new Panel { Dock = DockStyle.Top, Height = 50 };
        for (int i = 0; i < NavNames.Length; i++) {
            // n copies i so each click handler keeps its own index. A handler capturing the loop
            // variable would see its final value instead.
            int n = i;
            var b = new Button { Left = 14 + i * 112, Top = 8, Width = 108, Height = 34, Text = NavNames[i], FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font(Font.FontFamily, 10f, FontStyle.Bold) };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (s, e) => ShowPage(n);
            navButtons.Add(b); nav.Controls.Add(b);
        }
        // Draws a 3 px accent bar under the button of the current page. ShowPage invalidates nav
        // so the bar moves.
        nav.Paint += (s, e) => {
            var b = navButtons[page];
            using (var br = new SolidBrush(Th.Accent)) e.Graphics.FillRectangle(br, b.Left, nav.Height - 4, b.Width, 3);
        };
    }

    /// <summary>
    /// The order must match NavNames. ShowPage skips entries that are still null, so it can run
    /// before every page exists.
    /// </summary>
    Panel[] Pages() { return new[] { pgSetup, pgPlace, pgTune, pgRun, pgExpert, pgCards, pgHelp }; }

    // 0 Setup, 1 Place, 2 Tune, 3 Run, 4 Expert, 5 Cards, 6 Help
    void ShowPage(int i) {
        page = i;
        var ps = Pages();
        // Every page's visibility is set, not just the new one's, so exactly one non-null page
        // stays shown.
        for (int k = 0; k < ps.Length; k++) if (ps[k] != null) ps[k].Visible = k == i;
        for (int k = 0; k < navButtons.Count; k++) navButtons[k].ForeColor = k == i ? Th.Text : Th.Muted;
        nav.Invalidate();
        SizePages();
    }

    void SizePages() {
        PerformLayout();
        LayoutPlaceMap();
        LayoutRun();
    }

    void FormatAll() { ApplyTheme(); SizePages(); }

    /// <summary>
    /// Re-layout waits until both the header and pgRun exist, and is skipped while loading.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); if (header != null && pgRun != null && !loading) SizePages(); }

    // Safe from any thread.
    void Status(string text, Color? c = null) {
        if (lStatus == null || lStatus.IsDisposed) return;
        // Off the UI thread, the call re-posts itself with BeginInvoke and ignores any exception
        // the post throws. A null colour falls back to Th.Text.
        if (lStatus.InvokeRequired) { try { lStatus.BeginInvoke(new Action(() => Status(text, c))); } catch { } return; }
        lStatus.Text = text; lStatus.ForeColor = c ?? Th.Text;
    }

    // pct < 0: busy with no figure. Safe from any thread.
    void Progress(string what, double pct) {
        if (InvokeRequired) { try { BeginInvoke(new Action(() => Progress(what, pct))); } catch { } return; }
        // The elapsed time restarts only when no job was running or the label changed. Repeated
        // updates for one job keep counting from its start.
        if (!progOn || progWhat != what) progStart = DateTime.Now;
        // hideBarAt is pushed to MaxValue so a pending hide from an earlier job cannot hide a
        // running bar.
        progOn = true; progWhat = what; progPct = pct; hideBarAt = DateTime.MaxValue;
        footBar.Visible = true;
        footBar.Set(pct, what + (pct >= 0 ? "  " + pct.ToString("0") + " %" : ""));
    }

    // The job is over: its last word stays on the bar (for good when stay, else a few seconds).
    void ProgressDone(string text, Color c, bool stay = false) {
        if (InvokeRequired) { try { BeginInvoke(new Action(() => ProgressDone(text, c, stay))); } catch { } return; }
        progOn = false; progPct = -1;
        footBar.Visible = true; footBar.Set(100, text, c);
        // The bar hides 8 s later unless stay is set.
        hideBarAt = stay ? DateTime.MaxValue : DateTime.Now.AddSeconds(8);
        Status(text, c);
    }

    // The one-second timer.
    void ProgressTick() {
        // While a model loads, ModelLoadTick takes the whole tick.
        if (modelLoading) { ModelLoadTick(); return; }
        // A running job's text gains the elapsed time from Dur. Once idle, the bar hides when
        // hideBarAt passes, and hideBarAt is reset so the hide happens only once.
        if (progOn) footBar.Set(progPct, progWhat + (progPct >= 0 ? "  " + progPct.ToString("0") + " %" : "") + "  " + Dur((DateTime.Now - progStart).TotalSeconds));
        else if (DateTime.Now >= hideBarAt) { footBar.Visible = false; hideBarAt = DateTime.MaxValue; }
    }
}
