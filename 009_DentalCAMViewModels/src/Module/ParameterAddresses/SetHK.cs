using System.Diagnostics.CodeAnalysis;

namespace DentalCAM.ViewModels.Module.ParameterAddresses
{
   
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public struct SetHK
    {
        /// <summary>
        /// Each field is the position of an application setting in the parameter store. Most are
        /// short, and the date, index and filter values are int.
        /// </summary>
        public short RootDir;                   // userplprog
        public short LastFilename;
        public short LastMaterial;
        public short LastBlank;
        public short LastHeight;
        public short Language;                  // Sprache T
        public short InternBars;                // InternDrubel
        /// <summary>
        /// This field is a nested group of positions for the tool set, not a single position.
        /// </summary>
        public BarHK Bar;                       // WZ_Parameterstz_IS
        public short PWD_FP;                    // Paware (Passwort für Fussnote: RequestChange)
        /// <summary>
        /// Both counters store how many times a notice is shown: DDrops for the first disk output
        /// and DDrops1 for the fifth.
        /// </summary>
        public short DDrops;                    // Anzahl Anzeigen bei Output2Disk = 1 anzeigen
        public short DDrops1;                   // Anzahl Anzeigen bei Output2Disk5 = 1 anzeigen
        public short AutoSave;
        public short AutoEnd;
        public short ArchiveFolder;             // NCC_nurAblageProSeries
        public short TransferFolder;            // NCCTransfer
        public short OpenSTLFilter;             // STLimp_Filter (bei select file open from .stl)
        public short OpenSTLPreview;            // STLimp_Preview (bei select file open from .stl)
        public short OpenSTLPreviewSA;          // STLimp_Preview (bei select file open from .stl) Multi-Unit
        public short ShowReport;                // visualize inspection report
        public short STLimp_Quality;            // erforderlicher Korrelationsgrad zw. eigenem und externen Datensatz
        public short STLImp_IndicationType;     // @place of indication
        /// <summary>
        /// A 0 here means the currently chosen tooth does not match the data set, and any value
        /// above 0 means it does.
        /// </summary>
        public short STLimp_PassDif;            // 0=aktuell gewählter Zahn passt nicht zum Datensatz; >0 passt
        public short STLImp_IsDetectDrillingsActivated;       // true, if scanner sends drilling
        public short Series;                    // AktSeries
        public short MillingSequence;           // NCC_bearbeitungsreihenfolge
        public short ShowWDetails;              // NCC_WzregelnAenderung
        public short Last4AxModi;               // NCC_BearbModuSet
        public short Last4AxPriority;           // NCC_BereichPrioritaet
        public short MouseRotSlider;            // NCC_Mausrotation
        /// <summary>
        /// These counters are taken from the store and advanced when new folders or blank IDs are
        /// given out, so two positions must never point to the same slot.
        /// </summary>
        public short CNCfolderCouter;           // NCC_Bearbverzeichnis
        public short BlankIDcounter;            // NCC_Zaehler
        public short BohrWZG;
        public short STLimp_ViewStyle;          // Visu-Zeichenstil ((wireframe, lighting, mit/ohne alpha-blending)) im classic-Modus
        public short STLimp_LastFilenameClassic;// letzter verwendeter Dateiname (STL) im classic-Modus
        public short SmallSupport;              // kleine Stützen 2.0 mm
        public short BeginAx5FG_Side0;
        public short BeginAx5FG_Side1;
        public short SchruppWZG;
        public short WorkStatusMilled;
        public short AlowMultiCalc;
        public short MultiScal;
        public short VisuImportOptions;          // Zaehler, wie oft der VisuImportOptionsDialog bereits geöffnet wurde (intern)
        public short SingleMilling;
        public short WetModuleAvailable;        // wurde Nassmodul bei setup zugelassen
        public short UserLabel;                 // UserLabel = 1 No plates, user label
        public short UserlabelCounter;          // UserOrderID 10.06.05
        public short STLsim;
        public short MWoutFolCounter;           // MW_NCARCHIV_Vorgangsnummer
        public short CountDaysDataBackup;       // Anzahl Tage seit die Datensicherung nicht erledigt wurde
        public short UseZDtool;
        public short User;                      // bearb2.pl=3
        public short mBDside0;
        public short mBDside1;                  // Gegenstueck per Messkoordinaten Daten
        public short STLimpPath;                // vgl. E6.cs static String filterIndex
        public short STLimpOwn;                 // PXX-Beaufschlagung
        public short STLimpExtern;              // externe Beaufschlagung
        public short IsCScam;                   // true, if it is the cs-, sk-, ti-camsystem
        public short UseM200R4;                 // Schalter 5-Achs-Maschine M200 sk zur Verwendung von R4 statt R2
        public short SilentGrindMode;           // Schalter für Argumentation Vorbissgrösse gegen Wartezeit Ti Kolloid
        public short Use_PXXXR1D;               // Schalter für Teilautomatik statt Vollautomatik
        public short Ax5SimLimit;               // Simulationsdateigrößengrenze ab welcher die Simulation deaktiviert wird
        public short DataID;                    // ID des letzen offenen Datensatzes
        /// <summary>
        /// LastDayID and BlankIDcounterDay work as a pair: the counter value is read together with
        /// the day number it was given on.
        /// </summary>
        public short LastDayID;                 // der Tag, an dem der letze BlankIDcounter vergeben wurde
        public short BlankIDcounterDay;         // der Zählerwert unter Anführung der Tagesnummer (in SetHK.DdataID) - vgl FunctionKeyActions.Save
        public short HSC;                       // false=Verwendung MWO1Dateien; true=Datenaustausch zur HSC                  
        public short CrescentHolder4;           // STLimp - Sichelhalter H3-Schaft 4mm (R4-Achsensystem)
        public short CrescentHolder5;           // STLimp - Sichelhalter H3-Schaft 5mm (PC-DMIS-Messkopfsystem)
        public short CrescentHolder9;           // STLimp - Sichelhalter Hockerfüllung
        /// <summary>
        /// These date fields are int and not short, so code that reads or writes them must use the
        /// wider type.
        /// </summary>
        public int LatestMaterialDatabaseUpdate;// Datum des letzten Datenbank Updates beim remote dongle (war vorher nötig, um beim betreten von Viewer und CCView  die Änderungen zu laden und ebenso wieder am Ende aufzuräumen)
        public short Directory_STL_Log;
        public short NornefenSpezial;           // Schalter für Teilautomatik statt Vollautomatik
        public short E5UseZP;
        public short E5UsePP;
        public short SB_Typ;                    // Typ der Sinterbrücke
        public short SB_H1;                     // Maßzuweisung aus DXF-Datei - H1
        public short SB_H2;                     // Maßzuweisung aus DXF-Datei - H2
        public short SB_H3;                     // Maßzuweisung aus DXF-Datei - H3
        public short SB_S;                      // Maßzuweisung aus DXF-Datei - S
        public short WorkspaceIndividual;       // Parameter wird im Body von NCC_490 gesetzt, da für die individuelle Positionierung alle benötigt werden
        public short DownloadCAMdcm;            //Gibt an ob CAM.dcm aus HK's downgeloaded wird
        public short Aiditehalter;              // Schalter für Aidite-Halter
        public short DirectDiskK5;              // Scheibe direkt in die K5 bestücken
        public int   IVOS;                      // IVOS Support - erlaubte Disc-Anzahl ist eintragbar
        /// <summary>
        /// NumParas is a count of material parameters, and MS gives the position of each one inside
        /// a material set.
        /// </summary>
        public short NumParas;
        public MatSetParas MS;
        /// <summary>
        /// 1 means In-Lab and 2 means Out-Lab. Other values have no meaning in the text here.
        /// </summary>
        public short DeploymentType;            //gibt an welches Deployment Type verwendet wird in DentalCAM: 1 -> In-Lab,  2 -> Out-Lab
        public short SeriesAvailable;           //Fa/sk-Schalter (available series); z.B. ktd, kp, kpub
        public short UseMetadata;
        public short AutomaticPositioningEnabled; //Automatische Positionierung
        public short AutomaticPinningEnabled;// Falls der Dongle via USB reingeschpt wird -> Pinning: Wird beim 2. Start des HKCockpits abgefragt, welcher jedoch 2x innerhalb mehrere Starts beim mwBridge gestartet wird / drum erhlat "AutomaticPinning" 1 "[X] ForceOemAccount" sync von "TimedOut [X] Setup" - mindestens 2x pro Start abgefragt
        public short FileFilterIndex;           // The current index used in the file open dialogs filter property
        public short CurrentlyExecutedVersion;  // The currently executed version of the program
        public short OemID;
        public short UpdateDialogVersion;       //Version der letztens im Update-Dialog angezeigten neuen DentalCAM-Version
        public int LatestOEMDatabaseUpdate;     //Datum des letzten OEM Datenbank Updates beim remote dongle 
        public int LatestToolDatabaseUpdate;    //Datum des letzten Tool Datenbank Updates beim remote dongle
        /// <summary>
        /// 0 selects the production environment and 1 selects the test environment.
        /// </summary>
        public int CloudEnvironmentIndex;       //Index des Environments (0=Produktivumgebung, 1=Testumgebung)
        public int DefaultMachineTypeForMeshType;
        /// <summary>
        /// The stored int is an enum value converted to a number, so renumbering that enum would
        /// change which column a saved sort uses.
        /// </summary>
        public int DefaultBlankArchiveSortKey; // Integer representation of Enum value ViewModels.Enums.BlankArchiveColumns
        public int DefaultBlankArchiveSortDirection;
        public int DefaultBlankTabSortKey;
        public int DefaultBlankTabSortDirection;
        /// <summary>
        /// Each of these filter flags is an int whose nonzero value marks the filter as checked for
        /// the new disc or block lists.
        /// </summary>
        public int NewDiscIsFavouriteFilteringChecked;
        public int NewDiscIsGenericFilteringChecked;
        public int NewDiscIsMultiLayerFilteringChecked;
        public int NewBlockIsFavouriteFilteringChecked;
        public int NewBlockIsGenericFilteringChecked;
        public int NewBlockIsMultiLayerFilteringChecked;
        public int NewBlockIsAvailableSizesFilteringChecked;
    }
}
