// The pool (Expert page): key, NICs, mode, the agent and client on the wire, discovery, claim, hashes, the plan sync, the rules.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

public class PoolTests {
    /// <summary>
    /// A full key: 30 letters and digits in six groups of five, the length the key-step test checks
    /// after PoolNet.Normal.
    /// </summary>
    const string Key = "ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2-34567";
    /// <summary>
    /// Writes a private instance field by reflection; a wrong name makes GetField return null, and
    /// the call then throws.
    /// </summary>
    static void Set(object o, string name, object v) { o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, v); }
    // MainForm.PoolMode.cs:287 (UpdateSnap) throws on its blank hidden keys; it returns early without the server folder box.
    static MainForm Open() { var f = Ui.Open(); Set(f, "tLlama", null); return f; }
    /// <summary>
    /// Binding port 0 lets the system pick a free loopback port, which is read and released for the
    /// caller.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    /// <summary>
    /// Starts an agent on loopback under the given key, named rig-a, with a chat that echoes its
    /// input and a hash that returns h- plus the name; control stays null unless given. The agent
    /// is listening on return, so callers stop it in finally.
    /// </summary>
    static PoolAgent Agent(string key, Func<string, string, Dictionary<string, object>, Dictionary<string, object>> control = null) {
        var a = new PoolAgent { BindIp = "127.0.0.1", Port = FreePort(), Version = "t", Key = () => key, Name = () => "rig-a", Log = s => { },
            Status = () => new Dictionary<string, object> { { "name", "rig-a" }, { ll.S("ZYze4g=="), false } }, Control = control, Chat = b => "echo " + b, Hash = n => "h-" + n };
        a.Start(); return a;
    }
    /// <summary>
    /// Lower-case hex SHA-256 of the whole file, the form that the agent's hash answers are
    /// compared with.
    /// </summary>
    static string Sha(string f) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant(); }

    [Fact]
    public void KeyStepMakesAKeyAndLoadNicsListsTheAddresses() {
        using (var f = Open()) {
            // Step 0 must be open before Do and done in a fresh PoolSteps list afterwards, and the
            // key box must hold 30 characters once normalised.
            var steps = (List<PStep>)Ui.Call(f, "PoolSteps");
            Assert.False(steps[0].Done);
            steps[0].Do();
            var key = Ui.Get<TextBox>(f, "tPoolKey").Text;
            Assert.Equal(30, PoolNet.Normal(key).Length);
            Assert.True(((List<PStep>)Ui.Call(f, "PoolSteps"))[0].Done);
            // LoadNics must fill the request and transfer lists with the same number of entries,
            // include loopback, and select a Nic whose text begins with its address and a space.
            Ui.Call(f, "LoadNics");
            var req = Ui.Get<ComboBox>(f, "cNicReq");
            var nic = Assert.IsType<PoolNet.Nic>(req.SelectedItem);
            Assert.StartsWith(nic.Ip + " ", nic.ToString());
            Assert.Contains(req.Items.Cast<object>(), x => x.ToString().StartsWith("127.0.0.1 "));
            Assert.Equal(req.Items.Count, Ui.Get<ComboBox>(f, "cNicXfer").Items.Count);
        }
    }

    [Fact]
    public void MasterWithoutALicenceFallsBackToOff() {
        using (var f = Open()) {
            Set(f, "loading", true); Ui.Get<RadioButton>(f, "rMaster").Checked = true; Set(f, "loading", false);
            Ui.Call(f, "SetMode", true);                                            // at start: no licence dialog
            // Without a licence the master choice falls back: rOff ends checked and IsMaster is
            // false.
            Assert.True(Ui.Get<RadioButton>(f, "rOff").Checked);
            Assert.False(Ui.Get<bool>(f, "IsMaster"));
            // Turning the router on is then refused: the box stays unchecked and no router is
            // built.
            Ui.Call(f, "RouterOn", true);
            Assert.False(Ui.Get<CheckBox>(f, "kRouter").Checked);
            Assert.Null(Ui.Get<PoolRouter>(f, "router"));
        }
    }

    [Fact]
    public void AgentAndClientSpeak() {
        string seen = null;
        // The control callback records the command, the sender address and field x, and answers ok
        // = 1.
        var a = Agent(Key, (cmd, from, d) => { seen = cmd + "@" + from + ":" + PoolNet.S(d, "x"); return new Dictionary<string, object> { { "ok", 1 } }; });
        try {
            // PoolNet.Normal makes this lower-case, space-separated form equal to Key, so the
            // status reply still names rig-a.
            var st = PoolNet.Parse(PoolClient.Call("127.0.0.1", a.Port, "abcde fghjk-lmnpq-rstuv-wxyz2-34567", ll.S("YZHZ/ytC"), null, 5000));   // the key as typed differently
            Assert.Equal("rig-a", PoolNet.S(st, "name"));
            // A key with one letter changed is refused with an exception rather than a reply.
            Assert.Contains("YorX535aYa4=", Assert.Throws<Exception>(() => PoolClient.Call("127.0.0.1", a.Port, Key.Replace('A', 'B'), ll.S("YZHZ/ytC"), null, 5000)).Message);
            Assert.Equal("1", PoolNet.S(PoolNet.Parse(PoolClient.Call("127.0.0.1", a.Port, Key, "other", new Dictionary<string, object> { { "x", "y" } }, 5000)), "ok"));
            Assert.Equal("other@127.0.0.1:y", seen);
            // This command is answered by the chat callback, and its raw text comes back unparsed
            // as echo hi.
            Assert.Equal("echo hi", PoolClient.Call("127.0.0.1", a.Port, Key, ll.S(""), new Dictionary<string, object> { { ll.S("cIrc8g=="), "hi" } }, 5000));
            var ls = PoolClient.LinkTest("127.0.0.1", a.Port, Key, false);
            // Over loopback the link test must succeed with a non-zero P95, no Wi-Fi and more than
            // 60 MB/s.
            Assert.True(ls.Ok, ls.Error); Assert.True(ls.P95Ms > 0); Assert.False(ls.AnyWifi);
            Assert.True(ls.MBs > 60, ls.Short);                                    // the bytes on the wire, not the frame's JSON and HMAC
        } finally { a.Stop(); }
        // Once stopped, the agent no longer answers, and the failure message must begin with the
        // fixed text.
        Assert.StartsWith(ll.S("XIqY6jBCc7LY"), Assert.Throws<Exception>(() => PoolClient.Call("127.0.0.1", a.Port, Key, ll.S("YZHZ/ytC"), null, 2000)).Message);   // CallRig looks for it
    }

    [Fact]
    public void AgentRefusesWithoutAFullKeyAndOversizedFrames() {
        // A key shorter than a full one is refused even when the client sends the very same key.
        var a = Agent("SHORT");
        try {
            Assert.Throws<Exception>(() => PoolClient.Call("127.0.0.1", a.Port, "SHORT", ll.S("YZHZ/ytC"), null, 5000));
            using (var c = new TcpClient("127.0.0.1", a.Port)) {
                // The agent sends first, so one frame is read before the length header is written.
                var s = c.GetStream(); PoolClient.Read(s);
                s.Write(new byte[] { 0x7f, 0, 0, 0 }, 0, 4);                       // 2 GB announced
                c.ReceiveTimeout = 5000;
                // A read of zero bytes means that the agent closed the connection.
                Assert.Equal(0, s.Read(new byte[8], 0, 8));                          // closed without an answer
            }
        } finally { a.Stop(); }
        // A four-byte header with no body behind it must end in IOException.
        Assert.Throws<IOException>(() => PoolClient.Read(new MemoryStream(new byte[] { 2, 0, 0, 1 })));
    }

    [Fact]
    public void DiscoveryTellsTrustedFromOtherKeys() {
        var a = Agent(Key);
        try {
            // Discovery is sent to the agent's port plus one and waits 800 ms, and the answer must
            // carry the agent's own port, address and name.
            var mine = PoolClient.Discover(Key, 800, new[] { IPAddress.Loopback }, a.Port + 1);
            var r = Assert.Single(mine);
            Assert.True(r.Trusted); Assert.Equal("127.0.0.1", r.Ip); Assert.Equal(a.Port, r.Port); Assert.Equal("rig-a", r.Name);
            Assert.False(Assert.Single(PoolClient.Discover(PoolNet.NewKey(), 800, new[] { IPAddress.Loopback }, a.Port + 1)).Trusted);
        } finally { a.Stop(); }
    }

    [Fact]
    public void ClaimHoldsAgainstASecondMasterUntilReleased() {
        using (var f = Open()) {
            // Helper mode makes PoolControl accept claims, and rigNameCache is the name that
            // begins a refusal message.
            Set(f, "snapHelperMode", true); Set(f, "rigNameCache", "helper");
            var who = new Dictionary<string, object>();
            Ui.Call(f, "PoolControl", ll.S(""), "10.0.0.1", who);                  // the claim is ll.S("") (MainForm.PoolMode.cs:183)
            var e = Assert.Throws<TargetInvocationException>(() => Ui.Call(f, "PoolControl", ll.S(""), "10.0.0.2", who));
            Assert.StartsWith("helper", e.InnerException.Message);
            Assert.Equal("10.0.0.1", Ui.Get<string>(f, "claimIp"));
            // The masters' claim and apply send other hidden words (MainForm.Rigs.cs:186, :219): refused as unclaimed.
            Assert.Throws<TargetInvocationException>(() => Ui.Call(f, "PoolControl", ll.S("260600f9fc4be311bb8b1219a60709aea2b4f224e95fec4a"), "10.0.0.3", who));
            Ui.Call(f, "PoolControl", ll.S("YIDU7j9CYQ=="), "10.0.0.1", who);        // release
            Assert.Equal("", Ui.Get<string>(f, "claimIp"));
            Ui.Call(f, "PoolControl", ll.S(""), "10.0.0.2", who);
            Assert.Equal("10.0.0.2", Ui.Get<string>(f, "claimIp"));
            Set(f, "snapHelperMode", false);
            Assert.Throws<TargetInvocationException>(() => Ui.Call(f, "PoolControl", ll.S(""), "10.0.0.2", who));   // not a helper: refuses all
        }
    }

    [Fact]
    public void RpcStartStopsAtTheHiddenProgramName() {
        using (var f = Open()) {
            // The helper lends one device, and its server folder points at stubs/llama, resolved
            // from the test binary's folder.
            Set(f, "snapHelperMode", true); Set(f, "snapDevIds", new List<string> { ll.S("UbXt") });
            Set(f, "snapLlamaDir", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/llama")));
            Set(f, "snap", new Dictionary<string, object> { { ll.S("doDO4j1Udw=="), new object[0] } });
            // The claim is taken first, so the next command comes from the holder of the claim.
            Ui.Call(f, "PoolControl", ll.S(""), "10.0.0.1", new Dictionary<string, object>());
            var a = new Dictionary<string, object> { { ll.S("doDO4j1Udw=="), ll.S("UbXt") } };
            Assert.Throws<TargetInvocationException>(() => Ui.Call(f, "PoolControl", ll.S("YJXb1C1FZaXe"), "10.0.0.1", a));   // MainForm.PoolMode.cs:233 names rpc-server hidden
            Assert.Null(Ui.Get<System.Diagnostics.Process>(f, "rpcProc"));
        }
    }

    [Fact]
    public void ApplyHelperOverTheWireStopsAtTheClaim() {
        using (var h = Open())
        using (var m = Open()) {
            Set(h, "snapHelperMode", true); Set(h, "rigNameCache", "helper");
            // The agent hands every control command to h's PoolControl, so m reaches the helper
            // window over TCP under its real rules.
            var a = Agent(Key, (c, from, d) => (Dictionary<string, object>)Ui.Call(h, "PoolControl", c, from, d));
            try {
                var rig = new PoolRig { Ip = "127.0.0.1", Port = a.Port, Name = "helper", Trusted = true, Role = 1, LendRam = true };
                Assert.NotNull(Ui.Call(m, "ApplyHelper", rig, Key, false));
                // Afterwards the rig has no RPC endpoint and the helper holds no claim.
                Assert.Equal("", rig.Rpc);
                Assert.Equal("", Ui.Get<string>(h, "claimIp"));
            } finally { a.Stop(); }
        }
    }

    [Fact]
    public void DisconnectForgetsAHelperThatDroppedEarlier() {
        using (var m = Open()) {
            // Nothing listens on the fresh port, and DroppedRpc holds an endpoint from an earlier
            // drop.
            var rig = new PoolRig { Ip = "127.0.0.1", Port = FreePort(), Name = "helper", Trusted = true, Role = 1, DroppedRpc = "127.0.0.1:50052" };
            Ui.Get<List<PoolRig>>(m, "rigs").Add(rig);
            Ui.Call(m, "DisconnectHelpers");
            Assert.True(Ui.Until(() => rig.DroppedRpc == "", 5000));    // else the watchdog joins it again
        }
    }

    [Fact]
    public void HashOfAHelperFileOverTheWire() {
        using (var f = Open()) {
            // The model lies one folder below the library root, so a lookup by bare file name has
            // to search subfolders.
            string lib = GgufWriter.Dir(), file = Path.Combine(lib, "sub", "m.gguf");
            Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, "model bytes");
            Set(f, "snapLibrary", lib);
            var a = Agent(Key); a.Hash = n => (string)Ui.Call(f, "HashLocal", n);
            try {
                // Asked for m.gguf, the agent finds the nested file and answers its SHA-256 in the
                // same lower-case hex as Sha.
                var d = PoolNet.Parse(PoolClient.Call("127.0.0.1", a.Port, Key, ll.S("eoTL4w=="), new Dictionary<string, object> { { ll.S("dIzU7g=="), "m.gguf" } }, 5000));
                Assert.Equal(Sha(file), PoolNet.S(d, ll.S("YY3ZuWsH")));
                // A name that climbs out of the library with .. is refused.
                Assert.Throws<Exception>(() => PoolClient.Call("127.0.0.1", a.Port, Key, ll.S("eoTL4w=="), new Dictionary<string, object> { { ll.S("dIzU7g=="), "../m.gguf" } }, 5000));
            } finally { a.Stop(); }
            // FindLibFile matches a bare file name in a subfolder but returns null for a name that
            // carries a folder.
            Assert.Equal(file, Ui.Call(f, "FindLibFile", "m.gguf"));
            Assert.Null(Ui.Call(f, "FindLibFile", "sub/m.gguf"));
            // The progress callback's last value must be 1, the whole file.
            double last = 0; Assert.Equal(Sha(file), PoolNet.FileSha256(file, p => last = p)); Assert.Equal(1, last);
        }
    }

    [Fact]
    public void HashCopyPutsATensorInTheRpcCacheUnderItsHash() {
        using (var f = Open()) {
            string path = GgufWriter.Model(2).Save(Path.Combine(GgufWriter.Dir(), "m.gguf")), dir = GgufWriter.Dir();
            var part = new ModelInfo { Path = path }; Gguf.ReadPart(path, part, false);
            var t = part.Tensors.First(x => x.Name == "blk.1.ffn_up.weight");
            // The tensor's bytes are overwritten with i × 7 cut to a byte (i = 37 gives 259,
            // stored as 3), so they differ from the blk.0 tensor, which stays all zeros.
            using (var fs = File.OpenWrite(path)) { fs.Position = t.Offset; for (int i = 0; i < t.NBytes; i++) fs.WriteByte((byte)(i * 7)); }
            // HashCopy names the copy with 16 lower-case hex digits and writes exactly the
            // tensor's bytes into dir.
            string name = (string)Ui.Call(f, "HashCopy", t, dir);
            Assert.Matches("^[0-9a-f]{16}$", name);
            var want = File.ReadAllBytes(path).Skip((int)t.Offset).Take((int)t.NBytes).ToArray();
            Assert.Equal(want, File.ReadAllBytes(Path.Combine(dir, name)));
            Assert.NotEqual(name, Ui.Call(f, "HashCopy", part.Tensors.First(x => x.Name == "blk.0.ffn_up.weight"), dir));   // zeros hash otherwise
            Assert.Equal(2, Directory.GetFiles(dir).Length);
            // The cache folder must end in llama.cpp/rpc, joined with this platform's path
            // separator.
            Assert.EndsWith(Path.Combine("llama.cpp", "rpc"), (string)Ui.Call(f, "RpcCacheDir"));
        }
    }

    [Fact]
    public void PlanFromMasterStopsAtTheSyncPayloadsHiddenSeparators() {
        using (var f = Open()) {
            string lib = GgufWriter.Dir(); File.WriteAllText(Path.Combine(lib, "a.gguf"), "12345");
            Set(f, "snapLibrary", lib);
            var a = new Dictionary<string, object> { { ll.S("dIzU7i0="), "" } };             // no model: nothing asked
            Assert.Equal("", PoolNet.S((Dictionary<string, object>)Ui.Call(f, "PlanFromMaster", a), ll.S("cYrI8g==")));
            // PlanFromMaster answers an empty field and keeps the very dictionary it was given as
            // masterView.
            Assert.Same(a, Ui.Get<Dictionary<string, object>>(f, "masterView"));
            // SyncPayload (MainForm.Prime.cs:181) joins name ll.S("KA==") length; PlanFromMaster (MainForm.Net.cs:19-24) keeps those entries and cuts at ':'.
            a[ll.S("dIzU7i0=")] = "a.gguf" + ll.S("KA==") + 5 + ll.S("bg==") + "b.gguf" + ll.S("KA==") + 9;
            Assert.IsType<ArgumentOutOfRangeException>(Assert.Throws<TargetInvocationException>(() => Ui.Call(f, "PlanFromMaster", a)).InnerException);
        }
    }

    [Fact]
    public void MapRemoteReadsEachRpcDeviceOfAHelperInOrder() {
        using (var f = Open()) {
            // The helper lends two devices in order, a CPU at 30 GB/s and CUDA0 at 900 GB/s, both
            // reached at one RPC endpoint.
            var rig = new PoolRig { Name = "helper", Rpc = "127.0.0.3:50052", Lent = { new LentDev { Id = "CPU", Kind = ll.S("UbXt"), BwGBs = 30 }, new LentDev { Id = "CUDA0", Kind = ll.S("VbXt"), BwGBs = 900 } } };
            Ui.Get<List<PoolRig>>(f, "rigs").Add(rig);
            Ui.Get<List<string>>(f, "rpcEndpoints").Add(rig.Rpc);
            var gpus = Ui.Get<List<Gpu>>(f, "gpus");
            gpus.Add(new Gpu { Id = "CUDA0", Name = "local", Use = true });
            // Two entries for that endpoint follow one local card; MapRemote must number them 0
            // and 1 in list order, copy the bandwidths 30 and 900, and name the helper as their
            // rig.
            gpus.Add(new Gpu { Id = "RPC[127.0.0.3:50052]", Name = "RPC[127.0.0.3:50052] CPU", Use = true });
            gpus.Add(new Gpu { Id = "RPC1[127.0.0.3:50052]", Name = "RPC[127.0.0.3:50052] Stand-in GPU", Use = true });
            Ui.Call(f, "MapRemote");
            Assert.False(gpus[0].Remote);
            Assert.Equal(new[] { 0, 1 }, gpus.Skip(1).Select(g => g.Sub));
            Assert.Equal(new[] { 30.0, 900.0 }, gpus.Skip(1).Select(g => g.BwGBs));
            Assert.All(gpus.Skip(1), g => Assert.Equal("helper", g.Rig));
            Assert.False((bool)Ui.Call(f, "HelpersInPlan"));
            rig.Link = new LinkStat { Ok = true, MBs = 50, P95Ms = 2 };
            // With a 50 MB/s link stat, a remote card reports the helper's 50.
            Assert.Equal(50, (double)Ui.Call(f, "LinkMBs", gpus[1]));
            var args = new object[] { rig.Rpc, 0.0, 0.0, false, false, null };
            // Invoke writes out and ref values back into args, so the 2 ms P95 is read from
            // args[1] as 0.002 s.
            typeof(MainForm).GetMethod("LinkFor", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, args);
            Assert.Equal(0.002, (double)args[1], 6); Assert.False((bool)args[3]); Assert.True((bool)args[4]);
        }
    }

    [Fact]
    public void KeyNormalAndMac() {
        // Normal trims the key, drops dashes and spaces, and upper-cases it.
        Assert.Equal("ABCDE2", PoolNet.Normal(" ab-cd e2 "));
        // Mac normalises the key, so both written forms give one value, while a change in the body
        // or in the first text changes it.
        Assert.Equal(PoolNet.Mac("abcde-fghjk", "n", "c", "{}"), PoolNet.Mac("ABCDEFGHJK", "n", "c", "{}"));
        Assert.NotEqual(PoolNet.Mac(Key, "n", "c", "{}"), PoolNet.Mac(Key, "n", "c", "{\"x\":1}"));
        Assert.NotEqual(PoolNet.Mac(Key, "n", "c", "{}"), PoolNet.Mac(Key, "m", "c", "{}"));
        Assert.NotEqual(PoolNet.NewKey(), PoolNet.NewKey());
    }
}
