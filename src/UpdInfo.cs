// UpdInfo: one answer of the update feed.
class UpdInfo
{
    public string Version = string.Empty, Notes = string.Empty;
}
