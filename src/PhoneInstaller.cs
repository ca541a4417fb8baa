using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace IxvoTro {
    public sealed class Volume {
        public string Mount;
        public long TotalKb, UsedKb, FreeKb;
        /// <summary>
        /// Returns 0 when the total is zero. Otherwise the value is rounded, e.g. 750 of 1000 KB
        /// gives 75 and 2 of 3 gives 67.
        /// </summary>
        public int UsedPercent { get { return TotalKb > 0 ? (int)Math.Round(100.0 * UsedKb / TotalKb) : 0; } }
    }

    public sealed class SpaceVerdict {
        public bool Ok; public long FreeKb, NeedKb, ThresholdKb; public string Message;
    }

    public sealed class ScanLine {
        public string Id, Arg; public long Kb;
    }

    public sealed class Candidate {
        public string Id, Title, Hint, Arg;
        public long SizeKb;
        public bool Checked, Deletable;
        public List<string> Commands = new List<string>();
    }
}
