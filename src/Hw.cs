// This computer: memory, cores, card bandwidth, and running a tool for its output.
using System;

static class Hw
{
    public static void Ram(out double total, out double free) { throw new NotSupportedException("Hw.Ram"); }
    public static int PhysicalCores() { throw new NotSupportedException("Hw.PhysicalCores"); }
    public static double GpuBandwidth(string name) { throw new NotSupportedException("Hw.GpuBandwidth"); }
    public static string Shell(string exe, string args, string dir, int timeoutMs, string rocmBin = null) { throw new NotSupportedException("Hw.Shell"); }
}
