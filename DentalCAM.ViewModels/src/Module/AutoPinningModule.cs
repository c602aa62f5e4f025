/*
 * Places milling pins (bars) on nested works automatically by handing the geometry to an external
 * pinning executable and applying the pin transforms it returns. ReadIndications must fill the
 * per-indication pin-count rules first, because CreateConfigFile reaches GetNumberOfPins through
 * GetWorks. TriggerAutoPinning saves the mouse action and the default bar type, then on a worker
 * task prepares the bar visualizer, writes config.json, runs PinningModule.exe, reads output.json
 * and sets bars work by work before restoring both saved values. UI-bound calls are marshalled
 * through the WPF dispatcher, while waits and the external process run on the worker thread.
 */
using DentalCAM.Utils;
using MeldeRix;
using MeldeRix.CNCSimVisualization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Unclassified.TxLib;
using static DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels.Module
{
    public static class AutoPinningModule
    {
        /// <summary>
        /// Values mirror the work's Imp_IndicationType parameter, and the names are written as
        /// indication text into config.json; because 15 is absent, GetNumberOfPins shifts values
        /// above 15 down by one to index the rule list.
        /// </summary>
        public enum Indications
        {
            LessDetailed = 0,
            FullyAnatomical = 1,
            InlayOnlay = 2,
            Abutment = 3,
            PrimaryTelescopeCrown = 4,
            ModelBase = 5,
            PartialFrame = 6,
            BiteSplint = 7,
            ModelDie = 8,
            ImplantBar = 9,
            Veneer = 10,
            SurgicalGuide = 11,
            FullDenture = 12,
            SecondaryTelescopeCrown = 13,
            ImplantBarWithGingivalPart = 14,
            ProtrusionSplint = 16
        }

        /// <summary>
        /// One entry of pinning.json, holding the pin-count rules of one indication for each
        /// machining strategy family.
        /// </summary>
        private class Indication
        {
            public string indication;
            public Strategies strategies;
        }

        private class Strategies
        {
            public StrategyEntry disc;
            public StrategyEntry blockGrinding;
            public StrategyEntry blockMilling;
        }

        /// <summary>
        /// single is a plain pin count; multiple is a formula in the form "offset + factor" (one
        /// space on each side of the plus) that GetNumberOfPins scales by the number of items;
        /// sinterbarFactor scales the result when a sinter bar is on.
        /// </summary>
        private class StrategyEntry
        {
            public string single;
            public string multiple;
            public float sinterbarFactor;
        }

        /// <summary>
        /// Indexed by position, not by name, so the JSON array order must follow the enum values
        /// with 15 skipped.
        /// </summary>
        private static List<Indication> availableIndications = new List<Indication>();

        /// <summary>
        /// Appends without clearing, so a second call adds a duplicate set after the first; lookups
        /// by position still reach the first set.
        /// </summary>
        public static void ReadIndications()
        {
            foreach (var indication in JsonConvert.DeserializeObject<List<Indication>>(IOStreamHelper.ReadAllText(ApplicationInfo.GetDentalCAMPath() + "\\pinning.json")))
            {
                availableIndications.Add(indication);
            }
        }

        public static async Task TriggerAutoPinning(short workIndex = -1, bool isCToolCall = false, bool wait = false)
        {
            // Both values are captured before anything changes, so every exit path can put them
            // back.
            var previousMouseAction = Mousecontrol.Instance.MouseAction;
            int previousBarTypeIndex = GlobalV.S[HK.Set.Bar.DefaultType].GetIntVal();
            // Forces default bar type 0 while pins are created; the previous index is restored on
            // success and on failure.
            GlobalV.S[HK.Set.Bar.DefaultType].SetValue(0, 0);
            try
            {
                var a = new Action(() =>
                {
                    try
                    {
                        ManualResetEventSlim waitHandle = null;
                        // The visualizer is prepared on the UI thread, but the returned handle is
                        // waited on here on the worker thread, so the dispatcher stays free while
                        // the handle is pending.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Mediator.Instance.Send("SetIsWindowLoading", true);
                            waitHandle = STLEditViewModel.Instance.PrepareBarVisualizerForAutoBar();
                        });
                        waitHandle.Wait();
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.SetBar);
                        });
                        // Config must be written before RunAutoPinning starts the executable that
                        // reads it.
                        CreateConfigFile();
                        RunAutoPinning(isCToolCall, previousMouseAction, previousBarTypeIndex);
                    }
                    catch (Exception e)
                    {
                        ExceptionHandler.TraceException(e);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Mousecontrol.Instance.SetMouseAction(previousMouseAction);
                            GlobalV.S[HK.Set.Bar.DefaultType].SetValue(previousBarTypeIndex, 0);
                        });
                    }
                    finally
                    {
                        // Clears the loading indicator whether the run succeeded or threw.
                        Minidiator.Send("SetIsWindowLoading", false);
                    }
                });
                // With wait set, the caller's task completes only after the whole run; otherwise
                // the run is started and the method returns at once.
                if (wait)
                {
                    await Task.Run(a);
                    return;
                }
                var _ = Task.Run(a);
            }
            catch (Exception e)
            {
                // Catches failures while starting the task; exceptions inside the action are
                // caught by its own handler.
                ExceptionHandler.TraceException(e);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Mousecontrol.Instance.SetMouseAction(previousMouseAction);
                    GlobalV.S[HK.Set.Bar.DefaultType].SetValue(previousBarTypeIndex, 0);
                    Mediator.Instance.Send("SetIsWindowLoading", false);
                });
            }
        }

        private static void SetPinForGrindingBlock(short workIndex, Work work, short materialID)
        {
            // The reference point parameter is used directly as the index into the blank's
            // reference points, so the single pin sits at that blank corner instead of at a
            // position from the pinning output.
            var referencePointIndex = Convert.ToInt32(work.GetParameter(WorkConstants.ReferencePoint));
            Material.GetRefPointsOfBlank(Nesting.GetBlank().Shapes, out P3D[] refpoints, 0, 0, 0, true);
            var referencePoint = refpoints[referencePointIndex];
            Application.Current.Dispatcher.Invoke(() =>
            {
                StegUtils.BarAction(referencePoint.X, referencePoint.Y, 1, null, 1, null, work);
                StegUtils.BarAction(0, 0, 10, null, 6);
            });
        }

        /// <summary>
        /// Runs on the worker thread; the executable's working directory is the ANP folder, and the
        /// config path is built from the nesting folder.
        /// </summary>
        private static void RunAutoPinning(bool isCToolCall, short previousMouseAction, int previousBarTypeIndex)
        {
            var dentalCAMPath = ApplicationInfo.GetDentalCAMPath();
            var folderName = Nesting.GetFolderName();

            var args = "--visualize 0 ";
            args += "--usePinGraph 1 ";
            args += "--config \"" + folderName + "config.json\"";
            // A false return from ShellWait is treated as success, hence the negation.
            var success = !MW_Shell.ShellWait(dentalCAMPath + "\\ANP\\PinningModule.exe", args, ApplicationInfo.GetDentalCAMPath() + "\\ANP", false, false, false, "", "", "");

            // Captured before parsing because SetPins changes SelWork; it is reselected at the
            // end.
            var currentWorkIndex = Mousecontrol.Instance.SelWork;

            if (success)
            {
                success = ParseAutoPinningResults(isCToolCall, previousMouseAction, previousBarTypeIndex);
            }

            // Either the executable or the parse failed; the user gets a collision notification
            // and the bar editor visualizer is restored.
            if (!success)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Minidiator.Send("Properties.AddNotification", new GenericEventArgs(null, Tx.T("Dialog.CollisionPresent"), Tx.T("AutoPinning.Message.FailedObjectsTooClose")));
                    STLEditViewModel.Instance.RestoreBarVisualizerForBarEditor();
                });
            }

            Mousecontrol.Instance.SetMouseAction(previousMouseAction);
            GlobalV.S[HK.Set.Bar.DefaultType].SetValue(previousBarTypeIndex, 0);

            Main.SelWlist(currentWorkIndex, 0);
            Minidiator.Send("SetIsWindowLoading", false);
        }

        private static bool ParseAutoPinningResults(bool isCToolCall, short previousMouseAction, int previousBarTypeIndex)
        {
            try
            {
                // Starts a fresh debug render collection on the main visualizer before any pins
                // are added.
                Viewer.StartNewDebugRenderableCollection(Mediator.Instance.Send("MainGetMainVisualizer", null) as SimulatorVisualizer);

                var workPinDictionaryList = ParsePinsTransformationMatrices();
                // A missing or empty output.json counts as failure, so the caller shows the
                // collision notification.
                if (workPinDictionaryList == null || workPinDictionaryList.Count == 0)
                {
                    return false;
                }
                // Set when a work still shows a visible collision; such a work gets no pins, and
                // any one of them makes the whole result false, for example keys "1" and "2" with
                // work 2 colliding pin work 1 and return false.
                var areValidPositions = false;

                foreach (var workPinDictionaryEntry in workPinDictionaryList)
                {
                    // A non-numeric key throws here and lands in the catch, which returns false.
                    var workIndex = Convert.ToInt16(workPinDictionaryEntry.Key);
                    var workPinDictionary = workPinDictionaryEntry.Value;
                    // An entry keyed -1 is applied only for CTool calls.
                    if (isCToolCall || workIndex != -1)
                    {
                        if (!World3D.Instance.collisionGrid.IsCollisionVisibleForWork(workIndex))
                        {
                            SetPinsForWork(Convert.ToInt16(workIndex), workPinDictionary);
                        }
                        else
                        {
                            areValidPositions = true;
                        }
                    }
                    // The visualizer is restored once per entry, including skipped ones.
                    Application.Current.Dispatcher.Invoke(STLEditViewModel.Instance.RestoreBarVisualizerForBarEditor);
                }

                if(areValidPositions)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
                return false;
            }
            return true;
        }

        private static void SetPinsForWork(short workIndex, Dictionary<string, List<float>> pinDictionary)
        {
            var work = GlobalV.Mp.SendWork(workIndex);
            // Only works with Nest_MMill set to 1 take pins, the same filter GetWorks uses when
            // writing the config.
            if (Convert.ToInt32(work.GetParameter(WorkConstants.Nest_MMill)) != 1)
            {
                return;
            }
            var materialID = Nesting.GetMaterialID(-1, true);
            var materialShape = Material.GetMaterialShape(materialID);
            // For blocks the material is looked up again per reference point, taken here as
            // one-based.
            if (materialShape == CAMMaterialShape.Block)
            {
                materialID = Nesting.GetMaterialID(Convert.ToInt32(work.GetParameter(WorkConstants.ReferencePoint)) - 1, true);
            }
            var strategyTyp = Material.GetStrategieTyp(Material.GetMaterialIndex(materialID, -1));
            // Materials flagged for automatic bar placement are left untouched.
            if (Material.MaterialAutoPlaceBar(materialID) == 1)
            {
                return;
            }
            try
            {
                var selectedWork = Mousecontrol.Instance.SelWork;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Mediator.Instance.Send("SetIsWindowLoading", true);
                });
                // Existing bars are removed first so the new pins replace rather than add to them.
                work.RemoveBarsFromWork();
                // Block grinding ignores the pinning output and places one pin at the blank
                // reference point.
                if (strategyTyp == CAMStrategyType.BlockGrinding)
                {
                    SetPinForGrindingBlock(workIndex, work, materialID);
                }
                else
                {
                    SetPins(work, workIndex, pinDictionary);
                }

                // Restores the selection SetPins changed, then refreshes the work list with it.
                Mousecontrol.Instance.SelWork = selectedWork;
                Main.SelWlist(Mousecontrol.Instance.SelWork, 0);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Mediator.Instance.Send("SetIsWindowLoading", false);
                    DeSelectAllStls();
                });
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Mediator.Instance.Send("SetIsWindowLoading", false);
                });
            }
            catch (Exception)
            {
                // Any failure while placing pins for this work is reported with its STL file name
                // instead of being rethrown, so the remaining works in the output are still
                // processed.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Mediator.Instance.Send("SetIsWindowLoading", false);
                    DeSelectAllStls();

                    var header = Tx.T("Pins couldn't be generated") + " " + Path.GetFileName(work.GetParameter(WorkConstants.Imp_STLFileName).ToString());
                    Minidiator.Send("Properties.AddNotification", new GenericEventArgs(null, header, Tx.T("AutoPinning.Message.FailedNestObjectsManuall")));
                });
            }
        }

        private static void SetPins(Work work, short workIndex, Dictionary<string, List<float>> pinDictionary)
        {
            // The whole loop runs on the UI thread with the target work selected, so every
            // BarAction call in it happens with that work current.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Mousecontrol.Instance.SelWork = workIndex;
                foreach (var entry in pinDictionary)
                {
                    var name = entry.Key.Substring(3);

                    // Each value list becomes a transformation matrix, then is composed with -90
                    // degree turns about Z and then Y, which reorients the tool's pin frame to
                    // this application's bar frame.
                    var transformationMatrix = new TransformationMatrixManaged(entry.Value.ToArray());
                    transformationMatrix *= TransformationMatrixManaged.Create3dRotation(Vectorf.UnitZ, -90);
                    transformationMatrix *= TransformationMatrixManaged.Create3dRotation(Vectorf.UnitY, -90);

                    // The transformed origin gives the bar position; the transformed X unit
                    // vector, taken as a direction without translation, gives the bar axis.
                    var barPosition = new Vectorf().TransformedPoint(transformationMatrix);
                    var barDirection = new Vectorf(1, 0, 0).TransformedVector(transformationMatrix);
                    StegUtils.BarAction(barPosition.X, barPosition.Y, 1, transformationMatrix.To4x4Array(), 1.5f, barDirection, work);
                    StegUtils.BarAction(barPosition.X, barPosition.Y, 10, null, 6);
                }
            });
        }

        private static Dictionary<string, Dictionary<string, List<float>>> ParsePinsTransformationMatrices()
        {
            var folderName = Nesting.GetFolderName();
            // The file name matches the outputPath written into config.json; the outer keys are
            // work indices and the inner keys name pins with a list of matrix values each.
            if (File.Exists(folderName + "output.json"))
            {
                var workPinDictionaryList = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, List<float>>>>(IOStreamHelper.ReadAllText(folderName + "output.json"));
                return workPinDictionaryList;
            }
            // Null tells the caller that the pinning run left no result.
            return null;
        }

        private static int GetNumberOfPins(Work W, int materialID)
        {
            string ret = null;
            // Maps enum values to list positions: 16 (ProtrusionSplint) becomes 15, values up to
            // 14 stay unchanged.
            var indicationType = Convert.ToInt32(W.GetParameter(WorkConstants.Imp_IndicationType));
            if (indicationType > 15)
            {
                indicationType -= 1;
            }
            var numberOfItems = 0;
            var strategyTyp = Material.GetStrategieTyp(Material.GetMaterialIndex(materialID));
            // Items are the fit count, except implant bars, which use half the drillings with
            // integer division, so 5 drillings give 2 items.
            numberOfItems = Convert.ToInt32(W.GetParameter(WorkConstants.C_NumFits));
            if (indicationType == (int)Indications.ImplantBar || indicationType == (int)Indications.ImplantBarWithGingivalPart)
            {
                numberOfItems = Convert.ToInt32(W.GetParameter(WorkConstants.C_NumDrillings)) / 2;
            }
            // Zero or one item uses the single count; strategy types not listed leave ret null,
            // which ends as 0.
            if (numberOfItems <= 1)
            {
                if (strategyTyp == CAMStrategyType.DiscMilling || strategyTyp == CAMStrategyType.DiscMetals || strategyTyp == CAMStrategyType.DiscGrinding)
                {
                    ret = availableIndications[indicationType].strategies.disc.single;
                }
                else if (strategyTyp == CAMStrategyType.BlockGrinding)
                {
                    ret = availableIndications[indicationType].strategies.blockGrinding.single;
                }
                else if (strategyTyp == CAMStrategyType.BlockMilling)
                {
                    ret = availableIndications[indicationType].strategies.blockMilling.single;
                }
            }
            else
            {
                if (strategyTyp == CAMStrategyType.DiscMilling || strategyTyp == CAMStrategyType.DiscMetals || strategyTyp == CAMStrategyType.DiscGrinding)
                {
                    // The offset is the text before the space preceding the plus sign and the
                    // factor the text after "+ "; for "2 + 1" and 4 items this gives 2 + 1 * 4 =
                    // 6.
                    var offset = Convert.ToInt32(availableIndications[indicationType].strategies.disc.multiple.Substring(0, availableIndications[indicationType].strategies.disc.multiple.IndexOf("+") - 1));
                    var multiply = Convert.ToInt32(availableIndications[indicationType].strategies.disc.multiple.Substring(availableIndications[indicationType].strategies.disc.multiple.IndexOf("+") + 2));
                    ret = (offset + multiply * numberOfItems).ToString();
                }
                else if (strategyTyp == CAMStrategyType.BlockGrinding)
                {
                    var offset = Convert.ToInt32(availableIndications[indicationType].strategies.blockGrinding.multiple.Substring(0, availableIndications[indicationType].strategies.blockGrinding.multiple.IndexOf("+") - 1));
                    var multiply = Convert.ToInt32(availableIndications[indicationType].strategies.blockGrinding.multiple.Substring(availableIndications[indicationType].strategies.blockGrinding.multiple.IndexOf("+") + 2));
                    ret = (offset + multiply * numberOfItems).ToString();
                }
                else if (strategyTyp == CAMStrategyType.BlockMilling)
                {
                    var offset = Convert.ToInt32(availableIndications[indicationType].strategies.blockMilling.multiple.Substring(0, availableIndications[indicationType].strategies.blockMilling.multiple.IndexOf("+") - 1));
                    var multiply = Convert.ToInt32(availableIndications[indicationType].strategies.blockMilling.multiple.Substring(availableIndications[indicationType].strategies.blockMilling.multiple.IndexOf("+") + 2));
                    ret = (offset + multiply * numberOfItems).ToString();
                }
            }
            // The factor is always read from the disc entry, whatever the strategy; Math.Round
            // rounds half to even, so 3 pins times 1.5 gives 4.
            if (Convert.ToBoolean(W.GetParameter(WorkConstants.Nest_SB_On)) && availableIndications[indicationType].strategies.disc.sinterbarFactor != 0)
            {
                ret = Math.Round((Convert.ToInt32(ret) * availableIndications[indicationType].strategies.disc.sinterbarFactor)).ToString();
            }
            // Text that is not an integer, including null, gives 0 pins.
            if (int.TryParse(ret, out int retNum))
            {
                return retNum;
            }
            else
            {
                return 0;
            }
        }

        private static void DeSelectAllStls()
        {
            // The clear flag brackets the -1 selection update so it applies to that one update
            // only.
            Mediator.Instance.Send("SetClearAllBeforeSelection", true);
            Mediator.Instance.Send("PropertiesUpdateSTLSelection", -1);
            Mediator.Instance.Send("SetClearAllBeforeSelection", false);
        }

        /// <summary>
        /// Serialized field names become the JSON keys of config.json read by the pinning
        /// executable, so renaming a field changes the file format.
        /// </summary>
        private class ConfigProperties
        {
            public string outputPath;
            public List<string> blankBoundary;
            public float pinDiameter;
            public float pinAngle;
            public float interConnectionTolerance;
            public bool fixMesh;
            public List<WorkConfigProperties> parts;

            /// <summary>
            /// A null list is left out of the JSON rather than written as null.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public List<string> emptyAreas;
        }

        private class WorkConfigProperties
        {
            public short id;
            public string stlPath;
            public string indication;
            public string boundaryMesh;

            /// <summary>
            /// Null meshes are omitted so the executable sees them as absent.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string undercutMesh;

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string sinterBarMesh;

            /// <summary>
            /// A distance of 0, meaning no sinter bar, is omitted from the JSON.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public float sinterBarAverageDistance;
            public float distanceToWorkspace;
            public int numberOfPins;
            /// <summary>
            /// Newtonsoft writes the two-dimensional array as nested rows.
            /// </summary>
            public float[,] transformationMatrix;
        }

        private static void CreateConfigFile()
        {
            var blank = Nesting.GetBlank();
            var shapes = Nesting.GetShapes();

            var folderName = Nesting.GetFolderName();
            // The bar angle is converted from degrees to radians, so 30 becomes about 0.5236;
            // tolerance 3 and mesh fixing are fixed values.
            var jsonText = JsonConvert.SerializeObject(new ConfigProperties
            {
                outputPath = "output.json",

                blankBoundary = GetBlankBoundaryNames(shapes),
                pinDiameter = Convert.ToSingle(Mediator.Instance.Send("MainGetCloseBarDiameterValue", null)),
                pinAngle = Convert.ToSingle(Mediator.Instance.Send("MainGetBarDiameterAngleValue", null)) * (float)Math.PI / 180,
                interConnectionTolerance = 3,
                fixMesh = true,
                parts = GetWorks(shapes),
                emptyAreas = GetEmptyAreas(blank)
            },
            Formatting.Indented);
            // Written with a backslash after the folder name, while RunAutoPinning passes the
            // config path without one.
            IOStreamHelper.WriteAllText(folderName + "\\config.json", jsonText);
        }

        private static List<string> GetBlankBoundaryNames(List<Blank.Shape> shapes)
        {
            var ret = new List<string>();

            // Only the first shape's material decides; a disc blank gets one boundary file, so an
            // empty shape list throws here.
            if (Material.GetMaterialShape(shapes[0].MaterialID) == CAMMaterialShape.Disc)
            {
                ret.Add("BlankBoundary.xml");
            }
            else
            {
                // Block blanks get one numbered file per shape, so 3 shapes give
                // BlankBoundary1.xml to BlankBoundary3.xml.
                for (int i = 0; i < shapes.Count; i++)
                {
                    ret.Add("BlankBoundary" + (i + 1) + ".xml");
                }
            }

            return ret;
        }

        private static List<WorkConfigProperties> GetWorks(List<Blank.Shape> shapes)
        {
            List<WorkConfigProperties> ret = new List<WorkConfigProperties>();
            // Works are addressed from 1 to CountWorks inclusive.
            for (short i = 1; i <= GlobalV.Mp.CountWorks(); i++)
            {
                var work = GlobalV.Mp.SendWork(i);
                if (Convert.ToInt32(work.GetParameter(WorkConstants.Nest_MMill)) == 1)
                {
                    var workFolderName = Nesting.GetWFolname(work);
                    // A positive reference point is made zero-based for the shape list; 0 and 1
                    // both select the first shape.
                    var shapeIndex = Convert.ToInt32(work.GetParameter(WorkConstants.ReferencePoint));
                    if (shapeIndex > 0)
                        shapeIndex -= 1;

                    string forSBModelMeshFileName = null;
                    var forSBModelAverageDistance = 0f;
                    // With a sinter bar on, its mesh path and a fixed average distance of 15 are
                    // passed; otherwise both stay at values the serializer omits.
                    if (Convert.ToBoolean(work.GetParameter(WorkConstants.Nest_SB_On)))
                    {
                        forSBModelMeshFileName = work.GetParameter(WorkConstants.Nest_WorkFolderName) + "\\SB.stl";
                        forSBModelAverageDistance = 15;
                    }
                    string undercutName = null;
                    // The undercut mesh is sent only when its split file exists in the work
                    // folder.
                    if (File.Exists(workFolderName + "Wsplit_3.stl"))
                    {
                        undercutName = work.GetParameter(WorkConstants.Nest_WorkFolderName) + "\\Wsplit_3.stl";
                    }

                    float[,] rotationsMatrix = null;
                    // Filled by reference with the work's current transformation matrix.
                    work.SendTransMatrix(ref rotationsMatrix);

                    // Indication text is the enum name; a value without a member, such as 15, is
                    // written as its number.
                    ret.Add(new WorkConfigProperties
                    {
                        id = Convert.ToInt16(work.GetParameter(WorkConstants.Nest_Windex)),
                        stlPath = work.GetParameter(WorkConstants.Nest_WorkFolderName) + "\\W.stl",
                        indication = ((Indications)Convert.ToInt32(work.GetParameter(WorkConstants.Imp_IndicationType))).ToString(),
                        boundaryMesh = work.GetParameter(WorkConstants.Nest_WorkFolderName) + "\\WS.stl",
                        undercutMesh = undercutName,
                        sinterBarMesh = forSBModelMeshFileName,
                        sinterBarAverageDistance = forSBModelAverageDistance,
                        distanceToWorkspace = FP.MWwvShaft(ref work),
                        numberOfPins = GetNumberOfPins(work, shapes[shapeIndex].MaterialID),
                        transformationMatrix = rotationsMatrix
                    });
                }
            }
            return ret;
        }

        private static List<string> GetEmptyAreas(Blank blank)
        {
            // One dead-area file per mapping entry, in the dictionary's enumeration order.
            return blank.WorkDeadAreaMapping.Values.Select(v => v.DeadAreaFile).ToList();
        }
    }
}
