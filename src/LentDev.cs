// A device a helper rig lends: its id, name, kind, memory and bandwidth.
class LentDev { public string Id = string.Empty, Name = string.Empty, Kind = string.Empty; public double GB, BwGBs; }
