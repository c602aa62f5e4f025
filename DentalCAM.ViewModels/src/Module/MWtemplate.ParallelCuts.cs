/*
 * Writes machining cycles as indented XML-like text into an MW macro file through a
 * caller-supplied StreamWriter. Each cycle builder reads values from the FB operation, the Tool,
 * the Work order, Nesting and Material. It then emits a fixed sequence of blocks: rates, tool,
 * gouge checks, offsets, machining surfaces, directions, pattern, links, tool axis and spindle,
 * all inside one cycle element. Shared helpers such as AddTab, DefineTool,
 * AddSonderMachining_Brilalor and SetSpindle write their own fragments into the same stream.
 * Because of this, the call order fixes where each fragment lands in the element tree. AddSV
 * supplies the sv check-surface list that the finish cycle places inside its gouge check.
 */
using System;
using System.IO;
using System.Windows;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Public static methods for writing MW macro files.
    /// </summary>
    public static partial class MWtemplate
    {
        #region write MW files

        #region private methods

         /// <summary>
        /// Write the sv check surfaces to UL File
        /// </summary>
        /// <param name="writer"></param>
        private static void AddSV(StreamWriter writer)
        {
            // GetSVList fills this array by ref from blank 0 of the current nesting; the loop
            // below only reads its length.
            string[] mySVList = null;
            MW_DataGen.GetSVList(ref mySVList, 0, Nesting.GetBlank());
            // The loop starts at 1, so entry 0 produces no line: an array of length 4 writes sv1,
            // sv2 and sv3, and a length of 1 writes nothing. Names follow the loop index, not the
            // array contents.
            for (short i = 1; i < mySVList.GetLength(0); i++)
            {
                // Three tabs of indentation place these lines inside a gouge_check block, so
                // callers must invoke this between the opening and closing gouge_check lines.
                writer.WriteLine(AddTab(3) + "<check_surf>sv" + i.ToString() + "</check_surf>");
            }
        }
        /// <summary>
        /// Create the Section "Parallelcuts" 
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="fB"></param>
        /// <param name="Tool"></param>
        /// <param name="Typ"></param>
        /// <param name="W"></param>
        private static void Create_Parallelcuts(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
        {
            // fl starts at 0 and is reused for several computed moves. A path style other than 0
            // or 1 (and not 2) leaves it at 0 when the UBG move is written.
            float fl = 0f;
            // mrev is either empty or a reverse attribute. It is appended to the machining, tool
            // and clearance direction elements so that all three flip together when X_Angle is 1.
            string mrev;
            float GrindBarSize = 0f;
            // GrindBarSize and WingOverlap are filled by Material.GetGrindBarGeo through ref and
            // then partly overwritten in the path-style-2 and grinded-side-3 branches below.
            float WingOverlap = 0f;
            /**************************** check if X_Angle is 0 or 1 ********************************************************/
            if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                mrev = " reverse=\"true\"";
            }
            else
            {
                mrev = "";
            }
            // Opens the cycle element named after the operation number; every line up to the
            // closing cycle tag, including helper output, is nested inside it.
            writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() + "\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all use the same X_VS value after CheckHSCParameter,
            // rounded to whole units, so the three rates are always identical in this cycle.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB),0) + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB),0) + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB),0) + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            // in general used bei Brilalor
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            float temp1 = 0;
            // temp1 is passed as 0 here, unlike the finish cycle, which passes a diameter reduced
            // by the material rest value.
            DefineTool(writer, ref Tool, ref fB, ref temp1);
            /************************** Gougecheck *************************************************************************/
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            // The SinSteg check surface is added only when the nesting SB option of the work order
            // is switched on (value 1).
            if (System.Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");

            }
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB,0)) + "</cut_tolerance>");
            // Path style 0 forces a zero offset. Any other style writes the operation contour
            // offset plus the material general contour offset, e.g. 0.05 + 0.02 gives 0.07.
            if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathStyle)) == 0) // PL_Style = cylindrisch 
            {
                writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(0) + "</offset>");
            }
            else
            {
                writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) +
                    Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + "</offset>");
            }
            // This one material ID takes its own branch: the UBG surface move is the raw
            // X_EdgeOverlap, e.g. 0.3 writes 0.3. No path-style or angle correction applies, and
            // the webene and style-dependent UBG logic below is skipped.
            if (Nesting.GetMaterialID(-1, true) == 134) // ubg_30cad_Shape_FM.mrx
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                fl = System.Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap));
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fl) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");

            }
            else
                if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathStyle)) != 2) // PL_Style = no canal new NEX-3911
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                    if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathStyle)) == 0) // PL_Style = cylindrisch 
                    {
                        // Cylindrical style: move derives from tool length lS minus half the
                        // nesting height minus 1.5. Example: lS 20 and height 14 give 20 - 7 - 1.5
                        // = 11.5 before the direction and Z-shift correction.
                        fl = System.Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.lS)) - (float)(Nesting.GetHeight() / 2.0) - 1.50f;
                        // For X_Angle 1 the value is negated before the material Z shift is
                        // subtracted, otherwise the shift is added. With 11.5 and shift 0 this
                        // gives -11.5 or 11.5, and the move line later writes 11.5 or -11.5.
                        if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                            fl = fl * -1.0f - Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
                        else
                            fl = fl + Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
                    }
                    else
                    if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathStyle)) == 1) // PL_Style = Zahnwurzel 
                    {
                        // Tooth-root style: half the work Z height plus the edge overlap, e.g.
                        // Zheight 10 and overlap 0.3 give 5.3, negated for X_Angle 1.
                        fl = (float)(W.CalcZheight() / 2.0) + System.Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap));
                        if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
                            fl = fl * -1.0f;
                    }
                    // With the new grinding strategy and the operation named Z26_0, the UBG move
                    // is forced to 0 regardless of the style computation above.
                    if ((Material.NewGrindingStrategy(Nesting.GetMaterialID(-1, true)) == 1) && (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "Z26_0"))
                    {
                        fl = 0.0f;
                    }
                    // The stored value is negated on output, so a positive fl moves the UBG
                    // surface in the negative direction.
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-1.0f * fl) + "</move>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                    // will geat a webene in this case
                    if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathStyle)) == 1) // PL_Style = Zahnwurzel 
                    {
                        // if  an incisal web
                        if ((System.Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) > 1) ||
                            (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0))
                        {
                            // The webene surface uses half the Z height without overlap, negated
                            // for X_Angle 0 and then negated again on output. Zheight 10 therefore
                            // writes 5 for X_Angle 0 and -5 for X_Angle 1.
                            fl = (float)(W.CalcZheight() / 2.0);
                            if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
                            {
                                fl = fl * -1.0f;
                            }
                            writer.WriteLine(AddTab(2) + "<mach_surf>");
                            writer.WriteLine(AddTab(3) + "<name>Webene</name>");
                            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-1.0f * fl) + "</move>");
                            writer.WriteLine(AddTab(2) + "</mach_surf>");

                        }
                    }
                }
            // The coping surface is always machined, whatever the material or path style, and
            // follows the optional UBG and webene surfaces.
            writer.WriteLine(AddTab(2) + "<mach_surf>"); // anatomische Naturkrone über UL-Schleifen
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            // Extra material-specific mach_surf entries are inserted here, between coping and
            // drops, using mode 0.
            AddSonderMachining_Brilalor(writer, ref fB, 0);

            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>drops</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>pins</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>PDL</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");
            // Style 2 adds a wing surface whose move is limited by the usable grind bar length.
            if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathStyle)) == 2) // PL_Style = no canal new
            {
                                Material.GetGrindBarGeo(ref GrindBarSize, ref WingOverlap, ref W);

                // fl is the cutting edge length minus 1. The bar size subtracts half of the
                // WingOverlap returned by GetGrindBarGeo, so this line must run before WingOverlap
                // is replaced on the next lines.
                fl = System.Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.LCuttingEdge)) - 1.0f;
                GrindBarSize = fl - WingOverlap / 2.0f;
                // WingOverlap now takes the operation edge overlap and is capped at GrindBarSize.
                // Example: cutting edge 6 and bar overlap 1 give 6 - 1 - 0.5 = 4.5, so an edge
                // overlap of 5 is written as 4.5.
                WingOverlap = System.Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_EdgeOverlap));

                if (WingOverlap > GrindBarSize)
                    WingOverlap = GrindBarSize;
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                // X_Angle 0 writes the wing surface with a negative move. Otherwise the pinGwing
                // surface gets the positive move, e.g. -4.5 versus 4.5.
                if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0) // X_Angle = lingual
                {
                    writer.WriteLine(AddTab(3) + "<name>wing</name>");
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(WingOverlap * -1.0f) + "</move>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<name>pinGwing</name>");
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(WingOverlap) + "</move>");
                }
                writer.WriteLine(AddTab(2) + "</mach_surf>");
                // The pinG surface is added without a move, only for materials using the new
                // grinding strategy, and only inside path style 2.
                if (Material.NewGrindingStrategy(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");

                    writer.WriteLine(AddTab(3) + "<name>pinG</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }


            // A grinded side of 3 combined with cylindrical style adds a pinGwing surface. This is
            // independent of the path-style-2 block above.
            if ((Mill.mGS.GrindedSide == 3) && (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathStyle)) == 0)) // PL_Style = canal none NEX-3911
                                                                                                                                       // for @Ambient crown CrK only
            {
                Material.GetGrindBarGeo(ref GrindBarSize, ref WingOverlap, ref W); // in general the wing overlap isn't any fehlt for cutout in bridgeMiling

                // here do it by hand
                WingOverlap = -0.5f; // here do it by hand
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0) // is +1 is 0 distance.
                {
                    writer.WriteLine(AddTab(3) + "<name>pinGwing</name>");
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(WingOverlap * 1.0f) + "</move>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<name>pinGwing</name>");
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(WingOverlap * -1.0f) + "</move>");
                }
                writer.WriteLine(AddTab(2) + "</mach_surf>");

            }

            // Both directions carry the same mrev attribute, so machining and tool orientation
            // always reverse together.
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + mrev + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + mrev + "/>");

            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");

            // The pattern projects user-defined curves and keeps their original cut method,
            // bounded by margin C with zero offset and no hole.
            writer.WriteLine(AddTab(2) + "<pattern>");
            writer.WriteLine(AddTab(3) + "<type>Projectcurves</type>");
            writer.WriteLine(AddTab(3) + "<curves_type>User_defined</curves_type>");
            writer.WriteLine(AddTab(3) + "<cut_method>keep_original</cut_method>");

            writer.WriteLine(AddTab(3) + "<margin>");
            writer.WriteLine(AddTab(4) + "<name>C</name>");
            writer.WriteLine(AddTab(4) + "<offset>0</offset>");
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</margin>");

            writer.WriteLine(AddTab(3) + "</pattern>");

            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // Clearance height text comes from DefaultClearence for the cycle type; the direction
            // line below reuses mrev so retracts follow the reversed side.
            writer.WriteLine(AddTab(5) + DefaultClearence(Typ));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + mrev + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>60</rapid>");
            // Feed and air distances of 0.5 and a rapid distance of 60 are fixed for every
            // parallel-cut cycle.
            writer.WriteLine(AddTab(4) + "<feed>0.5</feed>");
            writer.WriteLine(AddTab(4) + "<air>0.5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");

            // Entry, exit and all three link kinds use the clearance area. Gaps along the cut and
            // between slices use size 1, and links between passes use 0.2.
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "<ramp>false</ramp>");
            writer.WriteLine(AddTab(3) + "</first_entry>");

            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");

            writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>1</size>");
            writer.WriteLine(AddTab(3) + "</gaps_along_cut>");

            writer.WriteLine(AddTab(3) + "<links_between_slice>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>1</size>");
            writer.WriteLine(AddTab(3) + "</links_between_slice>");

            writer.WriteLine(AddTab(3) + "<links_between_pass>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>0.2</size>");
            writer.WriteLine(AddTab(3) + "</links_between_pass>");
            writer.WriteLine(AddTab(2) + "</link>");

            writer.WriteLine(AddTab(2) + "<tool_axis>");
            // The single dash line is written as literal content before out_type, which requests
            // 3-axis output.
            writer.WriteLine(AddTab(3) + "-");
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");

            // Spindle settings from the operation are written last, before the cycle element is
            // closed.
            SetSpindle(writer, ref fB);

            writer.WriteLine(AddTab(1) + "</cycle>");
        }

        /// <summary>
        /// Create the Section "Comperat Clamp Finish" .:. for Crizsr
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="fB"></param>
        /// <param name="Tool"></param>
        /// <param name="Typ"></param>
        /// <param name="W"></param>
        /// <param name="RZE"></param>
        private static void Create_CClamp_pre_finish(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W, ref float RZE)
        {
            // fl is reused three times in this method: for the reduced tool diameter, the grind
            // bar node index and the path spacing.
            float fl;
            string mrev;
            /**************************** check if X_Angle is 0 or 1 ********************************************************/
            if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                mrev = " reverse=\"true\"";
            }
            else
            {
                mrev = "";
            }
            // Unlike the parallel-cut cycle, this opening tag marks the cycle with type finish.
            writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() + "\" type=\"finish\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // As in the parallel-cut cycle, all three rates share one rounded X_VS value.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB),0) + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB),0) + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS,ref fB),0) + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            // in general used bei Brilalor
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");

            // This cam strategie also with etxtern pin 3.175 tool-diameter from file TID,
            // also with reduzed tool diameter , important is NEX-2775!!
            fl = System.Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Rest() * 2.0f;
            DefineTool(writer, ref Tool, ref fB, ref fl);
            // decoded same as in do not grede use sym_3.175_UL_B1yes Older Machines. NEX-2775
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            // This gouge check also includes the holder, which the parallel-cut cycle does not
            // check.
            writer.WriteLine(AddTab(3) + "<check_holder>true</check_holder>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");

            // Pins are a check surface only when the material is not a prefab without bar (value
            // 0).
            if (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            }

            if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, true)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>pinG</check_surf>");
            }
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
            // Hier für Solida-cuttings
            if ((Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, true)) == 0) &&
                (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1, true)) == 0) &&
                (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 0))
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_open</check_surf>");
                if ((System.Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1) &&
                    (System.Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3))
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
                }
            }

            if (System.Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
            }

            // The sv surfaces must come after the named check surfaces and before strategy and
            // tolerance, all within the same gouge_check block.
            AddSV(writer);
            writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
            writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            // generic Values
            writer.WriteLine(AddTab(3) + "<clearance_shaft>0.2</clearance_shaft>");
            writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            // Gouge tolerance uses GetCutTolerance mode 1, while the general cut_tolerance below
            // uses mode 0.
            writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            writer.WriteLine(AddTab(2) + "</gouge_check>");


            // The null test comes first, because ToString on a missing attachment count would
            // throw.
            if (W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments) != null)
            {
                if ((W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments).ToString() == "") ||
                    (System.Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.C_CountAttachments).ToString()) > 0))
                {
                    writer.WriteLine(AddTab(2) + "<gouge_check>");
                    writer.WriteLine(AddTab(3) + "<status>true</status>");
                    writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
                    writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
                    writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
                    writer.WriteLine(AddTab(3) + "<check_surf>Geschiebe</check_surf>");
                    writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
                    // The attachment check keeps a thickness of BorderAddition away from the
                    // Geschiebe surface.
                    writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(BorderAddition) + "</thickness>");
                    writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
                    writer.WriteLine(AddTab(2) + "</gouge_check>");
                }
            }


            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB,0)) + "</cut_tolerance>");
            // Here the offset is always contour offset plus material offset; unlike the
            // parallel-cut cycle there is no path-style case that forces zero.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(System.Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) +
                    Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + "</offset>");
            writer.WriteLine(AddTab(2) + "<mach_surf>"); // anatomische Naturkrone über UL-Schleifen
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            // Material-specific surfaces follow coping here as well, with the same mode 0.
            AddSonderMachining_Brilalor(writer, ref fB, 0);

            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + mrev + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + mrev + "/>");

            writer.WriteLine(AddTab(2) + "<pattern>");
            // diffenrenc to parallelcuts !!!!
            writer.WriteLine(AddTab(3) + "<type>Parallelcuts</type>");

            // Start der Bewegung festlegen
            fl = System.Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.C_GrindBarNode));
            // The grind bar node value is converted to float and truncated to an int index into a
            // five-entry table. 2.7 selects entry 2, index 0 writes an empty start corner, and
            // values above 4 or below 0 throw.
            writer.WriteLine(AddTab(3) + "<mach_angle>90</mach_angle>");
            if (System.Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 0)
            {
                // For X_Angle 0, nodes 1 and 2 both start low left, 3 up right and 4 low right.
                string[] tstart = { "", "low_left", "low_left", "up_right", "low_right" };
                writer.WriteLine(AddTab(3) + "<start_corner>" + tstart[(int)fl] + "</start_corner>");
            }
            else
            {
                // For the other angle, node 1 starts up left, 2 low left, and 3 and 4 both low
                // right.
                string[] tstart = { "", "up_left", "low_left", "low_right", "low_right" };
                writer.WriteLine(AddTab(3) + "<start_corner>" + tstart[(int)fl] + "</start_corner>");
            }

            // Containment uses boundary C in finish mode, so the parallel cuts are limited to that
            // curve.
            writer.WriteLine(AddTab(3) + "<containment_3d>");
            writer.WriteLine(AddTab(4) + "<name>C</name>");
            writer.WriteLine(AddTab(4) + "<type_finish>true</type_finish>");
            writer.WriteLine(AddTab(3) + "</containment_3d>");

            fl = System.Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing));
            // Stepover and depth step both take X_PathSpacing, so they are always equal here.
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(fl) + "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(fl) + "</depth_step>");
            // The cut order text comes from GetCutOrderText after converting the operation value
            // to short.
            writer.WriteLine(AddTab(3) + "<cut_order>" + GetCutOrderText(System.Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CutOrder))) + "</cut_order>");

            // cam macro setting for disc milling NEX-29298
            if (Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)) == ParameterAddresses.CAMStrategyType.DiscMilling)
            {
                writer.WriteLine(AddTab(3) + "<silhouette>true</silhouette>");
                writer.WriteLine(AddTab(3) + "<silhouette_mode>tool_contact</silhouette_mode>");
                writer.WriteLine(AddTab(3) + "<silhouette_offset>-2.0</silhouette_offset>");
            }



            writer.WriteLine(AddTab(2) + "</pattern>");
            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            writer.WriteLine(AddTab(5) + "<height_definition>user_defined</height_definition>");
            // The clearance height is user defined and comes from DefaultClearence_CClamp for the
            // cycle type with the value 50.
            writer.WriteLine(AddTab(5) + DefaultClearence_CClamp(Typ,50));
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + mrev + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            // Rapid and feed distances of 0.2 keep link moves much closer to the part than the 60
            // rapid distance in parallel cuts.
            writer.WriteLine(AddTab(4) + "<rapid>0.2</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.2</feed>");
            writer.WriteLine(AddTab(4) + "<air>0.5</air>");
            writer.WriteLine(AddTab(3) + "</distances>");

            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            // The first entry approaches along a vertical tangential arc of length and width 0.1.
            writer.WriteLine(AddTab(4) + "<lead_in>");
            writer.WriteLine(AddTab(5) + "<type>vertical_tang_arc</type>");
            writer.WriteLine(AddTab(5) + "<length>0.1</length>");
            writer.WriteLine(AddTab(5) + "<width>0.1</width>");
            writer.WriteLine(AddTab(4) + "</lead_in>");
            writer.WriteLine(AddTab(3) + "</first_entry>");

            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");

            // Gaps along the cut, links between slices and links between passes all use a spline
            // for small gaps, rapid distance for large ones, and a size threshold of 4.
            writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>4</size>");
            writer.WriteLine(AddTab(3) + "</gaps_along_cut>");

            writer.WriteLine(AddTab(3) + "<links_between_slice>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>4</size>");
            writer.WriteLine(AddTab(3) + "</links_between_slice>");

            writer.WriteLine(AddTab(3) + "<links_between_pass>");
            writer.WriteLine(AddTab(4) + "<small>");
            writer.WriteLine(AddTab(5) + "<type>spline</type>");
            writer.WriteLine(AddTab(4) + "</small>");
            writer.WriteLine(AddTab(4) + "<large>");
            writer.WriteLine(AddTab(5) + "<type>rapid_distance</type>");
            writer.WriteLine(AddTab(4) + "</large>");
            writer.WriteLine(AddTab(4) + "<size>4</size>");
            writer.WriteLine(AddTab(3) + "</links_between_pass>");
            writer.WriteLine(AddTab(2) + "</link>");


            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");
            writer.WriteLine(AddTab(2) + "</tool_axis>");

            // As in the parallel-cut cycle, the spindle block is the last child before the cycle
            // element closes.
            SetSpindle(writer, ref fB);

            writer.WriteLine(AddTab(1) + "</cycle>");
        }
        #endregion private methods

        #endregion write MW files
    }
}
