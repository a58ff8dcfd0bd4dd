/*
 * Runs a small HTTP server over raw TCP that forwards JSON requests to one of several worker
 * delegates. Start opens the listener and starts Loop on a background thread, and Loop gives each
 * accepted connection its own Handle thread. Handle reads the request line, headers and a
 * Content-Length body, checks an authorization header when ApiKey returns a non-empty key, and
 * then either lists the targets or forwards the body. The target is picked by matching the
 * request's model against prefixed labels, and otherwise by a round-robin counter shared by all
 * handler threads.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Text;

// локальный роутер пула
internal class PoolRouter
{
    /// <summary>
    /// Called once per request; a null or empty result turns off the authorization check.
    /// </summary>
    public Func<string> ApiKey;
    /// <summary>
    /// Read once per request, so changes to the list apply from the next request on.
    /// </summary>
    public Func<List<KeyValuePair<string, Func<string, string>>>> Targets; // (workerLabel, invoke(body)->json)
    public Action<string> Log = delegate { };
    /// <summary>
    /// next is the round-robin counter, incremented atomically because many handler threads share
    /// it.
    /// </summary>
    TcpListener tcp; volatile bool run; int next;
    public bool Running { get { return run; } }
    public void Start(string ip, int port)
    {
        // A malformed ip throws before run is set, so Loop never starts.
        tcp = new TcpListener(IPAddress.Parse(ip), port); tcp.Start(); run = true;
        new Thread(Loop) { IsBackground = true, Name = ll.S("YorX53NDa6LeGCI=") }.Start();
    }
    /// <summary>
    /// Stopping the listener makes the blocking accept throw, and with run already false Loop then
    /// exits instead of retrying.
    /// </summary>
    public void Stop() { run = false; try { tcp.Stop(); } catch { } }
    void Loop()
    {
        while (run)
        {
            TcpClient c;
            try { c = tcp.AcceptTcpClient(); } catch { if (!run) break; continue; }
            new Thread(() => Handle(c)) { IsBackground = true }.Start();
        }
    }
    /// <summary>
    /// Reads one byte at a time so no body bytes are consumed past the line end, drops CR, and
    /// casts each byte straight to char; end of stream yields an empty string, which also ends the
    /// header loop.
    /// </summary>
    static string ReadLineBytes(Stream s)
    {
        var sb = new StringBuilder(); int b;
        while ((b = s.ReadByte()) >= 0) { if (b == 10) break; if (b != 13) sb.Append((char)b); if (sb.Length > 65536) break; }
        return sb.ToString();
    }
    void Send(Stream s, int code, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var hdr = Encoding.ASCII.GetBytes(ll.S("WrHs23EAKuaK") + code + (code == 200 ? ll.S("Mqrz") : ll.S("MqDK+TFD")) + ll.S("H+/75DBFYbneUARahqymTyNlmNfnAlVzs8LufEyKo/F/T1uE0OUBWX7w/OY4ToinmFU=") + body.Length + ll.S("H+/75DBfYbTeFD9NzOn/Ay1mjbaEbD4="));
        s.Write(hdr, 0, hdr.Length); s.Write(body, 0, body.Length); s.Flush();
    }
    static string Err(string m) { return PoolNet.Json(new Dictionary<string, object> { { ll.S(""), new Dictionary<string, object> { { ll.S("f4DL+D9WYQ=="), m }, { ll.S(""), ll.S("YorX5wFDa6LeGCI=") } } } }); }
    void Handle(TcpClient c)
    {
        using (c)
        {
            try
            {
                // A read that times out after 30 seconds throws into the outer catch, which only
                // logs it and sends no response.
                c.ReceiveTimeout = 30000;
                var s = c.GetStream();
                var first = ReadLineBytes(s).Split(' ');
                if (first.Length < 2) return;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string line;
                // Lines without a colon or starting with one are skipped, and a repeated header
                // keeps its last value.
                while ((line = ReadLineBytes(s)) != string.Empty)
                {
                    var p = line.IndexOf(':'); if (p > 0) headers[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
                }
                var key = ApiKey();
                if (!string.IsNullOrEmpty(key))
                {
                    string auth; headers.TryGetValue(ll.S(""), out auth);
                    if (!PoolNet.Same(auth ?? string.Empty, ll.S("UIDZ+TtDJA==") + key)) { Send(s, 401, Err(ll.S(""))); return; }
                }
                // A missing, non-numeric or negative length gives an empty body, and lengths are
                // capped at 32 << 20 = 33,554,432 bytes.
                int len = 0; string cl; if (headers.TryGetValue(ll.S(""), out cl)) int.TryParse(cl, out len);
                var body = new byte[Math.Max(0, Math.Min(len, 32 << 20))];
                int got = 0;
                // If the stream ends early, only the got bytes that arrived are decoded below.
                while (got < body.Length) { int n = s.Read(body, got, body.Length - got); if (n <= 0) break; got += n; }
                var targets = Targets();
                var method = first[0]; var path = first[1].Split('?')[0];
                if (method == ll.S("VaDs") && path == ll.S(""))
                { Send(s, 200, PoolNet.Json(new Dictionary<string, object> { { ll.S("fYfS7j1F"), ll.S("fozL/w==") }, { ll.S("doTM6g=="), targets.Select(t => new Dictionary<string, object> { { ll.S("e4E="), ll.S("YIzfsQ==") + t.Key }, { ll.S("fYfS7j1F"), ll.S("") }, { ll.S("fZLW7jpuZq4="), ll.S("YorX5w==") } }).ToArray() } })); return; }
                if (method != ll.S("") || !(path == ll.S("") || path == ll.S("PZOJpD1eaafGGCRKmafv"))) { Send(s, 404, Err(ll.S(""))); return; }
                if (targets.Count == 0) { Send(s, 503, Err(ll.S(""))); return; }
                // An unparseable body becomes an empty document, so forwarding still proceeds.
                var doc = PoolNet.Parse(Encoding.UTF8.GetString(body, 0, got)) ?? new Dictionary<string, object>();
                var model = PoolNet.S(doc, ll.S(""));
                doc[ll.S("YZHK7j9c")] = false; // streaming не проксируем
                var chosen = model.StartsWith(ll.S("YIzfsQ==")) ? targets.FirstOrDefault(t => (ll.S("YIzfsQ==") + t.Key).Equals(model, StringComparison.OrdinalIgnoreCase)) : default(KeyValuePair<string, Func<string, string>>);
                // Increment returns 1 on the first call, so with 3 targets the fallback picks
                // indexes 1, 2, 0, 1 and so on.
                if (chosen.Value == null) chosen = targets[Math.Abs(Interlocked.Increment(ref next)) % targets.Count];
                Log(ll.S("U7XxqyxUdaLPDiQD2/e8") + chosen.Key);
                // The worker's string is sent as the 200 body unchanged, and a throwing worker
                // yields a 502 naming its label.
                try { Send(s, 200, chosen.Value(PoolNet.Json(doc))); }
                catch (Exception ex) { Send(s, 502, Err(chosen.Key + ll.S("KMU=") + ex.Message)); }
            }
            catch (Exception ex) { Log(ll.S("") + ex.Message); }
        }
    }
}
