// HfRepo: a model-hub repository: its name, its GGUF files as a ModelShop.Model, plain GETs.
using System;

static class HfRepo
{
    public static string Parse(string s) { throw new NotSupportedException("HfRepo.Parse"); }
    public static ModelShop.Model List(string repo) { throw new NotSupportedException("HfRepo.List"); }
    public static string GetText(string url) { throw new NotSupportedException("HfRepo.GetText"); }
}
