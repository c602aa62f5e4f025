/*
 * Checks the milling calculation helpers on small inputs built by hand: tracing the outline of
 * marked grid cells and their normals, feed bands written for a move, rays used as pass criteria,
 * cutter footprints on a grid, rotating, moving and measuring triangles, and tilting STL files.
 * Further tests cover machine series lookups, dead area file names, machining step files and the
 * mill file list built from them. Most arrays these methods fill are one-based, so the asserts
 * skip index 0 and the test meshes put an empty facet there. Every class sits in the Core
 * collection because the code under test reads and writes static state such as Mill.mGS, GlobalV
 * settings and material files.
 */
using System;
using System.IO;
using System.Linq;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using DentalCAM.ViewModels.Module.DeadArea;
using Xunit;
using DfEcode = DentalCAM.ViewModels.Module.ParameterAddresses.DfEcode;
using FbMW = DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW;
using WorkConstants = DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants;

namespace DentalCAM.Tests.Files
{
    [Collection("Core")]
    public class GridMathTests
    {
        [Fact]
        public void WorkVolumeOutlineIsTracedAroundTheMarkedCells()
        {
            // The bounds 0 to 9 are inclusive on both axes, which the count over Range(0, 100)
            // with i / 10 and i % 10 visits cell by cell.
            var grid = new OffsetArray<Mill.GridValue>(0, 9, 0, 9);
            for (int x = 3; x <= 5; x++)
                for (int y = 3; y <= 5; y++)
                    grid[x, y].Side[0] = new Mill.GridSide { HasValue = 1, NoBar = 1, Style = DfEcode.Default, Z = 4 };
            // A bar cell and a cell of the sinter bar are not part of the work volume.
            grid[8, 8].Side[0] = new Mill.GridSide { HasValue = 1, NoBar = 0 };
            grid[8, 1].Side[0] = new Mill.GridSide { HasValue = 1, NoBar = 1, Style = DfEcode.SInBar };

            FBC.MarkWorkVolume(ref grid);
            // Nine markers means exactly the 3 x 3 block: the cell with NoBar 0 and the one styled
            // SInBar stay unmarked even though both hold values.
            Assert.Equal(9, Enumerable.Range(0, 100).Count(i => grid[i / 10, i % 10].Side[0].Marker == 1));

            PathSets[] path = null;
            // The start is the block corner with the lowest X and Y, and the path is filled from
            // index 1.
            var start = FBC.CPA(ref grid, 0, ref path);
            Assert.Equal((3, 3), start);
            Assert.Equal((3, 3), (path[1].X, path[1].Y));
            // The path ends on the cell it started from, so the outline is closed.
            Assert.Equal((3, 3), (path[path.Length - 1].X, path[path.Length - 1].Y));
            var outline = path.Skip(1).Select(p => (p.X, p.Y)).Distinct().OrderBy(p => p).ToArray();
            // The eight distinct cells are the ring of the block; the centre (4, 4) is enclosed
            // and not on the outline.
            Assert.Equal(8, outline.Length);
            Assert.DoesNotContain((4, 4), outline);
            Assert.All(path.Skip(1), p => Assert.Equal(2f, p.Zmiddle));

            // A flat surface has the normal (0, 0, 1).
            FBC.CalcNV(ref grid, 0, 0.05f);
            Assert.Equal((0f, 0f, 1f), (grid[4, 4].Side[0].NX, grid[4, 4].Side[0].NY, grid[4, 4].Side[0].NZ));
        }

        [Fact]
        public void FeedOfAMoveFollowsTheSlopeOfItsDescent()
        {
            // One feed per slope band, bands 0 to 4, so band 2 gives 200 and band 4 gives 400.
            Mill.mGS.VSfeld = new[] { 0, 100, 200, 300, 400 };
            Mill.mCNC.VS = 0;
            // Axis 3 starts at 5, above both targets, so both moves descend.
            Mill.mCNC.MP.Ax = new float[] { 0, 0, 0, 5, 0, 0 };
            var output = new MemoryStream();
            var writer = new BinaryWriter(output);

            FBC.CheckVS(writer, new MachinePosition { Ax = new float[] { 0, 1, 0, 4, 0, 0 } }); // 45° down: band 2
            // Each order is 1 + 6 x 4 = 25 bytes, so the first feed sits at offset 1 and the
            // second at 26; feeds are written in thousandths, 200 as 200000.
            FBC.CheckVS(writer, new MachinePosition { Ax = new float[] { 0, 0, 0, 3, 0, 0 } }); // straight down: band 4
            // Each feed order is a style byte and six Int32, the feed first.
            Assert.Equal((200000, 400000), (BitConverter.ToInt32(output.ToArray(), 1), BitConverter.ToInt32(output.ToArray(), 26)));
        }

        [Fact]
        public void PassCriteriaRaysRunOutwardInGridSteps()
        {
            GridAnalysis.CheckStraight[] rays = null;
            GridAnalysis.CreatePKS(1f, ref rays, 4, 4f, 2f);

            // Five entries with index 0 unused: four rays that turn from +X to -Y, -X and +Y, each
            // running from 2 to 4 grid steps out.
            Assert.Equal(5, rays.Length);
            // Joins a ray's offsets from index 1 on, so the text lists the steps in order outward.
            string Ray(int n) => string.Join(" ", rays[n].V.Skip(1).Select(v => v.dX + "," + v.dY));
            Assert.Equal("2,0 3,0 4,0", Ray(1));
            Assert.Equal("0,-2 0,-3 0,-4", Ray(2));
            Assert.Equal("-2,0 -3,0 -4,0", Ray(3));
            Assert.Equal("0,2 0,3 0,4", Ray(4));
        }

        [Fact]
        public void FootprintOfACutterWiderThanItsShaftReachesTheCutterEdge()
        {
            // A 2 mm end mill on a 1 mm shaft, on a 0.1 mm grid: the cutter spans 10 cells, the shaft 5.
            var tool = new Tool();
            tool.SetParameter(ParameterAddresses.HK.T.Typ, 0);
            tool.SetParameter(ParameterAddresses.HK.T.D, 2f);
            tool.SetParameter(ParameterAddresses.HK.T.DShaft, 1f);
            tool.SetParameter(ParameterAddresses.HK.T.lS, 5f);
            var area = new ToolCalc.ToolArea();

            ToolCalc.GetToolArea3D(ref tool, 0, 0.1f, ref area);
            Assert.Contains(area.RealTool.Skip(1), cell => cell.dX == -10 && cell.dY == 0);
            // The offset footprint also reaches 10 cells, the cutter's edge, rather than stopping
            // at the 5 cells of the shaft; both footprints start at index 1.
            Assert.Contains(area.OffsetTool.Skip(1), cell => cell.dX == 0 && cell.dY == 10);
        }

        [Fact]
        public void TrianglesAreRotatedMovedAndMeasured()
        {
            // Unset fields are 0, so the corners are (0, 0, 0), (3, 0, 0) and (0, 4, 0), and 3 x 4
            // / 2 = 6 is the triangle's area.
            var triangle = new tdFe { Point2X = 3, Point3Y = 4, NormalX = 1 };
            Assert.Equal(6, Calc.CalcDRF(triangle), 5);
            // 0.5236 is pi / 6, the angle whose sine is 0.5.
            Assert.Equal(0.5236f, Calc.ArcSin(0.5f), 4);

            // A quarter turn takes (3, 0) to (0, 3) and the normal along.
            float[,] matrix = null;
            Calc.GetRotationMatrix((float)(Math.PI / 2), ref matrix);
            // Point 3 at (0, 4) turns to (-4, 0); results are rounded to 5 places because the
            // float cosine of pi / 2 is not exactly 0.
            Calc.RotateDfE(ref triangle, ref matrix);
            Assert.Equal(new[] { 0f, 3f, -4f, 0f, 0f, 1f }, new[] { triangle.Point2X, triangle.Point2Y, triangle.Point3X, triangle.Point3Y, triangle.NormalX, triangle.NormalY }.Select(v => MathF.Round(v, 5)));

            // The move mirrors Y before shifting it.
            Calc.TransDfE(ref triangle, 10, 2, 1);
            // Point 2 goes from (0, 3, 0) to (0 + 10, -3 + 2, 0 + 1) = (10, -1, 1).
            Assert.Equal(new[] { 10f, -1f, 1f }, new[] { triangle.Point2X, MathF.Round(triangle.Point2Y, 5), triangle.Point2Z });

            // The corners (0, 0, 3), (3, 0, 0) and (0, 3, 0) average to (1, 1, 1); the empty
            // triangle at index 0 does not pull the centroid toward the origin.
            var centroid = Calc.ComputeCentroid(new[] { new tdFe(), new tdFe { Point2X = 3, Point3Y = 3, Point1Z = 3 } });
            Assert.Equal((1f, 1f, 1f), (centroid.X, centroid.Y, centroid.Z));
            // Index 0 is left out of the mesh, so two entries give one triangle.
            Assert.Equal(1, new[] { new tdFe(), triangle }.ToMesh().TriangleCount);
        }

        [Fact]
        public void TiltWithoutRecenteringWritesTheTiltedMesh()
        {
            string folder = Input.Folder();
            var triangle = Input.Triangle(1, 2, 3, 0);
            MW_DataGen.WriteSTL(folder + "\\W.stl", new[] { new tdFe(), triangle }.ToMesh());
            float vX = 0, vY = 0, vZ = 0;
            MW_Math.TiltSTL_BLO(folder + "\\W.stl", folder + "\\Wk.stl", 0.3f, 0.2f, 0, ref vX, ref vY, ref vZ);

            // The expected result is built from rotation matrices of the same two angles, and only
            // the Z of each corner is compared, to three places.
            float[,] a = null, b = null;
            Calc.GetRotationMatrix(0.3f, ref a);
            Calc.GetRotationMatrix(0.2f, ref b);
            var tilted = new tdFe();
            Calc.TiltDfE(ref a, ref b, ref triangle, ref tilted);
            // written[1] is the one triangle, index 0 being the empty slot.
            MW_DataGen.ReadSTL(folder + "\\Wk.stl", out tdFe[] written, out _);
            Assert.Equal(new[] { tilted.Point1Z, tilted.Point2Z, tilted.Point3Z }.Select(v => MathF.Round(v, 3)),
                new[] { written[1].Point1Z, written[1].Point2Z, written[1].Point3Z }.Select(v => MathF.Round(v, 3)));
        }

        [Fact]
        public void TiltOfAMeshWithThousandsOfFacetsWritesItOnce()
        {
            string folder = Input.Folder();
            // 3000 unit triangles set on a 100 x 30 grid of positions, after the empty slot 0.
            var facets = new[] { new tdFe() }.Concat(Enumerable.Range(0, 3000).Select(i => Input.Triangle(i % 100, i / 100, 1, 0)));
            MW_DataGen.WriteSTL(folder + "\\W.stl", facets.ToArray().ToMesh());
            float vX = 0, vY = 0, vZ = 0;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            MW_Math.TiltSTL_BLO(folder + "\\W.stl", folder + "\\Wk.stl", 0.3f, 0.2f, 1, ref vX, ref vY, ref vZ);
            // Written once this takes some milliseconds; rewritten per facet it took half a minute.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 5000);
        }
    }

    [Collection("Core")]
    public class MachineCapabilityTests
    {
        [Fact]
        public void SeriesMapToEngineTypesHoldersAndPostprocessors()
        {
            // Several series share an engine type, such as 9, 19 and 23, which all give 2, and
            // series 30 gives 0.
            short[] series = { 5, 9, 11, 12, 14, 15, 16, 17, 20, 21, 19, 23, 26, 28, 30 };
            Assert.Equal(new short[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 2, 2, 3, 5, 0 }, series.Select(s => EngineSets.GetEngineTyp(s)));

            Assert.True(EngineSets.SupportsDisc(9));
            Assert.False(EngineSets.SupportsDisc(10));
            Assert.True(EngineSets.SupportsBlocks(10));
            Assert.True(EngineSets.SupportsBlocks(9));
            Assert.False(EngineSets.SupportsBlocks(17));

            // Engine type 5 leads back to series 14, the series that gives type 5 above.
            Assert.Equal(14, EngineSets.GetDefaultMachinIndexFromEngineType(5));
            Assert.Equal(19, EngineSets.GetDefaultMachinIndexFromEngineType(0));
            Assert.Equal((3, 2), EngineSets.GetBlockHolderDimensions(9, false));
            Assert.Equal((2, 2), EngineSets.GetBlockHolderDimensions(5, true));
            // With the same first argument, series 23 supports ionization and 20 does not.
            Assert.True(EngineSets.DoesMachineSupportIonization(1, 23));
            Assert.False(EngineSets.DoesMachineSupportIonization(1, 20));

            // With no series given, the configured one counts.
            object configured = GlobalV.S[ParameterAddresses.HK.Set.Series].GetVal();
            try
            {
                // Both calls below take no series and so read the 14 set here; the finally block
                // puts the saved value back for other tests.
                GlobalV.S[ParameterAddresses.HK.Set.Series].SetValue(14);
                Assert.Equal(5, EngineSets.GetEngineTyp());
                Assert.Equal("taltetra5axR", EngineSets.GetPostProcessName());
            }
            finally
            {
                GlobalV.S[ParameterAddresses.HK.Set.Series].SetValue(configured);
            }
        }
    }

    [Collection("Core")]
    public class DeadAreaFileTests
    {
        [Fact]
        public void DeadAreaFilesAreNamedAndFoundByTheirId()
        {
            // Each id has four names: TF plus the id, then WS or WV, and the _C variants add _W
            // with the id padded to three digits.
            Assert.Equal(("TF7_WS.stl", "TF7_WV.stl", "TF7_WS_C_W007.stl", "TF7_WV_C_W007.stl"), DeadAreas.GetDeadAreaFileNames(7));
            // The id is the number right after TF, whatever follows it.
            Assert.Equal(9, DeadAreas.GetDeadAreaId("TF9_WS_C_W009.stl"));
            Assert.Equal(12, DeadAreas.GetDeadAreaId("TF12_WS_C.stl"));

            string folder = Input.Folder();
            foreach (string name in new[] { "TF3_WS_C_W003.stl", "TF1_WS_C_W001.stl", "TF1_WS.stl", "TF1_WV_C_W001.stl", "BD.json" })
                File.WriteAllText(Path.Combine(folder, name), "");
            // Ids come back once each and in ascending order: TF1 is in three files, TF3 was
            // written first, and BD.json, having no TF part, adds nothing.
            Assert.Equal(new[] { 1, 3 }, DeadAreas.GetAllDeadAreaIds(folder));
        }

        [Fact]
        public void DeadAreaFileOfAWorkIsListedByTheIdAfterItsPrefix()
        {
            string folder = Input.Folder();
            foreach (string name in new[] { "work0010_TF9_WS_C_W009.stl", "TF1_WS_C_W001.stl" })
                File.WriteAllText(Path.Combine(folder, name), "");
            // A prefix before TF, such as work0010_, is ignored, so that file counts as id 9 and
            // not 10.
            Assert.Equal(new[] { 1, 9 }, DeadAreas.GetAllDeadAreaIds(folder));
        }
    }

    [Collection("Core")]
    public class MachiningStepFileTests
    {
        [Fact]
        public void StepLineWithFewerValuesThanWorkTypesLeavesTheOtherSlotsEmpty()
        {
            // GetFB looks at the nested blank's material after reading.
            Input.Materials();
            Input.Disc(7);
            // Quality 0, step 1, parameter 5, then values for the first two work types only.
            string file = FP.GetFBName(7, 0);
            // The values are in thousandths: 2000 and 3000 come back as 2.0 and 3.0.
            File.WriteAllText(file, "$0$1$5$2000$3000$" + Environment.NewLine);

            FP.GetFB(7);
            // Deleting the file before the lookups shows that the values are held once GetFB has
            // run.
            File.Delete(file);
            FP.SetParaSets(0, 0);
            object[] values = null;
            FP.SendFB(1).GetParameterAray(5, ref values);

            Assert.Equal(new object[] { 2.0, 3.0 }, values.Take(2));
            // Unfilled slots hold the empty string rather than a number, so code that reads them
            // cannot assume a numeric type.
            Assert.All(values.Skip(2), value => Assert.Equal("", value));
        }

        [Fact]
        public void ModelFitCurvesAreTakenOnlyWhenModelFittingAndRemainingSurfaceDiffer()
        {
            Input.Materials();
            Input.Disc(7);
            var work = new Work();
            work.SetParameter(WorkConstants.Imp_IndicationType, 8); // a model-fit indication
            work.SetParameter(WorkConstants.C_NumModelFits, 2);
            var step = new FB();
            step.SetParameter(FbMW.X_FBName, new object[] { "R10_PDS" });
            foreach (short p in new[] { FbMW.X_Angle, FbMW.X_M_ModelFitting, FbMW.X_M_RemainingSurface, FbMW.X_M_Fitting })
                step.SetParameter(p, new object[] { 0 });
            MW_Curves.InsertT[] inserts = null;
            MW_DataGen.BarMarker[] bars = null;
            float ff = 0;

            // With model fitting and remaining surface both 0, no curves are taken;
            // Convert.ToInt32 keeps the test independent of the returned numeric type.
            Assert.Equal(0, Convert.ToInt32(MW_Curves.GetNumInsertVectors(ref work, 1, ref step, ref inserts, ref bars, ref ff, Input.Folder())));
            step.SetParameter(FbMW.X_M_ModelFitting, new object[] { 1 });
            // Model fitting 1 now differs from remaining surface 0, and one insert per model fit
            // is returned: 2, from C_NumModelFits.
            Assert.Equal(2, Convert.ToInt32(MW_Curves.GetNumInsertVectors(ref work, 1, ref step, ref inserts, ref bars, ref ff, Input.Folder())));
            // Inserts start at 1, so index 2 is the last, and its curve file name ends in the fit
            // number 2.
            Assert.Equal("MPS0C2.stl", inserts[2].FN_Curve);
        }
    }

    [Collection("Core")]
    public class MillFileListTests
    {
        /// <summary>
        /// The rows GetFileFollowUpList gives for one work on a disc of the material in the given job: one step
        /// per name, each switched on for every work type and on tool station 27.
        /// </summary>
        private static Mill.MillFileSet[] Rows(int materialId, byte job, params string[] names)
        {
            Input.Disc(materialId);
            string file = FP.GetFBName(materialId, 0);
            // Each name becomes FbMW.NumP lines, one per slot, in quality 0 and numbered by step
            // from 1; the name slot holds the name, the station slot 27000 and the execute slot
            // 1000, thousandths of 27 and 1, and every other slot 0.
            File.WriteAllLines(file, names.SelectMany((name, i) => Enumerable.Range(1, FbMW.NumP).Select(slot => "$0$" + (i + 1) + "$" + slot + "$"
                + (slot == FbMW.X_FBName ? name : slot == FbMW.X_WZGStation ? "27000" : slot == FbMW.X_Execute ? "1000" : "0") + "$")));
            FP.GetFB(materialId);
            File.Delete(file);
            GlobalV.Mp = new MP();
            GlobalV.Mp.SetCNCFolder(Input.Folder());
            GlobalV.Mp.SetCNCFolder(Input.Folder());
            GlobalV.Mp.AddWork();
            byte jobBefore = Mill.mGS.ProtDiskJobCount;
            // The job count is swapped in only for this call and put back in finally, since
            // Mill.mGS is shared by every test.
            Mill.mGS.ProtDiskJobCount = job;
            Mill.MillFileSet[] rows = null;
            try
            {
                Mill.GetFileFollowUpList(GlobalV.Mp, new short[] { 0, 1 }, ref rows);
            }
            finally
            {
                Mill.mGS.ProtDiskJobCount = jobBefore;
            }
            return rows;
        }

        [Fact]
        public void SpecialCavityToolStaysInTheTensGroupOfTheStation()
        {
            Input.Materials();
            short index = Material.GetMaterialIndex(7);
            // The special cavity tool is switched on for material 7 and switched back to 0 in
            // finally, so other tests run with it off.
            Material.SetMSP(index, ParameterAddresses.HK.Set.MS.SpecialToolCav, 1);
            try
            {
                // Station 27 is in group 2, so the special tool is 26, not 36.
                Assert.Equal(26, Rows(7, 1, "S10_CAV_180_SK")[1].TNr);
            }
            finally
            {
                Material.SetMSP(index, ParameterAddresses.HK.Set.MS.SpecialToolCav, 0);
            }
        }

        [Fact]
        public void LaterJobOnAProstheticDiscWithoutOcclusalMillingTakesItsPfzStep()
        {
            // Code 71 is a prosthetic disc; its occlusal setting stays 0.
            File.WriteAllText(ApplicationInfo.UserDataPath + "\\Materials.json", @"{ ""BlockSizes"": [], ""Materials"": [
                { ""Id"": ""00000000-0000-0000-0000-000000000071"", ""CAMMaterialCode"": ""71"", ""Name"": ""Denture"", ""Group"": 3, ""Subgroup"": 10,
                  ""Shape"": 1, ""StrategyType"": 1, ""GenericMaterial"": false, ""MachineModels"": [ { ""MachineModelCode"": ""8"", ""StrategyId"": ""7000"" } ] } ] }");
            Assert.True(Material.GetMaterial());

            // The shell (_PSM) is milled in the first job only.
            Assert.Equal(new short[] { 2 }, Rows(71, 2, "R10_PSM", "R10_PFZ").Skip(1).Select(row => row.BIndex));
        }
    }
}
