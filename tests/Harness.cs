using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace SurrounDeadOnline.Tests
{
    /// <summary>
    /// Shared setup: a scratch data folder and the relay address, both set before the launcher's
    /// Paths and MainForm are first touched, and reflection on MainForm's private members.
    /// </summary>
    internal static class Harness
    {
        public static readonly string Scratch = Path.Combine(Path.GetTempPath(), "sdo-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Data = Path.Combine(Scratch, "data");
        public static readonly string AppData = Path.Combine(Data, "SurrounDeadOnline");
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public static readonly int RelayPort = FreePort();
        public static readonly string RelayUrl = "http://127.0.0.1:" + RelayPort;

        /// <summary>
        /// The folder of the running xunit.console.exe, which the launcher reads as its release
        /// folder; the test build copies the launcher's release folder here.
        /// </summary>
        public static readonly string Release = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

        static Harness()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Environment.SetEnvironmentVariable("LAUNCHER_SERVER_URL", RelayUrl);
            // No message loop runs in the tests, so awaits in the launcher must not resume on a
            // WinForms context.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        }

        /// <summary>
        /// Empties the data folder.
        /// </summary>
        public static void Reset()
        {
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            Directory.CreateDirectory(AppData);
        }

        public static string Folder()
        {
            string folder = Path.Combine(Scratch, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A new MainForm over an empty data folder.
        /// </summary>
        public static SurrounDeadOnlineLauncher.MainForm NewForm()
        {
            Reset();
            return new SurrounDeadOnlineLauncher.MainForm("");
        }

        /// <summary>
        /// A copy of the stand-in Steam folder, made with the launcher's own CopyDir, with
        /// SteamPath in the registry pointing at steamRoot, or else at the copy.
        /// </summary>
        public static string SteamCopy(object form, string steamRoot = null)
        {
            string repo = Release;
            while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo);
            string steam = Path.Combine(Folder(), "Steam");
            Call(form, "CopyDir", Path.Combine(repo, "stubs", "Steam"), steam);
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
                key.SetValue("SteamPath", steamRoot ?? steam);
            return steam;
        }

        public static object Call(object target, string method, params object[] args)
        {
            try { return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public static Dictionary<string, object> ReadJson(string path)
        {
            return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        }

        /// <summary>
        /// Polls the condition every 100 ms for up to 20 s; each poll also runs the optional
        /// step, such as touching the game heartbeat.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, Action step = null)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; System.Threading.Thread.Sleep(100))
            {
                if (step != null) step();
                if (condition()) return true;
            }
            return false;
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// The relay server stand-in, run as its own process on Harness.RelayPort.
    /// </summary>
    internal sealed class Relay : IDisposable
    {
        private readonly Process process;

        public Relay()
        {
            string exe = Path.Combine(Harness.Release, "RelayServer.exe");
            process = Process.Start(new ProcessStartInfo(exe, "--port " + Harness.RelayPort) { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadLine();
        }

        public string Join(string playerId, string displayName)
        {
            var body = new Dictionary<string, object> { { "playerId", playerId }, { "displayName", displayName } };
            return (string)Harness.Json.Deserialize<Dictionary<string, object>>(Send("POST", "/api/join", body, null))["sessionToken"];
        }

        public List<Dictionary<string, object>> Players(string token)
        {
            var list = new List<Dictionary<string, object>>();
            var reply = Harness.Json.Deserialize<Dictionary<string, object>>(Send("GET", "/api/players?playerId=x", null, token));
            foreach (object player in (System.Collections.ArrayList)reply["players"]) list.Add((Dictionary<string, object>)player);
            return list;
        }

        private static string Send(string method, string path, object body, string token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Harness.RelayUrl + path);
            request.Method = method;
            if (token != null) request.Headers["X-Session-Token"] = token;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(Harness.Json.Serialize(body));
                using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
