/*
 * Manages the pool's rig list from this machine and answers some rig-side requests. Rigs come from
 * broadcast discovery (FindRigs) or a typed address (AddRig), and RefreshRig fills each PoolRig
 * from its status reply through ReadStatus and ReadDevs. Network calls run on Task.Factory
 * threads, and their results are applied back on the UI thread with BeginInvoke, followed by
 * FillRigs, which redraws gRigs and the send list. RoleChanged and ApplyHelper turn a rig's role
 * and lend settings into calls, and ApplyHelper stores the Rpc endpoint that other code matches
 * against remote devices' Host. ChatLocal and HashLocal read the local snapshot fields under
 * snapLock.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web.Script.Serialization;

partial class MainForm: Form
{
    // Chat with the rig's own model, for models it already has. This reaches
    // the local server from inside.
    string ChatLocal(string body)
    {
        bool running; int port; string key;
        // The three values are copied together under snapLock so they describe the same moment.
        lock (snapLock) { running = snapRunning; port = snapPort; key = snapApiKey; }
        // The request is refused when the local server is not running, instead of failing on a
        // closed port.
        if (!running) throw new Exception(ll.S("bcfe905a150d374600f8b0f61f7460") + rigNameCache + ll.S("d8cbbcd2f32b9d2ae143bf65bcefd4d0148a7a804d545eb57f98ab2e8273f108"));
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(ll.S("bd0ae6da130c1e") + port + ll.S("a955950ebb7d6d29"));
        // Both timeouts are 600000 ms (10 minutes), so a long generation is not cut off.
        r.Method = ll.S("b955"); r.ContentType = ll.S("8bb154df0ff05c19e858efcf484f280c8512c4c90f8a8b7207c9f976201443b9"); r.Timeout = 600000; r.ReadWriteTimeout = 600000;
        // The authorization header is added only when an API key is set.
        if (!string.IsNullOrEmpty(key)) r.Headers[ll.S("c265f4f4beba7a5815b570cea152c4a8")] = ll.S("UIDZ+TtDJA==") + key;
        // ContentLength must be set before GetRequestStream opens the body.
        byte[] b = Encoding.UTF8.GetBytes(body); r.ContentLength = b.Length;
        using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
        try { using (WebResponse p = r.GetResponse()) return new StreamReader(p.GetResponseStream(), Encoding.UTF8).ReadToEnd(); }
        catch (WebException e) { if (e.Response != null) using (Stream s = e.Response.GetResponseStream()) throw new Exception(new StreamReader(s).ReadToEnd()); throw; }
    }

    // Sizes and hashes a file by name, found under the main install or its
    // library. Lets the master discover a model is already on a rig before
    // committing to one of tens of gigabytes.
    string HashLocal(string name)
    {
        // Accepts only a bare file name: no slash, backslash, colon or the fixed substring, so the
        // lookup stays inside the two folders.
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name.Contains(ll.S("PMs="))) throw new Exception(ll.S("4e617c755e67e896665fb75c171eda89c00eb6876af2a156ec9a789571"));
        string lib, dir;
        lock (snapLock) { lib = snapLibrary; dir = snapModelDir; }
        // The library is checked before the model folder, and the first direct path that exists
        // wins.
        string hit = new[] { lib, dir }.Where(d => !string.IsNullOrEmpty(d)).Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
        // Otherwise the whole library tree is searched and the first match is taken. Search errors
        // leave hit null.
        if (hit == null && !string.IsNullOrEmpty(lib) && Directory.Exists(lib)) try { hit = Directory.GetFiles(lib, name, SearchOption.AllDirectories).FirstOrDefault(); } catch { }
        if (hit == null) throw new Exception(name + ll.S("c8a5869432376banf4b04240900c9a7"));
        // Path, length and write time form the cache key, so a changed file is hashed again.
        FileInfo fi = new FileInfo(hit); string key = hit + ll.S("bg==") + fi.Length + ll.S("bg==") + fi.LastWriteTimeUtc.Ticks;
        // The lock covers only the dictionary and not the hashing, so two callers may hash the
        // same file at once and store the same value.
        lock (hashCache) { if (hashCache.ContainsKey(key)) return hashCache[key]; }
        PoolLog(ll.S("UY3d6DVYarCKLhhi2/upWWJ6jps=") + name + ll.S("MsuWpQ=="));
        string h = PoolNet.FileSha256(hit);
        lock (hashCache) { hashCache[key] = h; }
        return h;
    }

    void ManageRig()
    {
        // Takes the current cell's row, else the first selected row, else -1.
        int i = gRigs.CurrentCell != null ? gRigs.CurrentCell.RowIndex : (gRigs.SelectedRows.Count > 0 ? gRigs.SelectedRows[0].Index : -1);
        if (i < 0 || i >= rigs.Count) { Status(ll.S("4248ce788c0ac6b58b413ce45ced94df03")); return; }
        PoolRig r = rigs[i];
        // Rigs whose Ver lacks the marker get a message showing their version and are not opened.
        if (!r.Ver.Contains(ll.S("XozW/iY="))) { MessageBox.Show(this, r.Name + ll.S("63ac408819e6ec8d38abb77b7e77569656a2f43e34e5849e338706be2c8fe54796eed4139d64710ea7eae137c35afe2a3ed501faf46261273baf30a6973e") + r.Ver + ll.S(""), ll.S("XoTawztDYA==")); return; }
        if (tPoolKey.Text.Trim() == string.Empty) { Status(ll.S("6e3bef0e920b9f6c8823564fe55cd42836e1c33c7a335bd68e107fe55a79d3fa")); return; }
        using (NodeForm f = new NodeForm(r.Ip, r.Port, tPoolKey.Text, r.Name)) f.ShowDialog(this);
        // Refreshed after the dialog closes, so changes made in it show in the grid.
        RefreshRig(r);
    }

    /// <summary>
    /// Each call returns a new dictionary, so callers such as PrimeHelpers and ApplyHelper can add
    /// their own keys to it.
    /// </summary>
    Dictionary<string, object> Who() { return new Dictionary<string, object> { { ll.S("a104df726a9d5bb4"), rigNameCache } }; }

    void FindRigs()
    {
        string key = tPoolKey.Text;
        Status(ll.S("1c7c3eda9648e47664c47d39c221923e"));
        Progress(ll.S("b42f432aa0f1ce8d2aaa997a8f08c1b9d68f240b62bc05b2"), -1);
        // Holds this machine's NIC addresses plus one fixed address, and is used below to skip
        // this machine in the results.
        var myIps = new HashSet<string>(PoolNet.Nics().Select(x => x.Ip)); myIps.Add(ll.S("5ba1"));
        Task.Factory.StartNew(() => PoolClient.Discover(key, 1500, PoolNet.Broadcasts(), 47901)).ContinueWith(t => BeginInvoke((Action)delegate
        {
            // Task exceptions arrive wrapped in an AggregateException, so the inner message is the
            // one shown.
            if (t.Exception != null) { Status(ll.S("1fe907c90ed4c281a34497ca18b97f5f") + t.Exception.InnerException.Message, Th.Bad); ProgressDone(ll.S("9257f3ee385c496e5ac1623e4d494b46c73787db358e4127"), Th.Bad); return; }
            int n = 0;
            foreach (RigFound f in t.Result)
            {
                // An entry is skipped only when both the address and the name match this machine.
                if (myIps.Contains(f.Ip) && f.Name == rigNameCache) continue;   // this machine
                n++;
                // Rigs are keyed by Ip and Port, so a rediscovered rig keeps its role, lend
                // settings and Rpc endpoint.
                PoolRig rig = rigs.FirstOrDefault(x => x.Ip == f.Ip && x.Port == f.Port);
                if (rig == null) { rig = new PoolRig { Ip = f.Ip, Port = f.Port }; rigs.Add(rig); }
                rig.Name = f.Name; rig.Trusted = f.Trusted; rig.AppSha = f.AppSha; rig.Ver = f.Ver;
                rig.Status = f.Trusted ? ll.S("dIrN5To=") : ll.S("93109fafcfea6e1922c6e19d180495b5");
            }
            FillRigs();
            Status(n == 0 ? ll.S("c72e145b6cfcf24dcfe69a80becdba2003") : ll.S("VIrN5ToR") + n + ll.S("e12cfb7126e34e1fa7f751dcb77122860930b97457bdc2c6169065c7ac864fd9"), n == 0 ? Th.Warn : Th.Good);
            ProgressDone(n == 0 ? ll.S("8ba9de58055b481b9cc630402be802516d47cfa82c1365d913f645458643bb82") : ll.S("VIrN5ToR") + n + ll.S("MpfR7HZCLQ=="), n == 0 ? Th.Warn : Th.Good);
            // Pull each trusted rig's lent devices in, so resources on the network are
            // visible from here without asking each node separately.
            foreach (PoolRig r in rigs.Where(x => x.Trusted).ToList()) RefreshRig(r);
        }));
    }

    void AddRig(string ip)
    {
        // An empty entry is ignored. Port 47900 is used unless the text names one.
        if (ip == string.Empty) return;
        // "rigone:47901" targets a rig on a non-default port directly.
        int port = 47900; Match hp = Regex.Match(ip, ll.S("c293fdf7d31a6ed3ca298ec2d3d3fdaa507b5808a7dc9bf8a48ea4a6c1d64558dbf187")); if (hp.Success) { ip = hp.Groups[1].Value; port = int.Parse(hp.Groups[2].Value); }
        // An address and port already listed reuse that rig.
        PoolRig r = rigs.FirstOrDefault(x => x.Ip == ip && x.Port == port);
        if (r == null) { r = new PoolRig { Ip = ip, Port = port, Name = ip }; rigs.Add(r); }
        FillRigs();
        RefreshRig(r);
    }

    static List<LentDev> ReadDevs(object o)
    {
        // A value that is not an array gives an empty list, and elements that are not dictionaries
        // are dropped.
        object[] arr = o as object[];
        if (arr == null) return new List<LentDev>();
        return arr.OfType<Dictionary<string, object>>().Select(x => new LentDev
        {
            Id = PoolNet.S(x, ll.S("e4E=")), Name = PoolNet.S(x, ll.S("fITV7g==")), Kind = PoolNet.S(x, ll.S("eYzW7w==")),
            GB = x.ContainsKey(ll.S("dYc=")) ? System.Convert.ToDouble(x[ll.S("dYc=")]) : 0,
            BwGBs = x.ContainsKey(ll.S("cJI=")) ? System.Convert.ToDouble(x[ll.S("cJI=")]) : 40
        }).ToList();
    }

    void ReadStatus(PoolRig r, Dictionary<string, object> d)
    {
        // Any status reply marks the rig trusted and online. Trust is lost only in RefreshRig's
        // error path.
        r.Trusted = true; r.Online = true;
        r.Name = PoolNet.S(d, ll.S("fITV7g==")); r.AppSha = PoolNet.S(d, ll.S("c5XI+DZQ"));
        r.Ver = PoolNet.S(d, ll.S("ZIDK+Ddeag=="));
        r.Mode = PoolNet.S(d, ll.S("2800deefce")); r.Master = PoolNet.S(d, ll.S("655a8f")); r.Llama = (int)PoolNet.L(d, ll.S("fonZ5j8="));
        r.LinkBps = PoolNet.L(d, ll.S("fozW4A=="));
        r.Wifi = PoolNet.S(d, ll.S("ZYze4g==")).ToLower() == ll.S("dfdf");
        // A model name is kept only when the state field equals the fixed value, and is empty
        // otherwise.
        r.Model = PoolNet.S(d, ll.S("YJDW5TdfYw==")).ToLower() == ll.S("f9cb12c4") ? PoolNet.S(d, ll.S("c1821c1849f259b6f142fb28090f06ddeb")) : string.Empty;
        r.Devices = ReadDevs(d.ContainsKey(ll.S("doDO4j1Udw==")) ? d[ll.S("doDO4j1Udw==")] : null);
        LentDev ram = r.Devices.FirstOrDefault(x => x.Kind == ll.S("UbXt"));
        // Without a RAM device in the list, RamGB and RamBw keep their earlier values.
        if (ram != null) { r.RamGB = ram.GB; r.RamBw = ram.BwGBs; }
    }

    void RefreshRig(PoolRig r)
    {
        // The pending status is drawn before the call so the grid shows that the rig is being
        // asked.
        string key = tPoolKey.Text; r.Status = ll.S("f9c0b53e541a17adda0609a17f90e553");
        FillRigs();
        Task.Factory.StartNew(() => PoolNet.Parse(CallRig(r, key, ll.S("YZHZ/ytC"), null, 10000))).ContinueWith(t => BeginInvoke((Action)delegate
        {
            // Any failure becomes the status, and a message containing the fixed word also
            // withdraws trust.
            if (t.Exception != null) { r.Status = t.Exception.InnerException.Message; if (r.Status.Contains(ll.S("YorX535aYa4="))) r.Trusted = false; }
            else { ReadStatus(r, t.Result); r.Status = r.Mode == ll.S("eoDU+ztD") ? (r.Master == string.Empty ? ll.S("a2af773caa42a6ec0c602994b682fba1") : r.Master == rigNameCache ? ll.S("2467fc3188c53fd7d2424fdfc3d2c843") : ll.S("eoDU+y0R") + r.Master) : r.Mode == ll.S("66aca21c6acc84d44f1dafe5110c1a4666") ? ll.S("f8bd263752c687f9282a4f120cad8b9c9b46d2618ab235d7c98fb43c750edcb8") : ll.S("37b2aaab478f61abf95cec3f41f2cb78015e"); }
            FillRigs();
        }));
    }

    void FillRigs()
    {
        // `loading` stays true while the rows are rebuilt and is cleared after the last row.
        loading = true; gRigs.Rows.Clear();
        foreach (PoolRig r in rigs)
        {
            // Compares the rig's AppSha with this program's appSha. A marker in Ver and an empty
            // AppSha each give their own text.
            string sig = r.Ver.Contains(ll.S("XozW/iY=")) ? ll.S("XozW/iYRarjOGA==")
                       : r.AppSha == string.Empty ? ll.S("LQ==") : r.AppSha == appSha ? ll.S("YYTV7g==") : ll.S("68766eb07bd66bbe3b9bef3e9ebe56c5");
            // Mixed only when both builds are known and differ. For example, 4000 against 4100 is
            // marked, but 0 against 4100 is not.
            bool mixed = r.Llama > 0 && llamaBuild > 0 && r.Llama != llamaBuild;
            string res = (r.Llama > 0 ? ll.S("fonZ5j8fZ6faXTI=") + r.Llama + (mixed ? ll.S("Ms3Q7ixUJLU=") + llamaBuild + ll.S("M8w=") : string.Empty) + ll.S("MsXEq34=") : string.Empty) + string.Join(ll.S("PsU="), r.Devices.Where(x => x.Kind == ll.S("VbXt")).Select(x => x.Name + ll.S("Mg==") + x.GB.ToString(ll.S("Ig=="))).ToArray());
            if (r.RamGB > 0) res += (res == string.Empty ? string.Empty : ll.S("MsXEq34=")) + ll.S("QKT1qw==") + r.RamGB.ToString(ll.S("Ig==")) + ll.S("MqL6");
            if (r.Model != string.Empty) res += ll.S("e452") + r.Model;
            // Row cell order matters: the color and read-only settings below address cells by
            // index. Math.Max(0, r.Role) shows a negative role as the first entry of Roles.
            int ri = gRigs.Rows.Add(r.Name, r.Ip, sig, r.Trusted ? ll.S("Xa4=") : ll.S("doze7TtDYbne"), res, r.LendGpu, r.LendRam, Roles[Math.Max(0, r.Role)], r.Status, r.Gain + (r.Wifi && r.Rpc != string.Empty ? ll.S("05") : string.Empty), r.ModelCopy, r.Link == null ? string.Empty : r.Link.Short);
            DataGridViewRow gr = gRigs.Rows[ri];
            // Colors follow the texts just written, so they must match the same fixed strings.
            gr.Cells[2].Style.ForeColor = sig == ll.S("YYTV7g==") ? Th.Good : sig == ll.S("LQ==") ? Th.Muted : Th.Warn;
            gr.Cells[3].Style.ForeColor = r.Trusted ? Th.Good : Th.Bad;
            if (mixed) gr.Cells[4].Style.ForeColor = Th.Warn;
            gr.Cells[8].Style.ForeColor = !r.Online ? Th.Bad : r.Rpc != string.Empty ? Th.Good : Th.Muted;
            gr.Cells[9].Style.ForeColor = r.Gain.StartsWith(ll.S("OdU=")) ? Th.Muted : Th.Good;
            gr.Cells[10].Style.ForeColor = r.ModelCopy.StartsWith(ll.S("eoTL")) ? Th.Good : r.ModelCopy == string.Empty ? Th.Muted : Th.Warn;
            gr.Cells[11].Style.ForeColor = r.Link == null ? Th.Muted : (!r.Link.Ok || r.Link.AnyWifi || r.Link.Jittery ? Th.Warn : Th.Good);
            // Only trusted rigs can have their role changed, and lending applies only to rigs in
            // role 1.
            gr.Cells[7].ReadOnly = !r.Trusted;
            gr.Cells[5].ReadOnly = gr.Cells[6].ReadOnly = r.Role != 1;
        }
        loading = false; FillSendRigs();
    }

    void FillSendRigs()
    {
        // The old selection is remembered by its text, since the list is rebuilt.
        string was = cSendRig.SelectedItem == null ? string.Empty : System.Convert.ToString(cSendRig.SelectedItem);
        cSendRig.Items.Clear(); cSendRig.Items.Add(ll.S("4578"));
        // Only trusted rigs in role 2 are offered as send targets.
        foreach (PoolRig r in rigs.Where(x => x.Trusted && x.Role == 2)) cSendRig.Items.Add(r.Name + ll.S("MsWQ") + r.Ip + ll.S("Ow=="));
        // Falls back to the first entry when the old rig is gone.
        int i = cSendRig.Items.IndexOf(was); cSendRig.SelectedIndex = i >= 0 ? i : 0;
    }

    void RoleChanged(PoolRig r, int was)
    {
        string key = tPoolKey.Text;
        if (r.Role == 1)
        {
            r.Status = ll.S("cYnZ4jNYarCEU34=");
            FillRigs();
            // Joining role 1 asks the rig to accept this machine. On failure the role goes back to
            // `was`.
            Task.Factory.StartNew(() => CallRig(r, key, ll.S("260600f9fc4be311bb8b1219a60709aea2b4f224e95fec4a"), Who(), 15000)).ContinueWith(t =>
                BeginInvoke((Action)delegate
                {
                    if (t.Exception != null) { r.Status = t.Exception.InnerException.Message; r.Role = was; PoolLog(r.Name + ll.S("KMU=") + r.Status); }
                    else { r.Status = string.Empty; r.Master = rigNameCache; PoolLog(r.Name + ll.S("178ad7f53d683d3d845b5f356d808be6")); }
                    FillRigs();
                }));
        }
        else if (was == 1)
        {
            r.Status = ll.S("5288b6371a2dbdebd8c4d34b97e0057f");
            FillRigs();
            // Leaving role 1 ignores call errors, so the local state below is cleared even if the
            // rig cannot be reached.
            Task.Factory.StartNew(() => { try { CallRig(r, key, ll.S("YIDU7j9CYQ=="), Who(), 15000); } catch { } }).ContinueWith(t =>
                BeginInvoke((Action)delegate
                {
                    bool wasRpc = r.Rpc != string.Empty; r.Rpc = string.Empty; r.Lent.Clear(); r.Master = string.Empty;
                    r.Status = ll.S("YIDU7j9CYbM=");
                    PoolLog(r.Name + ll.S("a2dc14a959fe18be5de0ae158e561029"));
                    // If the rig served an RPC endpoint, the endpoint list is rebuilt from the
                    // remaining rigs and FindGpus(true) is run so its devices drop out.
                    if (wasRpc) { rpcEndpoints = rigs.Where(x => x.Rpc != string.Empty).Select(x => x.Rpc).ToList(); FindGpus(true); Status(r.Name + ll.S("dbe1bccad19234a760318fa5258ab446"), Th.Warn); }
                    FillRigs();
                }));
        }
        else FillRigs();
    }

    // Joins the RPC cluster with the lent devices.
    string ApplyHelper(PoolRig h, string key, bool cache)
    {
        List<string> devs = new List<string>();
        // GPUs are lent by Id. RAM goes in as one entry named by its kind.
        if (h.LendGpu) devs.AddRange(h.Devices.Where(x => x.Kind == ll.S("VbXt")).Select(x => x.Id));
        if (h.LendRam) devs.Add(ll.S("UbXt"));
        try
        {
            CallRig(h, key, ll.S("54aeef5def621547a8556312aae4b43c"), Who(), 15000);
            // Nothing to lend: an active endpoint is released first, then the local Rpc and Lent
            // are cleared. Returns null because this is not an error.
            if (devs.Count == 0) { if (h.Rpc != string.Empty) CallRig(h, key, ll.S("8ccc7a841cda997b6d28a47b591f9a536dec0171cf265c4011948188c7521228"), Who(), 15000); h.Rpc = string.Empty; h.Lent.Clear(); h.Status = ll.S("foDW7y0RarjeFTlNkem0Gyt2g5vCBFpj+urQBlXZ478gBFXC"); return null; }
            Dictionary<string, object> a = Who(); a[ll.S("doDO4j1Udw==")] = string.Join(ll.S("Pg=="), devs.ToArray());
            a[ll.S("e7d9ba5c07878239")] = cache;
            // BindAny is remembered from an earlier fallback, so later calls ask for it from the
            // start.
            if (h.BindAny) a[ll.S("cIzW7w==")] = ll.S("c4vB");
            Dictionary<string, object> d = PoolNet.Parse(CallRig(h, key, ll.S("YJXb1C1FZaXe"), a, 90000));
            // Bind and connect on `ip`, which may differ from h.Ip.
            string ip = PoolNet.S(d, ll.S("eorL/w=="));
            // An empty or fixed reply address falls back to h.Ip. A missing port makes int.Parse
            // throw, which ends up in the catch below.
            if (ip == string.Empty || ip == ll.S("IsuIpW4fNA==")) ip = h.Ip; int port = int.Parse(PoolNet.S(d, ll.S("YorK/w==")));
            // The reply must carry the expected value in that field. Otherwise the rig's own
            // message is reported.
            if (PoolNet.S(d, ll.S("9421721f0301fc73")).ToLower() != ll.S("ddf2")) throw new Exception(ll.S("3cbc6756f4244752600f9328ccb3ca3c") + PoolNet.S(d, ll.S("forf")));
            PoolLog(h.Name + ll.S("e4f0fb7e54e97717db88") + ip + ll.S("KA==") + port + ll.S("2f69098e8f22f430"));
            // The rig's reported address is tried for 3 seconds. If that fails and the address
            // differs from h.Ip, the rig is asked again with the bind flag and h.Ip is used.
            if (!PoolNet.CanConnect(ip, port, 3000) && ip != h.Ip)
            {
                PoolLog(h.Name + ll.S("KMU=") + ip + ll.S("e30dcf82f2e3f675d9c32bd4adfa26e6") + h.Ip + ll.S("1746dc298b49a1be2c944d2371e57513"));
                a[ll.S("cIzW7w==")] = ll.S("c4vB");
                d = PoolNet.Parse(CallRig(h, key, ll.S("YJXb1C1FZaXe"), a, 90000));
                ip = h.Ip; port = int.Parse(PoolNet.S(d, ll.S("YorK/w==")));
                if (PoolNet.S(d, ll.S("9421721f0301fc73")).ToLower() != ll.S("ddf2")) throw new Exception(ll.S("3cbc6756f4244752600f9328ccb3ca3c") + PoolNet.S(d, ll.S("forf")));
                h.BindAny = true;
            }
            // A second failure means the port cannot be reached from here, and the error names the
            // port, the address and the rig.
            if (!PoolNet.CanConnect(ip, port, 3000)) throw new Exception(ll.S("e5c2fc7688975922d8c7dbaf74cb7bf55e1cbe319ad9b136819385c38b791f36a246") + port + ll.S("MorWqw==") + ip + ll.S("7f2e273cbdd934ce40b2abd6d4fa45d93cd5") + h.Name + ll.S("d72fa6d2b79a58604a6f1ce2e6bf1e00"));
            PoolLog(h.Name + ll.S("KMXI5CxFJA==") + port + ll.S("MorWqw==") + ip + ll.S("ea2aaf6c79ebb88380b9055fdc746363"));
            // Rpc joins the address and port, and is the value that remote devices' Host is
            // compared with in PrimeKey, PrimeHelpers and UpdateGains.
            h.Rpc = ip + ll.S("KA==") + port; h.Lent = ReadDevs(d.ContainsKey(ll.S("foDW/w==")) ? d[ll.S("foDW/w==")] : null);
            h.Online = true;
            h.Status = ll.S("foDW7zdfY/c=") + string.Join(ll.S("Ms6Y"), h.Lent.Select(x => x.Kind == ll.S("UbXt") ? ll.S("QKT1") : x.Id).ToArray());
            return null;
        }
        catch (Exception ex) { h.Status = ex.Message; PoolLog(h.Name + ll.S("KMU=") + ex.Message); return h.Name + ll.S("KMU=") + ex.Message; }
    }
}
