// Stand-in for the outside library SNLogDotNet (not in the repository, served by no registry): a
// log that is written only in log mode, that is while the folder SNLog under My Documents exists.
using System;
using System.Diagnostics;
using System.IO;

namespace SNLogDotNet
{
    public static class SNLog
    {
        private static readonly object writeLock = new object();
        private static readonly string fileName = Process.GetCurrentProcess().ProcessName + ".log";

        private static string LogFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SNLog"); }
        }

        public static bool IsLogMode()
        {
            return Directory.Exists(LogFolder);
        }

        /// <summary>
        /// Appends the formatted line with a timestamp to the program's log file; does nothing
        /// outside log mode.
        /// </summary>
        public static void WriteLog(string format, params object[] args)
        {
            if (!IsLogMode())
            {
                return;
            }
            string line = string.Format("{0:yyyy/MM/dd HH:mm:ss.fff} {1}{2}",
                DateTime.Now, string.Format(format, args), Environment.NewLine);
            string path = Path.Combine(LogFolder, fileName);
            lock (writeLock)
            {
                File.AppendAllText(path, line);
            }
        }
    }
}
