using MeldeRix;
using System.Linq;

namespace MeshToolkit
{
	/// <summary>
	/// Class for polyline representation in the DLL
	/// </summary>
	public sealed partial class PolylineHandle : GeometryHandle
	{
		/// <summary>
		/// Wraps a handle already holding polylines, such as one returned by the bridge.
		/// </summary>
		internal PolylineHandle(CBridge.MTK_GeometryHandle handle) : base(handle) { }

		/// <summary>
		/// Constructor which copies a polyline object into a new polyline set
		/// </summary>
		public PolylineHandle(Polyline polyline) : base(new CBridge.MTK_GeometryHandle()) { AddPolyline(polyline); }

		/// <summary>
		/// The number of polylines in the polyline set handled by this instance.
		/// </summary>
		public int PolylineCount { get { return (int)Handle.PolylineCount; } }

		/// <summary>
		/// Exctract a polyline object from the polyline set
		/// </summary>
		/// <param name="index">The index of the extracted polyline, in case the polyline set holds more than 1 polyline. Default = 0</param>
		/// <returns>The polyline object</returns>
		public Polyline ExtractPolyline(int index = 0) => new Polyline { Coordinates = Handle.GetPolyline(CBridge.CastToSizeT(index)) };

		/// <summary>
		/// Copy a new polyline object into the polyline set. *Note that the new polyline will be owned by the polyline set*
		/// </summary>
		/// <param name="polyline">The polyline object</param>
		public void AddPolyline(Polyline polyline) => Handle.AddPolyline(polyline.Coordinates);
	}

	// --- MeldeRix API wrappers ---
	/// <summary>
	/// Wrappers of the MeshToolkitWrapper functions that can optionally work with the MeldeRix API
	/// </summary>
	public sealed partial class PolylineHandle
	{
		/// <summary>
		/// Exctract a polyline object from the polyline set
		/// </summary>
		/// <returns>The MeldeRix API Polyline3dd object</returns>
		public Polyline3dd ExtractMWPolyline(int index = 0)
		{
			// Flat coordinate triples for the chosen polyline.
			var polyline = Handle.GetPolyline(CBridge.CastToSizeT(index));
			var mwPolyline = new Polyline3dd();
			// Integer division ignores a trailing one or two coordinates that do not make a full
			// point.
			for (int i = 0; i < polyline.Length/3; i++)
				mwPolyline.AddPoint(polyline[3*i], polyline[3*i+1], polyline[3*i+2]);
			return mwPolyline;
		}

		/// <summary>
		/// Copy a new polyline object into the polyline set. *Note that the new polyline will be owned by the polyline set*
		/// </summary>
		/// <param name="polyline">The MeldeRix API polyline object</param>
		public void AddPolyline(Polyline3dd polyline)
		{
			// Sized from PointCount; the Points enumeration must yield exactly that many points.
			var coordinates = new double[3 * polyline.PointCount];
			int i = 0;
			foreach (var p in polyline.Points)
			{
				coordinates[i++] = p.X;
				coordinates[i++] = p.Y;
				coordinates[i++] = p.Z;
			}
			// Copies the coordinates into the set; the Polyline3dd stays unchanged.
			Handle.AddPolyline(coordinates);
		}
	}
}
