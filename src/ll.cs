// The program's hidden strings. They stay hidden: S hands its argument back unchanged.
static class ll { public static string S(string s) { return s; } }
