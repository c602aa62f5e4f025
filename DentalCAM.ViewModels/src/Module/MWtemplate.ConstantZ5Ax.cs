/*
 * Writes one `<cycle>` element of a machining-template XML through the caller's StreamWriter. The
 * element describes a constant-Z (zlevel) finishing pass with 3+2-axis undercut handling,
 * including its gouge checks, machining surfaces, link moves and spindle settings. Values come
 * from the cycle parameters in fB, the work constants in W, the global settings table, the current
 * nesting material and the OEM setting. Small helpers add material-specific check or machining
 * surfaces at the point where the caller writes them. Each helper writes only its own lines, so
 * the order in which they are called is the element order in the output.
 */
using DentalCAM.Localization;
using DentalCAM.Utils;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Printing;
using System.IO;
using System.Security.AccessControl;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        #region Constant-Z 5Ax_32

        /// <summary>
        /// Builds the cycle from nesting levels 1 to 5 given by AddTab, opening and closing
        /// `&lt;cycle&gt;` itself. Typ only selects the clearance and orientation fragments
        /// returned by DefaultClearence and KeepOrientation. Tool is handed to DefineTool, and W
        /// supplies the work-level counts that decide which optional surfaces appear.
        /// </summary>
        private static void Create_ConstantZ5Ax_32(StreamWriter writer, ref FB fB, ref Tool Tool, Int16 Typ, ref Work W)
        {
            String strMWReverse;
            float max5AxisAngle;
            // The global 5-axis limit setting decides two things later: the `<offset>` value and
            // whether depth step and stepover are halved. The offset is built from the contour
            // offset only when the setting is 0, and halving happens only when it is 1. Any other
            // value gives offset 0 and unhalved steps.
            Byte USE_5axLimitparameter = Convert.ToByte(GlobalV.S[(int)ParameterAddresses.HK.Set.Ax5SimLimit].GetVal());
            // When engine 0 does not allow the limit, the setting is forced to 0. The offset then
            // comes from the contour-offset branch and the steps are not halved.
            if (!EngineSets.EngineAllows5AxLimit(0)) USE_5axLimitparameter = (Byte)0; //Offset Quad für Engine 1 und 2 deaktiviert
            // X_Angle equal to 1 adds the reverse attribute to both the machining_direction and
            // tool_direction elements written near the end.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1) strMWReverse = " reverse=\"true\""; else strMWReverse = "";
            // The tilt limit is the smallest of the engine maximum, 25 and X_5axRelease. For
            // example, engine 30 and release 15 give 25 and then 15, while engine 20 and release
            // 40 give 20.
            max5AxisAngle = EngineSets.MaxAngle();
            if (max5AxisAngle > 25f) max5AxisAngle = 25f;
            float a5limit = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_5axRelease));
            if (a5limit < max5AxisAngle) max5AxisAngle = a5limit;
            // The cycle name attribute is the raw X_Number parameter text.
            writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number) + "\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all use the same X_VS value after CheckHSCParameter. It is
            // rounded to a whole number with Math.Round's default to-even rule, so 2.5 becomes 2.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            float DummyCP = 0;
            // DefineTool writes the tool description between the feed settings and the first gouge
            // check. Its position here fixes where the tool description appears in the cycle.
            DefineTool(writer, ref Tool, ref fB, ref DummyCP);
            //Gouge Check 1
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
            // Material IDs 23 and 338 to 341 add WBP and PCC as check surfaces.
            // AddSonderMachining_Proficad uses the same ID test to add WBP as a machining surface.
            if (Nesting.GetMaterialID(-1, true) == 23 || (Nesting.GetMaterialID(-1, true) >= 338 && Nesting.GetMaterialID(-1, true) <= 341)) //Provical
            {
                writer.WriteLine(AddTab(3) + "<check_surf>WBP</check_surf>");
                writer.WriteLine(AddTab(3) + "<check_surf>PCC</check_surf>");
            }
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            // The infinite-tool flag is written here only for cycles named S20_5Ax_0 or
            // S20_5Ax_180. Further down, the same block writes it for every cycle.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "S20_5Ax_0" || fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "S20_5Ax_180")
                writer.WriteLine(AddTab(3) + "<extend_tool_to_infinity>true</extend_tool_to_infinity>");
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            // An IOP material on a protection disk with exactly one job adds STL_IOB1 as a check
            // surface. The same two conditions further down also add it as a machining surface.
            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1)
            {
                if (Mill.mGS.ProtDiskJobCount == 1) //IOP ist eine Einteilige ProtDisk
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>STL_IOB1</check_surf>");
                }
            }
            // Only when the nesting work constant Nest_SB_On is 1 is SinSteg added to the first
            // check.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
            }
            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
            // All three gouge checks use the tolerance overload with second argument 1. The
            // cycle's own cut_tolerance further down uses the overload without it.
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(3) + "<extend_tool_to_infinity>true</extend_tool_to_infinity>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            //Gouge Check 2
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");
            // blank_collcheckSB is added only when Nest_SB_On is 1 and Nest_SB_Typ is exactly 3.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1 && Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
            float MinCClampPointX;
            // The parsed number itself is not used; only whether parsing succeeds matters. A null
            // constant gives a null string through `?.`, TryParse returns false, and the open
            // blank_collcheck variant is written. Numeric text selects the closed variant.
            bool success = float.TryParse(W.GetParameter(ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out MinCClampPointX);
            if (success == true)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
            }
            else
            {      
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");            
            }
            writer.WriteLine(AddTab(3) + "<thickness>0.3</thickness>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            //Gouge Check 3
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            // The third check keeps 1.5 clearance against the surfaces added by AddSV and the
            // Caldefen surfaces. The blank check above keeps 0.3.
            AddSV(writer);
            // AddSonderMachining_Caldefen writes nothing for non-Caldefen materials.
            AddSonderMachining_Caldefen(writer, ref fB); //Unterscheidung ist in der Prozedur enthalten
            writer.WriteLine(AddTab(3) + "<thickness>1.5</thickness>");
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            // The cycle-level cut tolerance calls GetCutTolerance without the second argument that
            // the gouge checks pass.
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB)) + "</cut_tolerance>");
            // With the limit setting 0, the offset is the cycle's contour offset plus the
            // material's general contour offset; for example, 0.05 and 0.02 give 0.07. Every other
            // setting writes 0.
            if (USE_5axLimitparameter == (Byte)0) //Offset Quad deaktiviert
                writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + "</offset>");
            else
                writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(0) + "</offset>");

            // coping is always the first machining surface. The optional surfaces that follow
            // depend on material and work counts.
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1)
            {
                if (Mill.mGS.ProtDiskJobCount == 1) //IOP ist eine Einteilige ProtDisk
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>STL_IOB1</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }

            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>drops</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            // When the work has drillings, BD1 is shifted by -0.2 and BD0 by +0.2.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                writer.WriteLine(AddTab(3) + "<move>-0.2</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                writer.WriteLine(AddTab(3) + "<move>0.2</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            // A null fit count adds no PDL surface. An empty string adds it without conversion
            // because `||` short-circuits. Other text must be an integer and adds PDL only when
            // above 0.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>PDL</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }

            // Model fits follow the same null, empty and positive rule as the fit count above, and
            // add both MP0 and MP1.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits)) > 0)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>MP0</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>MP1</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }
            // Both directions use the fixed name "I" and share the reverse attribute computed at
            // the start.
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + strMWReverse + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + strMWReverse + "/>");
            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<cusps_detection>false</cusps_detection>");
            writer.WriteLine(AddTab(2) + "<pattern>");
            writer.WriteLine(AddTab(3) + "<type>zlevel</type>");
            // The containment C (offset 0.5, hole true) is written only when fits are present by
            // the rule above and X_Angle is 1.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits) != null)
            {
                if (W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString() == "" || Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)
                {
                    if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                        writer.WriteLine(AddTab(4) + "<name>C</name>");
                        writer.WriteLine(AddTab(4) + "<offset>0.5</offset>");
                        writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                        writer.WriteLine(AddTab(3) + "</containment>");
                    }
                }
            }
            writer.WriteLine(AddTab(3) + "<undercuts>");
            writer.WriteLine(AddTab(4) + "<status>true</status>");
            writer.WriteLine(AddTab(4) + "<type>3plus2_axis</type>");
            // The tilt angle here is the clamped minimum computed at the start.
            writer.WriteLine(AddTab(4) + "<max_tilt_angle>" + SetDecPunkt(max5AxisAngle) + "</max_tilt_angle>");
            // A positive contour offset raises the minimum undercut depth to 0.15. Zero or a
            // negative offset gives 0.05.
            if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) > 0)
                writer.WriteLine(AddTab(3) + "<min_undercut_depth>0.15</min_undercut_depth>");
            else
                writer.WriteLine(AddTab(3) + "<min_undercut_depth>0.05</min_undercut_depth>");
            writer.WriteLine(AddTab(3) + "</undercuts>");
            // With the limit setting 1, depth step and stepover are halved and rounded to one
            // decimal. For example, X_Deliver 1 becomes 0.5 and X_PathSpacing 0.4 becomes 0.2.
            if (USE_5axLimitparameter == (Byte)1) //Firesting Zeitvergleich mit Offsetquery deaktiviert
            {
                writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(Math.Round((Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) / 2f), 1)) + "</depth_step>");
                writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(Math.Round((Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) / 2f), 1)) + "</stepover>");
            }
            else
            {
                // Without halving, the raw parameter values are formatted by SetDecPunkt
                // unchanged.
                writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Deliver)) + "</depth_step>");
                writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing)) + "</stepover>");
            }
            // Only OEM ID 29 turns on adaptive depth steps; every other OEM writes false.
            if (OEM.Instance.OEMID() == 29)
                writer.WriteLine(AddTab(3) + "<adaptive_depth_step>true</adaptive_depth_step>"); //Für Firesting
            else
                writer.WriteLine(AddTab(3) + "<adaptive_depth_step>false</adaptive_depth_step>");
            // Slices are cut from the top in zigzag order, region by region.
            writer.WriteLine(AddTab(3) + "<cut_order>from_top</cut_order>");
            writer.WriteLine(AddTab(3) + "<cut_method>zigzag</cut_method>");
            writer.WriteLine(AddTab(3) + "<machine_by>regions</machine_by>");
            writer.WriteLine(AddTab(2) + "</pattern>");
            // The link section starts with ready-made lines from DefaultClearence(Typ) and
            // KeepOrientation(Typ), followed by fixed rapid, feed and air distances of 20, 5 and
            // 5.
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ));
            writer.WriteLine(AddTab(5) + "<direction type=\"machining_direction\"/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>20</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>5</feed>");
            writer.WriteLine(AddTab(4) + "<air>5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            // The first entry comes from the clearance area with a vertical tangential arc lead-in
            // of length and width 1. The last exit returns to the clearance area.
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
            // Each link group pairs a small and a large connection type with a size value: 3 for
            // gaps along a cut, 2 between slices and 0.1 between passes.
            writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>follow_surfaces</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>3</size>");
            writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
            writer.WriteLine(AddTab(3) + "<links_between_slice>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>2</size>");
            writer.WriteLine(AddTab(3) + "</links_between_slice>");
            writer.WriteLine(AddTab(3) + "<links_between_pass>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>0.1</size>");
            writer.WriteLine(AddTab(3) + "</links_between_pass>");
            writer.WriteLine(AddTab(2) + "</link>");
            // The tool axis output is fixed to 3axis, even though undercuts are machined with
            // 3plus2_axis tilting.
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // SetSpindle writes the spindle settings as the last child, so they must come before
            // the closing cycle tag.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
        #endregion Constant-Z 5Ax_32

        /// <summary>
        /// Adds IVCS0 for block type 0 and IVCS1 for every other type, but only on Caldefen disks.
        /// </summary>
        private static void AddSonderMachining_Caldefen(System.IO.StreamWriter writer, ref FB fB)
        {
            if (Caldefen.IsCaldefenDisk(Nesting.GetMaterialID(-1, true)) == 0) return;
            // The surface is written at level 3, so this helper must be called while a gouge_check
            // element is open. X_Typ 0 selects IVCS0, and any other value selects IVCS1.
            if ((Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ))) == 0)
                writer.WriteLine(AddTab(3) + "<check_surf>IVCS0</check_surf>");
            else writer.WriteLine(AddTab(3) + "<check_surf>IVCS1</check_surf>");
        }
        // The same special machining under its other name (called at the same place, after coping).
        private static void AddSonderMachining_Brilalor(System.IO.StreamWriter writer, ref FB fB, Byte ExitMissContainment = 0)
        {
            AddSonderMachining_Proficad(writer, ref fB, ExitMissContainment);
        }

        /// <summary>
        /// For the material IDs 23 and 338 to 341 only, this writes WBP as a machining surface
        /// raised by the material's Z limitation. Unless ExitMissContainment is 1, it then lists
        /// the SV surfaces of the current blank. Its lines are written at levels 2 and 3, so it
        /// belongs directly inside a cycle.
        /// </summary>
        public static void AddSonderMachining_Proficad(System.IO.StreamWriter writer, ref FB fB, Byte ExitMissContainment = 0)
        {
            // SVA stays null until GetSVList fills it through the ref parameter.
            String[] SVA = null;
            // Any material outside these IDs returns before anything is written.
            if (Nesting.GetMaterialID(-1, true) == 23 || (Nesting.GetMaterialID(-1, true) >= 338 && Nesting.GetMaterialID(-1, true) <= 341))
            {
                //Provical
            }
            else return;
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>WBP</name>");
            // The shift is the Z limitation plus 10 for the R30_PC_0 cycle, and plus 0.2
            // otherwise. A limitation of 1.5 gives 11.5 or 1.7.
            float ProfiCADZLimitation = Material.GetZLimitationsProfiCAD();
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R30_PC_0")
                ProfiCADZLimitation = ProfiCADZLimitation + 10f;
            else
                ProfiCADZLimitation = (float)(ProfiCADZLimitation + 0.2);
            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(ProfiCADZLimitation) + "</move>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            // Any value other than 1 goes on to write the SV surfaces.
            if (ExitMissContainment == 1) return; //SV wurde schon zu Beginn des Zyklus geschrieben
            // The loop starts at index 1, so element 0 gets no surface and names run from SV1 to
            // SV(length-1). A list of length 4 gives SV1, SV2 and SV3; length 1 gives none.
            MW_DataGen.GetSVList(ref SVA, 0, Nesting.GetBlank());
            for (Int16 SVi = 1; SVi < SVA.GetLength(0); SVi++)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>SV" + SVi.ToString() + "</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
        }        
    }
}
