/*
 * Holds the view state of one imported mesh card: indication, cavity and drilling detection flags,
 * quality, holder type and display text. As several of these change, they are written into iP at
 * WorkConstants indices. The parameterless constructor wires the commands and registers for
 * LanguageChanged. The parameterized constructor then sets name, indication, flags, height and
 * material. UpdateProperties later fills names, material, holder text and height from iP and
 * rebuilds CompatibleHolderTypes. Selection is gated by IsCheckBoxEnabled, which needs both a set
 * indication and IsHolderTypeCompatible; selection and indication changes are broadcast through
 * Minidiator, and SaveSTLFileParameters writes the whole object as JSON to P.wpr in ImpFolderPath.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using static DentalCAM.ViewModels.Module.XML;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
    public class STLFileViewModel : STLFileViewModelBase
    {
        #region Auto-Properties

        /// <summary>
        /// Gates UpdateProperties: the name, material, holder and card fields are filled from iP
        /// only when this is true, while Height and the compatible holder types are refreshed
        /// either way.
        /// </summary>
        private bool IsSTLFileUsed { get; set; }

        #endregion

        #region Properties

        private bool _isCavityDetectionActivated;
        /// <summary>
        /// Each assignment, even of the unchanged value, also updates the chip icon and style and
        /// writes 1 or 0 into iP at Imp_IsDetectCavitiesActivated. This keeps that slot in step
        /// with the toggle command, the edit dialog and ApplyRecommendedCavityAndDrillingDetection.
        /// </summary>
        public bool IsCavityDetectionActivated
        {
            get => _isCavityDetectionActivated;
            set
            {
                _isCavityDetectionActivated = value;
                OnPropertyChanged("IsCavityDetectionActivated");
                CavityIconKind = IsCavityDetectionActivated ? "Check" : "Close";
                // Both style keys must exist in the application resources, because FindResource
                // throws when a key is missing; Application.Current must also be set when this
                // runs.
                CavityChipStyle = IsCavityDetectionActivated ? Application.Current.FindResource("chipPink") as Style : Application.Current.FindResource("chipWithBorder") as Style;
                iP[(int)WorkConstants.Imp_IsDetectCavitiesActivated] = IsCavityDetectionActivated ? 1 : 0;
            }
        }

        private bool _isDrillingDetectionActivated;

        /// <summary>
        /// Same pattern as the cavity flag: icon, chip style and the iP slot
        /// Imp_IsDetectDrillingsActivated are all updated on every assignment.
        /// </summary>
        public bool IsDrillingDetectionActivated
        {
            get => _isDrillingDetectionActivated;
            set
            {
                _isDrillingDetectionActivated = value;
                OnPropertyChanged("IsDrillingDetectionActivated");
                DrillingIconKind = IsDrillingDetectionActivated ? "Check" : "Close";
                DrillingChipStyle = IsDrillingDetectionActivated ? Application.Current.FindResource("chipPink") as Style : Application.Current.FindResource("chipWithBorder") as Style;
                iP[(int)WorkConstants.Imp_IsDetectDrillingsActivated] = IsDrillingDetectionActivated ? 1 : 0;
            }
        }

        /// <summary>
        /// Filled only by UpdateCompatibleHolderTypes, which replaces the list on each call; it
        /// stays null until that method first runs.
        /// </summary>
        public List<CAMMaterialHolderType> CompatibleHolderTypes { get; set; }

        /// <summary>
        /// The cavity, drilling and machine indication toggles are disabled only for
        /// MeshType.CaldefenOversize, which the parameterized constructor sets for the oversize
        /// material groups. These getters raise no change notification of their own when the mesh
        /// type changes.
        /// </summary>
        public bool IsToggleCavityDetectionEnabled
        {
            get
            {
                if (CurrentMeshType == MeshType.CaldefenOversize)
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsToggleDrillingDetectionEnabled
        {
            get
            {
                if (CurrentMeshType == MeshType.CaldefenOversize)
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsToggleMachineIndicationEnabled
        {
            get
            {
                if (CurrentMeshType == MeshType.CaldefenOversize)
                {
                    return false;
                }

                return true;
            }
        }

        
        private string _indicationName;
        /// <summary>
        /// Set only through UpdateIndicationName from the current IndicationId, so it follows every
        /// id change and is re-translated on LanguageChanged.
        /// </summary>
        public string IndicationName
        {
            get => _indicationName;
            protected set
            {
                _indicationName = value;
                OnPropertyChanged("IndicationName");
            }
        }

        
        private short _indicationId;
        /// <summary>
        /// The setter's order matters: it writes the iP slot first, then the name, then
        /// IsIndicationSet, whose setter sends OnIsIndicationSetChanged. Listeners therefore
        /// already see the new id and name. Only -1 marks no indication; any other value, including
        /// 0, counts as set.
        /// </summary>
        public short IndicationId
        {
            get => _indicationId;
            set
            {
                _indicationId = value;
                OnPropertyChanged("IndicationId");

                iP[(int)WorkConstants.Imp_IndicationType] = IndicationId;

                UpdateIndicationName();

                IsIndicationSet = IndicationId != -1;
            }
        }

        private bool _isIndicationSet;
        /// <summary>
        /// IsCheckBoxEnabled is also notified because it has no field of its own and is computed
        /// from this flag and IsHolderTypeCompatible. The message is sent on every assignment, even
        /// when the value does not change.
        /// </summary>
        public bool IsIndicationSet
        {
            get => _isIndicationSet;
            set
            {
                _isIndicationSet = value;
                OnPropertyChanged("IsIndicationSet");
                OnPropertyChanged("IsCheckBoxEnabled");
                Minidiator.Send("StlFileViewModel.OnIsIndicationSetChanged", this);
            }
        }

        private bool _isHolderTypeCompatible;
        /// <summary>
        /// The parameterized constructor sets this to false, so IsCheckBoxEnabled stays false and
        /// IsSelected cannot become true until a caller sets it to true.
        /// </summary>
        public bool IsHolderTypeCompatible
        {
            get => _isHolderTypeCompatible;
            set
            {
                _isHolderTypeCompatible = value;
                OnPropertyChanged("IsHolderTypeCompatible");
                OnPropertyChanged("IsCheckBoxEnabled");
            }
        }

        
        private string _cavityIconKind;
        public string CavityIconKind
        {
            get => _cavityIconKind;
            set
            {
                _cavityIconKind = value;
                OnPropertyChanged("CavityIconKind");
            }
        }

        
        private Style _cavityChipStyle;

        /// <summary>
        /// JsonIgnore keeps the WPF Style object out of the JSON written by SaveSTLFileParameters,
        /// while the icon kind strings are still serialized.
        /// </summary>
        [JsonIgnore]
        public Style CavityChipStyle
        {
            get => _cavityChipStyle;
            set
            {
                _cavityChipStyle = value;
                OnPropertyChanged("CavityChipStyle");
            }
        }

        
        private string _drillingIconKind;
        public string DrillingIconKind
        {
            get => _drillingIconKind;
            set
            {
                _drillingIconKind = value;
                OnPropertyChanged("DrillingIconKind");
            }
        }

       
        private Style _drillingChipStyle;

        [JsonIgnore]
        public Style DrillingChipStyle
        {
            get => _drillingChipStyle;
            set
            {
                _drillingChipStyle = value;
                OnPropertyChanged("DrillingChipStyle");
            }
        }

        
        /// <summary>
        /// "-" is shown until a colour is given; the parameterized constructor replaces it with the
        /// passed string.
        /// </summary>
        private string _color = "-";
        public string Color
        {
            get => _color;
            set
            {
                _color = value;
                OnPropertyChanged("Color");
            }
        }

        
        private string _imageSource;
        public string ImageSource
        {
            get => _imageSource;
            set
            {
                _imageSource = value;
                OnPropertyChanged("ImageSource");
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Selecting needs the checkbox to be enabled, which needs a set indication and a
                // compatible holder type; deselecting is always allowed. Setting the current value
                // does nothing and sends no message.
                if ((IsCheckBoxEnabled || !value) && value != _isSelected)
                {
                    _isSelected = value;
                    // The field is updated before either notification, so receivers of
                    // OnSelectionChanged already read the new IsSelected; the message goes out
                    // before PropertyChanged.
                    Minidiator.Send("StlFileViewModel.OnSelectionChanged", this);
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        
        private Brush _checkBoxBackground;

        public Brush CheckBoxBackground
        {
            get => _checkBoxBackground;
            set
            {
                _checkBoxBackground = value;
                OnPropertyChanged("CheckBoxBackground");
            }
        }

        
        private string _editButtonBackground;

        public string EditButtonBackground
        {
            get => _editButtonBackground;
            set
            {
                _editButtonBackground = value;
                OnPropertyChanged("EditButtonBackground");
            }
        }

        /// <summary>
        /// Example: with IndicationId -1, IsIndicationSet is false and this is false whatever the
        /// holder state. With id 3 and IsHolderTypeCompatible true, it is true.
        /// </summary>
        public bool IsCheckBoxEnabled => IsIndicationSet && IsHolderTypeCompatible;

        
        private Visibility _labelVisibility;

        public Visibility LabelVisibility
        {
            get => _labelVisibility;
            set
            {
                _labelVisibility = value;
                OnPropertyChanged("LabelVisibility");
            }
        }

        
        private Visibility _cavityVisibility;

        public Visibility CavityVisibility
        {
            get => _cavityVisibility;
            set
            {
                _cavityVisibility = value;
                OnPropertyChanged("CavityVisibility");
            }
        }

        
        private Visibility _drillingsVisibility;

        public Visibility DrillingsVisibility
        {
            get => _drillingsVisibility;
            set
            {
                _drillingsVisibility = value;
                OnPropertyChanged("DrillingsVisibility");
            }
        }

        
        private string _prefabManufacturer;

        public string PrefabManufacturer
        {
            get => _prefabManufacturer;
            set
            {
                _prefabManufacturer = value;
                OnPropertyChanged("PrefabManufacturer");
            }
        }

        
        private float _diameter;
        public float Diameter
        {
            get => _diameter;
            set
            {
                _diameter = value;
                OnPropertyChanged("Diameter");
            }
        }

        
        private CAMMaterialHolderType _holderType;

        public CAMMaterialHolderType HolderType
        {
            get => _holderType;
            set
            {
                _holderType = value;
                OnPropertyChanged("HolderType");

                // The translation key is built from the enum name, e.g. "Holder.DiscHolder".
                // UpdateProperties also writes HolderTypeName directly for cases that have no
                // holder type.
                HolderTypeName = Tx.T($"Holder.{HolderType}");
            }
        }

        
        private string _holderTypeName;

        public string HolderTypeName
        {
            get => _holderTypeName;
            set
            {
                _holderTypeName = value;
                OnPropertyChanged("HolderTypeName");
            }
        }

        
        private int _quality;
        public int Quality
        {
            get => _quality;
            set
            {

                // Clamped to 0..2, e.g. 5 becomes 2 and -3 becomes 0, so the switch always hits a
                // case. Every assignment rebuilds the star styles and tooltip and writes the iP
                // slot Imp_Quality.
                _quality = Math.Min(2, Math.Max(0, value));
                OnPropertyChanged("Quality");

                switch (Quality)
                {
                    case 0:
                        // Three entries, one per star button; the number of filled "Star" entries
                        // is Quality + 1.
                        QualityButtonStyles = new List<string>() { "Star", "StarOutline", "StarOutline" };
                        MachiningQualityToolTip = Tx.T("Tooltip.ManufacturingQualityFast");
                        break;

                    case 1:
                        QualityButtonStyles = new List<string>() { "Star", "Star", "StarOutline" };
                        MachiningQualityToolTip = Tx.T("Tooltip.ManufacturingQualityStandard");
                        break;

                    case 2:
                        QualityButtonStyles = new List<string>() { "Star", "Star", "Star" };
                        MachiningQualityToolTip = Tx.T("Tooltip.ManufacturingQualityOptimal");
                        break;
                }

                iP[(int)WorkConstants.Imp_Quality] = Quality;
            }
        }
        private string _machiningQualityToolTip = "";        
        public string MachiningQualityToolTip
        {
            get => _machiningQualityToolTip;
            set
            {
                // Identical text is skipped, so re-setting Quality to the same level raises no
                // tooltip notification.
                if (_machiningQualityToolTip == value)
                {
                    return;
                }
                _machiningQualityToolTip = value;
                OnPropertyChanged("MachiningQualityToolTip");
            }
        }

        private List<string> _qualityButtonStyles;
        public List<string> QualityButtonStyles
        {
            get => _qualityButtonStyles;
            protected set
            {
                _qualityButtonStyles = value;
                OnPropertyChanged("QualityButtonStyles");
            }
        }

        private Style _cardStyle;

        public Style CardStyle
        {
            get => _cardStyle;
            set
            {
                _cardStyle = value;
                OnPropertyChanged("CardStyle");
            }
        }

        #endregion

        #region Delegate Commands

        public DelegateCommand DeleteSTLButtonPressedCommand { get; private set; }

        public DelegateCommand STLSelectionEditButtonPressedCommand { get; private set; }

        public DelegateCommand QualityButtonPressedCommand { get; private set; }

        public DelegateCommand ToggleDrillingDetectionCommand { get; private set; }

        public DelegateCommand ToggleCavityDetectionCommand { get; private set; }

        public DelegateCommand CycleIndicationCommand { get; private set; }

        public DelegateCommand ApplyInitialIndicationCommand { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Runs for every instance, including through this() from the parameterized constructor.
        /// Any exception here is traced and swallowed, so construction does not throw, but the
        /// remaining steps of the block are skipped.
        /// </summary>
        public STLFileViewModel() : base(false)
        {

            try
            {
                // init delegate commands
                DeleteSTLButtonPressedCommand = new DelegateCommand(parameter => { Delete(parameter); });
                STLSelectionEditButtonPressedCommand = new DelegateCommand(parameter => { OnSTLSelectionEditButtonPressed(parameter); });
                // "as string" yields null for a non-string parameter, and OnQualityButtonPressed
                // treats null as a step to the next level.
                QualityButtonPressedCommand = new DelegateCommand(parameter => OnQualityButtonPressed(parameter as string));

                ToggleCavityDetectionCommand = new DelegateCommand(_ => IsCavityDetectionActivated = !IsCavityDetectionActivated);
                ToggleDrillingDetectionCommand = new DelegateCommand(_ => IsDrillingDetectionActivated = !IsDrillingDetectionActivated);
                CycleIndicationCommand = new DelegateCommand(_ => CycleIndication());
                ApplyInitialIndicationCommand = new DelegateCommand(_ => ApplyInitialIndication());

                // Registered once per instance; OnLanguageChanged re-translates the indication
                // name and an undefined material.
                Minidiator.Register("LanguageChanged", _ => OnLanguageChanged());

                // load image
                if (File.Exists(ApplicationInfo.UserDataPath + "\\STLimp\\PmVS.bmp"))
                {
                    ImageSource = ApplicationInfo.UserDataPath + "\\STLimp\\PmVS.bmp";
                }

                // Goes through the setter, so the star styles, the tooltip and the iP quality slot
                // all start at level 1.
                Quality = 1;

                CheckBoxBackground = Brushes.Black;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }

        }

        /// <summary>
        /// Chains to the parameterless constructor first, so commands and defaults exist before
        /// these assignments. The detection flags are taken from the arguments here, not from
        /// ApplyRecommendedCavityAndDrillingDetection.
        /// </summary>
        public STLFileViewModel(string name, short indicationId, bool isCavityDetected, bool isDrillingDetected, string color, float height, string material, bool isSTLFileUsed) : this()
        {
            Name = name;
            IndicationId = indicationId;
            IsCavityDetectionActivated = isCavityDetected;
            IsDrillingDetectionActivated = isDrillingDetected;

            // A height of 0 means none was supplied: Height and the iP slot are left alone.
            // UpdateProperties later fills Height from Imp_ZheightBLO0 for non-Prefab meshes.
            if (height != 0)
            {
                Height = height;
                iP[(int)WorkConstants.Imp_ZheightBLO0] = height;
            }

            Color = color.ToString();
            // Oversize material groups mark the mesh as CaldefenOversize and show the material as
            // undefined. CaldefenDenture is also shown as undefined but keeps its mesh type.
            if (material == MaterialGroups.IvoBaseCadOS.ToString() ||
                material == MaterialGroups.CaldefenDentOS.ToString())
            {
                Material = Tx.T("Material.Undefined");
                CurrentMeshType = MeshType.CaldefenOversize;
            } else if (material == MaterialGroups.CaldefenDenture.ToString())
            {
                Material = Tx.T("Material.Undefined");
            }
            else
            {
                Material = material;
            }
            IsSTLFileUsed = isSTLFileUsed;
            // Keeps the checkbox disabled until a caller confirms that the holder type is
            // compatible.
            IsHolderTypeCompatible = false;

            Quality = 1;
            CheckBoxBackground = Brushes.Black;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads iP for the current mesh type, so the card reflects the iP slots only as they are
        /// at the time of the call. Branches: Prefab, CaldefenOversize, and all other mesh types.
        /// </summary>
        public void UpdateProperties()
        {
            if (IsSTLFileUsed)
            {
                if (CurrentMeshType == MeshType.Prefab)
                {
                    PrefabCardVisible = Visibility.Visible;

                    EditButtonBackground = "#1A715AAE";
                    LabelVisibility = Visibility.Collapsed;
                    CavityVisibility = Visibility.Collapsed;
                    DrillingsVisibility = Visibility.Collapsed;

                    PrefabManufacturer = iP[(int)WorkConstants.Imp_PrefabManufacturer].ToString();
                    Diameter = Convert.ToSingle(iP[(int)WorkConstants.Imp_BlankSize]);

                    // Prefab cards always get indication id 3. This goes through the IndicationId
                    // setter, so the iP slot and name are updated and IsIndicationSet becomes
                    // true.
                    IndicationId = 3;

                    STLName = iP[(int)WorkConstants.Nest_UserMark].ToString();

                    // The filter is a semicolon-separated list of material ids, e.g. "12;34". A
                    // single id selects its subgroup, while several ids select the group of the
                    // first id.
                    var materialFilterArray = iP[(int)WorkConstants.Imp_MatIDfilterPrefab]?.ToString().Split(';');
                    if (materialFilterArray.Length == 1)
                    {
                        Material = Module.Material.GetMaterialSubgroup(Convert.ToInt32(materialFilterArray[0])).ToString();
                    }
                    else if (materialFilterArray.Length > 1)
                    {
                        Material = Module.Material.GetMaterialGroup(Convert.ToInt32(materialFilterArray[0])).ToString();
                    }
                    else
                    {
                        Material = Tx.T("Material.Undefined");
                    }
                    if (materialFilterArray.Length > 0)
                    {
                        //NT-Trading special case
                        if (materialFilterArray.Length > 1 && (Convert.ToInt32(materialFilterArray[0]) == 51 ||
                                                               Convert.ToInt32(materialFilterArray[1]) == 51))
                        {
                            // When either of the first two ids equals 51, a fixed holder name is
                            // shown and HolderType is left unchanged.
                            HolderTypeName = "NT Trading";
                        }
                        else
                        {
                            var holderType = Module.Material.GetMaterialHolderType(Convert.ToInt32(materialFilterArray[0]));

                            // The pattern match takes the holder only when the lookup returns a
                            // value. Otherwise the name shows as undefined while HolderType keeps
                            // whatever it held before.
                            if (holderType is CAMMaterialHolderType type)
                            {
                                HolderType = type;
                            }
                            else
                            {
                                HolderTypeName = Tx.T("Material.Undefined");
                            }
                        }
                    }
                    else
                    {
                        HolderTypeName = Tx.T("Material.Undefined");
                    }
                }
                else if (CurrentMeshType == MeshType.CaldefenOversize)
                {
                    PrefabCardVisible = Visibility.Collapsed;
                    // Keeps the text after the last backslash; with no backslash, LastIndexOf
                    // gives -1 and the whole string is kept, e.g. "dir\\case.stl" becomes
                    // "case.stl".
                    STLName = iP[(int)WorkConstants.Imp_STLFileName].ToString().Substring(iP[(int)WorkConstants.Imp_STLFileName].ToString().LastIndexOf("\\") + 1);
                    // When ".stl" appears, the last four characters are dropped; otherwise the
                    // last eight are dropped.
                    if (STLName.Contains(".stl"))
                    {
                        STLName = STLName.Substring(0, STLName.Length - 4);
                    }
                    else
                    {
                        STLName = STLName.Substring(0, STLName.Length - 8);
                    }
                    FullSTLName = STLName;
                    // Example: a 25-character name becomes "..." plus its last 18 characters, 21
                    // in all. Names of 20 characters or fewer stay whole, and FullSTLName keeps
                    // the untruncated text.
                    if (STLName.Length >= 21)
                    {
                        STLName = "..." + STLName.Substring(STLName.Length - 18, 18);
                    }
                    LabelVisibility = Visibility.Collapsed;

                    EditButtonBackground = "#1A715AAE";

                    // The suffixes are matched on FullSTLName so that truncation cannot hide them;
                    // names matching neither pattern keep their current IndicationId.
                    if (FullSTLName.Contains("-prostheticbase_cad") || FullSTLName.Contains("-denture_oversize"))
                    {
                        IndicationId = 12;
                    } else if (FullSTLName.Contains("-bridge_slm_cad") || FullSTLName.Contains("-milled_teeth_oversize"))
                    {
                        IndicationId = 1;
                    }
                }
                else
                {
                    PrefabCardVisible = Visibility.Collapsed;
                    // Regular meshes use the same last-backslash split but always drop exactly
                    // four characters.
                    STLName = iP[(int)WorkConstants.Imp_STLFileName].ToString().Substring(iP[(int)WorkConstants.Imp_STLFileName].ToString().LastIndexOf("\\") + 1);
                    STLName = STLName.Substring(0, STLName.Length - 4);
                    FullSTLName = STLName;
                    // Example: a 50-character name becomes "…" plus its last 37 characters, 38 in
                    // all. The limit here is longer than in the oversize branch.
                    if (STLName.Length > 40)
                    {
                        STLName = "…" + STLName.Substring(STLName.Length - 37);
                    }
                }
            }

            // Prefab height is always taken from the blank size and rounded to one decimal, e.g.
            // 14.26 gives 14.3, overwriting any earlier value. Other meshes fill Height only while
            // it is still 0.
            if (CurrentMeshType == MeshType.Prefab)
            {
                Height = (float)Math.Round(Convert.ToSingle(iP[(int)WorkConstants.Imp_BlankSize]), 1);
            }
            else if (Height == 0)
            {
                Height = (float)Math.Round(Convert.ToSingle(iP[(int)WorkConstants.Imp_ZheightBLO0]), 1);
            }

            // Rebuilt on every call, so the list follows the current mesh type and filter string.
            UpdateCompatibleHolderTypes();
        }

        public void UpdateCompatibleHolderTypes()
        {
            CompatibleHolderTypes = new List<CAMMaterialHolderType>();

            if (CurrentMeshType == MeshType.Prefab)
            {
                // Each id is mapped to a holder type. Ids without one are skipped, and duplicates
                // are dropped, so two ids mapping to the same holder give a single entry.
                foreach (var filter in iP[(int)WorkConstants.Imp_MatIDfilterPrefab]?.ToString().Split(';'))
                {
                    var holderType = Module.Material.GetMaterialHolderType(Convert.ToInt32(filter));
                    if (holderType.HasValue &&
                        !CompatibleHolderTypes.Any(compatibleHolderType => compatibleHolderType == holderType.Value))
                    {
                        CompatibleHolderTypes.Add(holderType.Value);
                    }
                }
            }
            else
            {
                // Non-Prefab meshes accept both disc and block holders.
                CompatibleHolderTypes.Add(CAMMaterialHolderType.DiscHolder);
                CompatibleHolderTypes.Add(CAMMaterialHolderType.BlockHolder);
            }
        }

        /// <summary>
        /// Unlike assigning IsSelected directly, this does nothing at all while the checkbox is
        /// disabled, not even deselect.
        /// </summary>
        public void ToggleSelection()
        {
            if (IsCheckBoxEnabled)
            {
                IsSelected = !IsSelected;
            }
        }

        private void OnSTLSelectionEditButtonPressed(object parameter)
        {
            try
            {
                // Null when the parameter is not a Window; it is passed on to the dialog as its
                // owner.
                var ownerWindow = parameter as Window;

                // The loading flag is cleared again on both the success path and the exception
                // path below.
                Minidiator.Send("SetIsWindowLoading", true);

                // Copied into locals because properties cannot be passed by ref; the dialog's
                // results come back through these.
                var cavityDetectionActivated = IsCavityDetectionActivated;
                var drillingDetectionActivated = IsDrillingDetectionActivated;
                var name = IndicationName;

                // Same trimming as the regular branch of UpdateProperties: text after the last
                // backslash, minus the last four characters.
                var fileName = iP[(int)WorkConstants.Imp_STLFileName].ToString().Substring(iP[(int)WorkConstants.Imp_STLFileName].ToString().LastIndexOf("\\") + 1);
                fileName = fileName.Substring(0, fileName.Length - 4);
                // The detection flags and indication name are passed by ref, and the dialog's
                // results are copied back below. The last flag is true only for mesh types other
                // than Prefab and CaldefenOversize.
                STLSelectionWindowLogic.OpenDialog(fileName, Height + "mm", Material, ImpFolderPath + "\\W.stl", ref name, ref cavityDetectionActivated, ref drillingDetectionActivated, CurrentMeshType != MeshType.Prefab && CurrentMeshType != MeshType.CaldefenOversize, ownerWindow);
                IsCavityDetectionActivated = cavityDetectionActivated;
                IsDrillingDetectionActivated = drillingDetectionActivated;
                // The name returned by the dialog is mapped back to an id. The setter then
                // rewrites the iP slot and the name and updates IsIndicationSet.
                IndicationId = FP.GetIndicationIdFromName(name);
                // A returned id of 15 is stored as 16, so the setter runs a second time with 16.
                if (IndicationId == 15)
                {
                    IndicationId = 16;
                }

                // An id of -1 gets its own background; any set indication gets the same string
                // that UpdateProperties uses.
                EditButtonBackground = IndicationId == -1 ? "#FFDAD6" : "#1A715AAE";
                
                Minidiator.Send("SetIsWindowLoading", false);
            }
            catch (Exception ex)
            {
                Minidiator.Send("SetIsWindowLoading", false);

                // Here the error is shown to the user, unlike the constructor, which only traces
                // it.
                ExceptionHandler.ShowException(ex);
            }
        }

        private void OnQualityButtonPressed(string index = null)
        {
            var quality = Quality;
            // With a null index, Quality cycles 0→1→2→0. A numeric string such as "2" sets the
            // level directly, and the setter clamps out-of-range numbers, e.g. "7" becomes 2.
            if (index == null || !int.TryParse(index, out quality))
            {
                quality = quality >= 2 ? 0 : quality + 1;
            }
            Quality = quality;
        }

        /// <summary>
        /// Writes all STL File Parameters in JSON format and saves them in the file P.wpr.
        /// </summary>
        public void SaveSTLFileParameters()
        {
            TextWriter tw = null;

            try
            {
                var fileName = ImpFolderPath + "\\P.wpr";
                // Default Newtonsoft settings serialize every public readable property that lacks
                // JsonIgnore, base class ones included. The StreamWriter's false argument
                // overwrites any existing P.wpr.
                var json = JsonConvert.SerializeObject(this);

                using (tw = new StreamWriter(fileName, false))
                {
                    tw.Write(json);
                }
            }
            // ReSharper disable once UnusedVariable
            catch (Exception exc)
            {
            }
        }

        public void ApplyRecommendedCavityAndDrillingDetection()
        {
            // Each flag becomes true only when the matching check for the current id returns 1.
            // This is called after IndicationId changes, as ApplyInitialIndication and
            // CycleIndication do, and it overrides manual toggles.
            IsCavityDetectionActivated = FP.CheckTypForPassung(IndicationId) == 1;
            IsDrillingDetectionActivated = FP.CheckTypForBohrung(IndicationId) == 1;
        }

        public void ApplyInitialIndication()
        {
            // Takes the first id from Dialog.GetIndicationIds; an empty array throws
            // IndexOutOfRangeException.
            IndicationId = Dialog.GetIndicationIds()[0];
            ApplyRecommendedCavityAndDrillingDetection();
        }

        public void CycleIndication()
        {
            // Prefab cards keep the fixed indication set in UpdateProperties and are never cycled.
            if (CurrentMeshType == MeshType.Prefab)
            {
                return;
            }

            var index = Dialog.GetIndicationIndex(IndicationId);
            var indicationIds = Dialog.GetIndicationIds();

            // Wraps at the end: with 4 ids, index 3 goes to 0 and index 1 goes to 2.
            var newIndex = index >= indicationIds.Length - 1 ? 0 : index + 1;
            IndicationId = indicationIds[newIndex];
            ApplyRecommendedCavityAndDrillingDetection();
        }

        public bool GetMachineCompatibility(string machine)
        {
            // A series index of -1 means the machine name was not resolved, so it is reported as
            // incompatible.
            var seriesIdx = OEM.Instance.GetSeriesIndex(machine);
            if (seriesIdx == -1)
            {
                return false;
            }

            switch (CurrentMeshType)
            {
                case MeshType.RegularSTL:
                    // Regular meshes need disc or block support; otherwise the break falls through
                    // to false.
                    if (EngineSets.SupportsDisc(seriesIdx) || EngineSets.SupportsBlocks(seriesIdx))
                    {
                        return true;
                    }

                    break;

                case MeshType.Prefab:
                    // A Prefab mesh is compatible when at least one filter id is usable on the
                    // series; the series index is passed as a string.
                    return (iP[(int)WorkConstants.Imp_MatIDfilterPrefab]?.ToString().Split(';')).Any(filter =>
                        Module.Material.IsMaterialUsableOnMachine(Convert.ToInt32(filter), seriesIdx.ToString()));

                // Oversize meshes are always compatible; any other mesh type not listed returns
                // false.
                case MeshType.CaldefenOversize:
                    return true;
            }

            return false;
        }

        protected void UpdateIndicationName()
        {
            // Called from the IndicationId setter and from OnLanguageChanged, so the name follows
            // both id and language.
            IndicationName = FP.GetIndicationName(IndicationId);
        }

        protected void OnLanguageChanged()
        {
            UpdateIndicationName();

            // Only the undefined-material text is re-translated; other material names stay as they
            // were set.
            if (IsMaterialUndefined)
            {
                Material = Tx.T("Material.Undefined");
            }
        }

        #endregion

        #region EventHandler

        protected void Delete(object parameter)
        {
            // Deselecting first means a selected item sends OnSelectionChanged before
            // MainSTLFileDeleted, while an unselected item sends only the deletion message. The
            // IsSelected setter always allows false.
            IsSelected = false;
            Minidiator.Send("MainSTLFileDeleted", parameter);
        }

        #endregion

    }
}
