/*
 * Settable properties hold the player identity, the game and installed Win64 paths, the installed
 * version and whether a save backup was created.
 */
using System.Windows.Forms;

namespace SurrounDeadOnlineLauncher
{
    public sealed class LauncherConfig
    {
        public string PlayerId { get; set; }
        public string DisplayName { get; set; }
        public string GameWin64 { get; set; }
        public string InstalledVersion { get; set; }
        public string InstalledWin64 { get; set; }
        public bool SaveBackupCreated { get; set; }
    }
}
