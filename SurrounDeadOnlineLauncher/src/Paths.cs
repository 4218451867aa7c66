/*
 * Resolves each launcher file and folder path once, when the type initializes, and nests them all
 * under a per-user local application data folder.
 */
using System;
using System.IO;

namespace SurrounDeadOnlineLauncher
{
    internal static class Paths
    {
        public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SurrounDeadOnline");
        public static readonly string Config = Path.Combine(Root, "launcher.json");
        public static readonly string BridgeConfig = Path.Combine(Root, "config.json");
        public static readonly string Logs = Path.Combine(Root, "Logs");
        /// <summary>
        /// The log sits inside Logs, which is why Log.Write creates that folder before appending.
        /// </summary>
        public static readonly string Log = Path.Combine(Logs, "launcher.log");
        /// <summary>
        /// Saved original files and the list of installed files share this single backup folder.
        /// </summary>
        public static readonly string Backup = Path.Combine(Root, "InstallBackup");
        public static readonly string Original = Path.Combine(Backup, "OriginalFiles");
        public static readonly string InstalledFiles = Path.Combine(Backup, "installed-files.txt");
        public static readonly string SaveBackups = Path.Combine(Root, "SaveBackups");
    }
}
