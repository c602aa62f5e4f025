/*
 * Backs one STL entry in a list of works. Toggling the entry expands or collapses it, and every
 * set of STLSelectionVisibility sends the entry's machining options to the properties panel
 * through Mediator messages and recolors the entry's mesh edges in the simulator. Quality appears
 * as three star styles, filled up to MachiningQuality. Locking a work copies WS.stl to Lock.stl in
 * the work's folder and rewrites that copy with the workpiece transformation applied; unlocking
 * deletes it.
 */
using MeldeRix.CNCSim;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using DentalCAM.ViewModels.Module;
using System.IO;
using DentalCAM.Utils;
using MeldeRix;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// ViewModel for the STLFileSelection view. Defines the data model and implements basic GUI-related behavior (e.g. execution of commands).
    /// </summary>
    public class STLFileSelectionViewModel : STLFileViewModelBase
    {
        #region ATTRIBUTES

        /// <summary>
        /// Set only through STLSelectionVisibility, whose setter also redraws the selection and the
        /// panel.
        /// </summary>
        private Visibility _STLSelectionVisibility;
        private bool _isSTLSelected;
        private List<string> _cavitiesList;
        private List<string> _drillingsList;
        /// <summary>
        /// Compared against star positions 0 to 2: 0 fills one star, 2 or more fills all three, and
        /// a negative value fills none.
        /// </summary>
        private int _machiningQuality;
        private bool _isExpanded;
        private bool _isAddLabelActivated;
        private List<string> _machiningStrategyTypeList;
        private string _selectedMachiningStrategyType;
        private bool _isUseRecommendedSettingsActivated;
        private bool _isCalculateCarvingActivated;
        private bool _isCalculateDrillingActivated;
        /// <summary>
        /// Holds the name written by OnLockStatusChanged, either "Lock" or "LockOpenVariant".
        /// </summary>
        private string _lockKind;

        #endregion


        #region PROPERTIES

        // Getter / Setter for Property STLSelectionVisibility
        public Visibility STLSelectionVisibility
        {
            get { return _STLSelectionVisibility; }
            set
            {
                // The field is stored before STLFileSelectionVisualUpdate runs, because that
                // method reads STLSelectionVisibility and must see the new value. Both steps run
                // even when the value has not changed.
                _STLSelectionVisibility = value;
                STLFileSelectionVisualUpdate();
                OnPropertyChanged("STLSelectionVisibility");
            }
        }


        // Getter / Setter for Property isSTLSelected
        public bool IsSTLSelected
        {
            get { return _isSTLSelected; }
            set
            {
                _isSTLSelected = value;
                OnPropertyChanged("IsSTLSelected");
            }
        }


        // Getter / Setter for Property CavitiesList
        public List<string> CavitiesList
        {
            get { return _cavitiesList; }
            set
            {
                _cavitiesList = value; OnPropertyChanged("CavitiesList");
            }
        }


        // Getter / Setter for Property DrillingsList
        public List<string> DrillingsList
        {
            get { return _drillingsList; }
            set
            {
                _drillingsList = value; OnPropertyChanged("DrillingsList");
            }
        }


        // Getter / Setter for Property MachiningQuality
        public int MachiningQuality
        {
            get { return _machiningQuality; }
            // Instead of raising OnPropertyChanged, the setter sends the recomputed star styles
            // through UpdateQualityButtonStyles.
            set { _machiningQuality = value; UpdateQualityButtonStyles(); }
        }


        // Getter / Setter for Property IsExpanded
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }


        // Getter / Setter for Property isAddLabelActivated
        public bool IsAddLabelActivated
        {
            get { return _isAddLabelActivated; }
            set
            {
                _isAddLabelActivated = value;
                OnPropertyChanged("IsAddLabelActivated");
            }
        }


        // Getter / Setter for Property MachiningStrategyTypeList
        public List<string> MachiningStrategyTypeList
        {
            get { return _machiningStrategyTypeList; }
            set
            {
                _machiningStrategyTypeList = value;
                OnPropertyChanged("MachiningStrategyTypeList");
            }
        }


        // Getter / Setter for Property SelectedMachiningStrategyType
        public string SelectedMachiningStrategyType
        {
            get { return _selectedMachiningStrategyType; }
            set
            {
                _selectedMachiningStrategyType = value;
                OnPropertyChanged("SelectedMachiningStrategyType");
            }
        }


        // Getter / Setter for Property IsUseRecommendedSettingsActivated
        public bool IsUseRecommendedSettingsActivated
        {
            get { return _isUseRecommendedSettingsActivated; }
            set
            {
                _isUseRecommendedSettingsActivated = value;
                OnPropertyChanged("IsUseRecommendedSettingsActivated");
            }
        }

        // Getter / Setter for Property IsCalculateCarvingActivated
        public bool IsCalculateCarvingActivated
        {
            get { return _isCalculateCarvingActivated; }
            set { _isCalculateCarvingActivated = value; OnPropertyChanged("IsCalculateCarvingActivated"); }
        }

        // Getter / Setter for Property IsCalculateDrillingActivated
        public bool IsCalculateDrillingActivated
        {
            get { return _isCalculateDrillingActivated; }
            set { _isCalculateDrillingActivated = value; OnPropertyChanged("IsCalculateDrillingActivated"); }
        }

        // Getter / Setter for Property LockKind
        public string LockKind
        {
            get { return _lockKind; }
            set { _lockKind = value; OnPropertyChanged("LockKind"); }
        }
        #endregion

        #region COMMANDS

        public DelegateCommand STLFileSelectionChangedCommand { get; private set; }
        public DelegateCommand LockSTLCommand { get; private set; }

        #endregion


        #region CONSTRUCTORS
        public STLFileSelectionViewModel() : base(false)
        {
            // The lists start out empty rather than null.
            CavitiesList = new List<string>();
            DrillingsList = new List<string>();

            STLFileSelectionChangedCommand = new DelegateCommand(
              parameter => { OnSTLSelectionFileChanged(); }
            );

            // The command parameter is a zero-based work index. Convert.ToInt16 turns a null
            // parameter into 0 and throws on text that is not a number.
            LockSTLCommand = new DelegateCommand(parameter => { OnLockStatusChanged(Convert.ToInt16(parameter)); });
        }
        #endregion


        #region HELPER
        public void UpdateQualityButtonStyles()
        {
            // One style entry per star, three in all.
            var styles = new List<string>(new string[3] { "", "", "" });
            for (int i = 0; i < 3; i++)
            {
                // With MachiningQuality = 1, the styles come out as Star, Star, StarOutline.
                if (i <= MachiningQuality)
                    styles[i] = ("Star");
                else
                    styles[i] = ("StarOutline");
            }
            Mediator.Instance.Send("PropertiesQualityButtonStylesUpdated", styles);
        }

        private void OnSTLSelectionFileChanged()
        {
            // Visibility.Hidden matches neither branch, so in that state the toggle does nothing.
            if (STLSelectionVisibility == Visibility.Visible)
                STLSelectionVisibility = Visibility.Collapsed;
            else if (STLSelectionVisibility == Visibility.Collapsed)
            {
                STLSelectionVisibility = Visibility.Visible;
            }
        }

        private void OnLockStatusChanged(short index)
        {
            // The work is requested as index + 1, so a parameter of 0 asks SendWork for work 1.
            Work actualWork = GlobalV.Mp.SendWork((short)(index + 1));
            var pfad = Nesting.GetWFolname(actualWork);

            if (actualWork.IsLocked)
            {
                // File.Delete does not throw when Lock.stl is missing. IsLocked is cleared only
                // after the delete, so a failing delete leaves the lock state unchanged.
                File.Delete(pfad + "\\Lock.stl");
                LockKind = "LockOpenVariant";
                actualWork.IsLocked = false;
            }
            else
            {
                float[,] mMatrixWorkpiece = null;
                // The workpiece transformation matrix is filled in through the ref argument.
                actualWork.SendTransMatrix(ref mMatrixWorkpiece, 0, 0, false);

                // File.Copy without overwrite throws if Lock.stl already exists. In that case
                // LockKind and IsLocked stay unchanged.
                File.Copy(pfad + "\\WS.stl", pfad + "\\Lock.stl");

                tdFe[] olddLst;
                ColoredMeshf olddMesh;

                MW_DataGen.ReadSTL(pfad + "\\Lock.stl", out olddLst, out olddMesh, false);
                // The matrix is applied in place to entries from index 1 upward. Entry 0 keeps the
                // values that were read.
                for (int i = 1; i < olddLst.Length; i++)
                {
                    World3D.Instance.TransDfe3D(ref olddLst[i], ref mMatrixWorkpiece);
                }

                // Lock.stl is overwritten, so it ends up holding the WS.stl geometry in
                // transformed coordinates while WS.stl itself is left untouched.
                MW_DataGen.SaveFieldInFile(ref olddLst, pfad + "\\Lock.stl", false);

                LockKind = "Lock";
                actualWork.IsLocked = true;
            }
        }

        private void STLFileSelectionVisualUpdate()
        {
            // Without a main simulator the method stops early, so no star styles, panel updates or
            // edge colors are sent.
            var sim = Mediator.Instance.Send("MainGetMainSimulator", null) as Simulator;
            if (sim == null)
            {
                return;
            }

            // The star styles are sent again on every visibility change.
            UpdateQualityButtonStyles();

            int selectionColor;
            float selectionShadow;
            // An expanded entry gets blue edges (43, 116, 226) with shadow 3; a collapsed one gets
            // black edges with shadow 1.
            if (STLSelectionVisibility == Visibility.Visible)
            {
                var color = Color.FromArgb(43, 116, 226);
                selectionColor = color.ToArgb();
                selectionShadow = 3f;
            }
            else
            {
                selectionColor = Color.Black.ToArgb();
                selectionShadow = 1f;
            }

            if (STLSelectionVisibility == Visibility.Visible)
            {
                // update properties
                Mediator.Instance.Send("PropertiesUpdateIsAddLabelActivated", IsAddLabelActivated);
                // These messages go only while the entry is expanded, so the properties panel
                // shows this entry's settings. The strategy name is converted to an index before
                // it is sent.
                Mediator.Instance.Send("PropertiesUpdateSelectedMachiningStrategyIndex", FP.GetIndicationIndexFromName(SelectedMachiningStrategyType));
                Mediator.Instance.Send("PropertiesUpdateIsUseRecommendedSettingsActivated", IsUseRecommendedSettingsActivated);
                Mediator.Instance.Send("PropertiesUpdateIsCalculateCarvingActivated", IsCalculateCarvingActivated);
                Mediator.Instance.Send("PropertiesUpdateIsCalculateDrillingActivated", IsCalculateDrillingActivated);
                Mediator.Instance.Send("PropertiesUpdateToolViewModels", null);
            }

            short graphObj;
            // WorkBlank is drawn when a blank exists and MaterialIsPreFabAb returns 1 for the
            // material from GetMaterialID(-1, true); in every other case WorkSpace is drawn.
            if (Nesting.GetBlank() != null && Module.Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1)
            {
                graphObj = World3D.Instance.Typ3D.WorkBlank;
            }
            else
            {
                graphObj = World3D.Instance.Typ3D.WorkSpace;
            }

            // ID must be two words with a number second; for example, "Work 3" gives mesh index 3.
            // An ID without a space throws IndexOutOfRangeException, and a second word that is not
            // a number throws FormatException.
            short zielIndex = Convert.ToInt16(ID.Split(' ')[1]);
            // Recolors the edges of the mesh at zielIndex with the color and shadow chosen above.
            World3D.Instance.ChangeEdgesForSelectedMesh(sim, selectionColor, graphObj, selectionShadow, zielIndex, 0);
        }
        #endregion
    }
}
