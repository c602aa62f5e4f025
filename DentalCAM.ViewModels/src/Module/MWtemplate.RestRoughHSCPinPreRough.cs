/*
 * Writes one XML cycle element for a pin pre-rough rest-roughing pass to the given StreamWriter.
 * Values come from the FB, Tool and Work parameter stores and from Material and Nesting, and the
 * output follows a fixed order. The order runs: rates, tool definition, two gouge checks,
 * tolerance and offset, machined surface, directions, pattern, links, tool axis and spindle. The
 * XML is built by appending text, so each element must be written in sequence, and the closing
 * cycle tag is written last after SetSpindle.
 */
using Svg;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Timers;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        private static void Create_RestRough_HSC_PinPreRough(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
        {
            // Rev is an attribute fragment, either empty or reverse="true". It is appended to the
            // machining, tool and clearance direction elements, so all three flip together.
            string Rev = "";
            // Only an X_Angle value of exactly 1 turns reversal on. Any other integer leaves the
            // directions unreversed.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                Rev = " reverse=\"true\"";
            }

            // The cycle is named after the X_Number parameter of the FB.
            writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number) + "\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all use the same X_VS value after CheckHSCParameter,
            // rounded to zero decimals. Changing one rate here does not change the others.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");

            float AmA;

            // AmA starts as the tool diameter reduced by a material allowance. A FB name
            // containing "_GES_" takes precedence over Typ 4. For example, with diameter 1.0 and a
            // rest allowance of 0.1, the fallback branch gives 1.0 - 0.2 = 0.8.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_"))
            {
                AmA = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_GES();
            }
            else if (Typ == 4)
            {
                AmA = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Drill();
            }
            else
            {
                // Only this branch doubles the allowance, once for each side of the diameter.
                AmA = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Rest() * 2;
            }

            // AmA is passed by ref, so DefineTool can read it and also change it before it is
            // reassigned further down.
            DefineTool(writer, ref Tool, ref fB, ref AmA);
            // The first gouge check covers the part surfaces: coping, drops and, when enabled, the
            // sinter bridge web and pins.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            // The SinSteg surface is added only when Nest_SB_On equals 1.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1) { writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>"); } //Wenn eine Sinterbrückenkonsole da ist, dann gegen die Steg checken
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
            // Pins are checked only when PrefabWithoutBar returns 0 for the current nesting
            // material.
            if (Material.PrefabWithoutBar(Nesting.GetMaterialID()) == 0) { writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>"); }
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<side_retract_dir>avoid_by_retract_in_xy</side_retract_dir>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            // Both gouge checks pass mode 1 to GetCutTolerance, while cut_tolerance below uses
            // mode 0.
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            // The second gouge check covers the blank. It leaves out points instead of retracting,
            // and keeps the material's workspace offset as thickness.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");

            // Prüfen ob C-Clamp geschlossen ist
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX) + "", out float CClampX))
            {
                // The choice depends only on whether MinCClampPointX parses as a float. The + ""
                // turns a null parameter into an empty string, which fails to parse and selects
                // the open blank_collcheck surface.
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
            }

            //Wenn im SB-Feld ein Stift ist: Pinstift-Ecken nicht checken, die gehören bis in die SB
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1 && Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
            }
            // AddSV writes into the open gouge_check element, so it must stay between the
            // check_surf entries and the closing tag.
            AddSV(writer);
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(Material.GetOffsetToWorkspace(Nesting.GetMaterialID())) + "</thickness>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            AmA = 0.03F;
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // The offset is the FB contour offset plus the material's general contour offset. For
            // example, 0.05 and 0.02 give 0.07.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID())) + "</offset>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            // Only the pins surface is machined, while the gouge checks above protect the other
            // surfaces.
            writer.WriteLine(AddTab(3) + "<name>pins</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            writer.WriteLine(AddTab(2) + "<use_blank>true</use_blank>");
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + Rev + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + Rev + "/>");

            writer.WriteLine(AddTab(2) + "<pattern>");
            // The pattern type text comes from GetMwFbName(0). Regions are confined to the
            // containment named B01.
            writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(0) + "</type>");
            writer.WriteLine(AddTab(3) + "<stock_has_undercuts>true</stock_has_undercuts>");
            writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            writer.WriteLine(AddTab(3) + "<containment>");
            writer.WriteLine(AddTab(4) + "<name>B01</name>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</containment>");
            // Stepover comes from X_PathSpacing and depth step from X_Deliver, both formatted
            // through SetDecPunkt.
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) + "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) + "</depth_step>");
            writer.WriteLine(AddTab(2) + "</pattern>");

            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // DefaultClearence and KeepOrientation each return a complete line of XML text that
            // depends on Typ.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0, null));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + Rev + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>0.5</rapid>");
            AmA = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) * 1;
            AmA = 0.2F;
            // The feed distance written here is the 0.2 that AmA holds after the line above.
            writer.WriteLine(AddTab(4) + "<feed>" + SetDecPunkt(AmA) + "</feed>");
            writer.WriteLine(AddTab(4) + "<air>0.4</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            // The first entry and last exit go through the clearance area. Moves inside a region
            // use splines, moves outside use feed distance, and slices and passes use rapid
            // distance.
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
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
            writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
            writer.WriteLine(AddTab(5) + "<ramp>true</ramp>");
            writer.WriteLine(AddTab(4) + "</outside>");
            writer.WriteLine(AddTab(3) + "</region>");
            writer.WriteLine(AddTab(3) + "<slice>");
            writer.WriteLine(AddTab(4) + "<type>rapid_distance</type>");
            writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            writer.WriteLine(AddTab(3) + "</slice>");
            writer.WriteLine(AddTab(3) + "<passes>");
            writer.WriteLine(AddTab(4) + "<type>rapid_distance</type>");
            writer.WriteLine(AddTab(4) + "<ramp>true</ramp>");
            writer.WriteLine(AddTab(3) + "</passes>");
            writer.WriteLine(AddTab(2) + "</link>");
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            // The output type is fixed to 3axis for this cycle.
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // SetSpindle writes its elements inside the still-open cycle, so it must come before
            // the closing tag.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
    }
}
