// One machine on the place map, with its devices.
using System.Collections.Generic;

class MapStop
{
    public string Rig = string.Empty, Sub = string.Empty;
    public bool Helper, Offline;
    public List<MapDev> Devs = new List<MapDev>();
}
