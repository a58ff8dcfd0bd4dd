/*
 * Opens the network ports and program exceptions the pool needs, but only after the user confirms,
 * and computes two short identifiers the form shows. On Windows, FirewallRules collects one
 * command line per rule into progs, lists the four port numbers in a dialog, writes the list to a
 * temp file and runs it through a started process. On other systems, FirewallRulesLinux builds a
 * single script and runs it on a background task instead. Both paths set fwDone, fwBlocked and
 * fwFor and save the config only when the process exits with code 0. ComputeAppSha and KeyId hash
 * this executable and the pool key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    /// <summary>
    /// Windows path; every step after the confirmation dialog is inside one try, so any failure
    /// ends as a warning status instead of an exception.
    /// </summary>
    void FirewallRules()
    {
        if (!Os.Win)
        {
            FirewallRulesLinux();
            return;
        }
        // Picks the first of the two candidate executables that exists in the folder typed into
        // tLlama; llama stays null when neither exists, and that null later skips the rules that
        // name it.
        string llama = new[] { Os.Exe(ll.S("5+FmlR8r8O9Qc1RbJRA/a18e6Wnu8b0=")), Os.Exe(ll.S("YJXbpi1UdqHPDw==")) }
            .Select(f => Path.Combine(tLlama.Text, f)).FirstOrDefault(System.IO.File.Exists);
        // Each entry is one complete command line; the fixed entries come first and the
        // per-program and per-port entries are appended below.
        var progs = new List<string> {
            ll.S("C8uq1T1sNe+zEW8snpzRVWM280QtKWorwZUmWVIj"),
            ll.S("C8uq1T1sNe+zEW8snpzRVWM280QtKWorwZUmWVAxPHwuj4Q="),
            ll.S("KAeuznCMQoqey23mej7aSgjq7s6Iqv0IS4lSkptS9+gQOcFqkl/hJDac9XGb42VMxEHRxKei8azArCIw+jwW5LET5pTFPGNw+GxQW19KBO9MdwO8fz14JY4QCzQBAd8lRaAoyRaefdCqzPTJwrH35FI3")
        };
        // Adds the same rule shape once for the found executable and once for this application, so
        // the loop runs two times or one.
        foreach (var d in new[] { llama, Application.ExecutablePath }.Where(x => x != null))
        {
            progs.Add(ll.S("C8uq1T1sNe+zEW8snpzRVWM280QtKWorwZUmWVBD8wgQdcN/kkrkJmOY9Wek6m9Dxk62dqWloaXOojcy7jIP") + d + ll.S("MMWG5StdJOWUW2E="));
        }
        // Port 47900 and 8090 go into one rule; 47901 and 50052 each get their own rule in the
        // next lines.
        progs.Add(ll.S("+0y9mMdFeu14/pS/tfW3ZiPV/p7eZr7IRlMqTAqKHCz/2dpbAaFFGA3OIovhNIKGVSUB/3a8Fjz+JNrnbHK2cIHcUGdIxyZvShNcDJzyZb09pjCyPXXmMzm8Svp+leZzOU5wRGcqBRte01KGG4M43s6FkYFqzaSremrbvDgAXW1CWxEnGYJCJuoqtfDNimdUCDEMKOwJU0nPO2ixpbWx9PtocaSJwAItjKFXiAwT") + (47900).ToString() + ll.S("Pg==") + 8090.ToString() + ll.S("GAmS1mwX7cqyfGRJvVBQELBo2tM03zCQkbLwe9Oa1S9XsgcJ+OM8Rd2yw7XCAH8HLZEQ+S8Wjzo="));
        progs.Add(ll.S("+wyn5CYrEtW5fm+uexEW8+Xw9iRpEzkq25Qp6yaQxjyR0W9OmT/lCxWvWmrI31Mn3Rv7kbBdZRWG9A==") + (47901).ToString() + ll.S("GAmS1mwX7cqyfGRJvVBQELBo2tM03zCQkbLwe9Oa1S/6/W4gtXIVwemfsnlp+5oCqQFuoGw0wA=="));
        progs.Add(ll.S("/BWoGFQaJs4c1mqNKwpQ6M4NVZ0GP5V9DgS2xGmuSPsd5XAaW4dcoA==") + (50052).ToString() + ll.S("GAmS1mwX7cqyfGRJvVBQELBo2tM03zCQkbLwe9Oa1S9ybEFNPo9TL+JiBimAXT4vygyh1HaK9d0BwU00C8UMjA=="));
        // This rule also carries Application.ExecutablePath, tying the 47900/8090 opening to this
        // program in addition to the port numbers.
        progs.Add(ll.S("/BWoGFQaJs4c1mqNKwpQ6M4NVZ0GP5V9DgS2xGmuSPt45iZEInU1jssqrOoW2/WO7O29iO4EXTTS") + (47900).ToString() + ll.S("Pg==") + (8090).ToString() + ll.S("GAmS1mwX7cqyfGRJvVBQELBo2tM03zCQkbLwe9Oa1S8YrgnkPUzvsqjFDcpjS3M47gvn5GgRCdw=")
            + Application.ExecutablePath + ll.S("MA=="));
        if (llama != null)
        {
            progs.Add(ll.S("/BWoGFQaJs4c1mqNKwpQ6M4NVZ0GP5V9DgS2xGmuSPt45iZEInU1jssqrOoW2/WO7Kqi8k+xHXm3VZw==") + (50052).ToString() + ll.S("IBqmC04FCOVkF3HRPaUMwuoI7LEFlnpfyW4gi6KC3Khbem0qUd3i4DQyRgquK6BpnVLJThkWdpIAXyu0ouFKBEDs9/zLm6JWKg==") + llama + ll.S("MA=="));
        }

        // Anything but OK, including closing the dialog, returns before a file is written or a
        // process started.
        if (MessageBox.Show(this,
            ll.S("0LYqPlftiNuF0hEE18bXvGMAEL32/H8CKkq6iwB0Rxy5CjLsuczMLzR0+7tJU/FNbsIZ5687hvmGaBUhIOdEPaL02ZnhgK6rJ9Pr2g==") + 47900 + ll.S("PsU=") + 47901 +
            ll.S("PsU=") + 50052 +
            ll.S("MoTW734=") + 8090 +
            ll.S("0LYqPlftiNs+VGljydRbzPwzt8H1iEc2kZqeMm0r0iiR4Ld+2DbX/8pMx2uO/+BtHnYep13qlB0y5Lse2nYIOApsdTftxZ6kHarNYxzRBvYegn4xeoinVDdknMAFuHYz8gY0lGBJVtdTkbwvKLZF8FY/OUTG22R9e4XUjkjUmKBRw8FcrCbHuy4UE/4E9YNbtxcTFH/0fdZDmmaej8Rvvq7BGyxHYfOApwtma9g="),
            ll.S("XoTawztDYA=="), MessageBoxButtons.OKCancel) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The commands are joined with one separator and the separator is appended once more,
            // so the last command ends the same way as the others.
            string f = Path.Combine(System.IO.Path.GetTempPath(), ll.S("foTa4ztDYIjMFCJGgajwA2x2hd8=")); System.IO.File.WriteAllText(f, ll.S("8/1Fp0jBOE3TeDpFDCqJJwNdx9xNzHJ9q0mcKDmvJw==") + String.Join(ll.S("H+8="), progs.ToArray()) + ll.S("H+8="));
            // UseShellExecute must be true here because a Verb is set, and WindowStyle hides the
            // window; the temp file path is passed inside the argument string.
            var psi = new System.Diagnostics.ProcessStartInfo(ll.S("cYjcpTtJYQ=="), ll.S("PYaYqQ==") + f + ll.S("MA==")) { Verb = ll.S("YJDW6i0="), UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // Waits at most 30 seconds; if the process is still running, reading ExitCode
                // throws, and the catch below reports that as a warning.
                p.WaitForExit(30000);
                // Only exit code 0 counts as success; any other code is shown in the warning
                // status.
                if (p.ExitCode == 0)
                {
                    // fwFor records which executable the rules were made for, so a later check can
                    // compare it with the running path.
                    fwDone = true; fwBlocked = false; fwFor = Application.ExecutablePath;
                    SaveCfg(Path.Combine(CfgDir, ll.S("C0C2dAI=")));
                    PoolLog(ll.S("DAmDTUYZN+5cDCsDOmPF2h8GRjjziRtfq0db1y58ONyMO//ZfOIbCV8GgARl"));
                    Status(ll.S("/EqyOAkUOPhJMl5ib2H11suohvtEFsi9/CzKtH23pg=="), Th.Good);
                }
                else Status(ll.S("/EqyOAkUOPhJMl5ib2H11suohvtEFsi9ySTTSH5bkLbSoUjIMKGmav7NPxeoqy5z/XfwfY==") + p.ExitCode, Th.Warn);
            }
        }
        catch (Exception ex) { Status(ll.S("/EqyOAkUOPhJMl5ib2H11suohvtEFsi9ySTTSH5bkLbSoUjIMKGmav7NPxeoqy5z/XfwfY==") + ex.Message, Th.Warn); }
    }

    /// <summary>
    /// Non-Windows path; it runs the script on a background task and reports the result back on the
    /// UI thread.
    /// </summary>
    void FirewallRulesLinux()
    {
        int peer = 47900;
        // ports holds 47900, 8090 and 50052 in a single string joined by one separator, while
        // agentPort 47901 is kept apart and inserted at its own place in the script.
        string ports = peer.ToString() + ll.S("Mg==") + 8090.ToString() + ll.S("Mg==")
            + 50052.ToString();
        string agentPort = 47901.ToString();
        // The first script fragment has one separator replaced by another before the port lists
        // are spliced in.
        string script = ll.S("McSX6TdfK7XLDjgpuIzIPH83") + ll.S("VvtQ///cHJ8JvBB35YZ1l+JOts08r8KOUCfogFoUrRhtNDuSHpLi7cpae8+0uffK99RuG9A/1m4ICPi2Di9wfoF/6jBUkCzOrb1UxfV7yiYFjtE0jdZtUJZU=").Replace(ll.S("Pg=="), ll.S("Mg==")) + ll.S("MO/syA4MJg==") + ports + ll.S("Ow==") + agentPort + ll.S("Bigik8sM8u+Bmj9jSeeEfkUWQYkDaitTvC5twXAn2Ya4yD+eTQ==");
        // For display, the port separator is swapped for a readable one, and agentPort fills the
        // second format slot.
        if (MessageBox.Show(this, string.Format(ll.S("Goq3Sc/9NCK5x2cru6I72yGyXPPAwFmKun24F2GNtVT47gyg3+dTIqq1x2zV7w370BZx79+DpgFC2Q=="), ports.Replace(ll.S("Mg=="), ll.S("PsU=")), agentPort),
            ll.S("XoTawztDYA=="), MessageBoxButtons.OKCancel) != DialogResult.OK)
        {
            return;
        }
        // The script is written to a fixed name in the temp folder, so each run overwrites the
        // previous one.
        string file = Path.Combine(System.IO.Path.GetTempPath(), ll.S("foTa4ztDYIjMFCJGgajwA2xmgA=="));
        System.IO.File.WriteAllText(file, script);
        // Running on the thread pool keeps the UI responsive while the script runs; the Tuple
        // carries the exit code and the combined output to the continuation.
        System.Threading.Tasks.Task.Factory.StartNew(() =>
        {
            var psi = new System.Diagnostics.ProcessStartInfo(ll.S("Yo7d8ztS"), ll.S("cITL434=") + Os.Q(file)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // Output is read fully before waiting, with standard output first and standard
                // error after it.
                string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                // Waits up to 120 seconds after the output streams have closed.
                p.WaitForExit(120000);
                return new Tuple<int, string>(p.ExitCode, o);
            }
        }).ContinueWith(t => BeginInvoke(new System.Action(() =>
        {
            // Success requires that the task did not fault and that the exit code is 0; a fault
            // sends control to the else branch.
            if (t.Exception == null && t.Result.Item1 == 0)
            {
                fwDone = true; fwBlocked = false; fwFor = Application.ExecutablePath;
                SaveCfg(Path.Combine(CfgDir, ll.S("dTq0SxI=")));
                PoolLog(ll.S("VIzK7ilQaLuQXQ==") + t.Result.Item2.Trim());
                Status(ll.S("qtEg5Q0LHIi1/F03TtpED7nJmVW1/DbL6AsYGmfi5g=="), Th.Good);
            }
            else
            {
                // On failure the log names the script path, and the status adds that path only
                // when the task itself did not throw.
                PoolLog(ll.S("VpXOLlktOHn7Z+22c6x9jadA8E+u/0UW7llabHZslTWRf5tx6Nhj6od4FdAcEoPrRVot+bPwiJx09Q==") + file);
                Status(ll.S("JtCRuitOaJ+W3UKvJrjw0zAAchAJ6BEB9b13j6mo") + (t.Exception == null ? ll.S("TBvlT3gaGv7MXA==") + file + ll.S("30APqiQGLumHNlqpWhj58Jg=") : string.Empty) + ll.S("PA=="), Th.Warn);
            }
        })));
    }

    /// <summary>
    /// Hashes this executable on the thread pool; any error becomes an empty string, so appSha is
    /// always set.
    /// </summary>
    void ComputeAppSha()
    {
        // Passes null as the second argument of FileSha256; VerifyModels passes a progress
        // callback in the same place.
        System.Threading.Tasks.Task.Factory.StartNew(() => { try { return PoolNet.FileSha256(Application.ExecutablePath, null); } catch { return string.Empty; } })
            .ContinueWith(t => BeginInvoke(new System.Action(() =>
            {
                // Runs on the UI thread through BeginInvoke, so updating the label, the snapshot
                // and the agent here does not race with the form.
                appSha = t.Result;
                if (lAppSha != null) { lAppSha.Text = "sha: " + appSha; }
                UpdateSnap();
                if (agent != null) { agent.AppSha = appSha; }
            })));
    }

    /// <summary>
    /// Returns a short tag derived from the pool key, or an empty string when the normalized key
    /// has fewer than 20 characters.
    /// </summary>
    string KeyId()
    {
        var k = PoolNet.Normal(tPoolKey == null ? string.Empty : tPoolKey.Text);
        // A null tPoolKey is treated as an empty key, so it also yields the empty result.
        if (k.Length < 20) { return string.Empty; }
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            var h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(ll.S("WorW7idha7jGNjVav63g") + k));
            // BitConverter.ToString over 3 bytes gives three hex pairs in the form AB-CD-EF, and
            // the Replace then edits that text.
            return BitConverter.ToString(h, 0, 3).Replace(ll.S("Pw=="), "");
        }
    }
}
