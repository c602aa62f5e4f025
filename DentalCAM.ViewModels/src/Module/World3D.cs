/*
 * Keeps, for each Simulator, a registry of the meshes loaded into the 3D viewer, and drives their
 * colour, transparency, edges, visibility and transforms, as well as the viewer camera.
 * Add3Delement reads an STL file, hands the mesh to Viewer, records an ObjectList entry keyed by a
 * Typ3D code plus two class indices, and styles the mesh. Almost every other method walks that
 * list from index 1, because index 0 holds a default placeholder, and filters entries by type and
 * indices. For a work, LoadWorkInBlank drops its old meshes and loads its STL files, then
 * TransformWork moves them all with the work's matrix and refreshes the collision grid. Camera
 * helpers set eye, centre and up vectors and fit the visible area, and the last preset is
 * remembered so that repeated calls can be skipped.
 */
using System;
using System.Collections.Generic;
using MeldeRix;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using DentalCAM.Utils;
using DentalCAM.Localization;
using DentalCAM.ViewModels.Module.DeadArea;
using System.IO;

using static DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Single instance holding the shared mesh registries, the type code table and the camera
    /// memory. All of this lives in instance fields, so every caller sees the same lists through
    /// Instance.
    /// </summary>
    public class World3D
    {
        // Thread-safe singleton instance
        private static readonly Lazy<World3D> _instance = new Lazy<World3D>(() => new World3D());

        /// <summary>
        /// The Lazy wrapper builds the instance on first access, which also runs the constructor
        /// that fills the type codes.
        /// </summary>
        public static World3D Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        /// <summary>
        /// Builds the collision grid, fills the Typ3D codes and resets the remembered camera before
        /// the registry dictionary exists. Initialize3DWorld does not touch ObjectLists, so this
        /// order works. Any list method still needs InitializeObjectList for its simulator first.
        /// </summary>
        private World3D()
        {
            collisionGrid = new World3D_ColGrid();
            Initialize3DWorld();
            isNewBlankUsed = false;
            rotationX = Vectorf.UnitX;
            rotationY = Vectorf.UnitY;
            rotationZ = Vectorf.UnitZ;

            ObjectLists = new Dictionary<Simulator, List<ObjectList>>();
        }

        #region Declarations

        /// <summary>
        /// Plain RGB triple with byte channels, returned by the colour lookups and turned into
        /// System.Drawing colours with Color.FromArgb(R, G, b).
        /// </summary>
        public struct ColSet
        {
            public byte R;
            public byte G;
            public byte b;
        }

        /// <summary>
        /// One registry entry linking a viewer object id (ID3D) to its source file, type code and
        /// two class indices. For the meshes of a work, ClassIndex1 holds the work index from
        /// Nest_Windex and ClassIndex2 a sub-number such as the drilling or drop number. Bars and
        /// dead areas store their own index in ClassIndex1. Because this is a struct, an entry read
        /// from the list is a copy, so any change must be written back by index.
        /// </summary>
        public struct ObjectList
        {
            public short ID3D;
            public string FN;
            public short Typ;
            public short ClassIndex1;
            public short ClassIndex2;
        }

        /// <summary>
        /// Eye position, look-at centre and up vector for MoveCamera. A new instance starts with
        /// all nine values at zero, so each preset sets only the components it needs.
        /// </summary>
        public struct CameraSettings
        {
            public float EyeX;
            public float EyeY;
            public float EyeZ;
            public float CenterX;
            public float CenterY;
            public float CenterZ;
            public float DirUpX;
            public float DirUpY;
            public float DirUpZ;
        }

        /// <summary>
        /// Numeric type code for each kind of mesh, assigned in Initialize3DWorld and compared
        /// against ObjectList.Typ. Several filters here treat a type of 0 as any type, and
        /// Initialize3DWorld leaves WorkEdit at 0.
        /// </summary>
        public struct Types3D
        {
            public short ResidualMaterialDepth;
            public short Blank;
            public short BlankColourLayer;
            public short ClampingDeviceM;
            public short ClampingDeviceB;
            public short CollisionSignal;
            public short WorkS0;
            public short WorkS1;
            public short WorkUndercut;
            public short ProteticFinishedTooth;
            public short Cavity;
            public short Drilling;
            public short WorkSpace;
            public short WorkSpaceSBhole;
            public short GraficElement;
            public short GraficSegment;
            public short SinterbarLayout;
            public short SInBar;
            public short WorkEdit;
            public short Bar;
            public short BarDraft;
            public short DeadArea;
            public short Drops;
            public short WorkBlank;
            public short UserLabel;
            public short DrillingCover;
            public short DrillVector;
            public short Attachment;
            public short CaviMarker;
            public short AllowedArea;
            public short ResidualMaterial;
            public short OriginalCalculatedSTL;
        }

        /// <summary>
        /// Current code table. Methods such as Add3Delement compare incoming types against these
        /// fields, so those comparisons only work after Initialize3DWorld has run.
        /// </summary>
        public Types3D Typ3D;

        /// <summary>
        /// Collision grid whose work collisions are refreshed at the end of TransformWork and whose
        /// marks ShowOnlyWork hides.
        /// </summary>
        public World3D_ColGrid collisionGrid;
        /// <summary>
        /// Per-simulator registry. A freshly prepared list holds one default placeholder at index 0
        /// (ID3D 0, Typ 0), which is why index loops start at 1. The list object is shared by
        /// reference, so removals made through a local variable change the stored list.
        /// </summary>
        private Dictionary<Simulator, List<ObjectList>> ObjectLists;

        //
        // ##################################################################
        // 1) VARIABLEN,TYPEN,STRUKTUREN
        // ##################################################################
        //

        private short mLastCamera;
        /// <summary>
        /// mBMX and mBMY hold the centre last passed to Set3Dbildausschnitt. mDelta holds the last
        /// visible width from that method or from SetVisibleAreaY.
        /// </summary>
        private float mBMX;
        private float mBMY;
        private float mDelta;
        /// <summary>
        /// Set to the preset index, but only for presets 0 and 1 in SetStandardPerspective.
        /// </summary>
        private byte mBildSeite;
        public bool isNewBlankUsed;

        private float oldRZ;

        private Vectorf rotationX;
        private Vectorf rotationY;
        private Vectorf rotationZ;

        #endregion


        #region Initialization

        /// <summary>
        /// Forgets the last camera preset so the next SetStandardPerspective call is applied even
        /// if it asks for the same preset again. The value -1 equals no preset index, so the skip
        /// test there fails.
        /// </summary>
        public void RestetmLastCamera()
        {
            mLastCamera = -1;
        }

        #endregion

        #region Views and Visibility

        /// <summary>
        /// Places the camera for one of five presets and then, when no zoom width R is given, fits
        /// the visible area to the blank. PIndex 0 views from +Z with Y up. PIndex 1 views from -Z
        /// with Y up or down, depending on the machine's parallel axis turn. PIndex 2 views from -Y
        /// with Z up, and 3 and 4 use fixed diagonal eye points. Eye and centre both start at (Xc,
        /// Yc, ZC) and each preset then moves the eye. For any other PIndex they stay equal, and
        /// MoveCamera leaves the camera unchanged.
        /// </summary>
        public void SetStandardPerspective(SimulatorVisualizer viewer, short PIndex, int materialID, byte UNUSED_ExternViewer = 0,
            bool animate = false, float Xc = 0.0f, float Yc = 0.0f, float R = 0.0f, float ZC = 0.0f, int currentMachineIndex = 0, int blankID = 0, bool force = false)
        {
            CameraSettings camera = new CameraSettings();

            // Repeating the remembered preset without an offset is skipped unless force is set.
            // Any offset, or a reset of mLastCamera, lets the call through.
            if (mLastCamera == PIndex && Xc == 0.0f && Yc == 0.0f && !force)
                return;

            camera.EyeX = Xc;
            camera.CenterX = Xc;
            camera.EyeY = Yc;
            camera.CenterY = Yc;
            camera.CenterZ = ZC;
            camera.EyeZ = ZC;

            if (PIndex == 0)
            {
                // 0 = front (normal view for milling)
                camera.DirUpY = 1;
                // The eye sits at z = 1 while the centre keeps ZC, so with ZC at 0 the view looks
                // straight down the -Z axis.
                camera.EyeZ = 1;
                mBildSeite = (byte)PIndex;
            }
            else if (PIndex == 2)
            {
                // 2 = support blank from top side
                camera.EyeY = -1;
                // The up vector (0, 0, 1) keeps Z vertical on screen, while the eye at y = -1
                // looks along +Y toward the centre.
                camera.DirUpY = 0;
                camera.DirUpZ = 1;
            }
            else if (PIndex == 1)
            {
                // 1 = support blank from behind
                camera.EyeZ = -1;
                camera.DirUpX = 0;
                camera.DirUpY = 0;
                // A parallel axis turn value of 2 keeps Y pointing up on screen. Any other value
                // flips the picture by pointing up along -Y.
                if (EngineSets.GetParalellAxisTurn((short)currentMachineIndex) == 2)
                {
                    camera.DirUpY = 1;
                }
                else
                {
                    camera.DirUpY = -1;
                }
                mBildSeite = (byte)PIndex;
            }
            else if (PIndex == 3)
            {
                // 3 = work stl file open mode
                camera.DirUpY = 100;
                // The eye at (-60, -60, 100) looks obliquely at the centre, with Y as the up
                // direction.
                camera.EyeX = -60;
                camera.EyeY = -60;
                camera.EyeZ = 100;
            }
            else if (PIndex == 4)
            {
                // 4 = blank stl file open mode
                camera.DirUpZ = 1;
                // Same oblique eye position in X and Y, but lower at z = 60 and with Z as up.
                camera.EyeX = -60;
                camera.EyeY = -60;
                camera.EyeZ = 60;
            }

            MoveCamera(viewer, ref camera, animate);

            // A zero R means no explicit zoom: the preset is remembered, and presets 0 and 1 fit
            // the visible height. A non-zero R instead zooms to (Xc, Yc) with width R, except for
            // preset 1.
            if (R == 0.0f)
            {
                mLastCamera = PIndex;

                if (PIndex == 0 || PIndex == 1)
                {
                    float blankWidth = Material.GetStandardImageWide(materialID, (short)currentMachineIndex);

                    // use area bigger than blank, so surroundings are visible in viewer as well
                    float areaWidth = blankWidth * 100 / 130; // 30% distance between the side axes and blank

                    // Worked scale example. A blankWidth of 98 gives areaWidth 98 × 100 / 130 ≈
                    // 75.4 and yCam ≈ 37.7. With visualizer height 600 and usable height 400,
                    // yCenter = 37.7 - 75.4 × 1.5 ≈ -75.4. The fitted range therefore spans about
                    // 113 units, the area width scaled by full over usable height.
                    float visualizerHeight = (float)MainTabViewModel.Instance.NestingVisualizerHeight;
                    float visualizerHeightUsable = (float)MainTabViewModel.Instance.NestingVisualizerUsableHeight;

                    float yCam = areaWidth / 2; // bottom of camera (Y) for front view / (Z) for side view
                    float yCenter = yCam - areaWidth * visualizerHeight / visualizerHeightUsable; // bottom of visible area (Y) for front view / (Z) for side view

                    // Ensure the side (front vs. side view) containing the bottom milling contour
                    // is near the bottom, i.e. high up on display
                    float cameraPositionY = PIndex == 0 ? yCam : yCenter;
                    // For preset 0 the pair reaches SetVisibleAreaY as bottom yCenter and top
                    // yCam. For preset 1 it is reversed, so SetVisibleAreaY sees a descending
                    // range and turns the camera for the back view.
                    float centerPositionY = PIndex == 0 ? yCenter : yCam;

                    SetVisibleAreaY(viewer, centerPositionY, cameraPositionY, blankWidth, currentMachineIndex);
                }
                // added to show crucial TwinBlock elements
                short curEngType = EngineSets.GetEngineTyp((short)currentMachineIndex);
                if (PIndex == 1 && (curEngType == 6 || curEngType == 8)) // 6 = 4X-Twinblock; 8 = 5X-Twinblock
                {
                    Set3Dbildausschnitt(viewer, Xc, Yc, R);
                }
            }
            else if (PIndex != 1)
            {
                // A non-zero R on any preset other than 1 centres the view on (Xc, Yc) with a
                // visible width of R.
                Set3Dbildausschnitt(viewer, Xc, Yc, R);
            }

        }

        /// <summary>
        /// Points the camera along an insertion direction stored in a vector file.
        /// MW_Curves.GetVector fills two points: the eye goes to the second and the look-at centre
        /// to the first. mLastCamera is reset afterwards so that a following preset call is not
        /// skipped as a repeat.
        /// </summary>
        public void ShowInsertionDirection(SimulatorVisualizer viewer, string FNvektor, bool animate = false)
        {
            P3D p1 = default;   // Drehachse
            P3D p2 = default;   // Einsetzrichtung

            CameraSettings camera = new CameraSettings();

            MW_Curves.GetVector(ref FNvektor, ref p1, ref p2);

            camera.EyeX = p2.X;
            camera.EyeY = p2.Y;
            camera.EyeZ = p2.Z;
            camera.CenterX = p1.X;
            camera.CenterY = p1.Y;
            camera.CenterZ = p1.Z;
            camera.DirUpY = 100;

            MoveCamera(viewer, ref camera, animate);

            mLastCamera = -1;
        }

        /// <summary>
        /// Looks at point Cp from one vector V behind it in the main visualizer, so the view runs
        /// along V. Example: Cp (10, 0, 0) and V (0, 0, -5) put the eye at (10, 0, 5), looking
        /// toward -Z. Also clears mLastCamera.
        /// </summary>
        public void ShowVektor(ref P3D Cp, ref P3D V)
        {
            CameraSettings camera = new CameraSettings();

            camera.EyeX = Cp.X - V.X;
            camera.EyeY = Cp.Y - V.Y;
            camera.EyeZ = Cp.Z - V.Z;
            camera.CenterX = Cp.X;
            camera.CenterY = Cp.Y;
            camera.CenterZ = Cp.Z;
            camera.DirUpY = 100;

            MoveCamera(Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer, ref camera);

            mLastCamera = -1;
        }

        #endregion

        #region Object List / Object Management

        /// <summary>
        /// Prepares the registry list of a simulator. When some list already exists and the
        /// simulator is the main one, that simulator must already have a list, which is then
        /// pruned. Any other case installs a fresh list. Viewer objects are not removed here, so
        /// Reset3DListe removes them before calling this.
        /// </summary>
        public void InitializeObjectList(Simulator simulator)
        {
            if (ObjectLists.Count != 0 && simulator == Mediator.Instance.Send("MainGetMainSimulator") as Simulator)
            {
                //beim switch mm <-> inch entferne alle objekte außer collision markers
                ObjectLists[simulator].RemoveAll(objectItem => !(objectItem.Typ == Instance.Typ3D.CollisionSignal));
            }
            else
            {
                // The default entry at index 0 has ID3D 0 and Typ 0 and is skipped by the index
                // loops, so real entries start at 1.
                var newList = new List<ObjectList> { default(ObjectList) };
                ObjectLists[simulator] = newList;
            }
        }

        /// <summary>
        /// Drops the list of a simulator while its meshes stay in the viewer. Most methods read the
        /// dictionary with its indexer, which throws for a missing key, until InitializeObjectList
        /// runs again for that simulator.
        /// </summary>
        public void DestroyObjectList(Simulator simulator)
        {
            ObjectLists.Remove(simulator);
        }

        /// <summary>
        /// Re-prepares the list of a simulator, then resets the type codes, the remembered camera
        /// and the bar state, in that order.
        /// </summary>
        public void Ini3DL(Simulator simulator)
        {
            InitializeObjectList(simulator);
            Initialize3DWorld();
        }

        /// <summary>
        /// Assigns a fixed type code to each mesh kind; every assigned code is different and
        /// non-zero. It also clears the remembered camera and initialises bars through StegUtils,
        /// so calling it resets more than the codes.
        /// </summary>
        public void Initialize3DWorld()
        {
            Typ3D.ResidualMaterialDepth = 1;
            Typ3D.Blank = 10;
            Typ3D.BlankColourLayer = 20;
            Typ3D.ClampingDeviceB = 50;
            Typ3D.ClampingDeviceM = 60;
            Typ3D.CollisionSignal = 100;
            Typ3D.WorkS0 = 1000;
            Typ3D.WorkS1 = 1001;
            Typ3D.WorkUndercut = 1002;
            Typ3D.ProteticFinishedTooth = 1050;
            Typ3D.UserLabel = 1120;
            Typ3D.Cavity = 1100;
            Typ3D.Drilling = 1150;
            Typ3D.DrillingCover = 1151;
            Typ3D.DrillVector = 1152;
            Typ3D.WorkSpace = 1200;
            Typ3D.Drops = 1300;
            Typ3D.GraficElement = 2000;
            Typ3D.GraficSegment = 2100;
            Typ3D.SinterbarLayout = 3000;
            Typ3D.SInBar = 3001;
            Typ3D.WorkSpaceSBhole = 3002;
            Typ3D.Bar = 4000;
            Typ3D.BarDraft = 4001;
            Typ3D.DeadArea = 10000;
            Typ3D.WorkBlank = 1400;
            Typ3D.Attachment = 1160;
            Typ3D.CaviMarker = 2001;
            Typ3D.AllowedArea = 2002;
            Typ3D.ResidualMaterial = 2003;
            Typ3D.OriginalCalculatedSTL = 2004;

            RestetmLastCamera();

            StegUtils.Ini3DBar();
        }

        /// <summary>
        /// Returns the stored list itself rather than a copy, so a caller that adds or removes
        /// entries changes the registry. A missing simulator makes the dictionary indexer throw.
        /// </summary>
        public List<ObjectList> GetObjects(Simulator simulator)
        {
            return ObjectLists[simulator];
        }

        /// <summary>
        /// Returns a copy of the first entry with the given viewer id. The search starts at index
        /// 0, so an id of 0 returns the placeholder, and no match throws ArgumentException.
        /// </summary>
        public ObjectList GetObjectList(Simulator simulator, int id3d)
        {
            foreach (var obj in ObjectLists[simulator])
            {
                if (obj.ID3D == id3d)
                {
                    return obj;
                }
            }
            throw new ArgumentException("No object list with the ID3D could be found.", nameof(id3d)); // should never happen
        }

        /// <summary>
        /// File name of the first entry from index 1 with the given id, or null when none matches.
        /// </summary>
        public string GetName(Simulator simulator, int ID)
        {
            for (short i = 1; i < ObjectLists[simulator].Count; i++)
            {
                if (ObjectLists[simulator][i].ID3D == ID)
                    return ObjectLists[simulator][i].FN;
            }
            return null;
        }

        /// <summary>
        /// Removes from the viewer every registered mesh except collision signals, logging each
        /// removal. It then resets the bar state and re-prepares the list and type codes through
        /// Ini3DL. Collision signal meshes stay in the viewer, and for the main simulator they also
        /// stay in the pruned list.
        /// </summary>
        public void Reset3DListe(Simulator simulator)
        {
            List<ObjectList> ObjectList = ObjectLists[simulator];
            if (ObjectList != null)
            {
                for (short i = 1; i < ObjectList.Count; i++)
                {
                    if (ObjectList[i].Typ != Typ3D.CollisionSignal)
                    {
                        Viewer.RemoveObject(simulator, ObjectList[i].ID3D);
                        Log3D("0; " + ObjectList[i].ID3D + "; " + ObjectList[i].FN);
                    }
                }
            }
            StegUtils.Reset3DBar();
            Ini3DL(simulator);
        }

        /// <summary>
        /// Removes every matching entry from both the viewer and the list. A type of 0 and indices
        /// of 0 act as wildcards, so Remove3D(sim, 0) clears every real entry. Remove3D(sim,
        /// Typ3D.Bar, 3) removes bars whose ClassIndex1 is 3, whatever their ClassIndex2.
        /// </summary>
        public void Remove3D(Simulator simulator, short Typ, short Index1 = 0, short Index2 = 0)
        {
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (short i = 1; i < ObjectList.Count; i++)
            {
                if ((ObjectList[i].Typ == Typ || Typ == 0) && (Index1 == 0 || ObjectList[i].ClassIndex1 == Index1) && (Index2 == 0 || ObjectList[i].ClassIndex2 == Index2))
                {
                    Remove3DO(simulator, i);
                    // RemoveAt shifts the following entries down by one, so the index steps back
                    // to examine the entry that moved into this slot.
                    i--;
                }
            }
        }

        /// <summary>
        /// Returns the viewer id of the first entry whose type and both class indices match
        /// exactly, or 0 when none does. Unlike Remove3D, zeros here are not wildcards: an index of
        /// 0 only matches entries stored with 0.
        /// </summary>
        public short SendID3D(Simulator simulator, short Typ, short Index1 = 0, short Index2 = 0)
        {
            short id3D = 0;
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (short a = 1; a < ObjectList.Count; a++)
            {
                if (ObjectList[a].ClassIndex1 == Index1 && ObjectList[a].ClassIndex2 == Index2 && ObjectList[a].Typ == Typ)
                {
                    id3D = ObjectList[a].ID3D;
                    return id3D;
                }
            }
            return id3D;
        }

        /// <summary>
        /// Recolours every matching entry with an ARGB integer, using Remove3D's wildcard rules,
        /// and hides its edges.
        /// </summary>
        public void ChangeColor(Simulator simulator, int Col, short Typ, short Index1 = 0, short Index2 = 0)
        {
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (short i = 1; i < ObjectList.Count; i++)
            {
                if ((ObjectList[i].Typ == Typ || Typ == 0) && (Index1 == 0 || ObjectList[i].ClassIndex1 == Index1) && (Index2 == 0 || ObjectList[i].ClassIndex2 == Index2))
                {
                    Viewer.SetColor(simulator, ObjectList[i].ID3D, System.Drawing.Color.FromArgb(Col), false);
                    ShowEdges(simulator, ObjectList[i].ID3D, false);
                }
            }
        }

        /// <summary>
        /// Recolours one viewer object of the main simulator directly, without consulting the
        /// registry.
        /// </summary>
        public void SetColor3DID(short ID3D, int Col)
        {
            Viewer.SetColor(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, ID3D, System.Drawing.Color.FromArgb(Col), false);
        }

        /// <summary>
        /// Removes the entry at list index i from the viewer and the registry and logs the removal.
        /// Callers that loop must step their index back afterwards.
        /// </summary>
        private void Remove3DO(Simulator simulator, short i)
        {
            List<ObjectList> ObjectList = ObjectLists[simulator];
            Viewer.RemoveObject(simulator, ObjectList[i].ID3D);
            Log3D("0; " + ObjectList[i].ID3D + "; " + ObjectList[i].FN);
            ObjectLists[simulator].RemoveAt(i);
        }

        /// <summary>
        /// Searches from index 1 for the first entry with the viewer id. If one is found, the mesh
        /// and the entry are removed and logged; otherwise nothing happens.
        /// </summary>
        public void Remove3DID(Simulator simulator, short ID3D)
        {
            List<ObjectList> ObjectList = ObjectLists[simulator];
            short i = 1;
            for (; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].ID3D == ID3D)
                    break;
            }

            if (i < ObjectList.Count)
            {
                Viewer.RemoveObject(simulator, ID3D);
                Log3D("0; " + ObjectList[i].ID3D + "; " + ObjectList[i].FN);
                ObjectLists[simulator].RemoveAt(i);
            }
        }

        /// <summary>
        /// Appends a timestamped line to Log3D.txt in the user data folder, unless
        /// GlobalV.MyComputer is 0. Lines from this class start with "1;" for an added mesh, "0;"
        /// for a removed one, or "SetVis=" for a visibility change.
        /// </summary>
        public void Log3D(string Expression)
        {
            if (GlobalV.MyComputer == 0) return;

            Main.Protocol(Convert.ToString(DateTime.Now) + "  " + Expression, ApplicationInfo.UserDataPath + @"\Log3D.txt");
        }

        /// <summary>
        /// Sets the edge colour and thickness of one viewer object, then makes its edges visible.
        /// </summary>
        public void ChangeEdgeColorAndThickness(Simulator simulator, short id, Color color, float thickness)
        {
            Viewer.ChangeEdgeColor(simulator, id, color);
            Viewer.ChangeEdgeThickness(simulator, id, thickness);
            ShowEdges(simulator, id, true);
        }

        /// <summary>
        /// True if any entry has the type. The scan includes index 0, so a type of 0 also matches
        /// the placeholder.
        /// </summary>
        public bool HasObjectsOfType(Simulator simulator, short type)
        {
            return ObjectLists[simulator].Any((obj => obj.Typ == type));
        }

        /// <summary>
        /// Loads one STL file as a mesh, registers it, styles it and returns its viewer id, or 0
        /// when the file does not exist. Before loading, unloadIfAlreadyThere == 1 removes existing
        /// entries of the same type and indices under Remove3D's wildcard rules. The colour comes
        /// from GetTypColor, using the shape's material, blank, colour, height and layer count. The
        /// type then decides transparency, edge display and, for AllowedArea, initial hiding.
        /// </summary>
        public short Add3Delement(Simulator simulator, string fileName, short type, Blank.Shape shape, short classIndex1 = 0,
            short classIndex2 = 0, byte unloadIfAlreadyThere = 0, Work work = null, bool isTranslucent = false)
        {
            short result = 0;
            if (!File.Exists(fileName))
            {
                string bntTxt = "";
                // The missing-file dialog appears only under the MY_CAD setting; under any other
                // setting the method returns 0 silently.
                if (GlobalV.MyComputer == Settings.MY_CAD)
                    MessageWindowLogic.OpenDialog(Sentences.DATEI + fileName + Sentences.FEHLT, 1, ref bntTxt);
                return result;
            }

            if (unloadIfAlreadyThere == 1)
                Remove3D(simulator, type, classIndex1, classIndex2);

            // Loading a first split mesh (WorkS0) clears residual material meshes of every work,
            // because that filter uses only the type.
            if (type == Typ3D.WorkS0)
                Remove3D(simulator, Typ3D.ResidualMaterial);

            // Restoration types need a Work for the strip-crown test below. When none is passed
            // but a work index is given, the work is fetched by that index.
            if (work == null && classIndex1 > 0)
            {
                if (type == Typ3D.WorkS0 || type == Typ3D.WorkS1 || type == Typ3D.WorkUndercut || type == Typ3D.ProteticFinishedTooth)
                {
                    work = GlobalV.Mp.SendWork(classIndex1);
                }
            }

            ObjectList ObjectItem = new ObjectList
            {
                FN = fileName,
                Typ = type,
                ClassIndex1 = classIndex1,
                ClassIndex2 = classIndex2
            };
            // The mesh gets its viewer id before it is logged and appended, so the new entry sits
            // at the end of the list.
            var TheMesh = MeshHelper.ReadSTLf(fileName);
            ObjectItem.ID3D = Viewer.AddMesh(simulator, TheMesh);
            result = ObjectItem.ID3D;
            Log3D("1; " + ObjectItem.ID3D + "; " + fileName);
            ObjectLists[simulator].Add(ObjectItem);

            World3D.ColSet coll = GetTypColor(
                type, classIndex1, 0, (short)shape.MaterialID, shape.BlankID, shape.Color, shape.BlankHeight, shape.Diameter, work, null, false,
                shape.NumberOfColoredLayers);

            // Translucent meshes use alpha 100 of 255; all others are opaque.
            if (isTranslucent)
                Viewer.SetColor(simulator, ObjectItem.ID3D, System.Drawing.Color.FromArgb(100, coll.R, coll.G, coll.b));
            else
                Viewer.SetColor(simulator, ObjectItem.ID3D, System.Drawing.Color.FromArgb(coll.R, coll.G, coll.b));

            // Values passed to SetTransparency in this method are 40 for blanks and colour layers,
            // 15 or 50 for strip crowns, and 70 for the allowed area.
            if (type == Typ3D.Blank || type == Typ3D.WorkBlank)
            {
                SetTransparency(simulator, ObjectItem.ID3D, 40);
                ShowEdges(simulator, ObjectItem.ID3D, true);
            }
            else if (type == Typ3D.WorkS0 || type == Typ3D.WorkS1 || type == Typ3D.WorkUndercut)
            {
                // semi-transparent for strip crowns on protetic disks; all other restorations are opaque
                if (classIndex1 > 0
                    && Convert.ToDouble(work.GetParameter(WorkConstants.Imp_HasProteticStripCrown)) == 1
                    && Material.MaterialIsProteticDisk(Nesting.GetMaterialID()) == 1)
                {
                    SetTransparency(simulator, ObjectItem.ID3D, 15);
                }
                ShowEdges(simulator, ObjectItem.ID3D, false);
            }
            else if (type == Typ3D.ProteticFinishedTooth)
            {
                // semi-transparent for strip crowns on protetic materials; all other restorations are opaque
                if (classIndex1 > 0
                    && Convert.ToDouble(work.GetParameter(WorkConstants.Imp_HasProteticStripCrown)) == 1
                    && Material.MaterialIsProteticDentsply(Nesting.GetMaterialID()) == 1)
                {
                    SetTransparency(simulator, ObjectItem.ID3D, 50);
                }
                ShowEdges(simulator, ObjectItem.ID3D, false);
            }
            else if (type == Typ3D.BlankColourLayer)
            {
                SetTransparency(simulator, ObjectItem.ID3D, 40);
                ShowEdges(simulator, ObjectItem.ID3D, true);
            }
            else if (type == Typ3D.UserLabel)
            {
                ShowEdges(simulator, ObjectItem.ID3D, false);
            }
            else if (type == Typ3D.WorkSpace)
            {
                ShowEdges(simulator, ObjectItem.ID3D, true);
            }
            else if (type == Typ3D.WorkSpaceSBhole)
            {
                ShowEdges(simulator, ObjectItem.ID3D, true);
            }
            else if (type == Typ3D.ClampingDeviceM)
            {
                ShowEdges(simulator, ObjectItem.ID3D, true);
            }
            else if (type == Typ3D.ClampingDeviceB)
            {
                ShowEdges(simulator, ObjectItem.ID3D, true);
            }
            else if (type == Typ3D.DrillingCover)
            {
                ShowEdges(simulator, ObjectItem.ID3D, false);
            }
            else if (type == Typ3D.DeadArea)
            {
                ShowEdges(simulator, ObjectItem.ID3D, true);
            }
            else if (type == Typ3D.AllowedArea)
            {
                // The allowed area is added translucent and with edges, but hidden;
                // SetAllowedAreaVisibility shows it later.
                SetTransparency(simulator, ObjectItem.ID3D, 70);
                ShowEdges(simulator, ObjectItem.ID3D, true);
                Set3DobVisible(simulator, ObjectItem.ID3D, 0);
            }
            else
            {
                // Any type not listed above, such as cavities, drills, drops, bars or sinter bars,
                // keeps its opaque colour with edges hidden.
                ShowEdges(simulator, ObjectItem.ID3D, false);
            }

            return result;
        }

        /// <summary>
        /// Maps a type code to its display colour. Blank, WorkBlank and colour layer types take
        /// their colour from Material.GetBlankColor, filling a zero materialID or blankID from the
        /// given blank or, failing that, the current nesting. All other types use fixed values, and
        /// an unlisted type returns black with every channel at 0.
        /// </summary>
        public World3D.ColSet GetTypColor(short Typ, short Ci1 = 0, short Ci2 = 0, short materialID = 0, short blankID = 0,
            string color = "", float height = 0.0f, string blankName = "", Work work = null, Blank blank = null, bool useFirstLayer = false, int numberOfColoredLayers = 0)
        {
            ColSet rgb = new ColSet();
            if (Typ == Typ3D.Blank || Typ == Typ3D.WorkBlank || Typ == Typ3D.BlankColourLayer)
            {
                if (materialID == 0)
                {
                    if (blank != null)
                        materialID = blank.GetMaterialID();
                    else
                        materialID = Nesting.GetMaterialID();
                }
                if (blankID == 0)
                {
                    if (blank != null)
                        blankID = Convert.ToInt16(blank.GetBlankID());
                    else
                        blankID = Convert.ToInt16(Nesting.GetBlankID());
                }
                // Ci2 is shifted down by one before the call, so the default Ci2 of 0 passes -1.
                rgb = Material.GetBlankColor(materialID, blankID, Ci2 - 1, color, height, blankName, work, useFirstLayer, numberOfColoredLayers);
            }
            else if (Typ == Typ3D.ClampingDeviceM)
            {
                rgb.R = 150;
                rgb.G = 150;
                rgb.b = 150;
            }
            else if (Typ == Typ3D.ClampingDeviceB)
            {
                rgb.R = 170;
                rgb.G = 170;
                rgb.b = 170;
            }
            else if (Typ == Typ3D.UserLabel)
            {
                rgb.R = 10;
                rgb.G = 10;
                rgb.b = 10;
            }
            else if (Typ == Typ3D.WorkS0 || Typ == Typ3D.WorkEdit)
            {
                // Initialize3DWorld leaves WorkEdit at 0, so a Typ of 0 also gets this colour.
                rgb.R = 135;
                rgb.G = 172;
                rgb.b = 244;
            }
            else if (Typ == Typ3D.ProteticFinishedTooth)
            {
                rgb.R = 60;
                rgb.G = 60;
                rgb.b = 255;
            }
            else if (Typ == Typ3D.Drops)
            {
                rgb.R = 110;
                rgb.G = 110;
                rgb.b = 255;
            }
            else if (Typ == Typ3D.WorkS1)
            {
                rgb.R = 94;
                rgb.G = 141;
                rgb.b = 228;
            }
            else if (Typ == Typ3D.WorkUndercut)
            {
                rgb.R = 180;
                rgb.G = 100;
                rgb.b = 255;
            }
            else if (Typ == Typ3D.Cavity)
            {
                rgb.R = 100;
                rgb.G = 255;
                rgb.b = 100;
            }
            else if (Typ == Typ3D.Drilling)
            {
                rgb.R = 60;
                rgb.G = 200;
                rgb.b = 60;
            }
            else if (Typ == Typ3D.DrillingCover)
            {
                rgb.R = 60;
                rgb.G = 200;
                rgb.b = 60;
            }
            else if (Typ == Typ3D.DrillVector)
            {
                rgb.R = 60;
                rgb.G = 200;
                rgb.b = 60;
            }
            else if (Typ == Typ3D.Attachment)
            {
                rgb.R = 200;
                rgb.G = 200;
                rgb.b = 0;
            }
            else if (Typ == Typ3D.AllowedArea)
            {
                rgb.R = 0;
                rgb.G = 153;
                rgb.b = 0;
            }
            else if (Typ == Typ3D.WorkSpace)
            {
                // The workspace colour is 70 % of Grafic.ColBL, truncated to a byte: an R of 200
                // becomes 140 and 255 becomes 178.
                rgb.R = (byte)(Grafic.ColBL.R * 0.7);
                rgb.G = (byte)(Grafic.ColBL.G * 0.7);
                rgb.b = (byte)(Grafic.ColBL.b * 0.7);
            }
            else if (Typ == Typ3D.WorkSpaceSBhole)
            {
                // Same rule at 80 %: a channel of 200 becomes 160.
                rgb.R = (byte)(Grafic.ColBL.R * 0.8);
                rgb.G = (byte)(Grafic.ColBL.G * 0.8);
                rgb.b = (byte)(Grafic.ColBL.b * 0.8);
            }
            else if (Typ == Typ3D.SinterbarLayout)
            {
                rgb.R = 36;
                rgb.G = 126;
                rgb.b = 231;
            }
            else if (Typ == Typ3D.SInBar)
            {
                rgb.R = 36;
                rgb.G = 126;
                rgb.b = 231;
            }
            else if (Typ == Typ3D.CollisionSignal)
            {
                rgb.R = 230;
                rgb.G = 50;
                rgb.b = 50;
            }
            else if (Typ == Typ3D.Bar)
            {
                // The bar colour depends on the value StegUtils.GetBarRM returns for bar index Ci1
                // and the work. Values 1 and 2 get their own colours; anything else gets the
                // default blue.
                byte RM = StegUtils.GetBarRM(Ci1, work);

                if (RM == 1)
                {
                    rgb.R = 160;
                    rgb.G = 110;
                    rgb.b = 240;
                }
                else if (RM == 2)
                {
                    rgb.R = 250;
                    rgb.G = 150;
                    rgb.b = 240;
                }
                else
                {
                    rgb.R = 70;
                    rgb.G = 90;
                    rgb.b = 240;
                }
            }
            else if (Typ == Typ3D.BarDraft)
            {
                // BarDraft meshes come out light grey (240, 240, 240), the values assigned last.
                rgb.R = 70;
                rgb.G = 70;
                rgb.b = 200;
                rgb.R = 240;
                rgb.G = 240;
                rgb.b = 240;
            }
            else if (Typ == Typ3D.DeadArea)
            {
                rgb.R = 40;
                rgb.G = 40;
                rgb.b = 40;
            }
            else if (Typ == Typ3D.CaviMarker)
            {
                rgb.R = 46;
                rgb.G = 141;
                rgb.b = 207;
            }

            else if (Typ == Typ3D.ResidualMaterial)
            {
                rgb.R = 67;
                rgb.G = 178;
                rgb.b = 254;
            }

            else if (Typ == Typ3D.OriginalCalculatedSTL)
            {
                rgb.R = 198;
                rgb.G = 198;
                rgb.b = 201;
            }
            return rgb;
        }

        /// <summary>
        /// Replacement colour for work meshes, chosen by the work's Nest_MMill value. 0 gives a
        /// dark blue, 2 a dark grey, 3 a near-black, and any other value black. TransformWork calls
        /// it only when the value is not 1.
        /// </summary>
        public ColSet GetMmillZScolor(byte mMill)
        {
            ColSet rgb = new ColSet();

            if (mMill == 0)
            {
                rgb.R = 60;
                rgb.G = 60;
                rgb.b = 130;
            }
            else if (mMill == 2)
            {
                rgb.R = 60;
                rgb.G = 60;
                rgb.b = 60;
            }
            else if (mMill == 3)
            {
                rgb.R = 30;
                rgb.G = 30;
                rgb.b = 30;
            }

            return rgb;
        }

        /// <summary>
        /// Loads all meshes of one work into a blank and positions them, in a fixed order. First
        /// the work's old meshes are removed. Then each STL file found in the work's folder is
        /// loaded with its type and the work index as ClassIndex1. After a pause, the Caldefen
        /// rotation is applied if needed, and finally the work's matrix is read and passed to
        /// TransformWork. Returns the viewer ids in load order; an id of 0 marks a file that
        /// Add3Delement could not find.
        /// </summary>
        public List<short> LoadWorkInBlank(Work W, Simulator simulator, Blank blank, short Wi = 0, string DDir = "", byte SkipSinBar = 0,
            byte SkipWorkspace = 0, byte SkipCavity = 0, byte SkipTransformation = 0, byte SkipDrilling = 0,
            byte SkipAttachement = 0, int materialID = 0, bool skipCollisionControl = false, bool showWorkSpace = true)
        {
            short i = 1;
            List<short> ID3Ds = new List<short>();
            float[,] TM = null;
            short newId3D;

            //Objekt-Optionen initialisieren
            List<ObjectList> ObjectList = ObjectLists[simulator];

            // The work's reference point is read only for block-shaped material; for other shapes
            // it stays 0.
            int referencePointIndex = 0;
            if (Material.GetMaterialShape(blank.GetMaterialID()) == CAMMaterialShape.Block)
            {
                referencePointIndex = Convert.ToInt32(W.GetParameter(WorkConstants.ReferencePoint));
            }

            // The 1-based reference point becomes a shape index, so point 2 selects index 1; with
            // no reference point the value passed is -1.
            if (materialID == 0)
                materialID = blank.GetMaterialID(referencePointIndex - 1);

            // The reference shape styles only the drop meshes below; every other mesh here is
            // styled from shape 0.
            Blank.Shape shape = referencePointIndex > 0 ? blank.GetShape(referencePointIndex - 1) : blank.GetShape(0);

            if (Wi == 0)
                Wi = Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex));
            // Removes this work's existing meshes except bars, dead areas, bar drafts, blanks and
            // clamping devices, so a reload does not duplicate them. The local list is the stored
            // list, so the assignment after the loop stores the same object again.
            while (i < ObjectList.Count)
            {
                if (ObjectList[i].ClassIndex1 == Wi && ObjectList[i].Typ != Typ3D.Bar && ObjectList[i].Typ != Typ3D.DeadArea &&
                    ObjectList[i].Typ != Typ3D.BarDraft && ObjectList[i].Typ != Typ3D.Blank && ObjectList[i].Typ != Typ3D.ClampingDeviceM &&
                    ObjectList[i].Typ != Typ3D.ClampingDeviceB)
                {
                    Viewer.RemoveObject(simulator, ObjectList[i].ID3D);
                    Log3D("0; " + ObjectList[i].ID3D + "; " + ObjectList[i].FN);
                    ObjectLists[simulator].RemoveAt(i);
                    i--;
                }
                i++;
            }
            ObjectLists[simulator] = ObjectList;
            if (string.IsNullOrEmpty(DDir))
                DDir = blank.GetWFolname(W).ToString();

            // Split files 1 to 3 become the WorkS0, WorkS1 and WorkUndercut meshes. Like the
            // cavity and attachment below, each is also registered with StegUtils and added to the
            // viewer's octree.
            if (File.Exists(DDir + "Wsplit_1.stl"))
            {
                // Unload flag 1 with ClassIndex1 Wi first removes any earlier mesh of this type
                // belonging to the same work.
                newId3D = Add3Delement(simulator, DDir + "Wsplit_1.stl", Typ3D.WorkS0, blank.GetShape(0), Wi, 0, 1, W);
                ID3Ds.Add(newId3D);
                StegUtils.Add3DelementS(DDir + "Wsplit_1.stl", Typ3D.WorkS0, Wi);
                Viewer.AddNodeToOctree(newId3D, simulator);
            }

            if (File.Exists(DDir + "Wsplit_2.stl"))
            {
                newId3D = Add3Delement(simulator, DDir + "Wsplit_2.stl", Typ3D.WorkS1, blank.GetShape(0), Wi, 0, 1, W);
                ID3Ds.Add(newId3D);
                StegUtils.Add3DelementS(DDir + "Wsplit_2.stl", Typ3D.WorkS1, Wi);
                Viewer.AddNodeToOctree(newId3D, simulator);
            }

            if (File.Exists(DDir + "Wsplit_3.stl"))
            {
                newId3D = Add3Delement(simulator, DDir + "Wsplit_3.stl", Typ3D.WorkUndercut, blank.GetShape(0), Wi, 0, 1, W);
                ID3Ds.Add(newId3D);
                StegUtils.Add3DelementS(DDir + "Wsplit_3.stl", Typ3D.WorkUndercut, Wi);
                Viewer.AddNodeToOctree(newId3D, simulator);
            }

            // The finished tooth mesh is added without StegUtils registration or an octree entry.
            if (File.Exists(DDir + "Wzs.stl"))
                ID3Ds.Add(Add3Delement(simulator, DDir + "Wzs.stl", Typ3D.ProteticFinishedTooth, blank.GetShape(0), Wi, 0, 1, W));

            if (SkipCavity == 0 && File.Exists(DDir + "Wsplit_4.stl"))
            {
                newId3D = Add3Delement(simulator, DDir + "Wsplit_4.stl", Typ3D.Cavity, blank.GetShape(0), Wi, 0, 1, W);
                ID3Ds.Add(newId3D);
                StegUtils.Add3DelementS(DDir + "Wsplit_4.stl", Typ3D.Cavity, Wi);
                Viewer.AddNodeToOctree(newId3D, simulator);
            }

            // The drilling count is parsed from C_NumDrillings; a missing or non-numeric value
            // leaves 0, so no drillings load. For each drilling i, BD{i}.stl becomes a
            // DrillingCover and BVV{i}.stl a DrillVector, both with i as ClassIndex2. A count of 2
            // therefore adds four ids. The counter i is reused for this loop and the drop loop.
            if (SkipDrilling == 0)
            {
                double.TryParse(W.GetParameter(WorkConstants.C_NumDrillings)?.ToString(), out double dd);
                i = 1;
                while (i <= dd)
                {
                    ID3Ds.Add(Add3Delement(simulator, DDir + @"BD" + i + ".stl", Typ3D.DrillingCover, blank.GetShape(0), Wi, i, 1, W));
                    ID3Ds.Add(Add3Delement(simulator, DDir + @"BVV" + i + ".stl", Typ3D.DrillVector, blank.GetShape(0), Wi, i, 1, W));
                    i++;
                }
            }

            if (SkipAttachement == 0 && File.Exists(DDir + "Wsplit_6.stl"))
            {
                newId3D = Add3Delement(simulator, DDir + "Wsplit_6.stl", Typ3D.Attachment, blank.GetShape(0), Wi, 0, 1, W);
                ID3Ds.Add(newId3D);
                StegUtils.Add3DelementS(DDir + "Wsplit_6.stl", Typ3D.Attachment, Wi);
                Viewer.AddNodeToOctree(newId3D, simulator);
            }

            // Files Drop1.stl to DropN.stl, with N from W.DropCount(), are added with the drop
            // number as ClassIndex2 and styled from the reference shape.
            for (i = 1; i <= W.DropCount(); i++)
                ID3Ds.Add(Add3Delement(simulator, DDir + @"Drop" + i + ".stl", Typ3D.Drops, shape, Wi, i, 1, W));

            if (File.Exists(DDir + @"WorkBlank.stl"))
                ID3Ds.Add(Add3Delement(simulator, DDir + @"WorkBlank.stl", Typ3D.WorkBlank, blank.GetShape(0), Wi, 0, 1, W));

            // The user label loads only when the work has a non-empty user mark and the file
            // exists.
            if (W.GetParameter(WorkConstants.Nest_UserMark).ToString() != "" && File.Exists(DDir + @"UserLabel.stl"))
                ID3Ds.Add(Add3Delement(simulator, DDir + @"UserLabel.stl", Typ3D.UserLabel, blank.GetShape(0), Wi, 0, 1, W));

            // The allowed area mesh comes from the user data folder, not the work folder. It is
            // stored with class indices 0 and no unload, so it is not tied to this work.
            if (File.Exists(ApplicationInfo.UserDataPath + @"\meshes\AllowedAreaMesh.stl"))
                ID3Ds.Add(Add3Delement(simulator, ApplicationInfo.UserDataPath + @"\meshes\AllowedAreaMesh.stl", Typ3D.AllowedArea, blank.GetShape(0), 0, 0, 0, W));

            // The sinter bar is requested whenever Nest_SB_On is 1; if SB.stl is missing,
            // Add3Delement returns 0. Its hole mesh takes the Nest_Windex parameter as ClassIndex1
            // rather than Wi.
            if (SkipSinBar == 0 && Convert.ToDouble(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
            {
                ID3Ds.Add(Add3Delement(simulator, DDir + "SB.stl", Typ3D.SInBar, blank.GetShape(0), Wi, 0, 1, W));
                StegUtils.Add3DelementS(DDir + "SB.stl", Typ3D.SInBar, Wi);
                if (File.Exists(DDir + @"WSsbHole.stl"))
                    ID3Ds.Add(Add3Delement(simulator, DDir + "WSsbHole.stl", Typ3D.WorkSpaceSBhole, blank.GetShape(0), Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0, 1, W));
            }

            // The closed collision-check blank is used as the workspace only when that file
            // exists, the Series setting equals 20, and MinCClampPointX parses as a number.
            // Otherwise WS.stl is loaded and the properties panel is told whether to show the
            // workspace.
            if (SkipWorkspace == 0 && Material.ShowWorkSpace(materialID) == 1)
            {
                //-> blank_collcheck_closed.stl für Carat, Exocad und Ceramill existiert aber nicht für exocad falls es als GE-dienst geöffnet wird
                if (File.Exists(DDir + "blank_collcheck_closed.stl") && GlobalV.S[(int)HK.Set.Series].GetIntVal() == 20
                    && float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out float AvLag))
                    ID3Ds.Add(Add3Delement(simulator, DDir + "blank_collcheck_closed.stl", Typ3D.WorkSpace, blank.GetShape(0), Wi, 0, 1, W));
                else
                {
                    ID3Ds.Add(Add3Delement(simulator, DDir + "WS.stl", Typ3D.WorkSpace, blank.GetShape(0), Wi, 0, 1, W));
                    Mediator.Instance.Send("PropertiesSetWorkspaceVisibility", showWorkSpace);
                }

            }
            //wait, so every object was clearly loaded and positioned
            MW_Shell.apiSleep(100);

            if (Caldefen.IsCaldefenDisk(materialID) == 1)
            {
                // Caldefen disks force their engine rotation into the work before the transform
                // matrix is read.
                W.SetParameter(WorkConstants.Nest_RotationZ, Caldefen.GetCaldefenRZForEngine(), true);
            }

            //Objekte in Rohling transformieren
            if (SkipTransformation == 0)
            {
                // TransformWork receives SetZScolor and SetVis of 1 and isCalledFromLoadInBlank
                // true. It therefore recolours and shows the new meshes and, unless
                // skipCollisionControl is set, refreshes collisions of every work. Wi is passed as
                // 0, so it reads the work index from Nest_Windex again.
                W.SendTransMatrix(ref TM);
                TransformWork(simulator, ref W, TM, 0, 1, 1, 0, true, blank, skipCollisionControl);
            }

            return ID3Ds;
        }

        /// <summary>
        /// Reloads the workspace mesh of a work in the main simulator and leaves it hidden. Nothing
        /// happens when the current material hides workspaces, and no transform is applied here.
        /// </summary>
        public void ReLoadWorkSpace(ref Work W)
        {
            short Wi = 0;
            string DDir = null;
            if (Material.ShowWorkSpace(Nesting.GetMaterialID()) == 0)
                return;

            Blank blank = Nesting.GetBlank();

            // Wi and DDir start as 0 and null, so both always come from the work and the current
            // nesting.
            if (Wi == 0)
                Wi = Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex));
            if (string.IsNullOrEmpty(DDir))
                DDir = Nesting.GetWFolname(W).ToString();
            // Every Add3Delement call here passes unload flag 1, so the second call removes the
            // workspace mesh the first one just added for this work. Only the mesh from the second
            // call stays registered.
            short ID3D = Add3Delement(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, DDir + @"WS.stl", Typ3D.WorkSpace, blank.GetShape(0), Wi, 0, 1);

            //-> blank_collcheck_closed.stl für Ceramill existiert aber nicht für exocad falls es als GE-dienst geöffnet wird
            if (File.Exists(DDir + @"blank_collcheck_closed.stl"))
                ID3D = Add3Delement(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, DDir + @"blank_collcheck_closed.stl", Typ3D.WorkSpace, blank.GetShape(0), Wi, 0, 1);
            else
                ID3D = Add3Delement(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, DDir + @"WS.stl", Typ3D.WorkSpace, blank.GetShape(0), Wi, 0, 1);

            Set3DobVisible(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, ID3D, 0);
        }

        /// <summary>
        /// Reloads the user label of a work in the main simulator, or removes it when the user mark
        /// is empty. It then repositions the work's meshes with TransformWork, which also places
        /// the label, without collision refresh, recolouring or visibility changes.
        /// </summary>
        public void ReLoadUserLabel(Work W)
        {
            short Wi = 0;
            string DDir = null;

            float[,] TM = null;

            if (Wi == 0)
                Wi = Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex));
            if (string.IsNullOrEmpty(DDir))
                DDir = Nesting.GetWFolname(W).ToString();

            Blank blank = Nesting.GetBlank();

            // A null parameter becomes a null string here, which is not equal to "", so it counts
            // as a mark and the label is loaded.
            if (W.GetParameter(WorkConstants.Nest_UserMark)?.ToString() != "")
            {
                short ID3D = Add3Delement(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, DDir + @"UserLabel.stl", Typ3D.UserLabel, blank.GetShape(0), Wi, 0, 1, null);
                Set3DobVisible(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, ID3D, 1);
            }
            else
            {
                // Removes the labels of this work only; an Index2 of 0 matches any ClassIndex2.
                Remove3D(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, Typ3D.UserLabel, Wi);
            }

            //Objekte in Rohling transformieren
            W.SendTransMatrix(ref TM);
            TransformWork(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, ref W, TM, 1, 0, 0, 0, false);
        }

        /// <summary>
        /// Reads one triangle, selected by index, from an STL file through tdFe.GetdFeFromFile.
        /// </summary>
        public tdFe GetDfeFromFile(string stlFileName, int triangleIndex)
        {
            tdFe.GetdFeFromFile(stlFileName, triangleIndex, out tdFe DfE);
            return DfE;
        }

        /// <summary>
        /// Returns the work index (ClassIndex1) of a clicked mesh and fills in its file name and
        /// type, but only for work meshes. These are the split meshes, cavity, sinter bar, drilling
        /// types, drops, finished tooth, attachment and user label. Other types and unknown ids
        /// return 0, with FNstl empty and W3D_Typ unchanged. The search stops at the first entry
        /// with the id.
        /// </summary>
        public short CheckWIobjekt(Simulator simulator, int ID3D, ref string FNstl, ref short W3D_Typ)
        {
            FNstl = "";
            short result = 0;
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (short i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].ID3D == ID3D)
                {
                    if (ObjectList[i].Typ == Typ3D.WorkUndercut || ObjectList[i].Typ == Typ3D.WorkS0 || ObjectList[i].Typ == Typ3D.Cavity ||
                        ObjectList[i].Typ == Typ3D.SInBar || ObjectList[i].Typ == Typ3D.Drilling || ObjectList[i].Typ == Typ3D.DrillingCover ||
                        ObjectList[i].Typ == Typ3D.DrillVector || ObjectList[i].Typ == Typ3D.Drops || ObjectList[i].Typ == Typ3D.ProteticFinishedTooth ||
                        ObjectList[i].Typ == Typ3D.Attachment || ObjectList[i].Typ == Typ3D.UserLabel || ObjectList[i].Typ == Typ3D.WorkS1)
                    {
                        result = ObjectList[i].ClassIndex1;
                        FNstl = ObjectList[i].FN;
                        W3D_Typ = ObjectList[i].Typ;
                    }
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns ClassIndex1 of a GraficElement entry with the given id, or 0 when the id is
        /// absent or has another type.
        /// </summary>
        public short CheckGEobjekt(Simulator simulator, int ID3D)
        {
            short result = 0;
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (short i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].ID3D == ID3D && ObjectList[i].Typ == Typ3D.GraficElement)
                {
                    result = ObjectList[i].ClassIndex1;
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// File name for a viewer id, or null when the id is not registered.
        /// </summary>
        public string GetFNforID3D(Simulator simulator, int ID3D)
        {
            string result = null;
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (short i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].ID3D == ID3D)
                {
                    result = ObjectList[i].FN;
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Type code of a viewer id, or -1 when the simulator has no list or the id is not
        /// registered. It checks the key first, so it returns -1 rather than throwing for an
        /// unknown simulator.
        /// </summary>
        public short GetTyp(Simulator simulator, int id)
        {
            if (ObjectLists.ContainsKey(simulator))
            {
                var objs = ObjectLists[simulator];
                for (int i = 1; i < objs.Count; i++)
                {
                    if (objs[i].ID3D == id)
                    {
                        return objs[i].Typ;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Applies eye, centre and up to the viewer's camera, optionally animated. When eye and
        /// centre are within 1e-6 of each other there is no viewing direction, so the camera is
        /// left unchanged.
        /// </summary>
        public void MoveCamera(SimulatorVisualizer viewer, ref CameraSettings camera, bool animate = false)
        {
            var position = new Vectorf(camera.EyeX, camera.EyeY, camera.EyeZ);
            var center = new Vectorf(camera.CenterX, camera.CenterY, camera.CenterZ);
            var up = new Vectorf(camera.DirUpX, camera.DirUpY, camera.DirUpZ);
            const float epsilon = 0.000001f;
            if ((center - position).LengthSq >= epsilon * epsilon)
            {
                var cam = viewer.GetCamera().SetEyeCenterUp(position, center, up);
                viewer.SetCamera(cam, animate);
            }
        }

        /// <summary>
        /// Sets TM on every GraficElement of group Index1, or, when an ID3D is given, on that one
        /// object only.
        /// </summary>
        public void TransFormGE(Simulator simulator, float[,] TM, short Index1 = 0, short ID3D = 0)
        {
            if (ID3D == 0)
            {
                List<ObjectList> ObjectList = ObjectLists[simulator];
                for (int i = 1; i < ObjectList.Count; i++)
                {
                    if (ObjectList[i].Typ == Typ3D.GraficElement && ObjectList[i].ClassIndex1 == Index1)
                    {
                        Viewer.SetTransformation(simulator, ObjectList[i].ID3D, TM);
                    }
                }
            }
            else
            {
                Viewer.SetTransformation(simulator, ID3D, TM);
            }
        }

        /// <summary>
        /// Sets the transformation of one viewer object directly, bypassing the registry.
        /// </summary>
        public void Transform3DID(Simulator simulator, short ID3D, float[,] TM)
        {
            Viewer.SetTransformation(simulator, ID3D, TM);
        }

        /// <summary>
        /// Moves all meshes of work Wi with matrix TM, optionally recolours and shows them, then
        /// refreshes collisions. Work-bound types with ClassIndex1 == Wi get TM, bars get it when
        /// W.BarBelongsToWork reports 1, and the user label gets its own translation-only matrix.
        /// SetZScolor and SetVis equal to 1 switch on the extra steps. Collisions refresh only when
        /// SkipColControl is 0 and skipCollisionControl is false.
        /// </summary>
        public void TransformWork(Simulator simulator, ref Work W, float[,] TM, byte SkipColControl = 0, byte SetZScolor = 0, byte SetVis = 0, short Wi = 0,
            bool isCalledFromLoadInBlank = false, Blank blank = null, bool skipCollisionControl = false)
        {
            short i;
            float[,] labelTM = null;
            if (Wi == 0)
                Wi = Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex));

            // Nest_MMill drives colour and visibility below: 3 hides the work's meshes, and any
            // value other than 1 replaces the type colour.
            byte mMill = Convert.ToByte(W.GetParameter(WorkConstants.Nest_MMill));
            // The stored reference point is 1-based: 2 becomes shape index 1, while 0 stays 0.
            int referencePointIndex = Convert.ToInt32(W.GetParameter(WorkConstants.ReferencePoint));
            if (referencePointIndex > 0)
                referencePointIndex--;

            // Without a blank argument, the blank of the current nesting is used.
            blank = blank != null ? blank : Nesting.GetBlank();
            Blank.Shape shape = blank?.GetShape(referencePointIndex);

            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].Typ == Typ3D.WorkS0 || ObjectList[i].Typ == Typ3D.WorkS1 || ObjectList[i].Typ == Typ3D.Cavity ||
                    ObjectList[i].Typ == Typ3D.WorkSpaceSBhole || ObjectList[i].Typ == Typ3D.WorkUndercut || ObjectList[i].Typ == Typ3D.Attachment ||
                    ObjectList[i].Typ == Typ3D.ProteticFinishedTooth || ObjectList[i].Typ == Typ3D.Drops || ObjectList[i].Typ == Typ3D.SInBar ||
                    ObjectList[i].Typ == Typ3D.DrillingCover || ObjectList[i].Typ == Typ3D.DrillVector || ObjectList[i].Typ == Typ3D.WorkBlank ||
                    ObjectList[i].Typ == Typ3D.WorkSpace)
                {
                    if (ObjectList[i].ClassIndex1 == Wi)
                    {
                        // Drill vectors are checked against the work before they are transformed.
                        // TM is passed by reference, so whatever CheckDrillVectorAngle writes into
                        // it is also used for the objects handled after it.
                        if (ObjectList[i].Typ == Typ3D.DrillVector)
                        {
                            EngineSets.CheckDrillVectorAngle(W, ObjectList[i].ClassIndex2, ObjectList[i].ID3D, ref TM, blank);
                        }
                        Viewer.SetTransformation(simulator, ObjectList[i].ID3D, TM);

                        if (SetZScolor == 1 && ObjectList[i].Typ != Typ3D.DrillVector)
                        {
                            ColSet rgb = GetTypColor(ObjectList[i].Typ, ObjectList[i].ClassIndex1, 0, 0, 0, "", 0.0f, "", W, blank, false, 0);
                            if (mMill != 1)
                                rgb = GetMmillZScolor(mMill);
                            Viewer.SetColor(simulator, ObjectList[i].ID3D, System.Drawing.Color.FromArgb(rgb.R, rgb.G, rgb.b), false);
                        }

                        if (SetVis == 1)
                        {
                            // Nest_MMill 3 hides every matched mesh. Otherwise workspaces follow
                            // the material's ShowWorkSpace setting for the reference shape, and
                            // all other meshes are shown.
                            if (mMill == 3)
                            {
                                Set3DobVisible(simulator, ObjectList[i].ID3D, 0);
                            }
                            else if (ObjectList[i].Typ == Typ3D.WorkSpace)
                            {
                                // The id is looked up again by type and exact work index with
                                // ClassIndex2 0. With several workspace meshes for this work, only
                                // the first match is toggled.
                                short workSpaceID3D = Instance.SendID3D(simulator, Typ3D.WorkSpace, Wi);
                                if (Material.ShowWorkSpace(shape.MaterialID) == 1)
                                    Set3DobVisible(simulator, workSpaceID3D, 1);
                                else
                                    Set3DobVisible(simulator, workSpaceID3D, 0);
                            }
                            else
                            {
                                Set3DobVisible(simulator, ObjectList[i].ID3D, 1);
                            }
                        }
                    }
                }
                else if (ObjectList[i].Typ == Typ3D.Bar && Wi != -1)
                {
                    // Bars carry no work index, so membership is asked from the work; a Wi of -1
                    // skips bars entirely.
                    if (W.BarBelongsToWork(ObjectList[i].ClassIndex1) == 1)
                    {
                        Viewer.SetTransformation(simulator, ObjectList[i].ID3D, TM);
                    }
                }
                else if (ObjectList[i].Typ == Typ3D.UserLabel && ObjectList[i].ClassIndex1 == Wi)
                {
                    // The label sits at the work's translation plus the user mark offset, at half
                    // the blank height plus 0.5, with no rotation. Example: translation (12, -4),
                    // offset (1.5, 2) and blank height 20 give (13.5, -2, 10.5).
                    float labelX = Convert.ToSingle(W.GetParameter(WorkConstants.Nest_TranslationX)) + Convert.ToSingle(W.GetParameter(WorkConstants.Nest_UserMarkVX));
                    float labelY = Convert.ToSingle(W.GetParameter(WorkConstants.Nest_TranslationY)) + Convert.ToSingle(W.GetParameter(WorkConstants.Nest_UserMarkVY));
                    float labelZ = blank.GetShape(0).BlankHeight / 2 + 0.5f;
                    GetTransMatrix(labelX, labelY, labelZ, 0, 0, 0, ref labelTM);
                    Viewer.SetTransformation(simulator, ObjectList[i].ID3D, labelTM);

                    if (SetVis == 1)
                    {
                        if (mMill == 3)
                            Set3DobVisible(simulator, ObjectList[i].ID3D, 0);
                        else
                            Set3DobVisible(simulator, ObjectList[i].ID3D, 1);
                    }
                }
            }

            if (SkipColControl == 0 && !skipCollisionControl)
            {
                // After a full load, collisions of every work from index 1 to CountWorks are
                // refreshed; otherwise only this work's collisions are.
                if (isCalledFromLoadInBlank)
                {
                    for (short workIndex = 1; workIndex <= GlobalV.Mp.CountWorks(); workIndex++)
                    {
                        collisionGrid.RefreshWorkCollisions(workIndex, blank);
                    }
                }
                else
                {
                    collisionGrid.RefreshWorkCollisions(Wi, blank);
                }
            }
        }

        /// <summary>
        /// Re-checks one drill vector of a work against the work's current matrix; an unknown id
        /// throws through GetObjectList. drillVectorDir goes to the CheckDrillVectorAngle overload
        /// that takes it.
        /// </summary>
        public void UpdateDrillVectorColor(int id3d, Simulator simulator, Work work, string drillVectorDir = null)
        {
            ObjectList obj = GetObjectList(simulator, id3d);
            float[,] TM = null;
            work.SendTransMatrix(ref TM);
            EngineSets.CheckDrillVectorAngle(work, obj.ClassIndex2, obj.ID3D, ref TM, drillVectorDir);
        }

        /// <summary>
        /// Runs the same check for every drill vector of a work, found through the index from
        /// GlobalV.Mp.GetWorkIndex. One TM array is shared by all the calls. The placeholder never
        /// matches because its type is 0.
        /// </summary>
        public void UpdateDrillVectorColors(Simulator simulator, Work work)
        {
            float[,] TM = null;
            work.SendTransMatrix(ref TM);
            short index = GlobalV.Mp.GetWorkIndex(work);

            List<ObjectList> objectList = GetObjects(simulator);
            foreach (ObjectList obj in objectList)
            {
                if (obj.ClassIndex1 == index && obj.Typ == Typ3D.DrillVector)
                {
                    EngineSets.CheckDrillVectorAngle(work, obj.ClassIndex2, obj.ID3D, ref TM);
                }
            }
        }

        /// <summary>
        /// Shows or hides the first bar with bar index S in the main simulator, then stops.
        /// </summary>
        public void SetBarVis(short S, byte V)
        {
            Simulator simulator = Mediator.Instance.Send("MainGetMainSimulator") as Simulator;

            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (int i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].Typ == Typ3D.Bar && ObjectList[i].ClassIndex1 == S)
                {
                    Set3DobVisible(simulator, ObjectList[i].ID3D, V);
                    return;
                }
            }
        }

        /// <summary>
        /// Isolates one work. It applies either an identity matrix (NullLage 1) or the work's own
        /// matrix. It then shows only that work's split meshes, finished tooth, cavity and
        /// attachment, plus drops and sinter bar unless those are hidden. Every other registered
        /// mesh, including blanks, holders and other works, is hidden, and visible meshes also get
        /// TM and the transparency value. Afterwards the dead area editor is reset with mode 2 and
        /// collision marks are hidden; with NullLage 1 the view zooms to the origin at the
        /// material's standard width.
        /// </summary>
        public void ShowOnlyWork(Simulator simulator, short Wi, byte NullLage, byte HideDrops, byte HideSinterbar, byte Transparence = 0)
        {
            short i;
            float[,] TM = null;
            bool vis;
            Work W = GlobalV.Mp.SendWork(Wi);
            if (NullLage == 1)
                GetTransMatrix(0, 0, 0, 0, 0, 0, ref TM);
            else
                W.SendTransMatrix(ref TM);

            Simulator simu = simulator;
            // This TransformWork call skips collision refresh and recolouring but shows the work's
            // meshes. The loop below then sets visibility for every entry again.
            TransformWork(simu, ref W, TM, 1, 0, 1, 0, false);

            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].ClassIndex1 == Wi)
                {
                    vis = false;
                    if (ObjectList[i].Typ == Typ3D.WorkS0)
                    {
                        vis = true;
                    }
                    if (ObjectList[i].Typ == Typ3D.WorkS1)
                    {
                        vis = true;
                    }
                    if (ObjectList[i].Typ == Typ3D.WorkUndercut)
                    {
                        vis = true;
                    }
                    if (ObjectList[i].Typ == Typ3D.ProteticFinishedTooth)
                    {
                        vis = true;
                    }
                    if (ObjectList[i].Typ == Typ3D.Drops && HideDrops == 0)
                    {
                        vis = true;
                    }
                    if (ObjectList[i].Typ == Typ3D.Cavity)
                    {
                        vis = true;
                    }
                    if (ObjectList[i].Typ == Typ3D.Attachment)
                    {
                        vis = true;
                    }
                    if (ObjectList[i].Typ == Typ3D.SInBar && HideSinterbar == 0)
                    {
                        vis = true;
                    }
                }
                else
                {
                    vis = false;
                }

                Viewer.SetVisibility(simulator, ObjectList[i].ID3D, vis);
                Log3D("SetVis=" + vis + "; " + ObjectList[i].ID3D);
                if (vis)
                {
                    Viewer.SetTransformation(simulator, ObjectList[i].ID3D, TM);
                    SetTransparency(simulator, ObjectList[i].ID3D, Transparence);
                }
            }

            //Anzeige der Bereichsbegrenzung rücksetzen
            DeadAreas.SetTFedit(2, null);
            collisionGrid.HideCollisionMarks();

            if (NullLage == 1)
            {
                SimulatorVisualizer viewer = Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer;

                Set3Dbildausschnitt(viewer, 0, 0, Material.GetStandardImageWide(Nesting.GetMaterialID(), 0));
            }
        }

        /// <summary>
        /// Hides every registered mesh: Convert.ToBoolean of a null object gives false, and the log
        /// line shows an empty value.
        /// </summary>
        public void HideAll(Simulator simulator)
        {
            object vis = null;
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (int i = 1; i < ObjectList.Count; i++)
            {
                Viewer.SetVisibility(simulator, ObjectList[i].ID3D, Convert.ToBoolean(vis));
                Log3D("SetVis=" + vis + "; " + ObjectList[i].ID3D);
            }
        }

        /// <summary>
        /// Restores the normal scene. Every work is repositioned with its own matrix, recoloured,
        /// shown and collision-checked, bars are refreshed, and dead area editing is reset with
        /// mode 0. VisSetChange then hides holders and colour layers, shows blanks, and shows the
        /// workspace unless every work's material is a grinding material.
        /// </summary>
        public void DefaultView(Simulator simulator)
        {
            short Wi;
            float[,] TM = null;
            for (Wi = 1; Wi <= GlobalV.Mp.CountWorks(); Wi++)
            {
                Work W = GlobalV.Mp.SendWork(Wi);
                W.SendTransMatrix(ref TM);
                TransformWork(simulator, ref W, TM, 0, 1, 1, 0);
            }
            StegUtils.RefreshBarView();
            DeadAreas.SetTFedit(0, null);
            VisSetChange(Mediator.Instance.Send("MainGetMainSimulator") as Simulator, 0, 1, 0, Convert.ToByte(!GlobalV.Mp.AllWorksMaterialAreGrinding()));
        }

        /// <summary>
        /// Sets the visibility of all meshes of one type. With classIndex1 0, every entry of the
        /// type changes. With a non-zero classIndex1, only entries that carry a non-zero
        /// ClassIndex1 change, and only if that work's Nest_MMill is not 3; the value of
        /// classIndex1 is not compared with the entry.
        /// </summary>
        public void Set3DobVisibleTyp(Simulator simulator, short Typ, byte Vis, int classIndex1 = 0)
        {
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (int i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].Typ == Typ)
                {
                    if (ObjectList[i].ClassIndex1 != 0 && classIndex1 != 0)
                    {
                        if (Convert.ToInt32(GlobalV.Mp.SendWork(ObjectList[i].ClassIndex1).GetParameter(WorkConstants.Nest_MMill)) != 3)
                        {
                            Viewer.SetVisibility(simulator, ObjectList[i].ID3D, Convert.ToBoolean(Vis));
                            Log3D("SetVis=" + Vis + "; " + ObjectList[i].ID3D);
                        }
                    }
                    else if (classIndex1 == 0)
                    {
                        Viewer.SetVisibility(simulator, ObjectList[i].ID3D, Convert.ToBoolean(Vis));
                        Log3D("SetVis=" + Vis + "; " + ObjectList[i].ID3D);
                    }
                }
            }
        }

        /// <summary>
        /// Sets every blank mesh to T times 40, so 0 gives transparency 0 and 1 gives 40.
        /// </summary>
        public void SetBlankTransparency(Simulator simulator, byte T)
        {
            List<ObjectList> ObjectList = ObjectLists[simulator];
            Log3D("Transparency=" + T);
            for (int i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].Typ == Typ3D.Blank)
                {
                    SetTransparency(simulator, ObjectList[i].ID3D, (short)(T * 40));
                }
            }
        }

        /// <summary>
        /// Shows or hides split and cavity meshes, passing the work selected in Mousecontrol. A
        /// selection of 0 affects all such meshes; any other selection affects those of works whose
        /// Nest_MMill is not 3.
        /// </summary>
        public void SetMeshVisibility(Simulator simulator, byte isVisible)
        {
            Set3DobVisibleTyp(simulator, Typ3D.WorkS0, isVisible, Mousecontrol.Instance.SelWork);
            Set3DobVisibleTyp(simulator, Typ3D.WorkS1, isVisible, Mousecontrol.Instance.SelWork);
            Set3DobVisibleTyp(simulator, Typ3D.WorkUndercut, isVisible, Mousecontrol.Instance.SelWork);
            Set3DobVisibleTyp(simulator, Typ3D.Cavity, isVisible, Mousecontrol.Instance.SelWork);
        }

        /// <summary>
        /// Sets split and cavity meshes to T times 50, so 1 gives 50.
        /// </summary>
        public void SetMeshTransparency(Simulator simulator, byte T)
        {
            Log3D("MeshTransparency=" + T);
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (int i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].Typ == Typ3D.WorkS0 || ObjectList[i].Typ == Typ3D.WorkS1 || ObjectList[i].Typ == Typ3D.WorkUndercut || ObjectList[i].Typ == Typ3D.WorkUndercut || ObjectList[i].Typ == Typ3D.Cavity)
                    SetTransparency(simulator, ObjectList[i].ID3D, (short)(T * 50));
            }
        }

        public void SetTransparency(Simulator simulator, short ID3D, short T)
        {
            Viewer.SetTransparency(simulator, ID3D, T);
        }

        public void ShowEdges(Simulator simulator, short ID3D, bool ShowEdges)
        {
            Viewer.SetEdgesVisibility(simulator, ID3D, ShowEdges);
        }

        /// <summary>
        /// Changes edge colour and thickness of matching meshes under Remove3D's wildcard rules,
        /// without changing whether edges are shown.
        /// </summary>
        public void ChangeEdgesForSelectedMesh(Simulator simulator, int color, short type, float edgeThickness, short Index1 = 0, short Index2 = 0)
        {
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (short i = 1; i < ObjectList.Count; i++)
            {
                if ((ObjectList[i].Typ == type || type == 0) && (Index1 == 0 || ObjectList[i].ClassIndex1 == Index1) && (Index2 == 0 || ObjectList[i].ClassIndex2 == Index2))
                {
                    Viewer.ChangeEdgeColor(simulator, ObjectList[i].ID3D, System.Drawing.Color.FromArgb(color));
                    Viewer.ChangeEdgeThickness(simulator, ObjectList[i].ID3D, edgeThickness);
                }
            }
        }

        /// <summary>
        /// flag only appends " bars" to the log line.
        /// </summary>
        public void Set3DobVisible(Simulator simulator, short ID3D, byte Vis, bool flag = false)
        {
            Viewer.SetVisibility(simulator, ID3D, Convert.ToBoolean(Vis));
            if (!flag)
            {
                Log3D("SetVis=" + Vis + "; " + ID3D);
            }
            else
            {
                Log3D("SetVis=" + Vis + "; " + ID3D + " bars");
            }
        }

        #region Views/Motion/Atomic Transformations

        /// <summary>
        /// Builds a 4×4 matrix from a translation and three axis rotations, dividing each angle by
        /// GlobalV.GradToRad before use. The factors are multiplied in the order translation, Z, X,
        /// Y, and Invers == 1 inverts the result. The values are copied element by element into a
        /// new array that replaces whatever tMatrix held; TransDfe3D reads the translation from
        /// column 3 of that array.
        /// </summary>
        public void GetTransMatrix(float tX, float tY, float tZ, float rX, float rY, float RZ, ref float[,] tMatrix, byte Invers = 0)
        {
            var rotateY = TransformationMatrix.Create3dRotation(new Vectorf(0f, 1f, 0f), rY / GlobalV.GradToRad);
            var rotateX = TransformationMatrix.Create3dRotation(new Vectorf(1f, 0f, 0f), rX / GlobalV.GradToRad);
            var rotateZ = TransformationMatrix.Create3dRotation(new Vectorf(0f, 0f, 1f), RZ / GlobalV.GradToRad);
            var translation = TransformationMatrix.Create3dTranslation(new Point3d<float>(tX, tY, tZ));

            var tempMat = new TransformationMatrix();
            tempMat.LoadIdentity();
            tempMat.Multiply(translation);
            tempMat.Multiply(rotateZ);
            tempMat.Multiply(rotateX);
            tempMat.Multiply(rotateY);

            if (Invers == 1)
            {
                tempMat.Invert();
            }

            tMatrix = new float[4, 4];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    tMatrix[i, j] = tempMat.Item(i, j);
                }
            }
        }

        //
        // ##################################################################
        // 3) STL-DARSTELLUNG UND DATEN-ANPASSUNG
        // ##################################################################
        //

        public void GetTransLocalMatrix(Work W, float tX, float tY, float tZ, float rX, float rY, float RZ, ref float[,] tMatrix, byte Invers = 0)
        {
            // Rotations turn about the work's current translation point rather than the origin.
            // The product translation, Z, Y, X, with Y before X unlike GetTransMatrix, is
            // multiplied onto any matrix already stored in the work, so repeated calls accumulate.
            var turnCenter = new Point3d<float>(
                Convert.ToSingle(W.GetParameter(WorkConstants.Nest_TranslationX)),
                Convert.ToSingle(W.GetParameter(WorkConstants.Nest_TranslationY)),
                Convert.ToSingle(W.GetParameter(WorkConstants.Nest_TranslationZ)));

            var rotateX = TransformationMatrix.Create3dRotation(Vectorf.UnitX, turnCenter, rX / GlobalV.GradToRad);
            var rotateY = TransformationMatrix.Create3dRotation(Vectorf.UnitY, turnCenter, rY / GlobalV.GradToRad);
            var rotateZ = TransformationMatrix.Create3dRotation(Vectorf.UnitZ, turnCenter, RZ / GlobalV.GradToRad);

            var tempMat = TransformationMatrix.Create3dTranslation(new Point3d<float>(tX, tY, tZ))
                * rotateZ * rotateY * rotateX;

            if (W.transformationMatrix != null)
            {
                tempMat *= W.transformationMatrix;
            }

            // The work's matrix is replaced before the optional inversion, which is applied to the
            // values written to tMatrix.
            W.transformationMatrix = new TransformationMatrix(new TransformationMatrixManaged(tempMat));

            if (Invers == 1)
            {
                tempMat.Invert();
            }

            tMatrix = new float[4, 4];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    tMatrix[i, j] = tempMat.Item(i, j);
                }
            }
        }

        /// <summary>
        /// Transforms one triangle in place with a 4×4 array. The three vertices get the rotation
        /// part plus the translation from column 3. The normal gets the rotation part only, because
        /// a direction must not be shifted.
        /// </summary>
        public void TransDfe3D(ref tdFe DfE, ref float[,] TM)
        {
            TransformPoint(ref DfE.Point1X, ref DfE.Point1Y, ref DfE.Point1Z, ref TM, TM[0, 3], TM[1, 3], TM[2, 3]);
            TransformPoint(ref DfE.Point2X, ref DfE.Point2Y, ref DfE.Point2Z, ref TM, TM[0, 3], TM[1, 3], TM[2, 3]);
            TransformPoint(ref DfE.Point3X, ref DfE.Point3Y, ref DfE.Point3Z, ref TM, TM[0, 3], TM[1, 3], TM[2, 3]);
            TransformPoint(ref DfE.NormalX, ref DfE.NormalY, ref DfE.NormalZ, ref TM, 0, 0, 0);
        }

        /// <summary>
        /// Same for a System.Numerics matrix, read with the translation in M14, M24 and M34 and the
        /// rotation rows M11 to M33.
        /// </summary>
        public void TransDfe3D(ref tdFe DfE, System.Numerics.Matrix4x4 TM)
        {
            TransformPoint(ref DfE.Point1X, ref DfE.Point1Y, ref DfE.Point1Z, TM, TM.M14, TM.M24, TM.M34);
            TransformPoint(ref DfE.Point2X, ref DfE.Point2Y, ref DfE.Point2Z, TM, TM.M14, TM.M24, TM.M34);
            TransformPoint(ref DfE.Point3X, ref DfE.Point3Y, ref DfE.Point3Z, TM, TM.M14, TM.M24, TM.M34);
            TransformPoint(ref DfE.NormalX, ref DfE.NormalY, ref DfE.NormalZ, TM, 0, 0, 0);
        }

        /// <summary>
        /// Shifts all three vertices by the vector; the normal stays unchanged because a
        /// translation does not alter direction.
        /// </summary>
        public void MoveDfe(ref tdFe DfE, float VX, float VY, float VZ)
        {
            DfE.Point1X += VX;
            DfE.Point2X += VX;
            DfE.Point3X += VX;
            DfE.Point1Y += VY;
            DfE.Point2Y += VY;
            DfE.Point3Y += VY;
            DfE.Point1Z += VZ;
            DfE.Point2Z += VZ;
            DfE.Point3Z += VZ;
        }

        /// <summary>
        /// Multiplies the point by the upper-left 3×3 of TM and adds the offsets VX, VY and VZ. The
        /// matrix's own translation is not read, so callers pass it in as offsets. Example: with an
        /// identity 3×3, the point (1, 2, 3) and offsets (10, 0, 0) give (11, 2, 3).
        /// </summary>
        public void TransformPoint(ref float x, ref float Y, ref float Z, ref float[,] TM, float VX = 0, float VY = 0, float VZ = 0)
        {
            float TX = (x * TM[0, 0]) + (Y * TM[0, 1]) + (Z * TM[0, 2]);
            float TY = (x * TM[1, 0]) + (Y * TM[1, 1]) + (Z * TM[1, 2]);
            float TZ = (x * TM[2, 0]) + (Y * TM[2, 1]) + (Z * TM[2, 2]);
            x = TX + VX;
            Y = TY + VY;
            Z = TZ + VZ;
        }

        /// <summary>
        /// Same for a System.Numerics matrix, where M11 to M13 form the row that produces x.
        /// </summary>
        public void TransformPoint(ref float x, ref float Y, ref float Z, System.Numerics.Matrix4x4 TM, float VX, float VY, float VZ)
        {
            float TX = (x * TM.M11) + (Y * TM.M12) + (Z * TM.M13);
            float TY = (x * TM.M21) + (Y * TM.M22) + (Z * TM.M23);
            float TZ = (x * TM.M31) + (Y * TM.M32) + (Z * TM.M33);
            x = TX + VX;
            Y = TY + VY;
            Z = TZ + VZ;
        }

        #endregion


        /// <summary>
        /// Fits an orthographic view to a vertical range from yBottom to yTop, placing the camera
        /// on x = 0 so any horizontal offset is dropped. The range direction and the machine's
        /// parallel axis turn choose the camera side and up direction; width is only stored in
        /// mDelta.
        /// </summary>
        public void SetVisibleAreaY(SimulatorVisualizer viewer, float yBottom, float yTop, float width, int currentMachineIndex)
        {
            Camera cam = viewer.GetCamera();

            // Check if range is ascending (negative) or descending (positive)
            // use yBottom-value for this
            bool ascending = yBottom < yTop;

            int startPosY, horizontalDir;
            // An ascending range or axis turn 2 gives divisor 2 and up along +Y; otherwise the
            // divisor is -2 and up runs along -Y. The eye sits at z = 1 for ascending ranges and
            // at z = -1 otherwise. Example: bottom -75.4 and top 37.7 give yCamera -18.85; bottom
            // 37.7 and top -75.4 with another axis turn give (37.7 - 75.4) / -2 = 18.85.
            if (EngineSets.GetParalellAxisTurn((short)currentMachineIndex) == 2 | ascending)
            {
                startPosY = 2;
                horizontalDir = 1;
            }
            else
            {
                startPosY = -2;
                horizontalDir = -1;
            }

            // center the camera on the vertical range
            float yCamera = (yTop + yBottom) / startPosY;
            Vectorf newCameraPos = new Vectorf(0.0f, yCamera, ascending ? 1 : -1);
            Vectorf newCameraTarget = new Vectorf(0.0f, yCamera, 0.0f);
            Vectorf cameraUp = new Vectorf(0.0f, horizontalDir, 0.0f);
            cam.SetEyeCenterUp(newCameraPos, newCameraTarget, cameraUp);

            // zoom the camera to fit the height range
            float zoom = Math.Abs(1f * (yTop - yBottom) / cam.OrthographicCameraData.FrustumHeight);
            // The zoom factor is the range height over the current frustum height, made positive
            // whatever the range direction. A range of 113 with a frustum height of 226 passes
            // 0.5.
            cam.Zoom(zoom);

            // update the cam
            viewer.SetCamera(cam, false);

            mDelta = width;
        }

        /// <summary>
        /// Centres the view on (x, Y, 0) and sets the visible area through Viewer.SetVisibleArea,
        /// which receives half of delta. The direction passed points from the target back to the
        /// camera (the reversed, normalised view direction), so the current viewing angle is kept.
        /// A delta of 0 returns at once; otherwise centre and width are stored in mBMX, mBMY and
        /// mDelta.
        /// </summary>
        public void Set3Dbildausschnitt(SimulatorVisualizer viewer, float x, float Y, float delta)
        {
            if (delta == 0)
                return;

            int Z = 0;

            Camera Camera = viewer.GetCamera(); ;
            Vectorf viewDirection = Camera.ViewDirection.Normalized();
            Vectorf cameraPosition = Camera.Position;
            Vectorf cameraTarget = Camera.Position + viewDirection;
            Vectorf upDirection = Camera.UpDirection;

            Point3d<float> p = new Point3d<float>();
            Vectorf dir = new Vectorf();

            p.X = x;
            p.Y = Y;
            p.Z = Z;

            dir.X = cameraPosition.X - cameraTarget.X;
            dir.Y = cameraPosition.Y - cameraTarget.Y;
            dir.Z = cameraPosition.Z - cameraTarget.Z;

            Viewer.SetVisibleArea(viewer, p, dir, delta / 2.0f);
            mBMX = x;
            mBMY = Y;
            mDelta = delta;
        }

        /// <summary>
        /// Converts a screen pixel to world X and Y through the main camera, using pixel depth 0.5;
        /// the world Z is discarded.
        /// </summary>
        public void CalcMousePosition(float screenX, float screenY, ref float worldX, ref float worldY)
        {
            var point = (Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer).GetCamera()
                .TransformPointCoordinates(new Vectorf(screenX, screenY, 0.5f), Camera.CoordinateSystem.PixelWithZ, Camera.CoordinateSystem.World);
            worldX = point.X;
            worldY = point.Y;
        }

        /// <summary>
        /// Projects world (X, Y, 0) to pixel coordinates of the main camera, the reverse of
        /// CalcMousePosition.
        /// </summary>
        public void CalcInverseMousePosition(float worldX, float worldY, out float x, out float y)
        {
            var camera = (Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer).GetCamera();
            var pnt = camera.TransformPointCoordinates(new Vectorf(worldX, worldY, 0), Camera.CoordinateSystem.World, Camera.CoordinateSystem.PixelWithZ);
            x = pnt.X;
            y = pnt.Y;
        }

        /// <summary>
        /// Applies TM to the sinter bar layout mesh, first adding it from FN when no layout entry
        /// exists yet. After an add, i equals the old list length, which is the index where
        /// Add3Delement appended the new entry, so the same index works in both cases.
        /// </summary>
        public void ShowSBLayout(Simulator simulator, string FN, ref float[,] TM)
        {
            int i;
            List<ObjectList> ObjectList = ObjectLists[simulator];
            Blank blank = Nesting.GetBlank();

            for (i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].Typ == Typ3D.SinterbarLayout)
                    break;
            }

            if (i >= ObjectList.Count)
            {
                Add3Delement(simulator, FN, Typ3D.SinterbarLayout, blank.GetShape(0), 0, 0, 0);
            }

            Viewer.SetTransformation(simulator, ObjectList[i].ID3D, TM);
        }

        /// <summary>
        /// Normalised view direction of the given visualizer's camera, returned as a P3D.
        /// </summary>
        public P3D GetViewDirection(SimulatorVisualizer visualizer)
        {
            var viewDir = visualizer.GetCamera().ViewDirection.Normalized();
            return P3D.FromVector(viewDir);
        }

        public void SetAxVis(SimulatorVisualizer visualizer, bool Vis)
        {
            Viewer.ShowAxisScale(visualizer, Vis);
        }

        /// <summary>
        /// Routes the enabled flag to the panel that owns the visualizer, comparing it with each
        /// known visualizer fetched through the Mediator; an unknown visualizer notifies no panel.
        /// The global Allow3DNavi flag is set to 1 or 0 in every case.
        /// </summary>
        public void SetMouseControl(SimulatorVisualizer visualizer, bool mC)
        {
            if (visualizer == Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer)
                Mediator.Instance.Send("PropertiesIsViewerEnabledUpdated", mC);
            else if (visualizer == Mediator.Instance.Send("MainGetSettingBarsVisualizer") as SimulatorVisualizer)
                Mediator.Instance.Send("MainIsSettingBarsViewerEnabledUpdated", mC);
            else if (visualizer == Mediator.Instance.Send("ResidualMaterialDisplayGetVisualizer") as SimulatorVisualizer)
                Mediator.Instance.Send("ResidualMaterialDisplayIsViewerEnabledUpdated", mC);
            else if (visualizer == Mediator.Instance.Send("BlankInfoGetBlankInfoVisualizer") as SimulatorVisualizer)
                Mediator.Instance.Send("BlankInfoIsViewerEnabledUpdated", mC);
            else if (visualizer == Mediator.Instance.Send("CalculationTabGetBlankInfoVisualizer") as SimulatorVisualizer)
                Mediator.Instance.Send("CalculationTabIsViewerEnabledUpdated", mC);

            Mousecontrol.Instance.Allow3DNavi = Convert.ToInt16(mC);
        }

        public void SetEdgesVis(Simulator simulator, bool Vis)
        {
            Viewer.ShowEdges(simulator, Vis);
        }

        /// <summary>
        /// Shifts blanks, both clamping device types and dead areas by -30 in Z when OnOff is 1,
        /// and back to z = 0 when it is 0. For flip-side materials, RotateHolders runs for every
        /// entry after that shift. OnOff 1 then reapplies the holder, blank and workspace statuses
        /// from the properties panel, with colour layers hidden and blank transparency 0. OnOff 0
        /// restores blank transparency 40.
        /// </summary>
        public void BlankShift(Simulator simulator, short OnOff, int materialID, bool rotateHolders = true)
        {
            float[,] TM = null;
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (short i = 1; i < ObjectList.Count; i++)
            {
                //Rohling, Z-Achs-Halter, B-Achs Halter dislozieren
                if (ObjectList[i].Typ == Typ3D.Blank || ObjectList[i].Typ == Typ3D.ClampingDeviceB || ObjectList[i].Typ == Typ3D.ClampingDeviceM || ObjectList[i].Typ == Typ3D.DeadArea)
                {
                    GetTransMatrix(0, 0, (OnOff * -30), 0, 0, 0, ref TM);
                    Viewer.SetTransformation(simulator, ObjectList[i].ID3D, TM);
                }
                if (rotateHolders && Material.MaterialFlipSide(materialID) == 1)
                {
                    RotateHolders(simulator, i, OnOff, materialID);
                }
            }

            if (OnOff == 1)
            {
                VisSetChange(simulator, Convert.ToByte(Mediator.Instance.Send("PropertiesGetHolderStatus")), Convert.ToByte(Mediator.Instance.Send("PropertiesGetBlankStatus")), 0, Convert.ToByte(Mediator.Instance.Send("PropertiesGetWorkspaceStatus")));
                SetBlankTransparency(simulator, 0);
            }
            else
            {
                SetBlankTransparency(simulator, 1);
            }
        }

        /// <summary>
        /// Only clamping devices are affected. With axis turn 2 on machine 0, they get the same Z
        /// shift plus a rotation of Calc.Pi() about Y; with axis turn 1 the rotation is about X.
        /// Any other value keeps the plain shift set by BlankShift.
        /// </summary>
        private void RotateHolders(Simulator simulator, short objectID, short onOff, int materialID)
        {
            List<ObjectList> ObjectList = ObjectLists[simulator];

            // rotate blank holders and mounting devices 180 degree if machine is in twin-block mode
            byte axisTurn = EngineSets.GetParalellAxisTurn(0);
            if (ObjectList[objectID].Typ == Typ3D.ClampingDeviceB || ObjectList[objectID].Typ == Typ3D.ClampingDeviceM)
            {
                if (axisTurn == 2)
                {
                    float[,] TM = null;
                    GetTransMatrix(0, 0, (onOff * -30), 0, (float)Calc.Pi(), 0, ref TM);
                    Viewer.SetTransformation(simulator, ObjectList[objectID].ID3D, TM);
                }
                else if (axisTurn == 1)
                {
                    float[,] TM = null;
                    GetTransMatrix(0, 0, (onOff * -30), (float)Calc.Pi(), 0, 0, ref TM);
                    Viewer.SetTransformation(simulator, ObjectList[objectID].ID3D, TM);
                }
            }
        }

        /// <summary>
        /// Shows or hides the first ClampingDeviceM entry only.
        /// </summary>
        public void ToggleMachineHolder(Simulator simulator, byte visibility)
        {
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (int i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].Typ == Typ3D.ClampingDeviceM)
                {
                    Set3DobVisible(simulator, ObjectList[i].ID3D, visibility);
                    return;
                }
            }
        }

        /// <summary>
        /// Pushes the four statuses to the properties panel first, then reads them back and applies
        /// them. Column 0 is holders, 1 blanks, 2 colour layers, 3 workspace, dead areas and
        /// sinter-bar holes. Left out, blanks and workspace are shown and colour layers hidden.
        /// </summary>
        public void VisSetChange(Simulator simulator, byte SVM, byte BL = 1, byte mL = 0, byte WV = 1)
        {
            // A null simulator falls back to the main simulator.
            if (simulator == null)
                simulator = Mediator.Instance.Send("MainGetMainSimulator") as Simulator;

            Mediator.Instance.Send("PropertiesHolderStatusUpdated", SVM);
            Mediator.Instance.Send("PropertiesBlankStatusUpdated", BL);
            Mediator.Instance.Send("PropertiesLayersStatusUpdated", mL);
            Mediator.Instance.Send("PropertiesWorkspaceStatusUpdated", WV);

            // The statuses are read back from the panel rather than taken from the arguments, so
            // the panel's answer decides what is applied.
            string[] outbxStatusIDs = { "PropertiesGetHolderStatus", "PropertiesGetBlankStatus", "PropertiesGetLayersStatus", "PropertiesGetWorkspaceStatus" };
            for (short col = 0; col < 4; col++)
            {
                byte vis = Convert.ToByte(Mediator.Instance.Send(outbxStatusIDs[col]));
                // Unused type slots stay -1; every code assigned in Initialize3DWorld is positive,
                // so entries added with those codes never match.
                short Typ1 = -1;
                short Typ2 = -1;
                short Typ3 = -1;

                if (col == 0)
                {
                    Typ1 = Typ3D.ClampingDeviceM;
                    Typ2 = Typ3D.ClampingDeviceB;
                }
                else if (col == 1)
                {
                    Typ1 = Typ3D.WorkBlank;
                    Typ2 = Typ3D.Blank;
                }
                else if (col == 2)
                {
                    Typ1 = Typ3D.BlankColourLayer;
                }
                else
                {
                    Typ1 = Typ3D.WorkSpace;
                    Typ2 = Typ3D.DeadArea;
                    Typ3 = Typ3D.WorkSpaceSBhole;
                }

                var ObjectList = ObjectLists[simulator];
                for (short i = 1; i < ObjectList.Count; i++)
                {
                    byte exitFlag = 0;

                    // Workspaces and work blanks of a work whose Nest_MMill is 3 are left
                    // untouched. Entries whose work index exceeds the work count skip this test.
                    if (Typ1 == Typ3D.WorkSpace)
                    {
                        if (ObjectList[i].Typ == Typ1 && ObjectList[i].ClassIndex1 <= GlobalV.Mp.CountWorks())
                        {
                            if (Convert.ToDouble(GlobalV.Mp.SendWork(ObjectList[i].ClassIndex1).GetParameter(WorkConstants.Nest_MMill)) == 3)
                            {
                                exitFlag = 1;
                            }
                        }
                    }

                    if (Typ1 == Typ3D.WorkBlank)
                    {
                        if (ObjectList[i].Typ == Typ1 && ObjectList[i].ClassIndex1 <= GlobalV.Mp.CountWorks())
                        {
                            if (Convert.ToDouble(GlobalV.Mp.SendWork(ObjectList[i].ClassIndex1).GetParameter(WorkConstants.Nest_MMill)) == 3)
                            {
                                exitFlag = 1;
                            }
                        }
                    }

                    // Sinter bar holes of a work with Nest_MMill 3 are also left untouched.
                    if (Typ3 == Typ3D.WorkSpaceSBhole)
                    {
                        if (ObjectList[i].Typ == Typ3 && Convert.ToDouble(GlobalV.Mp.SendWork(ObjectList[i].ClassIndex1).GetParameter(WorkConstants.Nest_MMill)) == 3)
                        {
                            exitFlag = 1;
                        }
                    }

                    // A dead area keeps its current visibility when its index, with the sign
                    // ignored, exceeds the dead area count or when it is marked deleted.
                    if (Typ2 == Typ3D.DeadArea)
                    {
                        if (ObjectList[i].Typ == Typ2)
                        {
                            if (DeadAreas.GetDeadAreaCount() < Math.Abs(ObjectList[i].ClassIndex1))
                            {
                                exitFlag = 1;
                            }
                            else if (DeadAreas.TF_IsDeleted(Math.Abs(ObjectList[i].ClassIndex1)))
                            {
                                exitFlag = 1;
                            }
                        }
                    }

                    // Typ2 and Typ3 are tested in an else-if chain, while Typ1 is tested on its
                    // own.
                    if (exitFlag == 0)
                    {
                        if (ObjectList[i].Typ == Typ1)
                        {
                            Set3DobVisible(simulator, ObjectList[i].ID3D, vis);
                        }
                        if (ObjectList[i].Typ == Typ2)
                        {
                            Set3DobVisible(simulator, ObjectList[i].ID3D, vis);
                        }
                        else if (ObjectList[i].Typ == Typ3)
                        {
                            Set3DobVisible(simulator, ObjectList[i].ID3D, vis);
                        }

                    }

                }
            }
        }

        /// <summary>
        /// Returns ClassIndex2, not ClassIndex1, of the first entry with the given id whose type
        /// passes the filter, where a filter of 0 means any type. Returns 0 when nothing matches.
        /// </summary>
        public short GetClassindexByID3D(Simulator simulator, short ID3D, short TypFilter)
        {
            short ClassIndex = 0;
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (int i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].ID3D == ID3D)
                {
                    if (TypFilter == 0 || ObjectList[i].Typ == TypFilter)
                    {
                        ClassIndex = ObjectList[i].ClassIndex2;
                        return ClassIndex;
                    }
                }
            }
            return ClassIndex;
        }

        /// <summary>
        /// Picks the triangle nearest the camera under a circular pixel area of radius R around
        /// (mX, mY). MoS 1 uses the main viewer and simulator, anything else the setting-bars pair.
        /// Every pixel is hit-tested, but only in the setting-bars case are hits turned into
        /// triangles through StegUtils.GetDfe. Returns 1 with the chosen triangle in DfE when a
        /// candidate exists, else 0.
        /// </summary>
        public byte HitTestR(byte MoS, short mX, short mY, byte R, ref tdFe DfE)
        {
            short sX, sY;
            P3D POS;
            Vectorf camPos;
            // Slot 0 of both arrays stays unused and candidates are appended from index 1, so a
            // Length above 1 means at least one hit.
            tdFe[] PossibleDfE = new tdFe[1];
            double[] PossibilityDist = new double[1];
            byte result = 0;
            SimulatorVisualizer viewer;
            Simulator simulator;

            if (MoS == 1)
            {
                viewer = Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer;
                simulator = Mediator.Instance.Send("MainGetMainSimulator") as Simulator;
            }
            else
            {
                viewer = Mediator.Instance.Send("MainGetSettingBarsVisualizer") as SimulatorVisualizer;
                simulator = Mediator.Instance.Send("MainGetSettingBarsSimulator") as Simulator;
            }
            camPos = viewer.GetCamera().Position;

            for (sX = (short)(mX - R); sX <= mX + R; sX++)
            {
                for (sY = (short)(mY - R); sY <= mY + R; sY++)
                {
                    // Keeps only pixels inside the circle: with R 2, the 25-pixel square shrinks
                    // to 13 pixels.
                    if (Math.Pow((Math.Pow(sX - mX, 2) + Math.Pow(sY - mY, 2)), 0.5f) <= R)
                    {
                        int ResID3D = 0, ResFP = 0;
                        Vectorf int_Point = default;
                        Viewer.HitTest(viewer, simulator, sX, sY, out ResID3D, out ResFP, out int_Point, false);
                        if (MoS != 1)
                            if (StegUtils.GetDfe(ResID3D, ResFP, ref DfE) == 1)
                            {
                                Array.Resize(ref PossibleDfE, PossibleDfE.Length + 1);
                                Array.Resize(ref PossibilityDist, PossibilityDist.Length + 1);
                                PossibleDfE[PossibleDfE.Length - 1] = DfE;
                                // Distance is measured from the triangle's centroid to the camera
                                // position.
                                POS.X = (DfE.Point1X + DfE.Point2X + DfE.Point3X) / 3;
                                POS.Y = (DfE.Point1Y + DfE.Point2Y + DfE.Point3Y) / 3;
                                POS.Z = (DfE.Point1Z + DfE.Point2Z + DfE.Point3Z) / 3;
                                PossibilityDist[PossibilityDist.Length - 1] = Math.Pow((Math.Pow(POS.X - camPos.X, 2) + Math.Pow(POS.Y - camPos.Y, 2) + Math.Pow(POS.Z - camPos.Z, 2)), 0.5f);
                            }
                    }
                }
            }
            if (PossibleDfE.Length > 1)
            {
                int i;
                int best;
                best = 1;
                for (i = 1; i < PossibleDfE.Length; i++)
                {
                    // Chooses the smallest distance; on equal distances the earlier candidate
                    // wins.
                    if (i == 1 || PossibilityDist[i] < PossibilityDist[best])
                    {
                        best = i;
                    }
                }
                DfE = PossibleDfE[best];
                result = 1;
                // The candidate triangles are written to DHTR.stl in the user data folder.
                MW_DataGen.SaveFieldInFile(ref PossibleDfE, ApplicationInfo.UserDataPath + @"\DHTR.stl");
            }
            else
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Shows or hides the allowed area of the main simulator, found by type with class indices
        /// 0, which is how LoadWorkInBlank stores it. If none is registered, id 0 is passed on.
        /// </summary>
        public void SetAllowedAreaVisibility(bool isVisible)
        {
            Simulator simulator = Mediator.Instance.Send("MainGetMainSimulator") as Simulator;
            short visWkArea = SendID3D(simulator, Typ3D.AllowedArea);
            Set3DobVisible(simulator, visWkArea, Convert.ToByte(isVisible));
        }

        /// <summary>
        /// take screenshot and store to picturefile via viewer
        /// </summary>
        /// <param name="BildTyp">1 = Start-Screenshot; 2 = kleines Standardbild; 3 = mittleres Standardbild; 4 = großes Standardbild; 5 = Screeshot STL-Öffnen; 6 = mittleres Standardbild mit transparentem Hintergrund; 0 = Screenshot Viewer</param>
        /// <param name="FN">Export-Dateiname</param>
        public void SavePic3D(byte BildTyp, string FN)
        {
            int StartCol, MidleCol;
            double DZ;
            SimulatorVisualizer viewer;

            // For picture types above 0, an existing target file is deleted first.
            if (BildTyp > 0)
                Transfer.KillFile(FN);

            if (BildTyp == 1)
            {
                DZ = 160; // orig. factor 4 (for about 200x200 px) = very bad for HD-Screen
                StartCol = Grafic.ColUI[(int)Grafic.CT.Window];
                MidleCol = StartCol;
                viewer = Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer;
            }
            else if (BildTyp == 2)
            {
                DZ = 84;
                StartCol = Grafic.ColUI[(int)Grafic.CT.Window];
                MidleCol = StartCol;
                viewer = Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer;
            }
            else if (BildTyp == 3)
            {
                DZ = 600; // orig. factor 5,09 (for about 350x350 px)
                StartCol = Color.Transparent.ToArgb();
                MidleCol = StartCol;
                viewer = Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer;
            }
            else if (BildTyp == 4)
            {
                DZ = 600; // orig. factor 11,0399 (for about 670x670 px)
                StartCol = Color.Transparent.ToArgb();
                MidleCol = StartCol;
                viewer = Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer;
            }
            else if (BildTyp == 5)
            {
                DZ = 67;
                StartCol = Grafic.ColUI[(int)Grafic.CT.Window];
                MidleCol = StartCol;
                viewer = Mediator.Instance.Send("OpenSTLGetVisualizer") as SimulatorVisualizer;
            }
            else if (BildTyp == 6)
            {
                DZ = 600;
                StartCol = Color.Transparent.ToArgb();
                MidleCol = StartCol;
                viewer = Mediator.Instance.Send("BlankInfoGetBlankInfoVisualizer") as SimulatorVisualizer;
            }
            else
            {
                DZ = Convert.ToSingle(Mediator.Instance.Send("MainGetSize3D")) / 10.0f;
                StartCol = Grafic.ColUI[(int)Grafic.CT.Viewer3DLow];
                MidleCol = Grafic.ColUI[(int)Grafic.CT.Viewer3DUp];
                viewer = Mediator.Instance.Send("MainGetMainVisualizer") as SimulatorVisualizer;
            }

            if (BildTyp > 0)
            {
                // The viewer background is switched to the picture's colours before
                // Viewer.SaveToBitmap receives DZ and a transparent colour.
                GetBackgroundColors(viewer, out int oldCol1, out int OldCol2);
                SetBackgroundColors(viewer, StartCol, MidleCol);
                Viewer.SaveToBitmap(viewer, FN, Color.Transparent, DZ);
                SetBackgroundColors(viewer, OldCol2, oldCol1);
            }
        }

        /// <summary>
        /// Reads the start and end colours of the viewer's background gradient as ARGB integers. A
        /// null viewer yields the colours of a default ColorGradient.
        /// </summary>
        public void GetBackgroundColors(SimulatorVisualizer viewer, out int startColor, out int endColor)
        {
            var gradient = viewer?.BackgroundColorGradient ?? new ColorGradient();
            endColor = gradient.EndColor.ToArgb();
            startColor = gradient.StartColor.ToArgb();
        }

        /// <summary>
        /// Replaces the viewer's background gradient, keeping its gradient type.
        /// </summary>
        public void SetBackgroundColors(SimulatorVisualizer viewer, int startColor, int endColor)
        {
            viewer.BackgroundColorGradient = new ColorGradient(viewer.BackgroundColorGradient.GradientType,
                Color.FromArgb(startColor), Color.FromArgb(endColor));
        }

        /// <summary>
        /// Removes every mesh belonging to any work (ClassIndex1 of 1 or more) from the viewer and
        /// the list. Bars, dead areas, bar drafts, blanks and clamping devices are kept, and the
        /// removals are not logged.
        /// </summary>
        public void ResetWorks(Simulator simulator)
        {
            short i = 1;
            List<ObjectList> ObjectList = ObjectLists[simulator];
            while (i < ObjectList.Count)
            {
                if (ObjectList[i].ClassIndex1 >= 1 && ObjectList[i].Typ != Typ3D.Bar && ObjectList[i].Typ != Typ3D.DeadArea &&
                    ObjectList[i].Typ != Typ3D.BarDraft && ObjectList[i].Typ != Typ3D.Blank && ObjectList[i].Typ != Typ3D.ClampingDeviceM &&
                    ObjectList[i].Typ != Typ3D.ClampingDeviceB)
                {
                    Viewer.RemoveObject(simulator, ObjectList[i].ID3D);
                    ObjectLists[simulator].RemoveAt(i);
                    i--;
                }
                i++;
            }
            ObjectLists[simulator] = ObjectList;
        }

        /// <summary>
        /// File name of a dead area mesh with the given id, or an empty string when the id is
        /// missing or belongs to another type.
        /// </summary>
        public string GetDeadAreaFileName(Simulator simulator, int ID3D)
        {
            string result = string.Empty;
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (var i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].ID3D == ID3D)
                {
                    if (ObjectList[i].Typ == Typ3D.DeadArea)
                    {
                        result = ObjectList[i].FN;
                    }
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// Renames the recorded file of every dead area whose file name part equals oldFileName,
        /// keeping its folder. The entry is a struct, so it is copied, changed and written back by
        /// index; the viewer mesh is not touched.
        /// </summary>
        public void ReplaceDeadAreaFileName(Simulator simulator, string oldFileName, string newFileName)
        {
            List<ObjectList> ObjectList = ObjectLists[simulator];
            for (var i = 1; i < ObjectList.Count; i++)
            {
                if (ObjectList[i].Typ == Typ3D.DeadArea && Path.GetFileName(ObjectList[i].FN) == oldFileName)
                {
                    var objItem = ObjectList[i];
                    objItem.FN = Path.GetDirectoryName(ObjectList[i].FN) + "\\" + newFileName;
                    ObjectList[i] = objItem;
                }
            }
        }

        /// <summary>
        /// Reloads the clamping devices of the current blank from the SV folder of the program
        /// path, using the list from MW_DataGen.GetSVList starting at index 1. The first file
        /// becomes the machine holder (ClampingDeviceM) and the rest ClampingDeviceB. Missing files
        /// are skipped.
        /// </summary>
        public void ReloadBlankHolders(Simulator simulator)
        {
            string[] svList = null;
            float[,] TM = null;
            Blank blank = Nesting.GetBlank();

            MW_DataGen.GetSVList(ref svList, 1, blank);
            Blank.Shape shape = blank.GetShape(0);

            // Flip-side materials get a half-turn matrix, Calc.Pi() about Y for axis turn 2 and
            // about X otherwise, applied to each loaded holder. For other materials TM stays null
            // and is not used.
            if (Material.MaterialFlipSide(shape.MaterialID) == 1)
            {
                // flip blank holders by 180 degree, when 2-axis twin-blocks are used
                if (EngineSets.GetParalellAxisTurn(0) == 2)
                {
                    GetTransMatrix(0, 0, 0, 0, Convert.ToSingle(Calc.Pi()), 0, ref TM);
                }
                else
                {
                    GetTransMatrix(0, 0, 0, Convert.ToSingle(Calc.Pi()), 0, 0, ref TM);
                }
            }

            for (short j = 1; j < svList.Length; j++)
            {
                if (File.Exists(ApplicationInfo.GetDentalCAMPath() + @"\SV\" + svList[j]))
                {
                    short ID3D = 0;
                    if (j == 1)
                    {
                        // Unload flag 1 with class indices 0 removes every existing mesh of that
                        // type first, so when several B holders are listed, each add clears the
                        // ones added before it.
                        ID3D = Add3Delement(simulator, ApplicationInfo.GetDentalCAMPath() + @"\SV\" + svList[j], Typ3D.ClampingDeviceM, blank.GetShape(0), 0, 0, 1);
                    }
                    else
                    {
                        ID3D = Add3Delement(simulator, ApplicationInfo.GetDentalCAMPath() + @"\SV\" + svList[j], Typ3D.ClampingDeviceB, blank.GetShape(0), 0, 0, 1);
                    }
                    if (Material.MaterialFlipSide(shape.MaterialID) == 1)
                    {
                        Transform3DID(simulator, ID3D, TM);
                    }
                }
            }
        }
        #endregion
    }
}
