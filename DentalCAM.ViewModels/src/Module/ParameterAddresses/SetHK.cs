using System.Diagnostics.CodeAnalysis;

namespace DentalCAM.ViewModels.Module
{
    public static partial class ParameterAddresses
    {
   
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public static partial class HK { public static partial class Set
    {
        /// <summary>
        /// Each field is the position of an application setting in the parameter store. Most are
        /// short, and the date, index and filter values are int.
        /// </summary>
        public static short RootDir;                   // userplprog
        public static short LastFilename;
        public static short LastMaterial;
        public static short LastBlank;
        public static short LastHeight;
        public static short Language;                  // Sprache T
        public static short InternBars;                // InternDrubel
        public static short PWD_FP;                    // Paware (Passwort für Fussnote: RequestChange)
        /// <summary>
        /// Both counters store how many times a notice is shown: DDrops for the first disk output
        /// and DDrops1 for the fifth.
        /// </summary>
        public static short DDrops;                    // Anzahl Anzeigen bei Output2Disk = 1 anzeigen
        public static short DDrops1;                   // Anzahl Anzeigen bei Output2Disk5 = 1 anzeigen
        public static short AutoSave;
        public static short AutoEnd;
        public static short ArchiveFolder;             // NCC_nurAblageProSeries
        public static short TransferFolder;            // NCCTransfer
        public static short OpenSTLFilter;             // STLimp_Filter (bei select file open from .stl)
        public static short OpenSTLPreview;            // STLimp_Preview (bei select file open from .stl)
        public static short OpenSTLPreviewSA;          // STLimp_Preview (bei select file open from .stl) Multi-Unit
        public static short ShowReport;                // visualize inspection report
        public static short STLimp_Quality;            // erforderlicher Korrelationsgrad zw. eigenem und externen Datensatz
        public static short STLImp_IndicationType;     // @place of indication
        /// <summary>
        /// A 0 here means the currently chosen tooth does not match the data set, and any value
        /// above 0 means it does.
        /// </summary>
        public static short STLimp_PassDif;            // 0=aktuell gewählter Zahn passt nicht zum Datensatz; >0 passt
        public static short STLImp_IsDetectDrillingsActivated;       // true, if scanner sends drilling
        public static short Series;                    // AktSeries
        public static short MillingSequence;           // NCC_bearbeitungsreihenfolge
        public static short ShowWDetails;              // NCC_WzregelnAenderung
        public static short Last4AxModi;               // NCC_BearbModuSet
        public static short Last4AxPriority;           // NCC_BereichPrioritaet
        public static short MouseRotSlider;            // NCC_Mausrotation
        /// <summary>
        /// These counters are taken from the store and advanced when new folders or blank IDs are
        /// given out, so two positions must never point to the same slot.
        /// </summary>
        public static short CNCfolderCouter;           // NCC_Bearbverzeichnis
        public static short BlankIDcounter;            // NCC_Zaehler
        public static short BohrWZG;
        public static short STLimp_ViewStyle;          // Visu-Zeichenstil ((wireframe, lighting, mit/ohne alpha-blending)) im classic-Modus
        public static short STLimp_LastFilenameClassic;// letzter verwendeter Dateiname (STL) im classic-Modus
        public static short SmallSupport;              // kleine Stützen 2.0 mm
        public static short BeginAx5FG_Side0;
        public static short BeginAx5FG_Side1;
        public static short SchruppWZG;
        public static short WorkStatusMilled;
        public static short AlowMultiCalc;
        public static short MultiScal;
        public static short VisuImportOptions;          // Zaehler, wie oft der VisuImportOptionsDialog bereits geöffnet wurde (intern)
        public static short SingleMilling;
        public static short WetModuleAvailable;        // wurde Nassmodul bei setup zugelassen
        public static short UserLabel;                 // UserLabel = 1 No plates, user label
        public static short UserlabelCounter;          // UserOrderID 10.06.05
        public static short STLsim;
        public static short MWoutFolCounter;           // MW_NCARCHIV_Vorgangsnummer
        public static short CountDaysDataBackup;       // Anzahl Tage seit die Datensicherung nicht erledigt wurde
        public static short UseZDtool;
        public static short User;                      // bearb2.pl=3
        public static short mBDside0;
        public static short mBDside1;                  // Gegenstueck per Messkoordinaten Daten
        public static short STLimpPath;                // vgl. E6.cs static String filterIndex
        public static short STLimpOwn;                 // PXX-Beaufschlagung
        public static short STLimpExtern;              // externe Beaufschlagung
        public static short IsCScam;                   // true, if it is the cs-, sk-, ti-camsystem
        public static short UseM200R4;                 // Schalter 5-Achs-Maschine M200 sk zur Verwendung von R4 statt R2
        public static short SilentGrindMode;           // Schalter für Argumentation Vorbissgrösse gegen Wartezeit Ti Kolloid
        public static short Use_PXXXR1D;               // Schalter für Teilautomatik statt Vollautomatik
        public static short Ax5SimLimit;               // Simulationsdateigrößengrenze ab welcher die Simulation deaktiviert wird
        public static short DataID;                    // ID des letzen offenen Datensatzes
        /// <summary>
        /// LastDayID and BlankIDcounterDay work as a pair: the counter value is read together with
        /// the day number it was given on.
        /// </summary>
        public static short LastDayID;                 // der Tag, an dem der letze BlankIDcounter vergeben wurde
        public static short BlankIDcounterDay;         // der Zählerwert unter Anführung der Tagesnummer (in SetHK.DdataID) - vgl FunctionKeyActions.Save
        public static short HSC;                       // false=Verwendung MWO1Dateien; true=Datenaustausch zur HSC                  
        public static short CrescentHolder4;           // STLimp - Sichelhalter H3-Schaft 4mm (R4-Achsensystem)
        public static short CrescentHolder5;           // STLimp - Sichelhalter H3-Schaft 5mm (PC-DMIS-Messkopfsystem)
        public static short CrescentHolder9;           // STLimp - Sichelhalter Hockerfüllung
        /// <summary>
        /// These date fields are int and not short, so code that reads or writes them must use the
        /// wider type.
        /// </summary>
        public static int LatestMaterialDatabaseUpdate;// Datum des letzten Datenbank Updates beim remote dongle (war vorher nötig, um beim betreten von Viewer und CCView  die Änderungen zu laden und ebenso wieder am Ende aufzuräumen)
        public static short Directory_STL_Log;
        public static short NornefenSpezial;           // Schalter für Teilautomatik statt Vollautomatik
        public static short E5UseZP;
        public static short E5UsePP;
        public static short SB_Typ;                    // Typ der Sinterbrücke
        public static short SB_H1;                     // Maßzuweisung aus DXF-Datei - H1
        public static short SB_H2;                     // Maßzuweisung aus DXF-Datei - H2
        public static short SB_H3;                     // Maßzuweisung aus DXF-Datei - H3
        public static short SB_S;                      // Maßzuweisung aus DXF-Datei - S
        public static short WorkspaceIndividual;       // Parameter wird im Body von NCC_490 gesetzt, da für die individuelle Positionierung alle benötigt werden
        public static short DownloadCAMdcm;            //Gibt an ob CAM.dcm aus HK's downgeloaded wird
        public static short Aiditehalter;              // Schalter für Aidite-Halter
        public static short DirectDiskK5;              // Scheibe direkt in die K5 bestücken
        public static int   IVOS;                      // IVOS Support - erlaubte Disc-Anzahl ist eintragbar
        /// <summary>
        /// NumParas is a count of material parameters, and MS gives the position of each one inside
        /// a material set.
        /// </summary>
        public static short NumParas;
        /// <summary>
        /// 1 means In-Lab and 2 means Out-Lab. Other values have no meaning in the text here.
        /// </summary>
        public static short DeploymentType;            //gibt an welches Deployment Type verwendet wird in DentalCAM: 1 -> In-Lab,  2 -> Out-Lab
        public static short SeriesAvailable;           //Fa/sk-Schalter (available series); z.B. ktd, kp, kpub
        public static short UseMetadata;
        public static short AutomaticPositioningEnabled; //Automatische Positionierung
        public static short AutomaticPinningEnabled;// Falls der Dongle via USB reingeschpt wird -> Pinning: Wird beim 2. Start des HKCockpits abgefragt, welcher jedoch 2x innerhalb mehrere Starts beim mwBridge gestartet wird / drum erhlat "AutomaticPinning" 1 "[X] ForceOemAccount" sync von "TimedOut [X] Setup" - mindestens 2x pro Start abgefragt
        public static short FileFilterIndex;           // The current index used in the file open dialogs filter property
        public static short CurrentlyExecutedVersion;  // The currently executed version of the program
        public static short OemID;
        public static short UpdateDialogVersion;       //Version der letztens im Update-Dialog angezeigten neuen DentalCAM-Version
        public static int LatestOEMDatabaseUpdate;     //Datum des letzten OEM Datenbank Updates beim remote dongle 
        public static int LatestToolDatabaseUpdate;    //Datum des letzten Tool Datenbank Updates beim remote dongle
        /// <summary>
        /// 0 selects the production environment and 1 selects the test environment.
        /// </summary>
        public static int CloudEnvironmentIndex;       //Index des Environments (0=Produktivumgebung, 1=Testumgebung)
        public static int DefaultMachineTypeForMeshType;
        /// <summary>
        /// The stored int is an enum value converted to a number, so renumbering that enum would
        /// change which column a saved sort uses.
        /// </summary>
        public static int DefaultBlankArchiveSortKey; // Integer representation of Enum value ViewModels.Enums.BlankArchiveColumns
        public static int DefaultBlankArchiveSortDirection;
        public static int DefaultBlankTabSortKey;
        public static int DefaultBlankTabSortDirection;
        /// <summary>
        /// Each of these filter flags is an int whose nonzero value marks the filter as checked for
        /// the new disc or block lists.
        /// </summary>
        public static int NewDiscIsFavouriteFilteringChecked;
        public static int NewDiscIsGenericFilteringChecked;
        public static int NewDiscIsMultiLayerFilteringChecked;
        public static int NewBlockIsFavouriteFilteringChecked;
        public static int NewBlockIsGenericFilteringChecked;
        public static int NewBlockIsMultiLayerFilteringChecked;
        public static int NewBlockIsAvailableSizesFilteringChecked;
    }
    } }
}
