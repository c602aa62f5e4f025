using MeldeRix;

namespace DentalCAM.ViewModels.Module
{

    public struct P3D
    {
        public float X;
        public float Y;
        public float Z;

        public static readonly P3D Null = new P3D();


        /// <summary>
        /// Copies the components of a MeldeRix vector into a plain float triple.
        /// </summary>
        public static P3D FromVector(Vectorf v)
        {
            return new P3D
            {
                X = v.X,
                Y = v.Y,
                Z = v.Z
            };
        }
    }
}
