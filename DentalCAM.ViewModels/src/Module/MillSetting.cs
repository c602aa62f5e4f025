/*
 * Plain mutable structs for grid cells, block ids, CNC process data, path settings and a material
 * parameter array, plus two small enums: milling directions 0 and 1 and contour types 0 to 2.
 * Copying a struct copies its fields. MaterialSet holds its array by reference, though, so copies
 * of it share the same elements.
 */
using DentalCAM.ViewModels.Module;
using System.Runtime.CompilerServices;

namespace DentalCAM.ViewModels.Module
{        
    public struct GraficGrid
    {
        public Grafic.GraficPoint Ci;
        public byte Used0;
        public byte Used1;
        public byte Marker;
        public float Z0;
        public float Z1;
        public short DfEc;
    }

    public struct BlockSet
    {
        public short BlockID;
        public string BlockName;
    }

    public struct CNCdata
    {
        public byte CNC_Mill;
        public int ProcID_CNC;
        public string SNr;
    }

    public struct PathSets
    {
        public int X;
        public int Y;
        public float Zmiddle;
        public float m_ToolZ_Mat;
        public float m_ToolZ_Work;
        public float Xm;
        public float Ym;
    }
    public struct MaterialSet
    {
        public object[] P;
    }

}
namespace DentalCAM.ViewModels.Models.Settings
{
    /// <summary>
    /// Explicit values keep the stored numbers fixed even if the members are reordered.
    /// </summary>
    public enum MillingDirections
    {
            DownMilling =  0,
            UpMilling = 1
    }
}
namespace DentalCAM.ViewModels.Module.DeadArea
{
    public enum ContourType
    {
        WorkSpace       = 0,
        WorkV           = 1,
        WorkSpaceHole   = 2
    };
}
