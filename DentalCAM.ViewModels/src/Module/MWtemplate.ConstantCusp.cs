/*
 * Writes one constant-cusp finishing cycle as XML lines to a StreamWriter for a single machining
 * step. It draws on the step parameters in fB, the tool in Tool, the work data in W, and global
 * material, nesting and engine settings. First it derives the flags MIRROR, ReverseSide,
 * ReverseSideWave, WithWing, isRight and anyCavity, plus a 5-axis tilt angle, and it may hand the
 * whole cycle to Create_ConstantCusp5Sim and return. Otherwise it writes, in a fixed order, the
 * cycle header, rates, tool definition, gouge checks, machining surfaces, pattern, links, tool
 * axis and spindle, then closes the cycle element. The flags computed at the top steer most of the
 * later blocks.
 */
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using HK = DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using System;
using System.Linq;
using System.IO;
using System.Globalization;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        #region "-- Constant Cuspt --"

        /// <summary>
        /// Typ selects the cycle variant: the values 2, 5, 7 and 14 get special handling below, and
        /// any other value takes the default branches. Run is read for the cycle name and to stop
        /// tilting after the first run of a mirrored step. This method never assigns Run or RZE.
        /// RZE is only written as the clearance height for prosthetic-disk materials and is passed
        /// by value to the simultaneous variant.
        /// </summary>
        private static void Create_ConstantCusp(StreamWriter writer, ref FB fB, ref Tool Tool, short Typ, ref Work W, ref float RZE, ref short Run)
        {
            // EL is scratch space reused for several unrelated numbers: the HSM scale factors, the
            // B01 and SH containment offsets and the link sizes.
            float EL = 0;
            string sAngle;
            // sClearing first holds the tool diameter minus a material allowance and is handed to
            // DefineTool. The grinding block further down then overwrites it with a UBG surface
            // shift.
            float sClearing = 0;
            float d = 0;
            // These byte flags act as booleans holding 0 or 1. They are only derived for Typ
            // values other than 5 and 7, so for those two types they stay 0.
            byte MIRROR = 0;
            byte ReverseSide = 0;
            byte ReverseSideWave = 0;
            float corner = 0;
            float spindleN = 0;
            short iFit;

            // finP is reused several times: as the DefineTool argument, the HSM filter length, the
            // start-point shift and a temporary offset for the hole containment.
            float finP;
            float firstStartP;
            string tFBn = "";
            // isRight starts at 1 only for step names with the R30_PC_ prefix, and the pattern
            // section can later raise it to 1. While it is 1, the link section writes the spline
            // link set instead of the feed-distance set.
            byte isRight = 0;
            // Math.Min keeps Substring in range. A name shorter than seven characters is compared
            // whole and fails the match instead of throwing.
            if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Substring(0, Math.Min(7, Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Length)) == "R30_PC_")
            {
                isRight = 1;
            }

            byte WithWing = 0;
            // Any positive predecessor tool diameter counts as a wing. WithWing adds a shifted
            // wing gouge surface and marks the blank as a rest-stock surface.
            if (Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_DPredecessorWZG)) > 0) { WithWing = 1; }
            // Typ 7 and Typ 5 skip this derivation entirely, so for them MIRROR, ReverseSide and
            // ReverseSideWave all remain 0.
            if ((Typ != 7) && (Typ != 5))
            {
                // MIRROR needs fitting on and remaining surface off. The single & evaluates both
                // conversions even when the first comparison is false.
                if ((Convert.ToInt32(fB.GetParameter(FbMW.X_M_Fitting)) == 1) & (Convert.ToInt32(fB.GetParameter(FbMW.X_M_RemainingSurface)) == 0))
                {
                    MIRROR = 1;
                }
                else
                {
                    MIRROR = 0;
                }

                // ReverseSideWave needs fitting off, so it is never 1 together with a MIRROR
                // derived here. Only the Typ 14 override below can combine the two.
                if ((Convert.ToInt32(fB.GetParameter(FbMW.X_M_Fitting)) == 0) & (Convert.ToInt32(fB.GetParameter(FbMW.X_M_RemainingSurface)) == 0) & (Convert.ToInt32(fB.GetParameter(FbMW.X_M_SinBar)) == 1))
                {
                    ReverseSideWave = 1;
                }
                else
                {
                    ReverseSideWave = 0;
                }

                // ReverseSide depends on model fitting rather than fitting, so it can be 1 at the
                // same time as MIRROR.
                if ((Convert.ToInt32(fB.GetParameter(FbMW.X_M_ModelFitting)) == 1) & (Convert.ToInt32(fB.GetParameter(FbMW.X_M_RemainingSurface)) == 0))
                {
                    ReverseSide = 1;
                }
                else
                {
                    ReverseSide = 0;
                }
            }

            // Typ 14 forces MIRROR on after the derivation, whatever the fitting parameters say.
            if (Typ == 14) { MIRROR = 1;}

            byte anyCavity = 0;
            // anyCavity is only searched for when the material uses the grinding strategy and
            // MIRROR is set. It later chooses the offset of the C containment for fitted steps.
            if ((Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true))) & (MIRROR == 1))
            {
                // Fits are numbered from 1 to C_NumFits inclusive. With a count of 0 the loop body
                // never runs and anyCavity stays 0; a single front-tooth cavity is enough to set
                // it.
                for (iFit = 1; iFit <= Convert.ToInt32(W.GetParameter(WorkConstants.C_NumFits)); iFit++)
                {
                    if (W.GetIsFrontToothCavity(iFit) == 1) { anyCavity = 1; }
                }
            }

            /* 5AX EINSTELLUNG */
            float Give5axAngle = 0;
            // The first candidate tilt angle applies only to a Typ 2 step with no predecessor
            // tool, no positive contour offset, remaining surface on and tool type 1.
            if ((Typ == 2) && (Convert.ToDouble(fB.GetParameter(FbMW.X_DPredecessorWZG)) == 0) && (Convert.ToDouble(fB.GetParameter(FbMW.X_ContourOffset)) <= 0 ) && (Convert.ToDouble(fB.GetParameter(FbMW.X_M_RemainingSurface)) == 1) && (Convert.ToDouble(Tool.GetParameter(HK.T.Typ)) == 1))
            {
                // Each check in this block can only reset this starting value to 0; none of them
                // raises it again.
                Give5axAngle = EngineSets.MaxAngleSimultaneous(); // bei allen finish fräsungen bis auf Keilbolzen immer erlaubter simulaten Winkel setzen
                if (EngineSets.Is5AxEngine() == false)
                {
                    Give5axAngle = 0;
                }
                // With Typ 2 and remaining surface 1, MIRROR is 0 at this point, so the work-type
                // and material gates always apply in this block.
                if (FP.WorkTypeAllow5Ax(Convert.ToInt16(W.GetParameter(WorkConstants.Imp_IndicationType))) == 0 && MIRROR == 0)
                {
                    Give5axAngle = 0;
                }
                if (Material.MatAllow5AxSim(Nesting.GetMaterialID(-1, true)) == 0 && MIRROR == 0)
                {
                    Give5axAngle = 0;
                }
            }

            // For IOP materials the angle comes only from X_5axRelease and replaces whatever was
            // derived above. Text that does not parse as a float gives 0.
            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1)
            {
                if (!float.TryParse(Convert.ToString(fB.GetParameter(FbMW.X_5axRelease)), out Give5axAngle))
                {
                    Give5axAngle = 0;
                }
            }
            else
            {
                // For other materials, a positive unmirrored angle is checked against the global
                // simultaneous-limit setting. The nested branch runs only when that setting is 0
                // or the engine cannot apply a 5-axis limit.
                if (Give5axAngle > 0 && MIRROR == 0)
                {
                    if ((Convert.ToDouble(GlobalV.S[(int)Set.Ax5SimLimit].GetVal()) == 0) ||
                        (EngineSets.EngineAllows5AxLimit(0) == false))  // 5-Asystem kann kein 5-axial Limiting
                    {
                        // Work without the Imp_HasAx5sf flag gets no tilt at all in this case.
                        if (Convert.ToDouble(W.GetParameter(WorkConstants.Imp_HasAx5sf)) == 0)
                        {
                            Give5axAngle = 0;
                        }
                        else
                        {
                            // The angle is capped by the step's release value. For example, an
                            // engine maximum of 30 with X_5axRelease 20 leaves 20.
                            if (Give5axAngle > Convert.ToSingle(fB.GetParameter(FbMW.X_5axRelease)))
                            {
                                Give5axAngle = Convert.ToSingle(fB.GetParameter(FbMW.X_5axRelease));
                            }
                            if (Give5axAngle > 0)
                            {
                                // A remaining positive angle hands the whole cycle to the
                                // simultaneous variant, which receives the same writer and
                                // references. This method then returns without writing anything of
                                // its own; it is the only early exit.
                                Create_ConstantCusp5Sim(writer, ref fB, ref Tool, Typ, ref W, RZE, ref Give5axAngle);
                                return;
                            }
                        }
                    }
                }
            }

            // For mirrored steps, the release value replaces the angle only when the engine
            // reports a positive simultaneous maximum. Otherwise the value from the blocks above
            // is kept.
            if (MIRROR == 1)
            {
                if (EngineSets.MaxAngleSimultaneous() > 0)
                {
                    Give5axAngle = Convert.ToSingle(fB.GetParameter(FbMW.X_5axRelease));
                }

                // Only the first run of a mirrored step may tilt: Run 2 and above are forced back
                // to 3-axis.
                if (Run > 1)
                {
                    Give5axAngle = 0;
                }
            }
            else
            {
                // Unmirrored Typ 5 steps take the release value directly and then pass the same
                // engine, work-type and material gates as the first block. The MIRROR tests inside
                // are always true here.
                if (Typ == 5)
                {
                    Give5axAngle = Convert.ToSingle(fB.GetParameter(FbMW.X_5axRelease));
                    if (EngineSets.Is5AxEngine() == false)
                    {
                        Give5axAngle = 0;
                    }
                    if (FP.WorkTypeAllow5Ax(Convert.ToInt16(W.GetParameter(WorkConstants.Imp_IndicationType))) == 0 && MIRROR == 0)
                    {
                        Give5axAngle = 0;
                    }
                    if (Material.MatAllow5AxSim(Nesting.GetMaterialID(-1, true)) == 0 && MIRROR == 0)
                    {
                        Give5axAngle = 0;
                    }
                }
            }

            // This final override wins over every branch above. On a 5-axis engine with the
            // simultaneous-limit setting at 1 and limit support, the cycle stays at angle 0.
            if (EngineSets.Is5AxEngine() && (Convert.ToInt32(GlobalV.S[(int)Set.Ax5SimLimit].GetVal()) == 1) &&
                EngineSets.EngineAllows5AxLimit(0))
            {
                Give5axAngle = 0;
            }

            /* ENDE 5AX EINSTELLUNG */



            if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1)
            {
                // The reverse attribute is appended later to the machining direction, the tool
                // direction and the clearance direction, so one X_Angle value flips all three.
                sAngle = " reverse=\"true\"";
            }
            else
            {
                sAngle = "";
            }


            // && binds tighter than ||, so Typ 14 alone gets the finish type, while Typ 2 also
            // needs MIRROR or ReverseSide. Typ 7 and Typ 5 get the finish type in the next branch,
            // and every other case omits the type attribute.
            if ((Typ == 2) && ((MIRROR == 1) || (ReverseSide == 1)) || (Typ == 14))
            {
                // The cycle name joins X_Number, an underscore and Run formatted by
                // Format.fctAddZeros with argument 2.
                writer.WriteLine(AddTab(1) + "<cycle name=\"" + Convert.ToString(fB.GetParameter(FbMW.X_Number)) + "_" + Format.fctAddZeros(Convert.ToString(Run), 2) + "\" type=\"finish\">");
            }
            else
            {
                if ((Typ == 7) || (Typ == 5))
                {
                    writer.WriteLine(AddTab(1) + "<cycle name=\"" + Convert.ToString(fB.GetParameter(FbMW.X_Number)) + "_" + Format.fctAddZeros(Convert.ToString(Run), 2) + "\" type=\"finish\">");
                }
                else
                {
                    writer.WriteLine(AddTab(1) + "<cycle name=\"" + Convert.ToString(fB.GetParameter(FbMW.X_Number)) + "_" + Format.fctAddZeros(Convert.ToString(Run), 2) + "\">");
                }
            }

            // Only the two S20_SinSteg step names get these fixed holder-collision clearances as
            // API parameters, written before the rates.
            if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_SinSteg_180" ||
                Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_SinSteg_0")
            {
                writer.WriteLine(AddTab(2) + "<api_param name=\"MachParam.TpCalculationMethodsParams.TriangleMeshBasedTpCalcParams.DynamicHolderCollCtrlParams.ShaftClearance\">0</api_param>");
                writer.WriteLine(AddTab(2) + "<api_param name=\"MachParam.TpCalculationMethodsParams.TriangleMeshBasedTpCalcParams.DynamicHolderCollCtrlParams.ArborClearance\">0.07</api_param>");
                writer.WriteLine(AddTab(2) + "<api_param name=\"MachParam.TpCalculationMethodsParams.TriangleMeshBasedTpCalcParams.DynamicHolderCollCtrlParams.HolderClearance\">0.1</api_param>");
            }

            writer.WriteLine(AddTab(2) + "<post_process_only>false</post_process_only>");
            writer.WriteLine(AddTab(2) + "<rates>");
            // Feed, plunge and retract all use the same X_VS value after FP.CheckHSCParameter,
            // rounded to a whole number. Math.Round rounds halves to even, so 150.5 becomes 150
            // and 151.5 becomes 152.
            writer.WriteLine(AddTab(3) + "<feed>" + Math.Round(Convert.ToDouble(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB)), 0) + "</feed>");
            writer.WriteLine(AddTab(3) + "<plunge>" + Math.Round(Convert.ToDouble(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB)), 0) + "</plunge>");
            writer.WriteLine(AddTab(3) + "<retract>" + Math.Round(Convert.ToDouble(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_VS), FbMW.X_VS, ref fB)), 0) + "</retract>");
            writer.WriteLine(AddTab(2) + "</rates>");
            writer.WriteLine(AddTab(2) + "<feed_rate_advanced>");
            // Rapid moves are switched on with a fixed rate of 100.
            writer.WriteLine(AddTab(3) + "<use_rapid_feed>true</use_rapid_feed>");
            writer.WriteLine(AddTab(3) + "<rapid_feed_rate>100</rapid_feed_rate>");
            writer.WriteLine(AddTab(2) + "</feed_rate_advanced>");

            /* Tool-Measurements*/
            
            if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Contains("_GES_"))// spezielle Geschiebefrässtrategie 
            {
                // The clearance is the tool diameter minus an allowance. _GES_ names take
                // precedence over every other case, followed by MIRROR, then Typ 5, then
                // ReverseSide, then the indication-type and _PSM cases, then the rest.
                sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_GES();
            }
            else
            {
                if ((MIRROR == 1))
                {
                    // Mirrored steps subtract both the cavity allowance and the fitting
                    // measurement from Mill.mGS. For example, diameter 1.0 with allowance 0.05 and
                    // measurement 0.02 gives 0.93.
                    sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_Kav() - Mill.mGS.FittingMeasurementManKon;
                }
                else
                {
                    if (Typ == 5)
                    {                        
                        // Typ 5 tools with a diameter below 1 use the anti-rotation allowance, and
                        // larger tools use the drill allowance.
                        if (Convert.ToSingle(Tool.GetParameter(HK.T.D)) < 1)
                        {
                            sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_AntiRotationProtection();
                        }
                        else
                        {
                            sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_Drill();
                        }
 
                        // For material IDs 246 and 247, the allowance is chosen by step name
                        // instead and overrides the diameter rule above. Names in neither list
                        // keep the diameter-based value.
                        if (Nesting.GetMaterialID(-1, true) == 246 || Nesting.GetMaterialID(-1, true) == 247 ) // spezieller HD-Bohrer   M-4299-15-LS
		                {
			                tFBn = Convert.ToString(fB.GetParameter(FbMW.X_FBName));
                            if ((tFBn == "R20_BNG_180") || (tFBn == "R20_BNG_0") ||
                                (tFBn == "R10_BNG_180") || (tFBn == "R10_BNG_0") ||
                                (tFBn == "S10_BNG_0"))
                            {
                                sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_Drill();
                            }
                            else if ((tFBn == "S20_BNG_180") || (tFBn == "S10_BNG_180") ||
                                     (tFBn == "S06_BNG_180"))
                            {
                                sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_AntiRotationProtection();
                            }
		                }
                    }
                    else
                    {
                        // ReverseSide uses the model-fitting allowance ahead of the
                        // indication-type checks.
                        if (ReverseSide == 1)
                        {
                            sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_MP();
                        }
                        else
                        {
                            // Indication types 2 and 10 change the allowance only on the X_Angle 1
                            // side.
                            if ((Convert.ToInt32(W.GetParameter(WorkConstants.Imp_IndicationType)) == 2) & (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1))
                            {
                                sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_Inlay();
                            }
                            else if ((Convert.ToInt32(W.GetParameter(WorkConstants.Imp_IndicationType)) == 10) & (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1))
                            {
                                sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmAVeneer();
                            }
                            else if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Substring(Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Length - 4, 4) == "_PSM" && Material.MaterialIsProteticDisk(Nesting.GetMaterialID(-1, true)) == 1)
                            {
                                sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.ProteticDiskShellMeasurement();
                            }
                            else
                            {
                                // Only the rest allowance is doubled. With diameter 1.0 and
                                // GetAmA_Rest 0.1 the value is 0.8.
                                sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.D)) - Material.GetAmA_Rest() * 2;
                            }
                        }
                    }
                }
            }

            // The finP passed to DefineTool is 0 for 3-axis cycles, 0.5 for tilted mirrored cycles
            // and 1.5 for other tilted cycles.
            finP = 0;
            if (Give5axAngle > 0)
            {
                if (MIRROR == 1)
                {
                    finP = 0.5f;
                }
                else
                {
                    finP = 1.5f;
                }
            }

            // DefineTool takes sClearing by reference, so the value chosen above must be in place
            // before this call.
            DefineTool(writer, ref Tool, ref fB, ref sClearing, finP);

            /*Gouge for holders and clamping*/
            writer.WriteLine(AddTab(2) + "<gouge_check>");
            // The first gouge check is always written. The check surfaces below are added
            // according to Typ, material and the derived flags.
            writer.WriteLine(AddTab(3) + "<status>true</status>");
            writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
            writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
            writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
            writer.WriteLine(AddTab(3) + "<check_holder>false</check_holder>");
            writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
            if (Typ == 5)
            {
                // Typ 5 adds RestBlank right after coping; RestBlank is also written further down
                // for every Typ.
                writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");
            }
            // Nest_SB_On equal to 1 adds the SinSteg surface here and also as a machining surface
            // further down.
            if (Convert.ToDouble(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>SinSteg</check_surf>");
            }
            // STL_IOB1 is only checked when the job count in Mill.mGS is exactly 1, which matches
            // the STL_IOB1 machining surface below.
            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1 && Mill.mGS.ProtDiskJobCount == 1)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>STL_IOB1</check_surf>");
            }

            // With a wing, the check surface is shifted by X_EdgeOverlap, negated on the X_Angle 0
            // side. An overlap of 0.3 gives -0.3 there and 0.3 on the other side.
            if (WithWing == 1) // Fahne für die Platte
            {
                writer.WriteLine(AddTab(3) + "<check_surf>");
                writer.WriteLine(AddTab(3) + "<name>wing</name>");
                if (Convert.ToDouble(fB.GetParameter(FbMW.X_Angle)) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToDouble(fB.GetParameter(FbMW.X_EdgeOverlap)) * -1) + "</move>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(FbMW.X_EdgeOverlap)) + "</move>");
                }
                writer.WriteLine(AddTab(3) + "</check_surf>");
            }
            else
            {
                // Without a wing, a plain wing check is added only for tilted cycles that are not
                // Typ 7 or 5 and have none of the three side flags set. The four listed IVOS step
                // names on IOP material are excluded.
                if ((Give5axAngle != 0) && (Typ != 7) && (Typ != 5) && (MIRROR == 0) && (ReverseSide == 0) && (ReverseSideWave == 0))
                {
                    if ((!((Material.MaterialIsIOP(0, null) == 1) && (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_180_1_IVOS2"
                        || Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_180_2_IVOS2" || Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_0_2_IVOS2"
                        || Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_0_1_IVOS1"))))
                    {
                        writer.WriteLine(AddTab(3) + "<check_surf>wing</check_surf>");
                    }
                }
            }

            if ((Typ != 7) && (Typ != 5))
            {
                // Pins are checked for unmirrored, non-ReverseSide steps on materials that are not
                // prefabs without a bar. Outside that case, R10_GES_S_0 is the only name that
                // still gets the pins check.
                if ((MIRROR == 0) && (ReverseSide == 0) && (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0))
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
                }
                else if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "R10_GES_S_0")
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
                }
            }

            // Bbgr is only checked when the material has a fixed bar and is not a prefab without a
            // bar.
            if ((Material.MaterialHasFixBar(Nesting.GetMaterialID(-1, true))) == 1 && Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0)
            {
                writer.WriteLine(AddTab(3) + "<check_surf>Bbgr</check_surf>");
            }

            writer.WriteLine(AddTab(3) + "<check_surf>drops</check_surf>");

            // Material ID 23 and IDs 338 to 341 get AddSV in this first block. The second gouge
            // check below excludes exactly these IDs, so AddSV is written in at most one gouge
            // check.
            if (Nesting.GetMaterialID(-1, true) == 23 || (Nesting.GetMaterialID(-1, true) >= 338 && Nesting.GetMaterialID(-1, true) <= 341))
            {
                AddSV(writer);
            }

            writer.WriteLine(AddTab(3) + "<check_surf>RestBlank</check_surf>");
            // The Prefab and BlockGrinding strategies skip the blank collision surface entirely.
            if (Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true))) != CAMStrategyType.Prefab &&
                Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true))) != CAMStrategyType.BlockGrinding)
            {
                // Only whether MinCClampPointX parses as a float matters. A number selects the
                // closed variant; anything else, including empty text, selects the open one.
                if (Single.TryParse(Convert.ToString(W.GetParameter(WorkConstants.MinCClampPointX)), out float _clamp) == true)
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
                }
            }
            // A tilted cycle lets the tool tilt away up to the derived angle. The angle is written
            // as text with .166 appended, so an angle of 20 becomes 20.166.
            if (Give5axAngle > 0)
            {
                writer.WriteLine(AddTab(3) + "<strategy>tilt_tool_away</strategy>");
                writer.WriteLine(AddTab(3) + "<type>3axis_to_5axis</type>");
                writer.WriteLine(AddTab(3) + "<max_tilt_angle>" + Give5axAngle + ".166</max_tilt_angle>");
                writer.WriteLine(AddTab(3) + "<project_to_undercuts>true</project_to_undercuts>");
                // The desired tilt angle comes from the step and is separate from the maximum
                // written above.
                writer.WriteLine(AddTab(3) + "<desired_tilt_angle>" + SetDecPunkt(fB.GetParameter(FbMW.X_Desired_5Ax_Angle)) + "</desired_tilt_angle>");
                writer.WriteLine(AddTab(3) + "<tilt_for_collfree_zones>true</tilt_for_collfree_zones>");
                writer.WriteLine(AddTab(3) + "<check_links_collide>true</check_links_collide>");
                writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>"); // 2-Achsiges Verfahren in LCCs : der Tool rotiert zusammen mit dem Raum 

            }
            else
            {
                // 3-axis cycles retract along the tool axis and also check the moves between
                // points.
                writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
                writer.WriteLine(AddTab(3) + "<check_links_containment>true</check_links_containment>");  // 2-Achsiges Verfahren in LCCs : der Tool rotiert zusammen mit dem Raum 
                writer.WriteLine(AddTab(3) + "<check_between_points>true</check_between_points>");

            }

            /* ################# Spezifikation für M ##########################*/
            if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S10_0") // bezieht sich auf alle Kavitäten
            {
                // Only the exact name S10_0 sets extend_tool_to_infinity; other names ending in _0
                // do not.
                writer.WriteLine(AddTab(3) + "<extend_tool_to_infinity>true</extend_tool_to_infinity>");
            }


            if (Material.MaterialIsIOP(0, null) == 1)
            {
                if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_180_1_IVOS2"
                || Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_180_2_IVOS2" || Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_0_2_IVOS2")
                {
                    // Safe-retract trimming is written only for these three IVOS names, and only
                    // on IOP material.
                    writer.WriteLine(AddTab(3) + "<trim_contour_for_safe_retract>true</trim_contour_for_safe_retract>");
                }
            }

            /*#################  LINKS_CONTAINMENT #######################*/
            writer.WriteLine(AddTab(3) + "<links_containment>");
            // The LC containment gets an offset of 3 only for R30_PC_ names, using the same
            // seven-character prefix test as isRight.
            writer.WriteLine(AddTab(4) + "<name>LC</name>");
            if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Substring(0, Math.Min(7, Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Length)) == "R30_PC_")
            {
                writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(3) + "</offset>");
            }
            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
            writer.WriteLine(AddTab(3) + "</links_containment>");
            /*#################  ENDE LINKS_CONTAINMENT #######################*/

            if (Typ == 5)
            {
                // Typ 5 uses no shaft clearance and a fixed 0.4 arbor clearance. Mirrored steps
                // with a positive contour offset get 0.2 on both, and all other steps get 0 on the
                // shaft.
                writer.WriteLine(AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");
                writer.WriteLine(AddTab(3) + "<clearance_arbor>0.4</clearance_arbor>");
            }
            else
            {
                if (MIRROR == 1 & (Convert.ToDouble(fB.GetParameter(FbMW.X_ContourOffset)) > 0))
                {
                    writer.WriteLine(AddTab(3) + "<clearance_shaft>0.2</clearance_shaft>");
                    writer.WriteLine(AddTab(3) + "<clearance_arbor>0.2</clearance_arbor>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<clearance_shaft>0.0</clearance_shaft>");
                    // Cone tools (ConeStart above 0) thinner than 0.5 get an arbor clearance of
                    // 0.01 instead of 0.1.
                    if (Convert.ToDouble(Tool.GetParameter(HK.T.ConeStart)) > 0 && (Convert.ToDouble(Tool.GetParameter(HK.T.D)) < 0.5))
                    {
                        writer.WriteLine(AddTab(3) + "<clearance_arbor>0.01</clearance_arbor>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<clearance_arbor>0.1</clearance_arbor>");
                    }
                }
            }

            if (Give5axAngle > 0)
            {
                // The tolerance argument is 0 for tilted cycles and 1 otherwise; GetCutTolerance
                // decides what each argument yields.
                writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</tolerance>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
            }


            writer.WriteLine(AddTab(2) + "</gouge_check>");



            // The second gouge check applies to materials without a grind bar, not prefab, and not
            // ID 23 or 338 to 341. It leaves points out rather than retracting.
            if (Material.MaterialUseGrindBar(Nesting.GetMaterialID(-1, true)) == 0 &&
                Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 0 && Nesting.GetMaterialID(-1, true) != 23)
            {
                if ((Nesting.GetMaterialID(-1, true) < 338) || (Nesting.GetMaterialID(-1, true) > 341))
                {
                    writer.WriteLine(AddTab(2) + "<gouge_check>");
                    writer.WriteLine(AddTab(3) + "<status>true</status>");
                    writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
                    writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
                    writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
                    // This uses the same parse test as the first block: a numeric MinCClampPointX
                    // selects the closed blank surface.
                    if (Single.TryParse(Convert.ToString(W.GetParameter(WorkConstants.MinCClampPointX)), out float _clamp) == true)
                    {
                        writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck_closed</check_surf>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheck</check_surf>");
                    }
                    // The SB collision surface needs both Nest_SB_On equal to 1 and Nest_SB_Typ
                    // equal to 3.
                    if (Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1
                        && Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_Typ)) == 3)
                    {
                        writer.WriteLine(AddTab(3) + "<check_surf>blank_collcheckSB</check_surf>");
                    }
                    AddSV(writer);
                    writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
                    // The thickness is the material's workspace offset, so points closer than that
                    // to the checked surfaces are left out.
                    writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(Material.GetOffsetToWorkspace(Nesting.GetMaterialID(-1, true))) + "</thickness>");
                    writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
                    writer.WriteLine(AddTab(2) + "</gouge_check>");
                }
            }

            // Attachments count as present when the value is not null and is either empty text or
            // above 0. The empty-text test comes first because Convert.ToInt32 throws on empty
            // text.
            if (W.GetParameter(WorkConstants.C_CountAttachments) != null)
            {
                if ((Convert.ToString(W.GetParameter(WorkConstants.C_CountAttachments)) == "") ||
                    (Convert.ToInt32(W.GetParameter(WorkConstants.C_CountAttachments)) > 0))
                {
                    if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Contains("_GES_") == false)// Beim Geschiebe keine Gouge-Check durchführen
                    {
                        writer.WriteLine(AddTab(2) + "<gouge_check>");
                        writer.WriteLine(AddTab(3) + "<status>true</status>");
                        writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
                        writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
                        writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
                        // Attachment surfaces retract along the tool axis, with BorderAddition as
                        // the thickness.
                        writer.WriteLine(AddTab(3) + "<check_surf>Geschiebe</check_surf>");
                        writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
                        writer.WriteLine(AddTab(3) + "<thickness>" + SetDecPunkt(BorderAddition) + "</thickness>");
                        writer.WriteLine(AddTab(3) + "<tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 1)) + "</tolerance>");
                        writer.WriteLine(AddTab(2) + "</gouge_check>");
                    }
                }
            }


            // Typ 5 adds an arbor-only check against coping; the flute and shaft checks are off
            // here.
            if (Typ == 5)
            {
                writer.WriteLine(AddTab(2) + "<gouge_check>");
                writer.WriteLine(AddTab(3) + "<status>true</status>");
                writer.WriteLine(AddTab(3) + "<check_flute>false</check_flute>");
                writer.WriteLine(AddTab(3) + "<check_shaft>false</check_shaft>");
                writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
                writer.WriteLine(AddTab(3) + "<check_surf>coping</check_surf>");
                if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)))
                {
                    // On grinding materials, the two S10_BG names stop the toolpath calculation on
                    // collision, while other names leave points out.
                    if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S10_BG_180" ||
                        Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S10_BG_0")
                    {
                        writer.WriteLine(AddTab(3) + "<strategy>stop_toolpath_calculation</strategy>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
                    }
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<strategy>leave_out_points</strategy>");
                }
                // Thickness 0.5 and tolerance 0.05 are formatted with InvariantCulture, so the
                // decimal separator is always a point.
                writer.WriteLine(AddTab(3) + "<thickness>" + (0.5).ToString(CultureInfo.InvariantCulture) + "</thickness>");
                writer.WriteLine(AddTab(3) + "<tolerance>" + (0.05).ToString(CultureInfo.InvariantCulture) + "</tolerance>");
                writer.WriteLine(AddTab(2) + "</gouge_check>");
            }

            /* Metallblöcke benötigen Sicherheitsabstand um Bohrung*/
            if (Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true))) == CAMStrategyType.DiscMetals)
            {
                // Under the DiscMetals strategy, these two names get a pins check with a fixed
                // thickness of 0.2 and a tolerance of 0.06.
                if ((Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S10_CAV_180_SK_XX") || (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S10_0"))   // Verbindertopf
                {
                    writer.WriteLine(AddTab(2) + "<gouge_check>");
                    writer.WriteLine(AddTab(3) + "<status>true</status>");
                    writer.WriteLine(AddTab(3) + "<check_flute>true</check_flute>");
                    writer.WriteLine(AddTab(3) + "<check_shaft>true</check_shaft>");
                    writer.WriteLine(AddTab(3) + "<check_arbor>true</check_arbor>");
                    writer.WriteLine(AddTab(3) + "<check_surf>pins</check_surf>");
                    writer.WriteLine(AddTab(3) + "<strategy>retract_along_tool_axis</strategy>");
                    writer.WriteLine(AddTab(3) + "<thickness>" + (0.2).ToString(CultureInfo.InvariantCulture) + "</thickness>");
                    writer.WriteLine(AddTab(3) + "<tolerance>" + (0.06).ToString(CultureInfo.InvariantCulture) + "</tolerance>");
                    writer.WriteLine(AddTab(2) + "</gouge_check>");
                }
            }


            /*############ Allgemeine Parameter #############*/
            /* Pattern-Delay-Parameter for general use */
            writer.WriteLine(AddTab(2) + "<!-- general parameters -->");
            // cut_tolerance always uses argument 0, even for 3-axis cycles whose gouge tolerance
            // used 1.
            writer.WriteLine(AddTab(2) + "<cut_tolerance>" + SetDecPunkt(GetCutTolerance(ref fB, 0)) + "</cut_tolerance>");
            // The written offset is the step's contour offset plus the material's general contour
            // offset; 0.05 plus 0.02 gives 0.07.
            writer.WriteLine(AddTab(2) + "<offset>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(FbMW.X_ContourOffset))
                + Material.GeneralContourOffset(Nesting.GetMaterialID(-1, true))) + "</offset>");


            // STL_IOBKA is machined only for IOP material with a job count of 1 and fitting on,
            // and it is written before coping.
            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1 && Mill.mGS.ProtDiskJobCount == 1 && Convert.ToInt32(fB.GetParameter(FbMW.X_M_Fitting)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>STL_IOBKA</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");

            }


            /*                      Machining Surfaces
             *
             *
             *################ Fitting ##################*/
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            // coping is machined in every cycle that reaches this point.
            writer.WriteLine(AddTab(3) + "<name>coping</name>");
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 1 && Mill.mGS.ProtDiskJobCount == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>STL_IOB1</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");

            }

            // Material ID 134 adds UBG shifted by X_EdgeOverlap, with no sign change on either
            // side.
            if (Nesting.GetMaterialID(-1, true) == 134) // IE Oberste Ebene
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(FbMW.X_EdgeOverlap)) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }


            // AddSonderMachining_Proficad is called with argument 0 between the fixed surfaces, so
            // anything it writes lands before ULL.
            AddSonderMachining_Proficad(writer, ref fB, 0);
            
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>ULL</name>");  // Unterste Ebene soll durch das Typischen des blanks im Simulator angezeigt werden 
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            // Prefab materials add Wsr.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>Wsr</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // Nest_SB_On equal to 1 machines SinSteg, matching the SinSteg gouge surface above.
            if (Convert.ToInt32(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>SinSteg</name>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }


            // Only Typ 2 adds PSG and PDL, depending on fits, side and material.
            if (Typ == 2)
            {
                if (W.GetParameter(WorkConstants.C_NumFits) != null)
                {
                    // Fits are present when C_NumFits is empty text or above 0. The null check
                    // above and the empty-text test keep Convert.ToInt32 from receiving empty
                    // text.
                    if ((Convert.ToString(W.GetParameter(WorkConstants.C_NumFits)) == "") ||
                        (Convert.ToInt32(W.GetParameter(WorkConstants.C_NumFits)) > 0))
                    {
                        // PSG needs a positive contour offset, the X_Angle 1 side and a material
                        // with a protective belt.
                        if ((Convert.ToDouble(fB.GetParameter(FbMW.X_ContourOffset)) > 0) &&
                            (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1) && Material.MaterialHasProtectiveBelt(Nesting.GetMaterialID(-1, true)) == 1)
                        {
                            writer.WriteLine(AddTab(2) + "<mach_surf>");
                            writer.WriteLine(AddTab(3) + "<name>PSG</name>");
                            writer.WriteLine(AddTab(2) + "</mach_surf>");
                        }
                    }
                }

                /*             Paraboldolde for Pindrill */
                if (Convert.ToInt32(fB.GetParameter(FbMW.X_M_Fitting)) == 0)
                {
                    if (W.GetParameter(WorkConstants.C_NumFits) != null)
                    {
                        if ((Convert.ToString(W.GetParameter(WorkConstants.C_NumFits)) == "") ||
                            (Convert.ToInt32(W.GetParameter(WorkConstants.C_NumFits)) > 0))
                        {
                            // PDL needs the X_Angle 1 side, a grinding material and X_Dummypath 0,
                            // and applies only to steps without fitting.
                            if ((Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1) &&            // iverted turn
                                 Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)) &&  // Blockingverfahren 
                                 (Convert.ToInt32(fB.GetParameter(FbMW.X_Dummypath)) == 0))
                            {
                                writer.WriteLine(AddTab(2) + "<mach_surf>");
                                writer.WriteLine(AddTab(3) + "<name>PDL</name>");
                                writer.WriteLine(AddTab(2) + "</mach_surf>");
                            }
                        }
                    }
                }

                // S24_CAV_180 adds PDL shifted by the tool's cutting-edge length, independent of
                // the fitting test above.
                if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S24_CAV_180")
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>PDL</name>");
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Tool.GetParameter(HK.T.LCuttingEdge)) + "</move>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }



            // Pins are machined for every Typ except 7; unlike the pins gouge check, Typ 5 is
            // included here.
            if (Typ != 7)
            {
                // The pins surface is skipped for mirrored and ReverseSide steps, prefabs without
                // a bar and the four listed names.
                if ((MIRROR == 0) && (ReverseSide == 0) && (Material.PrefabWithoutBar(Nesting.GetMaterialID(-1, true)) == 0)
                    && (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) != "S10_0") && (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) != "S06_0")
                    && (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) != "S03_0") && (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) != "S10_CAV_180_SK_XX"))
                {
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>pins</name>");

                    // Tools thinner than 1.5 shift pins by 0.2, positive for X_Angle 0 and
                    // negative for X_Angle 1. S26_I_180 with a larger tool gets -0.12, and all
                    // other cases have no shift.
                    if (Convert.ToDouble(Tool.GetParameter(HK.T.D)) < 1.5)
                    {
                        if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
                        {
                            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(0.2) + "</move>");
                        }
                        else
                        {
                            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-0.2) + "</move>");
                        }
                    }
                    else if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S26_I_180")
                    {
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-0.12) + "</move>");
                    }

                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
                else if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "R10_GES_S_0" || Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "R10_GES_S_180")
                {
                    // The two R10_GES_S names machine pins without a shift even when the
                    // conditions above exclude them.
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>pins</name>");
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }


            // The UBG blocks below apply only to unmirrored steps on grinding materials.
            if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true))
                && MIRROR == 0)
            {
                // && binds tighter than ||, so this reads: X_Angle 0 with the side-0 shutter
                // marker, or X_Angle 1 with the side-1 marker.
                if ((Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0) && (Mill.mGS.Side0_ObjectShutterMarker == 1)  || (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1) && (Mill.mGS.Side1_ObjectShutterMarker == 1))
                {
                    // Only steps without a predecessor tool get this UBG shift.
                    if (Convert.ToSingle(fB.GetParameter(FbMW.X_DPredecessorWZG)) == 0)
                    {
                        sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.lS));
                        // Only the blank height is halved. lS 20 with Imp_ZheightBLO0 16 gives 20
                        // - 8 + 0.2 = 12.2, rounded to one decimal; X_Angle 0 writes -12.2 and the
                        // other side writes 12.2.
                        sClearing = (float)Math.Round(sClearing - Convert.ToSingle(W.GetParameter(WorkConstants.Imp_ZheightBLO0)) / 2 + 0.2, 1);

                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                        if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
                        {
                            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-1 * sClearing) + "</move>");
                        }
                        else
                        {
                            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(sClearing) + "</move>");
                        }
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }

                // Material ID 196 with tools above 1.1 adds a UBG shift of half the nesting height
                // minus lS. Height 20 with lS 8 gives 2 on the X_Angle 0 side and -2 on the other.
                if ((Nesting.GetMaterialID(-1, true) == 196) && (Convert.ToDouble(Tool.GetParameter(HK.T.D)) > 1.1))
                {
                    // IE Blockfräsen QM auf Quarzbasis 
                    sClearing = Convert.ToSingle(Tool.GetParameter(HK.T.lS));
                    sClearing = Nesting.GetHeight() / 2 - sClearing;
                    writer.WriteLine(AddTab(2) + "<mach_surf>");
                    writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                    if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
                    {
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(1 * sClearing) + "</move>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(sClearing * -1) + "</move>");
                    }
                    writer.WriteLine(AddTab(2) + "</mach_surf>");
                }
            }

            // Prefab Typ 7 steps shift UBG by a fixed 3, negative on the X_Angle 0 side.
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 1 && Typ == 7)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-3) + "</move>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(3) + "</move>");
                }
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // drops is machined in every cycle, just as drops is always a gouge surface.
            writer.WriteLine(AddTab(2) + "<mach_surf>");
            writer.WriteLine(AddTab(3) + "<name>drops</name>");   // Verbindertopf
            writer.WriteLine(AddTab(2) + "</mach_surf>");

            // The drilling surfaces BD0 and BD1 are only added when the work has drillings.
            if (Convert.ToSingle(W.GetParameter(WorkConstants.C_NumDrillings)) > 0)
            {
                if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)) == false)
                {
                    // Non-grinding materials machine both BD surfaces unshifted. Typ 5 is the
                    // exception: it machines only the current side's surface, shifted by
                    // X_EdgeOverlap and negated for X_Angle 0.
                    if (Typ != 5)
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                    else
                    {
                        if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
                        {
                            writer.WriteLine(AddTab(2) + "<mach_surf>");
                            writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(FbMW.X_EdgeOverlap)) * -1) + "</move>");
                            writer.WriteLine(AddTab(2) + "</mach_surf>");
                        }
                        else
                        {
                            writer.WriteLine(AddTab(2) + "<mach_surf>");
                            writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(FbMW.X_EdgeOverlap)) * 1) + "</move>");
                            writer.WriteLine(AddTab(2) + "</mach_surf>");
                        }
                    }
                }
                else
                {           
                    // On grinding materials each side adds its own surface. MIRROR satisfies both
                    // tests, so mirrored steps get two entries; Typ 5 swaps the names and writes
                    // no shift.
                    if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0 || (MIRROR == 1))
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        if (Typ != 5)
                        {
                            // Outside Typ 5 the shift is a fixed 0.3, negative for BD0 and
                            // positive for BD1.
                            writer.WriteLine(AddTab(3) + "<name>BD0</name>");
                            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-0.3) + "</move>");
                        }
                        else
                        {
                            writer.WriteLine(AddTab(3) + "<name>BD1</name>");  // Offset schon im Nesting 
                        }
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                    if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1 || (MIRROR == 1))
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        if (Typ != 5)
                        {
                            writer.WriteLine(AddTab(3) + "<name>BD1</name>");
                            writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(0.3) + "</move>");
                        }
                        else
                        {
                            writer.WriteLine(AddTab(3) + "<name>BD0</name>"); // Offset schon im Nesting 
                        }
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }
            }

            // Typ 7 machines wing with a fixed shift of 2.5, negative on the X_Angle 0 side.
            if (Typ == 7)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>wing</name>");
                if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(-2.5) + "</move>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(2.5) + "</move>");
                }
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            else
            {
                // Other types machine wing only when the step is not Typ 5, untilted, not
                // ReverseSideWave, not on material 134, and has no predecessor tool.
                if (Typ != 5 &&
                    Give5axAngle == 0 &&
                    ReverseSideWave == 0 &&
                    (Nesting.GetMaterialID(-1, true) != 134) &&  // Wachsbrücke wird über ein anderes Verfahren gemacht 
                    Convert.ToSingle(fB.GetParameter(FbMW.X_DPredecessorWZG)) == 0) // nur bei Keramikkronen wenn keine Fahne zum orientieren verwendet wird
                {
                    // Mirrored and ReverseSide steps are excluded unless the step name contains
                    // _GES_.
                    if (((MIRROR == 0) && (ReverseSide == 0)) || (Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Contains("_GES_") == true))
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>wing</name>");
                        // The edge-overlap shift is only written when the material's blank is not
                        // planed or has a special blank. Otherwise wing is machined unshifted.
                        if (Material.MaterialPlanBlank(Nesting.GetMaterialID(-1, true)) == 0 ||
                                Material.MaterialHasSpecialBlank(Nesting.GetMaterialID(-1, true), Convert.ToInt16(Nesting.GetBlankID()), ref d, ref corner) == 1)
                        {
                            if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
                            {
                                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(FbMW.X_EdgeOverlap)) * -1) + "</move>");
                            }
                            else
                            {
                                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(FbMW.X_EdgeOverlap)) + "</move>");
                            }
                        }
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }
            }

            // ReverseSideWave machines UBG shifted by X_EdgeOverlap, negated on the X_Angle 0
            // side.
            if (ReverseSideWave == 1)
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>UBG</name>");
                if (Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(FbMW.X_EdgeOverlap)) * -1) + "</move>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(fB.GetParameter(FbMW.X_EdgeOverlap)) + "</move>");
                }
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }

            // ReverseSide machines only MP1, shifted by the negated overlap. Otherwise both MP
            // surfaces are machined unshifted when model fits are present.
            if (ReverseSide == 1)          // wird nur bei Modelgusskrone benutzt
            {
                writer.WriteLine(AddTab(2) + "<mach_surf>");
                writer.WriteLine(AddTab(3) + "<name>MP1</name>");
                writer.WriteLine(AddTab(3) + "<move>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(FbMW.X_EdgeOverlap)) * -1) + "</move>");
                writer.WriteLine(AddTab(2) + "</mach_surf>");
            }
            else
            {
                if (W.GetParameter(WorkConstants.C_NumModelFits) != null)
                {
                    // Convert.ToSingle is only reached for non-empty text, so empty text counts as
                    // having model fits, while null counts as none.
                    if (Convert.ToString(W.GetParameter(WorkConstants.C_NumModelFits)) == "" ||
                        Convert.ToSingle(W.GetParameter(WorkConstants.C_NumModelFits)) > 0)
                    {
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>MP0</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                        writer.WriteLine(AddTab(2) + "<mach_surf>");
                        writer.WriteLine(AddTab(3) + "<name>MP1</name>");
                        writer.WriteLine(AddTab(2) + "</mach_surf>");
                    }
                }
            }
            writer.WriteLine(AddTab(2) + "<machining_direction name=\"I\"" + sAngle + "/>");
            writer.WriteLine(AddTab(2) + "<tool_direction name=\"I\"" + sAngle + "/>");
            // A wing step marks the blank as a rest-stock surface.
            if (WithWing == 1)
            {
                writer.WriteLine(AddTab(2) + "<rest_stock_surf>");
                writer.WriteLine(AddTab(3) + "<name>blank</name>");
                writer.WriteLine(AddTab(2) + "</rest_stock_surf>");
            }


            //#####################Pattern Definition###################################

            writer.WriteLine(AddTab(2) + "<!-- pattern definition -->");

            // spindleN holds the final path spacing. It is used for the stepover, depth step, HSM
            // scale factors and start shift.
            writer.WriteLine(AddTab(2) + "<pattern>");
            spindleN = Convert.ToSingle(fB.GetParameter(FbMW.X_PathSpacing));
            // CheckPathSpacingFinishing may change the spacing by reference, using the material,
            // MIRROR, W and fB. CheckHSCParameter can adjust it again, and the text round-trip
            // turns its result back into a float.
            Material.CheckPathSpacingFinishing(Nesting.GetMaterialID(-1, true), ref spindleN, MIRROR, ref W, ref fB);
            spindleN = float.Parse(FP.CheckHSCParameter(spindleN, FbMW.X_PathSpacing, ref fB).ToString());



            // ReverseSide with model fits present forces ZLevel and skips all HSM and type choices
            // below.
            if ((ReverseSide == 1) && (W.GetParameter(WorkConstants.C_NumModelFits) != null) &&
                (Convert.ToString(W.GetParameter(WorkConstants.C_NumModelFits)) == "" || Convert.ToInt32(W.GetParameter(WorkConstants.C_NumModelFits)) > 0))
            {
                writer.WriteLine(AddTab(3) + "<type>ZLevel</type>");
            }
            else
            {
                // Grinding materials and R30_PC_ names go through the HSM options; all other cases
                // only get a type line.
                if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)) || (isRight == 1))
                {
                    // The 2D offset strategy writes the project-curves offset type, and the type
                    // line at the end of this branch is still written afterwards.
                    if (Convert.ToInt32(fB.GetParameter(FbMW.X_2_D_Offsetstrategie)) == 1)
                    {
                        writer.WriteLine(AddTab(3) + "<type>Projectcurves</type>");
                        writer.WriteLine(AddTab(3) + "<curves_type>Offset</curves_type>");
                    }
                    else if ((UseHSM == 1) || (isRight == 1))
                    {
                        // HSM mode needs an unmirrored step whose Zp and Zm both parse and are
                        // above 0.
                        if ((MIRROR == 0) &&
                            (fB.GetParameter(FbMW.X_PathDistanceZp) != null) &&
                            (fB.GetParameter(FbMW.X_PathDistanceZm) != null) &&
                            Single.TryParse(Convert.ToString(fB.GetParameter(FbMW.X_PathDistanceZp)), out float tempZp) == true &&
                            Single.TryParse(Convert.ToString(fB.GetParameter(FbMW.X_PathDistanceZm)), out float tempZm) == true &&
                            (Convert.ToSingle(fB.GetParameter(FbMW.X_PathDistanceZp)) > 0) &&
                            (Convert.ToSingle(fB.GetParameter(FbMW.X_PathDistanceZm)) > 0))
                        {
                            // Raising isRight here switches the link section further down to the
                            // spline link set.
                            isRight = 1;
                            writer.WriteLine(AddTab(3) + "<hsm_cuts_only>true</hsm_cuts_only>");
                            writer.WriteLine(AddTab(3) + "<high_speed_mode>true</high_speed_mode>");
                            EL = Convert.ToSingle(fB.GetParameter(FbMW.X_PathDistanceZp));
                            // Each scale factor is a distance divided by the spacing, rounded to
                            // three decimals; Zp 0.05 with spacing 0.03 gives 1.667. Zm goes
                            // through CheckHSCParameter first, while Zp is used as read.
                            EL = (float)Math.Round(EL / spindleN, 3);
                            writer.WriteLine(AddTab(3) + "<hsm_cc_up_scale_factor>" + SetDecPunkt(EL) + "</hsm_cc_up_scale_factor>");
                            EL = Convert.ToSingle(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_PathDistanceZm), FbMW.X_PathDistanceZm, ref fB));
                            EL = (float)Math.Round(EL / spindleN, 3);
                            writer.WriteLine(AddTab(3) + "<hsm_cc_down_scale_factor>" + SetDecPunkt(EL) + "</hsm_cc_down_scale_factor>");
                            // The filter length is 0.6 times the tool diameter with a positive
                            // contour offset, otherwise 0.5 times. For diameter 1 this gives 0.6
                            // or 0.5, or 2 for an individual crown with indication type below 2 on
                            // the X_Angle 1 side.
                            if (Convert.ToSingle(fB.GetParameter(FbMW.X_ContourOffset)) > 0)
                            {
                                finP = Convert.ToSingle(Tool.GetParameter(HK.T.D)) * 0.6f;
                            }
                            else
                            {
                                finP = Convert.ToSingle(Tool.GetParameter(HK.T.D)) * 0.5f;
                                if (Convert.ToSingle(W.GetParameter(WorkConstants.Imp_IndicationType)) < 2 &&
                                    Convert.ToInt32(W.GetParameter(WorkConstants.C_IsIndividualCrown)) == 1 &&
                                    Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1)
                                {
                                    finP = Convert.ToSingle(Tool.GetParameter(HK.T.D)) * 2f;
                                }
                            }
                            writer.WriteLine(AddTab(3) + "<hsm_filter_length>" + SetDecPunkt(finP) + "</hsm_filter_length>");
                        }
                    }
                    // linked with S24 in geschliffenen Blöcken
                    if ((MIRROR == 1) &&
                        (fB.GetParameter(FbMW.X_PathDistanceZm) != null) &&
                        Single.TryParse(Convert.ToString(fB.GetParameter(FbMW.X_PathDistanceZm)), out float tempTest) == true)
                    {
                        // Mirrored steps with a parseable Zm switch to 3D offset HSM. They write
                        // the literal text %OBH% as the boundary height, use the checked Zm as the
                        // bottom radius, and also raise isRight.
                        isRight = 1;
                        writer.WriteLine(AddTab(3) + "<high_speed_mode>true</high_speed_mode>");
                        writer.WriteLine(AddTab(3) + "<hsm_offset3d_boundary_height>%OBH%</hsm_offset3d_boundary_height>");
                        writer.WriteLine(AddTab(3) + "<hsm_offset3d_bottom_radius>" + SetDecPunkt(FP.CheckHSCParameter(fB.GetParameter(FbMW.X_PathDistanceZm), FbMW.X_PathDistanceZm, ref fB)) + "</hsm_offset3d_bottom_radius>");
                    }

                    // The type name comes from GetMwFbName applied to X_Typ.
                    writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(Convert.ToInt16(fB.GetParameter(FbMW.X_Typ))) + "</type>");
                }
                else
                {
                    // DiscMetals Typ 5 with S10_BNG_180 is the only case that gets
                    // zlevel_plus_constantCusp.
                    if (Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true))) == CAMStrategyType.DiscMetals && Typ == 5 && Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S10_BNG_180")
                    {
                        writer.WriteLine(AddTab(3) + "<type>zlevel_plus_constantCusp</type>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<type>" + GetMwFbName(Convert.ToInt16(fB.GetParameter(FbMW.X_Typ))) + "</type>");
                    }
                }
            }

            // The stepover and the depth step both use the same spacing value.
            writer.WriteLine(AddTab(3) + "<stepover>" + SetDecPunkt(spindleN) + "</stepover>");
            writer.WriteLine(AddTab(3) + "<depth_step>" + SetDecPunkt(spindleN) + "</depth_step>");
            // Heavy-metal materials with S20_0 or S20_180 filter out segments shorter than 107
            // percent of the tool diameter.
            if (Material.MaterialIsHeavyMetal(Nesting.GetMaterialID(-1, true)) == 1)
            {
                if ((Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_0") || (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_180"))
                {
                    writer.WriteLine(AddTab(4) + "<filtering>");
                    writer.WriteLine(AddTab(5) + "<minimum_segment_length_in_percent_of_tool_diameter>107</minimum_segment_length_in_percent_of_tool_diameter>");
                    writer.WriteLine(AddTab(4) + "</filtering>");
                }
            }

            if (Material.MaterialIsIOP(0, null) == 1)
            {
                if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_180_1_IVOS2"
                || Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_180_2_IVOS2" || Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_0_2_IVOS2" || Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_0_1_IVOS1")
                {
                    // The four IVOS names on IOP material get silhouette mode bottom_walls.
                    writer.WriteLine(AddTab(3) + "<silhouette>true</silhouette>");
                    writer.WriteLine(AddTab(3) + "<silhouette_mode>bottom_walls</silhouette_mode>");

                }
            }

            writer.WriteLine(AddTab(3) + "<start_point>");
            writer.WriteLine(AddTab(4) + "<selection_type>use_none</selection_type>");
            // The start shift is twice the spacing, capped at 0.8, and Typ 5 is fixed at 0.2.
            // Spacing 0.3 gives 0.6; spacing 0.5 gives 1.0, which is capped to 0.8.
            finP = spindleN * 2;
            if (finP > 0.8) { finP = 0.8f; }
            if (Typ == 5) { finP = 0.2f; }
            writer.WriteLine(AddTab(4) + "<shift_value>" + SetDecPunkt(finP) + "</shift_value>");
            writer.WriteLine(AddTab(3) + "</start_point>");


            // Containments for every type other than 5 and 7 come next; those two types use the
            // else branch further down.
            if ((Typ != 5) && (Typ != 7))
            {
                // Remaining-surface steps that are not Typ 14 are held inside B01, possibly with a
                // hole containment C added.
                if (Convert.ToInt32(fB.GetParameter(FbMW.X_M_RemainingSurface)) == 1 && Typ != 5 && Typ != 14)
                {
                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>B01</name>");
                    // The B01 offset is half the diameter plus the contour offset plus the
                    // 2D-curve offset plus 0.1. Diameter 1 with offsets 0.05 and 0 gives 0.65.
                    EL = Convert.ToSingle(Tool.GetParameter(HK.T.D)) / 2 + Convert.ToSingle(fB.GetParameter(FbMW.X_ContourOffset)) + Convert.ToSingle(fB.GetParameter(FbMW.X_Offset2DCurve)) + 0.1f;
                    writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(EL) + "</offset>");
                    writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");



                    // C is added as a hole when three conditions hold. First, grinding does not
                    // apply or |X_Dummypath| is 1. Second, the side matches the material's flip
                    // setting: X_Angle 1 without flip, or X_Angle 0 with flip or IOP. Third,
                    // unfitted fits exist, or unfitted model fits exist on the X_Angle 0 side.
                    if (((!((Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true))) && Math.Abs(Convert.ToInt32(fB.GetParameter(FbMW.X_Dummypath))) != 1))
                         && (((Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 1) && (Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 0))
                                || ((Convert.ToInt32(fB.GetParameter(FbMW.X_Angle)) == 0) && ((Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 1) || (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null)) == 1))
                                 )
                           &&
                            (((Convert.ToSingle(fB.GetParameter(FbMW.X_M_Fitting)) == 0) && (W.GetParameter(WorkConstants.C_NumFits) != null) &&
                            (Convert.ToString(W.GetParameter(WorkConstants.C_NumFits)) == "" ||
                            Convert.ToInt32(W.GetParameter(WorkConstants.C_NumFits)) > 0)) ||
                            ((Convert.ToSingle(fB.GetParameter(FbMW.X_M_ModelFitting)) == 0) && (W.GetParameter(WorkConstants.C_NumModelFits) != null) &&
                            (Convert.ToString(W.GetParameter(WorkConstants.C_NumModelFits)) == "" || Convert.ToInt32(W.GetParameter(WorkConstants.C_NumModelFits)) > 0) &&
                            (Convert.ToSingle(fB.GetParameter(FbMW.X_Angle)) == 0))
                            )))
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                        writer.WriteLine(AddTab(4) + "<name>C</name>");

                        finP = 0;
                        // A hole offset that does not parse leaves 0.
                        if (float.TryParse(Convert.ToString(fB.GetParameter(FbMW.X_Offset_Holes)), out float _offset) == true)
                        {
                            finP = _offset;
                        }
                        writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(finP) + "</offset>");
                        writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                        writer.WriteLine(AddTab(3) + "</containment>");
                    }
                }
                else
                {
                    // Fitted steps and Typ 14 steps are held inside C.
                    if ((Convert.ToInt32(fB.GetParameter(FbMW.X_M_Fitting)) == 1) || Typ == 14)
                    {
                        writer.WriteLine(AddTab(3) + "<containment>");
                        writer.WriteLine(AddTab(4) + "<name>C</name>");
                        // R26_CAV_180_FZ with a front-tooth cavity uses 0.8, other grinding steps
                        // with a cavity use 0, and the rest use X_Offset2DCurve. anyCavity can
                        // only be 1 when MIRROR was set.
                        if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "R26_CAV_180_FZ" && anyCavity == 1)
                        {
                            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(0.8) + "</offset>");
                        }
                        else if (Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true)) && anyCavity == 1)
                        {
                            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(0) + "</offset>");
                        }
                        else
                        {
                            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(fB.GetParameter(FbMW.X_Offset2DCurve)) + "</offset>");
                        }
                        writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                        writer.WriteLine(AddTab(3) + "</containment>");
                    }
                    else
                    {
                        // Model-fitted steps with model fits present use C with the 2D-curve
                        // offset.
                        if ((Convert.ToInt32(fB.GetParameter(FbMW.X_M_ModelFitting)) == 1) && (W.GetParameter(WorkConstants.C_NumModelFits) != null) &&
                            ((Convert.ToString(W.GetParameter(WorkConstants.C_NumModelFits)) == "") ||
                            (Convert.ToInt32(W.GetParameter(WorkConstants.C_NumModelFits)) > 0)))
                        {
                            writer.WriteLine(AddTab(3) + "<containment>");
                            writer.WriteLine(AddTab(4) + "<name>C</name>");
                            writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(fB.GetParameter(FbMW.X_Offset2DCurve)) + "</offset>");
                            writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                            writer.WriteLine(AddTab(3) + "</containment>");
                        }
                        else
                        {
                            // ReverseSideWave adds B01, computed as in the remaining-surface
                            // branch, plus a hole SH offset by the diameter plus 0.5; diameter 1
                            // gives 1.5.
                            if (ReverseSideWave == 1)
                            {
                                writer.WriteLine(AddTab(3) + "<containment>");
                                writer.WriteLine(AddTab(4) + "<name>B01</name>");
                                EL = Convert.ToSingle(Tool.GetParameter(HK.T.D)) / 2 + Convert.ToSingle(fB.GetParameter(FbMW.X_ContourOffset)) + Convert.ToSingle(fB.GetParameter(FbMW.X_Offset2DCurve)) + 0.1f;
                                writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(EL) + "</offset>");
                                writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                                writer.WriteLine(AddTab(3) + "</containment>");
                                writer.WriteLine(AddTab(3) + "<containment>");
                                writer.WriteLine(AddTab(4) + "<name>SH</name>");
                                EL = (Convert.ToSingle(Tool.GetParameter(HK.T.D)) + 0.5f) * 1;
                                writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(EL) + "</offset>");
                                writer.WriteLine(AddTab(4) + "<hole>true</hole>");
                                writer.WriteLine(AddTab(3) + "</containment>");
                            }
                        }
                    }
                }

                // A positive predecessor diameter makes this a rest finish against that larger
                // tool.
                if (Convert.ToSingle(fB.GetParameter(FbMW.X_DPredecessorWZG)) > 0)
                {
                    writer.WriteLine(AddTab(3) + "<rest_finish>true</rest_finish>");
                    writer.WriteLine(AddTab(3) + "<rest_finish_big_dia>" + SetDecPunkt(fB.GetParameter(FbMW.X_DPredecessorWZG)) + "</rest_finish_big_dia>");
                    String strCRvg = "";

                    // A null or empty corner radius is read as "0", so float.TryParse gets text.
                    // Only a positive numeric radius is written as it is.
                    if ((fB.GetParameter(FbMW.X_CornerradiusVG) == null) || Convert.ToString(fB.GetParameter(FbMW.X_CornerradiusVG)) == "")
                    {
                        strCRvg = "0";
                    }
                    else
                    {
                        strCRvg = Convert.ToString(fB.GetParameter(FbMW.X_CornerradiusVG));
                    }
                    float crVg;
                    // IsNumber must also accept the raw parameter. Otherwise, when the OEM 5-axis
                    // strategy flag is 1, half the predecessor diameter is used, so 2.0 gives 1.0;
                    // with the flag off no radius is written.
                    if (float.TryParse(strCRvg, out crVg) && crVg > 0 && IsNumber(fB.GetParameter(FbMW.X_CornerradiusVG)))
                        writer.WriteLine(AddTab(3) + "<rest_finish_big_corner_radius>" + SetDecPunkt(fB.GetParameter(FbMW.X_CornerradiusVG)) + "</rest_finish_big_corner_radius>");
                    else
                    {
                        if (OEM.Instance.OEMnew5AxStrategieOn() == 1)
                        {
                            writer.WriteLine(AddTab(3) + "<rest_finish_big_corner_radius>" + SetDecPunkt(Convert.ToSingle(fB.GetParameter(FbMW.X_DPredecessorWZG)) / 2) + "</rest_finish_big_corner_radius>");
                        }
                    }

                    // Rest finishing runs from the center outward.
                    writer.WriteLine(AddTab(3) + "<to_center>from_center</to_center>");


                }
            }
            else  // Wurzelkappe und Brückenteil-Prefab-finishpass  
            {
                // Typ 5 uses C with the 2D-curve offset as its only containment.
                if (Typ == 5)
                {

                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>C</name>");
                    finP = 0;
                    
                    if (Mill.mGS.mDrillCoverAddOn[Convert.ToInt32(fB.GetParameter(FbMW.X_Angle))] == 1)
                    {
                        finP = finP + Convert.ToSingle(Tool.GetParameter(HK.T.D)) / 2 - 0.02f;
                    }                     
                    writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(fB.GetParameter(FbMW.X_Offset2DCurve)) + "</offset>");
                    writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");
                   
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<containment>");
                    writer.WriteLine(AddTab(4) + "<name>C</name>");
                    // Typ 7 uses C with an offset of half the diameter minus 0.15; diameter 2
                    // gives 0.85.
                    writer.WriteLine(AddTab(4) + "<offset>" + SetDecPunkt(Convert.ToSingle(Tool.GetParameter(HK.T.D)) / 2 - 0.15) + "</offset>");
                    writer.WriteLine(AddTab(4) + "<hole>false</hole>");
                    writer.WriteLine(AddTab(3) + "</containment>");
                }
            }
            if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S10_CAV_180_SK_XX") // spezieller Horizontal Bohrer mit Anschlagplatte
            {
                // The rough tool is given as diameter 4 with corner radius 2.
                writer.WriteLine(AddTab(3) + "<rough_diameter>" + SetDecPunkt(4.0) + "</rough_diameter>");
                writer.WriteLine(AddTab(3) + "<rough_corner_radius>" + SetDecPunkt(2.0) + "</rough_corner_radius>");
            }

            // An empty or positive X_AngleEnd limits machining to angles from 0 to that end. The
            // || skips Convert.ToSingle for empty text, which is then written as it stands.
            if (Convert.ToString(fB.GetParameter(FbMW.X_AngleEnd)) == "" || Convert.ToSingle(fB.GetParameter(FbMW.X_AngleEnd)) > 0)
            {
                writer.WriteLine(AddTab(3) + "<angles>");
                writer.WriteLine(AddTab(4) + "<start>" + SetDecPunkt(0) + "</start>");
                writer.WriteLine(AddTab(4) + "<end>" + SetDecPunkt(fB.GetParameter(FbMW.X_AngleEnd)) + "</end>");
                writer.WriteLine(AddTab(4) + "<range>inside</range>");
                writer.WriteLine(AddTab(4) + "<trim>false</trim>");
                writer.WriteLine(AddTab(3) + "</angles>");
            }
            if (Convert.ToInt32(W.GetParameter(WorkConstants.Imp_IndicationType)) == 7) // Teleskopunterlage - Außen beginnen
            {
                // Indication type 7 forces cut order 2 regardless of X_CutOrder.
                writer.WriteLine(AddTab(3) + "<cut_order>" + GetCutOrderText(2) + "</cut_order>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<cut_order>" + GetCutOrderText(Convert.ToInt16(fB.GetParameter(FbMW.X_CutOrder))) + "</cut_order>");
            }
            // Mirrored steps on non-IOP material cut in a spiral, RestTiefe names cut zigzag, and
            // all others cut one way.
            if (MIRROR == 1 && Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true), null) == 0)
            {
                writer.WriteLine(AddTab(3) + "<cut_method>spiral</cut_method>");
            }
            else if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Contains("RestTiefe"))
            {
                writer.WriteLine(AddTab(3) + "<cut_method>zigzag</cut_method>");
            }
            else
            {
                writer.WriteLine(AddTab(3) + "<cut_method>one_way</cut_method>");
            }
            // The two branches map Milldirection in opposite ways. A value of 0 gives conventional
            // for mirrored, ReverseSide and Typ 5 steps, but climb for the others; RestTiefe names
            // in the second branch get no one_way_dir.
            if ((MIRROR == 1) || (ReverseSide == 1) || Typ == 5)
            { //# bei mirror geht erstmal nur -> bei geschliffenen Blöcken kommt auch one_way zum Tragen (bestimmt die Richtung)
                if (FP.GetGeneralParameters(FbGeneralMW.Milldirection) == 0)
                {
                    writer.WriteLine(AddTab(3) + "<one_way_dir>conventional</one_way_dir>");
                }
                else
                {
                    writer.WriteLine(AddTab(3) + "<one_way_dir>climb</one_way_dir>");
                }
            }
            else
            {
                // da man die Gleichlauf-gegenlauf Richtung im work.mpr einstellt, wird die Einstellung im VProfile in der MW-Vorlage gemacht 
                //20150820  jetzt doch an VProfile richten - Bei Restkontur hier prüfen, welche Position im VP später eingestellt wird
                if (!(Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Contains("RestTiefe")))
                {
                    if (((int)FP.GetGeneralParameters(FbGeneralMW.Milldirection)) == 0)
                    {
                        writer.WriteLine(AddTab(3) + "<one_way_dir>climb</one_way_dir>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(3) + "<one_way_dir>conventional</one_way_dir>");
                    }
                }
            }


            // X_MillFlatlands equal to 1 also machines flat areas.
            if (Convert.ToInt32(fB.GetParameter(FbMW.X_MillFlatlands)) == 1)
            {
                writer.WriteLine(AddTab(3) + "<machine_flatlands>true</machine_flatlands>");
            }
            if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)).Contains("RestTiefe"))  // beginn für die Restflächenfräser Z-Start ist Höhete-30Grad bis Sinudentalhöhe ez; siehe PpT_S10
            {
                // RestTiefe starts at half the nesting height minus the cutting-edge length plus
                // 0.6, and ends 1 below the negative half height. Height 20 with edge length 6
                // gives a range from 4.6 to -11.
                firstStartP = Nesting.GetHeight() / 2 - Convert.ToSingle(Tool.GetParameter(HK.T.LCuttingEdge)) + 0.6f;
                writer.WriteLine(AddTab(3) + "<heights start=\"" + SetDecPunkt(firstStartP) + "\" end=\"" + SetDecPunkt((Nesting.GetHeight() / -2 - 1) * 1) + "\"/>");
            }
            // Indication type 2 on NBA prosthesis material with tools under 2.2 limits heights
            // from half the nesting height down to -1.
            if (Convert.ToInt32(W.GetParameter(WorkConstants.Imp_IndicationType)) == 2
                && Material.MaterialIsProsthesesNBA(Nesting.GetMaterialID(-1, true)) == 1
                && Convert.ToDouble(Tool.GetParameter(HK.T.D)) < 2.2)
            {
                writer.WriteLine(AddTab(3) + "<heights start=\"" + SetDecPunkt(Nesting.GetHeight() / 2) + "\" end=\"" + SetDecPunkt(-1) + "\"/>");
            }
            // The SinSteg names also check dynamic holder collision against machining surfaces,
            // matching their API clearances at the cycle start.
            if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_SinSteg_180" ||
                Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_SinSteg_0")
            {
                writer.WriteLine(AddTab(3) + "<dhc>");
                writer.WriteLine(AddTab(4) + "<check_with_machining_surfaces>true</check_with_machining_surfaces>");
                writer.WriteLine(AddTab(3) + "</dhc>");
            }

            writer.WriteLine(AddTab(2) + "</pattern>");


            writer.WriteLine(AddTab(2) + "<!-- links parameters -->");
            // The link section covers the clearance area, distances, first entry, last exit and
            // the three kinds of links.
            writer.WriteLine(AddTab(2) + "<link>");
            writer.WriteLine(AddTab(3) + "<distances>");
            writer.WriteLine(AddTab(4) + "<clearance_area>");
            // S10_180_IVOS2 marks the clearance height as user defined.
            if (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S10_180_IVOS2")
            {
                writer.WriteLine(AddTab(5) + "<height_definition>user_defined</height_definition>");
            }
            // Prosthetic-disk materials use RZE as the clearance height; all others get the line
            // built by DefaultClearence from Typ, 0 and fB.
            if (Material.MaterialIsProteticDisk(Nesting.GetMaterialID(-1, true)) == 1)
            {
                writer.WriteLine(AddTab(5) + "<height>" + SetDecPunkt(RZE) + "</height>");
            }
            else
            {
                writer.WriteLine(AddTab(5) + DefaultClearence(Typ, 0, fB));
            }
            writer.WriteLine(AddTab(5) + "<direction name=\"I\"" + sAngle + "/>");
            writer.WriteLine(AddTab(4) + "</clearance_area>");
            // KeepOrientation(Typ) supplies one line of the distances block.
            writer.WriteLine(AddTab(4) + KeepOrientation(Typ));
            writer.WriteLine(AddTab(4) + "<rapid>0.5</rapid>");
            writer.WriteLine(AddTab(4) + "<feed>0.5</feed>");
            writer.WriteLine(AddTab(4) + "<air>2</air>");
            writer.WriteLine(AddTab(3) + "</distances>");
       
            writer.WriteLine(AddTab(3) + "<first_entry>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            if (Material.MaterialIsPreFabAb(Nesting.GetMaterialID(-1, true)) == 0)
            {
                // && binds tighter than ||. On non-prefab materials a lead-in is written when the
                // step is non-grinding and not Typ 7, or mirrored, or Typ 5.
                if (!(Material.MaterialUseGrindingStrategy(Nesting.GetMaterialID(-1, true))) && Typ != 7 || MIRROR == 1 || Typ == 5)
                {
                    writer.WriteLine(AddTab(4) + "<lead_in>");
                    if (isRight == 1)
                    {
                        writer.WriteLine(AddTab(5) + "<type>vertical_tang_arc</type>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(5) + "<type>vertical_tang_arc</type>");
                    }
                    writer.WriteLine(AddTab(5) + "<length>1.5</length>");
                    writer.WriteLine(AddTab(5) + "<width>1.5</width>");
                    writer.WriteLine(AddTab(4) + "</lead_in>");
                }
            }
            writer.WriteLine(AddTab(3) + "</first_entry>");


            writer.WriteLine(AddTab(3) + "<last_exit>");
            writer.WriteLine(AddTab(4) + "<type>clearance_area</type>");
            writer.WriteLine(AddTab(3) + "</last_exit>");


            // With isRight 0, links use feed distance and the clearance area. ReverseSideWave
            // forces the clearance area for every small and large link.
            if (isRight == 0)
            {
                writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
                writer.WriteLine(AddTab(4) + "<small>");

                if (ReverseSideWave == 1)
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

                // The gap size written here is 1.
                EL = 1;
                if (Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                {
                    EL = 1;
                }
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(EL) + "</size>");

                writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
                writer.WriteLine(AddTab(3) + "<links_between_slice>");
                writer.WriteLine(AddTab(4) + "<small>");
                if (ReverseSideWave == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else
                {
                    writer.WriteLine(AddTab(5) + "<type>feed_distance</type>");
                }
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");

                // LeftMaterialLevel 1 or ReverseSideWave retract to the clearance area; otherwise
                // Typ 7 links directly between slices.
                if (Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else if (ReverseSideWave == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else
                {
                    if (Typ == 7)
                    {
                        writer.WriteLine(AddTab(5) + "<type>direct</type>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    }
                }


                // Large slice links get a 0.5 lead-in unless the step is Typ 7 or
                // LeftMaterialLevel is 1.
                if (Typ != 7 && Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 0)
                {
                    writer.WriteLine(AddTab(4) + "<lead_in>");
                    if (isRight == 1)
                    {
                        writer.WriteLine(AddTab(5) + "<type>vertical_tang_arc</type>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(5) + "<type>vertical_tang_arc</type>");
                    }
                    writer.WriteLine(AddTab(5) + "<length>0.5</length>");
                    writer.WriteLine(AddTab(5) + "<width>0.5</width>");
                    writer.WriteLine(AddTab(4) + "</lead_in>");
                }
                writer.WriteLine(AddTab(4) + "</large>");
                EL = 1;
                if (Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                {
                    EL = 1;
                }
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(EL) + "</size>");

                writer.WriteLine(AddTab(3) + "</links_between_slice>");
                writer.WriteLine(AddTab(3) + "<links_between_pass>");
                writer.WriteLine(AddTab(4) + "<small>");
                if (ReverseSideWave == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else
                {
                    // Small pass links are splines unless ReverseSideWave is set.
                    writer.WriteLine(AddTab(5) + "<type>spline</type>");
                }

                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                if (ReverseSideWave == 1 || Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                {
                    writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                }
                else
                {
                    if (Typ == 7)
                    {
                        writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                    }
                }
                writer.WriteLine(AddTab(4) + "</large>");
                // Large pass links go to the clearance area, with a size of 1.5.
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(1.5) + "</size>");
                writer.WriteLine(AddTab(3) + "</links_between_pass>");
            }
            else
            {
                // With isRight 1, small links are splines and large links go to the clearance
                // area. The size is 2, or 1 when LeftMaterialLevel is 1.
                writer.WriteLine(AddTab(3) + "<gaps_along_cut>");
                writer.WriteLine(AddTab(4) + "<small>");
                writer.WriteLine(AddTab(5) + "<type>spline</type>");     // Mikro-drill
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");                // Mikro-drill use in UT and other deep cavities
                writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");
                writer.WriteLine(AddTab(4) + "</large>");
                EL = 2;
                if (Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                {
                    EL = 1;
                }
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(EL) + "</size>");

                writer.WriteLine(AddTab(3) + "</gaps_along_cut>");
                writer.WriteLine(AddTab(3) + "<links_between_slice>");
                writer.WriteLine(AddTab(4) + "<small>");
                writer.WriteLine(AddTab(5) + "<type>spline</type>");
                writer.WriteLine(AddTab(4) + "</small>");
                writer.WriteLine(AddTab(4) + "<large>");
                writer.WriteLine(AddTab(5) + "<type>clearance_area</type>");  // Mikro-drill use in UT and other deep cavities
                writer.WriteLine(AddTab(4) + "</large>");
                EL = 2;
                if (Convert.ToInt32(fB.GetParameter(FbMW.X_LeftMaterialLevel)) == 1)
                {
                    EL = 1;
                }
                writer.WriteLine(AddTab(4) + "<size>" + SetDecPunkt(EL) + "</size>");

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

            // Tilted cycles output 5-axis with a fixed tilt angle of 0 about axis I, reversed with
            // X_Angle like the other directions.
            if (Give5axAngle > 0)
            {
                writer.WriteLine(AddTab(3) + "<out_type>5axis</out_type>");
                writer.WriteLine(AddTab(3) + "<tilt_strategy>fixed_angle</tilt_strategy>");
                writer.WriteLine(AddTab(3) + "<tilt_angle>0</tilt_angle>");
                writer.WriteLine(AddTab(3) + "<tilt_axis name=\"I\"" + sAngle + "/>");
                writer.WriteLine(AddTab(3) + "<tilt_axis_type>line</tilt_axis_type>");
                // Engines that are not 5-axis get fixed angle limits. 5-axis engines get a conic
                // limit only for S10_CAV_180 and S20_CAV_180, from 0 to EngineSets.MaxAngle()
                // around the -Z direction.
                if (EngineSets.Is5AxEngine() == false)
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
                else if ((Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S10_CAV_180") || (Convert.ToString(fB.GetParameter(FbMW.X_FBName)) == "S20_CAV_180"))
                {
                    writer.WriteLine(AddTab(3) + "<limits>");
                    writer.WriteLine(AddTab(4) + "<conic_w1>0</conic_w1>");
                    writer.WriteLine(AddTab(4) + "<conic_w2>" + EngineSets.MaxAngle().ToString() + "</conic_w2>");
                    writer.WriteLine(AddTab(4) + "<conic_axis>user_defined_dir</conic_axis>");
                    writer.WriteLine(AddTab(4) + "<conic_user_dir x=\"0\" y=\"0\" z=\"-1\" />");
                    writer.WriteLine(AddTab(3) + "</limits>");
                }
                // The angle may change by at most 0.5 per step.
                writer.WriteLine(AddTab(3) + "<max_angle_step>0.5</max_angle_step>");
            }
            else
            {

                // Untilted cycles are plain 3-axis.
                writer.WriteLine(AddTab(3) + "<out_type>3axis</out_type>");

            }
            writer.WriteLine(AddTab(2) + "</tool_axis>");
            // SetSpindle writes the spindle settings last. The cycle element opened by the header
            // is closed only on the next line.
            SetSpindle(writer, ref fB);
            writer.WriteLine(AddTab(1) + "</cycle>");
        }


        #endregion



    }
}
