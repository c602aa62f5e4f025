/*
 * Holds one mill setting shown as eighteen text boxes, an all entry then seventeen per-category
 * entries, and converts them to and from an object array. SetValue stores each element's ToString
 * text by position, and GetValue returns the same eighteen strings in the same order, so a round
 * trip keeps non-null texts unchanged. The text setters call RaisePropertyChanged with their
 * names. The constructor sets Name, Unit and inherited MillSettings metadata.
 */
using System;

namespace DentalCAM.ViewModels.Models.Settings
{
    public class MultiTextBoxMillSetting : MillSettings
    {
        private string name;
        private string unit;
        /// <summary>
        /// Field order matches the array slots: allText is index 0 and protrusioText is index 17.
        /// </summary>
        private string allText;
        private string kBText;
        private string kBVaText;
        private string inAbText;    
        private string aText;
        private string teleText;
        private string mPLText;
        private string gText;
        private string bSText;
        private string mPTText;
        private string implantText;
        private string veneerText;
        private string surgicalGuideText;
        private string dentureText;
        private string secondaryCrownText;
        private string screwCenterText;
        private string tempshellText;
        private string protrusioText;

        /// <summary>
        /// No text is set here, so all eighteen start null until SetValue runs, and GetValue before
        /// that returns eighteen nulls.
        /// </summary>
        public MultiTextBoxMillSetting(string settingName, string settingUnit, short parameterNumber, short type, short anzDec, object minValue, object maxValue, short spezFieldNum)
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
        /// The Name and Unit setters store the value without calling RaisePropertyChanged, unlike
        /// the text properties below.
        /// </summary>
        public string Name {
            get
            {
                return name;
            }
            set
            { 
                name = value;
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
            }
        }
        
        public string AllText {get{return allText;} set{allText = value; RaisePropertyChanged("AllText");}}
        public string KBText {get{return kBText;} set{kBText = value; RaisePropertyChanged("KBText");}}
        public string KBVaText {get{return kBVaText;} set{kBVaText = value; RaisePropertyChanged("KBVaText");}}       
        public string InAbText {get{return inAbText;} set{inAbText = value; RaisePropertyChanged("InAbText");}}
        public string AText {get{return aText;} set{aText = value; RaisePropertyChanged("AText");}}
        public string TeleText {get{return teleText;} set{teleText = value; RaisePropertyChanged("TeleText");}}
        public string MPLText {get{return mPLText;} set{mPLText = value; RaisePropertyChanged("MPLText");}}
        public string GText {get{return gText;} set{gText = value; RaisePropertyChanged("GText");}}
        public string BSText {get{return bSText;} set{bSText = value; RaisePropertyChanged("BSText");}}
        public string MPTText {get{return mPTText;} set{mPTText = value; RaisePropertyChanged("MPTText");}}
        public string ImplantText {get{return implantText;} set{implantText = value; RaisePropertyChanged("ImplantText");}}
        public string VeneerText {get{return veneerText;} set{veneerText = value; RaisePropertyChanged("VeneerText");}}
        public string SurgicalGuideText {get{return surgicalGuideText;} set{surgicalGuideText = value; RaisePropertyChanged("SurgicalGuideText");}}
        public string DentureText {get{return dentureText;} set{dentureText = value; RaisePropertyChanged("DentureText");}}
        public string SecondaryCrownText {get{return secondaryCrownText;} set{secondaryCrownText = value; RaisePropertyChanged("SecondaryCrownText");}}
        public string ScrewCenterText {get{return screwCenterText;} set{screwCenterText = value; RaisePropertyChanged("ScrewCenterText");}}
        public string TempshellText {get{return tempshellText;} set{tempshellText = value; RaisePropertyChanged("TempshellText");}}
        public string ProtrusioText {get{return protrusioText;} set{protrusioText = value; RaisePropertyChanged("ProtrusioText");}}

        /// <summary>
        /// Requires at least eighteen elements, none null, because it reads indexes 0 to 17 and
        /// calls ToString on each; extra elements are ignored. Numbers are kept as text: the int 5
        /// becomes "5", and the double 0.5 becomes "0.5" or "0,5" depending on the current culture.
        /// </summary>
        public override void SetValue(object[] values)
        {
            // Every assignment goes through its setter, so eighteen notifications follow, even for
            // texts that did not change.
            AllText = values[0].ToString();
            KBText = values[1].ToString();
            KBVaText = values[2].ToString();
            InAbText = values[3].ToString();
            AText = values[4].ToString();
            TeleText = values[5].ToString();
            MPLText = values[6].ToString();
            GText = values[7].ToString();
            BSText = values[8].ToString();
            MPTText = values[9].ToString();
            ImplantText = values[10].ToString();
            VeneerText = values[11].ToString();
            SurgicalGuideText= values[12].ToString();
            DentureText = values[13].ToString();
            SecondaryCrownText = values[14].ToString();
            ScrewCenterText = values[15].ToString();
            TempshellText = values[16].ToString();
            ProtrusioText = values[17].ToString();
        }

        /// <summary>
        /// Returns the stored strings, not the objects SetValue received, and a null text stays
        /// null in its slot.
        /// </summary>
        public override object[] GetValue()
        {
            // Slot order must stay aligned with SetValue's indexes, or texts would move between
            // categories on a round trip.
            return new object[] {
                                AllText, 
                                KBText,
                                KBVaText,       
                                InAbText,
                                AText,
                                TeleText,
                                MPLText,
                                GText,
                                BSText,
                                MPTText,
                                ImplantText,
                                VeneerText,
                                SurgicalGuideText,
                                DentureText,
                                SecondaryCrownText,
                                ScrewCenterText,
                                TempshellText,
                                ProtrusioText
            };
        }
    }
}
