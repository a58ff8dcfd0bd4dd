// Sets up a pool node in WSL (Windows).
using System;
using System.Windows.Forms;

class WslNodeForm : Form {
    public WslNodeForm(MainForm main, string key) { throw new NotSupportedException("WslNodeForm"); }
    public static string StallsExe() { throw new NotSupportedException("WslNodeForm.StallsExe"); }
}
