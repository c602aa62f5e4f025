/*
 * Keeps the list of registered milling machines, loads and saves it as an indented JSON file under
 * the user data folder, and refreshes it from a license service. AddMachine and RemoveMachine
 * adjust BetaMachineCounter alongside the collection, and both loading and refreshing add entries
 * through AddMachine so the count follows. UpdateMachineStatus rebuilds the list from cloud
 * records and puts the old entries back if a call fails. CheckOEMProfiles compares each machine's
 * OEM partner with the selected OEM and either switches the OEM or drops the mismatching machines.
 * IsMachineLicenseValid compares a machine's license version with the running CAM version.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unclassified.TxLib;
using ObdaRa.DTOs;

namespace DentalCAM.ViewModels.Module
{
    public class RegisteredMachineStore
    {
        /// <summary>
        /// UpdateMachineStatus and DeserializeRegisteredMachines clear this collection and refill
        /// it, so observers see a reset followed by one add per machine.
        /// </summary>
        public ObservableCollection<RegisteredMachine> Machines { get; }

        /// <summary>
        /// Raised only after UpdateMachineStatus has rebuilt the list from the license service
        /// without an exception. It is not raised on rollback or when no connection is found.
        /// </summary>
        public event EventHandler MachineStatusUpdated;

        /// <summary>
        /// number of registered beta machines
        /// </summary>
        public int BetaMachineCounter { get; private set; }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public RegisteredMachineStore()
        {
            Machines = new ObservableCollection<RegisteredMachine>();

            // containing file path of the RegisteredMachines data
            _serializationPath = ApplicationInfo.UserDataPath + @"\machines\machineInfo.json";
        }

        /// <summary>
        ///     Adds a registered machine to the list.
        /// </summary>
        /// <param name="machine"> The machine. </param>
        public void AddMachine(RegisteredMachine machine)
        {
            Machines.Add(machine);

            // Counting on add and on remove keeps BetaMachineCounter equal to the beta entries
            // that passed through these two methods.
            if (machine.IsBeta)
            {
                BetaMachineCounter++;
            }
        }


        public void RemoveMachine(RegisteredMachine machine)
        {
            Machines.Remove(machine);
            if (machine.IsBeta)
            {
                BetaMachineCounter--;
            }
        }

        /// <summary>
        ///     Restores all machines from serialized state.
        /// </summary>
        public void DeserializeRegisteredMachines()
        {
            // The list is emptied even when no file exists, so a missing file yields no machines.
            Machines.Clear();
            if (File.Exists(_serializationPath))
            {
                string serializedMachines = IOStreamHelper.ReadAllText(_serializationPath);

                // The file holds the JSON array written by SerializeRegisteredMachines. Each entry
                // goes through AddMachine so that beta entries are counted.
                var newMachineList = JsonConvert.DeserializeObject<List<RegisteredMachine>>(serializedMachines);
                foreach (var machine in newMachineList)
                {
                    AddMachine(machine);
                }
            }
        }

        public async Task UpdateMachineStatus(ILicenseService licenseService)
        {
            // Without a ping reply the method returns with the list and the counter untouched.
            // ConfigureAwait(true) resumes on the captured context, so the collection changes
            // below happen there.
            bool isConnectionAvailable = await Main.CheckInternetWithPing().ConfigureAwait(true);
            if (isConnectionAvailable)
            {
                // This snapshot is taken before Clear. It supplies the serial numbers to query and
                // the entries restored on failure.
                List<RegisteredMachine> registeredMachines = new List<RegisteredMachine>(Machines);
                var oemMachines = OEM.Instance.OEMDatabase.Machines;

                // remove the current machines, the fetched ones are added again so they don't show up twice
                Machines.Clear();
                BetaMachineCounter = 0;

                // If a cloud call fails partway through, the list gets back the machines it held
                // before and the event is not raised.
                try
                {
                    foreach (var rm in registeredMachines)
                    {
                        List<string> serialNumbers = new List<string> { rm.MachineSerialNumber };

                        // There is one license-service call per stored serial number. A serial
                        // with no cloud record drops out of the list, and one with several records
                        // adds each of them.
                        var cloudMachines = await licenseService.GetMachinesAsync(serialNumbers);

                        foreach (var cm in cloudMachines)
                        {
                            string oemMachineName = cm.MachineModelName;
                            // The OEM-specific display name replaces the cloud model name only
                            // when a database entry matches both the model id and the OEM id. For
                            // example, model 12 from OEM 4 takes the name of the entry with
                            // MachineModelId 12 and OemId 4.
                            foreach (OemMachineModel oemMachine in oemMachines)
                            {
                                if (cm.MachineModelId == oemMachine.MachineModelId && cm.OemId == oemMachine.OemId)
                                {
                                    oemMachineName = oemMachine.OemMachineModelName;
                                    break;
                                }
                            }

                            // OemPartner is trimmed of tabs, as is the current OEM name in
                            // CheckOEMProfiles, so the two compare equal.
                            AddMachine(new RegisteredMachine
                            {
                                MachineSerialNumber = cm.SerialNumber,
                                MachineType = cm.MachineModelName,
                                OemPartner = cm.OemName.Trim('\t'),
                                MachineLicenseVersion = cm?.DentalCamLicenseVersion?.ToString(),
                                OemMachineName = oemMachineName,
                                IsBeta = cm.BetaTest
                            });
                        }
                    }

                    MachineStatusUpdated?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.TraceException(ex);
                    // Rollback rebuilds the counter by re-adding the snapshot entries through
                    // AddMachine rather than by keeping the old value.
                    Machines.Clear();
                    BetaMachineCounter = 0;
                    foreach (var rm in registeredMachines)
                    {
                        AddMachine(rm);
                    }
                }
            }
        }

        public bool IsMachineLicenseValid(string machineLicenseVersion, string currentCAMVersion)
        {
            // A machine with no recorded license version counts as valid.
            if (string.IsNullOrWhiteSpace(machineLicenseVersion))
            {
                return true;
            }

            TaltetraVersion caller = TaltetraVersion.Parse(currentCAMVersion);

            // Major is the text before the first dot, and minor runs up to the next dot or to the
            // end, so the version needs at least one dot. For example, "3.2.1" gives minorStart 2,
            // minorEnd 3, major 3 and minor 2; "3.2" gives minorEnd -1, so the minor runs to the
            // end and is also 2.
            int machineMajor = Convert.ToInt32(machineLicenseVersion.Substring(0, machineLicenseVersion.IndexOf('.')));
            int minorStart = machineLicenseVersion.IndexOf('.') + 1;
            int minorEnd = machineLicenseVersion.IndexOf('.', minorStart);
            int machineMinor =
               Convert.ToInt32(machineLicenseVersion.Substring(minorStart, (minorEnd < 0 ? machineLicenseVersion.Length : minorEnd) - minorStart));

            // A higher major is valid whatever the minor is; an equal major needs a minor at least
            // the caller's. For example, license 3.2 against CAM 3.1 is valid, but against 3.4 or
            // 4.0 it is not.
            if (machineMajor >= caller.Major)
            {
                if (machineMajor == caller.Major)
                {
                    return machineMinor >= caller.Minor;
                }

                return true;
            }

            return false;
        }

        public void SerializeRegisteredMachines()
        {
            // serialize RegisteredMachines
            string serializedMachines = JsonConvert.SerializeObject(Machines, Formatting.Indented);
            // Creates the folder that holds the JSON file before writing; this does nothing if the
            // folder already exists.
            Directory.CreateDirectory(ApplicationInfo.UserDataPath + @"\machines");
            IOStreamHelper.WriteAllText(_serializationPath, serializedMachines);
        }

        public void CheckOEMProfiles(ILicenseService licenseService)
        {
            string oemGuid = OEM.Instance.OemGuid;
            List<string> invalidMachines = new List<string>();
            var currentOEMName = OEM.Instance.OEMDatabase.GetOEMName(oemGuid).Trim('\t');

            foreach (RegisteredMachine machine in Machines)
            {
                if (machine.OemPartner != currentOEMName)
                {
                    invalidMachines.Add(machine.MachineSerialNumber);
                }
            }

            // When every machine belongs to another OEM, the selection is switched to the OEM of
            // the first machine and reloaded instead of removing machines. An empty list reaches
            // neither branch because invalidMachines stays empty.
            if (Machines.Any() && invalidMachines.Count == Machines.Count)
            {
                string difresult = "";
                MessageWindowLogic.OpenDialog(Tx.T("Update.OEMProfileChanged"), 2, ref difresult, true);

                // change selected OEM
                int newOEMID = Convert.ToInt32(OEM.Instance.OEMDatabase.GetOEMIDByName(Machines[0].OemPartner));
                GlobalV.S[(int)ParameterAddresses.HK.Set.OemID].SetValue(newOEMID);

                OEM.Instance.ReloadOEM(licenseService);
            }
            else if (invalidMachines.Any())
            {
                string difresult = "";
                MessageWindowLogic.OpenDialog(
                    Language.GEx("Update.OEMProfileChangedInvalidMachines", string.Join(", ", invalidMachines)), 1,
                    ref difresult);

                // remove invalid machines
                RemoveInvalidMachines(currentOEMName);
            }
        }

        private void RemoveInvalidMachines(string currentOEMName)
        {
            // Walks backwards so that RemoveAt does not shift entries that have not yet been
            // checked.
            for (int i = Machines.Count - 1; i >= 0; i--)
            {
                if (Machines[i].OemPartner != currentOEMName)
                {
                    Machines.RemoveAt(i);
                }
            }
        }
        // contains the file path for serialization of registered machines
        private readonly string _serializationPath;
    }
}
