// ROCm runtime for AMD builds of the model server: whether it is needed, where it is, and its environment.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Rocm
{
    // An AMD (HIP) build of the server carries a ggml-hip library beside it.
    public static bool Needed(string llamaDir)
    {
        try { return Directory.Exists(llamaDir) && Directory.GetFiles(llamaDir).Any(f => Path.GetFileName(f).ToLowerInvariant().Contains("ggml-hip")); }
        catch { return false; }
    }

    // The ROCm bin folder: beside the server, from ROCM_PATH / HIP_PATH, or the usual install folders; null when none.
    public static string Find(string llamaDir)
    {
        try { if (Directory.GetFiles(llamaDir, "*amdhip64*").Length > 0) return llamaDir; } catch { }
        var roots = new[] { Environment.GetEnvironmentVariable("ROCM_PATH"), Environment.GetEnvironmentVariable("HIP_PATH"), Os.Win ? @"C:\Program Files\AMD\ROCm" : "/opt/rocm" }.ToList();
        try { if (!Os.Win && Directory.Exists("/opt")) roots.AddRange(Directory.GetDirectories("/opt", "rocm-*").OrderByDescending(x => x)); } catch { }
        if (Os.Win) try { roots.AddRange(Directory.GetDirectories(@"C:\Program Files\AMD\ROCm").OrderByDescending(x => x)); } catch { }
        foreach (string r in roots.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x)))
        {
            string bin = Path.Combine(r, "bin");
            if (File.Exists(Path.Combine(bin, Os.Win ? "hipInfo.exe" : "hipconfig")) || Directory.Exists(Path.Combine(r, "lib")) && Directory.GetFiles(Path.Combine(r, "lib"), "libamdhip64*").Length > 0) return bin;
        }
        return null;
    }

    // Lets a started program find the ROCm libraries.
    public static void Apply(ProcessStartInfo psi, string bin)
    {
        if (string.IsNullOrEmpty(bin)) return;
        string root = Path.GetFileName(bin.TrimEnd('/', '\\')).Equals("bin", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(bin.TrimEnd('/', '\\')) : bin;
        Os.Libs(psi, Os.Win ? Path.Combine(root, "bin") : Path.Combine(root, "lib"));
        psi.EnvironmentVariables["ROCM_PATH"] = psi.EnvironmentVariables["HIP_PATH"] = root;
    }
}
