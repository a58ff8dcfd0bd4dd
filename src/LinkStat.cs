// What a link test to a rig measured.
class LinkStat {
    public bool Ok, Quick, AnyWifi, Jittery;
    public double MBs, P95Ms;
    public string Error = string.Empty, Short = string.Empty;
}
