/*
 * Read-only link between an OEM id and a machine model id, with the OEM's own name for that model
 * and the model code, listed per version by the configuration service.
 */
using System;

namespace ObdaRa.DTOs
{
    public class OemMachineModel
    {
        public OemMachineModel(Guid oemId, Guid machineModelId, string oemMachineModelName, string machineModelCode)
        {
            OemId = oemId;
            MachineModelId = machineModelId;
            OemMachineModelName = oemMachineModelName;
            MachineModelCode = machineModelCode;
        }
        
        public Guid OemId { get; }
        public Guid MachineModelId { get; }
        public string OemMachineModelName { get; }
        public string MachineModelCode { get; }
    }
}
