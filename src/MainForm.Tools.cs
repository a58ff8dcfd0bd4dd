/*
 * Connects dialogs, background checks and server output handling to the main form. Server output
 * lines pass through SelfFixLine, which records a pending fix token and a GPU fault marker. When
 * the server exits, TrySelfFix consumes that token, changes one setting and restarts after a
 * delay, with at most two such restarts. Before a start, FitCheckThen runs a fit tool off the UI
 * thread on a trimmed copy of the launch arguments. FitResult then compares each device's reported
 * need with its free memory, lowering context for up to four rounds before asking the user.
 * WatchBuild polls a build output folder every five seconds and adopts it as the runtime once its
 * expected files appear.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

partial class MainForm : Form
{
    /// <summary>
    /// Dispatches on kind. The first recognised kind hands off to SetPrismLlama and returns before
    /// the save. The second fills tRocm and reruns RocmCheck and FindGpus. Any other kind is a
    /// plain runtime folder: it is stored in normalLlama while llamaSwitched is set, leaving tLlama
    /// untouched, or else written to tLlama followed by a GPU rescan.
    /// </summary>
    internal void UseRuntime(string kind, string dir)
    {
        if (kind == ll.S("YpfR+DM=")) { SetPrismLlama(dir); return; }
        if (kind == ll.S("YIrb5g=="))
        {
            tRocm.Text = dir;
            RocmCheck(true);
            FindGpus(true);
            Status(ll.S("JAbx9Q==") + dir, Th.Good);
        }
        else if (llamaSwitched)
        {
            normalLlama = dir;
            Status(ll.S("xQLl/xJAeOjSV6CbmfieNOT+O9ygimOWmXW5s+JSnw==") + dir + ll.S("NdGxy2c51yMsF5vbyMYpTBOCVpYUpIHFRA=="), Th.Good);
        }
        else
        {
            tLlama.Text = dir;
            FindGpus(true);
            Status(ll.S("qjD+RJ4Gdeqe7n5Ehu7v+/qH/XikHXmatLArHbgiJw==") + dir, Th.Good);
        }
        // Every branch except the first reaches this save, which writes the same config file that
        // RememberModelsFolder and BuildTick write.
        SaveCfg(Path.Combine(CfgDir, ll.S("SivyQ5hPEfG3Fx1krUy1l8RY")));
    }

    internal void ShowModels()
    {
        // ShowModels and ShowTools open the same ModelsForm, and the second constructor argument
        // selects the tools mode. The using block disposes the form after the modal dialog closes.
        using (var f = new ModelsForm(this, false)) f.ShowDialog(this);
    }

    internal void ShowTools()
    {
        using (var f = new ModelsForm(this, true)) f.ShowDialog(this);
    }

    internal void ToolReady(string name, string dir)
    {
        // Opens the finished tool's folder for the user before reporting it.
        Os.Open(dir);
        Status(name + ll.S("949f1s9BKwPfH3FvvnnZTqBkkAldiDI9T6H8CA==") + dir + ll.S("NdGxy2c51yMsF5vbyMYpTBOCVpYUpIHFRA=="), Th.Good);
    }

    internal void UseDownloadedModel(string path)
    {
        OpenModel(path, false);
        Status(ll.S("qjD+RJ4Gdeqe7n5EltSV8zyT3h1O8g==") + Path.GetFileName(path) + ll.S("MsiY+yxUd6SKPCVXmeTsAyN2jZvhExRgtY30PAapoP4RIDiCyr8="), Th.Good);
    }

    /// <summary>
    /// Returns the full path of the fit executable inside the tLlama folder. It returns null when
    /// the file is absent or the folder text makes Path.Combine throw, and null makes FitCheckThen
    /// skip the check and start directly.
    /// </summary>
    string FitTool()
    {
        try
        {
            string s = Path.Combine(tLlama.Text, Os.Exe(ll.S("3tmBASHeDbg=")));
            return File.Exists(s) ? s : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Inspects one server output line. The if-else chain is ordered, so only the first matching
    /// pattern sets pendingFix for this line. A later line can overwrite it, so the last match
    /// before the process exits is the one TrySelfFix acts on. The card-id capture and fault note
    /// further down run for every line, whichever branch matched.
    /// </summary>
    void SelfFixLine(string s)
    {
        if (Regex.IsMatch(s, ll.S("85LMVHaVberZ3Oj0jeR1G9YgEuDNXaUmLu0Qnfs1VwPuNeYDPUia4Ix2LM3AZVbQ0UsQEmcUQGKEScTTnp/C4T/URIh3rK3H"), RegexOptions.IgnoreCase))
        { pendingFix = ll.S("eZOV7StdaA=="); }
        else if (s.Contains(ll.S("dord+H5fa6OKDiVThqbuG2Jxgd3oBEZitNmgGA==")) && s.Contains(ll.S("8bbXQ3E=")))
        { pendingFix = ll.S("eZOV7StdaA=="); }
        else if (s.Contains(ll.S("8bbXQ3E=")) || Regex.IsMatch(s, ll.S("snr5WT0Tu4vIXP3XcVeuuWwNHC5NN52E8d5kFg78YeR3WUNOxvueaQ0qplbkS0Nufa/MG1R8wEUwQFrlv6l23oAVZA3AeyLS"), RegexOptions.IgnoreCase))
        { pendingFix = ll.S("YZXU4iocaLbTGCI="); }
        else if (s.Contains(ll.S("inCk9pNij43x7TEV")))
        { pendingFix = ll.S("dISV6itFaw=="); }
        else if (Regex.IsMatch(s, ll.S("kVW0vg4h8Co7uHgyAEtRJaUjjbhSG1eus6aeMltlMz48I1VatcaPvJOCispyWXcM547/96uwWFuRojowzlb6OC4AHzjGxnc3j"))) { pendingFix = ll.S("4ImL+mxuaeanTsOpUcsikY1sILA=") + Regex.Match(s, ll.S("wETed+M91Tn42Q6DLg9N2gsKbKxVW8KdKcLXHRZZL7IGVA4F7Be0wXCCraWghJggSQ==")).Groups[1].Value; gpuFatal = gpuFatal ?? ll.S("VKCku7yQfzc="); }
        else if (Regex.IsMatch(s, ll.S("1sA20ei8t8faOvF2SI7/N8nGlSajhVmmYseWYLJPHvipuU5jsn9L/PBXpV1+AzybMxnuTTjNOk5FiuyXqQ3igO2AiNXz7xyDQlzUAw7u2XKWpBgMIMAyBA=="))) { pendingFix = ll.S("4ImL+mxuaeanTsOpUcsikY1sILA=") + Regex.Match(s, ll.S("qlAxR1gMWbMKBACF3p/+HEeG5OHGiHaW8ywwWo8elRygsl1zza5Y+fGH1XIZEmKI")).Groups[2].Value; gpuFatal = gpuFatal ?? ll.S("VKCku7yQfzc="); }
        else if (gpuFatal == ll.S("fYrV") && pendingFix == null) pendingFix = ll.S("fYrV");

        // faCard keeps the last card id captured from any line, so a note produced by a later line
        // can still name the card.
        Match faCardM = Regex.Match(s, ll.S("t7xqrfKQN+YWeDaaO6fVFiLuMgdY+x5Dk4l0FsGlQzfsEEbJIRsYfGkmI9X1Fzb5SfYXO1kgCN+5wHcuxNE+KBjiINb6IgVv"), RegexOptions.IgnoreCase);
        if (faCardM.Success) faCard = faCardM.Groups[1].Value;
        if (Regex.IsMatch(s, ll.S("yQCCDj1/qhZtcbeAZsvfD8aaw8DfzxPppXYIN/we9sqSx1/Em0YZpDqKMnIJmLKkR66SdQEoRiMa6BKq"), RegexOptions.IgnoreCase))
        {
            // The note names the card from gpus when its id is known, otherwise uses the raw
            // captured text, otherwise a fixed placeholder. fixNotes holds each distinct note
            // once, so repeated lines log it only the first time.
            var fa = gpus.FirstOrDefault(x => x.Id == faCard);
            string note = ll.S("E1K5lUJ1ZffpQQgO3g==") + (fa != null ? ShortGpu(fa.Name) + ll.S("Ms0=") + fa.Id + ll.S("Ow==") : faCard != string.Empty ? faCard : ll.S("fYvdqzFXJK7FCCIDlajuCzE=")) + ll.S("yJBptBtGPm6Zih/LTqTFZkWBXPUnXtA9AuQCwsucr+Yfib5t");
            if (!fixNotes.Contains(note))
            {
                fixNotes.Add(note);
                Log(ll.S("SanZ6RZUdrP3XQ==") + note);
            }
        }
    }

    /// <summary>
    /// Returns true when it has handled the failure. pendingFix is cleared before any check, so a
    /// token is never applied twice, and nothing is done after a user stop.
    /// </summary>
    bool TrySelfFix(string exitCode)
    {
        string fix = pendingFix; pendingFix = null;
        if (fix == null || userStopped) return false;
        // Device-specific tokens only report the device, taking the text after the first ten
        // characters as its id. They return true without restarting and do not count toward
        // selfFixes.
        if (fix.StartsWith(ll.S("4ImL+mxuaeanTsOpUcsikbZVf4QE87EtP/GukLWOk/0=")))
        {
            string dev = fix.Substring(10);
            string m = ll.S("qjD+RJ4Gdeqe7oVGlMr+Yl0B") + dev + ll.S("JQsQrvBWONHTvF4gtswZNgFxLw==");
            Status(m, Th.Bad);
            Log(ll.S("SanZ6RZUdrP3XQ==") + m);
            return true;
        }
        // Caps automatic restarts at two. selfFixes is incremented only further down, after a
        // setting has actually changed.
        if (selfFixes >= 2) return false;

        string msg = null;
        // Each setting fix returns false when the control is already in its target state, so a
        // failure that recurs after the change is not retried with the same fix.
        if (fix == ll.S("eZOV7StdaA==")) { if (rKvFull.Checked) return false; loading = true; rKvFull.Checked = true; loading = false; msg = ll.S("yOSgvdMeX2+JR6BlQpCp1g=="); }
        else if (fix == ll.S("YZXU4iocaLbTGCI=")) { if (rSplitLayer.Checked) return false; loading = true; rSplitLayer.Checked = true; loading = false; msg = ll.S("yOOkvNMrXG6RbbY="); }
        else if (fix == ll.S("dISV6itFaw==")) { if (cFlash.SelectedIndex == 0) return false; cFlash.SelectedIndex = 0; msg = ll.S("yOOkvNMrXG6RbbY="); }
        else if (fix == ll.S("fYrV"))
        {
            // Lowers context by one slider step but never below the step holding 8192. For
            // example, with 8192 at index 3 and the slider at 5, the slider moves to 4. At 3 or
            // below there is nothing to lower, so the fix is refused.
            int i8k = Array.IndexOf(CtxSteps, 8192);
            if (sCtx.Value > i8k)
            {
                int oldCtx = CtxValue;
                loading = true;
                sCtx.Value = Math.Max(i8k, sCtx.Value - 1);
                lCtx.Text = CtxText();
                loading = false;
                AutoPlaceKeepUser();
                msg = ll.S("ut3lu6kYXzfZTM1k4YPZXfEH") + Kstr(oldCtx) + ll.S("NdGxy2c51yMsF5vbyMYpTBOCVpYUpIHFRA==") + Kstr(CtxValue) + ll.S("CcpE6P/Np/cacG9yTSDPGmg=");
            }
            else return false;
        }
        else return false;

        selfFixes++;
        // Clearing gpuFatal and argError lets the restarted run report its own errors instead of
        // inheriting these.
        gpuFatal = null; argError = null;
        Status(msg, Th.Warn);
        Log(ll.S("qIywMaUHAyrKWgECh9g=") + msg);
        PoolLog(msg);
        UpdateCommand();
        // A one-shot timer fires after 1.5 seconds and disposes itself on its first tick. It
        // starts the server only if there is no process or the old one has exited, so a run
        // started meanwhile is left alone.
        Timer t = new Timer { Interval = 1500 };
        t.Tick += delegate { t.Stop(); t.Dispose(); if (proc == null || proc.HasExited) StartServer(true); };
        t.Start();
        return true;
    }

    /// <summary>
    /// Runs go immediately when there is no fit tool, a remote device is in use, or no model is
    /// loaded. Otherwise it copies the launch arguments and keeps only flags the tool lists in its
    /// help, or every flag when that list is unavailable. One specific flag is always dropped, and
    /// a dropped flag's value goes with it: [A, 1, B, 2], where the tool does not know B, gives [A,
    /// 1].
    /// </summary>
    void FitCheckThen(Action go)
    {
        string tool = FitTool();
        if (tool == null || AnyRemote || model == null) { go(); return; }

        var flags = FitFlags(tool);
        var argl = new System.Collections.Generic.List<string>(Args(true));
        var keep = new System.Collections.Generic.List<string>();
        for (int i = 0; i < argl.Count; i++)
        {
            bool isFlag = argl[i].StartsWith(ll.S("Pw==")) && !Regex.IsMatch(argl[i], ll.S("zu105D0wOVFF6tYOH/W/iItnjL29sAQVFb8="));
            // A non-flag token is kept only once something has already been kept. Stray values
            // before the first kept flag are discarded, while those after it pass through
            // unchanged.
            if (!isFlag) { if (keep.Count > 0) keep.Add(argl[i]); continue; }
            // The following token counts as this flag's value when it does not start with the flag
            // prefix or matches this second pattern. It is then kept or skipped together with the
            // flag.
            bool next = i + 1 < argl.Count && (!argl[i + 1].StartsWith(ll.S("Pw==")) || Regex.IsMatch(argl[i + 1], ll.S("mYAiBMCvlovpyFF2WYwgBMCvluDpyQ==")));
            if (argl[i] == ll.S("765IdggoLkA=") || (flags != null && !flags.Contains(argl[i]))) { if (next) i++; }
            else { keep.Add(argl[i]); if (next) { keep.Add(argl[i + 1]); i++; } }
        }
        // Ensures the tool sees the current context by appending the flag that carries CtxValue
        // when the filtered list lacks it. Two more fixed tokens follow, and each token passes
        // through Q before joining.
        if (!keep.Contains(ll.S("P4Y="))) { keep.Add(ll.S("P4Y=")); keep.Add(CtxValue.ToString()); }
        keep.Add(ll.S("P8je4iocdKXDEyQ="));
        keep.Add(ll.S("fYs="));
        string args = string.Join(ll.S("Mg=="), keep.Select(Q).ToArray());
        string dir = tLlama.Text, rb = RocmBin();
        Status(ll.S("qLL6y3ZJZNfVGAQJ/vJWHPl8aKewVBrtOR3vvv3n7BO/5gY="), Th.Accent);
        // The tool runs on a background thread in the tLlama folder with a 90-second limit.
        // BeginInvoke hands the output back to the UI thread for FitResult, so go runs there.
        var th = new Thread(delegate ()
        {
            string o = Hw.Shell(tool, args, dir, 90000, rb);
            BeginInvoke((Action)delegate { FitResult(o, go); });
        }) { IsBackground = true };
        th.Start();
    }

    void FitResult(string o, Action go)
    {
        // Builds a per-device total by summing three numbers from each matching output line,
        // parsed with the invariant culture. A repeated device id keeps the last line's sum. When
        // nothing matches, the check is skipped and go runs.
        var paged = new System.Collections.Generic.Dictionary<string, double>();
        foreach (Match m in Regex.Matches(o ?? string.Empty, ll.S("eo+ddsVKMcYpEl9HVmLOGS5VBrXWUsW2l+4AeZjENJ+mGh7WYe+pVTb1"))) paged[m.Groups[1].Value] = double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) + double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) + double.Parse(m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
        if (paged.Count == 0) { Log(ll.S("SanZ6RZUdrP3XTxPl6T9QSFlmJz9QVlit8LyKgaapPoRLjiM3+cBF2SykOI4Wouq0FVgeoDh+wteaJKT6jVNkrOLGztuzu23Rx1jl9f7KEZssogMJ1Wc59YMIluDy+h4QSW33BBxVJur814=")); fitRounds = 0; go(); return; }

        var over = new System.Collections.Generic.List<string>();
        var note = new System.Collections.Generic.List<string>();
        // Only local devices not of the excluded kind are compared. Totals are treated as
        // megabytes against FreeGB times 1024, less a 256 MB margin. With 8 GB free the limit is
        // 7936, so a need of 8000 is over.
        foreach (Gpu g in Used().Where(x => !x.Remote && x.Kind != ll.S("UbXt")))
        {
            double need;
            if (!paged.TryGetValue(g.Id, out need)) continue;
            double freeMb = g.FreeGB * 1024;
            note.Add(g.Id + ll.S("Mg==") + (need / 1024).ToString(ll.S("IsuI")) + ll.S("Moreqw==") + g.FreeGB.ToString(ll.S("IsuI")) + ll.S("MqL6"));
            if (need > freeMb - 256)
                over.Add(g.Id + ll.S("Movd7jpCJA==") + (need / 1024).ToString(ll.S("IsuI")) + ll.S("MqL6p35ZZaSK") + g.FreeGB.ToString(ll.S("IsuI")) + ll.S("UYCwuWk+9hiCV/nZDfr2yw=="));
        }
        // With every device in budget, the summary is logged and fitRounds is reset before go
        // runs.
        if (over.Count == 0) { Log(ll.S("pVN2VA2zRKie") + string.Join(ll.S("PsU="), note.ToArray()) + ll.S("O8s=")); fitRounds = 0; go(); return; }

        int i8k = Array.IndexOf(CtxSteps, 8192);
        // Up to four times, lowers context by one step, never below the 8192 step, and reruns the
        // whole check through another background run. fitRounds carries the count between rounds.
        if (fitRounds < 4 && sCtx.Value > i8k)
        {
            fitRounds++;
            int old = CtxValue;
            loading = true; sCtx.Value = Math.Max(i8k, sCtx.Value - 1); lCtx.Text = CtxText(); loading = false;
            AutoPlaceKeepUser();
            Log(ll.S("qEmscWpXbQOpQ16uXj") + string.Join(ll.S("KcU="), over.ToArray()) + ll.S("FlpZMrJ/WF8X4hVTRmcDpdupdgo=") + Kstr(old) + ll.S("NdGxy2c51yMsF5vbyMYpTBOCVpYUpIHFRA==") + Kstr(CtxValue) + ll.S("t2Tk6RZ0/9+MFE+N5JbjqwaedMg="));
            FitCheckThen(go);
            return;
        }
        // When rounds or context are used up, fitRounds is reset and the user decides. OK starts
        // anyway, and Cancel only sets a warning status.
        fitRounds = 0;
        if (MessageBox.Show(this, ll.S("qLD8oBQcDujhUF7GD0mfkDLMlpECVjd6yjKD/I4q97Qs6kwesIV/wRLqbRZCs1bgzJBOsKLFJam0iS0SIuoe7QdJnaybeKTV+Z5nBZ4OfBlcho7KUg==") + string.Join(ll.S("IkSGRpls2gaPQA=="), over.ToArray()) + ll.S("KJ2Pc2IsZSuGyEpcbWtxOenFk/1CMjKUYdx8UsDTbFzDlK00lewn3F6oIIR368IIkb/nRss4/wnRjZThWBDmLCYu6QOqPRxdgxc="), ll.S("XoTawztDYA=="), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
            go();
        else
            Status(ll.S("sr6C3xFudZvYHScG/PBWHIgnb8TaSQ=="), Th.Warn);
    }

    /// <summary>
    /// Caches the tool's flag list under a key made of its path plus last-write ticks, so the help
    /// output is re-read only when the executable changes. A list of fewer than 30 flags is cached
    /// as null, which makes FitCheckThen keep every flag except the one it always drops. An
    /// exception returns null without touching the cache.
    /// </summary>
    System.Collections.Generic.HashSet<string> FitFlags(string tool)
    {
        try
        {
            string key = tool + ll.S("bg==") + new FileInfo(tool).LastWriteTimeUtc.Ticks;
            if (key == fitFlagsFor) return fitFlags;
            string o = Hw.Shell(tool, ll.S("P8jQ7jJB"), tLlama.Text, 30000, RocmBin());
            var set = new System.Collections.Generic.HashSet<string>(Regex.Matches(o ?? string.Empty, ll.S("6tjHQ4tEMcZXTAZh+Rr/rP2mKTj2tFFU98+HlKRTVNCGpLwtSSZ+71Oix8Y7tsIKrONSfU3WWQ==")).Cast<Match>().Select(m => m.Groups[1].Value));
            fitFlags = set.Count >= 30 ? set : null;
            fitFlagsFor = key;
            return fitFlags;
        }
        catch { return null; }
    }

    internal void ShowBuild()
    {
        // Hardware detection runs under a wait cursor. If it throws, hw stays null and the build
        // form still opens. An empty buildFolder falls back to LlamaBuild.Default.
        Runtimes.Hardware hw = null;
        Cursor = Cursors.WaitCursor;
        try { hw = Runtimes.Detect(); } catch { } finally { Cursor = Cursors.Default; }
        using (var f = new BuildForm(this, hw, buildFolder != string.Empty ? buildFolder : LlamaBuild.Default)) f.ShowDialog(this);
    }

    internal void WatchBuild(string outDir, string kind)
    {
        // Remembers the output folder, and its parent as the next build folder. The timer is
        // created once and reused across builds.
        buildWatchDir = outDir;
        buildFolder = Path.GetDirectoryName(outDir);
        Status(ll.S("UJDR5zpYarCKETxCm6iyDDJlyNLgQV1zqY3vJEjZu/YcIXecnrlVByfpgKM7QJK61hA7MsDh2AZYRYXB4nlfiLvRGyN7guTjBR15l5brJQ9rodseIkfUsPIILjOPzassEmG3xRt/"), Th.Accent);
        if (buildWatch == null)
        {
            buildWatch = new Timer { Interval = 5000 };
            buildWatch.Tick += delegate { BuildTick(); };
        }
        buildWatch.Start();
    }

    void BuildTick()
    {
        // An empty buildWatchDir means nothing is being watched. A failure marker file in the
        // folder stops the watch with an error. The folder is adopted only when both expected
        // files exist, and buildWatchDir is cleared first so it is handed over once.
        if (buildWatchDir == string.Empty) { buildWatch.Stop(); return; }
        if (File.Exists(Path.Combine(buildWatchDir, ll.S("9fdv2K4kOWtgKg==")))) { buildWatch.Stop(); Status(ll.S("qLb34yZ9I+e7SEEzyrmSBWixiJgm4E8TMiPMR0tDFEjUftEt6+yJ0GyeyAMW2P/mWbtznX+8/tA="), Th.Bad); buildWatchDir = string.Empty; return; }
        if (File.Exists(Path.Combine(buildWatchDir, ll.S("/ee71A==")))
            && File.Exists(Path.Combine(buildWatchDir, Os.Exe(ll.S("/Y+s5A==")))))
        {
            buildWatch.Stop();
            string dir = buildWatchDir; buildWatchDir = string.Empty;
            UseRuntime(ll.S("fonZ5j8="), dir);
            Status(ll.S("eZ+33YtKOjbgBRATh8n7tZshjbaLdUhixUk3u4hvImcTBoozVYtfdhl9LCw9Jj6q0jI=") + dir, Th.Good);
            SaveCfg(Path.Combine(CfgDir, ll.S("SivyQ5hPEfG3Fx1krUy1l8RY")));
        }
    }

    internal void ShowFinder(string start = null)
    {
        using (var f = new ModelFinderForm(this, start)) f.ShowDialog(this);
    }

    /// <summary>
    /// Any tier of 1 or above counts as licensed.
    /// </summary>
    internal bool Licensed { get { return tier >= 1; } }

    internal string ModelsFolder()
    {
        // Prefers the remembered folder. Otherwise it uses the folder two levels above the current
        // model file, so C:\m\org\x.gguf gives C:\m, and otherwise a fixed folder under the user
        // profile. Path errors from the model text fall through to that last choice.
        if (modelsFolder != string.Empty) return modelsFolder;
        try
        {
            if (File.Exists(tModel.Text)) return Path.GetDirectoryName(Path.GetDirectoryName(tModel.Text));
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ll.S("XoTawztDYPfHEjRGmro="));
    }

    internal void RememberModelsFolder(string d)
    {
        modelsFolder = d;
        SaveCfg(Path.Combine(CfgDir, ll.S("SivyQ5hPEfG3Fx1krUy1l8RY")));
    }

    internal int FitLevel(long bytes, out Color c)
    {
        // Classifies FitHint's text by prefix, in order: the first prefix gives 0, the next 1 and
        // the next 2. An empty hint gives -1 and any other text gives 3. c is whatever colour
        // FitHint chose.
        string h = FitHint(bytes, out c);
        return h.StartsWith(ll.S("gqjY5A==")) ? 0 : h.StartsWith(ll.S("dIzM+H5YavftLQVQ1uK8PQNY")) || h.StartsWith(ll.S("gqjY5A==")) ? 1 : h.StartsWith(ll.S("dIzM+H5earvT")) ? 2 : h == string.Empty ? -1 : 3;
    }

    internal void FitCaps(out double vram, out double ram)
    {
        // vram sums TotalGB over used devices of one kind. ram is system memory less 2 GB, floored
        // at 0, plus the TotalGB of used remote devices not of that kind. For example, 32 GB with
        // one 16 GB remote device gives 46.
        double swap;
        Hw.Ram(out swap, out ram);
        vram = gpus.Where(x => x.Use && x.Kind == ll.S("VbXt")).Sum(x => x.TotalGB);
        ram = Math.Max(0, ram - 2) + gpus.Where(x => x.Use && x.Remote && x.Kind != ll.S("VbXt")).Sum(x => x.TotalGB);
    }

    internal string PcSummary()
    {
        double vram, ram; FitCaps(out vram, out ram);
        // Summarises the FitCaps totals with a card count, adding a suffix when there is more than
        // one card. With no cards, a fixed text replaces the GPU part.
        int cards = gpus.Count(x => x.Use && x.Kind == ll.S("VbXt"));
        return ll.S("qTf/dQba") + (cards > 0 ? vram.ToString(ll.S("Ig==")) + ll.S("zg==") + cards + ll.S("dHMOKW+XP+Q=") + (cards == 1 ? string.Empty : ll.S("YQ==")) : ll.S("Uyi8OjyDMg==")) + ll.S("H+8=") + ram.ToString(ll.S("Ig==")) + ll.S("EUI5");
    }

    internal void ModelFromFinder(string path, bool needsPrism)
    {
        // Loads the file like any download, then switches to page 1 and replaces the status,
        // appending an extra note when needsPrism is set.
        UseDownloadedModel(path);
        ShowPage(1);
        Status(ll.S("qjD+RJ4Gdeqe7n5EltSV8zyT3h1O8g==") + Path.GetFileName(path) + ll.S("PMXo+TtCd/f5CTFRgunrByd7yMLhFBN1v43yNkedtbE=") + (needsPrism ? ll.S("NdGxy2c51yMsF5vbyMYpTBOCVpYUpIHFHBU5x1v3Ej/9xAKw8y7pJJ9y1GNKci1OyKnBRhlOqrW8ak9VdRsZkGjNFRYUo+jMq9UrHQ==") : string.Empty), Th.Good);
    }
}
