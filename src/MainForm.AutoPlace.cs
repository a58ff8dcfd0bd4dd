using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;

internal partial class MainForm : Form
{
    // Rebuild each layer's core/expert location from the per-device counts.
    void PlanFromCounts()
    {
        var part = Used();
        int n = part.Count, L = Plan.Count;
        var devOrd = DevOrder();
        var order = new List<int> { -2, -1 };
        order.AddRange(devOrd);
        int k = 0;
        foreach (int slot in order)
            for (int c = cCnt[Loc(slot, n)]; c-- > 0 && k < L;)
                Plan[k++].CoreAt = slot;
        while (k < L) Plan[k++].CoreAt = devOrd.Count > 0 ? devOrd.Last() : -1;

        Func<LayerPlan, bool> whole = r => r.CoreAt >= 0 && part[r.CoreAt].Remote;
        foreach (var r in Plan.Where(whole))
        {
            r.ExpAt = r.CoreAt;
            // experts on the same host's helper device when the split is enabled and one exists
            if (HelperSplitOn && r.Experts > 0 && part[r.CoreAt].Kind != ll.S("UbXt"))
            {
                int h = Enumerable.Range(0, n).Where(i =>
                    part[i].Remote && part[i].Kind == ll.S("UbXt") && part[i].Host == part[r.CoreAt].Host)
                    .DefaultIfEmpty(-1).First();
                if (h >= 0) r.ExpAt = h;
            }
        }
        var locals = Enumerable.Range(0, n).Where(g => !part[g].Remote).ToList();
        var free = Plan.Where(r => r.Experts > 0 && !whole(r)).ToList();
        var taken = new HashSet<LayerPlan>();
        var eRem = new int[n + 2]; Array.Copy(eCnt, eRem, n + 2);
        foreach (int g in locals)
            foreach (var r in free.Where(x => x.CoreAt == g).OrderByDescending(x => x.Layer))
                { if (eRem[g] == 0) break; r.ExpAt = g; eRem[g]--; taken.Add(r); }
        foreach (int g in locals)
            foreach (var r in free.Where(x => !taken.Contains(x)).OrderByDescending(x => x.Layer))
                { if (eRem[g] == 0) break; r.ExpAt = g; eRem[g]--; taken.Add(r); }
        foreach (var r in free.Where(x => !taken.Contains(x))
                              .OrderByDescending(x => x.CoreAt == -1 ? 1 : 0).ThenByDescending(x => x.Layer))
        {
            if (eRem[n] == 0) break; r.ExpAt = -1; eRem[n]--; taken.Add(r);
        }
        foreach (var r in free.Where(x => !taken.Contains(x))) r.ExpAt = -2;
        foreach (var r in Plan.Where(x => x.Experts == 0)) r.ExpAt = r.CoreAt;
        eCnt = new int[n + 2];
        foreach (var r in Plan) if (r.Experts > 0) eCnt[Loc(r.ExpAt, n)]++;
    }
    double KvPerLayerBytes()
    {
        return (model == null || model.Layers <= 0) ? 0
            : (double)model.KvTotalBytes(CtxValue, KvK, KvV) / model.Layers;
    }

    // One row per layer from the parsed tensors; uniform if not parsed.
    void BuildPlanRows()
    {
        Plan.Clear();
        if (model == null) return;
        double per = KvPerLayerBytes();
        int cnt = Math.Max(model.Layers - model.NextN,
            model.Tensors.Count > 0 ? model.Tensors.Max(t => t.Layer) + 1 : 0);
        if (!model.TensorsOk)
        {
            double per2 = model.Bytes / Math.Max(1.0, cnt);
            for (int i = 0; i < cnt; i++)
                Plan.Add(new LayerPlan { Layer = i,
                    Core = (long)(model.IsMoE ? per2 * 0.06 : per2),
                    Experts = (long)(model.IsMoE ? per2 * 0.94 : 0),
                    CoreBase = (long)(model.IsMoE ? per2 * 0.06 : per2),
                    ExpAll = (long)(model.IsMoE ? per2 * 0.94 : 0),
                    Kv = (long)per});
            return;
        }
        long[] core = new long[cnt], ex = new long[cnt], dn = new long[cnt];
        foreach (var t in model.Tensors)
        {
            if (t.Layer < 0 || t.Layer >= cnt) continue;
            if (t.Kind == Cat.Experts)
            {
                ex[t.Layer] += t.Bytes;
                if (t.Name.Contains(ll.S("PIPe5QFVa6DEIjVbhro="))) dn[t.Layer] += t.Bytes;
            }
            else core[t.Layer] += t.Bytes;
        }
        for (int i = 0; i < cnt; i++)
        {
            var r = new LayerPlan { Layer = i, Core = core[i], Experts = ex[i],
                CoreBase = core[i], ExpAll = ex[i], ExpDown = dn[i], Kv = KvLayer(i) };
            ApplySplit(r);
            Plan.Add(r);
        }
    }

    // RAM budget: keep the configured floor free(never a percentage, so a
    // small machine isn't squeezed).
    double RamCap()
    {
        return Math.Max(0, ramTotal - (double)nKeepRam.Value);
    }

    // Re-place unless the user set a custom order; that order is kept
    // until Auto-place runs.
    void AutoPlaceKeepUser()
    {
        if (customOrder) RefreshAll(); else AutoPlace();
    }

    // Auto-place: layers assigned per device (Plan.CoreAt);
    void AutoPlace()
    {
        if (model == null) { RefreshAll(); return; }
        BuildPlanRows();
        int R;
        var helpers = AutoPlaceCore(out R);
        customOrder = false;
        CountsFromPlan();   // counts = the plan, so they always agree
        if (helpers.Count > 0) PlanFromCounts();
        RefreshAll();
        placeNote = helpers.Count > 0 && R == 0
            ? ll.S("")
            : (R > 0 ? ll.S("") + R + ll.S("MpLQ5DJUJLvLBDVRhenzAWI=")
                + helpers.Count(j => Plan.Any(r => r.CoreAt == j)) + ll.S("")
              : ll.S(""));
        Status(placeNote, Th.Good);
        NetOptimize();
        UpdateGains();
        // the Rigs devices are derived from this placement; keep them in sync
        if (gRigs != null) FillRigs();
    }

    // Decide how many layers each remote helper takes (by pool mode, or by
    // attention bandwidth per GB in speed mode), then place the remaining
    // layers locally (GPU, RAM, disk) and hand a slice to the helpers.
    // R returns the number of layers on remote helpers; the result is the
    // list of remote devices.
    List<int> AutoPlaceCore(out int R)
    {
        var part = Used();
        const double GG = 1024.0 * 1024 * 1024;
        int L = Plan.Count;
        double[] cap = part.Select(Cap).ToArray();
        double ramCap = RamCap() - (model.Sum(Cat.Embed) + model.Sum(Cat.Other)) / GG;
        var devOrd = DevOrder();                      // fast -> slow, excl. offload-only hidden
        if (devOrd.Count > 0) cap[devOrd.Last()] -= model.Sum(Cat.Output) / GG;
        var locals = Enumerable.Range(0, part.Count).Where(i => !part[i].Remote).ToList();
        var remotes = devOrd.Where(i => part[i].Remote).ToList();
        var E = new int[part.Count];
        int[] helperHost = Enumerable.Repeat(-1, part.Count).ToArray();   // remote idx -> its GPU partner

        // ---- helpers: layers that go to remote devices ----
        if (remotes.Count > 0 && L > 0)
        {
            double totalGB = Plan.Sum(r => (r.Core + r.Kv + r.Experts) / GG);
            double gbPerLayer = totalGB / L;
            double locPool = locals.Sum(i => Math.Max(0, cap[i])) * 0.98;
            double ramPool = Math.Max(0, ramCap) * 0.95;
            // what doesn't fit locally (plus RAM in save mode)
            double stream = totalGB - (rSave.Checked ? locPool + ramPool : locPool);

            int strat = rPoolSpread.Checked ? 1 : (rPoolFill.Checked ? 2 : 0);
            var persist = remotes.Where(j => part[j].Kind != ll.S("UbXt")).ToList();   // persistable, not the offload-only hidden
            if (strat > 0)
            {
                // SPREAD = share proportional to each remote's capacity in the pool.
                // FILL   = each remote up to 97% of its capacity, in order.
                double poolGB = locals.Sum(i => Math.Max(0, cap[i])) +
                                persist.Sum(j => Math.Max(0, cap[j]));
                int rem = L;
                foreach (int j in persist)
                {
                    int c = (int)Math.Floor(Math.Max(0, cap[j]) * 0.97 / gbPerLayer);
                    int share = strat == 2 ? c : Math.Min(c, (int)Math.Round(L * Math.Max(0, cap[j]) / Math.Max(0.001, poolGB)));
                    share = Math.Max(0, Math.Min(rem, share));
                    E[j] = share; rem -= share;
                }
                // whatever still doesn't fit locally goes to the offload-only devices
                double leftover = (L - E.Sum()) * gbPerLayer - (locPool + ramPool);
                if (leftover > 0)
                {
                    int streamL = (int)Math.Ceiling(leftover / gbPerLayer);
                    foreach (int j in remotes.Where(j => part[j].Kind == ll.S("UbXt")))
                    {
                        int s = Math.Max(0, Math.Min(streamL, (int)Math.Floor(Math.Max(0, cap[j]) * 0.95 / gbPerLayer)));
                        E[j] = s; streamL -= s;
                    }
                }
                stream = 0;   // everything left already handled above
            }

            // ---- speed mode (Auto): best attention bandwidth first, with the
            // helpers' experts chained to their partner device, all within the budgets.
            if (strat == 0 && !rSave.Checked && stream > 0)
            {
                // Candidate placements: remote devices, local GPUs, local RAM.
                // Sort by attention bandwidth and take greedily.
                var cands = new List<Tuple<int, double, double>>();   // (slot, -1 local GPU / -2 RAM; GB; attention bandwidth)
                if (locals.Count > 0) cands.Add(new Tuple<int, double, double>(-1 /*local GPU*/, locPool,
                    locals.Min(i => part[i].BwGBs) * 0.55));
                cands.Add(new Tuple<int, double, double>(-2 /*RAM*/, ramPool, (double)nRamBw.Value * 0.6));
                // one average layer's core and expert size
                double aCore = Plan.Average(r => (r.Core + r.Kv) / GG);
                double aEx = Plan.Average(r => r.Experts / GG);
                double dutyL = model.IsMoE ? Math.Max(1, ExpertsEff) / (double)model.Experts : 1.0;
                var halfRemain = new double[part.Count];
                foreach (int j in remotes) halfRemain[j] = Math.Max(0, cap[j]) * 0.95;
                foreach (int j in remotes)
                {
                    int helper = (HelperSplitOn && part[j].Kind != ll.S("UbXt") && aEx > 0.001)
                        ? remotes.Where(h => part[h].Kind == ll.S("UbXt") && part[h].Host == part[j].Host).DefaultIfEmpty(-1).First()
                        : -1;
                    helperHost[j] = helper;
                    double linkF = part[j].SlowLink ? 0.75 : 0.9;   // a slow link costs more
                    if (helper >= 0)
                    {
                        // helper-chain option: attn = aCore + aEx, paced by two buses
                        double tK = aCore / (part[j].BwGBs * 0.55) + aEx * dutyL / (part[helper].BwGBs * 0.6);
                        cands.Add(new Tuple<int, double, double>(j,
                            Math.Floor(Math.Max(0, cap[j]) * 0.97 / Math.Max(0.001, aCore)) * gbPerLayer,
                            (aCore + aEx * dutyL) / tK * linkF));
                    }
                    else
                        cands.Add(new Tuple<int, double, double>(j,
                            Math.Max(0, cap[j]) * (part[j].Kind == ll.S("UbXt") ? 0.95 : 0.97),
                            part[j].BwGBs * (part[j].Kind == ll.S("UbXt") ? 0.6 : 0.55) * linkF));
                }
                double left = totalGB;     // GB still to place
                foreach (var c in cands.OrderByDescending(x => x.Item3))
                {
                    if (left <= 0.001) break;
                    if (c.Item1 < 0) { left -= c.Item2; continue; }        // local GPU or RAM takes its budget
                    int cj = c.Item1; int cH = helperHost[cj];
                    double gb = part[cj].Kind == ll.S("UbXt") ? Math.Min(c.Item2, halfRemain[cj]) : c.Item2;
                    int n = Math.Max(0, Math.Min((int)Math.Floor(gb / gbPerLayer), (int)Math.Ceiling(left / gbPerLayer)));
                    if (cH >= 0) n = Math.Min(n, (int)Math.Floor(halfRemain[cH] / Math.Max(0.001, aEx)));   // helper's pool for the chained experts
                    n = Math.Max(0, Math.Min(n, L - E.Sum()));
                    E[cj] = n; left -= n * gbPerLayer;
                    if (cH >= 0) halfRemain[cH] -= n * aEx;
                    else if (part[cj].Kind == ll.S("UbXt")) halfRemain[cj] -= n * gbPerLayer;
                }
                stream = 0;                 // local is the backstop, no remainder
            }

            // save mode: what doesn't fit locally goes to the remotes
            if (stream > 0)
            {
                int streamL = Math.Min(L, (int)Math.Ceiling(stream / gbPerLayer));
                foreach (int j in persist)
                {
                    int s = Math.Max(0, Math.Min(streamL, (int)Math.Floor(Math.Max(0, cap[j]) * 0.97 / gbPerLayer)));
                    E[j] = s; streamL -= s;
                }
                double leftRm = (L - E.Sum()) * gbPerLayer - (locPool + ramPool);
                if (leftRm > 0)
                {
                    int streamR = (int)Math.Ceiling(leftRm / gbPerLayer);
                    foreach (int j in remotes.Where(j => part[j].Kind == ll.S("UbXt")))
                    {
                        int s = Math.Max(0, Math.Min(streamR, (int)Math.Floor(Math.Max(0, cap[j]) * 0.95 / gbPerLayer)));
                        E[j] = s; streamR -= s;
                    }
                }
            }
        }
        // number of layers on the remote helpers
        R = Math.Min(L, E.Sum());

        // ---- first pass: place the rows after the helper count locally --
        double remainToPlace = ramCap;
        PlaceLocal(Plan.Skip(R).ToList(), locals, (double[])cap.Clone(), ref remainToPlace);
        // the helpers' slice follows the rows that went off the local GPUs
        int gLower = Plan.Skip(R).Count(r => r.CoreAt < 0);
        var gSlice = Plan.Skip(gLower).Take(R).ToList();
        remainToPlace = ramCap;
        PlaceLocal(Plan.Take(gLower).Concat(Plan.Skip(gLower + R)).ToList(), locals, (double[])cap.Clone(), ref remainToPlace);
        // hand the slice to the remote helpers, experts on their partner device
        int hi = 0;
        foreach (int h in remotes)
            for (int k = 0; k < E[h] && hi < gSlice.Count; k++)
            { var rr = gSlice[hi++]; rr.CoreAt = rr.ExpAt = h; if (helperHost[h] >= 0 && rr.Experts > 0) rr.ExpAt = helperHost[h]; }

        tablesAt = model.Sum(Cat.BigTable) / GG <= remainToPlace ? -1 : -2;
        KeepOnDrive();
        return remotes;
    }

    // Place the rows' cores on the local GPUs (last rows first, up to 98% of
    // the pool), the rest in RAM or on disk. Experts follow their core, then
    // the roomiest GPU, then RAM, then disk; save mode puts experts in RAM first.
    void PlaceLocal(List<LayerPlan> rows, List<int> local, double[] cap, ref double ramCap)
    {
        const double GG = 1.0 * 1024 * 1024 * 1024;
        bool save = rSave.Checked;
        var used = new double[cap.Length];
        double poolCap = local.Sum(i => Math.Max(0, cap[i]));
        double poolUsed = 0; int nGpu = 0;
        for (int k = rows.Count - 1; k >= 0 && local.Count > 0; k--)
        {
            double s = (rows[k].Core + rows[k].Kv) / GG;
            if (poolUsed + s <= poolCap * 0.98) { poolUsed += s; nGpu++; }
            else break;
        }

        if (save && !rows.Any(x => x.Experts > 0) && nGpu > 0)
        {
            double ramPool = Math.Max(0, ramCap) * 0.95;
            double ramB = 0; int nRam = 0;
            for (int k = 0; k < rows.Count; k++)
            {
                double s = (rows[k].Core + rows[k].Kv) / GG;
                if (ramB + s <= ramPool) { ramB += s; nRam++; } else break;
            }
            int wantR = Math.Max(0, rows.Count - nRam);
            if (wantR < nGpu)
            {
                nGpu = wantR;
                poolUsed = rows.Skip(rows.Count - nGpu).Sum(x => (x.Core + x.Kv) / GG);
            }
        }

        var want = new double[cap.Length];
        foreach (int g in local)
            want[g] = Math.Max(0, cap[g]) / Math.Max(0.001, poolCap) * poolUsed;
        int hgpu = 0;
        for (int k = 0; k < rows.Count; k++)
        {
            var r = rows[k];
            double need = (r.Core + r.Kv) / GG;
            if (k >= rows.Count - nGpu && local.Count > 0)
            {
                while (hgpu < local.Count - 1 && used[local[hgpu]] + need > want[local[hgpu]] + need * 0.5)
                    hgpu++;
                int g = local[hgpu];
                int c = used[g] + need <= cap[g] ? g
                        : local.Where(i => used[i] + need <= cap[i]).DefaultIfEmpty(-9).First();
                if (c != -9) { r.CoreAt = c; used[c] += need; continue; }
            }
            if (ramCap >= need) { r.CoreAt = -1; ramCap -= need; }
            else r.CoreAt = -2;
        }

        foreach (var r in rows) r.ExpAt = -3;
        if (save)
            foreach (var r in rows.Where(x => x.Experts > 0))
            {
                double bb = r.Experts / GG;
                if (ramCap >= bb) { r.ExpAt = -1; ramCap -= bb; }
            }
        foreach (var r in rows)
        {
            double b = r.Experts / GG;
            if (b <= 0 || r.ExpAt != -3) continue;
            if (r.CoreAt >= 0 && used[r.CoreAt] + b <= cap[r.CoreAt])
                { r.ExpAt = r.CoreAt; used[r.CoreAt] += b; }
        }
        foreach (var r in rows.Where(x => x.ExpAt == -3 && x.Experts > 0).OrderByDescending(x => x.Layer))
        {
            double b = r.Experts / GG;
            int best = -1;
            foreach (int g in local)
                if (used[g] + b <= cap[g] && (best < 0 || cap[g] - used[g] > cap[best] - used[best])) best = g;
            if (best >= 0) { r.ExpAt = best; used[best] += b; }
        }
        foreach (var r in rows.Where(x => x.ExpAt == -3 && x.Experts > 0))
        {
            double b = r.Experts / GG;
            if (ramCap >= b) { r.ExpAt = -1; ramCap -= b; }
            else r.ExpAt = -2;
        }
        foreach (var r in rows.Where(x => x.Experts == 0)) r.ExpAt = r.CoreAt;
    }

    // Tiers: usage per device, RAM and disk for the current plan.
    List<Tier> Tiers()
    {
        var tiers = new List<Tier>();
        var all = Used();
        const double G = 1024.0 * 1024 * 1024;

        for (int i = 0; i < all.Count; i++)
            tiers.Add(new Tier { Label = all[i].Id, CapGB = Cap(all[i]) });
        Tier ram = new Tier { Label = ll.S("QKT1"), CapGB = RamCap() };
        Tier disk = new Tier { Label = ll.S(""), Disk = true };
        tiers.Add(ram);
        tiers.Add(disk);

        if (model == null || Plan.Count == 0) return tiers;

        Func<int, Tier> at = i => i >= 0 && i < all.Count ? tiers[i]
                                 : (i == -2 ? disk : ram);
        Action<Tier, Cat, double> add = (tier, c, gb) => {
            double y;
            tier.Parts[c] = (tier.Parts.TryGetValue(c, out y) ? y : 0) + gb;
            tier.UsedGB += gb;
        };

        foreach (var r in Plan)
        {
            add(at(r.CoreAt), Cat.Core, r.Core / G);
            Tier kvT = (KvInRam || r.CoreAt < 0) ? ram : at(r.CoreAt);
            kvT.KvGB += r.Kv / G; kvT.UsedGB += r.Kv / G;
            if (r.Experts > 0) add(at(r.ExpAt), Cat.Experts, r.Experts / G);
        }
        add(ram, Cat.Embed, (model.Sum(Cat.Embed) + model.Sum(Cat.Other)) / G);
        int oLoc = OutputLoc();
        add(oLoc >= 0 ? tiers[oLoc] : ram, Cat.Output, model.Sum(Cat.Output) / G);
        add(tablesAt == -2 ? disk : ram, Cat.BigTable, model.Sum(Cat.BigTable) / G);
        int fastLoc = Enumerable.Range(0, all.Count).Where(i => !all[i].Remote).DefaultIfEmpty(-1).First();
        if (cSpec != null && cSpec.SelectedIndex > 0 && File.Exists(tDraft.Text))
        {
            int dLoc = DraftLoc();
            add(dLoc >= 0 ? tiers[dLoc] : (fastLoc >= 0 ? tiers[fastLoc] : ram), Cat.Output, new FileInfo(tDraft.Text).Length / G);
        }
        if (kVision != null && kVision.Checked && File.Exists(visionPath))
        {
            int vLoc = DevPick(cMmprojDev, 2);
            add(cMmprojDev != null && cMmprojDev.SelectedIndex == 1 ? ram : (vLoc >= 0 ? tiers[vLoc] : (fastLoc >= 0 ? tiers[fastLoc] : ram)), Cat.Output, new FileInfo(visionPath).Length / G);
        }
        return tiers;
    }
}
