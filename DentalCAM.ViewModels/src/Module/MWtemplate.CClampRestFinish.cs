/*
 * Writes one rest-finishing `<cycle type="finish">` XML element to the given writer, built from
 * the function block `fB`, the tool `Tool` and the work `W`. First it derives local 0/1 flags
 * (fitting, model fitting, sin bar, front cavity, HSM) and settles a single tilt limit, `maxTilt`.
 * In one case it hands the whole job to `Create_ConstantCusp5Sim` and returns before writing
 * anything. Otherwise it writes rates, tool, gouge check, general parameters, pattern, links, tool
 * axis and spindle in that fixed order. `maxTilt > 0` decides the 5-axis or 3-axis form of the
 * gouge-check strategy, the tolerance and the tool axis, so those sections stay consistent. The
 * locals `diameter`, `length` and `factor` are reused for unrelated quantities.
 */
namespace DentalCAM.ViewModels.Module
{
    using System;
    using System.IO;

    public static partial class MWtemplate
    {
        /// <summary>
        /// `Typ` is tested against 2, 5, 7 and 14 to pick branches. `Run` appears in the cycle
        /// name, and when it is above 1 it forces 3-axis output for fittings. `RZE` is used only as
        /// the clearance height for prosthetic-disk material, and is forwarded when the
        /// constant-cusp path takes over. `fB`, `Tool` and `W` are passed on by ref to helpers that
        /// may read or change them.
        /// </summary>
        private static void Create_CClamp_rest_finish(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W, ref float RZE, ref short Run)
        {
            float factor;
            string reverse;
            float diameter;
            float maxTilt;
            float length;
            // The flags start at 0 because the block that sets them is skipped when `Typ` is 5 or
            // 7, and they are then read that way by every later test.
            byte isFitting = 0;
            byte isModelFitting = 0;
            byte isSinBar = 0;
            float tiltOffset;
            byte hsmMode = 0;
            // Set only by the cavity scan below. Read only when choosing the containment offset
            // for fittings.
            byte hasFrontCavity;
            float pathSpacing;
            // The block name is read once here for the prefix test. Later tests fetch it from `fB`
            // again.
            string fbName = (string)fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName);
            // `Math.Min` keeps `Substring` in range for names shorter than seven characters. A
            // name starting with "R30_PC_" switches on HSM mode from the start, which later
            // selects the spline-based link set.
            if (fbName.Substring(0, Math.Min(7, fbName.Length)) == "R30_PC_")
            {
                hsmMode = 1;
            }
            // The three flags are derived only for `Typ` values other than 7 and 5. Each requires
            // the remaining-surface parameter to be 0. For example, Fitting=1, RemainingSurface=0,
            // SinBar=1 gives `isFitting`=1 and `isSinBar`=0, because sin bar also requires Fitting
            // to be 0.
            if ((Typ != 7) && (Typ != 5))
            {
                if ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 1) && (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0))
                {
                    isFitting = 1;
                }
                else
                {
                    isFitting = 0;
                }
                if ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 0) && (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0) && (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_SinBar)) == 1))
                {
                    isSinBar = 1;
                }
                else
                {
                    isSinBar = 0;
                }
                if ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_ModelFitting)) == 1) && (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 0))
                {
                    isModelFitting = 1;
                }
                else
                {
                    isModelFitting = 0;
                }
            }
            // `Typ` 14 counts as a fitting whatever the block parameters say. Because this follows
            // the block above, it overrides the 0 set there.
            if (Typ == 14)
            {
                isFitting = 1;
            }
            hasFrontCavity = 0;
            // Front cavities are looked for only with a grinding-strategy material on a fitting.
            // Fits are numbered from 1 to `C_NumFits`, so a count of 0 skips the loop. Any fit
            // reporting a front-tooth cavity sets the flag, and later fits cannot clear it.
            if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)) && (isFitting == 1))
            {
                int numFits = Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumFits));
                for (short fit = 1; fit <= numFits; fit++)
                {
                    if (W.GetIsFrontToothCavity(fit) == 1)
                    {
                        hasFrontCavity = 1;
                    }
                }
            }
            // Stays 0 (3-axis) unless one of the cases below raises it. Later cases can overwrite
            // earlier ones, so the order of these blocks matters.
            maxTilt = 0f;
            // Only a `Typ` 2 block with no predecessor tool diameter, a contour offset of 0 or
            // below, remaining surface 1 and tool type 1 starts from the engine's simultaneous
            // angle. Here `isFitting` is always 0, since it needs remaining surface 0 and `Typ` 2
            // is not 14. So the work-type and material checks below zero the angle whenever they
            // disallow 5-axis.
            if ((Typ == 2) && (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) == 0.0) && (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) <= 0.0) && (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 1.0) && (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.Typ)) == 1.0))
            {
                maxTilt = EngineSets.MaxAngleSimultaneous();
                if (!EngineSets.Is5AxEngine())
                {
                    maxTilt = 0f;
                }
                if ((FP.WorkTypeAllow5Ax(Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType))) == 0) && (isFitting == 0))
                {
                    maxTilt = 0f;
                }
                if ((Material.MatAllow5AxSim(Nesting.GetMaterialID(-1, true)) == 0) && (isFitting == 0))
                {
                    maxTilt = 0f;
                }
            }
            // IOP material takes the block's 5-axis release angle directly, without the engine
            // checks used elsewhere. A later override can still replace it.
            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1)
            {
                maxTilt = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_5axRelease));
            }
            else if ((maxTilt > 0f) && (isFitting == 0))
            {
                // This branch runs when no global 5-axis limit is set (value 0) or the engine does
                // not allow one. Without the work's `Imp_HasAx5sf` flag, tilting is dropped. With
                // it, the angle is clamped to the block's release angle.
                if ((Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.Ax5SimLimit].GetVal()) == 0.0) || !EngineSets.EngineAllows5AxLimit(0))
                {
                    if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_HasAx5sf)) == 0.0)
                    {
                        maxTilt = 0f;
                    }
                    else
                    {
                        // Example: an engine angle of 30 with a release of 20 becomes 20, and the
                        // constant-cusp cycle is written instead. A release of 0 leaves 0, and
                        // this method carries on with 3-axis output.
                        if (maxTilt > Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_5axRelease)))
                        {
                            maxTilt = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_5axRelease));
                        }
                        if (maxTilt > 0f)
                        {
                            // The delegate writes its own cycle, and the return skips everything
                            // below, including this method's `<cycle>` header. Callers therefore
                            // get exactly one cycle from either path.
                            Create_ConstantCusp5Sim(writer, ref fB, ref Tool, Typ, ref W, RZE, ref maxTilt);
                            return;
                        }
                    }
                }
            }
            // For fittings, the release angle applies whenever the engine reports any simultaneous
            // angle, even if earlier steps set 0. This check does not ask `Is5AxEngine`. Runs
            // after the first always use 3-axis.
            if (isFitting == 1)
            {
                if (EngineSets.MaxAngleSimultaneous() > 0f)
                {
                    maxTilt = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_5axRelease));
                }
                if (Run > 1)
                {
                    maxTilt = 0f;
                }
            }
            else if (Typ == 5)
            {
                maxTilt = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_5axRelease));
                if (!EngineSets.Is5AxEngine())
                {
                    maxTilt = 0f;
                }
                if ((FP.WorkTypeAllow5Ax(Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType))) == 0) && (isFitting == 0))
                {
                    maxTilt = 0f;
                }
                if ((Material.MatAllow5AxSim(Nesting.GetMaterialID(-1, true)) == 0) && (isFitting == 0))
                {
                    maxTilt = 0f;
                }
            }
            // Applied last, so it overrides every case above, the IOP and fitting angles included.
            // A 5-axis engine with the global limit setting at 1 and limit support never tilts
            // here.
            if (EngineSets.Is5AxEngine() && (Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Ax5SimLimit].GetVal()) == 1) && EngineSets.EngineAllows5AxLimit(0))
            {
                maxTilt = 0f;
            }
            // The attribute text carries its own leading space, so it can be spliced into the
            // direction and tilt-axis elements below. When empty, those elements are written with
            // no attribute.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                reverse = " reverse=\"true\"";
            }
            else
            {
                reverse = "";
            }
            // Opens the cycle closed at the end of the method. The name joins the block number and
            // the run number formatted by `Format.fctAddZeros`. Every write in between must keep
            // this nesting intact.
            writer.WriteLine(AddTab(1) + "<cycle name=\"" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number)?.ToString() + "_" + Format.fctAddZeros(Run.ToString(), 2) + "\" type=\"finish\">");
            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all use the same `X_VS` value after `FP.CheckHSCParameter`,
            // rounded to whole numbers. `Math.Round` rounds halves to even, so 1250.5 gives 1250.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round((double) FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round((double) FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round((double) FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_VS), ParameterAddresses.HK.FbMW.X_VS, ref fB), 0).ToString() + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");
            // The effective tool diameter is the tool diameter less a material allowance, chosen
            // by the first matching case. "_GES_" names win even over fittings. The rest allowance
            // is the only one taken twice: with D=1.0 and an allowance of 0.02, the result is
            // 0.96.
            if (((string)fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName)).Contains("_GES_"))
            {
                diameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_GES();
            }
            else if (isFitting == 1)
            {
                diameter = (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Kav()) - Mill.mGS.FittingMeasurementManKon;
            }
            else if (Typ == 5)
            {
                // For `Typ` 5, tools under 1 use the anti-rotation allowance and larger tools use
                // the drill allowance. For materials 246 and 247, the listed block names override
                // this choice. Any other name keeps the diameter-based result.
                if (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) < 1f)
                {
                    diameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_AntiRotationProtection();
                }
                else
                {
                    diameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Drill();
                }
                if ((Nesting.GetMaterialID(-1, true) == 246) || (Nesting.GetMaterialID(-1, true) == 247))
                {
                    string blockName = fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString();
                    if ((blockName == "R20_BNG_180") || (blockName == "R20_BNG_0") || (blockName == "R10_BNG_180") || (blockName == "R10_BNG_0") || (blockName == "S10_BNG_0"))
                    {
                        diameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Drill();
                    }
                    else if ((blockName == "S20_BNG_180") || (blockName == "S10_BNG_180") || (blockName == "S06_BNG_180"))
                    {
                        diameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_AntiRotationProtection();
                    }
                }
            }
            else if (isModelFitting == 1)
            {
                diameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_MP();
            }
            else if ((Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 2) && (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1))
            {
                diameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Inlay();
            }
            else if ((Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 10) && (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1))
            {
                diameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmAVeneer();
            }
            else if ((fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Substring(fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Length - 4, 4) == "_PSM") && (Material.MaterialIsProteticDisk(Nesting.GetMaterialID(-1, true)) == 1))
            {
                diameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.ProteticDiskShellMeasurement();
            }
            else
            {
                diameter = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) - Material.GetAmA_Rest() * 2f;
            }
            // Tilted cycles pass an extra offset to `DefineTool`: 0.5 for fittings and 1.5
            // otherwise. 3-axis cycles pass 0.
            if (maxTilt > 0f)
            {
                if (isFitting == 1)
                {
                    tiltOffset = 0.5f;
                }
                else
                {
                    tiltOffset = 1.5f;
                }
            }
            else
            {
                tiltOffset = 0f;
            }
            // `diameter` is passed by ref. Anything `DefineTool` writes lands between the
            // feed-rate block and the gouge check.
            DefineTool(writer, ref Tool, ref fB, ref diameter, tiltOffset);
            // The gouge check always enables flute, shaft, arbor and holder checks against the
            // coping surface. The `check_surf` lines that follow add further surfaces under the
            // conditions shown.
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_holder>true</check_holder>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_SB_On)) == 1.0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
            }
            // IOP material checks a surface that depends on whether exactly one prosthetic-disk
            // job is counted. Otherwise the wing surface is added only for tilted cycles that are
            // not `Typ` 5 or 7 and none of sin bar, fitting or model fitting.
            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1)
            {
                if (Mill.mGS.ProtDiskJobCount == 1)
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>STL_IOB1</check_surf>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>STL_IOT0</check_surf>");
                }
            }
            else if ((maxTilt != 0f) && (Typ != 7) && (Typ != 5) && (isSinBar == 0) && (isFitting == 0) && (isModelFitting == 0))
            {
                writer.WriteLine(AddTab(3) + "<check_surf>wing</check_surf>");
            }
            // Pins are checked only for ordinary (non-5, non-7, non-fitting) cycles on materials
            // that are not prefab without a bar. Bbgr also needs a fixed-bar material.
            if ((Typ != 7) && (Typ != 5) && (isFitting == 0) && (isModelFitting == 0) && (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0))
            {
                writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
            }
            if ((Material.MaterialHasFixBar(Nesting.GetMaterialID(-1, true)) == 1) && (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0))
            {
                writer.WriteLine(AddTab(3) + "<check_surf>Bbgr</check_surf>");
            }
            // Drops are always checked. The open blank collision check is skipped only for the
            // Prefab and BlockGrinding strategy types.
            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");
            if ((Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)) != ParameterAddresses.CAMStrategyType.Prefab) && (Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)) != ParameterAddresses.CAMStrategyType.BlockGrinding))
            {
                writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_open</check_surf>");
            }
            // `AddSV` gets the writer between the surface list and the collision strategy, so its
            // output lands inside `gouge_check`.
            AddSV(writer);
            // Tilted cycles tilt away on collision, with the limit taken from `maxTilt`. The text
            // ".166" is appended to the angle's string, so 20 becomes "20.166". 3-axis cycles
            // retract along the tool axis instead.
            if (maxTilt > 0f)
            {
                writer.WriteLine(AddTab(3) + "<strategy>tilt_tool_away</strategy>");
                writer.WriteLine(AddTab(3) + "<type>3axis_to_5axis</type>");
                writer.WriteLine(AddTab(3) + "<max_tilt_angle>" + maxTilt.ToString() + ".166</max_tilt_angle>");
                writer.WriteLine(AddTab(3) + "<project_to_undercuts>true</project_to_undercuts>");
                writer.WriteLine(AddTab(3) + "<desired_tilt_angle>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Desired_5Ax_Angle)) + "</desired_tilt_angle>");
                writer.WriteLine(AddTab(3) + "<tilt_for_collfree_zones>true</tilt_for_collfree_zones>");
                writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
                writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
                writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");
                writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");
            }
            // Shaft clearance is always 0, and the arbor clearance varies. `Typ` 5 gets 0.4.
            // Fittings with a positive contour offset get 0.2. Otherwise tapered tools (ConeStart
            // > 0) thinner than 0.5 get 0.01, and all others get 0.2.
            if (Typ == 5)
            {
                writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.4</clearance_arbor>");
            }
            else if ((isFitting == 1) && (Convert.ToDouble(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) > 0.0))
            {
                writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<clearance_shaft>0</clearance_shaft>");
                if ((Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.ConeStart)) > 0.0) && (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) < 0.5))
                {
                    writer.WriteLine(AddTab(3) + "<clearance_arbor>0.01</clearance_arbor>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
                }
            }
            // The gouge tolerance uses mode 0 when tilted and mode 1 when 3-axis. The
            // `cut_tolerance` below always uses mode 0.
            if (maxTilt > 0f)
            {
                writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</tolerance>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            }
            writer.WriteLine(AddTab(2) + "</gouge_check>");
            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // The machining offset is the block's contour offset plus the material's general
            // offset. For example, 0.05 + 0.02 writes 0.07.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + "</offset>");
            // This reads the raw `X_M_Fitting` parameter, not `isFitting`. So `Typ` 14 or the
            // remaining-surface setting do not affect which machined surface is named.
            if ((Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1) && (Mill.mGS.ProtDiskJobCount == 1) && (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 1))
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>STL_IOBKA</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            else
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>coping</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            AddSonderMachining_Proficad(writer, ref fB, 0);
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + reverse + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + reverse + "/>");
            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");
            writer.WriteLine(AddTab(2) + "<pattern>");
            // The path spacing goes through three steps: the block value, a material-specific
            // adjustment by ref (which also knows whether this is a fitting), then
            // `CheckHSCParameter`. The result is re-parsed from its string in the current culture.
            // It feeds stepover, depth step, the HSM scale factors and the start shift.
            pathSpacing = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathSpacing));
            Material.CheckPathSpacingFinishing(Nesting.GetMaterialID(-1, true), ref pathSpacing, isFitting, ref W, ref fB);
            pathSpacing = float.Parse(FP.CheckHSCParameter(pathSpacing, ParameterAddresses.HK.FbMW.X_PathSpacing, ref fB).ToString());
            // The empty-string test comes before `Convert.ToInt32`, so an empty fit count is
            // accepted instead of failing the conversion. Model fittings with a count that is
            // empty or above 0 get a Z-level pattern and no other type line.
            if ((isModelFitting == 1) && (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits) != null) && ((W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits).ToString() == "") || (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits)) > 0)))
            {
                writer.WriteLine(AddTab(3) + "<type>ZLevel</type>");
            }
            else if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)) || (hsmMode == 1))
            {
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_2_D_Offsetstrategie)) == 1)
                {
                    writer.WriteLine(AddTab(3) + "<type>Projectcurves</type>");
                    writer.WriteLine(AddTab(3) + "<curves_type>Offset</curves_type>");
                }
                else if ((UseHSM == 1) || (hsmMode == 1))
                {
                    float parsed;
                    // Non-fittings need both Z+ and Z- path distances present, parseable and
                    // positive. The `TryParse` calls guard the `Convert.ToSingle` calls, and
                    // `parsed` itself is discarded. Passing switches HSM mode on, which selects
                    // the spline link set further down.
                    if ((isFitting == 0) && (fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZp) != null) && (fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm) != null) && float.TryParse(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZp).ToString(), out parsed) && float.TryParse(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm).ToString(), out parsed) && (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZp)) > 0f) && (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm)) > 0f))
                    {
                        hsmMode = 1;
                        writer.WriteLine(AddTab(3) + "<hsm_cuts_only>true</hsm_cuts_only>");
                        writer.WriteLine(AddTab(3) + "<high_speed_mode>true</high_speed_mode>");
                        // The scale factors are the distance divided by the path spacing, rounded
                        // to three decimals. For example, Z+ 0.05 with spacing 0.1 gives 0.5. The
                        // up factor uses the raw Z+ value, while the down factor first passes Z-
                        // through `CheckHSCParameter`. A path spacing of 0 makes the factors
                        // infinite.
                        factor = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZp));
                        factor = (float) Math.Round((double) (factor / pathSpacing), 3);
                        writer.WriteLine(AddTab(3) + "<hsm_cc_up_scale_factor>" + SetDecPunkt(factor) + "</hsm_cc_up_scale_factor>");
                        factor = Convert.ToSingle(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm), ParameterAddresses.HK.FbMW.X_PathDistanceZm, ref fB));
                        factor = (float) Math.Round((double) (factor / pathSpacing), 3);
                        writer.WriteLine(AddTab(3) + "<hsm_cc_down_scale_factor>" + SetDecPunkt(factor) + "</hsm_cc_down_scale_factor>");
                        // The filter length scales with the tool diameter D. With D=1 it is 0.6
                        // for a positive contour offset, and otherwise 0.5. Individual crowns cut
                        // at angle 1 with an indication type below 2 get 2.
                        if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) > 0f)
                        {
                            length = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * 0.6f;
                        }
                        else
                        {
                            length = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * 0.5f;
                            if ((Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) < 2f) && (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_IsIndividualCrown)) == 1) && (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1))
                            {
                                length = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) * 2f;
                            }
                        }
                        writer.WriteLine(AddTab(3) + "<hsm_filter_length>" + SetDecPunkt(length) + "</hsm_filter_length>");
                    }
                }
                float bottomRadius;
                // This is outside the preceding if/else, so it also runs when the 2D offset
                // strategy was chosen. `bottomRadius` is only the parse target; the value written
                // is Z- after `CheckHSCParameter`. The boundary height is written as the literal
                // text `%OBH%`.
                if ((isFitting == 1) && (fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm) != null) && float.TryParse(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm).ToString(), out bottomRadius))
                {
                    hsmMode = 1;
                    writer.WriteLine(AddTab(3) + "<high_speed_mode>true</high_speed_mode>");
                    writer.WriteLine(AddTab(3) + "<hsm_offset3d_boundary_height>%OBH%</hsm_offset3d_boundary_height>");
                    writer.WriteLine(AddTab(3) + "<hsm_offset3d_bottom_radius>" + SetDecPunkt(FP.CheckHSCParameter(fB.GetParameter(ParameterAddresses.HK.FbMW.X_PathDistanceZm), ParameterAddresses.HK.FbMW.X_PathDistanceZm, ref fB)) + "</hsm_offset3d_bottom_radius>");
                }
                // In this branch, the pattern type line comes after any HSM options. Both this and
                // the plain branch below name the type from `X_Typ`.
                writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ))) + "</type>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ))) + "</type>");
            }
            // The same spacing serves as both stepover and depth step.
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(pathSpacing) + "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(pathSpacing) + "</depth_step>");
            writer.WriteLine(AddTab(3) + "<start_point>");
            writer.WriteLine(AddTab(4) + "<selection_type>use_none</selection_type>");
            // `diameter` is reused here as the start-point shift: twice the spacing, capped at
            // 0.8. For example, spacing 0.3 gives 0.6, and 0.5 gives 1.0, capped to 0.8. `Typ` 5
            // always uses 0.2.
            diameter = pathSpacing * 2f;
            if (diameter > 0.8)
            {
                diameter = 0.8f;
            }
            if (Typ == 5)
            {
                diameter = 0.2f;
            }
            writer.WriteLine(AddTab(4) + "<shift_value>" + SetDecPunkt(diameter) + "</shift_value>");
            writer.WriteLine(AddTab(3) + "</start_point>");
            // `Typ` 5 offsets containment C by the block's 2D curve offset. `Typ` 7 uses half the
            // tool diameter less 0.15, so D=1 gives 0.35. Neither gets silhouette or rest-finish
            // settings.
            if ((Typ == 5) || (Typ == 7))
            {
                if (Typ == 5)
                {
                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>C</name>");
                    writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)) + "</offset>");
                    writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>C</name>");
                    writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2f - 0.15) + "</offset>");
                    writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");
                }
            }
            else
            {
                // Blocks flagged for remaining surface use 3D containment, unless `Typ` is 14.
                // `Typ` 14 falls through to the fitting branch because of its own `Typ` test. If
                // no branch matches, no containment is written.
                if ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_RemainingSurface)) == 1) && (Typ != 5) && (Typ != 14))
                {
                    writer.WriteLine(AddTab(3) + "<containment_3d>");
                    writer.WriteLine(AddTab(4) + "<name>C</name>");
                    writer.WriteLine(AddTab(4) + "<type_finish>true</type_finish>");
                    writer.WriteLine(AddTab(3) + "</containment_3d>");
                }
                else if ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_Fitting)) == 1) || (Typ == 14))
                {
                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>C</name>");
                    // The front-cavity flag is set only for grinding-material fittings. For those,
                    // "R26_CAV_180_FZ" blocks use a fixed 0.8 offset and other blocks use 0. Every
                    // other fitting takes the 2D curve offset.
                    if ((fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString() == "R26_CAV_180_FZ") && (hasFrontCavity == 1))
                    {
                        writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(0.8) + "</offset>");
                    }
                    else if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)) && (hasFrontCavity == 1))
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
                else if ((Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_M_ModelFitting)) == 1) && (W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits) != null) && ((W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits).ToString() == "") || (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.C_NumModelFits)) > 0)))
                {
                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>C</name>");
                    writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)) + "</offset>");
                    writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");
                }
                else if (isSinBar == 1)
                {
                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>B01</name>");
                    length = (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) / 2f) + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_ContourOffset)) + Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Offset2DCurve)) + 0.1f;
                    writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(length) + "</offset>");
                    writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");
                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>SH</name>");
                    length = (Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D)) + 0.5f) * 1f;
                    writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(length) + "</offset>");
                    writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");
                }
                // Rest finishing is turned on only when a predecessor tool diameter above 0 is
                // given, and that diameter is written as the big tool.
                if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) > 0f)
                {
                    writer.WriteLine(AddTab(3) + "<rest_finish>true</rest_finish>");
                    writer.WriteLine(AddTab(3) + "<rest_finish_big_dia>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) + "</rest_finish_big_dia>");
                    string cornerRadius;
                    // A null or empty corner radius is treated as "0", so float.TryParse below
                    // always receives text.
                    if ((fB.GetParameter(ParameterAddresses.HK.FbMW.X_CornerradiusVG) == null) || (fB.GetParameter(ParameterAddresses.HK.FbMW.X_CornerradiusVG).ToString() == ""))
                    {
                        cornerRadius = "0";
                    }
                    else
                    {
                        cornerRadius = fB.GetParameter(ParameterAddresses.HK.FbMW.X_CornerradiusVG).ToString();
                    }
                    float cornerRadiusValue;
                    // A positive numeric corner radius is written as given. Failing that, the OEM
                    // 5-axis strategy switch writes half the predecessor diameter (2.0 gives 1.0).
                    // Otherwise no corner radius element appears.
                    if (float.TryParse(cornerRadius, out cornerRadiusValue) && (cornerRadiusValue > 0f) && IsNumber(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CornerradiusVG)))
                    {
                        writer.WriteLine(AddTab(3) + "<rest_finish_big_corner_radius>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CornerradiusVG)) + "</rest_finish_big_corner_radius>");
                    }
                    else if (OEM.Instance.OEMnew5AxStrategieOn() == 1)
                    {
                        writer.WriteLine(AddTab(3) + "<rest_finish_big_corner_radius>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) / 2f) + "</rest_finish_big_corner_radius>");
                    }
                    writer.WriteLine(AddTab(3) + "<rest_finish_expand_rest_area>1.3</rest_finish_expand_rest_area>");
                    writer.WriteLine(AddTab(3) + "<to_center>from_center</to_center>");
                }
                // Silhouette settings are written for every cycle other than `Typ` 5 and 7.
                writer.WriteLine(AddTab(3) + "<silhouette>true</silhouette>");
                writer.WriteLine(AddTab(3) + "<silhouette_mode>tool_contact</silhouette_mode>");
                writer.WriteLine(AddTab(3) + "<silhouette_offset>-2.0</silhouette_offset>");
            }
            // An empty end angle is tested first, so `Convert.ToSingle` is not reached for it.
            // Either an empty or a positive end angle writes a range from 0 to that value.
            if ((fB.GetParameter(ParameterAddresses.HK.FbMW.X_AngleEnd).ToString() == "") || (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_AngleEnd)) > 0f))
            {
                writer.WriteLine(AddTab(3) + "<angles>");
                writer.WriteLine(AddTab(4) + "<start>" + SetDecPunkt(0) + "</start>");
                writer.WriteLine(AddTab(4) + "<end>" + SetDecPunkt(fB.GetParameter(ParameterAddresses.HK.FbMW.X_AngleEnd)) + "</end>");
                writer.WriteLine(AddTab(4) + "<range>inside</range>");
                writer.WriteLine(AddTab(4) + "<trim>false</trim>");
                writer.WriteLine(AddTab(3) + "</angles>");
            }
            // Indication type 7 always uses cut order 2. Any other type takes the block's own
            // setting.
            if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 7)
            {
                writer.WriteLine(AddTab(3) + "<cut_order>" + GetCutOrderText(2) + "</cut_order>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<cut_order>" + GetCutOrderText(Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_CutOrder))) + "</cut_order>");
            }
            // Non-IOP fittings cut in a spiral, and "RestTiefe" blocks cut zigzag. Everything else
            // is one-way, and the direction is set below.
            if ((isFitting == 1) && (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 0))
            {
                writer.WriteLine(AddTab(3) + "<cut_method>spiral</cut_method>");
            }
            else if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("RestTiefe"))
            {
                writer.WriteLine(AddTab(3) + "<cut_method>zigzag</cut_method>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<cut_method>one_way</cut_method>");
            }
            // The mill-direction setting maps in opposite ways. For fittings, model fittings and
            // `Typ` 5, a value of 0 writes conventional. For other blocks, 0 writes climb.
            // "RestTiefe" blocks get no direction, since they cut zigzag.
            if ((isFitting == 1) || (isModelFitting == 1) || (Typ == 5))
            {
                if (FP.GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW.Milldirection) == 0f)
                {
                    writer.WriteLine(AddTab(3) + "<one_way_dir>conventional</one_way_dir>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<one_way_dir>climb</one_way_dir>");
                }
            }
            else if (!fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("RestTiefe"))
            {
                // The `int` cast truncates, so a setting of 0.7 counts as 0 here and writes climb.
                if ((int) FP.GetGeneralParameters(ParameterAddresses.HK.FbGeneralMW.Milldirection) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<one_way_dir>climb</one_way_dir>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<one_way_dir>conventional</one_way_dir>");
                }
            }
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_MillFlatlands)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<machine_flatlands>true</machine_flatlands>");
            }
            // "RestTiefe" heights run from half the blank height less the cutting-edge length plus
            // 0.6, down to 1 below the blank bottom. For example, height 20 and edge length 8 give
            // 2.6 to -11.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_FBName).ToString().Contains("RestTiefe"))
            {
                float heightStart = (Nesting.GetHeight() / 2f) - Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.LCuttingEdge)) + 0.6f;
                writer.WriteLine(AddTab(3) + "<heights start=\"" + SetDecPunkt(heightStart) + "\" end=\"" + SetDecPunkt((Nesting.GetHeight() / -2f) - 1f) + "\"/>");
            }
            // A second heights element is written when this condition also holds. It runs from the
            // blank's half height down to -1.
            if ((Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 2) && (Material.MaterialIsProsthesesNBA(Nesting.GetMaterialID(-1, true)) == 1) && (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.D)) < 2.2))
            {
                writer.WriteLine(AddTab(3) + "<heights start=\"" + SetDecPunkt(Nesting.GetHeight() / 2f) + "\" end=\"" + SetDecPunkt(-1) + "\"/>");
            }
            writer.WriteLine(AddTab(2) + "</pattern>");
            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            writer.WriteLine(AddTab(5) + "<height_definition>user_defined</height_definition>");
            // Prosthetic-disk material uses `RZE` as the clearance height. Other materials take
            // the complete height line from `DefaultClearence_CClamp` with 50 as its second
            // argument.
            if (Material.MaterialIsProteticDisk(Nesting.GetMaterialID(-1, true)) == 1)
            {
                writer.WriteLine(AddTab(5) + "<height>" + SetDecPunkt(RZE) + "</height>");
            }
            else
            {
                writer.WriteLine(AddTab(5) + DefaultClearence_CClamp(Typ, 50f));
            }
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + reverse + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            // `KeepOrientation` supplies the whole line for the given `Typ`. The rapid, feed and
            // air distances after it are fixed.
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>0.5</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.5</feed>");
            writer.WriteLine(AddTab(4) + "<air>2</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</first_entry>");
            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");
            // `hsmMode` is final here: set from the name prefix, the HSM cut settings or the
            // fitting bottom radius. Without HSM, small gaps and slice links use feed distance, or
            // the clearance area for sin bars. Large slice links go direct only for `Typ` 7 when
            // neither the left-material-level setting nor sin bar applies.
            if (hsmMode == 0)
            {
                writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
                writer.WriteLine(AddTab(4) + "<small>");
                if (isSinBar == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else
                {
                    writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
                }
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                factor = 1f;
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(factor) + "</size>");
                writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
                writer.WriteLine(AddTab(3) + "<links_between_slice>");
                writer.WriteLine(AddTab(4) + "<small>");
                if (isSinBar == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else
                {
                    writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
                }
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_LeftMaterialLevel)) == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else if (isSinBar == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else if (Typ == 7)
                {
                    writer.WriteLine(AddTab(5) + "<type>direct</type>");
                }
                else
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                writer.WriteLine(AddTab(4) + "</large>");
                factor = 1f;
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(factor) + "</size>");
                writer.WriteLine(AddTab(3) + "</links_between_slice>");
                // Without HSM, small pass links are splines except for sin bars. Large pass links
                // use the clearance area in every case, with gap size 1.5.
                writer.WriteLine(AddTab(3) + "<links_between_pass>");
                writer.WriteLine(AddTab(4) + "<small>");
                if (isSinBar == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else
                {
                    writer.WriteLine(AddTab(5) + "<type>spline</type>");
                }
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                if ((isSinBar == 1) || (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_LeftMaterialLevel)) == 1))
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else if (Typ == 7)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                writer.WriteLine(AddTab(4) + "</large>");
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(1.5) + "</size>");
                writer.WriteLine(AddTab(3) + "</links_between_pass>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
                writer.WriteLine(AddTab(4) + "<small>");
                writer.WriteLine(AddTab(5) + "<type>spline</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                factor = 2f;
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_LeftMaterialLevel)) == 1)
                {
                    factor = 1f;
                }
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(factor) + "</size>");
                writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
                writer.WriteLine(AddTab(3) + "<links_between_slice>");
                writer.WriteLine(AddTab(4) + "<small>");
                writer.WriteLine(AddTab(5) + "<type>spline</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                factor = 2f;
                if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_LeftMaterialLevel)) == 1)
                {
                    factor = 1f;
                }
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(factor) + "</size>");
                writer.WriteLine(AddTab(3) + "</links_between_slice>");
                writer.WriteLine(AddTab(3) + "<links_between_pass>");
                writer.WriteLine(AddTab(4) + "<small>");
                writer.WriteLine(AddTab(5) + "<type>spline</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                writer.WriteLine(AddTab(4) + "<size>1.5</size>");
                writer.WriteLine(AddTab(3) + "</links_between_pass>");
            }
            writer.WriteLine(AddTab(2) + "</link>");
            writer.WriteLine(AddTab(2) + "<tool_axis>");
            writer.WriteLine(AddTab(3) + "-");
            // The tool axis uses the same tilt test as the gouge check. The fixed axis limits are
            // written only when the engine is not 5-axis. That can only happen with a positive
            // tilt through the IOP or fitting cases, since the other cases zero `maxTilt` on such
            // engines.
            if (maxTilt > 0f)
            {
                writer.WriteLine(AddTab(3) + "<out_type>5axis</out_type>");
                writer.WriteLine(AddTab(3) + "<tilt_strategy>fixed_angle</tilt_strategy>");
                writer.WriteLine(AddTab(3) + "<tilt_angle>0</tilt_angle>");
                writer.WriteLine(AddTab(3) + "<tilt_axis name=\"I\"" + reverse + "/>");
                writer.WriteLine(AddTab(3) + "<tilt_axis_type>line</tilt_axis_type>");
                if (!EngineSets.Is5AxEngine())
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
            // Spindle settings are written last, just before the cycle element is closed.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }
    }
}
