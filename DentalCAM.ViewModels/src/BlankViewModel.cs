/*
 * Wraps one stored blank, read from its folder, as a bindable list entry and runs the staged
 * loading of that blank into nesting. The constructor reads the blank, then fills the display
 * strings and visibilities from its first shape and material. Loading alternates between UI-thread
 * steps queued through Application.Current.Dispatcher and work on the calling thread. It runs
 * preparation, then ImportObjects, then StartAutoPinningAndAutoPositining, all sharing one
 * cancellation token. Every failure path cancels LoadBlankCancellationTokenSource so that the next
 * token check ends the chain. LoadBlankCompleted and OnLoadBlankCompleted let
 * CancelBlankLoadingAsync wait until a running load has fully stopped.
 */
using DentalCAM.ViewModels.Module;
using DentalCAM.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Unclassified.TxLib;
using System.ComponentModel;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// Most properties pass straight through to Blank or to its first shape. Size and material
    /// fields also keep an "is various" flag, so their localised "various" text can be rebuilt when
    /// the language changes.
    /// </summary>
    public class BlankViewModel : ViewModelBase
    {
        #region Backing fields

        /// <summary>
        /// Computed at the start of StartAutoPinningAndAutoPositining and read later in that
        /// method's dispatcher step, after the user interface has been prepared.
        /// </summary>
        private bool _isAutoPinningEnabled;
        private bool _isAutoNestingEnabled;
        /// <summary>
        /// Reset to false before each automatic positioning run, so a failed or skipped run blocks
        /// automatic pinning for that load.
        /// </summary>
        private bool _wasAutoNestingSuccessful;
        private string _imageSource;
        private string _defaultImageSource;
        private Visibility _imageVisibility;
        private Visibility _defaultImageVisibility;
        /// <summary>
        /// Set by DefineAdditionalParameters when MaterialType holds the "various" text instead of
        /// a material name; RefreshTranslatedStrings reads it.
        /// </summary>
        private bool _isMaterialTypeVarious;
        /// <summary>
        /// True when BlockSize shows the "various" text because more than one non-deleted shape
        /// exists.
        /// </summary>
        private bool _isBlockSizeVarious;
        /// <summary>
        /// True when Diameter shows the "various" text; for prefab blanks this counts every entry
        /// in Shapes.
        /// </summary>
        private bool _isDiameterVarious;
        private string _materialType;
        private string _holderType;
        private string _diameter;
        private string _blockSize;
        private Visibility _heightVisibility;
        private Visibility _blankVisibility;
        private Visibility _materialVisibility;
        private Visibility _holderVisibility;
        private Visibility _diameterVisibility;
        private Visibility _blocksizeVisibility;
        private Visibility _zHeightVisibility;
        private Visibility _thirdColumnVisibility;
        /// <summary>
        /// Mirrors whether Blank.NumberOfWorks is above zero; set in the constructor and kept
        /// current by OnBlankPropertyChanged.
        /// </summary>
        private bool _hasUnfinishedNesting;

        #endregion Backing fields

        #region Instance Properties

        public string ImageSource
        {
            get { return _imageSource; }
            set { _imageSource = value; OnPropertyChanged("ImageSource"); }
        }

        public string DefaultImageSource
        {
            get { return _defaultImageSource; }
            set { _defaultImageSource = value; OnPropertyChanged("DefaultImageSource"); }
        }

        public Visibility ImageVisibility
        {
            get { return _imageVisibility; }
            set { _imageVisibility = value; OnPropertyChanged("ImageVisibility"); }
        }

        public Visibility DefaultImageVisibility
        {
            get { return _defaultImageVisibility; }
            set { _defaultImageVisibility = value; OnPropertyChanged("DefaultImageVisibility"); }
        }

        public string ID
        {
            get { return Blank.ID; }
            // Writes through to the wrapped Blank, so the model value and the binding change
            // together.
            set { Blank.ID = value; OnPropertyChanged("ID"); }
        }

        public string LotNumber
        {
            get { return Blank.LotNumber; }
            set { Blank.LotNumber = value; OnPropertyChanged("LotNumber"); }
        }

        public string BlankNote
        {
            get { return Blank.BlankNote; }
            set { Blank.BlankNote = value; OnPropertyChanged("BlankNote"); }
        }

        public string MaterialType
        {
            get { return _materialType; }
            set { _materialType = value; OnPropertyChanged("MaterialType"); }
        }

        public string HolderType
        {
            get { return _holderType; }
            set { _holderType = value; OnPropertyChanged("HolderType"); }
        }

        /// <summary>
        /// Displayed diameter; the backing field can hold the localised "various" text, which is
        /// never copied into the shape.
        /// </summary>
        public string Diameter
        {
            get { return _diameter; }
            set
            {
                _diameter = value;
                // The comparison uses the translation for the current language. A "various" string
                // from an earlier language would therefore be written into shape 0.
                if (value != Tx.T("Blank.SizeVarious"))
                    Blank.GetShape(0).Diameter = value;
                OnPropertyChanged("Diameter");
            }
        }

        /// <summary>
        /// Displayed block size; DefineAdditionalParameters fills it from the first non-deleted
        /// shape's Diameter.
        /// </summary>
        public string BlockSize
        {
            get { return _blockSize; }
            set
            {
                _blockSize = value;
                // Block size is stored in the Diameter field of shape 0, so this setter and the
                // Diameter setter write the same shape value.
                if (value != Tx.T("Blank.SizeVarious"))
                    Blank.GetShape(0).Diameter = value;
                OnPropertyChanged("BlockSize");
            }
        }

        public string Height
        {
            get
            {
                // The material of shape 0 decides the branch. Block blanks then read the first
                // shape not marked deleted, which need not be shape 0.
                if (Material.GetMaterialShape(Blank.GetShape(0).MaterialID) == ParameterAddresses.CAMMaterialShape.Block)
                    return Blank.Shapes.Where(a => !a.IsDeleted).FirstOrDefault().BlankHeight.ToString();

                return Blank.GetShape(0).BlankHeight.ToString();
            }
            // Convert.ToSingle throws on text that is not a number. The constructor can pass the
            // localised "various" text here when a blank has more than one shape; that text is not
            // written to the shape.
            set
            {
                // Unlike the getter, the setter always targets shape 0, even for block blanks
                // whose first live shape is another one.
                if (value != Tx.T("Blank.SizeVarious"))
                    Blank.GetShape(0).BlankHeight = Convert.ToSingle(value);
                OnPropertyChanged("Height");
            }
        }

        public string RemainingSpace
        {
            get { return Blank.RemainingSpace; }
            set { Blank.RemainingSpace = value; OnPropertyChanged("RemainingSpace"); }
        }

        public string Color
        {
            get
            {
                // Same choice of shape as Height: the first non-deleted shape for block materials,
                // shape 0 for all others.
                if (Material.GetMaterialShape(Blank.GetShape(0).MaterialID) == ParameterAddresses.CAMMaterialShape.Block)
                    return Blank.Shapes.Where(a => !a.IsDeleted).FirstOrDefault().Color;

                return Blank.GetShape(0).Color;
            }
            // Writes to shape 0 whatever the material shape.
            set { Blank.GetShape(0).Color = value; OnPropertyChanged("Color"); }
        }

        public short NumberOfColoredLayers
        {
            get
            {
                // Follows the same block-versus-other rule as Height and Color.
                if (Material.GetMaterialShape(Blank.GetShape(0).MaterialID) == ParameterAddresses.CAMMaterialShape.Block)
                    return Blank.Shapes.Where(a => !a.IsDeleted).FirstOrDefault().NumberOfColoredLayers;

                return Blank.GetShape(0).NumberOfColoredLayers;
            }
            set { Blank.GetShape(0).NumberOfColoredLayers = value; OnPropertyChanged("NumberOfColoredLayers"); }
        }

        public string CreationDate
        {
            get
            {
                // Joined as year/month/day with no zero padding, so single-digit months and days
                // keep one digit.
                return Blank.CreationTime.Year + "/" + Blank.CreationTime.Month + "/" + Blank.CreationTime.Day;
            }
        }

        public DateTime CreationTime
        {
            get
            {
                return Blank.CreationTime;
            }
        }
        public DateTime ModificationTime
        {
            get
            {
                // Computed by the Blank on each read; no change notification is raised for it
                // here.
                return Blank.GetModificationTime();
            }
        }

        public Visibility HeightVisibility
        {
            get { return _heightVisibility; }
            set { _heightVisibility = value; OnPropertyChanged("HeightVisibility"); }
        }

        public Visibility BlankVisibility
        {
            get { return _blankVisibility; }
            set { _blankVisibility = value; OnPropertyChanged("BlankVisibility"); }
        }

        public Visibility MaterialVisibility
        {
            get { return _materialVisibility; }
            set { _materialVisibility = value; OnPropertyChanged("MaterialVisibility"); }
        }

        public Visibility HolderVisibility
        {
            get { return _holderVisibility; }
            set { _holderVisibility = value; OnPropertyChanged("HolderVisibility"); }
        }

        public Visibility DiameterVisibility
        {
            get { return _diameterVisibility; }
            set { _diameterVisibility = value; OnPropertyChanged("DiameterVisibility"); }
        }

        public Visibility BlocksizeVisibility
        {
            get { return _blocksizeVisibility; }
            set { _blocksizeVisibility = value; OnPropertyChanged("BlocksizeVisibility"); }
        }

        public Visibility ZHeightVisibility
        {
            get { return _zHeightVisibility; }
            set { _zHeightVisibility = value; OnPropertyChanged("ZHeightVisibility"); }
        }

        public Visibility ThirdColumnVisibility
        {
            get { return _thirdColumnVisibility; }
            set { _thirdColumnVisibility = value; OnPropertyChanged("ThirdColumnVisibility"); }
        }

        /// <summary>
        /// Bound to the indicator for a blank that already holds works.
        /// </summary>
        public bool HasUnfinishedNesting
        {
            get { return _hasUnfinishedNesting; }
            set
            {
                // Skipping unchanged values avoids a redundant notification each time
                // NumberOfWorks is re-reported with the same sign.
                if (_hasUnfinishedNesting == value)
                    return;

                _hasUnfinishedNesting = value;

                OnPropertyChanged("HasUnfinishedNesting");
            }
        }

        /// <summary>
        /// Created and read in the constructor; the private setter keeps this reference fixed for
        /// the view model's lifetime.
        /// </summary>
        public Blank Blank { get; private set; }

        #endregion

        #region Commands

        /// <summary>
        /// Gets the command which deletes the current blank.
        /// </summary>
        public DelegateCommand DeleteBlankCommand { get; private set; }

        /// <summary>
        /// Gets the command which loads the current blank.
        /// </summary>
        public DelegateCommand LoadBlankCommand { get; private set; }

        /// <summary>
        /// Gets the command which shows the details of the current blank.
        /// </summary>
        public DelegateCommand DetailButtonPressedCommand { get; private set; }

        #endregion Commands

        #region Auxiliary properties

        /// <summary>
        /// Gets or sets the cancellation token source that can cancel the task for
        /// loading the current blank.
        /// </summary>
        protected CancellationTokenSource LoadBlankCancellationTokenSource { get; set; } = new CancellationTokenSource();

        /// <summary>
        /// Gets or sets the event which is signaled when the task for loading the current
        /// blank has completed.
        /// </summary>
        protected ManualResetEventSlim LoadBlankCompleted { get; set; } = new ManualResetEventSlim(true);

        #endregion Auxiliary properties

        #region Construction and destruction

        /// <summary>Initializes a new instance of the <see cref="BlankViewModel"/>
        /// class.</summary>
        /// <param name="folderName"></param>
        public BlankViewModel(string folderName)
        {
            // Set up commands.
            DeleteBlankCommand = new DelegateCommand(OnDeleteBlank);
            // The load command goes through the object overload, which replaces the cancellation
            // source before it starts the async load.
            LoadBlankCommand = new DelegateCommand(OnLoadBlank);
            DetailButtonPressedCommand = new DelegateCommand(OnDetailButtonPressed);

            // Register messages.
            Minidiator.Register("BlankDetailsPressed", OnDetailPressed);

            // Register additional messages.
            Minidiator.Register("LanguageChanged", OnLanguageChanged);

            // Blank is read before the subscription, so changes made while reading do not reach
            // OnBlankPropertyChanged. That is why HasUnfinishedNesting is set explicitly right
            // after reading.
            BlankVisibility = Visibility.Visible;
            Blank = new Blank();

            Blank.ReadBlank(folderName);
            HasUnfinishedNesting = Blank.NumberOfWorks > 0;
            Blank.PropertyChanged += OnBlankPropertyChanged;

            // Runs last because it reads the shapes and material IDs that ReadBlank has just
            // filled in.
            DefineAdditionalParameters(Blank.SoftwareVersion);
        }

        #endregion Construction and destruction

        /// <summary>
        /// Performs actions when the property of the current blank object changed.
        /// </summary>
        /// <param name="sender">the sender</param>
        /// <param name="e">the event parameters</param>
        private void OnBlankPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a work count change matters; for example, going from 1 work to 0 clears
            // HasUnfinishedNesting.
            if (e.PropertyName == "NumberOfWorks")
            {
                HasUnfinishedNesting = Blank.NumberOfWorks > 0;
            }
        }

        /// <summary>
        /// Loads the current blank.
        /// </summary>
        /// <param name="index">The index of the current blank.</param>
        /// <param name="isPrefabBlank">Indicates whether the command target is a prefab object.</param>
        /// <param name="wait">Indicates whether to wait after the tab has been jumped.</param>
        /// <param name="isCalledFromBlankInfo">A value indicating whether the command is called from the blank details view.</param>
        public async Task<bool> OnLoadBlank(short index, bool isPrefabBlank, bool wait = false, bool isCalledFromBlankInfo = false)
        {
            // The token is captured once at the start. A later replacement of the source by
            // OnLoadBlank(object) therefore does not affect this run, but cancelling the current
            // source does.
            CancellationToken cancellationToken = LoadBlankCancellationTokenSource.Token;
            // Stays 0 throughout, so every failure path sends the top tab control back to index 0.
            int previousTab = 0;
            try
            {
                // A fresh, unsignalled event makes CancelBlankLoadingAsync wait until
                // OnLoadBlankCompleted signals the end of this load.
                LoadBlankCompleted = new ManualResetEventSlim();
                // Lets other parts cancel this load through a message. OnLoadBlankCompleted
                // removes the registration again.
                Minidiator.Register("BlankViewModel.CancelBlankLoadingAsync", a => CancelBlankLoadingAsync());

                // Becomes 1 once any item reports a successful skip, and is then passed to the
                // importability checks for the items after it.
                byte skipMessage = 0;
                List<PrefabViewModel> prefabs = null;
                List<STLFileViewModel> stls = null;
                IEnumerable<STLFileViewModelBase> unifiedList = null;
                bool isPrefab = false;
                bool isBlock = false;

                cancellationToken.ThrowIfCancellationRequested();

                // Prepare another task.
                bool prepareSucceeded = false;
                // All preparation runs on the UI thread at background priority. Returning early
                // from this lambda does not end OnLoadBlank; each early exit cancels the token
                // source so that the check after the call ends the load.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        Minidiator.Send("MainUpdateIsMainNavigationPanelEnabled", false);
                        Minidiator.Send("SetIsWindowLoading", true);

                        // Prevent user to load blanks while in CAM.
                        if (Blank != null && Blank.IsBeingUsed)
                        {
                            string noValue = "";
                            var result = MessageWindowLogic.OpenDialog(
                                Language.GEx(716).ToString(), (short)MessageWindowLogic.Style.Error, ref noValue);

                            Minidiator.Send("SetIsWindowLoading", false);
                            // Cancelling here, not throwing, lets the finally block re-enable
                            // navigation and clear the loading indicator before the outer check
                            // aborts.
                            LoadBlankCancellationTokenSource.Cancel();
                            return;
                        }

                        Minidiator.Send("MainUpdateIsNestingHitTestVisible", true);
                        Minidiator.Send("PropertiesClearSTLSelectionList");
                        Mediator.Instance.Send("PropertiesUpdateMainNestingTabIndex", 0);
                        Minidiator.Send("SetIsWindowLoading", true);

                        cancellationToken.ThrowIfCancellationRequested();
                        // Resets the nesting state before the new blank is loaded into it; the
                        // token checks on both sides allow cancellation just before and just after
                        // this step.
                        Nesting.Reset_Renamed(0, Nesting.GetBlank() == null, true);
                        cancellationToken.ThrowIfCancellationRequested();

                        // Blocks the UI thread for half a second while the loading indicator is
                        // shown.
                        System.Threading.Thread.Sleep(500);

                        // Set active blank here.
                        Minidiator.Send("SetIsWindowLoading", true);
                        // Both lines read the same series setting and convert it to a short; one
                        // gives the series name, the other its index.
                        Blank.MachineType = OEM.Instance.Seriesname(Convert.ToInt16(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()));
                        Blank.MachineIndex = Convert.ToInt16(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal());

                        Nesting.LoadBlank(Blank.FolderName, index, 0, 0, true, Blank);
                        Blank.IsNested = true;
                        Blank.IsBeingUsed = true;

                        // Strips only trailing spaces from the note; a null note stays null
                        // because of the null-conditional operator.
                        BlankNote = BlankNote?.TrimEnd(' ');

                        Minidiator.Send("PropertiesAndJobDetailsBlankLoaded", Blank);
                        World3D.Instance.isNewBlankUsed = true;
                        Minidiator.Send("PropertiesNestingAndBarsSelectedIndexUpdated", 0);
                        Minidiator.Send("PropertiesNestingAndBarsUpdateAutomaticPositioningPanelVisibility");

                        // The same message is read as a prefab list or an STL list. If the
                        // returned object is not of the expected type, the as-cast yields null and
                        // the empty-list fallback below applies.
                        if (isPrefabBlank) prefabs = Mediator.Instance.Send("BlankTabSelectedSTLs") as List<PrefabViewModel>;
                        else stls = Mediator.Instance.Send("BlankTabSelectedSTLs") as List<STLFileViewModel>;
                        // STL selections win over prefab selections; a prefab list is viewed
                        // through its common base type so both kinds can take the same path.
                        unifiedList = stls ?? (prefabs?.Cast<STLFileViewModelBase>());

                        if (unifiedList == null)
                        {
                            unifiedList = new List<STLFileViewModel>();
                        }

                        // The count is taken before appending, so only the originally selected
                        // items are expanded. For example, 2 selected items where the first has 1
                        // additional STL give 3 entries. The loop still runs only for i = 0 and 1,
                        // and the appended STL is not expanded again.
                        int stlCount = unifiedList.Count();
                        for (int i = 0; i < stlCount; i++)
                        {
                            foreach (var item in unifiedList.ElementAt(i).AdditionalSTLs)
                            {
                                // Append builds a new lazy sequence around the old one, so each
                                // pass adds one more layer that later Count and ElementAt calls
                                // walk through.
                                unifiedList = unifiedList.Append(item);
                            }
                        }

                        var shape = Blank.GetShape(0);
                        // Both flags come from shape 0's material and are handed on to
                        // StartAutoPinningAndAutoPositining.
                        isPrefab = Material.GetMaterialShape(shape.MaterialID) == ParameterAddresses.CAMMaterialShape.Prefab;
                        isBlock = Material.GetMaterialShape(shape.MaterialID) == ParameterAddresses.CAMMaterialShape.Block;

                        // STL importability check
                        if (unifiedList.Count() > 1 && Material.MaterialIsIOP(Nesting.GetMaterialID()) == 1)
                        {
                            string noValue = "";
                            var result = MessageWindowLogic.OpenDialog(
                                Tx.T("Too many STLs"), (short)MessageWindowLogic.Style.Error, ref noValue);

                            // IsBeingUsed was set just above, so it is cleared again before the
                            // abort; otherwise the blank would stay locked against later loads.
                            Blank.IsBeingUsed = false;
                            Minidiator.Send("SetIsWindowLoading", false);
                            LoadBlankCancellationTokenSource.Cancel();
                            return;
                        }

                        // Passed by ref and not reset between items, so the value one call leaves
                        // behind is the input for the next call.
                        bool skippedSuccessfully = false;
                        foreach (STLFileViewModelBase pm in unifiedList)
                        {
                            // A result of 0 with no successful skip aborts the whole load. A
                            // skipped item lets the loop continue.
                            if (pm.CheckImportable(shape.MaterialID, skipMessage, ref skippedSuccessfully) == 0 && !skippedSuccessfully)
                            {
                                Blank.IsBeingUsed = false;
                                Minidiator.Send("SetIsWindowLoading", false);
                                // For block materials the failing item is first unassigned on its
                                // own, and after the cancel all block STLs are unassigned.
                                if (Material.GetMaterialShape(Blank.GetMaterialID()) == ParameterAddresses.CAMMaterialShape.Block)
                                {
                                    Mediator.Instance.Send("BlockWorkflowUnassignBlockStls", pm);
                                }

                                LoadBlankCancellationTokenSource.Cancel();
                                if (Material.GetMaterialShape(Blank.GetMaterialID()) == ParameterAddresses.CAMMaterialShape.Block)
                                {
                                    Mediator.Instance.Send("UnassignBlockStls", true);
                                }
                                return;
                            }

                            if (skippedSuccessfully)
                                skipMessage = 1;
                        }

                        // Publishes the total to import, counting additional STLs, and resets the
                        // imported counter to 0. ImportObjects then counts upward.
                        Minidiator.Send("BlankViewModel.OnObjectsCountChanged", unifiedList.Count());
                        Minidiator.Send("BlankViewModel.OnImportedObjectsCountChanged", 0);

                        Minidiator.Send("MainTopTabControlSelectedIndexUpdated", 2);

                        prepareSucceeded = true;
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // nothing
                    }
                    catch (Exception e)
                    {
                        // Any other error is shown and turned into a cancellation, which the check
                        // after this Invoke turns into a false result.
                        Minidiator.Send("SetIsWindowLoading", false);
                        ExceptionHandler.ShowException(e);
                        LoadBlankCancellationTokenSource.Cancel();
                    }
                    finally
                    {
                        // Navigation is re-enabled on every path. The loading indicator stays on
                        // only when preparation succeeded, because the import steps take it over.
                        Minidiator.Send("MainUpdateIsMainNavigationPanelEnabled", true);
                        if (!prepareSucceeded)
                        {
                            Minidiator.Send("SetIsWindowLoading", false);
                        }
                    }
                }, DispatcherPriority.Background, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();
                // A fixed two-second pause on the calling thread between preparation and import;
                // the checks around it abort if the load was cancelled meanwhile.
                System.Threading.Thread.Sleep(2000);
                cancellationToken.ThrowIfCancellationRequested();

                #region Import

                // Import, automatic placement and the workspace status update run in this order;
                // each step stops at the next token check once an earlier step has cancelled the
                // source.
                Action importOp = () =>
                {
                    try
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Minidiator.Send("MainUpdateIsMainNavigationPanelEnabled", false);
                        });

                        cancellationToken.ThrowIfCancellationRequested();
                        // wasSuccess stays false when ImportObjects leaves through an exception.
                        // Here, though, any exception skips the next call as well.
                        ImportObjects(unifiedList, previousTab, cancellationToken, out bool wasSuccess);

                        cancellationToken.ThrowIfCancellationRequested();
                        StartAutoPinningAndAutoPositining(unifiedList, stls, isPrefab, isBlock, wasSuccess, previousTab, cancellationToken);

                        CheckIfAllMaterialsAreGrinding(isBlock);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // Signals LoadBlankCompleted so a waiting CancelBlankLoadingAsync can
                        // return.
                        OnLoadBlankCompleted(false);
                    }
                    catch (Exception e)
                    {
                        LoadBlankCancellationTokenSource.Cancel();
                        ExceptionHandler.ShowException(e);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Minidiator.Send("MainTopTabControlSelectedIndexUpdated", previousTab);
                        });
                        OnLoadBlankCompleted(false);
                    }
                    finally
                    {
                        // Runs on every path, so the navigation panel that was disabled above is
                        // enabled again.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Minidiator.Send("MainUpdateIsMainNavigationPanelEnabled", true);
                        });
                    }
                };

                #endregion Import

                #region Wait

                // From the blank details view only the preparation runs; the blank counts as
                // loaded and no objects are imported.
                if (!isCalledFromBlankInfo)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Without wait the import is started and not awaited, so this method returns
                    // true while the import still runs. Import failures are then handled only
                    // inside importOp.
                    if (wait == true)
                        await Task.Factory.StartNew(importOp, cancellationToken);
                    else
                        Task.Factory.StartNew(importOp, cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();
                }
                else
                    OnLoadBlankCompleted(true);

                #endregion Wait
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Reached when preparation, a pause or the start of the import was cancelled; the
                // load reports false.
                OnLoadBlankCompleted(false);
                return false;
            }
            catch (Exception exception)
            {
                // Cancelling first makes any still-running step stop at its next token check
                // before the error is shown.
                LoadBlankCancellationTokenSource.Cancel();
                DentalCAM.Utils.ExceptionHandler.ShowException(exception);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Minidiator.Send("MainTopTabControlSelectedIndexUpdated", previousTab);
                });
                // Completes the load on this path too, so a pending cancel request does not wait
                // forever.
                OnLoadBlankCompleted(false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Imports each object into the nested blank. The import itself runs on the calling thread;
        /// each result is then added to the works and the lists on the UI thread. wasSuccess
        /// becomes true only when every object passed and the token was never cancelled.
        /// </summary>
        protected void ImportObjects(IEnumerable<STLFileViewModelBase> unifiedList, int previousTabIndex, CancellationToken cancellationToken, out bool wasSuccess)
        {
            wasSuccess = false;

            bool initSucceeded = false;
            // Rebuilds the STL selection list from the works the blank already holds before new
            // ones are added.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    Minidiator.Send("SetIsWindowLoading", true);
                    Minidiator.Send("PropertiesClearPrefabList");

                    foreach (Work work in Blank.ActualWorks)
                    {
                        Minidiator.Send("PropertiesSTLSelectionListItemAdded", work);
                    }

                    Minidiator.Send("PropertiesResetSTLSelection");
                    initSucceeded = true;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // nothing
                }
                catch (Exception e)
                {
                    // The error is turned into a cancellation, which the token check after this
                    // Invoke turns into an exception for the caller.
                    LoadBlankCancellationTokenSource.Cancel();

                    Minidiator.Send("SetIsWindowLoading", false);
                    ExceptionHandler.ShowException(e);
                    Minidiator.Send("MainTopTabControlSelectedIndexUpdated", previousTabIndex);
                }
                finally
                {
                    if (!initSucceeded)
                    {
                        Minidiator.Send("SetIsWindowLoading", false);
                    }
                }
            }, DispatcherPriority.Background, cancellationToken);

            // Stops before importing anything if the list rebuild failed or the load was
            // cancelled.
            cancellationToken.ThrowIfCancellationRequested();

            int stlNum = 0;
            foreach (STLFileViewModelBase pm in unifiedList)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Runs off the UI thread; only the resulting work is passed to the dispatcher
                // below.
                Work work = Nesting.GetBlank().ImpInBlank(pm.Name, pm);

                cancellationToken.ThrowIfCancellationRequested();

                bool stlSucceeded = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // The work is added to the blank returned by Nesting.GetBlank, which after
                        // preparation is expected to be the blank loaded into nesting.
                        Nesting.GetBlank().ActualWorks.Add(work);

                        Minidiator.Send("PropertiesSTLSelectionListItemAdded", work);
                        // The index is looked up after the add, so it refers to the work's place
                        // in the current list.
                        short index = GlobalV.Mp.GetWorkIndex(work);
                        Minidiator.Send("PropertiesSetWorksToolSelectionToMaterialDefault", index);
                        // The remaining area is recalculated after each added work and shown as a
                        // percentage.
                        RemainingSpace = Blank.ConvertRemainingAreaToPercetages(Blank.CalculateRemainingArea(work));

                        // The counter goes up before sending, so the third imported object reports
                        // 3.
                        Minidiator.Send("BlankViewModel.OnImportedObjectsCountChanged", ++stlNum);

                        stlSucceeded = true;
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // nothing
                    }
                    catch (Exception e)
                    {
                        // A failure for one object cancels the source, so the next token check in
                        // the loop stops the remaining imports.
                        LoadBlankCancellationTokenSource.Cancel();

                        Minidiator.Send("SetIsWindowLoading", false);
                        ExceptionHandler.ShowException(e);
                        Minidiator.Send("MainTopTabControlSelectedIndexUpdated", previousTabIndex);
                    }
                    finally
                    {
                        if (!stlSucceeded)
                        {
                            Minidiator.Send("SetIsWindowLoading", false);
                        }
                    }
                }, DispatcherPriority.Background, cancellationToken);
            }

            // Catches a cancellation raised during the last object's UI step before reporting
            // success.
            cancellationToken.ThrowIfCancellationRequested();
            wasSuccess = true;
        }

        /// <summary>
        /// Decides which automatic steps apply, prepares the user interface and saves the blank.
        /// After a pause it runs automatic positioning and pinning, removes the import folders and
        /// completes the load.
        /// </summary>
        protected void StartAutoPinningAndAutoPositining(IEnumerable<STLFileViewModelBase> unifiedList,
                                                         List<STLFileViewModel> stls,
                                                         bool isPrefab,
                                                         bool isBlock,
                                                         bool wasImportSuccess,
                                                         int previousTabIndex,
                                                         CancellationToken cancellationToken)
        {
            // Automatic positioning is off for prefab and block materials, for materials where
            // MaterialIsIOP or IsCaldefenDisk returns 1, for material IDs 202, 204 and 338 to 341
            // inclusive, and when the setting is off.
            _isAutoNestingEnabled = !isPrefab
                                    && !isBlock
                                    && Material.MaterialIsIOP(0) != 1
                                    && Caldefen.IsCaldefenDisk(Nesting.GetMaterialID(-1, true)) != 1
                                    && Nesting.GetMaterialID(-1, true) != 202
                                    && Nesting.GetMaterialID(-1, true) != 204
                                    && (Nesting.GetMaterialID(-1, true) < 338 || Nesting.GetMaterialID(-1, true) > 341)
                                    && Convert.ToBoolean(GlobalV.S[(int)ParameterAddresses.HK.Set.AutomaticPositioningEnabled].GetVal());

            // Automatic pinning also works for block materials, unlike automatic positioning; it
            // needs a non-prefab blank, an IOP flag other than 1 and the pinning setting.
            _isAutoPinningEnabled = !isPrefab
                                    && Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) != 1
                                    && Convert.ToBoolean(GlobalV.S[(int)ParameterAddresses.HK.Set.AutomaticPinningEnabled].GetVal());


            bool autopinInitSucceeded = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    Minidiator.Send("SetIsWindowLoading", true);
                    Minidiator.Send("PropertiesClearToolList");

                    // Objects that were meant to be imported but were not lead to a return to the
                    // previous tab with hit testing turned off; the cancel makes the check after
                    // this Invoke end the load.
                    if (unifiedList.Any() && !wasImportSuccess)
                    {
                        LoadBlankCancellationTokenSource.Cancel();
                        Minidiator.Send("MainTopTabControlSelectedIndexUpdated", previousTabIndex);
                        Minidiator.Send("MainUpdateIsNestingHitTestVisible", false);
                        Minidiator.Send("MainUpdateIsCalculationHitTestVisible", false);
                        Minidiator.Send("SetIsWindowLoading", false);
                        return;
                    }

                    // The auto stage event and tab 3 are used only when at least one automatic
                    // step will run.
                    if (_isAutoPinningEnabled || _isAutoNestingEnabled)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        Minidiator.Send("Blank.OnEnteringAutoStage", new GenericEventArgs(this, _isAutoNestingEnabled, _isAutoPinningEnabled));
                        Minidiator.Send("MainTopTabControlSelectedIndexUpdated", 3);
                    }

                    Minidiator.Send("BlankTabClearSTLSelectionList");
                    Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.Nesting);
                    cancellationToken.ThrowIfCancellationRequested();

                    // Saves the blank with the imported works before the mill time is calculated
                    // for it.
                    Nesting.SaveBlank(0, "", null, true);
                    cancellationToken.ThrowIfCancellationRequested();

                    Minidiator.Send("STLEditIsPanelExpandedUpdated", false);
                    MillTime.CalcMillTime(Nesting.GetBlank(), null, true);

                    autopinInitSucceeded = true;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // nothing
                }
                catch (Exception e)
                {
                    LoadBlankCancellationTokenSource.Cancel();

                    Minidiator.Send("SetIsWindowLoading", false);
                    ExceptionHandler.ShowException(e);
                    Minidiator.Send("MainTopTabControlSelectedIndexUpdated", previousTabIndex);
                }
                finally
                {
                    if (!autopinInitSucceeded)
                    {
                        Minidiator.Send("SetIsWindowLoading", false);
                    }
                }
            }, DispatcherPriority.Background, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
            // Another fixed two-second pause before the automatic steps, taken on the calling
            // thread.
            System.Threading.Thread.Sleep(2000);

            // The lambda is async. Invoke returns once it reaches its first await, so the steps
            // after an await run later on the UI thread while this method goes on to register the
            // cancellation callback.
            Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    Minidiator.Send("SetIsWindowLoading", false);

                    // Automatic steps run only for STL loads with at least one STL; prefab loads
                    // leave stls null and skip them.
                    if (stls != null && stls.Any())
                    {
                        if (_isAutoNestingEnabled)
                        {
                            _wasAutoNestingSuccessful = false;
                            Minidiator.Send("Blank.OnAutoNesting", this);
                            // The message result is cast to bool; that value decides whether
                            // pinning may follow.
                            _wasAutoNestingSuccessful = (bool)Minidiator.Send("PropertiesCallAutomaticPositioning");
                            Minidiator.Send("SetIsWindowLoading", true);
                            Minidiator.Send("Blank.OnAutoNested", this);
                        }

                        if (_isAutoPinningEnabled)
                        {
                            // Pinning follows only a successful positioning run, or no positioning
                            // run at all.
                            if (_wasAutoNestingSuccessful || !_isAutoNestingEnabled)
                            {
                                Minidiator.Send("Blank.OnAutoPinning", this);
                                // Awaiting the pinning task keeps the folder clean-up and the tab
                                // change below from running until pinning has finished.
                                await (Task<object>)Minidiator.SendTask("PropertiesCallDefaultAutomaticPinning");
                                Minidiator.Send("SetIsWindowLoading", true);
                                Minidiator.Send("Blank.OnAutoPinned", this);
                            }
                        }
                    }

                    ParameterAddresses.CAMMaterialShape shape = Material.GetMaterialShape(Blank.GetShape(0).MaterialID);
                    if (shape == ParameterAddresses.CAMMaterialShape.Block)
                        Minidiator.Send("MainResetSelectionPanelData");

                    // Each imported object's import folder is deleted recursively once its data is
                    // in the blank. For non-block materials the matching entry in the available
                    // STL list is removed first.
                    foreach (STLFileViewModelBase selectedElement in unifiedList)
                    {
                        if (Directory.Exists(selectedElement.ImpFolderPath))
                        {
                            if (shape != ParameterAddresses.CAMMaterialShape.Block)
                            {
                                Minidiator.Send("RemoveAvailableSTLwithoutSTLImp", selectedElement.ImpFolderPath);
                            }
                            Directory.Delete(selectedElement.ImpFolderPath, true);
                        }
                    }

                    // Automatic positioning stays available in the properties only when the
                    // material's strategy is not block grinding or block milling.
                    Minidiator.Send("PropertiesUpdateIsAutoNestingEnabled", CheckDoesMaterialSupportNesting(Nesting.GetMaterialID(-1, true)));
                    Minidiator.Send("PropertiesUpdateIsAutoPinningEnabled", true);
                    Minidiator.Send("MainUpdateIsNestingHitTestVisible", true);
                    Minidiator.Send("MainUpdateIsCalculationHitTestVisible", true);
                    // Switches to tab 4 and marks the load complete only at the end of the
                    // successful path.
                    Minidiator.Send("MainTopTabControlSelectedIndexUpdated", 4);

                    OnLoadBlankCompleted(true);
                }
                catch (Exception e)
                {
                    // Errors after the first await only cancel the source. The callback registered
                    // below then calls OnLoadBlankCompleted(false).
                    LoadBlankCancellationTokenSource.Cancel();

                    Minidiator.Send("SetIsWindowLoading", false);
                    ExceptionHandler.ShowException(e);
                    Minidiator.Send("MainTopTabControlSelectedIndexUpdated", previousTabIndex);
                }
                finally
                {
                    Minidiator.Send("SetIsWindowLoading", false);
                }
            }, DispatcherPriority.Background, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
            // Covers a cancellation that happens after this method has returned.
            // OnLoadBlankCompleted tolerates being called again after a successful completion
            // because it checks for null.
            cancellationToken.Register(() =>
            {
                OnLoadBlankCompleted(false);
            });
        }

        /// <summary>
        /// Returns false only for the two block strategy types; any other strategy of the material
        /// counts as supporting nesting.
        /// </summary>
        protected bool CheckDoesMaterialSupportNesting(short materialId)
        {
            return Material.GetStrategieTyp(Material.GetMaterialIndex(materialId)) != ParameterAddresses.CAMStrategyType.BlockGrinding &&
                   Material.GetStrategieTyp(Material.GetMaterialIndex(materialId)) != ParameterAddresses.CAMStrategyType.BlockMilling;
        }

        /// <summary>
        /// Performs actions when the loading of the current blank has been finished.
        /// </summary>
        /// <param name="wasSuccess">Indicates whether the task has been successfully completed.</param>
        protected void OnLoadBlankCompleted(bool wasSuccess)
        {
            // Removes the cancel message registered at the start of OnLoadBlank, so later cancel
            // requests no longer reach this instance.
            Minidiator.Unregister("BlankViewModel.CancelBlankLoadingAsync");

            // Signals any waiter, then drops the event. A second call does nothing because of the
            // null-conditional operator, and CancelBlankLoadingAsync returns at once until the
            // next load creates a new event.
            LoadBlankCompleted?.Set();
            LoadBlankCompleted = null;
        }

        /// <summary>
        /// Cancels loading the current blank asynchronously.
        /// </summary>
        public async Task CancelBlankLoadingAsync()
        {
            // When the event is null, or still set from construction, no load is running and
            // nothing is cancelled.
            if (LoadBlankCompleted != null && !LoadBlankCompleted.IsSet)
            {
                LoadBlankCancellationTokenSource.Cancel();
                // The blocking wait runs on a pool thread, so the UI thread stays free to run the
                // dispatcher steps that lead to completion.
                await Task.Run(() => LoadBlankCompleted.Wait());
            }
        }

        #region Private Methods

        /// <summary>
        /// Fills the display strings and column visibilities from the blank's first shape and its
        /// material. It also remaps one material ID for older data and chooses the preview image.
        /// </summary>
        private void DefineAdditionalParameters(string softwareVersion)
        {
            Blank.Shape shape = Blank.GetShape(0);

            // Prefab blanks show a holder column instead of the material type and have no third
            // column.
            bool isPrefab = Convert.ToBoolean(Material.MaterialIsPreFabAb(Blank.GetMaterialID()));
            ParameterAddresses.CAMMaterialHolderType? holderType = Material.GetMaterialHolderType(Blank.GetMaterialID());
            // Block holder and PrograMill holder types select the block size column instead of
            // diameter or height.
            bool nonPrefabFlag = holderType == ParameterAddresses.CAMMaterialHolderType.BlockHolder ||
                                 holderType == ParameterAddresses.CAMMaterialHolderType.PrograMill;

            // The index is stored on the shape because later lookups such as GetMaterialName use
            // the index rather than the ID.
            shape.MaterialIndex = Material.GetMaterialIndex(shape.MaterialID);

            if (isPrefab)
            {
                HolderType = Material.GetMaterialHolderType(shape.MaterialID).ToString();
                MaterialVisibility = Visibility.Collapsed;
                HolderVisibility = Visibility.Visible;
                ThirdColumnVisibility = Visibility.Collapsed;
            }
            else
            {
                if (Material.GetMaterialShape(shape.MaterialID) == ParameterAddresses.CAMMaterialShape.Block)
                {
                    // For block blanks, mixed materials among non-deleted shapes show the
                    // "various" text; otherwise the name comes from the first block material ID.
                    _isMaterialTypeVarious = CheckBlankContainsDistinctMaterials(Blank);
                    MaterialType = _isMaterialTypeVarious ? Tx.T("Blank.MaterialVarious") : Material.GetMaterialName(Blank.GetBlockMaterialIDs().First());
                }
                else
                {
                    _isMaterialTypeVarious = false;
                    MaterialType = Material.GetMaterialName(shape.MaterialIndex);
                }
                HolderVisibility = Visibility.Collapsed;
                MaterialVisibility = Visibility.Visible;
                ThirdColumnVisibility = Visibility.Visible;
            }

            if (isPrefab)
            {
                // Counts every entry in Shapes, deleted ones included, while the block size branch
                // below counts only non-deleted shapes.
                _isDiameterVarious = Blank.Shapes.Count > 1;
                Diameter = _isDiameterVarious ? Tx.T("Blank.SizeVarious") : Blank.GetShape(0).Diameter;
                DiameterVisibility = Visibility.Visible;
                BlocksizeVisibility = Visibility.Collapsed;
                ZHeightVisibility = Visibility.Collapsed;
            }
            else if (nonPrefabFlag)
            {
                _isBlockSizeVarious = Blank.Shapes.Where(a => !a.IsDeleted).Count() > 1;
                BlockSize = _isBlockSizeVarious ? Tx.T("Blank.SizeVarious") : Blank.Shapes.Where(a => !a.IsDeleted).FirstOrDefault().Diameter;
                DiameterVisibility = Visibility.Collapsed;
                BlocksizeVisibility = Visibility.Visible;
                ZHeightVisibility = Visibility.Collapsed;
            }
            else
            {
                // With more than one shape the "various" text goes through the Height setter,
                // which does not write it to the shape.
                Height = Blank.Shapes.Count > 1
                    ? Tx.T("Blank.SizeVarious")
                    : Blank.GetShape(0).BlankHeight.ToString();

                DiameterVisibility = Visibility.Collapsed;
                BlocksizeVisibility = Visibility.Collapsed;
                ZHeightVisibility = Visibility.Visible;
            }

            // Applies only for OEM ID 34 and a non-null version. Characters 2–3 are parsed as a
            // number; the remap happens below 9, or at exactly 9 when characters 5–6 parse as 0.
            // For example, a version whose characters 2–3 are "09" and 5–6 are "00" qualifies. The
            // text must be at least 4 characters long, and 7 when the first pair is 9, and those
            // pairs must be numeric or Convert.ToInt32 throws.
            if (OEM.Instance.OEMID() == 34 && softwareVersion != null)
                if (Convert.ToInt32(softwareVersion.Substring(2, 2)) < 9 || (Convert.ToInt32(softwareVersion.Substring(2, 2)) == 9 && Convert.ToInt32(softwareVersion.Substring(5, 2)) == 0))
                    if (shape.MaterialID == 48)
                    {
                        shape.MaterialID = 319;
                        // The index is recomputed after the ID changes so the two stay consistent.
                        shape.MaterialIndex = Material.GetMaterialIndex(shape.MaterialID);
                    }

            // Hidden rather than Collapsed, so the height column keeps its space in the layout.
            HeightVisibility = Material.MaterialHasHeight(shape.MaterialID) == 1 ? Visibility.Visible : Visibility.Hidden;

            try
            {
                // FolderName is joined to the file name without a separator, so it must already
                // end with one. A saved job picture takes precedence over the material default
                // image.
                if (File.Exists(Blank.FolderName + "JobPictureTopView.png"))
                {
                    ImageVisibility = Visibility.Visible;
                    DefaultImageVisibility = Visibility.Hidden;
                    ImageSource = Blank.FolderName + "JobPictureTopView.png";
                }
                else
                {
                    // The fallback is an SVG named after the blank's material ID in the user data
                    // Blanks folder; when neither file exists both images stay hidden.
                    if (File.Exists(ApplicationInfo.UserDataPath + @"\Blanks\materialImage" + Blank.GetMaterialID() + ".svg"))
                    {
                        ImageVisibility = Visibility.Hidden;
                        DefaultImageVisibility = Visibility.Visible;
                        DefaultImageSource = ApplicationInfo.UserDataPath + @"\Blanks\materialImage" + Blank.GetMaterialID() + ".svg";
                    }
                    else
                    {
                        ImageVisibility = Visibility.Hidden;
                        DefaultImageVisibility = Visibility.Hidden;
                    }
                }
            }
            catch (Exception e)
            {
                // File errors here are only traced, so a missing image never stops the
                // constructor.
                DentalCAM.Utils.ExceptionHandler.TraceException(e);
            }

        }

        /// <summary>
        /// Writes the backing fields directly and raises the notifications itself, so only the
        /// displayed text changes and no shape value is touched. Fields whose flag is false keep
        /// their real values.
        /// </summary>
        private void RefreshTranslatedStrings()
        {
            if (_isMaterialTypeVarious)
            {
                _materialType = Tx.T("Blank.MaterialVarious");
                OnPropertyChanged("MaterialType");
            }
            if (_isBlockSizeVarious)
            {
                _blockSize = Tx.T("Blank.SizeVarious");
                OnPropertyChanged("BlockSize");
            }
            if (_isDiameterVarious)
            {
                _diameter = Tx.T("Blank.SizeVarious");
                OnPropertyChanged("Diameter");
            }
        }

        /// <summary>
        /// Processes the information button being pressed.
        /// </summary>
        private void OnDetailButtonPressed()
        {
            try
            {
                // A deep copy is taken so that GlobalV.Mp can be put back after SetBlank and
                // ReadBlank. On an exception the restore below is skipped.
                MP mpOld = GlobalV.Mp.DeepCopy();

                Minidiator.Send("SetIsWindowLoading", true);

                #region Preselection

                // The blank becomes the nesting blank and is then read again from its folder, so
                // the details view shows the stored state.
                Nesting.SetBlank(Blank);
                Blank.ReadBlank(Blank.FolderName);

                // In order to get information view, next tab must be Blank information tab.
                // Raise message to navigate to next view.
                MainTabViewModel.Instance.GotoBlankDetailTab();

                // Set previous tab for detailed information to initial tab.
                Minidiator.Send("BlankInfoTab.SetPreviousView", 1);

                // Sends the freshly read Blank to the details view after the tab switch.
                Minidiator.Send("BlankInfoUpdateBlankInformation", Blank);

                Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.BlankDetails);

                #endregion Preselection

                GlobalV.Mp = mpOld;
            }
            catch (Exception e)
            {
                ExceptionHandler.ShowException(e);
            }
            finally
            {
                Minidiator.Send("SetIsWindowLoading", false);
            }
        }

        private void CheckIfAllMaterialsAreGrinding(bool isblock)
        {
            // Only a block whose works all use grinding materials turns the workspace status off;
            // any other load turns it on.
            if (isblock && GlobalV.Mp.AllWorksMaterialAreGrinding())
            {
                // all of the blocks work pieces consist of grinding material types
                Minidiator.Send("PropertiesWorkspaceStatusUpdated", false);
            }
            else
            {
                Minidiator.Send("PropertiesWorkspaceStatusUpdated", true);
            }
        }

        /// <summary>
        /// Returns true when at least two non-deleted shapes exist and any of them has a material
        /// ID different from the first. For example, IDs 5, 5, 7 give true, while a single shape or
        /// an empty list give false.
        /// </summary>
        public static bool CheckBlankContainsDistinctMaterials(Blank blank)
        {

            List<Blank.Shape> shapesAlive = blank.Shapes.Where(shape => !shape.IsDeleted).ToList();

            return shapesAlive.Count > 1 && shapesAlive.Skip(1).Any(shape => shape.MaterialID != shapesAlive[0].MaterialID);
        }

        #endregion Private Methods

        #region Command Delegates

        /// <summary>
        /// Deletes the current blank.
        /// </summary>
        /// <param name="parameter">A parameter.</param>
        private void OnDeleteBlank(object parameter)
        {
            #region Validate

            // The blank is deleted only after the warning dialog returns a confirmed result.
            string noval = "";
            var result = MessageWindowLogic.OpenDialog(
                Language.GEx(462, ID).ToString(),
                (short)MessageWindowLogic.Style.Warning,
                ref noval);

            if (result != MessageWindowLogic.ResultConfirmed)
                return;

            #endregion Validate

            #region Preselection

            // Deletion itself is done by the receiver of this message, identified by the blank's
            // folder name.
            Minidiator.Send("BlankTabDeleteBlankByFolderName", Blank.FolderName);

            #endregion Preselection
        }

        /// <summary>
        /// Loads the current blank.
        /// </summary>
        /// <param name="parameter">A parameter that must be the index of the current blank.</param>
        private void OnLoadBlank(object parameter)
        {
            // Cancels any load still running from an earlier command before a new source is
            // created, so the new load gets a fresh token.
            LoadBlankCancellationTokenSource.Cancel();
            LoadBlankCancellationTokenSource = new CancellationTokenSource();

            // The async lambda's task is started without waiting, so the command returns at once.
            // The result is reported through the OnLoadedBlank message on the UI thread.
            Task.Factory.StartNew(async () =>
            {
                // The parameter must convert to a short blank index; a failed conversion throws
                // inside the started task, and no result message is sent.
                bool success = await OnLoadBlank(Convert.ToInt16(parameter), false);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Minidiator.Send("BlankViewModel.OnLoadedBlank", success);
                });
            }, LoadBlankCancellationTokenSource.Token);
        }

        /// <summary>
        /// Shows the details of the current blank.
        /// </summary>
        /// <param name="parameter">A parameter.</param>
        private void OnDetailButtonPressed(object parameter)
        {
            // The command parameter is not used.
            OnDetailButtonPressed();
        }

        /// <summary>
        /// Shows the details of the current blank.
        /// </summary>
        /// <param name="parameter">The W-ID of the target blank.</param>
        private void OnDetailPressed(object parameter)
        {
            // The message parameter is ignored, so every instance that registered for
            // BlankDetailsPressed runs its own detail view logic when the message is sent.
            OnDetailButtonPressed();
        }

        private void OnLanguageChanged(object _)
        {
            // Only the fields currently showing "various" text are rebuilt in the new language.
            RefreshTranslatedStrings();
        }

        #endregion
    }
}
