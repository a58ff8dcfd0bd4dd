// The Run page's own members: the server's command line, the load readout's sampling, the network x-ray,
// the quality check and the checks made before a start.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal partial class MainForm : Form {
    // The server program in the chosen folder.
    string Server { get { return Path.Combine(tLlama.Text, Os.Exe("llama-server")); } }
    // Running with a command line other than the one the controls give now.
    bool PlanDirty { get { return runCmd != null && runCmd != CommandLine(false) + ll.S("bg==") + Server; } }

    // The server's arguments from the plan and the controls; show masks the API key.
    // Flags the server's --help does not list are left out and named in droppedFlags.
    List<string> Args(bool show) {
        // The flag set is refreshed first, so filtering follows the current server file.
        // droppedFlags is cleared so it lists only this build's drops.
        ReadLlamaFlags();
        droppedFlags.Clear();
        var a = new List<string>();
        Action<string, string> add = (f, v) => {
            // With no known flag set (null), every flag passes. A dropped flag's value is dropped
            // with it.
            if (llamaFlags != null && !llamaFlags.Contains(f)) { if (!droppedFlags.Contains(f)) droppedFlags.Add(f); return; }
            a.Add(f); if (v != null) a.Add(v);
        };
        var us = Used();
        add("-m", tModel.Text);
        add("-c", CtxValue.ToString());
        add("-ctk", KvK); add("-ctv", KvV);
        if (KvInRam) add("--no-kv-offload", null);
        // FaMode 1 means on and 2 or more means off when the server takes a value. A server that
        // takes no value gets bare -fa for on and nothing for off.
        if (FaMode > 0) { if (llamaFaValues) add("-fa", FaMode == 1 ? "on" : "off"); else if (FaMode == 1) add("-fa", null); }
        if (model != null && Plan.Count > 0) {
            // The distinct, valid device indexes that hold any core layer or any experts, in
            // ascending order.
            var locs = Plan.Select(r => r.CoreAt).Concat(Plan.Where(r => r.Experts > 0).Select(r => r.ExpAt))
                .Where(i => i >= 0 && i < us.Count).Distinct().OrderBy(i => i).ToList();
            // No usable device means every layer stays on the CPU.
            if (locs.Count == 0) add("-ngl", "0");
            else {
                add("-dev", string.Join(",", locs.Select(i => us[i].Id).ToArray()));
                add("-ngl", "999");
                // Tensor split weights are each device's count of core layers. For example, 20
                // core layers on device 0, 12 on device 2 and experts only on device 3 give "-ts
                // 20,12,0".
                if (locs.Count > 1) add("-ts", string.Join(",", locs.Select(i => Plan.Count(r => r.CoreAt == i).ToString()).ToArray()));
                if (rSplitRow != null && rSplitRow.Checked) add("-sm", "row");
            }
            // Names the buffer type for -ot: the device's Buft when set, else its Id. An index out
            // of range, such as -1, means CPU.
            Func<int, string> buft = i => i >= 0 && i < us.Count ? (us[i].Buft != string.Empty ? us[i].Buft : us[i].Id) : "CPU";
            // Experts placed away from their core are grouped by device and split, giving one
            // override each. For example, layers 3 and 5 on buft X give "blk\.(3|5)\.<pattern>=X".
            foreach (var g in Plan.Where(r => r.Experts > 0 && r.ExpAt != r.CoreAt).GroupBy(r => new { r.ExpAt, S = EffSplit(r) }))
                add("-ot", @"blk\.(" + string.Join("|", g.Select(r => r.Layer.ToString()).ToArray()) + @")\." + ExpPattern(g.Key.S) + "=" + buft(g.Key.ExpAt));
            // When core layers sit on more than one location, each location's layers are pinned by
            // a whole-block override.
            if (Plan.Select(r => r.CoreAt).Distinct().Count() > 1)
                foreach (var g in Plan.GroupBy(r => r.CoreAt))
                    add("-ot", @"blk\.(" + string.Join("|", g.Select(r => r.Layer.ToString()).ToArray()) + @")\.=" + buft(g.Key));
            // Lowers the active expert count through a metadata override only when fewer than all
            // are chosen.
            if (model.IsMoE && ExpertsEff < ExpertsFull) add("--override-kv", model.Arch + ".expert_used_count=int:" + ExpertsEff);
        }
        // --rpc is passed only if endpoints exist and at least one remote device is actually used.
        if (rpcEndpoints.Count > 0 && us.Any(g => g.Remote)) add("--rpc", string.Join(",", rpcEndpoints.ToArray()));
        add("-b", nBatch.Value.ToString()); add("-ub", nUbatch.Value.ToString());
        if (nPar.Value > 1) add("-np", nPar.Value.ToString());
        if (nThreads.Value > 0) add("-t", nThreads.Value.ToString());
        if (nThreadsB.Value > 0) add("-tb", nThreadsB.Value.ToString());
        if (cPrio.SelectedIndex > 0) add("--prio", cPrio.SelectedIndex.ToString());
        // Index 2 gives distribute and 3 or more gives isolate. Indexes 0 and 1 add nothing.
        if (cNuma.SelectedIndex >= 2) add("--numa", cNuma.SelectedIndex == 2 ? "distribute" : "isolate");
        // Load index 1 disables mmap, 2 locks memory, and 3 does both.
        if (cLoad.SelectedIndex == 1 || cLoad.SelectedIndex == 3) add("--no-mmap", null);
        if (cLoad.SelectedIndex >= 2) add("--mlock", null);
        // Speculative decoding is added only if the draft file exists, and its device only if
        // DraftLoc is in range.
        if (cSpec.SelectedIndex > 0 && File.Exists(tDraft.Text)) {
            add("-md", tDraft.Text);
            if (nDraftNgl.Value >= 0) add("-ngld", nDraftNgl.Value.ToString());
            if (nDraftMax.Value > 0) add("--draft-max", nDraftMax.Value.ToString());
            int d = DraftLoc(); if (d >= 0 && d < us.Count) add("-devd", us[d].Id);
        }
        if (kVision.Checked && File.Exists(visionPath)) {
            add("--mmproj", visionPath);
            if (cMmprojDev.SelectedIndex == 1) add("--no-mmproj-offload", null);
        }
        // Host and API key are passed only at tier 1 or above. `show` masks the key for display.
        if (tier >= 1 && tHost.Text.Trim() != string.Empty) add("--host", tHost.Text.Trim());
        add("--port", nPort.Value.ToString());
        if (tier >= 1 && tApiKey.Text != string.Empty) add("--api-key", show ? "****" : tApiKey.Text);
        if (tAlias.Text.Trim() != string.Empty) add("-a", tAlias.Text.Trim());
        if (kJinja.Checked) add("--jinja", null);
        if (kMetrics.Checked) add("--metrics", null);
        if (kNoWebui.Checked) add("--no-webui", null);
        if (kSampling.Checked) {
            // The invariant culture keeps a dot as the decimal separator whatever the system
            // locale.
            Func<NumericUpDown, string> v = n => n.Value.ToString(CultureInfo.InvariantCulture);
            add("--temp", v(nTemp)); add("--top-p", v(nTopP)); add("--top-k", v(nTopK)); add("--min-p", v(nMinP));
            add("--repeat-penalty", v(nRepeat)); add("--presence-penalty", v(nPresence)); add("-n", v(nMaxTok)); add("--seed", v(nSeed));
        }
        // Extra text is split into double-quoted, single-quoted or bare tokens, with the quotes
        // removed: `--x "a b"` gives "--x" and "a b". The tokens go straight into the list,
        // bypassing the flag filter.
        foreach (Match m in Regex.Matches(tExtra.Text, "\"([^\"]*)\"|'([^']*)'|(\\S+)"))
            a.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        return a;
    }

    /// <summary>
    /// Each token passes through Q, so spaces and special characters survive in the joined line.
    /// </summary>
    string CommandLine(bool show) { return string.Join(" ", Args(show).Select(Q).ToArray()); }

    void UpdateCommand() {
        if (tCmd == null || tLlama == null) return;
        // The shown command masks the key, and any dropped flags follow on their own line.
        string c = Q(Server) + " " + CommandLine(true);
        if (droppedFlags.Count > 0) c += Environment.NewLine + "# left out, this server does not know them: " + string.Join(" ", droppedFlags.ToArray());
        tCmd.Text = c;
    }

    // The command as a script: a .bat on Windows, else a .sh with LF endings and the run bit.
    void WriteBat(string path) {
        // The script gets the real key (show false).
        string cmd = Q(Server) + " " + CommandLine(false);
        // On Windows, `cd /d` also changes the drive, and `pause` keeps the window open after the
        // server exits.
        if (Os.Win) { File.WriteAllText(path, "@echo off\r\ncd /d " + Q(tLlama.Text) + "\r\n" + cmd + "\r\npause\r\n"); return; }
        // Elsewhere the server folder goes first in LD_LIBRARY_PATH. The old value is appended
        // only if set, and exec replaces the shell with the server.
        File.WriteAllText(path, "#!/bin/sh\ncd " + Q(tLlama.Text) + " || exit 1\nLD_LIBRARY_PATH=" + Q(tLlama.Text) + "${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH} exec " + cmd + "\n");
        // Waits up to 5 seconds for chmod to mark the script executable.
        using (var p = Process.Start(new ProcessStartInfo("chmod", "+x " + Os.Q(path)) { UseShellExecute = false })) p.WaitForExit(5000);
    }

    // The flags this server's --help lists (read again when the program file changes).
    void ReadLlamaFlags() {
        // Without a server file the set is null, which lets Args keep every flag.
        if (tLlama == null || !File.Exists(Server)) { llamaFlags = null; llamaFlagsFor = string.Empty; return; }
        string key = Server + "|" + File.GetLastWriteTimeUtc(Server).Ticks;
        // The same path and write time mean the help text is unchanged, so --help is not run
        // again.
        if (key == llamaFlagsFor) return;
        llamaFlagsFor = key;
        string help = Hw.Shell(Server, "--help", tLlama.Text, 30000, RocmBin());
        // Collects tokens of one or two dashes and a letter, at line start or after whitespace or
        // a comma, so "-c, --ctx-size N" gives -c and --ctx-size.
        var set = new HashSet<string>(Regex.Matches(help, @"(?<=^|[\s,])(--?[a-zA-Z][\w-]*)", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value));
        // Fewer than 10 flags counts as unreadable help text and gives null, so Args drops nothing
        // on a bad parse.
        llamaFlags = set.Count >= 10 ? set : null;
        // Value form is assumed when unknown. Otherwise the help must show "--flash-attn on|off",
        // optionally bracketed.
        llamaFaValues = llamaFlags == null || Regex.IsMatch(help, @"--flash-attn \[?on\|off");
    }

    // Quoting: plain tokens stay bare; on Windows double quotes (backslashes doubled only before a quote),
    // elsewhere single quotes, which Mono's argument splitting, like a shell's, keeps backslashes inside.
    static string Q(string token) {
        // Tokens made only of the listed characters stay bare. An empty token is quoted so it
        // still counts as an argument.
        return token != string.Empty && Regex.IsMatch(token, @"^[A-Za-z0-9_./:=,+@%-]+$") ? token : Os.Q(token);
    }

    // The load readout starts: counters back to zero, the size and time to expect.
    void ModelLoadStart() {
        modelLoading = true;
        loadStart = lastNews = diskLastT = netLastT = DateTime.Now;
        loadDots = 0; loadPhase = ll.S(""); lastLoadPct = 0;
        actual.Clear(); offloaded = string.Empty;
        // -1 marks the network counters as not yet sampled, which ModelLoadTick checks.
        diskReadLoad = diskRate = 0; netSentLoad = 0; netRate = 0; netBase = netLast = -1;
        rxBase.Clear(); rxLast.Clear(); rxLastT.Clear(); rxGB.Clear(); rxRate.Clear();
        // At least 0.1 GiB, or 1 when no model is open.
        estLoadGB = model == null ? 1 : Math.Max(0.1, model.GiB);
        // Expected seconds are size over drive bandwidth, at least 10. For example, 40 GiB at 2
        // GB/s gives 20 seconds, and 5 GiB gives 10, not 2.5.
        estLoadSec = Math.Max(10, estLoadGB / Math.Max(0.05, (double)nDiskBw.Value));
        // Creating the Windows counter is tried only once, even if it failed. It is bound to the
        // process name of the current run.
        if (Os.Win && !diskTried) {
            diskTried = true;
            try { diskCtr = new PerformanceCounter("Process", "IO Read Bytes/sec", proc.ProcessName, true); } catch { diskCtr = null; }
        }
        runBar.Visible = true;
        ShowModelLoad();
    }

    // The model-load part of the one-second tick: bytes read from the drive, bytes sent to helpers.
    void ModelLoadTick() {
        DateTime now = DateTime.Now;
        // The 0.05-second floor keeps a near-zero interval from inflating the rate.
        double dt = Math.Max(0.05, (now - diskLastT).TotalSeconds);
        try {
            if (proc != null && !proc.HasExited) {
                if (!Os.Win) {
                    long rb = 0;
                    // On Linux the larger of rchar and read_bytes in /proc/<pid>/io is taken as
                    // the total read.
                    foreach (string l in File.ReadAllLines("/proc/" + proc.Id + "/io")) {
                        Match m = Regex.Match(l, @"^(rchar|read_bytes):\s*(\d+)");
                        if (m.Success) rb = Math.Max(rb, long.Parse(m.Groups[2].Value));
                    }
                    // The rate is the growth since the last tick and never negative.
                    diskRate = Math.Max(0, rb - diskReadLoad) / dt;
                    diskReadLoad = rb;
                } else if (diskCtr != null) { diskRate = diskCtr.NextValue(); diskReadLoad += diskRate * dt; }
                // Reading faster than 5e6 bytes per second counts as visible progress.
                if (diskRate > 5e6) lastNews = now;
            }
        } catch { }
        diskLastT = now;
        if (rpcEndpoints.Count > 0) {
            try {
                PoolNet.Nic nk = Nic(cNicXfer); long rx, tx;
                if (nk != null && PoolNet.NicBytes(nk.Ip, out rx, out tx)) {
                    // The first sample sets the base. A rate is computed only from the second
                    // sample on.
                    if (netBase < 0) netBase = tx;
                    if (netLast >= 0) netRate = Math.Max(0, tx - netLast) / Math.Max(0.05, (now - netLastT).TotalSeconds);
                    netLast = tx; netLastT = now; netSentLoad = tx - netBase;
                }
            } catch { }
            // Helpers are polled at most every 3 seconds and never while a poll is running.
            if (!helperPollBusy && (now - helperPollAt).TotalSeconds >= 3) PollHelpers();
        }
        ShowModelLoad();
    }

    // The network x-ray: while helpers are in the plan, the transfer NIC's bytes each second and the prompt timings.
    void XrayStart() {
        // An earlier timer is disposed so a restart does not leave two timers sampling.
        if (xrTimer != null) { xrTimer.Dispose(); xrTimer = null; }
        if (rpcEndpoints.Count == 0 || !Used().Any(g => g.Remote)) return;
        PoolNet.Nic nk = Nic(cNicXfer);
        if (nk == null) return;
        xrIp = nk.Ip; xrPromptMs = 0; xrPromptTok = 0;
        lock (xrLock) xrSamples.Clear();
        // Samples right away, then every 1000 ms on a pool thread. The list is guarded by xrLock
        // because XrayStop reads it from another thread.
        xrTimer = new System.Threading.Timer(_ => {
            long rx, tx;
            try { if (PoolNet.NicBytes(xrIp, out rx, out tx)) lock (xrLock) xrSamples.Add(new KeyValuePair<long, long>(DateTime.Now.Ticks, rx + tx)); } catch { }
        }, null, 0, 1000);
    }

    void XrayLine(string s) {
        // Each matching server log line adds its prompt time and tokens to the totals.
        Match m = Regex.Match(s, @"prompt eval time =\s*([\d.]+) ms /\s*(\d+) tokens");
        if (!m.Success) return;
        xrPromptMs += double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        xrPromptTok += int.Parse(m.Groups[2].Value);
    }

    void XrayStop() {
        if (xrTimer == null) return;
        xrTimer.Dispose(); xrTimer = null;
        List<KeyValuePair<long, long>> s; lock (xrLock) s = xrSamples.ToList();
        if (s.Count < 2) return;
        // Ticks count 100 ns, so dividing by 1e7 gives seconds. The peak is the largest rate
        // between consecutive samples, with each interval at least 0.1 seconds.
        double sec = (s.Last().Key - s[0].Key) / 1e7, peak = 0;
        for (int i = 1; i < s.Count; i++) peak = Math.Max(peak, (s[i].Value - s[i - 1].Value) / Math.Max(0.1, (s[i].Key - s[i - 1].Key) / 1e7));
        // The average is total bytes over the span, so 3e9 bytes in 60 seconds gives 5e7 per
        // second. Prompt speed is tokens * 1000 / ms, so 2048 tokens in 4000 ms gives 512.
        xrayText = "Network x-ray: " + Rate((s.Last().Value - s[0].Value) / Math.Max(0.1, sec)) + " average, " + Rate(peak) + " peak over " + Dur(sec)
            + (xrPromptTok > 0 && xrPromptMs > 0 ? ", prompt " + (xrPromptTok * 1000 / xrPromptMs).ToString("0.0") + " tokens/s" : "");
    }

    // The perplexity tool on QualityText with all experts, then with the chosen number; the verdict goes to UpdateMoeInfo.
    // Pressed again while it runs, it stops.
    void QualityTest() {
        // A second press sets qualityStop and kills the running tool. The worker thread sees the
        // flag and skips the second run.
        if (qualityProc != null) { qualityStop = true; try { qualityProc.Kill(); } catch { } return; }
        if (model == null || !model.IsMoE) return;
        string tool = Path.Combine(tLlama.Text, Os.Exe("llama-perplexity"));
        if (!File.Exists(tool)) { lQuality.Text = "The server folder has no llama-perplexity."; Status(lQuality.Text, Th.Bad); return; }
        string textPath = Path.Combine(CfgDir, "quality.txt");
        // The sample text is rewritten on every check, so the tool always reads the current
        // QualityText.
        File.WriteAllText(textPath, QualityText);
        int full = ExpertsFull, eff = ExpertsEff;
        string key = QualityKey(), bText = bQuality.Text, dir = tLlama.Text, rb = RocmBin();
        // Context and batch of 128 keep each run short.
        string args = "-m " + Q(model.Path) + " -f " + Q(textPath) + " -c 128 -b 128";
        // The two runs differ only in the overridden expert count.
        Func<int, string> kv = n => args + " --override-kv " + Q(model.Arch + ".expert_used_count=int:" + n);
        qualityStop = false; bQuality.Text = "Stop"; bQuality.Enabled = true;
        lQuality.Text = "Checking quality with all " + full + " experts…"; lQuality.ForeColor = Th.Muted;
        new Thread(() => {
            // The second run is skipped if the first failed or was stopped, which leaves pe as
            // NaN.
            double pf = Ppl(tool, kv(full), dir, rb), pe = double.NaN;
            if (!qualityStop && !double.IsNaN(pf)) {
                BeginInvoke((Action)(() => lQuality.Text = "Checking quality with " + eff + " experts…"));
                pe = Ppl(tool, kv(eff), dir, rb);
            }
            BeginInvoke((Action)(() => {
                qualityProc = null; bQuality.Text = bText;
                if (qualityStop) { lQuality.Text = "Quality check stopped."; lQuality.ForeColor = Th.Muted; UpdateMoeInfo(); return; }
                if (double.IsNaN(pf) || double.IsNaN(pe)) { lQuality.Text = "The quality check failed: llama-perplexity gave no estimate."; lQuality.ForeColor = Th.Bad; return; }
                // Relative change in percent. For example, 6.00 with all experts and 6.30 with
                // fewer gives +5.0 %, which falls in "some loss" (2 to 6).
                double d = (pe / pf - 1) * 100;
                // Stored under QualityKey, so UpdateMoeInfo can show it for the same setting
                // later.
                qualityDone[key] = "Perplexity " + pf.ToString("0.00") + " with all " + full + " experts, " + pe.ToString("0.00") + " with " + eff
                    + " (" + d.ToString("+0.0;-0.0") + " %): " + (d < 2 ? "no real loss" : d < 6 ? "some loss" : "clear loss");
                UpdateMoeInfo();
            }));
        }) { IsBackground = true }.Start();
    }

    // One perplexity run; its final estimate, or NaN.
    double Ppl(string tool, string args, string dir, string rocmBin) {
        var psi = new ProcessStartInfo(tool, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        // ROCm settings are applied only when a ROCm folder was given.
        Os.Libs(psi, dir); if (rocmBin != null) Rocm.Apply(psi, rocmBin);
        var sb = new StringBuilder();
        try {
            using (var p = new Process { StartInfo = psi }) {
                // Both streams feed one buffer under a lock, because their handlers run on
                // separate threads.
                DataReceivedEventHandler h = (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.OutputDataReceived += h; p.ErrorDataReceived += h;
                p.Start(); qualityProc = p;
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                p.WaitForExit(); p.WaitForExit();
            }
        } catch { return double.NaN; }
        // Takes the first "Final estimate" line. Without one, the result is NaN.
        Match m; lock (sb) m = Regex.Match(sb.ToString(), @"Final estimate: PPL = ([\d.]+)");
        return m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : double.NaN;
    }

    // What the status and the log say when the server ended on a GPU error.
    string GpuFatalText() {
        var loc = gpus.Where(g => !g.Remote).ToList();
        // gpuErrDev counts only local GPUs, and an index out of range falls back to a generic
        // name.
        string dev = gpuErrDev >= 0 && gpuErrDev < loc.Count ? loc[gpuErrDev].Id + " (" + ShortGpu(loc[gpuErrDev].Name) + ")" : "a GPU";
        return "The server stopped on a GPU error (" + gpuFatal + ") on " + dev + ": move layers off it or lower the context, then start again.";
    }

    // What may make this run unstable; the user confirms before the start.
    List<string> StabilityIssues() {
        var l = new List<string>();
        if (model == null || Plan.Count == 0) return l;
        var us = Used(); var ts = Tiers();
        // Tiers may have one more entry than Used, the last being RAM. A tier with CapGB 0 is
        // skipped, and more than 0.05 GB over counts, so 24.1 of 24.0 is reported and 24.04 is
        // not.
        for (int i = 0; i < ts.Count && i < us.Count + 1; i++)
            if (ts[i].CapGB > 0 && ts[i].UsedGB > ts[i].CapGB + 0.05)
                l.Add((i < us.Count ? us[i].Id : "RAM") + " is planned over its room (" + ts[i].UsedGB.ToString("0.0") + " of " + ts[i].CapGB.ToString("0.0") + " GB)");
        if (CtxStretched) l.Add("the context (" + CtxValue + ") is longer than the model was trained for (" + model.CtxTrain + ")");
        return l;
    }

    // True when there is no CUDA build or no NVIDIA card, or they fit; else asks once per server folder.
    bool CudaPreflightOk() {
        cudaInfo = CudaCheck.Run(tLlama.Text);
        // Asks only when a CUDA build, an NVIDIA card and a misfit are all present. cudaWarned
        // makes later starts from the same folder pass without asking.
        if (!cudaInfo.CudaBuild || !cudaInfo.Nvidia || cudaInfo.Fits || cudaWarned == tLlama.Text) return true;
        cudaWarned = tLlama.Text;
        return MessageBox.Show(this, cudaInfo.Text + " Start anyway?", "Start", MessageBoxButtons.OKCancel) == DialogResult.OK;
    }

    // Each helper's share of the plan, for the rigs table.
    void UpdateGains() {
        var us = Used();
        foreach (PoolRig r in rigs) {
            // A rig with no Rpc endpoint matches no device and gets an empty Gain.
            var mine = Enumerable.Range(0, us.Count).Where(i => us[i].Remote && r.Rpc != string.Empty && us[i].Host == r.Rpc).ToList();
            // Counts plan entries with the core or the experts on the rig, so "+n layers" is shown
            // per rig.
            int n = Plan.Count(p => mine.Contains(p.CoreAt) || (p.Experts > 0 && mine.Contains(p.ExpAt)));
            r.Gain = n > 0 ? "+" + n + " layers" : string.Empty;
        }
    }

    // Notes on the helpers' links when the plan uses them.
    void NetOptimize() {
        netNotes.Clear();
        if (kNetOpt == null || !kNetOpt.Checked) return;
        // Slow-link hosts holding at least one core layer, each named once.
        foreach (string h in Used().Where(g => g.Remote && g.SlowLink && Plan.Any(r => r.CoreAt >= 0 && Used()[r.CoreAt] == g)).Select(g => g.Host).Distinct())
            netNotes.Add("the link to " + h + " is slow: fewer layers there load and answer faster");
    }


    // A smaller copy of the open model, made by llama-quantize from the server folder; its output shows as it comes.
    static readonly string[] QuantTypes = { "Q8_0", "Q6_K", "Q5_K_M", "Q4_K_M", "Q3_K_M", "Q2_K" };
    void ShowQuantize() {
        // Quantizing works from the open model's path, so a model must be open.
        if (model == null) { Status("Open a model first: quantizing makes a copy of the open model.", Th.Warn); return; }
        string src = model.Path;
        var f = new Form { Text = "Quantize " + Path.GetFileName(src), ClientSize = new System.Drawing.Size(720, 420), StartPosition = FormStartPosition.CenterParent,
            BackColor = Th.Bg, ForeColor = Th.Text, Font = new System.Drawing.Font(ll.S("QYDf5DsRUZ4="), 9.5f), ShowIcon = false };
        var type = new ComboBox { Left = 12, Top = 14, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
        var dst = new TextBox { Left = 132, Top = 14, Width = 456, BackColor = Th.Input, ForeColor = Th.Text };
        var go = new Button { Text = "Quantize", Left = 598, Top = 12, Width = 110, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Th.Accent, ForeColor = System.Drawing.Color.White };
        var log = new TextBox { Left = 12, Top = 52, Width = 696, Height = 326, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, BackColor = Th.Card, ForeColor = Th.Text };
        var res = new Label { Left = 12, Top = 388, Width = 696, Height = 24, UseMnemonic = false, AutoEllipsis = true };
        // Marshals to the dialog's thread. Errors are ignored, for example when the dialog is
        // already closed.
        Action<Action> later = a => { try { f.BeginInvoke(a); } catch { } };
        type.Items.AddRange(QuantTypes);
        type.SelectedIndexChanged += (s, e) => {   // beside the model, its quant tag replaced by the chosen one, or the tag added
            string q = (string)type.SelectedItem, n = Path.GetFileNameWithoutExtension(src), tag = Quants.Of(n);
            // The tag is found case-insensitively. When Quants.Of finds none, at stays -1 and the
            // type is appended.
            int at = tag == string.Empty ? -1 : n.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
            // For example, "m-Q8_0" with Q4_K_M gives "m-Q4_K_M.gguf", and "m" gives
            // "m-Q4_K_M.gguf" beside the source.
            dst.Text = Path.Combine(Path.GetDirectoryName(src), (at < 0 ? n + "-" + q : n.Substring(0, at) + q + n.Substring(at + tag.Length)) + ".gguf");
        };
        go.Click += (s, e) => {
            string dir = tLlama.Text, tool = Path.Combine(dir, Os.Exe("llama-quantize"));
            if (!File.Exists(tool)) { res.Text = "The server folder has no " + Os.Exe("llama-quantize") + "."; res.ForeColor = Th.Bad; return; }
            string o = dst.Text;
            // The tool gets the source, the output and the type, in that order.
            var psi = new ProcessStartInfo(tool, Q(src) + " " + Q(o) + " " + type.SelectedItem) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
            Os.Libs(psi, dir);
            var p = new Process { StartInfo = psi };
            // Both output streams append to the log on the dialog's thread as lines arrive.
            DataReceivedEventHandler h = (x, a) => { if (a.Data != null) later(() => log.AppendText(a.Data + Environment.NewLine)); };
            p.OutputDataReceived += h; p.ErrorDataReceived += h;
            try { p.Start(); } catch (Exception ex) { res.Text = "llama-quantize did not start: " + ex.Message; res.ForeColor = Th.Bad; return; }
            // Quantize stays disabled until the process exits, so only one runs per dialog.
            go.Enabled = false; log.Clear(); res.Text = "Quantizing to " + type.SelectedItem + "…"; res.ForeColor = Th.Muted;
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            new Thread(() => {
                // The exit code is read before Dispose, which would make it unavailable.
                p.WaitForExit(); int code = p.ExitCode; p.Dispose();
                later(() => {
                    go.Enabled = true;
                    // Success needs exit code 0 and the output file present. The size is shown in
                    // MiB (1048576 bytes).
                    bool ok = code == 0 && File.Exists(o);
                    res.Text = ok ? o + " (" + (new FileInfo(o).Length / 1048576.0).ToString("0.0") + " MiB)" : "llama-quantize failed (exit code " + code + "): see its output above.";
                    res.ForeColor = ok ? Th.Good : Th.Bad;
                });
            }) { IsBackground = true }.Start();
        };
        f.Controls.AddRange(new Control[] { type, dst, go, log, res });
        // Setting the item raises SelectedIndexChanged, which fills the output path before the
        // dialog shows.
        type.SelectedItem = "Q4_K_M";
        f.Show(this);
    }
}
