/*
 * Loads per-quality machining parameter sets from a material-specific text file and keeps them in
 * static state, alongside stateless lookup rules keyed on material ID, work type, indication,
 * blank height and OEM ID. GetFB rebuilds Q with one entry per quality, each holding a
 * general-parameter array AlPa and a list of processing blocks b whose slot 0 stays empty, and
 * reads every file line through DevideBString. The block editors, the clipboard pair
 * CopyLayers/PasteLayers and the general-setting accessors all work on Q[Q_ID]. GetFB must
 * therefore run before any of them, because Q is null until then. Q_ID stays 0 until SetParaSets
 * changes it.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Models.Settings;
using DentalCAM.ViewModels.Module;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK;

namespace DentalCAM.ViewModels.Module
{
    public static class FP
    {
        /// <summary>
        /// One quality's data. AlPa is indexed by general parameter number. b is indexed by block
        /// number from 1, and index 0 holds no block, which is why every loop over b starts at 1.
        /// </summary>
        private struct fB
        {
            public Parameter[] AlPa;
            public FB[] b;
        };

        /// <summary>
        /// Clipboard that CopyLayers fills and PasteLayers reads. It uses the same layout, with
        /// index 0 empty and copied blocks from 1.
        /// </summary>
        private struct CopyFlag
        {
            public FB[] b;
        };

        /// <summary>
        /// One entry per quality, indices 0 to NumQualities()-1. It is replaced as a whole by each
        /// GetFB call.
        /// </summary>
        private static fB[] Q;
        /// <summary>
        /// File name without its folder, set by GetFB before the file is opened, so it is set even
        /// when reading fails.
        /// </summary>
        private static string M_FBname;
        private static int M_ID;
        /// <summary>
        /// Active quality index that every block and general-parameter accessor below reads.
        /// </summary>
        private static short Q_ID;
        private static int W_Typ;

        private static CopyFlag CL;

        /// <summary>
        /// Returns a width in mm, chosen by a chain of early returns that is checked in order. The
        /// checks are a disk-type test, then a positive individual workspace setting, then specific
        /// material IDs and the OEM ID, then material classes. After that a blank-height table
        /// applies, with work-type and indication overrides. Reordering the checks changes which
        /// rule wins for materials that match more than one.
        /// </summary>
        public static float MWwvShaft(ref Work W, Blank blank = null)
        {
            // ALL in mm
            float rueckgabe_MWwvSchaft;
            short WTyp = 0;
            byte schlankerStab = 0;
            int rp = 0;

            if (blank == null) {
                blank = Nesting.GetBlank();
            }
            // Only block-shaped materials use the work's reference point. Every other shape keeps
            // rp at 0 before the decrement.
            if (Material.GetMaterialShape(blank.GetMaterialID()) == ParameterAddresses.CAMMaterialShape.Block) {
                rp = Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
            }
            // Turns the 1-based reference point into a 0-based index. A non-block material ends up
            // at -1 here, which GetMaterialID and the shape lookup below receive.
            rp = rp - 1;

            short MatID = blank.GetMaterialID(rp, false);


            string blankId = blank.GetBlankID();
            // Caldefen disks return 6 before anything else, even before an individual workspace
            // value.
            if (Caldefen.IsCaldefenDisk(MatID) == 1)
            {
                rueckgabe_MWwvSchaft = 6;
                return rueckgabe_MWwvSchaft;
            }
            // Any value above 0 overrides every material rule below. A value of 0 or less falls
            // through to them.
            if (Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.WorkspaceIndividual].GetVal()) > 0)
            {
                rueckgabe_MWwvSchaft = Convert.ToSingle(GlobalV.S[(int)ParameterAddresses.HK.Set.WorkspaceIndividual].GetVal());
                return rueckgabe_MWwvSchaft;
            }

            if (MatID == 196) // K602_Pos_Val
            {
                rueckgabe_MWwvSchaft = 1.6F;
                return rueckgabe_MWwvSchaft;
            }
            if (MatID == 87) // V600S_PreformR
            {
                rueckgabe_MWwvSchaft = 2.3F;
                return rueckgabe_MWwvSchaft;
            }

            if (MatID == 106) // CAMCB_16x18
            {
                rueckgabe_MWwvSchaft = 2.3F;
                return rueckgabe_MWwvSchaft;
            }

            if (MatID == 177 || MatID == 178) // V_DCA_70x70x18-30S V_DCA_90x70x18-30S
            {
                // The indication type is read from the work. 12 gives the larger width whatever
                // these two materials are.
                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 12)
                {
                    rueckgabe_MWwvSchaft = 7F;
                }
                else
                {
                    rueckgabe_MWwvSchaft = 3.5F;
                }
                return rueckgabe_MWwvSchaft;
            }

            if (OEM.Instance.OEMID() == 29)
            {
                rueckgabe_MWwvSchaft = 3.4f;
                return rueckgabe_MWwvSchaft;
            }

            if (MatID == 186 || MatID == 187) // CP_DCA_55x36x18 und CP_DCA_55x36x16-18S
            {
                // Indication types below 4 get an almost-zero width. Otherwise the width rises
                // from 3.2 to 3.8 when the nesting height exceeds 30.
                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) < 4)
                {
                    rueckgabe_MWwvSchaft = 0.05F;
                }
                else
                {
                    rueckgabe_MWwvSchaft = 3.2F;
                    if (Nesting.GetHeight() > 30)
                    {
                        rueckgabe_MWwvSchaft = 3.8F;
                    }
                }
                return rueckgabe_MWwvSchaft;
            }

            if (MatID == 188) // Zirkon_48mm_PF_XXX
            {
                rueckgabe_MWwvSchaft = 4.5F;
                return rueckgabe_MWwvSchaft;
            }

            try
            {
                // If either conversion throws, the error is only traced and WTyp keeps 0, so the
                // WTyp == 9 override further down cannot apply.
                WTyp = Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType));
                Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_HasAx5sf));
            }
            catch (Exception err)
            {
                ExceptionHandler.TraceException(err);
            }
            byte AltTools1AxDrill = 0, AltTools1AxSwitchOff = 0, AltTools1AxInflate = 0, AltTools1AxNOP = 0, AltTools1AxCurvedD = 0, AltTools1AxDrill1 = 0;

            // Fills schlankerStab, which picks between the two height tables further down.
            Material.MaterialHasAlternativeTools(MatID, ref schlankerStab, ref AltTools1AxDrill, ref AltTools1AxSwitchOff, ref AltTools1AxInflate, ref AltTools1AxNOP, ref AltTools1AxCurvedD, ref AltTools1AxDrill1);

            float BlankHeight;
            // A negative rp is shifted by one, so the default rp of -1 reads shape 0.
            if (rp < 0)
            {
                BlankHeight = blank.GetShape(rp + 1).BlankHeight;
            }
            else
            {
                BlankHeight = blank.GetShape(rp).BlankHeight;
            }




            if (Material.MaterialIsGrindingWheel(MatID) == 1)
            {
                rueckgabe_MWwvSchaft = 3;
                return rueckgabe_MWwvSchaft;
            }
            if (Material.MaterialIsPreFabAb(MatID) == 1)
            {
                rueckgabe_MWwvSchaft = 2.4F;
                return rueckgabe_MWwvSchaft;
            }

            // Block-mill materials get 2.4. The one exception is engine types 9 or 10 with the
            // listed strategy ID, which get 3.
            if (Material.MaterialIsBlockMill(MatID) == 1)
            {
                if (EngineSets.GetEngineTyp(0) == 9 || EngineSets.GetEngineTyp(0) == 10)
                {
                    if (Material.GetStrategieID(Material.GetMaterialIndex(MatID, -1)) == 11005)
                    {
                        rueckgabe_MWwvSchaft = 3;
                        return rueckgabe_MWwvSchaft;
                    }
                }
                rueckgabe_MWwvSchaft = 2.4F;
                return rueckgabe_MWwvSchaft;
            }

            float BarWT = 0F, BarXT = 0F;
            // Convert.ToInt16 requires a numeric blank ID. A non-numeric ID throws here, and this
            // call is outside the try block. Both the matrix-blank test and the grinding strategy
            // must hold to return 3.
            if (Material.BlankIsMatrixBlank(MatID, Convert.ToInt16(blankId), ref BarWT, ref BarXT) == 1 && Material.MaterialUseGrindingStrategy(MatID) == true)
            {
                rueckgabe_MWwvSchaft = 3;
                return rueckgabe_MWwvSchaft;
            }

            // Heavy-metal materials start at 3.1 and are raised to 3.3 above 12 mm of blank
            // height. For example, a height of 14 returns 3.3.
            if (Material.MaterialIsHeavyMetal(MatID) == 1)
            {
                rueckgabe_MWwvSchaft = 3.1F;
                if (BlankHeight > 12.0F && rueckgabe_MWwvSchaft < 3.3)
                {
                    rueckgabe_MWwvSchaft = 3.3F;
                }
                return rueckgabe_MWwvSchaft;
            }

            // The thresholds are tested in ascending order, so the last one exceeded wins. For
            // example, a height of 22 goes 3.2, then 3.5, then 4.0.
            if (schlankerStab == 1)
            {
                rueckgabe_MWwvSchaft = 3.2F;
                if (BlankHeight > 18.0F)
                {
                    rueckgabe_MWwvSchaft = 3.5F;
                }
                if (BlankHeight > 20.0F)
                {
                    rueckgabe_MWwvSchaft = 4.0F;
                }
                if (BlankHeight > 25.0F)
                {
                    rueckgabe_MWwvSchaft = 4.0F;
                }
            }
            else
            {
                // Same ascending scheme for the other bar type. For example, a height of 19 goes
                // 2.6, then 2.8, then 3.0 and stops there because 19 is not above 20.
                rueckgabe_MWwvSchaft = 2.6F;
                if (BlankHeight > 16.0F)
                {
                    rueckgabe_MWwvSchaft = 2.8F;
                }
                if (BlankHeight > 18.0F)
                {
                    rueckgabe_MWwvSchaft = 3.0F;
                }
                if (BlankHeight > 20.0F)
                {
                    rueckgabe_MWwvSchaft = 3.9F;
                }
                if (BlankHeight > 25.0F)
                {
                    rueckgabe_MWwvSchaft = 4.0F;
                }
            }

            // Work type 9 replaces the table result. This check uses the nesting height, not the
            // blank height, and gives 6.0 above 25.
            if (WTyp == 9)
            {
                rueckgabe_MWwvSchaft = 3.0F;
                if (Nesting.GetHeight() > 25.0F)
                {
                    rueckgabe_MWwvSchaft = 6.0F;
                }
            }

            // Indication 12 overrides everything computed above in this tail, including the
            // work-type-9 value.
            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 12)
            {
                rueckgabe_MWwvSchaft = 7;
            }

            /** SteepMarginal **/
            if (OEM.Instance.OEMID() != 50)
            {
                // Indication 16 with a material height of at least 30 gives 6. It is the last
                // override, so it beats indication 12 only if both could match, which one
                // indication value cannot.
                if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType)) == 16 && Nesting.GetMatHeight() >= 30)
                {
                    rueckgabe_MWwvSchaft = 6;
                }
            }
            return rueckgabe_MWwvSchaft;
        }

        /// <summary>
        /// Picks a lid code from the work type and side. The default is 0 for side 0 and 1
        /// otherwise. Work type 11 forces 0 on both sides. Work type 12 keeps 0 on side 0 and gives
        /// 2 on any other side. For example, WTyp 12 with Side 1 returns 2.
        /// </summary>
        public static byte DrillingLidTyp(short WTyp, byte Side)
        {
            byte r;

            if (Side == 0) r = 0; else r = 1; // Cone 

            if (WTyp == 11)
            {
                r = 0; // innenkonus ohne deckel
            }
            if (WTyp == 12)
            {
                if (Side == 0)
                {
                    r = 0; // ohne deckel
                }
                else
                {
                    r = 2; // Zyllinder
                }
            }
            return r;
        }

        /// <summary>
        /// Returns 1 only for work types 0, 1, 4, 13 and 15, and 0 for all others.
        /// </summary>
        public static byte CheckTypForPassung(short Typ)
        {
            if (Typ == 0 || Typ == 1 || Typ == 4 || Typ == 13 || Typ == 15)
            {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Returns 0 only for type 13, and 1 for every other type.
        /// </summary>
        public static byte CheckPassungsdiffergenz(short Typ)
        {
            if (Typ == 13)
            {
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// The OEM ID check comes first, so for OEM 29 even type 8 returns 0.
        /// </summary>
        public static byte CheckTypForModellPassung(short Typ)
        {
            if (OEM.Instance.OEMID() == 29)
                return 0;

            if (Typ == 8)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Returns 1 only for work types 0, 1, 3, 9, 11 and 14.
        /// </summary>
        public static byte CheckTypForBohrung(short Typ)
        {
            if (Typ == 0 || Typ == 1 || Typ == 3 || Typ == 9 || Typ == 11 || Typ == 14)
            {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Based on the nesting height: 3.1 up to 22 and 3.3 above it.
        /// </summary>
        public static float GetSinBarDistance()
        {
            float bardistance = 3.1F;
            if (Nesting.GetHeight() > 22f)
            {
                bardistance = 3.3F;
            }
            return bardistance;
        }

        /// <summary>
        /// Copies blocks SI..EI of the active quality into new FB objects in CL, one parameter at a
        /// time through GetParameterAray/SetParameter. For example, SI 3 and EI 5 give CL.b a
        /// length of 4, with blocks 3, 4 and 5 at indices 1, 2 and 3 and index 0 empty.
        /// </summary>
        public static void CopyLayers(short SI, short EI)
        {
            object[] V = null;
            // The extra slot keeps CL.b 1-based like Q's block arrays, which PasteLayers relies on
            // when it starts at index 1.
            CL.b = new FB[EI - SI + 2];
            for (short Li = SI; Li <= EI; Li++)
            {
                short cLi = (short)(Li - SI + 1);
                CL.b[cLi] = new FB();
                for (short Pi = 1; Pi <= Q[Q_ID].b[cLi].NumParameter(); Pi++)
                {
                    Q[Q_ID].b[Li].GetParameterAray(Pi, ref V);
                    CL.b[cLi].SetParameter(Pi, V);
                }
            }
        }
        /// <summary>
        /// Appends every block held in CL to the end of the active quality's block list, as new FB
        /// objects.
        /// </summary>
        public static void PasteLayers()
        {
            object[] V = null;
            try
            {
                short EI = (short)(Q[Q_ID].b.Length - 1);
                // Grows the array by the number of copied blocks, which is CL.b.Length-1. For
                // example, with 4 blocks (length 5, EI 4) and 3 copied blocks (CL length 4), the
                // new length is 8 and slots 5 to 7 are filled. If CopyLayers never ran, CL.b is
                // null, and the exception is traced with nothing pasted.
                Array.Resize(ref Q[Q_ID].b, EI + CL.b.Length);
                for (short Li = 1; Li < CL.b.Length; Li++)
                {
                    Q[Q_ID].b[EI + Li] = new FB();
                    for (short Pi = 1; Pi <= CL.b[Li].NumParameter(); Pi++)
                    {
                        CL.b[Li].GetParameterAray(Pi, ref V);
                        Q[Q_ID].b[EI + Li].SetParameter(Pi, V);
                    }
                }
            }
            catch (Exception err)
            {
                ExceptionHandler.TraceException(err);
            }
        }
        /// <summary>
        /// Selects the active quality and pushes the work type into every block of that quality
        /// only. Blocks of the other qualities keep their previous work type.
        /// </summary>
        public static void SetParaSets(short Quality, int WorkType)
        {
            Q_ID = Quality;
            W_Typ = WorkType;
            for (short Li = 1; Li < Q[Q_ID].b.Length; Li++)
            {
                Q[Q_ID].b[Li].SetWTyp(WorkType);
            }
        }
        /// <summary>
        /// Removes block Index by shifting the parameter values of every later block down one slot
        /// and renumbering it. The array is then shrunk by one, which drops the last FB object. For
        /// example, deleting 2 of blocks 1 to 4 moves 3 to 2 and 4 to 3, and the length goes from 5
        /// to 4.
        /// </summary>
        public static void DelFB(short Index)
        {
            short Li, Pi;
            object[] V = null;
            object[] E = new object[1];
            for (Li = (short)(Index + 1); Li < Q[Q_ID].b.Length; Li++)
            {
                for (Pi = 1; Pi <= Q[Q_ID].b[Li].NumParameter(); Pi++)
                {
                    Q[Q_ID].b[Li].GetParameterAray(Pi, ref V);
                    Q[Q_ID].b[Li - 1].SetParameter(Pi, V);
                }
                // The Number parameter is rewritten so that each shifted block reports its new
                // position.
                E[0] = Li - 1;
                Q[Q_ID].b[Li - 1].SetParameter(ParameterAddresses.HK.fB.Number, E);
            }
            Array.Resize(ref Q[Q_ID].b, Q[Q_ID].b.Length - 1);
        }
        /// <summary>
        /// Swaps block Index with its neighbour: the one above for Direction 0, the one below for
        /// any other value. The parameter values are exchanged through the temporary FBZ, and the
        /// caller must keep the target inside 1..NumProcessing().
        /// </summary>
        public static void MoveFB(short Index, short Direction)
        {
            short Target;
            object[] V = null;
            object[] E = new object[1];
            if (Direction == 0)
            {
                Target = (short)(Index - 1);
            }
            else
            {
                Target = (short)(Index + 1);
            }
            FB FBZ = new FB();
            for (short Pi = 1; Pi <= Q[Q_ID].b[Index].NumParameter(); Pi++)
            {
                Q[Q_ID].b[Target].GetParameterAray(Pi, ref V);
                FBZ.SetParameter(Pi, V);
                Q[Q_ID].b[Index].GetParameterAray(Pi, ref V);
                Q[Q_ID].b[Target].SetParameter(Pi, V);
                FBZ.GetParameterAray(Pi, ref V);
                Q[Q_ID].b[Index].SetParameter(Pi, V);
            }
            FBZ = null;
            // The swap also exchanged the Number parameters, so both are reset to match their
            // slots again.
            E[0] = Target;
            Q[Q_ID].b[Target].SetParameter(ParameterAddresses.HK.fB.Number, E);
            E[0] = Index;
            Q[Q_ID].b[Index].SetParameter(ParameterAddresses.HK.fB.Number, E);
        }
        /// <summary>
        /// Block count excluding the empty slot 0.
        /// </summary>
        public static short NumProcessing()
        {
            return (short)(Q[Q_ID].b.Length - 1);
        }

        /// <summary>
        /// Besides its callers elsewhere, this count also sizes the per-line value array in
        /// DevideBString, which holds NumberWorkTypes()+1 entries.
        /// </summary>
        public static short NumberWorkTypes()
        {
            if (OEM.Instance.OEMID() == 29)
                return (short)(1);
            else
                return (short)(17);
        }
        /// <summary>
        /// Work types not listed, such as 15 and 16 or any out-of-range value, fall through with 0.
        /// </summary>
        public static float GetWorkTypeBarZOffset(Int16 WT)
        {
            float r = 0;

            switch (WT)
            {
                case 0:
                    r = 1.0F;
                    break;
                case 1:
                    r = 1.0F;
                    break;
                case 2:
                    r = 0.5F;
                    break;
                case 3:
                    r = 0.5F;
                    break;
                case 4:
                    r = 0.5F;
                    break;
                case 5:
                    r = 0;
                    break;
                case 6:
                    r = 0;
                    break;
                case 7:
                    r = 1.0F;
                    break;
                case 8:
                    r = 1.0F;
                    break;
                case 9:
                    r = 0.0F;
                    break;
                case 10:
                    r = 1.0F;
                    break;
                case 11:
                    r = 0F;
                    break;
                case 12:
                    r = 1.0F;
                    break;
                case 13:
                    r = 1.0F;
                    break;
                case 14:
                    r = 1.0F;
                    break;
            }
            return r;
        }
        public static bool UseDifferentDrillingCavityCurves(Work W)
        {
            // Different drilling cavity curves 2+5Ax

            int TET = Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType));
            if (TET == 0 || TET == 1 || TET == 14) // Arti,normal,5axis30
                return true;

            return false;
        }

        /// <summary>
        /// For OEM 29, IDs 0 to 3 return fixed English names, and any other ID falls through to the
        /// localized table. IDs outside 0 to 16 return an empty string.
        /// </summary>
        public static string GetIndicationName(Int16 indicationId)
        {
            if (OEM.Instance.OEMID() == 29)
            {
                switch (indicationId)
                {
                    case 0: return "Standard Molds";
                    case 1: return "RIC Molds";
                    case 2: return "Test 1";
                    case 3: return "Test 2";
                }
            }
            switch (indicationId)
            {
                case 0: return Language.GEx(316).ToString();
                case 1: return Language.GEx(317).ToString();
                case 2: return Language.GEx(318).ToString();
                case 3: return Language.GEx(405).ToString();
                case 4: return Language.GEx(473).ToString();
                case 5: return Language.GEx(524).ToString();
                case 6: return Language.GEx(476).ToString();
                case 7: return Language.GEx(494).ToString();
                case 8: return Language.GEx(410).ToString();
                case 9: return Language.GEx(543).ToString();
                case 10: return Language.GEx(562).ToString();
                case 11: return Language.GEx(564).ToString();
                case 12: return Language.GEx(587).ToString();
                case 13: return Language.GEx(627).ToString();
                case 14: return Language.GEx(661).ToString();
                case 15: return Language.GEx(672).ToString();
                case 16: return Language.GEx(691).ToString();
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Reverse of the localized table in GetIndicationName, using case-sensitive exact
        /// comparison. Names that match none of the entries, including the fixed OEM names, return
        /// -1.
        /// </summary>
        public static Int16 GetIndicationIdFromName(string indicationName)
        {
            if (indicationName == Language.GEx(316).ToString()) return 0;
            if (indicationName == Language.GEx(317).ToString()) return 1;
            if (indicationName == Language.GEx(318).ToString()) return 2;
            if (indicationName == Language.GEx(405).ToString()) return 3;
            if (indicationName == Language.GEx(473).ToString()) return 4;
            if (indicationName == Language.GEx(524).ToString()) return 5;
            if (indicationName == Language.GEx(476).ToString()) return 6;
            if (indicationName == Language.GEx(494).ToString()) return 7;
            if (indicationName == Language.GEx(410).ToString()) return 8;
            if (indicationName == Language.GEx(543).ToString()) return 9;
            if (indicationName == Language.GEx(562).ToString()) return 10;
            if (indicationName == Language.GEx(564).ToString()) return 11;
            if (indicationName == Language.GEx(587).ToString()) return 12;
            if (indicationName == Language.GEx(627).ToString()) return 13;
            if (indicationName == Language.GEx(661).ToString()) return 14;
            if (indicationName == Language.GEx(672).ToString()) return 15;
            if (indicationName == Language.GEx(691).ToString()) return 16;

            return -1;
        }

        /// <summary>
        /// Maps a name to its dialog index through the indication ID. -1 means the name was not
        /// recognised.
        /// </summary>
        public static int GetIndicationIndexFromName(string indicationName)
        {
            Int16 id = GetIndicationIdFromName(indicationName);
            if (id != -1)
                return Dialog.GetIndicationIndex(id);

            return -1;
        }

        /// <summary>
        /// Only work type 14 has this extension.
        /// </summary>
        public static byte WorkTypHas5AxWSExtension(int WT)
        {
            if (WT == 14)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Matches the 32 plain-text block types, 0 to 31, in GetFBTypPlaintext.
        /// </summary>
        public static Int16 NumMachiningTypes()
        {
            return 32;
        }
        /// <summary>
        /// Sizes Q in GetFB, so the quality indices used with Q are 0 to 2.
        /// </summary>
        public static Int16 NumQualities()
        {
            return 3;
        }

        /// <summary>
        /// Values other than 0 to 3 return null.
        /// </summary>
        public static string QualityText(int Q)
        {
            string rueckgabe_QualityText = null;
            switch (Q)
            {
                case 0:
                    rueckgabe_QualityText = Language.GEx(48).ToString();
                    break;
                case 1:
                    rueckgabe_QualityText = Language.GEx(47).ToString();
                    break;
                case 2:
                    rueckgabe_QualityText = Language.GEx(46).ToString();
                    break;
                case 3:
                    rueckgabe_QualityText = Language.GEx(296).ToString();
                    break;
            }
            return rueckgabe_QualityText;
        }

        /// <summary>
        /// With ForMill 1 the material may remap MatID by reference before the path is built. For
        /// example, ID 12 with no remapping gives the DentalCAM path followed by \FB\FBMW_M12.cfb.
        /// </summary>
        public static string GetFBName(int MatID, byte ForMill)
        {
            if (ForMill == 1)
            {
                Material.GetMaterialIDForParameter(ref MatID);
            }

            return ApplicationInfo.GetDentalCAMPath() + "\\FB\\FBMW_M" + MatID.ToString() + ".cfb";
        }

        /// <summary>
        /// Returns a parameter value after two optional adjustments. Value must be convertible to
        /// double. The first applies an HSC factor on the listed engine types or series when the
        /// material uses the new grinding strategy. The second applies a noise reduction when the
        /// material flag is set and the block's tool diameter exceeds 1.5.
        /// </summary>
        public static double CheckHSCParameter(object Value, short Pi, ref FB fB)
        {
            object returnValue = Value;
            object tmpValue = null;
            // The block's work type, used only by the spindle-speed cap below.
            short WT = Convert.ToInt16(fB.GetParameter(FbMW.X_Typ));

            if (EngineSets.GetEngineTyp(0) == 5 || EngineSets.GetEngineTyp(0) == 6 || EngineSets.GetEngineTyp(0) == 8 || Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) == 10)
            {                
                if (Material.NewGrindingStrategy(Nesting.GetMaterialID(-1)) == 1)
                {                    
                    if (Pi == FbMW.X_VS)
                    {
                        tmpValue = fB.GetParameter(FbMW.X_HSC_VSfactor);
                    }
                    else if (Pi == FbMW.X_VS_FullCut)
                    {
                        tmpValue = fB.GetParameter(FbMW.X_HSC_VSfactorFWC);
                    }
                    else if (Pi == FbMW.X_PathSpacing)
                    {
                        tmpValue = fB.GetParameter(FbMW.X_HSC_Stepoverfactor);                        
                    }
                    else if (Pi == FbMW.X_PathDistanceZm)
                    {
                        tmpValue = fB.GetParameter(FbMW.X_HSC_StepoverfactorZm);
                    }

                    // A factor scales the value only when it parses as a number above 0. For
                    // example, Value 1000 with factor 1.2 returns 1200, while a missing or zero
                    // factor leaves 1000. Parameters outside the four listed ones never get a
                    // factor.
                    if (tmpValue != null && double.TryParse(tmpValue.ToString(), out var tmpVal) && tmpVal > 0)
                    {                        
                        returnValue = Convert.ToDouble(Value) * tmpVal;
                    }
                }
            }

            // reduce the NC Noise by lowering the spindle speed
            if (Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1), -1), HK.Set.MS.ReduceNoiseOperation) == 1
                && Convert.ToSingle(Tools.SendTool((Int16)((Convert.ToDouble(fB.GetParameter(FbMW.X_ToolNumber)) + 1))).GetParameter(HK.T.D)) > 1.5f)
            { 
                // Under noise reduction, spindle speed is only capped at 45000 for work type 9 and
                // otherwise stays unchanged. Every other parameter is scaled to 70 %, so an
                // already HSC-scaled 1200 becomes 840.
                if (Pi == FbMW.X_SpindleSpeed)
                {
                    if (WT == 9 && Convert.ToDouble(returnValue) > 45000)
                    {
                        returnValue = 45000;
                    }
                }
                else
                    returnValue = Convert.ToDouble(returnValue) * 0.7;
            }

            return Convert.ToDouble(returnValue);
        }

        public static string GetLoadedFBName()
        {
            return M_FBname;
        }
        /// <summary>
        /// Rebuilds all qualities for one material from its parameter file. Each line is split by
        /// DevideBString and routed by block number: 0 goes to a general parameter, 1 or higher
        /// goes to a block. Any exception is traced and leaves Q with whatever was read up to that
        /// point.
        /// </summary>
        public static void GetFB(int Mat_ID, byte ForMill = 0)
        {
            short Li, Qi, TNr = 0, PNr = 0;
            object[] V = null;
            M_ID = Mat_ID;
            Q = new fB[NumQualities()];
            for (Qi = 0; Qi < Q.Length; Qi++)
            {
                // The initial general-parameter count depends on whether the MW module is
                // included. The array still grows when a file line names a higher parameter
                // number.
                if (Main.MWincluded() == 0)
                {
                    Q[Qi].AlPa = new Parameter[FBGeneral.NumParameters + 1];
                    Q[Qi].b = new FB[1];
                }
                else
                {
                    Q[Qi].AlPa = new Parameter[FbGeneralMW.NumPs + 1];
                    Q[Qi].b = new FB[1];
                }
                for (Li = 0; Li < Q[Qi].AlPa.Length; Li++)
                {
                    Q[Qi].AlPa[Li] = new Parameter();
                }
            }
            string Fname = GetFBName(Mat_ID, ForMill);
            M_FBname = Fname.Substring(Fname.LastIndexOf(@"\") + 1);
            try
            {
                using (StreamReader sr = new StreamReader(File.Open(Fname, FileMode.Open, FileAccess.Read)))
                {
                    while (!sr.EndOfStream)
                    {
                        if (DevideBString(sr.ReadLine(), ref Qi, ref TNr, ref PNr, ref V) == 1)
                        {
                            if (TNr == 0)
                            {
                                if (Q[Qi].AlPa.Length <= PNr)
                                {
                                    Array.Resize(ref Q[Qi].AlPa, PNr + 1);
                                    Q[Qi].AlPa[PNr] = new Parameter();
                                }
                                Q[Qi].AlPa[PNr].SetValueAray(V);
                            }
                            else
                            {
                                // The block array grows by one slot only when a line names a block
                                // at or past its end. Block numbers must therefore appear in
                                // ascending order without gaps. For example, a first block line
                                // numbered 2 throws, and reading stops there.
                                if (TNr >= Q[Qi].b.Length)
                                {
                                    Array.Resize(ref Q[Qi].b, Q[Qi].b.Length + 1);
                                    Q[Qi].b[Q[Qi].b.Length - 1] = new FB();
                                }
                                Q[Qi].b[TNr].SetParameter(PNr, V);
                            }
                        }
                    }

                    //OEM Specific settings as Tool2 Station2 Adding
                    if (OEM.Instance.OEMID() == 34 && Mat_ID == 48)
                    {
                        // For this OEM and material, every quality's last block takes the tool
                        // number and tool station of block 1. This needs at least one block in
                        // each quality.
                        for (Qi = 0; Qi < Q.Length; Qi++)
                        {
                            V = new object[1];
                            V[0] = Q[Qi].b[1].GetParameter(FbMW.X_ToolNumber);
                            Q[Qi].b[Q[Qi].b.Length - 1].SetParameter(FbMW.X_ToolNumber, V);
                            V[0] = Q[Qi].b[1].GetParameter(FbMW.X_WZGStation);
                            Q[Qi].b[Q[Qi].b.Length - 1].SetParameter(FbMW.X_WZGStation, V);
                        }
                    }

                    // Milldirection Flip of 5Ax 
                    if (Material.MaterialFlipSide(Nesting.GetMaterialID(-1)) == 1 && ForMill == 1)
                    {
                        for (Qi = 0; Qi < Q.Length; Qi++)
                        {
                            for (Li = 1; Li < Q[Qi].b.Length; Li++)
                            {
                                V = new object[1];
                                V[0] = Convert.ToDouble(Q[Qi].b[Li].GetParameter(FbMW.X_Angle));
                                if (Convert.ToDouble(V[0]) == 0)
                                {
                                    V[0] = 1;
                                }
                                else
                                {
                                    V[0] = 0;
                                }
                                Q[Qi].b[Li].SetParameter(FbMW.X_Angle, V);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                ExceptionHandler.TraceException(err);
            }
        }
        /// <summary>
        /// Inverse of the scaling in DevideBString. Numeric values are multiplied by 1000 and
        /// rounded to whole numbers, so 0.125 becomes 125. Text is written back unchanged.
        /// </summary>
        private static string TransformToSave(object Value)
        {
            double val;
            if (double.TryParse(Value.ToString(), out val))
            {
                return (Math.Round(val * 1000, 0)).ToString();
            }
            return Value.ToString();
        }
        /// <summary>
        /// Splits a line of $-delimited fields. The text between the first and second $ is the
        /// quality, the next field is the block number, the next the parameter number, and after
        /// that come up to NumberWorkTypes()+1 values. For example, "$1$2$5$1500$abc$" gives
        /// quality 1, block 2, parameter 5, V[0] 1.5, V[1] "abc", with the remaining entries empty.
        /// Lines without these fields throw inside the try block and return 0, so GetFB skips them.
        /// </summary>
        private static byte DevideBString(string Expression, ref short QI, ref short TNr, ref short PNr, ref object[] V)
        {
            byte r = 0;
            try
            {
                int si = Expression.IndexOf("$") + 1;
                int ei = Expression.IndexOf("$", si) + 1;
                QI = Convert.ToInt16(Expression.Substring(si, ei - si - 1));
                si = ei;
                ei = Expression.IndexOf("$", si) + 1;
                TNr = Convert.ToInt16(Expression.Substring(si, ei - si - 1));
                si = ei;
                ei = Expression.IndexOf("$", si) + 1;
                PNr = Convert.ToInt16(Expression.Substring(si, ei - si - 1));
                V = new object[NumberWorkTypes() + 1];
                si = ei;
                for (short Pi = 0; Pi < V.Length; Pi++)
                {
                    // Once no further $ is found, ei stays 0, so every remaining value becomes an
                    // empty string.
                    ei = ei > 0 ? Expression.IndexOf("$", ei) + 1 : 0;
                    if (ei > 0)
                    {
                        double val;
                        // Numeric fields are stored divided by 1000 and rounded to 3 decimals.
                        // Parsing follows the current culture's number format.
                        if (double.TryParse(Expression.Substring(si, ei - si - 1), out val))
                        {
                            V[Pi] = Math.Round(val / 1000.0, 3);
                        }
                        else
                        {
                            V[Pi] = Expression.Substring(si, ei - si - 1);
                        }
                    }
                    else
                    {
                        V[Pi] = "";
                    }
                    si = ei;
                }
                r = 1;
            }
            catch (Exception err)
            {
                ExceptionHandler.TraceException(err);
            }
            return r;

        }

        /// <summary>
        /// Unknown types return null. The 32 entries here match NumMachiningTypes.
        /// </summary>
        public static string GetFBTypPlaintext(short Typ)
        {
            string rueckgabe_GetFBTypPlaintext = null;
            switch (Typ)
            {
                case 0:
                    rueckgabe_GetFBTypPlaintext = "Schruppen";
                    break;
                case 1:
                    rueckgabe_GetFBTypPlaintext = "Restschruppen";
                    break;
                case 2:
                    rueckgabe_GetFBTypPlaintext = "ConstantCusp";
                    break;
                case 3:
                    rueckgabe_GetFBTypPlaintext = "Prepline";
                    break;
                case 4:
                    rueckgabe_GetFBTypPlaintext = "Bohrungen räumen";
                    break;
                case 5:
                    rueckgabe_GetFBTypPlaintext = "Bohrungen schlichten";
                    break;
                case 6:
                    rueckgabe_GetFBTypPlaintext = "Stege schruppen";
                    break;
                case 7:
                    rueckgabe_GetFBTypPlaintext = "Stege schlichten";
                    break;
                case 8:
                    rueckgabe_GetFBTypPlaintext = "Stege reduzieren";
                    break;
                case 9:
                    rueckgabe_GetFBTypPlaintext = "ZickZack schleifen";
                    break;
                case 10:
                    rueckgabe_GetFBTypPlaintext = "GrindFinish";
                    break;
                case 11:
                    rueckgabe_GetFBTypPlaintext = "GrindWVschacht";
                    break;
                case 12:
                    rueckgabe_GetFBTypPlaintext = "GrindSteg";
                    break;
                case 13:
                    rueckgabe_GetFBTypPlaintext = "Helixbohrung";
                    break;
                case 14:
                    rueckgabe_GetFBTypPlaintext = "5Ax3+2_ConstZ";
                    break;
                case 15:
                    rueckgabe_GetFBTypPlaintext = "Ushape";
                    break;
                case 16:
                    rueckgabe_GetFBTypPlaintext = "Constant Z";
                    break;
                case 17:
                    rueckgabe_GetFBTypPlaintext = "Prefab Rough";
                    break;
                case 18:
                    rueckgabe_GetFBTypPlaintext = "5AxSim_ConstZ";
                    break;
                case 19:
                    rueckgabe_GetFBTypPlaintext = "GrindCaviWand";
                    break;
                case 20:
                    rueckgabe_GetFBTypPlaintext = "STLgravur";
                    break;
                case 21:
                    rueckgabe_GetFBTypPlaintext = "PrefabRough";
                    break;
                case 22:
                    rueckgabe_GetFBTypPlaintext = "UserDialog";
                    break;
                case 23:
                    rueckgabe_GetFBTypPlaintext = "CCZZ";
                    break;
                case 24:
                    rueckgabe_GetFBTypPlaintext = "WS_Freistellen";
                    break;
                case 25:
                    rueckgabe_GetFBTypPlaintext = "CCZZ_Rough2019";
                    break;
                case 26:
                    rueckgabe_GetFBTypPlaintext = "RR_HSC_PinPreRough";
                    break;
                case 27:
                    rueckgabe_GetFBTypPlaintext = "C-Clamp_pre-finish";
                    break;
                case 28:
                    rueckgabe_GetFBTypPlaintext = "C-Clamp_rest_finish";
                    break;
                case 29:
                    rueckgabe_GetFBTypPlaintext = "ConstantZ_IVO";
                    break;
                case 30:
                    rueckgabe_GetFBTypPlaintext = "3+2 undercut roughing";
                    break;
                case 31:
                    rueckgabe_GetFBTypPlaintext = "Restschruppen_NEM";
                    break;
            }
            return rueckgabe_GetFBTypPlaintext;
        }

        /// <summary>
        /// BNr 0 appends a new block at the end of the active quality and fills it. Any other BNr
        /// overwrites that existing block. In both cases the Number parameter receives the BNr
        /// value passed in, captured before any append, and then the block reads its values from
        /// the form list.
        /// </summary>
        public static void EditFB(ObservableCollection<MillSettings> listViewSource, short BNr)
        {
            short[] V = new short[1];
            V[0] = BNr;
            if (BNr == 0)
            {
                BNr = (short)Q[Q_ID].b.Length;
                Array.Resize(ref Q[Q_ID].b, Q[Q_ID].b.Length + 1);
                Q[Q_ID].b[BNr] = new FB();
            }
            Q[Q_ID].b[BNr].SetParameter(ParameterAddresses.HK.fB.Number, V);
            Q[Q_ID].b[BNr].GetFromForm(listViewSource);
        }
        /// <summary>
        /// Returns the stored FB object itself, so changes made by the caller go straight into Q.
        /// </summary>
        public static FB SendFB(short FBNr)
        {
            return Q[Q_ID].b[FBNr];

        }

        public static void GetAllgParaFromForm(ref Window f)
        {
        }

        /// <summary>
        /// Every item must be a MultiTextBoxMillSetting, because the as-cast gives null for
        /// anything else and the next line then throws. Each item's text is written to its
        /// parameter number in the active quality.
        /// </summary>
        public static void SetGeneralSetting(List<object> generalSettings)
        {
            object[] V = new object[1];
            for (int a = 0; a < generalSettings.Count; a++)
            {
                V[0] = (generalSettings[a] as MultiTextBoxMillSetting).AllText;
                Q[Q_ID].AlPa[(generalSettings[a] as MultiTextBoxMillSetting).Pnr].SetValueAray(V);
            }
        }

        /// <summary>
        /// Stored as 1 for up milling and 0 for anything else, which GetMillDirection reads back.
        /// </summary>
        public static void SetMillDirection(MillingDirections millDirection)
        {
            object[] V = new object[1];
            if (millDirection == MillingDirections.UpMilling)
            {
                V[0] = 1;
            }
            else
            {
                V[0] = 0;
            }

            Q[Q_ID].AlPa[FbGeneralMW.Milldirection].SetValueAray(V);
        }

        public static void SetAllgParaInForm()
        {
        }

        public static void GetGeneralSettings(List<object> generalSettings)
        {
            for (int a = 0; a < generalSettings.Count; a++)
            {
                int Pnr = (generalSettings[a] as MultiTextBoxMillSetting).Pnr;
                object V = Q[Q_ID].AlPa[Pnr].GetVal();
                // Parameter number 0 is read but never written to its control.
                if (Pnr != 0)
                {
                    (generalSettings[a] as MultiTextBoxMillSetting).AllText = V.ToString();
                }
            }
        }

        public static MillingDirections GetMillDirection()
        {
            // A value that does not parse leaves direction at 0, so anything other than 1 is
            // reported as down milling.
            int.TryParse(Q[Q_ID].AlPa[FbGeneralMW.Milldirection].GetVal().ToString(), out var direction);
            if (direction == 1)
            {
                return MillingDirections.UpMilling;
            }
            else
            {
                return MillingDirections.DownMilling;
            }
        }

        /// <summary>
        /// A null or non-numeric value gives 0. An out-of-range PNr throws inside the try block, is
        /// traced and also gives 0.
        /// </summary>
        public static float GetGeneralParameters(short PNr)
        {
            float rueckgabe_GetGeneralParameters = 0;
            try
            {            
                float.TryParse(Q[Q_ID].AlPa[PNr].GetVal()?.ToString(), out float rp);
                rueckgabe_GetGeneralParameters = rp;
            }
            catch (Exception err)
            {
                ExceptionHandler.TraceException(err);
            }
            return rueckgabe_GetGeneralParameters;
        }
        /// <summary>
        /// Returns 1 for every work type.
        /// </summary>
        public static byte WorkTypeAllow5Ax(Int16 WT)
        {
            return 1;
        }
    }
}
