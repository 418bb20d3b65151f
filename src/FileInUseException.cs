using System;
using System.IO;

namespace MisaTia
{
    /// <summary>The game holds a file we need to write (surfaced as a sharing violation).</summary>
    internal sealed class FileInUseException : IOException
    {
        public FileInUseException(string relativePath, Exception inner)
            : base(relativePath + " is in use.", inner)
        {
            this.RelativePath = relativePath;
        }

        /// <summary>
        /// Kept apart from the message so callers can name the file without parsing text.
        /// </summary>
        public string RelativePath { get; }
    }
}
