/*
 * Estimates generation speed in tokens per second from the layer plan. A location of 0 or more is
 * a GPU index in Used(), -1 is RAM and -2 is disk. Estimate adds up the GiB read per token at each
 * location and turns them into seconds using the bandwidth settings and fixed efficiency factors.
 * It then adds network hop time, inverts the total, applies any per-model calibration and picks a
 * verdict, colour and notes. It also stores the timing split and the load-time estimate.
 * RefreshAll refreshes the per-layer KV sizes, fills every lane from Tiers(), moves the table
 * chip, calls Estimate and then rebuilds the readouts and maps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    // Works out tokens per second for the current plan and explains where the
    // time goes. Also records the per-tier timing split and the load estimate.
    void Estimate(List<Tier> tiers, out double tps, out string verdict, out Color col, out List<string> notes)
    {
        notes = new List<string>();
        tps = 0;
        verdict = "";
        col = Th.Muted;
        // Without a model or a plan, all outputs keep their zero, empty and muted values.
        if (model == null || Plan.Count == 0) return;

        const double G = 1073741824.0;
        var used = Used();
        // For a mixture-of-experts model, only the active share of experts is read per token, with
        // at least one expert. For example, 8 of 128 experts gives 0.0625.
        double frac = model.IsMoE ? (double)Math.Max(1, ExpertsEff) / model.Experts : 1.0;
        var readGpu = new double[used.Count];
        double ramGB = 0, diskGB = 0;
        foreach (var layer in Plan)
        {
            // Core bytes outside Kept are read in full, and Kept bytes are scaled like experts.
            // For example, Core 2 GiB with Kept 1 GiB at frac 0.0625 reads 1.0625 GB.
            double core = (layer.Core - layer.Kept) / G + layer.Kept / G * frac;
            double exp = layer.Experts / G * frac;
            // A location of 0 or more is a GPU, -1 is RAM, and any other negative value counts as
            // disk.
            if (layer.CoreAt >= 0) readGpu[layer.CoreAt] += core;
            else if (layer.CoreAt == -1) ramGB += core;
            else diskGB += core;
            if (layer.ExpAt >= 0) readGpu[layer.ExpAt] += exp;
            else if (layer.ExpAt == -1) ramGB += exp;
            else diskGB += exp;
        }
        int outAt = OutputLoc();
        // The output weights are read in full on every token.
        if (outAt >= 0) readGpu[outAt] += model.Sum(Cat.Output) / G;
        else ramGB += model.Sum(Cat.Output) / G;

        // Expert cache: the hit share is served from local GPU memory instead.
        int cacheMiB = MoeCacheMiB();
        double cachedGB = 0, hit = 0;
        if (cacheMiB > 0)
        {
            double hostExp = HostExpertGB();
            // The hit rate depends on cache size relative to the host-held expert GB. The 0.1 GB
            // floor avoids division by zero.
            hit = HitEst(cacheMiB / 1024.0 / Math.Max(0.1, hostExp));
            double ramExp = Plan.Where(r => r.Experts > 0 && r.ExpAt == -1).Sum(r => r.Experts / G * frac);
            double diskExp = Plan.Where(r => r.Experts > 0 && r.ExpAt == -2).Sum(r => r.Experts / G * frac);
            // The hit share of RAM and disk expert reads moves out of those totals into cachedGB.
            ramGB -= ramExp * hit;
            diskGB -= diskExp * hit;
            cachedGB = (ramExp + diskExp) * hit;
            ramGB += ramExp * (1 - hit) * (1 - CpuShare);
        }

        // Tiers hold the GPUs first, in Used() order, then RAM at used.Count and the drive at
        // used.Count + 1.
        Tier ram = tiers[used.Count];
        Tier drive = tiers[used.Count + 1];
        // When RAM is overcommitted, that share of RAM reads goes to disk. For example, UsedGB 40
        // with CapGB 32 gives spill 0.2, so 10 GB of RAM reads become 8 GB RAM and 2 GB disk.
        double spill = ram.UsedGB > ram.CapGB ? (ram.UsedGB - ram.CapGB) / Math.Max(0.001, ram.UsedGB) : 0;
        diskGB += ramGB * spill;
        ramGB *= 1 - spill;
        double freeRam = Math.Max(0, ram.CapGB - ram.UsedGB);
        double onDrive = drive.UsedGB + Math.Max(0, ram.UsedGB - ram.CapGB);
        // This is the share of drive-resident data that free RAM can hold as cache, read at RAM
        // speed. For example, 8 GB free for 32 GB on the drive gives 0.25.
        double cachedShare = onDrive > 0 ? Math.Min(1, freeRam / onDrive) : 0;

        // A fixed 2 ms per token, plus 0.4 ms for each GPU beyond the first.
        double sec = 0.002 + 0.0004 * Math.Max(0, used.Count - 1);
        for (int i = 0; i < used.Count; i++)
            sec += readGpu[i] / (used[i].BwGBs * 0.55);
        // Adds 0.3 ms for each expert layer whose core sits on a remote device and whose experts
        // sit on a different device of the same rig.
        sec += 0.0003 * Plan.Count(r => r.Experts > 0 && r.CoreAt >= 0 && r.ExpAt >= 0 && r.CoreAt != r.ExpAt &&
                                        used[r.CoreAt].Remote && SameRig(r.CoreAt, r.ExpAt));
        if (cachedGB > 0)
        {
            var local = used.Where(g => !g.Remote).ToList();
            sec += cachedGB / (local.Average(g => g.BwGBs) * 0.55);
        }
        // RAM is counted at 60% of nRamBw. The cached part of disk reads also goes at that rate,
        // and the rest uses 20% of disk bandwidth for MoE models and 80% otherwise.
        sec += ramGB / ((double)nRamBw.Value * 0.6);
        sec += diskGB * cachedShare / ((double)nRamBw.Value * 0.6) +
               diskGB * (1 - cachedShare) / ((double)nDiskBw.Value * (model.IsMoE ? 0.2 : 0.8));

        // Network hops between machines holding parts of the model.
        string netLoad = "";
        double netLoadSec = 0;
        var visits = WordVisits(used, outAt);
        // Each visit from WordVisits counts as two hops, one out and one back.
        int hops = visits.Count * 2;
        double remoteRead = Enumerable.Range(0, used.Count)
            .Where(i => used[i].Remote && used[i].Kind == ll.S("UbXt"))
            .Sum(i => readGpu[i]);
        if (visits.Count > 0)
        {
            var nic = Nic(cNicXfer);
            // Four bytes per embedding value, with at least one value.
            double hidden = Math.Max(1, model.Embd) * 4.0;
            double netSec = 0, netBytes = 0;
            int fast = 0;
            var slowLinks = new List<string>();
            foreach (var visit in visits)
            {
                double lat, bps;
                bool isFast, warn;
                string why;
                LinkFor(visit.Key, out lat, out bps, out isFast, out warn, out why);
                // Each visit moves the hidden state twice and costs the link latency plus the
                // bytes over its rate. For example, Embd 4096 moves 32768 bytes.
                double bytes = 2 * hidden;
                netSec += lat + bytes / bps;
                netBytes += bytes;
                if (isFast) fast++;
                if (warn && !slowLinks.Contains(why)) slowLinks.Add(why);
            }
            // A remote output device also sends back the logits: Vocab × 4 bytes minus the hidden
            // bytes already counted, never below zero.
            if (outAt >= 0 && used[outAt].Remote)
            {
                double outLat, outBps;
                bool outFast, outWarn;
                string outWhy;
                LinkFor(used[outAt].Host, out outLat, out outBps, out outFast, out outWarn, out outWhy);
                double logits = Math.Max(0, Vocab() * 4.0 - hidden);
                netSec += logits / outBps;
                netBytes += logits;
            }
            sec += netSec;
            int hosts = visits.Select(v => v.Key).Distinct().Count();
            double remoteGB = Enumerable.Range(0, used.Count).Where(i => used[i].Remote).Sum(i => tiers[i].UsedGB);
            notes.Add(ll.S("XIDM/DFDb+2K") + hosts + ll.S("") + visits.Count + ll.S("") +
                      (netSec * 1000).ToString(ll.S("IsuI")) + ll.S("") +
                      (netBytes / 1024).ToString(ll.S("Ig==")) + ll.S("Mq76qy5UdvfdEiJH") +
                      (fast == visits.Count ? ll.S("")
                          : fast > 0 ? ll.S("Ms0=") + fast + ll.S("Moreqw==") + visits.Count + ll.S("")
                          : ll.S("")));
            if (slowLinks.Count > 0)
                notes.Insert(0, string.Join(ll.S("PsU="), slowLinks.ToArray()) +
                                (slowLinks.Count == 1 ? ll.S("MozL") : ll.S("MoTK7g==")) + ll.S(""));
            if (xrayText != "")
                notes.Add(xrayText);
            // A link counts as fast at 100,000,000 bps or more. Network load time is then remoteGB
            // × 8.6 divided by the rate in Gbps; otherwise it is 2 s per GB.
            bool fastNic = nic != null && nic.Bps >= 100000000L;
            netLoadSec = fastNic ? remoteGB * 8.6 / (nic.Bps / 1e9) : remoteGB / 0.5;
            netLoad = ll.S("KcXQ7jJBYaXZXTdGguk=") + remoteGB.ToString(ll.S("Ig==")) + ll.S("") +
                      (fastNic ? ll.S("Ms3G") + Math.Max(1, remoteGB * 8.6 / (nic.Bps / 1e9) / 60).ToString(ll.S("Ig==")) + ll.S("MojR5Xc=") : "") +
                      (kRpcCache != null && kRpcCache.Checked ? ll.S("") : "");
        }
        // sec is at least 0.002, so tps stays finite.
        tps = 1 / sec;

        // Timing split for the breakdown display.
        tBase = 0.002 + 0.0004 * Math.Max(0, used.Count - 1);
        tGpu = 0;
        for (int i = 0; i < used.Count; i++)
            tGpu += readGpu[i] / (used[i].BwGBs * 0.55);
        if (cachedGB > 0)
        {
            var local = used.Where(g => !g.Remote).ToList();
            if (local.Count > 0)
                tGpu += cachedGB / (local.Average(g => g.BwGBs) * 0.55);
        }
        tRam = ramGB / ((double)nRamBw.Value * 0.6) + diskGB * cachedShare / ((double)nRamBw.Value * 0.6);
        tDisk = diskGB * (1 - cachedShare) / ((double)nDiskBw.Value * (model.IsMoE ? 0.2 : 0.8));
        tNet = Math.Max(0, sec - tBase - tGpu - tRam - tDisk);
        gbGpu = 0;
        for (int i = 0; i < used.Count; i++)
            gbGpu += tiers[i].UsedGB;
        gbRam = ram.UsedGB;
        gbDrive = drive.UsedGB;

        // lastRawTps keeps the uncalibrated speed. A scale stored under the model's file name then
        // multiplies tps.
        lastRawTps = tps;
        calibUsed = false;
        double scale;
        if (model != null && calib.TryGetValue(Path.GetFileName(model.Path), out scale))
        {
            tps = tps * scale;
            calibUsed = true;
        }

        // Only GPU tiers are checked for capacity here, with a 0.001 GB tolerance.
        bool over = tiers.Take(used.Count).Any(x => x.UsedGB > x.CapGB + 0.001);
        // The cases run in order: over capacity, disk reads above 0.05 GB per token, remote reads
        // with no RAM reads, RAM reads, and finally everything on GPU. The speed thresholds are 2
        // and 8 tokens per second.
        double diskRead = diskGB * (1 - cachedShare);
        if (over)
        {
            verdict = ll.S("");
            col = Th.Bad;
            notes.Add(ll.S(""));
        }
        else if (diskRead > 0.05)
        {
            verdict = tps >= 2 ? ll.S("") : ll.S("");
            col = tps >= 2 ? Th.Warn : Th.Bad;
            notes.Add(diskRead.ToString(ll.S("IsuI")) + ll.S(""));
        }
        else if (remoteRead > 0.01 && ramGB <= 0.01)
        {
            verdict = tps >= 8 ? ll.S("") : ll.S("");
            col = tps >= 8 ? Th.Good : Th.Warn;
            notes.Add(remoteRead.ToString(ll.S("IsuI")) + ll.S("MqL6qy5UdvfeEjtGmOn6HS14yM/mBBRvv8HwNlSK678gBFXRnuUMUmOvkNEXZNy80hAtf86y8RNJLZTb43lcnrHAVg=="));
        }
        else if (ramGB > 0.01)
        {
            verdict = tps >= 8 ? ll.S("") : ll.S("");
            col = tps >= 8 ? Th.Good : Th.Warn;
            notes.Add(ramGB.ToString(ll.S("IsuI")) + ll.S(""));
        }
        else
        {
            verdict = hops > 0 ? ll.S("") : ll.S("VITL/2QRYaHPDylXnqDyCGJ6hpvJMWF0");
            col = Th.Good;
            notes.Add(ll.S("") + (hops > 0 ? ll.S("") : ll.S("PA==")));
        }

        // Each later Insert(0, …) goes in front of the earlier ones, so the notes added last here
        // end up first.
        if (cacheMiB > 0 && !over)
            notes.Insert(0, ll.S("") + (hit * 100).ToString(ll.S("Ig==")) + ll.S("") +
                            (ExpertsEff < ExpertsFull ? ll.S("KcU=") + ExpertsEff + ll.S("Moreqw==") + ExpertsFull + ll.S("") : ll.S("PA==")));
        else if (ExpertsEff < ExpertsFull && !over)
            notes.Insert(0, ExpertsEff + ll.S("Moreqw==") + ExpertsFull + ll.S(""));
        if (calibUsed)
            notes.Insert(0, ll.S("") + (lastRawTps >= 10 ? lastRawTps.ToString(ll.S("Ig==")) : lastRawTps.ToString(ll.S("IsuI"))) + ll.S(""));
        int inRam = Plan.Count(r => r.CoreAt == -1);
        if (inRam > 0)
        {
            if (used.Any(g => !g.Remote) && !over)
                notes.Insert(0, inRam + ll.S("") + (CtxStretched ? ll.S("") : ll.S("PA==")));
        }
        if (cSpec.SelectedIndex > 0 && !over)
            notes.Insert(0, ll.S("QZXd7joccaeKVQ==") + cSpec.SelectedItem.ToString().Split(' ')[0] +
                            ll.S("O8XX5WQRa7HeGD4Dx+evQnBtyM/mCEcntNjtMUOL4g=="));

        // Load time: everything not left on disk has to be read once.
        double loadGB = Math.Min(model.GiB, tiers.Where(x => !x.Disk).Sum(x => Math.Min(x.UsedGB, x.CapGB)));
        double diskBw = Math.Max(0.05, (double)nDiskBw.Value);
        estLoadSec = 15 + loadGB / diskBw + netLoadSec;
        estLoadGB = loadGB;
        notes.Add(ll.S("VIzK+CoRaLjLGWoDiA==") + Math.Max(1, loadGB / diskBw / 60).ToString(ll.S("Ig==")) +
                  ll.S("MojR5X4Z") + loadGB.ToString(ll.S("Ig==")) + ll.S("MqL6og==") +
                  (netLoad != "" ? netLoad + ll.S("PA==") : ll.S("")));
        if (hops > 0)
        {
            // The network note is found by its opening text and moved to position 1, or to 0 when
            // it was the only note. It exists because hops > 0 means visits were counted above.
            string netNote = notes.First(x => x.StartsWith(ll.S("XIDM/DFDb+0=")));
            notes.Remove(netNote);
            notes.Insert(Math.Min(1, notes.Count), netNote);
        }
    }

    // Pushes the current plan into every lane, the chip, the speed readout and the maps.
    void RefreshAll()
    {
        // Until the lanes and the context slider exist, only the command is refreshed.
        if (lanes.Count == 0 || sCtx == null)
        {
            UpdateCommand();
            return;
        }
        lCtx.Text = CtxText();
        if (model != null && Plan.Count > 0)
        {
            // The per-layer KV sizes are refreshed here, ahead of the Tiers() call below.
            foreach (var layer in Plan)
                layer.Kv = KvLayer(layer.Layer);
        }
        var tiers = Tiers();
        var used = Used();
        int n = used.Count;
        const double G = 1073741824.0;
        int layers = Plan.Count;
        int expLayers = Plan.Count(r => r.Experts > 0);
        bool moe = model != null && model.IsMoE && expLayers > 0;

        // loading stays true while the sliders and labels are set, and it is cleared after the
        // loop.
        loading = true;
        for (int i = 0; i < lanes.Count && i < tiers.Count; i++)
        {
            var lane = lanes[i];
            var tier = tiers[i];
            lane.Cap = tier.CapGB;
            double gb;
            lane.CoreGB = tier.Parts.TryGetValue(Cat.Core, out gb) ? gb : 0;
            lane.KvGB = tier.KvGB;
            lane.ExpGB = tier.Parts.TryGetValue(Cat.Experts, out gb) ? gb : 0;
            lane.OtherGB = (tier.Parts.TryGetValue(Cat.Embed, out gb) ? gb : 0) +
                           (tier.Parts.TryGetValue(Cat.Output, out gb) ? gb : 0);
            lane.TableGB = tier.Parts.TryGetValue(Cat.BigTable, out gb) ? gb : 0;
            lane.HasExperts = moe;
            lane.Dense = !moe;
            int dest = lane.Dest;
            int driveAt = n + 1;
            // cCnt and eCnt hold one count per location: n GPUs, then RAM, then drive. The sliders
            // are set only when the length matches n + 2.
            if (!lane.IsDrive && cCnt.Length == n + 2)
            {
                lane.SCore.Max = Math.Max(1, layers);
                lane.SCore.Value = cCnt[dest];
                lane.SCore.Limit = layers;
                lane.SCore.Enabled = model != null;
                lane.SExp.Max = Math.Max(1, expLayers);
                lane.SExp.Value = eCnt[dest];
                // The limit excludes expert layers on remote devices, but never goes below this
                // lane's current count. For example, 40 expert layers with 10 remote gives 30.
                lane.SExp.Limit = Math.Max(eCnt[dest],
                    expLayers - Enumerable.Range(0, n).Where(q => Used()[q].Remote).Sum(q => eCnt[q]));
                lane.SExp.Enabled = model != null;
                // Loc maps RAM (-1) to n and disk (-2) to n + 1, so every layer is matched against
                // the lane's dest.
                double coreGB = Plan.Where(r => Loc(r.CoreAt, n) == dest).Sum(r => r.Core + r.Kv) / G;
                double expGB = Plan.Where(r => r.Experts > 0 && Loc(r.ExpAt, n) == dest).Sum(r => r.Experts) / G;
                lane.LCore.Text = lane.Whole
                    ? cCnt[dest] + ll.S("Moreqw==") + layers + ll.S("") + (coreGB + expGB).ToString(ll.S("IsuI")) + ll.S("MqL6")
                    : cCnt[dest] + (moe ? ll.S("") : ll.S("Moreqw==") + layers + ll.S("")) + ll.S("") +
                      coreGB.ToString(ll.S("IsuI")) + ll.S("MqL6");
                lane.LExp.Text = eCnt[dest] + ll.S("") + expGB.ToString(ll.S("IsuI")) + ll.S("MqL6");
                lane.SCore.Invalidate();
                lane.SExp.Invalidate();
            }
            if (lane.IsDrive)
            {
                lane.Info = model == null ? ll.S("")
                    : ll.S("") + (cCnt.Length == n + 2 ? cCnt[driveAt] : 0) + ll.S("") +
                      (moe ? ll.S("") + (eCnt.Length == n + 2 ? eCnt[driveAt] : 0) + ll.S("") : "") +
                      (lane.TableGB > 0 ? ll.S("") : "") + ll.S("");
            }
            lane.LayoutParts();
        }
        loading = false;

        // The big-table chip sits on whichever lane holds the tables.
        if (model != null && model.Sum(Cat.BigTable) > 0)
        {
            chip.Text = ll.S("XorX4CtBJKPLHzxGhem8") + (model.Sum(Cat.BigTable) / G).ToString(ll.S("IsuI")) + ll.S("");
            // Tables on the drive (-2) put the chip on the last lane; otherwise it goes on the RAM
            // lane just before it.
            var home = lanes[tablesAt == -2 ? lanes.Count - 1 : lanes.Count - 2];
            if (chip.Parent != home)
            {
                // The previous lane drops its Chip reference and repaints before the chip moves.
                var old = chip.Parent as Lane;
                if (old != null)
                {
                    old.Controls.Remove(chip);
                    old.Chip = null;
                    old.Invalidate();
                }
                home.Controls.Add(chip);
            }
            home.Chip = chip;
            chip.Visible = true;
            home.LayoutParts();
            chip.BringToFront();
        }
        else
        {
            chip.Visible = false;
        }

        if (model == null || Plan.Count == 0)
        {
            BuildBoard(placeBoard);
            lSpeedBig.Text = ll.S("Pw==");
            lSpeedBig.ForeColor = Th.Muted;
            lSpeedVerdict.Text = "";
            lSpeedText.Text = ll.S("");
            if (lModelInfo != null)
            {
                lModelInfo.Text = ModelReadout();
                lWhereInfo.Text = "";
            }
        }
        else
        {
            double tps;
            string verdict;
            Color col;
            List<string> notes;
            Estimate(tiers, out tps, out verdict, out col, out notes);
            lastTps = tps;
            lastVerdict = verdict;
            if (lModelInfo != null)
            {
                lModelInfo.Text = ModelReadout();
                lWhereInfo.Text = WhereLine();
            }
            // The verdict's opening text can replace the number. Otherwise the format depends on
            // whether tps is at least 10.
            lSpeedBig.Text = verdict.StartsWith(ll.S("RYzU535fa6M=")) ? ll.S("")
                : (tps >= 10 ? tps.ToString(ll.S("Ig==")) : tps.ToString(ll.S("IsuI"))) + ll.S("MpHX4HFC");
            lSpeedBig.ForeColor = col;
            lSpeedVerdict.ForeColor = col;
            lSpeedVerdict.Text = verdict;
            lSpeedText.Text = string.Join(ll.S("H+8="), notes.ToArray());
            bool remote = AnyRemote;
            poolBox.Visible = remote;
            lPool.Visible = remote;
            // The split box shows only when no remote device is used and the view is not simple.
            bool showSplit = !remote && !simpleView;
            splitBox.Visible = showSplit;
            lSplit.Visible = showSplit;
            BuildMap(placeMap, false);
            BuildBoard(placeBoard);
            LayoutPlaceMap();
            // The run map is rebuilt only when no model is loading.
            if (!modelLoading)
            {
                BuildMap(runMap, false);
                LayoutRun();
            }
            if (lPartLayers != null)
            {
                var devs = Used();
                int onLocal = Plan.Count(r => r.CoreAt >= 0 && !devs[r.CoreAt].Remote);
                int onRemote = Plan.Count(r => r.CoreAt >= 0 && devs[r.CoreAt].Remote);
                int onRam = Plan.Count(r => r.CoreAt == -1);
                int onDisk = Plan.Count(r => r.CoreAt == -2);
                // Counts layers whose experts are on disk while their core is not.
                int expOnDisk = Plan.Count(r => r.CoreAt != -2 && r.Experts > 0 && r.ExpAt == -2);
                lPartLayers.Text = model == null ? ll.S("")
                    : onLocal + ll.S("MorWqypZbaSKDzlE0bq8KBJAmw==") +
                      (onRemote > 0 ? ll.S("PsU=") + onRemote + ll.S("") : "") +
                      (onRam > 0 ? ll.S("PsU=") + onRam + ll.S("MozWqwxwSQ==") : "") +
                      (onDisk > 0 ? ll.S("PsU=") + onDisk + ll.S("") : "") +
                      (expOnDisk > 0 ? ll.S("") + expOnDisk + ll.S("") : "");
            }
            lBoardNote.Text = (remote ? ll.S("") : ll.S("")) + (customOrder ? ll.S("") : "");
        }
        UpdateCommand();
        UpdateSnap();
        UpdateMoeInfo();
        MarkSync();
    }

    // Maps a plan location to a lane index: GPUs keep theirs, RAM is n, disk is n + 1.
    static int Loc(int at, int n)
    {
        // A GPU index of n or more and -1 both map to the RAM lane n, and -2 maps to n + 1. For
        // example, with n = 2: 1→1, 5→2, -1→2, -2→3.
        return at >= 0 && at < n ? at : at == -2 ? n + 1 : n;
    }
}
