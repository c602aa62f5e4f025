using System;
using DentalCAM.Localization;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
	/// <summary>
	/// Finds regions of the grid that are enclosed by higher material in every direction. Each
	/// region gets its own style code Fit + n, then it is widened and its outline smoothed.
	/// </summary>
	public static class GridAnalysis
	{
		public struct CheckStraight
		{
			public PassKritSet[] V;
			public int Xpl;
			public int Ypl;
		}

		private struct PLpoint
		{
			public int X;

			public int Y;
		}

		public struct PassKritSet
		{
			public int dX;

			public int dY;
		}

		/// <summary>
		/// Every region is marked with Fit + n, where n counts up from 1. RoundPL relies on n
		/// running from 1 to the final count.
		/// </summary>
		public static void CheckFitArea(ref Work W, ref OffsetArray<Mill.GridValue> GD, byte Side)
		{
			CheckStraight[] RV = null;
			CheckStraight[] PL = null;
			int Xpl = 0;
			int Ypl = 0;
			ToolCalc.ToolAreaSet[] CA = null;
			CalcMonitor.ShowGrid(ref GD, -10f, 10f);
			// The widening disc has a radius of two grid cells.
			float num2 = MW_DataGen.GetMW_GS(null) * 2f;
			OffsetArray<short> offsetArray;
			float MW_GS = MW_DataGen.GetMW_GS(null);
			ToolCalc.GetToolArea2D(num2, MW_GS, 1, ref CA);
			// Seeds are sampled about every 0.5 mm. For example, a cell size of 0.05 gives
			// round(0.5 / 0.05) = 10 cells.
			short num3 = (short)Math.Round(0.5 / MW_GS);
			// RV holds 24 rays from 2 mm to 7 mm, used to test whether a seed is enclosed. PL
			// holds 36 rays from 2 mm to 13 mm, used to find where the boundary starts.
			CreatePKS(MW_GS, ref RV, 24, 7f, 2f);
			CreatePKS(MW_GS, ref PL, 36, 13f, 2f);
			// A ray only counts as blocked once it meets a point more than 1 mm above the seed.
			float Tmin = 1f;
			short num4 = 0;
			for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i += num3)
			{
				for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j += num3)
				{
					// Only default-style cells with a value are tried. Cells already claimed by a
					// region have a style above Default and are skipped, so no region is filled
					// twice.
					if (GD[i, j].Side[Side].HasValue == 1 && GD[i, j].Side[Side].Style == ParameterAddresses.DfEcode.Default && GD[i, j].Side[Side].NoBar == 1)
					{
						CalcMonitor.PrintPoint(Side, i, j, 250, 250, 250, 2);
						if (CheckIfFit(ref GD, Side, ref RV, Tmin, i, j, ref Xpl, ref Ypl) == 1)
						{
							CalcMonitor.ShowGrid(ref GD, 0f, 10f);
							CalcMonitor.PrintPoint(Side, Xpl, Ypl, 255, 255, 0, 8);
							num4 = (short)(num4 + 1);
							FillFit(ref GD, Side, ref PL, Xpl, Ypl, num4);
						}
					}
				}
			}
			// Widening writes into a copy of the styles. Otherwise cells widened earlier in the
			// same pass would widen again and spread across the whole grid.
			offsetArray = new OffsetArray<short>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
			CalcMonitor.ShowGrid(ref GD, 0f, 10f);
			for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i++)
			{
				for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
				{
					offsetArray[i, j] = GD[i, j].Side[Side].Style;
				}
			}
			for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i++)
			{
				for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
				{
					// Only region codes are widened, meaning styles between Fit and Drilling.
					if (GD[i, j].Side[Side].Style > ParameterAddresses.DfEcode.Fit && GD[i, j].Side[Side].Style < ParameterAddresses.DfEcode.Drilling)
					{
						for (int i2 = 1; i2 < CA.Length; i2++)
						{
							SetMG(i + CA[i2].dX, j + CA[i2].dY, ref offsetArray, GD[i, j].Side[Side].Style);
						}
					}
				}
			}
			for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i++)
			{
				for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
				{
					GD[i, j].Side[Side].Style = offsetArray[i, j];
					if (GD[i, j].Side[Side].Style > ParameterAddresses.DfEcode.Fit)
					{
						CalcMonitor.PrintPoint(Side, i, j, 0, 255, 0);
					}
				}
			}
			RoundPL(ref GD, Side, num4);
		}

		/// <summary>
		/// Targets outside the grid throw, and the exception is traced and ignored. This lets tool
		/// discs hang over the edge.
		/// </summary>
		private static void SetMG(int X, int Y, ref OffsetArray<short> MG, short Style)
		{
			try
			{
				MG[X, Y] = Style;
			}
			catch (Exception ex)
			{
				ExceptionHandler.TraceException(ex);
			}
		}

		/// <summary>
		/// Reports 0 (no value) for coordinates outside the grid, because the exception is traced
		/// and swallowed.
		/// </summary>
		private static byte GridHasValue(ref OffsetArray<Mill.GridValue> GD, byte Side, int X, int Y)
		{
			byte result = 0;
			try
			{
				result = GD[X, Y].Side[Side].HasValue;
			}
			catch (Exception ex)
			{
				ExceptionHandler.TraceException(ex);
			}
			return result;
		}

		/// <summary>
		/// For each ray, finds the index of the first point without a value. The ray whose gap
		/// comes nearest is chosen, and its highest point before that gap becomes the start of the
		/// boundary.
		/// </summary>
		private static byte FindStartingPLPoint(ref OffsetArray<Mill.GridValue> GD, byte Side, int X, int Y, ref CheckStraight[] RV, ref int Xpl, ref int Ypl)
		{
			byte result = 0;
			int[] array = new int[RV.Length];
			for (short num = 1; num < RV.Length; num = (short)(num + 1))
			{
				int num2 = 1;
				while (true)
				{
					if (num2 < RV[num].V.Length)
					{
						int i = X + RV[num].V[num2].dX;
						int num3 = Y + RV[num].V[num2].dY;
						if (GridHasValue(ref GD, Side, i, num3) == 0)
						{
							array[num] = num2;
							CalcMonitor.PrintPoint(Side, i, num3, 255, 255, 255, 2);
							break;
						}
						num2++;
						continue;
					}
					break;
				}
			}
			// Starts at the last index of ray 1, so only gaps that lie closer than that replace
			// it. A value of 0 in array means the ray had no gap.
			array[0] = RV[1].V.Length - 1;
			short num4 = 1;
			for (short num = 1; num < RV.Length; num = (short)(num + 1))
			{
				if (array[0] > array[num] && array[num] > 0)
				{
					array[0] = array[num];
					num4 = num;
				}
			}
			double num5 = 0.0;
			PassKritSet[] v = RV[num4].V;
			for (int num2 = 1; num2 < v.Length; num2++)
			{
				PassKritSet passKritSet = v[num2];
				int i = X + passKritSet.dX;
				int num3 = Y + passKritSet.dY;
				if (GridHasValue(ref GD, Side, i, num3) == 0)
				{
					break;
				}
				// The first point along the ray is always taken. After that, a point is taken only
				// if it is strictly higher.
				if (GD[i, num3].Side[Side].Z > num5 || num2 == 1)
				{
					num5 = (double)GD[i, num3].Side[Side].Z;
					Xpl = i;
					Ypl = num3;
					result = 1;
				}
			}
			return result;
		}

		/// <summary>
		/// Grows the array by one element per point. Element 0 is never used; boundary points start
		/// at index 1.
		/// </summary>
		private static void AddPLPoint(ref int Xpl, ref int Ypl, ref PLpoint[] PL)
		{
			Array.Resize(ref PL, PL.Length + 1);
			PL[PL.Length - 1].X = Xpl;
			PL[PL.Length - 1].Y = Ypl;
			CalcMonitor.PrintPoint(1, Xpl, Ypl, 0, 255, 0, 2);
		}

		/// <summary>
		/// Walks the boundary greedily. Each step goes to the highest neighbour within 0.2 mm that
		/// is not locked, has a value and has a style below Fit. Returns 1 only if the walk closes
		/// on its start. It returns 0 if it runs out of moves first.
		/// </summary>
		private static byte TrackPL(ref OffsetArray<Mill.GridValue> GD, byte Side, ref PLpoint[] PL, int Xm, int Ym)
		{
			byte result = 0;
			ToolCalc.ToolAreaSet[] CA = null;
			ToolCalc.ToolAreaSet[] CLock = null;
			float minvalue = 0.2f;
			ToolCalc.GetToolArea2D(minvalue, MW_DataGen.GetMW_GS(null), 0, ref CA);
			float mW_GS = MW_DataGen.GetMW_GS(null);
			// Cells around the previous point are locked with radius 0.2 mm, so the walk cannot
			// step backwards.
			ToolCalc.GetToolArea2D(minvalue * 1f, mW_GS, 1, ref CLock);
			OffsetArray<byte> Lock = new OffsetArray<byte>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
			while (true)
			{
				short num = 0;
				float num2 = 0f;
				for (short num3 = 1; num3 < CA.Length; num3 = (short)(num3 + 1))
				{
					int num4 = PL[PL.Length - 1].X + CA[num3].dX;
					int num5 = PL[PL.Length - 1].Y + CA[num3].dY;
					if (Lock[num4, num5] == 0)
					{
						CalcMonitor.PrintPoint(Side, num4, num5, 100, 100, 100);
						if (GridHasValue(ref GD, Side, num4, num5) == 1 && GD[num4, num5].Side[Side].Style < ParameterAddresses.DfEcode.Fit && (num == 0 || GD[num4, num5].Side[Side].Z > num2))
						{
							num = num3;
							num2 = GD[num4, num5].Side[Side].Z;
						}
					}
				}
				if (num == 0)
				{
					return result;
				}
				int num6 = PL[PL.Length - 1].X + CA[num].dX;
				int num7 = PL[PL.Length - 1].Y + CA[num].dY;
				AddPLPoint(ref num6, ref num7, ref PL);
				LockPoints(ref Lock, Xm, Ym, ref PL, PL.Length - 1, PL.Length - 2, ref CLock);
				// The loop counts as closed once the walk is within 0.4 mm of the first point.
				// More than 9 elements are required, meaning at least 9 real points, so it cannot
				// stop right after leaving the start.
				if (Math.Pow(Math.Pow(PL[1].X - PL[PL.Length - 1].X, 2.0) + Math.Pow(PL[1].Y - PL[PL.Length - 1].Y, 2.0), 0.5) * MW_DataGen.GetMW_GS(null) < minvalue * 2f && PL.Length > 9)
				{
					break;
				}
			}
			result = 1;
			return result;
		}

		/// <summary>
		/// Locks the cells around point j. It also locks the triangle formed by the centre (X, Y)
		/// and points i and j, each pushed 1.6 mm outward from the centre. This stops the walk from
		/// cutting back across the area it has already passed.
		/// </summary>
		private static void LockPoints(ref OffsetArray<byte> Lock, int X, int Y, ref PLpoint[] PL, int i, int j, ref ToolCalc.ToolAreaSet[] TLock)
		{
			try
			{
				int x = PL[i].X;
				int y = PL[i].Y;
				int x2 = PL[j].X;
				int y2 = PL[j].Y;
				for (int k = 1; k < TLock.Length; k++)
				{
					Lock[x2 + TLock[k].dX, y2 + TLock[k].dY] = 1;
					CalcMonitor.PrintPoint(1, x2 + TLock[k].dX, y2 + TLock[k].dY, 255, 0, 0);
				}
				const float num = 1.6f;
				float[] array = new float[3];
				array[1] = (x - X) * MW_DataGen.GetMW_GS(null);
				array[2] = (y - Y) * MW_DataGen.GetMW_GS(null);
				// Turns the offset into a unit vector. If a point lies exactly on the centre, this
				// divides by zero.
				float num2 = (float)Math.Pow(Math.Pow(array[1], 2.0) + Math.Pow(array[2], 2.0), 0.5);
				array[1] /= num2;
				array[2] /= num2;
				x += Convert.ToInt32(array[1] * num / MW_DataGen.GetMW_GS(null));
				y += Convert.ToInt32(array[2] * num / MW_DataGen.GetMW_GS(null));
				array[1] = (x2 - X) * MW_DataGen.GetMW_GS(null);
				array[2] = (y2 - Y) * MW_DataGen.GetMW_GS(null);
				num2 = (float)Math.Pow(Math.Pow(array[1], 2.0) + Math.Pow(array[2], 2.0), 0.5);
				array[1] /= num2;
				array[2] /= num2;
				x2 += Convert.ToInt32(array[1] * num / MW_DataGen.GetMW_GS(null));
				y2 += Convert.ToInt32(array[2] * num / MW_DataGen.GetMW_GS(null));
				int num3 = X;
				int num4 = X;
				int num5 = Y;
				int num6 = Y;
				if (x < num3)
				{
					num3 = x;
				}
				if (x2 < num3)
				{
					num3 = x2;
				}
				if (x > num4)
				{
					num4 = x;
				}
				if (x2 > num4)
				{
					num4 = x2;
				}
				if (y < num5)
				{
					num5 = y;
				}
				if (y2 < num5)
				{
					num5 = y2;
				}
				if (y > num6)
				{
					num6 = y;
				}
				if (y2 > num6)
				{
					num6 = y2;
				}
				CalcMonitor.PrintPoint(1, x, y, 255, 0, 0);
				CalcMonitor.PrintPoint(1, x2, y2, 255, 0, 0);
				// A scratch grid one cell larger than the triangle's bounding box, so the edge
				// lines always fall inside it.
				OffsetArray<byte> offsetArray = new OffsetArray<byte>(num3 - 1, num4 + 1, num5 - 1, num6 + 1);
				LockG(ref offsetArray, X, x, Y, y);
				LockG(ref offsetArray, X, x2, Y, y2);
				LockG(ref offsetArray, x, x2, y, y2);
				// Each column is filled between its topmost and bottommost edge cells. This works
				// because a triangle meets each column in a single span.
				for (int k = num3; k <= num4; k++)
				{
					int l = num5;
					while (l <= num6)
					{
						if (offsetArray[k, l] != 1)
						{
							l++;
							continue;
						}
						break;
					}
					int num7 = num6;
					while (num7 >= num5)
					{
						if (offsetArray[k, num7] != 1)
						{
							num7--;
							continue;
						}
						break;
					}
					// Spans with no cell strictly between the two edge cells are not filled.
					if (num7 - l > 1)
					{
						LockV(ref offsetArray, k, l, num7);
					}
				}
				for (int k = offsetArray.GetLowerBound(0); k < offsetArray.GetLength(0); k++)
				{
					for (int l = offsetArray.GetLowerBound(1); l < offsetArray.GetLength(1); l++)
					{
						if (offsetArray[k, l] == 1)
						{
							Lock[k, l] = 1;
							CalcMonitor.PrintPoint(1, k, l, 0, 0, 0);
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
		/// Builds one region. The start point comes from the rays in RV, which here means the PL
		/// set of the caller. The boundary is then traced, and the area is filled only if the
		/// boundary closes.
		/// </summary>
		private static void FillFit(ref OffsetArray<Mill.GridValue> GD, byte Side, ref CheckStraight[] RV, int X, int Y, short aPl)
		{
			int Xpl = 0;
			int Ypl = 0;
			CalcMonitor.ShowGrid(ref GD, 0f, 10f);
			CalcMonitor.PrintPoint(Side, X, Y, 0, 255, 0, 6);
			PLpoint[] PL = new PLpoint[1];
			if (FindStartingPLPoint(ref GD, Side, X, Y, ref RV, ref Xpl, ref Ypl) != 0)
			{
				AddPLPoint(ref Xpl, ref Ypl, ref PL);
				if (TrackPL(ref GD, Side, ref PL, X, Y) != 0)
				{
					FillPL(ref GD, Side, X, Y, ref PL, aPl);
				}
			}
		}

		/// <summary>
		/// For each region code, its cells are grown by 1.2 mm along the outline and then shrunk by
		/// 1.2 mm + one cell. This rounds off notches and sharp corners, and leaves the region
		/// about one cell smaller. Cells dropped by this go back to plain Fit.
		/// </summary>
		private static void RoundPL(ref OffsetArray<Mill.GridValue> GD, byte Side, short aPl)
		{
			PathSets[] Path = null;
			ToolCalc.ToolAreaSet[] CA = null;
			int num5 = 0;
			ToolCalc.ToolAreaSet[] CD = null;
			try
			{
				CalcMonitor.ShowGrid(ref GD, 0f, 1f);
				ToolCalc.GetToolArea2D(1.2f, MW_DataGen.GetMW_GS(null), 0, ref CA);
				ToolCalc.GetToolArea2D(1.2f + MW_DataGen.GetMW_GS(null), MW_DataGen.GetMW_GS(null), 0, ref CD);
				for (short num = 1; num <= aPl; num = (short)(num + 1))
				{
					for (int num2 = GD.GetLowerBound(0); num2 < GD.GetLength(0); num2++)
					{
						// Column starts one past the lower bound.
						for (int num3 = GD.GetLowerBound(1) + 1; num3 < GD.GetLength(1); num3++)
						{
							if (GD[num2, num3].Side[Side].Style == ParameterAddresses.DfEcode.Fit + num)
							{
								GD[num2, num3].Side[Side].Marker = 1;
								CalcMonitor.PrintPoint(Side, num2, num3, 0, 0, 0);
							}
							else
							{
								GD[num2, num3].Side[Side].Marker = 0;
							}
						}
					}
					FBC.CPA(ref GD, Side, ref Path, 0, 0, 0, 0);
					// Only used for drawing.
					for (int num4 = num5 + 1; num4 < Path.Length; num4++)
					{
						CalcMonitor.PrintPoint(Side, Path[num4].X, Path[num4].Y, 0, 0, 0);
					}
					for (int num4 = 1; num4 < Path.Length; num4++)
					{
						for (num5 = 1; num5 < CA.Length; num5++)
						{
							int num6 = Path[num4].X + CA[num5].dX;
							int num7 = Path[num4].Y + CA[num5].dY;
							if (ToolCalc.InRange(ref GD, num6, num7) == 1)
							{
								GD[num6, num7].Side[Side].Marker = 1;
								CalcMonitor.PrintPoint(Side, num6, num7, 100, 0, 0);
							}
						}
					}
					// The outline is traced again on the grown marker set before shrinking.
					FBC.CPA(ref GD, Side, ref Path, 0, 0, 0, 0);
					for (int num4 = 1; num4 < Path.Length; num4++)
					{
						CalcMonitor.PrintPoint(Side, Path[num4].X, Path[num4].Y, 255, 255, 255);
					}
					for (int num4 = 1; num4 < Path.Length; num4++)
					{
						for (num5 = 1; num5 < CD.Length; num5++)
						{
							int num6 = Path[num4].X + CD[num5].dX;
							int num7 = Path[num4].Y + CD[num5].dY;
							if (ToolCalc.InRange(ref GD, num6, num7) == 1)
							{
								GD[num6, num7].Side[Side].Marker = 0;
							}
						}
					}
					CalcMonitor.ShowGrid(ref GD, 0f, 1f);
					for (int num2 = GD.GetLowerBound(0); num2 < GD.GetLength(0); num2++)
					{
						for (int num3 = GD.GetLowerBound(1) + 1; num3 < GD.GetLength(1); num3++)
						{
							if (GD[num2, num3].Side[Side].Marker == 1)
							{
								GD[num2, num3].Side[Side].Style = Convert.ToInt16(ParameterAddresses.DfEcode.Fit + num);
								CalcMonitor.PrintPoint(Side, num2, num3, 255, 255, 255);
							}
							else if (GD[num2, num3].Side[Side].Style == ParameterAddresses.DfEcode.Fit + num)
							{
								GD[num2, num3].Side[Side].Style = ParameterAddresses.DfEcode.Fit;
								CalcMonitor.PrintPoint(Side, num2, num3, 255, 0, 0);
							}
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
		/// Fills the boundary as a fan of triangles from the centre to each pair of neighbouring
		/// boundary points. The last point pairs with index 1 to close the ring. Each triangle is
		/// drawn as three edges, and then each column is filled between its outer edge cells.
		/// </summary>
		private static byte FillPL(ref OffsetArray<Mill.GridValue> GD, byte Side, int X, int Y, ref PLpoint[] PL, short aPl)
		{
			byte result = 0;
			CalcMonitor.ShowGrid(ref GD, -10f, 10f);
			try
			{
				for (int i = 1; i < PL.Length; i++)
				{
					int num = i + 1;
					if (num >= PL.Length)
					{
						num = 1;
					}
					int num2 = X;
					int num3 = X;
					int num4 = Y;
					int num5 = Y;
					if (PL[i].X < num2)
					{
						num2 = PL[i].X;
					}
					if (PL[num].X < num2)
					{
						num2 = PL[num].X;
					}
					if (PL[i].X > num3)
					{
						num3 = PL[i].X;
					}
					if (PL[num].X > num3)
					{
						num3 = PL[num].X;
					}
					if (PL[i].Y < num4)
					{
						num4 = PL[i].Y;
					}
					if (PL[num].Y < num4)
					{
						num4 = PL[num].Y;
					}
					if (PL[i].Y > num5)
					{
						num5 = PL[i].Y;
					}
					if (PL[num].Y > num5)
					{
						num5 = PL[num].Y;
					}
					CalcMonitor.PrintPoint(Side, X, Y, 0, 255, 0, 2);
					CalcMonitor.PrintPoint(Side, PL[i].X, PL[i].Y, 0, 255, 0, 2);
					CalcMonitor.PrintPoint(Side, PL[num].X, PL[num].Y, 0, 255, 0, 2);
					FillG(ref GD, Side, X, PL[i].X, Y, PL[i].Y, aPl);
					FillG(ref GD, Side, X, PL[num].X, Y, PL[num].Y, aPl);
					FillG(ref GD, Side, PL[i].X, PL[num].X, PL[i].Y, PL[num].Y, aPl);
					for (int j = num2; j <= num3; j++)
					{
						int l = num4;
						while (l <= num5)
						{
							// Only the current region's code counts as an edge. Other regions
							// crossing the box do not bound the span.
							if (GD[j, l].Side[Side].Style != ParameterAddresses.DfEcode.Fit + aPl)
							{
								l++;
								continue;
							}
							break;
						}
						int num6 = num5;
						while (num6 >= num4)
						{
							if (GD[j, num6].Side[Side].Style != ParameterAddresses.DfEcode.Fit + aPl)
							{
								num6--;
								continue;
							}
							break;
						}
						if (num6 - l > 1)
						{
							FillV(ref GD, Side, j, l, num6, aPl);
						}
					}
				}
				result = 1;
			}
			catch (Exception ex)
			{
				ExceptionHandler.TraceException(ex);
			}
			return result;
		}

		/// <summary>
		/// Sets every cell from Y1 to Y2 inclusive in column X, in either direction.
		/// </summary>
		private static void FillV(ref OffsetArray<Mill.GridValue> GD, byte Side, int X, int Y1, int Y2, short aPl)
		{
			short num;
			if (Y1 < Y2)
			{
				num = 1;
			}
			else
			{
				num = -1;
			}
			if (Y1 == Y2)
			{
				SetGV(ref GD, X, Y1, Side, aPl);
				return;
			}
			int num2 = Y1;
			while ((num >= 0) ? (num2 <= Y2) : (num2 >= Y2))
			{
				SetGV(ref GD, X, num2, Side, aPl);
				num2 += num;
			}
		}

		/// <summary>
		/// Draws a line with round(length) steps, about one cell per step. The start point itself
		/// is skipped because i begins at 1, but the shared centre and the corner points are drawn
		/// by the other edges.
		/// </summary>
		private static void FillG(ref OffsetArray<Mill.GridValue> GD, byte Side, int X1, int X2, int Y1, int Y2, short aPl)
		{
			// When both ends are the same cell, num is 0 and nothing is drawn.
			int num = (int)Math.Round(Math.Pow(Math.Pow(X1 - X2, 2.0) + Math.Pow(Y1 - Y2, 2.0), 0.5));
			for (int i = 1; i <= num; i++)
			{
				int X3 = (int)Math.Round(X1 + (double)((X2 - X1) * i) / (double)num);
				int Y3 = (int)Math.Round(Y1 + (double)((Y2 - Y1) * i) / (double)num);
				SetGV(ref GD, X3, Y3, Side, aPl);
			}
		}

		private static void SetGV(ref OffsetArray<Mill.GridValue> GD, int X, int Y, byte Side, short aPl)
		{
			try
			{
				CalcMonitor.PrintPoint(Side, X, Y, 0, 0, 0);
				GD[X, Y].Side[Side].Style = Convert.ToInt16(ParameterAddresses.DfEcode.Fit + aPl);
			}
			catch (Exception ex)
			{
				ExceptionHandler.TraceException(ex);
			}
		}

		/// <summary>
		/// A point counts as enclosed only if every ray meets material more than Tmin above it.
		/// Along the way, each ray must stay inside the grid, on cells with a value, and on cells
		/// not already claimed by a region. If so, the centre of the bounding box of the blocking
		/// points is returned in mX and mY.
		/// </summary>
		private static byte CheckIfFit(ref OffsetArray<Mill.GridValue> GD, byte Side, ref CheckStraight[] RV, float Tmin, int X, int Y, ref int mX, ref int mY)
		{
			byte result = 0;
			int num = 0;
			int num2 = 0;
			int num3 = 0;
			int num4 = 0;
			int num5 = 0;
			int num7 = 0;
			int num8 = 0;
			try
			{
				float z = GD[X, Y].Side[Side].Z;
				for (short num9 = 1; num9 < RV.Length; num9 = (short)(num9 + 1))
				{
					for (num3 = 1; num3 < RV[num9].V.Length; num3++)
					{
						num = X + RV[num9].V[num3].dX;
						num2 = Y + RV[num9].V[num3].dY;
						if (ToolCalc.InRange(ref GD, num, num2) == 0)
						{
							CalcMonitor.PrintPoint(Side, num, num2, 255, 0, 0, 3);
							return result;
						}
						if (GD[num, num2].Side[Side].HasValue == 0 || GD[num, num2].Side[Side].Style > ParameterAddresses.DfEcode.Fit)
						{
							CalcMonitor.PrintPoint(Side, num, num2, 255, 0, 0, 3);
							return result;
						}
						CalcMonitor.PrintPoint(Side, num, num2, 255, 255, 255);
						if (GD[num, num2].Side[Side].Z > z + Tmin)
						{
							break;
						}
					}
					CalcMonitor.PrintPoint(Side, num, num2, 255, 255, 255, 3);
					// The ray ran out without meeting anything higher, so the point is open in
					// that direction.
					if (num3 >= RV[(int)num9].V.Length)
					{
						return result;
					}
					if (num9 == 1 || num7 > num)
					{
						num7 = num;
					}
					if (num9 == 1 || num8 > num2)
					{
						num8 = num2;
					}
					if (num9 == 1 || num5 < num)
					{
						num5 = num;
					}
					if (num9 == 1 || num4 < num2)
					{
						num4 = num2;
					}
				}
				// Midpoint of the bounding box. For example, x from 10 to 15 gives round(12.5) =
				// 12, since Math.Round rounds to even.
				mX = (int)Math.Round((double)(num7 + num5) / 2.0);
				mY = (int)Math.Round((double)(num8 + num4) / 2.0);
				result = 1;
			}
			catch (Exception ex)
			{
				ExceptionHandler.TraceException(ex);
			}
			return result;
		}

		/// <summary>
		/// Builds NumDirections rays, with slot 0 unused. Ray n points at angle 2πn/NumDirections
		/// and lists cell offsets from FirstRad to Lmax in steps of GS. Slot 0 of each ray is also
		/// unused. For example, GS 0.1 with radii 2 to 7 gives about 51 offsets, and float drift
		/// may drop the last one.
		/// </summary>
		public static void CreatePKS(float GS, ref CheckStraight[] RV, short NumDirections, float Lmax, float FirstRad)
		{
			RV = new CheckStraight[NumDirections + 1];
			short num = 1;
			while (num <= NumDirections)
			{
				RV[num].V = new PassKritSet[1];
				float num2 = (float)(2.0 * Calc.Pi() * (double)num / (double)NumDirections);
				float radius = FirstRad;
				while ((GS >= 0f) ? (radius <= Lmax) : (radius >= Lmax))
				{
					// Using sin for X and cos for Y puts angle 0 along +Y.
					int dX = (int)Math.Round(radius * Math.Sin(num2) / GS);
					int dY = (int)Math.Round(radius * Math.Cos(num2) / GS);
					Array.Resize(ref RV[num].V, RV[num].V.Length + 1);
					RV[num].V[RV[num].V.Length - 1].dX = dX;
					RV[num].V[RV[num].V.Length - 1].dY = dY;
					radius += GS;
				}
				num = (short)(num + 1);
			}
		}

		/// <summary>
		/// Locks cells Y1 to Y2 inclusive in column X, in either direction.
		/// </summary>
		private static void LockV(ref OffsetArray<byte> Lock, int X, int Y1, int Y2)
		{
			int i = 0;
			short num;
			if (Y1 < Y2)
			{
				num = 1;
			}
			else
			{
				num = -1;
			}
			if (Y1 == Y2)
			{
				Lock[X, i] = 1;
				CalcMonitor.PrintPoint(1, X, i, 255, 0, 0);
				return;
			}
			for (i = Y1; (num >= 0) ? (i <= Y2) : (i >= Y2); i += num)
			{
				Lock[X, i] = 1;
				CalcMonitor.PrintPoint(1, X, i, 255, 0, 0);
			}
		}

		/// <summary>
		/// Same stepping as FillG, but it writes to the lock grid, and the start cell is skipped.
		/// </summary>
		private static void LockG(ref OffsetArray<byte> Lock, int X1, int X2, int Y1, int Y2)
		{
			int num = (int)Math.Round(Math.Pow(Math.Pow(X1 - X2, 2.0) + Math.Pow(Y1 - Y2, 2.0), 0.5));
			for (int i = 1; i <= num; i++)
			{
				int num2 = (int)Math.Round(X1 + (double)((X2 - X1) * i) / (double)num);
				int num3 = (int)Math.Round(Y1 + (double)((Y2 - Y1) * i) / (double)num);
				Lock[num2, num3] = 1;
				CalcMonitor.PrintPoint(1, num2, num3, 255, 0, 0);
			}
		}
	}
}
