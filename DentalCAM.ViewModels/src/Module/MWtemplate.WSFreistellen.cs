/*
 * Writes one machining cycle as indented XML-style text to a stream, for clearing material around
 * a wing surface, either open or closed. The settings come from the cycle's parameter block, the
 * tool and the work data. Two flags are computed first, and most later sections branch on them:
 * one picks a z-level zigzag mode over a constant-cusp spiral mode, and the other adds reverse
 * attributes to the direction elements. Shared helpers of the partial class write the tool,
 * spindle, clearance and orientation parts in a fixed order. The static field mLastDepth links
 * calls: a closed cycle stores its depth, and a later cycle whose name contains "R24_WSF_Open_"
 * starts its heights from that depth.
 */
using System;
using System.Linq;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        /// <summary>
        /// Each WriteLine emits the next line of one cycle element, so the order of statements is
        /// the order of the output. W is only read for clamp and nesting values. Typ is passed only
        /// to DefaultClearence and KeepOrientation.
        /// </summary>
        private static void Create_WS_Freistellen(System.IO.StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
        {
            // mValue and mOffset are reused for several unrelated written values. Each one is
            // assigned just before it is written.
            float mValue;
            string isReverse;
            float mOffset;
            // Set to 1 only when the remaining-surface flag is 0 and the SinBar flag is 1. It then
            // selects the z-level pattern, the zigzag cut method, extra machining surfaces and the
            // other containment branches.
            byte freistellenMillingActionsOnly = 0;
            if ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0) && (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_SinBar)) == 1))
            {
                freistellenMillingActionsOnly = 1;
            }

            // Only an angle flag of exactly 1 adds the reverse attribute. The same string is
            // appended to the machining, tool and clearance direction elements.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                isReverse = $" reverse=\"true\"";
            }
            else
            {
                isReverse = "";
            }

            //für beide Fälle (Open und Closed)
            //für die Wing_Schneide und duch alle Ebenen
            writer.WriteLine(AddTab(1) + $"<cycle name=\"{fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString()}\">");
            
            writer.WriteLine(AddTab(2) + $"<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + $"<rates>");
            // Feed, plunge and retract are all written from the same X_VS value, checked by
            // FP.CheckHSCParameter and rounded to zero decimals. Under Math.Round's default
            // midpoint rule, 1250.5 becomes 1250.
            writer.WriteLine(AddTab(3) + $"<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + $"</feed>");
            writer.WriteLine(AddTab(3) + $"<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + $"</plunge>");
            writer.WriteLine(AddTab(3) + $"<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + $"</retract>");
            writer.WriteLine(AddTab(2) + $"</rates>");

            // Rapid feed is always enabled at a fixed rate of 100, whatever the parameters are.
            writer.WriteLine(AddTab(2) + $"<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + $"<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + $"<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + $"</feed_rate_advanced>");

            
            // It starts at 0 because C# requires a ref argument to be definitely assigned.
            // DefineTool writes the tool section between the feed settings and the gouge checks.
            float mFacetTolerance = 0;
            DefineTool(writer, ref Tool, ref fB, ref mFacetTolerance, 0);

            // The first gouge check tests against the pins, with X_Pinoffset as thickness. Its
            // tolerance uses GetCutTolerance in mode 1, as the second check does, while
            // cut_tolerance further down uses mode 0.
            writer.WriteLine(AddTab(2) + $"<gouge_check>");
            writer.WriteLine(AddTab(3) + $"<status>true</status>");
            writer.WriteLine(AddTab(3) + $"<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + $"<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + $"<check_surf>pins</check_surf>");
            writer.WriteLine(AddTab(3) + $"<thickness>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Pinoffset)) + $"</thickness>");
            writer.WriteLine(AddTab(3) + $"<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + $"<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + $"<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + $"</tolerance>");
            writer.WriteLine(AddTab(2) + $"</gouge_check>");

            writer.WriteLine(AddTab(2) + $"<gouge_check>");
            writer.WriteLine(AddTab(3) + $"<status>true</status>");
            writer.WriteLine(AddTab(3) + $"<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + $"<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + $"<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + $"<check_holder>false</check_holder>");

            // If the clamp point value parses as a float, the closed collision blank is checked. A
            // null parameter becomes a null string, TryParse fails, and the plain blank_collcheck
            // surface is used.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out float mDistance))
            {
                writer.WriteLine(AddTab(3) + $"<check_surf>blank_collcheck_closed</check_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + $"<check_surf>blank_collcheck</check_surf>");
            }

            // In z-level mode with nesting type 3, two more check surfaces are added to this same
            // gouge check.
            if ((freistellenMillingActionsOnly == 1) && (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3))
            {
	            writer.WriteLine(AddTab(3) + $"<check_surf>blank_collcheckSB</check_surf>");
                writer.WriteLine(AddTab(3) + $"<check_surf>SinSteg_Top</check_surf>");
            }

            // AddSV writes at this point, inside the open gouge_check element, so its output comes
            // after the check surfaces and before the strategy line.
            AddSV(writer);
            writer.WriteLine(AddTab(3) + $"<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + $"<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + $"<check_between_points>true</check_between_points>");

            // LC is written with no offset. B01 follows as a hole whose offset pulls in by the
            // tool radius, the allowance and the path spacing.
            writer.WriteLine(AddTab(3) + $"<links_containment>");
            writer.WriteLine(AddTab(4) + $"<name>LC</name>");
            writer.WriteLine(AddTab(4) + $"<hole>false</hole>");
            writer.WriteLine(AddTab(4) + $"<use_machining_direction>true</use_machining_direction>");
            writer.WriteLine(AddTab(3) + $"</links_containment>");

            writer.WriteLine(AddTab(3) + $"<links_containment>");
            writer.WriteLine(AddTab(4) + $"<name>B01</name>");

            if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) == 0) { 
                // Hole boundary for link moves, pulled inward by the tool radius, the side
                // allowance and a 0.05 margin. Example: D 2 and allowance 0.1 give -1 - 0.1 - 0.05
                // = -1.15. Only a path spacing of exactly 0 takes this branch.
                mOffset = (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * (-1) / 2) - Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement)) - 0.05f;
                writer.WriteLine(AddTab(4) + $"<offset>" + SetDecPunkt(mOffset) + $"</offset>");
            }
            else
            { 
                // The same formula as the zero-spacing branch, minus the path spacing. Example: D
                // 2, allowance 0.1 and spacing 0.3 give -1 - 0.1 - 0.3 - 0.05 = -1.45.
                mOffset = (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * (-1) / 2) - Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement)) - Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) - 0.05f;
                writer.WriteLine(AddTab(4) + $"<offset>" + SetDecPunkt(mOffset) + $"</offset>");

            }

            writer.WriteLine(AddTab(4) + $"<hole>true</hole>");
            writer.WriteLine(AddTab(4) + $"<use_machining_direction>true</use_machining_direction>");
            writer.WriteLine(AddTab(3) + $"</links_containment>");

            writer.WriteLine(AddTab(3) + $"<clearance_shaft>0.0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + $"<clearance_arbor>0.2</clearance_arbor>");
            // Uses the same mode-1 tolerance as the pin check above.
            writer.WriteLine(AddTab(3) + $"<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + $"</tolerance>");
            writer.WriteLine(AddTab(2) + $"</gouge_check>");

            writer.WriteLine(AddTab(2) + $"<!-- general parameters -->");
            // The cycle-wide cut tolerance uses GetCutTolerance in mode 0, unlike the gouge
            // checks.
            writer.WriteLine(AddTab(2) + $"<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + $"</cut_tolerance>");

            // The general offset adds a material-dependent term for the current nesting material.
            // Example: a contour offset of 0.05 and a material term of 0.02 give 0.07.
            mOffset = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID());
            writer.WriteLine(AddTab(2) + $"<offset>" + SetDecPunkt(mOffset) + $"</offset>");

            writer.WriteLine(AddTab(2) + $"<mach_surf>");
            writer.WriteLine(AddTab(3) + $"<name>blank_collcheck</name>");
            writer.WriteLine(AddTab(2) + $"</mach_surf>");

            // The wing surface is shifted by the edge overlap. An angle flag of 0 negates it, so
            // an overlap of 0.3 writes -0.3. Any other angle value writes 0.3 unchanged, although
            // only 1 sets reverse.
            writer.WriteLine(AddTab(2) + $"<mach_surf>");
            writer.WriteLine(AddTab(3) + $"<name>wing</name>");

            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
            {
                mOffset = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1;
                writer.WriteLine(AddTab(3) + $"<move>" + SetDecPunkt(mOffset) + $"</move>");
            }
            else { 
                writer.WriteLine(AddTab(3) + $"<move>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) + $"</move>");
            }

            writer.WriteLine(AddTab(2) + $"</mach_surf>");

            // The z-level mode also machines WV_SB, and with nesting type 3 it machines
            // blank_collcheckSB too. These match the extra check surfaces written in the second
            // gouge check.
            if (freistellenMillingActionsOnly == 1)
            {
	            writer.WriteLine(AddTab(2) + $"<mach_surf>");
	            writer.WriteLine(AddTab(3) + $"<name>WV_SB</name>");
	            writer.WriteLine(AddTab(2) + $"</mach_surf>");

                if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
                {
                    writer.WriteLine(AddTab(2) + $"<mach_surf>");
                    writer.WriteLine(AddTab(3) + $"<name>blank_collcheckSB</name>");
                    writer.WriteLine(AddTab(2) + $"</mach_surf>");
                }
            }

            writer.WriteLine(AddTab(2) + $"<use_blank>false</use_blank>");

            // Both directions are named I, and the flag computed at the top may mark both as
            // reverse.
            writer.WriteLine(AddTab(2) + $"<machining_direction name=\"I\"" + isReverse + $"/>");
            writer.WriteLine(AddTab(2) + $"<tool_direction name=\"I\"" + isReverse + $"/>");

            writer.WriteLine(AddTab(2) + $"<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + $"<pattern>");

            // The flag picks the pattern type here, and it picks spiral or zigzag again under
            // cut_method further down.
            if (freistellenMillingActionsOnly == 0) { 
                writer.WriteLine(AddTab(3) + $"<type>ConstantCusp</type>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + $"<type>zlevel</type>");
            }

            writer.WriteLine(AddTab(3) + $"<offset_direction>both</offset_direction>");
            writer.WriteLine(AddTab(3) + $"<machine_by>regions</machine_by>");

            // Open cycles start at the depth a previous closed cycle stored in mLastDepth, raised
            // by one infeed, and end at blank_min_mach. Example: stored -0.3 and infeed 0.2 give a
            // start of 0.3 + 0.2 = 0.5. If no closed cycle ran earlier, the start uses whatever
            // the field already holds.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("R24_WSF_Open_"))
            {
                writer.WriteLine(AddTab(3) + $"<heights end=\"blank_min_mach\" start=\"" + SetDecPunkt((mLastDepth * (-1)) + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver))) + "\"/>");
            }
            else 
            {
                // Closed cycles run from the collision blank top down to half the nesting height
                // below zero, so a height of 20 ends at -10.
                writer.WriteLine(AddTab(3) + $"<heights start=\"blank_collcheck_max_mach\"" + $" end=\"" + SetDecPunkt(Nesting.GetHeight() / (-2)) + "\"/>");
                // Stores the wing move for a later open cycle, with the same sign rule as the wing
                // surface above. This value is only read by a later call, not by this one.
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                {
                    mLastDepth = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1;
                }
                else
                {
                    mLastDepth = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap));
                }
            }

            writer.WriteLine(AddTab(3) + $"<start_point>");
            // The start-point shift is three times the infeed, capped at 2. An infeed of 0.5 gives
            // 1.5, and an infeed of 1 gives 3, which is cut to 2.
            mValue = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) * 3;

            if (mValue > 2)
                mValue = 2;

            writer.WriteLine(AddTab(4) + $"<shift_value>" + SetDecPunkt(mValue) + $"</shift_value>");
            writer.WriteLine(AddTab(3) + $"</start_point>");

            if (freistellenMillingActionsOnly == 0)
            {
	            // In spiral mode B01 bounds the area twice: once from outside by the 2D curve
	            // offset, and once as a hole pulled in by the tool radius and allowance.
	            writer.WriteLine(AddTab(3) + $"<containment>");
	            writer.WriteLine(AddTab(4) + $"<name>B01</name>");

	            mOffset = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve));
	            writer.WriteLine(AddTab(4) + $"<offset>" + SetDecPunkt(mOffset) + $"</offset>");
	            writer.WriteLine(AddTab(4) + $"<hole>false</hole>");
	            writer.WriteLine(AddTab(3) + $"</containment>");

	            writer.WriteLine(AddTab(3) + $"<containment>");
	            writer.WriteLine(AddTab(4) + $"<name>B01</name>");

	            if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) == 0)
	            {
		            // Like the link hole offset, but with a 0.1 margin instead of 0.05. Example: D
		            // 2 and allowance 0.1 give -1 - 0.1 - 0.1 = -1.2. A nonzero spacing replaces
		            // the margin.
		            mOffset = (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * (-1) / 2) - Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement)) - 0.1f;
		            writer.WriteLine(AddTab(4) + $"<offset>" + SetDecPunkt(mOffset) + $"</offset>");
	            }
	            else
	            {
		            mOffset = (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * (-1) / 2) - Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement)) - Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing));
		            writer.WriteLine(AddTab(4) + $"<offset>" + SetDecPunkt(mOffset) + $"</offset>");
	            }

	            writer.WriteLine(AddTab(4) + $"<hole>true</hole>");
	            writer.WriteLine(AddTab(3) + $"</containment>");
            }
            else if (!fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("Iland"))
            {
	            // In z-level mode, when the cycle name does not contain "Iland", B01 is widened by
	            // the tool radius plus 0.15. For D 2 this gives 1.15. B01 and W are then excluded
	            // as holes with zero offset.
	            writer.WriteLine(AddTab(3) + $"<containment>");
	            writer.WriteLine(AddTab(4) + $"<name>B01</name>");

	            mOffset = (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2) + 0.15f;
	            writer.WriteLine(AddTab(4) + $"<offset>" + SetDecPunkt(mOffset) + $"</offset>");
	            writer.WriteLine(AddTab(4) + $"<hole>false</hole>");
	            writer.WriteLine(AddTab(3) + $"</containment>");

	            writer.WriteLine(AddTab(3) + $"<containment>");
	            writer.WriteLine(AddTab(4) + $"<name>B01</name>");

	            mOffset = 0;
	            writer.WriteLine(AddTab(4) + $"<offset>" + SetDecPunkt(mOffset) + $"</offset>");
	            writer.WriteLine(AddTab(4) + $"<hole>true</hole>");
	            writer.WriteLine(AddTab(3) + $"</containment>");

	            writer.WriteLine(AddTab(3) + $"<containment>");
	            writer.WriteLine(AddTab(4) + $"<name>W</name>");

	            mOffset = 0;
	            writer.WriteLine(AddTab(4) + $"<offset>" + SetDecPunkt(mOffset) + $"</offset>");
	            writer.WriteLine(AddTab(4) + $"<hole>true</hole>");
	            writer.WriteLine(AddTab(3) + $"</containment>");
            }
            else if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
            {
	            // For an "Iland" cycle with nesting type 3, SH is used instead: outside by radius
	            // plus 0.15, and as a hole at 0.2. Other "Iland" cycles write no containment at
	            // all.
	            writer.WriteLine(AddTab(3) + $"<containment>");
	            writer.WriteLine(AddTab(4) + $"<name>SH</name>");

	            mOffset = (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2) + 0.15f;
	            writer.WriteLine(AddTab(4) + $"<offset>" + SetDecPunkt(mOffset) + $"</offset>");
	            writer.WriteLine(AddTab(4) + $"<hole>false</hole>");
	            writer.WriteLine(AddTab(3) + $"</containment>");

	            writer.WriteLine(AddTab(3) + $"<containment>");
	            writer.WriteLine(AddTab(4) + $"<name>SH</name>");

	            mOffset = 0.2f;
	            writer.WriteLine(AddTab(4) + $"<offset>" + SetDecPunkt(mOffset) + $"</offset>");
	            writer.WriteLine(AddTab(4) + $"<hole>true</hole>");
	            writer.WriteLine(AddTab(3) + $"</containment>");
            }

            // B01 always serves as the drive curve, in every mode.
            writer.WriteLine(AddTab(3) + $"<drive_curves>");
            writer.WriteLine(AddTab(3) + $"<name>B01</name>");
            writer.WriteLine(AddTab(3) + $"</drive_curves>");

            // The infeed sets both stepover and depth step, so the two are always equal.
            mValue = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));

            writer.WriteLine(AddTab(3) + $"<stepover>" + SetDecPunkt(mValue) + $"</stepover>");
            writer.WriteLine(AddTab(3) + $"<depth_step>" + SetDecPunkt(mValue) + $"</depth_step>");

            // The cut order parameter is converted to a short before GetCutOrderText turns it into
            // its text.
            writer.WriteLine(AddTab(3) + $"<cut_order>" + GetCutOrderText(Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CutOrder))) + $"</cut_order>");

            if (freistellenMillingActionsOnly == 0)
            {
                writer.WriteLine(AddTab(3) + $"<cut_method>spiral</cut_method>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + $"<cut_method>zigzag</cut_method>");
            }

            // This compares the spacing as a float, so the angle limit applies only when spacing
            // is exactly 0.
            if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) == 0)
            {
                writer.WriteLine(AddTab(3) + $"<angles>");
                writer.WriteLine(AddTab(4) + $"<start>" + SetDecPunkt(0) + $"</start>");
                writer.WriteLine(AddTab(4) + $"<end>" + SetDecPunkt(30) + $"</end>");
                writer.WriteLine(AddTab(4) + $"<range>outside</range>");
                writer.WriteLine(AddTab(4) + $"<trim>false</trim>");
                writer.WriteLine(AddTab(3) + $"</angles>");
            }

            writer.WriteLine(AddTab(2) + $"</pattern>");

            // The link distances are fixed values. Only the clearance area and the orientation
            // line depend on Typ, and the clearance direction takes the same reverse flag.
            writer.WriteLine(AddTab(2) + $"<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + $"<link>");
            writer.WriteLine(AddTab(3) + $"<distances>");
            writer.WriteLine(AddTab(4) + $"<clearance_area>");
            writer.WriteLine(AddTab(5) + $"" + DefaultClearence(Typ, 0));
            writer.WriteLine(AddTab(5) + $"<direction name=\"I\"" + isReverse + "/>");
            writer.WriteLine(AddTab(4) + $"</clearance_area>");
            writer.WriteLine(AddTab(4) + $"" + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + $"<rapid>0.2</rapid>");
            writer.WriteLine(AddTab(4) + $"<feed>0.2</feed>");
            writer.WriteLine(AddTab(4) + $"<air>0.5</air>");
            writer.WriteLine(AddTab(3) + $"</distances>");
            writer.WriteLine(AddTab(3) + $"<first_entry>");
            writer.WriteLine(AddTab(4) + $"<type>clearance_area</type>");

            // Only cycles whose name lacks "R24_WSF_Open_" get a vertical tangent-arc lead-in of
            // length 2 and width 2 on first entry.
            if (!fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("R24_WSF_Open_"))
            {
	            writer.WriteLine(AddTab(4) + $"<lead_in>");
	            writer.WriteLine(AddTab(5) + $"<type>vertical_tang_arc</type>");
	            writer.WriteLine(AddTab(5) + $"<length>2</length>");
	            writer.WriteLine(AddTab(5) + $"<width>2</width>");
	            writer.WriteLine(AddTab(4) + $"</lead_in>");
            }
            writer.WriteLine(AddTab(3) + $"</first_entry>");
            writer.WriteLine(AddTab(3) + $"<last_exit>");
            writer.WriteLine(AddTab(4) + $"<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + $"</last_exit>");
            // Gaps along a cut, links between slices and links between passes all use the same
            // rule: follow the surfaces for small gaps and go to the clearance area for large
            // ones, with size 5.
            writer.WriteLine(AddTab(3) + $"<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + $"<small>");
            writer.WriteLine(AddTab(5) + $"<type>follow_surfaces</type>");
            writer.WriteLine(AddTab(4) + $"</small>");
            writer.WriteLine(AddTab(4) + $"<large>");
            writer.WriteLine(AddTab(5) + $"<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + $"</large>");
            writer.WriteLine(AddTab(4) + $"<size>5</size>");
            writer.WriteLine(AddTab(3) + $"</gaps_along_cut>");
            writer.WriteLine(AddTab(3) + $"<links_between_slice>");
            writer.WriteLine(AddTab(4) + $"<small>");
            writer.WriteLine(AddTab(5) + $"<type>follow_surfaces</type>");
            writer.WriteLine(AddTab(4) + $"</small>");
            writer.WriteLine(AddTab(4) + $"<large>");
            writer.WriteLine(AddTab(5) + $"<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + $"</large>");
            writer.WriteLine(AddTab(4) + $"<size>5</size>");
            writer.WriteLine(AddTab(3) + $"</links_between_slice>");
            writer.WriteLine(AddTab(3) + $"<links_between_pass>");
            writer.WriteLine(AddTab(4) + $"<small>");
            writer.WriteLine(AddTab(5) + $"<type>follow_surfaces</type>");
            writer.WriteLine(AddTab(4) + $"</small>");
            writer.WriteLine(AddTab(4) + $"<large>");
            writer.WriteLine(AddTab(5) + $"<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + $"</large>");
            writer.WriteLine(AddTab(4) + $"<size>5</size>");
            writer.WriteLine(AddTab(3) + $"</links_between_pass>");
            writer.WriteLine(AddTab(2) + $"</link>");

            // The tool axis output is always 3axis, and the dash line is written exactly as shown.
            writer.WriteLine(AddTab(2) + $"<tool_axis>");
            writer.WriteLine(AddTab(3) + $"-");
            writer.WriteLine(AddTab(3) + $"<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + $"</tool_axis>");

            // SetSpindle writes from fB inside the cycle, as the last part before the cycle
            // element is closed.
            SetSpindle(writer, ref fB);

            writer.WriteLine(AddTab(1) + $"</cycle>");
        }
    }
}
