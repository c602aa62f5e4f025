/*
 * Lets the user register machines by serial number and save that list, which selects the OEM the
 * application uses. RegisteredMachines mirrors the store's Machines collection through the
 * CollectionChanged handler set up in the constructor: serial entry queries the license service
 * and adds to the store, and the handler adds the row. After each add or delete, the most frequent
 * OEM is recomputed and rows are flagged, so Save is enabled only when all machines share one OEM.
 * WindowLoadedCommand must run first, because building rows reads CurrentCAMVersion, which
 * OnWindowLoaded sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using DentalCAM.ViewModels.Module;
using Unclassified.TxLib;
using ObdaRa.DTOs;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// Implements INotifyDataErrorInfo so the serial number input can show an error state, while
    /// the message text itself is exposed separately through ErrorText.
    /// </summary>
    public class MachineRegistrationViewModel : ViewModelBase, INotifyDataErrorInfo
    {
        private readonly ILicenseService _licenseService;
        private readonly RegisteredMachineStore _machineStore;
        /// <summary>
        /// Maps property names to their error messages; only the "MachineSerialNumber" key is ever
        /// written, with an empty message.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errors;
        /// <summary>
        /// OEM name shared by the most registered machines, or null when there are none;
        /// UpdateMostFrequentOEM writes it, and UpdateMachinesOEMStatus and UpdateOEM read it.
        /// </summary>
        private string _mostFrequentOEM;
        private string _machineSerialNumber;
        private string _currentCAMVersion;
        private string _currentOEMPartner;
        private string _registeredMachinesSearchText;
        private string _cancelButtonText;
        private bool _isSaveEnabled;
        private string _errorText;
        private Visibility _overlayBorderVisibility;

        public bool HasErrors => _errors.Any();
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
        public ObservableCollection<RegisteredMachineViewModel> RegisteredMachines { get; set; }
        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand ContinueInDemoModeCommand { get; private set; }
        public DelegateCommand SerialNumberEnteredCommand { get; private set; }
        public DelegateCommand WindowLoadedCommand { get; private set; }
        public DelegateCommand WindowClosingCommand { get; private set; }
        public DelegateCommand MachineSearchTextChangedCommand { get; private set; }

        #region Private methods

        /// <summary>
        /// Rebuilds the row list from the store. Substring(2) strips the "v " prefix again for the
        /// license check, so a version "3.1" becomes "v 3.1" for display and "3.1" for the check.
        /// </summary>
        private void OnWindowLoaded()
        {
            CurrentCAMVersion = "v " + Constants.Version;
            CurrentOEMPartner = OEM.Instance.OEMName(0).Trim('\t');
            // Clearing first keeps a second load from duplicating rows already added by the
            // store's CollectionChanged handler.
            RegisteredMachines.Clear();

            foreach (RegisteredMachine machine in _machineStore.Machines)
            {
                RegisteredMachines.Add(new RegisteredMachineViewModel(machine, machine.OemPartner != CurrentOEMPartner,
                    _machineStore.IsMachineLicenseValid(machine.MachineLicenseVersion, CurrentCAMVersion.Substring(2))));
            }

            // The OEM flags are then recomputed against the most frequent OEM rather than the
            // current partner.
            UpdateMostFrequentOEM();
            UpdateMachinesOEMStatus();
        }

        /// <summary>
        /// Runs as async void from a command, so every exception is caught here and turned into an
        /// error message instead of escaping.
        /// </summary>
        private async void OnSerialNumberEntered()
        {
            TrimSerialNumber();

            try
            {
                // Results may hold zero or more machines; an empty result adds nothing, sets no
                // error and still clears the input.
                var machines = await _licenseService.GetMachinesAsync(new List<string> { MachineSerialNumber });
                var machineList = OEM.Instance.OEMDatabase.Machines;

                foreach (var machine in machines)
                {
                    // Serial numbers already in the store are rejected as duplicates.
                    if (_machineStore.Machines.Any(m => m.MachineSerialNumber == machine.SerialNumber))
                    {
                        ValidateSerialNumber(Tx.T("Update.SerialNumberAlreadyAdded"));
                    }
                    else if (string.IsNullOrEmpty(machine.DentalCamLicenseVersion))
                    {
                        ValidateSerialNumber(Tx.T("Update.InvalidSerial"));
                    }
                    else
                    {
                        // Starts from the service's model name and replaces it with the
                        // OEM-specific name from the first local entry whose model id and OEM id
                        // both match.
                        var oemMachineModelName = machine.MachineModelName;

                        foreach (var dtoMachine in machineList)
                        {
                            if ((machine.MachineModelId == dtoMachine.MachineModelId) && 
                                (machine.OemId == dtoMachine.OemId))
                            {
                                oemMachineModelName = dtoMachine.OemMachineModelName;
                                break;
                            }
                        }

                        // Adding to the store fires its CollectionChanged handler, which is what
                        // creates the new row.
                        AddNewMachine(machine.SerialNumber, machine.MachineModelName, machine.OemName.Trim('\t'),
                            machine?.DentalCamLicenseVersion?.ToString(), oemMachineModelName, machine.BetaTest);

                        // Errors are cleared only after a successful add, so with several results
                        // a later success clears an earlier error.
                        ClearErrors();
                    }
                }

                // Reached only when no exception occurred, including after a duplicate or invalid
                // result.
                MachineSerialNumber = "";
            }
            catch (Exception e)
            {
                //check internet connection
                if (await Main.CheckInternetWithPing().ConfigureAwait(true))
                {
                    ValidateSerialNumber(Tx.T("Update.InvalidSerial"));
                }
                else
                {
                    ValidateSerialNumber(Tx.T("Update.NotConnected"));
                }
            }
        }

        /// <summary>
        /// Normalizes the input in place, e.g. "cam 00123" becomes "CAM 00123", then " 00123", then
        /// "00123". The prefix is removed before leading spaces are trimmed, and each assignment
        /// raises PropertyChanged.
        /// </summary>
        private void TrimSerialNumber()
        {
            if (MachineSerialNumber == null) 
                return;
            
            MachineSerialNumber = MachineSerialNumber.ToUpper();
            
            if (MachineSerialNumber.StartsWith("CAM"))
            {
                MachineSerialNumber = MachineSerialNumber.Substring(3);
            }

            MachineSerialNumber = MachineSerialNumber.TrimStart(' ');
        }

        /// <summary>
        /// Puts the serial number field into error: the empty message sets HasErrors and triggers
        /// the binding's error state, while the visible text goes to ErrorText.
        /// </summary>
        private void ValidateSerialNumber(string errorMessage)
        {
            _errors.Remove("MachineSerialNumber");
            AddError("MachineSerialNumber", "");
            ErrorText = errorMessage;
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs("MachineSerialNumber"));
        }

        /// <summary>
        /// Called through the "MachineRegistrationMachineDeleted" message and only acts after the
        /// user confirms the Yes/No dialog.
        /// </summary>
        private void OnRegisteredMachineDeleted(RegisteredMachine deletedMachine)
        {
            string passthrough = "";

            if (MessageWindowLogic.OpenDialog(Tx.T("Update.DeleteMachine"), (short) MessageWindowLogic.Style.YesNo, ref passthrough) 
                == MessageWindowLogic.ResultConfirmed)
            {
                // The store's CollectionChanged handler removes the matching row, so the Any check
                // below already sees the shortened list.
                _machineStore.RemoveMachine(deletedMachine);

                if (!RegisteredMachines.Any())
                {
                    CancelButtonText = Tx.T("Update.DemoMode");
                }

                UpdateMostFrequentOEM();
                UpdateMachinesOEMStatus();
            }
        }

        /// <summary>
        /// Uses a case-sensitive substring match against the upper-cased search text; an empty
        /// search shows every row because IndexOf returns 0.
        /// </summary>
        private void OnMachineSearchTextChanged()
        {
            foreach (var machine in RegisteredMachines)
            {
                if (machine.MachineSerialNumber.IndexOf(RegisteredMachinesSearchText.ToUpper()) != -1)
                {
                    machine.ItemVisibility = Visibility.Visible;
                }
                else
                {
                    machine.ItemVisibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// OrderByDescending is stable, so on a tie the OEM seen first wins: for A, B, B, A both
        /// counts are 2 and A is chosen. An empty list yields null.
        /// </summary>
        private void UpdateMostFrequentOEM()
        {
            _mostFrequentOEM = RegisteredMachines.GroupBy(x => x.OemPartner)
                .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
        }

        /// <summary>
        /// Flags each row whose OEM differs from the most frequent one; for OEMs A, A, B only B is
        /// flagged and Save is disabled.
        /// </summary>
        private void UpdateMachinesOEMStatus()
        {
            var machinesEqualOEM = true;

            for (int i = 0; i < RegisteredMachines.Count; i++)
            {
                if (RegisteredMachines[i].OemPartner != _mostFrequentOEM)
                {
                    RegisteredMachines[i].IsOEMDifferent = true;
                    machinesEqualOEM = false;
                }
                else
                {
                    RegisteredMachines[i].IsOEMDifferent = false;
                }
            }

            // An empty list also disables Save.
            IsSaveEnabled = machinesEqualOEM && RegisteredMachines.Any();
        }

        /// <summary>
        /// Persists the store before notifying listeners so they read the saved list. The OEM is
        /// switched before its update message is sent, and the window is closed before the OEM data
        /// is reloaded. The parameter must be the window being closed.
        /// </summary>
        private async void OnSave(object parameter)
        {
            _machineStore.SerializeRegisteredMachines();
            
            Mediator.Instance.Send("LicenseTabUpdateRegisteredMachines", null);
            UpdateOEM();
            Mediator.Instance.Send("LicensingTabUpdateOEM", null);
            CheckForIncompatibleVersions();
            (parameter as Window).Close();

            // The machine type combo and the name list are refreshed only after the reload
            // finishes.
            await OEM.Instance.ReloadOEM(_licenseService, null);
            Dialog.FillCombo(2, false);
            
            var list = new List<string>();

            // One name per registered machine, so duplicates are kept.
            foreach (var machine in _machineStore.Machines)
            {
                list.Add(machine.OemMachineName);
            }

            Mediator.Instance.Send("LicensingTabAvailableMachineTypeListUpdated", list);
            Mediator.Instance.Send("LicensingTabReloadMachineTypes", null);
        }

        /// <summary>
        /// Shows the incompatibility warning at most once, however many rows have an invalid
        /// license.
        /// </summary>
        private void CheckForIncompatibleVersions()
        {
            foreach (var machine in RegisteredMachines)
            {
                if (!machine.IsLicenseValid)
                {
                    string passthrough = "";
                    MessageWindowLogic.OpenDialog(Tx.T("Update.IncompatibleMachineLicense"), (short) MessageWindowLogic.Style.OK, ref passthrough);
                    return;
                }
            }
        }
        
        /// <summary>
        /// Switches to the OEM whose tab-trimmed name equals the most frequent OEM and writes its
        /// code into the global settings slot; if no entry matches, nothing changes.
        /// </summary>
        private void UpdateOEM()
        {
            var oemLst = OEM.Instance.OEMDatabase.Customers;

            // With no machines registered, a fixed default name is used.
            if (_mostFrequentOEM == null)
            {
                _mostFrequentOEM = "vhf";
            }

            if (oemLst != null)
            {
                foreach (ObdaRa.DTOs.Oem oem in oemLst)
                {
                    if (oem.Name.Trim('\t') == _mostFrequentOEM)
                    {
                        OEM.Instance.SetOEM(Convert.ToInt32(oem.Code));
                        GlobalV.S[(int) ParameterAddresses.HK.Set.OemID].SetValue(oem.Code, 0);
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// After the store add and the OEM recount, the cancel button no longer offers demo mode.
        /// </summary>
        private void AddNewMachine(string machineSerialNumber, string machineType, string oemPartner, 
            string machineLicenseVersion, string oemMachineName, bool isBeta)
        {
            _machineStore.AddMachine(new RegisteredMachine
            {
                MachineSerialNumber = machineSerialNumber,
                MachineType = machineType,
                OemPartner = oemPartner,
                MachineLicenseVersion = machineLicenseVersion,
                OemMachineName = oemMachineName,
                IsBeta = isBeta
            });
            
            UpdateMostFrequentOEM();
            UpdateMachinesOEMStatus();
            CancelButtonText = Tx.T("Cancel");
        }
        
        #endregion

        #region INotifyDataErrorInfo Implementation

        private void ClearErrors()
        {
            _errors.Clear();
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs("MachineSerialNumber"));
        }

        /// <summary>
        /// Returns null for properties without an entry, which INotifyDataErrorInfo treats as no
        /// errors.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            if (!_errors.ContainsKey(propertyName))
                return null;

            return _errors[propertyName];
        }

        /// <summary>
        /// Replaces any existing list, so each property holds at most one message.
        /// </summary>
        private void AddError(string propertyName, string error)
        {
            _errors[propertyName] = new List<string> { error };
        }
        
        #endregion

        #region Bindable properties

        /// <summary>
        /// Bound to the serial input; TrimSerialNumber rewrites it several times and
        /// OnSerialNumberEntered resets it to empty. Like the other setters here, it raises
        /// PropertyChanged even when the value is unchanged.
        /// </summary>
        public string MachineSerialNumber
        {
            set
            {
                _machineSerialNumber = value;
                OnPropertyChanged("MachineSerialNumber");
            }
            get { return _machineSerialNumber; }
        }

        public string CurrentCAMVersion
        {
            set
            {
                _currentCAMVersion = value;
                OnPropertyChanged("CurrentCAMVersion");
            }
            get { return _currentCAMVersion; }
        }

        public string CurrentOEMPartner
        {
            set
            {
                _currentOEMPartner = value;
                OnPropertyChanged("CurrentOEMPartner");
            }
            get { return _currentOEMPartner; }
        }

        public string RegisteredMachinesSearchText
        {
            set
            {
                _registeredMachinesSearchText = value;
                OnPropertyChanged("RegisteredMachinesSearchText");
            }
            get { return _registeredMachinesSearchText; }
        }

        public string CancelButtonText
        {
            set
            {
                _cancelButtonText = value;
                OnPropertyChanged("CancelButtonText");
            }
            get { return _cancelButtonText; }
        }

        public bool IsSaveEnabled
        {
            set
            {
                _isSaveEnabled = value;
                OnPropertyChanged("IsSaveEnabled");
            }
            get { return _isSaveEnabled; }
        }

        public string ErrorText
        {
            set
            {
                _errorText = value;
                OnPropertyChanged("ErrorText");
            }
            get { return _errorText; }
        }

        public Visibility OverlayBorderVisibility
        {
            set
            {
                _overlayBorderVisibility = value;
                OnPropertyChanged("OverlayBorderVisibility");
            }
            get { return _overlayBorderVisibility; }
        }
        #endregion

        /// <summary>
        /// Starts in demo mode with Save disabled until machines with a common OEM are added.
        /// </summary>
        public MachineRegistrationViewModel(ILicenseService licenseService, RegisteredMachineStore machineStore)
        {
            _licenseService = licenseService;
            _machineStore = machineStore;
            _errors = new Dictionary<string, List<string>>();
            RegisteredMachines = new ObservableCollection<RegisteredMachineViewModel>();
            IsSaveEnabled = false;
            CancelButtonText = Tx.T("Update.DemoMode");
            OverlayBorderVisibility = Visibility.Hidden;
            
            Mediator.Instance.Register("MachineRegistrationMachineDeleted", parameter =>
            {
                OnRegisteredMachineDeleted(parameter as RegisteredMachine);
            });
            
            Mediator.Instance.Register("MainUpdateOverlayBorderVisibility", parameter =>
            {
                // The message parameter goes through Convert.ToBoolean; true shows the overlay
                // border, anything false hides it.
                OverlayBorderVisibility = Convert.ToBoolean(parameter) ? Visibility.Visible : Visibility.Hidden;
            });

            SerialNumberEnteredCommand = new DelegateCommand(param => OnSerialNumberEntered());
            WindowLoadedCommand = new DelegateCommand(param => OnWindowLoaded());
            // Unregistering the delete handler stops a closed window from reacting to later delete
            // messages.
            WindowClosingCommand = new DelegateCommand(param =>
            {
                Mediator.Instance.Unregister("MachineRegistrationMachineDeleted");
            });
            MachineSearchTextChangedCommand = new DelegateCommand(param => OnMachineSearchTextChanged());
            SaveCommand = new DelegateCommand(OnSave);
            // Closes without saving, so store changes are not serialized.
            ContinueInDemoModeCommand = new DelegateCommand(param => (param as Window).Close());
            
            // Keeps RegisteredMachines in step with the store: rows are created for added machines
            // and removed by reference for removed ones. Creating rows reads
            // CurrentCAMVersion.Substring(2), so OnWindowLoaded must have run, and First requires
            // a row that wraps each removed machine.
            _machineStore.Machines.CollectionChanged += 
                (s, e) =>
                {
                    if (e.NewItems != null)
                    {
                        foreach (RegisteredMachine machine in e.NewItems)
                        {
                            RegisteredMachines.Add(new RegisteredMachineViewModel(machine, machine.OemPartner != CurrentOEMPartner,
                                _machineStore.IsMachineLicenseValid(machine.MachineLicenseVersion, CurrentCAMVersion.Substring(2))));
                        }
                    }

                    if (e.OldItems != null)
                    {
                        foreach (RegisteredMachine removedMachine in e.OldItems)
                        {
                            RegisteredMachines.Remove(RegisteredMachines.First(vm => vm.registeredMachine == removedMachine));
                        }
                    }
                };
        }
    }
}
