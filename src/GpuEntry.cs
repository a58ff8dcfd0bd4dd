// GpuEntry: one card found by "Find my cards": from /sys/bus/pci/devices and nvidia-smi here, from WMI and the registry on Windows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

class GpuEntry
{
    /// <summary>
    /// Pci is the lower-case "0000:bus:device.function" form, the key on which nvidia-smi rows are
    /// merged into the sysfs or WMI entries.
    /// </summary>
    public string Name = string.Empty, Vendor = string.Empty, Pci = string.Empty, Link = string.Empty, Driver = string.Empty, DriverKey = string.Empty;
    public int VendorId, DeviceId;
    public long VramMB;
    /// <summary>
    /// Cc is the compute capability from nvidia-smi, and stays 0 for cards it does not report.
    /// </summary>
    public double Cc;

    /// <summary>
    /// An unknown vendor is shown as its four-digit hex id.
    /// </summary>
    static string VendorName(int v) { return v == 0x10de ? "NVIDIA" : v == 0x1002 ? "AMD" : v == 0x8086 ? "Intel" : v.ToString("x4"); }

    // Display controllers (PCI class 03xxxx), NVIDIA ones named from nvidia-smi (beside the server, else on PATH).
    public static List<GpuEntry> Find(string serverDir)
    {
        var list = new List<GpuEntry>();
        if (Os.Win) FromWmi(list); else FromSys(list);
        // Each nvidia-smi row fills in or adds an NVIDIA entry; empty output gives one empty row,
        // which is skipped.
        foreach (string row in CudaCheck.Smi(serverDir, "--query-gpu=name,pci.bus_id,memory.total,compute_cap,pcie.link.gen.current,pcie.link.width.current --format=csv,noheader,nounits").Split('\n'))
        {
            string[] f = row.Split(',').Select(x => x.Trim()).ToArray();
            // A row must have all six fields; nvidia-smi writes an eight-digit domain
            // ("00000000:01:00.0"), which is dropped and rebuilt as "0000" to match the other
            // sources.
            Match b = f.Length >= 6 ? Regex.Match(f[1], @"^[0-9A-Fa-f]+:([0-9A-Fa-f]{2}):([0-9A-Fa-f]{2})\.([0-7])$") : Match.Empty;
            if (!b.Success) continue;
            string pci = ("0000:" + b.Groups[1].Value + ":" + b.Groups[2].Value + "." + b.Groups[3].Value).ToLowerInvariant();
            var g = list.FirstOrDefault(x => x.Pci == pci);
            // A card the first pass missed is added with its link built from nvidia-smi's
            // generation and width.
            if (g == null) list.Add(g = new GpuEntry { Pci = pci, VendorId = 0x10de, Vendor = "NVIDIA", Driver = "nvidia", Link = "Gen" + f[4] + " x" + f[5] });
            // nvidia-smi's name replaces the sysfs or WMI name.
            g.Name = f[0];
            // With nounits, memory.total is in MiB, the same unit as VramMB.
            long mb; if (long.TryParse(f[2], out mb)) g.VramMB = mb;
            double cc; if (double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out cc)) g.Cc = cc;
        }
        // Windows entries with no registry location keep an empty Pci and so sort first.
        return list.OrderBy(x => x.Pci).ToList();
    }

    static string Read(string dir, string file) { try { return File.ReadAllText(Path.Combine(dir, file)).Trim(); } catch { return string.Empty; } }
    /// <summary>
    /// Both "0x10de" and "10DE" parse; anything else gives 0.
    /// </summary>
    static int Hex(string s) { int v; return int.TryParse(s.Replace("0x", string.Empty), NumberStyles.HexNumber, null, out v) ? v : 0; }
    static string Gen(string speed)
    {
        double gt; if (!double.TryParse(speed.Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out gt)) return "?";
        // The speed in GT/s picks the generation: "8.0 GT/s PCIe" gives Gen3, "16.0 GT/s" gives
        // Gen4, and text that does not parse gives "?".
        return "Gen" + (gt < 3 ? 1 : gt < 6 ? 2 : gt < 10 ? 3 : gt < 20 ? 4 : gt < 40 ? 5 : 6);
    }

    static void FromSys(List<GpuEntry> list)
    {
        string[] devs; try { devs = Directory.GetDirectories("/sys/bus/pci/devices"); } catch { return; }
        foreach (string d in devs)
        {
            // The class file reads like "0x030000"; only class 03 devices are kept.
            if (!Read(d, "class").StartsWith("0x03")) continue;
            var g = new GpuEntry { Pci = Path.GetFileName(d).ToLowerInvariant(), VendorId = Hex(Read(d, "vendor")), DeviceId = Hex(Read(d, "device")) };
            g.Vendor = VendorName(g.VendorId);
            g.Name = Read(d, "product_name");
            if (g.Name == string.Empty) g.Name = g.Vendor + " device " + g.DeviceId.ToString("x4");
            string speed = Read(d, "current_link_speed"), width = Read(d, "current_link_width");
            if (speed != string.Empty && width != string.Empty)
            {
                g.Link = Gen(speed) + " x" + width;
                string max = Gen(Read(d, "max_link_speed")) + " x" + Read(d, "max_link_width");
                // The maximum is added only when it differs and its speed was readable, as in
                // "Gen3 x8 (of Gen4 x16)".
                if (max != g.Link && !max.StartsWith("?")) g.Link += " (of " + max + ")";
            }
            // uevent has a DRIVER= line only while a driver is bound; without one, Driver stays
            // empty.
            Match m = Regex.Match(Read(d, "uevent"), @"^DRIVER=(.+)$", RegexOptions.Multiline);
            g.Driver = m.Success ? m.Groups[1].Value.Trim() : string.Empty;
            list.Add(g);
        }
    }

    static void FromWmi(List<GpuEntry> list)
    {
        try
        {
            using (var s = new System.Management.ManagementObjectSearcher("SELECT Name, PNPDeviceID, DriverVersion FROM Win32_VideoController"))
                foreach (System.Management.ManagementObject o in s.Get())
                {
                    string pnp = (o["PNPDeviceID"] ?? string.Empty).ToString();
                    // Only PCI devices are kept; adapters whose PNP id does not start with
                    // PCI\VEN_ are skipped.
                    Match id = Regex.Match(pnp, @"^PCI\\VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                    if (!id.Success) continue;
                    var g = new GpuEntry { Name = (o["Name"] ?? string.Empty).ToString(), VendorId = Hex(id.Groups[1].Value), DeviceId = Hex(id.Groups[2].Value), Driver = (o["DriverVersion"] ?? string.Empty).ToString() };
                    g.Vendor = VendorName(g.VendorId);
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + pnp))
                    {
                        if (k != null)
                        {
                            Match loc = Regex.Match((k.GetValue("LocationInformation") ?? string.Empty).ToString(), @"PCI bus (\d+), device (\d+), function (\d+)");
                            // The registry gives the numbers in decimal, written here in hex to
                            // match sysfs: bus 10, device 0, function 0 gives "0000:0a:00.0".
                            if (loc.Success) g.Pci = string.Format("0000:{0:x2}:{1:x2}.{2}", int.Parse(loc.Groups[1].Value), int.Parse(loc.Groups[2].Value), int.Parse(loc.Groups[3].Value));
                            string drv = (k.GetValue("Driver") ?? string.Empty).ToString();
                            if (drv != string.Empty) g.DriverKey = @"SYSTEM\CurrentControlSet\Control\Class\" + drv;
                        }
                    }
                    if (g.DriverKey != string.Empty)
                        using (RegistryKey c = Registry.LocalMachine.OpenSubKey(g.DriverKey))
                        {
                            // The 64-bit value is preferred; the older one is used only when it is
                            // absent.
                            object v = c == null ? null : c.GetValue("HardwareInformation.qwMemorySize") ?? c.GetValue("HardwareInformation.MemorySize");
                            // An int is first read as unsigned, so sizes from 2 GiB up do not turn
                            // negative; shifting by 20 turns bytes into MiB.
                            if (v is long) g.VramMB = (long)v >> 20; else if (v is int) g.VramMB = (uint)(int)v >> 20;
                            else if (v is byte[] && ((byte[])v).Length >= 8) g.VramMB = BitConverter.ToInt64((byte[])v, 0) >> 20;
                        }
                    list.Add(g);
                }
        }
        catch { }
    }
}
