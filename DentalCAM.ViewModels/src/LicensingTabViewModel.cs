/*
 * Backs the licensing tab: it lists the machines held in a RegisteredMachineStore, the machine
 * types of the current OEM, and the CAM versions offered for download. Most entry points are
 * Mediator messages registered in the constructor, alongside commands bound to the view. Whether a
 * version is valid is decided per machine by the store's license check. RegisteredMachines shows
 * each machine against the running version, and an AvailableUpdateViewModel is valid only when
 * every stored machine accepts it. Until InitializeUpdates has run, LatestCAMVersion is null or a
 * placeholder built from the running version.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;

using MaterialDesignThemes.Wpf;

using ObdaRa.DTOs;
using VhfVersion = ObdaRa.DTOs.TaltetraVersion;

using DentalCAM.Utils;

using DentalCAM.ViewModels.Interfaces;
using DentalCAM.ViewModels.Module;

using Tx = Unclassified.TxLib.Tx;

namespace DentalCAM.ViewModels;
public class LicensingTabViewModel : ViewModelBase
{
    private readonly ILicenseService _lisenceService;
    private readonly RegisteredMachineStore _machineStore;

    /// <summary>
    /// Raised synchronously by RequestMachineListReload, before the current type list is forwarded
    /// to the main tab.
    /// </summary>
    public event EventHandler ReloadRequested;

    private ObservableCollection<string> _machineTypeList;
    public ObservableCollection<string> MachineTypeList
    {
        get { return _machineTypeList; }
        set
        {
            _machineTypeList = value;
            OnPropertyChanged(nameof(MachineTypeList));
        }
    }

    /// <summary>
    /// Selected machine types. An empty list received through the mediator is replaced by the full
    /// MachineTypeList.
    /// </summary>
    private List<string> _availableMachineTypeList;
    public List<string> AvailableMachineTypeList
    {
        get { return _availableMachineTypeList; }
        set
        {
            _availableMachineTypeList = value;
            OnPropertyChanged(nameof(AvailableMachineTypeList));
        }
    }

    private string _currentOEMPartner;
    public string CurrentOEMPartner
    {
        get { return _currentOEMPartner; }
        set
        {
            _currentOEMPartner = value;
            OnPropertyChanged(nameof(CurrentOEMPartner));
        }
    }

    private string _registeredMachinesSearchText;
    public string RegisteredMachinesSearchText
    {
        get { return _registeredMachinesSearchText; }
        set
        {
            _registeredMachinesSearchText = value;
            OnPropertyChanged(nameof(RegisteredMachinesSearchText));
        }
    }

    private string _currentCAMVersion;
    public string CurrentCAMVersion
    {
        get { return _currentCAMVersion; }
        set
        {
            _currentCAMVersion = value;
            OnPropertyChanged(nameof(CurrentCAMVersion));
        }
    }

    private AvailableUpdateViewModel _latestCAMVersion;
    public AvailableUpdateViewModel LatestCAMVersion
    {
        get { return _latestCAMVersion; }
        set
        {
            _latestCAMVersion = value;
            OnPropertyChanged(nameof(LatestCAMVersion));
        }
    }

    private string _availableUpdatesSearchText;
    public string AvailableUpdatesSearchText
    {
        get { return _availableUpdatesSearchText; }
        set
        {
            _availableUpdatesSearchText = value;
            OnPropertyChanged(nameof(AvailableUpdatesSearchText));
        }
    }

    /// <summary>
    /// True when the newest offered version is above the running one; that version is then shown on
    /// its own and removed from AvailableUpdates.
    /// </summary>
    private bool _isLatestCAMInUseVersionShown = false;
    public bool IsLatestCAMInUseVersionShown
    {
        get { return _isLatestCAMInUseVersionShown; }
        set
        {
            _isLatestCAMInUseVersionShown = value;
            OnPropertyChanged(nameof(IsLatestCAMInUseVersionShown));
        }
    }

    /// <summary>
    /// Rebuilt from the store by UpdateRegisteredMachines. OnCheckValidMachines compares its count
    /// with the number of incompatible machines found in the store.
    /// </summary>
    public ObservableCollection<RegisteredMachineViewModel> RegisteredMachines { get; set; }
    /// <summary>
    /// Stays the same instance throughout; sorting and initialization clear it and fill it again.
    /// </summary>
    public ObservableCollection<AvailableUpdateViewModel> AvailableUpdates { get; set; }


    public DelegateCommand ChangedAvailableMachinesCommand { get; private set; }
    public DelegateCommand MachineSearchTextChangedCommand { get; private set; }
    public DelegateCommand AvailableUpdatesSearchTextChangedCommand { get; private set; }
    public DelegateCommand LatestDownloadUpdateCommand { get; private set; }
    public DelegateCommand CurrentVersionClickedCommand { get; private set; }
    public DelegateCommand LatestVersionClickedCommand { get; private set; }
    public DelegateCommand OtherVersionClickedCommand { get; private set; }

    public LicensingTabViewModel(ILicenseService licenseService, RegisteredMachineStore machineStore)
    {
        _lisenceService = licenseService;
        _machineStore = machineStore;
        MachineTypeList = new();
        RegisteredMachines = new();
        AvailableUpdates = new();

        ChangedAvailableMachinesCommand = new DelegateCommand(delegate (object parameter) { ChangedAvailableMachines(parameter); }, null);
        MachineSearchTextChangedCommand = new DelegateCommand(delegate (object parameter) { OnMachineSearchTextChanged(); }, null);
        AvailableUpdatesSearchTextChangedCommand = new DelegateCommand(delegate (object parameter) { OnAvailableUpdatesSearchTextChanged(); }, null);
        LatestDownloadUpdateCommand = new DelegateCommand(delegate (object parameter) { OnLatestDownloadUpdate(); }, null);
        CurrentVersionClickedCommand = new DelegateCommand(delegate (object param) { OnCurrentVersionClicked(); }, null);
        LatestVersionClickedCommand = new DelegateCommand(delegate (object param) { OnLatestVersionClicked(); }, null);
        OtherVersionClickedCommand = new DelegateCommand(delegate (object version) { OnOtherVersionClicked(version as VhfVersion); }, null);

        Mediator.Instance.Register("LicensingTabUpdateMachineTypeList", delegate (object parameter) { OnUpdateMachineTypeList(); });
        Mediator.Instance.Register("LicensingTabOpened", delegate (object parameter) { OnLicensingTabOpened(); });
        Mediator.Instance.Register("LicensingTabInitializeUpdates", delegate (object parameter) { InitializeUpdates(parameter as List<DentalCamVersion>); });
        Mediator.Instance.Register("LicensingTabUpdateOEM", parameter => CurrentOEMPartner = OEM.Instance.OEMName());
        Mediator.Instance.Register("LicensingTabCheckValidMachines", parameter => OnCheckValidMachines(parameter as VhfVersion));
        Mediator.Instance.Register("LicensingTabReloadMachineTypes", parameter => RequestMachineListReload());
        // Same refresh as OnLicensingTabOpened, except that no placeholder latest version is
        // created.
        Mediator.Instance.Register("LicenseTabUpdateRegisteredMachines", parameter =>{
            CurrentCAMVersion = Constants.Version;
            CurrentOEMPartner = OEM.Instance.OEMName();
            UpdateRegisteredMachines();
        });
        Mediator.Instance.Register("LicensingTabAvailableMachineTypeListUpdated", delegate (object parameter)
        {
            // An empty selection means no restriction, so every known machine type is treated as
            // available.
            if ((parameter as List<string>).Count == 0)
            {
                AvailableMachineTypeList = MachineTypeList.ToList();
            }
            else
            {
                AvailableMachineTypeList = parameter as List<string>;
            }
        });
    }

    private void RequestMachineListReload()
    {
        // Handlers run synchronously, so any change they make to AvailableMachineTypeList is
        // included in the list sent next.
        this.ReloadRequested?.Invoke(this, EventArgs.Empty);
        Mediator.Instance.Send("MainTabAvailableMachineTypeListUpdated", AvailableMachineTypeList);
    }

    /// <summary>
    /// Being async void, callers can't observe completion. A declined compatibility warning returns
    /// before anything is downloaded.
    /// </summary>
    private async void OnLatestDownloadUpdate()
    {
        bool result = OnCheckValidMachines(LatestCAMVersion.UpdateVersion);
        if (result)
        {
            Minidiator.Send("LicenseTab.OnDownloadingUpdate", null);
            string url = LatestCAMVersion.DownloadLink;
            // The installer is saved as dentalcam_<version>.exe in the downloads folder, for
            // example dentalcam_3.2.1.exe for version 3.2.1.
            string outputPath = Path.Combine(FileDownload.GetDownloadsFolder(), "dentalcam_" + LatestCAMVersion.UpdateVersion + ".exe");
            try
            {
                // Download exceptions are swallowed: the finally still reports the download as
                // finished, and Explorer and the help open only after a successful download.
                await FileDownload.DownloadFileAsync(url, outputPath);
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                Minidiator.Send("LicenseTab.OnDownloadedUpdate", null);
            }

            // Opens Explorer on the shell:Downloads known folder, then the installation help
            // topic.
            var psi = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "shell:Downloads",
                UseShellExecute = true
            };
            Process.Start(psi);

            MainTabViewModel.Instance.InvokeHelp("installation");
        }
    }

    private void OnCurrentVersionClicked()
    {
        // Takes the first two dot-separated parts as major and minor, so "3.2.1" gives "3" and
        // "2". The version string needs at least one dot, or indexing cur[1] throws.
        string currentVersion = CurrentCAMVersion;
        char[] splitchar = { '.' };
        string[] cur = currentVersion.Split(splitchar);

        Main.ShowReleaseNotes(cur[0], cur[1]);
    }

    private void OnLatestVersionClicked()
    {
        string major = LatestCAMVersion.UpdateVersion.Major.ToString();
        string minor = LatestCAMVersion.UpdateVersion.Minor.ToString();
        Main.ShowReleaseNotes(major, minor);
    }
    private void OnOtherVersionClicked(VhfVersion version)
    {
        Main.ShowReleaseNotes(version.Major.ToString(), version.Minor.ToString());
    }

    /// <summary>
    /// Collects the serial numbers of stored machines whose license doesn't accept the version. It
    /// returns true directly when none fail, and otherwise only when the user confirms the warning.
    /// </summary>
    private bool OnCheckValidMachines(VhfVersion updateVersion)
    {
        List<string> incompatibleMachines = new List<string>();
        bool shouldInstall = false;

        foreach (var machine in _machineStore.Machines)
        {
            if (!_machineStore.IsMachineLicenseValid(machine.MachineLicenseVersion, updateVersion.ToString()))
            {
                incompatibleMachines.Add(machine.MachineSerialNumber);
            }
        }

        string result = "";
        // Compares the displayed RegisteredMachines count against failures counted over the store,
        // so the two lists must be in sync. With no machines at all, both counts are 0 and the
        // all-incompatible warning is shown.
        if (RegisteredMachines.Count() == incompatibleMachines.Count())
        {
            if (MessageWindowLogic.OpenDialog(Module.Language.GEx("Update.AllMachinesNotCompatibleWithVersion", updateVersion.ToString()),
                MessageWindowLogic.Style.Warning, ref result, true, "", -1, null) == MessageWindowLogic.ResultConfirmed)
            {
                shouldInstall = true;
            }
        }
        else if (incompatibleMachines.Any())
        {
            if (MessageWindowLogic.OpenDialog(Module.Language.GEx("Update.SomeMachinesNotCompatibleWithVersion", updateVersion.ToString()),
                MessageWindowLogic.Style.Warning, ref result, true, "", -1, null) == MessageWindowLogic.ResultConfirmed)
            {
                shouldInstall = true;
            }
        }
        else
        {
            shouldInstall = true;
        }

        return shouldInstall;
    }

    /// <summary>
    /// Expects a List&lt;object&gt; of selected type names. Each name's series index times 1000 is
    /// joined with commas (series 2 and 5 give "2000,5000") and stored in the SeriesAvailable
    /// setting, while the names themselves go to the main tab.
    /// </summary>
    private void ChangedAvailableMachines(object parameter)
    {
        List<object> collection = parameter as List<object>;
        StringBuilder stringBuilder = new StringBuilder();

        foreach (var item in collection)
        {
            int series = OEM.Instance.GetSeriesIndex(item.ToString());
            stringBuilder.Append((series * 1000).ToString() + ",");
        }

        // Drops the trailing comma; an empty selection leaves an empty string.
        if (stringBuilder.Length > 1)
            stringBuilder.Remove(stringBuilder.Length - 1, 1);

        AvailableMachineTypeList = new List<string>(collection.Select(x => x.ToString()));

        Mediator.Instance.Send("MainTabAvailableMachineTypeListUpdated", AvailableMachineTypeList);

        GlobalV.S[(int)ParameterAddresses.HK.Set.SeriesAvailable].SetValue(stringBuilder.ToString());
    }

    private void OnLicensingTabOpened()
    {
        CurrentCAMVersion = Constants.Version;
        CurrentOEMPartner = OEM.Instance.OEMName();

        // Before updates are initialized, or when none were found (0.0.0), the latest entry falls
        // back to the running version with no download link.
        if (LatestCAMVersion == null || LatestCAMVersion.UpdateVersion.ToString() == "0.0.0")
        {
            LatestCAMVersion = new AvailableUpdateViewModel(CurrentCAMVersion, "");
        }
        UpdateRegisteredMachines();
    }

    private void UpdateRegisteredMachines()
    {
        RegisteredMachines.Clear();

        foreach (var machine in _machineStore.Machines)
        {
            // Each machine's valid flag is checked against the running version, not against any
            // update.
            RegisteredMachines.Add(new RegisteredMachineViewModel(machine, false, _machineStore.IsMachineLicenseValid(machine.MachineLicenseVersion, CurrentCAMVersion)));
        }

        UpdateAvailableUpdatesStatus(LatestCAMVersion);
    }

    private void UpdateAvailableUpdatesStatus(AvailableUpdateViewModel updateViewModel)
    {
        // The latest entry is updated on its own because InitializeUpdates may have removed it
        // from AvailableUpdates. Sorting comes last, since validity is the primary sort key.
        UpdateStatus(updateViewModel);

        foreach (var update in AvailableUpdates)
        {
            UpdateStatus(update);
        }

        SortAvailableUpdates();
    }

    private void UpdateStatus(AvailableUpdateViewModel? updateViewModel)
    {
        if (updateViewModel == null) return;

        // An update is valid unless some stored machine rejects its version. The loop stops at the
        // first rejection, and with no stored machines the update is valid.
        bool IsUpdateValid = true;

        foreach (var machine in _machineStore.Machines)
        {
            if (!_machineStore.IsMachineLicenseValid(machine.MachineLicenseVersion, updateViewModel.UpdateVersion.ToString()))
            {
                IsUpdateValid = false;
                break;
            }
        }
        updateViewModel.IsUpdateValid = IsUpdateValid;
    }

    public void SortAvailableUpdates()
    {
        // Valid updates come first, newest first within each group. System.Version is parsed from
        // the version text, which needs two to four numeric parts or the constructor throws.
        List<AvailableUpdateViewModel> sortedUpdates = AvailableUpdates.OrderByDescending(x => x.IsUpdateValid).ThenByDescending(x => new Version(x.UpdateVersion.ToString())).ToList();
        // Clearing and re-adding keeps the bound collection instance rather than replacing it.
        AvailableUpdates.Clear();
        foreach (var update in sortedUpdates)
        {
            AvailableUpdates.Add(update);
        }
    }

    private void InitializeUpdates(List<DentalCamVersion> versions)
    {
        Minidiator.Send("LicensingTab.OnUpdatesInitializing", null);

        AvailableUpdates.Clear();
        VhfVersion maxVersion = new(0, 0, 0);
        string latestVersionLicenseLink = "";

        // Beta builds are offered only when the store counts at least one beta machine.
        var installBetaversions = _machineStore.BetaMachineCounter > 0;

        foreach (var version in versions)
        {
            if (installBetaversions || !version.BetaTest)
            {
                AvailableUpdates.Add(new AvailableUpdateViewModel(version.Version, version.DownloadUrl));
                // The latest version is the highest one whose beta flag matches that mode.
                // Example: with release 3.1 and beta 3.2, a beta machine lists both and picks 3.2;
                // without one, only 3.1 is listed and picked.
                if (version.Version > maxVersion && installBetaversions == version.BetaTest)
                {
                    maxVersion = version.Version;
                    latestVersionLicenseLink = version.DownloadUrl;
                }
            }
        }

        // Stays false when nothing was listed, or when the newest candidate is not above the
        // running version.
        IsLatestCAMInUseVersionShown = AvailableUpdates.Count > 0 && maxVersion > VhfVersion.Parse(Constants.Version);

        // When no candidate matched, maxVersion is still 0.0.0 and the link is empty, which
        // OnLicensingTabOpened treats as not yet initialized.
        LatestCAMVersion = new AvailableUpdateViewModel(VhfVersion.Parse(maxVersion), latestVersionLicenseLink);

        // Statuses are computed while the latest version is still in the list, so its entry is
        // evaluated and sorted before it may be removed.
        UpdateAvailableUpdatesStatus(LatestCAMVersion);

        // Walks backwards so RemoveAt doesn't shift items still to be visited. The latest version
        // is removed only when it is shown separately.
        for (int i = AvailableUpdates.Count - 1; i >= 0; i--)
        {
            if (AvailableUpdates[i].UpdateVersion == maxVersion && IsLatestCAMInUseVersionShown)
            {
                AvailableUpdates.RemoveAt(i);
            }
        }

        Minidiator.Send("LicensingTab.OnUpdatesInitialized", null);
    }

    private void OnUpdateMachineTypeList()
    {
        var machines = OEM.Instance.OEMDatabase.Machines;
        MachineTypeList.Clear();
        foreach (var machine in machines)
        {
            // Keeps distinct, non-blank model names of machines belonging to the current OEM,
            // compared by GUID text, excluding model code "22".
            if (machine.OemId.ToString() == OEM.Instance.OemGuid && !string.IsNullOrWhiteSpace(machine.OemMachineModelName)
                && !MachineTypeList.Contains(machine.OemMachineModelName) && machine.MachineModelCode != "22")
            {
                MachineTypeList.Add(machine.OemMachineModelName);
            }
        }
        // Assigning a new sorted collection raises the property change for bindings; the Clear and
        // Add calls above worked on the previous instance.
        MachineTypeList = new ObservableCollection<string>(MachineTypeList.OrderBy(x => x));
    }

    private void OnMachineSearchTextChanged()
    {
        foreach (var item in RegisteredMachines)
        {
            // The search text is upper-cased, but IndexOf compares case-sensitively, so lowercase
            // letters in a serial never match. Empty text matches every item.
            if (item.MachineSerialNumber.IndexOf(RegisteredMachinesSearchText.ToUpper()) != -1)
            {
                item.ItemVisibility = Visibility.Visible;
            }
            else
            {
                item.ItemVisibility = Visibility.Collapsed;
            }
        }
    }

    private void OnAvailableUpdatesSearchTextChanged()
    {
        foreach (var item in AvailableUpdates)
        {
            // Substring match on the version text: "3.2" shows both 3.2.1 and 13.2.0, and
            // upper-casing has no effect on digits and dots.
            if (item.UpdateVersion.ToString().IndexOf(AvailableUpdatesSearchText.ToUpper()) != -1)
            {
                item.ItemVisibility = Visibility.Visible;
            }
            else
            {
                item.ItemVisibility = Visibility.Collapsed;
            }
        }
    }
}
