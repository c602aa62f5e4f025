/*
 * Reads and writes license values on a dongle through the SGlock wrapper and answers questions
 * about the current dongle. ReadSG puts the product id and serial number in slots 1 and 2 and
 * reads eight data words into slots 3 to 10, minus an offset GetAddVal derives from the serial.
 * WriteSG adds that offset back at the same addresses, so values round-trip. After reading, ReadSG
 * records the serial in OEM and sets the master state. It then applies serial-specific corrections
 * through ChangeCheck and logs slots 1 to 5 to DongleSet.txt.
 */
using System;
using System.IO;
using System.Windows;
using DentalCAM.Utils;
using static DentalCAM.ViewModels.Module.Mill;
namespace DentalCAM.ViewModels.Module {
    public static class MySGlock {
        private static Byte MW_included;
        private static Byte IsMasterDongle;
        private static Byte HasMyCAM;

        /// <summary>
        /// For four listed serials, sets slot 3 or 5 and writes the array back. SkipRead 1 matters,
        /// because reading through ReadSG would call this method again.
        /// </summary>
        private static void ChangeCheck(ref Int32[] P) {
            Byte ChangeD = 0;
            if (P[2] == 1515199) { ChangeD = 1; }
            if (ChangeD == 1) { P[3] = 1; WriteSG(ref P, 1); }
            ChangeD = 0;
            if (P[2] == 1702771) { ChangeD = 1; }
            if (ChangeD == 1) { P[5] = 1; WriteSG(ref P, 1); }//E2E
            ChangeD = 0;
            if (P[2] == 1687567) { ChangeD = 1; } //reduced RF
            if (ChangeD == 1) { P[3] = 34; WriteSG(ref P, 1); }
            ChangeD = 0;
            if (P[2] == 1689829) { ChangeD = 1; }
            if (ChangeD == 1) { P[3] = 36; WriteSG(ref P, 1); }
        }
        /// <summary>
        /// Relies on ReadSG having stored the serial in OEM; returns 1 for OEM id 29 or one of four
        /// listed serials.
        /// </summary>
        public static Byte MWbetaDongle() {
            Byte BetaD = 0;
            if (OEM.Instance.OEMID() == 29) { BetaD = 1; }
            if (OEM.Instance.GetDongleSNr() == 1501429) { BetaD = 1; }
            if (OEM.Instance.GetDongleSNr() == 1548154) { BetaD = 1; }
            if (OEM.Instance.GetDongleSNr() == 1439181) { BetaD = 1; }
            if (OEM.Instance.GetDongleSNr() == 1515370) { BetaD = 1; }
            return BetaD;
        }
        /// <summary>
        /// SkipRead 0 replaces Parameters with a new 11-slot array and returns early at the first
        /// failing lookup call. Any other value uses the caller's array, which needs at least six
        /// slots.
        /// </summary>
        public static Byte ReadSG(ref Int32[] Parameters, Byte SkipRead = 0) {
            Byte success = 0;

            Int32[] Code = new Int32[12];     //DLL password
            Int32[] CodeC = new Int32[4];     //fix constants

            if (SkipRead == 0) {
                // dongle authentication code: placeholder values
                Code[0] = 0;
                Code[1] = 0;
                Code[2] = 0;
                Code[3] = 0;
                Code[4] = 0;
                Code[5] = 0;
                Code[6] = 0;
                Code[7] = 0;
                Code[8] = 0;
                Code[9] = 0;
                Code[10] = 0;
                Code[11] = 0;

                CodeC[0] = 0;
                CodeC[1] = 0;
                CodeC[2] = 0;
                CodeC[3] = 0;

                success = 0;
                Parameters = new Int32[11]; // Gesamtzahl der Variabeln = MWMaster( Size ) +3
                // --------------- Dongle Auslesen, Parameterübergabe aus Dongle in Variablen -----------------------
                if (SGlock.SglAuthent(ref Code) != 0) { return success; }
                if (SGlock.SglReadProductId(ref Parameters[1]) != 0) { return success; }
                if (SGlock.SglSearchLock(Parameters[1]) != 0) { return success; }
                if (SGlock.SglReadSerialNumber(Parameters[1], ref Parameters[2]) != 0) { return success; }

                OEM.Instance.SetDongleSNr(Parameters[2]);
                // Called only for its side effect on the language setting.
                IsLanguageDongle();
                // Other product ids leave the previous master value in place.
                if (Parameters[1] == 3000) {
                    IsMasterDongle = 1;
                } else if (Parameters[1] == 4000) {
                    IsMasterDongle = 2;
                }
                Int16 i;
                Int32 tmpVal = GetAddVal(Parameters[2]);

                // Reads two units at address 0, then at every fourth address from 3 to 27; WriteSG
                // uses the same addresses.
                SGlock.SglReadData(Parameters[1], 0, 2, ref Parameters[3]) ;
                SGlock.SglReadData(Parameters[1], 3, 2, ref Parameters[4]);
                SGlock.SglReadData(Parameters[1], 7, 2, ref Parameters[5]); 
                SGlock.SglReadData(Parameters[1], 11, 2, ref Parameters[6]);
                SGlock.SglReadData(Parameters[1], 15, 2, ref Parameters[7]);
                SGlock.SglReadData(Parameters[1], 19, 2, ref Parameters[8]); 
                SGlock.SglReadData(Parameters[1], 23, 2, ref Parameters[9]);
                SGlock.SglReadData(Parameters[1], 27, 2, ref Parameters[10]);
               
                for (i = 3; i <= 10; i++) { Parameters[i] = Parameters[i] - tmpVal; }
            }

            // Read before ChangeCheck, so a correction to slot 5 is not reflected here.
            HasMyCAM = (Byte)Parameters[5];
            ChangeCheck(ref Parameters);
            using (StreamWriter sw = IOStreamHelper.CreateWriter(System.IO.Path.Combine(ApplicationInfo.UserDataPath,"DongleSet.txt"), System.IO.FileShare.None)) {
                sw.WriteLine(System.DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                sw.WriteLine("PID: " + Parameters[1].ToString());
                sw.WriteLine("SNR: " + Parameters[2].ToString());
                sw.WriteLine("OID: " + Parameters[3].ToString());
                sw.WriteLine("MBR: " + Parameters[4].ToString());
                sw.WriteLine("DCM: " + Parameters[5].ToString());
            }
            return success;
        }

        /// <summary>
        /// With SkipRead 1, the serial and old product id come from a copy of P. Returns 1 once all
        /// writes are issued, whatever SGlock reports.
        /// </summary>
        public static Byte WriteSG(ref Int32[] P, Byte SkipRead = 0) {
            Int32[] tmp = null;
            if (SkipRead == 0) {
                Byte bErrVal = 0;
                if (ReadSG(ref tmp, bErrVal) == 0) { MessageBox.Show("Fehler beim Zugriff auf Dongle"); return 0; }
            } else {
                tmp = new Int32[P.GetLength(0)];
                for (short i = 0; i < P.GetLength(0); i++) {
                    tmp[i] = P[i];
                }
            }
            Int32 tmpVal = GetAddVal(tmp[2]);

            // Renames the dongle from the id read to P[1]; all later writes use the new id.
            SGlock.SglWriteProductId(tmp[1], P[1]);

            Int32 Val = P[3] + tmpVal;
            SGlock.SglWriteData(P[1], 0, 2, ref Val); 

            Val = P[4] + tmpVal;
            SGlock.SglWriteData(P[1], 3, 2, ref Val);

            Val = P[5] + tmpVal;
            SGlock.SglWriteData(P[1], 7, 2, ref Val);

            Val = P[6] + tmpVal;
            SGlock.SglWriteData(P[1], 11, 2, ref Val);

            Val = P[7] + tmpVal;
            SGlock.SglWriteData(P[1], 15, 2, ref Val);

            Val = P[8] + tmpVal;
            SGlock.SglWriteData(P[1], 19, 2, ref Val);

            Val = P[9] + tmpVal;
            SGlock.SglWriteData(P[1], 23, 2, ref Val);

            Val = P[10] + tmpVal;
            SGlock.SglWriteData(P[1], 27, 2, ref Val);

            return 1;
        }

        /// <summary>
        /// Takes the square root of the serial and drops either decimal separator. Short results
        /// are padded with 413, then the first and last three digits are joined. For example,
        /// 1000000 gives "1000" and thus 100000, and 4 gives "2", padded to "2413", and thus
        /// 241413.
        /// </summary>
        public static Int32 GetAddVal(Int32 SNr) {
            string tmps = Math.Pow(SNr, 0.5).ToString();
            tmps = tmps.Replace(",", "");
            tmps = tmps.Replace(".", "");
            if (tmps.Length < 3) { tmps = tmps + "413"; }
            return Convert.ToInt32(tmps.Substring(0,3) + tmps.Substring(tmps.Length-3, 3));
        }
        /// <summary>
        /// 0 until ReadSG reads product id 3000 (1) or 4000 (2).
        /// </summary>
        public static Byte MasterDongle() {
            return IsMasterDongle;
        }

        /// <summary>
        /// For five listed serials, calls Language.LanguageDongle each time this runs.
        /// </summary>
        public static Byte IsLanguageDongle() {
            byte isLanguageDongle = 0;
            if (OEM.Instance.GetDongleSNr() == 1399069 || OEM.Instance.GetDongleSNr() == 1570654 || OEM.Instance.GetDongleSNr() == 1547593 
                || OEM.Instance.GetDongleSNr() == 1514779 || OEM.Instance.GetDongleSNr() == 1514894) {
                isLanguageDongle = 1;
                Language.LanguageDongle();
            }

            return isLanguageDongle;
        }

        /// <summary>
        /// Equal values match, as do the pairs 4 and 6 and 2 and 5 either way round. Dongle 9
        /// matches software 8, but not the reverse.
        /// </summary>
        private static byte BRFitToDongle(int BRDongle, short BRsw) {
            Byte bMatch = 0;
            if (BRDongle == BRsw) { bMatch = 1; return bMatch; }
            if ((BRDongle == 4) && (BRsw == 6)) { bMatch = 1; }
            if ((BRDongle == 6) && (BRsw == 4)) { bMatch = 1; }
            if ((BRDongle == 9) && (BRsw == 8)) { bMatch = 1; }
            if ((BRDongle == 5) && (BRsw == 2)) { bMatch = 1; }
            if ((BRDongle == 2) && (BRsw == 5)) { bMatch = 1; }
            return bMatch;
        }
    }
}
