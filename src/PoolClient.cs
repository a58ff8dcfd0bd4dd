// The pool's client side: commands to a rig's agent, discovery and link tests.
using System;
using System.Collections.Generic;
using System.Net;

static class PoolClient {
    public static string Call(string ip, int port, string key, string cmd, object args, int ms) { throw new NotSupportedException("PoolClient.Call"); }
    public static List<RigFound> Discover(string key, int ms, IPAddress[] targets, int port) { throw new NotSupportedException("PoolClient.Discover"); }
    public static LinkStat LinkTest(string ip, int port, string key, bool quick) { throw new NotSupportedException("PoolClient.LinkTest"); }
}
