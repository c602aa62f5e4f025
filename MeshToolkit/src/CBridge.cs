/*
 * Wraps a native mesh library through P/Invoke so managed code can build meshes and polylines, run
 * geometry operations on them, and read or write STL and CSV files. The native side deals in two
 * kinds of reference-counted handle: keyed data bags and geometry containers. DataHandle and
 * MTK_GeometryHandle each own one reference and release it on Dispose or finalization. Process
 * turns two dictionaries into data bags, calls MTK_Process, and checks the returned report bag for
 * an error message before handing back the output bag. The file functions run the same check on
 * the bag their native call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static MeshToolkit.CBridge;

namespace MeshToolkit
{
    internal static class CBridge
    {

        /// <summary>
        /// Holds the library file name that every DllImport below refers to, so the native binary
        /// is named in one place.
        /// </summary>
        internal static class NativeLib
        {
            public const string MeshToolkit = "MeshToolkit.dll";
        }

        /// <summary>
        /// Every import uses Cdecl, and the calling convention must agree with how the native
        /// exports are built or the stack is corrupted on return. This creates a fresh data bag;
        /// DataHandle's parameterless constructor takes ownership of the reference it returns.
        /// </summary>
        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MTK_CreateDataHandle();

        /// <summary>
        /// The names say option handle, but every caller passes a data-bag pointer; increments and
        /// decrements must balance for each bag.
        /// </summary>
        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_IncreaseRef(IntPtr optionHandle);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_DecreaseRef(IntPtr optionHandle);

        /// <summary>
        /// Returns an int instead of a bool; HasKey treats any value above zero as present.
        /// </summary>
        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern int MTKData_HasKey(IntPtr data, MTK_DataItem name);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Set_Int(IntPtr data, MTK_DataItem name, long value);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Get_Int(IntPtr data, MTK_DataItem name, out long value);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Set_Bool(IntPtr data, MTK_DataItem name, int value);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Get_Bool(IntPtr data, MTK_DataItem name, out int value);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Set_Double(IntPtr data, MTK_DataItem name, double value);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Get_Double(IntPtr data, MTK_DataItem name, out double value);

        /// <summary>
        /// The array is passed as a pointer to its first element, and the element count travels
        /// separately in size.
        /// </summary>
        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Set_DVec(IntPtr data, MTK_DataItem name, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] double[] value, ulong size);

        /// <summary>
        /// The native call fills in a pointer and a count; GetDVec copies that many doubles into a
        /// managed array.
        /// </summary>
        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Get_DVec(IntPtr data, MTK_DataItem name, out IntPtr value, out ulong size);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Set_String(IntPtr data, MTK_DataItem name, [MarshalAs(UnmanagedType.LPStr)] string value);

        /// <summary>
        /// Yields a raw pointer to an ANSI string; GetString converts it with PtrToStringAnsi.
        /// </summary>
        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Get_String(IntPtr data, MTK_DataItem name, out IntPtr value);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Set_Geometry(IntPtr data, MTK_DataItem name, IntPtr value);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Get_Geometry(IntPtr data, MTK_DataItem name, out IntPtr value);

        /// <summary>
        /// The delegate is handed to native code and may be called later, so the managed side has
        /// to keep it reachable; DataHandle does this by storing it in a field.
        /// </summary>
        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTKData_Set_UpdateHandler(IntPtr data, MTK_DataItem name, UpdateCallback updateCallback, IntPtr updateState);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MTK_CreateGeometryHandle();

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTK_GeometryIncreaseRef(IntPtr meshHandle);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTK_GeometryDecreaseRef(IntPtr meshHandle);

        /// <summary>
        /// Points are passed as a flat x,y,z double buffer and triangles as a flat buffer of three
        /// 64-bit indices each; the counts are numbers of points and triangles, not numbers of
        /// array elements.
        /// </summary>
        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTK_CreateMeshFromMemory(ulong nPoints, IntPtr points, ulong nTriangles, IntPtr triangles, IntPtr meshHandle);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong MTK_GetMeshCount(IntPtr meshHandle);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong MTK_GetMeshPointCount(IntPtr meshHandle, ulong idxMesh);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong MTK_GetMeshTriangleCount(IntPtr meshHandle, ulong idxMesh);

        /// <summary>
        /// The caller must allocate both buffers large enough for the counts reported by the two
        /// count functions; GetMesh sizes them from those counts.
        /// </summary>
        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTK_GetMeshData(IntPtr input, ulong idxMesh, IntPtr points, IntPtr triangles);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTK_CreatePolylineFromMemory(ulong nPoints, IntPtr points, IntPtr polylineHandle);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong MTK_GetPolylineCount(IntPtr polylineHandle);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern ulong MTK_GetPolylinePointCount(IntPtr polylineHandle, ulong idxPolyline);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern void MTK_GetPolylineData(IntPtr input, ulong idxPolyline, IntPtr points);

        /// <summary>
        /// The four file functions return a data-bag pointer that the callers wrap in a DataHandle
        /// and probe for MTK_DI_ERRORMSG.
        /// </summary>
        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MTK_WriteMeshFile(MTK_MeshFileType filetype, [MarshalAs(UnmanagedType.LPStr)] string filename, IntPtr meshHandle, ulong idxMesh);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MTK_ReadMeshFile(MTK_MeshFileType filetype, [MarshalAs(UnmanagedType.LPStr)] string filename, IntPtr meshHandle);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MTK_WritePolylineFile(MTK_PolylineFileType filetype, [MarshalAs(UnmanagedType.LPStr)] string filename, IntPtr polylineHandle, ulong idxMesh);

        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MTK_ReadPolylineFile(MTK_PolylineFileType filetype, [MarshalAs(UnmanagedType.LPStr)] string filename, IntPtr polylineHandle);

        /// <summary>
        /// Reads the input and options bags, writes results into the output bag, and returns a
        /// separate report bag that Process checks for errors.
        /// </summary>
        [DllImport(NativeLib.MeshToolkit, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr MTK_Process(IntPtr input, MTK_Operation operation, IntPtr options, IntPtr output);

        /// <summary>
        /// These numeric values are what crosses the native boundary, so they must line up with the
        /// native enumeration. The first group counts up from 0 (MTK_DI_TRANSLATIONVECTOR is 32),
        /// and the later groups restart at fixed bases: MTK_DI_SURFACEMESHES2 is 1001 and
        /// MTK_DI_INTERSECTMESHES is 1012.
        /// </summary>
        public enum MTK_DataItem
        {
            MTK_DI_TOLERANCE,
            MTK_DI_CENTERPOINT,
            MTK_DI_AXISDIR,
            MTK_DI_REMOVEDUPLICATES,
            MTK_DI_NORMALDETMODE,
            MTK_DI_CHECKANGLE,
            MTK_DI_MAXANGLE,
            MTK_DI_PLANENORMAL,
            MTK_DI_PLANEHEIGHT,
            MTK_DI_OVERLAPTOLERANCE,
            MTK_DI_MESHOFFSET,
            MTK_DI_PRECISION,
            MTK_DI_EXTENSION,
            MTK_DI_MAXEDGELENGTH,
            MTK_DI_GETSILHOUETTEINSTEAD,
            MTK_DI_CLOSEATCUT,
            MTK_DI_DOCLIP,
            MTK_DI_DODECIMATE,
            MTK_DI_STARTPHI,
            MTK_DI_ENDPHI,
            MTK_DI_ZERODEGDIR,
            MTK_DI_PLANEPOINT,
            MTK_DI_FIXGAPS,
            MTK_DI_GAPTOLERANCE,
            MTK_DI_MINHOLESIZE,
            MTK_DI_MAXHOLESIZE,
            MTK_DI_DECIMATEBOUNDARIES,
            MTK_DI_EDGEWIDTH,
            MTK_DI_THRESHOLD,
            MTK_DI_RETURNBOTHPARTS,
            MTK_DI_RETURNONLYHOLES,
            MTK_DI_ANGLE,
            MTK_DI_TRANSLATIONVECTOR,

            MTK_DI_SURFACEMESHES = 1000,
            MTK_DI_SURFACEMESHES2,

            MTK_DI_SUBTRACTMESHES = 1010,
            MTK_DI_UNIFYMESHES,
            MTK_DI_INTERSECTMESHES,

            MTK_DI_POLYLINES = 2000,

            MTK_DI_REPORT = 5000,

            MTK_DI_ERRORMSG = 10000,
            MTK_DI_UPDATEHANDLER = 10100,
        };

        /// <summary>
        /// Numbered implicitly from 0, so MTK_OP_REVOLVE is 0 and MTK_OP_IS_FULLY_CONTAINED is 25;
        /// inserting or reordering a member changes which native operation every later member
        /// selects.
        /// </summary>
        public enum MTK_Operation
        {
            MTK_OP_REVOLVE,
            MTK_OP_DECIMATE,
            MTK_OP_CONNECT_PATCHES,
            MTK_OP_FIX_NORMALS,
            MTK_OP_SPLIT_MESH,
            MTK_OP_REMOVE_DUPLICATES,
            MTK_OP_DIVIDE_BY_PLANE,
            MTK_OP_OFFSET_MESH,
            MTK_OP_EXTEND_MESH,
            MTK_OP_FILL_HOLES,
            MTK_OP_FIND_SILHOUETTE,
            MTK_OP_APPLYBOOLEAN,
            MTK_OP_SPLIT_AT_CURVE,
            MTK_OP_REMESH_VOLUME,
            MTK_OP_CREATE_CAKE,
            MTK_OP_INTERSECT_BY_PLANE,
            MTK_OP_INTERSECT_BY_MESH,
            MTK_OP_FIND_RESTORED_EDGES,
            MTK_OP_FIND_DEVIATION_BOUNDARIES,
            MTK_OP_ROTATEMESH,
            MTK_OP_TRANSLATEMESH,
            MTK_OP_ANALYZEMESH,
            MTK_OP_FIND_SELFINTERSECTIONS,
            MTK_OP_SPLIT_AT_CURVE_PROJECTION,
            MTK_OP_REMOVE_INNER_SURFACES,
            MTK_OP_IS_FULLY_CONTAINED
        };

        private enum MTK_MeshFileType
        {
            MTK_MF_STL
        };

        private enum MTK_PolylineFileType
        {
            MTK_PF_CSV
        };

        /// <summary>
        /// Owns one native reference to a data bag and gives typed access to its keys; the
        /// reference is released exactly once, either through Dispose or in the finalizer.
        /// </summary>
        public class DataHandle : IDisposable
        {

            public IntPtr Handle { get; }

            /// <summary>
            /// Keeps the last delegate passed to SetUpdateHandler reachable for as long as this
            /// object lives, because native code holds only an unmanaged pointer to it. The field
            /// holds one delegate, so setting a second handler replaces the stored one.
            /// </summary>
            private UpdateCallback updateCallback;

            /// <summary>
            /// Takes ownership of an existing reference without incrementing it, so the caller must
            /// not release that reference separately.
            /// </summary>
            public DataHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public DataHandle() : this(MTK_CreateDataHandle()) { }

            /// <summary>
            /// Fills a new bag from a key-to-value map, choosing the native setter by the runtime
            /// type of each value. For example, an int 5 is widened and stored through SetInt as
            /// the long 5.
            /// </summary>
            public DataHandle(Dictionary<MTK_DataItem, object> mapping) : this()
            {

                foreach (var option in mapping)
                {

                    switch (option.Value)
                    {

                        // A null value skips the key, so the bag simply lacks it and HasKey
                        // reports false for it.
                        case null:
                            break;

                        case long longValue:
                            SetInt(option.Key, longValue);
                            break;

                        case int intValue:
                            SetInt(option.Key, intValue);
                            break;

                        case bool boolValue:
                            SetBool(option.Key, boolValue);
                            break;

                        case double doubleValue:
                            SetDouble(option.Key, doubleValue);
                            break;

                        // Stores the vector's DVec array, which goes through SetDVec and throws if
                        // that array is empty.
                        case Vector3D vector:
                            SetDVec(option.Key, vector.DVec);
                            break;

                        case string stringValue:
                            SetString(option.Key, stringValue);
                            break;

                        // Stores the geometry's native pointer in the bag; GetGeometry later adds
                        // its own reference when reading it back.
                        case MTK_GeometryHandle geometry:
                            SetGeometry(option.Key, geometry);
                            break;

                        case Func<double, bool> updateCallback:
                            SetUpdateHandler(option.Key, updateCallback);
                            break;

                        // Any other value type, such as a float or an int array, ends construction
                        // with an exception.
                        default:
                            throw new ArgumentException("Invalid type in mapping");
                    }
                }
            }

            public bool HasKey(MTK_DataItem name)
            {
                return MTKData_HasKey(Handle, name) > 0;
            }

            /// <summary>
            /// Matches the out-parameter shape of the native getters, so each typed getter below
            /// reduces to a single call through Get.
            /// </summary>
            private delegate void MTK_Getter<T>(IntPtr handle, MTK_DataItem name, out T result);

            private T Get<T>(MTK_Getter<T> getter, MTK_DataItem name)
            {
                getter(Handle, name, out var result);
                return result;
            }

            /// <summary>
            /// Copies the native vector into a new managed array of the reported length, so the
            /// result does not depend on native memory after return. A reported size of 0 gives an
            /// empty array.
            /// </summary>
            public double[] GetDVec(MTK_DataItem name)
            {

                MTKData_Get_DVec(Handle, name, out IntPtr resultPtr, out var size);
                var result = new double[size];
                Marshal.Copy(resultPtr, result, 0, result.Length);
                return result;
            }

            public void SetDVec(MTK_DataItem name, double[] value)
            {
                // Empty arrays are rejected before the native call, and a null array throws from
                // Any because it is a LINQ extension method.
                if (!value.Any())
                {
                    throw new MeshToolkitException("Error: Cannot set empty double vector!");
                }

                MTKData_Set_DVec(Handle, name, value, (ulong)value.Length);
            }

            /// <summary>
            /// Adds a reference before wrapping the pointer, so the returned wrapper owns its own
            /// count. Without it, disposing both this bag and the returned wrapper would release
            /// one reference too many.
            /// </summary>
            public MTK_GeometryHandle GetGeometry(MTK_DataItem name)
            {
                var result = Get<IntPtr>(MTKData_Get_Geometry, name);
                MTK_GeometryIncreaseRef(result);
                return new MTK_GeometryHandle(result);
            }

            public long GetInt(MTK_DataItem name)
            {
                return Get<long>(MTKData_Get_Int, name);
            }

            /// <summary>
            /// The native value is an int: 1 gives true, while 0 or any negative value gives false.
            /// </summary>
            public bool GetBool(MTK_DataItem name)
            {
                return Get<int>(MTKData_Get_Bool, name) > 0;
            }

            public double GetDouble(MTK_DataItem name)
            {
                return Get<double>(MTKData_Get_Double, name);
            }

            /// <summary>
            /// PtrToStringAnsi returns null when the native pointer is zero, so a missing string
            /// comes back as null instead of throwing here.
            /// </summary>
            public string GetString(MTK_DataItem name)
            {
                var result = Get<IntPtr>(MTKData_Get_String, name);
                return Marshal.PtrToStringAnsi(result);
            }

            public void SetInt(MTK_DataItem name, long value)
            {
                MTKData_Set_Int(Handle, name, value);
            }

            public void SetBool(MTK_DataItem name, bool value)
            {
                // Booleans cross as int, true as 1 and false as 0, mirroring how GetBool reads
                // them back.
                MTKData_Set_Bool(Handle, name, value ? 1 : 0);
            }

            public void SetDouble(MTK_DataItem name, double value)
            {
                MTKData_Set_Double(Handle, name, value);
            }

            public void SetString(MTK_DataItem name, string value)
            {
                MTKData_Set_String(Handle, name, value);
            }

            public void SetGeometry(MTK_DataItem name, MTK_GeometryHandle value)
            {
                MTKData_Set_Geometry(Handle, name, value.Handle);
            }

            /// <summary>
            /// Adapts the single-argument managed function to the native callback shape. The extra
            /// callback parameter is ignored, and IntPtr.Zero is passed as the state.
            /// </summary>
            public void SetUpdateHandler(MTK_DataItem name, Func<double, bool> updateFunction)
            {
                updateCallback = (d, p) => updateFunction(d);
                MTKData_Set_UpdateHandler(Handle, name, updateCallback, IntPtr.Zero);
            }

            #region IDisposable Support

            /// <summary>
            /// Guards against releasing the native reference twice when Dispose is called and the
            /// finalizer would also run, or when Dispose is called more than once.
            /// </summary>
            private bool disposedValue;

            private void DisposeUnmanaged()
            {
                if (!disposedValue)
                {
                    MTKData_DecreaseRef(Handle);
                    disposedValue = true;
                }
            }

            ~DataHandle()
            {
                DisposeUnmanaged();
            }

            public void Dispose()
            {
                DisposeUnmanaged();
                // The reference is already released, so the finalizer is suppressed to avoid a
                // second, redundant pass.
                GC.SuppressFinalize(this);
            }

            #endregion

        }

        /// <summary>
        /// Owns one native reference to a geometry container that can hold several meshes and
        /// polylines, addressed by index; it is released through the same once-only dispose pattern
        /// as DataHandle.
        /// </summary>
        public class MTK_GeometryHandle : IDisposable
        {
            public IntPtr Handle { get; }

            public MTK_GeometryHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public MTK_GeometryHandle() : this(MTK_CreateGeometryHandle()) { }

            public ulong MeshCount => MTK_GetMeshCount(Handle);

            public ulong PolylineCount => MTK_GetPolylineCount(Handle);

            /// <summary>
            /// Flat buffers: Coordinates holds x,y,z for each point and Triangles holds three point
            /// indices for each triangle.
            /// </summary>
            public class MeshData
            {
                public ulong[] Triangles { get; set; }

                public double[] Coordinates { get; set; }
            }

            /// <summary>
            /// Queries both counts first, then allocates unmanaged buffers of exactly that size for
            /// the native call to fill, and copies them into managed arrays. For example, 4 points
            /// and 2 triangles give 12 doubles (96 bytes) and 6 indices (48 bytes).
            /// </summary>
            public MeshData GetMesh(ulong index = 0)
            {
                var pointsPtr = IntPtr.Zero;
                var trianglesPtr = IntPtr.Zero;
                try
                {
                    var nPoints = MTK_GetMeshPointCount(Handle, index);
                    var nTriangles = MTK_GetMeshTriangleCount(Handle, index);

                    var meshData = new MeshData
                    {
                        Coordinates = new double[3 * nPoints],
                        Triangles = new ulong[3 * nTriangles]
                    };

                    pointsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(double)) * meshData.Coordinates.Length);
                    trianglesPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ulong)) * meshData.Triangles.Length);

                    MTK_GetMeshData(Handle, index, pointsPtr, trianglesPtr);


                    Marshal.Copy(pointsPtr, meshData.Coordinates, 0, meshData.Coordinates.Length);
                    // Marshal.Copy has no ulong overload, so the ulong array is reinterpreted as
                    // long[] through an Array cast, which the runtime allows because both element
                    // types are 64 bits wide; the bits copy unchanged.
                    Marshal.Copy(trianglesPtr, (long[])(Array)meshData.Triangles, 0, meshData.Triangles.Length);

                    return meshData;
                }
                finally
                {
                    // The zero checks matter because an exception can be thrown before either
                    // allocation happens; the finally block frees whatever was allocated on every
                    // path.
                    if (pointsPtr != IntPtr.Zero) Marshal.FreeHGlobal(pointsPtr);
                    if (trianglesPtr != IntPtr.Zero) Marshal.FreeHGlobal(trianglesPtr);
                }
            }

            /// <summary>
            /// Same count, allocate, fill, copy sequence as GetMesh, returning a flat x,y,z array
            /// of 3 times the point count.
            /// </summary>
            public double[] GetPolyline(ulong index = 0)
            {
                var pointsPtr = IntPtr.Zero;
                try
                {
                    var nPoints = MTK_GetPolylinePointCount(Handle, index);

                    var points = new double[3 * nPoints];
                    pointsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(double)) * points.Length);

                    MTK_GetPolylineData(Handle, index, pointsPtr);

                    Marshal.Copy(pointsPtr, points, 0, points.Length);

                    return points;

                }
                finally
                {
                    if (pointsPtr != IntPtr.Zero) Marshal.FreeHGlobal(pointsPtr);
                }
            }

            /// <summary>
            /// Copies the flat array into unmanaged memory and appends it to this container as one
            /// polyline. The point count uses integer division, so a 7-element array is copied
            /// whole but declared as 2 points.
            /// </summary>
            public void AddPolyline(double[] polyline)
            {
                var pointsPtr = IntPtr.Zero;
                try
                {

                    pointsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(double)) * polyline.Length);
                    Marshal.Copy(polyline, 0, pointsPtr, polyline.Length);

                    MTK_CreatePolylineFromMemory((ulong)polyline.Length / 3, pointsPtr, Handle);
                }
                finally
                {
                    if (pointsPtr != IntPtr.Zero) Marshal.FreeHGlobal(pointsPtr);
                }
            }

            /// <summary>
            /// Appends a mesh to this container; the counts are element counts divided by 3, so 12
            /// coordinates and 6 indices declare 4 points and 2 triangles.
            /// </summary>
            public void AddMesh(MeshData mesh)
            {
                var pointsPtr = IntPtr.Zero;
                var trianglesPtr = IntPtr.Zero;

                try
                {

                    pointsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(double)) * mesh.Coordinates.Length);
                    trianglesPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ulong)) * mesh.Triangles.Length);

                    Marshal.Copy(mesh.Coordinates, 0, pointsPtr, mesh.Coordinates.Length);
                    // Same ulong-to-long reinterpretation as in GetMesh, here copying in the other
                    // direction.
                    Marshal.Copy((long[])(Array)mesh.Triangles, 0, trianglesPtr, mesh.Triangles.Length);

                    MTK_CreateMeshFromMemory((ulong)mesh.Coordinates.Length / 3, pointsPtr, (ulong)mesh.Triangles.Length / 3, trianglesPtr, Handle);
                }
                finally
                {
                    if (pointsPtr != IntPtr.Zero) Marshal.FreeHGlobal(pointsPtr);
                    if (trianglesPtr != IntPtr.Zero) Marshal.FreeHGlobal(trianglesPtr);
                }
            }

            #region IDisposable Support

            private bool disposedValue;

            private void DisposeUnmanaged()
            {
                if (!disposedValue)
                {
                    MTK_GeometryDecreaseRef(Handle);
                    disposedValue = true;
                }
            }

            ~MTK_GeometryHandle()
            {
                DisposeUnmanaged();
            }

            public void Dispose()
            {
                DisposeUnmanaged();
                GC.SuppressFinalize(this);
            }

            #endregion

        }

        /// <summary>
        /// Turns a signed index into the unsigned type the native calls expect, rejecting
        /// negatives: 5 becomes 5, and -1 throws.
        /// </summary>
        public static ulong CastToSizeT(int input)
        {
            if (input < 0)
            {
                throw new ArgumentException("Mesh index must be greater or equal to zero");
            }
            return (ulong)input;
        }

        

        /// <summary>
        /// Input and options bags live only for the native call; the using declarations release
        /// them on return. The output bag is returned to the caller, who takes over its reference.
        /// The report bag is wrapped directly from MTK_Process's return value, so it is released
        /// too.
        /// </summary>
        private static DataHandle Process(Dictionary<MTK_DataItem, object> input, MTK_Operation operation, Dictionary<MTK_DataItem, object> options)
        {
            using var inputHandle = new DataHandle(input);
            using var optionsHandle = new DataHandle(options);
            var outputHandle = new DataHandle();
            using var reportHandle = new DataHandle(MTK_Process(inputHandle.Handle, operation, optionsHandle.Handle, outputHandle.Handle));

            // An error message in the report means the output cannot be used, so it is released
            // here before throwing, because no caller will receive it.
            if (reportHandle.HasKey(MTK_DataItem.MTK_DI_ERRORMSG))
            {
                outputHandle.Dispose();
                throw new MeshToolkitException(reportHandle.GetString(MTK_DataItem.MTK_DI_ERRORMSG));
            }

            return outputHandle;
        }

        /// <summary>
        /// The wrapped handle's Handle goes into the input bag under MTK_DI_SURFACEMESHES, and the
        /// DataHandle constructor dispatches on that value's runtime type.
        /// </summary>
        public static MeshHandle ProcessMesh(MeshHandle input, MTK_Operation operation, Dictionary<MTK_DataItem, object> options)
        {
            if (input == null)
            {
                throw new ArgumentNullException("Input mesh handle");
            }

            var inputMapping = new Dictionary<MTK_DataItem, object>
            {
                { MTK_DataItem.MTK_DI_SURFACEMESHES, input.Handle }
            };

            // The output bag is disposed at the end of this method, which is safe because
            // GetGeometry has already taken its own reference for the returned wrapper.
            using var outputHandle = Process(inputMapping, operation, options);

            return new MeshHandle(outputHandle.GetGeometry(MTK_DataItem.MTK_DI_SURFACEMESHES));
        }

        /// <summary>
        /// Runs the operation like ProcessMesh but returns the text stored under MTK_DI_REPORT in
        /// the output bag; GetString gives null if no text pointer came back.
        /// </summary>
        public static string AnalyzeMesh(MeshHandle input, MTK_Operation operation, Dictionary<MTK_DataItem, object> options)
        {
            if (input == null)
            {
                throw new ArgumentNullException("Input mesh handle");
            }

            var inputMapping = new Dictionary<MTK_DataItem, object>
            {
                { MTK_DataItem.MTK_DI_SURFACEMESHES, input.Handle }
            };

            using var outputHandle = Process(inputMapping, operation, options);

            return outputHandle.GetString(MTK_DataItem.MTK_DI_REPORT);
        }

        /// <summary>
        /// Same input setup as ProcessMesh, but the result geometry is read from the
        /// MTK_DI_POLYLINES key instead of the mesh key.
        /// </summary>
        public static PolylineHandle ProcessPolyline(MeshHandle input, MTK_Operation operation, Dictionary<MTK_DataItem, object> options)
        {
            if (input == null)
            {
                throw new ArgumentNullException("Input mesh handle");
            }

            var inputMapping = new Dictionary<MTK_DataItem, object>
            {
                { MTK_DataItem.MTK_DI_SURFACEMESHES, input.Handle}
            };

            using var outputHandle = Process(inputMapping, operation, options);

            return new PolylineHandle(outputHandle.GetGeometry(MTK_DataItem.MTK_DI_POLYLINES));
        }




        /// <summary>
        /// Creates an empty geometry container for the native reader to fill, and the returned
        /// handle becomes the caller's to dispose. On error, the container is released first so the
        /// reference does not stay alive until finalization.
        /// </summary>
        public static MTK_GeometryHandle ReadSTL(string path)
        {
            var meshHandle = new MTK_GeometryHandle();
            using (var errorHandle = new DataHandle(MTK_ReadMeshFile(MTK_MeshFileType.MTK_MF_STL, path, meshHandle.Handle)))
            {
                if (errorHandle.HasKey(MTK_DataItem.MTK_DI_ERRORMSG))
                {
                    meshHandle.Dispose();
                    var errorMsg = errorHandle.GetString(MTK_DataItem.MTK_DI_ERRORMSG);
                    throw new MeshToolkitException($"Error reading file {path}: {errorMsg}");
                }
            }

            return meshHandle;
        }
        /// <summary>
        /// Writes the mesh at meshIdx from the given container; the caller keeps ownership of
        /// meshes, and only the returned error bag is released here.
        /// </summary>
        public static void WriteSTL(string path, MTK_GeometryHandle meshes, ulong meshIdx)
        {
            using var errorHandle = new DataHandle(MTK_WriteMeshFile(MTK_MeshFileType.MTK_MF_STL, path, meshes.Handle, meshIdx));
            if (errorHandle.HasKey(MTK_DataItem.MTK_DI_ERRORMSG))
            {
                var errorMsg = errorHandle.GetString(MTK_DataItem.MTK_DI_ERRORMSG);
                throw new MeshToolkitException($"Error writing file {path}: {errorMsg}");
            }
        }
        /// <summary>
        /// Same pattern as ReadSTL, reading polylines from a CSV file into a fresh container that
        /// the caller must dispose.
        /// </summary>
        public static MTK_GeometryHandle ReadPolylineFile(string path)
        {
            var polylineHandle = new MTK_GeometryHandle();
            using (var errorHandle = new DataHandle(MTK_ReadPolylineFile(MTK_PolylineFileType.MTK_PF_CSV, path, polylineHandle.Handle)))
            {
                if (errorHandle.HasKey(MTK_DataItem.MTK_DI_ERRORMSG))
                {
                    polylineHandle.Dispose();
                    var errorMsg = errorHandle.GetString(MTK_DataItem.MTK_DI_ERRORMSG);
                    throw new MeshToolkitException($"Error reading file {path}: {errorMsg}");
                }
            }

            return polylineHandle;
        }
        /// <summary>
        /// Writes the polyline at polylineIdx to a CSV file and turns a reported error message into
        /// an exception that includes the path.
        /// </summary>
        public static void WritePolylineFile(string path, MTK_GeometryHandle polylines, ulong polylineIdx)
        {
            using var errorHandle = new DataHandle(MTK_WritePolylineFile(MTK_PolylineFileType.MTK_PF_CSV, path, polylines.Handle, polylineIdx));
            if (errorHandle.HasKey(MTK_DataItem.MTK_DI_ERRORMSG))
            {
                var errorMsg = errorHandle.GetString(MTK_DataItem.MTK_DI_ERRORMSG);
                throw new MeshToolkitException($"Error writing file {path}: {errorMsg}");
            }
        }
    }
}
