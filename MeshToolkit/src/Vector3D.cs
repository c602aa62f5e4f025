namespace MeshToolkit
{
	/// <summary>
	/// default struct extensions for interacting with the CBridge
	/// </summary>
	public struct Vector3D
	{
		public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }
		/// <summary>
		/// Returns a fresh three-element array on each access, so writing to it never changes the
		/// struct.
		/// </summary>
		internal double[] DVec { get { return new[] { X, Y, Z }; } }
	}
}
