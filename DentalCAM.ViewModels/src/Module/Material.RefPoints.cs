/*
 * Computes the reference points for the blanks in a shape list. Each point is placed according to
 * the blank ID, the material ID and the engine type that EngineSets reports for the chosen
 * machine. One method walks the shapes in order and looks up each blank's width and length. It
 * writes one point per block position into an array whose index 0 is only a placeholder, and
 * shifts X by the blank length when AddBlankLen is 1. The first pass usually sizes that array, and
 * the size then decides how many shapes the loop visits. Both the padding step at the start and
 * the removal step at the end change the caller's list itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using DentalCAM.Utils;
using static DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels.Module;

public static partial class Material
{
    /// <summary>
    /// Writes the result to RP, with points from index 1 upward; no branch below ever writes RP[0].
    /// AddBlankLen must be exactly 1 for the blank length to shift X, and any other value leaves
    /// the base offsets as they are. A positive LR replaces the looked-up blank length in those
    /// shifts. machineIndex only feeds EngineSets.GetEngineTyp, whose result picks the layout.
    /// holderFlipped matters only together with MaterialFlipSide returning 1, and only in the
    /// branches that test both.
    /// </summary>
    public static void GetRefPointsOfBlank(List<Blank.Shape> shapes, out P3D[] RP, byte AddBlankLen = 1, float LR = 0,
        short machineIndex = 0, bool holderFlipped = true)
    {
        // Working X offset. Each branch starts it from a base constant and then applies the
        // mandrel, blank ID and blank-length corrections, in that order, before copying it into
        // the points.
        float slotX;
        float blankWidth = 0f;
        float blankLength = 0f;
        // Declared outside the loop because the compaction after the loop tests the last value
        // stored here.
        short blankID = 0;
        // Starts with a single element, so the break test at the top of the loop stops after the
        // first shape unless a branch allocates a larger array.
        RP = new P3D[1];
        var ShapeLen = new List<(float lr, float bl, int idx)>();
        // Only when the first shape's blank ID is in 100–199 is the list padded to six entries, so
        // that a shape's list index equals its BlockPosition minus 1.
        if (shapes.Count > 0 && shapes[0].BlankID is >= 100 and < 200)
        {
            // The loop inserts a new Blank.Shape wherever position i is missing, until the count
            // reaches 6. Example with BlockPositions [2, 5]: insert at 0, keep 2, insert at 2,
            // insert at 3, keep 5, then append at 5. The result is six entries with the real
            // shapes at indices 1 and 4. A list already holding six or more entries is left
            // untouched.
            for (var i = 1; shapes.Count < 6; i++)
                if (i > shapes.Count || shapes[i - 1].BlockPosition != i)
                    shapes.Insert(i - 1, new Blank.Shape());
        }

        // Scanned before the loop because a single shape with material 262 anywhere in the list
        // switches every shape of the 0 / 100–199 blank family to another layout and array size.
        // That includes the first shape, which is the one that allocates RP.
        var anyMaterial262 = false;
        foreach (var shape in shapes)
        {
            if (shape.MaterialID != 262)
                continue;

            anyMaterial262 = true;
            break;
        }

        // Each pass reads one shape, looks up its blank size, and then falls into one branch keyed
        // first on blank ID (or material) and then on engine type.
        for (var bLsInd = 0; bLsInd < shapes.Count; bLsInd++)
        {
            var shape2 = shapes[bLsInd];
            var materialID = shape2.MaterialID;
            blankID = shape2.BlankID;

            // After the first pass the array size sets the capacity. With RP of length 4, the
            // shapes at indices 0, 1 and 2 fill RP[1] to RP[3], and the pass for index 3 stops
            // here. Branches that allocate a fresh array on every pass still run for each shape
            // that fits, so only the values from the last such pass remain.
            if (bLsInd != 0 && bLsInd + 1 >= RP.Length)
                break;

            // Fills blankWidth and blankLength by reference for this material and blank.
            // blankLength is the length subtracted from or added to the base offset further down.
            BlankIsMatrixBlank(materialID, blankID, ref blankWidth, ref blankLength);

            if (materialID != 0 && blankID != 0)
                ShapeLen.Add(new ValueTuple<float, float, int>(blankLength, blankWidth, bLsInd));

            // Applied after the tuple is recorded, so ShapeLen keeps the looked-up length while
            // every offset below uses LR instead.
            if (LR > 0f)
                blankLength = LR;

            // In this blank family each shape writes only its own slot RP[bLsInd + 1], and the
            // array is allocated only on the first pass, so later shapes fill the same array.
            if (blankID == 0 || blankID is >= 100 and < 200)
            {
                if (EngineSets.GetEngineTyp(machineIndex) is 2 or 4)
                {
                    if (anyMaterial262)
                    {
                        // Base 41 − 14 = 27. With AddBlankLen 1 and a blank length of 15 this
                        // gives 27 − 15 + 0.4 = 12.4.
                        slotX = 41f;
                        slotX -= 14f;
                        if (AddBlankLen == 1)
                        {
                            slotX -= blankLength;
                            slotX += 0.4f;
                        }

                        // Seven elements hold six shapes. Indices 0–2 are mirrored to X = −slotX
                        // with Z 4, and indices 3–5 sit at X = slotX with Z 2.
                        if (bLsInd == 0)
                            RP = new P3D[7];

                        if (bLsInd <= 2)
                        {
                            RP[bLsInd + 1].X = -slotX;
                            RP[bLsInd + 1].Z = 4;
                        }
                        else
                        {
                            RP[bLsInd + 1].X = slotX;
                            RP[bLsInd + 1].Z = 2;
                        }

                        // Y repeats 22, 0, −22 across each group of three, so indices 0 and 3
                        // share a row, as do 1 and 4, and 2 and 5.
                        if (bLsInd == 0 || bLsInd == 3)
                            RP[bLsInd + 1].Y = 22f;
                        else if (bLsInd == 1 || bLsInd == 4)
                            RP[bLsInd + 1].Y = 0f;
                        else
                            RP[bLsInd + 1].Y = -22f;
                    }
                    else
                    {
                        // The sign of the base depends on both MaterialFlipSide returning 1 and
                        // holderFlipped. When both hold, the points sit on +X with Z 2; otherwise
                        // they sit on −X with Z 4.
                        var flipSide = MaterialFlipSide(materialID) == 1;
                        slotX = flipSide && holderFlipped ? 18f : -18f;

                        // The mandrel correction moves outward along the chosen sign, from 18 to
                        // 19 or from −18 to −19.
                        if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                            slotX += flipSide && holderFlipped ? 1 : -1;

                        if (blankID == 1102)
                            slotX -= 2.5f;

                        // The blank length pulls the offset toward zero on either side, and so
                        // does the 0.4. Flipped with length 10: 18 − 10 − 0.4 = 7.6. Not flipped:
                        // −18 + 10 + 0.4 = −7.6.
                        if (AddBlankLen == 1)
                        {
                            if (flipSide && holderFlipped)
                                slotX -= blankLength;
                            else
                                slotX += blankLength;

                            if (blankID != 5001 && blankID != 1102)
                                slotX += flipSide && holderFlipped ? -0.4f : 0.4f;
                        }

                        // Only the first pass allocates. Four elements leave room for three
                        // shapes, whose Y values run 22, 0, −22 by index.
                        if (bLsInd == 0)
                        {
                            RP = new P3D[4];
                            RP[bLsInd + 1].Y = 22f;
                        }
                        else if (bLsInd == 1)
                        {
                            RP[bLsInd + 1].Y = 0f;
                        }
                        else if (bLsInd == 2)
                        {
                            RP[bLsInd + 1].Y = -22f;
                        }

                        RP[bLsInd + 1].Z = flipSide && holderFlipped ? 2 : 4;
                        RP[bLsInd + 1].X = slotX;
                    }
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 5)
                {
                    if (anyMaterial262)
                    {
                        // Base 41 − 15 = 26. Five elements hold four shapes.
                        slotX = 41f;
                        slotX -= 15f;
                        if (AddBlankLen == 1)
                        {
                            slotX -= blankLength;
                            slotX += 0.4f;
                        }

                        if (bLsInd == 0)
                            RP = new P3D[5];

                        // Indices 0 and 1 go to −X with Z 4, and indices 2 and 3 go to +X with Z
                        // 2.
                        if (bLsInd <= 1)
                        {
                            RP[bLsInd + 1].X = -slotX;
                            RP[bLsInd + 1].Z = 4;
                        }
                        else
                        {
                            RP[bLsInd + 1].X = slotX;
                            RP[bLsInd + 1].Z = 2;
                        }

                        // Y alternates 10 and −10, so each side gets one point in each of the two
                        // rows.
                        if (bLsInd == 0 || bLsInd == 2)
                            RP[bLsInd + 1].Y = 10f;
                        else
                            RP[bLsInd + 1].Y = -10f;
                    }
                    else
                    {
                        var flipSide = MaterialFlipSide(materialID) == 1;
                        // Base 28 − 2.5 = 25.5, reduced by 1 for the mandrel type tested below.
                        // With a blank length of 10 this gives 25.5 − 10 + 0.4 = 15.9.
                        slotX = 28f;
                        slotX -= 2.5f;

                        if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                            slotX -= 1;

                        if (blankID == 1102)
                            slotX += 3.5f;

                        if (AddBlankLen == 1)
                        {
                            slotX -= blankLength;
                            if (blankID != 5001 && blankID != 1102)
                                slotX += 0.4f;
                        }

                        // Seven elements for six shapes: indices 0–2 on −X with Z 4, indices 3–5
                        // on +X with Z 2, with Y running 19, 0, −19 within each group.
                        if (bLsInd == 0)
                            RP = new P3D[7];

                        if (bLsInd <= 2)
                        {
                            RP[bLsInd + 1].X = -slotX;
                            RP[bLsInd + 1].Z = 4;
                        }
                        else
                        {
                            RP[bLsInd + 1].X = slotX;
                            RP[bLsInd + 1].Z = 2;
                        }

                        if (bLsInd == 0 || bLsInd == 3)
                            RP[bLsInd + 1].Y = 19f;
                        else if (bLsInd == 1 || bLsInd == 4)
                            RP[bLsInd + 1].Y = 0f;
                        else
                            RP[bLsInd + 1].Y = -19f;

                        // When the material flip side and holderFlipped both apply, negating Y
                        // reverses the row order, so index 0 lands at Y −19.
                        if (flipSide && holderFlipped)
                            RP[bLsInd + 1].Y *= -1f;
                    }
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 3)
                {
                    if (anyMaterial262)
                    {
                        // Base 24.5 − 3 − 18 = 3.5. With a blank length of 5 this gives 3.5 − 5 +
                        // 0.4 = −1.1, so the point can cross to −X.
                        slotX = 24.5f;
                        slotX -= 3f;
                        slotX -= 18f;
                        if (AddBlankLen == 1)
                        {
                            slotX -= blankLength;
                            slotX += 0.4f;
                        }

                        if (bLsInd == 0)
                        {
                            // Three elements hold two shapes, at Y 14 and −14, both with Z 2.
                            RP = new P3D[3];
                            RP[bLsInd + 1].Y = 14f;
                        }
                        else
                        {
                            RP[bLsInd + 1].Y = -14f;
                        }

                        RP[bLsInd + 1].X = slotX;
                        RP[bLsInd + 1].Z = 2;
                    }
                    else
                    {
                        var flipSide = MaterialFlipSide(materialID) == 1;
                        // Base 22, with the same mandrel and length corrections as the engine-5
                        // branch.
                        slotX = 22f;
                        if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                            slotX -= 1;

                        if (blankID == 1102)
                            slotX += 2.5f;

                        if (AddBlankLen == 1)
                        {
                            slotX -= blankLength;
                            if (blankID != 5001 && blankID != 1102)
                                slotX += 0.4f;
                        }

                        // Three rows at Y 19, 0, −19 on the X side given by slotX, with Z 2; the
                        // rows are negated in Y below when the flip condition holds.
                        if (bLsInd == 0)
                        {
                            RP = new P3D[4];
                            RP[bLsInd + 1].Y = 19f;
                        }
                        else if (bLsInd == 1)
                        {
                            RP[bLsInd + 1].Y = 0f;
                        }
                        else if (bLsInd == 2)
                        {
                            RP[bLsInd + 1].Y = -19f;
                        }

                        RP[bLsInd + 1].X = slotX;
                        RP[bLsInd + 1].Z = 2;

                        if (flipSide && holderFlipped)
                            RP[bLsInd + 1].Y *= -1f;
                    }
                }
                else if (EngineSets.GetEngineTyp(machineIndex) is 6 or 8)
                {
                    // Both layouts for these engine types have a single slot: RP gets two
                    // elements, so only the first shape is placed, at Y 0.
                    if (anyMaterial262)
                    {
                        // Base 22 − 21.5 = 0.5, so a blank length of 10 puts the point at 0.5 − 10
                        // + 0.4 = −9.1.
                        slotX = 22f;
                        slotX -= 21.5f;
                        if (AddBlankLen == 1)
                        {
                            slotX -= blankLength;
                            if (blankID != 5001 && blankID != 1102)
                                slotX += 0.4f;
                        }

                        if (bLsInd == 0)
                            RP = new P3D[2];

                        RP[bLsInd + 1].X = slotX;
                        RP[bLsInd + 1].Y = 0f;
                        RP[bLsInd + 1].Z = 2;
                    }
                    else
                    {
                        // Without material 262 the base stays at 22, so a blank length of 10 gives
                        // 22 − 10 + 0.4 = 12.4.
                        slotX = 22f;
                        if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                            slotX -= 1;

                        if (blankID == 1102)
                            slotX += 2.5f;

                        if (AddBlankLen == 1)
                        {
                            slotX -= blankLength;
                            if (blankID != 5001 && blankID != 1102)
                                slotX += 0.4f;
                        }

                        if (bLsInd == 0)
                            RP = new P3D[2];

                        RP[bLsInd + 1].X = slotX;
                        RP[bLsInd + 1].Y = 0f;
                        RP[bLsInd + 1].Z = 2;
                    }
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 7)
                {
                    var flipSide = MaterialFlipSide(materialID) == 1;
                    // Base 7.5, with the 0.4 added back unless the blank is 5001. Material 262
                    // does not change this layout.
                    slotX = 7.5f;

                    if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                        slotX -= 1;

                    if (AddBlankLen == 1)
                    {
                        slotX -= blankLength;
                        if (blankID != 5001)
                            slotX += 0.4f;
                    }

                    // Three shapes at Y 22, 0, −22 on the X side given by slotX, with Z 2, negated
                    // in Y when the flip condition holds.
                    if (bLsInd == 0)
                    {
                        RP = new P3D[4];
                        RP[bLsInd + 1].Y = 22f;
                    }
                    else if (bLsInd == 1)
                    {
                        RP[bLsInd + 1].Y = 0f;
                    }
                    else if (bLsInd == 2)
                    {
                        RP[bLsInd + 1].Y = -22f;
                    }

                    RP[bLsInd + 1].X = slotX;
                    RP[bLsInd + 1].Z = 2;

                    if (flipSide && holderFlipped)
                        RP[bLsInd + 1].Y *= -1f;
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 9)
                {
                    var flipSide = MaterialFlipSide(materialID) == 1;
                    // Same six-slot layout and offsets as the engine-5 branch without material
                    // 262, applied here whether or not material 262 is present.
                    slotX = 28f;
                    slotX -= 2.5f;

                    if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                        slotX -= 1;

                    if (blankID == 1102)
                        slotX += 3.5f;

                    if (AddBlankLen == 1)
                    {
                        slotX -= blankLength;
                        if (blankID != 5001 && blankID != 1102)
                            slotX += 0.4f;
                    }

                    if (bLsInd == 0)
                        RP = new P3D[7];

                    if (bLsInd <= 2)
                    {
                        RP[bLsInd + 1].X = -slotX;
                        RP[bLsInd + 1].Z = 4;
                    }
                    else
                    {
                        RP[bLsInd + 1].X = slotX;
                        RP[bLsInd + 1].Z = 2;
                    }

                    if (bLsInd == 0 || bLsInd == 3)
                        RP[bLsInd + 1].Y = 19f;
                    else if (bLsInd == 1 || bLsInd == 4)
                        RP[bLsInd + 1].Y = 0f;
                    else
                        RP[bLsInd + 1].Y = -19f;

                    if (flipSide && holderFlipped)
                        RP[bLsInd + 1].Y *= -1f;
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 10)
                {
                    // One slot, mirrored to −X with Z 4.
                    slotX = 22f;
                    if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                        slotX -= 1;

                    if (blankID == 1102)
                        slotX += 2.5f;

                    if (AddBlankLen == 1)
                    {
                        slotX -= blankLength;
                        if (blankID != 5001 && blankID != 1102)
                            slotX += 0.4f;
                    }

                    if (bLsInd == 0)
                        RP = new P3D[2];

                    RP[bLsInd + 1].X = slotX * -1f;
                    RP[bLsInd + 1].Y = 0f;
                    RP[bLsInd + 1].Z = 4;

                    // With material 262 the point is shifted by 21.5, which gives the mirror image
                    // of the engine 6/8 layout. With length 10: −(22 − 10 + 0.4) + 21.5 = 9.1, the
                    // negation of the −9.1 found there.
                    if (anyMaterial262)
                        RP[1].X += 21.5f;
                }
            }
            else if (blankID == 5001 || materialID == 98 || materialID == 102)
            {
                if (EngineSets.GetEngineTyp(machineIndex) is 2 or 4)
                {
                    // holderFlipped is not consulted here; only MaterialFlipSide decides the sign.
                    // A flipped material starts at 18 for materials 355 and 356 and at −21
                    // otherwise, and an unflipped one starts at −20.
                    var flipSide = MaterialFlipSide(materialID) == 1;
                    if (flipSide)
                    {
                        if (materialID is 355 or 356)
                            slotX = 18f;
                        else
                            slotX = -21f;
                    }
                    else
                    {
                        slotX = -20f;
                    }

                    if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                        slotX += 1;

                    if (blankID == 1102)
                        slotX -= 2.5f;

                    // A flipped material subtracts the length and an unflipped one adds it. The
                    // 0.4 is subtracted in both cases unless the blank is 5001 or 1102. Unflipped
                    // with length 10: −20 + 10 − 0.4 = −10.4.
                    if (AddBlankLen == 1)
                    {
                        if (flipSide)
                            slotX -= blankLength;
                        else
                            slotX += blankLength;

                        if (blankID != 5001 && blankID != 1102)
                            slotX -= 0.4f;
                    }

                    // Three points share one X and Z 4, in rows at Y 22, 0 and −22.
                    RP = new P3D[4];
                    RP[1].Z = 4;
                    RP[2].Z = 4;
                    RP[3].Z = 4;
                    RP[1].X = slotX;
                    RP[1].Y = 22f;
                    RP[2].X = slotX;
                    RP[2].Y = 0f;
                    RP[3].X = slotX;
                    RP[3].Y = -22f;
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 5)
                {
                    // Base 25.5 with the usual corrections. Blank 1102 adds 3.5 and skips the 0.4,
                    // so length 10 gives 25.5 + 3.5 − 10 = 19.
                    slotX = 28f;
                    slotX -= 2.5f;

                    if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                        slotX -= 1;

                    if (blankID == 1102)
                        slotX += 3.5f;

                    if (AddBlankLen == 1)
                    {
                        slotX -= blankLength;
                        if (blankID != 5001 && blankID != 1102)
                            slotX += 0.4f;
                    }

                    RP = new P3D[7];
                    RP[1].Z = 2;
                    RP[2].Z = 2;
                    RP[3].Z = 2;
                    RP[1].X = slotX;
                    RP[1].Y = 19f;
                    RP[2].X = slotX;
                    RP[2].Y = 0f;
                    RP[3].X = slotX;
                    RP[3].Y = -19f;
                    // Slots 4–6 mirror slots 1–3 across X = 0, keeping the same Y but with Z 4, so
                    // all six points derive from one offset.
                    var b = 4;
                    while (b <= 6)
                    {
                        RP[b].X = RP[b - 3].X * -1f;
                        RP[b].Y = RP[b - 3].Y;
                        RP[b].Z = 4;
                        b++;
                    }
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 3)
                {
                    // Base 22; three rows at Y 19, 0, −19 on one side with Z 2.
                    slotX = 22f;
                    if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                        slotX -= 1;

                    if (blankID == 1102)
                        slotX += 2.5f;

                    if (AddBlankLen == 1)
                    {
                        slotX -= blankLength;
                        if (blankID != 5001 && blankID != 1102)
                            slotX += 0.4f;
                    }

                    RP = new P3D[4];
                    RP[1].Z = 2;
                    RP[2].Z = 2;
                    RP[3].Z = 2;
                    RP[1].X = slotX;
                    RP[1].Y = 19f;
                    RP[2].X = slotX;
                    RP[2].Y = 0f;
                    RP[3].X = slotX;
                    RP[3].Y = -19f;
                }
                else if (EngineSets.GetEngineTyp(machineIndex) is 6 or 8)
                {
                    // Single point at Y 0 with Z 2; blank 1102 adds 2.5 and skips the 0.4.
                    slotX = 22f;
                    if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                        slotX -= 1;

                    if (blankID == 1102)
                        slotX += 2.5f;

                    if (AddBlankLen == 1)
                    {
                        slotX -= blankLength;
                        if (blankID != 5001 && blankID != 1102)
                            slotX += 0.4f;
                    }

                    RP = new P3D[2];
                    RP[1].X = slotX;
                    RP[1].Y = 0f;
                    RP[1].Z = 2;
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 7)
                {
                    // Base 7.5; only blank 5001 skips the 0.4. Three rows at Y 22, 0, −22 with Z
                    // 2.
                    slotX = 7.5f;

                    if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                        slotX -= 1;

                    if (AddBlankLen == 1)
                    {
                        slotX -= blankLength;
                        if (blankID != 5001)
                            slotX += 0.4f;
                    }

                    RP = new P3D[4];
                    RP[1].Z = 2;
                    RP[2].Z = 2;
                    RP[3].Z = 2;
                    RP[1].X = slotX;
                    RP[1].Y = 22f;
                    RP[2].X = slotX;
                    RP[2].Y = 0f;
                    RP[3].X = slotX;
                    RP[3].Y = -22f;
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 9)
                {
                    // Same offsets and mirrored six-point layout as the engine-5 case of this
                    // branch.
                    slotX = 28f;
                    slotX -= 2.5f;

                    if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                        slotX -= 1;

                    if (blankID == 1102)
                        slotX += 3.5f;

                    if (AddBlankLen == 1)
                    {
                        slotX -= blankLength;
                        if (blankID != 5001 && blankID != 1102)
                            slotX += 0.4f;
                    }

                    RP = new P3D[7];
                    RP[1].Z = 2;
                    RP[2].Z = 2;
                    RP[3].Z = 2;
                    RP[1].X = slotX;
                    RP[1].Y = 19f;
                    RP[2].X = slotX;
                    RP[2].Y = 0f;
                    RP[3].X = slotX;
                    RP[3].Y = -19f;
                    var b = 4;
                    while (b <= 6)
                    {
                        RP[b].X = RP[b - 3].X * -1f;
                        RP[b].Y = RP[b - 3].Y;
                        RP[b].Z = 4;
                        b++;
                    }
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 10)
                {
                    slotX = 22f;
                    if (MaterialMandrelTyp(materialID) == CAMBlockMandrelType.CerecWithPlate)
                        slotX -= 1;

                    if (blankID == 1102)
                        slotX += 2.5f;

                    if (AddBlankLen == 1)
                    {
                        slotX -= blankLength;
                        if (blankID != 5001 && blankID != 1102)
                            slotX += 0.4f;
                    }

                    if (bLsInd == 0)
                        RP = new P3D[2];

                    RP = new P3D[2];
                    // Single point on −X with Z 4. Unlike the slot-family case, material 262 gets
                    // no 21.5 shift here.
                    RP[1].X = slotX * -1f;
                    RP[1].Y = 0f;
                    RP[1].Z = 4;
                }
            }
            else if (blankID == 50)
            {
                // Fixed layout with no length correction: one point on −X at Y 0 and two on +X at
                // Y ±21. Z is not assigned.
                RP = new P3D[4];
                RP[1].X = -24.25f;
                RP[1].Y = 0f;
                RP[2].X = 12.4f;
                RP[2].Y = 21f;
                RP[3].X = 12.4f;
                RP[3].Y = -21f;
            }
            else if (blankID == 201)
            {
                // Five fixed points in two rows: three at Y 12 with Z 1 and X 18.5, 0, −18.5, and
                // two at Y −12 with Z 3 and X ±12.5. Neither the blank length nor the engine type
                // has any effect.
                RP = new P3D[6];
                RP[1].X = 18.5f;
                RP[1].Y = 12f;
                RP[1].Z = 1;
                RP[2].X = 0f;
                RP[2].Y = 12f;
                RP[2].Z = 1;
                RP[3].X = -18.5f;
                RP[3].Y = 12f;
                RP[3].Z = 1;
                RP[4].X = 12.5f;
                RP[4].Y = -12f;
                RP[4].Z = 3;
                RP[5].X = -12.5f;
                RP[5].Y = -12f;
                RP[5].Z = 3;
            }
            else if (blankID == 202)
            {
                // The rows run −19, 0, 19, the reverse of the Y order used by the other three-row
                // layouts.
                slotX = 4f;
                RP = new P3D[4];
                RP[1].Z = 2;
                RP[2].Z = 2;
                RP[3].Z = 2;
                RP[1].X = slotX;
                RP[1].Y = -19f;
                RP[2].X = slotX;
                RP[2].Y = 0f;
                RP[3].X = slotX;
                RP[3].Y = 19f;
            }
            else if (blankID == 203)
            {
                // Single fixed point at X 2, Y 0, Z 2, with no length correction.
                slotX = 2f;
                RP = new P3D[2];
                RP[1].Z = 2;
                RP[1].X = slotX;
                RP[1].Y = 0f;
            }
            else if (blankID is > 1000 and < 1200)
            {
                // The layout depends on engine type and then on material, and none of these
                // offsets gets the 0.4 correction. Six points alternate sides: odd slots on −X
                // with Z 4, even slots on +X with Z 2, in rows at Y = x4, 0, −x4.
                if (EngineSets.GetEngineTyp(machineIndex) is 2 or 4 or 5 or 7)
                {
                    RP = new P3D[7];
                    if (materialID == 172)
                    {
                        // Material 172: x3 = 25 and x4 = 20. With length 12, x3 becomes 13, so the
                        // slots run (−13, 20), (13, 20), (−13, 0) and so on.
                        var x3 = 25f;
                        var x4 = 20f;
                        if (AddBlankLen == 1)
                            x3 -= blankLength;

                        RP[1].X = x3 * -1f;
                        RP[1].Y = x4;
                        RP[1].Z = 4;
                        RP[2].X = x3;
                        RP[2].Y = x4;
                        RP[2].Z = 2;
                        RP[3].X = x3 * -1f;
                        RP[3].Y = 0f;
                        RP[3].Z = 4;
                        RP[4].X = x3;
                        RP[4].Y = 0f;
                        RP[4].Z = 2;
                        RP[5].X = x3 * -1f;
                        RP[5].Y = -1f * x4;
                        RP[5].Z = 4;
                        RP[6].X = x3;
                        RP[6].Y = -1f * x4;
                        RP[6].Z = 2;
                    }
                    else if (materialID == 58)
                    {
                        // Material 58 uses a base of 27.25 and rows at ±18.
                        var x3 = 27.25f;
                        var x4 = 18f;
                        if (AddBlankLen == 1)
                            x3 -= blankLength;

                        RP[1].X = x3 * -1f;
                        RP[1].Y = x4;
                        RP[1].Z = 4;
                        RP[2].X = x3;
                        RP[2].Y = x4;
                        RP[2].Z = 2;
                        RP[3].X = x3 * -1f;
                        RP[3].Y = 0f;
                        RP[3].Z = 4;
                        RP[4].X = x3;
                        RP[4].Y = 0f;
                        RP[4].Z = 2;
                        RP[5].X = x3 * -1f;
                        RP[5].Y = -1f * x4;
                        RP[5].Z = 4;
                        RP[6].X = x3;
                        RP[6].Y = -1f * x4;
                        RP[6].Z = 2;
                    }
                    else if (materialID == 189)
                    {
                        // Material 189 uses a base of 26 and rows at ±20.
                        var x3 = 26f;
                        var x4 = 20f;
                        if (AddBlankLen == 1)
                            x3 -= blankLength;

                        RP[1].X = x3 * -1f;
                        RP[1].Y = x4;
                        RP[1].Z = 4;
                        RP[2].X = x3;
                        RP[2].Y = x4;
                        RP[2].Z = 2;
                        RP[3].X = x3 * -1f;
                        RP[3].Y = 0f;
                        RP[3].Z = 4;
                        RP[4].X = x3;
                        RP[4].Y = 0f;
                        RP[4].Z = 2;
                        RP[5].X = x3 * -1f;
                        RP[5].Y = -1f * x4;
                        RP[5].Z = 4;
                        RP[6].X = x3;
                        RP[6].Y = -1f * x4;
                        RP[6].Z = 2;
                    }
                    else
                    {
                        // Other materials use x3 = 27 − 5 = 22 and rows at ±23.
                        var x3 = 27f;
                        x3 -= 5f;
                        var x4 = 23f;
                        if (AddBlankLen == 1) x3 -= blankLength;

                        RP[1].X = x3 * -1f;
                        RP[1].Y = x4;
                        RP[1].Z = 4;
                        RP[2].X = x3;
                        RP[2].Y = x4;
                        RP[2].Z = 2;
                        RP[3].X = x3 * -1f;
                        RP[3].Y = 0f;
                        RP[3].Z = 4;
                        RP[4].X = x3;
                        RP[4].Y = 0f;
                        RP[4].Z = 2;
                        RP[5].X = x3 * -1f;
                        RP[5].Y = -1f * x4;
                        RP[5].Z = 4;
                        RP[6].X = x3;
                        RP[6].Y = -1f * x4;
                        RP[6].Z = 2;
                    }
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 3)
                {
                    // Each material has its own base taken from 24.5 and its own row spacing. All
                    // points lie on one X with Z 2.
                    if (materialID == 172)
                    {
                        // Material 172: 24.5 − 24 = 0.5, rows at ±20. Any blank length above 0.5
                        // moves the points to −X.
                        RP = new P3D[4];
                        slotX = 24.5f;
                        slotX -= 24f;
                        if (AddBlankLen == 1)
                            slotX -= blankLength;

                        RP[1].X = slotX;
                        RP[1].Y = 20f;
                        RP[1].Z = 2;
                        RP[2].X = slotX;
                        RP[2].Y = 0f;
                        RP[2].Z = 2;
                        RP[3].X = slotX;
                        RP[3].Y = -20f;
                        RP[3].Z = 2;
                    }
                    else if (materialID == 226)
                    {
                        // Material 226: 24.5 − 18 = 6.5, rows at ±16.
                        RP = new P3D[4];
                        slotX = 24.5f;
                        slotX -= 18f;
                        if (AddBlankLen == 1)
                            slotX -= blankLength;

                        RP[1].X = slotX;
                        RP[1].Y = 16f;
                        RP[1].Z = 2;
                        RP[2].X = slotX;
                        RP[2].Y = 0f;
                        RP[2].Z = 2;
                        RP[3].X = slotX;
                        RP[3].Y = -16f;
                        RP[3].Z = 2;
                    }
                    else if (materialID == 189)
                    {
                        // Material 189: 24.5 − 14 = 10.5, rows at ±19.
                        RP = new P3D[4];
                        slotX = 24.5f;
                        slotX -= 14f;
                        if (AddBlankLen == 1)
                            slotX -= blankLength;

                        RP[1].X = slotX;
                        RP[1].Y = 19f;
                        RP[1].Z = 2;
                        RP[2].X = slotX;
                        RP[2].Y = 0f;
                        RP[2].Z = 2;
                        RP[3].X = slotX;
                        RP[3].Y = -19f;
                        RP[3].Z = 2;
                    }
                    else if (materialID == 58)
                    {
                        // Material 58: 24.5 − 15 = 9.5, rows at ±19.
                        RP = new P3D[4];
                        slotX = 24.5f;
                        slotX -= 15f;
                        if (AddBlankLen == 1)
                            slotX -= blankLength;

                        RP[1].X = slotX;
                        RP[1].Y = 19f;
                        RP[1].Z = 2;
                        RP[2].X = slotX;
                        RP[2].Y = 0f;
                        RP[2].Z = 2;
                        RP[3].X = slotX;
                        RP[3].Y = -19f;
                        RP[3].Z = 2;
                    }
                    else
                    {
                        // Other materials: 24.5 − 10.5 − 5 = 9, with only two rows at Y ±11.5, so
                        // RP has three elements.
                        RP = new P3D[3];
                        slotX = 24.5f;
                        slotX -= 10.5f;
                        slotX -= 5f;
                        if (AddBlankLen == 1)
                            slotX -= blankLength;

                        RP[1].X = slotX;
                        RP[1].Y = 11.5f;
                        RP[1].Z = 2;
                        RP[2].X = slotX;
                        RP[2].Y = -11.5f;
                        RP[2].Z = 2;
                    }
                }
                else if (EngineSets.GetEngineTyp(machineIndex) is 6 or 8)
                {
                    // Single point at Y 0 with Z 2. Materials 51 and 261 use 14.5, material 58
                    // uses 8.5 and the rest use 10, each before the length is subtracted.
                    RP = new P3D[2];
                    slotX = 24.5f;
                    if (materialID != 98)
                    {
                        if (materialID is 51 or 261)
                            slotX -= 10f;
                        else if (materialID == 58)
                            slotX -= 16f;
                        else
                            slotX -= 14.5f;
                    }

                    if (AddBlankLen == 1)
                        slotX -= blankLength;

                    RP[1].X = slotX;
                    RP[1].Y = 0f;
                    RP[1].Z = 2;
                }
            }
            else if (blankID == 6001)
            {
                if (EngineSets.GetEngineTyp(machineIndex) is 2 or 4 or 5 or 7)
                {
                    // Slots 1–3 hold rows at Y −21, 0, 21 on +X with Z 2, and slots 4–6 mirror
                    // them to −X with Z 4. The base is 26 less the blank length.
                    RP = new P3D[7];
                    slotX = 26f;
                    var x3 = 21f;
                    if (AddBlankLen == 1)
                        slotX -= blankLength;

                    RP[1].X = slotX;
                    RP[1].Y = x3 * -1f;
                    RP[1].Z = 2;
                    RP[2].X = slotX;
                    RP[2].Y = 0f;
                    RP[2].Z = 2;
                    RP[3].X = slotX;
                    RP[3].Y = x3;
                    RP[3].Z = 2;
                    RP[4].X = slotX * -1f;
                    RP[4].Y = x3 * -1f;
                    RP[4].Z = 4;
                    RP[5].X = slotX * -1f;
                    RP[5].Y = 0f;
                    RP[5].Z = 4;
                    RP[6].X = slotX * -1f;
                    RP[6].Y = x3;
                    RP[6].Z = 4;
                }
                else if (EngineSets.GetEngineTyp(machineIndex) is 3 or 6)
                {
                    // Engine types 3 and 6 share three rows at base 10.5. Engine 6 then keeps only
                    // slot 1, moved to Y 0, by shrinking the array to two elements.
                    RP = new P3D[4];
                    slotX = 10.5f;
                    var x3 = 19f;
                    if (AddBlankLen == 1)
                        slotX -= blankLength;

                    RP[1].X = slotX;
                    RP[1].Y = x3;
                    RP[1].Z = 2;
                    RP[2].X = slotX;
                    RP[2].Y = 0f;
                    RP[2].Z = 2;
                    RP[3].X = slotX;
                    RP[3].Y = x3 * -1f;
                    RP[3].Z = 2;

                    if (EngineSets.GetEngineTyp(machineIndex) == 6)
                    {
                        RP[1].Y = 0f;
                        Array.Resize(ref RP, 2);
                    }
                }
            }
            else if (blankID == 2001)
            {
                // Four fixed points at X ±21 and Y ±11.5, with Z 2 on +X and Z 4 on −X; no length
                // correction.
                RP = new P3D[5];
                RP[1].X = 21f;
                RP[1].Y = 11.5f;
                RP[1].Z = 2;
                RP[2].X = 21f;
                RP[2].Y = -11.5f;
                RP[2].Z = 2;
                RP[3].X = -21f;
                RP[3].Y = 11.5f;
                RP[3].Z = 4;
                RP[4].X = -21f;
                RP[4].Y = -11.5f;
                RP[4].Z = 4;
            }
            else if (blankID is > 3000 and < 3200)
            {
                if (EngineSets.GetEngineTyp(machineIndex) is 2 or 5)
                {
                    // Here the blank length is added, moving the points away from the centre:
                    // length 10 gives 17. The Z values are the reverse of the 1001–1199 layout,
                    // with −X slots at Z 2 and +X slots at Z 4.
                    RP = new P3D[7];
                    slotX = 7f;
                    if (AddBlankLen == 1)
                        slotX += blankLength;

                    RP[1].X = slotX * -1f;
                    RP[1].Y = 20f;
                    RP[1].Z = 2;
                    RP[2].X = slotX;
                    RP[2].Y = 20f;
                    RP[2].Z = 4;
                    RP[3].X = slotX * -1f;
                    RP[3].Y = 0f;
                    RP[3].Z = 2;
                    RP[4].X = slotX;
                    RP[4].Y = 0f;
                    RP[4].Z = 4;
                    RP[5].X = slotX * -1f;
                    RP[5].Y = -20f;
                    RP[5].Z = 2;
                    RP[6].X = slotX;
                    RP[6].Y = -20f;
                    RP[6].Z = 4;
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 3)
                {
                    RP = new P3D[4];
                    // Base 24.5 − 10 = 14.5 less the length, in three rows at Y 19, 0, −19 with Z
                    // 2.
                    slotX = 24.5f;
                    slotX -= 10f;
                    if (AddBlankLen == 1)
                        slotX -= blankLength;

                    RP[1].X = slotX;
                    RP[1].Y = 19f;
                    RP[1].Z = 2;
                    RP[2].X = slotX;
                    RP[2].Y = 0f;
                    RP[2].Z = 2;
                    RP[3].X = slotX;
                    RP[3].Y = -19f;
                    RP[3].Z = 2;
                }
                else if (EngineSets.GetEngineTyp(machineIndex) is 6 or 8)
                {
                    // Same 14.5 base, but a single point at Y 0.
                    RP = new P3D[2];
                    slotX = 24.5f;
                    slotX -= 10f;
                    if (AddBlankLen == 1)
                        slotX -= blankLength;

                    RP[1].X = slotX;
                    RP[1].Y = 0f;
                    RP[1].Z = 2;
                }
            }
            else if (blankID == 4001)
            {
                if (EngineSets.GetEngineTyp(machineIndex) == 2)
                {
                    // Base 27 − 5 = 22 less the length. Six points alternate between −X (Z 4) and
                    // +X (Z 2) in rows at Y 23, 0, −23.
                    RP = new P3D[7];
                    slotX = 27f;
                    slotX -= 5f;
                    if (AddBlankLen == 1)
                        slotX -= blankLength;

                    RP[1].X = slotX * -1f;
                    RP[1].Y = 23f;
                    RP[1].Z = 4;
                    RP[2].X = slotX;
                    RP[2].Y = 23f;
                    RP[2].Z = 2;
                    RP[3].X = slotX * -1f;
                    RP[3].Y = 0f;
                    RP[3].Z = 4;
                    RP[4].X = slotX;
                    RP[4].Y = 0f;
                    RP[4].Z = 2;
                    RP[5].X = slotX * -1f;
                    RP[5].Y = -23f;
                    RP[5].Z = 4;
                    RP[6].X = slotX;
                    RP[6].Y = -23f;
                    RP[6].Z = 2;
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 3)
                {
                    // Base 24.5 − 15 = 9.5 less the length, in two rows at Y ±11.5.
                    RP = new P3D[3];
                    slotX = 24.5f;
                    slotX -= 15f;
                    if (AddBlankLen == 1)
                        slotX -= blankLength;

                    RP[1].X = slotX;
                    RP[1].Y = 11.5f;
                    RP[1].Z = 2;
                    RP[2].X = slotX;
                    RP[2].Y = -11.5f;
                    RP[2].Z = 2;
                }
            }
            else if (blankID == 7001)
            {
                if (EngineSets.GetEngineTyp(machineIndex) == 2)
                {
                    // Same six-point layout and base as blank 4001 on engine type 2.
                    RP = new P3D[7];
                    slotX = 27f;
                    slotX -= 5f;
                    if (AddBlankLen == 1)
                        slotX -= blankLength;

                    RP[1].X = slotX * -1f;
                    RP[1].Y = 23f;
                    RP[1].Z = 4;
                    RP[2].X = slotX;
                    RP[2].Y = 23f;
                    RP[2].Z = 2;
                    RP[3].X = slotX * -1f;
                    RP[3].Y = 0f;
                    RP[3].Z = 4;
                    RP[4].X = slotX;
                    RP[4].Y = 0f;
                    RP[4].Z = 2;
                    RP[5].X = slotX * -1f;
                    RP[5].Y = -23f;
                    RP[5].Z = 4;
                    RP[6].X = slotX;
                    RP[6].Y = -23f;
                    RP[6].Z = 2;
                }
                else if (EngineSets.GetEngineTyp(machineIndex) == 3)
                {
                    // Same base as blank 4001 on engine type 3, but with rows at Y ±9.5.
                    RP = new P3D[3];
                    slotX = 24.5f;
                    slotX -= 15f;
                    if (AddBlankLen == 1)
                        slotX -= blankLength;

                    RP[1].X = slotX;
                    RP[1].Y = 9.5f;
                    RP[1].Z = 2;
                    RP[2].X = slotX;
                    RP[2].Y = -9.5f;
                    RP[2].Z = 2;
                }
            }
        }

        // Removes every entry with BlankID 0 from the caller's list, so afterwards the list holds
        // only shapes with a nonzero blank ID, in their existing order.
        shapes.RemoveAll(shape => shape.BlankID == 0);
        // The result starts with an explicit origin point in place of RP[0], which no branch
        // fills.
        var list = new List<P3D> { new() { X = 0, Y = 0, Z = 0 } };
        // blankID holds the value read for the last shape visited, including one read just before
        // the break at the top of the loop. This compaction therefore runs only when that shape
        // belongs to the 0 / 100–199 family.
        if (blankID == 0 || (blankID >= 100 && blankID < 200))
        {
            EngineSets.GetEngineTyp(machineIndex);
            // Each remaining shape picks its point by its 1-based BlockPosition, which must be
            // below RP.Length. Example: with a seven-element RP and shapes at positions 2 and 5
            // the result is [origin, RP[2], RP[5]].
            foreach (var shape3 in shapes)
                list.Add(RP[shape3.BlockPosition]);

            // Replaces the slot array with the compacted one, so the caller gets one point per
            // remaining shape after the leading origin, rather than one per slot.
            RP = list.ToArray();
        }
    }
}
