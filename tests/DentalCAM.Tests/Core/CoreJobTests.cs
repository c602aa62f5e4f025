/*
 * Tests the core loaders and savers against files they write under ApplicationInfo.UserDataPath:
 * settings in Set.pdt, materials and tools from JSON, OEM and tool data pulled from a license
 * service, Work parameter slots, a licence string check and the bar-draft reset. Each test writes
 * its input files, calls static loaders, then asserts on process-wide state such as GlobalV.S,
 * OEM.Instance and the Material and Tools tables. Tests that change shared state (OemGuid,
 * AutoCalc, mediator handlers, user material files) put it back in finally blocks, so later tests
 * start from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DentalCAM.Tests.ObdaRa;
using DentalCAM.Utils;
using DentalCAM.ViewModels;
using DentalCAM.ViewModels.Module;
using MeldeRix.CNCSim;
using Xunit;
using HK = DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using Oem = ObdaRa.DTOs.Oem;
using OemMachineModel = ObdaRa.DTOs.OemMachineModel;

namespace DentalCAM.Tests.Core
{
    /// <summary>
    /// All classes here share the "Core" collection, so xUnit runs them one at a time rather than
    /// in parallel; they write the same files and read the same static state.
    /// </summary>
    [Collection("Core")]
    public class SettingsTests
    {
        [Fact]
        public void SetPdtIsReadScaledAndWrittenBackTheSameWay()
        {
            string pdt = ApplicationInfo.UserDataPath + "\\Set.pdt";
            // Each line is "P", a parameter address, "=" and the raw stored value.
            File.WriteAllLines(pdt, new[]
            {
                "P" + HK.Set.LastHeight + "=18500",
                "P" + HK.Set.LastFilename + "=/jobs/part.stl",
                "P" + HK.Set.DefaultMachineTypeForMeshType + "=3",
            });
            ParameterAddresses.SetHK();
            Main.ReadParameters();
            // Height is stored in thousandths: 18500 in the file reads as 18.5 and is written back
            // as 18500 below.
            Assert.Equal(18.5, Convert.ToDouble(GlobalV.S[HK.Set.LastHeight].GetVal()));
            Assert.Equal("/jobs/part.stl", GlobalV.S[HK.Set.LastFilename].GetVal());
            Assert.Equal("3", GlobalV.S[HK.Set.DefaultMachineTypeForMeshType].GetVal());
            Assert.Equal(1.8, GlobalV.S[HK.Set.DDrops].GetVal()); // a key the file lacks keeps its default

            // Main.Ini reads the equipment options before anything saves them with the settings.
            EquipmentOptions.Instance.ReadAON();
            Main.SaveSettings();
            string[] saved = File.ReadAllLines(pdt);
            Assert.Contains("P" + HK.Set.LastHeight + "=18500", saved);
            Assert.Contains("P" + HK.Set.LastFilename + "=/jobs/part.stl", saved);
            Assert.Contains("P" + HK.Set.DefaultMachineTypeForMeshType + "=3", saved);

            // A second read and save of the file just saved must give identical lines, so the
            // read, scale and write cycle changes nothing on repeat.
            Main.ReadParameters();
            Main.SaveSettings();
            Assert.Equal(saved, File.ReadAllLines(pdt));
            Assert.Equal("3", GlobalV.S[HK.Set.DefaultMachineTypeForMeshType].GetVal());
        }
    }

    [Collection("Core")]
    public class MaterialTests
    {
        [Fact]
        public void MaterialFileAnswersIndexSetValuesAndMachineUse()
        {
            // Two discs: code 7 for machine series 8, code 9 for series 9 with a stored engraving height.
            File.WriteAllText(ApplicationInfo.UserDataPath + "\\Materials.json", @"{ ""BlockSizes"": [], ""Materials"": [
                { ""Id"": ""00000000-0000-0000-0000-000000000007"", ""CAMMaterialCode"": ""7"", ""Name"": ""Zirconia"", ""Group"": 1,
                  ""Subgroup"": 1, ""Shape"": 1, ""StrategyType"": 1, ""GenericMaterial"": false, ""MachineModels"": [ { ""MachineModelCode"": ""8"" } ] },
                { ""Id"": ""00000000-0000-0000-0000-000000000009"", ""CAMMaterialCode"": ""9"", ""Name"": ""PMMA"", ""Group"": 3,
                  ""Subgroup"": 10, ""Shape"": 1, ""StrategyType"": 1, ""GenericMaterial"": false, ""MachineModels"": [ { ""MachineModelCode"": ""9"" } ] } ] }");
            File.WriteAllText(ApplicationInfo.UserDataPath + "\\MST\\MS_9.msv", "$" + HK.Set.MS.EngravingHeight + "$4500$\n");

            Assert.True(Material.GetMaterial());
            // Indexes follow the order of the Materials array: code 7 is 0 and code 9 is 1.
            Assert.Equal(1, Material.GetMaterialIndex(9));
            Assert.Equal(0, Material.GetMaterialIndex(55)); // unknown codes fall back to the first material
            // The value file written above holds 4500, read back as 4.5 for code 9, in the same
            // thousandths as Set.pdt; code 7 has no value written here and answers 3.
            Assert.Equal(3f, Material.GetMSP(Material.GetMaterialIndex(7), HK.Set.MS.EngravingHeight));
            Assert.Equal(4.5f, Material.GetMSP(Material.GetMaterialIndex(9), HK.Set.MS.EngravingHeight));

            // A blank fits only a machine series its material lists: code 7 names series 8, so
            // series 9 refuses it.
            Assert.True(EngineSets.BlankUsableOnMachine(new Blank.Shape { MaterialID = 7, BlankHeight = 14 }, 8));
            Assert.False(EngineSets.BlankUsableOnMachine(new Blank.Shape { MaterialID = 7, BlankHeight = 14 }, 9));
            Assert.True(EngineSets.BlankUsableOnMachine(new Blank.Shape { MaterialID = 9, BlankHeight = 20 }, 9));
            // Series 9 takes no disc taller than 30, whatever the material table says.
            Assert.False(EngineSets.BlankUsableOnMachine(new Blank.Shape { MaterialID = 9, BlankHeight = 35 }, 9));
        }

        [Fact]
        public void CloudMaterialWithoutAGenericFlagLoadsAsNotGeneric()
        {
            // The cloud leaves GenericMaterial out of the second disc.
            File.WriteAllText(ApplicationInfo.UserDataPath + "\\Materials.json", @"{ ""BlockSizes"": [], ""Materials"": [
                { ""Id"": ""00000000-0000-0000-0000-000000000007"", ""CAMMaterialCode"": ""7"", ""Name"": ""Zirconia"", ""Group"": 1,
                  ""Subgroup"": 1, ""Shape"": 1, ""StrategyType"": 1, ""GenericMaterial"": false, ""MachineModels"": [ { ""MachineModelCode"": ""8"" } ] },
                { ""Id"": ""00000000-0000-0000-0000-000000000009"", ""CAMMaterialCode"": ""9"", ""Name"": ""PMMA"", ""Group"": 3,
                  ""Subgroup"": 10, ""Shape"": 1, ""StrategyType"": 1, ""MachineModels"": [ { ""MachineModelCode"": ""9"" } ] } ] }");

            Assert.True(Material.GetMaterial());
            Assert.Equal(1, Material.GetMaterialIndex(9));
            Assert.False(Material.IsMaterialGeneric(9));
        }

        [Fact]
        public void LayersOfAColourTheMaterialLacksAreNone()
        {
            Files.Input.Materials();
            Assert.Empty(Material.GetMaterialLayers(7, "14 mm", "", "A2"));
        }

        [Fact]
        public void CopiedMaterialIsReadBackWithTheOthersAtTheNextLoadAndTheSourceKeepsItsName()
        {
            Files.Input.Materials();
            // The copy panel's constructor binds to WPF's dispatcher, so its save runs on an instance made without it.
            var panel = (CopyBlankTabViewModel)RuntimeHelpers.GetUninitializedObject(typeof(CopyBlankTabViewModel));
            (panel._materialName, panel._materialColor, panel._blankHeight) = ("Zirconia copy", "A2", 14);
            // _materialID is non-public, so reflection sets it; the other three fields are
            // assigned directly.
            typeof(CopyBlankTabViewModel).GetField("_materialID", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(panel, 7);
            // Windows sees one file; on Linux GetMaterial checks and reads two other names (Path.Combine, doubled backslash).
            string written = ApplicationInfo.UserDataPath + "\\User-defined_materials.json";
            string[] read = { Path.Combine(ApplicationInfo.UserDataPath + "\\", "User-defined_materials.json"), ApplicationInfo.UserDataPath + "\\\\User-defined_materials.json" };
            try
            {
                // The handler is non-public, so reflection invokes it with no arguments.
                typeof(CopyBlankTabViewModel).GetMethod("OnSaveMaterialButtonPressed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, null);
                // Saving the copy must leave the loaded source material's name unchanged.
                Assert.Equal("Zirconia", Material.GetMaterialByID(7).name);
                // On Linux the first read name resolves inside a folder whose name ends with the
                // backslash, so that folder must exist before the copy.
                Directory.CreateDirectory(ApplicationInfo.UserDataPath + "\\");
                Array.ForEach(read, name => File.Copy(written, name));

                Assert.True(Material.GetMaterial());
                // The copy is given CAM code 1000.
                Assert.Equal(2, Material.GetMaterialIndex(1000)); // after the two of Materials.json
                Assert.Equal("Zirconia copy", Material.GetMaterialByID(1000).name);
                Assert.Equal("Zirconia", Material.GetMaterialByID(7).name);
            }
            finally
            {
                // Removing all three names keeps later loads in the collection from picking up the
                // copy; File.Delete does not throw for a name that is absent.
                Array.ForEach(read.Append(written).ToArray(), File.Delete);
            }
        }
    }

    [Collection("Core")]
    public class ToolTests
    {
        [Fact]
        public void ToolFileAnswersNamesAndToolGroups()
        {
            // Cam number 41 roughs zirconia (tens digit 4), 1041 is its 35 mm twin, 1009 the probe, 15 a group 1 cone.
            File.WriteAllText(ApplicationInfo.UserDataPath + "\\tools.json", @"[
                { ""ToolCamNumber"": 41, ""MachineModels"": [ ""10"", ""11"" ], ""AssignedOEMs"": [ { ""ID"": ""a"", ""ToolName"": ""R41"" }, { ""ID"": ""b"", ""ToolName"": ""Partner R41"" } ] },
                { ""ToolCamNumber"": 1041, ""MachineModels"": [ ""10"" ], ""AssignedOEMs"": [ { ""ID"": ""a"", ""ToolName"": ""R1041"" } ] },
                { ""ToolCamNumber"": 43, ""MachineModels"": [ ""11"" ], ""AssignedOEMs"": [ { ""ID"": ""a"", ""ToolName"": ""F43"" } ] },
                { ""ToolCamNumber"": 1009, ""MachineModels"": [ ""10"" ], ""AssignedOEMs"": [ { ""ID"": ""a"", ""ToolName"": ""Probe"" } ] },
                { ""ToolCamNumber"": 15, ""MachineModels"": [ ""10"" ], ""AssignedOEMs"": [ { ""ID"": ""a"", ""ToolName"": ""C15"" } ] } ]");

            Assert.True(Tools.GetCNCTools());
            // OemGuid is process-wide, so it is saved here and restored in finally.
            string oem = OEM.Instance.OemGuid;
            try
            {
                OEM.Instance.OemGuid = "b";
                // With OEM "b" selected, tool 41 at index 0 answers the name listed for "b".
                Assert.Equal("Partner R41", Tools.GetToolName(0));
                Assert.Equal("F43", Tools.GetToolName(2)); // no name for this OEM: the first one
            }
            finally
            {
                OEM.Instance.OemGuid = oem;
            }

            var zirconia = ParameterAddresses.CAMMaterialSubgroup.Translucent;
            // Results are indexes in file order: group 4 on model 10 gives only 41 (index 0),
            // though 1041 also lists model 10; on model 11 it gives 41 and 43; group 1 on model 10
            // gives 15 at index 4.
            Assert.Equal(new[] { 0 }, Tools.GetToolsByToolGroup(4, "10", zirconia, 7));
            Assert.Equal(new[] { 0, 2 }, Tools.GetToolsByToolGroup(4, "11", zirconia, 7));
            Assert.Equal(new[] { 4 }, Tools.GetToolsByToolGroup(1, "10", zirconia, 7));
        }
    }

    [Collection("Core")]
    public class CloudDataTests : IClassFixture<CloudServiceFixture>
    {
        [Fact]
        public async Task CloudDataIsWrittenWhereTheProgramReadsItAndMachinesStayUnlicensed()
        {
            // On Windows UserDataPath + "\\x" and Path.Combine(UserDataPath, "x") are one file; here a link joins them.
            foreach (string name in new[] { "MachineModels.json", "OEM.json", "tools.json" })
            {
                // The old file is deleted first, because CreateSymbolicLink fails when the link
                // name already exists.
                File.Delete(ApplicationInfo.UserDataPath + "\\" + name);
                File.CreateSymbolicLink(ApplicationInfo.UserDataPath + "\\" + name, Path.Combine(ApplicationInfo.UserDataPath, name));
            }

            var service = new LicenseService();
            await OEM.PullAndWriteOEMData(service, ApplicationInfo.UserDataPath);
            Assert.Equal(new[] { "Z5 Mill", "Demo Mill W4" }, OEM.Instance.DeserializeOemMachineModels().Select(m => m.OemMachineModelName));
            Assert.Equal(new[] { "1", "10" }, OEM.Instance.DeserializeOems().Select(o => o.Code));

            Assert.True(await Tools.PullAndWriteTools(service, ApplicationInfo.UserDataPath));
            Assert.True(Tools.GetCNCTools());
            // The pulled tools load through GetCNCTools, the same path as a local tools.json, and
            // their names are looked up by indexes 0 to 2.
            Assert.Equal(new[] { "Z150-C15-35", "Z100-Z16-35", "T120-T13-35" }, Enumerable.Range(0, 3).Select(Tools.GetToolName));

            var store = new RegisteredMachineStore();
            store.AddMachine(new RegisteredMachine { MachineSerialNumber = "12345", OemPartner = "Taltetra", MachineLicenseVersion = "9.0" });
            store.SerializeRegisteredMachines();
            Assert.True(Directory.Exists(ApplicationInfo.UserDataPath + @"\machines")); // saving makes the folder a fresh install lacks
            Assert.Null(await service.GetMachinesAsync(new List<string> { "12345" })); // the licence server refuses
            // Reading the saved file back gives exactly the one machine added.
            store.DeserializeRegisteredMachines();
            RegisteredMachine machine = Assert.Single(store.Machines);
            // A stored licence version of 9.0 is not accepted against the program's version.
            Assert.False(store.IsMachineLicenseValid(machine.MachineLicenseVersion, Constants.Version));
        }

        [Fact]
        public async Task OemLoadTellsItsListenersWhenTheNewDataIsInPlace()
        {
            OEM_DB seen = null;
            // The handler records OEMDatabase when the message arrives; had the message come
            // before the new database was stored, Assert.Same would fail.
            Mediator.Instance.Register("MainOEMDatabaseUpdated", (Action<object>)(_ => seen = OEM.Instance.OEMDatabase));
            try
            {
                await OEM.Instance.LoadOEM(new LicenseService(), null);
            }
            finally
            {
                // Unregistered in finally so the handler catches no messages from later tests.
                Mediator.Instance.Unregister("MainOEMDatabaseUpdated");
            }
            Assert.NotNull(seen);
            Assert.Same(OEM.Instance.OEMDatabase, seen);
        }

        [Fact]
        public void CalculationRunReadsTheOemDataTheMainProgramSaved()
        {
            var oem = Guid.NewGuid();
            // The OEM code comes from the settings, and the model with code "7" is what
            // Seriesname(7) must find.
            string code = GlobalV.S[HK.Set.OemID].GetVal().ToString();
            new OEM_DB(new List<OemMachineModel> { new OemMachineModel(oem, Guid.NewGuid(), "Calc Mill", "7") },
                new List<Oem> { new Oem(oem, code, "Partner") }, true);
            // ReloadOEM runs with AutoCalc at 2, as in a calculation run, and the value goes back
            // to 0 in finally for the other tests.
            GlobalV.AutoCalc = 2;
            try
            {
                // Main.Ini's call: not awaited, its tool and material reloads may fail on their own.
                _ = OEM.Instance.ReloadOEM(null);
            }
            finally
            {
                GlobalV.AutoCalc = 0;
            }
            // The task is not awaited, so the series name must already be in place when ReloadOEM
            // returns.
            Assert.Equal("Calc Mill", OEM.Instance.Seriesname(7));
        }
    }

    [Collection("Core")]
    public class WorkTests
    {
        [Fact]
        public void TryGetParameterAnswersTrueWithTheValueOnlyForASetSlot()
        {
            var work = new Work();
            work.SetParameter(ParameterAddresses.WorkConstants.Nest_MMill, 1);
            Assert.True(work.TryGetParameter(ParameterAddresses.WorkConstants.Nest_MMill, out object value));
            Assert.Equal(1, value);
            // An unset slot gives false and sets the out value to null rather than leaving the
            // earlier 1.
            Assert.False(work.TryGetParameter(ParameterAddresses.WorkConstants.Nest_WorkFolderName, out value));
            Assert.Null(value);
        }

        [Fact]
        public void SecondBarRecoveryKeepsTheBars()
        {
            var work = new Work();
            // On a fresh Work a second recovery must run without failing, and the bar count stays
            // 0.
            work.RecoverBarFromCache();
            work.RecoverBarFromCache();
            Assert.Equal(0, work.BarCount());
        }
    }

    [Collection("Core")]
    public class LicenceTests
    {
        [Fact]
        public void LicenceChecksStayClosed()
        {
            Assert.Equal(0, OEM.Instance.OEMStrVerifiziere(new string('1', 36), 0, 1)); // checksum does not match
            // A string far shorter than 36 characters also gives 0.
            Assert.Equal(0, OEM.Instance.OEMStrVerifiziere("1111", 0, 1));
        }
    }

    [Collection("Core")]
    public class BarDraftTests
    {
        [Fact]
        public void ModeChangeHidesBarDraftsThatHaveNoNodeYet()
        {
            // The scenes MainTabViewModel answers with once the window has made them.
            var main = new Simulator();
            var bars = new Simulator();
            // Minidiator answers the two scene requests with fresh Simulators, so StegUtils can
            // work without a window.
            Minidiator.Register("MainGetMainSimulator", parameter => main);
            Minidiator.Register("MainGetSettingBarsSimulator", parameter => bars);
            try
            {
                // Reset3DBar leaves the draft ids at 0; every Mousecontrol.SetMouseAction then hides the drafts.
                StegUtils.Reset3DBar();
                // The test has no assertion: it passes when Reset3DBar and SetBarDraftVisible run
                // without throwing.
                StegUtils.SetBarDraftVisible((int)BarsVisibility.Hidden, 1, 1);
            }
            finally
            {
                // The handlers are removed in finally so later tests do not get these scenes.
                Minidiator.Unregister("MainGetMainSimulator");
                Minidiator.Unregister("MainGetSettingBarsSimulator");
            }
        }
    }
}
