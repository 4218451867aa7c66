/*
 * Appends UTC-timestamped UTF-8 lines without a byte-order mark to the launcher log, creating the
 * log folder first; the lock serializes appends within the process, and any failure is swallowed
 * so logging never throws to the caller.
 */
using System;
using System.IO;
using System.Text;

namespace SurrounDeadOnlineLauncher
{
    internal static class Log
    {
        private static readonly object Sync = new object();

        public static void Write(string message)
        {
            try
            {
                Directory.CreateDirectory(Paths.Logs);
                lock (Sync)
                    File.AppendAllText(Paths.Log, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine, new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
