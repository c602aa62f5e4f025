/*
 * Tracks import progress for the view: the total and imported object counts, a clamped fraction, a
 * localized progress text, and which check phase is running. The counts and phase change only
 * through Minidiator messages registered in the constructor, so they follow whatever the blank and
 * import code sends. Whenever either count changes, the derived percentage and text properties are
 * also announced as changed, so their bindings refresh with it.
 */
using System;
using DentalCAM.Localization;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels
{
    public class ImportTabViewModel : ViewModelBase
    {
        public enum ImportStep
        {
            Other,
            DrillCheck,
            CavityCheck
        }

        private ImportStep _currentStep;

        private int _objectsCount;

        private int _importedObjectsCount;

        public ImportStep CurrentStep
        {
            get
            {
                return _currentStep;
            }
            set
            {
                _currentStep = value;
                OnPropertyChanged("CurrentStep");
            }
        }

        public int ObjectsCount
        {
            get
            {
                return _objectsCount;
            }
            set
            {
                _objectsCount = value;
                OnProgressChanged();
                OnPropertyChanged("ObjectsCount");
            }
        }

        public int ImportedObjectsCount
        {
            get
            {
                return _importedObjectsCount;
            }
            set
            {
                _importedObjectsCount = value;
                OnProgressChanged();
                OnPropertyChanged("ImportedObjectsCount");
            }
        }

        public double ImportedObjectsPercentage
        {
            get
            {
                // With no objects the fraction is 0 instead of dividing by zero, which for doubles
                // would give NaN or infinity.
                if (ObjectsCount == 0)
                {
                    return 0.0;
                }

                // Clamped to 1.0, so 5 imported out of 4 still shows as full.
                return Math.Min((double)ImportedObjectsCount / (double)ObjectsCount, 1.0);
            }
        }

        /// <summary>
        /// The percentage is truncated, not rounded: 2 of 3 gives 0.666..., shown as 66.
        /// </summary>
        public string ProgressBarText => Language.FormatString("ImportTab.ProgressBarText", ImportedObjectsCount.ToString(), ObjectsCount.ToString(), ((int)(ImportedObjectsPercentage * 100.0)).ToString());

        public ImportTabViewModel()
        {
            Minidiator.Register("BlankViewModel.OnObjectsCountChanged", delegate (object parameter)
            {
                ObjectsCount = Convert.ToInt32(parameter);
                // A new total starts a new run: the new total is stored first, then the imported
                // count returns to 0 and the phase to Other.
                ResetProgress();
            });
            Minidiator.Register("BlankViewModel.OnImportedObjectsCountChanged", delegate (object parameter)
            {
                ImportedObjectsCount = Convert.ToInt32(parameter);
            });
            Minidiator.Register("Wimport.OnCheckingCavities", delegate
            {
                CurrentStep = ImportStep.CavityCheck;
            });
            Minidiator.Register("Wimport.OnCheckedCavities", delegate
            {
                CurrentStep = ImportStep.Other;
            });
            Minidiator.Register("Wimport.OnCheckingDrills", delegate
            {
                CurrentStep = ImportStep.DrillCheck;
            });
            Minidiator.Register("Wimport.OnCheckedDrills", delegate
            {
                CurrentStep = ImportStep.Other;
            });
        }

        private void ResetProgress()
        {
            ImportedObjectsCount = 0;
            CurrentStep = ImportStep.Other;
        }

        private void OnProgressChanged()
        {
            OnPropertyChanged("ImportedObjectsPercentage");
            OnPropertyChanged("ProgressBarText");
        }
    }
}
