// Msg: message boxes for the ECC window.
using System.Windows.Forms;

static class Msg
{
    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon = MessageBoxIcon.None)
    { return MessageBox.Show(owner, text, caption, buttons, icon); }
}
