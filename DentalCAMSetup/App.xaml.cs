using System.Windows;
using DentalCAM.Localization;
using DentalCAMSetup.Utils.Factories;
using SetupViewModel = DentalCAMSetup.ViewModels.MainWindowViewModel.MainWindowViewModel;

namespace DentalCAMSetup
{
    /// <summary>
    /// The setup's start: once the window has loaded, the view model runs the whole install from
    /// the command line and ends the process.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Language.LoadTranslationFile();
            MessageWindowFactoryInstance.SetInstance(new MessageWindowFactory());

            var viewModel = new SetupViewModel();
            var window = new MainWindow { DataContext = viewModel };
            window.Loaded += (sender, args) => viewModel.OnLoadedCommand.Execute(null);
            MainWindow = window;
            window.Show();
        }
    }
}
