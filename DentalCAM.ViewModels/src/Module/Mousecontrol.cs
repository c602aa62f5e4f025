/*
 * Turns raw mouse down, move, up, wheel and click events from the 3D views into actions that
 * depend on the current mouse mode held in MouseAction. SetMouseAction switches modes: it moves
 * the blank with World3D.BlankShift, sets the camera perspective, shows or hides panels through
 * Minidiator messages and decides whether the visualizer's camera navigation takes the mouse.
 * MouseDownEvent picks what is under the cursor and stores the press point and the selected work's
 * starting translation. MouseMoveEvent turns later cursor positions into drag offsets from that
 * anchor, and MouseUp clears the press state, refreshes collisions and lowers the view refresh
 * rate again. The mode codes in ma are all zero until SetMouseActionConstants has run, so it must
 * be called before any mode comparison means anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DentalCAM.ViewModels.Module.DeadArea;
using DentalCAM.Utils;
using Material = DentalCAM.ViewModels.Module.Material;
using MeldeRix;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Visualization;
using System.Numerics;

namespace DentalCAM.ViewModels.Module
{
    public class Mousecontrol
    {
        /// <summary>
        /// Scene position of the cursor from the latest pick or CalcMousePosition. MouseDownEvent,
        /// MouseMoveEvent and MouseClick3DnaviOn overwrite it, and the drag and bar actions read
        /// it.
        /// </summary>
        private float mX;
        private float mY;
        /// <summary>
        /// In STL edit mode, a second left click counts as a double click when it comes at most
        /// this long after the previous one; see MouseClick3DnaviOn.
        /// </summary>
        private const double DoubleClickTimeThreshold = 500;  // Zeit in Millisekunden
        /// <summary>
        /// Lazy&lt;T&gt; builds the object on the first read of Instance and returns that same
        /// object on every later read.
        /// </summary>
        private static readonly Lazy<Mousecontrol> _instance = new Lazy<Mousecontrol>(() => new Mousecontrol());
        public static Mousecontrol Instance => _instance.Value;

        #region Attributes

        /// <summary>
        /// Filled at press time from the work's Nest_TranslationX/Y, or from Nest_UserMarkVX/VY
        /// when a user label was hit. A drag adds the mouse offset mX - Xcp to it.
        /// </summary>
        private float mWX, mWY; // last"hit test" work translation point 
        /// <summary>
        /// Cursor scene position at the moment of the press. MouseMoveEvent always measures the
        /// drag offset from here, not from the previous move.
        /// </summary>
        private float Xcp, Ycp;
        /// <summary>
        /// Id of the last hit-tested 3D object, with -1 meaning nothing was hit. Several methods
        /// overwrite it, and MouseUp forwards it in attachment mode.
        /// </summary>
        private int pickedId;
        /// <summary>
        /// Triangle index and hit point from the extended hit test at a press in drill or
        /// attachment mode. MouseUp passes them on when the button is released.
        /// </summary>
        private int triangleIdx;
        private Vectorf clickPosition;
        /// <summary>
        /// File name that CheckWIobjekt returns by ref for the hit work. MouseUp forwards it in
        /// drill and attachment modes.
        /// </summary>
        private string FNstl = null;
        /// <summary>
        /// Index of the selected work, with 0 for no selection. Only values above 0 are passed to
        /// GlobalV.Mp.SendWork by the handlers here.
        /// </summary>
        public short SelWork = 0; // the selected work, nested or not nested
        /// <summary>
        /// Set to 1 when a work is grabbed or dragged. MouseUp then refreshes the collisions of
        /// every work and resets it to 0.
        /// </summary>
        private byte mWnested = 0;
        /// <summary>
        /// Mode codes that MouseAction is compared against; SetMouseActionConstants fills them.
        /// </summary>
        public tMA ma;
        /// <summary>
        /// Current mouse mode. SetMouseAction writes it and every event handler branches on it.
        /// </summary>
        public short MouseAction = 0;
        /// <summary>
        /// 1 while the press hit a user label, so a drag moves the label mark instead of the work.
        /// MouseDownEvent clears it on every press.
        /// </summary>
        private byte mUselLabelMove = 0;
        /// <summary>
        /// Button number of the press in progress, set by MouseDownEvent until MouseUp resets it to
        /// 0. Wheel rotation and bar-height changes act only while it is 1.
        /// </summary>
        public byte mMBP = 0;
        /// <summary>
        /// When 1, drill clicks also go to the 3D drill handler, and in STL edit hover the camera
        /// lets go of the mouse over graphic elements. When 0, hovering elsewhere hands the mouse
        /// back to the camera.
        /// </summary>
        public short Allow3DNavi = 0;
        /// <summary>
        /// Time of the last left click in STL edit mode. It starts at construction time, so a click
        /// right after startup can already count as a double click.
        /// </summary>
        private DateTime lastClickTime = DateTime.Now;  // Zeitstempel des letzten Klicks
        private static byte MouseClick3DnaviOn_PCC = 0;
        /// <summary>
        /// Bounds that a nesting drag clamps the work position to. They stay unbounded unless
        /// CalculateDragLimits finds a block material.
        /// </summary>
        private float dragMinX = float.MinValue;
        private float dragMaxX = float.MaxValue;
        private float dragMinY = float.MinValue;
        private float dragMaxY = float.MaxValue;

        #endregion Attributes

        /// <summary>
        /// Holds the numeric code of each mouse mode. SetMouseActionConstants sets the values;
        /// until it runs every field is 0, and so every field equals the default MouseAction of 0.
        /// </summary>
        public struct tMA
        {
            public short NoMA;
            public short Nesting;
            public short SetBar;
            public short EditSinterBar;
            public short CaviEdit;
            public short EditDrill;
            public short TotflaechenEdit;
            public short STLedit;
            public short DropsEdit;
            public short EditAttachments;
            public short CClampEdit;
            public short CClampControlPointsEdit;
            public short BlankDetails;
            public short BlockWorkflow;
            public short CalculationTab;
        }

        // <summary>
        // define symbolic constants for clarity
        // </summary>
        public void SetMouseActionConstants()
        {
            // Codes must stay distinct, because SetMouseAction and the event handlers take the
            // first branch that matches. MouseScrollEvent also compares MouseAction with the
            // literal 1, which is the value given to NoMA here.
            ma.NoMA = 1;
            ma.Nesting = 2;
            ma.SetBar = 3;
            ma.TotflaechenEdit = 5;
            ma.BlankDetails = 6;
            ma.BlockWorkflow = 7;
            ma.CalculationTab = 8;
            ma.STLedit = 99;
            ma.EditSinterBar = 105;
            ma.CaviEdit = 110;
            ma.EditDrill = 112;
            ma.DropsEdit = 115;
            ma.EditAttachments = 116;
            ma.CClampEdit = 117;
            ma.CClampControlPointsEdit = 118;

        }

        public short GetLastSelWork()
        {
            return SelWork;
        }

        public void ResetSelWork()
        {
            SelWork = 0;
        }

        /// <summary>
        /// Switches the mouse mode and prepares the scene for it. It chooses the visualizer of the
        /// active side tab and runs the branch for the new mode (blank placement, standard
        /// perspective, panel visibility). It then turns the dead-area edit on or off, locks the
        /// tabs for edit modes, and finally lets camera navigation take the mouse when GrabMesh is
        /// true.
        /// </summary>
        public void SetMouseAction(short OnMouseAction)
        {
            // GrabMesh becomes the argument of SetMouseControl at the end. Setting EditThread to 1
            // makes the method send MainLockTabs.
            bool GrabMesh = true;
            byte EditThread = 0;


            // Checked before MouseAction is overwritten, so the dead-area edit is switched off
            // only when leaving TotflaechenEdit. If the new mode is TotflaechenEdit again, it is
            // switched back on near the end.
            if (MouseAction == ma.TotflaechenEdit)
            {
                DeadAreas.SetTFedit(0);
            }
            MouseAction = OnMouseAction;

            World3D.Instance.RestetmLastCamera();
            StegUtils.SetBarDraftVisible((int)BarsVisibility.Hidden, 1, 1);

            // machining or edit
            Blank.Shape shape = Nesting.GetBlank()?.GetShape();

            Convert.ToInt32(Minidiator.Send(SV.MainGetMainTopTabSelectedIndex));
            // The side-tab index picks which visualizer gets the mouse: the main view by default,
            // or the blank-info or calculation view when its tab is active.
            var activeSimulationTab = Convert.ToInt32(Minidiator.Send(SV.MainGetMainSideTabSelectedIndex));

            // Visualizer
            MeldeRix.CNCSimVisualization.SimulatorVisualizer visu = Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer;
            if (activeSimulationTab == (int)TabPositions.BlankInfoTab)
            {
                visu = Minidiator.Send(SV.BlankInfoGetBlankInfoVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer;
            }
            else if (activeSimulationTab == (int)TabPositions.CalculationTab)
            {
                visu = Minidiator.Send(SV.CalculationTabGetBlankInfoVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer;
            }

            // Acts only if the calculation tab has a simulator. The blank goes to the nested
            // position, and setBlank is false when its calculated-jobs directory already exists.
            if (MouseAction == ma.CalculationTab)
            {
                GrabMesh = false;

                var calculationVisualizer = Minidiator.Send(SV.CalculationTabGetBlankInfoVisualizer);
                var calculationSimulator = Minidiator.Send(SV.CalculationTabGetBlankInfoSimulator);

                if (calculationSimulator != null)
                {
                    visu = calculationVisualizer as MeldeRix.CNCSimVisualization.SimulatorVisualizer;

                    var blank = Minidiator.Send(SV.CalculationTabGetBlank) as Blank;
                    var shapeX = blank.GetShape();
                    bool setBlank = true;
                    if (Directory.Exists(blank.GetCalculatedJobsDirectory()))
                    {
                        setBlank = false;
                    }
                    World3D.Instance.BlankShift(calculationSimulator as MeldeRix.CNCSim.Simulator, (short)BlankPosTyp.BlankNested, (ushort)shapeX.MaterialID, setBlank);
                    // The camera uses the calculation machine and the blank's BlankID, where the
                    // main-view modes use the Series parameter and 0.
                    World3D.Instance.SetStandardPerspective(visu, 0, (ushort)shapeX.MaterialID, 0, false, 0, 0, 0, 0,
                        (short)GlobalV.Mp.GetCalculationMachine(), (ushort)shapeX.BlankID);
                    Minidiator.Send(SV.PropertiesAndJobViewModelUpdateCurrentViewIndex, 0);
                }
            }
            // Nesting
            else if (MouseAction == ma.Nesting)
            {
                GrabMesh = false;
                // Both editing flags in Properties are cleared before the nesting panels are
                // shown.
                Minidiator.Send("Properties.SetIsEditingFunctionActive", false);
                Minidiator.Send("Properties.SetIsCenteredEditingFunctionActive", false);

                if (shape != null)
                {
                    World3D.Instance.BlankShift(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                    (short)BlankPosTyp.BlankNested,
                    shape.MaterialID,
                    true);
                }

                Minidiator.Send("MainDefaultNestingPanelVisibilityUpdated", true);

                // Vorgabe Draufsicht (aus Bar-Ansicht)
                if (shape != null)
                {
                    Minidiator.Send(SV.PropertiesAndJobViewModelUpdateCurrentViewIndex, 0);
                    World3D.Instance.SetStandardPerspective(visu, 0, (ushort)shape.MaterialID, 0, false, 0, 0, 0, 0,
                        GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetIntVal(), 0);
                }

                Minidiator.Send("MainBarsPanelVisibilityUpdated", true);
                Minidiator.Send("MainBarsMachiningTimePanelVisibilityUpdated", true);
                Minidiator.Send("MainBarsNestingWorkListVisibilityUpdated", true);
                if (shape != null)
                {
                    // The tool-area button is enabled unless MaterialIsPreFabAb returns 1 for the
                    // blank's material.
                    Minidiator.Send("PropertiesUpdateIsToolAreaButtonEnabled", Material.MaterialIsPreFabAb(shape.MaterialID) != 1);
                }
            }
            // Blank Details
            else if (MouseAction == ma.BlankDetails)
            {
                GrabMesh = false;

                var blankInfoVisualizer = Minidiator.Send(SV.BlankInfoGetBlankInfoVisualizer);
                var blankInfoSimulator = Minidiator.Send(SV.BlankInfoGetBlankInfoSimulator);

                if (blankInfoSimulator != null)
                {
                    visu = blankInfoVisualizer as MeldeRix.CNCSimVisualization.SimulatorVisualizer;

                    var blank = Minidiator.Send(SV.BlankInfoGetBlank) as Blank;
                    var shapeX = blank.GetShape();
                    bool setBlank = true;
                    // The same rule as the calculation tab: an existing calculated-jobs directory
                    // makes BlankShift run with setBlank false.
                    if (Directory.Exists(blank.GetCalculatedJobsDirectory()))
                    {
                        setBlank = false;
                    }
                    World3D.Instance.BlankShift(blankInfoSimulator as MeldeRix.CNCSim.Simulator, (short)BlankPosTyp.BlankNested, (ushort)shapeX.MaterialID, setBlank);
                    // The perspective here uses the blank's own MachineIndex.
                    World3D.Instance.SetStandardPerspective(visu, 0, (ushort)shapeX.MaterialID, 0, false, 0, 0, 0, 0,
                        blank.MachineIndex, 0);
                    Minidiator.Send(SV.PropertiesAndJobViewModelUpdateCurrentViewIndex, 0);
                }
            }
            // TF edit
            else if (MouseAction == ma.TotflaechenEdit) // fertigstellen-bereich festlegen
            {
                // Dead-area editing uses the basic blank position. It hides the bar panel and the
                // nesting work list but keeps the machining-time panel visible.
                GrabMesh = true;
                World3D.Instance.BlankShift(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                        (short)BlankPosTyp.BlankBasic, // Mantel muss von oben nach unten bemalt werden, nicht von innen raus
                        shape.MaterialID,
                        true);
                Minidiator.Send("MainBarsPanelVisibilityUpdated", false);
                Minidiator.Send("MainBarsMachiningTimePanelVisibilityUpdated", true);
                Minidiator.Send("MainBarsNestingWorkListVisibilityUpdated", false);
            }
            // SetBar
            else if (MouseAction == ma.SetBar)
            {
                GrabMesh = false;

                World3D.Instance.BlankShift(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                (short)BlankPosTyp.BlankNested,
                shape.MaterialID, true);
                // The default bar type is checked against the finishing option that belongs to it,
                // and if that option is Hidden in the main view the default type is reset to 0.
                // Example: type UM_STEG_OVAL with the reduce option hidden becomes 0.
                // UM_STEG_CLAMP_AREA_BRIDGE and any type not listed keep Visible, so they are
                // never reset.
                int currentBarType = Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Bar.DefaultType].GetVal());

                Visibility barsFinishingNoneVisibility = Visibility.Visible;
                if (currentBarType == (int)BarSteg.UM_STEG_ROUND)
                {
                    barsFinishingNoneVisibility = (Visibility)Minidiator.Send(SV.MainGetBarsFinishingNoneVisibility);
                }
                else if (currentBarType == (int)BarSteg.UM_STEG_OVAL)
                {
                    barsFinishingNoneVisibility = (Visibility)Minidiator.Send(SV.MainGetBarsFinishingReduceVisibility);
                }
                else if (currentBarType == (int)BarSteg.UM_STEG_BRIDGE_ROUND)
                {
                    barsFinishingNoneVisibility = (Visibility)Minidiator.Send(SV.MainGetBarsFinishingRemoveVisibility);
                }
                else if (currentBarType == (int)BarSteg.UM_STEG_CLAMP_AREA_BRIDGE)
                {
                    barsFinishingNoneVisibility = Visibility.Visible;
                }

                if (barsFinishingNoneVisibility == Visibility.Hidden)
                {
                    GlobalV.S[(int)ParameterAddresses.HK.Set.Bar.DefaultType].SetValue(0);
                }

                // The type is read again after a possible reset, so the bar editor, SetBarRemove
                // and the nesting bar view all get the same value.
                Minidiator.Send(SV.STLEditSetBarsBarTypeUpated, GlobalV.S[(int)ParameterAddresses.HK.Set.Bar.DefaultType].GetVal());

                StegUtils.SetBarRemove(Convert.ToByte(GlobalV.S[(int)ParameterAddresses.HK.Set.Bar.DefaultType].GetVal()));
                StegUtils.SetNestingInBarview();

                // Vorgabe Draufsicht (aus Bar-Ansicht)
                World3D.Instance.SetStandardPerspective(visu, 0, (ushort)shape.MaterialID, 0, false, 0, 0, 0,
                        0, GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetIntVal(), 0);
                Minidiator.Send(SV.PropertiesAndJobViewModelUpdateCurrentViewIndex, 0);

            }
            else if (MouseAction == ma.STLedit)
            {
                World3D.Instance.BlankShift(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                       (short)BlankPosTyp.BlankBasic, // Mantel muss von oben nach unten bemalt werden, nicht von innen raus
                       shape.MaterialID, true);
                GrabMesh = true;
                // EditThread 1 locks the main tabs once the mode is set up. EditSinterBar,
                // DropsEdit and both c-clamp modes do the same.
                EditThread = 1;

                Minidiator.Send("MainDefaultNestingPanelVisibilityUpdated", false);
                Minidiator.Send("MainBarsNestingWorkListVisibilityUpdated", false);
                Minidiator.Send("MainBarsMachiningTimePanelVisibilityUpdated", false);

                // Vorgabe Draufsicht (aus Bar-Ansicht)
                World3D.Instance.SetStandardPerspective(visu, 0, (ushort)shape.MaterialID, 0, false, 0, 0, 0,
                       0, GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetIntVal(), 0);
                Minidiator.Send(SV.PropertiesAndJobViewModelUpdateCurrentViewIndex, 0);

            }
            // schleifsteg erstellen
            else if (MouseAction == ma.EditSinterBar)
            {
                GrabMesh = false;
                World3D.Instance.BlankShift(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                        (short)BlankPosTyp.BlankBasic, // Mantel muss von oben nach unten bemalt werden, nicht von innen raus
                        shape.MaterialID, true);
                EditThread = 1;

            }
            // drops
            else if (MouseAction == ma.DropsEdit)
            {
                GrabMesh = false;
                World3D.Instance.BlankShift(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                        (short)BlankPosTyp.BlankBasic, // Mantel muss von oben nach unten bemalt werden, nicht von innen raus
                        shape.MaterialID, true);
                EditThread = 1;
            }

            // c-clamp
            else if (MouseAction == ma.CClampEdit || MouseAction == ma.CClampControlPointsEdit)
            {
                GrabMesh = false;

                World3D.Instance.BlankShift(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                        (short)BlankPosTyp.BlankNested,
                        shape.MaterialID,
                        true);
                EditThread = 1;

                // Vorgabe Draufsicht (aus Bar-Ansicht)
                World3D.Instance.SetStandardPerspective(visu, 0, (ushort)shape.MaterialID, 0, false, 0, 0, 0,
                       0, GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetIntVal(), 0);
                Minidiator.Send(SV.PropertiesAndJobViewModelUpdateCurrentViewIndex, 0);
            }

            // undefined
            else if (MouseAction != ma.BlockWorkflow)
            {
                if (activeSimulationTab == (int)TabPositions.CalculationTab)
                {
                    Blank.Shape calculatedShape = ((Blank)Minidiator.Send(SV.CalculationTabGetBlank)).GetShape();
                    bool SetBlank = true;
                    int? occlusalSurfaceDirectionValue = Material.GetMaterialByID(calculatedShape.MaterialID).occlusalSurfaceDirection;
                    // In the calculation tab, an inverted occlusal-surface direction on its own is
                    // enough to make setBlank false.
                    if (occlusalSurfaceDirectionValue == (int)CAMOcclusalSurfaceDirection.Inverted)
                    {
                        SetBlank = false;
                    }
                    World3D.Instance.BlankShift(Minidiator.Send(SV.CalculationTabGetBlankInfoSimulator) as MeldeRix.CNCSim.Simulator,
                    (short)BlankPosTyp.BlankBasic,
                    calculatedShape.MaterialID,
                    SetBlank);
                }
                else if (activeSimulationTab == 0)
                {
                    // Tab 0 resets the blank in the main simulator. A tab index other than 0, 1 or
                    // the calculation tab places no blank.
                    World3D.Instance.BlankShift(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                    (short)BlankPosTyp.BlankBasic,
                    shape.MaterialID, true);
                }
                else if (activeSimulationTab == 1)
                {
                    Blank blankInfo = (Blank)Minidiator.Send(SV.BlankInfoGetBlank);
                    Blank.Shape blankInfoShape = blankInfo.GetShape();
                    bool SetBlank = true;
                    int? occlusalSurfaceDirectionValue = Material.GetMaterialByID(blankInfoShape.MaterialID).occlusalSurfaceDirection;
                    // In the blank-info tab, setBlank becomes false only when the direction is
                    // inverted and calculated jobs exist, both at once.
                    if (occlusalSurfaceDirectionValue == (int)CAMOcclusalSurfaceDirection.Inverted && Directory.Exists(blankInfo.GetCalculatedJobsDirectory()))
                    {
                        SetBlank = false;
                    }

                    World3D.Instance.BlankShift(Minidiator.Send(SV.BlankInfoGetBlankInfoSimulator) as MeldeRix.CNCSim.Simulator,
                        (short)BlankPosTyp.BlankBasic,
                        blankInfoShape.MaterialID,
                        SetBlank);
                }
            }

            // Done after the branches so the dead-area edit and its panel flag always match the
            // new mode: 1 for TotflaechenEdit and 0 for everything else.
            if (MouseAction == ma.TotflaechenEdit) // fertigstellen-bereich festlegen
            {
                DeadAreas.SetTFedit(1);
                Minidiator.Send(SV.EditEmptyAreasActivationUpdated, 1);
            }
            else
            {
                Minidiator.Send(SV.EditEmptyAreasActivationUpdated, 0);
            }

            if (EditThread == 1)
            {
                Minidiator.Send(SV.MainLockTabs);
            }

            // A null visualizer, for example when the "as" cast gets a different type, leaves
            // camera mouse control as it was.
            if (visu != null)
            {
                World3D.Instance.SetMouseControl(visu, GrabMesh);
            }
        }

        /// <summary>
        /// Handles the mouse wheel. In mode 1, the NoMA code, the main view zooms. With a rotatable
        /// work in nesting or c-clamp mode the work turns. In SetBar with button 1 held, the bar
        /// height changes.
        /// </summary>
        public void MouseScrollEvent(short zDelta)
        {
            MeldeRix.CNCSimVisualization.SimulatorVisualizer visualizer = Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer;

            if (MouseAction == 1)
            {
                Viewer.MouseWheel(visualizer, zDelta);
                return;
            }

            // Rotation needs either CClampEdit, or nesting with a selected, unlocked work whose
            // MinCClampPointX does not parse as a float. A null parameter makes TryParse fail, so
            // it counts as having no value.
            if ((SelWork > 0 && MouseAction == ma.Nesting
                && (!float.TryParse(GlobalV.Mp.SendWork(SelWork).GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out _)
                && !GlobalV.Mp.SendWork(SelWork).IsLocked)) || MouseAction == ma.CClampEdit)
            {
                var materialShape = Material.GetMaterialShape(Nesting.GetMaterialID());
                // For block materials, a work that already carries bars is not rotated when its
                // blank shape (ReferencePoint minus 1) uses block grinding.
                if (materialShape == ParameterAddresses.CAMMaterialShape.Block)
                {
                    var currentWork = GlobalV.Mp.SendWork(SelWork);
                    var blankShapeID =
                        Convert.ToInt32(currentWork.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint)) - 1;
                    var materialIndex = Material.GetMaterialIndex(Nesting.GetBlank().GetShape(blankShapeID).MaterialID);
                    var strategyType = Material.GetStrategieTyp(materialIndex);

                    if (strategyType == ParameterAddresses.CAMStrategyType.BlockGrinding && currentWork.GetBars().Any())
                    {
                        return;
                    }
                }

                // One wheel notch reports 120, so each notch gives -2 degrees: zDelta 120 gives -2
                // and -240 gives +4. RotWork may replace this angle with the work's rotation step.
                RotWork((float)(zDelta / 120.0f * -2));
                visualizer.Invalidate();
            }
            else
            {
                if (MouseAction == ma.SetBar && mMBP == 1)
                {
                    // Each notch changes the bar height by 0.3; for example, zDelta -120 gives
                    // -0.3.
                    StegUtils.SetBarHeight((float)(zDelta / 120.0 * 0.3), 1);
                }
            }
        }

        #region MouseActionMethods
        /// <summary>
        /// Turns the selected work about Z by Arel, scaled with Calc.Pi()/180 and added to
        /// Nest_RotationZ, then rebuilds its transform and moves it in the main simulator. Nothing
        /// happens unless a work is selected, mMBP shows button 1 held, and MaterialAllowRotation
        /// returns 1 for the blank ID.
        /// </summary>
        public void RotWork(float Arel)
        {
            Work SelW;
            float[,] TM = null;
            if (SelWork != 0 && mMBP == 1 && Material.MaterialAllowRotation(Convert.ToInt16(Nesting.GetBlankID())) == 1)
            {
                SelW = GlobalV.Mp.SendWork(SelWork);
                var rotAngleRaw = Convert.ToSingle(SelW.GetParameter(ParameterAddresses.WorkConstants.C_RotAngleStep));

                // With a rotation step set, a rotation snaps to exactly that step in its own
                // direction.
                if (rotAngleRaw != 0 && Arel != 0)
                {
                    // Example: a step of 15 with Arel -2 gives -15, and with Arel 4 gives 15.
                    Arel = Arel < 0 ? -rotAngleRaw : rotAngleRaw;
                }

                SelW.Nest_RotationZ += (Arel * Calc.Pi() / 180.0f);
                // TM starts as null and is filled by ref from the updated work before
                // TransformWork applies it.
                SelW.SendTransMatrix(ref TM);
                World3D.Instance.TransformWork(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                    ref SelW, TM, 1, 0, 0);
            }
        }

        /// <summary>
        /// Handles a press. It picks the scene point under the cursor and stores it as the drag
        /// anchor, then acts by mode. In nesting or c-clamp mode it selects a work; in SetBar it
        /// adds or resets a bar. Other edit modes forward the click to the cavity, drop, sinter-bar
        /// or drill handlers.
        /// </summary>
        public void MouseDownEvent(short Button, float X, float Y)
        {
            Work SelW;

            short TYP = 0;
            // Kept until MouseUp. RotWork and the wheel's bar-height change check it.
            mMBP = Convert.ToByte(Button);
            bool HSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetHolderStatus));
            bool BSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetBlankStatus));
            bool LSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetLayersStatus));
            bool WSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetWorkspaceStatus));
            MeldeRix.CNCSim.Simulator Msim = Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator;
            MeldeRix.CNCSimVisualization.SimulatorVisualizer Mvis = Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer;
            // Screen coordinates are rounded up to whole pixels before picking, so 10.2 becomes
            // 11.
            X = (float)Math.Ceiling(X);
            Y = (float)Math.Ceiling(Y);
            // The view refreshes at the high rate while a button is down. MouseUp lowers the rate
            // again after a short delay.
            Mvis.RefreshTimerInterval = new TimeSpan(tagMachSimVis.UM2_REFRESH_RATE_HIGH);

            // set up picking	
            Vectorf ret = Mvis.PickAtPosition((int)X, (int)Y);
            // The scene point comes from the first source that answers: PickAtPosition, then the
            // scene point of the node found by GetNodeAt, then CalcMousePosition.
            if (ret != null)
            {
                mX = ret.X;
                mY = ret.Y;
            }
            else
            {
                PickingInfo pi;
                if (Mvis.GetNodeAt(out pi, (int)X, (int)Y) != null)
                {
                    mX = pi.ScenePoint.X;
                    mY = pi.ScenePoint.Y;
                }
                else
                {
                    World3D.Instance.CalcMousePosition(X, Y, ref mX, ref mY);

                }
            }

            Xcp = mX;
            Ycp = mY;

            // Cleared on every press. Only the nesting branch sets it again, when a user label is
            // hit.
            mUselLabelMove = 0;
            // Nesting
            if (MouseAction == ma.Nesting)
            {
                // A right click is ignored while the side-bar visualizer is visible.
                if (Button == 2 && (bool)Minidiator.Send(SV.GetSetSideBarVisulizerVisibility))
                {
                    return;
                }

                // In nesting the anchor is always the CalcMousePosition result, replacing the
                // picked point. This matches how MouseMoveEvent computes mX and mY in this mode,
                // so the first move gives no jump.
                World3D.Instance.CalcMousePosition(X, Y, ref mX, ref mY);
                Xcp = mX;
                Ycp = mY;
                // The blank is hidden (blank flag 0) only for this hit test, so the test finds a
                // work rather than the blank. The user's visibility flags are restored straight
                // after.
                World3D.Instance.VisSetChange(Msim, Convert.ToByte(HSt), (byte)0, Convert.ToByte(LSt), Convert.ToByte(WSt));
                Viewer.HitTest(Mvis, X, Y, out pickedId);
                World3D.Instance.VisSetChange(Msim, Convert.ToByte(HSt), Convert.ToByte(BSt), Convert.ToByte(LSt), Convert.ToByte(WSt));

                // The previous selection is kept so that a click on the blank of the same block
                // can select it again below.
                var selWorkStorage = SelWork;
                // CheckWIobjekt maps the hit id to a work index, with 0 or less for no work, and
                // returns the file name and 3D type by ref.
                SelWork = World3D.Instance.CheckWIobjekt(Msim, pickedId, ref FNstl, ref TYP);

                if (SelWork > 0)
                {
                    Work _SelWork = GlobalV.Mp.SendWork(SelWork);
                    // The drag bounds are recomputed for each newly picked work.
                    CalculateDragLimits(_SelWork);
                }

                if (TYP == World3D.Instance.Typ3D.UserLabel)
                {
                    mUselLabelMove = 1;
                }

                if (Button == 1 || Button == 2)
                {
                    // A right click on a work first sends the work so that earlier selections can
                    // be cleared.
                    if (Button == 2 && SelWork > 0)
                    {
                        SelW = GlobalV.Mp.SendWork(SelWork);
                        Minidiator.Send("UpdateClearAllBeforeSelectionWhenRightClick", SelW);
                    }

                    Main.SelWlist(SelWork);
                    if (SelWork > 0)
                    {
                        Minidiator.Send(SV.STLEditCallResetAllHitTestVisibility);
                        SelW = GlobalV.Mp.SendWork(SelWork);
                        Minidiator.Send(SV.JobDetailsAddWork, SelW);
                        // Anchor for the drag: the work's translation, or the label's mark
                        // position when a user label was hit. mWnested is set only when the work
                        // itself is grabbed.
                        mWX = Convert.ToSingle(SelW.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX));
                        mWY = Convert.ToSingle(SelW.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY));
                        if (mUselLabelMove == 1)
                        {
                            mWX = Convert.ToSingle(SelW.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVX));
                            mWY = Convert.ToSingle(SelW.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVY));
                        }
                        if (mUselLabelMove == 0)
                        {
                            mWnested = 1;
                        }
                    }
                    else
                    {
                        Minidiator.Send(SV.JobDetailsAddWork, null);
                    }
                    // Any left or right click in nesting also selects a dead area when the hit
                    // object has a dead-area file name.
                    var deadAreaFileName = World3D.Instance.GetDeadAreaFileName(Msim, pickedId);
                    if (deadAreaFileName != string.Empty)
                    {
                        DeadAreas.SelectTF(deadAreaFileName);
                    }
                }

                // With no work hit, block and prefab materials let a click on the blank select the
                // nearest block shape. The method then returns without the drag setup.
                if (SelWork <= 0) // no work is selected
                {
                    ParameterAddresses.CAMMaterialShape materialShape = Material.GetMaterialShape(Nesting.GetMaterialID());
                    if (materialShape == ParameterAddresses.CAMMaterialShape.Block || materialShape == ParameterAddresses.CAMMaterialShape.Prefab)
                    {
                        // The hit test is repeated because the earlier one ran with the blank
                        // hidden; here the blank can be hit.
                        Viewer.HitTest(Mvis, X, Y, out pickedId);

                        if (pickedId != -1)
                        {
                            if (World3D.Instance.GetObjectList(Msim, pickedId).Typ == World3D.Instance.Typ3D.Blank)
                            {
                                P3D[] refpoints = Array.Empty<P3D>();

                                Material.GetRefPointsOfBlank(Nesting.GetBlank().GetShapes(), out refpoints);
                                short closestBlockPosition = GetClosestBlockPosition(refpoints, mX, mY);

                                // The old work is selected again when its ReferencePoint minus 1
                                // equals the index of the first shape whose BlockPosition matches.
                                // Example: ReferencePoint 3 gives 2, so the third shape must
                                // match. If no shape matches, index equals the shape count. A
                                // missing ReferencePoint gives -1 - 1 = -2, which no index equals.
                                if (selWorkStorage >= 0)
                                {
                                    var index = 0;

                                    foreach (var shape in Nesting.GetShapes())
                                    {
                                        if (shape.BlockPosition == closestBlockPosition)
                                        {
                                            break;
                                        }
                                        index += 1;
                                    }
                                    var blockPosition = Convert.ToInt32(GlobalV.Mp.SendWork(selWorkStorage)
                                        .GetParameter(ParameterAddresses.WorkConstants.ReferencePoint) ?? -1) - 1;
                                    if (index == blockPosition)
                                    {
                                        SelWork = selWorkStorage;
                                    }
                                }

                                Minidiator.Send(SV.PropertiesSelectShapeAtPosition, closestBlockPosition);
                            }
                        }
                        else
                        {
                            Minidiator.Send(SV.PropertiesResetShapeSelection);
                        }
                    }

                    // Runs for every material, so the work list shows either no selection or the
                    // restored one.
                    Main.SelWlist(SelWork);
                    return;
                }
            }
            // c-clamp
            else if (MouseAction == ma.CClampEdit)
            {
                // C-clamp mode repeats the nesting selection without the blank handling. As in
                // nesting, a right click is ignored while the side-bar visualizer is visible.
                if (Button == 2 && (bool)Minidiator.Send(SV.GetSetSideBarVisulizerVisibility))
                {
                    return;
                }

                World3D.Instance.CalcMousePosition(X, Y, ref mX, ref mY);
                Xcp = mX;
                Ycp = mY;

                // The allowed-area display is hidden only during this hit test, so works beneath
                // it can be hit.
                World3D.Instance.SetAllowedAreaVisibility(false);
                Viewer.HitTest(Mvis, X, Y, out pickedId);
                World3D.Instance.SetAllowedAreaVisibility(true);

                var selWork = World3D.Instance.CheckWIobjekt(Msim, pickedId, ref FNstl, ref TYP);
                SelWork = selWork;

                if (Button == 1 || Button == 2)
                {
                    // The local selWork is what gets selected; the SelWork field holds the same
                    // value in this mode.
                    Main.SelWlist(selWork);
                    if (SelWork > 0)
                    {
                        SelW = GlobalV.Mp.SendWork(selWork);
                        Minidiator.Send(SV.JobDetailsAddWork, SelW);
                        mWX = Convert.ToSingle(SelW.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX));
                        mWY = Convert.ToSingle(SelW.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY));
                        if (mUselLabelMove == 1)
                        {
                            mWX = Convert.ToSingle(SelW.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVX));
                            mWY = Convert.ToSingle(SelW.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVY));
                        }
                        if (mUselLabelMove == 0)
                        {
                            mWnested = 1;
                        }
                    }
                    else
                    {
                        Minidiator.Send(SV.JobDetailsAddWork, null);
                    }
                }
            }

            // SetBar - add bar
            else if (MouseAction == ma.SetBar)
            {
                // A left press adds a bar at the picked point; a right press sends Actions.Reset
                // at that point.
                if (Button == 1)
                {
                    StegUtils.BarAction(mX, mY, (int)Actions.Add, null);
                }
                else if (Button == 2)
                {
                    StegUtils.BarAction(mX, mY, (int)Actions.Reset, null);
                }
            }
            else if (MouseAction == ma.EditSinterBar)
            {
                STLprep_Sintersteg.MouseClickSBE(mX, mY);
            }
            else if (MouseAction == ma.CaviEdit)
            {
                // GetClassindexByID3D minus 1 gives the position in the cavity list, so a result
                // of 0 becomes -1, meaning no entry. Only a hit on a cavity goes to the 3D
                // handler. Every other click sends the button, scene point and TypeGE to the other
                // cavity handler.
                Viewer.HitTest(Mvis, X, Y, out pickedId);
                short TypeGE = World3D.Instance.CheckGEobjekt(Msim, pickedId);
                int NoOfCaviInCaviobjektListe = World3D.Instance.GetClassindexByID3D(Msim, (short)pickedId, 0) - 1;
                if (NoOfCaviInCaviobjektListe != -1 && World3D.Instance.GetTyp(Msim, pickedId) == World3D.Instance.Typ3D.Cavity)
                {
                    Minidiator.Send(SV.STLEditCavitiesCallMouseClickCav3D_ON, NoOfCaviInCaviobjektListe);
                }
                else
                {
                    object[] arguments = { Button, mX, mY, TypeGE };
                    Minidiator.Send(SV.STLEditCavitiesCallMouseClickCav, arguments);
                }
            }
            else if (MouseAction == ma.STLedit)
            {
            }
            else if (MouseAction == ma.DropsEdit)
            {
                object[] arguments = { Button, mX, mY };
                Minidiator.Send(SV.STLEditDropsCallMouseClickDrop, arguments);
            }
            // Bohren
            else if (MouseAction == ma.EditDrill || MouseAction == ma.EditAttachments)
            {
                // The extended hit test stores pickedId, triangleIdx and clickPosition, and
                // CheckWIobjekt sets FNstl. MouseUp sends these to the drill or attachment handler
                // when button 1 is released.
                Viewer.HitTest(Mvis, Msim, X, Y, ref pickedId, ref triangleIdx, ref clickPosition,
                    false, false);
                short _TYP = 0;
                World3D.Instance.CheckWIobjekt(Msim, pickedId, ref FNstl, ref _TYP);
            }
        }

        /// <summary>
        /// Sets the drag bounds. For block materials they are the bounding box of the blank shape
        /// at ReferencePoint minus 1; for other materials there are no bounds. Example: a box from
        /// (0,0) to (40,15) keeps a dragged work position within those coordinates.
        /// </summary>
        private void CalculateDragLimits(Work work)
        {
            var materialShape = Material.GetMaterialShape(Nesting.GetMaterialID());
            if (materialShape != ParameterAddresses.CAMMaterialShape.Block)
            {
                dragMinX = float.MinValue;
                dragMaxX = float.MaxValue;
                dragMinY = float.MinValue;
                dragMaxY = float.MaxValue;
                return;
            }

            var blank = Nesting.GetBlank();
            var blankShapeID = Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint)) - 1;
            BoundingBoxf2D bb = blank.GetShapeBoundingBox(blankShapeID);
            dragMinX = bb.LowerLeft.X;
            dragMinY = bb.LowerLeft.Y;
            dragMaxX = bb.UpperRight.X;
            dragMaxY = bb.UpperRight.Y;
        }

        // only to be used in case of right mouse button up
        public Work GetSelectedWork(float X, float Y)
        {
            // Hit-tests at the point and updates SelWork and the drag anchors as a press would. It
            // returns the hit work, or a new empty Work rather than null when no work is hit.
            var visualizer = Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer;
            var simulator = Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator;

            short TypeGE = 0;

            Work selW = new Work();
            Viewer.HitTest(visualizer, X, Y, out pickedId);
            SelWork = World3D.Instance.CheckWIobjekt(simulator, pickedId, ref FNstl, ref TypeGE);
            if (SelWork > 0)
            {
                selW = GlobalV.Mp.SendWork(SelWork);
                mWX = Convert.ToSingle(selW.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX));
                mWY = Convert.ToSingle(selW.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY));
                if (mUselLabelMove == 1)
                {
                    mWX = Convert.ToSingle(selW.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVX));
                    mWY = Convert.ToSingle(selW.GetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVY));
                }
                if (mUselLabelMove == 0)
                {
                    mWnested = 1;
                }
            }

            return selW;
        }

        /// <summary>
        /// Handles clicks that arrive with a picked id. A right click in view modes opens the
        /// nesting popup. TF edit sends the click to the dead-area check and returns. STL edit
        /// picks again and detects double clicks, and drill mode forwards the id.
        /// </summary>
        public void MouseClick3DnaviOn(int pickedId, float x, float y, int button)
        {
            // This local hides the FNstl field, so CheckWIobjekt below leaves the field that
            // MouseUp uses unchanged.
            string FNstl = null;

            if (button == 2)
            {
                // Only NoMA, Nesting, BlankDetails, BlockWorkflow and CalculationTab open the
                // popup. The method then goes on with the mode checks below.
                if (MouseAction == ma.NoMA || MouseAction == ma.Nesting || MouseAction == ma.BlankDetails || MouseAction == ma.BlockWorkflow || MouseAction == ma.CalculationTab)
                {
                    object[] mousePositionHelper = { x, y };
                    Minidiator.Send(SV.STLEditWorkAlignmentUpdateMousePosition, mousePositionHelper);
                    short SelectedShapeTyp = World3D.Instance.GetTyp(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator, pickedId);
                    object[] parameters = { x, y, SelectedShapeTyp };
                    Minidiator.Send(SV.OpenNsetingRightClickPopupWindow, parameters);
                }
            }

            // TF bearbeiten  TF-Edit
            if (MouseAction == ma.TotflaechenEdit) // fertigstellen-bereich festlegen
            {
                DeadAreas.TF_CheckClick((short)pickedId);
                return;
            }

            else if (MouseAction == ma.STLedit)
            {
                // In STL edit, every layer except the workspace is hidden and the meshes are
                // turned off for a new hit test at the click point. Everything is restored from
                // the saved flags afterwards. The result overwrites the pickedId parameter.
                bool HSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetHolderStatus));
                bool BSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetBlankStatus));
                bool LSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetLayersStatus));
                bool WSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetWorkspaceStatus));

                World3D.Instance.CalcMousePosition(x, y, ref mX, ref mY);
                World3D.Instance.VisSetChange(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                    0, 0, 0, Convert.ToByte(WSt));
                World3D.Instance.SetMeshVisibility(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator, 0);

                Viewer.HitTest(Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer,
                    x, y, out pickedId);

                // Clicking empty space gives the mouse back to camera navigation and closes the
                // properties popup.
                if (pickedId == -1)
                {
                    World3D.Instance.SetMouseControl(Minidiator.Send(SV.MainGetMainVisualizer)
                        as MeldeRix.CNCSimVisualization.SimulatorVisualizer, true);
                    Minidiator.Send(SV.PropertiesClosePopup);
                }

                World3D.Instance.SetMeshVisibility(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator, 1);
                World3D.Instance.VisSetChange(Minidiator.Send(SV.MainGetMainSimulator)
                    as MeldeRix.CNCSim.Simulator, Convert.ToByte(HSt), Convert.ToByte(BSt), Convert.ToByte(LSt), Convert.ToByte(WSt));
                Minidiator.Send(SV.STLEditWorkAlignmentUpdatePickedID, pickedId);

                if (button == 1)
                {
                    object[] mousePositionHelper = { x, y };
                    Minidiator.Send(SV.STLEditWorkAlignmentUpdateMousePosition, mousePositionHelper);

                    // get click timing and determine wether it was a Double-Click or not
                    DateTime now = DateTime.Now;  // Aktuelle Zeit
                    // A left click within 500 ms of the previous one opens the properties popup.
                    // Example: clicks at 0, 300 and 900 ms open it once, at 300. lastClickTime
                    // moves on with every click, so the click at 900 is measured from 300.
                    if ((now - lastClickTime).TotalMilliseconds <= DoubleClickTimeThreshold)
                    {
                        short SelectedShapeTyp = World3D.Instance.GetTyp(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator, pickedId);
                        object[] OpenPopUpWindowParameters = { x, y, SelectedShapeTyp };
                        Minidiator.Send(SV.PropertiesOpenPopUpWindow, OpenPopUpWindowParameters);
                    }
                    lastClickTime = now;
                }
            }

            short _TYP = 0;
            World3D.Instance.CheckWIobjekt(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator, pickedId, ref FNstl, ref _TYP);

            if (MouseAction == ma.EditDrill)
            {
                Minidiator.Send(SV.STLEditDrillingsCallBV_CheckClick, pickedId);    //EditDrill
            }

            // With Allow3DNavi 1, the drill 3D handler also gets the picked object's class index
            // minus 1.
            if (Allow3DNavi == 1)
            {
                if (MouseAction == ma.EditDrill)
                {
                    Minidiator.Send(SV.STLEditDrillingsCallMouseClickDrillings3D_ON,
                        World3D.Instance.GetClassindexByID3D(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator, (short)pickedId, 0) - 1); //EditDrill
                }
            }
        }

        /// <summary>
        /// Calls nest. Each true adds one and each false takes one off, never going below 0, and
        /// MouseMoveEvent ignores moves while the count is above 0. Example: true, true, false
        /// leaves 1, so moves stay blocked until one more false.
        /// </summary>
        public void InhibitMouseActions(bool value)
        {
            if (value)
            {
                inhibitCount++;
            }
            else
            {
                if (inhibitCount > 0)
                {
                    inhibitCount--;
                }
            }
        }

        /// <summary>
        /// Limits value to [min, max] in place; with the default float.MinValue and float.MaxValue
        /// bounds nothing changes. Example: 42 with max 40 becomes 40.
        /// </summary>
        private void Clamp(ref float value, float min, float max)
        {
            if (value < min)
            {
                value = min;
            }
            else if (value > max)
            {
                value = max;
            }
        }

        /// <summary>
        /// True only for a work with a bar whose blank shape (ReferencePoint minus 1) uses the
        /// block-grinding strategy. MouseMoveEvent refuses to drag such works.
        /// </summary>
        private bool IsGrindingBlockWithBar(Work work)
        {
            if (!work.HasBar()) return false;
            var blankShapeID =
                Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint)) - 1;
            var materialID = Nesting.GetMaterialID(blankShapeID);
            var materialIndex = Material.GetMaterialIndex(materialID);
            var strategyType = Material.GetStrategieTyp(materialIndex);
            return strategyType == ParameterAddresses.CAMStrategyType.BlockGrinding;
        }

        /// <summary>
        /// Nesting counter for InhibitMouseActions.
        /// </summary>
        private int inhibitCount = 0;

        // Work Nesting
        public void MouseMoveEvent(short Button, float X, float Y)
        {
            // Blocked moves are dropped completely, including the hover handling.
            if (inhibitCount > 0)
            {
                return;
            }

            Work _SelW = null;
            float[,] TM = null;
            byte dragRotate = 0;

            // just move cursor
            if (Button == 0)
            {
                // With no button held, only STL edit does anything. A hover hit test, with other
                // layers and the meshes hidden as in a click, decides whether the camera keeps the
                // mouse.
                if (MouseAction == ma.STLedit)
                {
                    bool HSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetHolderStatus));
                    bool BSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetBlankStatus));
                    bool LSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetLayersStatus));
                    bool WSt = Convert.ToBoolean(Minidiator.Send(SV.PropertiesGetWorkspaceStatus));

                    World3D.Instance.VisSetChange(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                        0, 0, 0, Convert.ToByte(WSt));
                    World3D.Instance.SetMeshVisibility(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator, 0);

                    Viewer.HitTest(
                        Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer,
                        X, Y, out pickedId);

                    World3D.Instance.SetMeshVisibility(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator, 1);
                    World3D.Instance.VisSetChange(Minidiator.Send(SV.MainGetMainSimulator)
                        as MeldeRix.CNCSim.Simulator, Convert.ToByte(HSt), Convert.ToByte(BSt), Convert.ToByte(LSt), Convert.ToByte(WSt));
                    short SelectedTyp = World3D.Instance.GetTyp(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator, pickedId);
                    // Over a graphic element or segment, camera navigation lets go of the mouse
                    // when Allow3DNavi is 1. Elsewhere it takes the mouse back when Allow3DNavi is
                    // 0.
                    if (SelectedTyp == World3D.Instance.Typ3D.GraficElement || SelectedTyp == World3D.Instance.Typ3D.GraficSegment)
                    {
                        if (Allow3DNavi == 1)
                        {
                            World3D.Instance.SetMouseControl(Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, false);
                        }
                    }
                    else if (Allow3DNavi == 0)
                    {
                        World3D.Instance.SetMouseControl(Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, true);
                    }
                }
                return;
            }



            // SetBar
            if (MouseAction == ma.SetBar && Button == 1)
            {
                // SetBar with button 1 and CaviEdit prefer the surface point under the cursor and
                // fall back to CalcMousePosition. All other modes use CalcMousePosition only,
                // which matches the nesting anchor set in MouseDownEvent.
                Vectorf ret = (Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer).PickAtPosition((int)X, (int)Y);
                if (ret != null)
                {
                    mX = ret.X;
                    mY = ret.Y;
                }
                else
                {
                    World3D.Instance.CalcMousePosition(X, Y, ref mX, ref mY);
                }
            }

            else if (MouseAction == ma.CaviEdit)
            {
                Vectorf ret = (Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer).PickAtPosition((int)X, (int)Y);
                if (ret != null)
                {
                    mX = ret.X;
                    mY = ret.Y;
                }
                else
                {
                    World3D.Instance.CalcMousePosition(X, Y, ref mX, ref mY);
                }
            }
            else
            {
                World3D.Instance.CalcMousePosition(X, Y, ref mX, ref mY);
            }

            // Only nesting-style work moves need a selection, so only they return early when
            // nothing is selected.
            if (SelWork == 0 && (MouseAction == ma.Nesting || MouseAction == ma.CClampEdit)) return;

            if (SelWork > 0)
            {
                _SelW = GlobalV.Mp.SendWork(SelWork);
            }

            // nesting: move to work
            if (MouseAction != ma.NoMA)
            {
                // A work is dragged when it is in nesting with Nest_MMill 1 and no MinCClampPointX
                // that parses, or whenever the mode is CClampEdit.
                if ((Convert.ToDouble(_SelW?.GetParameter(ParameterAddresses.WorkConstants.Nest_MMill)) == 1 &&
                     MouseAction == ma.Nesting

                     && (!float.TryParse(_SelW.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out _))
                     )

                    || MouseAction == ma.CClampEdit
                    )
                {
                    if (mUselLabelMove == 0)
                    {
                        // Drag is refused for these material IDs, for Caldefen disks, for works
                        // with a double bar, and for block-grinding works that carry a bar. The
                        // user-label branch below is not affected by these checks.
                        if (Nesting.GetMaterialID() == 23 || (Nesting.GetMaterialID() >= 338 && Nesting.GetMaterialID() <= 341))
                        {
                            return;
                        }

                        if (Caldefen.IsCaldefenDisk(0) == 1)
                        {
                            return;
                        }

                        if (_SelW.WHasDoubleBar() == 1)
                        {
                            return;
                        }

                        if (IsGrindingBlockWithBar(_SelW))
                        {
                            return;
                        }

                        // Without rotation permission, the cursor point is passed by ref to
                        // AutoPos.autoPos with the work's Nest_Windex, and the transform runs with
                        // dragRotate 0.
                        if (Material.MaterialAllowRotation(Convert.ToInt16(Nesting.GetBlankID())) == 0)
                        {
                            AutoPos.autoPos(Convert.ToInt16(_SelW.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), ref mX, ref mY, 0, 0, null);
                            dragRotate = 0;
                        }
                        else
                        {
                            // New position = anchor translation + mouse offset since the press,
                            // clamped to the drag bounds. Example: mWX 10, Xcp 5 and mX 7 give 12;
                            // with dragMaxX 11 the work is set to 11.
                            float x = mX - Xcp + mWX;
                            float y = mY - Ycp + mWY;

                            Clamp(ref x, dragMinX, dragMaxX);
                            Clamp(ref y, dragMinY, dragMaxY);

                            _SelW.SetPosition(x, y);
                            dragRotate = 1;
                        }

                        // Marks the work as moved, so MouseUp refreshes collisions.
                        mWnested = 1;
                    }
                    else
                    {
                        // A user label uses the same offset formula but has no bounds.
                        _SelW.SetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVX, mX - Xcp + mWX);
                        _SelW.SetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVY, mY - Ycp + mWY);
                    }

                    // The transform runs after both the work branch and the label branch, so the
                    // scene shows the new parameters.
                    _SelW.SendTransMatrix(ref TM);
                    World3D.Instance.TransformWork(Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator,
                        ref _SelW, TM, dragRotate, 0, 0, 0);
                }
                else if (MouseAction == ma.EditSinterBar)
                {
                    STLprep_Sintersteg.MouseMoveSBE(mX, mY);
                }
                else if (MouseAction == ma.STLedit)
                {
                    if (Button == 1)
                    {
                        object[] arguments = { X, Y };
                        // STL edit forwards the raw screen coordinates, not the scene point, and
                        // only while button 1 is held.
                        Minidiator.Send(SV.STLEditWorkAlignmentCallMouseMove, arguments);
                    }
                }
                else if (MouseAction == ma.CaviEdit)
                {
                    object[] arguments = { Button, mX, mY };
                    Minidiator.Send(SV.STLEditCavitiesCallMouseMoveCav, arguments);
                }
                else if (MouseAction == ma.SetBar && Button == 1)
                {
                    // Bar edit refreshes pickedId before it edits the bar at the new scene point.
                    Viewer.HitTest(Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer,
                        X, Y, out pickedId);
                    StegUtils.BarAction(mX, mY, (int)Actions.Edit, null);
                }
                else if (MouseAction == ma.DropsEdit)
                {
                    object[] arguments = { Button, mX, mY };
                    Minidiator.Send(SV.STLEditDropsCallMouseMoveDrop, arguments);
                }
            }
        }

        /// <summary>
        /// Ends a press. It sends the release to the active mode, refreshes collisions where works
        /// moved, clears the press state and later returns the view to the lower refresh rate.
        /// </summary>
        public void MouseUp(short Button, float x, float y)
        {
            x = (float)Math.Ceiling(x);
            y = (float)Math.Ceiling(y);

            if (MouseAction == ma.Nesting)
            {
                if (Button == 2)
                {
                    // A right-button release in nesting refreshes the collisions of works 1 to
                    // CountWorks, even when nothing was dragged.
                    var max = GlobalV.Mp.CountWorks();
                    for (short i = 1; i <= max; i++)
                    {
                        World3D.Instance.collisionGrid.RefreshWorkCollisions(i);
                    }
                }
            }
            else if (MouseAction == ma.SetBar)
            {
                if (Button == 1)
                {
                    // Releasing button 1 in SetBar snaps the bar; the coordinates passed are 0, 0.
                    StegUtils.BarAction(0, 0, (int)Actions.Snap, null);
                }
            }
            else if (MouseAction == ma.EditSinterBar)
            {
                STLprep_Sintersteg.MouseUpSBE();
            }
            else if (MouseAction == ma.CaviEdit)
            {
                Minidiator.Send(SV.STLEditCavitiesCallMouseUpCav, Button);
            }
            else if (MouseAction == ma.DropsEdit)
            {
                Minidiator.Send(SV.STLEditDropsCallMouseUpDrop, Button);
            }
            else if (MouseAction == ma.EditDrill)
            {
                if (Button == 1)
                {
                    Minidiator.Send(SV.MainGetMainSimulator);
                    Minidiator.Send(SV.MainGetMainVisualizer);
                    // Sends the file name, triangle index and hit point that the press stored in
                    // this mode.
                    object[] arguments = { FNstl, triangleIdx, clickPosition };
                    Minidiator.Send(SV.STLEditDrillingsCallMouseClickBohr, arguments);
                }
            }
            else if (MouseAction == ma.EditAttachments)
            {
                if (Button == 1)
                {
                    // Attachments get the picked id where the drill handler gets the hit point.
                    object[] arguments = { FNstl, triangleIdx, pickedId };
                    Minidiator.Send(SV.STLEditAttachmentsCallMouseClickGeschiebe, arguments);
                }
            }
            else if (MouseAction == ma.STLedit)
            {
                if (Button == 1)
                {
                    Minidiator.Send(SV.STLEditWorkAlignmentCallMouseUp);
                }
            }

            // Runs in any mode that set mWnested at the press or during a drag, after that mode's
            // own release handling.
            if (mWnested == 1)
            {
                var max = GlobalV.Mp.CountWorks();
                for (short i = 1; i <= max; i++)
                {
                    World3D.Instance.collisionGrid.RefreshWorkCollisions(i);
                }
            }

            // Cleared after the refresh, so the next press starts with no pending refresh and no
            // held button.
            mWnested = 0;
            // After this, a continuation that runs 100000 ticks (10 ms) later sets the main view's
            // refresh interval to 2000000 ticks (200 ms).
            mMBP = 0;

            // Slow down refresh rate to reduce CPU load
            Task.Delay(TimeSpan.FromTicks(100000L)).ContinueWith(t =>
            {
                (Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer)
                    .RefreshTimerInterval = new TimeSpan(2000000L);
            });
        }

        /// <summary>
        /// Finds the front-most object of one of the given 3D types at a screen point. Each hit of
        /// another type is hidden and the test repeated until a match is found or nothing is hit.
        /// Returns the matching id, or -1 when no match lies under the cursor or no types were
        /// given.
        /// </summary>
        private int FindObjectAtMousePosition(float x, float y, params short[] targetTypes)
        {
            // if the target shape should not be found by clicking
            if (targetTypes.Length == 0)
            {
                return -1;
            }

            var MeldeRixSim = Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator;
            var MeldeRixVis = Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer;
            int pickedId;
            var hiddenIds = new List<int>();
            bool found = false;

            do
            {
                Viewer.HitTest(MeldeRixVis, x, y, out pickedId);
                if (pickedId != -1)
                {
                    var TYP = World3D.Instance.GetObjectList(MeldeRixSim, pickedId).Typ;
                    found = targetTypes.Contains(TYP);
                    if (!found)
                    {
                        World3D.Instance.Set3DobVisible(MeldeRixSim, Convert.ToInt16(pickedId), 0, false);
                        hiddenIds.Add(pickedId);
                    }
                }
            } while (pickedId != -1 && !found);

            // Every object hidden during the search is set visible again, whether or not a match
            // was found.
            foreach (var hiddenId in hiddenIds)
            {
                World3D.Instance.Set3DobVisible(MeldeRixSim, Convert.ToInt16(hiddenId), 1, false);
            }

            return pickedId;
        }

        /// <summary>
        /// Returns the dead-area file name of the object under the point, and overwrites the
        /// pickedId field on the way.
        /// </summary>
        public string GetSelectedDeadFileName(float X, float Y)
        {
            MeldeRix.CNCSim.Simulator sim = Minidiator.Send(SV.MainGetMainSimulator) as MeldeRix.CNCSim.Simulator;
            MeldeRix.CNCSimVisualization.SimulatorVisualizer visu = Minidiator.Send(SV.MainGetMainVisualizer) as MeldeRix.CNCSimVisualization.SimulatorVisualizer;
            Viewer.HitTest(visu, X, Y, out pickedId);

            return World3D.Instance.GetDeadAreaFileName(sim, pickedId);
        }

        /// <summary>
        /// Picks the reference point nearest to the scene point and converts it into a block
        /// position; X differences are divided by 4 first. Example: from (0,0), a point at (8,1)
        /// scores sqrt(4+1) ≈ 2.24 and beats (0,3), which scores 3. Points at (0,0,0) are skipped;
        /// if none remain, a new P3D is converted.
        /// </summary>
        private short GetClosestBlockPosition(in P3D[] referencePoints, float x, float y)
        {
            var deviceRatio = 4.0;
            P3D foundPosition = new P3D();
            double closestDistance = float.MaxValue;

            foreach (var position in referencePoints)
            {
                if (position.X != 0 || position.Y != 0 || position.Z != 0)
                {
                    var XDistanceSquared = Math.Pow((x - position.X) / deviceRatio, 2.0);
                    var YDistanceSquared = Math.Pow((y - position.Y), 2.0);
                    var currentDistance = Math.Pow(XDistanceSquared + YDistanceSquared, 0.5);

                    if (currentDistance < closestDistance)
                    {
                        closestDistance = (float)currentDistance;
                        foundPosition = position;
                    }
                }
            }

            var engineType = EngineSets.GetEngineTyp();
            var materialID = Nesting.GetMaterialID();

            // The engine type and the nesting material also decide which block position the point
            // maps to.
            return Material.GetBlockPositionForReferencePoint(foundPosition, engineType, materialID);
        }
        #endregion MouseActionMethods
    }
}
