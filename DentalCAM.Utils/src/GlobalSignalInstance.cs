/*
 * Names the global signals the program can refer to by value.
 */
namespace DentalCAM.Utils {
    public enum GlobalSignalInstance {
        RESIDUAL_MATERIAL_UPDATE,
        MwFtStlReady,
    }
}
