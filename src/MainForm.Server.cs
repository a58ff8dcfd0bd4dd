/*
 * Launches and supervises an external server process, and themes the form's controls. StartServer
 * runs its checks and then starts the process with redirected output. Each output line goes
 * through Log, which parses it for speed, readiness and error signals and stores them in fields.
 * The Exited handler reads those fields to choose between a self-fix, an error report, a watchdog
 * heal or a delayed restart through RestartModel, which calls StartServer again with auto set.
 * ApplyTheme walks the control tree and picks colours by control type, parent and Tag, and Named
 * gathers input controls by field name through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal partial class MainForm : Form {
    void Log(string s) {
        // Output lines arrive on a process thread, so Log re-posts itself to the UI thread and
        // returns. All field and control updates below then happen on the UI thread, in the order
        // they were posted.
        if (InvokeRequired) { BeginInvoke(new Action<string>(Log), s); return; }
        // Keeps the log box bounded by dropping the first 250,000 characters once it passes
        // 500,000, so the text stays between about 250,000 and 500,000 characters.
        if (tLog.TextLength > 500000) tLog.Text = tLog.Text.Substring(250000);
        tLog.AppendText(s + ll.S("H+8="));
        lastNews = DateTime.Now;
        ReadPlacement(s);
        ReadShelf(s);
        // argError and gpuErrDev are cleared in StartServer before each run, and the Exited
        // handler reads them after the run ends.
        if (Regex.IsMatch(s, ll.S(""), RegexOptions.IgnoreCase)) argError = s.Trim();
        Match gm = Regex.Match(s, ll.S(""));
        if (gm.Success) gpuErrDev = int.Parse(gm.Groups[1].Value);
        // Only the first matching branch applies. The earlier branches overwrite gpuFatal, while
        // the last one uses ?? and fills it only when nothing has set it yet.
        if (s.Contains(ll.S("QrHgqylQd/fJEj1Tn6X5C2Jigc/mQVVp+tjuIFOJvPAAMX2PnuULWGa+2OI/Rw==")))
            gpuFatal = ll.S("YpHA");
        else if (Regex.IsMatch(s, ll.S(""), RegexOptions.IgnoreCase))
            gpuFatal = ll.S("");
        else if (s.Contains(ll.S("fIqY4DtDarLGXTlOl675TytmyNr4AF1ru8/sNg==")))
            gpuFatal = ll.S("");
        else if (Regex.IsMatch(s, ll.S(""), RegexOptions.IgnoreCase))
            gpuFatal = gpuFatal ?? ll.S("fYrV");
        SelfFixLine(s);
        if (xrTimer != null) XrayLine(s);
        Match m = Regex.Match(s, ll.S(""));
        // A speed match counts only when the line also contains one marker and lacks the other.
        if (m.Success && s.Contains(ll.S("d5PZ535FbbrP")) && !s.Contains(ll.S("YpfX5i5F"))) {
            lastRealTps = m.Groups[1].Value;
            double realTps;
            // The lastRawTps > 0.01 test keeps the division away from zero. The realTps > 0 test
            // stops a parsed zero or a negative value from being stored.
            if (model != null && lastRawTps > 0.01 && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out realTps) && realTps > 0) {
                // The calibration factor is real speed divided by raw speed, clamped to 0.02..5.0
                // and keyed by model file name. For example, 12 / 8 gives 1.5, and 0.01 / 10 gives
                // 0.001, which is clamped to 0.02. Entries are then removed from the start of the
                // key enumeration until 40 remain.
                calib[Path.GetFileName(model.Path)] = Math.Max(0.02, Math.Min(5.0, realTps / lastRawTps));
                while (calib.Count > 40) calib.Remove(calib.Keys.First());
            }
            MarkSync(); RefreshAll();
        }
        if (m.Success && s.Contains(ll.S("d5PZ535FbbrP")) && !s.Contains(ll.S("YpfX5i5F")))
            Status(ll.S("QIDZ535CdLLPGWoD") + m.Groups[1].Value + ll.S("") + lSpeedBig.Text + ll.S("Ow=="), Th.Good);
        // A readiness line resets autoRestarts, so the three-try limit counts only exits in a row
        // with no successful load between them. Every other line goes to LoadPhase.
        if (s.Contains(ll.S("")) || s.Contains(ll.S(""))) { autoRestarts = 0; ModelReady(); }
        else LoadPhase(s);
        if (s.Contains(ll.S("")) || s.Contains(ll.S("")))
            Status(ll.S("") + tHost.Text + ll.S("KA==") + nPort.Value, Th.Good);
        if (s.Contains(ll.S("")) || s.Contains(ll.S("")))
            Status(ll.S(""), Th.Bad);
    }

    void StartServer() { StartServer(false); }

    /// <summary>
    /// When auto is true the call comes from the restart timer. No dialogs are shown, and the
    /// self-fix counters, autoRestarts and the log are kept. The CUDA preflight, NetOptimize and
    /// stability prompt are skipped.
    /// </summary>
    void StartServer(bool auto) {
        if (!File.Exists(Server)) {
            if (!auto) { MessageBox.Show(this, ll.S("")); ShowPage(0); }
            return;
        }
        if (!File.Exists(tModel.Text)) {
            if (!auto) { MessageBox.Show(this, ll.S("")); ShowPage(0); }
            return;
        }
        if (proc != null && !proc.HasExited) {
            if (!auto) MessageBox.Show(this, ll.S(""));
            return;
        }
        // The fit check runs once per start. Its continuation sets fitChecked only for the
        // duration of the re-entrant call and resets it in finally, so the next start checks
        // again. Console mode skips the check.
        if (!fitChecked && !kConsole.Checked && FitTool() != null) {
            if (!auto) { selfFixes = 0; fixNotes.Clear(); }
            FitCheckThen(() => { fitChecked = true; try { StartServer(auto); } finally { fitChecked = false; } });
            return;
        }
        if (!auto && FitTool() == null) { selfFixes = 0; fixNotes.Clear(); }
        if (!auto && lastVerdict.StartsWith(ll.S("RYzU535fa6M="))
            && MessageBox.Show(this, ll.S(""), ll.S("XoTawztDYA=="),
               MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        if (!auto && !CudaPreflightOk()) return;
        // When NeedPrime is true, the start is deferred until PrimeHelpers calls back.
        if (NeedPrime()) { PrimeHelpers(() => StartServer(auto)); return; }
        if (!auto) NetOptimize();
        List<string> issues = auto ? new List<string>() : StabilityIssues();
        if (issues.Count > 0 && MessageBox.Show(this, ll.S("")
               + string.Join(ll.S("H++1gXMR"), issues.ToArray()) + ll.S(""), ll.S("XoTawztDYA=="),
               MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        userStopped = false;
        if (!auto) autoRestarts = 0;
        shelfSeen = "";
        // Clears the signals that Log parses, so the Exited handler sees only this run's errors.
        argError = null; gpuFatal = null; gpuErrDev = -1;
        NotReady(ll.S(""), Th.Accent);
        if (droppedFlags.Count > 0)
            PoolLog(ll.S("") + (llamaBuild > 0 ? ll.S("Moc=") + llamaBuild : "") + ll.S("MoHX7i0RarjeXTtNmb68GypwhZK0QQ==") + string.Join(ll.S("PsU="), droppedFlags.ToArray()) + ll.S(""));
        SaveCfg(Path.Combine(CfgDir, ll.S("77nM7j1C")));
        // Console mode writes a script and opens it in a terminal. No process is tracked, so none
        // of the exit handling or auto-restart below applies.
        if (kConsole.Checked) {
            string bat = Path.Combine(CfgDir, Os.Win ? ll.S("YJDW1DJQd6OEHzFX") : ll.S(""));
            WriteBat(bat);
            if (Os.Terminal(bat, tLlama.Text)) Status(ll.S(""));
            else Status(ll.S(""), Th.Bad);
            return;
        }
        if (!auto) tLog.Clear();
        foreach (string f in issues) Log(ll.S("") + f + ll.S("Tw=="));
        Log(ll.S("") + CommandLine(true)); Log("");
        runCmd = CommandLine(false) + ll.S("bg==") + Server;
        ProcessStartInfo psi = new ProcessStartInfo(Server, CommandLine(false).Trim());
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        // Standard output is read line by line through BeginOutputReadLine into Log. Standard
        // error is handed to ReadErr after the start.
        psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
        psi.WorkingDirectory = tLlama.Text;
        psi.StandardOutputEncoding = Encoding.UTF8; psi.StandardErrorEncoding = Encoding.UTF8;
        string rocmBin = RocmBin();
        Rocm.Apply(psi, rocmBin); Os.Libs(psi, tLlama.Text);
        if (rocmBin != null) Log(ll.S("") + rocmBin);
        else if (Rocm.Needed(tLlama.Text)) Log(ll.S(""));
        Process pr = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Releases the previous run's process only if it has exited, before the field is replaced.
        if (proc != null && proc.HasExited) proc.Dispose();     // the last run's handles
        proc = pr;
        pr.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
            if (e.Data != null) Log(e.Data);
        };
        pr.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { };
        pr.Exited += delegate(object sender, EventArgs e) {
            // Exited is raised off the UI thread, so the handler is posted back to it. ExitCode
            // may throw, and in that case the preset placeholder text stays.
            BeginInvoke(new Action(delegate {
                string ec = ll.S("LQ==");
                try { ec = pr.ExitCode.ToString(); } catch { }
                // A restart may already have installed a newer process. Events from the old one
                // are ignored so they cannot reset the new run's state.
                if (proc != pr) return;                     // superseded by a newer run
                Log(ll.S("") + ec + ll.S("Tw=="));
                NotReady(userStopped ? ll.S("QZHX+y5UYA==") : ll.S("QZHX+y5UYPeHXT5Mgun9ATFijcnnD1M="), userStopped ? Th.Muted : Th.Bad);
                XrayStop();
                bStart.Enabled = true; bStop.Enabled = false;
                UpdateSnap();
                if (modelLoading) { modelLoading = false; ProgressDone(ll.S("") + ec + ll.S(""), Th.Bad, true); }
                else runBar.Set(0, ll.S("QZHX+y5UYA=="));
                // Precedence is self-fix, then argument error, then GPU fatal, then watchdog heal,
                // then local auto-restart. userStopped and restarting block the self-fix and both
                // restart paths.
                if (!userStopped && !restarting && TrySelfFix(ec)) return;  // patched and relaunched
                if (argError != null && !userStopped) {
                    Status(ll.S("") + argError + ll.S(""), Th.Bad);
                    PoolLog(ll.S("") + argError + ll.S(""));
                } else if (gpuFatal != null && !userStopped) {
                    string ge = GpuFatalText();
                    Status(ge, Th.Bad);
                    Log(ll.S("SanZ6RZUdrP3XQ==") + ge);
                    PoolLog(ge);
                } else if (!userStopped && !restarting && tier >= 1 && kAutoRestart != null && kAutoRestart.Checked && rpcEndpoints.Count > 0 && IsMaster && kWatch != null && kWatch.Checked && !watchBusy) {
                    Status(ll.S("") + ec + ll.S(""), Th.Warn);
                    healPending = true;
                    Watchdog();
                } else if (!userStopped && !restarting && tier >= 1 && kAutoRestart != null && kAutoRestart.Checked) {
                    // Up to three restarts happen, each 5000 ms after the exit. The fourth exit in
                    // a row shows a failure instead. A manual start or a readiness line resets the
                    // count.
                    if (autoRestarts < 3) {
                        autoRestarts++;
                        Status(ll.S("") + ec + ll.S("") + autoRestarts + ll.S("Moreq20YKvmE"), Th.Warn);
                        RestartModel(ll.S("") + ec + ll.S("Ow=="), 5000);
                    } else Status(ll.S(""), Th.Bad);
                }
            }));
        };
        try {
            proc.Start(); proc.BeginOutputReadLine(); ReadErr(pr);
            bStart.Enabled = false; bStop.Enabled = true;
            Status(ll.S(""));
            UpdateSnap();
            ModelLoadStart();
            XrayStart();
        } catch (Exception ex) {
            // proc is cleared on a failed start so later calls do not treat the unstarted process
            // as the current one.
            Log(ll.S("UYrN5zoRarjeXSNXl7voVWI=") + ex.Message); proc = null; pr.Dispose();
        }
    }

    void StopServer() {
        // Set before Kill so that the Exited handler takes the stopped path and starts no self-fix
        // or restart.
        userStopped = true;
        if (modelLoading) { modelLoading = false; ProgressDone(ll.S("QZHX+y5UYA=="), Th.Muted, true); }
        try {
            if (proc != null && !proc.HasExited) { proc.Kill(); proc.WaitForExit(5000); }
        } catch { }
        bStart.Enabled = true; bStop.Enabled = false;
        Status(ll.S("QZHX+y5UYPk="));
    }

    /// <summary>
    /// restarting stays true while the old process is killed, so its Exited handler does not
    /// restart it too. The timer waits at least 500 ms, 3000 by default, then clears the flag and
    /// starts with auto set.
    /// </summary>
    void RestartModel(string why, int delayMs = 3000) {
        if (kConsole.Checked) { Status(ll.S(""), Th.Warn); return; }
        Log(ll.S("") + why + ll.S("Tw=="));
        PoolLog(ll.S("") + why);
        restarting = true;
        try { if (proc != null && !proc.HasExited) { proc.Kill(); proc.WaitForExit(5000); } } catch { }
        System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer();
        tm.Interval = Math.Max(500, delayMs);
        tm.Tick += delegate(object sender, EventArgs e) {
            tm.Stop(); tm.Dispose();
            restarting = false;
            // A stop during the wait sets userStopped, which cancels the pending restart.
            if (!userStopped) StartServer(true);
        };
        tm.Start();
    }

    void ApplyTheme() {
        BackColor = Th.Bg; nav.BackColor = Th.Bg;
        bTheme.Text = Th.Dark ? ll.S("Xozf4yoRabjOGA==") : ll.S("VoTK4H5ca7PP");
        ApplyTheme(this);
        // The button for the current page gets the normal text colour and the others get the muted
        // colour.
        for (int i = 0; i < navButtons.Count; i++) {
            navButtons[i].BackColor = Th.Bg;
            navButtons[i].ForeColor = (i == page) ? Th.Text : Th.Muted;
            navButtons[i].FlatAppearance.MouseOverBackColor = Th.Hover;
        }
        if (lStatus.Tag as string == ll.S("c4bb7jBF")) lStatus.ForeColor = Th.Accent;
        lFootPro.LinkColor = Th.Brand2; lFootPro.ActiveLinkColor = Th.Brand1; lFootPro.BackColor = Th.Card;
        if (sCtx != null) sCtx.Fill = Th.Brand2;
        nav.Invalidate(); Invalidate(true);
    }

    /// <summary>
    /// Recurses through the children. Header controls and controls with the unstyled tag are
    /// skipped. Backgrounds follow the parent: card colour inside cards and lanes, page colour
    /// elsewhere.
    /// </summary>
    void ApplyTheme(Control root) {
        foreach (Control c in root.Controls) {
            if (c == header || c == bTheme || c == chip || c == bGoPro || c == lFootPro) continue;
            string tag = c.Tag as string;
            if (tag == ll.S("YIDZ7yc=")) continue;            // unstyled (scopes)
            if (c is CardPanel) c.BackColor = Th.Card;
            else if (c is Lane) c.BackColor = Th.Bg;
            else if (c is Panel) c.BackColor = (tag == ll.S("cYTK7w==")) ? Th.Card : (root is CardPanel ? Th.Card : Th.Bg);
            else if (c is Label) {
                c.BackColor = (root is CardPanel || root is Lane || (root.Tag as string) == ll.S("cYTK7w==")) ? Th.Card : Th.Bg;
                if (tag != ll.S("dIzA7jo=")) c.ForeColor = (tag == ll.S("f5DM7jo=")) ? Th.Muted : (tag == ll.S("c4bb7jBF")) ? Th.Accent : Th.Text;
            }
            else if (c is TextBox) {
                if (tag == ll.S("forf")) continue;            // shelf grid, styled separately
                c.BackColor = ((TextBox)c).ReadOnly ? (root is CardPanel ? Th.Card : Th.Bg) : Th.Input;
                c.ForeColor = Th.Text;
                if (c == tCmd) c.BackColor = Th.Input;
            }
            else if (c is NumericUpDown || c is ComboBox) { c.BackColor = Th.Input; c.ForeColor = Th.Text; }
            else if (c is RadioButton && tag == ll.S("")) StyleChip((RadioButton)c);
            else if (c is CheckBox || c is RadioButton) { c.ForeColor = Th.Text; c.BackColor = (root is CardPanel) ? Th.Card : Th.Bg; }
            else if (c is Button) {
                Button b = (Button)c;
                // A button with the primary tag is drawn as primary only while it is enabled. When
                // disabled it falls back to input colours with muted text.
                bool primary = tag == ll.S("YpfR5j9DfQ==") && b.Enabled;
                b.BackColor = primary ? Th.Accent : Th.Input;
                b.ForeColor = primary ? Color.White : (b.Enabled ? Th.Text : Th.Muted);
                b.FlatAppearance.BorderColor = primary ? Th.Accent : Th.Border;
                b.FlatAppearance.MouseOverBackColor = primary ? Th.Mix(Th.Accent, Color.White, .15) : Th.Hover;
            }
            else if (c is DataGridView) {
                DataGridView g = (DataGridView)c;
                g.BackgroundColor = Th.Card; g.GridColor = Th.Border;
                g.DefaultCellStyle.BackColor = Th.Card; g.DefaultCellStyle.ForeColor = Th.Text;
                g.DefaultCellStyle.SelectionBackColor = Th.Mix(Th.Card, Th.Accent, .30); g.DefaultCellStyle.SelectionForeColor = Th.Text;
                g.ColumnHeadersDefaultCellStyle.BackColor = Th.Bg; g.ColumnHeadersDefaultCellStyle.ForeColor = Th.Muted;
                g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Th.Bg;
            }
            if (c is Slider) c.BackColor = (root is CardPanel || root is Lane) ? Th.Card : Th.Bg;
            // Children of NumericUpDown and DataGridView are not visited, so their inner parts
            // keep the colours set here.
            if (c.HasChildren && !(c is NumericUpDown) && !(c is DataGridView)) ApplyTheme(c);
            c.Invalidate();
        }
        // Runs after the child loop and overrides the colour that the parent's Panel rule gave
        // this panel.
        if (root is Panel && (root.Tag as string) == ll.S("YoTf7g==")) root.BackColor = Th.Bg;
    }

    Dictionary<string, Control> Named() {
        Dictionary<string, Control> d = new Dictionary<string, Control>();
        // Reads the private instance fields of the runtime type. Only fields whose type exactly
        // matches one of the five listed types are kept, so subclasses are excluded.
        foreach (FieldInfo f in GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)) {
            if (f.FieldType != typeof(TextBox) && f.FieldType != typeof(NumericUpDown) && f.FieldType != typeof(ComboBox)
                && f.FieldType != typeof(CheckBox) && f.FieldType != typeof(RadioButton)) continue;
            // Fields with any of these names are left out of the result.
            if (new[]{ll.S(""),ll.S(""),ll.S("ZqTI4hVUfQ=="),ll.S(""),ll.S("ZrXX5DJ6Ya4="),ll.S("ZqTW+ClUdg=="),
                      ll.S(""),ll.S("ZrXK5DNBcA=="),ll.S(""),ll.S("cavR6AxUdQ=="),ll.S("cavR6AZXYaU="),ll.S(""),ll.S(""),
                      ll.S("caHK6jhFQLLc"),ll.S("carN/wlZYaXP"),ll.S("cajV+yxebpPPCw==")}.Contains(f.Name)) continue;
            Control cc = f.GetValue(this) as Control;
            // Fields that hold null are skipped. The dictionary is keyed by field name.
            if (cc != null) d[f.Name] = cc;
        }
        return d;
    }
}
