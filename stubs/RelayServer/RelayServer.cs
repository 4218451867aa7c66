// Stand-in for the game's relay server, which is a host and not part of this repository. It serves,
// in memory and on 127.0.0.1 only, what the bridge (RunBridge, TryBestEffortLeave) and the
// launcher (RefreshServerAsync) call: /health, /api/join, /api/state, /api/players, /api/leave.
// Start: mono RelayServer.exe --port 27880
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace RelayServer
{
    internal static class Program
    {
        private const int MaxPlayers = 32;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Joined players by player id. Each holds its session token, name and last state.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object>> Players = new Dictionary<string, Dictionary<string, object>>();

        private static int Main(string[] args)
        {
            int port = 27880;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Relay server stand-in listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try { Handle(context); }
                catch (Exception ex)
                {
                    // A malformed request gets 400; a client that is already gone gets nothing.
                    Console.WriteLine(ex.Message);
                    try { Reply(context, 400, new Dictionary<string, object> { { "error", ex.Message } }); }
                    catch { }
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            string route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            if (route == "GET /health")
            {
                Reply(context, 200, new Dictionary<string, object> { { "onlinePlayers", Players.Count }, { "maxPlayers", MaxPlayers } });
                return;
            }
            Dictionary<string, object> body = null;
            if (context.Request.HttpMethod == "POST")
            {
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            }
            if (route == "POST /api/join")
            {
                // A player who joins again gets a new token, so the old one stops working.
                string playerId = Convert.ToString(body["playerId"]);
                string token = Guid.NewGuid().ToString("N");
                Players[playerId] = new Dictionary<string, object>
                {
                    { "token", token }, { "playerId", playerId }, { "displayName", Convert.ToString(body["displayName"]) },
                    { "x", 0.0 }, { "y", 0.0 }, { "z", 0.0 }, { "yaw", 0.0 }, { "map", "" }
                };
                Reply(context, 200, new Dictionary<string, object> { { "sessionToken", token }, { "noPvp", true } });
                return;
            }
            if (route != "POST /api/state" && route != "GET /api/players" && route != "POST /api/leave")
            {
                Reply(context, 404, new Dictionary<string, object> { { "error", "not found" } });
                return;
            }
            Dictionary<string, object> caller = null;
            string sessionToken = context.Request.Headers["X-Session-Token"];
            foreach (Dictionary<string, object> player in Players.Values)
                if (sessionToken != null && (string)player["token"] == sessionToken) caller = player;
            if (caller == null)
            {
                Reply(context, 401, new Dictionary<string, object> { { "error", "unknown session" } });
                return;
            }
            if (route == "POST /api/state")
            {
                foreach (string key in new[] { "x", "y", "z", "yaw" }) caller[key] = Convert.ToDouble(body[key]);
                caller["map"] = Convert.ToString(body["map"]);
            }
            else if (route == "POST /api/leave")
            {
                Players.Remove((string)caller["playerId"]);
            }
            else
            {
                List<object> others = new List<object>();
                foreach (Dictionary<string, object> player in Players.Values)
                {
                    if (player == caller) continue;
                    Dictionary<string, object> view = new Dictionary<string, object>(player);
                    view.Remove("token");
                    others.Add(view);
                }
                Reply(context, 200, new Dictionary<string, object> { { "players", others } });
                return;
            }
            Reply(context, 200, new Dictionary<string, object> { { "ok", true } });
        }

        private static void Reply(HttpListenerContext context, int status, object value)
        {
            byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(value));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
