// GpuEntry: one card found by "Find my cards".
class GpuEntry
{
}
