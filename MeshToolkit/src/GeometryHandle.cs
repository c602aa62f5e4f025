using System;

namespace MeshToolkit
{
	/// <summary>
	/// Wrapper for dynamic libraries with only 1 geometry handle.
	/// Can also be used as safe way to dispose the geometry handle
	/// </summary>
	public abstract class GeometryHandle : IDisposable
	{
		/// <summary>
		/// Native handle that owns the geometry; every operation on this wrapper goes through it.
		/// </summary>
		internal CBridge.MTK_GeometryHandle Handle { get; }
		/// <summary>
		/// Takes ownership of the handle; disposing this wrapper disposes it.
		/// </summary>
		internal GeometryHandle(CBridge.MTK_GeometryHandle handle) => Handle = handle;
		/// <summary>
		/// Dispose of the object after use, ensure that no operation is undergoing on the geometry
		/// </summary>
		public void Dispose() => Handle.Dispose();
	}
}
