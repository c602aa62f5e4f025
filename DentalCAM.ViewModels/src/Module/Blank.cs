/*
 * Models one blank archive: its shapes, works, drops, bars and dead-area mapping, loaded from a
 * folder and saved back to it. ReadBlank fills the fields either from the line-based BD.dcm file
 * or from BD.json. Init (for BD.dcm, reading on past the AW= line) or InitFromJson (from the Works
 * dictionaries) then runs InitializeVisualizer, InitializeWork, collision refresh and
 * UpdateVisualizationInfo to rebuild works in GlobalV.Mp and the 3D scene. Save writes the machine
 * profile's works back as BD.json, and static helpers derive blank-ID suffixes and archive paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module.DeadArea;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using columnParamaterDataPair
    =
    System.Collections.Generic.Dictionary<string, object>;
using MeldeRix;
using MeldeRix.CNCSim;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Raises PropertyChanged only for NumberOfWorks. Every other property is a plain
    /// auto-property, so a bound view sees no other change events.
    /// </summary>
    public class Blank : INotifyPropertyChanged
    {
        #region Constants

        /// <summary>
        /// Backing field for NumberOfWorks, so the setter can compare old and new values before it
        /// notifies.
        /// </summary>
        private int _numberOfWorks;
        public string FolderName { get; set; }
        /// <summary>
        /// The subfolder name under the original archive that holds calculated jobs. ReadBlank also
        /// uses it to cut legacy dead-area keys down to the part from this name onward.
        /// </summary>
        public const string CALCULATED_DIRECTORY_FOLDERNAME = "Calculated";

        #endregion

        /// <summary>
        /// Pairs an archive folder name with a blank ID. Nothing in this class reads or writes it.
        /// </summary>
        public struct BlankSets
        {
            public string folderName;
            public string ID;
        } ;

        /// <summary>
        /// One drop as stored in BD.json. W is the 1-based work number that InitializeWork matches
        /// against its work counter. x, Y, D0 and D1 are stored values that are divided by 1000
        /// when AddDrop is called.
        /// </summary>
        public struct DDrop
        {
            public int W;
            public float x;
            public float Y;
            public float D0;
            public float D1;
        }

        /// <summary>
        /// Per-shape blank data. GetShapes returns only the first one for Disc and Prefab materials
        /// and all of them otherwise, and that rule drives visualisation, saving and ID lookups.
        /// </summary>
        public class Shape
        {
            public int MaterialID { get; set; }
            public short BlankID { get; set; }
            public bool IsIonJob { get; set; }
            public bool IsWetJob { get; set; }

            public string Diameter { get; set; }
            public string BlankName { get; set; }
            public float BlankHeight { get; set; }
            public string Color { get; set; }
            public short NumberOfColoredLayers { get; set; }
            /// <summary>
            /// Used as the number N in the archive file Block{N}.stl, both when the legacy import
            /// writes blocks and when InitializeVisualizer loads them.
            /// </summary>
            public short BlockPosition { get; set; }
            public bool IsDeleted { get; set; }
            /// <summary>
            /// Three factors for X, Y and Z. The legacy reader stores them divided by 10000, so
            /// SX=10250 becomes 1.025.
            /// </summary>
            public List<float> Scalings { get; set; }
            /// <summary>
            /// The X entry also scales the imported Z heights in UpdateWorkParameters.
            /// </summary>
            public List<float> ScalingsDef { get; set; }
            public List<float> Layers { get; set; }
            public bool IsMultiScaling { get; set; }

            /// <summary>
            /// Not written to BD.json. Only the legacy BD.dcm reader sets it, from the MI= line.
            /// </summary>
            [JsonIgnore]
            public short MaterialIndex { get; set; }
        }

        public int MaterialID { get; set; }
        public short ArchivIndex { get; set; }
        public short EngineType { get; set; }
        public string ID { get; set; }
        public string GeometryFile { get; set; }
        public string LotNumber { get; set; }
        public string BlankNote { get; set; }
        public string SoftwareVersion { get; set; }
        public string RemainingSpace { get; set; }

        /// <summary>
        /// Strips every '%' from both ends and parses the rest, so "75%" gives 75. Null gives 0,
        /// and any other non-numeric text throws from Convert.ToInt32.
        /// </summary>
        public int RemainingSpacePercentage =>
            RemainingSpace != null ? Convert.ToInt32(RemainingSpace.Trim('%')) : 0;

        /// <summary>
        /// Joins year, month and day with '/' without zero padding, so a single-digit month or day
        /// stays one character long.
        /// </summary>
        public string CreationDate =>
            CreationTime.Year + "/" + CreationTime.Month + "/" + CreationTime.Day;

        public DateTime CreationTime { get; set; }

        public bool IsDC6Blank { get; set; }

        public string _Z4Scaling { get; set; }

        public bool areEmptyAreasLoaded { get; set; }

        /// <summary>
        /// Prefers the write time of BD.json, falls back to BD.dcm, and returns the current time
        /// when neither file exists. These paths insert a backslash after FolderName.
        /// </summary>
        public DateTime GetModificationTime()
        {
            if (File.Exists(FolderName + "\\BD.json"))
                return new FileInfo(FolderName + "\\BD.json").LastWriteTime;
            if (File.Exists(FolderName + "\\BD.dcm"))
                return new FileInfo(FolderName + "\\BD.dcm").LastWriteTime;
            return DateTime.Now;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed on another thread
        /// between the null check and the call cannot cause a null invocation.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            var h = PropertyChanged;
            if (h != null)
                h(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Setting the same value is a no-op and raises no event. ReadBlank assigns this property,
        /// so loading a blank notifies listeners only when the count changes.
        /// </summary>
        public int NumberOfWorks
        {
            get { return _numberOfWorks; }
            set
            {
                if (_numberOfWorks == value)
                    return;
                _numberOfWorks = value;
                OnPropertyChanged("NumberOfWorks");
            }
        }

        /// <summary>
        /// Drops read from BD.json. InitializeWork uses them only in the JSON path (reader ==
        /// null), and it tolerates a null list.
        /// </summary>
        public List<DDrop> Drops { get; set; }
        /// <summary>
        /// Bar records from BD.json. Each is a dictionary whose "W1" entry is a 1-based work number
        /// that InitializeWork resolves against ActualWorks.
        /// </summary>
        public List<columnParamaterDataPair> bars { get; set; }
        public string MachineType { get; set; }
        public short MachineIndex { get; set; }
        public byte ActiveShapeIndex { get; set; }
        public int JobIdInArchive { get; set; }

        public int JobIdInTransfer { get; set; }

        /// <summary>
        /// Read from the global settings table each time, so a change of the archive folder setting
        /// affects every later path conversion.
        /// </summary>
        protected string ArchiveDir => GlobalV.S[(int) ParameterAddresses.HK.Set.ArchiveFolder].GetVal().ToString();

        public string CurrentCalculatedJobFolder { get; set; }

        /// <summary>
        /// Only the relative form, CurrentCalculatedJobFolder, is persisted. This wrapper converts
        /// relative to the archive folder on each get and set.
        /// </summary>
        [JsonIgnore]
        public string CurrentCalculatedJobFolderAbsolute
        {
            get => PathUtils.MakeAbsolutePath(ArchiveDir, CurrentCalculatedJobFolder);
            set => CurrentCalculatedJobFolder = PathUtils.MakeRelativePath(ArchiveDir, value);
        }

        public List<string> CalculatedJobsFolders { get; set; }

        /// <summary>
        /// Stored paths are relative to ApplicationInfo.UserDataPath, not to the archive folder
        /// used by CurrentCalculatedJobFolderAbsolute. The getter returns null when the stored list
        /// is null.
        /// </summary>
        [JsonIgnore]
        public List<string> CalculatedJobsFoldersAbsolute
        {
            get => CalculatedJobsFolders?.Select(
                    folder => PathUtils.MakeAbsolutePath(ApplicationInfo.UserDataPath, folder))
                .ToList();

            // Assigning null stores an empty list rather than null, so the stored list is never
            // null after this setter runs.
            set => CalculatedJobsFolders = value?.Select(
                    folder => PathUtils.MakeRelativePath(ApplicationInfo.UserDataPath, folder))
                .ToList() ?? new List<string>();
        }

        public string OriginalBlankArchive => GetOriginalBlankArchive(ID);

        /// <summary>
        /// Usage is marked by the BIU.txt file in FolderName. True creates or truncates it and
        /// closes the handle at once. False deletes it only if present, so clearing twice does not
        /// throw.
        /// </summary>
        public bool IsBeingUsed
        {
            get { return File.Exists(IsInUseFile); }
            set
            {
                if (value)
                {
                    // Creating the file and closing it immediatly right away
                    File.Create(IsInUseFile).Dispose();
                }
                else if (File.Exists(IsInUseFile))
                {
                    File.Delete(IsInUseFile);
                }
            }
        }

        public string IsInUseFile => FolderName + "\\BIU.txt";
        public bool IsNested { get; set; }

        public bool IsUnderCalculation { get; set; }

        /// <summary>
        /// Reset sets -1. Save writes the value and ReadBlank copies it back.
        /// </summary>
        public int ToolUsageSequenceIndex { get; set; }

        public bool ErrorOrCanceledCalculation { get; set; }

        public bool IsInCalculationQueue { get; set; }
        
        public Dictionary<string, DeadAreaInfo> WorkDeadAreaMapping { get; set; }

        public double MillTime { get; set; }

        public List<columnParamaterDataPair> Works { get; set; }
        public List<Work> ActualWorks { get; set; }
        public List<Shape> Shapes { get; set; }
        /// <summary>
        /// Filled by InitializeDeletedShapesPrefixSum. Entry i counts the deleted shapes from index
        /// 0 to i.
        /// </summary>
        public List<int> DeletedShapesPrefixSum { get; set; }
        
        /// <summary>
        /// Starts empty and grows on demand in SetShapeBoundingBox. Slots that were never set stay
        /// null.
        /// </summary>
        private BoundingBoxf2D[] shapeBoundingBoxes = new BoundingBoxf2D[0];

        /// <summary>
        /// Reset runs here, so a new Blank always starts with empty, non-null Works, ActualWorks,
        /// Shapes, CalculatedJobsFolders and mapping collections.
        /// </summary>
        public Blank()
        {
            Reset();
        }

        /// <summary>
        /// Shared by the constructor and ReadBlank, so reloading into an existing instance drops
        /// the previous shapes and works before the new data is read. Drops, bars and
        /// DeletedShapesPrefixSum are not touched here.
        /// </summary>
        private void Reset()
        {
            Works = new List<columnParamaterDataPair>();
            WorkDeadAreaMapping = new Dictionary<string, DeadAreaInfo>();

            CalculatedJobsFolders = new List<string>();
            ActualWorks = new List<Work>();
            Shapes = new List<Shape>();
            IsUnderCalculation = false;
            ToolUsageSequenceIndex = -1;
        }

        /// <summary>
        /// An out-of-range index falls back to the last shape, so with three shapes GetShape(5) and
        /// GetShape(-1) both return Shapes[2]. With an empty list the fallback index is -1 and the
        /// list indexer throws, so callers need at least one shape.
        /// </summary>
        public Shape GetShape(int index = 0)
        {
            if (index >= 0 && index < Shapes.Count)
            {
                return Shapes[index];
            }
            return Shapes[Shapes.Count - 1];
        }

        public float GetHeight()
        {
            return GetShape().BlankHeight;
        }

        public int GetShapeSize()
        {
            return Shapes.Count;
        }

        /// <summary>
        /// When shapeIndex is at or past the end, the array grows to shapeIndex + 1. Setting index
        /// 3 on an empty array leaves slots 0 to 2 null, and GetShapeBoundingBox treats those as
        /// unset.
        /// </summary>
        public void SetShapeBoundingBox(int shapeIndex, float minX, float minY, float maxX, float maxY)
        {
            if (shapeBoundingBoxes.Length <= shapeIndex) 
                Array.Resize(ref shapeBoundingBoxes, shapeIndex + 1);
            
            shapeBoundingBoxes[shapeIndex] = new BoundingBoxf2D(new Point2d<float>(minX, minY), new Point2d<float>(maxX, maxY));
        }

        /// <summary>
        /// Missing or null entries give a fresh default box instead of null. A negative index still
        /// throws.
        /// </summary>
        public BoundingBoxf2D GetShapeBoundingBox(int shapeIndex)
        {
            if (shapeIndex >= shapeBoundingBoxes.Length || shapeBoundingBoxes[shapeIndex] == null)
                return new BoundingBoxf2D();
            return shapeBoundingBoxes[shapeIndex];
        }

        /// <summary>
        /// ReferencePoint is 1-based, so a work with reference point 1 belongs to Shapes[0]. Init
        /// numbers these points in ActualWorks order for block materials.
        /// </summary>
        public Shape GetShapeContainingWork(Work work)
        {
            var wPos = Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
            return Shapes[wPos - 1];
        }

        /// <summary>
        /// Builds a running count of deleted shapes. Flags [false, true, false, true] give [0, 1,
        /// 1, 2]. It uses GetShapes, so Disc and Prefab blanks get a single entry, and an empty
        /// Shapes list throws.
        /// </summary>
        public void InitializeDeletedShapesPrefixSum()
        {
            var shapes = GetShapes();
            DeletedShapesPrefixSum = new List<int> {Convert.ToInt32(shapes[0].IsDeleted)};
            for (var i = 1; i < shapes.Count; i++)
            {
                DeletedShapesPrefixSum.Add(DeletedShapesPrefixSum[i - 1] + (shapes[i].IsDeleted ? 1 : 0));
            }
        }
        
        /// <summary>
        /// The material of the first shape decides the case. Disc and Prefab blanks expose only
        /// their first shape, and every other material returns a new list holding the same Shape
        /// objects, so callers can change the list without changing Shapes.
        /// </summary>
        public List<Shape> GetShapes()
        {
            if (Material.GetMaterialShape(Shapes[0].MaterialID) != ParameterAddresses.CAMMaterialShape.Disc 
                && Material.GetMaterialShape(Shapes[0].MaterialID) != ParameterAddresses.CAMMaterialShape.Prefab)
                return new List<Shape>(Shapes);

            return new List<Shape> {Shapes[0]};
        }

        /// <summary>
        /// Fields are filled from whichever format is present. FolderName is assigned only at the
        /// end of the try block, so a failure anywhere leaves the previous FolderName and is only
        /// traced. folderName is joined to file names without a separator, so callers pass it with
        /// a trailing backslash.
        /// </summary>
        public void ReadBlank(string folderName)
        {
            Reset();

            // Set before the file is parsed, so it is kept even if parsing later fails.
            CreationTime = new DirectoryInfo(folderName).CreationTime;

            try
            {
                // Legacy path: the blank holds exactly one shape, and each line is a
                // three-character key such as "ID=" followed by a value. A line shorter than three
                // characters throws in Substring and ends the load through the outer catch.
                if (File.Exists(folderName + "BD.dcm"))
                {
                    Shapes.Add(new Shape());
                    string Zeile = "";
                    var active = GetShape();
                    using (StreamReader RdCsv = IOStreamHelper.CreateReader(folderName + "BD.dcm"))
                    {
                        // Scalings default to 1 on every axis, so a file without SX/SY/SZ or
                        // dX/dY/dZ lines keeps unit scaling.
                        active.Scalings = new List<float> {1f, 1f, 1f};
                        active.ScalingsDef = new List<float> {1f, 1f, 1f};

                        while (!RdCsv.EndOfStream)
                        {
                            #region legacy

                            // Each line is checked against every key in turn and no branch stops
                            // the checks, so one line can match at most one key only because the
                            // prefixes differ.
                            Zeile = RdCsv.ReadLine();
                            if (Zeile.Substring(0, 3) == "ID=")
                            {
                                ID = Zeile.Substring(3);
                            }

                            if (Zeile.Substring(0, 3) == "MI=")
                            {
                                int iMat = Convert.ToInt32(Zeile.Substring(3));
                                active.MaterialID = Material.DentalCAM8MaterialIDToDentalcam9(iMat);
                                active.MaterialIndex = Material.GetMaterialIndex(Convert.ToInt32(Zeile.Substring(3)));
                            }

                            if (Zeile.Substring(0, 3) == "BN=")
                            {
                                active.Diameter = Zeile.Substring(3);
                            }

                            if (Zeile.Substring(0, 3) == "BG=")
                            {
                                GeometryFile = Zeile.Substring(3);
                            }

                            if (Zeile.Substring(0, 3) == "BI=")
                            {
                                active.BlankID = Convert.ToInt16(Zeile.Substring(3));
                            }

                            // BH is divided by 1000 and passed through Format.GAS with argument 1
                            // before conversion. BH=20000 becomes 20 before that formatting step.
                            if (Zeile.Substring(0, 3) == "BH=")
                            {
                                active.BlankHeight =
                                    Convert.ToSingle(Format.GAS(Convert.ToDouble(Zeile.Substring(3)) / 1000.0, 1));
                            }

                            if (Zeile.Substring(0, 3) == "LN=")
                            {
                                LotNumber = Zeile.Substring(3);
                            }

                            if (Zeile.Substring(0, 3) == "BM=")
                            {
                                BlankNote = Zeile.Substring(3);
                            }

                            if (Zeile.Substring(0, 3) == "AL=")
                            {
                                active.NumberOfColoredLayers = Convert.ToInt16(Zeile.Substring(3));
                            }

                            // The engine type also picks the default machine index and its series
                            // name. The profile index arguments are both zero.
                            if (Zeile.Substring(0, 3) == "Et=")
                            {
                                EngineType = Convert.ToByte(Zeile.Substring(3));
                                MachineIndex =
                                    EngineSets.GetDefaultMachinIndexFromEngineType(EngineType);
                                MachineType = OEM.Instance.Seriesname(MachineIndex, (byte) 0, (byte) 0);
                            }

                            // The stored value is ten-thousandths, so SX=9800 gives a factor of
                            // 0.98.
                            if (Zeile.Substring(0, 3) == "SX=")
                            {
                                active.Scalings[0] = (Convert.ToSingle(Zeile.Substring(3)) / 10000f);
                            }

                            // Without the multi-scaling option, Y and Z are overwritten with X on
                            // every line read. After the loop they therefore equal the last X
                            // value, and SY/SZ lines have no effect.
                            if (OEM.Instance.OEM_HasMultiScal() == 1)
                            {
                                if (Zeile.Substring(0, 3) == "SY=")
                                {
                                    active.Scalings[1] = (Convert.ToSingle(Zeile.Substring(3)) / 10000f);
                                }

                                if (Zeile.Substring(0, 3) == "SZ=")
                                {
                                    active.Scalings[2] = (Convert.ToSingle(Zeile.Substring(3)) / 10000f);
                                }
                            }
                            else
                            {
                                active.Scalings[1] = active.Scalings[0];
                                active.Scalings[2] = active.Scalings[0];
                            }

                            // Default scalings use the same ten-thousandths unit but are divided
                            // as double before narrowing to float.
                            if (Zeile.Substring(0, 3) == "dX=")
                            {
                                active.ScalingsDef[0] =
                                    (Convert.ToSingle(Convert.ToDouble(Zeile.Substring(3)) / 10000.0));
                            }

                            if (Zeile.Substring(0, 3) == "dY=")
                            {
                                active.ScalingsDef[1] =
                                    (Convert.ToSingle(Convert.ToDouble(Zeile.Substring(3)) / 10000.0));
                            }

                            if (Zeile.Substring(0, 3) == "dZ=")
                            {
                                active.ScalingsDef[2] =
                                    (Convert.ToSingle(Convert.ToDouble(Zeile.Substring(3)) / 10000.0));
                            }

                            // Mill time uses the same ten-thousandths unit as Save, which writes
                            // Math.Round(millTime * 10000). 123457 reads back as 12.3457.
                            if (Zeile.Substring(0, 3) == "Mt=")
                            {
                                MillTime = Convert.ToDouble(Zeile.Substring(3)) / 10000.0;
                            }

                            if (Zeile.Substring(0, 3) == "Sv=")
                            {
                                SoftwareVersion = Zeile.Substring(3);
                            }

                            // Reading stops at AW=. The work, drop and bar lines that follow are
                            // not parsed here; Init reopens the file, skips to this line and hands
                            // the reader to InitializeWork.
                            if (Zeile.Substring(0, 3) == "AW=")
                            {
                                NumberOfWorks = Convert.ToInt32(Zeile.Substring(3));
                                break;
                            }

                            #endregion
                        }
                    }
                    #region legacy (import NoBlank)

                    // Any file whose name starts with "block", in any letter case, switches on the
                    // block import.
                    bool bGenNoBlank = false;
                    foreach (string file in Directory.GetFiles(folderName))
                    {
                        if (file.Substring(file.LastIndexOf("\\") + 1).ToLower().StartsWith("block"))
                        {
                            bGenNoBlank = true;
                            break;
                        }
                    }

                    // Regenerates the block geometry. Since this branch holds one shape, bcnt ends
                    // at 1. Blocks are generated into UserDataPath\Blanks as Block{n}.stl,
                    // positioned from the reference points, and copied into the archive both one
                    // by one and merged into Blank.stl.
                    if (bGenNoBlank)
                    {
                        File.Delete(folderName + "\\Block.stl");
                        short bcnt = 0;
                        foreach (var vAShape in Shapes)
                        {
                            tdFe[] c = null;
                            tdFe[] m = null;
                            // bcnt is pre-incremented, so the first shape produces block number 1.
                            // That numbering is what the read loop below expects.
                            Material.GenerateBlock(ApplicationInfo.UserDataPath + "\\Blanks", vAShape.BlankID, vAShape.BlankHeight,
                                Material.GetMaterialZShift(vAShape.MaterialID, vAShape.BlankHeight), ref c, ref m,
                                ++bcnt, vAShape.BlockPosition);
                        }

                        var newBlock = new List<tdFe>();
                        P3D[] refP = null;

                        // refP is filled with one entry per reference point. Index 0 is not used
                        // for shapes: the loop below pairs refP[i] with Shapes[i - 1].
                        Material.GetRefPointsOfBlank(Shapes, out refP, 0, 0, MachineIndex);

                        // Starts at 1, so refP[0] never sets a position. A refP with fewer than
                        // two entries leaves BlockPosition unchanged.
                        for (int i = 1; i < refP.Length; i++)
                        {
                            Shapes[i - 1].BlockPosition = Material.GetBlockPositionForReferencePoint(refP[i], EngineType, active.MaterialID);
                        }

                        // Block numbers run from 1 to bcnt, matching the file names written by
                        // GenerateBlock above.
                        for (short i = 1; i <= bcnt; i++)
                        {
                            tdFe[] a = null;
                            var tempList = new List<tdFe>();
                            ColoredMeshf blockMesh;
                            MW_DataGen.ReadSTL(ApplicationInfo.UserDataPath + "\\Blanks\\Block" + i + ".stl", out a, out blockMesh, false);
                            // Facets are taken from index 1 up to the upper bound, so a[0] is
                            // skipped. Each facet is moved to its block's reference point and kept
                            // both in the merged list and in the per-block list.
                            for (int ii = 1; ii <= a.GetUpperBound(0); ii++)
                            {
                                tdFe j = a[ii];
                                Material.TransformDFeToRefPoint(ref refP[i], ref a[ii], ref j);
                                newBlock.Add(j);
                                tempList.Add(j);
                            }

                            // Each transformed block is written under its new BlockPosition. The
                            // temporary file read above by the loop number is then deleted.
                            MW_DataGen.SaveFieldInFile(tempList, folderName + "\\Block" + Shapes[i - 1].BlockPosition + ".stl", false);
                            File.Delete(ApplicationInfo.UserDataPath + "\\Blanks\\Block" + i + ".stl");
                        }

                        // The merged facets of all blocks become the archive's Blank.stl, which
                        // InitializeVisualizer and GenerateAllowedAreaMesh read.
                        MW_DataGen.SaveFieldInFile(newBlock, folderName + "\\Blank.stl", false);
                    }

                    #endregion
                }
                else
                {
                    // JSON path: the text is parsed as a JObject first, so an old dead-area
                    // mapping can be converted before the object is deserialized into a temporary
                    // Blank and its fields are copied over.
                    Blank blank = null;
                    var blankJsonPath = folderName + "BD.json";
                    var text = IOStreamHelper.ReadAllText(blankJsonPath);
                    try
                    {
                        //Change Deadarea mapping values from stringlist format to json
                        JObject jsonObject = JObject.Parse(text);
                        // The migration runs only when the first mapping value is a string. A
                        // mapping that is empty or already holds objects is deserialized
                        // unchanged.
                        if (jsonObject.ContainsKey("workDeadAreaMapping"))
                        {
                            var workDeadAreaMapping = jsonObject["workDeadAreaMapping"].ToObject<Dictionary<string, object>>();
                            
                            if (workDeadAreaMapping.Values.Count > 0 && workDeadAreaMapping.Values.First().GetType() == typeof(string))
                            {
                                try
                                {
                                    var workDeadAreaMappingJson = new Dictionary<string, DeadAreaInfo>();
                                    foreach (var key in workDeadAreaMapping.Keys)
                                    {
                                        var deadArea = workDeadAreaMapping[key].ToString();

                                        // Formatting to \\Calculated\\
                                        var format = key.Substring(key.LastIndexOf(CALCULATED_DIRECTORY_FOLDERNAME));
                                        // Each old key is shortened to the part starting at the
                                        // last "Calculated", and PathUtils.MakeRelativePath(key,
                                        // format) produces the new key. A key without "Calculated"
                                        // gives index -1 and throws, which the mapping catch
                                        // handles.
                                        var updatedKey = PathUtils.MakeRelativePath(key, format);

                                        // The three characters just before the first '.' are
                                        // parsed as the sub-job index, so "area007.stl" yields 7.
                                        // A value with fewer than three characters before the dot
                                        // throws.
                                        var deadAreaSubjobIndex = int.Parse(deadArea.Substring(deadArea.IndexOf(".") - 3,3));
                                        workDeadAreaMappingJson[updatedKey] = new DeadAreaInfo(deadArea, true, deadAreaSubjobIndex);
                                    }
                                    // Every DeadAreaInfo is built with the flag true, and the
                                    // converted mapping replaces the old one in the parsed object.
                                    jsonObject["workDeadAreaMapping"] = JObject.FromObject(workDeadAreaMappingJson);

                                    // BD.json is rewritten right away, so the next load finds
                                    // object values and skips the migration.
                                    IOStreamHelper.WriteAllText(blankJsonPath, jsonObject.ToString());
                                }
                                catch (Exception mappingEx)
                                {
                                    // The old mapping cannot be converted; it is left out of this
                                    // load and the file is not rewritten.
                                    ExceptionHandler.TraceException(mappingEx);
                                    jsonObject.Remove("workDeadAreaMapping");
                                }
                            }
                        }
                        
                        // Deserializes from the possibly changed JObject, not the raw text. A
                        // parse or deserialization failure is traced and leaves blank null, which
                        // sends the load into the corrupted-archive branch below.
                        blank = JsonConvert.DeserializeObject<Blank>(jsonObject.ToString());
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.TraceException(ex);
                    }

                    // An empty file or a failed parse shows a dialog naming the archive folder,
                    // which is the next-to-last path segment. BD.json is then replaced with a
                    // minimal file that holds only one empty shape.
                    if (text == string.Empty || blank == null)
                    {
                        string dummyvar = string.Empty;
                        string[] splittedPath = blankJsonPath.Split('\\');
                        MessageWindowLogic.OpenDialog(
                            Tx.T("Blank.Archive") + " " + splittedPath[splittedPath.Length - 2] + " " + Tx.T("Blank.Is Corrupted"),
                            (short) 1, ref dummyvar);

                        blank = new Blank();
                        blank.Shapes.Add(new Shape());
                        var jBlank = JsonConvert.SerializeObject(new Dictionary<string, object>
                        {
                            ["shapes"] = blank.Shapes
                        }, Formatting.Indented);
                        IOStreamHelper.WriteAllText(blankJsonPath, jBlank);
                    }

                    // Copies the loaded values field by field instead of replacing this instance,
                    // so event subscribers stay attached and NumberOfWorks notifies through its
                    // setter.
                    ID = blank.ID;
                    EngineType = blank.EngineType;
                    MachineIndex = blank.MachineIndex;
                    MachineType = OEM.Instance.Seriesname(blank.MachineIndex, (byte) 0, (byte) 0);
                    CalculatedJobsFolders = blank.CalculatedJobsFolders;
                    LotNumber = blank.LotNumber;
                    BlankNote = blank.BlankNote;
                    NumberOfWorks = blank.NumberOfWorks;
                    IsNested = blank.IsNested;
                    ErrorOrCanceledCalculation = blank.ErrorOrCanceledCalculation;
                    CurrentCalculatedJobFolder = blank.CurrentCalculatedJobFolder;
                    ToolUsageSequenceIndex = blank.ToolUsageSequenceIndex;
                    WorkDeadAreaMapping = blank.WorkDeadAreaMapping;

                    // An archive without shapes is reported only when the mediator says it is
                    // recorded. The cast to bool throws if that handler returns null.
                    if (blank.Shapes.Count == 0 && (bool) Minidiator.Send("BlankTabCheckIfArchiveRecorded", text))
                    {
                        Minidiator.Send("BlankTabRecordArchiveWithoutShape", text);

                        string dummyvar = string.Empty;
                        var jobFolder = new DirectoryInfo(folderName);
                        MessageWindowLogic.OpenDialog(
                            "The archive in folder " +
                            jobFolder.Name + Environment.NewLine +
                            " is too old and might cause unexpected results.", (short) 1, ref dummyvar);
                    }

                    // Shapes from the file replace the list from Reset. A JSON file without a
                    // "shapes" entry leaves the list produced by Blank's constructor, which is
                    // empty.
                    Shapes = blank.Shapes;
                    Works = blank.Works;
                    Drops = blank.Drops;
                    bars = blank.bars;
                    MillTime = blank.MillTime;
                    ActiveShapeIndex = blank.ActiveShapeIndex;
                    JobIdInTransfer = blank.JobIdInTransfer;
                    JobIdInArchive = blank.JobIdInArchive;
                    RemainingSpace = blank.RemainingSpace;
                    IsInCalculationQueue = blank.IsInCalculationQueue;

                    // Remove worksteps whose work archives did not exist in the Blank Archive Directory
                    // - If the worksteps were already calculated and the work archives were removed
                    Works.RemoveAll(work =>
                        !Directory.Exists(Path.Combine(new[] {folderName + work["Nest_WorkFolderName"]?.ToString()}))); 
                }

                // Reached only if both branches finished without throwing.
                FolderName = folderName;
            }
            catch (Exception value)
            {
                // Every failure during the load, including malformed legacy lines and missing
                // work-folder keys, ends here. It is traced and not rethrown.
                ExceptionHandler.TraceException(value);
            }
        }

        /// <summary>
        /// Only flags the shape. It stays in Shapes, so indexes and Block{N}.stl numbering do not
        /// shift. Consumers such as GetBlockMaterialIDs and InitializeVisualizer skip flagged
        /// shapes.
        /// </summary>
        public void RemoveShape(int index)
        {
            Shapes[index].IsDeleted = true;
        }

        /// <summary>
        /// Legacy initialisation. It expects ReadBlank to have filled Shapes from BD.dcm, reopens
        /// that file to reach the work section, then builds works, visuals and collisions.
        /// Skip3Dworld = 0 enables every 3D step.
        /// </summary>
        public void Init(string folderName, short UCArchivIndex, byte Skip3Dworld = 0, byte SkipSetReg = 0,
            bool bResetSimulator = true, bool isJobBlank = false, Simulator simulator = null)
        {
            // InitializeInitialFields must run first. For job blanks it moves FolderName to the
            // parent folder, and the file paths used later depend on that.
            InitializeInitialFields(folderName, UCArchivIndex, isJobBlank);

            string Zeile = "";

            CreationTime = new DirectoryInfo(folderName).CreationTime;

            // The path is folderName + "BD.dcm", not FolderName, so for job blanks the header is
            // read from the given folder while work files resolve against the parent.
            using (StreamReader RdCsv = IOStreamHelper.CreateReader(folderName + "BD.dcm"))
            {
                // Skips header lines up to AW=. Zeile then holds the work count, and the reader
                // sits on the first work line for InitializeWork. If no AW= line exists, Zeile
                // ends as the last line.
                while (!RdCsv.EndOfStream)
                {
                    Zeile = RdCsv.ReadLine();
                    if (Zeile.Substring(0, 3) == "AW=") break;
                }

                var active = GetShape();
                // Prefab materials get a height of at least 20, so a stored 15 becomes 20 before
                // geometry and colour are defined.
                if ((Material.MaterialIsPreFabAb(active.MaterialID) == 1) && (active.BlankHeight < 20f))
                {
                    active.BlankHeight = 20f;
                }

                // Applies the material-ID remaps before the geometry file, colours and works are
                // derived from the material.
                UpdateMaterialID(SoftwareVersion);

                if (Material.GetBlankGeoFile(active.BlankID) != "")
                    GeometryFile = Material.GetBlankGeoFile(active.BlankID);

                // Falls back to the main simulator from the mediator when the caller passes none.
                if (simulator == null)
                {
                    simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
                }

                InitializeVisualizer(Skip3Dworld, simulator);

                try
                {
                    // The count after "AW=" is rounded to a short, so "AW=3" loads works 1 to 3.
                    // Parse errors and work-loading failures are traced, and initialisation
                    // continues with the works loaded so far.
                    InitializeWork((short) Math.Round(Convert.ToDouble(Zeile.Substring(3))), Skip3Dworld,
                        SkipSetReg, RdCsv);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.TraceException(ex);
                }

                // For block materials each work is auto-positioned, and its ReferencePoint is then
                // renumbered 1, 2, 3 in ActualWorks order. GetShapeContainingWork relies on that
                // numbering.
                if ((Material.GetMaterialShape(GetMaterialID()) == ParameterAddresses.CAMMaterialShape.Block))
                {
                    int refPointWorkStep = 1;
                    foreach (var work in ActualWorks)
                    {
                        var tempX = 0.0f;
                        var tempY = 0.0f;
                        AutoPos.autoPos(Convert.ToInt16(work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), ref tempX, ref tempY, 0, 1, this,
                            MachineIndex);
                        work.SetParameter(ParameterAddresses.WorkConstants.ReferencePoint, refPointWorkStep++);
                    }
                }

                // Runs after all works are loaded, because the colour definition receives the full
                // ActualWorks list.
                Material.DefineMaterialColor(active.MaterialID, active.BlankID, active.Color, active.BlankHeight, active.Diameter, ActualWorks);
                // The no-argument call passes blank = null, so work collisions are refreshed with
                // a null blank while dead areas use this instance.
                if (Skip3Dworld == 0)
                {
                    RefreshCollisionControl();
                }

                // Pushes the loaded lot number and note to the properties view. Save reads them
                // back from there.
                Minidiator.Send("PropertiesLotNumberTextUpdated", LotNumber);
                Minidiator.Send("PropertiesCommentTextUpdated", BlankNote);
                
                UpdateVisualizationInfo(Skip3Dworld);
            }
        }

        /// <summary>
        /// JSON initialisation. Works come from the Works dictionaries that ReadBlank filled, not
        /// from a reader. Otherwise the sequence matches Init, minus the block renumbering step.
        /// </summary>
        public void InitFromJson(string folderName, short UCArchivIndex, byte Skip3Dworld = 0, byte SkipSetReg = 0,
            bool bResetSimulator = true, bool isJobBlank = false, Simulator simulator = null,
            byte importWorkSkip = 0, bool skipCollisionControl = false, bool useCurrentMp = true)
        {
            InitializeInitialFields(folderName, UCArchivIndex, isJobBlank);

            CreationTime = new DirectoryInfo(folderName).CreationTime;

            var active = GetShape();
            if ((Material.MaterialIsPreFabAb(active.MaterialID) == 1) && (active.BlankHeight < 20f))
            {
                active.BlankHeight = 20f;
            }

            UpdateMaterialID(SoftwareVersion);

            if (Material.GetBlankGeoFile(active.BlankID) != "")
                GeometryFile = Material.GetBlankGeoFile(active.BlankID);

            if (simulator == null)
            {
                simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
            }

            InitializeVisualizer(Skip3Dworld, simulator);

            // Work count is Works.Count and the reader is null, which selects the dictionary path.
            // skipCollisionControl is passed as true, so per-work collision handling is skipped
            // during loading and done once below.
            InitializeWork((short) Works.Count, Skip3Dworld, SkipSetReg, null, importWorkSkip, false, true,
                useCurrentMp);

            Material.DefineMaterialColor(active.MaterialID, active.BlankID, active.Color, active.BlankHeight, active.Diameter, ActualWorks);
            // A caller that passes skipCollisionControl gets no collision refresh at all.
            if (!skipCollisionControl)
            {
                RefreshCollisionControl(this);
            }

            Minidiator.Send("PropertiesLotNumberTextUpdated", LotNumber);
            Minidiator.Send("PropertiesCommentTextUpdated", BlankNote);
            
            UpdateVisualizationInfo(Skip3Dworld, simulator);
        }
        
        /// <summary>
        /// Sets the archive index and the DC6 flag from the mediator. Only a positive index asks
        /// the mediator; zero or negative always leaves IsDC6Blank false.
        /// </summary>
        private void InitializeInitialFields(string folderName, short UCArchivIndex, bool isJobBlank = false)
        {
            _Z4Scaling = "0";
            ArchivIndex = UCArchivIndex;
            // Job blanks point FolderName at the parent folder: "X\Arch\Job\" trims to
            // "X\Arch\Job", cuts at the last backslash and becomes "X\Arch\". A path with no
            // backslash gives index -1 and Substring throws.
            if (isJobBlank)
            {
                FolderName = folderName.Substring(0, folderName.TrimEnd('\\').LastIndexOf('\\')) + "\\";
            }
            IsDC6Blank = false;
            if (UCArchivIndex > 0)
                IsDC6Blank = Convert.ToBoolean(Minidiator.Send("MaterialGetIsDC6Blank", UCArchivIndex));
        }
        
        /// <summary>
        /// Adds blank, layer and clamping-device meshes to the 3D world for each shape from
        /// GetShapes, then builds the allowed-area mesh. Meshes come from the original archive
        /// folder, not FolderName. Nothing is loaded when Skip3Dworld is non-zero.
        /// </summary>
        public void InitializeVisualizer(byte Skip3Dworld, Simulator simulator, bool SkipColGridInitialization = false)
        {
            if (Skip3Dworld == 0)
            {
                // OriginalBlankArchive combines the archive-folder setting with ID, so ID must be
                // set before this runs.
                var arcFol = OriginalBlankArchive + "\\";
                var shapes = GetShapes();
                if (!SkipColGridInitialization)
                {
                    World3D.Instance.collisionGrid.DefineColGrid(this);
                }

                // Counts every shape in the list, deleted ones included, so block layer files keep
                // numbering by position.
                var blankCount = 0;
                foreach (var blankShape in shapes)
                {
                    // Shapes with more than one coloured layer load N + 1 "BlankML" meshes as
                    // colour layers and N "BlankS" meshes as blank parts. Deleted shapes load no
                    // layers.
                    if (blankShape.NumberOfColoredLayers > 1)
                    {
                        if (!blankShape.IsDeleted)
                        {
                            for (short i = 1; i <= (blankShape.NumberOfColoredLayers + 1); i++)
                            {
                                string st1;
                                string st2;
                                // Block shapes put the shape number before the layer number, so
                                // shape 2, layer 3 loads "BlankML23.stl". Other shapes use only
                                // the layer number, as in "BlankML3.stl".
                                if (Material.GetMaterialShape(blankShape.MaterialID) ==
                                    ParameterAddresses.CAMMaterialShape.Block)
                                {
                                    st1 = arcFol + "BlankML" + (blankCount + 1) + i + ".stl";
                                    st2 = arcFol + "BlankS" + (blankCount + 1) + i + ".stl";
                                }
                                else
                                {
                                    st1 = arcFol + "BlankML" + i + ".stl";
                                    st2 = arcFol + "BlankS" + i + ".stl";
                                }

                                World3D.Instance.Add3Delement(simulator, st1, World3D.Instance.Typ3D.BlankColourLayer, blankShape,
                                    0, i, 0, null, false);

                                if (i <= blankShape.NumberOfColoredLayers)
                                {
                                    World3D.Instance.Add3Delement(simulator, st2, World3D.Instance.Typ3D.Blank, blankShape,
                                        0, i, 0);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Single-element materials load one mesh: CutBlank.stl when it exists and
                        // the series setting equals 20, otherwise Block{BlockPosition}.stl for
                        // non-deleted block shapes, otherwise Blank.stl.
                        if (Material.GetBlankElements(((short) blankShape.MaterialID)) == 1)
                        {
                            if (File.Exists(arcFol + "\\CutBlank.stl") &&
                                GlobalV.S[(int) ParameterAddresses.HK.Set.Series].GetIntVal() == 20)
                            {
                                World3D.Instance.Add3Delement(simulator, arcFol + "\\CutBlank.stl",
                                    World3D.Instance.Typ3D.Blank, blankShape, 0, 0, 0);
                            }
                            else if (Material.GetMaterialShape(blankShape.MaterialID) ==
                                     ParameterAddresses.CAMMaterialShape.Block)
                            {
                                if (!blankShape.IsDeleted)
                                {
                                    World3D.Instance.Add3Delement(simulator,
                                        arcFol + "Block" + blankShape.BlockPosition + ".stl", World3D.Instance.Typ3D.Blank,
                                        blankShape, 0, 0, 0);
                                }
                            }
                            else
                            {
                                World3D.Instance.Add3Delement(simulator, arcFol + "Blank.stl", World3D.Instance.Typ3D.Blank,
                                    blankShape, 0, 0, 0);
                            }
                        }
                    }

                    string[] m = null;
                    var transM = new float[4, 4];
                    // GetSVList fills m with clamping-device file names. Index 0 is skipped by the
                    // loop below, entry 1 loads as ClampingDeviceM and later entries as
                    // ClampingDeviceB. These devices are added for every shape in the list.
                    MW_DataGen.GetSVList(ref m, 1, this);
                    // Flip-side materials get a rotation by pi around one axis, chosen by whether
                    // the parallel-axis turn setting equals 2. The matrix is applied to each
                    // clamping element after it is added.
                    if (Material.MaterialFlipSide(blankShape.MaterialID) == 1)
                    {
                        if (EngineSets.GetParalellAxisTurn() == 2)
                            World3D.Instance.GetTransMatrix(0, 0, 0, 0, Convert.ToSingle(Calc.Pi()), 0, ref transM);
                        else
                            World3D.Instance.GetTransMatrix(0, 0, 0, Convert.ToSingle(Calc.Pi()), 0, 0, ref transM);
                    }

                    // Only files that exist under the SV folder are added. Each one is hidden
                    // immediately after loading.
                    for (short i = 1; i < m.Length; i++)
                    {
                        if (File.Exists(ApplicationInfo.GetDentalCAMPath() + "\\SV\\" + m[i]))
                        {
                            short wCnt = 0;
                            if (i == 1)
                            {
                                wCnt = World3D.Instance.Add3Delement(simulator,
                                    ApplicationInfo.GetDentalCAMPath() + "\\SV\\" + m[i],
                                    World3D.Instance.Typ3D.ClampingDeviceM, blankShape, 0, 0, 1);
                            }
                            else
                            {
                                wCnt = World3D.Instance.Add3Delement(simulator,
                                    ApplicationInfo.GetDentalCAMPath() + "\\SV\\" + m[i],
                                    World3D.Instance.Typ3D.ClampingDeviceB, blankShape, 0, 0, 1);
                            }

                            if (Material.MaterialFlipSide(blankShape.MaterialID) == 1)
                                World3D.Instance.Transform3DID(simulator, wCnt, transM);

                            World3D.Instance.Set3DobVisible(simulator, wCnt, 0, false);
                        }
                    }

                    blankCount++;
                }

                // Always built from Blank.stl in the original archive, even for block or layered
                // blanks. GenerateAllowedAreaMesh returns early when that file is missing.
                GenerateAllowedAreaMesh(arcFol + "Blank.stl");
            }
        }

        /// <summary>
        /// Rebuilds CountWork works into ActualWorks and, unless importWorkSkip is set, into
        /// GlobalV.Mp. Parameters come from the Works dictionaries when reader is null, or from
        /// "Wn" lines when a reader is given. Drops and bars follow, then dead areas. DC6 blanks
        /// instead turn TF= lines into volume meshes.
        /// </summary>
        public void InitializeWork(short CountWork, byte Skip3Dworld, byte SkipSetReg,
            StreamReader reader = null, byte importWorkSkip = 0, bool skipDeadArea = false,
            bool skipCollisionControl = false, bool useCurrentMp = true)
        {
            string Zeile = "";
            Work currentWork = null;
            if (!IsDC6Blank)
            {
                MeldeRix.Point2d<float> mnCP = new MeldeRix.Point2d<float>();
                MeldeRix.Point2d<float> mxCP = new MeldeRix.Point2d<float>();
                bool column_set_failure = false;

                // Parameter indexes are taken from the properties of WorkConstants by position.
                // The n-th dictionary entry is stored at the index given by the n-th property, and
                // the key text itself is not used for the lookup.
                var columnProperties = typeof(ParameterAddresses.WorkConstants).GetProperties();

                if (CountWork > 0)
                {
                    for (short wcnt = 1; wcnt <= CountWork; wcnt++)
                    {
                        // One slot per parameter constant, index 0 included. UserMark starts as an
                        // empty string so later ToString calls on it do not see null.
                        var iP = new object[ParameterAddresses.WorkConstants.NumPs + 1];
                        iP[ParameterAddresses.WorkConstants.Nest_UserMark] = "";
                        List<int[]> iD = new List<int[]>();

                        if (reader == null)
                        {
                            int counter = 0;

                            foreach (var surkeyValuePair in Works[wcnt - 1])
                            {
                                if (counter < columnProperties.Length)
                                {
                                    // The key is passed as the GetValue target, which a static
                                    // property ignores. Entries beyond the number of properties
                                    // are dropped.
                                    var index = Convert.ToInt32(columnProperties[counter].GetValue(surkeyValuePair.Key));
                                    // Numeric text is scaled down by 1000, so "2500" becomes 2.5.
                                    // Non-numeric values are stored unchanged.
                                    if (double.TryParse(surkeyValuePair.Value.ToString(), out double val))
                                        iP[index] = val / 1000.0;
                                    else
                                        iP[index] = surkeyValuePair.Value;
                                    counter++;
                                }
                            }
                        }
                        else
                        {
                            Zeile = reader.ReadLine();
                            // Reads "Wn..." lines for work n until a line starting with AD= or a
                            // line for another work. A parse error on one line is swallowed, and
                            // then the next line is read.
                            while (true)
                            {
                                short c = 0;
                                object ov = null;
                                Nesting.ExtractValue(Zeile, ref c, ref ov);
                                try
                                {
                                    if (c <= ParameterAddresses.WorkConstants.NumPs)
                                    {
                                        iP[c] = ov;
                                    }

                                    // Reading a min-X clamp point resets both clamp points before
                                    // setting X, so each work starts a fresh pair. The Y and max
                                    // values are only parsed when they are valid floats.
                                    if (c == ParameterAddresses.WorkConstants.MinCClampPointX)
                                    {
                                        float minCpX;
                                        if (float.TryParse(ov.ToString(), out minCpX))
                                        {
                                            mnCP = new MeldeRix.Point2d<float>();
                                            mxCP = new MeldeRix.Point2d<float>();

                                            mnCP.X = minCpX;
                                        }
                                    }
                                    else if (c == ParameterAddresses.WorkConstants.MinCClampPointY)
                                    {
                                        float minCpY;
                                        if (float.TryParse(ov.ToString(), out minCpY))
                                        {
                                            mnCP.Y = minCpY;
                                        }
                                    }
                                    else if (c == ParameterAddresses.WorkConstants.MaxCClampPointX)
                                    {
                                        float maxCpX;
                                        if (float.TryParse(ov.ToString(), out maxCpX))
                                        {
                                            mxCP.X = maxCpX;
                                        }
                                    }
                                    else if (c == ParameterAddresses.WorkConstants.MaxCClampPointY)
                                    {
                                        float maxCpY;
                                        if (float.TryParse(ov.ToString(), out maxCpY))
                                        {
                                            mxCP.Y = maxCpY;
                                        }
                                    }

                                    Zeile = reader.ReadLine();
                                }
                                catch (Exception)
                                {
                                    Zeile = reader.ReadLine();
                                }

                                // AD= ends the work's lines and introduces the drop count. Any
                                // line that does not start with "W" plus the work number also ends
                                // them.
                                if (Zeile.Substring(0, 3) == "AD=") break;

                                if ((Zeile.Substring(0, ("W" + (wcnt)).Length) ?? "") != ("W" + wcnt))
                                {
                                    break;
                                }
                            }

                            // Without an AD= line the drop count stays 0, so no drop lines are
                            // consumed.
                            short dwi = 0;
                            if (Zeile.Substring(0, 3) == "AD=")
                                dwi = (short) Math.Round(Convert.ToDouble(Zeile.Substring(3)));

                            // Each drop gets its own array in iD.
                            int[] dropVals;
                            for (short i = 1; i <= dwi; i++)
                            {
                                dropVals = new int[5];
                                Zeile = reader.ReadLine();
                                // Each value is extracted after its key. X= and Y= start one
                                // character past the key's first letter, D0= and D1= three
                                // characters past. Slots 1 to 4 are filled and slot 0 stays
                                // unused.
                                Main.ExtractNextVal(Zeile, Convert.ToInt16(Zeile.IndexOf("X=") + 1), ref dropVals[1]);
                                Main.ExtractNextVal(Zeile, Convert.ToInt16(Zeile.IndexOf("Y=") + 1), ref dropVals[2]);
                                Main.ExtractNextVal(Zeile, Convert.ToInt16(Zeile.IndexOf("D0=") + 3), ref dropVals[3]);
                                Main.ExtractNextVal(Zeile, Convert.ToInt16(Zeile.IndexOf("D1=") + 3), ref dropVals[4]);
                                iD.Add(dropVals);
                            }
                        }

                        // Normal mode imports the work into GlobalV.Mp through ImportWork without
                        // a source folder, so no files are copied. With importWorkSkip set, only a
                        // standalone Work is defined and Mp is not touched.
                        if (importWorkSkip == 0)
                        {
                            var wo = ImportWork(ref iP, null, Skip3Dworld, FolderName);

                            // Get work in MP
                            if (useCurrentMp)
                            {
                                // Replaces the freshly imported work with the machine profile's
                                // work at position wcnt.
                                wo = GlobalV.Mp.SendWork(wcnt);
                            }

                            // A work whose folder is missing is skipped with continue. Its drops,
                            // 3D loading and clamp checks are skipped too, and ActualWorks gets no
                            // entry for it.
                            if (!Directory.Exists(GetWFolname(wo)))
                            {
                                continue;
                            }

                            wo.ReadPath(null, this);

                            ActualWorks.Add(wo);
                        }
                        else
                        {
                            currentWork = new Work();
                            currentWork.Define(iP, FolderName);
                            ActualWorks.Add(currentWork);
                        }

                        // JSON drops are matched to this work by W == wcnt and renumbered from 1
                        // for each work, so a work's third matching drop becomes drop 3. They are
                        // applied only when Mp holds at least one work.
                        if (reader == null)
                        {
                            short dwi = 1;
                            for (int i = 0; ((Drops != null && i < Drops.Count)); i++)
                            {
                                if (GlobalV.Mp.CountWorks() > 0 && Drops[i].W == wcnt)
                                {
                                    var wo = GlobalV.Mp.SendWork(wcnt);
                                    wo.AddDrop(dwi++, Drops[i].x / 1000f, Drops[i].Y / 1000f, Drops[i].D0 / 1000f,
                                        Drops[i].D1 / 1000f);
                                }
                            }
                        }
                        else
                        {
                            // Legacy drops are numbered by their position in iD, and the stored
                            // values are divided by 1000.
                            for (int i = 0; i < iD.Count; i++)
                            {
                                var odv = iD[i];
                                GlobalV.Mp.SendWork(wcnt).AddDrop((short) (i + 1), odv[1] / 1000f, odv[2] / 1000f,
                                    odv[3] / 1000f, odv[4] / 1000f);
                            }
                        }

                        // Loads only the work just added. The continue above guarantees that this
                        // is the current work.
                        if (Skip3Dworld == 0)
                        {
                            var lastWork = ActualWorks[ActualWorks.Count - 1];
                            World3D.Instance.LoadWorkInBlank(lastWork, Minidiator.Send("MainGetMainSimulator") as Simulator,
                                this, 0, "", 0, 0, 0, 0, 0, 0,
                                0, skipCollisionControl, true);
                        }

                        if (importWorkSkip == 0)
                        {
                            var lastWorkStep = ActualWorks[ActualWorks.Count - 1];

                            // With automatic calculation off and a min-X clamp point present, a
                            // series setting other than 20 clears all four clamp points. It also
                            // deletes CutBlank.stl and each BlankS{i}.stl layer and sets
                            // column_set_failure, which stops bar loading below.
                            if (GlobalV.AutoCalc == 0)
                            {
                                float minCpx;
                                if (float.TryParse(lastWorkStep.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out minCpx))
                                {
                                    if (GlobalV.S[(int) ParameterAddresses.HK.Set.Series].GetIntVal() != 20)
                                    {
                                        lastWorkStep.SetParameter(ParameterAddresses.WorkConstants.MinCClampPointX, null);
                                        lastWorkStep.SetParameter(ParameterAddresses.WorkConstants.MaxCClampPointX, null);
                                        lastWorkStep.SetParameter(ParameterAddresses.WorkConstants.MinCClampPointY, null);
                                        lastWorkStep.SetParameter(ParameterAddresses.WorkConstants.MaxCClampPointY, null);
                                        column_set_failure = true;
                                        if (File.Exists(FolderName + "\\CutBlank.stl"))
                                        {
                                            File.Delete(FolderName + "\\CutBlank.stl");
                                        }

                                        var active = GetShape();
                                        for (var i = 1; i <= active.NumberOfColoredLayers; i++)
                                        {
                                            if (File.Exists(FolderName + "\\BlankS" + i + ".stl"))
                                            {
                                                File.Delete(FolderName + "\\BlankS" + i + ".stl");
                                            }
                                        }
                                    }
                                }
                            }

                            // A Lock.stl file in the work folder marks the work as locked.
                            if (File.Exists(GetWFolname(lastWorkStep) + "\\Lock.stl"))
                            {
                                lastWorkStep.IsLocked = true;
                            }
                        }
                    }

                    // Bars are added only when no clamp points were cleared. In the JSON path,
                    // each record's 1-based "W1" number selects ActualWorks[W1 - 1], and
                    // out-of-range numbers fall back to currentWork.
                    if (reader == null)
                    {
                        if (!column_set_failure)
                        {
                            for (int i = 0; (i < bars.Count); i++)
                            {
                                if (!column_set_failure)
                                {
                                    var workindex = int.Parse(bars[i]["W1"].ToString()) - 1;
                                    if (ActualWorks != null && workindex < ActualWorks.Count())
                                    {
                                        StegUtils.AddBarsFromASC(this, FolderName, Skip3Dworld, bars[i], "",
                                            ActualWorks[workindex]);
                                    }
                                    else
                                    {
                                        StegUtils.AddBarsFromASC(this, FolderName, Skip3Dworld, bars[i], "",
                                            currentWork);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // In the legacy path, bar lines follow the drop lines and start with
                        // "W1="; reading stops at the first line that does not.
                        Zeile = reader.ReadLine();
                        while (Zeile.Substring(0, 3) == "W1=")
                        {
                            if (!column_set_failure)
                            {
                                StegUtils.AddBarsFromASC(this, FolderName, Skip3Dworld, null, Zeile, currentWork);
                            }

                            Zeile = reader.ReadLine();
                        }
                    }
                }

                // JSON dead areas load only when the mapping has entries. In that case an empty
                // string is passed and LoadTF works from this instance and FolderName.
                if (!skipDeadArea)
                {
                    if (reader == null)
                    {
                        //Load archives from memory
                        if (WorkDeadAreaMapping.Count > 0)
                        {
                            areEmptyAreasLoaded = true;
                            DeadAreas.LoadTF(this, ref Skip3Dworld, "", FolderName);
                        }
                    }
                    else
                    {
                        // Skips ahead to the first "TC=" or "E;" line, reading past blank lines.
                        // At the end of the stream the last line read stays in Zeile.
                        while (!reader.EndOfStream)
                        {
                            if (string.IsNullOrWhiteSpace(Zeile) || Zeile != "E;" && Zeile.Substring(0, 3) != "TC=")
                            {
                                Zeile = reader.ReadLine();
                            }
                            else
                            {
                                break;
                            }
                        }

                        // A TC= section loads only when the Z4CAM flag is 0. The next line is
                        // handed to LoadTF, and "E;" is turned into an empty string so LoadTF
                        // receives no terminator.
                        if (Zeile != "E;" && Zeile.Substring(0, 3) == "TC=" && GlobalV.IsZ4CAM == 0)
                        {
                            areEmptyAreasLoaded = true;
                            Zeile = reader.ReadLine();
                            if (Zeile == "E;")
                            {
                                Zeile = "";
                            }

                            DeadAreas.LoadTF(this, ref Skip3Dworld, Zeile, FolderName);
                        }
                    }
                }
            }
            else
            {
                // DC6 blanks load no works. Only dead-area volumes are built from TF= lines.
                CountWork = 0;

                // Advances to the first TF= line. It stops without reading when there is no
                // reader, when the stream has ended, or when an "E;" line is reached. With a null
                // reader Zeile stays empty, so the do-while below runs once and does nothing.
                while (!Zeile.StartsWith("TF="))
                {
                    if (reader == null || reader.EndOfStream || Zeile == "E;")
                    {
                        break;
                    }

                    Zeile = reader.ReadLine();
                }

                // Numbers the TF groups from 1, giving TF1_WS.stl, TF2_WS.stl and so on.
                short tfCount = 0;
                do
                {
                    if (Zeile.StartsWith("TF="))
                    {
                        tfCount++;
                        // Lines belong to one group as long as their first five characters match
                        // the group's first line. The first non-matching line either starts the
                        // next group or ends the loop.
                        var Zeile5 = Zeile.Substring(0, 5);
                        var pathPs = new List<PathSets> {new PathSets()};

                        while (true)
                        {
                            DeadAreas.CheckTFDS_DC6(Zeile, pathPs);
                            Zeile = reader.ReadLine();
                            if ((Zeile.Substring(0, Zeile5.Length) ?? "") != (Zeile5 ?? ""))
                            {
                                break;
                            }
                        }

                        var pP = pathPs.ToArray();
                        tdFe[] wV = null;

                        var active = GetShape();
                        // The volume is generated at half the blank height. The same facets are
                        // then saved under both the _WS and _WV names.
                        MW_DataGen.GenWV(ref pP, (float) active.BlankHeight / 2, ref wV, 0, MW_DataGen.GetMW_GS());

                        MW_DataGen.SaveFieldInFile(ref wV, FolderName + "TF" + tfCount.ToString() + "_WS.stl");
                        MW_DataGen.SaveFieldInFile(ref wV, FolderName + "TF" + tfCount.ToString() + "_WV.stl");
                    }
                } while (Zeile.StartsWith("TF="));

                if (!skipDeadArea)
                {
                    DeadAreas.LoadTF(this, ref Skip3Dworld, "", "");
                }
            }
        }

        /// <summary>
        /// Runs only when automatic calculation is off. Dead areas use the given blank or this
        /// instance, while works receive the blank argument as passed, which may be null. Indexes
        /// are 1-based for both loops.
        /// </summary>
        public void RefreshCollisionControl(Blank blank = null)
        {
            if (GlobalV.AutoCalc == 0)
            {
                for (var i = 1; (i <= DeadAreas.GetDeadAreaCount()); i++)
                {
                    World3D.Instance.collisionGrid.RefreshDeadAreaCollisions(((short) i), blank ?? this);
                }

                for (short i = 1; (i <= GlobalV.Mp.CountWorks()); i++)
                {
                    World3D.Instance.collisionGrid.RefreshWorkCollisions(i, blank);
                }
            }
        }

        /// <summary>
        /// Sets the bar finishing controls and generates the bar volume library only when
        /// Skip3Dworld is 0. The bar scroll definition and the simulator's visibility update run in
        /// every case.
        /// </summary>
        private void UpdateVisualizationInfo(byte Skip3Dworld, Simulator simulator = null)
        {
            if (simulator == null)
            {
                simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
            }

            var active = GetShape();
            if (Skip3Dworld == 0)
            {
                // Status 0 hides both bar-finishing options, 1 shows only Reduce, and any other
                // value shows both.
                var statusBNG = Material.MaterialAllowsBarNBG(Shapes);
                if (statusBNG == 0)
                {
                    Minidiator.Send("MainBarsFinishingReduceVisibilityUpdated", false);
                    Minidiator.Send("MainBarsFinishingRemoveVisibilityUpdated", false);
                }
                else if (statusBNG == 1)
                {
                    Minidiator.Send("MainBarsFinishingReduceVisibilityUpdated", true);
                    Minidiator.Send("MainBarsFinishingRemoveVisibilityUpdated", false);
                }
                else
                {
                    Minidiator.Send("MainBarsFinishingReduceVisibilityUpdated", true);
                    Minidiator.Send("MainBarsFinishingRemoveVisibilityUpdated", true);
                }

                // Generate bar volumetric-library
                byte bstMode = 0;
                byte bCnt = 0;
                float bH = 0;
                float bW = 0;
                float customH = 0;
                float sX = 0;
                float sY = 0;
                float customW = 0;
                // GetBarParas fills nine out values, but only customH and customW are used, as the
                // inputs to GenBarVLG.
                Material.GetBarParas(Material.GetMaterialIndex(active.MaterialID), ref customH, ref customW, ref bstMode, ref bCnt,
                    ref bH, ref bW, ref sX, ref sY);
                StegUtils.GenBarVLG(customH, customW, 1, this);
            }

            Material.DefineBarScroll(active.MaterialID);
            World3D.Instance.VisSetChange(simulator, 1);
        }

        /// <summary>
        /// Remaps material IDs in place on the first shape. DC6 blanks change one ID. For one OEM,
        /// another ID is changed when the version's characters at positions 2-3 give a number below
        /// 9, or exactly 9 with characters 5-6 giving 0. A version string shorter than seven
        /// characters throws.
        /// </summary>
        private void UpdateMaterialID(string softwareVersion)
        {
            var active = GetShape();
            if (IsDC6Blank)
                if (active.MaterialID == 56)
                    active.MaterialID = 2;

            if (OEM.Instance.OEMID() == 34 && softwareVersion != null)
                if (Convert.ToInt32(softwareVersion.Substring(2, 2)) < 9 ||
                    (Convert.ToInt32(softwareVersion.Substring(2, 2)) == 9 &&
                     Convert.ToInt32(softwareVersion.Substring(5, 2)) == 0))
                {
                    if (active.MaterialID == 48)
                        active.MaterialID = 319;
                }
        }

        /// <summary>
        /// Builds a closed 2D outline from an arc of radius 30, a line, an arc of radius 49 and a
        /// second line. The outline is set as Nesting's allowed positioning curve. It also splits
        /// the blank mesh at half the blank height along that outline and writes the upper part to
        /// AllowedAreaMesh.stl.
        /// </summary>
        private void GenerateAllowedAreaMesh(string blankFileName)
        {
            if (!File.Exists(blankFileName))
            {
                return;
            }

            var active = GetShape();

            // Each slope is the tangent of a fixed angle. The first two give the rays from the
            // origin to the start points, and the next two give the slopes of the connecting
            // lines.
            var slope_1 = (float) Math.Tan(2.792526797452245);
            var slope_2 = (float) Math.Tan(0.3490658561375479);
            var min_start = new Point2d<float>();
            var min_end = new Point2d<float>();
            var max_start = new Point2d<float>();
            var max_end = new Point2d<float>();
            // Intersects y = slope * x with the circle x² + y² = 900, whose radius is 30 and
            // matches the inner arc below. min_start takes the negative root and max_start the
            // positive one.
            min_start.X = (float) (-Math.Sqrt(900 / (1 + slope_1 * slope_1)));
            min_start.Y = slope_1 * min_start.X;
            max_start.X = (float) Math.Sqrt(900 / (1 + slope_2 * slope_2));
            max_start.Y = slope_2 * max_start.X;
            var slope_3 = (float) Math.Tan(2.181661564992912);
            var slope_4 = (float) Math.Tan(0.9599310885968811);
            // val_1 and val_2 are the y-intercepts of the lines with slope_3 and slope_4 through
            // the two start points.
            var val_1 = min_start.Y - slope_3 * min_start.X;
            var val_2 = max_start.Y - slope_4 * max_start.X;
            // Solves (1 + m²)x² + 2mbx + b² - 2401 = 0 for the line's crossing with the circle of
            // radius 49 (2401 is 49 squared). The + root is tried first.
            min_end.X = (float) ((-2 * slope_3 * val_1 +
                                  Math.Sqrt(4 * slope_3 * slope_3 * val_1 * val_1 -
                                            4 * (1 + slope_3 * slope_3) * (val_1 * val_1 - 2401))) /
                                 (2 * (1 + slope_3 * slope_3)));

            min_end.Y = slope_3 * min_end.X + val_1;
            // If the + root lands below the x-axis, the - root is used, so the end point stays in
            // the upper half.
            if (min_end.Y < 0)
            {
                min_end.X = (float) ((-2 * slope_3 * val_1 -
                                      Math.Sqrt(4 * slope_3 * slope_3 * val_1 * val_1 -
                                                4 * (1 + slope_3 * slope_3) * (val_1 * val_1 - 2401))) /
                                     (2 * (1 + slope_3 * slope_3)));
                min_end.Y = slope_3 * min_end.X + val_1;
            }

            max_end.X = (float) ((-2 * slope_4 * val_2 +
                                  Math.Sqrt(4 * slope_4 * slope_4 * val_2 * val_2 -
                                            4 * (1 + slope_4 * slope_4) * (val_2 * val_2 - 2401))) /
                                 (2 * (1 + slope_4 * slope_4)));
            max_end.Y = slope_4 * max_end.X + val_2;
            if (max_end.Y < 0)
            {
                max_end.X = (float) ((-2 * slope_4 * val_2 -
                                      Math.Sqrt(4 * slope_4 * slope_4 * val_2 * val_2 -
                                                4 * (1 + slope_4 * slope_4) * (val_2 * val_2 - 2401))) /
                                     (2 * (1 + slope_4 * slope_4)));
                max_end.Y = slope_4 * max_end.X + val_2;
            }

            var polygon = new Polyline2df();

            var augle1 = Math.Atan2(min_start.Y, min_start.X);
            var augle2 = Math.Atan2(max_start.Y, max_start.X);
            if (augle2 < augle1)
            {
                var temp = augle1;
                augle1 = augle2;
                augle2 = temp;
            }

            // The same MW_DataGen step serves as an angle increment on the arcs and as an x
            // increment on the straight segments.
            var capS = MW_DataGen.GetMW_GS(active.Scalings[0]);

            // Walks the inner arc counter-clockwise from the smaller start angle. The integer
            // division drops the last partial step, so the arc stops up to one step short of the
            // larger angle.
            var end = (int) (Math.Abs(augle2 - augle1) / capS);
            for (var i = 0; i < end; i++)
            {
                var cur_aug = augle1 + i * MW_DataGen.GetMW_GS(active.Scalings[0]);
                var xa = (float) (30 * Math.Cos(cur_aug));
                var ya = (float) (30 * Math.Sin(cur_aug));
                polygon.AddPoint(new Point2d<float>(xa, ya));
            }

            capS = MW_DataGen.GetMW_GS(active.Scalings[0]);
            var subXValue = min_end.X;
            var currentXValue = min_start.X;

            // Walks the first line from min_start down to min_end by x. If min_end.X is not below
            // min_start.X, end is zero or negative and no points are added.
            end = (int) ((currentXValue - subXValue) / capS);
            for (var i = 0; i < end; i++)
            {
                var x = currentXValue - i * capS;
                var y = slope_3 * x + val_1;
                polygon.AddPoint(new Point2d<float>(x, y));
            }

            // The outer arc is walked from the larger angle down to the smaller one, which
            // continues the outline in the opposite direction around the origin.
            augle1 = Math.Atan2(min_end.Y, min_end.X);
            augle2 = Math.Atan2(max_end.Y, max_end.X);
            if (augle2 < augle1)
            {
                var temp = augle1;
                augle1 = augle2;
                augle2 = temp;
            }

            end = (int) (Math.Abs(augle2 - augle1) / capS);
            for (var i = 0; i < end; i++)
            {
                var cur_aug = augle2 - i * MW_DataGen.GetMW_GS(active.Scalings[0]);
                var x = (float) (49 * Math.Cos(cur_aug));
                var y = (float) (49 * Math.Sin(cur_aug));
                polygon.AddPoint(new Point2d<float>(x, y));
            }

            // Walks the second line from max_end back to max_start, closing the loop toward the
            // inner arc's start.
            subXValue = max_start.X;
            currentXValue = max_end.X;

            end = (int) ((currentXValue - subXValue) / capS);
            for (var i = 0; i < end; i++)
            {
                var x = currentXValue - i * capS;
                var y = slope_4 * x + val_2;
                polygon.AddPoint(new Point2d<float>(x, y));
            }

            //Add Circle begin at end to connect spline
            var curv = polygon.GetPoints();
            // Closes the 2D outline by repeating its first point.
            polygon.AddPoint(curv[0]);

            curv = polygon.GetPoints();
            // Every outline point is placed at half the blank height, so the split happens at the
            // blank's mid-plane.
            var stlHeight = GetShape().BlankHeight;
            var convertCurveToPolyline = new Polyline3dd();
            for (var i = 0; i < curv.Count; i++)
            {
                convertCurveToPolyline.AddPoint(new Point3d<double>(curv[i].X, curv[i].Y, stlHeight / 2));
            }

            var points = convertCurveToPolyline.Points;
            // The 3D polyline is closed again explicitly before it is used for the split.
            convertCurveToPolyline.AddPoint(points.ElementAt(0));
            var blakMesh = new Meshd();
            var upper = new Meshd();
            tdFe[] a;
            ColoredMeshf coloredMesh;
            MW_DataGen.ReadSTL(blankFileName, out a, out coloredMesh, false);
            var meshConverted = MeshHelper.Convert(coloredMesh);
            // Only the upper part is written out. blakMesh receives the lower part and is
            // discarded.
            MeshFunctions.SplitMeshWithCurve(meshConverted, convertCurveToPolyline, ref blakMesh, ref upper);
            MW_DataGen.WriteSTL(ApplicationInfo.UserDataPath + "\\meshes\\AllowedAreaMesh.stl", MeshHelper.Convert(upper));

            // The 2D polygon, not the 3D one, is what Nesting uses to check positions.
            Nesting.SetAllowedPositioningAreaCurve(polygon);
        }

        /// <summary>
        /// Returns the first free name W001 to W1000, formatted by Format.fctAddZeros to width 3.
        /// With the Z4CAM flag set, the loop stops at the first name whether it exists or not. If
        /// all names exist, the last one is reused. An existing folder is cleared and a missing one
        /// is created.
        /// </summary>
        private string GetFreeFoldername()
        {
            string arcDir = null;

            for (short q = 1; q <= 1000; q++)
            {
                arcDir = "W" + Format.fctAddZeros(q.ToString(), 3);
                if (!Directory.Exists(FolderName + arcDir) || GlobalV.IsZ4CAM == 1)
                {
                    break;
                }
            }

            // Clearing a reused folder means the File.Copy calls in ImportWork do not meet
            // existing files.
            if (!Directory.Exists(FolderName + arcDir))
            {
                Directory.CreateDirectory(FolderName + arcDir);
            }
            else
            {
                Transfer.ClearFolder(FolderName + arcDir);
            }

            return arcDir;
        }

        /// <summary>
        /// Gives an imported work a fresh folder and the file name W.stl. Both lower Z heights are
        /// scaled by the first shape's default X scaling: 2.0 with 1.05 becomes 2.1. The Z
        /// translation is reset from the material's Z shift.
        /// </summary>
        private void UpdateWorkParameters(object[] iP)
        {
            var active = GetShape();

            iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName] = GetFreeFoldername();
            iP[ParameterAddresses.WorkConstants.Nest_WorkFileName] = "W.stl";

            iP[ParameterAddresses.WorkConstants.Imp_ZheightBLO0] =
                Convert.ToDouble(iP[ParameterAddresses.WorkConstants.Imp_ZheightBLO0]) * Convert.ToDouble(active.ScalingsDef[0]);
            iP[ParameterAddresses.WorkConstants.Imp_ZheightBLO1] =
                Convert.ToDouble(iP[ParameterAddresses.WorkConstants.Imp_ZheightBLO1]) * Convert.ToDouble(active.ScalingsDef[0]);
            iP[ParameterAddresses.WorkConstants.Nest_TranslationZ] =
                Material.GetMaterialZShift(active.MaterialID, active.BlankHeight);
        }

        /// <summary>
        /// Builds the path from OriginalBlankArchive, so it depends on ID and the archive-folder
        /// setting, not on FolderName.
        /// </summary>
        public string GetCalculatedJobsDirectory()
        {
            return OriginalBlankArchive + "\\Calculated";
        }

        /// <summary>
        /// Adds a work to GlobalV.Mp from the parameter array iP. With a sourceFolder, it first
        /// copies and optimises the work files into a new W### folder, applies external curve data,
        /// checks the STL against the blank and loads the work into 3D. Without one, it only
        /// defines the work and refreshes its collision points.
        /// </summary>
        public Work ImportWork(ref object[] iP, string sourceFolder = null, byte SkipSTLload = 0, string blankFolder = null)
        {
            Work aWork;
            short Windex;
            tdFe[] tfe = null;
            var dryMinX = 0.0f;
            var dryMinY = 0.0f;
            var dryMaxY = 0.0f;
            var dryMaxX = 0.0f;
            var hL0Min = 0.0f;
            var hL0Max = 0.0f;
            float[,] mat = null;

            var active = GetShape();
            string uiFolder;
            // UpdateWorkParameters must run before the copies, because it creates the target
            // folder and writes its name into iP.
            if (sourceFolder != null)
            {
                // Set parameters before setting the new work archive
                UpdateWorkParameters(iP);

                // Set source folder
                uiFolder = sourceFolder;

                // Copy work archive files from the nest to the blank archive folder
                if (File.Exists(uiFolder + "\\PmVS.bmp"))
                {
                    File.Copy(uiFolder + "\\PmVS.bmp",
                        FolderName + iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName] + "\\PmVS.bmp");
                }

                // The source W.stl is copied as Wo.stl, and the optimised mesh is written back as
                // W.stl. The folder therefore holds both the raw and the optimised geometry.
                File.Copy(uiFolder + "\\W.stl", FolderName + iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName] + "\\Wo.stl");

                MW_MeshOptimation.OptiMesh(FolderName + iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName] + "\\Wo.stl",
                    FolderName + iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName] + "\\W.stl");

                if (File.Exists(uiFolder + "\\cad.xml"))
                {
                    File.Copy(uiFolder + "\\cad.xml", FolderName + iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName] + "\\cad.xml");
                }

                if (File.Exists(Path.Combine(uiFolder, "STL_IOB0.stl")))
                {
                    File.Copy(Path.Combine(uiFolder, "STL_IOB0.stl"),
                        Path.Combine(FolderName, iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName].ToString(), "STL_IOB0.stl"));
                }

                if (File.Exists(Path.Combine(uiFolder, "STL_IOB1.stl")))
                {
                    File.Copy(Path.Combine(uiFolder, "STL_IOB1.stl"),
                        Path.Combine(FolderName, iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName].ToString(), "STL_IOB1.stl"));
                }

                if (File.Exists(Path.Combine(uiFolder, "STL_IOT0.stl")))
                {
                    File.Copy(Path.Combine(uiFolder, "STL_IOT0.stl"),
                        Path.Combine(FolderName, iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName].ToString(), "STL_IOT0.stl"));
                }

                if (File.Exists(Path.Combine(uiFolder, "STL_IOT1.stl")))
                {
                    File.Copy(Path.Combine(uiFolder, "STL_IOT1.stl"),
                        Path.Combine(FolderName, iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName].ToString(), "STL_IOT1.stl"));
                }

                if (File.Exists(Path.Combine(uiFolder, "STL_IOBKA.stl")))
                {
                    File.Copy(Path.Combine(uiFolder, "STL_IOBKA.stl"),
                        Path.Combine(FolderName, iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName].ToString(), "STL_IOBKA.stl"));
                }

                // Removes any P.wpr in the new folder, so no stale file stays next to the fresh
                // copies.
                Transfer.KillFile(FolderName + iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName] + "\\P.wpr");
            }

            // Add work to the current machine profile's work list
            aWork = GlobalV.Mp.AddWork();
            // The new work is last in Mp, so its 1-based index equals the work count after adding.
            // That index is stored in iP before Define.
            Windex = GlobalV.Mp.CountWorks();
            iP[ParameterAddresses.WorkConstants.Nest_Windex] = Windex;

            // Defined once here so the curve reader and STL checks have a work object. It is
            // defined again after CheckSTLInBlank has updated iP.
            aWork.Define(iP, blankFolder);

            if (sourceFolder != null)
            {
                ExternCurveData.ReadCurveData(aWork, this);

                if (ExternCurveData.ECD_Read() == 1)
                {
                    var translationMatrix = new TransformationMatrixManaged(true);
                    var curve = ExternCurveData.GetEstimatedDirection();
                    // Without estimated-direction points the matrix stays as constructed with
                    // true. Otherwise it rotates the direction stored in P[1] onto +Z.
                    if (curve.P != null)
                    {
                        translationMatrix =
                            Calc.CreateRotationMatrixBetweenVectors(new Vectorf(curve.P[1].X, curve.P[1].Y, curve.P[1].Z),
                                new Vectorf(0, 0, 1));
                    }

                    var transMatExtCurve = new float[4, 4];

                    // Copies the managed matrix into the float[4,4] layout that TransSTL and
                    // CenterCurve take.
                    for (int i = 0; i < 4; i++)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            transMatExtCurve[i, j] = translationMatrix[i, j];
                        }
                    }

                    var xt = 0.0f;
                    var yt = 0.0f;

                    // ReferencePoint is 1-based and is turned into a 0-based index. Zero or
                    // negative values are not decremented.
                    var nW = Convert.ToInt32(iP[ParameterAddresses.WorkConstants.ReferencePoint]);
                    if (nW > 0) nW--;

                    // STL files are transformed in Nesting's folder, not in this blank's folder.
                    // This step is skipped for prefab materials and when the Caldefen disk check
                    // does not return 0.
                    if (Material.MaterialIsPreFabAb(GetMaterialID()) == 0 && Caldefen.IsCaldefenDisk(0) == 0)
                    {
                        MW_DataGen.TransSTL(Nesting.GetFolderName() + iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName]
                            + "\\W.stl", ref transMatExtCurve, ref xt, ref yt, nW);
                        MW_DataGen.TransSTL(Nesting.GetFolderName() + iP[ParameterAddresses.WorkConstants.Nest_WorkFolderName]
                            + "\\Wo.stl", ref transMatExtCurve, ref xt, ref yt, nW);
                    }

                    ExternCurveData.ExternCurve[] exCur = null;
                    ExternCurveData.ExternCurve[] exCurDry = null;
                    ExternCurveData.ExternCurve[] exCurHole = null;
                    ExternCurveData.GetCavityCurve(ref exCur);
                    ExternCurveData.GetDrillingInsertionDirectionCurve(ref exCurDry);
                    ExternCurveData.GetDrillingCurve(ref exCurHole);

                    // All three curve sets are centred with the same matrix and written back, so
                    // cavity, insertion-direction and drilling curves stay aligned with the
                    // transformed mesh.
                    ExternCurveData.CenterCurve(aWork, ref exCur, transMatExtCurve);
                    ExternCurveData.CenterCurve(aWork, ref exCurDry, transMatExtCurve);
                    ExternCurveData.CenterCurve(aWork, ref exCurHole, transMatExtCurve);

                    ExternCurveData.SetCavityCurve(ref exCur);
                    ExternCurveData.SetDrillingInsertionDirectionCurve(ref exCurDry);
                    ExternCurveData.SetDrillingCurve(ref exCurHole);
                }

                // Fills tfe and the height and dry-area limits, and can change iP through its ref
                // parameter. PrepDataForImport consumes those outputs.
                Import.CheckSTLInBlank(ref iP, active.MaterialID, ref tfe, ref hL0Max, ref dryMaxX, ref hL0Min, ref dryMinX,
                    ref dryMinY, ref dryMaxY, true, this);
                Material.CheckWorkBlank(iP, this);
                STLstatusProt.Instance.SaveSTLStatusProt(
                    GlobalV.S[(int) ParameterAddresses.HK.Set.STLimpPath].GetVal()?.ToString() + "\\STLprot.db",
                    ref iP[ParameterAddresses.WorkConstants.Imp_STLProtDSID], STLstatusProt.Instance.STLstatus.NestedInBlank, -100000);
                // Applies the parameters changed by the checks and the status protocol to the
                // work.
                aWork.Define(iP, blankFolder);

                Wimport.PrepDataForImport(ref aWork, ref tfe, ref hL0Max, ref dryMaxX, ref hL0Min, ref dryMinX, ref dryMinY,
                    ref dryMaxY,
                    this);
            }
            else
            {
                // Works loaded from an archive skip the import checks and only recompute their
                // collision points.
                World3D.Instance.collisionGrid.RefreshWorkColPoints(ref aWork, null, this);
            }

            if (sourceFolder != null)
            {
                World3D.Instance.LoadWorkInBlank(aWork, Minidiator.Send("MainGetMainSimulator") as Simulator, this, 0, "",
                    0, 0, 0, 0, 0, 0, 0);
                float t1 = 0;
                float t2 = 0;
                // Matrix blanks without an external UI are auto-positioned, and the work's
                // transform matrix is then applied in the simulator.
                if (Material.BlankIsMatrixBlank(active.MaterialID, Convert.ToInt16(active.BlankID), ref t1,
                        ref t2) ==
                    1 && ExternUI.Instance.ExternUI_Type() == 0)
                {
                    float tx = 0;
                    float ty = 0;
                    AutoPos.autoPos(Windex, ref tx, ref ty, 0, 1);
                    aWork.SendTransMatrix(ref mat, 0, 0, false);
                    World3D.Instance.TransformWork(Minidiator.Send("MainGetMainSimulator") as Simulator, ref aWork, mat);
                }
            }

            // Runs for every imported work when no external UI is active, with or without a source
            // folder.
            if (ExternUI.Instance.ExternUI_Type() == 0)
            {
                GlobalV.Mp.FillFGrow(Convert.ToInt16(aWork.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)));
            }

            return aWork;
        }

        /// <summary>
        /// Imports an STL job into a blank, by default Nesting's current blank. It adjusts the
        /// STL's parameters for the blank material before calling ImportWork on that blank.
        /// ImportWork runs on this instance, not on blank, so the folder and shapes used are this
        /// one's.
        /// </summary>
        public Work ImpInBlank(string stlFilePath, STLFileViewModelBase stl, Blank blank = null)
        {
            if (blank == null)
            {
                blank = Nesting.GetBlank();
            }

            // The array is shared with stl.iP, so every adjustment below also changes the STL view
            // model's parameters.
            var iPtmp = stl.iP;

            if (Material.MaterialIsPreFabAb(blank.GetMaterialID()) == 1 &&
                iPtmp[ParameterAddresses.WorkConstants.Imp_MatIDfilterPrefab] != null &&
                iPtmp[ParameterAddresses.WorkConstants.Imp_MatIDfilterPrefab].ToString().Length > 1)
            {
                // The prefab filter is wrapped in ';' so each ID can be matched as a whole. Filter
                // "12;34" becomes ";12;34;", which contains ";34;" but not ";3;". A miss only
                // shows a dialog and the import still continues.
                string puls = ";" + iPtmp[ParameterAddresses.WorkConstants.Imp_MatIDfilterPrefab] + ";";
                string minu = ";";
                if (puls.IndexOf(minu + blank.GetMaterialID() + ";") + 1 == 0)
                {
                    string dummrvar = "";
                    MessageWindowLogic.OpenDialog(Language.GEx(726).ToString(), (short) 1, ref dummrvar);
                }
            }

            // Materials that do not allow tilted works or drillings get those import flags
            // cleared.
            if (Material.MaterialAllowBLO(blank.GetMaterialID()) == 0)
                iPtmp[ParameterAddresses.WorkConstants.Imp_IsWorkTilted] = 0;
            if (Material.MaterialAllowBDrillings(blank.GetMaterialID()) == 0)
                iPtmp[ParameterAddresses.WorkConstants.Imp_IsDetectDrillingsActivated] = 0;
            if (Material.MaterialHasEngraving(blank.GetMaterialID()) == 0 && Material.MaterialIsPreFabAb(blank.GetMaterialID()) == 0)
                iPtmp[ParameterAddresses.WorkConstants.Nest_UserMark] = "";
            // For engraving materials that are not prefab, a numeric user mark equal to 1 is
            // replaced by a generated label. Other text is kept.
            if (Material.MaterialHasEngraving(blank.GetMaterialID()) == 1 && Material.MaterialIsPreFabAb(blank.GetMaterialID()) == 0)
                if (!string.IsNullOrWhiteSpace(iPtmp[ParameterAddresses.WorkConstants.Nest_UserMark].ToString()) &&
                    double.TryParse(iPtmp[ParameterAddresses.WorkConstants.Nest_UserMark].ToString(), out double outResult))
                {
                    if (Convert.ToDouble(iPtmp[ParameterAddresses.WorkConstants.Nest_UserMark]) == 1)
                    {
                        iPtmp[ParameterAddresses.WorkConstants.Nest_UserMark] =
                            UserLabel.GenerateUserlabel();
                    }
                }

            return ImportWork(ref iPtmp, stl.ImpFolderPath);
        }
        
        /// <summary>
        /// With an explicit index, returns that shape's material, or the last shape's for an
        /// out-of-range index, and by default stores index + 1 as the protocol-disk job count. With
        /// -1, the shape is chosen from that stored count: 0 or a value past the shape count falls
        /// back to ActiveShapeIndex.
        /// </summary>
        public short GetMaterialID(int activeShapeIndex = -1, bool updateProtDisk = true)
        {
            Shape active;

            if (activeShapeIndex != -1)
            {
                if(updateProtDisk)
                    Mill.mGS.ProtDiskJobCount = (byte) (activeShapeIndex + 1);

                return ((short) GetShape(activeShapeIndex).MaterialID);
            }

            if (Mill.mGS.ProtDiskJobCount > GetShapeSize() || Mill.mGS.ProtDiskJobCount == 0)
            {
                active = GetShape(ActiveShapeIndex);
            }
            else
            {
                active = GetShape(Mill.mGS.ProtDiskJobCount - 1);
            }

            // For block blanks with a job count set, the count picks among the distinct material
            // IDs of the non-deleted shapes in order. Materials [5, 5, 7] with count 2 give
            // distinct [5, 7] and return 7. A count past the distinct total falls back to the
            // chosen shape's material.
            if (Material.GetMaterialShape(active.MaterialID) == ParameterAddresses.CAMMaterialShape.Block
                && Mill.mGS.ProtDiskJobCount != 0)
            {
                var findMaterials = GetBlockMaterialIDs(false).Distinct();
                return Mill.mGS.ProtDiskJobCount <= findMaterials.Count()
                    ? ((short) findMaterials.ElementAt(Mill.mGS.ProtDiskJobCount - 1))
                    : ((short) active.MaterialID);
            }

            return ((short) active.MaterialID);
        }
        
        /// <summary>
        /// Disc blanks only; every other shape returns 0. The work's path polygon area comes from
        /// the shoelace sum, and half its absolute value is subtracted from the disc area scaled by
        /// RemainingSpace. Diameter 98 gives about 7543; "80%" leaves about 6034 minus the polygon
        /// area.
        /// </summary>
        public double CalculateRemainingArea(Work work)
        {
            if (Material.GetMaterialShape(GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Disc)
            {
                var totalSize = 0.0;

                var xLP1 = 0.0f;
                var yLP1 = 0.0f;
                var xLP2 = 0.0f;
                var yLP2 = 0.0f;
                var ignoreZLP1 = 0.0f;
                var ignoreZLP2 = 0.0f;
                var tmpZ = (byte) 0;

                // Points are indexed from 1 to cnt - 1, and the last pair wraps to index (i + 1) %
                // cnt = 0.
                var cnt = work.NumPathElements(2) + 1;
                for (var i = 1; i < cnt; i++)
                {
                    work.SendPathPoint(2, i, ref xLP1, ref yLP1, ref ignoreZLP1, ref tmpZ);
                    work.SendPathPoint(2, (i + 1) % cnt, ref xLP2, ref yLP2, ref ignoreZLP2, ref tmpZ);
                    totalSize += xLP1 * yLP2 - xLP2 * yLP1;
                }

                var currentDiscDiameter =
                    Material.GetMaterialDiameter(GetMaterialID(-1, true));
                var discSize = Math.PI * currentDiscDiameter * currentDiscDiameter / 4.0;

                // Without a RemainingSpace value the full disc area is returned, and the work's
                // area is not subtracted. The last character, expected to be '%', is dropped
                // before parsing.
                if (RemainingSpace != null)
                {
                    discSize = (discSize * Convert.ToDouble(RemainingSpace.Substring(0, RemainingSpace.Length - 1)) / 100.0) - Math.Abs(totalSize / 2);
                }

                return discSize;
            }

            return 0.0;
        }

        /// <summary>
        /// Divides by the full disc area and rounds with Math.Round's default half-to-even rule.
        /// 6034 of 7543 gives "80%", and exactly 50.5 would give "50%". Non-disc blanks return
        /// "0%".
        /// </summary>
        public string ConvertRemainingAreaToPercetages(double remainingArea)
        {
            if (Material.GetMaterialShape(GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Disc)
            {
                var currentDiscDiameter =
                    Material.GetMaterialDiameter(GetMaterialID(-1, true));
                var discSize = Math.PI * currentDiscDiameter * currentDiscDiameter / 4.0;

                return Math.Round((remainingArea / discSize) * 100).ToString() + "%";
            }

            return "0%";
        }
        
        /// <summary>
        /// Keeps shape order and duplicates. By default deleted shapes are left out. It uses
        /// GetShapes, so a disc or prefab blank yields at most one ID.
        /// </summary>
        public List<int> GetBlockMaterialIDs(bool returnDeleted = false)
        {
            var shapes = GetShapes();
            var materialIDs = new List<int>();
            foreach (var shape in shapes)
            {
                if (!returnDeleted)
                {
                    if (!shape.IsDeleted)
                    {
                        materialIDs.Add(shape.MaterialID);
                    }
                }
                else
                {
                    materialIDs.Add(shape.MaterialID);
                }
                
            }

            return materialIDs;
        }
        
        /// <summary>
        /// Plain concatenation, so FolderName must end with a backslash for this path to point
        /// inside the archive.
        /// </summary>
        public string GetWFolname(Work W)
        {
            return FolderName + W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFolderName) + "\\";
        }

        /// <summary>
        /// Chooses the shape exactly as GetMaterialID does. The bound is checked against the
        /// distinct material count, but the ID is taken from the blank-ID list of non-deleted
        /// shapes without removing duplicates. Materials [5, 5, 7] with blank IDs [10, 11, 12] and
        /// count 2 return 11.
        /// </summary>
        public string GetBlankID()
        {
            Shape active;

            if (Mill.mGS.ProtDiskJobCount > GetShapeSize() || Mill.mGS.ProtDiskJobCount == 0)
            {
                active = GetShape(ActiveShapeIndex);
            }
            else
            {
                active = GetShape(Mill.mGS.ProtDiskJobCount - 1);
            }

            if (Material.GetMaterialShape(active.MaterialID) == ParameterAddresses.CAMMaterialShape.Block
                && Mill.mGS.ProtDiskJobCount != 0)
            {
                var findMaterials = GetBlockMaterialIDs(false).Distinct();
                var findBlanks = GetBlockBlankIDs(false);
                return Mill.mGS.ProtDiskJobCount <= findMaterials.Count()
                    ? findBlanks.ElementAt(Mill.mGS.ProtDiskJobCount - 1).ToString()
                    : active.BlankID.ToString();
            }

            return active.BlankID.ToString();
        }

        /// <summary>
        /// Same filtering and order as GetBlockMaterialIDs, but returns blank IDs.
        /// </summary>
        private List<short> GetBlockBlankIDs(bool returnDeleted = false)
        {
            var shapes = GetShapes();
            var blankIDs = new List<short>();
            foreach (var shape in shapes)
            {
                if (!returnDeleted)
                {
                    if (!shape.IsDeleted)
                    {
                        blankIDs.Add(shape.BlankID);
                    }
                }
                else
                {
                    blankIDs.Add(shape.BlankID);
                }
                
            }

            return blankIDs;
        }
        
        /// <summary>
        /// Block and IOP blanks search the Calculated folder for the directory whose job ID equals
        /// JobIdInArchive; First throws when none matches. Other blanks return the parent of the
        /// current calculated job folder.
        /// </summary>
        public string GetCurrentJobDirectory()
        {
            var materialID = GetMaterialID(-1, false);
            if (Material.GetMaterialShape(materialID) == ParameterAddresses.CAMMaterialShape.Block
                || Material.MaterialIsIOP(materialID) == 1)
            {
                return Directory.GetDirectories(GetCalculatedJobsDirectory())
                    .First(dir => Job.GetIdFromPath(dir) == JobIdInArchive);
            }

            return System.IO.Path.GetDirectoryName(CurrentCalculatedJobFolderAbsolute);
        }
        
        /// <summary>
        /// Overwrites BD.json in foldername (FolderName by default) from the given machine profile,
        /// which defaults to GlobalV.Mp. Only works with Nest_MMill below 2 are written. Keys are
        /// camelCase, so ReadBlank's deserialization matches them to Blank's properties; keys such
        /// as "ec" have no property.
        /// </summary>
        public void Save(double millTime, MP mP = null, string foldername = null, bool forceDeadAreaGeneration = false,
            string jobFolder = null, bool countNumberOfEmptyAreas = true, bool useWorkNumberAsDeadAreaFile = false)
        {
            if (foldername == null)
            {
                foldername = FolderName;
            }

            if (mP == null)
            {
                mP = GlobalV.Mp;
            }

            // KILL OLD BD.json
            if (File.Exists(foldername + "BD.json"))
            {
                // Deleting first means the exclusive writer starts from an empty file rather than
                // overwriting old content in place.
                File.Delete(foldername + "BD.json");
            }

            // FileShare.None blocks other handles to BD.json until the JSON has been written.
            using (StreamWriter wrCsv = IOStreamHelper.CreateWriter(foldername + "BD.json", FileShare.None))
            {
                // Update properties window values
                LotNumber = Minidiator.Send("PropertiesGetLotNumber")?.ToString();
                BlankNote = Minidiator.Send("PropertiesGetJobComment")?.ToString();
                
                // Mill time is stored in ten-thousandths, so 1.23456 is written as 12346. The
                // software version is the running program's constant, not the value read from the
                // file.
                var fileData = new Dictionary<string, object>
                {
                    {"id", ID},
                    {"machineIndex", MachineIndex},
                    {"geometryFile", GeometryFile},
                    {"calculatedJobsFolders", CalculatedJobsFolders},
                    {"lotNumber", LotNumber},
                    {"blankNote", BlankNote},
                    {"isNested", IsNested},
                    {"errorOrCanceledCalculation", ErrorOrCanceledCalculation},
                    {"currentCalculatedJobFolder", CurrentCalculatedJobFolder},
                    {"ec", GetECstring()},
                    {"toolUsageSequenceIndex", ToolUsageSequenceIndex},
                    {"activeShapeIndex", ActiveShapeIndex},
                    {"jobIdInTransfer", JobIdInTransfer},
                    {"jobIdInArchive", JobIdInArchive},
                    {"remainingSpace", RemainingSpace},
                    {"millTime", Math.Round(millTime * 10000.0)},
                    {"engineType", EngineType},
                    {"softwareVersion", Constants.Version},
                    {"numberOfWorks", GlobalV.Mp.CountWorkToSave() },
                    {"isInCalculationQueue", IsInCalculationQueue},
                    {"workDeadAreaMapping", WorkDeadAreaMapping }
                };

                // Saves what GetShapes returns, so a disc or prefab blank writes only its first
                // shape.
                fileData["shapes"] = GetShapes();

                // asiz is the 0-based index of the last saved work. iWrk maps each Mp work number
                // to its 1-based saved position and stays 0 for skipped works. If work 2 of three
                // is skipped, iWrk = [_, 1, 0, 2].
                short asiz = -1;
                short[] iWrk = new short[mP.CountWorks() + 1];
                var works = new List<columnParamaterDataPair>();
                var drops = new List<columnParamaterDataPair>();
                    
                for (short i = 1; i <= mP.CountWorks(); i++)
                {
                    // Works with Nest_MMill of 2 or more are left out of works, drops and
                    // numbering.
                    if (Convert.ToDouble(mP.SendWork(i).GetParameter(ParameterAddresses.WorkConstants.Nest_MMill)) < 2)
                    {
                        works.Add(new columnParamaterDataPair());
                        asiz++;
                        iWrk[i] = ((short) (asiz + 1));
                        if (GlobalV.IsZ4CAM == 1)
                        {
                            mP.SendWork(i).SetParameter(ParameterAddresses.WorkConstants.Imp_PatientsInfo1, Minidiator.Send("MainGetFirstPatientInfo"));
                            mP.SendWork(i).SetParameter(ParameterAddresses.WorkConstants.Imp_PatientsInfo2, Minidiator.Send("MainGetSecondPatientInfo"));
                        }

                        // Each work fills its own dictionary and appends its drops to the shared
                        // list.
                        mP.SendWork(i).SaveInASC(works[asiz], drops, this);
                    }
                }

                fileData["works"] = works;
                fileData["drops"] = drops;

                var bars = new List<columnParamaterDataPair>();
                // Bar records are renumbered through iWrk so that their work references match the
                // saved positions. This local list is written to the file, and the bars property
                // is left unchanged.
                StegUtils.SaveBarsInASC(bars, foldername, iWrk);

                fileData["bars"] = bars;

                // Dead areas add their own entries to fileData before serialisation, so the
                // "workDeadAreaMapping" value set above may be replaced here.
                DeadAreas.SaveDeadAreas(fileData, this, mP, forceDeadAreaGeneration, jobFolder, countNumberOfEmptyAreas, useWorkNumberAsDeadAreaFile);

                var jsonBlankFile =
                    JsonConvert.SerializeObject(fileData, Formatting.Indented);

                wrCsv.WriteLine(jsonBlankFile);
            }
        }
        
        /// <summary>
        /// Returns "1" if any work in GlobalV.Mp has Nest_MMill below 2, otherwise "0", including
        /// when there are no works. Convert.ToInt32 rounds the value, so 1.6 counts as 2.
        /// </summary>
        private static string GetECstring()
        {
            byte fE = 0;
            for (short i = 1; i <= GlobalV.Mp.CountWorks(); i++)
            {
                if ((Convert.ToInt32(GlobalV.Mp.SendWork(i).GetParameter(ParameterAddresses.WorkConstants.Nest_MMill))) < 2)
                {
                    fE = 1;
                }
            }

            return fE.ToString();
        }

        //filling level suffix are written with the SB into the Jobs.csv and must not be transfered to the dentalcam job file
        public static string GetBlankIDSuffix(string id)
        {
            // Takes the text after the last '_' and cuts it before its first digit. "M1_AB12"
            // gives "AB". Without '_', LastIndexOf returns -1, so the whole ID is scanned: "AB12"
            // gives "AB", and an ID starting with a digit gives "".
            var suffix = id.Substring(id.LastIndexOf("_") + 1);

            // Break if digit is found
            var index = -1;
            var chars = suffix.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (int.TryParse(chars[i].ToString(), out int j))
                {
                    index = i;
                    break;
                }
            }
            
            if (index != -1)
            {
                suffix = suffix.Substring(0, index);
            }
            
            return suffix;
        }
        
        public static string GetBlankIDNextSuffix(string currentBlankID, List<string> allBlanksIds)
        {
            // The base is the text before the first '_', so "M1_AB" and "M1_C" share the base
            // "M1".
            var matBlankId = currentBlankID;
            if (matBlankId.Contains("_"))
            {
                matBlankId = matBlankId.Substring(0, matBlankId.IndexOf("_"));
            }

            // 1) Find last suffix
            string lastSuffix = "";
            // IDs exactly equal to the base are skipped. For the rest with the same base, the
            // longest suffix wins; at equal length the one with the greater last letter wins.
            // Suffixes have digits cut off, so "M1_A2" counts as "A".
            for(var i = 0; i < allBlanksIds.Count; i++)
            {
                var id = allBlanksIds[i];
                var idSplit = id;
                if (matBlankId != idSplit)
                {
                    if (idSplit.Contains("_"))
                    {
                        idSplit = id.Substring(0, id.IndexOf("_"));
                        var suffix = GetBlankIDSuffix(id);
                        if (matBlankId == idSplit)
                        {
                            if (lastSuffix.Length == 0)
                                lastSuffix = suffix;
                            else
                            {
                                // if last suffix already has 2 chars and new has only one: keep in var.
                                // usual when loosing material: going from AA to B -> keep AA
                                // if chars count are equal -> last char must be greater to keep
                                if (suffix.Length > lastSuffix.Length || suffix.Length == lastSuffix.Length && suffix[suffix.Length - 1] > lastSuffix[lastSuffix.Length - 1] )
                                    lastSuffix = suffix;
                            }
                        }
                    }
                }
            }

            // 2) Add one: 
            // no suffix -> A, next only A -> B, next only B -> C, next only Z -> ZA, next ZA -> ZB,
            // next CA -> CB, next CZ -> CZA
            string newSuffix = "A";
            if (lastSuffix.Length > 0)  // there is a previous suffix: 
            {
                newSuffix = lastSuffix; // start with this
                int firstCharVal = (int)'A';
                int lastCharVal = (int)'Z';
                int lastSuffixLastCharVal = (int)lastSuffix[lastSuffix.Length-1];
                // A last letter of 'Z' appends 'A'. Otherwise only the last letter is increased by
                // one, so "AB" becomes "AC" and "M1" with known suffixes A and B returns "M1_C".
                if (lastSuffixLastCharVal == lastCharVal)
                {
                    newSuffix = newSuffix + ((char)firstCharVal).ToString();
                }
                else
                {
                    if (lastSuffix.Length == 1)
                    {
                        newSuffix = ((char)(lastSuffixLastCharVal + 1)).ToString();
                    }
                    else
                    {
                        newSuffix = newSuffix.Substring(0, newSuffix.Length - 1) + ((char)(lastSuffixLastCharVal + 1)).ToString();
                    }
                }
            }

            return matBlankId + "_" + newSuffix;
        }
        
        public static string GetOriginalBlankArchive(string id)
        {
            // Combines the archive-folder setting with the ID. It is static, so it does not depend
            // on any instance state.
            return System.IO.Path.Combine(GlobalV.S[(int)ParameterAddresses.HK.Set.ArchiveFolder].GetVal().ToString(), id);
        }
    }   
}
