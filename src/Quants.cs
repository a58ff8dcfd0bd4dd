// Quant names: the quant tag of a file name, the runtime a quant needs, and files that are not model weights.
using System.Text.RegularExpressions;

static class Quants
{
    static readonly Regex Tag = new Regex(@"(?<![A-Za-z0-9])(I?Q\d(_[A-Z0-9]+)*|T?Q\d_\d|MXFP4(_MOE)?|BF16|F16|F32)(?![A-Za-z0-9])", RegexOptions.IgnoreCase);

    // The quant tag in a file name (Q4_K_M, IQ2_XXS, BF16 …), upper case; empty when none.
    public static string Of(string name) { var m = Tag.Match(name ?? string.Empty); return m.Success ? m.Value.ToUpperInvariant() : string.Empty; }

    // The runtime a quant needs beyond plain llama.cpp: none known by name (Gguf.Read tells it from the tensor types).
    public static string Needs(string name) { return string.Empty; }

    // Files beside the weights: vision projectors, importance matrices, text, pictures.
    public static bool Extra(string name)
    {
        string n = (name ?? string.Empty).ToLowerInvariant();
        return n.Contains("mmproj") || n.Contains("imatrix") || !n.EndsWith(".gguf");
    }
}
