// ReBar: turns Resizable BAR on or off for the listed cards (Windows, driver registry).
using System;
using System.Collections.Generic;
using System.Drawing;

static class ReBar
{
    public static void Apply(List<GpuEntry> cards, bool off, Action<string, Color> log) { throw new NotSupportedException("ReBar.Apply"); }
}
