/*
 * Builds the view model for one material subgroup, with a translated display name and a
 * name-sorted list of selectable entries. Materials whose first machine model has strategy "7000"
 * or "8000" each collapse into one shared entry with the sentinel code -1 or -2. Their real codes
 * are kept in TitaniumMaterials and CoCrMaterials. When an entry is selected, the command turns
 * the sentinel back into those codes and sends a save message, then a define message, through
 * Mediator.
 */
using DentalCAM.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
    public class MaterialGroupViewModel : ViewModelBase
    {
        private string _materialSubGroupName;

        private string _materialSubGroupDisplayName;

        private List<MaterialGroupListItemViewModel> _materialNames;

        public String MaterialSubGroupName
        {
            get
            {
                return _materialSubGroupName;
            }
            set
            {
                _materialSubGroupName = value;
                OnPropertyChanged("MaterialSubGroupName");
            }
        }

        public String MaterialSubGroupDisplayName
        {
            get
            {
                return _materialSubGroupDisplayName;
            }
            set
            {
                _materialSubGroupDisplayName = value;
                OnPropertyChanged("MaterialSubGroupDisplayName");
            }
        }

        public List<MaterialGroupListItemViewModel> MaterialNames
        {
            get
            {
                return _materialNames;
            }
            set
            {
                _materialNames = value;
                OnPropertyChanged("MaterialNames");
            }
        }
        /// <summary>
        /// Holds the real codes merged under the -1 entry, and CoCrMaterials holds those under -2.
        /// Both are filled only by the constructor.
        /// </summary>
        public List<int> TitaniumMaterials { get; private set; }
        public List<int> CoCrMaterials { get; private set; }

        public DelegateCommand MaterialSelectionChangedCommand { get; private set; }

        public MaterialGroupViewModel(String groupName, List<Module.Material.NewMaterialData> materials)
        {
            // The parameter must be an object array: element 0 is the selected code or sentinel,
            // and element 1 is passed on unchanged. For example, index -2 with CoCrMaterials {12,
            // 15} yields codes {12, 15}, while index 7 yields {7}.
            this.MaterialSelectionChangedCommand = new DelegateCommand((object parameter) =>
            {
                object[] paraArray = (object[])parameter;
                int index = Convert.ToInt32(paraArray[0]);
                int listof = Convert.ToInt32(paraArray[1]);

                List<int> codes;

                if (index == -1)
                {
                    codes = new List<int>(TitaniumMaterials);
                }
                else if (index == -2)
                {
                    codes = new List<int>(CoCrMaterials);
                }
                else
                {
                    codes = new List<int> { index };
                }

                // The save message is sent before the define message carrying the new code list.
                Mediator.Instance.Send("MaterialSettingsCallSave", null);

                var para = new object[] { codes, listof};
                Mediator.Instance.Send("MaterialSettingsCallDefine", para);

            }, null);
            this.MaterialSubGroupName = groupName;
            this.MaterialSubGroupDisplayName = Tx.T("Material.SubGroups." + groupName);
            this.MaterialNames = new List<MaterialGroupListItemViewModel>();
            this.TitaniumMaterials = new List<int>();
            this.CoCrMaterials = new List<int>();
            bool isAddTi = false;
            bool isAddCoCr = false;
            foreach(var item in materials)
            {
                // Grouping is decided by the StrategyId of the first machine model only.
                if (item.machineModels[0].StrategyId == "7000")
                {
                    // Only the first "7000" material creates the shared entry, and that entry
                    // takes its shape and grinding flags from that material. Later ones only add
                    // their code.
                    if (!isAddTi)
                    {
                        this.MaterialNames.Add(new MaterialGroupListItemViewModel(Tx.T("Material.Names.Prefabricated abutment titanium"), -1,item.shape,item.isGrinding,item.materialHasGrinding));
                    }
                    isAddTi = true;
                    this.TitaniumMaterials.Add(Convert.ToInt32(item.camMaterialCode));
                }
                else if(item.machineModels[0].StrategyId == "8000")
                {
                    if (!isAddCoCr)
                    {
                        this.MaterialNames.Add(new MaterialGroupListItemViewModel(Tx.T("Material.Names.Prefabricated abutment CoCr"), -2,item.shape,item.isGrinding,item.materialHasGrinding));
                    }

                    isAddCoCr = true;
                    this.CoCrMaterials.Add(Convert.ToInt32(item.camMaterialCode));
                }
                else
                {
                    // Every other material gets its own entry, keyed by its CAM material code.
                    this.MaterialNames.Add(new MaterialGroupListItemViewModel(item.name, Convert.ToInt32(item.camMaterialCode),item.shape,item.isGrinding,item.materialHasGrinding));
                }
            }
            // The sentinel entries are sorted by Name along with the rest. Reassigning the
            // property raises its change notification again.
            this.MaterialNames=this.MaterialNames.OrderBy(material => material.Name).ToList();
        }
    }
}
