/*
 * Computes the NC program for one cycle of a job, using entry b of the mill file set array. The
 * constructor reads the cycle and work numbers from that entry, computes the progress share and,
 * for cycles with a work, loads the FB and picks two strategies by type name, each with a default.
 * Execute then clears the folders, runs stlpathcalc.exe once per counted run under a process-wide
 * lock, and passes post-processing and encryption to the processor. It then copies the results and
 * logs a segment line with calculation and estimated mill time. Mill.mGS and the GlobalV.S folder
 * counter are shared state that this class reads and writes.
 */
namespace DentalCAM.ViewModels.Module.CircleStrategy
{
    using System;
    using System.IO;
    using DentalCAM.ViewModels.Module;
    using DentalCAM.Utils;
    using DentalCAM.ViewModels.Interfaces;
    using ObdaRa.DTOs;
    using Material = DentalCAM.ViewModels.Module.Material;

    /// <summary>
    /// Class to handle calculations of circles.
    /// </summary>
    public class CycleCalculation 
    {
        /// <summary>
        /// The number of the cycle.
        /// </summary>
        protected short cycleNumber;

        /// <summary>
        /// The number of the NC work.
        /// </summary>
        private short workNumber;

        /// <summary>
        /// The NC work.
        /// </summary>
        private Work work;

        /// <summary>
        /// The cycle.
        /// </summary>
        private short b;

        /// <summary>
        /// Instance of the main MP properties.
        /// </summary>
        private MP calcMP;

        /// <summary>
        /// Z Material.
        /// </summary>
        private float Zmat;

        /// <summary>
        /// The length of the mill.
        /// </summary>
        private int MillLength;

        /// <summary>
        /// FB.
        /// </summary>
        private FB fB;


        /// <summary>
        /// Holds the current weighted progress after cycle calculation.
        /// </summary>
        private float _progress;

        /// <summary>
        /// The additional calcScript parameters from the individual cycle strategy.
        /// </summary>
        private CycleStrategy parameterStrategy;

        /// <summary>
        /// The Cycle type strategy processor.
        /// </summary>
        private CycleTypeStrategyProcessor cycleTypeStrategyProcessor;

        /// <summary>
        /// Initializes static members of the <see cref="CycleCalculation" /> class.
        /// </summary>
        static CycleCalculation()
        {
            // Fetches the shared stlpathcalc.exe lock once, when the type is first used; the same
            // instance is waited on and released around each stlpathcalc.exe run and around the
            // FT.stl update in SaveOutFiles.
            GlobalSemaphore.GetInstance(GlobalSemaphoreInstance.StlPathCalcExeLock);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CycleCalculation" /> class.
        /// </summary>
        internal CycleCalculation(short b, short WIndex, MP calcMP, Mill.MillFileSet[] DLs, float Zmat) 
        {
            // b must be a valid index into DLs; the cycle and work numbers of this calculation
            // both come from that entry.
            this.cycleNumber = DLs[b].BIndex;
            this.workNumber = DLs[b].WNr;
            this.b = b;
            // A WIndex of zero or less leaves work null.
            this.work = WIndex > 0 ? calcMP.SendWork(WIndex) : null;
            this.calcMP = calcMP;
            this.Zmat = Zmat;
            this.MillLength = DLs.Length;

            // Computed once here and written to CAMprog.txt only at the end of a successful
            // Execute.
            this._progress = CalculateWeightedProgress(DLs, b);

            // A work number of 0 leaves fB and both strategies null; Execute checks the same
            // condition before it uses them.
            if (this.workNumber > 0) 
            {
                this.fB = FP.SendFB(this.cycleNumber);
                this.parameterStrategy = new CycleStrategyDefault();
                // The type name is the full name of CycleStrategy with the cycle number appended,
                // so cycle 27 finds a type named like CycleStrategy27; when no such type is found,
                // the default without extra parameters stays.
                Type parameterStrategyType = Type.GetType(typeof(CycleStrategy).FullName + this.cycleNumber);
                if (parameterStrategyType != null)
                {
                    this.parameterStrategy = (CycleStrategy)Activator.CreateInstance(parameterStrategyType);
                }

                // The default runs stlpathcalc.exe and reposts; it is replaced only when a type
                // named after the FB's X_Typ exists.
                this.cycleTypeStrategyProcessor = new CycleTypeStrategyProcessor(new CycleTypeStrategyDefault());

                // For example, an X_Typ of 11 looks up a type named like CycleTypeStrategy11,
                // which skips stlpathcalc.exe and copies a prepared Grind file instead.
                Type cycleTypeStrategyType = Type.GetType(typeof(CycleTypeStrategy).FullName
                    + this.fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ));
                if (cycleTypeStrategyType != null)
                {
                    this.cycleTypeStrategyProcessor = new CycleTypeStrategyProcessor((CycleTypeStrategy)Activator.CreateInstance(cycleTypeStrategyType));
                }
            }
        }

        /// <summary>
        /// Determines the number of counterpass (PreMillM files) runs.
        /// </summary>
        /// <returns> Number of runs. </returns>
        private short GetCountRuns()
        {
            // One run unless one of the FB checks below says otherwise.
            short justShrinkerOconst = 1;

            // Reset before the checks, so a value left by an earlier cycle does not carry over;
            // only a multi-run S10_CAV_180 or S10_CAV_180_SK cycle sets it again.
            Mill.mGS.PassKonWNr = 0;

            // called multiple times -> shrinker machined in 2D and 3D
            if (Convert.ToDouble(this.fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 17)
            {
                // For example, a PreMillM length of 3 gives 2 runs; this branch returns early, so
                // PassKonWNr stays 0.
                justShrinkerOconst = (byte)(Mill.mGS.PreMillM.Length - 1);
                return justShrinkerOconst;
            }

            // Requires fB, so this is only reached for cycles with a work number above 0.
            string fbname_check = this.fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString();

            // S10_CAV_180 counts only when the indication type is not 13, and S10_CAV_180_SK only
            // when it is 13.
            if (fbname_check == "S10_CAV_180"
                && Convert.ToDouble(this.work.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) != 13)
            {
                // Math.Round rounds halves to even, so an MKC_Runs of 2.5 gives 2 runs and 3.5
                // gives 4.
                justShrinkerOconst = (byte)Math.Round((double)Mill.mGS.MKC_Runs);
                if (justShrinkerOconst > 1)
                {
                    // Records which work is machined in several passes.
                    Mill.mGS.PassKonWNr = this.workNumber;
                }
            }
            else if (fbname_check == "S10_CAV_180_SK"
                && Convert.ToDouble(this.work.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 13)
            {
                // same run count as S10_CAV_180.
                justShrinkerOconst = (byte)Math.Round((double)Mill.mGS.MKC_Runs);
                if (justShrinkerOconst > 1)
                {
                    Mill.mGS.PassKonWNr = this.workNumber;
                }
            }

            // Any other FB name keeps the single run.
            return justShrinkerOconst;
        }

        /// <summary>
        /// Execute the whole Circle calculation procedure.
        /// </summary>
        /// <param name="runningMillTime"> The current estimated mill time. Pass an expression by reference.</param>
        /// <param name="licenseService"> The license service used to encrypt the NC output.</param>
        /// <returns> Returns an unsigned byte that represents the generation result. </returns>
        public byte Execute(ref int runningMillTime, ILicenseService licenseService)
        {
            // Result code: 1 for success or for a cycle without a work, 2 when stlpathcalc.exe
            // leaves an error file, and 0 on an external cancel or when post-processing fails.
            byte b;
            string CNCFolder = this.calcMP.GetCNCFolder();

            // Both times stay at their default when the work number is 0, so the logged
            // calculation time is 0 s.
            DateTime TEnde = new DateTime();
            DateTime TEnde2 = new DateTime();

            // A cycle without a work skips all folder work, path calculation and post-processing,
            // and only logs its segment.
            if (this.workNumber > 0)
            {
                // NC output
                Main.DCCP(CNCFolder, "Start Circel W" + this.workNumber + " B" + this.cycleNumber);

                // NC Output Folder
                string NCOutFolder = CNCFolder + "\\Output_W" + this.workNumber;
                if (!Directory.Exists(NCOutFolder))
                {
                    Directory.CreateDirectory(NCOutFolder);
                }

                // Calc Output Folder - no CNC output in MW Folder
                // select Folder
                short BCalcAuto = (short)(Convert.ToInt32(GlobalV.S[ParameterAddresses.HK.Set.MWoutFolCounter].GetVal()) + 1);
                // The counter cycles the output folder through Output1 to Output99; a stored 99
                // becomes 100 and wraps to 1.
                if (BCalcAuto > 99)
                {
                    BCalcAuto = 1;
                }

                string OutFolder = MW_DataGen.GetMWDir() + "Output" + BCalcAuto;
                // Stored back at once, so the next cycle uses the next folder.
                GlobalV.S[ParameterAddresses.HK.Set.MWoutFolCounter].SetValue(BCalcAuto);

                Main.DCCP(CNCFolder, "Outfolder: " + OutFolder);

                // create folder
                string InFolder = MW_DataGen.GetMWDir() + "Input";
                if (!Directory.Exists(OutFolder))
                {
                    Directory.CreateDirectory(OutFolder);
                }

                // delete old files etc
                Transfer.ClearFolder(OutFolder);

                // Deleted first, so the log copied after the run belongs to this calculation.
                Transfer.KillFile(MW_DataGen.GetMWDir() + "stlpathcalc.log");
                if (!Directory.Exists(MW_DataGen.GetMWDir() + "Output"))
                {
                    Directory.CreateDirectory(MW_DataGen.GetMWDir() + "Output");
                }

                // This shared Output folder is where SaveOutFiles later looks for sim.bin.
                Transfer.ClearFolder(MW_DataGen.GetMWDir() + "Output");

                // calc file start NC generation
                short runs = this.GetCountRuns();

                // Start of the timed part; the end is taken after all runs.
                TEnde = DateTime.Now;

                for (short runningRuns = 1; runningRuns <= runs; runningRuns++)
                {
                    // OnlySim 1 skips copying the mill files, so between runs only Sim.bin, FT.stl
                    // and the rest blank files are carried to the NC output folder.
                    if (runningRuns > 1)
                    {
                        /* Save Run 1 - Copy Output files back to NC Path with run indicator*/
                        CycleCalculation.SaveOutFiles(NCOutFolder, OutFolder, this.workNumber, this.cycleNumber, ref this.fB, 1);
                    }

                    // NC IN - prepare stlpathcalc.exe ------------------------------------------------------------------
                    string Script = MW_DataGen.GetMWDir() + "Input" + this.workNumber + "\\" + MW_Shell.GetScriptFileName(this.cycleNumber, runningRuns, runs);

                    string dopWrite = string.Empty;

                    // Only this UI type adds the writeapt variable to the command line.
                    if (ExternUI.Instance.ExternUI_Type() == 2)
                        dopWrite = " -variable:writeapt=1";

                    byte _ax5SimLimit = Convert.ToByte(GlobalV.S[ParameterAddresses.HK.Set.Ax5SimLimit].GetVal());
                    // The engine setting overrides the stored value and switches 3+2 posting off.
                    if (!EngineSets.EngineAllows5AxLimit())
                    {
                        _ax5SimLimit = 0;
                    }

                    // The stlpathcalc.exe script parameter is saved in the string below.
                    string StartPara = " -script:\"" + Script + "\" -part:\"" + InFolder + this.workNumber + "\\"
                    + MW_Shell.GetPartDefFileName(this.cycleNumber, runningRuns, runs) + "\" -outdir:\"" + OutFolder
                    + "\" -cpuCount:4 -cpuPerCycleCount:4 -mode:debug -variable:CacheEnable=0 -variable:3Plus2Posting="
                    + _ax5SimLimit + " -avoidTimeLimitForCalculation:1" + dopWrite + " -statsfilemode:2";

                    // The cycle strategy's extra parameters are appended directly after the last
                    // option.
                    StartPara += this.parameterStrategy.GetAdditionalScriptParameters();

                    // Records the complete command line for this cycle in the work's input folder.
                    using (StreamWriter o = IOStreamHelper.CreateWriter(MW_DataGen.GetMWDir() + "Input" + this.workNumber
                            + "\\Start_C" + Format.fctAddZeros(this.b.ToString(), 2) + ".txt"
                            , FileShare.None))
                    {
                        o.WriteLine("stlpathcalc.exe" + StartPara);
                    }

                    // stlpathcalc.exe  calculate NC Path
                    if (this.cycleTypeStrategyProcessor.ExecuteSTLCalcpath())
                    {
                        // Grinding materials with one of the two BG FB names use a different core
                        // folder for stlpathcalc.exe.
                        bool blisk_grind_strategy =
                        Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()) &&
                        (this.fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "S10_BG_180"
                        || this.fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "S10_BG_0");


                        Main.DCCP(CNCFolder, "Start PathCalc");
                        Main.DCCP(CNCFolder, "GetMWkernDir(G.MP.SendWork(DLs(b).Windex) W:" + this.workNumber.ToString() + " B:" + this.cycleNumber.ToString());
                        // Removes the stop marker that the failure branch below creates, so a
                        // stale one does not remain for this run.
                        Transfer.KillFile(MW_DataGen.GetMWDir() + "stop_stlpathcalc");
                        // Only one stlpathcalc.exe run may hold the lock at a time; it is released
                        // in finally, even when ShellWait throws.
                        GlobalSemaphore.GetInstance(GlobalSemaphoreInstance.StlPathCalcExeLock).WaitOne();
                        try
                        {
                            MW_Shell.ShellWait(MW_DataGen.GetMWCoreDir(blisk_grind_strategy) + "stlpathcalc.exe", StartPara, MW_DataGen.GetMWDir().Substring(0, MW_DataGen.GetMWDir().Length - 1), bShowApp: false, CheckCancelProcess: false, CopyLog: true, LogS: MW_DataGen.GetMWDir() + "stlpathcalc.log", LogD: NCOutFolder + "\\Log_C" + Format.fctAddZeros(this.cycleNumber.ToString(), 2) + ".log", CNCFolder, displayErrorMessage: false);
                        }
                        finally
                        {
                            GlobalSemaphore.GetInstance(GlobalSemaphoreInstance.StlPathCalcExeLock).Release();
                        }

                        // The error file is the only failure signal checked; on failure nothing is
                        // post-processed or saved.
                        if (File.Exists(MW_DataGen.GetMWDir() + "stlpathcalc.err"))
                        {
                            b = 2; // STL calculation failure
                            Transfer.AddCalculatedSegments("///calculation failure///", this.calcMP);
                            string stlName = this.work.GetParameter(ParameterAddresses.WorkConstants.Imp_STLFileName).ToString();
                            // Only the part after the last backslash is shown; with no backslash,
                            // LastIndexOf returns -1 and the whole name is used.
                            string message = Language.GEx("MainWindow.Calculation failure", new string[] { stlName.Substring(stlName.LastIndexOf(@"\") + 1) });
                            File.Create(MW_DataGen.GetMWDir() + "\\stop_stlpathcalc").Dispose();
                            // Progress is set to full and job progress to 0, so the calculation
                            // reads as ended.
                            Mill.SaveProgress(1, CNCFolder + "\\CAMprog.txt");
                            Transfer.WriteJobProgress(0);
                            IOStreamHelper.WriteAllText(ApplicationInfo.GetUserDataPath() + "\\.dentalCAMTPCerror.txt", message);
                            return b;
                        }

                        Main.DCCP(CNCFolder, "Finished PathCalc");
                        // A cancel ends with 0, even in the middle of several runs.
                        if (MW_Shell.CheckExternalTPCancel(CNCFolder) > 0)
                        {
                            return 0;
                        }

                        // Keeps this run's log in the current output folder, overwriting the one
                        // from the previous run.
                        Main.CopyF(MW_DataGen.GetMWDir() + "stlpathcalc.log", OutFolder + "\\Log_C" + Format.fctAddZeros(this.cycleNumber.ToString(), 2) + ".log", true);
                        MW_Shell.apiSleep(10);
                    }
                } 

                TEnde2 = DateTime.Now;
                Main.DCCP(CNCFolder, "Post NC");

                // The processor runs the strategy's post step and then encrypts the NC file in the
                // CNC folder either way; only the post step's result decides the return.
                if (!this.cycleTypeStrategyProcessor.Process(this.workNumber, this.cycleNumber, this.fB, CNCFolder, this.work, OutFolder, InFolder, this.Zmat, licenseService))
                {
                    return 0;
                }

                /* Save last Run */
                CycleCalculation.SaveOutFiles(NCOutFolder, OutFolder, this.workNumber, this.cycleNumber, ref this.fB);

                // Up to five delete attempts, 100 ms apart; the loop stops at the first one that
                // returns 1, and after five failures Execute goes on.
                for (int intWt = 1; intWt <= 5; intWt++)
                {
                    if (Transfer.KillFolder(OutFolder) == 1)
                        break;
                    MW_Shell.apiSleep(100);
                }

                if (MW_Shell.CheckExternalTPCancel(CNCFolder) > 0)
                {
                    return 0;
                }
            }

            // The OA date difference is in days, so the product below gives seconds; for example,
            // 90 s is 90/86400 days and logs "cT=90 s".
            TEnde = DateTime.FromOADate(TEnde2.ToOADate() - TEnde.ToOADate());
            // A cycle without a work logs a fixed estimate of 60000, reports any accumulated mill
            // time to the main process and resets it to 0.
            if (this.workNumber == 0)
            {
                Transfer.AddCalculatedSegments(Transfer.GetNCFileName(this.workNumber, this.cycleNumber) + "  " + DateTime.Now
                    + "  cT=" + Math.Round(TEnde.ToOADate() * 24 * 60 * 60) + " s"
                    + " EstimatedMillTime=" + "60000", this.calcMP);

                // Initiate calculation of runningMillTime
                if (runningMillTime != 0)
                {
                    InterProcessCommunication.NotifyMainProcess(runningMillTime.ToString());
                }

                runningMillTime = 0;
            }
            else
            {
                // A positive reference point is made zero-based (3 becomes 2); 0 stays 0.
                int referencePoint = Convert.ToInt32(calcMP.SendWork(this.workNumber).GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
                if (referencePoint > 0)
                {
                    referencePoint--;
                }

                ParameterAddresses.CAMStrategyType camStrategyType =
                    Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetBlank().GetShape(referencePoint).MaterialID));

                // The estimate is read from overall_stats.xml for the calculation machine, the
                // FB's X_Typ and the material's strategy type.
                string estimatedMillTime = XML.Instance.ReadExpectedMillTime(
                        MW_DataGen.GetMWDir() + "\\overall_stats.xml",
                        this.calcMP.GetCalculationMachine(),
                        Convert.ToInt32(this.fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)),
                        camStrategyType);

                Transfer.AddCalculatedSegments(Transfer.GetNCFileName(this.workNumber, this.cycleNumber) + "  " + DateTime.Now
                    + "  cT=" + Math.Round(TEnde.ToOADate() * 24 * 60 * 60) + " s"
                    + " EstimatedMillTime=" + estimatedMillTime, this.calcMP);

                // Integer division by 1000, so an estimate of 65400 adds 65; a non-numeric string
                // throws here.
                runningMillTime = runningMillTime + (Convert.ToInt32(estimatedMillTime) / 1000);
            }

            // An extra segment line is written only for entry 1 of an IOP material when exactly
            // one protection disk job exists.
            if (this.b == 1
                && Material.MaterialIsIOP(Nesting.GetMaterialID()) == 1
                && Mill.mGS.ProtDiskJobCount == 1)
            {
                Transfer.AddCalculatedSegments("JALRIVIO_FS_T" + EngineSets.GetEngineTyp() + ".txt  " + DateTime.Now
                    + "  cT=" + Math.Round(TEnde.ToOADate() * 24 * 60 * 60) + " s", this.calcMP);
            }

            Mill.SaveProgress(
                this._progress,
                this.calcMP.GetCNCFolder() + "\\CAMprog.txt");

            b = 1;

            return b;
        }

        /// <summary>
        /// Saves the output files during the NC calculation.
        /// </summary>
        private static void SaveOutFiles(string OutFolSupport, string OutFolder, short WNr, short BNr, ref FB fB, byte OnlySim = 0)
        {
            // Any exception is traced and rethrown, so Execute fails instead of returning a code.
            try
            {
                int i;
                string zFile;

                // The mill files are copied only on the final save; between runs, Execute passes
                // 1.
                if (OnlySim == 0)
                {
                    short BCounter;

                    // Copy Mill Files
                    string[] aFiles = Directory.GetFiles(OutFolder);
                    BCounter = 0;
                    for (i = 0; i <= aFiles.Length - 1; i++)
                    {
                        FileInfo file = new FileInfo(aFiles[i]);
                        // simulate_other.txt and .bat files are never copied.
                        if (file.Name != "simulate_other.txt" && file.Extension.ToLower() != ".bat")
                        {
                            if (file.Extension.ToLower() == ".bin")
                            {
                                zFile = file.Name;
                                // Each .bin other than Sim.bin is renamed from the cycle number,
                                // the FB name and a counter. For example, the second one of cycle
                                // 5 with FB name S10_CAV_180 becomes B05_S10_CAV_180_02.bin, and
                                // it is listed by relative path in _simulate_other.txt.
                                if (file.Name != "Sim.bin")
                                {
                                    BCounter += 1;
                                    zFile = "B" + Format.fctAddZeros(BNr.ToString(), 2) + "_"
                                       + fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName)?.ToString()
                                       + "_" + Format.fctAddZeros(BCounter.ToString(), 2) + ".bin";

                                    Transfer.ProtocolEntry(OutFolSupport + "\\_simulate_other.txt", @".\" + zFile);
                                }

                                // Sim.bin keeps its name; all copies overwrite.
                                File.Copy(file.FullName, OutFolSupport + "\\" + zFile, true);
                            }
                            else
                            {
                                File.Copy(file.FullName, OutFolSupport + "\\" + file.Name, true);
                            }
                        }
                    }
                }

                // Copy Sim Files
                zFile = MW_DataGen.GetMWDir() + "output\\sim.bin";
                // sim.bin comes from the shared Output folder and goes to both the support folder
                // and the work's input folder.
                if (File.Exists(zFile))
                {
                    File.Copy(zFile, @OutFolSupport + "\\Sim.bin", true);
                    File.Copy(zFile, @MW_DataGen.GetMWDir() + "Input" + WNr + "\\Sim.bin", true);
                }

                zFile = MW_DataGen.GetMWDir() + "Input" + WNr + "\\FT.stl";
                // Held while FT.stl is copied and optimized; no stlpathcalc.exe run can take the
                // lock during that time.
                GlobalSemaphore.GetInstance(GlobalSemaphoreInstance.StlPathCalcExeLock).WaitOne();
                try
                {
                    if (File.Exists(zFile))
                    {
                        // Runs only when the support folder has no FT.stl yet.
                        if (!File.Exists(OutFolSupport + "\\FT.stl"))
                        {
                            MW_MeshOptimation.OptiMesh(zFile, null, (float)0.13, "");
                        }

                        string destination = OutFolSupport + "\\FT.stl";
                        // The file is first copied to a temporary name and then replaced or moved,
                        // so the destination is swapped in one step rather than written part by
                        // part.
                        string tempFile = destination + ".tmp";
                        File.Copy(zFile, tempFile, true);
                        bool replaced = false;

                        // Five attempts, with a 50 ms pause before each retry; an IOException only
                        // leads to the next attempt.
                        for (int attempt = 0; attempt < 5 && !replaced; attempt++)
                        {
                            if (attempt > 0)
                            {
                                MW_Shell.apiSleep(50);
                            }

                            try
                            {
                                if (File.Exists(destination))
                                {
                                    File.Replace(tempFile, destination, null);
                                }
                                else
                                {
                                    File.Move(tempFile, destination);
                                }
                                replaced = true;
                            }
                            catch (IOException)
                            {
                            }
                        }

                        // After five failed attempts the temporary file is removed, if possible,
                        // and the old FT.stl stays.
                        if (!replaced)
                        {
                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch
                            {
                            }
                        }

                        // Writes a cycle-numbered copy with tolerance 0.2, then signals that
                        // FT.stl is ready; this also happens when the replacement failed.
                        MW_MeshOptimation.OptiMesh(zFile, OutFolSupport + "\\FT_" + Format.fctAddZeros(BNr.ToString(), 2) + ".stl", (float)0.2, "");
                        GlobalSignal.GetInstance(GlobalSignalInstance.MwFtStlReady).Set();
                    }
                }
                finally
                {
                    GlobalSemaphore.GetInstance(GlobalSemaphoreInstance.StlPathCalcExeLock).Release();
                }

                // Only the cycle set as BindexRegenerateRestblank saves the rest blank.
                if (BNr == Mill.mGS.BindexRegenerateRestblank)
                {
                    zFile = MW_DataGen.GetMWDir() + "Input" + WNr + "\\RestblankS.stl";
                    if (File.Exists(zFile))
                    {
                        // The target is the Input_W folder of this work beside the support folder,
                        // found by cutting its path after the last backslash.
                        File.Copy(zFile, OutFolSupport.Substring(0, OutFolSupport.LastIndexOf(@"\") + 1)
                            + "Input_W" + WNr + "\\RestblankS.stl", true);

                        // This copy overwrites an existing RestblankS.stl in the support folder.
                        File.Copy(zFile, @OutFolSupport + "\\RestblankS.stl", true);
                    }
                }
            }
            catch (Exception e1)
            {
                // A copy failure is traced and passed on, so the calculation ends as failed.
                ExceptionHandler.TraceException(e1);
                throw;
            }
        }

        /// <summary>
        /// Calculate the weighted progress for the current cycle.
        /// </summary>
        /// <param name="cycles">The array of cycles.</param>
        /// <param name="targetCycleIdx">The current cycle.</param>
        protected static float CalculateWeightedProgress(Mill.MillFileSet[] cycles, int targetCycleIdx)
        {
            // get the target toolchange index
            var targetTindex = cycles[targetCycleIdx].TIndex;

            // find the number of toolchanges in the complete job and the number of cycles for the current tool change
            int prev = -1;
            int totalToolChanges = 0;
            int cyclesForTargetTindex = 0;
            int currentCycleCount = 0;
            int cyclesDoneForTindex = 0;

            // find the number of cycles done
            for (int i = 1; i < cycles.Length; i++)
            {
                // Counts groups of consecutive entries with equal TIndex; index 0 is skipped by
                // the loop.
                if (cycles[i].TIndex != prev)
                {
                    totalToolChanges++;
                    prev = cycles[i].TIndex;
                }

                // cyclesForTargetTindex becomes the ordinal of the last group with the target
                // TIndex; the other two count its entries overall and those up to the target
                // index.
                if (cycles[i].TIndex == targetTindex)
                {
                    cyclesForTargetTindex = totalToolChanges;
                    currentCycleCount++;

                    if (i <= targetCycleIdx)
                    {
                        cyclesDoneForTindex++;
                    }
                }
            }

            // For example, TIndex values A, A, B, B at indices 1 to 4 with target index 3 give 2
            // groups, a target group ordinal of 2, 2 entries and 1 done: 1/2 + 1/2/2 = 0.75.
            var workProgress = ((cyclesForTargetTindex - 1.0f) / totalToolChanges)
                 + ((float)cyclesDoneForTindex / currentCycleCount / totalToolChanges);

            return workProgress;
        }
    }
}
