// Manages a Linux node of the pool: shows what its agent reports and can release it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

class NodeForm : Form {
    readonly string ip, key; readonly int port;
    readonly TextBox info = new TextBox { Left = 12, Top = 12, Width = 516, Height = 280, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

    public NodeForm(string ip, int port, string key, string name) {
        this.ip = ip; this.port = port; this.key = key;
        Text = name + " (" + ip + ":" + port + ")"; ClientSize = new Size(540, 340); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        var bRefresh = new Button { Text = "Refresh", Left = 12, Top = 302, Width = 110 };
        var bRelease = new Button { Text = "Release", Left = 130, Top = 302, Width = 110 };
        var bClose = new Button { Text = "Close", Left = 418, Top = 302, Width = 110, DialogResult = DialogResult.OK };
        bRefresh.Click += (s, e) => Ask(ll.S("YZHZ/ytC"));
        bRelease.Click += (s, e) => Ask(ll.S("YIDU7j9CYQ=="));
        Controls.AddRange(new Control[] { info, bRefresh, bRelease, bClose }); AcceptButton = CancelButton = bClose;
        // Sends the same command as Refresh once the dialog first appears, so it opens already
        // filled.
        Shown += (s, e) => Ask(ll.S("YZHZ/ytC"));
    }

    // Sends a command to the node and shows its answer, field by field.
    void Ask(string cmd) {
        info.Text = "Asking " + ip + ":" + port + " …";
        // The call runs on a worker thread with a 10000 ms timeout; the continuation marshals back
        // to the UI thread with BeginInvoke, and is skipped when the form has no window handle,
        // since BeginInvoke needs one.
        Task.Factory.StartNew(() => PoolClient.Call(ip, port, key, cmd, null, 10000)).ContinueWith(t => { if (IsHandleCreated) BeginInvoke((Action)(() => {
            // Only the first inner exception's message is shown.
            if (t.Exception != null) { info.Text = t.Exception.InnerException.Message; return; }
            // An answer that does not parse becomes an empty dictionary, so it ends as "Done."
            // below.
            var d = PoolNet.Parse(t.Result) ?? new Dictionary<string, object>();
            // Array values are joined with ", " and nested objects inside them are written back as
            // JSON, e.g. a list of two devices shows as two JSON objects on one line.
            info.Text = string.Join("\r\n", d.Select(kv => kv.Key + ": " + (kv.Value is object[] ? string.Join(", ", ((object[])kv.Value).Select(x => x is Dictionary<string, object> ? PoolNet.Json(x) : Convert.ToString(x)).ToArray()) : Convert.ToString(kv.Value))).ToArray());
            if (info.Text == string.Empty) info.Text = "Done.";
        })); });
    }
}
