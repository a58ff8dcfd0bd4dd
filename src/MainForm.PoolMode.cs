/*
 * Runs the rig's pool role: off, helper or master, chosen by radio buttons and gated by tier.
 * SetMode is the entry point. It stops the PoolAgent, drops any local claim, disconnects helpers
 * unless this rig is master, and starts a new agent unless sharing is off. The agent's callbacks
 * (Status, PoolControl) read a dictionary snapshot and snap* fields under snapLock, read
 * rpc-server state under lock(this), and push UI work through BeginInvoke, so they never touch
 * controls directly. UpdateSnap must run after any UI change that remote requests should see.
 * HelperStart and HelperStop own the single rpc-server process and its last output lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class MainForm : Form
{
    /// <summary>
    /// Each role needs both its radio button and a minimum tier, so a checked button on too low a
    /// tier still reads as neither master nor helper.
    /// </summary>
    bool IsMaster { get { return rMaster != null && rMaster.Checked && tier >= 2; } }
    bool IsHelper { get { return rHelper != null && rHelper.Checked && tier >= 1; } }

    // ------------------------------ layout ------------------------------
    void LayoutExpert()
    {
        // Below tier 2 the cards start lower, while expLock is shown.
        int y = tier >= 2 ? 14 : 138;
        var cards = expCards;
        expLock.Visible = tier < 2;
        // Card 6 comes first, then cards 0 and 1 share one row, with fixed offsets below it. For
        // example, with tier 2 and a 100-pixel card 6, y becomes 126: cards 0 and 1 sit at 126,
        // card 2 at 468, card 3 at 810, and cards 4 and 5 at 1062.
        cards[6].Top = y; y += cards[6].Height + 12;
        cards[0].Top = y; cards[1].Top = y; cards[2].Top = y + 342; cards[3].Top = y + 684;
        cards[4].Top = y + 936; cards[5].Top = y + 936;
        // Simple view only hides these cards; their positions are still set, so leaving simple
        // view restores the full layout.
        foreach (int i in new[] { 1, 3, 4, 5 })
            cards[i].Visible = !simpleView;
        // Every card but the host card is only usable from tier 1 up.
        foreach (var card in cards)
            if (card != cards[6])
                foreach (Control c in card.Controls) if (!(c is Label)) c.Enabled = tier >= 1;
        UpdatePoolSteps();
        // Card 2's inputs show for a master, or below tier 2 when the rig is not a helper.
        foreach (Control c in cards[2].Controls) if (!(c is Label))
                c.Visible = IsMaster || (tier < 2 && !IsHelper);
        lRigsNote.Visible = (tier >= 2 || IsHelper) && !IsMaster;
        // The release button appears only for a helper that a master has claimed.
        if (bRelease != null) { bRelease.Visible = IsHelper && claimIp != string.Empty; bRelease.Enabled = true; }
    }

    // ------------------------------ pool log -----------------------------
    void PoolLog(string s)
    {
        // A message that ends with the remembered no-answer text but is not that text itself is
        // dropped once, and the memory is cleared. The field is read into a local so it is checked
        // and compared as one value.
        string ignore = lastNoAnswer;
        if (ignore != null && s != ignore && s.EndsWith(ignore)) { lastNoAnswer = null; return; }
        // logFileLock serialises writers from any thread. The file is deleted once it passes
        // 2,000,000 bytes and then starts fresh. Any file error is swallowed, so logging never
        // throws to the caller.
        try { lock (logFileLock) { string f = Path.Combine(CfgDir, ll.S("")); var fi = new FileInfo(f); if (fi.Exists && fi.Length > 2000000) File.Delete(f); File.AppendAllText(f, DateTime.Now.ToString(ll.S("")) + ll.S("MsU=") + s + ll.S("H+8=")); } }
        catch { }
        PoolLogScreen(s);
    }

    void PoolLogScreen(string s)
    {
        if (tPoolLog == null) return;
        // Calls from other threads are re-posted to the UI thread; before the handle exists the
        // message reaches only the file.
        if (InvokeRequired) { if (IsHandleCreated) BeginInvoke(new Action<string>(PoolLogScreen), s); return; }
        // Past 200,000 characters the first 100,000 are cut, keeping the newest half of the
        // on-screen log.
        if (tPoolLog.TextLength > 200000) tPoolLog.Text = tPoolLog.Text.Substring(100000);
        tPoolLog.AppendText(DateTime.Now.ToString(ll.S("")) + ll.S("MsU=") + s + ll.S("H+8="));
    }

    // ------------------------------ nics ---------------------------------
    void LoadNics()
    {
        var nics = PoolNet.Nics();
        // The current selections are read before the lists are cleared, so a refresh can keep
        // them.
        string oldReq = Convert.ToString(cNicReq.SelectedItem), oldXfer = Convert.ToString(cNicXfer.SelectedItem);
        // loading is restored to its earlier value, not forced to false, so an outer caller that
        // already set it keeps it.
        bool wasLoading = loading; loading = true;
        cNicReq.Items.Clear(); cNicXfer.Items.Clear();
        foreach (var n in nics) { cNicReq.Items.Add(n); cNicXfer.Items.Add(n); }
        // With no NICs, a placeholder item keeps index 0 valid; Nic() returns null for it.
        if (nics.Count == 0) { cNicReq.Items.Add(ll.S("")); cNicXfer.Items.Add(ll.S("")); }
        // A choice saved in the config wins over the previous selection. IndexOfNic falls back to
        // 0.
        cNicReq.SelectedIndex = Math.Max(0, IndexOfNic(cNicReq, savedNicReq ?? oldReq));
        cNicXfer.SelectedIndex = Math.Max(0, IndexOfNic(cNicXfer, savedNicXfer ?? oldXfer));
        // This applies only on a first run with several NICs. The combo index equals the list
        // index because the items were added in the same order.
        if (savedNicXfer == null && string.IsNullOrEmpty(oldXfer) && nics.Count > 1)
        { // first run default: the fastest NIC carries the transfers
            var fastest = nics.OrderByDescending(x => x.Bps).First();
            cNicXfer.SelectedIndex = nics.IndexOf(fastest);
        }
        loading = wasLoading;
        // NetCheck re-evaluates the new choice and publishes the transfer IP for HelperStart.
        NetCheck();
    }

    int IndexOfNic(ComboBox c, string saved)
    {
        if (string.IsNullOrEmpty(saved)) return 0;
        // Only the first space-separated token, the IP, is compared, so the first item whose text
        // starts with it (plus the fixed separator) wins; no match gives 0.
        string ip = saved.Split(new[] { ' ' })[0];   // "10.6.5.8 Wi-Fi 2" and the bare "10.6.5.8" (an old config) both match
        for (int i = 0; i < c.Items.Count; i++) if (c.Items[i].ToString().StartsWith(ip + ll.S("Mg=="))) return i;
        return 0;
    }

    PoolNet.Nic Nic(ComboBox c) { return c == null ? null : c.SelectedItem as PoolNet.Nic; }

    void NetCheck()
    {
        if (lNetWarn == null) return;
        var req = Nic(cNicReq); var xf = Nic(cNicXfer);
        var warn = new List<string>(); Color col = Th.Good;
        // With no usable NIC the error is shown and snapXferIp keeps its old value.
        if (req == null || xf == null) { lNetWarn.Text = ll.S(""); lNetWarn.ForeColor = Th.Bad; return; }
        // A known speed under 10,000,000,000 bit/s warns and turns the text the warning colour.
        // For example, a 1 Gbit/s NIC warns, while an unknown speed (0) does not. The same IP for
        // both roles only adds text and leaves the colour good.
        if (xf.Bps > 0 && xf.Bps < 10000000000) { warn.Add(ll.S("") + xf.Speed + ll.S("")); col = Th.Warn; }
        if (req.Ip == xf.Ip) warn.Add(ll.S(""));
        if (warn.Count == 0) warn.Add(ll.S("") + req.Speed + ll.S("") + xf.Speed + ll.S(""));
        lNetWarn.Text = string.Join(ll.S("H+8="), warn.ToArray()); lNetWarn.ForeColor = col;
        // HelperStart binds rpc-server to this address, read under the same lock.
        lock (snapLock) snapXferIp = xf.Ip;
    }

    void SetMode(bool startup = false)
    {
        if (tier < 2 && rMaster.Checked)
        {   // hard restriction, not only UI: a tampered config with MasterMode on degrades here on load
            loading = true; rOff.Checked = true; loading = false;
            if (!startup) ShowLicense();
            return;
        }
        // A normalised pool key shorter than 20 characters blocks any sharing mode.
        if (!rOff.Checked && PoolNet.Normal(tPoolKey.Text).Length < 20)
        {   // refuse to share without a full pool key
            MessageBox.Show(this, ll.S("")); loading = true; rOff.Checked = true; loading = false; return;
        }
        // The agent is always stopped first, so a restart picks up the new role and bind NIC.
        StopAgent();
        if (!startup || !rHelper.Checked) ReleaseLocal(null);   // startup keeps the rig our master still remembers
        // Only a master keeps connections to helpers.
        if (!IsMaster) DisconnectHelpers();
        if (rOff.Checked) { lShare.Text = ll.S(""); lShare.ForeColor = Th.Muted; }
        else StartAgent();
        // PoolControl decides whether to answer from this flag, not from the radio button.
        lock (snapLock) snapHelperMode = IsHelper;
        LayoutExpert(); UpdateSnap(); UpdateHelperBanner();
    }

    void StartAgent()
    {
        try
        {
            // Refreshes the snapshot first, so the agent's first Status reply is current.
            UpdateSnap();
            var nic = Nic(cNicReq);
            // Key and Name read cached strings kept by KeepPoolCaches, so agent threads never read
            // text boxes.
            agent = new PoolAgent { BindIp = nic != null ? nic.Ip : ll.S("IsuIpW4fNA=="), AppSha = appSha, Version = ll.S("JcuI"),
            Key = () => poolKeyCache, Name = () => rigNameCache, Log = PoolLog,
            Status = delegate()
            {
                // Status copies the snapshot under snapLock, then overlays live rpc-server state
                // read under lock(this). The copy keeps later UpdateSnap calls from changing a
                // reply being built.
                Dictionary<string, object> d; lock (snapLock) d = new Dictionary<string, object>(snap);
                bool own; string devs; lock (this) { own = rpcProc != null && !rpcProc.HasExited; devs = rpcDevices; }
                d[ll.S("eoDU+ztD")] = own; d[ll.S("foDW7zdfYw==")] = own ? devs : string.Empty;
                lock (snapLock) d[ll.S("")] = claimName;
                d[ll.S("YpfR5js=")] = primeProgress;
                long rx; long tx; string host; lock (this) host = rpcHost;
                // The sent-bytes counter is added only while this rig's rpc-server runs and
                // NicBytes can read its bound NIC.
                if (own && PoolNet.NicBytes(host, out rx, out tx)) d[ll.S("YJ0=")] = tx;
                return d;
            },
            Control = PoolControl,
            Chat = ChatLocal,
            Hash = HashLocal
            };
            // If Start or anything after it throws, the catch shows the error, drops the agent and
            // turns sharing off without re-running SetMode.
            agent.Start();
            lShare.Tag = ll.S("dIzA7jo=");
            lShare.ForeColor = Th.Good; ShowShare(); CheckFirewall();
            PoolLog((IsMaster ? ll.S("") : ll.S("")) + ll.S("MojX7zsRa7mK") + agent.BindIp + ll.S("KA==") + agent.Port);
        }
        catch (Exception e) { MessageBox.Show(this, ll.S("") + e.Message); agent = null; loading = true; rOff.Checked = true; loading = false; }
    }

    void ShowShare()
    {
        if (agent == null || lShare == null) return;
        lShare.ForeColor = Th.Good;
        // There are three texts: a master's listening address, an unclaimed helper's address, or
        // the claiming master with the lent devices.
        lShare.Text = IsMaster
            ? ll.S("") + agent.BindIp + ll.S("KA==") + agent.Port + ll.S("")
            : (claimIp == string.Empty
               ? ll.S("") + agent.BindIp + ll.S("KA==") + agent.Port + ll.S("")
               : ll.S("") + claimName + ll.S("Ms0=") + claimIp + ll.S("O8uYxztfYL7EGmoD") + (rpcDevices == string.Empty ? ll.S("") : rpcDevices.Replace(ll.S("UbXt"), ll.S("QKT1"))) + ll.S("PA=="));
    }

    void StopAgent() { if (agent != null) agent.Stop(); agent = null; }

    /// <summary>
    /// Runs on every key or name edit, hooked up in StartServices.
    /// </summary>
    void KeepPoolCaches() { if (tPoolKey != null) { poolKeyCache = tPoolKey.Text; rigNameCache = tRigName.Text; } }

    void ReleaseLocal(string why)
    {
        // The claim is cleared under snapLock so PoolControl sees it go away in one step.
        string was; lock (snapLock) { was = claimName; claimIp = string.Empty; claimName = string.Empty; }
        HelperStop();
        // Logs only when a reason is given and a claim existed.
        if (why != null && was != string.Empty) PoolLog(ll.S("") + was + ll.S("Ms0=") + why + ll.S("O8s="));
        // The config is saved only if a claim was dropped.
        Action done = delegate() { ShowShare(); LayoutExpert(); UpdateSnap(); if (was != string.Empty) SaveCfg(Path.Combine(CfgDir, ll.S(""))); };
        // Can be called from agent threads (via PoolControl) as well as the UI thread.
        if (InvokeRequired) BeginInvoke(done); else done();
    }

    /// <summary>
    /// Answers a remote command. Any error is thrown as an exception carrying this rig's name,
    /// which becomes the reply. Outside helper mode, every command is refused.
    /// </summary>
    Dictionary<string, object> PoolControl(string cmd, string from, Dictionary<string, object> a)
    {
        string fromName = PoolNet.S(a, ll.S(""));
        bool helperMode; lock (snapLock) helperMode = snapHelperMode;
        if (!helperMode) throw new Exception(rigNameCache + ll.S(""));
        // The claim request: the first claimant keeps the rig, and a repeat from the same address
        // succeeds without logging again.
        if (cmd == ll.S(""))
        { // the first claimant keeps this rig; any other is refused while that claim holds
            lock (snapLock)
            {
                if (claimIp != string.Empty && claimIp != from) throw new Exception(rigNameCache + ll.S("") + claimName + ll.S("Ms0=") + claimIp + ll.S("O8uY2TtdYbbZGHBKgunoBydnjZeuDkYnqt/lIFXZnvoeIHmY27ELWSo=") + rigNameCache + ll.S("PA=="));
                // firstClaim is taken before claimIp is overwritten; without a name, the sender's
                // address is used as the claim name.
                bool firstClaim = claimIp == string.Empty; claimIp = from; claimName = fromName == string.Empty ? from : fromName;
                if (firstClaim) PoolLog(ll.S("") + claimName + ll.S("Ms0=") + from + ll.S("O8s="));
            }
            // UI refresh and config save are queued to the UI thread.
            BeginInvoke((Action)delegate() { ShowShare(); LayoutExpert(); UpdateSnap(); SaveCfg(Path.Combine(CfgDir, ll.S(""))); UpdateHelperBanner(); });
            return new Dictionary<string, object> { { ll.S("fY4="), true } };
        }
        // Every other command must come from the current claimant; with no claim, all of them are
        // refused.
        lock (snapLock) if (claimIp != from) throw new Exception(rigNameCache + ll.S("") + (claimIp != string.Empty ? ll.S("") + claimName + ll.S("Ms0=") + claimIp + ll.S("O8s=") : ll.S("")));
        // This command gives the rig back through ReleaseLocal.
        if (cmd == ll.S("YIDU7j9CYQ=="))
        {
            ReleaseLocal(ll.S(""));
            return new Dictionary<string, object>();
        }
        if (cmd == ll.S("YpfR5js=")) return PrimeLocal(a);
        if (cmd == ll.S("YonZ5Q==")) return PlanFromMaster(a);
        // This command stops the rpc backends but keeps the claim.
        if (cmd == ll.S(""))
        {
            HelperStop();
            BeginInvoke((Action)delegate() { ShowShare(); UpdateSnap(); });
            return new Dictionary<string, object>();
        }
        // Only the start command remains; any other name is rejected.
        if (cmd != ll.S("YJXb1C1FZaXe")) throw new Exception(rigNameCache + ll.S("") + cmd + ll.S("NcWVqytBYLbeGHBKgunoAGIixoug"));
        // The device list is split on commas, trimmed, emptied of blanks and deduplicated. For
        // example, "a, a,,b" becomes [a, b].
        var mine = new List<string>(); List<string> devices = PoolNet.S(a, ll.S("doDO4j1Udw==")).Split(new[] { ',' }).Select(delegate(string x) { return x.Trim(); }).Where(delegate(string x) { return x != string.Empty; }).Distinct().ToList();
        // Copied under snapLock, because UpdateSnap replaces snapDevIds.
        lock (snapLock) mine = new List<string>(snapDevIds);
        var foreign = devices.Where(delegate(string x) { return !mine.Contains(x); }).ToList();
        // One id this rig does not own rejects the whole request.
        if (foreign.Count > 0) throw new Exception(rigNameCache + ll.S("Mo3Z+H5fa/fOGCZKlay8") + string.Join(ll.S("PsU="), foreign.ToArray()) + ll.S("PA=="));
        if (devices.Count == 0) throw new Exception(ll.S(""));
        bool cache = PoolNet.S(a, ll.S("")).ToLowerInvariant() == ll.S("");
        // This flag makes HelperStart bind the fallback address instead of the transfer NIC.
        bool free = PoolNet.S(a, ll.S("cIzW7w==")) == ll.S("c4vB");
        var resp = HelperStart(devices, cache, free);
        BeginInvoke((Action)delegate() { ShowShare(); UpdateSnap(); });
        return resp;
    }

    // Start or reuse the RPC backends for these devices. Called locally and from the remote Start command.
    Dictionary<string, object> HelperStart(List<string> devs, bool cache, bool bindAny)
    {
        // All settings come from the snapshot, not from controls, since a remote start does not
        // run on the UI thread.
        string llamaDir, bin, bindIp; object[] snapDevs; lock (snapLock) bin = snapRocmBin;
        // Binds the transfer NIC's IP unless bindAny is set or no IP is known; then a fixed
        // fallback address is used.
        lock (snapLock) { llamaDir = snapLlamaDir; bindIp = !bindAny && snapXferIp != string.Empty ? snapXferIp : ll.S("IsuIpW4fNA=="); snapDevs = (object[])snap[ll.S("doDO4j1Udw==")]; }
        string devSpec = string.Join(ll.S("Pg=="), devs.ToArray());
        bool ready = false; Process spawned;
        lock (this)
        {
            // A running backend with the same devices and bind address is reused as it is.
            if (rpcProc != null && !rpcProc.HasExited && (rpcDevices != devSpec || rpcHost != bindIp)) HelperStop();   // choices changed: rebuild
            if (rpcProc == null || rpcProc.HasExited)
            {
                // Takes the first of two executable names that exists in the llama folder.
                string exe = new[] { Os.Exe(ll.S("")), Os.Exe(ll.S("YJXbpi1UdqHPDw==")) }.Select(delegate(string f) { return Path.Combine(llamaDir, f); }).FirstOrDefault(File.Exists);
                if (exe == null) throw new Exception(rigNameCache + ll.S(""));
                // The port is always 50052; the cache flag is appended only when requested.
                var psi = new ProcessStartInfo(exe, ll.S("P62Y") + bindIp + ll.S("MsjIqw==") + 50052 + ll.S("") + devSpec + (cache ? ll.S("Msjb") : string.Empty)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = llamaDir };
                Os.Libs(psi, Path.GetDirectoryName(exe));
                Rocm.Apply(psi, bin);
                var pr = new Process { StartInfo = psi, EnableRaisingEvents = true };
                pr.Exited += delegate 
                {
                    // HelperStop nulls rpcProc before killing, so a stop it makes stays silent and
                    // only an unexpected exit is reported.
                    if (rpcProc != pr) return;   // deliberate stop
                    // ExitCode can throw for a process in an odd state, so a default text stands
                    // in.
                    string code = ll.S("LQ=="); try { code = pr.ExitCode.ToString(); } catch { }
                    PoolLog(ll.S("") + code + ll.S(""));
                    if (IsHandleCreated) BeginInvoke((Action)delegate() { if (lShare != null) { lShare.Text = ll.S("") + claimName + ll.S(""); lShare.ForeColor = Th.Warn; } UpdateSnap(); });
                };
                // The field is set and rpcOut cleared while lock(this) is still held, so
                // HelperStop and Status see the new process at once.
                pr.Start(); rpcProc = pr; rpcDevices = devSpec; rpcHost = bindIp; lock (rpcOut) rpcOut.Clear();
                // Non-blank lines are logged and the last 25 are kept for error tails and the
                // reply.
                DataReceivedEventHandler grab = delegate(object s, DataReceivedEventArgs e)
                { if (e.Data == null || e.Data.Trim() == string.Empty) return; PoolLog(ll.S("") + e.Data.Trim()); lock (rpcOut) { rpcOut.Add(e.Data.Trim()); if (rpcOut.Count > 25) rpcOut.RemoveAt(0); } };
                rpcProc.OutputDataReceived += grab; rpcProc.ErrorDataReceived += grab;
                rpcProc.BeginOutputReadLine(); rpcProc.BeginErrorReadLine();
                PoolLog(ll.S("XoDW7zdfY/c=") + devSpec.Replace(ll.S("UbXt"), ll.S("QKT1")) + ll.S("") + claimName + ll.S("MorWqw==") + bindIp + ll.S("KA==") + 50052 + (cache ? ll.S("") : string.Empty) + ll.S(""));
            }
            // Captured under the lock, so the wait below watches this process even if rpcProc
            // changes meanwhile.
            spawned = rpcProc;
        }
        // Polls up to 45 s, every 500 ms. The backend counts as ready when an output line holds
        // the marker text or a 500 ms TCP connect to port 50052 succeeds. An early exit throws
        // with the last 6 output lines.
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < 45)
        {
            if (spawned.HasExited) { string tail; lock (rpcOut) tail = string.Join(ll.S("MpmY"), rpcOut.Skip(Math.Max(0, rpcOut.Count - 6)).ToArray()); throw new Exception(rigNameCache + ll.S("") + (tail != string.Empty ? ll.S("KMU=") + tail : ll.S("Ms3I5CxFJA==") + 50052 + ll.S(""))); }
            bool timed; lock (rpcOut) timed = rpcOut.Any(delegate(string x) { return x.Contains(ll.S("")); });
            // When bound to the fallback address, the probe connects to a different fixed address.
            if (timed || PoolNet.CanConnect(bindIp == ll.S("IsuIpW4fNA==") ? ll.S("") : bindIp, 50052, 500)) { ready = true; break; }
            Thread.Sleep(500);
        }
        // Slow starts over 0.6 s are logged. A timeout is not an error: the reply carries ready =
        // false.
        if (ready) { double t = sw.Elapsed.TotalSeconds; if (t > 0.6) PoolLog(ll.S("") + bindIp + ll.S("KA==") + 50052 + ll.S("") + t.ToString(ll.S("IsuI")) + ll.S("MpaRpQ==")); }
        // Device descriptions are taken from the snapshot in request order; a requested id missing
        // from the snapshot is skipped.
        var lent = new List<object>(); foreach (string id in devs) { var h = snapDevs.Cast<Dictionary<string, object>>().FirstOrDefault(delegate(Dictionary<string, object> x) { return PoolNet.S(x, ll.S("e4E=")) == id; }); if (h != null) lent.Add(h); }
        string[] lastOut; lock (rpcOut) lastOut = rpcOut.Skip(Math.Max(0, rpcOut.Count - 8)).ToArray();
        return new Dictionary<string, object> { { ll.S("eorL/w=="), bindIp }, { ll.S("YorK/w=="), 50052 }, { ll.S("foDW/w=="), lent.ToArray() }, { ll.S(""), ready }, { ll.S("forf"), string.Join(ll.S("MpmY"), lastOut) } };
    }

    void HelperStop()
    {
        Process p; string devs;
        // Fields are swapped out under the lock, and the kill and its 3 s wait happen outside it,
        // so Status is not blocked.
        lock (this) { p = rpcProc; rpcProc = null; devs = rpcDevices; rpcDevices = string.Empty; rpcHost = string.Empty; }   // clear host too, so the Status line does not claim a dead backend has an address
        try { if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(3000); PoolLog(ll.S("") + devs.Replace(ll.S("UbXt"), ll.S("QKT1")) + ll.S("PA==")); } }
        catch { }
    }

    // ------------------------------ snapshot -----------------------------
    void UpdateSnap()
    {
        // Does nothing until the settings controls exist.
        if (tLlama == null || nKeepRam == null) return;
        var dev = new List<object>();
        // Local GPUs only, with sizes rounded to one decimal.
        foreach (Gpu g in gpus.Where(delegate(Gpu x) { return !x.Remote; })) dev.Add(new Dictionary<string, object> { { ll.S("e4E="), g.Id }, { ll.S("fITV7g=="), g.Name }, { ll.S("eYzW7w=="), ll.S("VbXt") }, { ll.S("dYc="), Math.Round(g.TotalGB, 1) }, { ll.S(""), Math.Round(g.FreeGB, 1) }, { ll.S("cJI="), g.BwGBs } });
        // RAM is offered as total minus the reserve kept back, never below 0. For example, 64 GB
        // with 8 kept gives 56.
        dev.Add(new Dictionary<string, object> { { ll.S("e4E="), ll.S("UbXt") }, { ll.S("fITV7g=="), ll.S("QKT1q3URR4f/") }, { ll.S("eYzW7w=="), ll.S("UbXt") }, { ll.S("dYc="), Math.Round(Math.Max(0, ramTotal - (double)nKeepRam.Value), 1) }, { ll.S(""), Math.Round(ramFree, 1) }, { ll.S("cJI="), (double)nRamBw.Value } });
        bool rpcRun; lock (this) rpcRun = rpcProc != null && !rpcProc.HasExited;
        lock (snapLock)
        {
            // The dictionary is replaced, not edited, so a Status copy taken under the lock is
            // always whole.
            snap = new Dictionary<string, object>
            {
                { ll.S("fITV7g=="), tRigName == null ? Environment.MachineName : tRigName.Text }, { ll.S("ZIDK+Ddeag=="), ll.S("JcuI") }, { ll.S("c5XI+DZQ"), appSha }, { ll.S("doDO4j1Udw=="), dev.ToArray() }, { ll.S(""), model == null ? string.Empty : Path.GetFileName(model.Path) }, { ll.S("YJDW5TdfYw=="), proc != null && !proc.HasExited }, { ll.S("YorK/w=="), (int)nPort.Value },
                { ll.S("eoDU+ztD"), rpcRun }, { ll.S("foDW7zdfYw=="), rpcDevices },
                { ll.S(""), IsMaster ? ll.S("") : IsHelper ? ll.S("eoDU+ztD") : ll.S("fYPe") }, { ll.S(""), claimName }, { ll.S("fonZ5j8="), llamaBuild }, { ll.S("fozW4A=="), Nic(cNicXfer) == null ? 0L : Nic(cNicXfer).Bps }, { ll.S("ZYze4g=="), IsWifi(Nic(cNicXfer)) }
            };
            snapDevIds = gpus.Where(delegate(Gpu x) { return !x.Remote; }).Select(delegate(Gpu x) { return x.Id; }).Concat(new[] { ll.S("UbXt") }).ToList();   // checked when a remote start asks for devices
            snapLlamaDir = tLlama.Text; snapRocmBin = RocmBin();
            snapModelDir = model == null ? string.Empty : Path.GetDirectoryName(model.Path);
            snapLibrary = tLibrary == null ? string.Empty : tLibrary.Text;
            // The API key is exposed only from tier 1 up.
            snapRunning = proc != null && !proc.HasExited; snapPort = (int)nPort.Value; snapApiKey = tier >= 1 ? tApiKey.Text : string.Empty;
            snapHelperMode = IsHelper;
        }
    }
}
