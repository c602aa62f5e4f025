/*
 * Wraps the dongle library SglW32.dll and adds a handshake and data signing built on a managed TEA
 * block cipher. SglAuthent exchanges random numbers with the library and checks the library's
 * answer with TEA, under a key taken from the caller's code array. The three signing methods chain
 * 64-bit blocks of Data from fixed start values by XOR and encipherment. They use the app key in
 * SglTeaEncipher, the dongle through SglCryptLock, or a mix chosen by an interval. The final
 * two-word value is then either written out or compared with a given signature. TEA arithmetic
 * goes through SglUAdd, SglUSub, SglShL and SglShR, which emulate wrapping unsigned 32-bit
 * operations on signed ints.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;

namespace DentalCAMSetup.Utils.Modules
{
    internal static class modSGlock
    {
        // Error codes
        public const int SGL_SUCCESS = 0;
        public const int SGL_DGL_NOT_FOUND = 1;
        public const int SGL_LPT_BUSY = 2;
        public const int SGL_LPT_OPEN_ERROR = 3;
        public const int SGL_NO_LPT_PORT_FOUND = 4;
        public const int SGL_AUTHENTICATION_REQUIRED = 5;
        public const int SGL_AUTHENTICATION_FAILED = 6;
        public const int SGL_FUNCTION_NOT_SUPPORTED = 7;
        public const int SGL_PARAMETER_INVALID = 8;
        public const int SGL_SIGNATURE_INVALID = 9;
        public const int SGL_USB_BUSY = 10;

        // Sign mode
        public const int SGL_SIGNATURE_GENERATE = 0;
        public const int SGL_SIGNATURE_VERIFY = 1;

        // Sign data initialization vectors
        public const int SGL_SIGN_DATA_INITVECTOR_1 = -990363058;
        public const int SGL_SIGN_DATA_INITVECTOR_2 = -1415993844;
        public const int SGL_SIGN_DATA_FILLUPDATA = -156861935;

        // Config read categories
        public const int SGL_READ_CONFIG_LOCK_INFO = 0;
        public const int SGL_CONFIG_LOCK_SERIES_2 = 1;
        public const int SGL_CONFIG_LOCK_SERIES_3 = 2;
        public const int SGL_CONFIG_LOCK_SERIES_4 = 3;
        public const int SGL_CONFIG_INTERFACE_USB = 0;
        public const int SGL_CONFIG_INTERFACE_LPT = 1;

        // --- SGLSDK32DLL imports ---

        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglSearchLock", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int SglSearchLock(int ProductId);

        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglReadSerialNumber", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int SglReadSerialNumber(int ProductId, ref int SerialNumber);

        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglReadProductId", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int SglReadProductId(ref int ProductId);

        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglWriteProductId", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int SglWriteProductId(int OldProductId, int NewProductId);

        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglReadConfig", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int SglReadConfig(int ProductId, int Category, ref int Data);

        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglReadData", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int SglReadData(int ProductId, int Address, int Count, ref int Data);

        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglWriteData", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int SglWriteData(int ProductId, int Address, int Count, ref int Data);

        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglReadCounter", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int SglReadCounter(int ProductId, int CntNum, ref int Data);

        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglWriteCounter", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int SglWriteCounter(int ProductId, int CntNum, int Data);

        /// <summary>
        /// The signing methods call this with BlockCnt 1 and a reference to the first of two ints.
        /// They rely on the library replacing that 64-bit block in place with its encipherment
        /// under KeyNum.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglCryptLock", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int SglCryptLock(int ProductId, int KeyNum, int CryptMode,
                                              int BlockCnt, ref int Data);

        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglWriteKey", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int SglWriteKey(int ProductId, int KeyNum, ref int Key);

        /// <summary>
        /// Private, so only SglAuthent calls it, always before SglAuthentB and only if that first
        /// step succeeds.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglAuthentA", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int SglAuthentA(ref int AuthentCode, ref int AppRandNum, ref int LibRandNum);

        [System.Runtime.InteropServices.DllImport("SglW32.dll",
            EntryPoint = "SglAuthentB", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern int SglAuthentB(ref int LibRandNum);

        // Authentication via TEA two-step handshake
        public static int SglAuthent(ref int[] AuthentCode)
        {
            // AuthentCode must hold at least 12 entries: the first 8 go to the library, and
            // entries 8 to 11 form the TEA key.
            var VLock = new int[2];
            var AppRandNum = new int[2];
            var LibRandNum = new int[2];
            var LocalCode = new int[8];
            var TeaKey = new int[4];
            int SglStatus;

            // Copies the first 8 entries into LocalCode and meanwhile fills the caller's entries
            // with random values; the copy-back after SglAuthentA restores them.
            for (int i = 0; i <= 7; i++)
            {
                LocalCode[i] = AuthentCode[i];
                AuthentCode[i] = (int)((long)Math.Round(Microsoft.VisualBasic.VBMath.Rnd() * 65535f)
                                      | (long)Math.Round(Microsoft.VisualBasic.VBMath.Rnd()));
            }

            // Reseeds the VB generator before the two random numbers for this handshake are drawn.
            Microsoft.VisualBasic.VBMath.Randomize();
            AppRandNum[0] = (int)((long)Math.Round(Microsoft.VisualBasic.VBMath.Rnd() * 65535f)
                                 | (long)Math.Round(Microsoft.VisualBasic.VBMath.Rnd()));
            AppRandNum[1] = (int)((long)Math.Round(Microsoft.VisualBasic.VBMath.Rnd() * 65535f)
                                 | (long)Math.Round(Microsoft.VisualBasic.VBMath.Rnd()));
            // VLock starts as a copy of the random pair and is passed by reference, so after the
            // call it holds the value the library left there.
            VLock[0] = AppRandNum[0];
            VLock[1] = AppRandNum[1];

            SglStatus = SglAuthentA(ref LocalCode[0], ref VLock[0], ref LibRandNum[0]);

            for (int i = 0; i <= 7; i++)
                AuthentCode[i] = LocalCode[i];

            // Any library status other than success is reported as SGL_AUTHENTICATION_FAILED, so
            // the specific code is lost.
            if (SglStatus != SGL_SUCCESS) return SGL_AUTHENTICATION_FAILED;

            for (int i = 0; i <= 3; i++)
                TeaKey[i] = AuthentCode[i + 8];

            // Enciphers the original random pair in place; it must equal the value the library
            // left in VLock, or the handshake fails.
            SglTeaEncipher(ref AppRandNum, ref AppRandNum, ref TeaKey);
            if (!((AppRandNum[0] == VLock[0]) & (AppRandNum[1] == VLock[1])))
                return SGL_AUTHENTICATION_FAILED;

            // The second step hands the library its own random number, enciphered under the same
            // key.
            SglTeaEncipher(ref LibRandNum, ref LibRandNum, ref TeaKey);
            SglStatus = SglAuthentB(ref LibRandNum[0]);
            return SglStatus != SGL_SUCCESS ? SGL_AUTHENTICATION_FAILED : SGL_SUCCESS;
        }

        // Sign data
        public static int SglSignData(int ProductId, ref int[] AppSignKey, int LockSignKeyNum,
                                      int Mode, int LockSignInterval, int DataLen,
                                      ref int[] Data, ref int[] Signature)
        {
            // Forwards unchanged to SglSignDataComb, so the same rules apply, including the
            // rejection of LockSignInterval 0.
            return SglSignDataComb(ProductId, ref AppSignKey, LockSignKeyNum, Mode,
                                   LockSignInterval, DataLen, ref Data, ref Signature);
        }

        /// <summary>
        /// Signs with the app key only, so no dongle is needed. SignKey must hold 4 words, and
        /// DataLen must not exceed Data.Length, or indexing throws.
        /// </summary>
        public static int SglSignDataApp(ref int[] SignKey, int Mode, int DataLen,
                                         ref int[] Data, ref int[] Signature)
        {
            var SignatureBuffer = new int[2];
            if (DataLen == 0) return SGL_PARAMETER_INVALID;

            SignatureBuffer[0] = SGL_SIGN_DATA_INITVECTOR_1;
            SignatureBuffer[1] = SGL_SIGN_DATA_INITVECTOR_2;

            // Words are taken in pairs while i < DataLen-1. For DataLen 5, pairs start at 0 and 2,
            // and word 4 is left for the odd step.
            int MaxIdx = DataLen - 1;
            int i = 0;
            while (i < MaxIdx)
            {
                SignatureBuffer[0] = Data[i] ^ SignatureBuffer[0];
                SignatureBuffer[1] = Data[i + 1] ^ SignatureBuffer[1];
                SglTeaEncipher(ref SignatureBuffer, ref SignatureBuffer, ref SignKey);
                i += 2;
            }

            // An odd last word is paired with the fill constant so that it still forms a full
            // 64-bit block.
            if (DataLen % 2 == 1)
            {
                SignatureBuffer[0] = Data[i] ^ SignatureBuffer[0];
                SignatureBuffer[1] = SGL_SIGN_DATA_FILLUPDATA ^ SignatureBuffer[1];
                SglTeaEncipher(ref SignatureBuffer, ref SignatureBuffer, ref SignKey);
            }

            // Generate writes both words into Signature. Verify compares them and leaves Signature
            // untouched. Any other Mode is rejected after the full chain has already been
            // computed.
            switch (Mode)
            {
                case SGL_SIGNATURE_GENERATE:
                    Signature[0] = SignatureBuffer[0];
                    Signature[1] = SignatureBuffer[1];
                    return SGL_SUCCESS;
                case SGL_SIGNATURE_VERIFY:
                    if ((Signature[0] == SignatureBuffer[0]) & (Signature[1] == SignatureBuffer[1]))
                        return SGL_SUCCESS;
                    return SGL_SIGNATURE_INVALID;
                default:
                    return SGL_PARAMETER_INVALID;
            }
        }

        /// <summary>
        /// Same chaining as SglSignDataApp, but each block is enciphered by the dongle under key
        /// SignKeyNum.
        /// </summary>
        public static int SglSignDataLock(int ProductId, int SignKeyNum, int Mode, int DataLen,
                                          ref int[] Data, ref int[] Signature)
        {
            var SignatureBuffer = new int[2];
            if (DataLen == 0) return SGL_PARAMETER_INVALID;

            SignatureBuffer[0] = SGL_SIGN_DATA_INITVECTOR_1;
            SignatureBuffer[1] = SGL_SIGN_DATA_INITVECTOR_2;

            int MaxIdx = DataLen - 1;
            int i = 0;
            int SglStatus;

            while (i < MaxIdx)
            {
                SignatureBuffer[0] = Data[i] ^ SignatureBuffer[0];
                SignatureBuffer[1] = Data[i + 1] ^ SignatureBuffer[1];
                // A lock error is returned as is, and Signature is not written.
                SglStatus = SglCryptLock(ProductId, SignKeyNum, SGL_SIGNATURE_GENERATE, 1, ref SignatureBuffer[0]);
                if (SglStatus != SGL_SUCCESS) return SglStatus;
                i += 2;
            }

            if (DataLen % 2 == 1)
            {
                SignatureBuffer[0] = Data[i] ^ SignatureBuffer[0];
                SignatureBuffer[1] = SGL_SIGN_DATA_FILLUPDATA ^ SignatureBuffer[1];
                SglStatus = SglCryptLock(ProductId, SignKeyNum, SGL_SIGNATURE_GENERATE, 1, ref SignatureBuffer[0]);
                if (SglStatus != SGL_SUCCESS) return SglStatus;
            }

            switch (Mode)
            {
                case SGL_SIGNATURE_GENERATE:
                    Signature[0] = SignatureBuffer[0];
                    Signature[1] = SignatureBuffer[1];
                    return SGL_SUCCESS;
                case SGL_SIGNATURE_VERIFY:
                    if ((Signature[0] == SignatureBuffer[0]) & (Signature[1] == SignatureBuffer[1]))
                        return SGL_SUCCESS;
                    return SGL_SIGNATURE_INVALID;
                default:
                    return SGL_PARAMETER_INVALID;
            }
        }

        /// <summary>
        /// Mixes dongle and app-key encipherment in one chain. The dongle handles blocks whose
        /// start index i is a multiple of 2^LockSignInterval, and SglTeaEncipher with AppSignKey
        /// handles the rest.
        /// </summary>
        public static int SglSignDataComb(int ProductId, ref int[] AppSignKey,
                                          int LockSignKeyNum, int Mode,
                                          int LockSignInterval, int DataLen,
                                          ref int[] Data, ref int[] Signature)
        {
            var SignatureBuffer = new int[2];
            if (DataLen == 0) return SGL_PARAMETER_INVALID;
            if (LockSignInterval == 0) return SGL_PARAMETER_INVALID;

            int MaxIdx = DataLen - 1;
            // LockSignInterval 2 gives LockInterval 4: blocks at i = 0, 4, 8 go to the dongle and
            // i = 2, 6 use TEA. An interval of 1 gives 2, so every block goes to the dongle.
            int LockInterval = (int)Math.Round(Math.Pow(2, LockSignInterval));

            SignatureBuffer[0] = SGL_SIGN_DATA_INITVECTOR_1;
            SignatureBuffer[1] = SGL_SIGN_DATA_INITVECTOR_2;

            int i = 0;
            int SglStatus;

            while (i < MaxIdx)
            {
                SignatureBuffer[0] = Data[i] ^ SignatureBuffer[0];
                SignatureBuffer[1] = Data[i + 1] ^ SignatureBuffer[1];

                if (i % LockInterval == 0)
                {
                    SglStatus = SglCryptLock(ProductId, LockSignKeyNum, SGL_SIGNATURE_GENERATE,
                                             1, ref SignatureBuffer[0]);
                    if (SglStatus != SGL_SUCCESS) return SglStatus;
                }
                else
                {
                    SglTeaEncipher(ref SignatureBuffer, ref SignatureBuffer, ref AppSignKey);
                }
                i += 2;
            }

            if (DataLen % 2 == 1)
            {
                SignatureBuffer[0] = Data[i] ^ SignatureBuffer[0];
                SignatureBuffer[1] = SGL_SIGN_DATA_FILLUPDATA ^ SignatureBuffer[1];

                // The odd tail block follows the same rule, using its start index i.
                if (i % LockInterval == 0)
                {
                    SglStatus = SglCryptLock(ProductId, LockSignKeyNum, SGL_SIGNATURE_GENERATE,
                                             1, ref SignatureBuffer[0]);
                    if (SglStatus != SGL_SUCCESS) return SglStatus;
                }
                else
                {
                    SglTeaEncipher(ref SignatureBuffer, ref SignatureBuffer, ref AppSignKey);
                }
            }

            switch (Mode)
            {
                case SGL_SIGNATURE_GENERATE:
                    Signature[0] = SignatureBuffer[0];
                    Signature[1] = SignatureBuffer[1];
                    return SGL_SUCCESS;
                case SGL_SIGNATURE_VERIFY:
                    return (Signature[0] == SignatureBuffer[0] && Signature[1] == SignatureBuffer[1])
                           ? SGL_SUCCESS : SGL_SIGNATURE_INVALID;
                default:
                    return SGL_PARAMETER_INVALID;
            }
        }

        // TEA encipher
        public static void SglTeaEncipher(ref int[] InData, ref int[] OutData, ref int[] TeaKey)
        {
            // Runs 32 TEA rounds on the 64-bit block InData[0..1] with the 4-word key. Both inputs
            // are read before either output is written, so callers may pass the same array as
            // InData and OutData.
            int y = InData[0];
            int z = InData[1];
            int sum = 0;
            // The TEA round constant written as a signed int.
            int delta = -1640531527;
            // The key words are used as k3, k4, k1, k2 in array order 0 to 3. Changing this order
            // breaks interoperation with both SglTeaDecipher and the dongle handshake.
            int k3 = TeaKey[0];
            int k4 = TeaKey[1];
            int k1 = TeaKey[2];
            int k2 = TeaKey[3];
            int nrounds = 32;
            while (nrounds > 0)
            {
                nrounds -= 1;
                sum = SglUAdd(sum, delta);
                // Each half is updated from the other using shift-4 and shift-5 terms plus the
                // running sum, with all additions wrapping modulo 2^32.
                y = SglUAdd(y, SglUAdd(SglShL(z, 4), k3) ^ SglUAdd(z, sum) ^ SglUAdd(SglShR(z, 5), k4));
                z = SglUAdd(z, SglUAdd(SglShL(y, 4), k1) ^ SglUAdd(y, sum) ^ SglUAdd(SglShR(y, 5), k2));
            }
            OutData[0] = y;
            OutData[1] = z;
        }

        // TEA decipher
        public static void SglTeaDecipher(ref int[] InData, ref int[] OutData, ref int[] TeaKey)
        {
            int y = InData[0];
            int z = InData[1];
            // The start value is delta times 32, wrapped to 32 bits, which is the sum the
            // encipherment ends with after its 32 rounds.
            int sum = -957401312;
            int delta = -1640531527;
            int k3 = TeaKey[0];
            int k4 = TeaKey[1];
            int k1 = TeaKey[2];
            int k2 = TeaKey[3];
            int nrounds = 32;
            while (nrounds > 0)
            {
                nrounds -= 1;
                // Undoes the encipher rounds in reverse order: first z, then y, then the sum.
                z = SglUSub(z, SglUAdd(SglShL(y, 4), k1) ^ SglUAdd(y, sum) ^ SglUAdd(SglShR(y, 5), k2));
                y = SglUSub(y, SglUAdd(SglShL(z, 4), k3) ^ SglUAdd(z, sum) ^ SglUAdd(SglShR(z, 5), k4));
                sum = SglUSub(sum, delta);
            }
            OutData[0] = y;
            OutData[1] = z;
        }

        // Internal arithmetic helpers (unsigned 32-bit via 24+8 split)
        private static int SglUAdd(int L1, int L2)
        {
            // Adds as unsigned 32-bit by splitting each value into its low 24 bits and a top byte,
            // where the sign bit becomes 128, and carrying from bit 24. A carry out of bit 31 is
            // dropped. For -1 + 1, the low parts give 0x1000000, and the top bytes sum to 256,
            // which masks to 0, so the result is 0.
            int SglUAdd_ret = 0;
            int L1Low2 = L1 & 16777215;
            int L1High3 = (L1 & 2130706432) / 16777216;
            if (L1 < 0) L1High3 |= 128;
            int L2Low2 = L2 & 16777215;
            int L2High3 = (L2 & 2130706432) / 16777216;
            if (L2 < 0) L2High3 |= 128;
            int Low3 = L1High3 + L2High3;
            int Low2 = L1Low2 + L2Low2;
            if (Conversions.ToBoolean(Low2 & 16777216)) Low3 += 1;
            SglUAdd_ret = (Low2 & 16777215) + (Low3 & 127) * 16777216;
            if (Conversions.ToBoolean(Low3 & 128)) SglUAdd_ret |= int.MinValue;
            return SglUAdd_ret;
        }

        /// <summary>
        /// Mirror of SglUAdd that borrows from the top byte when the low 24 bits go negative, so
        /// the result wraps modulo 2^32.
        /// </summary>
        private static int SglUSub(int L1, int L2)
        {
            int SglUSub_ret = 0;
            int L1Low2 = L1 & 16777215;
            int L1High3 = (L1 & 2130706432) / 16777216;
            if (L1 < 0) L1High3 |= 128;
            int L2Low2 = L2 & 16777215;
            int L2High3 = (L2 & 2130706432) / 16777216;
            if (L2 < 0) L2High3 |= 128;
            int Low3 = L1High3 - L2High3;
            int Low2;
            Low2 = L1Low2 - L2Low2;
            if (Low2 < 0) { Low3 -= 1; Low2 += 16777216; }
            SglUSub_ret = Low2 + (Low3 & 127) * 16777216;
            if (Conversions.ToBoolean(Low3 & 128)) SglUSub_ret |= int.MinValue;
            return SglUSub_ret;
        }

        /// <summary>
        /// Logical left shift built without overflowing multiplications. The low bits are
        /// multiplied by 2^shift, and the top byte is rebuilt from a logical right shift; bit 23,
        /// 15 or 7 of that shift becomes the sign bit.
        /// </summary>
        private static int SglShL(int Val, int shift)
        {
            int SglShL_ret = 0;
            if (shift < 8)
            {
                int val1 = (int)Math.Round((Val & 16777215) * Math.Pow(2, shift));
                int val2 = SglShR(Val, 8 - shift);
                int val3 = (val2 & 8323072) * 256;
                SglShL_ret = ((val2 & 8388608) == 0) ? (val1 | val3) : ((val1 | val3) | int.MinValue);
                return SglShL_ret;
            }
            if (shift < 16 & shift >= 8)
            {
                int val1 = (int)Math.Round((Val & 65535) * Math.Pow(2, shift));
                int val2 = SglShR(Val, 16 - shift);
                int val3 = (val2 & 32512) * 65536;
                SglShL_ret = ((val2 & 32768) == 0) ? (val1 | val3) : ((val1 | val3) | int.MinValue);
                return SglShL_ret;
            }
            if (shift < 24 & shift >= 16)
            {
                int val1 = (int)Math.Round((Val & 255) * Math.Pow(2, shift));
                int val2 = SglShR(Val, 24 - shift);
                int val3 = (val2 & 127) * 16777216;
                SglShL_ret = ((val2 & 128) == 0) ? (val1 | val3) : ((val1 | val3) | int.MinValue);
                return SglShL_ret;
            }
            // Shifts of 24 or more give 0.
            return SglShL_ret; // 0
        }

        /// <summary>
        /// Logical right shift: halving the value without its sign bit, then re-adding that bit as
        /// bit 30, gives a shift of one, and dividing by 2^(shift-1) does the rest. For -16 shifted
        /// by 4, 0x7FFFFFF8 / 8 gives 0x0FFFFFFF.
        /// </summary>
        private static int SglShR(int Val, int shift)
        {
            int SglShR_ret = 0;
            int val1 = (Val & int.MaxValue) / 2;
            if (Val < 0) val1 |= 1073741824;
            int val2 = (int)Math.Round(Math.Pow(2, shift - 1));
            SglShR_ret = (int)(val1 / (long)val2);
            return SglShR_ret;
        }
    }
}
