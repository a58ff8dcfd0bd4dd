/*
 * Builds the pool page's checklist: an ordered list of PStep items whose content depends on tier
 * and on whether sharing is off, helper or master. Each step carries a done flag, a text, a button
 * caption, an optional action and a hint. UpdatePoolSteps draws the list into the step labels,
 * marks the first unfinished step as current and binds the single step button to that step's
 * action. TakeFreeHelpers, RemoveRigs and ApplyBandwidth are actions started from the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

internal partial class MainForm : Form
{
    List<PStep> PoolSteps()
    {
        List<PStep> steps = new List<PStep>();
        // Below tier 2, only the helper role and off are allowed, so any other choice shows just
        // the license step.
        if (tier < 2 && !IsHelper && !rOff.Checked)
        {
            steps.Add(new PStep { Text = ll.S(""), Button = ll.S(""), Do = ShowLicense, Hint = ll.S("") });
            return steps;
        }
        // The key step comes first in every other path; its action makes a new key and reveals it.
        string keyId = KeyId();
        steps.Add(new PStep
        {
            Done = keyId != string.Empty,
            Text = keyId != string.Empty ? ll.S("QorX535aYa6KDjVX2Om8JCdsyPLKQQ==") + keyId + ll.S("") : ll.S(""),
            Button = ll.S("XIDPqzVUfQ=="),
            Do = () => { tPoolKey.Text = PoolNet.NewKey(); kShowKey.Checked = true; },
            Hint = ll.S("")
        });
        // With sharing off, the list ends with the step that switches to master.
        if (rOff.Checked)
        {
            steps.Add(new PStep { Text = ll.S(""), Button = ll.S(""), Do = () => { rMaster.Checked = true; }, Hint = ll.S("") });
            return steps;
        }
        if (IsHelper)
        {
            string engine = new string[] { Os.Exe(ll.S("")), Os.Exe(ll.S("YJXbpi1UdqHPDw==")) }.Select(f => Path.Combine(tLlama.Text, f)).FirstOrDefault(File.Exists);
            bool needsRocm = Rocm.Needed(tLlama.Text);
            // Counted as installed only if the server file and an rpc engine exist, plus a ROCm
            // folder when the llama build needs one.
            bool installed = File.Exists(Server) && engine != null && (!needsRocm || RocmBin() != null);
            bool serving;
            lock (this) serving = rpcProc != null && !rpcProc.HasExited;
            steps.Add(new PStep { Done = true, Text = ll.S("") });
            steps.Add(new PStep
            {
                Done = installed,
                Text = installed ? ll.S("") + (needsRocm ? ll.S("Ms6Y2RFyaQ==") : string.Empty) + ll.S("") : ll.S("") + (needsRocm ? ll.S("") : string.Empty) + ll.S("MorWqw1UcKLa"),
                Button = ll.S(""),
                Do = () => { ShowPage(0); },
                Hint = ll.S("")
            });
            // Counted as open when not blocked and either the rules were made for this exact
            // executable path or a master has already claimed the rig.
            bool open = !fwBlocked && (fwDone && string.Equals(fwFor, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) || claimIp != string.Empty);
            steps.Add(new PStep
            {
                Done = open,
                Text = fwBlocked ? ll.S("") : open ? ll.S("") : ll.S(""),
                Button = ll.S(""),
                Do = FirewallRules,
                Hint = ll.S("") + 47900 + ll.S("PsU=") + 47901 + ll.S("MoTW734=") + 50052 + ll.S("")
            });
            // This step and the serving step have no action, so the button is disabled while
            // either is the current step.
            steps.Add(new PStep
            {
                Done = claimIp != string.Empty,
                Text = claimIp != string.Empty ? ll.S("") + claimName + ll.S("Ms0=") + claimIp + ll.S("Ow==") : ll.S(""),
                Button = ll.S(""),
                Hint = ll.S("")
            });
            steps.Add(new PStep
            {
                Done = serving,
                Text = serving ? ll.S("XoDW7zdfY/c=") + rpcDevices.Replace(ll.S("UbXt"), ll.S("QKT1")) + ll.S("") : ll.S("RYTR/2QRcL/PXR1ipZ3ZPWJhgdjlEhRwssz0c1KRpexSN3GMnv0BWW6ukOI4Tdy/0BA7aIuytCRVY47W5S0M0PLECDtyiA=="),
                Button = ll.S(""),
                Hint = ll.S("QIDU7j9CYffMDz9O1qT9HDZwmpumDVFhroSgNVScqexSMXCCzbEWXm390e0vCYimzxBm")
            });
            return steps;
        }
        steps.Add(new PStep { Done = true, Text = ll.S("") });
        // helping counts trusted rigs in role 1. free counts trusted role-0 rigs in the matching
        // mode that have no master or name this rig as master; TakeFreeHelpers uses the same
        // filter.
        int trusted = rigs.Count(x => x.Trusted);
        int helping = rigs.Count(x => x.Trusted && x.Role == 1);
        int free = rigs.Count(x => x.Trusted && x.Role == 0 && x.Mode == ll.S("eoDU+ztD") && (x.Master == string.Empty || x.Master == rigNameCache));
        steps.Add(new PStep
        {
            Done = trusted > 0,
            Text = trusted > 0 ? trusted + ll.S("") : ll.S(""),
            Button = ll.S("VIzW735DbbDZ"),
            Do = FindRigs,
            Hint = ll.S("")
        });
        // The button acts only when there are free rigs to take.
        steps.Add(new PStep
        {
            Done = helping > 0,
            Text = helping > 0 ? helping + ll.S("") : ll.S(""),
            Button = free > 0 ? ll.S("") + free + ll.S("") : ll.S(""),
            Do = free > 0 ? new Action(TakeFreeHelpers) : null,
            Hint = free > 0 ? free + ll.S("") : ll.S("")
        });
        // The text covers four cases, in order: helper GPUs in use with their total GB;
        // unreachable rpc; a helper with no rpc endpoint whose status starts with a fixed text;
        // otherwise a default prompt.
        int remote = gpus.Count(g => g.Use && g.Remote);
        steps.Add(new PStep
        {
            Done = remote > 0,
            Text = remote > 0 ? remote + ll.S("") + gpus.Where(g => g.Use && g.Remote).Sum(g => g.TotalGB).ToString(ll.S("Ig==")) + ll.S("")
                 : rpcUnreachable ? ll.S("Ro3dqzZUaKfPD3BTmbvoTytmyNT+BFor+s/1JwaVoP4fJDaIzuFEX2+v1aM1RomjxlUmdJrh4RRfLZTb43lEmr7VHTlt0ezkD1gwotX9NVlrodFS")
                 : rigs.Any(x => x.Role == 1 && x.Rpc == string.Empty && x.Status.StartsWith(ll.S(""))) ? ll.S("") + 50052 + ll.S("")
                 : ll.S("Rozb4H59YbnOXRdzo7q8QGJZjdXqQWZGl43mPFTZqf4RLTiD2/0UUnjxkPc+TJLv4RomdYui4EcVLYHD9jVV"),
            Button = ll.S(""),
            Do = ConnectHelpers,
            Hint = rpcUnreachable ? RpcAdvice() : ll.S("")
        });
        int placed = Plan.Count(x => IsHelperLoc(x.CoreAt));
        steps.Add(new PStep
        {
            Done = placed > 0,
            Text = model == null ? ll.S("") : placed > 0 ? placed + ll.S("Moreqw==") + Plan.Count + ll.S("") : ll.S(""),
            Button = model == null ? ll.S("") : placed > 0 ? ll.S("") : ll.S(""),
            Do = () =>
            {
                // With no model, the action opens page 0. With helper layers, it shows the
                // placement. Otherwise it picks spreading, auto-places and opens page 1.
                if (model == null) ShowPage(0);
                else if (Plan.Any(x => IsHelperLoc(x.CoreAt))) ShowWhere();
                else { rPoolSpread.Checked = true; AutoPlace(); ShowPage(1); }
            },
            Hint = ll.S("")
        });
        // The last step is done only when the server runs and no model is still loading.
        bool running = proc != null && !proc.HasExited;
        steps.Add(new PStep
        {
            Done = running && !modelLoading,
            Text = running ? (modelLoading ? ll.S("XorZ7zdfY/feFTUDm6b4Ci41h83rExRzssigI0mWoL9aNn2OnuUMUiqx3+IyCZ6u0Fw=") : ll.S("")) : ll.S(""),
            Button = ll.S(""),
            Do = () => { ShowPage(3); StartServer(); },
            Hint = ll.S("")
        });
        return steps;
    }

    void UpdatePoolSteps()
    {
        if (bStep == null) return;
        List<PStep> steps = PoolSteps();
        // This is null when every step is done, which disables the button below.
        PStep next = steps.FirstOrDefault(x => !x.Done);
        // Labels past the end of the list are blanked; steps beyond the label count are not shown.
        for (int i = 0; i < lSteps.Count; i++)
        {
            Label l = lSteps[i];
            if (i >= steps.Count) { l.Text = string.Empty; continue; }
            PStep s = steps[i];
            // Compared by reference, so only that one step is highlighted.
            bool current = ReferenceEquals(s, next);
            l.Text = (s.Done ? ll.S("") : current ? ll.S("") : ll.S("8GUaq34R")) + (i + 1) + ll.S("PMWY") + s.Text;
            l.ForeColor = s.Done ? Th.Good : current ? Th.Accent : Th.Muted;
            // A new Font is made only when the bold state changes, not on every refresh.
            if (l.Font.Bold != current) l.Font = new Font(ll.S("QYDf5DsRUZ4="), 9.75F, current ? FontStyle.Bold : FontStyle.Regular);
        }
        if (next == null) { bStep.Text = ll.S("U4nUqy1UcA=="); bStep.Enabled = false; lStepHint.Text = ll.S(""); }
        else { bStep.Text = next.Button; bStep.Enabled = next.Do != null; lStepHint.Text = next.Hint; }
    }

    void TakeFreeHelpers()
    {
        // The matches are copied with ToList first, so changes made during RoleChanged do not
        // disturb the loop.
        foreach (PoolRig r in rigs.Where(x => x.Trusted && x.Role == 0 && x.Mode == ll.S("eoDU+ztD") && (x.Master == string.Empty || x.Master == rigNameCache)).ToList())
        {
            r.Role = 1;
            RoleChanged(r, 0);
        }
    }

    void RemoveRigs()
    {
        // Selected rows are mapped to rigs by index, which assumes the grid rows follow the rigs
        // list order. Out-of-range rows are dropped.
        List<PoolRig> gone = gRigs.SelectedRows.Cast<DataGridViewRow>().Select(x => x.Index).Where(i => i >= 0 && i < rigs.Count).Select(i => rigs[i]).ToList();
        // With no full-row selection, the rig under the current cell is used.
        if (gone.Count == 0 && gRigs.CurrentCell != null && gRigs.CurrentCell.RowIndex < rigs.Count) gone.Add(rigs[gRigs.CurrentCell.RowIndex]);
        if (gone.Count == 0) { Status(ll.S(""), null); return; }
        // The key is read here on the UI thread, before the background calls use it.
        string key = tPoolKey.Text;
        bool hadRpc = gone.Any(x => x.Rpc != string.Empty);
        foreach (PoolRig r in gone)
        {
            rigs.Remove(r);
            if (r.Role == 1)
            {
                // Helpers being removed are told to release this rig in the background, with an
                // 8000 ms timeout; failures are ignored.
                Task.Factory.StartNew(() => { try { CallRig(r, key, ll.S("YIDU7j9CYQ=="), Who(), 8000); } catch { } });
            }
        }
        // The rpc endpoint list is rebuilt from the helpers left.
        rpcEndpoints = rigs.Where(x => x.Rpc != string.Empty && x.Role == 1).Select(x => x.Rpc).ToList();
        FillRigs();
        // The GPU list is refreshed only if a removed rig had an rpc endpoint.
        if (hadRpc) FindGpus(true);
        Status(ll.S("QIDV5ChUYPc=") + string.Join(ll.S("PsU="), gone.Select(x => x.Name).ToArray()) + ll.S("") + (gone.Any(x => x.Role == 1) ? ll.S("") : ll.S("PA==")), Th.Good);
        PoolLog(ll.S("") + string.Join(ll.S("PsU="), gone.Select(x => x.Name + ll.S("Mg==") + x.Ip).ToArray()));
    }

    void ApplyBandwidth()
    {
        // Works only on Windows; elsewhere it just warns.
        if (!Os.Win) { Status(ll.S("") , Th.Warn); return; }
        // The slider value indexes BwBits and BwNames; 0 builds arguments with no limit.
        int v = sBw.Value;
        string args = ll.S("") + (v > 0 ? ll.S("XIDU7j9CYXM=") + 50052 + ll.S("Msjs4yxecKPGGAJCgqzdDDZ8h9XMCEB0isjyAEOao/EWZQ==") + BwBits[v] + ll.S("") : string.Empty);
        if (MessageBox.Show(this, v > 0 ? ll.S("WoTG57ZDYHfaXCw=") + 50052 + ll.S("M+eU9G7GYLmsw15Uzaj670NglO/qDWJGgMOE53JDv7Yc") + BwNames[v] + ll.S("LeiyhlRmbbnOEidQ1r71Ay41icjlQVJoqI3hN0uQovYBMWqKyv4WF3q4wu4/Wo+mzRtmO7qp8UdWZI3a8nlAnqHRC2trn7D+Bh1HitjtM1hx9doePVWVte4ebg==") : ll.S("TNHb4H4="), ll.S("XoTawztDYA=="), MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        bBw.Enabled = false; bBw.Text = ll.S("U5XI5zdHFCQ=");
        Task.Factory.StartNew(() =>
        {
            // The command runs in the background, waits up to 60 s and yields -1 if it is still
            // running.
            Process p = Process.Start(new ProcessStartInfo(ll.S(""), ll.S("") + args + ll.S("MA==")) { Verb = ll.S("YJDW6i0="), UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
            p.WaitForExit(60000);
            return p.HasExited ? p.ExitCode : -1;
        })
        .ContinueWith(t => BeginInvoke((Action)(() =>
        {
            bBw.Enabled = true;
            // Exception is checked before Result, because Result rethrows for a faulted task.
            bool ok = t.Exception == null && t.Result == 0;
            // bwActive records the applied level only on exit code 0.
            if (ok) { bwActive = v; bwPending = false; bBw.Text = ll.S("U5XI5zdUYA=="); PoolLog(v > 0 ? ll.S("") + BwNames[v] + ll.S("") : ll.S("")); Status(v > 0 ? ll.S("WoDU+ztDd/fEEicDkazoTyNhyNbhEkAn") + BwNames[v] + ll.S("") : ll.S(""), Th.Good); }
            else { bBw.Text = ll.S("U5XI5ycRaL7HFCQ="); Status(ll.S("") + (t.Exception != null ? ll.S("KMU=") + t.Exception.InnerException.Message : ll.S("")), Th.Warn); }
        })));
    }
}
