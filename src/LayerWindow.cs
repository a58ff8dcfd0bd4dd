// The per-layer editor: where each layer's core and experts go.
using System.Windows.Forms;

class LayerWindow : Form
{
    readonly MainForm main;

    public LayerWindow(MainForm main) { this.main = main; }
}
