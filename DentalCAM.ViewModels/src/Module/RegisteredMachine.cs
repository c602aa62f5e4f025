/*
 * Plain settable record of one registered machine: serial number, type, partner naming, license
 * version and a beta flag, with no validation.
 */
namespace DentalCAM.ViewModels.Module
{
    public class RegisteredMachine
    {
        public RegisteredMachine()
        {
        }

        public string MachineSerialNumber { get; set; }

        public string MachineType { get; set; }

        public string OemMachineName { get; set; }

        public string OemPartner { get; set; }

        public string MachineLicenseVersion { get; set; }

        public bool IsBeta { get; set; }
    }
}
