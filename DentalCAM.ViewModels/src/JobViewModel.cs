/*
 * Presents one job folder to the UI. The constructor loads a Module.Job from the folder, and most
 * properties read and write straight through to that job and its blank, raising a change
 * notification on each set. Construction also derives display data: the top-view picture, the
 * progress-bar segment count from ToolChanges.txt, the material and machine names, and the ion and
 * dry flags. It also announces jobs that are ready for calculation. Three commands drive the job's
 * lifecycle: opening blank details, removing a queued job before calculation, and stopping a
 * running calculation. Stopping marks the blank detail file, kills the external process and
 * deletes the job's folders after a delay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using MaterialDesignThemes.Wpf;

using Newtonsoft.Json.Linq;

using DentalCAM.Utils;

using DentalCAM.ViewModels.Module;

using Tx = Unclassified.TxLib.Tx;

namespace DentalCAM.ViewModels
{
    public class JobViewModel : ViewModelBase
    {
        public string STLFileName { get; private set; }

        public Module.Job Job { get; private set; }

        private string _imageSource;
        private bool _isJobDry;
        private Visibility _jobVisibility;
        private List<ColumnData> _columns;
        private int _progressBarNumberOfSegments;
        private Visibility _ionVisibility;
        private int _progressBarValue;

        public string ImageSource
        {
            get { return _imageSource; }
            set
            {
                _imageSource = value;
                OnPropertyChanged("ImageSource");
            }
        }

        public bool IsJobDry
        {
            get { return _isJobDry; }
            set
            {
                _isJobDry = value;
                OnPropertyChanged("IsJobDry");
            }
        }

        /// <summary>
        /// Identity of this view model: Equals compares on it, and DeleteBeforeCalculation uses it
        /// to remove the queue entry.
        /// </summary>
        public string JobID
        {
            get { return Job.JobID; }
            set
            {
                Job.JobID = value;
                OnPropertyChanged("JobID");
            }
        }

        /// <summary>
        /// Shown as the job comment but stored in the blank's note, so any other reader of
        /// Job.Blank.BlankNote sees the same text.
        /// </summary>
        public string JobComment
        {
            get { return Job.Blank.BlankNote; }
            set
            {
                Job.Blank.BlankNote = value;
                OnPropertyChanged("JobComment");
            }
        }

        public string CalculationDate
        {
            get { return Job.CalculationDate; }
            set
            {
                Job.CalculationDate = value;
                OnPropertyChanged("CalculationDate");
            }
        }

        /// <summary>
        /// Reads and writes the shape at index 0, while the constructor takes the material from
        /// ActiveShapeIndex. The setter parses with Convert.ToInt16, which throws on non-numeric
        /// text or values outside -32768..32767.
        /// </summary>
        public string BlankID
        {
            get { return Job.Blank.GetShape(0).BlankID.ToString(); }
            set
            {
                Job.Blank.GetShape(0).BlankID = Convert.ToInt16(value);
                OnPropertyChanged("BlankID");
            }
        }

        public string LotNumber
        {
            get { return Job.Blank.LotNumber; }
            set
            {
                Job.Blank.LotNumber = value;
                OnPropertyChanged("LotNumber");
            }
        }

        public string Diameter
        {
            get { return Job.Blank.GetShape(0).Diameter; }
            set
            {
                Job.Blank.GetShape(0).Diameter = value;
                OnPropertyChanged("Diameter");
            }
        }


        /// <summary>
        /// Maps to the blank's work count rather than counting STL files on disk.
        /// </summary>
        public int NumberOfSTLFiles
        {
            get { return Job.Blank.NumberOfWorks; }
            set
            {
                Job.Blank.NumberOfWorks = value;
                OnPropertyChanged("NumberOfSTLFiles");
            }
        }

        public Visibility JobVisibility
        {
            get { return _jobVisibility; }
            set
            {
                _jobVisibility = value;
                OnPropertyChanged("JobVisibility");
            }
        }

        public string MachiningTime
        {
            // MillTime divided by 10000 is read as an OLE Automation date, that is as days, and
            // only the time of day is used, so whole days are dropped. Example: MillTime 625 gives
            // 0.0625 days = 01:30:00, shown as "1h 30min". Seconds above 30 round the minute up,
            // and zero hours and minutes yield an empty string.
            get
            {
                DateTime machiningTime = DateTime.FromOADate(Job.Blank.MillTime / 10000);
                int hour = machiningTime.Hour;
                int minute = machiningTime.Minute;
                if (machiningTime.Second > 30)
                    minute = minute + 1;

                string result = "";

                if (hour > 0)
                    result = result + hour.ToString() + "h ";

                if (minute > 0)
                    result = result + minute.ToString() + "min";

                return result;
            }
            set
            {
                Job.Blank.MillTime = Convert.ToDouble(value);
                OnPropertyChanged("MachiningTime");
            }
        }

        public List<ColumnData> Columns
        {
            get { return _columns; }
            set
            {
                _columns = value;
                OnPropertyChanged("Columns");
            }
        }


        public DelegateCommand StopCalculationCommand { get; private set; }
        public DelegateCommand DeleteBeforeCalculationCommand { get; private set; }
        public DelegateCommand DetailsPressedCommand { get; private set; }

        /// <summary>
        /// Set from ToolChanges.txt in DefineAdditionalParamemeters, and 0 when that file is
        /// missing or unreadable.
        /// </summary>
        public int ProgressBarNumberOfSegments
        {
            get { return _progressBarNumberOfSegments; }
            set
            {
                _progressBarNumberOfSegments = value;
                OnPropertyChanged("ProgressBarNumberOfSegments");
            }
        }

        public Visibility IonVisibility
        {
            get { return _ionVisibility; }
            set
            {
                _ionVisibility = value;
                OnPropertyChanged("IonVisibility");
            }
        }

        public int ProgressBarValue
        {
            get { return _progressBarValue; }
            set
            {
                _progressBarValue = value;
                OnPropertyChanged("ProgressBarValue");
            }
        }

        public string _materialName;
        public string MaterialName
        {
            get { return _materialName; }
            set
            {
                _materialName = value;
                OnPropertyChanged("MaterialName");
            }
        }

        public string _machineName;
        public string MachineName
        {
            get { return _machineName; }
            set
            {
                _machineName = value;
                OnPropertyChanged("MachineName");
            }
        }

        public JobViewModel(string foldername)
        {
            StopCalculationCommand = new DelegateCommand(delegate (object parameter) { StopCalculation(parameter); }, null);
            DeleteBeforeCalculationCommand = new DelegateCommand(delegate (object parameter) { DeleteBeforeCalculation(); }, null);
            DetailsPressedCommand = new DelegateCommand(delegate (object parameter) { DetailsPresssed(); }, null);

            // The job must be read before anything below, since every later step reads Job.Blank
            // or Job.Folderpath.
            Job = new Module.Job();
            Job.ReadJobInformation(foldername);
            // Overwrites whatever date the job file held with the current UTC time, formatted with
            // the current culture.
            CalculationDate = DateTime.UtcNow.ToString();

            Columns = new List<ColumnData>();

            // Runs before MaterialName, MachineName and IonVisibility are set, so a view model it
            // announces to the queue still has those unset at that moment.
            DefineAdditionalParamemeters();

            // The material comes from the active shape, unlike BlankID and Diameter, which use
            // shape 0.
            int materialID = Job.Blank.GetShape(Job.Blank.ActiveShapeIndex).MaterialID;
            MaterialName = Material.GetMaterialName(materialID);

            MachineName = OEM.Instance.Seriesname(Job.Blank.MachineIndex, 0, 0);

            // Ion controls are shown only when the machine, identified by engine type and index,
            // supports ionization and the material's flag equals 1.
            if (EngineSets.DoesMachineSupportIonization(Job.Blank.EngineType, Job.Blank.MachineIndex) &&
                Material.MaterialUseION(materialID) == 1)
            {
                IonVisibility = Visibility.Visible;
            }
            else
            {
                IonVisibility = Visibility.Collapsed;
            }

            // Any WetProcessing value other than 1 counts as dry.
            IsJobDry = Material.WetProcessing(materialID) == 1 ? false : true;
        }

        private void DetailsPresssed()
        {
            // The steps run as a local function inside GlobalV.WithMpDeepCopy. Any exception is
            // shown to the user, and the finally clears the loading flag whether or not reading
            // and navigation succeeded.
            try
            {
                void DetailsPressedMain()
                {
                    Minidiator.Send("SetIsWindowLoading", true);

                    // Re-reads the blank from its folder so the detail tab reflects the current
                    // state on disk.
                    Job.Blank.ReadBlank(Job.Blank.FolderName);


                    MainTabViewModel.Instance.GotoBlankDetailTab();

                    // Points at the last calculated job folder; the index is -1 when the blank has
                    // none.
                    int index = Job.Blank.CalculatedJobsFolders.Count() - 1;

                    Minidiator.Send("BlankInfoUpdateBlankInformation", new object[] { Job.Blank, index });
                    Minidiator.Send("BlankInfoTab.SetPreviousView", 2);

                    Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.BlankDetails);
                }
                GlobalV.WithMpDeepCopy(DetailsPressedMain);
            }
            catch (Exception ex)
            {
                ExceptionHandler.ShowException(ex);
            }
            finally
            {
                Mediator.Instance.Send("SetIsWindowLoading", false);
            }
        }

        /// <summary>
        /// Removes the queue entry by JobID first, then deletes the job folder from disk.
        /// </summary>
        private void DeleteBeforeCalculation()
        {
            Mediator.Instance.Send("MainWindowRemoveJobFromCalculationQueue", JobID);

            Transfer.KillFolder(Job.Folderpath);
        }

        /// <summary>
        /// An argument that converts to false skips the confirmation dialog; null or true shows it,
        /// and only a confirmed dialog proceeds.
        /// </summary>
        public void StopCalculation(object argument)
        {
            bool showDialog = true;
            if (argument != null)
                showDialog = Convert.ToBoolean(argument);

            string result = "";
            if (!showDialog || MessageWindowLogic.OpenDialog(Tx.T("Dialog.Stop calculation"), MessageWindowLogic.Style.Warning, ref result, true, "", -1, null) == MessageWindowLogic.ResultConfirmed)
            {
                var blankDetailPath = Path.Combine(Job.Blank.OriginalBlankArchive, "BD.json");
                // Leaves without any change when the blank archive has no BD.json; the cancel
                // marking and cleanup happen only past this check.
                if (!File.Exists(blankDetailPath))
                    return;

                JObject blankDetailJObject = JObject.Parse(IOStreamHelper.ReadAllText(blankDetailPath));

                var archivePath = GlobalV.S[(int)ParameterAddresses.HK.Set.ArchiveFolder].GetVal().ToString();

                // Marks the current calculated job's BD.json with errorOrCanceledCalculation =
                // true, rewriting the whole file from the parsed object.
                blankDetailPath = Path.Combine(Job.Blank.CurrentCalculatedJobFolderAbsolute, "BD.json");
                blankDetailJObject = JObject.Parse(IOStreamHelper.ReadAllText(blankDetailPath));
                blankDetailJObject["errorOrCanceledCalculation"] = true;
                IOStreamHelper.WriteAllText(blankDetailPath, blankDetailJObject.ToString());

                if (GlobalV.currentTPCProcess != null)
                {
                    // Refresh updates the cached process state so HasExited is current. The
                    // process is killed only if it is still running, and the shared reference is
                    // cleared either way.
                    GlobalV.currentTPCProcess.Refresh();

                    if (!GlobalV.currentTPCProcess.HasExited)
                    {
                        GlobalV.currentTPCProcess.Kill();
                    }
                    GlobalV.currentTPCProcess = null;
                }

                // Hides the current-job displays and clears the visualizer right away, before any
                // files are removed.
                Mediator.Instance.Send("MainWindowCurrentJobVisibility", Visibility.Collapsed);
                Mediator.Instance.Send("CalculationTabCurrentJobVisibility", Visibility.Collapsed);
                Mediator.Instance.Send("CalculationTabClearVisualizer", null);

                // Deletion is deferred 3000 ms to a continuation, so this method returns before
                // the folders are removed. Progress -1 is written only after both folders are
                // deleted.
                System.Threading.Tasks.Task t = System.Threading.Tasks.Task.Delay(3000).ContinueWith(delegate (System.Threading.Tasks.Task parameter)
                {
                    Transfer.KillFolder(MW_DataGen.GetMWDir());
                    Transfer.KillFolder(Job.Folderpath);
                    Transfer.WriteJobProgress(-1);
                });
            }
        }

        public void DefineAdditionalParamemeters()
        {
            string topViewPath = Path.Combine(Job.Blank.OriginalBlankArchive, "JobPictureTopView_Blank.png");
            if (File.Exists(topViewPath))
            {
                // ImageSource stays unset when the blank archive has no top-view picture.
                ImageSource = topViewPath;
            }
            // A job counts as ready when its CAMprog.txt passes the calculation module's check; it
            // is then flagged and sent to the queue listeners.
            if (ToolPathCalculationModule.CheckIsJobReadyForCalculation(Path.Combine(Job.Folderpath, "CAMprog.txt")))
            {
                Job.IsReadyForCalculation = true;
                Minidiator.Send("MainNewJobAddedToCalculationQueue", this);
            }

            ProgressBarNumberOfSegments = ReadNumberOfToolChanges(Job.Folderpath);
        }

        /// <summary>
        /// Matches only objects whose runtime type is exactly JobViewModel, not subclasses, and
        /// that have the same JobID. It is declared without override, so calls through an object
        /// reference use object.Equals instead.
        /// </summary>
        public bool Equals(object other)
        {
            return other.GetType() == typeof(JobViewModel) && (other as JobViewModel).JobID == JobID;
        }

        /// <summary>
        /// Returns the integer on the first line of CamCycles.txt, or of the given file. A missing
        /// folder or file, an empty file or non-numeric text all give 0, and errors are dropped
        /// silently.
        /// </summary>
        protected static int ReadNumberOfCycles(string directory, string fileName = null)
        {
            int numberOfCycles = 0;
            try
            {
                if (Directory.Exists(directory))
                {
                    fileName = fileName ?? "CamCycles.txt";
                    string path = Path.Combine(directory, fileName);
                    if (File.Exists(path))
                    {
                        numberOfCycles = Convert.ToInt32(IOStreamHelper.ReadAllLines(path).First());
                    }
                }
            }
            catch
            {
                // ignored
            }

            return numberOfCycles;
        }

        /// <summary>
        /// Reads ToolChanges.txt the same way ReadNumberOfCycles reads its file, except that
        /// failures are traced before 0 is returned.
        /// </summary>
        protected static int ReadNumberOfToolChanges(string directory, string fileName = null)
        {
            int numberOfToolChanges = 0;
            try
            {
                if (Directory.Exists(directory))
                {
                    fileName = fileName ?? "ToolChanges.txt";
                    string path = Path.Combine(directory, fileName);
                    if (File.Exists(path))
                    {
                        numberOfToolChanges = Convert.ToInt32(IOStreamHelper.ReadAllLines(path).First());
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
            return numberOfToolChanges;
        }
    }

    /// <summary>
    /// Describes one column: its index and width, and content that is either text or an icon,
    /// according to Type.
    /// </summary>
    public class ColumnData
    {
        public enum ContentType
        {
            Text,
            PackIcon
        }

        public ContentType Type { get; set; }
        public string Text { get; set; }
        public string IconKind { get; set; }
        public int ColumnIndex { get; set; }
        public GridLength Width { get; set; }
    }
}
