/*
 * Handles remote helper rigs and the choice of runtime folder for the open model. CallRig wraps
 * PoolClient.Call: when a call gets no answer, it looks for the rig at a new address and logs the
 * failure at a limited rate. MeasureLinks and TestRig do their work on background tasks and hand
 * results back to the UI thread through BeginInvoke, with linkBusy keeping link runs from
 * overlapping. RestoreRigs, SaveLlamaChoices and LoadLlamaChoice read and write saved settings.
 * PickLlamaFor decides what goes in tLlama and shares normalLlama, llamaSwitched, modelLlama and
 * prismLlama with LlamaEdited, UpdateLlamaLabel and LlamaMenu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Net;

internal partial class MainForm : Form {
  /// <summary>
  /// Any exception whose message lacks the checked prefix is rethrown unchanged. Only prefixed
  /// failures lead to rediscovery and then to a new exception, so the caller always gets either a
  /// result or an exception.
  /// </summary>
  string CallRig(PoolRig r, string key, string cmd, object args, int ms) {
    try { return PoolClient.Call(r.Ip, r.Port, key, cmd, args, ms); }
    catch (Exception ex) {
      if (!ex.Message.StartsWith(ll.S("XIqY6jBCc7LY"))) throw;                   // not "no answer" -> real error
      try {                                                                      // the helper may have moved -> find it again
        // A rig counts as moved only if it is trusted, has the same Name, and has a different Ip
        // or Port; a match at the same address would just repeat the call that failed. Discovery
        // uses port 47901 and a 1500 ms timeout over all broadcast addresses.
        RigFound f = PoolClient.Discover(key, 1500, PoolNet.Broadcasts(), 47901).FirstOrDefault(x => x.Trusted && x.Name == r.Name && (x.Ip != r.Ip || x.Port != r.Port));
        // The rig's address is changed in place before the retry, so every later call uses the new
        // address even if this retry fails.
        if (f != null) { PoolLog(r.Name + ll.S("") + r.Ip + ll.S("MsiGqw==") + f.Ip + ll.S("")); r.Ip = f.Ip; r.Port = f.Port;
          // CallRig can run on worker threads (Parallel.ForEach, background tasks), so the list
          // refresh and config save are posted to the UI thread. A failed BeginInvoke is ignored
          // so that the retry still happens.
          try { BeginInvoke((Action)(() => { FillRigs(); SaveCfg(Path.Combine(CfgDir, ll.S(""))); })); } catch {}
          return PoolClient.Call(r.Ip, r.Port, key, cmd, args, ms); }
      } catch (Exception ex2) { if (!ex2.Message.StartsWith(ll.S("XIqY6jBCc7LY"))) throw; } // still no answer after the new address too
      string m = ll.S("") + r.Name + ll.S("Ms0=") + r.Ip + ll.S("KA==") + r.Port + ll.S("O8uYxDAR") + r.Name + ll.S("");
      // The dictionary is locked because parallel callers can reach this point together. Each rig
      // is logged and stored in lastNoAnswer at most once per 60 seconds: failures at 0 s, 30 s
      // and 61 s log twice, yet all three throw.
      lock (noAnswerAt) { DateTime p; if (!noAnswerAt.TryGetValue(r.Name, out p) || (DateTime.Now - p).TotalSeconds > 60) { noAnswerAt[r.Name] = DateTime.Now; lastNoAnswer = m; PoolLog(m); } }
      throw new Exception(m);
    }
  }
  // Measure the rig's bandwidth + latency; a failed measurement does not replace an earlier good one. Quick = time on the wire only.
  LinkStat MeasureLink(PoolRig r, string key, bool quick) {
    // A failed test becomes a LinkStat that carries the error message, so this method does not
    // throw.
    LinkStat ls; try { ls = PoolClient.LinkTest(r.Ip, r.Port, key, quick); } catch (Exception x) { ls = new LinkStat { Error = x.Message, Quick = quick }; }
    // The stored result is replaced when the new one is Ok or the old one is missing or failed. A
    // failure after a good result leaves the good one in r.Link, but the failure is still
    // returned.
    if (ls.Ok || r.Link == null || !r.Link.Ok) r.Link = ls;
    return ls;
  }
  /// <summary>
  /// Returns at most one advice text, checked in this order: AnyWifi, then Jittery (with P95Ms in
  /// the text), then low throughput. An MBs of 0 is not treated as slow, so it gives no advice.
  /// </summary>
  static string LinkAdvice(LinkStat ls) {
    if (ls.AnyWifi) return ll.S("");
    if (ls.Jittery) return ll.S("") + ls.P95Ms.ToString(ll.S("IsuI")) + ll.S("");
    if (ls.MBs > 0 && ls.MBs < 60) return ll.S("");
    return "";
  }
  void MeasureLinks(bool quick, bool all) {
    // Only one link run at a time. linkBusy is set here and cleared in the continuation, both on
    // the UI thread.
    if (linkBusy) { Status(ll.S(""), null); return; }
    var target = rigs.Where(x => x.Trusted && x.Online && (all || x.Rpc != "")).ToList(); // a single check measures every trusted rig that is on, not only helpers
    // When there is nothing to measure, only a full run reports it; automatic quick runs stay
    // silent, and linkBusy stays false.
    if (target.Count == 0) { if (all) Status(ll.S(""), null); return; }
    string key = tPoolKey.Text;
    linkBusy = true;
    if (all) Progress(ll.S("") + target.Count + ll.S("MpfR7HZCLQ=="), -1);
    // Rigs are measured one after another on a single task. FillRigs is posted after each rig so
    // the list updates as results arrive.
    Task.Factory.StartNew(() => {
      var done = new List<string>();
      foreach (PoolRig r in target) { var ls = MeasureLink(r, key, quick); done.Add(r.Name + ll.S("KMU=") + ls.Short + (ls.Ok ? LinkAdvice(ls) : "")); BeginInvoke((Action)FillRigs); }
      return done;
    }).ContinueWith(t => BeginInvoke((Action)(() => {
      // linkBusy is reset before the results are read, so a faulted task does not block later
      // runs.
      linkBusy = false; FillRigs(); MarkLinks(); RefreshAll();
      // If the task faulted, the message of its inner exception becomes the only result line.
      var done = t.Exception == null ? t.Result : new List<string> { t.Exception.InnerException.Message };
      foreach (string l in done) PoolLog(ll.S("XozW4H4=") + l);
      // The summary takes the warning colour if any line contains one of the three marker texts;
      // otherwise it takes the good colour.
      if (all) ProgressDone(ll.S("") + string.Join(ll.S("MsWY934RJA=="), done.ToArray()), done.Any(l => l.Contains(ll.S("")) || l.Contains(ll.S("eJDV+y0=")) || l.Contains(ll.S(""))) ? Th.Warn : Th.Good, false);
    })));
  }
  // A quick time-on-the-wire check, run by itself whenever a helper is still unmeasured.
  void AutoMeasureLinks() {
    if (linkBusy) return;
    // Only helpers that are trusted, online and have no Link yet count. A failed measurement still
    // stores a non-null Link, so a failed helper is not retried automatically.
    if (rigs.Any(x => x.Rpc != "" && x.Trusted && x.Online && x.Link == null)) MeasureLinks(true, false);
  }
  /// <summary>
  /// Runs a chain of checks on a background task: TCP connect, a discovery probe sent to the rig's
  /// own IP, an info call, a build comparison and a full link test. The collected lines and a
  /// verdict are shown in a message box.
  /// </summary>
  void TestRig(PoolRig r) {
    string key = tPoolKey.Text;
    Progress(ll.S("") + r.Name, -1);
    Task.Factory.StartNew(() => {
      var lines = new List<string>();
      // The info call and the link test below run only if this 3-second connect succeeds.
      bool net = PoolNet.CanConnect(r.Ip, r.Port, 3000);
      lines.Add((net ? ll.S("Xa6Yq34=") : ll.S("VKTxx34=")) + ll.S("YorX535Ba6XeXQ==") + r.Port + ll.S("MorWqw==") + r.Ip + (net ? ll.S("MozLqzFBYbk=") : ll.S("MoHX7i0RarjeXTFNhb75HQ==")));
      // The discovery probe goes only to this rig's IP, not to the broadcast addresses, so a reply
      // shows that this address answers on 47901.
      RigFound f = PoolClient.Discover(key, 1500, new IPAddress[] { IPAddress.Parse(r.Ip) }, 47901).FirstOrDefault();
      lines.Add((f != null ? ll.S("Xa6Yq34=") : ll.S("VKTxx34=")) + ll.S("") + 47901 + ll.S("Ow==") + (f != null ? ll.S("") + f.Name + (f.Trusted ? ll.S("PsXL6jNUJKfFEjwDnazl") : ll.S("")) : ll.S("KMXW5H5DYafGBA==")));
      if (net) {
        try { var info = PoolNet.Parse(PoolClient.Call(r.Ip, r.Port, key, ll.S("YZHZ/ytC"), null, 8000));
          if (PoolNet.L(info, ll.S("fonZ5j8=")) > 0) r.Llama = (int)PoolNet.L(info, ll.S("fonZ5j8=")); // remember the helper's build for the version check below
          lines.Add(ll.S("Xa6Yq35FbLKKHCBT1qjyHDVwmsi0QQ==") + PoolNet.S(info, ll.S("fITV7g==")) + ll.S("PsXV5DpUJA==") + PoolNet.S(info, ll.S("")) + ll.S("") + PoolNet.S(info, ll.S("ZIDK+Ddeag==")));
        } catch (Exception ex) { lines.Add(ll.S("") + ex.Message); }
      }
      // The build comparison is made only when both build numbers are known (greater than 0).
      if (r.Llama > 0 && llamaBuild > 0) lines.Add((r.Llama == llamaBuild ? ll.S("Xa6Yq34=") : ll.S("")) + ll.S("") + r.Llama + ll.S("MpHQ7ixUKPfI") + llamaBuild + ll.S("Mo3d+Ts=") + (r.Llama == llamaBuild ? "" : ll.S("")));
      // This is a full, not quick, measurement. Like any MeasureLink call, it also updates r.Link
      // under the keep-the-good-result rule.
      if (net) { var ls = MeasureLink(r, key, false);
        lines.Add((ls.Ok && !ls.AnyWifi && !ls.Jittery ? ll.S("Xa6Yq34=") : ll.S("")) + ll.S("fozW4GQR") + ls.Short + (ls.Ok ? LinkAdvice(ls) : "")); }
      // The verdict cases are checked in order: reachable and trusted, unreachable but discovered,
      // unreachable and not discovered, reachable but untrusted. The last text is left only for a
      // reachable rig that gave no discovery reply.
      string verdict = net && f != null && f.Trusted ? ll.S("")
        : !net && f != null ? ll.S("") + r.Name + ll.S("")
        : !net ? ll.S("") + r.Name + ll.S("") + r.Ip + ll.S("")
        : f != null && !f.Trusted ? ll.S("") + r.Name + ll.S("")
        : ll.S("Ro3dqy5ea7uKDT9Rgun1HGJ6mN7gWhR0v8zyME6QovhSIXeOzbEKWH79wuY3SpTvywFoM4io+gIaeojW6HlVkKeFGS960a3jSl9pw//ZdQE=");
      return string.Join(ll.S("H+8="), lines.ToArray()) + ll.S("") + verdict;
    }).ContinueWith(t => BeginInvoke((Action)(() => {
      string report = t.Exception == null ? t.Result : t.Exception.InnerException.Message;
      // The good colour needs the report to start with the given prefix and to lack the marker
      // text. A faulted task's exception message goes through the same check.
      ProgressDone(ll.S("") + r.Name, report.StartsWith(ll.S("Xa4=")) && !report.Contains(ll.S("")) ? Th.Good : Th.Warn, false);
      PoolLog(ll.S("RoDL/34=") + r.Name + ll.S("KOiy") + report);
      MessageBox.Show(this, report, ll.S("XoTawztDYPeHXSRGhb28") + r.Name);
    })));
  }
  /// <summary>
  /// Each ';'-separated entry holds comma fields: address, role, GPU lend flag, RAM lend flag and
  /// an optional name. Entries with fewer than four fields, or whose first field fails the regex,
  /// are skipped. The regex supplies the IP (group 1) and port (group 2).
  /// </summary>
  void RestoreRigs(string v) {
    foreach (string p in v.Split(';')) {
      string[] f = p.Split(',');
      if (f.Length < 4) continue;
      var m = System.Text.RegularExpressions.Regex.Match(f[0], ll.S(""));
      if (!m.Success) continue;
      PoolRig r = rigs.FirstOrDefault(x => x.Ip == m.Groups[1].Value && x.Port == int.Parse(m.Groups[2].Value));
      // Known rigs are matched on IP and port. An unknown one is added with its IP as its name
      // until field 4 supplies one.
      if (r == null) { r = new PoolRig { Ip = m.Groups[1].Value, Port = int.Parse(m.Groups[2].Value), Name = m.Groups[1].Value }; rigs.Add(r); }
      // A role that does not parse becomes 0, and the value is clamped to 0..2: "7" gives 2 and
      // "-1" gives 0.
      int role; int.TryParse(f[1], out role); r.Role = Math.Max(0, Math.Min(2, role));
      r.LendGpu = f[2] == ll.S("Iw=="); r.LendRam = f[3] == ll.S("Iw==");
      if (f.Length > 4 && f[4].Trim() != "") r.Name = f[4].Trim();
    }
    FillRigs();
    foreach (PoolRig r in rigs) RefreshRig(r);
    if (rigs.Any(x => x.Role == 1)) Status(ll.S(""), null);
  }
  // Tell every helper to stop now. A helper that does not answer within a few seconds is skipped.
  void StopHelpersNow() {
    // Returns quietly if the key box has not been created.
    if (tPoolKey == null) return;
    string key = tPoolKey.Text;
    List<PoolRig> hs = rigs.Where(x => x.Rpc != "").ToList();
    if (hs.Count == 0) return;
    // The calls run in parallel, so the total wait is about that of the slowest helper. Each call
    // has a 3000 ms timeout plus any rediscovery wait inside CallRig, and all errors are ignored.
    Parallel.ForEach(hs, h => { try { CallRig(h, key, ll.S(""), Who(), 3000); } catch { } });
  }
  LentDev LentFor(string endpoint, int index, out PoolRig rig) {
    rig = rigs.FirstOrDefault(x => x.Rpc == endpoint);
    // The rig is found by its Rpc endpoint. rig is set even when the index is out of range, and in
    // that case null is returned.
    return rig != null && index >= 0 && index < rig.Lent.Count ? rig.Lent[index] : null;
  }
  /// <summary>
  /// Returns false for a null or empty folder, and also when building the path or checking for the
  /// file throws.
  /// </summary>
  static bool HasServer(string dir) { try { return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, Os.Exe(ll.S("")))); } catch { return false; } }
  /// <summary>
  /// Compares full paths, trimmed and without trailing separators, ignoring case, so "C:\m\" and
  /// "c:\M" are equal. If normalising a path throws, it falls back to a plain case-insensitive
  /// string comparison.
  /// </summary>
  static bool SameDir(string a, string b) { try { return string.Equals(Path.GetFullPath((a ?? "").Trim()).TrimEnd('\\', '/'), Path.GetFullPath((b ?? "").Trim()).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); } catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); } }
  /// <summary>
  /// While a per-model switch is active, tLlama holds the switched folder, so the saved normal
  /// folder is returned instead.
  /// </summary>
  string NormalLlama { get { return llamaSwitched ? normalLlama : tLlama.Text; } }
  void SaveLlamaChoices(StringBuilder sb) {
    if (prismLlama != "") sb.Append(ll.S("YpfR+DNuaLvLEDEe")).Append(prismLlama).Append(ll.S("H+8="));
    // Each model entry is written as key|folder. LoadLlamaChoice splits at the last '|', so a key
    // that contains '|' still reads back as long as the folder path has none.
    foreach (var kv in modelLlama) sb.Append(ll.S("")).Append(kv.Key).Append('|').Append(kv.Value).Append(ll.S("H+8="));
  }
  /// <summary>
  /// Returns true when the key is one of its two, so the caller can try other handlers otherwise. A
  /// model value with no '|', or with '|' at position 0, is consumed but ignored.
  /// </summary>
  bool LoadLlamaChoice(string k, string v) {
    if (k == ll.S("YpfR+DNuaLvLEDE=")) { prismLlama = v.Trim(); return true; }
    if (k == ll.S("")) { int c = v.LastIndexOf('|'); if (c > 0) modelLlama[v.Substring(0, c)] = v.Substring(c + 1); return true; }
    return false;
  }
  /// <summary>
  /// The settings are applied only when RocmBin finds a folder and Rocm.Needed reports that the
  /// runtime folder needs them.
  /// </summary>
  internal void ApplyRocmTo(ProcessStartInfo psi, string llamaDir) { string bin = RocmBin(); if (bin != null && Rocm.Needed(llamaDir)) Rocm.Apply(psi, bin); }
  // Stable key of the open model, absolute so "file.gguf" and ".\file.gguf" match. Used for the remembered runtime and the remembered override.
  string ModelKey { get { return model == null ? "" : Path.GetFullPath(model.Path); } }
  /// <summary>
  /// Priority is the model's own override if that folder has a server, then prismLlama for models
  /// that need it, then the normal folder. The box is written inside llamaSwitching so that
  /// LlamaEdited ignores the change, and GPUs are rescanned only when the box actually changes.
  /// </summary>
  void PickLlamaFor() {
    if (model == null || tLlama == null) return;
    // The TextChanged handler is attached only once, however many models are opened.
    if (!llamaHooked) { llamaHooked = true; tLlama.TextChanged += (s, e) => LlamaEdited(); }
    string normal = NormalLlama, want = normal;
    string over; bool prismModel = model.Needs == ll.S("YpfR+DM=");
    if (modelLlama.TryGetValue(ModelKey, out over) && HasServer(over)) want = over;     // the user's own choice for this model always wins
    else if (prismModel && HasServer(prismLlama)) want = prismLlama;                   // a model that needs the modified runtime runs on it unprompted
    if (!SameDir(want, tLlama.Text)) {
      normalLlama = normal;                                                             // remember the normal one before we leave it in the box
      llamaSwitching = true; tLlama.Text = want; llamaSwitching = false;
      llamaSwitched = !SameDir(want, normal);
      FindGpus(false);
    } else { normalLlama = normal; llamaSwitched = !SameDir(want, normal); }
    UpdateLlamaLabel();
    llamaNote = null;
    // The note appears when the model needs the special runtime, the box is not on it, and no
    // override is pinned. The offer dialog is shown at most once, because prismAsked is never
    // reset here.
    if (prismModel && !SameDir(tLlama.Text, prismLlama) && !modelLlama.ContainsKey(ModelKey)) {
      llamaNote = ll.S("") + model.OddTypes + ll.S("MpXZ6DVCPvfeFTUDmKbuAiN5yNfiAFlm9M7wIwaarfFVMTiH0fAAF2OpnqMRTIjv8gchaIPm50dWYYHe53dPj6KFUBh7hbHnSgMwutn8Lg9vusweIgHK5/YBIX6Hl+8vQiW+xAxxUJ+j7lAueY3Z40sb");
      llamaNoteColor = Th.Bad;
      Status(llamaNote, Th.Bad);
      if (!prismAsked) { prismAsked = true; BeginInvoke((Action)(() => { if (MessageBox.Show(this, ll.S("") + model.OddTypes + ll.S(""), ll.S("XoTawztDYA=="), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) ShowRuntimes(null, true); })); }
    } else if (model.Needs == ll.S("LQ==")) {
      llamaNote = ll.S("") + model.OddTypes + ll.S(""); llamaNoteColor = Th.Warn; Status(llamaNote, Th.Warn);
    } else if (llamaSwitched) {
      llamaNote = ll.S("") + (SameDir(tLlama.Text, prismLlama) ? ll.S("") : ll.S("")) + ll.S("KMU=") + tLlama.Text; llamaNoteColor = Th.Good;
    }
  }
  void LlamaEdited() {
    // Ignores edits made by PickLlamaFor and edits during config loading.
    if (llamaSwitching || loading) return;
    if (llamaSwitched && model != null) {
      // While switched, an edit becomes this model's override. The exception is an edit that lands
      // on prismLlama when no override exists yet, so landing on the automatic choice does not pin
      // it. When not switched, the edit changes the normal folder.
      if (!SameDir(tLlama.Text, prismLlama) || modelLlama.ContainsKey(ModelKey)) modelLlama[ModelKey] = tLlama.Text;
    } else normalLlama = tLlama.Text;
    UpdateLlamaLabel();
  }
  void UpdateLlamaLabel() {
    if (lModelLlama == null) return;
    string over;
    // The three states are exclusive, in order: pinned, then automatically on prismLlama, then a
    // model that needs prismLlama but runs without it. Only the last one turns the label to the
    // bad colour.
    bool pinned = model != null && modelLlama.TryGetValue(ModelKey, out over) && SameDir(over, tLlama.Text);
    bool prism = model != null && !pinned && SameDir(tLlama.Text, prismLlama) && prismLlama != "";
    bool prismMissing = model != null && model.Needs == ll.S("YpfR+DM=") && !pinned && !prism;
    lModelLlama.Text = ll.S("") + (model == null ? ll.S("")
      : pinned ? ll.S("") + Path.GetFileName(tLlama.Text.TrimEnd('\\', '/')) + ll.S("Ow==")
      : prism ? ll.S("") + model.OddTypes + ll.S("Ow==")
      : prismMissing ? ll.S("") : ll.S("")) + ll.S("");
    lModelLlama.ForeColor = prismMissing ? Th.Bad : Th.Accent;
  }
  // A deliberate override for ONE model, chosen explicitly.
  void LlamaMenu(Control at) {
    // A fresh menu is built on each open. Disposal is posted after Closed so that a clicked item's
    // handler finishes first.
    ContextMenuStrip mm = new ContextMenuStrip();
    mm.Items.Add(ll.S(""), null, (s, e) => {
      if (model == null) { Status(ll.S(""), Th.Warn); return; }
      var d = new FolderBrowserDialog { Description = ll.S("") + Path.GetFileName(model.Path) + ll.S("") };
      try { if (d.ShowDialog(this) == DialogResult.OK) {
        // A folder without a server is rejected, and the existing override stays as it was.
        if (!HasServer(d.SelectedPath)) { Status(ll.S(""), Th.Bad); return; }
        modelLlama[ModelKey] = d.SelectedPath; PickLlamaFor(); SaveCfg(Path.Combine(CfgDir, ll.S(""))); Status(ll.S("") + d.SelectedPath, Th.Good);
      } } finally { d.Dispose(); }
    });
    ToolStripItem it = mm.Items.Add(HasServer(prismLlama) ? ll.S("") : ll.S(""), null, (s, e) => {
      if (model == null) { Status(ll.S(""), Th.Warn); return; }
      // When the special runtime is missing, the runtimes view is opened, and the pin goes ahead
      // only if a server is present afterwards.
      if (!HasServer(prismLlama)) { ShowRuntimes(null, true); if (!HasServer(prismLlama)) return; }
      modelLlama[ModelKey] = prismLlama; PickLlamaFor(); SaveCfg(Path.Combine(CfgDir, ll.S(""))); });
    it.Enabled = model != null;
    mm.Items.Add(ll.S(""), null, (s, e) => {
      if (model == null) return;
      modelLlama.Remove(ModelKey);
      if (model.Needs == ll.S("YpfR+DM=")) modelLlama[ModelKey] = NormalLlama;         // pin the normal one, else the modified runtime would be picked again
      PickLlamaFor(); SaveCfg(Path.Combine(CfgDir, ll.S(""))); }).Enabled = model != null;
    mm.Items.Add(new ToolStripSeparator());
    mm.Items.Add(HasServer(prismLlama) ? ll.S("") : ll.S(""), null, (s, e) => ShowRuntimes(null, true));
    // This item is disabled and only shows the current special runtime folder.
    if (prismLlama != "") mm.Items.Add(ll.S("") + prismLlama).Enabled = false;
    mm.Closed += (s, e) => BeginInvoke((Action)mm.Dispose);
    mm.Show(at, new Point(0, at.Height));
  }
  internal void SetPrismLlama(string dir) {
    // PickLlamaFor runs again so that an open model moves to the new folder at once, and then the
    // choice is saved.
    prismLlama = dir;
    Status(ll.S("") + dir + ll.S(""), Th.Good);
    if (model != null) PickLlamaFor();
    SaveCfg(Path.Combine(CfgDir, ll.S("")));
  }
}
