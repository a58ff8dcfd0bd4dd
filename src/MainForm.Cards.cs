// MainForm: the Cards page's members.
using System;
using System.IO;
using System.Windows.Forms;

internal partial class MainForm : Form
{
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
}
