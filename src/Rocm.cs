// ROCm runtime for AMD builds of the model server: whether it is needed, where it is, and its environment.
using System;
using System.Diagnostics;

static class Rocm
{
    public static bool Needed(string llamaDir) { throw new NotSupportedException("Rocm.Needed"); }
    public static string Find(string llamaDir) { throw new NotSupportedException("Rocm.Find"); }
    public static void Apply(ProcessStartInfo psi, string bin) { throw new NotSupportedException("Rocm.Apply"); }
}
