/*
 * Builds the data for the job summary dialog from the current nesting blank: the blank ID, the job
 * number or range, and the machine type. When every non-deleted shape shares one material, it also
 * fills in that material's name, size, height, color, scaling and layering. All values are
 * computed once in the constructor, and only the report checkbox changes afterwards. The checkbox
 * is read from the ShowReport setting in GlobalV.S, and each of the close, confirm and report
 * commands writes it back, so the choice is kept however the dialog ends.
 */
using System;
using System.Linq;
using System.Windows;
using DentalCAM.ViewModels.Module;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
    public class JobSummaryWindowViewModel : ViewModelBase
    {
        private string _blankID;

        private string _material;

        private string _height;

        private string _size;

        private string _color;

        private string _scaling;

        private string _multiLayer;

        private string _jobID;

        private string _machineType;

        private bool _isCreateJobReportActivated;

        private string _imageSource;

        private Visibility _materialDetailVisibility;

        private bool _isBlockHolder;

        public string BlankID
        {
            get
            {
                return _blankID;
            }
            set
            {
                _blankID = value;
                OnPropertyChanged("BlankID");
            }
        }

        public string Material
        {
            get
            {
                return _material;
            }
            set
            {
                _material = value;
                OnPropertyChanged("Material");
            }
        }

        public string Height
        {
            get
            {
                return _height;
            }
            set
            {
                _height = value;
                OnPropertyChanged("Height");
            }
        }

        public string Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
                OnPropertyChanged("Size");
            }
        }

        public string Color
        {
            get
            {
                return _color;
            }
            set
            {
                _color = value;
                OnPropertyChanged("Color");
            }
        }

        public string Scaling
        {
            get
            {
                return _scaling;
            }
            set
            {
                _scaling = value;
                OnPropertyChanged("Scaling");
            }
        }

        public string MultiLayer
        {
            get
            {
                return _multiLayer;
            }
            set
            {
                _multiLayer = value;
                OnPropertyChanged("MultiLayer");
            }
        }

        public string JobID
        {
            get
            {
                return _jobID;
            }
            set
            {
                _jobID = value;
                OnPropertyChanged("JobID");
            }
        }

        public string MachineType
        {
            get
            {
                return _machineType;
            }
            set
            {
                _machineType = value;
                OnPropertyChanged("MachineType");
            }
        }

        public bool IsCreateJobReportActivated
        {
            get
            {
                return _isCreateJobReportActivated;
            }
            set
            {
                _isCreateJobReportActivated = value;
                OnPropertyChanged("IsCreateJobReportActivated");
            }
        }

        public string ImageSource
        {
            get
            {
                return _imageSource;
            }
            set
            {
                _imageSource = value;
                OnPropertyChanged("ImageSource");
            }
        }

        public Visibility MaterialDetailVisibility
        {
            get
            {
                return _materialDetailVisibility;
            }
            set
            {
                _materialDetailVisibility = value;
                OnPropertyChanged("MaterialDetailVisibility");
            }
        }

        public bool IsBlockHolder
        {
            get
            {
                return _isBlockHolder;
            }
            set
            {
                _isBlockHolder = value;
                OnPropertyChanged("IsBlockHolder");
            }
        }

        public DelegateCommand CloseButtonPressedCommand
        {
            get;
            private set;
        }

        public DelegateCommand ConfirmButtonPressedCommand
        {
            get;
            private set;
        }

        public DelegateCommand ReportClickCommand
        {
            get;
            private set;
        }

        public JobSummaryWindowViewModel(string mustCncDir)
        {
            Blank blank = Nesting.GetBlank();
            BlankID = blank.ID.ToString();
            // Deleted shapes are dropped before any field is read; if no shapes are left, the
            // later shapes[0] lookups throw ArgumentOutOfRangeException.
            var shapes = blank.GetShapes().Where((DentalCAM.ViewModels.Module.Blank.Shape shape) => !shape.IsDeleted).ToList();
            bool hasDistinctMaterials = BlankViewModel.CheckBlankContainsDistinctMaterials(blank);
            // With distinct materials the text is the localized "various" string; otherwise the
            // first shape's material ID is turned into an index and then into a name, which stands
            // for all shapes.
            Material = ((!hasDistinctMaterials) ? Module.Material.GetMaterialName(Module.Material.GetMaterialIndex(shapes[0].MaterialID, -1)) : Tx.T("Blank.MaterialVarious"));
            MachineType = blank.MachineType;
            // Any nonzero stored value checks the report box.
            IsCreateJobReportActivated = Convert.ToBoolean(GlobalV.S[(int)ParameterAddresses.HK.Set.ShowReport].GetVal());
            JobID = CalculateJobId(blank, hasDistinctMaterials, mustCncDir);
            // The holder type is read from the first shape even when the materials differ.
            ParameterAddresses.CAMMaterialHolderType? materialHolderType = Module.Material.GetMaterialHolderType(shapes[0].MaterialID);
            IsBlockHolder = materialHolderType == ParameterAddresses.CAMMaterialHolderType.BlockHolder;
            // In the multi-material case the detail block is collapsed, and Size, Height, Color,
            // Scaling and MultiLayer stay unset.
            MaterialDetailVisibility = ((!hasDistinctMaterials) ? Visibility.Visible : Visibility.Collapsed);
            if (!hasDistinctMaterials)
            {
                // Each of these checks compares shapes 2..n with shape 1, so a single shape never
                // counts as varying.
                bool sizeVaries = shapes.Count > 1 && shapes.Skip(1).Any((DentalCAM.ViewModels.Module.Blank.Shape shape) => shape.Diameter != shapes[0].Diameter);
                Size = (sizeVaries ? Tx.T("Blank.SizeVarious") : shapes[0].Diameter);
                bool heightVaries = shapes.Count > 1 && shapes.Skip(1).Any((DentalCAM.ViewModels.Module.Blank.Shape shape) => shape.BlankHeight != shapes[0].BlankHeight);
                // A varying height uses the same "Blank.SizeVarious" text as Size; otherwise a
                // height of 18 shows as "18 mm".
                Height = (heightVaries ? Tx.T("Blank.SizeVarious") : (shapes[0].BlankHeight.ToString() + " mm"));
                bool colorVaries = shapes.Count > 1 && shapes.Skip(1).Any((DentalCAM.ViewModels.Module.Blank.Shape shape) => shape.Color != shapes[0].Color);
                Color = (colorVaries ? Tx.T("Blank.ColorVarious") : shapes[0].Color);
                // Scalings are compared on their first three components, so the shapes count as
                // varying if any axis differs from the first shape.
                if (shapes.Count > 1 && shapes.Skip(1).Any((DentalCAM.ViewModels.Module.Blank.Shape shape) => shape.Scalings[0] != shapes[0].Scalings[0] || shape.Scalings[1] != shapes[0].Scalings[1] || shape.Scalings[2] != shapes[0].Scalings[2]))
                {
                    Scaling = Tx.T("Blank.ScalingVarious");
                }
                else
                {
                    bool isMultiScaling = shapes[0].IsMultiScaling;
                    // Multi-scaling shows every component with four decimals joined by two spaces,
                    // e.g. "1.0250  1.0250  1.0300"; otherwise only the first component is shown,
                    // e.g. "1.0250". Formatting follows the current culture.
                    Scaling = (isMultiScaling ? string.Join("  ", shapes[0].Scalings.Select((float scaling) => scaling.ToString("F4"))) : shapes[0].Scalings[0].ToString("F4"));
                }
                // More than one colored layer counts as multilayer.
                MultiLayer = ((shapes[0].NumberOfColoredLayers > 1) ? Tx.T("Blank.Multilayer.True") : Tx.T("Blank.Multilayer.False"));
            }
            // Points at the top-view picture in the nesting folder.
            ImageSource = Nesting.GetFolderName() + "\\JobPictureTopView.png";
            CloseButtonPressedCommand = new DelegateCommand(delegate (object parameter)
            {
                // The parameter is cast with as, so a parameter that is not a Window arrives as
                // null and the handler throws on it.
                OnCloseButtonPressed(parameter as Window);
            }, null);
            ConfirmButtonPressedCommand = new DelegateCommand(delegate (object parameter)
            {
                OnConfirmButtonPressed(parameter as Window);
            }, null);
            ReportClickCommand = new DelegateCommand(delegate
            {
                // Writes the checkbox state right away, 1 for checked and 0 for unchecked.
                GlobalV.S[(int)ParameterAddresses.HK.Set.ShowReport].SetValue(Convert.ToByte(IsCreateJobReportActivated), 0);
            }, null);
        }

        /// <summary>
        /// The job number is the name of the last folder in CalculatedJobsFoldersAbsolute with its
        /// first four characters removed. For a multi-material job with no mustCncDir it becomes a
        /// range with one job per block material ID: a name "xxxx000120" with 3 IDs gives 120 + 3 -
        /// 1 = 122, so the result is "000120 - 000122". The start keeps its original digits while
        /// the end is padded to six, and a non-numeric suffix makes Convert.ToInt32 throw.
        /// </summary>
        protected string CalculateJobId(Blank blank, bool isMultiJob, string mustCncDir)
        {
            if (isMultiJob && string.IsNullOrEmpty(mustCncDir))
            {
                int blockMaterialIDs = Nesting.GetBlockMaterialIDs(false).Count;
                string firstJobNumber = new System.IO.DirectoryInfo(blank.CalculatedJobsFoldersAbsolute.Last()).Name.Substring(4);
                int lastJobNumber = Convert.ToInt32(firstJobNumber) + blockMaterialIDs - 1;
                string value = lastJobNumber.ToString("D6");
                return firstJobNumber + " - " + value;
            }
            return new System.IO.DirectoryInfo(blank.CalculatedJobsFoldersAbsolute.Last()).Name.Substring(4);
        }

        protected void OnCloseButtonPressed(Window window)
        {
            // The setting is saved before closing, so the checkbox choice is kept even when the
            // dialog is cancelled.
            GlobalV.S[(int)ParameterAddresses.HK.Set.ShowReport].SetValue(Convert.ToByte(IsCreateJobReportActivated), 0);
            // Setting DialogResult requires the window to have been opened with ShowDialog;
            // otherwise WPF throws InvalidOperationException.
            window.DialogResult = false;
            window.Close();
        }

        protected void OnConfirmButtonPressed(Window window)
        {
            GlobalV.S[(int)ParameterAddresses.HK.Set.ShowReport].SetValue(Convert.ToByte(IsCreateJobReportActivated), 0);
            window.DialogResult = true;
            window.Close();
        }
    }
}
