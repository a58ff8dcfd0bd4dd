// The Cards page's jobs through the main window: find the cards, the CUDA check, get a server build, build it myself, ECC, paid buttons.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Each test opens the main window through Ui and reaches its private members by name, so renaming
/// a field or method the tests use breaks them.
/// </summary>
public class CardsTests {
    /// <summary>
    /// Four levels up from the test binary's folder leads to stubs/llama, the stub server and stub
    /// nvidia-smi used below.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/llama"));
    /// <summary>
    /// Each call makes a new, uniquely named folder under the temp path. The tests do not delete
    /// these folders.
    /// </summary>
    static string Temp() { string d = Path.Combine(Path.GetTempPath(), "mh-cards-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    // Runs act on the first open form of type T while the main window shows it modally.
    static void OnDialog<T>(Action<T> act) where T : Form {
        // The timer runs on the UI thread. The modal ShowDialog keeps pumping messages, so the
        // ticks still fire while the dialog is open and can act on it.
        var t = new System.Windows.Forms.Timer { Interval = 50 };
        t.Tick += delegate {
            var d = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
            if (d == null) return;
            t.Stop();
            // The dialog is closed even when act throws, so the modal call in the test returns.
            try { act(d); } finally { if (!d.IsDisposed) d.Close(); }
        };
        t.Start();
    }

    [Fact]
    public void FindCardsListsTheDisplayDevicesOfSysAndTheNvidiaSmiCards() {
        // Expected rows: the PCI addresses whose class begins with 0x03 (the PCI
        // display-controller class), sorted by address.
        var sys = Directory.GetDirectories("/sys/bus/pci/devices").Where(d => File.ReadAllText(Path.Combine(d, "class")).StartsWith("0x03")).Select(Path.GetFileName).OrderBy(x => x).ToList();
        using (var f = Ui.Open()) {
            Ui.Get<TextBox>(f, "tLlama").Text = Stubs;
            var grid = Ui.Get<DataGridView>(f, "cardGrid");
            Ui.Call(f, "FindCards");
            // Column 4 holds the PCI address first, followed by a space.
            Assert.Equal(sys, grid.Rows.Cast<DataGridViewRow>().Select(r => ((string)r.Cells[4].Value).Split(' ')[0]));
            // Each device reaches the stub as name|description|two numbers, with devices separated
            // by ';'. The fourth field, 23500, is expected to show as 23.5 GB.
            Environment.SetEnvironmentVariable("LLAMA_STUB_DEVICES", "CUDA0|NVIDIA GeForce RTX 4090|24080|23500;Vulkan0|AMD Radeon RX 7900 XTX|24560|24000");
            try { Ui.Call(f, "FindCards"); } finally { Environment.SetEnvironmentVariable("LLAMA_STUB_DEVICES", null); }
            // The CUDA device adds one row unless sysfs already lists 0000:01:00.0, in which case
            // it joins that row. The Vulkan device adds no row.
            Assert.Equal(sys.Count + (sys.Contains("0000:01:00.0") ? 0 : 1), grid.Rows.Count);
            var nv = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "NVIDIA GeForce RTX 4090");
            // The PCI address and the vendor-id pair shown for the CUDA device come from the stub,
            // not from this machine.
            Assert.StartsWith("0000:01:00.0  [10de:", (string)nv.Cells[4].Value);
            Assert.EndsWith("23.5 GB", (string)nv.Cells[4].Value);
            // The compute capability 8.9 is stored on the gpuList entry that matches by PCI
            // address.
            Assert.Equal(8.9, Ui.Get<List<GpuEntry>>(f, "gpuList").Single(g => g.Pci == "0000:01:00.0").Cc);
        }
    }

    [Fact]
    public void CudaCheckComparesTheDriversCudaWithTheBuilds() {
        string dir = Temp(), path = Environment.GetEnvironmentVariable("PATH");
        // A fake library: the ELF magic number, then NUL-separated names of major version 12
        // libraries. The check is expected to report BuildCuda as "12" from it.
        File.WriteAllBytes(Path.Combine(dir, "libggml-cuda.so"), Encoding.ASCII.GetBytes("\x7f" + "ELF\0libcublas.so.12\0libcudart.so.12\0"));
        // The stubs go first on PATH, using the Unix ':' separator, so their nvidia-smi is found
        // before any real one.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
        try {
            using (var f = Ui.Open()) {
                Ui.Get<TextBox>(f, "tLlama").Text = dir;
                var l = Ui.Get<Label>(f, "lCudaInfo");
                Ui.Call(f, "DoCudaCheck");
                // Without LLAMA_STUB_DEVICES no card is reported, and the label turns to the bad
                // colour.
                Assert.False(Ui.Get<CudaCheck.Info>(f, "cudaInfo").Nvidia);
                Assert.Equal(Th.Bad, l.ForeColor);
                Environment.SetEnvironmentVariable("LLAMA_STUB_DEVICES", "CUDA0|NVIDIA GeForce RTX 3090|24576|24000");
                // Driver CUDA 11.8 is below the build's 12, so Fits is false. Later, 12.4 reaches
                // 12 and Fits turns true.
                Environment.SetEnvironmentVariable("LLAMA_STUB_CUDA", "11.8");
                Ui.Call(f, "DoCudaCheck");
                var i = Ui.Get<CudaCheck.Info>(f, "cudaInfo");
                Assert.True(i.Nvidia && i.CudaBuild && !i.Fits);
                Assert.Equal("550.54.14", i.Driver); Assert.Equal("12", i.BuildCuda);
                Assert.Contains("too old", l.Text);
                Environment.SetEnvironmentVariable("LLAMA_STUB_CUDA", "12.4");
                Ui.Call(f, "DoCudaCheck");
                Assert.True(Ui.Get<CudaCheck.Info>(f, "cudaInfo").Fits);
                Assert.Equal(Th.Good, l.ForeColor);
            }
        } finally {
            // PATH and both stub variables are restored in finally, so later tests in the same
            // process do not see them.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("LLAMA_STUB_DEVICES", null); Environment.SetEnvironmentVariable("LLAMA_STUB_CUDA", null);
        }
    }

    /// <summary>
    /// Builds in memory a zip with llama-stub/llama-server and llama-stub/nvidia-smi, copied from
    /// the stubs folder.
    /// </summary>
    static byte[] Package() {
        using (var ms = new MemoryStream()) {
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
                foreach (string n in new[] { "llama-server", "nvidia-smi" }) {
                    // The high 16 bits of ExternalAttributes carry the Unix mode (0x81ED is octal
                    // 100755). The unpacker must keep it, or the --version call at the end cannot
                    // run the server.
                    var e = z.CreateEntry("llama-stub/" + n); e.ExternalAttributes = 0x81ED << 16;   // a file, rwxr-xr-x
                    using (var s = e.Open()) { var b = File.ReadAllBytes(Path.Combine(Stubs, n)); s.Write(b, 0, b.Length); }
                }
            // ToArray runs after the ZipArchive is disposed, since the archive's central directory
            // is only written on dispose.
            return ms.ToArray();
        }
    }

    [Fact]
    public void GetAServerBuildListsWhatFitsChecksTheDownloadUnpacksAndUsesIt() {
        byte[] zip = Package();
        // Lowercase hex without dashes, in the same form the package list gives.
        string sha = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(zip)).Replace("-", "").ToLowerInvariant();
        // Binding port 0 gets a free port from the system. The listener is then stopped, so
        // HttpListener can take the port.
        var tl = new TcpListener(IPAddress.Loopback, 0); tl.Start(); int port = ((IPEndPoint)tl.LocalEndpoint).Port; tl.Stop();
        // Three entries: stub-cuda, which should be hidden on a machine with no matching card;
        // stub-bad, whose sha256 differs from the zip's; and stub-cpu, which is correct.
        string list = "{\"packages\":[" +
            "{\"name\":\"stub-cuda\",\"backend\":\"cuda\",\"os\":\"linux\",\"arch\":\"x64\",\"url\":\"pkg/s.zip\",\"size\":" + zip.Length + ",\"sha256\":\"" + sha + "\"}," +
            "{\"name\":\"stub-bad\",\"backend\":\"cpu\",\"os\":\"linux\",\"arch\":\"x64\",\"url\":\"pkg/s.zip\",\"size\":" + zip.Length + ",\"sha256\":\"" + new string('0', 64) + "\"}," +
            "{\"name\":\"stub-cpu\",\"use\":\"server\",\"backend\":\"cpu\",\"os\":\"linux\",\"arch\":\"x64\",\"version\":\"6500\",\"url\":\"pkg/s.zip\",\"size\":" + zip.Length + ",\"sha256\":\"" + sha + "\"}]}";
        var http = new HttpListener(); http.Prefixes.Add("http://127.0.0.1:" + port + "/"); http.Start();
        // Serves the list at /releases.json and the zip at any other path. The loop ends when
        // http.Stop makes GetContext throw, and the catch swallows that. The thread is a
        // background thread, so it does not keep the test process alive.
        new Thread(() => { try { while (true) { var c = http.GetContext(); byte[] b = c.Request.Url.AbsolutePath == "/releases.json" ? Encoding.UTF8.GetBytes(list) : zip; c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); } } catch { } }) { IsBackground = true }.Start();
        // Points the program's package feed at the local server.
        Environment.SetEnvironmentVariable("MODELHOST_RELEASES", "http://127.0.0.1:" + port + "/releases.json");
        string root = Temp(); var seen = new List<string>(); string badMsg = null;
        try {
            using (var f = Ui.Open()) {
                // The handler is registered before ShowRuntimes opens the modal dialog, so the
                // first tick finds it.
                OnDialog<RuntimesForm>(d => {
                    var lv = Ui.Get<ListView>(d, "list");
                    // The list fills asynchronously, so this waits up to 10 seconds.
                    Assert.True(Ui.Until(() => lv.Items.Count > 0, 10000));
                    seen.AddRange(lv.Items.Cast<ListViewItem>().Select(x => x.Text));
                    Ui.Get<TextBox>(d, "tDir").Text = root;
                    lv.Items.Cast<ListViewItem>().Single(x => x.Text == "stub-bad").Selected = true;
                    Ui.Get<Button>(d, "bGet").PerformClick();
                    var msg = Ui.Get<Label>(d, "lMsg");
                    // Waits for the hash failure message on stub-bad before choosing stub-cpu.
                    Ui.Until(() => msg.Text.StartsWith("Could not"), 10000); badMsg = msg.Text;
                    lv.Items.Cast<ListViewItem>().Single(x => x.Text == "stub-cpu").Selected = true;
                    Ui.Get<Button>(d, "bGet").PerformClick();
                    // A successful install is expected to close the dialog by itself.
                    Ui.Until(() => d.IsDisposed || !d.Visible, 10000);
                });
                Ui.Call(f, "ShowRuntimes", null, false);
                Assert.Equal(new[] { "stub-bad", "stub-cpu" }, seen.OrderBy(x => x));     // the CUDA package does not fit a machine without NVIDIA cards
                Assert.Contains("SHA-256 does not match", badMsg);
                // The package unpacks under root/<package name>, keeping the zip's top folder.
                string dir = Path.Combine(root, "stub-cpu", "llama-stub");
                Assert.Equal(dir, Ui.Get<TextBox>(f, "tLlama").Text);
                Assert.Equal("stub-cpu", Runtimes.Chosen);
                Assert.Contains("version: 6500", Hw.Shell(Path.Combine(dir, "llama-server"), "--version", null, 5000));   // unpacked runnable
                // The .part download file must be gone after a successful install.
                Assert.False(File.Exists(Path.Combine(root, "stub-cpu.zip.part")));
            }
        } finally { http.Stop(); Environment.SetEnvironmentVariable("MODELHOST_RELEASES", null); }
    }

    [Fact]
    public void BuildTheServerMyselfListsWhatIsMissingAndKeepsBuildOffHere() {
        using (var f = Ui.Open()) {
            int needs = -1; bool build = true;
            // The non-ASCII ë in the folder name checks that the script's encoding round-trips.
            string folder = Path.Combine(Temp(), "Zoë"), script = null; Exception empty = null;
            var boxes = new System.Windows.Forms.Timer { Interval = 50 };     // cmd.exe is not here: Go's message box is closed
            // Each tick closes every open form whose type name contains MessageBox, so Go does not
            // stay blocked on one.
            boxes.Tick += delegate { foreach (var m in Application.OpenForms.Cast<Form>().Where(x => x.GetType().Name.Contains("MessageBox")).ToList()) m.Close(); };
            // Pump(200) gives the dialog time to fill its needs panel before the labels are
            // counted.
            OnDialog<BuildForm>(d => { Ui.Pump(200); needs = Ui.Get<Panel>(d, "needsBox").Controls.OfType<Label>().Count(); build = Ui.Get<Button>(d, "bBuild").Enabled;
                Ui.Get<TextBox>(d, "tRepo").Text = "v6zc4Tw7XZGyXFZdmbyok242oNyH";   // the repository pattern's literal, Setup.cs:162
                boxes.Start();
                Ui.Get<TextBox>(d, "tFolder").Text = folder; Ui.Call(d, "Go");
                // Go must write exactly one file into the folder. It is read in the current
                // culture's OEM code page.
                script = File.ReadAllText(Directory.GetFiles(folder).Single(), Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
                // Ui.Call wraps exceptions, so the inner exception is kept. A second call with an
                // empty folder must not throw.
                Ui.Get<TextBox>(d, "tFolder").Text = ""; try { Ui.Call(d, "Go"); } catch (Exception e) { empty = e.InnerException; }
                boxes.Stop(); });
            Ui.Call(f, "ShowBuild");
            Assert.True(needs >= 12);          // three labels per need, four needs at least
            Assert.False(build);
            Assert.Contains(folder, script);   // cmd reads the script in the console's code page
            Assert.Null(empty);                // an empty folder is a message, not a crash
        }
    }

    [Fact]
    public void EachBuildKindNeedsItsToolkitAndItsScriptBuildsThatBackend() {
        string folder = Temp();
        // Kinds and KindNames are parallel arrays. The first word of each name picks the backend
        // that is expected.
        for (int i = 0; i < LlamaBuild.Kinds.Length; i++) {
            string kind = LlamaBuild.Kinds[i], name = LlamaBuild.KindNames[i].Split(' ')[0];
            var needs = LlamaBuild.Needs(kind, folder).Select(n => n.Name).ToList();
            // "ARCH" and "VS" are marker values, so the asserts can see where the script places
            // them. The ARCHARCH check catches the architecture being inserted twice.
            string s = LlamaBuild.Script(kind, folder, "b6500", LlamaBuild.Repo, "ARCH", "VS");
            Assert.Contains("echo Backend: " + LlamaBuild.KindNames[i], s);
            Assert.Equal(name == "CUDA", needs.Any(n => n.Contains("CUDA Toolkit")));
            Assert.Equal(name == "HIP", needs.Contains("AMD ROCm HIP SDK"));
            Assert.Equal(name == "Vulkan", needs.Contains(ll.S("RJDU4D9fJITuNg==")));
            Assert.Equal(name == "CPU", s.Contains("GGML_CUDA=OFF"));
            Assert.Equal(name == "CUDA", s.Contains("GGML_CUDA=ON") && s.Contains("CUDA_ARCHITECTURES=ARCH"));
            Assert.Equal(name == "HIP", s.Contains("GGML_HIP=ON") && s.Contains("HIP_ARCHITECTURES=ARCH"));
            Assert.Equal(name == "Vulkan", s.Contains("GGML_VULKAN=ON"));
            Assert.DoesNotContain("ARCHARCH", s);
            // Every kind lists a free-space need.
            Assert.Contains(needs, n => n.StartsWith("Free space"));
        }
        Assert.Equal("dYPAum4CNA==", LlamaBuild.Gfx("AMD Radeon RX 7900 XTX"));
        Assert.Equal("dYPAsm4B", LlamaBuild.Gfx("AMD Radeon PRO W7500"));
        Assert.Equal("dYPAum8BNg==", LlamaBuild.Gfx("AMD Ryzen 7 8700G"));
        Assert.Equal("dYPAum8ENQ==", LlamaBuild.Gfx("AMD Radeon AI PRO R9700"));
        // A card name Gfx has no mapping for yields an empty string.
        Assert.Equal("", LlamaBuild.Gfx("NVIDIA GeForce RTX 4090"));
    }

    [Fact]
    public void EccWindowOpensAndItsLinuxScriptStopsAtTheHiddenFilter() {
        string status = null; Exception save = null;
        // The variable is set before the window opens and cleared in finally.
        Environment.SetEnvironmentVariable("IIyMrzF1Zpzj", "1");      // the setting EccWindow.cs:88 reads, by its literal
        try {
            using (var f = Ui.Open()) {
                OnDialog<EccWindow>(w => {
                    var st = Ui.Get<Label>(w, "status");
                    // Waits up to 3 seconds for the status label to get text.
                    Ui.Until(() => st.Text != "", 3000); status = st.Text;
                    // The inner exception of the wrapped call is kept for the type check after the
                    // window closes.
                    try { Ui.Call(w, "Extra"); } catch (Exception e) { save = e.InnerException; }
                });
                Ui.Call(f, "ShowEcc");
            }
        } finally { Environment.SetEnvironmentVariable("IIyMrzF1Zpzj", null); }
        Assert.Equal("XIqYyhN1JLTLDzRQ1q/zGixxxg==", status);       // no cards: the fake-card setting's name is blank (Ecc.cs:44)
        Assert.IsType<ArgumentException>(save);                      // the save dialog's filter is a hidden literal (EccWindow.cs:216)
    }

    [Fact]
    public void PaidCardButtonsAreGreyedWithoutALicence() {
        using (var f = Ui.Open()) {
            // On a fresh window with no licence, exactly three paid controls must be disabled and
            // Paid must be false.
            Ui.Call(f, "RefreshCardsLock");
            var paid = Ui.Get<List<Control>>(f, "cardsPaid");
            Assert.Equal(3, paid.Count);
            Assert.False(Ui.Get<bool>(f, "Paid"));
            Assert.All(paid, b => Assert.False(b.Enabled));
            Assert.False(Ui.Get<Label>(f, "lCardsLock").Visible);    // the notice is for Windows, where the blocks show
        }
    }
}
