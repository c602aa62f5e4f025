/*
 * Holds the bindable state for one STL entry in a residual-material display and forwards its two
 * commands to the ResidualMaterialJobDisplayerViewModel given to the constructor. Each property
 * setter stores the value and then raises OnPropertyChanged with the property's own name. The
 * setters do not compare against the old value, so assigning the same value again still notifies.
 * Extension is a plain field and raises nothing. The owning view model is reached only through the
 * command closures; the class keeps no other reference to it.
 */
using System.Collections.Generic;

namespace DentalCAM.ViewModels
{
    public class STLResidualMaterialSelectionViewModel : ViewModelBase
    {
        private DisplayedSTL _displaySTL;
        public DisplayedSTL DisplaySTL
        {
            get
            {
                return _displaySTL;
            }
            set
            {
                _displaySTL = value;
                OnPropertyChanged("DisplaySTL");
            }
        }
        private List<DisplayedSTL> _ftSTL;
        /// <summary>
        /// Replacing the list notifies bindings. Adding to or removing from the List&lt;T&gt;
        /// itself raises no change event, so a view bound here refreshes only when the list is
        /// reassigned.
        /// </summary>
        public List<DisplayedSTL> FtSTL
        {
            get
            {
                return _ftSTL;
            }
            set
            {
                _ftSTL = value;
                OnPropertyChanged("FtSTL");
            }
        }
        /// <summary>
        /// This is a public field rather than a property, so writes to it or to its elements reach
        /// no binding.
        /// </summary>
        public float[] Extension;

        private DisplayedSTL _workspaces;
        public DisplayedSTL Workspace
        {
            get
            {
                return _workspaces;
            }
            set
            {
                _workspaces = value;
                OnPropertyChanged("Workspace");
            }
        }

        private DisplayedSTL _deadAreas;
        public DisplayedSTL DeadArea
        {
            get
            {
                return _deadAreas;
            }
            set
            {
                _deadAreas = value;
                OnPropertyChanged("DeadArea");
            }
        }

        private string _stl;
        public string STL
        {
            get
            {
                return _stl;
            }
            set
            {
                _stl = value;
                OnPropertyChanged("STL");
            }
        }

        private string _fullSTLName;
        public string FullSTLName
        {
            get
            {
                return _fullSTLName;
            }
            set
            {
                _fullSTLName = value;
                OnPropertyChanged("FullSTLName");
            }
        }

        private string _stlImage;
        public string STLImage
        {
            get
            {
                return _stlImage;
            }
            set
            {
                _stlImage = value;
                OnPropertyChanged("STLImage");
            }
        }

        private bool _compareWithOriginal;
        public bool CompareWithOriginal
        {
            get
            {
                return _compareWithOriginal;
            }
            set
            {
                _compareWithOriginal = value;
                OnPropertyChanged("CompareWithOriginal");
            }
        }

        private bool _compareWithOriginalEnabled;
        public bool CompareWithOriginalEnabled
        {
            get
            {
                return _compareWithOriginalEnabled;
            }
            set
            {
                _compareWithOriginalEnabled = value;
                OnPropertyChanged("CompareWithOriginalEnabled");
            }
        }
        private bool _displayOnlyStl;
        public bool DisplayOnlyStl{
            get{
                return _displayOnlyStl;
            }
            set{
                _displayOnlyStl = value;
                OnPropertyChanged("DisplayOnlyStl");
            }
        }
        private int _workIndex;
        public int WorkIndex
        {
            get
            {
                return _workIndex;
            }
            set
            {
                _workIndex = value;
                OnPropertyChanged("WorkIndex");
            }
        }

        public DelegateCommand RemainingMaterialCompareCommand { get;  private set; }
        public DelegateCommand DisplayOnlyThisStlCommand { get; private set; }
        /// <summary>
        /// The parent view model handles both commands, and the command parameter from the view is
        /// passed through unchanged.
        /// </summary>
        public STLResidualMaterialSelectionViewModel(ResidualMaterialJobDisplayerViewModel residualVM)
        {
            this.RemainingMaterialCompareCommand = new DelegateCommand((parameter) =>
            {
                residualVM.RemainingMaterialComparePressed(parameter);
            });
            this.DisplayOnlyThisStlCommand = new DelegateCommand((parameter) =>
            {
                // This command always passes true as the second argument to
                // DisplayOnlyThisStlPressed.
                residualVM.DisplayOnlyThisStlPressed(parameter, true);
            });
            // Compare starts enabled. Because it is set through the property, the change
            // notification also fires during construction.
            this.CompareWithOriginalEnabled = true;
            // Starts with an empty list so readers of FtSTL do not meet null before a caller
            // assigns one.
            this.FtSTL = new List<DisplayedSTL>();
        }
    }
}
