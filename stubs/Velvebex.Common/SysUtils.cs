// Stand-in for SysUtils of the maker's common library Velvebex.Common, which is not available here.
using System;
using System.IO;

namespace Velvebex.Common
{
    public static class SysUtils
    {
        private static readonly object logLock = new object();

        /// <summary>Appends a timestamped line to server.log beside the program.</summary>
        public static void WriteLog(string message)
        {
            Append("server.log", message);
        }

        /// <summary>Appends a timestamped line to webapp.log beside the program.</summary>
        public static void WriteWebAppLog(string message)
        {
            Append("webapp.log", message);
        }

        private static void Append(string fileName, string message)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, message, Environment.NewLine);
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName), line);
            }
        }
    }
}
