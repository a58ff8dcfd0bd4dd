// RocmFix: check, apply and undo the ROCm fix for a server build (Windows): the ROCm runtime's libraries and rocBLAS kernels copied beside the build.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

static class RocmFix
{
    static readonly string[] Libs = { "amdhip64*.dll", "amd_comgr*.dll", "hiprtc*.dll", "rocblas.dll", "hipblas*.dll" };
    static readonly string[] Kernels = { Path.Combine("rocblas", "library"), Path.Combine("hipblaslt", "library") };
    const string Backup = "rocm-fix-backup", Copied = "copied.txt";

    static string Bin(string run) { string b = Path.Combine(run, "bin"); return Directory.Exists(b) ? b : run; }

    static bool Dirs(string run, string build, Action<string, Color> log)
    {
        if (run == string.Empty || !Directory.Exists(run)) { log("Set the ROCm runtime folder first.", Th.Warn); return false; }
        if (build == string.Empty || !Directory.Exists(build)) { log("Set the server build folder first.", Th.Warn); return false; }
        return true;
    }

    // What the runtime offers, what the build has, and whether the rocBLAS kernels cover each AMD card.
    public static void Check(string run, string build, List<GpuEntry> cards, Action<string, Color> log)
    {
        if (!Dirs(run, build, log)) return;
        string bin = Bin(run);
        if (!Rocm.Needed(build)) log("The build in " + build + " is not an AMD (HIP) build.", Th.Warn);
        foreach (string pat in Libs)
        {
            var have = Directory.GetFiles(bin, pat).Select(Path.GetFileName).ToList();
            var there = Directory.GetFiles(build, pat).Select(Path.GetFileName).ToList();
            if (have.Count == 0) { log(pat + ": not in the runtime.", there.Count > 0 ? Th.Muted : Th.Bad); continue; }
            var differ = have.Where(f => !File.Exists(Path.Combine(build, f)) || new FileInfo(Path.Combine(build, f)).Length != new FileInfo(Path.Combine(bin, f)).Length).ToList();
            log(pat + ": " + (differ.Count == 0 ? "the build has the runtime's." : string.Join(", ", differ.ToArray()) + " missing or different in the build."), differ.Count == 0 ? Th.Good : Th.Warn);
        }
        string lib = Path.Combine(bin, Kernels[0]);
        foreach (GpuEntry g in cards.Where(c => c.VendorId == 0x1002))
        {
            string gfx = LlamaBuild.Gfx(g.Name);
            if (gfx == string.Empty) { log(g.Name + ": its gfx target is not known.", Th.Muted); continue; }
            bool ok = Directory.Exists(lib) && Directory.GetFiles(lib, "*" + gfx + "*").Length > 0;
            log(g.Name + " (" + gfx + "): " + (ok ? "the runtime has rocBLAS kernels for it." : "no rocBLAS kernels for it in " + lib + "."), ok ? Th.Good : Th.Bad);
        }
        if (File.Exists(Path.Combine(build, Backup, Copied))) log("The fix is applied to this build (undo puts it back).", Th.Muted);
    }

    // Copies the runtime's libraries and kernels beside the build; files it replaces are kept for undo.
    public static void Apply(string run, string build, Action<string, Color> log)
    {
        if (!Dirs(run, build, log)) return;
        string bin = Bin(run), back = Path.Combine(build, Backup);
        Directory.CreateDirectory(back);
        var copied = new List<string>();
        var files = Libs.SelectMany(p => Directory.GetFiles(bin, p)).Select(f => f.Substring(bin.Length).TrimStart(Path.DirectorySeparatorChar)).ToList();
        foreach (string k in Kernels) if (Directory.Exists(Path.Combine(bin, k)))
            files.AddRange(Directory.GetFiles(Path.Combine(bin, k), "*", SearchOption.AllDirectories).Select(f => f.Substring(bin.Length).TrimStart(Path.DirectorySeparatorChar)));
        if (files.Count == 0) { log("The runtime folder holds no ROCm libraries.", Th.Bad); return; }
        foreach (string rel in files)
        {
            string to = Path.Combine(build, rel), keep = Path.Combine(back, rel);
            if (File.Exists(to) && !File.Exists(keep)) { Directory.CreateDirectory(Path.GetDirectoryName(keep)); File.Copy(to, keep); }
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(Path.Combine(bin, rel), to, true);
            copied.Add(rel);
        }
        File.AppendAllLines(Path.Combine(back, Copied), copied);
        log(copied.Count + " ROCm files copied into " + build + ".", Th.Good);
    }

    // Takes out what the fix copied and puts back what it replaced.
    public static void UndoBuild(string buildDir, Action<string, Color> log)
    {
        string back = Path.Combine(buildDir, Backup), list = Path.Combine(back, Copied);
        if (buildDir == string.Empty || !File.Exists(list)) { log("The fix is not applied to this build.", Th.Warn); return; }
        foreach (string rel in File.ReadAllLines(list).Distinct()) try { File.Delete(Path.Combine(buildDir, rel)); } catch { }
        File.Delete(list);
        int n = 0;
        foreach (string f in Directory.GetFiles(back, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(buildDir, f.Substring(back.Length).TrimStart(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to, true); n++;
        }
        Directory.Delete(back, true);
        log("The fix is undone; " + n + " replaced files put back.", Th.Good);
    }
}
