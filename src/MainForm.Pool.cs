// The pool's MainForm members: the start of the pool's services, links to the helpers, the helper's file lookups and rpc-server's cache.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm : Form {
    // The pool at start: the program's hash, the NICs, the key and name caches, the remembered rigs, the mode.
    void StartServices() {
        ComputeAppSha();
        tPoolKey.TextChanged += (s, e) => KeepPoolCaches(); tRigName.TextChanged += (s, e) => KeepPoolCaches(); KeepPoolCaches();
        LoadNics();
        if (!string.IsNullOrEmpty(savedRigs)) RestoreRigs(savedRigs);
        SetMode(true);
    }
    void StartHelper() { StartServices(); }
    // Nothing more to start: no caller or name asks for more than StartServices does.
    void StartPoolClasses() { }
    void StartPoolRpcProxies() { }
    void PriorEnsure() { }
    void ClientHello() { }
    bool HelpersInPlan() { return Plan.Any(x => IsHelperLoc(x.CoreAt) || x.Experts > 0 && IsHelperLoc(x.ExpAt)) || IsHelperLoc(OutputLoc()); }
    bool IsWifi(PoolNet.Nic n) { return n != null && n.Wifi; }
    // The link to a helper's rpc endpoint: latency (s), bytes/s, and whether it is fast or worth a warning.
    void LinkFor(string host, out double lat, out double bps, out bool fast, out bool warn, out string why) {
        PoolRig r = rigs.FirstOrDefault(x => x.Rpc == host);
        lat = r != null && r.Link != null && r.Link.Ok ? r.Link.P95Ms / 1000 : 0.0005;
        bps = LinkMBs(gpus.FirstOrDefault(g => g.Remote && g.Host == host)) * 1048576;
        bool wifi = r != null && (r.Wifi || r.Link != null && r.Link.AnyWifi), jit = r != null && r.Link != null && r.Link.Jittery;
        fast = !wifi && bps * 8 >= 1e9;
        warn = !fast || jit;
        why = (r != null ? r.Name : host) + (wifi ? ": Wi-Fi" : !fast ? ": under 1 Gbit/s" : jit ? ": jittery" : string.Empty);
    }
    // MB/s to the helper holding g: measured, else its NIC's speed, else 1 Gbit/s.
    double LinkMBs(Gpu g) {
        PoolRig r = g == null ? null : rigs.FirstOrDefault(x => x.Rpc == g.Host);
        if (r != null && r.Link != null && r.Link.Ok && r.Link.MBs > 0) return r.Link.MBs;
        if (r != null && r.LinkBps > 0) return r.LinkBps / 8.0 / 1048576;
        return 1e9 / 8 / 1048576;
    }
    // Copies a tensor's bytes into rpc-server's cache under their 64-bit FNV-1a hash (its file name) and returns that name.
    string HashCopy(TensorInfo t, string dir) {
        var buf = new byte[1 << 20]; ulong h = 14695981039346656037UL;
        string tmp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".part");
        using (var fs = new FileStream(t.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
        using (var o = new FileStream(tmp, FileMode.Create)) {
            fs.Position = t.Offset;
            for (long left = t.NBytes; left > 0; ) {
                int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left)); if (n <= 0) throw new EndOfStreamException(t.File + ": " + t.Name + " is cut short");
                for (int i = 0; i < n; i++) { h ^= buf[i]; h *= 1099511628211UL; }
                o.Write(buf, 0, n); left -= n;
            }
        }
        string name = h.ToString("x16"), dst = Path.Combine(dir, name);
        if (File.Exists(dst) && new FileInfo(dst).Length == t.NBytes) File.Delete(tmp); else { if (File.Exists(dst)) File.Delete(dst); File.Move(tmp, dst); }
        return name;
    }
    // A file the master names, found the way HashLocal finds it (library, model folder, library subfolders); null when absent.
    string FindLibFile(string path) {
        if (string.IsNullOrEmpty(path) || path.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || path.Contains("..")) return null;
        string lib, dir;
        lock (snapLock) { lib = snapLibrary; dir = snapModelDir; }
        string hit = new[] { lib, dir }.Where(d => !string.IsNullOrEmpty(d)).Select(d => Path.Combine(d, path)).FirstOrDefault(File.Exists);
        if (hit == null && !string.IsNullOrEmpty(lib) && Directory.Exists(lib)) try { hit = Directory.GetFiles(lib, path, SearchOption.AllDirectories).FirstOrDefault(); } catch { }
        return hit;
    }
    // rpc-server's cache folder: $LLAMA_CACHE/rpc, else the user's cache folder's llama.cpp/rpc.
    string RpcCacheDir() {
        string c = Environment.GetEnvironmentVariable("LLAMA_CACHE");
        if (string.IsNullOrEmpty(c)) {
            string b = Os.Win ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            if (string.IsNullOrEmpty(b)) b = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
            c = Path.Combine(b, "llama.cpp");
        }
        return Path.Combine(c, "rpc");
    }
}
