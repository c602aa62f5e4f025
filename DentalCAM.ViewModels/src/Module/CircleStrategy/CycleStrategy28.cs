namespace DentalCAM.ViewModels.Module.CircleStrategy
{
    /// <summary>
    /// Circle strategy for cycle 28.
    /// </summary>
    internal class CycleStrategy28 : CycleStrategy
    {
        /// <summary>
        /// Gets the additional cycle specific script parameters for the circle strategy.
        /// </summary>
        /// <returns><see langword="string"/> the additional parameters.</returns>
        public string GetAdditionalScriptParameters()
        {
            // set the multiple NC flag
            return "-variable:multipleNC=1";
        }
    }
}
