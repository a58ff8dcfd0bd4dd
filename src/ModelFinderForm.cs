// ModelFinderForm: find a model on the model hub that fits this PC and download it.
using System;
using System.Windows.Forms;

class ModelFinderForm : Form
{
    public ModelFinderForm(MainForm m, string start) { throw new NotSupportedException("ModelFinderForm"); }
}
