// CudaCheck: does the NVIDIA driver fit the CUDA version the server build was made for.
using System;

static class CudaCheck
{
    public class Info { }

    public static Info Run(string serverDir) { throw new NotSupportedException("CudaCheck.Run"); }
}
