// EccWindow's name for ll.
static class Loc { public static string S(string s) { return ll.S(s); } }
