/*
 * Holds one mill setting edited as a single text and maps it to and from slot 0 of a settings
 * array.
 */
using System.Linq;

namespace DentalCAM.ViewModels.Models.Settings
{
    public class SingleTextBoxMillSetting : MillSettings
    {
        private string name;
        private string unit;
        private string sttingText;

        public SingleTextBoxMillSetting(string settingName, string settingUnit, short parameterNumber, short type, short anzDec, object minValue, object maxValue, short spezFieldNum)
        {
            Name = settingName;
            Unit = settingUnit;
            Pnr = parameterNumber;
            Type = type;
            AnzDec = anzDec;
            MinValue = minValue;
            MaxValue = maxValue;
            SpezFieldsNumber = spezFieldNum;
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
        
        public string SettingText { get{ return sttingText;} set{ sttingText = value; RaisePropertyChanged("SettingText"); }}

        public override void SetValue(object[] values)
        {
            // Needs at least one element. A null slot 0 becomes an empty string, and any other
            // value keeps its ToString text, so 12 becomes "12".
            if (values[0] == null)
            {
                SettingText = "";   
            }
            else
            {
                SettingText = values[0].ToString();
            }
        }

        public override object[] GetValue()
        {
            // Returns seventeen slots, with SettingText in slot 0 and empty strings in the rest,
            // so passing the result back to SetValue restores the same text.
            object[] retValue = Enumerable.Repeat((object)("" as string), 17).ToArray<object>();
            retValue[0] = SettingText;

            return retValue;
        }
    }
}
