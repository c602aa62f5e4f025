using System;
using System.IO;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using Xunit;
using HK = DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using Language = DentalCAM.Localization.Language;

namespace DentalCAM.Tests.Helper
{
    [Collection("Core")]
    public class StartTests
    {
        /// <summary>
        /// The App's start up to the licence refusal, without the pieces that need WPF (EarlyIni's and
        /// Ini's error paths name MessageBox, the window needs a dispatcher).
        /// </summary>
        [Fact]
        public void StartsInTheSavedLanguageAndEndsAtTheLicenceRefusal()
        {
            File.WriteAllLines(ApplicationInfo.UserDataPath + "\\Set.pdt", new[] { "P" + HK.Set.Language + "=4000" });

            Language.LoadTranslationFile();
            ParameterAddresses.SetHK();
            Main.ReadParameters();
            GlobalV.Mp = new MP();
            Language.SelectLanguage(GlobalV.S[HK.Set.Language].GetIntVal());
            var licenseService = new LicenseService();
            var machineStore = new RegisteredMachineStore();
            machineStore.DeserializeRegisteredMachines();

            Assert.Equal("fr-FR", Language.GetCurrentLanguage().CultureName);
            Assert.Throws<Exception>(Main.CheckLicenses);
        }

        /// <summary>
        /// Report.DoReport opens Report.xls beside the program and writes no report without it. The
        /// program's output folder is this one's, bin/&lt;configuration&gt;/&lt;framework&gt;, under DentalCAM.Helper.
        /// </summary>
        [Fact]
        public void TheReportTemplateLiesBesideTheProgram()
        {
            string tests = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".."));
            string program = Path.Combine(tests, "..", "..", "DentalCAM.Helper", Path.GetRelativePath(tests, AppContext.BaseDirectory));

            byte[] template = File.ReadAllBytes(Path.Combine(program, "Report.xls"));
            Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, template[..8]); // a compound file, as .xls are
        }
    }
}
