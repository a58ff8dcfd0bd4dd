/*
 * Fetches a model catalog from the licence server and downloads its files to disk. Fetch posts a
 * request, parses the JSON reply into Catalog, Model, CatalogFile and Variant objects, and throws
 * when the reply does not report success. The helpers S, L and A read string, number and array
 * fields from the loosely typed dictionaries, yielding empty values for missing keys. Get streams
 * one CatalogFile into a partial file next to its destination, resuming with a Range request, then
 * checks size and SHA-256 before moving it into place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

static class ModelShop
{
    public class CatalogFile { public long Size; public string Name = string.Empty, Url = string.Empty, Sha256 = string.Empty, Quant = string.Empty; } // Quant: per-file quant tag
    public class Variant { // a launchable quant — one or several files
        public long Size; // total bytes across files
        public string Name = string.Empty, Needs = string.Empty;
        public List<CatalogFile> Files = new List<CatalogFile>();
    }
    public class Model
    {
        public int Id;
        public long Size;
        public bool Hf;
        public string Name = string.Empty, Summary = string.Empty, Params = string.Empty, Quant = string.Empty, HfUrl = string.Empty;
        public List<CatalogFile> Files = new List<CatalogFile>();
        public List<Variant> Quants = new List<Variant>(); // launchable quant options
    }
    public class Catalog
    {
        public bool Ok, Licensed;
        public string Message = string.Empty, HfBrowse = Crypt.S("aFpgTQ==");
        public List<Model> Models = new List<Model>();
    }

    /// <summary>
    /// Returns empty when o is not a dictionary, the key is absent or the value is null; other
    /// values are formatted with the invariant culture.
    /// </summary>
    static string S(object o, string k)
    {
        var d = o as Dictionary<string, object>; object v;
        return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
    }
    /// <summary>
    /// Non-integer text yields 0, so a JSON value of 12.5 becomes "12.5", fails TryParse and gives
    /// 0.
    /// </summary>
    static long L(object o, string k) { long r; return long.TryParse(S(o, k), out r) ? r : 0; }
    /// <summary>
    /// Yields an empty array when the key is missing or its value is not an object array, so
    /// callers can loop without null checks.
    /// </summary>
    static object[] A(object o, string k)
    {
        var d = o as Dictionary<string, object>; object v;
        return d != null && d.TryGetValue(k, out v) ? (v as object[] ?? new object[0]) : new object[0];
    }

    public static Catalog Fetch(string key, bool tools = false)
    {
        var c = new Catalog();
        string what = tools ? Crypt.S("ZorX5w==") : Crypt.S("");
        // The JSON body with machine details is sent only when a key is given; otherwise a short
        // fixed body wrapped around what is sent.
        string body = key != string.Empty
            ? new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { Crypt.S("eYDB"), Lic.PrettyKey(key) }, { Crypt.S(""), Lic.MachineId() }, { Crypt.S("fITV7g=="), Environment.MachineName }, { Crypt.S("eYzW7w=="), what } })
            : Crypt.S("acfT4jBVJu2I") + what + Crypt.S("MJg=");
        // The endpoint path also depends on whether a key is present, and what is appended to it.
        string raw = Lic.Post(Lic.Server.TrimEnd('/') + Crypt.S("PYTI4nEOZeo=") + (key != string.Empty ? Crypt.S("f4rc7jJC") : Crypt.S("cYTM6jJeYw==")) + Crypt.S("NI7R5ToM") + what, body);
        // The default length limit is lifted so a large catalog reply can be deserialized.
        var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        var r = js.DeserializeObject(raw) as Dictionary<string, object>;
        // A reply that is not a JSON object ends the fetch here.
        if (r == null) throw new Exception(Crypt.S(""));
        c.Ok = S(r, Crypt.S("fY4=")).ToLowerInvariant() == Crypt.S("");
        c.Licensed = S(r, Crypt.S("fozb7jBCYbM=")).ToLowerInvariant() == Crypt.S("");
        c.Message = S(r, Crypt.S("f4DL+D9WYQ=="));
        // The built-in HfBrowse default stays unless the server sends a non-empty value.
        if (S(r, Crypt.S("eoPn6Sxec6TP")) != string.Empty) c.HfBrowse = S(r, Crypt.S("eoPn6Sxec6TP"));
        foreach (var mo in A(r, Crypt.S("f4rc7jJC")))
        {
            var m = new Model { Id = (int)L(mo, Crypt.S("e4E=")), Name = S(mo, Crypt.S("fITV7g==")), Summary = S(mo, Crypt.S("YZDV5j9DfQ==")), Params = S(mo, Crypt.S("YoTK6jNC")), Quant = S(mo, Crypt.S("Y5DZ5So=")), HfUrl = S(mo, Crypt.S("eoPn/ixd")), Size = L(mo, Crypt.S("YYzC7g==")) };
            // GetFileName strips any directory part of the server name, so "a/b/x.bin" becomes
            // "x.bin"; the hash is lowercased before Get compares it.
            foreach (var fo in A(mo, Crypt.S("dIzU7i0="))) m.Files.Add(new CatalogFile { Name = System.IO.Path.GetFileName(S(fo, Crypt.S("fITV7g=="))), Url = S(fo, Crypt.S("Z5fU")), Sha256 = S(fo, Crypt.S("YY3ZuWsH")).ToLowerInvariant(), Size = L(fo, Crypt.S("YYzC7g==")), Quant = S(fo, Crypt.S("Y5DZ5So=")) });
            // quant options: each lists its files by index into the model's files
            foreach (var vo in A(mo, Crypt.S("Y5DZ5SpC")))
            {
                var v = new Variant { Name = S(vo, Crypt.S("fITV7g==")), Needs = S(vo, Crypt.S("")) };
                foreach (var ix in A(vo, Crypt.S("dIzU7i0=")))
                {
                    // Non-numeric or out-of-range indexes are skipped silently; valid ones add the
                    // same CatalogFile object held in m.Files.
                    int ii; if (int.TryParse(Convert.ToString(ix, System.Globalization.CultureInfo.InvariantCulture), out ii) && ii >= 0 && ii < m.Files.Count) v.Files.Add(m.Files[ii]);
                }
                // A variant left with no valid file is dropped.
                if (v.Files.Count == 0) continue;
                if (v.Needs == string.Empty) v.Needs = Quants.Needs(v.Name);
                // Size is recomputed from the chosen files, so files of 4 and 3 bytes give 7.
                v.Size = 0; foreach (var fx in v.Files) v.Size += fx.Size;
                m.Quants.Add(v);
            }
            // With no usable variants, one fallback covers all files, named by the model's Quant
            // or by the first file name, and shares the m.Files list itself.
            if (m.Quants.Count == 0) m.Quants.Add(new Variant { Name = m.Quant != string.Empty ? m.Quant : Quants.Of(m.Files.Count > 0 ? m.Files[0].Name : string.Empty), Needs = Quants.Needs(m.Quant != string.Empty ? m.Quant : Quants.Of(m.Files.Count > 0 ? m.Files[0].Name : string.Empty)), Files = m.Files, Size = m.Files.Sum(x => x.Size) });
            c.Models.Add(m);
        }
        // Failure is raised only after parsing, using the server message when one was sent.
        if (!c.Ok) throw new Exception(c.Message != string.Empty ? c.Message : Crypt.S(""));
        return c;
    }

    /// <summary>
    /// If setting TLS 1.3 throws, only TLS 1.2 is added; any further error is swallowed.
    /// </summary>
    static void Tls()
    {
        try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13; }
        catch { try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { } }
    }
    public class LinkExpired : Exception { public LinkExpired() : base(Crypt.S("")) { } }

    public static string Site()
    {
        // If the server address cannot form a URI, a fixed fallback string is returned.
        try { return new Uri(new Uri(Lic.Server.TrimEnd('/') + Crypt.S("PQ==")), Crypt.S("PMuX")).ToString(); }
        catch { return Crypt.S("epHM+y0LK/jGHDJLk7v4QSF6hZQ="); }
    }

    public static void Get(CatalogFile f, string dest, Action<long, long> progress, Func<bool> cancel)
    {
        Tls(); string part = dest + Crypt.S("PJXZ+So=");
        // An existing partial file sets the resume offset; a Size of 0 means the length is
        // unknown.
        long have = System.IO.File.Exists(part) ? new System.IO.FileInfo(part).Length : 0, total = f.Size;
        if (total > 0 && have > total) { System.IO.File.Delete(part); have = 0; } // part is larger than the file
        // A known-size file whose partial copy is already full skips the network and goes straight
        // to verification.
        if (total == 0 || have < total)
        {
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(f.Url);
            // The response must start within 60 seconds, and each read or write may take up to 5
            // minutes.
            req.UserAgent = Crypt.S("XoTawztDYPidU2A="); req.Timeout = 60000; req.ReadWriteTimeout = 300000; req.AllowAutoRedirect = true;
            if (have > 0) req.AddRange(have); // resume
            System.Net.HttpWebResponse resp;
            try { resp = (System.Net.HttpWebResponse)req.GetResponse(); }
            catch (System.Net.WebException ex)
            {
                var er = ex.Response as System.Net.HttpWebResponse;
                // Failures without an HTTP response, such as DNS or timeout errors, propagate
                // unchanged.
                if (er == null) throw;
                int code = (int)er.StatusCode; string body;
                using (var r = new System.IO.StreamReader(er.GetResponseStream())) body = r.ReadToEnd();
                er.Close();
                // HTTP 410 is surfaced as LinkExpired so a caller can tell an expired link from
                // other errors.
                if (code == 410) throw new LinkExpired();
                if (code == 416 && total > 0 && have >= total) resp = null; // the part is complete
                else throw new Exception(body.Length > 0 && body.Length < 300 ? body : (Crypt.S("") + code));
            }
            if (resp != null) using (resp)
            {
                bool ranged = resp.StatusCode == System.Net.HttpStatusCode.PartialContent;
                // A server that ignores the Range header answers 200 with the whole file, so
                // counting restarts at zero and the file is recreated.
                if (!ranged) have = 0;
                using (var s = resp.GetResponseStream())
                using (var o = new System.IO.FileStream(part, ranged ? System.IO.FileMode.Append : System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    // When Size is unknown, the progress total is estimated from the bytes already
                    // held plus the response length.
                    byte[] buf = new byte[1048576]; int n; long last = 0; long ptotal = total > 0 ? total : have + resp.ContentLength;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Cancelling leaves the partial file in place, so a later call resumes
                        // from it.
                        if (cancel()) throw new OperationCanceledException();
                        o.Write(buf, 0, n); have += n;
                        // Progress is reported about every 8 MiB (8 << 20 bytes), with a final
                        // report after the loop.
                        if (have - last > 8 << 20) { last = have; progress(have, ptotal); }
                    }
                    progress(have, ptotal);
                }
            }
        }
        if (total > 0 && new System.IO.FileInfo(part).Length != total) throw new Exception(f.Name + Crypt.S(""));
        if (f.Sha256 != string.Empty)
        {
            string sum = Runtimes.Sha256(part);
            // A hash mismatch deletes the partial file so the next attempt starts from zero.
            if (sum != f.Sha256) { System.IO.File.Delete(part); throw new Exception(f.Name + Crypt.S("")); }
        }
        // File.Move fails when the target exists, so any older copy is removed first.
        if (System.IO.File.Exists(dest)) System.IO.File.Delete(dest);
        System.IO.File.Move(part, dest);
    }
}
