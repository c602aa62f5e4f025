/*
 * Builds the view state for one prefab entry described by an array of import parameters. It stores
 * that array, splits the semicolon-separated material codes, keeps only the codes usable on the
 * current machine series, and turns each kept code into a translated subgroup label. The number of
 * kept codes, and whether 51 or 261 appears among the first two raw codes, decides whether the
 * material combo box is shown and which caption and value appear beside it. Manufacturer and
 * diameter are then read from fixed parameter slots, and MaterialCodes is swapped to the filtered
 * list so its indices match MaterialSubgroups. Every property raises a change notification for
 * binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DentalCAM.ViewModels.Module;
using Unclassified.TxLib;
using static DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels
{
    public class PrefabViewModel : STLFileViewModelBase
    {
        #region Fields

        private string _imageSource;
        private string _manufacturer;
        private float _diameter;
        private string _materialSubgroupGroupValue;
        private List<string> _materialSubgroups;
        private int _materialsSelectedIndex;
        private Visibility _materialComboBoxVisibility;
        private Visibility _blankVisibility;
        private string _materialSubgroupGroupText;

        #endregion

        #region Properties

        /// <summary>
        /// Fixed at construction. In the constructor it picks which of the paired codes is
        /// preselected.
        /// </summary>
        public CAMMaterialHolderType HolderType { get; private set; }

        /// <summary>
        /// After construction this is the filtered list, in the same order as MaterialSubgroups, so
        /// index i in one matches index i in the other.
        /// </summary>
        public List<string> MaterialCodes { get; private set; }

        public string ImageSource
        {
            get { return _imageSource; }
            set
            {
                _imageSource = value;
                OnPropertyChanged("ImageSource");
            }
        }

        public string Manufacturer
        {
            get { return _manufacturer; }
            set
            {
                _manufacturer = value;
                OnPropertyChanged("Manufacturer");
            }
        }

        public float Diameter
        {
            get { return _diameter; }
            set
            {
                _diameter = value;
                OnPropertyChanged("Diameter");
            }
        }

        public string MaterialSubgroupGroupValue
        {
            get { return _materialSubgroupGroupValue; }
            set
            {
                _materialSubgroupGroupValue = value;
                OnPropertyChanged("MaterialSubgroupGroupValue");
            }
        }

        public List<string> MaterialSubgroups
        {
            get { return _materialSubgroups; }
            set
            {
                _materialSubgroups = value;
                OnPropertyChanged("MaterialSubgroups");
            }
        }

        public int MaterialsSelectedIndex
        {
            get { return _materialsSelectedIndex; }
            set
            {
                // Negative values are dropped, which also swallows the -1 that List.IndexOf
                // returns for a missing code and leaves the previous index in place.
                if (value < 0) { return; }
                // While the combo box is not Visible, the index can only stay the same or grow.
                // With a current index of 1, a write of 0 is ignored but a write of 2 is accepted.
                // The constructor sets visibility before writing the index, so this rule already
                // applies there.
                if (MaterialComboBoxVisibility != Visibility.Visible && value < _materialsSelectedIndex) { return; }
                _materialsSelectedIndex = value;
                OnPropertyChanged("MaterialsSelectedIndex");
            }
        }

        public Visibility MaterialComboBoxVisibility
        {
            get { return _materialComboBoxVisibility; }
            set
            {
                _materialComboBoxVisibility = value;
                OnPropertyChanged("MaterialComboBoxVisibility");
            }
        }

        public Visibility BlankVisibility
        {
            get { return _blankVisibility; }
            set
            {
                _blankVisibility = value;
                OnPropertyChanged("BlankVisibility");
            }
        }

        public string MaterialSubgroupGroupText
        {
            get { return _materialSubgroupGroupText; }
            set
            {
                _materialSubgroupGroupText = value;
                OnPropertyChanged("MaterialSubgroupGroupText");
            }
        }

        #endregion

        #region Constructors

        public PrefabViewModel(object[] parameters, string imagePath, string folderPath, string name, CAMMaterialHolderType holderType) : base(false)
        {
            iP = parameters;
            ImageSource = imagePath;
            ImpFolderPath = folderPath;
            Name = name;
            HolderType = holderType;

            // This list still holds every code from the parameters, filtered or not; the pairing
            // checks further down read it.
            MaterialCodes = iP[(int)WorkConstants.Imp_MatIDfilterPrefab].ToString().Split(';').ToList();
            MaterialSubgroups = new List<string>();
            MaterialSubgroupGroupText = Tx.T("Blank.MaterialGroup");

            // Computed from the first raw code, before any filtering. The first two branches below
            // overwrite it with a subgroup, so only the combo-box branch keeps this group value.
            MaterialSubgroupGroupValue = Module.Material.GetMaterialGroup(Convert.ToInt32(MaterialCodes[0])).ToString();
            var codes = new List<string>();
            foreach (var code in MaterialCodes)
            {
                // A code is kept only if the material check accepts it for the series value read
                // from the settings, which is passed in as a string.
                if (Module.Material.IsMaterialUsableOnMachine(Convert.ToInt32(code), GlobalV.S[(int)HK.Set.Series].GetIntVal().ToString()))
                {
                    codes.Add(code);
                    MaterialSubgroups.Add(Tx.T($"Material.SubGroups.{Module.Material.GetMaterialSubgroup(Convert.ToInt32(code))}"));
                }
            }

            // With exactly one usable code there is nothing to choose, so the combo box is hidden
            // and the caption switches from material group to subgroup.
            if (MaterialSubgroups.Count == 1)
            {
                MaterialComboBoxVisibility = Visibility.Hidden;
                MaterialSubgroupGroupText = Tx.T("MaterialSubgroup");
                MaterialSubgroupGroupValue = Module.Material.GetMaterialSubgroup(Convert.ToInt32(codes[0])).ToString();
            }
            else if (MaterialSubgroups.Count > 1 && (MaterialCodes[0] == "51" || MaterialCodes[1] == "51" || MaterialCodes[0] == "261" || MaterialCodes[1] == "261"))
            {
                MaterialSubgroupGroupText = Tx.T("MaterialSubgroup");
                MaterialSubgroupGroupValue = Module.Material.GetMaterialSubgroup(Convert.ToInt32(codes[0])).ToString();
                MaterialComboBoxVisibility = Visibility.Hidden;
                // The holder type selects which of the two paired codes applies; the index refers
                // to the filtered list.
                if (HolderType == CAMMaterialHolderType.NTTradingUnilateral)
                    MaterialsSelectedIndex = codes.IndexOf("261");
                else if (HolderType == CAMMaterialHolderType.NTTradingBilateral)
                    MaterialsSelectedIndex = codes.IndexOf("51");
            }
            else
            {
                // Reached when more than one usable code exists without the paired codes up front,
                // and also when no code is usable, in which case the combo box is shown with an
                // empty list.
                MaterialComboBoxVisibility = Visibility.Visible;
            }

            // The null-conditional leaves Manufacturer null when that slot holds null.
            Manufacturer = iP[(int)WorkConstants.Imp_PrefabManufacturer]?.ToString();
            // Convert.ToSingle returns 0 for a null slot and throws for text that is not a number.
            Diameter = Convert.ToSingle(iP[(int)WorkConstants.Imp_BlankSize]);
            // The swap happens only after the pairing test, because that test needed the raw
            // codes.
            MaterialCodes = codes;
            BlankVisibility = Visibility.Visible;
        }

        #endregion
    }

}
