/*
 * Keeps a process-wide material catalogue in static fields. GetMaterial reads the base material
 * JSON and an optional user-defined file, and keeps the entries that pass the OEM check and are
 * not archived. It also pairs adjacent milling and grinding variants under one code, groups
 * materials by subgroup, rebuilds the block list and its height map, and refills the blank-height
 * table. Most other methods turn a material ID into a list index through GetMaterialIndex and read
 * a field of that entry, so GetMaterial must run first; until then the material, block and height
 * fields are null. The blank IDs that GetMaterialBlankID gives discs 338 to 341 are the ones
 * GetZLimitationsProfiCAD tests.
 */
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using ObdaRa.DTOs;

namespace DentalCAM.ViewModels.Module
{
    public static partial class Material
    {
        /// <summary>
        /// Folder under the user data path. GetMaterial creates it when it is missing or empty,
        /// just before calling DefineMaterialSetValues.
        /// </summary>
        public static readonly string MST_DIRECTORY;

        /// <summary>
        /// Loaded materials in load order. A position in this list is the "material index" that the
        /// short-parameter methods take. GetMaterial replaces the whole list, so a reference
        /// obtained earlier through GetMaterials then points to the old list.
        /// </summary>
        private static List<NewMaterialData> M;

        /// <summary>
        /// Blocks that pass OEMHasBlank for the current series, followed by fixed entries that have
        /// only a code set. Lookups by code return the first match.
        /// </summary>
        private static List<BlockSizes> blocks;

        /// <summary>
        /// Maps each subgroup to the kept materials in it. After GetMaterial it holds only the
        /// subgroups that have at least one material.
        /// </summary>
        private static Dictionary<DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialSubgroup?, List<NewMaterialData>> materialSubGroupList;

        /// <summary>
        /// Blank heights. Index 0 is an unused slot left by the initial one-element array, so real
        /// heights run from index 1 up to the upper bound.
        /// </summary>
        private static float[] h;

        /// <summary>
        /// Block code to the block's z value. When a code repeats among the loaded sizes, its first
        /// occurrence wins.
        /// </summary>
        private static Dictionary<int, int> blockHeights;

        private static List<short> _surfaceParameters;

        /// <summary>
        /// Sets the directory path and creates empty collections, so that GetMaterial can clear
        /// them on every reload. The material list, the block list and the height array stay null
        /// until GetMaterial runs.
        /// </summary>
        static Material()
        {
            MST_DIRECTORY = Path.Combine(ApplicationInfo.UserDataPath, "MST");
            blockHeights = new Dictionary<int, int>();
            materialSubGroupList = new Dictionary<DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialSubgroup?, List<NewMaterialData>>();
            _surfaceParameters = new List<short>
            {
                DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.Activate06,
                DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.Activate06_180,
                DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.KaviSchlicht06,
                DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.KaviSchlicht06_Inlay,
                DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.KaviSchlicht06_Veneer,
                DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.DrillWZG06,
                DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.Activate06_Attachments,
                DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.CClampActivate06
            };
        }

        /// <summary>
        /// These four range properties have private setters, so only code in this partial class
        /// assigns them. GetMaterial calls CalculateBlockLengthWidthRange right after the block
        /// list is complete.
        /// </summary>
        public static float MinBlockLength { get; private set; }

        public static float MaxBlockLength { get; private set; }

        public static float MinBlockWidth { get; private set; }

        public static float MaxBlockWidth { get; private set; }

        // Block slots a machine offers (the size of the block workflow's slot array).
        public const int NBlocksInMachine = BlockWorkflowBlankTabViewModel.MaxBlockCount;

        /// <summary>
        /// Returns a Z limit only for material 23 or 338 to 341. It then keys on the current blank:
        /// 300 gives 2, 302 gives 1.5, 301 and 303 give -1, and any other blank gives 0. Example:
        /// GetMaterialBlankID maps material 338 to blank 302, so with both current this returns
        /// 1.5.
        /// </summary>
        public static float GetZLimitationsProfiCAD()
        {
            float zLimit = 0f;
            zLimit = 0f;
            // Any material outside 23 and the range 338 to 341 leaves the method here with 0.
            if (Nesting.GetMaterialID(-1, true) != 23 && (Nesting.GetMaterialID(-1, true) < 338 || Nesting.GetMaterialID(-1, true) > 341))
            {
                return zLimit;
            }
            // The blank ID is compared as a double, so only an exact numeric value of 300 matches.
            if (Convert.ToDouble(Nesting.GetBlankID()) == 300.0)
            {
                return 2f;
            }
            if (Convert.ToDouble(Nesting.GetBlankID()) == 301.0)
            {
                return -1f;
            }
            if (Convert.ToDouble(Nesting.GetBlankID()) == 302.0)
            {
                return 1.5f;
            }
            if (Convert.ToDouble(Nesting.GetBlankID()) == 303.0)
            {
                return -1f;
            }
            return zLimit;
        }

        /// <summary>
        /// Takes a list index, not a material ID, and does no range check.
        /// </summary>
        public static DentalCAM.ViewModels.Module.ParameterAddresses.CAMStrategyType GetStrategieTyp(short MatIndex)
        {
            return M[MatIndex].strategyType;
        }

        /// <summary>
        /// An unknown ID resolves to index 0 in GetMaterialIndex. This getter and the similar
        /// ID-based getters below therefore return the first material's value instead of failing,
        /// as long as the list is not empty.
        /// </summary>
        public static DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialGroup GetMaterialGroup(int materialID)
        {
            return M[GetMaterialIndex(materialID)].group;
        }

        public static DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialShape GetMaterialShape(int materialID)
        {
            return M[GetMaterialIndex(materialID)].shape;
        }

        public static DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialSubgroup? GetMaterialSubgroup(int materialID)
        {
            return M[GetMaterialIndex(materialID)].subgroup;
        }

        public static bool IsMaterialGeneric(int materialID)
        {
            return M[GetMaterialIndex(materialID)].genericMaterial;
        }

        /// <summary>
        /// Scans the material's machine models for one whose code equals the current series
        /// setting, and returns that model's strategy. The first match wins, and 0 means no model
        /// matched.
        /// </summary>
        public static int GetStrategieID(short MatIndex)
        {
            foreach (MaterialMachineModel item in M[MatIndex].machineModels)
            {
                if (Convert.ToInt32(item.MachineModelCode) == GlobalV.S[DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.Series].GetIntVal())
                {
                    return Convert.ToInt32(item.StrategyId);
                }
            }
            return 0;
        }

        public static byte Ax5Used()
        {
            return 0;
        }

        /// <summary>
        /// Block x and z use a scale 1000 times that of GetBlockWidth's result, so 41000 is a width
        /// of 41 and 30000 is a height of 30. The height limit matches the 30 used in
        /// DiscFitsIntoMachine.
        /// </summary>
        public static bool BlockFitsIntoMachine(short blockID)
        {
            short series = Convert.ToInt16(GlobalV.S[DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.Series].GetVal());
            // Wide blocks are rejected only when engine type 0 reports 5 or 9.
            if (blocks[GetBlankListIndex(blockID)].x > 41000 && (EngineSets.GetEngineTyp(0) == 5 || EngineSets.GetEngineTyp(0) == 9))
            {
                return false;
            }
            // Tall blocks are rejected only on series 9 or 19. A block exactly at the limit still
            // fits.
            if (blocks[GetBlankListIndex(blockID)].z > 30000 && (series == 9 || series == 19))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the same rule as the block height check, but to a disc height in plain units. On
        /// series 9 or 19 a height of 30 fits and 30.1 does not.
        /// </summary>
        public static bool DiscFitsIntoMachine(float height)
        {
            short series = Convert.ToInt16(GlobalV.S[DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.Series].GetVal());
            if (height > 30f && (series == 9 || series == 19))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The checks run in order and later ones overwrite earlier ones. The default is 2.4, or 2
        /// when the indication type is above 1. Material 27 uses 2.6 or 2.4 instead. More than one
        /// fit forces 3 whatever came before. Example: material 27, indication type 2, one fit
        /// gives 2.4. W is only read here.
        /// </summary>
        public static float GetGrindBarDiameter(int MatID, ref Work W)
        {
            float GB;
            GB = 2.4f;
            if (Convert.ToDouble(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.Imp_IndicationType)) > 1.0)
            {
                GB = 2f;
            }
            if (MatID == 27)
            {
                GB = 2.6f;
                if (Convert.ToDouble(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.Imp_IndicationType)) > 1.0)
                {
                    GB = 2.4f;
                }
            }
            if (Convert.ToDouble(W.GetParameter(DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants.C_NumFits)) > 1.0)
            {
                GB = 3f;
            }
            return GB;
        }

        /// <summary>
        /// Multiplies the current material's UseACutter parameter by CutterEnable, which is 0 or 1.
        /// The result is therefore 0 whenever the cutter is disabled, whatever the parameter holds.
        /// </summary>
        public static float GetUseACutter()
        {
            return Convert.ToSingle(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true))].MS.P[DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.UseACutter]) * (float)CutterEnable(Nesting.GetMaterialID(-1, true));
        }

        public static float GetUseCompositCutterDia()
        {
            return Convert.ToSingle(M[GetMaterialIndex(Nesting.GetMaterialID(-1, true))].MS.P[DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.UseDiaCutter]);
        }

        /// <summary>
        /// Plastic materials and material 29 enable the cutter. Engine type 6 is checked last, so
        /// it disables the cutter even for those.
        /// </summary>
        public static byte CutterEnable(int MatID)
        {
            byte CE = 0;
            if (GetMatGroup(MatID) == DentalCAM.ViewModels.Module.ParameterAddresses.CAMToolGroup.Plastic)
            {
                CE = 1;
            }
            if (MatID == 29)
            {
                CE = 1;
            }
            if (EngineSets.GetEngineTyp(0) == 6)
            {
                CE = 0;
            }
            return CE;
        }

        /// <summary>
        /// Linear search by code; because pairing gives milling and grinding variants the same
        /// code, grindingIndex picks among them. With -1, an unpaired entry, or a paired one whose
        /// isGrinding equals its IsGrinding set parameter, matches. With 1 the first milling
        /// variant matches, and with 2 the first grinding variant. No match, or a null list, yields
        /// 0, which looks the same as the first entry.
        /// </summary>
        public static short GetMaterialIndex(int MatID, int grindingIndex = -1)
        {
            if (M != null)
            {
                for (short index = 0; index < M.Count; index = (short)(index + 1))
                {
                    // This set parameter is read for every index, including the ones the code
                    // check below then skips.
                    bool isGrindingMaterial = Convert.ToBoolean(GetMSP(index, DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.IsGrinding));
                    if (Convert.ToInt32(M[index].camMaterialCode) != MatID)
                    {
                        continue;
                    }
                    if (grindingIndex == -1 && (!M[index].materialHasGrinding || M[index].isGrinding == isGrindingMaterial))
                    {
                        return index;
                    }
                    if (grindingIndex == 1 && !M[index].isGrinding)
                    {
                        return index;
                    }
                    if (grindingIndex == 2 && M[index].isGrinding)
                    {
                        return index;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Only the first entry with this code contributes colours, even when a grinding variant
        /// shares the code. An unknown ID yields an empty list.
        /// </summary>
        public static List<string> GetMaterialColorNames(int matID)
        {
            List<string> colorNames = new List<string>();
            for (short i = 0; i < M.Count; i = (short)(i + 1))
            {
                if (Convert.ToInt32(M[i].camMaterialCode) == matID)
                {
                    foreach (Color c in M[i].materialColours)
                    {
                        colorNames.Add(c.Name);
                    }
                    return colorNames;
                }
            }
            return colorNames;
        }

        /// <summary>
        /// Unlike GetMaterialColorNames, an unknown material ID yields null here rather than an
        /// empty list. The height string must be a key in the first matching entry's mapping.
        /// </summary>
        public static List<string> GetMaterialColorNamesForHeight(int matID, string height)
        {
            for (short i = 0; i < M.Count; i = (short)(i + 1))
            {
                if (Convert.ToInt32(M[i].camMaterialCode) == matID)
                {
                    return M[i].heightsToColorsMapping[height];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the highest valid index, not the count. An empty list gives -1.
        /// </summary>
        public static short GetNumMaterial()
        {
            return (short)(M.Count - 1);
        }

        /// <summary>
        /// Appends to the live list with no pairing, OEM filter or subgroup update. It throws if
        /// GetMaterial has not yet created the list.
        /// </summary>
        public static void AddMaterial(NewMaterialData material)
        {
            M.Add(material);
        }

        /// <summary>
        /// Only the factors that have a value overwrite the caller's variables, so the values
        /// passed in act as defaults. Example: with only the X factor set to 1.02, sX becomes 1.02
        /// and sY and SZ keep what the caller passed.
        /// </summary>
        public static void GetScalFactors(short mIndex, ref float sX, ref float sY, ref float SZ)
        {
            if (M[mIndex].scalingFactorX.HasValue)
            {
                sX = Convert.ToSingle(M[mIndex].scalingFactorX);
            }
            if (M[mIndex].scalingFactorY.HasValue)
            {
                sY = Convert.ToSingle(M[mIndex].scalingFactorY);
            }
            if (M[mIndex].scalingFactorZ.HasValue)
            {
                SZ = Convert.ToSingle(M[mIndex].scalingFactorZ);
            }
        }

        /// <summary>
        /// Returns the internal list itself, so changes made through it affect every lookup in this
        /// class.
        /// </summary>
        public static List<NewMaterialData> GetMaterials()
        {
            return M;
        }

        public static NewMaterialData GetMaterialByID(int ID)
        {
            return M[GetMaterialIndex(ID)];
        }

        public static int? GetMaterialOcclusalSurfaceDirection(int materialID)
        {
            return M[GetMaterialIndex(materialID)].occlusalSurfaceDirection;
        }

        /// <summary>
        /// GetMaterialIndex never returns an index past the end of a non-empty list. The check
        /// therefore only returns the empty string when the list is empty, where index 0 is not
        /// below Count. Passing a short value calls the index overload at the end of the class
        /// instead.
        /// </summary>
        public static string GetMaterialName(int materialID)
        {
            if (GetMaterialIndex(materialID) < M.Count)
            {
                return M[GetMaterialIndex(materialID)].name;
            }
            return string.Empty;
        }

        /// <summary>
        /// Only codes from the loaded block sizes that passed the OEM check are keys here. The
        /// fixed codes appended to the block list in GetMaterial are not, so indexing with them
        /// throws.
        /// </summary>
        public static int GetBlockHeight(int blockID)
        {
            return blockHeights[blockID];
        }

        /// <summary>
        /// Returns the first block with this code, scaled down by 1000. An unknown code gives 0.
        /// The fixed entries appended in GetMaterial set only a code, so their x keeps its default.
        /// </summary>
        public static float GetBlockWidth(int blockID)
        {
            foreach (BlockSizes item in blocks)
            {
                if (Convert.ToInt32(item.code) == blockID)
                {
                    return (float)item.x / 1000f;
                }
            }
            return 0f;
        }

        public static Dictionary<DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialSubgroup?, List<NewMaterialData>> GetMaterialSubGroups()
        {
            return materialSubGroupList;
        }

        /// <summary>
        /// Throws if the resolved material has no colours.
        /// </summary>
        public static string GetMaterialFirstColor(int materialID)
        {
            return M[GetMaterialIndex(materialID)].materialColours[0].Name;
        }

        public static bool GetIsMaterialIonJob(int materialID)
        {
            return M[GetMaterialIndex(materialID)].ionisation;
        }

        public static DentalCAM.ViewModels.Module.ParameterAddresses.CAMCoolingType GetMaterialCoolingType(int materialID)
        {
            return M[GetMaterialIndex(materialID)].coolingType;
        }

        /// <summary>
        /// Rebuilds all catalogue state and returns true on success. On a failed read or an
        /// exception it returns false, and the list may already have been emptied or partly
        /// refilled. Order matters: materials must be loaded and paired before
        /// DefineMaterialSetValues runs, and the block list must be complete before the length and
        /// width range is computed.
        /// </summary>
        public static bool GetMaterial()
        {
            try
            {
                string matPath = ApplicationInfo.UserDataPath + "\\";
                // Clearing keeps a reload from adding subgroup keys twice, which Dictionary.Add
                // would reject.
                if (materialSubGroupList.Count > 0)
                {
                    materialSubGroupList.Clear();
                }
                if (blockHeights.Count > 0)
                {
                    blockHeights.Clear();
                }
                // The list is replaced before the read, so if the read fails the catalogue is left
                // empty, not stale.
                M = new List<NewMaterialData>();
                OEM.Instance.OEMID();
                MaterialDatabase data = JsonConvert.DeserializeObject<MaterialDatabase>(IOStreamHelper.ReadAllText(matPath + Main.GetCAMdcmName(".json")), new CustomDataConverter());
                // The list and subgroup map are already cleared at this point, so callers get an
                // empty catalogue along with false.
                if (data == null)
                {
                    return false;
                }
                DataContainer container = DataContainer.Convert(data);
                NewMaterialData[] materialData = container.materials;
                List<BlockSizes> blockSizes = container.blockSizes;
                // User-defined blocks and materials are appended after the base ones. Pairing
                // below compares neighbours in this combined array, so a variant pair must be
                // adjacent in it.
                string filename = Path.Combine(matPath, "User-defined_materials.json");
                if (File.Exists(filename))
                {
                    container = JsonConvert.DeserializeObject<DataContainer>(IOStreamHelper.ReadAllText(matPath + "\\User-defined_materials.json"), new CustomDataConverter());
                    foreach (BlockSizes blockSize in container.blockSizes)
                    {
                        blockSizes.Add(blockSize);
                    }
                    NewMaterialData[] array = container.materials;
                    foreach (NewMaterialData material in array)
                    {
                        // The array grows by one element per user material.
                        Array.Resize(ref materialData, materialData.Length + 1);
                        materialData[materialData.Length - 1] = material;
                    }
                }
                // Creates keys for the integers 1 through the enum's member count, cast to the
                // enum. matSubGroupExists[v - 1] records whether subgroup value v received any
                // material.
                int numSubGroups = Enum.GetValues(typeof(DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialSubgroup)).Length;
                List<bool> matSubGroupExists = new List<bool>(numSubGroups);
                for (int j = 1; j <= numSubGroups; j++)
                {
                    materialSubGroupList.Add((DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialSubgroup)j, new List<NewMaterialData>());
                    matSubGroupExists.Add(item: false);
                }
                for (int i = 0; i < materialData.Length; i++)
                {
                    NewMaterialData material2 = materialData[i];
                    // Only materials that pass OEMHasMaterial and are not archived get a parameter
                    // array, a place in the list and subgroup membership.
                    if (OEMHasMaterial(10, material2.oeMs) == 1 && !material2.archived)
                    {
                        // A fresh array with NumP + 1 slots, so parameter indexes 0 through NumP
                        // are valid.
                        material2.MS.P = new object[DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.MS.NumP + 1];
                        M.Add(material2);
                        if (material2.subgroup.HasValue)
                        {
                            matSubGroupExists[Convert.ToInt32(material2.subgroup) - 1] = true;
                            if (materialSubGroupList.ContainsKey(material2.subgroup))
                            {
                                materialSubGroupList[material2.subgroup].Add(material2);
                            }
                        }
                        // A non-numeric code is read as a variant code. Its last character says
                        // milling ("1") or grinding ("2"), and all but its last two characters
                        // form the shared base code. Example: adjacent kept entries "273_1" and
                        // "273_2" both end with code "273". The first has materialHasGrinding set;
                        // the second has materialHasGrinding and isGrinding set.
                        if (!int.TryParse(material2.camMaterialCode, out var camMatID))
                        {
                            if (material2.camMaterialCode.Substring(material2.camMaterialCode.Length - 1, 1) == "1")
                            {
                                // A milling variant counts as paired only when the very next array
                                // entry also passes the filters, ends in "2" and has the same
                                // base. Its code is shortened later, when that partner is
                                // processed.
                                if (i < materialData.Length - 1 && OEMHasMaterial(10, materialData[i + 1].oeMs) == 1 && !materialData[i + 1].archived && materialData[i + 1].camMaterialCode.Substring(materialData[i + 1].camMaterialCode.Length - 1, 1) == "2" && materialData[i + 1].camMaterialCode.Substring(0, materialData[i + 1].camMaterialCode.Length - 2) == material2.camMaterialCode.Substring(0, material2.camMaterialCode.Length - 2))
                                {
                                    M[M.Count - 1].materialHasGrinding = true;
                                }
                                else
                                {
                                    // A milling variant without a partner is reduced to its base
                                    // code straight away.
                                    material2.camMaterialCode = material2.camMaterialCode.Substring(0, material2.camMaterialCode.Length - 2);
                                }
                            }
                            else if (material2.camMaterialCode.Substring(material2.camMaterialCode.Length - 1, 1) == "2")
                            {
                                M[M.Count - 1].isGrinding = true;
                                // The grinding variant shortens its milling partner's code too.
                                // NewMaterialData is a reference type, so the change is visible
                                // through the list.
                                if (i > 0 && OEMHasMaterial(10, materialData[i - 1].oeMs) == 1 && !materialData[i - 1].archived && materialData[i - 1].camMaterialCode.Substring(materialData[i - 1].camMaterialCode.Length - 1, 1) == "1" && materialData[i - 1].camMaterialCode.Substring(0, materialData[i - 1].camMaterialCode.Length - 2) == material2.camMaterialCode.Substring(0, material2.camMaterialCode.Length - 2))
                                {
                                    M[M.Count - 1].materialHasGrinding = true;
                                    materialData[i - 1].camMaterialCode = materialData[i - 1].camMaterialCode.Substring(0, material2.camMaterialCode.Length - 2);
                                }
                                material2.camMaterialCode = material2.camMaterialCode.Substring(0, material2.camMaterialCode.Length - 2);
                            }
                        }
                        else if (MaterialUseGrindingStrategy(Convert.ToInt32(material2.camMaterialCode)))
                        {
                            M[M.Count - 1].isGrinding = true;
                        }
                    }
                    // This loop sits outside the filter above, so prefabs are registered for every
                    // entry in the combined array, kept or not. It stops at the first colour that
                    // has a Name, so only the unnamed colours before it contribute prefabs.
                    for (int j = 0; j < material2.materialColours.Count; j++)
                    {
                        if (material2.materialColours[j].Name != null)
                        {
                            break;
                        }
                        int k = 0;
                        while (k < material2.materialColours[j].Prefabs.Count)
                        {
                            if (material2.materialColours[j].Prefabs[k].materialFilter == null)
                            {
                                material2.materialColours[j].Prefabs[k].materialFilter = new List<string>();
                            }
                            // Every prefab of the colour records this material's current code in
                            // its own filter.
                            material2.materialColours[j].Prefabs[k].materialFilter.Add(material2.camMaterialCode);
                            foreach (string id in material2.materialColours[j].Prefabs[k].cadIds)
                            {
                                // The first prefab registered under a CAD ID stays. Later
                                // materials only add their code to its filter when the code is
                                // missing.
                                if (Praefab.prefabs.ContainsKey(id))
                                {
                                    if (!Praefab.prefabs[id].materialFilter.Contains(material2.camMaterialCode))
                                    {
                                        Praefab.prefabs[id].materialFilter.Add(material2.camMaterialCode);
                                    }
                                }
                                else
                                {
                                    Praefab.prefabs[id] = material2.materialColours[j].Prefabs[k];
                                }
                            }
                            string idSci = material2.materialColours[j].Prefabs[k].cadIdSci;
                            if (idSci != null)
                            {
                                // An existing SCI entry gains the code when it lacks it.
                                // Otherwise, including when the code is already there, the entry
                                // is replaced by this prefab.
                                if (Praefab.prefabsSci.ContainsKey(idSci) && !Praefab.prefabsSci[idSci].materialFilter.Contains(material2.camMaterialCode))
                                {
                                    Praefab.prefabsSci[idSci].materialFilter.Add(material2.camMaterialCode);
                                }
                                else
                                {
                                    Praefab.prefabsSci[idSci] = material2.materialColours[j].Prefabs[k];
                                }
                            }
                            k++;
                        }
                    }
                }
                // Drops the subgroups that no kept material uses, so GetMaterialSubGroups lists
                // only populated ones.
                for (int j = 1; j <= numSubGroups; j++)
                {
                    if (!matSubGroupExists[j - 1])
                    {
                        materialSubGroupList.Remove((DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialSubgroup)j);
                    }
                }
                // Both branches run DefineMaterialSetValues and send the same message. The second
                // first creates the folder when it is missing or empty.
                if (Directory.Exists(MST_DIRECTORY) && Directory.GetFiles(MST_DIRECTORY).Length != 0)
                {
                    DefineMaterialSetValues();
                    Mediator.Instance.Send("SettingsButtonOpacityUpdate", 1);
                }
                else
                {
                    Directory.CreateDirectory(MST_DIRECTORY);
                    DefineMaterialSetValues();
                    Mediator.Instance.Send("SettingsButtonOpacityUpdate", 1);
                }
                blocks = new List<BlockSizes>();
                for (int j = 0; j < blockSizes.Count; j++)
                {
                    // Only blocks that OEMHasBlank accepts for the current series enter the block
                    // list and the height map.
                    if (OEMHasBlank((short)blockSizes[j].code, Convert.ToInt16(GlobalV.S[DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.Series].GetVal())) == 1)
                    {
                        if (!blockHeights.ContainsKey(blockSizes[j].code))
                        {
                            blockHeights.Add(blockSizes[j].code, blockSizes[j].z);
                        }
                        blocks.Add(blockSizes[j]);
                    }
                }
                // These fixed codes are appended after the loaded blocks and bypass the OEM check.
                // 4001 appears twice, and searches by code stop at the first match.
                blocks.Add(new BlockSizes
                {
                    code = 6001
                });
                blocks.Add(new BlockSizes
                {
                    code = 5003
                });
                blocks.Add(new BlockSizes
                {
                    code = 7001
                });
                blocks.Add(new BlockSizes
                {
                    code = 5001
                });
                blocks.Add(new BlockSizes
                {
                    code = 4001
                });
                blocks.Add(new BlockSizes
                {
                    code = 4001
                });
                blocks.Add(new BlockSizes
                {
                    code = 3001
                });
                blocks.Add(new BlockSizes
                {
                    code = 1102
                });
                blocks.Add(new BlockSizes
                {
                    code = 2
                });
                CalculateBlockLengthWidthRange();
                // Slot 0 is a placeholder. The heights below then take indexes 1 to 63 in
                // ascending order, so h[1] is 1.5, h[2] is 6 and h[63] is 100.
                h = new float[1];
                AddBlankHeight(1.5f);
                AddBlankHeight(6f);
                AddBlankHeight(8f);
                AddBlankHeight(8.5f);
                AddBlankHeight(10f);
                AddBlankHeight(10.4f);
                AddBlankHeight(11f);
                AddBlankHeight(11.5f);
                AddBlankHeight(12f);
                AddBlankHeight(12.2f);
                AddBlankHeight(12.4f);
                AddBlankHeight(13f);
                AddBlankHeight(13.5f);
                AddBlankHeight(14f);
                AddBlankHeight(14.4f);
                AddBlankHeight(14.5f);
                AddBlankHeight(14.8f);
                AddBlankHeight(15f);
                AddBlankHeight(15.2f);
                AddBlankHeight(15.5f);
                AddBlankHeight(15.9f);
                AddBlankHeight(16f);
                AddBlankHeight(17f);
                AddBlankHeight(17.5f);
                AddBlankHeight(17.8f);
                AddBlankHeight(18f);
                AddBlankHeight(19f);
                AddBlankHeight(20f);
                AddBlankHeight(21f);
                AddBlankHeight(22f);
                AddBlankHeight(22.7f);
                AddBlankHeight(23f);
                AddBlankHeight(23.3f);
                AddBlankHeight(24f);
                AddBlankHeight(24.5f);
                AddBlankHeight(25f);
                AddBlankHeight(26f);
                AddBlankHeight(27f);
                AddBlankHeight(28f);
                AddBlankHeight(29f);
                AddBlankHeight(30f);
                AddBlankHeight(31f);
                AddBlankHeight(32f);
                AddBlankHeight(33f);
                AddBlankHeight(34f);
                AddBlankHeight(35f);
                AddBlankHeight(36f);
                AddBlankHeight(37f);
                AddBlankHeight(38f);
                AddBlankHeight(39f);
                AddBlankHeight(40f);
                AddBlankHeight(45f);
                AddBlankHeight(50f);
                AddBlankHeight(55f);
                AddBlankHeight(60f);
                AddBlankHeight(65f);
                AddBlankHeight(70f);
                AddBlankHeight(75f);
                AddBlankHeight(80f);
                AddBlankHeight(85f);
                AddBlankHeight(90f);
                AddBlankHeight(95f);
                AddBlankHeight(100f);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
            return false;
        }

        /// <summary>
        /// Grows the array by one element and stores the height in the new last slot, so heights
        /// keep the order in which they are added.
        /// </summary>
        private static void AddBlankHeight(float Height)
        {
            Array.Resize(ref h, h.Length + 1);
            h[h.Length - 1] = Height;
        }

        /// <summary>
        /// Skips slot 0 and adds one row for each height that OEMHasHeight allows for this
        /// material, blank and series. Each row starts with the height's index in h, then a tab and
        /// a space, then the height formatted to one decimal. Only FG's items change.
        /// </summary>
        public static void FillHList(int MatID, short BlankID, ref DataGrid FG)
        {
            for (short i = 1; i <= Convert.ToInt16(h.GetUpperBound(0)); i = (short)(i + 1))
            {
                if (OEMHasHeight(MatID, BlankID, Convert.ToInt16(GlobalV.S[DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set.Series].GetVal()), h[i], "") == 1)
                {
                    FG.Items.Add(i + "\t " + Format.GAS(h[i], 1));
                }
            }
        }

        public static void SaveMaterial()
        {
        }

        /// <summary>
        /// Any failure, such as an index out of range, a non-numeric code or a list not yet loaded,
        /// is traced and gives 0.
        /// </summary>
        public static int GetMaterialID(short Index)
        {
            int MatID = 0;
            try
            {
                return Convert.ToInt32(M[Index].camMaterialCode);
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
                return MatID;
            }
        }

        /// <summary>
        /// Turns an ID and a grinding flag into a list index through
        /// GetMaterialMillingGrindingIndex, then reads that entry's code.
        /// </summary>
        public static int GetMaterialIDFromGridingInfo(short id, bool isGridning)
        {
            return GetMaterialID((short)GetMaterialMillingGrindingIndex(id, isGridning));
        }

        /// <summary>
        /// Maps an older material ID to a current one. Most cases come in pairs: the first ID picks
        /// the milling variant (false) of a base ID, and the second picks the grinding variant
        /// (true) of that same base. Example: 281 becomes the milling variant of 273, and 273
        /// becomes its grinding variant. IDs not listed are returned unchanged.
        /// </summary>
        public static int DentalCAM8MaterialIDToDentalcam9(int dentalcam8MaterialID)
        {
            int matID = dentalcam8MaterialID;
            switch (dentalcam8MaterialID)
            {
                case 281:
                    matID = GetMaterialIDFromGridingInfo(273, false);
                    break;
                case 273:
                    matID = GetMaterialIDFromGridingInfo(273, true);
                    break;
                case 291:
                    matID = GetMaterialIDFromGridingInfo(108, false);
                    break;
                case 108:
                    matID = GetMaterialIDFromGridingInfo(108, true);
                    break;
                case 336:
                    matID = GetMaterialIDFromGridingInfo(335, false);
                    break;
                case 335:
                    matID = GetMaterialIDFromGridingInfo(335, true);
                    break;
                case 288:
                    matID = GetMaterialIDFromGridingInfo(82, false);
                    break;
                case 82:
                    matID = GetMaterialIDFromGridingInfo(82, true);
                    break;
                case 140:
                    matID = GetMaterialIDFromGridingInfo(140, false);
                    break;
                case 164:
                    matID = GetMaterialIDFromGridingInfo(164, true);
                    break;
                case 313:
                    matID = GetMaterialIDFromGridingInfo(312, false);
                    break;
                case 312:
                    matID = GetMaterialIDFromGridingInfo(312, true);
                    break;
                case 315:
                    matID = GetMaterialIDFromGridingInfo(314, false);
                    break;
                case 314:
                    matID = GetMaterialIDFromGridingInfo(314, true);
                    break;
                case 317:
                    matID = GetMaterialIDFromGridingInfo(316, false);
                    break;
                case 316:
                    matID = GetMaterialIDFromGridingInfo(316, true);
                    break;
                case 295:
                    matID = GetMaterialIDFromGridingInfo(145, false);
                    break;
                case 145:
                    matID = GetMaterialIDFromGridingInfo(145, true);
                    break;
                case 280:
                    matID = GetMaterialIDFromGridingInfo(278, false);
                    break;
                case 278:
                    matID = GetMaterialIDFromGridingInfo(278, true);
                    break;
                case 326:
                    matID = GetMaterialIDFromGridingInfo(325, false);
                    break;
                case 325:
                    matID = GetMaterialIDFromGridingInfo(325, true);
                    break;
                case 286:
                    matID = GetMaterialIDFromGridingInfo(34, false);
                    break;
                case 34:
                    matID = GetMaterialIDFromGridingInfo(34, true);
                    break;
                case 300:
                    matID = GetMaterialIDFromGridingInfo(276, false);
                    break;
                case 276:
                    matID = GetMaterialIDFromGridingInfo(276, true);
                    break;
                case 333:
                    matID = GetMaterialIDFromGridingInfo(332, false);
                    break;
                case 332:
                    matID = GetMaterialIDFromGridingInfo(332, true);
                    break;
                case 297:
                    matID = GetMaterialIDFromGridingInfo(183, false);
                    break;
                case 183:
                    matID = GetMaterialIDFromGridingInfo(183, true);
                    break;
                case 296:
                    matID = GetMaterialIDFromGridingInfo(147, false);
                    break;
                case 147:
                    matID = GetMaterialIDFromGridingInfo(147, true);
                    break;
                case 285:
                    matID = GetMaterialIDFromGridingInfo(33, false);
                    break;
                case 33:
                    matID = GetMaterialIDFromGridingInfo(33, true);
                    break;
                case 298:
                    matID = GetMaterialIDFromGridingInfo(209, false);
                    break;
                case 209:
                    matID = GetMaterialIDFromGridingInfo(209, true);
                    break;
                case 284:
                    matID = GetMaterialIDFromGridingInfo(30, false);
                    break;
                case 30:
                    matID = GetMaterialIDFromGridingInfo(30, true);
                    break;
                case 169:
                    matID = GetMaterialIDFromGridingInfo(168, false);
                    break;
                case 168:
                    matID = GetMaterialIDFromGridingInfo(168, true);
                    break;
                case 293:
                    matID = GetMaterialIDFromGridingInfo(110, false);
                    break;
                case 110:
                    matID = GetMaterialIDFromGridingInfo(110, true);
                    break;
                case 290:
                    matID = GetMaterialIDFromGridingInfo(95, false);
                    break;
                case 95:
                    matID = GetMaterialIDFromGridingInfo(95, true);
                    break;
                case 283:
                    matID = GetMaterialIDFromGridingInfo(27, false);
                    break;
                case 27:
                    matID = GetMaterialIDFromGridingInfo(27, true);
                    break;
                case 299:
                    matID = GetMaterialIDFromGridingInfo(260, false);
                    break;
                case 260:
                    matID = GetMaterialIDFromGridingInfo(260, true);
                    break;
                case 292:
                    matID = GetMaterialIDFromGridingInfo(109, false);
                    break;
                case 109:
                    matID = GetMaterialIDFromGridingInfo(109, true);
                    break;
                case 294:
                    matID = GetMaterialIDFromGridingInfo(137, false);
                    break;
                case 137:
                    matID = GetMaterialIDFromGridingInfo(137, true);
                    break;
                case 282:
                    matID = GetMaterialIDFromGridingInfo(17, false);
                    break;
                case 17:
                    matID = GetMaterialIDFromGridingInfo(17, true);
                    break;
                case 289:
                    matID = GetMaterialIDFromGridingInfo(85, false);
                    break;
                case 85:
                    matID = GetMaterialIDFromGridingInfo(85, true);
                    break;
                case 287:
                    matID = GetMaterialIDFromGridingInfo(81, false);
                    break;
                case 81:
                    matID = GetMaterialIDFromGridingInfo(81, true);
                    break;
                case 104:
                    matID = GetMaterialIDFromGridingInfo(97, false);
                    break;
                case 97:
                    matID = GetMaterialIDFromGridingInfo(97, true);
                    break;
                case 264:
                    matID = GetMaterialIDFromGridingInfo(264, false);
                    break;
            }
            return matID;
        }

        /// <summary>
        /// A diameter of MD98500 gives 98.5 and MD115000 gives 115. Any other value, or no value at
        /// all, gives 0. Each test sends only a value that is both present and equal to the enum
        /// member down the matching branch.
        /// </summary>
        public static double GetMaterialDiameter(int materialID)
        {
            short materialIndex = GetMaterialIndex(materialID);
            DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialDiameter? materialDiameter = M[materialIndex].materialDiameter;
            DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialDiameter valueOrDefault = DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialDiameter.MD98500;
            if (!(materialDiameter.GetValueOrDefault() == valueOrDefault) || !materialDiameter.HasValue)
            {
                materialDiameter = M[materialIndex].materialDiameter;
                valueOrDefault = DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialDiameter.MD115000;
                if (!(materialDiameter.GetValueOrDefault() == valueOrDefault) || !materialDiameter.HasValue)
                {
                    return 0.0;
                }
                return 115.0;
            }
            return 98.5;
        }

        /// <summary>
        /// Discs get a fixed blank. One with a plastic ring gets 3, a 115 diameter gets 4,
        /// materials 338 to 341 get 302, 303, 300 and 301, materials 342 to 345 get 401, 346 to 349
        /// get 402, and the rest get 1. Any other shape gets the first block whose OEM name equals
        /// Expression. An exception, such as reading hasPlasticRing when it is null, is swallowed,
        /// and the method returns 0.
        /// </summary>
        public static int GetMaterialBlankID(int MatID, string Expression)
        {
            int BlankID = 0;
            try
            {
                short MatIndex = GetMaterialIndex(MatID);
                if (M[MatIndex].shape == DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialShape.Disc)
                {
                    // hasPlasticRing is read through Value, so a disc without that value ends in
                    // the catch and returns 0.
                    if (M[MatIndex].hasPlasticRing.Value)
                    {
                        BlankID = 3;
                    }
                    else
                    {
                        DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialDiameter? materialDiameter = M[MatIndex].materialDiameter;
                        DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialDiameter valueOrDefault = DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialDiameter.MD115000;
                        if (materialDiameter.GetValueOrDefault() == valueOrDefault && materialDiameter.HasValue)
                        {
                            BlankID = 4;
                        }
                        else if (MatID == 338)
                        {
                            BlankID = 302;
                        }
                        else if (MatID == 339)
                        {
                            BlankID = 303;
                        }
                        else if (MatID == 340)
                        {
                            BlankID = 300;
                        }
                        else if (MatID == 341)
                        {
                            BlankID = 301;
                        }
                        else if (MatID >= 342 && MatID <= 345)
                        {
                            BlankID = 401;
                        }
                        else if (MatID >= 346 && MatID <= 349)
                        {
                            BlankID = 402;
                        }
                        else
                        {
                            BlankID = 1;
                        }
                    }
                }
                else
                {
                    // Fixed entries appended in GetMaterial take part in this search like any
                    // other block.
                    for (short i = 0; i < blocks.Count; i = (short)(i + 1))
                    {
                        if (OEMBlankName((short)blocks[i].code, "", MatID) == Expression)
                        {
                            BlankID = blocks[i].code;
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            return BlankID;
        }

        /// <summary>
        /// The short overload takes a list index, while the int overload above takes a material ID.
        /// Passing a short variable therefore selects this one, with no range check.
        /// </summary>
        public static string GetMaterialName(short Index)
        {
            return M[Index].name;
        }
    }
}
