using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using DentalCAM.ViewModels.Models;
using DentalCAM.ViewModels.Module;

using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;

using ObdaRa.DTOs;
using VhfVersion = ObdaRa.DTOs.TaltetraVersion;

using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// The main window's view model: it creates the panels' view models, keeps the navigation
    /// state (side tab: 0 workflow, 1 blank archive, 2 job queue; top tab: the workflow step), the
    /// 3D views of the nesting, the calculation queue and the update check, and answers the
    /// main window's Mediator messages.
    /// </summary>
    public partial class MainTabViewModel : ViewModelBase
    {
        public enum Panels { Workflow, BlankArchive, JobQueue, BlankInfo, Settings, CopyBlank }

        /// <summary>The main view model; its constructor sets it.</summary>
        public static MainTabViewModel Instance { get; private set; }

        public readonly ILicenseService licenseService;
        public readonly RegisteredMachineStore machineStore;

        /// <summary>Set by OnLoadWindow: true when no machine is registered yet.</summary>
        public bool displayMachineRegistrationWindow;
        /// <summary>The newest cloud version for this installation (beta or not), set by OnLoadWindow.</summary>
        public DentalCamVersion newestUpdateVersion;
        public bool IsUpdateAvailable { get; private set; }
        public event EventHandler UpdateAvailabilityChanged;

        #region Panel view models

        public LicensingTabViewModel LicensingViewModel { get; }
        public SettingsTabViewModel SettingsViewModel { get; }
        public MaterialGroupSettingsViewModel MaterialGroupSettingsViewModel { get; }
        public MaterialSettingsPanelViewModel MaterialSettingsPanelViewModel { get; }
        public BlankTabViewModel BlankTabViewModel { get; }
        public BlankTabViewModel BlankArchiveViewModel { get; }
        public AutoTabViewModel AutoTabViewModel { get; }
        public CopyBlankTabViewModel CopyBlankTabViewModel { get; }
        /// <summary>The new-disc and new-block dialogs' view model, made at start so its messages are answered with no dialog open.</summary>
        public NewBlankViewModel NewBlankViewModel { get; }
        public STLEditViewModel STLEditViewModel { get; }
        public STLEditSetBarsViewModel STLEditSetBarsViewModel { get; }
        public STLEditAttachmentsViewModel STLEditAttachmentsViewModel { get; }
        public STLEditCavitiesViewModel STLEditCavitiesViewModel { get; }
        public STLEditDrillingsViewModel STLEditDrillingsViewModel { get; }
        public STLEditDropsViewModel STLEditDropsViewModel { get; }
        public STLEditSinStegViewModel STLEditSinStegViewModel { get; }
        public STLEditWorkAlignmentViewModel STLEditWorkAlignmentViewModel { get; }
        public CClampViewModel CClampViewModel { get; }
        public PropertiesAndJobDetailsViewModelBase PropertiesViewModel { get; }

        #endregion

        #region Backing fields

        private readonly Dictionary<int, WorkflowViewModelBase> workflows;
        private WorkflowViewModelBase _workflow;
        private ParameterAddresses.CAMMaterialHolderType? _selectedHolderType;
        private Panels _activePanel;
        private int _mainSideTabSelectedIndex;
        private List<JobViewModel> _jobCalculationList = new List<JobViewModel>();
        private List<STLFileViewModel> _stls = new List<STLFileViewModel>();
        private Visibility _currentJobVisibility = Visibility.Collapsed;
        private string _completionTime, _currentJobMillTime, _titleText, _reportSource;
        private bool _isWindowLoading, _isOverlayVisible, _isJobQueueListVisible = true;
        private bool _isMainNavigationPanelEnabled = true, _isNestingHitTestVisible = true, _isCalculationHitTestVisible = true;
        private bool _isMainWindowVisible = true, _isShownInTaskbar = true;
        private bool _isDefaultNestingPanelVisible, _isBarsPanelVisible, _isBarsMachiningTimePanelVisible, _isBarsNestingWorkListVisible, _isMultiScalingVisible;
        private double _settingsButtonOpacity = 1;
        private SimulatorVisualizer _stlFilesimulatorVisualizerSTL;

        private Simulator mainSimulator, settingBarsSimulator, stlFileSimulator;
        private JobViewModel currentJob;
        private readonly DispatcherTimer calculationTimer;
        private DispatcherTimer autoImportStlTimer;
        private readonly HashSet<string> autoImportedStls = new HashSet<string>();

        #endregion

        #region Navigation

        public WorkflowViewModelBase Workflow { get => _workflow; private set => Set(ref _workflow, value); }

        /// <summary>The holders the listed STLs fit, offered in the selection step.</summary>
        public List<ParameterAddresses.CAMMaterialHolderType> HolderTypes => ListedStls().SelectMany(stl => stl.CompatibleHolderTypes).Distinct().ToList();

        /// <summary>
        /// The holder chosen in the selection step: the STLs that fit it become selectable, and it
        /// picks the workflow (disc, block, the prefab holders; none: default) and the blank tab's
        /// panel for it.
        /// </summary>
        public ParameterAddresses.CAMMaterialHolderType? SelectedHolderType
        {
            get => _selectedHolderType;
            set
            {
                Set(ref _selectedHolderType, value);
                foreach (var stl in ListedStls())
                    stl.IsHolderTypeCompatible = value != null && stl.CompatibleHolderTypes.Contains(value.Value);
                int kind = value == null ? WorkflowKind.Default
                    : value == ParameterAddresses.CAMMaterialHolderType.DiscHolder ? WorkflowKind.Disc
                    : value == ParameterAddresses.CAMMaterialHolderType.BlockHolder ? WorkflowKind.Block : WorkflowKind.Prefab;
                workflows[kind].ActiveStepIndex = Workflow.ActiveStepIndex;
                Workflow = workflows[kind];
                UpdateBlankStepEnabled();
                Minidiator.Send("BlankTabViewModel.SetSelectedHolderType", value);
                Minidiator.Send("BlankTabUpdateDefaultPanelVisibility", kind == WorkflowKind.Disc || kind == WorkflowKind.Default ? Visibility.Visible : Visibility.Collapsed);
                Minidiator.Send("BlankTabUpdateBlockWorkflowVisibility", kind == WorkflowKind.Block ? Visibility.Visible : Visibility.Collapsed);
                Minidiator.Send("BlankTabUpdatePrefabWorkflowVisibility", kind == WorkflowKind.Prefab ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        /// <summary>The panel shown right of the navigation drawer.</summary>
        public Panels ActivePanel
        {
            get => _activePanel;
            set
            {
                Set(ref _activePanel, value);
                foreach (var name in new[] { nameof(WorkflowPanelVisibility), nameof(BlankArchivePanelVisibility), nameof(JobQueuePanelVisibility),
                    nameof(BlankInfoPanelVisibility), nameof(SettingsPanelVisibility), nameof(CopyBlankPanelVisibility) })
                    OnPropertyChanged(name);
            }
        }

        public Visibility WorkflowPanelVisibility => PanelVisibility(Panels.Workflow);
        public Visibility BlankArchivePanelVisibility => PanelVisibility(Panels.BlankArchive);
        public Visibility JobQueuePanelVisibility => PanelVisibility(Panels.JobQueue);
        public Visibility BlankInfoPanelVisibility => PanelVisibility(Panels.BlankInfo);
        public Visibility SettingsPanelVisibility => PanelVisibility(Panels.Settings);
        public Visibility CopyBlankPanelVisibility => PanelVisibility(Panels.CopyBlank);

        /// <summary>
        /// The drawer entry: 0 workflow, 1 blank archive, 2 job queue. It shows that panel and makes
        /// the matching blank tab view model the active one.
        /// </summary>
        public int MainSideTabSelectedIndex
        {
            get => _mainSideTabSelectedIndex;
            set
            {
                Set(ref _mainSideTabSelectedIndex, value);
                ActivePanel = (Panels)value;
                if (value < 2)
                    Minidiator.Send("BlankTabViewModel.SetActiveViewKind", value == 0 ? BlankTabViewModel.ViewKinds.BlankTab : BlankTabViewModel.ViewKinds.BlankArchive);
            }
        }

        /// <summary>
        /// The workflow step (0 selection … 4 nesting). 5 is the calculation: it opens the job
        /// queue and puts the workflow back to its first step.
        /// </summary>
        public int MainTopTabSelectedIndex
        {
            get => Workflow.ActiveStepIndex;
            set
            {
                if (value == 5)
                {
                    GoToJobQueueTab();
                    value = 0;
                }
                Workflow.ActiveStepIndex = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand MainTopTabControlSelectionChangedCommand { get; }

        #endregion

        #region 3D views

        public SimulatorVisualizer MainSimulatorVisualizer { get; set; }
        public SimulatorVisualizer MainSettingBarsSimulatorVisualizer { get; set; }

        public SimulatorVisualizer StlFilesimulatorVisualizerSTL
        {
            get => _stlFilesimulatorVisualizerSTL;
            set
            {
                _stlFilesimulatorVisualizerSTL = value;
                // The window may hand this one in after OnLoadWindow has made the simulators.
                if (stlFileSimulator != null)
                    value?.Initialize(new MachineTreeViewModel(stlFileSimulator));
            }
        }

        /// <summary>Screen heights of the nesting visualizer and of its part above the toolbar (NestingAndBarsTab sets them).</summary>
        public double NestingVisualizerHeight { get; set; }
        public double NestingVisualizerUsableHeight { get; set; }

        #endregion

        #region Window state

        public bool IsWindowLoading { get => _isWindowLoading; set => Set(ref _isWindowLoading, value); }
        public bool IsOverlayVisible { get => _isOverlayVisible; set => Set(ref _isOverlayVisible, value); }
        public bool IsMainNavigationPanelEnabled { get => _isMainNavigationPanelEnabled; set => Set(ref _isMainNavigationPanelEnabled, value); }
        public bool IsNestingHitTestVisible { get => _isNestingHitTestVisible; set => Set(ref _isNestingHitTestVisible, value); }
        public bool IsCalculationHitTestVisible { get => _isCalculationHitTestVisible; set => Set(ref _isCalculationHitTestVisible, value); }
        public bool IsMainWindowVisible { get => _isMainWindowVisible; set => Set(ref _isMainWindowVisible, value); }
        public bool IsShownInTaskbar { get => _isShownInTaskbar; set => Set(ref _isShownInTaskbar, value); }
        public string TitleText { get => _titleText; set => Set(ref _titleText, value); }
        public double SettingsButtonOpacity { get => _settingsButtonOpacity; set => Set(ref _settingsButtonOpacity, value); }
        public bool IsDefaultNestingPanelVisible { get => _isDefaultNestingPanelVisible; set => Set(ref _isDefaultNestingPanelVisible, value); }
        public bool IsBarsPanelVisible { get => _isBarsPanelVisible; set => Set(ref _isBarsPanelVisible, value); }
        public bool IsBarsMachiningTimePanelVisible { get => _isBarsMachiningTimePanelVisible; set => Set(ref _isBarsMachiningTimePanelVisible, value); }
        public bool IsBarsNestingWorkListVisible { get => _isBarsNestingWorkListVisible; set => Set(ref _isBarsNestingWorkListVisible, value); }
        public bool IsMultiScalingVisible { get => _isMultiScalingVisible; set => Set(ref _isMultiScalingVisible, value); }
        /// <summary>The picture the job report places (Report sets it, then reads it back).</summary>
        public string ReportSource { get => _reportSource; set => Set(ref _reportSource, value); }

        #endregion

        #region Job queue and STLs

        /// <summary>Jobs waiting for calculation, in calculation order (the window reorders them by drag and drop).</summary>
        public List<JobViewModel> JobCalculationList { get => _jobCalculationList; set => Set(ref _jobCalculationList, value); }
        public Visibility CurrentJobVisibility { get => _currentJobVisibility; set => Set(ref _currentJobVisibility, value); }
        public string CompletionTime { get => _completionTime; set => Set(ref _completionTime, value); }
        public string CurrentJobMillTime { get => _currentJobMillTime; set => Set(ref _currentJobMillTime, value); }
        /// <summary>The job queue shows its list (true) or the current job's details.</summary>
        public bool IsJobQueueListVisible { get => _isJobQueueListVisible; set => Set(ref _isJobQueueListVisible, value); }
        /// <summary>The imported STLs not yet assigned to a block slot.</summary>
        public List<STLFileViewModel> Stls { get => _stls; set => Set(ref _stls, value); }

        /// <summary>The material group all selected STLs share, or null when they differ or none is selected.</summary>
        public string UniformSelectedMaterialGroup
        {
            get
            {
                var groups = (Minidiator.Send("BlankTabSelectedSTLs") as IEnumerable<object>)?.OfType<STLFileViewModelBase>().Select(stl => stl.Material).Distinct().ToList();
                return groups?.Count == 1 ? groups[0] : null;
            }
        }

        #endregion

        public MainTabViewModel(ILicenseService licenseService, RegisteredMachineStore machineStore)
        {
            this.licenseService = licenseService;
            this.machineStore = machineStore;
            // Set before the view models below: BlankTabViewModel reads Instance.LicensingViewModel.
            Instance = this;

            LicensingViewModel = new LicensingTabViewModel(licenseService, machineStore);
            SettingsViewModel = new SettingsTabViewModel();
            MaterialGroupSettingsViewModel = new MaterialGroupSettingsViewModel();
            MaterialSettingsPanelViewModel = new MaterialSettingsPanelViewModel();
            BlankTabViewModel = new BlankTabViewModel { ViewKind = BlankTabViewModel.ViewKinds.BlankTab };
            BlankArchiveViewModel = new BlankTabViewModel { ViewKind = BlankTabViewModel.ViewKinds.BlankArchive };
            AutoTabViewModel = new AutoTabViewModel();
            CopyBlankTabViewModel = new CopyBlankTabViewModel();
            NewBlankViewModel = new NewBlankViewModel();
            STLEditViewModel = new STLEditViewModel();
            STLEditSetBarsViewModel = new STLEditSetBarsViewModel();
            STLEditAttachmentsViewModel = new STLEditAttachmentsViewModel();
            STLEditCavitiesViewModel = new STLEditCavitiesViewModel();
            STLEditDrillingsViewModel = new STLEditDrillingsViewModel();
            STLEditDropsViewModel = new STLEditDropsViewModel();
            STLEditSinStegViewModel = new STLEditSinStegViewModel();
            STLEditWorkAlignmentViewModel = new STLEditWorkAlignmentViewModel();
            CClampViewModel = new CClampViewModel();
            PropertiesViewModel = new PropertiesAndJobDetailsViewModelBase();
            workflows = new Dictionary<int, WorkflowViewModelBase>
            {
                [WorkflowKind.Default] = new DefaultWorkflowViewModel(),
                [WorkflowKind.Disc] = new DiscWorkflowViewModel(),
                [WorkflowKind.Block] = new BlockWorkflowViewModel(),
                [WorkflowKind.Prefab] = new PrefabWorkflowViewModel()
            };
            Workflow = workflows[WorkflowKind.Default];

            MainTopTabControlSelectionChangedCommand = new DelegateCommand(parameter => OnMainTopTabControlSelectionChanged());

            calculationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            calculationTimer.Tick += (sender, e) => StartNextCalculation();

            // Answers for the main window's state. Setters are Actions, so other listeners of the
            // same message still run.
            Minidiator.Register("MainGetMainSimulator", parameter => mainSimulator);
            Minidiator.Register("MainGetMainVisualizer", parameter => MainSimulatorVisualizer);
            Minidiator.Register("MainGetSettingBarsSimulator", parameter => settingBarsSimulator);
            Minidiator.Register("MainGetSettingBarsVisualizer", parameter => MainSettingBarsSimulatorVisualizer);
            Minidiator.Register("StlFilesimulatorVisualizerSTL", parameter => StlFilesimulatorVisualizerSTL);
            Minidiator.Register("OpenSTLGetVisualizer", parameter => StlFilesimulatorVisualizerSTL);
            Minidiator.Register("MainGetMainSideTabSelectedIndex", parameter => MainSideTabSelectedIndex);
            Minidiator.Register("MainGetMainTopTabSelectedIndex", parameter => MainTopTabSelectedIndex);
            Minidiator.Register("MainTopTabControlSelectedIndexUpdated", parameter => { MainTopTabSelectedIndex = Convert.ToInt32(parameter); });
            Minidiator.Register("MainGetOverlayBorderVisibility", parameter => IsOverlayVisible);
            Minidiator.Register("MainUpdateOverlayBorderVisibility", parameter => { IsOverlayVisible = Convert.ToBoolean(parameter); });
            Minidiator.Register("GetCurrentWindowHeight", parameter => Application.Current?.MainWindow?.ActualHeight);
            Minidiator.Register("MainTabGetAvailableMachineTypeList", parameter => LicensingViewModel.AvailableMachineTypeList);
            Minidiator.Register("SetIsWindowLoading", parameter => { IsWindowLoading = Convert.ToBoolean(parameter); });
            Minidiator.Register("ForceSetIsWindowLoading", parameter => { IsWindowLoading = Convert.ToBoolean(parameter); });
            Minidiator.Register("MainUpdateIsMainNavigationPanelEnabled", parameter => { IsMainNavigationPanelEnabled = Convert.ToBoolean(parameter); });
            Minidiator.Register("MainUpdateIsNestingHitTestVisible", parameter => { IsNestingHitTestVisible = Convert.ToBoolean(parameter); });
            Minidiator.Register("MainUpdateIsCalculationHitTestVisible", parameter => { IsCalculationHitTestVisible = Convert.ToBoolean(parameter); });
            Minidiator.Register("MainWindowVisibilityUpdated", parameter => { IsMainWindowVisible = Convert.ToBoolean(parameter); });
            Minidiator.Register("TaskBarVisibilityUpdated", parameter => { IsShownInTaskbar = Convert.ToBoolean(parameter); });
            Minidiator.Register("MainTitleTextUpdated", parameter => { TitleText = parameter?.ToString(); });
            Minidiator.Register("SettingsButtonOpacityUpdate", parameter => { SettingsButtonOpacity = Convert.ToDouble(parameter); });
            Minidiator.Register("MainDefaultNestingPanelVisibilityUpdated", parameter => { IsDefaultNestingPanelVisible = Convert.ToBoolean(parameter); });
            Minidiator.Register("MainBarsPanelVisibilityUpdated", parameter => { IsBarsPanelVisible = Convert.ToBoolean(parameter); });
            Minidiator.Register("MainBarsMachiningTimePanelVisibilityUpdated", parameter => { IsBarsMachiningTimePanelVisible = Convert.ToBoolean(parameter); });
            Minidiator.Register("MainBarsNestingWorkListVisibilityUpdated", parameter => { IsBarsNestingWorkListVisible = Convert.ToBoolean(parameter); });
            Minidiator.Register("MainMultiScalingVisibilityUpdated", parameter => { IsMultiScalingVisible = Convert.ToBoolean(parameter); });
            Minidiator.Register("MainIsSettingBarsViewerEnabledUpdated", parameter => { Minidiator.Send("SetIsSettingBarsViewerEnabled", Convert.ToBoolean(parameter)); });
            Minidiator.Register("MainSetReportSource", parameter => { ReportSource = parameter?.ToString(); });
            Minidiator.Register("MainGetReportSource", parameter => ReportSource);
            Minidiator.Register("MainTabCallDeleteIfEmptyBlock", parameter => { DeleteIfEmptyBlock(); });
            Minidiator.Register("DisposeAllSceneViewers", parameter => { DisposeSceneViewers(); });

            // Calculation queue
            Minidiator.Register("MainNewJobAddedToCalculationQueue", parameter => { AddToCalculationQueue(parameter as JobViewModel); });
            Minidiator.Register("MainWindowRemoveJobFromCalculationQueue", parameter => { JobCalculationList = JobCalculationList.Where(job => job.JobID != parameter?.ToString()).ToList(); });
            Minidiator.Register("MainIsBlankInCalculationQueue", parameter => JobCalculationList.Any(job => job.Job.Blank.ID == parameter?.ToString()));
            Minidiator.Register("MainCancelBlankCalculation", parameter => { CancelBlankCalculation(parameter?.ToString()); });
            Minidiator.Register("MainTimerCNCEnablementUpdated", parameter => { calculationTimer.IsEnabled = Convert.ToBoolean(parameter); });
            Minidiator.Register("MainTabViewModel.GetCurrentJobViewModel", parameter => currentJob);
            Minidiator.Register("MainWindowCurrentJobVisibility", parameter => { CurrentJobVisibility = (Visibility)parameter; });
            Minidiator.Register("MainCompletionTimeUpdated", parameter => { CompletionTime = parameter?.ToString(); });
            Minidiator.Register("MainUpdateCurrentJobMillTime", parameter => { CurrentJobMillTime = parameter?.ToString(); });
            Minidiator.Register("SetJobTabJobQueueVisibility", parameter => { IsJobQueueListVisible = Convert.ToBoolean(parameter); });

            // STLs: the holders the listed ones fit, and those the block tab has not assigned (shown in the main view)
            Minidiator.Register("MainTabViewModel.AddStl", parameter => { Stls = new List<STLFileViewModel>(Stls) { parameter as STLFileViewModel }; });
            Minidiator.Register("MainTabViewModel.AddStls", parameter => { Stls = Stls.Concat(parameter as List<STLFileViewModel>).ToList(); });
            Minidiator.Register("StlFileViewModel.OnIsIndicationSetChanged", parameter => { OnPropertyChanged(nameof(HolderTypes)); });
            Minidiator.Register("StlFileViewModel.OnSelectionChanged", parameter => { UpdateBlankStepEnabled(); });
            Minidiator.Register("MainTabViewModel.RemoveStl", parameter => { Stls = Stls.Where(stl => stl != parameter).ToList(); });
        }

        #region Load

        /// <summary>
        /// The window's load sequence: the nesting 3D views, the blank lists, the job list and
        /// queue, the first tab, then the cloud's versions for the licensing tab and the update
        /// dialog. A cloud that cannot be reached leaves the update check out.
        /// </summary>
        public async Task OnLoadWindow(object sender, bool isReload)
        {
            InitializeSimulators();
            // The calculation child reports its mill times through this pipe and waits for it.
            InterProcessCommunication.ListenForColumnsUpdate();

            // The archive refresh creates a missing archive folder, which InitializeJobs reads.
            Minidiator.Send("BlankTabCallRefreshArchive");
            Jobs.InitializeJobs(null, true);
            calculationTimer.Start();
            MainSideTabSelectedIndex = 0;
            MainTopTabSelectedIndex = 0;
            displayMachineRegistrationWindow = machineStore.Machines.Count == 0;

            try
            {
                List<DentalCamVersion> versions = await licenseService.GetDentalCamVersionsAsync();
                // The series names come from the cloud's OEM data as well.
                SendMachineSeries(OEM.Instance.Seriesname(Convert.ToInt16(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal())));
                Minidiator.Send("LicensingTabInitializeUpdates", versions);

                // As in the licensing tab: the newest version among the beta versions when a beta
                // machine is registered, otherwise among the released ones.
                bool installBetaVersions = machineStore.BetaMachineCounter > 0;
                newestUpdateVersion = versions.Where(version => version.BetaTest == installBetaVersions)
                    .Aggregate((DentalCamVersion)null, (newest, version) => newest == null || version.Version > newest.Version ? version : newest);
                // "Don't show again" stores the version it was ticked for (UpdateWindowViewModel).
                IsUpdateAvailable = newestUpdateVersion != null && newestUpdateVersion.Version > VhfVersion.Parse(Constants.Version)
                    && newestUpdateVersion.Version.ToString() != GlobalV.S[(int)ParameterAddresses.HK.Set.UpdateDialogVersion].GetVal().ToString();
                UpdateAvailabilityChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>The nesting's 3D views; the calculation child, which has no window, makes them at its start.</summary>
        public void InitializeSimulators()
        {
            // The object lists are made before the simulators are handed out: InitializeObjectList
            // takes the one MainGetMainSimulator answers for a simulator it already lists.
            var (main, settingBars, stlFile) = Main.InitializeVisualizer();
            World3D.Instance.InitializeObjectList(main);
            World3D.Instance.InitializeObjectList(settingBars);
            World3D.Instance.InitializeObjectList(stlFile);
            (mainSimulator, settingBarsSimulator, stlFileSimulator) = (main, settingBars, stlFile);
            MainSimulatorVisualizer?.Initialize(new MachineTreeViewModel(mainSimulator));
            MainSettingBarsSimulatorVisualizer?.Initialize(new MachineTreeViewModel(settingBarsSimulator));
            StlFilesimulatorVisualizerSTL?.Initialize(new MachineTreeViewModel(stlFileSimulator));
        }

        /// <summary>
        /// Polls the automatic STL import folder (settings) every 3 seconds, imports each new STL
        /// file and offers it to the blank tab and to the block workflow. Only the first call
        /// starts the timer.
        /// </summary>
        public void StartAutoImportStlTimer()
        {
            if (autoImportStlTimer != null)
                return;

            autoImportStlTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            autoImportStlTimer.Tick += (sender, e) =>
            {
                string folder = GlobalV.S[(int)ParameterAddresses.HK.Set.STLimpPath].GetVal().ToString();
                if (!Directory.Exists(folder))
                    return;

                ImportStls(Directory.GetFiles(folder, "*.stl").Where(autoImportedStls.Add));
            };
            autoImportStlTimer.Start();
        }

        /// <summary>
        /// Imports each STL file (auto import and files dropped on the window) and offers it to
        /// the blank tab and to the block workflow.
        /// </summary>
        public void ImportStls(IEnumerable<string> files)
        {
            foreach (string file in files)
            {
                try
                {
                    // Prepares the file into the program's import folder (preview, heights).
                    // No indication yet (-1); "used" makes UpdateProperties fill in the name.
                    var stl = new STLFileViewModel(file, -1, false, false, "", 0, Tx.T("Material.Undefined"), true);
                    if (!stl.TransferToImpFolder(false))
                        continue;
                    stl.UpdateProperties();
                    Minidiator.Send("BlankTabAddSTLSelectionItem", stl);
                    Minidiator.Send("BlockWorkflowBlankTabViewModel.AddUnassignedStl", stl);
                    OnPropertyChanged(nameof(HolderTypes));
                }
                catch (Exception ex)
                {
                    ExceptionHandler.TraceException(ex);
                }
            }
        }

        /// <summary>Hands the machine series to the blank tabs and to the block workflow, which places its slots for it.</summary>
        public static void SendMachineSeries(string seriesName)
        {
            Minidiator.Send("BlockWorkflowBlankTabViewModel.SetMachineType", seriesName);
            Minidiator.Send("BlankTabSelectedMachineTypeUpdated", seriesName);
        }

        /// <summary>Releases every 3D view before the program ends: its own and those of the other panels.</summary>
        private void DisposeSceneViewers()
        {
            MainSimulatorVisualizer?.Dispose();
            MainSettingBarsSimulatorVisualizer?.Dispose();
            StlFilesimulatorVisualizerSTL?.Dispose();
            Minidiator.Send("BlankInfoDisposeVisualizer");
            Minidiator.Send("CalculationTabDisposeVisualizer");
            Minidiator.Send("BlockWorkflowBlankTabDisposeVisualizer");
            Minidiator.Send("STLSelectionDisposeVisualizer");
        }

        #endregion

        #region Navigation

        /// <summary>
        /// Drawer navigation (0 workflow, 1 blank archive, 2 job queue). Refused while the
        /// navigation is disabled: a blank is loading or an editing function keeps the nesting.
        /// </summary>
        public void TryNavigateToTab(int index)
        {
            if (!IsMainNavigationPanelEnabled)
                return;

            MainSideTabSelectedIndex = index;
        }

        public void GoToNesting()
        {
            MainSideTabSelectedIndex = 0;
            MainTopTabSelectedIndex = WorkflowStepKind.Nesting;
        }

        public void GoBackToBlankArchive()
        {
            GoToBlankArchiveTab();
        }

        public void GoToBlankArchiveTab()
        {
            MainSideTabSelectedIndex = 1;
        }

        public void GoToBlankTab()
        {
            MainSideTabSelectedIndex = 0;
            MainTopTabSelectedIndex = WorkflowStepKind.Blank;
        }

        /// <summary>
        /// Shows the blank details under the blank archive entry: side tab 1 is where the views and
        /// the mouse control look for the blank details' visualizer.
        /// </summary>
        public void GotoBlankDetailTab()
        {
            MainSideTabSelectedIndex = 1;
            ActivePanel = Panels.BlankInfo;
        }

        public void GoToJobQueueTab()
        {
            MainSideTabSelectedIndex = 2;
        }

        public void ShowSettings()
        {
            ActivePanel = Panels.Settings;
            Minidiator.Send("MainSettingsTabOpened");
            Minidiator.Send("LicensingTabOpened");
        }

        /// <summary>A blank loaded from the blank details goes straight to nesting: no step may be chosen by hand.</summary>
        public void DisableWorkflowSteps()
        {
            foreach (var step in Workflow.Steps)
                step.IsEnabled = false;
        }

        /// <summary>
        /// A change of the settings tab refreshes the settings and licensing tabs; a change of the
        /// workflow step to nesting with a blank loaded puts the mouse into nesting mode.
        /// </summary>
        private void OnMainTopTabControlSelectionChanged()
        {
            if (ActivePanel == Panels.Settings)
            {
                Minidiator.Send("MainSettingsTabOpened");
                Minidiator.Send("LicensingTabOpened");
                return;
            }

            OnPropertyChanged(nameof(MainTopTabSelectedIndex));
            if (Workflow.ActiveStep?.Kind == WorkflowStepKind.Nesting && Nesting.GetBlank() != null)
                Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.Nesting);
        }

        /// <summary>Opens the online help page of the topic in the program's language.</summary>
        public void InvokeHelp(string topic)
        {
            string helpLanguage = DentalCAM.Localization.Language.GetCurrentLanguage().HelpLanguageId;
            Process.Start(new ProcessStartInfo($"https://help.example/{helpLanguage}/cam9/{topic}") { UseShellExecute = true });
        }

        #endregion

        #region Nesting

        public bool ConfirmExitNesting()
        {
            string reply = "";
            return MessageWindowLogic.OpenDialog(Tx.T("Nesting.ConfirmExit"), MessageWindowLogic.Style.YesNo, ref reply, true) == MessageWindowLogic.ResultConfirmed;
        }

        /// <summary>
        /// Leaves the nesting (the blank is saved on the way) and goes back to the first workflow
        /// step; a block blank whose blocks are all deleted is deleted instead of kept in the archive.
        /// </summary>
        public void DeleteIfEmptyBlock()
        {
            Blank blank = Nesting.GetBlank();
            bool isEmptyBlock = blank != null && blank.GetBlockMaterialIDs(false).Count == 0
                && Module.Material.GetMaterialShape(blank.GetMaterialID()) == ParameterAddresses.CAMMaterialShape.Block;

            Nesting.Reset_Renamed(Convert.ToByte(isEmptyBlock));
            if (isEmptyBlock)
                Minidiator.Send("BlankTabDeleteBlankByFolderName", blank.FolderName);
            MainTopTabSelectedIndex = 0;
        }

        #endregion

        #region Calculation queue

        private void AddToCalculationQueue(JobViewModel job)
        {
            if (!JobCalculationList.Any(queued => queued.JobID == job.JobID))
                JobCalculationList = new List<JobViewModel>(JobCalculationList) { job };
        }

        private void CancelBlankCalculation(string blankID)
        {
            JobCalculationList = JobCalculationList.Where(job => job.Job.Blank.ID != blankID).ToList();
            if (currentJob?.Job.Blank.ID == blankID && ToolPathCalculationModule.CheckIsCalculationInProgress())
                currentJob.StopCalculation(false);
        }

        /// <summary>
        /// Timer tick: while a calculation runs, its progress goes to the progress bars; when none
        /// runs, the first ready job of the queue leaves it and is calculated (in a child process),
        /// and the job queue shows it as the current job.
        /// </summary>
        private void StartNextCalculation()
        {
            // One read of the progress file: above 0 while a calculation runs.
            int progress = ToolPathCalculationModule.CheckCalculationProgress();
            if (progress > 0)
            {
                Minidiator.Send("SetToolPathProgressBarValue", progress);
                return;
            }
            JobViewModel job = JobCalculationList.FirstOrDefault(queued => queued.Job.IsReadyForCalculation);
            if (job == null)
                return;

            JobCalculationList = JobCalculationList.Where(queued => queued != job).ToList();
            currentJob = job;
            ToolPathCalculationModule.StartCalculation(job.Job.Folderpath, licenseService);
            CurrentJobVisibility = Visibility.Visible;
            Minidiator.Send("CalculationTabCurrentJobVisibility", Visibility.Visible);
            Minidiator.Send("CalculationTabViewModelAssignResidualStartRefresh", job.Job.Folderpath);
        }

        #endregion

        /// <summary>
        /// The STLs of the selection step's list. Read from the blank tab directly: its
        /// BlankTabSelectedSTLs answer follows the panel the chosen holder shows (block: the
        /// assigned STLs), which would empty the holder list.
        /// </summary>
        private IEnumerable<STLFileViewModel> ListedStls() => BlankTabViewModel.STLSelectionList;

        /// <summary>The blank step can be chosen while a listed STL that fits the chosen holder is selected.</summary>
        private void UpdateBlankStepEnabled() => Workflow.GetStep(WorkflowStepKind.Blank).IsEnabled = ListedStls().Any(stl => stl.IsSelected && stl.IsHolderTypeCompatible);

        private Visibility PanelVisibility(Panels panel) => ActivePanel == panel ? Visibility.Visible : Visibility.Collapsed;

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
