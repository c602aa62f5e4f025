/*
 * Prepares milling input data and drives the milling calculation for a list of file sets. MWcalc
 * walks the entries from index 1 and prepares each work number once. It records input and output
 * folders in the work's BD.json and runs MW_Shell.CallCircle for each entry, stopping further
 * calls after a cancel result. It also copies each work's FT.stl into the archive job folder, at
 * most once per 30 s during the loop and once more in the finally block. The helpers merge
 * drilling and drop STL facets into combined files, shift blank mesh vertices along a vector and
 * resolve the working directories. The methods share static state: InDir, the mwT folder name, the
 * running mill time, the named signal event and the file list delivered through the mediator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace DentalCAM.ViewModels.Module
{
    public static partial class MW_DataGen
    {
        /// <summary>
        /// Minimum gap between two FT.stl copies for the same work inside the MWcalc loop, compared
        /// against Unix millisecond timestamps; with 30000, a result that appears 12 s after the
        /// last copy is not copied until a later entry or the finally block.
        /// </summary>
        private const int FT_UPDATE_TIME_THRESHOLD = 30000; // [ms] 30 seconds -> 30 * 1000
        

        /// <summary>
        /// Base value that GetMW_GS multiplies by a blank scaling; for example, a scale of 2 gives
        /// 0.1.
        /// </summary>
        private const double MW_GS = 0.05;

        private const short DToolShaft = 3;

        public static byte NewPrepAlg = 0;

        public const short NewAx5Alg = 0;

        public const short UserSetGrindBar = 1;

        /// <summary>
        /// Passed by ref to every MW_Shell.CallCircle call, so whatever value one call leaves is
        /// seen by the next entry and by later MWcalc calls.
        /// </summary>
        private static int _runningMillTime = 0; // initialize default value, but will be overwritten later
        /// <summary>
        /// Holds the handle of the named, manual-reset event last opened in MWcalc; once Set, the
        /// event stays signalled until something resets it.
        /// </summary>
        public static EventWaitHandle signalEvent = null;

        /// <summary>
        /// Read by GetMWDir and changed only through SetMwtFolderName.
        /// </summary>
        private static string mwtFolderName = "mwT";

        public static string GetMWDir()
        {
            // The trailing backslash lets callers append "Input" plus a work number directly.
            return Path.Combine(ApplicationInfo.UserDataPath, mwtFolderName + @"\");
        }

        public static string GetMWCoreDir(bool useMwcFolder)
        {
            // Selects the mwc subfolder of the install path when requested, otherwise the mw
            // subfolder.
            if(useMwcFolder == true)
            {
                return Path.Combine(ApplicationInfo.GetDentalCAMPath(), @"mwc\");
            }
            return Path.Combine(ApplicationInfo.GetDentalCAMPath(), @"mw\");
        }

        public const short New5AxRough = 0;

        

        public static void SetMwtFolderName(string name)
        {
            // The suffix always goes after the fixed prefix, so repeated calls replace the
            // previous suffix instead of stacking them.
            mwtFolderName = "mwT" + name;
        }

        
        
        /// <summary>
        /// Reports as a byte (1 or 0) whether the material of the current nesting uses the grinding
        /// strategy.
        /// </summary>
        public static byte IsGrindBeta()
        {
            
            if(Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
                return 1;
            return 0;
        }

        /// <summary>
        /// Folder from which GenDrillCover reads the BD&lt;n&gt;.stl geometry and into which it
        /// writes the merged files; exposed through GetInDir_MW.
        /// </summary>
        private static string InDir;

        /// <summary>
        /// Replaced whenever the mediator delivers "MainFileNamesListUpdated"; the as-cast leaves
        /// it null if the payload is not a List&lt;string&gt;.
        /// </summary>
        private static List<string> _mainFileList;


        /// <summary>
        /// Runs once, on first use of the class, so the list stays null until a message arrives
        /// after that point.
        /// </summary>
        static MW_DataGen()
        {
            Mediator.Instance.Register("MainFileNamesListUpdated", OnFileListUpdated);
        }
        private static void OnFileListUpdated(object args)
        {
            _mainFileList = args as List<string>;
        }


        /// <summary>
        /// Counts the drillings on the given side and stores their 1-based numbers in BNr, leaving
        /// slot 0 unused. For example, with three drillings on sides 0, 1 and 1 and Side 1, it
        /// returns 2 and BNr holds {0, 2, 3}. For each drilling, the file path is sent to the
        /// mediator first and the side is read afterwards, so the two Sends must stay in this
        /// order.
        /// </summary>
        public static byte GetNumDrillings(ref Work W, byte Side, ref byte[] BNr, string dirCNCFolder = "")
        {
            byte u;
            u = 0;
            // Any array the caller passed in is discarded.
            BNr = new byte[1]; // Drillings actually starts at 1 (not 0)
            if(dirCNCFolder == "")
            {
                dirCNCFolder = GlobalV.Mp.GetCNCFolder(0);
            }
            // A missing or non-numeric parameter skips the loop, so the method returns 0 with BNr
            // of length 1.
            if (double.TryParse(W.GetParameter(WorkConstants.C_NumDrillings)?.ToString(), out _))// check for double instead of int, since drillings parameter is string
            {
                // The comparison uses a double, so a value such as 2.5 still processes drillings 1
                // and 2.
                for (short i = 1; i <= Convert.ToDouble(W.GetParameter(WorkConstants.C_NumDrillings)); i++)
                {
                    // Check File for Side
                    string fn = dirCNCFolder + @"\Blank\" + W.GetParameter(WorkConstants.Nest_WorkFolderName)?.ToString() + "\\BD" + i.ToString() + ".stl";
                    Mediator.Instance.Send("STLEditDrillingsCallCheckBohrZusatzinfo", fn);
                    if (Convert.ToByte(Mediator.Instance.Send("STLEditDrillingsGetSide")) == Side)
                    {
                        u = (byte)(u + 1);
                        // Grows the array by one slot per match, which keeps BNr[u] pointing at
                        // the newest entry.
                        Array.Resize(ref BNr, u + 1);
                        BNr[u] = (byte)i;
                    }
                }
            }
            return u;
        }

        /// <summary>
        /// Splits the facets of every BD&lt;i&gt;.stl by drilling side and sets a per-side cover
        /// flag when the mediator reports a lid for that drilling. Materials with the flip-side
        /// setting swap the sides. Side 0 facets are saved as BDbg1.stl and side 1 facets as
        /// BDbg0.stl. Side and lid data come from the CNC Blank folder path, while the geometry is
        /// read from InDir.
        /// </summary>
        private static void GenDrillCover(ref Work W, string dirCNCFolder)
        {
            tdFe[] TempFe;
            byte z; //zwischenspeicher
            byte j;

            // Cleared first so that a side without any lid drilling ends up with 0.
            Mill.mGS.mDrillCoverAddOn[0] = 0;
            Mill.mGS.mDrillCoverAddOn[1] = 0;

            // Slot 0 is a placeholder, matching the ReadSTL layout; a length above 1 therefore
            // means at least one facet was collected.
            tdFe[] Drillings0 = new tdFe[1];
            tdFe[] Drillings1 = new tdFe[1];


            if (double.TryParse(W.GetParameter(WorkConstants.C_NumDrillings)?.ToString(), out _)) // check for double instead of int, since drillings parameter is string
            {
                for (short i = 1; i <= Convert.ToDouble(W.GetParameter(WorkConstants.C_NumDrillings)); i++)
                {
                    // Check File for Side
                    string fn = dirCNCFolder + @"\Blank\" + W.GetParameter(WorkConstants.Nest_WorkFolderName)?.ToString() + "\\BD" + i.ToString() + ".stl";
                    Mediator.Instance.Send("STLEditDrillingsCallCheckBohrZusatzinfo", fn);

                    j = Convert.ToByte(Mediator.Instance.Send("STLEditDrillingsGetSide"));
                    z = Convert.ToByte(Mediator.Instance.Send("STLEditDrillingsGetZDdeckel"));

                    if(Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 1)
                    {
                        // The subtraction is done as an int, so 0 becomes 1 and 1 becomes 0.
                        j = (byte)Math.Abs(j - 1);
                    }

                    if (j == 0)
                    {
                        if (z == 1)
                        {
                            Mill.mGS.mDrillCoverAddOn[0] = 1;
                        }

                        TempFe = new tdFe[1];
                        MW_DataGen.ReadSTL(MW_DataGen.InDir + "BD" + i.ToString() + ".stl", out TempFe, out _, false);
                        // Starts at 1 to skip the placeholder slot that ReadSTL leaves at index 0.
                        for (short k = 1; k < TempFe.Length; k++)
                        {
                            Array.Resize(ref Drillings0, Drillings0.Length + 1);
                            Drillings0[Drillings0.Length - 1] = TempFe[k];
                        }

                    }
                    else
                    {
                        if (z == 1)
                        {
                            Mill.mGS.mDrillCoverAddOn[1] = 1;
                        }

                        TempFe = new tdFe[1];
                        MW_DataGen.ReadSTL(MW_DataGen.InDir + "BD" + i.ToString() + ".stl", out TempFe, out _, false);
                        for (short k = 1; k < TempFe.Length; k++)
                        {
                            Array.Resize(ref Drillings1, Drillings1.Length + 1);
                            Drillings1[Drillings1.Length - 1] = TempFe[k];
                        }
                    }
                }
            }

            // Without any facets nothing is written, so an existing file from an earlier run is
            // left as it is.
            if (Drillings0.Length > 1)
            {
                MW_DataGen.SaveFieldInFile(ref Drillings0, MW_DataGen.InDir + "BDbg1.stl", false);
            }

            if (Drillings1.Length > 1)
            {
                MW_DataGen.SaveFieldInFile(ref Drillings1, MW_DataGen.InDir + "BDbg0.stl", false);
            }
            
            Drillings0 = new tdFe[1];
            Drillings1 = new tdFe[1];
            TempFe = new tdFe[1];
        }

        /// <summary>
        /// Returns 1 when every entry has been processed. It returns 0 on an external cancel, when
        /// CallCircle returns 0, or on an exception. A CallCircle result of 2 only stops further
        /// CallCircle calls: data preparation still runs for later entries and the method still
        /// returns 1.
        /// </summary>
        public static byte MWcalc(ref MP calcMP, ref Mill.MillFileSet[] DLs, short Wcount, ref int[] WL, ILicenseService licenseService)
        {
            float NS;
            NS = 0;
            byte ret;
            ret = 0;
            // Indexed by work number, so each WNr gets data preparation only once; the Wcount + 1
            // size allows WNr values up to Wcount.
            byte[] PrvWNr = new byte[Wcount + 1];
            short i;
            string dirCNCFolder;

            dirCNCFolder = calcMP.GetCNCFolder(0);

            // Speicherzugriffnachlässigen (< 30s vergangen → überspringen)
            var pendingCopies = new Dictionary<short, (string sourceDir, string targetDir)>();
            // Per work index, the entry where the last timed FT copy happened and the last entry
            // that belongs to that work; the finally block uses the pair to decide whether a final
            // copy is still needed.
            var ftCopyBaseline = new Dictionary<short, (int lastAttemptedEntryIdx, int copyFromEntryIdx)>();
            // A value of -1 means not yet copied, which makes the first copy for a work happen
            // immediately.
            var lastFtCopyTicks = new Dictionary<short, long>();

            for (i = 1; i < DLs.Length; i++)
            {
                if (DLs[i].WIndex > 0)
                {
                    // Later entries with the same WIndex overwrite this value, so copyFromEntryIdx
                    // ends up as the last entry of that work.
                    ftCopyBaseline[DLs[i].WIndex] = (-1, i);
                    lastFtCopyTicks[DLs[i].WIndex] = -1;
                }
            }

            try
            {
                // Both blank flags are reset before any entry is calculated.
                Mill.mGS.BindexBlankManipulation = 0;
                Mill.mGS.BindexRegenerateRestblank = 0;
                bool calcCancelled = false;

                for (i = 1; i < DLs.Length; i++)
                {
                    if (DLs[i].BIndex > 0)   // BIndex == 0 -> not yet calculated, > 0 -> already calculated, < 0 -> not calculated since previous Work is final one
                    {

                        if (DLs[i].WNr > 0)
                        {
                            // This check runs before data preparation, so an external cancel
                            // returns 0 while the finally block still performs the final copies.
                            if (MW_Shell.CheckExternalTPCancel(calcMP.GetCNCFolder(0)) > 0)
                            {
                                return ret;
                            }

                            if (PrvWNr[DLs[i].WNr] == 0)
                            {
                                Main.DCCP(dirCNCFolder, "Start Dataprep");
                                Main.DCCP(dirCNCFolder, "AW: " + calcMP.CountWorks().ToString() + " W: " + DLs[i].WIndex.ToString());
                                // WNr and NS are passed by ref, so the values used by the copy
                                // below and by CallCircle are the ones this call leaves.
                                PrepData(calcMP.SendWork(DLs[i].WIndex), ref DLs[i].WNr, ref DLs, ref NS, calcMP, DLs[i].WIndex);

                                Main.DCCP(dirCNCFolder, "Dataprep finished");
                                // Mirrors the prepared input folder into the CNC folder as
                                // Input_W<WNr>.
                                DirectoryUtils.CopyDirectory(GetMWDir() + "Input" + DLs[i].WNr.ToString(), calcMP.GetCNCFolder(0) + "\\Input_W" + DLs[i].WNr.ToString());
                                PrvWNr[DLs[i].WNr] = 1;

                                Main.DCCP(dirCNCFolder, "Stored Data");
                                // BD.json sits in the parent of the work folder; its works array
                                // is zero-based, hence the WL value minus 1.
                                string subPath = new DirectoryInfo(calcMP.SendWork((short)WL[DLs[i].WNr]).WorkFolder).Parent.FullName;
                                var jsonData = JObject.Parse(IOStreamHelper.ReadAllText(subPath + @"\BD.json"));
                                var w = jsonData["works"][WL[DLs[i].WNr] - 1] as JObject;
                                // The folders are placed next to the parent folder: with subPath
                                // ...\Job\Blank and WNr 2, the output folder becomes
                                // ...\Job\Output_W2.
                                w["JobOutputFolder"] = subPath.Substring(0, subPath.LastIndexOf(@"\")) + @"\Output_W" + DLs[i].WNr.ToString();
                                w["JobInputFolder"] = subPath.Substring(0, subPath.LastIndexOf(@"\")) + @"\Input_W" + DLs[i].WNr.ToString();
                                string sAbsPath = Path.Combine(PathUtils.MakeAbsolutePath(GlobalV.S[HK.Set.ArchiveFolder].GetVal().ToString(), jsonData["currentCalculatedJobFolder"].ToString()), w["Nest_WorkFolderName"].ToString());
                                string targetInputDir = w["JobInputFolder"].ToString();
                                IOStreamHelper.WriteAllText(subPath + @"\BD.json", jsonData.ToString());
                    

                                // When a later work is calculated for the first time, the blank already holds data of the previous work.
                                // Set the signal the core process waits for, so it reloads the residual material display before it starts the calculation.
                                if (DLs[i].WNr > 1 && Nesting.GetBlank().ToolUsageSequenceIndex == 1 && !Debugger.IsAttached)
                                {
                                    // The named event is visible to other processes; it is set
                                    // before the calculation starts so the core process reloads
                                    // the residual material display.
                                    signalEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "RefreshResidualMaterialDisplayEvent");
                                    signalEvent.Set();
                                }
                            }
                        }
                    }

                    if (calcCancelled == false) // only calculate if calculation cancel has not been issued
                    {

                        // A result of 2 is treated as a cancel and 0 as an abort that returns 0;
                        // any other value continues with the next entry.
                        int calcResult = MW_Shell.CallCircle(calcMP, i, ref DLs, (NS + 1f), ref _runningMillTime, licenseService);

                        // Pads one-digit indices, so 7 becomes "07" while 12 stays "12".
                        string BNr = DLs[i].BIndex.ToString();
                        if (BNr.Length < 2)
                        {
                            BNr = "0" + BNr;
                        }
                        if (File.Exists(ApplicationInfo.UserDataPath + "\\Data.txt"))
                        {
                            File.Delete(ApplicationInfo.UserDataPath + "\\Data.txt");
                        }

                        // The file is recreated with FileShare.None and holds one line with the
                        // work index and the padded BIndex.
                        using (StreamWriter sw = IOStreamHelper.CreateWriter(ApplicationInfo.UserDataPath + "\\Data.txt", FileShare.None))
                        {
                            sw.WriteLine(DLs[i].WIndex.ToString() + " " + BNr);
                        }

                        JObject jo = null;
                        string bdaPath = null;

                        // Only entries with a positive work index update the archive BD.json and
                        // the FT copy.
                        if (DLs[i].WIndex > 0)
                        {
                            string subPath = new DirectoryInfo(calcMP.SendWork(DLs[i].WIndex).WorkFolder).Parent.FullName;
                            jo = JObject.Parse(IOStreamHelper.ReadAllText(subPath + @"\BD.json"));
                            var work = jo["works"][WL[DLs[i].WNr] - 1] as JObject;
                            string inDir = work["JobInputFolder"].ToString();
                            string curDir = work["JobOutputFolder"].ToString();
                            string dirSource = calcMP.GetCNCFolder(0) + "\\Blank\\";
                            var jsonData2 = JObject.Parse(IOStreamHelper.ReadAllText(dirSource + "BD.json"));
                            string bda = Blank.GetOriginalBlankArchive(jsonData2["id"].ToString()) + "\\Calculated";
                            bdaPath = PathUtils.MakeAbsolutePath(GlobalV.S[HK.Set.ArchiveFolder].GetVal().ToString(), jsonData2["currentCalculatedJobFolder"].ToString());
                            // From here on, jo and work refer to the archive copy of BD.json, not
                            // to the one next to the work folder.
                            jo = JObject.Parse(IOStreamHelper.ReadAllText(bdaPath + @"\BD.json"));
                            work = jo["works"][WL[DLs[i].WNr] - 1] as JObject;
                            // The work is marked as calculated in the archive copy before any FT
                            // copy is attempted.
                            work["JobBlockCalculated"] = 1000d;

                            string targetInputDir = bdaPath + @"\" + work["Nest_WorkFolderName"]?.ToString();

                            long now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                            bool shouldCopyFt = false;
                            long lastCopy = lastFtCopyTicks[DLs[i].WIndex];
                            // With the last copy at 0 ms and now at 31000 ms, 31000 >= 30000, so
                            // the copy runs and the timestamp moves to 31000.
                            if (lastCopy == -1 || now - lastCopy >= FT_UPDATE_TIME_THRESHOLD)
                            {
                                shouldCopyFt = true;
                                lastFtCopyTicks[DLs[i].WIndex] = now;
                            }

                            // Recorded on every entry, including throttled ones, so the finally
                            // block uses the latest folders.
                            pendingCopies[DLs[i].WIndex] = (curDir, targetInputDir);

                            // Create targetInputDir if it doesn't exist
                            if (!Directory.Exists(targetInputDir))
                            {
                                Directory.CreateDirectory(targetInputDir);
                            }

                            // Now copy the target location only if the source file is newly updated
                            if (File.Exists(curDir + @"\FT.stl") & shouldCopyFt)
                            {
                                // Records the entry of this copy; the finally block compares it
                                // with the work's last entry.
                                ftCopyBaseline[DLs[i].WIndex] = (i, ftCopyBaseline[DLs[i].WIndex].copyFromEntryIdx);
                                string targetFile = targetInputDir + @"\FT.stl";
                                string tempFile = targetFile + ".tmp";

                                // The copy and mesh optimisation work on a .tmp file, which is
                                // then swapped in so FT.stl is only replaced by a finished file.
                                File.Copy(curDir + @"\FT.stl", tempFile, true);
                                MW_MeshOptimation.OptiMesh(tempFile, null);

                                bool succeeded = false;
                                // Up to five attempts with a 50 ms pause before each retry, about
                                // 200 ms of waiting in total; only IOException is retried.
                                for(int att = 0; att < 5 && !succeeded; att++)
                                {
                                    if(att > 0)
                                    {
                                        MW_Shell.apiSleep(50);
                                    }
                                    try
                                    {
                                        if(File.Exists(targetFile))
                                        {
                                            File.Replace(tempFile, targetFile, null);
                                        }
                                        else
                                        {
                                            File.Move(tempFile, targetFile);
                                        }
                                        succeeded = true;
                                    }
                                    catch(IOException)
                                    {
                                        // retry
                                    }
                                }
                                // A leftover temp file is removed, and any failure to delete it is
                                // ignored.
                                if (succeeded == false)
                                {
                                    try
                                    {
                                        File.Delete(tempFile);
                                    }
                                    catch
                                    {
                                        // quanrantined by anti-virus -> drop it (don't care)
                                    }
                                }
                            }

                            // Written on every entry, so JobBlockCalculated is stored even when
                            // the FT copy was throttled.
                            IOStreamHelper.WriteAllText(bdaPath + @"\BD.json", jo.ToString());
                            
                        }


                        // Signal the residual material display to reload.
                        signalEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "RefreshResidualMaterialDisplayEvent");
                        signalEvent.Set();

                        if (calcResult == 2)
                        {
                            calcCancelled = true;

                            if(bdaPath != null)
                            {
                                // The cancel flag goes into the archive copy that was already
                                // written above, so the file is written a second time.
                                jo["errorOrCanceledCalculation"] = true;
                                IOStreamHelper.WriteAllText(bdaPath + @"\BD.json", jo.ToString());
                            }

                        }
                        else if (calcResult == 0)
                        {
                            // Returns 0 immediately; the finally block still runs its final
                            // copies.
                            return ret;
                        }
                    }
                }

                ret = 1;
            }
            catch (Exception e)
            {
                // Records the failure and writes a localised message to the error file, naming the
                // STL file by the text after its last backslash, for the entry i that was active
                // when the exception occurred.
                Transfer.AddCalculatedSegments("///calculation failure///", calcMP);
                string itemName = calcMP.SendWork((short)WL[DLs[i].WNr]).GetParameter(WorkConstants.Imp_STLFileName).ToString();
                string err = Language.GEx("MainWindow.Calculation failure", itemName.Substring(itemName.LastIndexOf(@"\") + 1));

                IOStreamHelper.WriteAllText(ApplicationInfo.UserDataPath + "\\.dentalCAMTPCerror.txt", err);

                ExceptionHandler.TraceException(e);
            }

            finally
            {
                // force copy latest FT for each work
                foreach(var wIndex in pendingCopies.Keys)
                {
                    var copyPair = pendingCopies[wIndex];
                    string curDir = copyPair.sourceDir;
                    string targetInputDir = copyPair.targetDir;

                    var copyBaseline = ftCopyBaseline[wIndex];
                    // With entries 2, 4 and 5 for one work, copyFromEntryIdx is 5: if the last
                    // timed copy was at 4, 4 < 5 and the final copy runs; if it was at 5, it is
                    // skipped.
                    bool isReady = copyBaseline.lastAttemptedEntryIdx < copyBaseline.copyFromEntryIdx;

                    // Uses the same temp-file, optimise and retry sequence as the copy inside the
                    // loop.
                    if (File.Exists(curDir + @"\FT.stl") & isReady)
                    {
                        string targetFile = targetInputDir + @"\FT.stl";
                        string tempFile = targetFile + ".tmp";

                        File.Copy(curDir + @"\FT.stl", tempFile, true);
                        MW_MeshOptimation.OptiMesh(tempFile, null);

                        bool succeeded = false;
                        for(int att = 0; att < 5 && !succeeded; att++)
                        {
                            if(att > 0)
                            {
                                MW_Shell.apiSleep(50);
                            }
                            try
                            {
                                if(File.Exists(targetFile))
                                {
                                    File.Replace(tempFile, targetFile, null);
                                }
                                else
                                {
                                    File.Move(tempFile, targetFile);
                                }
                                succeeded = true;
                            }
                            catch (IOException)
                            {
                                // retry
                            }
                        }
                        if (succeeded == false)
                        {
                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch
                            {
                                // quanrantined by anti-virus -> drop it (don't care)
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the work's FT.stl and saves an unchanged copy as FT_UT.stl. It then takes a
        /// direction from HESV.stl, normalised and turned so that Z is not negative. Every vertex
        /// more than 0.2 away in Z from the bound on the opposite side is moved 1.3 along that
        /// direction, and the result overwrites FT.stl. The X_Angle of the FB entry selects the
        /// side: 0 gives Jaw -1 (moves against the vector, keeps vertices near zmax), otherwise Jaw
        /// 1 (keeps vertices near zmin).
        /// </summary>
        private static void TransformBlankstl(short WNr, short FBNr)
        {
            tdFe[] myFe = null;
            int n;
            // Indexed from -1 to 1, so slot -1 holds zmin and slot 1 holds zmax, and Jaw * (-1)
            // selects the bound to keep.
            var YZBounds = new OffsetArray<float>(-1, 1);

            P3D pts;
            pts = new P3D();
            P3D pte;
            pte = new P3D();
            P3D NV;
            NV = new P3D();
            short Jaw;
            float TransToolDiam_egal = 1.3f;


            byte x = Convert.ToByte(FP.SendFB(FBNr).GetParameter(HK.FbMW.X_Angle));

            string fn = GetMWDir() + "Input" + WNr.ToString() + @"\" + "FT.stl";
            string fnSave = GetMWDir() + "Input" + WNr.ToString() + @"\" + "HESV.stl";
            MW_Curves.GetVector(ref fnSave, ref pts, ref pte);
            NV.X = pte.X - pts.X;
            NV.Y = pte.Y - pts.Y;
            NV.Z = pte.Z - pts.Z;

            NormaliseVector(ref NV);
            // Flipping all three components keeps the direction line the same but makes Z point
            // upward.
            if (NV.Z < 0f)
            {
                NV.X = -NV.X;
                NV.Y = -NV.Y;
                NV.Z = -NV.Z;
            }
            if (x == Convert.ToByte(0))
            {
                Jaw = -1;
            }
            else
            {
                Jaw = 1;
            }


            ReadSTL(fn, out myFe, out _, false);
            // A length of 1 or less means no facets, so the method returns before FT_UT.stl is
            // written.
            if (myFe.Length <= 1)
                return;

            float xmin, xmax, ymin, ymax;
            xmin = 0; xmax = 0; ymin = 0; ymax = 0;
            // The array's initial values seed zmin and zmax before GetMeshExpansion updates them
            // by ref.
            float zmin = YZBounds[-1];
            float zmax = YZBounds[1];
            GetMeshExpansion(ref myFe, ref xmin, ref xmax, ref ymin, ref ymax, ref zmin, ref zmax);
            YZBounds[-1] = zmin;
            YZBounds[1] = zmax;

            SaveFieldInFile(ref myFe, GetMWDir() + "Input" + WNr.ToString() + @"\" + "FT_UT.stl", false);

            for (n = 1; n < myFe.Length; n++)
            {
                if (Math.Abs(myFe[n].Point1Z - YZBounds[Jaw * (-1)]) > 0.2)
                {
                    myFe[n].Point1X = myFe[n].Point1X + NV.X * TransToolDiam_egal * Jaw;
                    myFe[n].Point1Y = myFe[n].Point1Y + NV.Y * TransToolDiam_egal * Jaw;
                    myFe[n].Point1Z = myFe[n].Point1Z + NV.Z * TransToolDiam_egal * Jaw;
                }
                if (Math.Abs(myFe[n].Point2Z - YZBounds[Jaw * (-1)]) > 0.2)
                {
                    myFe[n].Point2X = myFe[n].Point2X + NV.X * TransToolDiam_egal * Jaw;
                    myFe[n].Point2Y = myFe[n].Point2Y + NV.Y * TransToolDiam_egal * Jaw;
                    myFe[n].Point2Z = myFe[n].Point2Z + NV.Z * TransToolDiam_egal * Jaw;
                }
                if (Math.Abs(myFe[n].Point3Z - YZBounds[Jaw * (-1)]) > 0.2)
                {
                    myFe[n].Point3X = myFe[n].Point3X + NV.X * TransToolDiam_egal * Jaw;
                    myFe[n].Point3Y = myFe[n].Point3Y + NV.Y * TransToolDiam_egal * Jaw;
                    myFe[n].Point3Z = myFe[n].Point3Z + NV.Z * TransToolDiam_egal * Jaw;
                }


            }


            SaveFieldInFile(ref myFe, fn, false);
        }

        public static float GetMW_GS(float scale)
        {
            return (float)MW_GS * scale;
        }

        /// <summary>
        /// Uses the first scaling of shape 0 of the given blank, otherwise the nesting scale at
        /// index 0.
        /// </summary>
        public static float GetMW_GS(Blank blank = null)
        {
            //hardcoded blankshapeindex 0, because MW can't handle any other blank shapes anyway. 
            return (float)MW_GS * ((blank != null)
                ? blank.GetShape(0).Scalings[0]
                : Nesting.GetScale(0));
        }

        public static string GetInDir_MW()
        {
            return MW_DataGen.InDir;
        }
        /// <summary>
        /// Same result as GetMW_GS(null).
        /// </summary>
        public static float GetGS_MW()
        {
            return (float)MW_DataGen.GetMW_GS(null);
        }

        /// <summary>
        /// Concatenates the facets of Drop1.stl through Drop&lt;DropCount&gt;.stl in SDir, skipping
        /// each placeholder slot 0, and writes Drops.stl only when at least one facet was found;
        /// with no drops, no file is written.
        /// </summary>
        private static void GenDrops(string SDir, ref Work W)
        {
            tdFe[] TempFe = null;
            tdFe[] allDrops = new tdFe[1];
            for (int i = 1; i <= W.DropCount(); i++)
            {
                MW_DataGen.ReadSTL(SDir + "Drop" + i.ToString() + ".stl", out TempFe, out _, false);
                for (int j = 1; j < TempFe.Length; j++)
                {
                    Array.Resize(ref allDrops, allDrops.Length + 1);
                    allDrops[allDrops.Length - 1] = TempFe[j];
                }
            }
            if (allDrops.Length > 1)
            {
                MW_DataGen.SaveFieldInFile(ref allDrops, SDir + "Drops.stl", false);
            }
        }
    }
}
