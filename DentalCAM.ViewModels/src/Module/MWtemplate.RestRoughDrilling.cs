/*
 * Writes one XML cycle element of type "finish" to a StreamWriter, describing a rest-rough
 * machining pass built from the parameters of fB, Tool and W plus material and nesting lookups.
 * Create_RestRough_Drilling emits the cycle's children in a fixed order: rates, rapid feed, the
 * tool via DefineTool, two gouge-check blocks, machined surfaces, the pattern, link parameters,
 * tool axis and finally the spindle via SetSpindle. Helpers from the same partial class (AddTab,
 * SetDecPunkt, GetCutTolerance, DefaultClearence, KeepOrientation, AddSV) provide indentation,
 * number text and sub-elements. The local AmA serves first as the tool value handed to DefineTool
 * and later as the containment offset.
 */
using System;
using System.IO;
using System.Management;
using DentalCAM.Localization;
using System.Windows;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        /// <summary>
        /// Opens the cycle at AddTab(1) and closes it before returning, so its output nests one
        /// level inside whatever the caller has already written. Typ is passed on to
        /// DefaultClearence and KeepOrientation, and a value of 1 also switches the first gouge
        /// check to conical clearance.
        /// </summary>
        private static void Create_RestRough_Drilling(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ,
             ref Work W)
        {
            // Built once here and appended to machining_direction, tool_direction and the
            // clearance direction, so all three carry the same reverse flag.
            string ReverseStr;
            float AmA;
            // oCut is still 0 when it is tested before the first strategy, so leave_out_points is
            // written there; it is reassigned further down for the clearance choice.
            float oCut = 0;

            // Only an X_Angle of exactly 1 adds reverse="true". The same parameter later picks the
            // BD0 surface (value 1) or BD1 (value 0); any other value gets neither surface and no
            // reverse attribute.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                ReverseStr = " reverse=\"true\"";
            else
                ReverseStr = "";

            writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number) +
                             "\" type=\"finish\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");

            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all come from the same X_VS value after
            // FP.CheckHSCParameter, rounded to whole numbers. Math.Round with 0 digits rounds
            // midpoints to even, so 1234.6 gives 1235 and 1234.5 gives 1234.
            writer.WriteLine(AddTab(3) + "<feed>" +
                             Math.Round(
                                 FP.CheckHSCParameter(
                                     fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                     ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(
                                 FP.CheckHSCParameter(
                                     fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                     ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(
                                 FP.CheckHSCParameter(
                                     fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS),
                                     ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");

            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");

            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");

            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");

            // The tool diameter is compared as a double but used as a float. A diameter of 0.8
            // subtracts the anti-rotation allowance, while 1.0 or more subtracts the drill
            // allowance, because the test is strictly less than 1.0.
            if (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) < 1.0)
                AmA = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_AntiRotationProtection();
            else
                AmA = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Drill();
            byte useFullDiameter;

            // For material IDs 246 and 247 the block name overrides the diameter-based choice
            // above. A name in neither list keeps whichever allowance the diameter test already
            // chose.
            if (Nesting.GetMaterialID(-1) == 246 || Nesting.GetMaterialID(-1) == 247)
            {
                var FBName = fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString();
                if (FBName == "R20_BNG_180" || FBName == "R20_BNG_0" || FBName == "R10_BNG_180" ||
                    FBName == "R10_BNG_0" || FBName == "S10_BNG_0")
                    AmA = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) -
                          Material.GetAmA_Drill();
                else if (FBName == "S20_BNG_180" || FBName == "S10_BNG_180" ||
                         FBName == "S06_BNG_180")
                    AmA = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) -
                          Material.GetAmA_AntiRotationProtection();
            }

            // AmA goes to DefineTool by reference, so the tool definition is written with the
            // diameter minus the chosen allowance.
            DefineTool(writer, ref Tool, ref fB, ref AmA, 0);

            // The first gouge check tests flute, shaft and arbor against the drops and the rest
            // blank, and optionally against the pins, the blank collision surface and the
            // sandblast surface.
            writer.WriteLine(AddTab(2) + "<gouge_check>");

            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");

            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");

            writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");

            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1)) == 0) // ohne Steg kein Pin
                writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");

            // Only whether parsing succeeds matters here. A null parameter yields a null string
            // through ?., TryParse then returns false, and the open blank_collcheck surface is
            // written instead of the closed one.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(),
                out var complexBlankPref))
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
            else
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
            // Sandblasten berücksichtigen
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1 &&
                Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");


            // AddSV writes its part inside the open gouge_check element, after the check surfaces
            // and before the strategy.
            AddSV(writer);

            if (oCut >= 0)
                writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            else
            {
                writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
                writer.WriteLine(AddTab(3) + "<side_retract_dir>avoid_by_retract_in_xy</side_retract_dir>");
            }


            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");

            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");

            // Names the link containment LC, which the link collision and containment checks just
            // enabled refer to.
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");

            // oCut is reset to 0 and only takes the material's shaft cone value when Typ is 1, so
            // any other Typ always gets cylindrical clearance.
            oCut = 0;
            if (Typ == 1)
                oCut = Material.MaterialToolShaftKonus(Nesting.GetMaterialID(-1));

            // A zero oCut gives plain clearances: shaft 0 and arbor 0.3, except block R06_BNG_180,
            // which gets 0.2. A non-zero value, for example 0.5, gives conical clearance with the
            // shaft's upper value at 0.5 and fixed arbor values of 0.2.
            if (oCut == 0)
            {
                writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");

                if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R06_BNG_180")
                {
                    writer.WriteLine(AddTab(3) +
                                     "<clearance_arbor>0.2</clearance_arbor>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) +
                                     "<clearance_arbor>0.3</clearance_arbor>");
                }
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<clearance_type>conical</clearance_type>");
                writer.WriteLine(AddTab(3) + "<clearance_shaft_lower>0.0</clearance_shaft_lower>");
                writer.WriteLine(AddTab(3) + "<clearance_shaft_upper>" + SetDecPunkt(oCut) + "</clearance_shaft_upper>");
                writer.WriteLine(AddTab(3) + "<clearance_arbor_lower>0.2</clearance_arbor_lower>");
                writer.WriteLine(AddTab(3) + "<clearance_arbor_upper>0.2</clearance_arbor_upper>");
            }

            // Both gouge checks use GetCutTolerance in mode 1, while the cycle-level cut_tolerance
            // below uses mode 0.
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");

            writer.WriteLine(AddTab(2) + "</gouge_check>");

            // The second gouge check runs against the coping alone, with the flute check turned
            // off so that only shaft and arbor are tested.
            writer.WriteLine(AddTab(2) + "<gouge_check>");

            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>false</check_flute>");

            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            // For the R10_BNG blocks a collision with the coping stops the toolpath calculation;
            // every other block only drops the colliding points.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R10_BNG_0" ||
                fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R10_BNG_180")
            {
                writer.WriteLine(AddTab(3) + "<strategy>stop_toolpath_calculation</strategy>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            }

            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");

            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");

            writer.WriteLine(AddTab(2) + "</gouge_check>");

            AmA = 0.03f;

            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");

            // The contour offset is written as given; it is separate from the containment offset
            // computed further down.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + "</offset>");
            // The coping is always machined. Pins are added under the same material condition that
            // added them as a check surface above.
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1)) == 0)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>pins</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // The empty-string test comes first on purpose: it short-circuits before
            // Convert.ToInt32, which would throw on "". A null parameter skips the PSG surface
            // entirely, and the material must also report a protective belt value of 1.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
                if ((W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" ||
                     Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                    && Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID(-1)) == 1)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }

            // The BD surfaces are moved by +1 or -1 depending on X_Angle, giving at most one of
            // the two surfaces.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(1) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-1) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // Same null, empty-or-positive pattern as the fit count. MP0 and MP1 are added
            // together, and only when X_M_ModelFitting is 0.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits) != null)
                if ((W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits).ToString() == "" ||
                     Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits)) > 0) &&
                     Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_ModelFitting)) == 0)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>MP0</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>MP1</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }

            writer.WriteLine(AddTab(2) + "<use_blank>false</use_blank>");
            // Both directions share the name I, and both gain the reverse attribute only when
            // X_Angle is 1.
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + ReverseStr + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + ReverseStr + "/>");

            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");

            // This threshold differs from the 1.0 allowance test and the 0.8 link test. For
            // example, D = 0.85 uses the anti-rotation allowance, the rough pattern type 1 and
            // region links, while D = 0.8 uses the full-diameter pattern type 14 with 3D
            // boundaries.
            if (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) < 0.9)
                useFullDiameter = 1;
            else
                useFullDiameter = 0;

            if (useFullDiameter == 1)
            {
                writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(14) + "</type>");
                writer.WriteLine(AddTab(3) + "<use_3d_boundaries>true</use_3d_boundaries>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(1) + "</type>");
                writer.WriteLine(AddTab(3) + "<old_rest_rough>true</old_rest_rough>");
            }

            writer.WriteLine(AddTab(3) + "<machine_flatlands>true</machine_flatlands>");
            writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            writer.WriteLine(AddTab(3) + "<containment>");
            writer.WriteLine(AddTab(3) + "<name>C</name>");

            // AmA is reused as the containment offset: half the tool diameter plus
            // X_Offset2DCurve. For example, D = 1.0 and a curve offset of 0.1 give 0.6.
            AmA = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2 +
                  Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve));

            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(AmA) + "</offset>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</containment>");

            // R10_BNG_0 and S10_BNG_0 restrict the automatic heights to the containment; every
            // other block machines from the coping's maximum height down to its minimum.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R10_BNG_0" ||
                fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "S10_BNG_0")
            {
                writer.WriteLine(AddTab(3) + "<restrict_auto_height_be_containment>true</restrict_auto_height_be_containment>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<heights start=\"coping_max_mach\" end=\"coping_min_mach\"/>");
            }

            // Stepover and depth step come straight from X_PathSpacing and X_Deliver.
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) +
                             "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) +
                             "</depth_step>");

            writer.WriteLine(AddTab(3) + "<first_depth_step_flag>true</first_depth_step_flag>");
            // The first depth step is 90 percent of the normal depth step, so a depth step of 0.2
            // gives a first step of 0.18.
            writer.WriteLine(AddTab(3) + "<first_depth_step>" +
                             SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) * 0.9) +
                             "</first_depth_step>");

            // Rest settings are written only when a predecessor tool diameter greater than 0 is
            // set; zero or a negative value leaves the pattern without any reference to earlier
            // roughing.
            if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) > 0f)
            {
                if (useFullDiameter == 1)
                {
                    writer.WriteLine(AddTab(3) + "<rest_finish>true</rest_finish>");
                    writer.WriteLine(AddTab(3) + "<rest_finish_big_dia>" +
                                     SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) +
                                     "</rest_finish_big_dia>");
                    // An explicit predecessor corner radius above 0 wins. Otherwise, in this
                    // branch, half the predecessor diameter (2.0 gives 1) is written only when
                    // OEMnew5AxStrategieOn returns 1; in every other case no corner radius element
                    // is written.
                    if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CornerradiusVG)) > 0f)
                    {
                        writer.WriteLine(AddTab(3) + "<rest_finish_big_corner_radius>" +
                                         SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CornerradiusVG)) +
                                         "</rest_finish_big_corner_radius>");
                    }
                    else
                    {
                        if (OEM.Instance.OEMnew5AxStrategieOn() == 1)
                        {
                            writer.WriteLine(AddTab(3) + "<rest_finish_big_corner_radius>" +
                                             SetDecPunkt(
                                                 Convert.ToSingle(
                                                     fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) / 2F) +
                                             "</rest_finish_big_corner_radius>");
                        }
                    }
                }
                else
                {
                    // In the rough branch the corner radius always has a value: the explicit one
                    // if it is positive, otherwise half the predecessor diameter.
                    writer.WriteLine(AddTab(3) + "<rough_diameter>" +
                                     SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) + "</rough_diameter>");
                    if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CornerradiusVG)) > 0f)
                    {
                        writer.WriteLine(AddTab(3) + "<rough_corner_radius>" +
                                         SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CornerradiusVG)) +
                                         "</rough_corner_radius>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<rough_corner_radius>" +
                                         SetDecPunkt(Convert.ToSingle(
                                             fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) / 2F) +
                                         "</rough_corner_radius>");
                    }

                    writer.WriteLine(AddTab(3) + "<rough_offset>0.0</rough_offset>");

                    // The R10_BNG blocks get no draft angle; every other block gets an angle of 1.
                    if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R10_BNG_0" ||
                        fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R10_BNG_180")
                    {
                        writer.WriteLine(AddTab(3) + "<draft_angle>0.0</draft_angle>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<draft_angle>1</draft_angle>");
                    }

                    // The ramps are always helical with a fixed length of 40; only the angle comes
                    // from X_RampAngle.
                    writer.WriteLine(AddTab(3) + "<ramps>");
                    writer.WriteLine(AddTab(4) + "<angle>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_RampAngle)) +
                                     "</angle>");
                    writer.WriteLine(AddTab(4) + "<length>40</length>");
                    writer.WriteLine(AddTab(4) + "<type>helical</type>");
                    writer.WriteLine(AddTab(3) + "</ramps>");
                }
            }

            writer.WriteLine(AddTab(2) + "</pattern>");

            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // DefaultClearence receives Typ, 0f and fB, and the clearance direction reuses
            // ReverseStr so that it matches the tool direction.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0f, fB));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + ReverseStr + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");

            // KeepOrientation depends only on Typ and sits beside the fixed rapid, feed and air
            // distances.
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>1</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.5</feed>");
            writer.WriteLine(AddTab(4) + "<air>0.2</air>");
            writer.WriteLine(AddTab(3) + "</distances>");

            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            writer.WriteLine(AddTab(3) + "</first_entry>");

            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");

            // Tools under 0.8 get gap-based links: surface-following for small gaps and feed moves
            // for large ones, with sizes 0.2, 0.2 and 1. Larger tools get spline links inside
            // regions and direct moves elsewhere, all without ramps.
            if (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) < 0.8)
            {
                writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
                writer.WriteLine(AddTab(4) + "<small>");
                writer.WriteLine(AddTab(5) + "<type>follow_surfaces</type>");

                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                writer.WriteLine(AddTab(4) + "<size>0.2</size>");
                writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
                writer.WriteLine(AddTab(3) + "<links_between_slice>");
                writer.WriteLine(AddTab(4) + "<small>");
                writer.WriteLine(AddTab(5) + "<type>follow_surfaces</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                writer.WriteLine(AddTab(4) + "<size>0.2</size>");
                writer.WriteLine(AddTab(3) + "</links_between_slice>");
                writer.WriteLine(AddTab(3) + "<links_between_pass>");
                writer.WriteLine(AddTab(4) + "<small>");
                writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                writer.WriteLine(AddTab(4) + "<size>1</size>");
                writer.WriteLine(AddTab(3) + "</links_between_pass>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<region>");

                writer.WriteLine(AddTab(4) + "<inside>");
                writer.WriteLine(AddTab(5) + "<type>spline</type>");
                writer.WriteLine(AddTab(5) + "<ramp>false</ramp>");
                writer.WriteLine(AddTab(4) + "</inside>");

                writer.WriteLine(AddTab(4) + "<outside>");
                writer.WriteLine(AddTab(5) + "<type>direct</type>");
                writer.WriteLine(AddTab(5) + "<ramp>false</ramp>");
                writer.WriteLine(AddTab(4) + "</outside>");

                writer.WriteLine(AddTab(3) + "</region>");
                writer.WriteLine(AddTab(3) + "<slice>");
                writer.WriteLine(AddTab(4) + "<type>direct</type>");
                writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
                writer.WriteLine(AddTab(3) + "</slice>");
                writer.WriteLine(AddTab(3) + "<passes>");
                writer.WriteLine(AddTab(4) + "<type>direct</type>");
                writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
                writer.WriteLine(AddTab(3) + "</passes>");
            }

            writer.WriteLine(AddTab(2) + "</link>");

            // The tool axis block is fixed and requests 3-axis output, including the literal "-"
            // line.
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");

            // SetSpindle must come before the closing tag so that its output stays inside this
            // cycle.
            SetSpindle(writer, ref fB);

            writer.WriteLine(AddTab(1) + "</cycle>");
        }
    }
}
