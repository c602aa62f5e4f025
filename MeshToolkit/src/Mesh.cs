/*
 * Plain mesh arrays that MeshHandle copies into and out of its geometry handle.
 */
namespace MeshToolkit
{
	public class Mesh
	{
		public double[] Coordinates { get; set; }
		/// <summary>
		/// Vertex indices, each cast to the bridge's unsigned index type by AddMesh.
		/// </summary>
		public int[] Triangles { get; set; }
	}
}
