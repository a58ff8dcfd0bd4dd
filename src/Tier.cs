// What one place (a GPU, RAM or the drive) holds under the current plan, in GB.
using System.Collections.Generic;

class Tier
{
    public string Label = string.Empty;
    public bool Disk;
    public double CapGB, UsedGB, KvGB;
    public Dictionary<Cat, double> Parts = new Dictionary<Cat, double>();
}
