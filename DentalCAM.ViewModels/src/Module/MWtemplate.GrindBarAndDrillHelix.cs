/*
 * Writes two kinds of machining cycle as XML lines to a StreamWriter: a u-shaped grinding pass
 * along the grind bar and a helical drilling finish cycle at the "BD1" drill position. Both
 * methods emit their blocks in the same order: rates, tool definition, gouge check, offsets and
 * machined surfaces, pattern, link distances, tool axis and spindle. They read settings from the
 * FB block parameters, the Tool and the Work. An X_Angle of 1 selects the opposite machining side.
 * It adds reverse="true" to every direction tag and flips the sign of the side-dependent moves and
 * offsets.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using System;
using System.IO;
using System.Resources;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        #region Drillhelix and Grindbar

        /// <summary>
        /// Stellt die Schleifschienenbearbeitung zusammen.
        /// </summary>
        private static void Create_GrindBar(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
        {
            float LaenzeGS = 0F,
                ToolWidth, F_Length, TiefeGB = 0;
            // Reverse is appended to the machining_direction, tool_direction and clearance
            // direction tags, so all three flip together when the side changes.
            string Reverse;                                                                 // reverse yes/no
            // UKante, VSZ, OKante and Seite are filled by W.GetGrindBarNode further down; OKante
            // is then passed by ref again to Material.GetGrindBarGeo.
            float UKante = 0, OKante = 0, VSZ = 0, Side;
            byte Seite = 0;

            // X_Angle 1 means machining from the other side; any other value leaves Reverse empty,
            // so the direction tags carry no reverse attribute.
            if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1)                 // Von welcher Seite wird gefräst
                Reverse = " reverse=\"true\"";
            else
                Reverse = "";

            // MultiSteps
            if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_M_Fitting)) == 1 &&
                System.Convert.ToInt32(fB.GetParameter(FbMW.X_M_RemainingSurface)) == 0)
                writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(FbMW.X_Number) + "\">");

            // The opening cycle tag above is written only when X_M_Fitting is 1 and
            // X_M_RemainingSurface is 0; the blocks from here on are written in either case.
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");

            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all use the same X_VS value after FP.CheckHSCParameter,
            // passed through Math.Round, which rounds halves to the even neighbour, so 1250.5 is
            // written as 1250.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB)).ToString() + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB)).ToString() + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB)).ToString() + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");

            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");

            float ToolValue = 0F;
            // DefineTool writes the tool block; ToolValue starts at 0 and is passed by ref but not
            // read again in this method.
            DefineTool(writer, ref Tool, ref fB, ref ToolValue, 0F);

            // Coping is always gouge checked, pins further down too; the SinSteg surface is added
            // only when Nest_SB_On is 1.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            if (System.Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            // If MinCClampPointX parses as a float, the closed blank collision surface is checked.
            // A null parameter yields a null string through ?., TryParse then returns false, and
            // the open variant is written instead.
            if (float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out float _))
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
            else
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
            // The extra blank_collcheckSB surface needs both Nest_SB_On equal to 1 and Nest_SB_Typ
            // equal to 3.
            if (System.Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1 && System.Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_Typ)) == 3)
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
            // AddSV writes its own lines into the gouge_check block, between the checked surfaces
            // and the strategy.
            AddSV(writer);
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
            // SetDecPunkt formats the numeric values for the XML; GetCutTolerance is called with 0
            // in both cycles.
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // The offset is the block's contour offset plus the general contour offset of the
            // material from Nesting.GetMaterialID(-1, true), e.g. 0.02 + 0.01 is written as 0.03;
            // the drill helix below writes only the block offset.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + "</offset>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>pins</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            // The PDL surface is machined only from the reversed side.
            if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1)             // Y4 - +
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>PDL</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            // pinGwing is shifted by the edge overlap, negated on side 0: an overlap of 0.1 gives
            // move -0.1 for X_Angle 0 and 0.1 otherwise.
            if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)             // Y4 + -
            {
                writer.WriteLine(AddTab(3) + "<name>pinGwing</name>");
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(FbMW.X_EdgeOverlap)) * -1F) + "</move>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<name>pinGwing</name>");
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(FbMW.X_EdgeOverlap)) + "</move>");
            }
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + Reverse + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + Reverse + "/>");

            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            // The pattern type name comes from GetMwFbName for X_Typ converted to a short.
            writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(System.Convert.ToInt16(fB.GetParameter(FbMW.X_Typ))) + "</type>");
            writer.WriteLine(AddTab(3) + "<curves_type>u_shape</curves_type>");
            writer.WriteLine(AddTab(3) + "<use_adaptive>true</use_adaptive>");

            // These three calls must run before Side and ToolWidth are computed. GetGrindBarNode
            // supplies UKante and VSZ. GetWorkBoundary with index 4 supplies F_Length.
            // GetGrindBarGeo supplies TiefeGB.
            W.GetGrindBarNode(ref UKante, ref VSZ, ref OKante, ref Seite);
            F_Length = MW_DataGen.GetWorkBoundary(ref W, 4);
            Material.GetGrindBarGeo(ref TiefeGB, ref OKante, ref W);

            // LaenzeGS is still 0 here, so Side is F_Length minus UKante plus 0.2; e.g. F_Length
            // 20 and UKante 5 give an x length of 15.2. The sum is computed in double and then
            // cast to float.
            Side = (float)(F_Length - UKante + LaenzeGS + 0.2);

            // E.g. a grind bar depth of 1.0 and a 2.0 mm cutter give a u-shape width of 3.15.
            ToolWidth = TiefeGB + System.Convert.ToSingle(Tool.GetParameter(T.D)) + 0.15F;     // Tiefe + Fräserdurchmesser + 0,15 Sicherheitsabstand
            // Start x lies half a cutter diameter plus 0.2 inside F_Length, e.g. 20 - 1 - 0.2 =
            // 18.8; start y is VSZ plus half the width, e.g. VSZ 0 and width 3.15 give 1.575.
            writer.WriteLine(AddTab(3) + "<u_shape_start_point x=\"" + SetDecPunkt(F_Length - System.Convert.ToSingle(Tool.GetParameter(T.D)) / 2 - 0.2F) + "\" y=\"" + SetDecPunkt(VSZ + ToolWidth / 2) + "\" z=\"0\"/>");
            writer.WriteLine(AddTab(3) + "<u_shape_x_length>" + SetDecPunkt(Side) + "</u_shape_x_length>");
            writer.WriteLine(AddTab(3) + "<u_shape_y_length>" + SetDecPunkt(ToolWidth) + "</u_shape_y_length>");
            writer.WriteLine(AddTab(3) + "<u_shape_first_pass_along>X</u_shape_first_pass_along>");
            writer.WriteLine(AddTab(3) + "<u_shape_first_pass_along_x>+</u_shape_first_pass_along_x>");
            // The first pass runs in +X in every case; its Y direction follows the machining side,
            // minus for X_Angle 0 and plus otherwise.
            if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
                writer.WriteLine(AddTab(3) + "<u_shape_first_pass_along_y>-</u_shape_first_pass_along_y>");
            else
                writer.WriteLine(AddTab(3) + "<u_shape_first_pass_along_y>+</u_shape_first_pass_along_y>");
            // Stepover comes from the block's path spacing, while depth step and fishtail size are
            // fixed values.
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(FbMW.X_PathSpacing)) + "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>0.05</depth_step>");
            writer.WriteLine(AddTab(3) + "<multi_passes_on_full_width_cut_flag>false</multi_passes_on_full_width_cut_flag>");
            writer.WriteLine(AddTab(3) + "<fishtail_size>0.01</fishtail_size>");
            writer.WriteLine(AddTab(3) + "</pattern>");

            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // DefaultClearence with Typ, 0 and null supplies the clearance height line; the
            // direction inside it uses the same Reverse as the cycle.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0F, null));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + Reverse + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            // KeepOrientation writes the orientation line for this cycle type.
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>60</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.5</feed>");
            writer.WriteLine(AddTab(4) + "<air>0.5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</first_entry>");
            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");
            writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + "<small>");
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
            // SetSpindle adds the spindle settings as the last block before the cycle closes.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }

        /// <summary>
        /// Ausschlaggebend für die Drillhelixoperation
        /// </summary>
        private static void Create_Drillhelix(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W, ref float RZE)
        {
            // DrillP starts as the default point and is filled by MW_Curves.GetDrillPos for "BD1"
            // before the target point is written.
            P3D DrillP = default(P3D);
            string Reverse;

            if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1)                 // Von welcher Seite wird gefräst
                Reverse = " reverse=\"true\"";
            else
                Reverse = "";


            // Unlike the grind bar, this cycle always writes its opening tag and marks it as a
            // finish cycle.
            writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(FbMW.X_Number) + "\" type=\"finish\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB)).ToString() + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB)).ToString() + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB)).ToString() + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");

            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");

            float ToolValue = 0F;
            DefineTool(writer, ref Tool, ref fB, ref ToolValue, 0F);

            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            // Only coping and, with Nest_SB_On set to 1, SinSteg are checked here; pins and blank
            // collision surfaces are not part of this gouge check.
            if (System.Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
            AddSV(writer);
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            // Shaft and arbor clearances are set explicitly, 0 for the shaft and 0.1 for the
            // arbor.
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.1</clearance_arbor>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");

            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // Here the offset is the block's contour offset alone, without the material's general
            // contour offset.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(fB.GetParameter(FbMW.X_ContourOffset)) + "</offset>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            // With indication type 3 the UBG surface is machined as well, shifted 0.5 towards the
            // machining side: -0.5 for X_Angle 0 and +0.5 otherwise.
            if (System.Convert.ToInt32(W.GetParameter(WorkConstants.Imp_IndicationType)) == 3)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                if (System.Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)                // Y4 + -
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-0.5F) + "</move>");
                else
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(0.5F) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");

            }
            
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + Reverse + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + Reverse + "/>");

            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(System.Convert.ToInt16(fB.GetParameter(FbMW.X_Typ))) + "</type>");
            // The helix pitch is taken from X_Deliver, and the radius is half of X_PathSpacing,
            // e.g. a spacing of 0.6 gives a radius of 0.3.
            writer.WriteLine(AddTab(3) + "<helix_pitch>" + SetDecPunkt(fB.GetParameter(FbMW.X_Deliver)) + "</helix_pitch>");                                                            // Schrittweite
            writer.WriteLine(AddTab(3) + "<helix_radius>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(FbMW.X_PathSpacing)) / 2) + "</helix_radius>");                               // Kreisbahnradius

            // The tilt from X_5axRelease is used only if the engine allows simultaneous machining,
            // otherwise 0. The same check chooses a 5-axis or 3-axis tool axis below, so the helix
            // tilt and the fixed tool tilt always agree.
            if (EngineSets.EngineAllowsSimultaneous())
                writer.WriteLine(AddTab(3) + "<helix_tilt_angle>" + SetDecPunkt(fB.GetParameter(FbMW.X_5axRelease)) + "</helix_tilt_angle>");                                               // Drehung
            else
                writer.WriteLine(AddTab(3) + "<helix_tilt_angle>" + SetDecPunkt(0) + "</helix_tilt_angle>");

            // The drill position "BD1" supplies the x and y of the helix target; z is computed
            // below.
            MW_Curves.GetDrillPos("BD1", ref DrillP);
            
            float TopPos;
            // TopPos is half the work height plus 0.3, shifted by the nesting Z translation, which
            // is added on side 0 and subtracted otherwise. E.g. height 10 and translation 1 give
            // 6.3 or 4.3.
            if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                TopPos = W.CalcZheight() / 2 + 0.3F + System.Convert.ToSingle(W.GetParameter(WorkConstants.Nest_TranslationZ));
            else
                TopPos = W.CalcZheight() / 2 + 0.3F - System.Convert.ToSingle(W.GetParameter(WorkConstants.Nest_TranslationZ));
            writer.WriteLine(AddTab(3) + "<target_point  z=\"" + SetDecPunkt(TopPos) + "\" y=\"" + SetDecPunkt(DrillP.Y) + "\" x=\"" + SetDecPunkt(DrillP.X) + "\"/>");
            // Cutters over 1.5 mm go from TopPos down to its mirror, e.g. 6.3 to -6.3; smaller
            // ones stop at -0.5.
            if (System.Convert.ToSingle(Tool.GetParameter(T.D)) > 1.5)
                writer.WriteLine(AddTab(3) + "<heights end=\"" + SetDecPunkt(-1F * TopPos) + "\" start=\"" + SetDecPunkt(TopPos) + "\"/>");
            else
                writer.WriteLine(AddTab(3) + "<heights end=\"" + SetDecPunkt(-0.5F) + "\" start=\"" + SetDecPunkt(TopPos) + "\"/>");
            writer.WriteLine(AddTab(2) + "</pattern>");

            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");

            // With the 4-axis parameter set, the clearance height is written as an expression
            // relative to the blank collision surface. Otherwise the caller's RZE value is used,
            // which this method only reads.
            if (EngineSets.GetParaAx4Ax())
                writer.WriteLine(AddTab(5) + "<height>blank_collcheck_max_mach+4</height>");
            else
                writer.WriteLine(AddTab(5) + "<height>" + SetDecPunkt(RZE) + "</height>");
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + Reverse + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>60</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.5</feed>");
            writer.WriteLine(AddTab(4) + "<air>0.5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            writer.WriteLine(AddTab(2) + "</link>");
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            // Without simultaneous machining the tool axis is plain 3-axis. Otherwise it is 5-axis
            // with a fixed tilt of X_5axRelease about axis TA.
            if (!EngineSets.EngineAllowsSimultaneous())
                writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            else
            {
                writer.WriteLine(AddTab(3) + "<out_type>5axis</out_type>");
                writer.WriteLine(AddTab(3) + "<tilt_strategy>fixed_angle</tilt_strategy>");
                writer.WriteLine(AddTab(3) + "<tilt_angle>" + SetDecPunkt(fB.GetParameter(FbMW.X_5axRelease)) + "</tilt_angle>");
                writer.WriteLine(AddTab(3) + "<tilt_axis name=\"TA\"/>");
                writer.WriteLine(AddTab(3) + "<tilt_axis_type>line</tilt_axis_type>");
            }
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // As in the grind bar cycle, the spindle settings come last, followed by the closing
            // cycle tag.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
        #endregion
    }
}
