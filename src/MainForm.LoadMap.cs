/*
 * Follows model loading and draws the placement map. PollHelpers reads each helper's byte counter
 * on a background task and works out received GiB and rates on the UI thread. ReadErr reads the
 * server's stderr on its own thread, logging lines and posting LoadDot for each progress dot.
 * ReadPlacement collects per-device GiB from log text into actual, and ActualFor sums that for a
 * map location. ShowModelLoad works out percent and ETA from the best signal available, BuildMap
 * turns Plan, Used() and Tiers() into stops and hops, and ModelReady completes the load once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;

internal partial class MainForm : Form {

  // 一轮里没有回复的远端保住上次已知的状态;拿到异步回调再更新,避免 UI 线程长时间等回复。
  void PollHelpers() {
    // helperPollBusy is set and cleared on the UI thread. helperPollAt records when this round
    // started.
    helperPollBusy = true; helperPollAt = DateTime.Now;
    string key = tPoolKey.Text;
    // The helper list is copied on the UI thread before the task starts, so the worker never
    // enumerates rigs while it changes.
    var hs = rigs.Where(x => x.Rpc != string.Empty).ToList();
    Task.Factory.StartNew(() => {
      var res = new Dictionary<string, long>();
      foreach (var r in hs) {
        try {
          // Helpers are asked one after another with a 4000 ms timeout each, so one silent helper
          // delays the rest.
          var d = PoolNet.Parse(CallRig(r, key, B("YZHZ/ytC"), null, 4000));
          long rx;
          // Only a counter that parses as a number is kept.
          if (long.TryParse(PoolNet.S(d, B("YJ0=")), out rx)) res[r.Rpc] = rx;
        } catch {}
      }
      return res;
    }).ContinueWith(t => BeginInvoke((Action)(() => {
      helperPollBusy = false;
      var now = DateTime.Now;
      foreach (var kv in t.Result) {
        string rpc = kv.Key;
        // The first reading becomes the baseline, so rxGB counts bytes since the first poll rather
        // than since the helper started.
        if (!rxBase.ContainsKey(rpc)) rxBase[rpc] = kv.Value;
        if (rxLast.ContainsKey(rpc)) {
          double sec = (now - rxLastT[rpc]).TotalSeconds;
          // A rate needs a previous sample at least 0.3 s old. For example, 1,000,000,000 then
          // 1,600,000,000 bytes two seconds apart gives 300,000,000 bytes/s. A counter that went
          // backwards clamps to 0.
          if (sec > 0.3) rxRate[rpc] = Math.Max(0, (kv.Value - rxLast[rpc]) / sec);
          // Updating lastNews here keeps the stall warning in ShowModelLoad from firing while a
          // helper is receiving.
          if (rxRate[rpc] > 5e6) lastNews = now; // 5MB/s 以上就是真数据在传
        }
        rxLast[rpc] = kv.Value; rxLastT[rpc] = now;
        // Bytes above the baseline are converted to GiB: 2,147,483,648 extra bytes gives 2.0.
        rxGB[rpc] = (kv.Value - rxBase[rpc]) / 1024.0 / 1024.0 / 1024.0;
      }
    })));
  }
  void ReadPlacement(string s) {
    // tensor rpc0 (blk.1.ffn_gate_exps.weight) buffer size = 2846.25 MiB
    var m = Regex.Match(s, B(""));
    if (m.Success) {
      // The first regex group is the device key that ActualFor later matches on.
      string ip = m.Groups[1].Value;
      double[] a;
      // An entry gets its three-slot array the first time its key appears.
      if (!actual.TryGetValue(ip, out a)) actual[ip] = a = new double[3];
      // An empty group 2 goes to slot 0, the compared value to slot 1 and anything else to slot 2.
      // Invariant culture parses "2846.25" the same on any locale, and dividing by 1024 turns
      // 2846.25 MiB into about 2.78 GiB.
      a[m.Groups[2].Value == string.Empty ? 0 : m.Groups[2].Value == B("WbM=") ? 1 : 2]
        += double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) / 1024.0;
    }
    var o = Regex.Match(s, B(""));
    // offloaded keeps only the text of the latest matching line.
    if (o.Success) offloaded = o.Value;
  }
  // 把实测的 GiB 凑给一个位置:本机 GPU(idxN)/缓冲层(BUFT)/本机内存(CPU)/某台远端(IP:端口)
  double[] ActualFor(int loc) {
    // Returns null when no placement was parsed, so BuildMap shows the planned figures instead.
    if (actual.Count == 0) return null;
    var us = Used();
    double[] s = new double[] { 0, 0, 0 }; bool found = false;
    foreach (KeyValuePair<string, double[]> kv in actual) {
      string k = kv.Key; bool m;
      if (loc >= 0) m = k == us[loc].Id || k == us[loc].Buft
          || (us[loc].Remote && us[loc].Host != string.Empty && k.Contains(us[loc].Host)
              // 按主机合计的实测只在这台主机只有一张这样的卡时归给它
              && us.Count(g => g.Remote && g.Host == us[loc].Host) == 1);
      else m = loc == -1 && (k.StartsWith(B("UbXt")) || k.Contains(B("WorL/w==")));
      if (m) { for (int i = 0; i < 3; i++) s[i] += kv.Value[i]; found = true; }
    }
    return found ? s : null;
  }
  // 位置颜色(布局图/占用条共用):CPU 灰、缓冲层琥珀、本机 GPU 按序着色、
  // 有 GPU 的对端用 GPU 的颜色,纯只读对端退到中性的混合色。
  Color LocColor(int loc) {
    var us = Used();
    if (loc == -1) return Th.RamColor;
    // Any location below -1 uses the drive colour.
    if (loc < -1) return Th.DriveColor;
    return us[loc].Remote && us[loc].Kind == B("UbXt")
      ? Th.Mix(Th.RamColor, Th.Brand2, 0.35) : Th.GpuColors[loc % Th.GpuColors.Length];
  }
  void BuildMap(PoolMap m, bool live) {
    // Stops and hops are rebuilt from scratch each time. With no model or an empty plan, the map
    // is cleared and redrawn empty.
    if (m == null) return;
    m.Stops.Clear(); m.Hops.Clear();
    if (model == null || Plan.Count == 0) { m.CoreCol = new Color[0]; m.Invalidate(); return; }
    var us = Used(); var ts = Tiers();
    int n = us.Count;
    int outAt = OutputLoc(), draftAt = DraftLoc();
    m.CoreCol = Plan.Select(r => LocColor(r.CoreAt)).ToArray();
    m.ExpCol = Plan.Select(r => LocColor(r.Experts > 0 ? r.ExpAt : r.CoreAt)).ToArray();
    string rig = tRigName != null && tRigName.Text.Trim() != string.Empty ? tRigName.Text.Trim() : Environment.MachineName;
    Func<int, MapDev> make = loc => {  // loc: ≥0 GPU下标, -1 内存, ≤-2 缓冲层
      // ts holds one entry per device, then RAM at index n and the buffer tier at n + 1.
      var tr = loc >= 0 ? ts[loc] : loc == -1 ? ts[n] : ts[n + 1];
      var core = Plan.Where(r => r.CoreAt == loc).Select(r => r.Layer);
      // Expert layers are listed separately only where they sit away from their core, so no layer
      // shows up twice on the same device.
      var e = Plan.Where(r => r.Experts > 0 && r.ExpAt == loc && r.CoreAt != loc).Select(r => r.Layer);
      string lay = core.Any() ? B("foTB7ixCJA==") + Ranges(core) : string.Empty;
      if (e.Any()) lay = lay + (lay == string.Empty ? string.Empty : " ") + "e" + Ranges(e); // 小写 e = 专家
      var tags = new System.Collections.Generic.List<string>();
      // The output tag goes on the device at outAt, or on RAM when outAt is negative.
      if ((loc >= 0 && loc == outAt) || (loc == -1 && outAt < 0)) tags.Add(B("fZDM+ytF"));
      if (loc >= 0 && loc == draftAt) tags.Add(B("dpfZ7SoeSYP6"));
      if (loc == -1) tags.Add(B(""));
      string nm = loc >= 0 ? (us[loc].Remote ? us[loc].Kind == B("UbXt") ? B("QKT1") : ShortGpu(us[loc].Name) // 远端 GPU 自报名
                : us[loc].Id + B("Mg==") + ShortGpu(us[loc].Name)) : loc == -1 ? B("QKT1") : B("");
      MapDev md = new MapDev {
        Name = nm + (tags.Count > 0 ? B("") + string.Join(B("PsU="), tags.ToArray()) + B("Ow==") : string.Empty),
        Layers = lay, Used = tr.UsedGB, Cap = loc == -2 ? 0 : tr.CapGB, Col = LocColor(loc),
        Bad = loc != -2 && tr.UsedGB > tr.CapGB + 0.05   // 只算真超容的显红
      };
      // During a live load the actual figures are not shown, because they are only complete once
      // loading finishes.
      double[] au = live ? null : ActualFor(loc); // 加载完成后显示从各日志里读回的真实分配
      md.Detail = au != null
        ? B("fonZ5j8fZ6faXSBWguk=") + au[0].ToString(B("IsuI")) + B("MqL6")
          + (au[1] > 0.01 ? B("Ms6YwAgR") + au[1].ToString(B("IsuI")) : string.Empty)
          + (au[2] > 0.01 ? B("") + au[2].ToString(B("IsuI")) : string.Empty) + B("Mo3d+Ts=")
        : loc == -2 ? tr.UsedGB.ToString(B("IsuI")) + B("")
        : tr.UsedGB.ToString(B("IsuI")) + B("Moreqw==") + tr.CapGB.ToString(B("IsuI")) + B("MqL6") + (md.Bad ? B("") : string.Empty);
      if (live && loc >= 0 && us[loc].Remote) {
        string h = us[loc].Host;
        // The amount expected on a host is the planned GB of every remote device on that host. For
        // example, 3 GiB received of 6 GiB expected shows progress 0.5, capped at 1.
        double want = Enumerable.Range(0, n).Where(i => us[i].Remote && us[i].Host == h).Sum(i => ts[i].UsedGB);
        double g;
        if (rxGB.TryGetValue(h, out g) && want > 0) {
          md.Progress = Math.Min(1, g / want);
          double sp; md.Detail = B("YIDb7jdHYbOK") + g.ToString(B("IsuI")) + B("Moreqw==") + want.ToString(B("IsuI")) + B("MqL6")
            + (rxRate.TryGetValue(h, out sp) ? B("") + Rate(sp) : string.Empty);
        } else md.Detail = B("");
      }
      return md;
    };
    MapStop st = new MapStop {
      Rig = B("") + rig + B("Ow=="),
      Sub = B("YZHZ+SpCJLLcGCJa1r7zHSY=") + (rpcEndpoints.Count > 0 ? B("") : string.Empty)
    };
    st.Devs.Add(make(-1));
    // 缓冲层只在真有层落在它上面或已用量非零时才单列。
    if (Plan.Any(r => r.CoreAt == -2 || r.ExpAt == -2) || ts[n + 1].UsedGB > 0.05) st.Devs.Add(make(-2));
    m.Stops.Add(st);
    string cur = B("forb6jI=");
    PoolNet.Nic nk = Nic(cNicXfer);
    // The hop figure is 1.2 when the selected network card reports at least 10,000,000,000 bps,
    // and 3.5 otherwise, including when no card is found.
    double netGiB = nk != null && nk.Bps >= 10000000000L ? 1.2 : 3.5;
    foreach (int i in DevOrder()) {
      // Devices with no layers are skipped unless they carry the output or the draft.
      if (!Plan.Any(r => r.CoreAt == i || (r.Experts > 0 && r.ExpAt == i))
          && i != outAt && i != draftAt) continue;
      string host = us[i].Remote ? us[i].Host : B("forb6jI=");
      // A new stop starts each time the host changes, so consecutive devices on one machine share
      // a stop.
      if (host != cur || m.Stops.Count == 0) {
        m.Hops.Add(host != cur ? B("") + netGiB.ToString(B("IsuI")) + B("MojL") : B("YYTV7n5DbbA="));
        // A helper is shown offline when any rig with that Rpc endpoint is not Online.
        bool off = us[i].Remote && rigs.Any(r => r.Rpc == us[i].Host && !r.Online);
        m.Stops.Add(new MapStop {
          Rig = us[i].Remote ? B("WoDU+ztDJPc=") + us[i].Rig : B("") + rig + B("Ow=="),
          Sub = us[i].Remote
            ? Regex.Replace(us[i].Host, B("KLncoHo="), string.Empty)
              + (off ? B("") : B("") + (us.Count(g => g.Remote && g.Host == us[i].Host && g.Kind == B("UbXt")) > 0 ? B("") : B("")))
            : B(""), Helper = us[i].Remote, Offline = off
        });
        cur = host;
      } else if (m.Stops.Count == 1 && host == B("forb6jI=")) m.Stops[0].Sub = B("");
      m.Stops[m.Stops.Count - 1].Devs.Add(make(i));
    }
    if (cur != B("forb6jI=")) {   // 流回协调机
      // The return hop uses the same per-hop figure as the outbound hops.
      m.Hops.Add(B("") + netGiB.ToString(B("IsuI")) + B("MojL"));
      m.Stops.Add(new MapStop { Rig = B("") + rig + B("Ow=="), Sub = B("") });
      m.Stops.Last().Devs.Add(new MapDev { Name = B("cITb4H5ZYaXP"), Detail = B(""), Col = Th.Accent });
    }
    m.Invalidate();
  }
  void LayoutPlaceMap() {
    if (mapCard == null) return;
    // 左侧两种视图二选一:层路径图 · 拓扑布局
    placeMap.Visible = !mapHidden && pathView; placeBoard.Visible = !mapHidden && !pathView;
    bMapHide.Text = mapHidden ? B("QY3X/A==") : B("Wozc7g==");
    bBoardView.Visible = !mapHidden; bBoardView.Text = pathView ? B("") : B("");
    placeMap.Height = placeMap.NeedHeight();
    // 宽度先定下,NeedHeight 按实际画布宽度折行算高度。
    placeBoard.Width = mapCard.Width - 26;
    placeBoard.Height = placeBoard.NeedHeight();
    // The card height follows whichever view is visible, plus 70 for its header. A hidden map
    // keeps a 48-pixel strip.
    mapCard.Height = mapHidden ? 48 : ((pathView ? placeMap.Height : placeBoard.Height) + 70);
    // The note and the board are stacked under the card, so the card height must be final before
    // these lines run.
    lBoardNote.Top = mapCard.Bottom + 6;
    board.Top = lBoardNote.Bottom + 4; // lBoardNote 高度会换行,按实际底边对齐
    if (kLinkCards != null) {
      kLinkCards.Top = lBoardNote.Top; kLinkCards.Left = mapCard.Right - kLinkCards.Width - 4;
      lBoardNote.Width = kLinkCards.Left - lBoardNote.Left - 10;
      kLinkCards.Visible = Used().Count(x => !x.Remote && x.Kind == B("VbXt")) > 1; // 单卡没什么可联动的
    }
    // 板高按窗体可用高度算,底边留出余量。
    int avail = ClientSize.Height - header.Height - nav.Height - BannerH - 30;
    board.Height = Math.Max(150, avail - board.Top - 10);
    LayoutLanes();
  }
  void LayoutRun() {
    if (runMap == null) return;
    // runMap gets its needed height first so that tLog can start 8 pixels below it.
    runMap.Height = runMap.NeedHeight(); runMap.Width = tLog.Width;
    lLive.Width = tLog.Width - 4;
    tLog.Top = runMap.Bottom + 8;
    int avail = ClientSize.Height - header.Height - nav.Height - BannerH - 30;
    // tLog fills the rest of the available height and keeps at least 150 pixels.
    tLog.Height = Math.Max(150, avail - tLog.Top - 12);
  }
  // 载入进度:依次取阶段 → 进度点 → 磁盘读 + 网络发送字节 → 时间推进
  void ShowModelLoad() {
    DateTime now = DateTime.Now; double el = (now - loadStart).TotalSeconds;
    string eta; double pct; double gib = 1024.0 * 1024 * 1024;
    string pctNote = string.Empty;
    var us = Used(); var ts = Tiers();
    bool rpc = us.Any(g => g.Remote) && rpcEndpoints.Count > 0;
    // 要经网络发送的量:只数对端设备
    double rpcWant = Enumerable.Range(0, us.Count).Where(i => us[i].Remote).Sum(i => ts[i].UsedGB);
    double estDenom = Math.Max(1, estLoadGB); // 防止除零
    // The bytes counted are disk reads plus, when helpers are in use, network bytes sent. The
    // total is estLoadGB plus the GB planned for remote devices. For example, 12 read plus 3 sent
    // against 20 + 10 gives 50%.
    double fromByte = (diskReadLoad + (rpc ? netSentLoad : 0)) / gib;
    double byteDenom = estDenom + (rpc ? rpcWant : 0);
    if (loadPhase == B("")) {
      // The fixed 98 sits above every estimated branch (97, 96, 90), so this phase always shows
      // further along than any estimate.
      pct = 98; eta = B("");
    } else if (loadDots > 0) {
      // Each dot is worth 0.97%, capped at 97. The ETA scales elapsed time: 20 dots at 40 s gives
      // 40 × 80 / 20 = 160 s left.
      pct = Math.Min(97, loadDots * 0.97);
      eta = loadDots >= 2 ? B("") + Dur(el * (100 - loadDots) / loadDots) + B("Mond7So=") : B("");
    } else if ((diskCtr != null || rpc) && fromByte > 0.05) { // 读了多少 + 发了多少,对照已知总量
      // The total is at least 0.5 GB and the percent is capped at 96, below the dot and phase
      // branches.
      double d = fromByte / Math.Max(0.5, byteDenom) * 100;
      pct = Math.Min(96, d);
      eta = pct >= 2 ? B("") + Dur(el * (100 - pct) / Math.Max(1, pct)) + B("Mond7So=") : B("");
    } else { pct = Math.Min(90, el / Math.Max(10, estLoadSec) * 90); eta = B("") + Dur(Math.Max(5, estLoadSec - el)) + B("Mond7So="); pctNote = B(""); }
    // 超过 40s 无新进展就提示卡住
    double stall = (now - lastNews).TotalSeconds;
    string io = (diskCtr != null ? B("MsXEq35VbaTBXQ==") + Rate(diskRate) : string.Empty)
              + (rpc ? B("") + Rate(netRate) : string.Empty);
    // The stall note appears after 40 s without news; lastNews is updated by dots and by fast
    // helper traffic.
    string stallNote = stall > 40 ? B("") + Dur(stall) + (rpc ? B("") : B("")) : string.Empty;
    string barText = loadPhase + B("MsU=") + pct.ToString(B("Ig==")) + B("Nw==") + pctNote
      + B("") + eta + B("") + Dur(el) + B("") + io + stallNote;
    lastLoadPct = pct;
    runBar.Set(pct, barText, stallNote != string.Empty ? (Color?)Th.Warn : null);
    NotReady(B("") + pct.ToString(B("Ig==")) + B(""), Th.Accent);
    footBar.Visible = true;
    footBar.Set(pct, loadPhase + B("MsU=") + pct.ToString(B("Ig==")) + B("N8WYpn4R") + eta
      + (stallNote != string.Empty ? B("") : string.Empty));
    hideBarAt = DateTime.MaxValue; // 进行中绝不藏条
    lLive.Text = B("") + (diskCtr != null ? Rate(diskRate) + B("Ms0=") + (diskReadLoad / gib).ToString(B("IsuI")) + B("") : B(""))
      + (rpc ? B("") + Rate(netRate) + B("Ms0=") + (netSentLoad / gib).ToString(B("IsuI")) + B("MoreqyA=")
        + rpcWant.ToString(B("Ig==")) + B("MqL6") + (kRpcCache != null && kRpcCache.Checked ? B("") : string.Empty) + B("Ow==") : string.Empty)
      + B("") + (stall < 2 ? B("eJDL/35fa6A=") : Dur(stall) + B("MoTf5A=="));
    lLive.ForeColor = stallNote != string.Empty ? Th.Warn : Th.Muted;
    BuildMap(runMap, true);
    LayoutRun();
  }
  // 按日志行切换载入阶段
  void LoadPhase(string s) {
    // Log lines are ignored when no load is in progress. The display is redrawn only when the
    // phase actually changes.
    if (!modelLoading) return;
    if (s.Contains(B("")) || s.Contains(B("")) || s.Contains(B(""))) {
      if (loadPhase != B("")) { loadPhase = B(""); ShowModelLoad(); }
    } else if (loadPhase == B("")) {
      if (s.Contains(B("")) || s.Contains(B("forZ7wFFYbnZEiJQ")) || s.Contains(B("fonZ5j9uabjOGDx8mqb9Cydn")) || s.Contains(B(""))) {
        loadPhase = B(""); ShowModelLoad();
      }
    }
  }
  // 每个进度点记一次新进展,计数上限 100
  void LoadDot() {
    if (!modelLoading) return;
    // Each dot counts as progress for the stall check. The count is capped at 100 so the dot
    // percentage stays within range.
    lastNews = DateTime.Now;
    loadDots = Math.Min(100, loadDots + 1);
    if (loadPhase == B("")) loadPhase = B("");
    ShowModelLoad();
  }
  // 实测分配/已卸载写进小记录区;再 WarmUp 验生成,最后发就绪灯
  void ModelReady() {
    if (!modelLoading) return;
    modelLoading = false; // 只收一次,就绪灯靠 WarmUp 成功发
    string dur = Dur((DateTime.Now - loadStart).TotalSeconds);
    runBar.Set(100, B("XorZ7ztVJL7EXQ==") + dur, Th.Good); // 运行记录的百分比行落最终值
    footBar.Set(100, B(""), Th.Good);
    hideBarAt = DateTime.MaxValue; // 完成保持显示
    // One entry per placement key, with slot 0 always shown and slot 1 only above 0.01 GiB.
    string[] tok = actual.Select(kv => kv.Key + B("Mg==") + kv.Value[0].ToString(B("IsuI")) + B("MqL6")
      + (kv.Value[1] > 0.01 ? B("Ms6YwAgR") + kv.Value[1].ToString(B("IsuI")) : string.Empty)).ToArray();
    lLive.Text = tok.Length > 0 ? B("") + string.Join(B("MsWY934RJA=="), tok) // 实跑摆放:GPU GiB + 主机内存 GiB,每台一段
      + (offloaded != string.Empty ? B("MsWYq34Z") + offloaded + B("Ow==") : string.Empty) : B("");
    lLive.ForeColor = Th.Good;
    // 实跑摆放行 + 已卸载摘要,留在运行记录里
    if (tok.Length > 0) Log(B("") + string.Join(B("KcU="), tok)
      + (offloaded != string.Empty ? B("KcU=") + offloaded : string.Empty) + B("Tw=="));
    // A non-live rebuild, so the map now shows the actual figures parsed from the log.
    BuildMap(runMap, false);
    LayoutRun();
    // 远端缓存文件的实测活动也记一行
    if (shelfSeen != string.Empty) {
      Log(B("") + shelfSeen + B("Tw=="));
      lLive.Text += B("") + shelfSeen;
    }
    // When WarmUp returns false, the ready state is set here with the total load time.
    if (!WarmUp()) SetReady(true, B("") + Dur((DateTime.Now - loadStart).TotalSeconds) + B("Ow=="));
  }
  // 在后台线程上逐字符读子进程 stderr,按行写入日志;
  // 连续的进度点 '.' 收成一行,每个点通知一次 LoadDot。
  void ReadErr(Process p) {
    Thread th = new Thread(new ThreadStart(() => {
      StringBuilder sb = new StringBuilder(); bool dotRun = true;
      try {
        int c; StreamReader rd = p.StandardError;
        // Read returns -1 at end of stream, which ends the loop when the process closes stderr.
        while ((c = rd.Read()) >= 0) {  // 逐字符:进度点 '.' 不带换行
          char ch = (char)c;
          if (ch == '\n') {
            string ln = sb.ToString().TrimEnd('\r');
            // A line made only of dots (and '\r') becomes one summary line with the dot count
            // capped at 100, so "....\n" logs a count of 4. Empty lines are dropped.
            if (ln.Length > 0 && dotRun) Log(B("") + Math.Min(100, ln.Length) + B("N7g=")); // 进度点收口成一行
            else if (ln.Length > 0 || !dotRun) Log(ln);
            sb.Length = 0; dotRun = true; continue;
          }
          sb.Append(ch);
          if (ch == '.' && dotRun) {
            // BeginInvoke needs the form's handle, so dots that arrive before it exists are not
            // reported.
            if (IsHandleCreated) BeginInvoke((Action)LoadDot);
          } else if (ch != '\r') dotRun = false;
        }
        // Text left over without a final newline is still logged.
        if (sb.Length > 0) Log(sb.ToString());
      } catch {}
    })) { IsBackground = true };
    th.Start();
  }
}
