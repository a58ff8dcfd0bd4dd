/*
 * Saves the form's settings to a text file of key=value entries and reads them back. It also wraps
 * secrets with Windows DPAPI, restores a saved placement plan, builds the update banner and the
 * support card, runs the update timer, and provides small HTTP and JSON helpers. SaveCfg writes
 * the Named() controls first and then a set of keyed extras. LoadCfg reads the same keys, keeping
 * `loading` true so that change handlers such as the update checkbox do nothing during the pass.
 * Several values are only stashed in saved* fields for later use, as ApplySavedPlan does with the
 * plan. Entries for licensing and the runtime are written and read only when IsMainCfg matches the
 * path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    /// <summary>
    /// The whole file is built in memory and written once, as UTF-8 without a byte-order mark. An
    /// exception thrown before the write leaves the existing file untouched, and no error is
    /// reported.
    /// </summary>
    private void SaveCfg(string path)
    {
        try
        {
            var sb = new System.Text.StringBuilder(ll.S("")); foreach (var kv in Named())
            { Control c = kv.Value;
            // While the llama box is switched, the value saved is normalLlama rather than the
            // visible text, so a temporary switch is not persisted.
            if (c == tLlama && llamaSwitched)
            { sb.Append(kv.Key).Append('=').Append(normalLlama).Append(ll.S("H+8=")); continue; }
            // The same string that ends every entry is replaced inside TextBox text, so a value
            // cannot break its own entry; LoadCfg reverses this. NumericUpDown uses the invariant
            // culture so the decimal separator does not depend on the locale.
            string v = c is TextBox ? ((TextBox)c).Text.Replace(ll.S("H+8="), ll.S("Tos=")) :
                c is ComboBox ? ((ComboBox)c).SelectedIndex.ToString() :
                c is NumericUpDown ? ((NumericUpDown)c).Value.ToString(System.Globalization.CultureInfo.InvariantCulture) :
                c is RadioButton ? (((RadioButton)c).Checked ? ll.S("Iw==") : ll.S("Ig==")) : (((CheckBox)c).Checked ? ll.S("Iw==") : ll.S("Ig=="));
            sb.Append(kv.Key).Append('=').Append(v).Append(ll.S("H+8=")); }
            // Theme and view are each stored as one of two strings. LoadCfg tests only one of
            // them, so any other value selects the other choice.
            sb.Append(ll.S("Zo3d5jsM")).Append(Th.Dark ? ll.S("doTK4A==") : ll.S("fozf4yo=")).Append(ll.S("H+8="));
            sb.Append(ll.S("ZIzd/GM=")).Append(simpleView ? ll.S("YYzV+zJU") : ll.S("c4nU")).Append(ll.S("H+8="));
            // Each calibration entry is the formatted number, then '|', then the key. LoadCfg
            // splits at the first '|', so "1.5|a|b" gives scale 1.5 for key "a|b".
            if (IsMainCfg(path)) foreach (var kv in calib) sb.Append(ll.S("cYTU4jwM")).Append(kv.Value.ToString(ll.S("IsubqH0S"), System.Globalization.CultureInfo.InvariantCulture)).Append('|').Append(kv.Key).Append(ll.S("H+8="));
            if (IsMainCfg(path))
            {
                // If ProtectUnlock returns null, nothing is written and the owner flag is not
                // restored on the next load.
                if (licOwner) { string u = ProtectUnlock(2, ll.S("fZLW7iw=")); if (u != null) sb.Append(ll.S("")).Append(u).Append(ll.S("H+8=")); }
                // LoadCfg accepts the decrypted text only when splitting it on '|' gives exactly
                // three parts, so a key or token containing '|' is dropped on load.
                if (licKey != string.Empty) { string lk = Protect(ll.S("Xq309w==") + licKey + ll.S("bg==") + licToken); sb.Append(ll.S("fozb7jBCYeo=")).Append(lk).Append(ll.S("H+8=")); }
                if (Lic.Server != ll.S("")) sb.Append(ll.S("fozb7jBCYYjZGCJVk7uh")).Append(Lic.Server).Append(ll.S("H+8="));
            }
            // Protect may return a prefixed plain copy when DPAPI throws; Unprotect accepts both
            // forms.
            if (tPoolKey.Text != string.Empty) sb.Append(ll.S("YorX5zVUfeo=")).Append(Protect(tPoolKey.Text)).Append(ll.S("H+8="));
            // Network choices are stored by IP; LoadCfg only stashes them in savedNicReq and
            // savedNicXfer.
            if (Nic(cNicReq) != null) sb.Append(ll.S("fIzb1CxUdeo=")).Append(Nic(cNicReq).Ip).Append(ll.S("H+8="));
            if (Nic(cNicXfer) != null) sb.Append(ll.S("fIzb1CZXYaWX")).Append(Nic(cNicXfer).Ip).Append(ll.S("H+8="));
            if (fwDone) sb.Append(ll.S("")).Append(fwFor).Append(ll.S("H+8="));
            if (mapHidden) sb.Append(ll.S(""));
            if (sBw != null && sBw.Value > 0) sb.Append(ll.S("cJLn5zdcbaOX")).Append(sBw.Value).Append(ll.S("H+8="));
            if (claimIp != string.Empty) sb.Append(ll.S("cYnZ4jMM")).Append(claimIp).Append('|').Append(claimName).Append(ll.S("H+8="));
            // Rig fields are saved in a fixed order: ip, port, role, the GPU and RAM lend flags as
            // 1 or 0, then the name. Both separator strings are replaced inside the name, so it
            // cannot split the list.
            if (rigs.Count > 0) sb.Append(ll.S("YIzf+GM=")).Append(string.Join(ll.S("KQ=="), rigs.Select(x => x.Ip + ll.S("KA==") + x.Port + ll.S("Pg==") + x.Role + ll.S("Pg==") + (x.LendGpu ? 1 : 0) + ll.S("Pg==") + (x.LendRam ? 1 : 0) + ll.S("Pg==") + x.Name.Replace(ll.S("Pg=="), ll.S("Mg==")).Replace(ll.S("KQ=="), ll.S("Mg=="))).ToArray())).Append(ll.S("H+8="));
            sb.Append(ll.S("cZHA1Cpeb7LEDm0=")).Append(CtxValue).Append(ll.S("H+8="));
            if (Runtimes.Chosen != string.Empty) sb.Append(ll.S("")).Append(Runtimes.Chosen).Append(ll.S("H+8="));
            if (buildFolder != string.Empty) sb.Append(ll.S("cJDR5zpuYL7YQA==")).Append(buildFolder).Append(ll.S("H+8="));
            if (modelsFolder != string.Empty) sb.Append(ll.S("")).Append(modelsFolder).Append(ll.S("H+8="));
            SaveLlamaChoices(sb);
            sb.Append(ll.S("doDO4j1Ud+o=")).Append(string.Join(ll.S("Pg=="), Used().Select(g => g.Id).ToArray())).Append(ll.S("H+8="));
            // ApplySavedPlan splits this value on ';' and expects tablesAt, an order flag, then
            // one "core,exp" part per plan row.
            if (Plan.Count > 0) sb.Append(ll.S("YonZ5WM=")).Append(tablesAt).Append(customOrder ? ll.S("KYY=") : ll.S("KYQ=")).Append(';').Append(string.Join(ll.S("KQ=="), Plan.Select(r => r.CoreAt + ll.S("Pg==") + r.ExpAt).ToArray())).Append(ll.S("H+8="));
            File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>
    /// Values are applied in file order, so a later duplicate key overwrites an earlier one.
    /// </summary>
    private void LoadCfg(string path)
    {
        if (!File.Exists(path)) return;
        loading = true;
        var map = Named(); savedPlan = null;
        string[] lines = File.ReadAllLines(path);
        // If the first line matches and its first group parses below 7, the file is treated as
        // legacy and the entries listed at the legacy check are skipped.
        var firstMatch = lines.Length > 0 ? Regex.Match(lines[0], ll.S("")) : Match.Empty;
        bool legacyMem = firstMatch.Success && int.Parse(firstMatch.Groups[1].Value) < 7;
        foreach (string line in lines)
        {
            int eq = line.IndexOf('=');
            // Lines with no '=', with '=' first, or with the skip prefix are ignored. The split
            // happens at the first '=', so "a=b=c" gives key "a" and value "b=c".
            if (eq <= 0 || line.StartsWith(ll.S("KQ==")))
                continue;
            string k = line.Substring(0, eq), v = line.Substring(eq + 1);
            // LoadLlamaChoice sees each entry first; when it returns true, the entry is consumed.
            if (LoadLlamaChoice(k, v))
                continue;
            if (k == ll.S("doDO4j1Udw==")) { savedDevs = v; continue; }
            if (k == ll.S("YonZ5Q==")) { savedPlan = v; continue; }
            if (k == ll.S("Zo3d5js=")) { Th.Set(v != ll.S("fozf4yo=")); continue; }
            if (k == ll.S("ZIzd/A==")) { simpleView = v != ll.S("c4nU"); continue; }
            if (k == ll.S("cYTU4jw="))
            { int bar = v.IndexOf('|'); double scale; if (bar > 0 && double.TryParse(v.Substring(0, bar), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scale)) calib[v.Substring(bar + 1)] = scale; continue; }
            // These keys are read and discarded.
            if (k == ll.S("YpfX") || k == ll.S("Zozd+Q==") || k == ll.S("YpfX1CpJ")) continue;
            // License entries are taken only from the main config. A decryption failure leaves the
            // flags unset.
            if (k == ll.S("")) { if (IsMainCfg(path)) { var u = UnprotectUnlock(v); if (u != null && u.Item2 == ll.S("fZLW7iw=")) licOwner = true; } continue; }
            if (k == ll.S("fozb7jBCYQ==")) { if (IsMainCfg(path)) { string[] sp = Unprotect(v).Split('|'); if (sp.Length == 3 && sp[0] == ll.S("Xq30")) { licKey = sp[1]; licToken = sp[2]; } } continue; }
            // The server value is accepted only when its trimmed text matches the pattern.
            if (k == ll.S("fozb7jBCYYjZGCJVk7s=")) { if (Regex.IsMatch(v.Trim(), ll.S(""))) Lic.Server = v.Trim(); continue; }
            if (k == ll.S("YorX5zVUfQ==")) { tPoolKey.Text = Unprotect(v); continue; }
            if (k == ll.S("YIzf+A==")) { savedRigs = v; continue; }
            // fwDone is true only when the stored path equals the current executable path,
            // ignoring case; moving the executable makes it false.
            if (k == ll.S("")) { fwFor = v; fwDone = string.Equals(v, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase); continue; }
            if (k == ll.S("f4TI1DZYYLPPEw==")) { mapHidden = v == ll.S("Iw=="); continue; }
            if (k == ll.S("")) { if (IsMainCfg(path)) Runtimes.Chosen = v.Trim(); continue; }
            if (k == ll.S("cJDR5zpuYL7Y")) { buildFolder = v.Trim(); continue; }
            if (k == ll.S("")) { modelsFolder = v.Trim(); continue; }
            // The index is clamped to BwNames. With 4 names, a stored 9 becomes Min(3, 9) = 3 and
            // a stored -2 becomes 0.
            if (k == ll.S("cJLn5zdcbaM=")) { int bi; if (int.TryParse(v, out bi) && sBw != null) { sBw.Value = Math.Max(0, Math.Min(BwNames.Length - 1, bi)); lBw.Text = BwNames[sBw.Value]; bwPending = true; } continue; }
            if (k == ll.S(""))
            { var p = v.Split('|'); claimIp = p[0]; claimName = p.Length > 1 ? p[1] : p[0]; continue; }
            if (k == ll.S("fIzb1CxUdQ==")) { savedNicReq = v; continue; }
            if (k == ll.S("fIzb1CZXYaU=")) { savedNicXfer = v; continue; }
            if (k == ll.S("cZHA")) continue;
            if (legacyMem && (k == ll.S("YK7Owz9dYg==") || (k == ll.S("cZHA1Cpeb7LEDg==") && v.Trim() == ll.S("J9eMuWYJ")))) continue;
            // The chosen slider position is the last CtxSteps index whose step is at most the
            // wanted value. For steps {2048, 4096, 8192} and 6000, that is index 1. With no match,
            // FindLastIndex gives -1 and Max turns it into 0.
            if (k == ll.S("cZHA1Cpeb7LEDg=="))
            { int want; if (int.TryParse(v, out want)) { int j = Array.FindLastIndex(CtxSteps, cs => cs <= want); sCtx.Value = Math.Max(0, j); ctxSaved = true; } continue; }
            // Any other key must name a control; unknown keys are ignored.
            Control c; if (!map.TryGetValue(k, out c)) continue;
            // Each control has its own try, so a malformed value skips only that control. ComboBox
            // indexes out of range are ignored, and NumericUpDown values are clamped to Minimum
            // and Maximum.
            try
            {
                if (c is TextBox) ((TextBox)c).Text = v.Replace(ll.S("Tos="), ll.S("H+8="));
                else if (c is ComboBox)
                { int i = int.Parse(v); if (i >= 0 && i < ((ComboBox)c).Items.Count) ((ComboBox)c).SelectedIndex = i; }
                else if (c is NumericUpDown)
                { var nud = (NumericUpDown)c; nud.Value = Math.Max(nud.Minimum, Math.Min(nud.Maximum, decimal.Parse(v, System.Globalization.CultureInfo.InvariantCulture))); }
                else if (c is RadioButton) { if (v == ll.S("Iw==")) ((RadioButton)c).Checked = true; }
                else if (c is CheckBox) ((CheckBox)c).Checked = v == ll.S("Iw==");
            }
            catch { }
        }
        // After the pass, the current llama text becomes the normal value and the switch is
        // cleared, matching what SaveCfg expects.
        lCtx.Text = CtxText();
        llamaSwitched = false;
        normalLlama = tLlama.Text;
        if (IsMainCfg(path)) LicEvaluate(true);
        loading = false;
    }
    /// <summary>
    /// Full paths are compared ignoring case, so relative or differently cased paths to the main
    /// config still match. Invalid paths give false.
    /// </summary>
    private bool IsMainCfg(string path)
    {
        try { return string.Equals(Path.GetFullPath(path), Path.GetFullPath(Path.Combine(CfgDir, ll.S(""))), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
    /// <summary>
    /// Encrypts "marker, type, text" with CurrentUser scope and UnlockSalt as entropy, so only the
    /// same Windows account can decrypt it. Returns a prefix plus Base64, or null on any failure.
    /// </summary>
    private static string ProtectUnlock(int t, string tx)
    {
        try
        {
            byte[] d = ProtectedData.Protect(Encoding.UTF8.GetBytes(ll.S("") + t + ll.S("bg==") + tx), UnlockSalt, DataProtectionScope.CurrentUser);
            return ll.S("") + Convert.ToBase64String(d);
        }
        catch { return null; }
    }
    /// <summary>
    /// Removes a 6-character prefix. The result is accepted only with three '|' parts, the expected
    /// marker first and a type of 1 or 2; anything else, including a decryption error, gives null.
    /// </summary>
    private static Tuple<int, string> UnprotectUnlock(string v)
    {
        try
        {
            if (!v.StartsWith(ll.S(""))) return null;
            byte[] raw = Convert.FromBase64String(v.Substring(6));
            string[] parts = Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, UnlockSalt, DataProtectionScope.CurrentUser)).Split('|');
            int t;
            if (parts.Length == 3 && parts[0] == ll.S("Wrb0") && int.TryParse(parts[1], out t) && t >= 1 && t <= 2) return Tuple.Create(t, parts[2]);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Uses fixed entropy and CurrentUser scope. If protection throws, it returns a different
    /// prefix followed by the unchanged text.
    /// </summary>
    private static string Protect(string s)
    {
        try { byte[] b = ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Encoding.UTF8.GetBytes(ll.S("WorW7idibKXfEztzmabw")), DataProtectionScope.CurrentUser); return ll.S("") + Convert.ToBase64String(b); }
        catch { return ll.S("YonZ4jAL") + s; }
    }
    /// <summary>
    /// Both prefixes are 6 characters long. An unknown prefix or a failure returns an empty string,
    /// not null.
    /// </summary>
    private static string Unprotect(string s)
    {
        try
        {
            if (s.StartsWith(ll.S("")))
            { byte[] b = ProtectedData.Unprotect(Convert.FromBase64String(s.Substring(6)), Encoding.UTF8.GetBytes(ll.S("WorW7idibKXfEztzmabw")), DataProtectionScope.CurrentUser); return Encoding.UTF8.GetString(b); }
            if (s.StartsWith(ll.S("YonZ4jAL"))) return s.Substring(6);
        }
        catch { }
        return string.Empty;
    }
    /// <summary>
    /// The rows are rebuilt before the count is compared. If the number of saved row parts differs
    /// from Plan.Count, AutoPlace runs instead and savedPlan is kept; it is also kept when the
    /// model is null.
    /// </summary>
    private void ApplySavedPlan(string p)
    {
        string[] parts = p.Split(';');
        if (model == null || parts.Length < 3) return;
        BuildPlanRows();
        if (parts.Length - 2 != Plan.Count) { AutoPlace(); return; }
        int at;
        if (int.TryParse(parts[0], out at)) tablesAt = at;
        customOrder = parts[1] == ll.S("cQ==");
        // Saved indexes beyond the current device list become -1. With two used devices, last is
        // 1, so "3,0" gives CoreAt -1 and ExpAt 0.
        int last = Used().Count - 1;
        for (int i = 0; i < Plan.Count; i++)
        {
            string[] c = parts[i + 2].Split(',');
            int ca, ea;
            if (c.Length == 2 && int.TryParse(c[0], out ca) && int.TryParse(c[1], out ea)) { Plan[i].CoreAt = ca > last ? -1 : ca; Plan[i].ExpAt = ea > last ? -1 : ea; }
        }
        savedPlan = null;
    }

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Unhandled UI-thread exceptions show a dialog; choosing Abort exits the application.
        Application.ThreadException += (s, e) => { using (var d = new ThreadExceptionDialog(e.Exception)) if (d.ShowDialog() == DialogResult.Abort) Application.Exit(); };
        Application.Run(new MainForm());
    }
    /// <summary>
    /// Builds the hidden top banner; it becomes visible only through UpdBanner.
    /// </summary>
    private void BuildUpdateBanner()
    {
        updBanner = new Panel { Dock = DockStyle.Top, Height = 46, Visible = false, Tag = ll.S("cYTK7w=="), Padding = new Padding(16, 0, 12, 0) };
        lUpd1 = new Label { Left = 16, Top = 5, Width = 700, Height = 20, Font = new Font(ll.S(""), 10f), UseMnemonic = false, AutoEllipsis = true, Tag = ll.S("dIzA7jo="), ForeColor = Color.FromArgb(34, 197, 94) };
        lUpd2 = new Label { Left = 16, Top = 24, Width = 700, Height = 18, Font = new Font(ll.S("QYDf5DsRUZ4="), 8.75f), UseMnemonic = false, AutoEllipsis = true, Tag = ll.S("f5DM7jo=") };
        bUpdNow = new Button { Width = 140, Height = 30, Top = 8, Text = ll.S(""), FlatStyle = FlatStyle.Flat, Font = new Font(ll.S(""), 9f), Tag = ll.S("YIDZ7yc="), BackColor = Color.FromArgb(22, 163, 74), ForeColor = Color.White, Cursor = Cursors.Hand };
        bUpdNotes = new Button { Width = 110, Height = 30, Top = 8, Text = ll.S(""), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        bUpdLater = new Button { Width = 80, Height = 30, Top = 8, Text = ll.S("XoTM7iw="), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        bUpdNow.FlatAppearance.BorderSize = 0;
        updBanner.Controls.AddRange(new Control[] { lUpd1, lUpd2, bUpdNow, bUpdNotes, bUpdLater });
        updBanner.Resize += delegate
        {
            // The buttons are right-aligned from the panel width. For a width of 1000: Later 908,
            // Notes 790, Now 642, and the labels 614 (at least 200).
            bUpdLater.Left = updBanner.Width - 92; bUpdNotes.Left = bUpdLater.Left - 118; bUpdNow.Left = bUpdNotes.Left - 148;
            lUpd2.Width = lUpd1.Width = Math.Max(200, bUpdNow.Left - 28);
        };
        bUpdLater.Click += delegate
        {
            // If an automatic countdown is running, Later cancels it and the banner stays with a
            // message. Otherwise the offered version is remembered, the banner is hidden, and the
            // pages are resized.
            if (updCountdown != null && updCountdown.Enabled) { updCountdown.Stop(); updAutoGo = false; UpdBanner(ll.S("R5Xc6ipUJA==") + upd.Version + ll.S(""), ll.S("XZeY+yxUd6SKLzVQgqjuG2J7h8yg"), ll.S("")); return; }
            updLaterVer = upd != null ? upd.Version : string.Empty; updBanner.Visible = false; SizePages();
        };
        bUpdNotes.Click += delegate { if (upd != null) MessageBox.Show(this, ll.S("") + upd.Version + ll.S("KOiyhlQ=") + (upd.Notes.Trim() != string.Empty ? upd.Notes.Replace(ll.S("H+8="), ll.S("GA==")).Replace(ll.S("GA=="), ll.S("H+8=")) : ll.S("OovXqzBecLLZVA==")), ll.S("XoTawztDYA==")); };
        bUpdNow.Click += delegate { UpdNowClicked(); };
    }
    /// <summary>
    /// An empty button text hides the action button. SizePages runs only when the banner changes
    /// from hidden to visible, since only that changes the layout.
    /// </summary>
    private void UpdBanner(string one, string two, string button)
    {
        lUpd1.Text = one; lUpd2.Text = two; bUpdNow.Text = button; bUpdNow.Visible = button != string.Empty;
        bUpdNotes.Visible = upd != null && upd.Notes.Trim() != string.Empty;
        bool was = updBanner.Visible;
        updBanner.Visible = true;
        if (!was) SizePages();
    }
    private void BuildSupportCard(Panel p, int y)
    {
        var c = Card(p, ll.S(""), 14, y, 1232, 150, null);
        int L = 17, yy = 46;
        Button bS = B(c, ll.S(""), L, yy, 170, true, 34); bS.Click += delegate { ShowSupportForm(); };
        Button bW = B(c, ll.S(""), L + 180, yy, 150, false, 34); bW.Click += delegate { OpenUrl(SiteBase() + ll.S("fozb7jBCYfjZCCBTmbvoQTJ9mA==")); };
        Button bD = B(c, ll.S("VIDZ/ytDYffYGCFWk7roHA=="), L + 340, yy, 150, false, 34); bD.Click += delegate { OpenUrl(SiteBase() + ll.S("")); };
        Button bU = B(c, ll.S("UY3d6DURYrjYXSVTkqjoCjE="), L + 500, yy, 160, false, 34); bU.Click += delegate { UpdCheck(true); };
        kUpdCheck = K(c, ll.S(""), L, 92, 560, true);
        // Automatic update is disabled when not running on Windows.
        kUpdAuto = K(c, Os.Win ? ll.S("") : ll.S(""), L + 580, 92, 620, false); if (!Os.Win) kUpdAuto.Enabled = false;
        // The loading guard stops LoadCfg from starting a network check when it restores this
        // checkbox.
        kUpdCheck.CheckedChanged += delegate { if (!loading && kUpdCheck.Checked) UpdCheck(false); };
        lUpdState = new Label { Left = L + 680, Top = yy + 8, Width = 520, Height = 20, UseMnemonic = false, Tag = ll.S("f5DM7jo="), Text = ll.S("") };
        c.Controls.Add(lUpdState);
        lSupMail = new Label { Left = L, Top = 120, Width = 1180, Height = 20, UseMnemonic = false, Tag = ll.S("f5DM7jo="), Font = new Font(ll.S("QYDf5DsRUZ4="), 8.75f), Text = ll.S("") };
        c.Controls.Add(lSupMail);
    }
    /// <summary>
    /// Values below 1 MiB are shown as whole KiB, never less than 1: 500 bytes gives 0, raised to
    /// 1. Larger values are shown in MiB, so 3145728 gives 3 formatted.
    /// </summary>
    private static string MB(long b) { if (b < 1048576) return Math.Max(1, b / 1024) + ll.S("Mq76"); return (b / 1048576.0).ToString(ll.S("IsuI")) + ll.S("Mqj6"); }
    /// <summary>
    /// Keeps only the scheme and authority of Lic.Server; a server that does not parse falls back
    /// to the fixed address.
    /// </summary>
    private static string SiteBase() { try { var u = new Uri(Lic.Server); return u.Scheme + ll.S("KMqX") + u.Authority + ll.S("PQ=="); } catch { return ll.S("epHM+y0LK/jGHDJLk7v4QSF6hZQ="); } }
    /// <summary>
    /// The second attempt runs only off Windows and passes the URL to an external opener.
    /// </summary>
    private void OpenUrl(string u) { try { Process.Start(u); } catch { try { if (!Os.Win) Process.Start(ll.S("aoHfpjFBYbk="), u); } catch { } } }
    /// <summary>
    /// For a matching command-line flag, the argument after it is reported as the version. A
    /// leftover file next to the executable is deleted.
    /// </summary>
    private void UpdStart()
    {
        BuildUpdateBannerDone();
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (a.StartsWith(ll.S("")))
            {
                string ver = Environment.GetCommandLineArgs().SkipWhile(x => x != a).Skip(1).FirstOrDefault() ?? string.Empty;
                Status(ll.S("") + (ver != string.Empty ? ll.S("") + ver + ll.S("Ow==") : string.Empty) + ll.S("") + Path.GetFileNameWithoutExtension(Application.ExecutablePath) + ll.S("PJXK7ihYa6LZUzVbk+c="), Th.Good);
            }
        }
        try { string oldb = Application.ExecutablePath + ll.S("PIvd/A=="); if (File.Exists(oldb)) File.Delete(oldb); } catch { }
        updTimer = new Timer { Interval = 60000 };
        // The first check happens about 25 seconds after start, on the next 60-second tick after
        // that. Later checks wait 6 hours.
        updNextCheck = DateTime.Now.AddSeconds(25);
        updTimer.Tick += delegate
        {
            // The countdown starts only when an update is ready, automatic updates are allowed, no
            // restart or countdown is under way, and ModelBusy is false.
            if (updReady && updAutoGo && !updRestarting && (updCountdown == null || !updCountdown.Enabled) && !ModelBusy())
                UpdCountdownStart();
            if (kUpdCheck != null && kUpdCheck.Checked && DateTime.Now >= updNextCheck)
            {
                updNextCheck = DateTime.Now.AddHours(6);
                UpdCheck(false);
            }
        };
        updTimer.Start();
    }
    private void BuildUpdateBannerDone() { }
    /// <summary>
    /// Busy means a model is loading or the started process has not exited.
    /// </summary>
    private bool ModelBusy() { return modelLoading || (proc != null && !proc.HasExited); }
    private static string HttpGet(string url)
    {
        // Adds TLS 1.2 and 1.3 to the process-wide setting, which affects every later request. If
        // that throws, TLS 1.2 alone is added.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
        catch { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } }
        // Download errors are not caught and propagate to the caller.
        using (var c = new WebClient()) { c.Headers[HttpRequestHeader.UserAgent] = ll.S("XoTawztDYPidU2A="); c.Encoding = Encoding.UTF8; return c.DownloadString(url); }
    }
    /// <summary>
    /// Returns null when the top-level JSON is not an object; the length limit is raised to its
    /// maximum.
    /// </summary>
    internal static Dictionary<string, object> Json(string s) { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(s) as Dictionary<string, object>; }
    /// <summary>
    /// A missing key, a null value or a null dictionary gives an empty string; numbers are
    /// formatted with the invariant culture.
    /// </summary>
    internal static string JS(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : string.Empty; }
    /// <summary>
    /// Returns 0 when the value is missing or is not a whole number.
    /// </summary>
    internal static long JL(Dictionary<string, object> d, string k) { long n; return long.TryParse(JS(d, k), out n) ? n : 0; }
}
