using System;
using System.IO;

namespace MisaTia
{
    /// <summary>
    /// The command line: <c>[--dir &lt;game folder&gt;] [--updated]</c>, as the
    /// self update passes it to the new patcher.
    /// </summary>
    internal sealed class AppOptions
    {
        public string GameDirectory { get; private set; }
        public bool JustUpdated { get; private set; }
        public bool DirectoryFromArgs { get; private set; }

        public static AppOptions Parse(string[] args)
        {
            // Without --dir the game folder is the one the patcher's exe is in.
            var options = new AppOptions { GameDirectory = AppDomain.CurrentDomain.BaseDirectory };
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--updated")
                {
                    options.JustUpdated = true;
                }
                else if (args[i] == "--dir" && i + 1 < args.Length)
                {
                    options.GameDirectory = Path.GetFullPath(args[++i]);
                    options.DirectoryFromArgs = true;
                }
            }
            return options;
        }
    }
}
