namespace DentalCAM.ViewModels.Module.ParameterAddresses
{
    /// <summary>
    /// Value type, so assignment copies all five fields; edits to a copy never reach the original
    /// block.
    /// </summary>
    public struct FBSetGeneralMW
    {
        public short MaterialTolerance;
        public short FlightLevel;
        public short Z_SafetyZPos;
        /// <summary>
        /// Field order sets the block layout; reordering fields changes how the block maps.
        /// </summary>
        private short _Milldirection;
        public short Milldirection 
        { 
            get { return _Milldirection; } 
            set { _Milldirection = value; }
        }
        public short NumPs;
    }
}
