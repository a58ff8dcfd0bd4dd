// MainForm: licence, update, support, model-shop fit and Cards page members.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    // --- Licence state that depends on the tier.
    private static readonly byte[] UnlockSalt = Encoding.UTF8.GetBytes("LabHerd.unlock");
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

    // --- Model shop: how well a download of this size fits this PC.

    // --- Cards page.
    void FindCards() { throw new NotSupportedException("FindCards"); }
    void DoCudaCheck() { throw new NotSupportedException("DoCudaCheck"); }
    void UseBuiltLlama() { throw new NotSupportedException("UseBuiltLlama"); }
    void ShowEcc() { using (var w = new EccWindow(this)) w.ShowDialog(this); Calnetro.Ecc.Close(); }
    void RunCards(string title, Action work) { throw new NotSupportedException("RunCards"); }
    void OpenPkg() { throw new NotSupportedException("OpenPkg"); }
    void AutoFindPkg() { throw new NotSupportedException("AutoFindPkg"); }
    void DoPatch() { throw new NotSupportedException("DoPatch"); }
    void DoUnpatch() { throw new NotSupportedException("DoUnpatch"); }
    void DoRocmCheck() { throw new NotSupportedException("DoRocmCheck"); }
    void DoRocmApply() { throw new NotSupportedException("DoRocmApply"); }
    string RocmBin()
    {
        string r = tRocm == null ? string.Empty : tRocm.Text.Trim();
        if (r == string.Empty) return null;
        string b = Path.Combine(r, ll.S("cIzW"));
        return Directory.Exists(b) ? b : null;
    }
    string FindLibFile(string path) { throw new NotSupportedException("FindLibFile"); }
}
