/*
 * Shows the residual material left by a milling job in a 3D simulator scene. For each work in the
 * current blank it loads result meshes from the work folders into the scene through World3D: the
 * FT mesh or its FTS_xx depth layers, the W.stl or STL_IOMB.stl original, the workspace mesh and
 * any dead areas. Their world ids are kept in STLResidualMaterialSelectionViewModel entries, which
 * drive the compare-with-original, display-only and edge-highlight actions. The public simulator
 * and blank fields must be set before any load. LoadJobInBlank builds the entries and a
 * ResidualMaterialDisplayerResult, and LoadJobInBlankFromCache can later replay that result into a
 * cleared scene. While a calculation runs, RefreshUntilCalculationEnds waits on a global signal
 * and reloads the scene each time it fires, until HaltRefresh or a newer refresh changes the
 * shared generation counter.
 */
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using static DentalCAM.ViewModels.Module.Grafic;
using MeldeRix;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// View model behind the residual-material job viewer. The scene objects it creates are
    /// addressed only by the short world ids that World3D returns, and -1 marks an entry that is
    /// not currently in the scene.
    /// </summary>
    public class ResidualMaterialJobDisplayerViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field for the compare-all checkbox; UpdateRemainingMaterialCompareAll recomputes
        /// it from the entries after a load.
        /// </summary>
        private bool _remainingMaterialCompareAll;
        /// <summary>
        /// Set to false while one entry is shown on its own, so compare-all cannot be used in that
        /// mode.
        /// </summary>
        private bool _remainingMaterialCompareAllEnabled;
        /// <summary>
        /// One entry per loaded work. Each entry's WorkIndex is that work's position in
        /// blank.ActualWorks, not its position in this list.
        /// </summary>
        private ObservableCollection<STLResidualMaterialSelectionViewModel> _stlSelectionList;

        public bool RemainingMaterialCompareAll
        {
            get { return _remainingMaterialCompareAll; }
            set
            {
                _remainingMaterialCompareAll = value;
                OnPropertyChanged("RemainingMaterialCompareAll");
            }
        }
        public bool RemainingMaterialCompareAllEnabled
        {
            get { return _remainingMaterialCompareAllEnabled; }
            set
            {
                _remainingMaterialCompareAllEnabled = value;
                OnPropertyChanged("RemainingMaterialCompareAllEnabled");
            }
        }
        public ObservableCollection<STLResidualMaterialSelectionViewModel> STLSelectionList
        {
            get { return _stlSelectionList; }
            set { _stlSelectionList = value; OnPropertyChanged("STLSelectionList"); }
        }
        /// <summary>
        /// Bound to the compare-all control; its handler ignores the command parameter and reads
        /// RemainingMaterialCompareAll instead.
        /// </summary>
        public DelegateCommand RemainingMaterialCompareAllCommand { get; private set; }

        /// <summary>
        /// Dead-area meshes keyed by the index passed to DisplayDeadArea; each value holds the file
        /// path and the world id so the mesh can be removed or re-added later.
        /// </summary>
        private Dictionary<int, DisplayedSTL> deadAreas;
        /// <summary>
        /// Scene that every World3D call in this class targets. Refresh replaces it with the
        /// simulator of the calculation tab.
        /// </summary>
        public MeldeRix.CNCSim.Simulator simulator;
        public MeldeRix.CNCSimVisualization.SimulatorVisualizer simulatorVisualizer;
        /// <summary>
        /// Blank whose works are displayed; most methods dereference it without a null check.
        /// </summary>
        public Blank blank;
        /// <summary>
        /// Meshes built by CreateOriginalStls, keyed by a running counter over the works that were
        /// not skipped. Each list holds the world ids of one work's meshes plus its bars.
        /// ClearOriginalJobFiles numbers the works the same way to find the key for a given work.
        /// </summary>
        private Dictionary<short, List<short>> OriginalWorkSTLs;
        /// <summary>
        /// True means the next display-only action must first snapshot the current visibility
        /// settings. It stays false while display-only mode is active, so switching from one
        /// isolated entry to another keeps the original snapshot.
        /// </summary>
        private bool hasDisplayOnlyThisStlBeenReset = true;

        private static readonly Color WORKSPACE_HIGHLIGHT_COLOR = Color.FromArgb(255, 43, 116, 226);
        /// <summary>
        /// Reset edge color: ColBL with each RGB channel scaled to 70 percent, for example a
        /// channel of 200 becomes 140, at full alpha.
        /// </summary>
        private static readonly Color WORKSPACE_RESET_COLOR = Color.FromArgb(255, (byte)(ColBL.R * 0.7), (byte)(ColBL.G * 0.7), (byte)(ColBL.b * 0.7));

        /// <summary>
        /// The four fields below hold the blank, holder, layers and workspace visibility as they
        /// were before display-only mode, so they can be restored when it ends.
        /// </summary>
        bool oldIsHolderEnabledValue;
        bool oldIsBlankEnabledValue;
        bool oldAreLayersEnabledValue;
        bool oldIsWorkSpaceEnabledValue;

        /// <summary>
        /// True while a refresh loop owns the scene; RefreshUntilCalculationEnds does nothing while
        /// it is set.
        /// </summary>
        bool isRefreshing;
        /// <summary>
        /// Each refresh loop records the value it produced and runs only while this field still
        /// equals that value. Incrementing the field ends every older loop.
        /// </summary>
        volatile int _refreshGeneration = 0;

        public ResidualMaterialJobDisplayerViewModel()
        {
            RemainingMaterialCompareAllEnabled = true;

            STLSelectionList = new ObservableCollection<STLResidualMaterialSelectionViewModel>();

            deadAreas = new Dictionary<int, DisplayedSTL>();
            // The command parameter is discarded and the shared compare-all handler is called.
            RemainingMaterialCompareAllCommand = new DelegateCommand(parameter => RemainingMaterialCompareAllPressed());
            OriginalWorkSTLs = new Dictionary<short, List<short>>();
        }

        /// <summary>
        /// Toggles display-only mode for the entry whose list position is given as a boxed int. It
        /// acts on the entry's DisplayOnlyStl value as already set: when true, every other entry is
        /// switched off and the camera is framed; when false, the previous state is restored.
        /// resetZoom false leaves the camera untouched in both cases.
        /// </summary>
        public void DisplayOnlyThisStlPressed(object parameter, bool resetZoom = true)
        {
            try
            {
                // Raises the loading indicator. The finally block clears it on every path,
                // including the catch path.
                Mediator.Instance.Send("SetIsWindowLoading", true);
                if (blank != null)
                {
                    // Compare-all is switched off and disabled because only one entry is shown.
                    RemainingMaterialCompareAll = false;
                    RemainingMaterialCompareAllEnabled = false;
                    int index = (int)parameter;
                    STLResidualMaterialSelectionViewModel stlSelectionVM = STLSelectionList[index];
                    if (stlSelectionVM.DisplayOnlyStl)
                    {
                        float[] stlext = stlSelectionVM.Extension;
                        // The isolated entry keeps its compare-with-original option. Every other
                        // entry below loses compare, display-only and the option itself, and its
                        // original mesh is removed through UpdateOriginalStlVisibility.
                        stlSelectionVM.CompareWithOriginalEnabled = true;

                        foreach (STLResidualMaterialSelectionViewModel tempstlSelectionVM in STLSelectionList)
                        {
                            if (stlSelectionVM.WorkIndex != tempstlSelectionVM.WorkIndex)
                            {
                                tempstlSelectionVM.CompareWithOriginal = false;
                                tempstlSelectionVM.DisplayOnlyStl = false;
                                tempstlSelectionVM.CompareWithOriginalEnabled = false;
                                UpdateOriginalStlVisibility(tempstlSelectionVM);
                            }
                        }
                        
                        // Reads elements 1 to 4 of the extent array; element 0 is not used here.
                        float xmin = stlext[1];
                        float xmax = stlext[2];
                        float ymin = stlext[3];
                        float ymax = stlext[4];

                        // Worked example: with elements 1 to 4 equal to 2, 10, 1 and 4, diff
                        // starts at 10 - 4 = 6. Since 2 - 1 = 1 is not greater than 6, diff stays
                        // 6, and after the 1.5 factor it is 9.
                        float diff = xmax - ymax;
                        if (xmin - ymin > diff)
                        {
                            diff = xmin - ymin;
                        }
                        diff *= 1.5f;


                        if (resetZoom)
                        {
                            // With the same numbers the camera centre arguments are (10 + 4) / 2 =
                            // 7 and (1 + 2) / 2 = 1.5, with distance 9.
                            World3D.Instance.SetStandardPerspective(simulatorVisualizer, 0, blank.GetShape(0).MaterialID, 1, false, (xmax + ymax) / 2, (ymin + xmin) / 2, diff, 0f, 0, 0, false);
                        }

                        // Visibility is captured only on the first entry into display-only mode.
                        // Capturing it again while in that mode would record the hidden state and
                        // later restore that instead.
                        if (hasDisplayOnlyThisStlBeenReset)
                        {
                            oldIsBlankEnabledValue = Boolean.Parse(Mediator.Instance.Send("PropertiesGetBlankStatus", null).ToString());
                            oldIsHolderEnabledValue = Boolean.Parse(Mediator.Instance.Send("PropertiesGetHolderStatus", null).ToString());
                            oldAreLayersEnabledValue = Boolean.Parse(Mediator.Instance.Send("PropertiesGetLayersStatus", null).ToString());
                            oldIsWorkSpaceEnabledValue = Boolean.Parse(Mediator.Instance.Send("PropertiesGetWorkspaceStatus", null).ToString());
                        }

                        // Hides the blank, holder, layers and workspace so only the selected
                        // entry's meshes remain in view.
                        Mediator.Instance.Send("PropertiesSetBlankVisibility", false);
                        Mediator.Instance.Send("PropertiesSetHolderVisibility", false);
                        Mediator.Instance.Send("PropertiesSetLayersVisibility", false);
                        Mediator.Instance.Send("PropertiesSetWorkspaceVisibility", false);

                        hasDisplayOnlyThisStlBeenReset = false;
                    }
                    else
                    {
                        // Leaving display-only mode: the next isolation must take a fresh
                        // snapshot, and every entry gets its compare option back.
                        hasDisplayOnlyThisStlBeenReset = true;
                        RemainingMaterialCompareAllEnabled = true;

                        foreach (STLResidualMaterialSelectionViewModel tempstlSelectionVM in STLSelectionList)
                        {
                            tempstlSelectionVM.CompareWithOriginalEnabled = true;
                        }

                        if (resetZoom)
                        {
                            // Restores the standard perspective; the final true argument differs
                            // from the framed call above.
                            World3D.Instance.SetStandardPerspective(simulatorVisualizer, 0, blank.GetShape(0).MaterialID, 0, false, 0f, 0f, 0f, 0f, 0, 0, true);
                        }

                        // Restores the visibility captured when display-only mode began. If this
                        // branch runs before any capture, the fields keep their default false.
                        Mediator.Instance.Send("PropertiesSetBlankVisibility", oldIsBlankEnabledValue);
                        Mediator.Instance.Send("PropertiesSetHolderVisibility", oldIsHolderEnabledValue);
                        Mediator.Instance.Send("PropertiesSetLayersVisibility", oldAreLayersEnabledValue);
                        Mediator.Instance.Send("PropertiesSetWorkspaceVisibility", oldIsWorkSpaceEnabledValue);
                        // Switches the shared view to the top view after the restore.
                        Mediator.Instance.Send("PropertiesAndJobViewModelTopViewClick");
                    }

                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
                Mediator.Instance.Send("SetIsWindowLoading", false);
            }
            finally
            {
                Mediator.Instance.Send("SetIsWindowLoading", false);

            }
        }

        /// <summary>
        /// Handles one entry's compare toggle. It clears the compare-all flag and redraws only that
        /// entry's original mesh based on the entry's current CompareWithOriginal value.
        /// </summary>
        public void RemainingMaterialComparePressed(object parameter)
        {
            if (blank == null)
                return;

            RemainingMaterialCompareAll = false;
            int index = (int)parameter;
            STLResidualMaterialSelectionViewModel stlSelectionVM = STLSelectionList[index];

            UpdateOriginalStlVisibility(stlSelectionVM);
        }

        /// <summary>
        /// Draws a thick highlight edge on the workspace of the given index. Indexes inside
        /// STLSelectionList use the entry's stored workspace id; otherwise the index is treated as
        /// a key into OriginalWorkSTLs, and the first id of workspace type in that list is used.
        /// -1, or a key with no workspace mesh, changes nothing.
        /// </summary>
        public void ResidualMaterialHighlightSelectedSTLs(int stlIndex)
        {
            if (stlIndex == -1)
                return;

            short worldID = -1;

            if (stlIndex < STLSelectionList.Count)
                worldID = STLSelectionList[stlIndex].Workspace.worldId;

            else if (OriginalWorkSTLs.ContainsKey((short)stlIndex))
            {
                foreach (short id in OriginalWorkSTLs[(short)stlIndex])
                {
                    if (World3D.Instance.GetTyp(simulator, id) == World3D.Instance.Typ3D.WorkSpace)
                    {
                        worldID = id;
                        break;
                    }
                }
            }

            if (worldID != -1)
                World3D.Instance.ChangeEdgeColorAndThickness(simulator, worldID, WORKSPACE_HIGHLIGHT_COLOR, 3.0f);
        }

        /// <summary>
        /// Maps a world id picked in the 3D view to a work index and highlights that work's
        /// workspace. Result entries are searched first; OriginalWorkSTLs is searched only when the
        /// list is empty. It returns -1 when nothing matches.
        /// </summary>
        public int ResidualMaterialSelectSTLFrom3DViewer(int stlId)
        {
            if (stlId == -1)
                return -1;

            int index = -1;
            if (STLSelectionList.Count > 0)
            {
                foreach (STLResidualMaterialSelectionViewModel stl in STLSelectionList)
                {
                    // The id test runs inside the loop over FT meshes, so an entry whose FtSTL is
                    // still empty never matches, even on its workspace or original mesh.
                    for (int i = 0; i < stl.FtSTL.Count; i++)
                    {
                        if (stl.FtSTL[i].worldId == stlId || stl.Workspace.worldId == stlId || stl.DisplaySTL.worldId == stlId)
                        {
                            short worldId = stl.Workspace.worldId;
                            if (worldId != -1)
                                World3D.Instance.ChangeEdgeColorAndThickness(simulator, worldId, WORKSPACE_HIGHLIGHT_COLOR, 3.0f);
                            index = stl.WorkIndex;
                            // The break leaves only the FT loop, so later entries are still
                            // scanned: a later match overwrites the index and highlights its own
                            // workspace as well.
                            break;
                        }
                    }
                }
            }
            else if (OriginalWorkSTLs.Count > 0)
            {
                // Here the returned index is the OriginalWorkSTLs key, not a WorkIndex. If several
                // keys contain the id, the last one scanned wins.
                bool stlIDFoundInOriginalSTLs = false;
                foreach (short key in OriginalWorkSTLs.Keys)
                {
                    foreach (short worldid in OriginalWorkSTLs[key])
                    {
                        if (worldid == stlId)
                        {
                            index = key;
                            stlIDFoundInOriginalSTLs = true;
                            break;
                        }
                    }
                }

                if (stlIDFoundInOriginalSTLs)
                {
                    // Highlights only the first workspace-type mesh of the matching work.
                    foreach (short id in OriginalWorkSTLs[(short)index])
                    {
                        if (World3D.Instance.GetTyp(simulator, id) == World3D.Instance.Typ3D.WorkSpace)
                        {
                            World3D.Instance.ChangeEdgeColorAndThickness(simulator, id, WORKSPACE_HIGHLIGHT_COLOR, 3.0f);
                            break;
                        }
                    }
                }
            }

            return index;
        }

        /// <summary>
        /// Undoes the selection highlight. Result workspaces go back to edge width 2.0, and
        /// workspace meshes among the originals go back to width 1.0.
        /// </summary>
        public void ResetResidualMaterialSelectSTLFrom3DViewer()
        {
            if (STLSelectionList.Count > 0)
            {
                foreach (STLResidualMaterialSelectionViewModel stl in STLSelectionList)
                {
                    if (stl.Workspace.worldId != -1)
                        World3D.Instance.ChangeEdgeColorAndThickness(simulator, stl.Workspace.worldId, WORKSPACE_RESET_COLOR, 2.0f);
                }
            }
            foreach (KeyValuePair<short, List<short>> pair in OriginalWorkSTLs)
            {
                foreach (short id in pair.Value)
                {
                    if (World3D.Instance.GetTyp(simulator, id) == World3D.Instance.Typ3D.WorkSpace)
                    {
                        World3D.Instance.ChangeEdgeColorAndThickness(simulator, id, WORKSPACE_RESET_COLOR, 1.0f);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the compare-all flag to every entry. After an error or cancelled calculation it
        /// instead removes each entry's dead-area mesh if present and adds it again from its STL
        /// file.
        /// </summary>
        public void RemainingMaterialCompareAllPressed()
        {
            if (blank == null)
                return;
            if (blank.ErrorOrCanceledCalculation)
            {
                foreach (STLResidualMaterialSelectionViewModel stlSelectionVM in STLSelectionList)
                {
                    if (stlSelectionVM.DeadArea.worldId != -1)
                    {
                        World3D.Instance.Remove3DID(simulator, stlSelectionVM.DeadArea.worldId);
                        stlSelectionVM.DeadArea.worldId = -1;
                    }

                    short w_ID = World3D.Instance.Add3Delement(simulator, stlSelectionVM.DeadArea.STLFile,
                                                                           World3D.Instance.Typ3D.DeadArea, blank.GetShape(0), 1, 0, 0, null, true);
                    stlSelectionVM.DeadArea.worldId = w_ID;
                }
            }
            else
            {
                foreach (STLResidualMaterialSelectionViewModel stlSelectionVM in STLSelectionList)
                {
                    // Each entry follows the current RemainingMaterialCompareAll value and
                    // display-only mode is cleared. The originals are then redrawn in one pass.
                    stlSelectionVM.CompareWithOriginal = RemainingMaterialCompareAll;
                    stlSelectionVM.DisplayOnlyStl = false;
                }
                UpdateOriginalStlVisibilities();
            }
        }

        /// <summary>
        /// Removes the per-entry FT, workspace and original meshes plus all dead areas from the
        /// scene. Each removed id is set to -1, so an entry kept with keepSTLList can be loaded
        /// again. Originals are removed only when removeOriginals is true.
        /// </summary>
        public void RemoveAllJobSTLs(bool keepSTLList = false, bool removeOriginals = false)
        {
            foreach (STLResidualMaterialSelectionViewModel stlSelectionVM in STLSelectionList)
            {
                foreach (DisplayedSTL ftStl in stlSelectionVM.FtSTL)
                {
                    if (stlSelectionVM.FtSTL != null && ftStl.worldId != -1)
                    {
                        World3D.Instance.Remove3DID(simulator, ftStl.worldId);
                        ftStl.worldId = -1;
                    }
                }

                if (stlSelectionVM.Workspace != null && stlSelectionVM.Workspace.worldId != -1)
                {
                    World3D.Instance.Remove3DID(simulator, stlSelectionVM.Workspace.worldId);
                    stlSelectionVM.Workspace.worldId = -1;
                }

                if (stlSelectionVM.DisplaySTL.worldId != -1)
                {
                    World3D.Instance.Remove3DID(simulator, stlSelectionVM.DisplaySTL.worldId);
                    stlSelectionVM.DisplaySTL.worldId = -1;
                }
            }

            if (!keepSTLList)
                STLSelectionList.Clear();

            // Dead-area meshes are removed by id and the dictionary is emptied in every case,
            // whatever the flags.
            foreach (int key in deadAreas.Keys)
            {
                if (deadAreas[key].worldId != -1)
                {
                    World3D.Instance.Remove3DID(simulator, deadAreas[key].worldId);
                }
            }
            deadAreas.Clear();

            if (removeOriginals)
            {
                foreach (short key in OriginalWorkSTLs.Keys)
                {
                    foreach (short value in OriginalWorkSTLs[key])
                    {
                        // Original ids are removed without a type check, because every id in these
                        // lists came from CreateOriginalStls.
                        World3D.Instance.Remove3DID(simulator, value);
                    }
                }
                OriginalWorkSTLs.Clear();
            }
        }

        /// <summary>
        /// Builds or refreshes one entry per eligible work and adds its meshes to the scene.
        /// Entries already in STLSelectionList with the same WorkIndex are reused instead of
        /// duplicated. Returns the dead areas and a new list holding the same entry objects; on any
        /// exception the error is traced and null is returned.
        /// </summary>
        public ResidualMaterialDisplayerResult LoadJobInBlank()
        {
            try
            {
                // When the calculated jobs directory does not exist, no work is skipped for
                // material or range, but none of the mesh loading below runs either.
                bool reloadFTMeshes = Directory.Exists(blank.GetCalculatedJobsDirectory());

                int currentSTLSelectionIndex = 0;
                if (blank.ActualWorks.Count > 0)
                {
                    // Passed by reference into the depth-layer loader. Only the first depth layer
                    // loaded during this call gets the flag as true; every later one gets false.
                    bool residualMaterialSTLFilesAreNew = true;
                    for (int i = 0; i < blank.ActualWorks.Count; i++)
                    {
                        Work work = blank.ActualWorks[i];
                        List<Blank.Shape> shapes = blank.GetShapes();
                        // ReferencePoint is turned into a zero-based shape index: 1 becomes 0,
                        // while 0 stays 0.
                        int shape = Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
                        if (shape > 0)
                        {
                            shape--;
                        }

                        // Works whose shape index is out of range, or whose material differs from
                        // the active shape's, are skipped only when the calculated jobs directory
                        // exists.
                        if ((shape >= shapes.Count || blank.GetMaterialID(blank.ActiveShapeIndex, true) != shapes[shape].MaterialID) & reloadFTMeshes)
                        {
                            continue;
                        }

                        currentSTLSelectionIndex++;

                        MillTime.CalcMillTime(blank);

                        if (reloadFTMeshes)
                        {
                            string workFolder = work.WorkFolder;
                            // After an error or cancelled calculation, the work shows its dead
                            // area under index i + 1 and no result meshes are loaded for it.
                            if (blank.ErrorOrCanceledCalculation)
                            {
                                DisplayDeadArea(i + 1);
                                continue;
                            }

                            string ftPath = workFolder + "\\FT.stl";
                            // Takes the six characters after "job_" in the folder path, so a
                            // folder containing job_000002 gives job number 2.
                            string jobNumber = work.WorkFolder.Substring(work.WorkFolder.IndexOf("job_") + 4, 6);
                            string wPath;
                            // STL_IOMB.stl replaces W.stl as the original mesh only when the
                            // material check returns 1, the file exists and the job number is not
                            // 1.
                            if (Material.MaterialIsIOP(blank.GetMaterialID(-1, true), null) == 1 && File.Exists(work.WorkFolder + "\\STL_IOMB.stl") && Convert.ToInt32(jobNumber) != 1)
                                wPath = work.WorkFolder + "\\STL_IOMB.stl";
                            else
                                wPath = work.WorkFolder + "\\W.stl";

                            // Both the FT mesh and the original mesh must exist; otherwise this
                            // work gets no entry and no workspace.
                            if (File.Exists(ftPath)&&File.Exists(wPath))
                            {
                                var stlSelectionVM = STLSelectionList.FirstOrDefault(x => x.WorkIndex == i);

                                if (stlSelectionVM == null)
                                {
                                    string fullSTLPath = work.GetParameter(ParameterAddresses.WorkConstants.Imp_STLFileName)?.ToString();
                                    // Display name: the part after the last backslash. A name
                                    // longer than 50 characters is cut to "..." plus its last 50
                                    // characters, and the last four characters are then dropped.
                                    // For example, crown.stl becomes crown.
                                    string stlFileName = fullSTLPath.Substring(fullSTLPath.LastIndexOf('\\') + 1);
                                    string fullSTLName = stlFileName;
                                    if (stlFileName.Length > 50)
                                        stlFileName = "..." + stlFileName.Substring(stlFileName.Length - 50, 50);
                                    stlFileName = stlFileName.Substring(0, stlFileName.Length - 4);

                                    var newStlSelectionVM = new STLResidualMaterialSelectionViewModel(this)
                                    {
                                        DisplaySTL = new DisplayedSTL(wPath, -1),
                                        STL = stlFileName,
                                        STLImage = workFolder + "\\PmVS.bmp",
                                        FullSTLName = fullSTLName,
                                        WorkIndex = i
                                    };
                                    STLSelectionList.Add(newStlSelectionVM);
                                    stlSelectionVM = newStlSelectionVM;
                                }

                                var displaySTL = stlSelectionVM;

                                var currentJob = Mediator.Instance.Send("MainTabViewModel.GetCurrentJobViewModel") as JobViewModel;
                                // Chooses the load path. It is the background path when side tab 1
                                // is selected and the current job's calculated folder is this
                                // blank's folder; otherwise any existing depth layers are loaded.
                                if ((int.Parse(Mediator.Instance.Send("MainGetMainSideTabSelectedIndex").ToString()) == 1 && currentJob != null
                                    && PathUtils.PathEquals(blank.FolderName, currentJob.Job.Blank.CurrentCalculatedJobFolderAbsolute)))
                                {
                                    // Old Path: Calculation Tab loading
                                    // Shifted to a background thread because the main thread needs to remain available for keyboard and mouse events.
                                    // A global semaphore guards MW_DataGen.ReadSTL because it is not thread safe.
                                    string capturedStlFile = ftPath;
                                    // Locals are captured so the task uses the simulator, blank
                                    // and entry as they were at this moment, even if the fields
                                    // are replaced before it runs.
                                    var capturedStlSelectionVM = displaySTL;
                                    var capturedSimulator = simulator;
                                    var capturedBlank = blank;
                                    // The task is not awaited, so this method can return before
                                    // the FT mesh and extent are set on the entry. This path adds
                                    // the FT mesh without removing earlier ones.
                                    Task.Run(() =>
                                    {
                                        if (ReadFtStl(capturedStlFile, out float[] extension))
                                        {
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                short worldID = World3D.Instance.Add3Delement(capturedSimulator, capturedStlFile,
                                                    World3D.Instance.Typ3D.ResidualMaterial, capturedBlank.GetShape(0), 1, 0, 0, null, false);
                                                capturedStlSelectionVM.FtSTL.Add(new DisplayedSTL(capturedStlFile, worldID));
                                                capturedStlSelectionVM.Extension = extension;
                                            });
                                        }
                                    });
                                }
                                else
                                {
                                    // New Path: initial loading of job viewer tab, or switching to another job

                                    // file system crawling to look for already computed ResidualMaterial data
                                    string resMatFolder = work.WorkFolder + "ResidualMaterial";
                                    // The folder name is appended straight to WorkFolder. When it
                                    // exists, every FTS depth layer is loaded in place of the
                                    // single FT mesh.
                                    if (Directory.Exists(resMatFolder))
                                    {
                                        LoadResidualMaterialDepth(resMatFolder, ref residualMaterialSTLFilesAreNew, displaySTL);
                                    }
                                    else
                                    {
                                        string capturedStlFile = ftPath;
                                        var capturedStlSelectionVM = displaySTL;
                                        var capturedSimulator = simulator;
                                        var capturedBlank = blank;
                                        Task.Run(() =>
                                        {
                                            if (ReadFtStl(capturedStlFile, out float[] extension))
                                            {
                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    // Unlike the other background path, earlier FT
                                                    // meshes are removed on the UI thread just before
                                                    // the new one is added, so repeated loads do not
                                                    // stack meshes.
                                                    RemoveFtMeshes(capturedSimulator, capturedStlSelectionVM);
                                                    short worldID = World3D.Instance.Add3Delement(capturedSimulator, capturedStlFile,
                                                        World3D.Instance.Typ3D.ResidualMaterial, capturedBlank.GetShape(0), 1, 0, 0, null, false);
                                                    capturedStlSelectionVM.FtSTL.Add(new DisplayedSTL(capturedStlFile, worldID));
                                                    capturedStlSelectionVM.Extension = extension;
                                                });
                                            }
                                        });
                                    }
                                }

                                // A workspace mesh is added only when this check returns 0 for the
                                // blank's material.
                                if (Material.MaterialIsPreFabAb(blank.GetMaterialID(-1, true)) == 0)
                                {
                                    string stlName = string.Empty;
                                    float val;
                                    // The clamp-contact mesh is used when the MinCClampPointX
                                    // parameter parses as a float and blank_collcheck_closed.stl
                                    // exists; otherwise WS.stl is used.
                                    bool isWorkEditedToContactBlank = float.TryParse(work.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?
                                                                                                  .ToString(), out val)
                                                                      && File.Exists(workFolder + "\\blank_collcheck_closed.stl");
                                    if (isWorkEditedToContactBlank)
                                        stlName = workFolder + "\\blank_collcheck_closed.stl";
                                    else
                                        stlName = workFolder + "\\WS.stl";

                                    var blankShapes = blank != null ? blank.GetShapes() : new List<Blank.Shape>();
                                    short w_ID = World3D.Instance.Add3Delement(simulator, stlName, World3D.Instance.Typ3D.WorkSpace, blank.GetShape(0),
                                        Mousecontrol.Instance.SelWork, 0, 0, null, false);

                                    // The workspace gets the same flip-side transformation that
                                    // the original mesh uses, so both line up in the scene.
                                    var trans = Material.GetTransformedTransformationMatrixForFlipSide(work, blank.GetShape(0).MaterialID,
                                                                                                    blank.GetCalculatedJobsDirectory(), blank.MachineIndex);
                                    Viewer.SetTransformation(simulator, w_ID, trans);

                                    // The cast fails if the mediator reply is not a boxed bool.
                                    // When workspaces are hidden, the hidden state is sent again
                                    // after the new mesh has been added.
                                    bool enabled = (bool)(Mediator.Instance.Send("PropertiesGetWorkspaceStatus"));
                                    if (!enabled)
                                        Mediator.Instance.Send("PropertiesSetWorkspaceVisibility", enabled);

                                    displaySTL.Workspace = new DisplayedSTL(stlName, w_ID);
                                }
                            }
                        }
                    }
                    // Compare-all is ticked only if every entry compares; an empty list gives
                    // true. The originals are then drawn for every entry.
                    UpdateRemainingMaterialCompareAll();
                    UpdateOriginalStlVisibilities();
                }
                else if (blank.ErrorOrCanceledCalculation)
                {
                    // A blank with no works but a failed calculation still shows one dead area per
                    // entry of its dead-area mapping.
                    foreach (Module.DeadArea.DeadAreaInfo deadAreaInfo in blank.WorkDeadAreaMapping.Values)
                        DisplayDeadArea(deadAreaInfo.Index);
                }

                return new ResidualMaterialDisplayerResult(deadAreas,
                                                           STLSelectionList.ToList());
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
                return null;
            }
        }

        /// <summary>
        /// Replays a cached result into a cleared scene instead of reading the work folders again;
        /// a null cache falls back to a full load. The cached entries and dead-area objects are
        /// reused, and only their world ids are replaced. Returns the same cached object, or null
        /// after a traced exception.
        /// </summary>
        public ResidualMaterialDisplayerResult LoadJobInBlankFromCache(ResidualMaterialDisplayerResult cachedResult)
        {
            if (cachedResult == null)
                return LoadJobInBlank();

            try
            {
                // Called before the lists are replaced. It clears the current ObservableCollection
                // and removes its meshes; the cached list is a separate list, so its entries are
                // kept.
                RemoveAllJobSTLs();
                // A new dictionary is made, but it holds the same DisplayedSTL objects, so the id
                // updates below also appear in the cached result.
                deadAreas = new Dictionary<int, DisplayedSTL>(cachedResult.DeadAreas);
                STLSelectionList = new ObservableCollection<STLResidualMaterialSelectionViewModel>(cachedResult.StlSelectionList);

                foreach (int key in deadAreas.Keys)
                {
                    short w_ID = World3D.Instance.Add3Delement(simulator, deadAreas[key].STLFile, World3D.Instance.Typ3D.DeadArea,
                                                               blank.GetShape(0), 1, 0, 0, null, true);
                    deadAreas[key].worldId = w_ID;
                }

                bool residualMaterialSTLFilesAreNew = true;

                foreach (STLResidualMaterialSelectionViewModel stlSelectionVM in STLSelectionList)
                {
                    if (stlSelectionVM.FtSTL != null)
                    {
                        // More than one FT file means depth layers, which are colored by position.
                        // A single FT file is added as a plain residual-material mesh on the
                        // active shape.
                        if (stlSelectionVM.FtSTL.Count > 1)
                        {
                            for (int i = 0; i < stlSelectionVM.FtSTL.Count; i++)
                            {
                                short worldID = LoadResidualMaterialInBlankInfo((short)(i + 1), stlSelectionVM.FtSTL[i].STLFile, stlSelectionVM.FtSTL.Count, residualMaterialSTLFilesAreNew);
                                // This flag is shared across all entries, so only the first depth
                                // layer of the whole replay gets the true value.
                                residualMaterialSTLFilesAreNew = false;
                                stlSelectionVM.FtSTL[i].worldId = worldID;
                            }
                        }
                        else
                        {
                            for (int i = 0; i < stlSelectionVM.FtSTL.Count; i++)
                            {
                                short worldID = World3D.Instance.Add3Delement(simulator, stlSelectionVM.FtSTL[i].STLFile,
                                World3D.Instance.Typ3D.ResidualMaterial, blank.GetShape(blank.ActiveShapeIndex), 1, 0, 0, null, false);
                                stlSelectionVM.FtSTL[i].worldId = worldID;
                            }
                        }
                    }

                    // Computed once per entry and reused for the workspace and the original mesh.
                    // It requires WorkIndex to still be valid in blank.ActualWorks.
                    float[,] trans = Material.GetTransformedTransformationMatrixForFlipSide(blank.ActualWorks[stlSelectionVM.WorkIndex], blank.GetShape(0).MaterialID,
                                                                                            blank.GetCalculatedJobsDirectory(), blank.MachineIndex);

                    if (stlSelectionVM.Workspace != null)
                    {
                        short w_ID = World3D.Instance.Add3Delement(simulator, stlSelectionVM.Workspace.STLFile, World3D.Instance.Typ3D.WorkSpace,
                                                              blank.GetShape(blank.ActiveShapeIndex), Mousecontrol.Instance.SelWork, 0, 0, null, false);

                        Viewer.SetTransformation(simulator, w_ID, trans);
                        stlSelectionVM.Workspace.worldId = w_ID;
                    }
                    UpdateOriginalStlVisibility(stlSelectionVM, trans);
                }
                return cachedResult;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
                return null;
            }
        }

        protected void UpdateRemainingMaterialCompareAll()
        {
            // All returns true on an empty list, so a blank with no entries ticks compare-all.
            RemainingMaterialCompareAll = STLSelectionList.All(stl => stl.CompareWithOriginal);
        }

        protected void UpdateOriginalStlVisibilities()
        {
            foreach (STLResidualMaterialSelectionViewModel stlSelectionVM in STLSelectionList)
            {
                UpdateOriginalStlVisibility(stlSelectionVM);
            }
        }

        /// <summary>
        /// Rebuilds one entry's original mesh. Any existing instance is always removed, and a new
        /// one is added only while CompareWithOriginal is true, transformed by the given matrix or
        /// by the work's flip-side matrix. Returns the compare flag.
        /// </summary>
        protected bool UpdateOriginalStlVisibility(STLResidualMaterialSelectionViewModel stl,
            float[,] meshTransformationMatrix = null)
        {
            if (stl.DisplaySTL.worldId != -1)
            {
                World3D.Instance.Remove3DID(simulator, stl.DisplaySTL.worldId);
                stl.DisplaySTL.worldId = -1;
            }

            if (stl.CompareWithOriginal)
            {
                short w_ID = World3D.Instance.Add3Delement(simulator, stl.DisplaySTL.STLFile, World3D.Instance.Typ3D.OriginalCalculatedSTL,
                                                               blank.GetShape(blank.ActiveShapeIndex), 1, 0, 0, null, false);
                if (meshTransformationMatrix == null)
                {
                    meshTransformationMatrix = Material.GetTransformedTransformationMatrixForFlipSide(blank.ActualWorks[stl.WorkIndex], blank.GetShape(0).MaterialID,
                                                                                                     blank.GetCalculatedJobsDirectory(), blank.MachineIndex);
                }

                Viewer.SetTransformation(simulator, w_ID, meshTransformationMatrix);
                stl.DisplaySTL.worldId = w_ID;
            }

            return stl.CompareWithOriginal;
        }

        /// <summary>
        /// Looks up the dead-area file name for the index and resolves it under the blank's
        /// original archive folder. A mesh is added only when the file exists; it is stored under
        /// the index and replaces any earlier dictionary entry without removing its mesh.
        /// </summary>
        private void DisplayDeadArea(int index)
        {
            string tempfilename;
            string tempfilenameShort;
            string dead_filename;
            string BlockName;
            DentalCAM.ViewModels.Module.DeadArea.DeadAreas.GetDeadAreaFileNames((short)index, out tempfilenameShort, out tempfilename, out dead_filename, out BlockName);
            dead_filename = blank.OriginalBlankArchive + "\\" + dead_filename;
            if (File.Exists(dead_filename))
            {
                short w_ID = World3D.Instance.Add3Delement(simulator, dead_filename, World3D.Instance.Typ3D.DeadArea, blank.GetShape(0), 1, 0, 0, null, true);
                deadAreas[index] = new DisplayedSTL(dead_filename, w_ID);
            }
        }

        /// <summary>
        /// Removes the original meshes of every work whose FT.stl now exists, or of every work when
        /// force is true, so computed results replace the previews.
        /// </summary>
        public void ClearOriginalJobFiles(bool force = false)
        {
            // Counts only works that pass the material check, as CreateOriginalStls does when the
            // calculated jobs directory exists, so each count matches the key that was stored for
            // that work.
            int originalSTLIndex = 0;
            for (int i = 0; i < blank.ActualWorks.Count; i++)
            {
                Work work = blank.ActualWorks[i];
                List<Blank.Shape> shapes = blank.GetShapes();
                int shape = Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
                if (shape > 0)
                {
                    shape--;
                }

                // Unlike LoadJobInBlank, this does not check that the shape index is in range
                // before indexing shapes.
                if (blank.GetMaterialID(blank.ActiveShapeIndex, true) != shapes[shape].MaterialID)
                {
                    continue;
                }

                if ((File.Exists(work.WorkFolder + "\\FT.stl") || force) && OriginalWorkSTLs.ContainsKey((short)originalSTLIndex))
                {
                    foreach (short id in OriginalWorkSTLs[(short)originalSTLIndex])
                    {
                        World3D.Instance.Remove3DID(simulator, id);
                    }

                    OriginalWorkSTLs.Remove((short)originalSTLIndex);
                }
                originalSTLIndex++;
            }
        }

        /// <summary>
        /// Stops the refresh loop: the loop sees the changed generation on its next check, which
        /// comes within about 500 ms. It also allows a new RefreshUntilCalculationEnds to start.
        /// </summary>
        public void HaltRefresh()
        {
            isRefreshing = false;
            _refreshGeneration++; // stops any running refresh loop
        }

        /// <summary>
        /// Marks a refresh as active without starting a loop, which makes
        /// RefreshUntilCalculationEnds do nothing until HaltRefresh runs.
        /// </summary>
        public void AllowRefresh()
        {
            isRefreshing = true;
        }

        /// <summary>
        /// Rebuilds the scene for a running calculation, then keeps refreshing it whenever the
        /// FT-ready signal fires. It starts only when no refresh is active. The order matters: the
        /// scene is cleared and the blank re-added before originals or results are loaded.
        /// </summary>
        public async void RefreshUntilCalculationEnds()
        {
            if (!isRefreshing)
            {
                // The incremented value becomes this loop's token. Any later HaltRefresh or
                // refresh start changes the field and ends this loop.
                int myGeneration = Interlocked.Increment(ref _refreshGeneration);
                Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.CalculationTab);
                ClearVisualizer();
                AddBlankToVisualizer();
                // Only the id map is cleared here; this does not remove the meshes the ids point
                // to.
                OriginalWorkSTLs.Clear();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Mediator.Instance.Send("PropertiesAndJobViewModelBottomViewClick");
                    Mediator.Instance.Send("PropertiesAndJobViewModelTopViewClick");
                }
                );

                // Original previews are built only when none exist yet, the active work has no
                // FT.stl and the calculation has not failed. Otherwise stale originals are cleared
                // and the results loaded.
                if (!ShouldCreateOriginalStls())
                {
                    ClearOriginalJobFiles();
                    LoadJobInBlank();
                }
                else
                {
                    CreateOriginalStls();
                }

                // Set before the wait, so further calls are ignored while this loop runs.
                isRefreshing = true;

                // Waits 1.5 s before polling. Each pass blocks for up to 500 ms on the global
                // signal, so a generation change is noticed within that time.
                await Task.Delay(1500).ContinueWith(async x =>
                {
                    // Blocking wait up to 500 ms. We wait for a new signal instead of polling files.
                    while (_refreshGeneration == myGeneration)
                    {
                        try
                        {
                            bool signaled = GlobalSignal.GetInstance(GlobalSignalInstance.MwFtStlReady).WaitOne(500);
                            if (_refreshGeneration != myGeneration) // checking if another refresh has been called in my absence
                                break;
                            if (!signaled) // no event, retry
                                continue;
                            // Reloads only while this loop is still current and side tab 2 is
                            // selected. A signal that arrives while another tab is selected is
                            // used up without a reload.
                            if (_refreshGeneration == myGeneration && Convert.ToInt32(Mediator.Instance.Send("MainGetMainSideTabSelectedIndex")) == 2)
                            {
                                // Refresh touches scene and bound collections, so it runs through
                                // the application dispatcher.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    Refresh();
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            ExceptionHandler.TraceException(ex);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Decides whether original previews should be built. It picks the last work whose shape
        /// index equals ActiveShapeIndex, decrementing ReferencePoint only for block-shaped
        /// materials, and returns true only when no originals exist, that work folder has no FT.stl
        /// and the calculation has not failed or been cancelled.
        /// </summary>
        public bool ShouldCreateOriginalStls()
        {
            if (blank == null || blank.ActualWorks.Count == 0)
            {
                return false;
            }

            Work currentWork = null;
            foreach (Work work in blank.ActualWorks)
            {
                int shape = Convert.ToInt32(work.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
                if (Material.GetMaterialShape(blank.GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Block)
                {
                    shape--;
                }
                if (shape == blank.ActiveShapeIndex)
                {
                    currentWork = work;
                }
            }

            string workFolder = currentWork?.WorkFolder;

            return OriginalWorkSTLs.Keys.Count == 0 && !File.Exists(workFolder + "\\FT.stl") && !blank.ErrorOrCanceledCalculation;
        }

        /// <summary>
        /// Loads every eligible work's geometry and bars into the scene as original previews and
        /// records their ids in OriginalWorkSTLs under keys 0, 1, 2 and so on. Works on other
        /// materials are skipped only when the calculated jobs directory exists. Adding the same
        /// key twice throws, so OriginalWorkSTLs must be empty before this runs.
        /// </summary>
        public void CreateOriginalStls()
        {
            short id = 0;
            bool reloadFTMeshes = Directory.Exists(blank.GetCalculatedJobsDirectory());

            foreach (Work work2 in blank.ActualWorks)
            {
                Work currentWork = work2;

                List<Blank.Shape> shapes = blank.GetShapes();
                int shape = Convert.ToInt32(work2.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
                if (shape > 0)
                {
                    shape--;
                }

                if ((blank.GetMaterialID(blank.ActiveShapeIndex, true) != shapes[shape].MaterialID) & reloadFTMeshes)
                {
                    continue;
                }

                float[,] trans = null;
                currentWork.SendTransMatrix(ref trans);

                // This flip-side matrix positions both the bars and the work below; it is passed
                // by ref to the bar loader.
                float[,] transform = Material.GetTransformedTransformationMatrixForFlipSide(work2, blank.GetMaterialID(-1, true), blank.GetCalculatedJobsDirectory(), blank.MachineIndex);
                List<short> wids = new List<short>();

                // True only when every shape's material uses the BlockGrinding strategy (and also
                // for an empty shape list). Its negation is passed as the last argument to
                // LoadWorkInBlank.
                bool anyBlockStrategyExists = (blank != null ? blank.GetShapes() : new List<Blank.Shape>())
                    .All(aShape => Material.GetStrategieTyp(Material.GetMaterialIndex(aShape.MaterialID)) == ParameterAddresses.CAMStrategyType.BlockGrinding);
                wids = World3D.Instance.LoadWorkInBlank(currentWork, simulator, blank,
                                                                0, blank.GetWFolname(currentWork).ToString(), 0, 0, 0, 1, 0, 0, 0, false, !anyBlockStrategyExists);
                int nest = Convert.ToInt32(currentWork.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFolderName).ToString().Substring(1));
                List<Steg3D> barsAsList7 = work2.GetBarsAsList();
                for (int k = 0; k < barsAsList7.Count(); k++)
                {
                    // Each bar gets its own world id, stored with the work's meshes so removing
                    // the key removes the bars too.
                    short wid = StegUtils.LoadBarIn3DWorld(barsAsList7[k], ref transform, simulator, blank, work2);
                    wids.Add(wid);
                }

                // Applies the flip-side transform to the work meshes after the bars are placed.
                World3D.Instance.TransformWork(simulator, ref currentWork, transform, 1, 0, 0, 0, false, blank);
                OriginalWorkSTLs.Add(id, wids);
                id++;
            }

        }

        /// <summary>
        /// Removes blank, clamping devices, dead areas and workspaces from the scene by type, then
        /// removes the job meshes by id. keepSTLList keeps the entries for reuse. With no simulator
        /// nothing happens.
        /// </summary>
        public void ClearVisualizer(bool keepSTLList = false)
        {
            if (simulator != null)
            {
                World3D.Instance.Remove3D(simulator, World3D.Instance.Typ3D.Blank);
                World3D.Instance.Remove3D(simulator, World3D.Instance.Typ3D.ClampingDeviceB);
                World3D.Instance.Remove3D(simulator, World3D.Instance.Typ3D.ClampingDeviceM);
                World3D.Instance.Remove3D(simulator, World3D.Instance.Typ3D.DeadArea);
                World3D.Instance.Remove3D(simulator, World3D.Instance.Typ3D.WorkSpace);
                RemoveAllJobSTLs(keepSTLList);
            }
        }

        /// <summary>
        /// Recreates the blank in the scene. Wireframe is switched off only when shape 0's material
        /// uses BlockGrinding.
        /// </summary>
        public void AddBlankToVisualizer()
        {
            blank.InitializeVisualizer(0, simulator);

            bool wireframeOn = true;
            wireframeOn = !(Material.GetStrategieTyp(Material.GetMaterialIndex(
                                                        (blank != null ? blank.GetShape(0) : new Blank.Shape()).MaterialID
                                                                              )) == ParameterAddresses.CAMStrategyType.BlockGrinding);

            // show blank - turn on/off wireframe mode for blocks
            World3D.Instance.VisSetChange(simulator, 1, 1, 0, Convert.ToByte(wireframeOn));
            World3D.Instance.BlankShift(simulator, 1, blank.GetShape(0).MaterialID);
        }

        /// <summary>
        /// Reloads the result meshes after an FT-ready signal. It runs only when a blank is set,
        /// Main.IsAlreadyRunning() is true and side tab 2 is selected.
        /// </summary>
        private void Refresh()
        {
            int mainSelectedIndex = Convert.ToInt32(Mediator.Instance.Send("MainGetMainSideTabSelectedIndex"));
            if (blank != null && Main.IsAlreadyRunning() &&
                mainSelectedIndex == 2)
            {
                try
                {
                    // The simulator is fetched again from the calculation tab before each reload,
                    // so this view model always draws into that tab's scene.
                    simulator = Mediator.Instance.Send("CalculationTabGetBlankInfoSimulator") as MeldeRix.CNCSim.Simulator;
                    // Entries are kept, so LoadJobInBlank reuses them by WorkIndex instead of
                    // building duplicates. Originals whose FT.stl now exists are removed before
                    // the reload.
                    RemoveAllJobSTLs(true);
                    ClearOriginalJobFiles();
                    LoadJobInBlank();
                }
                catch (Exception ex)
                {
                    // On failure the whole scene is cleared, so a half-loaded state is not left on
                    // screen.
                    ClearVisualizer();
                    ExceptionHandler.TraceException(ex);
                }
            }
        }

        /// <summary>
        /// Reads an FT mesh and its extent under the global semaphore that guards MW_DataGen.ReadSTL,
        /// which is not thread safe. If the semaphore is not free within 10 s, the mesh is silently
        /// not loaded. The semaphore is released before the caller's UI-thread call, so the scene
        /// update does not hold the reader lock.
        /// </summary>
        private static bool ReadFtStl(string stlFile, out float[] extension)
        {
            extension = null;
            if (!GlobalSemaphore.GetInstance(GlobalSemaphoreInstance.MW_DataGenSTL_1).WaitOne(10000))
                return false;
            try
            {
                // Only the extent leaves this method; Add3Delement later receives the file path
                // rather than the parsed mesh.
                if (MW_DataGen.ReadSTL(stlFile, out tdFe[] tdFeArray, out ColoredMeshf _, false) != 1)
                    return false;
                MW_DataGen.GetSTLExtension(tdFeArray, out extension);
                return true;
            }
            finally
            {
                GlobalSemaphore.GetInstance(GlobalSemaphoreInstance.MW_DataGenSTL_1).Release();
            }
        }

        /// <summary>
        /// Removes the entry's FT meshes from the scene and empties its list.
        /// </summary>
        private static void RemoveFtMeshes(MeldeRix.CNCSim.Simulator simulator, STLResidualMaterialSelectionViewModel entry)
        {
            foreach (var displayedStl in entry.FtSTL)
                if (displayedStl.worldId != -1)
                    World3D.Instance.Remove3DID(simulator, displayedStl.worldId);
            // Emptying the list after removal keeps removed world ids from being reused by later
            // lookups or removals.
            entry.FtSTL.Clear();
        }

        /// <summary>
        /// Replaces an entry's FT meshes with the depth layers FTS_01 to FTS_15 found in the
        /// folder, each colored by its number. Missing numbers are skipped. The extent is then read
        /// from FT.stl in the parent of the given folder.
        /// </summary>
        private void LoadResidualMaterialDepth(string residualMaterialFolder, ref bool reloadFTMeshes, STLResidualMaterialSelectionViewModel stlSelectionVM = null)
        {
            // Total count of FTS_ files, passed to the color function as the layer count; it may
            // differ from the number of files loaded below.
            int num = Directory.GetFiles(residualMaterialFolder, "FTS_*").Length;
            if (stlSelectionVM != null)
                RemoveFtMeshes(simulator, stlSelectionVM);
            for (int i = 1; i <= 15; i++)
            {
                // Builds the name from the layer number passed through Format.fctAddZeros with
                // width 2.
                string text = residualMaterialFolder + "\\FTS_" + Format.fctAddZeros(i.ToString(), 2) + ".stl";
                if (File.Exists(text))
                {
                    short worldID = LoadResidualMaterialInBlankInfo((short)i, text, num, reloadFTMeshes);
                    // Only the first file loaded gets the incoming value. The false is written
                    // back through ref, so it also applies to later works in the caller.
                    reloadFTMeshes = false;
                    if (stlSelectionVM != null)
                        stlSelectionVM.FtSTL.Add(new DisplayedSTL(text, worldID));
                }
            }
            // The extent is read only when at least one depth layer was loaded; otherwise the
            // entry's Extension keeps its earlier value.
            if (stlSelectionVM.FtSTL.Count > 0 &&
                MW_DataGen.ReadSTL(new DirectoryInfo(residualMaterialFolder).Parent.FullName + "\\FT.stl" ,
                out tdFe[] tdFeArray, out ColoredMeshf tdColoredMeshfObject, false) == 1)
            {
                MW_DataGen.GetSTLExtension(tdFeArray, out float[] extension);
                stlSelectionVM.Extension = extension;
            }
        }

        /// <summary>
        /// Adds one depth-layer mesh and colors it. The file is parsed first only to check that it
        /// is readable; an unreadable file is not added and -1 is returned.
        /// </summary>
        private short LoadResidualMaterialInBlankInfo(short Index, string FN, int numberOfFTFiles, bool reloadFTMeshes)
        {
            short worldID = -1;
            if (MW_DataGen.ReadSTL(FN, out tdFe[] tdFeArray, out ColoredMeshf tdColoredMeshfObject, false) == 1)
            {
                // The bool is passed to Add3Delement as a 1 or 0 byte.
                byte decompose = (byte)(reloadFTMeshes ? 1 : 0);
                worldID = World3D.Instance.Add3Delement(simulator, FN, World3D.Instance.Typ3D.ResidualMaterialDepth, blank.GetShape(0), 0, 0, decompose, null, false);
                // Color depends on the layer number relative to the layer count. The returned int
                // is used as a packed ARGB value.
                int colorForDev = ResidualMaterialColorDisplayer.GetColForDev(Index, numberOfFTFiles);
                Viewer.SetColor(simulator, worldID, Color.FromArgb(colorForDev));
            }

            return worldID;
        }
    }
}
