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

    public double GiB { get { return Bytes / 1073741824.0; } }

    // Bytes of all tensors of one kind.
    public long Sum(Cat c) { return Tensors.Where(t => t.Kind == c).Sum(t => t.NBytes); }

    public long KvLayerBytes(int layer, int ctx, string kType, string vType, int ubatch) { throw new NotSupportedException("ModelInfo.KvLayerBytes"); }
    public long KvTotalBytes(int ctx, string kType, string vType) { throw new NotSupportedException("ModelInfo.KvTotalBytes"); }
}
