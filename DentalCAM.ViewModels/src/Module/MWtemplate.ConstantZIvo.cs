/*
 * Writes one complete Constant-Z machining cycle as indented XML text into the given StreamWriter,
 * reading its values from the machining block FB, the Tool and the Work W, plus material lookups
 * through Nesting and Material. Two flags are worked out first and reused throughout: a "_GES_"
 * marker in the block name, and the X_Angle parameter, which adds a reverse attribute to every
 * direction element. Output follows a fixed order: rates, tool definition, two collision checks,
 * general parameters and machined surfaces, the Z-level pattern, links, tool axis and spindle.
 * Helpers such as DefineTool, AddSV, AddSonderMachining_Proficad and SetSpindle write straight
 * into the open element at that point, so reordering the calls moves their output into a different
 * parent.
 */
using DentalCAM.Utils;
using System;
using System.IO;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        private static void Create_ConstantZ_IVO(StreamWriter writer, ref FB FB, ref Tool Tool, short Typ, ref Work W, ref float RZE)
        {
            // LinkAngle is reused as a scratch value. The number that actually reaches the output
            // is the start-point shift_value computed in the pattern section. GES only receives
            // the TryParse result in the blank-check choice.
            float LinkAngle, GES ;
            string LinkAngleReverse;
            float D, EndOversize;
            byte PfadVorschubAbweichung;

            // A block name containing "_GES_" sets this flag to 1. That marks the cycle
            // type="finish", lowers D by Material.GetAmA_GES() before DefineTool, and selects
            // containment C instead of B01.
            if (FB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_"))
                            PfadVorschubAbweichung = 1;
                        else
                            PfadVorschubAbweichung = 0;

                        // With X_Angle equal to 1, the reverse attribute is appended to
                        // machining_direction, tool_direction and the clearance-area direction.
                        // Any other value leaves all three unreversed.
                        if (Convert.ToInt32(FB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                            LinkAngleReverse = " reverse=\"true\"";
                        else
                            LinkAngleReverse = "";


            // The cycle is named from X_Number. If that parameter is null, ?.ToString() yields
            // null, and string concatenation turns it into an empty name.
            if (PfadVorschubAbweichung == 1)
                writer.WriteLine(AddTab(1) + "<cycle name=\"" + FB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() + "\" type=\"finish\">");
            else
                writer.WriteLine(AddTab(1) + "<cycle name=\"" + FB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() + "\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");

            /* SECTION: <api_param> */
            writer.WriteLine(AddTab(2) + "<api_param name=\"MachParam.TpCalculationMethodsParams.TriangleMeshBasedTpCalcParams.SharedMiscParams.MaintainCuttingDirectionForClosedCutsFlg\">false</api_param>");
            /* ~SECTION: <api_param> */

            /* SECTION: <rates> */
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all use the same X_VS value after FP.CheckHSCParameter.
            // Math.Round(x, 0) rounds midpoints to even, so 1234.6 gives "1235" and 1234.5 gives
            // "1234".
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round((Double)FP.CheckHSCParameter(FB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref FB), 0).ToString() + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round((Double)FP.CheckHSCParameter(FB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref FB), 0).ToString() + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round((Double)FP.CheckHSCParameter(FB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref FB), 0).ToString() + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            // Rapid moves are switched on at a fixed rate of 100, independent of any block
            // parameter.
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            /* ~SECTION: <rates> */

            D = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D));
            // Same "_GES_" test as the flag above. For example, tool D 1.0 with a GES allowance of
            // 0.1 hands 0.9 to DefineTool.
            if (FB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_"))
                D = D - Material.GetAmA_GES();


            LinkAngle = 0;
            // The GES-reduced D is passed by reference, so DefineTool may change it. Later steps
            // assign D again before reading it.
            DefineTool(writer, ref Tool, ref FB, ref D, 0); //Fräser mit Winkel

            /* SECTION: <gouge_check> */
            // Kollisionsprüfung
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            // The first collision check covers flute and shaft only. It tests against pins, plus
            // coping_oversize for materials 202 and 204. Colliding points are left out rather than
            // retracted.
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");

            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            // Materials 202 and 204 also get the coping_target machined surface in the
            // general-parameters section, so these two branches belong together.
            if (Nesting.GetMaterialID(-1, true) == 202 || Nesting.GetMaterialID(-1, true) == 204)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>coping_oversize</check_surf>");
            }
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");

            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            // Both collision checks use GetCutTolerance with mode 1. The cut_tolerance element
            // further down uses mode 0.
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref FB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            // The second collision check adds the arbor and tests against coping, pins, drops and
            // the blank. On a hit it retracts along the tool axis instead of dropping points.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
            // Only whether MinCClampPointX parses as a float matters here. A numeric value selects
            // the closed blank surface; a null or non-numeric value selects the plain
            // blank_collcheck surface.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out GES))
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
            }

            // The extra blank surface is added only when Nest_SB_On is 1 and Nest_SB_Typ is 3 at
            // the same time.
            if ((Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1) && (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3))
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");

            // AddSV runs while this gouge_check element is still open and before its strategy
            // element, so whatever it writes ends up inside the second check.
            AddSV(writer);

            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");

            // Links are also kept inside the containment named LC. hole=false means the inside of
            // that boundary is used.
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            // The shaft gets no clearance and the arbor gets 0.2 in this second check. The first
            // check writes no clearances.
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref FB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            /* ~SECTION: <gouge_check> */

            /* SECTION: <general parameters> */
            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");

            LinkAngle = (float)0.020;
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref FB, 0)) + "</cut_tolerance>");
            // Offset is the block's X_ContourOffset plus the material's general contour offset.
            // For example, 0.05 plus 0.02 writes 0.07.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + "</offset>");
            if (Nesting.GetMaterialID(-1, true) == 202 || Nesting.GetMaterialID(-1, true) == 204)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>coping_target</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            //Sondermachining Proficad
            AddSonderMachining_Proficad(writer, ref FB, 0);

            //Protective Belt
            if ((W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null))
            {
                // An empty C_NumFits counts the same as a positive count. Because ||
                // short-circuits, Convert.ToInt32 never sees the empty string.
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits)
                    .ToString() ==
                    "" ||
                    Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits)
                        .ToString()) > 0)
                {
                    // The PSG surface needs all three: a contour offset above zero after integer
                    // conversion, X_Angle 1, and a material flagged with a protective belt (value
                    // 1).
                    if (Convert.ToInt32(FB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) >
                        0 &&
                        Convert.ToInt32(FB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1 &&
                        Material.MaterialHasProtectiveBelt(
                            Nesting.GetMaterialID(-1,
                                true)) == 1)
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }
            }

            // The drops surface is machined in every case, unlike the conditional surfaces around
            // it.
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>drops</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            // Drilling surfaces appear only when the work has drillings. X_Angle 0 selects the BD0
            // variant and X_Angle 1 selects BD1; any other value writes neither.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
            {
                if (Convert.ToInt32(FB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    // Typ 5 replaces BD0 with BGzbg shifted by the negated edge overlap. With
                    // X_EdgeOverlap 0.3, move becomes -0.3 here and +0.3 in the X_Angle 1 branch
                    // below.
                    if (Typ != 5)
                        writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<name>BGzbg</name>");
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1) + "</move>");
                    }
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
                if (Convert.ToInt32(FB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    if (Typ != 5)
                        writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<name>BGzbg</name>");
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap))) + "</move>");
                    }
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }

            // Material 87 is handled specially in three places: it adds the UBG surface, moved by
            // Material.RTAINER_GetVal(3), and later switches machine_by to level and the cut
            // method to one-way conventional.
            if (Nesting.GetMaterialID(-1, true) == 87)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Material.RTAINER_GetVal(3)) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // LinkAngleReverse is either empty or a leading-space attribute, so the element stays
            // well formed in both cases.
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + LinkAngleReverse + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + LinkAngleReverse + "/>");
            /* ~SECTION: <general parameters> */

            /* SECTION: <pattern> */
            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            writer.WriteLine(AddTab(3) + "<type>ZLevel</type>");
            if (Nesting.GetMaterialID(-1, true) == 87)
                writer.WriteLine(AddTab(3) + "<machine_by>level</machine_by>");
            else
                writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            // Z levels run from coping_max_mach down to coping_min_mach.
            writer.WriteLine(AddTab(3) + "<heights end=\"coping_min_mach\" start=\"coping_max_mach\"/>");
            writer.WriteLine(AddTab(3) + "<start_point>");
            // The start-point shift is three path spacings, capped at 0.8. For example, spacing
            // 0.1 gives 0.3, while spacing 0.4 gives 1.2, which is clipped to 0.8.
            LinkAngle = Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) * 3;
            if (LinkAngle > 0.8)
                LinkAngle = (float)0.8;
            writer.WriteLine(AddTab(4) + "<shift_value>" + SetDecPunkt(LinkAngle) + "</shift_value>");
            writer.WriteLine(AddTab(3) + "</start_point>");

            // Both branches write the same offset and differ only in the boundary name: C for the
            // "_GES_" finish cycle, B01 otherwise.
            if (PfadVorschubAbweichung == 1)
            {
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>C</name>");
                // The containment offset uses the raw tool diameter from Tool, not the GES-reduced
                // D. For example, D 1.0, contour offset 0.05 and 2D-curve offset 0.2 give 0.5 +
                // 0.05 + 0.2 + 0.1 = 0.85.
                EndOversize = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2 +
                        Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) +
                        Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)) + (float)0.1;
                writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(EndOversize) + "</offset>");
                writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
            }
            else
            {

                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>B01</name>");
                EndOversize = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2 +
                        Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) +
                        Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)) + (float)0.1;
                writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(EndOversize) + "</offset>");
                writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
            }

            // Adds C as an excluded hole with zero offset in two cases. The first is fitting mode
            // 0 with fits present and X_Angle 1; the second is model-fitting mode 0 with model
            // fits present and X_Angle 0. As above, an empty count counts as present. In a "_GES_"
            // cycle this element follows the C containment already written.
            if (((Convert.ToInt32(FB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 0) && (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null) && ((W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0) && (Convert.ToInt32(FB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1))) || ((Convert.ToInt32(FB.GetParameter(ParameterAddresses.HK.FbMW.X_M_ModelFitting)) == 0) && (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits) != null) && ((W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits)) > 0) && (Convert.ToInt32(FB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0))))
            {
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>C</name>");
                writer.WriteLine(AddTab(4) + "<offset>0</offset>");
                writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
            }
            // Silhouette machining runs in bottom_walls mode with an extension of 6.
            writer.WriteLine(AddTab(3) + "<silhouette>true</silhouette>");
            writer.WriteLine(AddTab(3) + "<silhouette_mode>bottom_walls</silhouette_mode>");
            writer.WriteLine(AddTab(3) + "<silhouette_extension>6</silhouette_extension>");

            // The angle range is written when X_AngleEnd is empty or positive. It then runs from
            // X_AngleEnd up to 90 degrees, inside the range and untrimmed. A value of 0 omits the
            // whole element.
            if (((FB.GetParameter(ParameterAddresses.HK.FbMW.X_AngleEnd)).ToString() == "") || (Convert.ToInt32(FB.GetParameter(ParameterAddresses.HK.FbMW.X_AngleEnd)) > 0))
            {
                writer.WriteLine(AddTab(3) + "<angles>");
                writer.WriteLine(AddTab(4) + "<start>" + SetDecPunkt(FB.GetParameter(ParameterAddresses.HK.FbMW.X_AngleEnd)) + "</start>");
                writer.WriteLine(AddTab(4) + "<end>" + SetDecPunkt(90) + "</end>");
                writer.WriteLine(AddTab(4) + "<range>inside</range>");
                writer.WriteLine(AddTab(4) + "<trim>false</trim>");
                writer.WriteLine(AddTab(3) + "</angles>");
            }

            // D is reused here for X_Deliver, so stepover and depth_step always carry the same
            // value. For example, 0.15 sets both to 0.15.
            D = Convert.ToSingle(FB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(D) + "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(D) + "</depth_step>");
            // X_CutOrder is narrowed to a short and mapped to its text form by GetCutOrderText.
            writer.WriteLine(AddTab(3) + "<cut_order>" + GetCutOrderText(Convert.ToInt16(FB.GetParameter(ParameterAddresses.HK.FbMW.X_CutOrder))) + "</cut_order>");

            if (Nesting.GetMaterialID(-1, true) == 87)
            {
                writer.WriteLine(AddTab(3) + "<cut_method>one_way</cut_method>");
                writer.WriteLine(AddTab(3) + "<one_way_dir>conventional</one_way_dir>");
            }
            writer.WriteLine(AddTab(2) + "</pattern>");
            /* ~SECTION: <pattern> */

            /* SECTION: <link> */
            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            writer.WriteLine(AddTab(5) + "<height_definition>user_defined</height_definition>");
            // The clearance height comes from DefaultClearence for this Typ, with 0f and null
            // passed for its other two inputs. The direction below takes the same reverse flag as
            // the machining direction.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0f, null));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + LinkAngleReverse + "/>");

            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));

            // Rapid, feed and air distances are fixed at 0.2, 0.2 and 0.5, independent of the
            // block parameters.
            writer.WriteLine(AddTab(4) + "<rapid>" + "0.2" + "</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>" + "0.2" + "</feed>");
            writer.WriteLine(AddTab(4) + "<air>" + "0.5" + "</air>");

            writer.WriteLine(AddTab(3) + "</distances>");

            // The first entry starts from the clearance area with a vertical tangent arc of length
            // 1 and width 1. The last exit returns to the clearance area with no lead-out.
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");

            writer.WriteLine(AddTab(4) + "<lead_in>");
            writer.WriteLine(AddTab(5) + "<type>vertical_tang_arc</type>");
            writer.WriteLine(AddTab(5) + "<length>1</length>");
            writer.WriteLine(AddTab(5) + "<width>1</width>");
            writer.WriteLine(AddTab(4) + "</lead_in>");

            writer.WriteLine(AddTab(3) + "</first_entry>");

            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");

            // The same small/large/size triple (spline, feed_distance, 2) is written for gaps
            // along a cut, links between slices and links between passes. Changing one usually
            // means changing all three.
            writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>2</size>");
            writer.WriteLine(AddTab(3) + "</gaps_along_cut>");

            writer.WriteLine(AddTab(3) + "<links_between_slice>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>2</size>");
            writer.WriteLine(AddTab(3) + "</links_between_slice>");

            writer.WriteLine(AddTab(3) + "<links_between_pass>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>2</size>");
            writer.WriteLine(AddTab(3) + "</links_between_pass>");

            writer.WriteLine(AddTab(2) + "</link>");
            /* ~SECTION: <link> */

            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");

            // The toolpath is output as 3-axis.
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");

            // SetSpindle is called before the closing cycle tag, so its output stays inside this
            // cycle element.
            SetSpindle(writer, ref FB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
    }
}
