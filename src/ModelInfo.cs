// What a GGUF model is: read from its metadata and tensor table (Gguf.Read).
using System;
using System.Collections.Generic;
using System.Linq;

class ModelInfo
{
    public string Path = string.Empty, Arch = string.Empty, AttnKind = string.Empty;
    public string Needs = string.Empty, OddTypes = string.Empty;   // a runtime the tensor types need, and those types
    public long Params, Bytes;
    public double Bpw;
    public int Layers, NextN, CtxTrain, Embd, Vocab, Experts, ExpertsUsed;
    public bool IsMoE, Mla, Dsv4, TensorsOk;
    public List<TensorInfo> Tensors = new List<TensorInfo>();

    // What the KV cache needs: heads per layer (0: no KV there), key/value lengths, MLA latent and rope widths, sliding window.
    int[] kvHeads = new int[0];
    bool[] swa = new bool[0];
    int keyLen, valLen, kvLora, rope, window;

    public double GiB { get { return Bytes / 1073741824.0; } }

    // Bytes of all tensors of one kind.
    public long Sum(Cat c) { return Tensors.Where(t => t.Kind == c).Sum(t => t.NBytes); }

    // Takes the model's description from the GGUF metadata keys of its architecture.
    internal void Meta(Dictionary<string, object> m, string arch)
    {
        Func<string, long, long> n = (k, d) => Gguf.Num(m, arch + "." + k, d);
        Arch = arch;
        Layers = (int)n("block_count", 0);
        NextN = (int)n("nextn_predict_layers", 0);
        CtxTrain = (int)n("context_length", 0);
        Embd = (int)n("embedding_length", 0);
        object tok;
        Vocab = (int)n("vocab_size", m.TryGetValue("tokenizer.ggml.tokens", out tok) ? (tok is object[] ? ((object[])tok).Length : Convert.ToInt64(tok)) : 0);
        Experts = (int)n("expert_count", 0);
        ExpertsUsed = (int)n("expert_used_count", 0);
        IsMoE = Experts > 1;
        Dsv4 = arch == "deepseek4";
        int heads = (int)n("attention.head_count", 0);
        kvHeads = PerLayer(m, arch + ".attention.head_count_kv", heads);
        keyLen = (int)n("attention.key_length", heads > 0 ? Embd / heads : 0);
        valLen = (int)n("attention.value_length", keyLen);
        kvLora = (int)n("attention.kv_lora_rank", 0);
        rope = (int)n("rope.dimension_count", 64);
        Mla = kvLora > 0;
        window = (int)n("attention.sliding_window", 0);
        object pat; m.TryGetValue(arch + ".attention.sliding_window_pattern", out pat);
        int period = pat is long ? (int)(long)pat : arch == "gemma2" || arch == "gpt-oss" ? 2 : arch == "gemma3" ? 6 : arch == "cohere2" || arch == "llama4" ? 4 : 2;
        swa = Enumerable.Range(0, Layers).Select(i => window > 0 && (pat is object[] ? i < ((object[])pat).Length && Convert.ToBoolean(((object[])pat)[i]) : period > 0 && i % period < period - 1)).ToArray();
        int kvMax = kvHeads.DefaultIfEmpty(0).Max();
        AttnKind = Mla ? "MLA" : kvMax == 0 ? "no attention" : kvMax == 1 ? "MQA" : kvMax < heads ? "GQA " + heads / kvMax + ":1" : "MHA";
        if (kvHeads.Any(h => h == 0) && kvMax > 0) AttnKind += ", " + kvHeads.Count(h => h > 0) + " attention layers";
        if (swa.Any(s => s)) AttnKind += ", window " + window;
    }

    // A per-layer value: an array of one per layer, or one number for all.
    int[] PerLayer(Dictionary<string, object> m, string k, int def)
    {
        object v; m.TryGetValue(k, out v);
        return Enumerable.Range(0, Layers).Select(i => v is object[] ? (i < ((object[])v).Length ? Convert.ToInt32(((object[])v)[i]) : 0) : v != null && !(v is string) ? Convert.ToInt32(v) : def).ToArray();
    }

    // Bytes per element of a KV cache type: what MainForm.UI:186 hands in for full, half and quarter (KvIndex 1, 0, 2), or a ggml type name.
    static double Bpe(string t)
    {
        if (t == ll.S("dNSO")) return 2;
        if (t == ll.S("Y93nuw==")) return 1;
        if (t == ll.S("Y9Hnuw==")) return 0.5;
        switch ((t ?? string.Empty).ToLowerInvariant())
        {
            case "f32": return 4;
            case "q8_0": return 34 / 32.0;
            case "q5_1": return 24 / 32.0;
            case "q5_0": return 22 / 32.0;
            case "q4_1": return 20 / 32.0;
            case "q4_0": case "iq4_nl": return 18 / 32.0;
            default: return 2;
        }
    }

    // KV cache bytes of one layer at ctx tokens; a sliding-window layer keeps only its window (plus one batch).
    public long KvLayerBytes(int layer, int ctx, string kType, string vType, int ubatch)
    {
        if (layer < 0 || layer >= kvHeads.Length || kvHeads[layer] <= 0) return 0;
        long tok = swa[layer] ? Math.Min(ctx, (window + ubatch + 255) / 256 * 256) : ctx;
        if (Mla) return (long)(tok * (kvLora + rope) * Bpe(kType));
        return (long)(tok * kvHeads[layer] * (keyLen * Bpe(kType) + valLen * Bpe(vType)));
    }

    public long KvTotalBytes(int ctx, string kType, string vType)
    {
        long s = 0;
        for (int i = 0; i < Layers; i++) s += KvLayerBytes(i, ctx, kType, vType, 512);
        return s;
    }
}
