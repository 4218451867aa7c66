/*
 * Runs a Windows Forms launcher that finds the game's Steam install, installs a hash-checked mod
 * payload into its Win64 folder, and starts the game for an online session. When the form is
 * shown, detection and identity setup run first; then a startup action may resume an install,
 * repair, uninstall or play that an unelevated instance handed off through Elevate. Playing goes
 * through Installed(), PrepareLocalSaveForLaunch and LaunchGame, which arms gate files for the
 * in-game mod, starts the bridge process, sends menu keys and watches for the game to exit. State
 * is shared through the instance fields (config, win64, shippingExe) and through files under
 * Paths.Root and the runtime folder. Heavy file work runs on pool threads, while control updates
 * stay on the UI thread.
 */
using System;
using System.Windows.Forms;

namespace SurrounDeadOnlineLauncher
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Installed() compares this against config.InstalledVersion, so any change to the string
        /// makes an existing install count as outdated and makes the next Play reinstall. It is
        /// also written into the bridge config, the gate token and the marker files.
        /// </summary>
        private const string Version = "0.7.1-disconnect-cleanup";
        /// <summary>
        /// The LAUNCHER_SERVER_URL environment variable, when set, replaces the built-in address.
        /// The value is read once per process and is used for the /health poll, for both URL keys
        /// of the bridge config and for the gate token.
        /// </summary>
        private static readonly string ServerUrl = Environment.GetEnvironmentVariable("LAUNCHER_SERVER_URL") ?? "http://203.0.113.10:27880";
        private const string SteamAppId = "1645820";
        /// <summary>
        /// The first constant is a keybd_event flag. The two window constants are the key-down and
        /// key-up message codes posted by TapVirtualKey, and the last two are the virtual-key codes
        /// for Space and Enter.
        /// </summary>
        private const uint KeyEventKeyUp = 0x0002;
        private const uint WindowKeyDown = 0x0100;
        private const uint WindowKeyUp = 0x0101;
        private const byte VirtualKeySpace = 0x20;
        private const byte VirtualKeyEnter = 0x0D;

        /// <summary>
        /// The same serializer reads and writes LauncherConfig, writes the bridge config dictionary
        /// and parses the server's /health reply.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer json;
        /// <summary>
        /// Set from the constructor argument, with null turned into an empty string, so the
        /// comparisons in the Shown handler never see null.
        /// </summary>
        private readonly string startupAction;
        /// <summary>
        /// Loaded once in the constructor. Every later change goes back to disk through SaveConfig,
        /// so the file and this object stay in step within a run.
        /// </summary>
        private LauncherConfig config;
        /// <summary>
        /// Stays null until DetectGame finds a folder that holds a *Shipping.exe. Methods that
        /// build runtime paths check it first or rely on a caller that already did.
        /// </summary>
        private string win64;
        /// <summary>
        /// A null value means the game was not found. PlayAsync and InstallAsync test this before
        /// doing anything else.
        /// </summary>
        private string shippingExe;
        /// <summary>
        /// Set only when detection walks the Steam libraries. When the saved config path is reused,
        /// this stays null, and LaunchGame then skips starting Steam.
        /// </summary>
        private string steamRoot;
        /// <summary>
        /// Assigned when LaunchGame starts the game and cleared on the UI thread by the exit
        /// watcher's callback.
        /// </summary>
        private System.Diagnostics.Process activeGameProcess;
        private Label serverLabel;
        private Label playersLabel;
        private Label pathLabel;
        private Label stateLabel;
        private TextBox nameBox;
        private Button playButton;
        private Button repairButton;
        private Button steamButton;
        private Button logsButton;
        private Button uninstallButton;
        private ProgressBar progress;
        private System.Windows.Forms.Timer timer;

        /// <summary>
        /// The launcher's own folder. Payload, StarterSave and the SHA-256 manifest are all
        /// resolved relative to it, so they must sit beside the executable.
        /// </summary>
        private string ReleaseRoot
        {
            get { return System.Windows.Forms.Application.StartupPath; }
        }

        private string PayloadRoot
        {
            get { return System.IO.Path.Combine(ReleaseRoot, "Payload"); }
        }

        private string StarterSaveRoot
        {
            get { return System.IO.Path.Combine(ReleaseRoot, "StarterSave"); }
        }

        private string ReleaseManifestPath
        {
            get { return System.IO.Path.Combine(ReleaseRoot, "release-manifest.sha256"); }
        }

        /// <summary>
        /// Config is loaded before BuildUi, but the name box is only filled in InitializeAsync,
        /// because EnsureIdentity may still have to create the display name.
        /// </summary>
        public MainForm(string action)
        {
            json = new System.Web.Script.Serialization.JavaScriptSerializer();
            startupAction = action ?? "";
            config = LoadConfig();
            Text = "SurrounDead Online";
            Width = 820;
            Height = 660;
            MinimumSize = new System.Drawing.Size(760, 625);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(14, 17, 21);
            ForeColor = System.Drawing.Color.White;
            Font = new System.Drawing.Font("Segoe UI", 10f);
            // Failing to extract the icon only leaves the default form icon, so the error is
            // ignored.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }
            BuildUi();
            // InitializeAsync must finish before any startup action runs, because install, play
            // and uninstall all need win64 and shippingExe, which it fills in.
            Shown += async (s, e) =>
            {
                await InitializeAsync();
                // The arguments match the ones Elevate passes, so an elevated relaunch carries on
                // with the same task. An empty or unknown action only initializes.
                if (startupAction == "--install-and-play") await InstallAsync(true);
                else if (startupAction == "--repair") await InstallAsync(false);
                else if (startupAction == "--uninstall") await UninstallAsync();
                else if (startupAction == "--play-online") await PlayAsync();
            };
        }

        /// <summary>
        /// Builds every control in code with fixed pixel positions. The fields assigned here are
        /// the ones Busy, UpdateUi and RefreshServerAsync change later.
        /// </summary>
        private void BuildUi()
        {
            // The header panel holds the title and the server status labels that the health poll
            // updates.
            Panel top = new Panel { Dock = DockStyle.Top, Height = 105, BackColor = System.Drawing.Color.FromArgb(20, 24, 30) };
            Controls.Add(top);

            Label title = new Label { Text = "SURROUNDEAD ONLINE", AutoSize = true, Location = new System.Drawing.Point(28, 18), Font = new System.Drawing.Font("Segoe UI Semibold", 24f, System.Drawing.FontStyle.Bold) };
            top.Controls.Add(title);
            Label version = new Label { Text = "COMMUNITY TECHNICAL ALPHA", AutoSize = true, Location = new System.Drawing.Point(32, 69), ForeColor = System.Drawing.Color.FromArgb(255, 145, 55), Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold) };
            top.Controls.Add(version);
            // Shows a checking state until the first RefreshServerAsync sets it to online or
            // offline.
            serverLabel = new Label { Text = "● CHECKING SERVER", AutoSize = true, Location = new System.Drawing.Point(590, 30), ForeColor = System.Drawing.Color.Gold, Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold) };
            top.Controls.Add(serverLabel);
            playersLabel = new Label { Text = "Players online: --", AutoSize = true, Location = new System.Drawing.Point(590, 60), ForeColor = System.Drawing.Color.Gainsboro };
            top.Controls.Add(playersLabel);

            Panel body = new Panel { Dock = DockStyle.Fill };
            Controls.Add(body);
            // WinForms docks the last-added control first, so the body is brought to the front to
            // be docked last and fill only the space below the header.
            body.BringToFront();

            Label nameLabel = new Label { Text = "DISPLAY NAME", AutoSize = true, Location = new System.Drawing.Point(32, 25), ForeColor = System.Drawing.Color.Silver, Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) };
            body.Controls.Add(nameLabel);
            // MaxLength 24 matches the cap in CleanName, so typed names and cleaned names share
            // the same limit.
            nameBox = new TextBox { Location = new System.Drawing.Point(32, 50), Width = 330, MaxLength = 24, BackColor = System.Drawing.Color.FromArgb(30, 35, 42), ForeColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle };
            body.Controls.Add(nameBox);

            // This text is replaced by UpdateUi once detection finishes.
            pathLabel = new Label { Text = "Steam game: detecting...", Location = new System.Drawing.Point(32, 92), Size = new System.Drawing.Size(720, 40), ForeColor = System.Drawing.Color.Gainsboro };
            body.Controls.Add(pathLabel);
            stateLabel = new Label { Text = "Launcher status: checking...", Location = new System.Drawing.Point(32, 132), Size = new System.Drawing.Size(720, 28), ForeColor = System.Drawing.Color.Silver };
            body.Controls.Add(stateLabel);

            // The async lambdas make the click handlers return at the first await. Busy disables
            // the buttons so that a second click cannot start overlapping work.
            playButton = MakeButton("PLAY ONLINE", 32, 182, 330, 58, System.Drawing.Color.FromArgb(226, 78, 35));
            playButton.Click += async (s, e) => await PlayAsync();
            body.Controls.Add(playButton);
            repairButton = MakeButton("REPAIR / REINSTALL", 380, 182, 180, 58, System.Drawing.Color.FromArgb(54, 62, 74));
            repairButton.Click += async (s, e) => await RepairAsync();
            body.Controls.Add(repairButton);
            steamButton = MakeButton("OPEN STEAM GAME", 578, 182, 174, 58, System.Drawing.Color.FromArgb(54, 62, 74));
            steamButton.Click += (s, e) => OpenSteamGame();
            body.Controls.Add(steamButton);

            // A marquee bar has no progress value. Busy only shows and hides it.
            progress = new ProgressBar { Location = new System.Drawing.Point(32, 258), Size = new System.Drawing.Size(720, 11), Style = ProgressBarStyle.Marquee, Visible = false };
            body.Controls.Add(progress);

            Panel limitations = new Panel { Location = new System.Drawing.Point(32, 289), Size = new System.Drawing.Size(720, 98), BackColor = System.Drawing.Color.FromArgb(24, 29, 35) };
            body.Controls.Add(limitations);
            limitations.Controls.Add(new Label { Text = "ALPHA LIMITATIONS", AutoSize = true, Location = new System.Drawing.Point(16, 13), ForeColor = System.Drawing.Color.FromArgb(255, 145, 55), Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) });
            // This notice describes the save behaviour implemented by PrepareLocalSaveForLaunch
            // and ProvisionStarterSave(false).
            limitations.Controls.Add(new Label { Text = "Your character uses SurrounDead's normal LOCAL save. Save and exit through the game normally. The launcher never replaces a valid local character and automatically loads that same save into the online session next time. Local progress stays on this PC unless Steam Cloud copies it.", Location = new System.Drawing.Point(16, 38), Size = new System.Drawing.Size(685, 50), ForeColor = System.Drawing.Color.Gainsboro });

            logsButton = MakeButton("OPEN LOGS", 32, 405, 150, 40, System.Drawing.Color.FromArgb(45, 51, 61));
            logsButton.Click += (s, e) => OpenLogs();
            body.Controls.Add(logsButton);
            uninstallButton = MakeButton("UNINSTALL MOD", 198, 405, 160, 40, System.Drawing.Color.FromArgb(45, 51, 61));
            uninstallButton.Click += async (s, e) => await AskUninstallAsync();
            body.Controls.Add(uninstallButton);
            body.Controls.Add(new Label { Text = "Requires a legitimate Steam copy · Launcher v" + Version, Location = new System.Drawing.Point(385, 415), Size = new System.Drawing.Size(367, 25), TextAlign = System.Drawing.ContentAlignment.MiddleRight, ForeColor = System.Drawing.Color.Gray });
        }

        /// <summary>
        /// Gives every action button the same flat style, font and hand cursor; only text, bounds
        /// and colour differ.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int w, int h, System.Drawing.Color color)
        {
            return new Button { Text = text, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(w, h), FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI Semibold", 10f, System.Drawing.FontStyle.Bold), Cursor = Cursors.Hand };
        }

        /// <summary>
        /// Runs once when the form is first shown. It detects the game, sets up identity, fills the
        /// UI, does a first health check and then starts the periodic poll.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeAsync()
        {
            Busy(true, "Detecting Steam and checking the server...");
            // DetectGame and EnsureIdentity touch only fields and files, not controls, so they can
            // run on a pool thread while the window stays responsive.
            await System.Threading.Tasks.Task.Run(delegate { DetectGame(); EnsureIdentity(); });
            nameBox.Text = config.DisplayName;
            UpdateUi();
            await RefreshServerAsync();
            // The timer is created after the first health check has finished. It then polls every
            // 10 seconds, and its Tick runs on the UI thread, so RefreshServerAsync can set labels
            // directly.
            timer = new System.Windows.Forms.Timer { Interval = 10000 };
            timer.Tick += async (s, e) => await RefreshServerAsync();
            timer.Start();
            Busy(false, null);
        }

        /// <summary>
        /// Returns the saved config, or a new default LauncherConfig when the file is missing,
        /// deserializes to null or fails to read. A failure is logged and not rethrown, so a
        /// corrupt file never stops the launcher from opening.
        /// </summary>
        private LauncherConfig LoadConfig()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Paths.Root);
                if (System.IO.File.Exists(Paths.Config))
                {
                    LauncherConfig c = json.Deserialize<LauncherConfig>(System.IO.File.ReadAllText(Paths.Config));
                    if (c != null) return c;
                }
            }
            catch (Exception ex) { Log.Write("Config load failed: " + ex); }
            return new LauncherConfig();
        }

        /// <summary>
        /// Has no catch of its own, so a failed write goes to the caller. When that caller is one
        /// of the install or launch paths, their catch blocks report the error.
        /// </summary>
        private void SaveConfig()
        {
            System.IO.Directory.CreateDirectory(Paths.Root);
            System.IO.File.WriteAllText(Paths.Config, json.Serialize(config), new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Fills in the player ID and display name only when they are blank, so both stay the same
        /// once saved. The ID is "p_" followed by 32 hex digits from a new GUID.
        /// </summary>
        private void EnsureIdentity()
        {
            if (string.IsNullOrWhiteSpace(config.PlayerId)) config.PlayerId = "p_" + Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(config.DisplayName)) config.DisplayName = CleanName(Environment.UserName);
            // The config and the bridge config are saved even when nothing changed. This refreshes
            // the bridge file with the current ServerUrl and Version on every start.
            SaveConfig();
            WriteBridgeConfig();
        }

        /// <summary>
        /// Removes tab, carriage return, newline, pipe and angle brackets, collapses whitespace
        /// runs to one space, trims, and cuts the result to 24 characters. For example, "Bob
        /// &lt;the&gt;\nGreat" becomes "Bob theGreat". Null input, or input that ends up empty,
        /// gives "Survivor".
        /// </summary>
        private string CleanName(string value)
        {
            value = System.Text.RegularExpressions.Regex.Replace(value ?? "Survivor", @"[\r\n\t|<>]", "");
            value = System.Text.RegularExpressions.Regex.Replace(value, @"\s+", " ").Trim();
            if (value.Length > 24) value = value.Substring(0, 24);
            return value.Length == 0 ? "Survivor" : value;
        }

        /// <summary>
        /// Reads the name box, cleans the text, and writes the cleaned form back into the box so
        /// the user sees what was stored. It then saves both configs.
        /// </summary>
        private void SaveName()
        {
            config.DisplayName = CleanName(nameBox.Text);
            nameBox.Text = config.DisplayName;
            SaveConfig();
            WriteBridgeConfig();
        }

        /// <summary>
        /// Writes the bridge settings to Paths.BridgeConfig and, when the game folder is known,
        /// writes the same JSON to the runtime folder's config.json. Both copies are UTF-8 without
        /// a byte order mark.
        /// </summary>
        private void WriteBridgeConfig()
        {
            System.IO.Directory.CreateDirectory(Paths.Root);
            var values = new System.Collections.Generic.Dictionary<string, object>();
            values["serverUrl"] = ServerUrl;
            values["relayUrl"] = ServerUrl;
            values["playerId"] = config.PlayerId;
            // The name is cleaned again here, so a hand-edited config file still yields a filtered
            // name.
            values["displayName"] = CleanName(config.DisplayName);
            values["clientRole"] = "CLIENT_A";
            values["autoConnect"] = true;
            values["connectOnStart"] = true;
            values["autoReconnect"] = true;
            values["serverProfiles"] = false;
            values["saveMode"] = "local-game-save";
            values["launcherVersion"] = Version;
            // The text is serialized once, so both files get byte-identical content.
            string configJson = json.Serialize(values);
            System.IO.File.WriteAllText(Paths.BridgeConfig, configJson, new System.Text.UTF8Encoding(false));
            // A failure on the first file propagates to the caller. A failure on this second copy
            // is only logged.
            if (!string.IsNullOrWhiteSpace(win64))
            {
                try
                {
                    string folder = System.IO.Path.Combine(win64, "SurrounDeadOnline");
                    System.IO.Directory.CreateDirectory(folder);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "config.json"), configJson, new System.Text.UTF8Encoding(false));
                }
                catch (Exception ex) { Log.Write("Runtime config compatibility copy skipped: " + ex.Message); }
            }
        }

        /// <summary>
        /// Tests for real write access by creating and deleting a file with a unique GUID name,
        /// instead of reading permissions. Any exception, or an unknown win64, returns false, and
        /// PlayAsync then asks for elevation.
        /// </summary>
        private bool CanWriteOnlineRuntime()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(win64)) return false;
                string root = System.IO.Path.Combine(win64, "SurrounDeadOnline");
                System.IO.Directory.CreateDirectory(root);
                string probe = System.IO.Path.Combine(root, ".launcher-write-" + Guid.NewGuid().ToString("N") + ".tmp");
                System.IO.File.WriteAllText(probe, "ok", new System.Text.UTF8Encoding(false));
                System.IO.File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Runtime write probe failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gives the current Windows user modify rights on the runtime folder by running icacls. It
        /// throws when the user SID is missing, when icacls.exe is missing, or when the tool exits
        /// with a non-zero code, and InstallAsync reports that as an install failure.
        /// </summary>
        private void GrantRuntimeWriteAccess()
        {
            string folder = System.IO.Path.Combine(win64, "SurrounDeadOnline");
            System.IO.Directory.CreateDirectory(folder);

            // The inherited ACE covers the runtime folder's existing and new files.
            string userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User == null
                ? null
                : System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
            if (string.IsNullOrWhiteSpace(userSid))
                throw new InvalidOperationException("The current Windows user SID could not be determined.");

            // The tool is taken from the Windows system folder, not from a PATH search.
            string icacls = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "icacls.exe");
            if (!System.IO.File.Exists(icacls))
                throw new System.IO.FileNotFoundException("Windows icacls.exe was not found.", icacls);

            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
            info.FileName = icacls;
            // "*" before the SID tells icacls to read a SID instead of an account name. (OI)(CI)M
            // grants modify rights inherited by files and subfolders. /T recurses, /C continues
            // after errors and /Q suppresses success messages.
            info.Arguments = "\"" + folder + "\" /grant *" + userSid + ":(OI)(CI)M /T /C /Q";
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

            System.Diagnostics.Process process = System.Diagnostics.Process.Start(info);
            try
            {
                if (process == null)
                    throw new InvalidOperationException("Windows permissions tool did not start.");
                // Blocks until icacls finishes. This is fine because InstallPayload runs inside
                // Task.Run, not on the UI thread.
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("Windows permissions tool returned exit code " + process.ExitCode + ".");
            }
            finally
            {
                if (process != null) process.Dispose();
            }

            Log.Write("Granted runtime write access to user SID " + userSid + " for " + folder);
        }

        /// <summary>
        /// This path depends on win64, so callers make sure win64 is set first.
        /// </summary>
        private string Ue4ssModsListPath()
        {
            return System.IO.Path.Combine(win64, "ue4ss", "Mods", "mods.txt");
        }

        /// <summary>
        /// The three mod names must each appear as enabled in mods.txt. Installed() and
        /// EnsureRequiredUe4ssModsEnabled both check against this list.
        /// </summary>
        private static readonly string[] RequiredUe4ssMods = new string[]
        {
            "SurrounDeadOnline",
            "SurrounDeadOnlineCpp",
            "SurrounDeadOnlineAutoLoad"
        };

        /// <summary>
        /// Returns true only if every required mod has its own line of the form "Name : 1", with
        /// any spacing, matched case-insensitively, line by line. A missing file, a read error or
        /// one disabled mod returns false.
        /// </summary>
        private bool RequiredUe4ssModsEnabled()
        {
            try
            {
                string path = Ue4ssModsListPath();
                if (!System.IO.File.Exists(path)) return false;
                string content = System.IO.File.ReadAllText(path);
                foreach (string mod in RequiredUe4ssMods)
                {
                    // Whole-line anchoring with a colon after the name keeps "SurrounDeadOnline"
                    // from matching the line "SurrounDeadOnlineCpp : 1".
                    string pattern = @"(?im)^\s*" + System.Text.RegularExpressions.Regex.Escape(mod) + @"\s*:\s*1\s*$";
                    if (!System.Text.RegularExpressions.Regex.IsMatch(content, pattern))
                        return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sets each required mod to 1 in mods.txt, creating the file and folder if needed and
        /// leaving other lines alone. It throws when win64 is unknown or when reading the file back
        /// does not confirm all three entries.
        /// </summary>
        private void EnsureRequiredUe4ssModsEnabled()
        {
            if (string.IsNullOrWhiteSpace(win64))
                throw new InvalidOperationException("The SurrounDead Win64 path is unavailable.");
            string path = Ue4ssModsListPath();
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            string content = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : string.Empty;

            foreach (string mod in RequiredUe4ssMods)
            {
                // This pattern accepts 0 or 1, so an existing entry is rewritten in place instead
                // of being added a second time.
                string pattern = @"(?im)^\s*" + System.Text.RegularExpressions.Regex.Escape(mod) + @"\s*:\s*[01]\s*$";
                if (System.Text.RegularExpressions.Regex.IsMatch(content, pattern))
                {
                    content = System.Text.RegularExpressions.Regex.Replace(content, pattern, mod + " : 1");
                }
                else
                {
                    // Adds a line break when the file does not end with one, so the new entry does
                    // not get joined onto the previous last line.
                    if (content.Length > 0 && !content.EndsWith("\r\n") && !content.EndsWith("\n"))
                        content += Environment.NewLine;
                    content += mod + " : 1" + Environment.NewLine;
                }
            }
            System.IO.File.WriteAllText(path, content, new System.Text.UTF8Encoding(false));
            // Re-reading the file with the stricter check confirms that the write really left
            // every mod enabled.
            if (!RequiredUe4ssModsEnabled())
                throw new InvalidOperationException("The required UE4SS mods could not be enabled in " + path + ".");
            Log.Write("Required UE4SS mods enabled in " + path);
        }

        /// <summary>
        /// Deletes files left by an earlier session, so that their presence after this launch
        /// reflects this launch only. Every deletion is caught on its own, so one locked file does
        /// not stop the rest, and nothing here throws to the caller.
        /// </summary>
        private void ClearStaleOnlineEvidence()
        {
            try
            {
                string folder = System.IO.Path.Combine(win64, "SurrounDeadOnline");
                string[] staleFiles = new string[]
                {
                    "lua_phase5g55_autoload_invoked.txt",
                    "local_state.tsv",
                    "game_heartbeat.txt"
                };
                foreach (string name in staleFiles)
                {
                    string path = System.IO.Path.Combine(folder, name);
                    try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
                    catch { }
                }
                // StartAutomaticMenuAdvance writes this marker when a session gate is consumed. It
                // is removed here so that an old confirmation cannot outlive a new launch.
                string marker = System.IO.Path.Combine(Paths.Root, "online-world-confirmed.txt");
                try { if (System.IO.File.Exists(marker)) System.IO.File.Delete(marker); }
                catch { }
                Log.Write("Cleared stale online-session evidence before launch.");
            }
            catch (Exception ex)
            {
                Log.Write("Could not clear stale online-session evidence: " + ex.Message);
            }
        }

        /// <summary>
        /// Prepares the runtime folder before the game starts. It clears old evidence, confirms
        /// that the auto-load mod exists and is enabled, writes the gate token and arms the trigger
        /// files. The returned gate path must exist for StartBridgeBootstrap, and the menu loader
        /// treats its disappearance as proof that the session loaded.
        /// </summary>
        private string ArmOnlineSession()
        {
            if (string.IsNullOrWhiteSpace(win64)) throw new InvalidOperationException("The SurrounDead Win64 path is unavailable.");
            string folder = System.IO.Path.Combine(win64, "SurrounDeadOnline");
            System.IO.Directory.CreateDirectory(folder);
            ClearStaleOnlineEvidence();

            string autoLoaderMain = System.IO.Path.Combine(new string[] { win64, "ue4ss", "Mods", "SurrounDeadOnlineAutoLoad", "Scripts", "main.lua" });
            if (!System.IO.File.Exists(autoLoaderMain))
                throw new System.IO.FileNotFoundException("The dedicated automatic-load mod is missing. Use Repair / Reinstall.", autoLoaderMain);
            EnsureRequiredUe4ssModsEnabled();
            Log.Write("Dedicated UE4SS automatic-load mod verified and enabled: " + autoLoaderMain);

            string autoLoaderStatus = System.IO.Path.Combine(folder, "autoload-mod-status.txt");
            // Deleting the old status file means that a status file the menu loader finds later
            // was written during this session.
            try { if (System.IO.File.Exists(autoLoaderStatus)) System.IO.File.Delete(autoLoaderStatus); }
            catch { }

            string gate = System.IO.Path.Combine(folder, "phase5g.enable_once.txt");
            // Key=value lines with the version, player, server, client role and a round-trip UTC
            // timestamp. The same token text goes into every token-type trigger file.
            string token = "launcherVersion=" + Version + Environment.NewLine +
                "playerId=" + (config.PlayerId ?? "") + Environment.NewLine +
                "serverUrl=" + ServerUrl + Environment.NewLine +
                "clientRole=CLIENT_A" + Environment.NewLine +
                "armedUtc=" + DateTime.UtcNow.ToString("o") + Environment.NewLine;
            System.IO.File.WriteAllText(gate, token, new System.Text.UTF8Encoding(false));

            // The automatic-load mod reads these token files.
            string triggerList = System.IO.Path.Combine(folder, "autoload-trigger-names.txt");
            if (System.IO.File.Exists(triggerList))
            {
                foreach (string rawName in System.IO.File.ReadAllLines(triggerList))
                {
                    string name = (rawName ?? "").Trim().Replace('/', '\\');
                    // Blank lines, "#" comments, rooted paths and any name containing ".." are
                    // skipped, so every written file stays under the runtime folder. For example,
                    // "sub/role.txt" becomes "sub\role.txt" and is written.
                    if (name.Length == 0 || name.StartsWith("#") || System.IO.Path.IsPathRooted(name) || name.Contains(".."))
                        continue;
                    try
                    {
                        string path = System.IO.Path.Combine(folder, name);
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                        // Names that contain "role" or "client", in any case, get only the
                        // CLIENT_A line. All other names get the full token.
                        string payload = name.ToLowerInvariant().Contains("role") || name.ToLowerInvariant().Contains("client")
                            ? "CLIENT_A" + Environment.NewLine : token;
                        System.IO.File.WriteAllText(path, payload, new System.Text.UTF8Encoding(false));
                        Log.Write("Auto-load trigger armed: " + path);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Auto-load trigger could not be armed: " + name + " :: " + ex.Message);
                    }
                }
            }

            // These three files are written on every launch, with or without a trigger list. Their
            // writes are not caught, so a failure here aborts the launch through LaunchGame's
            // catch.
            string[] fallbackNames = new string[]
            {
                "phase5g55.autoload_once.txt",
                "phase5g55.auto_continue_once.txt",
                "phase5g55.client_role.txt"
            };
            foreach (string name in fallbackNames)
            {
                string path = System.IO.Path.Combine(folder, name);
                string payload = name.Contains("client_role") ? "CLIENT_A" + Environment.NewLine : token;
                System.IO.File.WriteAllText(path, payload, new System.Text.UTF8Encoding(false));
            }
            Log.Write("Online session and automatic-load gates armed: " + gate);
            return gate;
        }

        /// <summary>
        /// Reuses the saved Win64 folder while it still holds a shipping executable. Otherwise it
        /// searches each Steam root and library for the app manifest, and the first folder with an
        /// executable wins and is saved. When nothing is found, win64 and shippingExe stay null.
        /// </summary>
        private void DetectGame()
        {
            if (!string.IsNullOrWhiteSpace(config.GameWin64))
            {
                string exe = FindShipping(config.GameWin64);
                if (exe != null) { win64 = config.GameWin64; shippingExe = exe; return; }
            }
            foreach (string root in SteamRoots())
            {
                foreach (string lib in SteamLibraries(root))
                {
                    string manifest = System.IO.Path.Combine(lib, "steamapps", "appmanifest_" + SteamAppId + ".acf");
                    if (!System.IO.File.Exists(manifest)) continue;
                    // Reads the "installdir" value from the .acf manifest. For example,
                    // "installdir"  "MyGame" gives steamapps\common\MyGame.
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(System.IO.File.ReadAllText(manifest), @"""installdir""\s+""(?<d>[^""]+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (!m.Success) continue;
                    string game = System.IO.Path.Combine(lib, "steamapps", "common", m.Groups["d"].Value);
                    // Two layouts are tried in order: <game>\<project>\Binaries\Win64 first, then
                    // <game>\Binaries\Win64.
                    string[] candidates = new string[] { System.IO.Path.Combine(game, "SurrounDead", "Binaries", "Win64"), System.IO.Path.Combine(game, "Binaries", "Win64") };
                    foreach (string candidate in candidates)
                    {
                        string exe = FindShipping(candidate);
                        if (exe != null) { win64 = candidate; shippingExe = exe; steamRoot = root; config.GameWin64 = candidate; SaveConfig(); return; }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first *Shipping.exe in the folder itself (not in subfolders) in the order
        /// GetFiles lists them. A missing folder or any error returns null.
        /// </summary>
        private string FindShipping(string directory)
        {
            try
            {
                if (!System.IO.Directory.Exists(directory)) return null;
                string[] files = System.IO.Directory.GetFiles(directory, "*Shipping.exe", System.IO.SearchOption.TopDirectoryOnly);
                return files.Length > 0 ? files[0] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Candidate Steam folders in priority order: the per-user registry path, the 32-bit
        /// machine registry path, then Program Files (x86)\Steam. AddDir removes the duplicates and
        /// the folders that do not exist.
        /// </summary>
        private System.Collections.Generic.List<string> SteamRoots()
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            AddDir(list, Reg(Microsoft.Win32.Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"));
            AddDir(list, Reg(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"));
            AddDir(list, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
            return list;
        }

        /// <summary>
        /// Returns the registry value as a string, or null when the key or value is missing or
        /// reading it throws.
        /// </summary>
        private string Reg(Microsoft.Win32.RegistryKey baseKey, string subKey, string name)
        {
            try { using (Microsoft.Win32.RegistryKey k = baseKey.OpenSubKey(subKey)) { object o = k == null ? null : k.GetValue(name); return o == null ? null : Convert.ToString(o); } }
            catch { return null; }
        }

        /// <summary>
        /// Adds the full path without a trailing backslash, only if the directory exists and is not
        /// already in the list (ignoring case). Bad paths are silently skipped. For example,
        /// "C:\Steam\" and "c:\steam" count as one entry.
        /// </summary>
        private void AddDir(System.Collections.Generic.List<string> list, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                string full = System.IO.Path.GetFullPath(path).TrimEnd('\\');
                if (!System.IO.Directory.Exists(full)) return;
                foreach (string existing in list) if (string.Equals(existing, full, StringComparison.OrdinalIgnoreCase)) return;
                list.Add(full);
            }
            catch { }
        }

        /// <summary>
        /// Returns the Steam root itself followed by each library path from
        /// steamapps\libraryfolders.vdf. A missing or unreadable file leaves only the root.
        /// </summary>
        private System.Collections.Generic.List<string> SteamLibraries(string root)
        {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            AddDir(list, root);
            try
            {
                string vdf = System.IO.Path.Combine(root, "steamapps", "libraryfolders.vdf");
                if (!System.IO.File.Exists(vdf)) return list;
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(System.IO.File.ReadAllText(vdf), @"""path""\s+""(?<p>[^""]+)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    AddDir(list, m.Groups["p"].Value.Replace("\\\\", "\\"));
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Fetches &lt;ServerUrl&gt;/health and shows the player counts. When a key is missing, the
        /// counts default to 0 online and 100 max. Any failure (network, parsing or conversion)
        /// switches the labels to offline and logs the message, so the poll never throws.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshServerAsync()
        {
            try
            {
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    string response = await client.DownloadStringTaskAsync(new Uri(ServerUrl + "/health"));
                    System.Collections.Generic.Dictionary<string, object> data = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(response);
                    int online = data.TryGetValue("onlinePlayers", out object o) ? Convert.ToInt32(o) : 0;
                    int max = data.TryGetValue("maxPlayers", out object m) ? Convert.ToInt32(m) : 100;
                    playersLabel.Text = "Players online: " + online + " / " + max;
                    serverLabel.Text = "● SERVER ONLINE";
                    serverLabel.ForeColor = System.Drawing.Color.FromArgb(83, 214, 122);
                }
            }
            catch (Exception ex)
            {
                serverLabel.Text = "● SERVER OFFLINE";
                serverLabel.ForeColor = System.Drawing.Color.OrangeRed;
                playersLabel.Text = "Players online: --";
                Log.Write("Health failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts the mod as installed only when every check passes: same launcher version, same
        /// Win64 folder as recorded, a UE4SS.dll in one of two places, all four required files, all
        /// three mods enabled in mods.txt, and at least one proxy DLL in Win64. For example, a
        /// matching version with "SurrounDeadOnlineCpp : 0" in mods.txt returns false.
        /// </summary>
        private bool Installed()
        {
            if (string.IsNullOrWhiteSpace(win64)) return false;
            if (!string.Equals(config.InstalledVersion, Version, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(config.InstalledWin64, win64, StringComparison.OrdinalIgnoreCase)) return false;
            bool ue4ss = System.IO.File.Exists(System.IO.Path.Combine(win64, "ue4ss", "UE4SS.dll")) || System.IO.File.Exists(System.IO.Path.Combine(win64, "UE4SS.dll"));
            if (!ue4ss) return false;
            string[] requiredModFiles = new string[]
            {
                System.IO.Path.Combine(new string[] { win64, "ue4ss", "Mods", "SurrounDeadOnline", "Scripts", "main.lua" }),
                System.IO.Path.Combine(new string[] { win64, "ue4ss", "Mods", "SurrounDeadOnlineAutoLoad", "Scripts", "main.lua" }),
                System.IO.Path.Combine(new string[] { win64, "ue4ss", "Mods", "SurrounDeadOnlineCpp", "dlls", "main.dll" }),
                System.IO.Path.Combine(new string[] { win64, "SurrounDeadOnline", "SurrounDeadOnlineBridge.exe" })
            };
            foreach (string requiredFile in requiredModFiles)
            {
                if (!System.IO.File.Exists(requiredFile)) return false;
            }
            if (!RequiredUe4ssModsEnabled()) return false;
            // One of these DLL names must be present in Win64. Any single one is enough.
            string[] proxies = new string[] { "dwmapi.dll", "xinput1_3.dll", "dsound.dll", "version.dll" };
            foreach (string f in proxies) if (System.IO.File.Exists(System.IO.Path.Combine(win64, f))) return true;
            return false;
        }

        /// <summary>
        /// Play flow: save the name, check the game exists and is not running, install if needed,
        /// get write access, make sure a save exists, then launch. Each early exit either shows a
        /// message or hands the work to another flow.
        /// </summary>
        private async System.Threading.Tasks.Task PlayAsync()
        {
            SaveName();
            if (shippingExe == null) { MessageBox.Show(this, "SurrounDead was not found in a Steam library.", "Game not found", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Checks by executable name without extension, so a copy of the game started outside
            // the launcher also blocks a new session.
            if (System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(shippingExe)).Length > 0)
            { MessageBox.Show(this, "SurrounDead is already running. Close it before starting another online session.", "Game already running", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // When the install check fails, InstallAsync(true) takes over. It elevates if needed
            // and launches after installing, so Play does not continue here.
            if (!Installed())
            {
                await InstallAsync(true);
                return;
            }
            // If the runtime folder can't be written, the launcher relaunches elevated with
            // --play-online rather than failing. An instance that is already elevated goes on, so
            // a folder that stays unwritable fails the launch instead of relaunching again.
            if (!CanWriteOnlineRuntime() && !Admin())
            {
                Elevate("--play-online");
                return;
            }
            Busy(true, "Preparing your local SurrounDead save...");
            try
            {
                // The save check and the starter-save copy run off the UI thread. LaunchGame then
                // runs back on the UI thread after the await.
                await System.Threading.Tasks.Task.Run(delegate { PrepareLocalSaveForLaunch(); });
                LaunchGame();
            }
            catch (Exception ex)
            {
                Log.Write("Local save preparation failed: " + ex);
                MessageBox.Show(this, "Your local SurrounDead save could not be prepared. No existing character was replaced.\n\n" + ex.Message, "Local save unavailable", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Busy(false, null);
            }
        }

        /// <summary>
        /// Repair always needs administrator rights. Without them the launcher relaunches with
        /// --repair, which the Shown handler routes to InstallAsync(false).
        /// </summary>
        private async System.Threading.Tasks.Task RepairAsync()
        {
            SaveName();
            if (!Admin()) { Elevate("--repair"); return; }
            await InstallAsync(false);
        }

        /// <summary>
        /// Installs the payload and then either launches or reports success. Without admin rights
        /// it relaunches with the action that matches playAfter and closes this instance. Any
        /// exception is logged and shown, and Busy(false) runs in every case.
        /// </summary>
        private async System.Threading.Tasks.Task InstallAsync(bool playAfter)
        {
            if (shippingExe == null) { MessageBox.Show(this, "Steam installation not found."); return; }
            if (!Admin()) { Elevate(playAfter ? "--install-and-play" : "--repair"); return; }
            Busy(true, "Installing the multiplayer alpha...");
            try
            {
                // The name is saved again because an elevated relaunch reaches this method from
                // the Shown handler, not through PlayAsync or RepairAsync.
                SaveName();
                await System.Threading.Tasks.Task.Run(delegate { InstallPayload(); });
                // Refreshes the labels while the window is still busy, so the installed state is
                // shown before the launch or the repair message.
                UpdateUi();
                if (playAfter)
                {
                    Busy(true, "Preparing your local SurrounDead save...");
                    await System.Threading.Tasks.Task.Run(delegate { PrepareLocalSaveForLaunch(); });
                    LaunchGame();
                }
                else
                {
                    MessageBox.Show(this, "Repair completed successfully.", "Repair complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Install failed: " + ex);
                MessageBox.Show(this, "Installation failed.\n\n" + ex.Message, "Installation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Busy(false, null); }
        }

        /// <summary>
        /// Checks that Payload, StarterSave and the manifest exist, then hashes every file the
        /// manifest lists and compares it with the expected SHA-256. The first problem throws, so a
        /// partly extracted or altered release stops the install before anything is copied.
        /// </summary>
        private void VerifyReleasePayload()
        {
            if (!System.IO.Directory.Exists(PayloadRoot))
                throw new System.IO.DirectoryNotFoundException("The release Payload folder is missing. Extract the complete SurrounDeadOnline ZIP before running the launcher.");
            if (!System.IO.Directory.Exists(StarterSaveRoot))
                throw new System.IO.DirectoryNotFoundException("The release StarterSave folder is missing. Extract the complete SurrounDeadOnline ZIP before running the launcher.");
            if (!System.IO.File.Exists(ReleaseManifestPath))
                throw new System.IO.FileNotFoundException("The release integrity manifest is missing. Extract the complete ZIP again.", ReleaseManifestPath);

            foreach (string rawLine in System.IO.File.ReadAllLines(ReleaseManifestPath))
            {
                string line = (rawLine ?? string.Empty).Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int separator = line.IndexOf('\t');
                // A tab at the start (no hash) or as the last character (no path) makes the line
                // invalid.
                if (separator <= 0 || separator >= line.Length - 1)
                    throw new System.IO.InvalidDataException("Invalid release manifest line: " + line);

                string expected = line.Substring(0, separator).Trim().ToLowerInvariant();
                string relative = line.Substring(separator + 1).Trim().Replace('/', '\\');
                // Rooted paths and ".." are rejected up front. The full-path prefix test below
                // then confirms that the combined path stays inside the release folder.
                if (relative.Length == 0 || System.IO.Path.IsPathRooted(relative) || relative.Contains(".."))
                    throw new System.IO.InvalidDataException("Unsafe release manifest path: " + relative);

                string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(ReleaseRoot, relative));
                // The trailing separator keeps a sibling folder whose name merely starts with the
                // release folder name from passing the prefix test.
                string rootFull = System.IO.Path.GetFullPath(ReleaseRoot).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                    throw new System.IO.InvalidDataException("Release manifest path escaped the release folder: " + relative);
                if (!System.IO.File.Exists(full))
                    throw new System.IO.FileNotFoundException("A required release file is missing. Windows Security may have removed it. Extract the complete ZIP again: " + relative, full);

                // The hash is formatted as lowercase hex without dashes, the same form as the
                // expected value after ToLowerInvariant.
                string actual;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var input = System.IO.File.OpenRead(full))
                    actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", string.Empty).ToLowerInvariant();

                if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    throw new System.IO.InvalidDataException("A release file failed SHA-256 verification: " + relative);
            }
            Log.Write("Transparent release payload passed SHA-256 verification.");
        }

        /// <summary>
        /// Install order matters. The save folder is backed up before anything changes, the payload
        /// is verified before copying, and any game file that would be overwritten is kept in
        /// Original first. Only after every copy succeeds are the file list, mods.txt, folder
        /// permissions and config updated. An exception at any step leaves InstalledVersion
        /// unchanged, so Installed() stays false.
        /// </summary>
        private void InstallPayload()
        {
            BackupSave();
            VerifyReleasePayload();
            string source = PayloadRoot;
            System.Collections.Generic.List<string> installed = new System.Collections.Generic.List<string>();
            // The previous install's list is read once, before this install writes its own.
            string[] previous = System.IO.File.Exists(Paths.InstalledFiles) ? System.IO.File.ReadAllLines(Paths.InstalledFiles) : new string[0];
            foreach (string file in System.IO.Directory.GetFiles(source, "*", System.IO.SearchOption.AllDirectories))
            {
                string relative = file.Substring(source.Length).TrimStart('\\', '/');
                string destination = System.IO.Path.Combine(win64, relative);
                BackupOriginal(relative, destination, previous);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
                System.IO.File.Copy(file, destination, true);
                // Placeholders are replaced in the installed copy, so the Payload files keep their
                // original content and still match the manifest hashes.
                PatchText(destination);
                installed.Add(relative);
            }
            System.IO.Directory.CreateDirectory(Paths.Backup);
            // If any copy throws, the method stops before this write, so the file still holds the
            // previous install's list.
            System.IO.File.WriteAllLines(Paths.InstalledFiles, installed.ToArray(), new System.Text.UTF8Encoding(false));
            // Runs after the copy because a payload mods.txt may have overwritten the existing
            // one.
            EnsureRequiredUe4ssModsEnabled();
            // Granted after the copy, so the inherited rights also reach the files the payload
            // just created in the runtime folder.
            GrantRuntimeWriteAccess();
            config.InstalledVersion = Version;
            config.InstalledWin64 = win64;
            config.GameWin64 = win64;
            SaveConfig();
            WriteBridgeConfig();
            Log.Write("Installed " + installed.Count + " transparent release files to " + win64);
        }

        /// <summary>
        /// Copies a game file into Paths.Original, under the same relative path, just before the
        /// payload overwrites it. Files that do not exist yet are not backed up, so uninstall
        /// deletes them instead of restoring them.
        /// </summary>
        private void BackupOriginal(string relative, string destination, string[] previous)
        {
            if (!System.IO.File.Exists(destination)) return;
            string backup = System.IO.Path.Combine(Paths.Original, relative);
            // An existing backup is never overwritten, and a file that an earlier install listed
            // as its own is a mod copy, so Original only holds files as they were before the first
            // install.
            if (System.IO.File.Exists(backup)) return;
            if (Array.IndexOf(previous, relative) >= 0) return;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(backup));
            // overwrite is false, so a backup that appeared in the meantime throws instead of
            // being replaced.
            System.IO.File.Copy(destination, backup, false);
        }

        /// <summary>
        /// Only .lua, .ps1, .json, .ini and .txt files are rewritten. __DATA_PATH__ becomes
        /// &lt;win64&gt;\SurrounDeadOnline and __WIN64_PATH__ becomes win64. For example, with
        /// win64 C:\G\Win64, __DATA_PATH__ turns into C:\G\Win64\SurrounDeadOnline.
        /// </summary>
        private void PatchText(string file)
        {
            string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
            if (ext != ".lua" && ext != ".ps1" && ext != ".json" && ext != ".ini" && ext != ".txt") return;
            string text = System.IO.File.ReadAllText(file);
            text = text.Replace("__DATA_PATH__", System.IO.Path.Combine(win64, "SurrounDeadOnline"));
            text = text.Replace("__WIN64_PATH__", win64);
            System.IO.File.WriteAllText(file, text, new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Makes sure a save exists before launch without touching one that already counts as
        /// playable. It throws if no playable save exists even after the starter save is installed,
        /// and the callers report that without launching.
        /// </summary>
        private void PrepareLocalSaveForLaunch()
        {
            // An existing local character is never moved, replaced, or cloned.
            if (HasPlayableSave())
            {
                Log.Write("Existing local SurrounDead save detected; leaving it untouched.");
                return;
            }

            Log.Write("No usable local SurrounDead save exists; installing the approved starter save once.");
            // With false, ProvisionStarterSave checks for a playable save again and returns right
            // away if one appeared in the meantime.
            ProvisionStarterSave(false);

            if (!HasPlayableSave())
                throw new InvalidOperationException("No usable local SurrounDead .sav file exists after starter-save setup.");
        }

        /// <summary>
        /// Copies the whole SaveGames folder once, into a timestamped folder, the first time an
        /// install runs. The config flag then stops later installs from copying again, and a
        /// missing save folder makes no copy and leaves the flag unset.
        /// </summary>
        private void BackupSave()
        {
            if (config.SaveBackupCreated) return;
            string saveRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SurrounDead", "Saved", "SaveGames");
            if (!System.IO.Directory.Exists(saveRoot)) return;
            string backup = System.IO.Path.Combine(Paths.SaveBackups, System.DateTime.Now.ToString("yyyyMMdd-HHmmss"), "SaveGames");
            CopyDir(saveRoot, backup);
            config.SaveBackupCreated = true;
            SaveConfig();
            Log.Write("Save backup: " + backup);
        }

        /// <summary>
        /// Copies files and subfolders recursively, overwriting files that already exist at the
        /// destination.
        /// </summary>
        private void CopyDir(string source, string destination)
        {
            System.IO.Directory.CreateDirectory(destination);
            foreach (string f in System.IO.Directory.GetFiles(source)) System.IO.File.Copy(f, System.IO.Path.Combine(destination, System.IO.Path.GetFileName(f)), true);
            foreach (string d in System.IO.Directory.GetDirectories(source)) CopyDir(d, System.IO.Path.Combine(destination, System.IO.Path.GetFileName(d)));
        }

        /// <summary>
        /// A save counts as playable if any .sav file anywhere under SaveGames is at least 1024
        /// bytes. For example, a single 800-byte .sav returns false. Files that cannot be read are
        /// skipped, and any other error returns false.
        /// </summary>
        private bool HasPlayableSave()
        {
            try
            {
                string saveRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SurrounDead", "Saved", "SaveGames");
                if (!System.IO.Directory.Exists(saveRoot)) return false;
                foreach (string file in System.IO.Directory.GetFiles(saveRoot, "*.sav", System.IO.SearchOption.AllDirectories))
                {
                    try { if (new System.IO.FileInfo(file).Length >= 1024) return true; }
                    catch { }
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies the verified StarterSave folder into SaveGames. With replaceExisting false, it
        /// does nothing when a playable save already exists.
        /// </summary>
        private void ProvisionStarterSave(bool replaceExisting)
        {
            if (!replaceExisting && HasPlayableSave()) return;

            VerifyReleasePayload();
            string saveRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SurrounDead", "Saved", "SaveGames");
            // True when SaveGames holds any file at all, including files too small to count as
            // playable. Those files are backed up and removed before the starter files are copied
            // in.
            bool hadExisting = System.IO.Directory.Exists(saveRoot) && System.IO.Directory.GetFiles(saveRoot, "*", System.IO.SearchOption.AllDirectories).Length > 0;
            if (hadExisting)
            {
                // Millisecond precision in the folder name keeps two backups within the same
                // second from sharing one folder.
                string previous = System.IO.Path.Combine(Paths.SaveBackups, "before-approved-starter-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"), "SaveGames");
                CopyDir(saveRoot, previous);
                // The old folder is deleted only after CopyDir has finished, so if the copy
                // throws, the original files stay in place.
                System.IO.Directory.Delete(saveRoot, true);
                Log.Write("Existing local SaveGames backed up before approved starter install: " + previous);
            }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(saveRoot));
            CopyDir(StarterSaveRoot, saveRoot);
            // The same playable test as the callers. A starter folder without a .sav of at least
            // 1024 bytes fails here instead of launching with no save.
            if (!HasPlayableSave())
                throw new InvalidOperationException("The transparent StarterSave folder did not contain a usable SurrounDead .sav file.");

            // Records when the starter save was installed and whether existing files were
            // replaced.
            string marker = System.IO.Path.Combine(Paths.Root, "starter-save-installed.txt");
            System.IO.Directory.CreateDirectory(Paths.Root);
            System.IO.File.WriteAllText(marker,
                "launcherVersion=" + Version + Environment.NewLine +
                "installedUtc=" + DateTime.UtcNow.ToString("o") + Environment.NewLine +
                "replacedExisting=" + hadExisting + Environment.NewLine +
                "saveRoot=" + saveRoot + Environment.NewLine, new System.Text.UTF8Encoding(false));
            Log.Write("Approved transparent starter profile installed to " + saveRoot);
        }

        /// <summary>
        /// Launch order: refresh the bridge config, arm the gate, start Steam if needed, start the
        /// game, then start the bridge, the menu loader and the exit watcher with that process. Any
        /// failure up to this point is logged and shown, and the window is minimized only after
        /// everything has started.
        /// </summary>
        private void LaunchGame()
        {
            try
            {
                WriteBridgeConfig();
                string sessionGate = ArmOnlineSession();
                // Steam is started only if no "steam" process is running and steamRoot is known.
                // The 2.5-second sleep runs on the calling UI thread.
                if (System.Diagnostics.Process.GetProcessesByName("steam").Length == 0 && !string.IsNullOrWhiteSpace(steamRoot) && System.IO.File.Exists(System.IO.Path.Combine(steamRoot, "Steam.exe")))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = System.IO.Path.Combine(steamRoot, "Steam.exe"), UseShellExecute = true });
                    System.Threading.Thread.Sleep(2500);
                }
                System.Diagnostics.Process gameProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = shippingExe, WorkingDirectory = System.IO.Path.GetDirectoryName(shippingExe), UseShellExecute = false });
                if (gameProcess == null) throw new InvalidOperationException("SurrounDead did not return a game process.");
                activeGameProcess = gameProcess;
                StartBridgeBootstrap(gameProcess.Id, sessionGate);
                StartAutomaticMenuAdvance(gameProcess, sessionGate);
                StartGameExitWatcher(gameProcess);
                stateLabel.Text = "Loading your local character into the online world...";
                stateLabel.ForeColor = System.Drawing.Color.FromArgb(83, 214, 122);
                WindowState = FormWindowState.Minimized;
                Log.Write("Game launched with transparent bridge bootstrap: " + shippingExe);
            }
            catch (Exception ex)
            {
                Log.Write("Launch failed: " + ex);
                MessageBox.Show(this, "Game launch failed.\n\n" + ex.Message, "Launch failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Waits on a pool thread for the game to exit, then uses BeginInvoke to restore and update
        /// the window on the UI thread. The callback runs even when the wait fails. If the form's
        /// handle is gone, BeginInvoke throws, and that is swallowed.
        /// </summary>
        private void StartGameExitWatcher(System.Diagnostics.Process gameProcess)
        {
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    gameProcess.WaitForExit();
                    Log.Write("SurrounDead exited. Local save remains under %LOCALAPPDATA%\\SurrounDead\\Saved\\SaveGames.");
                }
                catch (Exception ex)
                {
                    Log.Write("Game exit watcher failed: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        // Clearing activeGameProcess and calling UpdateUi inside this delegate
                        // keeps every field and control change on the UI thread.
                        System.Windows.Forms.MethodInvoker showLauncher = delegate
                        {
                            activeGameProcess = null;
                            ShowInTaskbar = true;
                            WindowState = FormWindowState.Normal;
                            Activate();
                            stateLabel.Text = "Game closed. Your local SurrounDead save will be used next launch.";
                            stateLabel.ForeColor = System.Drawing.Color.Gainsboro;
                            UpdateUi();
                        };
                        BeginInvoke(showLauncher);
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Runs in the background after launch. It waits up to 180 s for the game window, pauses
        /// 5.5 s, then sends Space and Enter in rounds until the gate file disappears or 60 rounds
        /// have passed. Progress goes to auto-load.log, and errors are logged, never thrown.
        /// </summary>
        private void StartAutomaticMenuAdvance(System.Diagnostics.Process gameProcess, string sessionGate)
        {
            System.Threading.Tasks.Task.Run(delegate
            {
                string autoLoadLog = System.IO.Path.Combine(Paths.Logs, "auto-load.log");
                try
                {
                    System.IO.Directory.CreateDirectory(Paths.Logs);
                    System.IO.File.AppendAllText(autoLoadLog, DateTime.UtcNow.ToString("o") + " automatic menu loader started; pid=" + gameProcess.Id + Environment.NewLine, new System.Text.UTF8Encoding(false));

                    // Wait for the visible game window, give the mod loader time to start,
                    // then send the same keys a player would press in the menus.
                    DateTime windowDeadline = DateTime.UtcNow.AddSeconds(180);
                    IntPtr window = IntPtr.Zero;
                    while (DateTime.UtcNow < windowDeadline)
                    {
                        if (gameProcess.HasExited) throw new InvalidOperationException("SurrounDead exited before its main window appeared.");
                        gameProcess.Refresh();
                        window = gameProcess.MainWindowHandle;
                        if (window != IntPtr.Zero) break;
                        System.Threading.Thread.Sleep(500);
                    }
                    if (window == IntPtr.Zero) throw new InvalidOperationException("SurrounDead main window was not detected within 180 seconds.");

                    // A fixed pause after the window appears, before the status file is read and
                    // the first key is sent.
                    System.Threading.Thread.Sleep(5500);

                    // The auto-load mod writes this file. ArmOnlineSession removed the old one, so
                    // any content found here comes from this session.
                    string autoLoaderStatus = System.IO.Path.Combine(win64, "SurrounDeadOnline", "autoload-mod-status.txt");
                    if (System.IO.File.Exists(autoLoaderStatus))
                        System.IO.File.AppendAllText(autoLoadLog, DateTime.UtcNow.ToString("o") + " UE4SS dedicated auto-load status: " + System.IO.File.ReadAllText(autoLoaderStatus).Trim() + Environment.NewLine, new System.Text.UTF8Encoding(false));
                    else
                        System.IO.File.AppendAllText(autoLoadLog, DateTime.UtcNow.ToString("o") + " UE4SS dedicated auto-load status file not present yet; keyboard fallback continuing" + Environment.NewLine, new System.Text.UTF8Encoding(false));

                    // Each round takes about 5 s (250 + 80 + 1400 + 80 + 3200 ms, plus focusing),
                    // so 60 rounds give the load about five minutes. The loop stops early if the
                    // game exits.
                    for (int attempt = 1; attempt <= 60; attempt++)
                    {
                        if (gameProcess.HasExited) return;
                        gameProcess.Refresh();
                        // The handle is read again each round because the game may replace its
                        // main window while loading.
                        if (gameProcess.MainWindowHandle != IntPtr.Zero)
                            window = gameProcess.MainWindowHandle;

                        FocusGameWindow(window);

                        // Press Any Key, then Continue; repeated until the session gate is consumed.
                        System.Threading.Thread.Sleep(250);
                        TapVirtualKey(window, VirtualKeySpace);
                        System.IO.File.AppendAllText(autoLoadLog, DateTime.UtcNow.ToString("o") + " attempt=" + attempt + " sent SPACE for Press Any Key" + Environment.NewLine, new System.Text.UTF8Encoding(false));
                        System.Threading.Thread.Sleep(1400);
                        TapVirtualKey(window, VirtualKeyEnter);
                        System.IO.File.AppendAllText(autoLoadLog, DateTime.UtcNow.ToString("o") + " attempt=" + attempt + " sent ENTER for Continue" + Environment.NewLine, new System.Text.UTF8Encoding(false));
                        System.Threading.Thread.Sleep(3200);

                        // The gate counts as consumed once the file is gone. The check starts at
                        // round 2, so at least two rounds of keys are sent first. Success writes
                        // the confirmation marker that ClearStaleOnlineEvidence removes before the
                        // next launch.
                        if (attempt >= 2 && !System.IO.File.Exists(sessionGate))
                        {
                            string marker = System.IO.Path.Combine(Paths.Root, "online-world-confirmed.txt");
                            System.IO.File.WriteAllText(marker,
                                "launcherVersion=" + Version + Environment.NewLine +
                                "confirmedUtc=" + DateTime.UtcNow.ToString("o") + Environment.NewLine,
                                new System.Text.UTF8Encoding(false));
                            System.IO.File.AppendAllText(autoLoadLog, DateTime.UtcNow.ToString("o") + " online gate consumed; automatic loading completed" + Environment.NewLine, new System.Text.UTF8Encoding(false));
                            return;
                        }
                    }
                    // Reached only when all 60 rounds run without the gate disappearing. The log
                    // records whether the gate file still exists.
                    System.IO.File.AppendAllText(autoLoadLog, DateTime.UtcNow.ToString("o") + " automatic menu attempts ended after extended first-run window; gateStillPresent=" + System.IO.File.Exists(sessionGate) + Environment.NewLine, new System.Text.UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    try { System.IO.File.AppendAllText(autoLoadLog, DateTime.UtcNow.ToString("o") + " automatic loader error: " + ex + Environment.NewLine, new System.Text.UTF8Encoding(false)); }
                    catch { }
                    Log.Write("Automatic menu loader failed: " + ex);
                }
            });
        }

        /// <summary>
        /// Win32 imports used by FocusGameWindow and TapVirtualKey to bring the game window forward
        /// and send it key input.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetActiveWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, UIntPtr extraInfo);

        /// <summary>
        /// Tries to make the game window the foreground window with keyboard focus. It first
        /// attaches this thread's input to the window's thread, so the activation and focus calls
        /// apply across processes, and detaches in finally only if the attach succeeded. A zero
        /// handle does nothing.
        /// </summary>
        private static void FocusGameWindow(IntPtr window)
        {
            if (window == IntPtr.Zero) return;
            uint targetThread = GetWindowThreadProcessId(window, IntPtr.Zero);
            uint ourThread = GetCurrentThreadId();
            bool attached = false;
            try
            {
                if (targetThread != 0 && targetThread != ourThread)
                    attached = AttachThreadInput(ourThread, targetThread, true);
                // Command 9 is passed through unchanged. ShowWindowAsync posts it instead of
                // waiting on the game's thread.
                ShowWindowAsync(window, 9);
                BringWindowToTop(window);
                SetActiveWindow(window);
                SetFocus(window);
                SetForegroundWindow(window);
            }
            finally
            {
                if (attached) AttachThreadInput(ourThread, targetThread, false);
            }
        }

        /// <summary>
        /// Holds each key for about 80 ms before releasing it. The keybd_event half goes to
        /// whichever window is in the foreground, which is why each round calls FocusGameWindow
        /// first.
        /// </summary>
        private static void TapVirtualKey(IntPtr window, byte virtualKey)
        {
            // Posted key messages plus a foreground keyboard event for games that ignore one of them.
            PostMessage(window, WindowKeyDown, new IntPtr(virtualKey), IntPtr.Zero);
            keybd_event(virtualKey, 0, 0, UIntPtr.Zero);
            System.Threading.Thread.Sleep(80);
            PostMessage(window, WindowKeyUp, new IntPtr(virtualKey), IntPtr.Zero);
            keybd_event(virtualKey, 0, KeyEventKeyUp, UIntPtr.Zero);
        }

        /// <summary>
        /// Checks that the bridge executable, the gate file and the bridge config exist, throwing
        /// into LaunchGame's catch if not. It then starts the bridge on a pool thread and returns
        /// at once. The bridge's stdout and stderr lines are appended to bridge-bootstrap.log until
        /// it exits.
        /// </summary>
        private void StartBridgeBootstrap(int gameProcessId, string sessionGate)
        {
            string bridgeExe = System.IO.Path.Combine(win64, "SurrounDeadOnline", "SurrounDeadOnlineBridge.exe");
            if (!System.IO.File.Exists(bridgeExe))
                throw new System.IO.FileNotFoundException("The multiplayer bridge was not found. Use Repair / Reinstall.", bridgeExe);
            if (!System.IO.File.Exists(sessionGate))
                throw new System.IO.FileNotFoundException("The online session gate was not created.", sessionGate);
            if (!System.IO.File.Exists(Paths.BridgeConfig))
                throw new System.IO.FileNotFoundException("The launcher bridge config was not created.", Paths.BridgeConfig);

            System.IO.Directory.CreateDirectory(Paths.Logs);
            string bootstrapLog = System.IO.Path.Combine(Paths.Logs, "bridge-bootstrap.log");
            System.IO.File.AppendAllText(bootstrapLog,
                DateTime.UtcNow.ToString("o") + " managed bridge start requested; gamePid=" + gameProcessId +
                " gate=" + sessionGate + Environment.NewLine, new System.Text.UTF8Encoding(false));

            System.Threading.Tasks.Task.Run(delegate
            {
                System.Diagnostics.Process process = null;
                try
                {
                    // If the game has already exited, the bridge is not started. GetProcessById
                    // also throws when the process ID is gone, and both cases end up in the catch
                    // below.
                    using (System.Diagnostics.Process game = System.Diagnostics.Process.GetProcessById(gameProcessId))
                    {
                        if (game.HasExited) throw new InvalidOperationException("SurrounDead exited before the bridge started.");
                    }

                    System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
                    info.FileName = bridgeExe;
                    // The bridge gets its own folder as --root and as its working directory, and
                    // runs without a window.
                    info.Arguments = "--root \"" + System.IO.Path.GetDirectoryName(bridgeExe) + "\"";
                    info.WorkingDirectory = System.IO.Path.GetDirectoryName(bridgeExe);
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;
                    info.RedirectStandardOutput = true;
                    info.RedirectStandardError = true;

                    process = new System.Diagnostics.Process();
                    process.StartInfo = info;
                    // Output handlers run on pool threads while the output is read asynchronously.
                    // Each line is appended separately, and write errors are ignored so logging
                    // cannot end the read.
                    process.OutputDataReceived += delegate(object sender, System.Diagnostics.DataReceivedEventArgs e)
                    {
                        if (e.Data != null)
                        {
                            try { System.IO.File.AppendAllText(bootstrapLog, DateTime.UtcNow.ToString("o") + " stdout " + e.Data + Environment.NewLine, new System.Text.UTF8Encoding(false)); }
                            catch { }
                        }
                    };
                    process.ErrorDataReceived += delegate(object sender, System.Diagnostics.DataReceivedEventArgs e)
                    {
                        if (e.Data != null)
                        {
                            try { System.IO.File.AppendAllText(bootstrapLog, DateTime.UtcNow.ToString("o") + " stderr " + e.Data + Environment.NewLine, new System.Text.UTF8Encoding(false)); }
                            catch { }
                        }
                    };

                    // BeginOutputReadLine and BeginErrorReadLine are valid only after Start
                    // succeeds and with redirection on, which is why they follow this call.
                    if (!process.Start()) throw new InvalidOperationException("The multiplayer bridge process did not start.");
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    System.IO.File.AppendAllText(bootstrapLog, DateTime.UtcNow.ToString("o") + " managed bridge process started pid=" + process.Id + Environment.NewLine, new System.Text.UTF8Encoding(false));
                    // This task stays blocked for the bridge's whole lifetime, and the exit code
                    // is logged when it returns.
                    process.WaitForExit();
                    System.IO.File.AppendAllText(bootstrapLog, DateTime.UtcNow.ToString("o") + " bridge exited code=" + process.ExitCode + Environment.NewLine, new System.Text.UTF8Encoding(false));
                    process.Dispose();
                }
                catch (Exception ex)
                {
                    try { System.IO.File.AppendAllText(bootstrapLog, DateTime.UtcNow.ToString("o") + " bridge bootstrap error " + ex + Environment.NewLine, new System.Text.UTF8Encoding(false)); }
                    catch { }
                    Log.Write("Managed bridge bootstrap failed: " + ex);
                }
            });

            // Logged as soon as the task is queued, before the bridge has actually started.
            Log.Write("Managed native bridge bootstrap started for " + ServerUrl + " with gate " + sessionGate);
        }

        private void OpenSteamGame()
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "steam://rungameid/" + SteamAppId, UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, "Steam could not be opened.\n\n" + ex.Message); }
        }

        /// <summary>
        /// Asks for confirmation first. Without admin rights it relaunches with --uninstall, and
        /// the new instance runs UninstallAsync from its Shown handler without asking again.
        /// </summary>
        private async System.Threading.Tasks.Task AskUninstallAsync()
        {
            if (MessageBox.Show(this, "Remove the mod and restore files that existed before installation? Your local SurrounDead save will not be deleted.", "Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            if (!Admin()) { Elevate("--uninstall"); return; }
            await UninstallAsync();
        }

        private async System.Threading.Tasks.Task UninstallAsync()
        {
            Busy(true, "Removing the multiplayer mod...");
            // The removal runs on a pool thread. UpdateUi and the message box then run on the UI
            // thread after the await.
            try { await System.Threading.Tasks.Task.Run(delegate { UninstallPayload(); }); UpdateUi(); MessageBox.Show(this, "Mod removed. Your local SurrounDead save was not changed.", "Uninstall complete"); }
            catch (Exception ex) { Log.Write("Uninstall failed: " + ex); MessageBox.Show(this, "Uninstall failed.\n\n" + ex.Message, "Uninstall failed", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { Busy(false, null); }
        }

        /// <summary>
        /// Removes installed files, restores the backed-up originals, deletes the launcher's gate
        /// and config files from the runtime folder, and clears the install fields in config. Save
        /// folders are not touched.
        /// </summary>
        private void UninstallPayload()
        {
            // The recorded install folder wins over the currently detected one, so the files come
            // off the folder they were written to.
            string targetRoot = string.IsNullOrWhiteSpace(config.InstalledWin64) ? win64 : config.InstalledWin64;
            if (string.IsNullOrWhiteSpace(targetRoot)) throw new InvalidOperationException("Previous install path is unknown.");
            if (System.IO.File.Exists(Paths.InstalledFiles))
            {
                string[] files = System.IO.File.ReadAllLines(Paths.InstalledFiles);
                // Files are deleted longest relative path first. Each deletion is caught on its
                // own, so a locked file is skipped and the rest are still removed.
                Array.Sort(files, delegate(string a, string b) { return b.Length.CompareTo(a.Length); });
                foreach (string relative in files)
                {
                    try
                    {
                        string path = System.IO.Path.Combine(targetRoot, relative);
                        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                    }
                    catch { }
                }
            }
            // Restoring runs after the deletions, so a payload file that replaced an original ends
            // up as the original again.
            if (System.IO.Directory.Exists(Paths.Original))
            {
                foreach (string original in System.IO.Directory.GetFiles(Paths.Original, "*", System.IO.SearchOption.AllDirectories))
                {
                    string relative = original.Substring(Paths.Original.Length).TrimStart('\\', '/');
                    string destination = System.IO.Path.Combine(targetRoot, relative);
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
                    // Copy failures here are not caught, so they abort the uninstall before config
                    // is cleared and UninstallAsync shows the error.
                    System.IO.File.Copy(original, destination, true);
                }
            }
            // Only the gate, the fallback triggers and config.json are removed here. Files created
            // from autoload-trigger-names.txt are not in this list.
            string[] markers = new string[] { System.IO.Path.Combine(targetRoot, "SurrounDeadOnline", "phase5g.enable_once.txt"), System.IO.Path.Combine(targetRoot, "SurrounDeadOnline", "config.json"), System.IO.Path.Combine(targetRoot, "SurrounDeadOnline", "phase5g55.autoload_once.txt"), System.IO.Path.Combine(targetRoot, "SurrounDeadOnline", "phase5g55.auto_continue_once.txt"), System.IO.Path.Combine(targetRoot, "SurrounDeadOnline", "phase5g55.client_role.txt") };
            foreach (string marker in markers) { try { if (System.IO.File.Exists(marker)) System.IO.File.Delete(marker); } catch { } }
            // With both fields null, Installed() returns false, and the next Play installs again.
            config.InstalledVersion = null;
            config.InstalledWin64 = null;
            SaveConfig();
            Log.Write("Uninstall complete");
        }

        /// <summary>
        /// Reports whether the current token is in the Administrators role. Any error counts as not
        /// admin.
        /// </summary>
        private bool Admin()
        {
            try { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        /// <summary>
        /// Relaunches this executable through the "runas" verb with the given action and closes
        /// this window. The new instance then resumes the task from its Shown handler. A Win32
        /// error with native code 1223 shows no message; any other Win32 error shows a message and
        /// leaves this window open.
        /// </summary>
        private void Elevate(string argument)
        {
            try
            {
                // The name is saved first, so the elevated instance loads the current name from
                // the config file.
                SaveName();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = System.Windows.Forms.Application.ExecutablePath, Arguments = argument, UseShellExecute = true, Verb = "runas" });
                Close();
            }
            catch (System.ComponentModel.Win32Exception ex) { if (ex.NativeErrorCode != 1223) MessageBox.Show(this, "Administrator permission is required.\n\n" + ex.Message); }
        }

        /// <summary>
        /// Creates the log folder if needed, so the shell always has a folder to open.
        /// </summary>
        private void OpenLogs()
        {
            System.IO.Directory.CreateDirectory(Paths.Logs);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = Paths.Logs, UseShellExecute = true });
        }

        /// <summary>
        /// Shows the detected folder, or NOT FOUND, and whether Installed() passes. It overwrites
        /// any status message in stateLabel.
        /// </summary>
        private void UpdateUi()
        {
            pathLabel.Text = win64 == null ? "Steam game: NOT FOUND" : "Steam game: " + win64;
            pathLabel.ForeColor = win64 == null ? System.Drawing.Color.OrangeRed : System.Drawing.Color.Gainsboro;
            stateLabel.Text = Installed() ? "Launcher status: multiplayer alpha installed and ready" : "Launcher status: multiplayer alpha will install on Play";
            stateLabel.ForeColor = Installed() ? System.Drawing.Color.FromArgb(83, 214, 122) : System.Drawing.Color.Silver;
        }

        /// <summary>
        /// Enables or disables every action control together. Passing true with a message shows it
        /// in gold. Passing false calls UpdateUi, which replaces the status text with the installed
        /// state.
        /// </summary>
        private void Busy(bool busy, string message)
        {
            progress.Visible = busy;
            playButton.Enabled = !busy;
            repairButton.Enabled = !busy;
            steamButton.Enabled = !busy;
            logsButton.Enabled = !busy;
            uninstallButton.Enabled = !busy;
            nameBox.Enabled = !busy;
            if (busy && !string.IsNullOrWhiteSpace(message)) { stateLabel.Text = message; stateLabel.ForeColor = System.Drawing.Color.Gold; } else if (!busy) UpdateUi();
        }
    }
}
