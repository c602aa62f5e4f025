/*
 * Launches and stops a companion server executable that sits next to the application.
 * FindServerExe checks only the application base directory. Start kills every running process with
 * the server's name, launches a new one with output path, port and display name arguments, and
 * keeps its handle. Stop kills that handle and then sweeps by name again. Failures are logged and
 * reported as null or false instead of being thrown, and each Process passed to TryKill is
 * disposed.
 */
using System.Diagnostics;
using Serilog;

namespace ObdaRa.Internal;

internal class ThreeShapeServerProcess
{
    private const string ServerExeName = "Taltetra3ShapeProduceServer.exe";
    /// <summary>
    /// Process names leave out the .exe extension, so this must match ServerExeName without it.
    /// </summary>
    private const string ServerProcessName = "Taltetra3ShapeProduceServer";
    private const string DisplayName = "DentalCAM9";

    private static readonly ILogger Logger = Log.ForContext<ThreeShapeServerProcess>();

    private Process _process;

    internal static string FindServerExe()
    {
        try
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var path = Path.Combine(dir, ServerExeName);
            return File.Exists(path) ? path : null;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error locating {ServerExeName}", ServerExeName);
            return null;
        }
    }

    internal bool Start(string serverExePath, string outputPath, int port)
    {
        // Clearing by name first means a server left over from an earlier run, or started by other
        // code, cannot keep holding the port.
        KillAll();

        try
        {
            // Only the output path comes from outside, so only it goes through QuoteArgument; the
            // display name is a constant and is quoted inline.
            var arguments = $"--output-path {QuoteArgument(outputPath)} --port {port} --display-name \"{DisplayName}\"";

            var startInfo = new ProcessStartInfo
            {
                FileName = serverExePath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(serverExePath)
            };

            // The old handle is released before it is replaced, so it does not linger across
            // restarts.
            _process?.Dispose();
            _process = null;
            _process = Process.Start(startInfo);

            if (_process == null)
            {
                Logger.Error("Process.Start returned null for {ServerExeName}", ServerExeName);
                return false;
            }

            Logger.Information("Started {ServerExeName} (PID {Pid}) with args: {Args}",
                ServerExeName, _process.Id, arguments);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to start {ServerExeName}", ServerExeName);
            return false;
        }
    }

    private static string QuoteArgument(string value)
    {
        // A null value becomes empty. Trailing backslashes are doubled so the closing quote is not
        // read as escaped: 'C:\out\' has one, giving "C:\out\\".
        var escaped = (value ?? string.Empty).Replace("\"", "\\\"");
        var trailingBackslashes = escaped.Length - escaped.TrimEnd('\\').Length;
        return "\"" + escaped + new string('\\', trailingBackslashes) + "\"";
    }

    internal void Stop()
    {
        if (_process != null)
        {
            TryKill(_process);
            _process = null;
        }
        // Runs even when no handle is tracked, so Stop also clears servers this instance never
        // started.
        KillAll();
    }

    private static void KillAll()
    {
        try
        {
            var processes = Process.GetProcessesByName(ServerProcessName);
            foreach (var proc in processes)
            {
                TryKill(proc);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error enumerating {ServerProcessName} processes", ServerProcessName);
        }
    }

    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                // Waits at most 3000 ms; a timeout is only logged and the kill is not retried.
                if (process.WaitForExit(3000))
                {
                    Logger.Information("Killed {ServerProcessName} (PID {Pid})",
                        ServerProcessName, process.Id);
                }
                else
                {
                    Logger.Warning("Process {ServerProcessName} (PID {Pid}) did not exit within timeout after Kill()",
                        ServerProcessName, process.Id);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not kill {ServerProcessName} (PID {Pid})",
                ServerProcessName, process.Id);
        }
        finally
        {
            // Every Process is disposed here, tracked handles included, so callers must not use it
            // afterwards.
            process.Dispose();
        }
    }
}
