/*
 * Runs an external program and reports whether it ended with exit code 0. ShellWait waits for the
 * process by polling and pumps Windows Forms messages between checks, so a calling UI thread keeps
 * repainting while the program runs.
 */
using System.Runtime.InteropServices;

namespace DentalCAMSetup.Utils.Modules
{
    public static class modShell
    {
        private const int NORMAL_PRIORITY_CLASS = 0x20;
        private const int INFINITE = -1;
        private const int WAIT_TIMEOUT = 258;

        [StructLayout(LayoutKind.Sequential)]
        private struct STARTUPINFO
        {
            public int CB;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public short lpReserved2;
            public int hStdInput;
            public int hStdOutput;
            public int hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public int hProcess;
            public int hThread;
            public int dwProcessID;
            public int dwThreadID;
        }

        [DllImport("shell32.dll", EntryPoint = "ShellExecuteA")]
        private static extern int ShellExecute(int hwnd, string Operation, string FileName,
            string Parameters = "", string Directory = "",
            Microsoft.VisualBasic.AppWinStyle WindowStyle = Microsoft.VisualBasic.AppWinStyle.MinimizedFocus);

        [DllImport("kernel32", EntryPoint = "CreateProcessA")]
        private static extern int CreateProcess(string lpAppName, string lpCmdLine,
            int lpProcAttr, int lpThreadAttr, int lpInheritedHandle,
            int lpCreationFlags, int lpEnv, string lpCurDir,
            ref STARTUPINFO lpStartupInfo, ref PROCESS_INFORMATION lpProcessInfo);

        [DllImport("kernel32", EntryPoint = "WaitForSingleObject")]
        private static extern int WaitForSingleObject(int hHandle, int dwMilliseconds);

        [DllImport("kernel32", EntryPoint = "CloseHandle")]
        private static extern int CloseHandle(int hObject);

        /// <summary>
        /// Returns false if the process cannot be started, true only for exit code 0, and false for
        /// any other exit code.
        /// </summary>
        public static bool ShellWait(string appName, string cmdline,
                                     string workingDirectory, bool bShowApp = false)
        {
            var proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = appName;
            proc.StartInfo.Arguments = cmdline;
            proc.StartInfo.WorkingDirectory = workingDirectory;
            // The window is hidden unless bShowApp is set.
            proc.StartInfo.WindowStyle = bShowApp
                ? System.Diagnostics.ProcessWindowStyle.Normal
                : System.Diagnostics.ProcessWindowStyle.Hidden;
            // Any exception from Start counts as failure instead of propagating to the caller.
            try
            {
                proc.Start();
            }
            catch
            {
                return false;
            }
            // Waits in 10 ms steps with DoEvents in between. There is no timeout, so this returns
            // only once the process exits, and the UI may handle further events meanwhile.
            while (!proc.WaitForExit(10))
                System.Windows.Forms.Application.DoEvents();
            // The exit code is read before Close, which releases the process object.
            bool success = proc.ExitCode == 0;
            proc.Close();
            return success;
        }
    }
}
