/*
 * Writes one roughing cycle as indented XML lines to the given StreamWriter. Values come from the
 * cycle parameters (fB), the tool (Tool), the work (W) and the static Material, Nesting and
 * Mill.mGS state. The output order is fixed: header and feed rates, tool definition, gouge checks,
 * tolerance and offset, machined surfaces, pattern, links, tool axis and spindle. The sin-bar flag
 * and the X_Angle side flag steer most choices along the way. In the non-sin-bar case the method
 * also writes rough-height and Z values back into Mill.mGS.
 */
using DentalCAM.Utils;
using System;
using System.IO;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        /// <summary>
        /// Writes the whole cycle element in one pass, so tags reach the stream in exactly the
        /// order of these statements. Output from DefineTool, AddSV, AddSonderMachining_Proficad
        /// and SetSpindle lands at fixed points between them. Typ is only passed on to
        /// DefaultClearence and KeepOrientation.
        /// </summary>
        private static void Create_CCZZ_Rough2019(StreamWriter writer, ref FB fB, ref Tool Tool, Int16 Typ, ref Work W)
        {
            // Reused as a scratch value. It holds the SUH gouge-check thickness, then the UBG
            // move, then the containment offsets, and it is reassigned before each write.
            var WingToInlayClearance = 0.0F;
            var b = string.Empty;
            // isSinBar becomes 1 only when the remaining-surface flag is 0 and the sin-bar flag is
            // 1. It picks the check surfaces, the machined surfaces, the B01 offset and the link
            // gap size used below.
            var isSinBar = 0;
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0 &&
                Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_SinBar)) == 1)
            {
                isSinBar = 1;
            }

            // For X_Angle 1 the reverse attribute is appended to machining_direction,
            // tool_direction and the clearance direction. Any other value, including a missing
            // one, leaves them without it.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                b = " reverse=\"true\"";
            }
            else
            {
                b = "";
            }

            // The null-conditional means a missing X_Number gives an empty name attribute instead
            // of an exception.
            writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() + "\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // All three rates take the same X_VS value after FP.CheckHSCParameter, rounded to a
            // whole number with Math.Round's default to-even rule. For example, 1234.6 becomes
            // 1235 and 1234.5 becomes 1234.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round((Double)FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round((Double)FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round((Double)FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            Single toolDiameter = 0;
            // Only on the X_Angle 1 side, and only for indication type 2 or 10, is the tool
            // diameter reduced by the value Material.GetAmA_Inlay or Material.GetAmAVeneer
            // returns. For example, D 2.5 less 0.1 gives 2.4. Every other combination uses the
            // nominal D.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 2 && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                toolDiameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D))
                    - Material.GetAmA_Inlay();
            }
            else if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 10 && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                toolDiameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D))
                    - Material.GetAmAVeneer();
            }
            else
            {
                toolDiameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D));
            }
            // DefineTool's output must sit between the feed settings and the first gouge check to
            // keep the element order of the cycle.
            DefineTool(writer, ref Tool, ref fB, ref toolDiameter, 0f);
            // The first gouge check tests against the pins surface with thickness X_Pinoffset.
            // Gouge checks pass mode 1 to GetCutTolerance, while cut_tolerance further down passes
            // mode 0.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Pinoffset)) + "</thickness>");
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            // SUH
            if (Mill.mGS.HasSUH == 1)
            {
                writer.WriteLine(AddTab(2) + "<gouge_check>");
                writer.WriteLine(AddTab(3) + "<status>true</status>");
                writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
                writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
                writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
                writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
                writer.WriteLine(AddTab(3) + "<check_surf>SUH</check_surf>");
                WingToInlayClearance = 0.0F;
                writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(WingToInlayClearance) + "</thickness>");
                writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
                writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
                writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
                writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
                writer.WriteLine(AddTab(2) + "</gouge_check>");
            }

            // This gouge check stays open until after the arbor clearance and tolerance are
            // written. Every conditional check_surf below must therefore be written before it
            // closes.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");

            // For non-prefab material, the closed blank-collision variant is chosen only when
            // MinCClampPointX parses as a Single. A missing or non-numeric value selects the plain
            // variant.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 0)
            {
                if (Single.TryParse(
                        W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)
                            ?.ToString(),
                        out Single minCClampPointX))
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
                }
            }

            // In the non-sin-bar case the wing surface's move is the negated X_EdgeOverlap on side
            // 0 and the plain value on any other side. For example, an overlap of 0.3 gives -0.3
            // and 0.3 respectively.
            if (isSinBar == 0)
            {
                if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>");
                    writer.WriteLine(AddTab(3) + "<name>wing</name>");
                    if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                    {
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1f) + "</move>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) + "</move>");
                    }
                    writer.WriteLine(AddTab(3) + "</check_surf>");
                }
            }
            else
            {
                // In the sin-bar case, Nest_SB_Typ 3 adds the top surface and the sin-bar blank
                // collision surface after the SinSteg entries.
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");

                if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>SinSteg_Top</check_surf>");
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
                }
            }

            // The Bbgr check surface needs both a material with a fixed bar and a prefab flag of
            // PrefabWithoutBar equal to 0.
            if (Material.MaterialHasFixBar(Nesting.GetMaterialID()) == 1 &&
                Material.PrefabWithoutBar(Nesting.GetMaterialID()) == 0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>Bbgr</check_surf>");
            }

            // AddSV's output is placed after all check surfaces and before the strategy settings
            // of the same gouge check.
            AddSV(writer);
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            // Link containment is the LC surface with a fixed offset of 2, not treated as a hole.
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(2) + "</offset>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");

            // A tool with ConeStart above 0 gets 0.01 arbor clearance. Zero or negative values get
            // 0.2.
            if (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.ConeStart)) > 0.0F)
            {
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.01</clearance_arbor>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            }

            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            // The cutting tolerance uses mode 0 of GetCutTolerance, distinct from the mode 1 value
            // used in every gouge check.
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");

            // The written offset is the cycle's contour offset plus the material's general contour
            // offset. For example, 0.05 + 0.02 writes 0.07.
            var contourOffset = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset));
            var materialOffset = Material.GeneralContourOffset(Nesting.GetMaterialID());
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(contourOffset + materialOffset) + "</offset>");

            // Drops is written as the first machined surface in both the sin-bar and non-sin-bar
            // cases.
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>Drops</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            if (isSinBar == 0)
            {
                // FirstSideFinished is only ever raised to 2 here, never lowered. A value of 3
                // stays 3, while 0 or 1 becomes 2.
                if (Mill.mGS.FirstSideFinished < 2)
                {
                    Mill.mGS.FirstSideFinished = 2;
                }

                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");

                // X_FBName must be non-null and at least three characters long, because the suffix
                // test takes its last three characters with Substring.
                var seite = fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString();

                // For names ending in _HB, the move is 60% of half the nesting height, rounded to
                // one decimal. For example, height 24 gives 12 × 0.6 = 7.2.
                if (seite.Substring(seite.Length - 3, 3) == "_HB")
                {
                    WingToInlayClearance = (Single)Math.Round(Nesting.GetHeight() / 2 * 0.6f, 1);
                }
                else if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1)
                {
                    // png-11639/5, prevents wing in process part
                    WingToInlayClearance = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1f;
                }
                else
                {
                    // Half the nesting height minus the tool's cutting-edge length plus 0.6. For
                    // example, height 20 and cutting edge 8 give 10 − 8 + 0.6 = 2.6.
                    WingToInlayClearance = (Nesting.GetHeight() / 2)
                        - Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.LCuttingEdge)) + 0.6F; // png-8350
                }

                // The X_Angle 1 side flips the sign of whichever value was chosen above, so 2.6
                // becomes −2.6.
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                {
                    WingToInlayClearance *= -1f;
                }

                // The signed move is stored in HSC_Zval at the X_Angle index, so X_Angle must be a
                // valid index into that array. ReducedRoughHeight is set to 1 at the same time.
                Mill.mGS.ReducedRoughHeight = 1;
                Mill.mGS.HSC_Zval[Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle))] = WingToInlayClearance;
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(WingToInlayClearance) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>coping</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>ULL</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");

                // The fit-count test treats an empty string as having fits. Because of
                // short-circuiting, Convert.ToInt32 is only reached for non-empty text, which must
                // then be numeric. PSG also needs side 1 and a material with a protective belt.
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
                {
                    if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" ||
                        Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)  // png-6019
                    {
                        if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) ==
                            1 &&
                            Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID()) ==
                            1)
                        {
                            writer.WriteLine(AddTab(2) + "<mach_surf>");
                            writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                            writer.WriteLine(AddTab(2) + "</mach_surf>");
                        }
                    }
                }

                // #3179, #3110
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 0 && 
                    W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
                {
                    // PDL uses the same fit-count test as PSG, but also requires X_M_Fitting 0 and
                    // the X_Angle 1 side.
                    if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" ||
                        Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                    {
                        // Check numbers of fits - if there are no fits in work, then is no need to add milling surface PDL
                        // and other milling surfaces in working sequence of Fb
                        if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                        {
                            writer.WriteLine(AddTab(2) + "<mach_surf>");
                            writer.WriteLine(AddTab(3) + "<name>PDL</name>");
                            writer.WriteLine(AddTab(2) + "</mach_surf>");
                        }
                    }
                }

                // The pins surface is machined unless the material is prefab without a bar.
                if (Material.PrefabWithoutBar(Nesting.GetMaterialID()) == 0)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>pins</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }

                // Convert.ToInt32 turns a null drilling count into 0, so a missing count writes
                // neither BD0 nor BD1. Both are written together when the count is positive.
                if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }

                // Prefab material machines Bbgr and Wsr. Other material machines the wing, with
                // the same side-dependent sign on X_EdgeOverlap as in the gouge check.
                if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>Bbgr</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>Wsr</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
                else
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>wing</name>");
                    if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                    {
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1f) + "</move>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) + "</move>");
                    }

                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }
            else
            {
                // The sin-bar case machines only SinSteg after Drops, with no Mill.mGS updates.
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>SinSteg</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // SUH
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            // SUH is added as a machined surface in every case, unlike its gouge check, which
            // depends on HasSUH.
            writer.WriteLine(AddTab(3) + "<name>SUH</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            // Special machining output follows the surfaces. The two direction elements then carry
            // the same reverse attribute chosen at the start.
            AddSonderMachining_Proficad(writer, ref fB, 0);
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + b + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + b + "/>");
            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            // The path spacing serves as stepover, as depth step, and as the divisor for both HSM
            // scale factors.
            var fbPathSpacing = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing));

            // of the gantry instructions:
            // "Send holes for Hight-speed machinig (HSM) with fill weight and > 0 for the tool paths with spiral
            // machining and tool paths with contour-parallel machining." png-4141
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZp) != null &&
                fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm) != null &&
                double.TryParse(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZp).ToString(), out Double pathDistanceZp) &&
                double.TryParse(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm).ToString(), out Double pathDistanceZm) &&
                pathDistanceZp > 0 &&
                pathDistanceZm > 0)
            {
                // This block runs only when both Z distances are present, numeric and positive.
                // The up factor is the raw Zp divided by the spacing, for example 0.3 / 0.15 = 2.
                // The down factor first passes Zm through FP.CheckHSCParameter before dividing.
                writer.WriteLine(AddTab(3) + "<hsm_cuts_only>true</hsm_cuts_only>");
                writer.WriteLine(AddTab(3) + "<high_speed_mode>true</high_speed_mode>");
                var scaleFactor = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZp));
                scaleFactor = (scaleFactor / fbPathSpacing);

                writer.WriteLine(AddTab(3) + "<hsm_cc_up_scale_factor>" + SetDecPunkt(scaleFactor) + "</hsm_cc_up_scale_factor>");
                scaleFactor = (Single)FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm), ParameterAddresses.HK.FbMW.X_PathDistanceZm, ref fB);
                scaleFactor = (scaleFactor / fbPathSpacing);
                writer.WriteLine(AddTab(3) + "<hsm_cc_down_scale_factor>" + SetDecPunkt(scaleFactor) + "</hsm_cc_down_scale_factor>");
            }

            // The flowing value is written as 1 whether or not the HSM block above was emitted.
            writer.WriteLine(AddTab(3) + "<hsm_flowing_or_value>1</hsm_flowing_or_value>");

            // by contour offset > 0 filter_area must be larger to cut undercut
            if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) > 0)
            {
                // 2 is used when the contour offset is positive. Zero or negative offsets use 0.4.
                writer.WriteLine(AddTab(3) + "<hsm_filter_area_xy>2</hsm_filter_area_xy>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<hsm_filter_area_xy>0.4</hsm_filter_area_xy>");
            }

            // The pattern type string comes from GetMwFbName(2). Stepover and depth step both
            // equal the path spacing.
            writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(2) + "</type>");
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fbPathSpacing) + "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(fbPathSpacing) + "</depth_step>");
            writer.WriteLine(AddTab(3) + "<containment>");
            writer.WriteLine(AddTab(4) + "<name>B01</name>");

            // Prefab is tested first, so prefab material always gets D/2 plus X_Offset2DCurve,
            // even for sin bars. For example, D 2 and a curve offset of 0.1 give 1.1.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1)
            {
                WingToInlayClearance = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2 + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve));
            }
            else if (isSinBar == 0)
            {
                // In the non-sin-bar case the offset moves inward: −D/2 plus the curve offset, for
                // example −1 + 0.1 = −0.9. Without SUH, a further 0.7 of the spacing is
                // subtracted, for example −0.9 − 0.14 = −1.04 at spacing 0.2.
                WingToInlayClearance = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / -2
                    + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve));
                if (Mill.mGS.HasSUH == 0)
                {
                    WingToInlayClearance = (Single)(WingToInlayClearance - fbPathSpacing * 0.7);
                }
            }
            else
            {
                WingToInlayClearance = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2
                    + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve));
            }

            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(WingToInlayClearance) + "</offset>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</containment>");
            if (isSinBar == 1 &&
                Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
            {
                // For sin-bar type 3 an SH hole containment is added, with the negated D/2 plus
                // curve offset. For example, D 2 and a curve offset of 0.1 write −1.1.
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>SH</name>");
                WingToInlayClearance = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2
                    + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve));
                writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(WingToInlayClearance * -1f) + "</offset>");
                writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
            }

            // Passes are cut toward the center, one way only, in climb direction.
            writer.WriteLine(AddTab(3) + "<cut_order>to_center</cut_order>");
            writer.WriteLine(AddTab(3) + "<cut_method>one_way</cut_method>");
            writer.WriteLine(AddTab(3) + "<one_way_dir>climb</one_way_dir>");
            writer.WriteLine(AddTab(2) + "</pattern>");
            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // DefaultClearence and KeepOrientation each return a complete line inserted here. The
            // clearance direction repeats the reverse attribute.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0f, null));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + b + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>0.5</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.5</feed>");
            writer.WriteLine(AddTab(4) + "<air>5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</first_entry>");
            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");
            writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>direct</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</large>");

            // One gap size feeds all three link groups: 5.5 in the non-sin-bar case and 1.5 for
            // sin bars.
            var gapSize = 0.0F;
            if (isSinBar == 0)
            {
                gapSize = 5.5F;
            }
            else
            {
                gapSize = 1.5F;
            }

            writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(gapSize) + "</size>");
            writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
            writer.WriteLine(AddTab(3) + "<links_between_slice>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(gapSize) + "</size>");
            writer.WriteLine(AddTab(3) + "</links_between_slice>");
            writer.WriteLine(AddTab(3) + "<links_between_pass>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>direct</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(gapSize) + "</size>");
            writer.WriteLine(AddTab(3) + "</links_between_pass>");
            writer.WriteLine(AddTab(2) + "</link>");
            // The tool axis section carries a bare "-" line and a 3axis output type.
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // Spindle settings are written last, inside the cycle, before its closing tag.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
    }
}
