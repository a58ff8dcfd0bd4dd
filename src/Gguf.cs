// GGUF reader: header, metadata, tensor table and split parts of a model file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

static class Gguf
{
    // A cheap look at a file: enough to tell what it is and which split part.
    public class Peek
    {
        public string Arch = string.Empty;
        public long Bytes;
        public int SplitNo = -1, SplitCount, SplitTensors;   // SplitNo -1: no split metadata
        public bool NextnTensors;
    }

    // ggml tensor types: elements per block and bytes per block (index = type id; 0 = gone or unknown).
    static readonly int[] BlockN = { 1, 1, 32, 32, 0, 0, 32, 32, 32, 32, 256, 256, 256, 256, 256, 256, 256, 256, 256, 256, 32, 256, 256, 256, 1, 1, 1, 1, 1, 256, 1, 0, 0, 0, 256, 256, 0, 0, 0, 32 };
    /// <summary>
    /// Indexed in step with BlockN by type id, and kept the same length, because sizes are computed
    /// only for ids below BlockN.Length with a nonzero BlockN.
    /// </summary>
    static readonly int[] BlockB = { 4, 2, 18, 20, 0, 0, 22, 24, 34, 36, 84, 110, 144, 176, 210, 292, 66, 74, 98, 50, 18, 110, 82, 136, 1, 2, 4, 8, 8, 56, 2, 0, 0, 0, 54, 66, 0, 0, 0, 17 };

    // One parsed file: its metadata (token arrays kept as their count) and tensors with their data offsets.
    class GgufFile
    {
        public Dictionary<string, object> Meta = new Dictionary<string, object>();
        public List<TensorInfo> Tensors = new List<TensorInfo>();
        /// <summary>
        /// These lists run in step with Tensors by index; Offs are relative to DataStart until
        /// Parse adds it.
        /// </summary>
        public List<long> Elems = new List<long>(), Offs = new List<long>();
        public List<int> Types = new List<int>();
        public long DataStart, Length;
    }

    static GgufFile Parse(string path, bool tensors)
    {
        // ReadWrite sharing lets a file be read while another process still has it open for
        // writing.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
        using (var r = new BinaryReader(fs, Encoding.UTF8))
        {
            // 24 bytes is the magic, the version and the two 8-byte counts; too short or the wrong
            // magic gives null rather than an error.
            if (fs.Length < 24 || r.ReadUInt32() != 0x46554747) return null;   // "GGUF"
            uint ver = r.ReadUInt32();
            if (ver < 2 || ver > 3) throw new InvalidDataException("GGUF version " + ver + " is not supported");
            var f = new GgufFile { Length = fs.Length };
            long nt = r.ReadInt64(), nkv = r.ReadInt64();
            // The caps keep a damaged header from driving huge loops or allocations.
            if (nt < 0 || nkv < 0 || nt > 1 << 24 || nkv > 1 << 20) throw new InvalidDataException("bad GGUF header");
            // Every key-value pair is read even when tensors is false, because the tensor table
            // starts right after them.
            for (long i = 0; i < nkv; i++) { string k = Str(r); f.Meta[k] = Value(r, r.ReadInt32()); }
            if (!tensors) return f;
            for (long i = 0; i < nt; i++)
            {
                string name = Str(r);
                int nd = r.ReadInt32(); long n = 1;
                if (nd < 0 || nd > 8) throw new InvalidDataException("bad tensor " + name);
                // The element count is the product of the dimensions; zero dimensions give 1.
                for (int d = 0; d < nd; d++) n *= r.ReadInt64();
                f.Types.Add(r.ReadInt32()); f.Offs.Add(r.ReadInt64()); f.Elems.Add(n);
                f.Tensors.Add(new TensorInfo { Name = name, File = path, Layer = LayerOf(name), Kind = KindOf(name) });
            }
            long align = Math.Max(1, Num(f.Meta, "general.alignment", 32));
            // The data starts at the next multiple of the alignment: position 1000 with alignment
            // 32 gives 1024; the alignment is clamped to at least 1.
            f.DataStart = (fs.Position + align - 1) / align * align;
            // Indices are sorted by offset so that each tensor's gap runs to the next tensor in
            // the file, and the last one's gap runs to the end of the file.
            var next = f.Offs.Select((o, i) => i).OrderBy(i => f.Offs[i]).ToList();
            for (int j = 0; j < next.Count; j++)
            {
                int i = next[j], t = f.Types[i];
                f.Tensors[i].Offset = f.DataStart + f.Offs[i];
                long gap = (j + 1 < next.Count ? f.Offs[next[j + 1]] : f.Length - f.DataStart) - f.Offs[i];
                // A known type is sized from whole blocks: 4096 elements with 32 per block and 18
                // bytes per block give 128 × 18 = 2304 bytes; an unknown type takes its gap, never
                // below 0.
                f.Tensors[i].NBytes = t >= 0 && t < BlockN.Length && BlockN[t] > 0 ? f.Elems[i] / BlockN[t] * BlockB[t] : Math.Max(0, gap);
            }
            return f;
        }
    }

    static string Str(BinaryReader r)
    {
        long n = r.ReadInt64();
        if (n < 0 || n > 1 << 26) throw new InvalidDataException("bad GGUF string");
        // A string may be up to 64 MiB; near the end of the stream ReadBytes can return fewer
        // bytes than n.
        return Encoding.UTF8.GetString(r.ReadBytes((int)n));
    }

    // One metadata value of GGUF type t; arrays of numbers are kept (up to 4096), bigger or string arrays as their count.
    static object Value(BinaryReader r, int t)
    {
        switch (t)
        {
            case 0: return (long)r.ReadByte();
            case 1: return (long)r.ReadSByte();
            case 2: return (long)r.ReadUInt16();
            case 3: return (long)r.ReadInt16();
            case 4: return (long)r.ReadUInt32();
            case 5: return (long)r.ReadInt32();
            case 6: return (double)r.ReadSingle();
            case 7: return r.ReadByte() != 0;
            case 8: return Str(r);
            case 9:
                int et = r.ReadInt32(); long n = r.ReadInt64();
                // Bytes per element, by type id; strings (8) and arrays (9) have no fixed size,
                // and nested arrays are rejected.
                int[] size = { 1, 1, 2, 2, 4, 4, 4, 1, 0, 0, 8, 8, 8 };
                if (et < 0 || et >= size.Length || et == 9 || n < 0) throw new InvalidDataException("bad GGUF array");
                if (et == 8 || n > 4096)
                {
                    // A string array is skipped by reading each string's length and seeking past
                    // its bytes.
                    if (et == 8) for (long i = 0; i < n; i++) r.BaseStream.Seek(r.ReadInt64(), SeekOrigin.Current);
                    else r.BaseStream.Seek(n * size[et], SeekOrigin.Current);
                    // The count is returned as a long, so Num reads such an array as its length: a
                    // vocabulary of 150000 tokens gives 150000.
                    return n;
                }
                var a = new object[n];
                for (long i = 0; i < n; i++) a[i] = Value(r, et);
                return a;
            case 10: return (long)r.ReadUInt64();
            case 11: return r.ReadInt64();
            case 12: return r.ReadDouble();
            default: throw new InvalidDataException("bad GGUF value type " + t);
        }
    }

    internal static long Num(Dictionary<string, object> m, string k, long def)
    {
        object v;
        if (!m.TryGetValue(k, out v)) return def;
        // A kept array gives its largest element, for example the biggest of per-layer values; an
        // empty one gives the default.
        if (v is object[]) return ((object[])v).Length > 0 ? ((object[])v).Max(x => Convert.ToInt64(x)) : def;
        return v is bool ? ((bool)v ? 1 : 0) : v is string ? def : Convert.ToInt64(v);
    }

    static int LayerOf(string name)
    {
        int d;
        if (!name.StartsWith("blk.")) return -1;
        int e = name.IndexOf('.', 4);
        // "blk.12.attn_q.weight" gives 12; "blk.x.y" and "blk.5" with no second dot give -1.
        return e > 4 && int.TryParse(name.Substring(4, e - 4), out d) ? d : -1;
    }

    static Cat KindOf(string name)
    {
        // The order matters: an expert tensor under "blk." must be caught before the Core test.
        if (name.Contains("_exps")) return Cat.Experts;
        if (name.StartsWith("blk.")) return Cat.Core;
        if (name.StartsWith("per_layer_token_embd")) return Cat.BigTable;
        if (name.StartsWith("token_embd") || name.StartsWith("position_embd") || name.StartsWith("token_types")) return Cat.Embed;
        if (name.StartsWith("output")) return Cat.Output;
        return Cat.Other;
    }

    // A cheap look at a file: enough to tell what it is and which split part.
    public static Peek Look(string path)
    {
        try
        {
            var f = Parse(path, true);
            if (f == null) return null;
            string arch = Meta(f.Meta, "general.architecture");
            // SplitNo is read only when the key exists, so -1 still marks a file without split
            // metadata.
            return new Peek { Arch = arch, Bytes = f.Length,
                SplitNo = f.Meta.ContainsKey("split.no") ? (int)Num(f.Meta, "split.no", -1) : -1,
                SplitCount = (int)Num(f.Meta, "split.count", 0), SplitTensors = (int)Num(f.Meta, "split.tensors.count", 0),
                NextnTensors = f.Tensors.Any(t => t.Name.Contains(".nextn.")) };
        }
        catch { return null; }
    }

    static string Meta(Dictionary<string, object> m, string k) { object v; return m.TryGetValue(k, out v) && v is string ? (string)v : string.Empty; }

    // The files of a model: all its split parts that exist (by name), or the file alone.
    public static List<string> Parts(string path)
    {
        var m = SplitName.Match(path);
        if (!m.Success) return new List<string> { path };
        int count = int.Parse(m.Groups[3].Value);
        // Parts 1 to count are named with five-digit numbers, and any part missing on disk is
        // dropped, so the list can be shorter than count.
        return Enumerable.Range(1, count).Select(n => m.Groups[1].Value + "-" + n.ToString("00000") + "-of-" + m.Groups[3].Value + ".gguf").Where(File.Exists).ToList();
    }

    // Adds one file's tensors to the model; meta also takes the model's metadata from it.
    public static void ReadPart(string file, ModelInfo model, bool meta)
    {
        var f = Parse(file, true);
        if (f == null) throw new InvalidDataException(Path.GetFileName(file) + " is not a GGUF file");
        model.Tensors.AddRange(f.Tensors);
        for (int i = 0; i < f.Tensors.Count; i++)
        {
            model.Params += f.Elems[i];
            int t = f.Types[i];
            if (t < 0 || t >= BlockN.Length || BlockN[t] == 0)
                model.OddTypes = string.Join(", ", model.OddTypes.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries).Union(new[] { "type " + t }).ToArray());
        }
        if (meta) model.Meta(f.Meta, Meta(f.Meta, "general.architecture"));
    }

    // The whole model: metadata from the first part, tensors from every part; null when the file is not GGUF.
    public static ModelInfo Read(string path)
    {
        var first = Parse(path, false);
        if (first == null) return null;
        var parts = Parts(path);
        // When the given file is not among the parts found, it is read alone.
        if (!parts.Contains(path)) parts = new List<string> { path };
        var m = new ModelInfo { Path = path };
        // Only the first part supplies the model's metadata.
        for (int i = 0; i < parts.Count; i++) ReadPart(parts[i], m, i == 0);
        m.Bytes = parts.Sum(p => new FileInfo(p).Length);
        // With 3 of 4 parts present, parts.Count is below split.count and TensorsOk is false.
        m.TensorsOk = m.Tensors.Count > 0 && parts.Count >= Num(first.Meta, "split.count", 1);
        // Bits per weight: 4e9 tensor bytes over 8e9 parameters gives 4e9 × 8 / 8e9 = 4.0.
        m.Bpw = m.Params > 0 ? m.Tensors.Sum(t => t.NBytes) * 8.0 / m.Params : 0;
        if (m.OddTypes != string.Empty) m.Needs = ll.S("YpfR+DM=");   // types plain ggml lacks: the modified runtime (MainForm.LinksAndRuntime's prismModel)
        return m;
    }
}
