/*
 * Builds the Setup page and fills it with what is found on the host and the server executable.
 * PageSetup places four cards on one scrolling panel at fixed pixel positions. Their buttons call
 * FindGpus, RocmCheck, OpenModel and ShowPage. ScanHost writes RAM and core counts into the
 * hardware labels and replaces two spinner defaults. FindGpus runs the executable in the tLlama
 * folder, or uses output captured earlier, and parses the device list into gpus. It then copies
 * gpus into gGpu with loading set, so the grid's handlers ignore the refill, and finally rebuilds
 * lanes and, when asked, places the model again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

partial class MainForm : Form
{

/// <summary>
/// Returns the panel from Page(), which starts hidden. Because every control sits at hard-coded
/// coordinates inside its card, moving or resizing one means checking its neighbours by hand.
/// </summary>
Panel PageSetup()
{
    Panel p = Page();

    CardPanel c1 = Card(p, ll.S("S4rN+X5daLbHHH5Ahrm8DixxyPzeNEc="), 14, 14, 612, 330, ll.S(""));
    // FindGpus looks for the server executable in the folder held in this box. Both the browse
    // button and the refresh button call FindGpus(true) after the folder changes, so a loaded
    // model is placed again.
    this.tLlama = T(c1, 17, 78, 330, string.Empty);
    B(c1, ll.S(""), 354, 76, 110, false, 32).Click += delegate(object s,EventArgs e){
        using (FolderBrowserDialog d = new FolderBrowserDialog(){ Description=ll.S("") })
            if (d.ShowDialog(this) == DialogResult.OK) { tLlama.Text = d.SelectedPath; FindGpus(true); }
    };
    B(c1, ll.S("VIzW7352VILZ"), 472, 76, 122, true, 32).Click += delegate(object s,EventArgs e){ FindGpus(true); };
    B(c1, ll.S(""), 446, 6, 150, false, 30).Click += delegate(object s,EventArgs e){ ShowRuntimes(null, false); };

    L(c1, ll.S("QKr75n4ZRZruVA=="), 17, 114, 90, null);
    this.tRocm = T(c1, 108, 114, 239, string.Empty);
    tip.SetToolTip(this.tRocm, ll.S(""));
    // A folder picked by hand goes into tRocm. RocmCheck(true) runs on it before device detection
    // repeats.
    B(c1, ll.S(""), 354, 112, 110, false, 32).Click += delegate(object s,EventArgs e){
        using (FolderBrowserDialog d = new FolderBrowserDialog(){ Description=ll.S("") })
            if (d.ShowDialog(this) == DialogResult.OK) { tRocm.Text = d.SelectedPath; RocmCheck(true); FindGpus(true); }
    };
    B(c1, ll.S("VIzW735jS5TH"), 472, 112, 122, false, 32).Click += delegate(object s,EventArgs e){
        string f = Rocm.Find(tLlama.Text);
        if (f == null) { Status(ll.S(""), Th.Warn); return; }
        // A null result from Rocm.Find warns and leaves tRocm untouched. When the found file's
        // name matches the given name, ignoring case, its parent directory is stored instead, so
        // tRocm holds a folder in that case. FindGpus applies the same rule.
        this.tRocm.Text = Path.GetFileName(f).Equals(ll.S("cIzW"), StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(f) : f;
        RocmCheck(true); FindGpus(true);
    };
// Row i of this grid stands for gpus[i]. CellValueChanged depends on that, so rows must only be
// added in gpus order.
gGpu = Grid(c1, 17, 152, 578, 138);
gGpu.ScrollBars = ScrollBars.Vertical;
// The label gets the long text only when Os.Win is false. Clicking it opens page 5, the Cards page
// in ShowPage's numbering.
Label lrt = new Label() { Left=17,Top=300,Width=578,Height=20,Cursor=Cursors.Hand,ForeColor=Th.Accent,
    Font=new Font(ll.S("QYDf5DsRUZ4="),8.75F),UseMnemonic=false,
    Text=!Os.Win ? ll.S("RY3R6DYRZ7bYGSMDl7v5Typwmt6uAFpj+troOkWR7PMeJHWKkPIURyq/xeo6TdypywE7Ic6u5AJULZTb43lvnqDBC2tqkKa3iLuC") : ll.S("") };
lrt.Click += delegate(object s,EventArgs e){ ShowPage(5); };
        c1.Controls.Add(lrt);
// Column 0 is the Use checkbox and the loop adds columns 1 to 4. The column added after the loop
// is index 5, the only text column not marked ReadOnly, and it holds the bandwidth that
// CellValueChanged reads back. In the loop, the second header gets fill weight 40 and the others
// 12.
this.gGpu.Columns.Add(new DataGridViewCheckBoxColumn(){HeaderText=ll.S("R5bd"),FillWeight=9});
foreach (string h in new string[]{ ll.S("VoDO4j1U"), ll.S("UYTK7w=="), ll.S("Vac="), ll.S("") })
this.gGpu.Columns.Add(new DataGridViewTextBoxColumn(){HeaderText=h,ReadOnly=true,FillWeight=(h==ll.S("UYTK7w==")?40:12)});
this.gGpu.Columns.Add(new DataGridViewTextBoxColumn(){HeaderText=ll.S("VaeX+A=="),FillWeight=12,ToolTipText=ll.S("")});
// Commits a checkbox edit at once. Without this, CellValueChanged would fire only when the cell
// loses focus, and the Use flag would lag behind the tick.
gGpu.CurrentCellDirtyStateChanged += delegate(object s,EventArgs e){ if (gGpu.IsCurrentCellDirty) gGpu.CommitEdit(DataGridViewDataErrorContexts.Commit); };
this.gGpu.CellValueChanged += delegate(object s,DataGridViewCellEventArgs e){
    // Changes made while loading is set are ignored; FindGpus refills the rows under loading. Rows
    // with no matching gpus entry are ignored too.
    if (loading || e.RowIndex<0 || e.RowIndex>=gpus.Count) return;
    DataGridViewRow row = gGpu.Rows[e.RowIndex];
    gpus[e.RowIndex].Use = (bool)(row.Cells[0].Value ?? false);
    // Bandwidth is taken only when it parses as a number above 0. For example, "0" or "abc" leaves
    // BwGBs as it was.
    double nb; if (double.TryParse(Convert.ToString(row.Cells[5].Value), out nb) && nb > 0) gpus[e.RowIndex].BwGBs = nb;
    // Ticking Use changes which devices take part, so lanes are rebuilt and placement is redone.
    // Any other edit only refreshes the figures.
    if (e.ColumnIndex == 0) { RebuildLanes(); AutoPlace(); } else RefreshAll();
};

    CardPanel c2 = Card(p, ll.S(""), 634, 14, 612, 330, ll.S(""));
    this.tModel = T(c2, 17, 78, 455, string.Empty);
    // A freshly browsed file is opened with true. The reload button further down passes false with
    // the current model.Path, and does nothing when no model is loaded.
    B(c2, ll.S(""), 480, 76, 114, true, 32).Click += delegate(object s,EventArgs e){
        using (OpenFileDialog d = new OpenFileDialog(){Filter=ll.S("")})
            if (d.ShowDialog(this) == DialogResult.OK) OpenModel(d.FileName, true);
    };
    B(c2, ll.S("VIzW735QJLrFGTVP"), 446, 6, 150, true, 30).Click += delegate(object s,EventArgs e){ ShowFinder(null); };
    lModelHead = new Label(){Left=17,Top=116,Width=578,Height=24,Font=new Font(ll.S(""),11),UseMnemonic=false,AutoEllipsis=true};
    c2.Controls.Add(lModelHead);
    this.lModelBody = new Label(){Left=17,Top=140,Width=578,Height=36,Tag=ll.S("f5DM7jo="),UseMnemonic=false,Font=new Font(ll.S("QYDf5DsRUZ4="),8.75F)};
    c2.Controls.Add(lModelBody);
this.gParts = Grid(c2, 17, 180, 578, 112);
lModelLlama = new Label(){Left=17,Top=298,Width=578,Height=20,Cursor=Cursors.Hand,ForeColor=Th.Accent,
    Font=new Font(ll.S("QYDf5DsRUZ4="),8.75F),UseMnemonic=false,AutoEllipsis=true,
    Text=ll.S("fonZ5j8fZ6faXTZMhOnoBytmyNbhBVFr4I35PFOL7PsXI3me0uVEFyf9kOA+SJKox1tmNQ==")};
	
lModelLlama.Click += delegate { LlamaMenu(lModelLlama); };
c2.Controls.Add(lModelLlama);
B(c2, ll.S("X4TT7n5AcbbECSM="), 288, 6, 150, false, 30).Click += delegate(object s,EventArgs e){ ShowQuantize(); };
foreach (string h in new string[]{ll.S("QoTK/w=="), ll.S("Vac="), ll.S("")})
    this.gParts.Columns.Add(new DataGridViewTextBoxColumn(){HeaderText=h,ReadOnly=true,FillWeight=(h==ll.S("Vac=")?12:44)});

    CardPanel c3 = Card(p, ll.S(""), 14, 354, 1232, 214, ll.S(""));
    this.gFiles = Grid(c3, 17, 74, 820, 126);
// Fill weights by header: the second header gets 46, the third 8, the first 22 and the last 24.
foreach (string h in new string[]{ ll.S("RY3Z/w=="), ll.S("VIzU7g=="), ll.S("Vac="), ll.S("QZHZ/ytC") })
    this.gFiles.Columns.Add(new DataGridViewTextBoxColumn(){HeaderText=h,ReadOnly=true,FillWeight=(h==ll.S("VIzU7g==")?46:h==ll.S("Vac=")?8:h==ll.S("RY3Z/w==")?22:24)});
// bFix, kMtp and kVision all start disabled, and nothing in this method enables them.
this.bFix = B(c3, ll.S(""), 852, 72, 170, true, 32); bFix.Enabled = false;
this.bFix.Click += delegate(object s,EventArgs e){ FixParts(); };
B(c3, ll.S("UY3d6DURZbDLFD4="), 1030, 72, 186, false, 32).Click += delegate(object s,EventArgs e){ if (model!=null) OpenModel(model.Path, false); };
this.kMtp = K(c3, ll.S(""), 852, 110, 360, false); this.kMtp.Enabled = false;
// The loading guard keeps Checked changes made in code from calling UseMtp, or RefreshAll for the
// vision box.
this.kMtp.CheckedChanged += delegate(object s,EventArgs e){ if (!loading) UseMtp(kMtp.Checked); };
this.kVision = K(c3, ll.S(""), 852, 136, 360, false); this.kVision.Enabled = false;
this.kVision.CheckedChanged += delegate(object s,EventArgs e){ if (!loading) RefreshAll(); };
lFileNote = new Label(){Left=852,Top=160,Width=366,Height=50,Tag=ll.S("f5DM7jo="),UseMnemonic=false,Font=new Font(ll.S("QYDf5DsRUZ4="),8.5F)};
c3.Controls.Add(lFileNote);

    CardPanel c4 = Card(p, ll.S(""), 14, 580, 1232, 160, null);
    this.lHwRam = L(c4, ll.S("QKT1sX4c"), 17, 44, 380, null);
    this.lHwCpu = L(c4, ll.S(""), 17, 68, 380, null);
    this.lDrive = L(c4, ll.S(""), 17, 92, 380, null);
    L(c4, ll.S(""), 420, 44, 200, null);
    // Range 0 to 16 with default 1.0, stepping by 0.25 and showing 2 decimals. N clamps the
    // default into the range.
    this.nKeepGpu = N(c4, 625, 42, 70, 0M, 16M, 1.0M, 0.25M,2);
    L(c4, Os.Win ? ll.S("") : ll.S(""), 420, 76, 200, null);
    // Range 0 to 512 with default 8. ScanHost treats the value 8 as still untouched and replaces
    // it with a figure based on RAM.
    this.nKeepRam = N(c4, 625, 74, 70, 0M, 512M, 8M, 1M, 0);
    L(c4, ll.S(""), 420, 108, 200, null);
    // Range 1 to 1000 with default 40, in whole steps of 5.
    this.nRamBw = N(c4, 625, 106, 70, 1M, 1000M, 40M, 5M, 0);
    L(c4, ll.S(""), 730, 44, 170, null);
    // Range 0.05 to 20 with default 3.0. The button beside it runs MeasureDisk.
    this.nDiskBw = N(c4, 905, 42, 70, 0.05M, 20M, 3.0M, 0.25M,2);
    B(c4, ll.S("X4DZ+CtDYQ=="), 985, 40, 100, false, 32).Click += delegate(object s,EventArgs e){ MeasureDisk(); };
    L(c4, ll.S(""), 730, 76, 270, ll.S("f5DM7jo=")).Height = 54;
    B(c4, ll.S(""), 1010, 106, 206, true, 38).Click += delegate(object s,EventArgs e){ ShowPage(1); };
    Adv(c4);

    Button bsimple = B(p, ll.S(""), 1010, 752, 216, true, 40);
    bsimple.Click += delegate(object s,EventArgs e){ ShowPage(1); };
    // bsimple is also added to simpleOnly, a list of controls kept on the form.
    simpleOnly.Add(bsimple);

    return p;
}

void ScanHost()
{
    // Fills the ramTotal and ramFree fields through out parameters before any label text is built
    // from them.
    Hw.Ram(out ramTotal, out ramFree);
    // A positive preCores is used once and then cleared, so the next scan asks Hw.PhysicalCores.
    this.cores = this.preCores > 0 ? this.preCores : Hw.PhysicalCores(); this.preCores = 0;
    // CheckPageFile runs only while pageFileNote is still null.
    if (this.pageFileNote == null) this.CheckPageFile();
    lHwRam.Text = ll.S("QKT1sX4R") + ramTotal.ToString(ll.S("Ig==")) + ll.S("") + ramFree.ToString(ll.S("Ig==")) + ll.S("");
    lHwCpu.Text = ll.S("") + cores + ll.S("MobX+TtCJPiK") + Environment.ProcessorCount + ll.S("MpHQ+TtQYKQ=");
    // A thread count of 0 becomes the core count. loading is raised around the write so change
    // handlers treat it as set by code.
    if (nThreads.Value == 0) { loading = true; nThreads.Value = cores; loading = false; }
    // This runs only while the spinner still holds its default 8 and ramTotal is known. The value
    // is 8% of total RAM, kept between 6 and 16 and rounded. For example, 64 gives 5.12, raised to
    // 6; 128 gives 10.24, rounded to 10; 256 gives 20.48, capped at 16.
    if (nKeepRam.Value == 8 && ramTotal > 0) { loading = true; nKeepRam.Value = (decimal)Math.Round(Math.Max(6, Math.Min(16, ramTotal * 0.08))); loading = false; }
}

void FindGpus(bool replan)
{
    string serverExe = Path.Combine(tLlama.Text, Os.Exe(ll.S("")));
    // When the executable is missing, FindGpus stops here with a Bad status, and gpus and the grid
    // keep their old contents.
    if (!File.Exists(serverExe)) { Status(ll.S(""), Th.Bad); return; }
    // This runs when Rocm.Needed is true and RocmBin() returns null. tRocm is then filled from
    // Rocm.Find using the same parent-folder rule as the button. loading is saved and restored
    // rather than cleared, so a caller's loading state survives.
    if (Rocm.Needed(tLlama.Text) && RocmBin() == null) { string found = Rocm.Find(tLlama.Text); if (found != null) { bool wasLoading = loading; loading = true; tRocm.Text = Path.GetFileName(found).Equals(ll.S("cIzW"), StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(found) : found; loading = wasLoading; } }
    Cursor = Cursors.WaitCursor; Status(ll.S(""));
    // When preDevOut or preVerOut is set, it stands in for running the executable, and both are
    // cleared right after so each is used once. The device query may take 90 s and the version
    // query 30 s. rpcEndpoints are joined into the device query's arguments only when there are
    // any.
    string devOut = preDevOut != null ? preDevOut : Hw.Shell(serverExe, (rpcEndpoints.Count > 0 ? ll.S("") + string.Join(ll.S("Pg=="), rpcEndpoints.ToArray()) + ll.S("Mg==") : string.Empty) + ll.S(""), tLlama.Text, 90000, RocmBin());
    string verOut = preVerOut != null ? preVerOut : Hw.Shell(serverExe, ll.S(""), tLlama.Text, 30000, RocmBin());
    preDevOut = preVerOut = null;
    ReadLlamaFlags();
    Match mv = Regex.Match(verOut, ll.S(""));
    if (!mv.Success) mv = Regex.Match(verOut, ll.S("ZIDK+Ddeau32DnoLqq23RmoqyeCgPVBa8w=="));
    // The build number comes from the first version pattern, or else from the second. When both
    // fail, a pattern on the folder path is tried; 0 means the build is unknown. LlamaBuildNow
    // mirrors the result.
    llamaBuild = mv.Success ? int.Parse(mv.Groups[1].Value) : 0;
    if (llamaBuild == 0) { Match mp = Regex.Match(tLlama.Text, ll.S("cM3k7yUFKOHXVA==")); if (mp.Success) llamaBuild = int.Parse(mp.Groups[1].Value); }
    LlamaBuildNow = llamaBuild;
    // savedDevs is a comma list consumed once. While present, it alone decides Use: an Id in the
    // list, or one with the fixed prefix, is switched on.
    List<string> saved = savedDevs != null && savedDevs != string.Empty ? savedDevs.Split(',').ToList() : null;
    savedDevs = null;
    // Without a saved list, each Id keeps its previous Use flag and new Ids default to on. GroupBy
    // keeps the first entry per Id, because ToDictionary would throw on a repeated key.
    Dictionary<string,bool> old = gpus.GroupBy(g=>g.Id).ToDictionary(x=>x.Key, x=>x.First().Use);
    gpus.Clear();
    // Memory groups are divided by 1024, so 24576 becomes 24.0 in TotalGB. Bandwidth is looked up
    // from the device name.
    foreach (Match mx in Regex.Matches(devOut, ll.S(""), RegexOptions.Multiline))
        gpus.Add(new Gpu{ Id=mx.Groups[1].Value, Name=mx.Groups[2].Value, TotalGB=double.Parse(mx.Groups[3].Value)/1024, FreeGB=double.Parse(mx.Groups[4].Value)/1024, BwGBs=Hw.GpuBandwidth(mx.Groups[2].Value), Use=(saved!=null ? (saved.Contains(mx.Groups[1].Value) || mx.Groups[1].Value.StartsWith(ll.S("QLX7"))) : (!old.ContainsKey(mx.Groups[1].Value) || old[mx.Groups[1].Value])) });
    // A second pattern adds only devices whose Id is not listed yet.
    foreach (Match mx in Regex.Matches(devOut, ll.S(""), RegexOptions.Multiline))
    {
        string id = mx.Groups[1].Value;
        if (gpus.Any(g => g.Id == id)) continue;
        Match m = Regex.Match(mx.Groups[2].Value, ll.S(""));
        // Sizes come from the device text. Without a match both are 0, and a missing free figure
        // falls back to the total. For example, a match of 8192 with no free group gives 8.0 for
        // both. Such devices get a flat bandwidth of 40.
        double tot = m.Success ? double.Parse(m.Groups[1].Value)/1024 : 0, fr = m.Success && m.Groups[2].Success ? double.Parse(m.Groups[2].Value)/1024 : tot;
        gpus.Add(new Gpu{ Id=id, Name=Regex.Replace(mx.Groups[2].Value, ll.S("TpaS13YfLvM="), string.Empty), TotalGB=tot, FreeGB=fr, BwGBs=40, Use=(!old.ContainsKey(id) || old[id]) });
    }
    MapRemote();
    rpcProblem = string.Empty;
    // This runs when endpoints are configured but MapRemote marked no device as Remote. It keeps
    // up to four matching output lines, or else the first 200 characters of the output flattened
    // onto one line, logs them with advice, and sets rpcUnreachable.
    if (rpcEndpoints.Count > 0 && !gpus.Any(g => g.Remote))
    {
        string[] why = devOut.Split('\n').Select(x => x.Trim()).Where(x => Regex.IsMatch(x, ll.S(""), RegexOptions.IgnoreCase)).Take(4).ToArray();
        rpcProblem = why.Length > 0 ? string.Join(ll.S("MpmY"), why) : Regex.Replace(devOut.Trim(), ll.S("TpaT"), ll.S("Mg==")).Substring(0, Math.Min(200, Regex.Replace(devOut.Trim(), ll.S("TpaT"), ll.S("Mg==")).Length));
        PoolLog(ll.S("") + string.Join(ll.S("PsU="), rpcEndpoints.ToArray()) + ll.S("") + rpcProblem);
        PoolLog(RpcAdvice());
        rpcUnreachable = true;
    }
    else
        rpcUnreachable = false;
    loading = true;
    gGpu.Rows.Clear();
    // Remote devices show their Rig beside the name. The cells are stored as formatted strings,
    // which CellValueChanged parses back for bandwidth.
    foreach (Gpu g in gpus) gGpu.Rows.Add(g.Use, g.Id, g.Remote ? g.Name + ll.S("") + g.Rig + ll.S("Ow==") : g.Name, g.TotalGB.ToString(ll.S("Ig==")), g.FreeGB.ToString(ll.S("IsuI")), g.BwGBs.ToString(ll.S("Ig==")));
    loading = false;
    Cursor = Cursors.Default;
    // Three outcomes. With no devices where the runtime is needed but missing, the status is Bad.
    // With no devices otherwise, the status is a warning showing up to 140 characters of output.
    // Otherwise the good status gives the local and remote counts and the summed TotalGB.
    if (gpus.Count == 0 && Rocm.Needed(tLlama.Text) && RocmBin() == null) Status(ll.S(""), Th.Bad);
    else if (gpus.Count == 0) { string dev = Regex.Replace(devOut.Trim(), ll.S("TpaT"), ll.S("Mg==")); Status(ll.S("") + dev.Substring(0, Math.Min(140, dev.Length)), Th.Warn); }
    else Status(ll.S("VIrN5ToR") + gpus.Count(g=>!g.Remote) + ll.S("") + gpus.Where(g=>!g.Remote).Sum(g=>g.TotalGB).ToString(ll.S("Ig==")) + ll.S("MqL6") + (gpus.Any(g=>g.Remote) ? ll.S("Ms6Y") + gpus.Count(g=>g.Remote) + ll.S("") + gpus.Where(g=>g.Remote).Sum(g=>g.TotalGB).ToString(ll.S("Ig==")) + ll.S("MqL6") : string.Empty) + ll.S("PMU=") + (model==null ? ll.S("XIrPqy5YZ7yKBD9WhOnxACZwhJU=") : ll.S("")), Th.Good);
    MarkLinks();
    RebuildLanes();
    // AutoPlace runs only when the caller asked for it and a model is loaded. Links and lanes are
    // always updated first, so placement sees the new device set.
    if (replan && model != null) AutoPlace();
    UpdateSnap();
    // RocmCheck(false) runs only when at least one device was found.
    if (gpus.Count > 0) RocmCheck(false);
}
}
