using DentalCAM.Utils;
using MeldeRix;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using static DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants;


namespace DentalCAM.ViewModels.Module
{
    /// <summary> Diese Klasse bietet die Funktionalität zur Visualisierung von Daten in Ax4
    /// </summary>
    static class VisuAx4
    {
        /// <summary>
        /// Read and written elsewhere; no use in this class.
        /// </summary>
        public static byte Visu;

        public static void VisuGD(ref OffsetArray<Ax4.Ax4Grid> GD, string Message = "")
        {

        }

        public static void PrindPix(int X,
            int Y,
            byte CR = 0,
            byte CG = 0,
            byte CB = 0,
            short Size = 1)
        {
            
        }

        /// <summary>
        /// Keeps the highest Z per cell. The first write sets Z0 and Ci; later
        /// writes replace Ci only when Z is higher.
        /// </summary>
        private static void SetGV(ref GraficGrid[,] GD, int X, int Y, float Z, ref Grafic.GraficPoint CI)
        {
            if (GD[X, Y].Used0 == 0)
            {
                GD[X, Y].Used0 = 1;
                GD[X, Y].Z0 = Z;
                GD[X, Y].Ci = CI;
            }
            else
            {
                if (GD[X, Y].Z0 < Z)
                {
                    GD[X, Y].Z0 = Z;
                    GD[X, Y].Ci = CI;
                }
            }
        }
    }
}
