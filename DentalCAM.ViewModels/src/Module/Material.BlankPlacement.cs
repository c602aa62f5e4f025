/*
 * Decides whether a blank id can be used with a material id, whether auto placement is shown for a
 * blank, and adjusts a clearance level passed by reference. MaterialHasBlank applies
 * early-returning material rules first, then a strategy-based default, then OEM, high-id and
 * series overrides in a fixed order, so later steps can undo earlier ones. The other two methods
 * read the currently loaded blank and material through Nesting.
 */
using System;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// All the MaterialType and MaterialColor stuff
    /// </summary>
    public static partial class Material
    {
        /// <summary>
        /// Returns 1 when the pair is allowed and 0 otherwise. Material and blank ids matched by an
        /// early return never reach the OEM, high-id or series overrides further down.
        /// </summary>
        public static byte MaterialHasBlank(int MatID, short BlankID)
        {
            // The index into M is resolved before any branch, but only the block strategy path and
            // the default rule read it.
            short Mtr = GetMaterialIndex(MatID, - 1);
            var result = (byte) 0;
            // Blank 4 is tested before the material, so it is allowed only for materials 263 and
            // 265 and no later rule can enable it elsewhere.
            if (BlankID == 4)
            {
                if (MatID == 263) result = 1;
                if (MatID == 265) result = 1;
                return result;
            }

            if (MatID == 39)
            {
                if (BlankID == 2001) result = 1;
                return result;
            }

            // && binds tighter than ||, so this matches 254 or any id from 342 to 349.
            if ((MatID == 254) || MatID >= 342 && MatID <= 349)
            {
                if (BlankID == 401) result = 1;
                if (BlankID == 402) result = 1;
                return result;
            }

            if (MatID == 31)
            {
                if (BlankID > 1000 && BlankID < 1100) result = 1;
                return result;
            }

            // Every case returns, so the listed materials skip all of the rules that follow.
            switch (MatID)
            {
                case 48:
                case 58:
                case 64:
                case 98:
                case 102:
                case 103:
                case 172:
                case 189:
                case 226:
                case 319:
                    if (BlankID == 1102) result = 1;
                    return result;
                case 84:
                    if (BlankID == 6001) result = 1;
                    return result;
                case 96:
                    if (BlankID == 6001) result = 1;
                    return result;
                case 89:
                    if (BlankID == 7001) result = 1;
                    return result;
                case 51:
                    if (BlankID == 3001) result = 1;
                    return result;
                case 261:
                    if (BlankID == 3001) result = 1;
                    return result;
                case 69:
                    if (BlankID == 4001) result = 1;
                    return result;
                case 70:
                    if (BlankID == 5001) result = 1;
                    return result;
                case 80:
                    if (BlankID == 5001) result = 1;
                    return result;
                case 71:
                case 348:
                    if (BlankID < 10) result = 1;
                    if (BlankID == 5003) result = 1;
                    return result;
            }

            // Material 12 allows only blanks 50, 1 and 2 here, but unlike the cases above it still
            // passes through the OEM, high-id and series overrides.
            if (MatID == 12)
            {
                if (BlankID == 50) result = 1;
                if (BlankID == 2 || BlankID == 1) result = 1;
            }
            else
            {
                // For block strategies the result comes only from the material's colour blocks. A
                // blank from 100 to 199 matching a BlockSizeCode gives 1, or 0 when that blank's x
                // exceeds 41000 and engine type 0 is 5 or 9. Later matches overwrite earlier ones,
                // and the early return skips every override below.
                if (M[Mtr].strategyType == ParameterAddresses.CAMStrategyType.BlockGrinding ||
                    M[Mtr].strategyType == ParameterAddresses.CAMStrategyType.BlockMilling)
                {
                    result = 0;
                    if (BlankID >= 100 && BlankID < 200)
                        for (short i = 0; i < M[Mtr].materialColours.Count; i++)
                        {
                            for (short j = 0; j < M[Mtr].materialColours[i].Blocks.Count; j++)
                                if (M[Mtr].materialColours[i].Blocks[j].BlockSizeCode == BlankID)
                                {
                                    var Blk = GetBlankListIndex((short) M[Mtr].materialColours[i].Blocks[j].BlockSizeCode);
                                    if (blocks[Blk].x > 41000)
                                    {
                                        if (EngineSets.GetEngineTyp(0) == 5 || EngineSets.GetEngineTyp(0) == 9)
                                            result = 0;
                                        else
                                            result = 1;
                                    }
                                    else
                                    {
                                        result = 1;
                                    }
                                }
                        }

                    return result;
                }

                // Default for other strategies: blank 3 gives 1, while 50 and 150 give 0.
                if (BlankID != 50 && BlankID < 100 && BlankID != 101 && BlankID != 102) result = 1;
            }

            // For OEM id 36 the listed materials get exactly blank 3, and every other material
            // loses blank 3.
            if (OEM.Instance.OEMID() == 36)
            {
                if (MatID == 1 || MatID == 6 || MatID == 8 || MatID == 20 || MatID == 21 || MatID == 22)
                {
                    if (BlankID == 3)
                        result = 1;
                    else
                        result = 0;
                }
                else
                {
                    if (BlankID == 3)
                        result = 0;
                }
            }

            // Ids of 300 and above are cleared for all materials except 23. The next block then
            // re-enables 300 to 310 for 23 and for 338 to 341, so material 340 with blank 305 ends
            // as 1.
            if (MatID != 23 && BlankID >= 300) result = 0;

            if (MatID == 23 || (MatID >= 338 && MatID <= 341))
            {
                if (BlankID >= 300 && BlankID <= 310)
                    result = 1;
                else
                    result = 0;
            }

            // Series 6 discards everything computed above and allows only the listed pairs.
            // Material 6 with blank 23 gives 0, since only 21, 22, 24 and 25 pass for it.
            if (Convert.ToInt32(GlobalV.S[(int) ParameterAddresses.HK.Set.Series].GetVal()) == 6)
            {
                result = 0;
                if (MatID == 1)
                {
                    if (BlankID >= 20 && BlankID <= 25) result = 1;
                }
                else if (MatID == 3)
                {
                    if (BlankID == 26) result = 1;
                }
                else if (MatID == 7)
                {
                    if (BlankID == 25) result = 1;
                }
                else if (MatID == 4)
                {
                    if (BlankID == 28 || BlankID == 29) result = 1;
                }
                else if (MatID == 6)
                {
                    if (BlankID >= 21 && BlankID <= 22) result = 1;
                    if (BlankID >= 24 && BlankID <= 25) result = 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Blanks 50 and 100 to 203 are visible, but a loaded blank whose material flips side hides
        /// auto placement, unless that material is 95.
        /// </summary>
        public static byte BlankAutoPlaceVisible(short BlankID)
        {
            var result = (byte) 0;
            if (BlankID == 50) result = 1;
            if (BlankID >= 100 && BlankID <= 200) result = 1;
            if (BlankID == 201) result = 1;
            if (BlankID == 202) result = 1;
            if (BlankID == 203) result = 1;
            if (Nesting.HasBlankLoaded() && MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 1 &&
                Nesting.GetMaterialID(-1, true) != 95)
                result = 0;
            return result;
        }

        /// <summary>
        /// The disk check runs last, so for a disk material RZE becomes 25 even when the blank 50
        /// rule has just raised it to 10. RZE 4 on blank 50 with a non-disk material ends as 10.
        /// </summary>
        public static void CheckClearenceLevel(ref float RZE)
        {
            if (Convert.ToDouble(Nesting.GetBlankID()) == 50 && RZE < 10f) RZE = 10f;
            if (MaterialIsProteticDisk(Nesting.GetMaterialID(-1, true)) == 1) RZE = 25f;
        }
    }
}
