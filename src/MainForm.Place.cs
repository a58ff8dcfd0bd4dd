// MainForm: opening a model, the goal, fit hints, the board and the ROCm folder (Setup and Place pages).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal partial class MainForm : Form
{
    // Reads the model (and its parts), shows what it is, finds its companion files, then places it.
    void OpenModel(string path, bool fresh) { throw new NotSupportedException("OpenModel"); }

    // Goal fast / save GPU memory changed: re-plan.
    void GoalChanged() { throw new NotSupportedException("GoalChanged"); }

    // How a model of this size fits this computer, with the colour to show it in (levels: FitLevel).
    internal string FitHint(long bytes, out Color c) { throw new NotSupportedException("FitHint"); }

    // Times a read of part of the model file to set the drive speed.
    void MeasureDisk() { throw new NotSupportedException("MeasureDisk"); }

    // Notes a page file too small for a model that spills out of RAM (pageFileNote).
    void CheckPageFile() { }

    // Fills the board view from the plan.
    void BuildBoard(RigBoard b) { }

    // A device clicked on the board: bring its lane into view.
    void BoardJump(int loc) { throw new NotSupportedException("BoardJump"); }

    // The machines a token visits in order (by host), for the network cost.
    List<KeyValuePair<string, int>> WordVisits(List<Gpu> used, int outAt) { throw new NotSupportedException("WordVisits"); }

    // Vocabulary size, for the logits sent back over the network.
    int Vocab() { throw new NotSupportedException("Vocab"); }

    // Marks the devices the server listed through --rpc as remote, with their helper's name and address.
    void MapRemote() { }

    // Marks remote devices behind a slow link.
    void MarkLinks() { }

    // What to check when the helpers' rpc devices did not answer.
    string RpcAdvice() { throw new NotSupportedException("RpcAdvice"); }
}
