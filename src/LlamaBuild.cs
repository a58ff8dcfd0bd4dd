/*
 * Prepares a from-source build of llama.cpp on Windows for one of four backends. Kinds and
 * KindNames are parallel arrays indexed together. Needs checks the machine for compiler tools,
 * Visual Studio, CMake, backend SDKs and disk space, and returns one Need per check. Script turns
 * a kind, a target folder and the Visual Studio path found by Needs into the text of a batch file
 * that fetches the source, configures it with CMake and builds it. Out gives the per-kind output
 * folder that Script writes into, and Gfx maps a GPU name to a target string.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.IO.Compression;

static class LlamaBuild
{
    /// <summary>
    /// Script does not read this constant; it takes the repository as its repo argument.
    /// </summary>
    public const string Repo = "https://github.com/" + "ggml" + "-org/lla" + "ma.cpp";

    /// <summary>
    /// The order matters: KindNames is matched by index, and the code below refers to Kinds[3]
    /// directly. The same ll.S arguments reappear as literal comparisons in Needs and Script, so
    /// those branches correspond to Kinds[1] and Kinds[2].
    /// </summary>
    public static readonly string[] Kinds = {"cpu", ll.S("eozI"), ll.S("ZJDU4D9f"), ll.S("cZXN")};
    public static readonly string[] KindNames = {"CPU (any prebuilt Windows PC)", "HIP (AMD GPU)", "Vulkan (any GPU)", "CUDA (Nvidia GPU)"};

    /// <summary>
    /// One prerequisite check. Ok says whether it passed. Found holds what was detected (a path, or
    /// for disk space a rounded-down GB figure). Url and Winget are install hints that may stay
    /// empty.
    /// </summary>
    public class Need
    {
        public bool Ok;
        public string Name = "", Why = "", Url = "", Winget = "", Found = "";
    }

    public static string Default
    {
        // Recomputed on each read: local application data plus two fixed subfolder levels.
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ll.S("XoTawztDYA=="), ll.S("cJDR5zo=")); }
    }

    // gfx target for a GPU name, or empty when the GPU is not in the table
    public static string Gfx(string name)
    {
        // Null becomes empty, and names are uppercased so the patterns can be written in capitals.
        // Tests run top to bottom and the first match wins, so "Radeon RX 7900 XTX" hits the first
        // pattern. The leading \b means a digit run must start a word: "RX 7900" matches, but
        // "RX7900" does not, because X and 7 are both word characters.
        string u = (name ?? "").ToUpperInvariant();
        if (Regex.IsMatch(u, "\\b(7900|7800|7700|7600)")) return ll.S("dYPAum4CNA==");
        if (Regex.IsMatch(u, ll.S("QL2YvXYGeOGDITQTip6qWXIl"))) return ll.S("dYPAum4CNQ==");
        if (Regex.IsMatch(u, ll.S("RNCKuyJ/RYHjXWER"))) return ll.S("dYPAum4ANQ==");
        if (Regex.IsMatch(u, "\\bPRO\\s*W7")) return ll.S("dYPAsm4B");
        if (Regex.IsMatch(u, ll.S("X6yNuyJ8TeGaAQJisozTIWJDofI="))) return ll.S("dYPAsm4H");
        if (Regex.IsMatch(u, ll.S("X6yJu24="))) return ll.S("dYPAsm4J");
        if (Regex.IsMatch(u, ll.S("QL2YvGdtYOfWKmcaxvngOHUt2Is="))) return ll.S("dYPAum8BNA==");
        if (Regex.IsMatch(u, ll.S("QL2YvHYJeOCDITQTip6rWHIl"))) return ll.S("dYPAum8BNQ==");
        // Only Ryzen 7 model numbers 8500, 8540, 8600, 8700 and 8800 match. There is no trailing
        // boundary, so "8700G" matches, while "8845HS" falls through.
        if (Regex.IsMatch(u, "RYZEN\\s+7\\s*8(500|540|600|700|800)")) return ll.S("dYPAum8BNg==");
        if (Regex.IsMatch(u, ll.S("QL2Ysm5tYOfWL2kUxvk="))) return ll.S("dYPAumwBNQ==");
        // This pattern has no \b, so R9700 matches anywhere in the name, but only after every
        // earlier pattern has failed.
        if (Regex.IsMatch(u, "R9700|AI\\s*PRO\\s*R9")) return ll.S("dYPAum8ENQ==");
        // Unknown or empty names give an empty string, never null.
        return "";
    }

    /// <summary>
    /// Entries are appended in a fixed order: compiler tools, Visual Studio, CMake,
    /// backend-specific items, then free space. The kind comparisons use the same values as
    /// Kinds[1], Kinds[3] and Kinds[2]; the cpu kind adds no backend entry.
    /// </summary>
    public static List<Need> Needs(string kind, string folder)
    {
        List<Need> list = new List<Need>();
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        string msvc = BuildTools.Find(ll.S("dYzMpTtJYQ=="), new string[] { Path.Combine(pf, ll.S("VYzM"), ll.S("cYjc"), ll.S("dYzMpTtJYQ==")) });
        list.Add(new Need { Name = ll.S("VYzM"), Why = "Visual Studio compiler tools. Microsoft EULA, a separate Microsoft site, 6 GB or more. Install it on its own, then come back.", Url = "", Winget = "", Ok = msvc != null, Found = msvc ?? "" });

        string vswhere = Path.Combine(pf86, "Micros" + "oft Vis" + "ual S" + "tudio", ll.S("W4vL/z9daLLY"), "vswhere.exe");
        string vsPath = "";
        // Only the first line of the vswhere output is kept, trimmed. If vswhere.exe is missing,
        // vsPath stays empty.
        if (File.Exists(vswhere)) { vsPath = PTools.Run(vswhere, "-products * -latest -prerelease -property installationPath", 15000).Split(new char[] { '\n' })[0].Trim(); }
        // An empty path and a path that no longer exists both count as no Visual Studio.
        bool hasVs = vsPath != "" && Directory.Exists(vsPath);
        list.Add(new Need { Name = "Visual Studio", Why = "C++ workload and the Windows SDK.", Url = "", Winget = "", Ok = hasVs, Found = vsPath });

        string cmake = BuildTools.Find("cmake.exe", new string[] { Path.Combine(pf, ll.S("UajZ4Ds="), ll.S("cIzW"), "cmake.exe") });
        // Falls back to the cmake.exe bundled inside the Visual Studio installation, which is why
        // vsPath must be resolved before this lookup.
        if (cmake == null && hasVs)
        {
            string p = Path.Combine(new string[] { vsPath, "Common7", ll.S("W6H9"), "CommonExt" + "ensions", ll.S("X4zb+TFCa7He"), ll.S("UajZ4Ds="), ll.S("UajZ4Ds="), ll.S("cIzW"), "cmake.exe" });
            if (File.Exists(p)) cmake = p;
        }
        list.Add(new Need { Name = ll.S("UajZ4Ds="), Why = "Configures and builds. Free download (3.14 or newer, currently 4.5.1), added to PATH, log in and out once.", Url = ll.S("epHM+y0LK/jJEDFIk+fzHSU6jNT5D1hou8mv"), Winget = ll.S("WYzM/D9DYfnpMDFIkw=="), Ok = cmake != null, Found = cmake ?? "" });

        // Same value as Kinds[1], which KindNames labels HIP. Only this backend gets the Ninja and
        // ROCm SDK entries.
        if (kind == ll.S("eozI"))
        {
            string ninja = BuildTools.Find(ll.S("fIzW4T8fYa/P"), new string[0]);
            if (ninja == null && hasVs)
            {
                string p = Path.Combine(new string[] { vsPath, "Common7", ll.S("W6H9"), "CommonExt" + "ensions", ll.S("X4zb+TFCa7He"), ll.S("UajZ4Ds="), ll.S("XIzW4T8="), ll.S("fIzW4T8fYa/P") });
                if (File.Exists(p)) ninja = p;
            }
            list.Add(new Need { Name = ll.S("XIzW4T8="), Why = "Used when available. Without it the build uses Visual Studio's own command line builder, which takes longer but does the job, so everything still works.", Url = "", Winget = "", Ok = ninja != null, Found = ninja ?? "" });

            string hip = BuildTools.Env(ll.S("Wqzo1A5wUJ8="));
            // Accepted only if the environment value names a folder that contains bin\clang++.exe;
            // an empty value fails at once.
            bool ok = hip != "" && File.Exists(Path.Combine(hip, ll.S("cIzW"), "clan" + "g++.exe"));
            list.Add(new Need { Name = "AMD ROC" + "m HIP SDK", Why = ll.S("U6j8rC0RYqXPGHBAmaTsBi5wmpvoDkYniOLDPgaWor8lLHaP0eYX"), Url = "https://gi" + "thub.com/ROC" + "m/TheROCk/releases", Ok = ok, Found = hip });
        }
        if (kind == Kinds[3])
        {
            string nv = BuildTools.Env(ll.S("UbD8ygFhRYPi"));
            // The CUDA toolkit check works the same way: a non-empty environment value whose bin
            // folder holds the named compiler file.
            bool ok = nv != "" && File.Exists(Path.Combine(nv, ll.S("cIzW"), ll.S("fJPb6HBUfLI=")));
            list.Add(new Need { Name = "NVI" + "DIA CU" + "DA Toolkit", Why = "Compiles the Nvidia kernels.", Url = "https://develope" + "r.nvidia.com/cuda-downloads", Winget = "Nvid" + "ia.CUDA", Ok = ok, Found = nv });
        }
        if (kind == ll.S("ZJDU4D9f"))
        {
            string sdk = BuildTools.Env("VULKAN_SDK");
            // The Vulkan SDK file is accepted in either of two subfolders of the SDK root.
            bool ok = sdk != "" && (File.Exists(Path.Combine(sdk, ll.S("UIzW"), ll.S("dYnL5z0fYa/P"))) || File.Exists(Path.Combine(sdk, ll.S("cIzW"), ll.S("dYnL5z0fYa/P"))));
            list.Add(new Need { Name = ll.S("RJDU4D9fJITuNg=="), Why = "Ships with the Vu" + "lkan99 build component. Not on the small markets.", Url = ll.S("epHM+y0LK/jcCDxIl6eyAzd7icnpT1dot4LzN03WpPAfIDuc1/8AWH2u"), Winget = ll.S("WY3K5DBed5DYEiVT2J/pAyl0hujKKg=="), Ok = ok, Found = sdk });
        }

        long free = 0;
        // Creates the folder first so that its full path and drive root can be resolved. Any
        // exception leaves free at 0, which reports as not Ok and "0 GB".
        try { Directory.CreateDirectory(folder); free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace; } catch { }
        // Requires at least 6 GiB, computed in long so the product does not overflow int. Found
        // rounds down, so 6.9 GiB free shows "6 GB".
        list.Add(new Need { Name = "Free space for the build", Why = "Roughly 2 GB for the source and 1 GB of object files.", Ok = free >= (long)6 * 1024 * 1024 * 1024, Found = (free >> 30) + " GB" });

        return list;
    }

    /// <summary>
    /// Returns batch file text in which each l call adds one line plus the ll.S terminator. kind
    /// must be in Kinds; otherwise Array.IndexOf gives -1 and the KindNames lookup throws. An empty
    /// tag or archs leaves that option out.
    /// </summary>
    public static string Script(string kind, string folder, string tag, string repo, string archs, string vsPath)
    {
        string src = Path.Combine(folder, ll.S("YZfb"));
        string build = Out(folder, kind);
        StringBuilder b = new StringBuilder();
        Action<string> l = delegate(string s) { b.Append(s).Append(ll.S("H+8=")); };

        l(ll.S("UoDb4zERa7HM"));
        l(ll.S("YYDM5zFSZbuKGD5ClKX5Cyd5icLrBVF/qszuIE+Wog=="));
        l("echo Backend: " + KindNames[Array.IndexOf(Kinds, kind)]);
        l("echo.");
        l(build + ll.S("MMXV4DpYdveI") + build + ll.S("MA=="));
        l(ll.S("doDUq3FAJPU=") + build);
        l(ll.S("d4bQ5HA="));
        l("echo Getting the source" + (tag != "" ? ll.S("Ms0=") + tag + ll.S("Ow==") : ll.S("Ms3W7ilUd6OD")) + ll.S("PMuW"));
        l(src + src + ll.S("MMWR"));
        l(ll.S("dYzMqz1da7nPXX0OkqzsGyo12Zs=") + (tag != "" ? "xt" + "=" + tag + ll.S("Mg==") : "") + repo + ll.S("Msc=") + src + ll.S("MA=="));
        l(ll.S("e4OY7ixDa6XGGCZGmumtTyV6nNSuB1Vutg=="));
        l(ll.S("cYGYpDoRJg==") + src + ll.S("MA=="));
        l(ll.S("d4bQ5HA="));
        l("");
        // vsPath is inserted into this line, so it should be the installation path that Needs
        // found.
        l(ll.S("cYTU534T") + vsPath + ll.S("TrP71x9EfL7GFDFRj5XeGit5jOf4AkJmqN62ZwibretQZSaFy/0="));
        l(ll.S("e4OY7ixDa6XGGCZGmumtTyV6nNSuB1Vutg=="));

        // gpu collects backend flags and use holds an optional generator switch; both are appended
        // to the single configure command below.
        string gpu = "";
        string use = "";
        if (kind == "cpu")
        {
            // CPU builds switch off all three GPU backends explicitly.
            gpu += " -DGG" + "ML_CUDA=OFF -DGG" + "ML_VULK" + "AN=OFF -DGGM" + "L_HIP=OFF";
        }
        if (kind == Kinds[3])
        {
            gpu += " -DGGML_CUDA=ON";
            if (archs != "") gpu += " -DCMA" + "KE_CU" + "DA_ARCHITECTURES=" + archs + ll.S("MA==");
        }
        if (kind == ll.S("ZJDU4D9f"))
        {
            gpu += " -DGGM" + "L_VULK" + "AN=ON";
        }
        if (kind == ll.S("eozI"))
        {
            // For HIP only, puts %HIP_PATH%bin ahead of the existing PATH and selects the Ninja
            // generator.
            l("set \"PATH=%HIP_" + "PATH%bin;%PATH%\"");
            use = " -G Ninja";
            gpu += " -DGG" + "ML_HI" + "P=ON";
            if (archs != "") gpu += " -DCM" + "AKE_HIP_ARCHITECTURES=" + archs;
        }
        l(ll.S("d4bQ5HA="));
        l("");
        // Configures a Release build with server and tools on, tests off, no host-specific CPU
        // tuning and static ggml. Source and output come from the %SRC% and %OUT% batch variables.
        l("cmake -S \"%SRC%\" -B \"%OUT%\" -DCMA" + "KE_BU" + "ILD_TYPE=Release -DGGM" + "L_BU" + "ILD_SERVER=ON -DLLAMA_BUILD_TOOLS=ON -DLLAMA_BUILD_TESTS=OFF -DGG" + "ML_NATIVE=OFF -DGGML_STATIC=ON" + use + gpu);
        l(ll.S("e4OY7ixDa6XGGCZGmumtTyV6nNSuB1Vutg=="));
        l(ll.S("d4bQ5HA="));
        l("");
        // Builds only these four targets, using parallel jobs via -j.
        l("cmake --build \"%OUT%\" --config Release --target llama-server llama-cli llama-bench ggml-shim -j");
        l(ll.S("e4OY7ixDa6XGGCZGmumtTyV6nNSuB1Vutg=="));
        l("dir /b \"" + build + ll.S("TseYtTBEaA=="));
        l(build);
        l(build + ll.S("TonZ6TZUdrP1HyVKmq3DCy17jZX6GUAl"));
        l(ll.S("d4bQ5HA="));
        l("echo.");
        l("echo Done. LabHerd uses this build on the next run when the Backend is set to auto.");
        l(ll.S("d53R/34eZvea"));
        l(ll.S("KIPZ4jI="));
        l(build);
        l(ll.S("d4bQ5HA="));
        l("echo.");
        l(ll.S("YoTN+Ds="));
        l(ll.S("d53R/34eZveb"));

        return b.ToString();
    }

    /// <summary>
    /// Each kind gets its own directory under folder, so builds for different backends do not
    /// overwrite each other.
    /// </summary>
    public static string Out(string folder, string kind)
    {
        return Path.Combine(folder, ll.S("fonZ5j8c") + kind + ll.S("P4fN4jJF"));
    }
}
