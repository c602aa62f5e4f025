/*
 * Writes the XML cycle blocks for two machining operations, an engraving pass and a spiral
 * finishing pass, straight into an open StreamWriter. Each method reads settings from the FB
 * block, the Work and the Tool, then writes one cycle element in a fixed order: rates, tool, gouge
 * check, machined surfaces, pattern, links, tool axis and spindle. The shared helpers (DefineTool,
 * AddSV, DefaultClearence, KeepOrientation, SetSpindle) are called at fixed points between
 * hand-written lines, so moving a call moves its output into a different parent element. An
 * X_Angle value of 1 adds reverse="true" to every direction element of the cycle.
 */
using System;
using System.Management;
using System.IO;
using System.Windows;
using System.Xml.Linq;

using DentalCAM.ViewModels.Module;
using System.Security.Policy;
using HK = DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using FbMW = DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW;
using WorkConstants = DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants;

namespace DentalCAM.ViewModels.Module
{
	public static partial class MWtemplate
	{
		/// <summary>
		/// Writes one engraving cycle with a ConstantCusp pattern. Both the gouge-check thickness
		/// and the machining offset come from the material's EngravingDepth, so the tool path
		/// follows the surface at engraving depth.
		/// </summary>
		private static void Create_STLEngraving(System.IO.StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
		{
			// WBG \ BG
			string reverse;
			// Only the exact value 1 reverses. The same suffix goes on machining_direction,
			// tool_direction and the clearance direction, so all three always flip together.
			if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1)
			{
				reverse = " reverse=\"true\"";
			}
			else
			{
				reverse = "";
			}

			// The null-conditional ToString means a missing X_Number gives name="" instead of
			// throwing.
			writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(FbMW.X_Number)?.ToString() + "\">");
			writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
			writer.WriteLine(AddTab(2) + "<rates>");
			// Feed, plunge and retract all use the same checked X_VS value, rounded to whole
			// units. Math.Round rounds halves to even by default, so 1200.5 becomes 1200.
			writer.WriteLine(AddTab(3) + "<feed>" + System.Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB), 0) + "</feed>");
			writer.WriteLine(AddTab(3) + "<plunge>" + System.Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB), 0) + "</plunge>");
			writer.WriteLine(AddTab(3) + "<retract>" + System.Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB), 0) + "</retract>");
			writer.WriteLine(AddTab(2) + "</rates>");
			writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
			writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
			writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
			writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
			// DefineTool takes the depth by reference, but this method does not read the value
			// again after the call.
			var toolDiaDepth = 0f;
			DefineTool(writer, ref Tool, ref fB, ref toolDiaDepth, 0);

			writer.WriteLine(AddTab(2) + "<gouge_check>");
			writer.WriteLine(AddTab(3) + "<status>true</status>");
			writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
			writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
			writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
			writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
			// The sinter bridge surface is checked for collisions only when the work has sinter
			// bridges switched on.
			if (System.Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
			{
				writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
			}
			writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
			writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
			writer.WriteLine(AddTab(3) + "<check_surf>WVcolcheck</check_surf>");

			float I;
			if (float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out I))
			{
				writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
			}
			else
			{
				writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
			}

			//Sinterbridge FixRing für Kollisionsabfrage hinzufügen
			if (System.Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1 && System.Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_Typ)) == 3)
			{
				// Needs both sinter bridges switched on and bridge type 3. Other types get no
				// extra ring surface.
				writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
			}

			// AddSV writes its lines inside gouge_check, before check_between_points, so it must
			// stay between the open and close tags.
			AddSV(writer);

			writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");

			// The material index is found from the nesting's material ID. This value must match
			// the offset written below, or the check and the path would use different depths.
			writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(), -1), HK.Set.MS.EngravingDepth)) + "</thickness>");
			writer.WriteLine(AddTab(3) + "<links_containment>");
			writer.WriteLine(AddTab(4) + "<name>LC</name>");
			writer.WriteLine(AddTab(4) + "<hole>false</hole>");
			writer.WriteLine(AddTab(3) + "</links_containment>");
			writer.WriteLine(AddTab(3) + "<clearance_shaft>0.2</clearance_shaft>");
			writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
			writer.WriteLine(AddTab(2) + "</gouge_check>");

			writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
			writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB)) + "</cut_tolerance>");
			writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(), -1), HK.Set.MS.EngravingDepth)) + "</offset>");
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>coping</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");

			// Whatever surfaces this helper writes sit in the mach_surf list between coping and
			// drops.
			AddSonderMachining_Proficad(writer, ref fB);

			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>drops</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
			writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + reverse + "/>");
			writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + reverse + "/>");
			writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
			writer.WriteLine(AddTab(2) + "<pattern>");
			writer.WriteLine(AddTab(3) + "<type>ConstantCusp</type>");
			writer.WriteLine(AddTab(3) + "<containment>");
			writer.WriteLine(AddTab(4) + "<name>C</name>");

			// The containment boundary has a fixed offset of -0.1.
			float offset = -0.1f;

			writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(offset) + "</offset>");

			writer.WriteLine(AddTab(4) + "<hole>false</hole>");
			writer.WriteLine(AddTab(3) + "</containment>");

			writer.WriteLine(AddTab(3) + "</pattern>");

			writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
			writer.WriteLine(AddTab(2) + "<link>");
			writer.WriteLine(AddTab(3) + "<distances>");
			writer.WriteLine(AddTab(4) + "<clearance_area>");
			// The engraving cycle passes an extra 0f and the FB block to DefaultClearence. The
			// finish cycle calls it with Typ alone.
			writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0f, fB));

			writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + reverse + "/>");
			writer.WriteLine(AddTab(4) + "</clearance_area>");
			writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
			// Fixed link distances: rapid 60, feed 0.5, air 5.
			writer.WriteLine(AddTab(4) + "<rapid>60</rapid>");
			writer.WriteLine(AddTab(4) + "<feed>0.5</feed>");
			writer.WriteLine(AddTab(4) + "<air>5</air>");
			writer.WriteLine(AddTab(3) + "</distances>");
			writer.WriteLine(AddTab(3) + "<first_entry>");
			writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
			writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
			writer.WriteLine(AddTab(3) + "</first_entry>");
			writer.WriteLine(AddTab(3) + "<last_exit>");
			writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
			writer.WriteLine(AddTab(3) + "</last_exit>");
			writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
			writer.WriteLine(AddTab(4) + "<small>");
			writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
			writer.WriteLine(AddTab(4) + "</small>");
			writer.WriteLine(AddTab(4) + "<large>");
			writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
			writer.WriteLine(AddTab(4) + "</large>");
			writer.WriteLine(AddTab(4) + "<size>1</size>");
			writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
			writer.WriteLine(AddTab(3) + "<links_between_slice>");
			writer.WriteLine(AddTab(4) + "<small>");
			writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
			writer.WriteLine(AddTab(4) + "</small>");
			writer.WriteLine(AddTab(4) + "<large>");
			writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
			writer.WriteLine(AddTab(4) + "</large>");
			writer.WriteLine(AddTab(4) + "<size>1</size>");
			writer.WriteLine(AddTab(3) + "</links_between_slice>");
			writer.WriteLine(AddTab(3) + "<links_between_pass>");
			writer.WriteLine(AddTab(4) + "<small>");
			writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
			writer.WriteLine(AddTab(4) + "</small>");
			writer.WriteLine(AddTab(4) + "<large>");
			writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
			writer.WriteLine(AddTab(4) + "</large>");
			// Only the engraving cycle writes links_between_pass. Its 0.2 size separates small
			// from large gaps between passes.
			writer.WriteLine(AddTab(4) + "<size>0.2</size>");
			writer.WriteLine(AddTab(3) + "</links_between_pass>");
			writer.WriteLine(AddTab(2) + "</link>");
			writer.WriteLine(AddTab(2) + "<tool_axis>");
			writer.WriteLine(AddTab(3) + "-");
			writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
			writer.WriteLine(AddTab(2) + "</tool_axis>");
			// The spindle settings must come last, just before the cycle closes.
			SetSpindle(writer, ref fB);
			writer.WriteLine(AddTab(1) + "</cycle>");
		}

		/// <summary>
		/// Writes a finishing cycle with a spiral pattern. The fitting, remaining-surface, X_Angle
		/// and indication-type parameters decide which surfaces it machines and which it checks,
		/// and the tool diameter decides how the spiral centre is given.
		/// </summary>
		private static void Create_GrindFinish(System.IO.StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
		{
			// WBG \ BG
			string reverse;
			if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1)
			{
				reverse = " reverse=\"true\"";
			}
			else
			{
				reverse = "";
			}

			// Filled only in the small-tool branch of the center point choice further down.
			P3D XYforDrill = new P3D();

			// Set to 1 only for fitting 1 with remaining surface 0. Every other combination leaves
			// 0. When set, the pins check and the pinG and wing surfaces are dropped.
			byte fullContourPath = 0;
			if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_M_Fitting)) == 1 && System.Convert.ToInt32(fB.GetParameter(FbMW.X_M_RemainingSurface)) == 0)
			{
				fullContourPath = 1;
			}

			// Unlike the engraving cycle, this cycle carries type="finish".
			writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(FbMW.X_Number)?.ToString() + "\" type=\"finish\">");
			writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
			writer.WriteLine(AddTab(2) + "<rates>");
			writer.WriteLine(AddTab(3) + "<feed>" + System.Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB), 0) + "</feed>");
			writer.WriteLine(AddTab(3) + "<plunge>" + System.Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB), 0) + "</plunge>");
			writer.WriteLine(AddTab(3) + "<retract>" + System.Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB), 0) + "</retract>");
			writer.WriteLine(AddTab(2) + "</rates>");
			writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
			writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
			writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
			writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");

			// The depth value is the tool diameter minus the material's drill value. For example,
			// D 2.0 and a drill value of 0.5 give 1.5. The cut-tolerance diameter argument is
			// fixed at 0.
			float toolDiaDepth = System.Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_Drill();
			float DiaInCutTol = 0.0f;
			DefineTool(writer, ref Tool, ref fB, ref toolDiaDepth, DiaInCutTol);

			writer.WriteLine(AddTab(2) + "<gouge_check>");
			writer.WriteLine(AddTab(3) + "<status>true</status>");
			writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
			writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
			writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
			writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
			if (System.Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
			{
				writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
			}
			// Pins stay a collision surface only when they are not machined as part of a full
			// contour path.
			if (fullContourPath == 0)
			{
				writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
			}

			AddSV(writer);

			// This retract strategy is written only in the finish cycle.
			writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
			writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
			writer.WriteLine(AddTab(2) + "</gouge_check>");

			writer.WriteLine(AddTab(2) + "<!-- general parameters -->");

			writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB)) + "</cut_tolerance>");
			// Offset is the block's contour offset plus the material's general contour offset. For
			// example, 0.05 plus 0.02 gives 0.07.
			writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID())) + "</offset>");
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>coping</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>UBG</name>");
			// UBG is shifted by half of Imp_ZheightBLO0: downward for X_Angle 0, upward for any
			// other value. For example, 8 gives -4 or 4. A value such as 2 therefore moves up
			// without being reversed.
			if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
			{
				writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(System.Convert.ToSingle(W.GetParameter(WorkConstants.Imp_ZheightBLO0)) / -2) + "</move>");
			}
			else
			{
				writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(System.Convert.ToSingle(W.GetParameter(WorkConstants.Imp_ZheightBLO0)) / 2) + "</move>");
			}
			writer.WriteLine(AddTab(2) + "</mach_surf>");

			// Three outcomes. Without a full contour and with indication type not 3, the cycle
			// writes pinG and wing, plus PDL in one case. With a full contour and indication type
			// not 3, it writes PSG and PLB. With indication type 3, it writes none of these
			// surfaces.
			if (fullContourPath == 0 && System.Convert.ToInt32(W.GetParameter(WorkConstants.Imp_IndicationType)) != 3) // no $full_contour_path
			{
				// PDL is added only for the reversed side with remaining surface 1 and fitting 0.
				if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1 && System.Convert.ToInt32(fB.GetParameter(FbMW.X_M_RemainingSurface)) == 1 && System.Convert.ToInt32(fB.GetParameter(FbMW.X_M_Fitting)) == 0)
				{
					writer.WriteLine(AddTab(2) + "<mach_surf>");

					writer.WriteLine(AddTab(3) + "<name>PDL</name>");
					writer.WriteLine(AddTab(2) + "</mach_surf>");
				}


				writer.WriteLine(AddTab(2) + "<mach_surf>");
				writer.WriteLine(AddTab(3) + "<name>pinG</name>");

				writer.WriteLine(AddTab(2) + "</mach_surf>");
				writer.WriteLine(AddTab(2) + "<mach_surf>");
				writer.WriteLine(AddTab(3) + "<name>wing</name>");
				// The wing is moved by the edge overlap: negated for X_Angle 0, passed through
				// unchanged for any other value.
				if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
				{
					writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(FbMW.X_EdgeOverlap)) * -1) + "</move>");
				}
				else
				{
					writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(FbMW.X_EdgeOverlap)) + "</move>");
				}
				writer.WriteLine(AddTab(2) + "</mach_surf>");

			}
			else if ((System.Convert.ToInt32(W.GetParameter(WorkConstants.Imp_IndicationType)) != 3)) // Impression == 3 means CAD
			{
				writer.WriteLine(AddTab(2) + "<mach_surf>");
				writer.WriteLine(AddTab(3) + "<name>PSG</name>");
				writer.WriteLine(AddTab(2) + "</mach_surf>");

				writer.WriteLine(AddTab(2) + "<mach_surf>");
				writer.WriteLine(AddTab(3) + "<name>PLB</name>");
				writer.WriteLine(AddTab(2) + "</mach_surf>");
			}
			// BD1 is written for angle 0 and BD0 for angle 1, each moved by the edge overlap with
			// the matching sign. The two checks are separate, so any other angle value writes
			// neither.
			if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
			{
				writer.WriteLine(AddTab(2) + "<mach_surf>");
				writer.WriteLine(AddTab(3) + "<name>BD1</name>");
				writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(FbMW.X_EdgeOverlap)) * -1) + "</move>");
				writer.WriteLine(AddTab(2) + "</mach_surf>");
			}
			if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1)
			{
				writer.WriteLine(AddTab(2) + "<mach_surf>");
				writer.WriteLine(AddTab(3) + "<name>BD0</name>");
				writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(FbMW.X_EdgeOverlap)) * 1) + "</move>");
				writer.WriteLine(AddTab(2) + "</mach_surf>");
			}

			writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + reverse + "/>");
			writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + reverse + "/>");
			writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
			writer.WriteLine(AddTab(2) + "<pattern>");
			// The pattern type name comes from the block's X_Typ, converted to short.
			writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(System.Convert.ToInt16(fB.GetParameter(FbMW.X_Typ))) + "</type>");
			writer.WriteLine(AddTab(3) + "<curves_type>spiral</curves_type>");
			// The spiral's start radius and its stepover both use X_PathSpacing. The end radius is
			// fixed at 15.
			writer.WriteLine(AddTab(3) + "<radius_start>" + SetDecPunkt(fB.GetParameter(FbMW.X_PathSpacing)) + "</radius_start>");
			writer.WriteLine(AddTab(3) + "<radius_end>15</radius_end>");
			writer.WriteLine(AddTab(3) + "<containment>");
			writer.WriteLine(AddTab(4) + "<name>C</name>");
			writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(fB.GetParameter(FbMW.X_Offset2DCurve)) + "</offset>");

			writer.WriteLine(AddTab(4) + "<hole>false</hole>");
			writer.WriteLine(AddTab(3) + "</containment>");
			writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(FbMW.X_PathSpacing)) + "</stepover>");

			// Half the work's Z height, used only as the z of an explicit center point.
			float zhightFloat = (((float)W.CalcZheight()) / 2);

			// Tools wider than 1.5 use the named point CP. Tools of 1.5 or less, such as D 1.0,
			// use explicit coordinates taken from the BD1 drill position.
			if (System.Convert.ToDouble(Tool.GetParameter(HK.T.D)) > 1.5)
			{
				writer.WriteLine(AddTab(3) + "<center_point name=\"CP\"/>");
			}
			else
			{
				MW_Curves.GetDrillPos("BD1", ref XYforDrill);
				// The x and y come from BD1 for either X_Angle value. The z is half the Z height.
				writer.WriteLine(AddTab(3) + "<center_point  z=\"" + SetDecPunkt(1 * zhightFloat) + "\" y=\"" + SetDecPunkt(XYforDrill.Y) + "\" x=\"" + SetDecPunkt(XYforDrill.X) + "\"/>");
			}

			writer.WriteLine(AddTab(3) + "<follow_containment>true</follow_containment>");

			writer.WriteLine(AddTab(3) + "<ramps>");
			writer.WriteLine(AddTab(4) + "<angle>1</angle>");
			writer.WriteLine(AddTab(4) + "<length>15</length>");
			writer.WriteLine(AddTab(4) + "<type>helical</type>");
			writer.WriteLine(AddTab(3) + "</ramps>");
			writer.WriteLine(AddTab(3) + "</pattern>");
			writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
			writer.WriteLine(AddTab(2) + "<link>");
			writer.WriteLine(AddTab(3) + "<distances>");
			writer.WriteLine(AddTab(4) + "<clearance_area>");

			// Called with Typ only, unlike the engraving cycle.
			writer.WriteLine(AddTab(5) + DefaultClearence(Typ));

			writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + reverse + "/>");

			writer.WriteLine(AddTab(4) + "</clearance_area>");
			writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
			writer.WriteLine(AddTab(4) + "<rapid>60</rapid>");
			// Link feed and air distances here are 0.6 and 0.5, compared with 0.5 and 5 in
			// engraving.
			writer.WriteLine(AddTab(4) + "<feed>0.6</feed>");
			writer.WriteLine(AddTab(4) + "<air>0.5</air>");
			writer.WriteLine(AddTab(3) + "</distances>");
			writer.WriteLine(AddTab(3) + "<first_entry>");
			writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
			writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
			writer.WriteLine(AddTab(4) + "<use_leadin_as_ramp>false</use_leadin_as_ramp>");
			writer.WriteLine(AddTab(3) + "</first_entry>");
			writer.WriteLine(AddTab(3) + "<last_exit>");
			writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
			writer.WriteLine(AddTab(3) + "</last_exit>");
			writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
			writer.WriteLine(AddTab(4) + "<small>");
			// Small gaps follow the surfaces while large gaps use feed distance. The same split is
			// used between slices.
			writer.WriteLine(AddTab(5) + "<type>follow_surfaces</type>");
			writer.WriteLine(AddTab(4) + "</small>");
			writer.WriteLine(AddTab(4) + "<large>");
			writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
			writer.WriteLine(AddTab(4) + "</large>");
			writer.WriteLine(AddTab(4) + "<size>1</size>");
			writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
			writer.WriteLine(AddTab(3) + "<links_between_slice>");
			writer.WriteLine(AddTab(4) + "<small>");
			writer.WriteLine(AddTab(5) + "<type>follow_surfaces</type>");
			writer.WriteLine(AddTab(4) + "</small>");
			writer.WriteLine(AddTab(4) + "<large>");
			writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
			writer.WriteLine(AddTab(4) + "</large>");
			writer.WriteLine(AddTab(4) + "<size>1</size>");
			writer.WriteLine(AddTab(3) + "</links_between_slice>");
			writer.WriteLine(AddTab(2) + "</link>");
			writer.WriteLine(AddTab(2) + "<tool_axis>");
			writer.WriteLine(AddTab(3) + "-");
			writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
			writer.WriteLine(AddTab(2) + "</tool_axis>");
			// Spindle settings close the cycle, in the same position as in engraving.
			SetSpindle(writer, ref fB);
			writer.WriteLine(AddTab(1) + "</cycle>");
		}


	}
}
