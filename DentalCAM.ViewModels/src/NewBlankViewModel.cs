/*
 * Runs the dialog that picks a material, size, colour, layers and scaling factors, and then writes
 * a new blank folder with a BD.json description into the archive folder. The constructor registers
 * mediator handlers, so other view models reach it by message name: Define prepares the dialog,
 * OnMaterialListUpdated and AddMaterial build one list entry per material and height or block
 * size, and FilterMaterial narrows that list through a ListCollectionView. Selecting an entry runs
 * OnMaterialListSelectionChanged, which loads colours, layers and scaling defaults through
 * FGMs_Change. OnCreateBlank validates scalings and layer percentages before it creates anything
 * on disk, while OnSaveBlock runs similar checks but only closes the window. The three
 * TextBoxScaling objects raise their notifications on this view model, so the scaling array is
 * cloned and reassigned after its elements change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// Holds all dialog state in properties whose setters raise OnPropertyChanged with the
    /// property's own name, so bindings follow each assignment. Lists that the UI must see change
    /// are replaced with new instances instead of being edited in place, because List&lt;T&gt;
    /// raises no notifications of its own. The attribute turns off the ExplicitCallerInfoArgument
    /// inspection for the whole class.
    /// </summary>
    [SuppressMessage("ReSharper", "ExplicitCallerInfoArgument")]
    public class NewBlankViewModel : ViewModelBase
    {
        /// <summary>
        /// Minimal allowed scaling factor.
        /// </summary>
        protected const float MIN_SCALING_FACTOR = 0.5f;

        /// <summary>
        /// Maximal allowed scaling factor.
        /// </summary>
        protected const float MAX_SCALING_FACTOR = 1.5f;

        /// <summary>
        /// Number of textBoxes for scaling factors.
        /// </summary>
        private readonly int scalingTextBoxSize = 3;

        /// <summary>
        /// Floating point values of blank heights for filtering.
        /// </summary>
        private List<string> _blankHeightsList;

        /// <summary>
        /// Locales-agnostic size of block, e.g. "A14B15C16"
        /// </summary>
        private List<string> _blockSizeList;

        /// <summary>
        /// Permitted deviation of the sum of multilayer percentages from 100%.
        /// </summary>
        private readonly float _multiLayerSumDeviation = 0.15f;
        
        /// <summary>
        /// Number of block slots polled by GetIsAtLeastOneBlockInitialized, and the length of the
        /// flag list handed to Material.CheckOffset. Slot indices sent over the mediator run from 0
        /// to 5. The position given to the Material checks is SelectedBlockPosition + 1.
        /// </summary>
        private readonly int _maxNumberOfBlockPositions = 6;

        /// <summary>
        /// Label over the shared height/size filter. OnMaterialFilterChanged switches it between
        /// the translated disc-height text and the block-size text, so one combo box serves both
        /// shapes.
        /// </summary>
        public string BlockSizeText
        {
            get => _blockSizeText;
            set
            {
                _blockSizeText = value;
                OnPropertyChanged("BlockSizeText");
            }
        }

        /// <summary>
        /// Material and blank IDs currently in use. They feed blank generation and answer the
        /// NewBlankGetMaterialID and NewBlankGetBlankID messages. SelectedBlankID is derived from
        /// the material and the chosen dimension through Material.GetMaterialBlankID.
        /// </summary>
        public int SelectedMaterialID { get; set; }
        public int SelectedBlankID { get; set; }

        /// <summary>
        /// Used to distinguish whether DefineForm was closed because of saving or cancelling.
        /// </summary>
        public bool IsBlankSaved { get; set; }

        /// <summary>
        /// Material form to filter material list for: Disc or Block.
        /// </summary>
        public string MaterialFormFilter
        {
            // Holds the name of a ParameterAddresses.CAMMaterialShape value as text.
            // FilterMaterial and ApplyFilter compare it with that enum's ToString(), so any string
            // that is not such a name hides every material.
            get => _materialFormFilter;
            set
            {
                _materialFormFilter = value;
                OnPropertyChanged("MaterialFormFilter");
            }
        }

        /// <summary>
        /// Search text used to filter material names.
        /// </summary>
        public string MaterialSearchFilter
        {
            // Empty or whitespace turns the search off. Any other text is matched as a lower-cased
            // substring in FilterMaterial.
            get => _materialSearchFilter;
            set
            {
                _materialSearchFilter = value;
                OnPropertyChanged("MaterialSearchFilter");
            }
        }

        /// <summary>
        /// Selected material type, e.g. Zirconia.
        /// </summary>
        public string SelectedBlankType
        {
            // Filled in Define from Material.OEMMaterialName of the material ID in the
            // LastMaterial entry.
            get => _selectedBlankType;
            set
            {
                _selectedBlankType = value;
                OnPropertyChanged("SelectedBlankType");
            }
        }

        /// <summary>
        /// List of all available material groups.
        /// </summary>
        public List<MaterialGroupViewModel> MaterialGroupList
        {
            // Built once in the constructor from MaterialGroupNames. Its positions define
            // MaterialGroupSelectedIndex, which FilterMaterial maps to the material group value
            // index + 1.
            get => _materialGroupList;
            set
            {
                _materialGroupList = value;
                OnPropertyChanged("MaterialGroupList");
            }
        }

        /// <summary>
        /// UI Selected index in MaterialGroupList. Also used for filtering material list.
        /// </summary>
        public int MaterialGroupSelectedIndex
        {
            // -1 means no group filter. The clear command and OnClearFilter reset it to -1, and
            // Define sets it from the group chosen on the main tab.
            get => _materialGroupSelectedIndex;
            set
            {
                _materialGroupSelectedIndex = value;
                OnPropertyChanged("MaterialGroupSelectedIndex");
            }
        }

        /// <summary>
        /// List of all available dimensions of the selected material.
        /// </summary>
        public List<string> BlankDimensionsList
        {
            // Filled by FGMs_Change from Material.GetBlankList, and also replaced wholesale by the
            // DimensionListUpdated message. The first dimension of a fresh list becomes
            // SelectedDimension.
            get => _blankDimensionsList;
            set
            {
                _blankDimensionsList = value;
                OnPropertyChanged("BlankDimensionsList");
            }
        }

        /// <summary>
        /// Selected dimension of the material.
        /// </summary>
        public string SelectedDimension
        {
            get => _selectedDimension;
            set
            {
                _selectedDimension = value;
                OnPropertyChanged("SelectedDimension");
            }
        }

        /// <summary>
        /// List of different blank heights of the material.
        /// </summary>
        public List<string> BlankHeightList
        {
            // After OnMaterialFilterChanged this is the same list object as _blankHeightsList for
            // discs or _blockSizeList for blocks, so FilterMaterial's index lookup reads values of
            // the current shape. FGMs_Change and the HeightListUpdated message can also set it.
            get => _blankHeightList;
            set
            {
                _blankHeightList = value;
                OnPropertyChanged("BlankHeightList");
            }
        }

        /// <summary>
        /// Blank height selected.
        /// </summary>
        public string SelectedHeight
        {
            get => _selectedHeight;
            set
            {
                _selectedHeight = value;
                OnPropertyChanged("SelectedHeight");
            }
        }

        /// <summary>
        /// Highlighted index in BlankHeightList. Used for filtering.
        /// </summary>
        public int BlankHeightSelectedIndex
        {
            // -1 turns the height/size filter off. For discs the selected entry is compared with
            // BlankHeight minus its last three characters, and for blocks with BlockSize.
            get => _blankHeightSelectedIndex;
            set
            {
                _blankHeightSelectedIndex = value;
                OnPropertyChanged("BlankHeightSelectedIndex");
            }
        }

        /// <summary>
        /// List of material manufacturers.
        /// </summary>
        public List<string> ManufacturerList
        {
            // Distinct non-blank manufacturer names in sorted order, rebuilt by
            // FillManufacturersList after every full material list update.
            get => _manufacturerList;
            set
            {
                _manufacturerList = value;
                OnPropertyChanged("ManufacturerList");
            }
        }

        /// <summary>
        /// Highlighter index in ManufacturerList.
        /// </summary>
        public int ManufacturerSelectedIndex
        {
            // -1 turns the manufacturer filter off. Any other value must be a valid index into
            // ManufacturerList, because FilterMaterial indexes it directly.
            get => _manufacturerSelectedIndex;
            set
            {
                _manufacturerSelectedIndex = value;
                OnPropertyChanged("ManufacturerSelectedIndex");
            }
        }

        /// <summary>
        /// Whether only the favorites should be shown in the material list.
        /// </summary>
        public bool IsFavoriteChecked
        {
            // Saved by ApplyFilter under a disc or a block key, depending on MaterialFormFilter,
            // and restored from the matching key in Define.
            get => _isFavoriteChecked;
            set
            {
                _isFavoriteChecked = value;
                OnPropertyChanged("IsFavoriteChecked");
            }
        }

        /// <summary>
        /// Whether only the generic materials should be shown in the material list.
        /// </summary>
        public bool IsGenericChecked
        {
            get => _isGenericChecked;
            set
            {
                _isGenericChecked = value;
                OnPropertyChanged("IsGenericChecked");
            }
        }

        /// <summary>
        /// Whether only the user-defined materials should be shown in the material list.
        /// </summary>
        public bool IsUserDefinedChecked
        {
            get => _isUserDefinedChecked;
            set
            {
                _isUserDefinedChecked = value;
                OnPropertyChanged("IsUserDefinedChecked");
            }
        }

        /// <summary>
        /// Whether only the multilayer materials should be shown in the material list.
        /// </summary>
        public bool IsMultiLayerChecked
        {
            get => _isMultiLayerChecked;
            set
            {
                _isMultiLayerChecked = value;
                OnPropertyChanged("IsMultiLayerChecked");
            }
        }

        /// <summary>
        /// Whether only the materials with available sizes for blocks on grid should be shown in the material list (only for block materials).
        /// </summary>
        public bool IsAvailableSizesChecked
        {
            // Depends on MaterialViewModel.IsSizeAvailable, which is computed only by
            // CheckBlocksAvailability. Only a block key exists for it, so ApplyFilter always
            // stores it there.
            get => _isAvailableSizesChecked;
            set
            {
                _isAvailableSizesChecked = value;
                OnPropertyChanged("IsAvailableSizesChecked");
            }
        }

        /// <summary>
        /// Whether "add layer" button should be visible. It becomes visible only if material has exactly one layer and is not generic.
        /// </summary>
        public Visibility AddLayerButtonVisibility
        {
            // Written by UpdateAddLayerButtonVisibility and by OnLayerAdded. Collapsed removes the
            // button from the layout.
            get => _addLayerButtonVisibility;
            set
            {
                _addLayerButtonVisibility = value;
                OnPropertyChanged("AddLayerButtonVisibility");
            }
        }

        /// <summary>
        /// Full list of colors available for the selected material.
        /// </summary>
        public List<string> ColorList
        {
            // Replaced by FillColorList for each selected material and emptied when the selection
            // clears. Several handlers read ColorList[ColorSelectedIndex], so the index has to
            // stay inside this list.
            get => _colorList;
            set
            {
                _colorList = value;
                OnPropertyChanged("ColorList");
            }
        }

        /// <summary>
        /// Selected index in ColorList.
        /// </summary>
        public int ColorSelectedIndex
        {
            // -1 means no colour. In that case OnCreateBlank passes a null colour and
            // OnColorListSelectionChanged does not refill the layers.
            get => _colorSelectedIndex;
            set
            {
                _colorSelectedIndex = value;
                OnPropertyChanged("ColorSelectedIndex");
            }
        }

        /// <summary>
        /// Array of ViewModels of textboxes for scaling factors.
        /// </summary>
        public NewBlankViewModel.TextBoxScaling[] ScalingTextBoxProperties
        {
            // Always three entries, indexed 0, 1 and 2 for the three axes. Code that changes an
            // element assigns a Clone() of the array here, so the setter fires with a new
            // reference and bindings read the elements again.
            get => _scalingTextBoxProperties;
            set
            {
                _scalingTextBoxProperties = value;
                OnPropertyChanged("ScalingTextBoxProperties");
            }
        }

        /// <summary>
        /// Whether multi-scaling is set. If yes - user enters three scaling factors which are used for XYZ axes instead of one factor for all axes.
        /// </summary>
        public bool IsDifferentScalingChecked
        {
            // Only the DifferentScalingCheckedCommand handler copies this value into the MultiScal
            // entry of GlobalV.S. The validation and sync methods read that entry, not this
            // property.
            get => _isDifferentScalingChecked;
            set
            {
                _isDifferentScalingChecked = value;
                OnPropertyChanged("IsDifferentScalingChecked");
            }
        }

        /// <summary>
        /// Visibility of texboxes with different scalings.
        /// </summary>
        public Visibility DifferentScalingVisibility
        {
            get => _differentScalingVisibility;
            set
            {
                _differentScalingVisibility = value;
                OnPropertyChanged("DifferentScalingVisibility");
            }
        }

        /// <summary>
        /// Tooltip text with a hint about possible scaling values.
        /// </summary>
        public string ScalingInfoToolTip
        {
            // Set by FGMs_Change to either the fixed-scaling message or the allowed range,
            // depending on whether the material's factors are all close to 1.
            get => _scalingInfoToolTip;
            set
            {
                _scalingInfoToolTip = value;
                OnPropertyChanged("ScalingInfoToolTip");
            }
        }

        /// <summary>
        /// Whether the currently scaling factor(s) are inside valid range.
        /// </summary>
        public bool IsScalingFactorInRange
        {
            // Starts true. CheckIfScalingFactorsInRange writes each result here, and ClearScalings
            // and FGMs_Change set it back to true.
            get => _isScalingFactorInRange;
            set
            {
                _isScalingFactorInRange = value;
                OnPropertyChanged("IsScalingFactorInRange");
            }
        }

        /// <summary>
        /// Number of material layers.
        /// </summary>
        public string MultiLayerText
        {
            // The layer count as text, taken from Material.GetMSP with CountColourLayers, or "1"
            // when Define finds that the material does not allow multilayer.
            get => _multiLayerText;
            set
            {
                _multiLayerText = value;
                OnPropertyChanged("MultiLayerText");
            }
        }

        public Visibility MultiLayerTextVisibility
        {
            get => _multiLayerTextVisibility;
            set
            {
                _multiLayerTextVisibility = value;
                OnPropertyChanged("MultiLayerTextVisibility");
            }
        }

        /// <summary>
        /// Visibility of multilayer percentage inputs.
        /// </summary>
        public Visibility MultiLayerButtonsVisibility
        {
            // Hidden, which keeps the layout space, when Material.MatAllowMultiLayer does not
            // return 1; Visible otherwise.
            get => _multiLayerButtonsVisibility;
            set
            {
                _multiLayerButtonsVisibility = value;
                OnPropertyChanged("MultiLayerButtonsVisibility");
            }
        }

        /// <summary>
        /// LOT number of material.
        /// </summary>
        public string LotNumber
        {
            get => _lotNumber;
            set
            {
                _lotNumber = value;
                OnPropertyChanged("LotNumber");
            }
        }

        /// <summary>
        /// Additional free-form notes.
        /// </summary>
        public string Comment
        {
            get => _comment;
            set
            {
                _comment = value;
                OnPropertyChanged("Comment");
            }
        }

        /// <summary>
        /// Filtered list of materials.
        /// </summary>
        public ListCollectionView MaterialList
        {
            // Replaced with a new view whenever the underlying list is rebuilt. A new view has no
            // Filter until OnMaterialFilterChanged assigns FilterMaterial; after that, calls only
            // Refresh it.
            get => _materialList;
            set
            {
                _materialList = value;
                OnPropertyChanged("MaterialList");
            }
        }

        /// <summary>
        /// Whether material form filter can be changed.
        /// </summary>
        public bool IsMaterialFormFilterEnabled
        {
            get => _isMaterialFormFilterEnabled;
            set
            {
                _isMaterialFormFilterEnabled = value;
                OnPropertyChanged("IsMaterialFormFilterEnabled");
            }
        }

        /// <summary>
        /// Material selected in material selection list.
        /// </summary>
        public MaterialViewModel SelectedMaterial
        {
            // Null after Define and while nothing is selected. OnMaterialListSelectionChanged
            // handles null by emptying the colours and disabling save.
            get => _selectedMaterial;
            set
            {
                _selectedMaterial = value;
                OnPropertyChanged("SelectedMaterial");
            }
        }

        /// <summary>
        /// Whether "copy material" button is enabled.
        /// </summary>
        public bool IsCopyButtonEnabled
        {
            get => _isCopyButtonEnabled;
            set
            {
                _isCopyButtonEnabled = value;
                OnPropertyChanged("IsCopyButtonEnabled");
            }
        }

        public bool IsEditButtonEnabled
        {
            get => _isEditButtonEnabled;
            set
            {
                _isEditButtonEnabled = value;
                OnPropertyChanged("IsEditButtonEnabled");
            }
        }

        public bool IsDeleteButtonEnabled
        {
            get => _isDeleteButtonEnabled;
            set
            {
                _isDeleteButtonEnabled = value;
                OnPropertyChanged("IsDeleteButtonEnabled");
            }
        }

        /// <summary>
        /// Whether save button is enabled. It is false by default. Becomes true after selecting a match in material selection list.
        /// </summary>
        public bool IsSaveButtonEnabled
        {
            // Can also be set by other view models through the NewBlankUpdateIsSaveButtonEnabled
            // message, which passes a boolean.
            get => _isSaveButtonEnabled;
            set
            {
                _isSaveButtonEnabled = value;
                OnPropertyChanged("IsSaveButtonEnabled");
            }
        }

        /// <summary>
        /// Whether the sum of multilayer percentages is invalid.
        /// </summary>
        public bool IsMultilayerSumInvalid
        {
            // Set true only by CheckMultilayerCorrectness, when the sum misses 100 by more than
            // _multiLayerSumDeviation. OnMaterialListSelectionChanged clears it for each new
            // selection.
            get => _isMultilayerSumInvalid;
            set
            {
                _isMultilayerSumInvalid = value;
                OnPropertyChanged("IsMultilayerSumInvalid");
            }
        }

        /// <summary>
        /// Whether the currently scaling factor(s) are unset.
        /// </summary>
        public bool IsScalingFactorUnset
        {
            // Set true by CheckIfScalingFactorSet when a required box is blank, and reset by
            // ClearScalings.
            get => _isScalingFactorUnset;
            set
            {
                _isScalingFactorUnset = value;
                OnPropertyChanged("IsScalingFactorUnset");
            }
        }

        /// <summary>
        /// Data model for multilayer list.
        /// </summary>
        public List<MultilayerInstanceViewModel> MultiLayerList
        {
            // Null until Define creates it with one 100% layer, and FillLayers returns early while
            // it is null. Handlers edit the list in place and then assign a copy here, so the
            // binding sees a new list.
            get => _multiLayerList;
            set
            {
                _multiLayerList = value;
                OnPropertyChanged("MultiLayerList");
            }
        }

        /// <summary>
        /// List of block positions in block workflow. Used in grid.
        /// </summary>
        public List<BlockGridViewModel> BlockPositions
        {
            // One grid item per block slot, rebuilt by OnUpdateBlockPositions.
            get => _blockPositions;
            set
            {
                _blockPositions = value;
                OnPropertyChanged("BlockPositions");
            }
        }

        /// <summary>
        /// Selected block position in block workflow.
        /// </summary>
        public int SelectedBlockPosition
        {
            // Zero-based. Define stores the one-based position it receives minus one, and
            // UpdateBlockAvailability adds one back before the Material checks.
            get => _selectedBlockPosition;
            set
            {
                _selectedBlockPosition = value;
                OnPropertyChanged("SelectedBlockPosition");
            }
        }

        /// <summary>
        /// Preview of block.
        /// </summary>
        public string BlockImagePath
        {
            // Set only for block materials, from BlockPreviewModule.GenerateBlockPreview in
            // OnMaterialListSelectionChanged.
            get => _blockImagePath;
            set
            {
                _blockImagePath = value;
                OnPropertyChanged("BlockImagePath");
            }
        }

        /// <summary>
        /// Command that is called when the different scaling checkbox is toggled.
        /// </summary>
        public DelegateCommand DifferentScalingCheckedCommand { get; private set; }

        /// <summary>
        /// Command that is called when "save" button of blank creation window is pressed. Blank is being created here.
        /// </summary>
        public DelegateCommand CreateBlankCommand { get; private set; }

        /// <summary>
        /// Command that is called when material form filter is changed
        /// </summary>
        public DelegateCommand MaterialFilterChangedCommand { get; private set; }

        /// <summary>
        /// Command that is called when selection in material selection list changed. Material properties are updated in this procedure.
        /// </summary>
        public DelegateCommand MaterialListSelectionChangedCommand { get; private set; }

        /// <summary>
        /// Command that is called when a key is released in a scaling textbox.
        /// </summary>
        public DelegateCommand ScalingTextBoxKeyUpCommand { get; private set; }

        /// <summary>
        /// Command that is called when scaling textboxes are left.
        /// </summary>
        public DelegateCommand ScalingTextBoxLostFocusCommand { get; private set; }
        
        /// <summary>
        /// Command that is called when "clear filter" button is pressed.
        /// </summary>
        public DelegateCommand ClearFilterCommand { get; private set; }

        /// <summary>
        /// Command that is called when "copy" button is pressed.
        /// </summary>
        public DelegateCommand CopyBlankButtonPressedCommand { get; private set; }

        /// <summary>
        /// Command that is called when another material color is chosen.
        /// </summary>
        public DelegateCommand ColorListSelectionChangedCommand { get; private set; }

        /// <summary>
        /// Command that is called when (X) button next to material group filter is pressed.
        /// </summary>
        public DelegateCommand ClearMaterialGroupCommand { get; private set; }

        /// <summary>
        /// Command that is called when (X) button next to blank height filter is pressed.
        /// </summary>
        public DelegateCommand ClearBlankHeightCommand { get; private set; }

        /// <summary>
        /// Command that is called when (X) button next to manufacturer filter is pressed.
        /// </summary>
        public DelegateCommand ClearManufacturerNameCommand { get; private set; }

        /// <summary>
        /// Command that is called when "add layer" button is pressed.
        /// </summary>
        public DelegateCommand AddLayerCommand { get; private set; }

        /// <summary>
        /// Command that is called when "save" button is pressed in block workflow.
        /// </summary>
        public DelegateCommand SaveBlockCommand { get; private set; }

        /// <summary>
        /// Command that is called when "Only favorites" checkbox is clicked.
        /// </summary>
        public DelegateCommand FavoriteFilterCheckedCommand { get; private set; }

        /// <summary>
        /// Command that is called when "Only generic materials" checkbox is clicked.
        /// </summary>
        public DelegateCommand GenericFilterCheckedCommand { get; private set; }

        /// <summary>
        /// Command that is called when "Show only multilayer materials" checkbox is clicked.
        /// </summary>
        public DelegateCommand MultiLayerFilterCheckedCommand { get; private set; }

        /// <summary>
        /// Command that is called when "Show materials with available sizes" checkbox is clicked.
        /// </summary>
        public DelegateCommand AvailableSizesFilterCheckedCommand { get; private set; }

        private string _blockSizeText;
        private bool _isFirstInitialization;
        /// <summary>
        /// Unfiltered entries, one per material and disc height or block size. MaterialList views
        /// are built over this list or over a narrowed copy of it.
        /// </summary>
        private List<MaterialViewModel> _fullListOfMaterials;
        /// <summary>
        /// Starts in disc form, matching the disc-height label set at the end of the constructor.
        /// </summary>
        private string _materialFormFilter = ParameterAddresses.CAMMaterialShape.Disc.ToString();
        private string _materialSearchFilter;
        private string _selectedBlankType;
        private List<MaterialGroupViewModel> _materialGroupList;
        private int _materialGroupSelectedIndex;
        private List<string> _blankDimensionsList;
        private string _selectedDimension;
        private List<string> _blankHeightList;
        private string _selectedHeight;
        private int _blankHeightSelectedIndex;
        private List<string> _manufacturerList;
        private int _manufacturerSelectedIndex;
        private bool _isFavoriteChecked;
        private bool _isGenericChecked;
        private bool _isUserDefinedChecked;
        private bool _isMultiLayerChecked;
        private bool _isAvailableSizesChecked;
        private Visibility _addLayerButtonVisibility;
        private List<string> _colorList;
        private int _colorSelectedIndex;
        private NewBlankViewModel.TextBoxScaling[] _scalingTextBoxProperties;
        private bool _isDifferentScalingChecked;
        private Visibility _differentScalingVisibility;
        private string _scalingInfoToolTip;
        /// <summary>
        /// Starts true, so no range error shows before the user has typed anything.
        /// </summary>
        private bool _isScalingFactorInRange = true;
        private string _multiLayerText;
        private Visibility _multiLayerTextVisibility;
        private Visibility _multiLayerButtonsVisibility;
        private string _lotNumber;
        private string _comment;
        private ListCollectionView _materialList;
        private bool _isMaterialFormFilterEnabled;
        private MaterialViewModel _selectedMaterial;
        private bool _isCopyButtonEnabled;
        private bool _isEditButtonEnabled;
        private bool _isDeleteButtonEnabled;
        private bool _isSaveButtonEnabled;
        private bool _isMultilayerSumInvalid;
        private bool _isScalingFactorUnset;
        private List<MultilayerInstanceViewModel> _multiLayerList;
        private List<BlockGridViewModel> _blockPositions;
        private int _selectedBlockPosition;
        private string _blockImagePath;

        /// <summary>
        /// ViewModel for new blank definition window (DefineForm).
        /// </summary>
        public NewBlankViewModel()
        {
            // Creates the three scaling textbox models before anything binds. Each keeps a
            // reference to this instance, so it can raise notifications here.
            ScalingTextBoxProperties = new TextBoxScaling[scalingTextBoxSize];

            for (int i = 0; i < scalingTextBoxSize; i++)
            {
                ScalingTextBoxProperties[i] = new TextBoxScaling(this);
            }

            // Empty lists let FGMs_Change call Clear and Add without null checks, and make the
            // disc and block lists exist before OnMaterialFilterChanged points BlankHeightList at
            // them.
            BlankDimensionsList = new List<string>();
            BlankHeightList = new List<string>();
            _blankHeightsList = new List<string>();
            _blockSizeList = new List<string>();
            DifferentScalingVisibility = Visibility.Collapsed;

            // Empty strings instead of null, so BD.json receives empty LOT and note values when
            // nothing is typed.
            LotNumber = "";
            Comment = "";

            // Handlers are keyed by message name. The setter-style messages update state, and the
            // NewBlankGet* messages answer with current selection values.
            Mediator.Instance.Register("MaterialListUpdated", (parameter) => { OnMaterialListUpdated(parameter); });
            Mediator.Instance.Register("DimensionListUpdated", (parameter) => { return BlankDimensionsList = parameter as List<string>; });
            Mediator.Instance.Register("HeightListUpdated", (parameter) => { return BlankHeightList = parameter as List<string>; });
            Mediator.Instance.Register("NewBlankCallDefine", (parameter) => { Define(parameter); });
            Mediator.Instance.Register("NewBlankCallSetMaterialSet", (parameter) => { OnCallSetMaterialSet(parameter); });
            Mediator.Instance.Register("NewBlankTabMaterialAdded", (parameter) => { OnMaterialAdded(parameter); });
            Mediator.Instance.Register("NewBlankLayerDeleted", (parameter) => { OnLayerDeleted(Convert.ToInt32(parameter)); });
            Mediator.Instance.Register("NewBlankGetBlankID", (parameter) => { return SelectedBlankID; });
            Mediator.Instance.Register("NewBlankGetMaterialID", (parameter) => { return SelectedMaterialID; });
            Mediator.Instance.Register("NewBlankGetHeight", (parameter) => { return SelectedHeight; });
            // Assumes ColorSelectedIndex is a valid index into ColorList when the message arrives.
            Mediator.Instance.Register("NewBlankGetColor", (parameter) => { return ColorList[ColorSelectedIndex]; });
            Mediator.Instance.Register("NewBlankGetBlankName", (parameter) => { return SelectedDimension; });
            Mediator.Instance.Register("NewBlankGetNumberOfLayers", (parameter) => { return MultiLayerList.Count; });
            Mediator.Instance.Register("NewBlankGetLayers", (parameter) => { return MultiLayerList; });
            Mediator.Instance.Register("NewBlankCallCheckMultilayerCorrectness", (parameter) => { return CheckMultilayerCorrectness(); });
            Mediator.Instance.Register("NewBlankUpdateIsSaveButtonEnabled", (parameter) => { return IsSaveButtonEnabled = Convert.ToBoolean(parameter); });
            // Expects an object array holding a boolean (load dimensions) and a material ID, in
            // that order. Returns the created blank path or null.
            Mediator.Instance.Register("NewBlankGenerateNewBlankSilently", (parameter) => { var args = (object[]) parameter; return GenerateNewBlankSilently(Convert.ToBoolean(args[0]), Convert.ToInt32(args[1])); });
            // Returns the three texts as they stand, without parsing or formatting.
            Mediator.Instance.Register("NewBlankGetScalingFactors", (parameter) => { return new[] { ScalingTextBoxProperties[0].Text, ScalingTextBoxProperties[1].Text, ScalingTextBoxProperties[2].Text }; });
            Mediator.Instance.Register("NewBlankResetDetails", (parameter) => { ResetDetails(); });
            // The boolean decides whether the favourite and available-size checkboxes are cleared
            // as well.
            Mediator.Instance.Register("NewBlankResetFilters", (parameter) => { OnClearFilter(Convert.ToBoolean(parameter)); });

            // A second message hub, used here for blank loading and for block slot updates.
            Minidiator.Register("BlankViewModel.OnLoadedBlank", (parameter) => { BlankViewModel_LoadedBlank(parameter); });
            Minidiator.Register("UpdateBlockPositions", (parameter) => { OnUpdateBlockPositions(parameter); });

            // Each command ignores its parameter unless it carries a window, a textbox index or a
            // boolean. The three clear commands only set their index to -1.
            DifferentScalingCheckedCommand = new DelegateCommand((parameter) => { OnDifferentScalingChecked(); });
            CreateBlankCommand = new DelegateCommand((parameter) => { OnCreateBlank(window: parameter as System.Windows.Window); });
            MaterialFilterChangedCommand = new DelegateCommand((parameter) => { OnMaterialFilterChanged(); });
            MaterialListSelectionChangedCommand = new DelegateCommand((parameter) => { OnMaterialListSelectionChanged(); });
            ScalingTextBoxKeyUpCommand = new DelegateCommand((parameter) => { OnScalingTextBoxKeyUp(parameter); });
            ScalingTextBoxLostFocusCommand = new DelegateCommand((parameter) => { OnScalingTextBoxLostFocus(parameter); });
            ClearFilterCommand = new DelegateCommand((parameter) => { OnClearFilter(Convert.ToBoolean(parameter)); });
            CopyBlankButtonPressedCommand = new DelegateCommand((parameter) => { OnCopyBlankButtonPressed(parameter as Window); });
            ColorListSelectionChangedCommand = new DelegateCommand((parameter) => { OnColorListSelectionChanged(); });
            ClearMaterialGroupCommand = new DelegateCommand((parameter) => { MaterialGroupSelectedIndex = -1; });
            ClearBlankHeightCommand = new DelegateCommand((parameter) => { BlankHeightSelectedIndex = -1; });
            ClearManufacturerNameCommand = new DelegateCommand((parameter) => { ManufacturerSelectedIndex = -1; });
            AddLayerCommand = new DelegateCommand((parameter) => { OnLayerAdded(); });
            SaveBlockCommand = new DelegateCommand((parameter) => { OnSaveBlock(parameter as Window); });
            FavoriteFilterCheckedCommand = new DelegateCommand(_ => { OnFavoriteFilterChecked(); });
            GenericFilterCheckedCommand = new DelegateCommand(_ => { OnGenericFilterChecked(); });
            MultiLayerFilterCheckedCommand = new DelegateCommand(_ => { OnMultiLayerFilterChecked(); });
            AvailableSizesFilterCheckedCommand = new DelegateCommand(_ => { OnAvailableSizesFilterChecked(); });

            // The group list order follows MaterialGroupNames, and FilterMaterial relies on that
            // order.
            MaterialGroupList = MaterialGroupViewModel.MaterialGroupNames.Select(name => new MaterialGroupViewModel { Name = name }).ToList();
            // -1 on every index means no group, height or manufacturer filter and no colour, until
            // the user chooses.
            BlankHeightSelectedIndex = -1;
            ManufacturerSelectedIndex = -1;
            MaterialGroupSelectedIndex = -1;
            ColorSelectedIndex = -1;

            _fullListOfMaterials = new List<MaterialViewModel>();
            // This first view wraps an empty list and has no Filter; OnMaterialFilterChanged
            // attaches FilterMaterial the first time it runs.
            MaterialList = new ListCollectionView(_fullListOfMaterials);

            BlockSizeText = Tx.T("Blank.Height");
            _isFirstInitialization = true;

            // Copy, edit and delete stay off until OnMaterialListSelectionChanged checks the
            // selected material.
            IsCopyButtonEnabled = false;
            IsEditButtonEnabled = false;
            IsDeleteButtonEnabled = false;
        }

        /// <summary>
        /// Prepare blank definition window.
        /// </summary>
        /// <param name="parameter">Passed parameter to Define.</param>
        private void Define(object parameter)
        {
            // Expects an object array: [0] is the isProg flag, and [1] is a one-based block
            // position, read only when that flag is true.
            var parameters = (object[]) parameter;
            var isProg = Convert.ToBoolean(parameters[0]);

            if (isProg)
            {
                SelectedBlockPosition = Convert.ToInt32(parameters[1]) - 1;
            }

            // Side tab 1 is treated as the block workflow here; the STL check below uses side tab
            // 0.
            var mainSideTabIndex = Convert.ToInt32(Mediator.Instance.Send("MainGetMainSideTabSelectedIndex"));
            var blockWorkflow = mainSideTabIndex == 1;
            Dialog.FillCombo(10, blockWorkflow);
            Dialog.FillCombo(11);

            // Each dialog starts with a single layer at 100%, which CheckMultilayerCorrectness
            // accepts as it is.
            MultiLayerList = new List<MultilayerInstanceViewModel>
            {
                new MultilayerInstanceViewModel() {LayerID = 1, LayerPercentage = "100"}
            };

            // Restores the previous choice from the LastMaterial, LastBlank and LastHeight entries
            // that OnCreateBlank writes. An index of 0 or less skips the restore and keeps the
            // current values.
            var matIndex = Material.GetMaterialIndex(Convert.ToInt32(GlobalV.S[ParameterAddresses.HK.Set.LastMaterial].GetVal()));

            if (matIndex > 0)
            {
                SelectedMaterialID = Convert.ToInt32(GlobalV.S[ParameterAddresses.HK.Set.LastMaterial].GetVal());
                SelectedBlankType = Material.OEMMaterialName(Convert.ToInt32(GlobalV.S[ParameterAddresses.HK.Set.LastMaterial].GetVal()));
                SelectedBlankID = Convert.ToInt32(GlobalV.S[ParameterAddresses.HK.Set.LastBlank].GetVal());
                SelectedDimension = Material.OEMBlankName(Convert.ToInt16(GlobalV.S[ParameterAddresses.HK.Set.LastBlank].GetVal()), "", Convert.ToInt32(GlobalV.S[ParameterAddresses.HK.Set.LastMaterial].GetVal()));
                SelectedHeight = GlobalV.S[ParameterAddresses.HK.Set.LastHeight].GetVal().ToString();
                MultiLayerText = Convert.ToString(Material.GetMSP(matIndex, ParameterAddresses.HK.Set.MS.CountColourLayers));
                MultiLayerTextVisibility = Visibility.Visible;
                MultiLayerButtonsVisibility = Material.MatAllowMultiLayer(Convert.ToInt32(GlobalV.S[ParameterAddresses.HK.Set.LastMaterial].GetVal())) == 1 ? Visibility.Visible : Visibility.Hidden;

                // When multilayer is not allowed, the count text is forced to 1 regardless of the
                // stored layer count.
                if (MultiLayerButtonsVisibility == Visibility.Hidden)
                {
                    MultiLayerText = 1.ToString();
                }
            }

            // Called with updateHintOnly true, so editable scaling boxes only get hints while
            // read-only ones receive text. It also loads the dimension list of the current
            // material.
            FGMs_Change(0, true);
            _isFirstInitialization = false;
            // Clearing the selection and disabling save means an entry has to be picked before
            // saving, even when the previous material was restored.
            SelectedMaterial = null;
            IsSaveButtonEnabled = false;

            // The block path fixes the form to Block, locks the form filter and restores four
            // filter checkboxes. The disc path restores three, because available sizes has no disc
            // key.
            if (isProg)
            {
                IsMaterialFormFilterEnabled = false;
                MaterialFormFilter = ParameterAddresses.CAMMaterialShape.Block.ToString();
                BlockPreviewModule.Instance.UpdateBackgroundColor(Color.Transparent);
                IsFavoriteChecked = Convert.ToBoolean(GlobalV.S[ParameterAddresses.HK.Set.NewBlockIsFavouriteFilteringChecked].GetVal());
                IsGenericChecked = Convert.ToBoolean(GlobalV.S[ParameterAddresses.HK.Set.NewBlockIsGenericFilteringChecked].GetVal());
                IsMultiLayerChecked = Convert.ToBoolean(GlobalV.S[ParameterAddresses.HK.Set.NewBlockIsMultiLayerFilteringChecked].GetVal());
                IsAvailableSizesChecked = Convert.ToBoolean(GlobalV.S[ParameterAddresses.HK.Set.NewBlockIsAvailableSizesFilteringChecked].GetVal());
            }
            else
            {
                MaterialFormFilter = ParameterAddresses.CAMMaterialShape.Disc.ToString();
                IsFavoriteChecked = Convert.ToBoolean(GlobalV.S[ParameterAddresses.HK.Set.NewDiscIsFavouriteFilteringChecked].GetVal());
                IsGenericChecked = Convert.ToBoolean(GlobalV.S[ParameterAddresses.HK.Set.NewDiscIsGenericFilteringChecked].GetVal());
                IsMultiLayerChecked = Convert.ToBoolean(GlobalV.S[ParameterAddresses.HK.Set.NewDiscIsMultiLayerFilteringChecked].GetVal());
            }

            // First filter pass. A second pass at the end applies the group, scaling and
            // availability state set in between, and attaches FilterMaterial to any view the STL
            // check replaced.
            OnMaterialFilterChanged();

            // Preselects the group chosen on the main tab by matching its name. With no match, the
            // index keeps its previous value.
            var materialGroup = MainTabViewModel.Instance.UniformSelectedMaterialGroup;

            if (!string.IsNullOrWhiteSpace(materialGroup))
            {
                for (var i = 0; i < MaterialGroupList.Count; i++)
                {
                    if (materialGroup == MaterialGroupList[i].Name)
                    {
                        MaterialGroupSelectedIndex = i;
                        break;
                    }
                }
            }

            // Only on side tab 0, and only when the first selected STL has the oversize mesh type
            // checked here, is the view replaced by a copy of the full list narrowed by file name.
            // The normal filters still apply on top once FilterMaterial is attached.
            var stlFiles = Mediator.Instance.Send("BlankTabSelectedSTLs") as List<STLFileViewModel>;

            //filter materials for oversize files
            if (mainSideTabIndex == 0 && stlFiles != null && stlFiles.Any() && stlFiles[0].CurrentMeshType == STLFileViewModel.MeshType.CaldefenOversize)
            {
                var stlFileName = stlFiles[0].iP[ParameterAddresses.WorkConstants.Imp_STLFileName].ToString();
                var filteredListOfMaterials = new List<MaterialViewModel>(_fullListOfMaterials);
                // File names with either of the first two markers keep only materials for which
                // Material.MaterialIsIOP returns 1. The second pair of markers keeps exactly two
                // material IDs.
                if (stlFileName.Contains("-prostheticbase_cad") || stlFileName.Contains("-denture_oversize"))
                {
                    filteredListOfMaterials.RemoveAll(material => Material.MaterialIsIOP((short)material.ID) != 1);
                }
                else if (stlFileName.Contains("-bridge_slm_cad") || stlFileName.Contains("-milled_teeth_oversize"))
                {
                    filteredListOfMaterials.RemoveAll(material => material.ID != 202 && material.ID != 204); // Bridge SLM and Milled Teeth
                }
                MaterialList = new ListCollectionView(filteredListOfMaterials);
            }

            // Resets per-dialog state: not saved, single scaling, and MultiScal set to 0.
            // Executing the command then collapses the extra scaling boxes and writes the entry
            // again from the unchecked box.
            IsBlankSaved = false;
            IsDifferentScalingChecked = false;
            GlobalV.S[ParameterAddresses.HK.Set.MultiScal].SetValue(0);
            DifferentScalingCheckedCommand.Execute(null);

            // Availability has to be computed before the final filter pass, because FilterMaterial
            // reads IsSizeAvailable when the available-sizes box is checked.
            if (isProg)
            {
                CheckBlocksAvailability();
            }

            MaterialFilterChangedCommand.Execute(null);
        }

        /// <summary>
        /// Marks each block material in the full list as available or not for the selected slot.
        /// The list of six flags is reset to all true before each block material, so CheckOffset
        /// starts every material from the same state. Disc entries keep their IsSizeAvailable as it
        /// was. The engine type of machine index 0 is used for every material.
        /// </summary>
        private void CheckBlocksAvailability()
        {
            var engineType = EngineSets.GetEngineTyp(0);
            var doesBlockHaveEnoughSpace = new List<bool>(_maxNumberOfBlockPositions);

            for (var i = 0; i < _maxNumberOfBlockPositions; i++)
            {
                doesBlockHaveEnoughSpace.Add(true);
            }

            for (int i = 0; i < _fullListOfMaterials.Count; i++)
            {
                if (_fullListOfMaterials[i].Shape == ParameterAddresses.CAMMaterialShape.Block)
                {
                    for (int j = 0; j < _maxNumberOfBlockPositions; j++)
                    {
                        doesBlockHaveEnoughSpace[j] = true;
                    }

                    UpdateBlockAvailability(i, engineType, doesBlockHaveEnoughSpace);
                }
            }
        }

        /// <summary>
        /// Sets IsSizeAvailable to true only when all four Material checks pass. The checks are
        /// joined with &amp;&amp;, so once one fails the later ones are not evaluated. The position
        /// is one-based, the blank ID comes from the material ID and its block size, and the two
        /// mediator queries plus GetIsAtLeastOneBlockInitialized describe blocks already placed, so
        /// the result depends on what the grid holds.
        /// </summary>
        private void UpdateBlockAvailability(int materialListIndex, int engineType, List<bool> doesBlockHaveEnoughSpace)
        {
            var position = SelectedBlockPosition + 1;
            var materialVm = _fullListOfMaterials[materialListIndex];
            var blankID = (short)Material.GetMaterialBlankID(materialVm.ID, materialVm.BlockSize);
            var anyBlocksProgramill = Convert.ToBoolean(Mediator.Instance.Send("BlockWorkflowBlankTabViewModel.GetAreAnyBlocksProgramill"));
            var doBlocksHaveRevertedOcclusalSurface = Convert.ToBoolean(Mediator.Instance.Send("BlockWorkflowBlankTabViewModel.GetDoAnyBlocksHaveRevertedOcclusalSurface"));
            var anyBlocksInitialized = GetIsAtLeastOneBlockInitialized();

            if (Material.CheckOffset(position, materialVm.ID, blankID, engineType, true, doesBlockHaveEnoughSpace) &&
                Material.CheckForProgramillPosition(position, materialVm.ID, engineType) &&
                Material.CheckForProgramillCompatibility(materialVm.ID, anyBlocksProgramill, anyBlocksInitialized) &&
                Material.CheckForOcclusalSurfaceCompatibility(materialVm.ID, doBlocksHaveRevertedOcclusalSurface, anyBlocksInitialized))
            {
                materialVm.IsSizeAvailable = true;
            }
            else
            {
                materialVm.IsSizeAvailable = false;
            }
        }

        /// <summary>
        /// Asks the block workflow for slots 0 to 5 in turn and stops at the first slot that
        /// contains a block. The cast result is used without a null check, so every index must
        /// return a BlockSlotViewModel.
        /// </summary>
        private bool GetIsAtLeastOneBlockInitialized()
        {
            var isAtLeastOneBlockInitialized = false;

            for (var i = 0; i < _maxNumberOfBlockPositions; i++)
            {
                var blockSlot = Mediator.Instance.Send("BlockWorkflowGetBlockSlotByIndex", i) as BlockSlotViewModel;

                if (blockSlot.ContainsBlock)
                {
                    isAtLeastOneBlockInitialized = true;
                    break;
                }
            }

            return isAtLeastOneBlockInitialized;
        }

        /// <summary>
        /// True only for a non-empty string whose first character is a decimal digit. The block
        /// size sort orders by the negation, so names starting with a digit come before all others.
        /// </summary>
        private bool StartsWithDigit(string s)
        {
            return !string.IsNullOrEmpty(s) && char.IsDigit(s[0]);
        }

        /// <summary>
        /// Reloads data that depends on the current selection. Index 0 (material change) refreshes
        /// the three scaling boxes and the dimension list, index 1 (blank change) refreshes the
        /// height list, and other values change nothing. updateHintOnly matters only for index 0.
        /// </summary>
        private void FGMs_Change(short index, bool updateHintOnly)
        {
            string[] tempArray = null;

            if (index == 0) //material changed
            {
                var scalings = new float[3];
                Material.GetScalFactors(Material.GetMaterialIndex(Convert.ToInt32(SelectedMaterialID)), ref scalings[0], ref scalings[1], ref scalings[2]);
                // The factors count as fixed when all three are within 0.01 of 1. Example: 1.0,
                // 1.0 and 1.005 make the boxes read-only with those values shown, while 1.25 on
                // any axis leaves them editable.
                var shouldScaleControlBeBlocked = scalings.All(scaling => Math.Abs(scaling - 1.0f) < 0.01);

                for (var i = 0; i < scalings.Length; i++)
                {
                    ScalingTextBoxProperties[i].IsReadOnly = shouldScaleControlBeBlocked;
                    var correctlyFormattedScaling = Format.GAS(scalings[i], OEM.Instance.OEM_AnzDecScal());

                    // For editable boxes with updateHintOnly, the factor appears only as the hint
                    // "e.g. " plus its formatted value, and Text is left alone, so the user must
                    // type a value, since CheckIfScalingFactorSet rejects blank text. Read-only
                    // boxes always get the value as text.
                    if (updateHintOnly && !shouldScaleControlBeBlocked)
                    {
                        ScalingTextBoxProperties[i].Hint = "e.g. " + correctlyFormattedScaling;
                    }
                    else
                    {
                        ScalingTextBoxProperties[i].Text = correctlyFormattedScaling;
                    }
                }

                // Elements were changed in place, so a clone is assigned to make the property
                // raise a change with a new array reference.
                ScalingTextBoxProperties = ((TextBoxScaling[]) ScalingTextBoxProperties.Clone());

                if (shouldScaleControlBeBlocked)
                {
                    ScalingInfoToolTip = Tx.T("NewBlock.ScalingFactor.ToolTip.ScalingAlreadySet");
                }
                else
                {
                    // The hint shows 0.5 and MAX_SCALING_FACTOR, formatted with the OEM decimal
                    // count. These are the same bounds that CheckIfScalingFactorInRange enforces.
                    ScalingInfoToolTip = Language.GEx("NewBlock.ScalingFactor.ToolTip", Format.GAS(0.5f, OEM.Instance.OEM_AnzDecScal()), Format.GAS(MAX_SCALING_FACTOR, OEM.Instance.OEM_AnzDecScal()));
                }

                IsScalingFactorInRange = true;
            }

            if (index == 0)
            {
                // Entry 0 of the returned array is skipped, so dimensions start at index 1. With
                // one entry or none, the list and the blank ID stay unchanged. Example: a
                // three-entry result yields two dimensions and selects the first of them.
                Material.GetBlankList(Convert.ToInt32(SelectedMaterialID), ref tempArray);

                if (tempArray.Length > 1)
                {
                    SelectedBlankID = Material.GetMaterialBlankID(Convert.ToInt32(SelectedMaterialID), tempArray[1]);
                    BlankDimensionsList.Clear();

                    for (var i = 1; i < tempArray.Count(); i++)
                    {
                        BlankDimensionsList.Add(tempArray[i]);
                    }

                    // Tells the dialog about the refilled list, then assigns a copy so this
                    // property raises a change with a new reference.
                    Mediator.Instance.Send("DialogBlankDimensionsListUpdated", BlankDimensionsList);
                    BlankDimensionsList = new List<string>(BlankDimensionsList);
                    SelectedDimension = tempArray[1];
                }
            }

            if (index == 1)
            {
                // This branch runs only for index 1, which SetMaterialSet passes for a blank
                // change.
                Material.GetHList(Convert.ToInt32(SelectedMaterialID), Convert.ToInt16(SelectedBlankID), ref tempArray);

                if (tempArray.Length > 1)
                {
                    BlankHeightList.Clear();

                    for (var i = 1; i < tempArray.Count(); i++)
                    {
                        BlankHeightList.Add(tempArray[i]);
                    }

                    // Same pattern as for dimensions: skip entry 0, notify the dialog, assign a
                    // copy, and select the first height.
                    Mediator.Instance.Send("DialogBlankHeightListUpdated", BlankHeightList);
                    BlankHeightList = new List<string>(BlankHeightList);
                    SelectedHeight = tempArray[1];
                }
            }
        }

        /// <summary>
        /// Applies one value chosen by the Kennung code: 0 material ID, 1 blank ID, 2 height, 3 LOT
        /// text, 4 comment. Codes 3 and 4 return before any reload. Code 2 passes 2 to FGMs_Change,
        /// which has no branch for it, so only SelectedHeight changes.
        /// </summary>
        private void SetMaterialSet(short Kennung, int ID, string Expression)
        {
            if (Kennung == 3) //LOT
            {
                LotNumber = Expression;
                return;
            }

            if (Kennung == 4) //Comment
            {
                Comment = Expression;
                return;
            }

            switch (Kennung)
            {
                case 0:
                    SelectedMaterialID = ID;
                    break;
                case 1:
                    SelectedBlankID = ID;
                    break;
                case 2:
                    SelectedHeight = Expression;
                    break;
            }

            // The Kennung value doubles as the FGMs_Change index: 0 reloads scalings and
            // dimensions, and 1 reloads heights.
            FGMs_Change(Kennung, false);

            if (Kennung == 0)
            {
                var MultiMatAllow = (byte) 0;

                // The layer count text and the multilayer visibility refresh only on a material
                // change, and only when GlobalV.AutoCalc is 0.
                if (GlobalV.AutoCalc == 0)
                {
                    MultiLayerText = Material.GetMSP(Material.GetMaterialIndex(ID), ParameterAddresses.HK.Set.MS.CountColourLayers).ToString();
                    MultiMatAllow = Material.MatAllowMultiLayer(ID);
                    MultiLayerTextVisibility = Visibility.Visible;
                    MultiLayerButtonsVisibility = MultiMatAllow == 1 ? Visibility.Visible : Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Creates a blank without the dialog: it sets the material, takes the block shapes from
        /// the block workflow and runs OnCreateBlank with no window. With loadDimensions true,
        /// FGMs_Change(0, false) writes the default scalings into the boxes and selects the first
        /// dimension, so validation has values to check. Returns the folder path, or null if any
        /// check or the generation fails.
        /// </summary>
        private string GenerateNewBlankSilently(bool loadDimensions, int materialID)
        {
            SelectedMaterialID = materialID;
            var shapes = Mediator.Instance.Send("BlockWorkflowGetBlocks") as List<Blank.Shape>;

            if (loadDimensions)
            {
                FGMs_Change(0, false);
            }

            return OnCreateBlank(shapes);
        }

        /// <summary>
        /// Sets material set's properties.
        /// </summary>
        /// <param name="parameter">Input parameter.</param>
        private void OnCallSetMaterialSet(object parameter)
        {
            // Expects an object array of Kennung, ID and expression. The third element goes
            // through ToString, so it has to be non-null.
            var args = (object[]) parameter;
            SetMaterialSet(Convert.ToInt16(args[0]), Convert.ToInt32(args[1]), args[2].ToString());
        }

        /// <summary>
        /// Show or hide sctorings' textboxes.
        /// </summary>
        private void OnDifferentScalingChecked()
        {
            // Visibility follows the checkbox, and MultiScal is written as 1 or 0 from the
            // boolean. The other scaling methods read that entry to choose between one shared
            // factor and three separate ones.
            if (IsDifferentScalingChecked)
            {
                DifferentScalingVisibility = Visibility.Visible;
            }
            else
            {
                DifferentScalingVisibility = Visibility.Collapsed;
            }

            GlobalV.S[ParameterAddresses.HK.Set.MultiScal].SetValue(Convert.ToByte(IsDifferentScalingChecked));
        }

        /// <summary>
        /// Check if the currently set scaling factors are inside the valid range from MIN_SCALING_FACTOR to MAX_SCALING_FACTOR.
        /// </summary>
        /// <returns>True if in range, false otherwise.</returns>
        protected bool CheckIfScalingFactorsInRange()
        {
            // Any MultiScal value other than 1 checks only box 0, the single shared factor. With
            // 1, all three boxes must pass. The result is also kept in IsScalingFactorInRange for
            // the UI.
            if (!(Convert.ToDouble(GlobalV.S[ParameterAddresses.HK.Set.MultiScal].GetVal()) == 1))
            {
                IsScalingFactorInRange = CheckIfScalingFactorInRange(ScalingTextBoxProperties[0]);
            }
            else
            {
                IsScalingFactorInRange = ScalingTextBoxProperties.All(scalingProperties => CheckIfScalingFactorInRange(scalingProperties));
            }

            return IsScalingFactorInRange;
        }

        /// <summary>
        /// Check wheter the entered scaling factor (parsed as a float) is inside the valid range from MIN_SCALING_FACTOR to MAX_SCALING_FACTOR.
        /// </summary>
        /// <param name="scalingProperties">ViewModel of scaling textbox.</param>
        /// <returns>True if in range, false otherwise (including if entered text is not parseable as float).</returns>
        protected bool CheckIfScalingFactorInRange(NewBlankViewModel.TextBoxScaling scalingProperties)
        {
            float value;

            // Text passes this gate if it parses as a float under either the invariant or the
            // current culture. The value is then taken from Main.CheckKomma's result with
            // Convert.ToSingle.
            if (!(Single.TryParse(scalingProperties.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ||
                  Single.TryParse(scalingProperties.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out _)))
            {
                return false;
            }

            value = Convert.ToSingle(Main.CheckKomma(scalingProperties.Text));

            // Bounds are inclusive: 0.5 and 1.5 pass, while 0.49 and 1.51 fail. Blank text already
            // failed at the parse gate.
            if (value < MIN_SCALING_FACTOR || value > MAX_SCALING_FACTOR)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if scaling factors are close enough giving the machine operator ±0.02 tolerance.
        /// </summary>
        /// <returns>True if scaling factors are close enough, false otherwise.</returns>
        protected bool CheckIfScalingFactorsCloseEnoughTogether()
        {
            // Every pair of the three factors may differ by at most 0.02, with 0.00001 of slack
            // for float rounding. Example: 1.00, 1.02 and 1.01 give differences 0.02, 0.01 and
            // 0.01 and pass, while 1.00 with 1.03 differs by 0.03 and fails. In single-factor mode
            // with GlobalV.AutoCalc 0, CheckScalingFactors has already copied box 0 into all three
            // boxes, so this passes.
            var scalingFactors = new[]
            {
                Convert.ToDouble(Main.CheckKomma(ScalingTextBoxProperties[0].Text)),
                Convert.ToDouble(Main.CheckKomma(ScalingTextBoxProperties[1].Text)),
                Convert.ToDouble(Main.CheckKomma(ScalingTextBoxProperties[2].Text))
            };

            return (Math.Abs(scalingFactors[0] - scalingFactors[1]) - 0.02 <= 0.00001)
                   && (Math.Abs(scalingFactors[0] - scalingFactors[2]) - 0.02 <= 0.00001)
                   && (Math.Abs(scalingFactors[1] - scalingFactors[2]) - 0.02 <= 0.00001);
        }

        /// <summary>
        /// Match all possible conditions and display respective error messages for the scaling factors.
        /// </summary>
        /// <returns>True if the scaling factors pass all the checks, false otherwise.</returns>
        protected bool CheckScalingFactors()
        {
            // Blank boxes are rejected before the range check, which would otherwise report them
            // as out of range. An out-of-range value shows a dialog that includes the allowed
            // bounds.
            if (!CheckIfScalingFactorSet())
            {
                return false;
            }

            if (!CheckIfScalingFactorsInRange())
            {
                string result = "";
                MessageWindowLogic.OpenDialog(Tx.T("Material.Invalid scaling value") + '\r' + '(' + Format.GAS(MIN_SCALING_FACTOR, OEM.Instance.OEM_AnzDecScal()) + " - " + Format.GAS(MAX_SCALING_FACTOR, OEM.Instance.OEM_AnzDecScal()) + ')', MessageWindowLogic.MsgWindowTypes.OkType, ref result, true);
                return false;
            }

            // In single-factor mode with GlobalV.AutoCalc 0, the formatted value of box 0
            // overwrites all three boxes, so the shape built later gets equal X, Y and Z factors.
            if (!(Convert.ToDouble(GlobalV.S[ParameterAddresses.HK.Set.MultiScal].GetVal()) == 1))
            {
                if (GlobalV.AutoCalc == 0)
                {
                    var value = Convert.ToSingle(Main.CheckKomma(ScalingTextBoxProperties[0].Text));
                    ScalingTextBoxProperties[0].Text = Format.GAS(value, OEM.Instance.OEM_AnzDecScal());
                    ScalingTextBoxProperties[1].Text = Format.GAS(value, OEM.Instance.OEM_AnzDecScal());
                    ScalingTextBoxProperties[2].Text = Format.GAS(value, OEM.Instance.OEM_AnzDecScal());
                }
            }

            return true;
        }

        /// <summary>
        /// Generate new blank for the specified material ID.
        /// </summary>
        /// <param name="shapes">Shapes from block workflow.</param>
        /// <param name="window">Window that has to be closed after clicking on "Create" button. Null if window has already been closed.</param>
        /// <returns>Blank path.</returns>
        private string OnCreateBlank(List<Blank.Shape> shapes = null, System.Windows.Window window = null)
        {
            // Validation runs before anything touches the disk, in this order: factors set and in
            // range, factors within 0.02 of each other, then layer percentages unless the material
            // shape is Prefab. Any failure returns null and leaves the window open.
            if (!CheckScalingFactors())
            {
                return null;
            }

            if (!CheckIfScalingFactorsCloseEnoughTogether())
            {
                string result = null;
                MessageWindowLogic.OpenDialog(Tx.T("Material.Invalid scaling value"), MessageWindowLogic.MsgWindowTypes.OkType, ref result, true);
                
                return null;
            }

            if (Material.GetMaterialShape(SelectedMaterialID) != ParameterAddresses.CAMMaterialShape.Prefab && !CheckMultilayerCorrectness())
            {
                // When the block workflow panel is visible, Visible is sent to it again before
                // returning.
                if ((Visibility)Mediator.Instance.Send("BlankTabGetBlockWorkflowVisibility") == Visibility.Visible)
                {
                    Mediator.Instance.Send("BlankTabUpdateBlockWorkflowVisibility", Visibility.Visible);
                }

                return null;
            }

            // Stores this choice for the next Define, only when GlobalV.AutoCalc is 0.
            // SelectedHeight has to be numeric text here.
            if (GlobalV.AutoCalc == 0)
            {
                GlobalV.S[ParameterAddresses.HK.Set.LastMaterial].SetValue(Convert.ToDouble(SelectedMaterialID));
                GlobalV.S[ParameterAddresses.HK.Set.LastBlank].SetValue(Convert.ToDouble(SelectedBlankID));
                GlobalV.S[ParameterAddresses.HK.Set.LastHeight].SetValue(Convert.ToDouble(SelectedHeight));
            }

            // The new ID names a folder under the archive folder. A leftover folder with that name
            // is deleted together with its contents, so the new blank starts empty.
            var blankID = GenerateNewBlankID();
            var filepath = Path.Combine(GlobalV.S[ParameterAddresses.HK.Set.ArchiveFolder].GetVal().ToString(), blankID);

            if (Directory.Exists(filepath))
            {
                Directory.Delete(filepath, true);
            }

            Directory.CreateDirectory(filepath);
            string color = null;

            // The colour stays null when no colour is selected.
            if (ColorSelectedIndex != -1)
            {
                color = ColorList[ColorSelectedIndex];
            }

            List<float> multilayerPercentages = new List<float>();
            var coloredLayerCount = (byte) 1;

            // Percentages become fractions, for example "33.3" becomes 0.333, and the layer count
            // comes from the list. With shapes from the block workflow, the list stays empty and
            // the count stays 1.
            if (shapes == null || shapes.Count == 0) //only for single block
            {
                foreach (MultilayerInstanceViewModel layer in MultiLayerList)
                {
                    multilayerPercentages.Add(Convert.ToSingle(layer.LayerPercentage) / 100f);
                }

                coloredLayerCount = Convert.ToByte(MultiLayerList.Count);
            }

            // If generation fails, the folder just created is removed and null is returned before
            // BD.json is written.
            if (!Material.GenerateBlank(filepath, Convert.ToInt32(SelectedMaterialID), Convert.ToInt16(SelectedBlankID), SelectedDimension, Convert.ToSingle(SelectedHeight), color, shapes, multilayerPercentages, "Blank.stl"))
            {
                Directory.Delete(filepath);
                return null;
            }

            // is_IONJob, IsWetJob, etc. are correct only for the first block
            var isIonJob = Material.GetIsMaterialIonJob(SelectedMaterialID);
            var coolingType = Material.GetMaterialCoolingType(SelectedMaterialID);
            bool isWetJob;

            // Only the two wet cooling types mark the job as wet; every other cooling type counts
            // as dry.
            if (coolingType == ParameterAddresses.CAMCoolingType.WetMachining || coolingType == ParameterAddresses.CAMCoolingType.DefaultWet)
            {
                isWetJob = true;
            }
            else
            {
                isWetJob = false;
            }

            // For a single blank, a Shape is built from the dialog so that BD.json always carries
            // at least one shape. Color is null when there is no colour list or no selection, and
            // Scalings and ScalingsDef get the same three values from the boxes.
            if (shapes == null || shapes.Count == 0) //one block
            {
                //force generate shape
                shapes = new List<Blank.Shape>
                {
                    new Blank.Shape()
                    {
                        MaterialID = SelectedMaterialID,
                        BlankID = (short) SelectedBlankID,
                        IsIonJob = isIonJob,
                        IsWetJob = isWetJob,
                        IsMultiScaling = Convert.ToByte(GlobalV.S[ParameterAddresses.HK.Set.MultiScal].GetVal()) == 1,
                        Diameter = SelectedDimension,
                        BlankHeight = Convert.ToSingle(SelectedHeight),
                        Color = ColorList == null || ColorList.Count == 0 || ColorSelectedIndex < 0 ? null : ColorList?[ColorSelectedIndex],
                        NumberOfColoredLayers = coloredLayerCount,
                        Layers = multilayerPercentages,
                        Scalings = new List<float>()
                        {
                            Convert.ToSingle(Main.CheckKomma(ScalingTextBoxProperties[0].Text)),
                            Convert.ToSingle(Main.CheckKomma(ScalingTextBoxProperties[1].Text)), Convert.ToSingle(Main.CheckKomma(ScalingTextBoxProperties[2].Text))
                        },
                        ScalingsDef = new List<float>()
                        {
                            Convert.ToSingle(Main.CheckKomma(ScalingTextBoxProperties[0].Text)),
                            Convert.ToSingle(Main.CheckKomma(ScalingTextBoxProperties[1].Text)), Convert.ToSingle(Main.CheckKomma(ScalingTextBoxProperties[2].Text))
                        }
                    }
                };
            }

            // Writes BD.json into the new folder. The machine index is the first machine that can
            // use these shapes, as found by GetValidMachineIndex, and the engine type follows from
            // it. Discs start with remainingSpace "100%" and other shapes with "0"; the job folder
            // list starts empty and numberOfWorks at 0. Shapes are added after the initializer and
            // serialized with indentation.
            using (var writer = IOStreamHelper.CreateWriter($"{filepath}\\BD.json"))
            {
                short validMachineIndex = GetValidMachineIndex(shapes);
                short engineType = EngineSets.GetEngineTyp(validMachineIndex);

                var jsonObj = new Dictionary<string, object>
                {
                    {"id", blankID},
                    {"machineIndex", validMachineIndex},
                    {"geometryFile", Material.GetBlankGeoFile(Convert.ToInt16(SelectedBlankID))},
                    {"calculatedJobsFolders", new List<string>()},
                    {"lotNumber", LotNumber},
                    {"blankNote", Comment},
                    {"ec", 2},
                    {"engineType", engineType},
                    {"remainingSpace", Material.GetMaterialShape(SelectedMaterialID) == ParameterAddresses.CAMMaterialShape.Disc ? "100%" : "0"},
                    {"numberOfWorks", 0}
                };
                jsonObj["shapes"] = shapes;

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.Indented);

                writer.WriteLine(json);
            }

            // After the file is written, the layer count is stored back into the material's
            // CountColourLayers entry, the archive refreshes, and LOT and comment are cleared for
            // the next blank.
            Material.SetMSP(Material.GetMaterialIndex(Convert.ToInt32(SelectedMaterialID)), ParameterAddresses.HK.Set.MS.CountColourLayers, Convert.ToSingle(coloredLayerCount.ToString()));
            Minidiator.Send("BlankTabCallRefreshArchive");
            Comment = "";
            LotNumber = "";
            var currentMainMenuTab = Convert.ToInt32(Mediator.Instance.Send("MainGetMainSideTabSelectedIndex"));

            // Side tab 1 switches to the archive tab and side tab 0 to the blank tab; any other
            // tab stays where it is.
            if (currentMainMenuTab == 1)
            {
                MainTabViewModel.Instance.GoToBlankArchiveTab();
            }
            else if (currentMainMenuTab == 0)
            {
                MainTabViewModel.Instance.GoToBlankTab();
            }

            // The window is null on the silent path, which has no dialog to close.
            if (window != null)
            {
                window.Close();
            }

            // Marks the result as saved and returns the folder path, which the silent path passes
            // on to its caller.
            IsBlankSaved = true;

            return filepath;
        }

        private byte CheckScal(ref float S, short Ax, float Min, float Max)
        {
            return 1;
        }

        /// <summary>
        /// Returns a folder name for the new blank: either a timestamp, or the first free counter
        /// value with an optional date prefix. The counter candidates are checked against the
        /// existing archive subfolders through IDfree.
        /// </summary>
        private string GenerateNewBlankID()
        {
            string ID = null;
            string NewPre;
            int Cnt;
            short CntLength;

            // External UI and Z4CAM use a timestamp ID. Dots and colons become hyphens so the ID
            // works as a folder name, and "HH" is the 24-hour clock.
            if (ExternUI.Instance.ExternUI_Type() > 0 || GlobalV.IsZ4CAM == 1)
            {
                ID = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss").Replace(".", "-").Replace(":", "-");
            }
            else
            {
                Cnt = 1;

                // With DataID 1, the candidate is today's date in day.month.year form, a hyphen,
                // and the counter passed through Format.fctAddZeros with length 3. Otherwise it is
                // the counter alone, with length 0. Cnt starts at 1 in both cases.
                if (Convert.ToDouble(GlobalV.S[ParameterAddresses.HK.Set.DataID].GetVal()) == 1)
                {
                    NewPre = DateTime.Now.ToString("dd.MM.yyyy") + "-";
                    Cnt = 1;
                    CntLength = 3;
                }
                else
                {
                    NewPre = "";
                    Cnt = 1;
                    CntLength = 0;
                }

                // Counts up until IDfree reports 1. Example: with an empty prefix, if the
                // candidates for counters 1 and 2 are taken, the loop stops at 3.
                while (IDfree(NewPre + Format.fctAddZeros(Cnt.ToString(), CntLength)) != 1)
                {
                    Cnt++;
                }

                ID = NewPre + Format.fctAddZeros(Cnt.ToString(), CntLength);
            }

            return ID;
        }

        /// <summary>
        /// Returns 0 when an immediate subfolder of the archive folder has exactly the given name,
        /// and 1 otherwise. The name is the text after the last backslash of each directory path,
        /// compared case-sensitively, and the directory list is read again on every call.
        /// </summary>
        private int IDfree(string ID)
        {
            string[] TmpDir = Directory.GetDirectories(GlobalV.S[ParameterAddresses.HK.Set.ArchiveFolder].GetVal().ToString());

            for (int i = 0; i < TmpDir.Length; i++)
            {
                if (TmpDir[i].Substring(TmpDir[i].LastIndexOf("\\") + 1) == ID)
                {
                    return 0;
                }
            }

            return 1;
        }

        /// <summary>
        /// Checks whether a given material matches the material list filter.
        /// </summary>
        /// <param name="obj">MaterialViewModel to filter.</param>
        /// <returns>Whether the material matches the filters.</returns>
        private bool FilterMaterial(object obj)
        {
            // Predicate for the ListCollectionView. Each active check that fails returns false at
            // once, so an entry shows only if it passes all of them. The shape has to match
            // MaterialFormFilter by enum name.
            var material = obj as MaterialViewModel;
            var materialShape = material.Shape;

            //VARIABLE MaterialFormFilter

            if (!materialShape.ToString().Equals(MaterialFormFilter))
            {
                return false;
            }

            //VARIABLE MaterialSearchFilter

            if (!string.IsNullOrWhiteSpace(MaterialSearchFilter))
            {
                // SimplifiedName is searched with the lower-cased filter as it is, and Name after
                // lower-casing it too. A hit in either keeps the entry; for example the filter
                // "Zir" matches a Name containing "zirconia".
                var indexSimple = material.SimplifiedName.IndexOf(MaterialSearchFilter.ToLower());
                var indexRegular = material.Name.ToLower().IndexOf(MaterialSearchFilter.ToLower());

                if ((indexSimple == -1) && (indexRegular == -1))
                {
                    return false;
                }
            }

            //VARIABLE MaterialGroupSelectedIndex

            if (MaterialGroupSelectedIndex >= 0)
            {
                // Group values are one higher than list positions: index 0, "Zirconia", keeps
                // materials whose MaterialGroup converts to 1.
                if (!((int)material.MaterialGroup).Equals(MaterialGroupSelectedIndex + 1))
                {
                    return false;
                }
            }

            //VARIABLE BlankHeightSelectedIndex

            if (BlankHeightSelectedIndex >= 0)
            {
                materialShape = material.Shape;

                switch (materialShape)
                {
                    // Disc heights carry a three-character suffix that is cut off before the
                    // comparison; block sizes are compared whole. Other shapes ignore this filter.
                    case ParameterAddresses.CAMMaterialShape.Disc:
                        if (!material.BlankHeight.Substring(0, material.BlankHeight.Length - 3).Equals(BlankHeightList[BlankHeightSelectedIndex]))
                        {
                            return false;
                        }

                        break;
                    case ParameterAddresses.CAMMaterialShape.Block:
                        if (!material.BlockSize.Equals(BlankHeightList[BlankHeightSelectedIndex]))
                        {
                            return false;
                        }

                        break;
                }
            }

            //VARIABLE ManufacturerSelectedIndex

            if (ManufacturerSelectedIndex >= 0 && !(material.ManufacturerName.Equals(ManufacturerList[ManufacturerSelectedIndex])))
            {
                return false;
            }

            //VARIABLE IsFavoriteChecked

            if (IsFavoriteChecked)
            {
                // The four checkboxes each narrow the list further, and an unchecked box imposes
                // nothing.
                if (!material.IsFavouriteMaterial)
                {
                    return false;
                }
            }

            //VARIABLE IsGenericChecked

            if (IsGenericChecked)
            {
                if (!material.IsGenericMaterial)
                {
                    return false;
                }
            }

            //VARIABLE IsMultiLayerChecked

            if (IsMultiLayerChecked)
            {
                if (!material.IsMultilayerMaterial)
                {
                    return false;
                }
            }

            //VARIABLE IsAvailableSizesChecked

            if (IsAvailableSizesChecked)
            {
                if (!material.IsSizeAvailable)
                {
                    return false;
                }
            }

            return true;
        }

        private void OnMaterialFilterChanged()
        {
            // Points BlankHeightList at the disc height list or the block size list according to
            // the form, and sets the matching label. Any other form value leaves both unchanged.
            if (MaterialFormFilter == ParameterAddresses.CAMMaterialShape.Disc.ToString())
            {
                BlockSizeText = Tx.T("Blank.Height");
                BlankHeightList = _blankHeightsList;
            }
            else if (MaterialFormFilter == ParameterAddresses.CAMMaterialShape.Block.ToString())
            {
                BlockSizeText = Tx.T("Material.BlockSize");
                BlankHeightList = _blockSizeList;
            }

            // A null Filter means the view is new: assigning the predicate applies it. Otherwise
            // Refresh reruns FilterMaterial with the current filter properties.
            if (MaterialList.Filter == null)
            {
                MaterialList.Filter = FilterMaterial;
            }
            else
            {
                MaterialList.Refresh();
            }
        }

        /// <summary>
        /// Update material list.
        /// </summary>
        /// <param name="parameter">Material list in "mwDLLs.mat" format.</param>
        private void OnMaterialListUpdated(object parameter)
        {
            // Rebuilds the full list, the block size list and the disc height list from scratch.
            // Only disc and block materials are added, and a material code that is already in the
            // list is skipped, so duplicate codes add nothing.
            var materialList = parameter as List<Material.NewMaterialData>;

            _fullListOfMaterials.Clear();
            _blockSizeList.Clear();
            _blankHeightsList.Clear();

            var currentSideIndex = Convert.ToInt32(Mediator.Instance.Send("MainGetMainSideTabSelectedIndex"));

            for (int i = 0; i < materialList.Count; i++)
            {
                if (materialList[i].shape == ParameterAddresses.CAMMaterialShape.Disc || materialList[i].shape == ParameterAddresses.CAMMaterialShape.Block)
                {
                    if (!_fullListOfMaterials.Any(material => material.ID == Convert.ToInt32(materialList[i].camMaterialCode)))
                    {
                        AddMaterial(materialList[i], currentSideIndex);
                    }
                }
            }

            try
            {
                // Sorts by name, then by numeric disc height with the suffix cut off, then by
                // block size. If any height fails to convert, the exception is traced and the list
                // keeps its insertion order.
                _fullListOfMaterials = _fullListOfMaterials.OrderBy(material => material.Name).ThenBy(material => Convert.ToSingle(material.BlankHeight.Substring(0, material.BlankHeight.Length - 3))).ThenBy(material => material.BlockSize).ToList();
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }

            // Different conversion: block sizes that start with number < 10 are placed first (e.g. "8" < "A") and non-number ones are sorted the typical OrdinalIgnoreCase way.
            _blockSizeList = _blockSizeList.OrderBy(s => !StartsWithDigit(s)).ThenBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();

            // Block heights are sorted in the numerical order
            _blankHeightsList = _blankHeightsList.OrderBy(s => float.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture)).ToList();

            // Examples of the two sorts above: sizes "A14", "8" and "10" become "10", "8", "A14",
            // because names starting with a digit come first and then compare as text; heights
            // "12,5" and "10" become "10", "12,5" because the comma is read as a decimal point.
            // The new view has no Filter until OnMaterialFilterChanged runs.
            MaterialList = new ListCollectionView(_fullListOfMaterials);
            // Manufacturers are taken from the raw list, so materials of every shape contribute
            // names.
            FillManufacturersList(materialList);
        }

        /// <summary>
        /// Iterates through add colors and heights. Creates MaterialViewModel objects and fills dictionaries.
        /// </summary>
        /// <param name="material">MaterialViewModel object to add to the list.</param>
        /// <param name="currentSideIndex">Current index of the top left main menu tab.</param>
        private void AddMaterial(Material.NewMaterialData material, int currentSideIndex)
        {
            // Adds list entries for one material. Each colour contributes blocks, discs, or, when
            // it has neither, one entry with height 0. heightsToColorsMapping is reset and keyed
            // by block name or raw disc height, so each size gets one entry no matter how many
            // colours share it, and the colours are collected under that key.
            try
            {
                material.heightsToColorsMapping = new Dictionary<string, List<string>>();

                for (var i = 0; i < material.materialColours.Count; i++)
                {
                    if (material.materialColours[i].Blocks.Count > 0)
                    {
                        for (var j = 0; j < material.materialColours[i].Blocks.Count; j++)
                        {
                            // Block sizes that do not fit the machine are skipped in every
                            // workflow, while discs are checked only on side tab 0.
                            if (!Material.BlockFitsIntoMachine((short)material.materialColours[i].Blocks[j].BlockSizeCode))
                            {
                                continue;
                            }

                            if (!material.heightsToColorsMapping.ContainsKey(material.materialColours[i].Blocks[j].Name))
                            {
                                // The block height from GetBlockHeight is divided by 1000 for the
                                // entry, and the block name is recorded once in _blockSizeList for
                                // the size filter.
                                var blockHeight = Material.GetBlockHeight(material.materialColours[i].Blocks[j].BlockSizeCode);

                                _fullListOfMaterials.Add(new MaterialViewModel(material.group, material.materialManufacturer, blockHeight / 1000.0f, material.materialColours[i].Blocks[j].Name, IsFavorite(material, blockHeight, material.materialColours[i].Blocks[j].Name), material.genericMaterial, Convert.ToBoolean(material.MS.P[ParameterAddresses.HK.Set.MS.IsUserDefined]), material.shape, Convert.ToInt32(material.camMaterialCode), material.name, material.materialColours[i].Blocks[j].MaterialLayers.Count > 1));

                                material.heightsToColorsMapping[material.materialColours[i].Blocks[j].Name] = new List<string>();

                                if (!_blockSizeList.Contains(material.materialColours[i].Blocks[j].Name))
                                {
                                    _blockSizeList.Add(material.materialColours[i].Blocks[j].Name);
                                }
                            }

                            material.heightsToColorsMapping[material.materialColours[i].Blocks[j].Name].Add(material.materialColours[i].Name);
                        }
                    }
                    else if (material.materialColours[i].Discs.Count > 0)
                    {
                        for (var j = 0; j < material.materialColours[i].Discs.Count; j++)
                        {
                            if (currentSideIndex == 0 && !Material.DiscFitsIntoMachine(material.materialColours[i].Discs[j].Height / 1000.0f))
                            {
                                continue;
                            }

                            if (!material.heightsToColorsMapping.ContainsKey(material.materialColours[i].Discs[j].Height.ToString()))
                            {
                                material.heightsToColorsMapping[material.materialColours[i].Discs[j].Height.ToString()] = new List<string>();
                                string manufacturerName;

                                // Disc entries whose material code falls in either of the two
                                // ranges use the holder type name with underscores replaced by
                                // spaces. All other codes use Language.GEx(554).
                                if ((Convert.ToInt32(material.camMaterialCode) >= 338 && Convert.ToInt32(material.camMaterialCode) <= 341) || (Convert.ToInt32(material.camMaterialCode) >= 342 && Convert.ToInt32(material.camMaterialCode) <= 349))
                                {
                                    manufacturerName = material.materialHolderType.ToString().Replace("_", " ");
                                }
                                else
                                {
                                    manufacturerName = Language.GEx(554).ToString();
                                }

                                // Example: a disc Height of 14000 gives an entry height of 14 and
                                // adds "14" to _blankHeightsList. Convert.ToString uses the
                                // current culture, so 12500 may appear as "12,5", which is why the
                                // height sort replaces commas.
                                var height = material.materialColours[i].Discs[j].Height;
                                _fullListOfMaterials.Add(new MaterialViewModel(material.group, material.materialManufacturer, height / 1000.0f, manufacturerName, IsFavorite(material, height), material.genericMaterial, Convert.ToBoolean(material.MS.P[ParameterAddresses.HK.Set.MS.IsUserDefined]), material.shape, Convert.ToInt32(material.camMaterialCode), material.name, material.materialColours[i].Discs[j].MaterialLayers.Count > 1));

                                if (!_blankHeightsList.Contains(Convert.ToString(material.materialColours[i].Discs[j].Height / 1000.0f)))
                                {
                                    _blankHeightsList.Add(Convert.ToString(material.materialColours[i].Discs[j].Height / 1000.0f));
                                }
                            }

                            // Runs for every disc that fits, including heights already seen, so
                            // all colours of one height end up in a single list.
                            material.heightsToColorsMapping[material.materialColours[i].Discs[j].Height.ToString()].Add(material.materialColours[i].Name);
                        }
                    }
                    else
                    {
                        // A colour with neither blocks nor discs adds its own entry each time,
                        // with height 0 and no multilayer flag.
                        var manufacturerName = Language.GEx(599).ToString();
                        _fullListOfMaterials.Add(new MaterialViewModel(material.group, material.materialManufacturer, 0, manufacturerName, IsFavorite(material, 0), material.genericMaterial, Convert.ToBoolean(material.MS.P[ParameterAddresses.HK.Set.MS.IsUserDefined]), material.shape, Convert.ToInt32(material.camMaterialCode), material.name, false));
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the rest of this material, but entries added before it stay
                // in the list.
                ExceptionHandler.TraceException(e);
            }
        }

        /// <summary>
        /// Figures out if the material passed belongs to his manufacturer's list of favorites.
        /// </summary>
        /// <param name="material">Material that needs to be checked.</param>
        /// <param name="materialHeight">Height of the material. Dimension in which height is measured changes with material shape.</param>
        /// <param name="materialSize">Block size chosen. Should be empty for discs, but matched to favorites if provided.</param>
        /// <returns>Whether the material is a favorite.</returns>
        private bool IsFavorite(Material.NewMaterialData material, int materialHeight, string materialSize = "")
        {
            // Returns false unless the material is flagged as a favourite and has pairs. A pair
            // matches on equal height and, when a size is given, on equal dimension. Discs pass no
            // size, so only the height counts: pairs (14000, "") and a disc of height 14000 give
            // true.
            if (!material.IsFavorite || material.FavoriteHeightDimensionPairs == null)
            {
                return false;
            }

            foreach ((var height, var dimension) in material.FavoriteHeightDimensionPairs)
            {
                if (materialHeight == height && (string.IsNullOrWhiteSpace(materialSize) || materialSize == dimension))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Add material to material list and restore the filter.
        /// </summary>
        /// <param name="parameter">Material to be added (NewMaterialData).</param>
        private void OnMaterialAdded(object parameter)
        {
            // Adds one material without the duplicate check or the sort of a full update, then
            // rebuilds the view. The new entries follow the existing ones, and the filter attaches
            // on the next filter change.
            var currentSideIndex = Convert.ToInt32(Mediator.Instance.Send("MainGetMainSideTabSelectedIndex"));
            AddMaterial(parameter as Material.NewMaterialData, currentSideIndex);
            MaterialList = new ListCollectionView(_fullListOfMaterials);
        }

        /// <summary>
        /// Sort material manufacturers by name.
        /// </summary>
        /// <param name="materialList"></param>
        private void FillManufacturersList( List<Material.NewMaterialData> materialList )
        {
            // Collects distinct non-blank manufacturer names from every material in the raw list
            // and sorts them with the default string comparison. Assigning a copy to the property
            // raises the change.
            var sortableList = new List<string>();

            for ( int i = 0; i < materialList.Count; i++ )
            {
                if ( !string.IsNullOrWhiteSpace(materialList[i].materialManufacturer) && !sortableList.Contains (materialList[i].materialManufacturer) )
                {
                    sortableList.Add ( materialList[i].materialManufacturer );
                }
            }

            sortableList.Sort ();
            ManufacturerList = new List<string> ( sortableList );
        }

        private void FillColorList()
        {
            string materialDimension;

            // Discs turn the displayed height back into its stored form: the suffix is cut and the
            // number multiplied by 1000, so "14" gives "14000", the same form AddMaterial uses as
            // a disc key. Blocks use BlockSize directly.
            if (SelectedMaterial.Shape == ParameterAddresses.CAMMaterialShape.Disc)
            {
                materialDimension = (Convert.ToSingle(SelectedMaterial.BlankHeight.Substring(0, SelectedMaterial.BlankHeight.Length - 3)) * 1000.0f).ToString();
            }
            else
            {
                materialDimension = SelectedMaterial.BlockSize;
            }

            ColorList = Material.GetMaterialColorNamesForHeight(SelectedMaterial.ID, materialDimension);
        }

        /// <summary>
        /// Updated selected material.
        /// </summary>
        private void OnMaterialListSelectionChanged()
        {
            // With no selection, the colours are emptied and save is disabled; nothing else is
            // reset.
            if (SelectedMaterial == null)
            {
                ColorList = new List<string>();
                IsSaveButtonEnabled = false;
                return;
            }

            // Colours load first, because FillLayers and the block preview read ColorList[0] after
            // ColorSelectedIndex is set to 0, so the material needs at least one colour. Scalings
            // are cleared before FGMs_Change, so editable boxes end up empty with a hint while
            // fixed ones are filled.
            FillColorList();
            SelectedMaterialID = SelectedMaterial.ID;
            // The height is stored without its three-character suffix, in the numeric form that
            // OnCreateBlank converts.
            SelectedHeight = SelectedMaterial.BlankHeight.Substring(0, SelectedMaterial.BlankHeight.Length - 3);

            ClearScalings();
            FGMs_Change(0, true);
            // SelectedDimension comes from the entry's BlockSize and replaces the first dimension
            // selected by FGMs_Change. The blank ID is then derived from it.
            SelectedDimension = SelectedMaterial.BlockSize;
            SelectedBlankID = Material.GetMaterialBlankID(SelectedMaterialID, SelectedDimension);
            ColorSelectedIndex = 0;
            IsSaveButtonEnabled = true;

            // Copy is enabled only for generic discs, and edit and delete only for user-defined
            // materials. All three are reset to false first.
            IsCopyButtonEnabled = false;
            IsEditButtonEnabled = false;
            IsDeleteButtonEnabled = false;

            if (SelectedMaterial.IsGenericMaterial && SelectedMaterial.Shape == ParameterAddresses.CAMMaterialShape.Disc)
            {
                IsCopyButtonEnabled = true;
            }

            if (SelectedMaterial.IsUserDefinedMaterial)
            {
                IsEditButtonEnabled = true;
                IsDeleteButtonEnabled = true;
            }

            FillLayers();
            LoadBlock();
            IsMultilayerSumInvalid = false;

            // Only block materials get a preview image; for discs BlockImagePath keeps its
            // previous value.
            if (Material.GetMaterialShape(SelectedMaterialID) == ParameterAddresses.CAMMaterialShape.Block)
            {
                BlockImagePath = BlockPreviewModule.Instance.GenerateBlockPreview(SelectedMaterialID, (short)SelectedBlankID, (float)Convert.ToDouble(SelectedHeight), ColorList[ColorSelectedIndex], SelectedDimension, true);
            }
        }

        /// <summary>
        /// Clear scalings text inputs.
        /// </summary>
        private void ClearScalings()
        {
            // Empties all three boxes and clears both error flags, so a new selection starts
            // without old errors.
            for (var i = 0; i < scalingTextBoxSize; i++)
            {
                ScalingTextBoxProperties[i].Text = "";
            }

            IsScalingFactorUnset = false;
            IsScalingFactorInRange = true;
        }

        /// <summary>
        /// Determine if the "add layer" button should be visible for current material.
        /// </summary>
        /// <param name="layers">Layers of the currently choosen material.</param>
        /// <param name="materialID">ID of the currently selected material.</param>
        /// <returns>True if "add layer" button should be invisible.</returns>
        private bool UpdateAddLayerButtonVisibility(List<(int, float)> layers, int materialID)
        {
            // Layers can be added only for a generic material with a single layer whose subgroup
            // is Translucent, Opaque, PMMA or Composites; every other case collapses the button.
            // The returned flag is true when the button is hidden, and FillLayers uses it to lock
            // percentages and hide the remove buttons.
            var isAddLayerButtonInvisible = false;

            if (layers.Count > 1 || !Material.IsMaterialGeneric(materialID))
            {
                isAddLayerButtonInvisible = true;
            }
            else
            {
                var subGroup = Material.GetMaterialSubgroup(materialID);

                if (subGroup != ParameterAddresses.CAMMaterialSubgroup.Translucent && subGroup != ParameterAddresses.CAMMaterialSubgroup.Opaque && subGroup != ParameterAddresses.CAMMaterialSubgroup.PMMA && subGroup != ParameterAddresses.CAMMaterialSubgroup.Composites)
                {
                    isAddLayerButtonInvisible = true;
                }
            }

            AddLayerButtonVisibility = isAddLayerButtonInvisible ? Visibility.Collapsed : Visibility.Visible;

            return isAddLayerButtonInvisible;
        }

        /// <summary>
        /// Fill layers.
        /// </summary>
        private void FillLayers()
        {
            // Does nothing until Define has created the list. Otherwise the list is refilled in
            // place from Material.GetMaterialLayers for the selected entry and colour, and each
            // fraction becomes a percentage string, so 0.5 gives "50".
            if (MultiLayerList == null)
            {
                return;
            }

            MultiLayerList.Clear();
            var layers = Material.GetMaterialLayers(SelectedMaterial.ID, SelectedMaterial.BlankHeight, SelectedMaterial.BlockSize, ColorList[ColorSelectedIndex]);
            var isAddLayerButtonInvisible = UpdateAddLayerButtonVisibility(layers, SelectedMaterial.ID);

            for (var i = 0; i < layers.Count; i++)
            {
                if (i == layers.Count - 1)
                {
                    MultiLayerList.Add(new MultilayerInstanceViewModel()
                    {
                        LayerID = layers[i].Item1, LayerPercentage = (layers[i].Item2 * 100.0f).ToString(), RemoveLayerButtonVisibility = isAddLayerButtonInvisible ? Visibility.Collapsed : Visibility.Visible, IsLayerPercentageReadOnly = isAddLayerButtonInvisible
                    });
                }
                else
                {
                    MultiLayerList.Add(new MultilayerInstanceViewModel()
                    {
                        LayerID = layers[i].Item1, LayerPercentage = (layers[i].Item2 * 100.0f).ToString(), RemoveLayerButtonVisibility = isAddLayerButtonInvisible ? Visibility.Collapsed : Visibility.Visible, IsLayerPercentageReadOnly = isAddLayerButtonInvisible
                    });
                }
            }

            // Assigns a copy so the binding sees a new list after the in-place refill.
            MultiLayerList = new List<MultilayerInstanceViewModel>(MultiLayerList);
        }

        /// <summary>
        /// Validate user input in scaling textboxes and synchronize all scaling values if needed (x, y, z values will be the same if multi-factor scaling option is not chosen).
        /// </summary>
        /// <param name="parameter">Index of the changed textbox.</param>
        private void OnScalingTextBoxKeyUp(object parameter)
        {
            // The parameter is the textbox index, 0 to 2, as passed by the view.
            var index = Convert.ToInt32(parameter);
            OnScalingChange(index);
        }

        /// <summary>
        /// Validate user input in scaling textboxes and synchronize all scaling values if needed (x, y, z values will be the same if multi-factor scaling option is not chosen).
        /// </summary>
        /// <param name="parameter">Index of the changed textbox.</param>
        private void OnScalingTextBoxLostFocus(object parameter)
        {
            OnScalingChange(Convert.ToInt32(parameter));
        }

        /// <summary>
        /// Validate user input in scaling textboxes and synchronize all scaling values if needed (x, y, z values will be the same if multi-factor scaling option is not chosen).
        /// </summary>
        /// <param name="scalingIndex">Index of the changed textbox.</param>
        private void OnScalingChange(int scalingIndex)
        {
            // Blank or unparseable text is left as typed, with no error shown here. Validation of
            // such text happens on save.
            if (string.IsNullOrWhiteSpace(ScalingTextBoxProperties[scalingIndex].Text) ||
                !(Single.TryParse(ScalingTextBoxProperties[scalingIndex].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ||
                  Single.TryParse(ScalingTextBoxProperties[scalingIndex].Text, NumberStyles.Float, CultureInfo.CurrentCulture, out _)))
            {
                return;
            }

            var value = Convert.ToSingle(Main.CheckKomma(ScalingTextBoxProperties[scalingIndex].Text));
            // Rewrites the edited box with the value formatted to the OEM decimal count.
            ScalingTextBoxProperties[scalingIndex].Text = Format.GAS(value, OEM.Instance.OEM_AnzDecScal());

            // With MultiScal 0, the one factor is mirrored into all three boxes. Example: typing
            // 1.1 in box 0 writes the formatted 1.1 into boxes 0, 1 and 2.
            if (Convert.ToDouble(GlobalV.S[ParameterAddresses.HK.Set.MultiScal].GetVal()) == 0)
            {
                ScalingTextBoxProperties[0].Text = Format.GAS(value, OEM.Instance.OEM_AnzDecScal());
                ScalingTextBoxProperties[1].Text = Format.GAS(value, OEM.Instance.OEM_AnzDecScal());
                ScalingTextBoxProperties[2].Text = Format.GAS(value, OEM.Instance.OEM_AnzDecScal());
            }

            // Elements were changed in place, so a clone is assigned to make the property raise a
            // change.
            ScalingTextBoxProperties = (NewBlankViewModel.TextBoxScaling[]) ScalingTextBoxProperties.Clone();
            return;
        }

        /// <summary>
        /// Clear all material filters and UI checkboxes.
        /// </summary>
        private void OnClearFilter(bool clearCheckBoxes)
        {
            // Favourites and available sizes are cleared only on request, while the other filters
            // always reset. BlankHeightList is set to a new empty list, and the filter command
            // then points it back at the disc or block list and refreshes the view.
            if (clearCheckBoxes)
            {
                IsFavoriteChecked = false;
                IsAvailableSizesChecked = false;
            }

            IsGenericChecked = false;
            IsUserDefinedChecked = false;
            IsMultiLayerChecked = false;
            MaterialGroupSelectedIndex = -1;
            BlankHeightSelectedIndex = -1;
            ManufacturerSelectedIndex = -1;
            MaterialSearchFilter = "";
            BlankHeightList = new List<string>();
            MaterialFilterChangedCommand.Execute(null);
        }

        /// <summary>
        /// Needs a selected material and a valid colour index. The window passed in is closed
        /// directly, so it must not be null.
        /// </summary>
        private void OnCopyBlankButtonPressed(Window window)
        {
            // The copy target receives shape, group, ID and the selected color through the
            // mediator, then its panel is shown in place of the dialog.
            Mediator.Instance.Send("MaterialFormUpdated", SelectedMaterial.Shape);
            Mediator.Instance.Send("MaterialGroupUpdated", SelectedMaterial.MaterialGroup);
            Mediator.Instance.Send("MaterialIDUpdated", SelectedMaterial.ID);
            Mediator.Instance.Send("ColorUpdated", ColorList[ColorSelectedIndex]);
            MainTabViewModel.Instance.ActivePanel = MainTabViewModel.Panels.CopyBlank;
            window.Close();
        }

        /// <summary>
        /// Fires when a new layer gets deleted.
        /// </summary>
        /// <param name="layerIndex">Index of the newly deleted layer.</param>
        private void OnLayerDeleted(int layerIndex)
        {
            // The last remaining layer cannot be removed. LayerIDs after the deleted index move
            // down by one so they stay consecutive from 1. Example: deleting index 0 of three
            // layers at "33.3" renumbers the others to 1 and 2 and rebalances both to "50".
            if (MultiLayerList.Count == 1)
            {
                return;
            }

            for (var i = layerIndex + 1; i < MultiLayerList.Count; i++)
            {
                MultiLayerList[i].LayerID--;
            }

            MultiLayerList.RemoveAt(layerIndex);
            var layerPercentage = "0";
            // The material's own layers decide whether adding is allowed again, not the edited
            // list.
            var layers = Material.GetMaterialLayers(SelectedMaterial.ID, SelectedMaterial.BlankHeight, SelectedMaterial.BlockSize, ColorList[ColorSelectedIndex]);
            UpdateAddLayerButtonVisibility(layers, SelectedMaterial.ID);
            UpdateMultilayerPercentages(MultiLayerList.Count, ref layerPercentage);

            MultiLayerList = new List<MultilayerInstanceViewModel>(MultiLayerList);
        }

        /// <summary>
        /// Fires when a new layer gets added.
        /// </summary>
        private void OnLayerAdded()
        {
            // Rebalances the existing layers for the count after the add, and the new layer gets
            // the same share. If the existing percentages differ, nothing is rebalanced and the
            // new layer starts at "0", which CheckMultilayerCorrectness rejects until it is
            // edited.
            var layerPercentage = "0";
            UpdateMultilayerPercentages(MultiLayerList.Count + 1, ref layerPercentage);
            // The count is read before the Add below, so the button collapses on the add that
            // takes the list from nine layers to ten.
            var maxLayers = MultiLayerList.Count == 9;
            AddLayerButtonVisibility = maxLayers ? Visibility.Collapsed : Visibility.Visible;
            // LayerID is also computed before the Add, one past the current count: with two layers
            // the new one gets ID 3.
            MultiLayerList.Add(new MultilayerInstanceViewModel() {LayerID = MultiLayerList.Count + 1, LayerPercentage = layerPercentage});
            MultiLayerList = new List<MultilayerInstanceViewModel>(MultiLayerList);
        }

        /// <summary>
        /// Update all layer percentage inputs if they are equal among each other.
        /// </summary>
        /// <param name="futureLayerCount">Amount of layers that will be in the future.</param>
        /// <param name="layerPercentage">Future layer percentage.</param>
        private void UpdateMultilayerPercentages(float futureLayerCount, ref string layerPercentage)
        {
            // Redistributes 100 evenly, rounded to one decimal, only when every current layer has
            // the same text. Example: going from two layers of "50" to three, 100 / 3 rounds to
            // 33.3, every layer gets "33.3", and the sum 99.9 is within the 0.15 deviation.
            // Equality is a string comparison, so "50" and "50.0" count as different.
            var allLayerPercentagesAreEqual = true;
            var firstLayerPercentage = MultiLayerList[0].LayerPercentage;

            //compare equality of all existing layer percentages with the firt one
            for (var i = 1; i < MultiLayerList.Count; i++)
            {
                if (firstLayerPercentage != MultiLayerList[i].LayerPercentage)
                {
                    allLayerPercentagesAreEqual = false;
                    break;
                }
            }

            if (allLayerPercentagesAreEqual)
            {
                layerPercentage = Math.Round((100.0f / futureLayerCount), 1).ToString();

                for (var j = 0; j < MultiLayerList.Count; j++)
                {
                    MultiLayerList[j].LayerPercentage = layerPercentage;
                }
            }
        }

        private void LoadBlock()
        {
        }

        /// <summary>
        /// Checks whether multilayer percentages are valid.
        /// </summary>
        private bool CheckMultilayerCorrectness()
        {
            // A layer at 0 or below shows an error dialog and fails at once. Otherwise the sum has
            // to be within 0.15 of 100. Example: 33.3 three times sums to 99.9 and passes, while
            // 40, 40 and 19 sum to 99 and fail, setting IsMultilayerSumInvalid without a dialog.
            float percentageSum = 0;

            foreach (MultilayerInstanceViewModel instanceLayer in MultiLayerList)
            {
                var layerPercentage = Convert.ToSingle(instanceLayer.LayerPercentage);

                if (layerPercentage <= 0)
                {
                    string result = "";
                    MessageWindowLogic.OpenDialog(Tx.T("InvalidMultilayerPercentageValue"), MessageWindowLogic.MsgWindowTypes.ErrorWarningType, ref result, true);

                    return false;
                }

                percentageSum += layerPercentage;
            }

            if (Math.Abs(percentageSum - 100.0f) > _multiLayerSumDeviation)
            {
                IsMultilayerSumInvalid = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Event for OnColorListSelectionChanged, which sets layers opacity depended onthe color selected.
        /// </summary>
        private void OnColorListSelectionChanged()
        {
            // Layers depend on the colour, so they are reloaded for each real colour choice; -1
            // skips the reload.
            if (ColorSelectedIndex != -1)
            {
                FillLayers();
            }
        }

        /// <summary>
        /// Restores the material's default scalings as editable text, unchecks multi-scaling,
        /// selects the first colour and reloads its layers. Unlike FGMs_Change, it always writes
        /// text and never locks the boxes.
        /// </summary>
        private void ResetDetails()
        {
            var scalings = new float[3];
            Material.GetScalFactors(Material.GetMaterialIndex(Convert.ToInt32(SelectedMaterialID)), ref scalings[0], ref scalings[1], ref scalings[2]);

            for (var i = 0; i <= 2; i++)
            {
                ScalingTextBoxProperties[i].Text = Format.GAS(scalings[i], OEM.Instance.OEM_AnzDecScal());
                ScalingTextBoxProperties[i].IsReadOnly = false;
            }

            ScalingTextBoxProperties = (NewBlankViewModel.TextBoxScaling[]) ScalingTextBoxProperties.Clone();
            IsDifferentScalingChecked = false;
            ColorSelectedIndex = 0;
            FillLayers();
        }

        /// <summary>
        /// With MultiScal 1 every box needs text; otherwise only box 0 does. A blank box sets
        /// IsScalingFactorUnset and fails, and ClearScalings is where that flag goes back to false.
        /// </summary>
        private bool CheckIfScalingFactorSet()
        {
            if (Convert.ToByte(GlobalV.S[ParameterAddresses.HK.Set.MultiScal].GetVal()) == 1)
            {
                foreach (var scalingTextBox in ScalingTextBoxProperties)
                {
                    if (string.IsNullOrWhiteSpace(scalingTextBox.Text))
                    {
                        IsScalingFactorUnset = true;
                        return false;
                    }
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(ScalingTextBoxProperties[0].Text))
                {
                    IsScalingFactorUnset = true;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks if all input data is correct and closes the define form after that.
        /// </summary>
        private void OnSaveBlock(System.Windows.Window window)
        {
            // Block workflow save: the same checks as OnCreateBlank, except that layer percentages
            // come first and are checked for every shape. On success it only marks the result
            // saved and closes the window. Nothing is written here, and the selection stays
            // readable through the NewBlankGet messages.
            if (!CheckMultilayerCorrectness() || !CheckScalingFactors())
            {
                return;
            }

            if (!CheckIfScalingFactorsCloseEnoughTogether())
            {
                string result = null;
                MessageWindowLogic.OpenDialog(Tx.T("Material.Invalid scaling value"), MessageWindowLogic.MsgWindowTypes.OkType, ref result, true);

                return;
            }

            IsBlankSaved = true;
            window.Close();
        }

        /// <summary>
        /// Remove filters when a new blank is loaded.
        /// </summary>
        /// <param name="parameter"></param>
        protected void BlankViewModel_LoadedBlank(object parameter)
        {
            // Only a true parameter clears filters, and it does so with false, so the favourite
            // and available-size checkboxes keep their state.
            var isProgramillParameter = Convert.ToBoolean(parameter);

            if (isProgramillParameter)
            {
                OnClearFilter(false);
            }
        }

        protected void OnUpdateBlockPositions(object parameter)
        {
            // Builds one grid item per slot in array order. Available slots show their position
            // number; the others show "0" and are Hidden, which keeps their grid cell.
            var blockSlots = parameter as BlockSlotViewModel[];
            BlockPositions = new List<BlockGridViewModel>();

            foreach (var blockSlot in blockSlots)
            {
                var blockViewModel = new BlockGridViewModel();

                if (blockSlot.IsAvailable)
                {
                    blockViewModel.BlockText = blockSlot.Position.ToString();
                    blockViewModel.GridVisible = Visibility.Visible;
                }
                else
                {
                    blockViewModel.BlockText = "0";
                    blockViewModel.GridVisible = Visibility.Hidden;
                }

                BlockPositions.Add(blockViewModel);
            }

            // Raised again because the setter fired while the new list was still empty, and
            // List<T> does not announce the Adds.
            OnPropertyChanged("BlockPositions");
        }

        /// <summary>
        /// Tries machines in a fixed order and returns the first whose
        /// EngineSets.BlankUsableOnMachine accepts the shapes: first the index in the Series entry,
        /// then each available machine type, then each machine type in the licensing list. Returns
        /// -1 when none fits, and OnCreateBlank writes that value to BD.json as it is.
        /// </summary>
        protected static short GetValidMachineIndex(IEnumerable<Blank.Shape> shapes)
        {
            short validMachineIndex = Convert.ToInt16(GlobalV.S[ParameterAddresses.HK.Set.Series].GetVal());
            bool isBlankUsable = EngineSets.BlankUsableOnMachine(shapes, validMachineIndex);

            if (isBlankUsable)
            {
                return validMachineIndex;
            }

            foreach (string availableMachineName in MainTabViewModel.Instance.LicensingViewModel.AvailableMachineTypeList)
            {
                var machineIndex = OEM.Instance.GetSeriesIndex(availableMachineName);
                bool isLoadedBlankUsable = EngineSets.BlankUsableOnMachine(shapes, machineIndex);

                if (isLoadedBlankUsable)
                {
                    return machineIndex;
                }
            }


            foreach (string machineTypeName in MainTabViewModel.Instance.LicensingViewModel.MachineTypeList)
            {
                var machineIndex = OEM.Instance.GetSeriesIndex(machineTypeName);
                bool isLoadedBlankUsable = EngineSets.BlankUsableOnMachine(shapes, machineIndex);

                if (isLoadedBlankUsable)
                {
                    return machineIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Saves whether only favorites are shown in the material list to the registry.
        /// </summary>
        private void OnFavoriteFilterChecked()
        {
            ApplyFilter(ParameterAddresses.HK.Set.NewBlockIsFavouriteFilteringChecked, IsFavoriteChecked, ParameterAddresses.HK.Set.NewDiscIsFavouriteFilteringChecked);
        }

        /// <summary>
        /// Saves whether only genereic materials are shown in the material list to the registry.
        /// </summary>
        private void OnGenericFilterChecked()
        {
            ApplyFilter(ParameterAddresses.HK.Set.NewBlockIsGenericFilteringChecked, IsGenericChecked, ParameterAddresses.HK.Set.NewDiscIsGenericFilteringChecked);
        }

        /// <summary>
        /// Saves whether only multilayer materials are shown in the material list to the registry.
        /// </summary>
        private void OnMultiLayerFilterChecked()
        {
            ApplyFilter(ParameterAddresses.HK.Set.NewBlockIsMultiLayerFilteringChecked, IsMultiLayerChecked, ParameterAddresses.HK.Set.NewDiscIsMultiLayerFilteringChecked);
        }

        /// <summary>
        /// Saves whether only materials with available sizes are shown in the material list to the registry.
        /// </summary>
        private void OnAvailableSizesFilterChecked()
        {
            // Passes no disc key, so ApplyFilter always stores this state under the block key.
            ApplyFilter(ParameterAddresses.HK.Set.NewBlockIsAvailableSizesFilteringChecked, IsAvailableSizesChecked);
        }

        /// <summary>
        /// Stores the filter checkbox state and reapplies the material filter.
        /// </summary>
        /// <param name="blockKey">Registry key for block workflow filter state.</param>
        /// <param name="isChecked">Whether a checkbox has been checked.</param>
        /// <param name="discKey">Registry key for disc workflow filter state (the normal UI workflow).</param>
        private void ApplyFilter(int blockKey, bool isChecked, int? discKey = null)
        {
            // The disc key is used only when one is given and the form filter is Disc; otherwise
            // the block key is used. The stored byte is 1 or 0, and the list is refiltered right
            // away.
            var filterKey = discKey != null && MaterialFormFilter == ParameterAddresses.CAMMaterialShape.Disc.ToString() ? discKey.Value : blockKey;
            GlobalV.S[filterKey].SetValue(Convert.ToByte(isChecked));
            MaterialFilterChangedCommand.Execute(null);
        }

        /// <summary>
        /// Class describing scaling textbox.
        /// </summary>
        public class TextBoxScaling
        {
            /// <summary>
            /// Notifications for Text and Hint are raised on the owning view model under the names
            /// "Text" and "Hint", not on this object. Changes to an element therefore reach the
            /// view through reassigning the cloned array.
            /// </summary>
            private NewBlankViewModel _viewModel;
            private string _text;
            private string _hint;

            /// <summary>
            /// The owner must not be null, since the Text and Hint setters call into it.
            /// </summary>
            public TextBoxScaling(NewBlankViewModel viewModel)
            {
                _viewModel = viewModel;
            }

            /// <summary>
            /// Start of the selection rectangle.
            /// </summary>
            public int SelectionStart { get; set; }

            /// <summary>
            /// Formatted user input.
            /// </summary>
            public string Text
            {
                get => _text;
                set
                {
                    _text = value;
                    _viewModel.OnPropertyChanged("Text");
                }
            }

            /// <summary>
            /// Shadow hint when the text input is empty.
            /// </summary>
            public string Hint
            {
                get => _hint;
                set
                {
                    _hint = value;
                    _viewModel.OnPropertyChanged("Hint");
                }
            }

            /// <summary>
            /// Length of the selection rectangle.
            /// </summary>
            public int SelectionLength { get; set; }

            /// <summary>
            /// Whether the text in textbox can be edited.
            /// </summary>
            public bool IsReadOnly { get; set; }
        }

        /// <summary>
        /// Entry of the material group filter. Name is the fixed key and the display text is looked
        /// up by translation. The static helpers give each name its position in MaterialGroupNames
        /// for ordering.
        /// </summary>
        public class MaterialGroupViewModel
        {
            /// <summary>
            /// This order defines both the filter positions and the sort positions. FilterMaterial
            /// expects a MaterialGroup value to equal its position + 1.
            /// </summary>
            public static readonly string[] MaterialGroupNames = {"Zirconia", "Metal", "Plastics", "Composites", "Ceramics", "Others"};

            /// <summary>
            /// Prepares a list of material group names for sorting material list with them.
            /// </summary>
            private static void BuildSortOrder()
            {
                // Maps each name to its array position, so "Metal" maps to 1. A duplicate name in
                // the array would make Add throw.
                _sortOrder = new Dictionary<string, int>();

                for (var i = 0; i < MaterialGroupNames.Length; i++)
                {
                    _sortOrder.Add(MaterialGroupNames[i], i);
                }
            }

            /// <summary>
            /// Using the list of group names built by BuildSortOrder() will return a sorting index of the group.
            /// </summary>
            /// <param name="groupName">Group of the material.</param>
            /// <returns>Material group name sorting index.</returns>
            public static int GetSortPosition(string groupName)
            {
                // The map is built on first use. Unknown names return 9999, which places them
                // after all known groups: "Ceramics" gives 4, and an unlisted name gives 9999.
                if (_sortOrder == null)
                {
                    BuildSortOrder();
                }

                if (_sortOrder.TryGetValue(groupName, out int result))
                {
                    return result;
                }

                return 9999;
            }

            /// <summary>
            /// Stays null until GetSortPosition first needs it.
            /// </summary>
            private static Dictionary<string, int> _sortOrder = null;

            public string Name { get; set; }

            /// <summary>
            /// The translation key is "Material.Groups." followed by Name, for example
            /// "Material.Groups.Metal".
            /// </summary>
            public string DisplayName => Tx.T("Material.Groups." + Name);

            /// <summary>
            /// Returns DisplayName, so a combo box without an item template shows the translated
            /// group text.
            /// </summary>
            public override string ToString()
            {
                return DisplayName;
            }
        }
    }
}
