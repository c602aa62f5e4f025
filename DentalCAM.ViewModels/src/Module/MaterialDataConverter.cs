/*
 * Converts one ObdaRa material record into the NewMaterialData shape of the Material module;
 * DataContainer.Convert calls it once per material. The colour hierarchy is rebuilt level by
 * level: each colour gets fresh lists of blocks, discs and prefabs, and each of those gets its own
 * fresh list of layers. Scalar fields are then copied across, with enum casts, float conversions
 * and name-based enum parsing wherever source and target types differ.
 */
using System;
using System.Collections.Generic;
using ObdaRa.DTOs;
using static DentalCAM.ViewModels.Module.Material;

namespace DentalCAM.ViewModels.Module
{
    public static class MaterialDataConverter
    {
        /// <summary>
        /// Every nested collection here is walked with foreach, so a null MaterialColours, Blocks,
        /// Discs, Prefabs or MaterialLayers throws a NullReferenceException, while empty
        /// collections simply give empty lists.
        /// </summary>
        public static NewMaterialData FromExternal(ObdaRa.DTOs.Material material)
        {
            // Color, Block, Disc, Prefab and Layers resolve to the types nested in Material
            // through the using static directive.
            var color = new List<Color>();

            foreach (var c in material.MaterialColours)
            {
                var block = new List<Block>();
                var disc = new List<Disc>();
                var prefab = new List<Prefab>();

                foreach (var b in c.Blocks)
                {
                    var mLayers = new List<Layers>();

                    // Each layer's Percent is converted to float with Convert.ToSingle, and
                    // GUIColour is copied as it is. The same layer conversion is repeated for
                    // discs and prefabs below.
                    foreach (var m in b.MaterialLayers)
                    {
                        mLayers.Add(new()
                        {
                            Percent = Convert.ToSingle(m.Percent),
                            GUIColor = m.GUIColour
                        });
                    }

                    block.Add(new()
                    {
                        Name = b.Name,
                        BlockSizeCode = b.BlockSizeCode,
                        MaterialLayers = mLayers
                    });
                }

                // Discs get the same layer handling as blocks, with Height copied where blocks
                // carry BlockSizeCode.
                foreach (var d in c.Discs)
                {
                    var mLayers = new List<Layers>();

                    foreach (var m in d.MaterialLayers)
                    {
                        mLayers.Add(new()
                        {
                            Percent = Convert.ToSingle(m.Percent),
                            GUIColor = m.GUIColour
                        });
                    }

                    disc.Add(new ()
                    {
                        Name = d.Name,
                        Height = d.Height,
                        MaterialLayers = mLayers
                    });
                }

                foreach (var p in c.Prefabs)
                {
                    var mLayers = new List<Layers>();

                    foreach (var m in p.MaterialLayers)
                    {
                        mLayers.Add(new()
                        {
                            Percent = Convert.ToSingle(m.Percent),
                            GUIColor = m.GUIColour
                        });
                    }

                    // TransformationType and ProtectiveAreaType are cast straight to the target
                    // enums, so their numeric value carries over even when it matches no named
                    // member. The CadIds list is assigned by reference, so the prefab and the
                    // source object share one list.
                    prefab.Add(new()
                    {
                        camPrefabCode = p.CAMPrefabCode,
                        name = p.Name,
                        materialLayers = mLayers,
                        transformationType = (ParameterAddresses.CAMTransformationType)p.TransformationType,
                        databaseEntryOrigin = p.DatabaseEntryOrigin,
                        officialName = p.OfficialName,
                        cadIds = p.CadIds,
                        cadIdSci = p.CadIdSci,
                        screenlabel = p.Screenlabel,
                        blankDiameter = p.BlankDiameter,
                        screwChannelDiameter = p.ScrewChannelDiameter,
                        protectionAreaDiameter = p.ProtectionAreaDiameter,
                        millingOffsetToFront = p.MillingOffsetToFront,
                        nestingOffsetToZeropoint = p.NestingOffsetToZeropoint,
                        blankLength = p.BlankLength,
                        additionalProtectionAreaDiameter = p.AdditionalProtectionAreaDiameter,
                        additionalProtectionAreaDistance = p.AdditionalProtectionAreaDistance,
                        rotationAngleExocad = (float?)p.RotationAngleExocad,
                        protectiveAreaType = (ParameterAddresses.ProtectiveAreaType)p.ProtectiveAreaType,
                        rotaryDivider = (short)p.RotaryDivider,
                        additionalInformation = p.AdditionalInformation,
                        active = p.Active,
                        prefabManufacturer = p.PrefabManufacturer
                    });
                }

                // One Color per source colour, holding the three lists built in this iteration.
                color.Add(new()
                {
                    Name = c.Name,
                    Blocks = block,
                    Discs = disc,
                    Prefabs = prefab
                });
            }

            // Subgroup and MaterialHolderType keep null instead of being cast when the source has
            // no value. MaterialDiameter and BlockMandrelType go through ToString and Enum.Parse,
            // which throws ArgumentException for a name the target enum does not define.
            // GenericMaterial falls back to false when null. MachineModels and OEMs are assigned
            // by reference, so they stay shared with the source object.
            return new()
            {
                id = material.Id.ToString(),
                archived = material.Archived,
                group = (ParameterAddresses.CAMMaterialGroup)material.Group,
                subgroup = material.Subgroup is null? null : (ParameterAddresses.CAMMaterialSubgroup?)material.Subgroup.Value,
                shape = (ParameterAddresses.CAMMaterialShape)material.Shape,
                name = material.Name,
                materialColours = color,
                camMaterialCode = material.CAMMaterialCode,
                occlusalSurfaceDirection = (int)material.OcclusalSurfaceDirection,
                scalingFactorX = Convert.ToSingle(material.ScalingFactorX),
                scalingFactorY = Convert.ToSingle(material.ScalingFactorY),
                scalingFactorZ = Convert.ToSingle(material.ScalingFactorZ),
                toolGroup = (ParameterAddresses.CAMToolGroup)material.ToolGroup,
                strategyType = (ParameterAddresses.CAMStrategyType)material.StrategyType,
                coolingType = (ParameterAddresses.CAMCoolingType)material.CoolingType,
                ionisation = material.Ionisation,
                barCrossSectionAreaDefault = material.BarCrossSectionAreaDefault,
                barCrossSectionAreaMax = material.BarCrossSectionAreaMax,
                barCrossSectionAreaMin = material.BarCrossSectionAreaMin,
                barAngleDefault = Convert.ToSingle(material.BarAngleDefault),
                barAngleMax = Convert.ToSingle(material.BarAngleMax),
                barAngleMin = Convert.ToSingle(material.BarAngleMin),
                materialManufacturer = material.MaterialManufacturer,
                materialHolderType = material.MaterialHolderType is null ? null : (ParameterAddresses.CAMMaterialHolderType?)material.MaterialHolderType.Value,
                softwareVersion = material.SoftwareVersion,
                genericMaterial = material.GenericMaterial.GetValueOrDefault(),
                machineModels = material.MachineModels,
                oeMs = material.OEMs,
                materialDiameter = material.MaterialDiameter == null ? null : (ParameterAddresses.CAMMaterialDiameter?)Enum.Parse(typeof(ParameterAddresses.CAMMaterialDiameter), material.MaterialDiameter.ToString()),
                blockMandrelType = material.BlockMandrelType == null ? null : (ParameterAddresses.CAMBlockMandrelType?)Enum.Parse(typeof(ParameterAddresses.CAMBlockMandrelType), material.BlockMandrelType.ToString()),
                hasPlasticRing = material.HasPlasticRing,
                blockNestingOffsetX = (float?)material.BlockNestingOffsetX,
                blockNestingOffsetY = (float?)material.BlockNestingOffsetY,
                blockMandrelOffsetZ = (float?)material.BlockMandrelOffsetZ,
                barWallThicknessDefault = (float?)material.BarWallThicknessDefault,
                barWallThicknessMax = (float?)material.BarWallThicknessMax,
                barWallThicknessMin = (float?)material.BarWallThicknessMin
            };
        }
    }
}
