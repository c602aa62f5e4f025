namespace MeshToolkit
{
	/// <summary>
	/// Kinds of mesh Boolean; Operations.BooleanOperation picks the kind by the slot the second mesh is passed in.
	/// </summary>
	public enum MeshBooleanOperation
	{
		Union,
		Difference,
		Intersection
	}
}
