/*
 * Writes one pin-cut milling cycle as an indented XML block to the given writer. The values come
 * from the feature block fB, the tool, the work item W and lookups on the current material.
 * Control runs straight through from the opening cycle tag to its closing tag. The calls to
 * DefineTool, AddSV and SetSpindle must therefore stay where they are, so their output lands
 * inside the right parent element. Optional machining surfaces are written only when W's counts
 * and flags, and the material's properties, call for them. The X_Angle value equal to 1 both
 * reverses every direction element and is one of the conditions for the PSG surface.
 */
using DentalCAM.Utils;
using System;
using System.IO;
using static DentalCAM.ViewModels.Module.Mill;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        /// <summary>
        /// Typ is only passed on to DefaultClearence and KeepOrientation. fB and Tool are taken by
        /// ref and forwarded by ref to helpers, so any change those helpers make is seen by the
        /// caller after this method returns.
        /// </summary>
        private static void Create_CCZZ_PinCut(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
        {
            float tempFloat, toolDiameter;
            byte curveFitting, GrindBarDirection = 0;
            curveFitting = 0;
            P3D cP;
            cP = default(P3D);

            // Stays empty unless X_Angle converts to 1; the same attribute text is appended to the
            // machining, tool and clearance-area direction elements, so all three flip together.
            string ReverseMachining = "";
            if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1)
            {
                ReverseMachining = @" reverse=""true""";
            }

            // Opens the cycle element named by X_Number at tab depth 1; every later line is
            // written deeper until the closing tag at the very end.
            writer.WriteLine(AddTab(1) + @"<cycle name=""" + fB.GetParameter(FbMW.X_Number) + @""">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");

            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all use the same X_VS value after CheckHSCParameter,
            // rounded to whole numbers, e.g. 1249.6 is written as 1250.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB), 0) + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB), 0) + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB), 0) + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            // Rapid feed is switched on with a fixed rate of 100 that no fB parameter changes.
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");

            // DefineTool receives this diameter by ref; the containment offset further down reads
            // T.D from Tool again instead of using this variable.
            toolDiameter = Convert.ToSingle(Tool.GetParameter(T.D));
            DefineTool(writer, ref Tool, ref fB, ref toolDiameter, 0);

            // Flute, shaft and arbor are checked for gouges while the holder is not.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
            // coping is always a check surface; the Bbgr check surface is added below only for a
            // material that has a fix bar and is not marked as a prefab without a bar.
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");

            if (Material.MaterialHasFixBar(Nesting.GetMaterialID(-1)) == 1 && Material.PrefabWithoutBar(Nesting.GetMaterialID(-1)) == 0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>Bbgr</check_surf>");
            }

            // AddSV writes between the check surfaces and the retract strategy, while the
            // gouge_check element is still open.
            AddSV(writer);

            // Retracts along the tool axis, with links kept inside the LC containment, written as
            // a non-hole region, and tested between points.
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            // GetCutTolerance is called with 1 for the gouge-check tolerance here and with 0 for
            // the cut tolerance two lines below, so the two written values can differ.
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");

            // Abstand zwischen Bauteil und Halteperle kann sich von Material zu Material unterscheiden.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1))) + "</offset>");
            // The coping surface is always machined; the UBG surface that follows is moved by the
            // GrindBarPinCutZ value held in mGS.
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>UBG</name>");
            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Mill.mGS.GrindBarPinCutZ) + "</move>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            // SinSteg is added only when Nest_SB_On on the work item converts to 1.
            if (Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>SinSteg</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // The null check runs first so ToString is never called on null. An empty string then
            // counts as having fits and short-circuits the OR before Convert.ToInt32, which would
            // throw a FormatException on empty text.
            if (W.GetParameter(WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(WorkConstants.C_NumFits).ToString()) > 0)
                {
                    // PSG needs X_Angle equal to 1 and a material with a protective belt, in
                    // addition to the fits condition above.
                    if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1 && Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID(-1)) == 1)
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }
            }

            if (W.GetParameter(WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(WorkConstants.C_NumFits).ToString()) > 0)
                {
                    // PDL depends only on the fits condition, e.g. a C_NumFits of 0 leaves it out
                    // while 2 or an empty value writes it.
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>PDL</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }

            // Any positive drilling count writes both BD0 and BD1; a count of 0 writes neither.
            if (Convert.ToInt32(W.GetParameter(WorkConstants.C_NumDrillings)) > 0)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // Both directions are named I; with X_Angle equal to 1 each also carries
            // reverse="true".
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + ReverseMachining + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + ReverseMachining + "/>");
            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");

            writer.WriteLine(AddTab(2) + "<pattern>");
            // stepOver is written as both stepover and depth_step and is the divisor for both
            // scale factors below.
            float stepOver = Convert.ToSingle(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_PathSpacing), FbMW.X_PathSpacing, ref fB));
            int HighSpeedMillingMethod = 1;

            // HSM-only cuts and high speed mode are always switched on for this cycle.
            writer.WriteLine(AddTab(3) + "<hsm_cuts_only>true</hsm_cuts_only>");
            writer.WriteLine(AddTab(3) + "<high_speed_mode>true</high_speed_mode>");

            // The up scale factor is X_PathDistanceZp divided by the step-over, e.g. 0.3 / 0.15
            // gives 2. A zero step-over gives infinity or NaN under float division rather than an
            // exception.
            tempFloat = Convert.ToSingle(fB.GetParameter(FbMW.X_PathDistanceZp));
            tempFloat /= stepOver;
            writer.WriteLine(AddTab(3) + "<hsm_cc_up_scale_factor>" + SetDecPunkt(tempFloat) + "</hsm_cc_up_scale_factor>");

            // The down factor is formed the same way, but the Zm value first passes through
            // CheckHSCParameter; e.g. 0.15 / 0.15 gives 1.
            tempFloat = Convert.ToSingle(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_PathDistanceZm), FbMW.X_PathDistanceZm, ref fB));
            tempFloat /= stepOver;
            writer.WriteLine(AddTab(3) + "<hsm_cc_down_scale_factor>" + SetDecPunkt(tempFloat) + "</hsm_cc_down_scale_factor>");
            writer.WriteLine(AddTab(3) + "<hsm_filter_area_xy>0.1</hsm_filter_area_xy>");
            writer.WriteLine(AddTab(3) + "<hsm_is_collapse_only_from_drive_curve>true</hsm_is_collapse_only_from_drive_curve>");
            writer.WriteLine(AddTab(3) + "<hsm_containment_anti_fragmentation_factor>0</hsm_containment_anti_fragmentation_factor>");
            writer.WriteLine(AddTab(3) + "<hsm_flowing_or_value>4</hsm_flowing_or_value>");

            // GetGrindBarNode fills the point and the direction through ref arguments; when it
            // leaves the direction at 0, the work item's reference point direction is used
            // instead.
            W.GetGrindBarNode(ref cP.X, ref cP.Y, ref cP.Z, ref GrindBarDirection);
            if (GrindBarDirection == 0)
            {
                GrindBarDirection = W.GetRefPointDirection();
            }

            // Only direction 2 selects left; 1, 3 or any other value writes right.
            if (GrindBarDirection == 2)
            {
                writer.WriteLine(AddTab(3) + "<hsm_project_auto_generate>left</hsm_project_auto_generate>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<hsm_project_auto_generate>right</hsm_project_auto_generate>");
            }

            // The pattern type text comes from GetMwFbName called with index 2.
            writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(2) + "</type>");

            // Step-over and depth step take the same value, so changing X_PathSpacing moves both.
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(stepOver) + "</stepover>");

            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(stepOver) + "</depth_step>");
            writer.WriteLine(AddTab(3) + "<containment>");
            writer.WriteLine(AddTab(4) + "<name>C</name>");
            
            // The containment offset is the tool radius plus X_Offset2DCurve, e.g. a diameter of
            // 1.0 and an offset of 0.1 give 0.6.
            tempFloat = Convert.ToSingle(Tool.GetParameter(T.D)) / 2 + Convert.ToSingle(fB.GetParameter(FbMW.X_Offset2DCurve));
            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(tempFloat) + "</offset>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</containment>");
            // Cuts run in standard order with the zigzag method inside the C containment, which is
            // written as a non-hole region.
            writer.WriteLine(AddTab(3) + "<cut_order>standard</cut_order>");
            writer.WriteLine(AddTab(3) + "<cut_method>zigzag</cut_method>");
            writer.WriteLine(AddTab(2) + "</pattern>");
            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // DefaultClearence and KeepOrientation return whole lines built from Typ, and these
            // are written as given.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + ReverseMachining + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            // Rapid and feed distances are fixed at 0.5 and the air distance at 5; no fB parameter
            // changes them.
            writer.WriteLine(AddTab(4) + "<rapid>0.5</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.5</feed>");
            writer.WriteLine(AddTab(4) + "<air>5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            writer.WriteLine(AddTab(3) + "<first_entry>");
            // Both the first entry and the last exit of the cycle go through the clearance area.
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</first_entry>");
            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");

            switch (HighSpeedMillingMethod)
            {
                case 0:
                    writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
                    writer.WriteLine(AddTab(4) + "<small>");

                    if (curveFitting == 1)
                    {
                        writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(5) + "<type>spline</type>");
                    }

                    writer.WriteLine(AddTab(4) + "</small>");
                    writer.WriteLine(AddTab(4) + "<large>");
                    if (curveFitting == 1 || Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                    {
                        writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(5) + "<type>spline</type>");
                    }
                    writer.WriteLine(AddTab(4) + "</large>");

                    tempFloat = 2;
                    if (Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                    {
                        tempFloat = 1;
                    }
                    writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(tempFloat) + "</size>");
                    writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
                    writer.WriteLine(AddTab(3) + "<links_between_slice>");
                    writer.WriteLine(AddTab(4) + "<small>");

                    if (curveFitting == 1)
                    {
                        writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(5) + "<type>spline</type>");
                    }

                    writer.WriteLine(AddTab(4) + "</small>");
                    writer.WriteLine(AddTab(4) + "<large>");
                    if (Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                    {
                        writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    }
                    else
                    {
                        if (curveFitting == 1)
                        {
                            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                        }
                        else
                        {
                            writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
                        }
                    }
                    writer.WriteLine(AddTab(4) + "</large>");
                    tempFloat = 3;

                    if (Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                    {
                        tempFloat = 1;
                    }
                    writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(tempFloat) + "</size>");
                    writer.WriteLine(AddTab(3) + "</links_between_slice>");
                    writer.WriteLine(AddTab(3) + "<links_between_pass>");
                    writer.WriteLine(AddTab(4) + "<small>");
                    if (curveFitting == 1)
                    {
                        writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(5) + "<type>spline</type>");
                    }
                    writer.WriteLine(AddTab(4) + "</small>");
                    writer.WriteLine(AddTab(4) + "<large>");
                    if (curveFitting == 1 || Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                    {
                        writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(5) + "<type>spline</type>");
                    }

                    writer.WriteLine(AddTab(4) + "</large>");
                    writer.WriteLine(AddTab(4) + "<size>0.2</size>");
                    writer.WriteLine(AddTab(3) + "</links_between_pass>");
                    break;

                default:

                    writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
                    writer.WriteLine(AddTab(4) + "<small>");
                    // Small gaps along a cut are joined directly and large ones through the
                    // clearance area, with 3.5 written as the size.
                    writer.WriteLine(AddTab(5) + "<type>direct</type>");
                    writer.WriteLine(AddTab(4) + "</small>");
                    writer.WriteLine(AddTab(4) + "<large>");
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    writer.WriteLine(AddTab(4) + "</large>");
                    tempFloat = 3.5f;
                    if (Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                    {
                        tempFloat = 3.5f;
                    }
                    writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(tempFloat) + "</size>");
                    writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
                    writer.WriteLine(AddTab(3) + "<links_between_slice>");
                    writer.WriteLine(AddTab(4) + "<small>");
                    // Between slices, small links are splines and large ones go through the
                    // clearance area, again with a size of 3.5.
                    writer.WriteLine(AddTab(5) + "<type>spline</type>");
                    writer.WriteLine(AddTab(4) + "</small>");
                    writer.WriteLine(AddTab(4) + "<large>");
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    writer.WriteLine(AddTab(4) + "</large>");
                    tempFloat = 3.5f;
                    if (Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                    {
                        tempFloat = 3.5f;
                    }
                    writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(tempFloat) + "</size>");
                    writer.WriteLine(AddTab(3) + "</links_between_slice>");
                    writer.WriteLine(AddTab(3) + "<links_between_pass>");
                    writer.WriteLine(AddTab(4) + "<small>");
                    // Between passes, the same direct and clearance_area pair as along the cut is
                    // used, with a fixed size of 3.5.
                    writer.WriteLine(AddTab(5) + "<type>direct</type>");
                    writer.WriteLine(AddTab(4) + "</small>");
                    writer.WriteLine(AddTab(4) + "<large>");
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    writer.WriteLine(AddTab(4) + "</large>");
                    writer.WriteLine(AddTab(4) + "<size>3.5</size>");
                    writer.WriteLine(AddTab(3) + "</links_between_pass>");
                    break;
            }
            writer.WriteLine(AddTab(2) + "</link>");
            // The tool axis block holds a literal dash line followed by a 3axis output type.
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // SetSpindle writes its output before the cycle tag is closed, so its output lands
            // inside this cycle element.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
    }
}
