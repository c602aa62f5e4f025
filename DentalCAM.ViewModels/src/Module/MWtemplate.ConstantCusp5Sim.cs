/*
 * Writes one machining cycle as an XML-like text block to a stream, for a five-axis finishing pass
 * that is converted from three-axis paths (type 3axis_to_5axis). The output is built only by
 * sequential WriteLine calls, so the element nesting depends entirely on the order of the
 * statements, and each opened tag is closed further down in the same method. Values come from the
 * cycle parameters (fB), the work data (W), the tool, and the Material, Nesting, FP and EngineSets
 * helpers. The sections are written in this order: rates, tool, four gouge checks, machined
 * surfaces, directions, pattern, links, tool axis and spindle. The reverse attribute is decided
 * once at the start and reused by every direction element.
 */
namespace DentalCAM.ViewModels.Module
{
    using DentalCAM.Localization;
    using DentalCAM.Utils;
    using System;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;

    public static partial class MWtemplate
    {
        /// <summary>
        /// Emits the whole cycle element. fB, Tool and W are passed by ref so they can be handed on
        /// to helpers that take them by ref; this method itself only reads them. Typ selects the
        /// clearance and orientation fragments near the end, and Ax5FG becomes the maximum tilt
        /// angle of the first gouge check. Any exception from a Convert call aborts the method
        /// partway through, leaving the cycle element open in the stream.
        /// </summary>
        private static void Create_ConstantCusp5Sim(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W, float RZE, ref float Ax5FG)
        {
            // Holds either an empty string or a reverse attribute with a leading space, so it can
            // be appended directly after name="I" in the direction and tilt-axis elements.
            string reverse;
            float num;
            float pathSpacing;
            float containmentOffset;
            // X_Angle equal to 1 selects the reversed direction; any other value, including 0,
            // leaves the attribute out. The same flag also drives the tool-diameter choice, the
            // protective-belt and PDL surfaces, the wing shift and the second containment below.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                reverse = " reverse=\"true\"";
            }
            else
            {
                reverse = "";
            }
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IsWorkTilted)) == 1)
            {
                // RZE is a by-value parameter, so this raise of 10 stays local to this call and
                // the caller's value is unchanged.
                RZE+=10;
            }
            //......................................................................................
            writer.WriteLine(AddTab(1) + @"<cycle name=""" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() + @""">");
            writer.WriteLine(AddTab(2) + @"<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + @"<rates>");
            // Feed, plunge and retract all use the same X_VS value after the HSC check, rounded to
            // whole numbers. Math.Round defaults to round-half-to-even, so 1500.5 becomes 1500 and
            // 1501.5 becomes 1502.
            writer.WriteLine(AddTab(3) + @"<feed>" + Math.Round((double)FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + @"</feed>");
            writer.WriteLine(AddTab(3) + @"<plunge>" + Math.Round((double)FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + @"</plunge>");
            writer.WriteLine(AddTab(3) + @"<retract>" + Math.Round((double)FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0) + @"</retract>");
            writer.WriteLine(AddTab(2) + @"</rates>");
            writer.WriteLine(AddTab(2) + @"<feed_rate_advanced>");
            // The rapid feed settings are fixed and do not depend on any parameter.
            writer.WriteLine(AddTab(3) + @"<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + @"<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + @"</feed_rate_advanced>");
            //......................................................................................
            if ((Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 2) && (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1))
            {
                // num starts out as the tool diameter reduced by a material allowance. For
                // indication type 2 and type 10 with X_Angle 1, the inlay or veneer value is
                // subtracted once. In every other case the general value is subtracted twice, for
                // example a diameter of 2.0 with an allowance of 0.1 gives 1.8.
                num = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Inlay();
            }
            else if ((Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 10) && (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1))
            {
                num = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmAVeneer();
            }
            else
            {
                num = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Rest() * 2f;
            }

            // A fixed shaft shortening of 1.5 is passed to DefineTool for this cycle type.
            float shaftShortening = 1.5f; // AddMill to Default Value

            // DefineTool receives num by ref. num is overwritten with the start-point shift
            // further down before it is read again, so any change DefineTool makes to it does not
            // reach that later use.
            DefineTool(writer, ref Tool, ref fB, ref num, shaftShortening); // Tool

            // This first gouge check handles collisions by tilting the tool away, within the Ax5FG
            // angle limit, and it uses cut tolerance index 0. The second check uses index 1.
            writer.WriteLine(AddTab(2) + @"<gouge_check>");
            writer.WriteLine(AddTab(3) + @"<status>true</status>");
            writer.WriteLine(AddTab(3) + @"<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + @"<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + @"<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + @"<check_holder>false</check_holder>");

            float temppGBlock; // wenn Block aufgesägt vorher ist es wahr
            // The parsed value itself is never used; only parse success matters. A missing
            // parameter gives a null string, TryParse returns false and the open blank_collcheck
            // surface is written instead of the closed one.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out temppGBlock))
            {
                writer.WriteLine(AddTab(3) + @"<check_surf>blank_collcheck_closed</check_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + @"<check_surf>blank_collcheck</check_surf>");
            }
            // The extra SB collision surface is listed only when nesting SB is switched on and its
            // type is 3. Any other type adds nothing here.
            if (((Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1) && (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)))
            {
                writer.WriteLine(AddTab(3) + @"<check_surf>blank_collcheckSB</check_surf>");
            }
            // RestBlank is always listed as a check surface, after the blank surfaces.
            writer.WriteLine(AddTab(3) + @"<check_surf>RestBlank</check_surf>");

            //Sonderbearbeitung - SV
            AddSV(writer);

            // The Caldefen special machining entries are added only to this first gouge check. The
            // second check gets AddSV but not this call.
            AddSonderMachining_Caldefen(writer, ref fB);

            writer.WriteLine(AddTab(3) + @"<check_mach_surf>true</check_mach_surf>");
            writer.WriteLine(AddTab(3) + @"<strategy>tilt_tool_away</strategy>");
            writer.WriteLine(AddTab(3) + @"<type>3axis_to_5axis</type>");
            // The maximum tilt is written from the Ax5FG argument, which the method only reads.
            writer.WriteLine(AddTab(3) + @"<max_tilt_angle>" + SetDecPunkt(Ax5FG) + @"</max_tilt_angle>");
            writer.WriteLine(AddTab(3) + @"<project_to_undercuts>true</project_to_undercuts>");
            writer.WriteLine(AddTab(3) + @"<project_with_defined_meshes>true</project_with_defined_meshes>");
            writer.WriteLine(AddTab(3) + @"<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + @"<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + @"<links_containment>");
            writer.WriteLine(AddTab(4) + @"<name>LC</name>");
            writer.WriteLine(AddTab(3) + @"<hole>false</hole>");
            writer.WriteLine(AddTab(3) + @"</links_containment>");
            writer.WriteLine(AddTab(3) + @"<clearance_shaft>0.0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + @"<clearance_arbor>0.2</clearance_arbor>");
            writer.WriteLine(AddTab(3) + @"<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + @"<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + @"</tolerance>");
            writer.WriteLine(AddTab(2) + @"</gouge_check>");
            //**************************************************************************************
            writer.WriteLine(AddTab(2) + @"<gouge_check>");
            writer.WriteLine(AddTab(3) + @"<status>true</status>");
            writer.WriteLine(AddTab(3) + @"<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + @"<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + @"<check_arbor>true</check_arbor>");
            float temppB; // wenn Block aufgesägt vorher ist es wahr
            // Same rule as in the first check: if MinCClampPointX parses as a number, the closed
            // blank surface is used.
            if (float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out temppB))
            {
                writer.WriteLine(AddTab(3) + @"<check_surf>blank_collcheck_closed</check_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + @"<check_surf>blank_collcheck</check_surf>");
            }
            if (((Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1) && (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)))
            {
                writer.WriteLine(AddTab(3) + @"<check_surf>blank_collcheckSB</check_surf>");
            }
            writer.WriteLine(AddTab(3) + @"<check_surf>RestBlank</check_surf>");

            //Sonderbearbeitung - SV
            AddSV(writer);
            
            writer.WriteLine(AddTab(3) + @"<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + @"<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + @"<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + @"<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + @"</tolerance>");
            writer.WriteLine(AddTab(3) + @"<thickness>0.08</thickness>");
            writer.WriteLine(AddTab(2) + @"</gouge_check>");
            //**************************************************************************************
            writer.WriteLine(AddTab(2) + @"<gouge_check>");
            writer.WriteLine(AddTab(3) + @"<status>false</status>");
            writer.WriteLine(AddTab(3) + @"<check_surf>mesh_3ax</check_surf>");
            writer.WriteLine(AddTab(3) + @"<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + @"<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + @"</tolerance>");
            writer.WriteLine(AddTab(2) + @"</gouge_check>");
            //**************************************************************************************
            writer.WriteLine(AddTab(2) + @"<gouge_check>");
            writer.WriteLine(AddTab(3) + @"<status>false</status>");
            writer.WriteLine(AddTab(3) + @"<check_surf>mesh_undercut</check_surf>");
            writer.WriteLine(AddTab(3) + @"<check_links_collide>true</check_links_collide>");
            writer.WriteLine(AddTab(3) + @"<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + @"</tolerance>");
            writer.WriteLine(AddTab(2) + @"</gouge_check>");
            //**************************************************************************************
            writer.WriteLine(AddTab(2) + @"<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + @"</cut_tolerance>");
            // The surface offset is the cycle's contour offset plus the material's general contour
            // offset, for example 0.02 + 0.03 = 0.05. The material is looked up through
            // Nesting.GetMaterialID(-1, true), as in every material query in this method.
            writer.WriteLine(AddTab(2) + @"<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + @"</offset>");
            // The machined-surface list always contains coping, ULL, pins, drops and wing.
            // SinSteg, PSG, PDL and the two drilling surfaces are added only when their conditions
            // hold.
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + @"</mach_surf>");
            AddSonderMachining_Proficad(writer, ref fB, 0);
            //Unterlage
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>ULL</name>");
            writer.WriteLine(AddTab(2) + @"</mach_surf>");
            //Negativstegbearbeit.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>SinSteg</name>");
                writer.WriteLine(AddTab(2) + @"</mach_surf>");
            }
            //Passung bei Doppeleinschub Bearbeitung
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null && 
                (( W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "") || (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)))
            {
                // PSG needs all of the following: fits present, a positive contour offset, X_Angle
                // 1, and a material whose protective-belt flag is 1. With a zero or negative
                // offset it is skipped even when fits exist.
                if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) > 0)
                {
                    if ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1) && (Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID(-1, true)) == 1))
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                        writer.WriteLine(AddTab(2) + @"</mach_surf>");
                    }
                }
            }

            //Modellpassung Bearbeiten
            if ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 0) &&
                (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null) && 
                ((W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "") || 
                 (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)))
            {
                if ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1) && (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true))))
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>PDL</name>");
                    writer.WriteLine(AddTab(2) + @"</mach_surf>");
                }
            }

            //Positionierungsstäbe
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>pins</name>");
            writer.WriteLine(AddTab(2) + @"</mach_surf>");
            //Tropfen
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>drops</name>");
            writer.WriteLine(AddTab(2) + @"</mach_surf>");
            //Bohrungen
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                writer.WriteLine(AddTab(2) + @"</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                writer.WriteLine(AddTab(2) + @"</mach_surf>");
            }
            //Wings
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>wing</name>");
            // The wing shift is written only for materials whose blank-planning flag is 0. With
            // X_Angle 0 the edge overlap is negated, so 0.3 becomes -0.3. With any other X_Angle
            // it is written unchanged.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
            {
                if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1, true)) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * -1f) + "</move>");
                }
            }
            else if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1, true)) == 0)
            {
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap)) + "</move>");
            }
            writer.WriteLine(AddTab(2) + @"</mach_surf>");
            //Machining Direction
            writer.WriteLine(AddTab(2) + @"<machining_direction name=""I""" + reverse + @"/>");
            writer.WriteLine(AddTab(2) + @"<tool_direction name=""I""" + reverse + @"/>");
            //..............................................................................
            writer.WriteLine(AddTab(2) + @"<pattern>");
            writer.WriteLine(AddTab(3) + @"<project_to_undercuts>true</project_to_undercuts>");
            writer.WriteLine(AddTab(3) + @"<project_with_defined_meshes>true</project_with_defined_meshes>");

            // The pattern type text comes from X_Typ via GetMwFbName. X_Typ must fit in a short or
            // Convert.ToInt16 throws an OverflowException.
            writer.WriteLine(AddTab(3) + @"<type>" + GetMwFbName(Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ))) + @"</type>");

            writer.WriteLine(AddTab(3) + @"<start_point>");
            // The start-point shift is three times the path spacing, capped at 0.8. For example, a
            // spacing of 0.1 gives 0.3, while 0.3 gives 0.9, which is clamped to 0.8.
            num = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) * 3.0f;
            if (num > 0.8)
            {
                num = 0.8f;
            }
            writer.WriteLine(AddTab(4) + @"<shift_value>" + SetDecPunkt(num) + @"</shift_value>");
            writer.WriteLine(AddTab(3) + @"</start_point>");

            writer.WriteLine(AddTab(3) + @"<containment>");
            writer.WriteLine(AddTab(4) + @"<name>B01</name>");
            // The B01 containment offset is half the tool diameter plus the contour offset, the
            // 2D-curve offset and a fixed 0.1. For example, a diameter of 1.0 with 0.05 and 0.2
            // gives 0.5 + 0.05 + 0.2 + 0.1 = 0.85.
            containmentOffset = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2f + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)) + 0.1f;
            writer.WriteLine(AddTab(4) + @"<offset>" + SetDecPunkt(containmentOffset) + @"</offset>");
            writer.WriteLine(AddTab(4) + @"<hole>false</hole>");
            writer.WriteLine(AddTab(3) + @"</containment>");

            // The hole containment C applies only to materials without the grinding strategy.
            // X_Angle and the material flip flag must differ: angle 1 with flip 0, or angle 0 with
            // flip 1.
            if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)) == false)
            {
                if (((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1) && (Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 0)) ||
                    ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0) && (Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 1)))
                {
                    // One of two fit conditions must hold. The first is X_M_Fitting 0 with fits
                    // present. The second is X_M_ModelFitting 0 with model fits present and
                    // X_Angle 0, which together with the outer test means flip side 1.
                    if ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 0 && 
                         W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null &&
                         (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)) ||
                        (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_ModelFitting)) == 0 &&
                         W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits) != null && 
                         (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits)) > 0) &&
                         (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)))
                    {
                        writer.WriteLine(AddTab(3) + @"<containment>");
                        writer.WriteLine(AddTab(4) + @"<name>C</name>");
                        writer.WriteLine(AddTab(4) + @"<hole>true</hole>");
                        writer.WriteLine(AddTab(3) + @"</containment>");
                    }
                }
            }

            // An empty end angle still writes the angles block, and the short-circuit keeps
            // Convert.ToSingle from parsing the empty string. A numeric end angle is written only
            // when it is greater than zero, and the start is always 0.
            if ((fB.GetParameter(ParameterAddresses.HK.FbMW.X_AngleEnd)).ToString()=="" || 
                Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_AngleEnd)) > 0.0)
            {
                writer.WriteLine(AddTab(3) + @"<angles>");
                writer.WriteLine(AddTab(4) + @"<start>" + SetDecPunkt(0) + @"</start>");
                writer.WriteLine(AddTab(4) + @"<end>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_AngleEnd)) + @"</end>");
                writer.WriteLine(AddTab(4) + @"<range>inside</range>");
                writer.WriteLine(AddTab(4) + @"<trim>false</trim>");
                writer.WriteLine(AddTab(3) + @"</angles>");
            }

            // The material may adjust the path spacing through the ref argument. The adjusted
            // value is then used both as stepover and as depth step.
            pathSpacing = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing));
            Material.CheckPathSpacingFinishing(Nesting.GetMaterialID(-1, true), ref pathSpacing, 0, ref W, ref fB);
            writer.WriteLine(AddTab(3) + @"<stepover>" + SetDecPunkt(pathSpacing) + @"</stepover>");
            writer.WriteLine(AddTab(3) + @"<depth_step>" + SetDecPunkt(pathSpacing) + @"</depth_step>");
            // Indication type 7 always uses cut order 2. All other types take the cycle's own
            // X_CutOrder.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 7)
            {
                writer.WriteLine(AddTab(3) + @"<cut_order>" + GetCutOrderText(2) + @"</cut_order>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + @"<cut_order>" + GetCutOrderText(Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CutOrder))) + @"</cut_order>");
            }
            writer.WriteLine(AddTab(3) + @"<cut_method>one_way</cut_method>");

            // A general mill-direction value of exactly 0 selects climb milling; any other value
            // gives conventional.
            if (FP.GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW.Milldirection) == 0f)
            {
                writer.WriteLine(AddTab(3) + @"<one_way_dir>climb</one_way_dir>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + @"<one_way_dir>conventional</one_way_dir>");
            }

            //NBA/Snap Beschreibung erweiterung:
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 2 &&
                Material.MaterialIsProsthesesNBA(Nesting.GetMaterialID(-1, true)) == 1 && 
                (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) < 2.2))
            {
                writer.WriteLine(AddTab(3) + "<heights start=\"" + SetDecPunkt(Nesting.GetHeight() / 2) + "\" end=\"" + SetDecPunkt(-1) + "\"/>");
            }
            writer.WriteLine(AddTab(2) + @"</pattern>");

            writer.WriteLine(AddTab(2) + @"<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + @"<link>");
            writer.WriteLine(AddTab(3) + @"<distances>");
            writer.WriteLine(AddTab(4) + @"<clearance_area>");
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0, fB));
            writer.WriteLine(AddTab(5) + @"<direction name=""I""" + reverse + @"/>");
            writer.WriteLine(AddTab(4) + @"</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            // The link distances and all lead-in sizes below are fixed values. Small gaps follow
            // the surfaces, and larger ones retract to the clearance area with a vertical
            // tangent-arc lead-in.
            writer.WriteLine(AddTab(4) + @"<rapid>0.5</rapid>");
            writer.WriteLine(AddTab(4) + @"<feed>0.5</feed>");
            writer.WriteLine(AddTab(4) + @"<air>1</air>");
            writer.WriteLine(AddTab(3) + @"</distances>");
            writer.WriteLine(AddTab(3) + @"<first_entry>");
            writer.WriteLine(AddTab(4) + @"<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + @"<lead_in>");
            writer.WriteLine(AddTab(5) + @"<type>vertical_tang_arc</type>");
            writer.WriteLine(AddTab(5) + @"<length>1</length>");
            writer.WriteLine(AddTab(5) + @"<width>1</width>");
            writer.WriteLine(AddTab(4) + @"</lead_in>");
            writer.WriteLine(AddTab(3) + @"</first_entry>");
            writer.WriteLine(AddTab(3) + @"<last_exit>");
            writer.WriteLine(AddTab(4) + @"<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + @"</last_exit>");
            writer.WriteLine(AddTab(3) + @"<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + @"<small>");
            writer.WriteLine(AddTab(5) + @"<type>follow_surfaces</type>");
            writer.WriteLine(AddTab(4) + @"</small>");
            writer.WriteLine(AddTab(4) + @"<large>");
            writer.WriteLine(AddTab(5) + @"<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + @"<lead_in>");
            writer.WriteLine(AddTab(5) + @"<type>vertical_tang_arc</type>");
            writer.WriteLine(AddTab(5) + @"<length>1</length>");
            writer.WriteLine(AddTab(5) + @"<width>1</width>");
            writer.WriteLine(AddTab(4) + @"</lead_in>");
            writer.WriteLine(AddTab(4) + @"</large>");
            writer.WriteLine(AddTab(4) + @"<size>1</size>");
            writer.WriteLine(AddTab(3) + @"</gaps_along_cut>");
            writer.WriteLine(AddTab(3) + @"<links_between_slice>");
            writer.WriteLine(AddTab(4) + @"<small>");
            writer.WriteLine(AddTab(5) + @"<type>spline</type>");
            writer.WriteLine(AddTab(4) + @"</small>");
            writer.WriteLine(AddTab(4) + @"<large>");
            writer.WriteLine(AddTab(5) + @"<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + @"<lead_in>");
            writer.WriteLine(AddTab(5) + @"<type>vertical_tang_arc</type>");
            writer.WriteLine(AddTab(5) + @"<length>1</length>");
            writer.WriteLine(AddTab(5) + @"<width>1</width>");
            writer.WriteLine(AddTab(4) + @"</lead_in>");
            writer.WriteLine(AddTab(4) + @"</large>");
            writer.WriteLine(AddTab(4) + @"<size>1</size>");
            writer.WriteLine(AddTab(3) + @"</links_between_slice>");
            writer.WriteLine(AddTab(3) + @"<links_between_pass>");
            writer.WriteLine(AddTab(4) + @"<small>");
            writer.WriteLine(AddTab(5) + @"<type>spline</type>");
            writer.WriteLine(AddTab(4) + @"</small>");
            writer.WriteLine(AddTab(4) + @"<large>");
            writer.WriteLine(AddTab(5) + @"<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + @"</large>");
            // Links between passes use a size of 1.5 instead of the 1 used for cut gaps and slice
            // links.
            writer.WriteLine(AddTab(4) + @"<size>1.5</size>");
            writer.WriteLine(AddTab(3) + @"</links_between_pass>");
            writer.WriteLine(AddTab(2) + @"</link>");
            //..............................................................................
            writer.WriteLine(AddTab(2) + @"<tool_axis>");
            writer.WriteLine(AddTab(3) + @"-");
            writer.WriteLine(AddTab(3) + @"<out_type>5axis</out_type>");
            // The tool axis uses a fixed tilt of 0 about a line along axis I, reversed in the same
            // way as the directions.
            writer.WriteLine(AddTab(3) + @"<tilt_strategy>fixed_angle</tilt_strategy>");
            writer.WriteLine(AddTab(3) + @"<tilt_angle>0</tilt_angle>");

            writer.WriteLine(AddTab(3) + @"<tilt_axis_type>line</tilt_axis_type>");
            writer.WriteLine(AddTab(3) + @"<tilt_axis name=""I""" + reverse + @"/>"); //reverse="true" nur bei Rücken- bzw Profil-Bearbeitung
            writer.WriteLine(AddTab(3) + @"<tilt_axis_type>line</tilt_axis_type>");
            
            // Angle limits are written only for engine types 1 and 3. In them, YZ is bounded to
            // 262 to 278, which is 270 ± 8, while XY spans the full 0 to 360.
            if (EngineSets.GetEngineTyp(0) == 1 || EngineSets.GetEngineTyp(0) == 3)
            {
                //Einschränkung der Arbeitsbereiche für Gantry-System
                writer.WriteLine(AddTab(3) + @"<limits>");
                writer.WriteLine(AddTab(4) + @"<xz_b1>270</xz_b1>");
                writer.WriteLine(AddTab(4) + @"<xz_b2>270</xz_b2>");
                writer.WriteLine(AddTab(4) + @"<yz_a1>262</yz_a1>");
                writer.WriteLine(AddTab(4) + @"<yz_a2>278</yz_a2>");
                writer.WriteLine(AddTab(4) + @"<xy_c1>0</xy_c1>");
                writer.WriteLine(AddTab(4) + @"<xy_c2>360</xy_c2>");
                writer.WriteLine(AddTab(3) + @"</limits>");
            }

            // The axis may change by at most 0.5 per step.
            writer.WriteLine(AddTab(3) + @"<max_angle_step>0.5</max_angle_step>");
            writer.WriteLine(AddTab(2) + @"</tool_axis>");

            // SetSpindle writes its element inside the cycle, so it has to come before the closing
            // cycle tag that ends this block.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + @"</cycle>");
        }
    }
}
