/*
 * Answers per-material and per-blank questions for the CAM layer. Most methods return a byte flag
 * of 1 or 0, or clamp a value the caller passes by reference. Strategy questions resolve a
 * material ID to its slot in M through GetMaterialIndex and test that entry's strategyType.
 * Tool-selection questions combine a Work parameter with the material's MS.P table. Blank, bar and
 * tool-station answers also read shared state from Nesting, EngineSets, GlobalV, OEM and Caldefen.
 * Inside a method, checks run top to bottom and later assignments override earlier ones, so the
 * order of the checks decides the result.
 */
using System;
using System.Collections.Generic;
using Set = DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set;
using FbMW = DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW;
using WorkConstants = DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants;
using CAMStrategyType = DentalCAM.ViewModels.Module.ParameterAddresses.CAMStrategyType;
using CAMToolGroup = DentalCAM.ViewModels.Module.ParameterAddresses.CAMToolGroup;

namespace DentalCAM.ViewModels.Module
{
    public static partial class Material
    {
        /// <summary>
        /// Returns 1 only when the work enables the 0.6 mm drilling tool and the material either
        /// selects that tool or sets none of the other options in _surfaceParameters. materialIndex
        /// indexes M directly, while materialID goes through GetMaterialIndex for the strategy
        /// test. Passing IDs of two different materials therefore mixes one material's flags with
        /// the other's strategy.
        /// </summary>
        public static float IsDrillingSurfacesToolSelected_0_6mm(Work W, int materialIndex, int materialID)
        {
            var otherOption = false;
            // DrillWZG06 is skipped so that otherOption reflects only the competing surface
            // options, not the tool being asked about.
            foreach (short surfaceParameter in _surfaceParameters)
            {
                if (surfaceParameter != Set.MS.DrillWZG06)
                    otherOption |= Convert.ToBoolean(M[materialIndex].MS.P[surfaceParameter]);

            }

            var result = false;
            // Grinding materials keep their 0.6 mm choice in DrillWZG06_Grind, and milling
            // materials keep it in DrillWZG06.
            if (MaterialUseGrindingStrategy(materialID))
            {
                // !otherOption is the fallback: a material with no surface option set counts as
                // selecting this tool. For example, if all flags are 0, result is true, and the
                // method returns 1 whenever the work parameter is on.
                result = Convert.ToBoolean(M[materialIndex].MS.P[Set.MS.DrillWZG06_Grind]) || !otherOption;
            }
            else
            {
                result = Convert.ToBoolean(M[materialIndex].MS.P[Set.MS.DrillWZG06]) || !otherOption;
            }

            if (Convert.ToBoolean(W.GetParameter(WorkConstants.DrillingSurfacesTool_0_6mm)) && result)
                return 1;
            return 0;
        }

        /// <summary>
        /// No fallback here: the work parameter and the material's DrillWZG15 flag must both be
        /// set.
        /// </summary>
        public static float IsDrillingSurfacesToolSelected_1_5mm(Work W, int materialIndex)
        {
            if (Convert.ToBoolean(W.GetParameter(WorkConstants.DrillingSurfacesTool_1_5mm)) &&
                Convert.ToBoolean(M[materialIndex].MS.P[Set.MS.DrillWZG15]))
                return 1;
            return 0;
        }

        public static float IsDrillingSurfacesToolSelected_0_5mm(Work W)
        {
            // Returns the work parameter converted to a byte without normalising it, so a stored 2
            // returns 2, while true returns 1 and false returns 0.
            return Convert.ToByte(W.GetParameter(WorkConstants.DrillingSurfacesTool_0_5mm));
        }

        /// <summary>
        /// Same rule as the 0.6 mm drilling check, keyed on Activate06_180. The work's
        /// BasalSurfacesTool_0_6mm parameter is tested first, and the material flags decide only
        /// when it is set.
        /// </summary>
        public static byte IsBasalSurfacesToolSelected_0_6mm(Work W, int materialIndex)
        {
            var otherOption = false;
            foreach (short surfaceParameter in _surfaceParameters)
            {
                if(surfaceParameter != Set.MS.Activate06_180)
                    otherOption |= Convert.ToBoolean(M[materialIndex].MS.P[surfaceParameter]);
                
            }

            if (Convert.ToBoolean(W.GetParameter(WorkConstants.BasalSurfacesTool_0_6mm)))
            {
                if (Convert.ToBoolean(M[materialIndex].MS.P[Set.MS.Activate06_180]) || !otherOption)
                    return 1;
                return 0;
            }

            return 0;
        }

        public static byte IsAttachmentSurfacesToolSelected_1_2mm(Work W, int materialIndex)
        {
            var otherOption = false;
            // The list holds two entries, and the loop skips Activate12_Attachment, so otherOption
            // reflects only DrillWZG12. With DrillWZG12 set and Activate12_Attachment clear, the
            // method returns 0 even when the work enables the tool.
            List<short> dia12ToolParameter = new List<short>();
            dia12ToolParameter.Add(Set.MS.DrillWZG12);
            dia12ToolParameter.Add(Set.MS.Activate12_Attachment);
            foreach (short surfaceParameter in dia12ToolParameter)
            {
                if(surfaceParameter != Set.MS.Activate12_Attachment)
                    otherOption |= Convert.ToBoolean(M[materialIndex].MS.P[surfaceParameter]);
            }

            if (Convert.ToBoolean(W.GetParameter(WorkConstants.AttachmentSurfacesTool_1_2mm)) &&
                (Convert.ToBoolean(M[materialIndex].MS.P[Set.MS.Activate12_Attachment]) || !otherOption))
                return 1;
            return 0;
        }

        /// <summary>
        /// Same pattern as the basal check, keyed on Activate06_Attachments and the work's
        /// AttachmentSurfacesTool_0_6mm parameter.
        /// </summary>
        public static byte IsAttachmentSurfacesToolSelected_0_6mm(Work W, int materialIndex)
        {
            var otherOption = false;
            foreach (short surfaceParameter in _surfaceParameters)
            {
                if(surfaceParameter != Set.MS.Activate06_Attachments)
                    otherOption |= Convert.ToBoolean(M[materialIndex].MS.P[surfaceParameter]);
            }

            if (Convert.ToBoolean(W.GetParameter(WorkConstants.AttachmentSurfacesTool_0_6mm)))
            {
                if (Convert.ToBoolean(M[materialIndex].MS.P[Set.MS.Activate06_Attachments]) || !otherOption)
                    return 1;
                else
                    return 0;
            }

            return 0;
        }
        
        public static byte GetSpecialToolCavity(int materialIndex)
        {
            // Math.Round on the stored value rounds halves to even, so 2.5 gives 2 and 3.5 gives 4
            // before the cast to byte.
            return (byte) Math.Round(Convert.ToSingle(M[materialIndex].MS.P[Set.MS.SpecialToolCav]));
        }

        public static bool MaterialUseGrindingStrategy(int MatID)
        {
            var mtrlIdx = GetMaterialIndex(MatID, -1);
            // True for both grinding strategies. MaterialIsGrindingWheel tests DiscGrinding alone,
            // so it is a subset of this check, and "this && wheel == 0" elsewhere means block
            // grinding only.
            if (M[mtrlIdx].strategyType == CAMStrategyType.BlockGrinding ||
                M[mtrlIdx].strategyType == CAMStrategyType.DiscGrinding) return true;

            return false;
        }

        public static byte MaterialUseION(int MatID)
        {
            var mtrlIdx = GetMaterialIndex(MatID, -1);

            // Maps the material's ionisation flag to 1 or 0.
            if (M[mtrlIdx].ionisation ) return 1;

            return 0;
        }

        public static byte MaterialHasUserLabel(int MatID)
        {
            // Grinding materials and OEM ID 29 have no user label; every other case returns 1.
            if (MaterialUseGrindingStrategy(MatID) || OEM.Instance.OEMID() == 29) return 0;

            return 1;
        }

        /// <summary>
        /// Lowers V in place to a material-specific ceiling and never raises it. Because every cap
        /// only lowers V, the final value is the smallest applicable cap. For example, material 6
        /// with V = 0.45 is capped to 0.3 at the second switch and stays there, since the later 0.4
        /// cap does not raise it.
        /// </summary>
        public static void CheckPathSpacingFinishing(int MatID, ref float V, byte IsCavity, ref Work W, ref FB fB)
        {
            // An FB whose name contains "SinSteg" (ordinal, case-sensitive) leaves V untouched,
            // ahead of every other rule.
            if (fB.GetParameter(FbMW.X_FBName).ToString().Contains("SinSteg")) return;

            // Indication type 15 on a cavity caps V at 0.1 and returns, so the material caps below
            // are not applied in that case.
            if (Convert.ToDouble(W.GetParameter(WorkConstants.Imp_IndicationType)) == 15.0 && IsCavity == 1)
            {
                if ((double)V > 0.1) V = 0.1f;
                return;
            }

            switch (MatID)
            {
                case 9:
                case 24:
                case 37:
                    if ((double)V > 0.3)
                        V = 0.3f;
                    break;
            }

            // Caps this group at 0.5. For example, material 55 with V = 0.7 becomes 0.5.
            if (MatID == 2 || MatID == 3 || MatID == 5 || MatID == 7 || MatID == 40 || MatID == 41 || MatID == 55)
            {
                if ((double)V > 0.5)
                    V = 0.5f;
            }

            switch (MatID)
            {
                case 6:
                case 8:
                case 20:
                    if ((double)V > 0.3)
                        V = 0.3f;
                    break;
            }

            switch (MatID)
            {
                case 26:
                case 53:
                case 54:
                    if ((double)V > 0.3)
                        V = 0.3f;
                    break;
            }

            // Materials 6, 8 and 20 already hold at most 0.3 from the earlier switch, so this 0.4
            // cap changes V only for 1, 21, 22 and 25.
            switch (MatID)
            {
                case 1:
                case 25:
                case 6:
                case 8:
                case 20:
                case 21:
                case 22:
                    if ((double)V > 0.4)
                        V = 0.4f;
                    break;
            }

            if (MatID == 42 && (double)V > 0.5)
                V = 0.5f;
        }

        /// <summary>
        /// Caps V in place: materials 9, 24 and 37 at 0.5, and materials 2, 3, 5, 7, 40, 41 and 55
        /// at 0.6.
        /// </summary>
        public static void CheckDeliveryFinishing(int MatID, ref float V)
        {
            switch (MatID)
            {
                case 9:
                case 24:
                case 37:
                    if ((double)V > 0.5)
                        V = 0.5f;
                    break;
            }

            // && binds tighter than ||, so this returns early when MatID is outside the 0.6 group
            // or V is already at most 0.6. For example, MatID 5 with V = 0.8 falls through and is
            // set to 0.6, while MatID 9 with V = 0.8 was set to 0.5 above and then returns here.
            if (MatID != 2 && MatID != 3 && MatID != 5 && MatID != 7 && 
                (MatID != 40 && MatID != 41) && MatID != 55 || (double)V <= 0.6)
                return;
            V = 0.6f;
        }

        public static byte MaterialScipSide1(int MatID)
        {
            var result = (byte) 0;
            // && binds before ||, so this matches 23 or any ID from 338 to 341 inclusive. The same
            // set recurs in several methods below.
            if (MatID == 23 || MatID >= 338 && MatID <= 341)
                result = (byte) 1;
            return result;
        }

        /// <summary>
        /// Returns 1 only for block grinding: the grinding strategy sets it, and the later
        /// disc-grinding check clears it again.
        /// </summary>
        public static byte MatAllowBothStegTypes(int MatID)
        {
            var result = (byte) 0;
            if (MaterialUseGrindingStrategy(MatID))
                result = (byte) 1;
            if (MaterialIsGrindingWheel(MatID) == 1)
                result = (byte) 0;

            return result;
        }

        public static byte MaterialPlanBlank(int MatID)
        {
            var result = (byte) 0;
            if (MatID == 23 || MatID >= 338 && MatID <= 341)
                result = 1;
            return result;
        }

        /// <summary>
        /// Unlike the other strategy helpers, a failing index lookup here is traced and reported as
        /// 0 instead of throwing to the caller.
        /// </summary>
        public static byte MaterialIsPreFabAb(int MatID)
        {
            byte result = 0;
            try
            {
                if (M[GetMaterialIndex(MatID, -1)].strategyType == CAMStrategyType.Prefab) result = 1;
            }
            catch (Exception ex)
            {
                Utils.ExceptionHandler.TraceException(ex);
            }

            return result;
        }

        /// <summary>
        /// Starts from blockMandrelOffsetZ divided by 1000, or 0 when it is null, and negates it
        /// when MaterialFlipSide reports 1. For example, 2500 gives 2.5, or -2.5 when flipped.
        /// Materials 13 and 110 on blanks taller than 15 are then fixed at -1.5, whatever the
        /// offset or flip.
        /// </summary>
        public static float GetMaterialZShift(int MatID, float Blankheight)
        {
            var mtrlIdx = GetMaterialIndex(MatID, -1);
            var result = .0f;

            if (M[mtrlIdx].blockMandrelOffsetZ != null)
                result = Convert.ToSingle(M[mtrlIdx].blockMandrelOffsetZ) / 1000;

            if (MaterialFlipSide(MatID) == 1)
                result *= -1;

            if (MatID == 13 && Blankheight > 15)
                result = -1.5f;

            if (MatID == 110 && Blankheight > 15)
                result = -1.5f;

            return result;
        }

        /// <summary>
        /// Rotation is turned off for blank IDs 1001..1199, 3001..3199, 4001, 5001, 6001 and 7001.
        /// It is also turned off when the selected work has a bar with a block-grinding material,
        /// or when an Caldefen disk is active.
        /// </summary>
        public static byte MaterialAllowRotation(short BlankID)
        {
            // Rotation starts allowed, and each check can only clear it, so the order of the
            // checks does not change the result.
            var result = (byte) 1;
            if (BlankID > 1000 && BlankID < 1200)
                result = (byte) 0;
            if (BlankID > 3000 && BlankID < 3200)
                result = (byte) 0;
            if (BlankID == 4001)
                result = (byte) 0;
            if (BlankID == 5001)
                result = (byte) 0;
            if (BlankID == 6001)
                result = (byte) 0;
            if (BlankID == 7001)
                result = (byte) 0;

            // This condition does not depend on BlankID: it reads the work held in
            // Mousecontrol.Instance.SelWork and the nesting's current material. The same BlankID
            // can therefore give different results as that state changes.
            if (GlobalV.Mp.SendWork(Mousecontrol.Instance.SelWork).HasBar() &&
                (GetStrategieTyp(GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1)) ==
                 CAMStrategyType.BlockGrinding))
                result = (byte) 0;
            if (Caldefen.IsCaldefenDisk(0) == 1)
                result = (byte) 0;

            return result;
        }

        /// <summary>
        /// Every check here only sets the flag, so any single match returns 1.
        /// </summary>
        public static byte HoldSTLZeroPoint(int MatID, int blankID)
        {
            byte result = 0;
            if (MatID == 39)
                result = 1;
            if (MatID == 18 && blankID == 199)
                result = (byte) 1;
            if (MaterialIsPreFabAb(MatID) == 1)
                result = (byte) 1;
            // When GlobalV.AutoCalc is 1, the STL zero point is held for every material.
            if (GlobalV.AutoCalc == 1)
                result = (byte) 1;
            if (MatID == 23 || MatID >= 338 && MatID <= 341)
                result = (byte) 1;
            if (Caldefen.IsCaldefenDisk(MatID) == 1)
                result = (byte) 1;

            return result;
        }

        /// <summary>
        /// Returns 1 for 23, 338 to 341, and the listed IDs. The set overlaps MaterialHasFixBar but
        /// differs from it: 23, 338 to 341 and 319 appear only here, while 80, 172 and prefab
        /// materials appear only there.
        /// </summary>
        public static byte MaterialAutoPlaceBar(int MatID)
        {
            var result = (byte) 0;
            if (MatID == 23 || MatID >= 338 && MatID <= 341)
                result = (byte) 1;
            else if (MatID == 31)
                result = (byte) 1;
            else if (MatID == 48)
                result = (byte) 1;
            else if (MatID == 51)
                result = (byte) 1;
            else if (MatID == 70)
                result = (byte) 1;
            else if (MatID == 261)
                result = (byte) 1;
            else if (MatID == 58)
                result = (byte) 1;
            else if (MatID == 64)
                result = (byte) 1;
            else if (MatID == 69)
                result = (byte) 1;
            else if (MatID == 84)
                result = (byte) 1;
            else if (MatID == 89)
                result = (byte) 1;
            else if (MatID == 96)
                result = (byte) 1;
            else if (MatID == 98)
                result = (byte) 1;
            else if (MatID == 102)
                result = (byte) 1;
            else if (MatID == 103)
                result = (byte) 1;
            else if (MatID == 319)
                result = (byte) 1;
            return result;
        }

        /// <summary>
        /// Block-grinding materials and material 31 return 1. The disc-grinding check comes last,
        /// so it clears the flag even for 31.
        /// </summary>
        public static byte MaterialUseGrindBar(int MatID)
        {
            var result = (byte) 0;
            if (MaterialUseGrindingStrategy(MatID))
                result = (byte) 1;
            if (MatID == 31)
                result = (byte) 1;
            if (MaterialIsGrindingWheel(MatID) == 1)
                result = (byte) 0;

            return result;
        }

        /// <summary>
        /// Non-grinding materials get the starting value of -0.5. The prefab check runs last, so
        /// prefab materials always return -8 whatever the grinding branches produced.
        /// </summary>
        public static float GetLInsideBarWork(ref Work W, int MatID)
        {
            var b = 0.0f;
            var h = 0.0f;
            var num = 0.0f;
            var result = -0.5f;
            if (MaterialUseGrindingStrategy(MatID))
            {
                result = -0.5f;
                if (Convert.ToInt32(W.GetParameter(WorkConstants.Imp_IndicationType)) == 2)
                    result = -1.2f;
            }

            if (MaterialUseGrindingStrategy(MatID))
            {
                GetGrindBarGeo(ref b, ref h, ref W);
                result = num * -1f;
            }

            if (MaterialIsPreFabAb(MatID) == 1) result = -8f;
            return result;
        }

        /// <summary>
        /// Each check only sets the flag: prefab materials and the listed IDs return 1, and every
        /// other material returns 0.
        /// </summary>
        public static byte MaterialHasFixBar(int MatID)
        {
            var result = (byte) 0;
            if (MaterialIsPreFabAb(MatID) == 1)
                result = 1;
            if (MatID == 31)
                result = 1;
            if (MatID == 48)
                result = (byte) 1;
            if (MatID == 51)
                result = (byte) 1;
            if (MatID == 58)
                result = (byte) 1;
            if (MatID == 261)
                result = (byte) 1;
            if (MatID == 64)
                result = (byte) 1;
            if (MatID == 69)
                result = (byte) 1;
            if (MatID == 70)
                result = (byte) 1;
            if (MatID == 80)
                result = (byte) 1;
            if (MatID == 84)
                result = (byte) 1;
            if (MatID == 89)
                result = (byte) 1;
            if (MatID == 96)
                result = (byte) 1;
            if (MatID == 98)
                result = (byte) 1;
            if (MatID == 102)
                result = (byte) 1;
            if (MatID == 103)
                result = (byte) 1;
            if (MatID == 172)
                result = (byte) 1;

            return result;
        }

        public static byte MaterialIsPritiCrown(int MatID)
        {
            if (MatID == 39)
                return 1;
            return 0;
        }

        /// <summary>
        /// Returns 1 for the listed materials. It fills b and L only for specific blank IDs, and
        /// any other blank leaves the caller's values unchanged.
        /// </summary>
        public static byte MaterialHasSpecialBlank(int MatID, short BlankID, ref float b, ref float L)
        {
            byte result = 0;
            switch (MatID)
            {
                case 31:
                case 48:
                case 64:
                case 103:
                case 172:
                {
                    result = 1;
                    // Blanks 1001 and 1102 get b = 16 and L = 15, blank 1002 gets b = 11.5 and L =
                    // 15, and other blank IDs keep the caller's b and L.
                    if (BlankID == 1001 || BlankID == 1102)
                    {
                        b = 16f;
                        L = 15f;
                    }
                    else if (BlankID == 1002)
                    {
                        b = 11.5f;
                        L = 15f;
                    }

                    break;
                }
            }

            if (MatID == 98 || MatID == 102)
            {
                b = 12f;
                L = 20f;
            }

            if (MatID == 69)
            {
                result = 1;
                if (BlankID == 1001)
                {
                    b = 10f;
                    L = 19.5f;
                }
            }

            if (MatID == 70 || MatID == 80)
            {
                result = 1;
                if (BlankID == 5001)
                {
                    b = 12f;
                    L = 16f;
                }
            }

            if (MatID == 51 || MatID == 261)
            {
                result = 1;
                if (BlankID == 3001)
                {
                    b = 12f;
                    L = 15f;
                }
            }

            // Materials 84 and 96 get b = 14 and L = 20 for every blank ID.
            if (MatID == 84 || MatID == 96)
            {
                result = 1;

                b = 14f;
                L = 20f;
            }

            return result;
        }

        /// <summary>
        /// Flags matrix blanks and fills b and L in place. The block-grinding check seeds the
        /// result with 1, and no case below clears it. The nested switch handles materials that the
        /// outer cases do not list.
        /// </summary>
        public static byte BlankIsMatrixBlank(int MatID, short BlankID, ref float b, ref float L)
        {
            byte result = 0;
            // Block-grinding materials return 1 even when no case below matches. In that case b
            // and L stay as passed in, unless the blank ID falls in the 100 to 199 lookup.
            if (MaterialUseGrindingStrategy(MatID) && MaterialIsGrindingWheel(MatID) == 0) result = 1;
            switch (MatID)
            {
                case 31:
                case 48:
                case 64:
                case 103:
                case 172:
                case 226:
                case 319:
                {
                    result = 1;
                    // Sizes depend on the blank: 1001 gets 16 x 15, 1002 and 1101 get 11.5 x 15,
                    // 1102 gets 15.8 x 15, and other blanks leave b and L unchanged.
                    if (BlankID == 1001)
                    {
                        b = 16f;
                        L = 15f;
                    }
                    else if (BlankID == 1002)
                    {
                        b = 11.5f;
                        L = 15f;
                    }
                    else if (BlankID == 1101)
                    {
                        b = 11.5f;
                        L = 15f;
                    }
                    else if (BlankID == 1102)
                    {
                        b = 15.8f;
                        L = 15f;
                    }

                    break;
                }
                case 58:
                {
                    result = (byte) 1;
                    b = 16f;
                    L = 18f;
                    break;
                }
                case 189:
                {
                    result = 1;
                    b = 10f;
                    L = 20f;
                    break;
                }
                default:
                    switch (MatID)
                    {
                        case 98:
                        case 102:
                        {
                            result = (byte) 1;
                            b = 12f;
                            L = 20f;
                            break;
                        }
                        case 84:
                        {
                            result = (byte) 1;
                            b = 12f;
                            L = 20f;
                            break;
                        }
                        case 96:
                        {
                            result = (byte) 1;
                            b = 12f;
                            L = 20f;
                            break;
                        }
                        case 89:
                        {
                            result = (byte) 1;
                            b = 12f;
                            L = 15f;
                            break;
                        }
                        case 70:
                        {
                            result = (byte) 1;
                            b = 12f;
                            L = 16f;
                            break;
                        }
                        case 80:
                        {
                            result = (byte) 1;
                            b = 12f;
                            L = 16f;
                            break;
                        }
                        case 69:
                        {
                            result = (byte) 1;
                            // Only blank 4001 gets a size (14 x 19.5); material 69 returns 1 for
                            // any blank.
                            if (BlankID == 4001)
                            {
                                b = 14f;
                                L = 19.5f;
                            }

                            break;
                        }
                        case 51:
                        case 261:
                        {
                            result = (byte) 1;
                            if (BlankID == 3001)
                            {
                                b = 12f;
                                L = 17.26f;
                            }

                            break;
                        }
                        case 39:
                        {
                            result = (byte) 1;
                            if (BlankID == 2001)
                            {
                                b = 16f;
                                L = 20f;
                            }

                            break;
                        }
                        default:
                        {
                            // Blank IDs from 100 to 199 take their size from the blocks table
                            // entry whose code equals BlankID. y divided by 1000 goes to b and x
                            // divided by 1000 goes to L, so y = 14500 gives b = 14.5.
                            if (BlankID >= 100 && BlankID < 200)
                            {
                                var blockSize = blocks.Find(delegate(BlockSizes block)
                                {
                                    return block.code == BlankID;
                                });
                                b = blockSize.y / 1000.0f;
                                L = blockSize.x / 1000.0f;
                                result = 1;
                            }

                            break;
                        }
                    }

                    break;
            }

            return result;
        }

        public static void GetGrindBarGeo(ref float b, ref float h, ref Work W)
        {
            // The horizontal bar-width parameter fills b, and the vertical one fills h.
            b = Convert.ToSingle(W.GetParameter(WorkConstants.Imp_BarWideH));
            h = Convert.ToSingle(W.GetParameter(WorkConstants.Imp_BarWideV));
        }

        /// <summary>
        /// Picks the rough distance from the gap between half the nesting height and the bar node's
        /// Z. Side 0 subtracts nodeZ and any other side adds it. For example, with height 20 and
        /// nodeZ 4, side 0 gives a gap of 6 and a result of 2, and side 1 gives 14 and a result of
        /// 3. Gaps above 8 return 3 and all others return 2.
        /// </summary>
        public static float GetRoughDistGrindBar(ref Work W, byte Side)
        {
            var result = 0.0f;
            var nodeZ = 0.0f;
            var b = 0.0f;
            var h = 0.0f;
            byte mat = 0;
            W.GetGrindBarNode(ref b, ref h, ref nodeZ, ref mat);
            float gap;
            if (Side == 0)
                gap = Nesting.GetHeight() / 2f - nodeZ;
            else
                gap = Nesting.GetHeight() / 2f - nodeZ * -1;
            if (gap > 8f)
                result = 3f;
            else if (gap > 3f)
                result = 2f;
            else
                result = 2f;
            return result;
        }

        public static byte MaterialIsGrindingWheel(int MatID)
        {
            var mtrlIdx = GetMaterialIndex(MatID, -1);

            // Only DiscGrinding counts as a grinding wheel; BlockGrinding returns 0.
            if (M[mtrlIdx].strategyType == CAMStrategyType.DiscGrinding)
                return 1;
            return 0;
        }

        public static byte WorkSpaceCollisionOutsideBlank(int MatID)
        {
            // Starts at 1. Block grinding, block milling, prefab and material 35 clear it. The
            // final check forces 1 back for 254 and 342 to 349, ahead of any earlier clear.
            var result = (byte) 1;
            if (MaterialUseGrindingStrategy(MatID) && MaterialIsGrindingWheel(MatID) == 0)
                result = (byte) 0;
            if (MaterialIsBlockMill(MatID) == 1)
                result = (byte) 0;
            if (MaterialIsPreFabAb(MatID) == 1)
                result = (byte) 0;
            if (MatID == 35)
                result = (byte) 0;
            if (MatID == 254 || MatID >= 342 && MatID <= 349)
                result = (byte) 1;

            return result;
        }

        public static byte SkipColControl(int MatID)
        {
            return 0;
        }

        public static byte ShowWorkSpace(int MatID)
        {
            // Prefab materials and the 23 / 338 to 341 set hide the workspace; everything else
            // shows it.
            var result = (byte) 1;
            if (MaterialIsPreFabAb(MatID) == 1) result = (byte) 0;
            if (MatID == 23 || MatID >= 338 && MatID <= 341)
                result = (byte) 0;


            return result;
        }

        public static byte MatHasFlansch(int MatID)
        {
            var result = (byte) 1;
            // Both grinding strategies, block and disc, report no flange.
            if (MaterialUseGrindingStrategy(MatID))
                result = (byte) 0;
            return result;
        }

        /// <summary>
        /// Replaces the caller's array instead of filling it. The default is two zeros. Materials
        /// 43 and 44 get [0, h/6, -h/6], and material 56 gets [0, -1.5n, -0.5n, 0.5n, 1.5n] with n
        /// = h/5, where h is Nesting.GetHeight(). For example, h = 20 gives [0, 3.33, -3.33] and
        /// [0, -6, -2, 2, 6].
        /// </summary>
        public static void GetMatSAposLines(int MatID, ref float[] PosLine)
        {
            PosLine = new float[2];

            PosLine[0] = 0.0f;
            float num;
            if (MatID == 43)
            {
                num = Nesting.GetHeight() / 3f / 2f;

                PosLine = new float[3];

                PosLine[1] = num;
                PosLine[2] = -1f * num;
            }

            if (MatID == 44)
            {
                num = Nesting.GetHeight() / 3f / 2f;
                PosLine = new float[3];
                PosLine[1] = num;
                PosLine[2] = -1f * num;
            }

            if (MatID == 56)
            {
                num = Nesting.GetHeight() / 5f;

                PosLine = new float[5];
                PosLine[1] = num * -1.5f;
                PosLine[2] = num * -0.5f;
                PosLine[3] = num * 0.5f;
                PosLine[4] = num * 1.5f;
            }
        }

        /// <summary>
        /// Sets ColB to Grafic.ColBL, and only material 56 changes it further. Zlin is expected in
        /// the ascending layout that GetMatSAposLines builds for 56. Hoehe is not read.
        /// </summary>
        public static void GetColor(ref int MatID, ref float Hoehe, ref float Z, ref float[] Zlin,
            ref Grafic.GraficPoint ColB)
        {
            ColB = Grafic.ColBL;
            if (MatID != 56) return;
            // The scan runs from index 1 to UpperBound - 1 and stops at the first line above Z. If
            // none is above Z, index ends at UpperBound. With the five-element array [0, -6, -2,
            // 2, 6], Z = 0 stops at index 3 and Z = 10 ends at 4.
            int searchEnd = Zlin.GetUpperBound(0) - 1;
            short index;
            for (index = (short) 1; index <= searchEnd; index = (short) unchecked(index + 1))
            {
                if (Zlin[index] > Z)
                    break;
            }
            switch (index)
            {
                case 1:
                    ColB.R = 170;
                    ColB.G = 180;
                    ColB.b = 60;
                    break;
                case 2:
                    ColB.R = 190;
                    ColB.G = 200;
                    ColB.b = 88;
                    break;
                case 3:
                    ColB.R = 210;
                    ColB.G = 216;
                    ColB.b = 140;
                    break;
                case 4:
                    ColB.R = 220;
                    ColB.G = 225;
                    ColB.b = 170;
                    break;
                // Index 5 is reached only when Zlin has at least six elements; the five-element
                // layout for material 56 stops at 4.
                case 5:
                    ColB.R = 255;
                    ColB.G = 255;
                    ColB.b = 222;
                    break;
            }
        }

        public static byte MaterialAllowBDrillings(int MatID)
        {
            byte result = 1;
            if (OEM.Instance.BetaDongle() == 1) result = 1;
            // Prefab materials return 0; every other material returns 1.
            if (MaterialIsPreFabAb(MatID) == 1) result = 0;

            return result;
        }

        public static byte MaterialAllowPassDiff(int MatID)
        {
            // Pass differences are off for grinding, prefab and block-milling materials.
            var result = (byte) 1;
            if (MaterialUseGrindingStrategy(MatID))
                result = (byte) 0;
            if (MaterialIsPreFabAb(MatID) == 1)
                result = (byte) 0;
            if (MaterialIsBlockMill(MatID) == 1)
                result = (byte) 0;

            return result;
        }

        public static float MaterialToolShaftKonus(int MatID)
        {
            var result = 0.0f;
            // Only DiscMetals materials get a 0.1 shaft cone; all others get 0.
            if (MaterialIsHeavyMetal(MatID) == 1)
                result = 0.1f;
            return result;
        }

        public static byte MaterialIsHeavyMetal(int MatID)
        {
            var mtrlIdx = GetMaterialIndex(MatID, -1);
            if (M[mtrlIdx].strategyType == CAMStrategyType.DiscMetals)
                return 1;
            return 0;
        }

        public static byte MaterialHasSpecialCaviTool(int MatID)
        {
            if (MaterialIsHeavyMetal(MatID) == 1)
                return 1;

            return 0;
        }

        public static byte MaterialIsBlockMill(int MatID)
        {
            var mtrlIdx = GetMaterialIndex(MatID, -1);
            if (M[mtrlIdx].strategyType == CAMStrategyType.BlockMilling)
                return 1;

            return 0;
        }

        /// <summary>
        /// All three axes start allowed. Block milling and either grinding strategy lock X and Y,
        /// and prefab materials lock Z as well.
        /// </summary>
        public static void MaterialAllowAxrotation(int MatID, ref byte rX, ref byte rY, ref byte RZ)
        {
            rX = 1;
            rY = 1;
            RZ = 1;
            if (MaterialIsBlockMill(MatID) == 1 || MaterialIsGrindingWheel(MatID) == 1 ||
                MaterialUseGrindingStrategy(MatID))
            {
                rX = 0;
                rY = 0;
            }

            if (MaterialIsPreFabAb(MatID) == 1)
            {
                rX = 0;
                rY = 0;
                RZ = 0;
            }
        }

        public static byte MaterialAllowBLO(int MatID)
        {
            // Starts at 1, and every check below can only clear it, so any single match returns 0.
            var result = (byte) 1;

            if (MaterialUseGrindingStrategy(MatID))
                result = (byte) 0;
            if (MaterialIsPreFabAb(MatID) == 1)
                result = (byte) 0;
            if (MaterialIsBlockMill(MatID) == 1)
                result = (byte) 0;
            if (MatID == 23 || MatID >= 338 && MatID <= 341)
                result = (byte) 0;
            if (MaterialIsProteticDisk(MatID) == 1)
                result = (byte) 0;
            if (MaterialIsProsthesesNBA(MatID) == 1)
                result = (byte) 0;
            // The Caldefen check here is made with material 0, not MatID, unlike the one in
            // HoldSTLZeroPoint.
            if (Caldefen.IsCaldefenDisk(0) == 1)
                result = (byte) 0;
            if (MaterialIsIOP((short) MatID, null) == 1)
                result = (byte) 0;
            if (MatID == 14)
                result = (byte) 0;
            if (MatID == 15)
                result = (byte) 0;
            if (MatID == 16)
                result = (byte) 0;

            return result;
        }

        public static byte MaterialHasHeight(int MatID)
        {
            var result = (byte) 1;

            if(MaterialIsPreFabAb(MatID) == 1)
                result = (byte) 0;
            if (MatID == 23 || MatID >= 338 && MatID <= 341)
                result = (byte) 0;

            return result;
        }

        public static short CheckToolStationNumber(short TNr)
        {
            // The remapping rules run in sequence, and each one sees the output of the earlier
            // ones. For example, with engine type 9, TNr 1 becomes 2048, so the later 1 → 41 line
            // no longer fires. With a composite cutter, TNr 21 first becomes 71 and then 2028.
            if (TNr == 31) TNr = 30;
            if (GetUseCompositCutterDia() == 1.0 || Nesting.GetMaterialID() == 165 || Nesting.GetMaterialID() == 132 ||
                Nesting.GetMaterialID() == 133)
            {
                if (TNr == 21) TNr = 71;
                if (TNr == 22) TNr = 72;
            }

            if ((double) GetUseACutter() == 1.0 || GetMatGroup(Nesting.GetMaterialID()) == CAMToolGroup.PlasticWithP250)
            {
                if (TNr == 11) TNr = 61;
                if (TNr == 12) TNr = 62;
            }

            // Engine types 6 and 8 remap 1, 2, 11, 12, 21 and 22 whatever the cutter checks above
            // did, so 11 → 61 holds here even without the plastic tool group.
            if (EngineSets.GetEngineTyp() == 6 || EngineSets.GetEngineTyp() == 8)
            {
                if (TNr == 1) TNr = 41;
                if (TNr == 2) TNr = 42;
                if (TNr == 11) TNr = 61;
                if (TNr == 12) TNr = 62;
                if (TNr == 21) TNr = 71;
                if (TNr == 22) TNr = 72;
            }
            else if (EngineSets.GetEngineTyp() == 9 || EngineSets.GetEngineTyp() == 10)
            {
                // For engine types 9 and 10, stations 1, 41 and 48 all become 2048, and 21 and 71
                // both become 2028. Only station 2 still reaches the 2 → 42 rule.
                if (TNr == 48 || TNr == 1 || TNr == 41) TNr = 2048;
                if (TNr == 65) TNr = 2065;
                if (TNr == 21) TNr = 2028;
                if (TNr == 71) TNr = 2028;
                if (TNr == 22) TNr = 72;
                if (TNr == 1) TNr = 41;
                if (TNr == 2) TNr = 42;
            }
            else if (EngineSets.GetEngineTyp() == 100)
            {
                // Engine type 100 uses the same shape as types 9 and 10 but with the 2500 series:
                // 2548, 2565 and 2528.
                if (TNr == 48 || TNr == 1 || TNr == 41) TNr = 2548;
                if (TNr == 65) TNr = 2565;
                if (TNr == 21) TNr = 2528;
                if (TNr == 71) TNr = 2528;
                if (TNr == 22) TNr = 72;
                if (TNr == 1) TNr = 41;
                if (TNr == 2) TNr = 42;
            }

            // On engine types 1, 3, 6, 7 and 8, non-metal stations get 1000 added, except 50 to
            // 60, exactly 1000 and anything from 2000 up. For example, engine 6 turns TNr 1 into
            // 41 and then 1041, turns 11 into 61 and then 1061, and leaves 55 unchanged.
            if ((EngineSets.GetEngineTyp() == 1 || EngineSets.GetEngineTyp() == 3 || EngineSets.GetEngineTyp() == 6 ||
                 EngineSets.GetEngineTyp() == 7 || EngineSets.GetEngineTyp() == 8) &&
                ((TNr < 50 || TNr > 60) && (TNr != 1000 && TNr < 2000)) &&
                GetToolGroup(Nesting.GetMaterialID()) != CAMToolGroup.Metal)
            {
                TNr = (short) (1000 + TNr);
            }

            return TNr;
        }

        /// <summary>
        /// Reports no diamond tools only when the engine type for BR is 1; every other engine type
        /// returns 1.
        /// </summary>
        public static byte DiaToolsAvailable(short BR = 0)
        {
            byte result;
            if (EngineSets.GetEngineTyp(BR) == 1)
                result = (byte) 0;
            else
                result = (byte) 1;
            return result;
        }
    }
}
