/*
 * Read-only link between an OEM id and a milling tool id, with the OEM's name for the tool;
 * ToolCamNumber is a string here but an int in MillingTool.
 */
using System;

namespace ObdaRa.DTOs
{
    public class OemMillingTool
    {
        public OemMillingTool(Guid oemId, Guid millingToolId, string oemMillingToolName, string toolCamNumber)
        {
            OemId = oemId;
            MillingToolId = millingToolId;
            OemMillingToolName = oemMillingToolName;
            ToolCamNumber = toolCamNumber;
        }
        
        public Guid OemId { get; }
        public Guid MillingToolId { get; }
        public string OemMillingToolName { get; }
        public string ToolCamNumber { get; }
    }
}
