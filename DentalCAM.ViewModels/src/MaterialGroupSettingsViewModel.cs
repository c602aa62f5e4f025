/*
 * Backs a settings panel for one material subgroup: it loads the milling parameters of one
 * material into bindable properties, builds the lists of optional tools for the subgroup, and
 * writes the edited values back to every material in that subgroup. Control comes in through the
 * Mediator: the constructor registers handlers so that "MaterialGroupSettingsCallDefine" runs
 * Define with a subgroup index and a material ID, and "MaterialGroupSettingsCallSave" runs Save.
 * Save does nothing until Define has run, because _materialSubGroupID stays -1 until then. Values
 * are read and written with Material.GetMSP and Material.SetMSP under MS parameter keys, and
 * LoadToolsState and SaveToolsState map each tool's per-operation checkboxes to those keys in the
 * same way in both directions. The tool-usage sequence is kept both as a list index and as a
 * language-independent value of 0 or 1, so a language change can rebuild the translated list and
 * select the same option again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using Unclassified.TxLib;
using CAMMaterialSubgroup = DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialSubgroup;
using Material = DentalCAM.ViewModels.Module.Material;
using Tools = DentalCAM.ViewModels.Module.Tools;

namespace DentalCAM.ViewModels
{
    using MS = DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS; // inside the namespace: WPF has a global namespace MS
    /// <summary>
    /// Every public property raises OnPropertyChanged with its own name so the view can bind to it,
    /// and the instance holds the state of whichever subgroup Define last loaded.
    /// </summary>
    public class MaterialGroupSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Index into the list returned by the "SettingsGetMaterialSubGroupList" mediator message.
        /// A value of -1 means Define has not run yet and makes Save return at once.
        /// </summary>
        private int _materialSubGroupID;
        private bool _areGrindingToolsVisibile;
        private List<OptionalToolViewModel> _optionalToolsList;
        /// <summary>
        /// Holds the tools whose name starts with "G" for hybrid ceramics and composites, but the
        /// tools that do not start with "G" for ceramics. It stays empty for every other subgroup.
        /// </summary>
        private List<OptionalToolViewModel> _GOptionalToolsList;
        /// <summary>
        /// Value last computed by the DynamicRowHeight setter, which ignores the assigned value
        /// unless OptionalToolsList is empty.
        /// </summary>
        private GridLength _dynamicRowHeight;
        private decimal _remainingAreaOfReducedBarsValue;
        private Visibility _manuallyCheckCavitiesVisibility;
        private bool _isManuallyCheckCavitiesChecked;
        private Visibility _reduceNoiseVisibility;
        private bool _isReduceNoiseOperationChecked;
        /// <summary>
        /// Translated display texts of the two sequence options, sorted alphabetically, so their
        /// order can differ between languages.
        /// </summary>
        private List<string> _toolUsageSequenceList;
        /// <summary>
        /// A value of -1 means no option is selected.
        /// </summary>
        private int _toolUsageSequenceSelectedIndex;
        private decimal _workspaceOverlapValue;
        private float _labelTextSize;
        private float _labelMillingDepth;
        private Visibility _secondGroupOfOptionalToolsVisibility;
        private string _firstToolSectionName;
        private string _secondToolSectionName;
        private Visibility _firstToolSectionNameVisibility;

        /// <summary>
        /// Ensures that the value is never lower than the minimum and never higher than the maximum value.
        /// </summary>
        private void Clamp<T>(ref T value, T minValue, T maxValue) where T : IComparable
        {
            // For RemainingAreaOfReducedBarsValue, 75 becomes 70 and 5 becomes 10, while a value
            // inside the range is left unchanged.
            if (value.CompareTo(maxValue) > 0) { value = maxValue; } // The comparison will be valid only if T implements IComparable
            else if (value.CompareTo(minValue) < 0) { value = minValue; }
        }

        /// <summary>
        /// Setting it also drives ReduceNoiseVisibility, so Define shows the noise-reduction option
        /// together with the grinding tools for ceramics, hybrid ceramics and composites.
        /// </summary>
        public bool AreGrindingToolsVisible
        {
            get { return _areGrindingToolsVisibile; }
            set
            {
                _areGrindingToolsVisibile = value;
                OnPropertyChanged("AreGrindingToolsVisible");
                // Collapsed rather than Hidden, so the option takes no layout space when grinding
                // tools are off.
                ReduceNoiseVisibility = _areGrindingToolsVisibile ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Comparison used by SortToolList. It orders by the first character with "U" always last,
        /// then by characters 1 to 3 in descending order, then by the rest in ascending order.
        /// Example: "C600-A" and "C300-A" share "C", and Compare("600","300") is positive; the
        /// negation makes it negative, so C600 comes before C300. Any "U..." name follows a "G..."
        /// name.
        /// </summary>
        private int CompareTools(OptionalToolViewModel a, OptionalToolViewModel b)
        {
            // An empty name is treated as starting with '0', which comes before any letter in the
            // character comparison.
            char aLetter = a.ToolName.Length > 0 ? a.ToolName[0] : '0';
            char bLetter = b.ToolName.Length > 0 ? b.ToolName[0] : '0';

            if (aLetter != bLetter)
            {
                // This check comes before the plain character order so that U names end up last,
                // even though plain order would put U before V to Z.
                if (aLetter == 'U')
                {
                    return 1;
                }
                else if (bLetter == 'U')
                {
                    return -1;
                }
                // Plain character order. Equal letters were handled above, so this never returns 0
                // here.
                return aLetter <= bLetter ? -1 : 1;
            }

            // Compares up to three characters starting at index 1. The sign is flipped below so
            // that, for digits, larger numbers come first.
            int num = String.Compare(a.ToolName, 1, b.ToolName, 1, 3);
            if (num != 0)
            {
                return -num;
            }
            // Ties are decided by the rest of the name from index 4 on, compared in ascending
            // order for up to 10 characters.
            return String.Compare(a.ToolName, 4, b.ToolName, 4, 10);
        }

        /// <summary>
        /// Main group of optional tools. For Ceramics it holds the "G" tools; for hybrid ceramics
        /// and composites it holds the non-"G" tools; for every other subgroup it holds all tools.
        /// </summary>
        public List<OptionalToolViewModel> OptionalToolsList
        {
            get { return _optionalToolsList; }
            set
            {
                _optionalToolsList = value;
                OnPropertyChanged("OptionalToolsList");
            }
        }

        // Second list for ceramics, hybrid ceramics and composites
        public List<OptionalToolViewModel> GOptionalToolsList
        {
            get { return _GOptionalToolsList; }
            set
            {
                _GOptionalToolsList = value;
                OnPropertyChanged("GOptionalToolsList");
            }
        }

        /// <summary>
        /// 0 px    : 4 columns of tools
        /// 1 star  : 3 columns of tools
        /// 2 stars : 2 columns of tools
        /// 3 stars : 1 column of tools
        /// </summary>
        public GridLength DynamicRowHeight
        {
            get { return _dynamicRowHeight; }
            set
            {
                // The assigned value is used only when OptionalToolsList is empty; otherwise the
                // height follows its count, so 2 tools give 2* and 5 tools give 0 px.
                // GOptionalToolsList does not affect the height. Count is read unconditionally, so
                // the list must be assigned before this setter first runs.
                if (OptionalToolsList.Count >= 4)
                {
                    _dynamicRowHeight = new GridLength(0, GridUnitType.Pixel);
                }
                else if (OptionalToolsList.Count == 3)
                {
                    _dynamicRowHeight = new GridLength(1, GridUnitType.Star);
                }
                else if (OptionalToolsList.Count == 2)
                {
                    _dynamicRowHeight = new GridLength(2, GridUnitType.Star);
                }
                else if (OptionalToolsList.Count == 1)
                {
                    _dynamicRowHeight = new GridLength(3, GridUnitType.Star);
                }
                else
                {
                    // With an empty list the caller's value stands: 4* from the constructor or 4
                    // pixels from Define.
                    _dynamicRowHeight = value;
                }
                OnPropertyChanged("DynamicRowHeight");
            }
        }

        /// <summary>
        /// Minimum value for "Remaining area of reduced bars".
        /// </summary>
        public decimal RemainingAreaOfReducedBarsMinimum
        {
            get { return 10; }
        }

        /// <summary>
        /// Maximum value for "Remaining area of reduced bars".
        /// </summary>
        public decimal RemainingAreaOfReducedBarsMaximum
        {
            get { return 70; }
        }

        /// <summary>
        /// Value for "Remaining area of reduced bars". Valid values are rounded to multiples of 5.
        /// </summary>
        public decimal RemainingAreaOfReducedBarsValue
        {
            get { return _remainingAreaOfReducedBarsValue; }
            set
            {
                // Math.Round on a decimal rounds halves to even. For example, 37 gives 7.4, then
                // 7, then 35. 12.5 gives 2.5, then 2, then 10. 3 gives 0.6, then 1, then 5, which
                // Clamp then raises to 10.
                value = Math.Round(value / 5) * 5; // Valid values are rounded to multiples of 5
                Clamp(ref value, RemainingAreaOfReducedBarsMinimum, RemainingAreaOfReducedBarsMaximum);
                // Skipping an unchanged value avoids a redundant notification. The other numeric
                // setters in this class always notify.
                if (_remainingAreaOfReducedBarsValue == value) { return; }
                _remainingAreaOfReducedBarsValue = value;
                OnPropertyChanged("RemainingAreaOfReducedBarsValue");
            }
        }

        public Visibility ManuallyCheckCavitiesVisibility
        {
            get { return _manuallyCheckCavitiesVisibility; }
            set
            {
                _manuallyCheckCavitiesVisibility = value;
                OnPropertyChanged("ManuallyCheckCavitiesVisibility");
            }
        }

        public bool IsManuallyCheckCavitiesChecked
        {
            get { return _isManuallyCheckCavitiesChecked; }
            set
            {
                _isManuallyCheckCavitiesChecked = value;
                OnPropertyChanged("IsManuallyCheckCavitiesChecked");
            }
        }


        public Visibility ReduceNoiseVisibility
        {
            get { return _reduceNoiseVisibility; }
            set
            {
                _reduceNoiseVisibility = value;
                OnPropertyChanged("ReduceNoiseVisibility");
            }
        }

        public bool IsReduceNoiseOperationChecked
        {
            get { return _isReduceNoiseOperationChecked; }
            set
            {
                _isReduceNoiseOperationChecked = value;
                OnPropertyChanged("IsReduceNoiseOperationChecked");
            }
        }

        public List<string> ToolUsageSequenceList
        {
            get { return _toolUsageSequenceList; }
            set
            {
                _toolUsageSequenceList = value;
                OnPropertyChanged("ToolUsageSequenceList");
            }
        }

        public int ToolUsageSequenceSelectedIndex
        {
            get { return _toolUsageSequenceSelectedIndex; }
            set
            {
                // An index of -1 keeps the previous semantic value, so clearing the selection does
                // not lose the option that LanguageChanged restores. Any other index must be valid
                // for ToolUsageSequenceList, which SetToolUsageSequences reads.
                _toolUsageSequenceSelectedIndex = value;
                // The chosen option's value is kept, so LanguageChanged can select it again.
                if (value != -1)
                    _toolUsageSemanticValue = SetToolUsageSequences(value);
                OnPropertyChanged("ToolUsageSequenceSelectedIndex");
            }
        }

        /// <summary>
        /// Minimum value for "Workspace Overlap".
        /// </summary>
        public decimal WorkspaceOverlapMinimum
        {
            get { return (decimal)-1.8; }
        }

        /// <summary>
        /// Maximum value for "Workspace Overlap".
        /// </summary>
        public decimal WorkspaceOverlapMaximum
        {
            get { return (decimal)1.8; }
        }

        /// <summary>
        /// Value for "Workspace Overlap". Valid values are rounded to one decimal.
        /// </summary>
        public decimal WorkspaceOverlapValue
        {
            get { return _workspaceOverlapValue; }
            set
            {
                // Scales by 10, rounds halves to even, then divides back. For example, 0.46 gives
                // 4.6, then 5, then 0.5. 0.25 gives 2.5, then 2, then 0.2. 2.3 stays 2.3 after
                // rounding and is then clamped to 1.8.
                value = Math.Round(value * 10) / 10; // Valid values are rounded to one decimal.
                Clamp(ref value, WorkspaceOverlapMinimum, WorkspaceOverlapMaximum);
                // There is no equality check, so every assignment notifies, even when the value is
                // unchanged.
                _workspaceOverlapValue = value;
                OnPropertyChanged("WorkspaceOverlapValue");
            }
        }

        /// <summary>
        /// Minimum value for "Label Text Size".
        /// </summary>
        public float LabelTextSizeMinimum
        {
            get { return 2; }
        }

        /// <summary>
        /// Maximum value for "Label Text Size".
        /// </summary>
        public float LabelTextSizeMaximum
        {
            get { return 8; }
        }

        /// <summary>
        /// Value for "Label Text Size".
        /// </summary>
        public float LabelTextSize
        {
            get { return _labelTextSize; }
            set
            {
                // Only clamped, not rounded: 1.5 becomes 2, 9 becomes 8, and 3.7 stays 3.7.
                Clamp(ref value, LabelTextSizeMinimum, LabelTextSizeMaximum);
                _labelTextSize = value;
                OnPropertyChanged("LabelTextSize");
            }
        }

        /// <summary>
        /// Minimum value for "Label Milling Depth".
        /// </summary>
        public float LabelMillingDepthMinimum
        {
            get { return -0.6f; }
        }

        /// <summary>
        /// Maximum value for "Label Milling Depth".
        /// </summary>
        public float LabelMillingDepthMaximum
        {
            get { return 0.6f; }
        }

        /// <summary>
        /// Value for "Label Milling Depth".
        /// </summary>
        public float LabelMillingDepth
        {
            get { return _labelMillingDepth; }
            set
            {
                // Clamped to the range -0.6 to 0.6, so 1.0 becomes 0.6 and -0.8 becomes -0.6, with
                // no rounding.
                Clamp(ref value, LabelMillingDepthMinimum, LabelMillingDepthMaximum);
                _labelMillingDepth = value;
                OnPropertyChanged("LabelMillingDepth");
            }
        }

        /// <summary>
        /// Define shows the second group only for ceramics, hybrid ceramics and composites,
        /// together with the first section title.
        /// </summary>
        public Visibility SecondGroupOfOptionalToolsVisibility
        {
            get { return _secondGroupOfOptionalToolsVisibility; }
            set
            {
                _secondGroupOfOptionalToolsVisibility = value;
                OnPropertyChanged("SecondGroupOfOptionalToolsVisibility");
            }
        }

        /// <summary>
        /// Title of the first group of optional tools.
        /// </summary>
        public string FirstToolSectionName
        {
            // Define sets the title only for the three grinding subgroups. Other subgroups keep
            // the last title, and FirstToolSectionNameVisibility hides it.
            get { return _firstToolSectionName; }
            set
            {
                _firstToolSectionName = value;
                OnPropertyChanged("FirstToolSectionName");
            }
        }

        /// <summary>
        /// Title of the second group of optional tools.
        /// </summary>
        public string SecondToolSectionName
        {
            get { return _secondToolSectionName; }
            set
            {
                _secondToolSectionName = value;
                OnPropertyChanged("SecondToolSectionName");
            }
        }

        public Visibility FirstToolSectionNameVisibility
        {
            get { return _firstToolSectionNameVisibility; }
            set
            {
                _firstToolSectionNameVisibility = value;
                OnPropertyChanged("FirstToolSectionNameVisibility");
            }
        }

        /// <summary>
        /// Registers the mediator handlers, then creates the empty lists before DynamicRowHeight is
        /// set, because that setter reads OptionalToolsList.Count.
        /// </summary>
        public MaterialGroupSettingsViewModel()
        {
            // The parameter must be an object array whose first two items convert to the subgroup
            // index and the material ID, in that order. For example, {2, -1} loads subgroup 2
            // through its first titanium material, or else its first CoCr material.
            Mediator.Instance.Register("MaterialGroupSettingsCallDefine", parameter =>
            {
                Object[] ids = (Object[])parameter;
                this.Define(Convert.ToInt32(ids[0]), Convert.ToInt32(ids[1]));
            });
            // The parameter is ignored, and Save uses the state from the last Define.
            Mediator.Instance.Register("MaterialGroupSettingsCallSave", parameter =>
            {
                this.Save();
            });

            // Both lists must exist before DynamicRowHeight is set below and before Define calls
            // Clear on them.
            OptionalToolsList = new List<OptionalToolViewModel>();
            GOptionalToolsList = new List<OptionalToolViewModel>();
            FirstToolSectionNameVisibility = Visibility.Collapsed;
            SecondGroupOfOptionalToolsVisibility = Visibility.Collapsed;

            // With the list empty, the setter keeps this 4* value.
            DynamicRowHeight = new GridLength(4, GridUnitType.Star);

            // Fills the translated options so that index lookups work before the first Define.
            RefreshToolUsageSequenceList();
            // Without this, the field would keep its default of 0, and Save would write to
            // subgroup 0 before anything was loaded.
            _materialSubGroupID = -1;

            // The rebuilt list is sorted by its new translated texts, so the same option can move
            // to another index, and the stored 0 or 1 is used to find it again. When
            // _toolUsageSemanticValue is -1 or any other value, nothing is selected again and the
            // old index is left as it is.
            Mediator.Instance.Register("LanguageChanged", _ =>
            {
                RefreshToolUsageSequenceList();
                switch (_toolUsageSemanticValue)
                {
                    case 0:
                        ToolUsageSequenceSelectedIndex = FindElementIndexByString(Tx.T("SettingsWindow.Parallel processing"));
                        break;
                    case 1:
                        ToolUsageSequenceSelectedIndex = FindElementIndexByString(Tx.T("SettingsWindow.Individual processing"));
                        break;
                }
            });
        }

        /// <summary>
        /// Language-independent form of the selected sequence: 0 for parallel processing, 1 for
        /// individual processing, and -1 before either is known. It is the same number that is
        /// stored under MS.Sorting_SequenceType.
        /// </summary>
        private int _toolUsageSemanticValue = -1;

        /// <summary>
        /// Loads the settings of one material into the properties and rebuilds both tool lists for
        /// the subgroup. Save later writes these same values to every material of the subgroup.
        /// </summary>
        public void Define(int materialSubGroupID, int materialID)
        {
            _materialSubGroupID = materialSubGroupID;

            Int16 materialIndex;
            // For -1 and -2 there is no single material, so a real material of the subgroup is
            // read instead. Indexing [0] needs the chosen list to be non-empty.
            if (materialID == -1 || materialID == -2 /*special combined materials*/)
            {
                // Pick the first titanium material of the subgroup, else the first CoCr material
                MaterialGroupViewModel mg = (Mediator.Instance.Send("SettingsGetMaterialSubGroupList", null) as ObservableCollection<MaterialGroupViewModel>)[_materialSubGroupID];
                if (mg.TitaniumMaterials.Any())
                {
                    materialID = mg.TitaniumMaterials[0];
                    materialIndex = Material.GetMaterialIndex(materialID, -1);
                }
                else
                {
                    materialID = mg.CoCrMaterials[0];
                    materialIndex = Material.GetMaterialIndex(materialID, -1);
                }
            }
            else
            {
                materialIndex = Material.GetMaterialIndex(materialID, -1);
            }

            // Stored values pass through the setters. A stored bar value of 37 therefore shows as
            // 35, and an out-of-range label size is clamped before display. Save later writes the
            // adjusted values.
            RemainingAreaOfReducedBarsValue = Convert.ToDecimal(Material.GetMSP(materialIndex, MS.Bar_RF));
            // When the stored sequence type is neither 0 nor 1, the index is -1 and the setter
            // leaves _toolUsageSemanticValue alone. The next line therefore sets that field
            // directly from the stored value.
            ToolUsageSequenceSelectedIndex = GetToolUsageSequences(materialIndex);
            _toolUsageSemanticValue = Convert.ToInt32(Material.GetMSP(materialIndex, MS.Sorting_SequenceType));
            IsManuallyCheckCavitiesChecked = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.FitCheck));
            // Uses materialID after any replacement above. Hidden, unlike Collapsed, keeps the
            // checkbox's space in the layout.
            ManuallyCheckCavitiesVisibility = Material.MaterialHasFittingControl(materialID) == 1 || Material.GetMaterialSubgroup(materialID) == CAMMaterialSubgroup.TitaniumGrade5 ? Visibility.Visible : Visibility.Hidden;
            WorkspaceOverlapValue = Convert.ToDecimal(Material.GetMSP(materialIndex, MS.WorkspaceOverlap));
            IsReduceNoiseOperationChecked = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.ReduceNoiseOperation));
            LabelTextSize = (float)Convert.ToDouble(Material.GetMSP(materialIndex, MS.EngravingHeight));
            LabelMillingDepth = (float)Convert.ToDouble(Material.GetMSP(materialIndex, MS.EngravingDepth));

            // Clear and Add change the lists without any notification. The reassignments after the
            // loop raise the change events.
            OptionalToolsList.Clear();
            GOptionalToolsList.Clear();
            // Records the shortened names already added, so each shortened name gives one entry
            // even when several tool numbers share it. The first such tool supplies the operation
            // flags and the cutting diameter.
            List<String> ligoodstoolnames = new List<String>();

            // Enum.Parse throws an ArgumentException unless the subgroup name matches a
            // CAMMaterialSubgroup member name.
            ObservableCollection<MaterialGroupViewModel> subgroup = Mediator.Instance.Send("SettingsGetMaterialSubGroupList", null) as ObservableCollection<MaterialGroupViewModel>;
            CAMMaterialSubgroup materialSubgroup = (CAMMaterialSubgroup)Enum.Parse(typeof(CAMMaterialSubgroup), subgroup[materialSubGroupID].MaterialSubGroupName);

            // These three subgroups get two tool sections and, through AreGrindingToolsVisible,
            // the noise-reduction option.
            if (materialSubgroup == CAMMaterialSubgroup.Ceramics
                || materialSubgroup == CAMMaterialSubgroup.HybridCeramics
                || materialSubgroup == CAMMaterialSubgroup.Composites)
            {
                FirstToolSectionNameVisibility = Visibility.Visible;
                AreGrindingToolsVisible = true;
                SecondGroupOfOptionalToolsVisibility = Visibility.Visible;
            }
            else
            {
                FirstToolSectionNameVisibility = Visibility.Collapsed;
                AreGrindingToolsVisible = false;
                SecondGroupOfOptionalToolsVisibility = Visibility.Collapsed;
            }

            // The titles follow the list split in the loop below. For Ceramics the first list
            // holds the "G" tools, and for the other two subgroups it holds the rest. Other
            // subgroups keep their previous titles, which stay hidden.
            if (materialSubgroup == CAMMaterialSubgroup.Ceramics)
            {
                FirstToolSectionName = "G-Tools";
                SecondToolSectionName = "C-Tools";
            }
            else if (materialSubgroup == CAMMaterialSubgroup.HybridCeramics
                    || materialSubgroup == CAMMaterialSubgroup.Composites)
            {
                FirstToolSectionName = "C-Tools";
                SecondToolSectionName = "G-tools";
            }


            List<Int32> tools = Tools.GetOptionalToolsBySubGroup(materialSubgroup);

            for (int i = 0; i < tools.Count; i++)
            {
                String toolname = Tools.GetToolName(tools[i]);
                int strevind = toolname.IndexOf('-');
                // Keeps the name up to its second '-'. For "X100-A1-B", the first '-' is at index
                // 4 and the second at index 7, giving "X100-A1". Every tool name needs at least
                // two '-', since otherwise IndexOf returns -1 and Substring throws an
                // ArgumentOutOfRangeException.
                String toolnametoadd = toolname.Substring(0, toolname.IndexOf('-', strevind + 1));

                bool isOcclusalSurfacesEnabled = Tools.IsOcclusalSurfacesEnabled(tools[i]);
                bool isBasalSurfacesEnabled = Tools.IsBasalSurfacesEnabled(tools[i]);
                bool isCavitiesEnabled = Tools.IsCavitiesEnabled(tools[i]);
                bool isInlaysOnlaysEnabled = Tools.IsInlaysOnlaysEnabled(tools[i]);
                bool isVeneerEnabled = Tools.IsVeneerEnabled(tools[i]);
                bool isDrillingsEnabled = Tools.IsDrillingsEnabled(tools[i]);
                bool isAttachmentsEnabled = Tools.IsAttachmentsEnabled(tools[i]);
                bool isCClampEnabled = Tools.IsCClampEnabled(tools[i]);

                if (!ligoodstoolnames.Contains(toolnametoadd))
                {
                    ligoodstoolnames.Add(toolnametoadd);
                    // AreGrindingToolsVisible was set above, so this branch covers hybrid ceramics
                    // and composites, where "G" tools go to the second list.
                    if (AreGrindingToolsVisible && materialSubgroup != CAMMaterialSubgroup.Ceramics)
                    {
                        if (toolnametoadd.Substring(0, 1) == "G")
                        {
                            GOptionalToolsList.Add(new OptionalToolViewModel(toolnametoadd, false, isOcclusalSurfacesEnabled, isBasalSurfacesEnabled, isCavitiesEnabled, isInlaysOnlaysEnabled, isVeneerEnabled, isDrillingsEnabled, isAttachmentsEnabled, isCClampEnabled, Tools.GetCuttingDiameter(tools[i])));
                        }
                        else
                        {
                            OptionalToolsList.Add(new OptionalToolViewModel(toolnametoadd, false, isOcclusalSurfacesEnabled, isBasalSurfacesEnabled, isCavitiesEnabled, isInlaysOnlaysEnabled, isVeneerEnabled, isDrillingsEnabled, isAttachmentsEnabled, isCClampEnabled, Tools.GetCuttingDiameter(tools[i])));
                        }
                    }
                    else if (materialSubgroup == CAMMaterialSubgroup.Ceramics)
                    {
                        // For Ceramics the split is reversed: "G" tools go to the first list,
                        // which is titled "G-Tools".
                        if (toolnametoadd.Substring(0, 1) == "G")
                        {
                            OptionalToolsList.Add(new OptionalToolViewModel(toolnametoadd, false, isOcclusalSurfacesEnabled, isBasalSurfacesEnabled, isCavitiesEnabled, isInlaysOnlaysEnabled, isVeneerEnabled, isDrillingsEnabled, isAttachmentsEnabled, isCClampEnabled, Tools.GetCuttingDiameter(tools[i])));
                        }
                        else
                        {
                            GOptionalToolsList.Add(new OptionalToolViewModel(toolnametoadd, false, isOcclusalSurfacesEnabled, isBasalSurfacesEnabled, isCavitiesEnabled, isInlaysOnlaysEnabled, isVeneerEnabled, isDrillingsEnabled, isAttachmentsEnabled, isCClampEnabled, Tools.GetCuttingDiameter(tools[i])));
                        }
                    }
                    else
                    {
                        // All other subgroups use only the first list, so the second list stays
                        // empty and hidden.
                        OptionalToolsList.Add(new OptionalToolViewModel(toolnametoadd, false, isOcclusalSurfacesEnabled, isBasalSurfacesEnabled, isCavitiesEnabled, isInlaysOnlaysEnabled, isVeneerEnabled, isDrillingsEnabled, isAttachmentsEnabled, isCClampEnabled, Tools.GetCuttingDiameter(tools[i])));
                    }
                }
            }
            // SortToolList returns new lists, so these assignments raise the change notifications
            // for the lists filled by Add above.
            OptionalToolsList = SortToolList(OptionalToolsList);
            GOptionalToolsList = SortToolList(GOptionalToolsList);
            // GridLength(4) is 4 pixels, and the setter replaces it unless OptionalToolsList is
            // empty. It runs after sorting so that it sees the final list.
            DynamicRowHeight = new GridLength(4);

            // Loads the checkbox states from the same material index that was used for the scalar
            // settings.
            LoadToolsState(OptionalToolsList, materialIndex);
            LoadToolsState(GOptionalToolsList, materialIndex);
        }

        private List<OptionalToolViewModel> SortToolList(List<OptionalToolViewModel> toolList)
        {
            List<OptionalToolViewModel> sortedToolList = new List<OptionalToolViewModel>(toolList);
            sortedToolList.Sort(CompareTools);
            return sortedToolList;
        }

        /// <summary>
        /// Sets each tool's per-operation checkboxes from the material's parameters and marks a
        /// tool selected when any of its operations is on. The parameter key depends on the
        /// operation, the tool's cutting diameter and whether its name starts with "G", and
        /// SaveToolsState uses the same mapping. This method only ever sets IsSelected to true and
        /// never clears it.
        /// </summary>
        private void LoadToolsState(List<OptionalToolViewModel> toolList, Int16 materialIndex)
        {
            for (int i = 0; i < toolList.Count; i++)
            {
                // This tool has a single switch, RoughWZG, and no per-operation checkbox is read
                // for it.
                if (toolList[i].ToolName == "P250-F1")
                {
                    toolList[i].IsSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.RoughWZG));
                }
                else
                {
                    if (toolList[i].IsOcclusalSurfacesEnabled)
                    {
                        // Only diameters 300 and 600 have occlusal keys, so with any other
                        // diameter the checkbox keeps its current value. For example, a 600 tool
                        // whose name starts with "G" reads Activate06_Grind, and any other 600
                        // tool reads Activate06.
                        if (toolList[i].CuttingDiameter == 300)
                        {
                            toolList[i].IsOcclusalSurfacesSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.Activate03));
                        }
                        else if (toolList[i].CuttingDiameter == 600)
                        {
                            if (toolList[i].ToolName.StartsWith("G"))
                            {
                                toolList[i].IsOcclusalSurfacesSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.Activate06_Grind));
                            }
                            else
                            {
                                toolList[i].IsOcclusalSurfacesSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.Activate06));
                            }
                        }

                        // A tool counts as selected as soon as any of its enabled operations is
                        // on. The same pattern follows each operation below.
                        if (!toolList[i].IsSelected && toolList[i].IsOcclusalSurfacesSelected)
                        {
                            toolList[i].IsSelected = true;
                        }
                    }

                    if (toolList[i].IsBasalSurfacesEnabled)
                    {
                        // Basal surfaces have a single key, whatever the diameter or name.
                        toolList[i].IsBasalSurfacesSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.Activate06_180));

                        if (!toolList[i].IsSelected && toolList[i].IsBasalSurfacesSelected)
                        {
                            toolList[i].IsSelected = true;
                        }
                    }

                    if (toolList[i].IsCavitiesEnabled)
                    {
                        if (toolList[i].ToolName.StartsWith("G"))
                        {
                            toolList[i].IsCavitiesSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.KaviSchlicht06_Grind));
                        }
                        else
                        {
                            toolList[i].IsCavitiesSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.KaviSchlicht06));
                        }

                        if (!toolList[i].IsSelected && toolList[i].IsCavitiesSelected)
                        {
                            toolList[i].IsSelected = true;
                        }
                    }

                    if (toolList[i].IsInlayEnabled)
                    {
                        if (toolList[i].ToolName.StartsWith("G"))
                        {
                            toolList[i].IsInlaySelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.KaviSchlicht06_Inlay_Grind));
                        }
                        else
                        {
                            toolList[i].IsInlaySelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.KaviSchlicht06_Inlay));
                        }

                        if (!toolList[i].IsSelected && toolList[i].IsInlaySelected)
                        {
                            toolList[i].IsSelected = true;
                        }
                    }

                    if (toolList[i].IsVeneersEnabled)
                    {

                        if (toolList[i].ToolName.StartsWith("G"))
                        {
                            toolList[i].IsVeneersSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.KaviSchlicht06_Veneer_Grind));
                        }
                        else
                        {
                            toolList[i].IsVeneersSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.KaviSchlicht06_Veneer));
                        }

                        if (!toolList[i].IsSelected && toolList[i].IsVeneersSelected)
                        {
                            toolList[i].IsSelected = true;
                        }
                    }

                    if (toolList[i].IsDrillingsEnabled)
                    {
                        // Four diameters have drilling keys, and only 600 is split by the "G"
                        // prefix. For example, a 1500 tool reads DrillWZG15, while a 900 tool
                        // keeps its current checkbox value.
                        if (toolList[i].CuttingDiameter == 1500)
                        {
                            toolList[i].IsDrillingsSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.DrillWZG15));
                        }
                        else if (toolList[i].CuttingDiameter == 1200)
                        {
                            toolList[i].IsDrillingsSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.DrillWZG12));
                        }
                        else if (toolList[i].CuttingDiameter == 600)
                        {
                            if (toolList[i].ToolName.StartsWith("G"))
                            {
                                toolList[i].IsDrillingsSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.DrillWZG06_Grind));
                            }
                            else
                            {
                                toolList[i].IsDrillingsSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.DrillWZG06));
                            }
                        }
                        else if (toolList[i].CuttingDiameter == 500)
                        {
                            toolList[i].IsDrillingsSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.DrillWZG05));
                        }

                        if (!toolList[i].IsSelected && toolList[i].IsDrillingsSelected)
                        {
                            toolList[i].IsSelected = true;
                        }
                    }

                    if (toolList[i].IsAttachmentsEnabled)
                    {
                        // Attachment keys exist only for diameters 1200 and 600.
                        if (toolList[i].CuttingDiameter == 1200)
                        {
                            toolList[i].IsAttachmentsSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.Activate12_Attachment));
                        }
                        else if (toolList[i].CuttingDiameter == 600)
                        {
                            toolList[i].IsAttachmentsSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.Activate06_Attachments));
                        }

                        if (!toolList[i].IsSelected && toolList[i].IsAttachmentsSelected)
                        {
                            toolList[i].IsSelected = true;
                        }
                    }

                    if (toolList[i].IsCClampEnabled)
                    {
                        // C-clamp keys exist only for diameters 300 and 600.
                        if (toolList[i].CuttingDiameter == 300)
                        {
                            toolList[i].IsCClampSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.CClampActivate03));
                        }
                        else if (toolList[i].CuttingDiameter == 600)
                        {
                            toolList[i].IsCClampSelected = Convert.ToBoolean(Material.GetMSP(materialIndex, MS.CClampActivate06));
                        }

                        if (!toolList[i].IsSelected && toolList[i].IsCClampSelected)
                        {
                            toolList[i].IsSelected = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses LoadToolsState using the same key mapping. Each value is the operation's
        /// checkbox ANDed with IsSelected, so unselecting a tool writes 0 for all its enabled
        /// operations while its checkboxes keep their state. Convert.ToSingle(bool) writes 1 or 0.
        /// Tools that map to the same key overwrite each other, so the last one written decides.
        /// </summary>
        private void SaveToolsState(List<OptionalToolViewModel> toolList, Int16 materialIndex)
        {
            foreach (OptionalToolViewModel tool in toolList)
            {
                if (tool.ToolName == "P250-F1")
                {
                    // This tool stores only whether it is selected.
                    Material.SetMSP(materialIndex, MS.RoughWZG, Convert.ToSingle(tool.IsSelected));
                }
                else
                {
                    if (tool.IsOcclusalSurfacesEnabled)
                    {
                        if (tool.CuttingDiameter == 300)
                        {
                            Material.SetMSP(materialIndex, MS.Activate03, Convert.ToSingle(tool.IsSelected && tool.IsOcclusalSurfacesSelected));
                        }
                        else if (tool.CuttingDiameter == 600)
                        {
                            if (tool.ToolName.StartsWith("G"))
                            {
                                Material.SetMSP(materialIndex, MS.Activate06_Grind, Convert.ToSingle(tool.IsSelected && tool.IsOcclusalSurfacesSelected));
                            }
                            else
                            {
                                Material.SetMSP(materialIndex, MS.Activate06, Convert.ToSingle(tool.IsSelected && tool.IsOcclusalSurfacesSelected));
                            }
                        }
                    }

                    if (tool.IsBasalSurfacesEnabled)
                    {
                        Material.SetMSP(materialIndex, MS.Activate06_180, Convert.ToSingle(tool.IsSelected && tool.IsBasalSurfacesSelected));
                    }

                    if (tool.IsCavitiesEnabled)
                    {
                        if (tool.ToolName.StartsWith("G"))
                        {
                            Material.SetMSP(materialIndex, MS.KaviSchlicht06_Grind, Convert.ToSingle(tool.IsSelected && tool.IsCavitiesSelected));
                        }
                        else
                        {
                            Material.SetMSP(materialIndex, MS.KaviSchlicht06, Convert.ToSingle(tool.IsSelected && tool.IsCavitiesSelected));
                        }
                    }

                    if (tool.IsInlayEnabled)
                    {
                        if (tool.ToolName.StartsWith("G"))
                        {
                            Material.SetMSP(materialIndex, MS.KaviSchlicht06_Inlay_Grind, Convert.ToSingle(tool.IsSelected && tool.IsInlaySelected));
                        }
                        else
                        {
                            Material.SetMSP(materialIndex, MS.KaviSchlicht06_Inlay, Convert.ToSingle(tool.IsSelected && tool.IsInlaySelected));
                        }
                    }

                    if (tool.IsVeneersEnabled)
                    {
                        if (tool.ToolName.StartsWith("G"))
                        {
                            Material.SetMSP(materialIndex, MS.KaviSchlicht06_Veneer_Grind, Convert.ToSingle(tool.IsSelected && tool.IsVeneersSelected));
                        }
                        else
                        {
                            Material.SetMSP(materialIndex, MS.KaviSchlicht06_Veneer, Convert.ToSingle(tool.IsSelected && tool.IsVeneersSelected));
                        }
                    }

                    if (tool.IsDrillingsEnabled)
                    {
                        if (tool.CuttingDiameter == 1500)
                        {
                            Material.SetMSP(materialIndex, MS.DrillWZG15, Convert.ToSingle(tool.IsSelected && tool.IsDrillingsSelected));
                        }
                        else if (tool.CuttingDiameter == 1200)
                        {
                            Material.SetMSP(materialIndex, MS.DrillWZG12, Convert.ToSingle(tool.IsSelected && tool.IsDrillingsSelected));
                        }
                        else if (tool.CuttingDiameter == 600)
                        {
                            if (tool.ToolName.StartsWith("G"))
                            {
                                Material.SetMSP(materialIndex, MS.DrillWZG06_Grind, Convert.ToSingle(tool.IsSelected && tool.IsDrillingsSelected));
                            }
                            else
                            {
                                Material.SetMSP(materialIndex, MS.DrillWZG06, Convert.ToSingle(tool.IsSelected && tool.IsDrillingsSelected));
                            }
                        }
                        else if (tool.CuttingDiameter == 500)
                        {
                            Material.SetMSP(materialIndex, MS.DrillWZG05, Convert.ToSingle(tool.IsSelected && tool.IsDrillingsSelected));
                        }
                    }

                    if (tool.IsAttachmentsEnabled)
                    {
                        if (tool.CuttingDiameter == 600)
                        {
                            Material.SetMSP(materialIndex, MS.Activate06_Attachments, Convert.ToSingle(tool.IsSelected && tool.IsAttachmentsSelected));
                        }
                        else if (tool.CuttingDiameter == 1200)
                        {
                            Material.SetMSP(materialIndex, MS.Activate12_Attachment, Convert.ToSingle(tool.IsSelected && tool.IsAttachmentsSelected));
                        }
                    }

                    if (tool.IsCClampEnabled)
                    {
                        if (tool.CuttingDiameter == 300)
                        {
                            Material.SetMSP(materialIndex, MS.CClampActivate03, Convert.ToSingle(tool.IsSelected && tool.IsCClampSelected));
                        }
                        else if (tool.CuttingDiameter == 600)
                        {
                            Material.SetMSP(materialIndex, MS.CClampActivate06, Convert.ToSingle(tool.IsSelected && tool.IsCClampSelected));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the current properties to every material listed in the subgroup. If Define has
        /// not run, there is nothing to save.
        /// </summary>
        public void Save()
        {
            if (_materialSubGroupID == -1) { return; }

            MaterialGroupViewModel mgvm = (Mediator.Instance.Send("SettingsGetMaterialSubGroupList", null) as ObservableCollection<MaterialGroupViewModel>)[_materialSubGroupID];
            foreach (MaterialGroupListItemViewModel m in mgvm.MaterialNames)
            {
                // A combined entry expands to all titanium and all CoCr materials of the subgroup.
                // If the list holds both -1 and -2, those materials are written twice with the
                // same values.
                if (m.MaterialID == -1 || m.MaterialID == -2 /*special combined materials*/)
                {
                    foreach (Int32 materialID in mgvm.TitaniumMaterials)
                    {
                        Int16 materialIndex = Material.GetMaterialIndex(materialID, -1);
                        this.UpdateSettings(materialIndex);
                    }
                    foreach (Int32 materialID in mgvm.CoCrMaterials)
                    {
                        Int16 materialIndex = Material.GetMaterialIndex(materialID, -1);
                        this.UpdateSettings(materialIndex);
                    }
                }
                else
                {
                    // Regular entries carry their own material index, so no GetMaterialIndex
                    // lookup is needed.
                    this.UpdateSettings(m.MaterialIndex);
                }
            }
        }

        /// <summary>
        /// Writes every scalar setting and then both tool lists to one material. Every material
        /// receives the same values, whichever material Define read them from. Because
        /// GOptionalToolsList is saved second, it decides any key that both lists write.
        /// </summary>
        private void UpdateSettings(Int16 materialIndex)
        {
            Material.SetMSP(materialIndex, MS.Bar_RF, Convert.ToSingle(RemainingAreaOfReducedBarsValue));
            Material.SetMSP(materialIndex, MS.FitCheck, Convert.ToSingle(IsManuallyCheckCavitiesChecked));
            // The value -1 is written when no sequence option is selected.
            Material.SetMSP(materialIndex, MS.Sorting_SequenceType, SetToolUsageSequences(ToolUsageSequenceSelectedIndex));
            Material.SetMSP(materialIndex, MS.ReduceNoiseOperation, Convert.ToSingle(IsReduceNoiseOperationChecked));
            Material.SetMSP(materialIndex, MS.WorkspaceOverlap, Convert.ToSingle(WorkspaceOverlapValue));
            Material.SetMSP(materialIndex, MS.EngravingHeight, Convert.ToSingle(LabelTextSize));
            Material.SetMSP(materialIndex, MS.EngravingDepth, Convert.ToSingle(LabelMillingDepth));
            SaveToolsState(OptionalToolsList, materialIndex);
            SaveToolsState(GOptionalToolsList, materialIndex);
        }

        /// <summary>
        /// Builds the two options in the current language and sorts them with the default string
        /// comparer, so which option sits at index 0 depends on the translations. For this reason,
        /// every index lookup compares texts rather than positions.
        /// </summary>
        private void RefreshToolUsageSequenceList()
        {
            List<string> sequences = new List<string>
            {
                Tx.T("SettingsWindow.Parallel processing"),
                Tx.T("SettingsWindow.Individual processing")
            };
            sequences.Sort();
            // Replacing the list does not change ToolUsageSequenceSelectedIndex; the
            // LanguageChanged handler resets it afterwards.
            ToolUsageSequenceList = sequences;
        }

        /// <summary>
        /// Maps the stored sequence type to a list index: 0 to the index of the parallel text, 1 to
        /// the index of the individual text, and anything else to -1.
        /// </summary>
        private int GetToolUsageSequences(Int16 materialIndex)
        {
            switch (Convert.ToInt32(Material.GetMSP(materialIndex, MS.Sorting_SequenceType)))
            {
                case 0:
                    return FindElementIndexByString(Tx.T("SettingsWindow.Parallel processing"));
                case 1:
                    return FindElementIndexByString(Tx.T("SettingsWindow.Individual processing"));
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Performs a linear search for the exact text and returns -1 when the text is not in the
        /// list.
        /// </summary>
        private int FindElementIndexByString(string input)
        {
            for (int i = 0; i < ToolUsageSequenceList.Count; i++)
            {
                if (ToolUsageSequenceList[i] == input)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reverses GetToolUsageSequences by turning an index back into 0 or 1, comparing its text
        /// with the current translations. selectedIndex must be -1 or a valid index into
        /// ToolUsageSequenceList, otherwise the indexer throws.
        /// </summary>
        private int SetToolUsageSequences(int selectedIndex)
        {
            if (selectedIndex == -1)
            {
                return -1;
            }
            else if (ToolUsageSequenceList[selectedIndex] == Tx.T("SettingsWindow.Parallel processing"))
            {
                return 0;
            }
            else if (ToolUsageSequenceList[selectedIndex] == Tx.T("SettingsWindow.Individual processing"))
            {
                return 1;
            }
            else
            {
                // A text that matches neither translation also gives -1.
                return -1;
            }
        }
    }
}
