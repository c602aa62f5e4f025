/*
 * Maps an index from 1 to 11 onto a value from 0.0 to 1.0 in steps of 0.1.
 */
using System;

namespace DentalCAM.ViewModels.Module
{
    public static class ColorfulSTL
    {
        public static float GetDeviation(short Index)
        {
            // Any other index, including 0 and negative ones, returns 0, the same as index 1; for
            // example, index 4 gives 0.3.
            float j = 0;
            if (Index == 1) j = 0.0f;
            else if (Index == 2) j = 0.1f;
            else if (Index == 3) j = 0.2f;
            else if (Index == 4) j = 0.3f;
            else if (Index == 5) j = 0.4f;
            else if (Index == 6) j = 0.5f;
            else if (Index == 7) j = 0.6f;
            else if (Index == 8) j = 0.7f;
            else if (Index == 9) j = 0.8f;
            else if (Index == 10) j = 0.9f;
            else if (Index == 11) j = 1.0f;
            return j;
        }
    }
}
