/*
 * Describes one milling tool, identified by a Guid and an integer CAM tool number that are fixed
 * in the constructor. All other geometry, lifetime, category and type values are settable.
 * ToolNumber is nullable, the remaining numbers default to zero, and MachineModelType starts as an
 * empty string.
 */
using System.Runtime.CompilerServices;

namespace ObdaRa.DTOs
{
    public class MillingTool
    {
        public MillingTool(Guid id, int toolCamNumber)
        {
            Id = id;
            ToolCamNumber = toolCamNumber;
        }

        public Guid Id { get; }

        public int ToolCamNumber { get; }

        public int? ToolNumber { get; set; }

        public long MaximumToolLifeTime { get; set; }

        public int ToolDiameter { get; set; }

        public int CuttingDiameter { get; set; }

        public int TotalLength { get; set; }

        public int CuttingLength { get; set; }

        public int ChuckingLength { get; set; }

        public int StopRingHeight { get; set; }

        public bool IsAirTool { get; set; }

        public CuttingEdgeGeometryType CuttingEdgeGeometry { get; set; }

        public bool PressDown { get; set; }

        public ToolCategory ToolCategory { get; set; }

        public ToolType ToolType { get; set; }

        public string MachineModelType { get; set; } = string.Empty;
    }
}
