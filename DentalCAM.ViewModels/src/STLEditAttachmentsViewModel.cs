/*
 * Runs an interactive workflow that adds attachments to the current work's mesh and commits the
 * result. LoadWork reads the work's faces and their per-face info from the edit folder and lists
 * the existing attachments. In step 2 the user clicks two faces; CheckMS derives an axis from
 * their normals, builds the matrices TMR (into an axis-aligned frame) and TM (back out), and moves
 * on to step 3. GenPfade then rasterises the mesh into the grid GD, traces a contour ring and
 * places selectable markers along it; clicks in step 3 grow or shrink the selected run of markers.
 * Step 0 calls SaveGeschiebe, which writes the new attachment's files and per-face tags.
 * STLEditAttachmentsUpdate copies the kept attachments to the work folder, renumbering them
 * consecutively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using Unclassified.TxLib;
using Work = DentalCAM.ViewModels.Module.Work;
using tdFe = DentalCAM.ViewModels.Module.tdFe;

namespace DentalCAM.ViewModels
{
    public class STLEditAttachmentsViewModel : ViewModelBase
    {
        private Work W;
        /// <summary>
        /// DDirO is the work's own folder, which STLEditAttachmentsUpdate writes to; DDir is the
        /// edit folder that every intermediate file is read from and written to.
        /// </summary>
        private string DDirO, DDir;
        /// <summary>
        /// Half-width, in mesh units, of the square grid built around the first picked face; with
        /// GS = 0.1 that is 70 cells on each side of it.
        /// </summary>
        private const short ViewRange = 7;
        private const double GS = 0.1;
        private short IDebene;
        /// <summary>
        /// IDAx[1] and IDAx[2] hold the scene IDs of the two picked-face markers. IDP holds one
        /// scene ID per contour marker, from index 1.
        /// </summary>
        private short[] IDAx = new short[4], IDP;
        /// <summary>
        /// MS[1] and MS[2] hold the two faces picked in step 2; mC counts how many have been picked
        /// so far.
        /// </summary>
        private tdFe[] MS = new tdFe[3];
        /// <summary>
        /// KPI maps each marker number (from 1) to its index in the contour P. SelK holds 1 for a
        /// selected marker and 0 otherwise, using the same numbering.
        /// </summary>
        private int[] KPI;
        private byte[] SelK;
        private byte mC;
        /// <summary>
        /// AttachmentDirection is the unit axis computed from the two picked normals. BM is the
        /// midpoint in XY of the two picked faces and is used to centre the view.
        /// </summary>
        private P3D AttachmentDirection, BM;
        /// <summary>
        /// TMR is applied to the work and the mesh to bring them into the axis-aligned frame; TM is
        /// applied to every generated result to bring it back into the work's frame.
        /// </summary>
        private float[,] TM, TMR;
        private float[] TME;
        /// <summary>
        /// Z cut level taken from the first picked face; only faces lying entirely beyond it are
        /// rasterised.
        /// </summary>
        private float Ze;
        /// <summary>
        /// Contour cells in grid coordinates, used from index 1 and treated everywhere as a closed
        /// ring that wraps from the last entry back to 1.
        /// </summary>
        private PathSets[] P;
        /// <summary>
        /// Number of the marker nearest the first picked face; selection changes are always
        /// anchored on it.
        /// </summary>
        private int mK;
        private OffsetArray<Mill.GridValue> GD;
        private tdFe[] D;
        /// <summary>
        /// One entry per face of D, from the same index, carrying that face's type and attachment
        /// number.
        /// </summary>
        private Wimport.STLAdditionalInfo[] dZ;
        /// <summary>
        /// mSide is 0 when the view looked downward at pick time and 1 otherwise. EVok is set to 1
        /// by CheckMS once an axis exists, and reset to 0 by step 1 and after a save; step 0
        /// refuses to save while it is 0.
        /// </summary>
        private byte mAG, mSide, EVok;
        private bool _isInitialized;

        private SimulatorVisualizer _visualizer;
        /// <summary>
        /// Fetched lazily through the mediator on first use and then cached for the lifetime of
        /// this view model.
        /// </summary>
        private SimulatorVisualizer Visualizer => _visualizer ?? (_visualizer = (SimulatorVisualizer)Mediator.Instance.Send("MainGetMainVisualizer"));
        private Simulator _simulator;
        private Simulator Simulator => _simulator ?? (_simulator = (Simulator)Mediator.Instance.Send("MainGetMainSimulator"));

        public STLEditAttachmentsViewModel()
        {
            AttachmentsSource = new List<AttachmentsViewModel>();
            _panelVisibilities = new[]
            {
                Visibility.Visible,
                Visibility.Collapsed,
                Visibility.Collapsed
            };
                    
            ChangePanelButtonPressedCommand = new DelegateCommand
            (
                parameter =>
                {
                    switchToStep(Convert.ToInt16(parameter));
                }
            );
                    
            CancelEditAttachmentsButtonPressedCommand = new DelegateCommand
            (
                parameter =>
                {
                    STLEditAttachmentsCancel();
                }
            );
            
            Mediator.Instance.Register("STLEditAttachmentsDeleted", parameter =>
            {
                RefreshWorkView();
            });
            
            Mediator.Instance.Register("STLEditAttachmentsCallLoadWork", parameter =>
            {
                LoadWork((Work)parameter);
            });
            
            // The message payload is an object array of file name, face index and scene ID; the
            // click is ignored when the file name slot is null.
            Mediator.Instance.Register("STLEditAttachmentsCallMouseClickGeschiebe", parameter =>
            {
                var array = (object[])parameter;
                if (array[0] != null)
                {
                    MouseClickGeschiebe((array[0]).ToString(), Convert.ToInt32(array[1]), Convert.ToInt32(array[2]));
                }
            });
            
            Mediator.Instance.Register("STLEditAttachmentsUpdate", parameter =>
            {
                STLEditAttachmentsUpdate();
            });
            Mediator.Instance.Register("STLEditAttachmentsCancel", parameter => STLEditAttachmentsCancel());

            Mediator.Instance.Register("STLEditAttachmentsListVisibilityUpdated", parameter =>
                AttachmentsListVisibility = (Visibility)parameter);
        }

        private int _currentStep;
        /// <summary>
        /// Equals the current step minus one, so steps 1 to 3 select panels 0 to 2. Step 0 gives
        /// -1, which TogglePanelVisibilities ignores, leaving the panels as they were until the
        /// recursive step switch sets them again.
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

        public Visibility AttachmentsListVisibility
        {
            get => _attachmentsListVisibility;
            set
            {
                _attachmentsListVisibility = value;
                OnPropertyChanged(nameof(AttachmentsListVisibility));
            }
        }

        public List<AttachmentsViewModel> AttachmentsSource
        {
            get => _attachmentsSource;
            set
            {
                _attachmentsSource = value;
                OnPropertyChanged(nameof(AttachmentsSource));
            }
        }

        public DelegateCommand ChangePanelButtonPressedCommand { get; private set; }
        public DelegateCommand CancelEditAttachmentsButtonPressedCommand { get; private set; }
        
        private int _currentlySelectedIndex;
        private Visibility[] _panelVisibilities;
        private Visibility _attachmentsListVisibility;
        private List<AttachmentsViewModel> _attachmentsSource;

        /// <summary>
        /// Steps 1, 2 and 3 are the visible panels; 0 means save. Steps 3 and 0 fall back to other
        /// steps by recursion when their preconditions fail.
        /// </summary>
        private void switchToStep(int stepNumber)
        {
            if (stepNumber == 1)
            {
                EVok = 0;
            }

            _currentStep = stepNumber;
            CurrentlySelectedIndex = _currentStep - 1;
            
            switch (_currentStep)
            {
                case 1:
                    World3D.Instance.SetMouseControl(Visualizer, true);
                    // Resets the view centre to the origin and the axis to straight down (0, 0,
                    // -1) so that the next pick starts clean.
                    BM.X = 0;
                    BM.Y = 0;
                    BM.Z = 0;
                    AttachmentDirection = BM;
                    AttachmentDirection.Z = -1;
                    break;

                case 2:
                    World3D.Instance.SetMouseControl(Visualizer, false);
                    World3D.Instance.Set3DobVisible(Simulator, IDAx[1], 0, false);
                    World3D.Instance.Set3DobVisible(Simulator, IDAx[2], 0, false);
                    // Restarts face picking, so the next click in step 2 fills MS[1] again.
                    mC = 0;
                    break;

                case 3:
                    // Any exception from contour generation is caught here, and the user is sent
                    // back to step 2 to pick the faces again.
                    try
                    {
                        World3D.Instance.Set3DobVisible(Simulator, IDAx[1], 0, false);
                        World3D.Instance.Set3DobVisible(Simulator, IDAx[2], 0, false);
                        World3D.Instance.SetMouseControl(Visualizer, false);
                        GenPfade();
                    }
                    catch
                    {
                        string tempStr = string.Empty;
                        MessageWindowLogic.OpenDialog(Tx.T("EditAttachment. Geometry not pointed"), 1, ref tempStr, true);
                        switchToStep(2);
                    }

                    break;

                case 0:
                    // Saving with no contour built from a new pair of faces, or with no unselected
                    // marker left on the ring, sends the user back to step 3 instead.
                    if (SelK == null || EVok == 0 || Array.IndexOf(SelK, (byte)0, 1) < 0)
                    {
                        string tempStr = string.Empty;
                        MessageWindowLogic.OpenDialog(Tx.T("EditAttachment. Marking issue"), 1, ref tempStr, true);
                        switchToStep(3);
                    }
                    else
                    {
                        World3D.Instance.SetMouseControl(Visualizer, true);
                        // SaveGeschiebe walks SelK looking for both a 0 and a 1, and the check
                        // above guarantees that a 0 exists.
                        SaveGeschiebe();

                        switchToStep(1);
                    }

                    break;
            }
        }

        /// <summary>
        /// Must run before any click or save, because it sets the folders, fills D and dZ, and
        /// creates the two pick markers whose IDs step 2 relies on.
        /// </summary>
        public void LoadWork(Work cW)
        {
            short i;
            int c = 0;
            
            AttachmentsListVisibility = Visibility.Visible;
            
            World3D.Instance.HideAll(Simulator);
            W = cW;
            DDirO = Nesting.GetWFolname(W).ToString();
            DDir = ApplicationInfo.UserDataPath + @"\Edit\";
            
            Mediator.Instance.Send("STLEditCallLoadPrepFolder", cW);

            World3D.Instance.HideAll(Simulator);
            Mousecontrol.Instance.MouseAction = Mousecontrol.Instance.ma.EditAttachments;
            _currentStep = 1;
                
            // The list is rebuilt with one entry per attachment recorded on the work, numbered
            // from 1. It is then reassigned as a new instance, so that the property setter raises
            // a change notification carrying a fresh reference.
            AttachmentsSource.Clear();
            mAG = Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments));
            for (i = 1; i <= Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments)); i++)
            {
                AttachmentsSource.Add(new AttachmentsViewModel());
                AttachmentsSource[i - 1].Define(i);
                AttachmentsSource[i - 1].IsAttachmentVisible = Visibility.Visible;
            }
            AttachmentsSource = new List<AttachmentsViewModel>(AttachmentsSource);
            
            RefreshWorkView();
            Blank B = Nesting.GetBlank();
            for (i = 1; i <= 2; i++)
            {
                // Creates the two pick markers, coloured green for the first face and blue for the
                // second, and hidden until a face is picked.
                IDAx[i] = World3D.Instance.Add3Delement(Simulator, ApplicationInfo.GetDentalCAMPath() + "\\GE\\GE_P02.stl", World3D.Instance.Typ3D.GraficElement, B.GetShape(0), 0, i, 0);

                switch (i)
                {
                    case 1:
                        var color = System.Drawing.Color.FromArgb(0, 200, 0);
                        c = color.ToArgb();
                        break;
                    case 2:
                        color = System.Drawing.Color.FromArgb(0, 0, 200);
                        c = color.ToArgb();
                        break;
                }
                
                Viewer.SetColor(Simulator, IDAx[i], System.Drawing.Color.FromArgb(c), false);
                World3D.Instance.Set3DobVisible(Simulator, IDAx[i], 0, false);
            }

            var temp = System.Drawing.Color.FromArgb(150, 100, 100);
            c = temp.ToArgb();
            MeldeRix.ColoredMeshf mesh;
            // D and dZ must line up index by index, so dZ is sized from D before the per-face info
            // is read into it.
            MW_DataGen.ReadSTL(DDir + @"W.stl", out D, out mesh, false);
            dZ = new Wimport.STLAdditionalInfo[D.Length];
            MW_DataGen.ReadSTLAddition(DDir + @"WSTLi.bin", ref dZ);
        }

        /// <summary>
        /// Only steps 2 and 3 react to the click. Step 2 records picked faces, and step 3 edits the
        /// marker selection.
        /// </summary>
        public void MouseClickGeschiebe(string FN, int SI, int ID3D)
        {
            var DfE = new tdFe[2];
            if (_currentStep == 2) //Punkt für Ebene wird gesucht
            {
                if (!string.IsNullOrEmpty(FN))
                {
                    DfE[1] = World3D.Instance.GetDfeFromFile(FN, SI);
                    DfE[1].Color = 1;
                    // mC never goes past 2 here, because CheckMS resets it to 0 on both its
                    // success and its failure path, which keeps MS within its three slots.
                    mC++;
                    MS[mC] = DfE[1];
                    MW_DataGen.SaveFieldInFile(ref DfE, ApplicationInfo.UserDataPath + @"\meshes\PG" + mC + ".stl", false);

                    if (mC == 2)
                    {
                        MW_DataGen.SaveFieldInFile(ref MS, ApplicationInfo.UserDataPath + @"\meshes\PG.stl", false);
                    }
                    
                    ShowSelectedPoint(mC, ref DfE[1]);
                    CheckMS();
                }
            }
            else if (_currentStep == 3)
            {
                // Marker elements were created with their marker number as class index, so index
                // is the clicked marker's number; index 0 or a value outside KPI is ignored.
                var index = World3D.Instance.GetClassindexByID3D(Simulator, (short)ID3D, World3D.Instance.Typ3D.GraficElement);
                if (index > 0 & index < KPI.Length)
                {
                    // c1 counts the steps from the clicked marker forward around the ring to mK,
                    // and c2 counts the steps backward. The shorter way decides which side of mK
                    // the click extends or trims.
                    var c1 = 0;
                    var c = index;
                    do
                    {
                        c1++;
                        c++;
                        if (c > KPI.Length - 1)
                        {
                            c = 1;
                        }
                    } while (c != mK);

                    var c2 = 0;
                    c = index;
                    do
                    {
                        c2++;
                        c--;
                        if (c < 1)
                        {
                            c = (short)(KPI.Length - 1);
                        }
                    } while (c != mK);

                    // The clicked marker becomes the new end of the selection on its side of mK.
                    // Example: with 10 markers, mK = 5 and 3..7 selected, a click on 8 gives c1 =
                    // 7 and c2 = 3. The else branch then sets 8, 7 and 6, stops at 9 (already 0)
                    // and leaves 3..8 selected. A click on 6 instead clears 7 and leaves 3..6
                    // selected.
                    if (c1 < c2)
                    {
                        c = index;
                        do
                        {
                            SelK[c] = 1;
                            c++;
                            if (c > KPI.Length - 1)
                            {
                                c = 1;
                            }
                        } while (c != mK);

                        // Clears the markers beyond the clicked one, on the side away from mK,
                        // until the first unselected marker ends the run.
                        c = index;
                        while (true)
                        {
                            c--;
                            if (c < 1)
                            {
                                c = (short)(KPI.Length - 1);
                            }

                            if (SelK[c] == 0)
                            {
                                break;
                            }

                            SelK[c] = 0;
                        }
                    }
                    else
                    {
                        c = index;
                        do
                        {
                            SelK[c] = 1;
                            c--;
                            if (c < 1)
                            {
                                c = (short)(KPI.Length - 1);
                            }
                        } while (c != mK);

                        c = index;
                        while (true)
                        {
                            c++;
                            if (c > KPI.Length - 1)
                            {
                                c = 1;
                            }

                            if (SelK[c] == 0)
                            {
                                break;
                            }

                            SelK[c] = 0;
                        }
                    }
                    
                    ShowK();
                }
            }
            else if (_currentStep == 0)
            {
                World3D.Instance.GetClassindexByID3D(Simulator, (short)ID3D, World3D.Instance.Typ3D.Attachment);
            }

        }

        /// <summary>
        /// Acts only once both faces are picked. On success it realigns the work along the derived
        /// axis and enters step 3; otherwise it reports the problem and restarts picking.
        /// </summary>
        private void CheckMS()
        {
            var strText = "";
            if (mC == 2)
            {
                if (KreuzProdukt(ref MS[1], ref MS[2], ref AttachmentDirection) == 0)
                {
                    MessageWindowLogic.OpenDialog(Language.GEx(709).ToString(), 1, ref strText, true);
                    switchToStep(2);
                }
                else
                {
                    mSide = GetViewDirection();
                    BM.X = (MS[1].Point1X + MS[2].Point1X) / 2;
                    BM.Y = (MS[1].Point1Y + MS[2].Point1Y) / 2;
                    BM.Z = 0;

                    // Flips the axis so that its Z is never positive, which gives the same frame
                    // whichever order the faces were clicked in.
                    if (AttachmentDirection.Z > 0)
                    {
                        AttachmentDirection.X *= -1;
                        AttachmentDirection.Y *= -1;
                        AttachmentDirection.Z *= -1;
                    }

                    // The two rotation angles come from the axis's Y component and its negated X
                    // component. TM and TMR are built from the same angles, with the last argument
                    // choosing mode 0 or mode 1.
                    var ay = Calc.ArcSin(AttachmentDirection.Y*1);
                    var az = Calc.ArcSin(AttachmentDirection.X*-1);
                    World3D.Instance.GetTransMatrix(0, 0, 0, ay, az, 0, ref TM, 0);
                    World3D.Instance.GetTransMatrix(0, 0, 0, ay, az, 0, ref TMR, 1);

                    World3D.Instance.RestetmLastCamera();
                    if (mSide == 0) //nach unten schauend
                    {
                        World3D.Instance.SetStandardPerspective(Visualizer, 0, Nesting.GetMaterialID(), 0,
                            false, 0, 0, 0, 0);
                    }
                    else
                    {
                        World3D.Instance.SetStandardPerspective(Visualizer, 1, Nesting.GetMaterialID(), 0,
                            false, 0, 0, 0, 0);
                    }

                    World3D.Instance.Set3Dbildausschnitt(Visualizer, BM.X, BM.Y,
                        14);

                    // Rounds the translation row of TMR to whole numbers before the work is
                    // transformed with it.
                    for (var k = 0; k < 4; k++)
                    {
                        TMR[3, k] = (float)Math.Round(TMR[3, k]);
                    }

                    // The work is moved into the aligned frame here. GenPfade later applies TMR to
                    // the raw W.stl faces separately.
                    World3D.Instance.TransformWork(Simulator, ref W, TMR, 1, 0, 0, -1, false);
                    mC = 0;
                    EVok = 1;
                    switchToStep(3);
                }
            }
        }

        private byte GetViewDirection()
        {
            if (World3D.Instance.GetViewDirection(Visualizer).Z < 0)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Returns 1 and writes the unit cross product of the two face normals into VK. It returns
        /// 0 when the normals are too close or the product has zero length, and VK may already have
        /// been overwritten when that happens.
        /// </summary>
        private byte KreuzProdukt(ref tdFe V1, ref tdFe V2, ref P3D VK)
        {
            byte erg = 0;
            try
            {
                // Rejects normals whose components all differ by less than 0.3, so nearly parallel
                // faces pointing the same way give no axis. Opposite normals pass this test but
                // are caught by the length check below. Example: (1,0,0) and (-1,0,0) give a zero
                // product, so m = 0.
                if (Math.Abs(V1.NormalX - V2.NormalX) < 0.3 & Math.Abs(V1.NormalY - V2.NormalY) < 0.3 & Math.Abs(V1.NormalZ - V2.NormalZ) < 0.3)
                {
                    return erg;
                }

                VK.X = V1.NormalY * V2.NormalZ - V1.NormalZ * V2.NormalY;
                VK.Y = V1.NormalZ * V2.NormalX - V1.NormalX * V2.NormalZ;
                VK.Z = V1.NormalX * V2.NormalY - V1.NormalY * V2.NormalX;
                // Example: normals (1,0,0) and (0,1,0) give VK = (0,0,1) with m = 1, so VK is
                // already unit length.
                var m = (float)(Math.Pow(Math.Pow(VK.X, 2) + Math.Pow(VK.Y, 2) + Math.Pow(VK.Z, 2), 0.5));
                if (m == 0)
                {
                    erg = 0;
                    return erg;
                }

                VK.X = VK.X / m;
                VK.Y = VK.Y / m;
                VK.Z = VK.Z / m;
                erg = 1;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }

            return erg;
        }

        /// <summary>
        /// Moves the marker for pick 1 or 2 to the centroid of the picked triangle and shows it.
        /// </summary>
        private void ShowSelectedPoint(int pointIndex, ref tdFe DfE)
        {
            float[,] TMher = null;
            var Z0 = default(P3D);

            Z0.X = (DfE.Point1X + DfE.Point2X + DfE.Point3X) / 3;
            Z0.Y = (DfE.Point1Y + DfE.Point2Y + DfE.Point3Y) / 3;
            Z0.Z = (DfE.Point1Z + DfE.Point2Z + DfE.Point3Z) / 3;

            World3D.Instance.GetTransMatrix(Z0.X, Z0.Y, Z0.Z, 0, 0, 0, ref TMher, 0);
            Viewer.SetTransformation(Simulator, IDAx[pointIndex], TMher);
            World3D.Instance.Set3DobVisible(Simulator, IDAx[pointIndex], 1, false);
        }
        
        /// <summary>
        /// Only a dialog result of 1 discards the edit. Any other answer leaves everything
        /// unchanged.
        /// </summary>
        private void STLEditAttachmentsCancel()
        {
            var tempStr = "";
            if (MessageWindowLogic.OpenDialog(Tx.T("Dialog.Discard all changes"), 1, ref tempStr, true) == 1)
            {
                Mediator.Instance.Send("STLEditResetEdit", null);
                Mediator.Instance.Send("STLEditIsEditAttachmentsExpandedReset", null);
            }
        }

        /// <summary>
        /// Commits the edit to DDirO. Each attachment still visible gets the next consecutive
        /// number, and faces of hidden attachments return to ordinary surface.
        /// </summary>
        private void STLEditAttachmentsUpdate()
        {
            World3D.Instance.Remove3D(Simulator, World3D.Instance.Typ3D.GraficElement, 0, 0);
            World3D.Instance.Remove3D(Simulator, 0, -1, 0);
            short i, i1;
            var D0 = new tdFe[1];
            var D1 = new tdFe[1];
            i = 0;
            tdFe[] DS;
            MeldeRix.ColoredMeshf mesh;
            // mkz[n] is 1 if attachment n is kept. mkN[n] is its new number. Both arrays are
            // indexed from 1 by the old number.
            var mkz = new byte[AttachmentsSource.Count + 1];
            var mkN = new byte[mkz.Length];
            for (i1 = 1; i1 <= AttachmentsSource.Count; i1++)
            {
                if (AttachmentsSource[i1 - 1].IsVisible() == 1)
                {
                    mkz[i1] = 1;
                    i++;
                    mkN[i1] = (byte)i;
                    // Copies the contour, vector and mesh files, renaming them from the old number
                    // i1 to the new number i.
                    System.IO.File.Copy(DDir + @"GSC" + i1 + ".stl", DDirO + @"GSC" + i + ".stl", true);
                    System.IO.File.Copy(DDir + @"GSV" + i1 + ".stl", DDirO + @"GSV" + i + ".stl", true);
                    System.IO.File.Copy(DDir + @"GSM" + i1 + ".stl", DDirO + @"GSM" + i + ".stl", true);

                    MW_DataGen.ReadSTL(DDir + @"WS_GS_" + i1 + "_S0.stl", out DS, out mesh, false);
                    System.IO.File.Copy(DDir + @"WS_GS_" + i1 + "_S0.stl", DDirO + @"WS_GS_" + i1 + "_S0.stl", true);
                    // Entry 0 of a face array is skipped here as everywhere else, because face
                    // data starts at index 1.
                    for (var c = 1; c < DS.Length; c++)
                    {
                        Array.Resize<tdFe>(ref D0, D0.Length + 1);
                        D0[D0.Length - 1] = DS[c];
                    }

                    MW_DataGen.ReadSTL(DDir + @"WS_GS_" + i1 + "_S1.stl", out DS, out mesh, false);
                    System.IO.File.Copy(DDir + @"WS_GS_" + i1 + "_S1.stl", DDirO + @"WS_GS_" + i1 + "_S1.stl", true);
                    for (var c = 1; c < DS.Length; c++)
                    {
                        Array.Resize<tdFe>(ref D1, D1.Length + 1);
                        D1[D1.Length - 1] = DS[c];
                    }
                }
                else
                {
                    mkz[i1] = 0;
                }
            }

            // The tile faces of all kept attachments are merged into one file for each of the two
            // levels.
            MW_DataGen.SaveFieldInFile(ref D0, DDirO + @"WS_GES_0.stl", false);
            MW_DataGen.SaveFieldInFile(ref D1, DDirO + @"WS_GES_1.stl", false);

            for (var c = 1; c < dZ.Length; c++)
            {
                if (dZ[c].Typ == Wimport.STLtyp.Attachement)
                {
                    // Example: with attachments 1, 2 and 3 where 2 is hidden, faces tagged 2
                    // become OuterSurfaceS0 with index 0, and faces tagged 3 are retagged 2
                    // because mkN[3] = 2.
                    if (mkz[dZ[c].Index] == 0) //Attachment gelöscht
                    {
                        dZ[c].Typ = Wimport.STLtyp.OuterSurfaceS0;
                        dZ[c].Index = 0;
                    }
                    else
                    {
                        dZ[c].Typ = Wimport.STLtyp.Attachement;
                        dZ[c].Index = mkN[dZ[c].Index];
                    }
                }
            }

            Wimport.SaveSplitSTL(W, DDirO, D, dZ);
            // i now holds the number of kept attachments.
            W.SetParameter(ParameterAddresses.WorkConstants.C_CountAttachments, i, true);

            // Removes the work's old graphics from the setting-bars scene, so that the reload
            // below does not duplicate them.
            StegUtils.Remove3DS(Mediator.Instance.Send("MainGetSettingBarsSimulator") as Simulator, World3D.Instance.Typ3D.WorkS0, Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), 0);
            StegUtils.Remove3DS(Mediator.Instance.Send("MainGetSettingBarsSimulator") as Simulator, World3D.Instance.Typ3D.WorkS1, Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), 0);
            StegUtils.Remove3DS(Mediator.Instance.Send("MainGetSettingBarsSimulator") as Simulator, World3D.Instance.Typ3D.WorkUndercut, Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), 0);
            StegUtils.Remove3DS(Mediator.Instance.Send("MainGetSettingBarsSimulator") as Simulator, World3D.Instance.Typ3D.Attachment, Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), 0);
            World3D.Instance.LoadWorkInBlank(W, Simulator, Nesting.GetBlank(), 0, "", 0, 0, 0, 0, 0, 0, 0, false, Convert.ToBoolean(Mediator.Instance.Send("PropertiesGetWorkspaceStatus")));
            Wimport.RecalcWorkspace(ref W, false);
            switchToStep(1);
        }

        /// <summary>
        /// Builds the contour ring and markers that step 3 edits, working in the TMR frame on a
        /// grid of GS-sized cells around the first picked face.
        /// </summary>
        private void GenPfade()
        {
            int k;
            tdFe MP;
            int cx;
            int cy = 0;
            float[,] TM1 = null;
            double d;
            double ad = 0;
            int MSx, MSy;
            float Z9;
            MeldeRix.ColoredMeshf mesh;

            // Reads W.stl from disk again each time, so the transform below is always applied to
            // the untransformed faces.
            MW_DataGen.ReadSTL(DDir + @"W.stl", out D, out mesh, false);
            for (k = 1; k < D.Length; k++)
            {
                World3D.Instance.TransDfe3D(ref D[k], ref TMR);
            }

            MW_DataGen.SaveFieldInFile(ref D, DDir + @"WA.stl", false);

            MP = MS[1];
            World3D.Instance.TransDfe3D(ref MP, ref TMR);
            // Grid bounds in cell units, running from ViewRange below to ViewRange above the first
            // picked vertex. Example: Point1X = 12.3 gives columns 53 to 193.
            GD = new OffsetArray<Mill.GridValue>(Convert.ToInt32((MP.Point1X - ViewRange) / GS), Convert.ToInt32((MP.Point1X + ViewRange) / GS), Convert.ToInt32((MP.Point1Y - ViewRange) / GS), Convert.ToInt32((MP.Point1Y + ViewRange) / GS));

            // When looking down, Ze is the picked face's lowest vertex and only faces wholly above
            // it are rasterised; otherwise Ze is its highest vertex and only faces wholly below it
            // count. Every other face gets Color -1.
            if (mSide == 0)
            {
                Ze = MP.Point1Z;
                if (MP.Point2Z < Ze)
                {
                    Ze = MP.Point2Z;
                }

                if (MP.Point3Z < Ze)
                {
                    Ze = MP.Point3Z;
                }

                for (k = 1; k < D.Length; k++)
                {
                    if (D[k].Point1Z > Ze && D[k].Point2Z > Ze && D[k].Point3Z > Ze)
                    {
                        Mill.SetDfeInGrid(ref D[k], ref GD, (float)GS, 1, 0);
                    }
                    else
                    {
                        D[k].Color = -1;
                    }
                }
            }
            else
            {
                Ze = MP.Point1Z;
                if (MP.Point2Z > Ze)
                {
                    Ze = MP.Point2Z;
                }

                if (MP.Point3Z > Ze)
                {
                    Ze = MP.Point3Z;
                }

                for (k = 1; k < D.Length; k++)
                {
                    if (D[k].Point1Z < Ze && D[k].Point2Z < Ze && D[k].Point3Z < Ze)
                    {
                        Mill.SetDfeInGrid(ref D[k], ref GD, (float)GS, 1, 0);
                    }
                    else
                    {
                        D[k].Color = -1;
                    }
                }
            }
                
            MW_DataGen.SaveFieldInFile(ref D, DDir + @"WAO.stl", false);

            // Empties a five-cell band along every grid edge, so each filled region is bordered by
            // empty cells. Marker starts as a copy of HasValue.
            for (cx = GD.GetLowerBound(0); cx < GD.GetLength(0); cx++)
            {
                for (cy = GD.GetLowerBound(1); cy < GD.GetLength(1); cy++)
                {
                    if (cx < GD.GetLowerBound(0) + 5)
                    {
                        GD[cx, cy].Side[0].HasValue = 0;
                    }

                    if (cx > GD.GetUpperBound(0) - 5)
                    {
                        GD[cx, cy].Side[0].HasValue = 0;
                    }

                    if (cy < GD.GetLowerBound(1) + 5)
                    {
                        GD[cx, cy].Side[0].HasValue = 0;
                    }

                    if (cy > GD.GetUpperBound(1) - 5)
                    {
                        GD[cx, cy].Side[0].HasValue = 0;
                    }

                    GD[cx, cy].Side[0].Marker = GD[cx, cy].Side[0].HasValue;
                }
            }

            MSx = Convert.ToInt32(MP.Point1X / GS);
            MSy = Convert.ToInt32(MP.Point1Y / GS);
            
            var found = false;
            // Searches within 10 cells (1.0 mesh unit) of the picked vertex for a filled cell with
            // an empty 4-neighbour. The contour trace starts from that cell.
            for (cx = MSx - 10; cx <= MSx + 10; cx++)
            {
                for (cy = MSy - 10; cy <= MSy + 10; cy++)
                {
                    if (GD[cx, cy].Side[0].HasValue == 1 && (GD[cx, cy + 1].Side[0].HasValue == 0 || GD[cx, cy - 1].Side[0].HasValue == 0 || GD[cx + 1, cy].Side[0].HasValue == 0 || GD[cx - 1, cy].Side[0].HasValue == 0))
                    {
                        found = true;
                        break; 
                    }
                }

                if (found)
                {
                    break;
                }
            }
            
            FBC.CPA(ref GD, 0, ref P, 0, cx, cy);
            IDP = new short[1];
            KPI = new int[1];
            mK = 0;
            // Markers are placed on every fifth contour point. Example: 100 contour points
            // (P.Length 101) give markers at 1, 6, …, 96, so 20 markers and KPI.Length 21.
            cy = (int)Math.Round(5f, 0);

            if (mSide == 0)
            {
                Z9 = 20f;
            }
            else
            {
                Z9 = -20f;
            }
            
            for (cx = 1; cx < P.Length; cx += cy)
            {
                Array.Resize<short>(ref IDP, IDP.Length + 1);
                Array.Resize<int>(ref KPI, KPI.Length + 1);
                KPI[KPI.Length - 1] = cx;
                // Each marker's class index is its marker number, which is how the step 3 click
                // handler maps a clicked element back to SelK.
                IDP[IDP.Length - 1] = World3D.Instance.Add3Delement(Simulator, ApplicationInfo.GetDentalCAMPath() + "\\GE\\GE_P.stl", World3D.Instance.Typ3D.GraficElement, Nesting.GetBlank().GetShape(0), -1, (short)(IDP.Length - 1), 0);
                World3D.Instance.GetTransMatrix((float)(P[cx].X * GS), (float)(P[cx].Y * GS), Z9, 0, 0, 0, ref TM1, 0);
                World3D.Instance.Transform3DID(Simulator, IDP[IDP.Length - 1], TM1);
                    
                d = Math.Pow(Math.Pow(P[cx].X * GS - MP.Point1X, 2) + Math.Pow(P[cx].Y * GS - MP.Point1Y, 2), 0.5);
                // mK starts at 0, so the first marker is always taken; after that, a marker
                // replaces it only when it lies strictly closer in XY to the picked vertex.
                if (mK == 0 || d < ad)
                {
                    mK = KPI.Length - 1;
                    ad = d;
                }
            }

            SelK = new byte[KPI.Length];

            // Selects mK and 11 markers on each side, 23 in all. On a ring of 23 or fewer markers
            // every marker ends up selected, and saving is then refused because no 0 remains.
            cx = mK;
            cy = 0;
            do
            {
                SelK[cx] = 1;
                cx--;
                if (cx < 1)
                {
                    cx = KPI.Length - 1;
                }

                cy++;
            } while (cy != 12);

            cx = mK;
            cy = 0;
            do
            {
                SelK[cx] = 1;
                cx++;
                if (cx > KPI.Length - 1)
                {
                    cx = 1;
                }

                cy++;
            } while (cy != 12);

            ShowK();
        }

        /// <summary>
        /// Recolours every marker by class index: cyan when selected, grey otherwise.
        /// </summary>
        private void ShowK()
        {
            var col = System.Drawing.Color.FromArgb(100, 100, 100).ToArgb();

            for (var c = 1; c < KPI.Length; c++)
            {
                int RGB;
                if (SelK[c] == 1)
                {
                    RGB = System.Drawing.Color.FromArgb(0, 250, 250).ToArgb();
                }
                else
                {
                    RGB = col;
                }

                World3D.Instance.ChangeColor(Simulator, RGB, World3D.Instance.Typ3D.GraficElement, -1, (short)c);
            }
        }

        /// <summary>
        /// Turns the selected run of markers into a new attachment, numbered one above the current
        /// count. It writes its contour, mesh, two tile levels and vector to DDir, and tags the
        /// enclosed faces in dZ.
        /// </summary>
        private void SaveGeschiebe()
        {
            int c, ox, mx, my, mPx, mM;
            short mAtt;
            ToolCalc.ToolAreaSet[] TAS = null;
            int[] dP = new int[3];
            int psm, pmax;
            var MP = default(P3D);
            var DK = new tdFe[1];
            float[] TMM;
            var DO = new tdFe[1];
            MeldeRix.ColoredMeshf mesh;

            ToolCalc.GetToolArea2D(0.2f, (float)GS, 1, ref TAS);
            // Finds the run of selected markers: first an unselected marker, then the first
            // selected one after it (the start, mPx), then the last selected one before the next
            // gap (the end, mM). Example: with markers 3..8 selected out of 10, the start is 3 and
            // the end is 8.
            c = 1;
            do
            {
                c++;
                if (c > SelK.Length - 1)
                {
                    c = 1;
                }
            } while (SelK[c] != 0);

            do
            {
                c++;
                if (c > SelK.Length - 1)
                {
                    c = 1;
                }
            } while (SelK[c] != 1);

            mPx = KPI[c];
            do
            {
                c++;
                if (c > SelK.Length - 1)
                {
                    c = 1;
                }
            } while (SelK[c] != 0);

            c--;
            if (c < 1)
            {
                c = SelK.Length - 1;
            }

            mM = KPI[c];

            for (mx = GD.GetLowerBound(0); mx < GD.GetLength(0); mx++)
            {
                for (my = GD.GetLowerBound(1); my < GD.GetLength(1); my++)
                {
                    GD[mx, my].Side[0].Marker = 0;
                }
            }

            // Stamps the tool area around every contour cell from mPx forward up to, but not
            // including, mM. This marks a band along the chosen arc.
            c = mPx;
            do
            {
                for (ox = 1; ox < TAS.Length; ox++)
                {
                    mx = P[c].X + TAS[ox].dX;
                    my = P[c].Y + TAS[ox].dY;
                    GD[mx, my].Side[0].Marker = 1;
                }

                c++;
                if (c > P.Length - 1)
                {
                    c = 1;
                }
            } while (c != mM);

            // Closes the arc with a straight stamped line from mPx to mM. psm is its rounded
            // length in cells, so with psm = 0 no line is drawn.
            dP[1] = P[mM].X - P[mPx].X;
            dP[2] = P[mM].Y - P[mPx].Y;
            psm = (int)Math.Round(Math.Pow(Math.Pow(dP[1], 2) + Math.Pow(dP[2], 2), 0.5));
            for (c = 1; c <= psm; c++)
            {
                mx = Convert.ToInt32(P[mPx].X + (dP[1] * c) / (double)psm);
                my = Convert.ToInt32(P[mPx].Y + (dP[2] * c) / (double)psm);
                for (ox = 1; ox < TAS.Length; ox++)
                {
                    GD[mx + TAS[ox].dX, my + TAS[ox].dY].Side[0].Marker = 1;
                }
            }

            // This call takes a different argument list from the one in GenPfade, and it refills P
            // from the stamped grid.
            FBC.CPA(ref GD, 0, ref P, 0, 0, 0, 0);

            // Each contour point becomes a small triangle one cell wide at Z 0. It is moved into
            // the work's frame with TM and saved as the attachment's contour file.
            DO = new tdFe[P.Length];
            for (c = 1; c < P.Length; c++)
            {
                DO[c].Point1X = (float)(P[c].X * GS);
                DO[c].Point1Y = (float)(P[c].Y * GS);
                DO[c].Point2X = DO[c].Point1X;
                DO[c].Point2Y = (float)(DO[c].Point1Y + GS);
                DO[c].Point3X = (float)(DO[c].Point1X + GS);
                DO[c].Point3Y = (float)(DO[c].Point1Y + GS);
                DO[c].NormalZ = 1;
                World3D.Instance.TransDfe3D(ref DO[c], ref TM);
            }

            mAtt = (short)(Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments)) + 1);
            MW_DataGen.SaveFieldInFile(ref DO, DDir + @"GSC" + mAtt + ".stl", false);

            for (c = 1; c < P.Length; c++)
            {
                GD[P[c].X, P[c].Y].Side[1].Marker = 1;
            }

            // Fills each column between its first and last contour cell, marking the enclosed
            // area. A column with no contour cell leaves c past the end and pmax before the start,
            // so nothing is filled.
            for (mx = GD.GetLowerBound(0); mx < GD.GetLength(0); mx++)
            {
                for (c = GD.GetLowerBound(1); c < GD.GetLength(1); c++)
                {
                    if (GD[mx, c].Side[1].Marker == 1)
                    {
                        break;
                    }
                }

                for (pmax = GD.GetLength(1) - 1; pmax >= GD.GetLowerBound(1); pmax--)
                {
                    if (GD[mx, pmax].Side[1].Marker == 1)
                    {
                        break;
                    }
                }

                for (my = c; my <= pmax; my++)
                {
                    GD[mx, my].Side[0].Marker = 1;
                }
            }

            var Da = new tdFe[1];
            // D is still in the TMR frame from GenPfade. Faces whose centroid cell is inside the
            // filled area are tagged with the new attachment and collected in Da. Every face is
            // then moved back with TM.
            for (c = 1; c < D.Length; c++)
            {
                D[c].Color = 0;
                mx = Convert.ToInt32(((D[c].Point1X + D[c].Point2X + D[c].Point3X) / 3) / GS);
                my = Convert.ToInt32(((D[c].Point1Y + D[c].Point2Y + D[c].Point3Y) / 3) / GS);

                if (mx > GD.GetLowerBound(0) && mx < GD.GetLength(0) - 1 && my > GD.GetLowerBound(1) && my < GD.GetLength(1))
                {
                    if (GD[mx, my].Side[0].Marker == 1)
                    {
                        dZ[c].Typ = Wimport.STLtyp.Attachement;
                        dZ[c].Index = (byte)mAtt;
                        Array.Resize<tdFe>(ref Da, Da.Length + 1);
                        Da[Da.Length - 1] = D[c];
                    }
                }

                World3D.Instance.TransDfe3D(ref D[c], ref TM);
            }
            
            // The collected faces are saved while still in the aligned frame, so that their
            // extents can be read. Indices 1 and 2 are then raised by 1, and indices 3 and 4 are
            // lowered by 1.
            MW_DataGen.SaveFieldInFile(ref Da, DDir + @"GSM" + mAtt + "_N.stl", false);
            MW_DataGen.GetSTLExtension(DDir + @"GSM" + mAtt + "_N.stl", out TMM);

            TMM[1] = TMM[1] + 1;
            TMM[2] = TMM[2] + 1;
            TMM[3] = TMM[3] - 1;
            TMM[4] = TMM[4] - 1;

            for (c = 1; c < Da.Length; c++)
            {
                World3D.Instance.TransDfe3D(ref Da[c], ref TM);
            }

            MW_DataGen.SaveFieldInFile(ref Da, DDir + @"GSM" + mAtt + ".stl", false);

            Da = new tdFe[1];
            // Both tile levels cover the same adjusted extents, converted to cells of the mesh
            // data grid. They differ only in Z, taking TMM[5] for S0 and TMM[6] for S1.
            MW_DataGen.GenTile(ref Da, Convert.ToInt32(TMM[4] / MW_DataGen.GetMW_GS()), Convert.ToInt32(TMM[3] / MW_DataGen.GetMW_GS()), Convert.ToInt32(TMM[2] / MW_DataGen.GetMW_GS()), Convert.ToInt32(TMM[1] / MW_DataGen.GetMW_GS()), 0);
            for (c = 1; c < Da.Length; c++)
            {
                Da[c].Point1Z = TMM[5];
                Da[c].Point2Z = TMM[5];
                Da[c].Point3Z = TMM[5];
                World3D.Instance.TransDfe3D(ref Da[c], ref TM);
            }

            MW_DataGen.SaveFieldInFile(ref Da, DDir + @"WS_GS_" + mAtt + "_S0.stl", false);

            Da = new tdFe[1];
            MW_DataGen.GenTile(ref Da, Convert.ToInt32(TMM[4] / MW_DataGen.GetMW_GS()), Convert.ToInt32(TMM[3] / MW_DataGen.GetMW_GS()), Convert.ToInt32(TMM[2] / MW_DataGen.GetMW_GS()), Convert.ToInt32(TMM[1] / MW_DataGen.GetMW_GS()), 0);
            for (c = 1; c < Da.Length; c++)
            {
                Da[c].Point1Z = TMM[6];
                Da[c].Point2Z = TMM[6];
                Da[c].Point3Z = TMM[6];
                World3D.Instance.TransDfe3D(ref Da[c], ref TM);
            }

            MW_DataGen.SaveFieldInFile(ref Da, DDir + @"WS_GS_" + mAtt + "_S1.stl", false);

            Wimport.SaveSplitSTL(W, DDir, D, dZ);

            // The axis vector is saved as (0,0,1) in the aligned frame, then read back and moved
            // with TM, so the stored file points along the attachment axis in the work's frame.
            MP.X = 0;
            MP.Y = 0;
            MP.Z = 1;
            MW_DataGen.SaveVector("GSV" + mAtt, ref MP, DDir);

            MW_DataGen.ReadSTL(DDir + @"GSV" + mAtt + ".stl", out DK, out mesh, false);
            for (c = 1; c < DK.Length; c++)
            {
                World3D.Instance.TransDfe3D(ref DK[c], ref TM);
            }

            MW_DataGen.SaveFieldInFile(ref DK, DDir + @"GSV" + mAtt + ".stl", false);
            W.SetParameter(ParameterAddresses.WorkConstants.C_CountAttachments, (short)mAtt, true);

            // The new entry is numbered one above the count of entries currently shown as visible.
            short k = 1;
            for (int i = 0; i < AttachmentsSource.Count; i++)
            {
                if (AttachmentsSource[i].IsAttachmentVisible == Visibility.Visible)
                    k++;
            }

            AttachmentsSource.Add(new AttachmentsViewModel());
            AttachmentsSource[AttachmentsSource.Count() - 1].Define(k);
            AttachmentsSource[AttachmentsSource.Count() - 1].IsAttachmentVisible = Visibility.Visible;
            AttachmentsSource = new List<AttachmentsViewModel>(AttachmentsSource);
            
            RefreshWorkView();
            // A further save needs a new pair of faces, since EVok only becomes 1 again in
            // CheckMS.
            EVok = 0;
        }

        /// <summary>
        /// Reloads the work from DDir and adds each attachment mesh with its number as class index.
        /// Hidden attachments are recoloured with the ordinary surface colour and collapsed in the
        /// list.
        /// </summary>
        private void RefreshWorkView()
        {
            short i;
            World3D.ColSet sets; 
            Blank B = Nesting.GetBlank();
            World3D.Instance.Remove3D(Simulator, World3D.Instance.Typ3D.GraficElement, 0, 0);
            World3D.Instance.LoadWorkInBlank(W, Simulator, B, -1, DDir, 1, 1, 0, 1, 0, 1, 0, false, true);
            
            for (i = 1; i <= AttachmentsSource.Count(); i++)
            {
                World3D.Instance.Add3Delement(Simulator, DDir + @"GSM" + i + ".stl", World3D.Instance.Typ3D.Attachment, B.GetShape(0), -1, i);
                if (AttachmentsSource[i - 1].IsVisible() == 0)
                {
                    sets = World3D.Instance.GetTypColor(World3D.Instance.Typ3D.WorkS0);
                    World3D.Instance.ChangeColor(Simulator, System.Drawing.Color.FromArgb(sets.R, sets.G, sets.b).ToArgb(), World3D.Instance.Typ3D.Attachment, -1, i);
                }
                
                AttachmentsSource[i - 1].IsAttachmentVisible = AttachmentsSource[i - 1].IsVisible() == 1 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        
        /// <summary>
        /// Shows exactly one panel for indices 0 to 2; any other value leaves all three unchanged.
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
