/*
 * Smooths and thins tool paths held in PathSets arrays whose element 0 is unused. RoundPathXY
 * fills the metric Xm and Ym from the grid X and Y and averages neighbours. ShortenPath then
 * copies a sparser path by the Xm and Ym distances, so those must be filled first.
 */
using System;

namespace DentalCAM.ViewModels.Module
{
    public static class ToolPath
    {

        private struct tempPath
        {
            public Single X;
            public Single Y;
        }

        /// <summary>
        /// Each round sets a point to a quarter of each neighbour plus half of itself, so Xm 0, 4,
        /// 0 turns the middle into 2. End points take three quarters of themselves and a quarter of
        /// their one neighbour, so they move too. Xm and Ym are rebuilt from X and Y on every call.
        /// </summary>
        public static void RoundPathXY(Int16 rounds, ref PathSets[] path)
        {
            Int16 r;


            if (path.Length == 0)
                return;

            var P = new tempPath[path.Length + 1];
            for (var i = 1; i < path.Length; i++)
            {
                path[i].Xm = path[i].X * Mill.mGS.GridSize;
                path[i].Ym = path[i].Y * Mill.mGS.GridSize;
            }
            for (r = 1; r <= rounds; r++)
            {
                for (var i = 2; i < path.Length; i++)
                {
                    P[i].X = (path[i - 1].Xm + path[i].Xm) / 2;
                    P[i].Y = (path[i - 1].Ym + path[i].Ym) / 2;
                }
                P[1].X = path[1].Xm;
                P[1].Y = path[1].Ym;
                P[P.Length - 1].X = path[path.Length - 1].Xm;
                P[P.Length - 1].Y = path[path.Length - 1].Ym;
                for (var i = 1; i < path.Length; i++)
                {
                    path[i].Xm = (P[i].X + P[i + 1].X) / 2;
                    path[i].Ym = (P[i].Y + P[i + 1].Y) / 2;
                }
            }
        }

        /// <summary>
        /// Keeps the first point. Whenever point i lies more than vectorLength from the last kept
        /// point, it keeps point i − 1, and it always appends the last point. Xm 0, 1, 2, 3, 4 with
        /// vectorLength 2.5 give 0, 2, 4.
        /// </summary>
        public static void ShortenPath(ref PathSets[] path, ref PathSets[] pathK, Single vectorLength)
        {
            pathK = new PathSets[2];
            pathK[1] = path[1];
            for (var i = 2; i < path.Length; i++)
                if ((Single)Math.Pow(Math.Pow((path[i].Xm - pathK[pathK.Length - 1].Xm), 2) + Math.Pow((path[i].Ym - pathK[pathK.Length - 1].Ym), 2), 0.5) > vectorLength)
                {
                    Array.Resize(ref pathK, pathK.Length + 1);
                    pathK[pathK.Length - 1] = path[i - 1];
                }

            Array.Resize(ref pathK, pathK.Length + 1);
            pathK[pathK.Length - 1] = path[path.Length - 1];
        }

    }
}
