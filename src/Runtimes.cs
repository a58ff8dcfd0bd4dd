// Runtimes: prebuilt server packages: the chosen one, this machine's hardware, unpacking, hashes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

static class Runtimes
{
    public static string Chosen = string.Empty;

    public class Hardware
    {
        public List<string> NvNames = new List<string>(), AmdNames = new List<string>();
        public List<double> NvCc = new List<double>();
    }

    public static Hardware Detect() { throw new NotSupportedException("Runtimes.Detect"); }
    public static int ExtractZip(string zip, string dir) { throw new NotSupportedException("Runtimes.ExtractZip"); }

    public static string Sha256(string path)
    {
        using (var s = File.OpenRead(path)) using (var h = SHA256.Create())
            return BitConverter.ToString(h.ComputeHash(s)).Replace("-", string.Empty).ToLowerInvariant();
    }
}
