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
    }
}
