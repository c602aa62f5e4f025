/*
 * Writes one roughing cycle for a prefab part to the writer as indented XML-style lines, for a
 * single run that indexes Mill.mGS.PreMillM. Values come from the fB parameter block, the tool
 * diameter and material lookups, and the lines are written in a fixed order: rates, then the tool
 * via DefineTool, then gouge check, surfaces, pattern, links and spindle. Run sets the cut's Z
 * range: the start is this entry's Zstart and the end is the next entry's Zstart. Typ selects the
 * clearance line, the orientation line and the slice link type. Material.PrefabWithoutBar controls
 * whether pins appear, both as a gouge-check surface and as a machined surface.
 */
using System;
using System.IO;
using System.Security.Principal;
using FbMW = DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW;

namespace DentalCAM.ViewModels.Module {
    public static partial class MWtemplate {
        /// <summary>
        /// Run is passed by ref but is only read here, so the caller's value is left unchanged. It
        /// must be a valid index into PreMillM, because it is used directly as an index below.
        /// </summary>
        private static void Create_PreFabRough(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref short Run) {
            string sMill;
            float TScheit;
            // Entry stays 0 throughout this method, so every ramp branch keyed on it writes true.
            byte Entry = 0;

            // An X_Angle of exactly 1 adds a reverse="true" attribute to the machining, tool and
            // clearance direction elements; any other value leaves them without the attribute.
            if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1) {
                sMill = " reverse=\"true\"";
            } else {
                sMill = "";
            }
            

            // The cycle name is X_Number, an underscore, and Run passed through Format.fctAddZeros
            // with width 2.
            writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(FbMW.X_Number) + "_" +  Format.fctAddZeros(Run.ToString(), 2)  + "\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");

            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed is X_VS after FP.CheckHSCParameter, rounded to whole units with Math.Round's
            // default to-even rule, so 1500.5 becomes 1500 and no decimal separator is written.
            writer.WriteLine( AddTab(3) + "<feed>" + Math.Round((double)FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB), 0).ToString() + "</feed>" );
            // Plunge and retract use ToString with the invariant culture, so their decimal separator
            // is always a point.
            writer.WriteLine( AddTab(3) + "<plunge>" + (System.Convert.ToSingle(fB.GetParameter(FbMW.X_VS)) * 0.5f).ToString(System.Globalization.CultureInfo.InvariantCulture) + "</plunge>" );

            // With an X_VS of 800, the plunge line above gets 400 and this retract line gets 1600.
            writer.WriteLine( AddTab(3) + "<retract>" + (System.Convert.ToSingle(fB.GetParameter(FbMW.X_VS)) * 2f).ToString(System.Globalization.CultureInfo.InvariantCulture) + "</retract>" );
            writer.WriteLine(AddTab(2) + "</rates>");

            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");

            // The value handed to DefineTool is the tool diameter minus twice the material's
            // leftover allowance; for example, D 2 and a rest of 0.1 give 1.8. It is passed by
            // ref, so DefineTool may change it, but it is not read again here.
            float ToolOffsetAnpassen = System.Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Rest() * 2;
            DefineTool(writer, ref Tool, ref fB, ref ToolOffsetAnpassen);


            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");

            // Pins are only checked when PrefabWithoutBar returns 0 for the current material. The
            // same test before the pins mach_surf keeps the gouge list and the machined surfaces
            // in step.
            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1)) == 0) {
                writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            }
            // AddSV writes its lines inside the open gouge_check element, so the call must stay
            // between the opening tag and the closing tag.
            AddSV(writer);

            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            // The gouge-check tolerance asks GetCutTolerance for mode 1, while cut_tolerance below
            // uses mode 0.
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");

            // The offset is the block's contour offset plus the material's general contour offset;
            // for example, 0.05 plus 0.02 gives 0.07.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt((System.Convert.ToSingle(fB.GetParameter(FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1)))) + "</offset>");
            writer.WriteLine( AddTab(2) + "<mach_surf>" );
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>ULL</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>drops</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1)) == 0) {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>pins</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
                
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>UBG</name>");
            // This tests X_Angle against 0, while the reverse flag tests against 1. A value of 0
            // negates EdgeOverlap (0.3 becomes -0.3), and every other value, including ones that
            // are neither 0 nor 1, writes it positive.
            if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0) {
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(FbMW.X_EdgeOverlap)) * (-1)) + "</move>");
            }
            else {
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(FbMW.X_EdgeOverlap))) + "</move>");
            }
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>Bbgr</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>Wsr</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            writer.WriteLine( AddTab(2) + "<use_blank>true</use_blank>" );
            writer.WriteLine( AddTab(2) + "<machining_direction name=\"I\"" + sMill + "/>" );
            writer.WriteLine( AddTab(2) + "<tool_direction name=\"I\"" + sMill + "/>" );

            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(0) + "</type>");
            writer.WriteLine(AddTab(3) + "<rough_type>Offset</rough_type>");
            
            writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            writer.WriteLine(AddTab(3) + "<containment>");
            writer.WriteLine(AddTab(4) + "<name>B01</name>");
            // The containment offset is minus half the tool diameter plus X_Offset2DCurve; for
            // example, D 2 and a curve offset of 0.1 give -0.9.
            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt((System.Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / (-2) + System.Convert.ToSingle(fB.GetParameter(FbMW.X_Offset2DCurve)))) + "</offset>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</containment>");

            // The start height is this run's Zstart plus one depth step. Run 1 adds three more
            // steps and a 0.5 expanded stock offset; for example, Zstart 5 and Deliver 0.5 give 7
            // for run 1 and 5.5 for any other run.
            float TooloffsetZ = Mill.mGS.PreMillM[Run].Zstart + System.Convert.ToSingle(fB.GetParameter(FbMW.X_Deliver));
            if (Run == 1) {
                TooloffsetZ += System.Convert.ToSingle(fB.GetParameter(FbMW.X_Deliver)) * 3;
                writer.WriteLine(AddTab(3) + "<stock_offset_mode>expand</stock_offset_mode>");
                writer.WriteLine(AddTab(3) + "<stock_offset_distance>0.5</stock_offset_distance>");
            }

            float TooloffsetZ_end;
            // The end height is the next entry's Zstart unless Run is the array's upper bound, in
            // which case it is -10. With an upper bound of 3, run 2 ends at PreMillM[3].Zstart and
            // run 3 ends at -10.
            if (Run < Mill.mGS.PreMillM.GetUpperBound(0)) {
                TooloffsetZ_end = Mill.mGS.PreMillM[Run + 1].Zstart;
            }
            else {
                TooloffsetZ_end = -10;
            }
            // The attribute text has a space before end.
            writer.WriteLine(AddTab(3) + "<heights start=\"" + SetDecPunkt(TooloffsetZ) + "\" end=\"" + SetDecPunkt(TooloffsetZ_end) + "\"/>");
            // The stepover, depth step and ramp angle are passed straight from fB to SetDecPunkt
            // without Convert.ToSingle.
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(FbMW.X_PathSpacing)) + "</stepover>");

            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(fB.GetParameter(FbMW.X_Deliver)) + "</depth_step>");
            writer.WriteLine(AddTab(3) + "<draft_angle>" + SetDecPunkt(0) + "</draft_angle>");
            writer.WriteLine(AddTab(3) + "<ramps>");
            writer.WriteLine(AddTab(4) + "<angle>" + SetDecPunkt(fB.GetParameter(FbMW.X_RampAngle)) + "</angle>");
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
            // DefaultClearence and KeepOrientation each return a complete line chosen by Typ, so
            // only the indentation is added here.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + sMill + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));

            // The rapid link distance is three depth steps, so a Deliver of 0.5 gives 1.5.
            TScheit = System.Convert.ToSingle(fB.GetParameter(FbMW.X_Deliver));
            TScheit *= 3;

            writer.WriteLine(AddTab(4) + "<rapid>" + SetDecPunkt(TScheit) + "</rapid>");
            TScheit = System.Convert.ToSingle(fB.GetParameter(FbMW.X_Deliver));
            TScheit *= 1;
            // The feed link distance is one depth step with a floor of 0.2, so a Deliver of 0.1
            // writes 0.2 and a Deliver of 0.4 writes 0.4.
            if (TScheit < 0.2)
                TScheit = 0.2f;
            writer.WriteLine(AddTab(4) + "<feed>" + SetDecPunkt(TScheit) + "</feed>");
            writer.WriteLine(AddTab(4) + "<air>0.5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            if (Entry == 0) {
                writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            }
            else {
                writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            }
            writer.WriteLine(AddTab(3) + "</first_entry>");
            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");
            writer.WriteLine(AddTab(3) + "<region>");
            writer.WriteLine(AddTab(4) + "<inside>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(5) + "<ramp>false</ramp>");
            writer.WriteLine(AddTab(4) + "</inside>");
            writer.WriteLine(AddTab(4) + "<outside>");
            writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
            if (Entry == 0) {
                writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            }
            else {
                writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            }
            writer.WriteLine(AddTab(4) + "</outside>");
            writer.WriteLine(AddTab(3) + "</region>");
            writer.WriteLine(AddTab(3) + "<slice>");
            // When Typ is above 0, the slice link is direct and gets a ramp line here as well as
            // the Entry-based ramp line below. When Typ is 0 or less, it uses rapid_distance and
            // gets only the Entry-based ramp line.
            if (Typ > 0) {
                writer.WriteLine(AddTab(4) + "<type>direct</type>");
                writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            }
            else {
                writer.WriteLine(AddTab(4) + "<type>rapid_distance</type>");
            }
            if (Entry == 0) {
                writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            }
            else {
                writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            }
            writer.WriteLine(AddTab(3) + "</slice>");
            writer.WriteLine(AddTab(3) + "<passes>");
            writer.WriteLine(AddTab(4) + "<type>rapid_distance</type>");
            if (Entry == 0) {
                writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            }
            else {
                writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            }
            writer.WriteLine(AddTab(3) + "</passes>");
            writer.WriteLine(AddTab(2) + "</link>");
            writer.WriteLine(AddTab(2) + "<tool_axis>");

            writer.WriteLine(AddTab(3) + "-");
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // The spindle speed is written as the absolute value of X_SpindleSpeed, so -12000
            // becomes 12000. It uses the float's default ToString rather than SetDecPunkt.
            writer.WriteLine(AddTab(2) + "<spindle_speed>" + Math.Abs(System.Convert.ToSingle(fB.GetParameter(FbMW.X_SpindleSpeed))) + "</spindle_speed>");
            writer.WriteLine(AddTab(1) + "</cycle>");

        }
    }
}
