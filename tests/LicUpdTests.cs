// Licence, update and support jobs through the main window, against the local site stand-in.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class LicUpdTests {
    // The site stand-in on a free port with a scratch folder; Lic.Server points at it while it runs.
    sealed class Site : IDisposable {
        public readonly string Url, Dir = Path.Combine(Path.GetTempPath(), "mh-site-" + Guid.NewGuid().ToString("N"));
        readonly Process p;
        public Site() {
            string py = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/site/site.py"));
            p = Process.Start(new ProcessStartInfo("python3", "\"" + py + "\" --port 0 --dir \"" + Dir + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Stderr is drained asynchronously, so a full error pipe cannot stall the script.
            p.BeginErrorReadLine();
            Url = Lic.Server = p.StandardOutput.ReadLine();
        }
        /// <summary>
        /// Writes the file under Dir/updates and sets its modification time age minutes in the
        /// past, then returns the full path.
        /// </summary>
        public string Put(string name, string text, int age) {
            string f = Path.Combine(Dir, "updates", name); Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, text); File.SetLastWriteTime(f, DateTime.Now.AddMinutes(-age)); return f;
        }
        public void Dispose() { Lic.Server = string.Empty; try { p.Kill(); p.WaitForExit(2000); } catch { } }
    }
    /// <summary>
    /// Writes a private instance field by reflection. A wrong name makes GetField return null, and
    /// the call then throws.
    /// </summary>
    static void Set(object o, string name, object v) { o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, v); }
    /// <summary>
    /// Base64url: no padding, with '-' and '_' in place of '+' and '/'.
    /// </summary>
    static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

    [Fact]
    public void ActivateIsRefusedByTheStandInAndMasterStaysLocked() {
        using (var site = new Site()) using (var f = Ui.Open()) using (var lf = new LicenseForm(f)) {
            lf.Show();
            var key = Ui.Get<TextBox>(lf, "tKey"); var msg = Ui.Get<Label>(lf, "lMsg"); var go = Ui.Get<Button>(lf, "bActivate");
            // A key of two groups is refused locally. The four-group key below is sent to the
            // server and refused there.
            key.Text = "abcd-efgh"; go.PerformClick();
            Assert.Contains("not a licence key", msg.Text);   // refused at once, no request
            key.Text = "abcd-efgh-jkmn-pqrs"; go.PerformClick();
            Assert.True(Ui.Until(() => msg.Text.StartsWith("Refused")));
            Assert.Contains("No licence is sold here", msg.Text);
            // The tier stays 1 after the refusal.
            Assert.Equal(1, Ui.Get<int>(f, "tier"));
            Assert.Equal(site.Url + "/buy", f.LicBuyUrl());
            Assert.Equal("No licence: paid tools locked", Ui.Get<LinkLabel>(f, "lFootPro").Text);

            // The radio is ticked while loading is true. Then SetMode(true) must untick it,
            // because master mode stays locked without a licence.
            Set(f, "loading", true); Ui.Get<RadioButton>(f, "rMaster").Checked = true; Set(f, "loading", false);
            Ui.Call(f, "SetMode", true);
            Assert.False(Ui.Get<RadioButton>(f, "rMaster").Checked);
            Assert.False(Ui.Get<bool>(f, "IsMaster"));
        }
    }

    [Fact]
    public void ATokenNotSignedByTheKeyIsRejected() {
        long now = Lic.Now;
        // The body has the right machine id and one day of validity, so only the signature can
        // make Read reject it.
        string body = "{\"key\":\"PQRS\",\"machine\":\"" + Lic.MachineId() + "\",\"pro\":true,\"iat\":" + now + ",\"exp\":" + (now + 86400) + "}";
        // 256 random bytes, seeded with 7 so every run uses the same fake signature.
        var sig = new byte[256]; new Random(7).NextBytes(sig);
        string tok = B64(Encoding.UTF8.GetBytes(body)) + "." + B64(sig), why;
        Assert.Null(Lic.Read(tok, out why));
        Assert.Contains("not signed", why);
        using (var f = Ui.Open()) {
            var a = new Lic.Answer { Ok = true, Reached = true, Token = tok };
            // Even with an Answer claiming Ok, LicApply must clear Ok and store no key when the
            // token fails to read.
            f.LicApply("activate", "ABCD-EFGH-JKMN-PQRS", a);
            Assert.False(a.Ok);
            Assert.False(f.LicHasKey);
            Assert.Equal(1, Ui.Get<int>(f, "tier"));
        }
    }

    [Fact]
    public void AnUnreachableServerKeepsTheKey() {
        // The port is released again, so nothing listens there and every request fails to connect.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Lic.Server = "http://127.0.0.1:" + port;
        try {
            using (var f = Ui.Open()) {
                Set(f, "licKey", "ABCD-EFGH-JKMN-PQRS"); Set(f, "licToken", "a.b");
                Ui.Call(f, "LicCheck");
                // Waits until a try has been recorded and the background check is no longer busy.
                Assert.True(Ui.Until(() => Ui.Get<long>(f, "licLastTry") > 0 && !Ui.Get<bool>(f, "licBusy")));
                // Being unreachable must keep the key and the token and leave no message. The tier
                // stays 1.
                Assert.Equal("ABCD-EFGH-JKMN-PQRS", f.LicKey);
                Assert.Equal("a.b", Ui.Get<string>(f, "licToken"));
                Assert.Equal(string.Empty, Ui.Get<string>(f, "licLastMsg"));
                Assert.Equal(1, Ui.Get<int>(f, "tier"));
            }
        } finally { Lic.Server = string.Empty; }
    }

    [Fact]
    public void UpdateCheckFindsTheNewerVersionAndRefusesADownloadThatDiffers() {
        using (var site = new Site()) using (var f = Ui.Open()) {
            var state = Ui.Get<Label>(f, "lUpdState"); var banner = Ui.Get<Panel>(f, "updBanner");
            // Only the current VERSION is offered, so the check must report up to date, keep the
            // banner hidden and read the support address from the answer.
            site.Put("ModelHost-" + MainForm.VERSION + ".exe", "same", 10);
            Ui.Call(f, "UpdCheck", true);
            Assert.True(Ui.Until(() => state.Text.StartsWith("Up to date")));
            Assert.False(banner.Visible);
            Assert.Equal("support@localhost", Ui.Get<string>(f, "supportEmail"));

            // A newer exe with its .txt notes, both 0 minutes old. The banner must show the
            // version and the notes.
            string file = site.Put("ModelHost-99.1.exe", "new program", 0); site.Put("ModelHost-99.1.txt", "Faster start", 0);
            Ui.Call(f, "UpdCheck", true);
            var l1 = Ui.Get<Label>(f, "lUpd1");
            Assert.True(Ui.Until(() => banner.Visible));
            Assert.Contains("99.1", l1.Text);
            Assert.Contains("Faster start", Ui.Get<Label>(f, "lUpd2").Text);

            // Both texts are 11 bytes, so a size check passes and only the SHA-256 can tell them
            // apart.
            File.WriteAllText(file, "old program");   // same size, other bytes
            Ui.Call(f, "UpdNowClicked");
            Assert.True(Ui.Until(() => l1.Text.Contains("refused")));
            Assert.Contains("SHA-256", l1.Text);
            Assert.False(Ui.Get<bool>(f, "updReady"));
            // After the refusal the downloaded file must be deleted and the update not marked
            // ready.
            Assert.False(File.Exists(Ui.Get<string>(f, "updNewExe")));
        }
    }

    [Fact]
    public void ContactSupportOffersTheMailRouteWhenSendingFails() {
        using (var f = Ui.Open()) {
            Set(f, "supportEmail", "support@localhost");
            bool offered = false; int ticks = 0;
            // Polls every 100 ms for a modal form other than the main window. The first tick fills
            // the first text box and clicks the first button. Later ticks look for the second
            // button to become visible. The timer gives up after about 100 ticks, or 10 seconds,
            // and closes the form.
            var t = new Timer { Interval = 100 };
            t.Tick += delegate {
                var d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != f && x.Modal);
                if (d == null) return;
                var bs = d.Controls.OfType<Button>().ToList();
                if (ticks++ == 0) { d.Controls.OfType<TextBox>().First().Text = "It stops"; bs[0].PerformClick(); return; }
                offered = bs[1].Visible;
                if (offered || ticks > 100) { t.Stop(); d.Close(); }
            };
            t.Start();
            Ui.Call(f, "ShowSupportForm");
            Assert.True(offered);
        }
    }

    [Fact]
    public void TheReportCarriesLogLinesOnlyWhenAsked() {
        using (var f = Ui.Open()) {
            Ui.Get<TextBox>(f, "tLog").Text = "first line\r\nlast line";
            // The two bools are both true for the first call and both false for the second. The
            // log's last line and the "System: " section must appear only in the first report.
            string with = (string)Ui.Call(f, "SupportReport", new object[] { "Bug", "Title", "Text", true, "me@here", true }, "support@localhost");
            string without = (string)Ui.Call(f, "SupportReport", new object[] { "Bug", "Title", "Text", false, "me@here", false }, "support@localhost");
            Assert.Contains("last line", with); Assert.Contains("System: ", with);
            Assert.DoesNotContain("last line", without); Assert.DoesNotContain("System: ", without);
        }
    }
}
