/*
 * Runs the bridge executable as its own process against a relay process and works with it only
 * through files in a per-test root folder. The test keeps the heartbeat file's write time fresh,
 * writes the local state line, and reads the remote players file that the bridge writes. What the
 * bridge sends is checked from the view of a second player joined directly on the relay, because
 * /api/players leaves out the caller. Each test ends the bridge through the heartbeat and expects
 * exit code 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SurrounDeadOnline.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own root folder while
        /// sharing Harness's data folder.
        /// </summary>
        private readonly string root = Harness.Folder();
        private string Heartbeat { get { return Path.Combine(root, "game_heartbeat.txt"); } }
        private string State { get { return Path.Combine(root, "local_state.tsv"); } }

        private Process Start()
        {
            Harness.Reset();
            // playerId and displayName start empty, and the first test expects the bridge to write
            // back a playerId beginning with p_ and a non-empty name.
            File.WriteAllText(Path.Combine(Harness.AppData, "config.json"), Harness.Json.Serialize(new Dictionary<string, object> { { "serverUrl", Harness.RelayUrl }, { "playerId", "" }, { "displayName", "" } }));
            File.WriteAllText(Heartbeat, "");
            string exe = Path.Combine(Harness.Release, "Payload", "SurrounDeadOnline", "SurrounDeadOnlineBridge.exe");
            return Process.Start(new ProcessStartInfo(exe, "--root \"" + root + "\"") { UseShellExecute = false });
        }

        private void Beat()
        {
            // Passed as the step to WaitFor, this refreshes the heartbeat on every 100 ms poll, so
            // the bridge keeps running while a test waits.
            File.SetLastWriteTime(Heartbeat, DateTime.Now);
        }

        [Fact]
        public void BridgeRelaysThePlayerAndLeavesWhenTheHeartbeatStops()
        {
            using (Relay relay = new Relay())
            {
                // The tab in this name must come back as a space, giving a remote line of p_other,
                // Other Player, then 0 for x, y, z and yaw, the values a fresh join stores.
                string other = relay.Join("p_other", "Other\tPlayer");
                // The fields are x, y, z, yaw and map; the check below looks for x 10.5 and map
                // MapA in the other player's view.
                File.WriteAllText(State, "10.5\t20\t30\t90\tMapA\n");
                Process bridge = Start();
                string remote = Path.Combine(root, "remote_players.tsv");
                Assert.True(Harness.WaitFor(() => File.Exists(remote) && File.ReadAllText(remote).StartsWith("p_other\tOther Player\t0\t0\t0\t0\t"), Beat));

                var config = Harness.ReadJson(Path.Combine(Harness.AppData, "config.json"));
                Assert.StartsWith("p_", (string)config["playerId"]);
                Assert.NotEqual("", (string)config["displayName"]);
                Assert.True(Harness.WaitFor(() => relay.Players(other).Exists(p => (string)p["playerId"] == (string)config["playerId"] && Convert.ToDouble(p["x"]) == 10.5 && (string)p["map"] == "MapA"), Beat));

                // With the heartbeat gone, the bridge must exit with 0, remove its remote players
                // file and leave the relay.
                File.Delete(Heartbeat);
                Assert.True(bridge.WaitForExit(20000));
                Assert.Equal(0, bridge.ExitCode);
                Assert.False(File.Exists(remote));
                Assert.Empty(relay.Players(other));
            }
        }

        [Fact]
        public void BadStateLinesAreNotSentA401JoinsAgainAndAStaleHeartbeatEndsTheBridge()
        {
            Process bridge;
            Relay relay = new Relay();
            try
            {
                string other = relay.Join("p_other", "Other");
                bridge = Start();
                // Gives the bridge player's x as the other player sees it, or -1 until exactly one
                // player is listed; 0 means the bridge has joined but sent no state yet.
                Func<double> x = () => { var me = relay.Players(other); return me.Count == 1 ? Convert.ToDouble(me[0]["x"]) : -1; };
                Assert.True(Harness.WaitFor(() => x() == 0, Beat));
                // The first line has no map field and the second has abc for y; after about 1.5 s
                // of beats, x must still be 0.
                foreach (string bad in new[] { "1\t2\t3\t4\n", "1\tabc\t3\t4\tMapA\n" })
                {
                    File.WriteAllText(State, bad);
                    for (int i = 0; i < 10; i++) { Beat(); System.Threading.Thread.Sleep(150); }
                    Assert.Equal(0, x());
                }
                File.WriteAllText(State, "7\t8\t9\t10\tMapA\n");
                Assert.True(Harness.WaitFor(() => x() == 7, Beat));

                // The restarted relay knows no token, so the bridge's next call gets 401.
                relay.Dispose();
                relay = new Relay();
                other = relay.Join("p_other", "Other");
                // The new relay holds no players, so x reads 7 again only after the bridge has
                // joined anew and resent its state.
                Assert.True(Harness.WaitFor(() => x() == 7, Beat));
            }
            finally { relay.Dispose(); }

            // The relay is already stopped here, so exit code 0 shows that an 8 s old heartbeat
            // ends the bridge even when it cannot reach the relay.
            File.SetLastWriteTime(Heartbeat, DateTime.Now.AddSeconds(-8));
            Assert.True(bridge.WaitForExit(20000));
            Assert.Equal(0, bridge.ExitCode);
            Assert.Contains("Game heartbeat became stale", File.ReadAllText(Path.Combine(root, "bridge.log")));
        }
    }
}
