using System.IO;

namespace MisaTia
{
    /// <summary>The install drive lacks room for the missing files.</summary>
    internal sealed class NotEnoughSpaceException : IOException
    {
        public NotEnoughSpaceException(long needed, long available)
            : base("Not enough disk space.")
        {
            this.Needed = needed;
            this.Available = available;
        }

        /// <summary>
        /// Both stay raw numbers; the message leaves them out, so callers format them.
        /// </summary>
        public long Needed { get; }
        public long Available { get; }
    }
}
