/*
 * Holds the state of one mesh import in a view model and moves the chosen file into a new numbered
 * import folder. TransferToImpFolder drives the work. It calls PrepSTL, which turns the source
 * file into the working copy STLvs.stl in Constants.STLImportFolder and fills the parameter array
 * iP. It then renders a preview bitmap through the static MeshRenderable, gets the next Imp folder
 * from GetImpFolder and moves the working files into it. CheckImportable judges iP entries such as
 * indication type, CAD xml type, user mark and Z heights to decide whether the work can be nested.
 * Properties with backing fields raise OnPropertyChanged in their setters, except iP.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using MeldeRix;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Visualization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using Newtonsoft.Json;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
    public class STLFileViewModelBase : ViewModelBase
    {
        /// <summary>
        /// Kept out of JSON so that serialising the object does not meet a reference to itself.
        /// </summary>
        [JsonIgnoreAttribute]
        public STLFileViewModelBase Self => this;
        /// <summary>
        /// PrepSTL reads CaldefenOversize to pick a branch and may switch the value to Prefab.
        /// TransferToImpFolder then keeps CAD.xml when it is Prefab.
        /// </summary>
        public MeshType CurrentMeshType { get; set; }
        public List<STLFileViewModel> AdditionalSTLs { get; set; }
        public short BlockID { get; set; }
        public string BlockColor { get; set; }
        public float BlockHeight { get; set; }
        public int BlockNameID { get; set; }

        public string ID
        {
            get { return _ID; }
            set { _ID = value; OnPropertyChanged("ID"); }
        }
        public string STLName
        {
            get { return _STLName; }
            set { _STLName = value; OnPropertyChanged("STLName"); }
        }
        public string FullSTLName
        {
            get { return _fullSTLName; }
            set { _fullSTLName = value; OnPropertyChanged("FullSTLName"); }
        }
        public string Name { get; set; }
        public float Height
        {
            get { return _height; }
            set { _height = value; OnPropertyChanged("Height"); }
        }
        public string Material
        {
            get { return _material; }
            set
            {
                _material = value;
                OnPropertyChanged("Material");
                // Runs after the Material notification, so IsMaterialUndefined always matches the
                // value just stored.
                UpdateIsMaterialUndefined();
            }
        }
        public bool IsMaterialUndefined { get; set; }

        public string ImpFolderPath { get; set; }
        /// <summary>
        /// Parameter array indexed by WorkConstants values. Its backing field is passed by ref to
        /// CADxml.CheckCADxml and Praefab.PrefabReadInfos, so those calls may replace the whole
        /// array.
        /// </summary>
        public object[] iP
        {
            get { return _iP; }
            set { _iP = value; }
        }

        public string ImportImage
        {
            get { return _importImage; }
            set { _importImage = value; OnPropertyChanged("ImportImage"); }
        }
        public bool STLAllowDrop
        {
            get { return _STLAllowDrop; }
            set { _STLAllowDrop = value; OnPropertyChanged("STLAllowDrop"); }
        }
        public string BlockName
        {
            get { return _blockName; }
            set
            {
                _blockName = value;
                OnPropertyChanged("BlockName");
            }
        }
        public string BlockSize
        {
            get { return _blockSize; }
            set { _blockSize = value; OnPropertyChanged("BlockSize"); }
        }
        public int NumberOfFiles
        {
            get { return _numberOfFiles; }
            set { _numberOfFiles = value; OnPropertyChanged("NumberOfFiles"); }
        }
        public List<string> STLNames
        {
            get { return _STLNames; }
            set
            {
                _STLNames = value;

                OnPropertyChanged("STLNames");
            }
        }
        public Visibility PrefabCardVisible
        {
            get { return _prefabCardVisible; }
            set { _prefabCardVisible = value; OnPropertyChanged("PrefabCardVisible"); }
        }
        public FieldSetType CurrentFieldSet { get; set; }

        public enum FieldSetType
        {
            SingleSTL,
            AssignedBlock,
            MultipleSTLs,
        }

        public enum MeshType
        {
            RegularSTL,
            Prefab,
            CaldefenOversize
        }

        /// <summary>
        /// Initialisers bypass the setters, so IsMaterialUndefined stays false until Material is
        /// assigned.
        /// </summary>
        private string _ID = "1";
        private string _material = "Zirconia";
        private string _STLName;
        private string _fullSTLName;
        private float _height;
        private object[] _iP;
        private string _importImage;
        private bool _STLAllowDrop;
        private string _blockName;
        private string _blockSize;
        private int _numberOfFiles;
        private List<string> _STLNames;
        private Visibility _prefabCardVisible;
        /// <summary>
        /// Static, so every instance shares one preview renderable and one preview at a time.
        /// </summary>
        private static MeshRenderable MeshRenderable;



        public STLFileViewModelBase(bool isDefaultInitialization = false)
        {
            // Sized NumPs + 1 so that index NumPs itself is valid.
            iP = new object[WorkConstants.NumPs + 1];
            STLAllowDrop = true;

            AdditionalSTLs = new List<STLFileViewModel>();
            CurrentFieldSet = FieldSetType.SingleSTL;
            STLNames = new List<string>();
        }  
        /// <summary>
        /// Builds the path of the next import folder: one number higher than the largest found at
        /// the end of the non-hidden subfolders of the import folder.
        /// </summary>
        private string GetImpFolder()
        {
            int myyStr = 0;
            string path = String.Empty;

            var folder = Constants.STLImportFolder;

            var subfolders = Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly)
                .Where(dir => (new DirectoryInfo(dir).Attributes & FileAttributes.Hidden) == 0).ToList();

            for (short i = 0; i < subfolders.Count; i++)
            {
                string path1 = subfolders[i];
                int mydec = (int)Math.Round(Convert.ToDouble(path1.Substring(path1.Length - 4)));
                if (i == 0 || mydec > myyStr)
                {
                    myyStr = mydec;
                }
            }
            // With no subfolders the loop never runs, so the first folder gets number 1. After a
            // largest value of 12, the result is "Imp" plus "13" passed through Format.fctAddZeros
            // with 8.
            myyStr++;

            return folder + "\\Imp" + Format.fctAddZeros(myyStr.ToString(), 8);
        }

        /// <summary>
        /// Removes and disposes the shared preview mesh and nulls it. It does nothing when no
        /// preview exists, so it can be called twice in a row.
        /// </summary>
        private static void ClearPreview(SimulatorVisualizer SimulatorVisualizer)
        {
            if (MeshRenderable != null)
            {
                SimulatorVisualizer.RemoveRenderable(MeshRenderable);
                MeshRenderable.Dispose();
                MeshRenderable = null;
            }
        }

        /// <summary>
        /// Adds a 10-pixel margin on every side and turns the camera to the front view before the
        /// bitmap is taken.
        /// </summary>
        private void PositionCamera(SimulatorVisualizer SimulatorVisualizer)
        {
            SimulatorVisualizer.SetPadding(new System.Windows.Forms.Padding(10, 10, 10, 10));
            CameraAngleFlags camFlag = CameraAngleFlags.CAM_FRONT;
            SimulatorVisualizer.SetCameraAngle(camFlag, true, false);
        }
        /// <summary>
        /// Turns the source file into STLvs.stl in the import folder according to its extension,
        /// and records CAD xml data in iP. It returns false only when copying an .stl file fails
        /// with IOException. A mesh that cannot be read throws instead.
        /// </summary>
        private bool PrepSTL(string STLfile)
        {
            Module.tdFe[] triangles = null;
            byte[] myNulls = new byte[80];

            // Clears the user mark so that CheckImportable cannot see a mark left from an earlier
            // file.
            iP[(int)WorkConstants.Nest_UserMark] = "";
            iP[(int)WorkConstants.Imp_STLFileName] = STLfile;
            //create standardized STL files to be moved in work folder
            //       gen STL sets
            Transfer.KillFile(Constants.STLImportFolder + "STLvs.stl");
            Transfer.KillFile(Constants.STLImportFolder + "STLvsOl.stl");
            Transfer.KillFile(Constants.STLImportFolder + "_STLvs.stl");
            Transfer.KillFile(Constants.STLImportFolder + "_STLvsOl.stl");
            Transfer.KillFile(Constants.STLImportFolder + "STLvsC.stl");
            Transfer.KillFile(Constants.STLImportFolder + "CAD.xml");
            Transfer.KillFile(Constants.STLImportFolder + "STLzs.stl");

            Transfer.KillFile(Constants.STLImportFolder + "STL_IOB0.stl");
            Transfer.KillFile(Constants.STLImportFolder + "STL_IOB1.stl");
            Transfer.KillFile(Constants.STLImportFolder + "STL_IOT0.stl");
            Transfer.KillFile(Constants.STLImportFolder + "STL_IOT1.stl");
            Transfer.KillFile(Constants.STLImportFolder + "STL_IOBKA.stl");

            if (File.Exists(Constants.STLImportFolder + "STLvsOl.stl"))
            { File.Move(System.IO.Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "STLvsOl.stl"), System.IO.Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "_STLvsOl.stl")); }
            if (File.Exists(Constants.STLImportFolder + "STLvs.stl")) { File.Move(Constants.STLImportFolder + "STLvs.stl", Constants.STLImportFolder + "_STLvs.stl"); }
            if (File.Exists(Constants.STLImportFolder + "STLvs.stl")) { File.Move(Constants.STLImportFolder + "STLvs.stl", Constants.STLImportFolder + "STLvsOl.stl"); }
            //--------------------------------------------------------------

            CADxml.CheckCADxml(STLfile, ref _iP);


            ColoredMeshf MyMesh;

            // A Caldefen oversize file accepted by IVOS keeps no working copy here. Adding 10 to
            // the CAD xml type pushes it out of the 1–9 range tested below, so type 2 becomes 12
            // and prefab data is not read.
            if (CurrentMeshType == MeshType.CaldefenOversize && IVOS.CheckIVOFileExocad(STLfile) == 1)
            {
                iP[(int)WorkConstants.Imp_CADxmlTyp] = Convert.ToInt32(iP[(int)WorkConstants.Imp_CADxmlTyp]) + 10;
            }
            else
            {
                // Extensions are compared in upper case, so ".stl" and ".STL" both match. A path
                // shorter than the checked suffix makes Substring throw.
                if (STLfile.Substring(STLfile.Length - 3, 3).ToUpper() == "STL")
                {
                    try
                    {
                        File.Copy(STLfile, Constants.STLImportFolder + "STLvs.stl", true);
                        Main.ReSetFileProtection(Constants.STLImportFolder + "STLvs.stl");
                    }
                    catch (IOException e)
                    {
                        string DialogAnswer = "";
                        ExceptionHandler.LogMessage("Cannot import STL: " + STLfile + "\nError message:" + e.Message);
                        MessageWindowLogic.OpenDialog(Tx.T("STLNotUsable", "fileName", STLfile), 1, ref DialogAnswer);
                        // Returning false lets TransferToImpFolder stop before any preview or
                        // folder is created.
                        return false;
                    }

                    // blank out the 80-byte STL header
                    using (BinaryWriter writer = new BinaryWriter(File.Open(Constants.STLImportFolder + "STLvs.stl", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)))
                    {
                        // The file is opened without truncating, so writing 80 zero bytes
                        // overwrites only the binary STL header in place. The triangle count and
                        // facets after it are kept. ASCII STL files are left as they are.
                        byte[] head = new byte[84];
                        // Reads the header plus the 4-byte triangle count, then rewinds so that
                        // the write below starts at byte 0.
                        int got = writer.BaseStream.Read(head, 0, 84);
                        writer.BaseStream.Position = 0;
                        // A binary file is detected by its size. For a count of 1000, a binary
                        // file is 84 + 50 × 1000 = 50084 bytes. A file starting with "solid" but
                        // of exactly that length is still treated as binary and blanked.
                        bool isAscii = got >= 5 && System.Text.Encoding.ASCII.GetString(head, 0, 5).ToLower() == "solid"
                            && (got < 84 || 84L + 50L * BitConverter.ToUInt32(head, 80) != writer.BaseStream.Length);
                        if (!isAscii)
                        {
                            writer.Write(myNulls);
                        }
                    }
                }



                else if (STLfile.Substring(STLfile.Length - 3, 3).ToUpper() == "CAM")
                {
                    // The CAM, LGD and cam5zip branches leave it to the called helper to produce
                    // the working files.
                    Shape3.MergeFile(STLfile);
                }
                else if (STLfile.Substring(STLfile.Length - 3, 3).ToUpper() == "LGD")
                {
                    M3.Decode3M(STLfile, Constants.STLImportFolder + "STLvs.stl");
                }
                else if (STLfile.Substring(STLfile.Length - 7, 7).ToUpper() == "cam5zip".ToUpper())
                {
                    Caldefen.PrepCaldefenSTL(STLfile, _iP);
                }
                // This runs for every branch except the Caldefen oversize one and forces CAD xml
                // type 2. Type 2 later keeps CAD.xml in the import folder.
                if (ExternUI.Instance.ExternUI_Type() == 2 && ExternUI.Instance.ExternUI_Implant() != "")
                {
                    iP[(int)WorkConstants.Imp_CADxmlTyp] = 2;
                }
            }
            // Prefab data is read only for CAD xml types 1 to 9, and only a return of 1 from
            // PrefabReadInfos marks the mesh as a prefab.
            if (Convert.ToDouble(iP[(int)WorkConstants.Imp_CADxmlTyp]) > 0 && Convert.ToDouble(iP[(int)WorkConstants.Imp_CADxmlTyp]) < 10 && Praefab.PrefabReadInfos(Constants.STLImportFolder + "CAD.xml", Constants.STLImportFolder + "STLvs.stl", STLfile, Convert.ToInt16(iP[(int)WorkConstants.Imp_CADxmlTyp]), ref _iP) == 1)
            {
                CurrentMeshType = MeshType.Prefab;
            }

            var Size = new System.IO.FileInfo(Convert.ToString(Constants.STLImportFolder + "STLvs.stl")).Length / 8000;

            // Applied to the working copy before it is read, so both the check below and the
            // preview in TransferToImpFolder see the processed mesh.
            MW_MeshOptimation.OptiMesh(Constants.STLImportFolder + "STLvs.stl", null, (float)0.003, "", false);


            // The mesh is not kept; this read only proves the working copy loads.
            if (MW_DataGen.ReadSTL(Constants.STLImportFolder + "STLvs.stl", out triangles, out MyMesh, false) != 1)
            {
                throw new Exception("STL file cannot be loaded.\nPossible reason: corrupt file or unsupported format.");
            }

            // Looks for a companion file beside the source. "C:\cases\crown.stl" gives
            // "C:\cases\crownmod.stl", which becomes STLzs.stl.
            string What = STLfile.Substring(0, STLfile.Length - 4) + "mod.stl";

            if (File.Exists(What))
            {
                // File.Copy without overwrite throws IOException if STLzs.stl already exists in
                // the import folder.
                File.Copy(What, Constants.STLImportFolder + "STLzs.stl");
            }

            return true;
        }
        /// <summary>
        /// Returns 1 when the work may be nested and 0 otherwise. A SkipMSG of 0 shows a dialog for
        /// each refusal; any other value refuses silently. proceedToNesting carries the user's
        /// answer to the orientation question in and out.
        /// </summary>
        public byte CheckImportable(int MaterialID, byte SkipMSG, ref bool proceedToNesting)
        {
            byte Importable = 0;
            byte DecisionBLO;
            byte IsProperlyOriented = 0;
            float BLO0Coord = 0;

            string s = "";

            Importable = 1;

            // No nesting folder or no material ID refuses at once, and the indication and prefab
            // checks are skipped.
            if (Nesting.GetFolderName() == "" || Nesting.GetMaterialID(-1, true) == 0)
            {
                if (SkipMSG == 0) { MessageWindowLogic.OpenDialog(Language.GEx(626).ToString(), 1, ref s, true); }
                Importable = 0;
            }
            else
            {
                if (!EngineSets.WorkTypeEnabled(Convert.ToInt16(iP[(int)WorkConstants.Imp_IndicationType]), MaterialID))
                {
                    if (SkipMSG == 0) { MessageWindowLogic.OpenDialog(Language.GEx(636, FP.GetIndicationName(Convert.ToInt16(iP[(int)WorkConstants.Imp_IndicationType])), Module.Material.OEMMaterialName(Nesting.GetMaterialID(-1, true))).ToString(), 1, ref s, true); }
                    Importable = 0;
                }
                if (Importable != 0)
                {
                    // Prefab abutment materials also need CAD xml data (type not 0) and a user
                    // mark other than empty or "?".
                    if (Module.Material.MaterialIsPreFabAb(MaterialID) == 1)
                    {
                        if (Convert.ToDouble(iP[(int)WorkConstants.Imp_CADxmlTyp]) == 0)
                        {
                            if (SkipMSG == 0) { MessageWindowLogic.OpenDialog(Language.GEx(602).ToString(), 1, ref s, true); }
                            Importable = 0;
                        }
                        else
                        {
                            if (iP[(int)WorkConstants.Nest_UserMark].ToString() == "" || iP[(int)WorkConstants.Nest_UserMark].ToString() == "?")
                            {
                                if (SkipMSG == 0) { MessageWindowLogic.OpenDialog(Language.GEx(603).ToString(), 1, ref s, true); }
                                Importable = 0;
                            }
                        }
                    }

                }
            }
            // The orientation check runs even when the work is already refused, so
            // Imp_IsWorkTilted and Nest_dZminToBlank are still written.
            if (Module.Material.MaterialIsProteticDisk(MaterialID) == 0 && MaterialID != 0x17)
            {
                // Material IDs 338 to 341 skip the inclination check, just as prosthetic disks and
                // ID 0x17 do. For example, 339 gives DecisionBLO 3.
                if (MaterialID >= 338 && MaterialID <= 341)

                {
                    DecisionBLO = 3;
                }
                else
                {
                    // CheckZHeight writes Nest_dZminToBlank directly into its iP slot through the
                    // ref argument.
                    DecisionBLO = (byte)Nesting.CheckZHeight(Convert.ToSingle(iP[(int)WorkConstants.Imp_ZheightBLO0]), Convert.ToSingle(iP[(int)WorkConstants.Imp_ZheightBLO1]), ref BLO0Coord, ref IsProperlyOriented, ref iP[(int)WorkConstants.Nest_dZminToBlank], Convert.ToInt32(iP[(int)WorkConstants.ReferencePoint]), true);
                    iP[(int)WorkConstants.Imp_IsWorkTilted] = IsProperlyOriented;
                }
            }
            else
            {
                DecisionBLO = 3;    // no check of inclination
            }



            // Any decision other than 3 needs confirmation. Once the flag is true, later calls
            // with it skip the question and keep the work importable.
            if (Importable == 1 && DecisionBLO != 3 && !proceedToNesting)
            {
                if (SkipMSG == 0)
                {
                    if (MessageWindowLogic.OpenDialog(Language.GEx(165).ToString(), 1, ref s, true) != 1)
                    {
                        proceedToNesting = false;
                        Importable = 0;
                    }
                    else
                    {
                        proceedToNesting = true;
                    }
                }
                else
                {
                    // Without dialogs no one can confirm, so the work is refused.
                    Importable = 0;
                }
            }

            return (Importable);
        }

        /// <summary>
        /// Prepares the file named by Name, saves a preview bitmap, creates the next import folder
        /// and moves the working files into it. It returns false only when PrepSTL does; exceptions
        /// from PrepSTL or the file moves propagate.
        /// </summary>
        public bool TransferToImpFolder(bool isSTLSelected)
        {
            float LBO0 = 0.0F, LBO1 = 0.0F;

            string myPathS = Constants.STLImportFolder + "PmVS.bmp";


            // Bitmap Creation
            string myPath0 = Constants.STLImportFolder + "STLvs.stl";
            string newFolder;

            // The visualizer is fetched through Minidiator by key and is used without a null
            // check.
            SimulatorVisualizer SimulatorVisualizer = Minidiator.Send("StlFilesimulatorVisualizerSTL") as SimulatorVisualizer;
            ClearPreview(SimulatorVisualizer);

            if (!PrepSTL(Name))
            {
                return (false);
            }
            SimulatorVisualizer.GetCamera().Far = 4;
            SimulatorVisualizer.GetCamera().Near = -4;

            Module.tdFe[] triangles = null;
            ColoredMeshf MyMesh;

            // Reads the working copy again for the preview. If the read fails, the bitmap below is
            // still saved, without a mesh.
            if (MW_DataGen.ReadSTL(myPath0, out triangles, out MyMesh, false) == 1)
            {
                MeshRenderable = new MeshRenderable(MyMesh);
                World3D.ColSet ColSet = World3D.Instance.GetTypColor(World3D.Instance.Typ3D.WorkS0, 0, 0, 0, 0, "", 0, "");
                MeshRenderable.FaceColor = Color.FromArgb(ColSet.R, ColSet.G, ColSet.b);
                SimulatorVisualizer.AddRenderable(MeshRenderable);
            }

            PositionCamera(SimulatorVisualizer);
            Viewer.SaveToBitmap(SimulatorVisualizer, myPathS, Color.Transparent);

            // Cleared right after the snapshot so the shared renderable is not left attached.
            ClearPreview(SimulatorVisualizer);

            newFolder = GetImpFolder();

            if (Directory.Exists(newFolder))
            {
                // Directory.Delete without the recursive flag throws IOException if the folder is
                // not empty.
                Directory.Delete(newFolder);
            }

            Directory.CreateDirectory(newFolder);

            ImpFolderPath = newFolder;

            float dL0 = 0.0F, dL1 = 0.0F, dZ = 0.0F;

            // A null or non-numeric indication type falls back to 0.
            if (!short.TryParse(iP[(int)WorkConstants.Imp_IndicationType]?.ToString(), out var imp_IndicationType))
            {
                imp_IndicationType = 0;
            }
            // Only LBO0 and LBO1 from BLOcheck are stored, as the two Z heights below.
            BLO.BLOcheck(myPath0, ref LBO0, ref LBO1, ref dL0, ref dL1, ref dZ, imp_IndicationType);
            iP[(int)WorkConstants.Imp_STLFileName] = Name;
            iP[(int)WorkConstants.Imp_Quality] = 1;    // default Value    
            iP[(int)WorkConstants.Imp_IsWorkTilted] = 0;   // default Value    
            // A Z height already present in iP is kept. The second Z height is always overwritten.
            if (iP[(int)WorkConstants.Imp_ZheightBLO0] == null)
            {
                iP[(int)WorkConstants.Imp_ZheightBLO0] = LBO0;
            }
            iP[(int)WorkConstants.Imp_ZheightBLO1] = LBO1;

            // When ExternUI_Type is above 0, cavity detection is set to 2 and drilling detection
            // off.
            if (ExternUI.Instance.ExternUI_Type() > 0)
            {
                iP[(int)WorkConstants.Imp_IsDetectCavitiesActivated] = 2;
                iP[(int)WorkConstants.Imp_IsDetectDrillingsActivated] = 0;

            }

            iP[(int)WorkConstants.Imp_IsWorkTilted] = 0;
            iP[(int)WorkConstants.Imp_Zposition] = 0;

            iP[(int)WorkConstants.Nest_SB_On] = 0;
            iP[(int)WorkConstants.Nest_TranslationX] = 0;
            iP[(int)WorkConstants.Nest_TranslationY] = 0;
            iP[(int)WorkConstants.Nest_RotationZ] = 0;
            iP[(int)WorkConstants.Nest_MMill] = 1;

            iP[(int)WorkConstants.Imp_HasAx5sf] = 0;
            iP[(int)WorkConstants.Imp_PatientsInfo1] = Minidiator.Send("MainGetFirstPatientInfo");
            iP[(int)WorkConstants.Imp_PatientsInfo2] = Minidiator.Send("MainGetSecondPatientInfo");

            // Mirrors the import settings into the global settings table.
            GlobalV.S[(int)HK.Set.STLImp_IndicationType].SetValue(iP[(int)WorkConstants.Imp_IndicationType], 0);
            GlobalV.S[(int)HK.Set.STLimp_Quality].SetValue(iP[(int)WorkConstants.Imp_Quality], 0);
            GlobalV.S[(int)HK.Set.STLimp_PassDif].SetValue(Convert.ToByte(iP[(int)WorkConstants.Imp_IsDetectCavitiesActivated]), 0);
            GlobalV.S[(int)HK.Set.STLImp_IsDetectDrillingsActivated].SetValue(Convert.ToByte(iP[(int)WorkConstants.Imp_IsDetectDrillingsActivated]), 0);


            // The folder was just created, so no W.stl exists yet for File.Move to collide with.
            File.Move(myPath0, newFolder + "\\W.stl");


            if (File.Exists(Constants.STLImportFolder + "PmVS.bmp"))
            {
                File.Move(Constants.STLImportFolder + "PmVS.bmp", newFolder + "\\PmVS.bmp");
                ImportImage = newFolder + "\\PmVS.bmp";
            }
            if (File.Exists(Constants.STLImportFolder + "CAD.xml"))
            {
                // CAD.xml is kept only for prefab meshes or CAD xml type 2. Otherwise it is
                // deleted so that the next import starts without it.
                if (CurrentMeshType == MeshType.Prefab || Convert.ToInt32(iP[(int)WorkConstants.Imp_CADxmlTyp]) == 2)
                {
                    File.Move(Constants.STLImportFolder + "CAD.xml", newFolder + "\\CAD.xml");
                    iP[(int)WorkConstants.Imp_CADxmlFile] = newFolder + "\\CAD.xml";
                }
                else
                {
                    File.Delete(Constants.STLImportFolder + "CAD.xml");
                }
            }
            if (File.Exists(Constants.STLImportFolder + "STLzs.stl"))
            {
                File.Move(Constants.STLImportFolder + "STLzs.stl", newFolder + "\\Wzs.stl");
            }
            if (File.Exists(Constants.STLImportFolder + "STL_IOT0.stl"))
            {
                File.Move(Constants.STLImportFolder + "STL_IOT0.stl", newFolder + "\\STL_IOT0.stl");
            }
            if (File.Exists(Constants.STLImportFolder + "STL_IOT1.stl"))
            {
                File.Move(Constants.STLImportFolder + "STL_IOT1.stl", newFolder + "\\STL_IOT1.stl");
            }
            if (File.Exists(Constants.STLImportFolder + "STL_IOB0.stl"))
            {
                File.Move(Constants.STLImportFolder + "STL_IOB0.stl", newFolder + "\\STL_IOB0.stl");
            }
            if (File.Exists(Constants.STLImportFolder + "STL_IOB1.stl"))
            {
                File.Move(Constants.STLImportFolder + "STL_IOB1.stl", newFolder + "\\STL_IOB1.stl");
            }
            if (File.Exists(Constants.STLImportFolder + "STL_IOBKA.stl"))
            {
                File.Move(Constants.STLImportFolder + "STL_IOBKA.stl", newFolder + "\\STL_IOBKA.stl");
            }

            // Stored again as an int after the earlier raw copy at the top of this block.
            GlobalV.S[(int)HK.Set.STLImp_IndicationType].SetValue(Convert.ToInt32(iP[(int)WorkConstants.Imp_IndicationType]), 0);

            return (true);
        }

        /// <summary>
        /// True only when Material equals the localised "Material.Undefined" text exactly.
        /// IsMaterialUndefined raises no notification of its own.
        /// </summary>
        protected void UpdateIsMaterialUndefined()
        {
            IsMaterialUndefined = Material == DentalCAM.Localization.Language.FormatString("Material.Undefined");
        }
    }
}
