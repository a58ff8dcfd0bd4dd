// LicenseForm: the licence dialog (state, key, activate, release, buy).
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

class LicenseForm : Form
{
    readonly MainForm m;
    readonly Label lState, lMsg;
    readonly TextBox tKey;
    readonly Button bActivate, bRelease, bBuy, bClose;

    public LicenseForm(MainForm m)
    {
        this.m = m;
        Text = "Licence"; ClientSize = new Size(580, 330); FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent; MaximizeBox = MinimizeBox = false;
        BackColor = Th.Bg; ForeColor = Th.Text; Font = new Font(ll.S("QYDf5DsRUZ4="), 9.5f);
        lState = new Label { Left = 18, Top = 14, Width = 544, Height = 110, UseMnemonic = false };
        var lKey = new Label { Left = 18, Top = 132, Width = 544, Text = "Licence key", ForeColor = Th.Muted };
        // The key box starts with the key as the main form shows it.
        tKey = new TextBox { Left = 18, Top = 154, Width = 544, Text = m.LicKeyShown(), BackColor = Th.Input, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
        bActivate = Btn("Activate", 18, true); bRelease = Btn("Release", 160, false); bBuy = Btn("Buy a licence", 302, false); bClose = Btn("Close", 444, false);
        lMsg = new Label { Left = 18, Top = 240, Width = 544, Height = 76, UseMnemonic = false, ForeColor = Th.Muted };
        Controls.AddRange(new Control[] { lState, lKey, tKey, bActivate, bRelease, bBuy, bClose, lMsg });
        // Close returns Cancel, and Enter triggers Activate.
        bClose.DialogResult = DialogResult.Cancel; CancelButton = bClose; AcceptButton = bActivate;
        bActivate.Click += delegate { Activate(); };
        bRelease.Click += delegate { Release(); };
        // Errors from opening the buy link are ignored.
        bBuy.Click += delegate { try { Process.Start(m.LicBuyUrl()); } catch { } };
        Show_();
    }

    Button Btn(string t, int x, bool primary)
    {
        var b = new Button { Left = x, Top = 194, Width = 130, Height = 34, Text = t, FlatStyle = FlatStyle.Flat, BackColor = primary ? Th.Accent : Th.Card, ForeColor = primary ? Color.White : Th.Text };
        return b;
    }

    /// <summary>
    /// Refreshes the state text. Release stays enabled only while a key is stored.
    /// </summary>
    void Show_() { lState.Text = m.LicStateText(); bRelease.Enabled = m.LicHasKey; }
    void Say(string s, Color c) { lMsg.Text = s; lMsg.ForeColor = c; }

    // An empty or malformed key is refused here, before any request.
    void Activate()
    {
        string key = Lic.NormKey(tKey.Text);
        // The key must be 16 characters after NormKey: "abcd-efgh-ijkl-mnop" passes, "abc" is
        // refused.
        if (key.Length != 16) { Say(key == string.Empty ? "Enter a licence key." : "That is not a licence key: a key has 16 letters and digits (XXXX-XXXX-XXXX-XXXX).", Th.Bad); return; }
        Ask("activate", key, a =>
        {
            // LicApply gets every answer, including unreached ones, before the message is chosen.
            m.LicApply("activate", key, a);
            if (!a.Reached) Say("Not activated: " + a.Message + ". The key is kept in the box; try again later.", Th.Warn);
            else if (a.Ok) Say(a.Message != string.Empty ? a.Message : "Activated.", Th.Good);
            else Say("Refused: " + (a.Message != string.Empty ? a.Message : "the licence server gave no reason"), Th.Bad);
        });
    }

    // Frees the seat on the server, then forgets the key here.
    void Release()
    {
        string key = m.LicKey;
        Ask("release", key, a =>
        {
            // The key is forgotten locally whether or not the server was reached. Only the message
            // says which case happened.
            m.LicClear(); tKey.Text = string.Empty;
            Say(a.Reached ? (a.Message != string.Empty ? a.Message : "Released.") : "Released on this machine; " + a.Message + ".", a.Reached ? Th.Good : Th.Warn);
        });
    }

    void Ask(string action, string key, Action<Lic.Answer> done)
    {
        // Both buttons stay disabled while the request runs. The callback re-enables Activate, and
        // Show_ sets Release from whether a key remains.
        bActivate.Enabled = bRelease.Enabled = false; Say("Asking the licence server…", Th.Muted);
        // Lic.Call runs on a pool thread. The machine name is only the display name; Call adds the
        // machine id itself.
        Task.Factory.StartNew(() => Lic.Call(action, key, Environment.MachineName)).ContinueWith(t =>
        {
            // BeginInvoke returns to the UI thread. If the form is already closed it throws, and
            // the catch drops the answer.
            try { BeginInvoke((Action)delegate { bActivate.Enabled = true; done(t.Result); Show_(); }); } catch { }
        });
    }
}
