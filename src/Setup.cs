/*
 * Provides a dialog that checks build prerequisites for a chosen build kind, writes a build script
 * into a folder and starts it, plus helpers that query a model search service and format its
 * results. The kind buttons, the check button, the folder picker and the Shown event all call
 * Check. Check asks LlamaBuild.Needs for the prerequisite list, redraws one row per need and
 * enables the build button only when nothing is missing and Os.Win is true. Go reuses the needs
 * from the latest Check, validates the repo and tag text, writes the script from LlamaBuild.Script
 * and starts it with selected environment values copied in. It then hands the output path to
 * MainForm.WatchBuild. HfSearch.Find parses a JSON array into Hit records, and Plain, Ago and
 * Count turn quant names, timestamps and counters into display text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

class BuildForm : Form {
  readonly MainForm main;
  Panel needsBox;
  TextBox tFolder, tTag, tRepo, tArchs;
  Label lArchs, lNote;
  Button bBuild;
  /// <summary>
  /// Holds one radio button per entry of LlamaBuild.Kinds, in the same order, with the kind string
  /// in Tag; the Kind property reads whichever one is checked.
  /// </summary>
  readonly System.Collections.Generic.List<RadioButton> kinds = new System.Collections.Generic.List<RadioButton>();
  /// <summary>
  /// Replaced on every Check, and starts empty, so Go run before any Check finds no need to read a
  /// value from.
  /// </summary>
  System.Collections.Generic.List<LlamaBuild.Need> needs = new System.Collections.Generic.List<LlamaBuild.Need>();

  public BuildForm(MainForm m, Runtimes.Hardware hw, string folder) {
    main = m;
    Text = ll.S("chUR4SplNA==");
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = MinimizeBox = false;
    ShowInTaskbar = false;
    ClientSize = new Size(880, 700);
    StartPosition = FormStartPosition.CenterParent;
    BackColor = Th.Bg; ForeColor = Th.Text;
    Font = new Font(ll.S("QYDf5DsRUZ4="), 9.5f);

    Controls.Add(new Label { Left = 20, Top = 14, Width = 840, Height = 30,
                             Text = ll.S("pL7uuDMaUITU6hkxVqevg4EkiMPL/35aXQ=="), Font = new Font(ll.S("QYjj7is="), 15) });
    Controls.Add(new Label { Left = 20, Top = 46, Width = 840, Height = 38, ForeColor = Th.Muted,
                             Font = new Font(ll.S("QYDf5DsRUZ4="), 9), UseMnemonic = false,
                             Text = ll.S("rL704TJeeKCB+TpVjPKzgS8gjqGanQma1pCgxnfB+ygL0kph+hZ067KkvvssmoLCgqm2ZWiGOYnF+3Q=") });

    Controls.Add(new Label { Left = 20, Top = 92, Width = 200, Height = 22, Text = ll.S("x4/2oGaISPo="), Font = new Font(ll.S("QYjj7is="), 10.5f) });
    var kp = new FlowLayoutPanel { Left = 20, Top = 118, Width = 840, Height = 36, WrapContents = false };
    Controls.Add(kp);
    // Picks the default kind. The first string applies when only NvNames has entries and the
    // second when only AmdNames has entries. In every other case (no hardware info, both vendors
    // or neither) the third string applies, which is also the fallback in Kind. Example: one Nv
    // name and no Amd names selects the first string.
    string dflt = hw != null && hw.NvNames.Count > 0 && hw.AmdNames.Count == 0 ? ll.S("xASOk+k=")
                : hw != null && hw.AmdNames.Count > 0 && hw.NvNames.Count == 0 ? ll.S("eozI") : ll.S("ZJDU4D9f");
    for (int i = 0; i < LlamaBuild.Kinds.Length; i++) {
      var r = new RadioButton { Text = LlamaBuild.KindNames[i], Tag = LlamaBuild.Kinds[i], Appearance = Appearance.Button,
                                Width = 200, Height = 32, TextAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Flat,
                                Checked = LlamaBuild.Kinds[i] == dflt, Cursor = Cursors.Hand, Font = new Font(ll.S("QYjj7is="), 9.5f) };
      // CheckedChanged fires both for the button losing the check and the one gaining it, so both
      // are repainted, but Check runs only once, for the newly checked button.
      r.CheckedChanged += (s, e) => { PaintKind(r); if (r.Checked) Check(); };
      PaintKind(r);
      kinds.Add(r);
      kp.Controls.Add(r);
    }

    lArchs = new Label { Left = 20, Top = 162, Width = 160, Height = 22, Text = ll.S("aZDaoGmRXtuD"), ForeColor = Th.Muted, Font = new Font(ll.S("QYDf5DsRUZ4="), 9) };
    Controls.Add(lArchs);
    // Takes each positive NvCc value times ten, rounded to an int, and joins the distinct results;
    // for example 8.6, 8.6 and 7.5 give "86" and "75". The am line does the same with AmdNames
    // mapped through LlamaBuild.Gfx, dropping names for which it returns an empty string.
    string cc = hw == null ? string.Empty : string.Join(ll.S("KQ=="), hw.NvCc.Where(c => c > 0).Select(c => ((int)Math.Round(c * 10)).ToString()).Distinct().ToArray());
    string am = hw == null ? string.Empty : string.Join(ll.S("KQ=="), hw.AmdNames.Select(LlamaBuild.Gfx).Where(x => x != string.Empty).Distinct().ToArray());
    // Check later splits this Tag on '|' and uses piece 0 and piece 1 as the suggested text for
    // the two GPU kinds.
    tArchs = new TextBox { Left = 180, Top = 160, Width = 200, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle,
                           Tag = cc + ll.S("bg==") + am };
    Controls.Add(tArchs);
    lNote = new Label { Left = 390, Top = 162, Width = 470, Height = 22, ForeColor = Th.Muted, Font = new Font(ll.S("QYDf5DsRUZ4="), 8.75f), UseMnemonic = false };
    Controls.Add(lNote);

    Controls.Add(new Label { Left = 20, Top = 198, Width = 400, Height = 22, Text = ll.S("tITk8WlNWZ7e"), Font = new Font(ll.S("QYjj7is="), 10.5f) });
    var bCheck = Btn(ll.S("UY3d6DURZbDLFD4="), 740, 194, 120, false);
    bCheck.Click += (s, e) => Check();
    needsBox = new Panel { Left = 20, Top = 224, Width = 840, Height = 280, AutoScroll = true, BackColor = Th.Card };
    Controls.Add(needsBox);

    Controls.Add(new Label { Left = 20, Top = 516, Width = 400, Height = 22, Text = ll.S("rLT+8ChZbKiuVBtph9ZaLq0="), Font = new Font(ll.S("QYjj7is="), 10.5f) });
    tFolder = new TextBox { Left = 20, Top = 542, Width = 700, Text = folder, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
    Controls.Add(tFolder);
    var bPick = Btn(ll.S("lIvwqVpIdaOKUBU="), 730, 539, 130, false);
    bPick.Click += (s, e) => {
      using (var fd = new FolderBrowserDialog { Description = ll.S("nYjj7kVeebCAXgORUsz+"), SelectedPath = tFolder.Text })
        if (fd.ShowDialog(this) == DialogResult.OK) { tFolder.Text = fd.SelectedPath; Check(); }
    };

    Controls.Add(new Label { Left = 20, Top = 576, Width = 90, Height = 22, Text = ll.S("RIDK+Ddeau0="), ForeColor = Th.Muted, Font = new Font(ll.S("QYDf5DsRUZ4="), 9) });
    tTag = new TextBox { Left = 110, Top = 574, Width = 110, BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
    Controls.Add(tTag);
    Controls.Add(new Label { Left = 226, Top = 576, Width = 120, Height = 22, Text = ll.S("OoDV+ypIJOqKEzVUk7roRg=="), ForeColor = Th.Muted, Font = new Font(ll.S("QYDf5DsRUZ4="), 8.75f) });
    Controls.Add(new Label { Left = 350, Top = 576, Width = 70, Height = 22, Text = ll.S("ncLP5zp0XYSI"), ForeColor = Th.Muted, Font = new Font(ll.S("QYDf5DsRUZ4="), 9) });
    tRepo = new TextBox { Left = 420, Top = 574, Width = 440, Text = ll.S("kojR+DdaaLHMBC1olw=="), BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
    Controls.Add(tRepo);

    bBuild = Btn(ll.S("UJDR5zoRbaM="), 20, 640, 200, true);
    bBuild.Click += (s, e) => Go();
    var bClose = Btn(ll.S("UJDS4CFX"), 740, 640, 120, false);
    bClose.Click += (s, e) => Close();
    // Runs the first Check once the dialog is visible, so the wait cursor and the needs rows
    // appear on the shown form.
    Shown += (s, e) => Check();
  }

  /// <summary>
  /// Falls back to the same string used as the last default when no button is checked, for example
  /// when dflt matched no entry in Kinds.
  /// </summary>
  string Kind { get { var r = kinds.FirstOrDefault(x => x.Checked); return r == null ? ll.S("ZJDU4D9f") : (string)r.Tag; } }

  void PaintKind(RadioButton r) {
    r.BackColor = r.Checked ? Th.Accent : Th.Input;
    r.ForeColor = r.Checked ? Color.White : Th.Text;
    r.FlatAppearance.BorderColor = r.Checked ? Th.Accent : Th.Border;
  }

  /// <summary>
  /// Adds the button to the form's Controls itself, so callers only wire Click; primary selects the
  /// accent colours for both background and border.
  /// </summary>
  Button Btn(string t, int x, int y, int w, bool primary) {
    var b = new Button { Text = t, Left = x, Top = y, Width = w, Height = 32, FlatStyle = FlatStyle.Flat, Font = new Font(ll.S("QYjj7is="), 9.5f),
                         Cursor = Cursors.Hand,
                         BackColor = primary ? Th.Accent : Th.Input, ForeColor = primary ? Color.White : Th.Text };
    b.FlatAppearance.BorderColor = primary ? Th.Accent : Th.Border;
    Controls.Add(b);
    return b;
  }

  /// <summary>
  /// Refreshes the architecture field for the two GPU kinds, rebuilds the needs rows and updates
  /// the build button, in that order, so that the button reflects the needs just fetched.
  /// </summary>
  void Check() {
    string kind = Kind;
    // Split always returns at least one element, so chips[0] exists even when the Tag is null and
    // the fallback string is used.
    string[] chips = ((string)tArchs.Tag ?? ll.S("bg==")).Split('|');
    bool gpuKind = kind == ll.S("ZJDU4D9f") || kind == ll.S("eozI");
    lArchs.Visible = lNote.Visible = tArchs.Visible = gpuKind;
    if (kind == ll.S("ZJDU4D9f")) {
      // Replaces the text only when it is empty or contains the substring that the other GPU
      // branch insists on. Switching between the two kinds therefore swaps in the matching
      // suggestion while keeping an entry typed for this kind.
      if (tArchs.Text == string.Empty || tArchs.Text.Contains(ll.S("dYPA"))) tArchs.Text = chips[0];
      lNote.Text = ll.S("pLTw2QFIdfau6RVWkLPxjSYjgMvPW4KoqroynmXOkfVqpLn1aqfY");
    }
    if (kind == ll.S("eozI")) {
      // The Length guard blanks the field when the Tag has no second piece, instead of indexing
      // past the end.
      if (tArchs.Text == string.Empty || !tArchs.Text.Contains(ll.S("dYPA"))) tArchs.Text = chips.Length > 1 ? chips[1] : string.Empty;
      lNote.Text = ll.S("pLTw2QFdYaqNGDZjmbbTUE6VlMbYBRitrPXyWiezkstq0uAGOpSXcdj09t8bLw==");
    }
    // Disposing a control removes it from needsBox.Controls, so index 0 moves on to the next
    // control each time and the loop ends once the panel is empty. Each row control was given its
    // own new Font, and that Font is disposed along with the control.
    while (needsBox.Controls.Count > 0) { Control c = needsBox.Controls[0]; Font f = c.Font; c.Dispose(); f.Dispose(); }
    Cursor = Cursors.WaitCursor;
    // The finally block restores the cursor even when Needs throws; the exception still propagates
    // to whoever called Check.
    try { needs = LlamaBuild.Needs(kind, tFolder.Text); } finally { Cursor = Cursors.Default; }

    // Each need gets a 48-pixel row starting at y 8, holding the mark, the name at y+2, the detail
    // at y+22 and the buttons at y+4; the third need's row therefore starts at 104.
    int y = 8;
    foreach (var n in needs) {
      var mark = new Label { Left = 12, Top = y, Width = 26, Height = 26,
                             Text = n.Ok ? ll.S("8Hkr") : ll.S("8Hkv"),
                             ForeColor = n.Ok ? Th.Good : Th.Bad, Font = new Font(ll.S("QYjj7is="), 13) };
      needsBox.Controls.Add(mark);
      needsBox.Controls.Add(new Label { Left = 42, Top = y + 2, Width = 520, Height = 20, Text = n.Name,
                                        Font = new Font(ll.S("QYjj7is="), 10), UseMnemonic = false });
      // A satisfied need shows its Found value after a prefix, or a fixed text when Found is
      // empty; an unsatisfied need shows Why.
      needsBox.Controls.Add(new Label { Left = 42, Top = y + 22, Width = 520, Height = 18,
                                        Text = n.Ok ? (n.Found != string.Empty ? ll.S("VIrN5ToLJA==") + n.Found : ll.S("Xa4="))
                                                    : n.Why,
                                        ForeColor = Th.Muted, Font = new Font(ll.S("QYDf5DsRUZ4="), 8.75f), UseMnemonic = false, AutoEllipsis = true });
      // Buttons appear only for unsatisfied needs that have a Url; the Winget button additionally
      // needs a non-empty Winget value and Os.Win.
      if (!n.Ok && n.Url != string.Empty) {
        // The handlers capture nn, a local of this iteration, so each button acts on its own need.
        LlamaBuild.Need nn = n;
        if (nn.Winget != string.Empty && Os.Win) {
          var bWinget = new Button { Left = 570, Top = y + 4, Width = 130, Height = 30, Text = ll.S("W4vL/z9daPfDCXBFmbu8Aic="), FlatStyle = FlatStyle.Flat,
                                BackColor = Th.Accent, ForeColor = Color.White, Font = new Font(ll.S("QYjj7is="), 9), Cursor = Cursors.Hand };
          bWinget.Click += (s, e) => {
            // Starts a shell process whose argument text embeds the need's Winget value; if
            // starting it fails for any reason, the need's Url is opened instead.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ll.S("cYjcpTtJYQ=="), ll.S("PY6yqVpdfdCIXgffmbi2OCKTgafR") + nn.Winget + ll.S("NIOaqU9dcsyG")) { UseShellExecute = true }); }
            catch { PTools.Open(nn.Url); }
          };
          needsBox.Controls.Add(bWinget);
        }
        var bPage = new Button { Left = 706, Top = y + 4, Width = 110, Height = 30, Text = ll.S("hZG7+zpI"), FlatStyle = FlatStyle.Flat,
                              BackColor = Th.Input, ForeColor = Th.Text, Font = new Font(ll.S("QYjj7is="), 9), Cursor = Cursors.Hand };
        bPage.Click += (s, e) => PTools.Open(nn.Url);
        needsBox.Controls.Add(bPage);
      }
      y += 48;
    }
    int missing = needs.Count(x => !x.Ok);
    // Example: two missing needs give the count followed by a text, the plural suffix and a second
    // text; exactly one missing need drops the suffix.
    bBuild.Enabled = missing == 0 && Os.Win;
    bBuild.Text = missing == 0 ? ll.S("UJDR5zoRbaM=") : missing + ll.S("MpHQ4jBW") + (missing == 1 ? string.Empty : ll.S("YQ==")) + ll.S("MojR+C1YarA=");
  }

  /// <summary>
  /// Every validation, write or start failure shows a message and returns, leaving the dialog open;
  /// the dialog closes only after the process has started.
  /// </summary>
  void Go() {
    string kind = Kind;
    string folder = tFolder.Text.Trim();
    string tag = tTag.Text.Trim();
    string repo = tRepo.Text.Trim();
    // The repo must match its pattern, while the tag is optional: an empty tag skips its test.
    if (!System.Text.RegularExpressions.Regex.IsMatch(repo, ll.S("v6zc4Tw7XZGyXFZdmbyok242oNyH"))) { MessageBox.Show(this, ll.S("uz340SlUfemFQFBik/n9SzXih9Xy4Fhi1Ij6C18Yv4/P6ZLK73SNqUA==")); return; }
    if (tag != string.Empty && !System.Text.RegularExpressions.Regex.IsMatch(tag, ll.S("v6zc4Tw7XZGyXFZdmbyok2Igkw=="))) { MessageBox.Show(this, ll.S("xJDq5zNKQJvcGX1NmZbvVDVhq5fnAW24l/vJDhLSyZNhrB0O1Ir9AMp7jh0=")); return; }
    // Strips every character matching the pattern from the trimmed architecture text before it
    // reaches the script.
    string archs = System.Text.RegularExpressions.Regex.Replace(tArchs.Text.Trim(), ll.S("vr7W4C4NmeKyEYN7khCBuTn1"), string.Empty);
    // Finds the first need whose Name starts with the prefix; its Found value goes to Script, or
    // an empty string when no such need exists.
    var low = needs.FirstOrDefault(x => x.Name.StartsWith(ll.S("m5C1+zlUbw==")));

    string script;
    try {
      Directory.CreateDirectory(folder);
      script = Path.Combine(folder, ll.S("UJDR5zpuaLvLEDF8") + kind + ll.S("XK7j4h8="));
      // CreateDirectory does nothing when the folder already exists. The script is written in the
      // OEM code page of the current culture rather than UTF-8.
      File.WriteAllText(script, LlamaBuild.Script(kind, folder, tag, repo, archs, low != null ? low.Found : string.Empty), System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
    } catch (Exception e) { MessageBox.Show(this, "Cannot write the build script: " + e.Message); return; }

    // UseShellExecute must be false for EnvironmentVariables to be used by Process.Start.
    var si = new System.Diagnostics.ProcessStartInfo(ll.S("cYjcpTtJYQ=="), ll.S("PYaYqXw=") + script + ll.S("MMc=")) { UseShellExecute = false, WorkingDirectory = folder };
    // Each of these three values is copied only when BuildTools.Env returns something non-empty,
    // while the variable set after them is always overwritten with BuildTools.FullPath().
    string cuda = BuildTools.Env(ll.S("UbD8ygFhRYPi")); if (cuda != string.Empty) si.EnvironmentVariables[ll.S("UbD8ygFhRYPi")] = cuda;
    string hip = BuildTools.Env(ll.S("Wqzo1A5wUJ8=")); if (hip != string.Empty) si.EnvironmentVariables[ll.S("Wqzo1A5wUJ8=")] = hip;
    string gi = BuildTools.Env(ll.S("SaPw9CpZaL7LOg==")); if (gi != string.Empty) si.EnvironmentVariables[ll.S("SaPw9CpZaL7LOg==")] = gi;
    si.EnvironmentVariables[ll.S("TbnnqHmWECITP2w=")] = BuildTools.FullPath();
    try { System.Diagnostics.Process.Start(si); }
    catch (Exception e) { MessageBox.Show(this, ll.S("xpTZ518KIPVqpNP0") + e.Message); return; }

    main.WatchBuild(LlamaBuild.Out(folder, kind), kind);
    Close();
  }
}

// ---- Hugging Face 모델 검색 ------------------------------------
static class HfSearch {
  /// <summary>
  /// Updated stays DateTime.MinValue when the field is missing or unparsable, and Ago turns that
  /// value into an empty string.
  /// </summary>
  public class Hit {
    public string Id = string.Empty;
    public long Downloads;
    public long Likes;
    public DateTime Updated;
  }

  /// <summary>
  /// Escapes the trimmed query into the URL, fetches it through HfRepo.GetText and lifts the
  /// serializer's default length limit. A response that is not an array yields an empty list, items
  /// that are not objects are skipped, and hits whose Id ends up empty are dropped.
  /// </summary>
  public static System.Collections.Generic.List<Hit> Find(string q) {
    string url = ll.S("vYDw5jQdQLSIFFBbmPL4RCViDeK1UjM6vIqNITY7") + Uri.EscapeDataString(q.Trim()) + ll.S("NIPR5ypUdurNGiVF0LrzHTYojNT5D1hou8nzdUKQvvoRMXGE0KxJBiyx2e4/XcH7kg==");
    var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    object[] arr = ser.DeserializeObject(HfRepo.GetText(url)) as object[];
    var list = new System.Collections.Generic.List<Hit>();
    if (arr == null) return list;
    foreach (object o in arr) {
      var d = o as System.Collections.Generic.Dictionary<string, object>;
      if (d == null) continue;
      // Id comes from the first key if present, otherwise from the second, otherwise an empty
      // string.
      var h = new Hit { Id = Convert.ToString(d.ContainsKey(ll.S("e4E=")) ? d[ll.S("e4E=")] : d.ContainsKey(ll.S("ZbDYuCc=")) ? d[ll.S("ZbDYuCc=")] : string.Empty) };
      long n;
      // Counts are parsed from their invariant-culture text; a missing or non-numeric value leaves
      // the count at 0.
      if (d.ContainsKey(ll.S("dorP5TJeZbPZ")) && long.TryParse(Convert.ToString(d[ll.S("dorP5TJeZbPZ")], System.Globalization.CultureInfo.InvariantCulture), out n)) h.Downloads = n;
      if (d.ContainsKey(ll.S("fozT7i0=")) && long.TryParse(Convert.ToString(d[ll.S("fozT7i0=")], System.Globalization.CultureInfo.InvariantCulture), out n)) h.Likes = n;
      DateTime t;
      // AdjustToUniversal keeps Updated in UTC, matching the DateTime.UtcNow that Ago subtracts it
      // from.
      if (d.ContainsKey(ll.S("foTL/xNeYL7MFDVH")) && DateTime.TryParse(Convert.ToString(d[ll.S("foTL/xNeYL7MFDVH")]), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out t)) h.Updated = t;
      if (h.Id != string.Empty) list.Add(h);
    }
    return list;
  }

  // 일반 사용자용 양자화 평이화 — (이름, 품질에 따른 색, 정렬용 순위(높을수록 좋음))
  public static Tuple<string, Color, int> Plain(string quant) {
    // Null becomes empty and the text is upper-cased, so matching ignores case. The tests run in
    // order and the first match wins, so a quant that would match several returns the earliest
    // result; anything unmatched gets rank 0 in grey.
    string u = (quant ?? string.Empty).ToUpperInvariant();
    if (System.Text.RegularExpressions.Regex.IsMatch(u, ll.S("QYjiojZIBOqMQkDk0g=="))) return Tuple.Create(ll.S("8ZHQoTAV8IqMQkCBHA=="), Color.FromArgb(148, 163, 184), 7);
    if (u.Contains(ll.S("Q90="))) return Tuple.Create(ll.S("UIDL/35AcbbGFCRa"), Color.FromArgb(34, 197, 94), 6);
    if (u.Contains(ll.S("Q9M="))) return Tuple.Create(ll.S("V53b7jJdYbne"), Color.FromArgb(74, 222, 128), 5);
    if (u.Contains(ll.S("Q9A="))) return Tuple.Create(ll.S("UITU6jBSQUuFCh4="), Color.FromArgb(132, 204, 22), 4);
    if (u.Contains(ll.S("Q9E=")) || u.Contains(ll.S("W7SM")) || u.Contains(ll.S("X73+22o="))) return Tuple.Create(ll.S("UITU6jBSYbOKUHBOmbroTzJ6mM7iAEY="), Color.FromArgb(251, 146, 60), 3);
    if (u.Contains(ll.S("Q9Y=")) || u.Contains(ll.S("W7SL"))) return Tuple.Create(ll.S("VoaIpxpIQSWFTx5piw=="), Color.FromArgb(245, 158, 11), 2);
    if (System.Text.RegularExpressions.Regex.IsMatch(u, ll.S("QYbT4RAV8IqMQkDIheLyLg=="))) return Tuple.Create(ll.S("QYjZ5zJUd6OKUHBFmbu8GytygM+uDFFqtd/5"), Color.FromArgb(244, 63, 94), 1);
    return Tuple.Create(ll.S("XZHQ7iwRd77QGA=="), Color.FromArgb(148, 163, 184), 0);
  }

  public static string Ago(DateTime t) {
    // MinValue marks an unknown time and yields an empty string.
    if (t == DateTime.MinValue) return string.Empty;
    TimeSpan s = DateTime.UtcNow - t;
    // Spans of 60 days or more are shown in 30-day months, so 75 days gives 2. Spans from 2 to 59
    // days are shown in days and spans from 2 to 47 hours in hours. Everything shorter, including
    // a time in the future with its negative span, gets the fixed text.
    if (s.TotalDays >= 60) return (int)(s.TotalDays / 30) + ll.S("8NHh5DVW");
    if (s.TotalDays >= 2) return (int)s.TotalDays + ll.S("MoHZ8i0RZbDF");
    if (s.TotalHours >= 2) return (int)s.TotalHours + ll.S("MoSBpWldIKo=");
    return ll.S("eJDL/35fa6A=");
  }

  public static string Count(long n) {
    // Values are scaled before formatting, so 1500 becomes 1.5 plus the thousands suffix and
    // 2,000,000 becomes 2 plus the millions suffix. Values below 1000 print as plain integers, and
    // all formatting uses the current culture.
    if (n >= 1000000) return (n / 1000000.0).ToString(ll.S("Isub")) + ll.S("Xw==");
    if (n >= 1000) return (n / 1000.0).ToString(ll.S("Isub")) + ll.S("WQ==");
    return n.ToString();
  }
}
