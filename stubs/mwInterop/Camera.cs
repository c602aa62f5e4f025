// Stands in for the MeldeRix engine's (mwInterop) view camera, MeldeRix.CNCSimVisualization.Camera. Real but simple maths:
// a look-at camera (eye, centre, up) with an orthographic projection whose frustum height Zoom scales; view and
// projection matrices as OpenGL builds them; pixel <-> world conversion over the viewport the scene viewer gives it.
using System;

namespace MeldeRix.CNCSimVisualization
{
    public class Camera
    {
        public enum GraphicsLibrary { GlOpenGl }
        public enum CoordinateSystem { PixelWithZ, World }

        public class OrthoData
        {
            public float FrustumHeight { get; internal set; } = 100;
        }

        private Vectorf eye = new Vectorf(0, 0, 100), center = new Vectorf(), up = new Vectorf(0, 1, 0);
        internal int ViewportWidth = 800, ViewportHeight = 600;

        public float Near { get; set; } = 0.1f;
        public float Far { get; set; } = 1000;
        public OrthoData OrthographicCameraData { get; private set; } = new OrthoData();

        public Vectorf Position => new Vectorf(eye);
        public Vectorf ViewDirection => center - eye;
        public Vectorf UpDirection => new Vectorf(up);

        private float Aspect => ViewportHeight > 0 ? (float)ViewportWidth / ViewportHeight : 1;

        public Camera SetEyeCenterUp(Vectorf eye, Vectorf center, Vectorf up)
        {
            this.eye = new Vectorf(eye); this.center = new Vectorf(center); this.up = new Vectorf(up);
            return this;
        }

        public void SetEyeViewDirectionUp(Vectorf eye, Vectorf viewDirection, Vectorf up) => SetEyeCenterUp(eye, eye + viewDirection, up);

        public void Zoom(float factor) => OrthographicCameraData.FrustumHeight *= factor;

        /// <summary>Centres the view on the box and sizes the frustum so the whole box shows.</summary>
        public void FitToScreen(BoundingBoxf box)
        {
            var (s, u, f) = Axes();
            float w = 0, h = 0;
            var d = box.DiagonalVector;
            for (int i = 0; i < 3; i++)
            {
                w += Math.Abs(d[i] * s[i]);
                h += Math.Abs(d[i] * u[i]);
            }
            float distance = Math.Max(ViewDirection.Length, d.Length);
            center = box.Center;
            eye = center - f * distance;
            OrthographicCameraData.FrustumHeight = Math.Max(Math.Max(h, w / Aspect), 1e-6f);
        }

        /// <summary>Right, true up and forward unit vectors.</summary>
        private (Vectorf s, Vectorf u, Vectorf f) Axes()
        {
            var f = ViewDirection.Normalized();
            var s = Vectorf.CrossProduct(f, up).Normalized();
            return (s, Vectorf.CrossProduct(s, f), f);
        }

        /// <summary>World to eye coordinates (gluLookAt).</summary>
        public TransformationMatrix GetViewMatrix()
        {
            var (s, u, f) = Axes();
            return new TransformationMatrix(new TransformationMatrixManaged(new[]
            {
                s.X, s.Y, s.Z, -(s * eye),
                u.X, u.Y, u.Z, -(u * eye),
                -f.X, -f.Y, -f.Z, f * eye,
                0, 0, 0, 1
            }));
        }

        /// <summary>Eye to normalised device coordinates (glOrtho over the frustum).</summary>
        public TransformationMatrix GetProjectionMatrix(GraphicsLibrary library)
        {
            float h = OrthographicCameraData.FrustumHeight, w = h * Aspect;
            return new TransformationMatrix(new TransformationMatrixManaged(new[]
            {
                2 / w, 0, 0, 0,
                0, 2 / h, 0, 0,
                0, 0, -2 / (Far - Near), -(Far + Near) / (Far - Near),
                0, 0, 0, 1
            }));
        }

        /// <summary>Pixel (x right, y down, z depth 0..1 from near to far) to world and back.</summary>
        public Vectorf TransformPointCoordinates(Vectorf point, CoordinateSystem from, CoordinateSystem to)
        {
            if (from == to) return new Vectorf(point);
            var viewProjection = GetProjectionMatrix(GraphicsLibrary.GlOpenGl) * GetViewMatrix();
            if (from == CoordinateSystem.World)
            {
                var n = point.TransformedPoint(viewProjection);
                return new Vectorf((n.X + 1) / 2 * ViewportWidth, (1 - n.Y) / 2 * ViewportHeight, (n.Z + 1) / 2);
            }
            viewProjection.Invert();
            var ndc = new Vectorf(2 * point.X / ViewportWidth - 1, 1 - 2 * point.Y / ViewportHeight, 2 * point.Z - 1);
            return ndc.TransformedPoint(viewProjection);
        }

        internal Camera Clone()
        {
            var c = (Camera)MemberwiseClone();
            c.OrthographicCameraData = new OrthoData { FrustumHeight = OrthographicCameraData.FrustumHeight };
            return c.SetEyeCenterUp(eye, center, up);
        }
    }
}
