// CudaCheck: does the NVIDIA driver fit the CUDA version the server build was made for.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

static class CudaCheck
{
    public class Info
    {
        /// <summary>
        /// Fits is true when the folder holds no CUDA build, or when a card was found and the
        /// driver's CUDA is at least the build's; an unknown build version counts as fitting.
        /// </summary>
        public bool Nvidia, CudaBuild, Fits;
        public string Driver = string.Empty, DriverCuda = string.Empty, BuildCuda = string.Empty, Text = string.Empty;
    }

    // Runs nvidia-smi from the server folder when it is there, else from PATH; "" when there is none.
    public static string Smi(string dir, string args)
    {
        string beside = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, Os.Exe("nvidia-smi"));
        // With no folder, or no nvidia-smi in it, the name on PATH is run; when nothing runs,
        // Shell gives "", every match in Run fails, and the card counts as absent.
        return Hw.Shell(beside != null && File.Exists(beside) ? beside : "nvidia-smi", args, null, 15000);
    }

    /// <summary>
    /// Windows names give the major in group 1 and an optional one-digit minor in group 2
    /// ("cublas64_12.dll" gives "12"); Linux names give group 3 ("libcudart.so.12.4" gives "12.4").
    /// </summary>
    static readonly Regex LibVer = new Regex(@"(?:cudart|cublas|cublasLt)(?:64_(\d+)(?:_(\d))?\.dll|\.so\.(\d+(?:\.\d+)?))", RegexOptions.IgnoreCase);

    static string VerOf(Match m) { return m.Groups[3].Success ? m.Groups[3].Value : m.Groups[1].Value + (m.Groups[2].Success ? "." + m.Groups[2].Value : string.Empty); }

    // The CUDA version a build was made for: from the CUDA libraries beside it, else from the names its ggml-cuda library links to.
    static string BuildCudaOf(string dir, out bool cuda)
    {
        cuda = false;
        string[] files; try { files = Directory.GetFiles(dir); } catch { return string.Empty; }
        // The first library file that matches decides, in whatever order GetFiles returns the
        // files.
        foreach (string f in files) { Match m = LibVer.Match(Path.GetFileName(f)); if (m.Success) { cuda = true; return VerOf(m); } }
        string lib = files.FirstOrDefault(f => Path.GetFileName(f).ToLowerInvariant().Contains("ggml-cuda"));
        if (lib == null) return string.Empty;
        cuda = true;
        // The whole library is read as ASCII so that the names it links to, such as
        // "libcublas.so.12", are found by the same pattern.
        try { Match m = LibVer.Match(Encoding.ASCII.GetString(File.ReadAllBytes(lib))); return m.Success ? VerOf(m) : string.Empty; } catch { return string.Empty; }
    }

    static bool AtLeast(string have, string need)
    {
        Version h, n;
        if (!Version.TryParse(have.Contains('.') ? have : have + ".0", out h) || !Version.TryParse(need.Contains('.') ? need : need + ".0", out n)) return false;
        // A bare major needed compares majors only: have "12.2" and need "12" fits, while have
        // "12.2" and need "12.4" does not; an empty or unparsable version gives false.
        return need.Contains('.') ? h >= n : h.Major >= n.Major;
    }

    public static Info Run(string serverDir)
    {
        var i = new Info();
        string o = Smi(serverDir, string.Empty);
        Match d = Regex.Match(o, @"Driver Version:\s*(\S+)"), c = Regex.Match(o, @"CUDA Version:\s*([\d.]+)");
        i.Driver = d.Success ? d.Groups[1].Value : string.Empty;
        i.DriverCuda = c.Success ? c.Groups[1].Value : string.Empty;
        // A card counts only when the output has a PCI bus id such as "00000000:01:00.0", so a
        // driver line with no card row leaves Nvidia false.
        i.Nvidia = Regex.IsMatch(o, @"[0-9A-Fa-f]{8}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}\.\d");
        i.BuildCuda = BuildCudaOf(serverDir ?? string.Empty, out i.CudaBuild);
        var t = new StringBuilder();
        t.Append(!i.Nvidia ? "No NVIDIA card found" + (i.Driver != string.Empty ? " (driver " + i.Driver + ")" : " (no nvidia-smi)") + ". "
            : "NVIDIA driver " + i.Driver + (i.DriverCuda != string.Empty ? ", runs CUDA up to " + i.DriverCuda : string.Empty) + ". ");
        if (!i.CudaBuild) { i.Fits = true; t.Append("The server build in this folder is not a CUDA build."); }
        else
        {
            t.Append("The server build is for CUDA " + (i.BuildCuda != string.Empty ? i.BuildCuda : "(version not known)") + ": ");
            // An unknown build version is accepted whenever a card was found.
            i.Fits = i.Nvidia && (i.BuildCuda == string.Empty || AtLeast(i.DriverCuda, i.BuildCuda));
            t.Append(i.Fits ? "they fit." : !i.Nvidia ? "it needs an NVIDIA card and driver." : "the driver is too old for it; update the NVIDIA driver or take a build for CUDA " + i.DriverCuda + " or older.");
        }
        i.Text = t.ToString();
        return i;
    }
}
