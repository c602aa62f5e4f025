/*
 * Drives the STL editing side panel of the nesting screen. It holds the expanded, visibility and
 * hit-test flags that the panel's expanders and buttons bind to, and turns each expander command
 * into an editing mode. Entering a mode goes through OnSTLEdit, which fetches the selected work,
 * disables it in the main scene, saves the blank and calls LoadWork and Define; the mode's own
 * handler then passes the work to the matching sub-editor through string-keyed Minidiator
 * messages. Save and close commands pick a sub-editor by panel index 0–6, and
 * OnQuitSTLEditButtonPressed with ExitSTLEdit then reapply the work's transform and re-enable
 * navigation. GlobalV.WorkflowIndex is shared state: it is 1 after a work is loaded, 2 once a
 * sub-editor has started and 0 on exit, and each expander handler continues only if it is still 1
 * after OnSTLEdit.
 */
using MaterialDesignThemes.Wpf;
using DentalCAM.ViewModels.Module;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using static DentalCAM.ViewModels.Module.Import;
using static DentalCAM.ViewModels.Module.World3D;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using static DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants;
using System.IO;
using Unclassified.TxLib;
using System.Runtime.CompilerServices;
using System.Threading;
using MeldeRix.CNCSimVisualization;
using MeldeRix.CNCSim;
using DentalCAM.Utils;
using System.Windows.Threading;

namespace DentalCAM.ViewModels
{
    public class STLEditViewModel : ViewModelBase
    {
        /// <summary>
        /// Work under edit. LoadWork assigns it, and OnSTLEdit clears it when nothing is selected.
        /// Handlers that read it after OnSTLEdit returns true rely on that call having gone through
        /// LoadWork.
        /// </summary>
        private Module.Work W;
        /// <summary>
        /// Starts at -1. Save, close and every refused edit set it back to -1 through
        /// CurrentlySelectedIndex, so the _isInitialized gate in that setter applies.
        /// </summary>
        private int _currentlySelectedIndex = -1;
        /// <summary>
        /// Gate used by the CurrentlySelectedIndex setter. While it is false, the next assignment
        /// only sets it to true and discards the value.
        /// </summary>
        private bool _isInitialized;

        #region [ Notify Properties ]
        /// <summary>
        /// The Is...Expanded flags are bound to the panel expanders. A handler sets its own flag
        /// back to false to close the expander again when it refuses to start an edit.
        /// </summary>
        private bool _isEditOrientationExpanded;
        public bool IsEditOrientationExpanded
        {
            get
            {
                return _isEditOrientationExpanded;
            }
            set
            {
                _isEditOrientationExpanded = value;
                OnPropertyChanged("IsEditOrientationExpanded");
            }
        }

        private bool _isEditDrillingsExpanded;
        public bool IsEditDrillingsExpanded
        {
            get { return _isEditDrillingsExpanded; }
            set 
            {
                _isEditDrillingsExpanded = value;
                OnPropertyChanged("IsEditDrillingsExpanded");             
            }
        }

        private bool _isEditCavitiesExpanded;
        public bool IsEditCavitiesExpanded
        {
            get { return _isEditCavitiesExpanded; }
            set
            {
                _isEditCavitiesExpanded = value;
                OnPropertyChanged("IsEditCavitiesExpanded");
            }
        }

        private bool _isEditAttachmentsExpanded;
        public bool IsEditAttachmentsExpanded
        {
            get { return _isEditAttachmentsExpanded; }
            set
            {
                _isEditAttachmentsExpanded = value;
                OnPropertyChanged("IsEditAttachmentsExpanded");
            }
        }

        private bool _isEditSinterBarsExpanded;
        public bool IsEditSinterBarsExpanded
        {
            get { return _isEditSinterBarsExpanded; }
            set
            {
                _isEditSinterBarsExpanded = value;
                OnPropertyChanged("IsEditSinterBarsExpanded");
            }
        }

        private bool _isEditDropsExpanded;
        public bool IsEditDropsExpanded
        {
            get { return _isEditDropsExpanded; }
            set
            {
                _isEditDropsExpanded = value;
                OnPropertyChanged("IsEditDropsExpanded");
            }
        }

        private bool _isEditCClampExpanded;
        public bool IsEditCClampExpanded
        {
            get { return _isEditCClampExpanded; }
            set
            {
                // Collapsing asks the C-clamp editor whether the pane may close. When
                // "CClampGetIsConfirmed" converts to false, the field keeps true, but
                // PropertyChanged is still raised below, so the bound expander reads true again
                // and reopens. Convert.ToBoolean turns a null reply into false.
                if (!value) // If pane is closed then ask if pane may be closed
                {
                    bool isUpdated = Convert.ToBoolean(Minidiator.Send("CClampGetIsConfirmed"));
                    if (isUpdated)
                    {
                        _isEditCClampExpanded = value;
                    }
                }
                else // Else carry on as normal
                {
                    _isEditCClampExpanded = value;
                }
                OnPropertyChanged("IsEditCClampExpanded");
            }
        }

        public int CurrentlySelectedIndex
        {
            get
            {
                return _currentlySelectedIndex;
            }
            // While _isInitialized is false, the first write is swallowed and only sets the flag.
            // Example: a refused edit stores -1 and clears the flag; a binding then writes 3, the
            // flag becomes true and the value stays -1; a later write of 2 is stored.
            // PropertyChanged fires in both cases.
            set
            {
                if (_isInitialized)
                {
                    _currentlySelectedIndex = value;
                }
                else
                {
                    _isInitialized = true;
                }
                OnPropertyChanged("CurrentlySelectedIndex");
            }
        }

        #region Hit test visibility properties

        /// <summary>
        /// Hit-test flags enable or disable each panel's button. Each edit handler turns off all
        /// buttons except its own, so no second editor can be opened, and ResetAllHitTestVisibility
        /// turns them back on.
        /// </summary>
        private bool _setBarsIsHitTestVisible;
        public bool SetBarsIsHitTestVisible
        {
            get { return _setBarsIsHitTestVisible; }
            set
            {
                _setBarsIsHitTestVisible = value;
                OnPropertyChanged("SetBarsIsHitTestVisible");
            }
        }

        private bool _workAlignmentIsHitTestVisible;
        public bool WorkAlignmentIsHitTestVisible
        {
            get { return _workAlignmentIsHitTestVisible; }
            set
            {
                _workAlignmentIsHitTestVisible = value;
                OnPropertyChanged("WorkAlignmentIsHitTestVisible");
            }
        }

        private bool _editDrillingsIsHitTestVisible;
        public bool EditDrillingsIsHitTestVisible
        {
            get { return _editDrillingsIsHitTestVisible; }
            set
            {
                _editDrillingsIsHitTestVisible = value;
                OnPropertyChanged("EditDrillingsIsHitTestVisible");
            }
        }

        private bool _editCavitiesIsHitTestVisible;
        public bool EditCavitiesIsHitTestVisible
        {
            get { return _editCavitiesIsHitTestVisible; }
            set
            {
                _editCavitiesIsHitTestVisible = value;
                OnPropertyChanged("EditCavitiesIsHitTestVisible");
            }
        }

        private bool _editSinterBarIsHitTestVisible;
        public bool EditSinterBarIsHitTestVisible
        {
            get { return _editSinterBarIsHitTestVisible; }
            set
            {
                _editSinterBarIsHitTestVisible = value;
                OnPropertyChanged("EditSinterBarIsHitTestVisible");
            }
        }

        private bool _editDropsIsHitTestVisible;
        public bool EditDropsIsHitTestVisible
        {
            get { return _editDropsIsHitTestVisible; }
            set
            {
                _editDropsIsHitTestVisible = value;
                OnPropertyChanged("EditDropsIsHitTestVisible");
            }
        }

        private bool _editAttachmentsIsHitTestVisible;
        public bool EditAttachmentsIsHitTestVisible
        {
            get { return _editAttachmentsIsHitTestVisible; }
            set
            {
                _editAttachmentsIsHitTestVisible = value;
                OnPropertyChanged("EditAttachmentsIsHitTestVisible");
            }
        }

        private bool _isWorkAlignmentButtonActivated;
        public bool IsWorkAlignmentButtonActivated
        {
            get { return _isWorkAlignmentButtonActivated; }
            set
            {
                // Activating work alignment speeds up the main visualizer's redraw from 200 ms to
                // 10 ms, and deactivating it slows it back down. If the "MainGetMainVisualizer"
                // reply is not a SimulatorVisualizer, the interval is left alone but the flag is
                // still stored.
                SimulatorVisualizer MainVisualizer = Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer;
                if (MainVisualizer != null)
                {
                    if (value)
                    {
                        MainVisualizer.RefreshTimerInterval = TimeSpan.FromMilliseconds(10);
                    }
                    else
                    {
                        MainVisualizer.RefreshTimerInterval = TimeSpan.FromMilliseconds(200);
                    }
                }

                _isWorkAlignmentButtonActivated = value;
                OnPropertyChanged("IsWorkAlignmentButtonActivated");
            }
        }

        private bool _isEditDrillingsButtonActivated;
        public bool IsEditDrillingsButtonActivated
        {
            get { return _isEditDrillingsButtonActivated; }
            set
            {
                _isEditDrillingsButtonActivated = value;
                OnPropertyChanged("IsEditDrillingsButtonActivated");
            }
        }

        private bool _isEditCavitiesButtonActivated;
        public bool IsEditCavitiesButtonActivated
        {
            get { return _isEditCavitiesButtonActivated; }
            set
            {
                _isEditCavitiesButtonActivated = value;
                OnPropertyChanged("IsEditCavitiesButtonActivated");
            }
        }

        private bool _CClampIsHitTestVisible;
        public bool CClampIsHitTestVisible
        {
            get { return _CClampIsHitTestVisible; }
            set
            {
                _CClampIsHitTestVisible = value;
                OnPropertyChanged("CClampIsHitTestVisible");
            }
        }
        #endregion Hit test visibility properties

        #region Panel visibility properties
        /// <summary>
        /// The Visibility enum's default is Visible, so every panel starts visible until
        /// ResetAllHitTestVisibility or Define collapses it.
        /// </summary>
        private Visibility _setBarsVisibility;
        public Visibility SetBarsVisibility
        {
            get { return _setBarsVisibility; }
            set
            {
                _setBarsVisibility = value;
                OnPropertyChanged("SetBarsVisibility");
            }
        }

        private Visibility _workAlignmentVisibility;
        public Visibility WorkAlignmentVisibility
        {
            get { return _workAlignmentVisibility; }
            set
            {
                _workAlignmentVisibility = value;
                OnPropertyChanged("WorkAlignmentVisibility");
            }
        }
        
        private Visibility _editDrillingsVisibility;
        public Visibility EditDrillingsVisibility
        {
            get { return _editDrillingsVisibility; }
            set
            {
                _editDrillingsVisibility = value;
                OnPropertyChanged("EditDrillingsVisibility");
            }
        }

        private Visibility _editCavitiesVisibility;
        public Visibility EditCavitiesVisibility
        {
            get { return _editCavitiesVisibility; }
            set
            {
                _editCavitiesVisibility = value;
                OnPropertyChanged("EditCavitiesVisibility");
            }
        }

        private Visibility _editAttachmentsVisibility;
        public Visibility EditAttachmentsVisibility
        {
            get { return _editAttachmentsVisibility; }
            set
            {
                _editAttachmentsVisibility = value;
                OnPropertyChanged("EditAttachmentsVisibility");
            }
        }

        private Visibility _editSinterBarsVisibility;
        public Visibility EditSinterBarsVisibility
        {
            get { return _editSinterBarsVisibility; }
            set
            {
                _editSinterBarsVisibility = value;
                OnPropertyChanged("EditSinterBarsVisibility");
            }
        }

        private Visibility _editDropsVisibility;
        public Visibility EditDropsVisibility
        {
            get { return _editDropsVisibility; }
            set
            {
                _editDropsVisibility = value;
                OnPropertyChanged("EditDropsVisibility");
            }
        }

        private Visibility _CClampVisibility;
        public Visibility CClampVisibility
        {
            get { return _CClampVisibility; }
            set
            {
                _CClampVisibility = value;
                OnPropertyChanged("CClampVisibility");
            }
        }
        #endregion Panel visibility properties

        /// <summary>
        /// Also written through "STLEditIsSetPinPanelExpanded" and read through
        /// "GetSetSideBarVisulizerVisibility", so other view models follow the set-pin panel state
        /// through this property.
        /// </summary>
        private bool _isSetPinPanelExpanded;
        public bool IsSetPinPanelExpanded
        {
            get { return _isSetPinPanelExpanded; }
            set
            {
                _isSetPinPanelExpanded = value;
                OnPropertyChanged("IsSetPinPanelExpanded");             
            }
        }

        private bool _isEditSinterBarsPanelExpanded;
        public bool IsEditSinterBarsPanelExpanded
        {
            get { return _isEditSinterBarsPanelExpanded; }
            set
            {
                _isEditSinterBarsPanelExpanded = value;
                OnPropertyChanged("IsEditSinterBarsPanelExpanded");             
            }
        }

        private bool _isEditDropsPanelExpanded;
        public bool IsEditDropsPanelExpanded
        {
            get { return _isEditDropsPanelExpanded; }
            set
            {
                _isEditDropsPanelExpanded = value;
                OnPropertyChanged("IsEditDropsPanelExpanded");
            }
        }

        private bool _isSTLEditPanelExpanded;
        public bool IsSTLEditPanelExpanded
        {
            get { return _isSTLEditPanelExpanded; }
            set
            {
                _isSTLEditPanelExpanded = value;
                // Closing the whole STL edit panel also closes the nested set-pin panel. Opening
                // it leaves the set-pin panel as it was.
                if (value == false)
                {
                    IsSetPinPanelExpanded = false;
                }
                OnPropertyChanged("IsSTLEditPanelExpanded");
            }
        }
        #endregion [ Notify Properties ]

        /// <summary>
        /// Most expander commands cast their parameter with "as RoutedEventArgs" and then set
        /// Handled on it, so the view must pass the routed event args; any other parameter arrives
        /// as null.
        /// </summary>
        public DelegateCommand SaveSTLEditorOption { get; private set; }
        public DelegateCommand CloseSTLEditorOption { get; private set; }
        public DelegateCommand SetPinsPanelExpandedCommand { get; private set; }
        public DelegateCommand SetPinsPanelCollapsedCommand { get; private set; }
        public DelegateCommand AdjustOrientationPanelExpandedCommand { get; private set; }
        public DelegateCommand AdjustOrientationPanelCollapsedCommand { get; private set; }
        public DelegateCommand EditDrillingsPanelExpandedCommand { get; private set; }
        public DelegateCommand EditCavitiesPanelExpandedCommand { get; private set; }
        public DelegateCommand EditSinterBarButtonPressedCommand { get; private set; }
        public DelegateCommand EditDropsPanelExpandedCommand { get; private set; }
        public DelegateCommand EditAttachmentsPanelExpandedCommand { get; private set; }
        public DelegateCommand CClampPanelExpandedCommand { get; private set; }
        /// <summary>
        /// Executed directly by OnAdjustOrientationPanelCollapsed with true, which tells
        /// OnQuitSTLEditButtonPressed not to recover cached bars itself.
        /// </summary>
        public DelegateCommand QuitSTLEditButtonPressedCommand { get; private set; }

        #region Editing Interaction commands
        public DelegateCommand EditingFunctionsPanelExpandedCommand { get; private set; }
        public DelegateCommand EditingFunctionsPanelCollapsedCommand { get; private set; }
        #endregion Editing Interaction commands

        /// <summary>
        /// Set once by the constructor. Nothing here resets it, so later constructions throw.
        /// </summary>
        public static STLEditViewModel Instance { get; private set; }

        public STLEditViewModel()
        {
            if (STLEditViewModel.Instance != null)
            {
                // Enforces a single instance, because the Minidiator keys below can only route to
                // one handler set.
                throw new Exception("Cannot create multiple instances of STLEditViewModel");
            }
            Instance = this;

            #region Notify Property Defaults
            // Only hit-test defaults are set here; the Visibility properties keep their Visible
            // default until ResetAllHitTestVisibility runs.
            WorkAlignmentIsHitTestVisible = true;
            EditDrillingsIsHitTestVisible = true;
            EditCavitiesIsHitTestVisible = true;
            EditSinterBarIsHitTestVisible = true;
            EditDropsIsHitTestVisible = true;
            EditAttachmentsIsHitTestVisible = true;
            CClampIsHitTestVisible = true;
            SetBarsIsHitTestVisible = true;
            #endregion Notify Property Defaults

            #region Commands
            SetPinsPanelExpandedCommand = new DelegateCommand((parameter) => OnSetPinsPanelExpanded(parameter as RoutedEventArgs));
            SetPinsPanelCollapsedCommand = new DelegateCommand((parameter) => OnSetPinsPanelCollapsed());
            AdjustOrientationPanelExpandedCommand = new DelegateCommand((parameter) => OnAdjustOrientationPanelExpanded(parameter as RoutedEventArgs));
            AdjustOrientationPanelCollapsedCommand = new DelegateCommand((parameter) => OnAdjustOrientationPanelCollapsed());
            EditDrillingsPanelExpandedCommand = new DelegateCommand((parameter) => OnEditDrillingsButtonPressed(parameter as RoutedEventArgs));
            EditCavitiesPanelExpandedCommand = new DelegateCommand((parameter) => OnEditCavitiesButtonPressed(parameter as RoutedEventArgs));
            EditSinterBarButtonPressedCommand = new DelegateCommand((parameter) => OnEditSinterBarButtonPressed(parameter as RoutedEventArgs));
            EditDropsPanelExpandedCommand = new DelegateCommand((parameter) => OnEditDropsPanelExpanded(parameter as RoutedEventArgs));
            EditAttachmentsPanelExpandedCommand = new DelegateCommand((parameter) => OnEditAttachmentsPanelExpanded(parameter as RoutedEventArgs));
            CClampPanelExpandedCommand = new DelegateCommand((parameter) => OnCClampPanelExpanded(parameter as RoutedEventArgs));
            QuitSTLEditButtonPressedCommand = new DelegateCommand((parameter) => OnQuitSTLEditButtonPressed(parameter));
            SaveSTLEditorOption = new DelegateCommand((parameter) => OnSaveSTLEditorOption(parameter));
            CloseSTLEditorOption = new DelegateCommand((parameter) => OnCloseSTLEditorOption(parameter));
            // Expanding the editing-functions panel re-runs Define so that sub-editors and C-clamp
            // visibility match the current material. Collapsing it does nothing.
            EditingFunctionsPanelExpandedCommand = new DelegateCommand((parameter) => Define());
            EditingFunctionsPanelCollapsedCommand = new DelegateCommand((parameter) => { return; });
            #endregion Commands

            #region Minidiator Setup
            // Public entry points for other view models. LoadWork and LoadPrepFolder cast the
            // parameter to Module.Work, so a parameter of another type throws
            // InvalidCastException. Keys that return a value (selected index, panel state) answer
            // Send directly, and the assignment lambdas also return the assigned value.
            Minidiator.Register("STLEditCallLoadWork", (parameter) => LoadWork((Module.Work)parameter));
            Minidiator.Register("STLEditCallDefine", (parameter) => Define());
            Minidiator.Register("STLEditCallLoadPrepFolder", (parameter) => LoadPrepFolder((Module.Work)parameter));
            Minidiator.Register("STLEditCallExitSTLedit", (parameter) => ExitSTLEdit());
            Minidiator.Register("STLEditGetCurrentlySelectedIndex", (parameter) => CurrentlySelectedIndex);
            Minidiator.Register("STLEditResetEdit", (parameter) => ResetEdit());
            Minidiator.Register("STLEditIsEditDrillingsExpandedReset", (parameter) => IsEditDrillingsExpanded = false);
            Minidiator.Register("STLEditIsEditCavitiesExpandedReset", (parameter) => IsEditCavitiesExpanded = false);
            Minidiator.Register("STLEditIsEditAttachmentsExpandedReset", (parameter) => IsEditAttachmentsExpanded = false);
            Minidiator.Register("STLEditIsEditCClampExpandedReset", (parameter) => IsEditCClampExpanded = false);
            Minidiator.Register("STLEditIsEditDropsExpandedReset", (parameter) => IsEditDropsExpanded = false);
            Minidiator.Register("STLEditIsEditSinterBarsExpandedReset", (parameter) => IsEditSinterBarsExpanded = false);
            // Convert.ToBoolean on a null parameter yields false, so sending this key without a
            // value collapses the panel and, through the setter, the set-pin panel too.
            Minidiator.Register("STLEditIsPanelExpandedUpdated", (parameter) => IsSTLEditPanelExpanded = Convert.ToBoolean(parameter));
            Minidiator.Register("STLEditIsPanelExpanded", (parameter) => IsSTLEditPanelExpanded);
            Minidiator.Register("STLEditIsSetPinPanelExpanded", (parameter) => IsSetPinPanelExpanded = Convert.ToBoolean(parameter));
            Minidiator.Register("GetSetSideBarVisulizerVisibility", (parameter) => IsSetPinPanelExpanded);
            Minidiator.Register("STLEditCallResetAllHitTestVisibility", (parameter) => ResetAllHitTestVisibility());
            #endregion Minidiator Setup
        }

        /// <summary>
        /// Prepares every sub-editor for the current state, then decides C-clamp visibility and
        /// button availability. It is called from OnSTLEdit after LoadWork, from the
        /// editing-functions expander and through "STLEditCallDefine".
        /// </summary>
        public void Define()
        {
            // Only the work, drillings, cavities and drops editors get a define message. Sinter
            // bars, attachments and C-clamp are not defined here.
            Minidiator.Send("STLEditWorkCallDefine");
            Minidiator.Send("STLEditDrillingsCallDefine");
            Minidiator.Send("STLEditCavitiesCallDefine");
            Minidiator.Send("STLEditDropsCallDefine");
            // The C-clamp panel is Visible only when all three hold: the series setting converts
            // to 20, the material's strategy is DiscMilling, and the material ID is not in the
            // listed exclusions. Any other case collapses it.
            CClampVisibility = (Convert.ToInt32(GlobalV.S[Convert.ToInt32(HK.Set.Series)].GetVal()) == 20 && Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(), -1)) == CAMStrategyType.DiscMilling
                && !new List<int> { 159, 200, 202, 204, 246, 247 }.Contains(Nesting.GetMaterialID())) ? Visibility.Visible : Visibility.Collapsed;

            // Panels are reset only in nesting mode. In an editing mode the buttons disabled by
            // the active handler stay disabled.
            if (Mousecontrol.Instance.MouseAction == Mousecontrol.Instance.ma.Nesting)
            {
                ResetAllHitTestVisibility();
            }
            // Runs after the reset above so the reset cannot re-enable the set-bars button for
            // materials whose bars are placed automatically.
            if (Material.MaterialAutoPlaceBar(Nesting.GetMaterialID()) == 1)
            {
                SetBarsIsHitTestVisible = false;
            }
        }

        /// <summary>
        /// Makes cW the edited work and switches the view into STL editing. W must be assigned
        /// before ResetEdit, which does nothing beyond the workflow index when W is null.
        /// </summary>
        public void LoadWork(Module.Work cW)
        {
            W = cW;
            Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.STLedit);

            // Sets the camera from the material of the blank's first shape; ResetEdit repeats this
            // after isolating the work.
            World3D.Instance.SetStandardPerspective((Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer), 0, Nesting.GetBlank().GetShape(0).MaterialID, 0);

            // Marks a work as loaded. The expander handlers check for exactly this value after
            // OnSTLEdit returns.
            GlobalV.WorkflowIndex = 1;
            ResetEdit();
            ResetAllHitTestVisibility();

            // Navigation stays locked until ExitSTLEdit or the set-pins collapse calls
            // AllowLeavingNesting.
            PreventLeavingNesting();
        }

        /// <summary>
        /// Puts the view back into plain STL editing of W. It is also reachable through
        /// "STLEditResetEdit", which OnQuitSTLEditButtonPressed sends before exiting.
        /// </summary>
        public void ResetEdit()
        {
            GlobalV.WorkflowIndex = 1;
            if (W != null)
            {
                Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.STLedit);
                // Shows only W in the main simulator, using its Nest_Windex parameter as the work
                // index. Convert.ToInt16 throws OverflowException for values outside the short
                // range.
                World3D.Instance.ShowOnlyWork(Minidiator.Send("MainGetMainSimulator") as Simulator, Convert.ToInt16(W.GetParameter(Nest_Windex)), 0, 0, 0);
                World3D.Instance.SetStandardPerspective((Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer), 0, Nesting.GetBlank().GetShape(0).MaterialID, 0);
            }
        }

        /// <summary>
        /// Raised by PrepareBarVisualizerForAutoBar with a fresh TaskEventArgs whose Done event a
        /// subscriber can signal.
        /// </summary>
        public event EventHandler<TaskEventArgs> AutoBarStarting;
        public event EventHandler AutoBarDone;
        /// <summary>
        /// Raises AutoBarStarting and hands back that call's Done event, so the caller can wait
        /// until subscribers have prepared the bar visualizer. With no subscriber the returned
        /// event stays unsignalled.
        /// </summary>
        public ManualResetEventSlim PrepareBarVisualizerForAutoBar()
        {
            var args = new TaskEventArgs();
            AutoBarStarting?.Invoke(this, args);
            return args.Done;
        }
        /// <summary>
        /// Counterpart of PrepareBarVisualizerForAutoBar. It raises AutoBarDone and does nothing
        /// when no one subscribes.
        /// </summary>
        public void RestoreBarVisualizerForBarEditor()
        {
            AutoBarDone?.Invoke(this, new EventArgs());
        }

        #region Main Ui Event Methods
        /// <summary>
        /// Enters bar placement: every other edit button is disabled (the set-bars button itself
        /// stays enabled), the properties expanders collapse and navigation is locked. Exceptions
        /// are traced, not shown.
        /// </summary>
        private   void OnSetPinsPanelExpanded(RoutedEventArgs args)
        {
            try
            {
                // Marks the routed event handled so it does not bubble up to enclosing expanders.
                args.Handled = true;

                Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.SetBar);
                WorkAlignmentIsHitTestVisible = false;
                EditDrillingsIsHitTestVisible = false;
                EditCavitiesIsHitTestVisible = false;
                EditSinterBarIsHitTestVisible = false;
                EditDropsIsHitTestVisible = false;
                EditAttachmentsIsHitTestVisible = false;
                CClampIsHitTestVisible = false;
                Minidiator.Send("PropertiesUpdateExpanders", false);
                PreventLeavingNesting();
                // The side-bar message is sent on a thread-pool task, so this handler returns
                // without waiting for it. Exceptions thrown inside that task are not caught by the
                // surrounding try.
                Task.Run(() => Minidiator.Send("SetSideBarVisulizerVisibility", Visibility.Visible));
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
        }
        /// <summary>
        /// Undoes OnSetPinsPanelExpanded in reverse: it hides the side-bar visualizer, restores the
        /// panels, returns the mouse to nesting and unlocks navigation.
        /// </summary>
        private void OnSetPinsPanelCollapsed()
        {
            Minidiator.Send("SetSideBarVisulizerVisibility", Visibility.Collapsed);
            ResetAllHitTestVisibility();
            Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.Nesting);
            AllowLeavingNesting();
        }
        /// <summary>
        /// Leaving work alignment applies the alignment, exits editing, then either restores cached
        /// bars or runs automatic pinning, and finally clears the alignment overlays. async void
        /// means a caller cannot await it, so errors are handled in the catch here.
        /// </summary>
        private async void OnAdjustOrientationPanelCollapsed()
        {
            try
            {
                Minidiator.Send("SetIsWindowLoading", true);
                bool isUpdated = false;
                // W's 4×4 transformation matrix is copied element by element into a fresh
                // float[4,4] before being sent, so the work editor receives a separate array. With
                // no W or no matrix, isUpdated stays false.
                if ((W != null) && (W.transformationMatrix != null))
                {
                    var nativeTransformationMatrix = W.transformationMatrix;
                    float[,] tfM = new float[4, 4];
                    for (int i = 0; i < 4; i++)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            tfM[i, j] = nativeTransformationMatrix[i, j];
                        }
                    }
                    // The reply is unboxed to bool. A null reply throws, and the catch below
                    // handles it.
                    isUpdated = (bool)Minidiator.Send("STLEditWorkCallUpdateParameters", tfM);
                }
                // Passing true stops the quit handler from restoring bars itself; this method
                // decides that below, once isUpdated is known.
                QuitSTLEditButtonPressedCommand.Execute(true);
                Minidiator.Send("SetIsWindowLoading", false);

                if (W != null)
                {
                    // Cached bars come back only if the alignment produced no update. Otherwise,
                    // or when there is no cache, automatic pinning runs if it is enabled and the
                    // material is neither prefab nor IOP. Example: isUpdated false with 2 saved
                    // bars recovers them, and isUpdated true goes on to the pinning check.
                    if (!isUpdated && (W.savedBars != null) && (W.savedBars.Count > 0))
                    {
                        W.RecoverBarFromCache();
                    }
                    else if (Convert.ToBoolean(GlobalV.S[(int)HK.Set.AutomaticPinningEnabled].GetVal())
                        && Material.GetMaterialShape(Nesting.GetMaterialID()) != CAMMaterialShape.Prefab
                        && Material.MaterialIsIOP(Nesting.GetMaterialID()) != 1)
                    {
                        var args = new Tuple<short, bool>(Convert.ToInt16(W.GetParameter(Nest_Windex)), false);
                        // Awaited, so the overlay removal below waits until pinning has finished.
                        // The loading indicator is already hidden at this point.
                        await (Task<object>)Mediator.Instance.SendTask("PropertiesCallAutomaticPinning", args);
                    }
                }
                World3D.Instance.Remove3D(Minidiator.Send("MainGetMainSimulator") as Simulator, World3D.Instance.Typ3D.GraficElement, 0, 0);
                World3D.Instance.Remove3D(Minidiator.Send("MainGetMainSimulator") as Simulator, World3D.Instance.Typ3D.GraficSegment, 0, 0);
            }
            catch (Exception e)
            {
                // An exception from the await also lands here, because the method is async.
                Minidiator.Send("SetIsWindowLoading", false);
                ExceptionHandler.ShowException(e);
            }
        }
        /// <summary>
        /// Opens work alignment for the selected work. It refuses while sinter bars are on, drops
        /// exist or a C-clamp point is set, and asks before discarding connecting bars.
        /// </summary>
        private void OnAdjustOrientationPanelExpanded(RoutedEventArgs args)
        {
            args.Handled = true;

            if (OnSTLEdit() == false || GlobalV.WorkflowIndex != 1)
            {
                IsEditOrientationExpanded = false;
                return;
            }

            // W holds bars: savedBars is cleared first, then the dialog asks about message 605.
            // Answer 1 removes the bars with false and continues; any other answer removes them
            // with true and closes the expander.
            if (W.HasBar())
            {
                string sW1 = "";
                W.savedBars = null;
                if (MessageWindowLogic.OpenDialog(Language.GEx(605).ToString(), 1, ref sW1) == 1)
                {
                    W.RemoveBarsFromWork(false);
                }
                else
                {
                    W.RemoveBarsFromWork(true);
                    IsEditOrientationExpanded = false;
                    return;
                }
            }

            short n = 0;
            string s = "";
            int iButton = 0;

            // Reset UI commands:
            IsWorkAlignmentButtonActivated = true;
            // Together with the alignment button activation just above, this leaves only the
            // alignment panel usable and speeds up the visualizer through
            // IsWorkAlignmentButtonActivated.
            IsEditDrillingsButtonActivated = false;
            IsEditCavitiesButtonActivated = false;
            EditDrillingsIsHitTestVisible = false;
            EditCavitiesIsHitTestVisible = false;
            EditSinterBarIsHitTestVisible = false;
            EditDropsIsHitTestVisible = false;
            EditAttachmentsIsHitTestVisible = false;
            CClampIsHitTestVisible = false;
            SetBarsIsHitTestVisible = false;

            // ##### 1 die Schieneninformationen muessen geloescht werden ########

            if (Convert.ToDouble(W.GetParameter(Nest_SB_On)) == 1) n = 1;

            // ##### 1.1 Sinterbruecken muessen entfernt werden #######

            else if (W.DropCount() > 0) n = 3; //-----Abfrage Drops!--------

            // ##### 1.3 Knuefel vorhanden ######

            else if (float.TryParse(W.GetParameter(MinCClampPointX)?.ToString(), out float value)) n = 4;

            else
            {
                // Edit - Work
                Minidiator.Send("PropertiesUpdateExpanders", false);
                // No blocking condition, so the work editor receives W and the mouse switches to
                // STL editing.
                Minidiator.Send("STLEditWorkCallLoadWork", W);
                Mousecontrol.Instance.MouseAction = Mousecontrol.Instance.ma.STLedit;
            }


            // iButton is -1 exactly when n is non-zero, so the workflow index moves to 2 only when
            // editing actually started.
            if (n > 0) iButton = -1; // not editable

            // ###### one cannot edit, therefore
            if (iButton >= 0) GlobalV.WorkflowIndex = 2;

            // Refusal: clear the selection through the gate, restore all panels (which also
            // deactivates the alignment button and slows the refresh to 200 ms), close the
            // expander and show the message that matches n.
            if (n > 0)
            {
                CurrentlySelectedIndex = -1;
                _isInitialized = false;
                ResetAllHitTestVisibility();

                if (n == 1)
                {
                    s = Language.GEx(604).ToString();
                    IsEditOrientationExpanded = false;
                }
                else if (n == 3)
                {
                    s = Language.GEx(717).ToString();
                    IsEditOrientationExpanded = false;
                }
                else if (n == 4)
                {
                    s = Language.GEx(729);
                    IsEditOrientationExpanded = false;
                }

                string sW = "";
                MessageWindowLogic.OpenDialog(s, 1, ref sW);
            }
        }
        #endregion

        /// <summary>
        /// Common entry step for every expander. A SelWork of 0 or -1 means nothing is selected: W
        /// is cleared, a selection dialog is shown and the result is false. Otherwise it reloads
        /// the selected work on each call, so W follows the current selection.
        /// </summary>
        private bool OnSTLEdit()
        {
            if ((Mousecontrol.Instance.SelWork == 0) || (Mousecontrol.Instance.SelWork == -1))
            {
                string s1 = "";
                W = null;
                MessageWindowLogic.OpenDialog(Tx.T("Dialog.SelectSTL"), 2, ref s1, true, Tx.T("Dialog.SelectSTLTitle"));
                return (false);
            }

            var workToEdit = GlobalV.Mp.SendWork(Mousecontrol.Instance.SelWork);

            // The work is disabled in the main scene and the blank is saved before LoadWork
            // changes the view.
            Minidiator.Send("MainDisableWork");
            Nesting.SaveBlank(0, "");

            LoadWork(workToEdit);
            Define();

            // Auto pinning and auto nesting are switched off for the duration of the edit.
            // OnQuitSTLEditButtonPressed switches them back on, through the same Mediator.Instance
            // rather than Minidiator.
            Mediator.Instance.Send("PropertiesUpdateIsAutoPinningEnabled", false);
            Mediator.Instance.Send("PropertiesUpdateIsAutoNestingEnabled", false);
            return true;
        }

        #region Main Ui Event Methods
        /// <summary>
        /// Opens drilling editing. Only the sinter-bar flag blocks it; connecting bars are not
        /// checked here.
        /// </summary>
        private void OnEditDrillingsButtonPressed(RoutedEventArgs args)
        {
            args.Handled = true;

            if (OnSTLEdit() == false || GlobalV.WorkflowIndex != 1)
            {
                IsEditDrillingsExpanded = false;
                return;
            }

            IsWorkAlignmentButtonActivated = false;
            IsEditDrillingsButtonActivated = true;
            IsEditCavitiesButtonActivated = false;
            WorkAlignmentIsHitTestVisible = false;
            EditCavitiesIsHitTestVisible = false;
            EditSinterBarIsHitTestVisible = false;
            EditDropsIsHitTestVisible = false;
            EditAttachmentsIsHitTestVisible = false;
            CClampIsHitTestVisible = false;
            SetBarsIsHitTestVisible = false;
            int iButton = 0;
            // n is 1 only when Nest_SB_On converts to 1; that case shows message 604 and closes
            // the expander.
            short n = 0;
            string s = "";

            // ##### Schieneninformationen muessen geloescht werden ########

            if (Convert.ToDouble(W.GetParameter(Nest_SB_On)) == 1) n = 1;

            // Edit - Work

            else
            {
                Minidiator.Send("PropertiesUpdateExpanders", false);
                // The drillings editor gets W, and the properties panel is told that a centered
                // editing function is active before the mouse switches to drilling edit.
                Minidiator.Send("STLEditDrillingsCallLoadWork", W);
                Minidiator.Send("Properties.SetIsCenteredEditingFunctionActive", true);
                Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.EditDrill);
            }

            if (n > 0) iButton = -1; // not editable

            // ###### one cannot edit, therefore
            if (iButton >= 0) GlobalV.WorkflowIndex = 2;

            // Refusal path: same reset sequence as in the alignment handler.
            if (n > 0)
            {
                CurrentlySelectedIndex = -1;
                _isInitialized = false;
                ResetAllHitTestVisibility();

                if (n == 1)
                {
                    s = Language.GEx(604).ToString();
                    IsEditDrillingsExpanded = false;
                }

                string sW = "";
                MessageWindowLogic.OpenDialog(s, 1, ref sW);
            }
        }

        /// <summary>
        /// Opens cavity editing under the same sinter-bar rule as drillings. Here the mouse action
        /// is switched before the cavities editor receives W.
        /// </summary>
        private void OnEditCavitiesButtonPressed(RoutedEventArgs args)
        {
            args.Handled = true;
            if (OnSTLEdit() == false || GlobalV.WorkflowIndex != 1)
            {
                IsEditCavitiesExpanded = false;
                return;
            }

            IsWorkAlignmentButtonActivated = false;
            IsEditDrillingsButtonActivated = false;
            IsEditCavitiesButtonActivated = true;
            WorkAlignmentIsHitTestVisible = false;
            EditDrillingsIsHitTestVisible = false;
            EditSinterBarIsHitTestVisible = false;
            EditDropsIsHitTestVisible = false;
            EditAttachmentsIsHitTestVisible = false;
            CClampIsHitTestVisible = false;
            SetBarsIsHitTestVisible = false;
            int iButton = 0;
            // As in the drillings handler, n is 1 only for an active sinter-bar flag.
            short n = 0; 
            string s = ""; 

            // ##### Schieneninformationen muessen geloescht werden ########

            if (Convert.ToDouble(W.GetParameter(Nest_SB_On)) == 1) n = 1;

            // Edit - Work

            else
            {
                Minidiator.Send("PropertiesUpdateExpanders", false);
                Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.CaviEdit);
                Minidiator.Send("STLEditCavitiesCallLoadWork", W);
                Minidiator.Send("Properties.SetIsCenteredEditingFunctionActive", true);
            }

            if (n > 0) iButton = -1; // not editable

            // ###### one cannot edit, therefore
            if (iButton >= 0) GlobalV.WorkflowIndex = 2;

            // Refusal path: clear the selection, reset the panels, close the expander and show
            // message 604.
            if (n > 0)
            {
                CurrentlySelectedIndex = -1;
                _isInitialized = false;
                ResetAllHitTestVisibility();

                if (n == 1)
                {
                    s = Language.GEx(604).ToString();
                    IsEditCavitiesExpanded = false;
                }

                string sW = "";
                MessageWindowLogic.OpenDialog(s, 1, ref sW);
            }
        }

        /// <summary>
        /// Opens sinter-bar editing. It refuses while connecting bars or a C-clamp point exist, but
        /// lets the user remove the bars and continue.
        /// </summary>
        private void OnEditSinterBarButtonPressed(RoutedEventArgs args)
        {
            args.Handled = true;
            if (OnSTLEdit() == false || GlobalV.WorkflowIndex != 1)
            {
                IsEditSinterBarsExpanded = false;
                return;
            }

            WorkAlignmentIsHitTestVisible = false;
            EditDrillingsIsHitTestVisible = false;
            EditCavitiesIsHitTestVisible = false;
            EditDropsIsHitTestVisible = false;
            EditAttachmentsIsHitTestVisible = false;
            CClampIsHitTestVisible = false;
            SetBarsIsHitTestVisible = false;
            int iButton = 0;
            // n is 2 when the work has bars and 3 when MinCClampPointX parses as a float; bars are
            // checked first.
            short n = 0;
            string s = "";

            // The work is read again from the current selection instead of W; after OnSTLEdit both
            // refer to the same SelWork.
            var tempWork = GlobalV.Mp.SendWork(Mousecontrol.Instance.SelWork);

            // ##### Verbindungsstege darf es nicht geben ! ########

            if (tempWork.HasBar()) n = 2;

            // ##### CClamp-Knuefel vorhanden, nicht editieren ########

            else if (float.TryParse(tempWork.GetParameter(MinCClampPointX)?.ToString(), out float value)) n = 3;
            else
            {
                // Sinter-bar editing starts by calling STLprep_Sintersteg directly, not through a
                // message.
                Minidiator.Send("PropertiesUpdateExpanders", false);
                STLprep_Sintersteg.EditSinterbar(tempWork);
                Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.EditSinterBar);
            }

            if (n > 0) iButton = -1; // not editable

            // ###### one cannot edit, therefore
            if (iButton >= 0) GlobalV.WorkflowIndex = 2;

            if (n > 0)
            {
                CurrentlySelectedIndex = -1;
                _isInitialized = false;
                ResetAllHitTestVisibility();

                // Message 605 for bars, 729 for a C-clamp point; the dialog result matters only
                // for bars.
                if (n == 2) s = Language.GEx(605).ToString();
                else if (n == 3) s = Language.GEx(729);

                string sW = "";
                short ok = MessageWindowLogic.OpenDialog(s, 1, ref sW);
                // Answer 1 to the bar question removes the bars with false and starts sinter-bar
                // editing anyway. The workflow index is set to 2 here because the iButton step
                // above has already been skipped.
                if ((n == 2) && ok == 1)
                {
                    tempWork.RemoveBarsFromWork(false);
                    // Start Edit Sinterbruecken:
                    Minidiator.Send("PropertiesUpdateExpanders", false);
                    STLprep_Sintersteg.EditSinterbar(tempWork);
                    Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.EditSinterBar);
                    GlobalV.WorkflowIndex = 2;
                    return;
                }
                // Any other answer removes the bars with true and closes the expander. For n 3
                // only the message is shown.
                if (n == 2)
                {
                    tempWork.RemoveBarsFromWork(true);
                    IsEditSinterBarsExpanded = false;
                }
            }
        }

        /// <summary>
        /// Opens drop editing. Nothing blocks it, so the workflow index always moves to 2 once
        /// OnSTLEdit succeeds.
        /// </summary>
        private void OnEditDropsPanelExpanded(RoutedEventArgs args)
        {
            args.Handled = true;
            if (OnSTLEdit() == false || GlobalV.WorkflowIndex != 1)
            {
                IsEditDropsExpanded = false;
                return;
            }

            WorkAlignmentIsHitTestVisible = false;
            EditDrillingsIsHitTestVisible = false;
            EditCavitiesIsHitTestVisible = false;
            EditSinterBarIsHitTestVisible = false;
            EditAttachmentsIsHitTestVisible = false;
            CClampIsHitTestVisible = false;
            SetBarsIsHitTestVisible = false;

            // ##### Verbindungsstege duerfen vorhanden sein ########

            Minidiator.Send("PropertiesUpdateExpanders", false);
            // The drops editor gets the work fetched again from the current selection.
            Minidiator.Send("STLEditDropsCallLoadWork", GlobalV.Mp.SendWork(Mousecontrol.Instance.SelWork));
            Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.DropsEdit);
            Minidiator.Send("Properties.SetIsCenteredEditingFunctionActive", true);

            GlobalV.WorkflowIndex = 2;
        }

        /// <summary>
        /// Opens attachment editing with no blocking checks. No mouse action is set here, so the
        /// STLedit action from LoadWork stays in effect.
        /// </summary>
        private void OnEditAttachmentsPanelExpanded(RoutedEventArgs args)
        {
            args.Handled = true;
            if (OnSTLEdit() == false || GlobalV.WorkflowIndex != 1)
            {
                IsEditAttachmentsExpanded = false;
                return;
            }

            WorkAlignmentIsHitTestVisible = false;
            EditDrillingsIsHitTestVisible = false;
            EditCavitiesIsHitTestVisible = false;
            EditSinterBarIsHitTestVisible = false;
            EditDropsIsHitTestVisible = false;
            CClampIsHitTestVisible = false;
            SetBarsIsHitTestVisible = false;

            // ##### Verbindungsstege duerfen vorhanden sein ########

            Minidiator.Send("PropertiesUpdateExpanders", false);
            // The attachments editor gets the work fetched again from the current selection.
            Minidiator.Send("STLEditAttachmentsCallLoadWork", GlobalV.Mp.SendWork(Mousecontrol.Instance.SelWork));
            Minidiator.Send("Properties.SetIsCenteredEditingFunctionActive", true);

            GlobalV.WorkflowIndex = 2;
        }

        /// <summary>
        /// Opens C-clamp editing after the same bar question as work alignment. The C-clamp button
        /// itself stays enabled.
        /// </summary>
        private void OnCClampPanelExpanded(RoutedEventArgs args)
        {
            args.Handled = true;
            // Marked confirmed first, because the collapse assignments below go through the
            // IsEditCClampExpanded setter, which only collapses when "CClampGetIsConfirmed"
            // reports true.
            Minidiator.Send("CClampSetIsConfirmed", true);
            if (OnSTLEdit() == false || GlobalV.WorkflowIndex != 1)
            {
                IsEditCClampExpanded = false;
                return;
            }

            // Same bar handling as in alignment: answer 1 removes bars with false, any other
            // answer removes them with true and cancels.
            if (W.HasBar())
            {
                string sW2 = "";
                if (MessageWindowLogic.OpenDialog(Language.GEx(605).ToString(), 1, ref sW2) == 1)
                {
                    W.RemoveBarsFromWork(false);
                }
                else
                {
                    W.RemoveBarsFromWork(true);
                    IsEditCClampExpanded = false;
                    return;
                }
            }

            WorkAlignmentIsHitTestVisible = false;
            EditDrillingsIsHitTestVisible = false;
            EditCavitiesIsHitTestVisible = false;
            EditSinterBarIsHitTestVisible = false;
            EditDropsIsHitTestVisible = false;
            EditAttachmentsIsHitTestVisible = false;
            SetBarsIsHitTestVisible = false;

            Minidiator.Send("PropertiesUpdateExpanders", false);
            Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.CClampEdit);
            var selectedWork = GlobalV.Mp.SendWork(Mousecontrol.Instance.SelWork);
            // The C-clamp editor gets the work fetched again from the current selection.
            Minidiator.Send("CClampEditCallLoadWork", (selectedWork));
            GlobalV.WorkflowIndex = 2;
        }

        /// <summary>
        /// Leaves STL editing and returns to nesting. Without a parameter, or with anything other
        /// than true, cached bars are restored. Exceptions are swallowed, and the loading indicator
        /// is cleared in the finally block.
        /// </summary>
        private void OnQuitSTLEditButtonPressed(object isFromOrientationPanel = null)
        {
            try
            {
                Minidiator.Send("SetIsWindowLoading", true);
                // A work is selected only when SelWork is positive; otherwise the view is not
                // reset or exited, and only the lists, bars and toggles below are handled.
                if (Mousecontrol.Instance.SelWork > 0)
                {
                    // The message reaches this instance's ResetEdit. ExitSTLEdit then needs W to
                    // be set.
                    Minidiator.Send("STLEditResetEdit");
                    ExitSTLEdit();

                    var currentSTLIndex = Convert.ToInt16(W.GetParameter(Nest_Windex));
                    // Nest_Windex counts from 1 and the STL selection list from 0. Example: index
                    // 3 selects entry 2; index 0 or less changes nothing.
                    if (currentSTLIndex >= 1)
                    {
                        Mediator.Instance.Send("PropertiesUpdateSTLSelection", currentSTLIndex - 1);
                    }
                }
                Minidiator.Send("STLEditDrillingsListVisibilityUpdated", Visibility.Collapsed);
                Minidiator.Send("STLEditCavitiesListVisibilityUpdated", Visibility.Collapsed);
                Minidiator.Send("STLEditAttachmentsListVisibilityUpdated", Visibility.Collapsed);

                // Skipped when the orientation panel called with true, since that handler decides
                // bar recovery itself.
                if ((W?.savedBars != null) && (W.savedBars.Count > 0) && (!Equals(isFromOrientationPanel, true)))
                {
                    W.RecoverBarFromCache();
                }
                Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.Nesting);
                Mediator.Instance.Send("PropertiesUpdateIsAutoPinningEnabled", true);
                // Auto nesting is re-enabled unless the strategy is block grinding or block
                // milling; auto pinning is re-enabled in every case.
                if ((Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(), -1)) != CAMStrategyType.BlockGrinding)
                    && (Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(), -1)) != CAMStrategyType.BlockMilling))
                {
                    Mediator.Instance.Send("PropertiesUpdateIsAutoNestingEnabled", true);
                }
                else
                {
                    Mediator.Instance.Send("PropertiesUpdateIsAutoNestingEnabled", false);
                }
            }
            catch
            {
                Minidiator.Send("SetIsWindowLoading", false);
            }
            finally
            {
                Minidiator.Send("SetIsWindowLoading", false);
            }
        }
        #endregion Main Ui Event Methods

        /// <summary>
        /// Leaves editing for W: it applies W's transformation in the main simulator against the
        /// blank, restores the default view, sets the workflow index to 0, saves the blank and
        /// unlocks navigation. It requires W to be non-null.
        /// </summary>
        private void ExitSTLEdit()
        {
            float[,] tmatrix = null;
            // tmatrix starts as null and is filled through the ref parameter before it is applied.
            W.SendTransMatrix(ref tmatrix);
            World3D.Instance.TransformWork(Minidiator.Send("MainGetMainSimulator") as Simulator, ref W, tmatrix, 0, 0, 1, 0, false, Nesting.GetBlank());
            World3D.Instance.DefaultView(Minidiator.Send("MainGetMainSimulator") as Simulator);
            GlobalV.WorkflowIndex = 0;
            Nesting.SaveBlank(0, "");
            ResetAllHitTestVisibility();
            // Mesh transparency returns to 0 in the main simulator when editing ends.
            World3D.Instance.SetMeshTransparency(Minidiator.Send("MainGetMainSimulator") as Simulator, 0);
            AllowLeavingNesting();
        }

        /// <summary>
        /// Copies the work's STL files into the user's Edit folder. The parameter W hides the
        /// field, so only the passed work is used. Paths are built by plain concatenation, so the
        /// folder name from Nesting.GetWFolname must end with a separator.
        /// </summary>
        public void LoadPrepFolder(Module.Work W)
        {
            int i;
            string pref2 = Nesting.GetWFolname(W).ToString();
            string foler = ApplicationInfo.UserDataPath + @"\Edit\";
            // The Edit folder is prepared before any copy.
            Main.PrepFolder(foler);
            // W.stl is required: File.Copy throws FileNotFoundException if it is missing. The
            // other STL copies below are guarded by File.Exists.
            System.IO.File.Copy(pref2 + "W.stl", foler + "W.stl", true);
            // Split files are numbered 0 through 10 inclusive, so up to 11 files are copied.
            for (i = 0; i <= 10; i++)
            { string sf = "Wsplit_" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf))
                    System.IO.File.Copy(pref2 + sf, foler + sf, true);
            }

            // Also required, and copied without the overwrite flag, so this call succeeds only if
            // the Edit folder holds no WSTLi.bin at this point.
            System.IO.File.Copy(pref2 + "WSTLi.bin", foler + "WSTLi.bin");
            int a;
            // A missing or non-numeric count parses to 0 and skips the loop. Example: C_NumFits
            // "2" checks CavD1, CavI1, Cav1, CavC1 and then the same four names for 2.
            int.TryParse(W.GetParameter(C_NumFits)?.ToString(), out a);

            for (i = 1; i <= a; i++)
            { string sf = "CavD" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf)) System.IO.File.Copy(pref2 + sf, foler + sf, true);
                sf = "CavI" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf)) System.IO.File.Copy(pref2 + sf, foler + sf, true);
                sf = "Cav" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf)) System.IO.File.Copy(pref2 + sf, foler + sf, true);
                sf = "CavC" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf))
                    System.IO.File.Copy(pref2 + sf, foler + sf, true);
            }
            int b;
            // Three files per drilling, numbered from 1 to the drilling count.
            int.TryParse(W.GetParameter(C_NumDrillings)?.ToString(), out b);
            for (i = 1; i <= b; i++)
            { string sf = "BD" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf)) System.IO.File.Copy(pref2 + sf, foler + sf, true);
                sf = "BV" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf)) System.IO.File.Copy(pref2 + sf, foler + sf, true);
                sf = "BVV" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf))
                    System.IO.File.Copy(pref2 + sf, foler + sf, true);
            }
            int c;
            // Five files per attachment, numbered from 1 to the attachment count.
            int.TryParse(W.GetParameter(C_CountAttachments)?.ToString(), out c);
            for (i = 1; i <= c; i++)
            { string sf = "GSM" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf)) System.IO.File.Copy(pref2 + sf, foler + sf, true);
                sf = "GSV" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf)) System.IO.File.Copy(pref2 + sf, foler + sf, true);
                sf = "GSC" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf)) System.IO.File.Copy(pref2 + sf, foler + sf, true);
                sf = "WS_GS_" + i.ToString() + "_S0.stl";
                if (System.IO.File.Exists(pref2 + sf)) System.IO.File.Copy(pref2 + sf, foler + sf, true);
                sf = "WS_GS_" + i.ToString() + "_S1.stl";
                if (System.IO.File.Exists(pref2 + sf))
                    System.IO.File.Copy(pref2 + sf, foler + sf, true);
            }
            // DropCount is evaluated again on each pass, and drops are numbered from 1.
            for (i = 1; i <= W.DropCount(); i++)
            { string sf = "Drop" + i.ToString() + ".stl";
                if (System.IO.File.Exists(pref2 + sf))
                    System.IO.File.Copy(pref2 + sf, foler + sf, true);
            }
        }

        #region Main Commands Methods

        /// <summary>
        /// Cancels the sub-editor for the panel index in parameter: 0 work, 1 drillings, 2
        /// cavities, 3 sinter bars, 4 drops, 5 attachments, 6 C-clamp. Other numbers send nothing.
        /// Unlike save, it does not leave STL editing; it only restores the panels.
        /// </summary>
        private void OnCloseSTLEditorOption(object parameter)
        {
            CurrentlySelectedIndex = -1;
            // int.Parse of parameter.ToString() throws on null or non-numeric input, and nothing
            // here catches it.
            int selectedIndex = int.Parse(parameter.ToString());
            switch (selectedIndex)
            {
                case 0:
                    Minidiator.Send("STLEditCancelArbeit");
                    break;
                case 1:
                    Minidiator.Send("DrillingWorkCancel");
                    break;
                case 2:
                    Minidiator.Send("CavitiesWorkCancel");
                    break;
                case 3:
                    Minidiator.Send("STLEditSinCancel");
                    break;
                case 4:
                    Minidiator.Send("STLEditDropsCancel");
                    break;
                case 5:
                    Minidiator.Send("STLEditAttachmentsCancel");
                    break;
                case 6:
                    Minidiator.Send("CClampEditCancel");
                    break;
                default:
                    break;
            }
            ResetAllHitTestVisibility();
        }

        /// <summary>
        /// Commits the sub-editor for the panel index, using the same mapping as close, then leaves
        /// editing. It does nothing while no work is loaded, and parse or update errors are shown
        /// to the user.
        /// </summary>
        private void OnSaveSTLEditorOption(object parameter)
        {
            if (W == null) return;
            try
            {
                Minidiator.Send("SetIsWindowLoading", true);
                int selectedIndex = int.Parse(parameter.ToString());
                bool updateResult = true;
                switch (selectedIndex)
                {
                    case 0:
                        // Only the work editor receives W with its update; the other editors use
                        // the work they were loaded with.
                        Minidiator.Send("UpdateArbeit", W);
                        break;
                    case 1:
                        Minidiator.Send("DrillingWorkUpdate");
                        break;
                    case 2:
                        Minidiator.Send("CavitiesWorkUpdate");
                        break;
                    case 3:
                        Minidiator.Send("STLEditSinUpdate");
                        break;
                    case 4:
                        Minidiator.Send("STLEditDropsUpdate");
                        break;
                    case 5:
                        Minidiator.Send("STLEditAttachmentsUpdate");
                        break;
                    case 6:
                        // Only the C-clamp editor reports success. A false or null reply keeps the
                        // editor open, with no reset and no quit.
                        updateResult = Convert.ToBoolean(Minidiator.Send("CClampEditUpdate"));
                        break;
                    default:
                        break;
                }
                if (updateResult)
                {
                    CurrentlySelectedIndex = -1;
                    ResetAllHitTestVisibility();
                    // Called without a parameter, so cached bars are restored when present.
                    OnQuitSTLEditButtonPressed();
                }
                Minidiator.Send("SetIsWindowLoading", false);
            }
            catch (Exception e)
            {
                Minidiator.Send("SetIsWindowLoading", false);
                ExceptionHandler.ShowException(e);
            }
        }
        #endregion Main Command Methods

        /// <summary>
        /// Recomputes which panels are shown and usable, from the material first and then from the
        /// selected work. The first matching material branch wins, and all three button activations
        /// are cleared at the end.
        /// </summary>
        private void ResetAllHitTestVisibility()
        {
            // Prefab abutment material: every editing panel collapses, but work alignment and
            // C-clamp stay as they were.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1)
            {
                SetBarsVisibility = Visibility.Collapsed;
                EditDrillingsVisibility = Visibility.Collapsed;
                EditCavitiesVisibility = Visibility.Collapsed;
                EditAttachmentsVisibility = Visibility.Collapsed;
                EditSinterBarsVisibility = Visibility.Collapsed;
                EditDropsVisibility = Visibility.Collapsed;
            }
            else if (Material.MaterialIsIOP(Nesting.GetMaterialID()) == 1
                || (Nesting.GetMaterialID() == 202)
                || (Nesting.GetMaterialID() == 204))
            {
                EditDrillingsVisibility = Visibility.Collapsed;
                EditCavitiesVisibility = Visibility.Collapsed;
                EditAttachmentsVisibility = Visibility.Collapsed;
                EditSinterBarsVisibility = Visibility.Collapsed;
                EditDropsVisibility = Visibility.Collapsed;
            }
            else if (Caldefen.IsCaldefenDisk(Nesting.GetMaterialID()) == 1)
            {
                WorkAlignmentVisibility = Visibility.Collapsed;
            }
            else
            {
                // Default material: all buttons are re-enabled and all panels shown, then narrowed
                // by the selected work's indication type.
                WorkAlignmentIsHitTestVisible = true;
                EditDrillingsIsHitTestVisible = true;
                EditCavitiesIsHitTestVisible = true;
                EditSinterBarIsHitTestVisible = true;
                EditDropsIsHitTestVisible = true;
                EditAttachmentsIsHitTestVisible = true;
                CClampIsHitTestVisible = true;
                SetBarsIsHitTestVisible = true;

                SetBarsVisibility = Visibility.Visible;
                WorkAlignmentVisibility = Visibility.Visible;
                EditDrillingsVisibility = Visibility.Visible;
                EditCavitiesVisibility = Visibility.Visible;
                EditAttachmentsVisibility = Visibility.Visible;
                EditSinterBarsVisibility = Visibility.Visible;
                EditDropsVisibility = Visibility.Visible;

                if ((Mousecontrol.Instance.SelWork != 0) && (Mousecontrol.Instance.SelWork != -1))
                {
                    var work = GlobalV.Mp.SendWork(Mousecontrol.Instance.SelWork);
                    UpdatePanelsVisibility(Convert.ToInt32(work.GetParameter(Imp_IndicationType)));
                }
                else
                {
                    // Nothing is selected, so the per-work narrowing is skipped and
                    // Main.SelWlist(0, 0) is called instead.
                    Main.SelWlist(0, 0);
                }
            }
            // Clearing the alignment activation also resets the visualizer refresh to 200 ms.
            IsWorkAlignmentButtonActivated = false;
            IsEditDrillingsButtonActivated = false;
            IsEditCavitiesButtonActivated = false;
        }

        /// <summary>
        /// Narrows panel visibility to the work's indication type and the material's scale factors.
        /// Work alignment is not touched here.
        /// </summary>
        private void UpdatePanelsVisibility(int indicationType)
        {
            SetBarsVisibility = Visibility.Visible;

            // Drillings apply to the listed indications, which include CustomPost but not Inlays
            // or Overlays. Example: Inlays collapses drillings, and CustomPost shows them.
            if ((indicationType == (int)IndicationType.NaturalTeeth) ||
                (indicationType == (int)IndicationType.Implants) ||
                (indicationType == (int)IndicationType.Splints) ||
                (indicationType == (int)IndicationType.ImplantBridge) ||
                (indicationType == (int)IndicationType.CustomAbutment) ||
                (indicationType == (int)IndicationType.CustomPost) ||
                (indicationType == (int)IndicationType.Crowns) ||
                (indicationType == (int)IndicationType.Bridges))
            {
                EditDrillingsVisibility = Visibility.Visible;
            }
            else
            {
                EditDrillingsVisibility = Visibility.Collapsed;
            }

            // Cavities add Inlays and Overlays but drop CustomPost. Example: CustomPost collapses
            // cavities.
            if ((indicationType == (int)IndicationType.NaturalTeeth) ||
                (indicationType == (int)IndicationType.Implants) ||
                (indicationType == (int)IndicationType.Splints) ||
                (indicationType == (int)IndicationType.Inlays) ||
                (indicationType == (int)IndicationType.Overlays) ||
                (indicationType == (int)IndicationType.ImplantBridge) ||
                (indicationType == (int)IndicationType.CustomAbutment) ||
                (indicationType == (int)IndicationType.Crowns) ||
                (indicationType == (int)IndicationType.Bridges))
            {
                EditCavitiesVisibility = Visibility.Visible;
            }
            else
            {
                EditCavitiesVisibility = Visibility.Collapsed;
            }

            // Attachments drop Splints, CustomAbutment and CustomPost compared with cavities.
            // Example: Splints shows drillings and cavities but collapses attachments.
            if ((indicationType == (int)IndicationType.NaturalTeeth) ||
                (indicationType == (int)IndicationType.Implants) ||
                (indicationType == (int)IndicationType.Inlays) ||
                (indicationType == (int)IndicationType.Overlays) ||
                (indicationType == (int)IndicationType.ImplantBridge) ||
                (indicationType == (int)IndicationType.Crowns) ||
                (indicationType == (int)IndicationType.Bridges))
            {
                EditAttachmentsVisibility = Visibility.Visible;
            }
            else
            {
                EditAttachmentsVisibility = Visibility.Collapsed;
            }

            // The factors start at 0, so if GetScalFactors leaves them unchanged, sinter bars and
            // drops collapse.
            float iCompressionFactorX = 0f;
            float iCompressionFactorY = 0f;
            float iCompressionFactorZ = 0f;
            Material.GetScalFactors(Material.GetMaterialIndex(Nesting.GetMaterialID(), -1), ref iCompressionFactorX,
                ref iCompressionFactorY, ref iCompressionFactorZ);
            // Sinter bars and drops are shown when any axis scales above 1.0. Example: 1.0, 1.0,
            // 1.25 shows them, and 1.0 on all three axes hides them.
            if (iCompressionFactorX > 1.0f ||
                iCompressionFactorY > 1.0f ||
                iCompressionFactorZ > 1.0f)
            {
                EditSinterBarsVisibility = Visibility.Visible;
                EditDropsVisibility = Visibility.Visible;
            }
            else
            {
                EditSinterBarsVisibility = Visibility.Collapsed;
                EditDropsVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Unlocks the main navigation and clears the editing-function flag. It pairs with
        /// PreventLeavingNesting, and ExitSTLEdit and the set-pins collapse call it.
        /// </summary>
        private void AllowLeavingNesting()
        {
            Minidiator.Send("Properties.SetIsEditingFunctionActive", false);
            Minidiator.Send("MainUpdateIsMainNavigationPanelEnabled", true);
        }

        /// <summary>
        /// Locks the main navigation while an edit is open. LoadWork and the set-pins expand call
        /// it.
        /// </summary>
        private void PreventLeavingNesting()
        {
            Minidiator.Send("Properties.SetIsEditingFunctionActive", true);
            Minidiator.Send("MainUpdateIsMainNavigationPanelEnabled", false);
        }

        /// <summary>
        /// Event data for AutoBarStarting. Each instance creates its own ManualResetEventSlim,
        /// which starts unsignalled and is what PrepareBarVisualizerForAutoBar returns.
        /// </summary>
        public class TaskEventArgs : EventArgs
        {
            public ManualResetEventSlim Done { get; set; } = new ManualResetEventSlim();
        }
    }
}
