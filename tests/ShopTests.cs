// Model shop, model finder and model-hub downloads, against the site stand-in's hub (started per test).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Tests that need the hub start their own Site, which sets Lic.Server and HfRepo.Hub and clears
/// both on dispose; the parse checks before the Site need no server.
/// </summary>
public class ShopTests {
    // The site stand-in on a free port with made GGUF files in alice/tiny-GGUF: Q4_K_M, Q8_0 in two parts, a projector.
    sealed class Site : IDisposable {
        /// <summary>
        /// Url comes from the server's first stdout line, so the constructor blocks until the
        /// server prints it.
        /// </summary>
        public readonly string Url, Dir = Path.Combine(Path.GetTempPath(), "mh-shop-" + Guid.NewGuid().ToString("N")), Repo;
        /// <summary>
        /// Stderr lines arrive on another thread, so every read and write of Log is locked.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        readonly Process p;
        public Site() {
            Repo = Path.Combine(Dir, "hub", "alice", "tiny-GGUF");
            Directory.CreateDirectory(Path.Combine(Repo, "Q8_0"));
            GgufWriter.Model(8).Save(Path.Combine(Repo, "tiny-Q4_K_M.gguf"));
            // Q8_0 lives in its own subfolder as two parts; the projector sits at the repo root
            // and is listed after Q8_0's parts.
            GgufWriter.Split(Path.Combine(Repo, "Q8_0"), "tiny-Q8_0", 2);
            GgufWriter.Vision(Repo);
            string py = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/site/site.py"));
            // --port 0 leaves the choice of port to the server; both streams are redirected,
            // stdout to read the address and stderr to log requests.
            p = Process.Start(new ProcessStartInfo("python3", "\"" + py + "\" --port 0 --dir \"" + Dir + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            p.ErrorDataReceived += (s, e) => { lock (Log) if (e.Data != null) Log.Add(e.Data); };
            p.BeginErrorReadLine();
            Url = Lic.Server = p.StandardOutput.ReadLine();
            HfRepo.Hub = Url + "/hub";
        }
        /// <summary>
        /// Matches a request line for the file whose status code follows the closing quote, polling
        /// for up to two seconds.
        /// </summary>
        public bool Saw(string file, int code) { return Ui.Until(() => { lock (Log) return Log.Any(l => l.Contains("/" + file + " HTTP/") && l.Contains("\" " + code + " ")); }, 2000); }
        /// <summary>
        /// Kill throws if the process has already exited; the catch keeps Dispose from failing.
        /// </summary>
        public void Dispose() { Lic.Server = HfRepo.Hub = string.Empty; try { p.Kill(); p.WaitForExit(2000); } catch { } }
    }
    static void Set(object o, string name, object v) { o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, v); }
    // As in SetupPlaceTests: without the server folder box UpdateSnap (MainForm.PoolMode.cs:287, blank hidden keys) returns early.
    static MainForm Open() { var f = Ui.Open(); Set(f, "tLlama", null); return f; }
    static ModelInfo Model(MainForm f) { return Ui.Get<ModelInfo>(f, "model"); }
    static ModelFinderForm Finder(MainForm f, string dir) {
        var w = new ModelFinderForm(f, "alice/tiny-GGUF"); w.Show();
        Ui.Get<TextBox>(w, "tDir").Text = dir;
        // Returns only after both quants are listed, so callers can pick at once.
        Assert.True(Ui.Until(() => Ui.Get<ListView>(w, "lvQuants").Items.Count == 2));
        return w;
    }
    /// <summary>
    /// Selects the named row and clears every other one.
    /// </summary>
    static void Pick(ModelFinderForm w, string quant) { foreach (ListViewItem it in Ui.Get<ListView>(w, "lvQuants").Items) it.Selected = it.Text == quant; }

    [Fact]
    public void ModelsWindowShowsTheCatalogStopAndDownloadsAHubRepoIntoTheSetupPage() {
        using (var site = new Site()) using (var f = Open()) using (var w = new ModelsForm(f, false)) {
            w.Show();
            var msg = Ui.Get<Label>(w, "lMsg");
            Assert.True(Ui.Until(() => msg.ForeColor == Th.Warn));   // the catalog request's address is hidden (ModelShop.cs:47): its error is shown
            Assert.Contains("URI", msg.Text);
            // A full hub URL on the test server is accepted; HfList then shows one model.
            Ui.Get<TextBox>(w, "tHfRepo").Text = site.Url + "/hub/alice/tiny-GGUF";
            Ui.Call(w, "HfList");
            Assert.True(Ui.Until(() => Ui.Get<List<RadioButton>>(w, "radios").Count == 1));
            string dir = GgufWriter.Dir(); Ui.Get<TextBox>(w, "tDir").Text = dir;
            var cq = Ui.Get<ComboBox>(w, "cQuant");
            Assert.Equal(2, cq.Items.Count);
            // The combo index is the quant's position in hfModel's Quants list.
            cq.SelectedIndex = Ui.Get<ModelShop.Model>(w, "hfModel").Quants.FindIndex(x => x.Name == "Q8_0");   // two parts and the projector
            Ui.Get<Button>(w, "bGo").PerformClick();
            Assert.True(Ui.Until(() => Model(f) != null, 10000));
            Assert.StartsWith(dir, Model(f).Path);
            Assert.EndsWith("tiny-Q8_0-00001-of-00002.gguf", Model(f).Path);
            // Three files: both parts and the projector.
            Assert.Equal(3, Directory.GetFiles(Path.GetDirectoryName(Model(f).Path)).Length);
            Assert.True(Model(f).TensorsOk);
        }
    }

    [Fact]
    public void FinderPicksWhatFitsRefetchesAnExpiredLinkAndOpensOnThePlacePage() {
        using (var site = new Site()) using (var f = Open()) {
            string dir = GgufWriter.Dir();
            var w = Finder(f, dir);
            var q4 = Ui.Get<ListView>(w, "lvQuants").Items.Cast<ListViewItem>().First(x => x.Text == "Q4_K_M");
            Assert.Equal(HfSearch.Plain("Q4_K_M").Item1, q4.SubItems[1].Text);
            System.Drawing.Color c; f.FitLevel(((ModelShop.Variant)q4.Tag).Size, out c);
            Assert.Equal(c, q4.SubItems[3].ForeColor);
            // expire-once makes the next fetch of this file answer 410; the download still
            // finishes with a matching hash, so the link was fetched again.
            new WebClient().DownloadString(site.Url + "/hub/expire-once?file=alice/tiny-GGUF/tiny-Q4_K_M.gguf");
            Pick(w, "Q4_K_M");
            Ui.Get<Button>(w, "bGo").PerformClick();
            Assert.True(Ui.Until(() => Model(f) != null, 10000));
            // The file lands in a subfolder named after the repo's second part.
            Assert.Equal(Path.Combine(dir, "tiny-GGUF", "tiny-Q4_K_M.gguf"), Model(f).Path);
            Assert.Equal(Runtimes.Sha256(Path.Combine(site.Repo, "tiny-Q4_K_M.gguf")), Runtimes.Sha256(Model(f).Path));
            Assert.True(site.Saw("tiny-Q4_K_M.gguf", 410));
            // Afterwards the main window is on page 1, its models folder is the chosen one, and
            // the finder has closed.
            Assert.Equal(1, Ui.Get<int>(f, "page"));
            Assert.Equal(dir, f.ModelsFolder());
            Assert.True(w.IsDisposed);
        }
    }

    [Fact]
    public void ADownloadWhoseHashDiffersIsRefused() {
        using (var site = new Site()) using (var f = Open()) {
            string dir = GgufWriter.Dir();
            var w = Finder(f, dir);
            string src = Path.Combine(site.Repo, "tiny-Q4_K_M.gguf");
            // Flipping one bit keeps the size but changes the hash, so the download is refused,
            // nothing stays in the folder, and no model opens.
            var b = File.ReadAllBytes(src); b[b.Length - 1] ^= 1; File.WriteAllBytes(src, b);   // changed after it was listed
            Pick(w, "Q4_K_M");
            Ui.Get<Button>(w, "bGo").PerformClick();
            var msg = Ui.Get<Label>(w, "lMsg");
            Assert.True(Ui.Until(() => msg.Text.StartsWith("Download failed")));
            Assert.Contains("tiny-Q4_K_M.gguf", msg.Text);
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "tiny-GGUF")));
            Assert.Null(Model(f));
            w.Close();
        }
    }

    [Fact]
    public void APartialDownloadIsResumed() {
        using (var site = new Site()) {
            var v = HfRepo.List("alice/tiny-GGUF").Quants.First(x => x.Name == "Q4_K_M");
            var file = v.Files[0]; string dest = Path.Combine(GgufWriter.Dir(), file.Name);
            var b = File.ReadAllBytes(Path.Combine(site.Repo, file.Name));
            // The half-length part file makes Get resume from its length, which the server logs as
            // 206 Partial Content, and the result must equal the source byte for byte.
            File.WriteAllBytes(dest + Crypt.S("PJXZ+So="), b.Take(b.Length / 2).ToArray());   // the part file's hidden suffix, as ModelShop.Get names it
            // Both callbacks do nothing; the second always returns false.
            ModelShop.Get(file, dest, (x, y) => { }, () => false);
            Assert.Equal(b, File.ReadAllBytes(dest));
            Assert.True(site.Saw("tiny-Q4_K_M.gguf", 206));
        }
    }

    [Fact]
    public void HfRepoParsesNamesAndGroupsSplitParts() {
        // Parse trims spaces and accepts owner/name, a full hub URL or one without a scheme; a
        // single word or empty text gives null.
        Assert.Equal("alice/tiny-GGUF", HfRepo.Parse(" alice/tiny-GGUF "));
        Assert.Equal("alice/tiny-GGUF", HfRepo.Parse("https://huggingface.co/alice/tiny-GGUF/blob/main/tiny-Q4_K_M.gguf"));
        Assert.Equal("alice/tiny-GGUF", HfRepo.Parse("huggingface.co/alice/tiny-GGUF"));
        Assert.Null(HfRepo.Parse("tiny"));
        Assert.Null(HfRepo.Parse(""));
        using (var site = new Site()) {
            Assert.Equal("alice/tiny-GGUF", HfRepo.Parse(site.Url + "/hub/alice/tiny-GGUF/tree/main"));
            var m = HfRepo.List("alice/tiny-GGUF");
            Assert.True(m.Hf);
            Assert.Equal(new[] { "Q4_K_M", "Q8_0" }, m.Quants.Select(x => x.Name).OrderBy(x => x));
            var q8 = m.Quants.First(x => x.Name == "Q8_0");
            // Split parts are grouped into one quant in part order, the quant size is the sum of
            // its files, and each hash is 64 hex characters.
            Assert.Equal(new[] { "tiny-Q8_0-00001-of-00002.gguf", "tiny-Q8_0-00002-of-00002.gguf", "mmproj-model-f16.gguf" }, q8.Files.Select(x => x.Name));
            Assert.Equal(q8.Files.Sum(x => x.Size), q8.Size);
            Assert.All(m.Files, x => Assert.Equal(64, x.Sha256.Length));
            var e = Assert.Throws<Exception>(() => HfRepo.List("alice/nothing"));
            Assert.Contains("no such repository", e.Message);
        }
    }
}
