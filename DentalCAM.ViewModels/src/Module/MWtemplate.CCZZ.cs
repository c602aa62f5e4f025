/*
 * Writes one XML <cycle> element for a milling operation to the given StreamWriter, reading its
 * values from the operation (fB), the tool, the work (W) and the static Material, Nesting, Mill,
 * OEM and EngineSets helpers. The output runs in a fixed order: rates, tool, two gouge checks,
 * tolerances and offset, a list of machined surfaces, the pattern with its HSM and containment
 * settings, the link setup, the tool axis and the spindle. Tag nesting depends entirely on the
 * order of the WriteLine calls, and helpers such as DefineTool, AddSV,
 * AddSonderMachining_Proficad, DefaultClearence, KeepOrientation and SetSpindle write their
 * fragments at the point where they are called. The method also raises the shared
 * Mill.mGS.FirstSideFinished to at least 2.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Unclassified.TxLib;
using System.Windows.Media.Media3D;
using System.Runtime.CompilerServices;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        /// <summary>
        /// Typ picks the containment and rest-finishing branch inside the pattern section and is
        /// passed on to DefaultClearence and KeepOrientation. Every value is read with Convert.To*
        /// on the parameter objects, so a missing (null) numeric parameter counts as 0, and a
        /// non-numeric text throws FormatException and aborts the cycle partway through writing.
        /// </summary>
        private static void Create_CCZZ(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
        {
            float clearance_height_abs = 0;
            int TwoStepFB = 0;
            float onmCostumized;
            float orientationDirectionAxis, stepover;
            string orientationModifier;
            float LinkingFill;
            // Byte flags used as booleans with 1 meaning set; defineHSMonlyCutValue becomes 1 when
            // one of the HSM pattern branches is written, and it later chooses between the two
            // link setups.
            byte longOpNotCopingFb = 0, First_FB_CS = 0, defineHSMonlyCutValue = 0, PathDistanceZp = 0, twoStepContainment = 0;
            float zLimit = 0;
            byte hasGrindBarFinish = 0;
            // Receives the grind bar node coordinates from W.GetGrindBarNode further down,
            // together with valueReference.
            P3D AnsatzScheibe;
            AnsatzScheibe = new P3D();
            byte valueReference = 0;

            // X_Angle equal to 1 adds reverse="true" to every "I" direction written below
            // (machining, tool, clearance and tilt axis); any other value, including a missing
            // one, leaves them unmodified.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                orientationModifier = " reverse=\"true\"";
            else
                orientationModifier = "";

            // The cycle name is the text form of the operation's X_Number parameter.
            writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number) + "\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all take the same X_VS value after FP.CheckHSCParameter,
            // rounded to whole numbers; Math.Round rounds midpoints to even, so 2500.5 becomes
            // 2500.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</retract>");

            writer.WriteLine(AddTab(2) + "</rates>");

            // The rapid feed settings are fixed and do not depend on any parameter.
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");

            // The diameter handed to DefineTool is the tool diameter, reduced by the material's
            // inlay or veneer allowance only when X_Angle is 1 and the indication type is 2 or 10
            // respectively. For example, D 1.0 with an allowance of 0.1 gives 0.9; every other
            // case uses D unchanged.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 2 &&
                    Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1) 
                onmCostumized = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - (Material.GetAmA_Inlay());
            else if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 10 &&
                        Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                onmCostumized = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - (Material.GetAmAVeneer());
            else
                onmCostumized = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)); 

            // DefineTool writes the tool section here, between the rates and the gouge checks,
            // using the adjusted diameter.
            DefineTool(writer, ref Tool, ref fB, ref onmCostumized, 0);

            // The first gouge check tests flute, shaft and arbor against everything and retracts
            // along the tool axis; its tolerance comes from GetCutTolerance in mode 1, which the
            // second check uses too, while the cut tolerance below uses mode 0.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            // The second gouge check excludes the holder and names the surfaces to test: coping is
            // always listed, and SinSteg, pins and Bbgr are added only under the conditions below.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");


            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
            }

            // This condition matches the one that adds the pins mach_surf further down, so the
            // pins are checked and machined together; a change to one should be made in the other
            // as well.
            if (TwoStepFB == 0 && longOpNotCopingFb == 0 &&
                        Material.PrefabWithoutBar(Nesting.GetMaterialID()) == 0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            }

            // Bbgr is checked only for materials that have a fixed bar and are not prefabricated
            // without a bar.
            if (Material.MaterialHasFixBar(Nesting.GetMaterialID()) == 1 &&
                Material.PrefabWithoutBar(Nesting.GetMaterialID()) == 0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>Bbgr</check_surf>");
            }

            // AddSV writes its elements inside the second gouge_check, ahead of the strategy tag.
            AddSV(writer);

            if (!Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
            {
                writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            }

            // The links containment LC gets an offset of 2 only when MaterialIsPreFabAb returns 1;
            // for other materials no offset element is written.
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1)
            {
                writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(2) + "</offset>");
            }
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");
            // A tool with a positive ConeStart gets a tighter arbor clearance of 0.05, any other
            // tool gets 0.2.
            if (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.ConeStart)) > 0)
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.05</clearance_arbor>");
            else
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            // The cut tolerance uses GetCutTolerance mode 0, unlike the gouge check tolerance
            // written above with mode 1.
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");

            // The offset is the operation's contour offset plus the material's general contour
            // offset; for example, 0.02 and 0.01 give 0.03.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID())) + "</offset>");

            // The coping surface is always machined; the blocks that follow add further surfaces
            // depending on the material and the work.
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            // AddSonderMachining_Proficad can add machining surfaces at this point, between coping
            // and UBG.
            AddSonderMachining_Proficad(writer, ref fB, 0);

            // For material ID 134 the UBG surface is moved by the edge overlap. For every other
            // material it is moved by the negated z limit from Material.CalcZLimitationsGrinding,
            // so a zLimit of 1.5 gives a move of -1.5.
            if (Nesting.GetMaterialID() == 134)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                orientationDirectionAxis = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap));
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(orientationDirectionAxis) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                Material.CalcZLimitationsGrinding(ref W, ref fB, ref Tool, Nesting.GetHeight(), ref zLimit, 1);
                if (hasGrindBarFinish == 1)
                    Mill.mGS.FirstSideFinished = 1;
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-1 * zLimit) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // The wing surface is written only when the contour offset is exactly 0 and the
            // material is not 134.
            if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) == 0 &&
                Nesting.GetMaterialID() != 134)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>wing</name>");
                // The sign of the wing move follows X_Angle: with 0 an edge overlap of 0.3 becomes
                // -0.3, with any other value the overlap is written unchanged.
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1) + "</move>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) + "</move>");
                }
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // For MaterialIsPreFabAb materials the z limit is computed again and another UBG entry
            // is written with the same negated value.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                Material.CalcZLimitationsGrinding(ref W, ref fB, ref Tool, Nesting.GetHeight(), ref zLimit, 1);
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-1 * zLimit) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // Wsr is machined only for the same MaterialIsPreFabAb materials.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID()) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>Wsr</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>SinSteg</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // C_NumFits must be non-null and either empty or a positive integer. Because ||
            // short-circuits, an empty text never reaches Convert.ToInt32, while other non-numeric
            // text throws FormatException.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" ||
                     Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                {
                    // PSG is machined only with X_Angle 1 on materials that have a protective
                    // belt.
                    if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1 &&
                             Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID()) == 1)
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }
            }

            // PDL needs X_M_Fitting 0, the same C_NumFits test as above, and X_Angle 1.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 0 &&
                W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" ||
                     Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                {
                    if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>PDL</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }
            }

            if (TwoStepFB == 0 && longOpNotCopingFb == 0 &&
                        Material.PrefabWithoutBar(Nesting.GetMaterialID()) == 0)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>pins</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // When the work has drillings, BD0 is moved by -0.4 and BD1 by 0.2; a missing drilling
            // count converts to 0 and writes neither surface.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-0.4) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(0.2) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // FirstSideFinished is raised to 2 if it is lower and is never lowered here; the value
            // is shared through Mill.mGS and is not reset by this method.
            if (Mill.mGS.FirstSideFinished < 2)
                Mill.mGS.FirstSideFinished = 2;

            // Machining and tool direction both use axis "I", reversed together when X_Angle is 1.
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + orientationModifier + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + orientationModifier + "/>");

            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");

            // The stepover comes from X_PathSpacing after FP.CheckHSCParameter. It is written as
            // both stepover and depth_step, and it is also the divisor for the HSM scale factors.
            stepover = Convert.ToSingle(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing), ParameterAddresses.HK.FbMW.X_PathSpacing, ref fB));

            // This HSM branch needs both path distances Zp and Zm to be present, to parse as
            // doubles in the current culture, and to be greater than 0; a zero or non-numeric
            // value in either one skips the whole branch.
            if (TwoStepFB == 0 &&
                    fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZp) != null && fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm) != null &&
                    Double.TryParse(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZp).ToString(), out double pathDistancePlus) && Double.TryParse(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm).ToString(), out double pathDistanceMinus) &&
                    pathDistancePlus > 0 && pathDistanceMinus > 0)
            {
                defineHSMonlyCutValue = 1;
                writer.WriteLine(AddTab(3) + "<hsm_cuts_only>true</hsm_cuts_only>");
                writer.WriteLine(AddTab(3) + "<high_speed_mode>true</high_speed_mode>");
                orientationDirectionAxis = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZp));

                // The up scale factor is the raw Zp divided by the stepover, so Zp 0.3 with
                // stepover 0.1 gives 3. A stepover of 0 gives infinity or NaN in float division
                // rather than an exception.
                orientationDirectionAxis = orientationDirectionAxis / stepover;
                if (PathDistanceZp == 1)
                    orientationDirectionAxis = (float)(BorderAddition / stepover);

                writer.WriteLine(AddTab(3) + "<hsm_cc_up_scale_factor>" + SetDecPunkt(orientationDirectionAxis) + "</hsm_cc_up_scale_factor>");

                // Zm goes through FP.CheckHSCParameter before the division, unlike Zp.
                orientationDirectionAxis = Convert.ToSingle(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm), ParameterAddresses.HK.FbMW.X_PathDistanceZm, ref fB));
                orientationDirectionAxis = orientationDirectionAxis / stepover;
                writer.WriteLine(AddTab(3) + "<hsm_cc_down_scale_factor>" + SetDecPunkt(orientationDirectionAxis) + "</hsm_cc_down_scale_factor>");

                if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) > 0)
                {
                    LinkingFill = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * 0.6f;
                }
                else
                {
                    LinkingFill = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * 0.3f;
                }
            }

            // In this HSM variant only Zm needs to be present and parse, and its value, after
            // FP.CheckHSCParameter, becomes the bottom radius. The boundary height is written as
            // the literal token %OBH%.
            if (TwoStepFB == 1 &&
                fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm) != null && Double.TryParse(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm).ToString(), out _))
            {
                defineHSMonlyCutValue = 1;
                writer.WriteLine(AddTab(3) + "<high_speed_mode>true</high_speed_mode>");
                writer.WriteLine(AddTab(3) + "<hsm_offset3d_boundary_height>%OBH%</hsm_offset3d_boundary_height>");
                writer.WriteLine(AddTab(3) + "<hsm_offset3d_bottom_radius>" + SetDecPunkt(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm), ParameterAddresses.HK.FbMW.X_PathDistanceZm, ref fB)) + "</hsm_offset3d_bottom_radius>");
            }

            // GetGrindBarNode fills the node coordinates and the reference direction; when it
            // leaves the direction at 0, W.GetRefPointDirection supplies it.
            W.GetGrindBarNode(ref AnsatzScheibe.X, ref AnsatzScheibe.Y, ref AnsatzScheibe.Z, ref valueReference);

            if (valueReference == 0)
            {
                valueReference = W.GetRefPointDirection();
            }

            // These HSM flow and filter settings are written in every case, whether or not an HSM
            // branch above was taken.
            writer.WriteLine(AddTab(3) + "<hsm_flowing_or_value>4</hsm_flowing_or_value>");
            writer.WriteLine(AddTab(3) + "<hsm_filter_area_xy>0.1</hsm_filter_area_xy>");
            writer.WriteLine(AddTab(3) + "<hsm_is_collapse_only_from_drive_curve>true</hsm_is_collapse_only_from_drive_curve>");
            
            // A reference direction of 2 generates the projection from the left; any other value,
            // including 4, generates it from the right.
            if (valueReference == 2)
            {
                writer.WriteLine(AddTab(3) + "<hsm_project_auto_generate>left</hsm_project_auto_generate>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<hsm_project_auto_generate>right</hsm_project_auto_generate>");
            }

            // A positive X_Deliver writes the pin stepover; a missing value converts to 0 and
            // writes nothing. The pin start x, the grind bar begin rounded to two decimals (12.346
            // gives 12.35), is written only for reference directions 2 and 4.
            if (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) > 0)
            {
                float anVal = (float)Math.Round(W.GetGrindBarBegin(), 2);
                if (valueReference == 2)
                {
                    writer.WriteLine(AddTab(3) + "<hsm_pin_start_x>" + SetDecPunkt(anVal) + "</hsm_pin_start_x>");
                }
                else if (valueReference == 4)
                {
                    writer.WriteLine(AddTab(3) + "<hsm_pin_start_x>" + SetDecPunkt(anVal) + "</hsm_pin_start_x>");
                }
                writer.WriteLine(AddTab(3) + "<hsm_pin_stepover>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) + "</hsm_pin_stepover>");
            }

            writer.WriteLine(AddTab(3) + "<hsm_containment_anti_fragmentation_factor>0</hsm_containment_anti_fragmentation_factor>");
            // The pattern type name comes from GetMwFbName(2).
            writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(2) + "</type>");

            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(stepover) + "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(stepover) + "</depth_step>");

            // Typ 5 and 7 write no containment or rest finishing. For other types,
            // remaining-surface machining wins over fitting, and Typ 14 always falls through to
            // the C containment.
            switch (Typ)
            {
                case 5:
                    break;
                case 7:
                    break;
                default:
                    if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 1 &&
                        Typ != 5 && Typ != 14)
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                        writer.WriteLine(AddTab(4) + "<name>B01</name>");
                        // The B01 offset is half the tool diameter plus the contour offset, the 2D
                        // curve offset and 0.1. For example, D 1.0, contour 0.05 and curve 0.1
                        // give 0.5 + 0.05 + 0.1 + 0.1 = 0.75.
                        LinkingFill = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2
                            + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset))
                            + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve))
                            + 0.1f;
                        writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(LinkingFill) + "</offset>");
                        writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                        writer.WriteLine(AddTab(3) + "</containment>");
                    }
                    else if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 1 ||
                                Typ == 14)
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                        writer.WriteLine(AddTab(4) + "<name>C</name>");
                        // The C containment offset is 0.8 for the operation named R26_CAV_180_FZ
                        // when twoStepContainment is 1, 0 for grinding-strategy materials when
                        // twoStepContainment is 1, and otherwise the operation's 2D curve offset.
                        if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R26_CAV_180_FZ" &&
                                 twoStepContainment == 1)
                        {
                            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(0.8) + "</offset>");
                        }
                        else if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID())
                                    && twoStepContainment == 1)
                        {
                            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(0) + "</offset>");
                        }
                        else
                        {
                            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)) + "</offset>");
                        }
                        writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                        writer.WriteLine(AddTab(3) + "</containment>");
                    }

                    // Rest finishing is enabled only when the predecessor tool diameter is
                    // positive; that diameter is written as the big diameter.
                    if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) > 0)
                    {
                        writer.WriteLine(AddTab(3) + "<rest_finish>true</rest_finish>");
                        writer.WriteLine(AddTab(3) + "<rest_finish_big_dia>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) + "</rest_finish_big_dia>");

                        // The big corner radius is the explicit predecessor corner radius when
                        // positive. Otherwise, with the OEM new 5-axis strategy on, it is half the
                        // predecessor diameter (2.0 gives 1.0); without either, no corner radius
                        // element is written.
                        if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CornerradiusVG)) > 0)
                        {
                            writer.WriteLine(AddTab(3) + "<rest_finish_big_corner_radius>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CornerradiusVG)) + "</rest_finish_big_corner_radius>");
                        }
                        else if (OEM.Instance.OEMnew5AxStrategieOn() == 1)
                        {
                            writer.WriteLine(AddTab(3) + "<rest_finish_big_corner_radius>" + SetDecPunkt(Convert.ToSingle(
                                                                  fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) / 2) + "</rest_finish_big_corner_radius>");
                        }
                        writer.WriteLine(AddTab(3) + "<to_center>from_center</to_center>");
                    }
                    break;
            }

            // The standard zigzag cut order and method are written for every Typ.
            writer.WriteLine(AddTab(3) + "<cut_order>standard</cut_order>");
            writer.WriteLine(AddTab(3) + "<cut_method>zigzag</cut_method>");

            writer.WriteLine(AddTab(2) + "</pattern>");

            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");

            // DefaultClearence supplies the clearance area definition for this Typ, and the same
            // "I" direction with the X_Angle modifier follows it.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0, null));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + orientationModifier + "/>");

            writer.WriteLine(AddTab(4) + "</clearance_area>");
            // KeepOrientation writes a Typ-dependent line into the distances block; rapid, feed
            // and air distances are fixed.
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


            // Without HSM, small gaps use splines and large gaps use splines, unless First_FB_CS
            // forces clearance-area moves. A left material level of 1 also sends large gaps to the
            // clearance area and shrinks the gap size from 2 to 1.
            if (defineHSMonlyCutValue == 0)
            {
                writer.WriteLine(AddTab(3) + "<gaps_along_cut>");     // define the link options between cutting segment
                writer.WriteLine(AddTab(4) + "<small>");
                if (First_FB_CS == 1)
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                else
                    writer.WriteLine(AddTab(5) + "<type>spline</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                if (First_FB_CS == 1 ||
                        Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_LeftMaterialLevel)) == 1)
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                else
                    writer.WriteLine(AddTab(5) + "<type>spline</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                orientationDirectionAxis = 2f;
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_LeftMaterialLevel)) == 1)
                {
                    orientationDirectionAxis = 1f;
                }
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(orientationDirectionAxis) + "</size>");
                writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
                writer.WriteLine(AddTab(3) + "<links_between_slice>");
                writer.WriteLine(AddTab(4) + "<small>");
                if (First_FB_CS == 1)
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                else
                    writer.WriteLine(AddTab(5) + "<type>spline</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                // Large links between slices go to the clearance area with a left material level
                // of 1 or First_FB_CS, and otherwise use rapid_distance, not a spline.
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_LeftMaterialLevel)) == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else if (First_FB_CS == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else
                {
                    writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
                }
                writer.WriteLine(AddTab(4) + "</large>");
                // The slice link size is 3, reduced to 1 when the left material level is 1.
                orientationDirectionAxis = 3f;
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_LeftMaterialLevel)) == 1)
                {
                    orientationDirectionAxis = 1f;
                }
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(orientationDirectionAxis) + "</size>");
                writer.WriteLine(AddTab(3) + "</links_between_slice>");

                writer.WriteLine(AddTab(3) + "<links_between_pass>");
                writer.WriteLine(AddTab(4) + "<small>");
                if (First_FB_CS == 1)
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                else
                    writer.WriteLine(AddTab(5) + "<type>spline</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                if (First_FB_CS == 1 ||
                         Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_LeftMaterialLevel)) == 1)
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                else
                    writer.WriteLine(AddTab(5) + "<type>spline</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                // Links between passes always use a fixed size of 0.2 in this setup.
                writer.WriteLine(AddTab(4) + "<size>0.2</size>");
                writer.WriteLine(AddTab(3) + "</links_between_pass>");
            }
            else // HSM Link setup
            {
                writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
                writer.WriteLine(AddTab(4) + "<small>");
                writer.WriteLine(AddTab(5) + "<type>direct</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                orientationDirectionAxis = 3.5f;
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_LeftMaterialLevel)) == 1)
                {
                    orientationDirectionAxis = 3.5f;
                }
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(orientationDirectionAxis) + "</size>");
                writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
                writer.WriteLine(AddTab(3) + "<links_between_slice>");
                writer.WriteLine(AddTab(4) + "<small>");
                writer.WriteLine(AddTab(5) + "<type>spline</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                orientationDirectionAxis = 3.5f;
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_LeftMaterialLevel)) == 1)
                {
                    orientationDirectionAxis = 3.5f;
                }
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(orientationDirectionAxis) + "</size>");
                writer.WriteLine(AddTab(3) + "</links_between_slice>");
                writer.WriteLine(AddTab(3) + "<links_between_pass>");
                writer.WriteLine(AddTab(4) + "<small>");
                writer.WriteLine(AddTab(5) + "<type>direct</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                writer.WriteLine(AddTab(4) + "<size>3.5</size>");
                writer.WriteLine(AddTab(3) + "</links_between_pass>");
            }


            writer.WriteLine(AddTab(2) + "</link>");

            writer.WriteLine(AddTab(2) + "<tool_axis>");


            writer.WriteLine(AddTab(3) + "-");

            // A positive clearance_height_abs switches to 5-axis output with a fixed tilt angle of
            // 0 about axis "I"; otherwise the tool axis is written as 3-axis.
            if (clearance_height_abs > 0)
            {
                writer.WriteLine(AddTab(3) + "<out_type>5axis</out_type>");
                writer.WriteLine(AddTab(3) + "<tilt_strategy>fixed_angle</tilt_strategy>");
                writer.WriteLine(AddTab(3) + "<tilt_angle>0</tilt_angle>");
                writer.WriteLine(AddTab(3) + "<tilt_axis name=\"I\"" + orientationModifier + "/>");
                writer.WriteLine(AddTab(3) + "<tilt_axis_type>line</tilt_axis_type>");
                // Engine types 1 and 3 get the explicit angle limits for the xz, yz and xy planes,
                // while other engines get no limits block.
                if (EngineSets.GetEngineTyp(0) == 1 ||
                        EngineSets.GetEngineTyp(0) == 3)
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
                writer.WriteLine(AddTab(3) + "<max_angle_step>0.5</max_angle_step>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            }
            writer.WriteLine(AddTab(2) + "</tool_axis>");

            // SetSpindle writes the spindle settings as the last part of the cycle, just before
            // the closing tag.
            SetSpindle(writer, ref fB);

            writer.WriteLine(AddTab(1) + "</cycle>");
        }
    }
}
