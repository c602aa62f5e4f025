using System.Diagnostics.CodeAnalysis;

namespace DentalCAM.ViewModels.Module.ParameterAddresses
{
    /// <summary>
    /// Fields keep their stored-setting names, so the naming inspections are silenced here instead
    /// of renaming members that other code binds to.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public struct MatSetParas
    {
        /// <summary>
        /// Each field holds the position of one material setting in the parameter store, not the
        /// setting's value, so reading or writing goes through that position.
        /// </summary>
        public short Bar_D;                       //Grob
        public short Bar_A;                       //Grob-Weg
        public short Bar_RF;                      //N
        public short Cavity_Measurement;          //Kavitaet
        public short Borehole_Measurement;        //Bohrung
        public short RoughWZG;                    //WZG_Schrupp
        public short DrillWZG15;                  //WZG_Bohrer_1.5
        public short DrillWZG12;                  //WZG_Bohrer_1.2
        public short DrillWZG06;                  //WZG_Bohrer_0.6
        public short DrillWZG06_Grind;            //WZG_Bohrer_0.6_K
        public short KaviSchlicht06;              //WZG_Kavi06
        public short KaviSchlicht06_Grind;        //WZG_Kavi06_K
        public short Activate03;                  //WZG_Fg03_aktivieren
        public short CClampActivate03;            //WZG_Fg03_aktivieren_CClamp
        public short ModelFit_Measurement;        //Modellfit
        public short Activate06;                  //WZG_Fg06_aktivieren
        public short Activate06_Grind;            //WZG_Fg06_aktivieren_K
        public short CClampActivate06;            //WZG_Fg06_aktivieren_CClamp
        public short Inlay_Measurement;           //Inlay
        public short EngravingHeight;             //WZG_Beschriften_Hoehe
        public short EngravingDepth;              //WZG_Beschriften_Tiefe
        public short Activate06_180;              //Fg06_aktivieren_180
        public short BarWallStrength;             //Grob-Wandstaerke
        public short ProtectiveCoatPraefab;       //Prae-Fab
        public short DrillWZG05;                  //WZG_Bohrer_0.5
        public short UseACutter;                  //WZG_ACutter
        public short FitCheck;                    //Modellfit2
        public short Rest_Measurement;            //Modellfit3
        /// <summary>
        /// This is the only field in the struct without a stored-name comment, and it is still a
        /// position like the others.
        /// </summary>
        public short CountColourLayers;
        public short ProteticDiskOklusal;         //Prothetik - occlusal
        public short DrillLightRepetition;        //NrVorgaengeBohrwerkzeugeZurVerlaengerungDerStandzeit
        public short TwistProtectionLightRepeat;  //Drallschutz-Nachvorgaenge
        public short TwistProtection_Measurement; //Drallschutz-Messzyklus
        public short SpecialToolCav;              //Sonderwerkzeug-Kavitaet
        /// <summary>
        /// The setting at this position stores a tolerance in micrometres. The same field covers
        /// both uses described here, so changing its meaning affects both.
        /// </summary>
        public short ToleranceOfAttachments;      //1 Angabe der Toleranz [µm] des von der Fertigung zu erwartenden Gegenstueck-Abtrags am Attachment/-schlitz  
                                                  //2 Angabe der Toleranz [µm] des von der Fertigung zu erwartenden Höhendifferenz aus Gegenstueck-Abtrag  
                                                  //  am Attachment/-schlitz vs.Höhenabmaß im fokus des Attachment/-schlitz  
        public short TeleCaviArbitrationRepetition;//Anzahl-Wiederholungen-der-Telekavitätenarbitrierung
        public short WetProcessing;               //Nassbearbeitung
        /// <summary>
        /// Despite the Activate name, the value stored at this position is a time in seconds, as
        /// are the fields that follow up to the 1.2 mm entry.
        /// </summary>
        public short Activate06_Attachments;      //2.0 mm-Fräser manuell Übersetzungszeit in Sek. für Attachments
        public short KaviSchlicht06_Inlay;        //2.0 mm-Fräser für Inlay-Schlichtbeatbeitung Übersetzungszeit in Sek.
        public short KaviSchlicht06_Inlay_Grind;  //2.0 mm-Fräser für Inlay-Schlichtbeatbeitung Übersetzungszeit in Sek. (nass)
        public short KaviSchlicht06_Veneer_Grind; //2.0 mm-Fräser für Paraba-Schlichtbeatbeitung Übersetzungszeit in Sek. (nass)
        public short KaviSchlicht06_Veneer;       //2.0 mm-Fräser für Paraba-Schlichtbeatbeitung Übersetzungszeit in Sek.
        public short Activate12_Attachment;       //1.2 mm-Fräser für Attachments Übersetzungszeit in Sek. 
        public short UseDiaCutter;                //Coll-raS-DIA-FGxx-y verwenden
        public short Sorting_MillSequence;        //Umorientierung_Fräse_Nachsortierung
        public short Sorting_SequenceType;        //Umorientierung_Bearbeitung_Nachsortierung
        /// <summary>
        /// The value stored here is a count of supports, so readers should expect a whole number
        /// rather than a switch.
        /// </summary>
        public short NumP;                        //Anzahl_Stützen
        public short Veneer_Measurement;          //Paraba-Messung
        public short WorkspaceOverlap; 
        public short ReduceNoiseOperation;        // Auftreten von hohen Drehzahlen im CNC-Quickstart ausschließen
        /// <summary>
        /// These flags mark a material set as user-made, favourite or grinding. They are held as
        /// short positions, the same as the numeric settings.
        /// </summary>
        public short IsUserDefined;               // is User defined
        public short IsFavorite;                  // is User favorite
        public short IsGrinding;                  // feinbearbeitung
        /// <summary>
        /// This position holds a list of favourite height pairs rather than a single number.
        /// </summary>
        public short FavoriteHeightDimensionPairs; // favourite lists with height dimension pairs
    }
}
