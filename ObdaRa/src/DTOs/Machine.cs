/*
 * Holds one machine as returned by the machines lookup, identified by its serial number. It
 * carries the machine model's id and name, the OEM's own name for that model, the OEM's id and
 * name, a DentalCam licence version and a revision code kept as plain strings, and a beta-test
 * flag that defaults to false. Every value is fixed by the constructor and exposed read-only.
 */
using System;

namespace ObdaRa.DTOs
{
    public class Machine
    {
        public Machine(
            string serialNumber,
            Guid machineModelId,
            string machineModelName,
            string oemMachineModelName,
            Guid oemId,
            string oemName,
            string dentalCamLicenseVersion,
            string machineRevisionCode,
            bool betaTest = false)
        {
            SerialNumber = serialNumber;
            MachineModelId = machineModelId;
            MachineModelName = machineModelName;
            OemMachineModelName = oemMachineModelName;
            OemId = oemId;
            OemName = oemName;
            DentalCamLicenseVersion = dentalCamLicenseVersion;
            MachineRevisionCode = machineRevisionCode;
            BetaTest = betaTest;
        }
        
        public string SerialNumber {get;}
        public Guid MachineModelId { get; }
        public string MachineModelName { get; }
        public string OemMachineModelName { get; }
        public Guid OemId { get; }
        public string OemName { get; }
        public string DentalCamLicenseVersion { get; }
        public string MachineRevisionCode { get; }
        public bool BetaTest { get; }
    }
}
