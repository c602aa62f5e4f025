namespace DentalCAM.ViewModels.Module.CircleStrategy
{
    /// <summary>
    /// The default circle strategy.
    /// </summary>
    internal class CycleStrategyDefault : CycleStrategy
    {
        /// <summary>
        /// Gets the additional cycle specific script parameters for the circle strategy.
        /// </summary>
        /// <returns><see langword="string"/> the additional parameters.</returns>
        public string GetAdditionalScriptParameters()
        {
            // No extra parameters, so the engine command line is left as built.
            return string.Empty;
        }
    }
}
