/*
 * Backs the settings tab, which covers material-group listing, folder and option settings,
 * language choice and context help. OnOpenTab reads each stored value from GlobalV.S into the
 * bindable properties. Several property setters write a changed value straight back into the same
 * GlobalV.S entry, so loading on open also writes those entries again. The constructor registers
 * Mediator handlers that other code uses to open the tab, switch tabs, refresh OEM-specific data,
 * change language or toggle the material panels. Material groups are first built on the first tab
 * open, guarded by _isInitialized. They are rebuilt after each OEM refresh and, once the tab has
 * been opened, after each language change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using Unclassified.TxLib;
using LanguageDefinition = DentalCAM.Localization.Language.LanguageDefinition;

namespace DentalCAM.ViewModels
{
    public class SettingsTabViewModel : ViewModelBase
    {
        /// <summary>
        /// OEM ID for which the Dorrivan holder option is shown; every other OEM gets it hidden.
        /// </summary>
        private const int HolderDorrivanOEMID = 35;

        /// <summary>
        /// Set on the first OnOpenTab. Until then, OnLanguageChange skips rebuilding the material
        /// groups because none have been built yet.
        /// </summary>
        private bool _isInitialized;
        private ObservableCollection<MaterialGroupViewModel> _materialSubGroupNameList;

        /// <summary>
        /// InitializeMaterialGroups replaces this collection with a new sorted instance rather than
        /// sorting in place. The setter's notification is what moves bound views onto the new
        /// order.
        /// </summary>
        public ObservableCollection<MaterialGroupViewModel> MaterialSubGroupNameList
        {
            get { return _materialSubGroupNameList; }
            set
            {
                _materialSubGroupNameList = value;
                OnPropertyChanged("MaterialSubGroupNameList");
            }
        }

        /// <summary>
        /// Shows "?" until a material or a parameter group has been chosen.
        /// </summary>
        private string _materialSettingsHeader = "?";

        public string SelectedMaterialSettingsHeader
        {
            get { return _materialSettingsHeader; }
            set
            {
                // This is the only setter in the class that skips the notification when the value
                // is unchanged.
                if (_materialSettingsHeader != value)
                {
                    _materialSettingsHeader = value;
                    OnPropertyChanged("SelectedMaterialSettingsHeader");
                }
            }
        }

        private string _groupOfParametersTooltip;

        public string GroupOfParametersTooltip
        {
            get { return _groupOfParametersTooltip; }
            set
            {
                _groupOfParametersTooltip = value;
                OnPropertyChanged("GroupOfParametersTooltip");
            }
        }

        /// <summary>
        /// Together with _isGroupOfParamsMode, this remembers which header was last shown so
        /// OnLanguageChange can rebuild it in the new language.
        /// </summary>
        private string _selectedMaterialName;
        private bool _isGroupOfParamsMode;

        /// <summary>
        /// Derived from MainSettingsTabSelectedIndex. Indexes 0 to 2 each map to a help text key,
        /// and any other index yields the literal UNDEFINED_SETTINGS_TAB.
        /// </summary>
        public string HelpText
        {
            get
            {
                switch (MainSettingsTabSelectedIndex)
                {
                    case 0:
                        return Tx.T("MaterialSettings.LearnMore");
                    case 1:
                        return Tx.T("Settings.GeneralSettings.LearnMore");
                    case 2:
                        return Tx.T("Update.LearnMore");
                    default:
                        return "UNDEFINED_SETTINGS_TAB";
                }
            }
        }
        /// <summary>
        /// HelpCommand hands this topic key to InvokeHelp. It uses the same index mapping as
        /// HelpText; for example, index 1 gives "program-settings".
        /// </summary>
        public string HelpTopic
        {
            get
            {
                switch (MainSettingsTabSelectedIndex)
                {
                    case 0:
                        return "material-settings";
                    case 1:
                        return "program-settings";
                    case 2:
                        return "machines-updates";
                    default:
                        return "UNDEFINED_SETTINGS_TAB";
                }
            }
        }

        public DelegateCommand HelpCommand { get; private set; }

        private int _mainSettingsTabSelectedIndex;

        public int MainSettingsTabSelectedIndex
        {
            get { return _mainSettingsTabSelectedIndex; }
            set
            {
                // HelpText and HelpTopic have no backing fields, so their notifications are raised
                // here whenever the tab index changes.
                _mainSettingsTabSelectedIndex = value;
                OnPropertyChanged("MainSettingsTabSelectedIndex");
                OnPropertyChanged("HelpText");
                OnPropertyChanged("HelpTopic");
            }
        }

        private int _machineTypeSelectedIndex;

        public int MachineTypeSelectedIndex
        {
            get { return _machineTypeSelectedIndex; }
            set
            {
                _machineTypeSelectedIndex = value;
                OnPropertyChanged("MachineTypeSelectedIndex");
            }
        }

        private string _archiveFolderText;

        public string ArchiveFolderText
        {
            get { return _archiveFolderText; }
            set
            {
                _archiveFolderText = value;
                // Writes through to the ArchiveFolder entry on every set, including the load done
                // in OnOpenTab.
                GlobalV.S[(int) ParameterAddresses.HK.Set.ArchiveFolder].SetValue(value);
                OnPropertyChanged("ArchiveFolderText");
            }
        }

        public DelegateCommand FolderBrowserPressedCommand { get; private set; }

        private string _folderForProcessingData;

        public string FolderForProcessingData
        {
            get { return _folderForProcessingData; }
            set
            {
                _folderForProcessingData = value;
                GlobalV.S[(int) ParameterAddresses.HK.Set.TransferFolder].SetValue(value);
                OnPropertyChanged("FolderForProcessingData");
            }
        }

        private string _automaticSTLImportFolder;

        public string AutomaticSTLImportFolder
        {
            get { return _automaticSTLImportFolder; }
            set
            {
                _automaticSTLImportFolder = value;
                GlobalV.S[(int) ParameterAddresses.HK.Set.STLimpPath].SetValue(value);
                OnPropertyChanged("AutomaticSTLImportFolder");
            }
        }


        private bool _isUseMetadataChecked;

        public bool IsUseMetadataChecked
        {
            get { return _isUseMetadataChecked; }
            set
            {
                _isUseMetadataChecked = value;
                // The checkbox state is stored as a byte: true becomes 1 and false becomes 0. The
                // other checkbox setters below follow the same pattern.
                GlobalV.S[(int) ParameterAddresses.HK.Set.UseMetadata].SetValue(Convert.ToByte(value));
                OnPropertyChanged("IsUseMetadataChecked");
            }
        }

        private bool _isAutomaticPositioningChecked;

        public bool IsAutomaticPositioningChecked
        {
            get { return _isAutomaticPositioningChecked; }
            set
            {
                _isAutomaticPositioningChecked = value;
                GlobalV.S[(int) ParameterAddresses.HK.Set.AutomaticPositioningEnabled].SetValue(Convert.ToByte(value));
                OnPropertyChanged("IsAutomaticPositioningChecked");
            }
        }

        public DelegateCommand Dentalcam8ArchiveUploadCommand { get; private set; }

        private bool _isAutomaticPinningChecked;

        public bool IsAutomaticPinningChecked
        {
            get { return _isAutomaticPinningChecked; }
            set
            {
                _isAutomaticPinningChecked = value;
                GlobalV.S[(int) ParameterAddresses.HK.Set.AutomaticPinningEnabled].SetValue(Convert.ToByte(value));
                OnPropertyChanged("IsAutomaticPinningChecked");
            }
        }

        private bool _isHolderDorrivanChecked;

        public bool IsHolderDorrivanChecked
        {
            get { return _isHolderDorrivanChecked; }
            set
            {
                _isHolderDorrivanChecked = value;
                // The holder checkbox is persisted in the Aiditehalter entry.
                GlobalV.S[(int) ParameterAddresses.HK.Set.Aiditehalter].SetValue(Convert.ToByte(value));
                OnPropertyChanged("IsHolderDorrivanChecked");
            }
        }

        private Visibility _holderDorrivanVisibility;

        public Visibility HolderDorrivanVisibility
        {
            get { return _holderDorrivanVisibility; }
            set
            {
                _holderDorrivanVisibility = value;
                OnPropertyChanged("HolderDorrivanVisibility");
            }
        }

        private string _dorrivanHolderText;

        public string DorrivanHolderText
        {
            get { return _dorrivanHolderText; }
            set
            {
                _dorrivanHolderText = value;
                OnPropertyChanged("DorrivanHolderText");
            }
        }

        private bool _isBaseJobIDOnCreationDateChecked;

        public bool IsBaseJobIDOnCreationDateChecked
        {
            get { return _isBaseJobIDOnCreationDateChecked; }
            set
            {
                _isBaseJobIDOnCreationDateChecked = value;
                OnPropertyChanged("IsBaseJobIDOnCreationDateChecked");
            }
        }

        private List<LanguageDefinition> _availableLanguages;

        public List<LanguageDefinition> AvailableLanguages
        {
            get { return _availableLanguages; }
            set
            {
                _availableLanguages = value;
                OnPropertyChanged("AvailableLanguages");
            }
        }

        private int _selectedLanguageIndex;

        public int SelectedLanguageIndex
        {
            get { return _selectedLanguageIndex; }
            set
            {
                _selectedLanguageIndex = value;
                OnPropertyChanged("SelectedLanguageIndex");
                // Every set, even to the same index, reapplies the language and runs all the
                // refreshes in OnLanguageChange.
                OnLanguageChange();
            }
        }

        private Visibility _materialSettingsPanelVisibility;

        public Visibility MaterialSettingsPanelVisibility
        {
            get { return _materialSettingsPanelVisibility; }
            set
            {
                _materialSettingsPanelVisibility = value;
                OnPropertyChanged("MaterialSettingsPanelVisibility");
            }
        }

        private Visibility _materialGroupSettingsPanelVisibility;

        public Visibility MaterialGroupSettingsPanelVisibility
        {
            get { return _materialGroupSettingsPanelVisibility; }
            set
            {
                _materialGroupSettingsPanelVisibility = value;
                OnPropertyChanged("MaterialGroupSettingsPanelVisibility");
            }
        }

        private string _storagePeroidForCalculatedObjects;

        public string StoragePeroidForCalculatedObjects
        {
            get { return _storagePeroidForCalculatedObjects; }
            set
            {
                _storagePeroidForCalculatedObjects = value;
                OnPropertyChanged("StoragePeroidForCalculatedObjects");
            }
        }

        public DelegateCommand MaterialSubGroupNameListSelectionChangedCommand { get; private set; }
        public DelegateCommand BaseJobIDCheckedCommand { get; private set; }
        public DelegateCommand StoragePeriodChangedCommand { get; private set; }

        public SettingsTabViewModel()
        {
            // The parameter selects which folder to browse; the index mapping is in
            // OnFolderBrowserPressed.
            FolderBrowserPressedCommand = new DelegateCommand((parameter) =>
            {
                OnFolderBrowserPressed(parameter);
            });
            // Sends its message through Minidiator, not Mediator.Instance, and ignores the command
            // parameter.
            Dentalcam8ArchiveUploadCommand = new DelegateCommand((parameter) =>
            {
                Minidiator.Send("ImportDentalcam8Blanks");
            });

            // The IsBaseJobIDOnCreationDateChecked setter does not write through. The stored
            // DataID entry changes only when the view runs this command, which reads the property
            // at that moment.
            BaseJobIDCheckedCommand = new DelegateCommand((parameter) =>
            {
                GlobalV.S[(int)ParameterAddresses.HK.Set.DataID].SetValue(Convert.ToByte(IsBaseJobIDOnCreationDateChecked));
            });

            // Normalises the typed text to a whole number before storing it. Leading zeros are
            // stripped, a comma is treated as a decimal point, and everything from the first point
            // onward is dropped. For example, "007,9" becomes "7,9", then "7.9", then "7", and 7
            // is stored. Both "000" and ".5" end as "0". Each step assigns through the property,
            // so the bound text box also shows the normalised text.
            StoragePeriodChangedCommand = new DelegateCommand((parameter) =>
            {
                StoragePeroidForCalculatedObjects = StoragePeroidForCalculatedObjects.TrimStart('0');
                if (string.IsNullOrWhiteSpace(StoragePeroidForCalculatedObjects))
                    StoragePeroidForCalculatedObjects = "0";

                StoragePeroidForCalculatedObjects = StoragePeroidForCalculatedObjects.Replace(",", ".");
                if (StoragePeroidForCalculatedObjects.Contains("."))
                    StoragePeroidForCalculatedObjects = StoragePeroidForCalculatedObjects.Substring(0,StoragePeroidForCalculatedObjects.IndexOf("."));
                // This second empty check catches input that began with a point, where
                // Substring(0, 0) leaves nothing.
                if (string.IsNullOrWhiteSpace(StoragePeroidForCalculatedObjects))
                    StoragePeroidForCalculatedObjects = "0";

                int storageValue = Convert.ToInt32(StoragePeroidForCalculatedObjects);

                GlobalV.S[(int) ParameterAddresses.HK.Set.CountDaysDataBackup].SetValue((int) storageValue);
            });

            // Switches the header to group-of-parameters mode and forgets any selected single
            // material. The parameter is the index of the chosen group in
            // MaterialSubGroupNameList.
            MaterialSubGroupNameListSelectionChangedCommand = new DelegateCommand((parameter) =>
            {
                _isGroupOfParamsMode = true;
                _selectedMaterialName = null;
                SelectedMaterialSettingsHeader = Tx.T("MaterialSettings.GroupOfParameters");
                // Holds the group index as received and the MaterialID of that group's first
                // material. MaterialNames[0] requires the group to hold at least one material.
                Object[] Parameters = new Object[]
                {
                    parameter,
                    MaterialSubGroupNameList[Convert.ToInt32(parameter)].MaterialNames[0].MaterialID
                };
                // Requests a save first, then sends the define message carrying the group index
                // and material ID.
                Mediator.Instance.Send("MaterialGroupSettingsCallSave");
                Mediator.Instance.Send("MaterialGroupSettingsCallDefine", Parameters);
            });
            HelpCommand = new DelegateCommand((param) =>
            {
                MainTabViewModel.Instance.InvokeHelp(HelpTopic);
            });

            Mediator.Instance.Register("MainSettingsTabOpened", (parameter) => { OnOpenTab(); });
            // The handler returns the value of the assignment, so the sender gets the new index
            // back.
            Mediator.Instance.Register("SettingsUpdateMainSelectedTab", (parameter) => { return MainSettingsTabSelectedIndex = Convert.ToInt32(parameter); });
            Mediator.Instance.Register("SettingsUpdateOEMSpecificInfo", (parameter) => { UpdateOEMSpecificInfo(); });
            // Hands out the current collection instance. After InitializeMaterialGroups runs, the
            // property holds a different object.
            Mediator.Instance.Register("SettingsGetMaterialSubGroupList", (parameter) => { return MaterialSubGroupNameList; });
            Mediator.Instance.Register("SettingsMaterialSettingsPanelVisibilityUpdated", (parameter) =>
                                                                         {
                                                                             // True shows the single-material panel and collapses
                                                                             // the group panel; false does the reverse.
                                                                             if (Convert.ToBoolean(parameter))
                                                                             {
                                                                                 MaterialSettingsPanelVisibility = Visibility.Visible;
                                                                                 MaterialGroupSettingsPanelVisibility = Visibility.Collapsed;
                                                                             }
                                                                             else
                                                                             {
                                                                                 MaterialSettingsPanelVisibility = Visibility.Collapsed;
                                                                                 MaterialGroupSettingsPanelVisibility = Visibility.Visible;
                                                                             }
                                                                         });

            MaterialSubGroupNameList = new ObservableCollection<MaterialGroupViewModel>();
            // Hidden until a panel-visibility message arrives. The group panel field keeps
            // default(Visibility), which is Visible.
            MaterialSettingsPanelVisibility = Visibility.Hidden;
            
            _isInitialized = false;

            GroupOfParametersTooltip = Tx.T("MaterialSettings.GroupOfParameters");
           
            // Language codes arrive as objects and are parsed from their string form.
            Mediator.Instance.Register("ChangeLanguage", (parameter) => { ChangeLanguage(Int32.Parse(parameter.ToString())); });

            // Copies Language.Languages into a new list. SelectedLanguageIndex and ChangeLanguage
            // index into this copy.
            List<LanguageDefinition> availableLanguages = new List<LanguageDefinition>();
            foreach (LanguageDefinition l in DentalCAM.Localization.Language.Languages)
            {
                availableLanguages.Add(l);
            }
            AvailableLanguages = new List<LanguageDefinition>(availableLanguages);
        }

        /// <summary>
        /// Handles the single-material case. It stores the name so OnLanguageChange can re-render
        /// the header, and it leaves group mode.
        /// </summary>
        public void MaterialSelectionChanged(string materialName)
        {
            _selectedMaterialName = materialName;
            _isGroupOfParamsMode = false;
            SelectedMaterialSettingsHeader = materialName + " " + Tx.T("Settings.MaterialSettings");
        }

        /// <summary>
        /// Maps a language code to its position in AvailableLanguages, and an unknown code falls
        /// back to index 0. For example, if the list holds codes A, B, C in that order, code C
        /// gives index 2.
        /// </summary>
        private void ChangeLanguage(Int32 languageCode)
        {
            Int32 languageIndex = 0, i = 0;
            foreach (LanguageDefinition lang in AvailableLanguages)
            {
                if (lang.Code == languageCode)
                {
                    languageIndex = i;
                    break;
                }
                i++;
            }
            // Assigning through the property runs OnLanguageChange from the setter.
            SelectedLanguageIndex = languageIndex;
        }

        /// <summary>
        /// Applies the language at SelectedLanguageIndex, stores its code, clears the cached
        /// indication names and notifies other listeners. It then refreshes every
        /// language-dependent text on this tab. SelectedLanguageIndex must be a valid index into
        /// AvailableLanguages.
        /// </summary>
        private void OnLanguageChange()
        {
            DentalCAM.Localization.Language.SelectLanguage(AvailableLanguages[SelectedLanguageIndex].Code);
            GlobalV.S[(int) ParameterAddresses.HK.Set.Language].SetValue(AvailableLanguages[SelectedLanguageIndex].Code);
            Dialog.InvalidateIndicationNamesCache();

            // update names of automatic nesting strategies since they depend on the language
            Mediator.Instance.Send("PropertiesUpdateAutoNestingStrategies");
            Mediator.Instance.Send("LanguageChanged");
            // Material groups are rebuilt only after the first tab open has built them.
            if (_isInitialized)
                InitializeMaterialGroups();

            GroupOfParametersTooltip = Tx.T("MaterialSettings.GroupOfParameters");
            // HelpText has no field of its own, so its notification is raised here to pick up the
            // new language.
            OnPropertyChanged("HelpText");

            // Rebuilds the header from the remembered mode. If neither a group nor a material has
            // been chosen, the header keeps its current text, such as the initial "?".
            if (_isGroupOfParamsMode)
                SelectedMaterialSettingsHeader = Tx.T("MaterialSettings.GroupOfParameters");
            else
            {
                if (_selectedMaterialName != null)
                    SelectedMaterialSettingsHeader = _selectedMaterialName + " " + Tx.T("Settings.MaterialSettings");
            }
        }

        /// <summary>
        /// Refreshes data tied to the current OEM: it refills a combo through Dialog.FillCombo,
        /// rebuilds the material groups, and shows the holder option only for HolderDorrivanOEMID.
        /// </summary>
        private void UpdateOEMSpecificInfo()
        {
            Dialog.FillCombo(2, false);
            InitializeMaterialGroups();

            if (OEM.Instance.OEMID() == HolderDorrivanOEMID)
            {
                HolderDorrivanVisibility = Visibility.Visible;
            }
            else
            {
                // Hidden, unlike Collapsed, still reserves the option's space in the layout.
                HolderDorrivanVisibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Runs on every MainSettingsTabOpened message. The OEM-specific refresh happens only on
        /// the first open, while the stored values below are reread each time so the tab shows the
        /// current entries.
        /// </summary>
        private void OnOpenTab()
        {
            if (!_isInitialized)
            {
                _isInitialized = true;
                UpdateOEMSpecificInfo();
            }

            // The folder and checkbox setters, except IsBaseJobIDOnCreationDateChecked, write each
            // value back to the entry it was just read from.
            ArchiveFolderText = GlobalV.S[(int) ParameterAddresses.HK.Set.ArchiveFolder].GetVal().ToString();
            FolderForProcessingData = GlobalV.S[(int) ParameterAddresses.HK.Set.TransferFolder].GetVal().ToString();
            AutomaticSTLImportFolder = GlobalV.S[(int) ParameterAddresses.HK.Set.STLimpPath].GetVal().ToString();

            StoragePeroidForCalculatedObjects = GlobalV.S[(int) ParameterAddresses.HK.Set.CountDaysDataBackup].GetVal().ToString();

            IsUseMetadataChecked = Convert.ToBoolean(GlobalV.S[(int) ParameterAddresses.HK.Set.UseMetadata].GetVal());
            IsHolderDorrivanChecked = Convert.ToBoolean(GlobalV.S[(int) ParameterAddresses.HK.Set.Aiditehalter].GetVal());
            IsAutomaticPositioningChecked = Convert.ToBoolean(GlobalV.S[(int) ParameterAddresses.HK.Set.AutomaticPositioningEnabled].GetVal());
            IsAutomaticPinningChecked = Convert.ToBoolean(GlobalV.S[(int) ParameterAddresses.HK.Set.AutomaticPinningEnabled].GetVal());
            IsBaseJobIDOnCreationDateChecked = Convert.ToBoolean(GlobalV.S[(int) ParameterAddresses.HK.Set.DataID].GetVal());
            // Builds the holder label text from three engine names, each looked up by OEM type.
            DorrivanHolderText = Module.Language.GEx("Holder Dorrivan", OEM.Instance.OEMDatabase.OEMName_Engine( (int) BaseOEMType.Ralrovo_VMP_AC5_FZ_2K), OEM.Instance.OEMDatabase.OEMName_Engine((int) BaseOEMType.Ralrovo_VMP_Inspire_HDM), OEM.Instance.OEMDatabase.OEMName_Engine((int) BaseOEMType.ThermoFisher_DentalPro));

        }

        /// <summary>
        /// Rebuilds the group list from Material.GetMaterialSubGroups, creating one
        /// MaterialGroupViewModel per subgroup key. The groups are then sorted by the position of
        /// each key's name in sortOrder. For example, keys PMMA and Opaque end up as Opaque
        /// (position 0) before PMMA (position 2).
        /// </summary>
        private void InitializeMaterialGroups()
        {
            MaterialSubGroupNameList.Clear();
            Dictionary<ParameterAddresses.CAMMaterialSubgroup?, List<Material.NewMaterialData>> materials =
                Material.GetMaterialSubGroups();

            ParameterAddresses.CAMMaterialSubgroup[] sortOrder =
            {
                ParameterAddresses.CAMMaterialSubgroup.Opaque,
                ParameterAddresses.CAMMaterialSubgroup.Translucent,
                ParameterAddresses.CAMMaterialSubgroup.PMMA,
                ParameterAddresses.CAMMaterialSubgroup.Wax,
                ParameterAddresses.CAMMaterialSubgroup.Thermoflexibles,
                ParameterAddresses.CAMMaterialSubgroup.HighPerformancePlastics,
                ParameterAddresses.CAMMaterialSubgroup.Caldefen,
                ParameterAddresses.CAMMaterialSubgroup.Polycarbonate,
                ParameterAddresses.CAMMaterialSubgroup.Acetal,
                ParameterAddresses.CAMMaterialSubgroup.ModelPlaster,
                ParameterAddresses.CAMMaterialSubgroup.Ceramics,
                ParameterAddresses.CAMMaterialSubgroup.HybridCeramics,
                ParameterAddresses.CAMMaterialSubgroup.CoCr,
                ParameterAddresses.CAMMaterialSubgroup.SinterCoCr,
                ParameterAddresses.CAMMaterialSubgroup.TitaniumGrade2,
                ParameterAddresses.CAMMaterialSubgroup.TitaniumGrade4,
                ParameterAddresses.CAMMaterialSubgroup.TitaniumGrade5,
                ParameterAddresses.CAMMaterialSubgroup.Composites,
                ParameterAddresses.CAMMaterialSubgroup.FiberComposites
            };
            // Keyed by enum names as strings so it matches the key.ToString() text each group is
            // built with.
            var orderMap = new Dictionary<string,int>();

            foreach (var key in materials.Keys)
            {
                for (int i = 0; i < sortOrder.Length; i++)
                {
                    orderMap[sortOrder[i].ToString()] = i;
                }

                // Entries are first added to the current collection in dictionary order. The
                // sorted result then becomes a new collection.
                MaterialSubGroupNameList.Add(new MaterialGroupViewModel(key.ToString(), materials[key]));
            }
            var groupSorted = MaterialSubGroupNameList.ToList();
            groupSorted.Sort((x, y) => orderMap[x.MaterialSubGroupName].CompareTo(orderMap[y.MaterialSubGroupName]));
            MaterialSubGroupNameList = new ObservableCollection<MaterialGroupViewModel>(groupSorted);
        }

        /// <summary>
        /// The parameter picks the folder: 0 for the archive, 1 for processing data, 2 for
        /// automatic STL import. Each branch opens a folder dialog starting at the current path and
        /// applies the result only if a non-empty path came back, so an empty result leaves the
        /// setting unchanged. Any other index opens no dialog.
        /// </summary>
        private void OnFolderBrowserPressed(object parameter)
        {
            int index = Convert.ToInt16(parameter);
            string foldersPath = null;

            FileDialogContext fileDialogContext = FileDialogContext.Instance;
            fileDialogContext.SetFileDialogStrategy(new FolderDialogStrategy());

            if (index == 0 )
            {
                fileDialogContext.OpenDialog(ArchiveFolderText, ref foldersPath, 1, "Archive folder");

                if (!string.IsNullOrEmpty(foldersPath))
                {
                    // A different archive folder sends ClearBlankList before the new path is
                    // stored. The comparison reads the stored entry, which still holds the old
                    // path at this point.
                    if (GlobalV.S[(int)ParameterAddresses.HK.Set.ArchiveFolder].GetVal().ToString() != foldersPath)
                    {
                        Mediator.Instance.Send("ClearBlankList");
                    }
                    ArchiveFolderText = foldersPath;
                }
            }
            else if (index == 1)
            {
                fileDialogContext.OpenDialog(FolderForProcessingData, ref foldersPath, 1, "Folder for processing data");

                if (!string.IsNullOrEmpty(foldersPath))
                {
                    FolderForProcessingData = foldersPath;
                }
            }
            else if (index == 2)
            {
                fileDialogContext.OpenDialog(AutomaticSTLImportFolder, ref foldersPath, 1, "Import folder for the automatic STL import method");

                if (!string.IsNullOrEmpty(foldersPath))
                {
                    AutomaticSTLImportFolder = foldersPath;
                }
            }
            // Settings are saved on every call, even when no path was chosen or the index matched
            // no branch.
            Main.SaveSettings();
        }
    }
}
