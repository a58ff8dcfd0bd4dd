// ModelFinderForm: find a model on the model hub that fits this PC and download it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// A dialog that searches the hub on a worker thread, lists the chosen repository's quants with how
/// each fits this PC, then downloads the picked quant and hands its first file to the main form.
/// Each worker thread returns its results to the UI through Later. busy and cancel are shared
/// between the UI and the download thread, and busy blocks repository changes and closing while
/// files are written.
/// </summary>
class ModelFinderForm : Form
{
    readonly MainForm main;
    readonly string start;
    Label lPc, lRepo, lMsg;
    TextBox tQuery, tDir;
    ListView lvHits, lvQuants;
    ProgressBar bar;
    Button bSearch, bGo, bClose;
    ModelShop.Model repoModel;                     // the repository listed, its quants in lvQuants
    /// <summary>
    /// volatile because the download thread reads cancel while the UI thread sets it.
    /// </summary>
    volatile bool busy, cancel;

    public ModelFinderForm(MainForm m, string start)
    {
        // A non-empty start is used as a query and searched once the form is shown.
        main = m; this.start = start;
        Text = "Find a model";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(900, 680);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Th.Bg; ForeColor = Th.Text;
        Font = new Font(ll.S("QYDf5DsRUZ4="), 9.5f);

        Controls.Add(new Label { Left = 20, Top = 14, Width = 860, Height = 30, Text = "Find a model", Font = new Font(ll.S("QYDf5DsRUZ4="), 14f) });
        lPc = new Label { Left = 20, Top = 48, Width = 860, Height = 36, ForeColor = Th.Muted, UseMnemonic = false, Text = main.PcSummary() };
        Controls.Add(lPc);
        tQuery = new TextBox { Left = 20, Top = 90, Width = 600, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(tQuery);
        new ToolTip().SetToolTip(tQuery, "Words to search the model hub for, or owner/name (or a hub address) to list one repository");
        // SuppressKeyPress keeps Enter from reaching the text box after the search starts.
        tQuery.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Search(); } };
        bSearch = Btn("Search", 630, 86, 120, true);
        bSearch.Click += (s, e) => Search();

        lvHits = List(126, 150, new[] { "Repository", "Downloads", "Likes", "Updated" }, new[] { 520, 110, 90, 120 });
        // Selection is ignored during a download, so repoModel cannot change under it.
        lvHits.SelectedIndexChanged += (s, e) => { if (lvHits.SelectedItems.Count > 0 && !busy) ListRepo((string)lvHits.SelectedItems[0].Tag); };
        lRepo = new Label { Left = 20, Top = 284, Width = 860, Height = 22, UseMnemonic = false, Font = new Font(ll.S("QYDf5DsRUZ4="), 10.5f) };
        Controls.Add(lRepo);
        lvQuants = List(308, 170, new[] { "Quant", "Quality", "Size", "On this PC" }, new[] { 140, 230, 100, 370 });
        // Download is possible only when not busy and a quant row is selected.
        lvQuants.SelectedIndexChanged += (s, e) => bGo.Enabled = !busy && Picked() != null;

        Controls.Add(new Label { Left = 20, Top = 492, Width = 110, Height = 22, Text = "Models folder", ForeColor = Th.Muted });
        tDir = new TextBox { Left = 130, Top = 490, Width = 620, Text = main.ModelsFolder(), BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(tDir);
        Btn("Browse…", 760, 486, 120, false).Click += (s, e) =>
        {
            using (var fd = new FolderBrowserDialog { Description = "The folder to download models into", SelectedPath = tDir.Text })
                if (fd.ShowDialog(this) == DialogResult.OK) tDir.Text = fd.SelectedPath;
        };
        bar = new ProgressBar { Left = 20, Top = 526, Width = 860, Height = 16 };
        Controls.Add(bar);
        lMsg = new Label { Left = 20, Top = 550, Width = 860, Height = 66, ForeColor = Th.Muted, UseMnemonic = false };
        Controls.Add(lMsg);

        bGo = Btn("Download and open", 20, 632, 200, true);
        bGo.Enabled = false;
        bGo.Click += (s, e) => Go();
        Btn("Model catalog…", 230, 632, 180, false).Click += (s, e) => main.ShowModels();
        bClose = Btn("Close", 760, 632, 120, false);
        // While busy, Close only asks the download to stop; the window stays open.
        bClose.Click += (s, e) => { if (busy) { cancel = true; Say("Stopping after this block…", Th.Warn); } else Close(); };
        CancelButton = bClose;
        // Closing the window while busy is refused and turned into a stop request; it can be
        // closed once the download ends.
        FormClosing += (s, e) => { if (busy) { cancel = true; e.Cancel = true; } };
        // Searching on Shown lets the window appear before the search runs.
        Shown += (s, e) => { if (!string.IsNullOrEmpty(start)) { tQuery.Text = start; Search(); } };
    }

    Button Btn(string t, int x, int y, int w, bool primary)
    {
        var b = new Button { Text = t, Left = x, Top = y, Width = w, Height = 34, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = primary ? Th.Accent : Th.Input, ForeColor = primary ? Color.White : Th.Text, UseMnemonic = false };
        b.FlatAppearance.BorderColor = primary ? Th.Accent : Th.Border;
        Controls.Add(b);
        return b;
    }
    ListView List(int y, int h, string[] cols, int[] widths)
    {
        var l = new ListView { Left = 20, Top = y, Width = 860, Height = h, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = Th.Card, ForeColor = Th.Text };
        for (int i = 0; i < cols.Length; i++) l.Columns.Add(cols[i], widths[i]);
        Controls.Add(l);
        return l;
    }
    /// <summary>
    /// Calls from worker threads are sent to the UI thread, because controls may only be changed
    /// there.
    /// </summary>
    void Say(string s, Color c) { if (InvokeRequired) { BeginInvoke(new Action(() => Say(s, c))); return; } lMsg.Text = s; lMsg.ForeColor = c; }
    /// <summary>
    /// BeginInvoke errors are swallowed, such as when the form is already gone once a worker
    /// finishes.
    /// </summary>
    void Later(Action a) { try { BeginInvoke(a); } catch { } }
    /// <summary>
    /// 1073741824 is 2^30; sizes of 10 GB or more show no decimals: 12884901888 gives "12 GB",
    /// 1610612736 gives "1.50 GB".
    /// </summary>
    static string Gb(long b) { return (b / 1073741824.0).ToString(b >= 10L << 30 ? "0" : "0.00") + " GB"; }
    ModelShop.Variant Picked() { return lvQuants.SelectedItems.Count > 0 ? (ModelShop.Variant)lvQuants.SelectedItems[0].Tag : null; }

    // Words search the hub; owner/name or a hub address lists that repository at once.
    void Search()
    {
        string q = tQuery.Text.Trim();
        if (q == string.Empty) return;
        // A query with a slash is parsed as a repository; if HfRepo.Parse gives null, the words
        // are searched instead.
        string repo = q.Contains("/") ? HfRepo.Parse(q) : null;
        lvHits.Items.Clear();
        // The repository gets a single row with blank counts and is listed at once, without a
        // search.
        if (repo != null) { lvHits.Items.Add(new ListViewItem(new[] { repo, string.Empty, string.Empty, string.Empty }) { Tag = repo }); ListRepo(repo); return; }
        bSearch.Enabled = false; Say("Searching the model hub for " + q + "…", Th.Muted);
        // A background thread keeps the form responsive and does not keep the process alive after
        // exit.
        new Thread(() =>
        {
            List<HfSearch.Hit> hits = null; string err = null;
            try { hits = HfSearch.Find(q); } catch (Exception e) { err = e.Message; }
            Later(() =>
            {
                bSearch.Enabled = true;
                // hits is null only when Find threw.
                if (hits == null) { Say("Search failed: " + err, Th.Bad); return; }
                foreach (var h in hits) lvHits.Items.Add(new ListViewItem(new[] { h.Id, HfSearch.Count(h.Downloads), HfSearch.Count(h.Likes), HfSearch.Ago(h.Updated) }) { Tag = h.Id });
                Say(hits.Count == 0 ? "Nothing found for " + q + "." : hits.Count + " repositories; pick one to see its quants.", hits.Count == 0 ? Th.Warn : Th.Muted);
            });
        }) { IsBackground = true }.Start();
    }

    // The repository's quants with how each fits this PC; the best that fits in GPU memory is picked.
    void ListRepo(string repo)
    {
        // Old quants and the old model are cleared first, so nothing from the earlier repository
        // can be downloaded.
        lvQuants.Items.Clear(); repoModel = null; bGo.Enabled = false;
        lRepo.Text = repo; Say("Listing " + repo + "…", Th.Muted);
        new Thread(() =>
        {
            ModelShop.Model m = null; string err = null;
            try { m = HfRepo.List(repo); } catch (Exception e) { err = e.Message; }
            Later(() =>
            {
                // m is null only when listing threw; the error text alone is shown.
                if (m == null) { Say(err, Th.Bad); return; }
                repoModel = m;
                ListViewItem best = null; int bestRank = -1;
                foreach (var v in m.Quants)
                {
                    var p = HfSearch.Plain(v.Name); Color c;
                    int level = main.FitLevel(v.Size, out c);
                    string hint = main.FitHint(v.Size, out c);
                    var it = new ListViewItem(new[] { v.Name, p.Item1, Gb(v.Size) + (v.Files.Count > 1 ? " (" + v.Files.Count + " files)" : string.Empty), hint }) { Tag = v, UseItemStyleForSubItems = false };
                    it.SubItems[1].ForeColor = p.Item2; it.SubItems[3].ForeColor = c;
                    lvQuants.Items.Add(it);
                    // >= makes the later of equally ranked quants win.
                    if (level == 0 && p.Item3 >= bestRank) { best = it; bestRank = p.Item3; }
                }
                (best ?? lvQuants.Items[0]).Selected = true;
                Say(m.Quants.Count + " quants in " + repo + ".", Th.Muted);
            });
        }) { IsBackground = true }.Start();
    }

    // Downloads the picked quant's files into the models folder (resumed, verified), then opens it on the Place page.
    void Go()
    {
        // The pick and the model are read here, on the UI thread, before the worker starts.
        var v = Picked(); var m = repoModel;
        if (v == null || m == null) return;
        // The folder is the repository name after its first slash: "owner/model-GGUF" gives
        // "model-GGUF"; with no slash IndexOf gives -1 and the whole name is used.
        string root = tDir.Text.Trim(), dir = Path.Combine(root, m.Name.Substring(m.Name.IndexOf('/') + 1));
        try
        {
            Directory.CreateDirectory(dir);
            string top = Path.GetPathRoot(Path.GetFullPath(dir));
            // A path starting with \\ is a share, so its free space is not checked.
            var di = top.StartsWith(@"\\") ? null : new DriveInfo(top);      // a network share has no drive to ask
            // Files that already exist, whole or partial, are not counted as needed.
            long need = v.Files.Where(f => !File.Exists(Path.Combine(dir, f.Name))).Sum(f => f.Size);
            // Lack of space stops the download before any byte is written.
            if (di != null && need > di.AvailableFreeSpace) { Say("Not enough free space on " + di.Name + ": " + Gb(need) + " needed, " + Gb(di.AvailableFreeSpace) + " free.", Th.Bad); return; }
        }
        catch (Exception e) { Say("Download failed: " + e.Message, Th.Bad); return; }
        main.RememberModelsFolder(root);
        busy = true; cancel = false; bGo.Enabled = bSearch.Enabled = false; bar.Value = 0;
        bool prism = v.Needs == ll.S("YpfR+DM=");
        // Math.Max keeps the progress division from dividing by zero when all sizes are 0.
        long total = Math.Max(1, v.Files.Sum(f => f.Size));
        new Thread(() =>
        {
            try
            {
                long done = 0;
                foreach (var f in v.Files)
                {
                    string path = Path.Combine(dir, f.Name);
                    // A file with the expected length counts as done and is skipped.
                    if (File.Exists(path) && new FileInfo(path).Length == f.Size) { done += f.Size; continue; }
                    Say("Downloading " + f.Name + " (" + Gb(f.Size) + ")…", Th.Muted);
                    long before = done;
                    // before fixes the bytes of earlier files: with 10 GB in total, 4 GB done and
                    // 1 GB of this file, the bar shows 50.
                    Action<long, long> prog = (got, tot) => Later(() => bar.Value = (int)Math.Min(100, (before + got) * 100 / total));
                    // Cancellation is passed as a delegate, so the current value of cancel is read
                    // each time.
                    try { ModelShop.Get(f, path, prog, () => cancel); }
                    catch (ModelShop.LinkExpired)                 // ask the hub for the file's link again, once
                    {
                        // The repository is listed again for a fresh link; a second expiry is not
                        // caught and ends the download.
                        var nf = HfRepo.List(m.Name).Files.FirstOrDefault(x => x.Name == f.Name);
                        if (nf == null) throw new Exception(f.Name + " is no longer in " + m.Name);
                        f.Url = nf.Url; ModelShop.Get(f, path, prog, () => cancel);
                    }
                    done += f.Size;
                }
                // The first file that Quants.Extra does not mark is opened, or the first file if
                // all are marked.
                string first = Path.Combine(dir, (v.Files.FirstOrDefault(x => !Quants.Extra(x.Name)) ?? v.Files[0]).Name);
                // busy is cleared before Close, so FormClosing lets the form close.
                Later(() => { busy = false; bar.Value = 100; Say("Downloaded and verified: " + first, Th.Good); Close(); main.ModelFromFinder(first, prism); });
            }
            catch (OperationCanceledException) { Later(() => { busy = false; bGo.Enabled = bSearch.Enabled = true; Say("Stopped; the download resumes where it left off.", Th.Warn); }); }
            catch (Exception e) { Later(() => { busy = false; bGo.Enabled = bSearch.Enabled = true; Say("Download failed: " + e.Message, Th.Bad); }); }
        }) { IsBackground = true }.Start();
    }
}
