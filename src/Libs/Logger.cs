using System;
using System.IO;
using System.Text;

namespace Quavilia.Libs
{
    /// <summary>
    /// The launcher's log: one file a day under the app folder's Log directory, the folder
    /// Settings' "open logs" shows. It is called from catch blocks, crash handlers, pool threads
    /// and the AssemblyResolve handler, so it locks, touches only the BCL and never throws.
    /// </summary>
    public static class Logger
    {
        private static readonly object _gate = new object();

        public static string LogDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");

        public static void Debug(string msg) => Write("DEBUG", msg, null);
        public static void Info(string msg) => Write("INFO", msg, null);
        public static void Warn(string msg, Exception ex = null) => Write("WARN", msg, ex);
        public static void Error(string msg, Exception ex) => Write("ERROR", msg, ex);

        private static void Write(string level, string msg, Exception ex)
        {
            try
            {
                var now = DateTime.Now;
                var line = new StringBuilder()
                    .Append(now.ToString("HH:mm:ss.fff")).Append(' ').Append(level).Append(' ').Append(msg);
                if (ex != null) line.Append(Environment.NewLine).Append(ex);
                line.Append(Environment.NewLine);
                lock (_gate)
                {
                    Directory.CreateDirectory(LogDir);
                    File.AppendAllText(Path.Combine(LogDir, $"launcher-{now:yyyy-MM-dd}.log"), line.ToString());
                }
            }
            catch { }
        }
    }
}
