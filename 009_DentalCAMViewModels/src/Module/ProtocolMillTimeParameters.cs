using DentalCAM.Localization;
using DentalCAM.ViewModels.Core.Frame;
using DentalCAM.ViewModels.Data;
using DentalCAM.ViewModels.Data.MachineConfiguration;
using DentalCAM.ViewModels.Windows.MachineConfiguration;
using Newtonsoft.Json.Linq;
using DentalCAM.ViewModels.Windows;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Factors for the expected mill time, grouped per machine model and per strategy and cycle
    /// type.
    /// </summary>
    public class ProtocolMillTimeParameters
    {
        public struct CycleTypeParameters
        {
            public int MachiningType;
            public float Factor;
            public string CycleTypeName;
        }

        public struct MachineModelCodeParameters
        {
            public int MachineCode;
            public float Factor;
        }

        public struct StrategyTypeParameters
        {
            public int StrategyType;
            public CycleTypeParameters[] MachiningTypes;
        }

        public MachineModelCodeParameters[] MachineModelCode;
        public StrategyTypeParameters[] StrategyTypes;
    }
}
