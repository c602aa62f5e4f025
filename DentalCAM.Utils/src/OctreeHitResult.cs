/*
 * Read-only record of one ray hit: the triangle struck, the hit point, and whether the hit lies
 * away from the triangle's edges.
 */
using System;
using MeldeRix;

namespace DentalCAM.Utils
{
    public class OctreeHitResult
    {
        public readonly OctreeTriTriangle Triangle;
        public readonly Vectorf HitPoint;
        public readonly Boolean IsInternal;
        public OctreeHitResult(OctreeTriTriangle tri, Vectorf hitPoint, Boolean isInternal)
        {
            this.Triangle = tri;
            this.HitPoint = hitPoint;
            this.IsInternal = isInternal;
        }
    }
}
