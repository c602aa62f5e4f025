/*
 * Names the global semaphores the program can refer to by value.
 */
namespace DentalCAM.Utils {
    public enum GlobalSemaphoreInstance {
        CALCULATION,
        StlPathCalcExeLock,
        MW_DataGenSTL_1,
    }
}
