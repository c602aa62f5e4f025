// Stands in for the 3M .lgd scan decoder (M3.Decode3M), which neither the project nor a served package holds.
using System;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// 3M ".lgd" scan files. Their decoder is not part of this project, so such a file is refused
    /// in the same way as any other unsupported format.
    /// </summary>
    public static class M3
    {
        public static void Decode3M(string lgdFile, string stlFile)
        {
            throw new NotSupportedException("3M .lgd files cannot be decoded: " + lgdFile);
        }
    }
}
