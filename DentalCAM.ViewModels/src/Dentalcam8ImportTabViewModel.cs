/*
 * Imports a folder of blanks from an older archive format into the application's archive folder.
 * After the user confirms an info dialog and picks a source folder, each blank subfolder is copied
 * to a fixed temp location. There its BD.dcm is rewritten by CleanBdDCM, and the blank is read,
 * reinitialised and saved. Its dead-area files are renumbered, recovered from "BZ" subfolders
 * through CreateTempBlank or rebuilt, and deduplicated. The result is staged under a shared temp
 * folder. A final pass gives every staged blank an ID with one common suffix and copies it into
 * the archive. GlobalV.Mp is shared global state that is reset per blank and restored from a deep
 * copy once all blanks are done.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Force.DeepCloner;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Svg;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using static DentalCAM.ViewModels.Module.Blank;
using static DentalCAM.ViewModels.Module.DeadArea.DeadAreas;
using static DentalCAM.ViewModels.Module.DeadArea.DeadAreaInfo;
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using MeldeRix;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// Handles all operations linked to the Dentalcam8ImportTab.
    /// </summary>
    public class Dentalcam8ImportTabViewModel : ViewModelBase
    {
        #region Commands

        /// <summary>
        /// Bound to the view; runs the same import as the handler registered with Minidiator in the
        /// constructor.
        /// </summary>
        public DelegateCommand ImportDentalcam8Blanks { get; private set; }
        #endregion
        #region Constructors
        public Dentalcam8ImportTabViewModel()
        {
            // Commands:
            ImportDentalcam8Blanks = new DelegateCommand(_ => Dentalcam8ArchiveUpload());
            // Lets other code trigger the import by the command's name; the handler returns null
            // because the import produces no result.
            Minidiator.Register(nameof(ImportDentalcam8Blanks), _ =>
            {
                Dentalcam8ArchiveUpload();
                return null;
            });
        }
        #endregion
        #region Operations

        /// <summary>
        /// Import blank archive from menu option "Import Archive from dentalcam 8"
        /// </summary>
        private void Dentalcam8ArchiveUpload()
        {
            // The finally block switches the loading indicator off on every exit, including the
            // early returns and any exception. That exception is traced and not rethrown.
            try
            {
                {
                    // Cancelling the info dialog ends the import before any file or global state
                    // is touched.
                    if (!OpenInfoDialog())
                    {
                        return;
                    }

                    // The archive folder is both where imported blanks end up and where existing
                    // blank IDs are read from to avoid clashes.
                    var archiveFolder = GlobalV.S[(int) ParameterAddresses.HK.Set.ArchiveFolder].GetVal().ToString();
                    FileDialogContext fileDialogContext = FileDialogContext.Instance;
                    fileDialogContext.SetFileDialogStrategy(new FolderDialogStrategy());
                    string blankArchive = null;
                    // The code treats a still-null blankArchive as a cancelled dialog and stops
                    // before resetting anything.
                    fileDialogContext.OpenDialog(Environment.SpecialFolder.MyComputer.ToString(), ref blankArchive, 1, Tx.T("SettingsWindow.Select dentalcam8"));
                    if (blankArchive == null)
                        return;

                    // Nesting is reset before the snapshot of GlobalV.Mp is taken. The snapshot is
                    // assigned back only after all blanks are processed, since each blank clears
                    // GlobalV.Mp with Reset().
                    Nesting.Reset_Renamed(0, true, false);
                    var workPmsSave_ODs = GlobalV.Mp.DeepCopy(); // needed because Blank.Init() will call Nest.Reset()

                    // This staging folder collects every cleaned blank before IDs are assigned. It
                    // is wiped and recreated so leftovers from an earlier run are not picked up by
                    // the final pass.
                    var tmpDcm8Folder = Path.GetTempPath() + "DentalcamTempBlankArchive\\";
                    Transfer.KillFolder(tmpDcm8Folder);
                    Directory.CreateDirectory(tmpDcm8Folder);
                    // Keys are staging folder paths and values are the Blank objects read for
                    // them. The count of entries is the number reported to the user at the end.
                    Dictionary<string, Blank> afterCleaningBlanks = new Dictionary<string, Blank>();
                    string[] blanks = Directory.GetDirectories(blankArchive);

                    #region read directory to avoid name clashes later
                    // Collects the "id" value from the BD.json of each existing archive subfolder.
                    // Subfolders without BD.json are ignored. The list feeds GetBlankIDNextSuffix,
                    // and its count is passed to Init.
                    List<string> directoryFiles = new List<string>();
                    foreach (string file in Directory.GetDirectories(archiveFolder))
                    {
                        if (File.Exists(file + "\\BD.json"))
                        {
                            string jsonStr = File.ReadAllText(file + "\\BD.json");
                            var BD_json = JObject.Parse(jsonStr);
                            directoryFiles.Add((BD_json["id"]).ToString());
                        }
                    }
                    #endregion

                    foreach (string blankdir in blanks)
                    {
                        // Uses the last path segment as the folder name. Names longer than two
                        // characters that start with "BZ" are skipped at this level, so a folder
                        // named exactly "BZ" is still processed.
                        string blankToImportFolder = blankdir.Substring(blankdir.LastIndexOf('\\') + 1);
                        if (blankToImportFolder.Length > 2 && blankToImportFolder.Substring(0, 2) == "BZ")
                            continue;
                        // The loading indicator is set per blank so the view stays in loading
                        // state throughout the loop.
                        Mediator.Instance.Send("ForceSetIsWindowLoading", true); // send to view
                        // Clears global parameters so values from the previous blank do not leak
                        // into this one.
                        GlobalV.Mp.Reset();
                        // A failure inside one blank only logs that blank's folder and the
                        // exception, then the loop moves on to the next blank.
                        try
                        {
                            string blankToImport = blankdir + "\\";
                            // All blanks share this one temp path. It is wiped before each copy,
                            // so a leftover from a blank that threw is also cleared here.
                            string temporaryBlankLocation = Path.Combine(Path.GetTempPath(), "DentalcamTempBlank") + $"\\";
                            Transfer.KillFolder(temporaryBlankLocation);
                            Transfer.CopyFolder(blankToImport, temporaryBlankLocation);
                            Blank blank = new Blank();
                            bool aborted = false;

                            int firstValidWorkIndex = 0;
                            int finishedDeadAreas = 0;
                            using (StreamReader sr = IOStreamHelper.CreateReader(temporaryBlankLocation + $"\\BD.dcm"))
                            {
                                bool workstarted = false;
                                while (true)
                                {
                                    var line = sr.ReadLine();
                                    if (line == null)
                                        break;
                                    var split = line.Split('=');

                                    if (split[0].StartsWith("W") && split.Length == 2)
                                    {
                                        workstarted = true;
                                        var n = Convert.ToInt32(split[0].Substring(1, split[0].IndexOf("P") - 1));
                                        if (firstValidWorkIndex < n)
                                        {
                                            firstValidWorkIndex++;
                                        }
                                    }

                                    if (split[0].StartsWith("E;") && workstarted)
                                    {
                                        break;
                                    }
                                }
                            }

                            // Counts subfolders whose name starts with "W". The count is compared
                            // with the work count from CleanBdDCM when saving.
                            int numberOfWorks = 0;
                            foreach (var BWDirectory in Directory.GetDirectories(temporaryBlankLocation))
                            {
                                if (BWDirectory.Substring(BWDirectory.LastIndexOf("\\") + 1).StartsWith("W"))
                                {
                                    numberOfWorks++;
                                }
                            }

                            // Rewrites BD.dcm in place before ReadBlank sees it.
                            // firstValidWorkIndex receives the AW value, aborted whether the line
                            // after AW started with "TC", and finishedDeadAreas the number on that
                            // TC line.
                            CleanBdDCM(temporaryBlankLocation, out firstValidWorkIndex, out aborted, out finishedDeadAreas);

                            blank.ReadBlank(temporaryBlankLocation);
                            // Only disc-shaped materials go through the conversion below. Blanks
                            // of any other shape are read but never staged, so they are neither
                            // imported nor counted.
                            if (Material.GetMaterialShape(blank.GetMaterialID()) == 
                                ParameterAddresses.CAMMaterialShape.Disc)
                            {
                                // The shapes are cloned before their scalings are forced to 1, and
                                // the clone is put back after Init. Init therefore runs with unit
                                // scalings while Save writes the original ones.
                                var backupedShapes = blank.Shapes.DeepClone();
                                foreach (Blank.Shape shape in blank.Shapes)
                                {
                                    shape.Scalings[1] = shape.Scalings[2] = shape.Scalings[0] = 1;
                                    shape.ScalingsDef[1] = shape.ScalingsDef[2] = shape.ScalingsDef[0] = 1;
                                }
                                
                                // Removes the bitmap previews and every root file whose name
                                // starts with "TF" from the temp copy. The original source folder
                                // keeps these files; the dead-area steps below read from it.
                                Transfer.KillFile(temporaryBlankLocation + $"\\PmVS.bmp");
                                Transfer.KillFile(temporaryBlankLocation + $"\\PvsA.bmp");
                                Transfer.KillFile(temporaryBlankLocation + $"\\PvsBS.bmp");
                                Transfer.KillFile(temporaryBlankLocation + $"\\PvsJL.bmp");
                                foreach (var file in Directory.GetFiles(temporaryBlankLocation))
                                {
                                    if (file.Substring(file.LastIndexOf("\\") + 1).StartsWith("TF"))
                                        File.Delete(file);
                                }

                                // The number of existing archive blanks is passed as the second
                                // argument to Init.
                                blank.Init(blank.FolderName, (short)directoryFiles.Count, 1, 0);
                                // The new ID is chosen against the IDs already in the archive so
                                // it does not clash with them.
                                string id = Blank.GetBlankIDNextSuffix(blank.ID, directoryFiles);
                                blank.ID = id;
                                blank.Shapes = backupedShapes;

                                if (aborted)
                                    blank.ErrorOrCanceledCalculation = true;

                                // The second-to-last flag is true when the number of W folders
                                // does not exceed the AW count. For example, 3 W folders with AW=3
                                // give true, and 4 give false.
                                blank.Save(Nesting.GetMillTime(), null, null, false, null, numberOfWorks <= firstValidWorkIndex, false);

                                // Loads the BD.json just written by Save so its
                                // workDeadAreaMapping can be patched and written back.
                                var BD_json = JObject.Parse(IOStreamHelper.ReadAllText(temporaryBlankLocation + "\\BD.json"));

                                // Both lists are read from the original source folder, not from
                                // the temp copy. Root-level deletions above do not affect them.
                                var uninportedWorkFolders = Directory.GetDirectories(blankToImport)
                                    .Where(directory => directory.Substring(directory.LastIndexOf("\\") + 1).StartsWith("BZ"))
                                .ToList();
                                var importWorkFolders = Directory.GetDirectories(blankToImport)
                                    .Where(directory => directory.Substring(directory.LastIndexOf("\\") + 1).StartsWith("W"))
                                .ToList();

                                // Keys are paths and values hold the file name, the recoverable
                                // flag and the index. New indices are always Count + 1, so entries
                                // are numbered 1, 2, 3 in insertion order across all the steps
                                // below.
                                var workDeadAreaMapping = new Dictionary<string, Module.DeadArea.DeadAreaInfo>();
                                // Dead areas are recovered from "BZ" subfolders only when
                                // CleanBdDCM found a TC line right after AW and such subfolders
                                // exist.
                                if (uninportedWorkFolders.Count > 0 && aborted)
                                {
                                    // CreateTempBlank resets GlobalV.Mp, so this snapshot is taken
                                    // first and restored after the loop.
                                    MP workPmSave_OD = GlobalV.Mp.DeepCopy(); // needed because Blank.Init() will call Nest.Reset()
                                    int calculatedJobNumber = 1;
                                    foreach (string uninportedWorkFolder in uninportedWorkFolders)
                                    {
                                        // Builds a temporary blank from the "BZ" folder, together
                                        // with copies of every W work folder from the source.
                                        string temporaryUninportedWork = CreateTempBlank(uninportedWorkFolder, importWorkFolders);
                                        try
                                        {
                                            // Each "BZ" folder becomes its own
                                            // Calculated\job_<n>\Blank folder, where n is
                                            // calculatedJobNumber padded by Format.fctAddZeros to
                                            // width 6.
                                            string newCalculatedWorkLocationRel = $@"Calculated\job_{Format.fctAddZeros(calculatedJobNumber.ToString(), 6)}\Blank";

                                            string calculationFolderAbs = temporaryBlankLocation + @"\Calculated";
                                            if (!Directory.Exists(calculationFolderAbs))
                                                Directory.CreateDirectory(calculationFolderAbs);
                                            var newCalculatedWorkLocationAbs = temporaryBlankLocation  + $@"\{newCalculatedWorkLocationRel}";                                            
                                            Directory.CreateDirectory(newCalculatedWorkLocationAbs);
                                            Transfer.CopyFolder(temporaryUninportedWork, newCalculatedWorkLocationAbs);

                                            // Each key of the temporary blank's
                                            // workDeadAreaMapping names an old dead area. The text
                                            // after its first character is parsed as the old
                                            // number, so a key whose remainder is 7 gives old
                                            // number 7.
                                            foreach (var deadAreaOldNumberString in ((JObject)JObject.Parse(File.ReadAllText(temporaryUninportedWork + "\\BD.json"))
                                                    .GetValue("workDeadAreaMapping")).Properties()
                                                    .Select(p => p.Name)
                                                    .ToList())
                                            {
                                                var deadAreaOldNumber = short.Parse(deadAreaOldNumberString.Substring(1));

                                                // The mapping is shared across all "BZ" folders, so
                                                // numbering continues between them. If the first
                                                // folder produced 2 entries, the first dead area of
                                                // the second folder becomes number 3.
                                                var deadAreaNewNumber = (short)(workDeadAreaMapping.Count + 1);

                                                string temporaryDeadArea_DVCMFA;
                                                string temporaryDeadArea_MT;
                                                string temporaryDeadArea_WS;
                                                string temporaryDeadArea_M;

                                                // The same naming helper gives the target names for
                                                // the new number, written to the blank root, and the
                                                // source names for the old number, read from the
                                                // temporary work.
                                                GetDeadAreaFileNames(deadAreaNewNumber, out string realDeadArea_DVCMFA,
                                out string realDeadArea_MT,
                                out string realDeadArea_WS,
                                out string realDeadArea_M);
                                                GetDeadAreaFileNames(deadAreaOldNumber, out temporaryDeadArea_DVCMFA,
                                                    out temporaryDeadArea_MT,
                                                    out temporaryDeadArea_WS,
                                                    out temporaryDeadArea_M);

                                                // The key combines the relative job folder with the
                                                // original mapping key. Entries recovered this way
                                                // are marked recoverable.
                                                string newWorkDeadAreaMappingIndexPath = $@"{newCalculatedWorkLocationRel}\{deadAreaOldNumberString}";
                                                workDeadAreaMapping[newWorkDeadAreaMappingIndexPath] = new Module.DeadArea.DeadAreaInfo(realDeadArea_WS, true, deadAreaNewNumber);

                                                var temporaryFiles = new[] {
                                                temporaryDeadArea_DVCMFA,
                                                temporaryDeadArea_MT,
                                                temporaryDeadArea_WS,
                                                temporaryDeadArea_M };

                                                var realFiles = new[] {
                                                    realDeadArea_DVCMFA,
                                                    realDeadArea_MT,
                                                    realDeadArea_WS,
                                                    realDeadArea_M };

                                                // copy dead areas to the new calculated work directory
                                                for (int i = 0; i < temporaryFiles.Length; i++)
                                                {
                                                    var realPath = realFiles[i];
                                                    var temporaryPath = temporaryFiles[i];

                                                    // Source files that do not exist are skipped.
                                                    // Existing targets are overwritten.
                                                    var temporaryFile = Path.Combine(temporaryUninportedWork, temporaryPath);
                                                    if (File.Exists(temporaryFile))
                                                    {
                                                        File.Copy(temporaryFile, temporaryBlankLocation + @"\" + realPath, true);
                                                    }
                                                }
                                            }

                                            // adjust blank BD.json location for the new calculated work
                                            BD_json["workDeadAreaMapping"] = JObject.FromObject(workDeadAreaMapping);
                                        }
                                        finally
                                        {
                                            // The temp folder is removed and the job number
                                            // advanced even when this folder failed. The exception
                                            // still propagates to the per-blank catch.
                                            Transfer.KillFolder(temporaryUninportedWork);
                                            calculatedJobNumber++;
                                        }
                                    }

                                    IOStreamHelper.WriteAllText(temporaryBlankLocation + "\\BD.json", BD_json.ToString());
                                    GlobalV.Mp = workPmSave_OD;                                    
                                }

                                // The block below runs when fewer entries were recovered than the
                                // TC count. For example, TC=3 with 2 recovered entries runs it,
                                // and a blank with no TC line (count 0) skips it.
                                bool isInitialDeadAreaCountCorrect = workDeadAreaMapping.Count >= finishedDeadAreas ? true : false;

                                if (!isInitialDeadAreaCountCorrect)
                                {

                                    #region handle calculated works without dead area

                                    // Collects root files of the source blank whose name matches
                                    // TF<digits>_WS.stl.
                                    List<string> dead_withouDeadAreaFiles = new List<string>();
                                    foreach (var blankFile in Directory.GetFiles(blankToImport))
                                    {
                                        var file = blankFile.Substring(blankFile.LastIndexOf("\\") + 1);
                                        if (Regex.IsMatch(file, "^TF\\d+_WS\\.stl"))
                                            dead_withouDeadAreaFiles.Add(blankFile);
                                    }

                                    tdFe[] pointSet = null;

                                    foreach (var dead_withouDeadAreaFile in dead_withouDeadAreaFiles)
                                    {
                                        var deadFileName = dead_withouDeadAreaFile.Substring(dead_withouDeadAreaFile.LastIndexOf("\\") + 1);
                                        var deadAreaNewNumber = (short)(workDeadAreaMapping.Count + 1);

                                        // The old number is taken from the file name; for example,
                                        // TF5_WS.stl gives 5.
                                        var deadAreaOldNumber = short.Parse(Regex.Match(deadFileName, "^TF(\\d+)_WS\\.stl").Groups[1].Value);

                                        GetDeadAreaFileNames(deadAreaNewNumber,
                                            out string realDeadArea_DVCMFA,
                                            out string realDeadArea_MT,
                                            out string realDeadArea_WS,
                                            out string realDeadArea_M);

                                        MW_DataGen.ReadSTL(dead_withouDeadAreaFile, out pointSet, out ColoredMeshf deadMesh, false);
                                        var deadTranslation = deadMesh.GetTranslationMatrix();

                                        // look for the work whose mesh matches the dead area
                                        string matchingWorkFolder = null;
                                        // Each work's WS.stl is moved by the dead area's
                                        // translation and then compared with the dead-area mesh.
                                        // The first equal work wins.
                                        foreach (var workFolder in importWorkFolders)
                                        {
                                            var workMeshFile = workFolder + "\\WS.stl";
                                            if (File.Exists(workMeshFile))
                                            {
                                                MW_DataGen.ReadSTL(workMeshFile, out pointSet, out ColoredMeshf workMesh, false);
                                                workMesh.Transform(TransformationMatrixUtils.ToMwMatrix(deadTranslation));
                                                if (deadMesh.IsEqual(workMesh))
                                                {
                                                    matchingWorkFolder = workFolder;
                                                    break;
                                                }
                                            }
                                        }

                                        if (matchingWorkFolder != null)
                                        {
                                            // When a work matches, its dead-area files are
                                            // generated by CreateDeadAreas under the new number's
                                            // names.
                                            Work work = new Work();
                                            work.ReadPath(matchingWorkFolder, blank);
                                            CreateDeadAreas(work, deadTranslation, blank, matchingWorkFolder, temporaryBlankLocation,
                                                realDeadArea_DVCMFA, realDeadArea_WS, realDeadArea_MT, realDeadArea_M);
                                            // The first dead area matched to a work is keyed by
                                            // the work folder. A later one for the same work is
                                            // keyed by its DVCMFA path instead, so it does not
                                            // overwrite the first. Entries found this way are not
                                            // recoverable.
                                            var deadAreaPath = workDeadAreaMapping.ContainsKey(matchingWorkFolder)
                                                ? temporaryBlankLocation + @"\" + realDeadArea_DVCMFA
                                                : matchingWorkFolder;
                                            workDeadAreaMapping[deadAreaPath] = new Module.DeadArea.DeadAreaInfo(realDeadArea_WS, false, deadAreaNewNumber);
                                        }
                                        else
                                        {
                                            // With no matching work, the STL itself is copied
                                            // under both the WS and DVCMFA names. The old MT file
                                            // from the source is copied under both the MT and M
                                            // names.
                                            GetDeadAreaFileNames(deadAreaOldNumber,
                                                out string oldDeadArea_DVCMFA,
                                                out string oldDeadArea_MT,
                                                out string oldDeadArea_WS,
                                                out string oldDeadArea_M);

                                            File.Copy(dead_withouDeadAreaFile, temporaryBlankLocation + @"\" + realDeadArea_WS, true);
                                            File.Copy(dead_withouDeadAreaFile, temporaryBlankLocation + @"\" + realDeadArea_DVCMFA, true);
                                            File.Copy(blankdir + @"\" + oldDeadArea_MT, temporaryBlankLocation + @"\" + realDeadArea_MT, true);
                                            File.Copy(blankdir + @"\" + oldDeadArea_MT, temporaryBlankLocation + @"\" + realDeadArea_M, true);

                                            workDeadAreaMapping[$@"{temporaryBlankLocation}" + @"\" + realDeadArea_DVCMFA] =
                                                new Module.DeadArea.DeadAreaInfo(realDeadArea_WS, false, deadAreaNewNumber);
                                        }
                                    }
                                    #endregion

                                    #region Clean up duplicates

                                    // Visits recoverable entries first, then by ascending index.
                                    // Only entries that survive the duplicate check are added to
                                    // the new dictionary.
                                    var sortedWorkDeadAreaMapping = new Dictionary<string, Module.DeadArea.DeadAreaInfo>();
                                    foreach (var deadAreaPath in workDeadAreaMapping.OrderByDescending(deadArea => deadArea.Value.Recoverable)
                                        .ThenBy(deadArea => deadArea.Value.Index).Select(deadArea => deadArea.Key).ToList())
                                    {
                                        var deadArea = workDeadAreaMapping[deadAreaPath];

                                        // Entries whose file was already deleted as a duplicate
                                        // earlier in this loop are dropped.
                                        if (!File.Exists(temporaryBlankLocation + $"\\" + deadArea.DeadAreaFile))
                                        {
                                            continue;
                                        }

                                        // check for other dead areas with same geometry and difference in recoverable
                                        bool addWorkDeadAreaMapping = true;
                                        GetDeadAreaFileNames(deadArea.Index, out string currentDeadArea_DVCMFA,
                                            out string currentDeadArea_MT,
                                            out string currentDeadArea_WS,
                                            out string currentDeadArea_M);

                                        tdFe[] set;
                                        MW_DataGen.ReadSTL(temporaryBlankLocation + $"\\" + currentDeadArea_DVCMFA, out set, out ColoredMeshf meshCurrentDeadArea, false);
                                        var translationCurrent = meshCurrentDeadArea.GetTranslationMatrix();

                                        foreach (var otherDeadArea in workDeadAreaMapping.Values)
                                        {
                                            if (deadArea.Index != otherDeadArea.Index && File.Exists($@"{temporaryBlankLocation}" + @"\" + otherDeadArea.DeadAreaFile))
                                            {
                                                GetDeadAreaFileNames(otherDeadArea.Index, out string realDeadArea_DVCMFA,
                                                    out string realDeadArea_MT,
                                                    out string realDeadArea_WS,
                                                    out string realDeadArea_M);

                                                MW_DataGen.ReadSTL(temporaryBlankLocation + $"\\" + realDeadArea_DVCMFA, out set, out ColoredMeshf otherMesh, false);

                                                var translationOther = otherMesh.GetTranslationMatrix();
                                                // Two dead areas count as duplicates when their
                                                // translations differ by less than 0.001 on each
                                                // axis and their meshes are equal.
                                                if (Math.Abs(translationCurrent[0, 3] - translationOther[0, 3]) < 0.001f &&
                                                    Math.Abs(translationCurrent[1, 3] - translationOther[1, 3]) < 0.001f &&
                                                    Math.Abs(translationCurrent[2, 3] - translationOther[2, 3]) < 0.001f &&
                                                    meshCurrentDeadArea.IsEqual(otherMesh))
                                                {
                                                    // The other entry's files are deleted when the
                                                    // current one is recoverable and the other is not,
                                                    // or when both agree and the current index is lower.
                                                    // For example, current 2 and other 5, both
                                                    // recoverable, deletes 5. Otherwise the current
                                                    // entry is deleted and not kept.
                                                    if (deadArea.Recoverable && !otherDeadArea.Recoverable ||
                                                        deadArea.Recoverable == otherDeadArea.Recoverable && deadArea.Index < otherDeadArea.Index)
                                                    {
                                                        File.Delete(temporaryBlankLocation + $"\\" + realDeadArea_WS);
                                                        File.Delete(temporaryBlankLocation + $"\\" +
                                                        realDeadArea_DVCMFA);
                                                        File.Delete(temporaryBlankLocation + $"\\" + realDeadArea_MT);
                                                        File.Delete(temporaryBlankLocation + $"\\" + realDeadArea_M);
                                                        // Only the first duplicate found is handled here.
                                                        // Further duplicates are handled when their own
                                                        // entries are visited or skipped.
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // Deletion errors are ignored; the entry is dropped
                                                        // either way.
                                                        try
                                                        {
                                                            File.Delete(temporaryBlankLocation + $"\\" + currentDeadArea_WS);
                                                            File.Delete(temporaryBlankLocation + $"\\" +
                                                            currentDeadArea_DVCMFA);
                                                            File.Delete(temporaryBlankLocation + $"\\" + currentDeadArea_MT);
                                                            File.Delete(temporaryBlankLocation + $"\\" + currentDeadArea_M);
                                                        }
                                                        catch { }
                                                        addWorkDeadAreaMapping = false;
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        if (addWorkDeadAreaMapping)
                                        {
                                            sortedWorkDeadAreaMapping[deadAreaPath] = deadArea;
                                        }

                                    }
                                    #endregion

                                    // The mapping is replaced with the kept entries only, and the
                                    // file is written at once.
                                    BD_json["workDeadAreaMapping"] = JObject.FromObject(sortedWorkDeadAreaMapping);
                                    IOStreamHelper.WriteAllText(temporaryBlankLocation + "\\BD.json", BD_json.ToString());
                                }

                                Transfer.KillFile(blank.FolderName + "\\BD.dcm");

                                // An existing PvsJB.bmp becomes JobPictureTopView.png and the
                                // bitmap is removed. Otherwise the same PNG is rendered from the
                                // material's SVG image.
                                if (File.Exists(temporaryBlankLocation + @"\PvsJB.bmp"))
                                {
                                    using (var jobView = new Bitmap(temporaryBlankLocation + @"\PvsJB.bmp"))
                                    {
                                        jobView.Save(temporaryBlankLocation + @"\JobPictureTopView.png", ImageFormat.Png);
                                    }
                                    Transfer.KillFile(temporaryBlankLocation + @"\PvsJB.bmp");
                                }
                                else
                                {

                                    // Dialog.FillCombo is called first when the Blanks folder
                                    // under the user data path is missing.
                                    if (!Directory.Exists(ApplicationInfo.UserDataPath + "\\Blanks"))
                                    {
                                        Dialog.FillCombo(3, true);
                                    }
                                    var materialData = Material.GetMaterialByID(blank.GetMaterialID());
                                    string materialImagePath = ApplicationInfo.UserDataPath + @"\Blanks\materialImage" +
                             Convert.ToInt32(materialData.camMaterialCode) + ".svg";

                                    // When the material SVG is missing, a MaterialViewModel is
                                    // constructed from the material data and the first shape's
                                    // diameter. The disc height is divided by 1000. The instance
                                    // is not kept.
                                    if (!File.Exists(materialImagePath))
                                    {
                                        var blankShape = blank.Shapes[0];
                                        var dekelHeight = materialData.materialColours[0].Discs[0].Height;
                                        new MaterialViewModel(materialData.group, materialData.materialManufacturer,
                                        dekelHeight / 1000f, blankShape.Diameter, false,
                                             materialData.genericMaterial, Convert.ToBoolean(materialData.MS.P[(int)ParameterAddresses.HK.Set.MS.IsUserDefined]), materialData.shape,
                                                Convert.ToInt32(materialData.camMaterialCode), materialData.name, blankShape.NumberOfColoredLayers > 1);
                                    }

                                    var svgDocument = SvgDocument.Open(materialImagePath);
                                    // Both the bitmap size and the drawing are scaled by this
                                    // factor; for example, a 100 by 50 SVG gives a 400 by 200 PNG.
                                    var scaleFactor = 4f; // scaling
                                    var width = (int)(svgDocument.Width.Value * scaleFactor);
                                    var height = (int)(svgDocument.Height.Value * scaleFactor);
                                    using (var bitmap = new Bitmap(width, height))
                                    {
                                        using (var graphics = Graphics.FromImage(bitmap))
                                        {
                                            // Clearing to transparent keeps uncovered areas of the
                                            // PNG transparent.
                                            graphics.Clear(System.Drawing.Color.Transparent);

                                            graphics.ScaleTransform(scaleFactor, scaleFactor);
                                            svgDocument.Draw(graphics);

                                            bitmap.Save(Path.Combine(temporaryBlankLocation, "JobPictureTopView.png"), ImageFormat.Png);
                                        }
                                    }

                                }

                                // Root files starting with "Steg" that are not listed in the bars'
                                // "filename" values are deleted. Likewise, W folders not named by
                                // a work's "Nest_WorkFolderName" are removed, so only what BD.json
                                // references is staged.
                                List<string> bars = new List<string>();
                                if (BD_json["bars"] != null)
                                    bars.AddRange(BD_json["bars"].Select(bar => bar["filename"].ToString()));

                                List<string> works = new List<string>();
                                if (BD_json["works"] != null)
                                    works.AddRange(new List<string>(BD_json["works"].Select(work => work["Nest_WorkFolderName"].ToString())));

                                foreach (string file in Directory.GetFiles(temporaryBlankLocation))
                                {
                                    var fileName = file.Substring(file.LastIndexOf("\\") + 1);
                                    if (!bars.Contains(fileName) && fileName.StartsWith("Steg"))
                                    {
                                        File.Delete(file);
                                    }
                                }

                                foreach (string bearbDir in Directory.GetDirectories(temporaryBlankLocation))
                                {
                                    string wFolderName = bearbDir.Substring(bearbDir.LastIndexOf("\\") + 1);
                                    if (wFolderName.StartsWith("W") && !works.Contains(wFolderName))
                                    {
                                        Transfer.KillFolder(bearbDir);
                                    }
                                }

                                string blankIDWithoutZeroPrefix = blankToImportFolder;
                                // The staged copy keeps the source folder name, and this path
                                // becomes the key used when assigning IDs.
                                Transfer.CopyFolder(temporaryBlankLocation, $@"{tmpDcm8Folder}\{blankIDWithoutZeroPrefix}");
                                afterCleaningBlanks[$@"{tmpDcm8Folder}\{blankIDWithoutZeroPrefix}"] = blank;
                            }

                            // Only reached without an exception. If an exception occurs, the next
                            // blank's KillFolder on the same path clears it instead.
                            Transfer.KillFolder(temporaryBlankLocation);
                        }
                        catch (Exception e)
                        {
                            ExceptionHandler.LogMessage(blankdir);
                            ExceptionHandler.TraceException(e);
                        }
                    }

                    #region set new BlankIDs
                    // Picks the suffix shared by all imported IDs: the longest one, with ties
                    // broken by the highest character code of the last character. For suffixes
                    // "A", "B" and "AA", the result is "AA".
                    int maxDigits = 0;
                    int lowestLetter = 0;
                    string latestBlankSuffix = "";
                    foreach (Blank blank in afterCleaningBlanks.Values)
                    {
                        string suffix = Blank.GetBlankIDSuffix(blank.ID);
                        int ch = suffix.ToCharArray()[suffix.Length - 1];
                        if (suffix.Length > maxDigits || (suffix.Length == maxDigits && ch > lowestLetter))
                        {
                            lowestLetter = ch;
                            maxDigits = suffix.Length;
                            latestBlankSuffix = suffix;
                        }
                    }
                    // Counts how often each computed ID occurs. The count starts at -1, so the
                    // first occurrence gets 0.
                    Dictionary<string, int> idLengths = new Dictionary<string, int>();
                    foreach (var dcmDirectory in afterCleaningBlanks.Keys)
                    {
                        Blank blank = afterCleaningBlanks[dcmDirectory];
                        string jobID = blank.ID;

                        // The ID becomes its text before the last underscore plus "_" and the
                        // shared suffix; for example, "X_B" with suffix "AA" gives "X_AA".
                        jobID = blank.ID.Substring(0, blank.ID.LastIndexOf("_")) + @"_" + latestBlankSuffix;
                        if (!idLengths.ContainsKey(jobID))
                        {
                            idLengths[jobID] = -1;
                        }
                        idLengths[jobID]++;
                        // If the archive already has that folder, the counter is appended. The
                        // first such blank becomes "X_AA0" and a second one "X_AA1".
                        if (Directory.Exists(archiveFolder + "\\" + jobID))
                        {
                            jobID = blank.ID.Substring(0, blank.ID.LastIndexOf("_")) + @"_" + latestBlankSuffix +
                                    idLengths[jobID];
                        }

                        string blankFolder = "";
                        JObject blankJSON = null;
                        // A changed ID copies the staged blank into the archive under the new
                        // name, updates "id" and removes the staging copy. An unchanged ID copies
                        // it to blank.OriginalBlankArchive.
                        if (blank.ID != jobID)
                        {
                            blankFolder = archiveFolder + "\\" + jobID;
                            Transfer.CopyFolder(dcmDirectory, blankFolder);
                            blankJSON = JObject.Parse(IOStreamHelper.ReadAllText(blankFolder + "\\BD.json"));
                            blankJSON["id"] = jobID;
                            Transfer.KillFolder(dcmDirectory);
                        }
                        else
                        {
                            Transfer.CopyFolder(dcmDirectory, blank.OriginalBlankArchive);
                            blankFolder = blank.OriginalBlankArchive;
                            blankJSON = JObject.Parse(IOStreamHelper.ReadAllText(blank.OriginalBlankArchive + "\\BD.json"));
                        }

                        // adjust folder paths for calculated works
                        if (Directory.Exists(blankFolder + "\\Calculated"))
                        {
                            var jobCalculationFolders = Directory.GetDirectories(blankFolder + "\\Calculated");
                            foreach (var jobCalculationfolder in jobCalculationFolders)
                            {
                                string blankPath = Path.Combine(jobCalculationfolder, "Blank");
                                var archiveBlankDir = GlobalV.S[(int)ParameterAddresses.HK.Set.ArchiveFolder].GetVal().ToString();
                                blankJSON["currentCalculatedJobFolder"] =
                                    PathUtils.MakeRelativePath(archiveBlankDir, jobCalculationfolder);
                                var workBlank_json = Path.Combine(blankPath, "BD.json");
                                var BD_json = JObject.Parse(IOStreamHelper.ReadAllText(workBlank_json));
                                BD_json["id"] = jobID;
                                IOStreamHelper.WriteAllText(workBlank_json, BD_json.ToString());
                            }
                        }
                        // Written in both branches; in the unchanged case the parsed content is
                        // written back as it was read.
                        IOStreamHelper.WriteAllText(blankFolder + "\\BD.json", blankJSON.ToString());
                    }
                    #endregion

                    // The staging folder is removed and the global parameters snapshot taken
                    // before the loop is restored.
                    Transfer.KillFolder(tmpDcm8Folder);
                    GlobalV.Mp = workPmsSave_ODs;
                    
                    Mediator.Instance.Send("ForceSetIsWindowLoading", false); // send to view
                    var dialogResult = string.Empty;
                    var message = "Dencam8.Blank Import";
                    string[] args = { afterCleaningBlanks.Count.ToString() ?? "" };
                    // The message is formatted with the number of staged blanks.
                    MessageWindowLogic.OpenDialog(DentalCAM.Localization.Language.FormatString(message, args), 3, ref dialogResult);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
            finally
            {
                Mediator.Instance.Send("ForceSetIsWindowLoading", false);
            }
        }

        /// <summary>
        /// Removes works not from calculation scope and dead areas with no dependency on work in BD.dcm
        /// </summary>
        private void CleanBdDCM(string blankFolder, out int numberOfWorks, out bool wasCalculated, out int numberOfDeadAreas)
        {
            // The corrected text is built in memory with "\n" line ends and written over BD.dcm at
            // the end. The out values report the AW count, whether a TC line follows AW directly,
            // and that TC line's count (0 otherwise).
            StringBuilder bdCorrectedText = new StringBuilder();
            numberOfWorks = 0;
            wasCalculated = false;
            numberOfDeadAreas = 0;
            using (StreamReader sr = IOStreamHelper.CreateReader(blankFolder + $"\\BD.dcm"))
            {
                bool workstarted = false;
                while (true)
                {
                    var line = sr.ReadLine();
                    if (line == null)
                        break;
                    var split = line.Split('=');

                    // Int32.Parse throws on a non-numeric AW value, which ends this blank through
                    // the caller's catch. The line after AW is read here directly, not by the
                    // loop.
                    if (split[0].Equals("AW"))
                    {
                        numberOfWorks = Int32.Parse(split[1]);
                        bdCorrectedText.Append("AW=" + numberOfWorks.ToString() + "\n");

                        var lineW1 = sr.ReadLine();
                        wasCalculated = lineW1.StartsWith("TC");

                        // When the line after AW starts with "TC", every following line up to the
                        // first containing ".stl" is dropped. The whole of that line is appended
                        // as the value of W1P0. If the file ends first, woLine is null and "W1P0="
                        // is written without a value.
                        if (wasCalculated)
                        {
                            numberOfDeadAreas = Int32.Parse(lineW1.Split('=')[1]);
                            // skip all WOP-lines because processing is aborted after dekel
                            var woLine = "";
                            while (woLine != null && !woLine.Contains(".stl"))
                            {
                                woLine = sr.ReadLine();
                            }
                            bdCorrectedText.Append("W1P0=" + woLine + "\n");
                            workstarted = true;
                        }
                        else
                        {
                            bdCorrectedText.Append(lineW1 + "\n");
                        }
                    }
                    else if (split[0].StartsWith("TC"))
                    {
                        // Every later TC line is rewritten with the count from the TC line after
                        // AW, or with 0 if there was none.
                        bdCorrectedText.Append("TC=" + numberOfDeadAreas.ToString() + "\n");
                    }
                    else if (split[0].StartsWith("W") && split[0].Contains("P14"))
                    {
                        // A W...P14 value of exactly 0 is replaced with 1000. Other values, and
                        // values that do not parse, are copied unchanged.
                        int durationInMs = 0;
                        if (Int32.TryParse(split[1], out durationInMs))
                        {
                            // dcm8 sometime stores PMS rotation duration in sub seconds => dcm9 notifies error
                            if (durationInMs == 0)
                            {
                                bdCorrectedText.Append(split[0] + "=" + "1000\n" );
                            }
                            else
                            {
                                bdCorrectedText.Append(line + "\n");
                            }
                        }
                        else
                        {
                            bdCorrectedText.Append(line + "\n");
                        }
                    }
                    else if (split[0].StartsWith("E;") && workstarted)
                    {
                        bdCorrectedText.Append("E;" + "\n");
                        break;
                    }
                    else if (split[0].StartsWith("0;"))
                    {
                        // line is dropped
                    }
                    else
                    {
                        bdCorrectedText.Append(line + "\n");
                    }
                }
            }

            IOStreamHelper.WriteAllText(blankFolder + $"\\BD.dcm", bdCorrectedText.ToString());
        }

        private string CreateTempBlank(string blankFolder, List<string> allWorks)
        {
            // Clears the global parameters because Init and Save below work on a fresh blank built
            // only from the "BZ" folder.
            GlobalV.Mp.Reset();

            // All "BZ" folders use this same path. The caller deletes it after each use, since the
            // copy here does not clear it first.
            string tmpFolderLoc = Path.Combine(Path.GetTempPath(), "DentalcamTempBlankBZ") + $"\\";
            try
            {

                Transfer.CopyFolder(blankFolder, tmpFolderLoc);
                Blank blank = new Blank();

                CleanBdDCM(tmpFolderLoc, out int oldNumberOfWorks, out bool wasCalculated, out int numberOfDeadAreas);

                // Unlike the main import, every shape's scalings are set to 1 here without any
                // material-shape check, and they stay at 1 when saving.
                blank.ReadBlank(tmpFolderLoc + @"\");
                foreach (Blank.Shape shape in blank.Shapes)
                {
                    shape.Scalings[1] = shape.Scalings[2] = shape.Scalings[0] = 1;
                    shape.ScalingsDef[1] = shape.ScalingsDef[2] = shape.ScalingsDef[0] = 1;
                }

                // Every W work folder from the source blank is copied in, so the temporary blank
                // has all works available.
                foreach (var sourceWorkFolder in allWorks)
                {
                    string workFolderName = sourceWorkFolder.Substring(sourceWorkFolder.LastIndexOf("\\") + 1);
                    Transfer.CopyFolder(sourceWorkFolder, $@"{tmpFolderLoc}\" + workFolderName);
                }

                // Init is given a blank count of 1, and BD.dcm is deleted so only the output of
                // Save remains.
                blank.Init(blank.FolderName, (short)1, 1, 0);
                File.Delete(blank.FolderName + $"\\BD.dcm");
                blank.Save(Nesting.GetMillTime(), null, null, true, null, true, true);
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
            // The path is returned even after an exception, so the caller goes on with whatever
            // was written there.
            return tmpFolderLoc;
        }


        #endregion

        #region Dialogs

        /// <summary>
        /// Shows the import information dialog with a link to the help page.
        /// </summary>
        protected bool OpenInfoDialog()
        {
            // The help link is built from the current language's help ID.
            var helpLanguage = DentalCAM.Localization.Language.GetCurrentLanguage().HelpLanguageId;
            string finalUrl = $"https://help.example/{helpLanguage}/cam9/archive-import";

            var resultLink = new Hyperlink(new Run(finalUrl))
            {
                NavigateUri = new Uri(finalUrl)
            };

            // Opens the link through the shell when the user clicks it in the dialog.
            resultLink.RequestNavigate += (s, e) =>
            {
                var psi = new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true // Ensures the link opens in the default browser
                };
                Process.Start(psi);
            };

            var inlines = new List<Inline>
            {
                new Run(Tx.T("Dentalcam8Import.Dialog.Message")),
                resultLink,
            };

            // Returns true only when the dialog reports 1; any other result cancels the import.
            return MessageWindowLogic.OpenDialog(inlines, MessageWindowLogic.Style.OkCancel, true,
                Tx.T("Dentalcam8Import.Dialog.Title"), 900, Tx.T("Dentalcam8Import.Dialog.Button")) == 1;
        }
        #endregion
    }
}
