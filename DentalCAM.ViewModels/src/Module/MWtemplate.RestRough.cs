/*
 * Writes one rest-roughing `<cycle>` element as indented XML lines to the given StreamWriter. Each
 * element is chosen from parameters of fB, Tool and W and from the Material, Nesting, Caldefen,
 * OEM and EngineSets lookups. The output order is fixed: header and rates, the tool through
 * DefineTool, up to four gouge_check blocks, general parameters and machined surfaces, blank and
 * direction flags, the pattern, the link settings, the tool axis and the spindle through
 * SetSpindle. ModelFitLevel1 and reverseString are worked out at the start and steer choices all
 * the way down, and the local ext is reused for two unrelated numbers. Each call that completes
 * opens and closes its cycle at indent level 1.
 */
namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        #region Private Methods

        /// <summary>
        /// Typ is compared only against 1, 2 and 4. Any other value takes the default branch of
        /// every test: for example the plain header, the doubled rest allowance and no conical
        /// shaft clearance. X_FBName is tested by exact match and by the "_GES_" substring. The
        /// substring test changes the tool extension, the wing check, use_blank, the containment
        /// and the rest_finish settings. The ref parameters are only read here or passed on to
        /// helpers, and nothing in this method assigns to them.
        /// </summary>
        private static void Create_RestRough(System.IO.StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W)
        {
            // Holds either the reverse attribute with its leading space or an empty string, so it
            // can be appended straight after the name attribute without extra spacing.
            string reverseString;
            byte ModelFitLevel1;
            // Carries only the B01 containment offset in the default containment case.
            float z_abs;
            // First holds the tool extension handed to DefineTool, later the C containment offset;
            // the two uses are unrelated.
            float ext;
            // ModelFitLevel1 is 1 only for fitting flag 1 together with remaining-surface flag 0;
            // every other combination gives 0. Convert.ToInt32 turns a null parameter into 0, so
            // an unset flag reads as 0.
            if ((System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_M_Fitting)) == 1
                        && (System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0)))
            {
                ModelFitLevel1 = 1;
            }
            else
            {
                ModelFitLevel1 = 0;
            }
            // Only an X_Angle of exactly 1 adds the reverse attribute, which is appended to the
            // machining, tool and clearance-area direction elements further down. Other places
            // test X_Angle separately, and the wing move treats every value except 0 the same as
            // 1.
            if ((System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Angle)) == 1))
            {
                reverseString = " reverse=\"true\"";
            }
            else
            {
                reverseString = "";
            }
            // The header gets type="finish" when any of four holds: Typ is 4, the name is exactly
            // "R10_CAV_180", the name contains "_GES_", or ModelFitLevel1 is 1. The tests
            // short-circuit left to right, so for Typ 4 X_FBName is not read here.
            if (((Typ == 4)
                        || ((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R10_CAV_180")
                        || ((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_")
                        || (ModelFitLevel1 == 1))))))
            {
                // X_Number is read through ?., so a null number gives an empty name attribute
                // instead of an exception, because null concatenates as an empty string.
                writer.WriteLine((AddTab(1) 
                                + ("<cycle name=\"" 
                                + (fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Number)?.ToString() + "\" type=\"finish\">"))));
            }
            else
            {
                writer.WriteLine((AddTab(1)
                                + ("<cycle name=\"" 
                                + (fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Number)?.ToString() + "\">"))));
            }
            // post_process_only is written as false for every block.
            writer.WriteLine((AddTab(2) + "<post_process_only>false</post_process_only>"));
            writer.WriteLine((AddTab(2) + "<rates>"));
            // Feed, plunge and retract all come from X_VS passed through FP.CheckHSCParameter,
            // each by its own call, and are then rounded to whole numbers. Math.Round with zero
            // digits rounds halves to even: 1234.6 becomes 1235, but 1500.5 becomes 1500.
            writer.WriteLine((AddTab(3)
                            + ("<feed>" 
                            + (System.Math.Round(((double)(FP.CheckHSCParameter(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_VS), DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_VS, ref fB))), 0).ToString() + "</feed>"))));
            writer.WriteLine((AddTab(3)
                            + ("<plunge>" 
                            + (System.Math.Round(((double)(FP.CheckHSCParameter(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_VS), DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_VS, ref fB))), 0).ToString() + "</plunge>"))));
            writer.WriteLine((AddTab(3)
                            + ("<retract>" 
                            + (System.Math.Round(((double)(FP.CheckHSCParameter(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_VS), DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_VS, ref fB))), 0).ToString() + "</retract>"))));
            writer.WriteLine((AddTab(2) + "</rates>"));
            writer.WriteLine((AddTab(2) + "<feed_rate_advanced>"));
            // Rapid moves are switched on at a fixed rate of 100 whatever the block parameters
            // are.
            writer.WriteLine((AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>"));
            writer.WriteLine((AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>"));
            writer.WriteLine((AddTab(2) + "</feed_rate_advanced>"));

            // ext is the tool diameter less a material allowance. The "_GES_" test comes first, so
            // a "_GES_" block of Typ 4 still takes the GES allowance and not the drill or
            // anti-rotation one.
            if (fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_"))
            {
                // In this branch the GES allowance is subtracted once, not doubled.
                ext = System.Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D)) - Material.GetAmA_GES();
            }
            else if (Typ == 4)
            {
                // Tools below 1 mm take the anti-rotation allowance, all others the drill
                // allowance.
                if (System.Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D)) < 1)
                {
                    ext = System.Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D)) - Material.GetAmA_AntiRotationProtection();
                }
                else
                {
                    ext = System.Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D)) - Material.GetAmA_Drill();
                }
            }
            else
            {
                // Only this default branch doubles the allowance. With a 2.0 diameter and a rest
                // allowance of 0.3 the result is 2.0 - 0.6 = 1.4, because the multiply binds
                // before the subtraction.
                ext = System.Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D)) - Material.GetAmA_Rest() * 2;
            }
            // ext is passed by reference, but every later read of ext follows a fresh assignment
            // in the containment branches. So nothing below depends on what DefineTool leaves in
            // it.
            DefineTool(writer, ref Tool, ref fB, ref ext, 0);
            // The first gouge check guards coping and drops. It adds SinSteg when Nest_SB_On is 1,
            // and pins only when PrefabWithoutBar returns 0 and ModelFitLevel1 is 0. The same pair
            // of tests guards milling pins further down, where several block names are also
            // excluded.
            writer.WriteLine((AddTab(2) + "<gouge_check>"));
            writer.WriteLine((AddTab(3) + "<status>true</status>"));
            writer.WriteLine((AddTab(3) + "<check_flute>true</check_flute>"));
            writer.WriteLine((AddTab(3) + "<check_shaft>true</check_shaft>"));
            writer.WriteLine((AddTab(3) + "<check_arbor>true</check_arbor>"));
            writer.WriteLine((AddTab(3) + "<check_surf>coping</check_surf>"));
            if (System.Convert.ToInt32(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine((AddTab(3) + "<check_surf>SinSteg</check_surf>"));
            }
            writer.WriteLine((AddTab(3) + "<check_surf>drops</check_surf>"));
            if ((Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0))
            {
                if ((ModelFitLevel1 == 0))
                {
                    writer.WriteLine((AddTab(3) + "<check_surf>pins</check_surf>"));
                }
            }
            writer.WriteLine((AddTab(3) + "<strategy>retract_along_tool_axis</strategy>"));
            writer.WriteLine((AddTab(3) + "<side_retract_dir>avoid_by_retract_in_xy</side_retract_dir>"));
            writer.WriteLine((AddTab(3) + "<check_between_points>true</check_between_points>"));
            writer.WriteLine((AddTab(3) + "<check_links_containment>true</check_links_containment>"));
            writer.WriteLine((AddTab(3) + "<check_links_collide>true</check_links_collide>"));
            writer.WriteLine((AddTab(3) + "<links_containment>"));
            writer.WriteLine((AddTab(4) + "<name>LC</name>"));
            writer.WriteLine((AddTab(4) + "<hole>false</hole>"));
            writer.WriteLine((AddTab(3) + "</links_containment>"));
            // Shaft clearance is looked up only for Typ 1 and 2. Any other Typ, or a material
            // returning 0 from MaterialToolShaftKonus, writes the plain form with shaft 0 and
            // arbor 0.2. A non-zero value switches to the conical form: lower shaft 0.0, upper
            // shaft the material value, and arbor 0.2 at both ends.
            float clearance_shaft = 0f;
            if ((Typ == 1) || (Typ == 2))
            {
                clearance_shaft = Material.MaterialToolShaftKonus(Nesting.GetMaterialID(-1, true));
            }
            if ((clearance_shaft == 0f))
            {
                writer.WriteLine((AddTab(3) + "<clearance_shaft>0</clearance_shaft>"));
                writer.WriteLine((AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>"));
            }
            else
            {
                writer.WriteLine((AddTab(3) + "<clearance_type>conical</clearance_type>"));
                writer.WriteLine((AddTab(3) + "<clearance_shaft_lower>0.0</clearance_shaft_lower>"));
                writer.WriteLine((AddTab(3)
                                + ("<clearance_shaft_upper>" 
                                + (SetDecPunkt(clearance_shaft) + "</clearance_shaft_upper>"))));
                writer.WriteLine((AddTab(3) + "<clearance_arbor_lower>0.2</clearance_arbor_lower>"));
                writer.WriteLine((AddTab(3) + "<clearance_arbor_upper>0.2</clearance_arbor_upper>"));
            }
            // Gouge-check tolerances use GetCutTolerance with 1, while the general cut_tolerance
            // further down uses 0.
            writer.WriteLine((AddTab(3)
                            + ("<tolerance>" 
                            + (SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>"))));
            writer.WriteLine((AddTab(2) + "</gouge_check>"));
            // The second gouge check guards the blank surfaces and RestBlank. It uses
            // leave_out_points with a thickness taken from the material's workspace offset.
            writer.WriteLine((AddTab(2) + "<gouge_check>"));
            writer.WriteLine((AddTab(3) + "<status>true</status>"));
            writer.WriteLine((AddTab(3) + "<check_flute>true</check_flute>"));
            writer.WriteLine((AddTab(3) + "<check_shaft>true</check_shaft>"));
            writer.WriteLine((AddTab(3) + "<check_arbor>true</check_arbor>"));
            float abz;
            // Any value of MinCClampPointX that parses as a float, zero included, selects the
            // closed blank surface. A null (through ?.), an empty string or non-numeric text
            // selects the open one. The parsed number in abz is not used.
            if (float.TryParse(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.MinCClampPointX)?.ToString(), out abz))
            {
                writer.WriteLine((AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>"));
            }
            else
            {
                writer.WriteLine((AddTab(3) + "<check_surf>blank_collcheck</check_surf>"));
            }
            writer.WriteLine((AddTab(3) + "<check_surf>RestBlank</check_surf>"));
            // blank_collcheckSB is added only when Nest_SB_On is 1 and Nest_SB_Typ is exactly 3.
            if (((System.Convert.ToInt32(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.Nest_SB_On)) == 1) 
                        && (System.Convert.ToInt32(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.Nest_SB_Typ)) == 3)))
            {
                writer.WriteLine((AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>"));
            }
            // AddSV is called between the surface list and the strategy, so whatever it writes
            // falls inside this second gouge_check.
            AddSV(writer);
            writer.WriteLine((AddTab(3) + "<strategy>leave_out_points</strategy>"));
            writer.WriteLine((AddTab(3)
                            + ("<thickness>" 
                            + (SetDecPunkt(Material.GetOffsetToWorkspace(Nesting.GetMaterialID(-1, true))) + "</thickness>"))));
            writer.WriteLine((AddTab(3)
                            + ("<tolerance>" 
                            + (SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>"))));
            writer.WriteLine((AddTab(2) + "</gouge_check>"));
            // The attachment gouge check needs C_CountAttachments to be set, and then either an
            // empty string or a count above zero; an empty string therefore counts as present. The
            // empty test comes first and short-circuits, so Convert.ToInt32 never receives "",
            // which it cannot convert.
            if ((W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_CountAttachments) != null))
            {
                if (((W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_CountAttachments).ToString() == "") 
                            || (System.Convert.ToInt32(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_CountAttachments)) > 0)))
                {
                    // Blocks whose name contains "_GES_" never get the Geschiebe check, even when
                    // attachments are present.
                    if (!fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_"))
                    {
                        writer.WriteLine((AddTab(2) + "<gouge_check>"));
                        writer.WriteLine((AddTab(3) + "<status>true</status>"));
                        writer.WriteLine((AddTab(3) + "<check_flute>true</check_flute>"));
                        writer.WriteLine((AddTab(3) + "<check_shaft>true</check_shaft>"));
                        writer.WriteLine((AddTab(3) + "<check_arbor>true</check_arbor>"));
                        writer.WriteLine((AddTab(3) + "<check_surf>Geschiebe</check_surf>"));
                        writer.WriteLine((AddTab(3) + "<strategy>retract_along_tool_axis</strategy>"));
                        // The thickness comes from the class member BorderAddition, not from a
                        // block parameter.
                        writer.WriteLine((AddTab(3)
                                        + ("<thickness>" 
                                        + (SetDecPunkt(BorderAddition) + "</thickness>"))));
                        writer.WriteLine((AddTab(3)
                                        + ("<tolerance>" 
                                        + (SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>"))));
                        writer.WriteLine((AddTab(2) + "</gouge_check>"));
                    }
                }
            }
            // The wing check is written when MaterialUseGrindingStrategy is false and the
            // remaining-surface flag is 1, or for any "_GES_" name whatever the material.
            if (((Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)) == false) 
                        && (System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 1)) 
                        || fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_"))
            {
                writer.WriteLine((AddTab(2) + "<gouge_check>"));
                writer.WriteLine((AddTab(3) + "<status>true</status>"));
                writer.WriteLine((AddTab(3) + "<check_flute>true</check_flute>"));
                writer.WriteLine((AddTab(3) + "<check_shaft>true</check_shaft>"));
                writer.WriteLine((AddTab(3) + "<check_arbor>true</check_arbor>"));
                writer.WriteLine((AddTab(3) + "<check_surf>wing</check_surf>"));
                // With X_Angle 0 the edge overlap is written negated, so 0.3 becomes -0.3. Every
                // other X_Angle value writes it unchanged.
                if ((System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Angle)) == 0))
                {
                    writer.WriteLine((AddTab(3) + "<move>" + SetDecPunkt((System.Convert.ToSingle(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_EdgeOverlap)) * (float)(-1))) + "</move>"));
                }
                else
                {
                    writer.WriteLine((AddTab(3) + "<move>" + (SetDecPunkt(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_EdgeOverlap)) + "</move>")));
                }
                writer.WriteLine((AddTab(3) + "<strategy>leave_out_points</strategy>"));
                writer.WriteLine((AddTab(3)
                                + ("<tolerance>" 
                                + (SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>"))));
                writer.WriteLine((AddTab(2) + "</gouge_check>"));
            }
            // The general cut tolerance uses GetCutTolerance with 0, unlike the gouge checks
            // above.
            writer.WriteLine((AddTab(2) + "<!-- general parameters -->"));
            writer.WriteLine((AddTab(2)
                            + ("<cut_tolerance>" 
                            + (SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>"))));
            // The offset adds the block's contour offset to the material's general contour offset:
            // 0.05 and 0.02 give 0.07.
            writer.WriteLine((AddTab(2)
                            + ("<offset>" 
                            + (SetDecPunkt((System.Convert.ToSingle(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true)))) + "</offset>"))));
            // coping is milled for every block; the mach_surf entries after it are added only
            // under their own conditions.
            writer.WriteLine((AddTab(2) + "<mach_surf>"));
            writer.WriteLine((AddTab(3) + "<name>coping</name>"));
            writer.WriteLine((AddTab(2) + "</mach_surf>"));
            // The IVCS0 surface is machined only on a disk recognised by Caldefen.
            if ((Caldefen.IsCaldefenDisk(0) == 1))
            {
                writer.WriteLine((AddTab(2) + "<mach_surf>"));
                writer.WriteLine(AddTab(3) + "<name>IVCS0</name>");
                writer.WriteLine((AddTab(2) + "</mach_surf>"));
            }
            AddSonderMachining_Proficad(writer, ref fB, 0);
            // Pins are milled only when PrefabWithoutBar returns 0, ModelFitLevel1 is 0 and the
            // name is none of the six listed. The names are compared as exact, case-sensitive
            // strings.
            if ((Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0))
            {
                if ((ModelFitLevel1 == 0))
                {
                    if (((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() != "R06_0") 
                                && ((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() != "R06_180") 
                                && ((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() != "R03_0") 
                                && ((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() != "R10_CAV_180") 
                                && ((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() != "R10_0") 
                                && (fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() != "R10_180")))))))
                    {
                        writer.WriteLine((AddTab(2) + "<mach_surf>"));
                        writer.WriteLine((AddTab(3) + "<name>pins</name>"));
                        writer.WriteLine((AddTab(2) + "</mach_surf>"));
                    }
                }
            }
            // Wsr is milled when MaterialIsPreFabAb returns 1; the same test later selects the
            // ramped link style.
            if ((Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1))
            {
                writer.WriteLine((AddTab(2) + "<mach_surf>"));
                writer.WriteLine((AddTab(3) + "<name>Wsr</name>"));
                writer.WriteLine((AddTab(2) + "</mach_surf>"));
            }
            // C_NumFits follows the same rule as the attachment count: it must be set, and either
            // empty or above zero. PSG is then milled only for a material with a protective belt
            // and an X_Angle of 1.
            if ((W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_NumFits) != null))
            {
                if (((W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_NumFits).ToString() == "") 
                            || (System.Convert.ToInt32(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)))
                {
                    if (((Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID(-1, true)) == 1) 
                                && (System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Angle)) == 1)))
                    {
                        writer.WriteLine((AddTab(2) + "<mach_surf>"));
                        writer.WriteLine((AddTab(3) + "<name>PSG</name>"));
                        writer.WriteLine((AddTab(2) + "</mach_surf>"));
                    }
                }
            }

            // The drilling count is converted directly; Convert.ToInt32 turns a null into 0, which
            // writes no drilling surfaces.
            if (System.Convert.ToInt32(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_NumDrillings)) > 0)
            {
                // For any Typ other than 4, both BD1 and BD0 are milled. For Typ 4 the angle picks
                // one: 0 gives BD1 only, 1 gives BD0 only, and any other value gives neither.
                if (((Typ != 4) 
                            || (System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Angle)) == 0)))
                {
                    writer.WriteLine((AddTab(2) + "<mach_surf>"));
                    writer.WriteLine((AddTab(3) + "<name>BD1</name>"));
                    writer.WriteLine((AddTab(2) + "</mach_surf>"));
                }
                if (((Typ != 4) 
                            || (System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Angle)) == 1)))
                {
                    writer.WriteLine((AddTab(2) + "<mach_surf>"));
                    writer.WriteLine((AddTab(3) + "<name>BD0</name>"));
                    writer.WriteLine((AddTab(2) + "</mach_surf>"));
                }
            }
            // When model fits are present (set, and empty or positive), MP0 and MP1 are milled
            // together, but only when X_M_ModelFitting is 0.
            if ((W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_NumModelFits) != null))
            {
                if ((W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_NumModelFits).ToString() == "") 
                            || (System.Convert.ToInt32(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_NumModelFits)) > 0))
                {
                    if ((System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_M_ModelFitting)) == 0))
                    {
                        writer.WriteLine((AddTab(2) + "<mach_surf>"));
                        writer.WriteLine((AddTab(3) + "<name>MP0</name>"));
                        writer.WriteLine((AddTab(2) + "</mach_surf>"));
                        writer.WriteLine((AddTab(2) + "<mach_surf>"));
                        writer.WriteLine((AddTab(3) + "<name>MP1</name>"));
                        writer.WriteLine((AddTab(2) + "</mach_surf>"));
                    }
                }
            }

            // The blank is switched off for "R06_BNG_180" and for every "_GES_" name; all other
            // blocks use it.
            if ((((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R06_BNG_180") 
                        || fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_"))))
            {
                writer.WriteLine((AddTab(2) + "<use_blank>false</use_blank>"));
            }
            else
            {
                writer.WriteLine((AddTab(2) + "<use_blank>true</use_blank>"));
            }
            // Both direction elements use the same name and the same reverseString, so they always
            // agree with each other and with the clearance-area direction.
            writer.WriteLine((AddTab(2) + "<machining_direction name=\"I\"" 
                            + (reverseString + "/>")));
            writer.WriteLine((AddTab(2) + "<tool_direction name=\"I\"" 
                            + (reverseString + "/>")));
            writer.WriteLine((AddTab(2) + "<!-- pattern definition -->"));
            writer.WriteLine((AddTab(2) + "<pattern>"));
            // The pattern type is chosen in order. A "_GES_" name with a tool below 0.9 takes
            // GetMwFbName(14) with 3D boundaries. "R06_BNG_180" also takes 14 but machines
            // flatlands. Everything else, including a "_GES_" name with a tool of 0.9 or more,
            // takes GetMwFbName(0) for Typ 2 or GetMwFbName(1) otherwise, with old_rest_rough set.
            if (((System.Convert.ToDouble(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D)) < 0.9) 
                        && fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_")))
            {
                writer.WriteLine((AddTab(3)
                                + ("<type>" 
                                + (GetMwFbName(14) + "</type>"))));
                writer.WriteLine((AddTab(3) + "<use_3d_boundaries>true</use_3d_boundaries>"));
            }
            else if (fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R06_BNG_180")
            {
                writer.WriteLine((AddTab(3)
                                + ("<type>" 
                                + (GetMwFbName(14) + "</type>"))));
                writer.WriteLine((AddTab(3) + "<machine_flatlands>true</machine_flatlands>"));
            }
            else
            {
                if ((Typ == 2))
                {
                    writer.WriteLine((AddTab(3)
                                    + ("<type>" 
                                    + (GetMwFbName(0) + "</type>"))));
                }
                else
                {
                    writer.WriteLine((AddTab(3)
                                    + ("<type>" 
                                    + (GetMwFbName(1) + "</type>"))));
                }
                writer.WriteLine((AddTab(3) + "<old_rest_rough>true</old_rest_rough>"));
            }
            // Every block is machined by regions.
            writer.WriteLine((AddTab(3) + "<machine_by>regions</machine_by>"));
            // Containment has three cases, tested in order. For Typ 4 or a "_GES_" name, C is
            // offset by the tool radius plus X_Offset2DCurve: a 1.0 tool with a 0.1 curve offset
            // gives 0.6.
            if (((Typ == 4) 
                        || fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_")))
            {
                writer.WriteLine((AddTab(3) + "<containment>"));
                writer.WriteLine((AddTab(3) + "<name>C</name>"));
                ext = ((float)((System.Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D)) / 2)) + System.Convert.ToSingle(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Offset2DCurve)));
                writer.WriteLine((AddTab(4) + "<offset>" 
                                + (SetDecPunkt(ext) + "</offset>")));
                writer.WriteLine((AddTab(4) + "<hole>false</hole>"));
                writer.WriteLine((AddTab(3) + "</containment>"));
            }
            else if (((System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0) 
                        && (System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_M_Fitting)) == 1)))
            {
                // For a fitting-only block (remaining-surface 0, fitting 1), C is offset by
                // X_Offset2DCurve alone, without the tool radius. This is the ModelFitLevel1
                // condition, reached here only when neither Typ 4 nor "_GES_" applies.
                ext = System.Convert.ToSingle(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Offset2DCurve));
                writer.WriteLine((AddTab(3) + "<containment>"));
                writer.WriteLine((AddTab(4) + "<name>C</name>"));
                writer.WriteLine((AddTab(4) + "<offset>" 
                                + (SetDecPunkt(ext) + "</offset>")));
                writer.WriteLine((AddTab(4) + "<hole>false</hole>"));
                writer.WriteLine((AddTab(3) + "</containment>"));
            }
            else
            {
                writer.WriteLine((AddTab(3) + "<containment>"));
                writer.WriteLine((AddTab(4) + "<name>B01</name>"));
                // In the default case B01 is offset by the tool radius plus the contour and curve
                // offsets: a 2.0 tool with 0.05 and 0.1 gives 1.0 + 0.05 + 0.1 = 1.15.
                z_abs = ((float)((System.Convert.ToSingle(Tool.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.T.D)) / 2)) + System.Convert.ToSingle(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_ContourOffset)) + System.Convert.ToSingle(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Offset2DCurve)));
                writer.WriteLine((AddTab(4) + "<offset>" 
                                + (SetDecPunkt(z_abs) + "</offset>")));
                writer.WriteLine((AddTab(4) + "<hole>false</hole>"));
                writer.WriteLine((AddTab(3) + "</containment>"));
                // A second containment C, a hole at offset 0, is added only when the fitting flag
                // is 0, fits are present and X_Angle is 1.
                if (((System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_M_Fitting)) == 0) 
                            && (W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_NumFits) != null)))
                {
                    if (((W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_NumFits).ToString() == "") 
                                || (System.Convert.ToInt32(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_NumFits).ToString()) > 0)))
                    {
                        if ((System.Convert.ToInt32(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Angle)) == 1))
                        {
                            writer.WriteLine((AddTab(3) + "<containment>"));
                            writer.WriteLine((AddTab(4) + "<name>C</name>"));
                            writer.WriteLine((AddTab(4) + "<offset>" 
                                            + (SetDecPunkt(0) + "</offset>")));
                            writer.WriteLine((AddTab(4) + "<hole>true</hole>"));
                            writer.WriteLine((AddTab(3) + "</containment>"));
                        }
                    }
                }
            }
            // "_GES_" blocks write rest_finish settings based on the predecessor tool diameter.
            // All other blocks write rough settings: rough diameter and corner radius, then
            // offset, draft angle and ramps.
            if ((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("_GES_")))
            {
                writer.WriteLine((AddTab(3) + "<rest_finish>true</rest_finish>"));
                writer.WriteLine((AddTab(3) + "<rest_finish_big_dia>" 
                                + (SetDecPunkt(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) + "</rest_finish_big_dia>")));
                float single;
                // A non-numeric corner radius fails TryParse and counts as none. With no positive
                // radius the big corner radius falls back to half the predecessor diameter, but
                // only when the OEM five-axis flag is 1. Otherwise it is omitted.
                if (float.TryParse(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_CornerradiusVG)?.ToString(), out single) && single > 0)
                {
                    writer.WriteLine(AddTab(3) + "<rest_finish_big_corner_radius>" + SetDecPunkt(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_CornerradiusVG)) + "</rest_finish_big_corner_radius>");
                }
                else if (OEM.Instance.OEMnew5AxStrategieOn() == 1)
                {
                    // With a predecessor diameter of 1.0 this fallback writes a corner radius of
                    // 0.5.
                    writer.WriteLine(AddTab(3) + "<rest_finish_big_corner_radius>" + SetDecPunkt((System.Convert.ToSingle(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) / 2)) + "</rest_finish_big_corner_radius>");
                }
            }
            else
            {
                writer.WriteLine((AddTab(3) + "<rough_diameter>" 
                                + (SetDecPunkt(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) + "</rough_diameter>")));
                // Here the corner radius is converted directly, not through TryParse, so it must
                // be numeric; a null converts to 0. With no positive radius the predecessor
                // diameter is halved, so a 2.0 predecessor gives 1.0.
                if (((System.Convert.ToSingle(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_CornerradiusVG)) > 0)))
                {
                    writer.WriteLine((AddTab(3) + "<rough_corner_radius>" 
                                    + (SetDecPunkt(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_CornerradiusVG)) + "</rough_corner_radius>")));
                }
                else
                {
                    writer.WriteLine((AddTab(3) + "<rough_corner_radius>" 
                                    + (SetDecPunkt((System.Convert.ToSingle(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) / 2)) + "</rough_corner_radius>")));
                }
                // The rough offset and the draft angle are fixed, not taken from the block.
                writer.WriteLine((AddTab(3) + "<rough_offset>0.0</rough_offset>"));
                writer.WriteLine((AddTab(3) + "<draft_angle>1</draft_angle>"));
                // Ramps are helical with a fixed length of 40; only the angle comes from
                // X_RampAngle.
                writer.WriteLine((AddTab(3) + "<ramps>"));
                writer.WriteLine((AddTab(4) 
                                + ("<angle>" 
                                + (SetDecPunkt(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_RampAngle)) + "</angle>"))));
                writer.WriteLine((AddTab(4) + "<length>40</length>"));
                writer.WriteLine((AddTab(4) + "<type>helical</type>"));
                writer.WriteLine((AddTab(3) + "</ramps>"));
            }
            // Every block spans the heights from coping_max_mach down to coping_min_mach.
            writer.WriteLine((AddTab(3) + "<heights start=\"coping_max_mach\" end=\"coping_min_mach\"/>"));
            // The stepover comes from X_PathSpacing and the depth step from X_Deliver, both
            // formatted by SetDecPunkt.
            writer.WriteLine((AddTab(3) 
                            + ("<stepover>" 
                            + (SetDecPunkt(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_PathSpacing)) + "</stepover>"))));
            writer.WriteLine((AddTab(3) 
                            + ("<depth_step>" 
                            + (SetDecPunkt(fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_Deliver)) + "</depth_step>"))));
            writer.WriteLine((AddTab(2) + "</pattern>"));
            writer.WriteLine((AddTab(2) + "<!-- links parameters -->"));
            writer.WriteLine((AddTab(2) + "<link>"));
            writer.WriteLine((AddTab(3) + "<distances>"));
            writer.WriteLine((AddTab(4) + "<clearance_area>"));
            // The string from DefaultClearence(Typ, 0f) is written as one line inside
            // clearance_area, just before the direction that carries reverseString.
            writer.WriteLine((AddTab(5) + (DefaultClearence(Typ, 0f) + "")));
            writer.WriteLine((AddTab(5) + ("<direction name=\"I\"" + (reverseString + "/>"))));
            writer.WriteLine((AddTab(4) + "</clearance_area>"));
            // The string from KeepOrientation(Typ) goes between clearance_area and the fixed
            // distances.
            writer.WriteLine((AddTab(4) + (KeepOrientation(Typ) + "")));
            writer.WriteLine((AddTab(4) + "<rapid>0.5</rapid>"));
            // Link distances are fixed for every block: rapid 0.5, feed 0.2 (held in
            // min_dist_index) and air 0.4.
            float min_dist_index = 0.2f;
            writer.WriteLine((AddTab(4) 
                            + ("<feed>" 
                            + (SetDecPunkt(min_dist_index) + "</feed>"))));
            writer.WriteLine((AddTab(4) + "<air>0.4</air>"));
            writer.WriteLine((AddTab(3) + "</distances>"));
            // Entry and exit both go through the clearance area; only the first entry ramps.
            writer.WriteLine((AddTab(3) + "<first_entry>"));
            writer.WriteLine((AddTab(4) + "<type>clearance_area</type>"));
            writer.WriteLine((AddTab(4) + "<ramp>true</ramp>"));
            writer.WriteLine((AddTab(3) + "</first_entry>"));
            writer.WriteLine((AddTab(3) + "<last_exit>"));
            writer.WriteLine((AddTab(4) + "<type>clearance_area</type>"));
            writer.WriteLine((AddTab(3) + "</last_exit>"));
            // The link style has three cases, tested in order. The exact name "R06_GES_R_0" gets
            // gap, slice and pass links with sizes 0.2, 1 and 1.5. Heavy-metal or
            // MaterialIsPreFabAb materials get ramped links. Everything else takes the final
            // branch; other "_GES_" names do not match this exact comparison.
            if (((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R06_GES_R_0")))
            {
                writer.WriteLine((AddTab(3) + "<gaps_along_cut>"));
                writer.WriteLine((AddTab(4) + "<small>"));
                writer.WriteLine((AddTab(5) + "<type>spline</type>"));
                writer.WriteLine((AddTab(4) + "</small>"));
                writer.WriteLine((AddTab(4) + "<large>"));
                writer.WriteLine((AddTab(5) + "<type>spline</type>"));
                writer.WriteLine((AddTab(4) + "</large>"));
                writer.WriteLine((AddTab(4) + "<size>0.2</size>"));
                writer.WriteLine((AddTab(3) + "</gaps_along_cut>"));
                writer.WriteLine((AddTab(3) + "<links_between_slice>"));
                writer.WriteLine((AddTab(4) + "<small>"));
                writer.WriteLine((AddTab(5) + "<type>spline</type>"));
                writer.WriteLine((AddTab(4) + "</small>"));
                writer.WriteLine((AddTab(4) + "<large>"));
                writer.WriteLine((AddTab(5) + "<type>clearance_area</type>"));
                writer.WriteLine((AddTab(4) + "</large>"));
                writer.WriteLine((AddTab(4) + "<size>1</size>"));
                writer.WriteLine((AddTab(3) + "</links_between_slice>"));
                writer.WriteLine((AddTab(3) + "<links_between_pass>"));
                writer.WriteLine((AddTab(4) + "<small>"));
                writer.WriteLine((AddTab(5) + "<type>spline</type>"));
                writer.WriteLine((AddTab(4) + "</small>"));
                writer.WriteLine((AddTab(4) + "<large>"));
                writer.WriteLine((AddTab(5) + "<type>clearance_area</type>"));
                writer.WriteLine((AddTab(4) + "</large>"));
                writer.WriteLine((AddTab(4) + "<size>1.5</size>"));
                writer.WriteLine((AddTab(3) + "</links_between_pass>"));
            }

            else if (((Material.MaterialIsHeavyMetal(Nesting.GetMaterialID(-1, true)) == 1) 
                        || (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1)))
            {
                // Inside regions use splines and outside regions use rapid distance, and every
                // link type here ramps.
                writer.WriteLine((AddTab(3) + "<region>"));
                writer.WriteLine((AddTab(4) + "<inside>"));
                writer.WriteLine((AddTab(5) + "<type>spline</type>"));
                writer.WriteLine((AddTab(5) + "<ramp>true</ramp>"));
                writer.WriteLine((AddTab(4) + "</inside>"));
                writer.WriteLine((AddTab(4) + "<outside>"));
                writer.WriteLine((AddTab(5) + "<type>rapid_distance</type>"));
                writer.WriteLine((AddTab(5) + "<ramp>true</ramp>"));
                writer.WriteLine((AddTab(4) + "</outside>"));
                writer.WriteLine((AddTab(3) + "</region>"));
                writer.WriteLine((AddTab(3) + "<slice>"));
                writer.WriteLine((AddTab(4) + "<type>feed_distance</type>"));
                writer.WriteLine((AddTab(4) + "<ramp>true</ramp>"));
                writer.WriteLine((AddTab(3) + "</slice>"));
                writer.WriteLine((AddTab(3) + "<passes>"));
                writer.WriteLine((AddTab(4) + "<type>rapid_distance</type>"));
                writer.WriteLine((AddTab(4) + "<ramp>true</ramp>"));
                writer.WriteLine((AddTab(3) + "</passes>"));
            }
            else
            {
                writer.WriteLine((AddTab(3) + "<region>"));
                writer.WriteLine((AddTab(4) + "<inside>"));
                writer.WriteLine((AddTab(5) + "<type>spline</type>"));
                writer.WriteLine((AddTab(5) + "<ramp>false</ramp>"));
                writer.WriteLine((AddTab(4) + "</inside>"));
                // In the default style, disc-milling materials with one of the four R10 or R06
                // names at 0 or 180 leave regions at feed distance with a ramp and join slices at
                // rapid distance. All other cases use splines without ramps for both.
                if ((Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)) == DentalCAM.ViewModels.Module.ParameterAddresses.CAMStrategyType.DiscMilling)
                            && ((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R10_0") 
                            || ((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R10_180") 
                            || ((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R06_0") 
                            || (fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R06_180")))))
                {
                    writer.WriteLine((AddTab(4) + "<outside>"));
                    writer.WriteLine((AddTab(5) + "<type>feed_distance</type>"));
                    writer.WriteLine((AddTab(5) + "<ramp>true</ramp>"));
                    writer.WriteLine((AddTab(4) + "</outside>"));
                    writer.WriteLine((AddTab(3) + "</region>"));
                    writer.WriteLine((AddTab(3) + "<slice>"));
                    writer.WriteLine((AddTab(4) + "<type>rapid_distance</type>"));
                    writer.WriteLine((AddTab(4) + "<ramp>true</ramp>"));
                    writer.WriteLine((AddTab(3) + "</slice>"));
                }
                else
                {
                    writer.WriteLine((AddTab(4) + "<outside>"));
                    writer.WriteLine((AddTab(5) + "<type>spline</type>"));
                    writer.WriteLine((AddTab(5) + "<ramp>false</ramp>"));
                    writer.WriteLine((AddTab(4) + "</outside>"));
                    writer.WriteLine((AddTab(3) + "</region>"));
                    writer.WriteLine((AddTab(3) + "<slice>"));
                    writer.WriteLine((AddTab(4) + "<type>spline</type>"));
                    writer.WriteLine((AddTab(4) + "<ramp>false</ramp>"));
                    writer.WriteLine((AddTab(3) + "</slice>"));
                }
                // Passes are joined at rapid distance with a ramp in both sub-cases.
                writer.WriteLine((AddTab(3) + "<passes>"));
                writer.WriteLine((AddTab(4) + "<type>rapid_distance</type>"));
                writer.WriteLine((AddTab(4) + "<ramp>true</ramp>"));
                writer.WriteLine((AddTab(3) + "</passes>"));
            }
            writer.WriteLine((AddTab(2) + "</link>"));
            // The tool axis writes a bare "-" line and a 3axis output type for every block.
            writer.WriteLine((AddTab(2) + "<tool_axis>"));
            writer.WriteLine((AddTab(3) + "-"));
            writer.WriteLine((AddTab(3) + "<out_type>3axis</out_type>"));
            // Only "R10_CAV_180" adds a conic limit from 0 up to EngineSets.MaxAngle() around a
            // user direction along negative Z.
            if ((fB.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R10_CAV_180"))
            {
                writer.WriteLine(AddTab(3) + "<limits>");
                writer.WriteLine(AddTab(4) + "<conic_w1>0</conic_w1>");
                writer.WriteLine(AddTab(4) + "<conic_w2>" + EngineSets.MaxAngle().ToString() + "</conic_w2>");
                writer.WriteLine(AddTab(4) + "<conic_axis>user_defined_dir</conic_axis>");
                writer.WriteLine(AddTab(4) + "<conic_user_dir x=\"0\" y=\"0\" z=\"-1\" />");
                writer.WriteLine(AddTab(3) + "</limits>");
            }
            writer.WriteLine((AddTab(2) + "</tool_axis>"));
            // SetSpindle runs after tool_axis closes and before the cycle closes, so its output
            // stays inside this cycle.
            SetSpindle(writer, ref fB);
            writer.WriteLine((AddTab(1) + "</cycle>"));
        }

        #endregion
    }
}
