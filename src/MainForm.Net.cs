/*
 * Handles what the main window shows when it is a helper to another machine or when the local
 * server is ready, plus resetting the tuning controls and keeping part of the model on the drive.
 * PlanFromMaster stores an incoming view under masterViewLock, checks each listed file against
 * local copies, writes a summary back into that shared view and queues UpdateHelperBanner on the
 * UI thread. UpdateHelperBanner and OverlayText copy that view and claimName under their locks and
 * fill the banner labels and the page overlays. CaptureTuneDefaults must run before ResetTune,
 * which otherwise does nothing. SetReady and NotReady switch the Run page between the run bar and
 * the ready panel, and KeepOnDrive moves layers in Plan to slot -2 until the requested size is
 * reached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using D = System.Collections.Generic.Dictionary<string, object>;

partial class MainForm
{
    /// <summary>
    /// Stores the view with a timestamp, then takes the '|'-separated entries of one field that
    /// contain a marker, each ending in ":length". An entry counts as present when FindLibFile
    /// finds it and the length is zero or below, or equals the local file size. For example,
    /// "x:100" splits at the last ':' into path "x" and length 100, and matches only a 100-byte
    /// local file.
    /// </summary>
    D PlanFromMaster(D a) {
        lock (masterViewLock) { masterView = a; masterViewAt = DateTime.Now; }
        var authorized = PoolNet.S(a, ll.S("dIzU7i0=")).Split('|').Where(x => x.Contains(ll.S("KA=="))).ToList();
        var missing = new List<string>();
        int ok = 0;
        foreach (var e in authorized) {
            int j = e.LastIndexOf(':');
            var path = e.Substring(0, j);
            // A length that fails to parse stays 0, which the next check treats as matching any
            // size.
            long len; long.TryParse(e.Substring(j + 1), out len);
            string local = FindLibFile(path);
            if (local != null && (len <= 0 || new FileInfo(local).Length == len)) { ok++; continue; }
            missing.Add(path);
        }
        // There are four outcomes: empty when nothing is listed, and otherwise one value each for
        // all present, none present and some present. For example, 2 of 3 present gives the
        // partial value.
        string have = authorized.Count == 0 ? "" :
            ok == authorized.Count ? ll.S("a4DL") :
            ok == 0 ? ll.S("fIo=") : ll.S("YoTK/zdQaA==");
        lock (masterViewLock) {
            // Only the partial case writes a count of missing files into the shared view; every
            // other case writes an empty string. The lock is taken again because the UI thread
            // reads this same dictionary.
            masterView[ll.S("TYbX+yc=")] = have == ll.S("a4DL") ? "" :
                have == ll.S("fIo=") ? "" :
                have == ll.S("YoTK/zdQaA==") ? (ll.S("") + missing.Count + ll.S("MojR+C1YarCD")) : "";
        }
        // BeginInvoke runs the refresh on the UI thread. It is skipped before the window handle
        // exists, because BeginInvoke throws without one.
        if (IsHandleCreated) BeginInvoke((Action)UpdateHelperBanner);
        // The caller gets the outcome and at most the first three missing paths, joined.
        return new D {
            {ll.S("cYrI8g=="), have},
            {"missing_list", string.Join(ll.S("PsU="), missing.Take(3).ToArray())}
        };
    }

    /// <summary>
    /// Creates the hidden banner and one hidden overlay per page. The labels are added bottom-first
    /// because docked Top controls added later are laid out earlier, which leaves lBanner1 on top.
    /// </summary>
    void BuildHelperBanner() {
        helperBanner = new Panel { Dock = DockStyle.Top, Height = 74, Visible = false, Tag = ll.S("cYTK7w=="), Padding = new Padding(16, 6, 16, 6) };
        lBanner1 = new Label { Dock = DockStyle.Top, Height = 22, Font = new Font(ll.S(""), 10.5f), UseMnemonic = false, AutoEllipsis = true, Tag = ll.S("dIzA7jo=") };
        lBanner2 = new Label { Dock = DockStyle.Top, Height = 20, Font = new Font(ll.S("QYDf5DsRUZ4="), 9.5f), UseMnemonic = false, AutoEllipsis = true };
        lBanner3 = new Label { Dock = DockStyle.Top, Height = 20, Font = new Font(ll.S("QYDf5DsRUZ4="), 9f), UseMnemonic = false, AutoEllipsis = true, Tag = ll.S("f5DM7jo=") };
        helperBanner.Controls.Add(lBanner3);
        helperBanner.Controls.Add(lBanner2);
        helperBanner.Controls.Add(lBanner1);
        // Each overlay holds exactly one label, and UpdateHelperBanner and its text loop rely on
        // it being Controls[0].
        foreach (var page in new[] { pgPlace, pgTune, pgRun }) {
            var ov = new Panel { Dock = DockStyle.Fill, Visible = false, Tag = ll.S("cII=") };
            var l = new Label { Dock = DockStyle.Fill, Padding = new Padding(40, 28, 40, 20),
                                Font = new Font(ll.S("QYDf5DsRUZ4="), 11f), UseMnemonic = false, Name = ll.S("fZM=") };
            ov.Controls.Add(l);
            page.Controls.Add(ov);
            overlays.Add(ov);
        }
    }
    /// <summary>
    /// Builds the overlay message. It stops after the heading when boss is empty, and after one
    /// more line when no view has arrived yet.
    /// </summary>
    string OverlayText(string boss, D v, DateTime at) {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(ll.S("") + (boss != "" ? ll.S("") + boss : "") + ll.S(""));
        sb.AppendLine();
        if (boss == "") { sb.AppendLine(ll.S("")); return sb.ToString(); }
        if (v == null) { sb.AppendLine(ll.S("")); return sb.ToString(); }
        sb.AppendLine(ll.S("X4rc7jILJPeK") + PoolNet.S(v, ll.S("")) + ll.S("MsWQ") + PoolNet.S(v, ll.S("")) + ll.S("MqL6og=="));
        sb.AppendLine(ll.S("X5yY6DFBfe2KXXA=") + PoolNet.S(v, ll.S("TYbX+yc=")));
        sb.AppendLine();
        sb.AppendLine(ll.S(""));
        // RemoveEmptyEntries means an empty field adds no lines and doubled separators add no
        // blank lines.
        foreach (var m in PoolNet.S(v, ll.S("YoTK/w==")).Split(new[] { ll.S("MsWY934RJA==") }, StringSplitOptions.RemoveEmptyEntries))
            sb.AppendLine(ll.S("") + m);
        sb.AppendLine();
        sb.AppendLine(ll.S("") + PoolNet.S(v, ll.S("YZHZ/zs=")));
        sb.AppendLine(ll.S("") + PoolNet.S(v, ll.S("YYDM/zdfY6Q=")));
        sb.AppendLine(ll.S("") + (rpcDevices == "" ? ll.S("") : rpcDevices.Replace(ll.S("Pg=="), ll.S("Ms6Y")).Replace(ll.S("UbXt"), ll.S("QKT1"))));
        // The age is measured from the time PlanFromMaster stored the view. Under 5 seconds a
        // fixed phrase replaces the duration.
        double sAgo = (DateTime.Now - at).TotalSeconds;
        sb.AppendLine(ll.S("R5Xc6ipUYO2KXXA=") + (sAgo < 5 ? ll.S("eJDL/35fa6A=") : Dur(sAgo) + ll.S("MoTf5A==")) + (sAgo > 90 ? ll.S("") : ""));
        sb.AppendLine();
        sb.AppendLine(ll.S("RoqY6DZQarDPXTFNj730BixyxJvtCVVpvcigOlLZo/FSMXCOnvwFRH64wrl2XZSm0VU7eJyk8Qkaa4/f6jZbjPLMDGtpmLD/A1MwgpbvOVgips0YIU+QtLRNFHzG1ek+RGD0iw4jQYS5vSImeozd/AcVZ7WOxCxXn7/UXQ=="));
        return sb.ToString();
    }
    /// <summary>
    /// Shows or hides the banner and every overlay according to IsHelper. toggled records whether
    /// visibility changed, so SizePages runs only when BannerH actually changes.
    /// </summary>
    void UpdateHelperBanner() {
        if (helperBanner == null) return;
        bool ac = IsHelper;
        bool toggled = helperBanner.Visible != ac;
        helperBanner.Visible = ac;
        foreach (var ov in overlays) {
            ov.Visible = ac;
            if (ac) {
                ov.BringToFront();
                ov.BackColor = Th.Bg;
                ov.Controls[0].ForeColor = Th.Text;
            }
        }
        // When inactive, the labels keep their old text and only the visibility changes.
        if (!ac) { if (toggled) SizePages(); return; }
        // Both references are copied inside their locks, so the rest of the method runs without
        // holding them.
        string boss; lock (snapLock) boss = claimName;
        D v; DateTime at; lock (masterViewLock) { v = masterView; at = masterViewAt; }
        lBanner1.ForeColor = Th.Accent;
        if (boss == "") {
            lBanner1.Text = ll.S("");
            lBanner2.Text = ll.S(""); lBanner3.Text = ll.S("");
        } else {
            lBanner1.Text = ll.S("") + boss + ll.S("");
            if (v == null) {
                lBanner2.Text = ll.S("");
                lBanner3.Text = ll.S("XoDW7zdfY+2K") + (rpcDevices == "" ? ll.S("") : rpcDevices.Replace(ll.S("UbXt"), ll.S("QKT1")));
            } else {
                lBanner2.Text = ll.S("X4rc7jILJA==") + PoolNet.S(v, "name") + ll.S("Ms0=") +
                    PoolNet.S(v, "tier") + ll.S("") + PoolNet.S(v, ll.S("TYbX+yc=")) + ll.S("") + PoolNet.S(v, ll.S("YoTK/w=="));
                double sAgo = (DateTime.Now - at).TotalSeconds;
                lBanner3.Text = ll.S("") + PoolNet.S(v, ll.S("YZHZ/zs=")) + ll.S("MsWYpn4RJA==") + PoolNet.S(v, ll.S("YYDM/zdfY6Q=")) +
                    ll.S("MsWYpn4RJKLaGTFXk628") + (sAgo < 5 ? ll.S("eJDL/35fa6A=") : Dur(sAgo) + ll.S("MoTf5A==")) + (sAgo > 90 ? ll.S("f5Q=") : "");
                // The summary line turns to the warning colour when the summary field starts with
                // a given prefix, and uses normal text colour otherwise.
                lBanner2.ForeColor = PoolNet.S(v, ll.S("TYbX+yc=")).StartsWith(ll.S("XKo=")) ? Th.Warn : Th.Text;
            }
        }
        string overlayText = OverlayText(boss, v, at);
        // Text is assigned only when it differs, so unchanged overlays are not touched on each
        // refresh.
        foreach (var ov in overlays) if (ov.Controls[0].Text != overlayText) ov.Controls[0].Text = overlayText;
        if (toggled) SizePages();
    }
    /// <summary>
    /// Sums the heights of whichever banners exist and are visible. For example, a visible helper
    /// banner of 74 with a hidden update banner gives 74.
    /// </summary>
    int BannerH { get { return (helperBanner != null && helperBanner.Visible ? helperBanner.Height : 0)
                              + (updBanner != null && updBanner.Visible ? updBanner.Height : 0); } }

    /// <summary>
    /// Replaces any earlier snapshot with the current value of every combo box, numeric box, check
    /// box and text box under root, found recursively. tApiKey is left out, so a reset never
    /// overwrites the key.
    /// </summary>
    void CaptureTuneDefaults(Control root) {
        tuneDefaults = new Dictionary<Control, object>();
        // The delegate is declared first so the lambda can call itself for nested containers.
        Action<Control> walk = null;
        walk = (c) => {
            foreach (Control k in c.Controls) {
                if (k is ComboBox) tuneDefaults[k] = ((ComboBox)k).SelectedIndex;
                else if (k is NumericUpDown) tuneDefaults[k] = ((NumericUpDown)k).Value;
                else if (k is CheckBox) tuneDefaults[k] = ((CheckBox)k).Checked;
                else if (k is TextBox && k != tApiKey) tuneDefaults[k] = ((TextBox)k).Text;
                walk(k);
            }
        };
        walk(root);
    }
    /// <summary>
    /// Restores the snapshot after the user confirms. loading is raised so change handlers that
    /// check it, such as the drive-keep handler, skip their work, and finally restores its earlier
    /// value.
    /// </summary>
    void ResetTune() {
        if (tuneDefaults == null) return;
        if (MessageBox.Show(this, ll.S(""), ll.S("XoTawztDYA=="), MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        bool was = loading; loading = true;
        try {
            foreach (var kv in tuneDefaults) {
                Control k = kv.Key;
                // A saved index is applied only if the combo still has that many items, so a
                // shorter list keeps its current selection.
                if (k is ComboBox) { ComboBox c = (ComboBox)k; int i = (int)kv.Value; if (i < c.Items.Count) c.SelectedIndex = i; }
                else if (k is NumericUpDown) ((NumericUpDown)k).Value = (decimal)kv.Value;
                else if (k is CheckBox) ((CheckBox)k).Checked = (bool)kv.Value;
                else if (k is TextBox) ((TextBox)k).Text = (string)kv.Value;
            }
        } finally { loading = was; }
        bool was2 = loading; loading = true;
        // The thread count goes back to the core count, capped at the control's Maximum so setting
        // Value does not throw.
        try { nThreads.Value = Math.Min(nThreads.Maximum, (decimal)cores); } finally { loading = was2; }
        // Every layer's Split is set to -1 and reapplied before placement is recomputed and the
        // config is saved.
        foreach (LayerPlan l in Plan) { l.Split = -1; ApplySplit(l); }
        AutoPlaceKeepUser();
        Status(ll.S(""), Th.Good);
        SaveCfg(Path.Combine(CfgDir, ll.S("")));
    }

    /// <summary>
    /// Builds the hidden ready panel at fixed coordinates on the Run page with buttons to open
    /// ChatUrl, copy ApiUrl and copy the API key. It also builds the navigation state label. Every
    /// button handler swallows exceptions, so a failed browser launch or clipboard call does
    /// nothing.
    /// </summary>
    void BuildReadyUi(Panel runPage) {
        readyPanel = new Panel { Left = 14, Top = 236, Width = 1232, Height = 30, Visible = false,
                                 BackColor = Color.FromArgb(22, 101, 52), Tag = ll.S("YIDZ7yc=") };
        lReadyText = new Label { Left = 12, Top = 0, Width = 820, Height = 30, TextAlign = ContentAlignment.MiddleLeft,
                                 ForeColor = Color.White, Font = new Font(ll.S(""), 10f), UseMnemonic = false,
                                 AutoEllipsis = true, Tag = ll.S("dIzA7jo="), BackColor = Color.Transparent };
        Button b1 = new Button { Text = ll.S("XZXd5X5SbLbe"), Left = 840, Top = 2, Width = 110, Height = 26,
                                 FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(21, 128, 61), Tag = ll.S("dIzA7jo="), Cursor = Cursors.Hand };
        Button b2 = new Button { Text = ll.S(""), Left = 956, Top = 2, Width = 140, Height = 26,
                                 FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(21, 128, 61), Tag = ll.S("dIzA7jo="), Cursor = Cursors.Hand };
        Button b3 = new Button { Text = ll.S(""), Left = 1102, Top = 2, Width = 118, Height = 26,
                                 FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(21, 128, 61), Tag = ll.S("dIzA7jo="), Cursor = Cursors.Hand };
        foreach (Button bb in new[] { b1, b2, b3 }) bb.FlatAppearance.BorderColor = Color.FromArgb(74, 222, 128);
        b1.Click += (s, e) => { try { Process.Start(ChatUrl()); } catch {} };
        b2.Click += (s, e) => { try { Clipboard.SetText(ApiUrl()); Status(ll.S("U7Xxqz9VYKXPDiMDlabsBidx0ps=") + ApiUrl() + ll.S(""), Th.Good); } catch {} };
        // The key is copied only when tier is at least 1 and the key box is not empty; otherwise a
        // warning status is shown.
        b3.Click += (s, e) => { try { if (tier >= 1 && tApiKey.Text != "") { Clipboard.SetText(tApiKey.Text); Status(ll.S(""), Th.Good); } else Status(ll.S(""), Th.Warn); } catch {} };
        readyPanel.Controls.Add(lReadyText);
        readyPanel.Controls.Add(b1);
        readyPanel.Controls.Add(b2);
        readyPanel.Controls.Add(b3);
        runPage.Controls.Add(readyPanel);
        readyPanel.BringToFront();
        lNavState = new Label { Width = 300, Height = 30, Top = 10, TextAlign = ContentAlignment.MiddleRight,
                                Font = new Font(ll.S(""), 9.5f), UseMnemonic = false, Tag = ll.S("dIzA7jo="),
                                Anchor = AnchorStyles.Top | AnchorStyles.Right, Cursor = Cursors.Hand };
        // The position comes from the nav width at build time, and the right anchor keeps the
        // label that distance from the right edge when the bar resizes.
        lNavState.Left = nav.Width - 316;
        lNavState.Click += (s, e) => ShowPage(3);
        nav.Controls.Add(lNavState);
        NavState("", Th.Muted);
    }
    /// <summary>
    /// Returns a fixed value when tier is below 1, the host is blank or the host equals one
    /// particular literal; otherwise it returns the trimmed host.
    /// </summary>
    string HostForUrl() {
        string h = tHost.Text.Trim();
        if (tier < 1 || h == "" || h == ll.S("IsuIpW4fNA==")) return ll.S("");
        return h;
    }
    string ChatUrl() { return ll.S("epHM+2QeKw==") + HostForUrl() + ll.S("KA==") + nPort.Value; }
    /// <summary>
    /// Differs from ChatUrl only for that literal host at tier 1 or above, where the IP of the NIC
    /// picked by cNicReq is used, or a fixed fallback if there is none. A suffix is then added
    /// after the port.
    /// </summary>
    string ApiUrl() {
        string h = tHost.Text.Trim();
        if (tier >= 1 && h == ll.S("IsuIpW4fNA==")) {
            PoolNet.Nic n = Nic(cNicReq);
            if (n != null && n.Ip != "") h = n.Ip; else h = ll.S("");
        } else h = HostForUrl();
        return ll.S("epHM+2QeKw==") + h + ll.S("KA==") + nPort.Value + ll.S("PZOJ");
    }
    /// <summary>
    /// Does nothing until BuildReadyUi has created the label. Empty text clears it; otherwise a
    /// prefix is added.
    /// </summary>
    void NavState(string text, Color c) {
        if (lNavState == null) return;
        lNavState.Text = text == "" ? "" : ll.S("") + text;
        lNavState.ForeColor = c;
    }
    // One place decides whether the Run page shows the run bar or the Ready
    // panel, so the two can never disagree.
    void SetReady(bool on, string extra = "") {
        // readyNow is set before the null check, so the state is recorded even before the panel
        // exists.
        readyNow = on;
        if (readyPanel == null) return;
        readyPanel.Visible = on;
        if (on) readyPanel.BringToFront();
        // Going ready hides the run bar, fills the footer to 100, updates the nav and status,
        // prefixes the window title and calls MarkSync. The taskbar flashes only on Windows NT and
        // only when the window lacks focus.
        if (on) {
            bool pw2 = tier >= 1 && tApiKey.Text != "";
            lReadyText.Text = ll.S("") + ChatUrl() + ll.S("") + ApiUrl() + (pw2 ? ll.S("") : "") + (extra != "" ? ll.S("MsWYq34=") + extra : "");
            runBar.Visible = false;
            footBar.Set(100, ll.S(""), Th.Good);
            NavState(ll.S(""), Th.Good);
            Status(ll.S("") + ApiUrl() + (pw2 ? ll.S("") : ll.S("PA==")), Th.Good);
            UpdatePro();
            Text = ll.S("") + Text;
            try {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && !ContainsFocus)
                    FlashWindow(Handle, true);
            } catch {}
            MarkSync();
        } else {
            runBar.Visible = true;
            UpdatePro();
        }
    }
    /// <summary>
    /// Calls SetReady(false) only when currently ready, so repeated calls do not redo the switch.
    /// The nav text is always updated.
    /// </summary>
    void NotReady(string what, Color c) { if (readyNow) SetReady(false); NavState(what, c); }
    void BuildDriveKeep(Control card) {
        L(card, ll.S(""), 636, 148, 170);
        nDriveKeep = N(card, 810, 146, 90, 0, 100000, 0, 5);
        L(card, ll.S("VaeY6ioRaLLLDiQD1uGsT381h9XiGBRwssz0c0KWqexSK3efnvcNQyM="), 908, 150, 300, ll.S("f5DM7jo="));
        new ToolTip().SetToolTip(nDriveKeep, ll.S(""));
        // The lambda captures last, so each change can be compared with the previous value.
        decimal last = 0;
        nDriveKeep.ValueChanged += (s, e) => {
            // While loading or without a model, the value is only recorded, so a later real change
            // compares against it.
            if (loading || model == null) { last = nDriveKeep.Value; return; }
            // An increase with no remote targets adds layers to the drive on top of the current
            // plan, for example 10 to 20. A decrease, or any remote target, reruns
            // AutoPlaceKeepUser instead.
            if (nDriveKeep.Value > last && !AnyRemote) {
                KeepOnDrive(); CountsFromPlan(); RefreshAll();
                Status(ll.S("") + nDriveKeep.Value + ll.S(""), Th.Good);
            } else AutoPlaceKeepUser();
            last = nDriveKeep.Value;
        };
    }
    // Keeps the requested GiB on disk; experts move off before core.
    void KeepOnDrive() {
        // Does nothing unless a positive target, a model and a non-empty Plan exist. Core and
        // Experts are byte counts divided by 2^30, and kept starts from UsedGB of
        // Tiers()[used.Count + 1].
        if (nDriveKeep == null || nDriveKeep.Value <= 0 || model == null || Plan.Count == 0) return;
        const double GIB = 1073741824.0;
        double target = (double)nDriveKeep.Value;
        var used = Used(); var ts = Tiers();
        double kept = ts[used.Count + 1].UsedGB;
        foreach (var l in Plan.AsEnumerable().Reverse())
            if (kept < target && l.Experts > 0 && l.ExpAt == -1) { l.ExpAt = -2; kept += l.Experts / GIB; }
        foreach (var l in Plan.AsEnumerable().Reverse())
            if (kept < target && l.CoreAt == -1) {
                l.CoreAt = -2; kept += l.Core / GIB;
                if (l.ExpAt == -1) { l.ExpAt = -2; kept += l.Experts / GIB; }
            }
        // The last two passes take parts from used slots that are not Remote, so remote
        // assignments are never moved. The core pass runs from the first layer forward.
        foreach (var l in Plan.AsEnumerable().Reverse())
            if (kept < target && l.Experts > 0 && l.ExpAt >= 0 && l.ExpAt < used.Count
                && !used[l.ExpAt].Remote) { l.ExpAt = -2; kept += l.Experts / GIB; }
        foreach (var l in Plan)
            if (kept < target && l.CoreAt >= 0 && l.CoreAt < used.Count && !used[l.CoreAt].Remote) {
                l.CoreAt = -2; kept += l.Core / GIB;
                if (l.Experts > 0 && l.ExpAt >= 0 && l.ExpAt < used.Count && !used[l.ExpAt].Remote)
                    { l.ExpAt = -2; kept += l.Experts / GIB; }
                else if (l.Experts == 0) l.ExpAt = -2;
            }
    }

    /// <summary>
    /// Shows the runtimes dialog modally, and the using block disposes it after it closes.
    /// </summary>
    internal void ShowRuntimes(string preselect = null, bool prism = false) {
        using (var f = new RuntimesForm(this, preselect, prism)) f.ShowDialog(this);
    }
}
