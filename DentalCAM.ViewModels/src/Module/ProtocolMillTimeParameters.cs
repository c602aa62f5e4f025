/*
 * Plain data holder for mill-time factors: each machine code carries a factor, and each strategy
 * type lists machining types, each with its own factor and cycle type name.
 */
using DentalCAM.Localization;
using Newtonsoft.Json.Linq;

namespace DentalCAM.ViewModels.Module
{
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

        /// <summary>
        /// Holds no logic or checks; both arrays stay null until assigned.
        /// </summary>
        public MachineModelCodeParameters[] MachineModelCode;
        public StrategyTypeParameters[] StrategyTypes;
    }
}
