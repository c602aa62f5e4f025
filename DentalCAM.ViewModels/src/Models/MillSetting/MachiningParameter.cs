/*
 * Plain property bag for one machining step: number, type, name, angle, tool, tool diameter and
 * type, and station, with no logic.
 */
namespace DentalCAM.ViewModels.Models.MillSetting
{
    public class MachiningParameter
    {
        public int Number { get; set; }
        public string MachiningType { get; set; }
        public string Name { get; set; }
        public string Angle { get; set; }
        public string Tool { get; set; }
        public float ToolDiameter { get; set; }
        public string ToolType { get; set; }
        public int Station { get; set; }
    }
}
