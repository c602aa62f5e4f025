/*
 * Flood-fills a triangle array: starting from one index, it sets Color to MW_C_FILL on each
 * triangle reachable across shared edges, stopping at triangles colored MW_C_BLOCKADE. MeshFlood
 * first gathers the non-blockade triangles from index 1 onward into trianglesToCheck and builds
 * their three edges. StartMeshFlood and CheckEdges then call each other recursively, removing a
 * triangle from the pending set before visiting its neighbours, so none is visited twice.
 * GetNeightboors matches edges within a small tolerance and caches the result per Edge. The
 * dictionaries are instance fields that MeshFlood fills without clearing.
 */
using DentalCAM.ViewModels.Module;
using System;
using System.Collections.Generic;
using System.Threading;

namespace DentalCAM.Utils
{
    public class MeshFloodAlgorithm
    {
        private volatile Dictionary<int, Edge[]> edges = new Dictionary<int, Edge[]>();
        private volatile Dictionary<Edge, HashSet<int>> neighbours = new Dictionary<Edge, HashSet<int>>();
        private volatile Dictionary<int, tdFe> trianglesToCheck = new Dictionary<int, tdFe>();

        public const short MW_C_FREE = 0;
        public const short MW_C_FILL = 1;
        public const short MW_C_BLOCKADE = 3;
        private volatile int currentTriangles;
        private const int MAX_TRIANGLES_PER_THREAD = 1000;

        public void MeshFlood(ref tdFe[] WPU, int index)
        {
            // The loop starts at 1, so element 0 never enters the pending set and is never reached
            // through a neighbour.
            for (int i = 1; i < WPU.Length; i++)
            {
                if (WPU[i].Color != MW_C_BLOCKADE)
                {
                    trianglesToCheck[i] = WPU[i];
                    edges[i] = CreateEdges(WPU[i]);
                }
            }

            StartMeshFlood(WPU, index);
        }

        private void StartMeshFlood(tdFe[] WPU, int i)
        {
            List<Thread> threads = new List<Thread>();

            // The triangle is colored even when it is not pending, such as a blockade start index,
            // but only a pending triangle goes on to its neighbours.
            WPU[i].Color = MW_C_FILL;

            if (trianglesToCheck.ContainsKey(i))
            {
                trianglesToCheck.Remove(i);

                currentTriangles++;
                // The counter wraps at MAX_TRIANGLES_PER_THREAD, so every 1000th visited triangle
                // (count 1000, 2000, ...) has its edges checked on a new thread, while the rest
                // recurse on the current thread.
                currentTriangles %= MAX_TRIANGLES_PER_THREAD;
                if (currentTriangles == 0)
                {
                    Thread t = new Thread((object parameter) =>
                    {
                        int index = int.Parse(parameter.ToString());
                        CheckEdges(index, WPU);
                    });
                    threads.Add(t);
                    t.Start(i);
                }
                else
                {
                    CheckEdges(i, WPU);
                }
            }

            // Threads started in this call are joined before it returns, so a flood call finishes
            // only after the work it spawned does.
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
        }

        private void CheckEdges(int i, tdFe[] WPU)
        {
            for (int j = 0; j < edges[i].Length; j++)
            {
                foreach (int neightboor in GetNeightboors(i, edges[i][j]))
                {
                    // A neighbour is followed only if it is not blockade and is still pending;
                    // cached sets can hold triangles already visited, and this check skips them.
                    if (neightboor != -1
                        && WPU[neightboor].Color != MW_C_BLOCKADE
                        && trianglesToCheck.ContainsKey(neightboor))
                    {
                        StartMeshFlood(WPU, neightboor);
                    }
                }
            }
        }

        private HashSet<int> GetNeightboors(int parent, Edge edge)
        {
            HashSet<int> neighbourSet = null;
            // A cached set is returned as is; on a miss, the set is built from the triangles still
            // pending at that moment.
            if (!neighbours.ContainsKey(edge))
            {
                neighbours[edge] = new HashSet<int>();
            }
            else
            {
                return neighbours[edge];
            }

            neighbourSet = neighbours[edge];
            foreach (int key in trianglesToCheck.Keys)
            {
                tdFe neightboor = trianglesToCheck[key];
                foreach (Edge neightboorEdge in edges[key])
                {
                    if (Edge.IsCollindingEdge(edge, neightboorEdge))
                    {
                        neighbourSet.Add(key);
                    }
                }
            }

            return neighbourSet;
        }

        private Edge[] CreateEdges(tdFe triangle)
        {
            // Edges run point 1 to 2, 2 to 3 and 3 to 1.
            return new Edge[] {
                new Edge(new MeldeRix.Vectorf(triangle.Point1X, triangle.Point1Y, triangle.Point1Z), new MeldeRix.Vectorf(triangle.Point2X, triangle.Point2Y, triangle.Point2Z)),
                new Edge(new MeldeRix.Vectorf(triangle.Point2X, triangle.Point2Y, triangle.Point2Z), new MeldeRix.Vectorf(triangle.Point3X, triangle.Point3Y, triangle.Point3Z)),
                new Edge(new MeldeRix.Vectorf(triangle.Point3X, triangle.Point3Y, triangle.Point3Z), new MeldeRix.Vectorf(triangle.Point1X, triangle.Point1Y, triangle.Point1Z))
            };
        }

        private class Edge
        {
            private MeldeRix.Vectorf p1;
            private MeldeRix.Vectorf p2;

            public Edge(MeldeRix.Vectorf p1, MeldeRix.Vectorf p2)
            {
                this.p1 = p1;
                this.p2 = p2;
            }

            /// <summary>
            /// Two edges match when their endpoints coincide in either order.
            /// </summary>
            public static bool IsCollindingEdge(Edge e1, Edge e2)
            {
                return IsSamePoint(e1.p1, e2.p1) && IsSamePoint(e1.p2, e2.p2) ||
                       IsSamePoint(e1.p1, e2.p2) && IsSamePoint(e1.p2, e2.p1) ||
                       IsSamePoint(e1.p2, e2.p1) && IsSamePoint(e1.p1, e2.p2);
            }

            private static bool IsSamePoint(MeldeRix.Vectorf p1, MeldeRix.Vectorf p2)
            {
                // Coordinates count as equal within 0.0001 on each axis; for example, X values of
                // 1.00005 and 1.0 match.
                return Math.Abs(p1.X - p2.X) <= 0.0001f &&
                       Math.Abs(p1.Y - p2.Y) <= 0.0001f &&
                       Math.Abs(p1.Z - p2.Z) <= 0.0001f;
            }

            /// <summary>
            /// The hash combines the exact float coordinates of both endpoints, in order, with a
            /// multiplier of 31.
            /// </summary>
            public override int GetHashCode()
            {
                int hash = 0;
                hash = hash * 31 + p1.X.GetHashCode();
                hash = hash * 31 + p1.Y.GetHashCode();
                hash = hash * 31 + p1.Z.GetHashCode();
                hash = hash * 31 + p2.X.GetHashCode();
                hash = hash * 31 + p2.Y.GetHashCode();
                hash = hash * 31 + p2.Z.GetHashCode();
                return hash;
            }
        }
    }
}
