// Lic: licence server calls and the offline token check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Lic
{
    public const string T_Launchpad = "launchpad";
    public const string P_Pro = "pro";

    // Licence and site server address, from the setting MODELHOST_SITE; empty means no server.
    public const string ServerVar = "MODELHOST_SITE";
    /// <summary>
    /// Read once, when the class is first used, and trimmed. An empty value makes Call return at
    /// once with Reached false.
    /// </summary>
    public static string Server = (Environment.GetEnvironmentVariable(ServerVar) ?? string.Empty).Trim();

    /// <summary>
    /// Unix seconds, the unit of every time field in a token.
    /// </summary>
    public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
    public static DateTime When(long t) { return DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime; }

    // Tokens are signed with RSA (SHA-256, PKCS#1 v1.5) against this public modulus (exponent 65537).
    // It is a random number: no private half was ever made, so no token passes.
    const string PublicKey = "5j+ybuHGklrLqcJFyOMxswZuflDbSSqXX32NXC5X6h2QsqzS85CWP7VtYbHeV6z05QrEdRnDRSdo3IZ4C7JT6U7t6ZPw5Jb/U5rJUyREr5X0CYnFmK2aexsDGzuRsZvJbJYZ1iRd7ft1zTd4fYjV+/9MzroUVqcGncQLjw+LOO+xzvL+7YifbxCXLvhPJeFfelapCoi/5EO+pFOyQ930WJh8gcsuIn1y1SsgJxCvz5PpwXs+G7KTWpip3lPQ8f9DqT3Gh5dJ+tEmR0ce7qK7f6jayGC4GLesStmyexegR+vidlOLFcyteSX72PYACMeDvNL99gbTwKcNsujOGUB0lw==";

    public class Token
    {
        public bool Pro, Perpetual, AutoRenew;
        public string Plan = string.Empty, Last4 = string.Empty;
        public int Seats = 1;
        public long Expires, Checked, PaidUntil, UpdatesUntil;
        public Dictionary<string, long> Tools = new Dictionary<string, long>();
        /// <summary>
        /// A tool counts only while its until-time is later than now. A missing tool, or an until
        /// value of 0, means no.
        /// </summary>
        public bool HasTool(string code) { long u; return Tools.TryGetValue(code, out u) && u > Now; }
    }

    public class Answer
    {
        /// <summary>
        /// Reached is true only when the server answered with a JSON object; Ok and Definite are
        /// then copied from that answer.
        /// </summary>
        public bool Ok, Reached, Definite;
        public string Token = string.Empty, Message = string.Empty, Notice = string.Empty, Warning = string.Empty, BuyUrl = string.Empty;
    }

    /// <summary>
    /// Returns null for text that is not JSON or whose top level is not an object, so callers test
    /// for null.
    /// </summary>
    static Dictionary<string, object> Json(string s) { try { return new JavaScriptSerializer().DeserializeObject(s) as Dictionary<string, object>; } catch { return null; } }
    /// <summary>
    /// A missing key or a null value gives an empty string. Numbers are formatted with the
    /// invariant culture so L can parse them.
    /// </summary>
    static string S(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : string.Empty; }
    /// <summary>
    /// Missing or non-integer values read as 0.
    /// </summary>
    static long L(Dictionary<string, object> d, string k) { long n; return long.TryParse(S(d, k), out n) ? n : 0; }
    /// <summary>
    /// True only for JSON true, which formats as "True", or for the string "true" in any case.
    /// </summary>
    static bool B(Dictionary<string, object> d, string k) { return S(d, k).ToLowerInvariant() == "true"; }
    /// <summary>
    /// Turns base64url into plain base64 and pads it to a multiple of four. Length 10 gets (4 - 2)
    /// % 4 = 2 '=', and length 12 gets none. Returns null when the result still does not decode.
    /// </summary>
    static byte[] B64(string s) { try { s = s.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4)); } catch { return null; } }

    // A token is base64url(payload JSON) "." base64url(signature of the payload bytes).
    public static Token Read(string token, out string why)
    {
        why = string.Empty;
        string[] p = (token ?? string.Empty).Split('.');
        // Exactly two dot-separated parts are required; anything else leaves both arrays null.
        byte[] body = p.Length == 2 ? B64(p[0]) : null, sig = p.Length == 2 ? B64(p[1]) : null;
        Dictionary<string, object> d = body != null && sig != null ? Json(Encoding.UTF8.GetString(body)) : null;
        if (d == null) { why = "the licence token is malformed"; return null; }
        bool signed;
        using (var rsa = new RSACryptoServiceProvider())
        {
            // RSAParameters takes big-endian byte arrays for both the modulus and the exponent.
            rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(PublicKey), Exponent = new byte[] { 1, 0, 1 } });
            // VerifyData hashes the payload bytes with SHA-256 and checks the signature against
            // them. A CryptographicException, such as one from a wrongly sized signature, counts
            // as unsigned.
            try { signed = rsa.VerifyData(body, "SHA256", sig); } catch (CryptographicException) { signed = false; }
        }
        if (!signed) { why = "the licence token is not signed by the licence key"; return null; }
        // Seats is at least 1 even when absent or zero. Absent times read as 0.
        var t = new Token { Pro = B(d, "pro"), Perpetual = B(d, "perpetual"), AutoRenew = B(d, "autorenew"), Plan = S(d, "plan"), Last4 = S(d, "key"),
            Seats = (int)Math.Max(1, L(d, "seats")), Expires = L(d, "exp"), Checked = L(d, "iat"), PaidUntil = L(d, "paid"), UpdatesUntil = L(d, "upd") };
        object tools; var td = d.TryGetValue("tools", out tools) ? tools as Dictionary<string, object> : null;
        // Each tool maps to its until-time; a non-numeric value becomes 0, so HasTool is false for
        // it.
        if (td != null) foreach (var kv in td) t.Tools[kv.Key] = L(td, kv.Key);
        // The checks run in order and the first failure sets why. The iat time may be up to an
        // hour (3600 s) in the future before the clock counts as behind.
        if (S(d, "machine") != MachineId()) why = "the licence token is for another machine";
        else if (t.Checked > Now + 3600) why = "the clock is behind the licence check of " + When(t.Checked).ToString("dd MMM yyyy HH:mm");
        else if (t.Expires <= Now) why = "the licence token expired on " + When(t.Expires).ToString("dd MMM yyyy HH:mm");
        // Any failure returns null with why explaining it; success returns the token with why
        // empty.
        return why == string.Empty ? t : null;
    }

    // Asks the licence server (POST {server}/licence); never throws, an unreachable server gives Reached = false.
    public static Answer Call(string action, string key, string machine)
    {
        var a = new Answer();
        if (Server == string.Empty) { a.Message = "no licence server is set (" + ServerVar + ")"; return a; }
        // The key is sent in its grouped form, together with the machine id and the caller's
        // display name.
        string body = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "action", action }, { "key", PrettyKey(key) }, { "machine", MachineId() }, { "name", machine } });
        Dictionary<string, object> d;
        // Any exception from Post, such as a timeout or no connection, leaves Reached false with
        // the error in Message.
        try { d = Json(Post(Server.TrimEnd('/') + "/licence", body)); }
        catch (Exception e) { a.Message = "the licence server was not reached: " + e.Message; return a; }
        // A reply that is not a JSON object also leaves Reached false.
        if (d == null) { a.Message = "the licence server's answer was not understood"; return a; }
        a.Reached = true; a.Ok = B(d, "ok"); a.Definite = B(d, "definite");
        a.Token = S(d, "token"); a.Message = S(d, "message"); a.Notice = S(d, "notice"); a.Warning = S(d, "warning"); a.BuyUrl = S(d, "buy");
        return a;
    }

    // Posts JSON and returns the answer's body, also for an error status; throws when nothing answers.
    public static string Post(string url, string json)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        // The 15000 ms timeout applies to both getting the request stream and getting the
        // response.
        req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 15000;
        byte[] b = Encoding.UTF8.GetBytes(json);
        using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        WebResponse r;
        try { r = req.GetResponse(); }
        catch (WebException e) { if (e.Response == null) throw; r = e.Response; }
        using (r) using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
    }

    // Keys are letters and digits; shown in groups of four.
    public static string NormKey(string key)
    {
        var sb = new StringBuilder();
        // Only ASCII letters and digits are kept, upper-cased: "ab12-cd34" becomes "AB12CD34".
        foreach (char c in key ?? string.Empty) if (char.IsLetterOrDigit(c) && c < 128) sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }
    public static string PrettyKey(string key)
    {
        string k = NormKey(key); var sb = new StringBuilder();
        // A dash goes before every fourth character after the first, so 16 characters become
        // XXXX-XXXX-XXXX-XXXX.
        for (int i = 0; i < k.Length; i++) { if (i > 0 && i % 4 == 0) sb.Append('-'); sb.Append(k[i]); }
        return sb.ToString();
    }

    public static string MachineId()
    {
        try
        {
            // On Windows the MachineGuid value is read from the 64-bit registry view.
            if (Os.Win)
                using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return Convert.ToString(k.GetValue("MachineGuid"));
            // Elsewhere the first machine-id file that exists is used, trimmed.
            foreach (string f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(f)) return File.ReadAllText(f).Trim();
        }
        catch { }
        // If a read throws or nothing is found, the machine name is used instead.
        return Environment.MachineName;
    }
}
