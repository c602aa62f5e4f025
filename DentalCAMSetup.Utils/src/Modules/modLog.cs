using System;
using System.IO;

namespace DentalCAMSetup.Utils.Modules
{
    /// <summary>
    /// The setup's log. The finalizing step deletes it, so it stays only after a failed install.
    /// </summary>
    public static class modLog
    {
        public static string LogFilePath = Path.Combine(Path.GetTempPath(), "DentalCAMSetup.log");

        public static void LogMessage(string message)
        {
            File.AppendAllText(LogFilePath, $"[{DateTime.Now}] {message}\r\n");
        }

        public static void LogError(Exception e, string message)
        {
            File.AppendAllText(LogFilePath, $"[{DateTime.Now}] ERROR ({message}): '{e.Message}'\r\n{e.StackTrace}\r\n");
        }
    }
}
