// The Setup and Place pages' jobs through the main window, as the program joins them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Tests open a main window through Ui.Open, reach private fields and methods by reflection, and
/// check the layer plan, lanes and labels that the window derives from small models written by
/// GgufWriter.
/// </summary>
public class SetupPlaceTests {
    /// <summary>
    /// GetField returns null when the runtime type has no private instance field of that name, so a
    /// misspelt name surfaces here as a NullReferenceException.
    /// </summary>
    static void Set(object o, string name, object v) { o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, v); }
    // MainForm.PoolMode.cs:287 (UpdateSnap, run by every RefreshAll) adds several blank hidden keys to one dictionary and throws;
    // it returns early without a server folder box, so these tests take that box away.
    static MainForm Open() { var f = Ui.Open(); Set(f, "tLlama", null); return f; }
    /// <summary>
    /// The tests expect 4 entries for Dense() and 6 for the three-part split, and read each entry's
    /// CoreAt as its location.
    /// </summary>
    static List<LayerPlan> Plan(MainForm f) { return f.Plan; }
    /// <summary>
    /// Returns the path from Save, which the tests pass to OpenModel; any positive expert count
    /// writes moe.gguf instead of dense.gguf.
    /// </summary>
    static string Dense(int layers = 4, int experts = 0) { return GgufWriter.Model(layers, experts).Save(Path.Combine(GgufWriter.Dir(), experts > 0 ? "moe.gguf" : "dense.gguf")); }
    /// <summary>
    /// Use = true makes the card eligible for layers; 24 GB total with 23 free is what the fit
    /// levels below are measured against.
    /// </summary>
    static Gpu Card(string id) { return new Gpu { Id = id, Name = "NVIDIA GeForce RTX 4090", TotalGB = 24, FreeGB = 23, BwGBs = 1008, Use = true }; }

    [Fact]
    public void OpenModelDescribesItAndPlacesItInRamWithoutGpus() {
        using (var f = Open()) {
            // With no GPU in the list every layer lands on location -1, which the later tests show
            // is RAM; the drive is -2.
            Ui.Call(f, "OpenModel", Dense(), true);
            var m = Ui.Get<ModelInfo>(f, "model");
            Assert.Equal(4, m.Layers);
            Assert.Contains("llama", Ui.Get<Label>(f, "lModelHead").Text);
            Assert.Contains("4 layers", Ui.Get<Label>(f, "lModelBody").Text);
            // A single-file model shows one row in gParts; the three-part split shows three.
            Assert.Equal(1, Ui.Get<DataGridView>(f, "gParts").Rows.Count);
            Assert.Equal(4, Plan(f).Count);
            Assert.All(Plan(f), r => Assert.Equal(-1, r.CoreAt));
            Assert.True(Ui.Get<double>(f, "lastTps") > 0);
            Assert.Equal(2, Ui.Get<List<Lane>>(f, "lanes").Count);               // RAM and the drive
            Assert.True(Ui.Get<double>(f, "ramTotal") > 0);                        // the host was scanned on the way
            Assert.Contains("tokens/s", Ui.Get<Label>(f, "lStatus").Text);

            // A text file with a .gguf name must be refused without replacing the open model: the
            // status explains it and model still holds the same ModelInfo object.
            string junk = Path.Combine(GgufWriter.Dir(), "junk.gguf"); File.WriteAllText(junk, "hello");
            Ui.Call(f, "OpenModel", junk, true);
            Assert.StartsWith("Not a GGUF model", Ui.Get<Label>(f, "lStatus").Text);
            Assert.Same(m, Ui.Get<ModelInfo>(f, "model"));
        }
    }

    [Fact]
    public void FindGpusWithTheStandInStopsAtTheHiddenServerName() {
        // Ui.Open is used directly so the server folder box stays; its text is the stubs/llama
        // folder four levels above the build output.
        using (var f = Ui.Open()) {
            Ui.Get<TextBox>(f, "tLlama").Text = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/llama"));
            Ui.Call(f, "FindGpus", true);                                           // MainForm.SetupPage.cs: Os.Exe(ll.S("")) names no program
            // The failure is reported in the status colour, with no GPU rows added.
            Assert.Equal(Th.Bad, Ui.Get<Label>(f, "lStatus").ForeColor);
            Assert.Equal(0, Ui.Get<DataGridView>(f, "gGpu").Rows.Count);
        }
    }

    [Fact]
    public void TwoGpusShareTheLayersAndRpcDevicesAreMarkedRemote() {
        using (var f = Open()) {
            var gpus = Ui.Get<List<Gpu>>(f, "gpus");
            // Cards go straight into the private list, so RebuildLanes must run before OpenModel
            // for the plan to use them; two cards raise the lanes from two to four.
            gpus.Add(Card("CUDA0")); gpus.Add(Card("CUDA1"));
            Ui.Call(f, "RebuildLanes");
            Ui.Call(f, "OpenModel", Dense(8), true);
            Assert.Equal(4, Ui.Get<List<Lane>>(f, "lanes").Count);
            // The eight layers of Dense(8) use both card indices, 0 and 1, and no other location.
            Assert.Equal(new[] { 0, 1 }, Plan(f).Select(r => r.CoreAt).Distinct().OrderBy(x => x));
            var board = Ui.Get<RigBoard>(f, "placeBoard");
            // Board locations list the cards by index, then RAM as -1 and the drive as -2.
            Assert.Equal(new[] { 0, 1, -1, -2 }, board.Locs);
            Assert.True(board.NeedHeight() > 60);
            Assert.NotEmpty(Ui.Get<PoolMap>(f, "placeMap").Stops);

            // MapRemote pairs each endpoint in rpcEndpoints with the card whose Id wraps it in
            // RPC[...], setting Remote and Host there and leaving the local cards alone.
            Ui.Get<List<string>>(f, "rpcEndpoints").Add("10.0.0.5:50052");
            gpus.Add(new Gpu { Id = "RPC[10.0.0.5:50052]", Name = "RPC[10.0.0.5:50052]", TotalGB = 16, FreeGB = 15, BwGBs = 40, Use = true });
            Ui.Call(f, "MapRemote");
            Assert.True(gpus[2].Remote); Assert.Equal("10.0.0.5:50052", gpus[2].Host); Assert.False(gpus[0].Remote);
            var visits = (List<KeyValuePair<string, int>>)Ui.Call(f, "WordVisits", gpus, -1);
            Assert.Empty(visits);                                                   // no layer there yet
        }
    }

    [Fact]
    public void ScanHostAndTheDriveTest() {
        using (var f = Open()) {
            Ui.Call(f, "ScanHost");
            Assert.True(Ui.Get<int>(f, "cores") > 0);
            // nKeepRam ends between 6 and 16 on any host the test runs on.
            Assert.InRange(Ui.Get<NumericUpDown>(f, "nKeepRam").Value, 6, 16);
            Ui.Call(f, "OpenModel", Dense(), true);
            // The model is opened first; afterwards lDrive starts with "Drive: " and nDiskBw holds
            // a positive value.
            Ui.Call(f, "MeasureDisk");
            Assert.StartsWith("Drive: ", Ui.Get<Label>(f, "lDrive").Text);
            Assert.True(Ui.Get<NumericUpDown>(f, "nDiskBw").Value > 0);
        }
    }

    [Fact]
    public void SplitModelListsItsPartsAndMtpPicksTheDraft() {
        using (var f = Open()) {
            // Split writes "big" as three part files and returns their paths; opening the first
            // part lists all three in gParts and plans six layers.
            var parts = GgufWriter.Split(GgufWriter.Dir(), "big", 3);
            Ui.Call(f, "OpenModel", parts[0], true);
            Assert.Equal(3, Ui.Get<DataGridView>(f, "gParts").Rows.Count);
            Assert.Equal(6, Plan(f).Count);
            // The check uses at least three rather than exactly three, so other files in the same
            // folder do not break it.
            Assert.True(Ui.Get<DataGridView>(f, "gFiles").Rows.Count >= 3);
            Ui.Call(f, "UseMtp", true);
            Assert.Equal(1, Ui.Get<ComboBox>(f, "cSpec").SelectedIndex);
            Ui.Call(f, "UseMtp", false);
            Assert.Equal(0, Ui.Get<ComboBox>(f, "cSpec").SelectedIndex);
        }
    }

    [Fact]
    public void ContextKvGoalAndLaneSlidersChangeThePlan() {
        using (var f = Open()) {
            Ui.Call(f, "OpenModel", Dense(), true);
            var ctx = Ui.Get<Slider>(f, "sCtx");
            // The slider's value is an index into the listed lengths, so 32768 is index 6.
            Assert.Equal(Array.IndexOf(new[] { 512, 1024, 2048, 4096, 8192, 16384, 32768 }, 32768), ctx.Value);   // trained length, no GPU: up to 32K
            long kv = Plan(f)[0].Kv;
            // Index 3 is 4096, an eighth of 32768, so the first layer's Kv must drop; Pump(20)
            // lets the window handle the change before Plan is read.
            ctx.Value = 3; Ui.Pump(20);
            Assert.True(Plan(f)[0].Kv < kv);
            kv = Plan(f)[0].Kv;
            // Each step is compared with the value just before it, so the quarter KV option must
            // shrink Kv further on top of the shorter context.
            Ui.Get<RadioButton>(f, "rKvQuarter").Checked = true; Ui.Pump(20);
            Assert.True(Plan(f)[0].Kv < kv);
            Ui.Get<RadioButton>(f, "rSave").Checked = true; Ui.Pump(20);
            Assert.All(Plan(f), r => Assert.Equal(-1, r.CoreAt));
            // lanes[0] is the RAM lane, the first of the two lanes a GPU-less window has.
            var ram = Ui.Get<List<Lane>>(f, "lanes")[0];
            ram.SCore.Value = 1; Ui.Pump(20);                                       // three layers off RAM: to the drive
            Assert.Equal(3, Plan(f).Count(r => r.CoreAt == -2));
            Assert.True(Ui.Get<double>(f, "lastTps") > 0);
        }
    }

    [Fact]
    public void LayerWindowMovesALayerAndSavedPlanRestoresOne() {
        using (var f = Open()) {
            Ui.Call(f, "OpenModel", Dense(), true);
            using (var w = new LayerWindow(f)) {
                w.Show(); Ui.Pump(50);
                // Row index is the layer and column 3 its location name; the plan shows the edit
                // once the bar's first button is clicked: layer 2 at -2, the rest at -1.
                var grid = w.Controls.OfType<DataGridView>().Single();
                grid.Rows[2].Cells[3].Value = f.LocNames().Last();                  // the drive
                var bar = w.Controls.OfType<Panel>().Single();
                Assert.All(bar.Controls.OfType<Button>(), b => Assert.InRange(b.Right, 100, w.ClientSize.Width));   // both buttons inside the window
                bar.Controls.OfType<Button>().First().PerformClick();
            }
            Assert.Equal(new[] { -1, -1, -2, -1 }, Plan(f).Select(r => r.CoreAt));
            // A manual move sets customOrder.
            Assert.True(Ui.Get<bool>(f, "customOrder"));
            Ui.Call(f, "ApplySavedPlan", "-2;x;-2,-2;-1,-1;-2,-2;-1,-1");
            Assert.Equal(new[] { -2, -1, -2, -1 }, Plan(f).Select(r => r.CoreAt));
            Assert.Equal(-2, Ui.Get<int>(f, "tablesAt"));
        }
    }

    [Fact]
    public void QuantizeWindowMakesASmallerCopyThatOpens() {
        using (var f = Open()) {
            Ui.Call(f, "ShowQuantize");                                             // no model open: said, no window
            Assert.StartsWith("Open a model first", Ui.Get<Label>(f, "lStatus").Text);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), w => w.Text.StartsWith("Quantize"));
            // The -F16 suffix lets the window propose a name with the type swapped in:
            // tiny-F16.gguf becomes tiny-Q4_K_M.gguf by default and tiny-Q2_K.gguf after choosing
            // Q2_K.
            Ui.Call(f, "OpenModel", GgufWriter.Model(4).Save(Path.Combine(GgufWriter.Dir(), "tiny-F16.gguf")), true);
            var m = Ui.Get<ModelInfo>(f, "model");
            var box = new TextBox { Text = GgufWriter.Dir() }; Set(f, "tLlama", box);   // a server folder without the tool
            Ui.Call(f, "ShowQuantize");
            // The quantize window is a separate form, found in Application.OpenForms by a title
            // that includes the model's file name.
            using (var w = Application.OpenForms.Cast<Form>().Single(x => x.Text == "Quantize tiny-F16.gguf")) {
                var type = w.Controls.OfType<ComboBox>().Single(); var dst = w.Controls.OfType<TextBox>().First(); var res = w.Controls.OfType<Label>().Single();
                var go = w.Controls.OfType<Button>().Single();
                Assert.Equal(Path.Combine(Path.GetDirectoryName(m.Path), "tiny-Q4_K_M.gguf"), dst.Text);
                go.PerformClick();
                Assert.StartsWith("The server folder has no llama-quantize", res.Text);
                // Pointing the same box at the stubs folder lets the open window run again without
                // reopening it.
                box.Text = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/llama"));
                type.SelectedItem = "Q2_K";
                Assert.EndsWith("tiny-Q2_K.gguf", dst.Text);
                go.PerformClick();
                // The run finishes in the background, so the test waits up to 20 s for the result
                // ending in "MiB)"; the last text box then holds the tool output, which names a
                // layer-3 tensor.
                Assert.True(Ui.Until(() => res.Text.EndsWith("MiB)"), 20000), res.Text);
                Assert.Contains("blk.3.ffn_down.weight", w.Controls.OfType<TextBox>().Last().Text);
                // The box is removed again before OpenModel, for the reason given at Open above.
                Set(f, "tLlama", null);
                Ui.Call(f, "OpenModel", dst.Text, true);
                var q = Ui.Get<ModelInfo>(f, "model");
                Assert.Equal(new[] { m.Layers, m.Tensors.Count }, new[] { q.Layers, q.Tensors.Count });
                // Integer bounds: an original of 1000 bytes allows a copy of 1 to 750 bytes.
                Assert.InRange(q.Bytes, 1, m.Bytes * 3 / 4);
            }
        }
    }

    [Fact]
    public void ExpertsCardChangesTheMoeEstimate() {
        using (var f = Open()) {
            // Four layers with 8 experts each; every plan row's expert share exceeds its core
            // share.
            Ui.Call(f, "OpenModel", Dense(4, 8), true);
            Assert.True(Ui.Get<ModelInfo>(f, "model").IsMoE);
            Assert.All(Plan(f), r => Assert.True(r.Experts > r.Core));
            double tps = Ui.Get<double>(f, "lastTps");
            Ui.Get<ComboBox>(f, "cExperts").SelectedIndex = 3;                    // half the experts per token
            // RefreshAll recomputes the estimate from the new choice, and fewer experts per token
            // must raise lastTps.
            Ui.Call(f, "RefreshAll");
            Assert.True(Ui.Get<double>(f, "lastTps") > tps);
            Assert.StartsWith("1", Ui.Get<Label>(f, "lExpertsInfo").Text);
        }
    }

    [Fact]
    public void PlacementWhenRamRunsShortGoesToTheDrive() {
        using (var f = Open()) {
            Ui.Call(f, "OpenModel", Dense(), true);
            // With ramTotal shrunk to almost nothing and no RAM kept back, AutoPlace must move at
            // least three of the four layers to the drive.
            Set(f, "ramTotal", 0.0005);
            Ui.Get<NumericUpDown>(f, "nKeepRam").Value = 0;
            Ui.Call(f, "AutoPlace");
            Assert.True(Plan(f).Count(r => r.CoreAt == -2) >= 3);
        }
    }

    [Fact]
    public void FitHintLevels() {
        using (var f = Open()) {
            Ui.Get<List<Gpu>>(f, "gpus").Add(Card("CUDA0"));
            // Invoke copies out-parameter results back into the argument array, so a[0] and a[1]
            // come back filled.
            var a = new object[] { 0.0, 0.0 }; Ui.Call(f, "FitCaps", a);
            double vram = (double)a[0], ram = (double)a[1], G = 1073741824.0;
            // Sizes are converted from GB to bytes with 1 GB = 1073741824; for example, 4 GB is
            // 4294967296 bytes.
            Func<double, int> level = gb => { var x = new object[] { (long)(gb * G), Color.Empty }; return (int)Ui.Call(f, "FitLevel", x); };
            // The level rises with size: 0 bytes gives -1, 4 GB gives 0, VRAM plus half the RAM
            // gives 1, 1.5 times both gives 2, and 3 times both gives 3.
            Assert.Equal(-1, level(0));
            Assert.Equal(0, level(4));
            Assert.Equal(1, level(vram + ram / 2));
            Assert.Equal(2, level((vram + ram) * 1.5));
            Assert.Equal(3, level((vram + ram) * 3));
            // FitHint gives the Good colour for the same 4 GB that FitLevel scores 0.
            Color c; f.FitHint((long)(4 * G), out c); Assert.Equal(Th.Good, c);
        }
    }
}
