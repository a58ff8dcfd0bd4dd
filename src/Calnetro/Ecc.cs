/*
 * Reads and changes GPU ECC mode through a native driver library that is loaded at runtime, with
 * its exports bound to delegates. It pairs the library's adapter records with display devices
 * found through WMI and the registry. Cards builds the list in order: PnpCards collects devices
 * with their location and VRAM, Open creates one shared driver context, the adapter info buffer is
 * read at fixed offsets and each adapter is matched to a device, and Query fills in ECC support,
 * modes and counters. Set writes a mode through the same context and queries again. Close drops
 * the context, so the next call opens a new one. An environment switch replaces all of this with
 * canned cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Management;

namespace Calnetro {
    // GPU ECC mode control through the driver library's ECC entry points, matched against the PnP device tree.
    public static class Ecc {
        /// <summary>
        /// Holds the latest failure text. Cards clears it at the start, Open overwrites it on
        /// failure, and Set returns it when Open fails.
        /// </summary>
        public static string LastError = string.Empty;
        /// <summary>
        /// Holds the log text that Cards builds up and stores at its end. FakeCards sets it to a
        /// fixed text instead.
        /// </summary>
        public static string Diag = string.Empty;
        // memory allocation callback handed to the driver library when its context is created
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate IntPtr MallocCb(int size);
        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable and is not
        /// garbage collected while the context may still call it.
        /// </summary>
        private static readonly MallocCb Alloc = Marshal.AllocHGlobal;
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr LoadLibrary(string name);
        [DllImport("kernel32", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr h, string name);
        /// <summary>
        /// Callers treat a return of 0 as success, except Set, which treats only negative codes as
        /// failure. Destroy's result is ignored.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CreateFn(MallocCb cb, int enumConnected, out IntPtr ctx);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DestroyFn(IntPtr ctx);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CountFn(IntPtr ctx, out int n);
        /// <summary>
        /// Fills a caller-owned buffer of the given byte size with one AI_SIZE record per adapter.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int InfoFn(IntPtr ctx, IntPtr buf, int size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CapsFn(IntPtr ctx, int idx, out int supported);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetFn(IntPtr ctx, int idx, out int def, out int cur, out int desired);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetFn(IntPtr ctx, int idx, int mode);
        /// <summary>
        /// Writes two 32-bit counters into an 8-byte buffer, which Query reads as Sec at offset 0
        /// and Ded at offset 4.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DataFn(IntPtr ctx, int idx, IntPtr data);

        // adapter info record layout: size and field offsets
        private const int AI_SIZE = 1572;
        /// <summary>
        /// These are byte offsets within one record, and record i starts at i * AI_SIZE. For
        /// example, the bus of record 2 is read at 2 * 1572 + 264 = 3408.
        /// </summary>
        private const int AI_INDEX = 4;
        private const int AI_BUS = 264;
        private const int AI_DEV = 268;
        private const int AI_FN = 272;
        private const int AI_VENDOR = 276;
        private const int AI_NAME = 280;
        /// <summary>
        /// Read as an int. When it is 0, Cards skips an adapter that matched no PnP device.
        /// </summary>
        private const int AI_EXIST = 796;
        private const int AI_DRVPATH = 800;
        private const int AI_PNP = 1312;

        public const int OFF = 0;
        public const int ON = 2;
        /// <summary>
        /// True when an environment variable holds either of two values. The second of those values
        /// also makes FakeCards show every card as unsupported.
        /// </summary>
        private static bool Fake {
            get { string v = Environment.GetEnvironmentVariable(ll.S("")); return v == ll.S("Iw==") || v == ll.S("IA=="); }
        }

        /// <summary>
        /// These are shared by every call. A non-zero ctx means Open has already succeeded.
        /// </summary>
        private static IntPtr lib = IntPtr.Zero, ctx = IntPtr.Zero;
        private static CreateFn create;
        private static DestroyFn destroy;
        private static CountFn count;
        private static InfoFn info;
        private static CapsFn caps;
        private static GetFn get;
        private static SetFn set;
        private static DataFn data;

        /// <summary>
        /// A missing export gives a null delegate rather than an exception, so Open, Query and
        /// Close each test for null before calling.
        /// </summary>
        private static T Fn<T>(string name) where T : class {
            IntPtr p = GetProcAddress(lib, name);
            return p == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        private static bool Open() {
            // Repeated calls reuse the single context, so Cards and Set can both call Open freely.
            if (ctx != IntPtr.Zero) return true;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) { LastError = ll.S(""); return false; }
            // The first library name is chosen by pointer size (32-bit or 64-bit process), and a
            // second name is tried if that load fails.
            lib = LoadLibrary(IntPtr.Size == 8 ? ll.S("") : ll.S(""));
            if (lib == IntPtr.Zero) lib = LoadLibrary(ll.S(""));
            if (lib == IntPtr.Zero) { LastError = ll.S(""); return false; }
            create = Fn<CreateFn>(ll.S(""));
            destroy = Fn<DestroyFn>(ll.S(""));
            count = Fn<CountFn>(ll.S(""));
            info = Fn<InfoFn>(ll.S(""));
            caps = Fn<CapsFn>(ll.S(""));
            get = Fn<GetFn>(ll.S(""));
            set = Fn<SetFn>(ll.S(""));
            data = Fn<DataFn>(ll.S(""));
            // Only these three exports are required. A missing caps, get or set later shows up as
            // Supported being false, and a missing data or destroy is skipped.
            if (create == null || count == null || info == null) { LastError = ll.S(""); return false; }
            IntPtr c;
            int rc = create(Alloc, 0, out c);
            if (rc != 0 || c == IntPtr.Zero) { LastError = ll.S("U6j8rC0RYKXDCzVR1qX1DTB0msKuBV1jtIr0c1WNre0GZTCOzOMLRSo=") + rc + ll.S("O8s="); return false; }
            // ctx is assigned only after create succeeds, so a failed create leaves the next Open
            // free to try again.
            ctx = c;
            return true;
        }

        /* Marketing name for a PCI device id, else the device id in hex, else the fallback name */
        public static string ModelOf(int dev, string fallback) {
            // Known device ids map to fixed names. An unlisted non-zero id is formatted with a
            // fixed format string between two fixed texts. An id of 0 returns the fallback, or a
            // fixed text when the fallback is null or empty.
            switch (dev) {
                case 0x73A1: return ll.S("");
                case 0x73AE: return ll.S("");
                case 0x73A3: return ll.S("");
                case 0x73A2: return ll.S("");
                case 0x73AB: return ll.S("");
                case 0x73BF: return ll.S("QL2YvWYBNPeFXWYbxvm8NxY1x5u4WAQ3+vXU");
                case 0x73AF: return ll.S("QL2YvWcBNPfyKQ==");
                case 0x73A5: return ll.S("QL2YvWcENPfyKQ==");
                case 0x7362: return ll.S("");
                default: return dev != 0 ? ll.S("") + dev.ToString(ll.S("StE=")) + ll.S("Ow==") : (string.IsNullOrEmpty(fallback) ? ll.S("") : fallback);
            }
        }

        /* PnP display devices from WMI. The instance id carries the device id, the location information gives
           bus:dev:fn (or the device properties do), and the driver key gives the registry path used for VRAM */
        private static List<EccCard> PnpCards(StringBuilder d) {
            // Any exception, from WMI, the registry or parsing, ends the whole enumeration. The
            // cards gathered up to that point are still returned, and the message goes into the
            // log.
            List<EccCard> cards = new List<EccCard>();
            try {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(ll.S(""))) {
                    foreach (ManagementObject o in s.Get()) {
                        string inst = (o[ll.S("VoDO4j1UTZM=")] ?? string.Empty).ToString();
                        string driverName = (o[ll.S("XITV7g==")] ?? string.Empty).ToString();
                        using (RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ll.S("") + inst)) {
                            string driverBind = k == null ? string.Empty : (k.GetValue(ll.S("UYnZ+C12UZ7u")) ?? string.Empty).ToString();
                            // Only devices whose registry key holds the expected bound-driver
                            // value, compared ignoring case, become cards.
                            if (!driverBind.Equals(ll.S(""), StringComparison.OrdinalIgnoreCase)) continue;
                            EccCard c = new EccCard { InstanceId = inst, DriverName = driverName, Name = driverName };
                            Match dm = Regex.Match(inst, ll.S(""));
                            // The first regex group is parsed as hexadecimal into the PCI device
                            // id.
                            if (dm.Success) c.DevId = Convert.ToInt32(dm.Groups[1].Value, 16);
                            string loc = (k.GetValue(ll.S("Xorb6ipYa7njEzZMhKT9Gyt6hg==")) ?? string.Empty).ToString();
                            Match lm = Regex.Match(loc, ll.S("Ts2Q1zoaLfuCITQI3+W0MyY+weenPUct/g=="));
                            if (!lm.Success) lm = Regex.Match(loc, ll.S(""));
                            // The first location pattern is tried, then the second, each giving
                            // bus, device and function as decimal groups 1 to 3.
                            if (lm.Success) { c.Bus = int.Parse(lm.Groups[1].Value); c.Dev = int.Parse(lm.Groups[2].Value); c.Fn = int.Parse(lm.Groups[3].Value); }
                            else {
                                // When neither pattern matches, the location is asked of the
                                // device properties. If that also fails, the location fields stay
                                // as they were set when the card was made.
                                int[] bdf = PnpBusDevFn(o);
                                if (bdf != null) { c.Bus = bdf[0]; c.Dev = bdf[1]; c.Fn = bdf[2]; }
                            }
                            string drv = (k.GetValue(ll.S("")) ?? string.Empty).ToString();
                            if (drv.Length > 0) {
                                c.RegPath = ll.S("") + drv;
                                // ReadVram returns 0 on any failure, so a card can exist with no
                                // VRAM figure.
                                c.VramBytes = ReadVram(c.RegPath);
                            }
                            // A value that fails conversion leaves CmError as it was.
                            try { c.CmError = Convert.ToInt32(o[ll.S("")] ?? 0); } catch { }
                            cards.Add(c);
                            d.AppendFormat(ll.S(""), inst, driverName, loc, c.CmError, c.VramGB);
                        }
                    }
                }
            } catch (Exception ex) {
                d.Append(ll.S("") + ex.Message + ll.S("H+8="));
            }
            // OrderBy is stable, so cards on the same bus keep their WMI order.
            return cards.OrderBy(c => c.Bus).ToList();
        }

        private static int[] PnpBusDevFn(ManagementObject o) {
            try {
                // Asks for two named properties and then reads the returned array as name and
                // value pairs.
                ManagementBaseObject inp = o.GetMethodParameters(ll.S("VYDMzztHbbTPLSJMhqzuGytwmw=="));
                inp[ll.S("")] = new string[] { ll.S(""), ll.S("") };
                ManagementBaseObject res = o.InvokeMethod(ll.S("VYDMzztHbbTPLSJMhqzuGytwmw=="), inp, null);
                ManagementBaseObject[] props = res[ll.S("")] as ManagementBaseObject[];
                int bus = -1, slot = -1;
                if (props != null) foreach (ManagementBaseObject p in props) {
                    string pn = (p[ll.S("WYDBxT9cYQ==")] ?? string.Empty).ToString();
                    object val = p[ll.S("VoTM6g==")];
                    if (val == null) continue;
                    if (pn == ll.S("")) bus = Convert.ToInt32(val);
                    else if (pn == ll.S("")) slot = Convert.ToInt32(val);
                }
                // The second property packs the device number in its high 16 bits and the function
                // in its low 16 bits. For example, 0x00020001 gives device 2 and function 1.
                // Without that property, device and function are 0. Without a bus, or on any
                // exception, the method returns null.
                if (bus >= 0) return new int[] { bus, slot >= 0 ? (slot >> 16) & 0xFFFF : 0, slot >= 0 ? slot & 0xFFFF : 0 };
            } catch { }
            return null;
        }

        // Enumerate GPU adapters worth offering. PnP devices are the base; driver adapters are matched to them by
        // PnP id first, then by PCI location, and the ECC state is queried per card
        public static List<EccCard> Cards() {
            // The fake list is cached, so the driver and WMI are never touched in that mode.
            if (Fake) return FakeCards();
            StringBuilder d = new StringBuilder();
            d.AppendFormat(ll.S(""), ll.S("JcuI"), Environment.OSVersion, IntPtr.Size * 8);
            LastError = string.Empty;
            List<EccCard> pnp = Environment.OSVersion.Platform == PlatformID.Win32NT ? PnpCards(d) : new List<EccCard>();
            bool ok = Open();
            d.Append(ok ? ll.S("") : ll.S("") + LastError + ll.S("H+8="));
            if (ok) {
                int n;
                int rc = count(ctx, out n);
                d.AppendFormat(ll.S(""), n, rc);
                if (rc == 0 && n > 0) {
                    // The buffer holds n records. It is zeroed first, so fields the call leaves
                    // unwritten read as 0 and strings read as empty at their first zero byte.
                    IntPtr buf = Marshal.AllocHGlobal(AI_SIZE * n);
                    try {
                        for (int i = 0; i < AI_SIZE * n; i++) Marshal.WriteByte(buf, i, 0);
                        for (int i = 0; i < n; i++) Marshal.WriteInt32(buf, i * AI_SIZE, AI_SIZE); // iSize per entry
                        rc = info(ctx, buf, AI_SIZE * n);
                        // On a non-zero code only the code is logged, and no card gets an adapter
                        // index.
                        if (rc != 0) d.Append(ll.S("") + rc + ll.S("O+iy"));
                        else for (int i = 0; i < n; i++) {
                            IntPtr p = buf + i * AI_SIZE;
                            int adlIdx = Marshal.ReadInt32(p, AI_INDEX);
                            int vendor = Marshal.ReadInt32(p, AI_VENDOR);
                            int bus = Marshal.ReadInt32(p, AI_BUS), dev = Marshal.ReadInt32(p, AI_DEV), fn = Marshal.ReadInt32(p, AI_FN);
                            string name = Marshal.PtrToStringAnsi(p + AI_NAME) ?? string.Empty;
                            string pnpId = Marshal.PtrToStringAnsi(p + AI_PNP) ?? string.Empty;
                            string drvPath = Marshal.PtrToStringAnsi(p + AI_DRVPATH) ?? string.Empty;
                            int exist = Marshal.ReadInt32(p, AI_EXIST);
                            d.AppendFormat(ll.S(""),
                                adlIdx, vendor, bus, dev, fn, exist, name, pnpId);
                            if (vendor != 0x1002 && vendor != 1002) continue;   // AMD adapters only
                            // A device matches first when its instance id is a prefix of the
                            // adapter's PnP string, ignoring case. Otherwise it matches on an
                            // equal bus, device and function, with bus 0 excluded.
                            EccCard c = pnp.FirstOrDefault(x => x.InstanceId != null && pnpId.Length > 0 && pnpId.StartsWith(x.InstanceId, StringComparison.OrdinalIgnoreCase))
                                     ?? pnp.FirstOrDefault(x => x.Bus == bus && x.Dev == dev && x.Fn == fn && x.Bus != 0);
                            if (c == null) {
                                if (pnp.Any(x => x.InstanceId != null) || exist == 0) continue; // PnP already listed the cards, or the adapter is absent
                                // Built only from the adapter record. It is added to the list, so
                                // later records can match it in turn.
                                c = new EccCard { Bus = bus, Dev = dev, Fn = fn, Name = name, DriverName = name, RegPath = drvPath, VramBytes = ReadVram(drvPath) };
                                Match dm2 = Regex.Match(pnpId, ll.S("Vc6Wvl18"));
                                if (dm2.Success) c.DevId = Convert.ToInt32(dm2.Groups[1].Value, 16);
                                pnp.Add(c);
                            }
                            // An AdlIndex below 0 marks a card with no adapter yet, so only the
                            // first matching record assigns it.
                            if (c.AdlIndex < 0) c.AdlIndex = adlIdx;
                            if (c.Bus == 0 && bus > 0) { c.Bus = bus; c.Dev = dev; c.Fn = fn; } // PNP had no location, ADL does
                        }
                    } finally { Marshal.FreeHGlobal(buf); }
                }
            }
            // Each card gets a note instead of a query when it reports a problem code, when Open
            // failed, or when no adapter matched it.
            foreach (EccCard c in pnp) {
                if (c.CmError != 0) {
                    // device reports a problem code, no driver query
                    c.Note = ll.S("") + c.CmError + ll.S("O8s=");
                    continue;
                }
                if (!ok) { c.Note = LastError; continue; }
                if (c.AdlIndex < 0) { c.Note = ll.S(""); continue; }
                Query(c);
                d.AppendFormat(ll.S(""),
                    c.Pci, c.Supported, c.DefaultMode, c.CurrentMode, c.DesiredMode, c.Sec, c.Ded,
                    c.Note != null ? ll.S("MpmY") + c.Note : string.Empty);
            }
            // Set only when no card was found and no earlier step recorded an error.
            if (pnp.Count == 0 && LastError.Length == 0) LastError = ll.S("XIqYyhN1JLTLDzRQ1q/zGixxxg==");
            Diag = d.ToString();
            // Sorted again because cards built from adapter records were appended after the PnP
            // sort.
            return pnp.OrderBy(c => c.Bus).ToList();
        }

        private static void Query(EccCard c) {
            int sup = 0;
            // When the caps export is missing, -99 stands in for its code, so the note then shows
            // -99.
            int rc = caps == null ? -99 : caps(ctx, c.AdlIndex, out sup);
            // A card is supported only when the call returned 0, the flag is exactly 1, and both
            // get and set are bound.
            c.Supported = caps != null && get != null && set != null && rc == 0 && sup == 1;
            if (!c.Supported) {
                c.Note = ll.S("") + (rc != 0 ? ll.S("Ms35zxIR") + rc + ll.S("Ow==") : string.Empty) + ll.S("");
                return;
            }
            int def, cur, des;
            // If get fails, the earlier mode values are left unchanged.
            if (get(ctx, c.AdlIndex, out def, out cur, out des) == 0) { c.DefaultMode = def; c.CurrentMode = cur; c.DesiredMode = des; }
            if (data != null) {
                // The 8 bytes hold the two counters, and the finally block frees them even if the
                // call throws.
                IntPtr b = Marshal.AllocHGlobal(8);
                try {
                    if (data(ctx, c.AdlIndex, b) == 0) { c.Sec = Marshal.ReadInt32(b, 0); c.Ded = Marshal.ReadInt32(b, 4); }
                } finally { Marshal.FreeHGlobal(b); }
            }
        }

        /* Card VRAM from the display class registry key named by the driver path (an HKLM path whose prefix is cut).
           Two values are tried in order; a qword, a dword or a raw binary value is accepted */
        private static long ReadVram(string drvPath) {
            try {
                if (string.IsNullOrEmpty(drvPath)) return 0;
                // Everything up to the end of the 9 characters starting at the marker, found
                // ignoring case, is dropped. Without the marker, the whole path is opened as a
                // subkey of HKLM.
                int cut = drvPath.IndexOf(ll.S("TqjZ6DZYarL2"), StringComparison.OrdinalIgnoreCase);
                string sub = cut >= 0 ? drvPath.Substring(cut + 9) : drvPath;
                using (RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sub)) {
                    if (k == null) return 0;
                    object o = k.GetValue(ll.S("")) ?? k.GetValue(ll.S("WoTK7ylQdrLjEzZMhKT9Gyt6hpXDBFloqNTTOlyc"));
                    if (o is long) return (long)o;
                    // A DWORD is read as unsigned, so a stored -1 gives 4294967295 rather than a
                    // negative size.
                    if (o is int) return (uint)(int)o;
                    // Eight or more bytes are read as a 64-bit value from the first 8, four to
                    // seven bytes as an unsigned 32-bit value, and fewer bytes give 0.
                    if (o is byte[]) { byte[] b = (byte[])o; return b.Length >= 8 ? BitConverter.ToInt64(b, 0) : (b.Length >= 4 ? BitConverter.ToUInt32(b, 0) : 0); }
                }
            } catch { }
            return 0;
        }

        // Requests ECC on or off for a card; returns an error text, or null on success
        public static string Set(EccCard c, bool on) {
            // In fake mode only the requested mode is recorded, and the cached card keeps it for
            // later Cards calls.
            if (Fake) { c.DesiredMode = on ? ON : OFF; return null; }
            if (!Open()) return LastError;
            if (!c.Supported || c.AdlIndex < 0) return c.Note;
            int rc = set(ctx, c.AdlIndex, on ? ON : OFF);
            // Only negative codes are failures, and code -8 adds an extra explanation to the text.
            if (rc < 0) return ll.S("") + rc + ll.S("O8s=") + (rc == -8 ? ll.S("MrHQ4i0RYKXDCzVR1q3zCjF7z8+uEkF3qsLyJwaKu/YGJnCC0PZEckmekOw4CYinywZoeI+z8Ek=") : ll.S(""));
            // Query runs again after success, so the modes and counters reflect the state after
            // the write.
            Query(c);
            return null;
        }

        public static void Close() {
            // Exceptions from destroy are swallowed and ctx is cleared anyway. The library handle
            // and delegates stay, and the next Open loads and binds them again.
            try { if (ctx != IntPtr.Zero && destroy != null) destroy(ctx); } catch { }
            ctx = IntPtr.Zero;
        }

        /* Canned cards for testing the settings view without the hardware. */
        private static List<EccCard> fake;
        private static List<EccCard> FakeCards() {
            // The same list instance is returned on every call, so changes made by Set persist
            // between calls.
            if (fake != null) return fake;
            Diag = ll.S("QIra4TFDavfeGCNX1q39GyM1wOnBI35IiOPfFWeyicA3BlvWj7hpPQ==");
            fake = new List<EccCard>();
            int[] pci = { 0x0B, 0x0F, 0x45, 0x49 };
            // This makes four cards on buses 0x0B, 0x0F, 0x45 and 0x49. The third card is off. The
            // fourth is on but has OFF desired, which looks like a pending change. The second
            // shows 3 single-bit errors. VRAM is 30 GiB when ECC is on (32212254720) and 32 GiB
            // when it is off (34359738368), and off cards have -1 counters.
            for (int i = 0; i < 4; i++) {
                bool on = i != 2; // the third card starts with ECC off
                fake.Add(new EccCard {
                    AdlIndex = i, Bus = pci[i], DevId = 0x73A1, Name = ll.S("U6j8qwxQYLLFE3BxrumqV3IlyOPa"),
                    DriverName = ll.S("U6j8qwxQYLLFE3BxrumqV3IlyOPa"),
                    Supported = true,
                    DefaultMode = ON, CurrentMode = on ? ON : OFF, DesiredMode = i == 3 ? OFF : (on ? ON : OFF),
                    VramBytes = on ? 32212254720L : 34359738368L, Sec = on ? (i == 1 ? 3 : 0) : -1, Ded = on ? 0 : -1
                });
            }
            // With the second trigger value, every card is set to unsupported, OFF, -1 counters,
            // 30 GiB and a fixed note. Only the second card keeps the named model.
            if (Environment.GetEnvironmentVariable(ll.S("")) == ll.S("IA==")) {
                for (int i = 0; i < fake.Count; i++) {
                    EccCard c = fake[i];
                    c.Supported = false;
                    c.DefaultMode = c.CurrentMode = c.DesiredMode = OFF;
                    c.Sec = c.Ded = -1;
                    c.Name = c.DriverName = i == 1 ? ll.S("U6j8qwxQYLLFE3BxrumqV3IlyOPa") : ll.S("");
                    c.VramBytes = 32212254720L;
                    c.Note = ll.S("");
                }
            }
            return fake;
        }

        /// <summary>
        /// Returns a fixed script text and has no other logic.
        /// </summary>
        public static string LinuxScript() {
            return ll.S("");
        }
    }
}
