using System;
using System.Diagnostics;
using System.IO;

namespace MisaTia
{
    /// <summary>
    /// Every line goes to Trace; warnings and errors are also kept in the
    /// failure log beside the patcher. Safe to call from any thread.
    /// </summary>
    internal static class Logger
    {
        private static readonly object Gate = new object();
        private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PatcherSettings.LogFile);

        public static void Info(string message)
        {
            Trace.WriteLine("INFO  " + message);
        }

        public static void Warn(string message)
        {
            Append("WARN  " + message);
        }

        public static void Error(string message, Exception ex)
        {
            Append("ERROR " + message + Environment.NewLine + ex);
        }

        /// <summary>One line: the exception's type and message.</summary>
        public static string Describe(Exception ex)
        {
            return ex.GetType().Name + ": " + ex.Message;
        }

        private static void Append(string line)
        {
            Trace.WriteLine(line);
            try
            {
                lock (Gate)
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // A log that can't be written must not stop the patcher.
                Trace.WriteLine("Log file unavailable: " + Describe(ex));
            }
        }
    }
}
