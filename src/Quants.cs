// Quant names: the quant tag of a file name, the runtime a quant needs, and files that are not model weights.
using System;

static class Quants
{
    public static string Of(string name) { throw new NotSupportedException("Quants.Of"); }
    public static string Needs(string name) { throw new NotSupportedException("Quants.Needs"); }
    public static bool Extra(string name) { throw new NotSupportedException("Quants.Extra"); }
}
