using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MeldeRix;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Visualization;

namespace DentalCAM.Utils
{
    /// <summary>
    /// The project's facade over the engine's scene. Meshes become simulator nodes with short ids;
    /// transforms are the project's float[4,4] ([row, column], column 3 = translation); ray hit tests
    /// run through an OctreeTri per node, built in world coordinates and dropped when the node moves.
    /// </summary>
    public static class Viewer
    {
        private static readonly Dictionary<(Simulator, int), OctreeTri> octrees = new Dictionary<(Simulator, int), OctreeTri>();

        /// <summary>
        /// Adds the mesh as a new node and returns its id; addToOctree builds its hit-test octree at once.
        /// </summary>
        public static short AddMesh(Simulator simulator, Meshf mesh, bool addToOctree = false)
        {
            short id = (short)simulator.AddNode(simulator.NodeFactory.CreateGeometryNode(mesh));
            if (addToOctree)
                AddNodeToOctree(id, simulator);
            return id;
        }

        public static void RemoveObject(Simulator simulator, int id)
        {
            simulator.RemoveNode(id);
            octrees.Remove((simulator, id));
        }

        public static void SetTransformation(Simulator simulator, int id, float[,] transformationMatrix)
        {
            Node(simulator, id).GlobalMatrix = transformationMatrix.ToMwMatrix();
            octrees.Remove((simulator, id));
        }

        public static TransformationMatrixManaged GetTransformationMatrix(Simulator simulator, short id)
        {
            return Node(simulator, id).GlobalMatrix;
        }

        /// <summary>
        /// The colour's alpha is the opacity. refresh asks for a redraw, which the engine does on its own.
        /// </summary>
        public static void SetColor(Simulator simulator, int id, Color color, bool refresh = true)
        {
            Node(simulator, id).Color = color;
        }

        public static void ChangeEdgeColor(Simulator simulator, short id, Color color)
        {
            Node(simulator, id).EdgeColor = color;
        }

        public static void ChangeEdgeThickness(Simulator simulator, short id, float thickness)
        {
            Node(simulator, id).EdgeThickness = thickness;
        }

        public static void SetEdgesVisibility(Simulator simulator, short id, bool visible)
        {
            Node(simulator, id).EdgesVisible = visible;
        }

        public static void ShowEdges(Simulator simulator, bool visible)
        {
            foreach (MachineGeometryNode node in simulator.Nodes.OfType<MachineGeometryNode>())
                node.EdgesVisible = visible;
        }

        public static void SetTransparency(Simulator simulator, short id, short transparency)
        {
            Node(simulator, id).Transparency = transparency;
        }

        /// <summary>
        /// An id the scene does not hold (World3D's 0, "no object") is left alone.
        /// </summary>
        public static void SetVisibility(Simulator simulator, short id, bool visible)
        {
            simulator.GetNodeById(id)?.IsVisible = visible;
        }

        public static void AddNodeToOctree(short id, Simulator simulator)
        {
            octrees[(simulator, id)] = new OctreeTri(Node(simulator, id));
        }

        /// <summary>
        /// Id of the node under the pixel, -1 when nothing is hit.
        /// </summary>
        public static void HitTest(SimulatorVisualizer visualizer, float x, float y, out int id)
        {
            id = visualizer.GetNodeAt(out _, (int)x, (int)y)?.Id ?? -1;
        }

        /// <summary>
        /// Node under the pixel (-1 when none), and the triangle index and world point where the mouse
        /// ray meets that node's mesh (-1 and the picked scene point when the ray misses the mesh).
        /// The stand-in scene has no spindle and no drill representations, so both flags change nothing.
        /// </summary>
        public static void HitTest(SimulatorVisualizer visualizer, Simulator simulator, float x, float y, out int id, out int triangleIndex, out Vectorf point,
            bool suppressSpindle = false, bool useRepresentationOnlyForSmallDrill = false)
        {
            MachineNode node = visualizer.GetNodeAt(out PickingInfo pickingInfo, (int)x, (int)y);
            id = node?.Id ?? -1;
            triangleIndex = -1;
            point = node == null ? null : pickingInfo?.ScenePoint;
            if (node is MachineGeometryNode)
            {
                GetMouseRay(visualizer, x, y, new TransformationMatrixManaged(true), visualizer.ClientSize.X, visualizer.ClientSize.Y, out Vectorf origin, out Vectorf direction);
                OctreeHitResult hit = GetOctree(simulator, id).GetHitTriangle(origin, direction);
                if (hit != null)
                {
                    triangleIndex = hit.Triangle.Id;
                    point = hit.HitPoint;
                }
            }
        }

        /// <summary>
        /// Same as above for callers holding ref variables.
        /// </summary>
        public static void HitTest(SimulatorVisualizer visualizer, Simulator simulator, double x, double y, ref int id, ref int triangleIndex, ref Vectorf point,
            bool suppressSpindle = false, bool useRepresentationOnlyForSmallDrill = false)
        {
            HitTest(visualizer, simulator, (float)x, (float)y, out id, out triangleIndex, out point, suppressSpindle, useRepresentationOnlyForSmallDrill);
        }

        /// <summary>
        /// Where the ray (world coordinates) meets node id: the nearest hit, or the lowest when
        /// smallestZ; null when it misses.
        /// </summary>
        public static bool HitTest(Simulator simulator, Vectorf origin, Vectorf direction, int id, out Vectorf point, bool smallestZ = false)
        {
            point = GetOctree(simulator, id)?.GetHitTriangle(origin, direction, smallestZ)?.HitPoint;
            return point != null;
        }

        /// <summary>
        /// The triangle of the mesh nearest to the ray origin, or null.
        /// </summary>
        public static OctreeTriTriangle GetHitTriangle(Vectorf origin, Vectorf direction, ColoredMeshf mesh)
        {
            return new OctreeTri(mesh).GetHitTriangle(origin, direction)?.Triangle;
        }

        /// <summary>
        /// Ray through the pixel (x right, y down in a width x height view) from the near to the far
        /// plane of the camera, given in the frame whose node-to-world matrix is frame.
        /// </summary>
        public static void GetMouseRay(SimulatorVisualizer visualizer, float x, float y, TransformationMatrixManaged frame, int width, int height, out Vectorf origin, out Vectorf direction)
        {
            Camera camera = visualizer.GetCamera();
            TransformationMatrix toWorld = camera.GetProjectionMatrix(Camera.GraphicsLibrary.GlOpenGl) * camera.GetViewMatrix();
            toWorld.Invert();
            TransformationMatrixManaged toFrame = frame.Inverted();
            float nx = 2 * x / width - 1, ny = 1 - 2 * y / height;
            origin = new Vectorf(nx, ny, -1).TransformedPoint(toWorld).TransformedPoint(toFrame);
            Vectorf far = new Vectorf(nx, ny, 1).TransformedPoint(toWorld).TransformedPoint(toFrame);
            direction = (far - origin).Normalized();
        }

        /// <summary>
        /// Looks at center from the side dirToCamera points to, showing at least halfSize around it.
        /// </summary>
        public static void SetVisibleArea(SimulatorVisualizer visualizer, Point3d<float> center, Vectorf dirToCamera, float halfSize)
        {
            Camera camera = visualizer.GetCamera();
            Vectorf c = new Vectorf(center.X, center.Y, center.Z);
            Vectorf half = new Vectorf(halfSize, halfSize, halfSize);
            camera.SetEyeCenterUp(c + dirToCamera.Normalized() * Math.Max(camera.ViewDirection.Length, halfSize), c, camera.UpDirection);
            camera.FitToScreen(new BoundingBoxf(c - half, c + half));
            visualizer.SetCamera(camera, false);
        }

        /// <summary>
        /// Scales the visible height by factor (below 1 zooms in).
        /// </summary>
        public static void Zoom(SimulatorVisualizer visualizer, float factor, bool animate)
        {
            Camera camera = visualizer.GetCamera();
            camera.Zoom(factor);
            visualizer.SetCamera(camera, animate);
        }

        /// <summary>
        /// One wheel notch (120) forward zooms in by 10 %, backward out.
        /// </summary>
        public static void MouseWheel(SimulatorVisualizer visualizer, short delta)
        {
            Zoom(visualizer, (float)Math.Pow(0.9, delta / 120.0), false);
        }

        public static void ShowAxisScale(SimulatorVisualizer visualizer, bool visible)
        {
            visualizer.CoordinateAxes.IsVisible = visible;
        }

        /// <summary>
        /// Debug renderables would be dropped here; no code adds any, so there is nothing to drop.
        /// </summary>
        public static void StartNewDebugRenderableCollection(SimulatorVisualizer visualizer)
        {
        }

        /// <summary>
        /// Saves the view as an image; a transparent background colour leaves the background out.
        /// size is the engine's scaling of the image, which the stand-in screenshot does not offer.
        /// </summary>
        public static void SaveToBitmap(SimulatorVisualizer visualizer, string fileName, Color background = default, double size = 0)
        {
            visualizer.SaveScreenshot(fileName, new ScreenShotOptions { DrawBackground = background != Color.Transparent });
        }

        /// <summary>
        /// Rigid transform taking the frame of P1, P2, P3 (origin P1, x towards P2, P3 in the xy
        /// plane) onto the same frame of Q1, Q2, Q3.
        /// </summary>
        public static float[,] MapToXFormMatrix(Point3d<float> p1, Point3d<float> p2, Point3d<float> p3, Point3d<float> q1, Point3d<float> q2, Point3d<float> q3)
        {
            return TransformationMatrixUtils.To4x4Array(Frame(q1, q2, q3) * Frame(p1, p2, p3).Inverted());
        }

        public static float[,] GetInverse(float[,] matrix)
        {
            return TransformationMatrixUtils.To4x4Array(matrix.ToMwMatrix().Inverted());
        }

        private static TransformationMatrixManaged Frame(Point3d<float> p1, Point3d<float> p2, Point3d<float> p3)
        {
            Vectorf origin = new Vectorf(p1.X, p1.Y, p1.Z);
            Vectorf x = (new Vectorf(p2.X, p2.Y, p2.Z) - origin).Normalized();
            Vectorf z = Vectorf.CrossProduct(x, new Vectorf(p3.X, p3.Y, p3.Z) - origin).Normalized();
            Vectorf y = Vectorf.CrossProduct(z, x);
            return new TransformationMatrixManaged(new[] { x.X, y.X, z.X, origin.X, x.Y, y.Y, z.Y, origin.Y, x.Z, y.Z, z.Z, origin.Z, 0, 0, 0, 1f });
        }

        private static MachineGeometryNode Node(Simulator simulator, int id)
        {
            return (MachineGeometryNode)simulator.GetNodeById(id);
        }

        private static OctreeTri GetOctree(Simulator simulator, int id)
        {
            if (!octrees.TryGetValue((simulator, id), out OctreeTri octree) && simulator.GetNodeById(id) is MachineGeometryNode node)
                octrees[(simulator, id)] = octree = new OctreeTri(node);
            return octree;
        }
    }
}
