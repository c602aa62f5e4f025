/*
 * Stores one indexed triangle and answers what the octree asks of it: whether a ray hits it, and
 * whether all its vertices lie strictly inside a box. RayIntersectsTriangle runs the
 * Möller–Trumbore test, then measures the hit point's distance to each edge with
 * FindDistanceToSegment to flag near-edge hits. Containment is checked against a BoundingBoxf or a
 * center and half size, with the same strict bounds.
 */
using MeldeRix;
using System;

namespace DentalCAM.Utils
{
    public class OctreeTriTriangle
    {
        private int m_Id;

        private Vectorf m_P1;

        private Vectorf m_P2;

        private Vectorf m_P3;

        public int Id
        {
            get
            {
                return m_Id;
            }
        }

        public Vectorf P1
        {
            get
            {
                return m_P1;
            }
        }

        public Vectorf P2
        {
            get
            {
                return m_P2;
            }
        }

        public Vectorf P3
        {
            get
            {
                return m_P3;
            }
        }

        public OctreeTriTriangle(int id, Vectorf p1, Vectorf p2, Vectorf p3)
        {
            m_Id = id;
            m_P1 = p1;
            m_P2 = p2;
            m_P3 = p3;
        }

        /// <summary>
        /// Same test as the other overload, with the edge flag dropped.
        /// </summary>
        public bool RayIntersection(Vectorf rOri, Vectorf rDir, out Vectorf intP)
        {
            bool isEdge;
            return RayIntersectsTriangle(rOri, rDir, m_P1, m_P2, m_P3, out intP, out isEdge);
        }

        public bool RayIntersection(Vectorf rOri, Vectorf rDir, out Vectorf intP, out bool isOnEdge)
        {
            return RayIntersectsTriangle(rOri, rDir, m_P1, m_P2, m_P3, out intP, out isOnEdge);
        }

        /// <summary>
        /// u and v are barycentric coordinates and t the distance along rayDir in multiples of its
        /// length. For p1 (0,0,0), p2 (1,0,0), p3 (0,1,0), origin (0.25,0.25,1), direction
        /// (0,0,-1): det 1, u 0.25, v 0.25, t 1, hit (0.25,0.25,0).
        /// </summary>
        public static bool RayIntersectsTriangle(Vectorf rayPos, Vectorf rayDir, Vectorf p1, Vectorf p2, Vectorf p3, out Vectorf outIntersectionPoint, out bool isOnEdge)
        {
            isOnEdge = false;
            // Stays Vectorf.Max on every miss.
            outIntersectionPoint = Vectorf.Max;
            Vectorf v0 = new Vectorf(p1);
            Vectorf v1 = new Vectorf(p2);
            Vectorf v2 = new Vectorf(p3);
            Vectorf edge1 = v1 - v0;
            Vectorf edge2 = v2 - v0;
            Vectorf h = Vectorf.CrossProduct(rayDir, edge2);
            float det = edge1 * h;
            // A determinant near zero means the ray runs parallel to the triangle's plane; its
            // sign is not checked, so hits from either side count.
            if (det > -1E-07f && det < 1E-07f)
            {
                return false;
            }

            float f = 1f / det;
            Vectorf s = rayPos - v0;
            float u = f * (s * h);
            // u outside [0,1] puts the plane hit outside the triangle.
            if (u < 0f || u > 1f)
            {
                return false;
            }

            Vectorf q = Vectorf.CrossProduct(s, edge1);
            float v = f * (rayDir * q);
            // v < 0 or u + v > 1 also lands outside; hits exactly on an edge still pass.
            if (v < 0f || u + v > 1f)
            {
                return false;
            }

            float t = f * (edge2 * q);
            // Requires the hit strictly in front of the origin, so a ray starting on the triangle
            // does not hit it.
            if (t > 1E-07f)
            {
                outIntersectionPoint = rayPos + rayDir * t;
                var min = 5e-06f;
                Vectorf unused;
                double d1 = FindDistanceToSegment(outIntersectionPoint, v0, v1, out unused);
                double d2 = FindDistanceToSegment(outIntersectionPoint, v1, v2, out unused);
                double d3 = FindDistanceToSegment(outIntersectionPoint, v2, v0, out unused);
                // A hit within 5e-6 of any edge segment, vertices included, is flagged as on the
                // edge.
                if (d1 < min || d2 < min || d3 < min)
                    isOnEdge = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Projects pt onto the line through p1 and p2, clamps the parameter to the segment, and
        /// returns the distance to that closest point; pt (2,1,0) and segment (0,0,0)–(1,0,0) give
        /// t = 2, clamped to p2, distance sqrt(2).
        /// </summary>
        private static double FindDistanceToSegment(Vectorf pt, Vectorf p1, Vectorf p2, out Vectorf closest)
        {
            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;
            float dz = p2.Z - p1.Z;
            if ((dx == 0) && (dy == 0) && (dz == 0))
            {
                // It's a point not a line segment.
                closest = p1;
                dx = pt.X - p1.X;
                dy = pt.Y - p1.Y;
                dz = pt.Z - p1.Z;
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }

            // Calculate the t that minimizes the distance.
            float t = ((pt.X - p1.X) * dx + (pt.Y - p1.Y) * dy + (pt.Z - p1.Z) * dz) / (dx * dx + dy * dy + dz * dz);

            // See if this represents one of the segment's
            // end points or a point in the middle.
            if (t < 0)
            {
                closest = new Vectorf(p1.X, p1.Y, p1.Z);
                dx = pt.X - p1.X;
                dy = pt.Y - p1.Y;
                dz = pt.Z - p1.Z;
            }

            else if (t > 1)
            {
                closest = new Vectorf(p2.X, p2.Y, p2.Z);
                dx = pt.X - p2.X;
                dy = pt.Y - p2.Y;
                dz = pt.Z - p2.Z;
            }
            else
            {
                closest = new Vectorf(p1.X + t * dx, p1.Y + t * dy, p1.Z + t * dz);
                dx = pt.X - closest.X;
                dy = pt.Y - closest.Y;
                dz = pt.Z - closest.Z;
            }

            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// True only if all three vertices lie strictly inside; a vertex on a face or corner counts
        /// as outside.
        /// </summary>
        public bool ContainedIn(BoundingBoxf container)
        {
            if (!PointInBox(m_P1, container)) return false;

            if (!PointInBox(m_P2, container)) return false;

            if (!PointInBox(m_P3, container)) return false;

            return true;
        }

        private bool PointInBox(Vectorf p, BoundingBoxf box)
        {
            if (p.X <= box.LowerLeft.X) return false;

            if (p.Y <= box.LowerLeft.Y) return false;

            if (p.Z <= box.LowerLeft.Z) return false;

            if (p.X >= box.UpperRight.X) return false;

            if (p.Y >= box.UpperRight.Y) return false;

            if (p.Z >= box.UpperRight.Z) return false;

            return true;
        }

        /// <summary>
        /// Same strict check against the box center ± halfSize.
        /// </summary>
        public bool ContainedIn(Vectorf center, Vectorf halfSize)
        {
            if (!PointInBox(m_P1, center, halfSize)) return false;

            if (!PointInBox(m_P2, center, halfSize)) return false;

            if (!PointInBox(m_P3, center, halfSize)) return false;

            return true;
        }

        private bool PointInBox(Vectorf p, Vectorf boxCenter, Vectorf boxHalfSixe)
        {
            var min = boxCenter - boxHalfSixe;
            var max = boxCenter + boxHalfSixe;
            if (p.X <= min.X) return false;

            if (p.Y <= min.Y) return false;

            if (p.Z <= min.Z) return false;

            if (p.X >= max.X) return false;

            if (p.Y >= max.Y) return false;

            if (p.Z >= max.Z) return false;

            return true;
        }
    }
}
