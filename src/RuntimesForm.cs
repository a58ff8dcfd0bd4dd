// RuntimesForm: lists the server packages that fit this machine, downloads and uses one.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

class RuntimesForm : Form
{
    readonly MainForm main;
    readonly bool prism;
    readonly string preselect;
    Runtimes.Hardware hw;
    List<Runtimes.Package> all = new List<Runtimes.Package>();
    ListView list;
    CheckBox showAll;
    TextBox tDir;
    Label lHw, lMsg;
    ProgressBar bar;
    Button bGet;
    bool busy;

    public RuntimesForm(MainForm m, string preselect, bool prism)
    {
        main = m; this.prism = prism; this.preselect = preselect;
        Text = prism ? "Get the Prism server build" : "Get a server build";
        ClientSize = new Size(860, 540); StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        BackColor = Th.Bg; ForeColor = Th.Text; Font = new Font(ll.S("QYDf5DsRUZ4="), 9.5f);
        Controls.Add(new Label { Left = 20, Top = 14, Width = 820, Height = 30, Text = Text, Font = new Font(ll.S("QYDf5DsRUZ4="), 15f) });
        lHw = new Label { Left = 20, Top = 48, Width = 820, Height = 22, ForeColor = Th.Muted, UseMnemonic = false, Text = "Looking at this machine…" };
        Controls.Add(lHw);
        list = new ListView { Left = 20, Top = 76, Width = 820, Height = 300, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
        foreach (var c in new[] { Tuple.Create("Package", 250), Tuple.Create("Backend", 80), Tuple.Create("Version", 80), Tuple.Create("Size", 80), Tuple.Create("Fits", 300) }) list.Columns.Add(c.Item1, c.Item2);
        list.SelectedIndexChanged += (s, e) => Pick();
        Controls.Add(list);
        showAll = new CheckBox { Left = 20, Top = 382, AutoSize = true, Text = "Show packages that do not fit this machine", ForeColor = Th.Text };
        showAll.CheckedChanged += (s, e) => Fill();
        Controls.Add(showAll);
        Controls.Add(new Label { Left = 20, Top = 414, Width = 120, Height = 22, Text = "Unpack into", ForeColor = Th.Muted });
        tDir = new TextBox { Left = 140, Top = 411, Width = 600, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle,
                             Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), MainForm.APP, "servers") };
        Controls.Add(tDir);
        var bDir = Btn("Browse", 750, 408, 90, false);
        bDir.Click += (s, e) => { using (var d = new FolderBrowserDialog { SelectedPath = tDir.Text }) if (d.ShowDialog(this) == DialogResult.OK) tDir.Text = d.SelectedPath; };
        bar = new ProgressBar { Left = 20, Top = 446, Width = 820, Height = 10, Visible = false };
        Controls.Add(bar);
        lMsg = new Label { Left = 20, Top = 460, Width = 820, Height = 36, ForeColor = Th.Muted, UseMnemonic = false };
        Controls.Add(lMsg);
        bGet = Btn("Download and use", 20, 498, 200, true); bGet.Enabled = false;
        bGet.Click += (s, e) => Get();
        Btn("Close", 720, 498, 120, false).Click += (s, e) => Close();
        Shown += (s, e) => LoadPackages();
    }

    Button Btn(string t, int x, int y, int w, bool primary)
    {
        var b = new Button { Text = t, Left = x, Top = y, Width = w, Height = 32, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, BackColor = primary ? Th.Accent : Th.Input, ForeColor = primary ? Color.White : Th.Text };
        b.FlatAppearance.BorderColor = primary ? Th.Accent : Th.Border;
        Controls.Add(b); return b;
    }

    Runtimes.Package Sel { get { return list.SelectedItems.Count == 0 ? null : (Runtimes.Package)list.SelectedItems[0].Tag; } }

    void Say(string s, Color c) { lMsg.Text = s; lMsg.ForeColor = c; }

    // Looks at the hardware and reads the releases list in the background.
    void LoadPackages()
    {
        string url = Runtimes.ListUrl;
        Say(url == string.Empty ? "No releases address is set (MODELHOST_RELEASES)." : "Reading the releases list…", url == string.Empty ? Th.Warn : Th.Muted);
        new Thread(() =>
        {
            Runtimes.Hardware h = null; List<Runtimes.Package> l = null; string err = null;
            try { h = Runtimes.Detect(); if (url != string.Empty) l = Runtimes.List(url); } catch (Exception e) { err = e.Message; }
            try { BeginInvoke((Action)(() => {
                hw = h ?? new Runtimes.Hardware();
                lHw.Text = "This machine: " + hw.Os + " " + hw.Arch + ", " + (hw.NvNames.Count + hw.AmdNames.Count == 0 ? "no NVIDIA or AMD card" : string.Join(", ", hw.NvNames.Concat(hw.AmdNames).ToArray()));
                if (err != null) { Say("The releases list could not be read: " + err, Th.Bad); return; }
                if (l == null) return;
                all = l.Where(p => prism ? p.Use == "prism" : p.Use != "prism").ToList();
                Fill();
            })); } catch { }
        }) { IsBackground = true }.Start();
    }

    void Fill()
    {
        if (hw == null) return;
        list.Items.Clear();
        var rank = new[] { "cuda", "hip", "vulkan", "cpu" };
        foreach (var p in all.OrderBy(x => Runtimes.Misfit(x, hw) != null).ThenBy(x => Array.IndexOf(rank, x.Backend) & int.MaxValue))
        {
            string why = Runtimes.Misfit(p, hw);
            if (why != null && !showAll.Checked) continue;
            var it = new ListViewItem(new[] { p.Name, p.Backend, p.Version, p.Size >= 1048576 ? (p.Size / 1048576.0).ToString("0.0") + " MB" : p.Size > 0 ? (p.Size / 1024.0).ToString("0.0") + " KB" : string.Empty, why == null ? "yes" + (p.Note != string.Empty ? " — " + p.Note : string.Empty) : "no: " + why }) { Tag = p, ForeColor = why == null ? Th.Text : Th.Muted };
            list.Items.Add(it);
        }
        var want = list.Items.Cast<ListViewItem>().FirstOrDefault(x => ((Runtimes.Package)x.Tag).Name == (preselect ?? Runtimes.Chosen))
                   ?? list.Items.Cast<ListViewItem>().FirstOrDefault(x => Runtimes.Misfit((Runtimes.Package)x.Tag, hw) == null);
        if (want != null) want.Selected = true;
        if (list.Items.Count == 0) Say(all.Count == 0 ? "The releases list has no packages for this." : "No package fits this machine; tick the box to see them all.", Th.Warn);
        else Say(string.Empty, Th.Muted);
        Pick();
    }

    void Pick() { bGet.Enabled = !busy && Sel != null; }

    // Downloads the package, checks its size and SHA-256, unpacks it and hands the folder to the main window.
    void Get()
    {
        var p = Sel; if (p == null || busy) return;
        string root = tDir.Text.Trim(), dir = Path.Combine(root, p.Name);
        busy = true; Pick(); bar.Value = 0; bar.Visible = true; Say("Downloading " + p.Name + "…", Th.Accent);
        new Thread(() =>
        {
            string err = null, use = dir;
            try
            {
                Directory.CreateDirectory(root);
                string zip = Path.Combine(root, p.Name + ".zip.part");
                using (var w = new WebClient())
                {
                    w.DownloadProgressChanged += (s, e) => { try { BeginInvoke((Action)(() => bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage)))); } catch { } };
                    w.DownloadFileTaskAsync(new Uri(p.Url), zip).Wait();
                }
                if (p.Size > 0 && new FileInfo(zip).Length != p.Size) throw new Exception("the download has " + new FileInfo(zip).Length + " bytes, the list says " + p.Size);
                if (p.Sha256 != string.Empty && Runtimes.Sha256(zip) != p.Sha256) throw new Exception("the download's SHA-256 does not match the list");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                int n = Runtimes.ExtractZip(zip, dir);
                File.Delete(zip);
                if (n == 0) throw new Exception("the package is empty");
                if (p.Use != "rocm")
                {
                    string exe = Directory.GetFiles(dir, Os.Exe("llama-server"), SearchOption.AllDirectories).OrderBy(x => x.Length).FirstOrDefault();
                    if (exe == null) throw new Exception("the package holds no " + Os.Exe("llama-server"));
                    use = Path.GetDirectoryName(exe);
                }
            }
            catch (Exception e) { err = (e is AggregateException ? e.InnerException : e).Message; }
            try { BeginInvoke((Action)(() => {
                busy = false; bar.Visible = false; Pick();
                if (err != null) { Say("Could not get " + p.Name + ": " + err, Th.Bad); return; }
                Runtimes.Chosen = p.Name;
                main.UseRuntime(p.Use == "prism" ? ll.S("YpfR+DM=") : p.Use == "rocm" ? ll.S("YIrb5g==") : ll.S("fonZ5j8="), use);
                DialogResult = DialogResult.OK; Close();
            })); } catch { }
        }) { IsBackground = true }.Start();
    }
}
