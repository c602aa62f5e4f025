namespace DentalCAM.Utils {
    /// <summary>
    /// Names the process-wide semaphores; there is one, for calculation.
    /// </summary>
    public enum GlobalSempahoreInstance {
        CALCULATION,
        StlPathCalcExeLock,
        MW_DataGenSTL_1,
    }
}
