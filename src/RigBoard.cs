// The board view of the Place page: machines and their devices; a click on a device reports its place.
using System;
using System.Windows.Forms;

class RigBoard : Control
{
    public event Action<int> DevClicked;   // device index, -1 RAM, -2 drive

    public int NeedHeight() { return Height; }
}
