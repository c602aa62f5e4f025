/*
 * Takes up a slot in the installation chain without doing any work; it always succeeds and adds
 * one progress increment.
 */
using System.Windows;
using DentalCAMSetup.Utils.Modules;

namespace DentalCAMSetup.ViewModels.MainWindowViewModel
{
    class ShowInfoStep : InstalationStep
    {
        public ShowInfoStep(MainWindowViewModel vm, InstalationStep nextStep) : base(vm, nextStep)
        {

        }

        protected override bool step()
        {

            return true;
        }
    }
}
