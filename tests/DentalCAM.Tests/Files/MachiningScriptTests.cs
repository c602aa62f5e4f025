/*
 * Writes calculation scripts through MWtemplate.CreateHeader and CreateCircel into a temporary
 * Script.xml, then reads the file back as XML to check the values in the cycle. Step fills every
 * slot of a machining step, and DemoMachineWithBlank registers a series-9 demo machine with a
 * code-7 disc nested on it. WriteScript sets the series setting to 9 only while writing, and in a
 * finally block it restores the series and the OEM id, even when the write fails. Tests that
 * change more shared state (premill flags, culture, material strategy) restore it in finally
 * blocks of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using ObdaRa.DTOs;
using Xunit;
using FbMW = DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW;
using HK = DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using Material = DentalCAM.ViewModels.Module.Material;

namespace DentalCAM.Tests.Files
{
    [Collection("Core")]
    public class MachiningScriptTests
    {
        /// <summary>A machining step as its record file gives it: every slot set, 0 unless given.</summary>
        private static FB Step(params (short Slot, object Value)[] values)
        {
            var step = new FB();
            // Every slot from 1 to FbMW.NumP gets 0 first; the listed values then overwrite their
            // slots, so a slot listed twice keeps the later value.
            for (short slot = 1; slot <= FbMW.NumP; slot++)
                step.SetParameter(slot, new object[] { 0 });
            foreach (var (slot, value) in values)
                step.SetParameter(slot, new[] { value });
            return step;
        }

        /// <summary>The demo OEM's "Demo 5X" (series 9) with a zirconia disc on it; gives the OEM the settings had before.</summary>
        private static string DemoMachineWithBlank()
        {
            Input.Materials();
            Guid oem = Guid.NewGuid();
            string oemBefore = OEM.Instance.OemGuid;
            // Registers one machine model, "Demo 5X" of series 9, under a new guid, tied to the
            // OEM id held in the settings. The previous OemGuid is returned so WriteScript can
            // restore it.
            OEM.Instance.UpdateOEM(new List<OemMachineModel> { new OemMachineModel(oem, Guid.NewGuid(), "Demo 5X", "9") },
                new List<Oem> { new Oem(oem, GlobalV.S[HK.Set.OemID].GetVal().ToString(), "Demo") }, false);
            // MachineType matches the model name registered above.
            var blank = new Blank { MachineType = "Demo 5X" };
            blank.Shapes.Add(new Blank.Shape { MaterialID = 7, BlankHeight = 14 });
            Nesting.SetBlank(blank);
            return oemBefore;
        }

        /// <summary>A sphere tool of the given diameter on a 3 mm shaft.</summary>
        private static Tool SphereTool(double diameter)
        {
            var tool = new Tool();
            tool.SetParameter(HK.T.D, diameter);
            // Type 1 comes out as tool type "Sphere" in the script.
            tool.SetParameter(HK.T.Typ, 1);
            tool.SetParameter(HK.T.lS, 12);
            tool.SetParameter(HK.T.DShaft, 3);
            tool.SetParameter(HK.T.LCuttingEdge, 4);
            tool.SetParameter(HK.T.LCollet, 20);
            tool.SetParameter(HK.T.ConeStart, 0);
            return tool;
        }

        /// <summary>
        /// Writes a script of the header and the one cycle CreateCircel makes of the step with the tool, on machine
        /// series 9, and gives its root. Afterwards the series is set back and the OEM set to oemBefore.
        /// </summary>
        private static XElement WriteScript(FB step, Tool tool, string oemBefore, Work work = null)
        {
            work ??= new Work();
            // These are locals for CreateCircel's ref parameters; their values after the call are
            // not checked.
            float rze = 10, zMin = -6, zMax = 5;
            short wnr = 1, run = 1;
            MW_DataGen.BarMarker[] bars = null;

            string script = Input.Folder() + "\\Script.xml";
            // The old series value is kept as an object and written back in the finally block.
            object series = GlobalV.S[HK.Set.Series].GetVal();
            GlobalV.S[HK.Set.Series].SetValue(9);
            try
            {
                using (XMLStreamWriter writer = IOStreamHelper.CreateXMLWriter(script))
                {
                    MWtemplate.CreateHeader(writer);
                    // CreateCircel returns 1 once it has written the cycle.
                    Assert.Equal(1, MWtemplate.CreateCircel(writer, ref step, ref tool, ref work, ref rze, ref wnr, ref bars, ref run, ref zMin, ref zMax));
                    // Closes the root element that CreateHeader opens, so the file loads as XML.
                    writer.WriteLine(MWtemplate.AddTab(0) + "</script>");
                }
            }
            finally
            {
                GlobalV.S[HK.Set.Series].SetValue(series);
                OEM.Instance.OemGuid = oemBefore;
            }
            return XDocument.Load(script).Root;
        }

        [Fact]
        public void HeaderAndConstantZCycleMakeAnXmlScriptWithTheGivenValues()
        {
            string oemBefore = DemoMachineWithBlank();

            FB step = Step((FbMW.X_Typ, 16), (FbMW.X_Number, "Z16"), (FbMW.X_FBName, "R16_0"), (FbMW.X_Angle, 1), (FbMW.X_VS, 1500),
                (FbMW.X_SpindleSpeed, 42000), (FbMW.X_PathSpacing, 0.1), (FbMW.X_CutTol, 0.01), (FbMW.X_GougheTol, 0.03), (FbMW.X_ContourOffset, 0.05), (FbMW.X_WZGStation, 5));
            XElement root = WriteScript(step, SphereTool(1.0), oemBefore);

            Assert.Equal("script", root.Name);
            // Series 9 selects this machine definition path.
            Assert.Equal("..\\Machines\\taltetra5ax\\taltetra5ax.xml", (string)root.Element("machdef"));
            XElement cycle = root.Element("cycle");
            Assert.Equal("Z16", (string)cycle.Attribute("name"));
            Assert.Equal("1500", (string)cycle.Element("rates").Element("feed"));
            Assert.Equal("42000", (string)cycle.Element("spindle_speed"));
            Assert.Equal(("Sphere", "1"), ((string)cycle.Element("tool").Element("type"), (string)cycle.Element("tool").Element("diameter")));
            Assert.Equal("0.01", (string)cycle.Element("cut_tolerance"));
            // The machine's protective volume (series 9 of the OEM list) is checked against.
            Assert.Contains("sv1", cycle.Elements("gouge_check").Elements("check_surf").Select(e => (string)e));
            Assert.Equal("true", (string)cycle.Element("machining_direction").Attribute("reverse"));
        }

        [Fact]
        public void PreFabRoughCycleWritesPlungeAndRetractWithAPointInAnyCulture()
        {
            string oemBefore = DemoMachineWithBlank();

            FB step = Step((FbMW.X_Typ, 17), (FbMW.X_Number, "P17"), (FbMW.X_FBName, "R17_0"), (FbMW.X_VS, 1501),
                (FbMW.X_PathSpacing, 0.5), (FbMW.X_Deliver, 0.3), (FbMW.X_CutTol, 0.01), (FbMW.X_GougheTol, 0.03), (FbMW.X_WZGStation, 5));
            Tool tool = SphereTool(2.0);
            Mill.PremillFlag[] premillBefore = Mill.mGS.PreMillM;
            // Two premill levels at Z 5 and Z 2 in slots 1 and 2; slot 0 is left unused. The flags
            // are restored in the finally block.
            Mill.mGS.PreMillM = new Mill.PremillFlag[3];
            Mill.mGS.PreMillM[1].Zstart = 5;
            Mill.mGS.PreMillM[2].Zstart = 2;

            CultureInfo cultureBefore = CultureInfo.CurrentCulture;
            // Under de-DE, the default formatting of 750.5 uses a comma, so this culture tests
            // that the script writer ignores it.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            XElement root;
            try
            {
                root = WriteScript(step, tool, oemBefore);
            }
            finally
            {
                CultureInfo.CurrentCulture = cultureBefore;
                Mill.mGS.PreMillM = premillBefore;
            }

            // The outside calculation program reads every number with a decimal point, whatever the culture.
            XElement cycle = root.Element("cycle");
            Assert.Equal("P17_01", (string)cycle.Attribute("name"));
            // Worked from feed 1501: plunge is half of it (750.5) and retract is twice it (3002).
            Assert.Equal(("750.5", "3002"), ((string)cycle.Element("rates").Element("plunge"), (string)cycle.Element("rates").Element("retract")));
        }

        [Theory]
        [InlineData(30)] // undercut roughing
        [InlineData(0)] // roughing
        public void RoughingOfAFrontToothCavityInAGrindingMaterialIsAClosedCycle(int type)
        {
            string oemBefore = DemoMachineWithBlank();
            // Changes code 7 in the loaded list to disc grinding. The finally block reloads the
            // material file to undo this.
            Material.GetMaterials().Single(m => m.camMaterialCode == "7").strategyType = ParameterAddresses.CAMStrategyType.DiscGrinding;
            var work = new Work();
            work.SetIsFrontToothCavity(1, 1);

            FB step = Step((FbMW.X_Typ, type), (FbMW.X_Number, "U30"), (FbMW.X_FBName, "R30_0"), (FbMW.X_VS, 1200));
            XElement root;
            try
            {
                root = WriteScript(step, SphereTool(1.0), oemBefore, work);
            }
            finally
            {
                Input.Materials();
            }

            // The cycle ends after its rates; the script's end follows it.
            XElement cycle = Assert.Single(root.Elements("cycle"));
            Assert.Equal("1200", (string)cycle.Element("rates").Element("feed"));
            Assert.Null(cycle.Element("tool"));
        }
    }
}
