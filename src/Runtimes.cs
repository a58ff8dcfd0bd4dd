// Runtimes: prebuilt server packages: the releases list, which fit this machine, the chosen one, unpacking, hashes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

static class Runtimes
{
    public static string Chosen = string.Empty;

    // Where the releases list is (README: MODELHOST_RELEASES); "" when not set.
    public static string ListUrl { get { return Environment.GetEnvironmentVariable("MODELHOST_RELEASES") ?? string.Empty; } }

    public class Hardware
    {
        public List<string> NvNames = new List<string>(), AmdNames = new List<string>();
        public List<double> NvCc = new List<double>();
        public string Os = string.Empty, Arch = string.Empty;
    }

    public class Package
    {
        public string Name = string.Empty, Use = string.Empty, Backend = string.Empty, Os = string.Empty, Arch = string.Empty, Version = string.Empty, Url = string.Empty, Sha256 = string.Empty, Note = string.Empty;
        public long Size;
        public double MinCc;
        public List<string> Gfx = new List<string>();
    }

    public static Hardware Detect()
    {
        var h = new Hardware { Os = global::Os.Win ? "windows" : Environment.OSVersion.Platform == PlatformID.MacOSX ? "macos" : "linux", Arch = Environment.Is64BitOperatingSystem ? "x64" : "x86" };
        foreach (GpuEntry g in GpuEntry.Find(null))
            if (g.VendorId == 0x10de) { h.NvNames.Add(g.Name); h.NvCc.Add(g.Cc); }
            else if (g.VendorId == 0x1002) h.AmdNames.Add(g.Name);
        return h;
    }

    // The releases list: {"packages":[{name, use (server|prism|rocm), backend (cpu|cuda|vulkan|hip), os, arch, version, url, size, sha256, min_cc, gfx:[…], note}]};
    // a package url may be relative to the list's address.
    public static List<Package> List(string url)
    {
        string json; using (var w = new WebClient()) json = w.DownloadString(url);
        var root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
        var arr = root != null && root.ContainsKey("packages") ? root["packages"] as object[] : null;
        var list = new List<Package>();
        if (arr == null) return list;
        Func<Dictionary<string, object>, string, string> s = (d, k) => d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k], System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        foreach (var d in arr.OfType<Dictionary<string, object>>())
        {
            var p = new Package { Name = s(d, "name"), Use = s(d, "use"), Backend = s(d, "backend"), Os = s(d, "os"), Arch = s(d, "arch"), Version = s(d, "version"), Sha256 = s(d, "sha256").ToLowerInvariant(), Note = s(d, "note") };
            if (p.Name == string.Empty || s(d, "url") == string.Empty) continue;
            p.Url = new Uri(new Uri(url), s(d, "url")).ToString();
            long.TryParse(s(d, "size"), out p.Size);
            double.TryParse(s(d, "min_cc"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out p.MinCc);
            if (d.ContainsKey("gfx") && d["gfx"] is object[]) p.Gfx = ((object[])d["gfx"]).Select(x => Convert.ToString(x)).ToList();
            if (p.Use == string.Empty) p.Use = "server";
            list.Add(p);
        }
        return list;
    }

    // Why a package does not fit this machine, or null when it does.
    public static string Misfit(Package p, Hardware h)
    {
        if (p.Os != string.Empty && p.Os != h.Os) return "for " + p.Os;
        if (p.Arch != string.Empty && p.Arch != h.Arch) return "for " + p.Arch;
        if (p.Backend == "cuda" && h.NvNames.Count == 0) return "needs an NVIDIA card";
        if (p.Backend == "cuda" && p.MinCc > 0 && h.NvCc.Any(c => c > 0 && c < p.MinCc)) return "needs compute capability " + p.MinCc.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (p.Backend == "hip" && h.AmdNames.Count == 0) return "needs an AMD card";
        if (p.Backend == "hip" && p.Gfx.Count > 0 && !h.AmdNames.Select(LlamaBuild.Gfx).Any(g => p.Gfx.Contains(g))) return "not built for this AMD card";
        if (p.Backend == "vulkan" && h.NvNames.Count + h.AmdNames.Count == 0) return "needs a GPU";
        return null;
    }

    // Unpacks a zip archive into dir (entries that would land outside it are skipped); the count of files written.
    public static int ExtractZip(string zip, string dir)
    {
        int n = 0;
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var exec = new List<string>();
        using (ZipArchive a = ZipFile.OpenRead(zip))
            foreach (ZipArchiveEntry e in a.Entries)
            {
                string p = Path.GetFullPath(Path.Combine(root, e.FullName.Replace('\\', '/').TrimStart('/')));
                if (!p.StartsWith(root)) continue;
                if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) { Directory.CreateDirectory(p); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                e.ExtractToFile(p, true);
                if (((e.ExternalAttributes >> 16) & 0x49) != 0) exec.Add(p);
                n++;
            }
        if (!global::Os.Win && exec.Count > 0)
            try { using (var c = Process.Start(new ProcessStartInfo("chmod", "+x " + string.Join(" ", exec.Select(global::Os.Q).ToArray())) { UseShellExecute = false })) c.WaitForExit(); } catch { }
        return n;
    }

    public static string Sha256(string path) { return PoolNet.FileSha256(path); }
}
