/*
 * Writes one XML cycle element for a finishing step to the given writer, drawing values from the
 * step parameters in fB, the tool, the work W, material and nesting data, and engine settings.
 * Create_PPFinish first settles the tilt angle and the reverse attribute, then writes rates, the
 * tool block through DefineTool, two gouge checks, the machined surfaces, a projected-curves
 * pattern, link settings, the tool axis and finally the spindle block through SetSpindle. The
 * elements must be written in this order because each WriteLine opens or closes XML nesting in
 * sequence. Nothing is returned; all output goes to the writer, at indent level 1 and deeper.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Windows;
using System.Reflection;

using Unclassified.TxLib;

using DentalCAM.Utils;
using DentalCAM.ViewModels;


namespace DentalCAM.ViewModels.Module
{
    #region MWtemplate
    public static partial class MWtemplate
    {
		private static void Create_PPFinish(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
		{
			int IsForScanDrill = 0; 
			string reverse;
			float Tooldia;
			float Hoehe;

			// The release angle from the step decides later whether a 5-axis or 3-axis tool axis
			// is written.
			float TiltAngle = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_5axRelease));
			// IF Wert > Max angle MR THEN use max angle MR
			float TmpMRMaxAngle = EngineSets.MaxAngle();
			// Two clamps follow: first to the measurement limit (21 for tilted work, else the
			// engine maximum), then to the engine maximum. Example: release 30, tilted work,
			// engine maximum 15 gives 21 after the first clamp and 15 after the second.
			if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)) == 1) // Scan + drill -> limited MR measurement angle
			{
				TmpMRMaxAngle = 21F;
			}
			if (TiltAngle > TmpMRMaxAngle)
			{
				TiltAngle = TmpMRMaxAngle;
			}
			if (TiltAngle > EngineSets.MaxAngle())
			{
				TiltAngle = EngineSets.MaxAngle();
			}
			// The same X_Angle flag also decides the sign of the PLBG move value further down, so
			// reversed direction and positive move always go together.
			if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
			{
				reverse = " reverse=\"true\"";
			}
			else
			{
				reverse = "";
			}
			writer.WriteLine(AddTab(1) + "<cycle" +
			" name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number) + "\">");
			writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
			writer.WriteLine(AddTab(2) + "<rates>");
			// The checked VS value is used for feed, plunge and retract alike, rounded to a whole
			// number; CheckHSCParameter is called once for each of the three elements.
			writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</feed>");
			writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</plunge>");
			writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</retract>");
			writer.WriteLine(AddTab(2) + "</rates>");
			writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
			writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
			writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
			writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
			// IsForScanDrill is set to 0 above, so the diameter here comes from the tool's D
			// parameter as written in the else branch.
			if (IsForScanDrill == 1)
			{
				Tooldia = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Kav();
			}
			else
			{
				Tooldia = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D));
			}
			float hoehe = 0;
			// DefineTool receives the diameter by reference and a height of 0; it writes the tool
			// block that sits between the rates and the gouge checks.
			DefineTool(writer, ref Tool, ref fB, ref Tooldia, hoehe);
			// This first gouge check also tests the coping and RestBlank surfaces and handles
			// collisions by leaving points out, with a link containment named LC and 0.2 arbor
			// clearance.
			writer.WriteLine(AddTab(2) + "<gouge_check>");
			writer.WriteLine(AddTab(3) + "<status>true</status>");
			writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
			writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
			writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
			writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
			writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
			// The SinSteg surface is checked only when Nest_SB_On equals 1.
			if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1) { writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>"); }
			float tmpMinClampPointX;
			// Only whether the parameter parses as a float matters here; the parsed value is not
			// written. A null parameter gives a null string, TryParse returns false, and the
			// open-jaw surface is used.
			if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out tmpMinClampPointX))
				writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>"); // path including closed gripper jaws on leftmost position
			else
				writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
			// The SB collision surface is added only when Nest_SB_On is 1 and Nest_SB_Typ is 3.
			if ((Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1) && (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)) { writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>"); } // copied from PP_TEMPLATE
			writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");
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
			// Both gouge checks take their tolerance from GetCutTolerance with argument 1, while
			// the cycle's own cut_tolerance below uses argument 0.
			writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
			writer.WriteLine(AddTab(2) + "</gouge_check>");
			// The second gouge check handles collisions by retracting along the tool axis and adds
			// a thickness from the material's workspace offset, with zero shaft and arbor
			// clearance.
			writer.WriteLine(AddTab(2) + "<gouge_check>");
			writer.WriteLine(AddTab(3) + "<status>true</status>");
			writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
			writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
			writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
			writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
			float tmpMinClampPointX2;
			if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out tmpMinClampPointX2))
				writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>"); // path including closed gripper jaws on leftmost position
			else
				writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
			if ((Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1) && (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)) { writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>"); } // copied from PP_TEMPLATE
			writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(Material.GetOffsetToWorkspace(Nesting.GetMaterialID(-1, true))) + "</thickness>");
			writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
			writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
			writer.WriteLine(AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");
			writer.WriteLine(AddTab(3) + "<clearance_arbor>0.0</clearance_arbor>");
			writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
			writer.WriteLine(AddTab(2) + "</gouge_check>");
			Tooldia = 0.01F;
			writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
			// The written offset is the step's contour offset plus the general contour offset of
			// the current material. Example: 0.05 plus 0.02 gives 0.07.
			writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + "</offset>");
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>coping</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>PSG</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>PLBG</name>");
			// With X_Angle equal to 1 the edge overlap is written as stored, otherwise negated.
			// Example: overlap 0.3 gives 0.3 reversed, -0.3 otherwise.
			if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1) writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) + "</move>"); else writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1) + "</move>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
			// BD1 and BD0 are added only when the work has at least one drilling; the two checks
			// test the same condition, so both surfaces appear together, BD1 first.
			if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
			{ writer.WriteLine(AddTab(2) + "<mach_surf>"); writer.WriteLine(AddTab(3) + "<name>BD1</name>"); writer.WriteLine(AddTab(2) + "</mach_surf>"); } // "BD1" will not be fully machined from side, remaining 0,6mm disc will be removed in „IL...“ Workingsteps
			if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
			{ writer.WriteLine(AddTab(2) + "<mach_surf>"); writer.WriteLine(AddTab(3) + "<name>BD0</name>"); writer.WriteLine(AddTab(2) + "</mach_surf>"); }
			// The reverse attribute is appended here, to the tool direction and to the
			// clearance-area direction, so all three directions follow the same X_Angle setting.
			writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + reverse + "/>");
			writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + reverse + "/>");

			writer.WriteLine(AddTab(2) + "<pattern>");
			writer.WriteLine(AddTab(3) + "<type>Projectcurves</type>");
			// Curves are projected from the highest machinable blank level down to the lowest
			// machinable coping level.
			writer.WriteLine(AddTab(3) + "<heights start=\"blank_max_mach\" end=\"coping_min_mach\"/>");
			writer.WriteLine(AddTab(3) + "<start_point>");
			writer.WriteLine(AddTab(4) + "<shift_value>0.8</shift_value>");
			writer.WriteLine(AddTab(3) + "</start_point>");
			writer.WriteLine(AddTab(3) + "<containment>");
			writer.WriteLine(AddTab(4) + "<name>C</name>");
			// The containment offset is the negated X_Offset2DCurve value, so a positive setting
			// shrinks the area by that amount.
			writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)) * -1) + "</offset>");
			writer.WriteLine(AddTab(4) + "<hole>false</hole>");
			// The inside tool setting is written only for the step named exactly S20_Prep_180.
			if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "S20_Prep_180") { writer.WriteLine(AddTab(4) + "<tool>inside</tool>"); }
			writer.WriteLine(AddTab(3) + "</containment>");
			writer.WriteLine(AddTab(3) + "<curves_type>offset</curves_type>");
			writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) + "</stepover>");
			// The number of right-side cuts is the absolute value of X_Deliver divided by
			// X_PathSpacing, rounded. Example: 0.6 over 0.2 gives 3. A spacing of 0 makes the
			// double division give infinity or NaN instead of throwing.
			Hoehe = (float)Math.Round(Math.Abs(Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) / Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing))), 0);
			writer.WriteLine(AddTab(3) + "<left_number_of_cuts>" + 0 + "</left_number_of_cuts>");
			writer.WriteLine(AddTab(3) + "<right_number_of_cuts>" + Hoehe + "</right_number_of_cuts>"); // Bahnabstand 
			writer.WriteLine(AddTab(3) + "<offset_direction>Right</offset_direction>");
			// GetCutOrderText(1) supplies the cut order text; only one-way cutting is written for
			// this cycle.
			writer.WriteLine(AddTab(3) + "<cut_order>" + GetCutOrderText(1) + "</cut_order>");
			writer.WriteLine(AddTab(3) + "<cut_method>one_way</cut_method>");
			// The general Milldirection parameter chooses the one-way direction: 0 gives climb,
			// any other value gives conventional.
			if (FP.GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW.Milldirection) == 0)
			{
				writer.WriteLine(AddTab(3) + "<one_way_dir>climb</one_way_dir>");
			}
			else
			{
				writer.WriteLine(AddTab(3) + "<one_way_dir>conventional</one_way_dir>");
			}
			writer.WriteLine(AddTab(2) + "</pattern>");

			writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
			writer.WriteLine(AddTab(2) + "<link>");
			writer.WriteLine(AddTab(3) + "<distances>");
			writer.WriteLine(AddTab(4) + "<clearance_area>");
			// Typ is used only here and in KeepOrientation, so the step type affects only the
			// clearance and orientation elements of the link block.
			writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0, null));
			writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + reverse + "/>");
			writer.WriteLine(AddTab(4) + "</clearance_area>");
			writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
			writer.WriteLine(AddTab(4) + "<rapid>0.2</rapid>");
			writer.WriteLine(AddTab(4) + "<feed>0.2</feed>");
			writer.WriteLine(AddTab(4) + "<air>0.5</air>");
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
			writer.WriteLine(AddTab(5) + "<type>spline</type>");
			writer.WriteLine(AddTab(4) + "</small>");
			writer.WriteLine(AddTab(4) + "<large>");
			writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
			writer.WriteLine(AddTab(4) + "</large>");
			writer.WriteLine(AddTab(4) + "<size>2</size>");
			writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
			writer.WriteLine(AddTab(3) + "<links_between_slice>");
			writer.WriteLine(AddTab(4) + "<small>");
			writer.WriteLine(AddTab(5) + "<type>spline</type>");
			writer.WriteLine(AddTab(4) + "</small>");
			writer.WriteLine(AddTab(4) + "<large>");
			writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
			writer.WriteLine(AddTab(4) + "</large>");
			writer.WriteLine(AddTab(4) + "<size>2</size>");
			writer.WriteLine(AddTab(3) + "</links_between_slice>");
			writer.WriteLine(AddTab(3) + "<links_between_pass>");
			writer.WriteLine(AddTab(4) + "<small>");
			writer.WriteLine(AddTab(5) + "<type>spline</type>");
			writer.WriteLine(AddTab(4) + "</small>");
			writer.WriteLine(AddTab(4) + "<large>");
			writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
			writer.WriteLine(AddTab(4) + "</large>");
			writer.WriteLine(AddTab(4) + "<size>2</size>");
			writer.WriteLine(AddTab(3) + "</links_between_pass>");
			writer.WriteLine(AddTab(2) + "</link>");
			writer.WriteLine(AddTab(2) + "<tool_axis>");
			writer.WriteLine(AddTab(3) + "-");
			// A positive clamped angle selects 5-axis output; the fixed tilt angle written is
			// always 0, so the computed angle decides only which branch is taken.
			if (TiltAngle > 0)
			{
				writer.WriteLine(AddTab(3) + "<out_type>5axis</out_type>");
				writer.WriteLine(AddTab(3) + "<tilt_strategy>fixed_angle</tilt_strategy>");
				writer.WriteLine(AddTab(3) + "<tilt_angle>0</tilt_angle>");
				writer.WriteLine(AddTab(3) + "<tilt_axis name=\"I\"/>");
				// The fixed limit block is written only when engine type 0 is iXMill1l; other
				// engines get 5-axis output with no limits.
				if (EngineSets.GetEngineTyp(0) == (short)EngineSets.Typ.iXMill1l) // 5x simultan with three rotary axes: A, C, BC axis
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
			else writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
			writer.WriteLine(AddTab(2) + "</tool_axis>");
			// SetSpindle writes the spindle settings inside the cycle, so it must run before the
			// closing cycle tag.
			SetSpindle(writer, ref fB);
			writer.WriteLine(AddTab(1) + "</cycle>");
		}
	}
    #endregion
}
