/*
 * Starts a helper executable by its path relative to the current working directory, using either a
 * default name or the first command-line argument. Start failures, whether a null process or a
 * thrown exception, are appended with a timestamp to a log file in the working directory;
 * LogMessage has an empty body, so progress messages are not recorded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DentalCAM.Launcher
{
    class Program
    {
        const string DEFAULT_EXE_PATH = "DentalCAM.Helper.exe";
        const string LOG_FILE_PATH = "launch-errors.log";
        const LogLevel LOG_LEVEL = LogLevel.Error;

        static void Main(string[] args)
        {
            var currentDirectory = Directory.GetCurrentDirectory();
            string executablePath;
            if (args.Length == 0)
            {
                LogMessage($"No arguments given. Using default path ('{DEFAULT_EXE_PATH}')");
                executablePath = Path.Combine(currentDirectory, DEFAULT_EXE_PATH);
            }
            else
            {
                LogMessage($"Running with argument '{args[0]}'");
                // Only the first argument is used. Path.Combine drops the current directory when
                // args[0] is rooted, so "C:\tools\x.exe" is launched unchanged.
                executablePath = Path.Combine(currentDirectory, args[0]);
            }

            try
            {
                LogMessage($"Launching {executablePath}...");
                // With shell execution, Process.Start can return null when no new process is
                // started, which is why the null case is handled separately.
                var process = System.Diagnostics.Process.Start(new ProcessStartInfo(executablePath) { UseShellExecute = true });
                if (process == null)
                {
                    LogError($"Failed to launch '{executablePath}'.");
                }
                else
                {
                    LogMessage($"Successfully launched process '{process.ProcessName}'.");
                }
            }
            catch (Exception e)
            {
                LogError(e, $"while launching '{executablePath}'");
            }
        }

        static void LogMessage(string message)
        {
        }

        static void LogError(Exception e, string message = null)
        {
            var currentTime = DateTime.Now;
            var sb = new StringBuilder();
            sb.Append($"[{currentTime}] ERROR");
            if (message != null)
            {
                sb.Append(" (" + message + ")");
            }
            sb.Append(": '" + e.Message + "'\n" + e.StackTrace + "\n");
            // The relative path resolves against the current directory, and AppendAllText creates
            // the file if it does not exist.
            File.AppendAllText(LOG_FILE_PATH, sb.ToString());
        }

        static void LogError(string message)
        {
            var currentTime = DateTime.Now;
            var formattedMessage = $"[{currentTime}] ERROR: {message}\n";
            File.AppendAllText(LOG_FILE_PATH, formattedMessage);
        }

        private enum LogLevel
        {
            Info, Error, None
        }
    }
}
