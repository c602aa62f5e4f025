using MeldeRix;
using System.Collections.Generic;
using System.Linq;

namespace MeshToolkit
{
	/// <summary>
	/// Class for mesh representation in the DLL
	/// </summary>
	public sealed partial class MeshHandle : GeometryHandle
	{
		internal MeshHandle(CBridge.MTK_GeometryHandle handle) : base(handle) { }

		/// <summary>
		/// Default constructor for an empty mesh
		/// </summary>
		public MeshHandle() : base(new CBridge.MTK_GeometryHandle()) { }

		/// <summary>
		/// Constructor which copies a set of Mesh objects into a new MeshHandle class
		/// </summary>
		/// <param name="meshes">A IEnumerable of Mesh objects like a list or an array</param>
		public MeshHandle(IEnumerable<Mesh> meshes) : this() { foreach (var m in meshes) AddMesh(m); }
		/// <summary>
		/// Constructor which copies a set of Mesh objects into a new MeshHandle class
		/// </summary>
		/// <param name="meshes">One or more Mesh objects. Can be a single object or delimited with ',' for multiple</param>
		public MeshHandle(params Mesh[] meshes) : this((IEnumerable<Mesh>)meshes) { }

		/// <summary>
		/// The number of meshes in the mesh set handled by this instance.
		/// </summary>
		public int MeshCount { get { return (int)Handle.MeshCount; } }

		/// <summary>
		/// Copy a new Mesh object into the mesh set. *Note that the new mesh will be owned by the mesh set*
		/// </summary>
		/// <param name="mesh">The mesh object</param>
		public void AddMesh(Mesh mesh)
		{
			// Triangle indices are widened to the native size type; coordinates are passed as the
			// same array.
			var meshData = new CBridge.MTK_GeometryHandle.MeshData
			{
				Coordinates = mesh.Coordinates,
				Triangles = mesh.Triangles.Select(CBridge.CastToSizeT).ToArray()
			};
			// Mesh data is copied into the set, so later changes to the Mesh object do not reach
			// it.
			Handle.AddMesh(meshData);
		}

		/// <summary>
		/// Exctract a mesh object from the mesh set
		/// </summary>
		/// <param name="index">The index of the extracted mesh, in case the mesh set holds more than 1 mesh. Default = 0</param>
		/// <returns>The mesh object</returns>
		public Mesh ExtractMesh(int index = 0)
		{
			// Out-of-range indices are handled by the native side, not checked here.
			var meshData = Handle.GetMesh(CBridge.CastToSizeT(index));
			return new Mesh
			{
				Coordinates = meshData.Coordinates,
				Triangles = meshData.Triangles.Select(i => (int)i).ToArray(),
			};
		}
	}

	// --- MeldeRix API wrappers ---
	/// <summary>
	/// Wrappers of the MeshToolkitWrapper functions that can optionally work with the MeldeRix API
	/// </summary>
	public sealed partial class MeshHandle
	{
		/// <summary>
		/// Constructor which copies a set of MeldeRix API Meshds into a new MeshHandle class
		/// </summary>
		/// <param name="meshes">A IEnumerable of Meshds like a list or an array</param>
		public MeshHandle(IEnumerable<Meshd> meshes) : this() { foreach (var m in meshes) AddMesh(m); }
		/// <summary>
		/// Constructor which copies a set of MeldeRix API Meshds into a new MeshHandle class
		/// </summary>
		/// <param name="meshes">One or more Mesd objects. Can be a single object or delimited with ',' for multiple</param>
		public MeshHandle(params Meshd[] meshes) : this((IEnumerable<Meshd>)meshes) { }

		/// <summary>
		/// Copy a new Meshd object into the mesh set. *Note that the Meshd must be mutable, and the new mesh will be owned by the mesh set*
		/// </summary>
		/// <param name="mesh">The MeldeRix API Meshd object</param>
		public void AddMesh(Meshd mesh)
		{
			// Read once so the loop below walks a single triangle sequence.
			var MWTri = mesh.Triangles;

			// Arrays are sized from the counts, so the enumerated triangles and points must match
			// TriangleCount and PointCount or the writes run past the end or leave zeros.
			var meshData = new CBridge.MTK_GeometryHandle.MeshData
			{
				Triangles = new ulong[mesh.TriangleCount * 3],
				Coordinates = new double[mesh.PointCount * 3],
			};

			// One cursor advances three slots per triangle, keeping the flat layout of Triangles.
			int i = 0;
			foreach (var t in MWTri)
			{

				meshData.Triangles[i++] = CBridge.CastToSizeT(t.Idx1);
				meshData.Triangles[i++] = CBridge.CastToSizeT(t.Idx2);
				meshData.Triangles[i++] = CBridge.CastToSizeT(t.Idx3);
			}

			// Cursor restarts for the coordinate array, three slots per point.
			i = 0;
			foreach (var p in mesh.Points)
			{
				meshData.Coordinates[i++] = p.X;
				meshData.Coordinates[i++] = p.Y;
				meshData.Coordinates[i++] = p.Z;
			}
			Handle.AddMesh(meshData);
		}

		/// <summary>
		/// Exctract a mesh object from the mesh set
		/// </summary>
		/// <param name="index">The index of the extracted mesh, in case the mesh set holds more than 1 mesh. Default = 0</param>
		/// <returns>The MeldeRix API Meshd object</returns>
		public Meshd ExtractMWMesh(int? index = null)
		{
			// A null index means the first mesh in the set.
			var mesh = Handle.GetMesh(CBridge.CastToSizeT(index ?? 0));
			// Integer division drops any trailing partial triangle; six indices give two
			// triangles.
			var triCount = mesh.Triangles.Length / 3;
			// Likewise, nine coordinates give three points.
			var pointCount = mesh.Coordinates.Length / 3;

			var triangles = new List<Triangled>(triCount);
			for (var i = 0; i < triCount; i++)
			{
				// Each triangle takes three consecutive indices, narrowed to int.
				triangles.Add(new Triangled(
					(int)mesh.Triangles[3 * i],
					(int)mesh.Triangles[3 * i + 1],
					(int)mesh.Triangles[3 * i + 2]));
			}

			var points = new List<Vectord>(pointCount);
			for (var i = 0; i < pointCount; i++)
			{
				points.Add(new Vectord(
					mesh.Coordinates[3 * i],
					mesh.Coordinates[3 * i + 1],
					mesh.Coordinates[3 * i + 2]));
			}

			// Built from new lists, so the Meshd is independent of the native set.
			return new Meshd(triangles, points);
		}
	}
}
