/*
 * Runs external command-line tools for the CAM workflow and builds the names of the per-block
 * script, curve and part-definition files. ShellWait starts a hidden process with redirected
 * output. It can poll CheckExternalTPCancel while keeping the WPF dispatcher responsive, then
 * turns the tool's last output into a user message and a failure flag. CheckExternalTPCancel
 * treats marker files in the CNC folder, and for one external UI type in its original path, as
 * cancel requests, so other programs can cancel by creating or removing files.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;
using System.Windows;
using System.Linq;
using System.Windows.Threading;
using System.IO;

using Unclassified.TxLib;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module {
    public static class MW_Shell {
        [DllImport("kernel32", EntryPoint = "Sleep")]
        public static extern void apiSleep(int lngMilliSeconds);

        [StructLayout(LayoutKind.Sequential)]
        private struct STARTUPINFO {
            public int CB;
            public int dwFlags;
            public short wShowWindow;
        }

        /// <summary>
        /// These values match the Win32 constants of the same names.
        /// </summary>
        private const int NORMAL_PRIORITY_CLASS = 32;
        private const int INFINITE = -1;
        private const int WAIT_TIMEOUT = 258;

        /// <summary>
        /// Returns true only when the tool exits with a nonzero code and its output does not report
        /// fewer pins than expected. For example, exit code 1 with "Less than expected number of
        /// pins" returns false. Canceled runs and caught exceptions also return false.
        /// </summary>
        public static bool ShellWait(string appName, string cmdline, string workingDirectory, bool bShowApp = false, bool CheckCancelProcess = false, bool CopyLog= false, string LogS="", string LogD="", string dirCNCFolder = "", bool displayErrorMessage = false) {
            bool useAppError = false;
            bool canceled = false;

            // An empty folder argument falls back to CNC folder 0, which the cancel polling
            // watches.
            if (dirCNCFolder == "") {
                dirCNCFolder = GlobalV.Mp.GetCNCFolder(0, null);
            }
            // start process
            Process p = Process.Start(new ProcessStartInfo() {
                FileName = appName,
                Arguments = cmdline,
                WorkingDirectory = workingDirectory,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Both streams are drained from the start, so a tool that writes a lot of output
            // cannot stall on a full pipe.
            var outputTask = p.StandardOutput.ReadToEndAsync();
            var errorTask = p.StandardError.ReadToEndAsync();

            // nesting progress calc. for refresh main GUI
            try {
                // Starts at the OLE Automation base date, far in the past, so the first log-copy
                // check always copies.
                DateTime dt = DateTime.FromOADate(0);
                if (CheckCancelProcess) {
                    while (!p.HasExited) {
                        // Runs an empty action at Background priority so queued UI work is
                        // processed while this thread polls.
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                        // Cancel codes 1 and 2 both end the wait.
                        if (CheckExternalTPCancel(dirCNCFolder) > 0) {
                            canceled = true;
                            break;
                        }
                        if (CopyLog) {
                            TimeSpan ts = DateTime.Now - dt;
                            // 1/30 of a minute is two seconds, so the log is copied at most every
                            // two seconds.
                            if (ts.TotalMinutes > 1.0 / 30.0) {
                                Main.CopyF(LogS, LogD, true);
                                dt = DateTime.Now;
                            }
                        }
                    }
                }
                if (!canceled) {
                    // Blocks until the tool closes its output. Only the text after the last colon
                    // is kept, or all of it when there is none: "status: Cannot pack all polygons"
                    // becomes " Cannot pack all polygons".
                    string failureStr = outputTask.Result;
                    failureStr = failureStr.Substring(failureStr.LastIndexOf(":") + 1);
                    string errorStr = errorTask.Result;
                    p.WaitForExit();

                    bool expectedError = failureStr.Contains("Less than expected number of pins");
                    if(p.ExitCode != 0) {
                        string processName = appName.Substring(appName.LastIndexOf('\\') + 1);
                        string message = "Child process failed (exit code " + p.ExitCode + "): " + processName;
                        if(failureStr.Length > 0) {
                            message += "\nOutput:" + failureStr;
                        }
                        if(errorStr.Length > 0) {
                            message += "\nError output:" + errorStr;
                        }
                        ExceptionHandler.LogMessage(message);
                    }

                    // From here failureStr is the user message: empty for the success line, and a
                    // translated text otherwise. Output matching neither known phrase counts as
                    // failed positioning.
                    if (failureStr.Contains("Cannot pack all polygons")) {
                        failureStr = Tx.T("Too many STLs");
                    } else if (failureStr.Contains("nesting result written to")) {
                        failureStr = "";
                    } else {
                        failureStr = Tx.T("Automatic positioning not successful");
                    }
                    // Without polling nothing was copied yet, and dt is still the base date, so
                    // this copies once.
                    if (CopyLog && !CheckCancelProcess) {
                        TimeSpan ts = DateTime.Now - dt;
                        if (ts.TotalMinutes > 1.0 / 30.0) { Main.CopyF(LogS, LogD, true); }
                    }

                    // Notifies only on request, with a message, and when the current nesting
                    // material is not a block grinding strategy.
                    if (displayErrorMessage && !string.IsNullOrWhiteSpace(failureStr) 
                        && Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)) != ParameterAddresses.CAMStrategyType.BlockGrinding) {
                        Minidiator.Send("Properties.AddNotification", new GenericEventArgs(null, failureStr, Tx.T("AutoPositioning.Message.FailedTooManyObjects")));
                    }

                    useAppError = p.ExitCode != 0 && !expectedError;
                    return useAppError;
                }
            } catch (Exception ex) {
                ExceptionHandler.TraceException(ex);
            }
            // Reached only after a cancel or a caught exception; writes the stop marker into the
            // MW directory, then ends and releases the process.
            Main.Protocol("", MW_DataGen.GetMWDir() + "stop_stlpathcalc");
            if (!p.HasExited) {
                p.Kill();
            }
            p.Dispose();
            return useAppError;
        }

        public static Byte CallCircle(MP calcMP, Int16 b, ref Mill.MillFileSet[] DLs, float Zmat, ref int runningMillTime, Interfaces.ILicenseService licenseService) {
            CircleStrategy.CycleCalculation cycleCalculation = new CircleStrategy.CycleCalculation(b, DLs[b].WIndex, calcMP, DLs, Zmat);
            return cycleCalculation.Execute(ref runningMillTime, licenseService);
        }

        /// <summary>
        /// Single-run blocks get no run suffix; Bindex and Run each go through Format.fctAddZeros
        /// with 2.
        /// </summary>
        public static String GetScriptFileName(Int16 Bindex, Int16 Run, Int16 CountRuns) {
            string fileName;
            if (CountRuns == 1) {
                fileName = "Script_C" + Format.fctAddZeros(Bindex.ToString(), 2) + ".xml";
            } else {
                fileName = "Script_C" + Format.fctAddZeros(Bindex.ToString(), 2) + "_" + Format.fctAddZeros(Run.ToString(), 2) + ".xml";
            }
            return fileName;
        }

        public static String GetCurveFileName(Int16 Bindex, Int16 Run, Int16 CountRuns) {
            string fileName;
            // Negative block indexes use a D prefix with the absolute value and no run suffix,
            // e.g. -3 gives Curves_D3.mwd.
            if (Bindex < 0) {
                fileName = "Curves_D" + Math.Abs(Bindex) + ".mwd";
            } else if (CountRuns == 1) {
                fileName = "Curves_C" + Format.fctAddZeros(Bindex.ToString(), 2) + ".mwd";
            } else {
                fileName = "Curves_C" + Format.fctAddZeros(Bindex.ToString(), 2) + "_" + Format.fctAddZeros(Run.ToString(), 2) + ".mwd";
            }
            return fileName;
        }

        public static String GetPartDefFileName(Int16 Bindex, Int16 Run, Int16 CountRuns) {
            string fileName;
            if (Bindex < 0) {
                fileName = "Partdef_D" + Math.Abs(Bindex) + ".xml";
            } else if (CountRuns == 1) {
                fileName = "Partdef_C" + Format.fctAddZeros(Bindex.ToString(), 2) + ".xml";
            } else {
                fileName = "Partdef_C" + Format.fctAddZeros(Bindex.ToString(), 2) + "_" + Format.fctAddZeros(Run.ToString(), 2) + ".xml";
            }
            return fileName;
        }
        /// <summary>
        /// Returns 0 for no cancel and 1 when Protokoll.txt is missing. It returns 2 when, for
        /// external UI type 2, a stop_stlpathcalc marker exists under the original path or its
        /// Reco_1 subfolder.
        /// </summary>
        public static Byte CheckExternalTPCancel(string dirCNCFolder) {
            Byte cancelFlag = 0;
            try {
                if (!File.Exists(dirCNCFolder + "\\Protokoll.txt")) {
                    cancelFlag = 1;
                }
                // When both protocol files exist, the check ends with 0 without looking at
                // external markers.
                if (cancelFlag == 0 && File.Exists(dirCNCFolder + "\\MillProt.txt")) {
                    return cancelFlag;
                }
                if (ExternUI.Instance.ExternUI_Type() == 2) {
                    if (cancelFlag == 1) {
                        Main.Protocol("Canceled by User", ExternUI.Instance.ExternUI_OriginalFilePath() + "\\stop_stlpathcalc");
                    } else {
                        if (ExternUI.Instance.ExternUI_OriginalFilePath() != "") {
                            if (File.Exists(ExternUI.Instance.ExternUI_OriginalFilePath() + "\\stop_stlpathcalc") || File.Exists(ExternUI.Instance.ExternUI_OriginalFilePath() + "\\Reco_1\\stop_stlpathcalc")) {
                                cancelFlag = 2;
                                // The flag is set before the delete, so if Directory.Delete
                                // throws, the catch still lets 2 be returned.
                                Directory.Delete(dirCNCFolder);
                                return cancelFlag;
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                ExceptionHandler.TraceException(ex);
            }
            return cancelFlag;
        }
    }
}
