/*
 * Writes the XML cycle definition for a constant-Z (ZLevel) finishing pass to the given
 * StreamWriter, reading its settings from the FB block, the Tool and the Work constants.
 * Create_ConstantZ first works out two switches: a GES flag from the block name and a
 * reverse-direction attribute from X_Angle. For the X20_0 and X20_180 blocks it writes a separate
 * silhouette cycle named prof_pins ahead of the main cycle, and the main cycle later uses that
 * name as a containment. The main cycle is written in a fixed order: rates, tool, gouge checks,
 * general parameters, machining surfaces, directions, the pattern with its containments, link
 * parameters and spindle. The output is a nested element sequence, so moving any block of
 * WriteLine calls changes its place in the document.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Media3D;
using DentalCAM.ViewModels;
using DentalCAM.ViewModels.Module;
using Newtonsoft.Json;


namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        //_______________________________________________________________________________________________________________
        private static void Create_ConstantZ(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
        {
            // stepValue is reused for three values: a placeholder, then the start-point shift,
            // then the stepover and depth step.
            float stepValue;
            string reverseAttribute;
            // gesFlag is stored as a float, but it only ever holds 0 or 1. It is read later both
            // through an int cast and through float comparisons.
            float gesFlag;
            // A block name containing "_GES_" switches on the GES variant. That variant marks the
            // cycle as type "finish", reduces the tool diameter, uses a fixed wing move of ±1 and
            // uses containment C instead of B01.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_"))
            {
                gesFlag = 1f;
            }
            else
            {
                gesFlag = 0f;
            }
            // An X_Angle of 1 adds reverse="true" to the machining, tool and clearance-area
            // directions. The same X_Angle value also chooses BD1 over BD0 and decides the sign of
            // the wing and BGzbg moves.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                reverseAttribute = " reverse=\"true\"";
            }
            else
            {
                reverseAttribute = "";
            }
            // Only the two X20 blocks get this extra silhouette cycle. Their main cycle then skips
            // the pins, drops and wing surfaces and is contained by prof_pins at offset -0.5.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "X20_0" || fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "X20_180")
            {
                // The silhouette is built from the pins mesh, viewed along +Z, with a tolerance of
                // 0.01 and zero offset. It is written and closed before the main cycle opens.
                writer.WriteLine(AddTab(1) + "<cycle name=\"prof_pins\" type=\"silhouette_builder\">");
                writer.WriteLine(AddTab(2) + "<silhouette_mesh>pins</silhouette_mesh>");
                writer.WriteLine(AddTab(2) + "<silhouette_type>part_end_height</silhouette_type>");
                writer.WriteLine(AddTab(2) + "<silhouette_tolerance>0.01</silhouette_tolerance>");
                writer.WriteLine(AddTab(2) + "<silhouette_offset>0.0</silhouette_offset>");
                float silhouetteOffset = 0f;
                // DefineTool gets its own zero offset for the silhouette cycle, so it never shares
                // state with the main cycle's toolDiameter.
                DefineTool(writer, ref Tool, ref fB, ref silhouetteOffset);
                writer.WriteLine(AddTab(2) + "<machining_direction x=\"0\" y=\"0\" z=\"1\"/>");
                writer.WriteLine(AddTab(2) + "<tool_direction x=\"0\" y=\"0\" z=\"1\"/>");
                writer.WriteLine(AddTab(1) + "</cycle>");
            }
            // The cycle name comes from X_Number. If X_Number is null, the ?. operator yields an
            // empty name rather than throwing. Only GES blocks add type="finish" to the opening
            // tag.
            if ((int)gesFlag == 1)
                writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() +
                                 "\" type=\"finish\">");
            else
                writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() +
                                 "\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all use the same X_VS value after FP.CheckHSCParameter,
            // rounded to whole units. Math.Round uses banker's rounding by default, so 1234.6
            // becomes 1235 but 1234.5 becomes 1234.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round((double)FP.CheckHSCParameter(fB.GetParameter(
                ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round((double)FP.CheckHSCParameter(fB.GetParameter(
                ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round((double)FP.CheckHSCParameter(fB.GetParameter(
                ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            // A rapid feed rate of 100 is written as a fixed value and does not depend on any
            // parameter.
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            // The tool diameter starts as the Tool's D value. For GES blocks it is reduced by
            // Material.GetAmA_GES(); for example, a D of 2.0 and a GES amount of 0.1 give 1.9.
            float toolDiameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D));
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_"))
            {
                toolDiameter -= Material.GetAmA_GES();
            }

            // The GES-reduced diameter is passed by ref, so DefineTool can change it further.
            // toolOffset later holds the containment offset.
            float toolOffset = 0f;
            // DefineTool is called here, after the rates and before the gouge checks, so whatever
            // it writes falls at that point inside the cycle.
            DefineTool(writer, ref Tool, ref fB, ref toolDiameter);
            // The first gouge check tests only against the pins surface. It uses the tolerance
            // from GetCutTolerance with mode 1, which is the same tolerance the second check uses.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            // The second gouge check also tests the arbor, but not the holder. It checks against
            // coping, pins and drops, plus one blank collision surface.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
            // The closed blank collision surface is used only when MinCClampPointX parses as a
            // float. A null value makes TryParse return false, so it falls back to the plain
            // blank_collcheck.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(),
                    out float _))
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
            }
            // The extra blank_collcheckSB surface needs both Nest_SB_On equal to 1 and Nest_SB_Typ
            // equal to 3.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1 &&
                Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
            }
            // AddSV writes into the open gouge_check element between the check surfaces and the
            // strategy line, so its output belongs to this second check.
            AddSV(writer);
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            // Link moves in this check are kept inside the containment named LC, which is written
            // with hole set to false.
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<links_containment>");
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
            stepValue = 0.02f;
            // The cut tolerance uses GetCutTolerance in mode 0, which differs from the mode 1 used
            // for the gouge-check tolerances above.
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // The surface offset is the block's X_ContourOffset plus the material's general
            // contour offset. For example, 0.05 plus 0.02 gives 0.07.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(
                ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(
                       Nesting.GetMaterialID(-1, true))) + "</offset>");
            // coping is written as a machining surface for every block.
            // AddSonderMachining_Proficad can then add further mach_surf entries right after it.
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            AddSonderMachining_Proficad(writer, ref fB, 0);
            // The null check comes first because calling ToString on a null C_NumFits would throw.
            // An empty string also counts as "has fits", and the == "" test runs before
            // Convert.ToInt32, so the empty string is never converted.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" ||
                    Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                {
                    // PSG is machined only when all three conditions hold: a positive contour
                    // offset, an X_Angle of 1, and a material that reports a protective belt.
                    if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) > 0
                        && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1
                        && Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID(-1, true)) == 1)
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }
            }
            // The pins and drops surfaces are skipped for the X20 blocks, whose main cycle is
            // bounded by the prof_pins silhouette instead. Material ID 87 additionally skips pins.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() != "X20_0" && fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() != "X20_180")
            {
                if (Nesting.GetMaterialID(-1, true) != 87)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>pins</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>drops</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // Drilling surfaces are added only when C_NumDrillings is positive. An X_Angle of 0
            // chooses the BD0 branch and an X_Angle of 1 chooses the BD1 branch; any other angle
            // value adds no drilling surface.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
            {
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    // Typ 5 replaces BD0 with BGzbg and shifts it by the edge overlap. With an
                    // X_EdgeOverlap of 0.3, the move is -0.3 for angle 0 here and 0.3 for angle 1
                    // below.
                    if (Convert.ToInt32(Typ) != 5)
                    {
                        writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<name>BGzbg</name>");
                        writer.WriteLine(
                            AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(
                                              ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1f) +
                            "</move>");
                    }
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    if (Convert.ToInt32(Typ) != 5)
                    {
                        writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<name>BGzbg</name>");
                        writer.WriteLine(
                            AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(
                                              ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * 1f) +
                            "</move>");
                    }
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() != "X20_0" && fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() != "X20_180")
            {
                // Non-GES blocks get a wing surface moved by the edge overlap, negated for angle
                // 0. This surface is not written for material ID 87.
                if (gesFlag == 0f && Nesting.GetMaterialID(-1, true) != 87)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>wing</name>");
                    if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                    {
                        writer.WriteLine(
                            AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(
                                              ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1f) +
                            "</move>");
                    }
                    else
                    {
                        // Here the raw X_EdgeOverlap value goes straight to SetDecPunkt without
                        // the float conversion used in the angle-0 branch.
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(
                                             ParameterAddresses.HK.FbMW.X_EdgeOverlap)) +
                                         "</move>");
                    }
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
                // GES blocks get the wing surface with a fixed move of -1 for angle 0 and 1
                // otherwise, whatever the edge overlap is. This version is written regardless of
                // the material.
                if (gesFlag == 1f)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>wing</name>");
                    if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                    {
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-1) + "</move>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(1) + "</move>");
                    }
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }
            // For material ID 87 only, a UBG surface is added, with its move taken from
            // Material.RTAINER_GetVal(3).
            if (Nesting.GetMaterialID(-1, true) == 87)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Material.RTAINER_GetVal(3)) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // Both directions use the name "I". The optional reverse attribute chosen at the start
            // is appended before the element closes.
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + reverseAttribute + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + reverseAttribute + "/>");
            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            writer.WriteLine(AddTab(3) + "<type>ZLevel</type>");
            // For material ID 87 the ZLevel pattern machines by level; every other material
            // machines by regions.
            if (Nesting.GetMaterialID(-1, true) == 87)
            {
                writer.WriteLine(AddTab(3) + "<machine_by>level</machine_by>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            }
            writer.WriteLine(AddTab(3) + "<heights end=\"coping_min_mach\" start=\"coping_max_mach\"/>");
            writer.WriteLine(AddTab(3) + "<start_point>");
            // The start-point shift is three times X_PathSpacing, capped at 0.8. For example, 0.2
            // gives 0.6, while 0.3 gives 0.9, which is clamped to 0.8.
            stepValue = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) * 3f;
            if (stepValue > 0.8)
            {
                stepValue = 0.8f;
            }
            writer.WriteLine(AddTab(4) + "<shift_value>" + SetDecPunkt(stepValue) + "</shift_value>");
            writer.WriteLine(AddTab(3) + "</start_point>");
            // The containment offset is half the Tool's D value, plus X_ContourOffset, plus
            // X_Offset2DCurve, plus 0.1. It reads D straight from the Tool, not the GES-reduced
            // toolDiameter. For example, D = 1.0 with offsets of 0.05 and 0.2 gives 0.5 + 0.05 +
            // 0.2 + 0.1 = 0.85.
            if (gesFlag == 1f)
            {
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>C</name>");
                toolOffset = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2f +
                          Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) +
                          Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)) + 0.1f;
                writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(toolOffset) + "</offset>");
                writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<containment>");
                // The X20 blocks are contained by the prof_pins silhouette written before the main
                // cycle, with a fixed offset of -0.5. Other non-GES blocks use B01 with the
                // computed offset.
                if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "X20_0" || fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "X20_180")
                {
                    writer.WriteLine(AddTab(4) + "<name>prof_pins</name>");
                    writer.WriteLine(AddTab(4) + "<offset>-0.5</offset>");
                }
                else
                {
                    writer.WriteLine(AddTab(4) + "<name>B01</name>");
                    toolOffset = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2f +
                              Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) +
                              Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)) + 0.1f;
                    writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(toolOffset) + "</offset>");
                }
                writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
            }
            // Because && binds tighter than ||, this condition has two alternatives. The first is:
            // fitting off (X_M_Fitting 0), fits present (empty or above 0) and angle 1. The second
            // is: model fitting off, model fits present and angle 0. Either one adds C as a hole
            // containment with offset 0.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 0
                && W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null
                && ((W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" ||
                      Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString())
                      > 0)
                     && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle))
                     == 1)
                || (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_ModelFitting))
                        == 0
                        && W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits) != null
                        && (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits)
                                .ToString() == ""
                            || Convert.ToInt32(W.GetParameter(ParameterAddresses
                                    .WorkConstants.C_NumModelFits))
                            > 0)
                        && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0))
            {
                writer.WriteLine(AddTab(3) + "<containment>");
                writer.WriteLine(AddTab(4) + "<name>C</name>");
                writer.WriteLine(AddTab(4) + "<offset>0</offset>");
                writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                writer.WriteLine(AddTab(3) + "</containment>");
            }
            // The angles block is written when X_AngleEnd is empty or greater than 0. It machines
            // walls from X_AngleEnd up to 90 degrees, keeping the range inside and without
            // trimming. Testing for the empty string first means Convert.ToInt32 is not reached
            // for an empty value.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_AngleEnd).ToString() == "" ||
                Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_AngleEnd)) > 0)
            {
                writer.WriteLine(AddTab(3) + "<angles>");
                writer.WriteLine(AddTab(4) + "<start>" + SetDecPunkt(fB.GetParameter(
                    ParameterAddresses.HK.FbMW.X_AngleEnd)) + "</start>");
                writer.WriteLine(AddTab(4) + "<end>" + SetDecPunkt(90) + "</end>");
                writer.WriteLine(AddTab(4) + "<range>inside</range>");
                writer.WriteLine(AddTab(4) + "<trim>false</trim>");
                writer.WriteLine(AddTab(3) + "</angles>");
            }
            // X_Deliver sets both the stepover and the depth step, so the two values are always
            // equal.
            stepValue = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver));
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(stepValue) + "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(stepValue) + "</depth_step>");
            writer.WriteLine(AddTab(3) + "<cut_order>" + GetCutOrderText(
                Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CutOrder))) +
                             "</cut_order>");
            // Material ID 87 also forces one-way cutting in the conventional direction. Other
            // materials write no cut_method element here.
            if (Nesting.GetMaterialID(-1, true) == 87)
            {
                writer.WriteLine(AddTab(3) + "<cut_method>one_way</cut_method>");
                writer.WriteLine(AddTab(3) + "<one_way_dir>conventional</one_way_dir>");
            }
            writer.WriteLine(AddTab(2) + "</pattern>");
            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // The clearance area comes from DefaultClearence(Typ). It reuses the "I" direction and
            // the same reverse attribute as the machining direction, so retracts follow the
            // reversed axis as well.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + reverseAttribute + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>0.2</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.2</feed>");
            writer.WriteLine(AddTab(4) + "<air>0.5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            // The first entry starts from the clearance area and leads in along a vertical tangent
            // arc that is 1 long and 1 wide. The last exit returns to the clearance area.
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
            // Gaps along the cut are linked by splines whether they are small or large, with 2 as
            // the size threshold between the two cases.
            writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>2</size>");
            writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
            // Between slices, small gaps use a spline and large gaps use a rapid move, again with
            // a size threshold of 2. Between passes the threshold is only 0.1.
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
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>0.1</size>");
            writer.WriteLine(AddTab(3) + "</links_between_pass>");
            writer.WriteLine(AddTab(2) + "</link>");
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            // The tool axis output is written as 3-axis.
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // SetSpindle writes inside the cycle before it is closed. The cycle's closing tag must
            // stay last, after every nested element.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
    }
}
