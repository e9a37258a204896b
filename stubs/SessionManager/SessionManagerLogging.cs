// Stand-in for the torneTec Session Manager's logging (torneTec.SessionManager.SessionManagerLogging), which is not in
// this repository: it appends to the program's log file.
using System;
using System.IO;

namespace torneTec.SessionManager
{
    public static class SessionManagerLogging
    {
        private static readonly object LogLock = new object();

        /// <summary>
        /// Gets or sets the log file; the program points it at its own log.
        /// </summary>
        public static string LogFilePath { get; set; } = Path.Combine(Path.GetTempPath(), "torneTec", "SessionManager", "InstallationManager.log");

        /// <summary>
        /// Appends one line to the log; the program's own logger writes through here too.
        /// </summary>
        public static void Append(string kind, string message)
        {
            lock (LogLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, kind, message, Environment.NewLine));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public static void WriteInfoLogEntry(string message)
        {
            Append("Info", message);
        }

        public static void WriteErrorLogEntry(string message)
        {
            Append("Error", message);
        }

        public static void WriteExceptionLogEntry(bool isImportant, string message, Exception exception)
        {
            Append(isImportant ? "Error" : "Info", message + Environment.NewLine + exception);
        }
    }
}
