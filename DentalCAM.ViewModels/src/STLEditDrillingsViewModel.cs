/*
 * Runs a drilling editor for a work loaded into the main 3D simulator, with steps numbered 0 to 3.
 * LoadWork builds a 36-segment unit cone fan and the list of existing drillings. SetCWF then moves
 * between the steps. In step 2 three clicked surface triangles are collected, and CheckMS and
 * CalcBM turn them into an axis, a side, a center and the transforms TM and TMR. Step 3 previews a
 * cover of the chosen diameter, and going to step 0 runs GenerateDrillVector, which probes the
 * surface and writes the drilling's STL files into the scratch folder. DrillingWorkUpdate copies
 * the visible drillings back into the work's folder, and DrillingWorkCancel discards the edit;
 * every call arrives through a command or a Mediator message registered in the constructor, and
 * the calls share their state through fields.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using MeldeRix;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using Svg;
using Unclassified.TxLib;
using System.Runtime;
using System.Numerics;
using SimulatorVisualizer = MeldeRix.CNCSimVisualization.SimulatorVisualizer;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using Color = System.Drawing.Color;
using System.Windows.Controls;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// Each step arrives as a separate message or command, so the picks, transforms and step are
    /// kept in fields; the simulator and visualizer are fetched by message on each use rather than
    /// stored.
    /// </summary>
    public class STLEditDrillingsViewModel : ViewModelBase
    {
        /// <summary>
        /// The work being edited; set by LoadWork and written back by DrillingWorkUpdate.
        /// </summary>
        private Module.Work work;
        /// <summary>
        /// Filled by LoadWork from Nesting.GetWFolname; file names are appended to it directly, so
        /// it needs a trailing path separator for the copies to land inside it.
        /// </summary>
        private string DDirO;    // Quellverzeichnis
        /// <summary>
        /// UserDataPath plus \Edit\; the per-drilling files BD&lt;n&gt;, BV&lt;n&gt;, BVV&lt;n&gt;,
        /// DZ&lt;n&gt; and the preview BD0 are written here.
        /// </summary>
        private string DDir;    // Arbeitsverzeichnis

        /// <summary>
        /// Current step, 0 to 3; the panel shown is CWF-1, and step 0 lasts only while
        /// GenerateDrillVector runs before SetCWF returns to step 1.
        /// </summary>
        private byte CWF;
        /// <summary>
        /// Unit-diameter fan of AnzDP triangles built in LoadWork, indexed from 1 with slot 0
        /// unused; GenDrillingCover scales a copy of it.
        /// </summary>
        private Module.tdFe[] Bd;
        /// <summary>
        /// Unit axis from the cross product in CheckMS, flipped by CheckBVdirection toward the
        /// viewing side.
        /// </summary>
        private Module.P3D drillVector;
        /// <summary>
        /// Drilling center in world coordinates; CalcBM sets it and GenerateDrillVector moves it
        /// again.
        /// </summary>
        private Module.P3D BM;
        /// <summary>
        /// Circle center in the axis-aligned frame; CalcBM zeroes it once the points are shifted
        /// onto it.
        /// </summary>
        private Module.P3D BMn;
        /// <summary>
        /// 0 or 1 from CheckBVdirection; 0 when the camera looks along negative Z.
        /// </summary>
        private byte mSide;
        /// <summary>
        /// Diameter last passed to GenDrillingCover, reused by GenerateDrillVector and stored there
        /// as the per-side default.
        /// </summary>
        private float mD;
        /// <summary>
        /// Matrix used to carry shapes from the axis-aligned frame into world coordinates, fitted
        /// in CalcBM.
        /// </summary>
        private float[,] TM;
        /// <summary>
        /// Inverse of TM, used to bring world triangles into the axis-aligned frame where heights
        /// are Z values.
        /// </summary>
        private float[,] TMR;
        /// <summary>
        /// XY shift that moves the circle center to the origin of the axis-aligned frame.
        /// </summary>
        private Module.P3D VreCenTM;
        /// <summary>
        /// Number of points picked so far in step 2; reset to 0 after CheckMS handles the third.
        /// </summary>
        private byte mC;
        /// <summary>
        /// ID of the preview cover element, 0 when none is shown.
        /// </summary>
        private short ID3Ddesign;
        /// <summary>
        /// Picked triangles at indices 1 to 3, slot 0 unused, filled in the order given by mC.
        /// </summary>
        private Module.tdFe[] MS = new Module.tdFe[4];
        /// <summary>
        /// IDs of the three pick markers at indices 1 to 3, created in LoadWork and placed by
        /// ShowP.
        /// </summary>
        private short[] IDAx = new short[4];
        /// <summary>
        /// View extent set after the axis is found; GenerateDrillVector divides it by the viewport
        /// height to turn pixels into model units, so both uses must agree.
        /// </summary>
        private short ViewRange = 8;
        /// <summary>
        /// Read by other components through the STLEditDrillingsGetSide message and set only by
        /// CheckBohrZusatzinfo from an existing BD file.
        /// </summary>
        private byte Side;
        /// <summary>
        /// Set to 1 by CheckBohrZusatzinfo when a BD file ends with cap triangles.
        /// </summary>
        private byte ZDdeckel;

        /// <summary>
        /// Also the number of screen samples per drilling in GenerateDrillVector, so Bd, the
        /// samples and the depth arrays share indices 1 to 36.
        /// </summary>
        private const short AnzDP = 36;    // Anzahl Drillpoints
        /// <summary>
        /// Distance the preview cover is moved back against the drill axis in GenDrillingCover.
        /// </summary>
        private const short ZDD = 40;

        private bool updateTab;
        private decimal _drillingRangeDiameterSliderValue;
        int _currentlySelectedIndex;
        private ObservableCollection<DrillingsViewModel> _drillingsSource;

        /// <summary>
        /// One entry per step panel, indexed by CWF-1.
        /// </summary>
        private Visibility[] _panelVisibilities;

        private Visibility _drillingsListVisibility;

        /// <summary>
        /// Cover diameter chosen in step 3; setting it does not rebuild the preview, which
        /// DrillingRangeDiameterChangedCommand does.
        /// </summary>
        public decimal DrillingRangeDiameterSliderValue
        {
            get => _drillingRangeDiameterSliderValue;
            set
            {
                _drillingRangeDiameterSliderValue = value;
                OnPropertyChanged(nameof(DrillingRangeDiameterSliderValue));
            }
        }

        /// <summary>
        /// Setting it switches the three panels at once; values outside 0 to 2, such as the -1 used
        /// after generation, leave the panels as they were.
        /// </summary>
        public int CurrentlySelectedIndex
        {
            get => _currentlySelectedIndex;
            set
            {
                _currentlySelectedIndex = value;
                TogglePanelVisibilities();
            }
        }

        public ObservableCollection<DrillingsViewModel> DrillingsSource
        {
            get => _drillingsSource;
            set
            {
                _drillingsSource = value;
                OnPropertyChanged(nameof(DrillingsSource));
            }
        }

        /// <summary>
        /// The three panel properties read and write the shared array, and TogglePanelVisibilities
        /// sets all three together.
        /// </summary>
        public Visibility FirstPanelVisibility
        {
            get => _panelVisibilities[0];
            set
            {
                _panelVisibilities[0] = value;
                OnPropertyChanged(nameof(FirstPanelVisibility));
            }
        }

        public Visibility SecondPanelVisibility
        {
            get => _panelVisibilities[1];
            set
            {
                _panelVisibilities[1] = value;
                OnPropertyChanged(nameof(SecondPanelVisibility));
            }
        }

        public Visibility ThirdPanelVisibility
        {
            get => _panelVisibilities[2];
            set
            {
                _panelVisibilities[2] = value;
                OnPropertyChanged(nameof(ThirdPanelVisibility));
            }
        }

        /// <summary>
        /// Set to Visible by LoadWork and from outside through the
        /// STLEditDrillingsListVisibilityUpdated message.
        /// </summary>
        public Visibility DrillingsListVisibility
        {
            get => _drillingsListVisibility;
            set
            {
                _drillingsListVisibility = value;
                OnPropertyChanged(nameof(DrillingsListVisibility));
            }
        }

        public DelegateCommand ChangePanelButtonPressedCommand { get; private set; }

        public DelegateCommand DrillingRangeDiameterChangedCommand { get; private set; }

        public DelegateCommand CancelEditDrillingsButtonPressedCommand { get; private set; }

        public STLEditDrillingsViewModel()
        {
            // The parameter is the requested step number; SetCWF decides whether the move is
            // allowed.
            ChangePanelButtonPressedCommand = new DelegateCommand(parameter => SetCWF(Convert.ToInt16(parameter)));
            // The parameter is ignored; the preview is rebuilt from the current slider value.
            DrillingRangeDiameterChangedCommand = new DelegateCommand(parameter => GenDrillingCover(Convert.ToSingle(DrillingRangeDiameterSliderValue)));

            DrillingsSource = new ObservableCollection<DrillingsViewModel>();
            // When a drilling is deleted elsewhere, its cover and vector are hidden and the
            // remaining drillings are renumbered.
            Mediator.Instance.Register("DrillingDeleted", (parameter) =>
            {
                RefreshDrillView();
            });



            CancelEditDrillingsButtonPressedCommand = new DelegateCommand(parameter => DrillingWorkCancel());

            #region Mediator

            // These registrations are the entry points used by other view models; the Side and
            // ZDdeckel handlers return a value to the sender.
            Mediator.Instance.Register("STLEditDrillingsCallDefine", (parameter) => Define());

            Mediator.Instance.Register("STLEditDrillingsCallLoadWork", (parameter) => LoadWork((Module.Work)parameter));

            Mediator.Instance.Register("STLEditDrillingsCallCheckBohrZusatzinfo", (parameter) => CheckBohrZusatzinfo(((object)parameter).ToString()));

            Mediator.Instance.Register("STLEditDrillingsCallBV_CheckClick", (parameter) => BV_CheckClick(Convert.ToInt16(parameter)));

            Mediator.Instance.Register("STLEditDrillingsGetSide", (parameter) => (object)Side);

            Mediator.Instance.Register("STLEditDrillingsGetZDdeckel", (parameter) => (object)ZDdeckel);

            Mediator.Instance.Register("STLEditDrillingsCallSendAnzDP", (parameter) => SendAnzDP());

            // The payload is an object array of STL file name, triangle index and click position,
            // in that order.
            Mediator.Instance.Register("STLEditDrillingsCallMouseClickBohr", (parameter) =>
            {
                var parameterArray = (object[])parameter;
                MouseClickBohr(parameterArray[0]?.ToString(), Convert.ToInt32(parameterArray[1]), (Vectorf)parameterArray[2]);
            });



            Mediator.Instance.Register("STLEditDrillingsCallMouseClickDrillings3D_ON", (parameter) =>
            {
                MouseClickDrillings3D_ON(Convert.ToInt32(parameter));
            });


            Mediator.Instance.Register("DrillingWorkUpdate", (parameter) => DrillingWorkUpdate());
            Mediator.Instance.Register("DrillingWorkCancel", (parameter) => DrillingWorkCancel());

            Mediator.Instance.Register("STLEditDrillingsListVisibilityUpdated", (parameter) => DrillingsListVisibility = (Visibility)parameter);

            #endregion

            // Starts with the first panel shown, which matches step 1.
            _panelVisibilities = new Visibility[] { Visibility.Visible, Visibility.Collapsed, Visibility.Collapsed };
        }

        /// <summary>
        /// Lets other components read the sample count through a message.
        /// </summary>
        public short SendAnzDP()
        {
            return AnzDP;
        }

        /// <summary>
        /// Resets the dialog to its first panel and a diameter of 1.5; CWF itself is not changed.
        /// </summary>
        public void Define()
        {
            CurrentlySelectedIndex = 0;
            DrillingRangeDiameterSliderValue = 1.5M;
        }

        /// <summary>
        /// Prepares a fresh edit of cW: the work is shown from the scratch folder, the unit fan is
        /// built, the drilling list is rebuilt from the work's drilling count and the three hidden
        /// pick markers are created. It must run before the other steps, because Bd, DDir, IDAx and
        /// work are filled here.
        /// </summary>
        public void LoadWork(Module.Work cW)
        {
            short I;
            float A, ang;
            int color = 0;

            Module.Blank BL = Module.Nesting.GetBlank();

            MeldeRix.CNCSim.Simulator Si = Mediator.Instance.Send("MainGetMainSimulator") as Simulator;
            Module.World3D.Instance.HideAll(Si);

            DrillingsListVisibility = Visibility.Visible;

            work = cW;
            // DDirO is the work's own folder and DDir the scratch folder; the work is loaded from
            // DDir below, so the editor shows the scratch copies.
            DDirO = Module.Nesting.GetWFolname(work).ToString();
            DDir = ApplicationInfo.UserDataPath + @"\Edit\";

            Mediator.Instance.Send("STLEditCallLoadPrepFolder", cW);

            Module.World3D.Instance.HideAll(Si);
            Module.World3D.Instance.LoadWorkInBlank(work, Si, BL, -1, DDir, 1, 1, 0, 1, 0, 0, 0, false, true);

            // Switches the shared mouse action to drilling editing.
            Module.Mousecontrol.Instance.MouseAction = Module.Mousecontrol.Instance.ma.EditDrill;

            // Angle of one segment, 2π/36, which is 10 degrees.
            ang = (float)(1f / AnzDP * 2f * Math.PI);
            // Sized AnzDP+1 because the fan is indexed from 1; slot 0 keeps default values.
            Bd = new Module.tdFe[(short)AnzDP + 1];

            // Each triangle has its apex Point3 at the origin and its rim points on a circle of
            // radius 0.5 in the XY plane, so the fan is a flat disc of diameter 1 facing +Z. For
            // I=1, Point1 is (0, 0.5, 0) and Point2 is about (0.087, 0.492, 0).
            for (I = 1; I <= AnzDP; ++I)
            {
                A = (float)((double)(I - 1f) / AnzDP * 2d * Math.PI);
                Bd[I].Point3X = 0f;
                Bd[I].Point3Y = 0f;
                Bd[I].Point3Z = 0f;
                Bd[I].Point1X = Convert.ToSingle(0.5 * Math.Sin(A));
                Bd[I].Point1Y = Convert.ToSingle(0.5 * Math.Cos(A));
                Bd[I].Point1Z = 0f;
                Bd[I].Point2X = Convert.ToSingle(0.5 * Math.Sin(A + ang));
                Bd[I].Point2Y = Convert.ToSingle(0.5 * Math.Cos(A + ang));
                Bd[I].Point2Z = 0f;
                Bd[I].NormalZ = 1f;
            }

            DrillingsSource.Clear();

            // TryParse leaves numDrillings at 0 when the parameter is missing or not numeric,
            // which gives an empty list.
            double.TryParse(work.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)?.ToString(), out double numDrillings);

            // Drilling I (1-based) takes list slot I-1 and the ID of the DrillVector element with
            // number I.
            for (I = 1; (double)I <= numDrillings; ++I)
            {
                DrillingsSource.Add(new DrillingsViewModel());

                DrillingsSource[I - 1].IsDrillingVisible = Visibility.Visible;
                DrillingsSource[I - 1].Define(I,
                    Module.World3D.Instance.SendID3D(Si, Module.World3D.Instance.Typ3D.DrillVector, -1, I));
            }

            // Applies the visibility flags and numbering to the freshly loaded elements.
            RefreshDrillView();
            Module.World3D.Instance.UpdateDrillVectorColors(Si, work);

            // Editing starts at step 1, the drilling list.
            CWF = (byte)1;

            // Three markers from the same STL, colored red, green and blue for the first, second
            // and third pick, start hidden until ShowP places them.
            for (I = 1; I <= 3; ++I)
            {
                IDAx[I] = Module.World3D.Instance.Add3Delement(Mediator.Instance.Send("MainGetMainSimulator") as Simulator,
                    ApplicationInfo.GetDentalCAMPath() + @"\GE\GE_P02.stl", Module.World3D.Instance.Typ3D.GraficElement, BL.GetShape(0), 0, I, 0, null, false);
                if (I == 1)
                    color = Color.FromArgb(200, 0, 0).ToArgb();

                if (I == 2)
                    color = Color.FromArgb(0, 200, 0).ToArgb();

                if (I == 3)
                    color = Color.FromArgb(0, 0, 200).ToArgb();

                Utils.Viewer.SetColor(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, IDAx[I], Color.FromArgb(color));
                Module.World3D.Instance.Set3DobVisible(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, IDAx[I], 0);
            }

            if (Module.EngineSets.GetEngineTyp(0) == 6)
                Module.World3D.Instance.Set3Dbildausschnitt(Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer, 0f, 0f, 40f);
        }

        /// <summary>
        /// Shows or hides each drilling's cover and vector to match its list entry, and numbers the
        /// visible ones 1, 2, 3 in list order. With hideAll every element is hidden and every entry
        /// is collapsed, and no numbers change. Example: with three drillings where the second is
        /// deleted, the first and third get numbers 1 and 2.
        /// </summary>
        private void RefreshDrillView(bool hideAll = false)
        {
            var sim = Minidiator.Send("MainGetMainSimulator") as Simulator;
            short drillingNr = 0;
            for (short i = 0; i < DrillingsSource.Count(); i++)
            {
                bool isVisible = DrillingsSource[i].IsVisible() == 1 && hideAll == false;
                //cover
                var cover = Module.World3D.Instance.SendID3D(sim, Module.World3D.Instance.Typ3D.DrillingCover, -1, (short)(i + 1));
                Module.World3D.Instance.Set3DobVisible(sim, cover, Convert.ToByte(isVisible));

                //vector
                var vector = Module.World3D.Instance.SendID3D(sim, Module.World3D.Instance.Typ3D.DrillVector, -1, (short)(i + 1));
                Module.World3D.Instance.Set3DobVisible(sim, vector, Convert.ToByte(isVisible));

                DrillingsSource[i].IsDrillingVisible = isVisible ? Visibility.Visible : Visibility.Collapsed;

                if (isVisible)
                {
                    drillingNr++;
                    DrillingsSource[i].SetNr(drillingNr);
                }
            }
        }

        /// <summary>
        /// Switches to step Index. Unless SkipRP is set, only these moves pass: forward by one,
        /// staying on step 1, back by one to a step other than 0, and to step 0 from step 3 or
        /// higher. Any other move shows a message and reselects the current panel. For example 1 to
        /// 2 and 3 to 0 pass, while 1 to 3 and 1 to 0 are refused.
        /// </summary>
        public void SetCWF(short Index, byte SkipRP = 0)
        {
            try
            {
                // The flag is cleared again in finally, so every exit, including a refused move,
                // ends with it off.
                Minidiator.Send("SetIsWindowLoading", true);

                SimulatorVisualizer view;

                if (SkipRP == 0 && Index != CWF + 1)
                {
                    if (!(Index == CWF && Index == 1 || Index == CWF - 1 && Index != 0 || CWF >= 3 && Index == 0))
                    {
                        // Puts the tab selection back on the panel of the step that is still
                        // active.
                        CurrentlySelectedIndex = CWF - 1;

                        var z = "";
                        MessageWindowLogic.OpenDialog(Module.Language.GEx(654).ToString(), 1, ref z);

                        Mediator.Instance.Send("SetIsWindowLoading", false);

                        return;
                    }
                }

                CWF = (byte)Index;

                if (CWF != 0)
                    CurrentlySelectedIndex = CWF - 1;

                updateTab = false;

                // The preview cover is removed on every switch, so it exists only while step 3 is
                // shown.
                UnloadDesignCover();

                view = Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer;

                // Step 1 is the list view with normal camera mouse control.
                if (CWF == 1)
                {
                    RefreshDrillView();
                    Module.World3D.Instance.SetMouseControl(view, true);
                }
                else if (CWF == 2)
                {
                    // Step 2 picks points, so camera mouse control is off and the pick counter
                    // restarts.
                    RefreshDrillView();
                    Module.World3D.Instance.SetMouseControl(view, false);
                    mC = 0;
                }
                else if (CWF == 3)
                {
                    // Step 3 starts the slider at the diameter last stored for this side, hides
                    // all existing drillings and builds the preview.
                    if (mSide == 0)
                        DrillingRangeDiameterSliderValue = Convert.ToDecimal(Module.GlobalV.S[(int)ParameterAddresses.HK.Set.mBDside0].GetVal());
                    else
                        DrillingRangeDiameterSliderValue = Convert.ToDecimal(Module.GlobalV.S[(int)ParameterAddresses.HK.Set.mBDside1].GetVal());

                    RefreshDrillView(true);
                    Module.World3D.Instance.SetMouseControl(view, false);

                    try
                    {
                        GenDrillingCover(Convert.ToSingle(DrillingRangeDiameterSliderValue));
                    }
                    catch (Exception exc)
                    {
                        // If the preview cannot be built, the user is sent back to picking points
                        // and told to select measuring points.
                        ExceptionHandler.TraceException(exc);

                        var z = "";
                        SetCWF(2);

                        MessageWindowLogic.OpenDialog(Tx.T("EditDrillings.Select measuring points"), 1, ref z);

                        Minidiator.Send("SetIsWindowLoading", false);
                    }
                }
                else if (CWF == 0 && SkipRP == 0)
                {
                    // Step 0 builds the drilling from the preview, colors its vector, restores
                    // camera control and then moves to step 1 by a nested call.
                    var newDrillX = GenerateDrillVector();
                    var si = Minidiator.Send("MainGetMainSimulator") as Simulator;
                    Module.World3D.Instance.UpdateDrillVectorColor(newDrillX.GetID3D(), si, work, DDir);

                    Module.World3D.Instance.SetMouseControl(view, true);

                    // -1 matches no panel, so the panels stay as they are until the nested
                    // SetCWF(1) selects panel 0.
                    CurrentlySelectedIndex = -1;

                    SetCWF(1);
                }

                // The pick markers stay visible only while points are picked in step 2.
                if (CWF != 2)
                {
                    HideAllPoints();
                }
            }
            finally
            {
                Minidiator.Send("SetIsWindowLoading", false);
            }
        }

        /// <summary>
        /// Hides the three pick markers without removing them.
        /// </summary>
        private void HideAllPoints()
        {
            for (byte x = 1; x <= 3; x++)
            {
                Module.World3D.Instance.Set3DobVisible(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, IDAx[x], 0);
            }
        }
        /// <summary>
        /// Marks only the drilling at drillingIndex (0-based list position) as selected, and only
        /// in steps 0 and 1; an index outside the list clears every selection.
        /// </summary>
        private void MouseClickDrillings3D_ON(int drillingIndex)
        {
            try
            {
                if (CWF != 0 && CWF != 1)
                {
                    return;
                }

                for (short i = 0; i < DrillingsSource.Count; i++)
                {
                    if (i == drillingIndex)
                    {
                        DrillingsSource[i].IsDrillingSelected = true;
                    }
                    else
                    {
                        DrillingsSource[i].IsDrillingSelected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>
        /// Collects one measuring point per click in step 2: the clicked triangle is read from its
        /// STL file and stored in the next MS slot, its marker is moved to the click, and the third
        /// click triggers the axis calculation. Clicks without a file name are ignored.
        /// </summary>
        public void MouseClickBohr(string stlFileName, int triangleIndex, Vectorf clickPosition)
        {
            if (CWF == 2 && !string.IsNullOrEmpty(stlFileName))
            {
                Module.tdFe triangle = Module.World3D.Instance.GetDfeFromFile(stlFileName, triangleIndex);

                // mC counts 1, 2, 3; CheckMS resets it to 0 after the third.
                mC++;

                MS[mC] = triangle;

                ShowP(mC, clickPosition);
                CheckMS();
            }
        }

        /// <summary>
        /// Moves marker pointNumber to the click position with a pure translation and makes it
        /// visible. The local TM hides the field of the same name, so the shared transform is left
        /// unchanged.
        /// </summary>
        private void ShowP(byte pointNumber, in Vectorf position)
        {
            float[,] TM = null;

            Module.World3D.Instance.GetTransMatrix(position.X, position.Y, position.Z, 0.0f, 0.0f, 0.0f, ref TM);
            Viewer.SetTransformation(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, IDAx[pointNumber], TM);
            Module.World3D.Instance.Set3DobVisible(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, IDAx[pointNumber], 1);
        }

        /// <summary>
        /// Acts only when three points exist. The axis is the normalized cross product of the
        /// normals of the first and third picked triangles; a result of 0 or a NaN from parallel
        /// normals is turned into an exception so the catch path runs. On success the side, center
        /// and camera are set and the axis is drawn. On failure the markers are hidden, step 2
        /// restarts and a message is shown.
        /// </summary>
        private void CheckMS()
        {
            if (mC == 3)
            {
                try
                {
                    if (KreutzProdukt(ref MS[1], ref MS[3], ref drillVector) == 0 || float.IsNaN(drillVector.X))
                        throw new InvalidOperationException();

                    // This also flips drillVector in place so it points toward the viewer's side.
                    mSide = CheckBVdirection(ref drillVector);

                    CalcBM();

                    Module.World3D.Instance.RestetmLastCamera();

                    Module.Blank.Shape BS = Module.Nesting.GetBlank().GetShape(0);

                    if (mSide == 0)
                        Module.World3D.Instance.SetStandardPerspective(Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer, 0, BS.MaterialID);
                    else
                        Module.World3D.Instance.SetStandardPerspective(Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer, 2, BS.MaterialID);

                    // Zooms to ViewRange; GenerateDrillVector later relies on this extent when it
                    // converts pixels to model units.
                    Module.World3D.Instance.Set3Dbildausschnitt(Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer, 0f, 0f, ViewRange);

                    Module.World3D.Instance.ShowVektor(ref BM, ref drillVector);

                    mC = 0;
                }
                catch (Exception ex)
                {
                    ExceptionHandler.TraceException(ex);

                    mC = 0;

                    for (var x = 1; x <= 3; x++)
                    {
                        Module.World3D.Instance.Set3DobVisible(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, IDAx[x], 0);
                    }

                    SetCWF(2);

                    string z = "";

                    MessageWindowLogic.OpenDialog(Module.Language.GEx(629).ToString(), 0, ref z);
                }
            }
        }

        /// <summary>
        /// Finds the drilling center from the three picks. The picks are rotated so the axis lies
        /// along Z, the circle through their first vertices is found in XY, and the points are
        /// shifted so that its center is the origin. TM is then fitted between these normalized
        /// points and the original picks, with TMR as its inverse, and mapping the origin through
        /// TM gives BM in world coordinates. Intermediate STL files are written to the edit folder
        /// along the way.
        /// </summary>
        private void CalcBM()
        {
            short I;
            Module.tdFe[] BML = null;
            Module.tdFe[] MSN;
            Module.P3D DV;
            float alpha, beta;
            float[,] MX;
            MeldeRix.Point3d<float>[] SP = new MeldeRix.Point3d<float>[4];
            MeldeRix.Point3d<float>[] ZP = new MeldeRix.Point3d<float>[4];

            Module.MW_DataGen.SaveFieldInFile(ref MS, ApplicationInfo.UserDataPath + @"\Edit\MS.stl", false);

            DV = drillVector;

            if (mSide == 0)
            {
                DV.X *= -1;
                DV.Y *= -1;
                DV.Z *= -1;
            }

            I = 1;

            if (mSide == 1)
                I = -1;

            // The angles come from the axis's Y and X components; for an axis of (0,0,1) both
            // inputs are 0.
            alpha = Module.Calc.ArcSin(drillVector.Y * 1f * I);
            beta = Module.Calc.ArcSin(drillVector.X * -1 * I);

            // TMR from here rotates the picks; both fields are replaced by the fitted matrices
            // further down.
            Module.World3D.Instance.GetTransMatrix(0, 0, 0, alpha, beta, 0f, ref TM);
            Module.World3D.Instance.GetTransMatrix(0, 0, 0, alpha, beta, 0f, ref TMR, 1);

            // Works on copies so MS keeps the original picks for the fit.
            MSN = new Module.tdFe[MS.Length];

            for (I = 1; I < MS.Length; ++I)
            {
                MSN[I] = MS[I];

                Module.World3D.Instance.TransDfe3D(ref MSN[I], ref TMR);
            }

            Module.MW_DataGen.SaveFieldInFile(ref MSN, ApplicationInfo.UserDataPath + @"\Edit\MSnn.stl", false);

            // BMn receives the circumcenter in the rotated XY plane; Z is not used.
            CalcKreismitte(ref MSN, ref BMn.X, ref BMn.Y);

            VreCenTM.X = -1 * BMn.X;
            VreCenTM.Y = -1 * BMn.Y;

            // After this move the circle center is at the origin, which is why BMn is set to zero
            // next.
            for (I = 1; I <= 3; ++I)
                Module.World3D.Instance.MoveDfe(ref MSN[I], VreCenTM.X, VreCenTM.Y, 0f);

            BMn.X = 0f;
            BMn.Y = 0f;
            BMn.Z = 0f;

            Module.MW_DataGen.SaveFieldInFile(ref MSN, ApplicationInfo.UserDataPath + @"\Edit\MSn.stl", false);

            // SP holds the normalized first vertices and ZP the matching original ones, passed to
            // CalcTM as the P and Q triples.
            for (I = 1; I <= 3; ++I)
            {
                SP[I] = new MeldeRix.Point3d<float>();
                ZP[I] = new MeldeRix.Point3d<float>();
                SP[I].X = MSN[I].Point1X;
                SP[I].Y = MSN[I].Point1Y;
                SP[I].Z = MSN[I].Point1Z;
                ZP[I].X = MS[I].Point1X;
                ZP[I].Y = MS[I].Point1Y;
                ZP[I].Z = MS[I].Point1Z;
            }

            TM = new float[3 + 1, 3 + 1];
            TMR = new float[3 + 1, 3 + 1];

            // Both fits must succeed; the second is the same fit with Invers set, so TMR is the
            // inverse of TM.
            if (Convert.ToDouble(CalcTM(SP[1], SP[2], SP[3], ZP[1], ZP[2], ZP[3], ref TM)) != 0.0 && Convert.ToDouble(CalcTM(SP[1], SP[2], SP[3], ZP[1], ZP[2], ZP[3], ref TMR, 1)) != 0.0)
            {
                // BML[1] is a small marker triangle with Point1 at the local origin; after TM, its
                // Point1 is the center in world coordinates.
                BML = new Module.tdFe[1 + 1];
                BML[1].Point1X = BMn.X;
                BML[1].Point1Y = BMn.Y;
                BML[1].Point1Z = BMn.Z;
                BML[1].Point2X = BML[1].Point1X + 2;
                BML[1].Point2Z = BML[1].Point1Z;
                BML[1].Point2Y = BML[1].Point1Y + 0.5f;
                BML[1].Point3X = BML[1].Point1X + 2;
                BML[1].Point3Y = BML[1].Point1Y - 0.5f;
                BML[1].Point3Z = BML[1].Point1Z;

                Module.MW_DataGen.SaveFieldInFile(ref BML, ApplicationInfo.UserDataPath + @"\Edit\BMn.stl", false);

                Module.World3D.Instance.TransDfe3D(ref BML[1], ref TM);

                BM.X = BML[1].Point1X;
                BM.Y = BML[1].Point1Y;
                BM.Z = BML[1].Point1Z;

                Module.MW_DataGen.SaveFieldInFile(ref BML, ApplicationInfo.UserDataPath + @"\Edit\BM.stl", false);

                // Carries the normalized picks back through TM for the MSRe file.
                for (I = 1; I < MS.Length; ++I)
                    Module.World3D.Instance.TransDfe3D(ref MSN[I], ref TM);

                Module.MW_DataGen.SaveFieldInFile(ref MSN, ApplicationInfo.UserDataPath + @"\Edit\MSRe.stl", false);

                MSN = new Module.tdFe[MS.Length];
            }
            else
            {
                var z = "";
                // If either fit fails, the user is told and sent back to step 1.
                MessageWindowLogic.OpenDialog(Module.Language.GEx(606).ToString(), 1, ref z);

                SetCWF(1);
            }
        }

        /// <summary>
        /// Builds a transform from the triples P1..P3 and Q1..Q3 through Viewer.MapToXFormMatrix
        /// and inverts it when Invers is 1. Returns 1 on success, or 0 after tracing the exception
        /// if either call throws.
        /// </summary>
        private byte CalcTM(MeldeRix.Point3d<float> P1, 
                            MeldeRix.Point3d<float> P2, 
                            MeldeRix.Point3d<float> P3, 
                            MeldeRix.Point3d<float> Q1, 
                            MeldeRix.Point3d<float> Q2, 
                            MeldeRix.Point3d<float> Q3, 
                            ref float[,] TransMatrix, 
                            byte Invers = 0)
        {
            try
            {
                TransMatrix = Utils.Viewer.MapToXFormMatrix(P1, P2, P3, Q1, Q2, Q3);
                if (Invers == 1)
                    TransMatrix = Utils.Viewer.GetInverse(TransMatrix);

                return 1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);

                return 0;
            }
        }

        /// <summary>
        /// Computes the center of the circle through the first vertices of STL[1..3], using X and Y
        /// only, as the crossing of the perpendicular bisectors of edges 1-2 and 2-3. P holds the
        /// edge midpoints, N the edge directions turned 90 degrees, and HP the position along the
        /// first bisector where it meets the second. Example: points (1,0), (0,1), (-1,0) give
        /// midpoints (0.5,0.5) and (-0.5,0.5), directions (1,1) and (-1,1), HP = -0.5 and center
        /// (0,0). Collinear points make the denominator 0, which gives infinite or NaN results
        /// rather than an exception.
        /// </summary>
        private void CalcKreismitte(ref Module.tdFe[] STL, ref float x, ref float Y)
        {
            Module.P3D[] P = new Module.P3D[3];
            Module.P3D[] N = new Module.P3D[3];

            float HP, PS;

            P[1].X = (STL[1].Point1X + STL[2].Point1X) / 2;
            P[1].Y = (STL[1].Point1Y + STL[2].Point1Y) / 2;

            P[2].X = (STL[2].Point1X + STL[3].Point1X) / 2;
            P[2].Y = (STL[2].Point1Y + STL[3].Point1Y) / 2;

            N[1].Y = (STL[2].Point1X - STL[1].Point1X) * -1;
            N[1].X = (STL[2].Point1Y - STL[1].Point1Y) * 1;

            N[2].Y = (STL[3].Point1X - STL[2].Point1X) * -1;
            N[2].X = (STL[3].Point1Y - STL[2].Point1Y) * 1;

            HP = -1 * (N[2].Y * P[1].X - N[2].X * P[1].Y - N[2].Y * P[2].X + N[2].X * P[2].Y) / (-1 * N[1].Y * N[2].X + N[1].X * N[2].Y);

            PS = P[1].X + (HP * N[1].X);
            x = PS;
            PS = P[1].Y + (HP * N[1].Y);
            Y = PS;
        }

        /// <summary>
        /// Writes the normalized cross product of the two triangles' normals into
        /// crossProductVector. Example: normals (1,0,0) and (0,1,0) give (0,0,1). For parallel
        /// normals the length is 0 and float division yields NaN instead of throwing, so 1 is still
        /// returned; this is why CheckMS tests for NaN.
        /// </summary>
        private byte KreutzProdukt(ref Module.tdFe triangle1, ref Module.tdFe triangle2, ref Module.P3D crossProductVector)
        {
            try
            {
                crossProductVector.X = triangle1.NormalY * triangle2.NormalZ - triangle1.NormalZ * triangle2.NormalY;
                crossProductVector.Y = triangle1.NormalZ * triangle2.NormalX - triangle1.NormalX * triangle2.NormalZ;
                crossProductVector.Z = triangle1.NormalX * triangle2.NormalY - triangle1.NormalY * triangle2.NormalX;

                var laenge = (float)Math.Pow(
                    Math.Pow(crossProductVector.X, 2) + Math.Pow(crossProductVector.Y, 2) +
                    Math.Pow(crossProductVector.Z, 2), 0.5);
                crossProductVector.X /= laenge;
                crossProductVector.Y /= laenge;
                crossProductVector.Z /= laenge;

                return 1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);

                return 0;
            }
        }

        /// <summary>
        /// Commits the edit. The BD, BV and BVV files of each visible drilling are copied from the
        /// scratch folder into the work's folder, renumbered without gaps and overwriting existing
        /// files, and the drilling count parameter is set to match. The markers are then removed,
        /// the work is reloaded and its workspace is recalculated. Example: with drillings 1, 2 and
        /// 3 where 2 is hidden, BD3.stl is copied to BD2.stl and the count becomes 2.
        /// </summary>
        public void DrillingWorkUpdate()
        {
            Mediator.Instance.Send("PropertiesUpdateToolViewModels");

            Module.World3D.Instance.Remove3D(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, 0, -1);

            var numExistingDrillings = 0;
            for (var i = 0; i < DrillingsSource.Count; i++)
            {
                if (DrillingsSource[i].IsVisible() == 1)
                {
                    numExistingDrillings++;

                    File.Copy(DDir + "BD" + (i + 1) + ".stl", DDirO + "BD" + numExistingDrillings + ".stl", true);
                    File.Copy(DDir + "BV" + (i + 1) + ".stl", DDirO + "BV" + numExistingDrillings + ".stl", true);
                    File.Copy(DDir + "BVV" + (i + 1) + ".stl", DDirO + "BVV" + numExistingDrillings + ".stl", true);
                }
            }

            work.ResetBL();

            work.SetParameter(ParameterAddresses.WorkConstants.C_NumDrillings, numExistingDrillings, true);

            for (var i = 1; i <= 3; i++)
            {
                Module.World3D.Instance.Remove3DID(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, IDAx[i]);
            }

            Module.World3D.Instance.LoadWorkInBlank(work, Mediator.Instance.Send("MainGetMainSimulator") as Simulator, Module.Nesting.GetBlank(), 0, "", 0, 0, 0, 0, 0, 0, 0, false, Convert.ToBoolean(Mediator.Instance.Send("PropertiesGetWorkspaceStatus")));

            Module.Wimport.RecalcWorkspace(ref work);
        }

        /// <summary>
        /// Removes the three pick markers and asks the STL edit view to reset.
        /// </summary>
        private void ClearVisualizer()
        {
            for (var i = 1; i <= 3; i++)
            {
                Module.World3D.Instance.Remove3DID(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, IDAx[i]);
            }

            Mediator.Instance.Send("STLEditResetEdit");
        }

        /// <summary>
        /// Asks for confirmation; only a dialog result of 1 removes the scene elements and closes
        /// the drilling edit. Files already written to the scratch folder are not touched here.
        /// </summary>
        private void DrillingWorkCancel()
        {
            var z = "";

            if (MessageWindowLogic.OpenDialog(Tx.T("Dialog.Discard all changes"), 1, ref z) == 1)
            {
                Module.World3D.Instance.Remove3D(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, 0, -1);

                ClearVisualizer();

                Mediator.Instance.Send("STLEditIsEditDrillingsExpandedReset");
            }
        }

        /// <summary>
        /// Chooses the side from the camera: looking along negative Z gives side 0, and anything
        /// else, including Z = 0, gives side 1. BV is flipped when needed so that its Z is not
        /// positive on side 0 and not negative on side 1. Example: camera Z = -1 and BV = (0,0,1)
        /// give side 0 and BV = (0,0,-1). The local Side hides the field of the same name, which
        /// keeps its value.
        /// </summary>
        private byte CheckBVdirection(ref Module.P3D BV)
        {
            byte Side = 0;

            var viewDirection = Module.World3D.Instance.GetViewDirection(Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer);

            if (viewDirection.Z < 0)
            {
                Side = 0;

                if (BV.Z > 0)
                {
                    BV.X *= -1;
                    BV.Y *= -1;
                    BV.Z *= -1;
                }
            }
            else
            {
                Side = 1;

                if (BV.Z < 0)
                {
                    BV.X *= -1;
                    BV.Y *= -1;
                    BV.Z *= -1;
                }
            }

            return Side;
        }

        /// <summary>
        /// Builds the preview cover for diameter D. A copy of the unit fan is scaled with D, given
        /// a +Z or -Z normal according to the side, carried into world space by TM, moved so its
        /// apex lies at BM, and then moved ZDD units back against the drill axis. The result is
        /// saved as BD0.stl, replaces any earlier preview and is shown as a DrillingCover element;
        /// GenerateDrillVector reads this file later.
        /// </summary>
        private void GenDrillingCover(float D)
        {
            Module.tdFe[] BDL;
            short I;
            Module.P3D MVe = new Module.P3D();

            mD = D;

            // Bd itself stays unscaled, so each slider change scales the original fan again rather
            // than the last result.
            BDL = new Module.tdFe[Bd.Length];

            for (I = 1; I < Bd.Length; ++I)
            {
                BDL[I] = Bd[I];
                Module.Import.ScaleDfE(ref BDL[I], D, D);

                if (mSide == 0)
                {
                    BDL[I].NormalZ = 1f;
                }
                else
                {
                    BDL[I].NormalZ = -1f;
                }
            }

            Module.MW_DataGen.SaveFieldInFile(ref BDL, DDir + @"BDn.stl", false);

            for (I = 1; I < Bd.Length; ++I)
                Module.World3D.Instance.TransDfe3D(ref BDL[I], ref TM);

            // Point3 was the apex at the origin, so after TM this is the apex's world position;
            // moving by its negative cancels TM's translation before the move to BM.
            MVe.X = BDL[1].Point3X * -1;
            MVe.Y = BDL[1].Point3Y * -1;
            MVe.Z = BDL[1].Point3Z * -1;

            for (I = 1; I < BDL.Length; ++I)
            {
                Module.World3D.Instance.MoveDfe(ref BDL[I], MVe.X, MVe.Y, MVe.Z);
                Module.World3D.Instance.MoveDfe(ref BDL[I], BM.X, BM.Y, BM.Z);
                // With ZDD = 40 and an axis of (0,0,1), the cover ends 40 units below BM in Z.
                Module.World3D.Instance.MoveDfe(ref BDL[I], (-1 * ZDD) * drillVector.X, (-1 * ZDD) * drillVector.Y, (-1 * ZDD) * drillVector.Z);
            }

            Module.MW_DataGen.SaveFieldInFile(ref BDL, DDir + @"BD0.stl", false);
            // Only one preview exists at a time; the old element is removed before the new ID is
            // stored.
            UnloadDesignCover();
            ID3Ddesign = Module.World3D.Instance.Add3Delement(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, DDir + "BD0.stl", Module.World3D.Instance.Typ3D.DrillingCover, Module.Nesting.GetBlank().GetShape(0), -1, -1, 1, null, false);
        }

        /// <summary>
        /// Turns the preview cover into the final hole. 36 screen-space hit tests on a circle of
        /// the chosen diameter around the viewport center find the surface, and each rim point whose
        /// sample hit is pushed along the axis to that depth. On side 1 a cap (DZ) may also be added. The files
        /// BD&lt;n&gt;, BVV&lt;n&gt;, BV&lt;n&gt; and optionally DZ&lt;n&gt; are written, and the
        /// drilling is appended to the list. n is the list count plus 1.
        /// </summary>
        private DrillingsViewModel GenerateDrillVector()
        {
            short x, y, X, Y;
            float aw, pDreh;

            string ht = null;

            int mind = 0;
            int MDi = 0;
            Module.P3D[] P;
            byte[] DZ;
            float[] plx;
            Module.tdFe[] DfE = null;
            byte Y1;
            float[] h = new float[2 + 1];
            short BDa, I, drillingNr;
            Module.tdFe[] DfEL;
            Module.P3D o = new Module.P3D();
            float MaxH = 0f, MinH = 0f, ViewA, VBa, BDW;
            Module.tdFe[] DfEHm;
            Module.tdFe[] DZZ;
            Module.tdFe[] DY;
            float fY;
            short soictException = 0;
            Vectorf hitPosition = default;

            // Stores the diameter as the per-side default that step 3 reads back the next time.
            if (mSide == 0)
                Module.GlobalV.S[(int)ParameterAddresses.HK.Set.mBDside0].SetValue(mD, 0);
            else
                Module.GlobalV.S[(int)ParameterAddresses.HK.Set.mBDside1].SetValue(mD, 0);

            // Number of the new drilling, one past the current list count; every file written
            // below carries it.
            drillingNr = (short)(DrillingsSource.Count() + 1);

            Module.MW_DataGen.ReadSTL(string.Concat(DDir, "BD0.stl"), out DfE, out _);

            var sv = Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer;
            var si = Mediator.Instance.Send("MainGetMainSimulator") as Simulator;

            // fY is model units per pixel, ViewRange over the viewport height. Example: 1000 by
            // 800 pixels give aw 1.25, X/aw 800 and fY 8/800 = 0.01.
            X = (short)sv.ClientSize.X;
            Y = (short)sv.ClientSize.Y;
            aw = X / (float)Y;
            fY = ViewRange / (X / aw);

            x = (short)Math.Round(X / 2d);
            y = (short)Math.Round(Y / 2d);
            // pDreh is the cover radius in pixels; with mD 1.5 and fY 0.01 it is 75.
            pDreh = mD / 2 / fY;

            P = new Module.P3D[AnzDP + 1];
            DZ = new byte[AnzDP + 1];
            plx = new float[AnzDP + 1];

            if (mSide == 0)
                Y1 = 1;
            else
                Y1 = 1;

            DZZ = new Module.tdFe[AnzDP + 1];

            // Samples 36 screen points on a circle of pDreh pixels around the viewport center, at
            // the fan's rim angles, with X mirrored on side 1 and Y negated. Y1 starts at 1 and
            // grows with I, so it always equals I.
            for (I = 1; I <= AnzDP; ++I)
            {
                aw = (float)(((I - 1) / (double)AnzDP) * 2d * Math.PI);
                X = Convert.ToInt16(Math.Round(pDreh * Math.Sin(aw)));

                if (mSide == 1)
                    X *= -1;

                Y = Convert.ToInt16(Math.Round(pDreh * Math.Cos(aw) * -1d));

                Viewer.HitTest(sv, si, x + X, y + Y, ref mind, ref MDi, ref hitPosition);

                soictException = 0;

                // A non-zero result means the hit belongs to the work object; the centroid of the
                // hit triangle becomes surface point P[I], and DZ[I] marks the hit.
                if (Module.World3D.Instance.CheckWIobjekt(si, mind, ref ht, ref soictException) != 0)
                {
                    var dfeFromFile = Module.World3D.Instance.GetDfeFromFile(ht, MDi);
                    DZZ[I] = dfeFromFile;

                    P[Y1].X = (dfeFromFile.Point1X + dfeFromFile.Point2X + dfeFromFile.Point3X) / 3;
                    P[Y1].Y = (dfeFromFile.Point1Y + dfeFromFile.Point2Y + dfeFromFile.Point3Y) / 3;
                    P[Y1].Z = (dfeFromFile.Point1Z + dfeFromFile.Point2Z + dfeFromFile.Point3Z) / 3;

                    DZ[Y1] = 1;
                }
                else
                {
                    DZ[Y1] = 0;
                }

                if (mSide == 0)
                    Y1++;
                else
                    Y1++;
            }
            Module.MW_DataGen.SaveFieldInFile(ref DZZ, ApplicationInfo.UserDataPath + @"\DD.stl", false);

            Y1 = 1;
            // DZ[0] is never set, so this is the first sample index that hit, or -1 when none did;
            // with no hits h stays all zero.
            int firstHit = Array.IndexOf(DZ, (byte)1);

            for (I = 1; I <= AnzDP; ++I)
            {
                // A sample that missed has no surface point: its depth stays 0 and it is left out
                // of the range, which starts at the first sample that hit.
                if (DZ[I] == 0)
                    continue;
                plx[I] = (float)Math.Pow(Math.Pow(P[I].X - DfE[I].Point1X, 2) + Math.Pow(P[I].Y - DfE[I].Point1Y, 2) + Math.Pow(P[I].Z - DfE[I].Point1Z, 2), 0.5);
                plx[I] -= 0.050f;
                if (I == firstHit || plx[I] > h[2])
                    h[2] = plx[I];
                if (I == firstHit || plx[I] < h[1])
                    h[1] = plx[I];
            }

            // h[0] weights the minimum twice: a minimum of 2 and a maximum of 5 give 3.
            h[0] = ((h[1] + h[1]) + h[2]) / 3;

            BM.X = DfE[1].Point3X;
            BM.Y = DfE[1].Point3Y;
            BM.Z = DfE[1].Point3Z;

            for (I = 1; I <= AnzDP; ++I)
            {
                DfE[I].Point1X = DfE[I].Point1X + drillVector.X * plx[I];
                DfE[I].Point1Y = DfE[I].Point1Y + drillVector.Y * plx[I];
                DfE[I].Point1Z = DfE[I].Point1Z + drillVector.Z * plx[I];
                Y1 = (byte)(I + 1);

                if (Y1 > AnzDP)
                    Y1 = 1;

                DfE[I].Point2X = DfE[I].Point2X + drillVector.X * plx[Y1];
                DfE[I].Point2Y = DfE[I].Point2Y + drillVector.Y * plx[Y1];
                DfE[I].Point2Z = DfE[I].Point2Z + drillVector.Z * plx[Y1];
                DfE[I].Point3X = DfE[I].Point3X + drillVector.X * h[0];
                DfE[I].Point3Y = DfE[I].Point3Y + drillVector.Y * h[0];
                DfE[I].Point3Z = DfE[I].Point3Z + drillVector.Z * h[0];
            }

            BM.X += drillVector.X * h[1];
            BM.Y += drillVector.Y * h[1];
            BM.Z += drillVector.Z * h[1];

            Y1 = mSide == 0 ? (byte)1 : (byte)2;

            // MaxH is still 0 at this point, so for a non-zero axis Z, VBa is 0 and BM becomes the
            // moved apex of triangle 1.
            VBa = -1 * MaxH / drillVector.Z;
            BM.X = DfE[1].Point3X + drillVector.X * VBa;
            BM.Y = DfE[1].Point3Y + drillVector.Y * VBa;
            BM.Z = DfE[1].Point3Z + drillVector.Z * VBa;

            BDa = 1;

            if (mSide == 1)
                BDa = -1;

            // DfEL[1] keeps default zero coordinates, so after TM its Point1 is where TM sends the
            // origin. Every template below is moved by its negative to remove TM's translation
            // before it is placed at BM.
            DfEL = new Module.tdFe[2];
            Module.World3D.Instance.TransDfe3D(ref DfEL[1], ref TM);

            BDW = 0.0f;
            MaxH = 0f;

            DfEHm = new Module.tdFe[1];

            // On side 1 a cap may be added. The scan hit-tests every second pixel from the center
            // out to the cover radius along the center row and keeps each hit triangle, colored 1,
            // in DfEHm after its empty slot 0.
            if (mSide == 1)
            {
                for (X = 0; X <= (short)Math.Round(pDreh); X += 2)
                {
                    Viewer.HitTest(sv, si, x + X, y, ref mind, ref MDi, ref hitPosition);

                    Module.World3D.Instance.CheckWIobjekt(si, mind, ref ht, ref soictException);

                    if (!string.IsNullOrEmpty(ht))
                    {
                        var dfeFromFile = Module.World3D.Instance.GetDfeFromFile(ht, MDi);

                        Array.Resize(ref DfEHm, DfEHm.Length + 1);

                        DfEHm[DfEHm.Length - 1] = dfeFromFile;
                        DfEHm[DfEHm.Length - 1].Color = 1;
                    }
                }

                Module.MW_DataGen.SaveFieldInFile(ref DfEHm, ApplicationInfo.UserDataPath + @"\Edit\MaxProfO.stl", false);

                // Brings the scanned triangles and a copy of the hole into the axis-aligned frame;
                // MinH is the lowest rim height of the hole there.
                for (I = 1; I < DfEHm.Length; ++I)
                    Module.World3D.Instance.TransDfe3D(ref DfEHm[I], ref TMR);

                Module.MW_DataGen.SaveFieldInFile(ref DfEHm, ApplicationInfo.UserDataPath + @"\Edit\MaxProf.stl", false);

                DY = new Module.tdFe[DfE.Length];

                for (I = 1; I < DfE.Length; ++I)
                {
                    DY[I] = DfE[I];
                    Module.World3D.Instance.TransDfe3D(ref DY[I], ref TMR);

                    if (I == 1 || MinH > DY[I].Point1Z)
                    {
                        MinH = DY[I].Point1Z;
                    }
                }

                Module.MW_DataGen.SaveFieldInFile(ref DY, ApplicationInfo.UserDataPath + @"\Edit\MaxProfD.stl", false);

                // ViewA is the lowest first-vertex Z among the scanned triangles, skipping any
                // with a zero coordinate or with Point1X equal to Point2X; it stays 1000 when none
                // qualifies.
                ViewA = 1000;
                for (X = 1; X < DfEHm.Length; ++X)
                {
                    if (DfEHm[X].Color > 0 && DfEHm[X].Point1X != 0 && DfEHm[X].Point1Y != 0 && DfEHm[X].Point1Z != 0 && DfEHm[X].Point1X != DfEHm[X].Point2X && DfEHm[X].Point1Z < ViewA)
                        ViewA = DfEHm[X].Point1Z;
                }

                // MaxH is how far the hole's lowest rim lies above that point; only a difference
                // above 0.3 counts, otherwise no cap is built.
                MaxH = MinH - ViewA;

                if (MaxH > 0.3)
                {
                    // Walks back from the outermost scan sample to the last one lying more than
                    // 0.3 below MinH. Index X stands for X times 2 pixels, so BDW is that distance
                    // in model units; for example X 10 and fY 0.01 give 0.2. If no sample
                    // qualifies, X ends at 0 and BDW stays 0.
                    for (X = (short)(DfEHm.Length - 1); X >= 1; X += -1)
                    {
                        if (MinH - DfEHm[X].Point1Z > 0.3)
                        {
                            break;
                        }
                    }

                    BDW = (X * 2) * fY;
                }
                else
                {
                    MaxH = 0f;
                }

                if (BDW > 0)
                {
                    // The center moves along the axis so that its Z changes by exactly -MaxH,
                    // because VBa divides by the axis Z.
                    VBa = -1 * MaxH / drillVector.Z;

                    BM.X = DfE[1].Point3X + drillVector.X * VBa;
                    BM.Y = DfE[1].Point3Y + drillVector.Y * VBa;
                    BM.Z = DfE[1].Point3Z + drillVector.Z * VBa;

                    // Blends three parts scan width with one part cover radius: BDW 0.2 and mD 1.5
                    // give (0.6 + 0.75) / 4 = 0.3375.
                    BDW = (BDW + BDW + BDW + mD / 2) / 4;

                    // In the ZD template, vertices below Z 0.5 are scaled in X and Y by 2·BDW and
                    // the rest by mD. ScaleDfE is then given MaxH as its third factor, the
                    // template is placed at BM like the other templates, and it is appended to the
                    // hole.
                    Module.MW_DataGen.ReadSTL(ApplicationInfo.GetDentalCAMPath() + @"\GE\ZD.stl", out DfEHm, out _);

                    for (I = 1; I < DfEHm.Length; ++I)
                    {
                        if (DfEHm[I].Point1Z < 0.5)
                        {
                            DfEHm[I].Point1X = DfEHm[I].Point1X * BDW * 2;
                            DfEHm[I].Point1Y = DfEHm[I].Point1Y * BDW * 2;
                        }
                        else
                        {
                            DfEHm[I].Point1X = DfEHm[I].Point1X * mD;
                            DfEHm[I].Point1Y = DfEHm[I].Point1Y * mD;
                        }
                        if (DfEHm[I].Point2Z < 0.5)
                        {
                            DfEHm[I].Point2X = DfEHm[I].Point2X * BDW * 2;
                            DfEHm[I].Point2Y = DfEHm[I].Point2Y * BDW * 2;
                        }
                        else
                        {
                            DfEHm[I].Point2X = DfEHm[I].Point2X * mD;
                            DfEHm[I].Point2Y = DfEHm[I].Point2Y * mD;
                        }
                        if (DfEHm[I].Point3Z < 0.5)
                        {
                            DfEHm[I].Point3X = DfEHm[I].Point3X * BDW * 2;
                            DfEHm[I].Point3Y = DfEHm[I].Point3Y * BDW * 2;
                        }
                        else
                        {
                            DfEHm[I].Point3X = DfEHm[I].Point3X * mD;
                            DfEHm[I].Point3Y = DfEHm[I].Point3Y * mD;
                        }

                        Module.Import.ScaleDfE(ref DfEHm[I], 1, 1, MaxH);

                        Module.World3D.Instance.TransDfe3D(ref DfEHm[I], ref TM);
                        Module.World3D.Instance.MoveDfe(ref DfEHm[I], -1 * DfEL[1].Point1X, -1 * DfEL[1].Point1Y, -1 * DfEL[1].Point1Z);
                        Module.World3D.Instance.MoveDfe(ref DfEHm[I], BM.X, BM.Y, BM.Z);

                        Array.Resize(ref DfE, DfE.Length + 1);

                        // Color 2 marks cap triangles; CheckBohrZusatzinfo looks at the last
                        // triangle's color to detect a cap.
                        DfEHm[I].Color = 2;
                        DfE[DfE.Length - 1] = DfEHm[I];
                    }

                    Module.MW_DataGen.SaveFieldInFile(ref DfEHm, ApplicationInfo.UserDataPath + @"\hut.stl", false);
                    Module.MW_DataGen.SaveFieldInFile(ref DfE, ApplicationInfo.UserDataPath + @"\hut.stl", false);
                    Module.MW_DataGen.SaveFieldInFile(ref DfEHm, DDir + "DZ" + drillingNr.ToString() + ".stl", false);
                }
            }

            // BD<n>.stl is the finished hole, with the cap appended when one was built.
            Module.MW_DataGen.SaveFieldInFile(ref DfE, DDir + "BD" + drillingNr.ToString() + ".stl", false);

            // The BV.stl template is mirrored in Z for side 1 and placed at BM with the same steps
            // as the cap, which gives BVV<n>.stl.
            Module.MW_DataGen.ReadSTL(ApplicationInfo.GetDentalCAMPath() + @"\GE\BV.stl", out DfE, out _);
            for (I = 1; I < DfE.Length; ++I)
            {
                if (mSide == 1)
                {
                    DfE[I].Point1Z *= -1;
                    DfE[I].Point2Z *= -1;
                    DfE[I].Point3Z *= -1;
                    DfE[I].NormalZ *= -1;
                }

                Module.World3D.Instance.TransDfe3D(ref DfE[I], ref TM);
                Module.World3D.Instance.MoveDfe(ref DfE[I], -1 * DfEL[1].Point1X, -1 * DfEL[1].Point1Y, -1 * DfEL[1].Point1Z);
                Module.World3D.Instance.MoveDfe(ref DfE[I], BM.X, BM.Y, BM.Z);
            }

            Module.MW_DataGen.SaveFieldInFile(ref DfE, DDir + "BVV" + drillingNr.ToString() + ".stl", false);
            // SaveVector writes BV<n>.stl from the vector (0,0,1). The file is read back, lifted
            // 10 units in Z, mirrored for side 1, placed at BM and saved over itself.
            o.X = 0f;
            o.Y = 0f;
            o.Z = 1f;
            Module.MW_DataGen.SaveVector("BV" + drillingNr.ToString(), ref o, DDir);
            Module.MW_DataGen.ReadSTL(DDir + @"BV" + drillingNr.ToString() + ".stl", out DfE, out _);

            for (I = 1; I < DfE.Length; ++I)
            {
                Module.World3D.Instance.MoveDfe(ref DfE[I], 0f, 0f, 10f);

                if (mSide == 1)
                {
                    DfE[I].Point1Z *= -1;
                    DfE[I].Point2Z *= -1;
                    DfE[I].Point3Z *= -1;
                    DfE[I].NormalZ *= -1;
                }

                Module.World3D.Instance.TransDfe3D(ref DfE[I], ref TM);
                Module.World3D.Instance.MoveDfe(ref DfE[I], -1 * DfEL[1].Point1X, -1 * DfEL[1].Point1Y, -1 * DfEL[1].Point1Z);
                Module.World3D.Instance.MoveDfe(ref DfE[I], BM.X, BM.Y, BM.Z);
            }

            Module.MW_DataGen.SaveFieldInFile(ref DfE, DDir + "BV" + drillingNr.ToString() + ".stl", false);

            var blank = Module.Nesting.GetBlank();

            // The hole is added as a DrillingCover and the vector as a DrillVector, both numbered
            // drillingNr, which is how RefreshDrillView finds them again; the vector's returned ID
            // becomes the drilling's ID.
            Module.World3D.Instance.Add3Delement(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, DDir + @"BD" + drillingNr.ToString() + ".stl", Module.World3D.Instance.Typ3D.DrillingCover, blank.GetShape(0), -1, drillingNr, 1, null, false);
            BDa = Module.World3D.Instance.Add3Delement(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, DDir + @"BVV" + drillingNr.ToString() + ".stl", Module.World3D.Instance.Typ3D.DrillVector, blank.GetShape(0), -1, drillingNr, 1, null, false);

            // drillingNr was Count+1, so the new entry lands in slot drillingNr-1.
            DrillingsSource.Add(new DrillingsViewModel());

            DrillingsSource[drillingNr - 1].Define(drillingNr, BDa);
            DrillingsSource[drillingNr - 1].IsDrillingVisible = Visibility.Visible;

            return DrillingsSource[drillingNr - 1];
        }

        /// <summary>
        /// Removes the preview cover if one is shown; an ID of 0 means none is.
        /// </summary>
        private void UnloadDesignCover()
        {
            if (ID3Ddesign != 0)
            {
                Module.World3D.Instance.Remove3DID(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, ID3Ddesign);
            }

            ID3Ddesign = 0;
        }

        /// <summary>
        /// Selects each drilling whose vector element has ID3D and clears all the others; an
        /// unknown ID clears every selection.
        /// </summary>
        public void BV_CheckClick(short ID3D)
        {
            for (short i = 0; i < DrillingsSource.Count(); i++)
            {
                DrillingsSource[i].IsDrillingSelected = false;
                
                if (DrillingsSource[i].GetID3D() == ID3D)
                {
                    DrillingsSource[i].IsDrillingSelected = true;
                }
            }
        }

        /// <summary>
        /// Sets the triangle's normal to the normalized cross product of the edges Point1-Point2
        /// and Point1-Point3, so its direction follows the vertex order. Example: Point1 (0,0,0),
        /// Point2 (1,0,0) and Point3 (0,1,0) give edges (-1,0,0) and (0,-1,0) and normal (0,0,1).
        /// </summary>
        private void CalcNormalenVektor(ref Module.tdFe DfE)
        {
            Module.P3D[] P = new Module.P3D[3 + 1];

            P[1].X = DfE.Point1X - DfE.Point2X;
            P[1].Y = DfE.Point1Y - DfE.Point2Y;
            P[1].Z = DfE.Point1Z - DfE.Point2Z;

            P[2].X = DfE.Point1X - DfE.Point3X;
            P[2].Y = DfE.Point1Y - DfE.Point3Y;
            P[2].Z = DfE.Point1Z - DfE.Point3Z;

            KP(ref P[1], ref P[2], ref P[3]);

            DfE.NormalX = P[3].X;
            DfE.NormalY = P[3].Y;
            DfE.NormalZ = P[3].Z;
        }

        /// <summary>
        /// Same normalized cross product as KreutzProdukt, but on plain vectors. A zero-length
        /// result becomes NaN without an exception, so 1 is still returned.
        /// </summary>
        private byte KP(ref Module.P3D V1, ref Module.P3D V2, ref Module.P3D VK)
        {
            byte _KP = 0;

            try
            {
                VK.X = V1.Y * V2.Z - V1.Z * V2.Y;
                VK.Y = V1.Z * V2.X - V1.X * V2.Z;
                VK.Z = V1.X * V2.Y - V1.Y * V2.X;

                var laenge = (float)Math.Pow(Math.Pow(VK.X, 2) + Math.Pow(VK.Y, 2) + Math.Pow(VK.Z, 2), 0.5);
                VK.X /= laenge;
                VK.Y /= laenge;
                VK.Z /= laenge;
                _KP = 1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);

                _KP = 0;
            }

            return _KP;
        }

        /// <summary>
        /// Reads an existing BD file to fill the two values other components query. Side comes from
        /// the sign of the first triangle's normal Z: positive gives 0, and zero or negative gives
        /// 1. ZDdeckel becomes 1 when the last triangle has a positive color, as cap triangles get
        /// color 2 in GenerateDrillVector. The file needs at least one triangle after slot 0.
        /// </summary>
        public void CheckBohrZusatzinfo(string FNBD)
        {
            Module.tdFe[] DfE = null;

            Module.MW_DataGen.ReadSTL(FNBD, out DfE, out _);

            if (DfE[1].NormalZ > 0)
                Side = 0;
            else
                Side = 1;

            if (DfE[DfE.Length - 1].Color > 0)
                ZDdeckel = 1;
        }

        /// <summary>
        /// Shows the panel for the selected index 0, 1 or 2 and collapses the other two; any other
        /// index changes nothing.
        /// </summary>
        private void TogglePanelVisibilities()
        {
            if (_currentlySelectedIndex == 0)
            {
                FirstPanelVisibility = Visibility.Visible;
                SecondPanelVisibility = Visibility.Collapsed;
                ThirdPanelVisibility = Visibility.Collapsed;
            }
            else if (_currentlySelectedIndex == 1)
            {
                FirstPanelVisibility = Visibility.Collapsed;
                SecondPanelVisibility = Visibility.Visible;
                ThirdPanelVisibility = Visibility.Collapsed;
            }
            else if (_currentlySelectedIndex == 2)
            {
                FirstPanelVisibility = Visibility.Collapsed;
                SecondPanelVisibility = Visibility.Collapsed;
                ThirdPanelVisibility = Visibility.Visible;
            }


        }
    }
}
