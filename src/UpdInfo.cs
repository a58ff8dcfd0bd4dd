// UpdInfo: one answer of the update feed.
class UpdInfo
{
    public string Version = string.Empty, Notes = string.Empty, Url = string.Empty, Sha256 = string.Empty, Support = string.Empty;
    public long Size;
}
