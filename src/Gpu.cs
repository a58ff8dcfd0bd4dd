// One device found by the model server: a local card, or a helper's device over the network.
class Gpu
{
    public string Id = string.Empty, Name = string.Empty;
    public string Kind = ll.S("VbXt");            // local card kind; a helper's RAM device differs
    public string Buft = string.Empty;            // the buffer name the server's load log uses for it
    public string Rig = string.Empty, Host = string.Empty;   // remote: helper name and rpc address
    public int Sub;                               // remote: index into the helper's lent devices
    public double TotalGB, FreeGB, BwGBs;
    public bool Use, Remote, SlowLink;
}
