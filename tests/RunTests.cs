// The Run page's jobs through the main window, against the stand-ins in stubs/llama.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class RunTests {
    /// <summary>
    /// stubs/llama is found four folders above the test binary's folder.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/llama"));
    static void Set(object o, string name, object v) { o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, v); }
    /// <summary>
    /// A card of 24 GB with 23 GB free and 1008 GB/s, the figure GpuBandwidth gives for this name.
    /// </summary>
    static Gpu Card(string id) { return new Gpu { Id = id, Name = "NVIDIA GeForce RTX 4090", TotalGB = 24, FreeGB = 23, BwGBs = 1008, Use = true }; }
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    // A main window with a model open and stubs/llama as the server folder. The model is opened without the
    // server folder box, since RefreshAll ends in UpdateSnap (MainForm.PoolMode.cs:287), which throws on its blank hidden keys.
    static MainForm Open(int experts = 0, bool gpus = false) {
        // The server box is taken off the form while OpenModel runs, then put back with its text
        // set to stubs/llama; when asked for, the two cards are in place and the lanes rebuilt
        // before the model is opened.
        var f = Ui.Open(); var box = Ui.Get<TextBox>(f, "tLlama");
        Set(f, "tLlama", null);
        if (gpus) { Ui.Get<List<Gpu>>(f, "gpus").AddRange(new[] { Card("CUDA0"), Card("CUDA1") }); Ui.Call(f, "RebuildLanes"); }
        Ui.Call(f, "OpenModel", GgufWriter.Model(8, experts).Save(Path.Combine(GgufWriter.Dir(), "m.gguf")), true);
        Set(f, "tLlama", box); box.Text = Stubs;
        return f;
    }
    /// <summary>
    /// Returns what the invoked method threw, or null when it returned normally; any other
    /// exception still propagates.
    /// </summary>
    static Exception Inner(Action a) { try { a(); return null; } catch (TargetInvocationException e) { return e.InnerException; } }

    [Fact]
    public void CommandLineForAPlan() {
        // The variable is cleared in finally so that later tests run without it.
        Environment.SetEnvironmentVariable("LLAMA_STUB_LACKS", "--mlock");
        try {
            using (var f = Open(4, true)) {
                var plan = f.Plan;
                // The plan must put core layers on both cards, 0 and 1.
                Assert.Equal(new[] { 0, 1 }, plan.Select(r => r.CoreAt).Distinct().OrderBy(x => x));
                plan[0].ExpAt = plan[1].ExpAt = -1;                                   // the experts of layers 0 and 1 in RAM
                Ui.Get<ComboBox>(f, "cLoad").SelectedIndex = 2;                       // asks for --mlock, which this build lacks
                Ui.Get<TextBox>(f, "tExtra").Text = "--bogus 'a b'";
                Ui.Call(f, "UpdateCommand");
                // Each flag is followed by its value, so every value is read at IndexOf(flag) + 1.
                var a = (List<string>)Ui.Call(f, "Args", false);
                string pat = (string)Ui.Call(f, "ExpPattern", 0);
                Assert.Equal(Ui.Get<ModelInfo>(f, "model").Path, a[a.IndexOf("-m") + 1]);
                Assert.Equal(Ui.Get<string>(f, "KvK"), a[a.IndexOf("-ctk") + 1]);
                Assert.Equal(Ui.Get<string>(f, "KvV"), a[a.IndexOf("-ctv") + 1]);
                Assert.Equal("CUDA0,CUDA1", a[a.IndexOf("-dev") + 1]);
                // -ts lists how many layers each card holds, so 5 and 3 layers would give 5,3.
                Assert.Equal(plan.Count(r => r.CoreAt == 0) + "," + plan.Count(r => r.CoreAt == 1), a[a.IndexOf("-ts") + 1]);
                Assert.Contains(@"blk\.(0|1)\." + pat + "=CPU", a);
                // The layers placed on CUDA1 are joined with | into one override pattern.
                Assert.Contains(@"blk\.(" + string.Join("|", plan.Where(r => r.CoreAt == 1).Select(r => r.Layer)) + @")\.=CUDA1", a);
                // The flag the build lacks is left out of the arguments and kept in droppedFlags,
                // and the shown command notes it as left out.
                Assert.DoesNotContain("--mlock", a);
                Assert.Equal(new[] { "--mlock" }, Ui.Get<List<string>>(f, "droppedFlags"));
                // The quotes group a b into one argument.
                Assert.Equal(new[] { "--bogus", "a b" }, a.Skip(a.Count - 2));           // the extra options stay as typed
                string cmd = Ui.Get<TextBox>(f, "tCmd").Text;
                Assert.StartsWith(Path.Combine(Stubs, "llama-server") + " -m ", cmd);
                Assert.Contains("'a b'", cmd); Assert.Contains("left out", cmd);
            }
        } finally { Environment.SetEnvironmentVariable("LLAMA_STUB_LACKS", null); }
    }

    [Fact]
    public void QuotedTokensReachAProgramIntactUnderMono() {
        var toks = new[] { @"blk\.(1|2)\.ffn_.*=CUDA0", "a b", "it's", "plain", "", "x\"y" };
        // Each token is quoted with Q and handed to printf, which prints every argument in
        // brackets; the output equals the tokens only if each arrives whole, so the empty token
        // must print as [] and the apostrophe and double quote must survive.
        var psi = new ProcessStartInfo("printf", "'[%s]' " + string.Join(" ", toks.Select(t => (string)typeof(MainForm).GetMethod("Q", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { t }))))
            { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi)) Assert.Equal(string.Concat(toks.Select(t => "[" + t + "]")), p.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void StartShowsTheCommandLineThenStopsAtTheLogsHiddenPattern() {
        using (var f = Open()) {
            var e = Inner(() => Ui.Call(f, "StartServer"));
            Assert.IsType<FormatException>(e);                                       // MainForm.LoadMap.cs:52 ReadPlacement's blank pattern
            // The command line reaches the log, and proc stays null.
            Assert.Contains("-m " + Ui.Get<ModelInfo>(f, "model").Path, Ui.Get<TextBox>(f, "tLog").Text);
            Assert.Null(Ui.Get<Process>(f, "proc"));                                 // no server started
        }
    }

    [Fact]
    public void StopEndsARunningServerAndTheTimingLineIsNotRead() {
        using (var f = Open()) {
            int port = FreePort(); var err = new List<string>();
            // The test starts the stub server itself on a free port, and gathers its error lines
            // under a lock because they arrive on another thread.
            var psi = new ProcessStartInfo(Path.Combine(Stubs, "llama-server"), "-m " + Ui.Get<ModelInfo>(f, "model").Path + " --port " + port)
                { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            var p = Process.Start(psi);
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) err.Add(e.Data); };
            p.BeginErrorReadLine();
            // The process is handed to the form with the buttons in their running state, as if the
            // form had started it.
            Set(f, "proc", p); Ui.Get<Button>(f, "bStop").Enabled = true; Ui.Get<Button>(f, "bStart").Enabled = false;
            // Up to 15 s is allowed for the server to reach its main loop.
            Ui.Until(() => { lock (err) return err.Any(l => l.Contains("starting the main loop")); }, 15000);
            lock (err) Assert.True(err.Any(l => l.Contains("starting the main loop")), string.Join("\n", err));
            using (var wc = new WebClient()) {
                // One chat request must be answered with a choices list.
                string ans = wc.UploadString("http://127.0.0.1:" + port + "/v1/chat/completions", "{\"messages\":[{\"role\":\"user\",\"content\":\"two words\"}]}");
                Assert.Contains("\"choices\"", ans);
            }
            Assert.True(Ui.Until(() => { lock (err) return err.Any(l => l.StartsWith("       eval time")); }), "timing");
            // The timing line starts with spaces, so it is matched after TrimStart.
            string timing; lock (err) timing = err.First(l => l.TrimStart().StartsWith("eval time"));
            Assert.IsType<FormatException>(Inner(() => Ui.Call(f, "Log", timing)));   // the speed is never read
            Assert.Equal("", Ui.Get<string>(f, "lastRealTps"));

            // Stop must end the process, set userStopped and return the buttons to their idle
            // state.
            Ui.Call(f, "ShowPage", 3); Ui.Get<Button>(f, "bStop").PerformClick();
            Assert.True(Ui.Until(() => p.HasExited), "exited");
            Assert.True(Ui.Get<bool>(f, "userStopped"), "stopped");
            Assert.True(Ui.Get<Button>(f, "bStart").Enabled, "start"); Assert.False(Ui.Get<Button>(f, "bStop").Enabled, "stop");
        }
    }

    [Fact]
    public void LoadReadoutCountsDotsLinesAndBytesRead() {
        using (var f = Open()) {
            string m = Ui.Get<ModelInfo>(f, "model").Path;
            // sh passes the model path as $0; the script reads the whole file, writes four dots
            // and a line to stderr, then sleeps 3 s so that it is still running when the counters
            // are read.
            var p = Process.Start(new ProcessStartInfo("sh", "-c 'cat \"$0\" >/dev/null; printf \"....\\nloaded\\n\" >&2; sleep 3' " + m)
                { UseShellExecute = false, RedirectStandardError = true });
            Set(f, "proc", p);
            // ModelLoadStart must set modelLoading; after ReadErr, the four dots must be counted
            // and the line must reach tLog.
            Ui.Call(f, "ModelLoadStart");
            Assert.True(Ui.Get<bool>(f, "modelLoading"));
            Ui.Call(f, "ReadErr", p);
            Assert.True(Ui.Until(() => Ui.Get<int>(f, "loadDots") == 4));
            Assert.True(Ui.Until(() => Ui.Get<TextBox>(f, "tLog").Text.Contains("loaded")));
            Ui.Call(f, "ProgressTick");
            // One tick must record at least the model's file size as read from disk.
            Assert.True(Ui.Get<double>(f, "diskReadLoad") >= new FileInfo(m).Length);
            // The script is still sleeping, so it is killed here.
            p.Kill(); p.WaitForExit();
        }
    }

    [Fact]
    public void ScriptRunsTheServerWithTheCommandLine() {
        using (var f = Open()) {
            // The script's name holds a space.
            string sh = Path.Combine(GgufWriter.Dir(), "run model.sh");
            Ui.Call(f, "WriteBat", sh);
            string text = File.ReadAllText(sh);
            // The script must use bare LF line ends and start with a sh shebang.
            Assert.DoesNotContain("\r", text); Assert.StartsWith("#!/bin/sh\n", text);
            var p = Process.Start(new ProcessStartInfo(sh) { UseShellExecute = false, RedirectStandardError = true });
            string err = p.StandardError.ReadToEnd(); p.WaitForExit();
            Assert.Equal(1, p.ExitCode);                                             // the KV type is a hidden literal (MainForm.UI.cs:186)
            Assert.Contains("Unsupported cache type: " + Ui.Get<string>(f, "KvK"), err);
        }
    }

    [Fact]
    public void SaveSetupWritesOneLineThatLoadCannotRead() {
        using (var f = Open()) {
            string cfg = Path.Combine(GgufWriter.Dir(), "setup.cfg");
            // Setting 9123 checks that the saved file writes the field as nPort=9123.
            var port = Ui.Get<NumericUpDown>(f, "nPort"); port.Value = 9123;
            Ui.Call(f, "SaveCfg", cfg);
            string text = File.ReadAllText(cfg);
            Assert.Contains("nPort=9123", text);
            Assert.DoesNotContain("\n", text);                                       // lines end in the hidden ll.S("H+8=") (Program.cs:30)
            port.Value = 8080;
            Assert.IsType<FormatException>(Inner(() => Ui.Call(f, "LoadCfg", cfg))); // its first-line pattern is blank (Program.cs:66)
            Assert.Equal(8080, port.Value);
        }
    }

    [Fact]
    public void QualityCheckComparesAllExpertsWithTheChosenNumber() {
        using (var f = Open(4)) {
            Ui.Get<ComboBox>(f, "cExperts").SelectedIndex = 3;                       // half of the 2 used experts
            Ui.Call(f, "QualityTest");                                               // the button of the (advanced) experts card
            var q = Ui.Get<Label>(f, "lQuality");
            // Up to 20 s is allowed, and on failure the message shows the label and button texts.
            Ui.Until(() => q.Text.StartsWith("Perplexity"), 20000);
            Assert.True(q.Text.StartsWith("Perplexity"), "quality: [" + q.Text + "] " + Ui.Get<Button>(f, "bQuality").Text);
            // The label gives the value with all 2 experts, then the value with 1 and the rise in
            // percent.
            Assert.Matches(@"with all 2 experts, [\d.]+ with 1 \(\+[\d.]+ %\)", q.Text);
            // qualityProc is cleared once the check ends.
            Assert.Null(Ui.Get<Process>(f, "qualityProc"));
        }
    }
}
