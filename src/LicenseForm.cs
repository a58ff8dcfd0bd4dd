// LicenseForm: the licence dialog (state, key, activate, release, buy).
using System;
using System.Windows.Forms;

class LicenseForm : Form
{
    public LicenseForm(MainForm m) { throw new NotSupportedException("LicenseForm"); }
}
