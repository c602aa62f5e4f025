/*
 * Holds five static short values in a nested static class, shared by any code that reads or writes
 * them; none has an initializer, so each reads zero until assigned.
 */
namespace DentalCAM.ViewModels.Module
{
    public static partial class ParameterAddresses
    {
    public static partial class HK { public static class FbGeneralMW
    {
        public static short MaterialTolerance;
        public static short FlightLevel;
        public static short Z_SafetyZPos;
        private static short _Milldirection;
        /// <summary>
        /// Passes straight through to _Milldirection, with no range check or conversion on get or
        /// set.
        /// </summary>
        public static short Milldirection 
        { 
            get { return _Milldirection; } 
            set { _Milldirection = value; }
        }
        public static short NumPs;
    }
    } }
}
