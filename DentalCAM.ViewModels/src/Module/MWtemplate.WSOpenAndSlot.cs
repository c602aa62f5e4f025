/*
 * Writes two machining cycle definitions as indented XML text to a StreamWriter. One is a
 * projected offset-curves pass over the surface named wing. The other is a z-level finish pass
 * over the coping, with undercuts. Both methods read settings from the block fB, the Tool and the
 * Work W, plus material lookups keyed by Nesting.GetMaterialID(-1). They emit elements in a fixed
 * order: cycle header, rates, tool, gouge checks, general parameters, pattern, links, tool axis
 * and spindle, then the closing tag. Each element is written line by line, so the output is only
 * well formed if every opening WriteLine is matched by its closing one in the same nesting order.
 * Helpers such as DefineTool, AddSV, DefaultClearence, KeepOrientation and SetSpindle write into
 * whatever element is open when they are called, so moving a call moves its output into a
 * different parent.
 */
using System.IO;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using System;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        #region WS Methode

        /// <summary>
        /// Emits one cycle for a projected offset-curves pass over the wing surface, contained by
        /// B01. The Rev attribute and the sign of the wing move both depend on X_Angle. The feeds
        /// come from X_VS. The pattern geometry is derived from X_PathSpacing, X_Deliver,
        /// X_Offset2DCurve and the tool diameter D. Typ is only passed on to DefaultClearence and
        /// KeepOrientation.
        /// </summary>
        private static void Create_WS_Open(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
        {
            // Rev is either empty or a reverse attribute. It is appended to machining_direction,
            // tool_direction and the clearance direction, so all three flip together. Only an
            // X_Angle of exactly 1 reverses them; 0 or any other integer leaves them unreversed.
            string Rev = "";
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                Rev = " reverse=\"true\"";
            }
            // The cycle name is X_Number inserted as-is, without quoting or escaping, so the value
            // must not contain a double quote.
            writer.WriteLine(AddTab(1) + "<cycle name=\""
                                       + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number) +
                                       "\">");
            // post_process_only and the rapid feed settings are fixed values, identical in both
            // cycles written here.
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all use the same X_VS value, passed through
            // FP.CheckHSCParameter and rounded to zero decimals. Math.Round rounds midpoints to
            // even by default, so 1250.5 becomes 1250 and 1251.5 becomes 1252.
            writer.WriteLine(AddTab(3) + "<feed>" +
                             Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                 ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" +
                             Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                 ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" +
                             Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                 ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            float PathSpacingVal;
            float MinCus;
            // UserTol is passed by reference, so DefineTool can read it and change it. Here it
            // starts at 0, whereas the slot cycle seeds it with the tool diameter.
            float UserTol = 0;
            DefineTool(writer, ref Tool, ref fB, ref UserTol);
            writer.WriteLine(AddTab(2) + "<gouge_check>"); // Bearbeitungsspitze
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            // This first check runs against the pins surface, with its thickness taken directly
            // from X_Pinoffset.
            writer.WriteLine(AddTab(3) + "<thickness>"
                                       + SetDecPunkt(
                                           (fB.GetParameter(ParameterAddresses.HK.FbMW.X_Pinoffset)))
                                       + "</thickness>");
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            // The gouge checks call GetCutTolerance with a second argument of 1, while the general
            // cut_tolerance below passes 0, so the two written tolerances can differ.
            writer.WriteLine(AddTab(3) + "<tolerance>" +
                             SetDecPunkt(GetCutTolerance(ref fB, 1)) +
                             "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            writer.WriteLine(AddTab(2) + "<gouge_check>"); // Werkzeug- Schaftkollision
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
            float MinCClampPointX;
            // Only whether MinCClampPointX parses as a float matters; the parsed number is not
            // written. A null parameter gives a null string, TryParse returns false and the open
            // blank_collcheck variant is chosen. Any number, 0 included, selects
            // blank_collcheck_closed. Parsing follows the current culture.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(),
                out MinCClampPointX))
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
            }
            // The shaft check uses a fixed thickness of -0.15, independent of any block parameter.
            writer.WriteLine(AddTab(3) + "<thickness>"
                                       + SetDecPunkt(-0.15)
                                       + "</thickness>");
            // AddSV writes while this gouge_check element is still open, so whatever it emits
            // belongs to the shaft check.
            AddSV(writer);
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            // Two link containments follow: LC with no offset, and B01 as a hole whose offset is
            // MinCus.
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(4) + "<use_machining_direction>true</use_machining_direction>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>B01</name>");
            // MinCus is minus half the tool diameter, minus the side allowance, minus the path
            // spacing, minus a further 0.05. Example: D 2, side supplement 0.1 and path spacing
            // 0.5 give -1 - 0.1 - 0.5 - 0.05 = -1.65.
            MinCus = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * -0.5f
                     - Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement))
                     - Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) - 0.05f;
            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(MinCus) + "</offset>");
            writer.WriteLine(AddTab(4) + "<hole>true</hole>");
            writer.WriteLine(AddTab(4) + "<use_machining_direction>true</use_machining_direction>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            writer.WriteLine(AddTab(3) + "<tolerance>" +
                             SetDecPunkt(GetCutTolerance(ref fB, 1)) +
                             "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // PathSpacingVal is reused for four different values in this method. Here it holds the
            // general offset: the block contour offset plus the material's general contour offset
            // for the current material id. Example: 0.05 + 0.02 = 0.07.
            PathSpacingVal = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset))
                             +
                             Material.GeneralContourOffset(Nesting.GetMaterialID(-1));
            writer.WriteLine(AddTab(2) + "<offset>" +
                             SetDecPunkt(PathSpacingVal) + "</offset>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>wing</name>");
            // With X_Angle 0 the wing surface is moved by the negated X_EdgeOverlap, so 0.3
            // becomes -0.3. Any other value writes X_EdgeOverlap unchanged. An X_Angle of 2
            // therefore gives a positive move without setting Rev.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
            {
                writer.WriteLine(AddTab(3) + "<move>" +
                                 SetDecPunkt((Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1)) +
                                 "</move>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<move>" +
                                 SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) + "</move>");
            }
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            writer.WriteLine(AddTab(2) + "<use_blank>false</use_blank>");
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + Rev + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + Rev + "/>");

            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            writer.WriteLine(AddTab(3) + "<type>ProjectCurves</type>");
            writer.WriteLine(AddTab(3) + "<curves_type>offset</curves_type>");
            writer.WriteLine(AddTab(3) + "<offset_direction>left</offset_direction>");
            // The left cut count is the path spacing divided by the stepover X_Deliver, e.g. 0.6 /
            // 0.2 = 3. The result is not rounded, so 0.5 / 0.2 gives 2.5. With X_Deliver 0, float
            // division yields Infinity, or NaN when both values are 0, instead of throwing.
            PathSpacingVal = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing))
                             / Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
            writer.WriteLine(AddTab(3) + "<left_number_of_cuts>" +
                             SetDecPunkt(PathSpacingVal + "</left_number_of_cuts>"));
            writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            writer.WriteLine(AddTab(3) + "<heights end=\"blank_min_mach\" start=\"blank_max_mach\"/>");
            writer.WriteLine(AddTab(3) + "<start_point>");
            // The start point shift is four times the stepover, capped at 2. X_Deliver 0.3 gives
            // 1.2; 0.6 gives 2.4, which is cut to 2. Only the upper bound is enforced, so a
            // negative stepover passes through as a negative shift.
            float shiftvalue = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver))
                * 4f;

            if (shiftvalue > 2)
            {
                shiftvalue = 2;
            }

            writer.WriteLine(AddTab(4) + "<shift_value>" +
                             SetDecPunkt(shiftvalue) +
                             "</shift_value>");

            writer.WriteLine(AddTab(3) + "</start_point>");
            writer.WriteLine(AddTab(3) + "<containment>");
            writer.WriteLine(AddTab(4) + "<name>B01</name>");
            // The B01 containment offset is X_Offset2DCurve minus the tool radius. X_Offset2DCurve
            // 0.5 with D 2 gives 0.5 - 1 = -0.5. The slot cycle adds the radius instead.
            PathSpacingVal = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve))
                             - Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * 0.5f;
            writer.WriteLine(
                AddTab(4) + "<offset>" + SetDecPunkt(PathSpacingVal) + "</offset>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</containment>");
            // The stepover is X_Deliver itself, the same value used above as the divisor for the
            // cut count and as the base for the shift.
            PathSpacingVal = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(PathSpacingVal) + "</stepover>");
            // Cuts run one way, in conventional direction, ordered toward the center.
            writer.WriteLine(AddTab(3) + "<cut_method>one_way</cut_method>");
            writer.WriteLine(AddTab(3) + "<cut_order>to_center</cut_order>");
            writer.WriteLine(AddTab(3) + "<one_way_dir>conventional</one_way_dir>");
            writer.WriteLine(AddTab(2) + "</pattern>");

            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // DefaultClearence and KeepOrientation return strings chosen by Typ, which are written
            // as-is. Their content decides what lands inside clearance_area and distances.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + Rev + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            // The link distances here are fixed at 0.2 for rapid and feed and 0.5 for air. The
            // slot cycle uses 0.5, 0.2 and 0.
            writer.WriteLine(AddTab(4) + "<rapid>0.2</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.2</feed>");
            writer.WriteLine(AddTab(4) + "<air>0.5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</first_entry>");
            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");
            // Gaps along the cut, between slices and between passes share one rule: gaps up to
            // size 5 follow the surfaces, and larger ones retract to the clearance area.
            writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>follow_surfaces</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>5</size>");
            writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
            writer.WriteLine(AddTab(3) + "<links_between_slice>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>follow_surfaces</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>5</size>");
            writer.WriteLine(AddTab(3) + "</links_between_slice>");
            writer.WriteLine(AddTab(3) + "<links_between_pass>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>follow_surfaces</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>5</size>");
            writer.WriteLine(AddTab(3) + "</links_between_pass>");
            writer.WriteLine(AddTab(2) + "</link>");

            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            // Both cycles output the tool axis as 3-axis.
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");

            // SetSpindle runs before the closing cycle tag, so its output stays inside this cycle.
            SetSpindle(writer, ref fB);

            writer.WriteLine(AddTab(1) + "</cycle>");
        }

        /// <summary>
        /// Emits one finish cycle that z-level machines the coping surface with 3-axis undercuts.
        /// It also adds the pins, PSG and MP0/MP1 surfaces when the material and work parameters
        /// call for them. The first gouge check gathers several check_surf entries depending on
        /// material and nesting settings. Typ 1 switches the shaft clearance to a conical form
        /// whose upper value comes from the material.
        /// </summary>
        private static void Create_Slot_Undercut_Drilling(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ,
            ref Work W)
        {
            // machineUndercutsOnly is never changed from "false", so undercuts are machined
            // together with the rest of the coping.
            string Rev = "", machineUndercutsOnly = "false";
            float AditionalMaterialOffset = 0;
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                Rev = " reverse=\"true\"";
            }
            writer.WriteLine(AddTab(1) + "<cycle name=\""
                                       + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number) +
                                       "\" type=\"finish\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            writer.WriteLine(AddTab(3) + "<feed>" +
                             Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                 ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" +
                             Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                 ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" +
                             Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                 ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            // Here UserTol is seeded with the tool diameter D before DefineTool, which receives it
            // by reference.
            float UserTol = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D));
            DefineTool(writer, ref Tool, ref fB, ref UserTol);
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            // check_surf elements accumulate in this check. drops is always written. pins is added
            // only when PrefabWithoutBar is 0 for the current material. One of the two blank
            // collision variants follows. blank_collcheckSB is added only when nesting SB is on
            // and its type is 3.
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1)) == 0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            }
            float MinCClampPointX;
            // As in the open cycle, only a parseable MinCClampPointX selects the closed blank
            // collision surface.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(),
                 out MinCClampPointX))
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
            }
            // Both conditions must hold, so Nest_SB_On 1 with Nest_SB_Typ 2 adds nothing.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On))
                == 1 &&
                Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
            }
            AddSV(writer);

            if (AditionalMaterialOffset >= 0)
            {
                writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
                writer.WriteLine(AddTab(3) + "<side_retract_dir>avoid_by_retract_in_xy</side_retract_dir>");
            }
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");

            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");

            AditionalMaterialOffset = 0;
            // Only Typ 1 looks up MaterialToolShaftKonus. Every other Typ keeps 0 and gets flat
            // zero shaft and arbor clearances.
            if (Typ == 1)
            {
                AditionalMaterialOffset = Material.MaterialToolShaftKonus(Nesting.GetMaterialID(-1));
            }
            // A non-zero value switches to conical clearance: the shaft goes from 0.0 at the
            // bottom to that value at the top, and the arbor stays at 0.2. Example: a cone value
            // of 0.3 writes clearance_shaft_upper 0.3. Negative values also take the conical
            // branch.
            if (AditionalMaterialOffset == 0)
            {
                writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0</clearance_arbor>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<clearance_type>conical</clearance_type>");
                writer.WriteLine(AddTab(3) + "<clearance_shaft_lower>0.0</clearance_shaft_lower>");
                writer.WriteLine(AddTab(3) + "<clearance_shaft_upper>" + SetDecPunkt(AditionalMaterialOffset) + "</clearance_shaft_upper>");
                writer.WriteLine(AddTab(3) + "<clearance_arbor_lower>0.2</clearance_arbor_lower>");
                writer.WriteLine(AddTab(3) + "<clearance_arbor_upper>0.2</clearance_arbor_upper>");
            }
            writer.WriteLine(AddTab(3) + "<tolerance>" +
                             SetDecPunkt(GetCutTolerance(ref fB, 1)) +
                             "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            writer.WriteLine(AddTab(2) + "<gouge_check>"); // Werkzeug- Schaftkollision
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            // This second check covers only the shaft and arbor against the coping, with flute
            // checking off. It leaves out colliding points rather than retracting.
            writer.WriteLine(AddTab(3) + "<check_flute>false</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + "<tolerance>" +
                             SetDecPunkt(GetCutTolerance(ref fB, 1)) +
                             "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            UserTol = 0.03f;
            // general Parameter
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" +
                             SetDecPunkt(GetCutTolerance(ref fB, 0)) +
                             "</cut_tolerance>");
            // Unlike the open cycle, the general offset is X_ContourOffset alone, with no material
            // contour offset added.
            writer.WriteLine(AddTab(2) + "<offset>" +
                             SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) +
                             "</offset>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            // pins is machined only under the same PrefabWithoutBar == 0 condition that added it
            // to the gouge check.
            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1)) == 0)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>pins</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // PSG is added when C_NumFits is present, is either empty or a positive count, and the
            // material has a protective belt. The empty-string test comes first and
            // short-circuits, because Convert.ToInt32 on an empty string throws a FormatException.
            // A null parameter skips the block entirely.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == ""
                    || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                {
                    if (Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID(-1)) == 1)
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }
            }
            // MP0 and MP1 follow the same present-and-empty-or-positive rule on C_NumModelFits.
            // They are added only when X_M_ModelFitting is 0, and a count of 0 adds neither.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits).ToString() == ""
                    ||
                    Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits)) > 0)
                {
                    if (Convert.ToInt32(
                            fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_ModelFitting)) == 0)
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>MP0</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>MP1</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }
            }
            writer.WriteLine(AddTab(2) + "<use_blank>false</use_blank>");
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + Rev + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + Rev + "/>");

            // pattern Parameter
            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            writer.WriteLine(AddTab(3) + "<type>zlevel</type>");
            writer.WriteLine(AddTab(3) + "<machine_flatlands>true</machine_flatlands>");
            writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            writer.WriteLine(AddTab(3) + "<containment>");
            writer.WriteLine(AddTab(3) + "<name>C</name>");
            // The containment offset is the tool radius plus X_Offset2DCurve. D 2 and 0.5 give 1 +
            // 0.5 = 1.5, the mirror of the open cycle's subtraction.
            UserTol =
                Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2 +
                Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve));
            writer.WriteLine(AddTab(4) + "<offset>" +
                             SetDecPunkt(UserTol) + "</offset>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</containment>");
            writer.WriteLine(AddTab(3) + "<undercuts>");
            writer.WriteLine(AddTab(4) + "<status>true</status>");
            writer.WriteLine(AddTab(4) + "<type>3_axis</type>");
            writer.WriteLine(AddTab(4) + "<machine_undercuts_only>" + machineUndercutsOnly + "</machine_undercuts_only>");
            writer.WriteLine(AddTab(3) + "</undercuts>");
            // For block names R10_BNG_0 and S10_BNG_0, the z-level heights are restricted by the
            // containment. All other blocks run from the coping's maximum to its minimum machining
            // height.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R10_BNG_0"
                || fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "S10_BNG_0")
            {
                writer.WriteLine(AddTab(3) + "<restrict_auto_height_be_containment>true</restrict_auto_height_be_containment>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<heights start=\"coping_max_mach\" end=\"coping_min_mach\"/>");
            } 
            // Here X_PathSpacing is the horizontal stepover and X_Deliver the depth step, whereas
            // the open cycle uses X_Deliver as its stepover.
            writer.WriteLine(AddTab(3) + "<stepover>" +
                               SetDecPunkt(
                                  fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) + "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>" +
                            SetDecPunkt(
                                fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) + "</depth_step>");
            writer.WriteLine(AddTab(3) + "<first_depth_step_flag>true</first_depth_step_flag>");
            // The first depth step is 90 percent of X_Deliver, computed in double because 0.9 is a
            // double literal: 0.5 gives 0.45.
            writer.WriteLine(AddTab(3) + "<first_depth_step>" +
                             SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) *
                                         0.9)
                             + "</first_depth_step>");
            writer.WriteLine(AddTab(2) + "</pattern>");

            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + Rev + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            // The link distances are rapid 0.5, feed 0.2 and air 0.
            writer.WriteLine(AddTab(4) + "<rapid>0.5</rapid>");
            UserTol = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) * 1f;
            UserTol = 0.2f;
            writer.WriteLine(AddTab(4) + "<feed>" + SetDecPunkt(UserTol) + "</feed>");
            writer.WriteLine(AddTab(4) + "<air>0</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            // The first entry from the clearance area uses a horizontal tangential arc lead-in
            // with a 90 degree sweep and a diameter of 50. The last exit has no lead-out.
            writer.WriteLine(AddTab(4) + "<lead_in>");
            writer.WriteLine(AddTab(5) + "<type>horizontal_tang_arc</type>");
            writer.WriteLine(AddTab(5) + "<arc_sweep>90</arc_sweep>");
            writer.WriteLine(AddTab(5) + "<arc_diameter>50</arc_diameter>");
            writer.WriteLine(AddTab(4) + "</lead_in>");
            writer.WriteLine(AddTab(3) + "</first_entry>");
            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");
            // Links inside a region are splines, links outside are direct, and links between
            // slices and passes are direct. None of them ramp.
            writer.WriteLine(AddTab(3) + "<region>");
            writer.WriteLine(AddTab(4) + "<inside>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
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
            writer.WriteLine(AddTab(4) + "<type>direct</type>");
            writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            writer.WriteLine(AddTab(3) + "</passes>");
            writer.WriteLine(AddTab(2) + "</link>");

            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // SetSpindle again writes inside the cycle before it is closed.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
        #endregion
    }
}
