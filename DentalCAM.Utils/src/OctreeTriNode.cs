/*
 * Builds and queries an octree of triangles for ray casting. AddObject places a triangle in the
 * deepest node whose box strictly contains all three vertices; a full leaf splits into eight
 * octants and pushes down whatever fits, keeping straddling triangles itself. Ray queries walk the
 * whole tree, use a slab test on each node's box, and test only the triangles of nodes whose box
 * is hit, collecting results into a new or caller-supplied list. GetDepth and GetMaxObjInNode fold
 * a statistic over the subtree into a ref value the caller seeds.
 */
using MeldeRix;
using System;
using System.Collections.Generic;

namespace DentalCAM.Utils
{
    public class OctreeTriNode
    {
        public int Level;
        /// <summary>
        /// Null until the node splits; after that it holds the eight child octants built by
        /// CreateBranchesNoBoxes.
        /// </summary>
        public OctreeTriNode[] Branches;
        /// <summary>
        /// In a leaf, up to MAX_OBJECTS_PER_NODE triangles; in a split node, the triangles no child
        /// box strictly contains.
        /// </summary>
        public List<OctreeTriTriangle> Triangles;
        public BoundingBoxf Box;

        public Vectorf Center
        {
            get
            {
                return Box.Center;
            }
        }

        public Vectorf HalfSize
        {
            get
            {
                return (Box.UpperRight - Box.LowerLeft) / 2f;
            }
        }

        OctreeTriNode Parent;

        public OctreeTriNode(int level, Vectorf center, Vectorf halfSize, OctreeTriNode parent)
        : this(level, new BoundingBoxf(center - halfSize, center + halfSize), parent)
        {
        }

        public OctreeTriNode(int level, BoundingBoxf box, OctreeTriNode parent)
        {
            Level = level;
            Box = new BoundingBoxf(box.LowerLeft, box.UpperRight);
            Branches = null;
            Triangles = new List<OctreeTriTriangle>(OctreeTri.MAX_OBJECTS_PER_NODE);
            Parent = parent;
        }

        /// <summary>
        /// Returns false only when this node's box does not strictly contain the triangle;
        /// otherwise the triangle ends up in this node or a descendant.
        /// </summary>
        public bool AddObject(OctreeTriTriangle triangle)
        {
            var IsAdded = false;
            if (!Contains(triangle))
                return IsAdded;
            if (Branches == null)
            {
                if (Triangles.Count < OctreeTri.MAX_OBJECTS_PER_NODE)
                {
                    Triangles.Add(triangle);
                    IsAdded = true;
                }
                else
                    SplitNode();
            }
            if (!IsAdded && Branches != null)
            {
                var succAdded = false;
                // Stops at the first child that accepts; only one can, since the open octant boxes
                // share no interior.
                for (var x = 0; x < Branches.Length && !succAdded; succAdded = Branches[x].AddObject(triangle), x++)
                    ;
                // A triangle crossing or touching a split plane stays here, so a split node can
                // hold more than the per-node capacity.
                if (!succAdded)
                {
                    Triangles.Add(triangle);
                    succAdded = Triangles.Contains(triangle);
                }
                IsAdded = succAdded;
            }
            return IsAdded;
        }

        /// <summary>
        /// Adds this node if the ray hits its box, plus matching nodes of every subtree; children
        /// are searched even when this box is missed.
        /// </summary>
        public List<OctreeTriNode> GetNodes(Vectorf rayOri, Vectorf rayDir)
        {
            var targetNodes = new List<OctreeTriNode>();
            if (RayIntersection(rayOri, rayDir))
                targetNodes.Add(this);
            if (Branches != null)
                foreach (var curNode in Branches)
                {
                    var nodes = curNode.GetNodes(rayOri, rayDir);
                    if (nodes.Count > 0)
                        targetNodes.AddRange(nodes);
                }
            return targetNodes;
        }

        /// <summary>
        /// Appends (triangle, hit point) pairs; the result is true whenever triList is non-empty
        /// afterwards, including entries the caller passed in.
        /// </summary>
        public bool GetTriangles(Vectorf rayOri, Vectorf rayDir, ref List<Pair<OctreeTriTriangle, Vectorf>> triList)
        {
            if (RayIntersection(rayOri, rayDir))
                foreach (var curTri in Triangles)
                {
                    if (curTri.RayIntersection(rayOri, rayDir, out Vectorf intP))
                        triList.Add(new Pair<OctreeTriTriangle, Vectorf>(curTri, intP));
                }
            if (Branches != null)
                foreach (var curBr in Branches)
                    curBr.GetTriangles(rayOri, rayDir, ref triList);
            return triList.Count > 0;
        }

        public List<OctreeHitResult> GetTriangles(Vectorf rayOri, Vectorf rayDir)
        {
            var targetTris = new List<OctreeHitResult>();
            if (RayIntersection(rayOri, rayDir))
                foreach (var curTri in Triangles)
                    if (curTri.RayIntersection(rayOri, rayDir, out Vectorf intP, out bool isOnEdge))
                        targetTris.Add(new OctreeHitResult(curTri, intP, !isOnEdge));
            if (Branches != null)
                foreach (var curBr in Branches)
                {
                    var tris = curBr.GetTriangles(rayOri, rayDir);
                    if (tris.Count > 0)
                        targetTris.AddRange(tris);
                }
            return targetTris;
        }

        public bool GetTriangles(Vectorf rayOri, Vectorf rayDir, ref List<OctreeHitResult> triList)
        {
            if (RayIntersection(rayOri, rayDir))
                foreach (var curTri in Triangles)
                {
                    bool isInt = false;
                    if (curTri.RayIntersection(rayOri, rayDir, out Vectorf intP, out isInt))
                        triList.Add(new OctreeHitResult(curTri, intP, !isInt));
                }
            if (Branches != null)
                foreach (var curBr in Branches)
                    curBr.GetTriangles(rayOri, rayDir, ref triList);
            return triList.Count > 0;
        }

        /// <summary>
        /// Raises depth to the largest Level in the subtree; seed it no higher than the root's
        /// Level to get the tree depth.
        /// </summary>
        public void GetDepth(ref int depth)
        {
            if (Level > depth)
                depth = Level;
            if (Branches != null)
                foreach (var curBr in Branches)
                    curBr.GetDepth(ref depth);
        }
        public void GetMaxObjInNode(ref int maxObjects)
        {
            if (Triangles.Count > maxObjects)
                maxObjects = Triangles.Count;
            if (Branches != null)
                foreach (var curBr in Branches)
                    curBr.GetMaxObjInNode(ref maxObjects);
        }

        private void SplitNode()
        {
            if (Branches != null)
                return;
            CreateBranches();
            // Walks backwards so RemoveAt(x) does not shift triangles still to be visited.
            for (var x = Triangles.Count - 1; x >= 0; x--)
                for (var y = 0; y < Branches.Length; y++)
                    if (Branches[y].AddObject(Triangles[x]))
                    {
                        Triangles.RemoveAt(x);
                        break;
                    }
        }

        private void CreateBranches()
        {
            CreateBranchesNoBoxes();
        }

        /// <summary>
        /// Steps a center around the cube: for box (0,0,0)–(4,4,4), HalfSize is 2, children get
        /// half size 1 and centers (3,3,3), (1,3,3), (1,1,3), (3,1,3), then the same four at z = 1.
        /// </summary>
        private void CreateBranchesNoBoxes()
        {
            if (Branches != null) return;
            Branches = new OctreeTriNode[OctreeTri.NUM_BRANCHES];
            var newLev = Level + 1;
            var hfBranchSize = HalfSize / 2f;
            var child = 0;
            var newCtr = Center + hfBranchSize;
            Branches[child++] = new OctreeTriNode(newLev, newCtr, hfBranchSize, this);
            newCtr.X -= HalfSize.X;
            Branches[child++] = new OctreeTriNode(newLev, newCtr, hfBranchSize, this);
            newCtr.Y -= HalfSize.Y;
            Branches[child++] = new OctreeTriNode(newLev, newCtr, hfBranchSize, this);
            newCtr.X += HalfSize.X;
            Branches[child++] = new OctreeTriNode(newLev, newCtr, hfBranchSize, this);
            newCtr.Y += HalfSize.Y;
            newCtr.Z -= HalfSize.Z;
            Branches[child++] = new OctreeTriNode(newLev, newCtr, hfBranchSize, this);
            newCtr.X -= HalfSize.X;
            Branches[child++] = new OctreeTriNode(newLev, newCtr, hfBranchSize, this);
            newCtr.Y -= HalfSize.Y;
            Branches[child++] = new OctreeTriNode(newLev, newCtr, hfBranchSize, this);
            newCtr.X += HalfSize.X;
            Branches[child++] = new OctreeTriNode(newLev, newCtr, hfBranchSize, this);
        }

        private bool Contains(OctreeTriTriangle tri)
        {
            // Strict containment: a vertex on a box face counts as outside, so a triangle touching
            // a split plane never moves into a child.
            return tri.ContainedIn(Box);
        }

        private bool RayIntersection(Vectorf rOri, Vectorf rDir)
        {
            var tnear = float.MaxValue;
            var tfar = float.MinValue;
            return RayIntersectBox(rOri, rDir, Box.LowerLeft, Box.UpperRight, ref tnear, ref tfar);
        }

        /// <summary>
        /// Slab test: keeps the latest slab entry and earliest exit. Origin (-1,0.5,0.5), direction
        /// (1,0,0), unit box: axis 0 gives entry 1, exit 2; the other axes are parallel and inside,
        /// so true.
        /// </summary>
        private static bool RayIntersectBox(Vectorf rayOrigin, Vectorf rayDirection, Vectorf boxMin, Vectorf boxMax, ref float tnear, ref float tfar)
        {
            Vectorf tMin = new Vectorf();
            Vectorf tMax = new Vectorf();
            double near = double.MinValue;
            double far = double.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                // A direction component within 1e-7 of zero is treated as parallel; inside the
                // slab, that axis sets no limit.
                if ((((rayDirection[axis] > -1E-07f) && (rayDirection[axis] < 1E-07f)) && (rayOrigin[axis] >= boxMin[axis])) && (rayOrigin[axis] <= boxMax[axis]))
                    continue;
                if (((rayDirection[axis] > -1E-07f) && (rayDirection[axis] < 1E-07f)) && (((rayOrigin[axis] < boxMin[axis]) || (rayOrigin[axis] > boxMax[axis]))))
                    return false;
                tMin[axis] = (boxMin[axis] - rayOrigin[axis]) / rayDirection[axis];
                tMax[axis] = (boxMax[axis] - rayOrigin[axis]) / rayDirection[axis];
                // A negative direction enters through boxMax, so the values are swapped to keep
                // tMin as the entry.
                if (tMin[axis] > tMax[axis])
                {
                    Vectorf temp = tMax;
                    tMax = tMin;
                    tMin = temp;
                }
                if (tMin[axis] > near)
                    near = tMin[axis];
                if (tMax[axis] < far)
                    far = tMax[axis];
                // far < 0 means the box is behind the origin; a ray starting inside gets a
                // negative near and still passes.
                if ((near > far) || (far < 0.0))
                    return false;
            }
            tnear = (float)near;
            tfar = (float)far;
            return true;
        }
    }
}
