/*
 * Checks in the background whether a Windows firewall rule covers this program or a helper
 * executable, then stores the result in fwBlocked on the UI thread and refreshes the pool steps. A
 * shell command lists every rule verbosely; its output is split into per-rule blocks, and a block
 * counts only if it names one of the paths and matches a further pattern.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class MainForm
    {
        void CheckFirewall()
        {
            // Windows-only check; other systems return silently
            if (!Os.Win) return;
            string exe = Application.ExecutablePath;
            // rpc is the first of two candidate files under the tLlama folder that exists, or null
            // when neither does, in which case only this program's path is matched.
            string rpc = new[] { Os.Exe(ll.S("e1fD4o4PB8HRhuWMqdClgZHWzYmxizWbb7UWfO+wD08=")), Os.Exe(ll.S("YJXbpi1UdqHPDw==")) }.Select(f => Path.Combine(tLlama.Text, f)).FirstOrDefault(File.Exists);
            Task.Factory.StartNew(() => {
                string o = Hw.Shell(ll.S("fIDM+DY="),"advfirewall firewall show rule name=all verbose",null,20000);
                if (string.IsNullOrEmpty(o)) return false;
                return Regex.Split(o, @"(?=Rule Name:)").Any(b => (b.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0 || (rpc != null && b.IndexOf(rpc, StringComparison.OrdinalIgnoreCase) >= 0)) && Regex.IsMatch(b, ll.S("KLnLoRxda7TB"), RegexOptions.IgnoreCase));
            }).ContinueWith(t => BeginInvoke(new Action(() => { fwBlocked = t.Exception == null && t.Result;
                if (fwBlocked) { PoolLog("advfirewall's still BLOCKing this thing"); Status("firewall says no", Th.Bad); } UpdatePoolSteps();
                })));
        }
    }
