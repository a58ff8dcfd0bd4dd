/*
 * Holds one disk's number, name, size, letters and boot/system flags, and renders them as a single
 * text line.
 */
using System.Drawing;
using System.Management;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Calnetro
{
    public class UsbDisk
    {
        public int Number;
        public string Name = string.Empty;
        public long Size;
        public string Letters = string.Empty;
        public bool IsBoot;
        public bool IsSystem;

        public UsbDisk()
        {
        }

        public override string ToString()
        {
            // Size is divided by 1000000000.0, so 500000000000 shows as 500; the letters suffix is
            // appended only when Letters is non-empty.
            return string.Format(ll.S("VozL4H5KNKqKXZKU1unnXj81yHk5QRR86JewfRaE7NgwPiuW"), Number, Name, Size / 1000000000.0, Letters.Length > 0 ? ll.S("MsV6PH4R") + Letters : string.Empty);
        }
    }
}
