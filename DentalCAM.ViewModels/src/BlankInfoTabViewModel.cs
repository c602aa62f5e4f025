/*
 * Backs a tab that shows one blank's details, its calculated jobs and a 3D residual-material view,
 * and lets the user open the blank in nesting, delete it or go back. Other components reach it
 * through named Minidiator messages registered in the constructor. The main one is
 * BlankInfoUpdateBlankInformation: it rebuilds the simulator, reloads the job list from the
 * blank's calculated-jobs folder and then expands one job. Selecting a job runs
 * OnJobSelectionChanged, which refreshes the blank fields through UpdateBlankInfo and loads that
 * job into the residual-material tab. Selecting an STL, from the list or by clicking the 3D view,
 * runs OnSTLSelectionChanged, which fills the per-work fields and the tool list. These methods
 * share and overwrite the selected job index, the 1-based STLID and the current _blank, and most
 * UI effects go out as Mediator messages that carry the residual-material tab as their target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DentalCAM.ViewModels.Module;
using DentalCAM.Utils;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Visualization;
using System.Windows.Input;
using System.Windows.Threading;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
    public class BlankInfoTabViewModel : ViewModelBase
    {
        #region VARIABLES/PROPERTIES

        #region Auto-Properties

        /// <summary>
        /// Current blank. It is set on every update message and then overwritten by UpdateBlankInfo
        /// with the selected job's blank, so nesting, delete, machine type and back navigation act
        /// on whichever blank was shown last.
        /// </summary>
        private Blank _blank;

        /// <summary>
        /// Index of the job last handled by OnJobSelectionChanged, or -1 for none.
        /// OnJobSelectionChanged reloads only when SelectedIndex differs from this value, so it is
        /// reset to -1 for each new blank to force the first selection to load.
        /// </summary>
        private int _previouslySelectedJobIndex;

        /// <summary>
        /// Set through the BlankInfoTab.SetPreviousView message. GoToPreviousView goes to the blank
        /// archive for 1, to the job queue for 2, and does nothing for any other value.
        /// </summary>
        protected int PreviousView
        {
            get; set;
        }

        /// <summary>
        ///     Holds the ID of the Blank e.g. 01_Layers1_Graphite_S7
        /// </summary>
        private string _blankID;

        public string BlankID
        {
            get { return _blankID; }
            set
            {
                _blankID = value;
                OnPropertyChanged(nameof(BlankID));
            }
        }

        /// <summary>
        ///     Holds the CreationTime of the Blank
        /// </summary>
        private DateTime _creationTime;

        public DateTime CreationTime
        {
            get
            {
                return _creationTime;
            }

            set
            {
                if (_creationTime != value)
                {
                    _creationTime = value;

                    OnPropertyChanged(nameof(CreationTime));
                }
            }
        }

        /// <summary>
        ///     Holds the Blank type
        /// </summary>
        private string _materialType;

        public string MaterialType
        {
            get { return _materialType; }
            set
            {
                _materialType = value;
                OnPropertyChanged(nameof(MaterialType));
            }
        }

        private string _color;

        public string Color
        {
            get { return _color; }
            set
            {
                _color = value;
                OnPropertyChanged(nameof(Color));
            }
        }

        private int _numberOfColoredLayers;

        public int NumberOfColoredLayers
        {
            get { return _numberOfColoredLayers; }
            set
            {
                _numberOfColoredLayers = value;
                OnPropertyChanged(nameof(NumberOfColoredLayers));
            }
        }

        private string _scaling;

        public string Scaling
        {
            get { return _scaling; }
            set
            {
                _scaling = value;
                OnPropertyChanged(nameof(Scaling));
            }
        }

        private string _diameter;

        public string Diameter
        {
            get { return _diameter; }
            set
            {
                _diameter = value;
                OnPropertyChanged(nameof(Diameter));
            }
        }

        private string _height;

        public string Height
        {
            get { return _height; }
            set
            {
                _height = value;
                OnPropertyChanged(nameof(Height));
            }
        }

        /// <summary>
        ///     Lot number of the blank
        /// </summary>
        private string _lotNumber;

        public string LotNumber
        {
            get
            {
                return _lotNumber;
            }
            set
            {
                _lotNumber = value;
                OnPropertyChanged(nameof(LotNumber));
            }
        }

        /// <summary>
        ///     Notes of the blank
        /// </summary>
        private string _blankNote;

        public string BlankNote
        {
            get
            {
                return _blankNote;
            }
            set
            {
                _blankNote = value;
                OnPropertyChanged(nameof(BlankNote));
            }
        }

        private bool _isViewerEnabled;

        public bool IsViewerEnabled
        {
            get
            {
                return _isViewerEnabled;
            }
            set
            {
                _isViewerEnabled = value;
                OnPropertyChanged(nameof(IsViewerEnabled));
            }
        }

        private int _selectedIndex;

        /// <summary>
        /// Index into Jobs of the selected job, starting at -1. Whenever Jobs is not empty, several
        /// methods read Jobs[SelectedIndex], so it must then stay within 0..Jobs.Count-1.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                return _selectedIndex;
            }
            set
            {
                _selectedIndex = value;
                OnPropertyChanged(nameof(SelectedIndex));
            }
        }

        /// <summary>
        ///     Holds the ID of the STL of which the Details are displayed
        /// </summary>
        private int _STLID;

        /// <summary>
        /// 1-based number of the shown work (WorkID + 1), or -1 when none is shown. Callers pass
        /// STLID - 1 back as a 0-based work index, so -1 becomes -2 and is treated as no selection.
        /// </summary>
        public int STLID
        {
            get
            {
                return _STLID;
            }
            set
            {
                _STLID = value;
                OnPropertyChanged(nameof(STLID));
            }
        }

        /// <summary>
        ///     Holds the Job id
        /// </summary>
        private string _jobID;

        public string JobID
        {
            get
            {
                return _jobID;
            }
            set
            {
                _jobID = value;
                OnPropertyChanged(nameof(JobID));
            }
        }

        private bool _isIonJobOptionChecked;

        public bool IsIonJobOptionChecked
        {
            get
            {
                return _isIonJobOptionChecked;
            }
            set
            {
                _isIonJobOptionChecked = value;
                OnPropertyChanged(nameof(IsIonJobOptionChecked));
            }
        }

        private bool _isWetJobOptionChecked;

        public bool IsWetJobOptionChecked
        {
            get
            {
                return _isWetJobOptionChecked;
            }
            set
            {
                _isWetJobOptionChecked = value;
                OnPropertyChanged(nameof(IsWetJobOptionChecked));
            }
        }

        private Visibility _ionJobVisibility;

        public Visibility IonJobVisibility
        {
            get
            {
                return _ionJobVisibility;
            }
            set
            {
                _ionJobVisibility = value;
                OnPropertyChanged(nameof(IonJobVisibility));
            }
        }

        private Visibility _wetJobVisibility;

        public Visibility WetJobVisibility
        {
            get
            {
                return _wetJobVisibility;
            }
            set
            {
                _wetJobVisibility = value;
                OnPropertyChanged(nameof(WetJobVisibility));
            }
        }

        /// <summary>
        ///     Holds the Visibility of all the STL details
        /// </summary>
        private Visibility _STLDetailsVisibility;

        /// <summary>
        /// Keeps SelectSTLVisibility opposite to this value: Visible collapses the select-STL
        /// prompt, while Collapsed or Hidden shows it. Set this property rather than
        /// SelectSTLVisibility so the two stay paired.
        /// </summary>
        public Visibility STLDetailsVisibility
        {
            get
            {
                return _STLDetailsVisibility;
            }
            set
            {
                _STLDetailsVisibility = value;

                if (_STLDetailsVisibility == Visibility.Visible)
                {
                    SelectSTLVisibility = Visibility.Collapsed;
                }
                else
                {
                    SelectSTLVisibility = Visibility.Visible;
                }

                OnPropertyChanged(nameof(STLDetailsVisibility));
            }
        }

        private Visibility _selectSTLVisibility;

        public Visibility SelectSTLVisibility
        {
            get
            {
                return _selectSTLVisibility;
            }
            set
            {
                _selectSTLVisibility = value;
                OnPropertyChanged(nameof(SelectSTLVisibility));
            }
        }

        /// <summary>
        /// Starts enabled until the first blank decides its state in OnUpdateBlankInformation.
        /// </summary>
        private bool _goToNestingButtonEnabled = true;

        public bool GoToNestingButtonEnabled
        {
            get
            {
                return _goToNestingButtonEnabled;
            }
            set
            {
                _goToNestingButtonEnabled = value;
                OnPropertyChanged(nameof(GoToNestingButtonEnabled));
            }
        }

        private string _machineType;

        public string MachineType
        {
            get
            {
                return _machineType;
            }
            set
            {
                _machineType = value;
                OnPropertyChanged(nameof(MachineType));
            }
        }

        private string _label;

        public string Label
        {
            get
            {
                return _label;
            }
            set
            {
                _label = value;
                OnPropertyChanged(nameof(Label));
            }
        }

        private string _STLHeight;

        public string STLHeight
        {
            get
            {
                return _STLHeight;
            }
            set
            {
                _STLHeight = value;
                OnPropertyChanged(nameof(STLHeight));
            }
        }

        private string _STLColor;

        public string STLColor
        {
            get
            {
                return _STLColor;
            }
            set
            {
                _STLColor = value;
                OnPropertyChanged(nameof(STLColor));
            }
        }

        private List<object> _qualityButtonKinds;

        /// <summary>
        /// Three icon objects from GetPackIcon, one per quality star. OnSTLSelectionChanged
        /// rebuilds them for each shown work.
        /// </summary>
        public List<object> QualityButtonKinds
        {
            get
            {
                return _qualityButtonKinds;
            }
            set
            {
                _qualityButtonKinds = value;
                OnPropertyChanged(nameof(QualityButtonKinds));
            }
        }

        /// <summary>
        ///     Holds what kind of Indication the STL should have e.g. Gear
        /// </summary>
        private string _machiningIndication;

        public string MachiningIndication
        {
            get
            {
                return _machiningIndication;
            }
            set
            {
                _machiningIndication = value;
                OnPropertyChanged(nameof(MachiningIndication));
            }
        }

        private bool _STLCalculateCarvingsStatus;

        public bool STLCalculateCarvingsStatus
        {
            get
            {
                return _STLCalculateCarvingsStatus;
            }
            set
            {
                _STLCalculateCarvingsStatus = value;
                OnPropertyChanged(nameof(STLCalculateCarvingsStatus));
            }
        }

        private bool _STLCalculateDrillingsStatus;

        public bool STLCalculateDrillingsStatus
        {
            get
            {
                return _STLCalculateDrillingsStatus;
            }
            set
            {
                _STLCalculateDrillingsStatus = value;
                OnPropertyChanged(nameof(STLCalculateDrillingsStatus));
            }
        }

        /// <summary>
        ///     Holds the tools for the STLs listed in the Job tabs
        /// </summary>
        private List<ToolViewModel> _workTools;

        /// <summary>
        /// Tools of the currently shown work. OnSTLSelectionChanged clears and refills them, then
        /// replaces the list with a sorted copy.
        /// </summary>
        public List<ToolViewModel> WorkTools
        {
            get
            {
                return _workTools;
            }
            set
            {
                _workTools = value;
                OnPropertyChanged(nameof(WorkTools));
            }
        }

        /// <summary>
        ///     Holds the currently selected tab in BlankInfo
        /// </summary>
        private int _tabIndex;

        public int TabIndex
        {
            get
            {
                return _tabIndex;
            }
            set
            {
                _tabIndex = value;
                OnPropertyChanged(nameof(TabIndex));
            }
        }

        /// <summary>
        ///     Holds the current jobs of the job-list
        /// </summary>
        private List<BlankInfoJobViewModel> _jobs;

        /// <summary>
        /// Replaced with a new list rather than only added to. List&lt;T&gt; raises no change
        /// notifications, so only the setter tells bindings that the contents changed.
        /// </summary>
        public List<BlankInfoJobViewModel> Jobs
        {
            get
            {
                return _jobs;
            }
            set
            {
                _jobs = value;
                OnPropertyChanged(nameof(Jobs));
            }
        }

        /// <summary>
        ///     Holds the Simulator for the blank view (creates a 3D blank)
        /// </summary>
        private MachineTreeViewModel _blankInfoVisualizerViewModel;

        public MachineTreeViewModel BlankInfoVisualizerViewModel
        {
            get
            {
                return _blankInfoVisualizerViewModel;
            }
            set
            {
                _blankInfoVisualizerViewModel = value;
                OnPropertyChanged(nameof(BlankInfoVisualizerViewModel));
            }
        }

        /// <summary>
        /// InitializeVisualizers replaces this with a fresh instance on every blank load, disposing
        /// the old one first. Other components read it through BlankInfoGetBlankInfoSimulator.
        /// </summary>
        public Simulator BlankInfoSimulator
        {
            get; private set;
        }

        /// <summary>
        /// Not created in this class. Whatever is assigned from outside is handed to the
        /// residual-material tab, used for hit tests and camera setup, and disposed as a
        /// SceneViewer by the BlankInfoDisposeVisualizer message.
        /// </summary>
        public SimulatorVisualizer BlankInfoVisualizer
        {
            get; set;
        }

        private bool _isHolderEnabled;

        public bool IsHolderEnabled
        {
            get
            {
                return _isHolderEnabled;
            }
            set
            {
                _isHolderEnabled = value;
                OnPropertyChanged(nameof(IsHolderEnabled));
            }
        }

        private bool _isBlankEnabled;

        public bool IsBlankEnabled
        {
            get
            {
                return _isBlankEnabled;
            }
            set
            {
                _isBlankEnabled = value;
                OnPropertyChanged(nameof(IsBlankEnabled));
            }
        }

        private bool _areLayersEnabled;

        public bool AreLayersEnabled
        {
            get
            {
                return _areLayersEnabled;
            }
            set
            {
                _areLayersEnabled = value;
                OnPropertyChanged(nameof(AreLayersEnabled));
            }
        }

        private bool _isWorkSpaceEnabled;

        public bool IsWorkSpaceEnabled
        {
            get
            {
                return _isWorkSpaceEnabled;
            }
            set
            {
                _isWorkSpaceEnabled = value;
                OnPropertyChanged(nameof(IsWorkSpaceEnabled));
            }
        }

        private List<ResidualMaterialColorViewModel> _residualMaterialColors;

        /// <summary>
        /// Legend entries for the residual-material colors, filled once in the constructor.
        /// </summary>
        public List<ResidualMaterialColorViewModel> ResidualMaterialColors
        {
            get { return _residualMaterialColors; }
            set
            {
                _residualMaterialColors = value;
                OnPropertyChanged(nameof(ResidualMaterialColors));
            }
        }

        /// <summary>
        /// Results from the residual-material tab, keyed by job index (or by SelectedIndex when
        /// there are no jobs) and handed back when the same job is shown again. It is cleared for
        /// every new blank because the indexes then refer to a different job list.
        /// </summary>
        private Dictionary<int, ResidualMaterialDisplayerResult> residualDisplayerCache;

        /// <summary>
        /// Passed as the first argument of every ResidualMaterial… message, so the receiver acts on
        /// this tab's displayer.
        /// </summary>
        private readonly FrameworkElement residualMaterialTab;
        #endregion Auto-Properties

        #region Commands

        /// <summary>
        ///     Holds the Command, wich calls when you switch between job-preview elements
        /// </summary>
        public DelegateCommand JobSelectionChangedCommand { get; private set; }

        /// <summary>
        ///     Holds the Command, which calls when you delete an entry in the job-preview
        /// </summary>
        public DelegateCommand DeleteButtonPressedCommand { get; private set; }

        /// <summary>
        ///     Holds the Command, which calls when you load a Job(in Nesting)
        /// </summary>
        public DelegateCommand GoToNestingCommand { get; private set; }

        /// <summary>
        ///     Holds the Command, which calls when you press the back button (to Archive)
        /// </summary>
        public DelegateCommand GoToPreviousViewCommand { get; private set; }

        /// <summary>
        ///     Holds the Command, which calls when you select a STL in the Blank Visualizer
        /// </summary>
        public DelegateCommand SimulatorVisualizerSTLPressedCommand { get; private set; }
        #endregion Commands

        #endregion VARIABLES/PROPERTIES

        #region CONSTRUCTORS

        /// <summary>
        ///     Initializes the BlankInfoViewModel.
        /// </summary>
        public BlankInfoTabViewModel(FrameworkElement residualMaterialTab)
        {
            // The payload is either an object[] of { Blank, job index } or a bare Blank. The index
            // is parsed from its string form; a bare Blank uses -1, which expands the last job.
            Minidiator.Register("BlankInfoUpdateBlankInformation", parameter =>
            {
                if (parameter is object[] data)
                {
                    OnUpdateBlankInformation(data[0] as Blank, int.Parse(data[1].ToString()));
                }
                else
                {
                    OnUpdateBlankInformation(parameter as Blank, -1);
                }
            });

            // These handlers return current values; the simulator and blank they return are
            // replaced whenever a new blank is loaded.
            Minidiator.Register("BlankInfoGetBlankInfoVisualizer", parameter =>
            {
                return BlankInfoVisualizer;
            });

            Minidiator.Register("BlankInfoGetBlankInfoSimulator", parameter =>
            {
                return BlankInfoSimulator;
            });

            Minidiator.Register("BlankInfoIsViewerEnabledUpdated", parameter =>
            {
                // Sets IsViewerEnabled from the payload and returns the new value.
                return IsViewerEnabled = Convert.ToBoolean(parameter);
            });

            Minidiator.Register("BlankInfoGetBlank", parameter =>
            {
                return _blank;
            });

            Minidiator.Register("BlankInfoSTLSelectionChanged", parameter =>
            {
                // The payload is a 0-based work index. BlankInfoJobViewModel's STL command sends a
                // message of this name.
                OnSTLSelectionChanged(Convert.ToInt32(parameter));
            });

            // DisposeVisualizer ignores the payload.
            Minidiator.Register("BlankInfoDisposeVisualizer", DisposeVisualizer);

            Minidiator.Register("JobExpanderExpandedCommand", parameter =>
            {
                // The payload must be a BlankInfoJobViewModel, because OnJobExpanderExpanded casts
                // it directly.
                OnJobExpanderExpanded(parameter);
            });

            Minidiator.Register("BlankInfoTab.SetPreviousView", parameter =>
            {
                return PreviousView = Convert.ToInt32(parameter);
            });

            JobSelectionChangedCommand = new DelegateCommand(parameter => OnJobSelectionChanged());
            DeleteButtonPressedCommand = new DelegateCommand(parameter => OnDeleteButtonPressed());
            // GoToNesting is awaited inside an async lambda, so the command returns to its caller
            // before loading finishes.
            GoToNestingCommand = new DelegateCommand(async parameter => { await GoToNesting(); });
            GoToPreviousViewCommand = new DelegateCommand(delegate { GoToPreviousView(); });
            SimulatorVisualizerSTLPressedCommand = new DelegateCommand(parameter => OnVisualizerPressed(parameter));

            SelectedIndex = -1;

            Jobs = new List<BlankInfoJobViewModel>();
            // Going through the setter also makes SelectSTLVisibility start as Visible.
            STLDetailsVisibility = Visibility.Collapsed;

            WorkTools = new List<ToolViewModel>();
            this.residualMaterialTab = residualMaterialTab;
            _previouslySelectedJobIndex = -1;
            residualDisplayerCache = new Dictionary<int, ResidualMaterialDisplayerResult>();
            ResidualMaterialColors = new List<ResidualMaterialColorViewModel>();

            // Builds nine legend entries for i = 1..9. Each pairs the color from GetColForDev(i +
            // 1, 10) with GetDeviation(i) in millimetres; for example, the first entry uses
            // GetColForDev(2, 10) and GetDeviation(1).
            for (short i = 1; i <= 9; i++)
            {
                ResidualMaterialColors.Add(new ResidualMaterialColorViewModel(ResidualMaterialColorDisplayer.GetColForDev((short)(i + 1), 10), Format.GAS(DentalCAM.ViewModels.Module.ColorfulSTL.GetDeviation(i), 2) + " mm"));
            }
        }
        #endregion CONSTRUCTORS

        #region METHODS

        #region EVENTS

        /// <summary>
        /// First checks that the blank's machine type is available, then offers to cancel a pending
        /// queue calculation, then loads the blank into nesting. The loading flag is set first and
        /// cleared in finally, so every early return and every failure ends the loading state.
        /// </summary>
        private async Task GoToNesting()
        {
            try
            {
                Mediator.Instance.Send("SetIsWindowLoading", true);
                MainTabViewModel.Instance.DisableWorkflowSteps();

                List<string> machineTypeList = (List<string>)Mediator.Instance.Send("MainTabGetAvailableMachineTypeList", null);

                string tmpfn = "";
                // If the blank's machine type is missing from the list returned by
                // MainTabGetAvailableMachineTypeList, an error dialog is shown and nothing is
                // loaded.
                if (!machineTypeList.Contains(_blank.MachineType))
                {
                    MessageWindowLogic.OpenDialog(Language.GEx("Missing machine type", _blank.MachineType, _blank.MachineType), (short)MessageWindowLogic.Style.Error, ref tmpfn);
                    return;
                }

                var isBlankInCalculationQueue = Convert.ToBoolean(Mediator.Instance.Send("MainIsBlankInCalculationQueue", _blankID));

                // A blank still in the calculation queue is loaded only after the user confirms.
                // Its calculation is cancelled before loading, and a declined dialog leaves the
                // queue untouched.
                if (isBlankInCalculationQueue)
                {
                    var result = MessageWindowLogic.OpenDialog(Tx.T("Job calculation queue"), (short)MessageWindowLogic.Style.YesNo, ref tmpfn);

                    if (result != MessageWindowLogic.ResultConfirmed)
                        return;

                    Mediator.Instance.Send("MainCancelBlankCalculation", _blankID);

                    await LoadBlankIntoNesting();
                }
                else
                {
                    await LoadBlankIntoNesting();
                }
            }
            catch (Exception)
            {
                // Exceptions stop here and are not rethrown; finally clears the flag as well.
                Mediator.Instance.Send("SetIsWindowLoading", false);
            }
            finally
            {
                Mediator.Instance.Send("SetIsWindowLoading", false);
            }
        }

        /// <summary>
        /// Stores the blank's series index in the global parameter, then asks
        /// LoadBlankFromBlankInfoCommand to load the blank. Only when that reports true does it
        /// switch the side tab to 0 and the top tab to 4, set the series again, broadcast the
        /// machine series and mark the blank as in use.
        /// </summary>
        private async Task LoadBlankIntoNesting()
        {
            GlobalV.S[(int)ParameterAddresses.HK.Set.Series].SetValue(DentalCAM.ViewModels.Module.OEM.Instance.GetSeriesIndex(_blank.MachineType), 0);
            GlobalV.S[(int)ParameterAddresses.HK.Set.Series].SetValue(DentalCAM.ViewModels.Module.OEM.Instance.GetSeriesIndex(_blank.MachineType), 0);

            if (Convert.ToBoolean(await Minidiator.SendTask("LoadBlankFromBlankInfoCommand", _blank)))
            {
                MainTabViewModel.Instance.MainSideTabSelectedIndex = 0;

                Mediator.Instance.Send("MainTopTabControlSelectedIndexUpdated", 4);
                GlobalV.S[(int)ParameterAddresses.HK.Set.Series].SetValue(DentalCAM.ViewModels.Module.OEM.Instance.GetSeriesIndex(_blank.MachineType), 0);
                MainTabViewModel.SendMachineSeries(_blank.MachineType);
                _blank.IsBeingUsed = true;
            }
        }

        /// <summary>
        /// Copies one blank's display fields into the bound properties and returns the shape it
        /// used. When jobs exist and the selected job's blank is Block material, the active shape
        /// is shown. Otherwise the first shape not flagged deleted is shown, so the blank needs at
        /// least one such shape or First throws.
        /// </summary>
        private void UpdateBlankInfo(Blank blank, out Blank.Shape shape)
        {
            BlankID = blank.ID;

            // Reads Jobs[SelectedIndex] whenever Jobs is not empty, which is why callers set
            // SelectedIndex before calling.
            if (Jobs?.Count > 0 && Material.GetMaterialShape(Jobs[SelectedIndex].Job.Blank.GetMaterialID()) == ParameterAddresses.CAMMaterialShape.Block)
            {
                shape = blank.GetShape(blank.ActiveShapeIndex);
            }
            else
            {
                shape = blank.GetShapes().First(aShape => !aShape.IsDeleted);
            }

            CreationTime = blank.CreationTime;

            // A Block blank holding several distinct materials shows one shared text instead of a
            // single material name.
            if (Material.GetMaterialShape(shape.MaterialID) == ParameterAddresses.CAMMaterialShape.Block &&
                BlankViewModel.CheckBlankContainsDistinctMaterials(blank))
                MaterialType = Tx.T("Blank.MaterialVarious");
            else
                MaterialType = Material.GetMaterialName(Material.GetMaterialIndex(shape.MaterialID));

            Color = shape.Color;
            NumberOfColoredLayers = shape.NumberOfColoredLayers;

            // Holds the first scaling value; multi-scaling blanks append the second and third,
            // separated by spaces. OnSTLSelectionChanged later parses the first six characters of
            // this string as the divisor for the STL height.
            Scaling = Format.GAS(shape.Scalings[0], OEM.Instance.OEM_AnzDecScal());
            if (shape.IsMultiScaling)
            {
                Scaling += " " + Format.GAS(shape.Scalings[1], OEM.Instance.OEM_AnzDecScal()) + " " + Format.GAS(shape.Scalings[2], OEM.Instance.OEM_AnzDecScal());
            }

            Diameter = shape.Diameter;
            Height = shape.BlankHeight + " mm";

            LotNumber = blank.LotNumber;
            BlankNote = blank.BlankNote;

            // Assigned after the fields, replacing the tab's blank with the one passed in; on job
            // selection this is the job's blank.
            _blank = blank;

            InitializeIonAndWetJobParameters(shape, _blank.MachineType);
        }

        /// <summary>
        /// Fully reloads the tab for a newly shown blank, in this order: rebuild the simulator and
        /// camera, load the blank into it, reset job state, read the job list, fill the blank
        /// fields, then select a job. selectedJobIndex picks the job to expand, and -1 picks the
        /// last job.
        /// </summary>
        private void OnUpdateBlankInformation(Blank blank, int selectedJobIndex = -1)
        {
            _blank = blank;

            // The old residual-material view is cleared only when a previous simulator exists,
            // that is, from the second loaded blank on.
            if (BlankInfoSimulator != null)
            {
                ClearVisualizer();
            }

            InitializeVisualizers();
            World3D.Instance.RestetmLastCamera();
            World3D.Instance.SetStandardPerspective(BlankInfoVisualizer, 0, _blank.GetShape(0).MaterialID, 1, false, currentMachineIndex: _blank.MachineIndex);
            // InitFromJson receives the new simulator, so InitializeVisualizers must run before
            // it.
            blank.InitFromJson(blank.FolderName, -1, 0, 0, true, false, BlankInfoSimulator);

            // Removes works 1 through CountWorks inclusive from the collision grid; the loop
            // counts from 1.
            for (short i = 1; i <= GlobalV.Mp.CountWorks(); ++i)
            {
                World3D.Instance.collisionGrid.RemoveWorkFromColGrid(i);
            }

            // The cache and the job-selection state are reset because job indexes from the
            // previous blank mean nothing for this one.
            residualDisplayerCache.Clear();
            Jobs = new List<BlankInfoJobViewModel>();
            _previouslySelectedJobIndex = -1;

            if (Directory.Exists(blank.GetCalculatedJobsDirectory()))
            {
                UpdateJobList(blank);
            }

            // Set before UpdateBlankInfo, which reads Jobs[SelectedIndex] when Jobs is not empty.
            // Writing the field directly raises no change notification.
            _selectedIndex = 0;

            UpdateBlankInfo(blank, out Blank.Shape shape);

            ParameterAddresses.CAMMaterialShape materialShape = Material.GetMaterialShape(shape.MaterialID);
            // Nesting stays enabled unless the shape is Prefab or Block and a calculated-jobs
            // folder exists. For example, a Block blank with calculated jobs disables it, while a
            // Block blank without the folder enables it.
            GoToNestingButtonEnabled = (materialShape != ParameterAddresses.CAMMaterialShape.Prefab &&
                                       materialShape != ParameterAddresses.CAMMaterialShape.Block) ||
                                       !Directory.Exists(blank.GetCalculatedJobsDirectory());

            // The tool-area button is disabled only when MaterialIsPreFabAb returns 1.
            Minidiator.Send("PropertiesUpdateIsToolAreaButtonEnabled", Material.MaterialIsPreFabAb(blank.GetMaterialID()) == 1 ? false : true);

            // Blocks the calling thread for 500 ms before a job is selected.
            Thread.Sleep(500);

            // With jobs, expanding one runs the whole selection path. Without jobs, only the blank
            // is loaded into the residual-material tab, under index SelectedIndex (0 here) and
            // with false for the last-job flag.
            if (Jobs.Count > 0)
            {
                if (selectedJobIndex != -1)
                {
                    _selectedIndex = selectedJobIndex;
                }
                else
                {
                    _selectedIndex = Jobs.Count - 1;
                }
                // OnJobExpanderExpanded finds the index again by JobID. A caller-supplied
                // selectedJobIndex must be below Jobs.Count, or this indexing throws.
                OnJobExpanderExpanded(Jobs[_selectedIndex]);
            }
            else
            {
                LoadBlankInResiualMaterialDisplayTab(_blank, false, SelectedIndex);
            }
        }

        private void ClearVisualizer()
        {
            Mediator.Instance.Send("ResidualMaterialJobDisplayerClearVisualizer", residualMaterialTab);
        }

        private void AddBlankToVisualizer()
        {
            Mediator.Instance.Send("ResidualMaterialJobDisplayerAddBlankToVisualizer", residualMaterialTab);
        }

        /// <summary>
        /// Appends one job entry per subfolder of the calculated-jobs folder, in the order
        /// Directory.GetDirectories returns them; that order decides which index counts as the last
        /// job. Without the folder, a single job is built from the blank's own folder.
        /// </summary>
        private void UpdateJobList(Blank blank)
        {
            string jobsDirectory = blank.GetCalculatedJobsDirectory();

            if (Directory.Exists(jobsDirectory))
            {
                string[] jobFolders = Directory.GetDirectories(jobsDirectory);

                if (jobFolders.Length != 0)
                {
                    foreach (string jobFolder in jobFolders)
                    {
                        JobViewModel job = new JobViewModel(jobFolder);
                        BlankInfoJobViewModel blankInfoJobViewModel = new BlankInfoJobViewModel(job.Job);

                        Jobs.Add(new BlankInfoJobViewModel(job.Job));
                    }
                }
            }
            else
            {
                Jobs.Add(new BlankInfoJobViewModel(new JobViewModel(blank.FolderName).Job));
            }

            // Reassigning through the setter raises the change notification for the items added
            // above.
            Jobs = new List<BlankInfoJobViewModel>(Jobs);
        }

        /// <summary>
        /// Disposes the previous tree view model and simulator, removing the simulator's objects
        /// from World3D before disposing it. It then creates a new simulator with a
        /// machine-definition node from the simulator's own node factory. The new simulator and the
        /// current BlankInfoVisualizer are handed to the residual-material tab, which therefore
        /// always works on this instance.
        /// </summary>
        private void InitializeVisualizers()
        {
            if (BlankInfoVisualizerViewModel != null)
            {
                BlankInfoVisualizerViewModel.Dispose();
                BlankInfoVisualizerViewModel = null;
            }

            if (BlankInfoSimulator != null)
            {
                World3D.Instance.DestroyObjectList(BlankInfoSimulator);

                BlankInfoSimulator.Dispose();
                BlankInfoSimulator = null;
            }

            BlankInfoSimulator = new Simulator();
            BlankInfoSimulator.MachineDefinition = BlankInfoSimulator.NodeFactory.CreateMachineDefinitionNode();
            BlankInfoVisualizerViewModel = new MachineTreeViewModel(BlankInfoSimulator);

            World3D.Instance.InitializeObjectList(BlankInfoSimulator);

            Mediator.Instance.Send("ResidualMaterialJobDisplayerSetSimulator", new object[] { residualMaterialTab, BlankInfoSimulator });
            Mediator.Instance.Send("ResidualMaterialJobDisplayerSetSimulatorVisualizer", new object[] { residualMaterialTab, BlankInfoVisualizer });
        }

        /// <summary>
        /// Makes the expanded job the selected one, loads it and shows its first STL. The loop does
        /// not break, so with duplicate JobIDs the last match wins; if nothing matches,
        /// SelectedIndex keeps its old value.
        /// </summary>
        private void OnJobExpanderExpanded(object parameter)
        {
            BlankInfoJobViewModel jobExpanderExpanded = (BlankInfoJobViewModel)parameter;

            for (int i = 0; i < Jobs.Count; i++)
            {
                if (jobExpanderExpanded.JobID == Jobs[i].JobID)
                {
                    SelectedIndex = i;
                }
            }

            // Tells the view to open the expander for the selected index before the job is loaded.
            Mediator.Instance.Send("BlankInfoTabOpenJobExpander", SelectedIndex);
            OnJobSelectionChanged();

            // After the job loads, STL 0 is highlighted and shown, so expanding a job always ends
            // on its first work's details.
            Mediator.Instance.Send("UpdateSTLlistHighlight", new object[] { 0, Jobs[SelectedIndex], true });
            OnSTLSelectionChanged(0);
        }

        /// <summary>
        /// Loads a blank into the residual-material tab, replacing its STLs. The cached result for
        /// jobIndex is passed in when present (null otherwise), and the returned result is stored
        /// under that index. For example, showing job 2 twice passes null and caches the result the
        /// first time, then passes that cached result the second time.
        /// </summary>
        private void LoadBlankInResiualMaterialDisplayTab(Blank blank, bool isLastJobSelected, int jobIndex)
        {
            Mediator.Instance.Send("ResidualMaterialJobDisplayerRemoveAllJobSTLs", residualMaterialTab);
            ResidualMaterialDisplayerResult currentJobResult = Mediator.Instance.Send("ResidualMaterialJobDisplayerSetBlank", new object[] { residualMaterialTab, blank, isLastJobSelected, residualDisplayerCache.ContainsKey(jobIndex) ? residualDisplayerCache[jobIndex] : null }) as ResidualMaterialDisplayerResult;
            residualDisplayerCache[jobIndex] = currentJobResult;
            Mediator.Instance.Send("ResidualMaterialJobDisplayerAddBlankToVisualizer", residualMaterialTab);
        }

        /// <summary>
        ///     Method is calle whenever the job preview (job list) selects a different item
        /// </summary>
        private void OnJobSelectionChanged()
        {
            // Reloads only for a valid index that differs from the last handled one; reselecting
            // the same job changes nothing except _previouslySelectedJobIndex.
            if (SelectedIndex >= 0 && Jobs.Count > 0 && _previouslySelectedJobIndex != SelectedIndex)
            {
                try
                {
                    // Clears the previous job's STL selection and highlight. Setting STLID to -1
                    // makes the later STLID - 1 equal -2, so the new job opens with no STL details
                    // shown. On the very first selection (previous index -1), STLID keeps its
                    // value.
                    if (_previouslySelectedJobIndex != -1)
                    {
                        STLID = -1;
                        Mediator.Instance.Send("UpdateSTLlistSelection", new object[] { -1, Jobs[_previouslySelectedJobIndex], false });
                        Mediator.Instance.Send("UpdateSTLlistHighlight", new object[] { -1, Jobs[_previouslySelectedJobIndex], false });
                    }

                    Mediator.Instance.Send("SetIsWindowLoading", true);

                    // Replaces the shown blank fields and _blank with the selected job's blank.
                    UpdateBlankInfo(Jobs[SelectedIndex].Job.Blank, out _);

                    // The last-job flag is true only for the final entry of Jobs.
                    LoadBlankInResiualMaterialDisplayTab(Jobs[SelectedIndex].Job.Blank, SelectedIndex == Jobs.Count - 1, SelectedIndex);

                    Mediator.Instance.Send("UpdateSTLlistSelection", new object[] { -1, Jobs[SelectedIndex] });
                    Mediator.Instance.Send("UpdateSTLlistHighlight", new object[] { STLID - 1, Jobs[SelectedIndex], true });

                    OnSTLSelectionChanged(STLID - 1);

                    // After 500 ms, the highlight and the end of the loading state run on the UI
                    // dispatcher. STLID is read when that action runs, not when it is scheduled,
                    // and the surrounding try does not cover it.
                    Task.Delay(500).ContinueWith(t => Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
                    {
                        Mediator.Instance.Send("ResidualMaterialHighlightSelectedSTLs", new object[] { residualMaterialTab, STLID - 1 });

                        Mediator.Instance.Send("SetIsWindowLoading", false);
                    })));

                }
                catch (Exception ex)
                {
                    Mediator.Instance.Send("SetIsWindowLoading", false);
                    ExceptionHandler.ShowException(ex);
                }
            }

            // Updated on every call, including calls the guard skipped.
            _previouslySelectedJobIndex = SelectedIndex;
        }

        private void OnDeleteButtonPressed()
        {
            string tmpIdent = null;

            // Asks for confirmation with BlankID in the message; only a dialog result of 1
            // deletes.
            if (MessageWindowLogic.OpenDialog(Language.GEx(462, BlankID).ToString(), (short)MessageWindowLogic.Style.YesNo, ref tmpIdent) == 1)
            {
                DeleteBlank();
            }
        }

        private void DeleteBlank()
        {
            // Deletes by OriginalBlankArchive, then forces the back navigation out of this tab.
            Mediator.Instance.Send("BlankTabDeleteBlankByFolderName", _blank.OriginalBlankArchive);
            Mediator.Instance.Send("ForceBackButtonBlank_Click", null);
        }

        /// <summary>
        /// Handles a click in the 3D view. It hit-tests the pointer, passes the hit to navigation
        /// and to the residual-material tab, and selects or deselects the matching STL. The
        /// parameter must be the view's Border, because the pointer position is taken relative to
        /// it.
        /// </summary>
        private void OnVisualizerPressed(object parameter)
        {
            try
            {
                short mouseButton;
                float xPointer = (float)Mouse.GetPosition((Border)parameter).X;
                float yPointer = (float)Mouse.GetPosition((Border)parameter).Y;
                Mediator.Instance.Send("SetIsWindowLoading", true);

                // Codes passed to MouseClick3DnaviOn are 1 for left, 2 for right, 4 for middle and
                // 0 for none. If several buttons are pressed, the first in this order wins.
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    mouseButton = 1;
                }
                else if (Mouse.RightButton == MouseButtonState.Pressed)
                {
                    mouseButton = 2;
                }
                else if (Mouse.MiddleButton == MouseButtonState.Pressed)
                {
                    mouseButton = 4;
                }
                else
                {
                    mouseButton = 0;
                }

                Viewer.HitTest(BlankInfoVisualizer, xPointer, yPointer, out int intersectedWorkID1);

                Mousecontrol.Instance.MouseClick3DnaviOn(intersectedWorkID1, xPointer, yPointer, mouseButton);

                Mediator.Instance.Send("ResetResidualMaterialSelectSTLFrom3DViewer", residualMaterialTab);
                // The residual-material tab maps the hit work to an STL index, which may be null.
                int? intersectedWorkID = (int?)Mediator.Instance.Send("ResidualMaterialSelectSTLFrom3DViewer", new object[] { residualMaterialTab, intersectedWorkID1 });

                if (Jobs.Count > 0)
                {
                    // A hit on an STL other than the shown one selects it; a hit on the shown one,
                    // or a miss, clears the highlight. STLID is 1-based, so with STLID 3 a hit on
                    // index 2 deselects, while a hit on index 1 selects. A null hit compares false
                    // and takes the clearing branch.
                    if (intersectedWorkID >= 0 && intersectedWorkID != STLID - 1)
                    {
                        Mediator.Instance.Send("UpdateCurrentSTLListSelection", new object[] { intersectedWorkID, Jobs[SelectedIndex] });
                        Mediator.Instance.Send("UpdateSTLlistHighlight", new object[] { intersectedWorkID, Jobs[SelectedIndex], true });
                    }
                    else
                    {
                        if (Jobs.Count > 0 && SelectedIndex < Jobs.Count)
                        {
                            intersectedWorkID = -1;
                            Mediator.Instance.Send("UpdateSTLlistHighlight", new object[] { -1, Jobs[SelectedIndex], false });
                        }
                    }
                }

                Mediator.Instance.Send("BlankInfoTabOpenJobExpander", SelectedIndex);
                OnSTLSelectionChanged((int)intersectedWorkID);
                Mediator.Instance.Send("SetIsWindowLoading", false);
            }
            catch (Exception ex)
            {
                Mediator.Instance.Send("SetIsWindowLoading", false);
                ExceptionHandler.ShowException(ex);
            }
        }

        /// <summary>
        /// Shows the details of one 0-based work of the selected job's blank, or of _blank when
        /// there are no jobs: visibility, job and work fields, quality stars and the tool list.
        /// Out-of-range indexes clear the selection and return early.
        /// </summary>
        private void OnSTLSelectionChanged(int WorkID)
        {
            STLDetailsVisibility = WorkID == -1 ? Visibility.Collapsed : Visibility.Visible;

            Blank blank = null;
            if (Jobs.Count > 0)
            {
                blank = Jobs[SelectedIndex].Job.Blank;
            }
            else
            {
                blank = _blank;
            }

            // Negative or too-large indexes end here with STLID -1 and details collapsed; this
            // includes -2, which comes from STLID - 1 when STLID is -1.
            if (WorkID < 0 || WorkID > blank.ActualWorks.Count - 1)
            {
                STLID = -1;
                Mediator.Instance.Send("ResetResidualMaterialSelectSTLFrom3DViewer", residualMaterialTab);
                return;
            }

            Work work = null;
            STLID = -1;

            // The index as passed is kept for the 3D highlight, because WorkID may be remapped
            // below for Block material.
            int oldWorkID = WorkID;

            if (Material.GetMaterialShape(blank.GetMaterialID()) == ParameterAddresses.CAMMaterialShape.Block)
            {
                // For Block material, when the job count equals the work count, the shown work is
                // the active shape's, counted without the deleted shapes before it. For example,
                // ActiveShapeIndex 3 with shape 1 deleted gives WorkID 2, and STLID is forced to
                // 1.
                if (Jobs.Count == blank.ActualWorks.Count)
                {
                    int token = 0;
                    for (int i = 0; i < blank.ActiveShapeIndex; i++)
                    {
                        if (blank.GetShape(i).IsDeleted)
                        {
                            token++;
                        }
                    }
                    WorkID = blank.ActiveShapeIndex - token;
                    STLID = 1;
                }
                else
                {
                    List<string> tmp = new List<string>();

                    // Collects subfolders of the blank folder whose name, taken after the last
                    // backslash, starts with "W".
                    var oldWorkFolders = Directory.GetDirectories(blank.FolderName);

                    foreach (var oldWorkFolder in oldWorkFolders)
                    {
                        var folderName = oldWorkFolder.Substring(oldWorkFolder.LastIndexOf(@"\") + 1);

                        if (folderName.StartsWith("W"))
                        {
                            tmp.Add(folderName);
                        }
                    }

                    if (tmp.Count == 1)
                    {
                        // With exactly one such folder, the work whose ReferencePoint minus 1
                        // equals ActiveShapeIndex is chosen; ReferencePoint is 1-based here, as in
                        // BlankInfoJobViewModel.
                        WorkID = blank.ActualWorks.Select((shapeWork, index) => new { work = shapeWork, index })
                            .FirstOrDefault(x => Convert.ToByte(x.work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint)) - 1 == blank.ActiveShapeIndex)
                            .index;
                    }
                    else
                    {
                        // Otherwise only works flagged JobBlockCalculated are indexed, and WorkID
                        // picks among them. If none are flagged, the plain ActualWorks[WorkID]
                        // below is used.
                        List<Work> calculatedWorks = new List<Work>();

                        foreach (var actualWork in blank.ActualWorks)
                        {
                            if (Convert.ToInt32(actualWork.GetParameter(ParameterAddresses.WorkConstants.JobBlockCalculated)) == 1)
                            {
                                calculatedWorks.Add(actualWork);
                            }
                        }

                        if (calculatedWorks.Count > 0)
                        {
                            work = calculatedWorks[WorkID];
                        }
                    }
                }
            }

            if (work == null)
            {
                work = blank.ActualWorks[WorkID];
            }

            // STLID still -1 here means no Block remap forced it, so it becomes WorkID + 1.
            if (STLID == -1)
            {
                STLID = (WorkID + 1);
            }

            if (Jobs.Count > 0)
            {
                JobID = Jobs[SelectedIndex].Job.JobID;
            }
            // Machine type and STL color come from _blank, which UpdateBlankInfo has set to the
            // last shown blank.
            MachineType = _blank.MachineType;

            short index = Convert.ToInt16(work.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType));
            MachiningIndication = FP.GetIndicationName(index);

            Label = work.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMark).ToString();
            // The STL height is Imp_ZheightBLO0 divided by the scaling parsed from the first six
            // characters of Scaling, rounded to one decimal. For example, 12.34 / 1.2000 = 10.283
            // gives "10.3 mm". Scaling must be at least six characters long.
            STLHeight = Math.Round(Convert.ToSingle(work.GetParameter(ParameterAddresses.WorkConstants.Imp_ZheightBLO0)) / Convert.ToSingle(Scaling.Substring(0, 6)), 1).ToString() + " mm";
            STLColor = _blank.GetShape(0).Color;
            STLCalculateCarvingsStatus = Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.Imp_IsDetectCavitiesActivated));
            STLCalculateDrillingsStatus = Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.Imp_IsDetectDrillingsActivated));

            short quality = Convert.ToInt16(work.GetParameter(ParameterAddresses.WorkConstants.Imp_Quality));

            Mediator.Instance.Send("ResetResidualMaterialSelectSTLFrom3DViewer", residualMaterialTab);

            Mediator.Instance.Send("ResidualMaterialHighlightSelectedSTLs", new object[] { residualMaterialTab, oldWorkID });

            object starIconKind = Mediator.Instance.Send("GetPackIcon", "Star");
            // Star i stays filled while i <= quality. For example, quality 1 gives two filled
            // stars and one outline, 0 gives one filled, and 2 or more gives three filled.
            QualityButtonKinds = new List<object>(3) { starIconKind, starIconKind, starIconKind };
            for (int i = 0; i < 3; i++)
            {
                if (i > quality)
                {
                    QualityButtonKinds[i] = Mediator.Instance.Send("GetPackIcon", "StarOutline");
                }
            }

            // The copy goes through the setter so bindings see the changed icons.
            QualityButtonKinds = new List<object>(QualityButtonKinds);

            WorkTools.Clear();

            int materialID = blank.GetShape(blank.ActiveShapeIndex).MaterialID;
            // Integer division drops the last digit of the tool-group value; for example, 23
            // becomes 2.
            int toolGroup = (int)Material.GetToolGroup(materialID) / 10;
            List<int> tools = Tools.GetToolsByToolGroup(toolGroup, OEM.Instance.GetSeriesIndex(blank.MachineType).ToString(), Material.GetMaterialSubgroup(materialID), materialID);
            ParameterAddresses.CAMMaterialSubgroup? materialSubgroup = Material.GetMaterialSubgroup(materialID);

            foreach (var tool in tools)
            {
                string toolName = Tools.GetToolName(tool);
                bool isOptionalTool = Tools.IsOptionalTool(tool, materialSubgroup);

                // Optional tools are listed only when at least one of their work parameters equals
                // 1 on this work.
                if (isOptionalTool == true)
                {
                    List<short> toolWorkParameters = ToolViewModel.GetToolWorkParameters(toolName, tool);
                    bool isToolSelected = false;

                    foreach (var toolParameter in toolWorkParameters)
                    {
                        if (Convert.ToInt32(work.GetParameter(toolParameter)) == 1)
                        {
                            isToolSelected = true;
                            break;
                        }
                    }

                    if (isToolSelected == true)
                    {
                        WorkTools.Add(new ToolViewModel(toolName, false, isOptionalTool, false, tool));
                    }
                }
                else
                {
                    int tNumber = Tools.GetToolCAMNumber(tool);
                    // For non-optional tools, when MaterialIsPreFabAb is nonzero, CAM numbers 36
                    // and 39 are skipped, as are those numbers plus 1000. Every other tool is
                    // listed.
                    if (Material.MaterialIsPreFabAb(_blank.GetMaterialID()) != 0)
                    {
                        //For non-usable tools
                        if (tNumber == 36)
                        {
                            continue;
                        }

                        if (tNumber == 39)
                        {
                            continue;
                        }

                        //For non-usable Pre-Fab Tools
                        if ((tNumber - 1000) == 36)
                        {
                            continue;
                        }

                        if ((tNumber - 1000) == 39)
                        {
                            continue;
                        }
                    }

                    WorkTools.Add(new ToolViewModel(toolName, false, isOptionalTool, false, tool));
                }
            }

            // Entries with IsToolEnabled false come before true, then "P250-F1" comes first, then
            // entries sort by the first letter of the name, then by cutting diameter from largest
            // to smallest. The result replaces WorkTools through its setter.
            WorkTools = WorkTools.OrderBy(vm => vm.IsToolEnabled)
                .ThenBy(tool => tool.ToolName != "P250-F1")
                .ThenBy(tool => tool.ToolName.Substring(0, 1))
                .ThenByDescending(tool => tool.CuttingDiameter).ToList();
        }

        /// <summary>
        /// Shows both the ion and wet options and sets their checked state from the shape, then
        /// hides options by series index: 8, 9, 10, 11, 15, 21, 25 and 26 hide ion only; 12 and 20
        /// hide both; 18 hides wet only; any other index shows both. The checked values are set
        /// even for hidden options.
        /// </summary>
        private void InitializeIonAndWetJobParameters(Blank.Shape shape, string machineName)
        {
            IonJobVisibility = Visibility.Visible;
            WetJobVisibility = Visibility.Visible;

            IsIonJobOptionChecked = shape.IsIonJob;
            IsWetJobOptionChecked = shape.IsWetJob;

            short machineType = OEM.Instance.GetSeriesIndex(machineName);

            if (machineType == 8 || machineType == 9 || machineType == 10 || machineType == 11 || machineType == 15 || machineType == 21 || machineType == 25 || machineType == 26)
            {
                IonJobVisibility = Visibility.Collapsed;
                return;
            }

            if (machineType == 12 || machineType == 20)
            {
                IonJobVisibility = Visibility.Collapsed;
                WetJobVisibility = Visibility.Collapsed;
                return;
            }

            if (machineType == 18)
            {
                WetJobVisibility = Visibility.Collapsed;
                return;
            }
        }

        protected void GoToPreviousView()
        {
            // Saves a top-view picture into the blank folder when none exists and the blank has
            // works. The path is FolderName joined to the file name without a separator, so
            // FolderName must end with one.
            if (!File.Exists($@"{_blank.FolderName}JobPictureTopView.png") && _blank.Works.Count != 0)
            {
                World3D.Instance.SavePic3D(6, _blank.FolderName + "JobPictureTopView.png");
            }
            switch (PreviousView)
            {
                case 1:
                    MainTabViewModel.Instance.GoToBlankArchiveTab();
                    break;
                case 2:
                    MainTabViewModel.Instance.GoToJobQueueTab();
                    break;
            }
        }
        #endregion EVENTS

        #region HELPER

        /// <summary>
        /// Ignores its argument. It does nothing when no visualizer is set; otherwise it casts the
        /// visualizer to SceneViewer and disposes it.
        /// </summary>
        private void DisposeVisualizer(object parameter)
        {
            ((SceneViewer)BlankInfoVisualizer)?.Dispose();
        }

        #endregion HELPER
        #endregion METHODS

        #region SUBCLASSES

        /// <summary>
        /// One entry of the job list. It wraps a calculated job, its normalized ID and the STL
        /// names of its works. It forwards STL selection and expander events as messages with the
        /// same names as the handlers the outer constructor registers.
        /// </summary>
        public class BlankInfoJobViewModel : ViewModelBase
        {
            #region VARIABLES/PROPERTIES

            /// <summary>
            ///     Holds the CAM Job
            /// </summary>
            public Job Job { get; private set; }

            /// <summary>
            ///     Holds the ID of the Job
            /// </summary>
            private string _jobId;

            public string JobID
            {
                get { return _jobId; }
                set
                {
                    _jobId = value;
                    OnPropertyChanged(nameof(JobID));
                }
            }

            /// <summary>
            ///     Holds the visibility of Selection-Border
            /// </summary>
            private Visibility _jobSelectionBorderVisibility;

            public Visibility JobSelectionBorderVisibility
            {
                get
                {
                    return _jobSelectionBorderVisibility;
                }
                set
                {
                    _jobSelectionBorderVisibility = value;
                    OnPropertyChanged(nameof(JobSelectionBorderVisibility));
                }
            }

            /// <summary>
            ///     Holds all the STLs of the Job
            /// </summary>
            private List<JobSTLViewModel> _blankInfoSTLs;

            public List<JobSTLViewModel> BlankInfoSTLs
            {
                get
                {
                    return _blankInfoSTLs;
                }
                set
                {
                    _blankInfoSTLs = value;
                    OnPropertyChanged(nameof(BlankInfoSTLs));
                }
            }

            /// <summary>
            ///     Holds the selected Index of the STLs
            /// </summary>
            private int _blankInfoSTLSelectedIndex;

            public int BlankInfoSTLSelectedIndex
            {
                get
                {
                    return _blankInfoSTLSelectedIndex;
                }
                set
                {
                    _blankInfoSTLSelectedIndex = value;
                    OnPropertyChanged(nameof(BlankInfoSTLSelectedIndex));
                }
            }

            /// <summary>
            ///     Holds the Commands for the Job
            /// </summary>
            public DelegateCommand STLSelectionChangedCommand { get; private set; }
            public DelegateCommand JobExpanderExpandedCommand { get; private set; }

            #endregion VARIABLES/PROPERTIES

            #region CONSTRUCTORS

            /// <param name="job">The calculated CAM job</param>
            public BlankInfoJobViewModel(Job job)
            {
                Job = job;
                // The ID is parsed as an integer and printed back, which drops leading zeros:
                // "007" becomes "7". A non-numeric ID throws.
                JobID = Convert.ToInt32(job.JobID).ToString();

                BlankInfoSTLs = new List<JobSTLViewModel>();

                for (int i = 0; i < job.Blank.ActualWorks.Count; i++)
                {
                    // For Block material, only works whose reference shape has the active shape's
                    // material are listed; ReferencePoint is 1-based, so 2 means shapes[1]. Other
                    // materials list every work.
                    if (Material.GetMaterialShape(job.Blank.GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Block)
                    {
                        var shapes = job.Blank.GetShapes();
                        int referencePoint = Convert.ToInt32(job.Blank.ActualWorks[i].GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
                        if (job.Blank.GetMaterialID(job.Blank.ActiveShapeIndex, true) == shapes[referencePoint - 1].MaterialID)
                        {
                            BlankInfoSTLs.Add(new JobSTLViewModel(job.Blank.ActualWorks[i].GetParameter(ParameterAddresses.WorkConstants.Imp_STLFileName)?.ToString()));
                        }
                    }
                    else
                    {
                        BlankInfoSTLs.Add(new JobSTLViewModel(job.Blank.ActualWorks[i].GetParameter(ParameterAddresses.WorkConstants.Imp_STLFileName)?.ToString()));
                    }
                }
                // Reassigning a copy through the setter raises the change notification for the
                // items added above.
                BlankInfoSTLs = new List<JobSTLViewModel>(BlankInfoSTLs);
                // The parameter is forwarded unchanged as the message payload.
                STLSelectionChangedCommand = new DelegateCommand(parameter => { Mediator.Instance.Send("BlankInfoSTLSelectionChanged", parameter); });
                JobExpanderExpandedCommand = new DelegateCommand(parameter => { Mediator.Instance.Send("JobExpanderExpandedCommand", parameter); });
            }
            #endregion CONSTRUCTORS
        }

        #endregion SUBCLASSES
    }
}
