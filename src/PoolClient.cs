// The pool's client side: commands to a rig's agent, discovery and link tests.
// The wire: length-prefixed (4 bytes, big-endian) UTF-8 JSON frames. The agent greets with a nonce; the
// request carries the command, its arguments as JSON and an HMAC of nonce, command and arguments under
// the normalised pool key; the reply carries data or an error text.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

static class PoolClient {
    public const int MaxFrame = 32 << 20;

    public static string Call(string ip, int port, string key, string cmd, object args, int ms, byte[] raw = null) {
        Dictionary<string, object> rep;
        try {
            using (var c = new TcpClient()) {
                var ar = c.BeginConnect(ip, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(Math.Min(ms, 5000))) throw new IOException("timed out");
                c.EndConnect(ar);
                c.ReceiveTimeout = c.SendTimeout = ms;
                var s = c.GetStream();
                string nonce = PoolNet.S(PoolNet.Parse(Read(s)), "nonce"), a = args == null ? "{}" : PoolNet.Json(args);
                Write(s, PoolNet.Json(new Dictionary<string, object> { { "cmd", cmd }, { "args", a }, { "mac", PoolNet.Mac(key, nonce, cmd, a) } }));
                if (raw != null) { s.Write(raw, 0, raw.Length); s.Flush(); }
                rep = PoolNet.Parse(Read(s));
            }
        } catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) {
            throw new Exception(ll.S("XIqY6jBCc7LY") + " (" + ip + ":" + port + ": " + e.Message + ")");
        }
        if (rep == null) throw new Exception("bad reply from " + ip + ":" + port);
        if (PoolNet.S(rep, "ok") != "True") throw new Exception(PoolNet.S(rep, "error"));
        return PoolNet.S(rep, "data");
    }

    internal static string Read(Stream s) {
        var h = ReadN(s, 4); int n = h[0] << 24 | h[1] << 16 | h[2] << 8 | h[3];
        if (n < 0 || n > MaxFrame) throw new IOException("frame of " + n + " bytes is over the limit");
        return Encoding.UTF8.GetString(ReadN(s, n));
    }
    internal static byte[] ReadN(Stream s, int n) {
        var b = new byte[n]; int got = 0;
        while (got < n) { int k = s.Read(b, got, n - got); if (k <= 0) throw new IOException("connection closed"); got += k; }
        return b;
    }
    internal static void Write(Stream s, string json) {
        var b = Encoding.UTF8.GetBytes(json);
        if (b.Length > MaxFrame) throw new IOException("frame of " + b.Length + " bytes is over the limit");
        var h = new byte[] { (byte)(b.Length >> 24), (byte)(b.Length >> 16), (byte)(b.Length >> 8), (byte)b.Length };
        s.Write(h, 0, 4); s.Write(b, 0, b.Length); s.Flush();
    }
    internal static string Nonce() { var b = new byte[16]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return BitConverter.ToString(b).Replace("-", string.Empty); }

    // Asks the targets (broadcast or single addresses) who runs an agent; a rig proves it holds the same key.
    public static List<RigFound> Discover(string key, int ms, IPAddress[] targets, int port) {
        var found = new List<RigFound>();
        string nonce = Nonce();
        var q = Encoding.UTF8.GetBytes(PoolNet.Json(new Dictionary<string, object> { { "q", "pool" }, { "nonce", nonce } }));
        using (var u = new UdpClient(0) { EnableBroadcast = true }) {
            foreach (var t in targets) try { u.Send(q, q.Length, new IPEndPoint(t, port)); } catch { }
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) {
                u.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
                IPEndPoint from = null; byte[] b;
                try { b = u.Receive(ref from); } catch (SocketException) { break; }
                Dictionary<string, object> d; try { d = PoolNet.Parse(Encoding.UTF8.GetString(b)); } catch { continue; }
                if (d == null || PoolNet.S(d, "q") != "pool-here") continue;
                string ip = PoolNet.S(d, "ip"), name = PoolNet.S(d, "name"), p = PoolNet.S(d, "port");
                var f = new RigFound { Ip = ip == string.Empty || ip == "0.0.0.0" ? from.Address.ToString() : ip, Name = name, AppSha = PoolNet.S(d, "sha"), Ver = PoolNet.S(d, "ver"), Port = (int)PoolNet.L(d, "port"),
                    Trusted = PoolNet.Normal(key).Length >= 20 && PoolNet.Same(PoolNet.S(d, "proof"), PoolNet.Mac(key, nonce, name, ip, p)) };
                if (!found.Any(x => x.Ip == f.Ip && x.Port == f.Port)) found.Add(f);
            }
        }
        return found;
    }

    // Round trips to the agent (latency) and, unless quick, uploads of a few MiB sent raw after the frame (bandwidth toward the rig).
    public static LinkStat LinkTest(string ip, int port, string key, bool quick) {
        var ls = new LinkStat { Quick = quick };
        try {
            var st = PoolNet.Parse(Call(ip, port, key, ll.S("YZHZ/ytC"), null, 8000));
            ls.AnyWifi = PoolNet.S(st, ll.S("ZYze4g==")) == "True";
            var ms = new List<double>();
            for (int i = 0; i < (quick ? 5 : 9); i++) { var sw = Stopwatch.StartNew(); Call(ip, port, key, "link", null, 8000); ms.Add(sw.Elapsed.TotalMilliseconds); }
            ms.Sort();
            ls.P95Ms = ms[(int)Math.Ceiling(ms.Count * 0.95) - 1];
            ls.Jittery = ls.P95Ms > 2 * ms[ms.Count / 2] + 1;
            if (!quick) {
                var pad = new byte[4 << 20]; double best = double.MaxValue;
                for (int i = 0; i < 3; i++) { var sw = Stopwatch.StartNew(); Call(ip, port, key, "link", new Dictionary<string, object> { { "bytes", pad.Length } }, 30000, pad); best = Math.Min(best, sw.Elapsed.TotalSeconds); }
                ls.MBs = pad.Length / 1048576.0 / Math.Max(1e-6, best);
            }
            ls.Ok = true;
            ls.Short = (quick ? string.Empty : ls.MBs.ToString("0") + " MB/s, ") + "p95 " + ls.P95Ms.ToString("0.0") + " ms" + (ls.AnyWifi ? ", Wi-Fi" : string.Empty) + (ls.Jittery ? ", jittery" : string.Empty);
        } catch (Exception e) { ls.Ok = false; ls.Error = e.Message; ls.Short = "failed: " + e.Message; }
        return ls;
    }
}
