// One device box on the place map: name, layers, use against capacity.
using System.Drawing;

class MapDev
{
    public string Name = string.Empty, Detail = string.Empty, Layers = string.Empty;
    public double Used, Cap;
    public double Progress = -1;    // below 0: no transfer bar
    public Color Col;
    public bool Bad;
}
