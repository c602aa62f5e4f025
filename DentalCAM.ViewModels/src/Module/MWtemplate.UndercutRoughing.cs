/*
 * Writes one XML `<cycle>` element for an undercut roughing pass to the given writer. The values
 * come from the operation parameters (fB), the tool, the work parameters (W), the current material
 * and blank from Nesting, and the global Mill.mGS state. The element is written top to bottom in a
 * fixed order: rates, advanced feed, tool, gouge checks, general parameters, machining surfaces,
 * pattern with undercut settings, links, tool axis and spindle. Everything written after the
 * advanced feed block can be cut off by an early return. Typ picks the variant: Typ 0 adds
 * containments, start and end heights and a draft angle, while Typ 4 marks the cycle as a finish
 * and drops several surfaces. Each call that reaches the tool definition also advances the shared
 * Mill.mGS.RoughCounter.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {


        /// <summary>
        /// Typ selects the cycle variant: 0 adds containments, heights and draft angles, and 4
        /// marks a finish cycle. RZE is read only as the clearance height, and only when
        /// Mill.mGS.ReducedRoughHeight is 1. fB and Tool are handed on by ref to DefineTool,
        /// SetSpindle and the other helpers, so those helpers write into the same open element at
        /// the point where they are called.
        /// </summary>
        private static void Create_Undercut_Roughing_32(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W, ref float RZE)
        {
            // Attribute text appended to the machining_direction element; it holds the reverse
            // flag only when X_Angle is 1 and is empty otherwise.
            string reverseAttribute;
            // Filled by MW_DataGen.GetPath only in the fit-based heights branch, where the Z of
            // its second point sets the start height.
            P3D[] pathPoints = null;
            // These two lengths and the next one serve only as ref arguments to
            // Material.MaterialHasSpecialBlank; nothing in this method reads them back.
            float minDynamicBlankLength = 0.0f;
            float maxDynamicBlankLength = 0.0f;
            fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString();
            // Scratch value reused in turn for the second tolerance, the containment offsets, the
            // reduced start height and the link rapid distance.
            float value;
            // The tool diameter minus twice Material.GetAmA_Rest(). For example, D 2.0 with a rest
            // of 0.1 gives 1.8. The plan-blank containment offset reads the raw D instead.
            float toolDiameter;
            // Receives only the TryParse output. What counts everywhere is whether MinCClampPointX
            // parses as a float, and a null parameter gives a null string, which fails the parse.
            float clampPointX;
            // 0 selects the Offset rough type and any other value selects adaptive. Separately, 1
            // forces direct inside-region links. Convert.ToByte throws for values outside 0 to
            // 255.
            byte objectAperture = Convert.ToByte(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ObjectAperture));
            // X_Angle 1 is the side that also gets the MP1 surface, the PSG and PDL surfaces, a +3
            // instead of -3 for the UBG move and the extrude curve Z, and the negated HSC_Zval
            // height.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                reverseAttribute = " reverse=\"true\"";
            }
            else
            {
                reverseAttribute = "";
            }
            // Only Typ 4 carries type="finish"; every other Typ writes a cycle tag with just the
            // name taken from X_Number.
            if (Typ == 4)
            {
                writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() + "\" type=\"finish\">");
            }
            else
            {
                writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() + "\">");
            }
            // Exact string match. These two names also get a dhc block at the end of the pattern.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R20_180" || fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R20_0")
            {
                writer.WriteLine(AddTab(2) + "<api_param name=\"MachParam.TpCalculationMethodsParams.TriangleMeshBasedTpCalcParams.DynamicHolderCollCtrlParams.ShaftClearance\">0</api_param>");
                writer.WriteLine(AddTab(2) + "<api_param name=\"MachParam.TpCalculationMethodsParams.TriangleMeshBasedTpCalcParams.DynamicHolderCollCtrlParams.ArborClearance\">0.07</api_param>");
                writer.WriteLine(AddTab(2) + "<api_param name=\"MachParam.TpCalculationMethodsParams.TriangleMeshBasedTpCalcParams.DynamicHolderCollCtrlParams.HolderClearance\">0.1</api_param>");
            }
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all use the same X_VS value after FP.CheckHSCParameter,
            // rounded to a whole number with Math.Round's default to-even rule, so 1234.6 becomes
            // 1235 and 1234.5 becomes 1234.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round((double)FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round((double)FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round((double)FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            // For a grinding-strategy material with a front tooth cavity, the cycle is closed and
            // the method stops here. Nothing after the advanced feed block is written for this
            // cycle: no tool, checks, pattern, links or spindle.
            if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)) && W.GetIsFrontToothCavity(1) == 1)
            {
                writer.WriteLine(AddTab(1) + "</cycle>");
                return;
            }
            // Computed only after the early return, so a cycle closed there never reaches
            // DefineTool or touches RoughCounter.
            toolDiameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - (Material.GetAmA_Rest() * 2.0f);
            // DefineTool receives the reduced diameter, not the raw D from the tool.
            DefineTool(writer, ref Tool, ref fB, ref toolDiameter, 0f);
            // The first gouge check always lists coping and drops. The other surfaces added here
            // depend on material, nest bar and disk flags.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            // The same IOP and single-protective-disk-job test also adds STL_IOB1 as a machining
            // surface further down. Both places must change together.
            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1 && Mill.mGS.ProtDiskJobCount == 1)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>STL_IOB1</check_surf>");
            }
            // Nest_SB_On 1 also adds SinSteg as a machining surface. It raises the arbor clearance
            // to 0.1 unless the disk is a Caldefen disk.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
            }
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
            // Pins are gouge-checked whenever the material has a bar. The pins machining surface
            // further down additionally requires Typ not 4, 6 or 8.
            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            }
            // Both helpers write to the same writer while this gouge_check is open, so whatever
            // they emit lands inside it, between the fixed surfaces and the blank checks.
            AddSV(writer);
            AddSonderMachining_Caldefen(writer, ref fB);
            // For non-Caldefen disks the blank surfaces are collision-checked here. A Caldefen
            // disk instead gets IVCS0, blank_collcheck and RestBlank as machining surfaces.
            if (Caldefen.IsCaldefenDisk(0) == 0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");
                // A parsable MinCClampPointX picks the closed blank collision surface. A missing,
                // empty or non-numeric value picks the open one.
                if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out clampPointX))
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
                }
                writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");
            }
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            // Exact match on four names; only these make the collision check treat the tool as
            // infinitely long.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R25_0" || fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R25_180" || fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R20_0" || fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R20_180")
            {
                writer.WriteLine(AddTab(3) + "<extend_tool_to_infinity>true</extend_tool_to_infinity>");
            }
            // Links are kept inside the LC curve and checked for collisions; LC is not treated as
            // a hole.
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
            // Arbor clearance: the Caldefen disk gets 0.3, an active nest bar 0.1, anything else
            // 0.05. The checks are in this order, so Caldefen wins when both apply.
            if (Caldefen.IsCaldefenDisk(0) == 1)
            {
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.3</clearance_arbor>");
            }
            else if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.1</clearance_arbor>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.05</clearance_arbor>");
            }
            // GetCutTolerance with 1 feeds the gouge check tolerances; the general cut_tolerance
            // below uses 0.
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            // This second, blank-only gouge check applies only when the material is neither a plan
            // blank nor prefab-ab.
            if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1, true)) == 0 && Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
                writer.WriteLine(AddTab(2) + "<gouge_check>");
                writer.WriteLine(AddTab(3) + "<status>true</status>");
                writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
                writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
                writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
                if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out clampPointX))
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
                }
                // Nest bar on with bar type 3 adds the SB collision surface. The same pair later
                // adds the SH hole containment for Typ 0.
                if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1 && Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
                }
                writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
                value = GetCutTolerance(ref fB, 1);
                writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(value.ToString() + "</tolerance>"));
                writer.WriteLine(AddTab(2) + "</gouge_check>");
            }
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments).ToString() == "" || Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments).ToString()) > 0)
                {
                    writer.WriteLine(AddTab(2) + "<gouge_check>");
                    writer.WriteLine(AddTab(3) + "<status>true</status>");
                    writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
                    writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
                    writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
                    writer.WriteLine(AddTab(3) + "<check_surf>Geschiebe</check_surf>");
                    // Attachment hits retract along the tool axis, and the surface is thickened by
                    // BorderAddition.
                    writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
                    writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(BorderAddition) + "</thickness>");
                    writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
                    writer.WriteLine(AddTab(2) + "</gouge_check>");
                }
            }
            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // The offset is the operation contour offset plus the material's general contour
            // offset. For example, 0.02 plus 0.01 writes 0.03.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + "</offset>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            // This condition appears three times: here it defines the extrude_mesh, further down
            // it adds extrude_mesh as a contained machining surface, and in the pattern it writes
            // the extrude_curve and extrude_closed_curve that this block names. All three must
            // stay identical.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out clampPointX) && Typ == 0)
            {
                writer.WriteLine(AddTab(2) + "<extrude_mesh>");
                writer.WriteLine(AddTab(3) + "<type>linear_extrude</type>");
                writer.WriteLine(AddTab(3) + "<name>extrude_mesh</name>");
                writer.WriteLine(AddTab(3) + "<extrusion_curve_tolerance>0.01</extrusion_curve_tolerance>");
                writer.WriteLine(AddTab(3) + "<curve_3d>");
                writer.WriteLine(AddTab(4) + "<name>extrude_curve</name>");
                writer.WriteLine(AddTab(3) + "</curve_3d>");
                writer.WriteLine(AddTab(3) + "<extrude_direction x=\"0\" y=\"1\" z=\"0\"/>");
                writer.WriteLine(AddTab(3) + "<project_direction x=\"0\" y=\"0\" z=\"1\"/>");
                // The extrusion reaches 55 on both sides along Y, matching the ±55 extent of the
                // manual curves in the pattern.
                writer.WriteLine(AddTab(3) + "<positive_distance>55</positive_distance>");
                writer.WriteLine(AddTab(3) + "<negative_distance>55</negative_distance>");
                writer.WriteLine(AddTab(2) + "</extrude_mesh>");
            }
            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1 && Mill.mGS.ProtDiskJobCount == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>STL_IOB1</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // Caldefen disks machine the blank surfaces directly; this mirrors the skipped blank
            // gouge checks above.
            if (Caldefen.IsCaldefenDisk(0) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>IVCS0</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>blank_collcheck</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>RestBlank</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // The Proficad helper writes its output here, among the machining surfaces.
            AddSonderMachining_Proficad(writer, ref fB, 0);
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>SinSteg</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // A null fit count skips the block. An empty string counts as having fits, as does any
            // numeric value above 0.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" || Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                {
                    // PSG is machined only when the material has a protective belt, the cycle is
                    // not a finish (Typ 4) and X_Angle is 1.
                    if (Convert.ToInt32(Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID(-1, true))) == 1 && Typ != 4 && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }
            }
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                // Inside this branch X_Angle is 1, so the surface name written is MP1.
                writer.WriteLine(AddTab(3) + "<name>MP" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)?.ToString() + "</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // Typ 4, 6 and 8 never machine the pins, even when the material has a bar.
            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0 && Typ != 4 && Typ != 6 && Typ != 8)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>pins</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, true)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>pinG</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // PDL needs a non-finish cycle on angle 1 with remaining surface on, fitting off and
            // fits present, the reverse of the fit case that writes the C containment.
            if (Typ != 4 && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1 && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 1 && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 0 && W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>PDL</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }
            // Convert.ToInt32 of a null parameter gives 0, so a missing drilling count writes
            // neither BD surface.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // Prefab-ab material adds Bbgr, a shifted UBG and Wsr.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>Bbgr</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                // UBG is moved by -3 on angle 0 and by +3 otherwise, the same sign rule as the
                // extrude curve Z in the pattern.
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-3) + "</move>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(3) + "</move>");
                }
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>Wsr</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // The extrude_mesh surface is kept outside B01 shrunk by 0.9 (a hole) and inside the
            // closed square curve.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out clampPointX) && Typ == 0)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>extrude_mesh</name>");
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>B01</name>");
                writer.WriteLine(AddTab(4) + "<offset>-0.9</offset>");
                writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>extrude_closed_curve</name>");
                writer.WriteLine(AddTab(4) + "<offset>0</offset>");
                writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // A reduced rough height turns the blank off here. It also switches the start height
            // to HSC_Zval and the link clearance to RZE.
            if (Mill.mGS.ReducedRoughHeight == 1)
            {
                writer.WriteLine(AddTab(2) + "<use_blank>false</use_blank>");
            }
            else
            {
                writer.WriteLine(AddTab(2) + "<use_blank>true</use_blank>");
            }
            writer.WriteLine(AddTab(2) + "<undercuts_check_surf>");
            writer.WriteLine(AddTab(3) + "<name>blank_collcheck</name>");
            writer.WriteLine(AddTab(2) + "</undercuts_check_surf>");
            // Appends the reverse attribute chosen from X_Angle at the start.
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + reverseAttribute + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction type=\"machining_direction\" />");
            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            // Defines the curves referenced by the extrude_mesh. The extrusion line runs from x 55
            // to x -55 at y 0, and the closed curve is a 110 by 110 square at z 0 that repeats its
            // first point to close.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out clampPointX) && Typ == 0)
            {
                writer.WriteLine(AddTab(3) + "<manual_curve>");
                writer.WriteLine(AddTab(4) + "<name>extrude_curve</name>");
                // The line sits at z -3 on angle 0 and at z 3 on any other angle.
                int curveZ = Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0 ? -3 : 3;
                writer.WriteLine(AddTab(4) + $"<point x=\"55\" y=\"0\" z=\"{curveZ}\"/>");
                writer.WriteLine(AddTab(4) + $"<point x=\"-55\" y=\"0\" z=\"{curveZ}\"/>");
                writer.WriteLine(AddTab(3) + "</manual_curve>");
                writer.WriteLine(AddTab(3) + "<manual_curve>");
                writer.WriteLine(AddTab(4) + "<name>extrude_closed_curve</name>");
                writer.WriteLine(AddTab(4) + "<point x=\"55\" y=\"55\" z=\"0\"/>");
                writer.WriteLine(AddTab(4) + "<point x=\"-55\" y=\"55\" z=\"0\"/>");
                writer.WriteLine(AddTab(4) + "<point x=\"-55\" y=\"-55\" z=\"0\"/>");
                writer.WriteLine(AddTab(4) + "<point x=\"55\" y=\"-55\" z=\"0\"/>");
                writer.WriteLine(AddTab(4) + "<point x=\"55\" y=\"55\" z=\"0\"/>");
                writer.WriteLine(AddTab(3) + "</manual_curve>");
            }
            // The pattern type name is looked up by GetMwFbName from X_Typ converted to a short.
            writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ))) + "</type>");
            writer.WriteLine(AddTab(3) + "<consider_tool_diameter>true</consider_tool_diameter>");
            // The undercut settings are fixed: 3+2-axis with at most 20 degrees of tilt, ignoring
            // undercuts shallower than 0.02, ordered top to bottom.
            writer.WriteLine(AddTab(3) + "<undercuts>");
            writer.WriteLine(AddTab(4) + "<status>true</status>");
            writer.WriteLine(AddTab(4) + "<check_surfaces>true</check_surfaces>");
            writer.WriteLine(AddTab(4) + "<type>3plus2_axis</type>");
            writer.WriteLine(AddTab(4) + "<max_tilt_angle>20</max_tilt_angle>");
            writer.WriteLine(AddTab(4) + "<min_undercut_depth>0.02</min_undercut_depth>");
            writer.WriteLine(AddTab(4) + "<top_to_bottom_ordering>true</top_to_bottom_ordering>");
            writer.WriteLine(AddTab(4) + "<collision_based_visibility_check>true</collision_based_visibility_check>");
            writer.WriteLine(AddTab(3) + "</undercuts>");
            // Convert.ToByte of a null parameter gives 0, so a missing tilt flag writes no 3D
            // draft angle.
            if (Typ == 0 && Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<draft_angle_3d>true</draft_angle_3d>");
            }
            if (Typ == 0 && Mill.mGS.RoughCounter > 0)
            {
                Material.GetStrategieID(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1));
            }
            // Advanced on every call that gets past the early return, whatever Typ is. The byte
            // cast wraps, so 255 becomes 0.
            Mill.mGS.RoughCounter = (byte)(Mill.mGS.RoughCounter + 1);
            writer.WriteLine(AddTab(3) + "<stock_clearance_percent>20</stock_clearance_percent>");
            if (objectAperture == 0)
            {
                writer.WriteLine(AddTab(3) + "<rough_type>Offset</rough_type>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<rough_type>adaptive</rough_type>");
            }
            writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            // Only Typ 0 writes containments, heights and a draft angle; other types go straight
            // to stepover and depth step.
            if (Typ == 0)
            {
                // Set when the fit-based C containment was written. The B01 or BC01 containment is
                // then left out.
                bool fitContainment = false;
                // Remaining surface off, fitting on and fits present (empty text or a count above
                // 0) bound the pass to curve C offset by X_Offset2DCurve.
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0 && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 1 && W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
                {
                    if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                        writer.WriteLine(AddTab(4) + "<name>C</name>");
                        value = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve));
                        writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(value) + "</offset>");
                        writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                        writer.WriteLine(AddTab(3) + "</containment>");
                        fitContainment = true;
                    }
                }
                if (!fitContainment)
                {
                    // The open tag, the name and the closing tag below are always written; the
                    // condition only selects the offset formula. A change to either condition has
                    // to be made in both places.
                    if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1, true)) == 0 || Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(-1, true), Convert.ToInt16(Nesting.GetBlankID()), ref minDynamicBlankLength, ref maxDynamicBlankLength) == 1)
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                    }
                    // Typ is always 0 inside this block, so only the clamp point parse decides
                    // between BC01 and B01.
                    if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out clampPointX) && Typ == 0)
                    {
                        writer.WriteLine(AddTab(4) + "<name>BC01</name>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(4) + "<name>B01</name>");
                    }
                    // This must stay the same as the condition tested before <containment> above, so
                    // that the chosen offset formula belongs to the element that was opened.
                    if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1, true)) == 0 || Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(-1, true), Convert.ToInt16(Nesting.GetBlankID()), ref minDynamicBlankLength, ref maxDynamicBlankLength) == 1)
                    {
                        // A substring test, so any name containing R20_PDSFF_180 matches. The
                        // offset is the negated shaft value plus half the reduced diameter minus
                        // 0.5. For example, shaft 6 and diameter 1.8 give -6 + 0.9 - 0.5 = -5.6.
                        if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("R20_PDSFF_180"))
                        {
                            value = (FP.MWwvShaft(ref W, null) * -1f) + (toolDiameter / 2f) - 0.5f;
                        }
                        else
                        {
                            // Negative half of the reduced diameter, minus 0.03, plus
                            // X_Offset2DCurve. For example, diameter 1.8 and offset 0.1 give -0.9
                            // - 0.03 + 0.1 = -0.83.
                            value = (float)((toolDiameter / -2f) - 0.03 + Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)));
                        }
                        writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(value) + "</offset>");
                    }
                    else
                    {
                        // A plan blank without a special blank uses the raw tool D and a positive
                        // half diameter. For example, D 2.0 and offset 0.1 give 1.0 - 0.05 + 0.1 =
                        // 1.05.
                        value = (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2f - 0.05f + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)));
                        writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(value) + "</offset>");
                    }
                    writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");
                    // R20_PDS_180 is not a substring of R20_PDSFF_180, so at most one of the two
                    // name-specific rules applies. This one adds curve C as a hole with offset -1.
                    if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("R20_PDS_180"))
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                        writer.WriteLine(AddTab(4) + "<name>C</name>");
                        value = -1.0f;
                        writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(value) + "</offset>");
                        writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                        writer.WriteLine(AddTab(3) + "</containment>");
                    }
                }
                if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1 && Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
                {
                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>SH</name>");
                    // The SH hole is offset by half the raw D plus 0.05. For example, D 2.0 gives
                    // 1.05.
                    writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2f + 0.05) + "</offset>");
                    writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");
                }
            }
            bool heightsFromFits = false;
            if (Typ == 0 && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0 && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 1 && W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                {
                    // GetPath fills pathPoints from the CaC.stl path. The start height is the
                    // negated Z of the second point plus BorderAddition, so Z -4.2 with 0.1 gives
                    // 4.3.
                    MW_DataGen.GetPath(ref pathPoints, "CaC.stl");
                    writer.WriteLine(AddTab(3) + "<heights start=\"" + SetDecPunkt((pathPoints[1].Z * -1.0f) + BorderAddition) + "\" end=\"coping_min_mach\"/>");
                    heightsFromFits = true;
                }
            }
            // Any cycle with Typ other than 0 writes no heights element at all.
            if (Typ == 0 && !heightsFromFits)
            {
                // Material ID 23 always runs from the blank top to a fixed end of -10, taking
                // precedence over the reduced height.
                if (Nesting.GetMaterialID(-1, true) == 23)
                {
                    writer.WriteLine(AddTab(3) + "<heights start=\"blank_max_mach\" end=\"" + SetDecPunkt(-10) + "\"/>");
                }
                else if (Mill.mGS.ReducedRoughHeight == 1)
                {
                    // HSC_Zval is indexed by the X_Angle value, and the depth step is subtracted.
                    // On angle 0, Zval[0] 5 and step 0.3 give 4.7. On angle 1 the value is negated
                    // first, so Zval[1] -8 gives 8 - 0.3 = 7.7.
                    if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                    {
                        value = Mill.mGS.HSC_Zval[Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle))] - Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
                    }
                    else
                    {
                        value = Mill.mGS.HSC_Zval[Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle))] * -1.0f - Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
                    }
                    writer.WriteLine(AddTab(3) + "<heights start=\"" + SetDecPunkt(value) + "\" end=\"coping_min_mach\"/>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<heights start=\"blank_max_mach\" end=\"coping_min_mach\"/>");
                }
            }
            // The stepover is X_PathSpacing, and the depth step uses the same X_Deliver value that
            // the reduced height and link rapid distance use.
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) + "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) + "</depth_step>");
            if (Typ == 0)
            {
                // Heavy metal gets a 3 degree draft angle and other materials 2.5, written only
                // for Typ 0.
                if (Material.MaterialIsHeavyMetal(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    writer.WriteLine(AddTab(3) + "<draft_angle>" + SetDecPunkt(3) + "</draft_angle>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<draft_angle>" + SetDecPunkt(2.5) + "</draft_angle>");
                }
            }
            writer.WriteLine(AddTab(3) + "<ramps>");
            writer.WriteLine(AddTab(4) + "<angle>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_RampAngle)) + "</angle>");
            writer.WriteLine(AddTab(4) + "<length>80</length>");
            writer.WriteLine(AddTab(4) + "<type>helical</type>");
            writer.WriteLine(AddTab(3) + "</ramps>");
            writer.WriteLine(AddTab(3) + "<cut_method>one_way</cut_method>");
            writer.WriteLine(AddTab(3) + "<one_way_dir>climb</one_way_dir>");
            writer.WriteLine(AddTab(3) + "<cut_method>zigzag</cut_method>");
            // NBA prostheses always machine flat areas. Corner pegs are removed only when that
            // does not apply, X_MillFlatlands is 1 and the cycle is not a finish, so the two are
            // never written together.
            if (Material.MaterialIsProsthesesNBA(Nesting.GetMaterialID(-1, true)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<machine_flatlands>true</machine_flatlands>");
            }
            else if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_MillFlatlands)) == 1 && Typ != 4)
            {
                writer.WriteLine(AddTab(3) + "<remove_corner_pegs>true</remove_corner_pegs>");
            }
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R20_180" || fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R20_0")
            {
                writer.WriteLine(AddTab(3) + "<dhc>");
                writer.WriteLine(AddTab(4) + "<check_with_machining_surfaces>true</check_with_machining_surfaces>");
                writer.WriteLine(AddTab(3) + "</dhc>");
            }
            writer.WriteLine(AddTab(2) + "</pattern>");
            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // RZE sets the clearance area only with a reduced rough height; otherwise 0 is passed.
            // DefaultClearence returns the element text that is written.
            if (Mill.mGS.ReducedRoughHeight == 1)
            {
                writer.WriteLine(AddTab(5) + DefaultClearence(Typ, RZE, fB));
            }
            else
            {
                writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0f, fB));
            }
            writer.WriteLine(AddTab(5) + "<direction type=\"machining_direction\" />");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + "<keep_orientation_until>0</keep_orientation_until>");
            // The rapid distance is 1.5 times the depth step, but never below 0.4. For example, a
            // step of 0.2 gives 0.3, which is raised to 0.4, and a step of 0.5 gives 0.75.
            value = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) * 1.5f;
            if (value < 0.4f)
            {
                value = 0.4f;
            }
            writer.WriteLine(AddTab(4) + "<rapid>" + SetDecPunkt(value) + "</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>" + 2.ToString() + "</feed>");
            writer.WriteLine(AddTab(4) + "<air>" + SetDecPunkt(0.5) + "</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            writer.WriteLine(AddTab(3) + "</first_entry>");
            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");
            writer.WriteLine(AddTab(3) + "<region>");
            writer.WriteLine(AddTab(4) + "<inside>");
            // Prefab-ab material or an object aperture of exactly 1 links inside regions directly.
            // Any other aperture, including values that select adaptive roughing, uses spline
            // links.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1 || objectAperture == 1)
            {
                writer.WriteLine(AddTab(5) + "<type>direct</type>");
            }
            else
            {
                writer.WriteLine(AddTab(5) + "<type>spline</type>");
            }
            writer.WriteLine(AddTab(5) + "<ramp>false</ramp>");
            writer.WriteLine(AddTab(4) + "</inside>");
            writer.WriteLine(AddTab(4) + "<outside>");
            writer.WriteLine(AddTab(5) + "<type>direct</type>");
            writer.WriteLine(AddTab(5) + "<ramp>false</ramp>");
            writer.WriteLine(AddTab(4) + "</outside>");
            writer.WriteLine(AddTab(3) + "</region>");
            writer.WriteLine(AddTab(3) + "<slice>");
            writer.WriteLine(AddTab(4) + "<type>direct</type>");
            writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            writer.WriteLine(AddTab(3) + "</slice>");
            writer.WriteLine(AddTab(3) + "<passes>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            writer.WriteLine(AddTab(3) + "</passes>");
            writer.WriteLine(AddTab(2) + "</link>");
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // SetSpindle writes into the still-open cycle, so it has to come before the closing
            // tag.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
    }
}
