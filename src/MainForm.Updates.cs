// MainForm: licence, update and support members.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    // --- Licence state that depends on the tier.
    private static readonly byte[] UnlockSalt = Encoding.UTF8.GetBytes(APP + ".unlock");
    /// <summary>
    /// Tiers 2 and above count as licensed; any lower tier leaves the paid tools locked.
    /// </summary>
    private bool isPro { get { return tier >= 2; } }
    private string supportEmail = string.Empty;

    // Header button, footer text and the locks of the Cards, Expert and Tune pages.
    private void UpdatePro()
    {
        if (bGoPro != null) bGoPro.Text = isPro ? "Licensed" : "Licence";
        // An unlicensed footer tells apart a key that is present but not active from no key at
        // all.
        if (lFootPro != null) lFootPro.Text = isPro ? "Licensed: all tools unlocked" : (LicHasKey ? "Licence key not active" : "No licence") + ": paid tools locked";
        RefreshCardsLock();
        // The Expert page is laid out again only when its lock exists and the page holds more than
        // six cards.
        if (expLock != null && expCards.Count > 6) LayoutExpert();
        if (respLock != null)
        {
            respLock.Visible = !isPro;
            // Every sibling of the Tune lock except labels is disabled while unlicensed and
            // enabled again once licensed, so label text stays readable.
            foreach (Control c in respLock.Parent.Controls) if (c != respLock && !(c is Label)) c.Enabled = isPro;
        }
    }
    /// <summary>
    /// A tool granted by the licence passes at once; PaidGate is only consulted when it is not.
    /// </summary>
    internal bool PaidGateFor(string tool) { return LicHasTool(tool) || PaidGate(); }

    // --- Updates: the feed is GET {server}/update, JSON with version, notes, url, sha256, size, support.
    private static int UpdCompare(string a, string b)
    {
        Version x, y;
        // When both strings parse, the numbers are compared, so "1.10.0" is newer than "1.9.2"; an
        // ordinal string compare would rank it older, and is used only if either string fails to
        // parse.
        return Version.TryParse(a, out x) && Version.TryParse(b, out y) ? x.CompareTo(y) : string.CompareOrdinal(a, b);
    }
    /// <summary>
    /// UpdStart runs only while updTimer is still null, so repeated calls do not start it again.
    /// </summary>
    private void UpdCheckSoon() { if (updTimer == null) UpdStart(); }
    private void UpdCheck(bool manual)
    {
        // An empty server stops before any network call and names the setting to fill in.
        if (Lic.Server == string.Empty) { lUpdState.Text = "No update server is set (" + Lic.ServerVar + ")."; return; }
        // updBusy is shared with UpdDownload, so a check while a check or a download runs is
        // dropped.
        if (updBusy) return;
        updBusy = true; lUpdState.Text = "Checking for updates…";
        Task.Factory.StartNew(() =>
        {
            var d = Json(HttpGet(Lic.Server.TrimEnd('/') + "/update"));
            // A feed without a version faults the task, and the continuation shows this message.
            if (d == null || JS(d, "version") == string.Empty) throw new Exception("the update feed gave no version");
            return new UpdInfo { Version = JS(d, "version"), Notes = JS(d, "notes"), Url = JS(d, "url"), Sha256 = JS(d, "sha256"), Size = JL(d, "size"), Support = JS(d, "support") };
        }).ContinueWith(t => BeginInvoke((Action)delegate
        {
            // The continuation runs on the UI thread whether the task faulted or not, so updBusy
            // is always cleared.
            updBusy = false;
            // Task wraps the worker's exception in an AggregateException; InnerException is the
            // one thrown above.
            if (t.Exception != null) { lUpdState.Text = "Update check failed: " + t.Exception.InnerException.Message; return; }
            UpdInfo u = t.Result;
            // The feed's support address replaces the shown one only when it is not empty.
            if (u.Support != string.Empty) { supportEmail = u.Support; lSupMail.Text = "Support: " + supportEmail; }
            if (UpdCompare(u.Version, VERSION) <= 0) { lUpdState.Text = "Up to date (" + VERSION + ")."; return; }
            lUpdState.Text = "Version " + u.Version + " is available.";
            // The same version already downloaded and checked is kept, so a later check does not
            // throw away the ready file.
            if (updReady && upd != null && upd.Version == u.Version) return;
            // New feed data resets updReady, because the existing .new file belongs to the earlier
            // data.
            upd = u; updReady = false;
            // Automatic checks stay quiet for the version put off with Later; a manual check shows
            // the banner anyway.
            if (!manual && u.Version == updLaterVer) return;
            UpdBanner("Version " + u.Version + " is available (this is " + VERSION + ").", u.Notes.Split('\n')[0].Trim() + (u.Size > 0 ? "  (" + MB(u.Size) + ")" : string.Empty), "Update now");
            // Auto-update happens only on automatic checks with the option ticked; updAutoGo makes
            // the download end with a Restart now banner instead of the countdown.
            if (!manual && kUpdAuto.Checked) { updAutoGo = true; UpdDownload(); }
        }));
    }
    private void UpdNowClicked()
    {
        // Once a checked download is ready the button restarts; before that it downloads, and a
        // manual download ends in the countdown.
        if (updReady) { UpdRestart(); return; }
        updAutoGo = false; UpdDownload();
    }
    // Downloads the new program beside the running one and checks its size and SHA-256.
    private void UpdDownload()
    {
        // upd is copied into u so a check that replaces upd meanwhile does not change the download
        // in flight.
        if (upd == null || updBusy) return;
        // updNewExe is the name UpdRestart later moves into place.
        UpdInfo u = upd; string to = updNewExe = Application.ExecutablePath + ".new"; updBusy = true; bUpdNow.Enabled = false;
        UpdBanner("Downloading version " + u.Version + "…", u.Url, bUpdNow.Text);
        Task.Factory.StartNew(() =>
        {
            if (u.Sha256 == string.Empty) throw new Exception("the update feed gives no SHA-256");
            // The download lands in a .part file, so a partial or rejected file never takes the
            // .new name.
            string part = to + ".part";
            // The url is resolved against the server: a relative url is joined to it, an absolute
            // one is used as it stands.
            using (var c = new WebClient()) c.DownloadFile(new Uri(new Uri(Lic.Server), u.Url), part);
            long len = new FileInfo(part).Length; string sha = Runtimes.Sha256(part);
            // The size is checked only when the feed gives a positive size; the hex hash is
            // compared without regard to case.
            if ((u.Size > 0 && len != u.Size) || !string.Equals(sha, u.Sha256, StringComparison.OrdinalIgnoreCase))
            { File.Delete(part); throw new Exception("the download's " + (u.Size > 0 && len != u.Size ? "size (" + len + " bytes) differs from the feed's " + u.Size : "SHA-256 differs from the feed's") + "; it is not used"); }
            // File.Move does not overwrite, so an earlier .new file is removed first.
            if (File.Exists(to)) File.Delete(to);
            File.Move(part, to);
        }).ContinueWith(t => BeginInvoke((Action)delegate
        {
            updBusy = false; bUpdNow.Enabled = true;
            // updReady stays false after a refusal, so the button downloads again.
            if (t.Exception != null) { updAutoGo = false; UpdBanner("Update to " + u.Version + " refused: " + t.Exception.InnerException.Message + ".", "This version (" + VERSION + ") stays.", "Try again"); return; }
            updReady = true;
            if (updAutoGo) UpdBanner("Version " + u.Version + " is downloaded and checked.", "It starts when no model is running.", "Restart now");
            else UpdCountdownStart();
        }));
    }
    private void UpdCountdownStart()
    {
        if (!updReady) return;
        // The timer and its Tick handler are created once, so later starts do not add more
        // handlers.
        if (updCountdown == null)
        {
            updCountdown = new Timer { Interval = 1000 };
            updCountdown.Tick += delegate
            {
                // Counts down from 10: the ninth tick shows 1 s and the tenth stops the timer and
                // restarts.
                if (--updCount <= 0) { updCountdown.Stop(); UpdRestart(); }
                else lUpd1.Text = "Version " + upd.Version + " is ready: restarting in " + updCount + " s.";
            };
        }
        updCount = 10;
        UpdBanner("Version " + upd.Version + " is ready: restarting in " + updCount + " s.", "Later keeps " + VERSION + " running.", "Restart now");
        updCountdown.Start();
    }
    // The old program is kept beside the new one (the name UpdStart clears at the next start); the new one starts on closing.
    private void UpdRestart()
    {
        // Stopping the countdown keeps a pending tick from calling UpdRestart a second time.
        if (updCountdown != null) updCountdown.Stop();
        string exe = Application.ExecutablePath, old = exe + ll.S("PIvd/A==");
        try
        {
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            // If the new file cannot take the running name, the old program gets its name back and
            // the error reaches the outer catch.
            try { File.Move(updNewExe, exe); } catch { File.Move(old, exe); throw; }
        }
        catch (Exception e) { updReady = false; UpdBanner("Update to " + upd.Version + " failed: " + e.Message, "This version (" + VERSION + ") stays.", string.Empty); return; }
        // Settings are saved before closing so the started program finds them.
        SaveCfg(Path.Combine(CfgDir, CfgFileName()));
        updRestarting = true; Close();
        // A form still not disposed after Close means the close was cancelled; clearing the flag
        // keeps UpdOnClose from starting the new program on a later ordinary close.
        if (!IsDisposed) updRestarting = false;
    }
    // Starts the new program with the argument UpdStart reads.
    private void UpdOnClose()
    {
        if (!updRestarting) return;
        // The first argument is a fixed quoted token, the second the new version.
        string exe = Application.ExecutablePath, args = "\"" + ll.S("") + "\" " + upd.Version;
        // On Windows the program is started directly; elsewhere it runs through mono with its path
        // quoted.
        Process.Start(Os.Win ? new ProcessStartInfo(exe, args) { UseShellExecute = false } : new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false });
    }

    // --- Support: the report text with system info; parts are kind, title, text, with system info, reply address, with log lines.
    private string SupportReport(object[] parts, string to)
    {
        var sb = new StringBuilder();
        // Header lines come from parts 0, 1 and 4, then a blank line and the body text from part
        // 2.
        sb.Append("To: ").Append(to).Append('\n').Append("Kind: ").Append(parts[0]).Append('\n').Append("Title: ").Append(parts[1]).Append('\n')
          .Append("Reply to: ").Append(parts[4]).Append("\n\n").Append(parts[2]).Append('\n');
        // parts[3] must be a bool; it adds the system block.
        if ((bool)parts[3])
        {
            // If RAM cannot be read, the report still goes out and shows 0.0 GB.
            double total, free; try { Hw.Ram(out total, out free); } catch { total = free = 0; }
            // Mono is recognised by the presence of the Mono.Runtime type.
            sb.Append("\nSystem: ").Append(APP).Append(' ').Append(VERSION).Append(", ").Append(Environment.OSVersion).Append(Type.GetType("Mono.Runtime") != null ? ", mono" : string.Empty)
              .Append(", CLR ").Append(Environment.Version).Append(", ").Append(Environment.ProcessorCount).Append(" threads, RAM ").Append(total.ToString("0.0")).Append(" GB\n");
            foreach (Gpu g in gpus) sb.Append("GPU: ").Append(g.Name).Append(", ").Append(g.TotalGB.ToString("0.0")).Append(" GB\n");
        }
        // The log flag is optional: a five-part array adds no log lines.
        if (parts.Length > 5 && (bool)parts[5] && tLog != null)
        {
            sb.Append("\nLast log lines:\n");
            // Only the last 40 lines; with 25 lines Skip(0) keeps them all.
            foreach (string l in tLog.Lines.Skip(Math.Max(0, tLog.Lines.Length - 40))) sb.Append(l).Append('\n');
        }
        return sb.ToString();
    }
}
