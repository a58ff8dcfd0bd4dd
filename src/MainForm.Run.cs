// The Run page's missing members: declared here, written by the Run page issue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal partial class MainForm : Form {
    // The server program in the chosen folder.
    string Server { get { return Path.Combine(tLlama.Text, Os.Exe("llama-server")); } }
    bool PlanDirty { get { throw new NotSupportedException("PlanDirty"); } }

    List<string> Args(bool show) { throw new NotSupportedException("Args"); }
    string CommandLine(bool show) { throw new NotSupportedException("CommandLine"); }
    void UpdateCommand() { }
    void WriteBat(string path) { throw new NotSupportedException("WriteBat"); }
    void ReadLlamaFlags() { }
    void ModelLoadStart() { throw new NotSupportedException("ModelLoadStart"); }
    void XrayStart() { }
    void XrayStop() { }
    void XrayLine(string s) { }
    void QualityTest() { throw new NotSupportedException("QualityTest"); }
    string GpuFatalText() { throw new NotSupportedException("GpuFatalText"); }
    List<string> StabilityIssues() { throw new NotSupportedException("StabilityIssues"); }
    bool CudaPreflightOk() { throw new NotSupportedException("CudaPreflightOk"); }
    void UpdateGains() { }
    void NetOptimize() { }
    static string Span(List<int> l) { return Ranges(l); }
    static string Q(string token) { throw new NotSupportedException("Q"); }
    void ShowQuantize() { throw new NotSupportedException("ShowQuantize"); }
}
