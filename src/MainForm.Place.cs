// MainForm: opening a model, the goal, fit hints, the board and the ROCm folder (Setup and Place pages).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    // Reads the model (and its parts), shows what it is, finds its companion files, then places it.
    void OpenModel(string path, bool fresh)
    {
        ModelInfo m;
        try { m = File.Exists(path) ? Gguf.Read(path) : null; }
        catch (Exception ex) { Status(Path.GetFileName(path) + ": " + ex.Message, Th.Bad); return; }
        if (m == null) { Status((File.Exists(path) ? "Not a GGUF model: " : "No such file: ") + path, Th.Bad); return; }
        if (ramTotal <= 0) ScanHost();
        bool same = model != null && model.Path == path;
        model = m;
        loading = true;
        tModel.Text = path;
        if (fresh || (!same && !ctxSaved)) sCtx.Value = DefaultCtxIndex();
        loading = false;
        const double G = 1073741824.0;
        lModelHead.Text = Path.GetFileName(path) + "  ·  " + (m.Arch == string.Empty ? "unknown architecture" : m.Arch);
        lModelBody.Text = (m.Params / 1e9).ToString("0.0") + " B parameters · " + m.GiB.ToString("0.0") + " GB · " + m.Bpw.ToString("0.00") + " bits/weight · " + m.Layers + " layers"
            + (m.IsMoE ? " · " + m.Experts + " experts, " + m.ExpertsUsed + " per token" : string.Empty)
            + "\n" + (m.CtxTrain > 0 ? "trained context " + m.CtxTrain + " · " : string.Empty) + m.AttnKind
            + " · KV " + (m.KvTotalBytes(CtxValue, KvK, KvV) / G).ToString("0.00") + " GB at " + CtxValue;
        gParts.Rows.Clear();
        var parts = Gguf.Parts(path);
        if (!parts.Contains(path)) parts = new List<string> { path };
        foreach (string f in parts)
            gParts.Rows.Add(Path.GetFileName(f), (new FileInfo(f).Length / G).ToString("0.00"), m.Tensors.Count(t => t.File == f) + " tensors");
        if (!m.TensorsOk) gParts.Rows.Add("(parts missing)", string.Empty, "layers taken as equal");
        ScanFiles();
        CheckPageFile();
        PickLlamaFor();
        if (lanes.Count != Used().Count + 2) RebuildLanes();
        customOrder = false;
        AutoPlace();
        Status(Path.GetFileName(path) + ": " + m.Layers + " layers placed" + (lastTps > 0 ? ", about " + lastTps.ToString(lastTps >= 10 ? "0" : "0.0") + " tokens/s" : string.Empty), m.TensorsOk ? Th.Good : Th.Warn);
    }

    // Goal fast / save GPU memory changed: re-plan.
    void GoalChanged() { customOrder = false; AutoPlace(); }

    // How a model of this size fits this computer, with the colour to show it in (levels: FitLevel).
    internal string FitHint(long bytes, out Color c)
    {
        c = Th.Muted;
        if (bytes <= 0) return string.Empty;
        double vram, ram; FitCaps(out vram, out ram);
        double need = bytes / 1073741824.0 * 1.1 + 1;   // the weights, the KV cache and the buffers
        if (vram > 0 && need <= vram) { c = Th.Good; return ll.S("gqjY5A==") + " - all in GPU memory"; }
        if (need <= vram + ram) { c = Th.Warn; return ll.S("dIzM+H5YavftLQVQ1uK8PQNY") + (vram > 0 ? " - GPU and RAM" : " - in RAM"); }
        if (need <= (vram + ram) * 2) { c = Th.Bad; return ll.S("dIzM+H5earvT") + " - part read from the drive"; }
        c = Th.Bad; return "Too big - mostly read from the drive";
    }

    // Times a read of part of the model file to set the drive speed.
    void MeasureDisk()
    {
        string f = model == null ? null : Gguf.Parts(model.Path).DefaultIfEmpty(model.Path).OrderByDescending(x => new FileInfo(x).Length).First();
        if (f == null || !File.Exists(f)) { Status("Open a model first: the drive is timed by reading it.", Th.Warn); return; }
        var buf = new byte[4 << 20]; long read = 0; var sw = Stopwatch.StartNew();
        Cursor = Cursors.WaitCursor;
        try
        {
            using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.SequentialScan))
            {
                fs.Position = fs.Length > (2L << 30) ? fs.Length / 2 : 0;   // away from the header the open just read
                int n;
                while (read < (1L << 30) && sw.ElapsedMilliseconds < 3000 && (n = fs.Read(buf, 0, buf.Length)) > 0) read += n;
            }
        }
        catch (Exception ex) { Cursor = Cursors.Default; Status("Drive test failed: " + ex.Message, Th.Bad); return; }
        Cursor = Cursors.Default;
        double gbs = read / 1073741824.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds);
        nDiskBw.Value = Math.Max(nDiskBw.Minimum, Math.Min(nDiskBw.Maximum, (decimal)Math.Round(gbs, 2)));
        lDrive.Text = "Drive: " + gbs.ToString("0.00") + " GB/s read (" + Path.GetFileName(f) + ")";
        Status("Read " + (read >> 20) + " MB in " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s: " + gbs.ToString("0.00") + " GB/s" + (gbs > 20 ? " (from the file cache, not the drive)" : string.Empty), Th.Good);
        RebuildLanes();
        RefreshAll();
    }

    // Notes a page file too small for a model that spills out of RAM (pageFileNote).
    void CheckPageFile()
    {
        double pf = Hw.PageFile();
        pageFileNote = model != null && Os.Win && model.GiB > ramTotal + pf
            ? "The page file (" + pf.ToString("0") + " GB) and RAM together are smaller than the model; let Windows grow the page file." : string.Empty;
        if (pageFileNote != string.Empty) Status(pageFileNote, Th.Warn);
    }

    // Fills the board view from the plan: this computer's devices, RAM and drive, then each helper's devices.
    void BuildBoard(RigBoard b)
    {
        if (b == null) return;
        b.Stops.Clear(); b.Locs.Clear();
        var us = Used(); var ts = Tiers(); int n = us.Count;
        Func<int, MapDev> dev = loc => {
            Tier t = loc >= 0 ? ts[loc] : ts[loc == -1 ? n : n + 1];
            var core = Plan.Where(r => r.CoreAt == loc).Select(r => r.Layer);
            var e = Plan.Where(r => r.Experts > 0 && r.ExpAt == loc).Select(r => r.Layer);
            return new MapDev { Name = loc >= 0 ? us[loc].Id + " " + ShortGpu(us[loc].Name) : loc == -1 ? "RAM" : "Drive",
                Layers = ((core.Any() ? "layers " + Ranges(core) : string.Empty) + (e.Any() ? "  experts " + Ranges(e) : string.Empty)).Trim(),
                Detail = t.UsedGB.ToString("0.0") + (loc == -2 ? " GB" : " / " + t.CapGB.ToString("0.0") + " GB"),
                Used = t.UsedGB, Cap = loc == -2 ? 0 : t.CapGB, Col = LocColor(loc), Bad = loc != -2 && t.UsedGB > t.CapGB + 0.05 };
        };
        var here = new MapStop { Rig = tRigName != null && tRigName.Text.Trim() != string.Empty ? tRigName.Text.Trim() : Environment.MachineName, Sub = "this computer" };
        foreach (int loc in Enumerable.Range(0, n).Where(i => !us[i].Remote).Concat(new[] { -1, -2 })) { here.Devs.Add(dev(loc)); b.Locs.Add(loc); }
        b.Stops.Add(here);
        foreach (var h in Enumerable.Range(0, n).Where(i => us[i].Remote).GroupBy(i => us[i].Host))
        {
            var st = new MapStop { Rig = us[h.First()].Rig, Sub = h.Key, Helper = true };
            foreach (int i in h) { st.Devs.Add(dev(i)); b.Locs.Add(i); }
            b.Stops.Add(st);
        }
        b.Invalidate();
    }

    // A device clicked on the board: bring its lane into view.
    void BoardJump(int loc)
    {
        int i = Loc(loc, Used().Count);
        if (i < lanes.Count) { board.ScrollControlIntoView(lanes[i]); LayoutLanes(); }
    }

    // The machines a token visits in order (by host, with the layer parts done there), for the network cost.
    List<KeyValuePair<string, int>> WordVisits(List<Gpu> used, int outAt)
    {
        var v = new List<KeyValuePair<string, int>>();
        string cur = string.Empty;   // this computer
        Action<int> go = at => {
            string h = at >= 0 && at < used.Count && used[at].Remote ? used[at].Host : string.Empty;
            if (h != cur) { if (h != string.Empty) v.Add(new KeyValuePair<string, int>(h, 0)); cur = h; }
            if (h != string.Empty) v[v.Count - 1] = new KeyValuePair<string, int>(h, v[v.Count - 1].Value + 1);
        };
        foreach (var r in Plan) { go(r.CoreAt); if (r.Experts > 0) go(r.ExpAt); }
        go(outAt);
        return v;
    }

    // Vocabulary size, for the logits sent back over the network.
    int Vocab() { return model == null ? 0 : model.Vocab; }

    // Marks the devices the server listed through --rpc as remote, with their helper's name and address.
    void MapRemote()
    {
        var sub = new int[rpcEndpoints.Count];
        foreach (Gpu g in gpus)
        {
            int e = rpcEndpoints.FindIndex(x => g.Id.Contains(x) || g.Name.Contains(x));
            if (e < 0) continue;
            PoolRig rig; LentDev l = LentFor(rpcEndpoints[e], sub[e], out rig);
            g.Remote = true; g.Host = rpcEndpoints[e]; g.Sub = sub[e]++;
            g.Rig = rig != null ? rig.Name : g.Host;
            if (l != null) { g.Kind = l.Kind; if (l.BwGBs > 0) g.BwGBs = l.BwGBs; }
        }
    }

    // Marks remote devices behind a slow link (Wi-Fi, or a link under 1 Gbit/s).
    void MarkLinks()
    {
        foreach (Gpu g in gpus.Where(x => x.Remote))
        {
            PoolRig r = rigs.FirstOrDefault(x => x.Rpc == g.Host);
            g.SlowLink = r != null && (r.Wifi || (r.LinkBps > 0 && r.LinkBps < 1000000000L));
        }
    }

    // What to check when the helpers' rpc devices did not answer.
    string RpcAdvice()
    {
        return "Check on each helper (" + string.Join(", ", rpcEndpoints.ToArray()) + ") that its rpc server runs, that its firewall lets this computer in on that port, and that both use the same server build.";
    }

    // Checks the ROCm folder against the server build; loud says so in the status line.
    void RocmCheck(bool loud)
    {
        if (!loud) return;
        if (!Rocm.Needed(tLlama.Text)) Status("The server in this folder is not an AMD (ROCm) build; it needs no ROCm folder.", Th.Muted);
        else if (RocmBin() == null) Status("The server is an AMD build: set the ROCm folder (the one holding bin and lib).", Th.Warn);
        else Status("ROCm: " + RocmBin(), Th.Good);
    }
}
