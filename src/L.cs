// ModelsForm's name for ll.
static class L { public static string S(string s) { return ll.S(s); } }
