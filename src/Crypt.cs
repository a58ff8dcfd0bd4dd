// ModelShop's name for ll.
static class Crypt { public static string S(string s) { return ll.S(s); } }
