// BuildTools: where the build tools are (environment, PATH, known folders).
using System;
using System.IO;
using System.Linq;

static class BuildTools
{
    public static string Env(string name) { return Environment.GetEnvironmentVariable(name) ?? string.Empty; }

    // The first of exe on the full PATH, then the candidates; null when none is there. Elsewhere than Windows the name without .exe counts too.
    public static string Find(string exe, string[] candidates)
    {
        var names = Os.Win || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? new[] { exe } : new[] { exe, exe.Substring(0, exe.Length - 4) };
        foreach (string d in FullPath().Split(Path.PathSeparator).Where(x => x.Trim() != string.Empty))
            foreach (string n in names)
                try { string p = Path.Combine(d.Trim().Trim('"'), n); if (File.Exists(p)) return p; } catch { }
        return candidates.FirstOrDefault(File.Exists);
    }

    // This process's PATH and, on Windows, the machine's and the user's as saved now (an installer changes those, not ours).
    public static string FullPath()
    {
        var parts = Env("PATH").Split(Path.PathSeparator).ToList();
        if (Os.Win)
            foreach (var t in new[] { EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.User })
                try { parts.AddRange((Environment.GetEnvironmentVariable("Path", t) ?? string.Empty).Split(Path.PathSeparator)); } catch { }
        return string.Join(Path.PathSeparator.ToString(), parts.Where(x => x.Trim() != string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }
}
