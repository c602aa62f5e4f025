namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Machine axis positions, slots 1..5 (X, Y, Z, A, B); slot 0 is unused so that the slots match
    /// the six Int32 values of OutPut.NCdataSet.MP.
    /// </summary>
    public class MachinePosition
    {
        public float[] Ax = new float[6];
    }
}
