// Manages a Linux node of the pool.
using System;
using System.Windows.Forms;

class NodeForm : Form {
    public NodeForm(string ip, int port, string key, string name) { throw new NotSupportedException("NodeForm"); }
}
