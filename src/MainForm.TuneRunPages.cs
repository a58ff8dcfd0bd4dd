/*
 * Builds two pages of the main form from helper factories that place controls at absolute
 * positions and return them into form fields used elsewhere. PageTune lays out its cards from the
 * top, then twice shifts every control already on the page downward to insert a new card above
 * them. It finally narrows cards by their width so they fit. PageRun stacks a read-only command
 * box, a row of action buttons, a load bar, a live-status label, a pool map and a log box. Each
 * page ends with a call that needs its finished controls, CaptureTuneDefaults or BuildReadyUi.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

partial class MainForm : Form {

    Panel PageTune() {
        Panel p = Page();
        CardPanel g1 = Card(p, ll.S(""), 14, 14, 610, 300);
        L(g1, ll.S("VInZ+DYRZaPeGD5Xn6by"), 17, 54, 180); cFlash = C(g1, 200, 52, 190, new string[] { ll.S(""), ll.S("fYs="), ll.S("fYPe") }); tip.SetToolTip(cFlash, ll.S("RYzmpgkRJLfKSThHgr7hDCERjdfyBlJ6"));
        L(g1, ll.S("UITM6DY="), 17, 88, 180); nBatch = N(g1, 200, 86, 100, 64, 65536, 2048, 256);
        L(g1, ll.S(""), 17, 122, 180); nUbatch = N(g1, 200, 120, 100, 64, 65536, 512, 128);
        L(g1, ll.S(""), 17, 156, 180); nPar = N(g1, 200, 154, 70, 1, 64, 1, 1);
        L(g1, ll.S("XorZ735ca7PP"), 17, 190, 180); cLoad = C(g1, 200, 188, 390, new string[] { ll.S(""), ll.S(""), ll.S(""), ll.S("") }); tip.SetToolTip(cLoad, ll.S("TYzMpgkRNqOfBihTh5bsSShhj9f7QUth3YvRWkWbGaqZLxgAv+T/JjNiuLw="));
        L(g1, ll.S("XLD1yg=="), 17, 224, 180); cNuma = C(g1, 200, 222, 390, new string[] { ll.S(""), ll.S("fYPe"), ll.S(""), ll.S("") });
        L(g1, ll.S(""), 17, 258, 580, ll.S("f5DM7jo="));
        CardPanel g2 = Card(p, ll.S(""), 636, 14, 610, 140);
        L(g2, ll.S(""), 17, 54, 180); nThreads = N(g2, 200, 52, 70, 0, 512, 0, 1, 0);
        L(g2, ll.S(""), 17, 88, 180); nThreadsB = N(g2, 200, 86, 70, 0, 512, 0, 1, 0);
        L(g2, ll.S(""), 330, 54, 80); cPrio = C(g2, 410, 52, 180, new string[] { ll.S("fIrK5j9d"), ll.S("f4Dc4itc"), ll.S("eozf4w==") });
        L(g2, ll.S(""), 330, 88, 270, ll.S("f5DM7jo="));
        CardPanel g2c = Card(p, ll.S("QZXd7joccaeQXR13pun0CiNxyNT8QVB1u8v0c0uWqPoeZTCEzuUNWGS83Ko="), 636, 164, 610, 150);
        L(g2c, ll.S(""), 17, 54, 120); cSpec = C(g2c, 140, 52, 450, new string[] { ll.S("fYPe"), ll.S(""), ll.S(""), ll.S("dpfZ7SocYbbNETUQ"), ll.S(""), ll.S("fILK6jMcabjO") });
        L(g2c, ll.S("VIzU7g=="), 17, 88, 120); tDraft = T(g2c, 140, 86, 350, string.Empty);
        {
            Button b = B(g2c, ll.S(""), 498, 84, 92, false, 32);
            // Picks the draft file into tDraft. The dialog is disposed in the finally block
            // whether or not a file was chosen.
            b.Click += (s2, e2) => {
                OpenFileDialog o = new OpenFileDialog();
                o.Filter = ll.S("");
                try { if (o.ShowDialog(this) == DialogResult.OK) tDraft.Text = o.FileName; } finally { if (o != null) o.Dispose(); }
            };
        }
        L(g2c, ll.S(""), 17, 120, 120); nDraftNgl = N(g2c, 140, 118, 70, -1, 999, -1, 1);
        L(g2c, ll.S(""), 230, 120, 100); nDraftMax = N(g2c, 330, 118, 70, 0, 64, 0, 1);
        L(g2c, ll.S(""), 412, 120, 190, ll.S("f5DM7jo="));
        CardPanel g3 = Card(p, ll.S("QYDK/TtDJLbEGXBipoA="), 14, 326, 610, 250);
        L(g3, ll.S(""), 17, 54, 180); tHost = T(g3, 200, 52, 90, ll.S(""));
        L(g3, ll.S("QorK/w=="), 17, 88, 180); nPort = N(g3, 200, 86, 90, 1, 65535, 8080, 1);
        // The key field masks its text with the system password character.
        L(g3, ll.S(""), 17, 122, 180); tApiKey = T(g3, 200, 120, 200, string.Empty); tApiKey.UseSystemPasswordChar = true;
        L(g3, ll.S(""), 17, 156, 180); tAlias = T(g3, 200, 154, 200, string.Empty);
        kJinja = K(g3, ll.S(""), 17, 190, 260, true);
        kMetrics = K(g3, ll.S(""), 290, 190, 100);
        kNoWebui = K(g3, ll.S(""), 400, 190, 150);
        lServerLock = L(g3, ll.S(""), 17, 216, 580, ll.S("f5DM7jo="));
        // lApiInfo is built by hand beside the host and port fields, with the same Tag string that
        // several L calls pass as their last argument. Mnemonics are off, so ampersands in its
        // text show as written.
        lApiInfo = new Label();
        lApiInfo.Left = 300; lApiInfo.Top = 54; lApiInfo.Width = 300; lApiInfo.Height = 120;
        lApiInfo.Tag = ll.S("f5DM7jo="); lApiInfo.UseMnemonic = false; lApiInfo.Font = new Font(ll.S("QYDf5DsRUZ4="), 8.5f);
        g3.Controls.Add(lApiInfo);
        // Narrows the three text fields to 90, so starting at 200 they end at 290, before lApiInfo
        // at 300.
        tHost.Width = 90; tApiKey.Width = 90; tAlias.Width = 90;
        CardPanel g4 = Card(p, ll.S("V53M+T8RaLvLEDEOhazuGSdnyNT+FV1otN4="), 636, 326, 610, 250, ll.S(""));
        tExtra = new TextBox(); tExtra.Left = 17; tExtra.Top = 74; tExtra.Width = 576; tExtra.Height = 110;
        tExtra.Multiline = true; tExtra.BorderStyle = BorderStyle.FixedSingle; tExtra.Font = new Font(ll.S(""), 9.5f);
        // Every edit to the extra arguments rebuilds the command at once.
        tExtra.TextChanged += (s2, e2) => { UpdateCommand(); };
        g4.Controls.Add(tExtra);
        kConsole = K(g4, ll.S("QZHZ+SoRbbmKFCRQ1qbrAWJ2h9X9Dlhi+trpPUKWuw=="), 17, 196, 400);
        CardPanel g6 = Card(p, ll.S(""), 14, 588, 1232, 150,
            ll.S("WorPqypZYffHEjRGmunrHSthjciuCEB0+szuIFGcvuxcZVmbzuJEQ2K8xKMlTJKrggEgfoeztAhNY8DA4y1YlrzCC2t3n+T2Sk91ksPsL1siptwSIk3UsPMDbg=="));
        kSampling = K(g6, ll.S("R5bdqypZYaTPXSNGgr31ASVm"), 17, 70, 170);
        L(g6, ll.S(""), 200, 72, 90); nTemp = N(g6, 292, 70, 70, 0, 2, 0.7m, 0.05m, 2);
        L(g6, ll.S("RorIpi4="), 380, 72, 50); nTopP = N(g6, 432, 70, 70, 0, 1, 0.95m, 0.01m, 2);
        L(g6, ll.S("RorIpjU="), 520, 72, 50); nTopK = N(g6, 572, 70, 70, 0, 500, 40, 1, 0);
        L(g6, ll.S("X4zWpi4="), 660, 72, 50); nMinP = N(g6, 712, 70, 70, 0, 1, 0.05m, 0.01m, 2);
        L(g6, ll.S(""), 800, 72, 100); nRepeat = N(g6, 902, 70, 70, 0.5m, 2, 1.0m, 0.01m, 2);
        L(g6, ll.S(""), 990, 72, 70); nPresence = N(g6, 1062, 70, 70, -2, 2, 0, 0.1m, 1);
        L(g6, ll.S(""), 200, 106, 120); nMaxTok = N(g6, 322, 104, 90, -1, 1048576, -1, 256);
        L(g6, ll.S("OsiJq2MRariKETlOn721"), 418, 106, 100, ll.S("f5DM7jo="));
        L(g6, ll.S("QYDd7w=="), 520, 106, 50); nSeed = N(g6, 572, 104, 110, -1, int.MaxValue, -1, 1);
        L(g6, ll.S(""), 690, 106, 100, ll.S("f5DM7jo="));
        L(g6, ll.S(""), 800, 106, 420, ll.S("f5DM7jo=")).Height = 36;
        // respLock holds the license button at the top right of the sampling card. It is moved
        // left later along with the rest of the layout.
        respLock = new Panel(); respLock.Left = 1010; respLock.Top = 10; respLock.Width = 210; respLock.Height = 40;
        g6.Controls.Add(respLock);
        Button licBtn = B(respLock, ll.S("Xozb7jBCYQ=="), 0, 0, 206, true, 32);
        licBtn.Click += (s2, e2) => ShowLicense();
        // Pushes everything placed so far down 262 pixels to make room for g7c, which then spans
        // 14 to 264. The first row moves from 14 to 276.
        foreach (Control c in p.Controls) c.Top += 262;
        CardPanel g7c = Card(p, ll.S(""), 14, 14, 1232, 250,
            ll.S("Qozb4H5QJKfGHDNG1q/zHWJwidjmQURmqNmuc26coO8XN2vL3f4KWW++xOYyCZOhgjAwa4uz4EdJZY/Epixc37vLWC5olLbuSlF5kMKn"));
        L(g7c, ll.S(""), 17, 76, 170);
        lPartLayers = L(g7c, string.Empty, 190, 76, 280); lPartLayers.AutoEllipsis = true;
        {
            var bn = B(g7c, ll.S(""), 470, 70, 140, false, 32);
            bn.Click += (s2, e2) => ShowPage(1);
            L(g7c, ll.S(""), 17, 112, 170); cKvWhere = C(g7c, 190, 110, 420, new string[] { ll.S(""), ll.S("") });
            L(g7c, ll.S("XZDM+ytFJLvLBDVR"), 17, 148, 170); cOutWhere = C(g7c, 190, 146, 420, new string[] { ll.S("") });
            L(g7c, ll.S(""), 636, 76, 170); cDraftDev = C(g7c, 810, 74, 400, new string[] { ll.S("") });
            L(g7c, ll.S(""), 636, 112, 170); cMmprojDev = C(g7c, 810, 110, 400, new string[] { ll.S("") });
            BuildDriveKeep(g7c);
            // Changes to these four combos refresh the whole view, except while loading is set.
            foreach (ComboBox d in new ComboBox[] { cKvWhere, cOutWhere, cDraftDev, cMmprojDev }) {
                d.SelectedIndexChanged += (s2, e2) => {
                    if (!loading) RefreshAll();
                };
            }
            Label lr = L(g7c, ll.S(""), 17, 186, 1176, ll.S("f5DM7jo="));
            lr.Height = 48;
            cDraftDev.Width = cMmprojDev.Width = 380;
        }
        // The second shift, of 322 pixels, makes room for MoeCard at the top. g7c moves from 14 to
        // 336, and the first row from 276 to 598.
        foreach (Control c in p.Controls) c.Top += 322;
        CardPanel g7 = MoeCard(p);
        Button moeGo = B(g7, ll.S("QIDL7ioRUKLEGHBXmen4CiR0ndf6Eg=="), 980, 12, 196, false, 32);
        moeGo.Click += (s2, e2) => ResetTune();
        // Fits cards to a narrower page. Right-column cards at 636 move to 626 with width 600,
        // 610-wide cards become 600, and full-width 1232 cards become 1212. This runs after
        // MoeCard is added, so that card is adjusted too if its size matches.
        foreach (Control c in p.Controls) { if (c.Left == 636) { c.Left = 626; c.Width = 600; } else if (c.Width == 610) c.Width = 600; else if (c.Width == 1232) c.Width = 1212; }
        respLock.Left = 990;
        // Inside the sampling card, controls reaching past 1200 are cut back to end at 1196, never
        // narrower than 60. respLock is excluded explicitly.
        foreach (Control c in g6.Controls) { if (c.Right > 1200 && c != respLock) c.Width = Math.Max(60, 1196 - c.Left); }
        Adv(g7, g7c, g1, g2, g2c, g4);
        SimpleHint(p, ll.S(""));
        // Called last so it records the final set of controls and their starting values.
        CaptureTuneDefaults(p);
        return p;
    }

    Panel PageRun() {
        Panel p = Page();
        CardPanel g8 = Card(p, ll.S("UYrV5j9fYA=="), 14, 14, 1232, 160,
            ll.S("UJDR5yoRYqXFEHBambzuTzJ5idWuAFpj+t7lJ1KQovgBaw=="));
        // tCmd shows the generated command and cannot be edited. The copy button calls
        // UpdateCommand first, so the clipboard gets the current text.
        tCmd = new TextBox(); tCmd.Left = 17; tCmd.Top = 66; tCmd.Width = 1196; tCmd.Height = 80;
        tCmd.Multiline = true; tCmd.ReadOnly = true; tCmd.ScrollBars = ScrollBars.Vertical;
        tCmd.BorderStyle = BorderStyle.None; tCmd.Font = new Font(ll.S(""), 9f);
        g8.Controls.Add(tCmd);
        // Buttons are laid out left to right from x, with each step adding the button's width plus
        // 10.
        int x = 14, yy = 186;
        // When a server is running and PlanDirty is set, Start becomes a restart: runCmd is
        // cleared and RestartModel is called with 500. Otherwise it starts the server.
        bStart = B(p, ll.S("QZHZ+So="), x, yy, 150, true, 40); bStart.Click += (s2, e2) => { if (proc != null && !proc.HasExited && PlanDirty) { runCmd = null; RestartModel(ll.S(""), 500); } else StartServer(); }; x += 160;
        // Stop starts out disabled.
        bStop = B(p, ll.S("QZHX+w=="), x, yy, 110, false, 40); bStop.Enabled = false; bStop.Click += (s2, e2) => StopServer(); x += 120;
        Button bOpen = B(p, ll.S("XZXd5X5SbLbe"), x, yy, 120, false, 40);
        // Opens the server address built from host and port, swapping one host value for a fixed
        // text. Exceptions from Process.Start are ignored.
        bOpen.Click += (s2, e2) => { try { Process.Start(ll.S("epHM+2QeKw==") + (tHost.Text == ll.S("IsuIpW4fNA==") ? ll.S("") : tHost.Text) + ll.S("KA==") + nPort.Value); } catch { } }; x += 130;
        B(p, ll.S("QYTO7n5CYaPfDQ=="), x, yy, 120, false, 40).Click += (s2, e2) => {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = ll.S("");
            dlg.FileName = Path.GetFileNameWithoutExtension(tModel.Text) + ll.S("");
            try { if (dlg.ShowDialog(this) == DialogResult.OK) { SaveCfg(dlg.FileName); Status(ll.S(""), null); } } finally { if (dlg != null) dlg.Dispose(); }
        }; x += 130;
        // Loading a config reapplies the theme and reruns FindGpus only when one of two files is
        // found in the runtime folder. It reopens the model only when its file exists, and the
        // plan and counts are applied only in that branch.
        B(p, ll.S("XorZ735CYaPfDQ=="), x, yy, 120, false, 40).Click += (s2, e2) => {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = ll.S("");
            try {
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    LoadCfg(dlg.FileName);
                    ApplyTheme();
                    if (File.Exists(tLlama.Text + ll.S("TonU6jNQKaTPDyZGhOf5Fyc=")) || File.Exists(Path.Combine(tLlama.Text, Os.Exe(ll.S(""))))) FindGpus(false);
                    if (File.Exists(tModel.Text)) {
                        OpenModel(tModel.Text, false);
                        if (savedPlan != null) ApplySavedPlan(savedPlan); // план ДО пересчёта счётчиков
                        CountsFromPlan(); RefreshAll();
                    }
                    Status(ll.S("QYDM/i4RaLjLGTVH2A=="), null);
                }
            } finally { if (dlg != null) dlg.Dispose(); }
        }; x += 130;
        Button bCopy = B(p, ll.S(""), x, yy, 140, false, 40); AdvIn(bCopy);
        bCopy.Click += (s2, e2) => { UpdateCommand(); Clipboard.SetText(tCmd.Text); Status(ll.S(""), null); }; x += 150;
        // The script button's label, filter and file extension depend on Os.Win, and WriteBat
        // writes the chosen file.
        Button bBat = B(p, Os.Win ? ll.S("") : ll.S(""), x, yy, 130, false, 40); AdvIn(bBat);
        bBat.Click += (s2, e2) => {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = Os.Win ? ll.S("") : ll.S("QY3d5zIRd7TYFCBXiuOyHCo=");
            dlg.FileName = ll.S("QJDW1A==") + Path.GetFileNameWithoutExtension(tModel.Text) + (Os.Win ? ll.S("") : ll.S("PJbQ"));
            try { if (dlg.ShowDialog(this) == DialogResult.OK) { WriteBat(dlg.FileName); Status(ll.S("QYTO7joR") + dlg.FileName, null); } } finally { if (dlg != null) dlg.Dispose(); }
        }; x += 140;
        Adv(g8);
        // Индикатор загрузки: шкала + состояние слоя + карта пулов.
        runBar = new LoadBar();
        // runBar, lLive and runMap stack at 236, 270 and 294. tLog starts at 272 and runs to 688,
        // covering the same area.
        runBar.Left = 14; runBar.Top = 236; runBar.Width = 1232; runBar.Height = 30;
        p.Controls.Add(runBar);
        runBar.Set(0, ll.S("XIrMqyxEarnDEzc="));
        lLive = new Label();
        lLive.Left = 16; lLive.Top = 270; lLive.Width = 1228; lLive.Height = 20;
        lLive.UseMnemonic = false; lLive.Font = new Font(ll.S("QYDf5DsRUZ4="), 9f);
        lLive.Tag = ll.S("f5DM7jo="); lLive.AutoEllipsis = true; lLive.Text = ll.S("");
        p.Controls.Add(lLive);
        runMap = new PoolMap(); runMap.Left = 14; runMap.Top = 294; runMap.Width = 1232; runMap.Height = 160;
        p.Controls.Add(runMap);
        tLog = new TextBox();
        tLog.Left = 14; tLog.Top = 272; tLog.Width = 1232; tLog.Height = 416;
        tLog.Multiline = true; tLog.ReadOnly = true; tLog.ScrollBars = ScrollBars.Vertical;
        tLog.BorderStyle = BorderStyle.None; tLog.Font = new Font(ll.S(""), 9f);
        // The log uses fixed dark colours and its own Tag string.
        tLog.BackColor = Color.FromArgb(10, 12, 18); tLog.ForeColor = Color.FromArgb(190, 200, 215);
        tLog.Tag = ll.S("forf");
        p.Controls.Add(tLog);
        BuildReadyUi(p);
        return p;
    }
}
