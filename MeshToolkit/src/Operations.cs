using MeldeRix;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeshToolkit
{
	/// <summary>
	/// Class with MeshHandle operation methods that are delegated to the bridge.
	/// Check the documentation of each method for its specialized purpose.
	/// </summary>
	public static partial class Operations
	{
		/// <summary>
		/// Reads a .STL file to a MeshHandle.
		/// </summary>
		public static MeshHandle ReadSTL(string path) => new MeshHandle(CBridge.ReadSTL(path));

		/// <summary>
		/// Writes a MeshHandle to a .STL file.
		/// </summary>
		public static void WriteSTL(this MeshHandle mesh, string path, int? meshIdx = null) => CBridge.WriteSTL(path, mesh?.Handle, CBridge.CastToSizeT(meshIdx ?? 0));

		/// <summary>
		/// Reads a special CAMBam .CTF file, containing one or more polylines.
		/// </summary>
		public static PolylineHandle ReadPolylineFile(string path) => new PolylineHandle(CBridge.ReadPolylineFile(path));

		/// <summary>
		/// Writes a PolylineHandle to a special .CTF file.
		/// </summary>
		public static void WritePolylineFile(this PolylineHandle polyline, string path, int? polylineIdx = null) => CBridge.WritePolylineFile(path, polyline?.Handle, CBridge.CastToSizeT(polylineIdx ?? 0));

		/// <summary>
		/// Turns a 2d body into a 3D shape via a given axis
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="tolerance">Working tolerance in mm</param>
		/// <param name="centerPoint">The rotation point</param>
		/// <param name="axisDirection">The rotation axis, normalized</param>
		public static MeshHandle Revolve(this MeshHandle input, double tolerance, Vector3D centerPoint, Vector3D axisDirection)
		{
			// Each operation sends a dictionary of named data items; the engine chooses the result
			// from the operation code.
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_REVOLVE, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_TOLERANCE, tolerance },
				{ CBridge.MTK_DataItem.MTK_DI_CENTERPOINT, centerPoint },
				{ CBridge.MTK_DataItem.MTK_DI_AXISDIR, axisDirection },
			});
			return output;
		}

		/// <summary>
		/// Extracts a polyline given a point on a 3D shape as the rotation point and an axis
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="tolerance">Working tolerance in mm</param>
		/// <param name="centerPoint">The rotation point</param>
		/// <param name="axisDirection">The rotation axis, normalized</param>
		public static PolylineHandle CalculateRotationalContour(this MeshHandle input, double tolerance, Vector3D centerPoint, Vector3D axisDirection)
		{
			// This function returns the extracted silhouette on the plane that contains the vector constructed by the axis
			// direction and the specified centerPoint
			var output = CBridge.ProcessPolyline(input, CBridge.MTK_Operation.MTK_OP_REVOLVE, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_TOLERANCE, tolerance },
				{ CBridge.MTK_DataItem.MTK_DI_CENTERPOINT, centerPoint },
				{ CBridge.MTK_DataItem.MTK_DI_AXISDIR, axisDirection },
				{ CBridge.MTK_DataItem.MTK_DI_GETSILHOUETTEINSTEAD, true },
			});
			return output;
		}

		/// <summary>
		/// Offsets all points along their normal
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="tolerance">Working tolerance in mm</param>
		/// <param name="meshOffset">Offset distance</param>
		/// <param name="precision">Working precision in mm</param>
		/// <param name="useClipping">(Not recommended for external usage)</param>
		public static MeshHandle Offset(this MeshHandle input, double tolerance, double meshOffset, double precision, bool useClipping)
		{
			// Clipping is sent as a plain flag with no extra checks here.
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_OFFSET_MESH, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_TOLERANCE, tolerance },
				{ CBridge.MTK_DataItem.MTK_DI_MESHOFFSET, meshOffset },
				{ CBridge.MTK_DataItem.MTK_DI_PRECISION, precision },
				{ CBridge.MTK_DataItem.MTK_DI_DOCLIP, useClipping },
			});
			return output;
		}

		/// <summary>
		/// Processes Union, Intersection and/or Subtraction with specified meshes
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="precision">Working precision in mm</param>
		/// <param name="meshToUnify">A mesh that will be Joined to the input using Boolean Union</param>
		/// <param name="meshToSubtract">A mesh that will be Subtracted from the input using Boolean Difference</param>
		/// <param name="meshToIntersect">A mesh that will be Intersected with the input using Boolean Intersection</param>
		public static MeshHandle BooleanOperation(this MeshHandle input, double precision, MeshHandle meshToUnify = null, MeshHandle meshToSubtract = null, MeshHandle meshToIntersect = null)
		{
			// Any of the three operand meshes may be null; a null handle is passed for operations
			// not requested, and the engine decides what an absent operand means.
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_APPLYBOOLEAN, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_PRECISION, precision },
				{ CBridge.MTK_DataItem.MTK_DI_UNIFYMESHES, meshToUnify?.Handle },
				{ CBridge.MTK_DataItem.MTK_DI_SUBTRACTMESHES, meshToSubtract?.Handle },
				{ CBridge.MTK_DataItem.MTK_DI_INTERSECTMESHES, meshToIntersect?.Handle },
			});
			return output;
		}

		/// <summary>
		/// Extends a mesh by a specific value
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="tolerance">Working tolerance in mm</param>
		/// <param name="extensionValue">Extension value in mm</param>
		/// <param name="maxEdgeLength">Maximum edge length in mm</param>
		public static MeshHandle Extend(this MeshHandle input, double tolerance, double extensionValue, double maxEdgeLength)
		{
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_EXTEND_MESH, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_TOLERANCE, tolerance },
				{ CBridge.MTK_DataItem.MTK_DI_EXTENSION, extensionValue },
				{ CBridge.MTK_DataItem.MTK_DI_MAXEDGELENGTH, maxEdgeLength },
			});
			return output;
		}

		/// <summary>
		/// Fills all holes that are within a given size
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="tolerance">Working tolerance in mm</param>
		/// <param name="minHoleSize">Minimum hole size [mm] that will be filled</param>
		/// <param name="maxHoleSize">Maximum hole size [mm] that will be filled</param>
		/// <param name="returnOnlyHoles">Only return all holes, not the modified mesh</param>
		public static MeshHandle FillHoles(this MeshHandle input, double tolerance, double? minHoleSize = null, double? maxHoleSize = null, bool? returnOnlyHoles = null)
		{
			// Unset limits widen to 0 and positive infinity, so by default every hole size is in
			// range.
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_FILL_HOLES, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_TOLERANCE, tolerance },
				{ CBridge.MTK_DataItem.MTK_DI_MINHOLESIZE, minHoleSize ?? 0 },
				{ CBridge.MTK_DataItem.MTK_DI_MAXHOLESIZE, maxHoleSize ?? Double.PositiveInfinity },
				{ CBridge.MTK_DataItem.MTK_DI_RETURNONLYHOLES, returnOnlyHoles ?? false },
			});
			return output;
		}

		/// <summary>
		/// Decimates the number of triangles using a tolerance.
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="tolerance">Working tolerance in mm</param>
		/// <param name="updateHandler">Call back method, which receives the current progress value. Returns bool (Continue processing:true|false)</param>
		public static MeshHandle Decimate(this MeshHandle input, double tolerance, Func<double, bool> updateHandler = null)
		{
			// A null handler is passed as is; a supplied handler returns false to stop processing.
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_DECIMATE, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_TOLERANCE, tolerance },
				{ CBridge.MTK_DataItem.MTK_DI_UPDATEHANDLER, updateHandler },
			});
			return output;
		}

		/// <summary>
		/// Connects the independent mesh parts if the distance of their borders is within the tolerance.
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="tolerance">Working tolerance in mm</param>
		/// <param name="overlapTolerance">Overlap tolerance</param>
		public static MeshHandle ConnectPatches(this MeshHandle input, double tolerance, double overlapTolerance)
		{
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_CONNECT_PATCHES, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_TOLERANCE, tolerance },
				{ CBridge.MTK_DataItem.MTK_DI_OVERLAPTOLERANCE, overlapTolerance },
			});
			return output;
		}

		/// <summary>
		/// Fixes normals of the mesh. Optionally removes disconnected triangles.
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="removeDuplicates">Remove duplicate vertices? Adjacency information would be lost</param>
		/// <param name="normalDetectionMode">0=ignore non-manifold vertices, 1=ignore non-manifold vertices, but fix shifting, 2=insert additional vertices for non-manifold positions</param>
		public static MeshHandle FixNormals(this MeshHandle input, bool removeDuplicates, int normalDetectionMode)
		{
			// Mode is passed unchecked; the summary lists the accepted values 0 to 2.
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_FIX_NORMALS, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_REMOVEDUPLICATES, removeDuplicates },
				{ CBridge.MTK_DataItem.MTK_DI_NORMALDETMODE, normalDetectionMode },
			});
			return output;
		}

		/// <summary>
		/// Splits the mesh at sharp edges defined by a given angle. Warning: ignores single triangle parts!
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="checkAngle">true: Split at sharp edges. false: Split at boundaries</param>
		/// <param name="maxAngle">Maximum connection angle [°]</param>
		public static MeshHandle SplitMesh(this MeshHandle input, bool checkAngle, double maxAngle)
		{
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_SPLIT_MESH, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_CHECKANGLE, checkAngle },
				{ CBridge.MTK_DataItem.MTK_DI_MAXANGLE, maxAngle },
			});
			return output;
		}

		/// <summary>
		/// Splits the mesh along a given curve
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="curve">The polyline for the cut</param>
		/// <param name="returnBothParts">true: Returns the 2 parts in an array. false: Returns the part with the higher area</param>
		public static MeshHandle SplitMeshAtCurve(this MeshHandle input, PolylineHandle curve, bool? returnBothParts = null)
		{
			// A null curve gives a null polyline handle; by default only one part is returned.
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_SPLIT_AT_CURVE, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_POLYLINES, curve?.Handle },
				{ CBridge.MTK_DataItem.MTK_DI_RETURNBOTHPARTS, returnBothParts ?? false },
			});
			return output;
		}

		/// <summary>
		/// Remeshes a volume while reducing the number of triangles
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="precision">Working precision in mm</param>
		public static MeshHandle RemeshVolume(this MeshHandle input, double precision)
		{
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_REMESH_VOLUME, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_PRECISION, precision },
			});
			return output;
		}

		/// <summary>
		/// Intersects a mesh by a plane
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="planeNormal">The normalized plane normal</param>
		/// <param name="planePoint">A point on the plane</param>
		/// <param name="fixGaps">Fixes gaps in the plane intersection</param>
		/// <param name="gapTolerance">Tolerance used to detect gaps in the curve</param>
		public static PolylineHandle IntersectByPlane(this MeshHandle input, Vector3D planeNormal, Vector3D planePoint, bool fixGaps, double gapTolerance)
		{
			var output = CBridge.ProcessPolyline(input, CBridge.MTK_Operation.MTK_OP_INTERSECT_BY_PLANE, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_PLANENORMAL, planeNormal },
				{ CBridge.MTK_DataItem.MTK_DI_PLANEPOINT, planePoint },
				{ CBridge.MTK_DataItem.MTK_DI_FIXGAPS, fixGaps },
				{ CBridge.MTK_DataItem.MTK_DI_GAPTOLERANCE, gapTolerance },
			});
			return output;
		}

		/// <summary>
		/// Intersects a mesh with another mesh
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="meshToIntersect">The surface mesh</param>
		public static PolylineHandle IntersectByMesh(this MeshHandle input, MeshHandle meshToIntersect)
		{
			var output = CBridge.ProcessPolyline(input, CBridge.MTK_Operation.MTK_OP_INTERSECT_BY_MESH, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_INTERSECTMESHES, meshToIntersect?.Handle },
			});
			return output;
		}

		/// <summary>
		/// Calculate the silhouette contour (edge of a 3D object flattened to 2D)
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="tolerance">Tolerance for silhouette detection</param>
		public static PolylineHandle FindSilhouette(this MeshHandle input, double tolerance)
		{
			var output = CBridge.ProcessPolyline(input, CBridge.MTK_Operation.MTK_OP_FIND_SILHOUETTE, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_TOLERANCE, tolerance },
			});
			return output;
		}

		/// <summary>
		/// Create a mesh cake slice for a given contour
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="contour">The contour polyline</param>
		/// <param name="tolerance">Working tolerance</param>
		/// <param name="startPhi">Start angle around rotation axis</param>
		/// <param name="endPhi">End angle around rotation axis</param>
		/// <param name="centerPoint">Rotation point</param>
		/// <param name="axisDirection">Rotation axis</param>
		/// <param name="zeroDegDir">Rotation starting degree plane normal</param>
		public static MeshHandle CreateCake(this MeshHandle input, PolylineHandle contour, double tolerance, double startPhi, double endPhi, Vector3D centerPoint, Vector3D axisDirection, Vector3D zeroDegDir)
		{
			// The contour is passed as a polyline handle; a null contour becomes a null entry.
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_CREATE_CAKE, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_POLYLINES, contour?.Handle },
				{ CBridge.MTK_DataItem.MTK_DI_TOLERANCE, tolerance },
				{ CBridge.MTK_DataItem.MTK_DI_STARTPHI, startPhi },
				{ CBridge.MTK_DataItem.MTK_DI_ENDPHI, endPhi },
				{ CBridge.MTK_DataItem.MTK_DI_CENTERPOINT, centerPoint },
				{ CBridge.MTK_DataItem.MTK_DI_AXISDIR, axisDirection },
				{ CBridge.MTK_DataItem.MTK_DI_ZERODEGDIR, zeroDegDir },
			});
			return output;
		}

		/// <summary>
		/// Splits a mesh along a plane
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="tolerance">Working tolerance in mm</param>
		/// <param name="planeHeight">Distance of the cutting plane</param>
		/// <param name="planeNormal">Normalized normal of the cutting plane</param>
		/// <param name="closeAtCut">Closes the mesh and create surfaces at the cut</param>
		/// <param name="returnBothParts">true: Returns the 2 parts in an array. false: Returns the part with the higher area</param>
		public static MeshHandle DivideByPlane(this MeshHandle input, double tolerance, double planeHeight, Vector3D planeNormal, bool closeAtCut, bool? returnBothParts = null)
		{
			// By default only the part with the higher area is returned.
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_DIVIDE_BY_PLANE, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_TOLERANCE, tolerance },
				{ CBridge.MTK_DataItem.MTK_DI_PLANEHEIGHT, planeHeight },
				{ CBridge.MTK_DataItem.MTK_DI_PLANENORMAL, planeNormal },
				{ CBridge.MTK_DataItem.MTK_DI_CLOSEATCUT, closeAtCut },
				{ CBridge.MTK_DataItem.MTK_DI_RETURNBOTHPARTS, returnBothParts ?? false },
			});
			return output;
		}

		/// <summary>
		/// Calculates the region which has a deviation greater than the threshold
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="precision">Working precision in mm</param>
		/// <param name="threshold">Specifies the maximum deviation distance [mm]</param>
		/// <param name="input2">The surface mesh</param>
		public static PolylineHandle FindDeviationBoundaries(this MeshHandle input, double precision, double threshold, MeshHandle input2)
		{
			// input2 is dereferenced directly, so a null input2 throws NullReferenceException here
			// instead of being passed as null.
			var output = CBridge.ProcessPolyline(input, CBridge.MTK_Operation.MTK_OP_FIND_DEVIATION_BOUNDARIES, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_PRECISION, precision },
				{ CBridge.MTK_DataItem.MTK_DI_THRESHOLD, threshold },
				{ CBridge.MTK_DataItem.MTK_DI_SURFACEMESHES, input2.Handle },
			});
			return output;
		}

		/// <summary>
		/// Rotates a mesh by a given angle
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="centerPoint">The rotation center</param>
		/// <param name="axisDirection">The normalized rotation axis</param>
		/// <param name="angle">Rotation angle in degrees</param>
		public static MeshHandle Rotate(this MeshHandle input, Vector3D centerPoint, Vector3D axisDirection, double angle)
		{
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_ROTATEMESH, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_CENTERPOINT, centerPoint },
				{ CBridge.MTK_DataItem.MTK_DI_AXISDIR, axisDirection },
				{ CBridge.MTK_DataItem.MTK_DI_ANGLE, angle },
			});
			return output;
		}

		/// <summary>
		/// Moves a mesh along a given translation vector
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="translationVector">The translation vector</param>
		public static MeshHandle Translate(this MeshHandle input, Vector3D translationVector)
		{
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_TRANSLATEMESH, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_TRANSLATIONVECTOR, translationVector },
			});
			return output;
		}

		/// <summary>
		/// Analyzes a mesh for features (manifold-condition, triangle count, lying outside of tolerance, ...)
		/// </summary>
		/// <param name="input">The input mesh</param>
		public static string Analyze(this MeshHandle input)
		{
			// Takes no parameters; the result is the engine's analysis as text.
			var output = CBridge.AnalyzeMesh(input, CBridge.MTK_Operation.MTK_OP_ANALYZEMESH, new Dictionary<CBridge.MTK_DataItem, object> {});
			return output;
		}

		/// <summary>
		/// Splits a mesh by projecting a curve onto it
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="curve">The polyline for the cut</param>
		public static MeshHandle SplitMeshAtCurveProjection(this MeshHandle input, PolylineHandle curve)
		{
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_SPLIT_AT_CURVE_PROJECTION, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_POLYLINES, curve?.Handle },
			});
			return output;
		}

		/// <summary>
		/// Indicates whether a mesh fully contains a second mesh. Returns -1 if fully contained, all uncontained sections otherwise.
		/// </summary>
		/// <param name="input">The input mesh</param>
		/// <param name="precision">Working precision in mm</param>
		/// <param name="threshold">Maximum distance from the surface mesh that a vertex of the input mesh can have [mm]</param>
		/// <param name="input2">The surface mesh</param>
		public static MeshHandle IsFullyContained(this MeshHandle input, double precision, double threshold, MeshHandle input2)
		{
			// input2 is dereferenced directly, unlike the optional operands of BooleanOperation.
			var output = CBridge.ProcessMesh(input, CBridge.MTK_Operation.MTK_OP_IS_FULLY_CONTAINED, new Dictionary<CBridge.MTK_DataItem, object>
			{
				{ CBridge.MTK_DataItem.MTK_DI_PRECISION, precision },
				{ CBridge.MTK_DataItem.MTK_DI_THRESHOLD, threshold },
				{ CBridge.MTK_DataItem.MTK_DI_SURFACEMESHES, input2.Handle },
			});
			return output;
		}
	}

	// --- MeldeRix API wrappers ---
	/// <summary>
	/// Wrappers of the MeshToolkitWrapper functions that can optionally work with the MeldeRix API
	/// </summary>
	static partial class Operations
	{
		/// <summary>
		/// Copies the components of a MeldeRix point into the bridge vector type.
		/// </summary>
		private static Vector3D Convert(this Point3d<double> point) => new Vector3D(point.X, point.Y, point.Z);
		public static MeshHandle Revolve(this MeshHandle input, double tolerance, Point3d<double> centerPoint, Point3d<double> axisDirection)
			=> Revolve(input, tolerance, Convert(centerPoint), Convert(axisDirection));
		public static PolylineHandle CalculateRotationalContour(this MeshHandle input, double tolerance, Point3d<double> centerPoint, Point3d<double> axisDirection)
			=> CalculateRotationalContour(input, tolerance, Convert(centerPoint), Convert(axisDirection));
		/// <summary>
		/// Has no returnBothParts argument, so it always uses the default and returns one part.
		/// </summary>
		public static MeshHandle DivideByPlane(this MeshHandle input, double tolerance, double planeHeight, Point3d<double> planeNormal, bool closeAtCut)
			=> DivideByPlane(input, tolerance, planeHeight, Convert(planeNormal), closeAtCut);
	}
}
