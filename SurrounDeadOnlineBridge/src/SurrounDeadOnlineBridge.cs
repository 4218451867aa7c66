/*
 * Runs as a background process beside the game, relaying the local player's position to an HTTP
 * relay server and writing other players' positions to a tab-separated file for the game to read.
 * Main allows one instance per Windows session through a named mutex, resolves the file paths,
 * empties the remote snapshot, and then blocks in RunBridge. That loop watches a heartbeat file,
 * joins the relay for a session token, posts local_state.tsv on each pass and polls the player
 * list every 250 ms. Static fields shared by the loop and ClearRemotePlayersAfterFailure decide
 * when a stale snapshot is emptied after failures. On exit the bridge sends a leave request and
 * deletes the snapshot.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace SurrounDeadOnlineBridge
{
    /// <summary>
    /// Carries the status and body of every response, error statuses included, so callers branch on
    /// StatusCode instead of catching exceptions.
    /// </summary>
    internal sealed class HttpResult
    {
        public int StatusCode;
        public string Body;
    }

    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static string rootPath;
        private static string configPath;
        private static string statePath;
        private static string remotePath;
        private static string heartbeatPath;
        private static string logPath;
        /// <summary>
        /// DateTime.MinValue means no players snapshot has succeeded yet, which makes
        /// ClearRemotePlayersAfterFailure skip its freshness window and clear at once.
        /// </summary>
        private static DateTime lastPlayersSnapshotUtc = DateTime.MinValue;
        /// <summary>
        /// Set once a failure has emptied the snapshot, so repeated failures write and log only
        /// once. It is reset by every successful snapshot.
        /// </summary>
        private static bool staleRemoteSnapshotCleared = false;
        private static readonly object LogSync = new object();
        /// <summary>
        /// Together with lastOccasionalAt, this is the de-duplication state for TryLogOccasionally.
        /// </summary>
        private static string lastOccasionalLog = string.Empty;
        private static DateTime lastOccasionalAt = DateTime.MinValue;
        /// <summary>
        /// With polls every 250 ms, 3.5 seconds is roughly 14 missed snapshots before remote
        /// players are removed.
        /// </summary>
        private const double SnapshotFailureClearSeconds = 3.5;

        [STAThread]
        private static int Main(string[] args)
        {
            bool createdNew = false;
            Mutex mutex = null;
            try
            {
                rootPath = ResolveRoot(args);
                Directory.CreateDirectory(rootPath);
                // The mutex is requested as initially owned. createdNew is false when another
                // process in the same session already holds the name, and this instance then exits
                // with 0.
                mutex = new Mutex(true, @"Local\SurrounDeadOnlineBridgeRuntime", out createdNew);
                if (!createdNew) return 0;

                // The config sits in per-user local application data rather than under the root,
                // so one identity is used whatever --root is given.
                string appDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SurrounDeadOnline");
                Directory.CreateDirectory(appDirectory);
                configPath = Path.Combine(appDirectory, "config.json");
                statePath = Path.Combine(rootPath, "local_state.tsv");
                remotePath = Path.Combine(rootPath, "remote_players.tsv");
                heartbeatPath = Path.Combine(rootPath, "game_heartbeat.txt");
                logPath = Path.Combine(rootPath, "bridge.log");

                // A leftover snapshot from an earlier crash must never be
                // interpreted as an active player by the next game session.
                AtomicWriteAllLines(remotePath, new string[0]);

                // Blocks until the game heartbeat goes stale or disappears. A missing config or
                // any other escaping exception ends up in the catch and gives exit code 1.
                RunBridge();
                return 0;
            }
            catch (Exception ex)
            {
                // If the failure came before logPath was set, TryLog swallows its own error and
                // the message is lost.
                TryLog("Fatal bridge error: " + ex.ToString());
                return 1;
            }
            finally
            {
                try
                {
                    // Removes the snapshot on every exit path. A second instance that quit early
                    // still has a null remotePath, so File.Exists is false and the running
                    // instance's file is left alone.
                    if (File.Exists(remotePath)) File.Delete(remotePath);
                }
                catch { }
                if (mutex != null)
                {
                    // Only the creating instance owns the mutex, so only it releases it before
                    // disposing.
                    try { if (createdNew) mutex.ReleaseMutex(); } catch { }
                    mutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Uses the executable's directory unless "--root &lt;dir&gt;" is passed. The last pair
        /// wins, and a trailing "--root" without a value is ignored. Trailing separators are
        /// trimmed, for example "D:\Game\" becomes "D:\Game".
        /// </summary>
        private static string ResolveRoot(string[] args)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "--root", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    root = args[++i];
                }
            }
            return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static void RunBridge()
        {
            if (!File.Exists(configPath)) throw new FileNotFoundException("Missing bridge config", configPath);
            Dictionary<string, object> config = ReadDictionary(configPath);
            string serverUrl = GetString(config, "serverUrl").TrimEnd('/');
            string playerId = GetString(config, "playerId");
            string displayName = GetString(config, "displayName");
            // An empty id is replaced by "p_" followed by 32 hex digits. Writing it back below
            // keeps that identity on later runs.
            if (string.IsNullOrWhiteSpace(playerId))
            {
                playerId = "p_" + Guid.NewGuid().ToString("N");
                config["playerId"] = playerId;
            }
            if (string.IsNullOrWhiteSpace(displayName))
            {
                // Falls back to the Windows user name, and to "Survivor" when that is blank.
                displayName = string.IsNullOrWhiteSpace(Environment.UserName) ? "Survivor" : Environment.UserName;
                config["displayName"] = displayName;
            }
            // Rewrites the whole config on every start, including any generated values.
            File.WriteAllText(configPath, Json.Serialize(config), new UTF8Encoding(false));

            TryLog("Managed bridge starting for " + displayName + " (" + playerId + ")");
            string sessionToken = null;
            bool gameObserved = false;
            DateTime nextPlayersAt = DateTime.MinValue;
            string lastError = string.Empty;

            try
            {
                while (true)
                {
                    DateTime now = DateTime.Now;
                    // The bridge may start before the game. A missing heartbeat is tolerated until
                    // it has been seen once; after that, a missing file or one last written more
                    // than 7 seconds ago ends the loop. Both times come from the local clock, so
                    // the comparison is consistent.
                    if (File.Exists(heartbeatPath))
                    {
                        gameObserved = true;
                        TimeSpan heartbeatAge = now - File.GetLastWriteTime(heartbeatPath);
                        if (heartbeatAge.TotalSeconds > 7)
                        {
                            TryLog("Game heartbeat became stale. Bridge exiting.");
                            break;
                        }
                    }
                    else if (gameObserved)
                    {
                        TryLog("Game heartbeat disappeared. Bridge exiting.");
                        break;
                    }

                    // There is no token at first, and a 401 from the state or players calls resets
                    // it to null, which forces a new join here.
                    if (string.IsNullOrEmpty(sessionToken))
                    {
                        try
                        {
                            var joinBody = new Dictionary<string, object> { { "playerId", playerId }, { "displayName", displayName } };
                            var response = SendJson("POST", serverUrl + "/api/join", Json.Serialize(joinBody), null, 5000);
                            // Non-2xx statuses are thrown so they share the catch path with
                            // network errors.
                            if (response.StatusCode < 200 || response.StatusCode >= 300) throw new InvalidOperationException("Join returned HTTP " + response.StatusCode);
                            var join = Json.Deserialize<Dictionary<string, object>>(response.Body);
                            sessionToken = GetString(join, "sessionToken");
                            if (string.IsNullOrWhiteSpace(sessionToken)) throw new InvalidOperationException("Join response contained no session token.");
                            TryLog("Connected. Server noPvp=" + GetString(join, "noPvp"));
                            lastError = string.Empty;
                        }
                        catch (Exception ex)
                        {
                            // Each distinct error message is logged once; lastError is reset only
                            // by a successful join.
                            if (!string.Equals(lastError, ex.Message, StringComparison.Ordinal))
                            {
                                TryLog("Join failed: " + ex.Message);
                                lastError = ex.Message;
                            }
                            // Not immediate, so a snapshot received less than 3.5 seconds ago
                            // survives a short relay outage.
                            ClearRemotePlayersAfterFailure("relay join unavailable", false);
                            Thread.Sleep(800);
                            // Skips the state and players steps until a join succeeds, retrying
                            // about every 800 ms.
                            continue;
                        }
                    }

                    // Send the newest local state every loop.
                    if (File.Exists(statePath))
                    {
                        try
                        {
                            // Expects x, y, z, yaw and map separated by tabs, with
                            // invariant-culture numbers, e.g. "1.5\t2\t-3\t90\tforest". Extra
                            // fields are ignored. Lines with fewer than five fields or unparsable
                            // numbers are skipped without logging.
                            string raw = File.ReadAllText(statePath).Trim();
                            string[] p = raw.Split('\t');
                            if (p.Length >= 5)
                            {
                                double x, y, z, yaw;
                                if (double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                                    double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) &&
                                    double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z) &&
                                    double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out yaw))
                                {
                                    var body = new Dictionary<string, object> { { "playerId", playerId }, { "x", x }, { "y", y }, { "z", z }, { "yaw", yaw }, { "map", p[4] } };
                                    var response = SendJson("POST", serverUrl + "/api/state", Json.Serialize(body), sessionToken, 3000);
                                    // Only a 401 is acted on here. Other failing statuses are
                                    // ignored, and the next pass sends fresher state anyway.
                                    if (response.StatusCode == 401)
                                    {
                                        sessionToken = null;
                                        ClearRemotePlayersAfterFailure("state session unauthorized", true);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Read errors, for example while the game is writing the file, land
                            // here along with network errors and are rate-limited.
                            TryLogOccasionally("State update failed: " + ex.Message);
                        }
                    }

                    // nextPlayersAt starts at MinValue, so the first pass with a token polls
                    // immediately.
                    if (!string.IsNullOrEmpty(sessionToken) && now >= nextPlayersAt)
                    {
                        try
                        {
                            string url = serverUrl + "/api/players?playerId=" + Uri.EscapeDataString(playerId);
                            var response = SendJson("GET", url, null, sessionToken, 3000);
                            if (response.StatusCode == 401)
                            {
                                sessionToken = null;
                                ClearRemotePlayersAfterFailure("players session unauthorized", true);
                            }
                            else if (response.StatusCode >= 200 && response.StatusCode < 300)
                            {
                                // Malformed JSON throws from WritePlayers and is handled by the
                                // catch below, which may clear the snapshot.
                                WritePlayers(response.Body);
                                lastPlayersSnapshotUtc = DateTime.UtcNow;
                                staleRemoteSnapshotCleared = false;
                            }
                            else
                            {
                                ClearRemotePlayersAfterFailure("players HTTP " + response.StatusCode, false);
                            }
                            // Any response, success or not, schedules the next poll 250 ms later.
                            // Exceptions back off for a full second instead.
                            nextPlayersAt = now.AddMilliseconds(250);
                        }
                        catch (Exception ex)
                        {
                            TryLogOccasionally("Players snapshot failed: " + ex.Message);
                            ClearRemotePlayersAfterFailure("players snapshot failed", false);
                            nextPlayersAt = now.AddSeconds(1);
                        }
                    }

                    Thread.Sleep(180);
                }
            }
            finally
            {
                // Runs on a normal break and on an escaping exception alike. The leave request is
                // skipped when no session token is held.
                TryBestEffortLeave(serverUrl, playerId, sessionToken);
                // Immediate, so the game sees no remote players even before Main deletes the file.
                ClearRemotePlayersAfterFailure("bridge shutdown", true);
            }
        }

        /// <summary>
        /// Logs when the message differs from the last one, or when 15 seconds have passed. The
        /// same error repeated every 180 ms is therefore written about once per 15 seconds, while
        /// alternating messages are each written every time.
        /// </summary>
        private static void TryLogOccasionally(string message)
        {
            if (!string.Equals(message, lastOccasionalLog, StringComparison.Ordinal) ||
                (DateTime.UtcNow - lastOccasionalAt).TotalSeconds >= 15)
            {
                lastOccasionalLog = message;
                lastOccasionalAt = DateTime.UtcNow;
                TryLog(message);
            }
        }

        /// <summary>
        /// Appends one UTC round-trip timestamped line under a lock. Any I/O failure is swallowed
        /// so logging can never stop the bridge.
        /// </summary>
        private static void TryLog(string message)
        {
            lock (LogSync)
            {
                try
                {
                    File.AppendAllText(logPath, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine, new UTF8Encoding(false));
                }
                catch { }
            }
        }

        /// <summary>
        /// A file containing the JSON literal null yields null and is rejected here. Malformed JSON
        /// throws from the serializer itself.
        /// </summary>
        private static Dictionary<string, object> ReadDictionary(string path)
        {
            var value = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            if (value == null) throw new InvalidDataException("Invalid JSON dictionary: " + path);
            return value;
        }

        /// <summary>
        /// Missing keys and null values become empty strings. Numbers and booleans are formatted
        /// with the invariant culture, so 1.5 stays "1.5" on any locale and true becomes "True".
        /// </summary>
        private static string GetString(IDictionary<string, object> dictionary, string key)
        {
            object value;
            if (dictionary == null || !dictionary.TryGetValue(key, out value) || value == null) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The session token, when present, goes in the X-Session-Token header. A null body, as for
        /// GET, sends no content. The timeout covers both getting the response and each stream read
        /// or write.
        /// </summary>
        private static HttpResult SendJson(string method, string url, string body, string sessionToken, int timeoutMs)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.UserAgent = "SurrounDeadOnlineBridge/0.7.1";
            request.Accept = "application/json";
            request.KeepAlive = true;
            if (!string.IsNullOrEmpty(sessionToken)) request.Headers["X-Session-Token"] = sessionToken;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return new HttpResult { StatusCode = (int)response.StatusCode, Body = reader.ReadToEnd() };
                }
            }
            catch (WebException ex)
            {
                // HTTP error statuses arrive as a WebException carrying a response. That response
                // is turned into an HttpResult so callers can see 401 or 404. Failures without any
                // response, such as timeouts or refused connections, are rethrown.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) throw;
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return new HttpResult { StatusCode = (int)response.StatusCode, Body = reader.ReadToEnd() };
                }
            }
        }

        /// <summary>
        /// Writes one line per player: playerId, name, x, y, z, yaw and map, separated by tabs.
        /// Entries that are not JSON objects are skipped, and a body without a "players" list
        /// produces an empty file, which clears all remote players.
        /// </summary>
        private static void WritePlayers(string body)
        {
            var data = Json.Deserialize<Dictionary<string, object>>(body);
            object playersObj;
            var lines = new List<string>();
            if (data != null && data.TryGetValue("players", out playersObj) && playersObj != null)
            {
                IEnumerable players = playersObj as IEnumerable;
                if (players != null)
                {
                    foreach (object item in players)
                    {
                        Dictionary<string, object> p = item as Dictionary<string, object>;
                        if (p == null) continue;
                        // Tabs and line breaks in the display name are replaced by spaces, so
                        // every record stays on one line with exactly seven fields.
                        string name = GetString(p, "displayName").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
                        lines.Add(string.Join("\t", new[] {
                            GetString(p, "playerId"), name, GetString(p, "x"), GetString(p, "y"), GetString(p, "z"), GetString(p, "yaw"), GetString(p, "map")
                        }));
                    }
                }
            }
            AtomicWriteAllLines(remotePath, lines.ToArray());
        }

        /// <summary>
        /// A non-immediate clear keeps the current snapshot while the last success is under 3.5
        /// seconds old. For example, with a success at t, a failure at t+1 s keeps it and a failure
        /// at t+4 s empties it.
        /// </summary>
        private static void ClearRemotePlayersAfterFailure(string reason, bool immediate)
        {
            DateTime now = DateTime.UtcNow;
            if (!immediate && lastPlayersSnapshotUtc != DateTime.MinValue)
            {
                // A successful snapshot normally arrives every 250 ms. Give the
                // game side a short freshness window before replacing the
                // snapshot with an empty file.
                if ((now - lastPlayersSnapshotUtc).TotalSeconds < SnapshotFailureClearSeconds)
                {
                    return;
                }
            }
            // Prevents a rewrite and a log entry on every failing pass. Because the flag is set
            // only after a successful write, a failed clear is retried on the next failure.
            if (staleRemoteSnapshotCleared) return;
            try
            {
                AtomicWriteAllLines(remotePath, new string[0]);
                staleRemoteSnapshotCleared = true;
                TryLog("Stale remote snapshot cleared: " + reason);
            }
            catch (Exception ex)
            {
                TryLogOccasionally("Could not clear stale remote snapshot: " + ex.Message);
            }
        }

        private static void TryBestEffortLeave(string serverUrl, string playerId, string sessionToken)
        {
            // Without a token the relay would reject the request, so nothing is sent.
            if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(playerId) ||
                string.IsNullOrWhiteSpace(sessionToken)) return;
            try
            {
                var body = new Dictionary<string, object> { { "playerId", playerId } };
                var response = SendJson("POST", serverUrl.TrimEnd('/') + "/api/leave",
                    Json.Serialize(body), sessionToken, 1500);
                if (response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    TryLog("Explicit relay leave accepted.");
                }
                else if (response.StatusCode != 404)
                {
                    TryLog("Explicit relay leave returned HTTP " + response.StatusCode + ".");
                }
            }
            catch (Exception ex)
            {
                TryLogOccasionally("Explicit relay leave failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes to "&lt;path&gt;.tmp" first, so the game never reads a half-written file. A
        /// leftover .tmp is simply overwritten.
        /// </summary>
        private static void AtomicWriteAllLines(string path, string[] lines)
        {
            string tmp = path + ".tmp";
            File.WriteAllLines(tmp, lines, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                try
                {
                    // File.Replace swaps the files in one step instead of
                    // deleting the destination before moving the new one in.
                    string old = path + ".old";
                    // Keeps a ".old" backup during the swap and then deletes it on a best-effort
                    // basis.
                    File.Replace(tmp, path, old, true);
                    try { if (File.Exists(old)) File.Delete(old); } catch { }
                }
                catch
                {
                    // If Replace fails, this fallback deletes and then moves, leaving a brief
                    // moment with no file. If the delete also failed, Move throws to the caller
                    // because the destination still exists.
                    try { File.Delete(path); } catch { }
                    File.Move(tmp, path);
                }
            }
            else
            {
                File.Move(tmp, path);
            }
        }
    }
}
