/*
 * Writes one XML cycle block for a parallel-cuts machining pattern to the given writer, then maps
 * a cut-order index to its keyword for that block. The elements are written in a fixed order:
 * header, feed rates, tool definition, gouge checks, general parameters, machining surfaces,
 * directions, pattern, links, tool axis, spindle settings and footer. The fB parameter block
 * supplies most values, the W block supplies part-wide counts and flags, and the material flags
 * are looked up again from Nesting.GetMaterialID(-1, true) at each decision. The X_Angle parameter
 * is read in several places and steers the reverse attribute, the sign of the wing move, the
 * PDL/BD surfaces and the start corner, so these must stay consistent.
 */
using System;
using System.IO;
using DentalCAM.Utils;
using System.IO.Compression;
using System.Windows.Forms;
using DentalCAM.ViewModels.Interfaces;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        /// <summary>
        /// Caller passes an open writer; everything is written with WriteLine and AddTab(1..5)
        /// indentation, so the nesting of the emitted elements depends entirely on the order of the
        /// calls below.
        /// </summary>
        private static void Create_ZigZag(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
        {
            // Reverse is either empty or a leading-space attribute, and it is appended to
            // machining_direction, tool_direction and the clearance-area direction, so all three
            // flip together.
            string Reverse;
            // Temp is reused for unrelated values: the TryParse output, the grind-bar node code,
            // the containment offset, the path spacing and the end height.
            float Temp;
            // Only an X_Angle of exactly 1 turns on the reverse attribute; 0 and any other value
            // leave it empty.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                Reverse = " reverse=\"true\"";
            else
                Reverse = "";

            // Cycle header
            writer.WriteLine(MWtemplate.AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() + "\">");

            // The cycle name comes from X_Number via ?.ToString(), so a null parameter yields an
            // empty name attribute rather than an exception.
            writer.WriteLine(MWtemplate.AddTab(2) + "<post_process_only>false</post_process_only>");

            // define feeds
            writer.WriteLine(MWtemplate.AddTab(2) + "<rates>");
            // Feed, plunge and retract all take the same X_VS value after CheckHSCParameter,
            // rounded to whole units; changing one rate means splitting these three lines.
            writer.WriteLine(MWtemplate.AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</feed>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</plunge>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</retract>");
            writer.WriteLine(MWtemplate.AddTab(2) + "</rates>");
            // Rapid moves are switched on with a fixed rate of 100, independent of the X_VS feed
            // above.
            writer.WriteLine(MWtemplate.AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(MWtemplate.AddTab(2) + "</feed_rate_advanced>");

            // Effective diameter is the tool's D minus twice the material rest allowance; for
            // example D = 2.0 and GetAmA_Rest() = 0.05 gives 1.9.
            float Tool_Diameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Rest() * 2f;
            float Tool_Flute_Length = 0;
            // Tool_Diameter is passed by ref, so the value used later for the containment offset
            // is whatever DefineTool leaves in it; the flute length is passed as 0.
            DefineTool(writer, ref Tool, ref fB, ref Tool_Diameter, Tool_Flute_Length);

            // 1) Gouge check Shaft
            writer.WriteLine(MWtemplate.AddTab(2) + "<gouge_check>");
            // First gouge check covers flute and shaft against the pin surfaces only, with retract
            // along the tool axis.
            writer.WriteLine(MWtemplate.AddTab(3) + "<status>true</status>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<check_shaft>true</check_shaft>");

            // The pins surface is checked only when PrefabWithoutBar returns 0; the pinG check
            // below is independent and is added when MaterialUseGrindBar returns 1, so both, one
            // or neither may appear.
            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0)
                writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>pins</check_surf>");

            if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, true)) == 1) // use extra gauge check G bar
                writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>pinG</check_surf>");

            // surface no touch and distance (safety distance)
            AddSV(writer);

            writer.WriteLine(MWtemplate.AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<extend_tool_to_infinity>true</extend_tool_to_infinity>");
            // Gouge checks use GetCutTolerance with 1, while the general cut_tolerance further
            // down uses 0.
            writer.WriteLine(MWtemplate.AddTab(3) + "<tolerance>" + SetDecPunkt((object)GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(MWtemplate.AddTab(2) + "</gouge_check>");

            // 2) Gouge check rest blank
            writer.WriteLine(MWtemplate.AddTab(2) + "<gouge_check>");
            // Second gouge check also checks the arbor and covers the coping, pins, grind bar,
            // drops and, depending on material and nesting flags, the blank surfaces.
            writer.WriteLine(MWtemplate.AddTab(3) + "<status>true</status>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<check_holder>false</check_holder>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>coping</check_surf>");

            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0)
                writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>pins</check_surf>");

            if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, true)) == 1) // use extra gauge check G bar
                writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>pinG</check_surf>");

            writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>drops</check_surf>");
            // The blank surfaces are added only when no grind bar is used and the material is
            // neither a plan blank nor prefab, i.e. all three flags return 0.
            if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, true)) == 0)
                if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1, true)) == 0 && Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 0)
                {
                    // The parsed number itself is discarded; only whether MinCClampPointX converts
                    // to a float matters. A null parameter gives a null string, TryParse fails,
                    // and the open blank_collcheck variant is written.
                    if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out Temp))
                        writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
                    else
                        writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>blank_collcheck</check_surf>");

                    // CC Rohling mit getrimmtem Rest
                    writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>RestBlank</check_surf>");

                    // blank_collcheckSB needs both Nest_SB_On == 1 and Nest_SB_Typ == 3, and only
                    // inside the material conditions above.
                    if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
                        if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
                            writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
                }
            // SinSteg depends only on Nest_SB_On == 1 and is written even when the material
            // conditions above skipped the blank surfaces.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
                writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>SinSteg</check_surf>");

            // surface no touch and distance (safety distance)
            AddSV(writer);

            // Both branches currently write the same strategy line, so the grinding-strategy flag
            // does not change the output here.
            if (!Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)))
            {
                writer.WriteLine(MWtemplate.AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            }
            else
            {
                writer.WriteLine(MWtemplate.AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            }

            // The links containment named LC restricts linking moves; hole=false applies it to the
            // area inside the boundary.
            writer.WriteLine(MWtemplate.AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<links_containment>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<name>LC</name>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(MWtemplate.AddTab(3) + "</links_containment>");
            // The shaft gets no extra clearance while the arbor keeps 0.2 in this check.
            writer.WriteLine(MWtemplate.AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<tolerance>" + SetDecPunkt((object)GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(MWtemplate.AddTab(2) + "</gouge_check>");
            // A null C_CountAttachments skips the attachment check entirely.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments).ToString() == "" ||
                    Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments).ToString()) > 0)
                {
                    // Geschiebe
                    writer.WriteLine(MWtemplate.AddTab(2) + "<gouge_check>");
                    writer.WriteLine(MWtemplate.AddTab(3) + "<status>true</status>");
                    writer.WriteLine(MWtemplate.AddTab(3) + "<check_flute>true</check_flute>");
                    writer.WriteLine(MWtemplate.AddTab(3) + "<check_shaft>true</check_shaft>");
                    writer.WriteLine(MWtemplate.AddTab(3) + "<check_arbor>true</check_arbor>");
                    writer.WriteLine(MWtemplate.AddTab(3) + "<check_surf>Geschiebe</check_surf>");
                    writer.WriteLine(MWtemplate.AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
                    // The thickness of this check comes from BorderAddition, so the tool keeps
                    // that distance from the Geschiebe surface.
                    writer.WriteLine(MWtemplate.AddTab(3) + "<thickness>" + SetDecPunkt((object)BorderAddition) + "</thickness>");  // Umfang des Verschiebung
                    writer.WriteLine(MWtemplate.AddTab(3) + "<tolerance>" + SetDecPunkt((object)GetCutTolerance(ref fB, 1)) + "</tolerance>");
                    writer.WriteLine(MWtemplate.AddTab(2) + "</gouge_check>");
                }
            }

            // general machine parameters
            writer.WriteLine(MWtemplate.AddTab(2) + "<!-- general parameters -->");
            // Only this general tolerance uses GetCutTolerance with 0.
            writer.WriteLine(MWtemplate.AddTab(2) + "<cut_tolerance>" + SetDecPunkt((object)GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // Offset is the cycle's contour offset plus the material's general contour offset; for
            // example 0.02 + 0.01 writes 0.03.
            writer.WriteLine(MWtemplate.AddTab(2) + "<offset>" + SetDecPunkt((object)(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true)))) + "</offset>");
            writer.WriteLine(MWtemplate.AddTab(2) + "<mach_surf>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<name>coping</name>");
            writer.WriteLine(MWtemplate.AddTab(2) + "</mach_surf>");

            // Extra special-machining surfaces are inserted right after coping and before pins, so
            // they keep this position in the mach_surf list.
            AddSonderMachining_Proficad(writer, ref fB, 0);

            // Same PrefabWithoutBar == 0 test as in the gouge checks, so pins is machined exactly
            // when it is gouge-checked.
            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0)
            {
                writer.WriteLine(MWtemplate.AddTab(2) + "<mach_surf>");
                writer.WriteLine(MWtemplate.AddTab(3) + "<name>pins</name>");
                writer.WriteLine(MWtemplate.AddTab(2) + "</mach_surf>");
            }

            // pinG is machined when MaterialIsPreFabAb returns 0, and Wsr below when it returns 1;
            // any other return value adds neither.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 0)
            {
                writer.WriteLine(MWtemplate.AddTab(2) + "<mach_surf>");
                writer.WriteLine(MWtemplate.AddTab(3) + "<name>pinG</name>");
                writer.WriteLine(MWtemplate.AddTab(2) + "</mach_surf>");
            }

            writer.WriteLine(MWtemplate.AddTab(2) + "<mach_surf>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<name>wing</name>");
            // Wing move takes its sign from X_Angle: with X_Angle 0 an X_EdgeOverlap of 0.3
            // becomes -0.3, otherwise the raw parameter is written unchanged.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0) // Bewegung im Gegenuhrzeigersinn: 
                writer.WriteLine(MWtemplate.AddTab(3) + "<move>" + SetDecPunkt((object)(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1f)) + "</move>");
            else // Bewegung im Uhrzeigersinn:
                writer.WriteLine(MWtemplate.AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) + "</move>");

            writer.WriteLine(MWtemplate.AddTab(2) + "</mach_surf>");

            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1)
            {
                writer.WriteLine(MWtemplate.AddTab(2) + "<mach_surf>");
                writer.WriteLine(MWtemplate.AddTab(3) + "<name>Wsr</name>");
                writer.WriteLine(MWtemplate.AddTab(2) + "</mach_surf>");
            }

            writer.WriteLine(MWtemplate.AddTab(2) + "<mach_surf>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<name>drops</name>");
            writer.WriteLine(MWtemplate.AddTab(2) + "</mach_surf>");

            // C_NumFits follows the attachment rule: null skips, empty or above 0 passes; PDL is
            // then added only when X_Angle is 1.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" ||
                    Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                    if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                    {
                        writer.WriteLine(MWtemplate.AddTab(2) + "<mach_surf>");
                        writer.WriteLine(MWtemplate.AddTab(3) + "<name>PDL</name>");
                        writer.WriteLine(MWtemplate.AddTab(2) + "</mach_surf>");
                    }
            }
            // Convert.ToInt32 returns 0 for a null parameter, so missing drillings add no BD
            // surface.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
            {
                // BD0 goes with X_Angle 0 and BD1 with X_Angle 1; any other X_Angle adds neither.
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                {
                    writer.WriteLine(MWtemplate.AddTab(2) + "<mach_surf>");
                    writer.WriteLine(MWtemplate.AddTab(3) + "<name>BD0</name>");
                    writer.WriteLine(MWtemplate.AddTab(2) + "</mach_surf>");
                }
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                {
                    writer.WriteLine(MWtemplate.AddTab(2) + "<mach_surf>");
                    writer.WriteLine(MWtemplate.AddTab(3) + "<name>BD1</name>");
                    writer.WriteLine(MWtemplate.AddTab(2) + "</mach_surf>");
                }
            }

            writer.WriteLine(MWtemplate.AddTab(2) + "<machining_direction name=\"I\"" + Reverse + "/>");
            writer.WriteLine(MWtemplate.AddTab(2) + "<tool_direction name=\"I\"" + Reverse + "/>");

            // Pattern
            writer.WriteLine(MWtemplate.AddTab(2) + "<pattern>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<type>Parallelcuts</type>");
            // C_GrindBarNode selects both the machining angle and, as an index, the start corner
            // below, so it must be 0 to 4.
            Temp = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.C_GrindBarNode));

            // Node codes 1 and 3 turn the cuts by 90 degrees; every other code uses 0.
            if (Temp == 1 || Temp == 3) // Node
                writer.WriteLine(MWtemplate.AddTab(3) + "<mach_angle>90</mach_angle>");
            else
                writer.WriteLine(MWtemplate.AddTab(3) + "<mach_angle>0</mach_angle>");

            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0) // Bewegung im Gegenuhrzeigersinn: Start aus dem Oberkiefer und links
            {
                // Index 0 yields an empty start_corner; for X_Angle 0, code 3 starts at up_right
                // and code 4 at low_right.
                string[] Corner = { "", "low_left", "low_left", "up_right", "low_right" };
                writer.WriteLine(MWtemplate.AddTab(3) + "<start_corner>" + Corner[(int)Temp] + "</start_corner>");
            }
            else // Bewegung im Uhrzeigersinn: Start aus dem Unterkiefer und rechts
            {
                // For X_Angle other than 0 the table differs, e.g. code 1 starts at up_left
                // instead of low_left.
                string[] Corner = { "", "up_left", "low_left", "low_right", "low_right" };
                writer.WriteLine(MWtemplate.AddTab(3) + "<start_corner>" + Corner[(int)Temp] + "</start_corner>");
            }

            writer.WriteLine(MWtemplate.AddTab(3) + "<containment>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<name>B01</name>");
            // Containment offset is half the effective diameter plus contour offset plus 2D curve
            // offset, rounded to two decimals; for example 1.9 / 2 + 0.02 + 0.1 = 1.07.
            Temp = (float)Math.Round(Tool_Diameter / (float)2 + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)), 2);
            writer.WriteLine(MWtemplate.AddTab(4) + "<offset>" + SetDecPunkt((object)Temp) + "</offset>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(MWtemplate.AddTab(3) + "</containment>");

            // The same X_PathSpacing value is written as both stepover and depth step.
            Temp = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing));

            writer.WriteLine(MWtemplate.AddTab(3) + "<stepover>" + SetDecPunkt((object)Temp) + "</stepover>");
            writer.WriteLine(MWtemplate.AddTab(3) + "<depth_step>" + SetDecPunkt((object)Temp) + "</depth_step>");

            // X_CutOrder is narrowed to short before mapping; see GetCutOrderText for the accepted
            // codes.
            writer.WriteLine(MWtemplate.AddTab(3) + "<cut_order>" + GetCutOrderText(Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CutOrder))) + "</cut_order>");

            // Disc milling bounds the heights by the coping surface's machined range; other
            // strategies use a fixed range from 25 down to -20.
            if (Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)) == ParameterAddresses.CAMStrategyType.DiscMilling)   // Abtragsmethode
                writer.WriteLine(MWtemplate.AddTab(3) + "<heights start=\"coping_max_mach\" end=\"coping_min_mach\"/>");
            else
            {
                Temp = (float)(-20.00);
                // The start height is formatted with ToString instead of SetDecPunkt; as a whole
                // number 25 it contains no decimal separator either way.
                writer.WriteLine(MWtemplate.AddTab(3) + "<heights start=\"" + ((float)0.0 + 25.0).ToString() + "\" end=\"" + SetDecPunkt((object)Temp) + "\"/>");
            }

            writer.WriteLine(MWtemplate.AddTab(2) + "</pattern>");

            // Links (general)
            writer.WriteLine(MWtemplate.AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(MWtemplate.AddTab(2) + "<link>");

            // 1) distances
            writer.WriteLine(MWtemplate.AddTab(3) + "<distances>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<clearance_area>");
            // DefaultClearence builds the clearance line from the cycle type and a zero value; its
            // direction below uses the same Reverse attribute.
            writer.WriteLine(MWtemplate.AddTab(5) + DefaultClearence(Typ, (float)0.0, fB));
            writer.WriteLine(MWtemplate.AddTab(5) + "<direction name=\"I\"" + Reverse + "/>");
            writer.WriteLine(MWtemplate.AddTab(4) + "</clearance_area>");
            writer.WriteLine(MWtemplate.AddTab(4) + KeepOrientation(Typ));
            // Rapid and feed approach distances are 0.2 and the air distance is 0.5, all fixed.
            writer.WriteLine(MWtemplate.AddTab(4) + "<rapid>0.2</rapid>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<feed>0.2</feed>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<air>0.5</air>");
            writer.WriteLine(MWtemplate.AddTab(3) + "</distances>");

            // 3) first entry
            writer.WriteLine(MWtemplate.AddTab(3) + "<first_entry>");
            // Entry and exit both go through the clearance area; entry uses a small 0.1 by 0.1
            // vertical tangential arc.
            writer.WriteLine(MWtemplate.AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<lead_in>");
            writer.WriteLine(MWtemplate.AddTab(5) + "<type>vertical_tang_arc</type>");
            writer.WriteLine(MWtemplate.AddTab(5) + "<length>0.1</length>");
            writer.WriteLine(MWtemplate.AddTab(5) + "<width>0.1</width>");
            writer.WriteLine(MWtemplate.AddTab(4) + "</lead_in>");
            writer.WriteLine(MWtemplate.AddTab(3) + "</first_entry>");

            // 4) last exit
            writer.WriteLine(MWtemplate.AddTab(3) + "<last_exit>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(MWtemplate.AddTab(3) + "</last_exit>");
            // 5) gaps along cuts
            writer.WriteLine(MWtemplate.AddTab(3) + "<gaps_along_cut>");
            // Gaps along a cut, links between slices and links between passes share one rule: gaps
            // up to size 4 are bridged with a spline, larger ones with a rapid move.
            writer.WriteLine(MWtemplate.AddTab(4) + "<small>");
            writer.WriteLine(MWtemplate.AddTab(5) + "<type>spline</type>");
            writer.WriteLine(MWtemplate.AddTab(4) + "</small>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<large>");
            writer.WriteLine(MWtemplate.AddTab(5) + "<type>rapid_distance</type>");
            writer.WriteLine(MWtemplate.AddTab(4) + "</large>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<size>4</size>");
            writer.WriteLine(MWtemplate.AddTab(3) + "</gaps_along_cut>");
            // 4) links between slice
            writer.WriteLine(MWtemplate.AddTab(3) + "<links_between_slice>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<small>");
            writer.WriteLine(MWtemplate.AddTab(5) + "<type>spline</type>");
            writer.WriteLine(MWtemplate.AddTab(4) + "</small>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<large>");
            writer.WriteLine(MWtemplate.AddTab(5) + "<type>rapid_distance</type>");
            writer.WriteLine(MWtemplate.AddTab(4) + "</large>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<size>4</size>");
            writer.WriteLine(MWtemplate.AddTab(3) + "</links_between_slice>");
            // 5) links between pass
            writer.WriteLine(MWtemplate.AddTab(3) + "<links_between_pass>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<small>");
            writer.WriteLine(MWtemplate.AddTab(5) + "<type>spline</type>");
            writer.WriteLine(MWtemplate.AddTab(4) + "</small>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<large>");
            writer.WriteLine(MWtemplate.AddTab(5) + "<type>rapid_distance</type>");
            writer.WriteLine(MWtemplate.AddTab(4) + "</large>");
            writer.WriteLine(MWtemplate.AddTab(4) + "<size>4</size>");
            writer.WriteLine(MWtemplate.AddTab(3) + "</links_between_pass>");
            writer.WriteLine(MWtemplate.AddTab(2) + "</link>");

            // 2) tool axis
            writer.WriteLine(MWtemplate.AddTab(2) + "<tool_axis>");
            writer.WriteLine(MWtemplate.AddTab(3) + "-");
            // Output is restricted to 3-axis moves for this cycle.
            writer.WriteLine(MWtemplate.AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(MWtemplate.AddTab(2) + "</tool_axis>");


            // 6) spindle
            SetSpindle(writer, ref fB);

            // Cycle footer
            writer.WriteLine(MWtemplate.AddTab(1) + "</cycle>");
        }

        /// <summary>
        /// Maps 1 to 4 to from_center, to_center, from_top and to_top; 0, negatives and any other
        /// value give standard.
        /// </summary>
        public static string GetCutOrderText(short Index)
        {
            // Every branch assigns Result, so the initial null is never returned.
            string Result = null;
            if (Index == 1)
                Result = "from_center";
            else if (Index == 2)
                Result = "to_center";
            else if (Index == 3)
                Result = "from_top";
            else if (Index == 4)
                Result = "to_top";
            else
                Result = "standard";

            return Result;
        }
    }
}
