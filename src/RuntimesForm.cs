// RuntimesForm: lists the server packages that fit this machine, downloads and uses one.
using System;
using System.Windows.Forms;

class RuntimesForm : Form
{
    public RuntimesForm(MainForm m, string preselect, bool prism) { throw new NotSupportedException("RuntimesForm"); }
}
