/*
 * Writes one XML cycle element of type finish into the open writer, built from the parameter set
 * fB, the tool, the work W and material and nesting lookups. One X_Angle test up front yields a
 * reverse attribute that is reused on the machining, tool and clearance directions. The cycle is
 * then filled in a fixed order: rates, tool definition, two gouge_check blocks, general parameters
 * with machined surfaces, the pattern, link distances, tool axis and spindle, before it is closed.
 * Material queries all use Nesting.GetMaterialID(-1, isblank: true) and, together with Typ and the
 * work's nesting flags, decide which optional surfaces appear.
 */
using System;
using System.IO;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module;

public static partial class MWtemplate
{
	/// <summary>
	/// Typ feeds DefaultClearence and KeepOrientation, drops the pins check surface for 4, 6 and 8,
	/// and drops the PSG surface for 4.
	/// </summary>
	private static void Create_Rough_Attachments(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
	{
		// Only an X_Angle of exactly 1 yields ` reverse="true"`; any other integer value leaves
		// the direction elements without the attribute.
		string reverse;
		if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
		{
			reverse = " reverse=\"true\"";
		}
		else
		{
			reverse = "";
		}
		writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number) + "\" type=\"finish\">");
		writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
		writer.WriteLine(AddTab(2) + "<rates>");
		// Feed, plunge and retract all come from the same X_VS value after FP.CheckHSCParameter,
		// rounded to a whole number; Math.Round rounds midpoints to even, so 1234.5 gives 1234 and
		// 1234.6 gives 1235.
		writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</feed>");
		writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</plunge>");
		writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</retract>");
		writer.WriteLine(AddTab(2) + "</rates>");
		writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
		writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
		writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
		writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
		// For grinding-strategy materials with a front tooth cavity, only the cycle header and
		// rates are written, the cycle is closed and the method returns here, before the tool,
		// gouge checks, pattern, links and spindle.
		if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, isblank: true)) && W.GetIsFrontToothCavity(1) == 1)
		{
			writer.WriteLine(AddTab(1) + "</cycle>");
			return;
		}
		// The diameter handed to DefineTool is the tool's D minus Material.GetAmA_GES(), so D 2.0
		// with 0.05 gives 1.95.
		float toolDiameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D));
		toolDiameter -= Material.GetAmA_GES();
		DefineTool(writer, ref Tool, ref fB, ref toolDiameter, 0f);
		writer.WriteLine(AddTab(2) + "<gouge_check>");
		writer.WriteLine(AddTab(3) + "<status>true</status>");
		writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
		writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
		writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
		writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
		// The same Nest_SB_On test also adds SinSteg as a machined surface further down, so check
		// and machined surface lists stay in step.
		if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
		{
			writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
		}
		writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
		// Typ 4, 6 and 8 never get the pins check surface; every other type gets it only when
		// PrefabWithoutBar returns 0. The pins machined surface below depends only on
		// PrefabWithoutBar, not on Typ.
		switch (Typ)
		{
		case 4:
		case 6:
		case 8:
			break;
		default:
			if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, isblank: true)) == 0)
			{
				writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
			}
			break;
		}
		writer.WriteLine(AddTab(3) + "<check_surf>wing</check_surf>");
		// The sign of move depends on X_Angle being 0, while reverse depends on it being 1: 0 with
		// an overlap of 0.1 writes -0.1, 1 writes 0.1, and any other value also writes the overlap
		// unchanged but without reverse.
		if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
		{
			writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1f) + "</move>");
		}
		else
		{
			writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) + "</move>");
		}
		// AddSV writes into the first gouge_check while it is still open, between move and the
		// blank collision surface.
		AddSV(writer);
		// A missing parameter gives null through ?. and fails TryParse just like unparsable text,
		// so both lead to the open blank_collcheck; only a value that parses as a float selects
		// the closed variant.
		if (!float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out var _))
		{
			writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
		}
		else
		{
			writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
		}
		writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
		writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
		writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
		writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
		writer.WriteLine(AddTab(3) + "<links_containment>");
		writer.WriteLine(AddTab(4) + "<name>LC</name>");
		writer.WriteLine(AddTab(4) + "<hole>false</hole>");
		writer.WriteLine(AddTab(3) + "</links_containment>");
		writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
		writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
		// Both gouge_check tolerances use GetCutTolerance mode 1, while the cycle's own
		// cut_tolerance uses mode 0.
		writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
		writer.WriteLine(AddTab(2) + "</gouge_check>");
		// The second gouge_check checks only the blank and the optional SB blank surface, and adds
		// a stock thickness from GetOffsetToWorkspace instead of move and the link checks.
		writer.WriteLine(AddTab(2) + "<gouge_check>");
		writer.WriteLine(AddTab(3) + "<status>true</status>");
		writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
		writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
		writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
		if (!float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out var _))
		{
			writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
		}
		else
		{
			writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
		}
		// blank_collcheckSB needs both Nest_SB_On equal to 1 and Nest_SB_Typ equal to 3.
		if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1 && Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
		{
			writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
		}
		writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(Material.GetOffsetToWorkspace(Nesting.GetMaterialID(-1, isblank: true))) + "</thickness>");
		writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
		writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
		writer.WriteLine(AddTab(2) + "</gouge_check>");
		writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
		float num3 = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) / 2f;
		if ((double)num3 < 0.02)
		{
			num3 = 0.02f;
		}
		if ((double)num3 > 0.035)
		{
			num3 = 0.035f;
		}
		writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
		// The written offset is the feature's contour offset plus the material's general contour
		// offset, so 0.02 plus 0.01 gives 0.03.
		writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, isblank: true))) + "</offset>");
		writer.WriteLine(AddTab(2) + "<mach_surf>");
		writer.WriteLine(AddTab(3) + "<name>coping</name>");
		writer.WriteLine(AddTab(2) + "</mach_surf>");
		writer.WriteLine(AddTab(2) + "<mach_surf>");
		writer.WriteLine(AddTab(3) + "<name>ULL</name>");
		writer.WriteLine(AddTab(2) + "</mach_surf>");
		if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
		{
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>SinSteg</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
		}
		writer.WriteLine(AddTab(2) + "<mach_surf>");
		writer.WriteLine(AddTab(3) + "<name>drops</name>");
		writer.WriteLine(AddTab(2) + "</mach_surf>");
		// The parameter must be non-null and either an empty string or an integer above 0. The
		// empty-string test comes first so that an empty value never reaches Convert.ToInt32,
		// which would throw on it. The material must also have a protective belt and Typ must not
		// be 4.
		if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null && (("" == W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0) && Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID(-1, isblank: true)) == 1 && Typ != 4))
		{
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>PSG</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
		}
		// The surface name is MP followed by the X_Angle parameter's string form, and it is only
		// written when that parameter converts to 1.
		if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
		{
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>MP" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle) + "</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
		}
		if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, isblank: true)) == 0)
		{
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>pins</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
		}
		// pinG is independent of pins: a material can yield both, either or neither surface.
		if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, isblank: true)) == 1)
		{
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>pinG</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
		}
		// Any positive drilling count adds both BD1 and BD0 together; a count of 0 adds neither.
		if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
		{
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>BD1</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
			writer.WriteLine(AddTab(2) + "<mach_surf>");
			writer.WriteLine(AddTab(3) + "<name>BD0</name>");
			writer.WriteLine(AddTab(2) + "</mach_surf>");
		}
		writer.WriteLine(AddTab(2) + "<use_blank>false</use_blank>");
		writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + reverse + "/>");
		writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + reverse + "/>");
		writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
		writer.WriteLine(AddTab(2) + "<pattern>");
		// GetMwFbName(0) supplies the pattern type; roughing is by offset and by regions.
		writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(0) + "</type>");
		writer.WriteLine(AddTab(3) + "<rough_type>Offset</rough_type>");
		writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
		writer.WriteLine(AddTab(3) + "<containment>");
		writer.WriteLine(AddTab(4) + "<name>C</name>");
		// The containment curve C is offset by X_Offset2DCurve, while rough diameter 4.0 and
		// corner radius 2.0 are fixed.
		float containmentOffset = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve));
		writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(containmentOffset) + "</offset>");
		writer.WriteLine(AddTab(4) + "<hole>false</hole>");
		writer.WriteLine(AddTab(3) + "</containment>");
		writer.WriteLine(AddTab(3) + "<rough_diameter>" + SetDecPunkt(4.0) + "</rough_diameter>");
		writer.WriteLine(AddTab(3) + "<rough_corner_radius>" + SetDecPunkt(2.0) + "</rough_corner_radius>");
		writer.WriteLine(AddTab(3) + "<restrict_auto_height_by_containment>true</restrict_auto_height_by_containment>");
		writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) + "</stepover>");
		writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) + "</depth_step>");
		writer.WriteLine(AddTab(3) + "<ramps>");
		writer.WriteLine(AddTab(4) + "<angle>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_RampAngle)) + "</angle>");
		writer.WriteLine(AddTab(4) + "<length>80</length>");
		writer.WriteLine(AddTab(4) + "<type>helical</type>");
		writer.WriteLine(AddTab(3) + "</ramps>");
		writer.WriteLine(AddTab(3) + "<cut_method>one_way</cut_method>");
		writer.WriteLine(AddTab(3) + "<one_way_dir>climb</one_way_dir>");
		writer.WriteLine(AddTab(2) + "</pattern>");
		writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
		writer.WriteLine(AddTab(2) + "<link>");
		writer.WriteLine(AddTab(3) + "<distances>");
		writer.WriteLine(AddTab(4) + "<clearance_area>");
		// The clearance area text comes from DefaultClearence for this Typ, and its direction
		// carries the same reverse attribute as the machining direction.
		writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0f, null));
		writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + reverse + "/>");
		writer.WriteLine(AddTab(4) + "</clearance_area>");
		writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
		// The rapid distance is 1.5 times the depth step with a floor of 0.4: a depth step of 0.2
		// gives 0.3, raised to 0.4, and 0.5 gives 0.75.
		num3 = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
		num3 *= 1.5f;
		if ((double)num3 < 0.4)
		{
			num3 = 0.4f;
		}
		writer.WriteLine(AddTab(4) + "<rapid>" + SetDecPunkt(num3) + "</rapid>");
		// The feed distance is the depth step itself with a floor of 0.2; a depth step of 0.25
		// stays 0.25.
		num3 = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
		if ((double)num3 < 0.2)
		{
			num3 = 0.2f;
		}
		writer.WriteLine(AddTab(4) + "<feed>" + SetDecPunkt(num3) + "</feed>");
		// The air distance is the depth step with a floor of 0.3, so a depth step of 0.25 is
		// raised to 0.3.
		num3 = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
		if ((double)num3 < 0.3)
		{
			num3 = 0.3f;
		}
		writer.WriteLine(AddTab(4) + "<air>" + SetDecPunkt(num3) + "</air>");
		writer.WriteLine(AddTab(3) + "</distances>");
		// First entry and last exit both go through the clearance area, and only the entry ramps.
		writer.WriteLine(AddTab(3) + "<first_entry>");
		writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
		writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
		writer.WriteLine(AddTab(3) + "</first_entry>");
		writer.WriteLine(AddTab(3) + "<last_exit>");
		writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
		writer.WriteLine(AddTab(3) + "</last_exit>");
		// Links inside a region are splines without a ramp, and moves between regions go by rapid
		// distance.
		writer.WriteLine(AddTab(3) + "<region>");
		writer.WriteLine(AddTab(4) + "<inside>");
		writer.WriteLine(AddTab(5) + "<type>spline</type>");
		writer.WriteLine(AddTab(5) + "<ramp>false</ramp>");
		writer.WriteLine(AddTab(4) + "</inside>");
		writer.WriteLine(AddTab(4) + "<outside>");
		writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
		writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
		writer.WriteLine(AddTab(4) + "</outside>");
		writer.WriteLine(AddTab(3) + "</region>");
		writer.WriteLine(AddTab(3) + "<slice>");
		writer.WriteLine(AddTab(4) + "<type>direct</type>");
		writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
		writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
		writer.WriteLine(AddTab(3) + "</slice>");
		writer.WriteLine(AddTab(3) + "<passes>");
		writer.WriteLine(AddTab(4) + "<type>rapid_distance</type>");
		writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
		writer.WriteLine(AddTab(3) + "</passes>");
		writer.WriteLine(AddTab(2) + "</link>");
		// The tool axis output is fixed to 3axis regardless of the angle settings.
		writer.WriteLine(AddTab(2) + "<tool_axis>");
		writer.WriteLine(AddTab(3) + "-");
		writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
		writer.WriteLine(AddTab(2) + "</tool_axis>");
		// SetSpindle writes the spindle settings from fB last; the full path and the early
		// grinding-strategy return both end by closing the cycle at indentation level 1.
		SetSpindle(writer, ref fB);
		writer.WriteLine(AddTab(1) + "</cycle>");
	}
}
