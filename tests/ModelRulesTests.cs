// The rules under the Setup and Place pages: GGUF values and alignment, KV sizes, split parts, the stand-in server.
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ModelRulesTests {
    [Fact]
    public void GgufReadsEveryValueTypeAndHonoursTheAlignment() {
        string d = GgufWriter.Dir();
        // One key of every scalar type, a string array and a 5000-element int array are written,
        // and the llama.* sizes use byte, ulong, short and long, so each must be widened into the
        // int values checked below.
        var g = new GgufWriter { Align = 64 }.Kv("general.architecture", "llama").Kv("general.alignment", 64u)
            .Kv("x.u8", (byte)1).Kv("x.i8", (sbyte)-1).Kv("x.u16", (ushort)2).Kv("x.i16", (short)-2).Kv("x.f32", 1.5f).Kv("x.bool", true)
            .Kv("x.u64", 9UL).Kv("x.i64", -9L).Kv("x.f64", 2.5).Kv("x.strs", new[] { "a", "bb" }).Kv("x.big", Enumerable.Range(0, 5000).ToArray())
            .Kv("llama.block_count", (byte)2).Kv("llama.context_length", 65536UL).Kv("llama.embedding_length", (short)128).Kv("llama.vocab_size", 77L)
            .T("blk.0.attn_q.weight", 1, new long[] { 128, 128 }).T("blk.1.odd.weight", 45, new long[] { 100 }, 100).T("output.weight", 0, new long[] { 128, 3 });
        var m = Gguf.Read(g.Save(Path.Combine(d, "m.gguf")));
        Assert.Equal(new object[] { 2, 65536, 128, 77 }, new object[] { m.Layers, m.CtxTrain, m.Embd, m.Vocab });
        // Type 1 counts two bytes per element (128 × 128 × 2 = 32768) and type 0 four (128 × 3 × 4
        // = 1536); the 100 bytes of type 45 grow to 128, the next multiple of 64.
        Assert.Equal(new long[] { 128 * 128 * 2, 128, 128 * 3 * 4 }, m.Tensors.Select(t => t.NBytes));   // the odd type: its 64-aligned gap
        // The layer comes from the blk.N prefix; output.weight has none and gets -1.
        Assert.Equal(new[] { 0, 1, -1 }, m.Tensors.Select(t => t.Layer));
        Assert.Equal(new[] { Cat.Core, Cat.Core, Cat.Output }, m.Tensors.Select(t => t.Kind).ToArray());
        // An unknown type is named in OddTypes, yet TensorsOk stays true.
        Assert.Equal("type 45", m.OddTypes);
        Assert.True(m.TensorsOk);
        Assert.Null(Gguf.Read(WriteText(d, "notes.gguf")));
        Assert.Null(Gguf.Look(Path.Combine(d, "notes.gguf")));
    }

    static string WriteText(string d, string n) { string p = Path.Combine(d, n); File.WriteAllText(p, "not a model at all, only some words"); return p; }

    /// <summary>
    /// Base for the KV cases: 6 layers, embedding 4096 and 32 heads, so one head is 4096 / 32 = 128
    /// wide; the caller adds its own keys.
    /// </summary>
    static ModelInfo Kv(Action<GgufWriter> more) {
        var g = new GgufWriter().Kv("general.architecture", "a").Kv("a.block_count", 6u).Kv("a.embedding_length", 4096u).Kv("a.attention.head_count", 32u);
        more(g);
        return Gguf.Read(g.T("blk.0.x.weight", 0, new long[] { 4 }).Save(Path.Combine(GgufWriter.Dir(), "kv.gguf")));
    }

    [Fact]
    public void KvBytesFollowGqaMlaSlidingWindowAndLayersWithoutKv() {
        var gqa = Kv(g => g.Kv("a.attention.head_count_kv", 8u));
        // Per layer: context 4096 × 8 KV heads × (128 K values + 128 V values) × 2 bytes of f16 =
        // 16 777 216.
        Assert.Equal(4096L * 8 * (128 * 2 + 128 * 2), gqa.KvLayerBytes(0, 4096, "f16", "f16", 512));
        // q8_0 stores 34 bytes per 32 values, so V costs 128 × 34 / 32 = 136 bytes a head against
        // 256 for the f16 K; the product is cut to a whole number.
        Assert.Equal((long)(4096L * 8 * 128 * (2 + 34 / 32.0)), gqa.KvLayerBytes(0, 4096, "f16", "q8_0", 512));
        Assert.Equal(6 * gqa.KvLayerBytes(0, 4096, "f16", "f16", 512), gqa.KvTotalBytes(4096, "f16", "f16"));
        Assert.StartsWith("GQA 4:1", gqa.AttnKind);

        var mla = Kv(g => g.Kv("a.attention.kv_lora_rank", 512u).Kv("a.rope.dimension_count", 64u));
        Assert.True(mla.Mla);
        // With kv_lora_rank 512 and a 64-wide rope part, each token stores 576 values at 2 bytes,
        // whatever the head counts.
        Assert.Equal(4096L * 576 * 2, mla.KvLayerBytes(3, 4096, "f16", "f16", 512));

        var swa = Kv(g => g.Kv("a.attention.head_count_kv", 8u).Kv("a.attention.sliding_window", 1024u).Kv("a.attention.sliding_window_pattern", 3u));
        // With pattern 3, layer 2 is sized for the whole 32768 context, while layer 0 is windowed.
        long full = swa.KvLayerBytes(2, 32768, "f16", "f16", 512);
        Assert.Equal(32768L * 8 * (128 * 2 + 128 * 2), full);
        // Window 1024 plus batch 512 is 1536, already a multiple of 256 (6 × 256), so layer 0
        // holds 1536 / 32768 of the full size.
        Assert.Equal(full * 1536 / 32768, swa.KvLayerBytes(0, 32768, "f16", "f16", 512));   // window + one batch, padded to 256
        // At a 1024 context the window never fills, so the cache follows the context and is 32768
        // / 1024 = 32 times smaller than the full layer.
        Assert.Equal(full, swa.KvLayerBytes(0, 1024, "f16", "f16", 512) * 32);

        var hybrid = Kv(g => g.Kv("a.attention.head_count_kv", new uint[] { 0, 8, 0, 8, 0, 0 }));
        Assert.Equal(new[] { false, true, false, true, false, false }, Enumerable.Range(0, 6).Select(i => hybrid.KvLayerBytes(i, 1024, "f16", "f16", 512) > 0));
        // Only layers 1 and 3 hold KV, so the total is twice one of them.
        Assert.Equal(2 * hybrid.KvLayerBytes(1, 1024, "f16", "f16", 512), hybrid.KvTotalBytes(1024, "f16", "f16"));
    }

    [Fact]
    public void SplitPartsAreFoundByNameAndReadTogether() {
        string d = GgufWriter.Dir();
        var parts = GgufWriter.Split(d, "big", 3);
        Assert.Equal(parts, Gguf.Parts(parts[1]));
        var m = Gguf.Read(parts[0]);
        Assert.True(m.TensorsOk);
        Assert.Equal(6, m.Layers);
        Assert.Equal(3, m.Tensors.Select(t => t.File).Distinct().Count());
        // Reading the first part gathers tensors from all three files, and Bytes is the sum of
        // their sizes.
        Assert.Equal(parts.Sum(p => new FileInfo(p).Length), m.Bytes);
        var pk = Gguf.Look(parts[2]);
        // SplitNo counts from zero, so the third file reports 2 of 3.
        Assert.Equal(new[] { 2, 3 }, new[] { pk.SplitNo, pk.SplitCount });
        File.Move(parts[2], Path.Combine(d, "big-part3.gguf"));                      // a misnamed part: found by its metadata only
        Assert.Equal(2, Gguf.Look(Path.Combine(d, "big-part3.gguf")).SplitNo);
        // Once the third file no longer has the expected name, reading from the first part no
        // longer finds every tensor.
        Assert.False(Gguf.Read(parts[0]).TensorsOk);
        Assert.Equal("clip", Gguf.Look(GgufWriter.Vision(d)).Arch);
    }

    [Fact]
    public void HwShellAndGpuBandwidth() {
        Assert.Equal(1008, Hw.GpuBandwidth("NVIDIA GeForce RTX 4090"));
        Assert.Equal("hi", Hw.Shell("echo", "hi", null, 5000).Trim());
        Assert.Equal(string.Empty, Hw.Shell("/no/such/program", "", null, 1000));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Hw.Shell("sleep", "20", null, 300);                                          // killed on its timeout
        // The 5 s bound only shows that Shell came back near its 300 ms limit rather than after
        // the 20 s sleep.
        Assert.True(sw.ElapsedMilliseconds < 5000);
    }
}
