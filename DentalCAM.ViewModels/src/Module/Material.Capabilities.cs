/*
 * Answers per-material capability and limit questions for the CAM module. Most answers come from
 * matching fixed material codes or from reading fields of the entry found through
 * GetMaterialIndex, and several checks also consult Nesting's current material or engine settings.
 * Beyond these predicates it builds a prefab work-blank mesh and clamps bar diameter and angle
 * ranges, pushing them to the UI through Mediator messages. It also reads and writes per-series
 * byte flag files, edits favourite height/size pairs, pulls a material database from a license
 * service into Materials.json, and checks whether a block may sit at a holder position given its
 * neighbours. Many predicates return byte 1 or 0 rather than bool, and several chain other
 * predicates so that the last matching rule wins.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using MeldeRix;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using ObdaRa.DTOs;

namespace DentalCAM.ViewModels.Module
{
    public static partial class Material
    {
        /// <summary>
        /// Returns 0 when MaterialIsPreFabAb reports 1 for the material, otherwise 1.
        /// </summary>
        public static byte GetBlankElements(short materialID)
        {
            byte result = 1;
            if (MaterialIsPreFabAb(materialID) == 1)
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Writes WorkBlank.stl into the blank's work folder for prefab materials whose CAD type
        /// value is positive. A per-designation STL under BD\PMA is copied as is when present;
        /// otherwise the default prefab mesh is scaled and saved.
        /// </summary>
        public static void CheckWorkBlank(object[] iP, Blank blank)
        {
            tdFe[] facets = null;
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Both conditions must hold, and the type entry is parsed through its string form, so
            // a non-numeric value throws here.
            if (MaterialIsPreFabAb(blank.GetMaterialID()) == 1 && Convert.ToDouble(iP[(int)WorkConstants.Imp_CADxmlTyp].ToString()) > 0.0)
            {
                // A designation, or an active external UI with an implant string, is required;
                // otherwise no work blank is written at all.
                if (iP[(int)WorkConstants.Imp_BlankDesignation].ToString() != "" || (ExternUI.Instance.ExternUI_Type() > 0 && ExternUI.Instance.ExternUI_Implant() != ""))
                {
                    if (File.Exists(Path.Combine(baseDirectory, "BD\\PMA", iP[(int)WorkConstants.Imp_BlankDesignation].ToString() + ".stl")))
                    {
                        string sourceFileName = Path.Combine(baseDirectory, "BD\\PMA", iP[(int)WorkConstants.Imp_BlankDesignation].ToString() + ".stl");
                        // The work folder name is appended directly to FolderName; when it is null
                        // it adds nothing to the path.
                        string destFileName = blank.FolderName + iP[(int)WorkConstants.Nest_WorkFolderName]?.ToString() + "\\WorkBlank.stl";
                        // Overwrite is set so a work blank left from an earlier run is replaced.
                        File.Copy(sourceFileName, destFileName, overwrite: true);
                    }
                    else
                    {
                        // The blank size is taken relative to 20, e.g. 10 gives 0.5 and 25 gives
                        // 1.25; a zero size falls back to 1 below so the mesh is not collapsed.
                        float sizeScale = Convert.ToSingle(iP[(int)WorkConstants.Imp_BlankSize]) / 20f;
                        if (sizeScale == 0f)
                        {
                            sizeScale = 1f;
                        }
                        // Length defaults to 15 and is replaced by the abutment length only when
                        // that is positive; either is then divided by 10, so 15 becomes 1.5 and 12
                        // becomes 1.2.
                        float lengthScale = 15f;
                        if (Convert.ToSingle(iP[(int)WorkConstants.Imp_AbutLBlank]) > 0f)
                        {
                            lengthScale = Convert.ToSingle(iP[(int)WorkConstants.Imp_AbutLBlank]);
                        }
                        lengthScale /= 10f;
                        ColoredMeshf defaultMesh = default(ColoredMeshf);
                        MW_DataGen.ReadSTL(baseDirectory + "\\BD\\PMA\\PM_Default.stl", out facets, out defaultMesh);
                        ColoredMeshf workMesh = default(ColoredMeshf);
                        // The loop begins at index 1, so the element at index 0 is not scaled. The
                        // first scale factor applies the length and the other two the size.
                        for (int i = 1; i < facets.GetLength(0); i++)
                        {
                            // All three translations are zero, so each facet is only scaled.
                            float txr = 0f;
                            float tyr = 0f;
                            float tzr = 0f;
                            Import.ScaleTranslateDfE(ref facets[i], lengthScale, sizeScale, sizeScale, txr, tyr, tzr);
                        }
                        // The scaled facets go to the same WorkBlank.stl path the copy branch uses
                        // and are then read back from that file.
                        MW_DataGen.SaveFieldInFile(ref facets, blank.FolderName + iP[(int)WorkConstants.Nest_WorkFolderName]?.ToString() + "\\WorkBlank.stl");
                        MW_DataGen.ReadSTL(blank.FolderName + iP[(int)WorkConstants.Nest_WorkFolderName]?.ToString() + "\\WorkBlank.stl", out facets, out workMesh);
                    }
                }
            }
        }
        /// <summary>
        /// Returns 1 only for material 58; every other code, including 51 and 261, gives 0.
        /// </summary>
        public static byte PrefabFullRoughing(int MatID)
        {
            byte result = 0;
            if (MatID == 51 || MatID == 261)
            {
                result = 0;
            }
            if (MatID == 58)
            {
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Reads bar diameter and angle ranges for the material. When the index is positive, it
        /// replaces the defaults with the values stored in the material settings and clamps them
        /// into range. It then broadcasts the limits, visibility flags and values in that order.
        /// </summary>
        public static void DefineBarScroll(int MatID)
        {
            float CBDmin = 0f;
            float CBDmax = 0f;
            float BATmin = 0f;
            float BATmax = 0f;
            byte CBD_enable = 0;
            byte BAT_enable = 0;
            float CBDValue = 0;
            float BATValue = 0;
            short materialIndex = GetMaterialIndex(MatID);
            // GetBarParas runs before the index check, so its computed defaults are what get sent
            // when the index is not positive.
            GetBarParas(materialIndex, ref CBDValue, ref BATValue, ref CBD_enable, ref BAT_enable, ref CBDmin, ref CBDmax, ref BATmin, ref BATmax);
            if (materialIndex > 0)
            {
                // The stored diameter and angle override the defaults from GetBarParas and are
                // then clamped, e.g. a stored diameter of 0.01 with range 0.002 to 0.006 is sent
                // as 0.006.
                float barDiameter = Convert.ToSingle(M[(int)materialIndex].MS.P[(int)Set.MS.Bar_D]);
                float barAngle = Convert.ToSingle(M[(int)materialIndex].MS.P[(int)Set.MS.Bar_A]);
                CBDValue = barDiameter;
                if (CBDValue < CBDmin)
                {
                    CBDValue = CBDmin;
                }
                if (CBDValue > CBDmax)
                {
                    CBDValue = CBDmax;
                }
                BATValue = barAngle;
                if (BATValue < BATmin)
                {
                    BATValue = BATmin;
                }
                if (BATValue > BATmax)
                {
                    BATValue = BATmax;
                }
            }
            Mediator.Instance.Send("STLEditSetBarsCloseBarDiameterMinimumUpdated", CBDmin);
            Mediator.Instance.Send("STLEditSetBarsCloseBarDiameterMaximumUpdated", CBDmax);
            Mediator.Instance.Send("STLEditSetBarsCloseBarDiameterVisibilityUpdated", CBD_enable);
            Mediator.Instance.Send("STLEditSetBarsBarDiameterAngleMinimumUpdated", BATmin);
            Mediator.Instance.Send("STLEditSetBarsBarDiameterAngleMaximumUpdated", BATmax);
            Mediator.Instance.Send("STLEditSetBarsBarDiameterAngleVisibilityUpdated", BAT_enable);
            Mediator.Instance.Send("STLEditSetBarsCloseBarDiameterValueUpdated", CBDValue);
            Mediator.Instance.Send("STLEditSetBarsBarDiameterAngleValueUpdated", BATValue);
        }

        /// <summary>
        /// Converts the entry's bar cross-section areas to diameters with d = sqrt(4A / (π·1 000
        /// 000)); an area of 12.566 gives 0.004. It copies the optional angle limits, sets each
        /// enable flag to 0 when its range is a single value, and clamps the defaults into their
        /// ranges.
        /// </summary>
        public static void GetBarParas(short materialIndex, ref float DDefault, ref float ADefault, ref byte Denable, ref byte Aenable, ref float Dmin, ref float Dmax, ref float Amin, ref float Amax)
        {
            try
            {
                DDefault = Convert.ToSingle(Math.Sqrt(Convert.ToSingle(M[(int)materialIndex].barCrossSectionAreaDefault) * 4f / (Math.PI * 1000000.0)));
                Dmin = Convert.ToSingle(Math.Sqrt(Convert.ToSingle(M[(int)materialIndex].barCrossSectionAreaMin) * 4f / (Math.PI * 1000000.0)));
                Dmax = Convert.ToSingle(Math.Sqrt(Convert.ToSingle(M[(int)materialIndex].barCrossSectionAreaMax) * 4f / (Math.PI * 1000000.0)));
                // Each angle output is assigned only when its nullable field has a value;
                // otherwise the caller's value is kept.
                if (M[(int)materialIndex].barAngleDefault.HasValue)
                {
                    ADefault = Convert.ToSingle(M[(int)materialIndex].barAngleDefault);
                }
                if (M[(int)materialIndex].barAngleMin.HasValue)
                {
                    Amin = Convert.ToSingle(M[(int)materialIndex].barAngleMin);
                }
                if (M[(int)materialIndex].barAngleMax.HasValue)
                {
                    Amax = Convert.ToSingle(M[(int)materialIndex].barAngleMax);
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an index outside the list, is only traced. Outputs not
                // yet assigned keep the caller's values, and the flag and clamp steps below still
                // run on them.
                ExceptionHandler.TraceException(ex);
            }
            Denable = 1;
            Aenable = 1;
            // Equal bounds leave the control nothing to adjust, so its enable flag is cleared.
            if (Dmin == Dmax)
            {
                Denable = 0;
            }
            if (Amin == Amax)
            {
                Aenable = 0;
            }
            // Clamping to the minimum comes first, so if the minimum exceeds the maximum the
            // result ends up at the maximum.
            if (DDefault < Dmin)
            {
                DDefault = Dmin;
            }
            if (DDefault > Dmax)
            {
                DDefault = Dmax;
            }
            if (ADefault < Amin)
            {
                ADefault = Amin;
            }
            if (ADefault > Amax)
            {
                ADefault = Amax;
            }
        }

        /// <summary>
        /// Returns 1 unless the material is prefab, grinding wheel, block mill, grinding strategy
        /// or prosthetic disk; any one of those checks clears it.
        /// </summary>
        public static byte MatAllow5AxSim(int MatID)
        {
            byte result = 1;
            if (MaterialIsPreFabAb(MatID) == 1)
            {
                result = 0;
            }
            if (MaterialIsGrindingWheel(MatID) == 1)
            {
                result = 0;
            }
            if (MaterialIsBlockMill(MatID) == 1)
            {
                result = 0;
            }
            if (MaterialUseGrindingStrategy(MatID))
            {
                result = 0;
            }
            if (MaterialIsProteticDisk(MatID) == 1)
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Picks the radius from the height BH: below 20 gives 4.5, 20 through 25 inclusive gives
        /// 5.5, and above 25 gives 6. A NaN height fails both comparisons and also gives 6.
        /// </summary>
        public static float Get5AxExpansionRadius(int MatID, float BH)
        {
            float result = 0f;
            if (BH < 20f)
            {
                result = 4.5f;
            }
            else if (BH >= 20f && BH <= 25f)
            {
                result = 5.5f;
            }
            else
            {
                result = 6f;
            }
            return result;
        }

        /// <summary>
        /// Returns the tool group of the first entry whose material code, converted with
        /// Convert.ToInt32, equals MatID, or the enum's default value when no entry matches.
        /// </summary>
        public static CAMToolGroup GetMatGroup(int MatID)
        {
            CAMToolGroup result = default(CAMToolGroup);
            for (short index = 0; index < M.Count; index = (short)(index + 1))
            {
                if (Convert.ToInt32(M[index].camMaterialCode) == MatID)
                {
                    result = M[index].toolGroup;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns 12 for materials in the Metal tool group and 16 otherwise.
        /// </summary>
        public static float GetLSRoughingTool(int MatID)
        {
            if (GetMatGroup(MatID) == CAMToolGroup.Metal)
            {
                return 12f;
            }
            return 16f;
        }
        /// <summary>
        /// Returns 1 only for material 12, and only when engine 0 has type 2 or 5.
        /// </summary>
        public static byte SetWetSwitchFreeToUser(int MatID)
        {
            if (EngineSets.GetEngineTyp(0) == 2 || EngineSets.GetEngineTyp(0) == 5)
            {
                if (MatID == 12)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns 1 for material codes 1, 2, 4, 6, 8, 40 and 42, and 0 for all others.
        /// </summary>
        public static byte MatAllowMultiLayer(int MatID)
        {
            byte result = 0;
            if (MatID == 4 || MatID == 2 || MatID == 1 || MatID == 8 || MatID == 6 || MatID == 40 || MatID == 42)
            {
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Builds the blank label from OEMBlankName and may append "  h=" followed by Hoehe
        /// formatted by Format.GAS with 1 as its second argument. Blanks 300 to 303 keep the bare
        /// name.
        /// </summary>
        public static string GetCNCBlankname(int MatID, short BlankID, float Hoehe)
        {
            string text = OEMBlankName(BlankID, "", MatID);
            if (BlankID == 300)
            {
                return text;
            }
            if (BlankID == 301)
            {
                return text;
            }
            if (BlankID == 302)
            {
                return text;
            }
            if (BlankID == 303)
            {
                return text;
            }
            // Blank IDs below 10 always receive the height. Other IDs receive it only when the
            // material is neither grinding strategy, block mill nor prefab.
            if (BlankID < 10)
            {
                text += "  h=" + Format.GAS(Hoehe, 1);
            }
            else if (!MaterialUseGrindingStrategy(MatID) && MaterialIsBlockMill(MatID) != 1 && MaterialIsPreFabAb(MatID) != 1)
            {
                text += "  h=" + Format.GAS(Hoehe, 1);
            }
            return text;
        }

        /// <summary>
        /// Returns 1 unless the material has fitting control and its FitCheck setting equals 1. In
        /// that case the count is the measurement cavity divided by the step, truncated, plus one.
        /// </summary>
        public static short GetNumRoundFitMilling(int MatID)
        {
            short result = 1;
            if (MaterialHasFittingControl(MatID) == 0)
            {
                return result;
            }
            if (GetMSP(GetMaterialIndex(MatID), Set.MS.FitCheck) == 1f)
            {
                float Step;
                if (MaterialIsHeavyMetal(MatID) == 1)
                {
                    Step = 0.002f;
                }
                else
                {
                    Step = 0.01f;
                }
                // With both arguments at 2, GetFitMeasurementCav gives 0.05·(2−1)/(2−1) = 0.05. A
                // step of 0.01 then yields 5 + 1 = 6, and a step of 0.002 yields 25 + 1 = 26.
                float CountStep = 2f;
                float measureCount = 2f;
                result = (short)(Math.Truncate(GetFitMeasurementCav(MatID, CountStep, measureCount) / Step) + 1.0);
            }
            return result;
        }

        /// <summary>
        /// Passes through the entry's nullable holder type, so callers must handle null.
        /// </summary>
        public static CAMMaterialHolderType? GetMaterialHolderType(int materialID)
        {
            return M[(int)GetMaterialIndex(materialID)].materialHolderType;
        }
        
        /// <summary>
        /// For materials with grinding, checks the entries GetMaterialIndex returns for process 1
        /// and 2 and reports true if either lists the machine code. Otherwise only the base entry's
        /// machine models are checked.
        /// </summary>
        public static bool IsMaterialUsableOnMachine(int materialID, string machineCode)
        {
            NewMaterialData newMaterialData = M[GetMaterialIndex(materialID)];
            var result = false;
            if (newMaterialData.materialHasGrinding)
            {
                for (int i = 1; i < 3; i++)
                {
                    newMaterialData = M[GetMaterialIndex(materialID, i)];
                    result = result || newMaterialData.machineModels.Any(model => model.MachineModelCode == machineCode);
                }
            } else
            {
                result = newMaterialData.machineModels.Any(model => model.MachineModelCode == machineCode);
            }
            return result;
        }

        /// <summary>
        /// Returns 0.05·(Step−1)/(CountStep−1), e.g. (3, 2) gives 0.1. The division is done in
        /// double, so a CountStep of 1 yields infinity or NaN rather than an exception.
        /// </summary>
        public static float GetFitMeasurementCav(int MatID, float Step, float CountStep)
        {
            float result = 0f;
            try
            {
                result = (float)(0.05 * (double)(Step - 1f) / (double)(CountStep - 1f));
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Returns 1 when the entry's strategy type is disc milling, disc metals, block grinding,
        /// disc grinding or block milling, else 0.
        /// </summary>
        public static byte MaterialHasFittingControl(int MatID)
        {
            byte result = 0;
            short materialIndex = GetMaterialIndex(MatID);
            if (M[(int)materialIndex].strategyType == CAMStrategyType.DiscMilling)
            {
                result = 1;
            }
            if (M[(int)materialIndex].strategyType == CAMStrategyType.DiscMetals)
            {
                result = 1;
            }
            if (M[(int)materialIndex].strategyType == CAMStrategyType.BlockGrinding)
            {
                result = 1;
            }
            if (M[(int)materialIndex].strategyType == CAMStrategyType.DiscGrinding)
            {
                result = 1;
            }
            if (M[(int)materialIndex].strategyType == CAMStrategyType.BlockMilling)
            {
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Returns 1 for material codes 71 and 348, which the fitting and drilling checks also
        /// exclude directly.
        /// </summary>
        public static byte MaterialIsProteticDisk(int MatID)
        {
            byte result = 0;
            if (MatID == 71 || MatID == 348)
            {
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Returns 1 only for material 86; MaterialIsProteticDentsply forwards to this method.
        /// </summary>
        public static byte MaterialIsProteticValtara(int MatID)
        {
            byte result = 0;
            if (MatID == 86)
            {
                result = 1;
            }
            return result;
        }

        // The same prosthetic holder family under its former name (the _PDSFF_ blocks).
        public static byte MaterialIsProteticDentsply(int MatID)
        {
            return MaterialIsProteticValtara(MatID);
        }

        public static float ProteticDiskAdhesiveBelt()
        {
            return 2f;
        }

        public static float ProteticDiskShellMeasurement()
        {
            return 0.05f;
        }

        /// <summary>
        /// Returns 0 when the material is prefab, prosthetic disk code 71 or 348, an NBA prosthesis
        /// or IOP, and 1 otherwise. CheckMaterialForDrilling applies exactly the same rules.
        /// </summary>
        public static short CheckMaterialForFitting(int MatID)
        {
            short result = 1;
            if (MaterialIsPreFabAb(MatID) == 1)
            {
                result = 0;
            }
            if (MatID == 71 || MatID == 348)
            {
                result = 0;
            }
            if (MaterialIsProsthesesNBA(MatID) == 1)
            {
                result = 0;
            }
            // MatID is cast to short for MaterialIsIOP. A zero code here would make that method
            // fall back to a blank's or the nesting material instead.
            if (MaterialIsIOP((short)MatID) == 1)
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Applies the same exclusions as CheckMaterialForFitting: prefab, codes 71 and 348, NBA
        /// prostheses and IOP give 0.
        /// </summary>
        public static short CheckMaterialForDrilling(int MatID)
        {
            short result = 1;
            if (MaterialIsPreFabAb(MatID) == 1)
            {
                result = 0;
            }
            if (MatID == 71 || MatID == 348)
            {
                result = 0;
            }
            if (MaterialIsProsthesesNBA(MatID) == 1)
            {
                result = 0;
            }
            if (MaterialIsIOP((short)MatID) == 1)
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Returns 1 when the material's occlusal surface direction is 180, otherwise 0.
        /// </summary>
        public static byte MaterialFlipSide(int materialId)
        {
            if (GetMaterialByID(materialId).occlusalSurfaceDirection == 180)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Negates Y only when three conditions all hold: the current nesting material flips its
        /// side, D is 2 or 4, and engine 0 reports parallel-axis turn 1. In every other case Y is
        /// left as passed.
        /// </summary>
        public static void CheckGrindBarPos(ref float Y, byte D)
        {
            if (MaterialFlipSide(Nesting.GetMaterialID()) == 0)
            {
                return;
            }
            if (D == 2 || D == 4)
            {
                if (EngineSets.GetParalellAxisTurn(0) == 1)
                {
                    Y *= -1f;
                }
            }
        }

        /// <summary>
        /// Prefab materials and material 24 need the sensor. The wet-processing check runs last and
        /// clears the result whenever WetProcessing returns 0, so it overrides both.
        /// </summary>
        public static byte MaterialNeedFlowrateSensor(int MatID)
        {
            byte result = 0;
            if (MaterialIsPreFabAb(MatID) == 1)
            {
                result = 1;
            }
            if (MatID == 24)
            {
                result = 1;
            }
            if (WetProcessing(MatID) == 0)
            {
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Rebuilds MVL from the user-data file MST\SM followed by BR padded by Format.fctAddZeros
        /// with 2. Each line holds an index, a '$' and a value, and the array grows so the largest
        /// index fits.
        /// </summary>
        public static void LoadMVL(short BR, ref byte[] MVL)
        {
            // The array is replaced before reading, so a missing or unreadable file leaves a
            // one-element array rather than the caller's old data.
            MVL = new byte[1];
            try
            {
                using (StreamReader streamReader = IOStreamHelper.CreateReader(Path.Combine(ApplicationInfo.UserDataPath, "MST\\SM" + Format.fctAddZeros(BR.ToString(), 2))))
                {
                    while (!streamReader.EndOfStream)
                    {
                        string line = streamReader.ReadLine();
                        // IndexOf returns −1 when there is no '$', making this 0. A value above 1
                        // means the '$' has at least one character before it, so lines without a
                        // '$' or starting with it are skipped.
                        short separatorPosition = (short)(line.IndexOf("$") + 1);
                        if (separatorPosition > 1)
                        {
                            short materialIndex = Convert.ToInt16(line.Substring(0, separatorPosition - 1));
                            byte result;
                            // Only the last character is parsed as the value, e.g. "12$1" stores 1
                            // at index 12. A non-digit ends the load through the catch, keeping
                            // entries read so far.
                            if (!byte.TryParse(line.Substring(line.Length - 1, 1), out result))
                            {
                                throw new Exception("parse failed when LoadMVL");
                            }
                            // The array is resized to index+1 on demand, e.g. index 40 in a
                            // 13-element array grows it to 41; the gaps hold 0.
                            if (materialIndex > MVL.GetUpperBound(0))
                            {
                                Array.Resize(ref MVL, materialIndex + 1);
                            }
                            MVL[materialIndex] = result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>
        /// Writes one "index$value" line per element, starting at index 1, in the form LoadMVL
        /// splits on '$'; index 0 is never written. FileShare.None keeps other openers out while
        /// writing, and exceptions are only traced.
        /// </summary>
        public static void SaveMVL(short BR, ref byte[] MVL)
        {
            try
            {
                using (StreamWriter streamWriter = IOStreamHelper.CreateWriter(ApplicationInfo.UserDataPath + "MST\\SM" + Format.fctAddZeros(BR.ToString(), 2), FileShare.None))
                {
                    for (short index = 1; index < MVL.GetLength(0); index = (short)(index + 1))
                    {
                        string value = index + "$" + MVL[index];
                        streamWriter.WriteLine(value);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>
        /// Returns the flag stored for MatID, or 1 when MatID is beyond the array. Other failures,
        /// such as a negative ID or a null array, are traced and also give 1.
        /// </summary>
        public static byte GetMVLval(ref byte[] MVL, int MatID)
        {
            byte result = 1;
            try
            {
                if (MatID >= MVL.Length)
                {
                    return result;
                }
                result = MVL[MatID];
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
            return result;
        }
        /// <summary>
        /// Returns the entries for which SeriesHasMaterial reports 1 for the given series, in their
        /// stored order.
        /// </summary>
        public static List<NewMaterialData> GetMaterialList(int seriesIndex)
        {
            return M.Where(material => SeriesHasMaterial(Convert.ToInt32(material.camMaterialCode), seriesIndex) == 1).ToList();
        }

        /// <summary>
        /// Maps type 1 to 5.8, types 2 and 3 to 4, and any other type to 0.
        /// </summary>
        public static float RTAINER_GetVal(byte Typ)
        {
            float result = 0f;
            if (Typ == 1)
            {
                result = 5.8f;
            }
            if (Typ == 2 || Typ == 3)
            {
                result = 4f;
            }
            return result;
        }

        /// <summary>
        /// Returns 1 for material codes 186, 187 and 188, and 0 otherwise.
        /// </summary>
        public static byte MaterialIsProsthesesNBA(int MatID)
        {
            byte result = 0;
            if (MatID == 186 || MatID == 187 || MatID == 188)
            {
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Passes the entry's nullable mandrel type through unchanged.
        /// </summary>
        public static CAMBlockMandrelType? MaterialMandrelTyp(int MatID)
        {
            return M[(int)GetMaterialIndex(MatID)].blockMandrelType;
        }

        /// <summary>
        /// Checks the current nesting material. The result is 0 by default and 0.5 for grinding
        /// strategy. Block mill gives 0.4 and wins when both apply, because it is checked last.
        /// </summary>
        public static float GetExpansionWVslBar(int MatID)
        {
            float result = 0f;
            result = 0f;
            if (MaterialUseGrindingStrategy(Nesting.GetMaterialID()))
            {
                result = 0.5f;
            }
            if (MaterialIsBlockMill(Nesting.GetMaterialID()) == 1)
            {
                result = 0.4f;
            }
            return result;
        }

        /// <summary>
        /// Clamps Z to the range −3 to 3 when the current nesting material is a grinding wheel,
        /// e.g. 4.2 becomes 3; otherwise Z is untouched.
        /// </summary>
        public static void CheckBarHeight(ref float Z)
        {
            if (MaterialIsGrindingWheel(Nesting.GetMaterialID()) == 1)
            {
                if (Z < -3f)
                {
                    Z = -3f;
                }
                if (Z > 3f)
                {
                    Z = 3f;
                }
            }
        }

        /// <summary>
        /// Returns 1 for the disc milling and disc metals strategies, 0 otherwise.
        /// </summary>
        public static byte MaterialHasEngraving(int MatID)
        {
            CAMStrategyType strategieTyp = GetStrategieTyp(GetMaterialIndex(MatID));
            if (strategieTyp == CAMStrategyType.DiscMilling || strategieTyp == CAMStrategyType.DiscMetals)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Gives the material's block nesting offsets in NOY and NOX, or 0 where it has none.
        /// </summary>
        public static void GetBlockNestingOffsets(short MatID, out float NOY, out float NOX)
        {
            NOY = 0f;
            NOX = 0f;
            short materialIndex = GetMaterialIndex(MatID);
            if (M[(int)materialIndex].blockNestingOffsetY.HasValue)
            {
                NOY = Convert.ToSingle(M[(int)materialIndex].blockNestingOffsetY);
            }
            if (M[(int)materialIndex].blockNestingOffsetX.HasValue)
            {
                NOX = Convert.ToSingle(M[(int)materialIndex].blockNestingOffsetX);
            }
        }

        /// <summary>
        /// When MatID is 0, as it is by default, it falls back to the given blank's material or,
        /// without a blank, the current nesting material. Only code 159 returns 1.
        /// </summary>
        public static byte MaterialIsIOP(short MatID = 0, Blank blank = null)
        {
            byte result = 0;
            if (MatID == 0)
            {
                MatID = ((blank != null) ? blank.GetMaterialID() : Nesting.GetMaterialID());
            }
            if (MatID == 159)
            {
                result = 1;
            }
            return result;
        }
        /// <summary>
        /// Stores the favourite flag as 0 or 1 and adds or removes one (height, block size) pair in
        /// the entry's favourite list. The list is created first when it is missing or of another
        /// type.
        /// </summary>
        public static void UpdateFavoriteParameter(int materialID, bool isFavorite, string blankHeight, string blockSize)
        {
            short materialIndex = GetMaterialIndex(materialID);

            M[materialIndex].MS.P[(int)Set.MS.IsFavorite] = Convert.ToInt16(isFavorite);

            int height = 0;
            if (blankHeight != string.Empty)
            {
                // Height is the text before the first space times 1000, truncated to int, e.g.
                // "12.5 mm" gives 12500. Parsing uses the current culture, and an empty string
                // gives 0.
                height = (int)(Convert.ToDouble(blankHeight.Split(' ')[0]) * 1000);
            }

            // A null or foreign-typed setting is replaced with an empty list, so the casts below
            // never yield null.
            if (M[materialIndex].MS.P[(int)Set.MS.FavoriteHeightDimensionPairs] == null || !(M[materialIndex].MS.P[(int)Set.MS.FavoriteHeightDimensionPairs] is List<(int Height, string Dimension)>))
            {
                M[materialIndex].MS.P[(int)Set.MS.FavoriteHeightDimensionPairs] = new List<(int Height, string Dimension)>();
            }

            // Adding does not check for duplicates. Removing drops only the first pair equal by
            // value and does nothing when none matches.
            if (isFavorite)
            {
                (M[materialIndex].MS.P[(int)Set.MS.FavoriteHeightDimensionPairs] as List<(int Height, string Dimension)>).Add((height, blockSize));
            }
            else
            {
                (M[materialIndex].MS.P[(int)Set.MS.FavoriteHeightDimensionPairs] as List<(int Height, string Dimension)>).Remove((height, blockSize));
            }
        }

        /// <summary>
        /// Walks the entries in stored order from a candidate of 1000, stepping past each code
        /// equal to the candidate and stopping at the first larger code, so it relies on codes
        /// ascending. For example, codes 5, 1000, 1001 and 1003 give "1002".
        /// </summary>
        public static string GetFreeUserDefinedMaterialID()
        {
            int freeMaterialID = 1000;
            NewMaterialData[] array = M.ToArray();
            foreach (NewMaterialData newMaterialData in array)
            {
                if (Convert.ToInt32(newMaterialData.camMaterialCode) == freeMaterialID)
                {
                    freeMaterialID++;
                }
                else if (Convert.ToInt32(newMaterialData.camMaterialCode) > freeMaterialID)
                {
                    break;
                }
            }
            return freeMaterialID.ToString();
        }

        /// <summary>
        /// Returns false for materials without grinding. Otherwise it returns true only when both
        /// process entries, 1 and 2, list a machine model whose code as an integer equals the
        /// current series value.
        /// </summary>
        public static bool GetIsMaterialGrindingOptionEnabled(int materialID)
        {
            NewMaterialData newMaterialData = M[GetMaterialIndex(materialID)];
            bool result = true;
            if (newMaterialData.materialHasGrinding)
            {
                for (int i = 1; i < 3; i++)
                {
                    newMaterialData = M[GetMaterialIndex(materialID, i)];
                    result = result && newMaterialData.machineModels.Any(model => Convert.ToInt32(model.MachineModelCode) == GlobalV.S[Set.Series].GetIntVal());
                }

                return result;
            }
            return false;
        }

        /// <summary>
        /// Reads the isGrinding flag of the entry for this material.
        /// </summary>
        public static bool GetIsMaterialGrinding(int materialID)
        {
            return M[(int)GetMaterialIndex(materialID)].isGrinding;
        }

        /// <summary>
        /// Scans from index 1 upward and returns the first index that passes every condition; index
        /// 0 is never examined, and −1 means none passed. The entry must have this code and process
        /// kind and must not be archived. The current series must offer it for process 2 (grinding)
        /// or 1 (milling), and OEMHasMaterial with 10 must report 1.
        /// </summary>
        public static int GetMaterialMillingGrindingIndex(int materialID, bool isGrinding)
        {
            for (int i = 1; i < M.Count; i++)
            {
                int processIndex = (isGrinding ? 2 : 1);
                if (Convert.ToInt32(M[i].camMaterialCode) == materialID && M[i].isGrinding == isGrinding && !(M[i].archived) && SeriesHasMaterial(materialID, GlobalV.S[Set.Series].GetIntVal(), processIndex) == 1 && OEMHasMaterial(10, M[i].oeMs) == 1)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// After PullAndWriteMaterial reports new data, stores today's date and sends
        /// MainMaterialDatabaseUpdated. Failures, including those from the service call, are traced
        /// and nothing is stored.
        /// </summary>
        public static async Task GetMaterialInfoFromCloud(ILicenseService licenseService)
        {
            try
            {
                if (await PullAndWriteMaterial(licenseService, ApplicationInfo.UserDataPath))
                {
                    // Math.Floor drops the time of day from the OLE Automation date, so noon and
                    // midnight of one day store the same number.
                    GlobalV.S[Set.LatestMaterialDatabaseUpdate].SetValue(Math.Floor(DateTime.Now.ToOADate()));
                    Mediator.Instance.Send("MainMaterialDatabaseUpdated", null);
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }
        /// <summary>
        /// Requests the database for the current version. When the result is non-null and holds at
        /// least one material, it writes that result as indented JSON to Materials.json in
        /// targetDir and returns true. Exceptions reach the caller.
        /// </summary>
        public static async Task<bool> PullAndWriteMaterial(ILicenseService licenseService, string targetDir)
        {
            bool isNewDataFound = false;
            var newMaterials = await licenseService.GetMaterialDatabaseAsync(Main.GetMaterialDatabaseVersion());
            if (newMaterials != null && newMaterials.Materials.Count > 0)
            {
                var newMaterialsJsonString = JsonConvert.SerializeObject(newMaterials, Formatting.Indented);
                IOStreamHelper.WriteAllText(targetDir + @"\Materials.json", newMaterialsJsonString);
                isNewDataFound = true;
            }

            return isNewDataFound;
        }

        #region BlockLengthWidth

        /// <summary>
        /// Finds the smallest and largest x and y across the block sizes, each divided by 1000,
        /// ignoring any block with a zero x or y. With no usable block the minimums stay at
        /// float.MaxValue and the maximums at float.MinValue.
        /// </summary>
        private static void CalculateBlockLengthWidthRange()
        {
            MinBlockLength = float.MaxValue;
            MinBlockWidth = float.MaxValue;
            MaxBlockLength = float.MinValue;
            MaxBlockWidth = float.MinValue;
            foreach (BlockSizes block in blocks)
            {
                if (block.x != 0 && block.y != 0)
                {
                    // For example, an x of 40 becomes 0.04.
                    float blockLengthInMeter = block.x / 1000f;
                    float blockWidthInMeter = block.y / 1000f;
                    MinBlockLength = Math.Min(MinBlockLength, blockLengthInMeter);
                    MaxBlockLength = Math.Max(MaxBlockLength, blockLengthInMeter);
                    MinBlockWidth = Math.Min(MinBlockWidth, blockWidthInMeter);
                    MaxBlockWidth = Math.Max(MaxBlockWidth, blockWidthInMeter);
                }
            }
        }

        /// <summary>
        /// Lets CheckAvailableNeighbors clear entries in the list, then returns true only if every
        /// entry in the whole list is still true. An empty list gives true.
        /// </summary>
        public static bool CheckOffset(int currentPosition, int currentMaterialID, short currentBlankID, int engineType, bool filterNewBlockMaterials, List<bool> doesBlockHaveEnoughSpace)
        {
            CheckAvailableNeighbors(currentPosition, currentMaterialID, currentBlankID, engineType, filterNewBlockMaterials, doesBlockHaveEnoughSpace);
            foreach (bool doesBlockHaveEnoughSpaceValue in doesBlockHaveEnoughSpace)
            {
                if (!doesBlockHaveEnoughSpaceValue) return false;
            }
            return true;
        }

        /// <summary>
        /// Only material 262 is restricted. On engine type 3, positions above 5 are refused; on
        /// engine type 5, every position divisible by 3 is refused. All other materials and cases
        /// give true.
        /// </summary>
        public static bool CheckForProgramillPosition(int currentPosition, int currentMaterialID, int engineType)
        {
            if (currentMaterialID == 262)
            {
                if (engineType == 3 && currentPosition > 5)
                {
                    return false;
                }
                else if (engineType == 5 && currentPosition % 3 == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Refuses material 262 when at least one block is initialized and none is of that kind.
        /// Refuses any other material when any block is of that kind.
        /// </summary>
        public static bool CheckForProgramillCompatibility(int currentMaterialID, bool areAnyBlocksProgramill, bool isAtLeastOneBlockInitialized)
        {
            if (currentMaterialID == 262 && !areAnyBlocksProgramill && isAtLeastOneBlockInitialized) return false;
            if (currentMaterialID != 262 && areAnyBlocksProgramill) return false;
            return true;
        }

        /// <summary>
        /// Direction 0 is refused when reverted blocks are present, and 180 when none are, but only
        /// once a block is initialized. A null or any other direction passes both checks.
        /// </summary>
        public static bool CheckForOcclusalSurfaceCompatibility(int currentMaterialID, bool doAnyBlocksHaveRevertedOcclusalSurface, bool isAtLeastOneBlockInitialized)
        {
            int? occlusalSurfaceDirection = Material.GetMaterialOcclusalSurfaceDirection(currentMaterialID);
            if (occlusalSurfaceDirection == 0 && doAnyBlocksHaveRevertedOcclusalSurface && isAtLeastOneBlockInitialized) return false;
            if (occlusalSurfaceDirection == 180 && !doAnyBlocksHaveRevertedOcclusalSurface && isAtLeastOneBlockInitialized) return false;
            return true;
        }

        /// <summary>
        /// Positions are 1-based and laid out row by row with maxColumnIndex columns. For each
        /// neighbour inside the grid, it ANDs CheckAvailabilityWithNeighbor's answer into that
        /// neighbour's entry, so an entry once false stays false.
        /// </summary>
        public static void CheckAvailableNeighbors(int currentPosition, int currentMaterialID, short currentBlankID, int engineType, bool filterNewBlockMaterials, List<bool> doesSlotHaveEnoughSpace)
        {
            (int maxColumnIndex, _) = EngineSets.GetBlockHolderDimensions(engineType, currentMaterialID == 262);
            // For example, with 3 columns, position 5 is column 1, row 1. Its neighbours are
            // positions 1, 2, 3, 4 and 6, and row 2 is out of range.
            var currentColumn = (currentPosition - 1) % maxColumnIndex;
            var currentRow = (currentPosition - 1) / maxColumnIndex;
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    if (i == 0 && j == 0) continue;
                    var neighborColumn = currentColumn + i;
                    var neighborRow = currentRow + j;
                    // The bounds are 3 columns and 2 rows. The list must have an entry for every
                    // neighbour position reached.
                    if (neighborColumn >= 0 && neighborColumn < 3 && neighborRow >= 0 && neighborRow < 2)
                    {
                        var neighborPosition = neighborRow * maxColumnIndex + neighborColumn + 1;
                        // Diagonal means both offsets are nonzero; the flag is passed on to the
                        // neighbour check.
                        var isDiagonal = i != 0 && j != 0;
                        var isNeighborAvailable = CheckAvailabilityWithNeighbor(currentColumn, currentRow, neighborColumn, neighborRow, currentMaterialID, currentBlankID, neighborPosition, engineType, filterNewBlockMaterials, isDiagonal);
                        doesSlotHaveEnoughSpace[neighborPosition - 1] = doesSlotHaveEnoughSpace[neighborPosition - 1] && isNeighborAvailable;
                    }
                }
            }
        }

        #endregion
    }
}
