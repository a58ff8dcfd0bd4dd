// Test data: a small GGUF v3 writer and the models the tests open (dense, MoE, split, misnamed part, vision projector).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Tensors and key-values are collected in lists and written only by Save. Save writes the header,
/// the key-values and the tensor infos, then alignment padding, then zeroed tensor data.
/// </summary>
class GgufWriter {
    readonly List<KeyValuePair<string, object>> kv = new List<KeyValuePair<string, object>>();
    readonly List<Tuple<string, int, long[], long>> ts = new List<Tuple<string, int, long[], long>>();   // name, type, dims, bytes
    /// <summary>
    /// Align applies both to tensor offsets and to the start of the data section.
    /// </summary>
    public int Align = 32;

    public GgufWriter Kv(string k, object v) { kv.Add(new KeyValuePair<string, object>(k, v)); return this; }
    // A tensor of ggml type t; bytes from the block sizes of F32, F16, Q8_0, Q4_K, or given for other types.
    public GgufWriter T(string name, int t, long[] dims, long bytes = -1) {
        // The element count is the product of dims. For Q8_0 (type 8) each 32 elements take 34
        // bytes, so 256×256 = 65536 elements make 2048 blocks of 69632 bytes. Q4_K (type 12) packs
        // 256 elements into 144 bytes. Integer division drops any remainder, and other types count
        // one byte per element.
        long n = dims.Aggregate(1L, (a, b) => a * b);
        if (bytes < 0) bytes = t == 0 ? n * 4 : t == 1 ? n * 2 : t == 8 ? n / 32 * 34 : t == 12 ? n / 256 * 144 : n;
        ts.Add(Tuple.Create(name, t, dims, bytes)); return this;
    }

    /// <summary>
    /// Maps a CLR value to its GGUF value-type code. Anything unlisted falls to 12 and is written
    /// as a double, which throws if the value is not a boxed double.
    /// </summary>
    static int TypeOf(object v) {
        if (v is byte) return 0; if (v is sbyte) return 1; if (v is ushort) return 2; if (v is short) return 3; if (v is uint) return 4; if (v is int) return 5;
        if (v is float) return 6; if (v is bool) return 7; if (v is string) return 8; if (v is Array) return 9; if (v is ulong) return 10; if (v is long) return 11; return 12;
    }
    /// <summary>
    /// A GGUF string is a 64-bit byte length followed by the UTF-8 bytes, with no terminator.
    /// </summary>
    static void Str(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((long)b.Length); w.Write(b); }
    static void Val(BinaryWriter w, object v) {
        switch (TypeOf(v)) {
            case 0: w.Write((byte)v); break; case 1: w.Write((sbyte)v); break; case 2: w.Write((ushort)v); break; case 3: w.Write((short)v); break;
            case 4: w.Write((uint)v); break; case 5: w.Write((int)v); break; case 6: w.Write((float)v); break; case 7: w.Write((bool)v ? (byte)1 : (byte)0); break;
            case 8: Str(w, (string)v); break; case 10: w.Write((ulong)v); break; case 11: w.Write((long)v); break; case 12: w.Write((double)v); break;
            // The array's element type is taken from its first element, so an empty array throws.
            case 9: var a = (Array)v; w.Write(TypeOf(a.GetValue(0))); w.Write((long)a.Length); foreach (object x in a) Val(w, x); break;
        }
    }

    public string Save(string path) {
        using (var w = new BinaryWriter(File.Create(path))) {
            // The header: the magic, version 3 as a uint32, then the tensor and key-value counts
            // as int64.
            w.Write(Encoding.ASCII.GetBytes("GGUF")); w.Write(3u); w.Write((long)ts.Count); w.Write((long)kv.Count);
            foreach (var p in kv) { Str(w, p.Key); w.Write(TypeOf(p.Value)); Val(w, p.Value); }
            long off = 0;
            foreach (var t in ts) {
                // The dimension count is written as an int32 and each dimension as an int64. The
                // type is an int32, and the offset is relative to the start of the data.
                Str(w, t.Item1); w.Write(t.Item3.Length); foreach (long d in t.Item3) w.Write(d); w.Write(t.Item2); w.Write(off);
                // Each tensor's size is rounded up to Align. For example, 100 bytes would take
                // 128, while 1024 (a 256-element F32 norm) stays 1024.
                off += (t.Item4 + Align - 1) / Align * Align;
            }
            // Pads the header to a multiple of Align. At position 1000 this writes 24 zero bytes;
            // the outer modulo makes it 0 when the position is already aligned.
            w.Write(new byte[(Align - w.BaseStream.Position % Align) % Align]);
            // The data is all zeros, and off already includes the padding after the last tensor.
            w.Write(new byte[off]);
        }
        return path;
    }

    public static string Dir() { string d = Path.Combine(Path.GetTempPath(), "mh-gguf-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    // A llama-style model: L layers of attention (GQA 8:2) and MLP, embeddings and output; experts > 0 makes it MoE.
    public static GgufWriter Model(int layers = 4, int experts = 0, string arch = null) {
        // Fixed shape: embedding 256, 8 heads, 2 KV heads, 1000 tokens. There are 8 tensors per
        // layer plus 3, so the default 4 layers give 35 tensors.
        arch = arch ?? (experts > 0 ? "qwen3moe" : "llama");
        var g = new GgufWriter().Kv("general.architecture", arch).Kv(arch + ".block_count", (uint)layers).Kv(arch + ".context_length", 32768u)
            .Kv(arch + ".embedding_length", 256u).Kv(arch + ".attention.head_count", 8u).Kv(arch + ".attention.head_count_kv", 2u)
            .Kv("tokenizer.ggml.tokens", Enumerable.Range(0, 1000).Select(i => "t" + i).ToArray());
        if (experts > 0) g.Kv(arch + ".expert_count", (uint)experts).Kv(arch + ".expert_used_count", 2u);
        g.T("token_embd.weight", 1, new long[] { 256, 1000 });
        for (int l = 0; l < layers; l++) {
            foreach (string n in new[] { "attn_q", "attn_k", "attn_v", "attn_output" }) g.T("blk." + l + "." + n + ".weight", 8, new long[] { 256, 256 });
            g.T("blk." + l + ".attn_norm.weight", 0, new long[] { 256 });
            if (experts > 0) foreach (string n in new[] { "ffn_gate_exps", "ffn_up_exps", "ffn_down_exps" }) g.T("blk." + l + "." + n + ".weight", 12, new long[] { 256, 512, experts });
            else foreach (string n in new[] { "ffn_gate", "ffn_up", "ffn_down" }) g.T("blk." + l + "." + n + ".weight", 8, new long[] { 256, 1024 });
        }
        return g.T("output_norm.weight", 0, new long[] { 256 }).T("output.weight", 8, new long[] { 256, 1000 });
    }

    // The model cut in parts by tensors: <name>-0000n-of-0000c.gguf, each part with its split metadata.
    public static List<string> Split(string dir, string name, int parts, int layers = 6) {
        var whole = Model(layers); var files = new List<string>();
        // A ceiling division. The default 6 layers give 51 tensors, so 3 parts get 17 each.
        int per = (whole.ts.Count + parts - 1) / parts;
        for (int p = 0; p < parts; p++) {
            var g = new GgufWriter();
            // Only part 0 carries the model metadata. Every part gets a zero-based split.no,
            // split.count and the total tensor count.
            if (p == 0) g.kv.AddRange(whole.kv);
            g.Kv("split.no", (ushort)p).Kv("split.count", (ushort)parts).Kv("split.tensors.count", whole.ts.Count);
            g.ts.AddRange(whole.ts.Skip(p * per).Take(per));
            // File names number the parts from 1, padded to five digits.
            files.Add(g.Save(Path.Combine(dir, name + "-" + (p + 1).ToString("00000") + "-of-" + parts.ToString("00000") + ".gguf")));
        }
        return files;
    }

    // A vision projector (clip) beside a model.
    public static string Vision(string dir) { return new GgufWriter().Kv("general.architecture", "clip").T("v.patch_embd.weight", 1, new long[] { 16, 16, 3, 64 }).Save(Path.Combine(dir, "mmproj-model-f16.gguf")); }
}
