/*
 * Keeps a static table of dead areas that are loaded from STL files in a blank's folder, and
 * writes those files plus a BD.json mapping that ties each work, or each recovered entry, to its
 * file. SaveDeadAreas and CreateDeadAreas build four files per dead area from a work's contours.
 * LoadTF scans the folder and fills `_deadAreas` (slot 0 unused). It also registers 3D objects and
 * grid collision points and rebuilds WorkSpaceCurves. The selection, deletion and visibility
 * methods then index into that array, while GetSelectedDeadAreas reads BD.json back to match the
 * selected files. LoadTF or ResetTF must run before any array-based method, because `_deadAreas`
 * starts out null.
 */
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using MeldeRix;
using MeldeRix.CNCSim;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;

namespace DentalCAM.ViewModels.Module.DeadArea
{
    public static class DeadAreas
    {
        /// <summary>
        /// Per-slot record kept in an array of structs, so every change must be written through
        /// `_deadAreas[i].Field`. A copy taken into a local would change only the copy, while the
        /// IsSelected setter would still recolour the shared 3D object.
        /// </summary>
        private struct DeadArea
        {
            /// <summary>
            /// Grid cells covered by this area. LoadTF creates index 0 as a placeholder, so
            /// AddColPoint appends from index 1 and TF_ACP reports Length - 1.
            /// </summary>
            public MyColPoint[] ColPoints;
            public bool IsDeleted;
            public bool IsCClampEnabled;
            /// <summary>
            /// Bare file name of the WS_C STL, with no folder. SelectTF compares it against
            /// Path.GetFileName, and TF_SetIsDeleted treats null or empty as a slot that was never
            /// loaded.
            /// </summary>
            public string FtcFilePath;
            /// <summary>
            /// Handle returned by World3D.Add3Delement. It stays 0 when LoadTF runs with
            /// Skip3Dworld non-zero, and 0 makes the IsSelected setter skip recolouring.
            /// </summary>
            public short ID3D;
            /// <summary>
            /// Number parsed from the file name by GetDeadAreaId, which is separate from the array
            /// slot. TryGetDeadAreaIndex maps this number to its slot.
            /// </summary>
            public int Id;

            private bool isSelected;
            public bool IsSelected
            {
                get
                {
                    return isSelected;
                }
                set
                {
                    // The flag is stored first, so the colour set below always matches the new
                    // state.
                    isSelected = value;
                    if (ID3D != 0)
                    {
                        if (isSelected)
                            World3D.Instance.SetColor3DID(ID3D, Color.FromArgb(43, 116, 223).ToArgb());
                        else
                        {
                            // Deselecting restores the colour World3D reports for the DeadArea
                            // type; every other argument is passed as zero, empty or null.
                            World3D.ColSet t_col = World3D.Instance.GetTypColor(World3D.Instance.Typ3D.DeadArea, 0, 0, 0, 0, "", 0, "", null, null, false);
                            World3D.Instance.SetColor3DID(ID3D, Color.FromArgb(t_col.R, t_col.G, t_col.b).ToArgb());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One polyline per loaded slot, added in slot order, so while LoadTF's loop completes
        /// WorkSpaceCurves[k] belongs to `_deadAreas[k + 1]`. Slots that fail to load get an empty
        /// polyline to keep that alignment.
        /// </summary>
        public static List<Polyline2df> WorkSpaceCurves;

        /// <summary>
        /// Slot 0 is left at default values. Loops starting at 0 pass over it harmlessly because
        /// its FtcFilePath is null and its ID3D is 0.
        /// </summary>
        private static DeadArea[] _deadAreas;

        /// <summary>
        /// Selects at most one area: the first undeleted slot whose file name equals the file name
        /// of selectedPath, because of the break. Earlier picks are cleared only when the
        /// properties side asks for it, and an empty path only performs that clearing.
        /// </summary>
        public static void SelectTF(string selectedPath)
        {
            // The cast assumes the mediator answers with a boolean; true means replace the
            // selection, false means add to it.
            if ((bool)Minidiator.Send("PropertiesGetClearAllBeforeSelection"))
                for (int i = 0; i < _deadAreas.Length; i++)
                {
                    _deadAreas[i].IsSelected = false;
                }

            if (selectedPath != string.Empty)
            {
                for (int i = 0; i < _deadAreas.Length; i++)
                {
                    if (_deadAreas[i].FtcFilePath == Path.GetFileName(selectedPath) && !_deadAreas[i].IsDeleted)
                    {
                        _deadAreas[i].IsSelected = true;
                        break;
                    }
                }
            }

            // All() returns true on an empty set, so with nothing selected the panel is told the
            // selection is recoverable. Each call also rereads BD.json from disk through
            // GetSelectedDeadAreas.
            Minidiator.Send("PropertiesSetDeadAreaRecoverable", GetSelectedDeadAreas().Values.All(deadArea => deadArea.Recoverable));
        }

        /// <summary>
        /// Joins the selected file names with the BD.json mapping. Every mapping entry whose
        /// DeadAreaFile exactly equals a selected FtcFilePath is returned under its mapping key.
        /// For example, if the selection is TF3_WS_C_W003.stl and the entries are W001→TF1… and
        /// W003→TF3…, only W003 is returned.
        /// </summary>
        public static Dictionary<string, DeadAreaInfo> GetSelectedDeadAreas()
        {
            var selectedDeadAreas = new Dictionary<string, DeadAreaInfo>();

            // BD.json is read from the current nesting blank's folder and must contain a
            // workDeadAreaMapping object.
            var bdJsonPath = Path.Combine(Nesting.GetBlank().FolderName, "BD.json");
            var blankDeadAreaMapping = ReadDeadAreasFromBdJson(bdJsonPath);

            foreach (var selectedDeadArea in GetSelectedTF())
            {
                foreach (var deadArea in blankDeadAreaMapping.Keys)
                {
                    if (blankDeadAreaMapping[deadArea].DeadAreaFile == selectedDeadArea)
                    {
                        selectedDeadAreas[deadArea] = blankDeadAreaMapping[deadArea];
                    }
                }
            }
          
            return selectedDeadAreas;
        }

        /// <summary>
        /// Returns file names of the selected slots in slot order, whether or not the slot is
        /// marked deleted.
        /// </summary>
        public static List<string> GetSelectedTF()
        {
            List<string> selectedTF = new List<string>();

            for (int i = 0; i < _deadAreas.Length; i++)
            {
                if (_deadAreas[i].IsSelected)
                {
                    selectedTF.Add(_deadAreas[i].FtcFilePath);
                }
            }
            return selectedTF;
        }

        /// <summary>
        /// Subtracts the dummy slot 0, so after ResetTF the result is 0.
        /// </summary>
        public static short GetDeadAreaCount()
        {
            return (short)(_deadAreas.Length - 1);
        }

        public static void ResetTF()
        {
            // A single dummy slot means the count and every loop starting at 1 see no dead areas.
            _deadAreas = new DeadArea[1];
            Mediator.Instance.Send("MainClearEmptyAreasList");
        }

        public static void CleanDeadAreaInArchiv()
        {

            DirectoryInfo di = new DirectoryInfo(Nesting.GetFolderName());

            foreach (FileInfo file in di.GetFiles())
            {
                // This is an ordinal, case-sensitive substring test, so any file whose name
                // contains "TF" anywhere in the nesting folder is deleted.
                if (file.Name.Contains("TF"))
                {
                    file.Delete();
                }
            }
        }

        /// <summary>
        /// <para>Creates dead area files for a job, and adds them to the BD.json mapping file</para>
        /// <code>jobFolder == null</code>
        /// <para>- Used for job savings to store in the Blank folder</para>
        /// <code>jobFolder != null</code>
        /// <para>- Used for backing up data from the Blank folder to the job folder</para>
        /// </summary>
        /// <param name="jsonParameters">The json parameters to store dead area information (BlankInformation.json)</param>
        /// <param name="blank">The current blank</param>
        /// <param name="jobFolder">The job folder to use for certain calculations</param>
        public static void SaveDeadAreas(Dictionary<string, object> jsonParameters, Blank blank, MP mp, bool forceDeadAreaGeneration, string jobFolder = null, bool countNumberOfEmptyAreas = false, bool useWorkNumberAsDeadAreaFile = false)
        {
            // Filled by SendTransMatrix for each work before use, and reused across all works in
            // the loop.
            float[,] matrix = null;
            short deadAreaFileIndex = 0;
            string blankFolder = blank.FolderName;
            string[] files = Directory.GetFiles(blankFolder);

            // first count if already dead area files exists
            if (!useWorkNumberAsDeadAreaFile)
            {
                foreach (string deadArea in files)
                {
                    if (Path.GetFileName(deadArea).Contains("TF") && Path.GetFileName(deadArea).Contains("_WS_C"))
                        deadAreaFileIndex++;
                }
            }

            // Dead areas are generated only for non-prefab materials that are not block-shaped and
            // have at least one work; otherwise only the mapping step below runs.
            if (Material.MaterialIsPreFabAb(blank.GetMaterialID()) == 0 && mp.CountWorks() > 0 && Material.GetMaterialShape(blank.GetMaterialID()) != ParameterAddresses.CAMMaterialShape.Block)
            {
                // Works in mp are numbered from 1 to CountWorks() inclusive.
                for (short i = 1; i <= mp.CountWorks(); i++)
                {
                    Work currentWork = mp.SendWork(i);
                    // Because `|` does not short-circuit, the Nest_MMill value is converted even
                    // when forceDeadAreaGeneration is true.
                    if (Convert.ToDouble(currentWork.GetParameter(ParameterAddresses.WorkConstants.Nest_MMill)) == 2 | forceDeadAreaGeneration == true)
                    {
                        string currentWorkFolder = currentWork.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFolderName).ToString();
                        var fileList = new List<string>();
                        foreach (string currentTF in Directory.GetFiles(blankFolder))
                        {
                            if (currentTF.Contains("TF"))
                                fileList.Add(currentTF);
                        }

                        // Files are generated only when forced or when a job folder is given. A
                        // plain save with Nest_MMill equal to 2 and no jobFolder writes nothing
                        // for that work.
                        if (forceDeadAreaGeneration || !string.IsNullOrEmpty(jobFolder)) // used for job back up or for job load
                        {
                            // The matrix comes back by ref and transforms the work's STL data into
                            // blank coordinates inside CreateDeadAreas.
                            currentWork.SendTransMatrix(ref matrix, 0, 0, false);

                            // use the same index from WXXX if the work was saved with updated code

                            short deadAreaFileIdx = useWorkNumberAsDeadAreaFile
                                ? short.Parse(
                                    currentWork.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFolderName)
                                        .ToString()
                                        .Substring(1))
                                : GetDeadAreaFileIndex(blankFolder);
                            // With useWorkNumberAsDeadAreaFile, the number is the work folder name
                            // minus its first character, so a name like W007 gives 7 and
                            // overwrites any TF7 files. Otherwise GetDeadAreaFileIndex takes the
                            // first free TF number.
                            GetDeadAreaFileNames(deadAreaFileIdx, out var ws, out var wv, out var wsc, out var wvc);
                            // WS.stl and WV.stl are read from the work's folder, and all four
                            // generated files go into the blank folder.
                            CreateDeadAreas(currentWork, matrix, blank, blank.GetWFolname(currentWork), blankFolder, ws, wsc, wv, wvc);

                            // The old entry under the plain work-folder key is dropped first. When
                            // jobFolder is set, the new key is a relative path, so the two keys
                            // would otherwise coexist.
                            if (blank.WorkDeadAreaMapping.ContainsKey(currentWorkFolder))
                            {
                                blank.WorkDeadAreaMapping.Remove(currentWorkFolder);
                            }

                            // Adding the key for the json file
                            string deadAreaFileID = (string.IsNullOrEmpty(jobFolder))
                                ? currentWorkFolder
                                : PathUtils.MakeRelativePath(blank.OriginalBlankArchive + @"\Calculated", jobFolder + @"\" + currentWorkFolder);
                            
                            // Records the WS_C file name with Recoverable set to true and the
                            // number, which LoadTF later matches against the ids it finds on disk.
                            blank.WorkDeadAreaMapping[deadAreaFileID] = new DeadAreaInfo(wsc, true, deadAreaFileIdx);
                        }
                    }
                }
            }

            // An empty mapping leaves any existing workDeadAreaMapping value in jsonParameters
            // unchanged.
            if (blank.WorkDeadAreaMapping.Any())
            {
                jsonParameters["workDeadAreaMapping"] = blank.WorkDeadAreaMapping;
            }

            var deadAreaList = new List<string>();
            if (countNumberOfEmptyAreas && !string.IsNullOrEmpty(blankFolder))
            {
                foreach (string currentTF in Directory.GetFiles(blankFolder))
                {
                    if (currentTF.Contains("TF"))
                        deadAreaList.Add(currentTF);
                }
            }
        }

        /// <summary>
        /// Create dead areas files for individual works
        /// </summary>
        public static void CreateDeadAreas(Work work, float[,] transformationMatrix, Blank blank, string workFolder, string outputFolder, string WS, string WSC, string WV, string WVC)
        {
            Meshd ds3;
            // The extrusion call gets true when the work has a parseable MinCClampPointX or a
            // blank_collcheck_closed.stl exists in workFolder; otherwise it gets false.
            if (float.TryParse(work.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out float cClampX) || File.Exists(workFolder + @"\blank_collcheck_closed.stl"))
            {
                string blankCollcheck = workFolder + @"blank_collcheck_closed.stl";
                ds3 = work.ExtrudeMeshFromContour(ContourType.WorkSpace, transformationMatrix, blank, true);
            }
            else
            {
                string blankCollcheck = workFolder + @"\WS.stl";
                ds3 = work.ExtrudeMeshFromContour(ContourType.WorkSpace, transformationMatrix, blank, false);
            }

            // Read the closed work space
            tdFe[] modiField;
            // WS.stl is read, transformed in place by the work's matrix and saved under the WS
            // name. The loop starts at 1, so element 0 is left untouched, matching the 1-based
            // reading in LoadTF.
            MW_DataGen.ReadSTL(workFolder + @"\WS.stl", out modiField, out ColoredMeshf _, false);
            for (int i = 1; i < modiField.Length; i++)
            {
                World3D.Instance.TransDfe3D(ref modiField[i], ref transformationMatrix);
            }

            MW_DataGen.SaveFieldInFile(ref modiField, outputFolder + @"\" + WS, false);
            // The extrusion is centred on Z = 0. For example, a box from z 2 to 10 has centre 6,
            // so it is moved down by 6 and spans -4 to 4.
            if (ds3.BoundingBox != null)
            {
                // Find the center Z of the newly-created object and move it down by that amount so it is centered
                ds3.Move(new Vectord(0, 0, -ds3.BoundingBox.Center.Z));
            }
            // Check to see if the workspace is to be extruded more because C-clamp
            // If there are no C-clamp holes, block needs to be machined lower
            if (work.ContourWSHole != null && work.ContourWSHole.Count != 0)
            {
                // When hole contours exist, the hole extrusion, also centred on Z, is subtracted
                // from the workspace extrusion, and the result becomes the WS_C file.
                MeshToolkit.MeshHandle mainMesh = new MeshToolkit.MeshHandle();
                MeshToolkit.MeshHandle subMesh = new MeshToolkit.MeshHandle();
                mainMesh.AddMesh(ds3);

                Meshd cClamp = work.ExtrudeMeshFromContour(ContourType.WorkSpaceHole, transformationMatrix, blank);
                cClamp.Move(new Vectord(0, 0, -cClamp.BoundingBox.Center.Z));

                subMesh.AddMesh(cClamp);

                // Difference keeps mainMesh minus subMesh.
                var mesh = MeshToolkit.Operations.BooleanOperation(mainMesh, (int)MeshToolkit.MeshBooleanOperation.Difference, null, subMesh, null);
                var extract = mesh.ExtractMWMesh();

                // spezial case: If no work space is needed for this workpiece, save the mesh by using the course contour
                if (extract.BoundingBox == null)
                {
                    MeshHelper.WriteSTL(ds3, outputFolder + @"\" + WSC);
                }
                else
                {
                    MeshHelper.WriteSTL(extract, outputFolder + @"\" + WSC);
                }
            }
            else
            {
                MeshHelper.WriteSTL(ds3, outputFolder + @"\" + WSC);
            }

            // The same read, transform and save sequence runs for WV.stl, and WV_C is then built
            // from the WorkV extrusion centred on Z.
            MW_DataGen.ReadSTL(workFolder + @"\WV.stl", out modiField, out ColoredMeshf _, false);
            for (int i = 1; i < modiField.Length; i++)
            {
                World3D.Instance.TransDfe3D(ref modiField[i], ref transformationMatrix);
            }

            MW_DataGen.SaveFieldInFile(ref modiField, outputFolder + @"\" + WV, false);
            ds3 = work.ExtrudeMeshFromContour(ContourType.WorkV, transformationMatrix, blank);
            ds3.Move(new Vectord(0, 0, -ds3.BoundingBox.Center.Z)); // Mitte berechnen und um diesen Wert runter verschieben
            MeshHelper.WriteSTL(ds3, outputFolder + @"\" + WVC);
        }

        /// <summary>
        /// Loop continously until name can be applied.
        /// </summary>
        private static short GetDeadAreaFileIndex(string directory)
        {
            // Probes TF{n}_WS.stl upward from 1 and returns the first number with no file. If TF1
            // and TF2 exist but TF3 does not, it returns 3 even when TF4 exists, so gaps are
            // reused.
            short index = 1;
            while (File.Exists(Path.Combine(directory, $@"TF{index}_WS.stl")))
                index++;

            return index;
        }
        /// <summary>
        /// Get Names for individual deadarea files
        /// </summary>
        public static void GetDeadAreaFileNames(int id, out string WS, out string WV, out string WSConcrete, out string WVConcrete)
        {
            (WS, WV, WSConcrete, WVConcrete) = GetDeadAreaFileNames(id);
        }

        /// <summary>
        /// All four names share the id. The WS_C and WV_C names append _W plus
        /// Format.fctAddZeros(id, 3); GetDeadAreaId reads exactly three characters after that W, so
        /// this part must be three characters long.
        /// </summary>
        public static (string WS, string WV, string WSConcrete, string WVConcrete) GetDeadAreaFileNames(int id)
        {
            string wsFileName = "TF" + id + "_WS.stl";
            string wvFileName = "TF" + id + "_WV.stl";
            string wscFileName = "TF" + id + "_WS_C_W" + Format.fctAddZeros(id + "", 3) + ".stl";
            string wvcFileName = "TF" + id + "_WV_C_W" + Format.fctAddZeros(id + "", 3) + ".stl";
            return (wsFileName, wvFileName, wscFileName, wvcFileName);
        }

        /// <summary>
        /// Deletes the four files, then removes the mapping entry whose DeadAreaFile equals the
        /// WS_C name. File.Delete does not throw on a missing file, but First throws
        /// InvalidOperationException if no entry matches, after the files are already gone.
        /// </summary>
        public static void DeleteDeadAreaFiles(int deadAreaId)
        {
            string wsFileName;
            string wvFileName;
            string wscFileName;
            string wvcFileName;

            string currentBlankFolder = Nesting.GetBlank().FolderName;

            GetDeadAreaFileNames(deadAreaId, out wsFileName, out wvFileName, out wscFileName, out wvcFileName);

            // FolderName and the file name are joined directly, so FolderName must already end
            // with a path separator.
            File.Delete(currentBlankFolder + wsFileName);
            File.Delete(currentBlankFolder + wvFileName);
            File.Delete(currentBlankFolder + wscFileName);
            File.Delete(currentBlankFolder + wvcFileName);

            // This changes the in-memory mapping only; BD.json is rewritten elsewhere, for example
            // by LoadTF.
            var workDeadAreaMappingElementOfDeleteElement = Nesting.GetBlank().WorkDeadAreaMapping.First(a => a.Value.DeadAreaFile.ToString().Equals(wscFileName));
            Nesting.GetBlank().WorkDeadAreaMapping.Remove(workDeadAreaMappingElementOfDeleteElement.Key);
        }

        /// <summary>
        /// Identify the dead area id based on the name of the file.
        /// </summary>
        /// <param name="filename">File to be parsed.</param>
        /// <returns>Return the id.</returns>
        public static int GetDeadAreaId(string filename)
        {
            string numberWithZeros;
            // can be either: work0010_TF9_WS_C_W009.stl, or TF1_WS_C.stl
            string[] t1 = filename.Split('_');
            // Example: work0010_TF9_WS_C_W009.stl splits into five parts. The last part, W009.stl,
            // yields 009 at positions 1 to 3, which gives 9. TF12_WS_C_W012.stl splits into four
            // parts and gives 12.
            if (t1.Length >= 4)
            {
                numberWithZeros = t1[t1.Length - 1].Substring(1, 3);
            }
            else
            {
                // Example: TF1_WS_C.stl splits into three parts, and removing the first two
                // characters of TF1 leaves 1.
                numberWithZeros = t1[0].Substring(2);
            }

            return Convert.ToInt32(numberWithZeros);
        }

        /// <summary>
        /// Gets all of the dead area IDs based on all files inside of the Blank folder
        /// </summary>
        public static int[] GetAllDeadAreaIds(string blankFolderDir)
        {
            var listOfDeadAreaIds = new List<int>();

            foreach (var filePath in Directory.GetFiles(blankFolderDir))
            {
                string currentFileName = Path.GetFileName(filePath);
                // Every file containing _WS_C counts, so two such files with the same number put
                // that id in the list twice, and LoadTF then makes two slots for it.
                if (currentFileName.Contains("_WS_C"))
                {
                    var deadAreaIdOfCurrentFile = GetDeadAreaId(currentFileName);
                    listOfDeadAreaIds.Add(deadAreaIdOfCurrentFile);
                }
            }

            // Ascending order makes LoadTF's slot order follow the ids.
            listOfDeadAreaIds.Sort();

            return listOfDeadAreaIds.ToArray();
        }

        public static int[] GetLoadedDeadAreaIds()
        {
            // Ids of slots 1 onward in slot order, including deleted slots.
            return _deadAreas.Skip(1).Select(deadArea => deadArea.Id).ToArray();
        }

        /// <summary>
        /// This function is called after dead areas have been loaded and are read to process
        /// If there are unusued dead area files in the files system, it will load the files,
        /// but also update the blank information to indicate to the client that they can be used without 
        /// project regeneration
        /// </summary>
        /// <param name="blank">Selected blank</param>
        /// <param name="blankFolderDir">The directory to look for dead area files</param>
        public static void LoadTF(Blank blank, ref byte Skip3Dworld, string isCClampEnabled = "", string blankFolderDir = "")
        {

            // Needed only for Add3Delement when the 3D world is not skipped.
            Simulator simulator = Mediator.Instance.Send("MainGetMainSimulator") as Simulator;

            tdFe[] workSpace = null;
            // File names are appended directly to this folder later, so it must end with a path
            // separator.
            if (blankFolderDir == "")
            {
                blankFolderDir = Nesting.GetFolderName();
            }
            // The grid step turns model coordinates into collision-grid cell indices in the loops
            // below.
            float gridSize = World3D.Instance.collisionGrid.GetColGridStep();
            WorkSpaceCurves = new List<Polyline2df>();

            //Find all of the dead area ids
            var deadAreaIds = GetAllDeadAreaIds(blankFolderDir);

            // The array is rebuilt from scratch with one extra dummy slot, so earlier selection,
            // deletion and C-clamp state is discarded.
            _deadAreas = new DeadArea[deadAreaIds.Length + 1];
            try
            {
                bool deletedDeadAreaFilesFromBlankMappingFile = false;

                for (short i = 1; i < _deadAreas.Length; i++)
                {

                    _deadAreas[i].Id = deadAreaIds[i - 1];
                    _deadAreas[i].ColPoints = new MyColPoint[1];
                    // This goes through the setter while ID3D is still 0, so no recolouring
                    // happens.
                    _deadAreas[i].IsSelected = false;
                    GetDeadAreaFileNames(deadAreaIds[i - 1], out var ws, out var wv, out var wsc, out var wvc);
                    string currentTFname = ws;
                    string wvFileName = wv;
                    string wscFileName = wsc;
                    string wvcFileName = wvc;
                    string[] t4 = Directory.GetFiles(blankFolderDir);
                    string ftcReadinName = string.Empty;
                    // Accepts any file whose name contains the WS_C base name, such as
                    // work0010_TF9_WS_C_W009.stl. If several files match, the last one in the
                    // listing wins.
                    foreach (string x in t4)
                    {
                        string y = Path.GetFileNameWithoutExtension(x);
                        if (y.Contains(wscFileName.Split('.')[0]))
                        {
                            ftcReadinName = y + ".stl";
                        }

                        if (y.Contains(wvcFileName.Split('.')[0]))
                        {
                            wvcFileName = y + ".stl";
                        }
                    }

                    // Only this slot is skipped. Its FtcFilePath stays null, so selection and
                    // deletion ignore it.
                    if (ftcReadinName == string.Empty)
                    {
                        // if we couldn't load the tf file for any reason, skip this TF file.
                        ExceptionHandler.LogMessage($"Unable to load dead area. Id: {deadAreaIds[i - 1]}");
                        // Only this zone is skipped, with an empty curve so later curves keep their
                        // zone index; the remaining zones and the steps after the loop still run.
                        WorkSpaceCurves.Add(new Polyline2df());
                        continue;
                    }

                    // An id found on disk but missing from the mapping is added under
                    // PreviouslyMissingDeadArea_<id> with Recoverable set to false. BD.json is
                    // then written once after the loop.
                    if (!blank.WorkDeadAreaMapping.Values.Any(deadArea => deadArea.Index == deadAreaIds[i-1]))
                    {
                        string previouslyMissingDeadArea = $"PreviouslyMissingDeadArea_{deadAreaIds[i-1]}";
                        blank.WorkDeadAreaMapping[previouslyMissingDeadArea] = new DeadAreaInfo(wscFileName, false, deadAreaIds[i - 1]);
                        deletedDeadAreaFilesFromBlankMappingFile = true;
                    }
                     
                    _deadAreas[i].FtcFilePath = ftcReadinName;
                    // Skip3Dworld is only read here and below; a non-zero value leaves ID3D at 0
                    // and skips collision refresh.
                    if (Skip3Dworld == 0)
                        _deadAreas[i].ID3D = World3D.Instance.Add3Delement(simulator, blankFolderDir + ftcReadinName, World3D.Instance.Typ3D.DeadArea,
                            blank.GetShape(), i, 0, 1);

                    Polyline2df potentialCurve = new Polyline2df();
                    // Collision points and the curve are built only when ShowWorkSpace returns 1;
                    // otherwise the slot keeps only the placeholder point and gets an empty curve.
                    if (Material.ShowWorkSpace((int)blank.GetShape().MaterialID) == 1)
                    {
                        MW_DataGen.ReadSTL(blankFolderDir + currentTFname, out workSpace, out ColoredMeshf _, false);

                        // Reads entries 1 through (Length - 1) / 2, so only the first half is
                        // used. A field of Length 7 or 8 reads entries 1 to 3. Each endpoint is
                        // snapped by rounding: 12.3 divided by a step of 0.5 is 24.6, which
                        // becomes cell 25.
                        for (int t1 = 1; t1 <= (workSpace.Length - 1f) / 2f; t1++)
                        {

                            AddColPoint(i, (int)Math.Round(workSpace[t1].Point1X / gridSize), (int)Math.Round(workSpace[t1].Point1Y / gridSize));
                            AddColPoint(i, (int)Math.Round(workSpace[t1].Point2X / gridSize), (int)Math.Round(workSpace[t1].Point2Y / gridSize));
                            potentialCurve.AddPoint(new Point2d<float>(workSpace[t1].Point1X, workSpace[t1].Point1Y));
                            potentialCurve.AddPoint(new Point2d<float>(workSpace[t1].Point2X, workSpace[t1].Point2Y));
                        }

                        // WV data adds collision points only; it is not added to the workspace
                        // curve.
                        MW_DataGen.ReadSTL(blankFolderDir + wvFileName, out workSpace, out ColoredMeshf _, false);

                        for (int t1 = 1; t1 <= (workSpace.Length - 1f) / 2f; t1++)
                        {
                            AddColPoint(i, (int)Math.Round(workSpace[t1].Point1X / gridSize), (int)Math.Round(workSpace[t1].Point1Y / gridSize));
                            AddColPoint(i, (int)Math.Round(workSpace[t1].Point2X / gridSize), (int)Math.Round(workSpace[t1].Point2Y / gridSize));
                        }
                    }

                    WorkSpaceCurves.Add(potentialCurve);

                    // Runs after this slot's points are complete, so the grid sees the full set.
                    if (Skip3Dworld == 0)
                        World3D.Instance.collisionGrid.RefreshDeadAreaCollisions(i, blank);
                }

                if (deletedDeadAreaFilesFromBlankMappingFile)
                {
                    WriteDeadAreasToBdJson(Path.Combine(blank.FolderName, "BD.json"), blank.WorkDeadAreaMapping);
                }
            }
            catch (Exception err)
            {
                ExceptionHandler.TraceException(err);
            }


            // Semicolon list in which item k applies to slot k + 1. For example, 1;0;;1 sets slot
            // 1 true, slot 2 false, leaves slot 3 unchanged and sets slot 4 true. The default
            // empty string yields one blank item, which is ignored.
            string[] t7 = isCClampEnabled.Split(';');
            for (short i = 0; i < t7.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(t7[i]) && byte.TryParse(t7[i], out var t8))
                    _deadAreas[i + 1].IsCClampEnabled = Convert.ToBoolean(t8);
            }

            // Right after loading no slot is deleted, so every slot is made visible.
            SetTFedit(0);

            Minidiator.Send("MainUpdateEmptyAreasSource");
        }


        /// <summary>
        /// Fetches all dead area files and their associated stl files from the BD.json file
        /// </summary>
        private static Dictionary<string, DeadAreaInfo> ReadDeadAreasFromBdJson(string bdJsonPath)
        {
            var blankDeadAreaMapping = new Dictionary<string, DeadAreaInfo>();
            var bdJsonContent = File.ReadAllText(bdJsonPath);
            var jsonObj = JObject.Parse(bdJsonContent);
            // Each property of this object must hold DeadAreaFile, Recoverable and Index;
            // enumerating a JObject yields JProperty items, which the cast below relies on.
            var deadAreaMappingArray = jsonObj["workDeadAreaMapping"];

            foreach (var jToken in deadAreaMappingArray)
            {
                var deadArea = (JProperty)jToken;
                var deadAreaName = deadArea.Name;
                var deadAreaInfo = new DeadAreaInfo(deadArea.Value["DeadAreaFile"].ToString(), bool.Parse(deadArea.Value["Recoverable"].ToString()), int.Parse(deadArea.Value["Index"].ToString()));
                blankDeadAreaMapping[deadAreaName] = deadAreaInfo;
            }

            return blankDeadAreaMapping;
        }

        /// <summary>
        /// Writes the blank's deadAreaMapping dictionary to its json file
        /// </summary>
        /// <param name="bdJsonPath">Path to the BD.json file</param>
        /// <param name="deadAreaMapping">deadAreaMapping for the blank</param>
        private static void WriteDeadAreasToBdJson(string bdJsonPath, Dictionary<string, DeadAreaInfo> deadAreaMapping)
        {
            var bdJsonContentString = File.ReadAllText(bdJsonPath);
            var jsonObj = JObject.Parse(bdJsonContentString);

            // Only the workDeadAreaMapping property is replaced, and other BD.json content is
            // kept. Reading it back depends on DeadAreaInfo serializing to the same three property
            // names.
            jsonObj["workDeadAreaMapping"] = JObject.FromObject(deadAreaMapping);

            var jsonObjString = jsonObj.ToString();
            File.WriteAllText(bdJsonPath, jsonObjString);
        }

        #region Dead Area Function

        private struct MyColPoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        ///     <para>Adds a MyColPoint to a dead area based on index</para>
        ///     <para>deadAreaIdx is which dead area to add</para>
        ///     <para>X and Y represent the point</para>
        /// </summary>
        private static void AddColPoint(short deadAreaIdx, int X, int Y)
        {
            // Each call grows the array by one, copying it in full, and must index through
            // `_deadAreas` because the element is a struct.
            Array.Resize(ref _deadAreas[deadAreaIdx].ColPoints, _deadAreas[deadAreaIdx].ColPoints.Length + 1);
            _deadAreas[deadAreaIdx].ColPoints[_deadAreas[deadAreaIdx].ColPoints.Length - 1].X = X;
            _deadAreas[deadAreaIdx].ColPoints[_deadAreas[deadAreaIdx].ColPoints.Length - 1].Y = Y;
        }

        public static void TF_SetIsDeleted(int deadAreaId, bool deleted)
        {
            var simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
            for (int i = 0; i < _deadAreas.Length; i++)
            {
                // Matches by Id, not by slot, and acts only on the first loaded, undeleted slot
                // with that Id. Unloaded slots are passed over.
                if (!_deadAreas[i].IsDeleted && _deadAreas[i].FtcFilePath != null && _deadAreas[i].FtcFilePath != string.Empty && _deadAreas[i].Id == deadAreaId)
                {
                    _deadAreas[i].IsDeleted = deleted;
                    World3D.Instance.Remove3DID(simulator, _deadAreas[i].ID3D);
                    // Collisions are refreshed for the area and then for every work, so works no
                    // longer see the removed area.
                    World3D.Instance.collisionGrid.RefreshDeadAreaCollisions((short)i);
                    for (short j = 1; j <= GlobalV.Mp.CountWorks(); j++)
                        World3D.Instance.collisionGrid.RefreshWorkCollisions(j);

                    // File and mapping removal runs after the 3D object is already gone, so an
                    // exception here leaves the in-memory state changed.
                    DeleteDeadAreaFiles(deadAreaId);

                    break;
                }
            }
        }

        /// <summary>
        /// <para>Try to get index of deadarea based on an id</para>
        /// <para>If the deadArea is missing, return -1</para>
        /// </summary>
        public static bool TryGetDeadAreaIndex(int id, out short index)
        {
            // Searches from slot 1 and returns the first slot with that Id, including deleted
            // slots; index is -1 when none is found.
            for (short i = 1; i < _deadAreas.Count(); i++)
            {
                if (_deadAreas[i].Id == id)
                {
                    index = i;
                    return true;
                }
            }

            index = -1;
            return false;
        }

        public static bool TF_IsDeleted(short index)
        {
            return _deadAreas[index].IsDeleted;
        }
        public static int TF_ACP(short index)
        {
            // Excludes the placeholder, so valid cpIdx values for TF_SendCP run from 1 to this
            // count.
            return _deadAreas[index].ColPoints.Length - 1;
        }

        public static void TF_SendCP(short deadAreaIdx, int cpIdx, ref int X, ref int Y)
        {
            X = _deadAreas[deadAreaIdx].ColPoints[cpIdx].X;
            Y = _deadAreas[deadAreaIdx].ColPoints[cpIdx].Y;
        }

        public static void TF_CheckClick(short ID3D)
        {
            Mediator.Instance.Send("MainEmptyAreasSelectionUpdated", ID3D - 1);
        }

        public static void SetTFedit(byte Zs, Simulator simulator = null)
        {
            if (simulator == null)
            {
                simulator = Mediator.Instance.Send("MainGetMainSimulator") as Simulator;
            }
            // Zs equal to 2 hides every slot; any other value shows undeleted slots and hides
            // deleted ones.
            for (int i = 1; i < _deadAreas.Length; i++)
            {
                byte t1;
                if (Zs == 2)
                {
                    t1 = 0;
                }
                else
                {
                    t1 = Convert.ToByte(!_deadAreas[i].IsDeleted);
                }

                World3D.Instance.Set3DobVisible(simulator, _deadAreas[i].ID3D, t1, false);
            }



        }

        public static void CheckTFDS_DC6(string tmp, List<PathSets> P)
        {
            // Parses X=<n>; and Y=<n>; from tmp. For G1 X=1500;Y=-1000;, "X=" is at 3, so t1 is 4;
            // ";" is at 9, so t2 is 10; Substring(5, 4) gives 1500. That becomes 1.5, which
            // divided by a GetMW_GS() of 0.5 gives 3.
            short t1 = (short)(tmp.IndexOf("X=") + 1);
            short t2 = (short)(tmp.IndexOf(";", t1) + 1);
            int t3 = (int)Math.Round((Convert.ToDouble(tmp.Substring(t1 + 1, t2 - t1 - 2)) / 1000) / MW_DataGen.GetMW_GS());
            t1 = (short)(tmp.IndexOf("Y=") + 1);
            t2 = (short)(tmp.IndexOf(";", t1) + 1);
            int t6 = (int)Math.Round((Convert.ToDouble(tmp.Substring(t1 + 1, t2 - t1 - 2)) / 1000) / MW_DataGen.GetMW_GS() * -1);
            P.Add(new PathSets() { X = t3, Y = t6 });
        }
        #endregion
    }
}
