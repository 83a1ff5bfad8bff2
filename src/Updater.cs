using System;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace AlnoRel
{
    /// <summary>
    /// Progress report; Done and Total are counts of the same unit, and Total may be zero.
    /// </summary>
    public sealed class UpdateProgress
    {
        public string Key;
        public string File;
        public long Done;
        public long Total;
    }

    /// <summary>
    /// Summary of one update run.
    /// </summary>
    public sealed class SyncResult
    {
        public string Version;
        public int Checked;
        public int Downloaded;
        public long BytesDownloaded;
        public bool RestartPending;
    }
}
