/*
 * Runs a two-step clamp-area edit for one work: step 1 re-cuts the blank around the other works
 * and lets the part be placed, step 2 checks that placement, builds an open area for a machining
 * direction and trims the sinter bar, and step 0 copies the resulting meshes into the work and
 * blank folders and locks the work. Requests come from the view through commands and from
 * elsewhere through Minidiator messages registered in the constructor. SetCWF is the step state
 * machine; it stores the step in CWF and mirrors it into CurrentlySelectedIndex, which drives the
 * two panel visibilities. CheckMeshPositioning fills workSpaceCurve, GenerateOpenArea reads it and
 * publishes Nesting.minPoint and Nesting.maxPoint, and TrimSinterBar needs those points, so they
 * run in that order. W must be set by LoadWork or OnEditFromAutoNesting before any step runs.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using MeldeRix;
using MeshToolkit;
using MeldeRix.CNCSim;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Unclassified.TxLib;
using Point2d = MeldeRix.Point2d<float>;
using System.Linq;

namespace DentalCAM.ViewModels
{
    public class CClampViewModel : ViewModelBase
    {
        /// <summary>
        /// Current step: 1 uses the CClampEdit mouse mode, 2 the control-point mode, and 0 finishes
        /// the edit. It starts at 0, so the first SetCWF(1) from LoadWork counts as a one-step
        /// advance and is accepted.
        /// </summary>
        private byte CWF;
        /// <summary>
        /// Work being edited. SetCWF, GenerateOpenArea, TrimSinterBar and OnCClampEditUpdate all
        /// dereference it.
        /// </summary>
        private Work W = null;
        /// <summary>
        /// Gate read by SetCWF. Requesting step 1 resets it to zero. While it is zero, requests
        /// beyond step 2 are clamped to 2 and a request to stay at step 0 is refused.
        /// </summary>
        private byte EVok;
        /// <summary>
        /// Work-space outline in blank coordinates. CheckMeshPositioning rebuilds it, TrimSinterBar
        /// updates it through Nesting.UpdateWorkSpaceCurve, and GenerateOpenArea intersects against
        /// it.
        /// </summary>
        private Polyline2df workSpaceCurve;

        /// <summary>
        /// After every SetCWF call that gets past the entry checks, this equals CWF - 1, so 0 and 1
        /// select the panels and -1 marks step 0; OnCClampEditUpdate refuses to run unless it is
        /// -1.
        /// </summary>
        private int _currentlySelectedIndex;
        private int _currentlySelectedMachiningDirection;
        /// <summary>
        /// Entry 0 backs FirstPanelVisibility and entry 1 backs SecondPanelVisibility; both
        /// properties index into it, so it must be allocated before they are read.
        /// </summary>
        private Visibility[] _panelVisibilities;

        /// <summary>
        /// Set false by LoadWork and true by cancel or a successful update; other view models read
        /// and write it through the CClampGetIsConfirmed and CClampSetIsConfirmed messages.
        /// </summary>
        public bool IsCClampConfirmed { get; set; }
        public int CurrentlySelectedIndex
        {
            get { return _currentlySelectedIndex; }
            set
            {
                // The value is stored before TogglePanelVisibilities runs, because that method
                // reads the backing field and not the property.
                _currentlySelectedIndex = value;
                TogglePanelVisibilities();
                OnPropertyChanged(nameof(CurrentlySelectedIndex));
            }
        }
        public int CurrentlySelectedMachiningDirection
        {
            get { return _currentlySelectedMachiningDirection; }
            set
            {
                _currentlySelectedMachiningDirection = value;
                OnPropertyChanged(nameof(CurrentlySelectedMachiningDirection));
            }
        }

        public Visibility FirstPanelVisibility
        {
            get { return _panelVisibilities[0]; }
            set
            {
                _panelVisibilities[0] = value;
                OnPropertyChanged(nameof(FirstPanelVisibility));
            }
        }

        public Visibility SecondPanelVisibility
        {
            get { return _panelVisibilities[1]; }
            set
            {
                _panelVisibilities[1] = value;
                OnPropertyChanged(nameof(SecondPanelVisibility));
            }
        }

        public DelegateCommand ChangePanelButtonPressedCommand { get; private set; }
        public DelegateCommand MachiningDirectionSelectionChangedCommand { get; private set; }
        public DelegateCommand CancelEditCClampButtonPressedCommand { get; private set; }

        /// <summary>
        /// Wires the Minidiator messages and commands to the methods below. Message handlers cast
        /// their parameter directly, so a sender must pass a Work, or an object array of two values
        /// for CClampEditCallUpdateBlank.
        /// </summary>
        public CClampViewModel()
        {
            Minidiator.Register("CClampEditCallLoadWork", parameter => LoadWork((Work)parameter));
            Minidiator.Register("CClampEditUpdate", parameter => OnCClampEditUpdate());
            Minidiator.Register("CClampEditCancel", parameter => OnCClampEditCancel());
            Minidiator.Register("CClampEditFromAutoNesting", parameter => OnEditFromAutoNesting((Work)parameter));
            Minidiator.Register("CClampGetIsConfirmed", parameter => IsCClampConfirmed);
            Minidiator.Register("CClampSetIsConfirmed", parameter => { IsCClampConfirmed = Convert.ToBoolean(parameter); });
            // Element 0 is the work index and element 1 the cutOutSelectedWork flag, both
            // converted before UpdateBlank runs.
            Minidiator.Register("CClampEditCallUpdateBlank", parameter => { object[] objMap = (object[])parameter; UpdateBlank(Convert.ToInt32(objMap[0]), Convert.ToBoolean(objMap[1])); });
            // The command parameter becomes the requested step; Convert.ToInt16 throws when the
            // value does not fit in a short.
            ChangePanelButtonPressedCommand = new DelegateCommand(param => SetCWF(Convert.ToInt16(param)), null);
            MachiningDirectionSelectionChangedCommand = new DelegateCommand(param => OnMachiningDirectionSelectionChanged(), null);
            CancelEditCClampButtonPressedCommand = new DelegateCommand(param => OnCClampEditCancel(), null);

            // Starts with the first panel shown, matching CurrentlySelectedIndex 0.
            _panelVisibilities = new Visibility[] { Visibility.Visible, Visibility.Collapsed };
        }

        /// <summary>
        /// Moves from step CWF to step Index when allowed, then runs that step's setup. Allowed
        /// moves are forward by one, staying put, back by one to a nonzero step, and the jumps 2→0
        /// and 0→2. Examples: CWF 1, Index 2 is accepted and selects tab 1; CWF 2, Index 0 is
        /// accepted, sets CurrentlySelectedIndex to -1 and finalises; CWF 1, Index 0 is refused and
        /// the tab snaps back to 0.
        /// </summary>
        public void SetCWF(short Index)
        {
            string errorMessage = "";
            try
            {
                // The finally block clears this flag on every exit, including the early returns
                // below and the exception path.
                Minidiator.Send("SetIsWindowLoading", true);

                // Reset EVok when in first Step
                if (Index == 1)
                {
                    EVok = 0;
                }

                // Forward-by-one or stay. Because CWF is a byte, Index == CWF + 1 can never hold
                // for Index 0, so Index 0 only lands here when CWF is already 0.
                if (Index == CWF + 1 || Index == CWF)
                {
                    // With the gate at zero, a jump past step 2 is clamped to step 2 after a
                    // message is shown, and processing continues with that step.
                    if (Index > 2 && EVok == 0)
                    {
                        CurrentlySelectedIndex = CWF - 1;
                        Index = 2;
                        MessageWindowLogic.OpenDialog(Language.GEx(654).ToString(), (Int16)1, ref errorMessage, true, "");
                    }
                    // Staying at step 0 with the gate at zero is refused; the tab selection is
                    // reset to the current step before the dialog.
                    if (Index == 0 && EVok == 0)
                    {
                        CurrentlySelectedIndex = CWF - 1;
                        errorMessage = "";
                        MessageWindowLogic.OpenDialog(Language.GEx(654).ToString(), (Int16)1, ref errorMessage, true, "");
                        return;
                    }
                }
                else if (Index != CWF - 1 || Index == 0)
                {
                    // Moves that are neither forward nor back by one reach this check, and only
                    // the 2→0 and 0→2 jumps get through it; everything else is refused here.
                    if (!(CWF == 2 && Index == 0) && !(CWF == 0 && Index == 2))
                    {
                        // Writing CWF - 1 back snaps the tab control to the step still in force,
                        // since the view may already show the requested tab.
                        CurrentlySelectedIndex = CWF - 1;
                        errorMessage = "";
                        MessageWindowLogic.OpenDialog(Language.GEx(654).ToString(), (Int16)1, ref errorMessage, true, "");
                        return;
                    }
                }

                // From here the step is committed; the tab index is kept at CWF - 1 so
                // OnCClampEditUpdate can tell step 0 by the value -1.
                CWF = (byte)Index;
                CurrentlySelectedIndex = CWF - 1;

                // Step 1 prepares free placement: the blank is re-cut, the work-space mesh is
                // reloaded, and every earlier clamp result for W is discarded.
                if (CWF == 1)
                {
                    World3D.Instance.SetAllowedAreaVisibility(true);
                    Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.CClampEdit);

                    // Passing false leaves the selected work out of the boolean cut, so the blank
                    // shows only the areas claimed by the other works.
                    UpdateBlank(Mousecontrol.Instance.SelWork, false);

                    // Reloads the work-space mesh from WS.stl under the selected work; the
                    // returned id is needed to apply W's transform to it.
                    Int16 id = World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator") as Simulator, Nesting.GetWFolname(W)?.ToString() + "WS.stl", World3D.Instance.Typ3D.WorkSpace, Nesting.GetBlank().GetShape(0), Mousecontrol.Instance.SelWork, 0, 1);
                    float[,] TransMatrix = null;
                    W.SendTransMatrix(ref TransMatrix, 0, 0, false);
                    Viewer.SetTransformation(Minidiator.Send("MainGetMainSimulator") as Simulator, id, TransMatrix);

                    // Reapplies the blank alignment from W's stored nest rotations and Z
                    // translation.
                    Wimport.SetWorkBlankAlignment(ref W, Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationX)), Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationY)), Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ)));


                    // Clearing MinCClampPointX makes UpdateBlank skip W's collision-check mesh on
                    // later cuts, because it only uses works whose value parses as a float.
                    W.SetParameter(ParameterAddresses.WorkConstants.MinCClampPointX, null, true);

                    //reset collision ececk file + active collision grid
                    if (File.Exists(Nesting.GetWFolname(W)?.ToString() + "\\blank_collcheck_closed.stl"))
                    {
                        File.Delete(Nesting.GetWFolname(W)?.ToString() + "\\blank_collcheck_closed.stl");
                    }
                    // Collision points are rebuilt only after the collision-check file is gone, so
                    // the grid no longer reflects the old open area.
                    World3D.Instance.collisionGrid.RefreshWorkColPoints(ref W, null, null);
                    World3D.Instance.collisionGrid.RefreshWorkCollisions(Mousecontrol.Instance.SelWork);
                    // Lock.stl is written by OnCClampEditUpdate when it locks the work; deleting
                    // it here and clearing IsLocked reopens the work for editing.
                    if (File.Exists(Nesting.GetWFolname(W)?.ToString() + "\\" + "Lock.stl"))
                    {
                        File.Delete(Nesting.GetWFolname(W)?.ToString() + "\\" + "Lock.stl");
                        W.IsLocked = false;
                    }

                }
                else if (CWF == 2)
                {
                    World3D.Instance.SetAllowedAreaVisibility(false);
                    // On failure CheckMeshPositioning has already shown a message and returned to
                    // step 1, so this step stops without setting up the control-point mode.
                    if (!CheckMeshPositioning()) return;
                    Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.CClampControlPointsEdit);

                    // Each entry into step 2 resets the machining direction to 0 and builds its
                    // open area, which also sets Nesting.minPoint and Nesting.maxPoint for
                    // TrimSinterBar.
                    CurrentlySelectedMachiningDirection = 0;
                    GenerateOpenArea(CurrentlySelectedMachiningDirection);

                    // Trim the sinterbar to match the right length
                    int result = TrimSinterBar();
                    // TrimSinterBar returns 1 only after rewriting workSpaceCurve, so the open
                    // area must be rebuilt against the new outline.
                    if (result != -1)
                    {
                        //Regenerate Open Area when Sinterbar is trimmed
                        GenerateOpenArea(CurrentlySelectedMachiningDirection);
                    }

                    // Looks up the existing work-space object and reapplies W's transform, since
                    // the steps above can replace its mesh.
                    int ID3D = World3D.Instance.SendID3D(Minidiator.Send("MainGetMainSimulator") as Simulator, World3D.Instance.Typ3D.WorkSpace, Mousecontrol.Instance.SelWork);

                    float[,] TransMatrix = null;
                    W.SendTransMatrix(ref TransMatrix, 0, 0, false);
                    Viewer.SetTransformation(Minidiator.Send("MainGetMainSimulator") as Simulator, ID3D, TransMatrix);
                }
                else if (CWF == 0)
                {
                    //work done!
                    OnCClampEditUpdate();
                }
            }
            catch (Exception e)
            {
                // Any exception is shown to the user. The finally block still clears the loading
                // state.
                ExceptionHandler.ShowException(e);
                return;
            }
            finally
            {
                // Runs after the catch block's return as well, so the loading indicator is always
                // cleared.
                Minidiator.Send("SetIsWindowLoading", false);
            }
        }

        /// <summary>
        /// Entry point for a clamp edit: shows the allowed area and the blank objects, makes sure
        /// the Edit folder exists, then starts step 1.
        /// </summary>
        public void LoadWork(Work cW)
        {
            World3D.Instance.SetAllowedAreaVisibility(true);
            World3D.Instance.Set3DobVisibleTyp(Minidiator.Send("MainGetMainSimulator") as Simulator, World3D.Instance.Typ3D.Blank, 1);
            World3D.Instance.Set3DobVisibleTyp(Minidiator.Send("MainGetMainSimulator") as Simulator, World3D.Instance.Typ3D.WorkSpaceSBhole, 1);

            // OnCClampEditUpdate and OnEditFromAutoNesting copy their result meshes out of this
            // folder.
            if (!Directory.Exists(ApplicationInfo.UserDataPath + "\\Edit")) { Directory.CreateDirectory(ApplicationInfo.UserDataPath + "\\Edit"); }

            // W must be set before SetCWF(1), which reads it throughout the step 1 setup.
            W = cW;
            SetCWF(1);
            // Reset after SetCWF returns, so a fresh edit always starts unconfirmed.
            IsCClampConfirmed = false;
        }

        /// <summary>
        /// Do actions when "Cancel Cclamp" button is pressed
        /// </summary>
        private void OnCClampEditCancel()
        {
            string errorMessage = "";
            // The rollback runs only when the dialog returns 1; any other result leaves the edit
            // untouched.
            if (MessageWindowLogic.OpenDialog(Tx.T("Dialog.Discard all changes"), (Int16)1, ref errorMessage, true, "") == 1)
            {
                IsCClampConfirmed = true;

                //reset mesh of workspace
                Simulator simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
                // The current work-space object is removed and reloaded from WS.stl, which drops
                // any mesh changes made during the edit.
                int id = World3D.Instance.SendID3D(simulator, World3D.Instance.Typ3D.WorkSpace, Mousecontrol.Instance.SelWork);
                World3D.Instance.SendID3D(simulator, World3D.Instance.Typ3D.Blank, 0);
                World3D.Instance.Remove3DID(simulator, (Int16)id);

                World3D.Instance.Add3Delement(simulator, Nesting.GetWFolname(W)?.ToString() + "WS.stl", World3D.Instance.Typ3D.WorkSpace, Nesting.GetBlank().GetShape(0), Mousecontrol.Instance.SelWork, 0, 1);
                // The return value counts boolean cuts; zero means no other work cut the blank or
                // the cut failed, and then CutBlank.stl is removed below.
                int diameter = UpdateBlank(Mousecontrol.Instance.SelWork, false);

                //delete old expand check and file
                if (File.Exists(Nesting.GetWFolname(W)?.ToString() + "\\blank_collcheck_closed.stl"))
                {
                    File.Delete(Nesting.GetWFolname(W)?.ToString() + "\\blank_collcheck_closed.stl");
                }
                if (diameter == 0 && File.Exists(Nesting.GetFolderName() + "\\CutBlank.stl"))
                {
                    File.Delete(Nesting.GetFolderName() + "\\CutBlank.stl");
                }
                // All four clamp extremes are cleared, so UpdateBlank no longer treats W as having
                // a clamp area to cut out.
                W.SetParameter(ParameterAddresses.WorkConstants.MinCClampPointX, null, true);
                W.SetParameter(ParameterAddresses.WorkConstants.MinCClampPointY, null, true);
                W.SetParameter(ParameterAddresses.WorkConstants.MaxCClampPointX, null, true);
                W.SetParameter(ParameterAddresses.WorkConstants.MaxCClampPointY, null, true);
                // Cleared so a later TrimSinterBar call stops at its null check until
                // GenerateOpenArea publishes new points.
                Nesting.minPoint = null;
                Nesting.maxPoint = null;
                World3D.Instance.collisionGrid.RefreshWorkColPoints(ref W, null, null);
                // Works are addressed by 1-based index up to CountWorks, and every work's
                // collisions are refreshed because the blank they sit in changed.
                for (short i = 1; i <= GlobalV.Mp.CountWorks(); i++) { World3D.Instance.collisionGrid.RefreshWorkCollisions(i); }

                //call revert method in sinterbar when working on one
                Minidiator.Send("STLEditResetEdit");
                // Saved bar state is discarded together with the rest of the edit.
                if (W.savedBars != null && W.savedBars.Count != 0)
                {
                    W.savedBars = null;
                }

                // reset bool for properties if our canceled controlpoint edit expanded the work area
                Minidiator.Send("STLEditIsEditCClampExpandedReset");

                if (Convert.ToBoolean(GlobalV.S[(int)ParameterAddresses.HK.Set.AutomaticPinningEnabled].GetVal()))
                {
                    // The false flag is what separates this call from the one in
                    // OnCClampEditUpdate, which passes true.
                    Tuple<short, bool> WorkNo = new Tuple<short, bool>(GlobalV.Mp.GetWorkIndex(W), false);
                    Minidiator.Send("PropertiesCallAutomaticPinning", WorkNo);
                }
            }
        }

        /// <summary>
        /// Rebuilds workSpaceCurve and decides whether the placed part overlaps the allowed
        /// positioning area. The mouse outline counts as placed if any of its edges crosses an edge
        /// of that area, or if the segment from the origin to its first point does. Returns false,
        /// after a message and a return to step 1, when neither happens.
        /// </summary>
        private bool CheckMeshPositioning()
        {
            Point2d examinationPoint;
            List<Point2d> examinationPoints = new List<Point2d>();
            bool doIntersect = false;
            bool isIntersection = false;
            Int16 IDgel = Nesting.GetMaterialID(-1, true);
            List<PathSets> Extra = new List<PathSets>();
            // Path 1 is read with 1-based indices, so the array has one extra slot; slot 0 is
            // never filled and the loops below start at 1.
            PathSets[] PS = new PathSets[W.NumPathElements(1) + 1];
            float Zz = 0; Byte cc = 0; float Xx = 0; float Yy = 0;

            //picking up positioned pathsets into PathSets[]
            for (int i = 0; i < W.NumPathElements(2); i++)
            {
                // Only group-2 points whose flag equals 2 become work-space outline points.
                W.SendPathPoint(2, i + 1, ref Xx, ref Yy, ref Zz, ref cc);
                if (cc == 2) Extra.Add(new PathSets { Xm = Xx, Ym = Yy });
            }

            // Start mousepoints
            Zz = 0; cc = 0; Xx = 0; Yy = 0;
            // Every path-1 point is taken as a mouse point, with no filter on its flag.
            for (int i = 1; i <= W.NumPathElements(1); i++)
            {
                W.SendPathPoint(1, i, ref Xx, ref Yy, ref Zz, ref cc);
                PS[i].Xm = Xx; PS[i].Ym = Yy;
            }

            //generate polylines from pathsets
            workSpaceCurve = new Polyline2df();
            Polyline2df points = new Polyline2df();
            Polyline2df allowedPositioningAreaCurve = Nesting.GetAllowedPositioningAreaCurve();

            //Transform to meshcoordinatesystem
            World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as Simulator, 0, IDgel, true);
            float[,] TransMatrix = new float[4, 4];
            // The transform is read while the blank is shifted, and the shift is undone right
            // after, so the matrix matches blank mesh coordinates.
            W.SendTransMatrix(ref TransMatrix, 0, 1, false);
            float[] TransMatrix1d = new float[16]; // array 1D
            // Copies the 4x4 array into 16 floats with the first index varying slowest, so element
            // [1,2] lands at position 6.
            var m = 0;
            for (var col = 0; col < 4; col++)
                for (var row = 0; row < 4; row++)
                    TransMatrix1d[m++] = TransMatrix[col, row];
            var mwTransformationMatrix = new MeldeRix.TransformationMatrixManaged(TransMatrix1d);
            World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as Simulator, 1, IDgel, true);

            //transform workspace curve
            for (var i = 0; i < Extra.Count; i++)
            {
                // Each outline point is mapped through the work transform and only X and Y are
                // kept for the 2D curve.
                var workpiecePoint = new Vectorf(Extra[i].Xm, Extra[i].Ym, Extra[i].Zmiddle).TransformedPoint(mwTransformationMatrix);
                Extra[i] = new PathSets
                {
                    Xm = workpiecePoint.X,
                    Ym = workpiecePoint.Y,
                    Zmiddle = workpiecePoint.Z
                };
                workSpaceCurve.AddPoint(new Point2d(Extra[i].Xm, Extra[i].Ym));
            }
            //transform mousecoordinates
            for (var i = 1; i < PS.Length; i++)
            {
                var workpiecePoint = new Vectorf(PS[i].Xm, PS[i].Ym, PS[i].Zmiddle).TransformedPoint(mwTransformationMatrix);
                PS[i].Xm = workpiecePoint.X;
                PS[i].Ym = workpiecePoint.Y;
                PS[i].Zmiddle = workpiecePoint.Z;
                points.AddPoint(new Point2d(PS[i].Xm, PS[i].Ym));
            }

            // find intersections between the mouse curve and the allowed positioning curve of the blank. 
            List<Point2d> examinationPoints2 = points.GetPoints();
            List<Point2d> blankPoints = allowedPositioningAreaCurve.GetPoints();
            Point2d point1 = new Point2d(0, 0);
            // Needs at least one mouse point; the segment from point1 (the origin) to this first
            // point is the fallback test.
            Point2d point2 = examinationPoints2[0];
            bool isInBlankCurve = false;
            // Each pair of edges is tested, and the modulo closes both polygons by joining the
            // last point back to the first.
            for (int j = 0; j < blankPoints.Count; j++)
            {
                Point2d point3 = blankPoints[j];
                Point2d point4 = blankPoints[(j + 1) % blankPoints.Count];
                for (int i = 0; i < examinationPoints2.Count; i++)
                {
                    Point2d point5 = examinationPoints2[i];
                    Point2d point6 = examinationPoints2[(i + 1) % examinationPoints2.Count];
                    // A returned point is collected only when isIntersection is true.
                    Nesting.FindIntersection(point3, point4, point5, point6, out doIntersect, out isIntersection, out examinationPoint);
                    if (isIntersection)
                    {
                        examinationPoints.Add(examinationPoint);
                    }
                    // The origin-segment test stops running once it has succeeded, since one hit
                    // is enough.
                    if (!isInBlankCurve)
                    {
                        Nesting.FindIntersection(point3, point4, point1, point2, out doIntersect, out isIntersection, out examinationPoint);
                        if (isIntersection)
                        {
                            isInBlankCurve = true;
                        }
                    }
                }
            }

            // Both tests failed, so the part is treated as not positioned and the user is sent
            // back to step 1.
            if (!examinationPoints.Any() && !isInBlankCurve)
            {
                string errorMessage = "";
                MessageWindowLogic.OpenDialog(Tx.T("CClamp.Part is not positioned"), (Int16)1, ref errorMessage, true, "");
                SetCWF(1);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds two boundary lines for the chosen machining direction, intersects them with
        /// workSpaceCurve, and stores the resulting clamp end points in Nesting.minPoint and
        /// Nesting.maxPoint before showing the open area. The direction is also written into W, so
        /// OnEditFromAutoNesting can read it back later.
        /// </summary>
        private void GenerateOpenArea(int machiningDirection)
        {
            Point2d leftPoint = null;
            Point2d rightPoint = null;
            float leftGradient = 0.0f;
            float rightGradient = 0.0f;
            float leftTranslation = 0.0f;
            float rightTranslation = 0.0f;

            Polyline2df lines = new Polyline2df();
            Polyline2df lines1 = new Polyline2df();
            W.SetParameter(ParameterAddresses.WorkConstants.CClampMachiningDirection, machiningDirection, true);
            // Direction 0: a left ray from leftPoint out to x = -50 and a right ray from
            // rightPoint out to x = 50, each with its own fixed slope.
            if (machiningDirection == 0)
            {
                leftPoint = new Point2d { X = -28.190779f, Y = 10.260604f };
                rightPoint = new Point2d { X = 28.190779f, Y = 10.260604f };
                leftGradient = (float)Math.Tan(2.09439510239319527);
                rightGradient = (float)Math.Tan(1.04719755119659774);
                // The intercept b = y - g·x places the line through its anchor: with anchor
                // (-28.19, 10.26), b = 10.26 + 28.19·g, and the ray end at x = -50 gets y = -50·g
                // + b.
                leftTranslation = leftPoint.Y - leftGradient * leftPoint.X;
                rightTranslation = rightPoint.Y - rightGradient * rightPoint.X;

                lines.AddPoint(leftPoint);
                lines.AddPoint(new Point2d { X = -50, Y = leftGradient * -50 + leftTranslation });

                lines1.AddPoint(rightPoint);
                lines1.AddPoint(new Point2d { X = 50, Y = rightGradient * 50 + rightTranslation });
            }
            else if (machiningDirection == 1)
            {
                // Direction 1 keeps the left ray from direction 0 and replaces the right ray with
                // a full line, at the left slope, through (1, 49).
                leftPoint = new Point2d { X = -28.190779f, Y = 10.260604f };
                rightPoint = new Point2d { X = 1f, Y = 49f }; // point of extreme inner diameter
                FindClosestPointOnCurve(rightPoint, workSpaceCurve);
                leftGradient = rightGradient = (float)Math.Tan(2.09439510239319527);
                leftTranslation = leftPoint.Y - leftGradient * leftPoint.X;
                rightTranslation = rightPoint.Y - rightGradient * rightPoint.X;

                lines.AddPoint(leftPoint);
                lines.AddPoint(new Point2d { X = -50, Y = leftGradient * -50 + leftTranslation });

                // This line spans x = -50 to 50, so it can meet the curve on either side.
                lines1.AddPoint(new Point2d { X = -50, Y = rightGradient * -50 + rightTranslation });
                lines1.AddPoint(new Point2d { X = 50, Y = rightGradient * 50 + rightTranslation });
            }
            else
            {
                // Direction 2 mirrors direction 1: the right ray is kept and the left boundary
                // becomes a full line, at the right slope, through (-1, 49).
                leftPoint = new Point2d { X = -1f, Y = 49f }; // point of extreme inner diameter
                rightPoint = new Point2d { X = 28.190779f, Y = 10.260604f };
                rightGradient = leftGradient = (float)Math.Tan(1.04719755119659774);
                leftTranslation = leftPoint.Y - leftGradient * leftPoint.X;
                rightTranslation = rightPoint.Y - rightGradient * rightPoint.X;

                lines1.AddPoint(rightPoint);
                lines1.AddPoint(new Point2d { X = 50, Y = rightGradient * 50 + rightTranslation });

                lines.AddPoint(new Point2d { X = -50, Y = leftGradient * -50 + leftTranslation });
                lines.AddPoint(new Point2d { X = 50, Y = leftGradient * 50 + leftTranslation });
            }

            bool doIntersect = false; bool isIntersection = false; Point2d intersectionPoint = null;
            Point2d curveIntersectionLeft = null; Point2d curveIntersectionRight = null;
            Point2d leftIntersection = null; Point2d rightIntersection = null;
            List<Point2d> leftIntersectionPoints = new List<Point2d>();
            List<Point2d> rightIntersectionPoints = new List<Point2d>();

            //minimumY and maxmimumY are the upper and lower maximums of the areas bounded by these curves in the workcoordinatesystem.
            List<Point2d> curvePoints = workSpaceCurve.GetPoints();
            List<Point2d> linePoints = lines.GetPoints();
            List<Point2d> linePoints1 = lines1.GetPoints();
            // Both boundaries become two-point segments: lines is the left boundary and lines1 the
            // right.
            curveIntersectionLeft = linePoints[0];
            curveIntersectionRight = linePoints[1];
            leftIntersection = linePoints1[0];
            rightIntersection = linePoints1[1];
            // These four points start at int extremes so the first curve point always replaces
            // them.
            Point2d point2 = new Point2d(Int32.MaxValue, Int32.MaxValue);
            Point2d point2b = new Point2d(Int32.MinValue, Int32.MinValue);
            Point2d point3 = new Point2d(Int32.MaxValue, Int32.MaxValue);
            Point2d point3b = new Point2d(Int32.MinValue, Int32.MinValue);
            var minSinterPoint = new Point2d(-50f, 0f);
            var maxSinterPoint = new Point2d(50f, 0f);
            // Starting at Int32.MinValue makes the first distance win, because distances are never
            // negative.
            float maxDistance = Int32.MinValue;
            float minDistance = Int32.MinValue;
            float distanceMin = -1;
            float distanceMax = -1;

            // One pass collects the boundary crossings, the points farthest from the two sinter
            // end points, and the leftmost and rightmost curve points.
            for (int i = 0; i < curvePoints.Count; i++)
            {
                Point2d point4 = curvePoints[i];
                Point2d point5 = curvePoints[(i + 1) % curvePoints.Count];

                Nesting.FindIntersection(curveIntersectionLeft, curveIntersectionRight, point4, point5, out doIntersect, out isIntersection, out intersectionPoint);
                if (isIntersection)
                {
                    leftIntersectionPoints.Add(intersectionPoint);
                }
                Nesting.FindIntersection(leftIntersection, rightIntersection, point4, point5, out doIntersect, out isIntersection, out intersectionPoint);
                if (isIntersection)
                {
                    rightIntersectionPoints.Add(intersectionPoint);
                }

                //distance between point in curve and left sinterbar endpoint
                float point_2X = (float)(curvePoints[i].X * Math.Sqrt(3) / 2f);
                float point_2Y = (float)(curvePoints[i].Y / 2f);
                // The distances use the curve point with X scaled by √3/2 and Y halved, measured
                // to (-50, 0) and (50, 0).
                distanceMin = (float)Math.Sqrt((point_2X - minSinterPoint.X) * (point_2X - minSinterPoint.X) + (point_2Y - minSinterPoint.Y) * (point_2Y - minSinterPoint.Y));
                distanceMax = (float)Math.Sqrt((point_2X - maxSinterPoint.X) * (point_2X - maxSinterPoint.X) + (point_2Y - maxSinterPoint.Y) * (point_2Y - maxSinterPoint.Y));

                // Strict comparisons keep the earlier point on ties; point2b ends up farthest from
                // the left end and point2 farthest from the right end.
                if (distanceMin > minDistance) { point2b = curvePoints[i]; minDistance = distanceMin; }
                if (distanceMax > maxDistance) { point2 = curvePoints[i]; maxDistance = distanceMax; }
                // point3 tracks the smallest X and point3b the largest X on the curve.
                if (curvePoints[i].X < point3.X) point3 = curvePoints[i];
                if (curvePoints[i].X > point3b.X) point3b = curvePoints[i];
            }

            // Picks the crossing with the highest Y. On an empty list FirstOrDefault never calls
            // the predicate and returns null, so Max does not throw.
            Point2d minPoint = leftIntersectionPoints.FirstOrDefault(p => p.Y == leftIntersectionPoints.Max(q => q.Y));
            Point2d maxPoint = rightIntersectionPoints.FirstOrDefault(p => p.Y == rightIntersectionPoints.Max(q => q.Y));
            bool containsMin = true;
            bool containsMax = true;
            // Without a left crossing, direction 2 falls back to the point farthest from (50, 0)
            // and the others to the leftmost curve point; the point is then used as is.
            if(minPoint == null)
            {
                minPoint = machiningDirection == 2 ? point2 : point3;
                containsMin = false;
            } 
            // Without a right crossing, direction 1 falls back to the point farthest from (-50, 0)
            // and the others to the rightmost curve point.
            if (maxPoint == null)
            {
                maxPoint = machiningDirection == 1 ? point2b : point3b;
                containsMax = false;
            } 
            float distance = Int32.MaxValue;
            float distance3 = Int32.MaxValue;
            Point2d tempPoint = null;
            Point2d tempPoint2 = null;
            float dist1 = -1;
            float dist2 = -1;
            // With a real crossing, the end point becomes the curve point left of it whose
            // distance is closest to 3.
            if (containsMin)
            {
                for (int i = 0; i < curvePoints.Count; i++)
                {
                    if (curvePoints[i].X < minPoint.X)
                    {
                        dist1 = (float)Math.Sqrt((minPoint.X - curvePoints[i].X) * (minPoint.X - curvePoints[i].X) + (minPoint.Y - curvePoints[i].Y) * (minPoint.Y - curvePoints[i].Y));
                        // Example: candidates at distances 2.5 and 3.4 give deviations 0.5 and
                        // 0.4, so the 3.4 point wins.
                        if (Math.Abs(dist1 - 3f) < distance)
                        {
                            distance = (float)Math.Abs(dist1 - 3f);
                            tempPoint = curvePoints[i];
                        }
                    }

                }
                // Stays null when no curve point lies left of the crossing, and TrimSinterBar then
                // returns -1.
                Nesting.minPoint = tempPoint;
            }
            else
            {
                Nesting.minPoint = minPoint;
            }
            // Same search on the right side, using curve points with larger X than the crossing.
            if (containsMax)
            {
                for (int i = 0; i < curvePoints.Count; i++)
                {
                    if (curvePoints[i].X > maxPoint.X)
                    {
                        dist2 = (float)Math.Sqrt((maxPoint.X - curvePoints[i].X) * (maxPoint.X - curvePoints[i].X) + (maxPoint.Y - curvePoints[i].Y) * (maxPoint.Y - curvePoints[i].Y));
                        if (Math.Abs(dist2 - 3f) < distance3)
                        {
                            distance3 = (float)Math.Abs(dist2 - 3f);
                            tempPoint2 = curvePoints[i];
                        }
                    }
                }
                Nesting.maxPoint = tempPoint2;
            }
            else
            {
                Nesting.maxPoint = maxPoint;
            }

            // Draws the open area for the selected work from the points stored in Nesting above.
            Nesting.VisualizeOpenArea(Mousecontrol.Instance.SelWork, machiningDirection);
        }

        /// <summary>
        /// Linear scan by Euclidean distance; ties keep the earlier point. An empty curve returns a
        /// null point with distance Int32.MaxValue.
        /// </summary>
        private (Point2d closestPoint, float distance) FindClosestPointOnCurve(Point2d point, Polyline2df curve)
        {
            List<Point2d> curvePoints = curve.GetPoints();
            float closestDistance = Int32.MaxValue;
            Point2d closestPoint = null;

            for (int i = 0; i < curvePoints.Count; i++)
            {
                var currentDistance = (float)Math.Sqrt((point.X - curvePoints[i].X) * (point.X - curvePoints[i].X) + (point.Y - curvePoints[i].Y) * (point.Y - curvePoints[i].Y));
                if (currentDistance < closestDistance)
                {
                    closestDistance = currentDistance;
                    closestPoint = curvePoints[i];
                }
            }

            return (closestPoint,closestDistance);
        }


        /// <summary>
        /// Sets values if the selected machining direction got changed
        /// </summary>
        private void OnMachiningDirectionSelectionChanged()
        {
            // Rebuilds the open area for the newly selected direction and reapplies the work
            // transform. The loading flag is cleared on both the success path and the error path.
            try
            {
                Minidiator.Send("SetIsWindowLoading", true);
                Simulator simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
                // Reads the bound property, so the new direction must already be stored in it when
                // the command fires.
                GenerateOpenArea(CurrentlySelectedMachiningDirection);
                int ID3D = World3D.Instance.SendID3D(simulator, World3D.Instance.Typ3D.WorkSpace, Mousecontrol.Instance.SelWork);

                float[,] TransMatrix = null;
                W.SendTransMatrix(ref TransMatrix, 0, 0, false);
                Viewer.SetTransformation(simulator, ID3D, TransMatrix);
                Minidiator.Send("SetIsWindowLoading", false);
            }
            catch (Exception e)
            {
                Minidiator.Send("SetIsWindowLoading", false);
                ExceptionHandler.ShowException(e);
            }
        }

        /// <summary>
        /// creates a Booleanoperation of all workspaces layerwise that collide with the instance work if selectedIndex is the index of work.
        /// </summary>
        /// <param name="selectedIndex"></param>
        /// <param name="cutOutSelectedWork">if true then also the workspace of work gets cut out.</param>
        /// <returns>the number of work areas cut out of the blank, 0 if there is no blank or an error occurred.</returns>
        private int UpdateBlank(int selectedIndex, bool cutOutSelectedWork)
        {
            try
            {
                // Without Blank.stl there is nothing to cut and the method returns 0, the same
                // value it returns after an exception.
                if (!File.Exists(Nesting.GetFolderName() + "\\Blank.stl"))
                {
                    return 0;
                }
                string InputPath = Nesting.GetFolderName() + "\\Blank.stl";
                // A CutBlankCalc.stl, when present, replaces Blank.stl as the source.
                if (File.Exists(Nesting.GetFolderName() + "\\CutBlankCalc.stl")) InputPath = Nesting.GetFolderName() + "\\CutBlankCalc.stl";

                //anzahl an Layern der Workspace !!!!!
                Int16 MLL = Nesting.GetMLlagen();
                // A layer count of 0 is treated as a single-layer blank.
                if (MLL == 0)
                {
                    MLL = 1;
                }
                //Array von Meshes = unterschiedliche Layer
                ColoredMeshf[] Mesh11 = new ColoredMeshf[MLL + 1];

                // Slot 0 holds the whole blank and slots 1..MLL hold the per-layer meshes read
                // from BlankS1..BlankS{MLL}.
                tdFe[] SBInfo;

                MW_DataGen.ReadSTL(InputPath, out SBInfo, out Mesh11[0], false);
                // Multi-layer blanks are regenerated from the blank shape first, so the layer
                // files read next are fresh.
                if (MLL > 1)
                {
                    Blank.Shape bs = Nesting.GetBlank().GetShape(0);
                    Material.GenerateBlank(Nesting.GetFolderName(), bs.MaterialID, bs.BlankID, bs.Diameter, bs.BlankHeight, bs.Color, null, bs.Layers, "Blank.stl");
                }
                // A missing layer file leaves its slot null.
                for (int i = 0; i < MLL; i++)
                {
                    if (File.Exists(Nesting.GetFolderName() + "\\BlankS" + (i + 1).ToString() + ".stl"))
                    {
                        MW_DataGen.ReadSTL(Nesting.GetFolderName() + "\\BlankS" + (i + 1).ToString() + ".stl", out SBInfo, out Mesh11[i + 1], false);
                    }
                }

                //Materialspezifisch shiften, da bei einer BlankID > 1 (Highspeed-Blank) der Bezugspunkt wechselt, nicht wie bei BlankID = 1
                Int16 IDgel = Nesting.GetMaterialID(-1, true);
                World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as Simulator, 0, IDgel, true);
                float[,] WMat = new float[4, 4];
                float[] WMat1d = new float[16]; // array 1D

                World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as Simulator, 1, IDgel, true);
                Int16 cmax = GlobalV.Mp.CountWorks(); int diameter = 0;
                // From here MLL counts mesh slots, not layers: 3 layers give 4 slots, so the loops
                // cover slot 0 plus every layer. A single layer keeps MLL at 1 and only slot 0 is
                // processed.
                if (MLL > 1) MLL += 1;
                // With only one work, nothing else can cut the blank and the meshes are written
                // unchanged.
                if (cmax > 1)
                {
                    for (int i = 0; i < MLL; i++)
                    {
                        var Bool = new MeshHandle();
                        Bool.AddMesh(MeshHelper.Convert(Mesh11[i]));
                        for (Int16 j = 1; j <= cmax; j++)
                        {
                            Work w = GlobalV.Mp.SendWork(j);
                            // The selected work is skipped unless cutOutSelectedWork is true.
                            if (j != selectedIndex || cutOutSelectedWork)//nicht der aktuelle Workpiece !!!!!
                            {
                                // Works whose Nest_MMill parameter equals 3 are left out of the
                                // cut.
                                if (Convert.ToInt32(w.GetParameter(ParameterAddresses.WorkConstants.Nest_MMill)) != 3)//nicht die WS listen!!!!!
                                {
                                    w.SendTransMatrix(ref WMat, 0, 0, false);
                                    var m = 0;
                                    for (var col = 0; col < 4; col++)
                                        for (var row = 0; row < 4; row++)
                                            WMat1d[m++] = WMat[col, row];
                                    var mwTransformationMatrix = new MeldeRix.TransformationMatrixManaged(WMat1d);
                                    // Only works with a stored MinCClampPointX take part; a work
                                    // whose value was cleared to null is skipped.
                                    if (float.TryParse(w.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out float item1))
                                    {
                                        // read 'Expand' Mesh of Work and transform it to meshcoordinates
                                        ColoredMeshf Mesh22;
                                        // The work's collision-check mesh is moved into blank
                                        // coordinates with its own transform before being cut out.
                                        MW_DataGen.ReadSTL(Nesting.GetWFolname(w)?.ToString() + "\\blank_collcheck_closed.stl", out SBInfo, out Mesh22, false);
                                        Mesh22.Transform(mwTransformationMatrix);

                                        //Add Mesh to List of Meshes
                                        var Bool1 = new MeshHandle();
                                        Bool1.AddMesh(MeshHelper.Convert(Mesh22));
                                        // The tolerance passed to the boolean operation is five
                                        // times the value from GetGS_MW.
                                        Bool = MeshToolkit.Operations.BooleanOperation(Bool, MW_DataGen.GetGS_MW() * 5, null, Bool1, null);

                                        // The counter rises once per slot and qualifying work, so
                                        // two works on a blank with 4 slots return 8.
                                        diameter++;
                                    }
                                }
                            }
                        }
                        // The cut result replaces the slot so the write-out below uses it.
                        Mesh11[i] = new ColoredMeshf(MeshHelper.Convert(Bool.ExtractMWMesh()));
                    }
                }

                // write bool-operation mesh
                MW_DataGen.WriteSTL(Nesting.GetFolderName() + "CutBlank.stl", Mesh11[0]);

                // Writes layers 1..MLL-1, which are the original layer files since MLL was
                // increased by one.
                if (MLL > 1)
                {
                    for (int i = 1; i < MLL; i++)
                    {
                        MW_DataGen.WriteSTL(Nesting.GetFolderName() + "BlankS" + i.ToString() + ".stl", Mesh11[i]);
                    }
                }

                // The old blank objects are replaced by the newly written meshes: CutBlank.stl for
                // a single layer, or one object per layer file.
                World3D.Instance.Remove3D(Minidiator.Send("MainGetMainSimulator") as Simulator, World3D.Instance.Typ3D.Blank, 0, 0);
                Blank bl = Nesting.GetBlank();
                if (MLL <= 1)
                {
                    World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator") as Simulator, Nesting.GetFolderName() + "CutBlank.stl", World3D.Instance.Typ3D.Blank, bl.GetShape(0), 0, 0, 0);
                }
                else
                {
                    for (Int16 j = 1; j < MLL; j++)
                    {
                        World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator") as Simulator, Nesting.GetFolderName() + "BlankS" + j.ToString() + ".stl", World3D.Instance.Typ3D.Blank, bl.GetShape(0), 0, j, 0);
                    }
                }

                World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as Simulator, 1, IDgel, true);

                return diameter;
            }
            catch (Exception e)
            {
                // Errors are traced, not shown, and the method falls through to return 0.
                ExceptionHandler.TraceException(e);
            }
            return 0;
        }

        /// <summary>
        /// Trims the Sinterbar to match the length of the corresponding mouse points
        /// </summary>
        /// <returns>Returns 1 if successful, -1 when length of point on curve are too different</returns>
        private int TrimSinterBar()
        {
            // Only do this if we have multiple section sinterbars
            if (!File.Exists(Nesting.GetWFolname(W)?.ToString() + "SB_mSP" + ".stl"))
            {
                return -1;
            }

            // Needs a multi-section sinter bar file, the clamp end points from GenerateOpenArea,
            // and toolpath points within 10 units of both end points. On success it rewrites the
            // bar as one segment between those two toolpath points, rebuilds the bar, updates
            // workSpaceCurve and returns 1; otherwise it returns -1 and leaves everything
            // unchanged.
            float[,] TransMatrix = null;
            float[,] InvTransMatrix = null;
            W.SendTransMatrix(ref TransMatrix, 0, 0, false);
            // The inverse matrix is needed later to move the new segment back into the bar file's
            // own coordinates.
            W.SendTransMatrix(ref InvTransMatrix, 1, 0, false);

            //Read sintermatrix
            tdFe[] Sin_field;
            MW_DataGen.ReadSTL(Nesting.GetWFolname(W)?.ToString() + "SB_mSP.stl", out Sin_field, out ColoredMeshf _, false);
            // The facet field is 1-based, so entry 0 is skipped.
            for (int i = 1; i < Sin_field.GetLength(0); i++)
            {
                World3D.Instance.TransDfe3D(ref Sin_field[i], ref TransMatrix);
            }

            //collect the toolpath curve points
            Polyline2df lines = new Polyline2df();
            float x = 0; float y = 0; float z = 0; byte k = 0;
            for (int i = 1; i <= W.NumPathElements(1); i++)
            {
                W.SendPathPoint(1, i, ref x, ref y, ref z, ref k);
                // Only path-1 points flagged 10 count as toolpath points for the trim.
                if (k == 10)
                {
                    // The translation comes from column 3 of the same matrix, so points end up in
                    // the coordinates of the clamp end points.
                    World3D.Instance.TransformPoint(ref x, ref y, ref z, ref TransMatrix, TransMatrix[0, 3], TransMatrix[1, 3], TransMatrix[2, 3]);
                    lines.AddPoint(new Point2d(x, y));
                }
            }

            if (Nesting.maxPoint == null || Nesting.minPoint == null)
            {
                return -1;
            }

            // With no toolpath points the returned distance is Int32.MaxValue, so the distance
            // check below returns before either null point is used.
            var distanceMaxTp = FindClosestPointOnCurve(Nesting.maxPoint, lines);
            var maxTpPoint = distanceMaxTp.closestPoint;
            var distanceMaxTpTransformed = distanceMaxTp.distance;

            var distanceMinTp = FindClosestPointOnCurve(Nesting.minPoint, lines);
            var minTpPoint = distanceMinTp.closestPoint;
            var distanceMinTpTransformed = distanceMinTp.distance;

            // An end point more than 10 units from the toolpath means the bar cannot be matched,
            // and it is left untouched.
            if (distanceMaxTpTransformed > 10 || distanceMinTpTransformed > 10)
            {
                return -1;
            }

            //trim sinterbar
            tdFe[] ms = new tdFe[2];
            // Entry 1 carries the new single segment, running from the point near maxPoint to the
            // point near minPoint; entry 0 is left at its default, like the 1-based fields read
            // elsewhere.
            ms[1].Point1X = (float)maxTpPoint.X;
            ms[1].Point1Y = (float)maxTpPoint.Y;
            ms[1].Point2X = (float)minTpPoint.X;
            ms[1].Point2Y = (float)minTpPoint.Y;
            ms[1].NormalZ = 1;
            ms[1].Color = 1;
            World3D.Instance.TransDfe3D(ref ms[1], ref InvTransMatrix);
            // Overwrites the bar file that the existence check at the top looks for.
            MW_DataGen.SaveFieldInFile(ref ms, Nesting.GetWFolname(W)?.ToString() + "SB_mSP" + ".stl");

            // The bar is rebuilt from the new file and other views are notified, then the
            // control-point mouse mode is set again.
            STLprep_Sintersteg.EditSinterbar(W);

            Minidiator.Send("STLEditSinUpdate");
            Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.CClampControlPointsEdit);

            // The new outline is what makes SetCWF call GenerateOpenArea a second time.
            Nesting.UpdateWorkSpaceCurve(ref workSpaceCurve, W);

            return 1;
        }

        /// <summary>
        /// Checks if all files are updated and visualizes the workspacepanel as updated.
        /// </summary>
        private bool OnCClampEditUpdate()
        {
            // Runs only at step 0, where SetCWF has set the tab index to -1; at any other step it
            // shows a message and returns false.
            if (CurrentlySelectedIndex != -1)
            {
                string errorMessage = "";
                MessageWindowLogic.OpenDialog(Language.GEx(654).ToString(), (Int16)1, ref errorMessage, true, "");
                return false;
            }
            // Marked confirmed before the copies, so a failed copy still leaves the flag set.
            IsCClampConfirmed = true;

            // COPY ALL Files to Default Workspace path
            if (File.Exists(ApplicationInfo.UserDataPath + "\\Edit\\OpenAreaMesh.stl"))
            {
                // The open-area mesh becomes the work's blank_collcheck_closed.stl, which
                // UpdateBlank cuts out of the blank for the other works.
                File.Copy(ApplicationInfo.UserDataPath + "\\Edit\\OpenAreaMesh.stl", Nesting.GetWFolname(W)?.ToString() + "\\blank_collcheck_closed.stl", true);
            }
            if (File.Exists(ApplicationInfo.UserDataPath + "\\Edit\\CutBlank.stl"))
            {
                File.Copy(ApplicationInfo.UserDataPath + "\\Edit\\CutBlank.stl", Nesting.GetFolderName() + "\\CutBlank.stl", true);
            }
            // Layer copies run only for multi-layer blanks and skip any layer file missing from
            // the Edit folder.
            Int16 MLL = Nesting.GetMLlagen();
            if (MLL > 1)
            {
                for (int i = 0; i < MLL; i++)
                {
                    if (File.Exists(ApplicationInfo.UserDataPath + "\\Edit\\BlankS" + (i + 1).ToString() + ".stl"))
                    {
                        File.Copy(ApplicationInfo.UserDataPath + "\\Edit\\BlankS" + (i + 1).ToString() + ".stl", Nesting.GetFolderName() + "\\BlankS" + (i + 1).ToString() + ".stl", true);
                    }
                }
            }

            //work done!
            MW_DataGen.ReadSTL(Nesting.GetWFolname(W)?.ToString() + "\\WS.stl", out tdFe[] Dfe, out var _, false);
            // Takes the work-space facets from WS.stl (entries from index 1), moves them by W's
            // transform and saves them as Lock.stl; SetCWF step 1 deletes that file and unlocks
            // the work again.
            float[,] TransMatrix = null;
            W.SendTransMatrix(ref TransMatrix, 0, 0, false);
            for (int i = 1; i < Dfe.Length; i++)
            {
                World3D.Instance.TransDfe3D(ref Dfe[i], ref TransMatrix);
            }
            MW_DataGen.SaveFieldInFile(ref Dfe, Nesting.GetWFolname(W)?.ToString() + "\\" + "Lock.stl");
            W.IsLocked = true;
            World3D.Instance.collisionGrid.RefreshWorkColPoints(ref W, null, null);
            // Every work is refreshed, since the locked area can collide with any of them.
            for (Int16 i = 1; i <= GlobalV.Mp.CountWorks(); i++)
            {
                World3D.Instance.collisionGrid.RefreshWorkCollisions(i);
            }

            //call revert method in sinterbar when working on one
            if (W.savedBars != null && W.savedBars.Count != 0)
            {
                W.savedBars = null;
            }

            // reset bool for properties if our canceled controlpoint edit expanded the work area
            Minidiator.Send("STLEditIsEditCClampExpandedReset");


            if (Convert.ToBoolean(GlobalV.S[(int)ParameterAddresses.HK.Set.AutomaticPinningEnabled].GetVal()))
            {
                // Passes true, unlike the cancel path.
                Tuple<short, bool> WorkNo = new Tuple<short, bool>(GlobalV.Mp.GetWorkIndex(W), true);
                Minidiator.Send("PropertiesCallAutomaticPinning", WorkNo);
            }
            return true;
        }

        /// <summary>
        /// Iterates over all works for setting Cclamp parameters from the batch and generate cclamp setting files
        /// </summary>
        private void OnEditFromAutoNesting(Work work)
        {
            //make work "selected work", e.g. we have to set the Mousecontrol.Instance.SelWork
            for (int i = 0; i < GlobalV.Mp.CountWorks(); i++)
            {
                // Finds the 1-based index of the work with ==; if none matches, SelWork keeps its
                // previous value.
                if (GlobalV.Mp.SendWork((Int16)(i + 1)) == work)
                {
                    Mousecontrol.Instance.SelWork = (Int16)(i + 1);
                    break;
                }
            }

            //set this work as "work" in our viewmodel
            W = work;
            // Called to rebuild workSpaceCurve for GenerateOpenArea; its result is not checked,
            // although on failure it still shows its message and calls SetCWF(1).
            CheckMeshPositioning();
            // Reuses the direction GenerateOpenArea stored in the work on an earlier run.
            CurrentlySelectedMachiningDirection = Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.CClampMachiningDirection));
            Simulator simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
            GenerateOpenArea(CurrentlySelectedMachiningDirection);

            int ID3D = World3D.Instance.SendID3D(simulator, World3D.Instance.Typ3D.WorkSpace, Mousecontrol.Instance.SelWork);
            float[,] TransMatrix = null;
            W.SendTransMatrix(ref TransMatrix, 0, 0, false);
            Viewer.SetTransformation(simulator, ID3D, TransMatrix);

            // COPY ALL Files to Default Workspace path
            if (File.Exists(ApplicationInfo.UserDataPath + "\\Edit\\OpenAreaMesh.stl"))
            {
                // Copies the open-area and cut-blank meshes like OnCClampEditUpdate, but without
                // layer files, Lock.stl, collision refresh or confirmation.
                File.Copy(ApplicationInfo.UserDataPath + "\\Edit\\OpenAreaMesh.stl", Nesting.GetWFolname(W)?.ToString() + "\\blank_collcheck_closed.stl", true);
            }
            if (File.Exists(ApplicationInfo.UserDataPath + "\\Edit\\CutBlank.stl"))
            {
                File.Copy(ApplicationInfo.UserDataPath + "\\Edit\\CutBlank.stl", Nesting.GetFolderName() + "\\CutBlank.stl", true);
            }
        }

        /// <summary>
        /// Toggle the panel visibilities based on the selected index of the tab panel
        /// </summary>
        private void TogglePanelVisibilities()
        {
            // Only tab indices 0 and 1 change the panels; -1 at step 0 leaves the last
            // visibilities in place.
            if (_currentlySelectedIndex == 0)
            {
                FirstPanelVisibility = Visibility.Visible;
                SecondPanelVisibility = Visibility.Collapsed;
            }
            else if (_currentlySelectedIndex == 1)
            {
                FirstPanelVisibility = Visibility.Collapsed;
                SecondPanelVisibility = Visibility.Visible;
            }
        }
    }
}
