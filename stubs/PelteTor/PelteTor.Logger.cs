// Replaces the workstation's library PelteTor.Logger (a stand-in): appends timestamped lines to
// Log/PelteTor.log under the program's folder.
using PelteTor.Common;

namespace PelteTor.Logger
{
    public static class Log
    {
        private static readonly object sync = new object();

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        private static void Write(string level, string message)
        {
            string dir = Path.Combine(mConfig.GetRootPath(), "Log");
            lock (sync)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "PelteTor.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
    }
}
