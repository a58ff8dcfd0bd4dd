// A machine of the pool as this one sees it: address, trust, role, what it lends and how it is linked.
using System.Collections.Generic;

class PoolRig {
    public string Ip = string.Empty, Name = string.Empty, AppSha = string.Empty, Ver = string.Empty, Mode = string.Empty, Master = string.Empty, Model = string.Empty;
    public string Status = string.Empty, Rpc = string.Empty, DroppedRpc = string.Empty, ModelCopy = string.Empty, Gain = string.Empty;
    public int Port = 47900, Role, Llama, Fails;
    public bool Trusted, Online, LendGpu, LendRam, Wifi, BindAny;
    public long LinkBps;
    public double RamGB, RamBw;
    public LinkStat Link;
    public List<LentDev> Devices = new List<LentDev>(), Lent = new List<LentDev>();
}
