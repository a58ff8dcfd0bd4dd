// The place map: the machines a token passes through, their devices, and the layer colour strips.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

class PoolMap : Control
{
    public List<MapStop> Stops = new List<MapStop>();
    public List<string> Hops = new List<string>();   // the link between stop i and i+1
    public Color[] CoreCol = new Color[0], ExpCol = new Color[0];

    public int NeedHeight() { return Height; }
}
