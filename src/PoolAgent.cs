// The pool's agent: answers other rigs on this machine's address and port (TCP), and discovery on the next port (UDP).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class PoolAgent {
    public string BindIp = string.Empty, AppSha = string.Empty, Version = string.Empty;
    public int Port = 47900;
    public Func<string> Key, Name;
    public Action<string> Log;
    public Func<Dictionary<string, object>> Status;
    public Func<string, string, Dictionary<string, object>, Dictionary<string, object>> Control;
    public Func<string, string> Chat, Hash;
    TcpListener tcp; readonly List<UdpClient> udp = new List<UdpClient>(); volatile bool run;

    public void Start() {
        var ip = IPAddress.Parse(BindIp);
        tcp = new TcpListener(ip, Port); tcp.Start(); run = true;
        new Thread(Accept) { IsBackground = true, Name = "pool agent" }.Start();
        // Discovery: the agent's own address answers single asks; broadcasts reach only a socket on any address.
        foreach (var a in ip.Equals(IPAddress.Any) ? new[] { ip } : new[] { ip, IPAddress.Any }) {
            try {
                var u = new UdpClient(); u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                u.Client.Bind(new IPEndPoint(a, Port + 1)); udp.Add(u);
                new Thread(() => Answer(u)) { IsBackground = true, Name = "pool discovery" }.Start();
            } catch (Exception e) { Say("discovery on " + a + ":" + (Port + 1) + " not available: " + e.Message); }
        }
    }
    public void Stop() { run = false; try { if (tcp != null) tcp.Stop(); } catch { } foreach (var u in udp) try { u.Close(); } catch { } udp.Clear(); }

    void Say(string s) { if (Log != null) Log(s); }
    string MyName() { return Name == null ? string.Empty : Name(); }
    string MyKey() { return Key == null ? string.Empty : Key(); }

    void Answer(UdpClient u) {
        while (run) {
            IPEndPoint from = null; byte[] b;
            try { b = u.Receive(ref from); } catch { if (!run) break; continue; }
            try {
                var d = PoolNet.Parse(Encoding.UTF8.GetString(b));
                if (d == null || PoolNet.S(d, "q") != "pool") continue;
                string ip = BindIp == "0.0.0.0" ? string.Empty : BindIp, name = MyName(), port = Port.ToString();
                var r = Encoding.UTF8.GetBytes(PoolNet.Json(new Dictionary<string, object> { { "q", "pool-here" }, { "name", name }, { "ip", ip }, { "port", Port }, { "sha", AppSha }, { "ver", Version },
                    { "proof", PoolNet.Mac(MyKey(), PoolNet.S(d, "nonce"), name, ip, port) } }));
                u.Send(r, r.Length, from);
            } catch { }
        }
    }

    void Accept() {
        while (run) {
            TcpClient c;
            try { c = tcp.AcceptTcpClient(); } catch { if (!run) break; continue; }
            new Thread(() => Serve(c)) { IsBackground = true }.Start();   // a long prime must not hold up the status polls
        }
    }

    void Serve(TcpClient c) {
        using (c) {
            string from = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
            try {
                c.ReceiveTimeout = 30000;
                var s = c.GetStream();
                string nonce = PoolClient.Nonce();
                PoolClient.Write(s, PoolNet.Json(new Dictionary<string, object> { { "nonce", nonce } }));
                var q = PoolNet.Parse(PoolClient.Read(s)) ?? new Dictionary<string, object>();
                string cmd = PoolNet.S(q, "cmd"), a = PoolNet.S(q, "args");
                object reply;
                try { reply = new Dictionary<string, object> { { "ok", true }, { "data", Run(nonce, from, cmd, a, PoolNet.S(q, "mac"), s) } }; }
                catch (Exception e) { reply = new Dictionary<string, object> { { "ok", false }, { "error", e.Message } }; }
                PoolClient.Write(s, PoolNet.Json(reply));
            } catch (Exception e) { Say("agent: " + from + ": " + e.Message); }
        }
    }

    // Checks the request's HMAC, then answers it: status, hash, chat and link tests here, the rest through Control.
    string Run(string nonce, string from, string cmd, string a, string mac, System.IO.Stream s) {
        string key = MyKey();
        if (PoolNet.Normal(key).Length < 20 || !PoolNet.Same(mac, PoolNet.Mac(key, nonce, cmd, a))) {
            Say("refused " + from + ": wrong " + ll.S("YorX535aYa4="));
            throw new Exception(MyName() + ": wrong " + ll.S("YorX535aYa4=") + ", refused");
        }
        var d = PoolNet.Parse(a) ?? new Dictionary<string, object>();
        if (cmd == ll.S("YZHZ/ytC")) return PoolNet.Json(Status());
        if (cmd == ll.S("eoTL4w==")) return PoolNet.Json(new Dictionary<string, object> { { ll.S("YY3ZuWsH"), Hash(PoolNet.S(d, ll.S("dIzU7g=="))) } });
        if (cmd == ll.S("") && d.ContainsKey(ll.S("cIrc8g=="))) return Chat(PoolNet.S(d, ll.S("cIrc8g==")));
        if (cmd == "link") return PoolClient.ReadN(s, (int)PoolNet.L(d, "bytes")).Length.ToString();
        return PoolNet.Json(Control(cmd, from, d));
    }
}
