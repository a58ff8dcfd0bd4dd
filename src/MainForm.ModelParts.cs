/*
 * ScanFiles rebuilds the gFiles grid for the open model. It gathers candidate files from the
 * model's folder and its direct subfolders and peeks each one once through a cache. For a split
 * model it checks every expected part name and falls back to a candidate whose split header
 * matches, recording each such pair in linkFixes. Leftover candidates get roles, and the first
 * fitting ones become visionPath and mtpPath, which with model.NextN set the kMtp and kVision
 * toggles. FixParts links each recorded file under its expected name and then reopens the model,
 * which rescans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

internal partial class MainForm : Form {

#region files

    /// <summary>
    /// All results are cleared before the null check, so with no model the grid, linkFixes and both
    /// paths end up empty.
    /// </summary>
    void ScanFiles() {
        gFiles.Rows.Clear();
        linkFixes.Clear();
        mtpPath = visionPath = string.Empty;
        var notes = new List<string>();
        if (model == null) return;
        string dir = Path.GetDirectoryName(model.Path);
        var cand = new List<string>();
        // Errors are swallowed at each level. An unreadable subfolder only loses its own files,
        // and an unreadable model folder leaves no candidates. Only one level of subfolders is
        // searched.
        try { cand.AddRange(Directory.GetFiles(dir, ll.S("OW=="))); foreach (string sub in Directory.GetDirectories(dir)) try { cand.AddRange(Directory.GetFiles(sub, ll.S("OW=="))); } catch {} } catch {}
        var looks = new Dictionary<string, Gguf.Peek>(StringComparer.OrdinalIgnoreCase);
        // Memoizes Gguf.Look by path, ignoring case. A null peek is cached too, so each file is
        // peeked at most once per scan.
        Func<string, Gguf.Peek> look = f => { Gguf.Peek pk; if (!looks.TryGetValue(f, out pk)) { pk = Gguf.Look(f); looks[f] = pk; } return pk; };
        var main = look(model.Path);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        used.Add(model.Path);
        var rx = SplitName.Match(model.Path);
        // The part count comes from the header's SplitCount when positive, else from group 3 of
        // the SplitName match parsed as an int, else 1. A header with no split data and a matching
        // name whose group 3 reads 4 gives 4 parts.
        int total = main != null && main.SplitCount > 0 ? main.SplitCount : (rx.Success ? int.Parse(rx.Groups[3].Value) : 1);
        const double gb = 1073741824.0;
        if (total > 1) {
            string baseN = rx.Success ? rx.Groups[1].Value : Path.Combine(dir, Path.GetFileNameWithoutExtension(model.Path));
            int nMiss = 0;
            for (int n = 1; n <= total; n++) {
                string want = baseN + ll.S("Pw==")+ n.ToString(ll.S("ItWIu24=")) + ll.S("P4repg==")+ total.ToString(ll.S("ItWIu24=")) + ll.S("OW==");
                if (File.Exists(want)) {
                    var lk = look(want); used.Add(want);
                    // A present file counts as good unless its header gives a different zero-based
                    // split number. For part 2 the header must say 1, or be absent or negative.
                    bool good = lk == null || lk.SplitNo < 0 || lk.SplitNo == n - 1;
                    gFiles.Rows.Add(ll.S("QoTK/34=") + n + ll.S("Moreqw==") + total, Path.GetFileName(want), (new FileInfo(want).Length / gb).ToString(ll.S("IsuI")), good ? ll.S("Xa4=") : ll.S("X7ifUQ==") + (lk.SplitNo + 1) + ll.S("Ow=="));
                    continue;
                }
                // The fallback must be unused, have the same part count and the split number n-1.
                // It must also have the main file's tensor count when the main header gives a
                // positive one.
                string found = cand.FirstOrDefault(delegate (string f) {
                    var lk = look(f);
                    return !used.Contains(f) && lk != null && lk.SplitCount == total && lk.SplitNo == n - 1
                        && (main == null || main.SplitTensors <= 0 || lk.SplitTensors == main.SplitTensors);
                });
                bool loose = false;
                // Only the last part gets a looser search, by a substring of the file name, and
                // loose marks that the match skipped the header checks.
                if (found == null && n == total) {
                    found = cand.FirstOrDefault(delegate (string f) { return !used.Contains(f) && Path.GetFileName(f).IndexOf(ll.S("LP2y9Cg="), StringComparison.OrdinalIgnoreCase) >= 0; });
                    loose = found != null;
                }
                if (found != null) {
                    used.Add(found);
                    // The pair is (file found, name wanted); FixParts makes the second point at
                    // the first.
                    linkFixes.Add(Tuple.Create(found, want));
                    gFiles.Rows.Add(ll.S("QoTK/34=") + n + ll.S("Moreqw==") + total + (Path.GetFileName(found).IndexOf(ll.S("LP2y9Cg="), StringComparison.OrdinalIgnoreCase) >= 0 ? ll.S("JZLQ7jYC") : string.Empty), Path.GetFileName(found), (new FileInfo(found).Length / gb).ToString(ll.S("IsuI")), ll.S("XZo=") + (loose ? ll.S("LJXm7DRAKZQ=") : string.Empty));
                } else {
                    nMiss++;
                    gFiles.Rows.Add(ll.S("QoTK/34=")+ n + ll.S("Moreqw==")+ total, Path.GetFileName(want), ll.S("Pw=="), ll.S("XKC3/Q9DJYR7cm3K/aDG6lnk+MvR5r8="));
                }
            }
            if (linkFixes.Count > 0) notes.Add(linkFixes.Count + ll.S("JZL+6TUQbJEvDHF33LA="));
            if (nMiss > 0) notes.Add(nMiss + ll.S("JZKI9zkRbY0gDEBb1fzmiU+R"));
        } else {
            gFiles.Rows.Add(ll.S("YY1uiY9I"), Path.GetFileName(model.Path), (new FileInfo(model.Path).Length / gb).ToString(ll.S("IsuI")), string.Empty);
        }
        // Only files not already taken as parts are classified, and files that cannot be peeked
        // are skipped.
        foreach (string f in cand.Where(delegate (string x) { return !used.Contains(x); })) {
            Gguf.Peek px = look(f); if (px == null) continue;
            string nm = Path.GetFileName(f).ToLowerInvariant();
            string role, act = string.Empty;
            // The checks run in order, so a file matching several roles takes the first. MTP needs
            // a file under a quarter of the model's size: for a 40 GB model it must be under 10
            // GB. Other single files must be under an eighth to get the first action.
            if (nm.Contains(ll.S("LJ2m9y8d")) || px.Arch == ll.S("LJ28+jkR"))        { role = ll.S("LJ2m9y8d"); if (visionPath == string.Empty) { visionPath = f; act = ll.S("X7e0XQ=="); } }
            else if (px.NextnTensors || nm.Contains(ll.S("f5HI"))) { role = ll.S("X7HoqzZUZbM="); if (mtpPath == string.Empty && px.Bytes < model.Bytes / 4) { mtpPath = f; act = ll.S("5Jbs4xGJ"); } }
            else if (px.SplitCount > 1)                               { role = ll.S("XKC3/Q9DJYR7cm3K+Ivr4xvs+sY="); act = ll.S("fIrMqytCYbM="); }
            else                                                      { role = ll.S("XZHQ7iwRabjOGDw="); act = px.Bytes < model.Bytes / 8 ? ll.S("X7e0XQ==") : ll.S("fIrMqytCYbM="); }
            gFiles.Rows.Add(role, Path.GetFileName(f), (px.Bytes / gb).ToString(ll.S("IsuI")), act);
        }
        try {
            string[] bin = Directory.GetFiles(dir, ll.S("AKPr5T4UKZXYVJn84r5Z6hfk"));
            if (bin.Length > 0) notes.Add(ll.S("YowR2do="));
        } catch {}
        if (model.NextN > 0) {
            string emb = ll.S("cJDR5yoRbbneEnBXnqy8Ai1xjdeuSQ==") + model.NextN + ll.S("Ow==");
            gFiles.Rows.Add(ll.S("ea634vI+KZTAFipFp4mCf/b12KR6kQ=="), emb, ll.S("Pw=="), string.Empty);
        }
        // Adds a note only for a known build number from 1 to 11869 and an architecture containing
        // the given substring.
        if (model.Arch.IndexOf(ll.S("doDd+y1UYbw="), StringComparison.OrdinalIgnoreCase) >= 0 && llamaBuild > 0 && llamaBuild < 11870)
            notes.Add(ll.S("GIqJiw==") + llamaBuild + ll.S("PA=="));
        foreach (DataGridViewRow r in gFiles.Rows) {
            string a = Convert.ToString(r.Cells[3].Value);
            // Each row's fourth column is coloured by its leading text.
            r.Cells[3].Style.ForeColor = a.StartsWith(ll.S("Xa4=")) || a == ll.S("XZh4") ? Th.Good : a.StartsWith(ll.S("XZp7")) || a.StartsWith(ll.S("tY6D6l9O")) ? Th.Bad : a.StartsWith(ll.S("XKD9zw0=")) ? Th.Warn : Th.Muted;
        }
        bFix.Enabled = linkFixes.Count > 0;
        // loading stays true while the toggles are set. A toggle that becomes disabled is also
        // unchecked, so it cannot stay on without a file.
        loading = true;
        kMtp.Enabled = mtpPath != string.Empty || model.NextN > 0;
        if (!kMtp.Enabled) kMtp.Checked = false;
        kMtp.Text = mtpPath != string.Empty ? ll.S("m7vm4xG1bYQabux/v6KGB0/84KRO6Z8IaA==") : model.NextN > 0 ? ll.S("+Y635zNyKY2TIIBi8/O9cBSoMNWBY5wcpgNJgQ==") : ll.S("+Y635zNyKY2TIIBi54JO");
        kVision.Text = visionPath != string.Empty ? ll.S("JY2TANJ52A==") : ll.S("XqK5zzNO8Ysic/iztsTADw177Kw1cjGg0BE=");
        kVision.Enabled = visionPath != string.Empty;
        if (!kVision.Enabled) kVision.Checked = false;
        loading = false;
        // The default note appears only when MTP is usable and nothing else was noted.
        if (kMtp.Enabled && notes.Count == 0) notes.Add(ll.S("ip258WpSXD0RyEbS3oWnQ1ai5qGsUC4s6fprFX1cm8s="));
        lFileNote.Text = string.Join(ll.S("H+8="), notes.ToArray());
        // The Bad colour is tested first, so a note matching both tests shows as Bad.
        lFileNote.ForeColor = notes.Any(delegate (string x) { return x.Contains(ll.S("XZp7")) || x.Contains(ll.S("X7ifUQ==")); }) ? Th.Bad : notes.Any(delegate (string x) { return x.Contains(ll.S("X7ifUQ==")) || x.Contains(ll.S("PJXZ6DU=")); }) ? Th.Warn : Th.Muted;
        lFileNote.Tag = ll.S("dIzA7jo=");
    }

    /// <summary>
    /// Does nothing when ScanFiles found no misnamed parts. Otherwise it asks for confirmation,
    /// showing every rename first.
    /// </summary>
    void FixParts() {
        if (linkFixes.Count == 0) return;
        string plan = ll.S("Y702trIcPJcgaKlg//nY6StwpQ==") + string.Join(ll.S("H+8="), linkFixes.Select(delegate (Tuple<string, string> x) { return Path.GetFileName(x.Item1) + ll.S("IoaY") + Path.GetFileName(x.Item2); }).ToArray());
        if (MessageBox.Show(this, plan, ll.S("XoTawztDYA=="), MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        var fail = new List<string>();
        foreach (var kv in linkFixes) {
            bool ok = false;
            // Tries a hard link at the expected name first, treating an exception as failure. Then
            // it tries a shell command for the current platform, and each attempt is judged only
            // by whether the target file now exists.
            try { ok = CreateHardLink(kv.Item2, kv.Item1, IntPtr.Zero); } catch {}
            if (!ok && Environment.OSVersion.Platform == PlatformID.Win32NT) {
                Hw.Shell(ll.S("cYjcpTtJYQ=="), ll.S("RdXld1w=") + kv.Item2 + ll.S("MMWa") + kv.Item1 + ll.S("MA=="), null, 30000);
                ok = File.Exists(kv.Item2);
            }
            if (!ok && Environment.OSVersion.Platform == PlatformID.Unix) {
                Hw.Shell(ll.S("fos="), ll.S("MA==") + kv.Item1 + ll.S("MMWa")+ kv.Item2 + ll.S("MA=="), null, 30000);
                ok = File.Exists(kv.Item2);
            }
            // A failure across different path roots gets its own message. Any other failure
            // repeats both paths in the message.
            if (!ok && Path.GetPathRoot(kv.Item1) != Path.GetPathRoot(kv.Item2))
                fail.Add(Path.GetFileName(kv.Item1) + ll.S("KMXR/35Yd/fFE3BCmKboBydnyN/8CEJi9I3NPFCc7PYGZXaOxuVEQ2X9wOIkXdz+jlU8c4uvtBdIaJPAph9Fh/LEHyp3n+o="));
            else if (!ok)
                fail.Add(Path.GetFileName(kv.Item1) + ll.S("JZLV6iwRLBNwGF9K7KXn//3H5YR2VnoFaA==") + kv.Item2 + ll.S("MMWa") + kv.Item1 + ll.S("MA=="));
        }
        if (fail.Count > 0) MessageBox.Show(this, string.Join(ll.S("H+8="), fail.ToArray()), ll.S("XoTawztDYA=="));
        else                  Status(ll.S("tY6e7DdODJ8TEDHR7w=="), Th.Good);
        // Reopening with fresh false reruns ScanFiles, so linked parts now match by name and the
        // grid, bFix and the toggles refresh.
        OpenModel(model.Path, false);
    }

#endregion

    /// <summary>
    /// Turning on selects speculation index 1 with mtpPath as the draft. Turning off resets only
    /// when index 1 is selected, so another chosen mode is kept.
    /// </summary>
    void UseMtp(bool on) {
        loading = true;
        if (on) { cSpec.SelectedIndex = 1; tDraft.Text = mtpPath; }
        else if (cSpec.SelectedIndex == 1) { cSpec.SelectedIndex = 0; tDraft.Text = string.Empty; }
        loading = false;
        RefreshAll();
    }
}
