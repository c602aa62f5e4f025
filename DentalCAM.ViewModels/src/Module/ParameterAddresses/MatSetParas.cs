using System.Diagnostics.CodeAnalysis;

namespace DentalCAM.ViewModels.Module
{
    public static partial class ParameterAddresses
    {
    /// <summary>
    /// Fields keep their stored-setting names, so the naming inspections are silenced here instead
    /// of renaming members that other code binds to.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public static partial class HK { public static partial class Set { public static class MS
    {
        /// <summary>
        /// Each field holds the position of one material setting in the parameter store, not the
        /// setting's value, so reading or writing goes through that position.
        /// </summary>
        public static short Bar_D;                       //Grob
        public static short Bar_A;                       //Grob-Weg
        public static short Bar_RF;                      //N
        public static short Cavity_Measurement;          //Kavitaet
        public static short Borehole_Measurement;        //Bohrung
        public static short RoughWZG;                    //WZG_Schrupp
        public static short DrillWZG15;                  //WZG_Bohrer_1.5
        public static short DrillWZG12;                  //WZG_Bohrer_1.2
        public static short DrillWZG06;                  //WZG_Bohrer_0.6
        public static short DrillWZG06_Grind;            //WZG_Bohrer_0.6_K
        public static short KaviSchlicht06;              //WZG_Kavi06
        public static short KaviSchlicht06_Grind;        //WZG_Kavi06_K
        public static short Activate03;                  //WZG_Fg03_aktivieren
        public static short CClampActivate03;            //WZG_Fg03_aktivieren_CClamp
        public static short ModelFit_Measurement;        //Modellfit
        public static short Activate06;                  //WZG_Fg06_aktivieren
        public static short Activate06_Grind;            //WZG_Fg06_aktivieren_K
        public static short CClampActivate06;            //WZG_Fg06_aktivieren_CClamp
        public static short Inlay_Measurement;           //Inlay
        public static short EngravingHeight;             //WZG_Beschriften_Hoehe
        public static short EngravingDepth;              //WZG_Beschriften_Tiefe
        public static short Activate06_180;              //Fg06_aktivieren_180
        public static short BarWallStrength;             //Grob-Wandstaerke
        public static short ProtectiveCoatPraefab;       //Prae-Fab
        public static short DrillWZG05;                  //WZG_Bohrer_0.5
        public static short UseACutter;                  //WZG_ACutter
        public static short FitCheck;                    //Modellfit2
        public static short Rest_Measurement;            //Modellfit3
        /// <summary>
        /// This is the only field in the struct without a stored-name comment, and it is still a
        /// position like the others.
        /// </summary>
        public static short CountColourLayers;
        public static short ProteticDiskOklusal;         //Prothetik - occlusal
        public static short DrillLightRepetition;        //NrVorgaengeBohrwerkzeugeZurVerlaengerungDerStandzeit
        public static short TwistProtectionLightRepeat;  //Drallschutz-Nachvorgaenge
        public static short TwistProtection_Measurement; //Drallschutz-Messzyklus
        public static short SpecialToolCav;              //Sonderwerkzeug-Kavitaet
        /// <summary>
        /// The setting at this position stores a tolerance in micrometres. The same field covers
        /// both uses described here, so changing its meaning affects both.
        /// </summary>
        public static short ToleranceOfAttachments;      //1 Angabe der Toleranz [µm] des von der Fertigung zu erwartenden Gegenstueck-Abtrags am Attachment/-schlitz  
                                                  //2 Angabe der Toleranz [µm] des von der Fertigung zu erwartenden Höhendifferenz aus Gegenstueck-Abtrag  
                                                  //  am Attachment/-schlitz vs.Höhenabmaß im fokus des Attachment/-schlitz  
        public static short TeleCaviArbitrationRepetition;//Anzahl-Wiederholungen-der-Telekavitätenarbitrierung
        public static short WetProcessing;               //Nassbearbeitung
        /// <summary>
        /// Despite the Activate name, the value stored at this position is a time in seconds, as
        /// are the fields that follow up to the 1.2 mm entry.
        /// </summary>
        public static short Activate06_Attachments;      //2.0 mm-Fräser manuell Übersetzungszeit in Sek. für Attachments
        public static short KaviSchlicht06_Inlay;        //2.0 mm-Fräser für Inlay-Schlichtbeatbeitung Übersetzungszeit in Sek.
        public static short KaviSchlicht06_Inlay_Grind;  //2.0 mm-Fräser für Inlay-Schlichtbeatbeitung Übersetzungszeit in Sek. (nass)
        public static short KaviSchlicht06_Veneer_Grind; //2.0 mm-Fräser für Paraba-Schlichtbeatbeitung Übersetzungszeit in Sek. (nass)
        public static short KaviSchlicht06_Veneer;       //2.0 mm-Fräser für Paraba-Schlichtbeatbeitung Übersetzungszeit in Sek.
        public static short Activate12_Attachment;       //1.2 mm-Fräser für Attachments Übersetzungszeit in Sek. 
        public static short UseDiaCutter;                //Coll-raS-DIA-FGxx-y verwenden
        public static short Sorting_MillSequence;        //Umorientierung_Fräse_Nachsortierung
        public static short Sorting_SequenceType;        //Umorientierung_Bearbeitung_Nachsortierung
        /// <summary>
        /// The value stored here is a count of supports, so readers should expect a whole number
        /// rather than a switch.
        /// </summary>
        public static short NumP;                        //Anzahl_Stützen
        public static short Veneer_Measurement;          //Paraba-Messung
        public static short WorkspaceOverlap; 
        public static short ReduceNoiseOperation;        // Auftreten von hohen Drehzahlen im CNC-Quickstart ausschließen
        /// <summary>
        /// These flags mark a material set as user-made, favourite or grinding. They are held as
        /// short positions, the same as the numeric settings.
        /// </summary>
        public static short IsUserDefined;               // is User defined
        public static short IsFavorite;                  // is User favorite
        public static short IsGrinding;                  // feinbearbeitung
        /// <summary>
        /// This position holds a list of favourite height pairs rather than a single number.
        /// </summary>
        public static short FavoriteHeightDimensionPairs; // favourite lists with height dimension pairs
    }
    } } }
}
