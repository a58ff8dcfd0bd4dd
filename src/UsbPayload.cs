// UsbPayload: the USB stick payload's file list (path -> SHA-256); the payload is not part of the source, so it is empty.
using System.Collections.Generic;

static class UsbPayload
{
    public static readonly Dictionary<string, string> Files = new Dictionary<string, string>();
}
