using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Serializes tool-path calculations through a named semaphore with a count of one, so only one
    /// calculation holds it at a time.
    /// </summary>
    public static class ToolPathCalculationModule
    {
        static ToolPathCalculationModule()
        {
            // The name carries this process's id, so each process opens or creates its own
            // semaphore rather than one shared by every instance on the machine.
            string semaphoreName = "Global\\dentalCAMTPC" + Process.GetCurrentProcess().Id.ToString();

            if (Main.IsAlreadyRunning()) // DentalCAM is running, this is all-in-one
            {
                try // Open an existing semaphore
                {
                    semaphore = Semaphore.OpenExisting(semaphoreName);
                }
                catch
                {
                    // Falls back to creating the semaphore when opening fails, for example because
                    // none with this name exists yet.
                    semaphore = new Semaphore(1, 1, semaphoreName);
                }
            }
            else // DentalCAM is not running, this is standalone TPC or TPC as a separate process
            {
                semaphore = new Semaphore(1, 1, semaphoreName);
            }
        }

        /// <summary>
        /// Blocks until the running calculation releases the semaphore; callers take it here before
        /// starting a calculation.
        /// </summary>
        public static void WaitForCalculation()
        {
            semaphore.WaitOne();
        }

        public static void StartCalculation(string dir, ILicenseService licenseService)
        {
            // Resets the progress file in the job folder to zero before either path runs.
            Mill.SaveProgress(0, Path.Combine(dir, "CAMprog.txt"));
            // Neither internal nor already automatic: hand the job to a child process and return
            // without computing here.
            if (!CheckIsCalculatingInternally() && GlobalV.AutoCalc == 0)
            {
                Transfer.WriteJobProgress(1);

                // Create TPC protocol file for the current process
                Minidiator.Send("CalculationTabViewModelCreateNewJob", dir);
                // Make sure to clear the TPC protocol view of any previous calculation
                Minidiator.Send("CalculationTabHaltRefresh", null);

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = Process.GetCurrentProcess().MainModule.FileName,
                    ArgumentList = { "-autoCalc:" + dir, "-autoCalcID:2" },
                    CreateNoWindow = true,
                    UseShellExecute = false

                };
                Process p = new Process
                {
                    StartInfo = psi,
                };
                // Kept in a global so the running child process can be reached later; cleared
                // after the calculation ends.
                GlobalV.currentTPCProcess = p;
                p.Start();

                Minidiator.Send("MainUpdateIsNestingHitTestVisible", false);
                return;
            }

            // Browze the Nesting in case StartCalculation is called directly by DentalCAM
            // DentalCAM must not load (browze) a Nesting at the time, hence do not call StartCalculation directly

            MP calcMP = null;
            try
            {
                // Load the Nesting from dir to make sure the calculation is performed on the correct Nesting
                // In a test environment (DentalCAM is running on the same machine as the calculation), the Nesting is already browzed
                if (!CheckIsCalculatingInternally())
                {
                    Nesting.LoadBlank(dir + "\\Blank\\", (int)eNestingTool.None, (int)eBlankState.Valid, (int)eMachineTool.None, false, null, false, null);
                }
                // Marks this process as calculating, so a nested call does not spawn another child
                // process.
                GlobalV.AutoCalc = 2;

                // Set MP for calculation
                GlobalV.Mp.SetCNCFolder(dir);
                Material.DefineMaterialSetValues();
                GlobalV.Mp.SetCalculationMachine(OEM.Instance.GetSeriesIndex(Nesting.GetBlank().MachineType));

                // Copy CalcMP because RunToolPathCalculation can run concurrently with dentalcam, that leads to set MP changes.
                calcMP = GlobalV.Mp.DeepCopy();
            }
            catch (System.Exception ex)
            {
                Main.DCCP(dir, "Setup before calculation failed with Error: " + ex.ToString());
                ExceptionHandler.TraceException(ex);
            }

            // Runs even when setup failed; calcMP is then null, MillFunc throws, and the error
            // lands in the job log while the cleanup below still runs.
            RunToolPathCalculation(dir, calcMP, licenseService);
        }

        private static void RunToolPathCalculation(string dir, MP calcMP, ILicenseService licenseService)
        {
            try
            {
                Mill.MillFunc(calcMP, licenseService);
                // Logs to the copied settings' CNC folder, which setup set to dir.
                Main.DCCP(calcMP.GetCNCFolder(0), "End of Mill");
            }
            catch (System.Exception ex)
            {
                Main.DCCP(dir, string.Format("End of Mill Exit With Error: {0}", ex));
                ExceptionHandler.TraceException(ex);
            }

            try
            {
                Transfer.ClearFolder(MW_DataGen.GetMWDir());
                Transfer.WriteJobProgress(0);
                GlobalV.currentTPCProcess = null;

                // A standalone calculation process with no external UI and no debugger releases
                // the semaphore and exits here, so the code below never runs in that case.
                if (!CheckIsCalculatingInternally() && ExternUI.Instance.ExternUI_Type() == 0 && !Debugger.IsAttached)
                {
                    Minidiator.Send("DisposeAllSceneViewers", null);
                    semaphore.Release();
                    Environment.Exit(0);
                }

                GlobalV.AutoCalc = 0;
            }
            catch (System.Exception ex)
            {
                Main.DCCP(dir, string.Format("Reset after calculation failed with Error: {0}", ex));
                ExceptionHandler.TraceException(ex);
            }

            try
            {
                // Runs even when the reset above throws, so the semaphore is always released in a
                // process that keeps running.
                semaphore.Release();
            }
            catch (System.Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        public static int CheckCalculationProgress()
        {
            // Reports zero when the progress cannot be read.
            return Transfer.TryReadJobProgress(out int progress) ? progress : 0;
        }

        public static bool CheckIsCalculationInProgress()
        {
            return Transfer.TryReadJobProgress(out int progress) ? progress > 0 : false;
        }

        public static bool TryCheckIsCalculationInProgress(out bool isInProgress)
        {
            var result = Transfer.TryReadJobProgress(out int progress);
            // Set from progress even when the read fails; callers should check the return value
            // first.
            isInProgress = progress > 0;

            return result;
        }

        public static bool CheckIsJobReadyForCalculation(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return false;
            }

            try
            {
                using (var sr = IOStreamHelper.CreateReader(fileName))
                {
                    // Only dirs with -100 are ready
                    return Convert.ToDouble(sr.ReadLine()) == -100;
                }
            }
            catch
            {
                return false;
            }
        }

        private static bool CheckIsCalculatingInternally()
        {
            // Testing
            if (GlobalV.MyComputer == 1 && (ApplicationInfo.GetDentalCAMPath() + "\\").StartsWith("D:\\Checkouts\\DentalCAM\\_mw codeexport\\DentalCAM\\", StringComparison.Ordinal))
            {
                return true;
            }

            // Productive
            if (GlobalV.AutoCalc == 1)
            {
                return true;
            }

            return false;
        }

        private static Semaphore semaphore;
        private static object LOCK = new object();
    }

    // Values for the Nesting.LoadBlank slots UCArchivIndex (archive 0), Skip3Dworld (0: the calculation loads the 3D world) and SkipSetReg (0).
    public enum eNestingTool { None = 0 }
    public enum eBlankState { Valid = 0 }
    public enum eMachineTool { None = 0 }
}
