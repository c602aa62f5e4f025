// Stands in for the MeldeRix engine's (mwInterop) 3-D view: MeldeRix.Visualization (SceneViewer, VisibleItem, PickingInfo,
// ScreenShotOptions), MeldeRix.CNCSimVisualization (SimulatorVisualizer, MachineTreeViewModel, renderables,
// CameraAngleFlags) and MeldeRix.ColorGradient. Plain stand-in: it keeps camera and view state and draws nothing;
// picking answers "nothing hit"; SaveScreenshot writes a blank PNG of the view's size.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;

namespace MeldeRix
{
    public enum ColorGradientType { Solid, Horizontal, Diagonal, LinearUpRight, Radial }

    public class ColorGradient
    {
        public ColorGradient() : this(ColorGradientType.Solid, Color.White, Color.White) { }
        public ColorGradient(ColorGradientType type, Color startColor, Color endColor)
        {
            GradientType = type; StartColor = startColor; EndColor = endColor;
        }
        public ColorGradientType GradientType { get; set; }
        public Color StartColor { get; set; }
        public Color EndColor { get; set; }
    }
}

namespace MeldeRix.Visualization
{
    public class VisibleItem
    {
        public bool IsVisible { get; set; } = true;
    }

    public class PickingInfo
    {
        public Vectorf ScenePoint { get; internal set; }
    }

    public class ScreenShotOptions
    {
        public bool DrawBackground { get; set; } = true;
    }

    public class SceneViewer : IDisposable
    {
        private Camera camera = new Camera();

        public ColorGradient BackgroundColorGradient { get; set; } = new ColorGradient();
        public VisibleItem CoordinateAxes { get; } = new VisibleItem();
        public VisibleItem Gnomon { get; } = new VisibleItem();

        /// <summary>View size in pixels; the WPF control keeps it up to date.</summary>
        public Point2d<int> ClientSize { get; internal set; } = new Point2d<int>(800, 600);

        /// <summary>A copy of the current camera, sized to the view.</summary>
        public Camera GetCamera()
        {
            var c = camera.Clone();
            c.ViewportWidth = ClientSize.X;
            c.ViewportHeight = ClientSize.Y;
            return c;
        }

        public void SetCamera(Camera camera, bool animate) => this.camera = camera.Clone();

        public void Invalidate() { }
        public void PrepareForDrawing() { }
        public void Dispose() { }

        /// <summary>Writes a PNG of ClientSize filled with the background start colour, or transparent without background.</summary>
        public void SaveScreenshot(string path, ScreenShotOptions options)
        {
            int w = Math.Max(1, ClientSize.X), h = Math.Max(1, ClientSize.Y);
            var c = options.DrawBackground ? BackgroundColorGradient.StartColor : Color.Transparent;
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { raw.WriteByte(c.R); raw.WriteByte(c.G); raw.WriteByte(c.B); raw.WriteByte(c.A); }
            }
            var zipped = new MemoryStream();
            using (var z = new ZLibStream(zipped, CompressionLevel.Fastest, true)) raw.WriteTo(z);

            using var file = File.Create(path);
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, w); BigEndian(ihdr, 4, h);
            ihdr[8] = 8; ihdr[9] = 6; // 8 bits per channel, RGBA
            Chunk(file, "IHDR", ihdr);
            Chunk(file, "IDAT", zipped.ToArray());
            Chunk(file, "IEND", new byte[0]);
        }

        private static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            BigEndian(b, 0, data.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            data.CopyTo(b, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            BigEndian(b, 8 + data.Length, (int)~crc);
            s.Write(b);
        }
    }
}

namespace MeldeRix.CNCSimVisualization
{
    using MeldeRix.Visualization;

    public enum CameraAngleFlags { CAM_FRONT, ORTHOTOP }

    public abstract class Renderable : IDisposable
    {
        public void Dispose() { }
    }

    public class MeshRenderable : Renderable
    {
        public MeshRenderable(ColoredMeshf mesh) { Mesh = new ColoredMeshf(mesh); }
        internal ColoredMeshf Mesh { get; }
        public Color FaceColor { get; set; }
    }

    public class LineRenderable : Renderable { }

    public class MachineTreeViewModel : IDisposable
    {
        public MachineTreeViewModel(Simulator simulator) { Simulator = simulator; }
        public Simulator Simulator { get; }
        public bool AreAsyncOperationsPending() => false;
        public void Dispose() { }
    }

    public class SimulatorVisualizer : SceneViewer
    {
        private readonly List<Renderable> renderables = new List<Renderable>();

        /// <summary>The simulator whose scene is shown, set by Initialize.</summary>
        public Simulator Simulator { get; private set; }
        public TimeSpan RefreshTimerInterval { get; set; }

        public void Initialize(MachineTreeViewModel machineTree) => Simulator = machineTree.Simulator;

        public void AddRenderable(Renderable renderable) => renderables.Add(renderable);
        public void RemoveRenderable(Renderable renderable) => renderables.Remove(renderable);

        public void ExperimentalEnableFitClippingPlanesToScene(bool enable) { }
        public void SetPadding(System.Windows.Forms.Padding padding) { }

        /// <summary>Nothing is drawn, so nothing is hit: null.</summary>
        public Vectorf PickAtPosition(int x, int y) => null;

        /// <summary>Nothing is drawn, so nothing is hit: null, and no picking info.</summary>
        public MachineNode GetNodeAt(out PickingInfo pickingInfo, int x, int y)
        {
            pickingInfo = null;
            return null;
        }

        /// <summary>Front view (from -Y, Z up) or top view (from +Z, Y up) around the current centre and distance.</summary>
        public void SetCameraAngle(CameraAngleFlags angle, bool animate, bool fit = false)
        {
            var camera = GetCamera();
            var center = camera.Position + camera.ViewDirection;
            float distance = Math.Max(camera.ViewDirection.Length, 1);
            if (angle == CameraAngleFlags.CAM_FRONT)
                camera.SetEyeCenterUp(center - Vectorf.UnitY * distance, center, Vectorf.UnitZ);
            else
                camera.SetEyeCenterUp(center + Vectorf.UnitZ * distance, center, Vectorf.UnitY);
            SetCamera(camera, animate);
        }
    }
}
