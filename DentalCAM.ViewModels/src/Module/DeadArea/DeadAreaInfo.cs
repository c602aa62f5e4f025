/*
 * Holds one entry's file string, a recoverable flag and an integer index, all set together by the
 * constructor and writable afterward.
 */
using System;

namespace DentalCAM.ViewModels.Module.DeadArea
{
    public class DeadAreaInfo
    {
        public DeadAreaInfo(string deadAreaFile, bool recoverable, int index)
        {
            DeadAreaFile = deadAreaFile;
            Recoverable = recoverable;
            Index = index;
        }

        public string DeadAreaFile { get; set; }
        public bool Recoverable { get; set; }
        public int Index { get; set; }
    }
}
