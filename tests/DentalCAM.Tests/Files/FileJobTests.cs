/*
 * Exercises the program's file readers and writers on real files in fresh temporary folders:
 * binary STL triangles, the 25-byte NC records and their encrypted replacement, the job progress
 * and protocol text files, CAD companion files and the check for inclined parts. Input builds the
 * fixtures the test classes call before the code under test: folders, the material list, a nested
 * disc and small triangles. All classes share the Core collection, so xUnit runs them one after
 * another. They set static state such as GlobalV.Mp, the nested blank and Mill.mGS, and some tests
 * put it back after use, as the move-order test does with mSide.
 */
using System;
using System.IO;
using System.Linq;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using DentalCAM.ViewModels.Module.CircleStrategy;
using DentalCAM.ViewModels.Module.DeadArea;
using MeldeRix;
using Xunit;
using WorkConstants = DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants;

namespace DentalCAM.Tests.Files
{
    /// <summary>Folders and triangles the file tests make.</summary>
    internal static class Input
    {
        /// <summary>A new empty folder; the program appends its names with "\\", as on Windows.</summary>
        public static string Folder()
        {
            // The GUID-named parent keeps runs apart, and the extra "f" level matters on Linux.
            // There a name built as folder + "\\x" is a single file name with a backslash in it,
            // so it lands in the GUID parent and still stays out of other runs' folders.
            string folder = Path.Combine(Path.GetTempPath(), "dc-files-" + Guid.NewGuid().ToString("N"), "f");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A blank folder name as the program builds it, ending with "\\". Windows sees one folder; on Linux the
        /// name with and without the backslash are two, so both are made.
        /// </summary>
        public static string BlankFolder()
        {
            string folder = Folder();
            // Creates the backslash-suffixed name as a directory of its own, so code that opens
            // folder + "\\" finds a folder on Linux too.
            Directory.CreateDirectory(folder + "\\");
            return folder + "\\";
        }

        /// <summary>The material file with two discs for machine series 8: code 7 (disc milling, strategy 7000) and code 9 (metal).</summary>
        public static void Materials()
        {
            // Replaces any material list in the user data folder. Both entries carry machine model
            // code 8 with strategy 7000 and differ in code, name, group and strategy type.
            File.WriteAllText(ApplicationInfo.UserDataPath + "\\Materials.json", @"{ ""BlockSizes"": [], ""Materials"": [
                { ""Id"": ""00000000-0000-0000-0000-000000000007"", ""CAMMaterialCode"": ""7"", ""Name"": ""Zirconia"", ""Group"": 1, ""Subgroup"": 1,
                  ""Shape"": 1, ""StrategyType"": 1, ""GenericMaterial"": false, ""MachineModels"": [ { ""MachineModelCode"": ""8"", ""StrategyId"": ""7000"" } ] },
                { ""Id"": ""00000000-0000-0000-0000-000000000009"", ""CAMMaterialCode"": ""9"", ""Name"": ""CoCr"", ""Group"": 2, ""Subgroup"": 1,
                  ""Shape"": 1, ""StrategyType"": 2, ""GenericMaterial"": false, ""MachineModels"": [ { ""MachineModelCode"": ""8"", ""StrategyId"": ""7000"" } ] } ] }");
            // GetMaterial reloads from the file just written, and the assert stops the test at
            // once if that load fails, before any lookup of code 7 or 9.
            Assert.True(Material.GetMaterial());
        }

        /// <summary>Nests one 14 mm disc of the material, whose material GetFB and the step lists look at.</summary>
        public static void Disc(int materialId)
        {
            var blank = new Blank();
            blank.Shapes.Add(new Blank.Shape { MaterialID = materialId, BlankHeight = 14 });
            Nesting.SetBlank(blank);
        }

        /// <summary>
        /// A right triangle with legs 4 in X and 3 in Y, its third vertex one higher in Z, and
        /// normal +Z. Point1 is the given point, which the extent and preview checks read.
        /// </summary>
        public static tdFe Triangle(float x, float y, float z, short color)
        {
            return new tdFe
            {
                NormalZ = 1,
                Point1X = x, Point1Y = y, Point1Z = z,
                Point2X = x + 4, Point2Y = y, Point2Z = z,
                Point3X = x, Point3Y = y + 3, Point3Z = z + 1,
                Color = color
            };
        }
    }

    [Collection("Core")]
    public class StlFileTests
    {
        [Fact]
        public void SavedTrianglesReadBackWithTheirColoursAndExtent()
        {
            string file = Input.Folder() + "\\part.stl";
            // Slot 0 is the unused placeholder; a negative colour leaves the triangle out.
            var field = new[] { new tdFe(), Input.Triangle(0, 0, 1, 3), Input.Triangle(5, 5, 5, -1), Input.Triangle(-2, -4, -6, 7) };
            // Writes a binary STL, and the assertions below show what it holds. The 80-byte header
            // is all zero, and only the triangles with a non-negative colour are stored: here
            // colours 3 and 7, while the -1 triangle is dropped.
            MW_DataGen.SaveFieldInFile(ref field, file);

            Assert.Equal(new byte[80], File.ReadAllBytes(file).Take(80));
            // ReadSTL returns 1 on success. It fills the triangles from index 1 with slot 0 left
            // as a placeholder, and also returns a mesh of the same two triangles.
            Assert.Equal(1, MW_DataGen.ReadSTL(file, out tdFe[] read, out ColoredMeshf mesh));
            Assert.Equal(2, mesh.TriangleCount);
            Assert.Equal(new[] { field[1], field[3] }, read.Skip(1));

            // 1 max Y, 2 max X, 3 min Y, 4 min X, 5 min Z, 6 max Z, from the first vertices.
            MW_DataGen.GetSTLExtension(file, out float[] extension);
            // Traced from the first vertices (0,0,1) and (-2,-4,-6): max Y 0, max X 0, min Y -4,
            // min X -2, min Z -6, max Z 1. Slot 0 stays 0.
            Assert.Equal(new float[] { 0, 0, 0, -4, -2, -6, 1 }, extension);

            // With the last argument true, a missing file gives 0; without it, the
            // FileNotFoundException reaches the caller.
            Assert.Equal(0, MW_DataGen.ReadSTL(file + ".missing", out _, out _, true));
            Assert.Throws<FileNotFoundException>(() => MW_DataGen.ReadSTL(file + ".missing", out _, out _));

            // The only triangle here is dropped by its colour, so nothing is saved, and the path
            // that held part.stl before holds no file afterwards.
            var empty = new[] { new tdFe(), Input.Triangle(1, 1, 1, -1) };
            MW_DataGen.SaveFieldInFile(ref empty, file);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void MergedThreeShapeCaseHoldsTheTrianglesOfEveryListedPart()
        {
            string folder = Input.Folder();
            var upper = new[] { new tdFe(), Input.Triangle(1, 2, 3, 4) };
            var lower = new[] { new tdFe(), Input.Triangle(-1, 2, 0, 0), Input.Triangle(5, -6, 7, 0) };
            MW_DataGen.SaveFieldInFile(ref upper, folder + "\\upper.stl");
            MW_DataGen.SaveFieldInFile(ref lower, folder + "\\lower.stl");
            // The case file lists the parts one per line by bare name, beside it in the same
            // folder.
            File.WriteAllLines(folder + "\\case.3ShapeCAM", new[] { "upper.stl", "lower.stl" });

            Shape3.MergeFile(folder + "\\case.3ShapeCAM");

            // MergeFile writes STLimp\STLvs.stl under the user data folder, with the parts in
            // listed order; colour 0 triangles are kept.
            Assert.Equal(1, MW_DataGen.ReadSTL(ApplicationInfo.UserDataPath + "\\STLimp\\STLvs.stl", out tdFe[] read, out _));
            Assert.Equal(new[] { upper[1], lower[1], lower[2] }, read.Skip(1));
        }
    }

    [Collection("Core")]
    public class NcOutputTests
    {
        [Fact]
        public void MoveOrderIsOne25ByteRecordThatReadsBack()
        {
            OutPut.LoadPostprocessor();
            var position = new MachinePosition();
            position.Ax[1] = 1.5f;
            position.Ax[2] = 2.25f;
            position.Ax[3] = -3f;
            position.Ax[4] = 180f;
            string file = Input.Folder() + "\\W1B2.txt";

            // With mSide 0, Y keeps its sign. The test sets mSide back to 0 at the end for the
            // tests that follow in the collection.
            Mill.mGS.mSide = 0;
            using (var writer = new BinaryWriter(File.Create(file)))
                OutPut.ATF(writer, OutPut.GetMoveOrder(1, position));

            // One move is one 25-byte record. The record reads back as Style 101 with six axis
            // slots in thousandths.
            Assert.Equal(25, new FileInfo(file).Length);
            OutPut.NCdataSet record = OutPut.DeserializeNCdataSet(file);
            Assert.Equal(101, record.Style);
            // Worked values: Ax[1] 1.5 gives -1500 (sign flipped), Ax[2] 2.25 gives 2250, Ax[3] -3
            // gives 3000 (sign flipped) and Ax[4] 180 gives 180000. Slots 0 and 5 stay 0.
            Assert.Equal(new[] { 0, -1500, 2250, 3000, 180000, 0 }, record.MP);

            // On the opposite side the Y axis is negated as well.
            Mill.mGS.mSide = 1;
            // The same 2.25 on side 1 comes out as -2250.
            Assert.Equal(-2250, OutPut.GetMoveOrder(1, position).MP[2]);
            Mill.mGS.mSide = 0;
        }

        /// <summary>A job with a new CNC folder and a default blank; gives cycle 12 of work 1 with tool 41, and the folder.</summary>
        private static Mill.MillFileSet CycleWithTool41(out string cnc)
        {
            OutPut.LoadPostprocessor();
            cnc = Input.Folder();
            // A fresh MP becomes the shared job, with the new temp folder as its CNC folder, so
            // the cycle files land where the tests read them.
            GlobalV.Mp = new MP();
            GlobalV.Mp.SetCNCFolder(cnc);
            Nesting.SetBlank(new Blank());
            // WNr 1 and BIndex 12 name the cycle file W1B12.txt in the CNC folder.
            return new Mill.MillFileSet { WNr = 1, BIndex = 12, TNr = 41 };
        }

        [Fact]
        public void CycleFileStartsWithItsToolChangeAndIsThenReplacedByTheEncryptedSegment()
        {
            var cycle = CycleWithTool41(out string cnc);

            // CreateIniFile starts the cycle file with a tool-change record: Style CNC.T, and the
            // tool number 41 in MP[0].
            OutPut.CreateIniFile(ref cycle, 0);
            string nc = cnc + "\\W1B12.txt";
            OutPut.NCdataSet record = OutPut.DeserializeNCdataSet(nc);
            Assert.Equal(new[] { (int)OutPut.CNC.T, 41 }, new[] { (int)record.Style, record.MP[0] });

            // The machine gets the NC data only as the licence-bound cipher text.
            new CycleTypeStrategyProcessor(null).AddEncryptedSegmentToProtokoll(1, 12, new LicenseService(), cnc);
            // After the segment is added, the file holds Base64 text that decodes to more bytes
            // than the single 25-byte record.
            byte[] cipher = Convert.FromBase64String(File.ReadAllText(nc));
            Assert.True(cipher.Length > 25);
        }

        [Theory]
        [InlineData(21)] // copies the ready NC file PR<angle>.nc
        [InlineData(22)] // writes the operator dialog record
        public void CycleTypeWritesItsNcFileIntoTheCncFolderWhereItIsEncrypted(int type)
        {
            CycleWithTool41(out string cnc);
            // Type 21 reads PR<angle>.nc from the Input1 folder under GetMWDir. X_Angle is 1 here,
            // so that file is PR1.nc.
            File.WriteAllText(MW_DataGen.GetMWDir() + "Input1\\PR1.nc", "G1 X1");
            var step = new FB();
            step.SetParameter(ParameterAddresses.HK.FbMW.X_Angle, new object[] { 1 });
            step.SetParameter(ParameterAddresses.HK.FbMW.X_NC_Prename, new object[] { 3 });
            // Loads the subclass by name from the same assembly and namespace: CycleTypeStrategy21
            // or CycleTypeStrategy22.
            var strategy = (CycleTypeStrategy)Activator.CreateInstance(typeof(CycleTypeStrategy).Assembly.GetType(typeof(CycleTypeStrategy).FullName + type));

            // For either type, Process returns true and leaves Base64 cipher text in W1B12.txt.
            Assert.True(new CycleTypeStrategyProcessor(strategy).Process(1, 12, step, cnc, null, null, null, 0, new LicenseService()));
            Assert.True(Convert.FromBase64String(File.ReadAllText(cnc + "\\W1B12.txt")).Length > 5);
        }

        [Fact]
        public void CycleFileOfAnEarlierLongerRunIsReplacedByTheToolChangeAlone()
        {
            var cycle = CycleWithTool41(out string cnc);
            string nc = cnc + "\\W1B12.txt";
            File.WriteAllText(nc, new string('A', 200)); // the cipher text an earlier run left

            OutPut.CreateIniFile(ref cycle, 0);
            // CreateIniFile writes the file anew, so the 200 characters left before are gone and
            // only the 25-byte tool change remains.
            Assert.Equal(25, new FileInfo(nc).Length);
        }
    }

    [Collection("Core")]
    public class TransferTests
    {
        [Fact]
        public void JobProgressGoesToCamTxtAndReadsBack()
        {
            // Both calls use the file at JobProgressFilePath.
            Assert.True(Transfer.WriteJobProgress(37));
            Assert.True(Transfer.TryReadJobProgress(out int progress));
            Assert.Equal(37, progress);

            // An empty file cannot be read: TryReadJobProgress returns false and sets progress to
            // 0.
            File.WriteAllText(Transfer.JobProgressFilePath, "");
            Assert.False(Transfer.TryReadJobProgress(out progress));
            Assert.Equal(0, progress);
        }

        [Fact]
        public void ProtocolOfANewJobListsToolsWorksAndNcFilesAndReadsBack()
        {
            // Material code 7 must be loaded for the MAN=Zirconia and MID=7 lines.
            Input.Materials();
            string cnc = Input.Folder();
            GlobalV.Mp = new MP();
            GlobalV.Mp.SetCNCFolder(cnc);
            Work work = GlobalV.Mp.AddWork();
            work.SetParameter(WorkConstants.Imp_IndicationType, 2);
            work.SetParameter(WorkConstants.Imp_STLFileName, "crown.stl");
            // Indication type 2, the STL name and surface 1.5 show up in the work line as T=2,
            // STL=crown.stl and S=150, since 1.5 × 100 = 150.
            work.SetParameter(WorkConstants.C_Surface, 1.5);
            var blank = new Blank { ID = "B17" };
            // BlankHeight 14 is written as BSE=14000, in thousandths.
            blank.Shapes.Add(new Blank.Shape { MaterialID = 7, BlankID = 3, BlankHeight = 14, Scalings = new() { 1, 1, 1 }, ScalingsDef = new() { 1, 1, 1 } });
            Nesting.SetBlank(blank);
            DeadAreas.ResetTF();
            Mill.mGS.ProtDiskJobCount = 1;
            // Slot 0 of each array is unused, and the data starts at index 1, as in the triangle
            // fields.
            short[] works = { 0, 1 };
            var cycles = new Mill.MillFileSet[] { default, new Mill.MillFileSet { WNr = 1, BIndex = 12 } };
            var tools = new Mill.ToolListSet[] { default, new Mill.ToolListSet { TNr = 41 } };
            MP job = GlobalV.Mp;

            // Writes Protokoll.txt into the job's CNC folder. It holds the version first, then the
            // material and blank keys, the tool and work lines, the NC file names after a DRL
            // line, and a KEY= line last.
            Transfer.CreateProtocol(ref job, ref works, ref cycles, ref tools, new LicenseService());

            string[] lines = File.ReadAllLines(cnc + "\\Protokoll.txt");
            Assert.Equal("TCV=" + Constants.Version, lines[0]);
            Assert.Contains("MAN=Zirconia", lines);
            Assert.Contains("MID=7", lines);
            Assert.Contains("BID=3", lines);
            Assert.Contains("BIU=B17", lines);
            Assert.Contains("BSE=14000", lines);
            Assert.Contains("Tool$1 CAMNr=41 UsedTime=0", lines);
            Assert.Contains(lines, l => l.StartsWith("W=1 T=2 ") && l.Contains(" S=150 STL=crown.stl "));
            Assert.Equal("W1B12.txt", lines[Array.IndexOf(lines, "DRL") + 1]);
            Assert.StartsWith("KEY=", lines.Last());

            // The measuring values are read back from the header, lengths divided by 1000 again.
            Mill.mGS.ProtDiskJobCount = 0;
            // ReadProtocol sets MKC_Runs 1 and MKR_Range 0.05 from the header. ProtDiskJobCount,
            // zeroed above, comes back as 1, so the count travels in the file.
            Transfer.ReadProtocol(cnc);
            Assert.Equal((1f, 0.05f, 1), (Mill.mGS.MKC_Runs, Mill.mGS.MKR_Range, Mill.mGS.ProtDiskJobCount));

            // Puts the given text on the line after CLF in the same file.
            Transfer.AddCalculatedSegments("W1B12=done", job);
            lines = File.ReadAllLines(cnc + "\\Protokoll.txt");
            Assert.Equal("W1B12=done", lines[Array.IndexOf(lines, "CLF") + 1]);
        }
    }

    [Collection("Core")]
    public class CadSideFileTests
    {
        [Fact]
        public void CheckCADxmlTakesTheFirstCompanionFileFoundAndCopiesIt()
        {
            string folder = Input.Folder();
            string stl = folder + "\\crown_7.stl";
            string cadXml = ApplicationInfo.UserDataPath + @"\STLimp\CAD.xml";
            // Sized NumPs + 1 so the WorkConstants addresses index it directly.
            var iP = new object[WorkConstants.NumPs + 1];

            // With no companion file beside the STL, the type is 0 and no CAD.xml is copied.
            CADxml.CheckCADxml(stl, ref iP);
            Assert.Equal(0, iP[WorkConstants.Imp_CADxmlTyp]);
            Assert.False(File.Exists(cadXml));

            // inLab, then DentalWings, then 3Shape: each earlier kind in the search wins.
            File.WriteAllText(folder + "\\crown_7.sci", "sci");
            // A .sci file with the STL's base name gives type 5.
            CADxml.CheckCADxml(stl, ref iP);
            Assert.Equal(5, iP[WorkConstants.Imp_CADxmlTyp]);

            File.WriteAllText(folder + "\\crown_7_descriptor.xml", "descriptor");
            // A _descriptor.xml gives type 3 even with the .sci still present.
            CADxml.CheckCADxml(stl, ref iP);
            Assert.Equal(3, iP[WorkConstants.Imp_CADxmlTyp]);

            File.WriteAllText(folder + "\\ImplantDirectionPosition_7.xml", "<implant/>");
            // ImplantDirectionPosition_7.xml, matching the 7 of crown_7, gives type 1. Its path
            // goes into Imp_CADxmlFile, and its content is copied to CAD.xml.
            CADxml.CheckCADxml(stl, ref iP);
            Assert.Equal(1, iP[WorkConstants.Imp_CADxmlTyp]);
            Assert.Equal(folder + "\\ImplantDirectionPosition_7.xml", iP[WorkConstants.Imp_CADxmlFile]);
            Assert.Equal("<implant/>", File.ReadAllText(cadXml));
            Assert.Equal("3Shape", CADxml.CadName(1));
        }

        [Fact]
        public void ExocadBridgeFilesAreCopiedRecolouredAndMerged()
        {
            // Makes sure STLimp exists under the user data folder before the import writes into
            // it.
            Directory.CreateDirectory(Path.Combine(ApplicationInfo.UserDataPath, "STLimp"));
            string folder = Input.Folder();
            var teeth = new[] { new tdFe(), Input.Triangle(1, 2, 3, 9), Input.Triangle(0, 0, 3, 9) };
            var oversize = new[] { new tdFe(), Input.Triangle(4, 5, 6, 4) };
            MW_DataGen.SaveFieldInFile(ref teeth, folder + "\\P1-bridge_slm_cad.stl");
            MW_DataGen.SaveFieldInFile(ref oversize, folder + "\\P1-bridge_slm_cad_oversize_teeth.stl");

            // A name without a hyphen gives -1, while the P1-bridge_slm_cad.stl name gives 1.
            Assert.Equal(-1, IVOS.CheckIVOFileExocad(folder + "\\nohyphen.stl"));
            Assert.Equal(1, IVOS.CheckIVOFileExocad(folder + "\\P1-bridge_slm_cad.stl"));

            // The structure copy, STL_IOT0.stl, has every triangle recoloured from 9 to 1.
            MW_DataGen.ReadSTL(ApplicationInfo.UserDataPath + "\\STLimp\\STL_IOT0.stl", out tdFe[] structure, out _);
            Assert.All(structure.Skip(1), t => Assert.Equal(1, t.Color));
            Assert.True(File.Exists(Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "STL_IOT1.stl")));

            // The preview keeps every triangle whose first point is off the origin, all in colour 1.
            MW_DataGen.ReadSTL(Path.Combine(ApplicationInfo.UserDataPath, "STLimp", "STLvs.stl"), out tdFe[] preview, out _);
            // The first-point X values 1 and 4 come from teeth[1] and oversize[1]. teeth[2], whose
            // first point has X and Y 0, is left out.
            Assert.Equal(new[] { 1f, 4f }, preview.Skip(1).Select(t => t.Point1X));
            Assert.All(preview.Skip(1), t => Assert.Equal(1, t.Color));
        }

        [Fact]
        public void ScrewHolesOfEveryConstructionFileKeepTheirOwnCurves()
        {
            // {0} is filled with 1 and then 2, so each construction file's CurveTop X tells its
            // curves apart.
            string hole = "<DrillHole><HoleType>ScrewHoleForPartAboveAbutment</HoleType><CurveTop><Vec3><x>{0}</x><y>0</y><z>0</z></Vec3></CurveTop></DrillHole>";
            string file = "<ConstructionFile><DrillHoles>" + hole + "</DrillHoles></ConstructionFile>";
            var xml = new System.Xml.XmlDocument();
            xml.LoadXml("<ConstuctionInfo><ConstructionFileList>" + string.Format(file, 1) + string.Format(file, 2) + "</ConstructionFileList></ConstuctionInfo>");
            var parser = new ConstructionInfoParser(xml);
            parser.ParseCurvesTable("crown.stl");
            // ParseCurvesTable gives each construction file its own START_DTn/END_DTn block: DT1
            // holds only "1 0 0" and DT2 only "2 0 0", each point written as "x y z".
            Assert.Equal(new[] { "START_DT1", "1 0 0", "END_DT1", "START_DT2", "2 0 0", "END_DT2" },
                parser.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void BLOcheckFindsTheTiltThatFlattensAnInclinedPart()
        {
            // A plate 20 wide in Y that rises 4 degrees along Y.
            string file = Input.Folder() + "\\plate.stl";
            // tan 4° ≈ 0.0699.
            float rise = (float)Math.Tan(4 * Math.PI / 180);
            var field = new tdFe[1];
            // With steps of 0.5 this makes 21 X by 41 Y positions, so 861 triangles follow slot 0.
            for (float x = -5; x <= 5; x += 0.5f)
                for (float y = -10; y <= 10; y += 0.5f)
                    field = field.Append(Input.Triangle(x, y, y * rise, 1)).ToArray();
            MW_DataGen.SaveFieldInFile(ref field, file);

            float z0 = 0, z1 = 0, rX = 0, rY = 0, vZ = 0;
            BLO.BLOcheck(file, ref z0, ref z1, ref rX, ref rY, ref vZ, 1);
            // z0 comes out as 20 × tan 4°, about 1.399. After the tilt, z1 is under 0.1 and rX is
            // 4° in radians. rY stays 0 because the slope runs along Y only.
            Assert.Equal(20 * rise, z0, 3);
            Assert.True(z1 < 0.1f, "tilted height " + z1);
            Assert.Equal(4f, Math.Abs(rX) * 180 / (float)Math.PI, 3);
            Assert.Equal(0f, rY);

            // Indication type 4 keeps the part as it is.
            BLO.BLOcheck(file, ref z0, ref z1, ref rX, ref rY, ref vZ, 4);
            // With type 4, z1 equals z0 and rX, rY and vZ are all 0.
            Assert.Equal(new[] { z0, 0f, 0f, 0f }, new[] { z1, rX, rY, vZ });
        }
    }
}
