/*
 * Holds one mill setting edited through a drop-down. The list of option texts is built from Type
 * at construction, and the selected index is exchanged through slot 0 of a settings array. The
 * constructor assigns Type before calling GenerateItemSource, because the list depends on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalCAM.ViewModels.Models.Settings
{
    public class SingleComboBoxMillSetting : MillSettings
    {
        private string name;
        private string unit;
        private List<string> settingItems;
        private int selectedIndex;

        public SingleComboBoxMillSetting(string settingName, string settingUnit, short parameterNumber, short type, short anzDec, object minValue, object maxValue, short spezFieldNum)
        {
            Name = settingName;
            Unit = settingUnit;
            Pnr = parameterNumber;
            Type = type;
            AnzDec = anzDec;
            MinValue = minValue;
            MaxValue = maxValue;
            SpezFieldsNumber = spezFieldNum;
            GenerateItemSource();
        }

        public string Name { 
            get
            {
                return name;
            }
            set
            { 
                name = value;
                RaisePropertyChanged("Name");
            }
        }

        public string Unit { 
            get
            {
                return unit;
            }
            set
            { 
                unit = value;
                RaisePropertyChanged("Unit");
            }
        }
        
        public List<string> SettingItems {get {return settingItems;} set { settingItems = value; RaisePropertyChanged("SettingItems");}}
        public int SelectedIndex { get{ return selectedIndex;} set{ selectedIndex = value; RaisePropertyChanged("SelectedIndex"); }}

        /// <summary>
        /// Type -1 takes texts from Module.Tools for indexes 0 to CountTypes()-1, and -3 from
        /// Module.FP for 0 to NumMachiningTypes()-1. Type -4 adds each tool's name parameter for
        /// tools 1 to CountTools() inclusive, and -5 adds cut-order texts for indexes 0 to 4. Type
        /// -2 adds "0" and "180", -6 adds three fixed labels, and any other Type leaves the list
        /// empty.
        /// </summary>
        private void GenerateItemSource()
        {
            // The new list is assigned through the setter, so SettingItems notifies even when the
            // list stays empty.
            SettingItems = new List<string>();
            if (Type == -1) for (short i = 0; i < DentalCAM.ViewModels.Module.Tools.CountTypes(); i++) SettingItems.Add(DentalCAM.ViewModels.Module.Tools.GetTypPlaintext(i));
            else if (Type == -2) { SettingItems.Add("0"); SettingItems.Add("180"); }
            else if (Type == -3) for (short i = 0; i < DentalCAM.ViewModels.Module.FP.NumMachiningTypes(); i++) SettingItems.Add(DentalCAM.ViewModels.Module.FP.GetFBTypPlaintext(i));
            else if (Type == -4) for (short i = 1; i <= DentalCAM.ViewModels.Module.Tools.CountTools(); i++) SettingItems.Add(DentalCAM.ViewModels.Module.Tools.SendTool(i).GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.ToolName).ToString());
            else if (Type == -5) for (short i = 0; i <= 4; i++) SettingItems.Add(DentalCAM.ViewModels.Module.MWtemplate.GetCutOrderText(i));
            else if (Type == -6)
            {
                SettingItems.Add("Rohling reduzieren");
                SettingItems.Add("U Shape");
                SettingItems.Add("Schleifsteg reduzieren");
            }
        }

        public override void SetValue(object[] values)
        {
            // Convert.ToInt32 returns 0 for null, turns "2" into 2 and throws on non-numeric text;
            // the result is not checked against the SettingItems count.
            SelectedIndex = Convert.ToInt32(values[0]);
        }

        public override object[] GetValue()
        {
            // Pads the result to seventeen slots with empty strings, and only slot 0 carries the
            // selected index, as a boxed int.
            object[] retValue = Enumerable.Repeat((object)("" as string), 17).ToArray<object>();
            retValue[0] = SelectedIndex;

            return retValue;
        }
    }
}
