/*
 * Holds the material data shapes that a cloud material database is converted into, plus geometry
 * checks that decide whether a block may sit next to a neighbour slot in the machine.
 * DataContainer.Convert copies the block sizes and hands each material to
 * MaterialDataConverter.FromExternal. CheckAvailabilityWithNeighbor gets the width and length of
 * both blocks through GetBlockDimensions. It then compares lengths with DoBlocksFitHorizontally
 * along a row and widths with DoBlocksFitVertically along a column.
 * GetTransformedTransformationMatrixForFlipSide reads a work's transformation matrix and, for
 * flip-side materials, multiplies a rotation of pi onto it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalCAM.Utils;
using System.Xml.Serialization;
using System.Xml.Linq;
using Newtonsoft.Json;
using System.Reflection;
using System.Net.Mail;
using System.IO.Compression;
using System.Windows.Controls;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set;
using System.Drawing;
using System.Windows;
using System.Windows.Forms.Design;
using ObdaRa.DTOs;
using Microsoft.CSharp.RuntimeBinder;

/// <summary>
/// ViewModel-Module should contain modules that are also ViewModels with UserInterface control elements.
/// </summary>
namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Contains static data and methods for controlling materials.
    /// </summary>
    public static partial class Material
    {
        /// <summary>
        /// Create new material structure
        /// </summary>
        public class NewMaterialData
        {
            /// <summary>
            /// Filled from the source Id through ToString, so it is text even when the database key
            /// is not.
            /// </summary>
            public string id;
            public bool archived;
            public DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialGroup group;
            /// <summary>
            /// Nullable so that a material without a subgroup keeps null instead of falling back to
            /// the first enum member.
            /// </summary>
            public DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialSubgroup? subgroup;
            public DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialShape shape;
            public string name;
            public string camMaterialCode;
            /// <summary>
            /// Color here is the struct nested in Material, not System.Drawing.Color from the using
            /// directives, because a nested type name wins over imported names.
            /// </summary>
            public List<Color> materialColours;
            public int? occlusalSurfaceDirection;
            public float? scalingFactorX;
            public float? scalingFactorY;
            public float? scalingFactorZ;
            public DentalCAM.ViewModels.Module.ParameterAddresses.CAMToolGroup toolGroup;
            public DentalCAM.ViewModels.Module.ParameterAddresses.CAMStrategyType strategyType;
            public DentalCAM.ViewModels.Module.ParameterAddresses.CAMCoolingType coolingType;
            public bool ionisation;
            public int? barCrossSectionAreaDefault;
            public int? barCrossSectionAreaMax;
            public int? barCrossSectionAreaMin;
            public float? barAngleDefault;
            public float? barAngleMax;
            public float? barAngleMin;
            public byte barReductionDefault;
            public byte barReductionMax;
            public byte barReductionMin;
            public string materialManufacturer;
            public DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialHolderType? materialHolderType;
            public string softwareVersion;
            public bool genericMaterial;
            public List<MaterialMachineModel> machineModels;
            public List<string> oeMs;
            public DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialDiameter? materialDiameter;
            public DentalCAM.ViewModels.Module.ParameterAddresses.CAMBlockMandrelType? blockMandrelType;
            public bool? hasPlasticRing;
            public float? blockNestingOffsetX;
            public float? blockNestingOffsetY;
            public float? blockMandrelOffsetZ;
            public float? barWallThicknessDefault;
            public float? barWallThicknessMax;
            public float? barWallThicknessMin;

            /// <summary>
            /// Every field and property marked JsonIgnore is left out by Newtonsoft.Json in both
            /// directions, so after deserialization these keep their defaults until code assigns
            /// them.
            /// </summary>
            [JsonIgnore]
            public bool materialHasGrinding;
            [JsonIgnore]
            public bool isGrinding;
            [JsonIgnore]
            public MaterialSet MS;
            [JsonIgnore]
            public Dictionary<string, List<string>> heightsToColorsMapping;

            /// <summary>
            /// Reads the favourite flag from the parameter array of MS at its parameter address and
            /// converts it with Convert.ToBoolean. MS must be assigned before this is read,
            /// otherwise the access throws a NullReferenceException.
            /// </summary>
            [JsonIgnore]
            public bool IsFavorite => Convert.ToBoolean(this.MS.P[(int)ParameterAddresses.HK.Set.MS.IsFavorite]);

            /// <summary>
            /// Uses an as cast, so it yields null instead of throwing when the stored parameter is
            /// null or is some other type than a List of (int, string) tuples.
            /// </summary>
            [JsonIgnore]
            public List<(int, String)> FavoriteHeightDimensionPairs => this.MS.P[(int)ParameterAddresses.HK.Set.MS.FavoriteHeightDimensionPairs] as List<(int, string)>;
        }

        /// <summary>
        /// Plain copy of one database block size entry; id holds the source Id as a string and
        /// code, x, y and z are taken over unchanged.
        /// </summary>
        public class BlockSizes
        {
            public string id;
            public Int32 code;
            public Int32 x;
            public Int32 y;
            public Int32 z;
        }

        public class DataContainer
        {
            public List<Material.BlockSizes> blockSizes { get; set; }
            public Material.NewMaterialData[] materials { get; set; }

            /// <summary>
            /// Builds the container in two passes. First every database block size is copied into a
            /// new BlockSizes. Then each material is converted into the array slot with the same
            /// index, so the output keeps the source order. An empty Materials collection gives an
            /// empty array, not null.
            /// </summary>
            public static DataContainer Convert(MaterialDatabase cloudData)
            {
                var oldBlockSizeList = new List<BlockSizes>();
                // The array is sized from the material count up front, which is why the loop below
                // fills it by index instead of appending.
                var materialList = new NewMaterialData[cloudData.Materials.Count()];

                foreach (var sizes in cloudData.BlockSizes)
                {
                    oldBlockSizeList.Add(new BlockSizes()
                    {
                        id = sizes.Id.ToString(),
                        code = sizes.Code,
                        x = sizes.X,
                        y = sizes.Y,
                        z = sizes.Z
                    });
                }

                for (int i = 0; i < cloudData.Materials.Count; i++)
                {
                    materialList[i] = MaterialDataConverter.FromExternal(cloudData.Materials[i]);
                }

                return new DataContainer
                {
                    blockSizes = oldBlockSizeList,
                    materials = materialList
                };
            }
        }
        /// <summary>
        /// Because this is a struct, a copy shares the same Blocks, Discs and Prefabs list
        /// instances with the original, so adding to a copy's list also changes what the original
        /// sees.
        /// </summary>
        public struct Color
        {
            public string Name { get; set; }
            public List<Block> Blocks { get; set; }
            public List<Disc> Discs { get; set; }
            public List<Prefab> Prefabs { get; set; }
        }
        public struct Block
        {
            public String Name { get; set; }
            public int BlockSizeCode { get; set; }
            public List<Layers> MaterialLayers { get; set; }
        }

        public struct Disc
        {
            public String Name { get; set; }
            public int Height { get; set; }
            public List<Layers> MaterialLayers { get; set; }
        }

        public class Prefab
        {
            public string camPrefabCode;
            public string name;
            public List<Layers> materialLayers;
            public string prefabManufacturer;
            public ParameterAddresses.CAMTransformationType? transformationType;
            public string databaseEntryOrigin;
            public string officialName;
            public List<string> cadIds;
            public string cadIdSci;
            public string screenlabel;
            public float? blankDiameter;
            public float? screwChannelDiameter;
            public float? protectionAreaDiameter;
            public float? millingOffsetToFront;
            public float? nestingOffsetToZeropoint;
            public float? blankLength;
            public float? additionalProtectionAreaDiameter;
            public float? additionalProtectionAreaDistance;
            public float? rotationAngleExocad;
            public ParameterAddresses.ProtectiveAreaType? protectiveAreaType;
            public short? rotaryDivider;
            public string additionalInformation;
            public bool active;
            public List<string> materialFilter;
        }

        /// <summary>
        /// Value-type layer entry. Block, Disc and Prefab each keep a list of these, one per
        /// material layer.
        /// </summary>
        public struct Layers
        {
            public float Percent { get; set; }
            /// <summary>
            /// Maps the JSON key guiColour onto this property, so the spelling in stored data
            /// differs from the C# name and renaming the attribute breaks loading.
            /// </summary>
            [JsonProperty("guiColour")]
            public string GUIColor { get; set; }
        }

        public struct MachineModel
        {
            public string MachineModelCode;
            public string strategyId;
        }


        /// <summary>
        /// Checks the availability of the working material data with a neighbor.
        /// </summary>
        /// <param name="currentRow">The current row.</param>
        /// <param name="currentColumn">The current column.</param>
        /// <param name="neighborRow">The neighbor row.</param>
        /// <param name="neighborColumn">The neighbor column.</param>
        /// <param name="currentMaterialID">The current material identifier.</param>
        /// <param name="currentBlankID">The current blank identifier.</param>
        /// <param name="neighborPosition">The neighbor position.</param>
        /// <param name="engineType">Type of the engine.</param>
        /// <param name="filterNewBlockMaterials">if set to <c>true</c> [filter new block materials].</param>
        /// <param name="isDiagonalNeighbor">if set to <c>true</c> [is diagonal neighbor].</param>
        /// <returns></returns>
        public static bool CheckAvailabilityWithNeighbor(int currentRow, int currentColumn, int neighborRow, int neighborColumn, int currentMaterialID, short currentBlankID, int neighborPosition, int engineType, bool filterNewBlockMaterials, bool isDiagonalNeighbor = false)
        {
            // Positions are one-based. A position of zero, a negative one, or one beyond
            // NBlocksInMachine has no neighbour block to clash with, so the slot counts as
            // available.
            if (neighborPosition <= 0 || NBlocksInMachine < neighborPosition)
            {
                return true;
            }
            (float neighborBlockWidth, float neighborBlockLength) blockDimensions;
            // With filtering on, the block actually sitting in the neighbour slot is measured.
            // Otherwise the MinBlockWidth and MinBlockLength values are used in place of a real
            // neighbour.
            if (filterNewBlockMaterials)
            {
                // The slot lookup is zero-based, hence neighborPosition - 1; for example, position
                // 1 reads slot 0.
                var block = Mediator.Instance.Send(MediatorEvents.BlockWorkflow.GetBlockSlotByIndex, neighborPosition - 1) as BlockSlotViewModel;
                // An empty neighbour slot cannot collide with anything, so the current block is
                // reported as available there.
                if (!block.ContainsBlock)
                {
                    return true;
                }
                GetBlockDimensions(block.BlockShape.MaterialID, block.BlockShape.BlankID, out blockDimensions);
            }
            else
            {
                blockDimensions = (DentalCAM.ViewModels.Module.Material.MinBlockWidth, DentalCAM.ViewModels.Module.Material.MinBlockLength);
            }
            (float currentBlockWidth, float currentBlockLength) blockDimensions2;
            // The current block is always measured from the passed material and blank, whatever
            // the filtering mode.
            GetBlockDimensions(currentMaterialID, currentBlankID, out blockDimensions2);
            // A diagonal neighbour passes if either the length test or the width test passes; row
            // and column numbers are not compared in this case.
            if (isDiagonalNeighbor)
            {
                if (DoBlocksFitHorizontally(blockDimensions2.currentBlockLength, blockDimensions.neighborBlockLength))
                {
                    return true;
                }
                return DoBlocksFitVertically(blockDimensions2.currentBlockWidth, blockDimensions.neighborBlockWidth, engineType);
            }
            // A same-row neighbour is judged by length and a same-column neighbour by width. A
            // non-diagonal pair that shares neither row nor column, or fails every test that
            // applies, returns false.
            if (currentRow == neighborRow && DoBlocksFitHorizontally(blockDimensions2.currentBlockLength, blockDimensions.neighborBlockLength))
            {
                return true;
            }
            if (currentColumn == neighborColumn && DoBlocksFitVertically(blockDimensions2.currentBlockWidth, blockDimensions.neighborBlockWidth, engineType))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if two blocks fit vertically.
        /// </summary>
        /// <param name="currentBlockWidth">The width of the current block in mm.</param>
        /// <param name="neighborBlockWidth">The width of the neighbor block in mm.</param>
        /// <param name="engineType">Type of the engine.</param>
        /// <returns><c>true</c> if block fit vertically, <c>false</c> otherwise.</returns>
        private static bool DoBlocksFitVertically(float currentBlockWidth, float neighborBlockWidth, int engineType)
        {
            // Engine types 2, 4 and 7 allow 22, all others 19. Example: widths 16 and 16 give 8 +
            // 8 + 4 = 20, which fails against 19 but passes against 22. Widths 14 and 14 give 18
            // and pass both.
            float num = (engineType == 2 || engineType == 4 || engineType == 7) ? 22f : 19f;
            // Only half of each width counts, plus a fixed 4, so the test compares the spacing
            // between block centres with the limit.
            return currentBlockWidth / 2f + neighborBlockWidth / 2f + 4f <= num;
        }

        /// <summary>
        /// Checks if two blocks fit horizontally.
        /// </summary>
        /// <param name="currentBlockLength">Length of the current block in mm.</param>
        /// <param name="neighborBlockLength">Length of the neighbor block in mm.</param>
        /// <returns><c>true</c> if block fit horizontally, <c>false</c> otherwise.</returns>
        private static bool DoBlocksFitHorizontally(float currentBlockLength, float neighborBlockLength)
        {
            // Equivalent to the two lengths summing to at most 37.5. Example: 18 + 18 + 13.5 =
            // 49.5 fits, while 20 + 20 + 13.5 = 53.5 does not.
            return currentBlockLength + neighborBlockLength + 13.5f <= 51f;
        }

        /// <summary>
        /// Retrieves the block dimensions based on the given material ID and blank ID.
        /// </summary>
        /// <param name="materialID">The material ID.</param>
        /// <param name="blankID">The blank ID.</param>
        /// <param name="blockDimensions">The block dimensions: Width, length in mm unit.</param>

        private static void GetBlockDimensions(int materialID, short blankID, out (float width, float length) blockDimensions)
        {
            // Both start at zero and are filled by reference through BlankIsMatrixBlank. The first
            // becomes the width and the second the length, so the argument order decides which is
            // which. If they are left untouched, the block measures zero by zero.
            float property = 0f;
            float property2 = 0f;
            BlankIsMatrixBlank(materialID, blankID, ref property, ref property2);
            blockDimensions = (width: property, length: property2);
        }

        /// <summary>
        /// Applies the flip side rotation of a material to the 4x4 transformation matrix of the work.
        /// </summary>
        /// <param name="work">Work instance.</param>
        /// <param name="materialID">Material ID.</param>
        /// <param name="calculatedDirectory">Calculated files directory.</param>
        /// <param name="machineIndex">The ID of machine to be used in calculations.</param>
        /// <returns>Transformation matrix. If no change has been done on the input argument. Old matrix will be returned.</returns>
        public static float[,] GetTransformedTransformationMatrixForFlipSide(Work work, int materialID, string calculatedDirectory, short machineIndex)
        {
            float[,] result = null;
            // The work writes its current matrix into result. That matrix is returned unchanged
            // unless the flip-side branch runs.
            work.SendTransMatrix(ref result, 0, 0);
            var transformationMatrix = result;
            // The rotation is applied only when the material's flip-side value is exactly 1 and
            // the calculated directory exists. If either condition fails, the matrix read from the
            // work is returned.
            if (MaterialFlipSide(materialID) == 1 && Directory.Exists(calculatedDirectory))
            {
                var turnAxis = EngineSets.GetParalellAxisTurn(machineIndex);
                float[,] rotationMatrix = null;
                // The machine's parallel turn axis decides which argument of GetTransMatrix
                // carries the pi angle: the fifth for axis 2 and the fourth for axis 1.
                if (turnAxis == 2)
                {
                    World3D.Instance.GetTransMatrix(0f, 0f, 0f, 0f, (float)Calc.Pi(), 0f, ref rotationMatrix);
                }
                else if (turnAxis == 1)
                {
                    World3D.Instance.GetTransMatrix(0f, 0f, 0f, (float)Calc.Pi(), 0f, 0f, ref rotationMatrix);
                }
                // Both operands are converted to the matrix type, multiplied with the rotation on
                // the left, and the product is turned back into a 4x4 array. Matrix products don't
                // commute, so swapping the operands would give a different transform.
                transformationMatrix = TransformationMatrixUtils.To4x4Array(TransformationMatrixUtils.ToMwMatrix(rotationMatrix) * TransformationMatrixUtils.ToMwMatrix(result));
            }
            return transformationMatrix;
        }
    }
}
