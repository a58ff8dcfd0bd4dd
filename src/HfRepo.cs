// HfRepo: a model-hub repository: its name, its GGUF files as a ModelShop.Model, plain GETs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class HfRepo
{
    // The model hub's address, from the setting MODELHOST_HUB (README); unset, the public hub.
    public const string HubVar = "MODELHOST_HUB";
    /// <summary>
    /// Read once when the type loads; the trailing slash is trimmed so that Base + "/api/..." has
    /// no double slash.
    /// </summary>
    public static string Hub = (Environment.GetEnvironmentVariable(HubVar) ?? string.Empty).Trim().TrimEnd('/');
    static string Base { get { return Hub != string.Empty ? Hub : "https://huggingface.co"; } }

    static readonly Regex Name = new Regex(@"^[A-Za-z0-9][\w.-]*/[\w.-]+$");
    /// <summary>
    /// Removes the part suffix with its extension, so all parts of one split model share a grouping
    /// key.
    /// </summary>
    static readonly Regex Part = new Regex(@"-(\d{5})-of-\d{5}\.gguf$", RegexOptions.IgnoreCase);

    // "owner/name" from that or from a hub address (…/owner/name/…); null when it names no repository.
    public static string Parse(string s)
    {
        s = (s ?? string.Empty).Trim();
        if (s == string.Empty) return null;
        var seg = new List<string>();
        Uri u;
        // An address such as ".../owner/name/blob/main/x.gguf" yields the segments owner, name,
        // blob and so on, and the first two are kept.
        if (s.Contains("://") && Uri.TryCreate(s, UriKind.Absolute, out u)) seg.AddRange(u.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        else seg.AddRange(s.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        // Without a scheme, a leading segment that contains a dot is taken as a host, but only
        // when at least owner and name follow it.
        if (!s.Contains("://") && seg.Count >= 3 && seg[0].Contains(".")) seg.RemoveAt(0);       // hub.host/owner/name
        string hubPath = Uri.TryCreate(Base, UriKind.Absolute, out u) ? u.AbsolutePath.Trim('/') : string.Empty;
        // A hub served under a path prefix has that prefix removed from addresses on it before
        // owner and name are taken.
        if (s.Contains("://") && hubPath != string.Empty && string.Join("/", seg.ToArray()).StartsWith(hubPath + "/")) seg.RemoveRange(0, hubPath.Split('/').Length);
        // API addresses carry "api/models" before the owner.
        if (seg.Count >= 2 && seg[0] == "api" && seg[1] == "models") seg.RemoveRange(0, 2);
        if (seg.Count < 2) return null;
        string r = seg[0] + "/" + seg[1];
        return Name.IsMatch(r) ? r : null;
    }

    // The repository's GGUF files: one variant per quant (split parts together), the smallest projector added to each.
    public static ModelShop.Model List(string repo)
    {
        string json;
        try { json = GetText(Base + "/api/models/" + repo + "/tree/main?recursive=true"); }
        catch (WebException e) when (e.Response is HttpWebResponse && (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotFound || ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized))
        { throw new Exception(repo + ": no such repository on the model hub"); }
        var m = new ModelShop.Model { Hf = true, Name = repo, HfUrl = Base + "/" + repo };
        foreach (var d in (new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as object[] ?? new object[0]).OfType<Dictionary<string, object>>())
        {
            string path = S(d, "path");
            if (S(d, "type") != "file" || !path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)) continue;
            var lfs = d.ContainsKey("lfs") ? d["lfs"] as Dictionary<string, object> : null;
            // A missing or unparsable size leaves 0.
            long size; long.TryParse(S(d, "size"), out size);
            m.Files.Add(new ModelShop.CatalogFile { Name = Path.GetFileName(path), Size = size, Quant = Quants.Of(Path.GetFileName(path)),
                Sha256 = lfs != null ? S(lfs, "oid").ToLowerInvariant() : string.Empty,
                Url = Base + "/" + repo + "/resolve/main/" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString).ToArray()) });
        }
        if (m.Files.Count == 0) throw new Exception(repo + ": the repository has no GGUF files");
        // Only the smallest extra file is kept and added to every variant, with its size counted
        // in each.
        var proj = m.Files.Where(f => Quants.Extra(f.Name)).OrderBy(f => f.Size).FirstOrDefault();
        foreach (var g in m.Files.Where(f => !Quants.Extra(f.Name)).GroupBy(f => Part.Replace(f.Name, string.Empty)))
        {
            // Sorting by name puts the split parts in order, so fs[0] is the first part.
            var fs = g.OrderBy(f => f.Name).ToList();
            string q = Quants.Of(fs[0].Name);
            var v = new ModelShop.Variant { Name = q != string.Empty ? q : Path.GetFileNameWithoutExtension(g.Key), Needs = Quants.Needs(q), Files = fs, Size = fs.Sum(f => f.Size) };
            if (proj != null) { v.Files = fs.Concat(new[] { proj }).ToList(); v.Size += proj.Size; }
            m.Quants.Add(v);
        }
        m.Quants = m.Quants.OrderBy(v => v.Size).ToList();
        m.Summary = m.Quants.Count + " quants on the model hub";
        // A repository with a single variant has it chosen at once.
        if (m.Quants.Count == 1) { m.Quant = m.Quants[0].Name; m.Size = m.Quants[0].Size; }
        return m;
    }

    static string S(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : string.Empty; }

    // A plain GET of a text answer; an error status throws.
    public static string GetText(string url)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        // The 30-second timeout covers getting the response; reading the body is not bounded by
        // it.
        req.UserAgent = "ModelHost"; req.Timeout = 30000;
        using (var r = req.GetResponse()) using (var s = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return s.ReadToEnd();
    }
}
