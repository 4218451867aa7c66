/*
 * Drives the launcher's MainForm through reflection and checks its jobs against real files:
 * finding the game through the Steam library list, saving the display name, installing and
 * repairing, launching, and uninstalling. Each test starts from Harness.NewForm, which empties the
 * shared data folder, and most tests point the private win64 field at a fresh scratch folder. On
 * Mono the install throws before it records itself, so RecordInstall writes those launcher.json
 * fields afterwards.
 */
using System;
using System.IO;
using System.Windows.Forms;
using SurrounDeadOnlineLauncher;
using Xunit;

namespace SurrounDeadOnline.Tests
{
    public class LauncherJobTests
    {
        /// <summary>
        /// LaunchGame must create all four of these files in the runtime folder, and
        /// UninstallPayload must remove all four.
        /// </summary>
        private static readonly string[] Markers = { "phase5g.enable_once.txt", "phase5g55.autoload_once.txt", "phase5g55.auto_continue_once.txt", "phase5g55.client_role.txt" };

        /// <summary>
        /// Reads what the form saved to disk rather than its in-memory config, so a check fails if
        /// a job never calls SaveConfig.
        /// </summary>
        private static LauncherConfig Saved()
        {
            return Harness.Json.Deserialize<LauncherConfig>(File.ReadAllText(Path.Combine(Harness.AppData, "launcher.json")));
        }

        /// <summary>
        /// A new form whose game folder already holds a dwmapi.dll of its own, one of the
        /// payload's files.
        /// </summary>
        private static MainForm FormWithGameFolder(out string win64)
        {
            MainForm form = Harness.NewForm();
            win64 = Harness.Folder();
            Harness.Set(form, "win64", win64);
            // The content original lets the tests tell the game's own file from the payload's
            // copy, both in the install backup and after uninstall.
            File.WriteAllText(Path.Combine(win64, "dwmapi.dll"), "original");
            return form;
        }

        /// <summary>
        /// Installs the release into win64 as far as Mono lets it: the install stops at the
        /// Windows-only grant of write access, after the copy and the mods.txt step.
        /// </summary>
        private static string[] Install(MainForm form)
        {
            Assert.Throws<NotImplementedException>(() => Harness.Call(form, "InstallPayload"));
            // The throw comes before the install is recorded, so InstalledVersion stays null;
            // installed-files.txt lists the relative paths that were copied.
            Assert.Null(Harness.Get<LauncherConfig>(form, "config").InstalledVersion);
            return File.ReadAllLines(Path.Combine(Harness.AppData, "InstallBackup", "installed-files.txt"));
        }

        /// <summary>
        /// Records the install in launcher.json as a finished install records it.
        /// </summary>
        private static void RecordInstall(MainForm form)
        {
            LauncherConfig config = Harness.Get<LauncherConfig>(form, "config");
            // Version is a private static field, read with BindingFlags.Static; matching it is
            // what lets Installed return true in the play test.
            config.InstalledVersion = (string)typeof(MainForm).GetField("Version", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            config.InstalledWin64 = Harness.Get<string>(form, "win64");
            Harness.Call(form, "SaveConfig");
        }

        [Fact]
        public void DetectFollowsTheLibraryListAndSearchesAgainWhenTheSavedFolderLostTheGame()
        {
            MainForm form = Harness.NewForm();
            string root = Harness.Folder();
            // SteamPath points at root, which holds only a libraryfolders.vdf naming the copied
            // Steam folder, so the game can be found only by following that list.
            string steam = Harness.SteamCopy(form, root);
            Directory.CreateDirectory(Path.Combine(root, "steamapps"));
            File.WriteAllText(Path.Combine(root, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + steam + "\"\n\t}\n}\n");
            string game = Path.Combine(steam, "steamapps", "common", "SurrounDead");
            string nested = Path.Combine(game, "SurrounDead", "Binaries", "Win64");

            Harness.Call(form, "DetectGame");
            Assert.Equal(nested, Harness.Get<string>(form, "win64"));
            Assert.Equal(Path.Combine(nested, "SurrounDead-Win64-Shipping.exe"), Harness.Get<string>(form, "shippingExe"));
            Assert.Equal(root, Harness.Get<string>(form, "steamRoot"));
            Assert.Equal(nested, Saved().GameWin64);

            // After this move the saved GameWin64 no longer exists. The new form reads the same
            // launcher.json, because nothing resets the data folder here, so it must search again
            // and save the new path.
            Directory.Move(Path.Combine(game, "SurrounDead", "Binaries"), Path.Combine(game, "Binaries"));
            form = new MainForm("");
            Harness.Call(form, "DetectGame");
            Assert.Equal(Path.Combine(game, "Binaries", "Win64"), Harness.Get<string>(form, "win64"));
            Assert.Equal(Path.Combine(game, "Binaries", "Win64"), Saved().GameWin64);
        }

        [Fact]
        public void SaveNameWritesTheCleanedNameToLauncherJsonAndBothBridgeConfigs()
        {
            string win64;
            MainForm form = FormWithGameFolder(out win64);
            TextBox box = Harness.Get<TextBox>(form, "nameBox");
            string[] configs = { Path.Combine(Harness.AppData, "config.json"), Path.Combine(win64, "SurrounDeadOnline", "config.json") };

            // Worked example: tabs and the characters |, < and > are dropped, runs of spaces
            // become one space, the ends are trimmed, and the rest is cut to 24 characters, giving
            // Abcd e f ghijklmnopqrstu.
            box.Text = "  Ab\tc|<d>   e \t f  ghijklmnopqrstuvwxyz";
            Harness.Call(form, "SaveName");
            Assert.Equal("Abcd e f ghijklmnopqrstu", Saved().DisplayName);
            foreach (string config in configs) Assert.Equal("Abcd e f ghijklmnopqrstu", Harness.ReadJson(config)["displayName"]);

            // An empty name falls back to Survivor in launcher.json and in both config.json files.
            box.Text = "";
            Harness.Call(form, "SaveName");
            Assert.Equal("Survivor", Saved().DisplayName);
            foreach (string config in configs) Assert.Equal("Survivor", Harness.ReadJson(config)["displayName"]);
        }

        [Fact]
        public void RepairCopiesThePayloadKeepsOriginalsPatchesTextAndEnablesTheModsOnce()
        {
            string win64;
            MainForm form = FormWithGameFolder(out win64);
            string mods = Path.Combine(win64, "ue4ss", "Mods", "mods.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(mods));
            // The install must set this mod's 0 to 1, keep OtherMod, and append the two extra mods
            // in this order.
            File.WriteAllText(mods, "SurrounDeadOnline : 0\nOtherMod : 1");
            string saves = Path.Combine(Harness.Data, "SurrounDead", "Saved", "SaveGames");
            Directory.CreateDirectory(saves);
            File.WriteAllText(Path.Combine(saves, "Slot.sav"), "mine");

            // A second install acts as a repair: the file list must still match the payload, and
            // the dwmapi.dll backup must still hold the original, not the payload's copy.
            Install(form);
            string[] installed = Install(form);
            string payload = Path.Combine(Harness.Release, "Payload");
            Assert.Equal(Directory.GetFiles(payload, "*", SearchOption.AllDirectories).Length, installed.Length);
            foreach (string relative in installed) Assert.True(File.Exists(Path.Combine(win64, relative)), relative);
            Assert.Equal(File.ReadAllBytes(Path.Combine(payload, "SurrounDeadOnline", "SurrounDeadOnlineBridge.exe")), File.ReadAllBytes(Path.Combine(win64, "SurrounDeadOnline", "SurrounDeadOnlineBridge.exe")));
            Assert.Equal("original", File.ReadAllText(Path.Combine(Harness.AppData, "InstallBackup", "OriginalFiles", "dwmapi.dll")));
            string script = File.ReadAllText(Path.Combine(win64, "ue4ss", "Mods", "SurrounDeadOnline", "Scripts", "main.lua"));
            // The installed main.lua must name the runtime folder and win64 in its text.
            Assert.Contains("fills in " + Path.Combine(win64, "SurrounDeadOnline") + " and " + win64 + ".", script);
            Assert.Equal(new[] { "SurrounDeadOnline : 1", "OtherMod : 1", "SurrounDeadOnlineCpp : 1", "SurrounDeadOnlineAutoLoad : 1" }, File.ReadAllLines(mods));
            string backups = Path.Combine(Harness.AppData, "SaveBackups");
            // Even after two installs, exactly one backup folder exists, and it holds
            // SaveGames/Slot.sav.
            Assert.Equal("mine", File.ReadAllText(Path.Combine(Assert.Single(Directory.GetDirectories(backups)), "SaveGames", "Slot.sav")));
        }

        [Fact]
        public void PlayInstallsTheStarterSaveOnceAndLaunchesSteamTheGameAndTheBridge()
        {
            MainForm form = Harness.NewForm();
            // Without a root argument, SteamPath points at the copy itself, so DetectGame finds
            // the game in that copy's own steamapps.
            string steam = Harness.SteamCopy(form);
            Harness.Call(form, "DetectGame");
            string runtime = Path.Combine(Harness.Get<string>(form, "win64"), "SurrounDeadOnline");
            Install(form);
            RecordInstall(form);
            Assert.True((bool)Harness.Call(form, "Installed"));

            string save = Path.Combine(Harness.Data, "SurrounDead", "Saved", "SaveGames", "StarterSave.sav");
            // The first call copies the release's StarterSave.sav into place; once that file is
            // replaced by 2048 bytes, the second call must leave it as it is.
            Harness.Call(form, "PrepareLocalSaveForLaunch");
            Assert.Equal(File.ReadAllBytes(Path.Combine(Harness.Release, "StarterSave", "StarterSave.sav")), File.ReadAllBytes(save));
            File.WriteAllBytes(save, new byte[2048]);
            Harness.Call(form, "PrepareLocalSaveForLaunch");
            Assert.Equal(2048, new FileInfo(save).Length);

            // The trigger list holds a # line, a relative path that must get a file containing
            // serverUrl=, and a ../ path that must not be written outside the runtime folder.
            File.WriteAllText(Path.Combine(runtime, "autoload-trigger-names.txt"), "# list\ncustom/next.txt\n../outside.txt\n");
            Environment.SetEnvironmentVariable("STANDIN_GAME_SECONDS", "8");
            using (Relay relay = new Relay())
            {
                string other = relay.Join("p_other", "Other");
                Harness.Call(form, "LaunchGame");
                Assert.Contains("playerId=" + Harness.Get<LauncherConfig>(form, "config").PlayerId, File.ReadAllText(Path.Combine(runtime, "phase5g.enable_once.txt")));
                foreach (string marker in Markers) Assert.True(File.Exists(Path.Combine(runtime, marker)), marker);
                Assert.Contains("serverUrl=" + Harness.RelayUrl, File.ReadAllText(Path.Combine(runtime, "custom", "next.txt")));
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(runtime), "outside.txt")));
                Assert.Contains("Steam stand-in started", File.ReadAllText(Path.Combine(steam, "steam-standin.log")));

                // The launched bridge must first appear beside p_other and later leave; the status
                // file and the log's exit code 0 mark the end of the run.
                Assert.True(Harness.WaitFor(() => relay.Players(other).Count == 1));
                Assert.True(Harness.WaitFor(() => File.Exists(Path.Combine(runtime, "autoload-mod-status.txt")) && relay.Players(other).Count == 0));
                Assert.True(Harness.WaitFor(() => File.ReadAllText(Path.Combine(Harness.AppData, "Logs", "bridge-bootstrap.log")).Contains("bridge exited code=0")));
            }
        }

        [Fact]
        public void UninstallRemovesTheModRestoresOriginalsAndClearsTheInstall()
        {
            string win64;
            MainForm form = FormWithGameFolder(out win64);
            // A second install, as a newer launcher makes, finds the first one's mod files in
            // place; uninstall still has to remove them.
            Install(form);
            string[] installed = Install(form);
            RecordInstall(form);
            // These calls write the markers and the runtime config.json, so the checks below also
            // cover files that are written after install.
            Harness.Call(form, "ArmOnlineSession");
            Harness.Call(form, "WriteBridgeConfig");

            Harness.Call(form, "UninstallPayload");
            // dwmapi.dll is skipped here because uninstall puts the game's original back instead
            // of deleting it.
            foreach (string relative in installed)
                if (relative != "dwmapi.dll") Assert.False(File.Exists(Path.Combine(win64, relative)), relative);
            Assert.Equal("original", File.ReadAllText(Path.Combine(win64, "dwmapi.dll")));
            foreach (string marker in Markers) Assert.False(File.Exists(Path.Combine(win64, "SurrounDeadOnline", marker)), marker);
            Assert.False(File.Exists(Path.Combine(win64, "SurrounDeadOnline", "config.json")));
            Assert.Null(Saved().InstalledVersion);
            Assert.Null(Saved().InstalledWin64);
        }
    }
}
