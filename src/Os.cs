// What differs between Windows and the other systems: program names, library paths, quoting, opening folders and terminals.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

static class Os {
    public static readonly bool Win = Environment.OSVersion.Platform == PlatformID.Win32NT;

    public static string Exe(string name) { return Win ? name + ".exe" : name; }

    // A started program finds the libraries beside it.
    public static void Libs(ProcessStartInfo psi, string dir) {
        string v = Win ? "PATH" : "LD_LIBRARY_PATH", old = Environment.GetEnvironmentVariable(v) ?? "";
        psi.EnvironmentVariables[v] = old == "" ? dir : dir + Path.PathSeparator + old;
    }

    public static string Q(string s) {
        if (Win) return "\"" + Regex.Replace(s, "(\\\\*)(\"|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value == "\"" ? "\\\"" : "")) + "\"";
        return "'" + s.Replace("'", "'\\''") + "'";
    }

    public static void Open(string dir) {
        try { Process.Start(Win ? new ProcessStartInfo("explorer.exe", Q(dir)) : new ProcessStartInfo("xdg-open", Q(dir)) { UseShellExecute = false }); } catch { }
    }

    // Runs a script in a new terminal window; false when there is none.
    public static bool Terminal(string script, string dir) {
        try {
            if (Win) { Process.Start(new ProcessStartInfo("cmd.exe", "/k " + Q(script)) { WorkingDirectory = dir, UseShellExecute = true }); return true; }
            string paths = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string t in new[] { "x-terminal-emulator", "gnome-terminal", "konsole", "xfce4-terminal", "xterm" }) {
                if (!paths.Split(':').Any(p => p != "" && File.Exists(Path.Combine(p, t)))) continue;
                Process.Start(new ProcessStartInfo(t, (t == "gnome-terminal" ? "-- " : "-e ") + Q(script)) { WorkingDirectory = dir, UseShellExecute = false });
                return true;
            }
        } catch { }
        return false;
    }
}
