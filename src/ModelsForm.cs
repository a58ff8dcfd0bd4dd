/*
 * A dialog that fetches a catalog on a background thread, shows each entry as a radio button and
 * downloads the chosen entry's files into a folder under the one the user picks. The tools flag
 * selects between two modes. Model mode adds a variant combo, a fit hint and a Hugging Face
 * repository lookup. Tools mode runs matching downloaded files through Runtimes.ExtractZip.
 * LoadCatalog feeds Fill, Fill rebuilds the list and Picks brings the buttons and combo in line
 * with the selection. Go checks free space and then downloads on a worker thread, sharing the
 * volatile busy and cancel flags with the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// Скачать модели из каталога. Сервер решает, кому и что: без подписки модели доступны
// через Hugging Face, свои файлы выдаются подписчикам личной ссылкой. Файлы качаем все:
// одна модель может состоять из нескольких файлов.
class ModelsForm : Form
{
    readonly MainForm main;
    /// <summary>
    /// In tools mode the variant, fit and repository controls are never created and stay null, so
    /// Picks, Variant and ShowFit test for null before using them.
    /// </summary>
    readonly bool tools;
    public ModelsForm(MainForm m, bool toolsMode = false)
    {
        main = m;
        tools = toolsMode;
        Text = (tools ? L.S("kD+H9COm15/rgKKH7RCBkTI=") : L.S("IIQ80SdMTPGKo40MvncYrys=")) + L.S("XoTawztDYA==");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(900, 680);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Th.Bg; ForeColor = Th.Text;
        Font = new Font(L.S("QYDf5DsRUZ4="), 9.5f);

        lHead = new Label { Left = 20, Top = 14, Width = 860, Height = 30, Text = tools ? L.S("RorX5y0=") : L.S("X4rc7jJC"), Font = new Font("Segoe UI", 14f), UseMnemonic = false };
        Controls.Add(lHead);
        lMsg = new Label { Left = 20, Top = 48, Width = 860, Height = 40, ForeColor = Th.Muted, Font = new Font(L.S("QYDf5DsRUZ4="), 9f), UseMnemonic = false, Text = L.S("dOOkemW9PPh+WpgsR17rNo8V5kGw+xne3b2aL5EbOS1NHqJlFBjL1MIyoo020E7tDXz8BE7ozkf+FrjIvwHIRisJ/46wLE5ujHydwcf9J/6SHF/7t1dXleovCZR4zINDO6qRHac6qUxkucyLmMpLWD8PIdtrWz3BzvLkuVUxNgSFbt2+CMNbOXrxzOYlOD9YSO9vH+1wrT8RRESmizYDTid7cK3ic7Svv03tl2C5yP90tDc35OkJvxm/b+luqGO2jXKvNv882nguepWvojUhpETNJgobC1ziiuREI9i37ZRQ3/uxk+12etD8aWjk5HvEdA==") };
        Controls.Add(lMsg);

        // The panel is taller in tools mode because nothing is placed in the rows from 388 to 451
        // that model mode uses.
        list = new Panel { Left = 20, Top = 92, Width = 860, Height = tools ? 360 : 290, AutoScroll = true, BackColor = Th.Card };
        Controls.Add(list);

        if (!tools)
        {
            lQuant = new Label { Left = 20, Top = 394, Width = 110, Height = 22, Text = L.S("QYzC7n4ZdaLLEyQK"), ForeColor = Th.Muted };
            Controls.Add(lQuant);
            cQuant = new ComboBox { Left = 130, Top = 391, Width = 340, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Th.Input, ForeColor = Th.Text, FlatStyle = FlatStyle.Flat };
            Controls.Add(cQuant);
            cQuant.SelectedIndexChanged += (s, e) => { ShowFit(); };     // разные кванты = разное место под модель и разное «вывезет ли»
            lFit = new Label { Left = 480, Top = 388, Width = 400, Height = 34, Font = new Font(L.S("QYDf5DsRUZ4="), 8.75f), UseMnemonic = false };
            Controls.Add(lFit);
            lHfRepo = new Label { Left = 20, Top = 429, Width = 110, Height = 22, Text = L.S("V1oMq3F9tx3w5fJuLiUvS5M="), ForeColor = Th.Muted };
            Controls.Add(lHfRepo);
            tHfRepo = new TextBox { Left = 130, Top = 427, Width = 520, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(tHfRepo);
            new ToolTip().SetToolTip(tHfRepo, L.S("zDBt3K17l6Zx/RhGfgnUgqo="));
            bHfList = Btn(L.S("YZKs7g9ie5RYNlENGOQz"), 660, 422, 220, false);
            bHfList.Click += (s, e) => HfList();
            // Enter in the repository box runs the same lookup as the button; SuppressKeyPress
            // keeps the key from reaching the text box.
            tHfRepo.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; HfList(); } };
        }
        lDir = new Label { Left = 20, Top = 466, Width = 110, Height = 22, Text = L.S("QYTO7n4=") + What + L.S("MozW"), ForeColor = Th.Muted };
        Controls.Add(lDir);
        tDir = new TextBox { Left = 130, Top = 464, Width = 620, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle,
            Text = tools ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), L.S("XoTawztDYA=="), L.S("ZorX5y0=")) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), L.S("XoTawztDYPfHEjRGmro=")) };
        Controls.Add(tDir);
        bDirBrowse = Btn(L.S("LQy1FLRdTo8lN13U6J8="), 760, 460, 120, false);
        bDirBrowse.Click += (s, e) =>
        {
            using (var fd = new FolderBrowserDialog { Description = tools ? L.S("hTod+FTVpxCPSX3LRZ6PbHYyoS3dmPdXBIDlTxA5Po8niGqUxYJ3m54rmE/mK6bNjpl5Xdu232g=") : L.S("hTod+FTVpxCPSX3LRZ6PbHYyoS3dmPdXBIDlTwc8b7ZrlFsyg6RufBZDui/997s28XuOanGsiVkpk8GbgVANKcqi") })
                if (fd.ShowDialog(this) == DialogResult.OK) tDir.Text = fd.SelectedPath;
        };
        bar = new ProgressBar { Left = 20, Top = 498, Width = 860, Height = 16 };
        Controls.Add(bar);
        tLog = new TextBox { Left = 20, Top = 522, Width = 860, Height = 96, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 8.75f) };
        Controls.Add(tLog);

        bGo = Btn(tools ? L.S("PQCy5uEKfaK05dyUItY=") : L.S("PQy66FH9DaJGQ0+4ku0="), 20, 632, 200, true);
        // Starts disabled; Picks and ShowFit enable it only once a selected variant has files and
        // every file has a URL.
        bGo.Enabled = false;
        bGo.Click += (s, e) => Go();
        bHf = Btn(tools ? L.S("msmW5kNvT6T9CaoFHqVTEYeFMT6ZKxY1EeAJirlUeHhvw7r6WkhEnZHPZ9EmdpFb") : L.S("Ro3R+H5ca7PPEXBMmOnUGiVygdXpQXJmucg="), 230, 632, 220, false);
        bHf.Enabled = false;
        bHf.Click += (s, e) => { var sel = Picked(); if (sel != null && sel.HfUrl != "") Open(sel.HfUrl); };
        bBrowseHf = Btn(tools ? L.S("OQ+ui+xqG47Pwh12VPfG") : L.S("Et7INoaMeo7QsRe2WN/J"), 460, 632, 180, false);
        // In tools mode the target is ModelShop.Site() plus a suffix. Otherwise it is the
        // catalog's HfBrowse once loaded, or a fixed string before that; Open drops anything that
        // is not an absolute http or https URI.
        bBrowseHf.Click += (s, e) => Open(tools ? ModelShop.Site() + L.S("MYrb") : cat != null ? cat.HfBrowse : L.S("5fI67BNO"));
        bClose = Btn(L.S("9f8+gmEdwTa/wpoOAs8="), 760, 632, 120, false);
        // While a download runs, Close only raises cancel, which the worker polls through the
        // lambda given to ModelShop.Get; the dialog stays open until busy is cleared.
        bClose.Click += (s, e) => { if (busy) { cancel = true; Log(L.S("Wchpbbteclz9lCsEmUORKov60gIft+kK6shieb1g54Zw8F7VjQzoNAsJ2bsg+s0dtg1ARv4r6dk=")); } else Close(); };
        CancelButton = bClose;
        // Closing from the title bar is refused the same way while busy, so the worker never posts
        // to a closed form.
        FormClosing += (s, e) => { if (busy) { cancel = true; e.Cancel = true; } };

        // Loading waits for Shown so the window handle exists before the worker's BeginInvoke
        // targets it.
        Shown += (s, e) => LoadCatalog();
    }
    string What { get { return tools ? L.S("ZorX5y0=") : L.S("f4rc7jJC"); } }
    /// <summary>
    /// Starts only absolute http or https URIs; anything else, including an empty string, is
    /// ignored, and a failed start is swallowed.
    /// </summary>
    static void Open(string u)
    {
        Uri uri;
        if (!Uri.TryCreate(u, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        try { Process.Start(u); } catch { }
    }
    Label lHead, lMsg, lDir, lQuant, lFit, lHfRepo;
    Panel list;
    TextBox tDir, tLog;
    TextBox tHfRepo;
    ComboBox cQuant;
    ModelShop.Model hfModel;                     // что отдал Hugging Face по вставленной ссылке
    string hfAuto = "";                          // имя репозитория, подставленное автоматически
    ModelShop.Model quantFor;                    // для какой модели список кванта сейчас заполнен
    ProgressBar bar;
    Button bGo, bHf, bBrowseHf, bClose, bDirBrowse, bHfList;
    readonly List<RadioButton> radios = new List<RadioButton>();
    /// <summary>
    /// Creates a flat button and adds it to the form; primary buttons get the accent fill and white
    /// text.
    /// </summary>
    Button Btn(string t, int x, int y, int w, bool primary)
    {
        var b = new Button { Text = t, Left = x, Top = y, Width = w, Height = 34, FlatStyle = FlatStyle.Flat,
            Font = new Font(L.S("dOOkemW9TObCOw2mwIY1mGlvgqQMfdwckOL6o+BZ"), 9.5f), Cursor = Cursors.Hand,
            BackColor = primary ? Th.Accent : Th.Input, ForeColor = primary ? Color.White : Th.Text, UseMnemonic = false };
        b.FlatAppearance.BorderColor = primary ? Th.Accent : Th.Border;
        Controls.Add(b);
        return b;
    }
    /// <summary>
    /// Called from worker threads too: it re-posts itself with BeginInvoke so the worker does not
    /// wait on the UI thread.
    /// </summary>
    void Log(string s) { if (InvokeRequired) { BeginInvoke(new Action(() => Log(s))); return; } tLog.AppendText(s + L.S("H+8=")); }
    /// <summary>
    /// The model lives in the Tag of its radio button; returns null when no button is checked, for
    /// example when the list is empty.
    /// </summary>
    ModelShop.Model Picked() { var r = radios.FirstOrDefault(x => x.Checked); return r == null ? null : (ModelShop.Model)r.Tag; }
    /// <summary>
    /// Written on the UI thread and read by the worker through the cancel lambda, hence volatile.
    /// </summary>
    volatile bool busy, cancel;
    /// <summary>
    /// Converts bytes to units of 2^30, so 5368709120 gives 5 before formatting; sizes of 10
    /// &lt;&lt; 30 and above use the other format, and zero or negative sizes give an empty string.
    /// </summary>
    static string Gb(long b) { return b <= 0 ? "" : (b / 1073741824.0).ToString(b >= 10L << 30 ? L.S("Ig==") : L.S("IsuI")) + L.S("MqL6"); }
    // Путь файла модели внутри ее папки; имена с подпапками допустимы, выход за папку — нет
    static string Under(string dir, string name)
    {
        string p = Path.Combine(dir, name);
        // The root gets exactly one trailing separator, so a sibling folder whose name merely
        // begins with the same text fails the prefix test. An empty dir is checked against the
        // current directory.
        string root = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // For example, dir C:\M\X with name ..\Y\f resolves to C:\M\Y\f, which does not start with
        // C:\M\X\, so an IOException is thrown.
        if (!Path.GetFullPath(p).StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException(name + ": path is outside " + dir);
        return p;
    }

    internal void LoadCatalog()
    {
        // The key is read here on the UI thread and sent only when the license is active, or in
        // tools mode when the token is valid; otherwise an empty key is sent.
        string key = main.LicActive || (tools && main.LicTokenOk) ? main.LicKey : "";
        new Thread(() =>
        {
            ModelShop.Catalog c = null; string err = null;
            try { c = ModelShop.Fetch(key, tools); } catch (Exception e) { err = e.Message; }
            // If the form was closed meanwhile, BeginInvoke throws; the catch keeps that from
            // ending the background thread with an unhandled exception.
            try { BeginInvoke(new Action(() => Fill(c, err))); } catch { }
        }) { IsBackground = true }.Start();
    }
    ModelShop.Catalog cat;

    /// <summary>
    /// Rebuilds the whole list each call. It runs after the catalog loads, after a repository
    /// lookup and after every download ends, so the selection returns to the first entry each time.
    /// </summary>
    void Fill(ModelShop.Catalog c, string err)
    {
        cat = c;
        list.Controls.Clear(); radios.Clear();
        if (c == null)
        {
            lHead.Text = tools ? L.S("RorX5y0=") : L.S("X4rc7jJC");
            lMsg.Text = L.S("2z19Q3vmbQmf9cPVDVLLucQ=") + err + L.S("O8s=") + (tools ? L.S("Uf6v80kaabADcLqRDO6iXIQC1XDIWDvyosR0NUn3l/CnLGVihpr6Cj1crGiVY/42EfHDEVLkVqc=") : L.S("SwJB6k7l08MPBAYuHFkaELCmgQQt8sSSedQ4KXsdSq99tY6wY7LeQJOncRR+/NJZMktWYzPA/BzGejQZKw/8kBRgpboMZbp7rvgiGw=="));
            lMsg.ForeColor = Th.Warn;
            // Picks still runs so the buttons and folder controls reflect that nothing is
            // selected.
            Picks();
            return;
        }
        if (tools)
        {
            lHead.Text = c.Licensed ? L.S("fEj5PO8WSKrFrka6B+xu") : L.S("oU85Ds7ArAxyCj9RralC");
            lMsg.Text = c.Licensed ? L.S("hkS2qBfSa/GU6pv0nS8AT/aODu5OWJyvV6n13Rq/jlCovgpiyBKm7nggzOlovg==")
                : (c.Message != "" ? c.Message : L.S("hkS2qBfSa/HKhYrkPHgqhSjntZUJmFTCZ7KUSoQmH4ibr7IlT+NzsC258QO/LdyJX31caAWKA9+jzgXWv0Fj")) + L.S("MFXxBMI9RL85NDQ=");
        }
        else
        {
            lHead.Text = c.Licensed ? L.S("fEj5PO8WSKrFrka6B+xu") : L.S("X4rc7jJC");
            // Unlicensed catalogs in model mode show the server message with everything matching a
            // pattern removed, or a fixed text when the message is empty.
            lMsg.Text = c.Licensed ? L.S("hkS2qBfSa/GU6pv0nS8AT/aODu5OWJyvV6n13Rq/jlCovgpiyBfB6nEkx+t9qey1oWx1d9sGabBZyw==")
                : (c.Message != "" ? Regex.Replace(c.Message, L.S("rvSX9KdRCymFyzzjEd+21hNlrWxbqi/qO/A9+b1U"), "") : L.S("hkS2qBfSa/HKhYrkPHgqhSjntZUJmFTCZ7KUSoQmH4ibr7IlSrt5sBZqKnWSlQ==")) + L.S("MFXxBMI9RL85NDQ=");
        }
        lMsg.ForeColor = c.Licensed ? Th.Muted : Th.Warn;
        int y = 8;
        // Модель по ссылке Hugging Face идет первой
        var show = new List<ModelShop.Model>();
        // A looked-up repository goes first, so the default selection below picks it.
        if (hfModel != null) show.Add(hfModel);
        show.AddRange(c.Models);
        foreach (var m in show)
        {
            // With several variants the label shows Params, the variant count and the smallest to
            // largest size. Otherwise it shows Params and Quant, plus the size and a file count
            // when there is more than one file.
            var r = new RadioButton { Left = 12, Top = y, Width = 820, Height = 24, Text = m.Name + (m.Quants.Count > 1 ? L.S("MsWY") + (m.Params + L.S("MsU=") + m.Quants.Count + L.S("BhXbWmZeUEkAlMZXHAgM0g==") + Gb(m.Quants.Min(v => v.Size)) + L.S("MsiY") + Gb(m.Quants.Max(v => v.Size))).Trim()
                : (m.Params != "" || m.Quant != "" ? L.S("MsWY") + (m.Params + L.S("Mg==") + m.Quant).Trim() : "") + (m.Size > 0 ? L.S("MsWYow==") + Gb(m.Size) + (m.Files.Count > 1 ? L.S("PsU=") + m.Files.Count + L.S("KSCw5w==") : "") + L.S("Ow==") : "")), Font = new Font(L.S("FPXs70F2okJfYQRPCwLGaLMoM3ZAtcPOZl8="), 10f), Tag = m, UseMnemonic = false };
            r.CheckedChanged += (s, e) => Picks();
            list.Controls.Add(r); radios.Add(r);
            list.Controls.Add(new Label { Left = 32, Top = y + 24, Width = 800, Height = 18, Text = m.Summary, ForeColor = Th.Muted, Font = new Font(L.S("QYDf5DsRUZ4="), 8.75f), UseMnemonic = false });
            // Each entry takes 50 pixels: 24 for the radio, 18 for the summary and a gap.
            y += 50;
        }
        if (show.Count == 0) list.Controls.Add(new Label { Left = 12, Top = 12, Width = 800, Height = 40, Text = tools ? L.S("31qv+kxHW6i6t1EIUeY04XKeb/Hr2jgP8/lShZ3vNwwJD1D5qWMtT+fNiRp6O2rX5eY0TmmRTVinzmV86/j6DsY42gS6KWQe/nEyjc38A8jfM1Dor0OOaPIaqQ==") : L.S("31qv+kxHW6i6t1EIUeY04XKeb/Hr2jgP8/lShZ3vN/BPfS9Sg4u1Fo8qdaQVAB7gdYk/PjESrxe41tJz6Q6ybul4PM8LPr1drmvOpgwgjqk4mQXgw6jy4bRphQ=="), ForeColor = Th.Muted });
        // Checking fires CheckedChanged, which calls Picks; the explicit call after it covers an
        // empty list.
        if (radios.Count > 0) radios[0].Checked = true;
        Picks();
    }

    /// <summary>
    /// Hugging Face entries can always be downloaded; other entries only when the catalog is
    /// licensed.
    /// </summary>
    bool CanGet(ModelShop.Model m) { return m != null && (m.Hf || (cat != null && cat.Licensed)); }

    void Picks()
    {
        var m = Picked();
        // Also true for a licensed catalog with nothing picked, so the folder controls stay
        // visible.
        bool canGet = CanGet(m) || (cat != null && cat.Licensed);
        foreach (var c in new Control[] { tDir, lDir, bDirBrowse }) c.Visible = canGet || hfModel != null;
        // The combo is refilled only when the selected model changes. Picks runs twice per radio
        // switch and again after every Fill, so refilling each time would throw away the user's
        // variant choice.
        if (cQuant != null && m != quantFor)
        {
            quantFor = m;
            cQuant.Items.Clear();
            // Each item shows name and size, a marker when Needs equals one fixed value, and the
            // fit hint's text before its first '-'.
            if (m != null) foreach (var v in m.Quants) { Color col; string fit = main.FitHint(v.Size, out col); cQuant.Items.Add(v.Name + L.S("Ag==") + Gb(v.Size) + (v.Needs == L.S("YpfR+DM=") ? L.S("MsWQ2yxYd7qD") : "") + (fit != "" ? L.S("R8SW0k8a") + fit.Split('-')[0].Trim() : "")); }
            // After the clear, the index is -1, so setting it always raises SelectedIndexChanged
            // and runs ShowFit; with no variants ShowFit is called directly to blank the hint.
            if (m != null && m.Quants.Count > 0) cQuant.SelectedIndex = BestQuant(m); else ShowFit();
            bool qv = m != null && m.Quants.Count > 0; cQuant.Visible = qv; lQuant.Visible = qv;
        }
        // За ссылкой Hugging Face репозиторий взят из нее
        if (tHfRepo != null && m != null && !m.Hf && cat != null && !cat.Licensed)
        {
            string rp = HfRepo.Parse(m.HfUrl);
            if (rp != null && m.HfUrl.Contains(L.S("F2Oj5w==")) && (tHfRepo.Text == "" || tHfRepo.Text == hfAuto)) tHfRepo.Text = hfAuto = rp;
        }
        var v0 = Variant();
        // This uses Variant(), which returns null for an entry without variants, so such an entry
        // leaves Go disabled.
        bGo.Enabled = !busy && CanGet(m) && v0 != null && v0.Files.Count > 0 && v0.Files.All(f => f.Url != "");
        bHf.Enabled = m != null && m.HfUrl != "";
        bGo.Visible = canGet || hfModel != null;
    }

    // Какой квант брать, когда покупателю ничего не показывали: самый качественный и при этом
    // гарантированно влезающий; если таких нет — самый маленький.
    int BestQuant(ModelShop.Model m)
    {
        // For example, with sizes 4, 6 and 8 GB where FitHint marks only the first two Th.Good and
        // neither name matches the pattern, the loop below returns index 1. If nothing qualifies,
        // it returns the smallest.
        if (m.Quants.Count <= 1) return 0;
        Color c; var fits = new List<int>();
        for (int i = 0; i < m.Quants.Count; i++) { main.FitHint(m.Quants[i].Size, out c); if (c == Th.Good && !Regex.IsMatch(m.Quants[i].Name, L.S("pdd37qSEHbTJHRew0V04icxZKClTqe/QCXHJWUX3p9SbQ6PlYm3mCRoVQ1s="))) fits.Add(i); }
        // Among the fitting variants the largest size wins; on equal sizes the earlier index is
        // kept.
        if (fits.Count > 0) { long best = -1; int bi = fits[0]; foreach (int i in fits) if (m.Quants[i].Size > best) { best = m.Quants[i].Size; bi = i; } return bi; }
        var min = m.Quants.Min(v => v.Size);
        return m.Quants.FindIndex(v => v.Size == min);
    }

    // Какой квант сейчас выбран
    ModelShop.Variant Variant()
    {
        var m = Picked();
        if (m == null || m.Quants.Count == 0) return null;
        // The index is -1 with nothing selected, and there is no combo in tools mode; both cases
        // fall back to the first variant.
        int i = cQuant != null ? cQuant.SelectedIndex : 0;
        return m.Quants[i >= 0 && i < m.Quants.Count ? i : 0];
    }

    // Хватит ли под выбранный квант
    void ShowFit()
    {
        // lFit exists only in model mode.
        if (lFit == null) return;
        var v = Variant(); if (v == null) { lFit.Text = ""; return; }
        Color col; string h = main.FitHint(v.Size, out col);
        lFit.Text = Gb(v.Size) + (v.Files.Count > 1 ? L.S("MozWqw==") + v.Files.Count + L.S("MoPR5ztC") : "") + L.S("KMU=") + h + (v.Needs == L.S("YpfR+DM=") ? L.S("") : L.S("PA=="));
        lFit.ForeColor = col;
        // Repeats the Go rule from Picks, because a variant change reaches here without going
        // through Picks.
        var m = Picked(); bGo.Enabled = !busy && CanGet(m) && v.Files.Count > 0 && v.Files.All(f => f.Url != "");
    }

    /// <summary>
    /// The box text must parse as a repository or the lookup stops with a log line. The button
    /// stays disabled until the worker's result comes back.
    /// </summary>
    void HfList()
    {
        string repo = HfRepo.Parse(tHfRepo.Text);
        if (repo == null) { Log(L.S("UiDqo0EIerU7ZRwSovM=")); return; }
        bHfList.Enabled = false; Log(L.S("qj+c0jtAOZmD4BARgZ49nnlCQeo2VJQOKclKVQ==") + repo + L.S("PMuW"));
        new Thread(() =>
        {
            ModelShop.Model m = null; string err = null;
            try { m = HfRepo.List(repo); } catch (Exception e) { err = e.Message; }
            // The result replaces any earlier lookup in hfModel. The list is rebuilt from the
            // loaded catalog, or from an empty one marked Ok when loading failed, and then the new
            // entry's radio is checked.
            try { BeginInvoke(new Action(() => { bHfList.Enabled = true; if (m == null) { Log(L.S("QpfX6TJUae2K") + err); return; } hfModel = m; Log(repo + L.S("KMU=") + m.Quants.Count + L.S("KT5GoSyVVOeoi1snRMSml74HVVqJbm1i8TVDuLuBnC4dAgvzQtMq04Np3vYEV0CD7LESR1iRA it/PJFaZ+y49wCDZudDuqa+73aTsANVSQ==") + string.Join(L.S("PsU="), m.Quants.Select(v => v.Name).ToArray())); ModelShop.Catalog c = cat ?? new ModelShop.Catalog { Ok = true }; Fill(c, null); var r = radios.FirstOrDefault(x => x.Tag == m); if (r != null) r.Checked = true; Picks(); })); } catch { }
        }) { IsBackground = true }.Start();
    }

    void Go()
    {
        var m = Picked(); if (m == null) return;
        var v = tools ? null : Variant();                 // у программ квантов нет
        // Tools entries download their own Files; models download the files of the chosen variant.
        var files = v != null ? v.Files : m.Files;
        if (files.Count == 0) return;
        // Characters invalid in file names split the model name, and the pieces are joined with a
        // fixed separator, so the subfolder name is always valid.
        string dir = Path.Combine(tDir.Text.Trim(), string.Join(L.S("TQ=="), m.Name.Split(Path.GetInvalidFileNameChars())));
        // На разделе меньше, чем весят файлы, — скачаем пол-файла и узнаем об этом последним
        try
        {
            Directory.CreateDirectory(dir);
            string root = Path.GetPathRoot(Path.GetFullPath(dir));
            var di = root.StartsWith(@"\\") ? null : new DriveInfo(root);      // у сетевого ресурса нет буквы диска
            // Only files not already present by name are counted, whatever their size. For
            // example, with three 2 GB files and one present, 4 GB is needed.
            long need = files.Where(f => !File.Exists(Under(dir, f.Name))).Sum(f => f.Size);
            if (need > 0 && di != null && di.AvailableFreeSpace < need) { Log(L.S("rP/5IcoZcUIl1eHrDuUlZe/ENWobS/Rko0w7FzV7jmgQ13K3DO1u/IUCnpYAqpxnFMWQl/AgCao=") + di.Name + L.S("KMXW7jtVd/c=") + Gb(need) + L.S("PsU=") + Gb(di.AvailableFreeSpace) + L.S("MoPK7jsf")); return; }
        } catch (Exception e) { Log(L.S("QpfX6TJUae2K") + e.Message); return; }
        // busy is set before Picks so Go is disabled, and the radios are locked so the selection
        // cannot change during the download.
        busy = true; cancel = false; Picks();
        foreach (var r in radios) r.Enabled = false;
        bar.Value = 0;
        string key = main.LicKey;        // GUI-поток, в фоновом читать нельзя
        // Clamped to 1 so the percentage never divides by zero when every size is unknown.
        long total = Math.Max(1, files.Sum(f => f.Size));
        if (v != null) Log(m.Name + L.S("KMU=") + v.Name + L.S("Ms0=") + Gb(v.Size) + L.S("Ow==") + (m.Hf ? L.S("uaPxpfMskHvpOevzrIYYGVGWQicr7plGRSVVNg==") : "") + (v.Needs == L.S("YpfR+DM=") ? L.S("uaPxpfMskHvskxAhUg==") : ""));
        new Thread(() =>
        {
            try
            {
                long done = 0;
                for (int fi = 0; fi < files.Count; fi++)
                {
                    var f = files[fi];
                    string path = Under(dir, f.Name);
                    // A file counts as present when its size is unknown or its length matches; its
                    // size still adds to done so the progress bar keeps its place.
                    if (File.Exists(path) && (f.Size == 0 || new FileInfo(path).Length == f.Size)) { Log(f.Name + L.S("ZB7570PJ+vaQYiVqPgwdJF0BipDefowrAUQfu5H+cGBo4TE=")); done += f.Size; continue; }   // уже есть
                    Log(L.S("iTSkBS+J2cSDgCNxolDpDEGU439jlfdRSMrI8PnH") + f.Name + (f.Size > 0 ? L.S("Ms0=") + Gb(f.Size) + L.S("Ow==") : "") + L.S("PMuW"));
                    long before = done;
                    // before is captured per file, so with total 10 GB, before 4 GB and got 1 GB
                    // the bar shows 50; Math.Min keeps it at 100 or below.
                    Action<long, long> prog = (got, tot) => { try { BeginInvoke(new Action(() => bar.Value = (int)Math.Min(100, (before + got) * 100 / total))); } catch { } };
                    try { ModelShop.Get(f, path, prog, () => cancel); }
                    catch (ModelShop.LinkExpired)                 // длинная очередь на слабом канале переросла подпись личной ссылки — выдать заново
                    {
                        Log(L.S("pzmExoODJKjY7J0+w8LlvffBr438rBkGTly++xwrOAId/Tw="));
                        // The catalog is refetched with the key captured on the UI thread. The
                        // entry is found by Id and the file by Name; Hugging Face entries get no
                        // refetch, so they reach the exception below.
                        var fresh = m.Hf ? null : ModelShop.Fetch(key, tools).Models.FirstOrDefault(x => x.Id == m.Id);
                        var nf = fresh == null ? null : fresh.Files.FirstOrDefault(x => x.Name == f.Name);
                        if (nf == null) throw new Exception(L.S("7a8wyXWzKrnGDNmU4iIhaH0woKC9Y6rNk7CHoYyDpCrfMNcajugMAT3HjyHQrA=="));
                        // The new URL is stored on the shared file object and the download is
                        // retried once; a second expiry falls through to the general catch.
                        f.Url = nf.Url; ModelShop.Get(f, path, prog, () => cancel);
                    }
                    if (f.Sha256 != "") Log(f.Name + L.S("hC6SGCnrTN9Z8A8aMh9QlVi8eOXEN+5ZQnhGDDYF"));
                    done += f.Size;
                }
                // The path handed to the main form is the first file that Quants.Extra does not
                // flag, or the first file when all are flagged.
                string first = Under(dir, (files.FirstOrDefault(x => !Quants.Extra(x.Name)) ?? files[0]).Name);
                if (tools)
                {
                    foreach (var f in files)
                    {
                        string path = Under(dir, f.Name);
                        // Only existing files with one fixed extension are passed to
                        // Runtimes.ExtractZip; each is then deleted, ignoring any failure.
                        if (!path.EndsWith(L.S("PJ/R+w=="), StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) continue;
                        Log(L.S("iTSkBS+J2cSDgCNxolDpDEGU439jlfdRSMrI8PnH") + f.Name + L.S("PMuW"));
                        int left = Runtimes.ExtractZip(path, dir);
                        try { File.Delete(path); } catch { }
                        Log(left + L.S("WMLvR1TpJJyX6UlyRUqFlod+oNKq2kJUG+0J2UH8tS5B1yDE9JDL2x/+"));
                    }
                    // busy is cleared on the UI thread, the main form is told the entry is ready,
                    // and Fill creates fresh, enabled radios.
                    BeginInvoke(new Action(() => { busy = false; bar.Value = 100; Log(L.S("VorW7nAR") + m.Name + L.S("MozLqzdfJA==") + dir); main.ToolReady(m.Name, dir); Fill(cat, null); }));
                }
                else BeginInvoke(new Action(() => { busy = false; bar.Value = 100; Log(L.S("VorW7nARS6fPEzlNkek=") + first); main.UseDownloadedModel(first); Fill(cat, null); }));
            }
            catch (OperationCanceledException) { BeginInvoke(new Action(() => { busy = false; Log(L.S("QZHX+y5UYPmKLSJGhbq8Ky1ihtfhAFAnrsKgMEmXuPYcMH3L0vAQUnjz")); Fill(cat, null); })); }
            catch (Exception ex) { BeginInvoke(new Action(() => { busy = false; Log(L.S("QpfX6TJUae2K") + ex.Message); Fill(cat, null); })); }
        }) { IsBackground = true }.Start();
    }
}
