// MainForm: the Cards page's members.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    /// <summary>
    /// Captures the four hex digits of vendor and device from a PCI hardware ID in any letter case.
    /// Callers upper-case the two groups and join them into an eight-character key such as
    /// "ABCD1234". That key is compared with a card's VendorId and DeviceId, each formatted "X4".
    /// </summary>
    static readonly Regex PciId = new Regex(@"PCI\\VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4})", RegexOptions.IgnoreCase);
    /// <summary>
    /// Display INF paths from the last OpenPkg. DoPatch reuses them, and when the list is empty it
    /// reopens the package first.
    /// </summary>
    List<string> pkgInfs = new List<string>();

    void FindCards()
    {
        Cursor = Cursors.WaitCursor;
        // GpuEntry.Find gets null while tLlama is not built yet. The finally block resets the
        // cursor even when the scan throws.
        try { gpuList = GpuEntry.Find(tLlama == null ? null : tLlama.Text.Trim()); } finally { Cursor = Cursors.Default; }
        cardGrid.Rows.Clear();
        // The last column holds the PCI text, then vendor:device in lowercase hex, then memory in
        // GiB only when VramMB is positive. For example, 1536 MB shows as "1.5 GB" and 12288 MB as
        // "12 GB".
        foreach (GpuEntry g in gpuList)
            cardGrid.Rows.Add(g.Name, g.Vendor, g.Link, g.Driver, g.Pci + "  [" + g.VendorId.ToString("x4") + ":" + g.DeviceId.ToString("x4") + "]" + (g.VramMB > 0 ? "  " + (g.VramMB / 1024.0).ToString("0.#") + " GB" : string.Empty));
        string s = gpuList.Count == 0 ? "No graphics card found." : gpuList.Count + (gpuList.Count == 1 ? " graphics card found." : " graphics cards found.");
        CLog(s, gpuList.Count > 0 ? Th.Good : Th.Warn);
        Status(s, gpuList.Count > 0 ? Th.Good : Th.Warn);
    }

    void DoCudaCheck()
    {
        Cursor = Cursors.WaitCursor;
        // The Fits flag of the result picks one colour, and that colour is used for both the label
        // and the log line.
        try { cudaInfo = CudaCheck.Run(tLlama.Text.Trim()); } finally { Cursor = Cursors.Default; }
        lCudaInfo.Text = cudaInfo.Text;
        lCudaInfo.ForeColor = cudaInfo.Fits ? Th.Good : Th.Bad;
        CLog(cudaInfo.Text, lCudaInfo.ForeColor);
    }

    // The newest finished build under the build folder becomes the server folder.
    void UseBuiltLlama()
    {
        // An empty buildFolder falls back to LlamaBuild.Default.
        string folder = buildFolder != string.Empty ? buildFolder : LlamaBuild.Default;
        // A build kind's output folder counts only if it holds the llama-server executable. Among
        // those, the one whose executable was written most recently wins. FirstOrDefault yields
        // null when there is none.
        string dir = LlamaBuild.Kinds.Select(k => LlamaBuild.Out(folder, k)).Where(d => File.Exists(Path.Combine(d, Os.Exe("llama-server"))))
            .OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, Os.Exe("llama-server")))).FirstOrDefault();
        if (dir == null) { CLog("No finished build in " + folder + ": build the server first.", Th.Warn); return; }
        UseRuntime(ll.S("fonZ5j8="), dir);
        CLog("The server folder is now " + dir, Th.Good);
    }

    // Runs a card job in the background, logged to the card log, then finds the cards again.
    void RunCards(string title, Action work)
    {
        // This is logged on the UI thread before the thread starts. The work then runs on a
        // background thread, and any exception is kept as a message rather than escaping the
        // thread.
        CLog(title + "…", Th.Accent); Status(title + "…", Th.Accent);
        new Thread(() =>
        {
            string err = null;
            try { work(); } catch (Exception e) { err = e.Message; }
            // BeginInvoke brings the result back to the UI thread, because the status, log and
            // grid are controls. If BeginInvoke itself throws, for instance after the form is
            // gone, the error is ignored.
            try { BeginInvoke((Action)(() => {
                if (err != null) { CLog(title + ": " + err, Th.Bad); Status(title + ": " + err, Th.Bad); } else Status(title + ": done.", Th.Good);
                // The cards are found again after every job, whether it failed or not, so the grid
                // shows the system as the job left it.
                FindCards();
            })); } catch { }
        }) { IsBackground = true }.Start();
    }

    // The display driver INF files of an unpacked driver package.
    static List<string> DisplayInfs(string folder)
    {
        // An INF counts when one of its lines, allowing leading whitespace, sets Class = Display.
        // Any IO error during the walk or a read returns an empty list, never a partial one.
        try { return Directory.GetFiles(folder, "*.inf", SearchOption.AllDirectories).Where(f => Regex.IsMatch(File.ReadAllText(f), @"^\s*Class\s*=\s*Display", RegexOptions.Multiline | RegexOptions.IgnoreCase)).ToList(); }
        catch { return new List<string>(); }
    }

    void OpenPkg()
    {
        string folder = tDrvPkg.Text.Trim();
        // A missing folder gives no INFs, which also clears the list that DoPatch uses.
        pkgInfs = Directory.Exists(folder) ? DisplayInfs(folder) : new List<string>();
        if (pkgInfs.Count == 0) { lDrvInfo.Text = "No display driver (INF) in " + folder; lDrvInfo.ForeColor = Th.Bad; return; }
        // The cards are scanned on demand so there is something to mark as listed or not listed.
        if (gpuList.Count == 0) FindCards();
        // One set holds every vendor+device ID across all the display INFs, so an ID that appears
        // in several files counts once in ids.Count.
        var ids = new HashSet<string>(pkgInfs.SelectMany(f => PciId.Matches(File.ReadAllText(f)).Cast<Match>().Select(m => (m.Groups[1].Value + m.Groups[2].Value).ToUpperInvariant())));
        var cards = gpuList.Select(g => g.Name + (ids.Contains(g.VendorId.ToString("X4") + g.DeviceId.ToString("X4")) ? " listed" : " not listed")).ToArray();
        // The package is reported as patched when any of its INFs has the .orig backup that
        // DoPatch writes.
        bool patched = pkgInfs.Any(f => File.Exists(f + ".orig"));
        lDrvInfo.Text = pkgInfs.Count + " display INF file(s), " + ids.Count + " device IDs" + (patched ? ", patched" : string.Empty) + (cards.Length > 0 ? "; " + string.Join(", ", cards) : string.Empty);
        lDrvInfo.ForeColor = Th.Muted;
        CLog(lDrvInfo.Text, Th.Muted);
    }

    // Looks for an unpacked driver package where the AMD and NVIDIA installers unpack them, and in Downloads.
    void AutoFindPkg()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roots = new[] { @"C:\AMD", @"C:\NVIDIA\DisplayDriver", Path.Combine(home, "Downloads") }.Where(Directory.Exists);
        string best = null; DateTime at = DateTime.MinValue;
        // Each direct subfolder of the roots that exist is a candidate. The newest one by write
        // time that holds a display INF wins. The time test runs first, so DisplayInfs reads only
        // folders newer than the current best.
        foreach (string r in roots)
            foreach (string d in Directory.GetDirectories(r))
                if (Directory.GetLastWriteTimeUtc(d) > at && DisplayInfs(d).Count > 0) { best = d; at = Directory.GetLastWriteTimeUtc(d); }
        if (best == null) { CLog("No unpacked driver package found in C:\\AMD, C:\\NVIDIA\\DisplayDriver or Downloads.", Th.Warn); return; }
        tDrvPkg.Text = best;
        OpenPkg();
    }

    // Adds the cards the package does not list to its display INF files (each kept as .inf.orig first).
    void DoPatch()
    {
        if (pkgInfs.Count == 0) OpenPkg();
        // The second check stops when even a fresh open finds no display INF.
        if (pkgInfs.Count == 0) return;
        int files = 0; var added = new HashSet<string>();
        foreach (string inf in pkgInfs)
        {
            Encoding enc; string text;
            // The file is read with byte-order-mark detection, and the detected encoding is kept
            // so the rewrite at the end uses the same one.
            using (var r = new StreamReader(inf, true)) { text = r.ReadToEnd(); enc = r.CurrentEncoding; }
            var listed = new HashSet<string>(PciId.Matches(text).Cast<Match>().Select(m => (m.Groups[1].Value + m.Groups[2].Value).ToUpperInvariant()));
            // Missing cards are worked out per file, so a card listed in one INF can still be
            // added to another.
            var missing = gpuList.Where(g => !listed.Contains(g.VendorId.ToString("X4") + g.DeviceId.ToString("X4"))).ToList();
            // Splitting on LF and trimming CR handles both CRLF and LF files. The output is always
            // joined with CRLF.
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            var outl = new List<string>(); string section = string.Empty; var done = new HashSet<string>();
            foreach (string l in lines)
            {
                outl.Add(l);
                // The current [section] header is remembered so that added IDs are deduplicated
                // per section.
                if (l.TrimStart().StartsWith("[")) section = l.Trim();
                Match m = PciId.Match(l);
                if (!m.Success) continue;
                // After each line that holds a PCI ID, every missing card of the same vendor gets
                // a new line. The new line copies the text before the ID and drops anything after
                // it.
                foreach (GpuEntry g in missing.Where(x => x.VendorId.ToString("X4") == m.Groups[1].Value.ToUpperInvariant()))
                {
                    // The key is the section plus the device ID, so a card is added once per
                    // section even when its vendor appears on many lines there.
                    if (!done.Add(section + g.DeviceId)) continue;
                    outl.Add(l.Substring(0, m.Index) + "PCI\\VEN_" + g.VendorId.ToString("X4") + "&DEV_" + g.DeviceId.ToString("X4"));
                    added.Add(g.Name);
                }
            }
            // Files that gain nothing are left untouched and get no backup.
            if (done.Count == 0) continue;
            // The backup is made only once, so patching again keeps the first, unpatched copy.
            // That copy is what DoUnpatch restores.
            if (!File.Exists(inf + ".orig")) File.Copy(inf, inf + ".orig");
            File.WriteAllText(inf, string.Join("\r\n", outl.ToArray()), enc);
            files++;
        }
        CLog(files == 0 ? "The package already lists every card (or none of their makers)." : "Added " + string.Join(", ", added.ToArray()) + " to " + files + " INF file(s). The package is no longer signed: Windows installs it only with driver signature enforcement off.", files == 0 ? Th.Muted : Th.Good);
        OpenPkg();
    }

    void DoUnpatch()
    {
        string folder = tDrvPkg.Text.Trim();
        if (!Directory.Exists(folder)) { CLog("Choose the driver package folder first.", Th.Warn); return; }
        int n = 0;
        // Each .inf.orig copies over its .inf (the name minus its last five characters) and is
        // then deleted. A second run therefore finds nothing and reports the package as not
        // patched.
        foreach (string o in Directory.GetFiles(folder, "*.inf.orig", SearchOption.AllDirectories))
        { File.Copy(o, o.Substring(0, o.Length - 5), true); File.Delete(o); n++; }
        CLog(n == 0 ? "The package is not patched." : n + " INF file(s) put back as they came.", n == 0 ? Th.Muted : Th.Good);
        OpenPkg();
    }

    void DoRocmCheck() { RocmFix.Check(tRkRun.Text.Trim(), tRkBuild.Text.Trim(), gpuList, CLog); }
    /// <summary>
    /// The text boxes are read here on the UI thread, before RunCards moves the work to a
    /// background thread.
    /// </summary>
    void DoRocmApply() { string run = tRkRun.Text.Trim(), build = tRkBuild.Text.Trim(); RunCards("ROCm fix", delegate { RocmFix.Apply(run, build, CLog); }); }

    void ShowEcc() { using (var w = new EccWindow(this)) w.ShowDialog(this); Calnetro.Ecc.Close(); }

    string RocmBin()
    {
        string r = tRocm == null ? string.Empty : tRocm.Text.Trim();
        // Returns null when tRocm is absent or empty, or when the subfolder under it does not
        // exist.
        if (r == string.Empty) return null;
        string b = Path.Combine(r, ll.S("cIzW"));
        return Directory.Exists(b) ? b : null;
    }
}
