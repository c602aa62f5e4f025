/*
 * Handles scanned block codes. A code is split at '-', field 3 selects a material, field 4 selects
 * a block height, and the STL file named after the whole code is looked up in the STL import
 * folder from settings. A found file is copied to the STL log folder with a timestamp in its name.
 * BarCodeImput handles one code; CodeListValidate checks that every file of a list exists, and
 * CodeListInput takes material from the first code, takes height as the largest of all codes, and
 * logs every file.
 */
using System;
using System.IO;
using DentalCAM.Utils;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels.Module
{
    public static class OEM_Torsavik
    {
        /// <summary>
        /// Accepts a code with at least six fields. A missing STL file shows message 738 and
        /// returns, and a failed log copy is only traced. Shorter codes and any other exception end
        /// in the unknown-code dialog, since only the success and missing-file paths return early.
        /// </summary>
        public static void BarCodeImput(string BarCodeString)
        {
            try
            {
                string[] CodeList = BarCodeString.Split('-');
                if (CodeList.Length > 5)
                {
                    MaterialForBlock(CodeList[3]);
                    HeightForBlock(CodeList[4]);

                    string Path = GlobalV.S[ParameterAddresses.HK.Set.STLimpPath].GetVal() + @"\" + BarCodeString + @".stl";
                    if (!File.Exists(Path))
                    {
                        string Retval0 = "";
                        MessageWindowLogic.OpenDialog(Language.GEx(738, Path).ToString(), 1, ref Retval0, true);
                        return;
                    }

                    string Path2 = GlobalV.S[ParameterAddresses.HK.Set.Directory_STL_Log].GetVal() + @"\" + BarCodeString + " - " + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".stl";
                    try
                    {
                        File.Copy(Path, Path2, true);
                    }
                    catch (Exception e)
                    {
                        ExceptionHandler.TraceException(e);
                    }

                    return;
                }

                //Barcode nicht von einem Scanner eingegeben:
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }

            string Retval = "";
            MessageWindowLogic.OpenDialog(Tx.T("Dialog.UnknownCode"), 1, ref Retval, true);
        }

        /// <summary>
        /// Stops at the first missing file and shows one dialog for it; an empty array returns
        /// true.
        /// </summary>
        public static bool CodeListValidate(string[] codes)
        {
            for (int i = 0; i < codes.Length; i++)
            {
                string Path = GlobalV.S[ParameterAddresses.HK.Set.STLimpPath].GetVal() + @"\" + codes[i] + @".stl";
                if (!File.Exists(Path))
                {
                    string Retval0 = "";
                    MessageWindowLogic.OpenDialog(Language.GEx(738, Path), 1, ref Retval0, true);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// codes must be non-empty, and its first entry needs at least five fields, or indexing
        /// throws.
        /// </summary>
        public static void CodeListInput(string[] codes)
        {
            //set Material acc. to first block
            string[] CodeList = codes[0].Split('-');
            MaterialForBlock(CodeList[3]);

            //set Height acc. to highest block
            int Height = HeightForBlock(CodeList[4]);
            // Starts at 1 because the first code's height is already in Height.
            for (int i = 1; i < codes.Length; i++)
            {
                int h = HeightForCode(codes[i]);
                if (h > Height)
                {
                    Height = h;
                }
            }
            
            //write to log directory
            string postfix = DateTime.Now.ToString(" - yyyy-MM-dd_HH-mm-ss.\\s\\t\\l");
            // The escaped characters in the postfix format are literals, so every copy ends in " -
            // ", one shared timestamp, and ".stl". path keeps the last source tried so the dialog
            // names the failing file, and copies after a failure are skipped.
            string path = "";
            try
            {
                for (int i = 0; i < codes.Length; i++)
                {
                    path = GlobalV.S[ParameterAddresses.HK.Set.STLimpPath].GetVal() + @"\" + codes[i] + @".stl";
                    string log = GlobalV.S[ParameterAddresses.HK.Set.Directory_STL_Log].GetVal() + @"\" + codes[i] + postfix;
                    File.Copy(path, log, true);
                }
            }
            catch(Exception e)
            {
                string Retval0 = "";
                MessageWindowLogic.OpenDialog(Language.GEx(737, path, e.Message), 1, ref Retval0, true);
            }
        }

        /// <summary>
        /// Uses the same six-field threshold as BarCodeImput; for example "a-b-c-d-e-f" has upper
        /// bound 5 and passes.
        /// </summary>
        public static bool CodeIsValid(string code)
        {
            string[] CodeList = code.Split('-');
            return CodeList.GetUpperBound(0) >= 5;
        }
        private static long MaterialForBlock(string block)
        {
            // Leading spaces are ignored, so " E..." also counts; series setting 13 selects the
            // other pair of material numbers.
            bool isEmax = block.TrimStart().StartsWith("E");

            if (Convert.ToInt32(GlobalV.S[ParameterAddresses.HK.Set.Series].GetVal()) == 13) //M5
            {
                if (isEmax)
                {
                    return 263;
                }

                return 265;
            }
            else
            {
                if (isEmax)
                {
                    return 178;
                }

                return 177;
            }
        }

        public static long MaterialForCode(string code)
        {
            string[] CodeList = code.Split('-');
            return MaterialForBlock(CodeList[3]);
        }

        /// <summary>
        /// Parses the first two characters after leading spaces and rounds up to 16, 22, 25 or 30:
        /// 14 gives 16, 18 gives 22, 24 gives 25, and anything above 25 gives 30. Fewer than two
        /// characters or non-digits throw.
        /// </summary>
        private static int HeightForBlock(string block)
        {
            int height = Convert.ToInt32(block.TrimStart().Substring(0, 2));
            if (height <= 22)
            {
                return height <= 16 ? 16 : 22;
            }
            else
            {
                return height <= 25 ? 25 : 30;
            }
        }

        public static int HeightForCode(string code)
        {
            string[] CodeList = code.Split('-');
            return HeightForBlock(CodeList[4]);
        }

    }

}
