// BuildTools: where the build tools are (environment, PATH, known folders).
using System;

static class BuildTools
{
    public static string Env(string name) { return Environment.GetEnvironmentVariable(name) ?? string.Empty; }
    public static string Find(string exe, string[] candidates) { throw new NotSupportedException("BuildTools.Find"); }
    public static string FullPath() { throw new NotSupportedException("BuildTools.FullPath"); }
}
