using System;

namespace MisaTia
{
    /// <summary>Thrown before patching when the game client is already running.</summary>
    internal sealed class GameRunningException : Exception
    {
        /// <summary>
        /// Carries no data; the type alone tells the caller what happened.
        /// </summary>
        public GameRunningException() { }
    }
}
