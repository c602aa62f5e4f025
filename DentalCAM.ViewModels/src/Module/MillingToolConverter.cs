/*
 * Converts external milling tool records into Tool objects, each carrying the OEM entries whose
 * MillingToolId equals the tool's Id. The OEM list is scanned in full once per tool, and ids and
 * enum values become strings and ints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObdaRa.DTOs;
using Unclassified.TxLib;
using ObdaRa;

namespace DentalCAM.ViewModels.Module
{
    public static class MillingToolConverter
    {
        public static List<Tool> FromExternal(List<MillingTool> tools, List<OemMillingTool> oemTools)
        {
            List<Tool> ownAppMillingTools = new List<Tool>();

            foreach (MillingTool tool in tools)
            {
                List<AssignedOEM> machineNames = new List<AssignedOEM>();

                // Choose all oemTools based on Id
                foreach (OemMillingTool oemTool in oemTools)
                {
                    // Several OEM entries may share one tool id; each becomes its own AssignedOEM.
                    if (tool.Id == oemTool.MillingToolId)
                    {
                        machineNames.Add(new AssignedOEM()
                        {
                            ID = oemTool.OemId.ToString(),
                            ToolName = oemTool.OemMillingToolName
                        });
                    }
                }

                // Tools with no matching OEM entry are left out of the result.
                if(machineNames.Any())
                {
                    // Split on commas without trimming, so a value like A, B yields A and a B with
                    // a leading space.
                    List<string> machine = tool.MachineModelType.Split(',').ToList();

                    ownAppMillingTools.Add(new Tool()
                    {
                        ID = tool.Id.ToString(),
                        ToolNumber = tool.ToolNumber,
                        ToolCamNumber = tool.ToolCamNumber,
                        MaximumToolLifeTime = tool.MaximumToolLifeTime,
                        ToolDiameter = tool.ToolDiameter,
                        CuttingDiameter = tool.CuttingDiameter,
                        TotalLength = tool.TotalLength,
                        CuttingLength = tool.CuttingLength,
                        ChuckingLength = tool.ChuckingLength,
                        StopRingHeight = tool.StopRingHeight,
                        IsAirTool = tool.IsAirTool,
                        ToolCategory = (int)tool.ToolCategory,
                        ToolType = (int)tool.ToolType,
                        MachineModels = machine,
                        AssignedOEMs = machineNames
                    });
                }
            }

            // Order follows the input tools list.
            return ownAppMillingTools;
        }
    }
}
