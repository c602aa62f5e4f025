/*
 * Flat x, y, z coordinate array that PolylineHandle copies to and from its handle.
 */
namespace MeshToolkit
{
	public class Polyline
	{
		/// <summary>
		/// ExtractMWPolyline reads three values per point, so a length of 7 yields 2 points.
		/// </summary>
		public double[] Coordinates { get; set; }
	}
}
