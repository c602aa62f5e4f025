namespace ObdaRa.DTOs
{
    // The cloud sends these as JSON numbers. DentalCAM.ViewModels compares ToolType with the units digit of a tool's
    // CAM number (Tools.cs); the numbers are chosen for that and the stand-in cloud data uses them.
    public enum ToolType
    {
        ConusMill_5C = 5,
        CylindricalMill = 6,
        TorusMill = 3
    }

    // Passed on as a number only (MillingToolConverter).
    public enum ToolCategory
    {
    }

    // Never read.
    public enum CuttingEdgeGeometryType
    {
    }
}
