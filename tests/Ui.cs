// Test helpers: a main window in a scratch settings folder, private members by reflection, the message loop pumped.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class Ui {
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// Each window gets a fresh XDG_CONFIG_HOME, so one test's settings are not read by the next;
    /// the variables are process-wide.
    /// </summary>
    public static MainForm Open() {
        string home = Path.Combine(Path.GetTempPath(), "mh-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("MODELHOST_NOSETTLE", "1");
        Th.NoSettle = true;
        var f = new MainForm();
        f.Show();
        // Pump(300) lets the window finish loading before tests read it.
        Pump(300);
        return f;
    }

    public static T Get<T>(object o, string name) {
        var t = o.GetType();
        // A field is tried first, then a property; a name that is neither throws
        // NullReferenceException.
        var fi = t.GetField(name, All); if (fi != null) return (T)fi.GetValue(o);
        return (T)t.GetProperty(name, All).GetValue(o);
    }
    public static object Call(object o, string name, params object[] args) {
        // The first method matching the name and parameter count wins, so overloads of equal arity
        // are not told apart; exceptions arrive wrapped in TargetInvocationException.
        foreach (var m in o.GetType().GetMethods(All))
            if (m.Name == name && m.GetParameters().Length == args.Length) return m.Invoke(o, args);
        throw new MissingMethodException(name);
    }

    // Runs the message loop until done() holds or the time is up.
    public static bool Until(Func<bool> done, int ms = 5000) {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end) { Application.DoEvents(); if (done()) return true; Thread.Sleep(10); }
        // done is checked once more after the deadline, so a change that came at the last moment
        // still counts.
        return done();
    }
    public static void Pump(int ms) { Until(() => false, ms); }
}
