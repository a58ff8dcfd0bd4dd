// The pool's agent: answers other rigs on this machine's address and port.
using System;
using System.Collections.Generic;

class PoolAgent {
    public string BindIp = string.Empty, AppSha = string.Empty, Version = string.Empty;
    public int Port = 47900;
    public Func<string> Key, Name;
    public Action<string> Log;
    public Func<Dictionary<string, object>> Status;
    public Func<string, string, Dictionary<string, object>, Dictionary<string, object>> Control;
    public Func<string, string> Chat, Hash;
    public void Start() { throw new NotSupportedException("PoolAgent.Start"); }
    public void Stop() { }
}
