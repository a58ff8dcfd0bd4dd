// Sets up a pool node in WSL (Windows): picks a distribution and opens it, where this program runs as a helper with the pool key.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

class WslNodeForm : Form {
    /// <summary>
    /// key is used only for the note: when PoolNet.Normal(key) is shorter than 20 characters, a
    /// sentence saying the machine has no full pool key is added.
    /// </summary>
    public WslNodeForm(MainForm main, string key) {
        Text = "Pool node in WSL"; ClientSize = new Size(520, 200); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        var c = new ComboBox { Left = 12, Top = 12, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var d in Distros()) c.Items.Add(d);
        if (c.Items.Count > 0) c.SelectedIndex = 0;
        var note = new Label { Left = 12, Top = 46, Width = 496, Height = 100, UseMnemonic = false,
            Text = c.Items.Count == 0 ? "No WSL distribution found (wsl.exe -l)." : "In the distribution, start this program as a helper (Expert page, helper mode) with this pool key, and lend its devices from here." + (PoolNet.Normal(key).Length < 20 ? " This machine has no full pool key yet." : string.Empty) };
        var open = new Button { Text = "Open", Left = 12, Top = 156, Width = 110, Enabled = c.Items.Count > 0 };
        // Starts wsl.exe -d with the selected distribution name. If the process cannot be started,
        // the exception's message goes into the note instead of escaping the handler.
        open.Click += (s, e) => { try { Process.Start("wsl.exe", "-d " + c.SelectedItem); } catch (Exception x) { note.Text = x.Message; } };
        var close = new Button { Text = "Close", Left = 398, Top = 156, Width = 110, DialogResult = DialogResult.OK };
        Controls.AddRange(new Control[] { c, note, open, close }); CancelButton = close;
    }
    /// <summary>
    /// Runs wsl.exe -l -q and decodes its output as UTF-16 (Encoding.Unicode). It splits the output
    /// into lines, trims NULs and spaces, and drops empty lines. Any exception yields an empty
    /// array, which leads to the no-distribution note.
    /// </summary>
    static string[] Distros() {
        try {
            using (var p = Process.Start(new ProcessStartInfo("wsl.exe", "-l -q") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true, StandardOutputEncoding = Encoding.Unicode })) {
                // All output is read before waiting, so a full pipe cannot block the child. The
                // wait is capped at 10 seconds.
                string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(10000);
                return o.Split('\r', '\n').Select(x => x.Trim('\0', ' ')).Where(x => x != string.Empty).ToArray();
            }
        } catch { return new string[0]; }
    }
    // No separate node launcher ships with this program.
    public static string StallsExe() { return null; }
}
