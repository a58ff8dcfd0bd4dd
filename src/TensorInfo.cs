// One tensor of a GGUF file: its name, layer, kind, size and the file holding it.
class TensorInfo
{
    public string Name = string.Empty, File = string.Empty;
    public int Layer = -1;      // -1: not in a repeating layer
    public Cat Kind = Cat.Other;
    public long NBytes, Offset;   // Offset: where its data starts in File
    public long Bytes { get { return NBytes; } }
}
