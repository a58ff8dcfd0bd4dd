/*
 * Builds the placement page of the main form and the helpers that turn the chosen context step, KV
 * option and device list into readouts and byte estimates. PagePlace creates cards of labels,
 * chips, a slider and buttons, and wires their events to AutoPlace, AutoPlaceKeepUser, GoalChanged
 * or RefreshAll, each guarded by the loading flag so that setting controls from code does not
 * trigger replanning. The slider index is mapped through CtxSteps by CtxValue, which feeds KvK,
 * KvV, KvLayer and the model readout. DefaultCtxIndex and AutoKvIndex compare model weight bytes
 * plus KV bytes against the summed capacity of in-use, non-remote devices, excluding one kind.
 * LocNames, LocName and LocIndex translate between positions in Used() and text labels, with -1
 * and -2 as two extra slots.
 */
using System.Linq;

internal partial class MainForm : System.Windows.Forms.Form {
    /// <summary>
    /// Creates the page and returns it with every control added and every handler attached; the
    /// labels, chips and panels it stores in fields are what the other methods here read and
    /// update.
    /// </summary>
    private System.Windows.Forms.Panel PagePlace() {
        System.Windows.Forms.Panel pg = Page();
        var modelCard = Card(pg, ll.S("FYXY7QtP7L/DGyw="), 14, 14, 1232, 60, null);
        lModelInfo = new System.Windows.Forms.Label { Left = 16, Top = 32, Width = 1200, Height = 20, Font = new System.Drawing.Font(ll.S("dNiU"), 9.5f), UseMnemonic = false, Tag = ll.S("dIzA7jo="), Text = ll.S("Dtbo9A==") };
        modelCard.Controls.Add(lModelInfo);
        lWhereInfo = new System.Windows.Forms.Label { Left = 16, Top = 54, Width = 1200, Height = 20, Font = new System.Drawing.Font(ll.S("QYDf5DsRUZ4="), 9f), UseMnemonic = false, Tag = ll.S("f5DM7jo=") };
        modelCard.Controls.Add(lWhereInfo);
        // The height is set after both labels are added, replacing the 60 given to Card, so that
        // the second label (top 54, height 20, bottom 74) fits inside the card.
        modelCard.Height = 82;
        var speed = Card(pg, ll.S("Mpj8+ilDaKA="), 14, 104, 430, 168, null);
        lSpeedBig = new System.Windows.Forms.Label { Left = 14, Top = 36, Width = 260, Height = 52, Font = new System.Drawing.Font(ll.S("dNiU"), 28f), UseMnemonic = false, Tag = ll.S("dIzA7jo="), Text = ll.S("Pw==") };
        speed.Controls.Add(lSpeedBig);
        speed.Controls.Add(new System.Windows.Forms.Label { Left = 280, Top = 50, Width = 140, Height = 34, Text = ll.S("NYfA6VcXWoOe"), Tag = ll.S("f5DM7jo="), Font = new System.Drawing.Font(ll.S("QYDf5DsRUZ4="), 8.5f) });
        lSpeedVerdict = new System.Windows.Forms.Label { Left = 17, Top = 90, Width = 400, Height = 22, Font = new System.Drawing.Font(ll.S("dNiU"), 10.5f), UseMnemonic = false, Tag = ll.S("dIzA7jo=") };
        speed.Controls.Add(lSpeedVerdict);
        lSpeedText = new System.Windows.Forms.Label { Left = 17, Top = 114, Width = 405, Height = 50, Tag = ll.S("f5DM7jo="), UseMnemonic = false, Font = new System.Drawing.Font(ll.S("QYDf5DsRUZ4="), 8.5f) };
        speed.Controls.Add(lSpeedText);
        var goal = Card(pg, ll.S("QonZ5Q=="), 452, 104, 794, 168, null);
        var bEven = B(goal, ll.S("3prA64i9"), 17, 44, 150, true, 58);
        // Clears customOrder before AutoPlace, so this button always re-runs placement without the
        // user's ordering.
        bEven.Click += (s, e) => { customOrder = false; AutoPlace(); };
        goal.Controls.Add(new System.Windows.Forms.Label { Left = 186, Top = 46, Width = 60, Text = ll.S("VYrZ5w=="), Font = new System.Drawing.Font(ll.S("QYDf5DsRUZ4="), 9f) });
        goalBox = new System.Windows.Forms.Panel { Left = 246, Top = 42, Width = 330, Height = 30 };
        goal.Controls.Add(goalBox);
        rFast = Chip(goalBox, ll.S("n8nr449J"), 0, 160, true);
        rSave = Chip(goalBox, ll.S("QYTO7n52VIKKEDVOmbvl"), 166, 160, false);
        // Both goal handlers act only for the chip that becomes checked; a radio switch raises
        // CheckedChanged on the old and the new button, so without the Checked test GoalChanged
        // would run twice.
        rSave.CheckedChanged += (s, e) => { if (!loading && rSave.Checked) GoalChanged(); };
        rFast.CheckedChanged += (s, e) => { if (!loading && rFast.Checked) GoalChanged(); };
        tip.SetToolTip(rSave, ll.S("rXueqCpWq6LCJX46ch9JeLc0mFvCtvH0m4uz9k5FtbkDgzJKp4xAZEbm/MY8"));
        goal.Controls.Add(new System.Windows.Forms.Label { Left = 184, Top = 84, Width = 54, Text = ll.S("P8sj3A=="), Font = new System.Drawing.Font(ll.S("QYDf5DsRUZ4="), 9f) });
        // The slider works in indices into CtxSteps (0 to Length-1), not token counts; it starts
        // at the index of the 524288 step.
        sCtx = new Slider { Left = 240, Top = 80, Width = 226, Max = CtxSteps.Length - 1, Limit = CtxSteps.Length - 1, Value = System.Array.IndexOf(CtxSteps, 524288), Fill = Th.Brand2 };
        goal.Controls.Add(sCtx);
        lCtx = new System.Windows.Forms.Label { Left = 470, Top = 84, Width = 124, Font = new System.Drawing.Font(ll.S("dNiU"), 9.5f) };
        goal.Controls.Add(lCtx);
        // Each value step only updates the label and refreshes; AutoPlaceKeepUser runs once, when
        // the drag is released.
        sCtx.ValueChanged += (s, e) => { lCtx.Text = CtxText(); if (!loading) RefreshAll(); };
        sCtx.DragDone += (s, e) => { if (!loading) AutoPlaceKeepUser(); };
        goal.Controls.Add(new System.Windows.Forms.Label { Left = 186, Top = 122, Width = 60, Text = ll.S("X4DV5CxI"), Font = new System.Drawing.Font(ll.S("QYDf5DsRUZ4="), 9f) });
        kvBox = new System.Windows.Forms.Panel { Left = 246, Top = 118, Width = 350, Height = 30 };
        goal.Controls.Add(kvBox);
        rKvAuto = Chip(kvBox, ll.S("U5DM5A=="), 0, 62, true);
        rKvFull = Chip(kvBox, ll.S("VJDU5w=="), 66, 58, false);
        rKvHalf = Chip(kvBox, ll.S("WoTU7X4Zde+D"), 128, 94, false);
        rKvQuarter = Chip(kvBox, ll.S("Q5DZ+SpUdveCDGQK"), 226, 108, false);
        tip.SetToolTip(rKvAuto, ll.S("p+6cxrL02aJE7L+7tMf7RWBO9KPSIbghvkR0xX4IsnW6SRBME3NzFk1WIQ=="));
        tip.SetToolTip(rKvHalf, ll.S("E4DGiapgYtwETLllGkA="));
        // All four KV chips share one handler; only the newly checked chip triggers
        // AutoPlaceKeepUser.
        foreach (var k in new[] { rKvAuto, rKvHalf, rKvFull, rKvQuarter })
            k.CheckedChanged += (s, e) => { if (!loading && ((System.Windows.Forms.RadioButton)s).Checked) AutoPlaceKeepUser(); };
        lSplit = new System.Windows.Forms.Label { Left = 600, Top = 46, Width = 180, Text = ll.S("QZXU4ioRa6HPD3Bkppzv"), Font = new System.Drawing.Font(ll.S("QYDf5DsRUZ4="), 9f) };
        goal.Controls.Add(lSplit);
        splitBox = new System.Windows.Forms.Panel { Left = 600, Top = 72, Width = 198, Height = 30 };
        goal.Controls.Add(splitBox);
        rSplitLayer = Chip(splitBox, ll.S("XoTB7iw="), 0, 58, true);
        rSplitRow = Chip(splitBox, ll.S("QIrP"), 62, 56, false);
        rSplitTensor = Chip(splitBox, ll.S("RoDW+DFD"), 122, 76, false);
        // With tier below 1, clicking the row or tensor chip puts the check back on the layer
        // chip, so only the layer mode stays selected; that change then reaches the RefreshAll
        // handler below for the layer chip.
        foreach (var r in new[] { rSplitRow, rSplitTensor }) r.Click += (s, e) => { if (tier < 1) rSplitLayer.Checked = true; };
        foreach (var r in new[] { rSplitLayer, rSplitRow, rSplitTensor }) r.CheckedChanged += (s, e) => { if (!loading && ((System.Windows.Forms.RadioButton)s).Checked) RefreshAll(); };
        var bLayers = B(goal, ll.S("+vDP6ziFXrvdDjJCU1/yXao="), 600, 118, 178, false, 32);
        // The layer dialog opens only once a model is loaded; it is modal, and the using block
        // disposes it when it closes.
        AdvIn(bLayers); bLayers.Click += (s, e) => {
            if (model == null) return;
            using (var w = new LayerWindow(this)) w.ShowDialog(this);
        };
        var bWhere = B(goal, ll.S("8dPXgfn/ieCkxt2s2QvPXQ+t"), 17, 112, 150, false, 32);
        bWhere.Click += (s, e) => ShowWhere();

        // The pool label and chips sit at the same coordinates as lSplit and splitBox and start
        // hidden.
        lPool = new System.Windows.Forms.Label { Left = 600, Top = 46, Width = 180, Text = ll.S("WoDU+ztDJKXDGiM="), Font = new System.Drawing.Font(ll.S("QYDf5DsRUZ4="), 9f), Visible = false };
        goal.Controls.Add(lPool);
        poolBox = new System.Windows.Forms.Panel { Left = 600, Top = 72, Width = 186, Height = 30, Visible = false };
        goal.Controls.Add(poolBox);
        rPoolNeed = Chip(poolBox, ll.S("8NLHUg=="), 0, 66, true);
        rPoolSpread = Chip(poolBox, ll.S("QZXK7j9V"), 70, 56, false);
        rPoolFill = Chip(poolBox, ll.S("VIzU5w=="), 130, 52, false);
        tip.SetToolTip(rPoolNeed, ll.S("oo3rtpGlL7AldeHDWFKa7gM="));
        tip.SetToolTip(rPoolSpread, ll.S("QZXK7j9VJKDCEjxG1qX9Fidnm5vhF1F1+sj2NlSA7NgiEDiC0LEQX2/9wOw5RdDvwAxoc4G2tApPboiT9DZDkvLAGSh20az2GRM="));
        tip.SetToolTip(rPoolFill, ll.S("6+Dk8lfRIxHei69GQagqbjEml5kN"));
        // Unlike the KV chips, a pool choice runs the full AutoPlace rather than
        // AutoPlaceKeepUser.
        foreach (var r in new[] { rPoolNeed, rPoolSpread, rPoolFill })
            r.CheckedChanged += (s, e) => { if (!loading && ((System.Windows.Forms.RadioButton)s).Checked) AutoPlace(); };

        mapCard = Card(pg, ll.S("RY3d+TsRYaHPDylXnqDyCGJyh979"), 14, 280, 1232, 240, ll.S("nPvhuSOLXypCptdaABihM21AkuOMx8Y/hZj+8lWvcisfDi6RqD0A8X6c7a6y"));
        // placeMap and placeBoard share the same origin inside mapCard; placeMap starts hidden,
        // and LayoutPlaceMap, driven by the mapHidden and pathView flags below, arranges them.
        placeMap = new PoolMap { Left = 12, Top = 60, Width = 1206, Height = 180, Visible = false };
        mapCard.Controls.Add(placeMap);

        placeBoard = new RigBoard { Left = 12, Top = 60, Width = 1206, Height = 300, Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right };
        mapCard.Controls.Add(placeBoard);
        // A click on a device in the board is passed to BoardJump.
        placeBoard.DevClicked += BoardJump;

        bMapHide = B(mapCard, ll.S("Wozc7g=="), 1078, 10, 120, false, 32);
        // Each button flips its own flag and lays the map card out again.
        bMapHide.Click += (s, e) => { mapHidden = !mapHidden; LayoutPlaceMap(); };
        bBoardView = B(mapCard, ll.S("oGklJQ=mi5Bl1y0coOznSI0LIodw85iFNou59C"), 948, 10, 120, false, 32);
        bBoardView.Click += (s, e) => { pathView = !pathView; LayoutPlaceMap(); };
        tip.SetToolTip(bBoardView, ll.S("MXxJ7IBoxR9gLzHFFdngWPOSf/0eZ4sTahR5kIxkFj8SVOdmiBHBe6bMZd5EGTfJPj97k6NzklcT/gyQQTVN2ZkVwh5mzciPTfwEZSkExR65Y3JkO2mP1IDh5rhgiDCH1No7zEf+mtqzzE2Zz8t8nS13sDFJA1uu3tRURUH4JFZtdVYN5wD3Xwxbha/vN9S9fEF9COHdFE04/WEgDxQbTRJWZ75C60jPJUwaaqR2idEfHJwk9bpMR1gUb9yJmmvGNSTAvnAb039nvQEwtaiDZlchz0MHssgY7RqJB1GSsB16mfBVaRlvnwb9C1t9"));

        lBoardNote = new System.Windows.Forms.Label { Left = 16, Top = 192, Width = 1220, Height = 22, Font = new System.Drawing.Font(ll.S("QYDf5DsRUZ4="), 9.5f), UseMnemonic = false, Text = string.Empty };
        pg.Controls.Add(lBoardNote);

        // The checkbox is added to the page itself, not to a card; BringToFront puts it at the top
        // of the z-order so it draws above sibling controls added before it.
        kLinkCards = new System.Windows.Forms.CheckBox { Text = ll.S("I42/oddgN6OvdWLDp6M7BRU8mpXXOQ=="), AutoSize = true, Top = 190, Left = 1040, Font = new System.Drawing.Font(ll.S("dNiU"), 9f), Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right };
        pg.Controls.Add(kLinkCards);
        kLinkCards.BringToFront();
        tip.SetToolTip(kLinkCards, ll.S("UJLePybI69SiJHancMm4i2TitpG/vDWeEZ6O1f4kud9EO08pRpOoc6nR+CDKGFnwWU7GbA=="));

        board = new System.Windows.Forms.Panel { Left = 14, Top = 218, Width = 1232, Height = 520, AutoScroll = true, Tag = ll.S("YoTf7g==") };
        // Lanes are laid out again whenever the scrollable board changes size.
        board.Resize += (s, e) => LayoutLanes();
        pg.Controls.Add(board);
        chip = new System.Windows.Forms.Label { AutoSize = true, Padding = new System.Windows.Forms.Padding(10, 4, 10, 4), Font = new System.Drawing.Font(ll.S("dNiU"), 8.5f), ForeColor = System.Drawing.Color.White, BackColor = Th.TableColor, Cursor = System.Windows.Forms.Cursors.SizeAll, Tag = ll.S("dIzA7jo="), UseMnemonic = false };
        // down and dragging are captured locals shared by the chip's three mouse handlers, so the
        // drag state lives only in these closures.
        var down = System.Drawing.Point.Empty; bool dragging = false;
        chip.MouseDown += (s, e) => { down = e.Location; dragging = false; };
        chip.MouseMove += (s, e) => {
            // A drag starts only after the left button has moved more than 4 pixels on either axis
            // from the press point, so a plain click is not read as a drag.
            if (e.Button == System.Windows.Forms.MouseButtons.Left && !dragging
                && (System.Math.Abs(e.X - down.X) > 4 || System.Math.Abs(e.Y - down.Y) > 4)) {
                dragging = true;
                chip.DoDragDrop(ll.S("ZoTa5ztC"), System.Windows.Forms.DragDropEffects.Move);
            }
        };
        // A click without a drag toggles tablesAt between -1 and -2 (any other value becomes -1)
        // and refreshes; these are the same two special slots that LocName and LocIndex use.
        chip.MouseUp += (s, e) => { if (!dragging) { tablesAt = tablesAt == -1 ? -2 : -1; RefreshAll(); } dragging = false; };
        return pg;
    }

    /// <summary>
    /// The index is clamped to the last step; 1048576 and above are shown in whole units of 1048576
    /// (2097152 gives 2, 1572864 gives 1), smaller values in units of 1024 (131072 gives 128). It
    /// also recolours lCtx and sets its tooltip as a side effect; CtxStretched ensures model is
    /// non-null before CtxTrain is read.
    /// </summary>
    private string CtxText() {
        int c = CtxSteps[System.Math.Min(sCtx.Value, CtxSteps.Length - 1)];
        string s = c >= 1048576 ? (c / 1048576) + ll.S("Xw==") : (c / 1024) + ll.S("WQ==");
        bool stretched = CtxStretched;
        lCtx.ForeColor = stretched ? Th.Warn : Th.Text;
        tip.SetToolTip(lCtx, stretched ? ll.S("QoTL/35FbLKK") + (model.CtxTrain / 1024) + ll.S("mNaXn0qZaZwClYY=") : "");
        return stretched ? s + ll.S("9TUT") : s;
    }
    /// <summary>
    /// Values of 1048576 and above use a fractional quotient (1572864 gives 1.5 before formatting),
    /// 1024 and above an integer quotient (4096 gives 4, 1500 gives 1), and smaller values print as
    /// they are.
    /// </summary>
    private string Kstr(int n) => n >= 1048576 ? (n / 1048576.0).ToString(ll.S("Isub")) + ll.S("Xw==") : n >= 1024 ? (n / 1024) + ll.S("WQ==") : n.ToString();

    /// <summary>
    /// Builds the readout by appending optional segments; returns an empty string when no model is
    /// loaded.
    /// </summary>
    private string ModelReadout() {
        if (model == null) return "";
        double b = model.Params / 1e9;
        string s = model.IsMoE ? ll.S("X4r9") : ll.S("VoDW+Ds=");
        // Sizes of at least 1e6 parameters are shown in billions when b is 1 or more, otherwise in
        // millions (7e9 shows 7, 5e8 shows 500).
        if (model.Params >= 1e6) s += ll.S("MsWYSekRJPc=") + (b >= 1 ? b.ToString(ll.S("Isub")) + ll.S("UA==") : (model.Params / 1e6).ToString(ll.S("Ig==")) + ll.S("Xw==")) + ll.S("X0w=");
        if (model.Bpw > 0 && model.Bpw < 64) s += ll.S("MsWYSekRJPc=") + model.Bpw.ToString(ll.S("IsuI")) + ll.S("SnTQ4g==");   // 실효 b/w (평균)
        // The active expert count is ExpertsEff when positive, otherwise the model's own
        // ExpertsUsed.
        if (model.IsMoE) s += ll.S("MsWYSekRJPc=") + model.Experts + ll.S("TZXw5Q==") + (ExpertsEff > 0 ? ExpertsEff : model.ExpertsUsed) + ll.S("vIn0mRF9YQ==");
        if (model.CtxTrain > 0) s += ll.S("X+S9jU+S") + Kstr(model.CtxTrain) + ll.S("MobM8w==");
        // The KV size is computed for the current context and K/V types and divided by 2^30; the
        // type suffix is left out only when both K and V are the default type.
        if (model.Layers > 0) s += ll.S("X+S9jU+Sk6jRWQ==") + model.AttnKind + ll.S("PsU=") + (model.KvTotalBytes(CtxValue, KvK, KvV) / 1073741824.0).ToString(ll.S("IsuI")) + ll.S("MqL6qz9FJA==") + Kstr(CtxValue) + (KvK == ll.S("dNSO") && KvV == ll.S("dNSO") ? "" : ll.S("Ms0=") + KvK + ll.S("Ow=="));
        if (model.NextN > 0 || mtpPath != string.Empty) s += ll.S("MsWYSekRJPfnKQADl7/9Bi50itfr");
        return s;
    }

    /// <summary>
    /// Returns the three device amounts, then names whichever of the GPU, RAM, disk and network
    /// shares is largest, as a percent of the total that also includes tBase.
    /// </summary>
    private string WhereLine() {
        if (model == null || Plan.Count == 0) return string.Empty;
        string dev = ll.S("dA==") + gbGpu.ToString(ll.S("Ig==")) + ll.S("uC/yUg==") + gbRam.ToString(ll.S("Ig==")) + ll.S("uC/yUQ==") + gbDrive.ToString(ll.S("Ig==")) + ll.S("MqL6");
        double s = tGpu + tRam + tDisk + tNet + tBase;
        // When nothing has a measurable share, only the amounts are returned, which also keeps the
        // division below from using a zero total.
        if (s <= 1e-4) return dev;
        var parts = new System.Collections.Generic.List<System.Tuple<double, string>> {
            System.Tuple.Create(tGpu, ll.S("VCQS2A==")), System.Tuple.Create(tRam, ll.S("QKT1qy1BYbLO")),
            System.Tuple.Create(tDisk, ll.S("aA==")), System.Tuple.Create(tNet, ll.S("Xg=="))
        };
        // OrderByDescending is stable, so on a tie the entry listed first wins; for example tGpu
        // 3, tRam 1, tBase 1 gives a total of 5 and GPU at 60.
        var big = parts.OrderByDescending(x => x.Item1).First();
        return dev + ll.S("WNumsHRKxOSMWQ==") + big.Item2 + ll.S("Ms0=") + (big.Item1 / s * 100).ToString(ll.S("Ig==")) + ll.S("BQs=");
    }

    // ---- 기본 목표 = 칸이 모델이 학습한 길이(문맥 창)까지 ------------------------
    private int DefaultCtxIndex() {
        // The start is the last step not above 131072, capped at the model's trained length, and
        // never below index 0.
        int want = 131072;
        if (model != null && model.CtxTrain > 0) want = System.Math.Min(want, model.CtxTrain);
        int i = System.Math.Max(0, System.Array.FindLastIndex(CtxSteps, c => c <= want));
        if (model == null) return i;
        var fits = Used().Where(g => g.Use && !g.Remote && g.Kind != ll.S("UbXt")).ToList();
        // Without any fitting device the default is limited to the 32768 step.
        if (fits.Count == 0) return System.Math.Min(i, System.Array.IndexOf(CtxSteps, 32768));
        // Cap is read as gigabytes; negative capacities count as zero, and 5% is held back.
        double bud = fits.Sum(g => System.Math.Max(0, Cap(g))) * 1073741824.0 * 0.95;
        // For MoE models the expert bytes are left out of the fixed weight, since only the rest is
        // required to stay on these devices.
        double fix = model.IsMoE ? model.Bytes - model.Sum(Cat.Experts) : model.Bytes;
        bool up = fix <= bud;
        // Walks down from the start, stopping no lower than the 8192 step. If the fixed weights
        // fit, it stops at the first step where weights plus KV fit; otherwise at the first where
        // KV alone fits in a quarter of the budget. For example, a budget of 22.8 GiB and 20 GiB
        // of weights rejects 4 GiB of KV and accepts 2 GiB.
        for (int j = System.Array.IndexOf(CtxSteps, 8192); i > j; i--) {
            double kv = model.KvTotalBytes(CtxSteps[i], ll.S("Y93nuw=="), ll.S("Y93nuw=="));                         // '작게' 쪽으로 추정
            if (up ? fix + kv <= bud : kv <= bud * 0.25) break;                        // 올려도 되나(덩어리 몫 제외, 여유 5%)
        }
        return i;
    }

    /// <summary>
    /// True only when the trained length is known and the chosen step exceeds it.
    /// </summary>
    private bool CtxStretched => model != null && model.CtxTrain > 0 && CtxValue > model.CtxTrain;
    private int CtxValue => CtxSteps[System.Math.Min(sCtx.Value, CtxSteps.Length - 1)];
    /// <summary>
    /// Full maps to 1, quarter to 2 and half to 0 in the three-entry type arrays of KvK and KvV;
    /// AutoKvIndex returns only 1 or 0, so the automatic choice never picks entry 2.
    /// </summary>
    private int KvIndex => rKvFull.Checked ? 1 : rKvQuarter.Checked ? 2 : rKvHalf.Checked ? 0 : AutoKvIndex();
    private int AutoKvIndex() {
        if (model == null) return 1;
        var fits = Used().Where(g => g.Use && !g.Remote && g.Kind != ll.S("UbXt")).ToList();
        if (fits.Count == 0) return 1;
        double budget = fits.Sum(g => System.Math.Max(0, Cap(g))) * 1073741824.0;
        double fixedW = model.IsMoE ? model.Bytes - model.Sum(Cat.Experts) : model.Bytes;
        // Keeps the index-1 type when the fixed weights plus KV at the current context fit in 95%
        // of capacity, otherwise drops to index 0; without a model or a fitting device it returns
        // 1.
        return fixedW + model.KvTotalBytes(CtxValue, ll.S("dNSO"), ll.S("dNSO")) <= budget * 0.95 ? 1 : 0;
    }
    /// <summary>
    /// Returns 0 when the combo box does not exist yet or has no selection.
    /// </summary>
    private int FaMode => cFlash == null ? 0 : cFlash.SelectedIndex < 0 ? 0 : cFlash.SelectedIndex;
    private string KvK {
        get {
            string q = new[] { ll.S("Y93nuw=="), ll.S("dNSO"), ll.S("Y9Hnuw==") }[KvIndex];
            // With FaMode 2 and an Mla or Dsv4 model, K is forced to the index-1 type regardless
            // of the chip.
            return FaMode == 2 && model != null && (model.Mla || model.Dsv4) ? ll.S("dNSO") : q;
        }
    }
    private string KvV {
        get {
            string q = new[] { ll.S("Y93nuw=="), ll.S("dNSO"), ll.S("Y9Hnuw==") }[KvIndex];
            // For Mla or Dsv4 models V always mirrors KvK; for others, FaMode 2 forces V to the
            // index-1 type, otherwise V follows the chip.
            return model != null && (model.Mla || model.Dsv4) ? KvK : FaMode == 2 ? ll.S("dNSO") : q;
        }
    }
    /// <summary>
    /// Uses a micro-batch of 512 when the nUbatch control does not exist yet.
    /// </summary>
    private long KvLayer(int l) => model == null ? 0L : model.KvLayerBytes(l, CtxValue, KvK, KvV, nUbatch == null ? 512 : (int)nUbatch.Value);

    /// <summary>
    /// Builds a new list on each call; positions in it are the device indices used by LocName and
    /// LocIndex.
    /// </summary>
    private System.Collections.Generic.List<Gpu> Used() => gpus.Where(g => g.Use).ToList();

    /// <summary>
    /// Counts every non-remote GPU, whether in use or not; with none, a fixed message is returned
    /// instead.
    /// </summary>
    internal string GpuSummary() {
        var names = gpus.Where(g => !g.Remote).Select(g => ShortGpu(g.Name) + ll.S("Ms0=") + g.Id + ll.S("PsU=") + g.TotalGB.ToString(ll.S("Ig==")) + ll.S("MqL6og==")).ToList();
        return names.Count == 0 ? ll.S("fIqY7CxQdL/DHiMDlajuC2I4yNL6QUNutsGgIVOX7PAcZWyD27EURWW+1fAlRo4=") : names.Count + ll.S("MobZ+To=") + (names.Count == 1 ? "" : ll.S("YQ==")) + ll.S("KMU=") + string.Join(ll.S("PsU="), names.ToArray());
    }

    /// <summary>
    /// The label always begins with the device Id, which LocIndex relies on for its prefix match.
    /// </summary>
    private string DevLabel(Gpu g) => g.Id + (g.Remote ? ll.S("IoFw8gp9113kkdfAyUp8") + g.Rig + (g.Kind == ll.S("UbXt") ? ll.S("oec4JcmnsJrbtOe+7REummZ6n3TtvfMGBQ==") : ll.S("MN/l544YYoQJ1w==")) : ll.S("mO/THWqrqq9+snTvG+k+iNypmEoCwQ/1WdYIUGVv/IBL6aSmg9duO3Zjl6EKxQ=="));

    public System.Collections.Generic.List<string> LocNames() {
        // Device labels take positions 0 to n-1; the two names after them are the ones LocIndex
        // maps to -1 and -2.
        var l = Used().Select(DevLabel).ToList(); l.Add(ll.S("QKT1")); l.Add(ll.S("d9nD3Fan")); return l;
    }

    public string LocName(int i) {
        var u = Used();
        // Any index outside the device range other than -2 falls back to the -1 label.
        return i >= 0 && i < u.Count ? DevLabel(u[i]) : i == -2 ? ll.S("d9nD3Fan") : ll.S("QKT1");
    }

    public int LocIndex(string v) {
        // Null and the -1 label map to -1; both special names are tested before any device.
        if (v == null || v.StartsWith(ll.S("QKT1"))) return -1;
        if (v.StartsWith(ll.S("d9nD3Fan"))) return -2;
        var u = Used();
        // Matches the device Id followed by a fixed separator at the start of the text; the first
        // match in Used order wins.
        for (int k = 0; k < u.Count; k++) if (v.StartsWith(u[k].Id + ll.S("Mg=="))) return k;
        return -1;                                                          // 그 사이 꺼진/빠진 장치 → CPU
    }
}
