/*
 * Declares the progress callback signature and the shared library file suffix.
 */
using System;

namespace MeshToolkit
{
	/// <summary>
	/// Receives a progress value and an opaque state pointer, and returns a bool.
	/// </summary>
	delegate bool UpdateCallback(double progress, IntPtr state);

	static class NativeLibConstants
	{
		// platform specific file suffix =================================
		public const string SharedLibrarySuffix = ".dll";
	}
}
