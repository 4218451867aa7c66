using System;
using System.IO;
using System.Reflection;

namespace SurrounDeadOnline.Tests
{
    /// <summary>
    /// Shared setup: a scratch data folder set before the launcher's Paths is first touched, and
    /// reflection on MainForm's private members.
    /// </summary>
    internal static class Harness
    {
        public static readonly string Scratch = Path.Combine(Path.GetTempPath(), "sdo-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Data = Path.Combine(Scratch, "data");

        /// <summary>
        /// The folder of the running xunit.console.exe, which the launcher reads as its release
        /// folder; the test build copies the launcher's release folder here.
        /// </summary>
        public static readonly string Release = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

        static Harness()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        }

        /// <summary>
        /// A new MainForm over an empty data folder.
        /// </summary>
        public static SurrounDeadOnlineLauncher.MainForm NewForm()
        {
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            Directory.CreateDirectory(Data);
            return new SurrounDeadOnlineLauncher.MainForm("");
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
    }
}
