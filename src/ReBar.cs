// ReBar: turns Resizable BAR on or off for the listed cards (Windows, driver registry).
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Win32;

static class ReBar
{
    // AMD's driver reads these two values from the card's driver key; a restart makes them count.
    public static void Apply(List<GpuEntry> cards, bool off, Action<string, Color> log)
    {
        if (!Os.Win) { log("Resizable BAR is set through the Windows driver only.", Th.Warn); return; }
        if (cards.Count == 0) { log("No cards: find the cards first.", Th.Warn); return; }
        int done = 0;
        foreach (GpuEntry g in cards)
        {
            if (g.VendorId != 0x1002) { log(g.Name + ": not an AMD card; its Resizable BAR is set in the board's firmware.", Th.Muted); continue; }
            if (g.DriverKey == string.Empty) { log(g.Name + ": no driver key found.", Th.Bad); continue; }
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(g.DriverKey, true))
                {
                    if (k == null) { log(g.Name + ": the driver key " + g.DriverKey + " is missing.", Th.Bad); continue; }
                    k.SetValue("KMD_EnableReBarForLegacyASIC", off ? 0 : 1, RegistryValueKind.DWord);
                    k.SetValue("KMD_RebarControlMode", off ? 0 : 1, RegistryValueKind.DWord);
                }
                log(g.Name + " (" + g.Pci + "): Resizable BAR " + (off ? "off" : "on") + ".", Th.Good); done++;
            }
            catch (UnauthorizedAccessException) { log(g.Name + ": needs the program to run as administrator.", Th.Bad); }
            catch (Exception e) { log(g.Name + ": " + e.Message, Th.Bad); }
        }
        if (done > 0) log("Restart Windows for the change to take effect.", Th.Warn);
    }
}
