// This computer: memory, cores, card bandwidth, and running a tool for its output.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

static class Hw
{
    [StructLayout(LayoutKind.Sequential)]
    class MemStatus { public uint Length = 64, Load; public ulong Total, Avail, PageTotal, PageAvail, VirtTotal, VirtAvail, ExtAvail; }
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx([In, Out] MemStatus m);

    // Total and available RAM in GB: /proc/meminfo on Linux, GlobalMemoryStatusEx on Windows.
    public static void Ram(out double total, out double free)
    {
        total = free = 0;
        try
        {
            if (Os.Win) { var m = new MemStatus(); if (GlobalMemoryStatusEx(m)) { total = m.Total / 1073741824.0; free = m.Avail / 1073741824.0; } return; }
            total = MemInfo("MemTotal"); free = MemInfo("MemAvailable");
        }
        catch { }
    }

    // The page file (Windows) or swap (Linux) in GB.
    public static double PageFile()
    {
        try
        {
            if (Os.Win) { var m = new MemStatus(); return GlobalMemoryStatusEx(m) ? Math.Max(0, (double)m.PageTotal - m.Total) / 1073741824.0 : 0; }
            return MemInfo("SwapTotal");
        }
        catch { return 0; }
    }

    // One /proc/meminfo figure in GB.
    static double MemInfo(string key)
    {
        foreach (string l in File.ReadAllLines("/proc/meminfo"))
        {
            string[] p = l.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length > 1 && p[0] == key) return long.Parse(p[1]) / 1048576.0;
        }
        return 0;
    }

    // Physical cores: distinct (package, core) pairs in /proc/cpuinfo; else half the logical processors.
    public static int PhysicalCores()
    {
        try
        {
            if (!Os.Win)
            {
                string phys = "0"; var cores = new System.Collections.Generic.HashSet<string>();
                foreach (string l in File.ReadAllLines("/proc/cpuinfo"))
                {
                    int c = l.IndexOf(':'); if (c < 0) continue;
                    string k = l.Substring(0, c).Trim(), v = l.Substring(c + 1).Trim();
                    if (k == "physical id") phys = v;
                    if (k == "core id") cores.Add(phys + "/" + v);
                }
                if (cores.Count > 0) return cores.Count;
            }
        }
        catch { }
        return Math.Max(1, Environment.ProcessorCount / 2);
    }

    // Memory bandwidth of a card in GB/s by its name; a middling guess for unknown cards (the grid lets the user set it).
    static readonly string[] BwCards = { "H200", "H100", "A100", "MI300", "MI250", "5090", "4090", "3090", "7900 XTX", "7900 XT", "5080", "4080", "3080", "A6000", "6900", "6800", "5070", "4070", "3070", "4060", "3060", "V100", "P40", "T4" };
    static readonly double[] BwGbs = { 4800, 3350, 1555, 5300, 1600, 1792, 1008, 936, 960, 800, 960, 717, 760, 768, 512, 512, 672, 504, 448, 272, 360, 900, 346, 320 };
    public static double GpuBandwidth(string name)
    {
        string n = (name ?? string.Empty).ToUpperInvariant();
        for (int i = 0; i < BwCards.Length; i++) if (n.Contains(BwCards[i])) return BwGbs[i];
        return 300;
    }

    // Runs a program (no shell) and returns its output and error text; killed after timeoutMs; "" when it cannot run.
    public static string Shell(string exe, string args, string dir, int timeoutMs, string rocmBin = null)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args ?? string.Empty) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            if (!string.IsNullOrEmpty(dir)) { psi.WorkingDirectory = dir; Os.Libs(psi, dir); }
            if (rocmBin != null) Rocm.Apply(psi, rocmBin);
            var sb = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.OutputDataReceived += add; p.ErrorDataReceived += add;
                p.Start(); p.StandardInput.Close();
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                if (p.WaitForExit(timeoutMs)) p.WaitForExit();   // and the output read to its end
                else { try { p.Kill(); } catch { } p.WaitForExit(2000); }
            }
            lock (sb) return sb.ToString();
        }
        catch { return string.Empty; }
    }
}
