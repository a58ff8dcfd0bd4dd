/*
 * Lists removable disks through WMI, unpacks an encrypted, hash-checked bundle of files into a
 * temporary folder, and builds the text of a script aimed at one chosen disk. List fills UsbDisk
 * records. CheckPayload and Unpack read from PayloadDir next to the executable. Unpack stores its
 * folder in static state, which Script embeds and Cleanup deletes, so Script should follow a
 * successful Unpack and Cleanup should come last. When LHUSB_FAKE is set to one of two accepted
 * values, each step returns a canned result without touching disks or files.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Management;
namespace Calnetro
{
    public static class UsbStick
    {
        /// <summary>
        /// Set only by List: it is cleared on entry and receives a prefix plus the exception
        /// message if the WMI query fails.
        /// </summary>
        public static string Error = string.Empty;
        private static readonly string scopePath = new byte[] { 0xCA,0xDB,0xB7,0x95,0x62,0x96,0x9C,0x6D,0x1F,0x37,0x8E,0xAB,0x5A,0x8F,0xA2,0x82,0xC3,0xCE,0xCF,0x07,0x56,0x33,0x38,0xD5,0x9B,0xE4,0x51,0x66,0xC0,0x04,0x2B,0xD2,0xFD,0xD8,0xEA,0x37,0x45,0x89,0x96,0x8E,0x51,0xE1,0x88,0x25,0xB9,0xE4,0x9F,0xFC,0xC0,0x71,0x78,0x72,0xD0,0x25,0xFE,0xDA,0x56,0x7E,0xEF,0x00,0xC1,0xC4,0x2D,0xF9,0xF4,0x96,0xF6,0x23,0xF9,0x27,0xF8,0xDC,0x0E,0x0F,0xD3,0x87,0x9E,0x58,0x18,0xC9,0xE6,0x4A,0xEF,0x2B,0x2E,0x40,0x76 }.Select((b,i) => (char)(b ^ new byte[] { 0x02,0x02,0x7E,0x21,0xF5,0x89,0x82,0x3E,0x61,0x1B,0xE4,0xC4,0x45,0x80,0xF0,0xC5,0x30,0xA0,0x51,0x22,0x14,0xF2,0x07,0xB2,0x0A,0x98,0x20,0x17,0x2D,0xC4,0x76,0x66,0x52,0x5D,0x74,0x07,0x47,0xEA,0xF8,0xB3,0x5B,0xF0,0xB1,0x66,0x8E,0x81,0x51,0x51,0x96,0x8A,0xA7,0xE1,0x54,0x1A,0x84,0xE0,0x13,0xFB,0x76,0x4C,0xAB,0xAF,0xCF,0xAC,0xA2,0x9F,0x5D,0x87,0x9B,0x91,0x71,0xBF,0x19,0xA7,0x79,0x08,0x82,0xF0,0x46,0xB3 }[i % 66])).Aggregate(string.Empty, (a, c) => a + c);
        /// <summary>
        /// The two halves are XORed together, byte by byte, when the decryption key is derived in
        /// Unpack.
        /// </summary>
        private static readonly byte[] KA = new byte[32], KB = new byte[32];
        /// <summary>
        /// Folder made by the last successful Unpack; it is null when nothing is unpacked, which
        /// Script and Cleanup both check.
        /// </summary>
        private static string unpacked;
        public static readonly int[] Navi21 = new[] { 29600, 29601, 29602, 29603, 29605, 29608, 29609, 29611, 29612, 29613, 29614, 29615, 29631 };
        /// <summary>
        /// Read again on every access, so changing the variable takes effect at once.
        /// </summary>
        private static bool Fake { get { var v = Environment.GetEnvironmentVariable("LHUSB_FAKE"); return v == ll.S("Iw==") || v == ll.S("IA=="); } }

        public static List<UsbDisk> List()
        {
            Error = string.Empty;
            // Fake mode returns one synthetic disk so the rest of the flow can run without real
            // hardware.
            if (Fake) return new List<UsbDisk> { new UsbDisk { Number = 3, Name = "Fake-USB", Size = 15376318464L, Letters = ll.S("V98=") } };
            var disks = new List<UsbDisk>();
            try
            {
                var ms = new ManagementScope(scopePath);
                using (var s = new ManagementObjectSearcher(ms, new ObjectQuery(@"SELECT * FROM MSFT_Disk")))
                    foreach (ManagementObject p in s.Get())
                    {
                        // Only disks whose property equals 7 are kept; a missing value counts as 0
                        // and is skipped.
                        if (Convert.ToInt32(p[ll.S("UJDL3ydBYQ==")] ?? 0) != 7) continue;
                        var d = new UsbDisk { Number = Convert.ToInt32(p[ll.S("XJDV6TtD")]), Name = (p[@"34PQ5wpg"] ?? string.Empty).ToString(), Size = Convert.ToInt64(p[ll.S("QYzC7g==")] ?? 0L), IsBoot = Convert.ToBoolean(p[ll.S("W5b65DFF")] ?? false), IsSystem = Convert.ToBoolean(p[@"y/zk7gA="] ?? false) };
                        // Boot and system disks are never offered, even if they pass the filter
                        // above.
                        if (d.IsBoot || d.IsSystem) continue;
                        try
                        {
                            // Failure here is swallowed, so the disk is still listed, just without
                            // letters.
                            using (var ls = new ManagementObjectSearcher(ms, new ObjectQuery(ll.S("QaD0zh1lJJPYFCZGuqzoGydnyP3cLnknl/7GB3mpre0GLGyC0f9EYEKY4sZ2bZW8yTs9doyk5kcHLQ==") + d.Number)))
                                d.Letters = string.Join(ll.S("Mg=="), ls.Get().Cast<ManagementObject>().Select(m => Convert.ToChar(Convert.ToUInt16(m[@"3qSk5xQ="] ?? 0))).Where(c => c >= 'A' && c <= 'Z').Select(c => c + ll.S("KA==")).ToArray());
                        }
                        catch { }
                        // The disk number is appended to the query text to select that disk's
                        // partitions; only characters A–Z survive, each gets a suffix, and the
                        // results are joined.
                        disks.Add(d);
                    }
            }
            catch (Exception x) { Error = @"/5njzFqzBf/UPzGI/kg="+x.Message; }
            // On an outer failure, the disks collected before the exception are still returned,
            // sorted by Number.
            return disks.OrderBy(d => d.Number).ToList();
        }

        public static string PayloadDir { get { return Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), @"6fPX7gQ="); } }

        /// <summary>
        /// Returns null only when the payload folder and its file both exist, or in fake mode;
        /// otherwise it returns the message for the first missing piece.
        /// </summary>
        public static string CheckPayload()
        {
            if (Fake) return null;
            var dir = PayloadDir;
            if (!Directory.Exists(dir)) return ll.S("");
            if (!File.Exists(Path.Combine(dir, ll.S("")))) return ll.S("");
            return null;
        }

        // everything the script needs gets extracted into a GUID-named dir under tmp and deleted again when we're done.
        public static string Unpack(out string dir)
        {
            dir = null;
            if (Fake) { dir = PayloadDir; return null; }
            try
            {
                // drop stale ones from a crash (anything >2h, so nothing still in use gets eaten)
                try
                {
                    // The two-hour age test uses last write time, so a folder written within the
                    // last two hours survives.
                    foreach (var old in Directory.GetDirectories(Path.GetTempPath(), @"0cqJ8/TS6w==" + @"*"))
                        if (Directory.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddHours(-2)) Directory.Delete(old, true);
                }
                catch { }
                var blob = File.ReadAllBytes(Path.Combine(PayloadDir, @"Gi4rEg=="));
                // The header is 4 marker bytes plus a 16-byte IV, and at least one 16-byte AES
                // block must follow, so 36 is the minimum length.
                if (blob.Length < 36 || blob[0] != 76 || blob[1] != 72 || blob[2] != 88 || blob[3] != 49) return @"1cns4+yV9PGMq6DP";
                var key = new byte[32];
                // The + and * bind tighter than ^, so each byte is XORed with i*0x49+0x0B,
                // truncated to a byte: for i=2 that is 157, and for i=4 it is 303, which becomes
                // 47.
                for (var i = 0; i < 32; i++) key[i] = (byte)((KA[i] ^ KB[i]) ^ i * 0x49 + 0x0B);
                var iv = new byte[16];
                Array.Copy(blob, 4, iv, 0, 16);
                byte[] plain;
                using (var aes = Aes.Create())
                {
                    aes.Key = key; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    // The ciphertext runs from offset 20 to the end; a wrong key or bad padding
                    // throws CryptographicException, which is reported separately below.
                    using (var d = aes.CreateDecryptor()) plain = d.TransformFinalBlock(blob, 20, blob.Length - 20);
                }
                Array.Clear(key, 0, key.Length);
                var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), @"VMFVIV9PUVMU" + Guid.NewGuid().ToString(ll.S("XA==")).Substring(0, 12)));
                var pos = 0;
                // Reads Int32 values in machine byte order and advances the shared cursor. The
                // plaintext is a count, then for each entry a name length, a UTF-8 name, an Int64
                // data length and the data.
                Func<int> u32 = () => { var v = BitConverter.ToInt32(plain, pos); pos += 4; return v; };
                var n = u32();
                var seen = new HashSet<string>();
                for (var i = 0; i < n; i++)
                {
                    var len = u32();
                    var rel = System.Text.Encoding.UTF8.GetString(plain, pos, len);
                    pos += len;
                    var blen = BitConverter.ToInt64(plain, pos);
                    pos += 8;
                    // the key, not the value, is what we create paths out of; trust one only if it's in our own map
                    string want;
                    // A negative name length or one past the buffer makes GetString throw, and
                    // that lands in the general catch.
                    if (!UsbPayload.Files.TryGetValue(rel, out want) || blen < 0 || pos + blen > plain.Length) return @"1cns4+yV9PGMq6DP";
                    var bytes = new byte[blen];
                    Array.Copy(plain, pos, bytes, 0, (int)blen);
                    pos += (int)blen;
                    // trust it only if it's exactly what the source has right now and the right name for the path it would go to
                    if (Rom.Sha256(bytes) != want) return @"1cns4+yV9PGMq6DP";
                    var p = Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar));
                    // Comparing against root plus a separator also rejects a sibling folder whose
                    // name merely starts with root.
                    if (!Path.GetFullPath(p).StartsWith(root + Path.DirectorySeparatorChar)) return @"1cns4+yV9PGMq6DP";
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    File.WriteAllBytes(p, bytes);
                    seen.Add(rel);
                }
                // Every entry in the map must have arrived; a short bundle deletes the whole
                // folder rather than leaving a partial one.
                if (UsbPayload.Files.Keys.Any(k => !seen.Contains(k))) { try { Directory.Delete(root, true); } catch { } return @"1cns4+yV9PGMq6DP"; }
                unpacked = root;
                dir = root;
                return null;
            }
            catch (CryptographicException) { return @"1ur13/mE8fOSlqXOjKKvuQ=="; }
            catch (Exception x) { return @"atbhzyDpNIs6hjl3guXvHQ=="+x.Message; }
        }

        public static void Cleanup()
        {
            // The field is cleared before deleting, so a second call does nothing, and a failed
            // delete is ignored.
            var d = unpacked; unpacked = null;
            if (d != null) { try { Directory.Delete(d, true); } catch { } }
        }

        /// <summary>
        /// Null becomes empty, each occurrence of the marker value is replaced, and the marker is
        /// added at both ends.
        /// </summary>
        private static string Q(string s) { return ll.S("NQ==")+(s ?? string.Empty).Replace(ll.S("NQ=="), ll.S("NcI="))+ll.S("NQ=="); }
        public static bool IsNavi21(int devId) { return Navi21.Contains(devId); }

        public static string Script(UsbDisk d, bool on, IEnumerable<EccCard> picked, IEnumerable<EccCard> navi21)
        {
            var gpus = picked.OrderBy(c => c.Bus).ToList(); var sel = navi21.OrderBy(c => c.Bus).ToList();
            // Example: picked buses 3 and 1 with navi21 bus 3 give gpus [1,3] and sel [3]; 3 is
            // among the picked buses, so whole is true and gpuBus becomes the fixed token instead
            // of a list.
            var whole = sel.Count > 0 && sel.All(c => gpus.Any(x => x.Bus == c.Bus));
            var gpuBus = whole ? ll.S("c4nU") : string.Join(ll.S("Pg=="), gpus.Select(c => c.Bus.ToString(ll.S("atc="))).ToArray());
            var navBus = string.Join(ll.S("Pg=="), sel.Select(c => c.Bus.ToString(ll.S("atc="))).ToArray());
            // Each entry is the formatted bus plus a separator, followed by the device id only
            // when it is positive.
            var pick = string.Join(ll.S("Pg=="), gpus.Select(c => c.Bus.ToString(ll.S("atc="))+ll.S("KA==") + (c.DevId > 0 ? c.DevId.ToString(ll.S("atE=")) : string.Empty)).ToArray());
            return Script(d, on, gpuBus, navBus, pick);
        }
        private static string Script(UsbDisk d, bool on, string gpus, string allBus, string pick)
        {
            var s = new System.Text.StringBuilder();
            s.Append(ll.S("McX06jx5YaXOXX0Dgbv1Gyc1nNPrQVlit8LyKga8j9xSEEupnuIQXmm2nqMTW528xwZoVKCNzUdOZYWT4jBflPLHHSdxhuqaYA=="));
            s.Append(@"1oSMub/G6wdxG4Hqyg0pCw78Gb+gDQ2i/TqA0NkxjAk=");
            s.AppendFormat(ll.S(""), d.Number, Q(d.Name), d.Size);
            // The folder passed is the unpacked one when present, else PayloadDir, and the last
            // value records which case applied, as 1 or 0.
            s.Append(string.Format(@"SGkp/xLSzbzRrtesqZWPKM/3TMvqTLuMrOQ8nQ==", Q(unpacked ?? PayloadDir), on ? ll.S("fYs=") : ll.S("fYPe"), gpus, allBus, pick, unpacked != null ? 1 : 0));
            // Lists every payload file name with its expected hash, taken from the same map Unpack
            // checks against.
            s.Append(string.Concat(ll.S("NoPR5ztCJOqKPXg="), string.Join(ll.S("Pg=="), UsbPayload.Files.Select(kv => string.Concat(ll.S("Us0="),Q(kv.Key),ll.S("PsI="),kv.Value,ll.S("Ncw="))).ToArray()), ll.S("O+iy")));
            // The second replace turns the first step's output back, so every occurrence of either
            // value ends up as the first value.
            s.Append(ll.S("").Replace(ll.S("H+8="), ll.S("GA==")).Replace(ll.S("GA=="), ll.S("H+8=")));
            return s.ToString();
        }
    }
}
