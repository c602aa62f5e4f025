namespace DentalCAM.ViewModels.Module
{
    using DentalCAM.Utils;
    using DentalCAM.ViewModels.Interfaces;
    using static DentalCAM.ViewModels.Module.ParameterAddresses;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;
    using ObdaRa.DTOs;

    /// <summary>
    /// The <see cref="Tools"/> class provides access to the available tool definitions for the CAM view model.
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Holds the built-in tool definitions to support the CAM view.
        /// </summary>
        private static Tool[] CAMTools;

        /// <summary>
        /// Holds the tool definitions loaded from the JSON file.
        /// </summary>
        private static Tool[] CNCTools;

        /// <summary>
        /// The number of tool types.<br />
        /// <br />
        /// Types are:<br />
        /// - 0: Tapered Mill<br />
        /// - 1: Ball nose mill<br />
        /// - 2: Cylindrical mill<br />
        /// - 3: Torus mill
        /// </summary>
        private const short CountToolTypes = 4;

        // Getters and Setters

        /// <summary>
        /// Determines the tool length based on the engine type.
        /// </summary>
        /// <returns>The tool length.</returns>
        public static byte GetToolLen()
        {
            // These machine types use 40 mm tools and all others use 35. The value 35 also turns
            // on the +1000 cam-number offset and a 23 mm collet length elsewhere.
            if (EngineSets.GetEngineTyp(0) == (int)MachineType.SLM
             || EngineSets.GetEngineTyp(0) == (int)MachineType.Microlution_D2
             || EngineSets.GetEngineTyp(0) == (int)MachineType.Microlution_D1
             || EngineSets.GetEngineTyp(0) == (int)MachineType.Bluemilltec
             || EngineSets.GetEngineTyp(0) == (int)MachineType.MillBox)
            {
                return 40;
            }
            else
            {
                return 35;
            }
        }

        /// <summary>
        /// Gets the number of tool types.
        /// </summary>
        /// <returns>The number of tool types.</returns>
        public static short CountTypes()
        {
            return CountToolTypes;
        }

        /// <summary>
        /// Gets the cam tool index by cam code.
        /// </summary>
        /// <param name="camCode">The cam code.</param>
        /// <returns></returns>
        public static int GetToolIndexByCamCode(int camCode)
        {
            // When no tool has the cam code, index 0 is returned, so a missing code cannot be told
            // apart from the first tool.
            for (int i = 0; i < Tools.CNCTools.Length; i++)
            {
                if (Tools.CNCTools[i].ToolCamNumber == camCode)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Gets the name of the tool.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Returns the tool name for the current OEM.</returns>
        public static string GetToolName(int toolIndex)
        {
            // The name for the current OEM is preferred. Otherwise the first assigned OEM is used,
            // so every tool must have at least one AssignedOEM or this throws.
            foreach (AssignedOEM oem in Tools.CNCTools[toolIndex].AssignedOEMs)
            {
                if (oem.ID == OEM.Instance.OemGuid)
                {
                    return oem.ToolName;
                }
            }
            // If the requested OEM is not found return the default one
            return Tools.CNCTools[toolIndex].AssignedOEMs[0].ToolName;
        }

        /// <summary>
        /// Gets the cam number of the tool.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Returns the cam number.</returns>
        public static int GetToolCAMNumber(int toolIndex)
        {
            return Tools.CNCTools[toolIndex].ToolCamNumber;
        }

        /// <summary>
        /// Gets the whole tool object from the list.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>The tool object</returns>
        public static Tool GetTool(int toolIndex)
        {
            return Tools.CNCTools[toolIndex];
        }

        /// <summary>
        /// Builds the built-in tool definition entries in the HK (HardKey) module structure.
        /// </summary>
        public static void GetTools()
        {
            // initialize length (28 = max. number of tools)
            Tools.CAMTools = new Tool[28];

            // Index 0 is left null on purpose, so each array index equals the ToolNr used in
            // DefineT. CountTools therefore subtracts 1 for this unused slot.
            for (short i = 1; i < Tools.CAMTools.Length; i++)
            {
                Tools.CAMTools[i] = new Tool();
                Tools.DefineT(ref Tools.CAMTools[i], i); // define tool
            }

            // Listeners receive the same array instance, not a copy.
            Mediator.Instance.Send("MillToolsUpdated", Tools.CAMTools);
        }

        /// <summary>
        /// Gets the type as text (mill, ball nose, torus).
        /// </summary>
        /// <param name="Typ">Tool type.</param>
        /// <returns>The type as text.</returns>
        public static string GetTypPlaintext(short Typ)
        {
            // Types outside 0 to 3 return null, so callers must handle a null result.
            string TypPlaintext = null;

            switch (Typ)
            {
                case 0:
                    TypPlaintext = Language.GEx(28).ToString();
                    break;

                case 1:
                    TypPlaintext = Language.GEx(29).ToString();
                    break;

                case 2:
                    TypPlaintext = Language.GEx(535).ToString();
                    break;

                case 3:
                    TypPlaintext = Language.GEx(695).ToString();
                    break;
            }

            return TypPlaintext;
        }

        /// <summary>
        /// Gets the number of currently defined tools.
        /// </summary>
        /// <returns>The amount of defined tools.</returns>
        public static short CountTools()
        {
            // This is 27 with the fixed array size, which excludes the empty slot 0. It throws if
            // GetTools has not run yet.
            return (short)(Tools.CAMTools.Length - 1);
        }

        /// <summary>
        /// Sends the requested tool.
        /// </summary>
        /// <param name="ToolNr">The number of the tool to be sent.</param>
        /// <returns>The requested tool.</returns>
        public static Tool SendTool(short ToolNr)
        {
            return Tools.CAMTools[ToolNr];
        }

        /// <summary>
        /// Reads the tool definition entries from the JSON file.
        /// </summary>
        /// <returns></returns>
        public static bool GetCNCTools()
        {
            try
            {
                string input = IOStreamHelper.ReadAllText(ApplicationInfo.UserDataPath + "\\tools.json");
                // Only JSON errors are caught. A missing or unreadable file propagates an IO
                // exception to the caller. An input of "null" leaves CNCTools null and still
                // returns true.
                CNCTools = JsonConvert.DeserializeObject<Tool[]>(input);
                return true;
            }
            catch (JsonException e)
            {
                ExceptionHandler.TraceException(e);
            }
            return false;
        }


        /// <summary>
        /// Gets the tool data from cloud and saves the JSON file.
        /// </summary>
        /// <returns></returns>
        public async static System.Threading.Tasks.Task GetToolsFromCloud(ILicenseService licenseService)
        {
            try
            {
                // The update date is saved only when both cloud lists arrived and the file was
                // written. It is stored as whole OLE automation days.
                if (await Tools.PullAndWriteTools(licenseService, ApplicationInfo.UserDataPath))
                {
                    GlobalV.S[HK.Set.LatestToolDatabaseUpdate].SetValue(Math.Floor(DateTime.Now.ToOADate()), 0);
                    Mediator.Instance.Send("MainToolDatabaseUpdated", default(object));
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
        }
        /// <summary>
        /// Pulls the tool data from cloud.
        /// </summary>
        /// <returns></returns>
        public async static Task<bool> PullAndWriteTools(ILicenseService licenseService, string targetDir)
        {
            bool isNewDataFound = false;
            List<OemMillingTool> oemTools = await licenseService.GetOemMillingToolsAsync(TaltetraVersion.Parse(Constants.Version));
            List<MillingTool> theTools = await licenseService.GetMillingToolsAsync();

            // If either cloud list is null, nothing is written, so the existing tools.json stays
            // as it is. This method does not reload CNCTools; the caller must call GetCNCTools.
            if (oemTools != null && theTools != null)
            {
                string content = JsonConvert.SerializeObject(MillingToolConverter.FromExternal(theTools, oemTools), Formatting.Indented);
                IOStreamHelper.WriteAllText(Path.Combine(targetDir, "tools.json"), content);
                isNewDataFound = true;
            }
            return isNewDataFound;
        }

        /// <summary>
        /// Determines if is a tool part of the given tool group.
        /// </summary>
        /// <param name="materialSubGroupName">Material's subgroup name.</param>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Tool has the group.</returns>
        private static bool IsPartOfTheToolGroup(CAMMaterialSubgroup materialSubGroupName, int toolIndex, int run)
        {
            return IsPartOfTheKnownToolGroup(
                MapMaterialSubGroupToToolIndex(materialSubGroupName, run),
                toolIndex,
                materialSubGroupName,
                -1);
        }

        /// <summary>
        /// Determines if is a tool part of the given tool group.
        /// </summary>
        /// <param name="toolGroup">The tool group.</param>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <param name="subgroup">The materials subgroup. May be null for Grinding tools or if irrelevant</param>
        /// <param name="useGrindingToolsOnly"> -1 to use all tools (except grinding), 1 to use grinding tools only, 0 to exclude grinding tools</param>
        /// <returns>
        /// Tool has the group.
        /// </returns>
        private static bool IsPartOfTheKnownToolGroup(int toolGroup, int toolIndex, CAMMaterialSubgroup? subgroup, int useGrindingToolsOnly, int materialID = -1)
        {
            // The grinding filter runs first and short-circuits every cam-number rule below it.
            // With value 1 the result depends only on the tool name starting with "G". GetToolName
            // throws if the name is empty.
            if (useGrindingToolsOnly == 1)
            {
                if (Tools.GetToolName(toolIndex).Substring(0, 1) == "G")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (useGrindingToolsOnly == 0 && Tools.GetToolName(toolIndex).Substring(0, 1) == "G")
            {
                return false;
            }
            else
            {
                // Cam number 68 is rejected for every material except ID 23 and IDs 338 to 341.
                // Because materialID defaults to -1, callers that pass no material never get tool
                // 68.
                if (Tools.CNCTools[toolIndex].ToolCamNumber == 68 && materialID != 23)
                {
                    if ((materialID < 338) || (materialID > 341))
                    {
                        return false;
                    }
                }

                if (Tools.CNCTools[toolIndex].ToolCamNumber == 61
                    || Tools.CNCTools[toolIndex].ToolCamNumber == 62
                    || Tools.CNCTools[toolIndex].ToolCamNumber == 1061
                    || Tools.CNCTools[toolIndex].ToolCamNumber == 1062)
                {
                    if (toolGroup == 1)
                    {
                        return true;
                    }
                }

                // The attachment and shaft finishing tools return early here, so fiber composites
                // are their only match. They never reach the tens-digit rule below.
                if (Tools.CNCTools[toolIndex].ToolCamNumber == (int)ToolNr1010.AttachmentFinishing
                    || Tools.CNCTools[toolIndex].ToolCamNumber == (int)ToolNr1010.ShaftFinishing)
                {
                    if (subgroup == CAMMaterialSubgroup.FiberComposites)
                    {
                        return true;
                    }
                    return false;
                }

                // In group 1, any cam number ending in 5 is accepted whatever its tens digit,
                // except 35. For example, 15, 45 and 1025 pass, but 35 does not.
                if (toolGroup == 1 && Tools.CNCTools[toolIndex].ToolCamNumber % 10 == 5 && Tools.CNCTools[toolIndex].ToolCamNumber != 35)
                {
                    return true;
                }

                if (Tools.CNCTools[toolIndex].ToolCamNumber == (int)ToolNr1010.FinishingInlay)
                {
                    if (subgroup == CAMMaterialSubgroup.Composites)
                    {
                        return true;
                    }
                }

                // In group 5, T15_CoCr is refused before the tens-digit check, so it cannot be
                // picked up there. The cam numbers 103, 104, 1103 and 1104 are forced in even
                // though their tens digit is 0.
                if (toolGroup == 5)
                {
                    if (Tools.CNCTools[toolIndex].ToolCamNumber == (int)ToolNr.T15_CoCr) // CrCo T15 occlusal is returned in the preparation mode
                    {
                        return false;
                    }
                    else if (Tools.CNCTools[toolIndex].ToolCamNumber == 103
                        || Tools.CNCTools[toolIndex].ToolCamNumber == 104
                        || Tools.CNCTools[toolIndex].ToolCamNumber == 1103
                        || Tools.CNCTools[toolIndex].ToolCamNumber == 1104)
                    {
                        return true;
                    }
                }

                // The tens digit of the cam number encodes the tool group. For example, cam number
                // 1042 gives (1042 / 10) % 10 = 4, so it matches group 4. This holds for 35 mm
                // variants too, because the +1000 offset does not touch the tens digit.
                if ((Tools.CNCTools[toolIndex].ToolCamNumber / 10) % 10 == toolGroup)
                {
                    return true;
                }

                // A universal tool has tens digit 0, so the tens-digit rule alone would never
                // place it in any group. It joins only the groups listed here.
                if (Tools.IsUniversalTool(toolIndex))
                {
                    if (toolGroup == 1 || toolGroup == (int)ToolNr1010.Finishing || toolGroup == (int)ToolNr1010.FinishIntern || toolGroup == 6 || toolGroup == 7)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Determines if the tool is universal or not.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Returns if the tool is universal.</returns>
        public static bool IsUniversalTool(int toolIndex)
        {
            return (Tools.CNCTools[toolIndex].ToolCamNumber / 10) % 10 == 0;
        }

        /// <summary>
        /// Determines if the tool is non universal tool present.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <param name="addedTools">List of the added indexes.</param>
        /// <param name="ingoreGTools">If set to <c>true</c> ignore G tools.</param>
        /// <returns>
        ///   <c>true</c> if is a tool is present in the addedTools list, otherwise <c>false</c>.
        /// </returns>
        private static bool IsNonUniversalToolPresent(int toolIndex, List<int> addedTools, bool ingoreGTools)
        {
            // This branch is for universal tools (tens digit 0). Such a tool is rejected when a
            // tool of the same cutting diameter is already in the list. When ingoreGTools is
            // false, an already-added "G" tool of that diameter does not block it.
            if ((Tools.CNCTools[toolIndex].ToolCamNumber / 10) % 10 == 0)
            {
                //if it's universal, tool must be not present
                foreach (int v in addedTools)
                {
                    if (Tools.CNCTools[v].CuttingDiameter == Tools.CNCTools[toolIndex].CuttingDiameter)
                    {
                        if (ingoreGTools || Tools.GetToolName(v).Substring(0, 1) != "G")
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            //if a universal tool was added, replace it
            foreach (int v in addedTools)
            {
                if (Tools.CNCTools[v].CuttingDiameter == Tools.CNCTools[toolIndex].CuttingDiameter && (Tools.CNCTools[v].ToolCamNumber / 10) % 10 == 0)
                {
                    //replace
                    if (Tools.GetToolName(toolIndex).Substring(0, 1) != "G")
                    {
                        // IndexOf finds the first occurrence of v, which is the entry being
                        // iterated. The list is modified inside the foreach, but the method
                        // returns at once, so the enumerator is never advanced after the change.
                        int idx = addedTools.IndexOf(v);
                        addedTools[idx] = toolIndex;
                        return true;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Determines if it is an optional tool for customization.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <param name="subgroup">The subgroup of the material.</param>
        /// <returns>Returns if the tool is optional.</returns>
        public static bool IsOptionalTool(int toolIndex, CAMMaterialSubgroup? subgroup)
        {
            // The units digit of the cam number decides whether a tool is optional: 3, 4 and 7
            // always are. 5 is optional except for thermoflexibles. 6 is optional except for T36
            // and T36_SLM.
            if (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == 3 ||
                Tools.CNCTools[toolIndex].ToolCamNumber % 10 == 4 ||
                (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == 5 && subgroup != CAMMaterialSubgroup.Thermoflexibles) ||
                (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == 6 &&
                                Tools.CNCTools[toolIndex].ToolCamNumber != (int)ToolNr.T36 &&
                                Tools.CNCTools[toolIndex].ToolCamNumber != (int)ToolNr1010.T36_SLM) ||
                Tools.CNCTools[toolIndex].ToolCamNumber % 10 == 7)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if it is an ocklusal surfaces tool for mill customization.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Returns if the tool is enabled.</returns>
        public static bool IsOcclusalSurfacesEnabled(int toolIndex)
        {
            if (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.ConusMill_5C ||
                    Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.TorusMill)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if it is a basic surfaces tool for mill customization.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Returns if the tool is enabled.</returns>
        public static bool IsBasalSurfacesEnabled(int toolIndex)
        {
            // Substring(0, 6) throws for names shorter than six characters. The same applies to
            // the seven-character prefix checks below.
            if (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.ConusMill_5C
                        && Tools.GetToolName(toolIndex).Substring(0, 6) != "G060-R")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if it is an cavities tool for mill customization.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Returns if the tool is enabled.</returns>
        public static bool IsCavitiesEnabled(int toolIndex)
        {
            if (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.ConusMill_5C)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if it is an inlays&amp;onlays tool for mill customization.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Returns if the tool is enabled.</returns>
        public static bool IsInlaysOnlaysEnabled(int toolIndex)
        {
            if (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.ConusMill_5C
                && Tools.GetToolName(toolIndex).Substring(0, 7) != "M060-R2")
            {
                return true;
            }

            return false;
        }

        public static bool IsVeneerEnabled(int toolIndex)
        {
            if (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.ConusMill_5C

                && Tools.GetToolName(toolIndex).Substring(0, 7) != "M060-R2")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if it is an drillings tool for mill customization.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Returns if the tool is enabled.</returns>
        public static bool IsDrillingsEnabled(int toolIndex)
        {
            if ((Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.ConusMill_5C) ||
                (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.CylindricalMill) ||
                (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == 7) ||
                (Tools.CNCTools[toolIndex].ToolCamNumber == (int)ToolNr.T35))
            {
                if (Tools.GetToolName(toolIndex).Substring(0, 6) != "G060-R")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines if it is an attachments tool for mill customization.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Returns if the tool is enabled.</returns>
        public static bool IsAttachmentsEnabled(int toolIndex)
        {
            if ((Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.ConusMill_5C) ||
                (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.CylindricalMill))
            {
                if (Tools.GetToolName(toolIndex).Substring(0, 7) != "M060-R2"
                    && Tools.GetToolName(toolIndex).Substring(0, 6) != "G060-R"
                    && Tools.GetToolName(toolIndex).Substring(0, 6) != "G120-T")
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Determines if it is an C-clamp tool for mill customization.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Returns if the tool is enabled.</returns>
        public static bool IsCClampEnabled(int toolIndex)
        {
            if (Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.ConusMill_5C || Tools.CNCTools[toolIndex].ToolCamNumber % 10 == (int)ToolType.TorusMill)
            {
                // The first test accepts universal tools of any length series. The later tests
                // compare the cam number without the +1000 offset divided by 10, so 1000-series
                // numbers (for example 1042, which gives 4) match like their base numbers.
                if (Tools.CNCTools[toolIndex].ToolCamNumber / 10 % 10 == 0 || Tools.CNCTools[toolIndex].ToolCamNumber % 1000 / 10 == 1 ||
                    Tools.CNCTools[toolIndex].ToolCamNumber % 1000 / 10 == 2 || Tools.CNCTools[toolIndex].ToolCamNumber % 1000 / 10 == 4 ||
                    Tools.CNCTools[toolIndex].ToolCamNumber % 1000 / 10 == 6 || Tools.CNCTools[toolIndex].ToolCamNumber % 1000 / 10 == 7)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the cutting diameter of the tool.
        /// </summary>
        /// <param name="toolIndex">Index of the tool.</param>
        /// <returns>Returns the cutting diameter of the tool.</returns>
        public static int GetCuttingDiameter(int toolIndex)
        {
            return Tools.CNCTools[toolIndex].CuttingDiameter;
        }

        /// <summary>
        /// Maps the material sub group to tool index.
        /// </summary>
        /// <param name="subgroupName">Name of the material sub group.</param>
        /// <param name="run">Parameter to map some materials to two tool groups.</param>
        /// <returns>Returns the index of the tool if founded, otherwise -1.</returns>
        public static int MapMaterialSubGroupToToolIndex(CAMMaterialSubgroup subgroupName, int run)
        {
            // The returned value is a tool group (the cam tens digit), not an array index. -1
            // matches no group, so unmapped subgroups get no tools.
            switch (subgroupName)
            {
                case CAMMaterialSubgroup.Translucent:
                    return 4;
                case CAMMaterialSubgroup.Opaque:
                    return 4; // Opaque
                case CAMMaterialSubgroup.CoCr:
                    return 3;
                case CAMMaterialSubgroup.SinterCoCr:
                    return 1;
                case CAMMaterialSubgroup.TitaniumGrade2:
                    return 3;
                case CAMMaterialSubgroup.TitaniumGrade4:
                    return 3;
                case CAMMaterialSubgroup.TitaniumGrade5:
                    return 3;
                case CAMMaterialSubgroup.Acetal:
                    return 1;
                case CAMMaterialSubgroup.HighPerformancePlastics:
                    return 1;
                case CAMMaterialSubgroup.PMMA:
                    return 1;
                case CAMMaterialSubgroup.Polycarbonate:
                    return 1;
                case CAMMaterialSubgroup.Thermoflexibles:
                    return 6;
                case CAMMaterialSubgroup.Wax:
                    return 1;
                case CAMMaterialSubgroup.Caldefen:
                    return 1;
                case CAMMaterialSubgroup.Composites: // CAD/CAM Composite
                    return (run == 0) ? 2 : 5;
                case CAMMaterialSubgroup.FiberComposites: // CAD/CAM Composite
                    return 7;
                case CAMMaterialSubgroup.Ceramics:
                    return (run == 0) ? 5 : 7;
                case CAMMaterialSubgroup.HybridCeramics:
                    return (run == 0) ? 5 : 7;
                case CAMMaterialSubgroup.ModelPlaster:
                    return 1;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Gets the name of the cnc tool given by material and geometry indexes.
        /// </summary>
        /// <param name="MatID">Material ID</param>
        /// <param name="GeometryID">Geometry ID (e.g. Table_Att_LPart_File_Mold_R60)</param>
        /// <returns>The name of the tool</returns>
        public static string GetCNCToolName(int MatID, short GeometryID)
        {
            string ToolName = null;
            CAMToolGroup MC = default(CAMToolGroup);
            short internToolNr;

            // Pass 0 looks up the material's own group offset plus the geometry. Pass 1 retries
            // with offset 100, which is the grinding tool range. When MatID is 0, both passes use
            // GeometryID unchanged.
            for (byte i = 0; i <= 1; i++)
            {
                if (MatID == 0)
                {
                    internToolNr = GeometryID;
                }
                else
                {
                    if (i == 0)
                    {
                        MC = Material.GetMatGroup(MatID);
                        internToolNr = (short)((int)MC + GeometryID);
                    }
                    else
                    {
                        internToolNr = (short)(100 + GeometryID);     // try grinding too
                    }
                }

                // For 35 mm machines the cam numbers carry a +1000 offset. For example, group
                // offset 40 plus geometry 2 looks up 1042. MC stays at its value from pass 0, so
                // pass 1 is also offset unless the material group was Grinding.
                if (GetToolLen() == 35 && MC != CAMToolGroup.Grinding)
                {
                    internToolNr += 1000;
                }

                for (short Ixx = 0; Ixx < Tools.CNCTools.Length; Ixx++)
                {
                    // The first cam-number match ends the search, even when no OEM name is found
                    // for it. In that case null is returned without trying the grinding pass.
                    if (Tools.CNCTools[Ixx].ToolCamNumber == internToolNr
                                && Tools.CNCTools[Ixx].ToolCamNumber != (int)ToolNr.T_Imes)
                    {
                        for (int j = 0; j < Tools.CNCTools[Ixx].AssignedOEMs.Count; j++)
                        {
                            if (Tools.CNCTools[Ixx].AssignedOEMs[j].ID == OEM.Instance.OemGuid)
                            {
                                ToolName = Tools.CNCTools[Ixx].AssignedOEMs[j].ToolName;
                            }
                        }
                        return ToolName;
                    }
                }
            }

            return ToolName;
        }

        /// <summary>
        /// Gets the list of indexes of the optional tools by name of the sub group.
        /// </summary>
        /// <param name="materialSubGroupName">Name of the material sub group.</param>
        /// <returns>The list of indexes of the optional tools</returns>
        public static List<int> GetOptionalToolsBySubGroup(CAMMaterialSubgroup materialSubGroupName)
        {
            List<int> addedTools = new List<int>();
            int run = 1;

            if (materialSubGroupName == CAMMaterialSubgroup.Ceramics ||
                materialSubGroupName == CAMMaterialSubgroup.HybridCeramics ||
                materialSubGroupName == CAMMaterialSubgroup.Composites)
            {
                run = 2;
            }

            for (int i = 0; i < Tools.CNCTools.Length; i++)
            {
                if (!(Tools.GetToolName(i) == "Messpin"
                            || Tools.CNCTools[i].ToolCamNumber == (int)ToolNr1010.imes
                            || Tools.CNCTools[i].ToolCamNumber == (int)ToolNr1010.MESSPIN_SLM
                            || Tools.CNCTools[i].ToolCamNumber == (int)ToolNr1010.MESSPIN_BLUEMILTEC))
                {
                    for (int r = 0; r < run; r++)
                    {
                        // With two runs, a tool that matches both groups can be added twice.
                        // Duplicates are not filtered out here.
                        if (Tools.IsPartOfTheToolGroup(materialSubGroupName, i, r) && Tools.IsOptionalTool(i, materialSubGroupName) && Tools.IsNonUniversalToolPresent(i, addedTools, false))
                        {
                            addedTools.Add(i);
                        }
                    }
                }
            }
            return addedTools;
        }

        /// <summary>
        /// Gets the list of indexes of the tools by name of the sub group.
        /// </summary>
        /// <param name="toolGroup">The tool group.</param>
        /// <param name="subgroup">The subgroup.</param>
        /// <param name="materialID">The material ID.</param>
        /// <param name="useGrindingToolsOnly"> -1 to use all tools (except grinding), 1 to use grinding tools only, 0 to exclude grinding tools</param>
        /// <returns>
        /// Returns the list of indexes of the optional tools.
        /// </returns>
        public static List<int> GetToolsByToolGroup(int toolGroup, string machineCode, CAMMaterialSubgroup? subgroup, int materialID, int useGrindingToolsOnly = -1)
        {
            List<int> addedTools = new List<int>();

            for (int i = 0; i < Tools.CNCTools.Length; i++)
            {
                // Measuring pins, the imes probe and cam number 39 are never offered. The name
                // test "Messpin" matches by name, while the other probes match by cam number.
                if (!(Tools.GetToolName(i) == "Messpin"
                            || Tools.CNCTools[i].ToolCamNumber == (int)ToolNr1010.imes
                            || Tools.CNCTools[i].ToolCamNumber == (int)ToolNr1010.MESSPIN_SLM
                            || Tools.CNCTools[i].ToolCamNumber == (int)ToolNr1010.MESSPIN_BLUEMILTEC
                            || Tools.CNCTools[i].ToolCamNumber == 39
                   )
                            && Tools.IsPartOfTheKnownToolGroup(toolGroup, i, subgroup, useGrindingToolsOnly, materialID)
                            && Tools.IsNonUniversalToolPresent(i, addedTools, true)
                            && Tools.IsToolUsedOnMachine(i, machineCode)
                            && !addedTools.Contains(i))
                {
                    int camNumber = Tools.CNCTools[i].ToolCamNumber;
                    switch (camNumber)
                    {
                        // The 35 mm (1010-series) roughing and occlusal-finishing entries are
                        // swapped for their base ToolNr counterparts, so the list holds the base
                        // tool index. If no base tool exists, FindIndex returns -1 and -1 is
                        // added.
                        case (int)ToolNr1010.Roughing:
                            {
                                int roughingIndex = Array.FindIndex(Tools.CNCTools, (tool) => tool.ToolCamNumber == (int)ToolNr.Roughing);
                                if (!addedTools.Contains(roughingIndex))
                                {
                                    addedTools.Add(roughingIndex);
                                }
                            }
                            break;
                        case (int)ToolNr1010.FinishOcclusal:
                            {
                                int finishOcclusalIndex = Array.FindIndex(Tools.CNCTools, (tool) => tool.ToolCamNumber == (int)ToolNr.FinishOcclusal);
                                if (!addedTools.Contains(finishOcclusalIndex))
                                {
                                    addedTools.Add(finishOcclusalIndex);
                                }
                            }
                            break;
                        // The Microlution D2 variants map to the MILLBOX tools rather than their
                        // own entries. The same -1 rule applies when no match is found.
                        case (int)ToolNr1010.Roughing_MICROLUTION_D2:
                            {
                                int roughingIndex = Array.FindIndex(Tools.CNCTools, (tool) => tool.ToolCamNumber == (int)ToolNr.Roughing_MILLBOX);
                                if (!addedTools.Contains(roughingIndex))
                                {
                                    addedTools.Add(roughingIndex);
                                }
                            }
                            break;
                        case (int)ToolNr1010.FinishOcclusal_MICROLUTION_D2:
                            {
                                int finishOcclusalIndex = Array.FindIndex(Tools.CNCTools, (tool) => tool.ToolCamNumber == (int)ToolNr.FinishOcclusal_MILLBOX);
                                if (!addedTools.Contains(finishOcclusalIndex))
                                {
                                    addedTools.Add(finishOcclusalIndex);
                                }
                            }
                            break;
                        default:
                            addedTools.Add(i);
                            break;
                    }
                }
            }
            return addedTools;
        }

        private static bool IsToolUsedOnMachine(int toolIndex, string machineCode)
        {
            foreach (string MachineModl in Tools.CNCTools[toolIndex].MachineModels)
            {
                if (MachineModl == machineCode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Defines a tool by setting its parameters.
        /// </summary>
        /// <param name="Tool">The tool object that should be overwritten</param>
        /// <param name="i">Tool number that uniquely defines this tool in the list</param>
        private static void DefineT(ref Tool Tool, short i)
        {
            Tool.SetParameter(HK.T.Nr, i);
            Tool.SetParameter(HK.T.DShaft, 3);
            Tool.SetParameter(HK.T.ConeStart, 0);
            Tool.SetParameter(HK.T.ToolName, "?");

            // The 35 mm series uses a 23 mm collet and all others use 25. Some CoCr and
            // glass-ceramic tools override this below with 20 or 22.
            if (Tools.GetToolLen() == 35)
            {
                Tool.SetParameter(HK.T.LCollet, 23);
            }
            else // M4 M5 D2 D1 BM (Engines Hermle und Microlution)
            {
                Tool.SetParameter(HK.T.LCollet, 25);
            }

            // ToolNr values with no case here keep only the defaults, including the name "?" and
            // shaft diameter 3, but get no D, Typ or lS.
            switch (i)
            {
                case (int)ToolNr.T2_5:          // F 25
                    Tool.SetParameter(HK.T.ToolName, "F25");
                    Tool.SetParameter(HK.T.D, 2.5);
                    Tool.SetParameter(HK.T.Typ, 0);
                    Tool.SetParameter(HK.T.lS, 16);
                    Tool.SetParameter(HK.T.LCuttingEdge, 5);
                    break;
                case (int)ToolNr.T2_0:          //  R20
                    Tool.SetParameter(HK.T.ToolName, "R20");
                    Tool.SetParameter(HK.T.D, 2);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 15);
                    Tool.SetParameter(HK.T.LCuttingEdge, 3);
                    break;
                case (int)ToolNr.T1_0:
                    Tool.SetParameter(HK.T.ToolName, "R10");
                    Tool.SetParameter(HK.T.D, 1);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 16);
                    Tool.SetParameter(HK.T.LCuttingEdge, 1);
                    break;
                case (int)ToolNr.T1_2:          // F 12
                    Tool.SetParameter(HK.T.ToolName, "F12");
                    Tool.SetParameter(HK.T.D, 1.2);
                    Tool.SetParameter(HK.T.Typ, 0);
                    Tool.SetParameter(HK.T.lS, 16);
                    Tool.SetParameter(HK.T.LCuttingEdge, 1);
                    break;
                case (int)ToolNr.T0_6:          // R 06
                    Tool.SetParameter(HK.T.ToolName, "R06");
                    Tool.SetParameter(HK.T.D, 0.6);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 3.1);
                    Tool.SetParameter(HK.T.LCuttingEdge, 1);
                    Tool.SetParameter(HK.T.ConeStart, 6);
                    break;
                case (int)ToolNr.T0_3:          // R 03
                    Tool.SetParameter(HK.T.ToolName, "R03");
                    Tool.SetParameter(HK.T.D, 0.3);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 1);
                    Tool.SetParameter(HK.T.LCuttingEdge, 0.9);
                    Tool.SetParameter(HK.T.ConeStart, 16);
                    break;
                case (int)ToolNr.T2_5_CoCr:     // R25 CoCr
                    Tool.SetParameter(HK.T.ToolName, "R25_CoCr");
                    Tool.SetParameter(HK.T.D, 2.5);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 16);
                    Tool.SetParameter(HK.T.LCuttingEdge, 10);
                    Tool.SetParameter(HK.T.LCollet, 20);
                    break;
                case (int)ToolNr.T2_0_CoCr:     // R20 CoCr
                    Tool.SetParameter(HK.T.ToolName, "R20_CoCr");
                    Tool.SetParameter(HK.T.D, 2);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 12);
                    Tool.SetParameter(HK.T.LCuttingEdge, 5);
                    Tool.SetParameter(HK.T.LCollet, 20);
                    break;
                case (int)ToolNr.T1_0_CoCr:     // R10 CoCr
                    Tool.SetParameter(HK.T.ToolName, "R10_CoCr");
                    Tool.SetParameter(HK.T.D, 1);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 8);
                    Tool.SetParameter(HK.T.LCuttingEdge, 2);
                    Tool.SetParameter(HK.T.LCollet, 20);
                    break;
                case (int)ToolNr.T1_2_CoCr:     // F12 CoCr
                    Tool.SetParameter(HK.T.ToolName, "F12_CoCr");
                    Tool.SetParameter(HK.T.D, 1.2);
                    Tool.SetParameter(HK.T.Typ, 0);
                    Tool.SetParameter(HK.T.lS, 8);
                    Tool.SetParameter(HK.T.LCuttingEdge, 4);
                    Tool.SetParameter(HK.T.LCollet, 20);
                    break;
                case (int)ToolNr.T0_6_CoCr:     // R06 CoCr
                    Tool.SetParameter(HK.T.ToolName, "R06_CoCr");
                    Tool.SetParameter(HK.T.D, 0.6);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 1.2);
                    Tool.SetParameter(HK.T.LCuttingEdge, 0.5);
                    Tool.SetParameter(HK.T.ConeStart, 4);
                    Tool.SetParameter(HK.T.LCollet, 20);
                    break;
                case (int)ToolNr.T6_0:          // HSK
                    Tool.SetParameter(HK.T.ToolName, "S16");
                    Tool.SetParameter(HK.T.D, 1.6);
                    // Typ 3 is the type that CountToolTypes lists as the torus mill.
                    Tool.SetParameter(HK.T.Typ, 3); // Spieldorn
                    Tool.SetParameter(HK.T.lS, 5);
                    Tool.SetParameter(HK.T.LCuttingEdge, 1);
                    Tool.SetParameter(HK.T.ConeStart, 1);
                    break;
                case (int)ToolNr.T3_0:
                    Tool.SetParameter(HK.T.ToolName, "R30");
                    Tool.SetParameter(HK.T.D, 3);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 20);
                    Tool.SetParameter(HK.T.LCuttingEdge, 19);
                    break;
                case (int)ToolNr.T1_0_GK:       // R 10 für Glaskeramik
                    Tool.SetParameter(HK.T.ToolName, "R10_GK");
                    Tool.SetParameter(HK.T.D, 1);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 8.1);
                    Tool.SetParameter(HK.T.LCuttingEdge, 8);
                    Tool.SetParameter(HK.T.LCollet, 22);
                    break;
                case (int)ToolNr.T0_6_GK:       // R 0.6 für Glaskeramik
                    Tool.SetParameter(HK.T.ToolName, "R06_GK");
                    Tool.SetParameter(HK.T.D, 0.6);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 0.5);
                    Tool.SetParameter(HK.T.LCuttingEdge, 0.4);
                    Tool.SetParameter(HK.T.ConeStart, 6);
                    Tool.SetParameter(HK.T.LCollet, 22);
                    break;
                case (int)ToolNr.T1_2_GK:       // Torus für Glaskeramik
                    Tool.SetParameter(HK.T.ToolName, "T12_GK");
                    Tool.SetParameter(HK.T.D, 1.2);
                    Tool.SetParameter(HK.T.Typ, 2);
                    Tool.SetParameter(HK.T.lS, 7.9);
                    Tool.SetParameter(HK.T.LCuttingEdge, 7.8);
                    Tool.SetParameter(HK.T.CornerRadius, 0.25);
                    Tool.SetParameter(HK.T.LCollet, 22);
                    break;
                case (int)ToolNr.T0_5:          // F 05
                    Tool.SetParameter(HK.T.ToolName, "F05");
                    Tool.SetParameter(HK.T.D, 0.5);
                    Tool.SetParameter(HK.T.Typ, 0);
                    Tool.SetParameter(HK.T.lS, 3.5);
                    Tool.SetParameter(HK.T.LCuttingEdge, 1);
                    break;
                case (int)ToolNr.T0_6_Torus_GK: // Torus für Glaskeramik
                    Tool.SetParameter(HK.T.ToolName, "T06_GK");
                    Tool.SetParameter(HK.T.D, 0.68);
                    Tool.SetParameter(HK.T.Typ, 2);
                    Tool.SetParameter(HK.T.lS, 3.5);
                    Tool.SetParameter(HK.T.LCuttingEdge, 3);
                    Tool.SetParameter(HK.T.CornerRadius, 0.25);
                    Tool.SetParameter(HK.T.LCollet, 22);
                    break;
                case (int)ToolNr.T2_4_GK:       // R24 für Glaskeramik
                    Tool.SetParameter(HK.T.ToolName, "R24_GK");
                    Tool.SetParameter(HK.T.D, 2.4);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 15.6);
                    Tool.SetParameter(HK.T.LCuttingEdge, 15);
                    Tool.SetParameter(HK.T.CornerRadius, 1.15);
                    Tool.SetParameter(HK.T.LCollet, 22);
                    break;
                case (int)ToolNr.T2_4:          // R24
                    Tool.SetParameter(HK.T.ToolName, "R24");
                    Tool.SetParameter(HK.T.D, 2.4);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 18.2);
                    Tool.SetParameter(HK.T.LCuttingEdge, 18);
                    break;
                case (int)ToolNr.T2_0_Torus:    // F20
                    Tool.SetParameter(HK.T.ToolName, "F20");
                    Tool.SetParameter(HK.T.D, 2);
                    Tool.SetParameter(HK.T.Typ, 0);
                    Tool.SetParameter(HK.T.lS, 18.2);
                    Tool.SetParameter(HK.T.LCuttingEdge, 18);
                    Tool.SetParameter(HK.T.CornerRadius, 1);
                    break;
                case (int)ToolNr.T1_0K:         // R1.0 K Kugelfräser
                    Tool.SetParameter(HK.T.ToolName, "R10K");
                    Tool.SetParameter(HK.T.D, 1);
                    Tool.SetParameter(HK.T.Typ, 1);
                    Tool.SetParameter(HK.T.lS, 3.5);
                    Tool.SetParameter(HK.T.LCuttingEdge, 3);
                    break;
                case (int)ToolNr.T0_5_CoCr:     // F05 CoCr
                    Tool.SetParameter(HK.T.ToolName, "F05_CoCr");
                    Tool.SetParameter(HK.T.D, 0.5);
                    Tool.SetParameter(HK.T.Typ, 0);
                    Tool.SetParameter(HK.T.lS, 3);
                    Tool.SetParameter(HK.T.LCuttingEdge, 1.5);
                    Tool.SetParameter(HK.T.LCollet, 20);
                    break;
                case (int)ToolNr.T1_0_Torus_CoCr:    // T10 CoCr Torus
                    Tool.SetParameter(HK.T.ToolName, "T10_CoCr");
                    Tool.SetParameter(HK.T.D, 1);
                    Tool.SetParameter(HK.T.Typ, 2);
                    Tool.SetParameter(HK.T.lS, 8);
                    Tool.SetParameter(HK.T.LCuttingEdge, 3);
                    Tool.SetParameter(HK.T.LCollet, 20);
                    Tool.SetParameter(HK.T.CornerRadius, 0.08);
                    break;
                case (int)ToolNr.T1_5_Torus_CoCr:    // T15 CoCr Torus
                    Tool.SetParameter(HK.T.ToolName, "T15_CoCr");
                    Tool.SetParameter(HK.T.D, 1.5);
                    Tool.SetParameter(HK.T.Typ, 2);
                    Tool.SetParameter(HK.T.lS, 12);
                    Tool.SetParameter(HK.T.LCuttingEdge, 4);
                    Tool.SetParameter(HK.T.LCollet, 20);
                    Tool.SetParameter(HK.T.CornerRadius, 0.1);
                    break;
                default:
                    break;
            }
        }

        #region Nested Types

        /// <summary>
        /// Helps to build the tool definition table with maximal four parameters.
        /// </summary>
        private struct ToolSet
        {
            /// <summary>
            /// Number of the tool as it is defined in the machinery software.
            /// </summary>
            public short CAMNr;

            /// <summary>
            /// Tool name shortcut.
            /// </summary>
            public string TN;

            /// <summary>
            /// Tool type.
            /// </summary>
            /// <remarks>0 = milling disc, 1 = spherical milling disc, 2 = Torus milling tool.</remarks>
            public short Typ;

            /// <summary>
            /// Tool diameter.
            /// </summary>
            public float D;
        } ;
        #endregion
    }
}
