/*
 * Lets the user add, move and delete support drops on one work's model, then either writes the
 * result back or discards it. LoadWork must run first: it copies the work's Drop#.stl files into
 * an edit folder and fills the drops array. Mouse and command messages then act on those copies
 * and on 3D elements in the main simulator. Confirming (STLEditDropsUpdate) fits each kept drop to
 * the surface, renumbers the drops and copies them into the work folder. Cancelling shows the
 * original elements again and leaves the work folder as it was.
 */
using System;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using DentalCAM.ViewModels.Module;
using System.IO;
using MeldeRix;
using System.Collections.Generic;
using DentalCAM.Utils;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
    public class STLEditDropsViewModel : ViewModelBase
    {


        #region Properties

        /// <summary>
        /// The work being edited, set by LoadWork; every later method reads its drops, parameters
        /// and folder through it.
        /// </summary>
        private Work _work;
        /// <summary>
        /// Blank shape chosen in LoadWork; its BlankHeight gives the Z at which drop meshes are
        /// built and trimmed.
        /// </summary>
        private Blank.Shape _shape;

        /// <summary>
        /// Per-drop edit state, indexed by drop number from 1 so that index i matches the file
        /// Drop{i}.stl.
        /// </summary>
        struct Drop
        {
            /// <summary>
            /// Position and the two diameters; X/Y are the values saved back to the work on
            /// confirm.
            /// </summary>
            public Work.DropData DropData;
            /// <summary>
            /// Set by delete mode or by a failed trim; such drops are skipped by picking and by
            /// saving.
            /// </summary>
            public bool IsDeleted;
            /// <summary>
            /// ID of the 3D element the work already had for this drop, or 0 for drops added in
            /// this session.
            /// </summary>
            public short ID3D_O;
            /// <summary>
            /// ID of the 3D element created during editing, or 0 until one exists; MouseMoveDrop
            /// can only move drops whose ID here is not 0.
            /// </summary>
            public short ID3D_N;
        }

        /// <summary>
        /// Bound to the work setting DDrops1, which Diameter0 of a new drop is taken from.
        /// </summary>
        public decimal DZeroSliderValue
        {
            get { return _DZeroSliderValue; }
            set
            {
                _DZeroSliderValue = value;
                OnPropertyChanged("DZeroSliderValue");
            }
        }

        /// <summary>
        /// Bound to the work setting DDrops, which Diameter1 of a new drop is taken from;
        /// OnDSliderValueChanged keeps it at least as large as DZeroSliderValue.
        /// </summary>
        public decimal DOneSliderValue
        {
            get { return _DOneSliderValue; }
            set
            {
                _DOneSliderValue = value;
                OnPropertyChanged("DOneSliderValue");
            }
        }

        /// <summary>
        /// Selected tab: 0 means add/move mode and 1 means delete mode, turned into DropAction by
        /// TabButtonPressedCommand.
        /// </summary>
        public int CurrentlySelectedIndex
        {
            get { return _currentlySelectedIndex; }
            set
            {
                _currentlySelectedIndex = value;
                OnPropertyChanged("CurrentlySelectedIndex");
            }
        }

        #endregion

        #region Command Properties

        /// <summary>
        /// Ignores its parameter and sets DropAction to CurrentlySelectedIndex + 1, so
        /// CurrentlySelectedIndex has to be set before it runs.
        /// </summary>
        public DelegateCommand TabButtonPressedCommand { get; private set; }
        public DelegateCommand DSliderValueChangedCommand { get; private set; }
        public DelegateCommand CofirmButtonPressedCommand { get; private set; }
        public DelegateCommand CancelEditDropsButtonPressedCommand { get; private set; }
        #endregion

        #region private methods

        /// <summary>
        /// Work folder string, joined directly with "Drop" + number + ".stl".
        /// </summary>
        private string _workDir;
        /// <summary>
        /// Ends with a backslash so file names can be appended by plain string concatenation.
        /// </summary>
        private string _editDir;
        /// <summary>
        /// Number of drops when editing began; Cancel shows the original elements for indices 1 up
        /// to this count.
        /// </summary>
        private short mAnzBevoreEdit;
        /// <summary>
        /// Drop picked by the last click; 0 means none, and MouseUpDrop resets it to 0.
        /// </summary>
        private short _selectedDropIdx;
        /// <summary>
        /// 1 = add or move drops, 2 = delete drops.
        /// </summary>
        private byte DropAction;
        private const double GRID_STEP = 0.8;
        const float CLEARANCE = 4f;
        // number of facets for circle
        const short SEGMENT_COUNT = 24;
        const string DROP_FILENAME = "Drop.stl";
        // + Drop#.Stl

        private Drop[] _drops;
        private decimal _DZeroSliderValue;
        private decimal _DOneSliderValue;
        private int _currentlySelectedIndex;

        #endregion

        // Receive message from MainViewModel
        public STLEditDropsViewModel()
        {
            // The constructor wires the UI commands and registers message handlers, so the main
            // view model drives this class by message name.
            TabButtonPressedCommand = new DelegateCommand(parameter =>
            {
                DropAction = Convert.ToByte(CurrentlySelectedIndex + 1);
            });
            DSliderValueChangedCommand = new DelegateCommand(parameter =>
            {
                OnDSliderValueChanged(parameter);
            });
            CofirmButtonPressedCommand = new DelegateCommand(parameter =>
            {
                STLEditDropsUpdate();
            });
            CancelEditDropsButtonPressedCommand = new DelegateCommand(parameter =>
            {
                STLEditDropsCancel();
            });

            Minidiator.Register("STLEditDropsCallDefine", parameter => { Define(); });
            Minidiator.Register("STLEditDropsUpdate", parameter => { STLEditDropsUpdate(); });
            Minidiator.Register("STLEditDropsCancel", parameter => { STLEditDropsCancel(); });
            Minidiator.Register("STLEditDropsCallLoadWork", parameter => { LoadWork((Work)parameter); });
            // Mouse messages carry an object array of button, X and Y.
            Minidiator.Register("STLEditDropsCallMouseMoveDrop", parameter =>
            {
                var param = (object[])parameter;
                MouseMoveDrop(Convert.ToInt16(param[0]), Convert.ToSingle(param[1]), Convert.ToSingle(param[2]));
            });
            Minidiator.Register("STLEditDropsCallMouseUpDrop", parameter => { MouseUpDrop(Convert.ToInt16(parameter)); });
            Minidiator.Register("STLEditDropsCallMouseClickDrop", paramater =>
            {
                var param = (object[])paramater;
                MouseClickDrop(Convert.ToInt16(param[0]), Convert.ToSingle(param[1]), Convert.ToSingle(param[2]));
            });
        }

        // Load slider values from settings
        public void Define()
        {
            // Both sliders are seeded from the same settings that OnDSliderValueChanged writes
            // back.
            DOneSliderValue = Convert.ToDecimal(GlobalV.S[ParameterAddresses.HK.Set.DDrops].GetVal());
            DZeroSliderValue = Convert.ToDecimal(GlobalV.S[ParameterAddresses.HK.Set.DDrops1].GetVal());
        }

        /// <summary>
        /// Starts an edit session for one work and must run before any mouse message or confirm.
        /// Afterwards _drops holds DropCount + 1 slots with slot 0 unused, each edit file is a copy
        /// of the work's drop file, and the mode is add/move.
        /// </summary>
        public void LoadWork(Work work)
        {
            _work = work;
            // Block material picks the blank by the work's reference point (1-based, hence the -
            // 1); other shapes use blank 0.
            _shape = Material.GetMaterialShape(Nesting.GetMaterialID()) == ParameterAddresses.CAMMaterialShape.Block
                ? Nesting.Blank.GetShape(Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint)) - 1)
                : Nesting.Blank.GetShape(0);
            World3D.Instance.SetStandardPerspective(Minidiator.Send("MainGetMainVisualizer", null) as SimulatorVisualizer, 0, _shape.MaterialID, 0, false, 0f, 0f, 0f, 0f, 0, 0, false);

            _workDir = Nesting.GetWFolname(_work).ToString();
            _editDir = Path.Combine(ApplicationInfo.UserDataPath, "Edit\\");
            if (!Directory.Exists(_editDir))
            {
                Directory.CreateDirectory(_editDir);
            }

            // creating array with length of count + 1st element unused
            _drops = new Drop[_work.DropCount() + 1];
            // get all existing stl drops & data
            for (short i = 1; i <= _work.DropCount(); i++)
            {
                // Overwrites any copy left in the edit folder, so editing always starts from the
                // work's current drop files.
                File.Copy(_workDir + "Drop" + i + ".stl", _editDir + "Drop" + i + ".stl", true);
                _drops[i].DropData = _work.GetDropData(i);
                // Looks up the ID of the drop's existing 3D element, so it can later be hidden,
                // removed or shown again.
                _drops[i].ID3D_O = World3D.Instance.SendID3D(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, World3D.Instance.Typ3D.Drops, Convert.ToInt16(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), i);
            }
            mAnzBevoreEdit = _work.DropCount();
            World3D.Instance.ShowOnlyWork(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, Convert.ToInt16(work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), 1, 0, 0, 0);
            // Index first, then the command: the command derives DropAction from the index, giving
            // 1 (add/move).
            CurrentlySelectedIndex = 0;
            TabButtonPressedCommand.Execute(1);
        }

        /// <summary>
        /// Remembers starting point of drag movement
        /// </summary>
        /// <param name="button">Which button was pressed</param>
        /// <param name="x">X-Coordinate of mouse pointer</param>
        /// <param name="y">Y-Coordinate of mouse pointer</param>
        public void MouseClickDrop(short button, float x, float y)
        {
            // Only button 1 picks drops; the other mouse messages handle mode switching and
            // dragging.
            if (button == 1)
            {
                // Find next DropPoint within 2.5 mm
                FindNextDrop(x, y, 2.5f);
                // if add drop then create new drop or show existing drop
                if (DropAction == 1)
                {
                    // No live drop within range, so a new drop is appended. The array grows by one
                    // and the new index is the old length, e.g. 3 original drops (length 4) give
                    // drop number 4.
                    if (_selectedDropIdx == 0)
                    {
                        // Expand drops array for new drop
                        _selectedDropIdx = (short)_drops.Length;
                        // The mesh is built at the origin and placed later by MouseMoveDrop; the
                        // template Drop.stl is copied to the drop's own numbered file so the next
                        // drop can reuse the template.
                        Array.Resize(ref _drops, _selectedDropIdx + 1);

                        // Apply the configured support diameters 1 and 0
                        _drops[_selectedDropIdx].DropData.Diameter1 = Convert.ToSingle(GlobalV.S[ParameterAddresses.HK.Set.DDrops].GetVal());
                        _drops[_selectedDropIdx].DropData.Diameter0 = Convert.ToSingle(GlobalV.S[ParameterAddresses.HK.Set.DDrops1].GetVal());
                        // New STL-data for drop
                        GenDropVLG(_drops[_selectedDropIdx].DropData.Diameter0, _drops[_selectedDropIdx].DropData.Diameter1);
                        // Copy new data to unused file
                        File.Copy(_editDir + DROP_FILENAME, _editDir + "Drop" + _selectedDropIdx + ".stl", true);
                        // Add the new data to the simulation
                        _drops[_selectedDropIdx].ID3D_N = World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, _editDir + "Drop" + _selectedDropIdx + ".stl", World3D.Instance.Typ3D.Drops, _shape, -1, _selectedDropIdx, 1);
                    }
                    else
                    {
                        // An existing drop with no edit element yet, such as an original from the
                        // work, is swapped for a freshly generated element so that it can be
                        // moved. Its old element is hidden, not removed.
                        if (_drops[_selectedDropIdx].ID3D_N == 0)
                        {
                            // reused and deleted drop, generate STL-data with additional parameters, old parameters are not saved with it, this is a bug but because of picking reasons probably unavoidable
                            GenDropVLG(_drops[_selectedDropIdx].DropData.Diameter0, _drops[_selectedDropIdx].DropData.Diameter1);
                            // make old drop invisible
                            World3D.Instance.Set3DobVisible(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, _drops[_selectedDropIdx].ID3D_O, 0);
                            // Copy new data to unused file
                            File.Copy(_editDir + DROP_FILENAME, _editDir + "Drop" + _selectedDropIdx + ".stl", true);
                            // Add the new data to the simulation
                            _drops[_selectedDropIdx].ID3D_N = World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, _editDir + "Drop" + _selectedDropIdx + ".stl", World3D.Instance.Typ3D.Drops, _shape, -1, _selectedDropIdx, 1);
                        }
                    }
                    // Runs for new, swapped and already-edited drops alike, then snaps the drop to
                    // the click point, which also sets its X/Y.
                    World3D.Instance.Set3DobVisible(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, _drops[_selectedDropIdx].ID3D_N, 1);
                    // Move the drop to the current mouse position
                    MouseMoveDrop(button, x, y);
                }
                // Mark drop for deletion
                else
                {
                    // Deletion only marks the drop and hides its elements; files and array slots
                    // stay until confirm, so Cancel can still restore originals.
                    if (_selectedDropIdx > 0)
                    {
                        _drops[_selectedDropIdx].IsDeleted = true;
                        if (_drops[_selectedDropIdx].ID3D_N > 0)
                        {
                            World3D.Instance.Set3DobVisible(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, _drops[_selectedDropIdx].ID3D_N, 0);
                        }
                        if (_drops[_selectedDropIdx].ID3D_O > 0)
                        {
                            World3D.Instance.Set3DobVisible(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, _drops[_selectedDropIdx].ID3D_O, 0);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Drags drop with mouse
        /// </summary>
        /// <param name="button">Which button is pressed</param>
        /// <param name="x">X-Coordinate of mouse pointer</param>
        /// <param name="y">Y-Coordinate of mouse pointer</param>
        public void MouseMoveDrop(short button, float x, float y)
        {
            // Dragging only follows button 1 and a drop picked by the last click that already has
            // an edit element.
            if (button != 1) return;

            if (_selectedDropIdx == 0) return;

            if (_drops[_selectedDropIdx].ID3D_N == 0) return;

            _drops[_selectedDropIdx].DropData.X = x;
            _drops[_selectedDropIdx].DropData.Y = y;
            float[,] transMatrix = null;
            // Only the edit element is moved by the transformation; the STL file stays at the
            // origin until STLEditDropsUpdate places it.
            World3D.Instance.GetTransMatrix(x, y, 0, 0, 0, 0, ref transMatrix);
            Viewer.SetTransformation(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, _drops[_selectedDropIdx].ID3D_N, transMatrix);
        }

        /// <summary>
        /// Stop dragging
        /// </summary>
        /// <param name="Button">Which button was pressed</param>
        public void MouseUpDrop(short Button)
        {
            // Button 2 switches between modes: delete mode goes back to add/move mode, any other
            // mode goes to delete mode.
            if (Button == 2)
            {
                // Change drop state
                if (DropAction == 2)
                {
                    CurrentlySelectedIndex = 0;
                    TabButtonPressedCommand.Execute(1);
                }
                else
                {
                    CurrentlySelectedIndex = 1;
                    TabButtonPressedCommand.Execute(2);
                }
            }
            // Clearing the selection makes later move messages do nothing until the next click
            // picks a drop.
            _selectedDropIdx = 0;
        }

        /// <summary>
        /// Determines closest drop to mouse pointer and a maximum drag-distance
        /// </summary>
        /// <param name="X">Current X-Coordinate of mouse</param>
        /// <param name="Y">Current Y-Coordinate of mouse</param>
        /// <param name="Range">Maximum drag-distance</param>
        private void FindNextDrop(float X, float Y, float Range)
        {
            // Sets _selectedDropIdx to the live drop closest to (X, Y) whose distance is below
            // Range, or to 0 if none is in range. With Range 2.5 and the mouse at (0,0), a drop at
            // (3,4) is 5 away and ignored, while a drop at (1,1) is about 1.41 away and chosen.
            short i;
            float RangeCalc;
            float RangeMax = 0;

            float buffer = 0;

            // Slot 0 is unused, so the scan starts at 1.
            for (i = 1; i < _drops.Length; i++)
            {
                if (_drops[i].IsDeleted == false)
                {
                    // Get distance between current drop and mouse pointer
                    RangeCalc = Convert.ToSingle(Math.Pow(Math.Pow(X - _drops[i].DropData.X, 2) + Math.Pow(Y - _drops[i].DropData.Y, 2), 0.5));

                    // Strictly less than Range: a drop exactly 2.5 away is not picked.
                    if (RangeCalc < Range)
                    {
                        // Determine closest drop
                        if (RangeMax == 0 || RangeCalc < buffer)
                        {
                            // RangeMax stores the index of the best drop, not a distance; buffer
                            // holds that drop's distance.
                            RangeMax = i;
                            buffer = RangeCalc;
                        }
                    }
                }
            }
            _selectedDropIdx = Convert.ToInt16(RangeMax);
        }

        /// <summary>
        /// Adds new drop in VLG-data format
        /// </summary>
        /// <param name="diameter0">Diameter on 0 </param>
        /// <param name="diameter1">Diameter on 1</param>
        private void GenDropVLG(float diameter0, float diameter1)
        {
            // Writes a drop mesh centred at the origin into the template Drop.stl. For each of the
            // 24 segments it emits three facets: one cap facet toward the centre at half the blank
            // height, and two side facets joining the Diameter1 ring at that height to the
            // Diameter0 ring 5 lower. That makes 72 facets in all.
            tdFe item = new tdFe();
            List<tdFe> arr = new List<tdFe>();
            float Radius0 = diameter0 / 2;
            float Radius1 = diameter1 / 2;
            // With BlankHeight 20 the top ring and cap sit at Z 10 and the lower ring at Z 5.
            float ResultScaleZ = _shape.BlankHeight / 2;
            // The same struct is reused and added by value for each facet, so every point field is
            // set again before each Add; NormalZ stays 1 for all facets.
            item.NormalZ = 1;
            // tiny cylinder on stock
            for (short i = 0; i < SEGMENT_COUNT; i++)
            {
                float X0 = 0, Y0 = 0;
                // Segment i spans angles 2πi/24 to 2π(i+1)/24, i.e. 15° steps; for i = 0 with
                // Radius1 0.5 the first point is (0, 0.5).
                float PX1 = Convert.ToSingle(Radius1 * Math.Sin(2 * Math.PI * i / SEGMENT_COUNT));
                float PY1 = Convert.ToSingle(Radius1 * Math.Cos(2 * Math.PI * i / SEGMENT_COUNT));
                float PX2 = Convert.ToSingle(Radius1 * Math.Sin(2 * Math.PI * (i + 1) / SEGMENT_COUNT));
                float PY2 = Convert.ToSingle(Radius1 * Math.Cos(2 * Math.PI * (i + 1) / SEGMENT_COUNT));
                item.Point1X = PX1;
                item.Point1Y = PY1;
                item.Point1Z = ResultScaleZ;
                item.Point2X = PX2;
                item.Point2Y = PY2;
                item.Point2Z = ResultScaleZ;
                // Cap facet: two ring points plus the centre, all at the top height.
                item.Point3X = X0;
                item.Point3Y = Y0;
                item.Point3Z = ResultScaleZ;
                arr.Add(item);
                item.Point1X = PX1;
                item.Point1Y = PY1;
                item.Point1Z = ResultScaleZ;
                item.Point2X = PX2;
                item.Point2Y = PY2;
                item.Point2Z = ResultScaleZ;
                // First side facet: top edge of the segment plus the lower ring point at angle i.
                item.Point3X = Convert.ToSingle(X0 + Radius0 * Math.Sin(2 * Math.PI * i / SEGMENT_COUNT));
                item.Point3Y = Convert.ToSingle(Y0 + Radius0 * Math.Cos(2 * Math.PI * i / SEGMENT_COUNT));
                item.Point3Z = ResultScaleZ - 5;
                arr.Add(item);
                // Second side facet: closes the quad with the lower ring points at angles i+1 and
                // i.
                item.Point1X = PX2;
                item.Point1Y = PY2;
                item.Point1Z = ResultScaleZ;
                item.Point2X = Convert.ToSingle(X0 + Radius0 * Math.Sin(2 * Math.PI * (i + 1) / SEGMENT_COUNT));
                item.Point2Y = Convert.ToSingle(Y0 + Radius0 * Math.Cos(2 * Math.PI * (i + 1) / SEGMENT_COUNT));
                item.Point2Z = ResultScaleZ - 5;
                item.Point3X = Convert.ToSingle(X0 + Radius0 * Math.Sin(2 * Math.PI * i / SEGMENT_COUNT));
                item.Point3Y = Convert.ToSingle(Y0 + Radius0 * Math.Cos(2 * Math.PI * i / SEGMENT_COUNT));
                item.Point3Z = ResultScaleZ - 5;
                arr.Add(item);
            }
            // save new STL-data
            MW_DataGen.WriteSTL(Path.Combine(_editDir, DROP_FILENAME), tdFeUtils.ToMesh(arr, false));
        }

        /// <summary>
        /// Discard any changes
        /// </summary>
        private void STLEditDropsCancel()
        {
            // Only a dialog result of 1 discards the changes; any other result leaves the session
            // open.
            string boa = "";
            if (MessageWindowLogic.OpenDialog(Tx.T("Dialog.Discard all changes"), 1, ref boa) == 1)
            {

                // Restore original drops
                for (int I = 1; I <= mAnzBevoreEdit; I++)
                {
                    // Original elements hidden by delete or move are shown again; the work folder
                    // was never written, so the work's files stay as they were.
                    World3D.Instance.Set3DobVisible(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, _drops[I].ID3D_O, 1);
                }

                // Remove edit mode drops
                World3D.Instance.Remove3D(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, World3D.Instance.Typ3D.Drops);

                // Tell STLEditButtonViewModel to restore original state
                Minidiator.Send("STLEditResetEdit", null);
                Minidiator.Send("STLEditIsEditDropsExpandedReset", null);
            }
        }


        /// <summary>
        /// Saves changes made to stock
        /// </summary>
        private void STLEditDropsUpdate()
        {
            // On confirm, the kept drops are written to the work and the old drop files and
            // elements are replaced. Deleted drops and drops whose trim fails are dropped, and the
            // rest are renumbered from 1.
            float[,] transMatrix = null;
            _work.SendTransMatrix(ref transMatrix, 1, 0, false);
            // Height used both for the flat reference plane below and as the highest Z a trimmed
            // drop may take.
            float ResultScaleZ = _shape.BlankHeight / 2 + 1;

            // Two facets form a square from -60 to 60 in X and Y at ResultScaleZ, moved by the
            // work's transformation and rasterised into GD. GD is then the height grid that
            // TrimPointOnMat reads.
            tdFe[] tdFeRes = new tdFe[2];
            tdFeRes[0].NormalZ = 1;
            tdFeRes[1].NormalZ = 1;
            tdFeRes[0].Point1Z = ResultScaleZ;
            tdFeRes[0].Point2Z = ResultScaleZ;
            tdFeRes[0].Point3Z = ResultScaleZ;
            tdFeRes[1].Point1Z = ResultScaleZ;
            tdFeRes[1].Point2Z = ResultScaleZ;
            tdFeRes[1].Point3Z = ResultScaleZ;
            tdFeRes[0].Point1X = 60;
            tdFeRes[0].Point1Y = 60;
            tdFeRes[0].Point2X = -60;
            tdFeRes[0].Point2Y = -60;
            tdFeRes[0].Point3X = -60;
            tdFeRes[0].Point3Y = 60;
            tdFeRes[1].Point1X = 60;
            tdFeRes[1].Point1Y = 60;
            tdFeRes[1].Point2X = 60;
            tdFeRes[1].Point2Y = -60;
            tdFeRes[1].Point3X = -60;
            tdFeRes[1].Point3Y = -60;
            World3D.Instance.TransDfe3D(ref tdFeRes[0],  ref transMatrix);
            World3D.Instance.TransDfe3D(ref tdFeRes[1], ref transMatrix);
            // Grid indices run from -100 to 100 in both directions; the square is set into it with
            // 0.8f as the step argument.
            OffsetArray<Mill.GridValue> GD = new OffsetArray<Mill.GridValue>(-100, 100, -100, 100);
            Mill.SetDfeInGrid(ref tdFeRes[0], ref GD, 0.8f, 1);
            Mill.SetDfeInGrid(ref tdFeRes[1], ref GD, 0.8f, 1);

            //Delete drops in the workdirectory
            string[] tDFiles = Directory.GetFiles(_workDir);
            // Removes every file in the work folder whose name starts with "Drop"; failures to
            // delete are ignored. The edit folder still holds a copy of every drop, so nothing is
            // lost here.
            foreach (string tD3File in tDFiles)
            {
                if (Path.GetFileName(tD3File).StartsWith("Drop"))
                {
                    try
                    {
                        File.Delete(tD3File);
                    }
                    catch
                    {
                    }
                }
            }
            ResultScaleZ = _shape.BlankHeight / 2 + 1;
            // Running count of saved drops, used as the new consecutive number.
            short NDropsNew = 0;

            // Clears the work's drop list before drops are added back under their new numbers.
            _work.ResetDrop();
            // Every old and edit element is removed, even for deleted drops, because each
            // surviving drop gets a new element from its saved file below.
            for (int I = 1; I < _drops.Length; I++)
            {
                // remove old artefacts, except drop file
                if (_drops[I].ID3D_N > 0)
                {
                    World3D.Instance.Remove3DID(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, _drops[I].ID3D_N);
                }
                if (_drops[I].ID3D_O > 0)
                {
                    World3D.Instance.Remove3DID(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, _drops[I].ID3D_O);
                }

                // recalculate and save remaining drops
                if (_drops[I].IsDeleted == false)
                {
                    // Move drop to begin
                    if (_drops[I].ID3D_N > 0)
                    {
                        // Only drops with an edit element are read, placed and trimmed; untouched
                        // originals keep the edit-folder copy made in LoadWork as it is.
                        MW_DataGen.ReadSTL(_editDir + "Drop" + I + ".stl", out tdFe[] fe, out _, false);
                        // A drop whose trim reports a miss is treated as deleted and is neither
                        // saved nor counted.
                        if (!TrimDrop(_drops[I].DropData.X, _drops[I].DropData.Y, ref fe, GD, ResultScaleZ))
                        {
                                _drops[I].IsDeleted = true;
                                continue;
                        }
                        MW_DataGen.SaveFieldInFile(ref fe, _editDir + "Drop" + I + ".stl", false);
                        
                    }

                    // Renumbering example: drops 1, 2, 3 with 2 deleted become work files
                    // Drop1.stl (from 1) and Drop2.stl (from 3).
                    NDropsNew++;
                    File.Copy(_editDir + "Drop" + I + ".stl", _workDir + "Drop" + NDropsNew + ".stl", true);
                    _work.AddDrop(NDropsNew, _drops[I].DropData.X, _drops[I].DropData.Y, _drops[I].DropData.Diameter0, _drops[I].DropData.Diameter1);
                    // The new element gets the work's nest index, where edit elements used -1.
                    World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, _workDir + "Drop" + NDropsNew + ".stl", World3D.Instance.Typ3D.Drops, _shape, Convert.ToInt16(_work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), NDropsNew, 1);
                }
            }
            // Signals the end of the edit session; unlike Cancel, no STLEditResetEdit is sent
            // here.
            Minidiator.Send("STLEditIsEditDropsExpandedReset", null);
        }

        /// <summary>
        /// if drop is lower than material, move to material surface
        /// </summary>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="drop">Drop file</param>
        /// <param name="GD">Stock file</param>
        /// <param name="maxZ">Highest point on stock</param>
        private bool TrimDrop(float x, float y, ref tdFe[] drop, OffsetArray<Mill.GridValue> GD, float maxZ)
        {
            // Places a drop mesh at (x, y) and fits its heights to the model. Returns false if any
            // hit test on the visualizer misses.
            bool result = true;
            // Calc.TransDfE is applied with the drop's X and Y to each facet from index 1 on.
            for (short i = 1; i < drop.Length; i++)
            {
                Calc.TransDfE(ref drop[i], x, y, 0);
            }

            // Each pass handles three consecutive facets: the loop's own i++ together with the two
            // inside the body steps i by 3.
            for (short i = 1; i < drop.Length; i++)
            {
                // Height for facet i comes from the grid at its Point3, capped at maxZ; all three
                // points of facet i take that height.
                TrimPointOnMat(GD, drop[i].Point3X, drop[i].Point3Y, out float ZGrid);
                if (ZGrid > maxZ)
                {
                    ZGrid = maxZ;
                }

                drop[i].Point1Z = ZGrid;
                drop[i].Point2Z = ZGrid;
                drop[i].Point3Z = ZGrid;

                // Facet i+1: Point1/Point2 get ZGrid, and Point3 takes the hit-test height when
                // the hit succeeds.
                i++;

                if (TrimPointW(drop[i].Point3X, drop[i].Point3Y, ref drop[i].Point3Z) == 0)
                {
                    result = false;
                }

                drop[i].Point1Z = ZGrid;
                drop[i].Point2Z = ZGrid;


                // Keeps the lower point from rising above the top edge; e.g. ZGrid 10 and a hit at
                // 12 gives 10.
                if (drop[i].Point3Z > ZGrid)
                {
                    drop[i].Point3Z = ZGrid;
                }

                // Facet i+2: Point2 and Point3 are hit-tested, Point1 takes ZGrid, and both tested
                // points are capped at ZGrid.
                i++;

                if (TrimPointW(drop[i].Point2X, drop[i].Point2Y, ref drop[i].Point2Z) == 0)
                {
                    result = false;
                }

                if (TrimPointW(drop[i].Point3X, drop[i].Point3Y, ref drop[i].Point3Z) == 0)
                {
                    result = false;
                }

                drop[i].Point1Z = ZGrid;
                if (drop[i].Point2Z > ZGrid)
                {
                    drop[i].Point2Z = ZGrid;
                }
                if (drop[i].Point3Z > ZGrid)
                {
                    drop[i].Point3Z = ZGrid;
                }
            }

            return result;
        }

        /// <summary>
        /// Get highest point on stock
        /// </summary>
        /// <param name="GD">Stock file</param>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="Z">Height of that point</param>
        private void TrimPointOnMat(OffsetArray<Mill.GridValue> GD, float x, float y, out float Z)
        {
            // Rounds x and y to the nearest grid index, e.g. (12.6, -3.4) reads GD[13, -3], and
            // returns the Z of Side[0] there.
            try
            {
                Z = GD[(int)Math.Round((double)x), (int)Math.Round((double)y)].Side[0].Z;
            }
            catch (Exception e)
            {
                // If the lookup throws, the exception is traced and Z falls back to 0, so a grid
                // miss still yields a height.
                ExceptionHandler.TraceException(e);
                Z = 0;
            }
        }

        /// <summary>
        /// set z-value
        /// </summary>
        /// <param name="X">X coordinate</param>
        /// <param name="Y">Y coordinate</param>
        /// <param name="Z">Z value</param>
        private byte TrimPointW(float X, float Y, ref float Z)
        {
            // Maps the world point to a screen position and hit-tests the main view there. On a
            // hit, Z becomes the hit point's Z and 1 is returned; otherwise Z is untouched and 0
            // is returned.
            byte result = 0;

            World3D.Instance.CalcInverseMousePosition(X, Y, out float MouseX, out float MouseY);
            Viewer.HitTest(Minidiator.Send("MainGetMainVisualizer", null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer,
                Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, MouseX, MouseY, out int FacetIndex, out _, out Vectorf pointInWS, suppressSpindle: true, useRepresentationOnlyForSmallDrill: false);
            if (pointInWS != null)
            {
                Z = pointInWS.Z;
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// Make sure the value of one slider doesn't go above the other
        /// </summary>
        /// <param name="parameter">Which slider</param>
        private void OnDSliderValueChanged(object parameter)
        {
            // Parameter 0 means the zero slider moved and the one slider is raised to match; any
            // other value means the one slider moved and the zero slider is lowered. E.g. zero
            // moved to 1.3 while one is 1.0 sets one to 1.3.
            if (Convert.ToInt16(parameter) == 0)
            {
                if (DOneSliderValue < DZeroSliderValue)
                {
                    DOneSliderValue = Math.Round(DZeroSliderValue, 1);
                }
            }
            else
            {
                if (DZeroSliderValue > DOneSliderValue)
                {
                    DZeroSliderValue = Math.Round(DOneSliderValue, 1);
                }
            }

            // Update Max&Minsliders for nesting
            GlobalV.S[ParameterAddresses.HK.Set.DDrops].SetValue(DOneSliderValue);
            // Both values are written back every time, so the next new drop uses them as Diameter1
            // and Diameter0.
            GlobalV.S[ParameterAddresses.HK.Set.DDrops1].SetValue(DZeroSliderValue);
        }


    }
}
