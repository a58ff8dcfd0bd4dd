// GGUF reader: header, metadata, tensor table and split parts of a model file.
using System;
using System.Collections.Generic;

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

    public static Peek Look(string path) { throw new NotSupportedException("Gguf.Look"); }
    public static List<string> Parts(string path) { throw new NotSupportedException("Gguf.Parts"); }
    public static void ReadPart(string file, ModelInfo model, bool meta) { throw new NotSupportedException("Gguf.ReadPart"); }
    public static ModelInfo Read(string path) { throw new NotSupportedException("Gguf.Read"); }
}
