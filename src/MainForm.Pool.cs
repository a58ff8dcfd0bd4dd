// The pool's missing MainForm members: declared here, written by the pool issue.
using System;
using System.Windows.Forms;

internal partial class MainForm : Form {
    void StartServices() { }
    void StartHelper() { }
    void StartPoolClasses() { }
    void StartPoolRpcProxies() { }
    void PriorEnsure() { }
    void ClientHello() { }
    bool HelpersInPlan() { throw new NotSupportedException("HelpersInPlan"); }
    bool IsWifi(PoolNet.Nic n) { return n != null && n.Wifi; }
    void LinkFor(string host, out double lat, out double bps, out bool fast, out bool warn, out string why) { throw new NotSupportedException("LinkFor"); }
    double LinkMBs(Gpu g) { throw new NotSupportedException("LinkMBs"); }
    string HashCopy(TensorInfo t, string dir) { throw new NotSupportedException("HashCopy"); }
    string FindLibFile(string path) { throw new NotSupportedException("FindLibFile"); }
    string RpcCacheDir() { throw new NotSupportedException("RpcCacheDir"); }
}
