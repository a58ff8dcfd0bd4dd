/*
 * Manages a pool's helper rigs from the UI thread, moving rig calls onto background tasks and
 * applying their results in BeginInvoke continuations. ConnectHelpers and DisconnectHelpers attach
 * or release trusted role-1 rigs and rebuild rpcEndpoints. Watchdog polls attached and dropped
 * rigs, detaches failing ones, reattaches recovered ones and decides whether the model must
 * restart, while HealDone caps those restarts. SendAsk sends one prompt either locally or to a
 * role-2 rig, RouterOn starts or stops a PoolRouter that forwards to role-2 rigs, and VerifyModels
 * compares SHA-256 hashes of the local model files with each trusted rig. The rig fields Rpc,
 * DroppedRpc, Lent and Status are written from background tasks and read back on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class MainForm {
    /// <summary>
    /// Attaches every trusted rig whose Role is 1, one after another on a background task;
    /// ApplyHelper returns null on success and an error text otherwise.
    /// </summary>
    void ConnectHelpers() {
        // When no rig qualifies, the method shows a message and returns before any status or
        // progress is changed.
        var helpers = rigs.Where(x => x.Trusted && x.Role == 1).ToList();
        if (helpers.Count == 0) { MessageBox.Show(this, ll.S("\x044F\x041F\x59A8\x2AA9\x555A\x54F5\x710E\x5F95\x7D83\x06C1\x69D7\x1D15\x0063\x1650\x1F46\x1BE3\x0F23")); return; }
        // The key and the cache flag are read on the UI thread before the task starts, because the
        // task must not touch controls.
        string key = tPoolKey.Text;
        bool cache = kRpcCache.Checked;
        Status(ll.S("\x091F\x5EBB\x2652\x5E9C\x0AB0\x47B9\x0097\x4780\x097D\x3C79\x6CBA\x0002\x57D1\x1B8B\x798A\x4CF1"), null);
        Progress(ll.S("\x15D4\x76A3\x0003\x085B\x0FC7\x7DF9\x23C0\x14FC\x486A\x0672\x29FB\x04D2\x68BF\x0842\x37E8\x0504\x5CC9") + helpers.Count + ll.S("Mo3d5y5UdvfYFDcLheA="), -1);
        // wasRunning is taken before connecting, so the restart decision further down reflects the
        // model state at the moment the click happened.
        bool wasRunning = proc != null && !proc.HasExited;
        System.Threading.Tasks.Task.Factory.StartNew(() =>
            helpers.Select(h => ApplyHelper(h, key, cache)).Where(e => e != null).ToList()
        ).ContinueWith(t => BeginInvoke(new Action(() => {
            // rpcEndpoints is rebuilt from all rigs, not only from this batch, so helpers attached
            // earlier stay in the list.
            rpcEndpoints = rigs.Where(x => x.Rpc != string.Empty && x.Role == 1).Select(x => x.Rpc).ToList();
            FillRigs();
            PoolLog(ll.S("WoDU+ztDd+2K") + (rpcEndpoints.Count == 0 ? ll.S("fIrW7g==") : string.Join(ll.S("PsU="), rpcEndpoints.ToArray())));
            FindGpus(true);
            // A single failed helper is enough to make the result a warning; otherwise the text
            // reports how many GPUs are remote.
            ProgressDone(t.Result.Count > 0 ? ll.S("\x7831\x11F1\x5E30\x05E5\x08AA\x3CC3\x13CF\x2AD0\x6117\x631E\x26BD\x6408\x2926") : gpus.Count(g => g.Remote) + ll.S("\x38B0\x1280\x4F46\x1864\x1535\x08E2\x1615\x39A3\x6469\x6538\x2927\x6408"), t.Result.Count > 0 ? Th.Warn : Th.Good, false);
            if (t.Result.Count > 0) MessageBox.Show(this, string.Join(ll.S("H+8="), t.Result.ToArray()), ll.S("XoTawztDYA=="));
            int remote = gpus.Count(g => g.Remote);
            // Endpoints exist but no remote GPU was found: RpcAdvice is added to the bad status.
            // With remote GPUs, a note is added when the model was running and auto-restart is
            // off.
            if (rpcEndpoints.Count > 0 && remote == 0) Status(ll.S("\x6EA2\x3F3E\x56F6\x23ED\x2272\x2636\x2952\x00FE\x3E1B\x56AD\x5BD9\x44AF\x00C8\x1E35\x3F37\x7054\x191F") + RpcAdvice() + ll.S("\x53D8\x0859\x489F\x59AB"), Th.Bad);
            else if (rpcEndpoints.Count > 0) Status((remote + ll.S("\x22DD\x68FF\x5847\x2E1E\x3B8A\x7B39\x6A7D\x20DB\x6537\x0BAD\x14D6\x2C47\x6658\x3B8A\x3E4D\x120B")) + placeNote + ((wasRunning && !kAutoRestart.Checked) ? ll.S("\x2A47\x0D48\x71D9\x4BE9\x0319\x3BEB\x1BF4\x0C4C\x66E0\x560A\x6D1D\x115F\x0006") : string.Empty), Th.Good);
            // Restarts only if the model was running before connecting and auto-restart is
            // checked; the 3000 passed is the same value used by every RestartModel call here.
            if (wasRunning && kAutoRestart.Checked) RestartModel(ll.S("\x4CDD\x20C9\x0437\x231ED\x67C5\x6DC6\x0FF0\x488A\x2F45\x7F8D\x6644\x4364\x0604\x29F9\x1CEA\x2A4C\x75F5\x56C4\x1A46\x1E7D\x7BFF\x2AEC\x700E\x0C8C\x62FA\x1477\x38FC\x37C8\x5CE7\x7AB2\x108F\x25EA\x0E6C\x6601\x06FA\x27EF\x060C\x3491\x46F3\x494B\x7E9E\x0566\x1E8E\x0409\x0282\x31C0\x57CE\x519F\x0EB5\x3188\x1AD3\x063F\x20CC\x113C"), 3000);
        }), null));
    }

    /// <summary>
    /// Releases every rig that has a live or a dropped endpoint; it returns early when there is no
    /// key control, or when there is neither a rig nor an endpoint.
    /// </summary>
    void DisconnectHelpers() {
        if (tPoolKey == null) return;
        string key = tPoolKey.Text;
        var helpers = rigs.Where(x => x.Rpc != string.Empty || x.DroppedRpc != string.Empty).ToList();
        if (helpers.Count == 0 && rpcEndpoints.Count == 0) return;
        System.Threading.Tasks.Task.Factory.StartNew(() => {
            foreach (var h in helpers) {
                // Failures of the release call are ignored on purpose, so a rig that is
                // unreachable is still cleared locally by the lines below.
                try { CallRig(h, key, ll.S("\x5A0E\x20D8\x1186\x1675\x15C4\x52B9\x41C5\x2430\x1508"), Who(), 15000); } catch { }
                // Both the live and the dropped endpoint are cleared, which also stops Watchdog
                // from trying to reattach this rig.
                h.Rpc = string.Empty; h.DroppedRpc = string.Empty;
                h.Lent.Clear();
                h.Status = ll.S("\x672F\x6A88\x4871\x2114\x538B\x7280\x51DD\x32B9\x3196\x1BF4\x3DCE\x7A83\x1FC3\x68F8\x1E79\x24FD\x415D\x6225\x4998\x62EF\x4111\x1E51\x0746\x0721\x12B4");
            }
        }).ContinueWith(t => BeginInvoke(new Action(() => {
            rpcEndpoints.Clear();
            FillRigs();
            FindGpus(true);
            Status(ll.S("\x22B2\x5BBE\x3C6F\x5C08\x2A84\x10F7\x54C1\x0F57\x36F3\x645D\x7385\x2EFC\x1B28\x323D"), null);
        })));
    }

    // -------- Здоровье помощников: узнаём имя, живы ли --------
    void Watchdog() {
        // watchBusy prevents overlapping polls; it is set before the task starts and cleared first
        // thing in the continuation.
        if (watchBusy || !IsMaster || kWatch == null || !kWatch.Checked) return;
        var helpers = rigs.Where(x => x.Rpc != string.Empty || x.DroppedRpc != string.Empty).ToList();
        // With nothing to poll, a pending heal is still finished, as unchanged and without a
        // restart request.
        if (helpers.Count == 0) { if (healPending) HealDone(false, false); return; }
        watchBusy = true;
        string key = tPoolKey.Text;
        bool cache = kRpcCache.Checked;
        // heal is captured once, so a heal request that arrives during the poll applies only to
        // the next run.
        bool heal = healPending;
        System.Threading.Tasks.Task.Factory.StartNew(() => {
            var msgs = new List<string>();
            bool needRestart = false, changed = false, reconnected = false;
            foreach (var r in helpers) {
                try {
                    var st = PoolNet.Parse(CallRig(r, key, ll.S("YZHZ/ytC"), null, 8000));
                    // alive and rname come from the status reply; alive decides the restart branch
                    // below, and rname is checked against rigNameCache.
                    bool alive = PoolNet.S(st, ll.S("eoDU+ztD")).ToLower() == ll.S("\x68EA\x4AD2");
                    string rname = PoolNet.S(st, ll.S("\x36A5\x5EDE\x76F4\x032F\x0B62\x76F4"));
                    if (!r.Online) msgs.Add(r.Name + ll.S("\x10B6\x06C7\x0A45\x4452\x1BD3\x01D0"));
                    // Any successful reply resets Fails, so only consecutive failures count toward
                    // dropping a rig.
                    r.Online = true; r.Fails = 0;
                    // A rig that reports the wrong state, or a name other than rigNameCache, is
                    // detached completely and its Role is set to 0, so ConnectHelpers will not
                    // pick it again.
                    if (PoolNet.S(st, ll.S("\x6596\x20DE\x57F8\x74E8\x2BF7")) != ll.S("eoDU+ztD") || rname != rigNameCache) {
                        r.DroppedRpc = string.Empty; r.Rpc = string.Empty; r.Lent.Clear(); r.Role = 0;
                        r.Status = rname == string.Empty ? ll.S("\x42C1\x1E81\x39DD\x7032\x3150\x0DB7\x754E\x1428\x0BB1\x31C7\x2739\x3A76\x37A8\x1B6E") : ll.S("\x1F37\x34E7\x2D0A\x1D83\x4E72\x637C\x53CB\x328D\x73B7\x1097\x2294\x2EBE\x494E") + rname;
                        changed = true; msgs.Add(r.Name + ll.S("\x08AF\x0A79\x66D7\x087A\x71E8\x6622\x5D55\x513D\x2227\x2A55\x2F2B\x7C90\x3269\x2DB5") + r.Status + ll.S("\x0C59\x38B7\x4170\x14F3"));
                        continue;
                    }
                    // A rig that had been dropped and now answers is attached again through
                    // ApplyHelper; it counts as reconnected only when ApplyHelper returns null.
                    if (r.Rpc == string.Empty && r.DroppedRpc != string.Empty) {
                        string e = ApplyHelper(r, key, cache);
                        if (e == null) { r.DroppedRpc = string.Empty; reconnected = true; msgs.Add(r.Name + ll.S("\x26A6\x2E55\x6CB8\x5883\x68C8\x77CB\x04ED\x6AA3\x2CF4\x6199\x3A29\x17F9\x46F9\x4B42")); }
                        continue;
                    }
                    // The helper answers but is not alive: the first call is sent, then the second
                    // call re-sends the Lent ids with the cache flag, and a restart is requested.
                    if (!alive) {
                        string ids = string.Join(ll.S("Pg=="), r.Lent.Select(x => x.Id).ToArray());
                        CallRig(r, key, ll.S("\x4B8A\x04DA\x3F56\x4B88\x4307\x55B2\x6F08\x0B60\x0B8D\x655A\x0282\x31C6"), Who(), 8000);
                        var wp = Who(); wp[ll.S("doDO4j1Udw==")] = ids; wp[ll.S("\x0A71\x33BD\x0107\x2D51\x3A0F\x3493\x6D53\x0A17\x69C3\x1E3D\x03F0\x4021")] = cache;
                        // BindAny adds one extra entry to the payload of the second call only.
                        if (r.BindAny) wp[ll.S("cIzW7w==")] = ll.S("c4vB");
                        // Uses a 90-second timeout, longer than the 8 seconds used for the other
                        // calls in this loop.
                        CallRig(r, key, ll.S("YJXb1C1FZaXe"), wp, 90000);
                        msgs.Add(r.Name + ll.S("\x681C\x0E3C\x1348\x0AF1\x319D\x7C7B\x4E3F\x1659\x6022") + ids.Replace(ll.S("UbXt"), ll.S("QKT1")) + ll.S("O8s="));
                        r.Status = ll.S("\x3AA0\x330A\x19A1\x4DF2\x1553\x430D\x68B7\x0DC0\x39B2\x0510\x5CA0\x704B\x04C9\x30FB\x014D\x5DBA\x4557\x5B24\x075E\x3207\x1F94\x0828\x5E43");
                        needRestart = true;
                    }
                } catch (Exception ex) {
                    // The failure message is logged only on the transition from online to offline,
                    // so repeated failures do not flood the log.
                    r.Fails++;
                    if (r.Online) msgs.Add(r.Name + ll.S("\x6BB4\x34C9\x5960\x19F2\x3202\x15C7\x5DFA\x15DE\x5D50\x51FB\x12D2\x0432\x412A\x7623\x1AE4") + ex.Message);
                    r.Online = false;
                    r.Status = ll.S("\x42C1\x1E81\x39DD\x7032\x3150\x0DB7\x1AC1\x558D\x4BF6\x1987\x1B9D\x0FEB\x6B60");
                    // Worked example: on the first failure Fails becomes 1 and Rpc is kept; on the
                    // second, Rpc moves to DroppedRpc. A pending heal drops the rig on the first
                    // failure.
                    if (r.Rpc != string.Empty && (r.Fails >= 2 || heal)) {
                        r.DroppedRpc = r.Rpc; r.Rpc = string.Empty; r.Lent.Clear(); changed = true;
                        r.Status = ll.S("XaP+xxd/QfeHXTRRmbnsCiY1h876TRRzssigI0mWoL8AMHaYnuYNQ2Kyxfd2QIg=");
                        msgs.Add(r.Name + ll.S("MoHK5C5BYbOKEiVXzOnuCm9lhNrgD11pvY33OlKRo+oGZXGfnuILF3611aMmRpOjgh4tfp6ytAZUfpfW9DBCmPyFMT8+g6H9BVR+kJbrJQ9rodseIkfUsPIILjOPzaw2QSW6yh06Cg=="));
                    }
                }
            }
            // Item2 means some rig asked for a restart, and Item3 means the set of attached rigs
            // changed in either direction.
            return Tuple.Create(msgs, needRestart, changed || reconnected);
        }).ContinueWith(t => BeginInvoke(new Action(() => {
            watchBusy = false;
            // On a faulted task, only a pending heal is finished; the messages and the state from
            // that run are discarded.
            if (t.Exception != null) { if (healPending) HealDone(false, false); return; }
            foreach (string m in t.Result.Item1) PoolLog(m);
            // A changed set of rigs rebuilds rpcEndpoints and the GPU list, then either finishes
            // the heal or restarts a running model that the user has not stopped.
            if (t.Result.Item3) {
                rpcEndpoints = rigs.Where(x => x.Rpc != string.Empty && x.Role == 1).Select(x => x.Rpc).ToList();
                FindGpus(true);
                FillRigs();
                if (healPending) HealDone(true, true);
                else if (kAutoRestart.Checked && proc != null && !proc.HasExited && !userStopped) RestartModel(ll.S("\x3D24\x0A13\x194D\x39AA\x2399\x7046\x65A4\x50AB\x156B\x6B50\x36F2\x1DB7\x62A8\x7AB7\x19E7\x3CFC\x2884\x6BD5\x2BB9\x711E\x7922\x5060\x676D\x706F\x530A"), 3000);
            } else if (healPending) HealDone(false, t.Result.Item2);
            if (t.Result.Item1.Count > 0) {
                FillRigs();
                // The last message becomes the status; it is shown as bad when any attached rig is
                // offline, and as a warning otherwise.
                Status(t.Result.Item1.Last(), rigs.Any(x => x.Rpc != string.Empty && !x.Online) ? Th.Bad : Th.Warn);
            }
            // Restarts for a restart request only if the branch above did not already handle a
            // change, so one poll never triggers two restarts.
            if (t.Result.Item2 && !t.Result.Item3 && kAutoRestart.Checked && proc != null && !proc.HasExited && !userStopped) { PoolLog(ll.S("\x329A\x5579\x6A90\x2D17\x66F6\x0349\x4DA9\x6D29\x3A65\x6767\x644C\x4660\x1E8B\x6412\x4AB4\x5027\x4547\x721D\x05CD\x2100\x5D85\x50FD\x1DB7\x200F\x7915\x7990\x1031\x2BEC\x4826\x0A91\x2A3E\x255F\x5A9B\x7112\x3B16\x006D\x0305\x23FF\x4291\x0B61")); RestartModel(ll.S("\x6E6B\x0028\x6C3A\x0C51\x17B4\x54B1\x77B2\x7D84\x135B\x56B0\x75BB\x1985\x086A\x6752\x3094\x03D3\x630F\x5133\x0158\x49B4\x3682\x1B1C\x066D\x269D\x26E9\x1563\x3FC6"), 3000); }
        })));
    }

    /// <summary>
    /// Ends a heal. Once autoRestarts reaches 3, no further restart is made and only a bad status
    /// is shown; a user stop suppresses both.
    /// </summary>
    void HealDone(bool changed, bool reconnected) {
        healPending = false;
        if (userStopped) return;
        if (autoRestarts < 3) { autoRestarts++; RestartModel(changed ? ll.S("\x4C06\x1F38\x4FE0\x16FE\x2EE8\x76A8\x3F80\x7F89\x7844\x3EEF\x6879\x2927\x0E27\x13FB\x5747\x493E\x6663\x4832\x3F6F\x1557\x2350\x19EC\x4E55\x5838\x7228\x128B\x04C3\x1ADB\x7A41\x445D\x75F9\x3F40\x6AF4\x363B\x4360\x63EA\x675F\x6F36\x3450\x2490\x1A85\x1CA1\x2AFD") : ll.S("\x4C06\x1F38\x4FE0\x3373\x450F\x6029\x05C2\x0A71\x4D7D\x22B3\x452E\x5445\x0E63\x63B2\x0149\x2DB5\x59A6\x3F2F\x7F85\x1CBA\x3D44\x68DC\x1FA5\x7A0E\x3D9A\x1FD8\x01A6\x0B7C\x1D09\x74E8\x1CAB\x12E0\x7905\x0E27\x23BB\x610D\x1ADB\x432A\x0ACF\x3ADA\x24BB\x20BC\x2E54\x2450\x2E28\x378C\x5F95\x062C\x7F80\x4410\x31D5\x3D30\x5DB0\x0EAA\x41E8\x57A5\x4E7B"), 3000); }
        else { Status(ll.S("\x06EB\x7669\x13DD\x595B\x30C1\x240D\x13B2\x265D\x2193\x5FB3\x13E9\x1AD9\x2706\x7BA7\x12F3\x320D\x70D9\x31CC\x2E27\x2C77\x3704\x20E4\x5EC7\x244F\x2001\x31AA\x146C\x1EF4\x2043\x17CD\x1AE3\x13A9\x3D33\x7F83\x100A\x5BF3\x0170\x17DF\x547B\x59C5\x6A3F\x5DB9\x1C69\x25EC\x4B4A\x4F00\x3C44\x2F22\x1F35\x5473\x5496\x2F24\x7BEB\x1B69\x2B1D\x014E"), Th.Bad); }
    }

    /// <summary>
    /// An empty or whitespace-only prompt is ignored.
    /// </summary>
    void SendAsk() {
        string text = tPrompt.Text.Trim();
        if (text == string.Empty) return;
        // The body holds a one-element message array with the prompt text, the nSendTemp value
        // cast to double, and a false flag.
        string body = PoolNet.Json(new Dictionary<string, object> {
            { ll.S("f4DL+D9WYaQ="), new object[] { new Dictionary<string, object> { { ll.S("YIrU7g=="), ll.S("") }, { ll.S(""), text } } } },
            { ll.S(""), (double)nSendTemp.Value },
            { ll.S("YZHK7j9c"), false }
        });
        // Index 0 of cSendRig means local; index n picks the n-th trusted role-2 rig, so index 2
        // gives the second one. An index past the end yields null, which also means local.
        PoolRig target = cSendRig.SelectedIndex <= 0 ? null : rigs.Where(x => x.Trusted && x.Role == 2).ElementAtOrDefault(cSendRig.SelectedIndex - 1);
        string key = tPoolKey.Text;
        // bSend stays disabled until the continuation runs, so only one request is in flight from
        // this button at a time.
        bSend.Enabled = false;
        tAnswer.Text = ll.S("") + (target == null ? ll.S("") : target.Name) + ll.S("PMuW");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        UpdateSnap();
        System.Threading.Tasks.Task.Factory.StartNew(() =>
            target == null ? ChatLocal(body) : CallRig(target, key, ll.S(""), new Dictionary<string, object> { { ll.S("cIrc8g=="), body } }, 600000)
        ).ContinueWith(t => BeginInvoke(new Action(() => {
            bSend.Enabled = true;
            // Task faults arrive as an AggregateException, so the first inner exception's message
            // is shown.
            if (t.Exception != null) { tAnswer.Text = ll.S("V5fK5CwLJA==") + t.Exception.InnerException.Message; return; }
            string answer = t.Result;
            string speed = string.Empty;
            try {
                // Reads the first choice's message from the reply; if the reply has another shape,
                // the catch keeps the raw reply as the answer and leaves speed empty.
                var resp = PoolNet.Parse(t.Result);
                var choices = (object[])resp[ll.S("")];
                var msg = ((Dictionary<string, object>)choices[0])[ll.S("f4DL+D9WYQ==")] as Dictionary<string, object>;
                answer = PoolNet.S(msg, ll.S(""));
                object timings;
                if (resp.TryGetValue(ll.S(""), out timings))
                    speed = ll.S("MsWY") + Convert.ToDouble(((Dictionary<string, object>)timings)[ll.S("")]).ToString(ll.S("IsuI")) + ll.S("MpHX4HFC");
            } catch { }
            // The elapsed time is measured with the stopwatch started before the request, so it
            // includes the network time.
            tAnswer.Text = answer + ll.S("H++1gQU=") + (target == null ? ll.S("") : target.Name) + ll.S("PsU=") + sw.Elapsed.TotalSeconds.ToString(ll.S("IsuI")) + ll.S("MpY=") + speed + ll.S("Tw==");
        })));
    }

    /// <summary>
    /// Starting needs tier 2 or higher; with a lower tier, the checkbox is unchecked and nothing
    /// starts.
    /// </summary>
    void RouterOn(bool on) {
        if (on) {
            if (tier < 2) { kRouter.Checked = false; return; }
            try {
                var nic = Nic(cNicReq);
                string key = tPoolKey.Text;
                // ApiKey and Targets are lambdas, so the router reads the current snapApiKey and
                // the current list of role-2 rigs on each use, not a copy taken at start.
                router = new PoolRouter {
                    ApiKey = () => snapApiKey,
                    Log = PoolLog,
                    Targets = () => rigs.Where(x => x.Trusted && x.Role == 2)
                        .Select(x => new KeyValuePair<string, Func<string, string>>(x.Name, b => CallRig(x, key, ll.S(""), new Dictionary<string, object> { { ll.S("cIrc8g=="), b } }, 600000)))
                        .ToList()
                };
                // Listens on port 8090 at the chosen NIC's address, or at a fixed fallback address
                // when no NIC is found.
                router.Start(nic != null ? nic.Ip : ll.S(""), 8090);
                lRouter.Text = ll.S("") + (nic != null ? nic.Ip : ll.S("")) + ll.S("KA==") + 8090 + ll.S("PZOEr19KPAaXGZUTmXq+DKxt3iwiUGdl5B+jPRBZhKiBO38B9+SERO+dyf79") + (snapApiKey == string.Empty ? ll.S("") : ll.S(""));
                lRouter.Tag = ll.S("dIzA7jo=");
                lRouter.ForeColor = Th.Good;
                PoolLog(ll.S("") + (nic != null ? nic.Ip : ll.S("")) + ll.S("KA==") + 8090);
            } catch (Exception ex) {
                MessageBox.Show(this, ll.S("") + ex.Message);
                // loading is true only while the checkbox is unchecked after a start failure.
                loading = true;
                kRouter.Checked = false;
                loading = false;
            }
        } else {
            // Stopping tolerates a router that was never created, and router is cleared either
            // way.
            if (router != null) router.Stop();
            router = null;
            lRouter.ForeColor = Th.Muted;
            PoolLog(ll.S(""));
        }
    }

    // -------- Лига моделей: одинаковый sha256 на всех своих --------
    void VerifyModels() {
        // Needs a loaded model; Gguf.Parts gives all files of that model, so a split model is
        // checked part by part.
        if (model == null) { MessageBox.Show(this, ll.S("\x15DD\x53C9\x1EB7\x17F8\x021F\x57B8\x08A8\x601F\x249E\x05EE\x7E66\x31CD\x0836")); return; }
        var files = Gguf.Parts(model.Path);
        var others = rigs.Where(x => x.Trusted).ToList();
        string key = tPoolKey.Text;
        PoolLog(ll.S("UY3d6DVYarCKLhhi2/upWWJ6jps=") + files.Count + ll.S("MojX7ztdJLHDETULheC8BydnjZvvD1AntcOg") + others.Count + ll.S("\x18CC\x14B3\x7A0C\x2174\x4B59\x360D\x113D"));
        Status(ll.S("UY3d6DVYarCKED9Hk6W8CSt5jciuFl1zso3TG2fU/qpEazbF"), null);
        // totalB is the byte count of all parts and drives the overall progress; Math.Max(1.0,
        // totalB) prevents a division by zero for empty files.
        double totalB = files.Sum(x => new System.IO.FileInfo(x).Length), doneB = 0;
        System.Threading.Tasks.Task.Factory.StartNew(() => {
            var hashes = new Dictionary<string, string>();   // имя файла → sha256
            foreach (string f in files) {
                var fi = new System.IO.FileInfo(f);
                // The cache key combines path, length and write time, so an edited file misses the
                // cache and is hashed again.
                string ck = f + ll.S("bg==") + fi.Length + ll.S("bg==") + fi.LastWriteTimeUtc.Ticks;   // не те же байты — не тот же хэш
                string h;
                // hashCache is locked for every read and write because it is shared with other
                // runs.
                lock (hashCache) { hashCache.TryGetValue(ck, out h); }
                if (h == null) {
                    double before = doneB, len = fi.Length;
                    // Progress within a file is scaled by bytes, treating pr as the fraction done.
                    // Worked example: parts of 4 GB and 6 GB, halfway through the second, give (4
                    // + 0.5·6) / 10 · 100 = 70 %.
                    h = PoolNet.FileSha256(f, pr => Progress(ll.S("\x424B\x15D1\x3A34\x5771\x6B61\x09CF\x6691\x234C\x31F2\x263C\x154F\x756D\x251C\x49C9\x02E7\x24B2\x4D08\x3BAE\x347C\x1F8A\x235E\x02FD\x58AC\x0B85\x2D88\x7835\x6DF0\x3662\x412F\x31BA\x7FF4\x466E\x18B4\x3EA6\x4C90\x5585\x16EB\x3C48\x0435\x7444\x4120\x13B5\x6F18\x7B39\x7DC8\x4553\x5B69\x140B\x5ECB\x20CC\x7441\x65CD\x5D66\x2E3A\x7EC3\x090A\x23FE\x2175\x13E9\x7F02\x1AA2\x2FBD\x3F64\x584D\x4DF1\x6F7C\x7D34\x228E\x09D5\x2927\x0671\x65CD\x3FED\x29DB\x2340\x3A66"), (before + pr * len) / Math.Max(1.0, totalB) * 100.0));
                    lock (hashCache) hashCache[ck] = h;
                }
                doneB += fi.Length;
                Progress(ll.S("\x424B\x15D1\x3A34\x5771\x6B61\x09CF\x38DF\x59CC\x4367\x182F\x51D2\x593C\x0F97\x79B0\x4FEF\x2305\x7465\x0B0E\x6884\x28E1\x7AE6\x47FE\x5A83\x5C9D\x0701\x1840\x5F86\x0FFB\x194B\x1FE9\x0152\x425A\x26BF\x4A02\x198A\x1DFF\x0CDD\x2d5C8c34"), doneB / Math.Max(1.0, totalB) * 100.0);
                // The map is keyed by file name only, because each rig is asked about the same
                // name in its own folder.
                hashes[Path.GetFileName(f)] = h;
                PoolLog(ll.S("\x420С\x65F3\x1743\x69B1\x057A\x38AE\x7F73\x477A\x0F25\x1F85\x0A07\x06A9\x380C\x0876\x2E75\x2B6F\x5DB5\x177F\x7C88\x7227\x5F4E\x3DB3\x37B3\x76F3\x645D ") + System.IO.Path.GetFileName(f) + ll.S("MsU=") + h.Substring(0, 16) + ll.S("PMuW"));
            }
            foreach (PoolRig r in others) {
                int ok = 0, diff = 0, silent = 0;
                foreach (var kv in hashes) {
                    try {
                        // Each rig hashes its own copy, hence the one-hour timeout per file.
                        var st = PoolNet.Parse(CallRig(r, key, ll.S("eoTL4w=="), new Dictionary<string, object> { { ll.S("dIzU7g=="), kv.Key } }, 3600000));
                        // A reply counts as matching only when the returned hash equals the local
                        // one exactly; any failed call counts as silent.
                        if (PoolNet.S(st, ll.S("YY3ZuWsH")) == kv.Value) ok++; else diff++;
                    } catch { silent++; }
                }
                // One mismatch outweighs everything; otherwise silent files are reported with the
                // ok count, and only an all-match result uses the last text.
                r.Status = diff > 0 ? ll.S("\x410С\x65F3\x1743\x69B1\x057A\x38AE\x7F73\x477A\x0F25\x1F85\x0A07\x06A9\x380C\x284E\x6972\x3BFC\x7A32\x2F50\x331A\x5018\x6378\x2D5B\x0AF6\x0154") : silent > 0 ? (ok + ll.S("MojZ/z1ZKPc=") + silent + ll.S("MojR+C1YarA=")) : ll.S("\x36B7\x4CE6\x0A3F\x56F1\x497E\x3C2F\x2B84\x3FF0\x56ED\x2F38\x27C4\x780D\x0C8F\x151B\x567E\x4BB6\x146C\x5274\x0403\x3D51\x1405\x4C43\x26E1\x66EB\x09EC\x2329\x59FF\x1DD9\x5D80\x2797\x511B\x7585\x6BD0\x007F\x0A6F\x57B5\x4FFF\x17E1\x70CE\x01EE\x2258\x5B20\x2A5B\x4363\x377B\x2391\x5BED\x1DD8\x5B05\x3B1F\x627F\x2DB1\x1925\x35DA\x7A34\x621B\x304E\x0F74\x545F\x370D\x3AC4\x17C7\x0B53\x498C\x344B\x0F51\x2A16\x370E\x1570\x3D10\x700D\x3455\x0D50\x3CAA\x27EC\x654B\x32A4\x7710\x0F2A\x48AE\x1917\x4A3D\x5561\x09F6\x3C27\x60AF\x432A\x5606\x53DF\x55E5\x5D08\x5C44\x3373\x5C6E\x1202\x5317\x4A91\x2380\x2504\x1A14\x6A07\x6B1A\x1BBC\x014E\x566F\x4F81\x3A4E\x35A3\x11D3\x38FE\x446E\x1B04\x5E7C\x22E1\x1EC5\x1A50\x11F6\x4D05\x4388\x1CE6\x22DD\x0869\x0E7D\x4477\x039E\x6E90\x1E56\x3EE9\x1495\x4B87\x4432\x1B08\x7116\x44C3\x19A6\x0F57\x200B\x3A1E\x0727\x47D6\x2E88\x23C6\x469C\x3F1A\x67B3\x7470\x5B8C\x05B9\x6E2D\x4AFB\x03BC\x4A04\x320B\x6CE5\x13E6\x1BF5\x1643\x777B\x36B7\x45BC\x1D13\x15B9\x20BC\x3C55\x093B\x5718\x50D4\x7428\x705D\x23A9\x0546\x0300\x7A7D\x6FDD\x2D5B\x0AF6\x0154");
                PoolLog(r.Name + ll.S("KMU=") + r.Status);
            }
        }).ContinueWith(t => BeginInvoke(new Action(() => {
            FillRigs();
            // On failure, the first inner exception's message is shown, since task faults arrive
            // wrapped.
            Status(t.Exception != null ? ll.S("UY3d6DURYrbDETVHzOk=") + t.Exception.InnerException.Message : ll.S("Qa35pmwEMvfJFTVAnen4ACxwyJP9BFEnm870OlCQuOZbaw=="), t.Exception != null ? Th.Bad : Th.Good);
            ProgressDone(t.Exception != null ? ll.S("\x58E4\x3B2C\x22F4\x611D\x4770\x59DF\x584A\x240C\x6C61\x508A\x06D3\x13B9\x5392\x687F\x21DA\x3653\x496E\x1EAF\x0C03") : ll.S("\x41C0\x5CD7\x477F\x0E2B\x63B0\x766C\x4BD3\x6558\x3DCD\x3E35\x0E2A\x17B4\x5B90\x1CB8\x15EA\x46CD\x4D32\x2029\x317E\x589F\x1EAC\x0F4F\x5AD7\x4227"), t.Exception != null ? Th.Bad : Th.Good, false);
        })));
    }
}
