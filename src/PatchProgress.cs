using System.Threading;

namespace MisaTia
{
    /// <summary>States the UI can put on screen; the label owns the wording.</summary>
    internal enum PatchPhase
    {
        Connecting,
        SelfUpdating,
        Checking,
        Downloading,
        Finishing,
        Ready,
        Failed
    }

    /// <summary>
    /// The single door between the worker thread and the UI. Plain data in,
    /// value out: no control is read or touched here.
    /// </summary>
    internal sealed class PatchProgress
    {
        private long bytesDone;
        private long bytesTotal;
        private int  filesDone;
        private int  filesTotal;
        /// <summary>
        /// Never null: the setter turns null into "" and Begin resets it to "".
        /// </summary>
        private volatile string currentFile = "";
        private volatile PatchPhase phase;

        public PatchPhase Phase
        {
            get { return phase; }
            set { phase = value; }
        }

        public string CurrentFile
        {
            get { return currentFile; }
            set { currentFile = value ?? ""; }
        }

        /// <summary>
        /// Starts a new measurement. Counters are reset and the volatile phase
        /// is written last, so a reader that sees the new phase also sees its
        /// fresh totals.
        /// </summary>
        public void Begin(PatchPhase newPhase, long totalBytes, int totalFiles)
        {
            Interlocked.Exchange(ref bytesDone, 0L);
            Interlocked.Exchange(ref bytesTotal, totalBytes);
            Interlocked.Exchange(ref filesDone, 0);
            Interlocked.Exchange(ref filesTotal, totalFiles);
            currentFile = "";
            phase = newPhase;
        }

        public void AddBytes(long count) { Interlocked.Add(ref bytesDone, count); }
        /// <summary>
        /// Grows the byte total after Begin, so Percent can move backwards when work is added
        /// mid-phase.
        /// </summary>
        public void AddTotal(long count) { Interlocked.Add(ref bytesTotal, count); }
        public void FileDone()           { Interlocked.Increment(ref filesDone); }

        public Snapshot Read()
        {
            // Phase is read first. Begin writes it last, so a reader that sees the new phase also
            // sees its fresh totals. The other fields are still read one by one and may mix with a
            // concurrent Add.
            return new Snapshot(
                phase,
                Interlocked.Read(ref bytesDone),
                Interlocked.Read(ref bytesTotal),
                Volatile.Read(ref filesDone),
                Volatile.Read(ref filesTotal),
                currentFile);
        }

        /// <summary>A coherent enough picture of the counters for one repaint.</summary>
        internal readonly struct Snapshot
        {
            public Snapshot(PatchPhase phase, long bytesDone, long bytesTotal,
                            int filesDone, int filesTotal, string currentFile)
            {
                Phase        = phase;
                BytesDone    = bytesDone;
                BytesTotal   = bytesTotal;
                FilesDone    = filesDone;
                FilesTotal   = filesTotal;
                CurrentFile  = currentFile;
            }

            public PatchPhase Phase       { get; }
            public long       BytesDone   { get; }
            public long       BytesTotal  { get; }
            public int        FilesDone   { get; }
            public int        FilesTotal  { get; }
            public string     CurrentFile { get; }

            /// <summary>Bytes when the manifest gave a total, else files.</summary>
            public double Percent
            {
                get
                {
                    // 512 of 2048 bytes gives 25. A done count above its total, such as 2500 of
                    // 2000, shows 100 rather than 125.
                    if (BytesTotal > 0) return Clamp(100.0 * BytesDone / BytesTotal);
                    if (FilesTotal > 0) return Clamp(100.0 * FilesDone / FilesTotal);
                    // With no total known yet, this returns 0 rather than dividing by zero.
                    return 0;
                }
            }

            private static double Clamp(double value)
            {
                return value < 0 ? 0 : value > 100 ? 100 : value;
            }
        }
    }
}
