/*
 * Provides the support dialog, the MoE settings card, and the arithmetic that turns those settings
 * into expert placement and labels. ShowSupportForm gathers a kind, texts and two flags, passes
 * them to SupportReport, and sends the result on a background task whose reply updates the dialog
 * through BeginInvoke. MoeCard creates the controls the other members read. cExpSplit feeds
 * EffSplit and ApplySplit for every LayerPlan row, cMoeCache and nMoeCache feed MoeCacheMiB, and
 * cExperts feeds ExpertsEff. UpdateMoeInfo turns those results into label text. WarmUp sends one
 * request to the running server and ignores the reply if the process has changed, and ReadShelf
 * pulls shelf figures from server output into shelfSeen.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
internal partial class MainForm : Form
{
    // === MoE нийлэг ===

    void ShowSupportForm()
    {
        var f = new Form
        {
            Text = ll.S("TZT5+TMUcafaSwVSh7PuWDI="),
            ClientSize = new Size(640, 600),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Th.Bg,
            ForeColor = Th.Text,
            Font = new Font(ll.S("QYDf5DsRUZ4="), 9.5f),
        };
        // The dialog is disposed in the finally block whether ShowDialog returns normally or
        // throws.
        try
        {
            // The extra text with supportEmail is added only when supportEmail is non-empty.
            f.Controls.Add(new Label
            {
                Left = 18, Top = 14, Width = 604, Height = 40, UseMnemonic = false,
                Text = ll.S("QtqG5IlDLP/TGGFKh7fB+G4ij5bRFB9L07McMxrcyFY=")
                    + (supportEmail == string.Empty
                        ? ll.S("PA==")
                        : ll.S("Ms3X+X5UabbDEXA=") + supportEmail + ll.S("O8s=")),
                ForeColor = Th.Text,
            });
            // fl and ft add a muted label or a multiline box, 604 px wide, at a given y. The
            // layout below depends on these y values not overlapping.
            Func<string, int, Label> fl = (t, y) => { var l = new Label { Left = 18, Top = y, Width = 604, Text = t, ForeColor = Th.Muted }; f.Controls.Add(l); return l; };
            Func<int, int, TextBox> ft = (y, h) => { var x = new TextBox { Left = 18, Top = y, Width = 604, Height = h, Multiline = true, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle }; f.Controls.Add(x); return x; };
            fl(ll.S("YpfX5jM0YLC/FjxIgH86RG8glMfyDQ=="), 60);
            var cKind = new ComboBox
            {
                Left = 18, Top = 80, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Th.Input, ForeColor = Th.Text, FlatStyle = FlatStyle.Flat,
            };
            // Index 0 is preselected. The failure path later switches the combo to index 2.
            cKind.Items.AddRange(new object[] { ll.S("KqjRyR5Xa6+AHidihra+HFgk"), ll.S("UYPS7zt+YrA="), ll.S("UpDO7yN+") });
            cKind.SelectedIndex = 0;
            f.Controls.Add(cKind);
            fl(ll.S("Zo3b/i5FYq+mCz9QiaDzTw=="), 114);
            var tTitle = ft(134, 26);
            fl(ll.S("XYPe"), 168);
            var tText = ft(188, 170);
            fl(ll.S("Zo3Y5A=="), 366);
            var tReply = ft(386, 26);
            var kSys = new CheckBox
            {
                Left = 18, Top = 420, Width = 604, Height = 40, Checked = true, ForeColor = Th.Text,
                Text = ll.S("TZaPz31VYZflCCgQ2ovxRiV0kdj1EG5lxvsgHTU="),
            };
            f.Controls.Add(kSys);
            var kLog = new CheckBox
            {
                Left = 18, Top = 460, Width = 604, Height = 24, Checked = false, ForeColor = Th.Text,
                Text = ll.S("U4HcqypZYffGHCNX1v2sTy58ht79QVth+tnoNgarufFSKXeM"),
            };
            f.Controls.Add(kLog);
            // The notice text is shown only when LicHasKey is true; otherwise the label starts
            // empty and is later used for send results.
            var lMsg = new Label
            {
                Left = 18, Top = 490, Width = 604, Height = 54, UseMnemonic = false, ForeColor = Th.Muted,
                Text = LicHasKey
                    ? ll.S("TZaP7yBmaKSeQnZd8ZXdY1Y1gZTiQG9tvNniek62rKRRGXaM0dsFaHWhwOpacMeixkXTB1/lZqN9mwxxbNV/hR+Qj9gX8G7C1RBYKJ2p/Hh9uJz1fxLW9p+8yPs=")
                    : string.Empty,
            };
            f.Controls.Add(lMsg);
            var bSend = new Button
            {
                Left = 18, Top = 552, Width = 170, Height = 34, Text = ll.S("QYDW7w=="),
                FlatStyle = FlatStyle.Flat, BackColor = Th.Accent, ForeColor = Color.White,
            };
            f.Controls.Add(bSend);
            // Hidden until a failed or rejected send sets link.
            var bOpen = new Button
            {
                Left = 198, Top = 552, Width = 180, Height = 34, Text = ll.S("YoTV7SR0LuHdQy9a1qb+BztcheXWFkZ26tjbIxncuQ=="),
                FlatStyle = FlatStyle.Flat, BackColor = Th.Card, ForeColor = Th.Text, Visible = false,
            };
            f.Controls.Add(bOpen);
            var bClose = new Button
            {
                Left = 472, Top = 552, Width = 150, Height = 34, Text = ll.S("WqzN+TRX"),
                FlatStyle = FlatStyle.Flat, BackColor = Th.Card, ForeColor = Th.Text,
                DialogResult = DialogResult.Cancel,
            };
            f.Controls.Add(bClose);
            f.CancelButton = bClose;
            // The Open button and the reply handler share link. It stays empty until a reply sets
            // it, and errors from Process.Start are ignored.
            var link = string.Empty;
            bOpen.Click += delegate { try { Process.Start(link); } catch (Exception) { } };
            bSend.Click += delegate
            {
                // With no supportEmail, nothing is sent and the message turns the Bad colour.
                if (supportEmail == string.Empty)
                {
                    lMsg.ForeColor = Th.Bad;
                    lMsg.Text = ll.S("DafZ5j9uabh3QjdSt6CmFzNTwNfhA6GTntNwoUqWpw==");
                    return;
                }
                // SupportReport gets six values in a fixed order: kind, title, text, kSys flag,
                // reply text and kLog flag.
                string enc = SupportReport(new object[] { (string)cKind.SelectedItem, tTitle.Text, tText.Text, kSys.Checked, tReply.Text, kLog.Checked }, supportEmail);
                string subj = ll.S("TZT5+TMUcafaSwVIv4s=") + Uri.EscapeDataString((string)cKind.SelectedItem);
                string body = ll.S("2oOB7gtFfafHRBRK1oe99WRljdr3WjEm0bNiZSA=") + enc + ll.S("WLcj");
                // Send stays disabled until the reply handler runs, so one dialog has at most one
                // request in flight.
                bSend.Enabled = false;
                lMsg.ForeColor = Th.Muted;
                lMsg.Text = ll.S("KKjP5I5F");
                Task.Factory.StartNew<string>(delegate
                {
                    // Subject and body are escaped into the URL. Redirects are not followed and
                    // the timeout is 15 s.
                    var req = (HttpWebRequest)WebRequest.Create(ll.S("Oo+Aq1w2abKKDSdayp7vGUBopcmlPzd1+a/RECI=") + Uri.EscapeDataString(subj) + ll.S("O3sY/g==") + Uri.EscapeDataString(body));
                    req.Method = ll.S("UY/X");
                    req.AllowAutoRedirect = false;
                    req.Timeout = 15000;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        var loc = resp.Headers[ll.S("TpjZxTpR")];
                        // A status of 300 or more with the named header non-empty returns that
                        // header's value. Any other reply returns the body text.
                        if ((int)resp.StatusCode >= 300 && !string.IsNullOrEmpty(loc)) return loc;
                        using (var st = resp.GetResponseStream()) return new StreamReader(st).ReadToEnd();
                    }
                }).ContinueWith(t =>
                {
                    // ContinueWith runs off the UI thread, so every control update goes through
                    // BeginInvoke. t.Exception is checked first because reading t.Result on a
                    // faulted task would throw.
                    BeginInvoke(new Action(() =>
                    {
                        bSend.Enabled = true;
                        // On failure, link points to a fixed fallback, the kind switches to index
                        // 2, and the Open button appears.
                        if (t.Exception != null)
                        {
                            lMsg.ForeColor = Th.Bad;
                            lMsg.Text = ll.S("DtSS7zZldq7RETFY0rrmWmJzj8vZAxZstcbsM2efuuZpU3bP8c4AEmK8We1hd+7NkYTT7kVjVYj+qmzqOJ7Dq+WUGF2XybDAHAxTcbSxzycWpg/Z3ha+0JfSCHY3Ksw=");
                            link = ll.S("zmu+/yZQabCcADhe1o2o6iVdgtTUETdg3ctoEQebgJ8Xb26A39IPFkm87+bSQuCpmwE4a5enqxJWImbW9H1Ab6/VXDRwi5uL8FBVZLS7wS1n");
                            cKind.SelectedIndex = 2;
                            bOpen.Visible = true;
                        }
                        else if ((t.Result ?? string.Empty).Contains(ll.S("iFjHpSVaRLTt"))) { lMsg.ForeColor = Th.Bad; lMsg.Text = ll.S("WIqY+TFeaffGGDwQgN3sWSMphd/DUypd0q6kND3M/tXsSyaMiJ0IGUu2qfWawKmIiMDKUzJVrL/Pwd9LnOStalqEmAslW4HaCgk8"); link = ll.S("xGqM/yZQabCcADB1xc/vZE59trDuNCY/30gphjm1UUU="); }
                        else
                        {
                            // Reached only when the request succeeded and the reply did not
                            // contain the rejection marker.
                            lMsg.ForeColor = Color.FromArgb(80, 200, 120);
                            lMsg.Text = ll.S("Zo3B/ghRZaDGUA9Y1qbIWHU5kp/nIFp/3rIXfUiwqQ==");
                        }
                    }));
                });
            };
            f.ShowDialog(this);
        }
        finally { if (f != null) f.Dispose(); }
    }

    CardPanel MoeCard(Panel p)
    {
        // Placed at the top of its page and spanning the full width.
        var c = Card(p, ll.S("XYPepQ=="), 14, 14, 1232, 310, ll.S("YYDX/ESZgrT/E2N91prZ5l4bPpilRzBW0I0="));

        L(c, ll.S("XYPepSJIeazWHQ=="), 17, 76, 180);
        cMoeCache = C(c, 200, 74, 230, new[]
        {
            ll.S("fYPe"),
            ll.S("XYPepcZH2GainCQb"),
            ll.S("3ltDLsdRLuO6RiN/io91E/z9YPY=")
        });
        // Range 256 to 1048576, default 8192, in steps of 512. It is read only when cMoeCache is
        // at index 2, and UpdateMoeInfo enables it only then.
        nMoeCache = N(c, 440, 74, 100, 256, 1048576, 8192, 512);
        lShelf = L(c, string.Empty, 556, 76, 640, ll.S("f5DM7jo="));
        lShelf.AutoEllipsis = true;

        L(c, ll.S("V53I/jpfH3es"), 17, 112, 180);
        // Index 1 maps to 0.25 and index 2 to 0.5 in CpuShare; anything else gives 0.
        cCpuShare = C(c, 200, 110, 340, new[]
        {
            ll.S("U5XV62BIUbbQWB8="),
            ll.S("VInq9yFwZbfSKD9N9qWkZ1c6s8vqCydloaQ="),
            ll.S("Zo3dqx1hUffdEiJIhempX2c1h92uFVxitw==")
        });
        L(c, ll.S("9ojo5DpUA2jtGCcChaG9l4seoPevA9pr2w=="), 556, 112, 640, ll.S("f5DM7jo="));

        L(c, ll.S("V53I7ixFd/faGCIDgabuCw=="), 17, 148, 180);
        // The four entries match ExpertsEff's cases 0 to 3.
        cExperts = C(c, 200, 146, 340, new[]
        {
            ll.S("YpfU4zx/USKtECBQlcHphUMudaiUQAV3wrM="),
            ll.S("UITU6jBSYbOKVTEDkKzrTy5wm8in"),
            ll.S("VITL/ztDJP/LHz9WgumuQHE8"),
            ll.S("UZ3M6RFQLLnNFjsp1f+ot3k8b7zzHHh15tw=")
        });
        lExpertsInfo = L(c, string.Empty, 556, 148, 390, ll.S("f5DM7jo="));
        bQuality = B(c, ll.S("UJfU4zM0f4ezUjxI0p77"), 960, 142, 150, false, 32);
        bQuality.Click += (s, e) => QualityTest();
        lQuality = L(c, string.Empty, 556, 174, 640, ll.S("f5DM7jo="));
        lQuality.AutoEllipsis = true;

        L(c, ll.S("V53I7SRXUvr+GCNDm6zg"), 17, 200, 180);
        // The index chosen here is the default split EffSplit uses for rows whose own Split is
        // negative.
        cExpSplit = C(c, 200, 198, 340, new[]
        {
            ll.S("VofO/TpSdrvbEj9Z+qbsTw=="),
            ll.S("Zo3dqzpec7mKDTFRgunvGyNsm5v5CEBv+tnoNgaao+0X"),
            ll.S("UITU6jBSYbOKVTEDmat1lUM9wMvlF3w=")
        });
        L(c, ll.S("V53H81haMqXaCyMUitrxQSU6geaoQVZnvsvhOBGTikw/g1Q+njxh"), 556, 194, 640, ll.S("f5DM7jo=")).Height = 36;

        L(c, ll.S("V53H+iRQKuzILyJY1qbyTw=="), 17, 236, 180);
        cHelperExp = C(c, 200, 234, 340, new[]
        {
            ll.S("ZY3X5zsRaLbTGCJQ1qbyTyM1gN7iEVF1+urQBgbRqPoUJG2Hyrg="),
            ll.S("UITU6jBSYbOKVTEDubHpWH46wZ/nAQh2trkgMASnoA==")
        });
        L(c, ll.S("WobY9yNWeaPXLz9F1b6kRxAmotesEUl2uozZClyttjA7dyGp+CAgSHvk52P1yHYxtKufAxsC2JkO4uBGAw=="), 556, 230, 640, ll.S("f5DM7jo=")).Height = 36;

        kWarmup = K(c, ll.S("XYPesyN+ecvwFDJQ0rv4djM3lNvyUQ1/3N4YFGqw+YF8Nmy+97AEXwE="), 17, 272, 720, true);

        cExpSplit.SelectedIndexChanged += delegate
        {
            if (loading) return;
            // Changing the split reapplies ApplySplit to every plan row, then re-places while
            // keeping the user's choices.
            foreach (LayerPlan q in Plan) { ApplySplit(q); }
            AutoPlaceKeepUser();
        };
        // The helper choice re-plans only when some device is Remote.
        cHelperExp.SelectedIndexChanged += delegate { if (!loading && gpus.Any(g => g.Remote)) AutoPlace(); };
        // loading is raised while the default index 1 is set, so the change does not run placement
        // handlers. The previous value is restored afterwards rather than cleared.
        bool prev = loading; loading = true; cMoeCache.SelectedIndex = 1; loading = prev;
        // This is a new ToolTip local to the card, separate from the form's tip field.
        var tip = new System.Windows.Forms.ToolTip();
        tip.SetToolTip(cMoeCache, ll.S("3ltDLi5XcufAQj3Qjq2tM4gJpdzjYkB8rd+oAXys29cvaK6O2pZ1HMej4yWCuRPQ0/FENqpTLmGx/8DCL0BWgCCstvK+eacYwlU="));
        tip.SetToolTip(cExperts, ll.S("BaHNCv8BCKm8Hl9XiGzAOXQHpn3AUEErk7lfZDH5pKvvxvdgvObXXyS23+PaSo8c75eizprhNE/6C8arG/x0bNGVn3/vBWuDCM0Tasz56ifn3FZnle4G3gC934UvIhGwbXHz3Nrvz73VEEhuDGluBP6mQEV+qvTDGXM6"));
        return c;
    }
    /// <summary>
    /// The cache counts as on only for a loaded MoE model with a cache index above 0.
    /// </summary>
    bool MoeOn { get { return model != null && model.IsMoE && cMoeCache != null && cMoeCache.SelectedIndex > 0; } }
    /// <summary>
    /// Sums Experts over rows that have experts, are not placed on a device (ExpAt below 0) and
    /// keep nothing. The division shows the sizes are in bytes: three rows of 2^31 give 6.0.
    /// </summary>
    double HostExpertGB()
    {
        // RAM-д үлдэж байгаа expert-ын хэмжээ, GB.
        return Plan.Where(r => r.Experts > 0 && r.ExpAt < 0 && r.Kept == 0)
                   .Sum(r => r.Experts) / (1024.0 * 1024.0 * 1024.0);
    }
    /// <summary>
    /// A row's own Split, when 0 or more, overrides the card's choice. Before the card exists, the
    /// default is 0.
    /// </summary>
    public int EffSplit(LayerPlan r)
    {
        if (r.ExpDown <= 0 || r.ExpDown >= r.ExpAll) return 0; // хуваах зүйлгүй — огт өөрчлөхгүй
        return r.Split >= 0 ? r.Split : (cExpSplit == null ? 0 : cExpSplit.SelectedIndex);
    }
    // Split сонголттой r-д Kept/Core-г тооцно (ExpAt өөрчлөгдөхгүй, idempotent).
    public void ApplySplit(LayerPlan r)
    {
        // ExpAll'аа эхний түдгэлзүүлэлтээр хадгалдаг — дахин тооцоо grow болохоос сэргийлнэ
        if (r.ExpAll == 0 && r.Experts > 0) { r.ExpAll = r.Experts; r.CoreBase = r.Core; }
        int s = EffSplit(r);
        // Example with ExpAll 10 and ExpDown 4. Split 1 keeps 4, so Core is CoreBase + 4 and
        // Experts is 6. Split 2 keeps 6, leaving Experts at 4. Split 0 keeps 0 and restores
        // Experts to 10.
        long kept = s == 1 ? r.ExpDown : s == 2 ? r.ExpAll - r.ExpDown : 0;
        r.Kept = kept;
        r.Core = r.CoreBase + kept;
        r.Experts = r.ExpAll - kept;
    }
    // layer-ийн -ot дүрэм: 1=down→CUDA 2=gate+up→CUDA, 0=бүгд→host
    static string ExpPattern(int split)
    {
        // Any split other than 1 or 2 gets the third pattern.
        return split == 1 ? ll.S("dIPW1HZWZaPPASVTiq79GydKncunPlF/qt7cfQ==")
             : split == 2 ? ll.S("UYfC9DZ0ZaPPASVTkas=")
             : ll.S("UYfC9CRWYKfM");
    }
    public bool SameRig(int a, int b)
    {
        var u = Used();
        // True only when both indices fall inside Used() and both devices are Remote with the same
        // Host. A negative index or a local device gives false.
        return a >= 0 && b >= 0 && a < u.Count && b < u.Count
            && u[a].Remote && u[b].Remote && u[a].Host == u[b].Host;
    }
    /// <summary>
    /// The helper split is on only at index 1.
    /// </summary>
    bool HelperSplitOn { get { return cHelperExp != null && cHelperExp.SelectedIndex == 1; } }
    int MoeCacheMiB() // host-RAM hot-expert shelf, MiB. 0 = унтраа
    {
        // Zero is returned without a MoE model, with an empty plan, with no local device, or when
        // tier is at least 1 and rSplitTensor is checked.
        if (!MoeOn || Plan.Count == 0) return 0;
        var u = Used();
        var locals = Enumerable.Range(0, u.Count).Where(i => !u[i].Remote).ToList();
        if (locals.Count == 0) return 0;
        if (tier >= 1 && rSplitTensor != null && rSplitTensor.Checked) return 0;
        double host = HostExpertGB();
        // Under 0.5 GB of experts left on the host, no shelf is used.
        if (host < 0.5) return 0;
        // Index 2 takes the spinner's value as it is, without the 512 floor applied below.
        if (cMoeCache.SelectedIndex == 2) return (int)nMoeCache.Value;
        // ~80% of free local VRAM, at most 30% of host experts
        var t = Tiers();
        double free = locals.Sum(i => Math.Max(0, t[i].CapGB - t[i].UsedGB)) * 0.8;
        // Example: free VRAM of 10 becomes 8, and 20 GB of host experts allows 6. min(8, 6) * 1024
        // = 6144 MiB, already a multiple of 256. With 1.3 the result is 1331.2, rounded down to
        // 1280; anything under 512 becomes 0.
        int amt = (int)(Math.Min(free, host * 0.3) * 1024 / 256) * 256;
        return amt >= 512 ? amt : 0;
    }
    static double HitEst(double ratio) // shelf/host ratio → estimated expert shelf hit rate
    {
        double[] f = { 0, .05, .10, .20, .30, .67, 1 };
        double[] h = { 0, .60, .74, .80, .87, .945, 1 };
        ratio = Math.Max(0, Math.Min(1, ratio));
        // Linear interpolation between neighbouring points, after clamping ratio into [0, 1]. For
        // example, 0.25 lies halfway between 0.20 and 0.30, giving 0.80 + 0.07 * 0.5 = 0.835.
        for (int i = 1; i < f.Length; i++)
            if (ratio <= f[i]) return h[i - 1] + (h[i] - h[i - 1]) * (ratio - f[i - 1]) / (f[i] - f[i - 1]);
        return 1;
    }
    double CpuShare { get { return cCpuShare == null ? 0 : cCpuShare.SelectedIndex == 1 ? .25 : cCpuShare.SelectedIndex == 2 ? .5 : 0; } }
    /// <summary>
    /// At least 1 with a model loaded, and 0 without one.
    /// </summary>
    int ExpertsFull { get { return model == null ? 0 : Math.Max(1, model.ExpertsUsed); } }
    int ExpertsEff
    {
        get
        {
            int full = ExpertsFull;
            // Non-MoE models, and models using fewer than 2 experts, keep the full count.
            if (model == null || !model.IsMoE || cExperts == null || model.ExpertsUsed < 2) return full;
            switch (cExperts.SelectedIndex)
            {
                // With 8 experts used, case 1 gives 8 - 1 = 7, case 2 gives round(5.33) = 5, and
                // case 3 gives (8 + 1) / 2 = 4. Every case is floored at 1.
                case 1: return Math.Max(1, full - Math.Max(1, full / 8));
                case 2: return Math.Max(1, (int)Math.Round(full * 2.0 / 3.0));
                case 3: return Math.Max(1, (full + 1) / 2);
                default: return full;
            }
        }
    }
    string QualityKey()
    {
        // Quality results are cached in qualityDone under the model path plus the effective expert
        // count, so changing either looks up a different result.
        return (model == null ? string.Empty : model.Path) + ll.S("bg==") + ExpertsEff;
    }
    void UpdateMoeInfo()
    {
        if (lShelf == null) { return; }
        // The manual size spinner is enabled only at index 2.
        nMoeCache.Enabled = cMoeCache.SelectedIndex == 2;
        if (model == null || !model.IsMoE)
        {
            lShelf.Text = model == null ? ll.S("9qrc7s5fYLbGAjxWh6fJdy88lsfmEQ==") : ll.S("18Pq5i5dbq7bRD4=");
            lExpertsInfo.Text = lQuality.Text = string.Empty;
            cExperts.Enabled = bQuality.Enabled = false;
            return;
        }
        cExperts.Enabled = model.ExpertsUsed >= 2;
        // The quality button stays enabled while qualityProc is non-null, even if the model would
        // not otherwise allow a test.
        bQuality.Enabled = model.ExpertsUsed >= 2 || qualityProc != null;
        double host = HostExpertGB();
        int mib = MoeCacheMiB();
        // Shelf text has four cases: cache off, too few host experts, a computed size of 0, and a
        // real size. The last case shows the hit estimate for mib / 1024 / host; for example, 6144
        // MiB against 20 GB gives a ratio of 0.3 and 87.
        if (cMoeCache.SelectedIndex == 0) { lShelf.Text = ll.S("XYPepQ=="); }
        else if (host < 0.5) { lShelf.Text = Plan.Any(r => r.Experts > 0 && r.ExpAt < 0) ? ll.S("WJLj/SZmfZXac3A8gN3PVX4vlcXn") : ll.S("iJXr5i5dYaPDEj4IkNv1VSU6t8rq"); }
        else if (mib == 0) { lShelf.Text = Used().Any(g => !g.Remote) ? ll.S("XIqY+TFeaffGGDZX1qbyTzZ9gciuE11g/d6gFHasv7FSAWqK2bEFF2a83uZxWtyq2gUtaZqytBRWZITW9HlAmrTRWCRw0ZT7C151w9/9fFtt9cUaJUTUtPUAJT0=") : ll.S("9ojd+B51fLLKWyhy8Ya5N2Eoi/TtBgzbpXY="); }
        else { lShelf.Text = mib.ToString(ll.S("McmI")) + ll.S("UI7j5DFJY7K9WxSXiq79trs4qdDwD1IixNsn6Iw=") + host.ToString(ll.S("Ig==")) + ll.S("") + (HitEst(mib / 1024d / host) * 100).ToString(ll.S("Ig==")) + ll.S(""); }
        int full = ExpertsFull, eff = ExpertsEff;
        // The drop percentage is (1 - eff / full) * 100; for example, 5 of 8 gives 37.5.
        lExpertsInfo.Text = eff + ll.S("Moreqw==") + full + ll.S("Cjcx/ig=") + (eff < full ? ll.S("EJPI+T9/aLPEFwsk1q63BZ4bpaTyHXlxmsPoNgafhA==") + ((1.0 - (double)eff / full) * 100).ToString(ll.S("Ig==")) + ll.S("eofB7Q==") : ll.S("6J2CqyxIeqXcCCMUm6a9Y5kosdXwA2z8wOgRWT0="));
        // While a quality run is active the label is left as it is. Otherwise a cached result for
        // the current key wins over the hint.
        if (qualityProc != null) { }
        else if (qualityDone.ContainsKey(QualityKey())) lQuality.Text = qualityDone[QualityKey()];
        else
            lQuality.Text = eff < full
                ? ll.S("Zo0gX8WJd6W7FwUkibz5fFhUkd3nVxtz2UI=")
                : string.Empty;
        // The colour follows marker substrings in the text, checked in order, and falls back to
        // Muted.
        lQuality.ForeColor = lQuality.Text.Contains(ll.S("KZTB72df")) ? Th.Bad
            : lQuality.Text.Contains(ll.S("KZT+4mP6hr/C")) ? Th.Warn
            : lQuality.Text.Contains(ll.S("KZT+4mP6xYfM")) ? Th.Good : Th.Muted;
    }
    bool WarmUp()
    {
        // Returns false and does nothing unless the box is checked and a MoE model is loaded.
        // Otherwise the request runs in the background and true is returned at once.
        if (kWarmup == null || !kWarmup.Checked || model == null || !model.IsMoE) return false;
        string host = tHost.Text.Trim();
        // The host falls back to a fixed value when it is empty, when it equals a fixed value, or
        // when tier is below 1.
        if (host == string.Empty || host == ll.S("IsuIpW4fNA==") || tier < 1) host = ll.S("Kpjm/yZleLU=");
        int port = (int)nPort.Value;
        // The API key is sent only from tier 1 up, and the header is added only when the key is
        // non-empty.
        string key = tier >= 1 ? tApiKey.Text : string.Empty;
        // launched records which process this warm-up belongs to, so the reply handler can tell
        // whether that process is still the current one.
        Process launched = proc;
        Stopwatch sw = Stopwatch.StartNew();
        runBar.Set(100, ll.S("3Lzm8zddYrKGUEMEiqr9dyQ1lNhA"), Th.Warn);
        hideBarAt = DateTime.MaxValue; NotReady(ll.S("3Lzm8zddYrKGUEMEiqr9dyQ1lNhA"), Th.Warn);
        Log(ll.S("SZLZ+TMccaeQXTEDhaHzHTY1mMnvAkBuucigMkiKu/oAZX6C0v0XF3611aMzUYyq0AFoaIak+AFn"));
        Task.Factory.StartNew(delegate
        {
            string body = PoolNet.Json(new Dictionary<string, object>
            {
                {ll.S("YpfX5i5F"), ll.S("WZT5+RJVc7PQDB9U1qbyT0pyu+PtKq1rOHZiolflc1LlZ2Go4q+k")}, {ll.S("1o3m8w=="), 48}, {ll.S("cYTb4ztudKXFECBX"), false}
            });
            var req = (HttpWebRequest)WebRequest.Create(ll.S("epHM+2QeKw==") + host + ll.S("KA==") + port + ll.S("PYbX5i5dYaPDEj4="));
            req.Method = ll.S("cJPJ");
            req.ContentType = ll.S("UIfH/mxXYbf+CCUEmMHpWTYulw==");
            // Both timeouts are 1800000 ms, which is 30 minutes.
            req.Timeout = 1800000; req.ReadWriteTimeout = 1800000;
            if (!string.IsNullOrEmpty(key)) req.Headers[ll.S("YobX5TxX")] = ll.S("UIDZ+TtDJA==") + key;
            byte[] data = Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (var ws = req.GetRequestStream()) ws.Write(data, 0, data.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var rs = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return rs.ReadToEnd();
        }).ContinueWith(t => BeginInvoke(new Action(delegate
        {
            // The result is dropped if the server was replaced, cleared or has exited in the
            // meantime.
            if (!ReferenceEquals(proc, launched) || proc == null || proc.HasExited) return;
            // On failure, the inner exception's message is logged and readiness is set with an
            // empty note. On success, the elapsed time is included.
            if (t.Exception != null) { Log(ll.S("QYDX/k3HKc/cG0hDmIjVJQ==") + t.Exception.InnerException.Message + ll.S("Tw==")); SetReady(true, string.Empty); }
            else { Log(ll.S("SZLZ+TMccaeKGT9Nk+n1AWI=") + Dur(sw.Elapsed.TotalSeconds) + ll.S("KMXM4zsRYa/aGCJX1rr0Ci5zyNL9QVJutsHlN3s=")); SetReady(true, ll.S("QYDX/k3HKc/cG2BshprWdnNmstKmEEM24tInOPQ1MA==") + Dur(sw.Elapsed.TotalSeconds) + ll.S("Ow==")); }
        })));
        return true;
    }
    void ReadShelf(string s)
    {
        // A full match sets shelfSeen from three groups and returns without trying the second
        // pattern. Numbers are parsed with the invariant culture, so a "." decimal reads the same
        // under any locale, and the third group is divided by 1024 (2048 becomes 2.0).
        var m = Regex.Match(s, ll.S("d6G3fztXcbDfWjdx1pLfEVAjoMTyETAhx9BkdD6m2IoWUxG59a0UAEiu2vLUFtC4i5MNJ0Nt/wjofSN7LJQAew=="));
        if (m.Success)
        {
            shelfSeen = m.Groups[1].Value + ll.S("Mg==") + double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture).ToString(ll.S("McmI")) + ll.S("MqjRyX5Xa6WK") + (double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) / 1024d).ToString(ll.S("Ig==")) + ll.S("UofR/g==");
            return;
        }
        else if (s.Contains(ll.S("d6G3+TldfLXAHidRorDg")))
            shelfSeen = ll.S("d6G3+TldfLXAHidRorDg");
        else if (s.Contains(ll.S("d6G3/TRKcvDAHg==")))
            shelfSeen = ll.S("d6G3/TRKcvDAHlFDjq3aRM1bjbmCfQO1YXBrbxE=");
        // This match is checked on its own and only logged through PoolLog. It is reached only
        // when the first pattern failed.
        var sphere = Regex.Match(s, ll.S("fonZ5j9uabjPIjNClaH5VR5mwpPSMh8u4PHzeU6QuOxSeDi32rpIF2e0w/AzWtzygiksMMDr/A5OLZLS8jwMwvKNIxd635m8Qxg="));
        if (sphere.Success) PoolLog(ll.S("PIfl6TteaKGLEDNWhqPl") + sphere.Groups[1].Value + ll.S("KMU=") + sphere.Groups[2].Value + ll.S("Pw=="));
    }
}
