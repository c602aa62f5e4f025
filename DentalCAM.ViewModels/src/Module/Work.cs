/*
 * Holds the state of one workpiece: a parameter array indexed by WorkConstants values, three
 * 1-based point paths (PathWV, PathWS, PathOpenArea), drops, column points, drill vectors and a
 * dictionary of bars. Parameters come in through Define or SetParameter and go out through
 * SendParameters or SaveInASC, which writes numbers multiplied by 1000 that ReadJsonParameters
 * divides back. Paths are built with AddToPath or loaded by ReadPath from the .pth files SavePath
 * writes. ReadPath and CopyContours copy the paths into the contour lists that
 * ExtrudeMeshFromContour extrudes. Define must run before anything that uses WorkFolder, such as
 * DelBar or Destroy.
 */
using DentalCAM.Localization;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module.DeadArea;
using MeldeRix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using static DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels.Module
{
    public class Work
    {
        /// <summary>
        /// Pairs a B position with an array of per-A results; the Ax4Res field starts with one
        /// element.
        /// </summary>
        private struct AxBResult
        {
            public float Bpos;

            public Work.Ax4Result[] R;
        }

        private class Ax4Result
        {
            public float Apos;

            public int[] NumP;

            /// <summary>
            /// NumP gets two slots up front so indexes 0 and 1 can be used without a null check.
            /// </summary>
            public Ax4Result()
            {
                this.NumP = new int[2];
            }
        }

        /// <summary>
        /// SendPosForLabel scans PS from index 1 upward, so slot 0 is a placeholder like in the
        /// other path arrays.
        /// </summary>
        public struct FangPoints
        {
            public Work.PathPoint[] PS;

            public Work.PathPoint[] PE;

            public byte BlockBarDirection;
        }

        /// <summary>
        /// One path point. Path arrays keep slot 0 unused, and SavePath stores each point as three
        /// 4-byte floats plus the type byte, 13 bytes per point.
        /// </summary>
        public struct PathPoint
        {
            public float X;

            public float Y;

            public float Z;

            public byte TypOfPathPoint;
        }

        /// <summary>
        /// Point with a type byte, stored in Cp by AddColPoint from index 1 upward.
        /// </summary>
        private struct ColPointWork
        {
            public float x;

            public float Y;

            public float Z;

            public byte Typ;
        }

        /// <summary>
        /// SaveInASC writes these four values multiplied by 1000 and rounded, so a diameter of 0.75
        /// is saved as 750.
        /// </summary>
        public struct DropData
        {
            public float X;

            public float Y;

            public float Diameter0;

            public float Diameter1;
        }

        private struct tBLO
        {
            public float b;

            public float a;

            public float Z;
        }

        /// <summary>
        /// Integer grid cell plus a height; NotedGridField starts with a single element.
        /// </summary>
        private struct NoteGridField
        {
            public int X;

            public int Y;

            public float Z;
        }

        /// <summary>
        /// Untyped parameter store indexed by WorkConstants values, sized NumPs + 1 so that index
        /// NumPs is valid. Every read goes through Convert, so a number stored as float, double or
        /// numeric string reads the same.
        /// </summary>
        private object[] iP;

        public Dictionary<string, object> parameters;

        /// <summary>
        /// These lists are copies of PathWS and PathWV made by CopyContours or ReadPath, so they
        /// keep the placeholder at index 0, which ExtrudeMeshFromContour skips.
        /// </summary>
        public List<Work.PathPoint> ExternalContourWS { get; set; }
        /// <summary>
        /// Filled only by ReadPath, from OpenArea.pth.
        /// </summary>
        public List<Work.PathPoint> ContourWSHole { get; set; }
        public List<Work.PathPoint> ExternalContourWV { get; set; }

        /// <summary>
        /// Define builds this as folder + work folder name parameter + backslash. DelBar and
        /// DestroyBarFiles strip the trailing backslash and the last segment to get the parent
        /// folder, where the bar files are deleted.
        /// </summary>
        public string WorkFolder { get; private set; }

        public TransformationMatrix transformationMatrix;

        /// <summary>
        /// Stays null until ClearColPoints runs, and AddColPoint reads Cp.Length, so ClearColPoints
        /// must come first.
        /// </summary>
        private Work.ColPointWork[] Cp;

        private Work.tBLO[] BLO;

        private Work.AxBResult[] Ax4Res;

        private Work.PathPoint[] PathWV;

        private Work.PathPoint[] PathWS;
        private Work.PathPoint[] PathOpenArea;

        /// <summary>
        /// One flag per cavity number; SetIsFrontToothCavity grows the array on demand.
        /// </summary>
        private byte[] IsFrontToothCavity;

        private float GrindBarBegin;

        /// <summary>
        /// Cache of drill vectors by index, filled lazily by GetDrillVector and emptied by ResetBL.
        /// </summary>
        private P3D[] BVL;

        private bool _isLocked;

        public bool IsLocked
        {
            get
            {
                return this._isLocked;
            }
            set
            {
                this._isLocked = value;
            }
        }

        public Work.FangPoints WP;

        private Work.NoteGridField[] NotedGridField;

        private Work.DropData[] Drop;

        /// <summary>
        /// Only slots 1 to 4 are written, by SetGrindBarNode; GetGrindBarNode reads the same slots.
        /// </summary>
        private float[] mGrindBar = new float[6];

        /// <summary>
        /// DelBar removes entries by WorldId and BarBelongsToWork requires the key to equal
        /// WorldId, so entries are keyed by their bar's WorldId.
        /// </summary>
        private Dictionary<short, Steg3D> bars = new Dictionary<short, Steg3D>();

        /// <summary>
        /// Snapshot taken by RemoveBarsFromWork(true) and used once by RecoverBarFromCache, which
        /// sets it to null afterwards.
        /// </summary>
        public Dictionary<short, Steg3D> savedBars = new Dictionary<short, Steg3D>();

        [System.Runtime.InteropServices.DllImport("gdi32", EntryPoint = "GetObjectA")]
        private static extern int GetObject_Renamed(int hObject, int nCount, ref object lpObject);

        [System.Runtime.InteropServices.DllImport("msvbvm50.dll", EntryPoint = "VarPtr")]
        private static extern int VarPtrArray(ref object[] Ptr);

        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(ref object pDst, ref object pSrc, int ByteLen);

        [System.Runtime.InteropServices.DllImport("gdi32", EntryPoint = "BitBlt")]
        private static extern int BitBlt(int hDestDC, int x, int Y, int nWidth, int nHeight, int hSrcDC, int xSrc, int ySrc, int dwRop);

        /// <summary>
        /// The path, drop, grid and cavity arrays start with one placeholder element, so counts
        /// computed as Length - 1 come out as 0 when empty. Cp is left null until ClearColPoints.
        /// </summary>
        public Work()
        {
            iP = new object[WorkConstants.NumPs + 1];
            PathWV = new Work.PathPoint[1];
            PathWS = new Work.PathPoint[1];
            Drop = new Work.DropData[1];
            this.BLO = new Work.tBLO[1];
            // ResetWV also creates PathOpenArea, which HasOpenArea, AddToPath and NumPathElements
            // read without a null check.
            this.ResetWV();
            this.NotedGridField = new Work.NoteGridField[1];
            this.Ax4Res = new Work.AxBResult[1];
            this.IsFrontToothCavity = new byte[1];
            // Starting with a string lets GetWorkLabel call ToString before any label has been
            // set.
            iP[WorkConstants.Nest_UserMark] = "";
            this.BVL = new P3D[1];

            parameters = new Dictionary<string, object>();
        }
        /// <summary>
        /// The next GetDrillVector call reloads vectors from their files.
        /// </summary>
        public void ResetBL()
        {
            this.BVL = new P3D[1];
        }
        public void SetWorkLabel(string labelString)
        {
            iP[WorkConstants.Nest_UserMark] = labelString;
        }
        public string GetWorkLabel()
        {
            return iP[WorkConstants.Nest_UserMark].ToString();
        }
        public void SetGrindBarBegin(float V)
        {
            this.GrindBarBegin = V;
        }
        public float GetGrindBarBegin()
        {
            return this.GrindBarBegin;
        }
        public void SetTransformationMatrixForOrientationEditing(float[,] TM)
        {
            transformationMatrix = (TransformationMatrix)TM.ToMwMatrix();
        }
        /// <summary>
        /// A vector is loaded only when the cache is shorter than index + 1. It is read from file
        /// BV&lt;index&gt; as end point minus start point, and the cache is resized to index + 1.
        /// For example, with the cache at length 1, asking for index 3 reads BV3 and grows the
        /// cache to 4 slots; indexes below the length after that are served from the cache. The
        /// result has slot 0 set to 0 and X, Y, Z in slots 1 to 3.
        /// </summary>
        public float[] GetDrillVector(short index, string drillVectorDir)
        {
            P3D p3D = default(P3D);
            P3D p3D2 = default(P3D);
            if (this.BVL.Length <= (int)index)
            {
                string value = Path.Combine(drillVectorDir, string.Format("BV{0}", index));
                MW_Curves.GetVector(ref value, ref p3D, ref p3D2);
                Array.Resize<P3D>(ref this.BVL, (int)(index + 1));
                this.BVL[(int)index].X = p3D2.X - p3D.X;
                this.BVL[(int)index].Y = p3D2.Y - p3D.Y;
                this.BVL[(int)index].Z = p3D2.Z - p3D.Z;
            }
            return new float[]
            {
                0f,
                this.BVL[(int)index].X,
                this.BVL[(int)index].Y,
                this.BVL[(int)index].Z
            };
        }
        /// <summary>
        /// Copies ImPa element by element from index 0, so ImPa must not be longer than iP. No
        /// separator is inserted between foldername and the folder name parameter, so foldername
        /// must already end in one.
        /// </summary>
        public void Define(Array ImPa, string foldername = null)
        {
            for (int i = 0; i < ImPa.Length; i++)
            {
                iP[i] = ImPa.GetValue(i);
            }
            if (foldername == null)
            {
                foldername = Nesting.GetFolderName();
            }
            this.WorkFolder = foldername + GetParameter(WorkConstants.Nest_WorkFolderName).ToString() + "\\";
        }
        /// <summary>
        /// Pairs the n-th dictionary entry with the n-th WorkConstants property and uses that
        /// property's value as the target slot, so the entry order must match the GetProperties
        /// order that SaveInASC writes in. Having more entries than properties would index past the
        /// property array.
        /// </summary>
        public static object[] ReadJsonParameters(Dictionary<string, object> jsonStoredParameters)
		{
            var workConstantNames = typeof(WorkConstants).GetProperties();
        
            var counter = 0;
            var workConstants = new object[ParameterAddresses.WorkConstants.NumPs + 1];

            foreach (KeyValuePair<string, object> kvp in jsonStoredParameters)
			{
				var index = Convert.ToInt32(workConstantNames[counter].GetValue(kvp.Key));
				double doubleValue;

				// Parsing uses the current culture. A numeric entry such as 1500 becomes 1.5;
				// anything that does not parse is stored unchanged.
				if (Double.TryParse(kvp.Value.ToString(), out doubleValue)) // Jegen Rundungsfehler
				{
					workConstants[index] = doubleValue / 1000.0;
				}
				else
				{
					workConstants[index] = kvp.Value;
				}
				counter++;
            }
			return workConstants;
		}
		/// <summary>
		/// Only null counts as missing; DBNull or any other object is reported as present.
		/// </summary>
		public bool TryGetParameter(short paramIndex, out object value)
		{
			value = iP[paramIndex];
            return value != null;
		}
        public object GetParameter(short Pindex)
        {
            return this.iP[(int)Pindex];
        }

        /// <summary>
        /// Returns the value actually held after the call: with overrideExisting false, an existing
        /// non-null value is kept and returned instead of value.
        /// </summary>
        public object SetParameter(short paramIndex, object value, bool overrideExisting = true)
        {
            object currentValue = iP[paramIndex];
            if (overrideExisting || currentValue == null)
            {
                iP[paramIndex] = value;
                return value;
			} else
			{
                return currentValue;
			}
        }

        /// <summary>
        /// Stored in radians: RotateMe wraps it into [0, 2π), and GetMW_BLOresult converts it to
        /// degrees.
        /// </summary>
        public double Nest_RotationZ
        {
            get { return Convert.ToDouble(GetParameter(WorkConstants.Nest_RotationZ)); }
            set { SetParameter(WorkConstants.Nest_RotationZ, value); }
        }
        /// <summary>
        /// Both values pass through ToString before Convert, so numeric strings are accepted as
        /// well. When engine type 0 is 1, b is replaced by rotation Z in degrees; for example π/2
        /// gives 90.
        /// </summary>
        public void GetMW_BLOresult(ref float a, ref float b)
        {
            a = Convert.ToSingle(this.iP[WorkConstants.C_AbloMW].ToString());
            b = Convert.ToSingle(this.iP[WorkConstants.C_BbloMW].ToString());
            if (EngineSets.GetEngineTyp(0) == 1)
            {
                b = Convert.ToSingle(Convert.ToDouble(this.iP[WorkConstants.Nest_RotationZ]) * 180.0 / Calc.Pi());
            }
        }

        /// <summary>
        /// Returns translation Y when engine type 0 is 4 and the CrescentHolder4 setting equals 1,
        /// otherwise translation X. Conversion errors are traced and 0 is returned.
        /// </summary>
        public float GetLinkestDist()
        {
            float result = 0f;
            try
            {
                if (EngineSets.GetEngineTyp(0) == 4 && Convert.ToDouble(GlobalV.S[ParameterAddresses.HK.Set.CrescentHolder4].GetVal()) == 1.0)
                {
                    result = Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationY]);
                }
                else
                {
                    result = Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationX]);
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
            return result;
        }

        /// <summary>
        /// VX and VY are zeroed first and stay 0 when HoldSTLZeroPoint returns 1 or Direction is
        /// neither 2 nor 4. Otherwise the odd-indexed PathWV points are moved through the full work
        /// matrix, and their X and Y extremes give an offset that centres the path in Y and puts it
        /// 1 unit past one X edge.
        /// </summary>
        public void GetPointForAutoplace(byte Direction, ref float VX, ref float VY, Blank blank)
        {
            float[,] tm = null;
            short showPS = 0;
            Work.PathPoint[] P = new Work.PathPoint[5];
            VX = 0f;
            VY = 0f;
            if (Material.HoldSTLZeroPoint((int)blank.GetMaterialID(-1, true), Convert.ToInt32(blank.GetBlankID())) != 1)
            {
                this.SendTransMatrix(ref tm, 0, 0, false);
                Work.PathPoint[] Ps = new Work.PathPoint[1];
                // Takes indexes 1, 3, 5 and so on, copying each point into Ps before transforming
                // it so PathWV itself is left unchanged.
                for (int i = 1; i < this.PathWV.Length; i += 2)
                {
                    showPS += 1;
                    Array.Resize<Work.PathPoint>(ref Ps, (int)(showPS + 1));
                    Ps[(int)showPS] = this.PathWV[i];
                    World3D.Instance.TransformPoint(ref Ps[(int)showPS].X, ref Ps[(int)showPS].Y, ref Ps[(int)showPS].Z, ref tm, 0f, 0f, 0f);
                }
                // On the first point (j == 1) all four extremes are seeded. P[1] and P[3] hold the
                // largest and smallest Y, and P[2] and P[4] hold the largest and smallest X.
                for (int j = 1; j < Ps.Length; j++)
                {
                    if (j == 1 || Ps[j].Y > P[1].Y)
                    {
                        P[1] = Ps[j];
                    }
                    if (j == 1 || Ps[j].Y < P[3].Y)
                    {
                        P[3] = Ps[j];
                    }
                    if (j == 1 || Ps[j].X > P[2].X)
                    {
                        P[2] = Ps[j];
                    }
                    if (j == 1 || Ps[j].X < P[4].X)
                    {
                        P[4] = Ps[j];
                    }
                }
                // Example with X from -3 to 5 and Y from 2 to 6: direction 4 gives VX = -5 - 1 =
                // -6 and VY = -4, and direction 2 gives VX = 3 + 1 = 4 with the same VY.
                if ((int)Direction == 4)
                {
                    VX = P[2].X * -1f - 1f;
                    VY = (P[1].Y + P[3].Y) / -2f;
                }
                else
                {
                    if ((int)Direction == 2)
                    {
                        VX = P[4].X * -1f + 1f;
                        VY = (P[1].Y + P[3].Y) / -2f;
                    }
                }
            }
        }
        public void SetIsFrontToothCavity(short CNr, byte IsFrontTooth)
        {
            if ((int)CNr >= this.IsFrontToothCavity.Length)
            {
                Array.Resize<byte>(ref this.IsFrontToothCavity, (int)(CNr + 1));
            }
            this.IsFrontToothCavity[(int)CNr] = IsFrontTooth;
        }
        /// <summary>
        /// Cavities that were never set, and negative numbers, read as 0 instead of throwing.
        /// </summary>
        public byte GetIsFrontToothCavity(short CNr)
        {
            byte result;
            if ((int)CNr >= this.IsFrontToothCavity.Length || CNr < 0)
            {
                result = 0;
            }
            else
            {
                result = this.IsFrontToothCavity[(int)CNr];
            }
            return result;
        }
        /// <summary>
        /// Empties all three paths, leaving only their placeholder slots.
        /// </summary>
        public void ResetWV()
        {
            this.PathWV = new Work.PathPoint[1];
            this.PathWS = new Work.PathPoint[1];
            ResetOpenArea();
        }

        public void ResetOpenArea()
        {
            this.PathOpenArea = new Work.PathPoint[1];
        }

        /// <summary>
        /// Greater than 1 because slot 0 is a placeholder, so at least one real point is required.
        /// </summary>
        public bool HasOpenArea()
        {
            return PathOpenArea.Length > 1;
        }

        public void GetPosition(ref float X, ref float Y)
        {
            X = Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationX]);
            Y = Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationY]);
        }
        /// <summary>
        /// Stores x and Y, then clamps each into the print area from GlobalV.P. For example, with
        /// PrintAreaXs 0 and PrintAreaXe 100, x = -5 becomes 0 and x = 120 becomes 100. The lower
        /// bound is checked first, so the upper bound wins if the two overlap. Clamped values are
        /// stored as double and unclamped ones as float.
        /// </summary>
        public void SetPosition(float x, float Y)
        {
            this.iP[WorkConstants.Nest_TranslationX] = x;
            this.iP[WorkConstants.Nest_TranslationY] = Y;
            if (Convert.ToDouble(this.iP[WorkConstants.Nest_TranslationX]) < Convert.ToDouble(GlobalV.P[HK.Grafic.PrintAreaXs].GetVal()))
            {
                this.iP[WorkConstants.Nest_TranslationX] = Convert.ToDouble(GlobalV.P[HK.Grafic.PrintAreaXs].GetVal());
            }
            if (Convert.ToDouble(this.iP[WorkConstants.Nest_TranslationX]) > Convert.ToDouble(GlobalV.P[HK.Grafic.PrintAreaXe].GetVal()))
            {
                this.iP[WorkConstants.Nest_TranslationX] = Convert.ToDouble(GlobalV.P[HK.Grafic.PrintAreaXe].GetVal());
            }
            if (Convert.ToDouble(this.iP[WorkConstants.Nest_TranslationY]) < Convert.ToDouble(GlobalV.P[HK.Grafic.PrintAreaYs].GetVal()))
            {
                this.iP[WorkConstants.Nest_TranslationY] = Convert.ToDouble(GlobalV.P[HK.Grafic.PrintAreaYs].GetVal());
            }
            if (Convert.ToDouble(this.iP[WorkConstants.Nest_TranslationY]) > Convert.ToDouble(GlobalV.P[HK.Grafic.PrintAreaYe].GetVal()))
            {
                this.iP[WorkConstants.Nest_TranslationY] = Convert.ToDouble(GlobalV.P[HK.Grafic.PrintAreaYe].GetVal());
            }
        }

        /// <summary>
        /// Wraps into [0, 2π). For example, 6.0 plus 0.5 gives about 0.217, and 0 minus 0.5 gives
        /// -0.5 % 2π = -0.5, which then becomes about 5.783.
        /// </summary>
        public void RotateMe(float Anglestep = 0)
        {
            double n = (Convert.ToDouble(iP[WorkConstants.Nest_RotationZ]) + Anglestep) % 6.2831853071795862;
            if (n < 0.0)
            {
                n += 6.2831853071795862;
            }
            iP[WorkConstants.Nest_RotationZ] = n;
        }

        public void SaveInASC(Dictionary<String, Object> jsonDict, List<Dictionary<string, object>> drops, Blank blank)
        {
            // Refreshes both remove-bar flags before they are written, so the saved values match
            // the current bars and material.
            iP[WorkConstants.Nest_HaveRemoveBar1] = WorkHasRemoveBar(1, blank.GetMaterialID(-1, true));
			iP[WorkConstants.Nest_HaveRemoveBar2] = WorkHasRemoveBar(2, blank.GetMaterialID(-1, true));
			var names = typeof(WorkConstants).GetProperties();
			// The property at position index supplies the JSON key (its name) and the slot to read
			// (its value, refNumber). DBNull slots are left out.
			for (short index = 0; index < iP.Length; index++)
			{
                if (iP[index] is DBNull) continue;
                var name = names[index].Name;
				var refNumber = Convert.ToInt32(names[index].GetValue(name));
                object valueToWrite;
                double doubleValue;

				// A numeric value such as 1.2346 is written as Math.Round(1234.6) = 1235.
				// ReadJsonParameters divides by 1000 when reading it back.
				if (Double.TryParse(Convert.ToString(iP[refNumber]), out doubleValue)) // Jegen Rundungsfehler
				{
                    valueToWrite = Math.Round(Convert.ToDouble(iP[refNumber]) * 1000);
				} else if (refNumber == WorkConstants.MinCClampPointX || refNumber == WorkConstants.MinCClampPointY ||
                           refNumber == WorkConstants.MaxCClampPointX || refNumber == WorkConstants.MaxCClampPointY)
				{
                    // The four C-clamp point entries are written as an empty string when null;
                    // every other null is written as 0.
                    valueToWrite = iP[refNumber] ?? "";
				} else
				{
                    valueToWrite = (iP[refNumber] ?? 0);
				}
				jsonDict[name] = valueToWrite;
			}
			// Starts at 1 to skip the placeholder drop. Each record also carries the work index so
			// records from several works can share one list.
			for (short i = 1; i < this.Drop.Length; i++)
			{
				drops.Add(new Dictionary<string, object>()
					{
						{ "W", 	Convert.ToInt32(GetParameter(WorkConstants.Nest_Windex)) },
						{ "X",  Math.Round(this.Drop[i].X * 1000.0, 0) },
                        { "Y",  Math.Round(this.Drop[i].Y * 1000.0, 0) },
                        { "D0", Math.Round(this.Drop[i].Diameter0 * 1000.0, 0) },
                        { "D1", Math.Round(this.Drop[i].Diameter1 * 1000.0, 0) }
					}
				);
			}
			try
			{
				// Both main paths are always written. The open area file is written only when
				// MinCClampPointX parses as a float, which is the same test ReadPath uses before
				// loading it. File errors are traced and not rethrown.
				this.SavePath(ref this.PathWV, blank.GetWFolname(this) + "PW.pth");
				this.SavePath(ref this.PathWS, blank.GetWFolname(this) + "PS.pth");
                if (float.TryParse(GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out float valx))
				{
					this.SavePath(ref this.PathOpenArea, blank.GetWFolname(this) + "OpenArea.pth");
				}
			}
			catch (Exception e)
			{
                ExceptionHandler.TraceException(e);
			}
		}
        /// <summary>
        /// File layout: an Int32 point count equal to Length - 1, followed by X, Y, Z floats and a
        /// type byte per point. Slot 0 is not written, and ReadPath restores it as an empty slot.
        /// </summary>
        private void SavePath(ref Work.PathPoint[] P, string FN)
        {
            using (BinaryWriter binaryWriter = new BinaryWriter(File.Open(FN, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write)))
            {
                int lastIndex = P.Length - 1;
                binaryWriter.Write(lastIndex);
                for (int i = 1; i <= lastIndex; i++)
                {
                    binaryWriter.Write(P[i].X);
                    binaryWriter.Write(P[i].Y);
                    binaryWriter.Write(P[i].Z);
                    binaryWriter.Write(P[i].TypOfPathPoint);
                }
            }
        }

        /// <summary>
        /// Copies include the placeholder slot 0, which the contour consumers expect.
        /// </summary>
        public void CopyContours()
        {
            ExternalContourWS = new List<PathPoint>(PathWS);
            ExternalContourWV = new List<PathPoint>(PathWV);
        }

        /// <summary>
        /// With no folderName, the folder comes from the blank, or from Nesting when there is no
        /// blank. Otherwise the work folder name parameter and a backslash are appended. A missing
        /// PW.pth or PS.pth ends the call with an exception.
        /// </summary>
        public void ReadPath(string folderName = null, Blank blank = null)
        {
            int pathLength = 0;
            if (folderName == null)
            {
                folderName = blank != null ? blank.GetWFolname(this).ToString() : Nesting.GetWFolname(this).ToString();
            }
            else
            {
                folderName = folderName + this.GetParameter(WorkConstants.Nest_WorkFolderName)?.ToString() + "\\";
            }
            
            using (BinaryReader binaryReader = new BinaryReader(File.Open(folderName + "PW.pth", FileMode.Open, FileAccess.Read)))
            {
                pathLength = binaryReader.ReadInt32();
                // The array gets count + 1 slots so the points land at 1 through count, matching
                // AddToPath indexing.
                this.PathWV = new Work.PathPoint[pathLength + 1];
                for (int i = 1; i <= pathLength; i++)
                {
                    this.PathWV[i].X = binaryReader.ReadSingle();
                    this.PathWV[i].Y = binaryReader.ReadSingle();
                    this.PathWV[i].Z = binaryReader.ReadSingle();
                    this.PathWV[i].TypOfPathPoint = binaryReader.ReadByte();
                }
				ExternalContourWV = new List<PathPoint>(PathWV);
			}
            using (BinaryReader binaryReader2 = new BinaryReader(File.Open(folderName + "PS.pth", FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                pathLength = binaryReader2.ReadInt32();
                this.PathWS = new Work.PathPoint[pathLength + 1];
                for (int j = 1; j <= pathLength; j++)
                {
                    this.PathWS[j].X = binaryReader2.ReadSingle();
                    this.PathWS[j].Y = binaryReader2.ReadSingle();
                    this.PathWS[j].Z = binaryReader2.ReadSingle();
                    this.PathWS[j].TypOfPathPoint = binaryReader2.ReadByte();
                }
                ExternalContourWS = new List<PathPoint>(PathWS);

            }
            // When MinCClampPointX does not parse as a float, or OpenArea.pth is missing,
            // PathOpenArea and ContourWSHole keep their previous contents.
            if (Single.TryParse(GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out float val))
            {
                if (!File.Exists(folderName + "OpenArea.pth"))
                    return;
                using (BinaryReader binaryReader2 = new BinaryReader(File.Open(folderName + "OpenArea.pth", FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    pathLength = binaryReader2.ReadInt32();
                    this.PathOpenArea = new Work.PathPoint[pathLength + 1];
                    for (int j = 1; j <= pathLength; j++)
                    {
                        this.PathOpenArea[j].X = binaryReader2.ReadSingle();
                        this.PathOpenArea[j].Y = binaryReader2.ReadSingle();
                        this.PathOpenArea[j].Z = binaryReader2.ReadSingle();
                        this.PathOpenArea[j].TypOfPathPoint = binaryReader2.ReadByte();
                    }
                }
                ContourWSHole = new List<PathPoint>(PathOpenArea);
            }
        }
        /// <summary>
        /// Resizes Drop to exactly index + 1, so adding index 2 after index 5 discards entries 3 to
        /// 5. Drops must be added in ascending order starting at 1.
        /// </summary>
        public void AddDrop(short index, float x, float y, float diameter0, float diameter1)
        {
            Array.Resize<Work.DropData>(ref this.Drop, (int)(index + 1));
            this.Drop[(int)index] = new DropData
            {
                X = x,
                Y = y,
                Diameter0 = diameter0,
                Diameter1 = diameter1
            };
        }
        public Work.DropData GetDropData(short index)
        {
            Work.DropData result = this.Drop[(int)index];
            Work.DropData result2 = new DropData
            {
                X = result.X,
                Y = result.Y,
                Diameter0 = result.Diameter0,
                Diameter1 = result.Diameter1
            };
            return result2;
        }
        /// <summary>
        /// Length - 1 because slot 0 is the placeholder, so a fresh or reset work reports 0.
        /// </summary>
        public short DropCount()
        {
            return (short)(this.Drop.Length - 1);
        }
        public void ResetDrop()
        {
            this.Drop = new Work.DropData[1];
        }
        /// <summary>
        /// Replaces ImPa with a new array of the same length as iP. Element references are copied,
        /// not the objects they point to.
        /// </summary>
        public void SendParameters(ref object[] ImPa)
        {
            ImPa = new object[this.iP.Length];
            for (int i = 0; i < iP.Length; i++)
            {
                ImPa[i] = iP[i];
            }
        }
        /// <summary>
        /// A tilt flag of 0 selects ZheightBLO0; any other value selects ZheightBLO1.
        /// </summary>
        public float CalcZheight()
        {
            float result;
            if (Convert.ToDouble(this.iP[WorkConstants.Imp_IsWorkTilted]) == 0.0)
            {
                result = Convert.ToSingle(this.iP[WorkConstants.Imp_ZheightBLO0]);
            }
            else
            {
                result = Convert.ToSingle(this.iP[WorkConstants.Imp_ZheightBLO1]);
            }
            return result;
        }
        public void SetGrindBarNode(float x, float Y, float Z, float Direction)
        {
            this.mGrindBar[1] = x;
            this.mGrindBar[2] = Y;
            this.mGrindBar[3] = Z;
            this.mGrindBar[4] = Direction;
        }
        /// <summary>
        /// Looks up the blank's reference point at the index stored in Nest_NodeCountMXB and
        /// converts its Z value to a byte. Convert.ToByte rounds the value and throws outside the
        /// range 0 to 255.
        /// </summary>
        public byte GetRefPointDirection()
        {
            P3D[] P = null;
            Material.GetRefPointsOfBlank(Nesting.GetShapes(), out P, 1, 0f, 0, true);
            return Convert.ToByte(P[(int)Convert.ToInt16(this.iP[WorkConstants.Nest_NodeCountMXB])].Z);
        }
        public void GetGrindBarNode(ref float x, ref float Y, ref float Z, ref byte Direction)
        {
            x = this.mGrindBar[1];
            Y = this.mGrindBar[2];
            Z = this.mGrindBar[3];
            // Math.Round rounds halves to even, so a stored 2.5 comes back as 2 and 3.5 as 4.
            Direction = (byte)Math.Round((double)this.mGrindBar[4]);
        }
        public void ClearColPoints()
        {
            this.Cp = new Work.ColPointWork[1];
        }
        public void AddColPoint(float X, float Y, float Z, byte Typ)
        {
            // Grows the array by one slot per point, copying the existing entries each time.
            Array.Resize<Work.ColPointWork>(ref this.Cp, this.Cp.Length + 1);
            this.Cp[this.Cp.Length - 1].x = X;
            this.Cp[this.Cp.Length - 1].Y = Y;
            this.Cp[this.Cp.Length - 1].Z = Z;
            this.Cp[this.Cp.Length - 1].Typ = Typ;
        }
        /// <summary>
        /// Returns 0 while Cp is still null, that is, before ClearColPoints has run.
        /// </summary>
        public int NumColPoints()
        {
            int result = 0;
            try
            {
                if (this.Cp != null)
                {
                    result = this.Cp.Length - 1;
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.TraceException(e);
            }
            return result;
        }
        /// <summary>
        /// Valid indexes run from 1 to NumColPoints().
        /// </summary>
        public void SendColPoint(int C, ref float x, ref float Y, ref float Z, ref byte Typ)
        {
            x = this.Cp[C].x;
            Y = this.Cp[C].Y;
            Z = this.Cp[C].Z;
            Typ = this.Cp[C].Typ;
        }
        /// <summary>
        /// With onlyTilt, only rotations X and Y are used. Otherwise SkipVzXYRot 0 uses all six
        /// values, 1 uses X/Y translation and Z rotation, and 2 uses translation without rotation.
        /// Any other value leaves TM as it was passed in.
        /// </summary>
        public void SendTransMatrix(ref float[,] TM, byte Revers = 0, byte SkipVzXYRot = 0, bool onlyTilt = false)
        {
            if (onlyTilt)
            {
                World3D.Instance.GetTransMatrix(0f, 0f, 0f, Convert.ToSingle(this.iP[WorkConstants.Nest_RotationX]), Convert.ToSingle(this.iP[WorkConstants.Nest_RotationY]), 0, ref TM, Revers);
                return;
            }
            if (SkipVzXYRot == 0)
            {
                World3D.Instance.GetTransMatrix(Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationX]), Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationY]), Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationZ]), Convert.ToSingle(this.iP[WorkConstants.Nest_RotationX]), Convert.ToSingle(this.iP[WorkConstants.Nest_RotationY]), Convert.ToSingle(this.iP[WorkConstants.Nest_RotationZ]), ref TM, Revers);
            }
            else
            {
                if (SkipVzXYRot == 1)
                {
                    World3D.Instance.GetTransMatrix(Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationX]), Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationY]), 0f, 0f, 0f, Convert.ToSingle(this.iP[WorkConstants.Nest_RotationZ]), ref TM, Revers);
                }
                else
                {
                    if (SkipVzXYRot == 2)
                    {
                        World3D.Instance.GetTransMatrix(Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationX]), Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationY]), Convert.ToSingle(this.iP[WorkConstants.Nest_TranslationZ]), 0f, 0f, 0f, ref TM, Revers);
                    }
                }
            }
        }
        /// <summary>
        /// rotationType 0, 1 and 2 put transformationValue in the fourth, fifth and sixth numeric
        /// argument; 3, 4 and 5 put it in the first, second and third. Other values leave TM
        /// unchanged.
        /// </summary>
        public void SendTransLocalMatrix(ref float[,] TM, byte Revers, int rotationType, float transformationValue)
        {
            if (rotationType == 0)
            {
                World3D.Instance.GetTransLocalMatrix(this, 0, 0, 0, transformationValue, 0, 0, ref TM, Revers);
            }
            else
            {
                if (rotationType == 1)
                {
                    World3D.Instance.GetTransLocalMatrix(this, 0, 0, 0, 0, transformationValue, 0, ref TM, Revers);
                }
                else
                {
                    if (rotationType == 2)
                    {
                        World3D.Instance.GetTransLocalMatrix(this, 0, 0, 0, 0, 0, transformationValue, ref TM, Revers);
                    }
                    else
                    {
                        if (rotationType == 3)
                        {
                            World3D.Instance.GetTransLocalMatrix(this, transformationValue, 0, 0, 0, 0, 0, ref TM, Revers);
                        }
                        else
                        {
                            if (rotationType == 4)
                            {
                                World3D.Instance.GetTransLocalMatrix(this, 0, transformationValue, 0, 0, 0, 0, ref TM, Revers);
                            }
                            else
                            {
                                if (rotationType == 5)
                                {
                                    World3D.Instance.GetTransLocalMatrix(this, 0, 0, transformationValue, 0, 0, 0, ref TM, Revers);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// PathID 1 targets PathWV, 2 targets PathWS, and any other value targets PathOpenArea. The
        /// point is appended after the last slot, so the first point lands at index 1.
        /// </summary>
        public void AddToPath(float x, float Y, float Z, byte PathID, byte TypOfPathPoint = 0)
        {
            if (PathID == 1)
            {
                Array.Resize<Work.PathPoint>(ref this.PathWV, this.PathWV.Length + 1);
                this.PathWV[this.PathWV.Length - 1].X = x;
                this.PathWV[this.PathWV.Length - 1].Y = Y;
                this.PathWV[this.PathWV.Length - 1].Z = Z;
                this.PathWV[this.PathWV.Length - 1].TypOfPathPoint = TypOfPathPoint;
            }
            else
            {
                if (PathID == 2)
                {
                    Array.Resize<Work.PathPoint>(ref this.PathWS, this.PathWS.Length + 1);
                    this.PathWS[this.PathWS.Length - 1].X = x;
                    this.PathWS[this.PathWS.Length - 1].Y = Y;
                    this.PathWS[this.PathWS.Length - 1].Z = Z;
                    this.PathWS[this.PathWS.Length - 1].TypOfPathPoint = TypOfPathPoint;
                }
                else
                {
                    Array.Resize<Work.PathPoint>(ref this.PathOpenArea, this.PathOpenArea.Length + 1);
                    this.PathOpenArea[this.PathOpenArea.Length - 1].X = x;
                    this.PathOpenArea[this.PathOpenArea.Length - 1].Y = Y;
                    this.PathOpenArea[this.PathOpenArea.Length - 1].Z = Z;
                    this.PathOpenArea[this.PathOpenArea.Length - 1].TypOfPathPoint = TypOfPathPoint;
                }
            }
        }
        /// <summary>
        /// Uses the same PathID mapping as AddToPath and subtracts the placeholder slot.
        /// </summary>
        public int NumPathElements(byte PathID)
        {
            int result = 0;
            if (PathID == 1)
            {
                result = this.PathWV.Length - 1;
            }
            else
            {
                if (PathID == 2)
                {
                    result = this.PathWS.Length - 1;
                }
                else
                {
                    result = this.PathOpenArea.Length - 1;
                }
            }
            return result;
        }
        /// <summary>
        /// Pindex must lie between 1 and NumPathElements(PathID); index 0 returns the empty
        /// placeholder.
        /// </summary>
        public void SendPathPoint(byte PathID, int Pindex, ref float x, ref float Y, ref float Z, ref byte TypOfPoint)
        {
            if (PathID == 1)
            {
                x = this.PathWV[Pindex].X;
                Y = this.PathWV[Pindex].Y;
                Z = this.PathWV[Pindex].Z;
                TypOfPoint = this.PathWV[Pindex].TypOfPathPoint;
            }
            else
            {
                if (PathID == 2)
                {
                    x = this.PathWS[Pindex].X;
                    Y = this.PathWS[Pindex].Y;
                    Z = this.PathWS[Pindex].Z;
                    TypOfPoint = this.PathWS[Pindex].TypOfPathPoint;
                }
                else
                {
                    x = this.PathOpenArea[Pindex].X;
                    Y = this.PathOpenArea[Pindex].Y;
                    Z = this.PathOpenArea[Pindex].Z;
                    TypOfPoint = this.PathOpenArea[Pindex].TypOfPathPoint;
                }
            }
        }
        /// <summary>
        /// The bar is removed from the dictionary of its own Work (bar.Work), but the file path is
        /// built from this work's WorkFolder. For example, root\W1\ is trimmed to root\W1, and the
        /// file is deleted from root.
        /// </summary>
        public void DelBar(Steg3D bar)
        {
            bar.SG.Deleted = 1;
            World3D.Instance.SetBarVis(bar.WorldId, 0);
            bar.Work.GetBars().Remove(bar.WorldId);
            string trimmedWorkFolder = this.WorkFolder.Substring(0, this.WorkFolder.Length - 1);
            string barFileName = bar.GetBarFileName();
            File.Delete(trimmedWorkFolder.Substring(0, trimmedWorkFolder.LastIndexOf("\\")) + "\\" + barFileName);
        }



        /// <summary>
        /// Every bar is marked deleted and hidden. With allowRecovery, a shallow copy of the
        /// dictionary is kept in savedBars and the files stay on disk, so RecoverBarFromCache can
        /// show the same Steg3D objects again. Without it, the files are deleted and savedBars is
        /// left as it was.
        /// </summary>
        public void RemoveBarsFromWork(bool allowRecovery = false)
        {
            if (allowRecovery)
            {
                this.savedBars = new Dictionary<short, Steg3D>(this.bars);
            }
            foreach (KeyValuePair<short, Steg3D> current in this.GetBars())
            {
                Steg3D value = current.Value;
                value.SG.Deleted = 1;
                World3D.Instance.SetBarVis(value.WorldId, 0);
            }
            if (!allowRecovery)
            {
                // Must run before bars is replaced, because DestroyBarFiles walks the current
                // dictionary.
                this.DestroyBarFiles();
            }
            this.bars = new Dictionary<short, Steg3D>();
        }
        /// <summary>
        /// savedBars is always set to null afterwards, so a second recovery has nothing to restore
        /// and keeps the bars as they are. Errors during recovery are swallowed.
        /// </summary>
        public void RecoverBarFromCache()
        {
            try
            {
                // When savedBars is null, the current bars stay and are still marked undeleted and
                // shown.
                this.bars = this.savedBars ?? this.bars;
                foreach (KeyValuePair<short, Steg3D> current in this.GetBars())
                {
                    Steg3D value = current.Value;
                    value.SG.Deleted = 0;
                    World3D.Instance.SetBarVis(value.WorldId, 1);
                }
            }
            catch
            {
            }
            finally
            {
                this.savedBars = null;
            }
        }
        public short BarCount()
        {
            return (short)this.bars.Count;
        }
        /// <summary>
        /// Returns the live dictionary, not a copy; DelBar removes entries through it.
        /// </summary>
        public Dictionary<short, Steg3D> GetBars()
        {
            return this.bars;
        }

        /// <summary>
        /// The list follows the dictionary's enumeration order, which is the same order
        /// GetBarVisList fills its positions in.
        /// </summary>
        public List<Steg3D> GetBarsAsList()
        {
            return new List<Steg3D>(this.bars.Values);
        }
        /// <summary>
        /// V gets one slot per bar plus an unused slot 0. It stays all zeros unless GlobalV.Mp
        /// exists and has a loaded work. A deleted bar gets 0; any other bar gets 1 unless
        /// Nest_MMill is above 1. For example, with Nest_MMill at 2 every bar is hidden.
        /// </summary>
        public void GetBarVisList(ref byte[] V)
        {
            V = new byte[this.bars.Count + 1];
            if (GlobalV.Mp != null && GlobalV.Mp.HasLoadedWork())
            {
                short barIndex = 1;
                foreach (Steg3D current in this.GetBars().Values)
                {
                    if (current.SG.Deleted == 1)
                    {
                        V[barIndex] = 0;
                    }
                    else
                    {
                        V[barIndex] = 1;
                        short num2 = Convert.ToInt16(this.GetParameter(WorkConstants.Nest_MMill));
                        short num3 = 1;
                        if (current.SG.Wie > 0)
                        {
                            num3 = Convert.ToInt16(this.GetParameter(WorkConstants.Nest_MMill));
                        }
                        if (num2 > 1 || num3 > 1)
                        {
                            V[barIndex] = 0;
                        }
                    }
                    barIndex += 1;
                }
            }
        }
        /// <summary>
        /// Pairs visibility entries with bars by position, which relies on both collections being
        /// built from the same dictionary enumeration.
        /// </summary>
        public void RefreshBarView(short workIndex)
        {
            byte[] visibility = null;
            this.GetBarVisList(ref visibility);
            List<Steg3D> barsAsList = GetBarsAsList();
            // visibility has one more entry than there are bars, so the list index is barIndex - 1.
            for (short barIndex = 1; barIndex < visibility.Length; barIndex += 1)
            {
                World3D.Instance.SetBarVis(barsAsList[(int)(barIndex - 1)].WorldId, visibility[(int)barIndex]);
            }
        }
        public void ClearBars()
        {
            this.bars = new Dictionary<short, Steg3D>();
        }
        public bool HasBar()
        {
            return this.GetBars().Values.Any((Steg3D bar) => bar.SG.Deleted == 0);
        }
        /// <summary>
        /// Returns true when every non-deleted bar has Remove equal to 2, and also when there are
        /// no non-deleted bars at all.
        /// </summary>
        public bool HasOnlyType3Bars()
        {
            foreach (Steg3D current in this.GetBars().Values)
            {
                if (current.SG.Deleted == 0 && current.SG.Remove != 2)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Checks the bars of every work from 1 to CountWorks. The result is 1 when a non-deleted
        /// bar starts at this work (WIS) and has a non-zero Wie, or ends at this work (Wie) and has
        /// a non-zero WIS. For example, with work index 3, a bar with WIS 3 and Wie 5 qualifies.
        /// </summary>
        public byte WHasDoubleBar()
        {
            byte result = 0;
            short workIndex = short.Parse(this.GetParameter(WorkConstants.Nest_Windex).ToString());
            List<Steg3D> list = new List<Steg3D>();
            short workNumber = 1;
            while (workNumber <= GlobalV.Mp.CountWorks())
            {
                foreach (KeyValuePair<short, Steg3D> current in GlobalV.Mp.SendWork(workNumber).GetBars())
                {
                    list.Add(current.Value);
                }
                workNumber += 1;
            }
            foreach (Steg3D current2 in list)
            {
                if (current2.SG.Deleted == 0)
                {
                    bool isDoubleBar = current2.SG.WIS == workIndex && current2.SG.Wie != 0;
                    if (!isDoubleBar)
                    {
                        isDoubleBar = (current2.SG.WIS != 0 && current2.SG.Wie == workIndex);
                    }
                    if (isDoubleBar)
                    {
                        result = 1;
                        return result;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns 1 only when the key exists, the bar's WorldId equals the key, its WIS equals
        /// this work's index, and it is not deleted.
        /// </summary>
        public byte BarBelongsToWork(short S)
        {
            short workIndex = short.Parse(this.GetParameter(WorkConstants.Nest_Windex).ToString());
            Dictionary<short, Steg3D> bars = this.GetBars();
            if (bars.ContainsKey(S))
            {
                Steg3D steg3D = bars[S];
                if (steg3D != null && steg3D.WorldId == S && steg3D.SG.WIS == workIndex && steg3D.SG.Deleted == 0)
                {
                    return 1;
                }
            }
            return 0;
        }
        /// <summary>
        /// The bar check matches any bar whose Deleted is not 1, so other Deleted values still
        /// count. When no bar matches, a material with a fixed bar still yields 1.
        /// </summary>
        public short WorkHasRemoveBar(short RemIndex, short materialID)
        {
            short result = 0;
            foreach (Steg3D current in this.GetBars().Values)
            {
                if ((int)current.SG.Remove == (int)RemIndex && current.SG.Deleted != 1)
                {
                    result = 1;
                    return result;
                }
            }
            if (Material.MaterialHasFixBar(materialID) == 1)
            {
                result = 1;
            }
            return result;
        }
        /// <summary>
        /// Picks the PS point with the smallest X, starting at index 1. If PS holds only its
        /// placeholder, slot 0 is returned.
        /// </summary>
        public void SendPosForLabel(ref float x, ref float Y)
        {
            int leftmostIndex = 0;
            for (int i = 1; i < this.WP.PS.Length; i += 1)
            {
                if (i == 1 || this.WP.PS[i].X < this.WP.PS[leftmostIndex].X)
                {
                    leftmostIndex = i;
                }
            }
            x = this.WP.PS[leftmostIndex].X;
            Y = this.WP.PS[leftmostIndex].Y;
        }
        public bool CanMergeFT()
        {
            return File.Exists(GetParameter(WorkConstants.JobOutputFolder).ToString() + "\\FT.stl");
        }

        /// <summary>
        /// Picks one contour, turns it into a 2D outline and extrudes it by the blank's height
        /// along +Z. Each point from index 1 is transformed with Z set to 0, and consecutive points
        /// are joined, so n points give n - 1 segments. No segment is added from the last point
        /// back to the first.
        /// </summary>
        public Meshd ExtrudeMeshFromContour(ContourType contourType, float[,] transformMatrix, Blank blank = null, bool isCClamp = false)
        {
            Point2d<double> p1 = null;
            Point2d<double> p2 = null;
            Contour2d contour = new Contour2d();
            Line2d l;
            List<Contour2d> modelingList = new List<Contour2d>();
            blank = blank == null ? Nesting.GetBlank() : blank;

            List<PathPoint> contourPath;
            // For WorkSpace, a C-clamp uses a copy of PathOpenArea. When the chosen list is null,
            // an empty millimetre mesh is returned.
            if (contourType == ContourType.WorkSpace)
            {
                if (isCClamp)
                {
                    contourPath = new List<PathPoint>(PathOpenArea);
                }
                else
                {
                    contourPath = ExternalContourWS;
                }
                if (contourPath == null)
                {
                    return new Meshd(Unit.mm); 
                }
            }
            else if (contourType == ContourType.WorkV)
            {
                contourPath = ExternalContourWV;
            }
            else
            {
                contourPath = ContourWSHole;
            }
            
            for (int i = 1; i < contourPath.Count; i++)
            {
                var insertX = contourPath[i].X;
                var insertY = contourPath[i].Y;
                var z = 0f;
                // The translation is passed explicitly from the matrix's fourth column, elements
                // [0,3], [1,3] and [2,3].
                World3D.Instance.TransformPoint(ref insertX, ref insertY, ref z, ref transformMatrix, transformMatrix[0, 3], transformMatrix[1, 3], transformMatrix[2, 3]);
                if (p1 == null)
                {
                    p1 = new Point2d<double>(insertX, insertY);
                }
                else
                {
                    p2 = new Point2d<double>(insertX, insertY);
                    l = new Line2d(p1, p2);
                    contour.Add(l);
                    p1 = p2;
                }
            }
            modelingList.Add(contour);
            return MeshHelper.ExtrudeContour(blank.GetHeight(), 1, new Vectord(0, 0, 1), 0.1, 1, Unit.mm, modelingList.ToArray());
        }
        #region "Werkzeuge"
        /// <summary>
        /// Maps each tool parameter index to its name and builds a new dictionary on every call.
        /// With index initializers, a duplicate key overwrites the earlier entry instead of
        /// throwing.
        /// </summary>
        public static Dictionary<int, string> GetAllToolParameters()
        {
            return new Dictionary<int, string>
            {
                [WorkConstants.Roughing_Tool_2_5mm] = "Roughing_Tool_2_5mm",

                // Kronenwerkzeuge
                [WorkConstants.OcclusalSurfacesTool_0_3mm] = "OcclusalSurfacesTool_0_3mm",
                [WorkConstants.OcclusalSurfacesTool_0_6mm] = "OcclusalSurfacesTool_0_6mm",
                [WorkConstants.BasalSurfacesTool_0_6mm] = "BasalSurfacesTool_0_6mm",
                [WorkConstants.CavitiesTool_0_6mm] = "CavitiesTool_0_6mm",
                [WorkConstants.InlaysTool_0_6mm] = "InlaysTool_0_6mm",
                [WorkConstants.VeneersTool_0_6mm] = "VeneersTool_0_6mm",

                // Stegwerkzeuge
                [WorkConstants.DrillingSurfacesTool_1_5mm] = "DrillingSurfacesTool_1_5mm",
                [WorkConstants.DrillingSurfacesTool_1_2mm] = "DrillingSurfacesTool_1_2mm",
                [WorkConstants.DrillingSurfacesTool_0_6mm] = "DrillingSurfacesTool_0_6mm",
                [WorkConstants.DrillingSurfacesTool_0_5mm] = "DrillingSurfacesTool_0_5mm",
                [WorkConstants.AttachmentSurfacesTool_1_2mm] = "AttachmentSurfacesTool_1_2mm",
                [WorkConstants.AttachmentSurfacesTool_0_6mm] = "AttachmentSurfacesTool_0_6mm",

                // C-Klammerwerkzeug
                [WorkConstants.CClampTool_0_3mm] = "CClampTool_0_3mm",
                [WorkConstants.CClampTool_0_6mm] = "CClampTool_0_6mm"
			};
        }
        #endregion
        /// <summary>
        /// Deletes the work folder first and then the bar files in its parent folder, which still
        /// needs WorkFolder to build their paths.
        /// </summary>
        public void Destroy()
        {
            Transfer.KillFolder(WorkFolder);
            DestroyBarFiles();
        }

        /// <summary>
        /// Bar files live in the parent of WorkFolder; the trailing backslash is trimmed before the
        /// last separator is searched for.
        /// </summary>
        private void DestroyBarFiles()
        {
            var workFolderToDelete = WorkFolder.Substring(0, WorkFolder.Length - 1);
            foreach (Steg3D bar in bars.Values)
            {
                var barFileName = bar.GetBarFileName();
                File.Delete(workFolderToDelete.Substring(0, workFolderToDelete.LastIndexOf("\\")) + "\\" + barFileName);
            }
        }
    }
}
