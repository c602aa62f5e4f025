/*
 * Holds one mill setting shown as eighteen check boxes, an all flag followed by seventeen
 * per-category flags, and converts those flags to and from an object array. SetValue reads the
 * array by position, and GetValue writes the flags back as 1/0 ints in the same order. The two are
 * inverses, so GetValue's output fed to SetValue restores every flag. Each flag setter, like Name
 * and Unit, calls RaisePropertyChanged with its property name. The constructor copies the
 * remaining metadata into members inherited from MillSettings.
 */
using System;

namespace DentalCAM.ViewModels.Models.Settings
{
    public class MultiCheckBoxMillSetting : MillSettings
    {
        private string name;
        private string unit;

        /// <summary>
        /// The order of these backing fields matches the array slots used by SetValue and GetValue,
        /// from index 0 for allIsCheck to 17 for protrusioIsCheck.
        /// </summary>
        private bool allIsCheck;
        private bool kBIsCheck;
        private bool kBVaIsCheck;
        private bool inAbIsCheck;    
        private bool asCheck;
        private bool teleIsCheck;
        private bool mPLsCheck;
        private bool gIsCheck;
        private bool bSIsCheck;
        private bool mPTIsCheck;
        private bool implantIsCheck;
        private bool veneerIsCheck;
        private bool surgicalGuideIsCheck;
        private bool dentureIsCheck;
        private bool secondaryCrownIsCheck;
        private bool screwCenterIsCheck;
        private bool tempshellIsCheck;
        private bool protrusioIsCheck;

        /// <summary>
        /// Parameter number, type, decimals, min, max and spezFieldNum go to inherited members. No
        /// flag is set here, so all eighteen start false until SetValue runs.
        /// </summary>
        public MultiCheckBoxMillSetting(string settingName, string settingUnit, short parameterNumber, short type, short anzDec, object minValue, object maxValue, short spezFieldNum)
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

        /// <summary>
        /// Name and Unit notify on every set, including the assignments made by the constructor.
        /// </summary>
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
        
        public bool AllIsCheck {get{return allIsCheck;} set {allIsCheck = value; RaisePropertyChanged("AllIsCheck");}}
        public bool KBIsCheck {get{return kBIsCheck;} set {kBIsCheck = value; RaisePropertyChanged("KBIsCheck");}}
        public bool KBVaIsCheck {get{return kBVaIsCheck;} set {kBVaIsCheck = value; RaisePropertyChanged("KBVaIsCheck");}}
        public bool InAbIsCheck {get{return inAbIsCheck;} set {inAbIsCheck = value; RaisePropertyChanged("InAbIsCheck");}}
        public bool AsCheck {get{return asCheck;} set {asCheck = value; RaisePropertyChanged("AsCheck");}}
        public bool TeleIsCheck {get{return teleIsCheck;} set {teleIsCheck = value; RaisePropertyChanged("TeleIsCheck");}}
        public bool MPLsCheck {get{return mPLsCheck;} set {mPLsCheck = value; RaisePropertyChanged("MPLsCheck");}}
        public bool GIsCheck {get{return gIsCheck;} set {gIsCheck = value; RaisePropertyChanged("GIsCheck");}}
        public bool BSIsCheck {get{return bSIsCheck;} set {bSIsCheck = value; RaisePropertyChanged("BSIsCheck");}}
        public bool MPTIsCheck {get{return mPTIsCheck;} set {mPTIsCheck = value; RaisePropertyChanged("MPTIsCheck");}}
        public bool ImplantIsCheck {get{return implantIsCheck;} set {implantIsCheck = value; RaisePropertyChanged("ImplantIsCheck");}}
        public bool VeneerIsCheck {get{return veneerIsCheck;} set {veneerIsCheck = value; RaisePropertyChanged("VeneerIsCheck");}}
        public bool SurgicalGuideIsCheck {get{return surgicalGuideIsCheck;} set {surgicalGuideIsCheck = value; RaisePropertyChanged("SurgicalGuideIsCheck");}}
        public bool DentureIsCheck {get{return dentureIsCheck;} set {dentureIsCheck = value; RaisePropertyChanged("DentureIsCheck");}}
        public bool SecondaryCrownIsCheck {get{return secondaryCrownIsCheck;} set {secondaryCrownIsCheck = value; RaisePropertyChanged("SecondaryCrownIsCheck");}}
        public bool ScrewCenterIsCheck {get{return screwCenterIsCheck;} set {screwCenterIsCheck = value; RaisePropertyChanged("ScrewCenterIsCheck");}}
        public bool TempshellIsCheck {get{return tempshellIsCheck;} set {tempshellIsCheck = value; RaisePropertyChanged("TempshellIsCheck");}}
        public bool ProtrusioIsCheck {get{return protrusioIsCheck;} set {protrusioIsCheck = value; RaisePropertyChanged("ProtrusioIsCheck");}}

        /// <summary>
        /// Needs at least eighteen non-null elements, because it indexes 0 to 17 and calls ToString
        /// on each; a shorter array throws IndexOutOfRangeException, and extra elements are
        /// ignored. A flag is true only when the element's text is exactly "1". The int 1 and the
        /// string "1" give true, while 0, 2, "true" or " 1" give false.
        /// </summary>
        public override void SetValue(object[] values)
        {
            // Each assignment goes through its setter, so RaisePropertyChanged is called eighteen
            // times per SetValue, even for flags that did not change.
            AllIsCheck = values[0].ToString() == "1" ? true : false;
            KBIsCheck = values[1].ToString() == "1" ? true : false;
            KBVaIsCheck = values[2].ToString() == "1" ? true : false;
            InAbIsCheck = values[3].ToString() == "1" ? true : false;
            AsCheck = values[4].ToString() == "1" ? true : false;
            TeleIsCheck = values[5].ToString() == "1" ? true : false;
            MPLsCheck = values[6].ToString() == "1" ? true : false;
            GIsCheck = values[7].ToString() == "1" ? true : false;
            BSIsCheck = values[8].ToString() == "1" ? true : false;
            MPTIsCheck = values[9].ToString() == "1" ? true : false;
            ImplantIsCheck = values[10].ToString() == "1" ? true : false;
            VeneerIsCheck = values[11].ToString() == "1" ? true : false;
            SurgicalGuideIsCheck =values[12].ToString() == "1" ? true : false;
            DentureIsCheck = values[13].ToString() == "1" ? true : false;
            SecondaryCrownIsCheck = values[14].ToString() == "1" ? true : false;
            ScrewCenterIsCheck = values[15].ToString() == "1" ? true : false;
            TempshellIsCheck = values[16].ToString() == "1" ? true : false;
            ProtrusioIsCheck = values[17].ToString() == "1" ? true : false;
        }

        /// <summary>
        /// Returns a new eighteen-element array of boxed ints, 1 for true and 0 for false, in the
        /// slot order SetValue reads. For example, with only KBIsCheck set the result is
        /// {0,1,0,...,0}.
        /// </summary>
        public override object[] GetValue()
        {
            return new object[] {
                AllIsCheck                  ? 1 : 0,
                KBIsCheck                   ? 1 : 0,
                KBVaIsCheck                 ? 1 : 0,
                InAbIsCheck                 ? 1 : 0,
                AsCheck                     ? 1 : 0,
                TeleIsCheck                 ? 1 : 0,
                MPLsCheck                   ? 1 : 0,
                GIsCheck                    ? 1 : 0,
                BSIsCheck                   ? 1 : 0,
                MPTIsCheck                  ? 1 : 0,
                ImplantIsCheck              ? 1 : 0,
                VeneerIsCheck               ? 1 : 0,
                SurgicalGuideIsCheck        ? 1 : 0,
                DentureIsCheck              ? 1 : 0,
                SecondaryCrownIsCheck       ? 1 : 0,
                ScrewCenterIsCheck          ? 1 : 0,
                TempshellIsCheck            ? 1 : 0,
                ProtrusioIsCheck            ? 1 : 0
            };
        }
    }
}
