// MainForm: licence, update and support members.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    // --- Licence state that depends on the tier.
    private static readonly byte[] UnlockSalt = Encoding.UTF8.GetBytes(APP + ".unlock");
    private bool isPro { get { return tier >= 2; } }
    private string supportEmail = string.Empty;

    private void UpdatePro() { }
    internal bool PaidGateFor(string tool) { throw new NotSupportedException("PaidGateFor"); }

    // --- Updates.
    private void UpdCheckSoon() { }
    private void UpdCheck(bool manual) { throw new NotSupportedException("UpdCheck"); }
    private void UpdNowClicked() { throw new NotSupportedException("UpdNowClicked"); }
    private void UpdCountdownStart() { throw new NotSupportedException("UpdCountdownStart"); }
    private void UpdOnClose() { }

    // --- Support: the report text with system info.
    private string os(object[] parts, string to) { throw new NotSupportedException("os"); }

}
