/*
 * Backs a WPF view of the blanks stored in an archive folder, used either as the full archive view
 * or as the blank tab that offers only compatible blanks, depending on ViewKind. RefreshArchive
 * scans the archive directory into AllBlanks. RefreshView then rebuilds AllBlanks and the machine-
 * and holder-compatible UsableBlanks as new view models. OnBlankArchiveFilterChanged runs
 * ApplyFilter over AllBlanks to set each blank's visibility from the filter properties. Sort key
 * and direction are stored per view kind in the GlobalV settings and applied through the
 * comparison chosen by GetComparison. Outside code drives the instance through string messages
 * registered on Minidiator in the constructor, and lists are replaced rather than edited so each
 * change raises PropertyChanged.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Unclassified.TxLib;
using System.Management;
using static DentalCAM.ViewModels.Module.Material;
using static DentalCAM.ViewModels.Module.Blank;
using static DentalCAM.ViewModels.STLFileViewModelBase;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace DentalCAM.ViewModels
{
    public class BlankTabViewModel : ViewModelBase
    {
        /// <summary>
        /// One row of the material filter list: a subgroup name with its group as Category.
        /// CategorySortPosition orders the groups, and ToString returns Name, which is what a
        /// control shows when it displays the object as text.
        /// </summary>
        public class MaterialEntry
        {
            public string Category { get; set; }
            public int CategorySortPosition { get; set; }
            public string Name { get; set; }
            public bool IsCategoryUsed { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Windows natural string comparison: runs of digits compare as numbers, so "B2" sorts
        /// before "B10", where an ordinal comparison would put "B10" first. It orders archive
        /// folders in RefreshArchive and blank IDs in the ID and remaining-space comparisons.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string x, string y);

        /// <summary>
        /// Fallback order that LoadSortOrder uses when the stored setting is -1: newest
        /// modification first.
        /// </summary>
        private const SortKey DEFAULT_SORT_KEY = SortKey.ModificationDate;
        private const SortDirection DEFAULT_SORT_DIRECTION = SortDirection.Descending;

        /// <summary>
        /// Height comparison mode, flipped by OnFilterButtonStatusChanged(0): 0 keeps blanks at
        /// least as tall as HeightFilter, 1 keeps blanks at most that tall.
        /// </summary>
        private int _heightButtonStatus;
        /// <summary>
        /// Set once OnBlankTabFillMaterialList has filled Materials. The LanguageChanged handler
        /// clears it so the list is rebuilt with new translations.
        /// </summary>
        private bool _isMaterialListInitialized;
        /// <summary>
        /// When no group header is selected, chooses in ApplyFilter between substring matching on
        /// the material name (true) and exact, case-insensitive matching on the translated subgroup
        /// name (false).
        /// </summary>
        private bool _isMaterialFilterMaterialName;
        /// <summary>
        /// True when the material filter refers to a whole group; ApplyFilter then compares the
        /// blank's translated group name with MaterialFilterSelectedItem.Name.
        /// </summary>
        private bool _isMaterialGroupHeaderSelected;
        /// <summary>
        /// Archive folder seen by the previous RefreshArchive call. When it differs, including on
        /// the first call where it is still null, every listed blank is dropped and the folder is
        /// read afresh.
        /// </summary>
        private string _oldArchiveDirectory;


        /// <summary>
        /// Selects the role of an instance: the full archive view, or the blank tab that lists only
        /// blanks usable on the current machine and holder.
        /// </summary>
        public enum ViewKinds {
            BlankArchive,
            BlankTab
        }

        /// <summary>
        /// Changing the kind reloads, through LoadSortOrder, the sort key and direction stored for
        /// that kind.
        /// </summary>
        public ViewKinds ViewKind { get { return _viewKind; }
            set { _viewKind = value; OnPropertyChanged(); OnViewKindChanged(); }
        }

        private bool _isActiveView;

        /// <summary>
        /// Becoming active attaches the timer tick, fills the material list and re-scans the
        /// archive; becoming inactive detaches the tick (see OnIsActiveViewChanged). Many
        /// Minidiator handlers do nothing unless this is true.
        /// </summary>
        public bool IsActiveView { get { return _isActiveView; } set { _isActiveView = value; OnPropertyChanged(); OnIsActiveViewChanged(); } }

        private ViewKinds _viewKind;
        private List<BlankViewModel> _allBlanks;
        private List<BlankViewModel> _usableBlanks;
        /// <summary>
        /// Re-scans the archive every second while its Tick handler is attached, that is, while
        /// IsActiveView is true. The constructor starts it only when GlobalV.AutoCalc is 0.
        /// </summary>
        private DispatcherTimer blankUpdateTimer;
        /// <summary>
        /// Every valid blank in the archive folder, in the current sort order. The list is replaced
        /// as a whole rather than edited in place, so each change raises PropertyChanged for bound
        /// views.
        /// </summary>
        public List<BlankViewModel> AllBlanks {
            get { return _allBlanks; }
            private set { _allBlanks = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// On the blank tab, the blanks that passed RefreshView's machine, holder and shape checks.
        /// Their BlankVisibility carries the ApplyFilter result, so hidden entries stay in the list
        /// and can reappear after a later filter change.
        /// </summary>
        public List<BlankViewModel> UsableBlanks
        {
            get { return _usableBlanks; }
            private set { _usableBlanks = value; OnPropertyChanged(); }
        }


        public STLFileViewModel SelectedSTL { get; set; }

        private string _materialFilterText;
        /// <summary>
        /// Setting a different value re-runs the filter at once; setting the same value does
        /// nothing.
        /// </summary>
        public string MaterialFilterText
        {
            get { return _materialFilterText; }
            set
            {
                if (_materialFilterText == value)
                    return;

                _materialFilterText = value;
                OnPropertyChanged();

                OnBlankArchiveFilterChanged();

            }
        }

        private String _heightFilter;
        /// <summary>
        /// Unlike MaterialFilterText, this and the following text filters only store the value.
        /// ApplyFilter reads them on the next OnBlankArchiveFilterChanged call, for example one
        /// made through BlankArchiveFilterChangedCommand.
        /// </summary>
        public String HeightFilter
        {
            get { return _heightFilter; }
            set
            {
                _heightFilter = value;
                OnPropertyChanged();
            }
        }

        private String _lotNumberFilter;
        public String LotNumberFilter
        {
            get { return _lotNumberFilter; }
            set
            {
                _lotNumberFilter = value;
                OnPropertyChanged();
            }
        }

        private String _blankNoteFilter;
        public String BlankNoteFilter
        {
            get { return _blankNoteFilter; }
            set
            {
                _blankNoteFilter = value;
                OnPropertyChanged();
            }
        }

        private String _colorFilter;
        public String ColorFilter
        {
            get { return _colorFilter; }
            set
            {
                _colorFilter = value;
                OnPropertyChanged();
            }
        }

        private String _numberOfColoredLayersFilter;
        public String NumberOfColoredLayersFilter
        {
            get { return _numberOfColoredLayersFilter; }
            set
            {
                _numberOfColoredLayersFilter = value;
                OnPropertyChanged();
            }
        }

        private String _remainingSpaceFilter;
        public String RemainingSpaceFilter
        {
            get { return _remainingSpaceFilter; }
            set
            {
                _remainingSpaceFilter = value;
                OnPropertyChanged();
            }
        }

        private String _blankIDFilter;
        public String BlankIDFilter
        {
            get { return _blankIDFilter; }
            set
            {
                _blankIDFilter = value;
                OnPropertyChanged();
            }
        }

        private string _creationDateFilter;
        public String CreationDateFilter
        {
            get { return _creationDateFilter; }
            set
            {
                _creationDateFilter = value;
                OnPropertyChanged();
            }
        }

        private string _machineTypeFilter;
        /// <summary>
        /// A series name, looked up in ApplyFilter. A change also refreshes
        /// IsMachineTypeFilterNotEmpty and re-runs the filter.
        /// </summary>
        public String MachineTypeFilter
        {
            get { return _machineTypeFilter; }
            set
            {
                if (_machineTypeFilter == value)
                    return;

                _machineTypeFilter = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsMachineTypeFilterNotEmpty));
                OnBlankArchiveFilterChanged();
            }
        }

        private int _machineTypeSelectedIndex = -1;
        public Int32 MachineTypeSelectedIndex
        {
            get { return _machineTypeSelectedIndex; }
            set
            {
                _machineTypeSelectedIndex = value;
                OnPropertyChanged();
            }
        }

        public Boolean IsMachineTypeFilterNotEmpty { get { return !string.IsNullOrEmpty(MachineTypeFilter); } }

        private bool _unfinishedNestingFilter;
        /// <summary>
        /// When true, ApplyFilter hides blanks whose NumberOfWorks is 0; a change re-runs the
        /// filter.
        /// </summary>
        public bool UnfinishedNestingFilter
        {
            get { return _unfinishedNestingFilter; }
            set
            {
                if (_unfinishedNestingFilter == value)
                    return;

                _unfinishedNestingFilter = value;
                OnPropertyChanged();

                OnBlankArchiveFilterChanged();
            }
        }

        private bool _multilayerFilter;
        /// <summary>
        /// When true, ApplyFilter hides blanks with exactly one coloured layer; a change re-runs
        /// the filter.
        /// </summary>
        public bool MultilayerFilter
        {
            get { return _multilayerFilter; }
            set
            {
                if (_multilayerFilter == value)
                    return;

                _multilayerFilter = value;
                OnPropertyChanged();

                OnBlankArchiveFilterChanged();
            }
        }

        private Int32 _selectedBlankIndex = -1;
        /// <summary>
        /// Index of the selected row, where -1 means none. Each change also refreshes
        /// CanUseSelectedBlank.
        /// </summary>
        public Int32 SelectedBlankIndex
        {
            get { return _selectedBlankIndex; }
            set
            {
                if (_selectedBlankIndex == value)
                    return;

                _selectedBlankIndex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanUseSelectedBlank));
            }
        }

        private BlankViewModel _selectedBlank;
        public BlankViewModel SelectedBlank
        {
            get { return _selectedBlank; }
            set
            {
                if (_selectedBlank == value)
                    return;
                _selectedBlank = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True only when a row is selected and at least one STL is in the selection. For example,
        /// index 2 with an empty STL list gives false.
        /// </summary>
        public Boolean CanUseSelectedBlank { get { return SelectedBlankIndex >= 0 && STLSelectionList.Count > 0; } }

        private List<STLFileViewModel> _STLSelectionList;
        /// <summary>
        /// Changes are published by assigning a new list. The setter then raises PropertyChanged
        /// for this property and for CanUseSelectedBlank, which reads its Count.
        /// </summary>
        public List<STLFileViewModel> STLSelectionList
        {
            get { return _STLSelectionList; }
            set { _STLSelectionList = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanUseSelectedBlank)); }
        }

        private String _selectedMachineType;
        public String SelectedMachineType
        {
            get { return _selectedMachineType; }
            set
            {
                // Only a different value is applied. Names longer than 28 characters become "..."
                // plus their last 25 characters, 28 in all, so a 40-character name keeps
                // characters 15 to 39. Spaces become no-break spaces (U+00A0) so the shown text
                // does not wrap at them. The machine image is then updated, and the new-blank
                // filters are reset with the "NewBlankResetFilters" message.
                if (value != _selectedMachineType)
                {
                    _selectedMachineType = value;
                    if(value.Length > 28)
                    {
                        DisplayedMachineType = ("..." + value.Substring(value.Length - 25)).Replace(" ", "\u00A0");
                    }
                    else
                    {
                        DisplayedMachineType = value.Replace(" ", "\u00A0");
                    }
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayedMachineType));
                    MachineImageSource = EngineSets.GetMachineImage(SelectedMachineType);

                    Minidiator.Send("NewBlankResetFilters", null);
                }
            }
        }

        /// <summary>
        /// Has no notification of its own; the SelectedMachineType setter raises PropertyChanged
        /// for it after setting it.
        /// </summary>
        public String DisplayedMachineType { get; set; }

        private CAMMaterialHolderType? _selectedHolderType;
        /// <summary>
        /// A null value matches no blank in RefreshView's holder check, so UsableBlanks stays empty
        /// while no holder type is selected. A change sends "NewBlankResetFilters" but raises no
        /// PropertyChanged.
        /// </summary>
        public CAMMaterialHolderType? SelectedHolderType
        {
            get { return _selectedHolderType; }
            set
            {
                if (value != _selectedHolderType)
                {
                    _selectedHolderType = value;

                    Minidiator.Send("NewBlankResetFilters", null);
                }
            }
        }



        private string _heightButtonIconKind;
        public String HeightButtonIconKind { get { return _heightButtonIconKind; } set { _heightButtonIconKind = value; OnPropertyChanged(); OnPropertyChanged(nameof(HeightButtonIconToolTip)); } }

        /// <summary>
        /// Translated tooltip keyed by the current icon kind, for example
        /// "Tooltip.ForIcon.LessThanOrEqual". The HeightButtonIconKind setter raises the change for
        /// it.
        /// </summary>
        public string HeightButtonIconToolTip
        {
            get
            {
                return $"Tooltip.ForIcon.{HeightButtonIconKind}".Tx();
            }
        }

        private String _remainingSpaceButtonIconKind;
        public String RemainingSpaceButtonIconKind { get { return _remainingSpaceButtonIconKind; } set { _remainingSpaceButtonIconKind = value; OnPropertyChanged(); } }

        private String _blankIDButtonIconKind;
        public String BlankIDButtonIconKind { get { return _blankIDButtonIconKind; } set { _blankIDButtonIconKind = value; OnPropertyChanged(); } }

        private String _creationDateButtonIconKind;
        public String CreationDateButtonIconKind { get { return _creationDateButtonIconKind; } set { _creationDateButtonIconKind = value; OnPropertyChanged(); } }


        private string _machineImageSource;
        public string MachineImageSource { get { return _machineImageSource; } set { _machineImageSource = value; OnPropertyChanged(); } }

        private List<PrefabViewModel> _prefabs;
        /// <summary>
        /// Prefab items waiting to be imported. OnPrefabLoadButtonPressed builds the new blank from
        /// the material code selected in the first item.
        /// </summary>
        public List<PrefabViewModel> Prefabs { get { return _prefabs; } set { _prefabs = value; OnPropertyChanged(); } }
        private Visibility _blankArchivePanelVisibility;
        public Visibility BlankArchivePanelVisibility { get { return _blankArchivePanelVisibility; } set { _blankArchivePanelVisibility = value; OnPropertyChanged(); } }
        private Visibility _prefabPanelVisibility;
        public Visibility PrefabPanelVisibility { get { return _prefabPanelVisibility; } set { _prefabPanelVisibility = value; OnPropertyChanged(); } }

        private List<MaterialEntry> _materials;
        public List<MaterialEntry> Materials { get { return _materials; } set { _materials = value; OnPropertyChanged(); } }

        private MaterialEntry _materialFilterSelectedItem;
        public MaterialEntry MaterialFilterSelectedItem
        {
            get { return _materialFilterSelectedItem; }
            set { _materialFilterSelectedItem = value; OnPropertyChanged(); }
        }

        private int _materialFilterSelectedIndex;
        public int MaterialFilterSelectedIndex
        {
            get { return _materialFilterSelectedIndex; }
            set { _materialFilterSelectedIndex = value; OnPropertyChanged(); }
        }

        private bool _isMaterialFilterMainWorkflowDropDownOpen;
        public bool IsMaterialFilterMainWorkflowDropDownOpen { get { return _isMaterialFilterMainWorkflowDropDownOpen; } set { _isMaterialFilterMainWorkflowDropDownOpen = value; OnPropertyChanged(); } }
        private bool _isMaterialFilterBlankArchiveDropDownOpen;
        public bool IsMaterialFilterBlankArchiveDropDownOpen { get { return _isMaterialFilterBlankArchiveDropDownOpen; } set { _isMaterialFilterBlankArchiveDropDownOpen = value; OnPropertyChanged(); } }

        private Visibility _blockWorkflowVisibility;
        public Visibility BlockWorkflowVisibility { get { return _blockWorkflowVisibility; } set { _blockWorkflowVisibility = value; OnPropertyChanged(); } }

        /// <summary>
        /// Strings recorded by "BlankTabRecordArchiveWithoutShape" and queried by
        /// "BlankTabCheckIfArchiveRecorded". Duplicates are kept, and the list lives as long as the
        /// instance.
        /// </summary>
        private List<String> _knownJsonStringWithoutShape = new List<String>();

        #region --- Commands ---

        /// <summary>
        /// Each of these passes a button index to OnFilterButtonStatusChanged, which handles only
        /// index 0 (height) and throws for any other.
        /// </summary>
        public DelegateCommand HeightButtonStatusChangedCommand { get; private set; }
        public DelegateCommand RemainingSpaceButtonStatusChangedCommand { get; private set; }
        public DelegateCommand BlankIDButtonStatusChangedCommand { get; private set; }
        public DelegateCommand MachineTypeButtonStatusChangedCommand { get; private set; }

        public DelegateCommand BlankArchiveFilterChangedCommand { get; private set; }
        public DelegateCommand NewBlankButtonPressedCommand { get; private set; }

        public DelegateCommand PrefabLoadButtonPressedCommand { get; private set; }

        public DelegateCommand DropCommand { get; private set; }

        public DelegateCommand BlankArchiveMaterialFilterSelectionChangedCommand { get; private set; }

        public DelegateCommand ClearMachineTypeFilterCommand { get; private set; }
        public DelegateCommand ClearFiltersCommand { get; private set; }

        /// <summary>
        /// Clicking the button of the current key reverses the direction; clicking another key
        /// switches to it and starts descending (see ToggleSortOrder).
        /// </summary>
        public DelegateCommand SortButtonBlankIdClickedCommand { get; private set; }
        public DelegateCommand SortButtonCreationDateClickedCommand { get; private set; }
        public DelegateCommand SortButtonModificationDateClickedCommand { get; private set; }
        public DelegateCommand SortButtonRemainingSpaceClickedCommand { get; private set; }

        public DelegateCommand UseBlankClickedCommand { get; private set; }
        public DelegateCommand DeselectObjectCommand { get; private set; }
        #endregion

        #region --- Constructor ---

        public BlankTabViewModel()
        {
            // Created first because CanUseSelectedBlank and several handlers read it without a
            // null check.
            STLSelectionList = new List<STLFileViewModel>();

            // The licensing view model reports changes to the available machine types; see
            // Licensing_PropertyChanged.
            MainTabViewModel.Instance.LicensingViewModel.PropertyChanged += Licensing_PropertyChanged;

            Minidiator.Register("BlankTabDeleteBlankByFolderName", parameter =>
            {
                DeleteBlankByFilePath(parameter as string);
            });

            Minidiator.Register("BlankTabResetSelectionItem", parameter =>
            {
                STLSelectionList = new List<STLFileViewModel>();
            });

            // Adds to the current list, then publishes a copy so the setter raises
            // PropertyChanged; Add alone would change the list without notifying bindings.
            Minidiator.Register("BlankTabAddSTLSelectionItem", parameter =>
            {
                STLSelectionList.Add(parameter as STLFileViewModel);
                STLSelectionList = new List<STLFileViewModel>(STLSelectionList);
            });

            // The delete button of an STL in the selection list (STLFileViewModel.Delete).
            Minidiator.Register("MainSTLFileDeleted", parameter => DeselectObject(parameter));

            Minidiator.Register("BlankTabClearSTLSelectionList", parameter =>
            {
                STLSelectionList = new List<STLFileViewModel>();
            });

            Minidiator.Register("BlankTabResetPrefab", parameter =>
            {
                Prefabs = new List<PrefabViewModel>();
            });

            // Uses the same add-then-copy pattern as the STL selection, so bound views see a new
            // list.
            Minidiator.Register("BlankTabAddPrefab", parameter =>
            {
                Prefabs.Add(parameter as PrefabViewModel);
                Prefabs = new List<PrefabViewModel>(Prefabs);
            });

            // The active kind is sent to every registered instance; only the one whose ViewKind
            // matches becomes active, and the others become inactive.
            Minidiator.Register("BlankTabViewModel.SetActiveViewKind", parameter =>
            {
                IsActiveView = (parameter as ViewKinds?) == ViewKind;
            });

            Minidiator.Register("BlankTabViewModel.SetSelectedHolderType", parameter =>
            {
                SelectedHolderType = (parameter as CAMMaterialHolderType?);
            });

            // Returns true if any prefab still shows its material combo box, false if none does,
            // and null when Prefabs is null.
            Minidiator.Register("BlankTabViewModel.IsPrefabMaterialSelectionRequired", parameter =>
            {
                return Prefabs?.Any(prefab => prefab.MaterialComboBoxVisibility == Visibility.Visible);
            });

            Minidiator.Register("BlankTabViewModel.ProceedToPrefabObjectImport", parameter =>
            {
                if (IsActiveView)
                    OnPrefabLoadButtonPressed();
            });

            // Reports the objects of whichever panel is visible, checked in this order: the
            // archive panel's STL selection, the block workflow's assigned STLs (through a
            // forwarded message), then the prefabs. If none is visible, it returns an empty list.
            Minidiator.Register("BlankTabSelectedSTLs", parameter =>
            {
                if (BlankArchivePanelVisibility == Visibility.Visible) 
                    return STLSelectionList;
                else if (BlockWorkflowVisibility == Visibility.Visible)
                    return Minidiator.Send("BlockWorkflowBlankTabViewModel.GetAssignedStls", null);
                else if (PrefabPanelVisibility == Visibility.Visible)
                    return Prefabs;
                else
                    return new List<Object>();
            });

            // Appends the new blank to both lists as new list instances. The blank stays unsorted
            // and unfiltered until the next refresh.
            Minidiator.Register("BlankTabNewBlankAdded", parameter =>
            {
                var BlankViewModel = parameter as BlankViewModel;

                UsableBlanks = new List<BlankViewModel>(UsableBlanks) { BlankViewModel } ;
                AllBlanks = new List<BlankViewModel>(AllBlanks) { BlankViewModel };
            } );

            Minidiator.Register("ClearBlankList", parameter =>
            {
                AllBlanks = new List<BlankViewModel>();
                UsableBlanks = new List<BlankViewModel>();
            });

            Minidiator.Register("BlankTabSelectedMachineTypeUpdated", parameter =>
            {
                SelectedMachineType = parameter.ToString();
            });

            Minidiator.Register("BlankTabUpdateDefaultPanelVisibility", parameter =>
            {
                // Stores and returns the given Visibility. The parameter must be a boxed
                // Visibility, or the cast throws.
                return BlankArchivePanelVisibility = (Visibility)parameter;
            });

            Minidiator.Register("BlankTabRecordArchiveWithoutShape", parameter =>
            {
                _knownJsonStringWithoutShape.Add(parameter.ToString());
            });

            // Returns true when the string has not been recorded yet and false when it has. The
            // comparison is exact and case-sensitive.
            Minidiator.Register("BlankTabCheckIfArchiveRecorded", parameter =>
            {
                return !_knownJsonStringWithoutShape.Any(member => member.Equals(parameter.ToString()));
            });

            Minidiator.Register("BlankTabCallRefreshArchive", parameter =>
            {
                RefreshArchive();
            });

            Minidiator.Register("BlankTabCallRefreshView", parameter =>
            {
                RefreshView();
            });

            // Loads the blank at the given UsableBlanks index, then rebuilds the lists. An
            // inactive view returns false without loading.
            Minidiator.Register("BlankTabCallLoadBlank", async parameter =>
            {
                bool success = false;
                if (IsActiveView)
                {
                    success = await UsableBlanks[Convert.ToInt32(parameter)].OnLoadBlank(0, false, true);
                    RefreshView();
                }
                return success;
            });

            Minidiator.Register("BlankTabUpdateBlockWorkflowVisibility", parameter =>
            {
                return BlockWorkflowVisibility = (Visibility)parameter;
            });

            Minidiator.Register("BlankTabGetBlockWorkflowVisibility", parameter =>
            {
                return BlockWorkflowVisibility;
            });

            Minidiator.Register("BlankTabUpdatePrefabWorkflowVisibility", parameter =>
            {
                return PrefabPanelVisibility = (Visibility)parameter;
            });

            // Runs one tick at once, so the archive is re-scanned now if the view is active,
            // whether or not the timer is running.
            Minidiator.Register("BlankTabTriggerBlankTimerTick", parameter =>
            {
                blankUpdateTimer_Tick(blankUpdateTimer, EventArgs.Empty);
            });

            Minidiator.Register("BlankTabUpdateHeightFilter", parameter =>
            {
                if (IsActiveView)
                    HeightFilter = parameter.ToString();
            });

            // The value "-" clears the colour filter, and any other value becomes the filter text.
            // Nothing is re-filtered here.
            Minidiator.Register("BlankTabUpdateColorFilter", parameter =>
            {
                if (IsActiveView)
                {
                    if (parameter.ToString() != "-")
                        ColorFilter = parameter.ToString();
                    else
                        ColorFilter = "";
                }              
            });

            // Sets a group-level filter from outside: Name and Category both receive the given
            // text, so ApplyFilter matches the blank's translated group name against it. The
            // MaterialFilterText setter filters before the group flag is set, so
            // OnBlankArchiveFilterChanged runs again once both are in place. The undefined
            // material or "Invalid" clears the material filter instead.
            Minidiator.Register("BlankTabUpdateMaterialFilter", parameter =>
            {
                if (IsActiveView)
                {
                    if (parameter.ToString() != "Material.Undefined".Tx() && parameter.ToString() != "Invalid")
                    {
                        MaterialFilterText = parameter.ToString();
                        MaterialFilterSelectedItem = new MaterialEntry {Name = MaterialFilterText, Category = MaterialFilterText, IsCategoryUsed = true};
                        _isMaterialGroupHeaderSelected = true;
                        OnBlankArchiveFilterChanged();
                    }
                    else
                    {
                        MaterialFilterText = "";
                        _isMaterialGroupHeaderSelected = false;
                    }
                }
            });

            Minidiator.Register("BlankTabGetBlankIndexByFolderName", parameter =>
            {
                return GetBlankIndexByFolderName(parameter.ToString());
            });

            // Only a list that was already built is rebuilt. Clearing it and resetting the flag
            // lets OnBlankTabFillMaterialList fill it again with texts in the new language.
            Minidiator.Register("LanguageChanged", parameter =>
            {
                if (!_isMaterialListInitialized)
                    return; 

                Materials = new List<MaterialEntry>();
                _isMaterialListInitialized = false;
                
                OnBlankTabFillMaterialList();
            });

            // During construction ViewKind still holds its default, BlankArchive (the first enum
            // member), so this check passes here.
            if (ViewKind == ViewKinds.BlankArchive)
            {
                // Re-scans the archive, finds the blank with the same ID in AllBlanks and loads a
                // new view model for its folder. If no ID matches, index 0 is used.
                Minidiator.Register("LoadBlankFromBlankInfoCommand", async parameter => {
                    Blank blank = (Blank)parameter;
                    int blankIndex = 0;

                    // refresh all blanks
                    RefreshArchive();

                    // get the new index
                    for (int i = 0; i < AllBlanks.Count; i++)
                    {
                        if (AllBlanks[i].ID == blank.ID)
                        {
                            blankIndex = i;
                            break;
                        }
                            
                    }

                    BlankViewModel b = new BlankViewModel(AllBlanks[blankIndex].Blank.FolderName);
                    return await b.OnLoadBlank((short)blankIndex, false, true, true);

                } );
            }

            // Initial empty lists. Prefabs must exist before the "BlankTabAddPrefab" handler adds
            // to it, and Materials must exist before OnBlankTabFillMaterialList does.
            UsableBlanks = new List<BlankViewModel>();
            AllBlanks = new List<BlankViewModel>();
            Prefabs = new List<PrefabViewModel>();
            PrefabPanelVisibility = Visibility.Hidden;
            Materials = new List<MaterialEntry>();

            MachineTypeSelectedIndex = -1;

            // Initial icons. The height icon matches _heightButtonStatus 0, the
            // greater-than-or-equal comparison.
            HeightButtonIconKind = "GreaterThanOrEqual";
            RemainingSpaceButtonIconKind = "SortReverseVariant";
            BlankIDButtonIconKind = "SortReverseVariant";
            CreationDateButtonIconKind = "SortReverseVariant";

            _heightButtonStatus = 0;

            HeightButtonStatusChangedCommand = new DelegateCommand(parameter =>
            {
                OnFilterButtonStatusChanged(0);
            });

            RemainingSpaceButtonStatusChangedCommand = new DelegateCommand(parameter =>
            {
                OnFilterButtonStatusChanged(1);
            });

            BlankIDButtonStatusChangedCommand = new DelegateCommand(parameter =>
            {
                OnFilterButtonStatusChanged(2);
            });


            MachineTypeButtonStatusChangedCommand = new DelegateCommand(parameter =>
            {
                OnFilterButtonStatusChanged(4);
            });

            BlankArchiveFilterChangedCommand = new DelegateCommand(parameter =>
            {
                OnBlankArchiveFilterChanged();
            });

            // Sends the define message with false, then opens the new-blank dialog in normal mode.
            // The dialog's output parameters are not read here.
            NewBlankButtonPressedCommand = new DelegateCommand((parameter) =>
            {
                Minidiator.Send("NewBlankCallDefine", new object[] { false });

                NewBlankWindowParameters p = new NewBlankWindowParameters();
                NewBlankWindowLogic.OpenDialog(NewWindowType.NORMAL, out p);
            });

            PrefabLoadButtonPressedCommand = new DelegateCommand(parameter =>
            {
                OnPrefabLoadButtonPressed();
            });

            ClearMachineTypeFilterCommand = new DelegateCommand(parameter =>
            {
                OnClearMachineTypeFilter();
            });

            SortButtonBlankIdClickedCommand = new DelegateCommand(parameter => this.ToggleSortOrder(SortKey.BlankId));
            SortButtonCreationDateClickedCommand = new DelegateCommand(parameter => this.ToggleSortOrder(SortKey.CreationDate));
            SortButtonModificationDateClickedCommand = new DelegateCommand(parameter => this.ToggleSortOrder(SortKey.ModificationDate));
            SortButtonRemainingSpaceClickedCommand = new DelegateCommand(parameter => this.ToggleSortOrder(SortKey.RemainingSpace));

            UseBlankClickedCommand = new DelegateCommand((parameter) => { this.UseSelectedBlank(); });

            DeselectObjectCommand = new DelegateCommand((parameter) => { this.DeselectObject(parameter); });

            // Files dropped on the object selection are imported like the auto-imported ones.
            DropCommand = new DelegateCommand(parameter => MainTabViewModel.Instance.ImportStls(
                ((string[])((DragEventArgs)parameter).Data.GetData(DataFormats.FileDrop)).Where(file => Path.GetExtension(file).Equals(".stl", StringComparison.OrdinalIgnoreCase))));

            ClearFiltersCommand = new DelegateCommand(parameter =>
            {
                ClearFilter();
            });

            // Selecting a group header switches ApplyFilter to group matching; selecting a
            // subgroup, a material or nothing switches it off. The filter itself is not re-run
            // here.
            BlankArchiveMaterialFilterSelectionChangedCommand = new DelegateCommand(parameter =>
            {
                if (parameter is MaterialSelectorSelectionChangedEventArgs args)
                {
                    switch (args.Kind)
                    {
                        case SelectionKind.Group:
                            _isMaterialGroupHeaderSelected = true;
                            break;
                        case SelectionKind.None:
                        case SelectionKind.SubGroup:
                        case SelectionKind.Material:
                            _isMaterialGroupHeaderSelected = false;
                            break;
                    }
                }
            });

            // Tick handlers are attached and detached in OnIsActiveViewChanged, not here.
            blankUpdateTimer = new DispatcherTimer();
            blankUpdateTimer.Interval = TimeSpan.FromMilliseconds(1000);

            if (GlobalV.AutoCalc == 0) blankUpdateTimer.Start();
        }

        /// <summary>
        /// Does nothing while the view is inactive, so a running timer costs only this check.
        /// </summary>
        private void blankUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (IsActiveView)
                RefreshArchive();
        }

#endregion
        #region --- Sorting ---
        public enum SortKey
        {
            BlankId,
            CreationDate,
            ModificationDate,
            RemainingSpace,
        }

        public enum SortDirection
        {
            Ascending,
            Descending,
        }

        /// <summary>
        /// Names of the computed icon and button-state properties. They are raised after every sort
        /// key or direction change because their getters depend on both.
        /// </summary>
        private static string[] SortOrderDerivedProperties = { nameof(BlankIdSortIconKind), nameof(CreationDateSortIconKind), nameof(ModificationDateSortIconKind), nameof(RemainingSpaceSortIconKind), nameof(SortButtonState_BlankId), nameof(SortButtonState_CreationDate), nameof(SortButtonState_ModificationDate), nameof(SortButtonState_RemainingSpace) };

        /// <summary>
        /// Maps the current key and direction to one comparison; for example, RemainingSpace with
        /// Descending gives ByRemainingSpaceDesc. An enum value outside the four keys throws.
        /// </summary>
        private Comparison<BlankViewModel> GetComparison()
        {
            var ascending = CurrentSortDirection == SortDirection.Ascending;
            switch (CurrentSortKey)
            {
                case SortKey.BlankId:
                    return ascending ? (Comparison<BlankViewModel>)ByIdAsce : (Comparison<BlankViewModel>)ByIdDesc;
                case SortKey.CreationDate:
                    return ascending ? (Comparison<BlankViewModel>)ByCreatedDateAsc : (Comparison<BlankViewModel>)ByCreatedDateDesc;
                case SortKey.ModificationDate:
                    return ascending ? (Comparison<BlankViewModel>)ByModificationDateAsc : (Comparison<BlankViewModel>)ByModificationDateDesc;
                case SortKey.RemainingSpace:
                    return ascending ? (Comparison<BlankViewModel>)ByRemainingSpaceAsc : (Comparison<BlankViewModel>)ByRemainingSpaceDesc;
                default:
                    throw new Exception("Undefined sort order");
            }
        }

        /// <summary>
        /// Sorts the given list in place with List.Sort, which is not stable, so blanks that
        /// compare equal may change their relative order.
        /// </summary>
        private void SortBlankList(List<BlankViewModel> list)
        {
            list.Sort(this.GetComparison());
        }

        /// <summary>
        /// Sorts copies and assigns them back so each property raises PropertyChanged; sorting the
        /// live lists in place would not notify bindings.
        /// </summary>
        private void SortBlankList()
        {
            // AllBlanks is the main list that is later filtered and copied to UsableBlanks by OnBlankArchiveFilterChanged

            var sortedAll = new List<BlankViewModel>(AllBlanks);
            this.SortBlankList(sortedAll);
            AllBlanks = sortedAll;

            var sortedUsable = new List<BlankViewModel>(UsableBlanks);
            this.SortBlankList(sortedUsable);
            UsableBlanks = sortedUsable;
        }

        /// <summary>
        /// Every call re-runs ApplyFilter on every blank in AllBlanks, whichever the view kind.
        /// </summary>
        private void OnBlankArchiveFilterChanged()
        {
            // The filter needs to be applied to all blanks so they match the filter/sort order at their creation time.
            // Otherwise the BlankList will not be correctly ordered because UsableBlocks only contains a subset of the before sorted blocks.

            if (ViewKind == ViewKinds.BlankArchive) {

                foreach (BlankViewModel blank in AllBlanks)
                {
                    ApplyFilter(blank);
                }
                // Reassigning a copy raises PropertyChanged, so the archive view picks up the new
                // visibilities.
                AllBlanks = new List<BlankViewModel>(AllBlanks);

            } else if (ViewKind == ViewKinds.BlankTab)
            {

                foreach (var blankVm in AllBlanks)
                {
                    ApplyFilter(blankVm);
                }

                // Keeps, in AllBlanks order, the AllBlanks instances (which now carry the new
                // filter results) whose folders are already in UsableBlanks. Folders missing from
                // AllBlanks drop out. For example, AllBlanks A,B,C and UsableBlanks C,A give A,C.
                UsableBlanks = AllBlanks.Where(b => UsableBlanks.Any(u => u.Blank.FolderName == b.Blank.FolderName)).ToList();

            }
        }

        /// <summary>
        /// Deletes the folder, then removes the entry at index in AllBlanks and every entry with
        /// that folder name in UsableBlanks. A missing folder still removes the entries. A failed
        /// Directory.Delete logs the exception and returns false with both lists unchanged.
        /// </summary>
        private bool DeleteBlank(string folderName, int index)
        {
            if (Directory.Exists(folderName))
            {
                try
                {
                    Directory.Delete(folderName, true);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.TraceException(ex);
                    return false;
                }

            }

            var blank = AllBlanks[index];
            // The blank currently set in Nesting is cleared when it is the one being deleted.
            if (blank.Blank.ID == Nesting.GetBlank()?.ID) Nesting.SetBlank(null);

            UsableBlanks = UsableBlanks
                .Where(f => f.Blank.FolderName != blank.Blank.FolderName)
                .ToList();

            AllBlanks.RemoveAt(index);
            AllBlanks = new List<BlankViewModel>(AllBlanks);

            return true;
        }

        /// <summary>
        /// Each active filter can only hide the blank, so the filters combine with AND: the blank
        /// starts Visible and ends Collapsed if any check fails. All shape data comes from the
        /// first shape, GetShape(0).
        /// </summary>
        private void ApplyFilter(BlankViewModel blankVm)
        {
            var visibility = Visibility.Visible;

            var CAMShape = blankVm.Blank.GetShape(0);

            // Material matching has three modes. With a group header selected, the blank's
            // translated group must equal the selected item's Name. Otherwise, depending on
            // _isMaterialFilterMaterialName, the material name must contain the text or the
            // translated subgroup must equal it, both ignoring case. A blank whose material name
            // is not found is hidden in every mode.
            if (!string.IsNullOrWhiteSpace(MaterialFilterText))
            {
                var materialName = GetMaterialName(CAMShape.MaterialIndex);

                if (_isMaterialGroupHeaderSelected)
                {
                    var groupName = $"Material.Groups.{GetMaterialGroup(CAMShape.MaterialID)}".Tx();

                    if (materialName is null || groupName != MaterialFilterSelectedItem.Name)
                        visibility = Visibility.Collapsed;
                }
                else
                {
                    var subGroup = $"Material.SubGroups.{GetMaterialSubgroup(CAMShape.MaterialID)}".Tx();

                    if (_isMaterialFilterMaterialName)
                    {
                        if (materialName is null || !materialName.ToUpper().Contains(MaterialFilterText.ToUpper()))
                            visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        if (materialName is null || subGroup.ToUpper() != MaterialFilterText.ToUpper())
                            visibility = Visibility.Collapsed;
                    }
                }
            }

            // A non-numeric HeightFilter is ignored. With a filter of 20, mode 0 hides a blank of
            // height 18 and keeps one of 25; mode 1 does the reverse.
            if (!string.IsNullOrWhiteSpace(HeightFilter))
            {
                var heightstring = CAMShape.BlankHeight.ToString();
                if (double.TryParse(HeightFilter, out var heightnumber))
                {
                    if (_heightButtonStatus == 0) {
                        if (Convert.ToDouble(heightstring) < heightnumber)
                            visibility = Visibility.Collapsed;
                    } else
                    {
                        if (Convert.ToDouble(heightstring) > heightnumber)
                            visibility = Visibility.Collapsed;
                    }
                }
            }


            // Text filters match case-insensitively by substring. In the form !x?.Contains(..) ??
            // false, a null field yields false, so a blank without a lot number stays visible; the
            // note, remaining-space, ID and creation-date checks below behave the same.
            if (!string.IsNullOrWhiteSpace(LotNumberFilter))
            {
                if (!blankVm.Blank.LotNumber?.ToUpper()?.Contains(LotNumberFilter.ToUpper()) ?? false)
                    visibility = Visibility.Collapsed;
            }


            if (!string.IsNullOrWhiteSpace(BlankNoteFilter))
            {
                if (!blankVm.BlankNote?.ToUpper()?.Contains(BlankNoteFilter.ToUpper()) ?? false)
                    visibility = Visibility.Collapsed;
            }

            // Here the negation sits outside the ?? false, so while a colour filter is set, a
            // shape with no colour counts as not matching and is hidden.
            if (!string.IsNullOrWhiteSpace(ColorFilter))
            {
                if (!(CAMShape.Color?.ToUpper()?.Contains(ColorFilter.ToUpper()) ?? false))
                    visibility = Visibility.Collapsed;
            }

            if (!string.IsNullOrWhiteSpace(NumberOfColoredLayersFilter))
            {
                if (!CAMShape.NumberOfColoredLayers.ToString()?.ToUpper()?.Contains(NumberOfColoredLayersFilter.ToUpper()) ?? false)
                    visibility = Visibility.Collapsed;
            }

            if (!string.IsNullOrWhiteSpace(RemainingSpaceFilter))
            {
                if (!blankVm.Blank.RemainingSpace?.ToUpper()?.Contains(RemainingSpaceFilter.ToUpper()) ?? false)
                    visibility = Visibility.Collapsed;
            }
            if (!string.IsNullOrWhiteSpace(BlankIDFilter))
            {
                if (!blankVm.Blank.ID?.ToUpper()?.Contains(BlankIDFilter.ToUpper()) ?? false)
                    visibility = Visibility.Collapsed;
            }

            if (!string.IsNullOrWhiteSpace(CreationDateFilter))
            {
                if (!blankVm.Blank.CreationDate?.ToUpper()?.Contains(CreationDateFilter.ToUpper()) ?? false)
                    visibility = Visibility.Collapsed;
            }

            // An unknown series name (index -1) turns this check off rather than hiding every
            // blank.
            if (!string.IsNullOrWhiteSpace(MachineTypeFilter))
            {
                var filterIndex = OEM.Instance.GetSeriesIndex(MachineTypeFilter);
                if (filterIndex != -1 && !EngineSets.BlankUsableOnMachine(CAMShape, filterIndex, blankVm.Blank.EngineType)) {
                    visibility = Visibility.Collapsed;
                }
            }

            // Only a count of exactly 1 hides a blank under the multilayer filter; a blank with 0
            // coloured layers stays visible.
            if (UnfinishedNestingFilter && blankVm.Blank.NumberOfWorks == 0)
                visibility = Visibility.Collapsed;

            if (MultilayerFilter && blankVm.NumberOfColoredLayers == 1)
                visibility = Visibility.Collapsed;

            // The blank tab never shows block or prefab blanks, nor blanks unusable on the machine
            // series stored in the settings, whatever the other filters say.
            if (ViewKind == ViewKinds.BlankTab)
            {
                CAMMaterialShape materialShape = GetMaterialShape(CAMShape.MaterialID);
                if (materialShape == CAMMaterialShape.Block
                    || materialShape == CAMMaterialShape.Prefab)
                {
                    visibility = Visibility.Collapsed;
                }
                if(!EngineSets.BlankUsableOnMachine(CAMShape, Convert.ToInt16(GlobalV.S[(int)HK.Set.Series].GetVal()), blankVm.Blank.EngineType))
                {
                    visibility = Visibility.Collapsed;
                }
            }

            blankVm.BlankVisibility = visibility;
        }

        /// <summary>
        /// Date comparisons for the sort keys; each descending variant negates the ascending
        /// result.
        /// </summary>
        private int ByCreatedDateAsc(BlankViewModel a, BlankViewModel b)
        {
            return DateTime.Compare(a.CreationTime, b.CreationTime);
        }

        private int ByCreatedDateDesc(BlankViewModel a, BlankViewModel b)
        {
            return -DateTime.Compare(a.CreationTime, b.CreationTime);
        }

        private int ByModificationDateAsc(BlankViewModel a, BlankViewModel b)
        {
            return DateTime.Compare(a.ModificationTime, b.ModificationTime);
        }

        private int ByModificationDateDesc(BlankViewModel a, BlankViewModel b)
        {
            return -DateTime.Compare(a.ModificationTime, b.ModificationTime);
        }

        /// <summary>
        /// Natural order on blank IDs through StrCmpLogicalW, so "2" sorts before "10".
        /// </summary>
        private int ByIdAsce(BlankViewModel a, BlankViewModel b)
        {
            return StrCmpLogicalW(a.ID, b.ID);
        }

        private int ByIdDesc(BlankViewModel a, BlankViewModel b)
        {
            return -StrCmpLogicalW(a.ID, b.ID);
        }

        /// <summary>
        /// Sorts by remaining-space percentage, smaller first: with a at 60 and b at 40, it returns
        /// 1 and b comes first. Ties fall back to the material-shape enum order, then to natural ID
        /// order.
        /// </summary>
        private int ByRemainingSpaceAsc(BlankViewModel a, BlankViewModel b)
        {
            var aremainingspacepercentage = a.Blank.RemainingSpacePercentage;
            var bremainingspacepercentage = b.Blank.RemainingSpacePercentage;
            if (aremainingspacepercentage != bremainingspacepercentage)
            {
                if (aremainingspacepercentage > bremainingspacepercentage)
                    return 1;
                return -1;
            } else
            {
                var aMaterialShape = GetMaterialShape(a.Blank.GetMaterialID());
                var bMaterialShape = GetMaterialShape(b.Blank.GetMaterialID());
                var isShapeSortByShapeUsed = aMaterialShape.CompareTo(bMaterialShape);
                if (isShapeSortByShapeUsed != 0)
                {
                    return isShapeSortByShapeUsed;
                } else
                {
                    return StrCmpLogicalW(a.ID, b.ID);
                }
            }
        }

        /// <summary>
        /// Sorts larger percentages first. The tie-breakers keep the same ascending shape and ID
        /// order as ByRemainingSpaceAsc, so equal percentages are not reversed.
        /// </summary>
        private int ByRemainingSpaceDesc(BlankViewModel a, BlankViewModel b)
        {
            var aremainingspacepercentage = a.Blank.RemainingSpacePercentage;
            var bremainingspacepercentage = b.Blank.RemainingSpacePercentage;
            if (aremainingspacepercentage != bremainingspacepercentage)
            {
                if (aremainingspacepercentage > bremainingspacepercentage)
                    return -1;
                return 1;
            }
            else
            {
                var aMaterialShape = GetMaterialShape(a.Blank.GetMaterialID());
                var bMaterialShape = GetMaterialShape(b.Blank.GetMaterialID());
                var isShapeSortByShapeUsed = aMaterialShape.CompareTo(bMaterialShape);
                if (isShapeSortByShapeUsed != 0)
                {
                    return isShapeSortByShapeUsed;
                }
                else
                {
                    return StrCmpLogicalW(a.ID, b.ID);
                }
            }
        }


        /// <summary>
        /// Puts the newest modification first, and equal times compare as 0; this is the same
        /// ordering as ByModificationDateDesc.
        /// </summary>
        private int ByModificationTimeDesc(BlankViewModel a, BlankViewModel b)
        {
            if (a.ModificationTime > b.ModificationTime)
                return -1;
            if (a.ModificationTime < b.ModificationTime)
                return 1;
            return 0;
        }

        private SortKey _currentSortKey;
        /// <summary>
        /// A different key notifies every derived icon and button-state property, then stores the
        /// order for the current ViewKind straight away.
        /// </summary>
        public SortKey CurrentSortKey {
            get { return this._currentSortKey; }
            private set
            {
                if (this._currentSortKey == value)
                    return;
                this._currentSortKey = value;
                this.OnPropertyChanged();
                Array.ForEach(SortOrderDerivedProperties, name => this.OnPropertyChanged(name));
                this.SaveSortOrder();
            }
        }

        private SortDirection _currentSortDirection;
        public SortDirection CurrentSortDirection
        {
            get { return this._currentSortDirection; }
            private set
            {
                if (this._currentSortDirection == value)
                    return;
                this._currentSortDirection = value;
                this.OnPropertyChanged();
                Array.ForEach(SortOrderDerivedProperties, name => this.OnPropertyChanged(name));
                this.SaveSortOrder();
            }
        }

        public String BlankIdSortIconKind { get { return this.SortDirectionIconFor(SortKey.BlankId); } }
        public String CreationDateSortIconKind { get { return this.SortDirectionIconFor(SortKey.CreationDate); } }
        public String ModificationDateSortIconKind { get { return this.SortDirectionIconFor(SortKey.ModificationDate); } }
        public String RemainingSpaceSortIconKind { get { return this.SortDirectionIconFor(SortKey.RemainingSpace); } }

        public String SortButtonState_BlankId { get { return this.SortButtonStateFor(SortKey.BlankId); } }
        public String SortButtonState_CreationDate { get { return this.SortButtonStateFor(SortKey.CreationDate); } }
        public String SortButtonState_ModificationDate { get { return this.SortButtonStateFor(SortKey.ModificationDate); } }
        public String SortButtonState_RemainingSpace { get { return this.SortButtonStateFor(SortKey.RemainingSpace); } }

        /// <summary>
        /// Returns "Inactive" for any key other than the current one, and otherwise the direction
        /// name used by the view.
        /// </summary>
        private String SortButtonStateFor(SortKey key)
        {
            if (this.CurrentSortKey != key)
                return "Inactive";
            switch (this.CurrentSortDirection)
            {
                case SortDirection.Ascending:
                    return "Ascending";
                case SortDirection.Descending:
                    return "Descending";
                default:
                    return "Inactive";
            }
        }

        /// <summary>
        /// Inactive keys show a down arrow, the same icon as the active key sorted descending.
        /// </summary>
        private String SortDirectionIconFor(SortKey key)
        {
            // Use the sort direction "terminology" for the arrow icon.
            if (this.CurrentSortKey != key)
                return "ArrowDown";
            switch (this.CurrentSortDirection)
            {
                case SortDirection.Ascending:
                    return "ArrowUp";
                case SortDirection.Descending:
                    return "ArrowDown";
                default:
                    return "None";
            }
        }

        /// <summary>
        /// Sets both sort key and sort direction.
        /// </summary>
        private void SetSortOrder(SortKey key, SortDirection direction)
        {
            this.CurrentSortKey = key;
            this.CurrentSortDirection = direction;
}

        /// <summary>
        /// Toggles both sort direction and sort key.
        /// </summary>
        private void ToggleSortOrder(SortKey key)
        {
            // A repeated key reverses the direction, and a new key starts Descending. For example,
            // from BlankId Descending, clicking BlankId gives Ascending, while clicking
            // CreationDate gives CreationDate Descending. Both setters save to the settings, so
            // one click can write twice.
            if (key == this.CurrentSortKey)
                this.CurrentSortDirection = this.CurrentSortDirection == SortDirection.Ascending ? SortDirection.Descending : SortDirection.Ascending;
            else
                this.CurrentSortDirection = SortDirection.Descending;

            switch (key)
            {
                case SortKey.BlankId:
                    this.CurrentSortKey = SortKey.BlankId;
                    break;
                case SortKey.CreationDate:
                    this.CurrentSortKey = SortKey.CreationDate;
                    break;
                case SortKey.ModificationDate:
                    this.CurrentSortKey = SortKey.ModificationDate;
                    break;
                case SortKey.RemainingSpace:
                    this.CurrentSortKey = SortKey.RemainingSpace;
                    break;
            }
            // Reorders both lists right away instead of waiting for the next refresh.
            this.SortBlankList();
        }

        #endregion
        #region --- Updating ---

        /// <summary>
        /// Index 0 flips the height mode between 0 and 1, shows the icon of the new mode and
        /// re-runs the filter; from mode 0 the icon becomes LessThanOrEqual and the mode becomes 1.
        /// Any other index throws.
        /// </summary>
        private void OnFilterButtonStatusChanged(Int32 index)
        {
            if (index == 0)
            {
                if (_heightButtonStatus == 0) { HeightButtonIconKind = "LessThanOrEqual"; }
                else { HeightButtonIconKind = "GreaterThanOrEqual"; }

                _heightButtonStatus = (_heightButtonStatus + 1) % 2;

                OnBlankArchiveFilterChanged();
            }
            else throw new Exception();

        }

        /// <summary>
        /// Invoke the BlankArchive logic to refresh the archive structure.Deleted Blocks will be removed and
        /// new Blocks will be added if any exists.
        /// </summary>
        /// 
        public void RefreshArchive()
        {
            try
            {
                // A missing archive folder falls back to an "Archiv" folder under the user data
                // path, which is created and written back to the setting.
                string archiveDir = GlobalV.S[(int)HK.Set.ArchiveFolder].GetVal().ToString();
                if (!Directory.Exists(archiveDir))
                {
                    archiveDir = Path.Combine(ApplicationInfo.UserDataPath, "Archiv");
                    Directory.CreateDirectory(archiveDir);
                    GlobalV.S[(int)HK.Set.ArchiveFolder].SetValue(archiveDir, 0);
                }

                // Subfolder paths in natural order, so newly found blanks are appended in that
                // order.
                List<string> blanks = (from abc in Directory.EnumerateDirectories(archiveDir) select abc).ToList();
                blanks.Sort(StrCmpLogicalW);


                Boolean change = false;

                // Works on copies, so the published lists change only when something was added or
                // removed.
                List<BlankViewModel> newList = new List<BlankViewModel>(AllBlanks);
                List<BlankViewModel> UsableNewList = new List<BlankViewModel>(UsableBlanks);

                // Walks backwards so RemoveAt does not shift entries that are still to be visited.
                for (int i = newList.Count - 1; i >= 0; i--)
                {
                    if (!Directory.Exists(newList[i].Blank.FolderName) || _oldArchiveDirectory != archiveDir)
                    {
                        newList.RemoveAt(i);
                        change = true;
                    }
                }

                _oldArchiveDirectory = archiveDir;

                for (int i = 0; i <= blanks.Count - 1; i++)
                {
                    // Each folder is compared and opened with a trailing backslash, and BD.dcm or
                    // BD.json is looked up directly under it, as in "D:\Archiv\B17\BD.json".
                    string blankDir = blanks[i] + "\\";
                    if (!newList.Exists(b => b.Blank.FolderName == blankDir))
                    {
                        if (File.Exists(blankDir + "BD.dcm") ||
                            File.Exists(blankDir + "BD.json"))
                        {
                            try
                            {
                                var blankVm = new BlankViewModel(blankDir);
                                // A blank that fails IsValidBlank is skipped without marking a
                                // change, so it is tried again on the next scan; a constructor
                                // exception is swallowed the same way.
                                if (!IsValidBlank(blankVm.Blank))
                                    continue;

                                // UsableNewList is reversed once, just before the first addition
                                // in a pass, unless a removal in this pass has already set change.
                                if (!change)
                                    UsableNewList.Reverse();

                                change = true;
                                UsableNewList.Add(blankVm);
                                newList.Add(blankVm);
                            }
                            catch
                            {
                                // Not a blank directory
                            }
                        }
                    }
                }

                // The backing fields are set without notification. RefreshView then rebuilds both
                // lists through the properties, which raises PropertyChanged, and the filter is
                // applied to the result.
                if (change)
                {
                    _allBlanks = newList;
                    _usableBlanks = UsableNewList;
                    RefreshView(false);
                    OnBlankArchiveFilterChanged();
                }
            }
            catch (Exception e)
            {
                // A failure before the final assignments leaves both lists as they were; the
                // exception is only logged.
                ExceptionHandler.TraceException(e);
            }
        }

        /// <summary>
        /// A blank is valid when its first shape has a material index of 0 or more and the material
        /// looked up by its MaterialID reports the same number as camMaterialCode.
        /// </summary>
        private bool IsValidBlank(Blank blank)
        {
            var shape = blank.GetShape(0);

            if (shape.MaterialIndex < 0)
            {
                return false;
            }
            if (shape.MaterialID != Convert.ToInt32(GetMaterialByID(shape.MaterialID).camMaterialCode))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rebuilds both lists from AllBlanks as new view models and drops invalid blanks.
        /// AllBlanks keeps every valid blank. UsableBlanks keeps only those usable on the machine
        /// series in the settings, allowed on this tab and matching the selected holder type. Both
        /// lists end sorted.
        /// </summary>
        public void RefreshView(bool resetSortOrder = true)
        {
            List<BlankViewModel> tempUsableBlanks = new List<BlankViewModel>();
            List<BlankViewModel> tempAllBlanks = new List<BlankViewModel>();

            for (int i = AllBlanks.Count - 1; i >= 0; i--)
            {
                // For a FolderName ending in a backslash, such as "D:\Archiv\Z4B\", the first step
                // gives "D:\Archiv\Z4B" and the second gives "Z4B", the last folder name. With
                // GlobalV.IsZ4CAM at 1, any other name leaves the blank out of both lists.
                var blankGroupDirectory = AllBlanks[i].Blank.FolderName.Substring(0, AllBlanks[i].Blank.FolderName.LastIndexOf(@"\"));
                var blankGroup = blankGroupDirectory.Substring(blankGroupDirectory.LastIndexOf(@"\") + 1);
                if (GlobalV.IsZ4CAM == 1)
                {
                    if (!blankGroup.Equals("Z4B"))
                        continue;
                }


                // A blank absent from UsableBlanks counts as nested here, so on the blank tab a
                // block or prefab blank that is not yet listed is left out.
                int index = UsableBlanks.FindIndex(f => f.Blank.FolderName == AllBlanks[i].Blank.FolderName);
                var isNested = index == -1 || UsableBlanks[index].Blank.IsNested;
                var shape = AllBlanks[i].Blank.GetShape(0);

                if (IsValidBlank(AllBlanks[i].Blank))
                {
                    // One of three holder conditions must hold: the material's holder equals
                    // SelectedHolderType; or DiscHolder is selected and the material is neither
                    // flagged 1 by MaterialIsPreFabAb nor a BlockHolder material; or BlockHolder
                    // is selected and the material is not a DiscHolder one. With
                    // SelectedHolderType null, none holds.
                    if (EngineSets.BlankUsableOnMachine(shape, Convert.ToInt16(GlobalV.S[(int)HK.Set.Series].GetVal()), AllBlanks[i].Blank.EngineType)
                        && IsBlankDisplayedOnCurrentTab(shape.MaterialID, isNested)
                        && ((SelectedHolderType.HasValue
                             && Material.GetMaterialHolderType(shape.MaterialID) == SelectedHolderType)
                            || (MaterialIsPreFabAb(shape.MaterialID) != 1
                                && Material.GetMaterialHolderType(shape.MaterialID) != CAMMaterialHolderType.BlockHolder
                                && SelectedHolderType == CAMMaterialHolderType.DiscHolder)
                            || (Material.GetMaterialHolderType(shape.MaterialID) != CAMMaterialHolderType.DiscHolder
                                && SelectedHolderType == CAMMaterialHolderType.BlockHolder))
                       )
                    {
                        // A blank that is already listed keeps its current filter result; one not
                        // listed yet is shown. Hidden ones stay listed, so a later filter change can
                        // show them again.
                        tempUsableBlanks.Add(new BlankViewModel(AllBlanks[i].Blank.FolderName) { BlankVisibility = index == -1 ? Visibility.Visible : UsableBlanks[index].BlankVisibility });
                    }

                    // AllBlanks entries are new view models without the previous filter result.
                    // RefreshArchive re-applies the filter after this call, but the
                    // "BlankTabCallRefreshView" handler does not.
                    tempAllBlanks.Add(new BlankViewModel(AllBlanks[i].Blank.FolderName));
                }
            }
            SortBlankList(tempUsableBlanks);
            UsableBlanks = tempUsableBlanks;
            SortBlankList(tempAllBlanks);
            AllBlanks = tempAllBlanks;
        }

        /// <summary>
        /// The archive view accepts every blank. The blank tab rejects nested blanks whose material
        /// shape is Block or Prefab.
        /// </summary>
        private bool IsBlankDisplayedOnCurrentTab(int materialID, bool isNested)
        {
            switch(ViewKind)
            {
                case ViewKinds.BlankArchive:
                    return true; // always show everything from the archive

                case ViewKinds.BlankTab:
                    // filter the blanks for the current tab
                    CAMMaterialShape shape = GetMaterialShape(materialID);
                    if (isNested && (shape == CAMMaterialShape.Block || shape == CAMMaterialShape.Prefab))
                    {
                        return false;
                    }
                    return true;
            }

            return true;
        }

        /// <summary>
        /// Stores key and direction as integers in the settings for the current ViewKind; for
        /// example, RemainingSpace Descending is stored as 3 and 1.
        /// </summary>
        protected void SaveSortOrder()
        {
            switch (this.ViewKind) {
                case BlankTabViewModel.ViewKinds.BlankArchive:
                    GlobalV.S[(int)HK.Set.DefaultBlankArchiveSortKey].SetValue((int)this.CurrentSortKey);
                    GlobalV.S[(int)HK.Set.DefaultBlankArchiveSortDirection].SetValue((int)this.CurrentSortDirection);
                    break;
                case BlankTabViewModel.ViewKinds.BlankTab:
                    GlobalV.S[(int)HK.Set.DefaultBlankTabSortKey].SetValue((int)this.CurrentSortKey);
                    GlobalV.S[(int)HK.Set.DefaultBlankTabSortDirection].SetValue((int)this.CurrentSortDirection);
                    break;
            }
        }

        /// <summary>
        /// A stored -1 means no order was saved and selects the default. Because the setters save
        /// on every change, loading can write the same values back.
        /// </summary>
        protected void LoadSortOrder()
        {
            var sortKey = -1;
            var sortDirection = -1;
            switch (this.ViewKind) {
                case BlankTabViewModel.ViewKinds.BlankArchive:
                    sortKey = Convert.ToInt32(GlobalV.S[(int) HK.Set.DefaultBlankArchiveSortKey].GetVal());
                    sortDirection = Convert.ToInt32(GlobalV.S[(int) HK.Set.DefaultBlankArchiveSortDirection].GetVal());
                    break;
                case BlankTabViewModel.ViewKinds.BlankTab:
                    sortKey = Convert.ToInt32(GlobalV.S[(int) HK.Set.DefaultBlankTabSortKey].GetVal());
                    sortDirection = Convert.ToInt32(GlobalV.S[(int)HK.Set.DefaultBlankTabSortDirection].GetVal());
                    break;
            }

            this.CurrentSortKey = (SortKey)(sortKey != -1 ? sortKey : (int)DEFAULT_SORT_KEY);
            this.CurrentSortDirection = (SortDirection)(sortDirection != -1 ? sortDirection : (int)DEFAULT_SORT_DIRECTION);
        }

        #endregion
        #region --- Utility ---

        /// <summary>
        /// Builds a new blank for the waiting prefabs and loads it. With no prefabs it does
        /// nothing; with more than six it shows a message and switches the top tab control to index
        /// 0 instead.
        /// </summary>
        private void OnPrefabLoadButtonPressed()
        {
            if (!Prefabs.Any())
                return;

            if (Prefabs.Count > 6)
            {
                var dummy = "";
                MessageWindowLogic.OpenDialog("Prefab.TooManyPrefabs".Tx(), MessageWindowLogic.Style.OK, ref dummy, true);
                Minidiator.Send("MainTopTabControlSelectedIndexUpdated", 0);
                return;
            }

            bool success = false;
            try
            {
                // The work is queued at Background priority on the current thread's dispatcher and
                // runs later, so the outer catch sees only failures in queuing it.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
                {
                    try
                    {
                        Minidiator.Send("SetIsWindowLoading", true);

                        // Resets nesting, then blocks this thread for 500 ms before clearing the
                        // block workflow.
                        Nesting.Reset_Renamed(0, Nesting.GetBlank() != null, false);
                        Thread.Sleep(500);

                        Minidiator.Send("BlockWorkflowClearAllBlocks", null);

                        Minidiator.Send("NewBlankCallDefine", new object[] { false });
                        // The new blank uses the material code selected in the first prefab's
                        // combo box.
                        var newBlankData = new object[] {
                            true, Prefabs[0].MaterialCodes[Prefabs[0].MaterialsSelectedIndex]};
                        string NewBlankFileName = Minidiator.Send("NewBlankGenerateNewBlankSilently", newBlankData).ToString();

                        if (NewBlankFileName is null)
                            return;

                        // need to update the archive immediatly (otherwise the blank won't be found
                        RefreshArchive();

                        var indexNewBlank = Convert.ToInt32(Mediator.Instance.Send("BlankTabGetBlankIndexByFolderName", NewBlankFileName)); 
                        success = await UsableBlanks[indexNewBlank].OnLoadBlank(0, true, true);

                        if (!success)
                            return;

                        RefreshView();

                        // After a successful load, each prefab's import folder is unregistered
                        // with "RemoveAvailableSTLwithoutSTLImp" and deleted, and then the list is
                        // emptied.
                        Prefabs.ForEach((PrefabViewModel prefab) =>
                        {
                            if (Directory.Exists(prefab.ImpFolderPath))
                            {
                                Minidiator.Send("RemoveAvailableSTLwithoutSTLImp", prefab.ImpFolderPath);
                                Directory.Delete(prefab.ImpFolderPath, true);
                            }
                        });
                        Prefabs.Clear();

                        Minidiator.Send("MainTabViewModel.SetSelectedMeshType", null);
                        Minidiator.Send("PropertiesUpdateIsAutoPinningEnabled", true);
                        // Auto nesting is switched off for the block-grinding and block-milling
                        // strategies and switched on for any other.
                        if (GetStrategieTyp(GetMaterialIndex(Nesting.GetMaterialID())) != CAMStrategyType.BlockGrinding
                            && GetStrategieTyp(GetMaterialIndex(Nesting.GetMaterialID())) != CAMStrategyType.BlockMilling)
                            Minidiator.Send("PropertiesUpdateIsAutoNestingEnabled", true);
                        else
                            Minidiator.Send("PropertiesUpdateIsAutoNestingEnabled", false);
                    }
                    catch (Exception e)
                    {
                        Minidiator.Send("SetIsWindowLoading", false);
                        ExceptionHandler.ShowException(e);
                    }
                    finally
                    {
                        // Runs on every path, including the early returns, so the loading
                        // indicator is always cleared and the cursor reset. The archive panel is
                        // shown only after a successful load.
                        Minidiator.Send("SetIsWindowLoading", false);
                        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

                        if (success)
                            BlankArchivePanelVisibility = Visibility.Visible;
                    }
                }));
            }

            catch (Exception e)
            {
                Minidiator.Send("SetIsWindowLoading", false);
                ExceptionHandler.ShowException(e);
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Returns at once when the list is already built or when no materials are available.
        /// </summary>
        private void OnBlankTabFillMaterialList()
        {
            // For efficiency, the material list is only filled on demand as soon as the UI is using is.

            var mats = GetMaterials();
            if (this._isMaterialListInitialized || mats == null)
                return;

            this._isMaterialListInitialized = true;
            
            // collect distinct materials
            foreach (var material in mats)
            {
                // Deduplicates by untranslated subgroup name, so a subgroup shared by several
                // materials appears once, under the group of the first of them. These Add calls
                // raise no notification.
                if (!Materials.Any(item => item.Name == material.subgroup.ToString()))
                    Materials.Add(new MaterialEntry { Name = (material.subgroup).ToString(), Category = (material.group).ToString(), IsCategoryUsed = false, CategorySortPosition = NewBlankViewModel.MaterialGroupViewModel.GetSortPosition(material.group.ToString()) });
            }

            // overwrite the name with the translated name
            Materials = Materials.Select(material => new MaterialEntry
            {
                Name = $"Material.SubGroups.{material.Name}".Tx(), Category = $"Material.Groups.{material.Category}".Tx(), IsCategoryUsed = material.IsCategoryUsed, CategorySortPosition = material.CategorySortPosition }).ToList();

            // The list above is replaced with copies whose Name and Category are translated texts,
            // and assigning it raises PropertyChanged. No entry is selected after a build or
            // rebuild.
            MaterialFilterSelectedIndex = -1;
        }


        /// <summary>
        /// Returns the STL at position MeshID to a single-STL state: the reference point is zeroed,
        /// the import image points to PmVS.bmp in its import folder, and drops are allowed. Its
        /// additional STLs are cleared only on request.
        /// </summary>
        private void ResetMeshInsatance(int MeshID, bool resetAdditionalSTLs)
        {
            STLSelectionList[MeshID].CurrentFieldSet = FieldSetType.SingleSTL;
            STLSelectionList[MeshID].iP[(int)WorkConstants.ReferencePoint] = 0;
            STLSelectionList[MeshID].ImportImage = STLSelectionList[MeshID].ImpFolderPath + @"\PmVS.bmp";
            STLSelectionList[MeshID].STLAllowDrop = true;

            if (resetAdditionalSTLs)
            {
                STLSelectionList[MeshID].AdditionalSTLs = new List<STLFileViewModel>();
            }
        }

        private void OnClearMachineTypeFilter()
        {
            MachineTypeSelectedIndex = -1;
            MachineTypeFilter = "";
        }

        /// <summary>
        /// Clears every filter. Only the material-text, unfinished-nesting, multilayer and
        /// machine-type setters re-run the filter, and only when their value actually changes. The
        /// group flag is reset after the material text.
        /// </summary>
        private void ClearFilter()
        {
            MaterialFilterText = "";
            _isMaterialGroupHeaderSelected = false;
            MaterialFilterSelectedIndex = -1;
            HeightFilter = "";
            LotNumberFilter = "";
            BlankNoteFilter = "";
            ColorFilter = "";
            NumberOfColoredLayersFilter = "";
            RemainingSpaceFilter = "";
            BlankIDFilter = "";
            CreationDateFilter = "";
            UnfinishedNestingFilter = false;
            MultilayerFilter = false;
            MachineTypeFilter = "";
            MachineTypeSelectedIndex = -1;
        }

        /// <summary>
        /// Queues the selected blank's load command on the application dispatcher, passing the row
        /// index, instead of running it at once.
        /// </summary>
        private void UseSelectedBlank()
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                SelectedBlank.LoadBlankCommand.Execute(SelectedBlankIndex);
            }), null);
        }

        /// <summary>
        /// Publishes a copy without the given object. If the object is not in the list, only the
        /// notifications happen.
        /// </summary>
        private void DeselectObject(object obj)
        {
            var newList = new List<STLFileViewModel>(STLSelectionList);
            newList.Remove((STLFileViewModel)obj);
            STLSelectionList = newList;
            OnPropertyChanged(nameof(CanUseSelectedBlank));
        }

        /// <summary>
        /// Read from the licensing view model on every access; Licensing_PropertyChanged raises the
        /// change for it.
        /// </summary>
        public List<String> AvailableMachineTypes { get { return MainTabViewModel.Instance.LicensingViewModel.AvailableMachineTypeList; } }

        /// <summary>
        /// Reset filter machine type to be selectable again
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Licensing_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Clearing MachineTypeFilter re-runs the filter if it held a value.
            if(e.PropertyName == nameof(MainTabViewModel.Instance.LicensingViewModel.AvailableMachineTypeList))
            {
                OnPropertyChanged(nameof(AvailableMachineTypes));
                MachineTypeFilter = "";
            }
        }

        /// <summary>
        /// Removing before adding keeps a single subscription: delegates built from the same
        /// instance and method compare equal, so the removal finds any earlier one.
        /// </summary>
        protected void OnIsActiveViewChanged()
        {
            if (IsActiveView)
            {
                blankUpdateTimer.Tick -= new EventHandler(blankUpdateTimer_Tick);
                blankUpdateTimer.Tick += new EventHandler(blankUpdateTimer_Tick);
                OnBlankTabFillMaterialList();
                RefreshArchive();
                OnBlankArchiveFilterChanged();
            } else 
            {
                blankUpdateTimer.Tick -= new EventHandler(blankUpdateTimer_Tick);
            }
        }

        protected void OnViewKindChanged()
        {
            LoadSortOrder();
        }

        /// <summary>
        /// Returns -1 when no folder matches. Paths are compared through PathUtils.PathEquals
        /// rather than plain string equality.
        /// </summary>
        private int GetBlankIndexByFolderName(string folderName)
        {
            return AllBlanks.FindIndex(blank => PathUtils.PathEquals(blank.Blank.FolderName, folderName));
        }

        /// <summary>
        /// Only the active view deletes. A blank in use shows a message and is kept. A blank in the
        /// calculation queue is deleted only if the yes/no dialog returns 1, and its calculation is
        /// cancelled first. A failed folder deletion shows a message.
        /// </summary>
        public void DeleteBlankByFilePath(string blankDir)
        {
            if (!IsActiveView)
                return;

            var removeBlankIndex = GetBlankIndexByFolderName(blankDir);

            var removeBlank = AllBlanks[removeBlankIndex];

            if (removeBlank.Blank.IsBeingUsed)
            {
                MessageWindowLogic.OpenDialog(Module.Language.GEx(716).ToString(), MessageWindowLogic.Style.OK);
                return;
            }

            if (Convert.ToBoolean(Minidiator.Send("MainIsBlankInCalculationQueue", removeBlank.Blank.ID)))
            {
                var boxResult = MessageWindowLogic.OpenDialog("Delete blank cancel calculation".Tx(), MessageWindowLogic.Style.YESNO);

                if (boxResult != 1)
                    return;

                Minidiator.Send("MainCancelBlankCalculation", removeBlank.Blank.ID);
            }

            if (!DeleteBlank(removeBlank.Blank.FolderName, removeBlankIndex))
            {
                MessageWindowLogic.OpenDialog("Blank.UnableToDeleteBlank".Tx(), MessageWindowLogic.Style.OK);
            }

            return;
        }


        #endregion

    }
}
