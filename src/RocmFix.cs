// RocmFix: check, apply and undo the ROCm fix for a server build (Windows).
using System;
using System.Drawing;

static class RocmFix
{
    public static void UndoBuild(string buildDir, Action<string, Color> log) { throw new NotSupportedException("RocmFix.UndoBuild"); }
}
