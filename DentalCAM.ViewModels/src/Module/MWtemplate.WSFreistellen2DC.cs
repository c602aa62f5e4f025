/*
 * Writes one XML cycle element for a two-axis edge-clearing profile toolpath: rates, tool, two
 * gouge checks, general parameters, the profile pattern, link moves, tool axis and spindle. Values
 * come from the feature block fB, the tool diameter in Tool and the work constants in W. The flags
 * set at the top (area mode, reverse attribute, the X_Angle branches) choose signs, surfaces and
 * cut method throughout the output. The static field _Create_WS_Freistellen_2DC_mLastTiefe is
 * written by calls for non-open features and read by calls for features named "R24_WSF_Open_", so
 * an open feature relies on an earlier non-open call.
 */
using System;
using System.IO;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        #region create Edge evacuation

        /// <summary>
        /// Typ is passed only to DefaultClearence and KeepOrientation for the link section. W is
        /// read for the clamp-point and nest constants.
        /// </summary>
        private static void Create_WS_Freistellen_2DC(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ,
            ref Work W)
        {
            // fTiefe is reused as scratch for several unrelated offsets further down, not only for
            // depth.
            float fTiefe, fTiefeEnde;
            float fr1;


            string strreverse;

            // Area mode 1 is chosen only when X_M_RemainingSurface is 0 and X_M_SinBar is 1. Every
            // other combination leaves mode 0. The mode later picks a positive links-containment
            // offset, extra collision surfaces and a zigzag cut instead of a spiral.
            byte bAreaMode = 0;

            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0)
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_SinBar)) == 1)
                    bAreaMode = 1;

            // The reverse attribute is added only when X_Angle is exactly 1. The later X_Angle
            // branches test for 0 versus anything else, so a value such as 2 flips the signs there
            // but adds no reverse attribute.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                strreverse = " reverse=\"true\"";
            else
                strreverse = "";

            writer.WriteLine(AddTab(1) + "<cycle name=\"" +
                             fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number) + "\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract are all the same X_VS value after the HSC check, rounded to
            // a whole number. For example, 1234.6 becomes 1235 in all three tags.
            writer.WriteLine(AddTab(3) + "<feed>" +
                             Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                 ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" +
                             Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                 ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" +
                             Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                 ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            // DefineTool receives this by reference and writes the tool block. The value it leaves
            // here is not read again in this method.
            float Koorrektor = 0f;
            DefineTool(writer, ref Tool, ref fB, ref Koorrektor, 0f);
            // The first gouge check tests flute and shaft against the pins surface. Pinoffset is
            // the thickness, and the tolerance comes from GetCutTolerance with mode 1.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            writer.WriteLine(AddTab(3) + "<thickness>" +
                             SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Pinoffset)) + "</thickness>");
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");


            // The second gouge check covers the wing surface, the blank collision surfaces and the
            // links containment.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
            writer.WriteLine(AddTab(3) + "<check_surf>");
            writer.WriteLine(AddTab(4) + "<name>wing</name>");
            // The wing move is the negated edge overlap when X_Angle is 0, and the raw overlap
            // otherwise. An overlap of 0.3 gives -0.3 or 0.3.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                writer.WriteLine(AddTab(3) + "<move>" +
                                 SetDecPunkt(Convert.ToSingle(
                                     fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1f) + "</move>");
            else
                writer.WriteLine(AddTab(3) + "<move>" +
                                 SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) +
                                 "</move>");
            writer.WriteLine(AddTab(3) + "</check_surf>");
            // The closed blank surface is chosen when MinCClampPointX converts to text that parses
            // as a float. A null parameter gives a null string, TryParse returns false, and the
            // plain blank_collcheck surface is used.
            if (float.TryParse(
                    W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(),
                    out var parsed))
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
            else
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
            writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(-0.2) + "</thickness>");
            // The two extra surfaces are written only in area mode and only when Nest_SB_Typ is 3.
            if (bAreaMode == 1 &&
                Convert.ToInt32(
                    W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) ==
                3)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg_Top</check_surf>");
            }
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            // The B01 containment offset in fr1 depends on the mode. Area mode uses plus half the
            // tool diameter. Otherwise it is minus half the diameter, minus the side supplement,
            // minus the path spacing, minus 0.2.
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>B01</name>");

            if (bAreaMode == 1)
            {
                // For example, a diameter of 2 gives an offset of 1.0.
                fr1 = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * 0.5f;
            }
            else
            {
                // Both branches give the same result when the spacing is 0. For example, diameter
                // 2, supplement 0.1 and spacing 0.5 give -1 - 0.1 - 0.5 - 0.2 = -1.8. With spacing
                // 0 the result is -1.3.
                if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) == 0f)
                {
                    fr1 = Convert.ToSingle(
                              Tool.GetParameter(ParameterAddresses.HK.T.D)) * -0.5f -
                          Convert.ToSingle(
                              fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement)) - 0.2f;
                }
                else
                {
                    fr1 = Convert.ToSingle(
                              Tool.GetParameter(ParameterAddresses.HK.T.D)) * -0.5f -
                          Convert.ToSingle(
                              fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement)) -
                          Convert.ToSingle(
                              fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) - 0.2f;
                }
            }


            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(fr1) + "</offset>");
            writer.WriteLine(AddTab(4) + "<hole>true</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            writer.WriteLine(AddTab(3) + "<links_containment_direction name=\"I\"/>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            // Both gouge checks use GetCutTolerance mode 1, while the cut_tolerance below uses
            // mode 0.
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) +
                             "</cut_tolerance>");
            // The profile offset is the feature's contour offset plus the material's general
            // contour offset. The material id is looked up from Nesting with the same arguments
            // used for the Z shift below.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(
                                 Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) +
                                 Material.GeneralContourOffset(
                                     Nesting.GetMaterialID(-1, true))) + "</offset>");
            writer.WriteLine(AddTab(2) + "<use_blank>false</use_blank>");
            // The machining direction Z points up for X_Angle 0 and down otherwise, matching the
            // sign choices made for the wing move.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                writer.WriteLine(AddTab(2) + "<machining_direction x=\"0\" y=\"" + 0 + "\" z=\"1\"/>");
            else
                writer.WriteLine(AddTab(2) + "<machining_direction x=\"0\" y=\"" + 0 + "\" z=\"-1\"/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + strreverse + "/>");
            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            writer.WriteLine(AddTab(3) + "<type>wfb_2axis_profile</type>");
            writer.WriteLine(AddTab(3) + "<tool_axis_machining>true</tool_axis_machining>");
            writer.WriteLine(AddTab(3) + "<wfb_cutter_radius_compensation>");
            writer.WriteLine(AddTab(3) + "<type>off</type>");
            writer.WriteLine(AddTab(3) + "</wfb_cutter_radius_compensation>");
            writer.WriteLine(AddTab(3) + "<offset_direction>both</offset_direction>");
            writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            writer.WriteLine(AddTab(3) + "<wfb>");
            // The delivery value is the constant depth step here. It is also reused for the open
            // start height and the start-point shift.
            var deliver = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
            writer.WriteLine(AddTab(4) + "<depth_step>");
            writer.WriteLine(AddTab(5) + "<constant_depth_step_flag>true</constant_depth_step_flag>");
            writer.WriteLine(AddTab(5) + "<constant_depth_step>" + SetDecPunkt(deliver) + "</constant_depth_step>");
            writer.WriteLine(AddTab(4) + "</depth_step>");

            // A feature whose name contains "R24_WSF_Open_" reuses fr1 as its end reference, which
            // is the links-containment offset computed above. Its start height is the negated
            // stored depth plus one delivery step. For example, a stored -0.3 and a delivery of
            // 0.5 give 0.8. The stored depth comes from an earlier non-open call.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("R24_WSF_Open_"))
            {
                fTiefeEnde = fr1;
                writer.WriteLine(AddTab(4) + "<start_height>" +
                                 SetDecPunkt(-1f * _Create_WS_Freistellen_2DC_mLastTiefe +
                                             Convert.ToSingle(
                                                 fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver))) +
                                 "</start_height>");
            }
            else
            {
                // Non-open features take the material Z shift as the end reference. They also
                // store the signed edge overlap for a later open call. For X_Angle 0 the stored
                // value is the negated overlap. Otherwise the Z shift is negated and the overlap
                // is stored positive.
                fTiefeEnde = Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                    _Create_WS_Freistellen_2DC_mLastTiefe =
                        Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1f;
                else
                {
                    fTiefeEnde *= -1f;
                    _Create_WS_Freistellen_2DC_mLastTiefe =
                        Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap));
                }

                // The start height is half the nesting height, plus the general material
                // tolerance, plus the end reference. For example, height 20, tolerance 0.5 and Z
                // shift 1 at angle 0 give 10 + 0.5 + 1 = 11.5.
                writer.WriteLine(AddTab(4) + "<start_height>" +
                                 SetDecPunkt(Nesting.GetHeight() / 2f +
                                             FP.GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW
                                                 .MaterialTolerance) + fTiefeEnde) +
                                 "</start_height>");
            }



            // The end height is the end reference lowered by the edge overlap. A reference of 1
            // and an overlap of 0.3 give 0.7. At a non-zero angle with the same values, -1 - 0.3 =
            // -1.3.
            fTiefe = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1f +
                     fTiefeEnde;

            writer.WriteLine(AddTab(4) + "<end_height>" + SetDecPunkt(fTiefe) + "</end_height>");
            writer.WriteLine(AddTab(3) + "</wfb>");
            writer.WriteLine(AddTab(3) + "<start_point>");
            // The start-point shift is three delivery steps, capped at 2. A delivery of 0.5 gives
            // 1.5, and a delivery of 1 gives 3, which is limited to 2.
            fr1 = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) *
                  3f;
            if (fr1 > 2)
                fr1 = 2f;
            writer.WriteLine(AddTab(4) + "<shift_value>" + SetDecPunkt(fr1) + "</shift_value>");
            writer.WriteLine(AddTab(3) + "</start_point>");
            writer.WriteLine(AddTab(3) + "<containment>");
            writer.WriteLine(AddTab(4) + "<name>B01</name>");
            // The containment on B01 uses the feature's 2D-curve offset without any tool-radius
            // term.
            fTiefe = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve));
            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(fTiefe) + "</offset>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</containment>");
            writer.WriteLine(AddTab(3) + "<containment_direction name=\"I\" />");
            writer.WriteLine(AddTab(3) + "<drive_curves>");
            writer.WriteLine(AddTab(3) + "<name>B01</name>");
            // The drive-curve offset is minus half the diameter minus the side supplement. It has
            // no path spacing and no 0.2 margin, unlike the links containment. Diameter 2 and
            // supplement 0.1 give -1.1.
            fTiefe = Convert.ToSingle(
                         Tool.GetParameter(ParameterAddresses.HK.T.D)) * -0.5f -
                     Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement));
            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(fTiefe) + "</offset>");
            writer.WriteLine(AddTab(3) + "</drive_curves>");
            writer.WriteLine(AddTab(3) + "<drive_curves_direction name=\"I\" />");


            // Mode 0 cuts in a spiral and area mode cuts in zigzag.
            if (bAreaMode == 0)
                writer.WriteLine(AddTab(3) + "<cut_method>spiral</cut_method>");
            else
                writer.WriteLine(AddTab(3) + "<cut_method>zigzag</cut_method>");

            writer.WriteLine(AddTab(2) + "</pattern>");
            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // The clearance area comes from DefaultClearence for this Typ. Its direction carries
            // the same reverse attribute as the tool direction.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0f, null));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + strreverse + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>0.2</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.2</feed>");
            writer.WriteLine(AddTab(4) + "<air>0.5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");

            // Only non-open features get the vertical tangential-arc lead-in, 2 long and 2 wide.
            // Open features enter straight from the clearance area.
            if (!fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("R24_WSF_Open_"))
            {
                writer.WriteLine(AddTab(4) + "<lead_in>");
                writer.WriteLine(AddTab(5) + "<type>vertical_tang_arc</type>");
                writer.WriteLine(AddTab(5) + "<length>2</length>");
                writer.WriteLine(AddTab(5) + "<width>2</width>");
                writer.WriteLine(AddTab(4) + "</lead_in>");
            }

            writer.WriteLine(AddTab(3) + "</first_entry>");
            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");
            // Gaps along the cut, between slices and between passes use the same rule. Gaps up to
            // size 5 follow the surfaces, and larger gaps go through the clearance area.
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
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // The spindle block is written last, inside the cycle and just before its closing tag.
            SetSpindle(writer, ref fB);

            writer.WriteLine(AddTab(1) + "</cycle>");
        }

        #endregion
    }
}
