/*
 * Builds the UI color table: DefineMainColors gives each named slot in CT its own index into
 * ColUI, fills those slots with default ARGB values and adjusts the two 3D viewer colors for
 * engine type 6. It then applies an optional per-OEM text file whose lines each override one slot
 * through ExtractString. Also holds fixed layout distances and Win32 region and polygon
 * declarations.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    public static class Grafic
    {
        public static GraficPoint ColBL;
        public static GraficPoint ColBG;
        public static GraficPoint ColTA;
        public static GraficPoint Col5ABV;
        /// <summary>
        /// Indexed by the byte values stored in CT, so it stays meaningful only after
        /// DefineMainColors has run.
        /// </summary>
        public static int[] ColUI;
        public static ColUItyp CT;

        /// <summary>
        /// Handles and device contexts are declared as int here, so they carry 32-bit values.
        /// </summary>
        [DllImport("gdi32", EntryPoint = "Polygon")]
        private static extern int Polygon(int hdc, ref POINTAPI lpPoint, int nCount);
        [DllImport("gdi32", EntryPoint = "CreateRoundRectRgn")]
        private static extern int CreateRoundRectRgn(int X1, int Y1, int X2, int Y2, int X3, int Y3);
        [DllImport("user32", EntryPoint = "SetWindowRgn")]
        private static extern int SetWindowRgn(int hwnd, int hRgn, bool bRedraw);

        /// <summary>
        /// Two 32-bit ints in the order of the Win32 POINT layout, so a point passed by ref matches
        /// what Polygon reads.
        /// </summary>
        public struct POINTAPI
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Each field holds an index into ColUI rather than a color; Z4D nests a second group of
        /// indices.
        /// </summary>
        public struct ColUItyp
        {
            public byte Window;
            public byte BackGround;
            public byte Element;
            public byte WindowTitel;
            public byte Frame;
            public byte Text;
            public byte TextHighlight;
            public byte Viewer3DLow;
            public byte Viewer3DUp;
            public byte TRleft;
            public byte TRright;
            public byte TextBox;
            public byte ToolLiveTime_Unused;
            public byte ToolLiveTime_Used;
            public byte MillProgress_Done;
            public byte MillProgress_NotDone;
            public Z4DisplayCols Z4D;
            public byte FormOutline;
        }

        public struct GraficPoint
        {
            public byte R;
            public byte G;
            public byte b;
        }

        public struct Z4DisplayCols
        {
            public byte BackGround;
            public byte Text;
            public byte DividingLine;
            public byte ToolLiveBG;
            public byte ToolLivePR;
            public byte ToolOutLine;
            public byte ToolFillCol;
            public byte ToolTextColInUse;
            public byte ToolTextColNoUse;
            public byte MillProgToDo;
            public byte MillProgDone;
        }

        /// <summary>
        /// Allocates a new ColUI on every call, so any earlier overrides are dropped and the file
        /// is read again.
        /// </summary>
        public static void DefineMainColors()
        {
            // 29 slots cover indices 0 to 28; 0x1C (28) is the highest index assigned below.
            ColUI = new int[29];

            // Indices run 1 to 28 with no repeats; TextHighlight takes 0x10 out of declaration
            // order, and slot 0 has no name.
            CT.Window = 0x01;
            CT.BackGround = 0x02;
            CT.Element = 0x03;
            CT.WindowTitel = 0x04;
            CT.Frame = 0x05;
            CT.Text = 0x06;
            CT.Viewer3DLow = 0x07;
            CT.Viewer3DUp = 0x08;
            CT.TRleft = 0x09;
            CT.TRright = 0x0A;
            CT.TextBox = 0x0B;
            CT.ToolLiveTime_Unused = 0x0C;
            CT.ToolLiveTime_Used = 0x0D;
            CT.MillProgress_Done = 0x0E;
            CT.MillProgress_NotDone = 0x0F;
            CT.TextHighlight = 0x10;
            CT.Z4D.BackGround = 0x11;
            CT.Z4D.Text = 0x12;
            CT.Z4D.DividingLine = 0x13;
            CT.Z4D.ToolLiveBG = 0x14;
            CT.Z4D.ToolLivePR = 0x15;
            CT.Z4D.ToolOutLine = 0x16;
            CT.Z4D.ToolFillCol = 0x17;
            CT.Z4D.ToolTextColInUse = 0x18;
            CT.Z4D.ToolTextColNoUse = 0x19;
            CT.Z4D.MillProgToDo = 0x1A;
            CT.Z4D.MillProgDone = 0x1B;
            CT.FormOutline = 0x1C;

            //Default colors
            ColUI[CT.Window] = Color.FromArgb(255, 255, 255).ToArgb();
            ColUI[CT.BackGround] = Color.FromArgb(237, 238, 240).ToArgb();
            ColUI[CT.FormOutline] = Color.FromArgb(200, 200, 200).ToArgb();
            ColUI[CT.Element] = Color.FromArgb(0, 0, 0).ToArgb();
            ColUI[CT.WindowTitel] = Color.FromArgb(100, 100, 100).ToArgb();
            ColUI[CT.Frame] = Color.FromArgb(36, 126, 231).ToArgb();
            ColUI[CT.TextBox] = Color.FromArgb(220, 220, 220).ToArgb();
            ColUI[CT.Text] = Color.FromArgb(120, 120, 120).ToArgb();
            ColUI[CT.TextHighlight] = Color.FromArgb(0, 0, 0).ToArgb();
            ColUI[CT.Viewer3DLow] = Color.FromArgb(225, 225, 225).ToArgb();
            ColUI[CT.Viewer3DUp] = Color.FromArgb(118, 180, 208).ToArgb();
            // Engine type 6 gives both viewer entries the same color.
            if (Main.PP.EngineTyp == 6)
            {
                ColUI[CT.Viewer3DLow] = Color.FromArgb(208, 235, 244).ToArgb();
                ColUI[CT.Viewer3DUp] = Color.FromArgb(208, 235, 244).ToArgb();
            }
            // TRright gets no default and stays 0 unless the custom file sets index 10.
            ColUI[CT.TRleft] = Color.FromArgb(200, 200, 200).ToArgb();
            ColUI[CT.ToolLiveTime_Unused] = Color.FromArgb(54, 54, 54).ToArgb();
            ColUI[CT.ToolLiveTime_Used] = Color.FromArgb(130, 50, 50).ToArgb();
            ColUI[CT.MillProgress_Done] = Color.FromArgb(46, 141, 207).ToArgb();
            ColUI[CT.MillProgress_NotDone] = Color.FromArgb(80, 80, 80).ToArgb();
            ColUI[CT.Z4D.BackGround] = Color.FromArgb(35, 25, 25).ToArgb();
            ColUI[CT.Z4D.Text] = Color.FromArgb(250, 250, 250).ToArgb();
            ColUI[CT.Z4D.DividingLine] = Color.FromArgb(100, 100, 100).ToArgb();
            ColUI[CT.Z4D.ToolLiveBG] = Color.FromArgb(50, 100, 50).ToArgb();
            ColUI[CT.Z4D.ToolLivePR] = Color.FromArgb(200, 0, 0).ToArgb();
            ColUI[CT.Z4D.ToolOutLine] = Color.FromArgb(200, 200, 200).ToArgb();
            ColUI[CT.Z4D.ToolFillCol] = Color.FromArgb(200, 200, 200).ToArgb();
            ColUI[CT.Z4D.ToolTextColInUse] = Color.FromArgb(0, 0, 0).ToArgb();
            ColUI[CT.Z4D.ToolTextColNoUse] = Color.FromArgb(100, 100, 100).ToArgb();
            ColUI[CT.Z4D.MillProgToDo] = Color.FromArgb(80, 60, 60).ToArgb();
            ColUI[CT.Z4D.MillProgDone] = Color.FromArgb(46, 141, 207).ToArgb();

            //Override with custom colors if available
            string customUIPath = ApplicationInfo.GetDentalCAMPath() + "\\ExUI\\ExUI" + OEM.Instance.OEMID().ToString();
            if (System.IO.Directory.Exists(customUIPath) && System.IO.File.Exists(customUIPath + "\\ExUI.txt"))
            {
                string Ex;

                // The file is opened read-only and shared for reading. Lines are applied in order,
                // so a later line for the same index wins.
                using (StreamReader reader = new StreamReader(System.IO.File.Open(customUIPath + "\\ExUI.txt", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)))
                {
                    while (!reader.EndOfStream)
                    {
                        Ex = reader.ReadLine();
                        ExtractString(ref Ex);
                    }
                }
            }
        }


        /// <summary>
        /// A fixed color, built anew on each call.
        /// </summary>
        public static int GetColSS()
        {
            return Color.FromArgb(30, 30, 255).ToArgb();
        }


        /// <summary>
        /// Parses one line shaped like "index,R,G,B;", where ',' or ';' ends a segment.
        /// "7,10,20,30;" gives dat = {7,10,20,30,0} and sets ColUI[7]. Text after the last
        /// delimiter is ignored, so "7,10,20,30" leaves blue at 0. A bad number, more than five
        /// segments or an index above 28 throws; the exception is traced and the line has no
        /// effect, because ColUI is written last.
        /// </summary>
        private static void ExtractString(ref string Ex)
        {
            byte[] dat = new byte[5];
            try
            {
                // cnt is the 1-based start of the current segment, matching the 1-based j.
                short cnt = 1;
                byte seg_cnt = 0;

                for (short j = 1; j <= Ex.Length; j++)
                {
                    if ((Ex.Substring((int)j - 1, 1) == "," || Ex.Substring((int)j - 1, 1) == ";"))
                    {
                        // Adjacent delimiters give length 0; that segment is skipped and stays 0.
                        if ((j - cnt) > 0)
                        { dat[seg_cnt] = Convert.ToByte(Ex.Substring((int)(cnt - 1), (int)(j - cnt))); }
                        seg_cnt += 1;
                        cnt = (short)(j + 1);
                    }
                }

                ColUI[dat[0]] = Color.FromArgb(dat[1], dat[2], dat[3]).ToArgb();
            }

            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        public static float GetDistPmainBGtoButton()
        {
            return 1140;
        }
        /// <summary>
        /// 0x01 gives 1140; any other value gives 915.
        /// </summary>
        public static float GetDistPmainTop(byte WinTopRegister)
        {
            float GetDistPmainTop;
            if (WinTopRegister == 0x01)
            {
                GetDistPmainTop = 1140;
            }
            else
            {
                GetDistPmainTop = 915;
            }

            return GetDistPmainTop;
        }


        public static float GetDistPmainLeft()
        {
            return 525;
        }

        public static void SetLogoVisVis(short Index, bool V)
        {
        }
    }
}
