// PTools: open a web page, run a tool and read what it prints.
using System;
using System.Diagnostics;

static class PTools
{
    public static void Open(string url) { try { Process.Start(url); } catch { try { if (!Os.Win) Process.Start("xdg-open", url); } catch { } } }

    // What the tool prints on its standard output; "" when it cannot run; killed after timeoutMs.
    public static string Run(string file, string args, int timeoutMs)
    {
        try
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
            {
                var o = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return string.Empty; }
                return o.Result;
            }
        }
        catch { return string.Empty; }
    }
}
