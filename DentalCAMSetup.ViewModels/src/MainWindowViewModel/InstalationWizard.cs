/*
 * Builds the installation chain back to front, because each step needs its successor when it is
 * constructed. It then runs the chain from its head in this order: close running copies, show
 * info, uninstall other versions, copy files, create shortcuts, write settings, install
 * dependencies, finalize. The process exits with code 0 when every step succeeded, and with 1 when
 * a step failed and the chain was reverted.
 */
using System;
using DentalCAMSetup.Utils;
using DentalCAMSetup.Utils.Modules;

namespace DentalCAMSetup.ViewModels.MainWindowViewModel
{
    static class InstalationWizard
    {
        public static void StartProcess(MainWindowViewModel mainWindowViewModel)
        {
            InstalationStep finalizingStep = new FinalizingStep(mainWindowViewModel, null);
            InstalationStep resolveDependenciesStep = new ResolveDependenciesStep(mainWindowViewModel, finalizingStep);
            InstalationStep createSettingsStep = new CreateSettingsStep(mainWindowViewModel, resolveDependenciesStep);
            InstalationStep createShortcutsStep = new CreateShortcutsStep(mainWindowViewModel, createSettingsStep);
            InstalationStep copyFileStep = new CopyFileStep(mainWindowViewModel, createShortcutsStep);
            InstalationStep uninstallOtherVersionsStep = new UninstallOtherVersionsStep(mainWindowViewModel, copyFileStep);
            InstalationStep showInfoStep = new ShowInfoStep(mainWindowViewModel, uninstallOtherVersionsStep);
            InstalationStep closeDentalCamStep = new CloseDentalCamStep(mainWindowViewModel, showInfoStep);

            bool res = closeDentalCamStep.executeStep();
            Environment.Exit(res ? 0 : 1);
        }
    }
}
