/*
 * Starts the launcher window with the first command-line argument after enabling TLS 1.0 to 1.2
 * for web requests, then logs and shows any exception that escapes the window.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace SurrounDeadOnlineLauncher
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With no arguments, the window gets an empty string rather than null.
            string arg = (args != null && args.Length > 0) ? args[0] : "";
            try
            {
                Application.Run(new MainForm(arg));
            }
            catch (Exception ex)
            {
                Log.Write("Fatal: " + ex);
                MessageBox.Show("Launcher error.\n\n" + ex.Message + "\n\nLog: " + Paths.Log, "Launcher error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
