// Lic: licence server calls and the offline token check (declaration stage: the checks refuse by throwing NotSupported).
using System;
using System.Collections.Generic;

static class Lic
{
    public const string T_Launchpad = "launchpad";
    public const string P_Pro = "pro";

    // Licence and site server address; empty means no server.
    public static string Server = string.Empty;

    public static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
    public static DateTime When(long t) { return DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime; }

    public class Token
    {
        public bool Pro, Perpetual, AutoRenew;
        public string Plan = string.Empty, Last4 = string.Empty;
        public int Seats = 1;
        public long Expires, Checked, PaidUntil, UpdatesUntil;
        public Dictionary<string, long> Tools = new Dictionary<string, long>();
        public bool HasTool(string code) { throw new NotSupportedException("Lic.Token.HasTool"); }
    }

    public class Answer
    {
        public bool Ok, Reached, Definite;
        public string Token = string.Empty, Message = string.Empty, Notice = string.Empty, Warning = string.Empty, BuyUrl = string.Empty;
    }

    public static Token Read(string token, out string why) { throw new NotSupportedException("Lic.Read"); }
    public static Answer Call(string action, string key, string machine) { throw new NotSupportedException("Lic.Call"); }
    public static string Post(string url, string json) { throw new NotSupportedException("Lic.Post"); }
    public static string PrettyKey(string key) { throw new NotSupportedException("Lic.PrettyKey"); }
    public static string NormKey(string key) { throw new NotSupportedException("Lic.NormKey"); }
    public static string MachineId() { throw new NotSupportedException("Lic.MachineId"); }
}
