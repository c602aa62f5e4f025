/*
 * Moves a loaded work mesh inside its blank with a 3D gizmo. The gizmo has three translation axes
 * and three rotation arcs, or one snapping rotation arc for prefab material. Minidiator channels
 * registered in the constructor deliver the work, the picked element, mouse positions, drag steps,
 * typed values and releases. LoadWork has to run first, because it builds the gizmo, samples the
 * mesh for the clearance check and records the starting matrix that undo depends on. A drag step
 * becomes a translation or a signed angle; SetTransformation then clamps, caps or snaps it, and
 * ApplyTransformation moves the work and gizmo and refreshes the height readout. Each release over
 * a picked element appends the work's matrix to an undo list that starts with the load-time
 * matrix.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using MeldeRix;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Visualization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using Color = System.Drawing.Color;
using Vector2f = MeldeRix.Vector2f;
using Vectorf = MeldeRix.Vectorf;


#endregion

namespace DentalCAM.ViewModels
{
    /// <summary>
    ///   <para>View 3D mouse control module</para>
    /// </summary>
    public class STLEditWorkAlignmentViewModel : ViewModelBase
    {
        /// <summary>
        /// new objects which are used to align the mesh
        /// </summary>
        private readonly short[] _idAx = new short[4];
        /// <summary>
        /// Slots 1 to 3 hold the scene ids of the rotation arcs, as _idAx does for the axes; slot 0
        /// of both arrays is never written, so every loop and color check starts at 1.
        /// </summary>
        private readonly short[] _idSegments = new short[4];

        /// <summary>
        /// Matrix captured in LoadWork; Undo All restores it and re-seeds the undo list with this
        /// same array instance.
        /// </summary>
        private float[,] _currentTransMatrix;
        /// <summary>
        /// Undo list: entry 0 is the load-time matrix and each release on a picked element appends
        /// the work's current matrix. It is created in LoadWork, so OnMouseUp and the undo commands
        /// need LoadWork to have run.
        /// </summary>
        private List<float[,]> _previousTransMatrixes;

        /// <summary>
        /// Last screen position seen. OnMouseMove measures each drag step from here and then stores
        /// the new point, so every step is an increment. The instance is mutated in place and
        /// shared by all the mouse handlers.
        /// </summary>
        private Point2d<float> _mousePosition { get; set; }
        private Work _work;
        /// <summary>
        /// Scene id of the gizmo element under the mouse; -1 means none, which makes OnMouseMove
        /// and OnMouseUp return early.
        /// </summary>
        private int _pickedID;
        /// <summary>
        /// Brush for the height indicator. It stays gray until CheckZ maps an indicator value of 1,
        /// 2 or 3 to red, yellow or light green.
        /// </summary>
        private SolidColorBrush _currentHeightStatus = new SolidColorBrush(Colors.Gray);

        public SolidColorBrush CurrentHeightStatus
        {
            get => _currentHeightStatus;
            set
            {
                _currentHeightStatus = value;
                OnPropertyChanged("CurrentHeightStatus");
            }
        }

        /// <summary>
        /// Assigned in LoadWork; OnMouseMove reads its camera, so LoadWork has to run before any
        /// drag.
        /// </summary>
        private SimulatorVisualizer _visualizer;

        /// <summary>
        /// transformation for restoration of the state before editing
        /// </summary>
        private float _originalRotationX;
        private float _originalRotationY;
        /// <summary>
        /// Together with the two rotations above, compared in UpdateWork against the current
        /// parameters; a difference above 0.00001 triggers a workspace recalculation.
        /// </summary>
        private float _originalTranslationZ;
        /// <summary>
        /// Scene id of the prefab rotation arc, left 0 when the material is not prefab;
        /// TranslateAxes tests for that 0 before moving the arc.
        /// </summary>
        private short _idPrefabRotation;
        /// <summary>
        /// Set true in LoadWork for prefab material. While true, tilt rotations skip the ±10 degree
        /// cap, UpdateWork reloads the work into the blank, and WST.stl is not written.
        /// </summary>
        private bool _isUnlockSTLActivated;
        /// <summary>
        /// Running sum of prefab rotation input, reduced with % to less than one full turn;
        /// SetTransformation rounds it to the nearest divider step.
        /// </summary>
        private float _accumulatedRotation;
        /// <summary>
        /// Smallest Z clearance from the last CheckZ; UpdateWork stores it in the work.
        /// </summary>
        private float distanceToBlank;
        /// <summary>
        /// Accumulated tilt about X, and the next field about Y, in radians, seeded from the work's
        /// rotations in LoadWork. In locked mode SetTransformation clamps both to ±0.17453 rad, and
        /// OnUnlockSTLFromBlank writes them back to the work.
        /// </summary>
        private double _currentAngleX;
        private double _currentAngleY;
        /// <summary>
        /// Every 20th triangle of the work mesh, read in LoadWork. Slot 0 is a default entry, so
        /// CalcZmin starts at index 1.
        /// </summary>
        private tdFe[] _triangles;

        public DelegateCommand UndoLastStepButtonPressedCommand { get; private set; }
        public DelegateCommand UndoAllButtonPressedCommand { get; private set; }
        public DelegateCommand UnlockSTLFromBlankButtonPressedCommand { get; private set; }
        public bool IsUnlockSTLActivated
        {
            get => _isUnlockSTLActivated;
            set
            {
                _isUnlockSTLActivated = value;
                OnPropertyChanged("IsUnlockSTLActivated");
            }
        }

        private string _heightText;
        private Visibility _distancePanelVisibility;
        public string HeightText
        {
            get => _heightText;
            set
            {
                _heightText = value;
                OnPropertyChanged("HeightText");
            }
        }

        /// <summary>
        /// Collapsed for prefab material and visible otherwise; set in LoadWork.
        /// </summary>
        public Visibility DistancePanelVisibility
        {
            get => _distancePanelVisibility;
            set
            {
                _distancePanelVisibility = value;
                OnPropertyChanged("DistancePanelVisibility");
            }
        }

        /// <summary>
        /// True only for block material with a non-negative reference point (see SetXYLimits); the
        /// six bounds below then clamp translations in SetTransformation.
        /// </summary>
        private bool _limitBlockMovement;
        private float _minX;
        private float _minY;
        private float _minZ;
        private float _maxX;
        private float _maxY;
        private float _maxZ;
        public STLEditWorkAlignmentViewModel()
        {
            // Command parameters are ignored; each button maps to a handler that takes no
            // arguments.
            UndoLastStepButtonPressedCommand = new DelegateCommand(parameter => OnUndoLastStepButtonPressed(), null);
            UndoAllButtonPressedCommand = new DelegateCommand(parameter => OnUndoAllButtonPressed(), null);
            UnlockSTLFromBlankButtonPressedCommand = new DelegateCommand(parameter => OnUnlockSTLFromBlank(), null);
            // Each Minidiator channel below routes one input to a handler. Payloads are cast
            // directly, so senders must pass a Work, a float[,] or an object[] holding screen X
            // and Y, as each handler expects.
            Minidiator.Register("STLEditWorkCallLoadWork", parameter => LoadWork((Work)parameter));
            Minidiator.Register("STLEditWorkCallUpdateParameters", parameter => UpdateWorkParameters((float[,])parameter));
            Minidiator.Register("STLEditWorkAlignmentUpdatePickedID", parameter =>
            {
                // Convert.ToInt32 accepts a boxed short or int. Any id other than -1 is
                // highlighted; -1 clears the pick without touching colors.
                _pickedID = Convert.ToInt32(parameter);
                if (_pickedID != -1)
                {
                    UpdateGraphicsColor(true);
                }
            });

            Minidiator.Register("STLEditWorkAlignmentUpdateMousePosition", parameter =>
            {
                // Only records the point so the next move is measured from it; nothing is
                // transformed here.
                object[] coordinates = (object[])parameter;
                _mousePosition.X = Convert.ToSingle(coordinates[0]);
                _mousePosition.Y = Convert.ToSingle(coordinates[1]);
            });

            Minidiator.Register("STLEditWorkAlignmentCallMouseMove", parameter =>
            {
                object[] coordinates = (object[])parameter;
                // The step is measured against _mousePosition, which OnMouseMove overwrites
                // afterwards.
                OnMouseMove(Convert.ToSingle(coordinates[0]), Convert.ToSingle(coordinates[1]));
            });

            Minidiator.Register("STLEditWorkAlignmentSaveTransformation", parameter =>
            {
                // Typed values arrive here; OnSaveTransformation applies them and then records an
                // undo step.
                OnSaveTransformation(parameter);
            });
            Minidiator.Register("STLEditWorkAlignmentCallMouseUp", parameter =>
            {
                OnMouseUp();
            });

            _mousePosition = new Point2d<float>();

            // No element is picked until the pick channel reports one.
            _pickedID = -1;
        }

        /// <summary>
        ///   <para>Processes the mouse move event.</para>
        /// </summary>
        private void OnMouseMove(float x, float y)
        {
            // Without a picked element the move belongs to the camera and nothing is transformed.
            if (_pickedID == -1)
            {
                return;
            }

            Simulator simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
            // The element is chosen by substring of its name. Arc names such as XYSeg.stl contain
            // none of X.stl, Y.stl or Z.stl, because Seg comes before .stl, so testing the axes
            // first cannot catch an arc.
            string objectPicked = World3D.Instance.GetName(simulator, _pickedID);

            if (objectPicked.Contains("Z.stl"))
            {
                // Translation step along world Z: the movement of the mouse-ray origin projected
                // on the axis. SetTransformation adds it to Nest_TranslationZ and may clamp it.
                SetTransformation(0, CalculateTranslationAlongDirection(new Vector2f(_mousePosition.X, _mousePosition.Y), new Vector2f(x, y),
                    _visualizer.GetCamera(), Vectorf.UnitZ), false);
            }
            else if (objectPicked.Contains("X.stl"))
            {
                SetTransformation(0, CalculateTranslationAlongDirection(new Vector2f(_mousePosition.X, _mousePosition.Y), new Vector2f(x, y),
                    _visualizer.GetCamera(), Vectorf.UnitX), false);
            }
            else if (objectPicked.Contains("Y.stl"))
            {
                SetTransformation(0, CalculateTranslationAlongDirection(new Vector2f(_mousePosition.X, _mousePosition.Y), new Vector2f(x, y),
                    _visualizer.GetCamera(), Vectorf.UnitY), false);
            }
            else if (objectPicked.Contains("XYSeg.stl"))
            {
                // The XY arc rotates about Z around the work's current nest translation, projected
                // to screen. The angle is already in radians, so no degree conversion is
                // requested.
                SetTransformation(1, CalculateRotationAroundAxis(new Vector2f(_mousePosition.X, _mousePosition.Y), new Vector2f(x, y),
                    _visualizer.GetCamera(), Vectorf.UnitZ,
                    new Vectorf(
                    Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX)),
                    Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY)),
                    Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ)))), false);
            }
            else if (objectPicked.Contains("YZSeg.stl") || objectPicked.Contains("Prefab-Rotation.stl"))
            {
                // The YZ arc and the prefab arc both rotate about X; SetTransformation caps or
                // snaps the angle depending on the material.
                SetTransformation(1, CalculateRotationAroundAxis(new Vector2f(_mousePosition.X, _mousePosition.Y), new Vector2f(x, y),
                    _visualizer.GetCamera(), Vectorf.UnitX,
                    new Vectorf(
                    Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX)),
                    Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY)),
                    Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ)))),
                    false);
            }
            else if (objectPicked.Contains("ZXSeg.stl"))
            {
                // The ZX arc rotates about Y around the same pivot.
                SetTransformation(1, CalculateRotationAroundAxis(new Vector2f(_mousePosition.X, _mousePosition.Y), new Vector2f(x, y),
                    _visualizer.GetCamera(), Vectorf.UnitY,
                    new Vectorf(
                    Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX)),
                    Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY)),
                    Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ)))), false);
            }

            // Saved after the step, so the next move event yields only the new increment; a name
            // that matches no branch still advances the point.
            _mousePosition.X = x;
            _mousePosition.Y = y;
        }

        /// <summary>
        /// Applies one incremental step. rotationType is SetTransformation's code: 0 to 2 rotate
        /// about X, Y or Z, and 3 to 5 translate. The work builds the local matrix for that step,
        /// the scene work is transformed, and the clearance readout is recomputed from the same
        /// matrix.
        /// </summary>
        private void ApplyTransformation(int rotationType, float transformationValue)
        {
            float[,] transformationLocalMatrix = null;
            _work.SendTransLocalMatrix(ref transformationLocalMatrix, 0, rotationType, transformationValue);
            World3D.Instance.TransformWork((Simulator)Minidiator.Send("MainGetMainSimulator"), ref _work, transformationLocalMatrix, 1);
            CheckZ(ref transformationLocalMatrix);
            // The same variable is filled again, in mode 2, before it positions the gizmo, so the
            // gizmo does not use the step matrix.
            _work.SendTransMatrix(ref transformationLocalMatrix, 0, 2);
            TranslateAxes(transformationLocalMatrix);
        }

        private void ApplyTransformation(float transformationX, float transformationY, float transformationZ,
            float rotationX, float rotationY, float rotationZ, float[,] transMatrix)
        {
            World3D.Instance.TransformWork((Simulator)Minidiator.Send("MainGetMainSimulator"), ref _work, transMatrix, 1);
            CheckZ(ref transMatrix);
            _work.SendTransMatrix(ref transMatrix, 0, 2);
            TranslateAxes(transMatrix);
        }

        /// <summary>
        ///   <para>Processes the mouse button released event.</para>
        /// </summary>
        private void OnMouseUp()
        {
            // Camera mouse control is re-enabled on every release, even when nothing was picked.
            World3D.Instance.SetMouseControl((SimulatorVisualizer)Minidiator.Send("MainGetMainVisualizer"), true);
            if (_pickedID == -1)
            {
                return;
            }
            float[,] transMatrix = null;
            // Mode 0 gives the work's full current matrix. It becomes the newest undo entry, so a
            // whole drag or typed value is one undo step, however many move events it spanned.
            _work.SendTransMatrix(ref transMatrix, 0, 0);
            _previousTransMatrixes.Add(transMatrix);

            // Restores the normal color of the released element.
            UpdateGraphicsColor(false);
        }

        /// <summary>
        /// Moves the axes, the arcs and, when created, the prefab arc to TM. Slot 0 is skipped
        /// because it never holds an element.
        /// </summary>
        private void TranslateAxes(float[,] TM)
        {
            for (int i = 1; i <= 3; i++)
            {
                Viewer.SetTransformation((Simulator)Minidiator.Send("MainGetMainSimulator"), _idAx[i], TM);
                Viewer.SetTransformation((Simulator)Minidiator.Send("MainGetMainSimulator"), _idSegments[i], TM);
                if (_idPrefabRotation != 0)
                {
                    Viewer.SetTransformation((Simulator)Minidiator.Send("MainGetMainSimulator"), _idPrefabRotation, TM);
                }
            }
        }

        /// <summary>
        ///   <para>Loads the view 3D mouse control module.</para>
        /// </summary>
        public void LoadWork(Work work)
        {
            // Sets _work, _visualizer, _triangles, the undo list and the baseline angles that
            // every other handler relies on.
            _work = work;
            World3D.Instance.VisSetChange((Simulator)Minidiator.Send("MainGetMainSimulator"), 1, 1);

            string path = Nesting.GetWFolname(_work).ToString();
            // CheckZ runs on every drag step, and this sampling step of 20 makes it read only
            // about one triangle in twenty.
            ReadSTLfragment(path + "W.stl", ref _triangles, 20);

            // Baselines for UpdateWork's change test, and starting values for the tilt
            // accumulators.
            _originalRotationX = Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationX));
            _originalRotationY = Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationY));
            _originalTranslationZ = Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ));
            _currentAngleX = _originalRotationX;
            _currentAngleY = _originalRotationY;

            Simulator simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
            SimulatorVisualizer visualizer = Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer;
            World3D.Instance.SetStandardPerspective(visualizer, GLDefines.Enum.wsIsometric, Nesting.GetMaterialID(-1, true));

            World3D.Instance.SetMouseControl(visualizer, true);
            // Only this work is shown in the main simulator; the blank and its colour layer are
            // then made visible as well.
            World3D.Instance.ShowOnlyWork(simulator, Convert.ToInt16(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), 0, 1, 1);

            World3D.Instance.Set3DobVisibleTyp(simulator, World3D.Instance.Typ3D.Blank, 1);
            World3D.Instance.Set3DobVisibleTyp(simulator, World3D.Instance.Typ3D.BlankColourLayer, 1);

            _visualizer = visualizer;
            // init grafic objects
            string[] axObject = { "X", "Y", "Z" };
            Blank blank = Nesting.GetBlank();
            // Builds the gizmo from files named by axis letter: i=1 loads X.stl and XYSeg.stl, i=2
            // loads Y.stl and YZSeg.stl, and i=3 loads Z.stl and ZXSeg.stl, since i % 3 wraps 3 to
            // 0 for the second letter.
            for (byte i = 1; i <= 3; i++)
            {
                _idAx[i] = World3D.Instance.Add3Delement(simulator, ApplicationInfo.GetDentalCAMPath() + @"\GE\" + axObject[i - 1] + ".stl", World3D.Instance.Typ3D.GraficElement, blank.GetShape(0), 0, i);
                _idSegments[i] = World3D.Instance.Add3Delement(simulator, ApplicationInfo.GetDentalCAMPath() + @"\GE\" + axObject[i - 1] + axObject[i % 3] + @"Seg.stl", World3D.Instance.Typ3D.GraficSegment, blank.GetShape(0), 0, i);
                int colorArgb = 0, colorSegArgb = 0;
                // Axes are red, green and blue for X, Y and Z. Each arc takes the color of the
                // axis it rotates about: XY is blue for Z, YZ is red for X, ZX is green for Y.
                // These are the groups UpdateGraphicsColor uses.
                if (i == 1) { colorArgb = Color.FromArgb(200, 0, 0).ToArgb(); colorSegArgb = Color.FromArgb(0, 0, 200).ToArgb(); }
                if (i == 2) { colorArgb = Color.FromArgb(0, 200, 0).ToArgb(); colorSegArgb = Color.FromArgb(200, 0, 0).ToArgb(); }
                if (i == 3) { colorArgb = Color.FromArgb(0, 0, 200).ToArgb(); colorSegArgb = Color.FromArgb(0, 200, 0).ToArgb(); }
                Viewer.SetColor(simulator, _idAx[i], Color.FromArgb(colorArgb));
                Viewer.SetColor(simulator, _idSegments[i], Color.FromArgb(colorSegArgb));
            }
            
			// if preabutment work shows the prefabRotationArc
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1)
            {
                // Prefab material adds one rotation arc of type GraficSegment and hides the six
                // gizmo parts, which stay in the scene. The work starts unlocked, with the height
                // panel collapsed.
                _idPrefabRotation = World3D.Instance.Add3Delement(simulator, ApplicationInfo.GetDentalCAMPath() + @"\GE\Prefab-Rotation.stl", World3D.Instance.Typ3D.GraficSegment, blank.GetShape(0), 0, 3);
                Viewer.SetColor(simulator, _idPrefabRotation, Color.FromArgb((Color.FromArgb(200, 0, 0)).ToArgb()));
                for (int i = 1; i < _idAx.Length; i ++)
                {
                    World3D.Instance.Set3DobVisible(simulator, _idAx[i], 0);
                    World3D.Instance.Set3DobVisible(simulator, _idSegments[i], 0);
                }

                DistancePanelVisibility = Visibility.Collapsed;
                IsUnlockSTLActivated = true;
            }
            else
            {
                DistancePanelVisibility = Visibility.Visible;
                IsUnlockSTLActivated = false;
            }

            Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null);
            
            // set previous TM and initial translations
            _currentTransMatrix = null;
            // The mode 0 matrix at load is both the Undo All target and the first undo entry.
            _work.SendTransMatrix(ref _currentTransMatrix, 0, 0);
            _previousTransMatrixes = new List<float[,]>() { _currentTransMatrix };

            float[,] tm = null;
            // The gizmo is placed from the mode 2 matrix, the same mode ApplyTransformation uses
            // after each step.
            _work.SendTransMatrix(ref tm, 0, 2, false);
            TranslateAxes(tm);
            // Fills the height readout and distanceToBlank for the starting pose.
            CheckZ(ref _currentTransMatrix);

            _work.SetTransformationMatrixForOrientationEditing(_currentTransMatrix);
            
            // Limits are computed last and only affect later SetTransformation calls.
            SetXYLimits(_work);
        }

        /// <summary>
        /// Reads an STL and keeps one triangle in every IncStep, leaving slot 0 as a default entry.
        /// For example, 45 triangles with step 20 keep running indices 20 and 40, so Mesh ends with
        /// length 3. Returns 1 on success; on an exception it traces it and returns 0, and Mesh may
        /// already have been replaced by a one-slot array.
        /// </summary>
        private byte ReadSTLfragment(string FN, ref tdFe[] Mesh, byte IncStep)
        {
            int i = 0;
            tdFe[] LocalMesh = null;
            try
            {
                MW_DataGen.ReadSTL(FN, out LocalMesh, out ColoredMeshf soil, false);
                Mesh = new tdFe[1];
                // soil.Triangles only drives the count; each kept triangle is copied from
                // LocalMesh at the running index.
                foreach (var dummy in soil.Triangles)
                {
                    i += 1;
                    if (i % IncStep == 0)
                    {
                        // Grows by one slot for each kept triangle.
                        Array.Resize(ref Mesh, Mesh.Length + 1);
                        Mesh[Mesh.Length - 1] = LocalMesh[i];
                    }
                }
                return 1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
            return 0;
        }
        /// <summary>
        /// Measures how far the sampled mesh, placed by TM, is from the blank's Z limits. It colors
        /// the indicator and stores the smaller clearance, formatted in mm, for the panel and for
        /// UpdateWork.
        /// </summary>
        private void CheckZ(ref float[,] TM)
        {
            float[] Zmin = new float[2];
            CalcZmin(ref Zmin[0], ref Zmin[1], ref TM);
            // Takes the smaller of the lower and upper clearance; for example, lower 9 and upper
            // 11 give 9.
            var minDistU = Zmin.Min();
            // Indicator values other than 1, 2 or 3 leave the previous brush in place.
            var indicator = Nesting.GetIndicatorZSdZminToBlank(minDistU);
            switch (indicator)
            {
                case 1:
                    CurrentHeightStatus = new SolidColorBrush(Colors.Red);
                    break;
                case 2:
                    CurrentHeightStatus = new SolidColorBrush(Colors.Yellow);
                    break;
                case 3:
                    CurrentHeightStatus = new SolidColorBrush(Colors.LightGreen);
                    break;
            }

            distanceToBlank = minDistU;
            HeightText = Format.GAS(minDistU, 2) + " mm";
        }
        /// <summary>
        /// The blank's Z range is ±height/2 plus the material's Z shift; height 20 with shift 1
        /// gives -9 and 11. Each sampled triangle is transformed by TM, and its first vertex's Z is
        /// measured to both limits, keeping the minimum to the lower limit in ZminU and to the
        /// upper in ZminO. If only slot 0 exists the loop does not run, and both stay as passed in,
        /// 0 from CheckZ.
        /// </summary>
        void CalcZmin(ref float ZminU, ref float ZminO, ref float[,] TM)
        {
            float[] Zlimit = new float[2];
            float[] Zdist = new float[2];
            Zlimit[0] = (Nesting.GetHeight() / -2) + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
            Zlimit[1] = (Nesting.GetHeight() / 2) + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
            // Starts at 1 because slot 0 is the default entry; i == 1 seeds both minima with the
            // first sample.
            for (var i = 1; i < _triangles.Length; i++)
            {
                tdFe tri3D = _triangles[i];
                World3D.Instance.TransDfe3D(ref tri3D, ref TM);
                // Positive when the point is above the lower limit and negative below it; the next
                // line is the mirror case for the upper limit.
                Zdist[0] = tri3D.Point1Z - Zlimit[0];
                Zdist[1] = Zlimit[1] - tri3D.Point1Z;
                if (Zdist[0] < ZminU || i == 1) { ZminU = Zdist[0]; }
                if (Zdist[1] < ZminO || i == 1) { ZminO = Zdist[1]; }
            }

        }
        
        /// <summary>
        /// Applies an entered transformation value to the picked element.
        /// </summary>
        /// <param name="value">Translation or rotation value (degrees for rotations).</param>
        private void OnSaveTransformation(object value)
        {
            // The picked element's type decides what the value means. An axis (GraficElement)
            // takes a translation; an arc or the prefab arc (GraficSegment) takes degrees,
            // converted to radians. Other types change nothing but still reach OnMouseUp.
            short type = World3D.Instance.GetTyp((Simulator)Minidiator.Send("MainGetMainSimulator"), _pickedID);
            if (type == World3D.Instance.Typ3D.GraficElement) //X, Y, Z 0
            {
                SetTransformation(0, Convert.ToSingle(value));
            }
            else if (type == World3D.Instance.Typ3D.GraficSegment) //rotationX, rotationY, rotationZ 1
            {
                SetTransformation(1, Convert.ToSingle(value), true);
            }
            // Records the result as an undo step and restores the element's color, as a mouse
            // release would.
            OnMouseUp();
        }


        /// <summary>
        /// Enables translation limits only for block material with a non-negative reference point.
        /// X/Y bounds come from the bounding box of blank shape referencePoint - 1, and Z bounds
        /// from half the blank height.
        /// </summary>
        private void SetXYLimits(Work work)
        {
            _limitBlockMovement = false;
            if (Material.GetMaterialShape(Nesting.GetMaterialID(-1, true)) != ParameterAddresses.CAMMaterialShape.Block)
            {
                return;
            }
            Blank b = Nesting.GetBlank();
            int referencePoint = Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
            if (referencePoint < 0)
            {
                return;
            }
            _limitBlockMovement = true;
            BoundingBoxf2D shapeBoundingBox = b.GetShapeBoundingBox(referencePoint - 1);
            _minX = shapeBoundingBox.LowerLeft.X;
            _maxX = shapeBoundingBox.UpperRight.X;
            _minY = shapeBoundingBox.LowerLeft.Y;
            _maxY = shapeBoundingBox.UpperRight.Y;

            // For example, height 20 gives _minZ -9 and _maxZ 9.
            float zLimit = b.GetHeight() / 2;
            _minZ = -zLimit + 1; //1mm inside STL-Block limit in order to avoid collision algorithm
            _maxZ = zLimit - 1;
        }

        /// <summary>
        /// Set work paramenters depending on where is the data is coming from
        /// </summary>
        /// <param name="objectType">Work Translation or Rotation (0,1)</param>
        /// <param name="value"></param>
        private void SetTransformation(int objectType, float value, bool convertToRadians = false)
        {
            // The picked name selects the branch, as in OnMouseMove. value enters as an increment,
            // and a branch may shrink it to the part actually applied before ApplyTransformation
            // uses it.
            string objectPicked = World3D.Instance.GetName((Simulator)Minidiator.Send("MainGetMainSimulator"), _pickedID);
            int typeTrans = -1; // Variable for the axis direction of movement: X = 3, Y = 4, Z = 5
            // Cleared when a cap or a non-moving snap swallows the step, so ApplyTransformation is
            // skipped.
            bool changesValue = true;
            if (objectType == 0)
            {
                if (objectPicked.Contains("Z.stl"))
                {
                    float oldZ = Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ));
                    float newZ = oldZ + value;
                    if (_limitBlockMovement)
                    {
                        // An out-of-range target is clamped and value shrunk to the clamped part:
                        // oldZ 8, value 3 and _maxZ 9 give newZ 9 and value 1. If the work already
                        // sits at the bound, the step is 0 and the method returns without
                        // transforming.
                        if (newZ < _minZ || newZ > _maxZ)
                        {
                            newZ = newZ > _maxZ ? _maxZ : _minZ;
                            value = newZ - oldZ;
                            if (value == 0)
                            {
                                return;
                            }
                        }
                    }
                    _work.SetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ, newZ);
                    typeTrans = 5;
                }
                else if (objectPicked.Contains("X.stl"))
                {
                    float oldX = Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX));
                    float newX = oldX + value;
                    if (_limitBlockMovement)
                    {
                        if (newX < _minX || newX > _maxX)
                        {
                            // Same clamp for X against the shape's bounding box.
                            newX = newX > _maxX ? _maxX : _minX;
                            value = newX - oldX;
                            if (value == 0)
                            {
                                return;
                            }
                        }
                    }
                    _work.SetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX, newX);
                    typeTrans = 3;
                }
                else if (objectPicked.Contains("Y.stl"))
                {
                    float oldY = Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY));
                    float newY = oldY + value;
                    if (_limitBlockMovement)
                    {
                        if (newY < _minY || newY > _maxY)
                        {
                            // Same clamp for Y.
                            newY = newY > _maxY ? _maxY : _minY;
                            value = newY - oldY;
                            if (value == 0)
                            {
                                return;
                            }
                        }
                    }
                    _work.SetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY, newY);
                    typeTrans = 4;
                }
            }
            else if (objectType == 1)
            {
                if (convertToRadians)
                {
                    // Only typed values are in degrees; drag angles are already radians. For
                    // example, 30 becomes about 0.5236.
                    value = Convert.ToSingle((value * Math.PI) / 180);
                }
                if (objectPicked.Contains("XYSeg.stl"))
                {
                    float currentValue = Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ));
                    // C# % keeps the dividend's sign, so the stored angle stays within (-2π, 2π);
                    // for example, -7 gives about -0.7168.
                    _work.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ, (currentValue + value) % (2 * Math.PI));
                    typeTrans = 2;
                }
                else if (objectPicked.Contains("YZSeg.stl") || objectPicked.Contains("Prefab-Rotation.stl"))
                {
                    float currentValue = Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationX));

                    // Non-prefab material: tilt about X is tracked through _currentAngleX.
                    if(Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 0)
                    {
                        _currentAngleX += value;
                        // Unlocked, the step is applied freely. Locked, the accumulated angle is
                        // written only while it is inside the ±10 degree range; a step that would
                        // leave the range is not applied at all.
                        if (IsUnlockSTLActivated)
                        {
                            _work.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationX, (currentValue + value) % (2 * Math.PI));
                        }
                        else if (_currentAngleX <= 0.17453292519943295 && _currentAngleX >= -0.17453292519943295)// 10 degrees
                        {
                            _work.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationX, _currentAngleX % (2 * Math.PI));
                        }
                        else
                        {
                            changesValue = false;
                        }
                        // The accumulator is clamped after the check, so after an overshoot it
                        // rests at the bound. For example, 0.15 plus 0.05 rejects the step and
                        // leaves 0.17453, and a later reverse step counts from there.
                        if (_currentAngleX < -0.17453292519943295)
                        {
                            _currentAngleX = -0.17453292519943295;
                            
                        }
                        else if (_currentAngleX > 0.17453292519943295)
                        {
                            _currentAngleX = 0.17453292519943295;
                            
                        }

                    }else//Prefabrications
                    {
                        // Prefab: rotation snaps to multiples of 2π / Imp_AbutRotTeiler. With 6
                        // the step is about 1.0472; an accumulated 0.6 rounds to one step, so
                        // 1.0472 is written, and value becomes the difference from the previous
                        // angle, so the scene turns by exactly that step.
                        int teiler = Convert.ToInt32(_work.GetParameter(ParameterAddresses.WorkConstants.Imp_AbutRotTeiler));
                        float currentAngle = Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationX));
                        float angleStep = (float)((2 * Math.PI) / teiler);
                        _accumulatedRotation += Convert.ToSingle(value);
                        _accumulatedRotation %= 2 * (float)Math.PI;

                        float closestStepAngle = (float)Math.Round(_accumulatedRotation / angleStep) * angleStep;
                        _work.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationX, closestStepAngle);

                        // When the snapped angle equals the current one nothing moves and the step
                        // is skipped, while the accumulator keeps growing toward the next step.
                        if (currentAngle != closestStepAngle)
                        {
                            value = closestStepAngle - currentAngle;
                        }
                        else
                        {
                            changesValue = false;
                        }
                    }

                    typeTrans = 0;
                }
                else if (objectPicked.Contains("ZXSeg.stl"))
                {
                    float currentValue = Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationY));
                    // Tilt about Y follows the same unlock, ±10 degree and clamp rules as X, but
                    // the locked write stores _currentAngleY without % 2π.
                    _currentAngleY += value;
                    if (IsUnlockSTLActivated)
                    {
                        _work.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationY, (currentValue + value) % (2 * Math.PI));
                    }
                    else if (_currentAngleY <= 0.17453292519943295 && _currentAngleY >= -0.17453292519943295)// 10 degrees
                    {
                        _work.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationY, _currentAngleY);
                    }
                    else
                    {
                        changesValue = false;
                    }
                    if (_currentAngleY < -0.17453292519943295)
                    {
                        _currentAngleY = -0.17453292519943295;

                    }
                    else if (_currentAngleY > 0.17453292519943295)
                    {
                        _currentAngleY = 0.17453292519943295;

                    }
                    typeTrans = 1;
                }
            }

            // The rotation codes are 0 about X, 1 about Y and 2 about Z, alongside the translation
            // codes given in the comment on typeTrans.
            if (changesValue) ApplyTransformation(typeTrans, value);
        }

        /// <summary>
        ///   <para>Processes the undo last step button command.</para>
        /// </summary>
        private void OnUndoLastStepButtonPressed()
        {
            // Entry 0 is never removed. For example, [M0, M1, M2] drops M2 and restores M1; with
            // only M0 nothing happens.
            if (_previousTransMatrixes.Count >= 2)
            {
                _previousTransMatrixes.RemoveAt(_previousTransMatrixes.Count - 1);
                var matrix =_previousTransMatrixes[_previousTransMatrixes.Count - 1];
                UndoToTransMatrix(matrix);
            }
        }

        private void OnUndoAllButtonPressed()
        {
            // Resets the list to the load-time matrix alone and restores that matrix.
            _previousTransMatrixes.Clear();
            _previousTransMatrixes.Add(_currentTransMatrix);
            UndoToTransMatrix(_currentTransMatrix);
        }

        /// <summary>
        /// Restores a stored absolute matrix in order: parameters (with isFromUndo, which keeps the
        /// tilt accumulators in step and skips UpdateWork), then the scene, the picked element's
        /// color, the gizmo (translation only), the clearance, the orientation-editing matrix and
        /// the drag reference.
        /// </summary>
        private void UndoToTransMatrix(float[,] transMatrix)
        {
            UpdateWorkParameters(transMatrix, true);
            Simulator simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
            World3D.Instance.TransformWork(simulator, ref _work, transMatrix, 1);
            UpdateGraphicsColor(false);
            float[,] noRotationMatrix = RemoveRotationFromMatrix(transMatrix);
            TranslateAxes(noRotationMatrix);
            CheckZ(ref transMatrix);
            _work.SetTransformationMatrixForOrientationEditing(transMatrix);
            // The drag reference is reset from the matrix's X and Z translation.
            ResetMouseCoordinates(transMatrix[0, 3], transMatrix[2, 3]);
            
        }

        private void SetWorkParameters(float[,] TM, bool isFromUndo = false)
        {
            UpdateWorkParameters(TM, isFromUndo);
            Simulator simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
            World3D.Instance.TransformWork(simulator, ref _work, TM, 1);
            float[,] noRotationMatrix = RemoveRotationFromMatrix(TM);
            TranslateAxes(noRotationMatrix);
            CheckZ(ref TM);
            _work.SetTransformationMatrixForOrientationEditing(TM);
            ResetMouseCoordinates(TM[0, 3], TM[2, 3]);
        }

        /// <summary>
        /// Update work with resulting transmatrix value
        /// </summary>
        /// <param name="transMatrix"></param>
        /// <returns></returns>
        private bool UpdateWorkParameters(float[,] transMatrix, bool isFromUndo = false)
        {
            (float angleX, float angleY, float angleZ) eulerXYZ;
            // Prefab shape reads the angles in XYZ order; every other shape reads them in ZXY
            // order.
            if (Material.GetMaterialShape(Nesting.GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Prefab)
            {
                eulerXYZ = ExtractEulerXYZ(transMatrix);
            }
            else
            {
                eulerXYZ = ExtractEulerZXY(transMatrix);
            }
            float rotX = eulerXYZ.Item1;
            float rotY = eulerXYZ.Item2;
            float rotZ = eulerXYZ.Item3;
            // Shifts the tilt accumulators by the change the restore causes: _currentAngleX 0.1,
            // stored RotationX 0.1 and matrix angle 0.05 give 0.05. This must run before the
            // stored rotations are overwritten below.
            if (isFromUndo)
            {
                _currentAngleX += rotX - Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationX));
                _currentAngleY += rotY - Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationY));
            }
            // Translation is read from the fourth column of the matrix.
            _work.SetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX, transMatrix[0, 3]);
            _work.SetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY, transMatrix[1, 3]);
            _work.SetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ, transMatrix[2, 3]);

            _work.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationX, rotX);
            _work.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationY, rotY);
            _work.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ, rotZ);
            // Only the message path recomputes derived workspace data; undo skips it.
            if (!isFromUndo)
            {
                UpdateWork();
            }
            return true;
        }

        private bool AreParametersEqual(float[,] TM, (float angleX, float angleY, float angleZ) tuple)
        {
            if (Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX)) == TM[0, 3] &&
                Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY)) == TM[1, 3] &&
                Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ)) == TM[2, 3] &&
                Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationX)) == tuple.angleX &&
                Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationY)) == tuple.angleY &&
                Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ)) == tuple.angleZ)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Brings derived data in line with the current parameters. When unlocked, the alignment is
        /// set in degrees (0.5236 rad gives 30), this work's four setting-bar elements are removed,
        /// and the work is reloaded into the blank.
        /// </summary>
        private void UpdateWork()
        {
            if (IsUnlockSTLActivated)
            {
                Wimport.SetWorkAlignmentAbsolute(ref _work,
                    (Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationX)) / (float)Math.PI * 180),
                    (Convert.ToSingle(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationY)) / (float)Math.PI * 180));

                StegUtils.Remove3DS(Minidiator.Send("MainGetSettingBarsSimulator") as Simulator, World3D.Instance.Typ3D.WorkS0, Convert.ToInt16(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)));
                StegUtils.Remove3DS(Minidiator.Send("MainGetSettingBarsSimulator") as Simulator, World3D.Instance.Typ3D.WorkS1, Convert.ToInt16(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)));
                StegUtils.Remove3DS(Minidiator.Send("MainGetSettingBarsSimulator") as Simulator, World3D.Instance.Typ3D.WorkUndercut, Convert.ToInt16(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)));
                StegUtils.Remove3DS(Minidiator.Send("MainGetSettingBarsSimulator") as Simulator, World3D.Instance.Typ3D.Attachment, Convert.ToInt16(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)));

                World3D.Instance.LoadWorkInBlank(_work, Minidiator.Send("MainGetMainSimulator") as Simulator, Nesting.GetBlank(), 0, "", 0, 0, 0, 0, 0, 0, 0, false, Convert.ToBoolean(Mediator.Instance.Send("PropertiesGetWorkspaceStatus")));
            }

            // analyze transformation changes and update workspace if needed
            if (Math.Abs(_originalRotationX - Convert.ToDouble(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationX))) > 0.00001f ||
                Math.Abs(_originalRotationY - Convert.ToDouble(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationY))) > 0.00001f ||
                Math.Abs(_originalTranslationZ - Convert.ToDouble(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ))) > 0.00001f ||
                IsUnlockSTLActivated)
            {
                Wimport.RecalcWorkspace(ref _work, false); // calculate new workspace
                World3D.Instance.Remove3D((Simulator)Minidiator.Send("MainGetMainSimulator"), World3D.Instance.Typ3D.WorkSpace, Convert.ToInt16(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)));
                if (Material.ShowWorkSpace(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    // A MinCClampPointX that parses as a float selects the closed collision-check
                    // mesh as the shown workspace; otherwise WS.stl is shown.
                    if (float.TryParse(_work.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out float result))
                    {
                        World3D.Instance.Add3Delement((Simulator)Minidiator.Send("MainGetMainSimulator"), $"{Nesting.GetWFolname(_work)}blank_collcheck_closed.stl", World3D.Instance.Typ3D.WorkSpace, Nesting.GetBlank().GetShape(0), Convert.ToInt16(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), 0, 0);
                    }
                    else
                    {
                        World3D.Instance.Add3Delement((Simulator)Minidiator.Send("MainGetMainSimulator"), $"{Nesting.GetWFolname(_work)}WS.stl", World3D.Instance.Typ3D.WorkSpace, Nesting.GetBlank().GetShape(0), Convert.ToInt16(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), 0, 0);
                    }
                }
            }

            // create WST.stl
            string pathWS = Nesting.GetWFolname(_work).ToString() + "WS.stl";
            // Locked only: WS.stl is copied to WST.stl, transformed by the full mode 0 matrix, and
            // the work is flagged as tilted. The old copy is deleted first because File.Copy
            // without overwrite throws when the target exists.
            if (!IsUnlockSTLActivated && File.Exists(pathWS))
            {
                float[,] tm = null;
                string pathWST = Nesting.GetWFolname(_work).ToString() + "WST.stl";
                if (File.Exists(pathWST)) { File.Delete(pathWST); }
                File.Copy(pathWS, pathWST);
                _work.SendTransMatrix(ref tm, 0, 0, true);
                float x = 0, y = 0;
                MW_DataGen.TransSTL(pathWST, ref tm, ref x, ref y, 0, true);
                _work.SetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted, 1);
            }
            // Create flag for the btninfo
            _work.SetParameter(ParameterAddresses.WorkConstants.Nest_dZminToBlank, distanceToBlank);
        }
        /// <summary>
        /// Builds a matrix that keeps only the translation of the given matrix
        /// </summary>
        /// <param name="TM"></param>
        /// <returns></returns>
        private float[,] RemoveRotationFromMatrix(float[,] TM)
        {
            // Keeps the fourth column and puts identity in the rest. For example, translation (5,
            // 2, -3) stays in column 3 with a unit rotation block. The loop bounds come from TM,
            // so TM is expected to be 4x4.
            float[,] noRotationTM = new float[4, 4];
            for (int row = 0; row < TM.GetLength(0); row++)
            {
                for (int col = 0; col < TM.GetLength(1); col++)
                {
                    if (row == col)
                    {
                        noRotationTM[row, col] = 1;
                    }
                    else if (col == 3) // The fourth column, which could contain translation.
                    {
                        noRotationTM[row, col] = TM[row, col];
                    }
                    else
                    {
                        noRotationTM[row, col] = 0;
                    }
                }
            }
            return noRotationTM;
        }

        /// <summary>
        /// X is scaled by cos(π/3) = 0.5, so translation X 10 gives 5; Y takes the value passed in,
        /// which the callers take from the matrix's Z translation.
        /// </summary>
        private void ResetMouseCoordinates(float x, float y)
        {
            // Used in undo transformations
            _mousePosition.X = Convert.ToSingle(x * Math.Cos(Math.PI / 3));
            _mousePosition.Y = y;
        }

        /// <summary>
        /// Extract the Euler angles from a 4x4 transformation matrix.
        /// </summary>
        /// <param name="matrix4x4">The 4x4 matrix from which to extract the angles.</param>
        /// <returns>A tuple containing the three Euler angles (in radians).</returns>
        public static (float angleX, float angleY, float angleZ) ExtractEulerAnglesFrom4x4(float[,] matrix4x4)
        {
            // Extract the rotation components.
            float xx = matrix4x4[0, 0];
            float xy = matrix4x4[0, 1];
            float xz = matrix4x4[0, 2];

            float yx = matrix4x4[1, 0];
            float yy = matrix4x4[1, 1];
            float yz = matrix4x4[1, 2];

            float zx = matrix4x4[2, 0];
            float zy = matrix4x4[2, 1];
            float zz = matrix4x4[2, 2];

            float angleX, angleY, angleZ;

            // Check for singularities
            if (Math.Abs(zx) != 1)
            {
                // Angles for an Rz·Ry·Rx product: m[2,0] is -sin Y, m[2,1] and m[2,2] give X, and
                // m[1,0] and m[0,0] give Z. The identity matrix gives all zeros.
                angleY = Convert.ToSingle(Math.Asin(-zx));
                angleX = Convert.ToSingle(Math.Atan2(zy, zz));
                angleZ = Convert.ToSingle(Math.Atan2(yx, xx));
            }
            else
            {
                // Gimbal lock
                angleY = zx == -1 ? Convert.ToSingle(Math.PI / 2) : Convert.ToSingle(-Math.PI / 2);
                // Reached only when m[2,0] is exactly ±1. X is fixed at 0 and the remaining turn
                // is put into Z.
                angleX = 0;
                angleZ = Convert.ToSingle(Math.Atan2(-xy, xz));
            }

            return (angleX, angleY, angleZ); // Returning the Euler angles
        }

        /// <summary>
        /// Extracts the Euler angles of a matrix built in ZXY order with column vectors
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public static (float angleX, float angleY, float angleZ) ExtractEulerZXY(float[,] m)
        {
            float angleX, angleY, angleZ;
            // For R = Rz·Rx·Ry, m[2,1] is sin X, m[0,1] and m[1,1] give Z, and m[2,0] and m[2,2]
            // give Y. A pure 30 degree X rotation has m[2,1] 0.5, giving X about 0.5236 and Y and
            // Z 0.
            if (Math.Abs(m[2, 1]) < 1f)
            {
                angleX = (float)Math.Asin(m[2, 1]);
                angleZ = (float)Math.Atan2(-m[0, 1], m[1, 1]);
                angleY = (float)Math.Atan2(-m[2, 0], m[2, 2]);
            }
            else
            {
                // At ±90 degrees about X, Z is set to 0 and the combined turn is put into Y.
                angleX = m[2, 1] > 0f ? Convert.ToSingle(Math.PI / 2) : -(Convert.ToSingle(Math.PI / 2));
                angleZ = 0;
                angleY = (float)Math.Atan2(m[0, 2], m[0, 0]);
            }
            return (angleX, angleY, angleZ);
        }

        /// <summary>
        /// Extracts the Euler angles of a matrix built in XYZ order with column vectors
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public static (float angleX, float angleY, float angleZ) ExtractEulerXYZ(float[,] m)
        {
            float angleX, angleY, angleZ;
            // For R = Rx·Ry·Rz, m[0,2] is sin Y, m[0,1] and m[0,0] give Z, and m[1,2] and m[2,2]
            // give X.
            if (Math.Abs(m[0, 2]) < 1)
            {
                angleY = (float)Math.Asin(m[0,2]);
                angleZ = (float)Math.Atan2(-m[0,1], m[0, 0]);
                angleX = (float)Math.Atan2(-m[1,2], m[2, 2]);

            }
            else
            {
                angleY = (m[0,2] > 0f) ? (float)(Math.PI / 2) : -(float)(Math.PI / 2);
                angleZ = 0;
                angleX = (float)Math.Atan2(m[2,0], m[1,0]);
            }

            // When Z comes out within 0.001 of ±π, the sign of the X angle is flipped.
            if (Math.Abs(angleZ) > Math.PI - 0.001f)
            {
                angleX = -angleX;
            }

            return (angleX, angleY, angleZ);
        }

        /// <summary>
        /// Acts only while locked. It writes the clamped tilt accumulators into the work, rebuilds
        /// the mode 0 matrix from them and moves the work, then refreshes the orientation-editing
        /// matrix and the clearance. IsUnlockSTLActivated itself is not changed here.
        /// </summary>
        private void OnUnlockSTLFromBlank()
        {
            if (!IsUnlockSTLActivated)
            {
                _work.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationX, _currentAngleX);
                _work.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationY, _currentAngleY);
                float[,] transformationMatrix = new float[4, 4];
                _work.SendTransMatrix(ref transformationMatrix, 0, 0);
                World3D.Instance.TransformWork((Simulator)Minidiator.Send("MainGetMainSimulator"), ref _work, transformationMatrix, 1);
                _work.SetTransformationMatrixForOrientationEditing(transformationMatrix);
                CheckZ(ref transformationMatrix);
            }
        }
        /// <summary>
        /// Plain pair of origin and direction; GetRays fills two of these per drag step.
        /// </summary>
        public struct Ray
        {
            public Vectorf Origin;
            public Vectorf Direction;

            public Ray(Vectorf origin, Vectorf direction)
            {
                Origin = origin;
                Direction = direction;
            }
        }
        /// <summary>
        /// Highlights the picked element or restores its normal color
        /// </summary>
        /// <param name="isSelected"></param>
        private void UpdateGraphicsColor(bool isSelected)
        {
            // Groups follow the color scheme set in LoadWork: X axis, YZ arc and prefab arc red; Y
            // axis and ZX arc green; Z axis and XY arc blue. A selected element gets the lighter
            // shade, and an id outside all groups gets ARGB 0.
            int colorArgb = 0;
            if (isSelected)
            {
                if (_pickedID == _idAx[1] || _pickedID == _idSegments[2] || _pickedID == _idPrefabRotation)
                {
                    colorArgb = Color.FromArgb(255, 102, 102).ToArgb();
                }
                else if (_pickedID == _idAx[2] || _pickedID == _idSegments[3])
                {
                    colorArgb = Color.FromArgb(102, 255, 102).ToArgb();
                }
                else if (_pickedID == _idAx[3] || _pickedID == _idSegments[1])
                {
                    colorArgb = Color.FromArgb(102, 102, 255).ToArgb();
                }
            }
            else
            {
                if (_pickedID == _idAx[1] || _pickedID == _idSegments[2] || _pickedID == _idPrefabRotation)
                {
                    colorArgb = Color.FromArgb(200, 0, 0).ToArgb();
                }
                else if (_pickedID == _idAx[2] || _pickedID == _idSegments[3])
                {
                    colorArgb = Color.FromArgb(0, 200, 0).ToArgb();
                }
                else if (_pickedID == _idAx[3] || _pickedID == _idSegments[1])
                {
                    colorArgb = Color.FromArgb(0, 0, 200).ToArgb();
                }
            }

            Viewer.SetColor((Simulator)Minidiator.Send("MainGetMainSimulator"), _pickedID, Color.FromArgb(colorArgb));
        }

        /// <summary>
        /// CalculateTranslationAlongAxis calculates the translation of an object, based on camera movement
        /// and position changes along one axis.
        /// </summary>
        /// <param name="rayStart">Ray that projects camera movement on deltaMouse in screen space.</param>
        /// <param name="rayEnd">Ray that projects camera movement with the end position in screen space.</param>
        /// <param name="axisOrigin">One position on the axis.</param>
        /// <param name="axisDirection">Direction vector of the axis.</param>
        /// <returns></returns>
        public float CalculateTranslationAlongAxis(Ray rayStart, Ray rayEnd, Vectorf axisOrigin, Vectorf axisDirection)
        {
            // axisOrigin cancels out, so the result is the movement of the ray origin projected on
            // axisDirection. For example, origins moving by (2, 1, 0) with UnitX give 2.
            Vectorf ax = rayStart.Origin - axisOrigin;
            Vectorf b = rayEnd.Origin - axisOrigin;
            float ads = ax * axisDirection;
            float bds = b * axisDirection;

            return  bds - ads;
        }

        public float CalculateTranslationAlongDirection(Vector2f screenPosStart, Vector2f screenPosEnd,
            Camera camera, Vectorf axisDirection)
        {
            GetRays(screenPosStart, screenPosEnd, out Ray rayStart, out Ray rayEnd);
            // The camera position is only a reference point, and it drops out of the difference.
            Vectorf axisOrigin = camera.Position;

            return CalculateTranslationAlongAxis(rayStart, rayEnd, axisOrigin, axisDirection);
        }
        /// <summary>
        /// Both rays use the picked node's global matrix and the current client size, so they share
        /// one frame; the picked id must resolve to a MachineGeometryNode.
        /// </summary>
        private void GetRays(Vector2f screenPosStart, Vector2f screenPosEnd, out Ray rayStart, out Ray rayEnd)
        {
            SimulatorVisualizer visualizer = Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer;
            Simulator simulator = Minidiator.Send("MainGetMainSimulator") as Simulator;
            var workItem = simulator.GetNodeById(_pickedID) as MachineGeometryNode;
            Viewer.GetMouseRay(visualizer, screenPosStart.X, screenPosStart.Y, workItem.GlobalMatrix,
                visualizer.ClientSize.X, visualizer.ClientSize.Y, out Vectorf origin, out Vectorf direction);

            rayStart = new Ray(origin, direction);

            Viewer.GetMouseRay(visualizer, screenPosEnd.X, screenPosEnd.Y, workItem.GlobalMatrix,
                visualizer.ClientSize.X, visualizer.ClientSize.Y, out origin, out direction);

            rayEnd = new Ray(origin, direction);
        }

        /// <summary>
        /// Returns the angle in radians between the directions from the projected pivot to the
        /// start and end mouse points. A start right of the pivot and an end below it give ±π/2,
        /// with the sign settled by ComputeSignedAngle.
        /// </summary>
        public float CalculateRotationAroundAxis(Vector2f screenPosStart, Vector2f screenPosEnd, 
            Camera camera, Vectorf axisDirection, Vectorf rotationCenter)
        {
            // Proyectar el centro de rotación en el espacio de pantalla
            Vector2f centerScreen = ProjectToScreen(rotationCenter, camera);

            // Calcular los vectores desde el centro de rotación hasta los puntos de inicio y fin
            Vector2f vecStart = (screenPosStart - centerScreen).Normalized();
            Vector2f vecEnd = (screenPosEnd - centerScreen).Normalized();

            // Calcular el ángulo firmado considerando el eje de rotación
            return ComputeSignedAngle(vecStart, vecEnd, axisDirection, camera);
        }

        private Vector2f ProjectToScreen(Vectorf worldVector, Camera camera)
        {
            // Only the client size comes from the visualizer; the matrices come from the camera
            // passed in.
            SimulatorVisualizer visualizer = Minidiator.Send("MainGetMainVisualizer") as SimulatorVisualizer;

            // Obtener la matriz de vista del cámara
            TransformationMatrix viewMatrix = camera.GetViewMatrix();

            // Obtener la matriz de proyección del cámara con la biblioteca Open GL
            TransformationMatrix projectionMatrix = camera.GetProjectionMatrix(Camera.GraphicsLibrary.GlOpenGl);

            // Calcular la matriz de vista-proyección
            TransformationMatrix viewProjectionMatrix = projectionMatrix * viewMatrix;

            // Transformar el punto mundial en coordenadas de pantalla
            Vectorf screenPosition = worldVector.TransformedPoint(viewProjectionMatrix);

            // Obtener las dimensiones de la pantalla
            float screenWidth = visualizer.ClientSize.X;
            float screenHeight = visualizer.ClientSize.Y;

            // Convertir las coordenadas en el espacio de pantalla
            float screenX = (screenPosition.X + 1) * 0.5f * screenWidth;
            // Device coordinates in -1..1 map to pixels with Y flipped: device (0, 0) in an
            // 800x600 view gives (400, 300), and device Y = 1 gives screen Y 0 at the top.
            float screenY = (1 - (screenPosition.Y + 1) * 0.5f) * screenHeight;

            return new Vector2f(screenX, screenY);
        }

        private float ComputeSignedAngle(Vector2f vec1, Vector2f vec2, Vectorf axisDirection, Camera camera)
        {
            // Calcular el ángulo firmado considerando el eje de rotación
            float dotProduct = vec1.Y * vec2.Y + vec1.X * vec2.X;
            // atan2 of the 2D cross and dot products gives a signed angle in -π..π; for example,
            // (1, 0) to (0, 1) gives π/2.
            float angle = Convert.ToSingle(Math.Atan2(vec1.X * vec2.Y - vec1.Y * vec2.X, dotProduct));

            // Determinar la dirección de rotación basada en la dirección de vista y el eje de rotación
            Vectorf viewDirection = camera.ViewDirection;
            // Vectorf * Vectorf yields a scalar here; when it is negative, meaning the camera
            // looks against the axis, the sign of the angle is flipped.
            float crossProduct = viewDirection * axisDirection;

            // Ajustar el ángulo basado en la dirección de rotación
            if (crossProduct < 0)
            {
                angle = -angle;
            }

            return angle;
        }
    }
}
