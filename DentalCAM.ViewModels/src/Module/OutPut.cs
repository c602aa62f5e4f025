/*
 * Builds the fixed-size records of the NC output files and writes and reads them in binary. Each
 * NCdataSet holds a style byte and six Int32 values; ATF writes them as 25 bytes, and
 * DeserializeNCdataSet reads one record back. LoadPostprocessor must fill the style codes in CNC
 * before the Get…order helpers copy them. CNC also carries the machine number and series that
 * OEM.OEMStrVerifiziere compares against.
 */
using System;
using System.IO;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    public static class OutPut
    {
        [Serializable]
        public class NCdataSet
        {
            /// <summary>
            /// Six entries from the constructor; ATF writes all of them.
            /// </summary>
            public Int32 [] MP;
            public byte Style { get; set; }

            public NCdataSet() {
                this.MP = new Int32[6];
            }
        }

        public struct CNCpost
        {
            public byte PA;
            public byte GA;
            public byte VS;
            public byte RV;
            public byte T;
            public byte ActVec;
            public byte UserDialog;

            public Int16 mOEMID;
            public byte mMyCAM;
            public Int32 CNCNr;
            public Int16 Series;

            public string mOEMstring;
            public byte mOEMstringJockerUmbau;

        }

        /// <summary>
        /// Shared static state; its style fields are 0 until LoadPostprocessor sets them.
        /// </summary>
        public static CNCpost CNC;

        public static void LoadPostprocessor()
        {
            //Zeilentypen
            CNC.PA = 101;
            CNC.GA = 102;
            CNC.VS = 103;
            CNC.RV = 104;
            CNC.T = 105;
            CNC.ActVec = 200;
            CNC.UserDialog = 250;
        }

        public static NCdataSet GetVSorder(Int32 VS)
        {
            var ds = new NCdataSet {Style = CNC.VS};
            ds.MP[0] = VS;
            return ds;
        }

        public static NCdataSet GetRVSorder(Int32 RVS)
        {
            var ds = new NCdataSet {Style = CNC.RV};
            ds.MP[0] = RVS;
            return  ds;
        }

        public static NCdataSet GetToolChangeorder(Int16 T)
        {
            var ds = new NCdataSet {Style = CNC.T};
            ds.MP[0] = T;
            return  ds;
        }

        /// <summary>
        /// Converts axes 1 up to the last index of MP.Ax to thousandths and leaves MP[0] at 0, so
        /// Ax may have at most six entries. Because &amp;&amp; binds tighter than ||, axes 1 and 3
        /// are always negated and axis 2 only when Mill.mGS.mSide is 1. Example: Ax[1] = 2.5 gives
        /// -2500.
        /// </summary>
        public static NCdataSet GetMoveOrder(byte Style, MachinePosition MP)
        {
            var ds = new NCdataSet {Style = Style};

            for (short i = 1; i < MP.Ax.Length; i++)
            {
                if (i == 2 && Mill.mGS.mSide == 1 || i == 3 || i == 1)
                {
                    float P = MP.Ax[i] * -1000;
                    ds.MP[i] = (int) Math.Round(P);
                }
                else
                {
                    float P = MP.Ax[i] * 1000;
                    ds.MP[i] = (int) Math.Round(P);
                }
            }

            return ds;
        }

        public static void ATF(BinaryWriter BW, NCdataSet DS)
        {
            // The style is raised in DS itself, so a style of 1 is written as 101, and writing the
            // same record again adds nothing more.
            if (DS.Style < 100)
            {
                DS.Style += 100;
            }
          
            BW.Write((byte) (DS.Style));
            for (int i = 0; i < DS.MP.Length; i++)
            {
                // BinaryWriter writes each value as four little-endian bytes.
                BW.Write((Int32) (DS.MP[i]));
            }
        }

        /// <summary>
        /// Reads one record: the style byte, then Int32 values into MP in order until MP is full
        /// or the file ends.
        /// </summary>
        public static NCdataSet DeserializeNCdataSet(string fileName)
        {
            var result = new NCdataSet();
            using (BinaryReader reader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                // An empty file makes ReadByte throw, and a trailing group shorter than four bytes
                // makes ReadInt32 throw; MP entries that are not read stay 0.
                result.Style = reader.ReadByte();

                int index = 0;
                while (index < result.MP.Length && reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    result.MP[index] = reader.ReadInt32();
                    index++;
                }
            }
            return result;
        }

        /// <summary>
        /// Side 1 maps to 180, and every other value maps to 0.
        /// </summary>
        public static float TransAaxPos(byte Side)
        {
            return Side == 1 ? 180 :0;
        }

        public static void CreateIniFile(ref Mill.MillFileSet DLs, int index)
        {
            // Create truncates an existing file, so only the new record remains.
            using (BinaryWriter BW = new BinaryWriter(File.Open(GlobalV.Mp.GetCNCFolder(index, Nesting.GetBlank().DeletedShapesPrefixSum) + @"\" + Transfer.GetNCFileName(DLs.WNr, DLs.BIndex, -1), FileMode.Create, FileAccess.Write, FileShare.Write)))
            {
                // The file holds a single tool-change record for DLs.TNr.
                ATF(BW, GetToolChangeorder(DLs.TNr));
            }
        }

    }
}
