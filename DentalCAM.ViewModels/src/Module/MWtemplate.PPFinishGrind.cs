/*
 * Writes one finish-grinding cycle as an XML block to the given StreamWriter, reading its values
 * from the cycle parameters in fB, the tool in Tool and the work data in W. The elements go out in
 * a fixed order: header, rates, tool definition, two gouge checks, tolerances and offset, machined
 * surfaces, directions, a projected-curves pattern, link settings, tool axis, spindle, closing
 * tag. DefineTool, AddSV, DefaultClearence, KeepOrientation and SetSpindle each write or return
 * their part at the matching point in that order. The release angle is clamped first, and its
 * value only decides whether the tool axis block is 5-axis or 3-axis.
 */
using System;
using System.IO;
using static DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {

        // -------------------- FinishGrind

        private static void Create_PPFinishGrind(StreamWriter writer, ref FB fB, ref Tool Tool, Int16 Typ, ref Work W)
        {
            string reverse;
            float TCD;
            float clampPointX;
            float releaseAngle = System.Convert.ToSingle(fB.GetParameter(HK.FbMW.X_5axRelease));
            float maxReleaseAngle = EngineSets.MaxAngle();
            // When the work is tilted, the upper limit becomes 21 instead of the engine maximum.
            if (System.Convert.ToInt32(W.GetParameter(WorkConstants.Imp_IsWorkTilted)) == 1)
            {
                maxReleaseAngle = 21f;
            }
            // The two clamps run in order, so the angle never ends above EngineSets.MaxAngle()
            // even when the tilted limit of 21 is higher. Example: MaxAngle 15, tilted, requested
            // 30 gives 30 → 21 → 15.
            if (releaseAngle > maxReleaseAngle)
            {
                releaseAngle = maxReleaseAngle;
            }
            if (releaseAngle > EngineSets.MaxAngle())
            {
                releaseAngle = EngineSets.MaxAngle();
            }
            // A value of 1 in X_Angle adds the reverse attribute to the machining direction, the
            // tool direction and the clearance area direction below.
            if (System.Convert.ToInt32(fB.GetParameter(HK.FbMW.X_Angle)) == 1)
            {
                reverse = " reverse=\"true\"";
            }
            else
            {
                reverse = "";
            }
            writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(HK.FbMW.X_Number)?.ToString() + "\" type=\"finish\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all get the same X_VS value after CheckHSCParameter,
            // rounded to a whole number. Math.Round with zero digits rounds halves to even, so 2.5
            // becomes 2.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS), HK.FbMW.X_VS, ref fB), 0).ToString() + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS), HK.FbMW.X_VS, ref fB), 0).ToString() + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(HK.FbMW.X_VS), HK.FbMW.X_VS, ref fB), 0).ToString() + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            // TCD is passed by ref, so DefineTool may change it; it is not read again in this
            // method.
            TCD = System.Convert.ToSingle(Tool.GetParameter(HK.T.D));
            DefineTool(writer, ref Tool, ref fB, ref TCD, 0f);
            // The first gouge check tests flute and shaft and resolves collisions by retracting
            // along the tool axis.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            // GetCutTolerance is asked with 1 for both gouge check tolerances and with 0 for the
            // cut tolerance further down.
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            // The second gouge check lists the surfaces to test against and drops colliding points
            // instead of retracting.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            // Only the success of the parse matters: a numeric MinCClampPointX selects the closed
            // collision blank, while a missing or non-numeric value selects the plain one. The
            // parsed number is not used.
            if (float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out clampPointX))
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
            }
            // The extra blank surface is added only when Nest_SB_On is 1 and Nest_SB_Typ is 3
            // together.
            if (System.Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1 && System.Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_Typ)) == 3)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
            }
            writer.WriteLine(AddTab(3) + "<check_surf>pinG</check_surf>");
            // AddSV writes its content after the surface list and before the strategy element.
            AddSV(writer);
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // The written offset adds the cycle's contour offset to the material's general contour
            // offset. Example: 0.02 plus 0.01 gives 0.03.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + "</offset>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>PLBG</name>");
            // Only the PLBG surface is moved, by the X_EdgeOverlap value.
            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(HK.FbMW.X_EdgeOverlap)) + "</move>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>pinG</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + reverse + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + reverse + "/>");
            writer.WriteLine(AddTab(2) + "<pattern>");
            writer.WriteLine(AddTab(3) + "<type>Projectcurves</type>");
            // Cutting runs between the machinable top of the blank and the lowest machinable point
            // of the coping.
            writer.WriteLine(AddTab(3) + "<heights start=\"blank_max_mach\" end=\"coping_min_mach\"/>");
            writer.WriteLine(AddTab(3) + "<start_point>");
            writer.WriteLine(AddTab(4) + "<shift_value>0.4</shift_value>");
            writer.WriteLine(AddTab(3) + "</start_point>");
            writer.WriteLine(AddTab(3) + "<containment>");
            writer.WriteLine(AddTab(4) + "<name>C</name>");
            // The containment curve C is offset by X_Offset2DCurve, separately from the surface
            // offset written above.
            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(fB.GetParameter(HK.FbMW.X_Offset2DCurve)) + "</offset>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</containment>");
            writer.WriteLine(AddTab(3) + "<curves_type>offset</curves_type>");
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(HK.FbMW.X_PathSpacing)) + "</stepover>");
            // The number of offset passes is the delivery amount divided by the path spacing,
            // rounded. Example: 0.3 / 0.1 gives 3. This is float division, so a zero spacing does
            // not throw but yields Infinity or NaN.
            float RightNumberOfCuts = (float)Math.Round(System.Convert.ToSingle(fB.GetParameter(HK.FbMW.X_Deliver)) / System.Convert.ToSingle(fB.GetParameter(HK.FbMW.X_PathSpacing)), 0);
            writer.WriteLine(AddTab(3) + "<right_number_of_cuts>" + RightNumberOfCuts.ToString() + "</right_number_of_cuts>");
            writer.WriteLine(AddTab(3) + "<offset_direction>Right</offset_direction>");
            // X_CutOrder is converted to Int16 and GetCutOrderText turns it into the text for this
            // element.
            writer.WriteLine(AddTab(3) + "<cut_order>" + GetCutOrderText(System.Convert.ToInt16(fB.GetParameter(HK.FbMW.X_CutOrder))) + "</cut_order>");
            writer.WriteLine(AddTab(3) + "<cut_method>one_way</cut_method>");
            writer.WriteLine(AddTab(3) + "<one_way_dir>conventional</one_way_dir>");
            writer.WriteLine(AddTab(2) + "</pattern>");
            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // DefaultClearence returns the clearance line for this Typ; the direction after it
            // carries the same reverse attribute as the pattern.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0f, null));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + reverse + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            // KeepOrientation returns a Typ-dependent line that sits inside distances, before the
            // rapid, feed and air values.
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>0.2</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.2</feed>");
            writer.WriteLine(AddTab(4) + "<air>0.5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            // The first entry starts from the clearance area with a vertical tangential arc
            // lead-in of 0.2 by 0.2.
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "<lead_in>");
            writer.WriteLine(AddTab(5) + "<type>vertical_tang_arc</type>");
            writer.WriteLine(AddTab(5) + "<length>0.2</length>");
            writer.WriteLine(AddTab(5) + "<width>0.2</width>");
            writer.WriteLine(AddTab(4) + "</lead_in>");
            writer.WriteLine(AddTab(3) + "</first_entry>");
            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");
            // Along a cut, gaps are bridged with splines whether small or large; size 2 is the
            // value that separates small from large.
            writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>2</size>");
            writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
            // Between slices, only large links use a rapid move; small ones stay splines.
            writer.WriteLine(AddTab(3) + "<links_between_slice>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>2</size>");
            writer.WriteLine(AddTab(3) + "</links_between_slice>");
            // Between passes the size is 0.1, and both small and large links are splines.
            writer.WriteLine(AddTab(3) + "<links_between_pass>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>0.1</size>");
            writer.WriteLine(AddTab(3) + "</links_between_pass>");
            writer.WriteLine(AddTab(2) + "</link>");
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            // The clamped angle only chooses the mode: any positive value gives 5-axis output, and
            // zero or a negative value gives 3-axis. The angle itself is not written, and the tilt
            // angle stays 0.
            if (releaseAngle > 0f)
            {
                writer.WriteLine(AddTab(3) + "<out_type>5axis</out_type>");
                writer.WriteLine(AddTab(3) + "<tilt_strategy>fixed_angle</tilt_strategy>");
                writer.WriteLine(AddTab(3) + "<tilt_angle>0</tilt_angle>");
                writer.WriteLine(AddTab(3) + "<tilt_axis name=\"I\"/>");
                // The fixed angle limits are written only for engine type 1. Other engine types
                // get no limits element.
                if (EngineSets.GetEngineTyp(0) == 1)
                {
                    writer.WriteLine(AddTab(3) + "<limits>");
                    writer.WriteLine(AddTab(4) + "<xz_b1>270</xz_b1>");
                    writer.WriteLine(AddTab(4) + "<xz_b2>270</xz_b2>");
                    writer.WriteLine(AddTab(4) + "<yz_a1>262</yz_a1>");
                    writer.WriteLine(AddTab(4) + "<yz_a2>278</yz_a2>");
                    writer.WriteLine(AddTab(4) + "<xy_c1>0</xy_c1>");
                    writer.WriteLine(AddTab(4) + "<xy_c2>360</xy_c2>");
                    writer.WriteLine(AddTab(3) + "</limits>");
                }
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            }
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // SetSpindle writes its spindle content as the last part of the cycle, before the
            // closing tag.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
        
    }
}
