/*
 * Holds one OEM licence record in static state and converts it to and from a digit-only licence
 * string. GenNewOEMStr packs OEM ID, CNC serial number, a DentalCAM code and a series byte into
 * digit fields of widths 2, 5, 2 and 2, as ZerlegeOEMS reads them back. It then hides each digit
 * in a random three-digit group and appends a three-digit CQS checksum. LoadOEM takes a string, or
 * the first line of KPF.txt, and checks it with OEMStrVerifiziere. It decodes it with
 * DeCodiereOEMStr and ZerlegeOEMS into lOEM, then rewrites KPF.txt through FileOutput. The getters
 * return whatever lOEM holds, which is zeros until LoadOEM or SetOEMDemoDC6 has filled it.
 */
using DentalCAM.Utils;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Format = DentalCAM.ViewModels.Module.Format;

namespace DentalCAMSetup.Utils.Modules
{
    public static class modOEM
    {
        private const string PwdKPR = "<PASSWORD>";

        /// <summary>
        /// Dongle serial number, touched only by SetDongleSNr and GetDongleSNr; it stays 0 until
        /// set.
        /// </summary>
        private static int DongleSNr;

        /// <summary>
        /// Decoded licence fields. OEMID, CNCNr and MBR are taken straight from fields 1, 2 and 4
        /// of the string, while DentalCAM is reduced to 1 or 0 from the code in field 3.
        /// </summary>
        private struct OEMdata
        {
            public short OEMID;
            public int CNCNr;
            public byte MBR;
            public byte DentalCAM;
        }

        private static OEMdata lOEM;

        /// <summary>
        /// Fills the record without a licence string and leaves CNCNr at its previous value. The
        /// casts truncate, so b = 300 stores MBR 44.
        /// </summary>
        public static void SetOEMDemoDC6(ref int O, ref int b, ref int DentalCAM)
        {
            lOEM.OEMID = (short)O;
            lOEM.MBR = (byte)b;
            lOEM.DentalCAM = (byte)DentalCAM;
        }

        public static byte DentalCAMlicence()
        {
            return lOEM.DentalCAM;
        }

        /// <summary>
        /// Returns the series byte widened to short, 0 if nothing was loaded.
        /// </summary>
        public static short OEMBr()
        {
            return lOEM.MBR;
        }

        public static void LoadOEM(string OEMStr = "")
        {
            int[] P = null;

            // With no argument, only the first line of KPF.txt is used. A missing or empty file
            // leaves OEMStr empty, and the record is then left untouched.
            if (string.IsNullOrEmpty(OEMStr))
            {
                string kpfPath = ApplicationInfo.GetDentalCAMPath() + "\\KPF.txt";
                if (File.Exists(kpfPath))
                {
                    using (var sr = new StreamReader(
                        File.Open(kpfPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                    {
                        while (!sr.EndOfStream)
                        {
                            OEMStr = sr.ReadLine().Trim();
                            break;
                        }
                    }
                }
            }

            // Reset first, so that an absent or rejected string leaves the flag at 0.
            mOEMCheckOK = 0;
            if (!string.IsNullOrEmpty(OEMStr))
            {
                byte DC8code = 0;
                byte DentalCAM = 0;
                // DC8code is 0 here, so only length and checksum are checked, not the CNC number,
                // series or DentalCAM code.
                mOEMCheckOK = OEMStrVerifiziere(ref OEMStr, ref DC8code, ref DentalCAM);
                if (mOEMCheckOK == 1)
                {
                    ZerlegeOEMS(DeCodiereOEMStr(OEMStr), ref P);
                    lOEM.OEMID = (short)P[1];
                    lOEM.CNCNr = P[2];
                    // Codes 43 and 53 both enable DentalCAM; any other code, such as 34 from
                    // GenNewOEMStr, clears it.
                    if (P[3] == 43)
                        lOEM.DentalCAM = 1;
                    else if (P[3] == 53)
                        lOEM.DentalCAM = 1;
                    else
                        lOEM.DentalCAM = 0;
                    lOEM.MBR = (byte)P[4];
                    // Rewrites KPF.txt even when the string came from it, so the file's first line
                    // is again the accepted string, followed by a readable summary.
                    FileOutput(OEMStr);
                    return;
                }
                OEMStr = "";
            }
        }

        /// <summary>
        /// Repeats the digit sum until at most three digits remain, then left-pads with zeros. For
        /// "987654" the sum is 39, which is returned as "039"; an empty string gives "000".
        /// </summary>
        private static string CQS(string S)
        {
            short i;
            int sum;
            string result;
            do
            {
                sum = 0;
                // Every character must be a digit, or Convert.ToInt16 throws.
                for (i = 1; i <= S.Length; i++)
                    sum += Convert.ToInt16(S.Substring(i - 1, 1));
                result = sum.ToString();
                S = result;
            } while (result.Length > 3);

            string outStr = result;
            if (outStr.Length < 3)
                outStr = new string('0', 3 - outStr.Length) + Convert.ToInt32(outStr);

            return outStr;
        }

        /// <summary>
        /// Element 0 of P is not used; fields sit at indexes 1 to 4 to match ZerlegeOEMS. The
        /// DentalCAM code becomes 43, or 53 with DC8code 1, or 34 when DentalCAM is not 1.
        /// </summary>
        public static string GenNewOEMStr(int CNCSnr, short OEMID, short MBR, byte DentalCAM, byte DC8code = 0)
        {
            int[] P = new int[5];
            P[1] = OEMID;
            P[2] = CNCSnr;
            if (DentalCAM == 1)
            {
                P[3] = 43;
                if (DC8code == 1)
                    P[3] = 53;
            }
            else
            {
                P[3] = 34;
            }
            P[4] = MBR;
            // Each call yields a different string for the same fields, because CodiereOEMStr adds
            // random digits.
            return CodiereOEMStr(GenOEMPS(ref P));
        }

        public static void OEMstringExternEinchecken(ref string OEMsEx)
        {
        }

        /// <summary>
        /// Overwrites FN (default KPF.txt) through FileMode.Create. OEMStr must decode to at least
        /// 11 digits, or ZerlegeOEMS throws before the file is opened.
        /// </summary>
        public static void FileOutput(string OEMStr, string FN = "")
        {
            int[] P = null;
            if (string.IsNullOrEmpty(FN))
                FN = ApplicationInfo.GetDentalCAMPath() + "\\KPF.txt";

            ZerlegeOEMS(DeCodiereOEMStr(OEMStr), ref P);
            using (var sw = new StreamWriter(
                File.Open(FN, FileMode.Create, FileAccess.Write, FileShare.Write)))
            {
                sw.WriteLine(OEMStr);
                sw.WriteLine("---");
                sw.WriteLine("O=" + P[1].ToString());
                sw.WriteLine("C=" + P[2].ToString());
                sw.WriteLine("M=" + P[4].ToString());
                // Code 43 is written as D7=1, 53 as D8=1, and anything else as D=0.
                if (P[3] == 43)
                    sw.WriteLine("D7=" + 1.ToString());
                else if (P[3] == 53)
                    sw.WriteLine("D8=" + 1.ToString());
                else
                    sw.WriteLine("D=" + 0.ToString());
            }
        }

        /// <summary>
        /// Field widths here must match the fixed offsets in ZerlegeOEMS, or decoding reads the
        /// wrong digits.
        /// </summary>
        private static string GenOEMPS(ref int[] P)
        {
            return ""
                + Format.fctAddZeros(P[1].ToString(), 2)
                + Format.fctAddZeros(P[2].ToString(), 5)
                + Format.fctAddZeros(P[3].ToString(), 2)
                + Format.fctAddZeros(P[4].ToString(), 2);
        }

        /// <summary>
        /// Reads only the first 11 characters at offsets 0, 2, 7 and 9; extra characters are
        /// ignored, and a shorter string throws.
        /// </summary>
        private static void ZerlegeOEMS(string OEMStr, ref int[] P)
        {
            P = new int[5];
            P[1] = Convert.ToInt32(OEMStr.Substring(0, 2));
            P[2] = Convert.ToInt32(OEMStr.Substring(2, 5));
            P[3] = Convert.ToInt32(OEMStr.Substring(7, 2));
            P[4] = Convert.ToInt32(OEMStr.Substring(9, 2));
        }

        /// <summary>
        /// Each plain digit P becomes three digits: a random Z, a noise digit, and P+Z. Digit 4
        /// with Z=3 and noise 7 becomes "377".
        /// </summary>
        private static string CodiereOEMStr(string OEMStr)
        {
            string outStr = "";
            var rnd = new Random();

            for (short i = 1; i <= OEMStr.Length; i++)
            {
                int P = Convert.ToInt32(OEMStr.Substring(i - 1, 1));
                // Z is at most 9-P, so P+Z always stays a single digit.
                short Z = (short)Math.Round(rnd.NextDouble() * (9 - P), 0);
                outStr += Z.ToString();
                outStr += Math.Round(rnd.NextDouble() * 9d, 0).ToString();
                outStr += (P + Z).ToString();
            }

            // The checksum covers every encoded group, including the noise digits.
            outStr += CQS(outStr);
            return outStr;
        }

        /// <summary>
        /// For each group, subtracts the first digit from the third; the noise digit is skipped.
        /// The trailing checksum group is decoded too, but ZerlegeOEMS ignores it.
        /// </summary>
        private static string DeCodiereOEMStr(string OEMStr)
        {
            string outStr = "";
            for (short i = 3; i <= OEMStr.Length; i += 3)
            {
                int P = Convert.ToInt32(OEMStr.Substring(i - 1, 1));
                short Z = (short)(Math.Round(Convert.ToDouble(OEMStr.Substring(i - 3, 1))) * -1);
                outStr += (P + Z).ToString();
            }
            return outStr;
        }

        private static byte mOEMCheckOK = 0;

        /// <summary>
        /// Returns 1 or 0 and changes none of its ref arguments. The length comparison works
        /// because random digits never change the length of a generated string.
        /// </summary>
        public static byte OEMStrVerifiziere(ref string OEMStr, ref byte CheckEnginepart, ref byte DentalCAM)
        {
            int[] P = null;
            byte Result = 1;

            if (GenNewOEMStr(1, 1, 1, 1, 1).Length != OEMStr.Length)
            {
                Result = 0;
                return Result;
            }
            // Recomputes the checksum over everything but the last three characters and compares
            // it with them.
            if (CQS(OEMStr.Substring(0, OEMStr.Length - 3)) != OEMStr.Substring(OEMStr.Length - 3, 3))
            {
                Result = 0;
                return Result;
            }

            ZerlegeOEMS(DeCodiereOEMStr(OEMStr), ref P);

            // Only with CheckEnginepart 1 must the CNC number match modMain.CNC. The series must
            // match too, or be 55.
            if (CheckEnginepart == 1)
            {
                if (P[2] != modMain.CNC.CNCNr)
                    Result = 0;

                if (P[4] != modMain.CNC.Baureihe && P[4] != 55)
                    Result = 0;

                // When DentalCAM is requested, code 53 passes; code 43 fails here even though
                // LoadOEM treats 43 as a DentalCAM licence.
                if (DentalCAM == 1 && P[3] != 53)
                    Result = 0;
            }

            return Result;
        }

        public static void SetDongleSNr(ref int SNr)
        {
            DongleSNr = SNr;
        }

        public static int GetDongleSNr()
        {
            return DongleSNr;
        }
    }
}
