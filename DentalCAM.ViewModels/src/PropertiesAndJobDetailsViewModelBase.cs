/*
 * Backs the properties and job-details side panel. It holds the state the panel binds to (blank
 * data, shape and prefab selection, tool list, popups, notifications) and raises OnPropertyChanged
 * whenever a property is set. The constructor wires every input path: DelegateCommands receive UI
 * events, and named Minidiator registrations let other view models push values in, read values
 * out, or trigger actions such as adding, removing or clearing selected works. A blank load
 * rebuilds Shapes, sets the shared static MaterialShape, then refreshes indications, machines,
 * nesting sequence and tool-usage sequence in that order. SelectedWorks drives
 * InitializeToolViewModels and UpdateToolViewModels, which merge every selected work's tools into
 * one ToolsList whose entries are selected, unselected or mixed (null). Mouse handlers forward
 * viewer input to Mousecontrol and open context popups whose commands lock, label, delete,
 * duplicate or restore works on disk and in the 3D world.
 */
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using MeldeRix.CNCSimVisualization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Unclassified.TxLib;
using ParameterAddresses = DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels
{
  public class PropertiesAndJobDetailsViewModelBase : ViewModelBase
  {
    /// <summary>
    /// Only ever grows: OnSimulatorVisualizerSizeChanged keeps the largest width reported so far.
    /// It is read back by other components through the PropertiesGetMaximizedMainVisualizerWidth
    /// message.
    /// </summary>
    public int MaximizedViewerWidth { get; set; }

    /// <summary>
    /// Largest viewer height reported so far, kept the same way as the width and exposed through
    /// PropertiesGetMaximizedMainVisualizerHeight.
    /// </summary>
    public int MaximizedViewerHeight { get; set; }

    /// <summary>
    /// Work under the cursor when the nesting right-click menu last opened. It decides whether the
    /// menu offers add-label or edit-label and lock or unlock.
    /// </summary>
    private Module.Work _currentSelectedWork { get; set; }

    /// <summary>
    /// Works currently selected in the job panel, in the order they were added. Only the
    /// JobDetailsAddWork, JobDetailsRemoveWork and JobDetailsClearWorks handlers and
    /// DefineMachiningIndications change it. The tool list and the lock, label and delete commands
    /// all act on this list.
    /// </summary>
    public List<Module.Work> SelectedWorks { get; private set; }

    /// <summary>
    /// Reads the selection index held by Mousecontrol rather than SelectedWorks. A negative SelWork
    /// means nothing is selected and yields null; otherwise the work is fetched through
    /// GlobalV.Mp.SendWork.
    /// </summary>
    public Module.Work SelectedWork
    {
      get => Module.Mousecontrol.Instance.SelWork >= (short)0 ? Module.GlobalV.Mp.SendWork((short) Module.Mousecontrol.Instance.SelWork) : (Module.Work) null;
    }

    /// <summary>
    /// True from two selected works upward; sent to other components through
    /// PropertiesAreMultipleWorksSelected.
    /// </summary>
    private bool AreMultipleWorksSelected => this.SelectedWorks.Count > 1;

    /// <summary>
    /// Set on every press in the main viewer: true unless Control is the only modifier held. When
    /// true, JobDetailsAddWork starts a fresh SelectedWorks list and OnPropertiesUpdateSTLSelection
    /// hides every STL entry first, so a plain click replaces the selection and a Control click
    /// extends it.
    /// </summary>
    public bool ClearAllBeforeSelection { get; private set; }

    /// <summary>
    /// Button code recorded at the last press in the viewer (1 left, 2 right, 4 middle, 0 none).
    /// OnMainVisualizerMouseUp passes this stored code because the button is already released when
    /// the up event arrives, then resets it to 0.
    /// </summary>
    private short currentlyPressedButton = 0x0;
    /// <summary>
    /// Time of the last left press only; OnMainVisualizerPressed compares the next left press
    /// against it to detect a double click.
    /// </summary>
    private DateTime lastClickTime = DateTime.Now;
    /// <summary>
    /// Maximum gap in milliseconds between two left presses that still counts as a double click;
    /// the comparison is inclusive.
    /// </summary>
    private const double DoubleClickTimeThreshold = 500.0;

    /// <summary>
    /// Indexes into STLSelectionList that OnSTLFileSelectionChanged has toggled on. Each call adds
    /// the index if absent and removes it if present. An index of -1 passed to that method is
    /// replaced by the first element of this list.
    /// </summary>
    private List<int> _currentlySelectedSTLs;
    /// <summary>
    /// Type code of the 3D element named by the last popup request. OnSaveTransformation uses it to
    /// decide how many suffix characters to strip from WorkAlignmentPopupText.
    /// </summary>
    private int _selectedType;
    private int _nestingAndBarsSelectedIndex;
    private int _mainNestingTabSelectedIndex;
    private int _visualizerViewOptionsSelectedIndex;
    private bool _isHolderEnabled;
    private bool _isBlankEnabled;
    private bool _areLayersEnabled;
    private bool _isWorkSpaceEnabled;
    private bool _isExtendedMillingRangeEnabled;
    private Visibility _propertiesAndJobDetailsPanelVisibility;
    private Visibility _STLDetailsPanelVisibility;
    private List<string> _qualityButtonStyles;
    private string _firstOptionalToolText;
    private string _secondOptionalToolText;
    private string _thirdOptionalToolText;
    private Visibility _addThirdOptionalToolButtonVisibility;
    private Visibility _thirdOptionalToolVisibility;
    private List<string> _firstOptionalToolItemsSource;
    private List<string> _secondOptionalToolItemsSource;
    private List<string> _thirdOptionalToolItemsSource;
    private Visibility _ionJobVisibility;
    private Visibility _wetJobVisibility;
    /// <summary>
    /// Static, so its value is shared by every instance of this class and its subclasses: a blank
    /// loaded through one instance changes MaterialShape for all of them.
    /// </summary>
    private static ParameterAddresses.CAMMaterialShape _materialShape;
    private List<BlankShapeViewModel> _shapes;
    private List<MinimalPrefabViewModel> _prefabs;
    private string _blankID;
    private string _creationDate;
    private string _materialType;
    private string _color;
    private int _numberOfColoredLayers;
    private string _scaling;
    private string _blankNote;
    private string _diameter;
    private string _height;
    private string _lotNumber;
    private string _jobComment;
    private bool _isAddLabelActivated;
    private List<string> _machiningStrategyTypeList;
    private bool _isUseRecommendedSettingsActivated;
    private bool _isCalculateCarvingActivated;
    private bool _isCalculateDrillingActivated;
    private bool _isViewerEnabled;
    private List<STLFileSelectionViewModel> _STLSelectionList;
    private int _selectedSTLIndex;
    private string _machiningTime;
    private List<string> _indicationList;
    private int _currentlySelectedIndicationIndex;
    private List<string> _autoNestingSequenceList;
    private int _autoNestingSelectedIndex;
    /// <summary>
    /// Lets InitializeToolViewModels skip work when called without force. UpdateToolViewModels
    /// clears it when no works are selected so that the next update rebuilds the list.
    /// </summary>
    private bool _isToolsListInitialized;
    private List<ToolViewModel> _toolsList;
    private float _popupHorizontalOffset;
    private float _popupVerticalOffset;
    private bool _popupIsOpen;
    private bool _rightClickSTLIsOpen;
    private bool _rightClickDeadAreaIsOpen;
    private bool _labelPopupIsOpen;
    private Brush _addLabelForeground;
    private Brush _editForeground;
    private Brush _lockSTLForeground;
    private Brush _unlockSTLForeground;
    private Brush _deleteForeground;
    private Brush _restoreWorkspaceForeground;
    private Brush _duplicateSTLForeground;
    private System.Windows.UIElement _popupPlacementTarget;
    private string _workAlignmentPopupText;
    private Visibility _automaticPositioningPanelVisibility;
    private Visibility _automaticPositioningButtonVisibility;
    private Visibility _extendedMillingRangeVisibility;
    private Visibility _addButtonVisibility;
    private Visibility _editLabelButtonVisibility;
    private string _workLabelText;
    private bool _deadAreaRestorationEnabled;
    private Visibility _lockSTLButtonVisibility;
    private Visibility _unlockSTLButtonVisibility;
    private List<string> _machineTypeList;
    private int _machineTypeSelectedIndex;
    private Visibility _CToolVisibility;
    private bool _isCToolEnabled;
    private bool _isCToolSelected;
    private bool _isAutoPinningEnabled;
    private bool _isAutoNestingEnabled;
    private bool _isEditingFuntionActive;
    private bool _isCenteredEditingFuntionActive;
    private List<string> _toolUsageSequenceList;
    private int _toolUsageSequenceSelectedIndex;
    private bool _isToolAreaButtonEnabled;
    private bool _isQualityExpanded;
    private bool _areToolsExpanded;
    private bool _isIndicationExpanded;
    /// <summary>
    /// Backing list for Notifications; never null once the constructor has run.
    /// </summary>
    private List<PropertiesAndJobDetailsViewModelBase.Notification> _notifications;
    /// <summary>
    /// True only while the JobDetailsAddWork handler runs. That handler sends
    /// PropertiesSelectShapeAtPosition, which ends in OnShapeSelectionChanged; the flag stops that
    /// method from clearing SelectedWorks and rebuilding tools halfway through the add.
    /// </summary>
    private bool changingJobSelection;

    public int NestingAndBarsSelectedIndex
    {
      get => this._nestingAndBarsSelectedIndex;
      set
      {
        this._nestingAndBarsSelectedIndex = value;
        this.OnPropertyChanged(nameof (NestingAndBarsSelectedIndex));
      }
    }

    public int MainNestingTabSelectedIndex
    {
      get => this._mainNestingTabSelectedIndex;
      set
      {
        this._mainNestingTabSelectedIndex = value;
        this.OnPropertyChanged(nameof (MainNestingTabSelectedIndex));
      }
    }

    public int VisualizerViewOptionsSelectedIndex
    {
      get => this._visualizerViewOptionsSelectedIndex;
      set
      {
        this._visualizerViewOptionsSelectedIndex = value;
        this.OnPropertyChanged(nameof (VisualizerViewOptionsSelectedIndex));
      }
    }

    public bool IsHolderEnabled
    {
      get => this._isHolderEnabled;
      set
      {
        this._isHolderEnabled = value;
        this.OnPropertyChanged(nameof (IsHolderEnabled));
      }
    }

    public bool IsBlankEnabled
    {
      get => this._isBlankEnabled;
      set
      {
        this._isBlankEnabled = value;
        this.OnPropertyChanged(nameof (IsBlankEnabled));
      }
    }

    public bool AreLayersEnabled
    {
      get => this._areLayersEnabled;
      set
      {
        this._areLayersEnabled = value;
        this.OnPropertyChanged(nameof (AreLayersEnabled));
      }
    }

    public bool IsWorkSpaceEnabled
    {
      get => this._isWorkSpaceEnabled;
      set
      {
        this._isWorkSpaceEnabled = value;
        this.OnPropertyChanged(nameof (IsWorkSpaceEnabled));
      }
    }

    public bool IsExtendedMillingRangeEnabled
    {
      get => this._isExtendedMillingRangeEnabled;
      set
      {
        this._isExtendedMillingRangeEnabled = value;
        this.OnPropertyChanged(nameof (IsExtendedMillingRangeEnabled));
      }
    }

    public Visibility PropertiesAndJobDetailsPanelVisibility
    {
      get => this._propertiesAndJobDetailsPanelVisibility;
      set
      {
        this._propertiesAndJobDetailsPanelVisibility = value;
        this.OnPropertyChanged(nameof (PropertiesAndJobDetailsPanelVisibility));
      }
    }

    public Visibility STLDetailsPanelVisibility
    {
      get => this._STLDetailsPanelVisibility;
      set
      {
        this._STLDetailsPanelVisibility = value;
        this.OnPropertyChanged(nameof (STLDetailsPanelVisibility));
      }
    }

    public List<string> QualityButtonStyles
    {
      get => this._qualityButtonStyles;
      set
      {
        this._qualityButtonStyles = value;
        this.OnPropertyChanged(nameof (QualityButtonStyles));
      }
    }

    public string FirstOptionalToolText
    {
      get => this._firstOptionalToolText;
      set
      {
        this._firstOptionalToolText = value;
        this.OnPropertyChanged(nameof (FirstOptionalToolText));
      }
    }

    public string SecondOptionalToolText
    {
      get => this._secondOptionalToolText;
      set
      {
        this._secondOptionalToolText = value;
        this.OnPropertyChanged(nameof (SecondOptionalToolText));
      }
    }

    public string ThirdOptionalToolText
    {
      get => this._thirdOptionalToolText;
      set
      {
        this._thirdOptionalToolText = value;
        this.OnPropertyChanged(nameof (ThirdOptionalToolText));
      }
    }

    public Visibility AddThirdOptionalToolButtonVisibility
    {
      get => this._addThirdOptionalToolButtonVisibility;
      set
      {
        this._addThirdOptionalToolButtonVisibility = value;
        this.OnPropertyChanged(nameof (AddThirdOptionalToolButtonVisibility));
      }
    }

    public Visibility ThirdOptionalToolVisibility
    {
      get => this._thirdOptionalToolVisibility;
      set
      {
        this._thirdOptionalToolVisibility = value;
        this.OnPropertyChanged(nameof (ThirdOptionalToolVisibility));
      }
    }

    public List<string> FirstOptinalToolItemsSource
    {
      get => this._firstOptionalToolItemsSource;
      set
      {
        this._firstOptionalToolItemsSource = value;
        this.OnPropertyChanged(nameof (FirstOptinalToolItemsSource));
      }
    }

    public List<string> SecondOptionalToolItemsSource
    {
      get => this._secondOptionalToolItemsSource;
      set
      {
        this._secondOptionalToolItemsSource = value;
        this.OnPropertyChanged(nameof (SecondOptionalToolItemsSource));
      }
    }

    public List<string> ThirdOptionalToolItemsSource
    {
      get => this._thirdOptionalToolItemsSource;
      set
      {
        this._thirdOptionalToolItemsSource = value;
        this.OnPropertyChanged(nameof (ThirdOptionalToolItemsSource));
      }
    }

    public Visibility IonJobVisibility
    {
      get => this._ionJobVisibility;
      set
      {
        this._ionJobVisibility = value;
        this.OnPropertyChanged(nameof (IonJobVisibility));
      }
    }

    /// <summary>
    /// Tri-state view of IsIonJob over the selected shapes. No shape selected gives false; all
    /// shapes agreeing gives their common value; mixed values give null. Example: selected shapes
    /// with true, true and false give null.
    /// </summary>
    public bool? IsIonJobOptionChecked
    {
      get
      {
        List<BlankShapeViewModel> shapes = this.SelectedShapes;
        if (!shapes.Any<BlankShapeViewModel>())
          return new bool?(false);
        bool firstIonJob = shapes.First<BlankShapeViewModel>().IsIonJob;
        return shapes.All<BlankShapeViewModel>((Func<BlankShapeViewModel, bool>) (blank => blank.IsIonJob == firstIonJob)) ? new bool?(firstIonJob) : new bool?();
      }
      // Writes to every selected shape at once; a null value from the view is written as false
      // through GetValueOrDefault.
      set
      {
        this.SelectedShapes.ForEach((Action<BlankShapeViewModel>) (blank => blank.IsIonJob = value.GetValueOrDefault()));
        this.OnPropertyChanged(nameof (IsIonJobOptionChecked));
      }
    }

    public Visibility WetJobVisibility
    {
      get => this._wetJobVisibility;
      set
      {
        this._wetJobVisibility = value;
        this.OnPropertyChanged(nameof (WetJobVisibility));
      }
    }

    /// <summary>
    /// Same tri-state rule as IsIonJobOptionChecked, applied to IsWetJob: false with no selection,
    /// the shared value when all agree, null when they differ.
    /// </summary>
    public bool? IsWetJobOptionChecked
    {
      get
      {
        List<BlankShapeViewModel> shapes = this.SelectedShapes;
        if (!shapes.Any<BlankShapeViewModel>())
          return new bool?(false);
        bool firstWetJob = shapes.First<BlankShapeViewModel>().IsWetJob;
        return shapes.All<BlankShapeViewModel>((Func<BlankShapeViewModel, bool>) (blank => blank.IsWetJob == firstWetJob)) ? new bool?(firstWetJob) : new bool?();
      }
      // A null value clears the wet flag on every selected shape, since GetValueOrDefault turns it
      // into false.
      set
      {
        this.SelectedShapes.ForEach((Action<BlankShapeViewModel>) (shape => shape.IsWetJob = value.GetValueOrDefault()));
        this.OnPropertyChanged(nameof (IsWetJobOptionChecked));
      }
    }

    /// <summary>
    /// Set by InitializeIonAndWetJobParameters for the machine series that force or forbid wet
    /// machining; while true the wet option cannot be enabled.
    /// </summary>
    private bool IsWetJobDisabledByMachine { get; set; }

    /// <summary>
    /// True only when the machine does not lock the option and every selected shape's material
    /// cooling type is DefaultDry or DefaultWet. With no selected shape, All returns true, so only
    /// the machine flag decides.
    /// </summary>
    public bool IsWetJobEnabled
    {
      get
      {
        return !this.IsWetJobDisabledByMachine && this.SelectedShapes.All<BlankShapeViewModel>((Func<BlankShapeViewModel, bool>) (shape =>
        {
          ParameterAddresses.CAMCoolingType materialCoolingType = Module.Material.GetMaterialCoolingType(shape.MaterialId);
          return materialCoolingType == ParameterAddresses.CAMCoolingType.DefaultDry || materialCoolingType == ParameterAddresses.CAMCoolingType.DefaultWet;
        }));
      }
    }

    /// <summary>
    /// Backed by the static field, so the value is shared across instances. The setter also raises
    /// the three shape-specific visibility names because they are computed from this value and
    /// would not refresh on their own.
    /// </summary>
    public ParameterAddresses.CAMMaterialShape MaterialShape
    {
      get => PropertiesAndJobDetailsViewModelBase._materialShape;
      private set
      {
        PropertiesAndJobDetailsViewModelBase._materialShape = value;
        this.OnPropertyChanged(nameof (MaterialShape));
        this.OnPropertyChanged("BlockSpecificUIVisibility");
        this.OnPropertyChanged("PrefabSpecificUIVisibility");
        this.OnPropertyChanged("DiscSpecificUIVisibility");
      }
    }

    /// <summary>
    /// Exactly one of the three shape-specific visibilities is Visible for Disc, Prefab or Block;
    /// any other shape value collapses all three.
    /// </summary>
    public Visibility DiscSpecificUIVisibility
    {
      get
      {
        return this.MaterialShape != ParameterAddresses.CAMMaterialShape.Disc ? Visibility.Collapsed : Visibility.Visible;
      }
    }

    public Visibility PrefabSpecificUIVisibility
    {
      get
      {
        return this.MaterialShape != ParameterAddresses.CAMMaterialShape.Prefab ? Visibility.Collapsed : Visibility.Visible;
      }
    }

    public Visibility BlockSpecificUIVisibility
    {
      get
      {
        return this.MaterialShape != ParameterAddresses.CAMMaterialShape.Block ? Visibility.Collapsed : Visibility.Visible;
      }
    }

    /// <summary>
    /// First shape with IsSelected in list order. Shapes is sorted by Position on load, so this is
    /// the selected shape with the lowest position. Null when Shapes is null or nothing is
    /// selected.
    /// </summary>
    public BlankShapeViewModel FirstSelectedShape
    {
      get => this.Shapes?.Find((Predicate<BlankShapeViewModel>) (shape => shape.IsSelected));
    }

    /// <summary>
    /// Builds a new list on every read and falls back to an empty list when Shapes is null, so
    /// callers can iterate or call ForEach without null checks. Changes to the returned list do not
    /// affect Shapes.
    /// </summary>
    public List<BlankShapeViewModel> SelectedShapes
    {
      get
      {
        return this.Shapes?.Where<BlankShapeViewModel>((Func<BlankShapeViewModel, bool>) (shape => shape.IsSelected))?.ToList<BlankShapeViewModel>() ?? new List<BlankShapeViewModel>();
      }
    }

    public List<BlankShapeViewModel> Shapes
    {
      get => this._shapes;
      set
      {
        this._shapes = value;
        this.OnPropertyChanged(nameof (Shapes));
      }
    }

    public List<MinimalPrefabViewModel> Prefabs
    {
      get => this._prefabs;
      set
      {
        this._prefabs = value;
        this.OnPropertyChanged(nameof (Prefabs));
      }
    }

    public string BlankID
    {
      get => this._blankID;
      set
      {
        this._blankID = value;
        this.OnPropertyChanged(nameof (BlankID));
      }
    }

    public string CreationDate
    {
      get => this._creationDate;
      set
      {
        this._creationDate = value;
        this.OnPropertyChanged(nameof (CreationDate));
      }
    }

    public string MaterialType
    {
      get => this._materialType;
      set
      {
        this._materialType = value;
        this.OnPropertyChanged(nameof (MaterialType));
      }
    }

    public string Color
    {
      get => this._color;
      set
      {
        this._color = value;
        this.OnPropertyChanged(nameof (Color));
      }
    }

    public int NumberOfColoredLayers
    {
      get => this._numberOfColoredLayers;
      set
      {
        this._numberOfColoredLayers = value;
        this.OnPropertyChanged(nameof (NumberOfColoredLayers));
      }
    }

    public string Scaling
    {
      get => this._scaling;
      set
      {
        this._scaling = value;
        this.OnPropertyChanged(nameof (Scaling));
      }
    }

    public string BlankNote
    {
      get => this._blankNote;
      set
      {
        this._blankNote = value;
        this.OnPropertyChanged(nameof (BlankNote));
      }
    }

    public string Diameter
    {
      get => this._diameter;
      set
      {
        this._diameter = value;
        this.OnPropertyChanged(nameof (Diameter));
      }
    }

    public string Height
    {
      get => this._height;
      set
      {
        this._height = value;
        this.OnPropertyChanged(nameof (Height));
      }
    }

    public string LotNumber
    {
      get => this._lotNumber;
      set
      {
        this._lotNumber = value;
        this.OnPropertyChanged(nameof (LotNumber));
      }
    }

    public string JobComment
    {
      get => this._jobComment;
      set
      {
        this._jobComment = value;
        this.OnPropertyChanged(nameof (JobComment));
      }
    }

    public bool IsAddLabelActivated
    {
      get => this._isAddLabelActivated;
      set
      {
        this._isAddLabelActivated = value;
        this.OnPropertyChanged(nameof (IsAddLabelActivated));
      }
    }

    public List<string> MachiningStrategyTypeList
    {
      get => this._machiningStrategyTypeList;
      set
      {
        this._machiningStrategyTypeList = value;
        this.OnPropertyChanged(nameof (MachiningStrategyTypeList));
      }
    }

    public bool IsUseRecommendedSettingsActivated
    {
      get => this._isUseRecommendedSettingsActivated;
      set
      {
        this._isUseRecommendedSettingsActivated = value;
        this.OnPropertyChanged(nameof (IsUseRecommendedSettingsActivated));
      }
    }

    public bool IsCalculateCarvingActivated
    {
      get => this._isCalculateCarvingActivated;
      set
      {
        this._isCalculateCarvingActivated = value;
        this.OnPropertyChanged(nameof (IsCalculateCarvingActivated));
      }
    }

    public bool IsCalculateDrillingActivated
    {
      get => this._isCalculateDrillingActivated;
      set
      {
        this._isCalculateDrillingActivated = value;
        this.OnPropertyChanged(nameof (IsCalculateDrillingActivated));
      }
    }

    public bool IsViewerEnabled
    {
      get => this._isViewerEnabled;
      set
      {
        this._isViewerEnabled = value;
        this.OnPropertyChanged(nameof (IsViewerEnabled));
      }
    }

    public List<STLFileSelectionViewModel> STLSelectionList
    {
      get => this._STLSelectionList;
      set
      {
        this._STLSelectionList = value;
        this.OnPropertyChanged(nameof (STLSelectionList));
      }
    }

    public int SelectedSTLIndex
    {
      get => this._selectedSTLIndex;
      set
      {
        this._selectedSTLIndex = value;
        this.OnPropertyChanged(nameof (SelectedSTLIndex));
      }
    }

    public string MachiningTime
    {
      get => this._machiningTime;
      set
      {
        this._machiningTime = value;
        this.OnPropertyChanged(nameof (MachiningTime));
      }
    }

    public List<string> IndicationList
    {
      get => this._indicationList;
      set
      {
        this._indicationList = value;
        this.OnPropertyChanged(nameof (IndicationList));
      }
    }

    public int CurrentlySelectedIndicationIndex
    {
      get => this._currentlySelectedIndicationIndex;
      set
      {
        this._currentlySelectedIndicationIndex = value;
        this.OnPropertyChanged(nameof (CurrentlySelectedIndicationIndex));
      }
    }

    public List<string> AutoNestingSequenceList
    {
      get => this._autoNestingSequenceList;
      set
      {
        this._autoNestingSequenceList = value;
        this.OnPropertyChanged(nameof (AutoNestingSequenceList));
      }
    }

    public int AutoNestingSelectedIndex
    {
      get => this._autoNestingSelectedIndex;
      set
      {
        this._autoNestingSelectedIndex = value;
        this.OnPropertyChanged(nameof (AutoNestingSelectedIndex));
      }
    }

    public List<ToolViewModel> ToolsList
    {
      get => this._toolsList;
      set
      {
        this._toolsList = value;
        this.OnPropertyChanged(nameof (ToolsList));
      }
    }

    public float PopupHorizontalOffset
    {
      get => this._popupHorizontalOffset;
      set
      {
        this._popupHorizontalOffset = value;
        this.OnPropertyChanged(nameof (PopupHorizontalOffset));
      }
    }

    public float PopupVerticalOffset
    {
      get => this._popupVerticalOffset;
      set
      {
        this._popupVerticalOffset = value;
        this.OnPropertyChanged(nameof (PopupVerticalOffset));
      }
    }

    public bool PopupIsOpen
    {
      get => this._popupIsOpen;
      set
      {
        this._popupIsOpen = value;
        this.OnPropertyChanged(nameof (PopupIsOpen));
      }
    }

    /// <summary>
    /// Ignores writes of the current value, so Mousecontrol.InhibitMouseActions is called only on
    /// real transitions; viewer mouse actions stay inhibited while this context menu is open.
    /// </summary>
    public bool RightClickSTLIsOpen
    {
      get => this._rightClickSTLIsOpen;
      set
      {
        if (this._rightClickSTLIsOpen == value)
          return;
        this._rightClickSTLIsOpen = value;
        Module.Mousecontrol.Instance.InhibitMouseActions(value);
        this.OnPropertyChanged(nameof (RightClickSTLIsOpen));
      }
    }

    /// <summary>
    /// Dead-area context menu; unlike the STL menu it does not inhibit mouse actions.
    /// </summary>
    public bool RightClickDeadAreaIsOpen
    {
      get => this._rightClickDeadAreaIsOpen;
      set
      {
        this._rightClickDeadAreaIsOpen = value;
        this.OnPropertyChanged(nameof (RightClickDeadAreaIsOpen));
      }
    }

    /// <summary>
    /// Same change guard and mouse inhibition as RightClickSTLIsOpen, used for the work-label
    /// editing popup.
    /// </summary>
    public bool LabelPopupIsOpen
    {
      get => this._labelPopupIsOpen;
      set
      {
        if (this._labelPopupIsOpen == value)
          return;
        this._labelPopupIsOpen = value;
        Module.Mousecontrol.Instance.InhibitMouseActions(value);
        this.OnPropertyChanged(nameof (LabelPopupIsOpen));
      }
    }

    public Brush AddLabelForeground
    {
      get => this._addLabelForeground;
      set
      {
        this._addLabelForeground = value;
        this.OnPropertyChanged(nameof (AddLabelForeground));
      }
    }

    public Brush EditForeground
    {
      get => this._editForeground;
      set
      {
        this._editForeground = value;
        this.OnPropertyChanged(nameof (EditForeground));
      }
    }

    public Brush LockSTLForeground
    {
      get => this._lockSTLForeground;
      set
      {
        this._lockSTLForeground = value;
        this.OnPropertyChanged(nameof (LockSTLForeground));
      }
    }

    public Brush UnlockSTLForeground
    {
      get => this._unlockSTLForeground;
      set
      {
        this._unlockSTLForeground = value;
        this.OnPropertyChanged(nameof (UnlockSTLForeground));
      }
    }

    public Brush DeleteSTLForeground
    {
      get => this._deleteForeground;
      set
      {
        this._deleteForeground = value;
        this.OnPropertyChanged(nameof (DeleteSTLForeground));
      }
    }

    public Brush RestoreWorkspaceForeground
    {
      get => this._restoreWorkspaceForeground;
      set
      {
        this._restoreWorkspaceForeground = value;
        this.OnPropertyChanged(nameof (RestoreWorkspaceForeground));
      }
    }

    public Brush DuplicateSTLForeground
    {
      get => this._duplicateSTLForeground;
      set
      {
        this._duplicateSTLForeground = value;
        this.OnPropertyChanged(nameof (DuplicateSTLForeground));
      }
    }

    /// <summary>
    /// Bound to the quality stars; the pressed index is broadcast so every selected STL entry and
    /// its work get that quality.
    /// </summary>
    public DelegateCommand QualityButtonPressedCommand { get; private set; }

    public DelegateCommand AddThirdOptionalToolButtonPressedCommand { get; private set; }

    public DelegateCommand ViewButtonPressedCommand { get; private set; }

    public DelegateCommand ViewerStatusChangedButtonPressedCommand { get; private set; }

    public DelegateCommand SimulatorVisualizerSizeChangedCommand { get; private set; }

    public DelegateCommand SettingBarsMainVisualizerPressedCommand { get; private set; }

    public DelegateCommand MainVisualizerMouseMoveCommand { get; private set; }

    public DelegateCommand MainVisualizerMouseUpCommand { get; private set; }

    public DelegateCommand MainVisualizerMouseWheelCommand { get; private set; }

    public DelegateCommand MainVisualizerDoubleClickCommand { get; private set; }

    public DelegateCommand STLFileSelectionChangedCommand { get; private set; }

    public DelegateCommand AddLabelStatusChangedCommand { get; private set; }

    public DelegateCommand UseRecommendedSettingsStatusChangedCommand { get; private set; }

    public DelegateCommand CalculateCarvingStatusChangedCommand { get; private set; }

    public DelegateCommand CalculateDrillingStatusChangedCommand { get; private set; }

    public DelegateCommand MachiningStrategyTypeSelectionChangedCommand { get; private set; }

    public DelegateCommand AutomaticNestingButtonPressedCommand { get; private set; }

    public DelegateCommand AutomaticPinningButtonPressedCommand { get; private set; }

    public DelegateCommand SaveTransformationCommand { get; private set; }

    public DelegateCommand ExitTransformationCommand { get; private set; }

    public DelegateCommand ExtendedMillingRangeChangedCommand { get; private set; }

    public DelegateCommand MouseEnterAddLabel { get; private set; }

    public DelegateCommand MouseEnterEdit { get; private set; }

    public DelegateCommand MouseEnterLockSTL { get; private set; }

    public DelegateCommand MouseEnterUnlockSTL { get; private set; }

    public DelegateCommand MouseEnterDeleteSTL { get; private set; }

    public DelegateCommand MouseLeaveAddLabel { get; private set; }

    public DelegateCommand MouseLeaveEdit { get; private set; }

    public DelegateCommand MouseLeaveLockSTL { get; private set; }

    public DelegateCommand MouseLeaveUnlockSTL { get; private set; }

    public DelegateCommand MouseLeaveDeleteSTL { get; private set; }

    public DelegateCommand MouseEnterRestoreWorkspace { get; private set; }

    public DelegateCommand MouseLeaveRestoreWorkspace { get; private set; }

    public DelegateCommand MouseEnterDuplicateSTL { get; private set; }

    public DelegateCommand MouseLeaveDuplicateSTL { get; private set; }

    /// <summary>
    /// Element the popups are placed against; OnMainVisualizerPressed fills it with the first
    /// Border that is pressed and never replaces it afterwards.
    /// </summary>
    public System.Windows.UIElement PopupPlacementTarget
    {
      get => this._popupPlacementTarget;
      set
      {
        this._popupPlacementTarget = value;
        this.OnPropertyChanged(nameof (PopupPlacementTarget));
      }
    }

    public DelegateCommand MouseDownLockSTLCommand { get; private set; }

    public DelegateCommand MouseDownUnlockSTLCommand { get; private set; }

    public string WorkAlignmentPopupText
    {
      get => this._workAlignmentPopupText;
      set
      {
        this._workAlignmentPopupText = value;
        this.OnPropertyChanged(nameof (WorkAlignmentPopupText));
      }
    }

    public Visibility AutomaticPositioningPanelVisibility
    {
      get => this._automaticPositioningPanelVisibility;
      set
      {
        this._automaticPositioningPanelVisibility = value;
        this.OnPropertyChanged(nameof (AutomaticPositioningPanelVisibility));
      }
    }

    public Visibility AutomaticPositioningButtonVisibility
    {
      get => this._automaticPositioningButtonVisibility;
      set
      {
        this._automaticPositioningButtonVisibility = value;
        this.OnPropertyChanged(nameof (AutomaticPositioningButtonVisibility));
      }
    }

    public Visibility ExtendedMillingRangeVisibility
    {
      get => this._extendedMillingRangeVisibility;
      set
      {
        this._extendedMillingRangeVisibility = value;
        this.OnPropertyChanged(nameof (ExtendedMillingRangeVisibility));
      }
    }

    /// <summary>
    /// Add and edit label buttons are kept opposite: showing Add collapses Edit and anything else
    /// shows Edit. To hide both, a caller must set EditLabelButtonVisibility after this setter, as
    /// OnOpenNestingRightClickPopupWindow does.
    /// </summary>
    public Visibility AddButtonVisibility
    {
      get => this._addButtonVisibility;
      set
      {
        this._addButtonVisibility = value;
        if (value == Visibility.Visible)
          this.EditLabelButtonVisibility = Visibility.Collapsed;
        else
          this.EditLabelButtonVisibility = Visibility.Visible;
        this.OnPropertyChanged(nameof (AddButtonVisibility));
      }
    }

    public Visibility EditLabelButtonVisibility
    {
      get => this._editLabelButtonVisibility;
      set
      {
        this._editLabelButtonVisibility = value;
        this.OnPropertyChanged(nameof (EditLabelButtonVisibility));
      }
    }

    public string WorkLabelText
    {
      get => this._workLabelText;
      set
      {
        this._workLabelText = value;
        this.OnPropertyChanged(nameof (WorkLabelText));
      }
    }

    public bool DeadAreaRestorationEnabled
    {
      get => this._deadAreaRestorationEnabled;
      set
      {
        this._deadAreaRestorationEnabled = value;
        this.OnPropertyChanged(nameof (DeadAreaRestorationEnabled));
      }
    }

    public DelegateCommand SaveWorkLabelTextCommand { get; private set; }

    public DelegateCommand ExitWorkLabelTextCommand { get; private set; }

    public DelegateCommand MouseDownAddLabelCommand { get; private set; }

    public DelegateCommand MouseDownEditLabelCommand { get; private set; }

    public DelegateCommand MouseDownDeleteSTLCommand { get; private set; }

    public DelegateCommand NestingAndBarKeyDownCommand { get; private set; }

    public Visibility LockSTLButtonVisibility
    {
      get => this._lockSTLButtonVisibility;
      set
      {
        this._lockSTLButtonVisibility = value;
        this.OnPropertyChanged(nameof (LockSTLButtonVisibility));
      }
    }

    public Visibility UnlockSTLButtonVisibility
    {
      get => this._unlockSTLButtonVisibility;
      set
      {
        this._unlockSTLButtonVisibility = value;
        this.OnPropertyChanged(nameof (UnlockSTLButtonVisibility));
      }
    }

    public DelegateCommand MouseDownRestoreWorkspaceCommand { get; private set; }

    public DelegateCommand MouseDownDuplicateCommand { get; private set; }

    public List<string> MachineTypeList
    {
      get => this._machineTypeList;
      set
      {
        this._machineTypeList = value;
        this.OnPropertyChanged(nameof (MachineTypeList));
      }
    }

    public int MachineTypeSelectedIndex
    {
      get => this._machineTypeSelectedIndex;
      set
      {
        this._machineTypeSelectedIndex = value;
        this.OnPropertyChanged(nameof (MachineTypeSelectedIndex));
      }
    }

    public DelegateCommand MachineTypeSelectionChangedCommand { get; private set; }

    public Visibility CToolVisibility
    {
      get => this._CToolVisibility;
      set
      {
        this._CToolVisibility = value;
        this.OnPropertyChanged(nameof (CToolVisibility));
      }
    }

    public bool IsCToolEnabled
    {
      get => this._isCToolEnabled;
      set
      {
        this._isCToolEnabled = value;
        this.OnPropertyChanged(nameof (IsCToolEnabled));
      }
    }

    public bool IsCToolSelected
    {
      get => this._isCToolSelected;
      set
      {
        this._isCToolSelected = value;
        this.OnPropertyChanged(nameof (IsCToolSelected));
      }
    }

    public bool IsAutoPinningEnabled
    {
      get => this._isAutoPinningEnabled;
      set
      {
        this._isAutoPinningEnabled = value;
        this.OnPropertyChanged(nameof (IsAutoPinningEnabled));
      }
    }

    public bool IsAutoNestingEnabled
    {
      get => this._isAutoNestingEnabled;
      set
      {
        this._isAutoNestingEnabled = value;
        this.OnPropertyChanged(nameof (IsAutoNestingEnabled));
      }
    }

    public DelegateCommand CToolChangedCommand { get; private set; }

    /// <summary>
    /// Calculation and save-job buttons are disabled while an editing function runs;
    /// IsEditingFunctionActive raises change notices for these computed values.
    /// </summary>
    public bool IsCalculationButtonEnabled => !this.IsEditingFunctionActive;

    public bool IsSaveJobButtonEnabled => !this.IsEditingFunctionActive;

    /// <summary>
    /// View buttons are disabled only while a centred editing function is active.
    /// </summary>
    public bool AreViewButtonsEnabled => !this.IsCenteredEditingFunctionActive;

    /// <summary>
    /// The setter raises change notices only for the three computed button states, not for this
    /// property itself.
    /// </summary>
    public bool IsEditingFunctionActive
    {
      get => this._isEditingFuntionActive;
      set
      {
        this._isEditingFuntionActive = value;
        this.OnPropertyChanged(nameof (IsSaveJobButtonEnabled));
        this.OnPropertyChanged(nameof (IsCalculationButtonEnabled));
        this.OnPropertyChanged(nameof (AreViewButtonsEnabled));
      }
    }

    /// <summary>
    /// Raises only AreViewButtonsEnabled, the one computed value that depends on it.
    /// </summary>
    public bool IsCenteredEditingFunctionActive
    {
      get => this._isCenteredEditingFuntionActive;
      set
      {
        this._isCenteredEditingFuntionActive = value;
        this.OnPropertyChanged(nameof (AreViewButtonsEnabled));
      }
    }

    /// <summary>
    /// Language-independent tool-usage choice: 0 for parallel, 1 for individual, -1 while unset.
    /// The list entries are translated and sorted, so their index can move when the language
    /// changes; LanguageChanged uses this value to reselect the same meaning.
    /// </summary>
    private int _toolUsageSemanticValue = -1;

    public List<string> ToolUsageSequenceList
    {
      get => this._toolUsageSequenceList;
      set
      {
        this._toolUsageSequenceList = value;
        this.OnPropertyChanged(nameof (ToolUsageSequenceList));
      }
    }

    public int ToolUsageSequenceSelectedIndex
    {
      get => this._toolUsageSequenceSelectedIndex;
      set
      {
        this._toolUsageSequenceSelectedIndex = value;
        this.OnPropertyChanged(nameof (ToolUsageSequenceSelectedIndex));
      }
    }

    public DelegateCommand ToolUsageSequenceSelectionChangedCommand { get; private set; }

    public bool IsToolAreaButtonEnabled
    {
      get => this._isToolAreaButtonEnabled;
      set
      {
        this._isToolAreaButtonEnabled = value;
        this.OnPropertyChanged(nameof (IsToolAreaButtonEnabled));
      }
    }

    public bool IsQualityExpanded
    {
      get => this._isQualityExpanded;
      set
      {
        this._isQualityExpanded = value;
        this.OnPropertyChanged(nameof (IsQualityExpanded));
      }
    }

    public bool AreToolsExpanded
    {
      get => this._areToolsExpanded;
      set
      {
        this._areToolsExpanded = value;
        this.OnPropertyChanged(nameof (AreToolsExpanded));
      }
    }

    public bool IsIndicationExpanded
    {
      get => this._isIndicationExpanded;
      set
      {
        this._isIndicationExpanded = value;
        this.OnPropertyChanged(nameof (IsIndicationExpanded));
      }
    }

    /// <summary>
    /// Every change assigns a new list, so a binding that compares list references sees each add
    /// and remove.
    /// </summary>
    public List<PropertiesAndJobDetailsViewModelBase.Notification> Notifications
    {
      get => this._notifications;
      set
      {
        this._notifications = value;
        this.OnPropertyChanged(nameof (Notifications));
      }
    }

    /// <summary>
    /// Sets defaults, registers every Minidiator message this panel answers and creates the
    /// commands. SelectedWorks, ToolsList, Prefabs and Notifications are created at the very end,
    /// so all four are non-null once construction completes.
    /// </summary>
    public PropertiesAndJobDetailsViewModelBase()
    {
      // Default rating display of two filled stars and one outline;
      // PropertiesQualityButtonStylesUpdated replaces the whole list.
      this.QualityButtonStyles = new List<string>()
      {
        "Star",
        "Star",
        "StarOutline"
      };
      // The third optional tool row starts hidden and is revealed by
      // AddThirdOptionalToolButtonPressedCommand.
      this.ThirdOptionalToolVisibility = Visibility.Collapsed;
      this.FirstOptinalToolItemsSource = new List<string>()
      {
        "Z200-R3D-40-T"
      };
      this.SecondOptionalToolItemsSource = new List<string>()
      {
        "Z100-R2D-40"
      };
      this.STLSelectionList = new List<STLFileSelectionViewModel>();
      this._currentlySelectedSTLs = new List<int>();
      this.PropertiesAndJobDetailsPanelVisibility = Visibility.Visible;
      this.STLDetailsPanelVisibility = Visibility.Hidden;
      // Order matters: UpdateAutoNestingSequence selects by index (0 Left, 1 Top, 2 Spiral), and
      // PropertiesUpdateAutoNestingStrategies rebuilds the list in the same order.
      this.AutoNestingSequenceList = new List<string>()
      {
        Tx.T("Sequence.Left"),
        Tx.T("Sequence.Top"),
        Tx.T("Sequence.Spiral"),
        Tx.T("Sequence.Right"),
        Tx.T("Sequence.Bottom")
      };
      // Sorted alphabetically in the current language, so which index holds which option depends
      // on the translation. SetToolUsageSequence and GetToolUsageSequence therefore match entries
      // by their translated text instead of by position.
      List<string> stringList = new List<string>()
      {
        Tx.T("SettingsWindow.Parallel processing"),
        Tx.T("SettingsWindow.Individual processing")
      };
      stringList.Sort();
      this.ToolUsageSequenceList = stringList;
      // Func registrations both assign and return the new value to the sender; Action
      // registrations return nothing. Convert.ToInt32 and Convert.ToBoolean throw on parameters
      // they cannot convert.
      DentalCAM.Utils.Minidiator.Register("PropertiesNestingAndBarsSelectedIndexUpdated", (Func<object, object>) (parameter => (object) (this.NestingAndBarsSelectedIndex = Convert.ToInt32(parameter))));
      DentalCAM.Utils.Minidiator.Register("PropertiesAndJobDetailsBlankLoaded", (Action<object>) (parameter => this.OnPropertiesAndJobDetailsBlankLoaded(parameter)));
      DentalCAM.Utils.Minidiator.Register("PropertiesQualityButtonStylesUpdated", (Func<object, object>) (parameter => (object) (this.QualityButtonStyles = parameter as List<string>)));
      DentalCAM.Utils.Minidiator.Register("PropertiesHolderStatusUpdated", (Func<object, object>) (parameter => (object) (this.IsHolderEnabled = Convert.ToBoolean(parameter))));
      DentalCAM.Utils.Minidiator.Register("PropertiesBlankStatusUpdated", (Func<object, object>) (parameter => (object) (this.IsBlankEnabled = Convert.ToBoolean(parameter))));
      DentalCAM.Utils.Minidiator.Register("PropertiesLayersStatusUpdated", (Func<object, object>) (parameter => (object) (this.AreLayersEnabled = Convert.ToBoolean(parameter))));
      // The workspace flag is forced to false while the tool-area button is disabled, whatever
      // value was sent; the sent value only applies when the button is enabled.
      DentalCAM.Utils.Minidiator.Register("PropertiesWorkspaceStatusUpdated", (Action<object>) (parameter =>
      {
        if (!this.IsToolAreaButtonEnabled)
        {
          this.IsWorkSpaceEnabled = false;
        }
        else
        {
          bool isEnabled = Convert.ToBoolean(parameter);
          this.IsWorkSpaceEnabled = isEnabled;
        }
      }));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateIsToolAreaButtonEnabled", (Func<object, object>) (parameter => (object) (this.IsToolAreaButtonEnabled = Convert.ToBoolean(parameter))));
      // Read-only queries: these hand back current panel state and change nothing.
      DentalCAM.Utils.Minidiator.Register("PropertiesGetHolderStatus", (Func<object, object>) (parameter => (object) this.IsHolderEnabled));
      DentalCAM.Utils.Minidiator.Register("PropertiesGetBlankStatus", (Func<object, object>) (parameter => (object) this.IsBlankEnabled));
      DentalCAM.Utils.Minidiator.Register("PropertiesGetLayersStatus", (Func<object, object>) (parameter => (object) this.AreLayersEnabled));
      DentalCAM.Utils.Minidiator.Register("PropertiesGetWorkspaceStatus", (Func<object, object>) (parameter => (object) this.IsWorkSpaceEnabled));
      DentalCAM.Utils.Minidiator.Register("PropertiesIsViewerEnabledUpdated", (Func<object, object>) (parameter => (object) (this.IsViewerEnabled = Convert.ToBoolean(parameter))));
      DentalCAM.Utils.Minidiator.Register("PropertiesGetMaximizedMainVisualizerWidth", (Func<object, object>) (parameter => (object) this.MaximizedViewerWidth));
      DentalCAM.Utils.Minidiator.Register("PropertiesGetMaximizedMainVisualizerHeight", (Func<object, object>) (parameter => (object) this.MaximizedViewerHeight));
      DentalCAM.Utils.Minidiator.Register("PropertiesGetLotNumber", (Func<object, object>) (parameter => (object) this.LotNumber));
      DentalCAM.Utils.Minidiator.Register("PropertiesGetJobComment", (Func<object, object>) (parameter => (object) this.JobComment));
      // Other components read the Control-click state through this before deciding whether to
      // clear their own selection.
      DentalCAM.Utils.Minidiator.Register("PropertiesGetClearAllBeforeSelection", (Func<object, object>) (parameter => (object) this.ClearAllBeforeSelection));
      // Unlike the Convert.ToBoolean handlers above, this uses a direct cast, so the parameter
      // must be a boxed bool.
      DentalCAM.Utils.Minidiator.Register("PropertiesSetDeadAreaRecoverable", (Func<object, object>) (parameter => (object) (this.DeadAreaRestorationEnabled = (bool) parameter)));
      // Sent for right clicks so that right-clicking an already selected work does not drop the
      // rest of the selection.
      DentalCAM.Utils.Minidiator.Register("UpdateClearAllBeforeSelectionWhenRightClick", (Action<object>) (parameter => this.OnUpdateClearAllBeforeSelectionWhenRightClick((Module.Work) parameter)));
      DentalCAM.Utils.Minidiator.Register("SetClearAllBeforeSelection", (Func<object, object>) (parameter => (object) (this.ClearAllBeforeSelection = (bool) parameter)));
      // Parameter is object[] { entry index, quality }; the index addresses STLSelectionList
      // directly and must be in range.
      DentalCAM.Utils.Minidiator.Register("STLFileSelectionQualityUpdated", (Action<object>) (parameter =>
      {
        object[] arguments = (object[]) parameter;
        this.STLSelectionList[Convert.ToInt32(arguments[0])].MachiningQuality = Convert.ToInt32(arguments[1]);
      }));
      // Each added work gets one new STL entry and, for prefab materials, one prefab entry.
      DentalCAM.Utils.Minidiator.Register("PropertiesSTLSelectionListItemAdded", (Action<object>) (parameter => this.OnPropertiesSTLSelectionListUpdated(parameter)));
      // Clears in place without assigning a new list, so no change notice is raised for Prefabs.
      DentalCAM.Utils.Minidiator.Register("PropertiesClearPrefabList", (Action<object>) (parameter => this.Prefabs.Clear()));
      DentalCAM.Utils.Minidiator.Register("PropertiesClearToolList", (Func<object, object>) (parameter => (object) (this.ToolsList = new List<ToolViewModel>())));
      DentalCAM.Utils.Minidiator.Register("PropertiesSetWorksToolSelectionToMaterialDefault", (Action<object>) (parameter => this.SetWorksToolSelectionToMaterialDefault(Convert.ToInt16(parameter))));
      // Also reached from this class's own quality buttons through OnQualityButtonPressed.
      DentalCAM.Utils.Minidiator.Register("STLFileSelectionQualityUpdatedForAll", (Action<object>) (parameter => this.OnQualityUpdatedForAll(Convert.ToInt32(parameter))));
      DentalCAM.Utils.Minidiator.Register("PropertiesClearSTLSelectionList", (Action<object>) (parameter => this.STLSelectionList = new List<STLFileSelectionViewModel>()));
      DentalCAM.Utils.Minidiator.Register("PropertiesOnDeleteSTLButtonPressed", (Action<object>) (parameter => this.OnDeleteSTLButtonPressed()));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateSTLSelection", (Action<object>) (parameter => this.OnPropertiesUpdateSTLSelection(Convert.ToInt32(parameter))));
      DentalCAM.Utils.Minidiator.Register("MainMachiningTimeUpdated", (Func<object, object>) (parameter => (object) (this.MachiningTime = parameter.ToString())));
      DentalCAM.Utils.Minidiator.Register("PropertiesResetSTLSelection", (Action<object>) (parameter => this.OnResetSTLSelection()));
      DentalCAM.Utils.Minidiator.Register("PropertiesIsIonJobOptionChecked", (Func<object, object>) (parameter => (object) this.IsIonJobOptionChecked));
      DentalCAM.Utils.Minidiator.Register("PropertiesIsWetJobOptionChecked", (Func<object, object>) (parameter => (object) this.IsWetJobOptionChecked));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateIsAddLabelActivated", (Func<object, object>) (parameter => (object) (this.IsAddLabelActivated = Convert.ToBoolean(parameter))));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateSelectedMachiningStrategyIndex", (Func<object, object>) (parameter => (object) (this.CurrentlySelectedIndicationIndex = Convert.ToInt32(parameter))));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateIsUseRecommendedSettingsActivated", (Func<object, object>) (parameter => (object) (this.IsUseRecommendedSettingsActivated = Convert.ToBoolean(parameter))));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateIsCalculateCarvingActivated", (Func<object, object>) (parameter => (object) (this.IsCalculateCarvingActivated = Convert.ToBoolean(parameter))));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateIsCalculateDrillingActivated", (Func<object, object>) (parameter => (object) (this.IsCalculateDrillingActivated = Convert.ToBoolean(parameter))));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateToolViewModels", (Action<object>) (parameter => this.UpdateToolViewModels()));
      DentalCAM.Utils.Minidiator.Register("PropertiesOpenPopUpWindow", (Action<object>) (parameter => this.OnOpenPopupWindow(parameter)));
      DentalCAM.Utils.Minidiator.Register("OpenNsetingRightClickPopupWindow", (Action<object>) (parameter => this.OnOpenNestingRightClickPopupWindow(parameter)));
      DentalCAM.Utils.Minidiator.Register("PropertiesClosePopup", (Func<object, object>) (parameter => (object) (this.PopupIsOpen = false)));
      DentalCAM.Utils.Minidiator.Register("PropertiesNestingAndBarsUpdateAutomaticPositioningPanelVisibility", (Action<object>) (parameter => this.OnUpdateAutomaticPositioningPanelVisibility()));
      DentalCAM.Utils.Minidiator.Register("Properties.SetIsEditingFunctionActive", (Func<object, object>) (parameter => (object) (this.IsEditingFunctionActive = Convert.ToBoolean(parameter))));
      DentalCAM.Utils.Minidiator.Register("Properties.GetIsEditingFunctionActive", (Func<object, object>) (_ => (object) this.IsEditingFunctionActive));
      DentalCAM.Utils.Minidiator.Register("Properties.SetIsCenteredEditingFunctionActive", (Func<object, object>) (parameter => (object) (this.IsCenteredEditingFunctionActive = Convert.ToBoolean(parameter))));
      // Returns false without positioning when the AutomaticPositioningEnabled setting is off;
      // otherwise returns whatever Nesting.AutomaticPositioning gives for the currently selected
      // sequence text.
      DentalCAM.Utils.Minidiator.Register("PropertiesCallAutomaticPositioning", (Func<object, object>) (_ => !Convert.ToBoolean((object) Module.GlobalV.S[(int) ParameterAddresses.HK.Set.AutomaticPositioningEnabled].GetVal()) ? (object) false : (object) Module.Nesting.AutomaticPositioning(this.AutoNestingSequenceList[this.AutoNestingSelectedIndex])));
      // Async handler returning a Task. When the AutomaticPinningEnabled setting is off it
      // completes at once; otherwise it pins with work index -1 and material-specific values off.
      DentalCAM.Utils.Minidiator.Register("PropertiesCallDefaultAutomaticPinning", (Func<object, Task>) (async parameter =>
      {
        if (!Convert.ToBoolean((object) Module.GlobalV.S[(int) ParameterAddresses.HK.Set.AutomaticPinningEnabled].GetVal()))
          return;
        await AutoPinningModule.TriggerAutoPinning(-1, false, true);
      }));
      // Parameter must be Tuple<short, bool> holding the work index and the material-specific
      // flag, the form UpdateExistingPins sends.
      DentalCAM.Utils.Minidiator.Register("PropertiesCallAutomaticPinning", (Func<object, Task>) (async parameter =>
      {
        Tuple<short, bool> tuple = (Tuple<short, bool>) parameter;
        short workIndex = tuple.Item1;
        bool useMaterialSpecificValues = tuple.Item2;
        await AutoPinningModule.TriggerAutoPinning(workIndex, useMaterialSpecificValues, true);
      }));
      // Top and bottom view requests set view index 0 or 1 and then reapply the camera through
      // OnViewButtonPressed.
      DentalCAM.Utils.Minidiator.Register("PropertiesAndJobViewModelTopViewClick", (Action<object>) (parameter =>
      {
        this.VisualizerViewOptionsSelectedIndex = 0;
        this.OnViewButtonPressed();
      }));
      DentalCAM.Utils.Minidiator.Register("PropertiesAndJobViewModelBottomViewClick", (Action<object>) (parameter =>
      {
        this.VisualizerViewOptionsSelectedIndex = 1;
        this.OnViewButtonPressed();
      }));
      DentalCAM.Utils.Minidiator.Register("PropertiesAndJobViewModelUpdateCurrentViewIndex", (Func<object, object>) (parameter => (object) (this.VisualizerViewOptionsSelectedIndex = Convert.ToInt32(parameter))));
      // Parameter is either a Work or object[] { work, selectPrefabs }; when the second element is
      // absent, prefabs are selected. The work is added at most once, and adding it selects its
      // block shape through PropertiesSelectShapeAtPosition, which is why changingJobSelection is
      // raised for the duration.
      DentalCAM.Utils.Minidiator.Register("JobDetailsAddWork", (Action<object>) (parameter =>
      {
        this.changingJobSelection = true;
        Module.Work selectedWork = parameter as Module.Work;
        bool selectPrefabs = true;
        if (parameter is object[] arguments)
        {
          selectedWork = arguments.Length >= 1 ? arguments[0] as Module.Work : (Module.Work) null;
          selectPrefabs = arguments.Length < 2 || Convert.ToBoolean(arguments[1]);
        }
        // Block materials always allow a single selected work; other shapes keep earlier works
        // only on a Control click.
        if (this.MaterialShape == ParameterAddresses.CAMMaterialShape.Block || this.ClearAllBeforeSelection)
          this.SelectedWorks = new List<Module.Work>();
        // Reference comparison skips a work that is already in the list; a null work still gets
        // the indication reset, prefab sync and tool rebuild below.
        if (selectedWork != null && !this.SelectedWorks.Any<Module.Work>((Func<Module.Work, bool>) (work => work == selectedWork)))
        {
          this.SelectedWorks.Add(selectedWork);
          // For non-block shapes GetBlankShapeFromWork returns shape 0, so this selects that
          // shape's block position.
          Module.Blank.Shape shape = this.GetBlankShapeFromWork(selectedWork);
          if (shape != null)
          {
            short blockPosition = shape.BlockPosition;
            DentalCAM.Utils.Minidiator.Send("PropertiesSelectShapeAtPosition", (object) blockPosition);
          }
        }
        // With more than one work there is no single indication to show, so the combo box is
        // cleared to -1.
        if (this.SelectedWorks.Count > 1)
          this.CurrentlySelectedIndicationIndex = -1;
        // Control clicks (ClearAllBeforeSelection false) keep prefabs that were already selected;
        // plain clicks reset the prefab selection to match SelectedWorks.
        if (selectPrefabs && this.MaterialShape == ParameterAddresses.CAMMaterialShape.Prefab)
          this.SelectPrefabs(this.SelectedWorks, !this.ClearAllBeforeSelection);
        // Forced rebuild so the tool list reflects the new set of works.
        this.InitializeToolViewModels(true);
        this.changingJobSelection = false;
      }));
      // Removes the given work if present; a work not in the list, or a non-Work parameter, leaves
      // SelectedWorks unchanged, but the indication, prefab and tool updates still run.
      DentalCAM.Utils.Minidiator.Register("JobDetailsRemoveWork", (Action<object>) (parameter =>
      {
        if (parameter is Module.Work work && this.SelectedWorks.Any<Module.Work>((Func<Module.Work, bool>) (selectedWork => selectedWork == work)))
          this.SelectedWorks.Remove(work);
        if (this.SelectedWorks.Count > 1)
          this.CurrentlySelectedIndicationIndex = -1;
        if (this.MaterialShape == ParameterAddresses.CAMMaterialShape.Prefab)
          this.DeselectPrefabs(this.SelectedWorks);
        this.InitializeToolViewModels(true);
      }));
      // A null parameter counts as true. Passing false keeps the prefab list selection, which
      // OnPrefabListItemSelectionChanged relies on when it rebuilds SelectedWorks from the
      // already-selected prefabs.
      DentalCAM.Utils.Minidiator.Register("JobDetailsClearWorks", (Action<object>) (parameter =>
      {
        bool resetPrefabs = parameter == null || Convert.ToBoolean(parameter);
        this.SelectedWorks = new List<Module.Work>();
        this.ResetShapeSelection();
        if (resetPrefabs && this.MaterialShape == ParameterAddresses.CAMMaterialShape.Prefab)
          this.ResetPrefabSelection();
        this.InitializeToolViewModels(true);
      }));
      DentalCAM.Utils.Minidiator.Register("CloseAllPopups", (Action<object>) (parameter => this.OnCloseAllPopups()));
      DentalCAM.Utils.Minidiator.Register("GetSelectedWorks", (Func<object, object>) (parameter => (object) this.SelectedWorks));
      DentalCAM.Utils.Minidiator.Register("PropertiesAreMultipleWorksSelected", (Func<object, object>) (_ => (object) this.AreMultipleWorksSelected));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateIsAutoPinningEnabled", (Func<object, object>) (parameter => (object) (this.IsAutoPinningEnabled = (bool) parameter)));
      DentalCAM.Utils.Minidiator.Register("Properties.GetIsAutoPinningEnabled", (Func<object, object>) (_ => (object) this.IsAutoPinningEnabled));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateIsAutoNestingEnabled", (Func<object, object>) (parameter => (object) (this.IsAutoNestingEnabled = (bool) parameter)));
      DentalCAM.Utils.Minidiator.Register("Properties.GetIsAutoNestingEnabled", (Func<object, object>) (_ => (object) this.IsAutoNestingEnabled));
      DentalCAM.Utils.Minidiator.Register("PropertiesCommentTextUpdated", (Func<object, object>) (parameter => (object) (this.JobComment = parameter?.ToString())));
      DentalCAM.Utils.Minidiator.Register("PropertiesLotNumberTextUpdated", (Func<object, object>) (parameter => (object) (this.LotNumber = parameter?.ToString())));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateMainNestingTabIndex", (Func<object, object>) (parameter => (object) (this.MainNestingTabSelectedIndex = Convert.ToInt32(parameter))));
      DentalCAM.Utils.Minidiator.Register("PropertiesOnWorkChangedShape", (Action<object>) (parameter => this.OnWorkChangedShape(parameter as Module.Work)));
      // Parameter is either a bare position or object[] { position, keepPreviousSelection }.
      DentalCAM.Utils.Minidiator.Register("PropertiesSelectShapeAtPosition", (Action<object>) (parameter =>
      {
        if (parameter is object[] arguments)
          this.SelectShapeAtPosition(Convert.ToInt16(arguments[0]), Convert.ToBoolean(arguments[1]));
        else
          this.SelectShapeAtPosition(Convert.ToInt16(parameter));
      }));
      // Same two parameter forms as the position handler, but the number indexes the Shapes list
      // directly.
      DentalCAM.Utils.Minidiator.Register("PropertiesSelectShapeAtIndex", (Action<object>) (parameter =>
      {
        if (parameter is object[] arguments)
          this.SelectShapeAtIndex(Convert.ToInt16(arguments[0]), Convert.ToBoolean(arguments[1]));
        else
          this.SelectShapeAtIndex(Convert.ToInt16(parameter));
      }));
      DentalCAM.Utils.Minidiator.Register("PropertiesResetShapeSelection", (Action<object>) (parameter => this.ResetShapeSelection()));
      DentalCAM.Utils.Minidiator.Register("PropertiesOnShapeSelectionChanged", (Action<object>) (parameter => this.OnShapeSelectionChanged()));
      DentalCAM.Utils.Minidiator.Register("PropertieOnPrefabListItemSelectionChanged", (Action<object>) (parameter => this.OnPrefabListItemSelectionChanged(Convert.ToInt16(parameter))));
      // Rebuilds the translated names in the fixed order and then reapplies the engine-type
      // default index.
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateAutoNestingStrategies", (Action<object>) (parameter =>
      {
        this.AutoNestingSequenceList = new List<string>()
        {
          Tx.T("Sequence.Left"),
          Tx.T("Sequence.Top"),
          Tx.T("Sequence.Spiral"),
          Tx.T("Sequence.Right"),
          Tx.T("Sequence.Bottom")
        };
        this.UpdateAutoNestingSequence();
      }));
      // Rebuilds the translated tool-usage list, re-sorts it and reselects the stored semantic
      // value, since sorting in the new language can move it. The indication names are reloaded
      // too and the previous index is put back by position; with no indication list loaded, the
      // handler stops after the tool-usage step.
      DentalCAM.Utils.Minidiator.Register("LanguageChanged", (Action<object>) (_ =>
      {
        List<string> toolUsageSequences = new List<string>()
        {
          Tx.T("SettingsWindow.Parallel processing"),
          Tx.T("SettingsWindow.Individual processing")
        };
        toolUsageSequences.Sort();
        this.ToolUsageSequenceList = toolUsageSequences;
        if (this._toolUsageSemanticValue >= 0)
          this.ToolUsageSequenceSelectedIndex = this.GetToolUsageSequence((short) 0, this._toolUsageSemanticValue);
        if (this.MachiningStrategyTypeList == null || this.MachiningStrategyTypeList.Count <= 0)
          return;
        int indicationIndex = this.CurrentlySelectedIndicationIndex;
        this.MachiningStrategyTypeList = new List<string>((IEnumerable<string>) Dialog.GetIndicationNames());
        this.CurrentlySelectedIndicationIndex = indicationIndex;
      }));
      // Each viewer visibility setter updates one flag and then pushes all four flags to the
      // active simulator.
      DentalCAM.Utils.Minidiator.Register("PropertiesSetHolderVisibility", (Action<object>) (parameter =>
      {
        this.IsHolderEnabled = (bool) parameter;
        this.OnViewerStatusChangedButtonPressed();
      }));
      DentalCAM.Utils.Minidiator.Register("PropertiesSetBlankVisibility", (Action<object>) (parameter =>
      {
        this.IsBlankEnabled = (bool) parameter;
        this.OnViewerStatusChangedButtonPressed();
      }));
      DentalCAM.Utils.Minidiator.Register("PropertiesSetLayersVisibility", (Action<object>) (parameter =>
      {
        this.AreLayersEnabled = (bool) parameter;
        this.OnViewerStatusChangedButtonPressed();
      }));
      // Routed through the workspace status message so the tool-area gate in that handler still
      // applies.
      DentalCAM.Utils.Minidiator.Register("PropertiesSetWorkspaceVisibility", (Action<object>) (parameter =>
      {
        DentalCAM.Utils.Minidiator.Send("PropertiesWorkspaceStatusUpdated", (object) (bool) parameter);
        this.OnViewerStatusChangedButtonPressed();
      }));
      DentalCAM.Utils.Minidiator.Register("PropertiesUpdateExpanders", (Action<object>) (parameter =>
      {
        bool expanderState = Convert.ToBoolean(parameter);
        this.UpdateExpanders(expanderState);
      }));
      // Parameters that are not GenericEventArgs become null, which AddNotification ignores.
      DentalCAM.Utils.Minidiator.Register("Properties.AddNotification", (Action<object>) (parameter => this.AddNotification(parameter as GenericEventArgs)));
      // A parameter that is not a Notification arrives here as null.
      DentalCAM.Utils.Minidiator.Register("Properties.RemoveNotification", (Action<object>) (parameter => this.RemoveNotification(parameter as PropertiesAndJobDetailsViewModelBase.Notification)));
      DentalCAM.Utils.Minidiator.Register("Properties.ClearNotifications", (Action<object>) (parameter => this.Notifications = new List<PropertiesAndJobDetailsViewModelBase.Notification>()));
      this.QualityButtonPressedCommand = new DelegateCommand((Action<object>) (parameter => this.OnQualityButtonPressed(Convert.ToInt32(parameter))));
      this.AddThirdOptionalToolButtonPressedCommand = new DelegateCommand((Action<object>) (parameter =>
      {
        this.ThirdOptionalToolVisibility = Visibility.Visible;
        this.AddThirdOptionalToolButtonVisibility = Visibility.Collapsed;
      }));
      this.ViewButtonPressedCommand = new DelegateCommand((Action<object>) (parameter => this.OnViewButtonPressed()));
      this.ViewerStatusChangedButtonPressedCommand = new DelegateCommand((Action<object>) (parameter => this.OnViewerStatusChangedButtonPressed()));
      this.SimulatorVisualizerSizeChangedCommand = new DelegateCommand((Action<object>) (parameter => this.OnSimulatorVisualizerSizeChanged(parameter)));
      this.SettingBarsMainVisualizerPressedCommand = new DelegateCommand((Action<object>) (parameter => this.OnMainVisualizerPressed(parameter)));
      this.MainVisualizerMouseMoveCommand = new DelegateCommand((Action<object>) (parameter => this.OnMainVisualizerMouseMove(parameter)));
      this.MainVisualizerMouseUpCommand = new DelegateCommand((Action<object>) (parameter => this.OnMainVisualizerMouseUp(parameter)));
      this.MainVisualizerMouseWheelCommand = new DelegateCommand((Action<object>) (parameter => this.OnMainVisualizerMouseWheel(parameter)));
      this.MainVisualizerDoubleClickCommand = new DelegateCommand((Action<object>) (parameter => this.OnMainVisualizerMouseDoubleClick()));
      this.STLFileSelectionChangedCommand = new DelegateCommand((Action<object>) (parameter => this.OnSTLFileSelectionChanged(Convert.ToInt32(parameter))));
      // These four copy the panel's checkbox value into the STL entry at SelectedSTLIndex, which
      // must be a valid index.
      this.AddLabelStatusChangedCommand = new DelegateCommand((Action<object>) (parameter => this.STLSelectionList[this.SelectedSTLIndex].IsAddLabelActivated = this.IsAddLabelActivated));
      this.UseRecommendedSettingsStatusChangedCommand = new DelegateCommand((Action<object>) (parameter => this.STLSelectionList[this.SelectedSTLIndex].IsUseRecommendedSettingsActivated = this.IsUseRecommendedSettingsActivated));
      this.CalculateCarvingStatusChangedCommand = new DelegateCommand((Action<object>) (parameter => this.STLSelectionList[this.SelectedSTLIndex].IsCalculateCarvingActivated = this.IsCalculateCarvingActivated));
      this.CalculateDrillingStatusChangedCommand = new DelegateCommand((Action<object>) (parameter => this.STLSelectionList[this.SelectedSTLIndex].IsCalculateDrillingActivated = this.IsCalculateDrillingActivated));
      this.ExtendedMillingRangeChangedCommand = new DelegateCommand((Action<object>) (parameter => this.OnExtendedMillingRangeChanged()));
      // Unlike PropertiesCallAutomaticPositioning, this button runs positioning without checking
      // the AutomaticPositioningEnabled setting.
      this.AutomaticNestingButtonPressedCommand = new DelegateCommand((Action<object>) (parameter => Module.Nesting.AutomaticPositioning(this.AutoNestingSequenceList[this.AutoNestingSelectedIndex])));
      // Starts pinning for work -1 without awaiting it; the button passes false as the last
      // argument where the messages pass true.
      this.AutomaticPinningButtonPressedCommand = new DelegateCommand((Action<object>) (parameter => AutoPinningModule.TriggerAutoPinning(-1, false, false)));
      this.SaveTransformationCommand = new DelegateCommand((Action<object>) (parameter => this.OnSaveTransformation()));
      // Leaving the transformation popup only closes it; nothing is sent to the editor.
      this.ExitTransformationCommand = new DelegateCommand((Action<object>) (parameter => this.PopupIsOpen = false));
      // Hover feedback: each context menu item turns white on enter and back to black on leave.
      this.MouseEnterAddLabel = new DelegateCommand((Action<object>) (parameter => this.AddLabelForeground = (Brush) Brushes.White));
      this.MouseEnterEdit = new DelegateCommand((Action<object>) (parameter => this.EditForeground = (Brush) Brushes.White));
      this.MouseEnterLockSTL = new DelegateCommand((Action<object>) (parameter => this.LockSTLForeground = (Brush) Brushes.White));
      this.MouseEnterUnlockSTL = new DelegateCommand((Action<object>) (parameter => this.UnlockSTLForeground = (Brush) Brushes.White));
      this.MouseEnterDeleteSTL = new DelegateCommand((Action<object>) (parameter => this.DeleteSTLForeground = (Brush) Brushes.White));
      this.MouseEnterRestoreWorkspace = new DelegateCommand((Action<object>) (parameter => this.RestoreWorkspaceForeground = (Brush) Brushes.White));
      this.MouseEnterDuplicateSTL = new DelegateCommand((Action<object>) (parameter => this.DuplicateSTLForeground = (Brush) Brushes.White));
      this.MouseLeaveAddLabel = new DelegateCommand((Action<object>) (parameter => this.AddLabelForeground = (Brush) Brushes.Black));
      this.MouseLeaveEdit = new DelegateCommand((Action<object>) (parameter => this.EditForeground = (Brush) Brushes.Black));
      this.MouseLeaveLockSTL = new DelegateCommand((Action<object>) (parameter => this.LockSTLForeground = (Brush) Brushes.Black));
      this.MouseLeaveUnlockSTL = new DelegateCommand((Action<object>) (parameter => this.UnlockSTLForeground = (Brush) Brushes.Black));
      this.MouseLeaveDeleteSTL = new DelegateCommand((Action<object>) (parameter => this.DeleteSTLForeground = (Brush) Brushes.Black));
      this.MouseLeaveRestoreWorkspace = new DelegateCommand((Action<object>) (parameter => this.RestoreWorkspaceForeground = (Brush) Brushes.Black));
      this.MouseLeaveDuplicateSTL = new DelegateCommand((Action<object>) (parameter => this.DuplicateSTLForeground = (Brush) Brushes.Black));
      this.MouseDownLockSTLCommand = new DelegateCommand((Action<object>) (parameter => this.OnMouseDownLockSTLExecute()));
      this.MouseDownUnlockSTLCommand = new DelegateCommand((Action<object>) (parameter => this.OnMouseDownUnlockSTLExecute()));
      this.SaveWorkLabelTextCommand = new DelegateCommand((Action<object>) (parameter => this.OnSaveWorkLabelTextExecute()));
      this.ExitWorkLabelTextCommand = new DelegateCommand((Action<object>) (parameter => this.OnExitWorkLabelTextExecute()));
      this.MouseDownAddLabelCommand = new DelegateCommand((Action<object>) (parameter => this.OnMouseDownAddLabelExecute()));
      this.MouseDownEditLabelCommand = new DelegateCommand((Action<object>) (parameter => this.OnMouseDownEditLabelExecute()));
      this.MouseDownDeleteSTLCommand = new DelegateCommand((Action<object>) (parameter => this.OnMouseDownDeleteSTLExecute()));
      this.NestingAndBarKeyDownCommand = new DelegateCommand((Action<object>) (parameter => this.OnNestingAndBarKeyDownExecute(parameter)));
      this.MouseDownRestoreWorkspaceCommand = new DelegateCommand((Action<object>) (parameter => this.OnMouseDownRestoreWorkspaceExecute()));
      this.MouseDownDuplicateCommand = new DelegateCommand((Action<object>) (parameter => this.OnMouseDownDuplicateCommandExecute()));
      this.MachineTypeSelectionChangedCommand = new DelegateCommand((Action<object>) (parameter => this.OnMachineTypeSelectionChanged()));
      this.CToolChangedCommand = new DelegateCommand((Action<object>) (parameter => this.OnCToolChanged()));
      // No selection or an unrecognised entry gives -1, which leaves the stored sequence as it is.
      this.ToolUsageSequenceSelectionChangedCommand = new DelegateCommand((Action<object>) (parameter =>
      {
        int value = this.SetToolUsageSequence(this.ToolUsageSequenceSelectedIndex);
        if (value >= 0)
        {
          this._toolUsageSemanticValue = value;
          this.UpdateJobDetailsComboBoxes(Convert.ToByte(value));
        }
      }));
      // Menu items start black to match the MouseLeave state.
      this.AddLabelForeground = (Brush) Brushes.Black;
      this.EditForeground = (Brush) Brushes.Black;
      this.LockSTLForeground = (Brush) Brushes.Black;
      this.UnlockSTLForeground = (Brush) Brushes.Black;
      this.DeleteSTLForeground = (Brush) Brushes.Black;
      this.RestoreWorkspaceForeground = (Brush) Brushes.Black;
      this.DuplicateSTLForeground = (Brush) Brushes.Black;
      // Lock is offered by default; OnOpenNestingRightClickPopupWindow picks the right button per
      // work.
      this.LockSTLButtonVisibility = Visibility.Visible;
      this.UnlockSTLButtonVisibility = Visibility.Collapsed;
      this.SelectedWorks = new List<Module.Work>();
      this.ToolsList = new List<ToolViewModel>();
      this.Prefabs = new List<MinimalPrefabViewModel>();
      this.Notifications = new List<PropertiesAndJobDetailsViewModelBase.Notification>();
    }

    /// <summary>
    /// Reloads the indication names with nothing selected and empties SelectedWorks in place; a
    /// blank load reaches this after Shapes is built, so no work stays selected from a previous
    /// blank.
    /// </summary>
    private void DefineMachiningIndications()
    {
      // Clears the old list before a new one is assigned.
      this.MachiningStrategyTypeList?.Clear();
      string[] indicationNames = Dialog.GetIndicationNames();
      this.MachiningStrategyTypeList = new List<string>((IEnumerable<string>) indicationNames);
      this.CurrentlySelectedIndicationIndex = -1;
      this.SelectedWorks.Clear();
    }

    /// <summary>
    /// The quality buttons go through the broadcast message rather than a direct call; this class
    /// handles it itself in OnQualityUpdatedForAll.
    /// </summary>
    private void OnQualityButtonPressed(int index)
    {
      DentalCAM.Utils.Minidiator.Send("STLFileSelectionQualityUpdatedForAll", (object) index);
    }

    /// <summary>
    /// Stores the semantic tool-usage value (0 or 1) on the blank currently open in nesting.
    /// </summary>
    private void UpdateJobDetailsComboBoxes(byte value)
    {
      Module.Nesting.GetBlank().ToolUsageSequenceIndex = value;
    }

    /// <summary>
    /// Handler for a newly loaded blank; the parameter must be a Module.Blank. Deleted shapes are
    /// dropped and the rest sorted by Position, and the material shape comes from shape 0. Disc
    /// blanks select their first shape and fill the disc detail fields; every shape fills height,
    /// creation date and lot number.
    /// </summary>
    private void OnPropertiesAndJobDetailsBlankLoaded(object parameter)
    {
      Module.Blank blank = parameter as Module.Blank;
      this.BlankID = blank.ID;
      this.Shapes = blank.Shapes.Where<Module.Blank.Shape>((Func<Module.Blank.Shape, bool>) (s => !s.IsDeleted)).Select<Module.Blank.Shape, BlankShapeViewModel>((Func<Module.Blank.Shape, BlankShapeViewModel>) (s => new BlankShapeViewModel(s))).OrderBy<BlankShapeViewModel, short>((Func<BlankShapeViewModel, short>) (vm => vm.Position)).ToList<BlankShapeViewModel>();
      // Shape 0's material decides MaterialShape for the whole blank; the setter also refreshes
      // the three shape-specific visibilities.
      this.MaterialShape = Module.Material.GetMaterialByID(Convert.ToInt32(blank.GetShape(0).MaterialID)).shape;
      // Only discs fill the material, colour, layer, scaling, note and diameter fields; other
      // shapes leave the previous values in place.
      if (this.MaterialShape == ParameterAddresses.CAMMaterialShape.Disc)
      {
        BlankShapeViewModel selectedShape = this.Shapes.First<BlankShapeViewModel>();
        selectedShape.IsSelected = true;
        this.MaterialType = Module.Material.GetMaterialName(Module.Material.GetMaterialIndex(selectedShape.MaterialId));
        this.Color = selectedShape.MaterialColor;
        this.NumberOfColoredLayers = selectedShape.LayerCount;
        this.Scaling = selectedShape.Scaling;
        this.BlankNote = blank.BlankNote;
        this.Diameter = selectedShape.MaterialSize;
      }
      // Height is always shape 0's blank height as text, even when the blank has several shapes.
      this.Height = blank.GetShape(0).BlankHeight.ToString();
      this.CreationDate = blank.CreationDate;
      this.LotNumber = blank.LotNumber;
      // Material defaults for ion and wet are applied first so that the machine restrictions in
      // InitializeIonAndWetJobParameters override them.
      this.UpdateSpecifics();
      this.InitializeIonAndWetJobParameters(this.Shapes);
      // Runs the view command so the camera and mouse mode match the newly loaded blank.
      this.ViewButtonPressedCommand.Execute((object) null);
      // Also empties SelectedWorks, so no work from a previous blank remains selected.
      this.DefineMachiningIndications();
      this.UpdateAutoNestingSequence();
      this.UpdateExtendedMillingRange();
      this.LoadAvailableMachines();
      this.InitializeToolUsageSequenceSelection(blank);
      // Clears the Mousecontrol work selection, which SelectedWork reads.
      Module.Mousecontrol.Instance.ResetSelWork();
      // All three expanders are opened for a new blank.
      this.UpdateExpanders(true);
    }

    /// <summary>
    /// A blank whose ToolUsageSequenceIndex is -1 has no stored choice yet: the material default
    /// from Sorting_SequenceType is shown and its semantic value written back onto the blank.
    /// Example: a default of 1 selects the entry whose text is the individual-processing
    /// translation, and SetToolUsageSequence maps that entry back to 1. A stored value is shown as
    /// is.
    /// </summary>
    private void InitializeToolUsageSequenceSelection(Module.Blank blank)
    {
      Module.Blank.Shape shape = blank.GetShape(0);
      if (blank.ToolUsageSequenceIndex == -1)
      {
        this.ToolUsageSequenceSelectedIndex = this.GetToolUsageSequence(shape.MaterialIndex);
        blank.ToolUsageSequenceIndex = this.SetToolUsageSequence(this.ToolUsageSequenceSelectedIndex);
      }
      else
        this.ToolUsageSequenceSelectedIndex = this.GetToolUsageSequence(shape.MaterialIndex, blank.ToolUsageSequenceIndex);
      // Keeps the semantic value so that a language change can reselect the same option.
      this._toolUsageSemanticValue = blank.ToolUsageSequenceIndex;
    }

    /// <summary>
    /// Default auto-nesting sequence by engine type of series 0: type 1 selects index 0 (Left),
    /// types 2, 4 and 5 select index 2 (Spiral), type 9 selects index 1 (Top). Any other type
    /// leaves the current index unchanged.
    /// </summary>
    private void UpdateAutoNestingSequence()
    {
      switch (Module.EngineSets.GetEngineTyp((short) 0))
      {
        case 1:
          this.AutoNestingSelectedIndex = 0;
          break;
        case 2:
        case 4:
        case 5:
          this.AutoNestingSelectedIndex = 2;
          break;
        case 9:
          this.AutoNestingSelectedIndex = 1;
          break;
      }
    }

    /// <summary>
    /// SeriesAvailable holds comma-separated numbers; each is divided by 1000 with integer division
    /// to get a series, so 12345 gives series 12. A series is listed only if SeriesHasMaterial
    /// returns 1 for every shape on the blank, and it is shown by its Seriesname text.
    /// Convert.ToInt32 and int.Parse throw on a part that is not a number.
    /// </summary>
    private void LoadAvailableMachines()
    {
      string[] strArray = Module.GlobalV.S[(int) ParameterAddresses.HK.Set.SeriesAvailable].GetVal().ToString().Split(',');
      List<Module.Blank.Shape> blankShapes = Module.Nesting.GetShapes();
      this.MachineTypeList = ((IEnumerable<string>) strArray).Where<string>((Func<string, bool>) (machine => blankShapes.All<Module.Blank.Shape>((Func<Module.Blank.Shape, bool>) (shape => Module.Material.SeriesHasMaterial(shape.MaterialID, Convert.ToInt32(machine) / 1000, -1) == (short) 1)))).Select<string, string>((Func<string, string>) (machine => Module.OEM.Instance.Seriesname((short) (int.Parse(machine) / 1000), (short) 0, (byte) 0))).ToList<string>();
      // The machine currently set in Series is preselected by name; if the material filter removed
      // it, FindIndex yields -1 and nothing is selected.
      string machineName = Module.OEM.Instance.Seriesname(Convert.ToInt16(Module.GlobalV.S[(int) ParameterAddresses.HK.Set.Series].GetVal()), (short) 0, (byte) 0);
      this.UpdateSelectedMachineType(machineName);
    }

    /// <summary>
    /// Matches by display name, so the list and the stored series must use the same Seriesname
    /// text.
    /// </summary>
    private void UpdateSelectedMachineType(string selectedMachine)
    {
      this.MachineTypeSelectedIndex = this.MachineTypeList.FindIndex((Predicate<string>) (machine => machine == selectedMachine));
    }

    /// <summary>
    /// Chooses the visualizer and blank by side tab: 0 is the main nesting view, 1 blank info, 2
    /// the calculation tab. Mouse action and camera then depend on the view index (0 top, 1
    /// bottom), the nesting/bars tab and the workflow index; while cavity, drops or C-clamp editing
    /// is active the view is left untouched.
    /// </summary>
    private void OnViewButtonPressed()
    {
      int currentMainSideTabIndex = Convert.ToInt32(DentalCAM.Utils.Minidiator.Send("MainGetMainSideTabSelectedIndex"));
      int currentMainTabIndex = Convert.ToInt32(DentalCAM.Utils.Minidiator.Send("MainGetMainTopTabSelectedIndex"));
      SimulatorVisualizer simulatorVisualizer = (SimulatorVisualizer) null;
      int materialID = 0;
      Module.Blank blank = (Module.Blank) null;
      if (currentMainSideTabIndex == 0)
      {
        simulatorVisualizer = DentalCAM.Utils.Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer;
        blank = Module.Nesting.GetBlank();
      }
      else if (currentMainSideTabIndex == 1)
      {
        simulatorVisualizer = DentalCAM.Utils.Minidiator.Send("BlankInfoGetBlankInfoVisualizer") as SimulatorVisualizer;
        blank = DentalCAM.Utils.Minidiator.Send("BlankInfoGetBlank") as Module.Blank;
      }
      else if (currentMainSideTabIndex == 2)
      {
        simulatorVisualizer = DentalCAM.Utils.Minidiator.Send("CalculationTabGetBlankInfoVisualizer") as SimulatorVisualizer;
        blank = DentalCAM.Utils.Minidiator.Send("CalculationTabGetBlank") as Module.Blank;
      }
      materialID = blank.GetShape(0).MaterialID;
      // These editing modes own the viewer, so switching views is skipped entirely while one of
      // them is active.
      if (Module.Mousecontrol.Instance.MouseAction == Module.Mousecontrol.Instance.ma.CaviEdit || Module.Mousecontrol.Instance.MouseAction == Module.Mousecontrol.Instance.ma.DropsEdit || Module.Mousecontrol.Instance.MouseAction == Module.Mousecontrol.Instance.ma.CClampEdit)
        return;
      // Top view on the nesting tab in workflow 0 switches to an interactive mode instead of
      // moving the camera: SetBar when the side-bar visualizer is shown, otherwise Nesting,
      // BlankDetails or CalculationTab depending on the side tab.
      if (this.VisualizerViewOptionsSelectedIndex == 0 && this.NestingAndBarsSelectedIndex == 0 && Module.GlobalV.WorkflowIndex == (short) 0)
      {
        if (currentMainSideTabIndex == 0)
        {
          if ((bool) DentalCAM.Utils.Minidiator.Send("IsSideBarVisulizerVisible"))
            Module.Mousecontrol.Instance.SetMouseAction(Module.Mousecontrol.Instance.ma.SetBar);
          else
            Module.Mousecontrol.Instance.SetMouseAction(Module.Mousecontrol.Instance.ma.Nesting);
        }
        else if (currentMainSideTabIndex == 1)
          Module.Mousecontrol.Instance.SetMouseAction(Module.Mousecontrol.Instance.ma.BlankDetails);
        else if (currentMainSideTabIndex == 2)
          Module.Mousecontrol.Instance.SetMouseAction(Module.Mousecontrol.Instance.ma.CalculationTab);
      }
      else if (this.VisualizerViewOptionsSelectedIndex == 0 && this.NestingAndBarsSelectedIndex == 1 && Module.GlobalV.WorkflowIndex == (short) 0)
        Module.Mousecontrol.Instance.SetMouseAction(Module.Mousecontrol.Instance.ma.SetBar);
      else if (Module.GlobalV.WorkflowIndex == (short) 0)
      {
        // Any other view in workflow 0 turns off mouse actions and applies a standard camera
        // perspective for the chosen view index.
        Module.Mousecontrol.Instance.SetMouseAction(Module.Mousecontrol.Instance.ma.NoMA);
        // Bottom view on the main side tab with top tab 2 takes the machine index from the nesting
        // blank; every other case takes it from the blank picked above.
        if (this.VisualizerViewOptionsSelectedIndex == 1 && currentMainSideTabIndex == 0 && currentMainTabIndex == 2 && Module.Nesting.GetBlank() != null)
          Module.World3D.Instance.SetStandardPerspective(simulatorVisualizer, (short) this.VisualizerViewOptionsSelectedIndex, materialID, (byte) 0, false, 0.0f, 0.0f, 0.0f, 0.0f, Module.Nesting.GetBlank().MachineIndex, Convert.ToInt16(blank.GetBlankID()));
        else
          Module.World3D.Instance.SetStandardPerspective(simulatorVisualizer, (short) this.VisualizerViewOptionsSelectedIndex, materialID, (byte) 0, false, 0.0f, 0.0f, 0.0f, 0.0f, blank.MachineIndex, Convert.ToInt16(blank.GetBlankID()));
      }
      else
      {
        // Workflows above 0 use machine index 0; a negative workflow index changes nothing.
        if (Module.GlobalV.WorkflowIndex <= (short) 0)
          return;
        Module.World3D.Instance.SetStandardPerspective(simulatorVisualizer, (short) this.VisualizerViewOptionsSelectedIndex, materialID, (byte) 0, false, 0.0f, 0.0f, 0.0f, 0.0f, 0, Convert.ToInt16(blank.GetBlankID()));
      }
    }

    /// <summary>
    /// Sends the holder, blank, layers and workspace flags as 0/1 bytes to the simulator for the
    /// current side tab, falling back to the main simulator for tab 0 or any other tab.
    /// </summary>
    private void OnViewerStatusChangedButtonPressed()
    {
      int sideTabIndex = Convert.ToInt32(DentalCAM.Utils.Minidiator.Send("MainGetMainSideTabSelectedIndex"));
      Convert.ToInt32(DentalCAM.Utils.Minidiator.Send("MainGetMainTopTabSelectedIndex"));
      MeldeRix.CNCSim.Simulator mainSimulator = DentalCAM.Utils.Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator;
      if (sideTabIndex == 1)
        mainSimulator = DentalCAM.Utils.Minidiator.Send("BlankInfoGetBlankInfoSimulator") as MeldeRix.CNCSim.Simulator;
      else if (sideTabIndex == 2)
        mainSimulator = DentalCAM.Utils.Minidiator.Send("CalculationTabGetBlankInfoSimulator") as MeldeRix.CNCSim.Simulator;
      // The workspace flag is only sent as true if a second query through Mediator.Instance also
      // reports it enabled.
      bool isWorkSpaceEnabled = this.IsWorkSpaceEnabled;
      if (isWorkSpaceEnabled)
        isWorkSpaceEnabled = Convert.ToBoolean(DentalCAM.Utils.Mediator.Instance.Send("PropertiesGetWorkspaceStatus"));
      Module.World3D.Instance.VisSetChange(mainSimulator, Convert.ToByte(this.IsHolderEnabled), Convert.ToByte(this.IsBlankEnabled), Convert.ToByte(this.AreLayersEnabled), Convert.ToByte(isWorkSpaceEnabled));
    }

    /// <summary>
    /// Parameter is object[] { width, height }. Both values are forwarded to the main view model
    /// and the maxima are updated. Example: reports of 800 and then 600 wide leave
    /// MaximizedViewerWidth at 800.
    /// </summary>
    private void OnSimulatorVisualizerSizeChanged(object parameter)
    {
      object[] size = (object[]) parameter;
      DentalCAM.Utils.Minidiator.Send("MainViewerWidthUpdated", (object) Convert.ToInt32(size[0]));
      DentalCAM.Utils.Minidiator.Send("MainViewerHeightUpdated", (object) Convert.ToInt32(size[1]));
      this.MaximizedViewerWidth = Math.Max(this.MaximizedViewerWidth, Convert.ToInt32(size[0]));
      this.MaximizedViewerHeight = Math.Max(this.MaximizedViewerHeight, Convert.ToInt32(size[1]));
    }

    /// <summary>
    /// Handles a press in the main viewer. It closes the context menus and the label popup, records
    /// the button and the Control state, detects double clicks, hit-tests the 3D scene and forwards
    /// the press to Mousecontrol. The parameter must be the Border the viewer sits in, since the
    /// position is measured against it.
    /// </summary>
    private void OnMainVisualizerPressed(object parameter)
    {
      Border element = (Border) parameter;
      float screenPosX = (float) Mouse.GetPosition((IInputElement) element).X;
      float screenPosY = (float) Mouse.GetPosition((IInputElement) element).Y;
      this.RightClickSTLIsOpen = false;
      this.RightClickDeadAreaIsOpen = false;
      this.LabelPopupIsOpen = false;
      this.WorkLabelText = string.Empty;
      // In STL edit mode the viewer gets its mouse control enabled before the press is handled.
      if (Module.Mousecontrol.Instance.MouseAction == Module.Mousecontrol.Instance.ma.STLedit)
        Module.World3D.Instance.SetMouseControl(DentalCAM.Utils.Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer, true);
      if (this.PopupPlacementTarget == null)
        this.PopupPlacementTarget = (System.Windows.UIElement) (Border) parameter;
      short newPressedButton;
      if (Mouse.LeftButton == MouseButtonState.Pressed)
        newPressedButton = (short) 1;
      else if (Mouse.RightButton == MouseButtonState.Pressed)
        newPressedButton = (short) 2;
      else if (Mouse.MiddleButton == MouseButtonState.Pressed)
        newPressedButton = (short) 4;
      else
        newPressedButton = (short) 0;
      // Control as the only modifier means extend the selection; any other state, including
      // Control with Shift, means replace it.
      this.ClearAllBeforeSelection = Keyboard.Modifiers != ModifierKeys.Control;
      this.currentlyPressedButton = newPressedButton;
      DateTime now = DateTime.Now;
      // Two left presses within 500 ms, inclusive, count as a double click. Example: presses at 0
      // and 300 ms trigger it; a third at 900 ms is 600 ms after the second and does not. The
      // check runs before lastClickTime is updated.
      if ((now - this.lastClickTime).TotalMilliseconds <= DoubleClickTimeThreshold && (int) newPressedButton == 1)
        this.MainVisualizerDoubleClickCommand.Execute((object) null);
      // Only left presses update the time, so a right click between two left clicks does not break
      // the pair.
      if ((int) newPressedButton == 1)
        this.lastClickTime = now;
      int hitIdentification;
      // HitTest returns the identification of the element under the cursor, which the 3D
      // navigation code uses to decide what the press targets.
      Viewer.HitTest(DentalCAM.Utils.Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer, screenPosX, screenPosY, out hitIdentification);
      Module.Mousecontrol.Instance.MouseClick3DnaviOn(hitIdentification, screenPosX, screenPosY, (int) newPressedButton);
      // When 3D navigation is allowed, only right presses reach MouseDownEvent and left and middle
      // presses are left to navigation; otherwise every press is forwarded.
      if (Module.Mousecontrol.Instance.Allow3DNavi == (short) 1)
      {
        if ((int) newPressedButton == 2)
          Module.Mousecontrol.Instance.MouseDownEvent((short) newPressedButton, screenPosX, screenPosY);
      }
      else
        Module.Mousecontrol.Instance.MouseDownEvent((short) newPressedButton, screenPosX, screenPosY);
    }

    /// <summary>
    /// Rebuilds the work selection from the prefab list's check marks. It first clears the
    /// Mousecontrol selection, then selects each checked prefab's work with ClearAllBeforeSelection
    /// false so they accumulate. SelectedWorks is then cleared without touching the prefab marks
    /// and refilled with each checked prefab, passing false so the prefab list is left alone.
    /// Finally SelWork points at the clicked prefab if it is checked, otherwise -1.
    /// </summary>
    private void OnPrefabListItemSelectionChanged(short workIndex)
    {
      // With the flag true, the SelWlist call with -1 below clears every earlier selection.
      this.ClearAllBeforeSelection = true;
      Module.Mousecontrol.Instance.SelWork = (short) -1;
      Module.Main.SelWlist((short) Module.Mousecontrol.Instance.SelWork);
      this.ClearAllBeforeSelection = false;
      foreach (MinimalPrefabViewModel prefab in this.Prefabs)
      {
        if (prefab.IsSelected)
        {
          Module.Mousecontrol.Instance.SelWork = prefab.WorkIndex;
          Module.Main.SelWlist((short) Module.Mousecontrol.Instance.SelWork);
        }
      }
      // false keeps the prefab check marks, which are the source for the loop that follows.
      DentalCAM.Utils.Minidiator.Send("JobDetailsClearWorks", (object) false);
      this.ClearAllBeforeSelection = false;
      foreach (MinimalPrefabViewModel prefab in this.Prefabs)
      {
        if (prefab.IsSelected)
        {
          Module.Work work = Module.GlobalV.Mp.SendWork((short) prefab.WorkIndex);
          DentalCAM.Utils.Minidiator.Send("JobDetailsAddWork", (object) new object[2]
          {
            (object) work,
            (object) false
          });
        }
      }
      bool isSelected = this.Prefabs.Find((Predicate<MinimalPrefabViewModel>) (prefab => (int) prefab.WorkIndex == (int) workIndex)).IsSelected;
      Module.Mousecontrol.Instance.SelWork = isSelected ? workIndex : (short) -1;
    }

    /// <summary>
    /// While the left button is held, the viewer is invalidated on every move so that the drag
    /// redraws. The position is forwarded only when a mouse action above 0 is active; exceptions
    /// are traced and swallowed so that a failing move does not break input handling.
    /// </summary>
    private void OnMainVisualizerMouseMove(object parameter)
    {
      if (Mouse.LeftButton == MouseButtonState.Pressed)
        ((MeldeRix.Visualization.SceneViewer) (DentalCAM.Utils.Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer)).Invalidate();
      Border element = (Border) parameter;
      float screenPosX = (float) Mouse.GetPosition((IInputElement) element).X;
      float screenPosY = (float) Mouse.GetPosition((IInputElement) element).Y;
      short newPressedButton;
      if (Mouse.LeftButton == MouseButtonState.Pressed)
        newPressedButton = (short) 1;
      else if (Mouse.RightButton == MouseButtonState.Pressed)
        newPressedButton = (short) 2;
      else if (Mouse.MiddleButton == MouseButtonState.Pressed)
        newPressedButton = (short) 4;
      else
        newPressedButton = (short) 0;
      try
      {
        if (Module.Mousecontrol.Instance.MouseAction <= (short) 0)
          return;
        Module.Mousecontrol.Instance.MouseMoveEvent((short) newPressedButton, screenPosX, screenPosY);
      }
      catch (Exception ex)
      {
        ExceptionHandler.TraceException(ex);
      }
    }

    /// <summary>
    /// Uses the button recorded at the press, not the current state, because the button is already
    /// up when this runs.
    /// </summary>
    private void OnMainVisualizerMouseUp(object parameter)
    {
      float posX = (float) Mouse.GetPosition((IInputElement) (Border) parameter).X;
      float posY = (float) Mouse.GetPosition((IInputElement) (Border) parameter).Y;
      Module.Mousecontrol.Instance.MouseUp((short) this.currentlyPressedButton, posX, posY);
      this.currentlyPressedButton = (short) 0;
    }

    /// <summary>
    /// The wheel delta is narrowed to short before it is passed on.
    /// </summary>
    private void OnMainVisualizerMouseWheel(object parameter)
    {
      MouseWheelEventArgs args = (MouseWheelEventArgs) parameter;
      Module.Mousecontrol.Instance.MouseScrollEvent((short) args.Delta);
    }

    private void OnMainVisualizerMouseDoubleClick()
    {
      if (Module.Mousecontrol.Instance.MouseAction != Module.Mousecontrol.Instance.ma.Nesting || Module.Mousecontrol.Instance.SelWork <= (short) 0)
        return;
      string.IsNullOrEmpty(Module.GlobalV.Mp.SendWork((short) Module.Mousecontrol.Instance.SelWork).GetParameter(ParameterAddresses.WorkConstants.Nest_UserMark).ToString());
    }

    /// <summary>
    /// Resets the work's optional tool flags to its material defaults, overriding earlier choices,
    /// and forces a tool list rebuild.
    /// </summary>
    private void OnWorkChangedShape(Module.Work work)
    {
      short workIndex = Module.GlobalV.Mp.GetWorkIndex(work);
      this.SetWorksToolSelectionToMaterialDefault(workIndex);
      this.InitializeToolViewModels(true);
    }

    /// <summary>
    /// Refreshes everything derived from the shape selection. Outside JobDetailsAddWork it also
    /// empties SelectedWorks and refreshes the tools. If the work selected in Mousecontrol sits on
    /// a different block than the first selected shape, that work is deselected. Example: shape at
    /// position 3 selected while the selected work's block position is 5 gives SelWork -1.
    /// </summary>
    private void OnShapeSelectionChanged()
    {
      this.OnPropertyChanged("SelectedShapes");
      this.OnPropertyChanged("FirstSelectedShape");
      this.OnPropertyChanged("IsWetJobEnabled");
      this.OnPropertyChanged("IsWetJobOptionChecked");
      this.OnPropertyChanged("IsIonJobOptionChecked");
      this.UpdateCToolSettings();
      // JobDetailsAddWork selects a shape as part of adding a work; clearing SelectedWorks then
      // would drop the work being added.
      if (!this.changingJobSelection)
      {
        this.SelectedWorks.Clear();
        this.UpdateToolViewModels();
      }
      if (Module.Mousecontrol.Instance.SelWork < (short) 0)
        return;
      Module.Work work = Module.GlobalV.Mp.SendWork((short) Module.Mousecontrol.Instance.SelWork);
      Module.Blank.Shape workShape = this.GetBlankShapeFromWork(work);
      // Keeps the work when no shape is selected or when its block matches the first selected
      // shape.
      if (this.FirstSelectedShape == null || workShape != null && (int) workShape.BlockPosition == (int) this.FirstSelectedShape.Position)
        return;
      Module.Mousecontrol.Instance.SelWork = (short) -1;
      Module.Main.SelWlist((short) Module.Mousecontrol.Instance.SelWork);
    }

    /// <summary>
    /// Updates the C-tool toggle for the first selected shape; with none, the toggle is hidden and
    /// cleared. A material that has grinding but no grinding option gets IsGrinding forced to 0 on
    /// variants 1 and 2. The toggle shows only when the grinding option is enabled and is usable
    /// only when both a milling and a grinding index exist. Its checked state is finally read from
    /// the base material's IsGrinding: checked means not grinding.
    /// </summary>
    private void UpdateCToolSettings()
    {
      if (this.FirstSelectedShape == null)
      {
        this.CToolVisibility = Visibility.Collapsed;
        this.IsCToolSelected = false;
      }
      else
      {
        int materialId = this.FirstSelectedShape.MaterialId;
        bool isGrindingOptionEnabled = Module.Material.GetIsMaterialGrindingOptionEnabled(materialId);
        if (Module.Material.GetMaterialByID(materialId).materialHasGrinding && !isGrindingOptionEnabled)
        {
          Module.Material.SetMSP(Module.Material.GetMaterialIndex(materialId, 1), ParameterAddresses.HK.Set.MS.IsGrinding, 0.0f);
          Module.Material.SetMSP(Module.Material.GetMaterialIndex(materialId, 2), ParameterAddresses.HK.Set.MS.IsGrinding, 0.0f);
          this.IsCToolSelected = true;
        }
        this.CToolVisibility = isGrindingOptionEnabled ? Visibility.Visible : Visibility.Collapsed;
        int millingIndex = Module.Material.GetMaterialMillingGrindingIndex(materialId, true);
        int grindingIndex = Module.Material.GetMaterialMillingGrindingIndex(materialId, false);
        if (millingIndex != -1 && grindingIndex != -1)
          this.IsCToolEnabled = true;
        else
          this.IsCToolEnabled = false;
        // This last read decides the checked state and replaces the true set in the branch above.
        this.IsCToolSelected = !Convert.ToBoolean(Module.Material.GetMSP(Module.Material.GetMaterialIndex(materialId), ParameterAddresses.HK.Set.MS.IsGrinding));
      }
    }

    /// <summary>
    /// Adds one STL entry for a newly added work; the parameter must be a Module.Work. The work's Z
    /// height is checked against the blank, and the resulting minimum distance is stored back on
    /// the work before the entry is built. Cavity and drilling labels, indication, lock state,
    /// quality and mesh type come from the work and the blank's shape 0.
    /// </summary>
    private void OnPropertiesSTLSelectionListUpdated(object parameter)
    {
      Module.Work work = parameter as Module.Work;
      float zHeight = 0.0f;
      byte orientation = 0;
      object minDistanceToBlank = null;
      // CheckZHeight fills zHeight, orientation and minDistanceToBlank through ref parameters from
      // the two imported heights and the reference point.
      Module.Nesting.CheckZHeight(Convert.ToSingle(work.GetParameter(ParameterAddresses.WorkConstants.Imp_ZheightBLO0)), Convert.ToSingle(work.GetParameter(ParameterAddresses.WorkConstants.Imp_ZheightBLO1)), ref zHeight, ref orientation, ref minDistanceToBlank, Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint)), false);
      work.SetParameter(ParameterAddresses.WorkConstants.Nest_dZminToBlank, minDistanceToBlank);
      byte isPrefab = Module.Material.MaterialIsPreFabAb(Module.Nesting.GetBlank().GetShape(0).MaterialID);
      List<string> cavities = new List<string>();
      List<string> drillings = new List<string>();
      this.InitializeCavities(work, cavities);
      this.InitializeDrillings(work, drillings);
      List<STLFileSelectionViewModel> stlFileSelectionViewModelList = this.STLSelectionList;
      STLFileSelectionViewModel selectionViewModel = new STLFileSelectionViewModel();
      // IDs are "STL n" with n = the work's index; OnQualityUpdatedForAll and
      // OnDeleteSTLButtonPressed parse n back out of this text as the work number.
      selectionViewModel.ID = "STL " + Module.GlobalV.Mp.GetWorkIndex(work).ToString();
      selectionViewModel.Material = "Zirconia";
      // The height goes through Format.GAS with argument 1 and back to float before display.
      selectionViewModel.Height = Convert.ToSingle(Module.Format.GAS((object) zHeight, 1));
      selectionViewModel.STLSelectionVisibility = Visibility.Collapsed;
      selectionViewModel.CavitiesList = cavities;
      selectionViewModel.DrillingsList = drillings;
      selectionViewModel.IsAddLabelActivated = false;
      // The entry's strategy is the name of the work's imported indication type.
      selectionViewModel.SelectedMachiningStrategyType = Module.FP.GetIndicationName(Convert.ToInt16(work.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)));
      // Offered strategies are the names of indication IDs 10, 2, 12 and 16, in that order.
      selectionViewModel.MachiningStrategyTypeList = ((IEnumerable<short>) new short[4]
      {
        (short) 10,
        (short) 2,
        (short) 12,
        (short) 16
      }).Select<short, string>((Func<short, string>) (id => Module.FP.GetIndicationName(id))).ToList<string>();
      selectionViewModel.IsUseRecommendedSettingsActivated = true;
      selectionViewModel.IsCalculateCarvingActivated = true;
      selectionViewModel.IsCalculateDrillingActivated = true;
      // LockKind is an icon name: Lock for locked works, LockOpenVariant otherwise.
      selectionViewModel.LockKind = !work.IsLocked ? "LockOpenVariant" : "Lock";
      selectionViewModel.MachiningQuality = Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.Imp_Quality));
      // Mesh type is Prefab whenever shape 0's material is a prefab material, for every work on
      // the blank.
      selectionViewModel.CurrentMeshType = Convert.ToBoolean((object) isPrefab) ? STLFileViewModelBase.MeshType.Prefab : STLFileViewModelBase.MeshType.RegularSTL;
      stlFileSelectionViewModelList.Add(selectionViewModel);
      // The entry is added to the existing list, then the list is copied so that the binding sees
      // a new reference and refreshes.
      this.STLSelectionList = new List<STLFileSelectionViewModel>((IEnumerable<STLFileSelectionViewModel>) this.STLSelectionList);
      // Only prefab blanks get a matching prefab list entry.
      if (this.MaterialShape != ParameterAddresses.CAMMaterialShape.Prefab)
        return;
      this.AddPrefab(work);
      this.Prefabs = new List<MinimalPrefabViewModel>((IEnumerable<MinimalPrefabViewModel>) this.Prefabs);
    }

    /// <summary>
    /// Appends "Cavity 1" to "Cavity n" where n is the work's C_NumFits; a count of 3 gives three
    /// labels, and 0 or less gives none. The count is re-read on every loop pass.
    /// </summary>
    private void InitializeCavities(Module.Work W, List<string> cavities)
    {
      for (int index = 0; index < Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits)); ++index)
        cavities.Add("Cavity " + (index + 1).ToString());
    }

    /// <summary>
    /// Same numbering as InitializeCavities, driven by C_NumDrillings: a count of 2 gives "Drilling
    /// 1" and "Drilling 2".
    /// </summary>
    private void InitializeDrillings(Module.Work W, List<string> drillings)
    {
      for (int index = 0; index < Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)); ++index)
        drillings.Add("Drilling " + (index + 1).ToString());
    }

    /// <summary>
    /// Applies one quality to every visible (selected) STL entry and to the work whose index is in
    /// that entry's ID. Example: ID "STL 4" gives the text after "STL ", 4, so work 4 gets
    /// Imp_Quality. Works are numbered from 1 to CountWorks; an ID that does not parse makes
    /// Convert.ToInt32 throw.
    /// </summary>
    private void OnQualityUpdatedForAll(int quality)
    {
      for (int selectionIndex = 0; selectionIndex < this.STLSelectionList.Count; ++selectionIndex)
      {
        if (this.STLSelectionList[selectionIndex].STLSelectionVisibility == Visibility.Visible)
        {
          this.STLSelectionList[selectionIndex].MachiningQuality = quality;
          for (short workIndex = 1; (int) workIndex <= (int) Module.GlobalV.Mp.CountWorks(); ++workIndex)
          {
            Module.Work work = Module.GlobalV.Mp.SendWork(workIndex);
            string str = this.STLSelectionList[selectionIndex].ID.Substring(this.STLSelectionList[selectionIndex].ID.IndexOf("STL ") + 4);
            int stlNumber = Convert.ToInt32(str);
            if ((int) workIndex == stlNumber)
              work.SetParameter(ParameterAddresses.WorkConstants.Imp_Quality, (object) quality);
          }
        }
      }
    }

    /// <summary>
    /// Removes every visible STL entry and its 3D element, taking the work number from the text
    /// after the first space in the ID. The loop runs backwards so that RemoveAt does not shift
    /// entries that are still to be visited.
    /// </summary>
    private void OnDeleteSTLButtonPressed()
    {
      for (int index = this.STLSelectionList.Count - 1; index >= 0; --index)
      {
        if (this.STLSelectionList[index].STLSelectionVisibility == Visibility.Visible)
        {
          Module.World3D.Instance.Remove3D(DentalCAM.Utils.Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 0, Convert.ToInt16(this.STLSelectionList[index].ID.Substring(this.STLSelectionList[index].ID.IndexOf(" ") + 1)), 0);
          this.STLSelectionList.RemoveAt(index);
        }
      }
      // Copied to a new list so that the binding refreshes after the in-place removals.
      this.STLSelectionList = new List<STLFileSelectionViewModel>((IEnumerable<STLFileSelectionViewModel>) this.STLSelectionList);
    }

    /// <summary>
    /// Toggles one STL entry. -1 means the first remembered selection. On side tab 2, selecting a
    /// hidden entry first toggles off every other visible entry and swaps to the STL detail panel,
    /// while deselecting swaps back to the job panel. The entry's own command then flips its
    /// visibility, and the index is added to or removed from _currentlySelectedSTLs.
    /// </summary>
    private void OnSTLFileSelectionChanged(int index)
    {
      if (index == -1)
        index = this._currentlySelectedSTLs.ElementAt<int>(0);
      if (Convert.ToInt32(DentalCAM.Utils.Minidiator.Send("MainGetMainSideTabSelectedIndex")) == 2)
      {
        // Only Collapsed counts as not selected here; entries hidden with Visibility.Hidden take
        // the else branch.
        if (this.STLSelectionList[index].STLSelectionVisibility == Visibility.Collapsed)
        {
          for (int otherIndex = 0; otherIndex < this.STLSelectionList.Count; ++otherIndex)
          {
            if (otherIndex != index && this.STLSelectionList[otherIndex].STLSelectionVisibility == Visibility.Visible)
            {
              this.STLSelectionList[otherIndex].STLFileSelectionChangedCommand.Execute((object) null);
              this._currentlySelectedSTLs.Remove(otherIndex);
            }
          }
          this.STLDetailsPanelVisibility = Visibility.Visible;
          this.PropertiesAndJobDetailsPanelVisibility = Visibility.Hidden;
        }
        else
        {
          this.STLDetailsPanelVisibility = Visibility.Hidden;
          this.PropertiesAndJobDetailsPanelVisibility = Visibility.Visible;
        }
      }
      this.STLSelectionList[index].STLFileSelectionChangedCommand.Execute((object) null);
      if (this._currentlySelectedSTLs.Contains(index))
        this._currentlySelectedSTLs.Remove(index);
      else
        this._currentlySelectedSTLs.Add(index);
    }

    /// <summary>
    /// Runs the selection-changed command for each visible entry; since that command toggles, each
    /// selected entry is switched off and removed from the remembered indexes.
    /// </summary>
    private void OnResetSTLSelection()
    {
      for (int index = 0; index < this.STLSelectionList.Count; ++index)
      {
        if (this.STLSelectionList[index].STLSelectionVisibility == Visibility.Visible)
          this.STLFileSelectionChangedCommand.Execute((object) index);
      }
      this.STLSelectionList = new List<STLFileSelectionViewModel>((IEnumerable<STLFileSelectionViewModel>) this.STLSelectionList);
      // Keeps Prefabs non-null for later ForEach and Clear calls.
      this.Prefabs = this.Prefabs ?? new List<MinimalPrefabViewModel>();
    }

    /// <summary>
    /// Resets every optional tool flag of one work to its material defaults. Index 0 or below is
    /// ignored because works are numbered from 1, and a work without a shape is skipped. Tools are
    /// listed by tool group divided by 10 (group 23 gives subgroup 2), the series of the blank's
    /// machine type, the material subgroup and the milling or grinding mode.
    /// </summary>
    private void SetWorksToolSelectionToMaterialDefault(short workIndex)
    {
      if (workIndex <= (short) 0)
        return;
      Module.Work work = Module.GlobalV.Mp.SendWork((short) workIndex);
      Module.Blank.Shape workShape = this.GetBlankShapeFromWork(work);
      if (workShape == null)
        return;
      int materialID = workShape.MaterialID;
      int subGroup = (int) Module.Material.GetToolGroup(materialID) / 10;
      ParameterAddresses.CAMMaterialSubgroup? materialSubgroup = Module.Material.GetMaterialSubgroup(materialID);
      Module.Blank blank = Module.Nesting.GetBlank();
      bool isMilling = !Convert.ToBoolean(Module.Material.GetMSP(Module.Material.GetMaterialIndex(materialID), ParameterAddresses.HK.Set.MS.IsGrinding));
      short seriesIndex = Module.OEM.Instance.GetSeriesIndex(blank.MachineType);
      // The last argument is 1 for grinding and 0 for milling, the negation of isMilling.
      foreach (int toolIndex in Module.Tools.GetToolsByToolGroup(subGroup, seriesIndex.ToString(), materialSubgroup, materialID, Convert.ToInt32(!isMilling)))
      {
        string toolName = Module.Tools.GetToolName(toolIndex);
        this.SetWorksToolSelectionToMaterialDefault(work, toolIndex, toolName, true);
      }
    }

    /// <summary>
    /// Copies the material's default for each category this tool belongs to into the matching work
    /// parameter; one tool can match several categories. Size-specific parameters are chosen by
    /// cutting diameter (300, 500, 600, 1200, 1500). Returns true if any SetParameter call reported
    /// a change, and false for a work without a shape.
    /// </summary>
    private bool SetWorksToolSelectionToMaterialDefault(
      Module.Work work,
      int toolIndex,
      string toolName,
      bool overridePreviousSelection)
    {
      Module.Blank.Shape workShape = this.GetBlankShapeFromWork(work);
      if (workShape == null)
        return false;
      int materialID = workShape.MaterialID;
      short materialIndex = Module.Material.GetMaterialIndex(materialID);
      bool anyChanged = false;
      // Matches "P250-F1" anywhere in the tool name.
      if (toolName.IndexOf("P250-F1") != -1)
      {
        bool isDefault = Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.RoughWZG));
        bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.Roughing_Tool_2_5mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
        anyChanged |= isSet;
      }
      if (Module.Tools.IsOcclusalSurfacesEnabled(toolIndex))
      {
        if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 300)
        {
          bool isDefault = Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.Activate03));
          bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.OcclusalSurfacesTool_0_3mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
          anyChanged |= isSet;
        }
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 600)
        {
          // Materials that use a grinding strategy read the _Grind variant of the default instead
          // of the milling one.
          bool isDefault = !Module.Material.MaterialUseGrindingStrategy(materialID) ? Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.Activate06)) : Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.Activate06_Grind));
          bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.OcclusalSurfacesTool_0_6mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
          anyChanged |= isSet;
        }
      }
      if (Module.Tools.IsBasalSurfacesEnabled(toolIndex))
      {
        bool isDefault = Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.Activate06_180));
        bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.BasalSurfacesTool_0_6mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
        anyChanged |= isSet;
      }
      if (Module.Tools.IsCavitiesEnabled(toolIndex))
      {
        // Cavity, inlay and veneer defaults follow the same milling or _Grind choice as the 0.6
        // occlusal tool.
        bool isDefault = !Module.Material.MaterialUseGrindingStrategy(materialID) ? Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.KaviSchlicht06)) : Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.KaviSchlicht06_Grind));
        bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.CavitiesTool_0_6mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
        anyChanged |= isSet;
      }
      if (Module.Tools.IsInlaysOnlaysEnabled(toolIndex))
      {
        bool isDefault = !Module.Material.MaterialUseGrindingStrategy(materialID) ? Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.KaviSchlicht06_Inlay)) : Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.KaviSchlicht06_Inlay_Grind));
        bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.InlaysTool_0_6mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
        anyChanged |= isSet;
      }
      if (Module.Tools.IsVeneerEnabled(toolIndex))
      {
        bool isDefault = !Module.Material.MaterialUseGrindingStrategy(materialID) ? Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.KaviSchlicht06_Veneer)) : Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.KaviSchlicht06_Veneer_Grind));
        bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.VeneersTool_0_6mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
        anyChanged |= isSet;
      }
      if (Module.Tools.IsDrillingsEnabled(toolIndex))
      {
        if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 1500)
        {
          bool isDefault = Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.DrillWZG15));
          bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.DrillingSurfacesTool_1_5mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
          anyChanged |= isSet;
        }
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 1200)
        {
          // For G120 tools the material's DrillWZG12 setting is rewritten from this work's
          // drilling count (1 if it has drillings, 0 otherwise) before it is read back as the
          // default. The setting belongs to the material, so the last work processed decides it
          // for every work using that material.
          if (toolName.Contains("G120"))
          {
            if (Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
              Module.Material.SetMSP(materialIndex, ParameterAddresses.HK.Set.MS.DrillWZG12, 1f);
            else
              Module.Material.SetMSP(materialIndex, ParameterAddresses.HK.Set.MS.DrillWZG12, 0.0f);
          }
          bool isDefault = Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.DrillWZG12));
          bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.DrillingSurfacesTool_1_2mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
          anyChanged |= isSet;
        }
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 600)
        {
          bool isDefault = !Module.Material.MaterialUseGrindingStrategy(materialID) ? Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.DrillWZG06)) : Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.DrillWZG06_Grind));
          bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.DrillingSurfacesTool_0_6mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
          anyChanged |= isSet;
        }
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 500)
        {
          bool isDefault = Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.DrillWZG05));
          bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.DrillingSurfacesTool_0_5mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
          anyChanged |= isSet;
        }
      }
      if (Module.Tools.IsAttachmentsEnabled(toolIndex))
      {
        if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 1200)
        {
          bool isDefault = Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.Activate12_Attachment));
          bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.AttachmentSurfacesTool_1_2mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
          anyChanged |= isSet;
        }
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 600)
        {
          bool isDefault = Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.Activate06_Attachments));
          bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.AttachmentSurfacesTool_0_6mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
          anyChanged |= isSet;
        }
      }
      // C-clamp tools only have defaults for 300 and 600 diameters; other diameters leave the work
      // unchanged.
      if (Module.Tools.IsCClampEnabled(toolIndex))
      {
        if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 300)
        {
          bool isDefault = Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.CClampActivate03));
          bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.CClampTool_0_3mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
          anyChanged |= isSet;
        }
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 600)
        {
          bool isDefault = Convert.ToBoolean(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.CClampActivate06));
          bool isSet = Convert.ToBoolean(work.SetParameter(ParameterAddresses.WorkConstants.CClampTool_0_6mm, (object) Convert.ToByte(isDefault), overridePreviousSelection));
          anyChanged |= isSet;
        }
      }
      return anyChanged;
    }

    /// <summary>
    /// Whether a tool counts as selected for a work. A non-optional tool is always selected unless
    /// its name contains G120. Otherwise the result is the OR of the work's flags for every
    /// category the tool belongs to. Example: a tool enabled for 0.6 occlusal surfaces and cavities
    /// is selected if either OcclusalSurfacesTool_0_6mm or CavitiesTool_0_6mm is set.
    /// </summary>
    private static bool GetWorksToolSelection(
      Module.Work work,
      int toolIndex,
      string toolName,
      ParameterAddresses.CAMMaterialSubgroup? subgroup)
    {
      bool worksToolSelection = false;
      if (!Module.Tools.IsOptionalTool(toolIndex, subgroup) && !toolName.Contains("G120"))
      {
        worksToolSelection = true;
        return worksToolSelection;
      }
      if (toolName.IndexOf("P250-F1") != -1)
        worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.Roughing_Tool_2_5mm));
      if (Module.Tools.IsOcclusalSurfacesEnabled(toolIndex))
      {
        if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 300)
          worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.OcclusalSurfacesTool_0_3mm));
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 600)
          worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.OcclusalSurfacesTool_0_6mm));
      }
      if (Module.Tools.IsBasalSurfacesEnabled(toolIndex))
        worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.BasalSurfacesTool_0_6mm));
      if (Module.Tools.IsCavitiesEnabled(toolIndex))
        worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.CavitiesTool_0_6mm));
      if (Module.Tools.IsInlaysOnlaysEnabled(toolIndex))
        worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.InlaysTool_0_6mm));
      if (Module.Tools.IsVeneerEnabled(toolIndex))
        worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.VeneersTool_0_6mm));
      if (Module.Tools.IsDrillingsEnabled(toolIndex))
      {
        if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 1500)
          worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.DrillingSurfacesTool_1_5mm));
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 1200)
        {
          // Reading has a side effect for G120 tools: DrillingSurfacesTool_1_2mm is first written
          // as 1 or 0 from the work's drilling count.
          if (toolName.Contains("G120"))
          {
            if (Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
              work.SetParameter(ParameterAddresses.WorkConstants.DrillingSurfacesTool_1_2mm, (object) 1);
            else
              work.SetParameter(ParameterAddresses.WorkConstants.DrillingSurfacesTool_1_2mm, (object) 0);
          }
          worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.DrillingSurfacesTool_1_2mm));
        }
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 600)
          worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.DrillingSurfacesTool_0_6mm));
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 500)
          worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.DrillingSurfacesTool_0_5mm));
      }
      if (Module.Tools.IsAttachmentsEnabled(toolIndex))
      {
        if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 1200)
          worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.AttachmentSurfacesTool_1_2mm));
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 600)
          worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.AttachmentSurfacesTool_0_6mm));
      }
      if (Module.Tools.IsCClampEnabled(toolIndex))
      {
        if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 300)
          worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.CClampTool_0_3mm));
        else if (Module.Tools.GetCuttingDiameter(toolIndex) == (short) 600)
          worksToolSelection |= Convert.ToBoolean(work.GetParameter(ParameterAddresses.WorkConstants.CClampTool_0_6mm));
      }
      return worksToolSelection;
    }

    /// <summary>
    /// Rebuilds ToolsList from every selected work, unless it is already built and force is false.
    /// Per tool it records whether it is optional, universal and selected, and merges the same tool
    /// index across works. Works without a shape contribute nothing; with no works the result is an
    /// empty list.
    /// </summary>
    private void InitializeToolViewModels(bool force = false)
    {
      if (this._isToolsListInitialized && !force)
        return;
      this.ToolsList = new List<ToolViewModel>();
      foreach (Module.Work selectedWork in this.SelectedWorks)
      {
        Module.Blank.Shape blankShapeFromWork = this.GetBlankShapeFromWork(selectedWork);
        if (blankShapeFromWork != null)
        {
          int materialId = blankShapeFromWork.MaterialID;
          short materialIndex = Module.Material.GetMaterialIndex(materialId);
          int subGroup = (int) Module.Material.GetToolGroup(materialId) / 10;
          ParameterAddresses.CAMMaterialSubgroup? materialSubgroup = Module.Material.GetMaterialSubgroup(materialId);
          bool isMilling = !Convert.ToBoolean(Module.Material.GetMSP(Module.Material.GetMaterialIndex(materialId), ParameterAddresses.HK.Set.MS.IsGrinding));
          Module.Blank blank = Module.Nesting.GetBlank();
          short seriesIndex = Module.OEM.Instance.GetSeriesIndex(blank.MachineType);
          foreach (int toolIndex in Module.Tools.GetToolsByToolGroup(subGroup, seriesIndex.ToString(), materialSubgroup, materialId, Convert.ToInt32(!isMilling)))
          {
            string toolName = Module.Tools.GetToolName(toolIndex);
            // In subgroup 1 the displayed name of P200-R2 and P100-R2 tools uses R1; only the text
            // changes, the tool index stays the same.
            if (toolName.IndexOf("P200-R2") != -1 && subGroup == 1)
              toolName = toolName.Replace("P200-R2", "P200-R1");
            else if (toolName.IndexOf("P100-R2") != -1 && subGroup == 1)
              toolName = toolName.Replace("P100-R2", "P100-R1");
            bool isOptional = Module.Tools.IsOptionalTool(toolIndex, materialSubgroup);
            bool selected;
            // Optional tools take the work's flags; the tool with CAM number 36 is selected only
            // for indication type 13 when the material's special cavity tool setting is 1; all
            // other tools are always selected.
            if (isOptional)
              selected = PropertiesAndJobDetailsViewModelBase.GetWorksToolSelection(selectedWork, toolIndex, toolName, materialSubgroup);
            else if (Module.Tools.GetToolCAMNumber(toolIndex) == 36)
              selected = Convert.ToInt32(selectedWork.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 13 && (int) Module.Material.GetSpecialToolCavity(materialIndex) == 1;
            else
              selected = true;
            bool isUniversal = Module.Tools.IsUniversalTool(toolIndex);
            // A tool already listed for an earlier work is merged rather than added twice.
            ToolViewModel toolViewModel = this.ToolsList.Find((Predicate<ToolViewModel>) (tool => tool.ToolIndex == toolIndex));
            if (toolViewModel == null)
            {
              int toolCamNumber = Module.Tools.GetToolCAMNumber(toolIndex);
              // Non-prefab materials list every tool. Prefab materials list only non-optional
              // tools whose CAM number is not 36, 39, 1036 or 1039; such a tool is left out of the
              // list and its work parameters are written as unselected instead.
              if (Module.Material.MaterialIsPreFabAb(materialId) == (byte) 0 || !isOptional && toolCamNumber != 36 && toolCamNumber != 39 && toolCamNumber != 1036 && toolCamNumber != 1039)
              {
                this.ToolsList.Add(new ToolViewModel(toolName, new bool?(selected), isOptional, isUniversal, toolIndex));
              }
              else
              {
                selected = false;
                toolViewModel = new ToolViewModel(toolName, new bool?(selected), isOptional, isUniversal, toolIndex);
                toolViewModel.UpdateWorkToolsParameters(selectedWork, Convert.ToByte(selected), materialIndex);
              }
            }
            else
            {
              // Merging: a tool stays enabled only while it is optional for every work that has
              // it, and disagreeing selections become null (mixed). Example: selected for work A
              // and not for work B gives null.
              toolViewModel.IsToolEnabled &= isOptional;
              if (toolViewModel.IsToolSelected != selected)
                toolViewModel.IsToolSelected = new bool?();
            }
          }
        }
      }
      // Sort order: disabled tools first (false sorts before true), then P250-F1 ahead of the
      // rest, then by first letter of the name, then larger cutting diameter first.
      this.ToolsList = this.ToolsList.OrderBy<ToolViewModel, bool>((Func<ToolViewModel, bool>) (vm => vm.IsToolEnabled)).ThenBy<ToolViewModel, bool>((Func<ToolViewModel, bool>) (tool => tool.ToolName != "P250-F1")).ThenBy<ToolViewModel, string>((Func<ToolViewModel, string>) (tool => tool.ToolName.Substring(0, 1))).ThenByDescending<ToolViewModel, int>((Func<ToolViewModel, int>) (tool => tool.CuttingDiameter)).ToList<ToolViewModel>();
      this._isToolsListInitialized = true;
      this.OnPropertyChanged("ToolsList");
    }

    /// <summary>
    /// Refreshes only the selection marks of the existing ToolsList from the current works. With no
    /// works selected the list is emptied and the built flag cleared so that the next call
    /// rebuilds. The first work with a shape sets each tool's value; any later disagreement makes
    /// it null, and null stays null for the remaining works.
    /// </summary>
    private void UpdateToolViewModels()
    {
      if (!this.SelectedWorks.Any<Module.Work>())
      {
        this.ToolsList = new List<ToolViewModel>();
        this._isToolsListInitialized = false;
      }
      else
      {
        // Without force, InitializeToolViewModels builds only if the list has never been built.
        if (!this._isToolsListInitialized)
          this.InitializeToolViewModels();
        foreach (ToolViewModel tool in this.ToolsList)
        {
          bool isFirstWork = true;
          foreach (Module.Work selectedWork in this.SelectedWorks)
          {
            Module.Blank.Shape blankShapeFromWork = this.GetBlankShapeFromWork(selectedWork);
            if (blankShapeFromWork != null)
            {
              ParameterAddresses.CAMMaterialSubgroup? materialSubgroup = Module.Material.GetMaterialSubgroup(blankShapeFromWork.MaterialID);
              bool selection = PropertiesAndJobDetailsViewModelBase.GetWorksToolSelection(selectedWork, tool.ToolIndex, tool.ToolName, materialSubgroup);
              if (isFirstWork)
                tool.IsToolSelected = new bool?(selection);
              else if (tool.IsToolSelected != selection)
                tool.IsToolSelected = new bool?();
              isFirstWork = false;
            }
          }
        }
        this.OnPropertyChanged("ToolsList");
      }
    }

    /// <summary>
    /// For every material shape except Block, each work maps to shape 0 of the nesting blank. For
    /// blocks, ReferencePoint is a 1-based shape number: 3 gives GetShapes()[2], while 0 or a
    /// missing value (taken as -1) gives null.
    /// </summary>
    public Module.Blank.Shape GetBlankShapeFromWork(Module.Work work)
    {
      if (this.MaterialShape != ParameterAddresses.CAMMaterialShape.Block)
        return Module.Nesting.GetBlank().GetShape((short) 0);
      int index = Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint) ?? (object) -1) - 1;
      return index < 0 ? (Module.Blank.Shape) null : Module.Nesting.GetShapes()[index];
    }

    /// <summary>
    /// Opens the numeric transformation popup. The parameter is object[] { x offset, y offset,
    /// element type }, and only GraficElement and GraficSegment open it. The suffix " mm" (3
    /// characters) or " °" (2 characters) is appended as popup text, and OnSaveTransformation
    /// strips it by exactly that length.
    /// </summary>
    private void OnOpenPopupWindow(object parameter)
    {
      object[] arguments = (object[]) parameter;
      this.PopupHorizontalOffset = Convert.ToSingle(arguments[0]);
      this.PopupVerticalOffset = Convert.ToSingle(arguments[1]);
      this._selectedType = Convert.ToInt32(arguments[2]);
      if (this._selectedType != Module.World3D.Instance.Typ3D.GraficElement && this._selectedType != Module.World3D.Instance.Typ3D.GraficSegment)
        return;
      this.PopupIsOpen = true;
      if (this._selectedType == Module.World3D.Instance.Typ3D.GraficElement)
      {
        this.WorkAlignmentPopupText = " mm";
      }
      else
      {
        if (this._selectedType != Module.World3D.Instance.Typ3D.GraficSegment)
          return;
        this.WorkAlignmentPopupText = " °";
      }
    }

    /// <summary>
    /// Opens the work or dead-area context menu at the click, but only in top view (index 0) while
    /// the side-bar visualizer is hidden. Work-related element types open the STL menu; WorkBlank
    /// counts only when some STL entry is a prefab. DeadArea opens the dead-area menu, and any
    /// other type opens nothing.
    /// </summary>
    private void OnOpenNestingRightClickPopupWindow(object parameter)
    {
      if (this.VisualizerViewOptionsSelectedIndex != 0 || (bool) DentalCAM.Utils.Minidiator.Send("GetSetSideBarVisulizerVisibility"))
        return;
      object[] arguments = (object[]) parameter;
      this._selectedType = Convert.ToInt32(arguments[2]);
      this.PopupHorizontalOffset = Convert.ToSingle(arguments[0]);
      this.PopupVerticalOffset = Convert.ToSingle(arguments[1]);
      this._selectedType = Convert.ToInt32(arguments[2]);
      if (this._selectedType == Module.World3D.Instance.Typ3D.WorkS0 || this._selectedType == Module.World3D.Instance.Typ3D.WorkS1 || this._selectedType == Module.World3D.Instance.Typ3D.WorkUndercut || this._selectedType == Module.World3D.Instance.Typ3D.ProteticFinishedTooth || this._selectedType == Module.World3D.Instance.Typ3D.Cavity || this._selectedType == Module.World3D.Instance.Typ3D.Drilling || this._selectedType == Module.World3D.Instance.Typ3D.Drops || this._selectedType == Module.World3D.Instance.Typ3D.DrillingCover || this._selectedType == Module.World3D.Instance.Typ3D.DrillVector || this._selectedType == Module.World3D.Instance.Typ3D.Attachment || (this._selectedType == Module.World3D.Instance.Typ3D.WorkBlank && this.STLSelectionList.Any<STLFileSelectionViewModel>((Func<STLFileSelectionViewModel, bool>) (stl => stl.CurrentMeshType == STLFileViewModelBase.MeshType.Prefab))))
      {
        this.RightClickSTLIsOpen = true;
        this.LabelPopupIsOpen = false;
        this.WorkLabelText = string.Empty;
        float screenPosX = Convert.ToSingle(arguments[0]);
        float screenPosY = Convert.ToSingle(arguments[1]);
        // The work under the cursor is remembered for the label and lock decisions below.
        this._currentSelectedWork = Module.Mousecontrol.Instance.GetSelectedWork(screenPosX, screenPosY);
        // Add is offered when the work's label is null or empty; a label that has text shows Edit,
        // because the AddButtonVisibility setter flips the edit button.
        this.AddButtonVisibility = this._currentSelectedWork.GetWorkLabel() == null || !(this._currentSelectedWork.GetWorkLabel() != string.Empty) ? Visibility.Visible : Visibility.Collapsed;
        // Prefab, grinding tool group and block-mill materials offer no label buttons; Edit is set
        // after Add so both end up hidden.
        if ((int) Module.Material.MaterialIsPreFabAb(Module.Nesting.GetMaterialID(-1, true)) == 1 || Module.Material.GetToolGroup(Module.Nesting.GetMaterialID(-1, true)) == ParameterAddresses.CAMToolGroup.Grinding || (int) Module.Material.MaterialIsBlockMill(Module.Nesting.GetMaterialID(-1, true)) == 1)
        {
          this.AddButtonVisibility = Visibility.Collapsed;
          this.EditLabelButtonVisibility = Visibility.Collapsed;
        }
        // With any prefab entry both lock buttons are hidden; otherwise only the button that flips
        // the work's current lock state is shown.
        if (this.STLSelectionList.Any<STLFileSelectionViewModel>((Func<STLFileSelectionViewModel, bool>) (stl => stl.CurrentMeshType == STLFileViewModelBase.MeshType.Prefab)))
        {
          this.LockSTLButtonVisibility = Visibility.Collapsed;
          this.UnlockSTLButtonVisibility = Visibility.Collapsed;
        }
        else if (this._currentSelectedWork.IsLocked)
        {
          this.LockSTLButtonVisibility = Visibility.Collapsed;
          this.UnlockSTLButtonVisibility = Visibility.Visible;
        }
        else
        {
          this.LockSTLButtonVisibility = Visibility.Visible;
          this.UnlockSTLButtonVisibility = Visibility.Collapsed;
        }
      }
      else
      {
        if (this._selectedType != Module.World3D.Instance.Typ3D.DeadArea)
          return;
        this.RightClickDeadAreaIsOpen = true;
        this.LabelPopupIsOpen = false;
        this.WorkLabelText = string.Empty;
      }
    }

    /// <summary>
    /// Sends the number typed in the transformation popup without its unit suffix. Example: "1.5
    /// mm" minus 3 characters gives "1.5", and "90 °" minus 2 gives "90". For other element types
    /// null is sent. The popup closes either way.
    /// </summary>
    private void OnSaveTransformation()
    {
      string textResult = (string) null;
      if (this._selectedType == Module.World3D.Instance.Typ3D.GraficElement)
        textResult = this.WorkAlignmentPopupText.Substring(0, this.WorkAlignmentPopupText.Length - 3);
      else if (this._selectedType == Module.World3D.Instance.Typ3D.GraficSegment)
        textResult = this.WorkAlignmentPopupText.Substring(0, this.WorkAlignmentPopupText.Length - 2);
      DentalCAM.Utils.Minidiator.Send("STLEditWorkAlignmentSaveTransformation", (object) textResult);
      this.PopupIsOpen = false;
    }

    /// <summary>
    /// Shows the STL entry for a newly selected work. For blocks, or on a plain click, every entry
    /// is hidden first, so only one stays visible. A valid index shows and expands that entry; an
    /// index outside the list clears the indication selection.
    /// </summary>
    private void OnPropertiesUpdateSTLSelection(int index)
    {
      if (this.MaterialShape == ParameterAddresses.CAMMaterialShape.Block || this.ClearAllBeforeSelection)
      {
        for (int i = 0; i < this.STLSelectionList.Count; ++i)
          this.STLSelectionList[i].STLSelectionVisibility = Visibility.Hidden;
      }
      if (index > -1 && index < this.STLSelectionList.Count)
      {
        this.STLSelectionList[index].STLSelectionVisibility = Visibility.Visible;
        this.STLSelectionList[index].IsExpanded = true;
      }
      else
        this.CurrentlySelectedIndicationIndex = -1;
    }

    /// <summary>
    /// true initialises the jobs from the CNC folder, clears isNewBlankUsed and switches the top
    /// tab to 5; false switches it to 0.
    /// </summary>
    private void OnCalculateJobButtonPressed(bool goToCalculationTab)
    {
      if (goToCalculationTab)
      {
        Module.Jobs.InitializeJobs(Module.GlobalV.Mp.GetCNCFolder((short) 0));
        Module.World3D.Instance.isNewBlankUsed = false;
        DentalCAM.Utils.Minidiator.Send("MainTopTabControlSelectedIndexUpdated", (object) 5);
      }
      else
        DentalCAM.Utils.Minidiator.Send("MainTopTabControlSelectedIndexUpdated", (object) 0);
    }

    /// <summary>
    /// The automatic positioning panel is hidden for prefab materials and for material IDs 338 to
    /// 341 inclusive. The button is hidden when MaterialIsIOP or the disk check returns 1, or for
    /// material IDs 202 and 204.
    /// </summary>
    private void OnUpdateAutomaticPositioningPanelVisibility()
    {
      if ((int) Module.Material.MaterialIsPreFabAb(Module.Nesting.GetMaterialID(-1, true)) == 1 || (int) Module.Nesting.GetMaterialID(-1, true) >= 338 && (int) Module.Nesting.GetMaterialID(-1, true) <= 341)
        this.AutomaticPositioningPanelVisibility = Visibility.Collapsed;
      else
        this.AutomaticPositioningPanelVisibility = Visibility.Visible;
      if (Module.Material.MaterialIsIOP() == (byte) 1 || Module.Caldefen.IsCaldefenDisk() == (byte) 1 || (int) Module.Nesting.GetMaterialID(-1, true) == 202 || (int) Module.Nesting.GetMaterialID(-1, true) == 204)
        this.AutomaticPositioningButtonVisibility = Visibility.Collapsed;
      else
        this.AutomaticPositioningButtonVisibility = Visibility.Visible;
    }

    /// <summary>
    /// Engine types 4, 5 and 9 each store the checkbox as 0 or 1 in their own CrescentHolder
    /// setting; other types store nothing and return. After storing, the collision grid is rebuilt
    /// for the blank and every work's collisions are refreshed, works being numbered from 1.
    /// </summary>
    private void OnExtendedMillingRangeChanged()
    {
      bool isSupported = false;
      switch (Module.EngineSets.GetEngineTyp((short) 0))
      {
        case 4:
          isSupported = true;
          Module.GlobalV.S[(int) ParameterAddresses.HK.Set.CrescentHolder4].SetValue((object) Convert.ToByte(this.IsExtendedMillingRangeEnabled));
          break;
        case 5:
          isSupported = true;
          Module.GlobalV.S[(int) ParameterAddresses.HK.Set.CrescentHolder5].SetValue((object) Convert.ToByte(this.IsExtendedMillingRangeEnabled));
          break;
        case 9:
          isSupported = true;
          Module.GlobalV.S[(int) ParameterAddresses.HK.Set.CrescentHolder9].SetValue((object) Convert.ToByte(this.IsExtendedMillingRangeEnabled));
          break;
      }
      if (!isSupported)
        return;
      Module.World3D.Instance.collisionGrid.DefineColGrid(Module.Nesting.GetBlank());
      for (short workIndex = 1; (int) workIndex <= (int) Module.GlobalV.Mp.CountWorks(); ++workIndex)
        Module.World3D.Instance.collisionGrid.RefreshWorkCollisions(workIndex);
    }

    /// <summary>
    /// Locks each unlocked selected work. The work's WS.stl is copied to Lock.stl, read back, and
    /// every element from index 1 on is transformed by the work's current transformation matrix;
    /// the result is saved over Lock.stl and the work is marked locked. Copying without overwrite
    /// means an existing Lock.stl makes File.Copy throw.
    /// </summary>
    private void OnMouseDownLockSTLExecute()
    {
      this.RightClickSTLIsOpen = false;
      foreach (Module.Work selectedWork in this.SelectedWorks)
      {
        if (!selectedWork.IsLocked)
        {
          object wfolname = Module.Nesting.GetWFolname(selectedWork);
          float[,] transformation = null;
          selectedWork.SendTransMatrix(ref transformation, 0, 0, false);
          File.Copy(wfolname?.ToString() + "\\WS.stl", wfolname?.ToString() + "\\Lock.stl");
          Module.tdFe[] field;
          MeldeRix.ColoredMeshf colorGroupNames;
          Module.MW_DataGen.ReadSTL(wfolname?.ToString() + "\\Lock.stl", out field, out colorGroupNames);
          for (int index = 1; index < field.Length; ++index)
            Module.World3D.Instance.TransDfe3D(ref field[index], ref transformation);
          Module.MW_DataGen.SaveFieldInFile(ref field, wfolname?.ToString() + "\\Lock.stl", false);
          selectedWork.IsLocked = true;
        }
      }
    }

    /// <summary>
    /// Unlocks each locked selected work by deleting its Lock.stl and clearing IsLocked; already
    /// unlocked works are skipped.
    /// </summary>
    private void OnMouseDownUnlockSTLExecute()
    {
      this.RightClickSTLIsOpen = false;
      foreach (Module.Work selectedWork in this.SelectedWorks)
      {
        if (selectedWork.IsLocked)
        {
          File.Delete(Module.Nesting.GetWFolname(selectedWork)?.ToString() + "\\Lock.stl");
          selectedWork.IsLocked = false;
        }
      }
    }

    /// <summary>
    /// Applies the popup text to every selected work. Non-empty text is stored as the label, turned
    /// into label geometry and reloaded in the 3D view. Empty text goes through UpdateUserLabel,
    /// which stores the empty text and deletes the label files. The popup then closes and its text
    /// is cleared, even when no work is selected.
    /// </summary>
    private void OnSaveWorkLabelTextExecute()
    {
      if (this.SelectedWorks != null && this.SelectedWorks.Count != 0)
      {
        foreach (Module.Work selectedWork in this.SelectedWorks)
        {
          if (this.WorkLabelText != string.Empty)
          {
            selectedWork.SetWorkLabel(this.WorkLabelText);
            Module.UserLabel.GenTextToSTL(selectedWork, this.WorkLabelText);
            Module.World3D.Instance.ReLoadUserLabel(selectedWork);
          }
          else
            this.UpdateUserLabel(selectedWork);
        }
      }
      this.LabelPopupIsOpen = false;
      this.WorkLabelText = string.Empty;
    }

    private void OnExitWorkLabelTextExecute()
    {
      this.WorkLabelText = string.Empty;
      this.LabelPopupIsOpen = false;
    }

    /// <summary>
    /// Add and edit open the same popup, prefilled with the first selected work's label.
    /// </summary>
    private void OnMouseDownAddLabelExecute()
    {
      this.RightClickSTLIsOpen = false;
      this.WorkLabelText = this.SelectedWorks.First<Module.Work>().GetWorkLabel();
      this.LabelPopupIsOpen = true;
    }

    private void OnMouseDownEditLabelExecute()
    {
      this.RightClickSTLIsOpen = false;
      this.WorkLabelText = this.SelectedWorks.First<Module.Work>().GetWorkLabel();
      this.LabelPopupIsOpen = true;
    }

    /// <summary>
    /// Deletes the selected works after a Yes/No confirmation, but only in Nesting mouse mode with
    /// at least one work selected; otherwise it just closes the menu. A result of 0 from the dialog
    /// cancels and sends a left mouse-down at 0,0. On confirmation each work's bars, nesting entry,
    /// folder and collision-grid entry are removed, plus its block when no other work uses it, and
    /// then mill time is recalculated.
    /// </summary>
    public void OnMouseDownDeleteSTLExecute()
    {
      if (this.SelectedWorks.Count == 0 || Module.Mousecontrol.Instance.MouseAction != Module.Mousecontrol.Instance.ma.Nesting)
      {
        this.RightClickSTLIsOpen = false;
      }
      else
      {
        if (MessageWindowLogic.OpenDialog(Tx.T("Dialog.ConfirmSTLDeletion"), MessageWindowLogic.Style.YesNo, true, Tx.T("Dialog.DeleteSTLConfirmation")) == 0)
        {
          this.RightClickSTLIsOpen = false;
          Module.Mousecontrol.Instance.MouseDownEvent(1, 0.0f, 0.0f);
        }
        else
        {
          bool shapesChanged = false;
          foreach (Module.Work selectedWork in this.SelectedWorks)
          {
            short workIndex = Module.GlobalV.Mp.GetWorkIndex(selectedWork);
            // A work that is no longer in the work list stops the whole loop, so later works in
            // SelectedWorks are not deleted.
            if ((int) workIndex == -1)
              break;
            selectedWork.RemoveBarsFromWork(false);
            Module.Nesting.ReSwitchWork((short) workIndex, 3, 1);
            // Deletes the work folder recursively.
            Directory.Delete(selectedWork.WorkFolder, true);
            // Block blanks also remove the block shape once no other active work sits on that
            // block position, from the blank, from Shapes and from the visualizer.
            if (Module.Material.GetMaterialShape(Module.Nesting.GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Block)
            {
              int blockPosition = Convert.ToInt32(selectedWork.GetParameter(ParameterAddresses.WorkConstants.BlockPosition));
              if (!this.IsAnotherWorkOnTheSameBlock((int) workIndex, blockPosition))
              {
                Module.Nesting.RemoveShape(blockPosition);
                int shapeIndex = this.Shapes.FindIndex((Predicate<BlankShapeViewModel>) (shape => (int) shape.Position == blockPosition));
                if (shapeIndex != -1)
                  this.Shapes.RemoveAt(shapeIndex);
                this.UpdateBlocksInVisualizer();
                Module.Mousecontrol.Instance.SetMouseAction(Module.Mousecontrol.Instance.ma.Nesting);
                shapesChanged = true;
              }
            }
            Module.World3D.Instance.collisionGrid.RemoveWorkFromColGrid((short) workIndex);
          }
          // Shapes is copied to a new list for the binding and the collision grid is rebuilt once
          // after all removals.
          if (shapesChanged)
          {
            this.Shapes = new List<BlankShapeViewModel>((IEnumerable<BlankShapeViewModel>) this.Shapes);
            Module.World3D.Instance.collisionGrid.DefineColGrid(Module.Nesting.GetBlank());
          }
          // Prefabs that were selected, and so deleted, are removed from the prefab list.
          if (this.Prefabs != null)
            this.Prefabs = this.Prefabs.Where<MinimalPrefabViewModel>((Func<MinimalPrefabViewModel, bool>) (prefab => !prefab.IsSelected)).ToList<MinimalPrefabViewModel>();
          Module.MillTime.CalcMillTime(Module.Nesting.GetBlank());
          Module.Mousecontrol.Instance.MouseDownEvent(1, 0.0f, 0.0f);
          this.RightClickSTLIsOpen = false;
        }
      }
    }

    /// <summary>
    /// Removes every Blank element from the main simulator and re-adds one per non-deleted shape
    /// from the blank folder, using file "Block" plus BlockPosition plus ".stl"; position 2 loads
    /// "Block2.stl".
    /// </summary>
    protected void UpdateBlocksInVisualizer()
    {
      Module.World3D.Instance.Remove3D(DentalCAM.Utils.Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, Module.World3D.Instance.Typ3D.Blank, 0, 0);
      List<Module.Blank.Shape> shapes = Module.Nesting.GetShapes();
      string folderName = Module.Nesting.GetFolderName();
      for (int index = 0; index < shapes.Count; ++index)
      {
        if (!shapes[index].IsDeleted)
          Module.World3D.Instance.Add3Delement(DentalCAM.Utils.Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, folderName + "Block" + shapes[index].BlockPosition.ToString() + ".stl", Module.World3D.Instance.Typ3D.Blank, shapes[index]);
      }
    }

    /// <summary>
    /// True if any other work, numbered from 1, shares the block position; works whose Nest_MMill
    /// is 3 are not counted.
    /// </summary>
    protected bool IsAnotherWorkOnTheSameBlock(int workIndex, int blockPosition)
    {
      for (short index = 1; (int) index <= (int) Module.GlobalV.Mp.CountWorks(); ++index)
      {
        Module.Work work = Module.GlobalV.Mp.SendWork((short) index);
        if ((int) index != workIndex && blockPosition == Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.BlockPosition)) && Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.Nest_MMill)) != 3)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Shifts the reference point of selected works down by one above the given point. Example:
    /// with referencePoint 2, works at 3 and 4 move to 2 and 3, while works at 1 and 2 stay.
    /// </summary>
    private void UpdateSelectedWorks(int referencePoint)
    {
      for (short index = 0; (int) index < this.SelectedWorks.Count; ++index)
      {
        Module.Work selectedWork = this.SelectedWorks[(int) index];
        int workReferencePoint = Convert.ToInt32(selectedWork.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
        if (workReferencePoint > referencePoint)
          selectedWork.SetParameter(ParameterAddresses.WorkConstants.ReferencePoint, (object) (workReferencePoint - 1));
      }
    }

    /// <summary>
    /// Delete is handled the same way as the context menu's delete item, confirmation included; all
    /// other keys are ignored.
    /// </summary>
    private void OnNestingAndBarKeyDownExecute(object parameter)
    {
      if (((KeyEventArgs) parameter).Key != Key.Delete)
        return;
      this.OnMouseDownDeleteSTLExecute();
    }

    /// <summary>
    /// Decides whether the extended milling range checkbox is shown. It applies only to non-prefab
    /// materials with a blank ID below 100 or above 200. Engine type 4 with OEM ID 35 copies the
    /// Aiditehalter setting into CrescentHolder4 and keeps the checkbox hidden; type 5 shows its
    /// stored value; type 9 shows it and forces the setting to 1. Every other case hides the
    /// checkbox and leaves IsExtendedMillingRangeEnabled as it was.
    /// </summary>
    private void UpdateExtendedMillingRange()
    {
      short engineType = Module.EngineSets.GetEngineTyp((short) 0);
      int blankId = Convert.ToInt32(Module.Nesting.GetBlankID());
      if ((int) Module.Material.MaterialIsPreFabAb(Module.Nesting.GetMaterialID(-1, true)) == 0 && (blankId < 100 || blankId > 200))
      {
        if (engineType == (short) 4 && Module.OEM.Instance.OEMID() == (short) 35)
        {
          if (Convert.ToBoolean(Module.GlobalV.S[(int) ParameterAddresses.HK.Set.Aiditehalter].GetVal()))
            Module.GlobalV.S[(int) ParameterAddresses.HK.Set.CrescentHolder4].SetValue((object) 1);
          else
            Module.GlobalV.S[(int) ParameterAddresses.HK.Set.CrescentHolder4].SetValue((object) 0);
          this.ExtendedMillingRangeVisibility = Visibility.Collapsed;
          this.IsExtendedMillingRangeEnabled = Convert.ToBoolean(Module.GlobalV.S[(int) ParameterAddresses.HK.Set.CrescentHolder4].GetVal());
          return;
        }
        if (engineType == (short) 5)
        {
          this.ExtendedMillingRangeVisibility = Visibility.Visible;
          this.IsExtendedMillingRangeEnabled = Convert.ToBoolean(Module.GlobalV.S[(int) ParameterAddresses.HK.Set.CrescentHolder5].GetVal());
          return;
        }
        if (engineType == (short) 9)
        {
          this.ExtendedMillingRangeVisibility = Visibility.Visible;
          Module.GlobalV.S[(int) ParameterAddresses.HK.Set.CrescentHolder9].SetValue((object) 1);
          this.IsExtendedMillingRangeEnabled = Convert.ToBoolean(Module.GlobalV.S[(int) ParameterAddresses.HK.Set.CrescentHolder9].GetVal());
          return;
        }
      }
      this.ExtendedMillingRangeVisibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Restores (restore true) or duplicates (false) the work behind the first selected dead area
    /// from the blank's original archive. The archived BD.json is read, the work whose folder name
    /// matches is copied into a new work folder, and the work is defined, added to the blank,
    /// loaded into the simulator and given an STL entry. Duplicates start at zero translation and
    /// rotation with no clamp points. Errors are traced, and the blank is always saved and the
    /// dead-area menu closed at the end.
    /// </summary>
    private void OnWorkMouseDown(bool restore)
    {
      Dictionary<string, Module.DeadArea.DeadAreaInfo> selectedDeadAreas = Module.DeadArea.DeadAreas.GetSelectedDeadAreas();
      try
      {
        foreach (string key in selectedDeadAreas.Keys)
        {
          string deadAreaFile = selectedDeadAreas[key].DeadAreaFile;
          DirectoryInfo directoryInfo = new DirectoryInfo(key);
          string workFolderName = key;
          // Only the last path segment of the dead area key is compared with the archived work
          // folder names.
          if (workFolderName.Contains("\\"))
            workFolderName = directoryInfo.Name.Substring(directoryInfo.Name.LastIndexOf("\\") + 1);
          string archiveFolder = new DirectoryInfo(Module.Nesting.GetBlank().OriginalBlankArchive + "\\" + key).Parent.FullName + "\\";
          Module.Blank archivedBlank = JsonConvert.DeserializeObject<Module.Blank>(IOStreamHelper.ReadAllText(archiveFolder + "BD.json"));
          for (int index = 0; index < archivedBlank.Works.Count; ++index)
          {
            Dictionary<string, object> workData = archivedBlank.Works[index];
            object archivedFolderName = workData["Nest_WorkFolderName"];
            if (workFolderName == archivedFolderName.ToString())
            {
              object[] parameters = Module.Work.ReadJsonParameters(workData);
              parameters[(int) ParameterAddresses.WorkConstants.Nest_UserMark] = (object) "";
              string sourceDir = archiveFolder + workFolderName;
              // Existing work numbers come from the last three characters of each subfolder path
              // that contains the blank folder name followed by W.
              List<int> workNumbers = ((IEnumerable<string>) Directory.GetDirectories(Module.Nesting.GetBlank().FolderName)).Where<string>((Func<string, bool>) (subDir => subDir.Contains(Module.Nesting.GetBlank().FolderName + "W"))).Select<string, int>((Func<string, int>) (path => Convert.ToInt32(path.Substring(path.Length - 3, 3)))).ToList<int>();
              // Next folder number is one above the highest: W001 and W004 lead to W005, and an
              // empty blank starts at W001, formatted with three digits.
              int nextWorkNumber = workNumbers.Count() == 0 ? 1 : workNumbers.Max() + 1;
              string newFolderName = "W" + nextWorkNumber.ToString("000");
              string destinationDir = Module.Nesting.GetBlank().FolderName + "\\" + newFolderName;
              parameters[(int) ParameterAddresses.WorkConstants.Nest_WorkFolderName] = (object) newFolderName;
              DentalCAM.Utils.DirectoryUtils.CopyDirectory(sourceDir, destinationDir);
              string collisionCheckFile = Path.Combine(destinationDir, "blank_collcheck_closed.stl");
              // Only restored works keep the collision-check mesh copied from the archive.
              if (!restore && File.Exists(collisionCheckFile))
                File.Delete(collisionCheckFile);
              Module.Work newWork = Module.GlobalV.Mp.AddWork();
              short workCount = Module.GlobalV.Mp.CountWorks();
              // The new work's index is the work count after AddWork, so it is always the last
              // work.
              parameters[(int) ParameterAddresses.WorkConstants.Nest_Windex] = (object) workCount;
              // A duplicate is placed back at the origin with no rotation and its clamp points
              // cleared, so it does not overlap the original's stored position.
              if (!restore)
              {
                parameters[(int) ParameterAddresses.WorkConstants.Nest_TranslationX] = (object) 0;
                parameters[(int) ParameterAddresses.WorkConstants.Nest_TranslationY] = (object) 0;
                parameters[(int) ParameterAddresses.WorkConstants.Nest_TranslationZ] = (object) 0;
                parameters[(int) ParameterAddresses.WorkConstants.Nest_RotationX] = (object) 0;
                parameters[(int) ParameterAddresses.WorkConstants.Nest_RotationY] = (object) 0;
                parameters[(int) ParameterAddresses.WorkConstants.Nest_RotationZ] = (object) 0;
                parameters[(int) ParameterAddresses.WorkConstants.MinCClampPointX] = (object) null;
                parameters[(int) ParameterAddresses.WorkConstants.MinCClampPointY] = (object) null;
                parameters[(int) ParameterAddresses.WorkConstants.MaxCClampPointX] = (object) null;
                parameters[(int) ParameterAddresses.WorkConstants.MaxCClampPointY] = (object) null;
              }
              newWork.Define(parameters);
              Module.World3D.Instance.collisionGrid.RefreshWorkColPoints(ref newWork);
              if ((int) Module.ExternUI.Instance.ExternUI_Type() == 0)
                Module.GlobalV.Mp.FillFGrow(Convert.ToInt16(newWork.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)));
              newWork.ReadPath();
              newWork.CopyContours();
              Module.Nesting.GetBlank().ActualWorks.Add(newWork);
              ++Module.Nesting.GetBlank().NumberOfWorks;
              // Any finished-tooth mesh copied from the archive is deleted after the work is
              // defined.
              string finishedToothFile = Path.Combine(Module.Nesting.GetBlank().FolderName + newWork.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFolderName).ToString(), "FT.stl");
              if (File.Exists(finishedToothFile))
                File.Delete(finishedToothFile);
              Module.World3D.Instance.LoadWorkInBlank(newWork, DentalCAM.Utils.Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, Module.Nesting.GetBlank(), (byte) 0, "", 0, 0, 0, 0, 0, 0, 0, false, Convert.ToBoolean(DentalCAM.Utils.Mediator.Instance.Send("PropertiesGetWorkspaceStatus")));
              bool clampPointsReset = false;
              // With AutoCalc 0 and a parsable clamp point, and when Series is not 20, the clamp
              // points are cleared. The cached CutBlank.stl and the BlankS1 to BlankSn.stl layer
              // files are deleted, n being NumberOfColoredLayers.
              if (Module.GlobalV.AutoCalc == (byte) 0)
              {
                float minClampPointX;
                if (float.TryParse(newWork.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out minClampPointX) && Module.GlobalV.S[(int) ParameterAddresses.HK.Set.Series].GetIntVal() != 20)
                {
                  newWork.SetParameter(ParameterAddresses.WorkConstants.MinCClampPointX, (object) null);
                  newWork.SetParameter(ParameterAddresses.WorkConstants.MaxCClampPointX, (object) null);
                  newWork.SetParameter(ParameterAddresses.WorkConstants.MinCClampPointY, (object) null);
                  newWork.SetParameter(ParameterAddresses.WorkConstants.MaxCClampPointY, (object) null);
                  clampPointsReset = true;
                  if (File.Exists(Module.Nesting.GetFolderName() + "\\CutBlank.stl"))
                    File.Delete(Module.Nesting.GetFolderName() + "\\CutBlank.stl");
                  for (int layer = 1; layer <= this.NumberOfColoredLayers; ++layer)
                  {
                    if (File.Exists(Module.Nesting.GetFolderName() + "\\BlankS" + layer.ToString() + ".stl"))
                      File.Delete(Module.Nesting.GetFolderName() + "\\BlankS" + layer.ToString() + ".stl");
                  }
                }
              }
              try
              {
                try
                {
                  // A copied lock file is removed so the new work starts unlocked.
                  string lockFile = Module.Nesting.GetWFolname(newWork)?.ToString() + "\\Lock.stl";
                  if (File.Exists(lockFile))
                  {
                    File.Delete(lockFile);
                    newWork.IsLocked = false;
                  }
                  DentalCAM.Utils.Minidiator.Send("PropertiesSTLSelectionListItemAdded", (object) newWork);
                  // The new entry is last in STLSelectionList, so its index is Count - 1.
                  DentalCAM.Utils.Minidiator.Send("STLFileSelectionQualityUpdated", (object) new object[2]{ (object) (this.STLSelectionList.Count - 1), newWork.GetParameter(ParameterAddresses.WorkConstants.Imp_Quality) });
                  Module.MillTime.CalcMillTime(Module.Nesting.GetBlank());
                  // Bars are restored only when clamp points were kept. An archived bar belongs to
                  // this work when its W1 equals the archived work's 1-based position; it is
                  // copied under the next free Steg file name and re-pointed to the new work
                  // number.
                  if (restore && !clampPointsReset)
                  {
                    for (int barIndex = 0; barIndex < archivedBlank.bars.Count; ++barIndex)
                    {
                      Dictionary<string, object> bar = archivedBlank.bars[barIndex];
                      if (Convert.ToInt32(bar["W1"].ToString()) == index + 1 && !clampPointsReset)
                      {
                        string barFileName = "Steg" + Module.StegUtils.GetNextBarId(Module.Nesting.GetBlank()).ToString() + ".stl";
                        File.Copy(archiveFolder + "\\" + bar["filename"].ToString(), Module.Nesting.GetBlank().FolderName + "\\" + barFileName);
                        bar["filename"] = (object) barFileName;
                        bar["W1"] = (object) Module.Nesting.GetBlank().NumberOfWorks;
                        Module.StegUtils.AddBarsFromASC(Module.Nesting.GetBlank(), Module.Nesting.GetBlank().FolderName, (byte) 0, bar, "");
                      }
                    }
                  }
                }
                catch (Exception ex)
                {
                  ExceptionHandler.ShowException(ex);
                }
              }
              finally
              {
                // Runs even if the inner steps fail: when restoring, the dead area is marked
                // deleted so it is not offered again.
                if (restore)
                  Module.DeadArea.DeadAreas.TF_SetIsDeleted(Module.DeadArea.DeadAreas.GetDeadAreaId(deadAreaFile), true);
              }
              // Returns after the first matching work, so at most one work is restored or
              // duplicated per call.
              return;
            }
          }
        }
      }
      catch (Exception ex)
      {
        ExceptionHandler.TraceException(ex);
      }
      finally
      {
        Module.Nesting.SaveBlank();
        this.RightClickDeadAreaIsOpen = false;
      }
    }

    /// <summary>
    /// Restore keeps the archived position, clamp points and bars.
    /// </summary>
    private void OnMouseDownRestoreWorkspaceExecute() => this.OnWorkMouseDown(true);

    /// <summary>
    /// Duplicate places a fresh copy without its bars.
    /// </summary>
    private void OnMouseDownDuplicateCommandExecute() => this.OnWorkMouseDown(false);

    /// <summary>
    /// Closes the transformation popup and both context menus; the label popup is left as it is.
    /// </summary>
    private void OnCloseAllPopups()
    {
      this.PopupIsOpen = false;
      this.RightClickDeadAreaIsOpen = false;
      this.RightClickSTLIsOpen = false;
    }

    /// <summary>
    /// Right-clicking a work that is already selected sets ClearAllBeforeSelection to false, so the
    /// selection is kept for the context menu; any other work leaves the flag unchanged.
    /// </summary>
    private void OnUpdateClearAllBeforeSelectionWhenRightClick(Module.Work workRightClicked)
    {
      if (!this.SelectedWorks.Any<Module.Work>((Func<Module.Work, bool>) (work => work == workRightClicked)))
        return;
      this.ClearAllBeforeSelection = false;
    }

    /// <summary>
    /// Applies the chosen machine. Its series index is stored in Series, and the blank's engine
    /// type and machine type are updated and broadcast. Every work's tool flags are then reset to
    /// material defaults, the holders are reloaded, the top view is reset for the new series and
    /// the tool list is rebuilt.
    /// </summary>
    private void OnMachineTypeSelectionChanged()
    {
      Module.Blank blank = Module.Nesting.GetBlank();
      short seriesIndex = Module.OEM.Instance.GetSeriesIndex(this.MachineTypeList[this.MachineTypeSelectedIndex]);
      Module.GlobalV.S[(int) ParameterAddresses.HK.Set.Series].SetValue((object) seriesIndex);
      blank.EngineType = Module.EngineSets.GetEngineTyp(seriesIndex);
      blank.MachineType = this.MachineTypeList[this.MachineTypeSelectedIndex];
      MainTabViewModel.SendMachineSeries(blank.MachineType);
      for (short workIndex = 1; (int) workIndex <= (int) Module.GlobalV.Mp.CountWorks(); ++workIndex)
        this.SetWorksToolSelectionToMaterialDefault(workIndex);
      Module.World3D.Instance.ReloadBlankHolders(DentalCAM.Utils.Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator);
      Module.World3D.Instance.SetStandardPerspective(DentalCAM.Utils.Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer, (short) 0, blank.GetShape((short) 0).MaterialID, (byte) 0, false, 0.0f, 0.0f, 0.0f, 0.0f, seriesIndex, (short) 0);
      this.InitializeToolViewModels(true);
    }

    /// <summary>
    /// Toggles between the C tool and grinding for the first selected shape's material, showing the
    /// loading state until it finishes; the finally block clears it on every path, including the
    /// early return. Selecting the C tool writes IsGrinding 0 to the base material and variant 1;
    /// clearing it writes 1 to the base and variant 2. Works, labels, auto pinning, bar scroll,
    /// pins and tools are then updated.
    /// </summary>
    private void OnCToolChanged()
    {
      try
      {
        if (!this.SelectedShapes.Any<BlankShapeViewModel>())
          return;
        DentalCAM.Utils.Minidiator.Send("SetIsWindowLoading", (object) true);
        int materialId = this.FirstSelectedShape.MaterialId;
        // Variant 1 goes with the C tool selected and variant 2 with grinding.
        int materialVariant = this.IsCToolSelected ? 1 : 2;
        Module.Material.SetMSP(Module.Material.GetMaterialIndex(materialId), ParameterAddresses.HK.Set.MS.IsGrinding, Convert.ToSingle(!this.IsCToolSelected));
        Module.Material.SetMSP(Module.Material.GetMaterialIndex(materialId, materialVariant), ParameterAddresses.HK.Set.MS.IsGrinding, Convert.ToSingle(!this.IsCToolSelected));
        this.UpdateSpecifics();
        for (short workIndex = 1; (int) workIndex <= (int) Module.GlobalV.Mp.CountWorks(); ++workIndex)
          this.SetWorksToolSelectionToMaterialDefault(workIndex);
        // Switching to grinding deletes all work labels and turns auto pinning off.
        if (!this.IsCToolSelected)
        {
          this.DeleteLabels();
          this.IsAutoPinningEnabled = false;
        }
        else
        {
          List<Module.Blank.Shape> blankShapes = Module.Nesting.GetShapes();
          bool hasBlockGrinding = false;
          foreach (Module.Blank.Shape shape in blankShapes)
          {
            if (Module.Material.GetStrategieTyp(Module.Material.GetMaterialIndex(shape.MaterialID)) == ParameterAddresses.CAMStrategyType.BlockGrinding)
              hasBlockGrinding = true;
          }
          // With the C tool selected, auto pinning is allowed only when no shape's material uses
          // the BlockGrinding strategy.
          this.IsAutoPinningEnabled = !hasBlockGrinding;
        }
        Module.Material.DefineBarScroll(materialId);
        this.UpdateExistingPins();
        this.InitializeToolViewModels(true);
      }
      catch
      {
        DentalCAM.Utils.Minidiator.Send("SetIsWindowLoading", (object) false);
      }
      finally
      {
        DentalCAM.Utils.Minidiator.Send("SetIsWindowLoading", (object) false);
      }
    }

    /// <summary>
    /// Resets each shape's ion and wet flags to its material defaults; wet is true for WetMachining
    /// and DefaultWet cooling. Machine restrictions are applied separately by
    /// InitializeIonAndWetJobParameters.
    /// </summary>
    private void UpdateSpecifics()
    {
      foreach (BlankShapeViewModel shape in this.Shapes)
      {
        shape.IsIonJob = Module.Material.GetIsMaterialIonJob(shape.MaterialId);
        ParameterAddresses.CAMCoolingType materialCoolingType = Module.Material.GetMaterialCoolingType(shape.MaterialId);
        if (materialCoolingType == ParameterAddresses.CAMCoolingType.WetMachining || materialCoolingType == ParameterAddresses.CAMCoolingType.DefaultWet)
          shape.IsWetJob = true;
        else
          shape.IsWetJob = false;
        this.OnPropertyChanged("IsIonJobOptionChecked");
        this.OnPropertyChanged("IsWetJobOptionChecked");
        this.OnPropertyChanged("IsWetJobEnabled");
      }
    }

    /// <summary>
    /// Gives every work, numbered from 1, the current WorkLabelText through UpdateUserLabel, which
    /// also deletes that work's label files.
    /// </summary>
    private void DeleteLabels()
    {
      for (short workIndex = 1; (int) workIndex <= (int) Module.GlobalV.Mp.CountWorks(); ++workIndex)
        this.UpdateUserLabel(Module.GlobalV.Mp.SendWork((short) workIndex));
    }

    /// <summary>
    /// Stores the current popup text as the work's label, reloads the label display, and deletes
    /// UserLabel.stl and UserLabel_MP.stl when they exist.
    /// </summary>
    private void UpdateUserLabel(Module.Work work)
    {
      work.SetWorkLabel(this.WorkLabelText);
      Module.World3D.Instance.ReLoadUserLabel(work);
      if (File.Exists(Module.Nesting.GetWFolname(work)?.ToString() + "UserLabel.stl"))
        File.Delete(Module.Nesting.GetWFolname(work)?.ToString() + "UserLabel.stl");
      if (!File.Exists(Module.Nesting.GetWFolname(work)?.ToString() + "UserLabel_MP.stl"))
        return;
      File.Delete(Module.Nesting.GetWFolname(work)?.ToString() + "UserLabel_MP.stl");
    }

    /// <summary>
    /// Re-pins works after a C-tool change. On block blanks it finds the material of the first work
    /// on the selected block, then removes bars from every work using that material and re-runs
    /// automatic pinning with IsCToolSelected as the material-specific flag. On other blanks each
    /// work's bars are replaced by bars placed again at the pin positions computed from the old
    /// ones.
    /// </summary>
    private void UpdateExistingPins()
    {
      if (Module.Material.GetMaterialShape(Module.Nesting.GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Block)
      {
        if (this.FirstSelectedShape == null)
          return;
        List<Module.Blank.Shape> shapes = Module.Nesting.GetShapes();
        int selectedMaterialId = -1;
        for (short index = 1; (int) index <= (int) Module.GlobalV.Mp.CountWorks(); ++index)
        {
          // ReferencePoint is a 1-based index into the blank's shapes, hence the -1.
          int referencePoint = Convert.ToInt32(Module.GlobalV.Mp.SendWork((short) index).GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
          if ((int) shapes[referencePoint - 1].BlockPosition == (int) this.FirstSelectedShape.Position)
          {
            selectedMaterialId = shapes[referencePoint - 1].MaterialID;
            break;
          }
        }
        for (short workIndex = 1; (int) workIndex <= (int) Module.GlobalV.Mp.CountWorks(); ++workIndex)
        {
          Module.Work work = Module.GlobalV.Mp.SendWork((short) workIndex);
          int referencePoint = Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
          if (selectedMaterialId == shapes[referencePoint - 1].MaterialID)
          {
            work.RemoveBarsFromWork(false);
            Tuple<short, bool> tuple = new Tuple<short, bool>(workIndex, this.IsCToolSelected);
            DentalCAM.Utils.Minidiator.Send("PropertiesCallAutomaticPinning", (object) tuple);
          }
        }
      }
      else
      {
        // The mouse action is switched to SetBar for the re-placement and restored afterwards.
        short mouseAction = Module.Mousecontrol.Instance.MouseAction;
        Module.Mousecontrol.Instance.SetMouseAction(Module.Mousecontrol.Instance.ma.SetBar);
        for (short workIndex = 1; (int) workIndex <= (int) Module.GlobalV.Mp.CountWorks(); ++workIndex)
        {
          Module.Work work = Module.GlobalV.Mp.SendWork((short) workIndex);
          List<Module.Steg3D> barsAsList = work.GetBarsAsList();
          List<(float, float)> pinPositions = new List<(float, float)>();
          foreach (Module.Steg3D steg3D in barsAsList)
          {
            // Each pin position lies past the bar's end point by half the bar length: end plus
            // (end - start) / 2. Example: start X 0 and end X 2 give pin X 3.
            float pinX = work.WP.PE[steg3D.SG.PiE].X + (work.WP.PE[steg3D.SG.PiE].X - work.WP.PS[steg3D.SG.PiS].X) / 2f;
            float pinY = work.WP.PE[steg3D.SG.PiE].Y + (work.WP.PE[steg3D.SG.PiE].Y - work.WP.PS[steg3D.SG.PiS].Y) / 2f;
            pinPositions.Add((pinX, pinY));
          }
          // Positions are collected before the bars are removed because they are computed from the
          // old bar geometry.
          work.RemoveBarsFromWork(false);
          for (int index = 0; index < barsAsList.Count; ++index)
          {
            // Each pin is placed with two BarAction calls at the same point, mode 1 then mode 10,
            // both with 6f.
            Module.StegUtils.BarAction(pinPositions[index].Item1, pinPositions[index].Item2, (byte) 1, null, 6f);
            Module.StegUtils.BarAction(pinPositions[index].Item1, pinPositions[index].Item2, (byte) 10, null, 6f);
          }
        }
        Module.Mousecontrol.Instance.SetMouseAction(mouseAction);
      }
    }

    /// <summary>
    /// Applies the current machine series' restrictions on ion and wet jobs after material defaults
    /// have been set. Both options are first shown and wet is unlocked. Series 8, 9 and 25 hide
    /// ion; 10, 11, 15 and 26 hide ion and force and lock wet; 12 and 20 hide both and clear both;
    /// 18 and 27 hide and clear wet; 21 hides ion and locks wet without changing it. Other series
    /// keep both options.
    /// </summary>
    private void InitializeIonAndWetJobParameters(List<BlankShapeViewModel> shapes)
    {
      this.IonJobVisibility = Visibility.Visible;
      this.WetJobVisibility = Visibility.Visible;
      this.IsWetJobDisabledByMachine = false;
      switch (Module.GlobalV.S[(int) ParameterAddresses.HK.Set.Series].GetIntVal())
      {
        case 8:
        case 9:
        case 25:
          this.IonJobVisibility = Visibility.Collapsed;
          shapes.ForEach((Action<BlankShapeViewModel>) (shape => shape.IsIonJob = false));
          break;
        case 10:
        case 11:
        case 15:
        case 26:
          this.IonJobVisibility = Visibility.Collapsed;
          shapes.ForEach((Action<BlankShapeViewModel>) (shape => shape.IsIonJob = false));
          shapes.ForEach((Action<BlankShapeViewModel>) (shape => shape.IsWetJob = true));
          this.IsWetJobDisabledByMachine = true;
          break;
        case 12:
        case 20:
          this.IonJobVisibility = Visibility.Collapsed;
          this.WetJobVisibility = Visibility.Collapsed;
          shapes.ForEach((Action<BlankShapeViewModel>) (shape => shape.IsIonJob = false));
          shapes.ForEach((Action<BlankShapeViewModel>) (shape => shape.IsWetJob = false));
          break;
        case 18:
        case 27:
          this.WetJobVisibility = Visibility.Collapsed;
          shapes.ForEach((Action<BlankShapeViewModel>) (shape => shape.IsWetJob = false));
          break;
        case 21:
          this.IonJobVisibility = Visibility.Collapsed;
          shapes.ForEach((Action<BlankShapeViewModel>) (shape => shape.IsIonJob = false));
          this.IsWetJobDisabledByMachine = true;
          break;
      }
      this.OnPropertyChanged("IsWetJobEnabled");
      this.OnPropertyChanged("IsIonJobOptionChecked");
      this.OnPropertyChanged("IsWetJobOptionChecked");
    }

    /// <summary>
    /// Returns null when no shape has that position.
    /// </summary>
    public BlankShapeViewModel GetShapeAtPosition(short position)
    {
      return this.Shapes.Find((Predicate<BlankShapeViewModel>) (shape => shape.Position == position));
    }

    /// <summary>
    /// An unknown position still clears the previous selection (unless kept) and still raises the
    /// selection-changed message.
    /// </summary>
    public void SelectShapeAtPosition(short position, bool keepPreviousSelection = false)
    {
      if (!keepPreviousSelection)
        this.ResetShapeSelection();
      BlankShapeViewModel shape = this.GetShapeAtPosition(position);
      if (shape != null)
        shape.IsSelected = true;
      DentalCAM.Utils.Minidiator.Send("PropertiesOnShapeSelectionChanged");
    }

    /// <summary>
    /// Indexes the Shapes list, which is sorted by position, not the position itself; an index
    /// outside the list throws.
    /// </summary>
    public void SelectShapeAtIndex(short index, bool keepPreviousSelection = false)
    {
      if (!keepPreviousSelection)
        this.ResetShapeSelection();
      this.Shapes[(int) index].IsSelected = true;
      DentalCAM.Utils.Minidiator.Send("PropertiesOnShapeSelectionChanged");
    }

    /// <summary>
    /// Material name comes from the translation key "Material.SubGroups." plus the first shape's
    /// material subgroup; the prefab name is the work label. The list is copied after the add so
    /// that the binding refreshes.
    /// </summary>
    private void AddPrefab(Module.Work work)
    {
      MinimalPrefabViewModel prefabViewModel = new MinimalPrefabViewModel()
      {
        MaterialName = Tx.T(string.Format("Material.SubGroups.{0}", (object) Module.Material.GetMaterialSubgroup(this.Shapes.First<BlankShapeViewModel>().MaterialId))),
        PrefabName = work.GetWorkLabel(),
        WorkIndex = Module.GlobalV.Mp.GetWorkIndex(work)
      };
      this.Prefabs.Add(prefabViewModel);
      this.Prefabs = new List<MinimalPrefabViewModel>((IEnumerable<MinimalPrefabViewModel>) this.Prefabs);
    }

    /// <summary>
    /// Clears IsSelected on all selected shapes, then raises the selection-changed message so that
    /// dependent state refreshes.
    /// </summary>
    public void ResetShapeSelection()
    {
      this.SelectedShapes.ForEach((Action<BlankShapeViewModel>) (shape => shape.IsSelected = false));
      DentalCAM.Utils.Minidiator.Send("PropertiesOnShapeSelectionChanged");
    }

    /// <summary>
    /// Marks the prefabs whose work index belongs to one of the given works; without
    /// keepPreviousSelection all prefab marks are cleared first.
    /// </summary>
    private void SelectPrefabs(List<Module.Work> works, bool keepPreviousSelection = false)
    {
      if (!keepPreviousSelection)
        this.ResetPrefabSelection();
      List<short> shortList = works.Select<Module.Work, short>((Func<Module.Work, short>) (work => Module.GlobalV.Mp.GetWorkIndex(work))).ToList<short>();
      foreach (MinimalPrefabViewModel prefab in this.Prefabs)
      {
        if (shortList.Contains(prefab.WorkIndex))
          prefab.IsSelected = true;
      }
    }

    private void ResetPrefabSelection()
    {
      this.Prefabs.ForEach((Action<MinimalPrefabViewModel>) (prefab => prefab.IsSelected = false));
    }

    /// <summary>
    /// Clears the mark only on prefabs whose work index is in the given list; all others keep their
    /// state.
    /// </summary>
    private void DeselectPrefabs(List<Module.Work> works)
    {
      List<short> shortList = works.Select<Module.Work, short>((Func<Module.Work, short>) (work => Module.GlobalV.Mp.GetWorkIndex(work))).ToList<short>();
      foreach (MinimalPrefabViewModel prefab in this.Prefabs)
      {
        if (shortList.Contains(prefab.WorkIndex))
          prefab.IsSelected = false;
      }
    }

    /// <summary>
    /// Maps a list position back to the semantic value by comparing translated text: parallel gives
    /// 0, individual gives 1, and -1 or unrecognised text gives -1. The list and Tx.T must use the
    /// same language for the match.
    /// </summary>
    private int SetToolUsageSequence(int selectedIndex)
    {
      if (selectedIndex == -1)
        return -1;
      if (this.ToolUsageSequenceList[selectedIndex] == Tx.T("SettingsWindow.Parallel processing"))
        return 0;
      return this.ToolUsageSequenceList[selectedIndex] == Tx.T("SettingsWindow.Individual processing") ? 1 : -1;
    }

    /// <summary>
    /// Maps a semantic value (0 parallel, 1 individual) to its position in the sorted translated
    /// list. -1 means use the material's Sorting_SequenceType default; any value other than 0 or 1,
    /// or text not found in the list, gives -1.
    /// </summary>
    private int GetToolUsageSequence(short materialIndex, int sequenceIndex = -1)
    {
      if (sequenceIndex == -1)
        sequenceIndex = Convert.ToInt32(Module.Material.GetMSP(materialIndex, ParameterAddresses.HK.Set.MS.Sorting_SequenceType));
      switch (sequenceIndex)
      {
        case 0:
          return this.FindElementIndexByString(Tx.T("SettingsWindow.Parallel processing"));
        case 1:
          return this.FindElementIndexByString(Tx.T("SettingsWindow.Individual processing"));
        default:
          return -1;
      }
    }

    /// <summary>
    /// Linear search by exact text; -1 when the text is not in ToolUsageSequenceList.
    /// </summary>
    private int FindElementIndexByString(string input)
    {
      for (int index = 0; index < this.ToolUsageSequenceList.Count; ++index)
      {
        if (this.ToolUsageSequenceList[index] == input)
          return index;
      }
      return -1;
    }

    /// <summary>
    /// Sets the quality, tools and indication expanders to one shared state.
    /// </summary>
    private void UpdateExpanders(bool expanderState)
    {
      this.IsQualityExpanded = expanderState;
      this.AreToolsExpanded = expanderState;
      this.IsIndicationExpanded = expanderState;
    }

    /// <summary>
    /// Builds a notification from argument 0 (message), 1 (small message) and 2 (style, Ok when
    /// absent). A null argument set is ignored, and missing text arguments stay unset.
    /// </summary>
    public void AddNotification(GenericEventArgs parameters)
    {
      if (parameters == null)
        return;
      PropertiesAndJobDetailsViewModelBase.Notification notification = new PropertiesAndJobDetailsViewModelBase.Notification();
      string message;
      if (parameters.TryGetArg<string>(0, out message))
        notification.Message = message;
      string smallMessage;
      if (parameters.TryGetArg<string>(1, out smallMessage))
        notification.SmallMessage = smallMessage;
      MessageWindowLogic.Style? style;
      notification.Style = parameters.TryGetArg<MessageWindowLogic.Style>(2, out style) ? style.Value : MessageWindowLogic.Style.Ok;
      this.AddNotification(notification);
    }

    /// <summary>
    /// A notification whose SmallMessage equals an existing one's is dropped; since SmallMessage
    /// falls back to Message, two notifications with the same text and no small message also count
    /// as duplicates. Accepted ones get the Closed handler once and the list is copied so that the
    /// binding refreshes.
    /// </summary>
    public void AddNotification(PropertiesAndJobDetailsViewModelBase.Notification notification)
    {
      if (this.Notifications.Any<PropertiesAndJobDetailsViewModelBase.Notification>((Func<PropertiesAndJobDetailsViewModelBase.Notification, bool>) (n => n.SmallMessage == notification.SmallMessage)))
        return;
      notification.Closed += new EventHandler(this.Notification_Closed);
      this.Notifications.Add(notification);
      this.Notifications = new List<PropertiesAndJobDetailsViewModelBase.Notification>((IEnumerable<PropertiesAndJobDetailsViewModelBase.Notification>) this.Notifications);
    }

    /// <summary>
    /// Unsubscribes and removes; a notification that is not in the list leaves it unchanged, but
    /// the list is still replaced.
    /// </summary>
    public void RemoveNotification(PropertiesAndJobDetailsViewModelBase.Notification notification)
    {
      notification.Closed -= new EventHandler(this.Notification_Closed);
      this.Notifications.Remove(notification);
      this.Notifications = new List<PropertiesAndJobDetailsViewModelBase.Notification>((IEnumerable<PropertiesAndJobDetailsViewModelBase.Notification>) this.Notifications);
    }

    /// <summary>
    /// Closing a notification removes it from the panel; senders of any other type are ignored.
    /// </summary>
    private void Notification_Closed(object sender, EventArgs e)
    {
      if (!(sender is PropertiesAndJobDetailsViewModelBase.Notification notification))
        return;
      this.RemoveNotification(notification);
    }

    /// <summary>
    /// One panel message. Close, or its CloseCommand, raises Closed, and the owning view model
    /// removes it in response.
    /// </summary>
    public class Notification
    {
      private string _smallMessage;

      public event EventHandler Closed;

      public string Message { get; set; }

      public string SmallMessage
      {
        // Falls back to Message until a small message is set.
        get => this._smallMessage ?? this.Message;
        set => this._smallMessage = value;
      }

      public DelegateCommand CloseCommand { get; set; }

      public MessageWindowLogic.Style Style { get; set; } = MessageWindowLogic.Style.Ok;

      public Notification()
      {
        this.CloseCommand = new DelegateCommand((Action<object>) (_ => this.Close()));
      }

      /// <summary>
      /// Raises Closed for subscribers; with none, closing does nothing.
      /// </summary>
      public void Close()
      {
        EventHandler closed = this.Closed;
        if (closed == null)
          return;
        closed((object) this, EventArgs.Empty);
      }
    }
  }
}
