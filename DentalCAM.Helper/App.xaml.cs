using System;
using System.Linq;
using System.Windows;
using DentalCAM.Factories;
using DentalCAM.Utils;
using DentalCAM.ViewModels;
using DentalCAM.ViewModels.Module;
using DentalCAM.Views.Dialogs.NewUI;

namespace DentalCAM.Helper
{
    /// <summary>
    /// The main program's start. With -autoCalc:&lt;dir&gt; -autoCalcID:&lt;n&gt; (the arguments
    /// ToolPathCalculationModule.StartCalculation gives its child process) it runs the tool-path
    /// calculation of that job folder with GlobalV.AutoCalc = n and shows no window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Set before anything can open a dialog (Main.Ini may). Main is qualified: App has its own Main().
            MessageWindowLogic.messageWindowFactory = new MessageWindowFactory();
            STLSelectionWindowLogic.STLSelectionWindowFactory = new STLSelectionWindowFactory();
            NewBlankWindowLogic.newBlankWindowFactory = new NewBlankWindowFactory();

            string calcDir = Argument(e.Args, "-autoCalc:");
            ApplicationInfo.InTPC = calcDir != null;
            ApplicationInfo.IsAlreadyRunning = ViewModels.Module.Main.IsAlreadyRunning();
            if (calcDir != null)
            {
                // 2 makes Main.Ini read the job folder's Set.pdt and StartCalculation compute here.
                GlobalV.AutoCalc = Convert.ToByte(Argument(e.Args, "-autoCalcID:"));
            }

            // The saved language is in Set.pdt, which EarlyIni reads.
            Localization.Language.LoadTranslationFile();
            ViewModels.Module.Main.EarlyIni();
            Localization.Language.SelectLanguage(GlobalV.S[(int)ParameterAddresses.HK.Set.Language].GetIntVal());

            var licenseService = new LicenseService();
            var machineStore = new RegisteredMachineStore();
            machineStore.DeserializeRegisteredMachines();
            ViewModels.Module.Main.Ini(licenseService, machineStore, calcDir);

            // Made before the window: an object initializer runs after the constructor, and the
            // window's panels read MainTabViewModel.Instance and STLEditViewModel.Instance there.
            // The calculation child needs it too: it answers the main simulator and the hidden window's state.
            var mainViewModel = new MainTabViewModel(licenseService, machineStore);
            // The title (Constants.Appl) and the multi-scaling panels, from the settings and OEM data Ini loaded.
            Winstyle.IniWinStyle();

            if (calcDir != null)
            {
                // The same licence check the main window runs on load.
                try
                {
                    ViewModels.Module.Main.CheckLicenses();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error during app loading." + Environment.NewLine + ex.ToString(), Constants.Appl, MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(-1);
                }
                // The blank is loaded into the main simulator's 3D world; no window shows it.
                mainViewModel.InitializeSimulators();
                ToolPathCalculationModule.WaitForCalculation();
                // Ends the process itself unless an external UI or a debugger is present.
                ToolPathCalculationModule.StartCalculation(calcDir, licenseService);
                Shutdown();
                return;
            }

            MainWindow = new MainWindow { DataContext = mainViewModel };
            MainWindow.Show();
        }

        private static string Argument(string[] args, string name)
        {
            return args.FirstOrDefault(arg => arg.StartsWith(name, StringComparison.OrdinalIgnoreCase))?.Substring(name.Length);
        }
    }
}
