/*
 * Runs the launcher assembly as a separate dotnet process in a fresh temporary folder and checks
 * its two outcomes. Either it starts the named program, or it writes launch-errors.log into the
 * working folder, naming the program it could not start. The first test uses a shell script made
 * executable through Unix file modes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace DentalCAM.Tests.Launcher
{
    public class LauncherTests
    {
        /// <summary>
        /// Waits up to 30 seconds for the launcher to exit. It returns the path the error log would
        /// have; the file need not exist.
        /// </summary>
        private static string RunLauncher(string workingFolder, string program)
        {
            string launcher = Path.Combine(AppContext.BaseDirectory, "DentalCAM.Launcher.dll");
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingFolder, UseShellExecute = false };
            info.ArgumentList.Add(launcher);
            info.ArgumentList.Add(program);
            using (var process = Process.Start(info))
                process.WaitForExit(30000);
            return Path.Combine(workingFolder, "launch-errors.log");
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void StartsAnExistingProgram()
        {
            string folder = NewFolder();
            string script = Path.Combine(folder, "program.sh");
            // The script sleeps a second before writing its mark, so the mark can appear after the
            // launcher has exited. The loop below polls for it for up to about ten seconds (100 ×
            // 100 ms).
            File.WriteAllText(script, "#!/bin/sh\nsleep 1\ntouch started.mark\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            string log = RunLauncher(folder, "program.sh");

            string mark = Path.Combine(folder, "started.mark");
            for (int i = 0; i < 100 && !File.Exists(mark); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(mark));
            // A successful start must leave no error log behind.
            Assert.False(File.Exists(log));
        }

        [Fact]
        public void LogsAnErrorForAMissingProgram()
        {
            string folder = NewFolder();

            string log = RunLauncher(folder, "missing-program.exe");

            string text = File.ReadAllText(log);
            Assert.Contains("ERROR", text);
            Assert.Contains("missing-program.exe", text);
        }
    }
}
