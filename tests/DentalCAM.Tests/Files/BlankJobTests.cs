/*
 * Exercises how a blank and its job are stored and restored: saving a blank with its nested works
 * to BD.json, building a blank mesh from the block preview, reading the key=value lines of an
 * older BD.dcm into a job, its blank, works and drops, and totalling mill time from loaded
 * matrices. The tests share static state such as GlobalV.Mp, the configured series and the
 * materials and user data files. Each test therefore rebuilds what it reads and puts global
 * settings back in finally blocks. The "Core" collection makes xUnit run them one at a time,
 * together with the other classes that touch the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using Newtonsoft.Json.Linq;
using Xunit;
using HK = DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using WorkConstants = DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants;

namespace DentalCAM.Tests.Files
{
    [Collection("Core")]
    public class BlankJobTests
    {
        [Fact]
        public void SaveBlankWritesTheNestedWorksWithTheirPositionsToBdJson()
        {
            Input.Materials();
            string folder = Input.BlankFolder();
            // A fresh instance keeps works left by earlier tests out of the saved file.
            GlobalV.Mp = new MP();
            Work work = GlobalV.Mp.AddWork();
            work.SetParameter(WorkConstants.Nest_MMill, 1);
            work.SetParameter(WorkConstants.Nest_WorkFolderName, "W001");
            work.SetParameter(WorkConstants.Nest_TranslationX, 12.5);
            work.SetParameter(WorkConstants.Nest_TranslationY, -3.25);
            // A work milled before (Nest_MMill 2) is not saved as a work.
            Work milled = GlobalV.Mp.AddWork();
            milled.SetParameter(WorkConstants.Nest_MMill, 2);
            milled.SetParameter(WorkConstants.Nest_WorkFolderName, "W002");
            // Input.BlankFolder returns a path that already ends in a separator, since BD.json is
            // appended to it without one.
            var blank = new Blank { FolderName = folder, ID = "B17", MachineIndex = 8 };
            blank.Shapes.Add(new Blank.Shape { MaterialID = 7, BlankHeight = 14, Diameter = "98.5" });
            Nesting.SetBlank(blank);

            Nesting.SaveBlank(onlyParams: true, skipVisualSetting: true);

            JObject saved = JObject.Parse(File.ReadAllText(folder + "BD.json"));
            // numberOfWorks is 1 although two works were added, because the work with Nest_MMill 2
            // is left out; softwareVersion must equal Constants.Version, so the file records the
            // running build.
            Assert.Equal(("B17", 8, Constants.Version, 1), ((string)saved["id"], (int)saved["machineIndex"], (string)saved["softwareVersion"], (int)saved["numberOfWorks"]));
            Assert.Equal((7, 14f), ((int)saved["shapes"][0]["MaterialID"], (float)saved["shapes"][0]["BlankHeight"]));
            // Single also fails if the skipped work had been written into the works array.
            JToken savedWork = saved["works"].Single();
            // Numbers are stored in thousandths.
            Assert.Equal((12500, -3250, "W001"), ((int)savedWork["Nest_TranslationX"], (int)savedWork["Nest_TranslationY"], (string)savedWork["Nest_WorkFolderName"]));
        }

        [Fact]
        public void SingleBlockBlankWithoutShapesIsBuiltFromThePreviewBlock()
        {
            // The materials file is written by hand so that it holds just one block size and one
            // material, whose codes 100 and 12 are the ones passed to GenerateBlank below.
            File.WriteAllText(ApplicationInfo.UserDataPath + "\\Materials.json", @"{ ""BlockSizes"": [ { ""Id"": ""00000000-0000-0000-0000-000000000100"",
                  ""Code"": 100, ""X"": 15500, ""Y"": 14500, ""Z"": 18000 } ], ""Materials"": [
                { ""Id"": ""00000000-0000-0000-0000-000000000012"", ""CAMMaterialCode"": ""12"", ""Name"": ""Glass ceramic"", ""Group"": 1, ""Subgroup"": 1,
                  ""Shape"": 2, ""StrategyType"": 1, ""GenericMaterial"": false, ""MachineModels"": [ { ""MachineModelCode"": ""8"" } ] } ] }");
            Assert.True(Material.GetMaterial());
            string folder = Input.Folder();
            // The block preview's mesh, and the one block the block panel holds.
            Directory.CreateDirectory(Path.Combine(ApplicationInfo.UserDataPath, "Blanks"));
            // Index 0 holds an empty facet because the mesh arrays here are one-based, as the read
            // below shows with one facet in an array of length 2.
            var block = new[] { new tdFe(), Input.Triangle(0, 0, 1, 3) };
            MW_DataGen.SaveFieldInFile(ref block, Path.Combine(ApplicationInfo.UserDataPath, "Blanks", "Block0.stl"));
            // The handler answers that the block panel holds one block; unregistering it in
            // finally keeps it out of later tests even when GenerateBlank throws.
            Minidiator.Register("BlockWorkflowGetNumberOfBlocks", parameter => 1);
            try
            {
                Assert.True(Material.GenerateBlank(folder, 12, 100, "", 18, null, null, new List<float>(), "Blank.stl"));
            }
            finally
            {
                Minidiator.Unregister("BlockWorkflowGetNumberOfBlocks");
            }
            // Reading back gives one facet in an array of length 2, so the blank is the single
            // preview triangle with an empty slot 0.
            Assert.Equal(1, MW_DataGen.ReadSTL(folder + "\\Blank.stl", out tdFe[] blank, out _));
            Assert.Equal(2, blank.Length);
        }

        [Fact]
        public void JobInformationOfAnOlderJobFolderGivesItsIdBlankAndWorks()
        {
            Input.Materials();
            string folder = Input.BlankFolder();
            // Values are read back scaled: BH 14000 becomes height 14, SX 10025 becomes scaling
            // 1.0025 and the W1P translation 12500 becomes 12.5, while a W1P key followed by a
            // parameter address sets that parameter on work 1.
            string[] bd =
            {
                "JD=17", "CD=2026/12/13", "ID=B17", "MI=7", "BN=98.5", "BH=14000", "LN=LOT-4", "SX=10025", "AW=1",
                "W1P" + WorkConstants.Nest_WorkFolderName + "=W001", "W1P" + WorkConstants.Nest_TranslationX + "=12500", "AD=0", "TC=0", "E;"
            };
            // The blank reads folder + "BD.dcm" and the job folder + "\\BD.dcm": one file on Windows, two names on Linux.
            File.WriteAllLines(folder + "BD.dcm", bd);
            File.WriteAllLines(folder + "\\BD.dcm", bd);

            var job = new Job();
            // The trailing separator is trimmed here, yet Folderpath and WorkFolder both come back
            // with one, as the asserts show.
            job.ReadJobInformation(folder.TrimEnd('\\'));

            Assert.Equal(("17", "2026/12/13", folder), (job.JobID, job.CalculationDate, job.Folderpath));
            Blank.Shape shape = job.Blank.GetShape();
            // Diameter stays the string "98.5", while height and scaling are parsed into floats.
            Assert.Equal(("B17", 7, "98.5", 14f, "LOT-4", 1.0025f), (job.Blank.ID, shape.MaterialID, shape.Diameter, shape.BlankHeight, job.Blank.LotNumber, shape.Scalings[0]));
            Work read = job.Blank.ActualWorks.Single();
            Assert.Equal(("W001", 12.5), (read.GetParameter(WorkConstants.Nest_WorkFolderName), read.GetParameter(WorkConstants.Nest_TranslationX)));
            Assert.Equal(folder + "W001\\", read.WorkFolder);
        }

        [Fact]
        public void EachDropOfAnOlderJobKeepsItsOwnCoordinates()
        {
            Input.Materials();
            string folder = Input.BlankFolder();
            // AD=2 is followed by exactly two drop lines; each X, Y, D0 and D1 value is divided by
            // 1000, so X=1000 becomes 1 and D1=900 becomes 0.9.
            string[] bd =
            {
                "JD=18", "ID=B18", "MI=7", "BN=98.5", "BH=14000", "AW=1",
                "W1P" + WorkConstants.Nest_WorkFolderName + "=W001", "AD=2",
                "X=1000;Y=2000;D0=1500;D1=900", "X=-3000;Y=4000;D0=1200;D1=800", "TC=0", "E;"
            };
            File.WriteAllLines(folder + "BD.dcm", bd);
            File.WriteAllLines(folder + "\\BD.dcm", bd);
            GlobalV.Mp = new MP();
            // The drops are checked on the first work of GlobalV.Mp, so that work must exist
            // before ReadJobInformation runs.
            GlobalV.Mp.AddWork();

            new Job().ReadJobInformation(folder.TrimEnd('\\'));

            // Works are addressed from 1 here, and so are drops in GetDropData.
            Work work = GlobalV.Mp.SendWork(1);
            Assert.Equal(2, work.DropCount());
            Work.DropData first = work.GetDropData(1), second = work.GetDropData(2);
            Assert.Equal((1f, 2f, 1.5f, 0.9f), (first.X, first.Y, first.Diameter0, first.Diameter1));
            Assert.Equal((-3f, 4f, 1.2f, 0.8f), (second.X, second.Y, second.Diameter0, second.Diameter1));
        }
    }

    [Collection("Core")]
    public class MillTimeTests
    {
        [Fact]
        public void MillTimeOfTheMilledWorksComesFromTheMatricesFile()
        {
            Input.Materials();
            string install = ApplicationInfo.GetDentalCAMPath();
            // The two blank height rows, 14 and 20, bracket the blank height of 16 used below, so
            // the nearest-height choice can be seen.
            File.WriteAllText(Path.Combine(install, "MillTime_Matrix.json"), @"{
                ""StrategyMatrix"": [ { ""StrategyID"": 7000, ""LowQuality"": 10, ""StandardQuality"": 20, ""OptimalQuality"": 30 } ],
                ""IndicationMatrix"": [ { ""Indication"": 2, ""IndicationFactor"": 1.5 } ],
                ""BlankHeightMatrix"": [ { ""BlankHeight"": 14, ""MillTimeFactor"": 2 }, { ""BlankHeight"": 20, ""MillTimeFactor"": 3 } ] }");
            File.WriteAllText(Path.Combine(install, "MillTime_Factor.json"), @"{ ""MachineModelCode"": [], ""StrategyTypes"": [] }");
            // The matrices are loaded before the files are deleted; the later calculation still
            // uses them, and deleting them leaves the install folder as other tests expect it.
            MillTime.LoadMillTimeProt();
            foreach (string name in new[] { "MillTime_Matrix.json", "MillTime_Factor.json" })
                File.Delete(Path.Combine(install, name));
            string shown = null;
            // The published text is the only output that shows the total, so the handler keeps the
            // last value it receives.
            Mediator.Instance.Register("MainMachiningTimeUpdated", (Action<object>)(text => shown = (string)text));

            var blank = new Blank();
            blank.Shapes.Add(new Blank.Shape { MaterialID = 7, BlankHeight = 16 });
            foreach (int mill in new[] { 1, 0 })
            {
                Work work = new Work();
                work.SetParameter(WorkConstants.Nest_MMill, mill);
                work.SetParameter(WorkConstants.Imp_IndicationType, 2);
                work.SetParameter(WorkConstants.Imp_Quality, 1);
                work.SetParameter(WorkConstants.C_Surface, 1000);
                blank.ActualWorks.Add(work);
            }
            object series = GlobalV.S[HK.Set.Series].GetVal();
            // The series is saved first and restored in finally, because other tests read the same
            // setting.
            GlobalV.S[HK.Set.Series].SetValue(8);
            try
            {
                // Only the milled work counts: 20 (standard quality) x 1.5 x 1000 / 570 min, plus 1.5 min, rounded.
                MillTime.CalcMillTime(blank);
                Assert.Equal("0h 54min", shown);
                // GetMillTime gives the total as a fraction of a day: 54 / 60 / 24 is about
                // 0.0375.
                Assert.Equal(54 / 60.0 / 24, Nesting.GetMillTime(), 6);

                // Metal discs take the factor of the nearest blank height: 2 for 16 (14 is nearer than 20).
                blank.GetShape().MaterialID = 9;
                // With factor 2 the milling part, 20 x 1.5 x 1000 / 570 = 52.63 min, doubles to
                // 105.26; adding 1.5 gives 106.76, which rounds to 107 min, shown as 1h 47min,
                // whereas doubling after adding the 1.5 would give 108.
                MillTime.CalcMillTime(blank, blank.ActualWorks[0]);
                Assert.Equal("1h 47min", shown);
            }
            finally
            {
                GlobalV.S[HK.Set.Series].SetValue(series);
            }
        }
    }
}
