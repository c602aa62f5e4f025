/*
 * Wraps the native SglW32.dll lock library through P/Invoke and carries out its mutual
 * authentication handshake in managed code. SglAuthent sends a random challenge to the library
 * through SglAuthentA. It checks the answer by enciphering the same challenge itself with
 * SglTeaEncipher. It then enciphers the library's own random number and hands it back through
 * SglAuthentB. SglTeaEncipher runs 32 TEA-style rounds built only from SglUAdd, SglShL and SglShR,
 * which reproduce unsigned 32-bit addition and logical shifts on signed ints with masks and
 * division. The other externs are bound directly and return the SGL_* status codes declared at the
 * top.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DentalCAM.ViewModels.Module
{
    internal static class SGlock
    {
    #region Constants and Enumerators

        // Error Codes
        public const int SGL_SUCCESS = 0;
        public const int SGL_DGL_NOT_FOUND = 1;
        public const int SGL_LPT_BUSY = 2;
        public const int SGL_LPT_OPEN_ERROR = 3;
        public const int SGL_NO_LPT_PORT_FOUND = 4;
        /// <summary>
        /// SglAuthent reports every failed step of its handshake as SGL_AUTHENTICATION_FAILED,
        /// whatever status the native call returned.
        /// </summary>
        public const int SGL_AUTHENTICATION_REQUIRED = 5;
        public const int SGL_AUTHENTICATION_FAILED = 6;
        public const int SGL_FUNCTION_NOT_SUPPORTED = 7;
        public const int SGL_PARAMETER_INVALID = 8;
        public const int SGL_SIGNATURE_INVALID = 9;
        public const int SGL_USB_BUSY = 10;

        public const int SGL_SIGNATURE_GENERATE = 0;
        public const int SGL_SIGNATURE_VERIFY = 1;

        /// <summary>
        /// unchecked lets these 32-bit hex patterns, which exceed int.MaxValue, be stored as
        /// negative ints with the same bits.
        /// </summary>
        public const int SGL_SIGN_DATA_INITVECTOR_1 = unchecked((int)0xC4F8424E);
        public const int SGL_SIGN_DATA_INITVECTOR_2 = unchecked((int)0xAB99A60C);
        public const int SGL_SIGN_DATA_FILLUPDATA = unchecked((int)0xF6A67A11);

        // Using in SglReadConfig
        public const int SGL_READ_CONFIG_LOCK_INFO = 0;

        // Using in SglReadConfig
        public const int SGL_CONFIG_LOCK_SERIES_2 = 1;
        public const int SGL_CONFIG_LOCK_SERIES_3 = 2;
        public const int SGL_CONFIG_LOCK_SERIES_4 = 3;

        // Using in SglReadConfig
        public const int SGL_CONFIG_INTERFACE_USB = 0;
        public const int SGL_CONFIG_INTERFACE_LPT = 1;

    #endregion Constants and Enumerators

    #region Functions Declaration

        /* Search SGLock */
        [DllImport("SglW32.dll", EntryPoint = "SglSearchLock")]
        public static extern int SglSearchLock(int ProductId);

        /* Read SGLock */
        [DllImport("SglW32.dll", EntryPoint = "SglReadSerialNumber")]
        public static extern int SglReadSerialNumber(int ProductId, ref int SerialNumber);

        [DllImport("SglW32.dll", EntryPoint = "SglReadProductId")]
        public static extern int SglReadProductId(ref int ProductId);

        [DllImport("SglW32.dll", EntryPoint = "SglWriteProductId")]
        public static extern int SglWriteProductId(int OldProductId, int NewProductId);

        [DllImport("SglW32.dll", EntryPoint = "SglReadConfig")]
        public static extern int SglReadConfig(int ProductId, int Category, ref int Data);

        /// <summary>
        /// Data is a ref int, so a caller that passes ref array[0] hands the native code the
        /// address of the array's first element rather than a single copied value.
        /// </summary>
        [DllImport("SglW32.dll", EntryPoint = "SglReadData")]
        public static extern int SglReadData(int ProductId, int Address, int Count, ref int Data);

        [DllImport("SglW32.dll", EntryPoint = "SglWriteData")]
        public static extern int SglWriteData(int ProductId, int Address, int Count, ref int Data);

        [DllImport("SglW32.dll", EntryPoint = "SglReadCounter")]
        public static extern int SglReadCounter(int ProductId, int CntNum, ref int Data);

        [DllImport("SglW32.dll", EntryPoint = "SglWriteCounter")]
        public static extern int SglWriteCounter(int ProductId, int CntNum, int Data);

        [DllImport("SglW32.dll", EntryPoint = "SglCryptLock")]
        public static extern int SglCryptLock(int ProductId, int KeyNum, int CryptMode, int BlockCnt, ref int Data);

        [DllImport("SglW32.dll", EntryPoint = "SglWriteKey")]
        public static extern int SglWriteKey(int ProductId, int KeyNum, ref int Key);

        /* Mutual authentication */
        [DllImport("SglW32.dll", EntryPoint = "SglAuthentA")]
        private static extern int SglAuthentA(ref int AuthentCode, ref int AppRandNum, ref int LibRandNum);

        /// <summary>
        /// SglAuthentA and SglAuthentB are private, so the handshake can only run through
        /// SglAuthent, which always calls A before B.
        /// </summary>
        [DllImport("SglW32.dll", EntryPoint = "SglAuthentB")]
        private static extern int SglAuthentB(ref int LibRandNum);

    #endregion Functions Declaration

    #region Subroutines

        /* Mutual authentication */
        public static int SglAuthent(ref int[] AuthentCode)
        {
            // IniKey holds the two-word challenge, InData is the copy exchanged with the library,
            // EncData receives the library's random number, and Key is the four-word cipher key.
            int[] IniKey = new int[2];
            int[] InData = new int[2];
            int[] EncData = new int[2];
            int[] AppAuthentCode = new int[8];
            int[] Key = new int[4];
            int Result, i;

            Random R = new Random(1);
            // The caller's first eight codes are saved in AppAuthentCode, and their slots are
            // filled with values from a Random seeded with 1, so the sequence is the same on every
            // call.
            for (i = 0; i <= 7; i++)
            {
                AppAuthentCode[i] = AuthentCode[i];
                AuthentCode[i] = (int)Math.Round(R.NextDouble() * 65535) | (int)Math.Round(R.NextDouble());
            }

            // Each challenge word comes from two cryptographic random bytes read as ToUInt16, so
            // it lies in 0..65535.
            using (RandomNumberGenerator Rng = RandomNumberGenerator.Create())
            {
                byte[] RandomBytes = new byte[4];
                Rng.GetBytes(RandomBytes);
                IniKey[0] = BitConverter.ToUInt16(RandomBytes, 0);
                IniKey[1] = BitConverter.ToUInt16(RandomBytes, 2);
            }
            // The comparison after encipherment only passes if SglAuthentA replaced InData with
            // the same encipherment of the challenge that this code computes.
            InData[0] = IniKey[0];
            InData[1] = IniKey[1];

            // Passing ref element 0 gives the native code the address of each array, so it can
            // read and write the neighbouring elements.
            Result = SglAuthentA(ref AppAuthentCode[0], ref InData[0], ref EncData[0]);

            // The caller's original codes are restored before any early return, so they come back
            // intact even when authentication fails.
            for (i = 0; i <= 7; i++)
                AuthentCode[i] = AppAuthentCode[i];

            if (Result != SGL_SUCCESS)
                return SGL_AUTHENTICATION_FAILED;
            
            // The key comes from AuthentCode[8..11], which the loops above never touch; the
            // caller's array must therefore hold at least 12 ints.
            for (i = 0; i <= 3; i++)
                Key[i] = AuthentCode[8 + i];

            // Enciphering in place works because SglTeaEncipher reads both input words before it
            // writes the output.
            SglTeaEncipher(ref IniKey, ref IniKey, ref Key);

            if ((IniKey[0] != InData[0]) || (IniKey[1] != InData[1]))
                return SGL_AUTHENTICATION_FAILED;

            // Enciphering the library's random number with the shared key and returning it through
            // SglAuthentB lets the library check the application in turn.
            SglTeaEncipher(ref EncData, ref EncData, ref Key);

            Result = SglAuthentB(ref EncData[0]);

            if (Result != SGL_SUCCESS)
                return SGL_AUTHENTICATION_FAILED;

            return SGL_SUCCESS;
        }

        /// <summary>
        /// Needs at least two words in InData and OutData and four in TeaKey. InData and OutData
        /// may be the same array. All arithmetic goes through the unsigned helpers, so results wrap
        /// modulo 2^32.
        /// </summary>
        public static void SglTeaEncipher(ref int[] InData, ref int[] OutData, ref int[] TeaKey)
        {
            int Y = InData[0];
            int Z = InData[1];
            int Sum = 0;
            // Sum gains Delta once per round through SglUAdd, wrapping like an unsigned 32-bit
            // counter; N counts the 32 rounds down to zero.
            int Delta = unchecked((int)0x9E3779B9);
            int N = unchecked((int)0x00000020);

            int Key_0, Key_1, Key_2, Key_3;

            Key_0 = TeaKey[0];
            Key_1 = TeaKey[1];
            Key_2 = TeaKey[2];
            Key_3 = TeaKey[3];

            while (N != 0)
            {
                N--;

                Sum = SglUAdd(Sum, Delta);
                // Y is updated from Z first, and Z is then updated from the new Y; swapping the
                // two lines would change every output.
                Y = SglUAdd(Y, (SglUAdd(SglShL(Z, 4), Key_0) ^ SglUAdd(Z, Sum) ^ SglUAdd(SglShR(Z, 5), Key_1)));
                Z = SglUAdd(Z, (SglUAdd(SglShL(Y, 4), Key_2) ^ SglUAdd(Y, Sum) ^ SglUAdd(SglShR(Y, 5), Key_3)));
            }

            OutData[0] = Y;
            OutData[1] = Z;
        }

        /// <summary>
        /// Splits each operand into its low 24 bits and its top 8 bits, adds the two parts
        /// separately and recombines them. Example: 0x00FFFFFF + 1 gives a low sum of 0x1000000,
        /// which carries 1 into the top byte and returns 0x01000000. For -1 + 1 the top bytes 0xFF
        /// + 0 + 1 give 0x100, whose bits above 8 are dropped, so the result is 0.
        /// </summary>
        private static int SglUAdd(int L1, int L2)
        {
            int W1, W2;
            int Sum;
            int Shift1, Shift2, Carry;
            int B1, B2;
            W1 = L1 & unchecked((int)0xFFFFFF);
            // Dividing by 16777216 (2^24) moves bits 24..30 down to 0..6. The mask drops the sign
            // bit, so it is added back as 128.
            Shift1 = (L1 & unchecked((int)0x7F000000)) / 16777216;

            if (L1 < 0)
                Shift1 = Shift1 | 128;

            W2 = L2 & unchecked((int)0xFFFFFF);
            Shift2 = (L2 & unchecked((int)0x7F000000)) / 16777216;

            if (L2 < 0)
                Shift2 = Shift2 | 128;

            Carry = Shift1 + Shift2;
            Sum = W1 + W2;

            // Bit 24 of the low-part sum is the carry out of the low 24 bits.
            if (Convert.ToBoolean(Sum & 0x1000000))
                Carry += 1;

            // Carry bits 0..6 go back to bits 24..30, and carry bit 7 becomes the sign bit below.
            // Higher carry bits are discarded, which gives the 32-bit wraparound.
            B1 = (Sum & unchecked((int)0xFFFFFF)) + (Carry & (byte)127) * 16777216;
            B2 = Carry & 128;

            if (Convert.ToBoolean(B2))
                B1 = B1 | unchecked((int)0x80000000);

            return B1;
        }

        /// <summary>
        /// Emulates a 32-bit left shift without int overflow, one branch per shift band. Example
        /// for shift 4: l0 = (Val &amp; 0xFFFFFF)·16 fills result bits 4..27. SglShR(Val,4)
        /// supplies Val bits 20..26 for result bits 24..30, and Val bit 27 becomes the sign bit.
        /// Shifts of 24 or more return 0.
        /// </summary>
        private static int SglShL(int Val, int shift)
        {
            int l1 = 0, l2;
            int l0;

            if (shift < 8)
            {
                // Only the low bits are multiplied, so the product stays below 2^31. For example,
                // 0xFFFFFF·2^7 is 0x7FFFFF80.
                l0 = (int)Math.Round((Val & unchecked((int)0xFFFFFF)) * Math.Pow(2, shift));
                l2 = SglShR(Val, 8 - shift);
                l1 = (l2 & unchecked((int)0x7F0000)) * 256;

                if ((l2 & unchecked((int)0x800000)) == 0)
                {
                    l1 = l0 | l1;
                    return l1;
                }
                else
                {
                    l1 = l0 | l1 | unchecked((int)0x80000000);
                    return l1;
                }
            }
            else if ((shift < 16) & (shift >= 8))
            {
                l0 = (int)Math.Round((Val & unchecked((int)0xFFFF)) * Math.Pow(2, shift));
                l2 = SglShR(Val, 16 - shift);
                l1 = (l2 & unchecked((int)0x7F00)) * 65536;

                if ((l2 & unchecked((int)0x8000)) == 0)
                {
                    l1 = l0 | l1;
                    return l1;
                }
                else
                {
                    l1 = l0 | l1 | unchecked((int)0x80000000);
                    return l1;
                }
            }
            else if ((shift < 24) & (shift >= 16))
            {
                l0 = (int)Math.Round((Val & unchecked((int)0xFF)) * Math.Pow(2, shift));
                l2 = SglShR(Val, 24 - shift);
                l1 = (l2 & unchecked((int)0x7F)) * 16777216;

                if ((l2 & unchecked((int)0x80)) == 0)
                {
                    l1 = l0 | l1;
                    return l1;
                }
                else
                {
                    l1 = l0 | l1 | unchecked((int)0x80000000);
                    return l1;
                }
            }
            else
                return l1;
        }

        /// <summary>
        /// Emulates a logical (zero-filling) right shift and expects a shift of at least 1.
        /// Example: -16 (0xFFFFFFF0) shifted by 4 becomes 0x7FFFFFF8 after the first step and
        /// 0x0FFFFFFF after dividing by 8.
        /// </summary>
        private static int SglShR(int Val, int shift)
        {
            // Halving with the sign bit cleared and then setting bit 30 is one logical shift. The
            // remaining shift - 1 places are a division by a power of two on a non-negative value.
            int F = (Val & unchecked((int)0x7FFFFFFF)) / 2;

            if (Val < 0)
                F = F | unchecked((int)0x40000000);

            F = (int)((long)F / (long)Math.Round(Math.Pow(2, shift - 1)));

            return F;
        }
    #endregion Subroutines
    }
}
