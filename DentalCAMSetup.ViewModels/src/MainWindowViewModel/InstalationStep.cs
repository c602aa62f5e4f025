/*
 * Base of a singly linked chain of installation steps. Each step does its own work and then runs
 * its successor. If either fails, the step reverts itself on the way back, so a failure unwinds
 * the chain in reverse order. A static counter numbers the steps as they are constructed, and that
 * number drives the progress value.
 */
using DentalCAMSetup.Utils.Modules;

namespace DentalCAMSetup.ViewModels.MainWindowViewModel
{
    abstract class InstalationStep
    {
        public static int NUMBER_OF_STEPS;
        /// <summary>
        /// Construction order number. The wizard builds the last step first, so that step gets 1
        /// and the step executed first gets the highest number.
        /// </summary>
        private int testId;
        protected MainWindowViewModel mainWindowViewModel;
        private InstalationStep nextStep;

        public InstalationStep(MainWindowViewModel vm, InstalationStep nextStep)
        {
            NUMBER_OF_STEPS++;
            this.testId = NUMBER_OF_STEPS;
            this.mainWindowViewModel = vm;
            this.nextStep = nextStep;
        }

        public bool executeStep()
        {
            var currentStep = step();
            bool nextStepExecuted = true;

            if (currentStep)
            {
                this.mainWindowViewModel.InstalationProgress = getProgressValue();
                nextStepExecuted = this.nextStep?.executeStep() ?? true;
            }
            else
            {
                modLog.LogMessage("Abort installation.");
            }

            if (!currentStep || !nextStepExecuted)
            {
                revertStep();
                // After a revert the bar is set to this step's own value, so it falls step by step
                // as the chain unwinds.
                this.mainWindowViewModel.InstalationProgress = getProgressValue();
                return false;
            }
            return true;
        }

        private int getProgressValue()
        {
            // Uses integer division. With 8 steps, 100/8 = 12, so the first step run (id 8)
            // reports 12 and the last (id 1) reports 8*12 = 96, never exactly 100.
            return 100 / NUMBER_OF_STEPS * (NUMBER_OF_STEPS - this.testId + 1);
        }

        protected abstract bool step();

        protected virtual void revertStep()
        {

        }
    }
}
