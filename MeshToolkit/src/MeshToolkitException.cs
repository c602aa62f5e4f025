/*
 * Exception type that carries only a message and builds on ApplicationException.
 */
using System;

namespace MeshToolkit
{
	/// <summary>
	/// Has no access modifier, so it is internal to this assembly.
	/// </summary>
	class MeshToolkitException : ApplicationException
	{
		public MeshToolkitException(string message) :
			base(message)
		{ }
	}
}
