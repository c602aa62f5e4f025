/*
 * Keeps one current blank in static state and works on it for the nesting view. Thin accessors
 * read shape 0's material, height, layers and scalings. LoadBlank and Reset_Renamed swap the
 * blank, saving the outgoing one and clearing the 3D scene, and SaveBlank writes it along with
 * preview pictures. Height checks turn the gap between a part and the blank height into small
 * ratings. VisualizeOpenArea and GenerateAllowedAreaMesh build closed 2D boundary curves from
 * circles and sloped lines and cut blank meshes with them. AutomaticPositioning runs an external
 * nesting program, and UpdateBlank reapplies the positions it leaves in BD.json. Most members
 * dereference blank, so one must be loaded first.
 */
namespace DentalCAM.ViewModels.Module
{
    using DentalCAM.Localization;
    using DentalCAM.Utils;
    using MeldeRix;
    using MeldeRix.CNCSimVisualization;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Unclassified.TxLib;
    using DentalCAM.ViewModels.Module.DeadArea;

    /// <summary>
    /// This class contains functionality for the working area and meshes.
    /// </summary>
    public static class Nesting
    {
        private static LineRenderable line;
        private static LineRenderable lineTwo;
        private static LineRenderable lineThree;

        /// <summary>
        /// The minimum point of the allowed positioning area curve.
        /// </summary>
        public static Point2d<float> minPoint;

        /// <summary>
        /// The maximum point of the allowed positioning area curve.
        /// </summary>
        public static Point2d<float> maxPoint;

        /// <summary>
        /// Closed 2D curve with two writers: SetAllowedPositioningAreaCurve replaces it with a
        /// caller's curve and GenerateAllowedAreaMesh rebuilds it from scratch, so
        /// GetAllowedPositioningAreaCurve returns whichever ran last.
        /// </summary>
        private static Polyline2df allowedPositioningAreaCurve;

        /// <summary>
        /// Set by SetMillTime and handed to blank.Save as an OLE Automation date on every SaveBlank
        /// that gets that far; if SetMillTime was never called, the default DateTime value is
        /// written.
        /// </summary>
        private static DateTime MillTime;
        private static List<string> _mainDirList;
        private static List<string> _mainFileList;
        private static List<string> _STLInstanceDirectoriesList;

        /// <summary>
        /// Gets the current <see cref="Blank"/>.
        /// </summary>
        private static Blank blank;

        /// <summary>
        /// Same reference as GetBlank. It is null before LoadBlank or SetBlank runs and null again
        /// after Reset_Renamed.
        /// </summary>
        public static Blank Blank { get { return blank; } }

        /// <summary>
        /// Initializes static members of the <see cref="Nesting"/> class.
        /// </summary>
        static Nesting()
        {
            // The handlers are registered once, when the class is first used. The two lambdas
            // below dereference blank, so their messages must only arrive while a blank is loaded,
            // or the handler throws NullReferenceException.
            Minidiator.Register("MainFileNamesListUpdated", OnFileListUpdated);
            Minidiator.Register("OpenSTLInstanceDirectoriesListUpdated", OnSTLInstanceDirectoriesListUpdated);
            // Stores the payload's text form on the blank, so any payload type is accepted; a null
            // payload throws from ToString.
            Minidiator.Register("NestingZ4ScalingUpdated", parameter => blank._Z4Scaling = parameter.ToString());
            // Only ever raises the flag. LoadBlank reads it to decide whether the outgoing blank
            // is saved during the reset.
            Minidiator.Register("UpdateBlankIsUnderCalculation", parameter => blank.IsUnderCalculation = true);
        }

        /// <summary>
        /// Sets the allowed positioning area curve.
        /// </summary>
        /// <param name="allowedPositioningCurve">The allowed positioning curve.</param>
        public static void SetAllowedPositioningAreaCurve(Polyline2df allowedPositioningCurve)
        {
            // Replaces any curve that GenerateAllowedAreaMesh built earlier; passing null clears
            // it for later readers.
            allowedPositioningAreaCurve = allowedPositioningCurve;
        }

        /// <summary>
        /// Gets the allowed positioning area curve.
        /// </summary>
        /// <returns>
        /// The allowed positioning area curve
        /// </returns>
        public static Polyline2df GetAllowedPositioningAreaCurve()
        {
            // Returns null until one of the two writers has run.
            return allowedPositioningAreaCurve;
        }

        private static void OnDirectoryListUpdated(object args)
        {
            _mainDirList = args as List<string>;
        }

        private static void OnFileListUpdated(object args)
        {
            // Each message replaces the whole list. A payload that is not a List<string> leaves
            // the field null because of the as-cast.
            _mainFileList = args as List<string>;
        }

        /// <summary>
        /// Gets the height of the current material
        /// </summary>
        /// <returns>Height of the material</returns>
        public static float GetMatHeight()
        {
            // Shape 0 stands for the blank's own dimensions throughout this class; GetHeight
            // returns the same value.
            return blank.GetShape(0).BlankHeight;
        }

        private static void OnSTLInstanceDirectoriesListUpdated(object args)
        {
            // Same replace-on-message rule as the file list: a payload of the wrong type yields
            // null.
            _STLInstanceDirectoriesList = args as List<string>;
        }

        /// <summary>
        /// Sets the scaling of the blank to 1
        /// </summary>
        public static void SetScalTo1()
        {
            // Only shape 0 is reset; other shapes of a multi-shape blank keep their factors.
            Blank.Shape shape = blank.GetShape(0);

            // The loop runs to Scalings.Count and indexes ScalingsDef with the same index, so
            // ScalingsDef must be at least as long as Scalings.
            for (int i = 0; i < shape.Scalings.Count; i++)
            {
                shape.Scalings[i] = 1;
                // Writing the default as well keeps the ratio Scalings/ScalingsDef, which
                // ReScalDfE multiplies by, at exactly 1 on every axis.
                shape.ScalingsDef[i] = 1;
            }
        }

        /// <summary>
        /// Gets the scale value at a specific axis index from the blocks shape.
        /// </summary>
        /// <param name="axisIndex">Index of the axis.</param>
        /// <returns>The scale value of the blocks shape at the given axis.</returns>
        public static float GetScale(int axisIndex)
        {
            // Axis order is 0 for X, 1 for Y and 2 for Z, matching GetDefaultScalFactors and
            // ReScalDfE. An index past the list throws ArgumentOutOfRangeException.
            return blank.GetShape(0).Scalings[axisIndex];
        }

        /// <summary>
        /// Overwrites shape 0's material id, blank id, height and colored-layer count in place,
        /// then rebuilds the display name from the new ids.
        /// </summary>
        public static void SetZ4BlockParas(int nMaterialID, short nBlankID, float nMaterialHeight,
            short nColorLayersML)
        {
            Blank.Shape selectedShape = blank.GetShape(0);
            selectedShape.MaterialID = nMaterialID;
            selectedShape.BlankID = nBlankID;
            selectedShape.BlankHeight = nMaterialHeight;
            selectedShape.NumberOfColoredLayers = nColorLayersML;
            // Must follow the id assignments above, because the name is derived from the values
            // just written and not from the previous ones.
            selectedShape.BlankName = Material.OEMBlankName(selectedShape.BlankID, "", selectedShape.MaterialID);
        }

        public static bool HasBlankLoaded()
        {
            // Unlike most accessors here, this one tolerates a missing blank, so callers can use
            // it before touching the others.
            return blank != null;
        }

        /// <summary>
        /// Gets number of layers from the current base plate.
        /// </summary>
        /// <returns>Number of layers of the base plate if existing. Otherwise, 0.</returns>
        public static short GetMLlagen()
        {
            // Zero is possible; VisualizeOpenArea and UpdateBlank both treat 0 as a single layer.
            return blank.GetShape(0).NumberOfColoredLayers;
        }

        /// <summary>
        /// Get the mill time from the <see cref="Nesting"/>.
        /// </summary>
        /// <returns>The mill time as OLE Automation date.</returns>
        public static double GetMillTime()
        {
            // An OLE Automation date is a double that counts days, with the time of day as the
            // fraction, so a mill time at noon has a fractional part of .5.
            return MillTime.ToOADate();
        }

        /// <summary>
        /// Sets the <see cref="MillTime"/>
        /// </summary>
        /// <param name="mT">mill time</param>
        public static void SetMillTime(DateTime mT)
        {
            MillTime = mT;
        }

        /// <summary>
        /// Gets the current <see cref="Blank"/>.
        /// </summary>
        /// <returns>Blank The <see cref="Blank"/>.</returns>
        public static Blank GetBlank()
        {
            return blank;
        }

        /// <summary>
        /// Returns the material id of the the current active shape.
        /// </summary>
        /// <param name="activeShapeIndex">Default -1. Currently selected shape if none is given.</param>
        /// <param name="updateProtDiskCount">If false, don't update protective disk count</param>
        /// <param name="isblank">Older callers' flag: the blank's material, which this always returns.</param>
        /// <param name="yesUseHSCBlock">Older callers' flag: likewise, the blank's (HSC block's) material.</param>
        /// <returns>Material id of the current shape.</returns>
        public static short GetMaterialID(int activeShapeIndex = -1, bool updateProtDiskCount = true, bool isblank = false, bool yesUseHSCBlock = false)
        {
            return blank.GetMaterialID(activeShapeIndex, updateProtDiskCount);
        }

        /// <summary>
        /// Gets the foldername of the base plate.
        /// </summary>
        /// <returns>Returns a string for the valid folder path. Otherwise returns an empty folder name.</returns>
        public static string GetFolderName()
        {
            // Most paths in this class append file names directly to this value, as in FolderName
            // + "BD.json", and SaveBlank strips one last character before Directory.Exists, so the
            // code treats it as ending in a separator.
            return blank.FolderName;
        }

        /// <summary>
        /// Gets the archive index of the base plate.
        /// </summary>
        /// <returns>An integer for the archive index of the base plate.</returns>
        public static short GetArchivIndex()
        {
            return blank.ArchivIndex;
        }

        /// <summary>
        /// Generates the full path to the job of a work.
        /// </summary>
        /// <param name="W">The <see cref="Work"/>.</param>
        /// <returns>Work folder of the work.</returns>
        public static object GetWFolname(Work W)
        {
            // Returns object. Callers in this class concatenate it with file names such as
            // "WS.stl" and "OpenArea.pth", so they rely on its string form.
            return blank.GetWFolname(W);
        }

        /// <summary>
        /// Gets the id if the base plate used for creating the current blank(identified by material id and blank id)
        /// </summary>
        /// <returns>The id of the base plate</returns>
        public static string GetBlankID()
        {
            return blank.GetBlankID();
        }

        public static List<Blank.Shape> GetShapes()
        {
            return blank.GetShapes();
        }

        public static List<int> GetBlockMaterialIDs(bool returnDeleted = false)
        {
            return blank.GetBlockMaterialIDs(returnDeleted);
        }

        /// <summary>
        /// Gets a list of blankIDs used in a block selected by the user
        /// </summary>
        /// <returns>Returns list of blankIDs</returns>
        public static List<short> GetBlockBlankIDs()
        {
            // Produces one entry per shape, in GetShapes order. Duplicate blank ids are kept, and
            // an empty shape list yields an empty list.
            List<Blank.Shape> shapes =
                GetShapes();
            List<short> blockBlankIDs = new List<short>();
            foreach (Blank.Shape shape in shapes)
            {
                blockBlankIDs.Add(shape.BlankID);
            }

            return blockBlankIDs;
        }

        /// <summary>
        /// Gets the user id of the blank
        /// </summary>
        /// <returns>The user id(alias) of the blank</returns>
        public static string GetUserBlankID()
        {
            return blank.ID;
        }

        /// <summary>
        /// Gets the name of the base plate.
        /// </summary>
        /// <returns>A string for the Name of the base plate.</returns>
        public static string GetBlankName()
        {
            return blank.GetShape(0).BlankName;
        }

        /// <summary>
        /// Gets the height of the base plate.
        /// </summary>
        /// <returns>A float for the height of the base plate</returns>
        public static float GetHeight()
        {
            return blank.GetShape(0).BlankHeight;
        }

        /// <summary>
        /// Sets the given scaling values with the default scaling.
        /// </summary>
        /// <param name="sX">scaling value for 'X' axis</param>
        /// <param name="sY">scaling value for 'Y' axis</param>
        /// <param name="SZ">scaling value for 'Z' axis</param>
        public static void GetDefaultScalFactors(ref float sX, ref float sY, ref float SZ, Blank.Shape shape)
        {
            // Reads the defaults of the shape passed in, which need not be shape 0, and overwrites
            // all three ref arguments. A shape with fewer than three defaults throws.
            sX = shape.ScalingsDef[0];
            sY = shape.ScalingsDef[1];
            SZ = shape.ScalingsDef[2];
        }

        public static byte GetIndicatorZSdZminToBlank(float dZminToBlank)
        {
            // Materials for which MaterialIsPreFabAb returns 1 are rated 3 whatever the gap.
            if (Material.MaterialIsPreFabAb(GetMaterialID()) == 1)
            {
                return 3;
            }

            // The comparisons are strict. A gap of exactly 0.35 falls through and is rated 2, a
            // gap of 0.3 is rated 2, and a gap of 0.25 or 0.2 is rated 1.
            if (dZminToBlank > .35)
            {
                return 3;
            }

            return dZminToBlank > .25
                ? (byte)2
                : (byte)1;
        }

        public static void RemoveShape(int blockPosition)
        {
            // Matches on BlockPosition rather than on list position, so the index passed to
            // blank.RemoveShape can differ from blockPosition. Only the first match is removed,
            // and an unknown position changes nothing.
            int index = blank.GetShapes().FindIndex(shape => shape.BlockPosition == blockPosition);
            if (index != -1)
                blank.RemoveShape(index);
        }

        /// <summary>
        /// Chooses the Z height to print for a part against a reference shape and rates the
        /// remaining gap. Material id 0 returns indicator 0 with Zprint = Hblo0 and leaves BLO and
        /// dZminToBlank untouched. Otherwise BLO is set to 0 or 1 to pick Hblo0 or Hblo1, Zprint is
        /// optionally multiplied by the shape's default Z factor, and dZminToBlank receives half of
        /// the remaining blank height, boxed as a float.
        /// </summary>
        public static short CheckZHeight(
          float Hblo0,
          float Hblo1,
          ref float Zprint,
          ref byte BLO,
          ref object dZminToBlank,
          int referencePoint,
          bool useScaling = false)
        {
            short indicator = 0;
            float sx = 0.0f;
            float sy = 0.0f;
            float sz = 0.0f;
            if (GetMaterialID() == 0)
            {
                indicator = 0;
                Zprint = Hblo0;
            }
            else
            {
                // Positive reference points are 1-based, so both 1 and 0 select shape 0 and 3
                // selects shape 2.
                if (referencePoint > 0)
                    referencePoint--;
                Blank.Shape shape = blank.GetShape(referencePoint);
                // Only the default Z factor sz feeds the comparison and the scaling of Zprint
                // below.
                GetDefaultScalFactors(ref sx, ref sy, ref sz, shape);
                // && binds tighter than ||, so this reads: BLO not allowed, or (no scaling and
                // Hblo0 <= height - 0.5), or (scaling and Hblo0*sz <= height - 0.5). Example with
                // height 20 and no scaling: Hblo0 19.4 passes, so BLO = 0 and Zprint = 19.4. With
                // Hblo0 19.6 and BLO allowed, the test fails, so BLO = 1 and Zprint = Hblo1.
                if (Material.MaterialAllowBLO(GetMaterialID()) == 0 || !useScaling && (double)Hblo0 <= (double)shape.BlankHeight - 0.5 ||
                    useScaling && (double)Hblo0 * (double)sz <= (double)shape.BlankHeight - 0.5)
                {
                    BLO = (byte)0;
                    Zprint = Hblo0;
                }
                else
                {
                    BLO = (byte)1;
                    Zprint = Hblo1;
                }
                // The scaling applies to whichever height was chosen, including Hblo1, which took
                // no part in the comparison above.
                if (useScaling)
                    Zprint = Zprint * sz;
                // This is half of the height left above the part. A blank of 20 and a Zprint of
                // 19.2 give 0.4, which GetIndicatorZSdZminToBlank rates 3. A Zprint of 19.5 gives
                // 0.25, which is rated 1 because that test is strictly greater than 0.25.
                dZminToBlank = (float)((double)shape.BlankHeight - (double)Zprint) / 2f;
                indicator = Convert.ToInt16(GetIndicatorZSdZminToBlank((float)dZminToBlank));
            }
            return indicator;
        }

        /// <summary>
        /// Rates a height h against shape 0's blank height as 3, 2 or 1, and returns 3 for the
        /// listed material ids without looking at h. Materials flagged by MaterialIsPreFabAb use
        /// the tighter margins 0.3 and 0.1; all others use 0.5 and 0.3.
        /// </summary>
        public static short CheckHeight(float h)
        {
            short rating;
            if (GetMaterialID() == 23 || GetMaterialID() >= 338 && GetMaterialID() <= 341)
            {
                rating = 3;
                return rating;
            }
            Blank.Shape shape = blank.GetShape(0);
            if (Material.MaterialIsPreFabAb(GetMaterialID()) == 1)
            {
                // Example with blank height 20 under the tighter margins: h 19.6 is below 19.7 and
                // rates 3, h 19.85 is below 19.9 and rates 2, and h 19.95 rates 1.
                if ((double)h < (double)shape.BlankHeight - 0.3)
                    rating = 3;
                else if ((double)h < (double)shape.BlankHeight - 0.1)
                    rating = 2;
                else
                    rating = 1;
            }
            else if ((double)h < (double)shape.BlankHeight - 0.5)
                rating = 3;
            else if ((double)h < (double)shape.BlankHeight - 0.3)
                rating = 2;
            else
                rating = 1;
            // Under the default margins the same blank height 20 rates h 19.4 as 3, 19.6 as 2 and
            // 19.8 as 1.
            return rating;
        }

        public static bool GetAreEmptyAreasLoaded()
        {
            // Short-circuits on a missing blank, so it returns false instead of throwing as most
            // accessors here would.
            return blank != null && blank.areEmptyAreasLoaded;
        }

        /// <summary>
        /// Loads all <see cref="Blank"/> data.
        /// </summary>
        /// <param name="Folname">Name of the folder where the data will be loaded from.</param>
        /// <param name="UCArchivIndex">USer-defined archive index.</param>
        /// <param name="Skip3Dworld">Set if 3d world should be skipped.</param>
        /// <param name="SkipSetReg">Set if SetReg should be skipped.</param>
        /// <param name="bResetSimulator">Is <see cref="Simulator"/> is reset.</param>
        /// <param name="newBlank">The new <see cref="Blank"/>.</param>
        public static void LoadBlank(string Folname, short UCArchivIndex, byte Skip3Dworld = 0, byte SkipSetReg = 0,
                                     bool bResetSimulator = true, Blank newBlank = null, bool isJobBlank = false, MeldeRix.CNCSim.Simulator simulator = null)
        {
            // A null folder returns before anything is reset, so the current blank stays loaded.
            if (Folname == null)
            {
                return;
            }

            // The old reference is kept because Reset_Renamed sets blank to null before the new
            // blank is assigned below.
            var oldBlank = blank;

            // A blank still under calculation is reset with SkipSaveBlank = 1, so it is not
            // written to disk.
            if (oldBlank != null && oldBlank.IsUnderCalculation)
            {
                Reset_Renamed(1, false, false);
            }
            else
            {
                // onlyParams is true only when there was no previous blank, and in that case
                // Reset_Renamed has nothing to save anyway.
                Reset_Renamed(0, (oldBlank == null), false);
            }

            // A caller-supplied blank is used as is and ReadBlank is skipped; otherwise a fresh
            // Blank reads its data from the folder.
            if (newBlank != null)
            {
                blank = newBlank;
            }
            else
            {
                blank = new Blank();
                blank.ReadBlank(Folname);
            }

            // When BD.dcm is present, Init reads the blank from it, the file is deleted and
            // SaveBlank writes the JSON form. A later load of the same folder then takes the
            // InitFromJson branch instead.
            if (File.Exists(Folname + "BD.dcm"))
            {
                blank.Init(Folname, UCArchivIndex, Skip3Dworld, SkipSetReg, bResetSimulator, isJobBlank, simulator);
                File.Delete(Folname + "BD.dcm");
                SaveBlank(foldername: Folname); //save as .json file
            }
            else
            {
                blank.InitFromJson(Folname, UCArchivIndex, Skip3Dworld, SkipSetReg, bResetSimulator, isJobBlank, simulator);
            }

            // In AutoCalc mode 2, the material-to-reference-point map and the deleted-shapes
            // prefix sum are rebuilt after every load, once the new blank and its shapes are in
            // place.
            if (GlobalV.AutoCalc == 2)
            {
                GlobalV.Mp.GenerateMaterialToReferencePointMap();
                blank.InitializeDeletedShapesPrefixSum();
            }
        }

        /// <summary>
        /// Sets the <see cref="blank"/>
        /// </summary>
        /// <param name="newBlank">The new instance of <see cref="Blank"/>.</param>
        public static void SetBlank(Blank newBlank)
        {
            // Replaces the blank without going through Reset_Renamed, so the old blank is not
            // saved, the scene is not cleared and IsBeingUsed is left as it was.
            blank = newBlank;
        }

        /// <summary>
        /// Resets the global material structure and the visualizer.
        /// </summary>
        /// <param name="SkipSaveBlank">Determines if saving blank is skipped (0 not skipped, 1 skipped).</param>
        /// <param name="onlyParams">The only params.</param>        
        /// <param name="skipVisualSetting">The skip visual setting.</param>
        public static void Reset_Renamed(byte SkipSaveBlank = 0, bool onlyParams = false, bool skipVisualSetting = false)
        {
            // The steps run in a fixed order. STL editing is left first, so an edit in progress
            // ends before the blank is saved and the scene is cleared. The test requires
            // MouseAction to be at least STLedit and above zero.
            if (Mousecontrol.Instance.MouseAction >= Mousecontrol.Instance.ma.STLedit && Mousecontrol.Instance.MouseAction > 0)
            {
                Minidiator.Send("STLEditCallExitSTLedit");
            }

            // Saving happens only when the nesting view is the active mouse mode and the caller
            // did not pass SkipSaveBlank = 1. The blank tab is refreshed only after such a save.
            if (blank != null && SkipSaveBlank == 0 &&
                Mousecontrol.Instance.MouseAction == Mousecontrol.Instance.ma.Nesting)
            {
                SaveBlank(onlyParams: onlyParams, skipVisualSetting: skipVisualSetting);
                Minidiator.Send("BlankTabCallRefreshView");
            }

            if (blank != null)
            {
                // Marks the outgoing blank as no longer in use before the static reference is
                // dropped.
                blank.IsBeingUsed = false;
            }

            // Empty strings clear the lot-number and comment fields that showed the old blank's
            // values.
            Minidiator.Send("PropertiesLotNumberTextUpdated", "");
            Minidiator.Send("PropertiesCommentTextUpdated", "");
            GlobalV.Mp.NewMP();
            ClearVisualizer();

            // restore 3D bars to default state
            StegUtils.Ini3DBar();

            // From here on every accessor that calls blank.GetShape throws until LoadBlank or
            // SetBlank supplies a new blank.
            blank = null;
        }

        public static void ClearVisualizer()
        {
            // Any exception from these scene calls is traced and swallowed, so a reset carries on
            // even when the scene cannot be cleared.
            try
            {
                // ResetTF runs first; if it throws, both World3D calls after it are skipped too.
                DeadAreas.ResetTF();
                World3D.Instance.Remove3D(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, World3D.Instance.Typ3D.ClampingDeviceM, 0, 0);
                World3D.Instance.Reset3DListe(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator);
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>
        /// Saves the current blank to an folder.
        /// </summary>
        /// <param name="ForMillJob">Flag to indicate if the job is generated for milling.</param>
        /// <param name="foldername">Name of the folder where blank is saved</param>
        /// <param name="onlyParams">The only params</param>
        /// <param name="jobFolder">target job folder</param>
        /// <param name="forPreview">The preview to be generated name for blank</param>
        /// <param name="skipVisualSetting">The skip visual setting.</param>
        public static void SaveBlank(byte ForMillJob = 0, string foldername = "", MP mP = null, bool onlyParams = false,
            string jobFolder = null, bool forPreview = false, bool skipVisualSetting = false)
        {
            // Saves the blank's data through blank.Save and then renders preview pictures into the
            // blank folder. The MP defaults to GlobalV.Mp.
            if (mP == null)
                mP = GlobalV.Mp;
            // A null blank or an empty folder name ends the call with nothing saved or rendered.
            if (string.IsNullOrEmpty(blank?.FolderName)) return;

            // In AutoCalc mode 2 the call returns before any view change or write.
            if (GlobalV.AutoCalc == 2) return;

            // Shape 0's material id drives every perspective call below.
            Blank.Shape actShape = blank.GetShape(0);

            if (!skipVisualSetting)
            {
                // Visibility and camera are reset before the save, so the pictures start from a
                // known view. Materials for which MaterialFlipSide returns 1 also get a
                // transparent blank and perspective 1, unless forPreview is set.
                World3D.Instance.VisSetChange(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator,1, 1, 0,
                    Convert.ToByte(Mediator.Instance.Send("PropertiesGetWorkspaceStatus")));
                World3D.Instance.RestetmLastCamera();
                if (Material.MaterialFlipSide(GetMaterialID()) == 1 && !forPreview)
                {
                    World3D.Instance.SetBlankTransparency(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 1);
                    World3D.Instance.SetStandardPerspective(Minidiator.Send("MainGetMainVisualizer") as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 1, (short)actShape.MaterialID);
                }
                else
                {
                    World3D.Instance.SetStandardPerspective(Minidiator.Send("MainGetMainVisualizer") as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 0, (short)actShape.MaterialID);
                    World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 1, actShape.MaterialID);
                }
            }

            // FolderName minus its last character must exist as a directory. If it does not, the
            // call returns after the view changes above but before anything is written.
            if (!Directory.Exists(blank.FolderName.Substring(0, blank.FolderName.Length - 1)))
            {
                return;
            }

            // If the folder name is null or empty, then the standard name will be used.
            if (string.IsNullOrWhiteSpace(foldername))
                foldername = blank.FolderName;

            // The data save sits before the try block, so an exception from blank.Save reaches the
            // caller, while failures during picture rendering are only traced. The pictures always
            // go to the blank's own FolderName, even when foldername names another target.
            blank.Save(MillTime.ToOADate(), mP, foldername, false, jobFolder, true, false);
            try
            {

                // onlyParams skips all picture rendering; the data were already saved above.
                if (!onlyParams)
                {
                    if (Material.MaterialFlipSide(GetMaterialID()) == 1)
                    {
                        World3D.Instance.SetBlankTransparency(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 1);
                        World3D.Instance.SetStandardPerspective(Minidiator.Send("MainGetMainVisualizer") as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 0, (short)actShape.MaterialID);
                        // A short pause follows the transparency and perspective change before the
                        // first capture.
                        MW_Shell.apiSleep(50);
                    }

                    // The plain top view is saved on every save without onlyParams; the other
                    // three pictures are produced only when ForMillJob is 1.
                    World3D.Instance.SavePic3D(3, blank.FolderName + "JobPictureTopView.png");
                    if (ForMillJob == 1)
                    {
                        // Each SavePic3D captures whatever state the toggles before it left, so
                        // the file names depend on this order. The holder is hidden for
                        // TopView_Blank, then perspective and transparency are switched for
                        // BottomView_Blank. The holder is shown again for BottomView, and finally
                        // transparency and perspective are set back to 0.
                        World3D.Instance.ToggleMachineHolder(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 0);
                        World3D.Instance.SavePic3D(3, blank.FolderName + "JobPictureTopView_Blank.png");

                        if (Material.MaterialFlipSide(GetMaterialID()) == 1)
                        {
                            World3D.Instance.SetStandardPerspective(Minidiator.Send("MainGetMainVisualizer") as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 0, (short)actShape.MaterialID);
                            World3D.Instance.SetBlankTransparency(
                                Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 0);
                        }
                        else
                        {
                            World3D.Instance.SetStandardPerspective(Minidiator.Send("MainGetMainVisualizer") as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 1, (short)actShape.MaterialID);
                            World3D.Instance.SetBlankTransparency(
                                Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 1);
                        }

                        MW_Shell.apiSleep(50);

                        MW_Shell.apiSleep(50);
                        World3D.Instance.SavePic3D(3, blank.FolderName + "JobPictureBottomView_Blank.png");
                        World3D.Instance.ToggleMachineHolder(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 1);
                        World3D.Instance.SavePic3D(3, blank.FolderName + "JobPictureBottomView.png");
                        World3D.Instance.SetBlankTransparency(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 0);

                        World3D.Instance.SetStandardPerspective(Minidiator.Send("MainGetMainVisualizer") as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 0, (short)actShape.MaterialID);
                    }

                    // A non-zero archive index makes the material view reset its flag for that
                    // index and refresh.
                    if (blank.ArchivIndex != 0)
                    {
                        Minidiator.Send("MaterialCallResetIsDC6Blank", blank.ArchivIndex);
                        Minidiator.Send("MaterialCallRefreshView");
                    }

                    // Perspective 0 is restored at the end, whether or not a mill job was
                    // rendered.
                    World3D.Instance.SetStandardPerspective(
                        Minidiator.Send("MainGetMainVisualizer") as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 0, (short)actShape.MaterialID);
                }
            }
            catch (Exception e)
            {
                // Picture failures are traced only; the data written by blank.Save stay on disk.
                ExceptionHandler.TraceException(e);
            }
        }

        private static string GetECstring()
        {
            byte ECstring;
            ECstring = 0;
            for (short i = 1; i <= GlobalV.Mp.CountWorks(); i++)
            {
                if (Convert.ToInt32(GlobalV.Mp.SendWork(i).GetParameter(ParameterAddresses.WorkConstants.Nest_MMill)) < 2)
                {
                    ECstring = 1;
                }
            }

            return ECstring.ToString();
        }

        /// <summary>
        /// Extracts the parameter index and value.
        /// </summary>
        /// <param name="Expression">The expression.</param>
        /// <param name="PIndex">Index of the p.</param>
        /// <param name="Value">The value.</param>
        public static void ExtractValue(string Expression, ref short PIndex, ref object Value)
        {
            short indexOfP;
            short indexOfEquals;

            // Extract value = 17 from the following string: Z001P0017= 0999.475
            indexOfP = (short)Expression.IndexOf("P");
            indexOfEquals = (short)Expression.IndexOf("=");
            PIndex = (short)Math.Round(Convert.ToDouble(Expression.Substring(indexOfP + 1, indexOfEquals - indexOfP - 1)));
            // The value text is everything after '=', here " 0999.475", including the leading
            // space.
            Value = Expression.Substring(indexOfEquals + 1, Expression.Length - indexOfEquals - 1);
            // With '.' as the decimal separator this parses as 999.475, and Value becomes
            // 0.999475. Text that does not parse leaves Value as the raw substring, so callers can
            // receive either a double or a string.
            if (double.TryParse(Value.ToString(), out var value))
                Value = value / 1000;
        }

        /// <summary>
        /// Multiplies all three points of the field element by the ratio of current to default
        /// scaling on each axis. For example, an X scaling of 1.2 against a default of 1.0 turns
        /// Point1X 10 into 12. Ratios of 1 leave the element unchanged, and a zero default divides
        /// by zero in float arithmetic, giving infinity or NaN.
        /// </summary>
        public static void ReScalDfE(ref tdFe DfE, Blank.Shape shape)
        {
            var Xs = shape.Scalings[0] / shape.ScalingsDef[0];
            var Ys = shape.Scalings[1] / shape.ScalingsDef[1];
            var Zs = shape.Scalings[2] / shape.ScalingsDef[2];

            DfE.Point1X = DfE.Point1X * Xs;
            DfE.Point2X = DfE.Point2X * Xs;
            DfE.Point3X = DfE.Point3X * Xs;


            DfE.Point1Y = DfE.Point1Y * Ys;
            DfE.Point2Y = DfE.Point2Y * Ys;
            DfE.Point3Y = DfE.Point3Y * Ys;

            DfE.Point1Z = DfE.Point1Z * Zs;
            DfE.Point2Z = DfE.Point2Z * Zs;
            DfE.Point3Z = DfE.Point3Z * Zs;
        }

        private static bool IsBetween(int index, int startIndex, int endIndex, int count)
        {
            if (startIndex <= endIndex)
            {
                return index < startIndex || index > endIndex;
            }
            else
            {
                return (index > endIndex) && (index < startIndex);
            }
        }

        /// <summary>
        /// Builds the open area of one work. The work's boundary path, in blank coordinates, is cut
        /// at its extreme points and closed by two sloped lines out to a circle of radius 52 and an
        /// arc along that circle. The outline becomes a tool field and an STL that is subtracted
        /// from the blank and from each layer mesh. Results go to the work's path and parameters,
        /// the Edit folder and the 3D scene. The machining direction index picks the line slopes.
        /// </summary>
        public static void VisualizeOpenArea(short workIndex, int machiningDirectionIndex)
        {
            // Work indexes start at 1, as the CountWorks loops in this class show, so 0 returns
            // before any file is read.
            if (workIndex == 0)
            {
                return;
            }

            Work work = GlobalV.Mp.SendWork(workIndex);
            // Read Workspace mesh
            tdFe[] fields = null;
            MeldeRix.ColoredMeshf workspaceMesh;
            MW_DataGen.ReadSTL(GetWFolname(work) + "WS.stl", out fields, out workspaceMesh, false);
            // Read blank mesh

            string ST = string.Empty;
            // An existing CutBlank.stl is preferred over Blank.stl, so a repeated call cuts the
            // already-cut mesh again.
            if (System.IO.File.Exists(GetFolderName() + @"\CutBlank.stl"))
            {
                ST = GetFolderName() + @"\CutBlank.stl";
            }
            else
            {
                ST = GetFolderName() + @"\Blank.stl";
            }

            Blank.Shape shape = blank.GetShape(0);

            // A blank without colored layers counts as one layer. The array keeps slot 0 for the
            // whole blank and slots 1..nroco for the layer meshes.
            int nroco = (shape.NumberOfColoredLayers == 0) ? 1 : shape.NumberOfColoredLayers;

            fields = null;
            var blankMeshes = new MeldeRix.ColoredMeshf[nroco + 1];
            MW_DataGen.ReadSTL(ST, out fields, out blankMeshes[0], false);

            // Layer meshes, BlankS1.stl upward, are read only when there is more than one layer;
            // with a single layer, slots beyond 0 stay null.
            if (nroco > 1)
            {
                for (int i = 0; i < nroco; ++i)
                {
                    if (System.IO.File.Exists(GetFolderName() + @"\BlankS" + (i + 1) + ".stl"))
                    {
                        MW_DataGen.ReadSTL(GetFolderName() + @"\BlankS" + (i + 1) + ".stl", out fields, out blankMeshes[i + 1], false);
                    }
                    else
                    {
                        MW_DataGen.ReadSTL(GetFolderName() + @"\BlankS" + (i + 1) + ".stl", out fields, out blankMeshes[i + 1], false);
                    }
                }
            }

            // The work matrix is read between BlankShift(..., 0, ...) and BlankShift(..., 1, ...),
            // the same bracketing that GetClosestPointOnWorkSpace uses.
            World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 0, shape.MaterialID);
            float[,] transMatrix = new float[4, 4];
            work.SendTransMatrix(ref transMatrix);
            float[] customMatrix = new float[16];
            int matrixIndex = 0;

            // The 4x4 matrix is flattened row by row into 16 floats, with element [i, j] at index
            // i*4 + j, which is the layout TransformationMatrixManaged is built from here.
            for (byte i = 0; i < 4; i++)
            {
                for (byte j = 0; j < 4; j++)
                {
                    customMatrix[matrixIndex++] = transMatrix[i, j];
                }
            }

            var tMCustom = new MeldeRix.TransformationMatrixManaged(customMatrix);
            workspaceMesh.Transform(tMCustom);
            World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 1, shape.MaterialID);
            var list = new List<PathSets>();
            float a = 0f;
            byte c = 0;
            float d = 0f;
            float e = 0f;
            // Path 2 is addressed 1-based in SendPathPoint. Only points with mode c == 2 are kept,
            // in path order, and only their X and Y are copied into the PathSets.
            for (var i = 0; i < work.NumPathElements(2); i++)
            {
                work.SendPathPoint(2, i + 1, ref d, ref e, ref a, ref c);
                if (c == 2)
                {
                    var item = new PathSets
                    {
                        Xm = d,
                        Ym = e
                    };
                    list.Add(item);
                }
            }

            var polyline = new Polyline2df();
            var polyline3 = new Polyline2df();
            var polyline4 = new Polyline2df();

            // Each kept point is moved into blank coordinates with the work matrix and written
            // back into list, so the extreme-point search and path walks below see blank
            // coordinates; polyline collects the same points.
            for(var i = 0; i < list.Count; i++)
            {
                var p = new Vectorf(list[i].Xm, list[i].Ym, list[i].Zmiddle);
                p = p.TransformedPoint(tMCustom);
                var tempList = list[i];
                tempList.Xm = p.X;
                tempList.Ym = p.Y;
                tempList.Zmiddle = p.Z;
                list[i] = tempList;
                polyline.AddPoint(new Point2d<float>(list[i].Xm, list[i].Ym));
            }

            // Define mesh of the circle line around blank and find out extreme point (closest and farthest to the rotation axis)
            const int maxRadius = 52;
            {
                // Define config for the polylines
                var numberOfEdges = 100;
                // i runs from 0 to 100 inclusive, so polyline3 gets 101 points, the last equal to
                // the first: a closed circle of radius 52 with coordinates rounded to five
                // decimals.
                for (var i = 0; i <= numberOfEdges; ++i)
                {
                    double fi = 2 * Math.PI * i / numberOfEdges;
                    // Round to reduce rounding imprecision
                    var x = (float)Math.Round(maxRadius * Math.Cos(fi), 5);
                    var y = (float)Math.Round(maxRadius * Math.Sin(fi), 5);
                    polyline3.AddPoint(x, y);
                }
            }

            // minPoint and maxPoint are static and are computed only when both are null; the code
            // here never sets them back to null, so later calls reuse the extremes found by the
            // first call.
            if (minPoint == null && maxPoint == null)
            {
                // Starting at int.MaxValue and int.MinValue makes the first compared point win
                // both tests.
                minPoint = new Point2d<float>(int.MaxValue, int.MaxValue);
                maxPoint = new Point2d<float>(int.MinValue, int.MinValue);

                // Looking for extreme points
                for (var i = 1; i < list.Count; i++)
                {
                    // The scan starts at index 1, so list[0] is not compared. The <= and >= tests
                    // let the last point with the extreme X win ties, and Y is taken from that
                    // same point rather than minimized.
                    if (list[i].Xm <= minPoint.X)
                    {
                        minPoint.X = list[i].Xm;
                        minPoint.Y = list[i].Ym;
                    }

                    if (list[i].Xm >= maxPoint.X)
                    {
                        maxPoint.X = list[i].Xm;
                        maxPoint.Y = list[i].Ym;
                    }
                }
            }

            var points = polyline.GetPoints();

            int indexOfStartFromPath = -1;
            var maxPointFound = false;
            var part = new Polyline2df();
            // Walks the path from its start and stops at whichever extreme comes first. If
            // minPoint comes first, maxPointFound is set and part holds every point up to and
            // including minPoint. If maxPoint comes first, only its index is kept. Equality is an
            // exact float comparison.
            for (var i = 0; i < list.Count; i++)
            {
                part.AddPoint(new Point2d<float>(list[i].Xm, list[i].Ym));

                if (list[i].Xm == minPoint.X && list[i].Ym == minPoint.Y)
                {
                    indexOfStartFromPath = i;
                    maxPointFound = true;
                    break;
                }

                if (list[i].Xm == maxPoint.X && list[i].Ym == maxPoint.Y)
                {
                    indexOfStartFromPath = i;
                    break;
                }
            }

            // part of a path from workspace edge
            if (maxPointFound)
            {
                // Only in the minPoint-first case does polyline4 begin with the stretch from the
                // path start to minPoint.
                foreach (var p in part.GetPoints())
                {
                    polyline4.AddPoint(p);
                }
            }

            float beta = 0f, alpha = 0f;
            // Slopes are tangents of angles given in degrees. Direction 0 uses 55° through
            // maxPoint and 125° through minPoint, direction 1 uses 115° and 125°, and direction 2
            // uses 55° and 65°. Any other index leaves both slopes at 0, which gives horizontal
            // lines.
            if (machiningDirectionIndex == 0)
            {
                alpha = (float)Math.Tan(55 * Math.PI / 180.0);
                beta = (float)Math.Tan(125 * Math.PI / 180.0);
            }
            else if (machiningDirectionIndex == 1)
            {
                beta = (float)Math.Tan(125 * Math.PI / 180.0);
                alpha = (float)Math.Tan(115 * Math.PI / 180.0);
            }
            else if (machiningDirectionIndex == 2)
            {
                beta = (float)Math.Tan(65 * Math.PI / 180.0);
                alpha = (float)Math.Tan(55 * Math.PI / 180.0);
            }

            // Each line is y = m*x + b through its extreme point: b1 belongs to the alpha line
            // through maxPoint and b2 to the beta line through minPoint.
            var b1 = maxPoint.Y - alpha * maxPoint.X;
            var b2 = minPoint.Y - beta * minPoint.X;

            var p1 = new Point2d<float>();
            var p2 = new Point2d<float>();

            // find intersection of line passing through [0,0] and in the direction of the benzier curve

            p1.X = (float)((-2.0 * beta * b2 + Math.Sqrt(Math.Pow(2.0 * beta * b2, 2.0) -
              4.0 * (1.0 + Math.Pow(beta, 2.0)) * (Math.Pow(b2, 2.0) - Math.Pow(maxRadius, 2.0)))) / (2.0 * (1.0 + Math.Pow(beta, 2.0))));
            // Substituting y = beta*x + b2 into x² + y² = 52² gives (1+beta²)x² + 2*beta*b2*x +
            // b2² − 52² = 0. The + root is tried first, and the − root is used when the + root
            // gives a negative Y. Example: minPoint (−20, 10) with direction 0 gives b2 ≈ −18.56;
            // the + root gives y ≈ −47.8, so the − root, x ≈ −37.9 and y ≈ 35.6, is used. A line
            // that misses the circle gives NaN.
            p1.Y = beta * p1.X + b2;

            if (p1.Y < 0)
            {
                p1.X = (float)((-2.0 * beta * b2 - Math.Sqrt(Math.Pow(2.0 * beta * b2, 2.0) -
                    4.0 * (1.0 + Math.Pow(beta, 2.0)) * (Math.Pow(b2, 2.0) - Math.Pow(maxRadius, 2.0)))) / (2.0 * (1.0 + Math.Pow(beta, 2.0))));
                p1.Y = beta * p1.X + b2;
            }

            // The same construction, applied to the alpha line through maxPoint, yields p2.
            p2.X = (float)((-2.0 * alpha * b1 + Math.Sqrt(Math.Pow(2.0 * alpha * b1, 2.0) -
                4.0 * (1.0 + Math.Pow(alpha, 2.0)) * (Math.Pow(b1, 2.0) - Math.Pow(maxRadius, 2.0)))) / (2.0 * (1.0 + Math.Pow(alpha, 2.0))));
            p2.Y = alpha * p2.X + b1;

            if (p2.Y < 0)
            {
                p2.X = (float)((-2.0 * alpha * b1 - Math.Sqrt(Math.Pow(2.0 * alpha * b1, 2.0) -
                   4.0 * (1.0 + Math.Pow(alpha, 2.0)) * (Math.Pow(b1, 2.0) - Math.Pow(maxRadius, 2.0)))) / (2.0 * (1.0 + Math.Pow(alpha, 2.0))));
                p2.Y = alpha * p2.X + b1;
            }

            // The grid step from MW_DataGen is used as the sampling distance along both lines and
            // as the arc length between arc points.
            var edgeStepLenght = MW_DataGen.GetMW_GS();

            // Both branches start at the minPoint end and step toward p1, so the line joins the
            // path there, and p1 itself is not added. Example: minPoint.X −20, p1.X −37.9 and step
            // 0.5 give (int)(17.9/0.5) = 35 points, from −20 down to −37.0.
            if (p1.X < minPoint.X)
            {
                float tmpX1 = p1.X;
                float tmpX2 = minPoint.X;
                var i2 = (int)((tmpX2 - tmpX1) / edgeStepLenght);
                for (var i = 0; i < i2; i++)
                {
                    var x = tmpX2 - i * edgeStepLenght;
                    var y = beta * x + b2;
                    polyline.AddPoint(new Point2d<float>(x, y));
                    polyline4.AddPoint(new Point2d<float>(x, y));
                }
            }
            else
            {
                float tmpX1 = minPoint.X;
                float tmpX2 = p1.X;
                var i2 = (int)((tmpX2 - tmpX1) / edgeStepLenght);
                for (var i = 0; i < i2; i++)
                {
                    var x = tmpX1 + i * edgeStepLenght;
                    var y = beta * x + b2;
                    polyline.AddPoint(new Point2d<float>(x, y));
                    polyline4.AddPoint(new Point2d<float>(x, y));
                }
            }

            // The point count after the first line is the position where the arc begins in
            // polyline4; it is stored on the work as MinCClampBlankBoundaryIndex.
            work.SetParameter(ParameterAddresses.WorkConstants.MinCClampBlankBoundaryIndex, polyline4.PointCount, true);

            // The two angles are sorted so that ang1 <= ang2, and the arc is then walked from ang2
            // down toward ang1.
            var ang1 = Math.Atan2(p1.Y, p1.X);
            var ang2 = Math.Atan2(p2.Y, p2.X);
            if (ang2 < ang1)
            {
                var tmpAng = ang1;
                ang1 = ang2;
                ang2 = tmpAng;
            }

            // The point count is arc length divided by step: a span of 1 rad at radius 52 with
            // step 0.5 gives 104 points. ang1 itself is not reached, because i stops one short.
            var numberOfIntermediatePoints = (int)(Math.Abs(ang2 - ang1) * maxRadius / edgeStepLenght);
            for (var i = 0; i < numberOfIntermediatePoints; i++)
            {
                var angle = ang2 - i * (ang2 - ang1) / numberOfIntermediatePoints;
                var xp = (float)(maxRadius * Math.Cos(angle));
                var yp = (float)(maxRadius * Math.Sin(angle));

                var p = new Point2d<float>(xp, yp);
                polyline.AddPoint(p);
                polyline4.AddPoint(p);
            }

            // This is the index of the last arc point in polyline4, stored as
            // MaxCClampBlankBoundaryIndex. With no arc points it is one less than the Min index.
            work.SetParameter(ParameterAddresses.WorkConstants.MaxCClampBlankBoundaryIndex, polyline4.PointCount - 1, true);

            // Both branches start at the p2 end and step toward maxPoint, so the outline continues
            // from where the arc ended.
            if (p2.X < maxPoint.X)
            {
                float tmpX1 = p2.X;
                float tmpX2 = maxPoint.X;
                var i2 = (int)((tmpX2 - tmpX1) / edgeStepLenght);
                for (var i = 0; i < i2; i++)
                {
                    var x = tmpX1 + i * edgeStepLenght;
                    var y = alpha * x + b1;
                    polyline.AddPoint(new Point2d<float>(x, y));
                    polyline4.AddPoint(new Point2d<float>(x, y));
                }
            }
            else
            {
                float tmpX1 = maxPoint.X;
                float tmpX2 = p2.X;
                var i2 = (int)((tmpX2 - tmpX1) / edgeStepLenght);
                for (var i = 0; i < i2; i++)
                {
                    var x = tmpX2 - i * edgeStepLenght;
                    var y = alpha * x + b1;
                    polyline.AddPoint(new Point2d<float>(x, y));
                    polyline4.AddPoint(new Point2d<float>(x, y));
                }
            }

            // path from junction of two border curves
            if (indexOfStartFromPath != -1)
            {
                // In the minPoint-first case, points from minPoint onward are skipped until
                // maxPoint is met and added from there to the path end. The stretch between the
                // two extremes is dropped, and the tail from maxPoint closes the outline.
                if (maxPointFound)
                {
                    for (var i = indexOfStartFromPath; i < list.Count; i++)
                    {
                        // cut all points from rest of the path
                        if (list[i].Xm == maxPoint.X && list[i].Ym == maxPoint.Y)
                        {
                            maxPointFound = false;
                        }

                        if (!maxPointFound)
                        {
                            polyline4.AddPoint(new Point2d<float>(list[i].Xm, list[i].Ym));
                        }
                    }
                }
                else
                {
                    // In the maxPoint-first case, the path is walked cyclically with i %
                    // list.Count from maxPoint, wrapping past the end, and the loop exits only on
                    // reaching minPoint.
                    for (var i = indexOfStartFromPath; i < int.MaxValue; i++)
                    {
                        if (list[i % list.Count].Xm == minPoint.X && list[i % list.Count].Ym == minPoint.Y)
                        {
                            break;
                        }

                        polyline4.AddPoint(new Point2d<float>(list[i % list.Count].Xm, list[i % list.Count].Ym));
                    }
                }
            }

            points = polyline4.GetPoints();
            // Repeating the first point closes polyline4, so the consecutive pairs used for the
            // tool field include the closing segment.
            polyline4.AddPoint(points[0].X, points[0].Y); // close polyline

            // Transform anti clock wise points to workspace coordinate system
            points = polyline4.GetPoints();
            // The inverse matrix takes the outline back from blank coordinates into the work's own
            // coordinate system before it is stored.
            var trmx = tMCustom.Inverted();

            // The work's previous open-area path is cleared and refilled point by point with mode
            // 3 entries.
            work.ResetOpenArea();

            for (var i = 0; i < points.Count; i++)
            {
                var p = new Vectorf(points[i].X, points[i].Y, 0);
                p = p.TransformedPoint(trmx);
                points[i].X = p.X;
                points[i].Y = p.Y;
                work.AddToPath(points[i].X, points[i].Y, 0, 3);
            }

            // Calculate Z position 
            float z = GetHeight();                              // Material height
            // The Z shift comes from the material and the blank height. Every wall segment below
            // spans from z/2 + zshift down to −z/2 + zshift, which is the full blank height
            // centred on that shift.
            var zshift = Material.GetMaterialZShift(GetMaterialID(), GetHeight());       // Material z shift

            // Fill Tool field
            var blockcount = points.Count - 1;
            // blockcount is the number of segments, one fewer than the closed outline's points.
            // The field is sized 2*blockcount + 1, and each AddToWV call gets its 1-based segment
            // number.
            var outputField = new tdFe[blockcount * 2 + 1];

            for (var i = 0; i < polyline4.PointCount - 1; i++)
            {
                var j = i + 1;
                var l = j - 1;

                // l always equals i, so each segment joins point i to point i + 1.
                Wimport.AddToWV(points[l].X, points[l].Y, points[j].X, points[j].Y,
                    z / 2 + zshift, -1 * z / 2 + zshift, ref outputField, (i + 1), blockcount);
            }

            // SaveStatus FieldE, but first we must transform points back to cutblank CS

            MW_DataGen.SaveFieldInFile(ref outputField, ApplicationInfo.UserDataPath + "\\Edit\\OpenAreaMesh.stl");

            // The alignment is set from the rotation X, rotation Y and translation Z parameters
            // before the second matrix is read below.
            Wimport.SetWorkBlankAlignment(ref work,
                Convert.ToSingle(work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationX)),
                Convert.ToSingle(work.GetParameter(ParameterAddresses.WorkConstants.Nest_RotationY)),
                Convert.ToSingle(work.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ)));

            MeldeRix.ColoredMeshf openareaMesh;
            // The mesh is read back from the file just written, so the tool field reaches the mesh
            // operations only through OpenAreaMesh.stl.
            MW_DataGen.ReadSTL(ApplicationInfo.UserDataPath + "\\Edit\\OpenAreaMesh.stl", out fields, out openareaMesh, false);

            transMatrix = new float[4, 4];
            // This matrix is taken with the extra arguments (0, 0, false), unlike the first one,
            // and moves the open-area mesh into the frame used for the cut.
            work.SendTransMatrix(ref transMatrix, 0, 0, false);
            customMatrix = new float[16];
            matrixIndex = 0;

            for (byte i = 0; i < 4; i++)
            {
                for (byte j = 0; j < 4; j++)
                {
                    customMatrix[matrixIndex++] = transMatrix[i, j];
                }
            }

            var tMCustom2 = new MeldeRix.TransformationMatrixManaged(customMatrix);
            openareaMesh.Transform(tMCustom2);

            // cBlankFull holds only the open-area mesh and is the subtracted operand for every
            // blank mesh below.
            var cBlankFull = new MeshToolkit.MeshHandle();
            cBlankFull.AddMesh(MeldeRix.MeshHelper.Convert(openareaMesh));

            // For layered blanks nroco grows by one, so the loop below covers slot 0 plus every
            // layer slot. For example, 3 layers give an array of 4 and nroco 4.
            if (nroco > 1)
            {
                ++nroco;
            }

            tdFe[] wsbHole = null;

            if (System.IO.File.Exists(GetWFolname(work) + @"\WssbHole.stl"))
            {
                MeldeRix.ColoredMeshf WSHole;
                MW_DataGen.ReadSTL(GetWFolname(work) + @"\WssbHole.stl", out wsbHole, out WSHole, false);
            }

            float xc = 0f, yc = 0f, zMiddle = 0f;
            byte outMode = 0;
            var hole = new MeldeRix.Polyline3dd();
            for (var j = 1; j <= work.NumPathElements(1); j++)
            {
                work.SendPathPoint(1, j, ref xc, ref yc, ref zMiddle, ref outMode);

                if (outMode == 11)
                {
                    World3D.Instance.TransformPoint(ref xc, ref yc, ref zMiddle, ref transMatrix, transMatrix[0, 3], transMatrix[1, 3], transMatrix[2, 3]);
                    hole.AddPoint(new Point3d<double>(xc, yc, z / 2));
                }
            }

            if (wsbHole != null)
            {
                tdFeUtils.ToMesh(wsbHole);
            }

            // Each mesh in turn has the open-area mesh subtracted, with five grid steps as the
            // point spacing on cut boundaries.
            for (int i = 0; i < nroco; ++i)
            {
                var tMesh = new MeshToolkit.MeshHandle();
                tMesh.AddMesh(MeldeRix.MeshHelper.Convert(blankMeshes[i])); // add blank

                var boolOp = MeshToolkit.Operations.BooleanOperation(
                    tMesh, // add blank
                    MW_DataGen.GetGS_MW() * 5, //point distance on a mesh boundary
                    null, // no second mesh to add
                    cBlankFull, // removed mesh
                    null); // subtract hole from blank?

				// Convert back to MW for compability with older functions like simulator
				var blankOpMerged = new MeldeRix.ColoredMeshf(MeldeRix.MeshHelper.Convert(boolOp.ExtractMWMesh()));

                // Slot 0 becomes CutBlank.stl in the Edit folder and slot i becomes BlankS{i}.stl,
                // matching the numbering used when the layers were read.
                if (i == 0)
                {
                    MW_DataGen.WriteSTL(ApplicationInfo.UserDataPath + "\\Edit\\CutBlank.stl", blankOpMerged);
                }
                else if (nroco > 1)
                {
                    MW_DataGen.WriteSTL(ApplicationInfo.UserDataPath + @"\Edit\BlankS" + i + ".stl", blankOpMerged);
                }
            }

            // For layered blanks, GenerateBlank then runs on the Edit folder with CutBlank.stl as
            // its file name.
            if (nroco > 1)
            {
                Material.GenerateBlank(ApplicationInfo.UserDataPath + @"\Edit", shape.MaterialID, shape.BlankID, shape.Diameter, shape.BlankHeight, shape.Color, null, shape.Layers, "CutBlank.stl");
            }

            // The old blank element is removed first. Layered blanks then get one element per
            // layer, BlankS1 to BlankS{n}; all others get the single CutBlank.stl.
            World3D.Instance.Remove3D(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, World3D.Instance.Typ3D.Blank, 0, 0);
            // nroco - 1 undoes the earlier increment, so the loop runs once per layer.
            for (int i = 0; i < (nroco > 1 ? nroco - 1 : nroco); ++i)
            {
                if (nroco > 1)
                {
                    World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, ApplicationInfo.UserDataPath + @"\Edit\BlankS" + (i + 1) + ".stl",
                        World3D.Instance.Typ3D.Blank, blank.GetShape(0), 0, (short)(i + 1), 0, null, false);
                }
                else
                {
                    World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, ApplicationInfo.UserDataPath + @"\Edit\CutBlank.stl",
                        World3D.Instance.Typ3D.Blank, blank.GetShape(0), 0, 0, 0, null, false);
                }
            }

            // The extremes used for the two lines are stored on the work; UpdateBlank clears these
            // same four parameters when it resets an open area.
            work.SetParameter(ParameterAddresses.WorkConstants.MinCClampPointX, minPoint.X, true);
            work.SetParameter(ParameterAddresses.WorkConstants.MinCClampPointY, minPoint.Y, true);
            work.SetParameter(ParameterAddresses.WorkConstants.MaxCClampPointX, maxPoint.X, true);
            work.SetParameter(ParameterAddresses.WorkConstants.MaxCClampPointY, maxPoint.Y, true);

            // The open-area mesh is added as a workspace element under the work's Nest_Windex.
            World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, ApplicationInfo.UserDataPath + @"\Edit\OpenAreaMesh.stl",
                World3D.Instance.Typ3D.WorkSpace, blank.GetShape(0),
                Convert.ToInt16(work.GetParameter(ParameterAddresses.WorkConstants.Nest_Windex)), 0, 1, null,false);
        }

        public static void UpdateWorkSpaceCurve(ref Polyline2df curve, Work W)
        {
            // Rebuilds curve from every point of path 2, where VisualizeOpenArea keeps only the
            // mode-2 points. The points are moved into blank coordinates with SendTransMatrix's
            // default arguments, and the caller's previous curve is replaced, not appended to.
            float za = 0f;
            byte de = 0;
            float xa = 0f;
            float ya = 0f;
            var transMatrix = new float[4, 4];
            W.SendTransMatrix(ref transMatrix);
            var customMatrix = new float[16];
            var matrixIndex = 0;
            // Row-by-row flattening, as in VisualizeOpenArea.
            for (byte i = 0; i < 4; i++)
            {
                for (byte j = 0; j < 4; j++)
                {
                    customMatrix[matrixIndex++] = transMatrix[i, j];
                }
            }

            var tMCustom2 = new MeldeRix.TransformationMatrixManaged(customMatrix);
            curve = new Polyline2df();

            for (var i = 0; i < W.NumPathElements(2); i++)
            {
                W.SendPathPoint(2, i + 1, ref xa, ref ya, ref za, ref de);

                var p = new Vectorf(xa, ya, za);
                p = p.TransformedPoint(tMCustom2);

                curve.AddPoint(new Point2d<float>(p.X, p.Y));
            }
        }

        /// <summary>
        /// Builds the allowed positioning area as a closed band: an inner arc of radius 30 between
        /// 20° and 160°, a line outward from each arc end at 125° and 55° to the radius-49 circle,
        /// and the outer arc between them. The curve is stored in allowedPositioningAreaCurve and
        /// is used at half the blank height to split the blank mesh, whose second part is written
        /// out. A missing blank file returns and keeps the previous curve.
        /// </summary>
        public static void GenerateAllowedAreaMesh(string blankFileName)
        {
            if (!System.IO.File.Exists(blankFileName))
            {
                return;
            }

            var alpha = (float)Math.Tan(160 * 3.14159265359 / 180.0); // drehachse bearbeitet
            var beta = (float)Math.Tan(20 * 3.14159265359 / 180.0);

            var pB = new Point2d<float>();
            var pD = new Point2d<float>();
            var pN = new Point2d<float>();
            var pM = new Point2d<float>();

            // The arc ends lie on radius 30: −sqrt(900/(1+tan²160°)) gives pB ≈ (−28.19, 10.26),
            // and pD ≈ (28.19, 10.26) by the same formula, both above the X axis.
            pB.X = (float)-Math.Sqrt(30 * 30 / (1.0 + alpha * alpha));
            pB.Y = (float)(alpha * pB.X);
            pD.X = (float)Math.Sqrt(30 * 30 / (1.0 + beta * beta));
            pD.Y = (float)(beta * pD.X);

            var alpha2 = (float)Math.Tan(125 * 3.14159265359 / 180.0);
            var beta2 = (float)Math.Tan(55 * 3.14159265359 / 180.0);

            // These are the intercepts of the line through pB with slope tan125° and the line
            // through pD with slope tan55°.
            var b1 = pB.Y - alpha2 * pB.X;
            var b2 = pD.Y - beta2 * pD.X;

            // Same circle-line root choice as in VisualizeOpenArea, now with radius 49: the + root
            // unless its Y is negative.
            pN.X = (float)((-2.0 * alpha2 * b1 + Math.Sqrt(Math.Pow(2.0 * alpha2 * b1, 2.0) -
              4.0 * (1.0 + Math.Pow(alpha2, 2.0)) * (Math.Pow(b1, 2.0) - 49.0 * 49.0))) / (2.0 * (1.0 + Math.Pow(alpha2, 2.0))));
            pN.Y = alpha2 * pN.X + b1;

            if (pN.Y < 0)
            {
                pN.X = (float)((-2.0 * alpha2 * b1 - Math.Sqrt(Math.Pow(2.0 * alpha2 * b1, 2.0) -
                  4.0 * (1.0 + Math.Pow(alpha2, 2.0)) * (Math.Pow(b1, 2.0) - 49.0 * 49.0))) / (2.0 * (1.0 + Math.Pow(alpha2, 2.0))));
                pN.Y = alpha2 * pN.X + b1;
            }

            pM.X = (float)((-2.0 * beta2 * b2 + Math.Sqrt(Math.Pow(2.0 * beta2 * b2, 2.0) - 4.0 * (1.0 + Math.Pow(beta2, 2.0)) * (Math.Pow(b2, 2.0) - 49.0 * 49.0))) / (2.0 * (1.0 + Math.Pow(beta2, 2.0))));
            pM.Y = beta2 * pM.X + b2;

            if (pM.Y < 0)
            {
                pM.X = (float)((-2.0 * beta2 * b2 - Math.Sqrt(Math.Pow(2.0 * beta2 * b2, 2.0) - 4.0 * (1.0 + Math.Pow(beta2, 2.0)) * (Math.Pow(b2, 2.0) - 49.0 * 49.0))) / (2.0 * (1.0 + Math.Pow(beta2, 2.0))));
                pM.Y = beta2 * pM.X + b2;
            }

            allowedPositioningAreaCurve = new Polyline2df();

            // After sorting, the inner arc runs counterclockwise from 20° to 160°.
            var ang1 = Math.Atan2(pB.Y, pB.X);
            var ang2 = Math.Atan2(pD.Y, pD.X);

            if (ang2 < ang1)
            {
                var tmpAng = ang1;
                ang1 = ang2;
                ang2 = tmpAng;
            }

            var es = MW_DataGen.GetMW_GS();
            // Here the grid step is used directly as the angle increment in radians, so the count
            // is span / es. For example, a 2.443 rad span with es 0.5 gives 4 points.
            var n = (int)(Math.Abs(ang2 - ang1) / es);
            for (var i = 0; i < n; i++)
            {
                var angle = ang1 + i * es;
                var xp = (float)(30 * Math.Cos(angle));
                var yp = (float)(30 * Math.Sin(angle));
                allowedPositioningAreaCurve.AddPoint(new Point2d<float>(xp, yp));
            }

            var delta = MW_DataGen.GetMW_GS();
            var xmin = pN.X;
            var x2 = pB.X;

            // The left line is walked from pB outward toward pN with decreasing X, and pN itself
            // is left out.
            var n2 = (int)((x2 - xmin) / delta);
            for (var i = 0; i < n2; i++)
            {
                var x = x2 - i * delta;
                var y1 = alpha2 * x + b1;
                allowedPositioningAreaCurve.AddPoint(new Point2d<float>(x, y1));
            }

            ang1 = Math.Atan2(pN.Y, pN.X);
            ang2 = Math.Atan2(pM.Y, pM.X);
            if (ang2 < ang1)
            {
                var angTmp3 = ang1;
                ang1 = ang2;
                ang2 = angTmp3;
            }

            es = MW_DataGen.GetMW_GS();
            n = (int)(Math.Abs(ang2 - ang1) / es);
            for (var i = 0; i < n; i++)
            {
                // The outer arc is walked from the larger angle down, that is clockwise from the
                // pN side to the pM side.
                var angle = ang2 - i * es;
                var xp = (float)(49 * Math.Cos(angle));
                var yp = (float)(49 * Math.Sin(angle));
                allowedPositioningAreaCurve.AddPoint(new Point2d<float>(xp, yp));
            }

            xmin = pD.X;
            var x1 = pM.X;

            // The right line closes the band, walking from pM back toward pD with decreasing X.
            n = (int)((x1 - xmin) / delta);
            for (var i = 0; i < n; i++)
            {
                var x = x1 - i * delta;
                var y4 = beta2 * x + b2;
                allowedPositioningAreaCurve.AddPoint(new Point2d<float>(x, y4));
            }

            var polyPoints = allowedPositioningAreaCurve.GetPoints();
            // Appending the first point closes the stored 2D curve.
            allowedPositioningAreaCurve.AddPoint(polyPoints[0].X, polyPoints[0].Y); // close polyline
            polyPoints = allowedPositioningAreaCurve.GetPoints();

            var height = GetHeight();

            var point3DArray = new Polyline3dd();

            for (var i = 0; i < polyPoints.Count; i++)
            {
                // Each point is lifted to half the blank height, the Z at which the blank mesh is
                // split.
                point3DArray.AddPoint(new Point3d<double>(polyPoints[i].X, polyPoints[i].Y, height / 2));
            }

            var arrayPoints = point3DArray.Points;
            point3DArray.AddPoint(arrayPoints.ElementAt(0));

            var outMesh1 = new MeldeRix.Meshd();
            var outMesh2 = new MeldeRix.Meshd(); // only mesh 2 is used here

            tdFe[] fields;
            MeldeRix.ColoredMeshf blankMesh;
            MW_DataGen.ReadSTL(blankFileName, out fields, out blankMesh, false);
            MeldeRix.MeshFunctions.SplitMeshWithCurve(MeldeRix.MeshHelper.Convert(blankMesh), point3DArray, ref outMesh1, ref outMesh2);

            // AllowedAreaMesh.stl in the user meshes folder is overwritten on every call that gets
            // this far.
            MW_DataGen.WriteSTL(
                ApplicationInfo.UserDataPath + @"\meshes\AllowedAreaMesh.stl",
                MeldeRix.MeshHelper.Convert(outMesh2));
        }

        /// <summary>
        /// Intersects lines p1-p2 and p3-p4 in parametric form, with t1 along the first line and t2
        /// along the second, and reports whether the infinite lines and the bounded segments meet.
        /// Example: (0,0)-(2,2) against (0,2)-(2,0) gives denominator 8, t1 = t2 = 0.5 and
        /// intersection (1,1), with both flags true.
        /// </summary>
        public static void FindIntersection(Point2d<float> p1, Point2d<float> p2, Point2d<float> p3, Point2d<float> p4,
                                                   out bool lines_intersect, out bool segments_intersect, out Point2d<float> intersection)
        {
            // Get the segments' parameters.
            float dx12 = p2.X - p1.X;
            float dy12 = p2.Y - p1.Y;
            float dx34 = p4.X - p3.X;
            float dy34 = p4.Y - p3.Y;

            // Solve for t1 and t2
            var denominator = dy12 * dx34 - dx12 * dy34;

            var t1 = ((p1.X - p3.X) * dy34 + (p3.Y - p1.Y) * dx34)
                / denominator;

            // A zero denominator with a nonzero numerator gives infinity, which is reported as no
            // intersection with NaN coordinates.
            if (float.IsInfinity(t1))
            {
                // The lines are parallel (or close enough to it).
                lines_intersect = false;
                segments_intersect = false;
                intersection = new Point2d<float>(float.NaN, float.NaN);
                return;
            }

            lines_intersect = true;

            // The intersection point is built from t1 alone, so it lies on the first line even
            // when the segments do not touch.
            var t2 = ((p3.X - p1.X) * dy12 + (p1.Y - p3.Y) * dx12)
                / -denominator;

            // Find the point of intersection.
            intersection = new Point2d<float>(p1.X + dx12 * t1, p1.Y + dy12 * t1);

            // The segments intersect if t1 and t2 are between 0 and 1.
            segments_intersect = ((t1 >= 0) && (t1 <= 1) && (t2 >= 0) && (t2 <= 1));

            // Find the closest points on the segments.
            if (t1 < 0)
            {
                t1 = 0;
            }
            else if (t1 > 1)
            {
                t1 = 1;
            }

            if (t2 < 0)
            {
                t2 = 0;
            }
            else if (t2 > 1)
            {
                t2 = 1;
            }
        }

        /// <summary>
        /// Gets the closest point of the selected work to the point defined by X and Y.
        /// </summary>
        /// <param name="X">-Coordinates</param>
        /// <param name="Y">-Coordinates</param>
        /// <returns>the index of the closest point</returns>
        public static int GetClosestPointOnWorkSpace(float X, float Y)
        {
            // Uses the work selected in Mousecontrol, not a parameter.
            Work W = GlobalV.Mp.SendWork(Mousecontrol.Instance.SelWork);
            // Slot 0 stays empty so that path indexes, which start at 1, can be stored at their
            // own position.
            var workspaceCP = new PathSets[W.NumPathElements(2) + 1];

            float za = 0f;
            byte de = 0;
            float xa = 0f;
            float ya = 0f;

            for (int j = 1; j <= W.NumPathElements(2); j++)
            {
                W.SendPathPoint(2, j, ref xa, ref ya, ref za, ref de);
                workspaceCP[j].Xm = xa;
                workspaceCP[j].Ym = ya;
            }

            var shape = blank.GetShape(0);

            World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 0, shape.MaterialID);

            var transMatrix = new float[4, 4];
            W.SendTransMatrix(ref transMatrix, 0, 0, false);
            var customMatrix = new float[16];
            var matrixIndex = 0;

            for (byte row = 0; row < 4; row++)
            {
                for (byte column = 0; column < 4; column++)
                {
                    customMatrix[matrixIndex++] = transMatrix[row, column];
                }
            }

            var tMCustom = new MeldeRix.TransformationMatrixManaged(customMatrix);

            World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 1, shape.MaterialID);

            // The search starts at int.MaxValue as a float, and the strict < keeps the first of
            // several equally close points.
            var dpmin = (float)int.MaxValue;
            int indexOp = -1;
            for (var i = 1; i < workspaceCP.Length; i++)
            {
                var p = new Vectorf(workspaceCP[i].Xm, workspaceCP[i].Ym, workspaceCP[i].Zmiddle);
                p = p.TransformedPoint(tMCustom);
                workspaceCP[i].Xm = p.X;
                workspaceCP[i].Ym = p.Y;
                workspaceCP[i].Zmiddle = p.Z;

                // X and Y are compared with the path points after they are moved into blank
                // coordinates; Z plays no part in the distance.
                var dp = (float)Math.Sqrt((workspaceCP[i].Xm - X) * (workspaceCP[i].Xm - X) + (workspaceCP[i].Ym - Y) * (workspaceCP[i].Ym - Y));
                if (dp < dpmin)
                {
                    dpmin = dp;
                    // i − 1 converts back to a 0-based index, so a nearest point at path position
                    // 3 returns 2, and an empty path returns −1.
                    indexOp = i - 1;
                }
            }

            return indexOp;
        }

        /// <summary>
        /// Picks the first free folder W001..W1000 under the blank folder. In Z4 CAM mode it always
        /// takes W001. An existing folder is emptied, never reused with content. Creation uses
        /// folderName when given, else the blank folder.
        /// </summary>
        public static string GetFreeFoldername(string folderName = null)
        {
            if (folderName == null) folderName = blank.FolderName;
            string foldername = null;
            // Example: with W001 and W002 present and W003 absent, W003 is created and returned.
            // If all 1000 exist, the loop ends on the last name and that folder is emptied.
            for (var i = 1; i <= 1000; i++)
            {
                foldername = "W" + Format.fctAddZeros(i.ToString(), 3);
                if (!Directory.Exists(folderName + foldername) || GlobalV.IsZ4CAM == 1)
                {
                    break;
                }
            }

            if (!Directory.Exists(folderName + foldername))
            {
                Directory.CreateDirectory(folderName + foldername);
            }
            else
            {
                Transfer.ClearFolder(folderName + foldername);
            }

            return foldername;
        }

        public static void RemoveFromVisualizer(int workIndex)
        {
            var simulator = Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator;
            // Removes the work's 3D element by its index, with type 0.
            World3D.Instance.Remove3D(simulator, 0, (short)workIndex);
        }

        //Re-switches a work's calculation status
        //WNr: workindex
        //Status: new Calculation status:

        //1 : calculate reference point         
        //0 : do not take reference point into account (do not calculate)    
        public static void ReSwitchWork(short WNr, short NewStat, int SetGrafic = 1)
        {
            // Nest_MMill is written first. The work's grow data and scene transform are refreshed
            // only when SetGrafic is 1.
            float[,] trFM = null;
            Work W = GlobalV.Mp.SendWork(WNr);
            var mmill = (byte)NewStat;
            W.SetParameter(ParameterAddresses.WorkConstants.Nest_MMill, mmill, true);

            if (SetGrafic == 1)
            {
                GlobalV.Mp.FillFGrow(WNr);
                W.SendTransMatrix(ref trFM, 0, 0, false);
                World3D.Instance.TransformWork(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, ref W, trFM, 0, 1, 1);

                // param is shared by both sends; index 1 is switched to true only for mode 1.
                var param = new object[] { WNr, false };

                // In mode 3 the C-clamp editor is updated with false only if MinCClampPointX holds
                // a parseable float. Mode 1 sends true. Mode 3 without that value, and any other
                // mode, send nothing.
                if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out float xvalue) && mmill == 3)
                {
                    // enter C Clamp
                    Minidiator.Send("CClampEditCallUpdateBlank", param);
                }
                else if (mmill == 1)
                {
                    param[1] = true;
                    Minidiator.Send("CClampEditCallUpdateBlank", param);
                }
            }
        }

        /// <summary>
        /// Refreshes the UIS.
        /// </summary>
        /// <param name="Wi">The wi.</param>
        public static void RefreshUCW(short Wi)
        {
            object[] paras = null;
            GlobalV.Mp.SendWork(Wi).SendParameters(ref paras);

            // MainDefineWork receives a 0-based index, one less than the 1-based Wi used with
            // SendWork.
            var wParas = new object[] { Wi - 1, paras };
            Minidiator.Send("MainDefineWork", wParas);
        }

        public static void SaveSzenario(string directory)
        {
            // Copies every top-level file of the blank folder into directory, overwriting existing
            // copies, except names that start with "blank" or "tf" in any letter case. Subfolders
            // are not copied.
            var dirsInBlankDir = Directory.GetDirectories(blank.FolderName.Substring(0,
                                      blank.FolderName.Length - 1)).ToList();
            var filesInBlankDir = Directory.GetFiles(blank.FolderName.Substring(0,
                                      blank.FolderName.Length - 1), "*.*").Select(path => path.Substring(path.LastIndexOf('\\') + 1)).ToList();

            for (short i = 0; i <= filesInBlankDir.Count - 1; i++)
            {
                // The names are already reduced to file names, so LastIndexOf finds no backslash
                // and the whole name is lowercased.
                var lowerText = filesInBlankDir[i].Substring(filesInBlankDir[i].LastIndexOf("\\") + 1).ToLower();
                if (!lowerText.StartsWith("blank") && !lowerText.StartsWith("tf"))
                {
                    File.Copy(blank.FolderName + filesInBlankDir[i], directory + "\\" + filesInBlankDir[i], true);
                }
            }
        }

        /// <summary>
        /// Automatics the positioning.
        /// </summary>
        /// <param name="selectedSequence">The selected sequence.</param>
        /// <returns>State of successfully executing auto positioning</returns>
        public static bool AutomaticPositioning(string selectedSequence)
        {
            // Runs NestingModule.exe on the blank folder and, on success, reloads the positions
            // through UpdateBlank. The loading flag set here is cleared in finally, so it is reset
            // on every exit, including the early false return and exceptions.
            try
            {
                Minidiator.Send("SetIsWindowLoading", true);

                // Strategy type and material shape are looked up once and reused both for the gate
                // below and for the command options.
                ParameterAddresses.CAMStrategyType activeMaterialCamStrategyType =
                Material.GetStrategieTyp(Material.GetMaterialIndex(GetMaterialID()));
                ParameterAddresses.CAMMaterialShape activeMaterialShape = Material.GetMaterialShape(GetMaterialID());
                // Blocks, prefab, IOP, Caldefen discs and these material ids are never auto-nested.
                if (activeMaterialShape == ParameterAddresses.CAMMaterialShape.Block ||
                    activeMaterialCamStrategyType == ParameterAddresses.CAMStrategyType.Prefab ||
                    Material.MaterialIsIOP() == 1 || Caldefen.IsCaldefenDisk(GetMaterialID()) == 1
                    || GetMaterialID() == 202 || GetMaterialID() == 204
                    || (GetMaterialID() >= 338 && GetMaterialID() <= 341)
                   )
                {
                    return false;
                }

                var projectDir = GetFolderName();
                // The trailing backslash is dropped so the quoted argument does not end in \",
                // which Windows command-line parsing reads as an escaped quote.
                if (projectDir[projectDir.Length - 1] == '\\')
                    projectDir = projectDir.Substring(0, projectDir.Length - 1);
                string command = "--projectDir \"" + projectDir + "\"";
                // The blank id must be numeric; a non-numeric id throws FormatException, which is
                // caught below and turned into false.
                int blankId = Convert.ToInt32(GetBlankID());
                EngineSets.GetEngineTyp();
                // Localized sequence labels are mapped to fixed English keywords; an unmatched
                // label passes through and is lowercased when added.
                if (selectedSequence == Tx.T("Sequence.Left"))
                    selectedSequence = "left";
                else if (selectedSequence == Tx.T("Sequence.Top"))
                    selectedSequence = "top";
                else if (selectedSequence == Tx.T("Sequence.Spiral"))
                    selectedSequence = "spiral";
                else if (selectedSequence == Tx.T("Sequence.Right"))
                    selectedSequence = "right";
                else if (selectedSequence == Tx.T("Sequence.Bottom"))
                    selectedSequence = "bottom";


                // Only disc materials get a nesting strategy and --cubicalNesting 0.
                if (activeMaterialShape == ParameterAddresses.CAMMaterialShape.Disc)
                {
                    command += " --nestingStrategy " + selectedSequence.ToLower();
                    command += " --cubicalNesting 0";
                }

                bool hasMillMode = false;
                bool hasImplant = false;
                bool hasDoubleParas = false;
                var listReferencePoints = new List<int>();
                // Works are visited 1-based. Any locked work rules out --concaveFirst, and any
                // work with implant indication type 12 rules out --offsetForBlank.
                for (short i = 1; i <= GlobalV.Mp.CountWorks(); i++)
                {
                    Work w = GlobalV.Mp.SendWork(i);
                    if (w.IsLocked)
                    {
                        hasMillMode = true;
                    }

                    if (!listReferencePoints.Contains(Convert.ToInt32(w.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint))))
                    {
                        listReferencePoints.Add(Convert.ToInt32(w.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint)));
                    }
                    else
                    {
                        hasDoubleParas = true;
                    }

                    if (Convert.ToInt32(w.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 12)
                    {
                        hasImplant = true;
                    }
                }

                if (!hasMillMode && activeMaterialShape == ParameterAddresses.CAMMaterialShape.Disc && DeadAreas.GetDeadAreaCount() == 0)
                {
                    command += " --concaveFirst 1";
                }

                if (activeMaterialShape == ParameterAddresses.CAMMaterialShape.Block)
                {
                    command += " --cubicalNesting 1";
                    command += " --cubicalNestingSingle " + (hasDoubleParas ? 0 :
                        activeMaterialCamStrategyType == ParameterAddresses.CAMStrategyType.BlockGrinding ? 1 : 0);
                }

                var overlap = Material.GetMSP(Material.GetMaterialIndex(GetMaterialID()), ParameterAddresses.HK.Set.MS.WorkspaceOverlap);
                // The invariant culture keeps '.' as the decimal separator on the command line
                // whatever the user's locale, giving for example --offset 0.1.
                command += " --offset " + overlap.ToString(CultureInfo.InvariantCulture);
                if (!hasImplant && blankId < 10)
                {
                    command += " --offsetForBlank 0.2";
                }

                // ShellWait's result is negated, so a false return from it counts as success and
                // triggers UpdateBlank. A typical command is --projectDir "<folder>"
                // --nestingStrategy spiral --cubicalNesting 0 --concaveFirst 1 --offset 0.1
                // --offsetForBlank 0.2.
                bool result = !MW_Shell.ShellWait(
                    ApplicationInfo.GetDentalCAMPath() + @"\ANP\NestingModule.exe",
                    command,
                    ApplicationInfo.GetDentalCAMPath() + @"\ANP", false, false, false, "", "", "", true);
                if (result)
                    UpdateBlank();
                return result;
            }
            catch (Exception e)
            {
                // Exceptions go to ShowException rather than TraceException as elsewhere in this
                // class, and the method reports false.
                ExceptionHandler.ShowException(e);
                return false;
            }
            finally
            {
                Minidiator.Send("SetIsWindowLoading", false);
            }
        }

        public static void UpdateBlank()
        {
            // BD.json is read into a separate Blank only for its work count and per-work values.
            // The current blank object stays in place and is updated from it.
            Blank savedBlank = JsonConvert.DeserializeObject<Blank>(IOStreamHelper.ReadAllText(blank.FolderName + "BD.json"));
            // With no works in the file, only RefreshCollisionControl runs.
            if (savedBlank.NumberOfWorks > 0)
            {
                // If any unlocked work has an open area and CutBlank.stl exists, the cut is
                // undone: the file is deleted and the uncut blank is loaded into the scene again,
                // per layer when layered.
                if (GlobalV.Mp.GetWorkList().Any(W => W.HasOpenArea() && !W.IsLocked) &&
                    System.IO.File.Exists(GetFolderName() + "\\CutBlank.stl"))
                {
                    System.IO.File.Delete(GetFolderName() + @"\CutBlank.stl");
                    World3D.Instance.Remove3D(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator,
                        World3D.Instance.Typ3D.Blank);
                    // Zero layers counts as one. Only more than one layer regenerates the BlankS
                    // files through GenerateBlank and adds one element per layer.
                    var nroifo = GetMLlagen();
                    if (nroifo == 0)
                        nroifo = 1;
                    if (nroifo > 1)
                    {
                        var blnk = GetBlank().GetShape(0);
                        Material.GenerateBlank(GetFolderName(),
                            blnk.MaterialID, blnk.BlankID, blnk.Diameter,
                            blnk.BlankHeight, blnk.Color, null, blnk.Layers, "Blank.stl");
                        for (var i = 0; i < nroifo; i++)
                        {
                            World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator,
                                GetFolderName() + @"\BlankS" + (i + 1) + ".stl", World3D.Instance.Typ3D.Blank,
                                blank.GetShape(0), 0, (short)(i + 1), 0, null, false);
                        }
                    }
                    else
                    {
                        World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator,
                            GetFolderName() + "Blank.stl", World3D.Instance.Typ3D.Blank,
                            blank.GetShape(0), 0, 0, 0, null, false);
                    }

                    World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 1, GetMaterialID());
                }
                // The blank's work list is emptied and rebuilt below from unlocked works only; the
                // collision grid is redefined for the emptied blank first.
                GetBlank().NumberOfWorks = 0;
                GetBlank().ActualWorks = new List<Work>();
                World3D.Instance.collisionGrid.DefineColGrid(GetBlank());
                // File entries and GlobalV.Mp works are matched by position, so entry i belongs to
                // work i + 1.
                for (short i = 0; i < savedBlank.NumberOfWorks; i++)
                {
                    Work w = GlobalV.Mp.SendWork((short)(i + 1));
                    if (!w.IsLocked)
                    {
                        // The file holds each value multiplied by 1000, and dividing restores it;
                        // for example, 12500 becomes 12.5 for Nest_TranslationX.
                        w.SetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX,
                            Convert.ToDouble(savedBlank.Works[i][nameof(ParameterAddresses.WorkConstants.Nest_TranslationX)]) / 1000, true);
                        w.SetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY,
                            Convert.ToDouble(savedBlank.Works[i][nameof(ParameterAddresses.WorkConstants.Nest_TranslationY)]) / 1000, true);
                        w.SetParameter(ParameterAddresses.WorkConstants.Nest_TranslationZ,
                            Convert.ToDouble(savedBlank.Works[i][nameof(ParameterAddresses.WorkConstants.Nest_TranslationZ)]) / 1000, true);
                        w.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationX,
                            Convert.ToDouble(savedBlank.Works[i][nameof(ParameterAddresses.WorkConstants.Nest_RotationX)]) / 1000, true);
                        w.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationY,
                            Convert.ToDouble(savedBlank.Works[i][nameof(ParameterAddresses.WorkConstants.Nest_RotationY)]) / 1000, true);
                        w.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ,
                            Convert.ToDouble(savedBlank.Works[i][nameof(ParameterAddresses.WorkConstants.Nest_RotationZ)]) / 1000, true);
                        float[,] trFM = null;
                        // The new transform is pushed to the scene before the work is added to
                        // ActualWorks, so each re-added work appears at its nested position.
                        w.SendTransMatrix(ref trFM, 0, 0, false);
                        World3D.Instance.TransformWork(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, ref w, trFM, 0, 1, 1);
                        GetBlank().ActualWorks.Add(w);
                        GetBlank().NumberOfWorks += 1;
                    }
                    if (w.HasOpenArea())
                    {
                        // Locked works keep their open area and are handed to the C-clamp editor.
                        // Unlocked ones lose it: the collision-check mesh and OpenArea.pth are
                        // deleted, the path and the four clamp points are cleared, collision
                        // points are refreshed and the work is reloaded into the blank.
                        if (w.IsLocked)
                        {
                            Minidiator.Send("CClampEditFromAutoNesting", w);
                            World3D.Instance.BlankShift(Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, 1, GetMaterialID());
                        }
                        else
                        {
                            string wf = GetWFolname(w).ToString();
                            if (System.IO.File.Exists(wf + "blank_collcheck_closed.stl"))
                            {
                                System.IO.File.Delete(wf + "blank_collcheck_closed.stl");
                            }

                            if (System.IO.File.Exists(wf + "OpenArea.pth"))
                            {
                                System.IO.File.Delete(wf + "OpenArea.pth");
                            }

                            w.ResetOpenArea();
                            w.SetParameter(ParameterAddresses.WorkConstants.MinCClampPointX, null, true);
                            w.SetParameter(ParameterAddresses.WorkConstants.MaxCClampPointX, null, true);
                            w.SetParameter(ParameterAddresses.WorkConstants.MinCClampPointY, null, true);
                            w.SetParameter(ParameterAddresses.WorkConstants.MaxCClampPointY, null, true);
                            World3D.Instance.collisionGrid.RefreshWorkColPoints(ref w, null, null);
                            World3D.Instance.LoadWorkInBlank(w, Minidiator.Send("MainGetMainSimulator") as MeldeRix.CNCSim.Simulator, GetBlank(), 0, "", 0, 0, 0, 0, 0, 0, 0, false, true);
                        }
                    }
                }
                // Dead areas are numbered from 1, and each one's collisions are recomputed against
                // the updated blank.
                for (short i = 1; i <= DeadAreas.GetDeadAreaCount(); i++)
                {
                    World3D.Instance.collisionGrid.RefreshDeadAreaCollisions(i, blank);
                }
            }
            // Runs whether or not any works were read from the file.
            GetBlank().RefreshCollisionControl();
        }
    }
}
