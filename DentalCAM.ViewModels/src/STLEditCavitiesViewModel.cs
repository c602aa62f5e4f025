/*
 * Runs the cavity-editing step of the STL editor. LoadWork turns the workpiece mesh and its
 * drillings into a height grid, lists the stored cavities and adds hidden marker elements to the
 * 3D view. Mouse messages that arrive through the Mediator then move a star of rays over that grid
 * to outline a cavity. SetCWF steps through the editing stages: it checks which moves are allowed,
 * computes the cavity centre, writes insertion-direction files and, on returning to Start, calls
 * SaveEdit to write the outline files into the edit folder. Slider changes are queued and handled
 * one at a time on a background task. CavitiesWorkUpdate copies the visible cavities back into the
 * workpiece folder with compacted numbers, and CavitiesWorkCancel discards the edit after the user
 * confirms.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;

using System.Runtime.InteropServices;
using MeldeRix.CNCSim;

using DentalCAM.Utils;
using static DentalCAM.ViewModels.Module.Wimport;
using DentalCAM.ViewModels.Module;
using static DentalCAM.ViewModels.Module.Mill;
using static DentalCAM.ViewModels.Module.Preplines;

using System.IO;
using Unclassified.TxLib;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// Keeps all editing state in fields that the methods share. The Mediator handlers registered
    /// in the constructor are the entry points, and most handlers expect LoadWork to have set W,
    /// the two folders, GD, RV and RM first.
    /// </summary>
    public class STLEditCavitiesViewModel : ViewModelBase
    {
        /// <summary>Message names sent and registered here; ToString() gives the Mediator key.</summary>
        private enum Messages
        {
            /// <summary>
            /// The member names are the Mediator keys, so renaming a member changes the key and
            /// breaks the pairing with whichever side sends or registers that message.
            /// </summary>
            CavitiesWorkUpdate, MainGetMainSimulator, MainGetMainVisualizer, MainGetSettingBarsSimulator, PropertiesGetWorkspaceStatus,
            STLEditCallLoadPrepFolder, STLEditCavitiesCallDefine, STLEditCavitiesCallDeleteCavity, STLEditCavitiesCallLoadWork,
            STLEditCavitiesCallMouseClickCav, STLEditCavitiesCallMouseClickCav3D_ON, STLEditCavitiesCallMouseMoveCav,
            STLEditCavitiesCallMouseUpCav, STLEditCavitiesCallSelectCavity, STLEditCavitiesListVisibilityUpdated,
            STLEditIsEditCavitiesExpandedReset, STLEditResetEdit, SetIsWindowLoading
        }

        /// <summary>Editing steps (CWF): Start returns to the menu and goes on to CavArea; each step's tab is CWF - 1.</summary>
        private enum STLEditCavWindow { Start = 0, CavArea = 1, CavObFind = 2, CavInsertDir = 3 }

        /// <summary>Panel (tab) index; as a SetCWF target, DefineCavity is Start, DefinePositioning CavArea, DefineMachiningAngle CavObFind.</summary>
        private enum EditCavitiesCurrentlySelectedTab { DefineCavity = 0, DefinePositioning = 1, DefineMachiningAngle = 2 }

        /// <summary>Material.MaterialAllowPassDiff answers 1 when the material needs an insertion direction.</summary>
        private enum STLPassStatus : sbyte { Required = 1 }

        /// <summary>Index into GridValue.Side.</summary>
        private enum WSide { Begin = 0, End = 1 }

        /// <summary>Button codes Mousecontrol passes on (1 left, 2 right, 4 middle).</summary>
        private enum MouseButton : short { Left = 1, Right = 2, Middle = 4 }


        #region Properties

        /// <summary>
        /// Work being edited. LoadWork sets it; it is then read for parameters, the folder name and
        /// every split-STL save.
        /// </summary>
        private Work W;
        /// <summary>
        /// Workpiece folder taken from Nesting.GetWFolname. W.stl and BD{n}.stl are read from here,
        /// and CavitiesWorkUpdate copies the finished cavity files back into it.
        /// </summary>
        private string DDirO;
        /// <summary>
        /// Edit folder under the user data path, ending in a backslash so file names such as
        /// CavD3.stl can be appended directly. Every intermediate Cav, CavD, CavI and CavC file is
        /// written and read here.
        /// </summary>
        private string DDir;

        /// <summary>
        /// Height grid of the whole workpiece, indexed by cell (coordinate / GS). LoadWork fills
        /// it, and FindPoint, DefineSternOnPoint, GetCac and CalcCaviDrillDepth read it.
        /// </summary>
        private OffsetArray<GridValue> GD;
        private Preplines.PruefStern[] RV;
        /// <summary>
        /// Second star, built with different parameters. FindStrahl uses only the first point of
        /// each ray to pick the ray nearest the mouse.
        /// </summary>
        private Preplines.PruefStern[] RM;
        /// <summary>
        /// Twice the largest absolute workpiece coordinate (margin included), and at least 40. It
        /// is the zoom size for the full-workpiece view.
        /// </summary>
        private float MaxSize;

        /// <summary>
        /// Centre of the cavity being edited, in world units. While dragging in CavArea it follows
        /// the mouse, and the star is anchored on cell (mX / GS, mY / GS).
        /// </summary>
        private float mX;
        private float mY;

        /// <summary>
        /// Cavity centre. SaveEdit writes it as Point3 of every outline facet, and LoadCavity reads
        /// it back from the first facet of CavD{n}.stl.
        /// </summary>
        private float cX;
        private float cY;
        private float cZ;
        /// <summary>
        /// Insertion direction. It is (0, 0, 1) by default and the view direction when the material
        /// needs one chosen. SaveEdit passes it by ref to GetLocalAlignment.
        /// </summary>
        private P3D V;
        /// <summary>
        /// Ray index that mouse drags move in CavObFind; drags do nothing while it is 0.
        /// </summary>
        private short MS; // MitteStrahl (MouseMove)
        /// <summary>
        /// 1 keeps MS fixed, so FindStrahl is skipped during drags. A click on a marker (GEindex
        /// non-zero) sets it, and a click with GEindex 0 clears it.
        /// </summary>
        private short LockMS; // MitteStrahl fixiert (Klick an einem Streifen)
        /// <summary>
        /// 1-based cavity number used in file names such as CavD{n}.stl; 0 means no cavity is being
        /// edited.
        /// </summary>
        private short selectedCavityIndex;

        /// <summary>
        /// Ray count passed to CreateStern, and the number of marker elements LoadWork adds
        /// (indexes 1 to 30).
        /// </summary>
        private const short AnzStrahl = 30;
        /// <summary>
        /// Grid step: cell index = coordinate / GS, so a coordinate of 2.4 maps to cell 30 and cell
        /// 30 maps back to 2.4.
        /// </summary>
        private const double GS = 0.08;
        /// <summary>
        /// Target edge length when SaveEdit subdivides the outline between neighbouring rays.
        /// </summary>
        private const double PLstp = 0.1;
        private const byte Side = 1;
        private const short gSide = 0;

        /// <summary>
        /// Current STLEditCavWindow step; it starts at CavArea.
        /// </summary>
        private byte CWF = (byte)STLEditCavWindow.CavArea;
        /// <summary>
        /// 1 once an outline has been placed or dragged. It gates the centre computation in SetCWF
        /// and the outline rewrite in SaveEdit.
        /// </summary>
        private byte CcArea;
        /// <summary>
        /// 1 after the first left-button release in CavArea; a right click can advance to ray
        /// editing only after that.
        /// </summary>
        private byte CCmitte;
        /// <summary>
        /// 1 after the insertion direction has been changed by the sliders in the CavInsertDir
        /// step, so returning to Start saves.
        /// </summary>
        private byte CcInsertDir;
        /// <summary>
        /// 1 tells CavitiesWorkUpdate to copy and renumber the cavity files and rewrite the
        /// workpiece.
        /// </summary>
        private byte isSomethingChanged;

        // Eingestellte Werkstück-Daten
        private tdFe[] D;
        /// <summary>
        /// Per-facet data parallel to D. Typ and Index mark the cavity, if any, that each facet
        /// belongs to; index 0 is skipped by every loop here.
        /// </summary>
        private STLAdditionalInfo[] dZ;

        // Eingestellte Daten für die Kavitäten
        private tdFe[] Db;
        /// <summary>
        /// Set to -1 by LoadWork. It flips star heights into mesh Z when the centre and the outline
        /// facets are computed.
        /// </summary>
        private float FZ;

        private bool isInitialized = false;
        private bool updateTab = false;

        #endregion

        #region Public Properties

        /// <summary>
        /// True widens the search window in FindAufStrahl from 0 to 25 ray points, so a drag snaps
        /// to the highest point nearby.
        /// </summary>
        public bool IsCaptureCavityActivated
        {
            get { return _isCaptureCavityActivated; }
            set
            {
                _isCaptureCavityActivated = value;
                this.OnPropertyChanged("IsCaptureCavityActivated");
            }
        }
        private bool _isGreenCavityClicked = false;
        private bool arePointsVisible = false;
        private bool _isRunning = false;
        private bool _isCaptureCavityActivated;
        private decimal _RXMachiningAngleSliderValue;
        /// <summary>
        /// Tilt about X in degrees, limited to ±20 by LoadWork; InsertionDirection converts it to
        /// radians.
        /// </summary>
        public decimal RXMachiningAngleSliderValue
        {
            get { return _RXMachiningAngleSliderValue; }
            set
            {
                _RXMachiningAngleSliderValue = value;
                this.OnPropertyChanged("RXMachiningAngleSliderValue");
            }
        }

        private decimal _RXMachiningAngleSliderMinimum;
        public decimal RXMachiningAngleSliderMinimum
        {
            get { return _RXMachiningAngleSliderMinimum; }
            set
            {
                _RXMachiningAngleSliderMinimum = value;
                this.OnPropertyChanged("RXMachiningAngleSliderMinimum");
            }
        }

        private decimal _RXMachiningAngleSliderMaximum;
        public decimal RXMachiningAngleSliderMaximum
        {
            get { return _RXMachiningAngleSliderMaximum; }
            set
            {
                _RXMachiningAngleSliderMaximum = value;
                this.OnPropertyChanged("RXMachiningAngleSliderMaximum");
            }
        }

        private decimal _RYMachiningAngleSliderValue;
        /// <summary>
        /// Tilt about Y in degrees, used together with the X tilt in the same transform.
        /// </summary>
        public decimal RYMachiningAngleSliderValue
        {
            get { return _RYMachiningAngleSliderValue; }
            set
            {
                _RYMachiningAngleSliderValue = value;
                this.OnPropertyChanged("RYMachiningAngleSliderValue");
            }
        }

        private decimal _RYMachiningAngleSliderMinimum;
        public decimal RYMachiningAngleSliderMinimum
        {
            get { return _RYMachiningAngleSliderMinimum; }
            set
            {
                _RYMachiningAngleSliderMinimum = value;
                this.OnPropertyChanged("RYMachiningAngleSliderMinimum");
            }
        }

        private decimal _RYMachiningAngleSliderMaximum;
        public decimal RYMachiningAngleSliderMaximum
        {
            get { return _RYMachiningAngleSliderMaximum; }
            set
            {
                _RYMachiningAngleSliderMaximum = value;
                this.OnPropertyChanged("RYMachiningAngleSliderMaximum");
            }
        }

        private Visibility _machiningAngleTabVisibility;
        /// <summary>
        /// Visible only when Material.MaterialAllowPassDiff reports that the material needs an
        /// insertion direction.
        /// </summary>
        public Visibility MachiningAngleTabVisibility
        {
            get { return _machiningAngleTabVisibility; }
            set
            {
                _machiningAngleTabVisibility = value;
                this.OnPropertyChanged("MachiningAngleTabVisibility");
            }
        }
        private int _currentlySelectedIndex;
        /// <summary>
        /// Tab index, normally CWF - 1, and -1 after returning through Start. The setter refreshes
        /// the three panel visibilities, but values outside 0 to 2 leave the panels as they were.
        /// </summary>
        private int CurrentlySelectedIndex
        {
            get { return _currentlySelectedIndex; }
            set
            {
                _currentlySelectedIndex = value;
                TogglePanelVisibilities();

                this.OnPropertyChanged("CurrentlySelectedIndex");
            }
        }

        private List<CavitiesViewModel> _cavitiesSource;
        /// <summary>
        /// Rows of the cavity list. Code that adds a row assigns a new copy of the list, because
        /// the setter's notification is the only change signal a plain List gives the view.
        /// </summary>
        public List<CavitiesViewModel> CavitiesSource
        {
            get { return _cavitiesSource; }
            set
            {
                _cavitiesSource = value;
                this.OnPropertyChanged("CavitiesSource");
            }
        }


        /// <summary>
        /// Slider values waiting to be applied. They are drained in order by
        /// ProcessInsertionDirectionQueueAsync.
        /// </summary>
        ConcurrentQueue<object> _pendingValues = new ConcurrentQueue<object>();
        /// <summary>
        /// Holds a single permit, so only one queue-draining loop runs at a time.
        /// </summary>
        SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// One entry per EditCavitiesCurrentlySelectedTab value. The constructor creates it before
        /// any panel getter can be read.
        /// </summary>
        private Visibility[] _panelVisibilities;
        public Visibility FirstPanelVisibility
        {
            // Literal 0 is the DefineCavity index, the same slot the setter writes.
            get { return _panelVisibilities[0]; }
            set
            {
                _panelVisibilities[(int)EditCavitiesCurrentlySelectedTab.DefineCavity] = value;
                this.OnPropertyChanged("FirstPanelVisibility");
            }
        }
        public Visibility SecondPanelVisibility
        {
            get { return _panelVisibilities[(int)EditCavitiesCurrentlySelectedTab.DefinePositioning]; }
            set
            {
                _panelVisibilities[(int)EditCavitiesCurrentlySelectedTab.DefinePositioning] = value;
                this.OnPropertyChanged("SecondPanelVisibility");
            }
        }
        public Visibility ThirdPanelVisibility
        {
            get { return _panelVisibilities[(int)EditCavitiesCurrentlySelectedTab.DefineMachiningAngle]; }
            set
            {
                _panelVisibilities[(int)EditCavitiesCurrentlySelectedTab.DefineMachiningAngle] = value;
                this.OnPropertyChanged("ThirdPanelVisibility");
            }
        }

        private Visibility _cavitiesListVisibility;
        /// <summary>
        /// Shown by LoadWork and otherwise set by the STLEditCavitiesListVisibilityUpdated message.
        /// </summary>
        public Visibility CavitiesListVisibility
        {
            get { return _cavitiesListVisibility; }
            set
            {
                _cavitiesListVisibility = value;
                this.OnPropertyChanged("CavitiesListVisibility");
            }
        }

        /// <summary>
        /// The parameter is converted to short and passed to SetCWF as a step, not as a tab index.
        /// </summary>
        public DelegateCommand ChangePanelButtonPressedCommand { get; private set; }
        public DelegateCommand MachiningAngleSliderValueChangedCommand { get; private set; }

        public DelegateCommand PlacementAidButtonPressedCommand { get; private set; }
        public DelegateCommand CancelEditCavitiesButtonPressedCommand { get; private set; }


        private Simulator _simulator;
        /// <summary>
        /// Fetched once from the main window through the Mediator and cached. If the reply is null
        /// or of another type, null is kept and the fetch is repeated on the next access.
        /// </summary>
        private MeldeRix.CNCSim.Simulator Simulator
        {
            get
            {
                if (_simulator is null)
                {
                    _simulator =
                        Mediator.Instance.Send(Messages.MainGetMainSimulator.ToString(), null) as MeldeRix.CNCSim.Simulator;
                }
                return _simulator;
            }
        }
        #endregion

        /// <summary>
        /// Wires the commands and Mediator handlers. The mouse handlers expect object[] payloads: a
        /// move is (button, x, y) and a click is (button, x, y, marker index).
        /// </summary>
        public STLEditCavitiesViewModel()
        {
            ChangePanelButtonPressedCommand = new DelegateCommand(o => { SetCWF(Convert.ToInt16(o)); });
            MachiningAngleSliderValueChangedCommand = new DelegateCommand(o => { OnMachiningAngleSliderValueChanged(o); });
            PlacementAidButtonPressedCommand = new DelegateCommand(o => { IsCaptureCavityActivated = !IsCaptureCavityActivated; });
            CancelEditCavitiesButtonPressedCommand = new DelegateCommand(o => { CavitiesWorkCancel(); });

            CavitiesSource = new List<CavitiesViewModel>();

            // Both payloads are short cavity numbers: 1-based for selecting, 0-based row indexes
            // for deleting.
            Mediator.Instance.Register(Messages.STLEditCavitiesCallSelectCavity.ToString(), O => { SelectCavity(Convert.ToInt16(O)); });
            Mediator.Instance.Register(Messages.STLEditCavitiesCallDeleteCavity.ToString(), O => { DeleteCavity(Convert.ToInt16(O)); });

            Mediator.Instance.Register(Messages.STLEditCavitiesCallDefine.ToString(), O => { Define(); });
            Mediator.Instance.Register(Messages.STLEditCavitiesCallLoadWork.ToString(), O => { LoadWork((Work)O); });
            Mediator.Instance.Register(Messages.STLEditCavitiesCallMouseClickCav3D_ON.ToString(), o => { MouseClickCav3D_ON(Convert.ToInt16(o)); });

            Mediator.Instance.Register(Messages.STLEditCavitiesCallMouseMoveCav.ToString(), O => { object[] a = (object[])O; MouseMoveCav(Convert.ToInt16(a[0]), Convert.ToSingle(a[1]), Convert.ToSingle(a[2])); });
            Mediator.Instance.Register(Messages.STLEditCavitiesCallMouseUpCav.ToString(), O => { MouseUpCav(Convert.ToInt16(O)); });

            Mediator.Instance.Register(Messages.STLEditCavitiesCallMouseClickCav.ToString(), O => { object[] a = (object[])O; MouseClickCav(Convert.ToInt16(a[0]), Convert.ToSingle(a[1]), Convert.ToSingle(a[2]), Convert.ToInt16(a[3])); });

            Mediator.Instance.Register(Messages.CavitiesWorkUpdate.ToString(), O => { CavitiesWorkUpdate(); });
            // Registered under a literal key that matches the method name instead of a Messages
            // member.
            Mediator.Instance.Register("CavitiesWorkCancel", O => { CavitiesWorkCancel(); });

            Mediator.Instance.Register(Messages.STLEditCavitiesListVisibilityUpdated.ToString(), O => CavitiesListVisibility = (Visibility)O);

            // The first panel starts visible, matching the DefineCavity tab.
            _panelVisibilities = new Visibility[]
            {
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed,
            };
            _isGreenCavityClicked = false;

        }

        /// <summary>
        /// Turns on capture, which widens the FindAufStrahl search window while rays are dragged.
        /// </summary>
        public void Define()
        {
            IsCaptureCavityActivated = true;
        }


        /// <summary>
        /// Load and initialize STL-Editing for Caivities 
        /// </summary>
        public void LoadWork(Work cW)
        {
            // Order matters here: the folders and stars are set up first, then the workpiece grid
            // is built, then the cavities are listed and the view is fitted, and finally SetCWF
            // enters CavArea.
            int I;
            int J;
            var maxWidthGrid = 0f;
            var maxHeightGrid = 0f;
            var minWidthGrid = 0f;
            var minHeightGrid = 0f;
            int C;
            tdFe[] Dx = { };

            CavitiesListVisibility = Visibility.Visible;

            // FZ must be set before any outline is saved, because SaveEdit and SetCWF multiply
            // star heights by it.
            FZ = -1;

            RXMachiningAngleSliderValue = 0;
            RYMachiningAngleSliderValue = 0;

            // Material ID -1 is passed as the current material; the answer decides whether the
            // machining-angle tab is offered.
            if (Material.MaterialAllowPassDiff(Nesting.GetMaterialID(-1)) == (sbyte)STLPassStatus.Required)
            {
                MachiningAngleTabVisibility = Visibility.Visible;
            }
            else
            {
                MachiningAngleTabVisibility = Visibility.Collapsed;
            }

            // Clears the view before the work, cavities and markers are loaded again.
            World3D.Instance.HideAll(Simulator);

            this.W = cW;
            isSomethingChanged = 0;

            DDirO = Nesting.GetWFolname(this.W).ToString();
            DDir = ApplicationInfo.UserDataPath + "\\Edit\\";

            // Sent before anything is read from DDir.
            Mediator.Instance.Send(Messages.STLEditCallLoadPrepFolder.ToString(), cW);

            //Anlegen Sterne + Strahlen
            Preplines.CreateStern((float)GS, ref RV, AnzStrahl, 10f, 0f);
            // RV and RM share GS and the ray count and differ only in the last two arguments.
            // Outline points live in RV, while RM is used only for picking rays.
            Preplines.CreateStern((float)GS, ref RM, AnzStrahl, 10.08f, 10f);

            World3D.Instance.SetStandardPerspective(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 1, Nesting.GetMaterialID(-1));

            //Werkstücke laden und darstellen
            MW_DataGen.ReadSTL(DDirO + "W.stl", out D, out MeldeRix.ColoredMeshf mesh);
            // Sized to match D, because WSTLi.bin holds one entry per facet.
            dZ = new STLAdditionalInfo[D.Length];
            MW_DataGen.ReadSTLAddition(DDir + "WSTLi.bin", ref dZ);
            // Only Point1 of each facet enters the bounds; I == 1 seeds all four values.
            for (I = 1; I < D.Length; I++)
            {
                if (I == 1 || minWidthGrid > D[I].Point1X) { minWidthGrid = D[I].Point1X; }
                if (I == 1 || minHeightGrid > D[I].Point1Y) { minHeightGrid = D[I].Point1Y; }
                if (I == 1 || maxWidthGrid < D[I].Point1X) { maxWidthGrid = D[I].Point1X; }
                if (I == 1 || maxHeightGrid < D[I].Point1Y) { maxHeightGrid = D[I].Point1Y; }
            }
            // Adds one unit of margin on every side.
            minWidthGrid--; minHeightGrid--; maxWidthGrid++; maxHeightGrid++;
            // Example: x from -12 to 8 and y from -5 to 6 after the margin give a largest absolute
            // value of 12, so 24, which is then raised to the minimum of 40.
            MaxSize = Math.Abs(minWidthGrid);
            if (Math.Abs(maxWidthGrid) > MaxSize) { MaxSize = Math.Abs(maxWidthGrid); }

            if (Math.Abs(minHeightGrid) > MaxSize) { MaxSize = Math.Abs(minHeightGrid); }
            if (Math.Abs(maxHeightGrid) > MaxSize) { MaxSize = Math.Abs(maxHeightGrid); }
            MaxSize *= 2;
            if (MaxSize < 40) { MaxSize = 40; }

            // Bounds become cell indexes rounded by Convert.ToInt32, for example -12 / 0.08 =
            // -150. Every cell gets a new GridValue so later reads find an object.
            GD = new OffsetArray<GridValue>(Convert.ToInt32(minWidthGrid / GS), Convert.ToInt32(maxWidthGrid / GS), Convert.ToInt32(minHeightGrid / GS), Convert.ToInt32(maxHeightGrid / GS));
            for (I = Convert.ToInt32(minWidthGrid / GS); I <= Convert.ToInt32(maxWidthGrid / GS); I++)
                for (J = Convert.ToInt32(minHeightGrid / GS); J <= Convert.ToInt32(maxHeightGrid / GS); J++)
                    GD[I, J] = new GridValue();

            // Rasterises every workpiece facet into the grid.
            for (I = 1; I < D.Length; I++)
            {
                Mill.SetDfeInGrid(ref D[I], ref GD, (float)GS, Side, 0, false);
            }

            //Bohrungen
            Db = new tdFe[1];
            // Each drilling file BD{C}.stl is rasterised into the same grid, and its facets are
            // appended to Db after the unused entry 0.
            for (C = 1; C <= Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)); C++)
            {
                MW_DataGen.ReadSTL(DDirO + "BD" + C.ToString() + ".stl", out Dx, out MeldeRix.ColoredMeshf meshx);
                for (I = 1; I < Dx.Length; I++)
                {
                    Array.Resize(ref Db, Db.Length + 1);

                    Db[Db.Length - 1] = Dx[I];

                    Mill.SetDfeInGrid(ref Dx[I], ref GD, (float)GS, Side);
                }
            }

            // Negates Side[End].Z for the cells these loops visit; FindPoint negates heights again
            // when it places markers.
            I = GD.GetLowerBound(0);
            while (I < GD.GetLength(0))
            {
                J = GD.GetLowerBound(1);
                while (J < GD.GetLength(1))
                {
                    GD[I, J].Side[(int)WSide.End].Z = GD[I, J].Side[(int)WSide.End].Z * -1;
                    J += 1;
                }
                I += 1;
            }

            //Kavitäten laden und darstellen
            CavitiesSource.Clear();

            // One row per stored cavity (C_NumFits), numbered from 1 so AddCavity's C - 1 is
            // always the new row.
            for (I = 1; I <= Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits)); I++)
            {
                AddCavity((short)I);
            }

            // Shows the work and the visible cavity meshes, then assigns row numbers and IDs.
            RefreshWorkView();
            ReViewClist(0);

            // Adds AnzStrahl marker elements with indexes 1 to 30, the indexes ShowKugel moves;
            // they stay hidden until a cavity is loaded.
            for (I = 1; I <= AnzStrahl; I++)
            {
                World3D.Instance.Add3Delement(Simulator, ApplicationInfo.GetDentalCAMPath() + "\\GE\\GE_P0.stl", World3D.Instance.Typ3D.GraficElement, Nesting.GetBlank().GetShape(0), (short)I);
            }
            SetPointsVisible(false);

            // Both tilt sliders span ±20 degrees.
            decimal machiningAngleSliderRange = 20;
            RXMachiningAngleSliderMinimum = Convert.ToDecimal(-1 * machiningAngleSliderRange);
            RXMachiningAngleSliderMaximum = Convert.ToDecimal(machiningAngleSliderRange);

            RYMachiningAngleSliderMinimum = Convert.ToDecimal(-1 * machiningAngleSliderRange);
            RYMachiningAngleSliderMaximum = Convert.ToDecimal(machiningAngleSliderRange);

            //SetPerspective

            World3D.Instance.SetStandardPerspective(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 1, Nesting.GetMaterialID(-1));
            // Fits the whole workpiece into view at zoom MaxSize around the origin.
            World3D.Instance.Set3Dbildausschnitt(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 0, 0, MaxSize);

            // Entering CavArea also resets the change flags, deselects every row and restores the
            // full view.
            SetCWF((short)STLEditCavWindow.CavArea);
        }

        /// <summary>
        /// Expects C to equal the new row count, as in LoadWork's loop from 1 to N; any other C
        /// makes C - 1 address a different row.
        /// </summary>
        private void AddCavity(short C)
        {
            CavitiesSource.Add(new CavitiesViewModel());
            CavitiesSource[C - 1].Define(C, -1);
            CavitiesSource = new List<CavitiesViewModel>(CavitiesSource);
        }

        /// <summary>
        /// C is 1-based. Rows are deselected except row C - 1, and C = 0 only clears the selection.
        /// </summary>
        public void SelectCavity(short C)
        {
            for (short I = 0; I < CavitiesSource.Count(); I++)
            {
                CavitiesSource[I].IsCavitySelected = I == C - 1;
            }

            if (C != 0)
            {
                LoadCavity(C);
                updateTab = true;
                // SkipRP = 1 bypasses the transition check so ray editing opens from any step.
                SetCWF((short)STLEditCavWindow.CavObFind, 1);
            }
        }

        /// <summary>
        /// NewCav 0 loads an existing outline from CavD{C}.stl. NewCav 1 starts a new cavity at
        /// (mX, mY) and writes a default insertion direction. NewCav 2 does the same as 1 without
        /// writing the file, which is what happens during a drag.
        /// </summary>
        private void LoadCavity(short C, byte NewCav = 0)
        {
            // This local D hides the field D for the whole method.
            tdFe[] D = new tdFe[1];
            float minWidthGrid = 0;
            float maxWidthGrid = 0;
            float minHeightGrid = 0;
            float maxHeightGrid = 0;
            P3D P = new P3D();

            OffsetArray<GridValue> mGD = null;
            int I;
            int J;

            if (NewCav == 0)
            {
                World3D.Instance.SetStandardPerspective(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 1, Nesting.GetMaterialID(-1));
            }

            if (NewCav == 0)
            {
                MeldeRix.ColoredMeshf mesh;
                // The bounding box of the stored outline gives the centre mX, mY, and 15 units of
                // margin are added for the local grid.
                MW_DataGen.ReadSTL(DDir + "CavD" + C.ToString() + ".stl", out D, out mesh);
                float minX = 0;
                float maxX = 0;
                MW_DataGen.GetMeshExpansion(ref D, ref minWidthGrid, ref maxWidthGrid, ref minHeightGrid, ref maxHeightGrid, ref minX, ref maxX);
                mX = (minWidthGrid + maxWidthGrid) / 2;
                mY = (minHeightGrid + maxHeightGrid) / 2;
                minWidthGrid -= 15;
                maxWidthGrid += 15;
                minHeightGrid -= 15;
                maxHeightGrid += 15;
                // SaveEdit wrote the cavity centre as Point3 of every facet, so the first facet
                // returns it.
                cX = D[1].Point3X;
                cY = D[1].Point3Y;
                cZ = D[1].Point3Z;

                // This local grid holds only the outline, so rays later stop where the outline
                // ends.
                mGD = new OffsetArray<GridValue>(Convert.ToInt32(minWidthGrid / GS), Convert.ToInt32(maxWidthGrid / GS), Convert.ToInt32(minHeightGrid / GS), Convert.ToInt32(maxHeightGrid / GS));
                for (I = 1; I < D.Length; I++)
                {
                    Mill.SetDfeInGrid(ref D[I], ref mGD, (float)GS, Side);
                }

                // Same sign flip as for the workpiece grid in LoadWork.
                I = mGD.GetLowerBound(0);
                while (I < mGD.GetLength(0))
                {
                    J = mGD.GetLowerBound(1);
                    while (J < mGD.GetLength(1))
                    {
                        mGD[I, J].Side[(int)WSide.End].Z = mGD[I, J].Side[(int)WSide.End].Z * -1;
                        J += 1;
                    }
                    I += 1;
                }
                // Zooms to size 30 around the stored centre.
                World3D.Instance.Set3Dbildausschnitt(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, cX, cY, 30);
            }
            else
            {
                minWidthGrid = mX - 20;
                maxWidthGrid = mX + 20;
                minHeightGrid = mY - 20;
                maxHeightGrid = mY + 20;

                P.X = mX;
                P.Y = mY;
                P.Z = -10;

                // A new cavity starts with a vertical insertion direction from the point 10 below
                // the centre.
                V.X = 0;
                V.Y = 0;
                V.Z = 1;
                if (NewCav == 1) { MW_DataGen.SaveInsertionDirection(DDir + "CavI" + C.ToString() + ".stl", ref V, ref P, 1); }
                // A newly placed cavity counts as changed, so leaving through Start saves it.
                CcArea = 1;
            }

            // Anchors the star on the centre cell, for example mX = 2.4 gives cell 30.
            Preplines.DefineSternOnPoint(ref GD, 1, Convert.ToInt32(mX / GS), Convert.ToInt32(mY / GS),
                ref RV, GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));

            // Existing cavities search the outline grid and stop at its first empty cell
            // (GoMaxStrecke 1); new ones search the workpiece grid.
            for (I = 1; I < RV.Length; I++)
            {
                if (NewCav == 0)
                {
                    FindPoint(ref RV[I], (short)I, Convert.ToInt32(mX / GS), Convert.ToInt32(mY / GS), ref mGD, 1);
                }
                else
                {
                    FindPoint(ref RV[I], (short)I, Convert.ToInt32(mX / GS), Convert.ToInt32(mY / GS), ref GD, 0);
                }
            }

            // selectedCavityIndex becomes C. For a new cavity that is Count + 1, which later makes
            // SaveEdit append a row.
            SetPointsVisible(true);
            this.selectedCavityIndex = C;
        }

        /// <summary>
        /// Walks the ray outward from (Xm, Ym) and places marker Index on the chosen point.
        /// </summary>
        private void FindPoint(ref Preplines.PruefStern G, short Index, int Xm, int Ym, ref OffsetArray<GridValue> mGD, byte GoMaxStrecke)
        {
            short I;
            float F = 0;
            int X;
            int Y;
            ToolCalc.ToolAreaSet[] TA = null;

            X = (0);
            Y = (0);
            try
            {
                // Stops at the first point whose cell has no Begin value. Example: if points 1 to
                // 5 have values and point 6 does not, the loop stops at 6 and FoundPoint becomes
                // 5; if it runs to the end, the last point is used.
                for (I = 1; I < G.V.Length; I++)
                {
                    X = Xm + G.V[I].dX;
                    Y = Ym + G.V[I].dY;
                    if (mGD[X, Y].Side[(int)WSide.Begin].HasValue == 0)
                    {
                        break;
                    }
                }
                I -= 1;
                F = G.V[I].Z;
                G.FoundPoint = I;
                // With GoMaxStrecke 0, the point just found is refined against the workpiece grid
                // GD.
                if (GoMaxStrecke != 1)
                {
                    if (CWF == (byte)STLEditCavWindow.CavArea)
                    {
                        G.FoundPoint = 0;
                        // In CavArea, scans from DefineLen down to 1 and keeps a point whenever F
                        // is below that cell's End Z, taking the ray's Z as the new F.
                        for (I = G.DefineLen; I >= 1; I += -1)
                        {
                            X = Xm + G.V[I].dX;
                            Y = Ym + G.V[I].dY;
                            if (G.FoundPoint == 0 || F < GD[X, Y].Side[(int)WSide.End].Z)
                            {
                                G.FoundPoint = I;
                                F = G.V[I].Z;
                            }
                        }
                    }
                    else
                    {
                        // In the other steps, F becomes the highest End Z within the tool area
                        // around the last cell visited, starting from -100.
                        ToolCalc.GetToolArea2D(2, 1, 1, ref TA);
                        F = -100;
                        for (I = 1; I < TA.Length; I++)
                        {
                            if (GD[X + TA[I].dX, Y + TA[I].dY].Side[(int)WSide.End].HasValue == 1 && GD[X + TA[I].dX, Y + TA[I].dY].Side[(int)WSide.End].Z > F)
                            {
                                F = GD[X + TA[I].dX, Y + TA[I].dY].Side[(int)WSide.End].Z;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception, such as a cell outside the grid, is traced, and the marker is
                // still placed with the values reached.
                ExceptionHandler.TraceException(ex);
            }
            // Turns the stored height back into a display Z before the marker is moved.
            F *= -1;
            ShowKugel(Index, (float)((Xm + G.V[G.FoundPoint].dX) * GS), (float)((Ym + G.V[G.FoundPoint].dY) * GS), F);
        }

        /// <summary>
        /// Moves marker element Index to (X, Y, Z) with a transform that has no rotation.
        /// </summary>
        private void ShowKugel(short Index, float X, float Y, float Z)
        {
            float[,] matrix = null;
            World3D.Instance.GetTransMatrix(X, Y, Z, 0, 0, 0, ref matrix);
            World3D.Instance.TransFormGE(Simulator, matrix, Index);
        }
        /// <summary>
        /// cavityIndex is a 0-based row here, unlike SelectCavity. Clicks outside the Start and
        /// CavArea steps are ignored.
        /// </summary>
        public void MouseClickCav3D_ON(short cavityIndex)
        {
            try
            {
                if (CWF != (byte)STLEditCavWindow.Start && CWF != (byte)STLEditCavWindow.CavArea)
                {
                    return;
                }

                for (short I = 0; I < CavitiesSource.Count; I++)
                {
                    CavitiesSource[I].IsCavitySelected = I == cavityIndex;
                }
                // While set, MouseMoveCav ignores drags and MouseUpCav skips the zoom; the next
                // MouseClickCav clears it.
                _isGreenCavityClicked = true;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        public void MouseClickCav(short Button, float X, float Y, short GEindex)
        {
            _isGreenCavityClicked = false;

            // Each step reacts to its own buttons; clicks in other steps fall through.
            if (CWF == (byte)STLEditCavWindow.CavArea)
            {
                // Arbeitsfläche suchen
                if (Button == (short)MouseButton.Left)
                {
                    // A left click starts a new cavity at the click position, numbered one past
                    // the current rows.
                    mX = X;
                    mY = Y;
                    LoadCavity(Convert.ToInt16(CavitiesSource.Count() + 1), 1);
                }
                else if (Button == (short)MouseButton.Right)
                {
                    // Advances only after the left-button release has set CCmitte. The command
                    // turns 2 into SetCWF(CavObFind), which then sets the tab to CWF - 1 = 1.
                    if (CCmitte == 1)
                    {
                        CurrentlySelectedIndex = (int)EditCavitiesCurrentlySelectedTab.DefineMachiningAngle;
                        ChangePanelButtonPressedCommand.Execute((int)EditCavitiesCurrentlySelectedTab.DefineMachiningAngle);
                    }
                }
            }
            else if (CWF == (byte)STLEditCavWindow.CavObFind)
            {
                // im Edit-Modus Strahl aktivieren
                if (Button == (short)MouseButton.Middle)
                {
                    // A middle click switches the wide search window of FindAufStrahl on or off.
                    IsCaptureCavityActivated = !IsCaptureCavityActivated;
                }
                else if (Button == (short)MouseButton.Right)
                {
                    // A right click continues to CavInsertDir when the material needs a direction,
                    // or otherwise to Start, which saves and returns to CavArea. The step check
                    // allows both moves from CavObFind.
                    if (Material.MaterialAllowPassDiff(Nesting.GetMaterialID(-1)) == (sbyte)STLPassStatus.Required)
                    {
                        // TogglePanelVisibilities has no branch for 3, so the panels change only
                        // when SetCWF sets the tab to 2.
                        CurrentlySelectedIndex = (int)STLEditCavWindow.CavInsertDir;
                        ChangePanelButtonPressedCommand.Execute((int)STLEditCavWindow.CavInsertDir);
                    }
                    else
                    {
                        CurrentlySelectedIndex = (int)EditCavitiesCurrentlySelectedTab.DefineCavity;
                        ChangePanelButtonPressedCommand.Execute((int)EditCavitiesCurrentlySelectedTab.DefineCavity);
                    }
                }
                else
                {
                    // Any other button locks the ray whose marker was clicked, or unlocks when no
                    // marker was hit.
                    if (GEindex == 0)
                    {
                        LockMS = 0;
                    }
                    else
                    {
                        LockMS = 1;
                        MS = GEindex;
                    }
                }
            }
            else if (CWF == (byte)STLEditCavWindow.CavInsertDir)
            {
                // im Edit-Modus Einschubrichtung
                if (Button == (short)MouseButton.Right)
                {
                    // The step check allows moving from CavInsertDir back to Start, which saves
                    // the chosen direction and returns to CavArea.
                    CurrentlySelectedIndex = (int)EditCavitiesCurrentlySelectedTab.DefineCavity;
                    ChangePanelButtonPressedCommand.Execute((int)EditCavitiesCurrentlySelectedTab.DefineCavity);
                }
            }
            else if (CWF == (byte)STLEditCavWindow.Start)
            {
                // Bereits bearbeitetes Kavitätenobjekt ausgewählt Optionen
                if (Button == (short)MouseButton.Right)
                {
                    // Start + 1 is CavArea, which the step check always allows.
                    CurrentlySelectedIndex = (int)EditCavitiesCurrentlySelectedTab.DefinePositioning;
                    ChangePanelButtonPressedCommand.Execute((int)EditCavitiesCurrentlySelectedTab.DefinePositioning);
                }
            }
        }

        /// <summary>
        /// Bewegung des Mouse im Windows
        /// </summary>
        public void MouseMoveCav(short Button, float X, float Y)
        {
            // Only left-button drags act. difX and difY are taken against the previous mX, mY
            // before CavArea overwrites them.
            float difX;
            float difY;
            short C;

            if (Button != (short)MouseButton.Left || _isGreenCavityClicked)
                return;

            C = -1;
            difX = X - mX;
            difY = Y - mY;
            if (CWF == (byte)STLEditCavWindow.CavArea && CurrentlySelectedIndex != -1)
            {
                if (Button == (short)MouseButton.Left)
                {
                    mX = X;
                    mY = Y;
                    // Dragging in CavArea moves the new cavity's centre and recomputes the rays
                    // without writing a direction file.
                    LoadCavity(Convert.ToInt16(CavitiesSource.Count() + 1), 2);
                }
            }
            else if (CWF == (byte)STLEditCavWindow.CavObFind)
            {
                // Unless a ray is locked, the ray nearest the mouse becomes MS.
                if (LockMS == 0) { FindStrahl(X, Y); }
                if (MS > 0)
                {
                    // The offset is converted to cells, for example 0.4 / 0.08 = 5. The search
                    // range is GS + 0 / GS, which rounds to 0, or GS + 2 / GS = 25.08, which
                    // rounds to 25.
                    FindAufStrahl(ref RV[MS], Convert.ToInt32(difX / GS), Convert.ToInt32(difY / GS), Convert.ToInt16(GS + System.Convert.ToByte(IsCaptureCavityActivated) * 2 / GS));
                    // C is -1 here, so the marker uses the same sign flip as FindPoint.
                    ShowKugel(MS, (float)(mX + RV[MS].V[RV[MS].FoundPoint].dX * GS), (float)(mY + RV[MS].V[RV[MS].FoundPoint].dY * GS), RV[MS].V[RV[MS].FoundPoint].Z * C);
                    // Any ray drag marks the outline as changed.
                    CcArea = 1;
                }
            }
        }

        public void MouseUpCav(short Button)
        {

            // Only the first left release in CavArea counts; it sets CCmitte and zooms to size 40
            // around the cavity centre.
            if (CWF == (byte)STLEditCavWindow.CavArea)
            {
                if (Button == (short)MouseButton.Left && CCmitte == 0)
                {
                    CCmitte = 1;

                    if (!_isGreenCavityClicked)
                    {
                        World3D.Instance.Set3Dbildausschnitt(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, mX, mY, 40);
                    }
                    _isGreenCavityClicked = false;
                }
            }
        }

        /// <summary>
        /// Picks the RM ray whose first point, in world coordinates around mX, mY, lies nearest the
        /// mouse; I == 1 seeds the minimum.
        /// </summary>
        private void FindStrahl(float X, float Y)
        {
            short I;
            float F = 0;
            for (I = 1; I < RM.Length; I++)
            {
                float DF = Convert.ToSingle(STLprep_Sintersteg.CalcDist(X, Y, mX + RM[I].V[1].dX * GS, mY + RM[I].V[1].dY * GS));
                if (DF < F || I == 1)
                {
                    F = DF;
                    MS = I;
                }
            }
        }

        /// <summary>
        /// X and Y are cell offsets from the centre. The ray point nearest them is found first, and
        /// then the highest point within ±SuchMaxInRange of it is taken.
        /// </summary>
        private void FindAufStrahl(ref Preplines.PruefStern R, int X, int Y, short SuchMaxInRange)
        {
            short I;
            float D = 0;
            int DF;
            float H = 0;
            short Von;
            short Bis;

            for (I = 1; I <= R.DefineLen; I++)
            {
                // Distances are rounded to whole numbers, so near ties go to the lower index.
                DF = Convert.ToInt32(STLprep_Sintersteg.CalcDist(X, Y, R.V[I].dX, R.V[I].dY));
                if (DF < D || I == 1)
                {
                    D = DF;
                    R.FoundPoint = I;
                }
            }
            // The window is clamped to points 1 to DefineLen. For example, FoundPoint 12 with
            // range 25 on a 40-point ray gives points 1 to 37, and range 0 keeps only point 12.
            Von = (short)(R.FoundPoint - SuchMaxInRange);
            if (Von < 1) { Von = 1; }
            Bis = (short)(R.FoundPoint + SuchMaxInRange);
            if (Bis > R.DefineLen) { Bis = R.DefineLen; }
            for (I = Von; I <= Bis; I++)
            {
                if (I == Von || H < R.V[I].Z)
                {
                    R.FoundPoint = I;
                    H = R.V[I].Z;
                }
            }
        }

        // Alle Schritte innerhalb der Bearbeitungen eines gegebenen Kavitätenobjekts
        private void SetCWF(short Index, byte SkipRP = 0)
        {
            // Moves the editing step to Index. Without SkipRP, only these moves pass: to the next
            // step, staying in CavArea, one step back except to Start, and from CavObFind or later
            // to Start. Any other move restores the tab and shows a message.
            short I;
            P3D P = new P3D();

            // Wechsel mit Warnung testen
            if (SkipRP == 0 && Index != CWF + 1)
            {
                if (Index == CWF && Index == (short)STLEditCavWindow.CavArea)
                {
                    // nichts
                }
                else if (Index == CWF - 1 && Index != (short)STLEditCavWindow.Start)
                {
                    // nichts
                }
                else if (CWF >= (short)STLEditCavWindow.CavObFind && Index == (short)STLEditCavWindow.Start)
                {
                    // zurück zu Menü
                }
                else
                {
                    // A rejected move puts the tab back to match the unchanged CWF; for example,
                    // CavArea to CavInsertDir ends here.
                    CurrentlySelectedIndex = CWF - 1;
                    string res = "";
                    MessageWindowLogic.OpenDialog(Language.GEx(654).ToString(), 1, ref res);

                    return;
                }
            }
            // Tab 0 going to ray editing without visible markers means no cavity is being edited.
            // The message depends on whether some row is selected.
            if (CurrentlySelectedIndex == (short)STLEditCavWindow.Start && Index == (short)STLEditCavWindow.CavObFind && !arePointsVisible)
            {
                string message;
                if (CavitiesSource.Any(c => c.IsCavitySelected))
                {
                    message = Tx.T("CavityAlreadyDefined");
                }
                else
                {
                    message = Tx.T("NoCavitySelected");
                }
                string res = "";
                MessageWindowLogic.OpenDialog(message, 1, ref res, false);
                return;
            }

            Mousecontrol.Instance.Allow3DNavi = 1;

            // Markers are shown only during ray editing.
            SetPointsVisible(Index == (short)STLEditCavWindow.CavObFind);

            // After a change, leaving for CavInsertDir (when the material needs it) or for Start
            // recomputes the centre from the found points.
            if (CcArea == 1)
            {
                if ((Index == (short)STLEditCavWindow.CavInsertDir && Material.MaterialAllowPassDiff(Nesting.GetMaterialID(-1)) == (sbyte)STLPassStatus.Required) || Index == (short)STLEditCavWindow.Start)
                {
                    int minX = 0;
                    int minY = 0;
                    int maxX = 0;
                    int maxY = 0;
                    float maxZ = 0;
                    float minZ = 0;
                    // minX ends up holding the largest dX and minY the smallest; maxY and maxX
                    // hold the largest and smallest dY, so each sum below adds both ends of an
                    // extent.
                    for (I = 1; I < RV.Length; I++)
                    {
                        Preplines.Point point = RV[I].V[RV[I].FoundPoint];
                        if (I == 1 || point.dX > minX)
                        {
                            minX = point.dX;
                        }
                        if (I == 1 || point.dY > maxY)
                        {
                            maxY = point.dY;
                        }
                        if (I == 1 || point.Z > maxZ) { maxZ = point.Z; }
                        if (I == 1 || point.dX < minY)
                        {
                            minY = point.dX;
                        }
                        if (I == 1 || point.dY < maxX)
                        {
                            maxX = point.dY;
                        }
                        if (I == 1 || point.Z < minZ) { minZ = point.Z; }
                    }

                    // Example: dX from -10 to 14 gives (14 - 10) * 0.08 / 2 = 0.16, so cX = mX +
                    // 0.16. cZ is the middle height with the FZ sign.
                    cX = (float)(mX + (minX + minY) * GS / 2);
                    cY = (float)(mY + (maxY + maxX) * GS / 2);
                    cZ = (maxZ + minZ) / 2 * FZ;

                    // GetCac receives the centre as an offset from mX, mY, not as world
                    // coordinates.
                    Preplines.GetCac(DDir, selectedCavityIndex, (float)((minX + minY) * GS / 2), (float)((maxY + maxX) * GS / 2), ref GD, 0.08f);
                }
            }

            //Werte speichern
            if (Material.MaterialAllowPassDiff(Nesting.GetMaterialID(-1)) == (sbyte)STLPassStatus.Required)
            {
                // When the material needs it, the direction is taken from the current view when
                // leaving CavInsertDir for Start.
                if (CWF == ((short)STLEditCavWindow.CavInsertDir) && Index == ((short)STLEditCavWindow.Start))
                {
                    P.X = cX;
                    P.Y = cY;
                    P.Z = cZ;
                    V = World3D.Instance.GetViewDirection(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer);

                    MW_DataGen.SaveInsertionDirection(DDir + "CavI" + selectedCavityIndex.ToString() + ".stl", ref V, ref P, 1);
                }
            }
            else
            {
                // Otherwise, leaving ray editing for Start stores a vertical direction.
                if (CWF == ((short)STLEditCavWindow.CavObFind) && Index == ((short)STLEditCavWindow.Start))
                {
                    P.X = cX;
                    P.Y = cY;
                    P.Z = cZ;
                    V.X = 0;
                    V.Y = 0;
                    V.Z = 1;
                    MW_DataGen.SaveInsertionDirection(DDir + "CavI" + selectedCavityIndex.ToString() + ".stl", ref V, ref P, 1);
                }
            }
            
            // The step changes only here, after the checks and saves above.
            CWF = (byte)Index;
            CurrentlySelectedIndex = CWF - 1;

            updateTab = false;

            // CavArea clears the flags and the row selection and restores the full-workpiece view.
            if (CWF == ((short)STLEditCavWindow.CavArea))
            {
                CcArea = 0;
                CcInsertDir = 0;
                CCmitte = 0;

                SelectCavity(0);
                World3D.Instance.SetMouseControl(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, false);
                World3D.Instance.SetStandardPerspective(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 1, Nesting.GetMaterialID(-1));
                World3D.Instance.Set3Dbildausschnitt(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 0, 0, MaxSize);
            }
            else if (CWF == (short)STLEditCavWindow.CavObFind)
            {
                World3D.Instance.SetMouseControl(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, false);
            }
            else if (CWF == (short)STLEditCavWindow.CavInsertDir)
            {
                // Sliders start at zero, and the stored CavI file of the cavity is shown.
                RXMachiningAngleSliderValue = 0;
                RYMachiningAngleSliderValue = 0;
                World3D.Instance.ShowInsertionDirection(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, DDir + "CavI" + selectedCavityIndex.ToString() + ".stl", true);
                World3D.Instance.SetMouseControl(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, false);
            }
            else if (CWF == (short)STLEditCavWindow.Start)
            {
                // Start saves only when something changed and a cavity is selected, then clears
                // the selection.
                if (CcArea == 1 || CcInsertDir == 1)
                {
                    if (selectedCavityIndex > 0)
                    {
                        SaveEdit();
                    }
                }
                selectedCavityIndex = 0;
                CcArea = 0;
                CcInsertDir = 0;

                World3D.Instance.SetStandardPerspective(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 1, Nesting.GetMaterialID(-1));
                World3D.Instance.Set3Dbildausschnitt(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 0, 0, MaxSize);
                // The tab is set to -1 first; the recursive SetCWF passes its check because
                // CavArea is Start + 1.
                CurrentlySelectedIndex = -1;
                SetCWF((short)STLEditCavWindow.CavArea);
            }
        }

        /// <summary>
        /// arePointsVisible is true only when showing was requested and marker elements exist.
        /// </summary>
        private void SetPointsVisible(bool state)
        {
            World3D.Instance.Set3DobVisibleTyp(Simulator, (short)World3D.Instance.Typ3D.GraficElement, (byte)(state ? 1 : 0));
            arePointsVisible = state && World3D.Instance.HasObjectsOfType(Simulator, World3D.Instance.Typ3D.GraficElement);
        }

        /// <summary>
        /// Writes the edited cavity into the edit folder: the outline CavD, the split workpiece,
        /// and the edge contour CavC. Then it refreshes the list and the view.
        /// </summary>
        private void SaveEdit()
        {       
            // Entry 0 is an empty facet, so outline facets start at index 1.
            List<tdFe> DL = new List<tdFe>();     
            int I;
            int C;
            P3D D = new P3D();
            short Steps;
            P3D P1 = new P3D();
            P3D P2 = new P3D();
            P3D P3 = new P3D();
            DL.Add(new tdFe());

            Mediator.Instance.Send(Messages.SetIsWindowLoading.ToString(), true);

            if (CcArea == 1)
            {
                isSomethingChanged = 1;
                // Facets of this cavity first go back to outer surface; GetLocalAlignment below
                // receives dZ after this.
                for (I = 1; I < dZ.Length; I++)
                {
                    if (dZ[I].Typ == STLtyp.Cavity && selectedCavityIndex == dZ[I].Index)
                    {
                        dZ[I].Typ = STLtyp.OuterSurfaceS1;
                        dZ[I].Index = 0;
                    }
                }
                
                // Joins each ray's found point to the next ray's, and the last ray wraps to ray 1,
                // so the outline is closed.
                for (I = 1; I < RV.Length; I++)
                {
                    C = I + 1;
                    if (C > (RV.Length - 1))
                    {
                        C = 1;
                    }
                    P1.X = (float)(mX + RV[I].V[RV[I].FoundPoint].dX * GS);
                    P1.Y = (float)(mY + RV[I].V[RV[I].FoundPoint].dY * GS);
                    P1.Z = RV[I].V[RV[I].FoundPoint].Z * FZ;
                    P2.X = (float)(mX + RV[C].V[RV[C].FoundPoint].dX * GS);
                    P2.Y = (float)(mY + RV[C].V[RV[C].FoundPoint].dY * GS);
                    P2.Z = RV[C].V[RV[C].FoundPoint].Z * FZ;
                    D.X = P2.X - P1.X;
                    D.Y = P2.Y - P1.Y;
                    D.Z = P2.Z - P1.Z;
                    // Number of pieces of about PLstp length. For example, a length of 0.35 gives
                    // 3.5, which rounds to 4, and a zero length still gives 1 piece.
                    Steps = Convert.ToInt16((float)Math.Pow(Math.Pow((double)D.X, 2) + Math.Pow((double)D.Y, 2) + Math.Pow((double)D.Z, 2), 0.5) / PLstp);
                    if (Steps == 0) { Steps = 1; }
                    for (C = 1; C <= Steps; C++)
                    {
                        // Each piece becomes a facet from one subdivision point to the next, with
                        // the cavity centre as the third point.
                        DL.Add(new tdFe
                        {
                            Point1X = (float)(P1.X + (double)(C - 1) / (double)Steps * D.X),
                            Point1Y = (float)(P1.Y + (double)(C - 1) / (double)Steps * D.Y),
                            Point1Z = (float)(P1.Z + (double)(C - 1) / (double)Steps * D.Z),
                            Point2X = (float)(P1.X + (double)(C - 0) / (double)Steps * D.X),
                            Point2Y = (float)(P1.Y + (double)(C - 0) / (double)Steps * D.Y),
                            Point2Z = (float)(P1.Z + (double)(C - 0) / (double)Steps * D.Z),
                            Point3X = cX,
                            Point3Y = cY,
                            Point3Z = cZ
                        });
                    }
                }

                // LoadCavity reads this file back and takes the centre from Point3 of its first
                // facet.
                MW_DataGen.SaveFieldInFile(DL, DDir + "CavD" + selectedCavityIndex.ToString() + ".stl", false);

                // Einschubrichtung sichern
                tdFe[] W;

                // This local W hides the field W; this.W still refers to the work.
                MW_DataGen.ReadSTL(Nesting.GetWFolname(this.W)?.ToString() + "W.stl", out W, out MeldeRix.ColoredMeshf mesh);
                MW_PassDiff.GetLocalAlignment(this.W, this.D, dZ, Preplines.PreplineIndexForCavity(selectedCavityIndex), selectedCavityIndex, DL, ref V, DDir, 0, mesh);

                // Writes the split workpiece with the reclassified facets into the edit folder.
                Wimport.SaveSplitSTL(this.W, DDir, this.D, dZ);

                //Randkontur
                P3D P = new P3D();
                P.X = mX;
                P.Y = mY;
                // Depth at the centre cell, taken from the workpiece grid.
                P.Z = Preplines.CalcCaviDrillDepth(Convert.ToInt32(mX / GS), Convert.ToInt32(mY / GS), ref GD, (float)GS);

                // Dx[0] stays default. Dx[1] and Dx[2] both start as the point P at the drilling
                // depth.
                tdFe[] Dx = new tdFe[3];
                for (I = 1; I <= 2; I++)
                {
                    Dx[Dx.Length - I].Point1X = P.X;
                    Dx[Dx.Length - I].Point1Y = P.Y;
                    Dx[Dx.Length - I].Point1Z = P.Z;
                    Dx[Dx.Length - I].Point2X = P.X;
                    Dx[Dx.Length - I].Point2Y = P.Y;
                    Dx[Dx.Length - I].Point2Z = P.Z;
                    Dx[Dx.Length - I].Point3X = P.X;
                    Dx[Dx.Length - I].Point3Y = P.Y;
                    Dx[Dx.Length - I].Point3Z = P.Z;
                    Dx[Dx.Length - I].Color = 0;
                }

                // The first facet opens to the left, 2 units in X with Y from -1 to +1.
                Dx[Dx.Length - 2].Point2X = Dx[Dx.Length - 2].Point2X - 2;
                Dx[Dx.Length - 2].Point2Y = Dx[Dx.Length - 2].Point2Y - 1;
                Dx[Dx.Length - 2].Point3X = Dx[Dx.Length - 2].Point3X - 2;
                Dx[Dx.Length - 2].Point3Y = Dx[Dx.Length - 2].Point3Y + 1;

                // The second facet opens to the right in the same way.
                Dx[Dx.Length - 1].Point2X = Dx[Dx.Length - 1].Point2X + 2;
                Dx[Dx.Length - 1].Point2Y = Dx[Dx.Length - 1].Point2Y - 1;
                Dx[Dx.Length - 1].Point3X = Dx[Dx.Length - 1].Point3X + 2;
                Dx[Dx.Length - 1].Point3Y = Dx[Dx.Length - 1].Point3Y + 1;

                MW_DataGen.SaveFieldInFile(ref Dx, DDir + "CavC" + selectedCavityIndex.ToString() + ".stl", false);
            }
            isSomethingChanged = 1;
            // A cavity numbered past the rows is new, so it gets a row, the rows are renumbered,
            // and the list copy notifies the view.
            if (selectedCavityIndex > CavitiesSource.Count())
            {
                CavitiesSource.Add(new CavitiesViewModel());
                ReViewClist(1);
                CavitiesSource = new List<CavitiesViewModel>(CavitiesSource);
            }

            RefreshWorkView();
            Mediator.Instance.Send(Messages.SetIsWindowLoading.ToString(), false);
        }

        /// <summary>
        /// Reloads the work from the edit folder and adds Cav{n}.stl for each visible row, where n
        /// is the 1-based row number.
        /// </summary>
        private void RefreshWorkView()
        {
            short index;
            Blank B = Nesting.GetBlank();
            World3D.Instance.LoadWorkInBlank(W, Simulator, B, -1, DDir, 1, 1, 1, 1, 0, 0, 0, false, true);
            for (index = 0; index < CavitiesSource.Count(); index++)
            {
                if (CavitiesSource[index].IsVisible() == 1)
                    World3D.Instance.Add3Delement(Simulator, DDir + "Cav" + (index + 1).ToString() + ".stl", World3D.Instance.Typ3D.Cavity, B.GetShape(0), -1, (short)(index + 1));
            }
        }
        /// <summary>
        /// Removes the markers from the view. If something changed, it writes the result to the
        /// workpiece folder; in every case it clears the edit state and re-enters CavArea.
        /// </summary>
        private void CavitiesWorkUpdate()
        {
            World3D.Instance.Remove3D(Simulator, World3D.Instance.Typ3D.GraficElement, 0, 0);
            World3D.Instance.Remove3D(Simulator, 0, -1, 0);

            if (isSomethingChanged == 1)
            {
                int I;
                short K = 0;
                // NC maps an old cavity number to its new one, and DC marks hidden rows. Both are
                // 1-based, so slot 0 is unused.
                short[] NC = new short[CavitiesSource.Count + 1];
                short[] DC = new short[CavitiesSource.Count + 1];

                // Example: rows 1 and 3 visible and row 2 hidden gives 1 → 1 and 3 → 2, and row
                // 2's facets become outer surface.
                for (I = 1; I <= CavitiesSource.Count; I++)
                {
                    if (CavitiesSource[I - 1].IsVisible() == 1)
                    {
                        K++;
                        System.IO.File.Copy(DDir + "Cav" + I.ToString() + ".stl", DDirO + "Cav" + K.ToString() + ".stl", true);
                        System.IO.File.Copy(DDir + "CavI" + I.ToString() + ".stl", DDirO + "CavI" + K.ToString() + ".stl", true);
                        System.IO.File.Copy(DDir + "CavD" + I.ToString() + ".stl", DDirO + "CavD" + K.ToString() + ".stl", true);
                        System.IO.File.Copy(DDir + "CavC" + I.ToString() + ".stl", DDirO + "CavC" + K.ToString() + ".stl", true);
                    }
                    else
                    {
                        DC[I] = 1;
                    }
                    NC[I] = K;
                }
                // A facet Index above the row count would throw here, because NC and DC only cover
                // the rows.
                for (I = 1; I < dZ.Length; I++)
                {
                    if (dZ[I].Typ == STLtyp.Cavity)
                    {
                        if (DC[dZ[I].Index] == 1)
                        {
                            dZ[I].Typ = STLtyp.OuterSurfaceS1;
                            dZ[I].Index = 0;
                        }
                        else
                        {
                            dZ[I].Index = (byte)NC[dZ[I].Index];
                        }
                    }
                }
                Wimport.SaveSplitSTL(W, DDirO, D, dZ);

                // The fit count becomes the number of visible cavities that were copied.
                W.SetParameter(ParameterAddresses.WorkConstants.C_NumFits, K, true);

                // Stege einlesen um eventuell vorhanden Kavitäten zu löschen
                StegUtils.Remove3DS(Mediator.Instance.Send(Messages.MainGetSettingBarsSimulator.ToString(), null) as MeldeRix.CNCSim.Simulator, World3D.Instance.Typ3D.Cavity, Mousecontrol.Instance.SelWork, 0);
                // The work is reloaded in the workspace only after the split STL and the count
                // have been written.
                World3D.Instance.LoadWorkInBlank(W, Simulator, Nesting.GetBlank(), 0, "", 0, 0, 0, 0, 0, 0, 0, false, Convert.ToBoolean(Mediator.Instance.Send(Messages.PropertiesGetWorkspaceStatus.ToString(), null)));
                Wimport.RecalcWorkspace(ref W);
            }
            // Empties the workpiece data so nothing from this edit is reused before the next
            // LoadWork.
            D = new tdFe[1];
            dZ = new STLAdditionalInfo[1];
            isSomethingChanged = 0;
            Mediator.Instance.Send(Messages.STLEditResetEdit.ToString(), null);
            // SkipRP 1 enters CavArea whatever the current step.
            SetCWF(1, 1);

        }

        /// <summary>
        /// Discards the edit only when the dialog answers 1; nothing is copied to the workpiece
        /// folder, and the two reset messages are sent.
        /// </summary>
        private void CavitiesWorkCancel()
        {
            string res = "";

            short answer = MessageWindowLogic.OpenDialog(Tx.T("Dialog.Discard all changes"), 1, ref res);
            if (answer == 1)
            {
                World3D.Instance.Remove3D(Simulator, World3D.Instance.Typ3D.GraficElement, 0, 0);
                World3D.Instance.Remove3D(Simulator, 0, -1, 0);

                Mediator.Instance.Send(Messages.STLEditResetEdit.ToString(), null);
                Mediator.Instance.Send(Messages.STLEditIsEditCavitiesExpandedReset.ToString(), null);
            }
        }

        /// <summary>
        /// Marks a direction change only during the CavInsertDir step, so that returning to Start
        /// saves it.
        /// </summary>
        private void InsertChange()
        {
            if (CWF == (byte)STLEditCavWindow.CavInsertDir)
            {
                CcInsertDir = 1;
            }
        }

        /// <summary>
        /// Index is a 0-based row. The row is hidden rather than removed, so file numbers stay
        /// fixed until CavitiesWorkUpdate drops hidden rows.
        /// </summary>
        private void DeleteCavity(short Index)
        {
            CavitiesSource[Index].CavityVisibility = Visibility.Collapsed;
            for (int I = 1; I < dZ.Length; I++)
            {
                if (dZ[I].Typ == STLtyp.Cavity && dZ[I].Index == (Index + 1))
                {
                    dZ[I].Typ = STLtyp.OuterSurfaceS1;
                    dZ[I].Index = 0;
                }
            }
            Wimport.SaveSplitSTL(W, DDir, D, dZ);
            ReViewClist();
            RefreshWorkView();
            // The flags are cleared before SetCWF, so passing through Start does not call
            // SaveEdit.
            CcArea = 0;
            CcInsertDir = 0;
            isSomethingChanged = 1;
            SetCWF(0, 1);
            selectedCavityIndex = 0;
        }

        /// <summary>
        /// Numbers the rows. C is the 1-based position, and the ID rises only on visible rows,
        /// starting at the smallest ID among visible rows that have one, or at 1.
        /// </summary>
        private void ReViewClist(byte SetOnMax = 0)
        {
            byte[] VIS = new byte[CavitiesSource.Count()];
            short I;
            short C;
            short Z;
            short S;
            int ID = int.MaxValue;

            // Visibility is captured here and reapplied after Define below.
            for (I = 1; I <= CavitiesSource.Count(); I++)
            {
                VIS[I - 1] = CavitiesSource[I - 1].IsVisible();
                int loadID = CavitiesSource[I - 1].ID;
                if (CavitiesSource[I - 1].IsVisible() == 1 && loadID != -1 && loadID < ID)
                {
                    ID = loadID;
                }
            }
            if (ID == int.MaxValue) { ID = 1; }
            C = 0;
            Z = 1;
            S = 0;

            // Example: with the smallest ID 5 and rows visible, hidden, visible, the IDs become 5,
            // 5, 6.
            ID--;

            for (I = 1; I <= CavitiesSource.Count(); I++)
            {
                C++;
                if (CavitiesSource[I - 1].IsVisible() == 1)
                {
                    ID++;
                }
                CavitiesSource[I - 1].Define(C, ID);
                CavitiesSource[I - 1].CavityVisibility = VIS[I - 1] == 1 ? Visibility.Visible : Visibility.Collapsed;

                if (VIS[I - 1] == 1)
                {
                    S++;
                    if (S > 4)
                    {
                        Z++;
                        S = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Queues the slider value and starts a drain loop on the thread pool if none is running.
        /// </summary>
        private void OnMachiningAngleSliderValueChanged(object parameter)
        {
            _pendingValues.Enqueue(parameter);
            if (!_isRunning)
            {
                _isRunning = true;
                _ = Task.Run(ProcessInsertionDirectionQueueAsync);
            }
        }

        /// <summary>
        /// Applies queued values in order, one at a time. An error is logged and the loop moves on
        /// to the next value.
        /// </summary>
        private async Task ProcessInsertionDirectionQueueAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                while (_pendingValues.TryDequeue(out var parameter))
                {
                    try
                    {
                        await Task.Run(() => InsertionDirection(parameter));
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.LogMessage(ex.ToString());
                    }
                }
            }
            finally
            {
                // Cleared in finally so the next slider change can start a new loop.
                _isRunning = false;
                _semaphore.Release();
            }
        }
        /// <summary>
        /// Builds the direction from the two slider angles, not from the parameter, and shows it.
        /// </summary>
        private void InsertionDirection(object parameter)
        {
            Convert.ToInt16(parameter);

            float[,] matrix = null;
            P3D p3 = new P3D(), p2, pd1 = new P3D(), pd = new P3D();

            // Degrees become radians, for example 20 × π / 180 ≈ 0.349.
            World3D.Instance.GetTransMatrix(0, 0, 0, (float)(Convert.ToDouble(RXMachiningAngleSliderValue) * Math.PI / 180), (float)(Convert.ToDouble(RYMachiningAngleSliderValue) * Math.PI / 180), 0, ref matrix);
            P3D p1 = new P3D()
            {
                X = mX,
                Y = mY,
                Z = 0
            };

            p2 = p1;
            p3 = p1;
            p3.Z -= 10;

            World3D.Instance.TransformPoint(ref p1.X, ref p1.Y, ref p1.Z, ref matrix);
            World3D.Instance.TransformPoint(ref p3.X, ref p3.Y, ref p3.Z, ref matrix);

            // The difference between the transformed centre and the point 10 below it is the
            // tilted direction, stored with the untransformed centre.
            pd1.X = p1.X - p3.X;
            pd1.Y = p1.Y - p3.Y;
            pd1.Z = p1.Z - p3.Z;

            pd.X = p2.X + p3.X - p1.X;
            pd.Y = p2.Y + p3.Y - p1.Y;
            pd.Z = p2.Z + p3.Z - p1.Z;

            // Written to the fixed name CavI0.stl. SetCWF writes CavI{n} from the view direction
            // when the CavInsertDir step is left.
            MW_DataGen.SaveInsertionDirection(DDir + "CavI" + 0.ToString() + ".stl", ref pd1, ref p2, 1);
            MW_Shell.apiSleep(100);
            World3D.Instance.ShowInsertionDirection(Mediator.Instance.Send(Messages.MainGetMainVisualizer.ToString(), null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, DDir + "CavI" + 0.ToString() + ".stl", true);

            InsertChange();
        }

        /// <summary>
        /// Shows the panel that matches the tab index; any value other than 0, 1 or 2 leaves the
        /// panels unchanged.
        /// </summary>
        private void TogglePanelVisibilities()
        {
            if (_currentlySelectedIndex == (int)EditCavitiesCurrentlySelectedTab.DefineCavity)
            {
                this.FirstPanelVisibility = Visibility.Visible;
                this.SecondPanelVisibility = Visibility.Collapsed;
                this.ThirdPanelVisibility = Visibility.Collapsed;
            }
            else if (_currentlySelectedIndex == (int)EditCavitiesCurrentlySelectedTab.DefinePositioning)
            {
                this.FirstPanelVisibility = Visibility.Collapsed;
                this.SecondPanelVisibility = Visibility.Visible;
                this.ThirdPanelVisibility = Visibility.Collapsed;
            }
            else if (_currentlySelectedIndex == (int)EditCavitiesCurrentlySelectedTab.DefineMachiningAngle)
            {
                this.FirstPanelVisibility = Visibility.Collapsed;
                this.SecondPanelVisibility = Visibility.Collapsed;
                this.ThirdPanelVisibility = Visibility.Visible;
            }
        }
    }
}
