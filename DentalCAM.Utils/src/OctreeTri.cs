/*
 * Builds an octree of triangles, each stored with an id and its three positions, and answers ray
 * queries by collecting hits from the nodes and picking the nearest or lowest one. The mesh
 * constructors transform every vertex by a matrix before insertion, so queries work in those
 * transformed coordinates. The per-node capacity is a static field that any constructor given a
 * positive value overwrites, so the new value is shared by every tree built afterward.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeRix;
using MeldeRix.CNCSim;

namespace DentalCAM.Utils
{
    public class OctreeTri
    {
        /// <summary>
        /// Public and static, so a change applies to every instance.
        /// </summary>
        public static int MAX_LEVELS = 16;
        internal static int MAX_OBJECTS_PER_NODE = 1024;
        internal static int NUM_BRANCHES = 8;

        protected OctreeTriNode root;

        public OctreeTri(ReadonlyMeshf mesh, int maxObjectsPerNode = -1)
            : this(mesh, mesh.BoundingBox, new TransformationMatrixManaged(true), maxObjectsPerNode)
        {
        }

        /// <summary>
        /// Uses only the node's first mesh, together with the node's global bounding box and global
        /// matrix.
        /// </summary>
        public OctreeTri(MachineGeometryNode meshNode, int maxObjectsPerNode = -1)
            : this(meshNode.GetMeshes().First(), meshNode.GetGlobalBoundingBox(), meshNode.GlobalMatrix, maxObjectsPerNode)
        {
        }

        public OctreeTri(ReadonlyMeshf mesh, BoundingBoxf boundingBox, TransformationMatrixManaged transformationMatrix, int maxObjectsPerNode)
        {
            if (maxObjectsPerNode > 0)
            {
                MAX_OBJECTS_PER_NODE = maxObjectsPerNode;
            }

            // Enlarges the box by 10% of its diagonal on each side so triangles on the boundary
            // fit inside the root. A box from (0,0,0) to (10,20,0) becomes (-1,-2,0) to (11,22,0),
            // with no growth along an axis of zero extent.
            Vectorf margin = new Vectorf(boundingBox.DiagonalVector * 0.1f);
            Vectorf lower = boundingBox.LowerLeft - margin;
            Vectorf upper = boundingBox.UpperRight + margin;
            BoundingBoxf enlargedBox = new BoundingBoxf(lower, upper);
            root = new OctreeTriNode(0, enlargedBox, null);

            Vectorf[] points = mesh.Points.ToArray();
            Trianglef[] triangles = mesh.Triangles.ToArray();
            for (int i = 0; i < mesh.TriangleCount; i++)
            {
                Trianglef triangle = triangles[i];
                Vectorf p1 = points[triangle.Idx1].TransformedPoint(transformationMatrix);
                Vectorf p2 = points[triangle.Idx2].TransformedPoint(transformationMatrix);
                Vectorf p3 = points[triangle.Idx3].TransformedPoint(transformationMatrix);
                // The triangle's index in the mesh becomes its id, which the hit queries report
                // back.
                AddObject(i, p1, p2, p3);
            }
        }

        public OctreeTri(BoundingBoxf bBox, int maxObjectsPerNode = -1)
        {
            if (maxObjectsPerNode > 0)
            {
                MAX_OBJECTS_PER_NODE = maxObjectsPerNode;
            }
            // Starts empty with the box as given, without the margin; triangles are added later
            // through AddObject.
            root = new OctreeTriNode(0, bBox, null);
        }

        public OctreeTri(Vectorf min, Vectorf max)
        {
            // Leaves the shared per-node capacity unchanged.
            root = new OctreeTriNode(0, new BoundingBoxf(min, max), null);
        }

        public OctreeTriNode GetRoot()
        {
            return root;
        }

        public bool AddObject(int id, Vectorf p1, Vectorf p2, Vectorf p3)
        {
            return AddObject(new OctreeTriTriangle(id, p1, p2, p3));
        }

        public bool AddObject(OctreeTriTriangle triangle)
        {
            return root.AddObject(triangle);
        }

        public List<OctreeTriNode> GetNodes(Vectorf rayOri, Vectorf rayDir)
        {
            return root.GetNodes(rayOri, rayDir);
        }

        public OctreeHitResult GetHitTriangle(Vectorf rayOri, Vectorf rayDir, bool smallestZ = false)
        {
            OctreeHitResult bestHit = null;
            List<OctreeHitResult> hits = new List<OctreeHitResult>();
            // Every hit along the ray is collected first and then one is chosen; with no hits,
            // null is returned.
            root.GetTriangles(rayOri, rayDir, ref hits);

            // By default the hit nearest the ray origin wins; with smallestZ the lowest Z wins
            // regardless of distance. Strict comparisons keep the first of equal candidates.
            if (!smallestZ)
            {
                float minDistance = float.MaxValue;
                foreach (OctreeHitResult hit in hits)
                {
                    if ((hit.HitPoint - rayOri).Length < minDistance)
                    {
                        minDistance = (hit.HitPoint - rayOri).Length;
                        bestHit = hit;
                    }
                }
            }
            else
            {
                float minZ = float.MaxValue;
                foreach (OctreeHitResult hit in hits)
                {
                    if (hit.HitPoint.Z < minZ)
                    {
                        minZ = hit.HitPoint.Z;
                        bestHit = hit;
                    }
                }
            }
            return bestHit;
        }

        public Pair<int, Vectorf> GetHitTriangle_2(Vectorf rayOri, Vectorf rayDir)
        {
            // The result returned when nothing is hit: id -1 and a NaN point.
            Pair<int, Vectorf> result = new Pair<int, Vectorf>(-1, Vectorf.NaN);
            List<Pair<OctreeTriTriangle, Vectorf>> hits = new List<Pair<OctreeTriTriangle, Vectorf>>();
            root.GetTriangles(rayOri, rayDir, ref hits);

            float minDistance = float.MaxValue;
            foreach (Pair<OctreeTriTriangle, Vectorf> hit in hits)
            {
                if ((hit.Second - rayOri).Length < minDistance)
                {
                    minDistance = (hit.Second - rayOri).Length;
                    result.First = hit.First.Id;
                    result.Second = hit.Second;
                }
            }
            return result;
        }

        public int GetDepth()
        {
            // Seeds the walk at -1; OctreeTriNode.GetDepth updates the value through ref.
            int depth = -1;
            root.GetDepth(ref depth);
            return depth;
        }

        public int GetMaxObjInNode()
        {
            int maxObjects = 0;
            root.GetMaxObjInNode(ref maxObjects);
            return maxObjects;
        }
    }
}
