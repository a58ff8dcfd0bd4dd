// The split-part file name: <base>-00001-of-00003.gguf (1 = base, 2 = part, 3 = count).
using System.Text.RegularExpressions;

static class SplitName
{
    public static readonly Regex Rx = new Regex(@"^(.*)-(\d{5})-of-(\d{5})\.gguf$", RegexOptions.IgnoreCase);
    public static Match Match(string path) { return Rx.Match(path ?? string.Empty); }
}
