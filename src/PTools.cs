// PTools: open a web page, run a tool and read what it prints.
using System;
using System.Diagnostics;

static class PTools
{
    public static void Open(string url) { try { Process.Start(url); } catch { try { if (!Os.Win) Process.Start("xdg-open", url); } catch { } } }

    // What the tool prints; "" when it cannot run; killed after timeoutMs.
    public static string Run(string file, string args, int timeoutMs) { return Hw.Shell(file, args, null, timeoutMs); }
}
