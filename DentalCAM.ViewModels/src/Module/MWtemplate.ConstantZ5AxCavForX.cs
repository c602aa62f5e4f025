/*
 * Writes one XML cycle element that describes a constant-Z (zlevel) machining pass with 3+2 axis
 * undercut handling. It reads values from the fB block, the work W, global settings and engine,
 * material and OEM lookups, then turns them into sections for rates, tool, gouge check, machined
 * surfaces, pattern, links and spindle. DefineTool, AddSV, AddSonderMachining_Proficad and
 * SetSpindle write their own fragments into the same writer at fixed points between these lines,
 * so the order of the calls sets the order of the elements in the output. The cycle opens at tab
 * depth one, and every nested element is indented relative to that.
 */
using System;
using System.IO;

namespace DentalCAM.ViewModels.Module {
    public static partial class MWtemplate {
        private static void Create_ConstantZ5Ax_CavForX(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W) {
            byte ax5SimLimit = Convert.ToByte(GlobalV.S[(int)ParameterAddresses.HK.Set.Ax5SimLimit].GetVal());
            // When the engine does not allow the limit, the value is forced to 0, which also
            // selects the contour-offset branch later.
            if (!EngineSets.EngineAllows5AxLimit(0)) {
                ax5SimLimit = 0;
            }
            string reverseAttribute;
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1) {
                reverseAttribute = " reverse=\"true\"";
            } else {
                reverseAttribute = "";
            }
            // The tilt angle becomes the smallest of the engine maximum, 25 and the release
            // parameter. For example, engine 30 and release 15 give 25 and then 15, while engine
            // 20 and release 40 stay at 20.
            float maxTiltAngle = EngineSets.MaxAngle();
            if (maxTiltAngle > 25f) {
                maxTiltAngle = 25f;
            }

            float releaseAngle = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_5axRelease));
            if (releaseAngle < maxTiltAngle) {
                maxTiltAngle = releaseAngle;
            }

            // If X_Number is null, string concatenation turns the null into an empty name, and the
            // line still writes a cycle element.
            writer.WriteLine(AddTab(1) + "<cycle name=\"" + ((fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number) != null) ? fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number).ToString() : null) + "\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all take the same X_VS value through FP.CheckHSCParameter.
            // Math.Round to 0 digits rounds halves to even, so 1250.5 becomes 1250 and 1251.5
            // becomes 1252.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            float inSafetyDist = 0f;
            // DefineTool writes the tool section here, between the rate settings and gouge_check,
            // and receives inSafetyDist by reference with a start value of 0.
            DefineTool(writer, ref Tool, ref fB, ref inSafetyDist, 0f);
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
            // Both WBP and PCC are added only for material ID 23 or for IDs 338 to 341 inclusive.
            if (Nesting.GetMaterialID(-1, yesUseHSCBlock: true) == 23 || (Nesting.GetMaterialID(-1, yesUseHSCBlock: true) >= 338 && Nesting.GetMaterialID(-1, yesUseHSCBlock: true) <= 341)) {
                writer.WriteLine(AddTab(3) + "<check_surf>WBP</check_surf>");
                writer.WriteLine(AddTab(3) + "<check_surf>PCC</check_surf>");
            }
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0.1</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");
            // AddSV writes its own entries into the gouge_check list at this point.
            AddSV(writer);
            // If MinCClampPointX is null, ?. yields null and float.TryParse returns false, which
            // selects the open blank_collcheck surface. Only a value that parses as a float in the
            // current culture selects the closed variant.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out _)) {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
            } else {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
            }

            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1 && Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3) {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
            }

            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1) {
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
            }

            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // With a limit of 0, the offset is X_ContourOffset plus the general offset for the
            // current material. For example, 0.02 plus 0.01 gives 0.03.
            if (ax5SimLimit == 0) {
                writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, yesUseHSCBlock: true))) + "</offset>");
            } else {
                writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(0) + "</offset>");
            }

            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) > 0f) {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // AddSonderMachining_Proficad inserts its machined surfaces between PSG and
            // blank_collcheck.
            AddSonderMachining_Proficad(writer, ref fB, 1);
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>blank_collcheck</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>pins</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>drops</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            // Convert.ToInt32 of a null parameter gives 0, so a missing drilling count skips both
            // BD surfaces.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0) {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // A null count skips MP0 and MP1. An empty string counts as present, and the check
            // returns before Convert.ToInt32 would have to parse it. Any other value must convert
            // to more than zero.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits) != null &&
                (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits)) > 0)) {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>MP0</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>MP1</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + reverseAttribute + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + reverseAttribute + "/>");
            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<cusps_detection>true</cusps_detection>");
            writer.WriteLine(AddTab(2) + "<pattern>");
            writer.WriteLine(AddTab(3) + "<type>zlevel</type>");
            // The containment C with a 0.5 offset needs C_NumFits to be empty or positive, and
            // X_Angle must also equal 1, which is the same flag that reverses the directions.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null &&
                (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0) &&
                Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1) {
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>C</name>");
                writer.WriteLine(AddTab(4) + "<offset>0.5</offset>");
                writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
            }

            writer.WriteLine(AddTab(3) + "<undercuts>");
            writer.WriteLine(AddTab(4) + "<status>true</status>");
            writer.WriteLine(AddTab(4) + "<type>3plus2_axis</type>");
            writer.WriteLine(AddTab(4) + "<max_tilt_angle>" + SetDecPunkt(maxTiltAngle) + "</max_tilt_angle>");
            if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) > 0f) {
                writer.WriteLine(AddTab(3) + "<min_undercut_depth>0.15</min_undercut_depth>");
            } else {
                writer.WriteLine(AddTab(3) + "<min_undercut_depth>0.05</min_undercut_depth>");
            }

            writer.WriteLine(AddTab(3) + "</undercuts>");
            // The depth step and stepover are taken straight from X_Deliver and X_PathSpacing,
            // with no clamping.
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) + "</depth_step>");
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) + "</stepover>");
            // Only OEM ID 29 turns on the adaptive depth step; every other ID writes false.
            if (OEM.Instance.OEMID() == 29) {
                writer.WriteLine(AddTab(3) + "<adaptive_depth_step>true</adaptive_depth_step>");
            } else {
                writer.WriteLine(AddTab(3) + "<adaptive_depth_step>false</adaptive_depth_step>");
            }

            writer.WriteLine(AddTab(3) + "<cut_order>from_top</cut_order>");
            writer.WriteLine(AddTab(3) + "<cut_method>zigzag</cut_method>");
            writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            writer.WriteLine(AddTab(2) + "</pattern>");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // DefaultClearence and KeepOrientation build their lines from Typ, and this is the
            // only place where Typ is used.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0f, null));
            writer.WriteLine(AddTab(5) + "<direction type=\"machining_direction\"/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            // The link distances and the gap sizes below are fixed values, not read from any
            // parameter.
            writer.WriteLine(AddTab(4) + "<rapid>20</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>5</feed>");
            writer.WriteLine(AddTab(4) + "<air>5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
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
            writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>follow_surfaces</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>3</size>");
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
            writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>0.1</size>");
            writer.WriteLine(AddTab(3) + "</links_between_pass>");
            writer.WriteLine(AddTab(2) + "</link>");
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // SetSpindle writes the spindle section last, so it must stay before the closing cycle
            // tag.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
    }
}
