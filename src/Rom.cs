// Rom: hashes of the USB stick payload files.
using System;
using System.Security.Cryptography;

static class Rom
{
    public static string Sha256(byte[] data)
    { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant(); }
}
