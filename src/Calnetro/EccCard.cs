/*
 * Holds the state of one PCI display card: location, identity, driver details, mode values and
 * counters. Derived properties compare the desired and current modes and, when modes aren't
 * supported, infer the on/off state from memory size.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;
using System.Management;

namespace Calnetro {
    public class EccCard {
        public int Bus, Dev, Fn;
        public int DevId;
        public string Name = string.Empty;
        public string RegPath, InstanceId, DriverName = string.Empty;
        public int CmError;
        public int AdlIndex = -1;
        /// <summary>
        /// A value of -1 means the mode is unknown.
        /// </summary>
        public int DefaultMode = -1, CurrentMode = -1, DesiredMode = -1;
        public int Sec = -1, Ded = -1;
        public long VramBytes;
        public bool Supported;
        public string Note;
        public static string ModeText(int m) { return m < 0 ? ll.S("LQ==") : m == 0 ? ll.S("XaP+") : ll.S("Xas="); }
        /// <summary>
        /// Only on/off sense counts, so desired 2 against current 1 isn't pending.
        /// </summary>
        public bool Pending { get { return Supported && DesiredMode >= 0 && CurrentMode >= 0 && (DesiredMode > 0) != (CurrentMode > 0); } }
        public bool IsOn { get { if (Supported) return CurrentMode > 0; return SizeSaysOn == true; } }
        /// <summary>
        /// 32 GiB reads as off, 30 GiB as on, and 20 GiB as null, which IsOn treats as off.
        /// </summary>
        public bool? SizeSaysOn { get { double g = VramGB; if (g > 31.5 && g < 33.0) return false; if (g > 29.5 && g <= 31.5) return true; return null; } }
        public string Pci => string.Format(ll.S(""), Bus, Dev, Fn);
        public double VramGB => VramBytes / 1073741824.0;
        public string Model => Ecc.ModelOf(DevId, Name);
    }
}
