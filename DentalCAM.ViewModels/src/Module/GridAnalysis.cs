/*
 * Finds pockets on one side of a milling grid and claims each one as a numbered fit region.
 * CheckFitArea tests seed cells every 0.5 / GS cells. CheckIfFit accepts a seed when each of 24
 * rays meets a wall more than 1 higher within 7 units. FillFit then traces a closed loop of high
 * cells around the pocket's center and fills it as a fan of triangles with style Fit plus the
 * region number, while TrackPL and LockPoints share a lock grid that stops the trace from turning
 * back. After all seeds are tested, regions are widened by about two grid cells, and RoundPL then
 * sets and clears marker discs around each region.
 */
using System;
using DentalCAM.Localization;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
	public static class GridAnalysis
	{
		/// <summary>
		/// One ray of cell offsets built by CreatePKS. V[0] stays zero and unused, V[1] lies
		/// FirstRad from the origin, and each later entry lies one grid step further out.
		/// </summary>
		public struct CheckStraight
		{
			public PassKritSet[] V;
			public int Xpl;
			public int Ypl;
		}

		/// <summary>
		/// A cell of the traced loop. The loop array keeps an unused entry at index 0.
		/// </summary>
		private struct PLpoint
		{
			public int X;

			public int Y;
		}

		/// <summary>
		/// Integer cell offset from a center cell, already divided by the grid step.
		/// </summary>
		public struct PassKritSet
		{
			public int dX;

			public int dY;
		}

		/// <summary>
		/// Runs the whole search for one Side and writes region styles Fit + n into GD. The number
		/// of regions found is then passed on to RoundPL.
		/// </summary>
		public static void CheckFitArea(ref Work W, ref OffsetArray<Mill.GridValue> GD, byte Side)
		{
			CheckStraight[] RV = null;
			CheckStraight[] PL = null;
			int Xpl = 0;
			int Ypl = 0;
			ToolCalc.ToolAreaSet[] CA = null;
			CalcMonitor.ShowGrid(ref GD, -10f, 10f);
			// Twice the grid step, so the widening disc reaches about two cells out.
			float widenRadius = MW_DataGen.GetMW_GS(null) * 2f;
			OffsetArray<short> styleCopy;
			float MW_GS = MW_DataGen.GetMW_GS(null);
			ToolCalc.GetToolArea2D(widenRadius, MW_GS, 1, ref CA);
			// Example: GS 0.1 gives a seed step of 5 cells.
			short seedStep = (short)Math.Round(0.5 / MW_GS);
			// Detection rays cover 24 directions from 2 to 7 units; tracing rays cover 36
			// directions out to 13 units.
			CreatePKS(MW_GS, ref RV, 24, 7f, 2f);
			CreatePKS(MW_GS, ref PL, 36, 13f, 2f);
			// A ray counts as walled once it meets a cell more than 1 higher than the seed.
			float Tmin = 1f;
			short regionCount = 0;
			for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i += seedStep)
			{
				for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j += seedStep)
				{
					// Only cells with a value, the Default style and NoBar set are tested as
					// seeds.
					if (GD[i, j].Side[Side].HasValue == 1 && GD[i, j].Side[Side].Style == ParameterAddresses.DfEcode.Default && GD[i, j].Side[Side].NoBar == 1)
					{
						CalcMonitor.PrintPoint(Side, i, j, 250, 250, 250, 2);
						// On success Xpl and Ypl hold the center of the wall hits, which becomes
						// the region's center. The counter is incremented before FillFit, so
						// regions are numbered from 1.
						if (CheckIfFit(ref GD, Side, ref RV, Tmin, i, j, ref Xpl, ref Ypl) == 1)
						{
							CalcMonitor.ShowGrid(ref GD, 0f, 10f);
							CalcMonitor.PrintPoint(Side, Xpl, Ypl, 255, 255, 0, 8);
							regionCount = (short)(regionCount + 1);
							FillFit(ref GD, Side, ref PL, Xpl, Ypl, regionCount);
						}
					}
				}
			}
			// Widening reads GD but writes into this copy, so cells stamped in this pass never act
			// as sources and each region grows by one disc only.
			styleCopy = new OffsetArray<short>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
			CalcMonitor.ShowGrid(ref GD, 0f, 10f);
			for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i++)
			{
				for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
				{
					styleCopy[i, j] = GD[i, j].Side[Side].Style;
				}
			}
			for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i++)
			{
				for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
				{
					// Only styles strictly between Fit and Drilling are widened; plain Fit cells
					// are not sources.
					if (GD[i, j].Side[Side].Style > ParameterAddresses.DfEcode.Fit && GD[i, j].Side[Side].Style < ParameterAddresses.DfEcode.Drilling)
					{
						// Starts at 1 because index 0 of the tool area list is unused. Where discs
						// of different regions overlap, the region scanned last in row order wins.
						for (int i2 = 1; i2 < CA.Length; i2++)
						{
							SetMG(i + CA[i2].dX, j + CA[i2].dY, ref styleCopy, GD[i, j].Side[Side].Style);
						}
					}
				}
			}
			for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i++)
			{
				for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
				{
					// Copying back rewrites every cell; cells no disc touched get their old style
					// again.
					GD[i, j].Side[Side].Style = styleCopy[i, j];
					if (GD[i, j].Side[Side].Style > ParameterAddresses.DfEcode.Fit)
					{
						CalcMonitor.PrintPoint(Side, i, j, 0, 255, 0);
					}
				}
			}
			RoundPL(ref GD, Side, regionCount);
		}

		/// <summary>
		/// Writes one cell of the style copy. Any exception from the write is traced and the cell
		/// is skipped.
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
		/// Returns the cell's HasValue flag, or 0 when reading it throws, so callers treat such a
		/// cell like an empty one.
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
		/// Picks where the loop trace starts: first the ray whose first empty cell lies nearest the
		/// center, then the highest cell on that ray before the gap. Returns 1 when that ray's
		/// first cell has a value, with the chosen cell in Xpl, Ypl.
		/// </summary>
		private static byte FindStartingPLPoint(ref OffsetArray<Mill.GridValue> GD, byte Side, int X, int Y, ref CheckStraight[] RV, ref int Xpl, ref int Ypl)
		{
			byte result = 0;
			// firstGap[ray] holds the step of the ray's first cell without a value, or 0 if the
			// ray stays on filled cells to its end.
			int[] firstGap = new int[RV.Length];
			for (short ray = 1; ray < RV.Length; ray = (short)(ray + 1))
			{
				int step = 1;
				while (true)
				{
					if (step < RV[ray].V.Length)
					{
						int cellX = X + RV[ray].V[step].dX;
						int cellY = Y + RV[ray].V[step].dY;
						if (GridHasValue(ref GD, Side, cellX, cellY) == 0)
						{
							firstGap[ray] = step;
							CalcMonitor.PrintPoint(Side, cellX, cellY, 255, 255, 255, 2);
							break;
						}
						step++;
						continue;
					}
					break;
				}
			}
			// Starts at the last index of ray 1, so only gaps that lie closer than that replace
			// it. A value of 0 in firstGap means the ray had no gap.
			firstGap[0] = RV[1].V.Length - 1;
			short nearestRay = 1;
			for (short ray = 1; ray < RV.Length; ray = (short)(ray + 1))
			{
				// Ties keep the lower ray number, since only a strictly smaller gap replaces the
				// current one. If no gap beats the start value, ray 1 is used.
				if (firstGap[0] > firstGap[ray] && firstGap[ray] > 0)
				{
					firstGap[0] = firstGap[ray];
					nearestRay = ray;
				}
			}
			double highestZ = 0.0;
			PassKritSet[] rayPoints = RV[nearestRay].V;
			for (int step = 1; step < rayPoints.Length; step++)
			{
				PassKritSet offset = rayPoints[step];
				int cellX = X + offset.dX;
				int cellY = Y + offset.dY;
				if (GridHasValue(ref GD, Side, cellX, cellY) == 0)
				{
					break;
				}
				// step == 1 forces the first cell to be taken even when its Z is 0 or below, so
				// any ray with a filled first cell yields a start. Later cells replace it only
				// when strictly higher.
				if (GD[cellX, cellY].Side[Side].Z > highestZ || step == 1)
				{
					highestZ = GD[cellX, cellY].Side[Side].Z;
					Xpl = cellX;
					Ypl = cellY;
					result = 1;
				}
			}
			return result;
		}

		/// <summary>
		/// Appends one point. Because PL starts with one unused entry, the first call fills index
		/// 1.
		/// </summary>
		private static void AddPLPoint(ref int Xpl, ref int Ypl, ref PLpoint[] PL)
		{
			Array.Resize(ref PL, PL.Length + 1);
			PL[PL.Length - 1].X = Xpl;
			PL[PL.Length - 1].Y = Ypl;
			CalcMonitor.PrintPoint(1, Xpl, Ypl, 0, 255, 0, 2);
		}

		/// <summary>
		/// Traces a closed loop from the start point by stepping each time to the highest free
		/// neighbour within 0.2 units. Returns 1 once the loop comes back within 0.4 units of PL[1]
		/// with PL.Length above 9, or 0 when no free neighbour is left.
		/// </summary>
		private static byte TrackPL(ref OffsetArray<Mill.GridValue> GD, byte Side, ref PLpoint[] PL, int Xm, int Ym)
		{
			byte result = 0;
			ToolCalc.ToolAreaSet[] CA = null;
			ToolCalc.ToolAreaSet[] CLock = null;
			// Radius of both the step neighbourhood and the lock disc, in the grid's length unit.
			float minvalue = 0.2f;
			ToolCalc.GetToolArea2D(minvalue, MW_DataGen.GetMW_GS(null), 0, ref CA);
			float mW_GS = MW_DataGen.GetMW_GS(null);
			ToolCalc.GetToolArea2D(minvalue * 1f, mW_GS, 1, ref CLock);
			// Lock marks cells the trace may no longer enter. It is created fresh for each loop,
			// so one region's locks never block another's trace.
			OffsetArray<byte> Lock = new OffsetArray<byte>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
			while (true)
			{
				short bestIndex = 0;
				float bestZ = 0f;
				for (short candidate = 1; candidate < CA.Length; candidate = (short)(candidate + 1))
				{
					int candX = PL[PL.Length - 1].X + CA[candidate].dX;
					int candY = PL[PL.Length - 1].Y + CA[candidate].dY;
					if (Lock[candX, candY] == 0)
					{
						CalcMonitor.PrintPoint(Side, candX, candY, 100, 100, 100);
						// A candidate needs a value and a style below Fit, so the trace never
						// enters a Fit or region cell. bestIndex == 0 lets the first valid
						// candidate win whatever its Z.
						if (GridHasValue(ref GD, Side, candX, candY) == 1 && GD[candX, candY].Side[Side].Style < ParameterAddresses.DfEcode.Fit && (bestIndex == 0 || GD[candX, candY].Side[Side].Z > bestZ))
						{
							bestIndex = candidate;
							bestZ = GD[candX, candY].Side[Side].Z;
						}
					}
				}
				if (bestIndex == 0)
				{
					return result;
				}
				int nextX = PL[PL.Length - 1].X + CA[bestIndex].dX;
				int nextY = PL[PL.Length - 1].Y + CA[bestIndex].dY;
				AddPLPoint(ref nextX, ref nextY, ref PL);
				// Locks the area around the previous point and the wedge back to the center, so
				// later steps cannot return to cells already passed.
				LockPoints(ref Lock, Xm, Ym, ref PL, PL.Length - 1, PL.Length - 2, ref CLock);
				// Closure example: with GS 0.1, a last point 3 cells from PL[1] is 0.3 away, below
				// 0.4, and ends the trace once PL.Length exceeds 9. The length condition stops the
				// trace from closing right after it starts.
				if (Math.Pow(Math.Pow(PL[1].X - PL[PL.Length - 1].X, 2.0) + Math.Pow(PL[1].Y - PL[PL.Length - 1].Y, 2.0), 0.5) * MW_DataGen.GetMW_GS(null) < minvalue * 2f && PL.Length > 9)
				{
					break;
				}
			}
			result = 1;
			return result;
		}

		/// <summary>
		/// Marks in Lock the disc around PL[j] and a triangle spanned by the center (X, Y) and both
		/// points, each pushed 1.6 units further out from the center. Edges are drawn into a local
		/// grid padded by one cell, then each column is filled between its lowest and highest edge
		/// cell and copied into Lock.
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
				const float pushDistance = 1.6f;
				// Elements 1 and 2 hold the unit direction's x and y; element 0 is unused.
				float[] direction = new float[3];
				direction[1] = (x - X) * MW_DataGen.GetMW_GS(null);
				direction[2] = (y - Y) * MW_DataGen.GetMW_GS(null);
				float length = (float)Math.Pow(Math.Pow(direction[1], 2.0) + Math.Pow(direction[2], 2.0), 0.5);
				direction[1] /= length;
				direction[2] /= length;
				// Example: with GS 0.1 and a point straight along +x from the center, x moves 16
				// cells outward.
				x += Convert.ToInt32(direction[1] * pushDistance / MW_DataGen.GetMW_GS(null));
				y += Convert.ToInt32(direction[2] * pushDistance / MW_DataGen.GetMW_GS(null));
				direction[1] = (x2 - X) * MW_DataGen.GetMW_GS(null);
				direction[2] = (y2 - Y) * MW_DataGen.GetMW_GS(null);
				length = (float)Math.Pow(Math.Pow(direction[1], 2.0) + Math.Pow(direction[2], 2.0), 0.5);
				direction[1] /= length;
				direction[2] /= length;
				x2 += Convert.ToInt32(direction[1] * pushDistance / MW_DataGen.GetMW_GS(null));
				y2 += Convert.ToInt32(direction[2] * pushDistance / MW_DataGen.GetMW_GS(null));
				int minX = X;
				int maxX = X;
				int minY = Y;
				int maxY = Y;
				if (x < minX)
				{
					minX = x;
				}
				if (x2 < minX)
				{
					minX = x2;
				}
				if (x > maxX)
				{
					maxX = x;
				}
				if (x2 > maxX)
				{
					maxX = x2;
				}
				if (y < minY)
				{
					minY = y;
				}
				if (y2 < minY)
				{
					minY = y2;
				}
				if (y > maxY)
				{
					maxY = y;
				}
				if (y2 > maxY)
				{
					maxY = y2;
				}
				CalcMonitor.PrintPoint(1, x, y, 255, 0, 0);
				CalcMonitor.PrintPoint(1, x2, y2, 255, 0, 0);
				// Bounds cover the center and both pushed points plus one cell each way, so every
				// cell LockG draws lies inside.
				OffsetArray<byte> triangleLock = new OffsetArray<byte>(minX - 1, maxX + 1, minY - 1, maxY + 1);
				LockG(ref triangleLock, X, x, Y, y);
				LockG(ref triangleLock, X, x2, Y, y2);
				LockG(ref triangleLock, x, x2, y, y2);
				// In a column with no edge cell, both searches run past the bounds, spanEnd ends
				// below spanStart and the column is skipped. Spans of one or two rows keep just
				// their edge cells.
				for (int k = minX; k <= maxX; k++)
				{
					int spanStart = minY;
					while (spanStart <= maxY)
					{
						if (triangleLock[k, spanStart] != 1)
						{
							spanStart++;
							continue;
						}
						break;
					}
					int spanEnd = maxY;
					while (spanEnd >= minY)
					{
						if (triangleLock[k, spanEnd] != 1)
						{
							spanEnd--;
							continue;
						}
						break;
					}
					if (spanEnd - spanStart > 1)
					{
						LockV(ref triangleLock, k, spanStart, spanEnd);
					}
				}
				// Copies only set cells, so earlier locks in Lock are never cleared.
				for (int k = triangleLock.GetLowerBound(0); k < triangleLock.GetLength(0); k++)
				{
					for (int l = triangleLock.GetLowerBound(1); l < triangleLock.GetLength(1); l++)
					{
						if (triangleLock[k, l] == 1)
						{
							Lock[k, l] = 1;
							CalcMonitor.PrintPoint(1, k, l, 0, 0, 0);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception abandons the wedge, for instance Convert.ToInt32 on a NaN
				// direction when a point lies on the center. The disc locked before the exception
				// stays.
				ExceptionHandler.TraceException(ex);
			}
		}

		/// <summary>
		/// Claims one region: finds a start on the tracing rays around the center X, Y, traces the
		/// loop and fills it with style Fit + aPl. If the start search or the trace fails, GD is
		/// not changed for this region.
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
		/// For each region 1..aPl, copies the region into Marker, then sets Marker on 1.2-unit
		/// discs around each cell of Path. It recomputes Path, clears discs one grid step wider,
		/// and writes Marker back as the region's style. Cells that held the region but end
		/// unmarked drop to plain Fit.
		/// </summary>
		private static void RoundPL(ref OffsetArray<Mill.GridValue> GD, byte Side, short aPl)
		{
			PathSets[] Path = null;
			ToolCalc.ToolAreaSet[] CA = null;
			int discIndex = 0;
			ToolCalc.ToolAreaSet[] CD = null;
			try
			{
				CalcMonitor.ShowGrid(ref GD, 0f, 1f);
				ToolCalc.GetToolArea2D(1.2f, MW_DataGen.GetMW_GS(null), 0, ref CA);
				// The clearing disc is one grid step wider than the setting disc, e.g. 1.3 against
				// 1.2 units at GS 0.1.
				ToolCalc.GetToolArea2D(1.2f + MW_DataGen.GetMW_GS(null), MW_DataGen.GetMW_GS(null), 0, ref CD);
				for (short region = 1; region <= aPl; region = (short)(region + 1))
				{
					for (int x = GD.GetLowerBound(0); x < GD.GetLength(0); x++)
					{
						for (int y = GD.GetLowerBound(1) + 1; y < GD.GetLength(1); y++)
						{
							if (GD[x, y].Side[Side].Style == ParameterAddresses.DfEcode.Fit + region)
							{
								GD[x, y].Side[Side].Marker = 1;
								CalcMonitor.PrintPoint(Side, x, y, 0, 0, 0);
							}
							else
							{
								GD[x, y].Side[Side].Marker = 0;
							}
						}
					}
					// Path is refilled by FBC.CPA from the current markers, so the second call
					// sees the markers after the discs were set.
					FBC.CPA(ref GD, Side, ref Path, 0, 0, 0, 0);
					for (int pathIndex = discIndex + 1; pathIndex < Path.Length; pathIndex++)
					{
						CalcMonitor.PrintPoint(Side, Path[pathIndex].X, Path[pathIndex].Y, 0, 0, 0);
					}
					// Disc cells are checked with InRange, so cells off the grid are skipped
					// without an exception.
					for (int pathIndex = 1; pathIndex < Path.Length; pathIndex++)
					{
						for (discIndex = 1; discIndex < CA.Length; discIndex++)
						{
							int cellX = Path[pathIndex].X + CA[discIndex].dX;
							int cellY = Path[pathIndex].Y + CA[discIndex].dY;
							if (ToolCalc.InRange(ref GD, cellX, cellY) == 1)
							{
								GD[cellX, cellY].Side[Side].Marker = 1;
								CalcMonitor.PrintPoint(Side, cellX, cellY, 100, 0, 0);
							}
						}
					}
					FBC.CPA(ref GD, Side, ref Path, 0, 0, 0, 0);
					for (int pathIndex = 1; pathIndex < Path.Length; pathIndex++)
					{
						CalcMonitor.PrintPoint(Side, Path[pathIndex].X, Path[pathIndex].Y, 255, 255, 255);
					}
					for (int pathIndex = 1; pathIndex < Path.Length; pathIndex++)
					{
						for (discIndex = 1; discIndex < CD.Length; discIndex++)
						{
							int cellX = Path[pathIndex].X + CD[discIndex].dX;
							int cellY = Path[pathIndex].Y + CD[discIndex].dY;
							if (ToolCalc.InRange(ref GD, cellX, cellY) == 1)
							{
								GD[cellX, cellY].Side[Side].Marker = 0;
							}
						}
					}
					CalcMonitor.ShowGrid(ref GD, 0f, 1f);
					for (int x = GD.GetLowerBound(0); x < GD.GetLength(0); x++)
					{
						for (int y = GD.GetLowerBound(1) + 1; y < GD.GetLength(1); y++)
						{
							if (GD[x, y].Side[Side].Marker == 1)
							{
								// Marker wins over any earlier style, so a set disc can also take
								// over cells of other regions.
								GD[x, y].Side[Side].Style = Convert.ToInt16(ParameterAddresses.DfEcode.Fit + region);
								CalcMonitor.PrintPoint(Side, x, y, 255, 255, 255);
							}
							else if (GD[x, y].Side[Side].Style == ParameterAddresses.DfEcode.Fit + region)
							{
								GD[x, y].Side[Side].Style = ParameterAddresses.DfEcode.Fit;
								CalcMonitor.PrintPoint(Side, x, y, 255, 0, 0);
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
		/// Fills the loop as a fan of triangles, each from the center X, Y to PL[i] and PL[next],
		/// with the last point paired back to PL[1]. For each triangle it draws the three edges,
		/// then fills each column of the bounding box between its lowest and highest cell holding
		/// this region's style. Returns 1 unless an exception stops the fill.
		/// </summary>
		private static byte FillPL(ref OffsetArray<Mill.GridValue> GD, byte Side, int X, int Y, ref PLpoint[] PL, short aPl)
		{
			byte result = 0;
			CalcMonitor.ShowGrid(ref GD, -10f, 10f);
			try
			{
				for (int i = 1; i < PL.Length; i++)
				{
					int next = i + 1;
					if (next >= PL.Length)
					{
						next = 1;
					}
					int minX = X;
					int maxX = X;
					int minY = Y;
					int maxY = Y;
					if (PL[i].X < minX)
					{
						minX = PL[i].X;
					}
					if (PL[next].X < minX)
					{
						minX = PL[next].X;
					}
					if (PL[i].X > maxX)
					{
						maxX = PL[i].X;
					}
					if (PL[next].X > maxX)
					{
						maxX = PL[next].X;
					}
					if (PL[i].Y < minY)
					{
						minY = PL[i].Y;
					}
					if (PL[next].Y < minY)
					{
						minY = PL[next].Y;
					}
					if (PL[i].Y > maxY)
					{
						maxY = PL[i].Y;
					}
					if (PL[next].Y > maxY)
					{
						maxY = PL[next].Y;
					}
					CalcMonitor.PrintPoint(Side, X, Y, 0, 255, 0, 2);
					CalcMonitor.PrintPoint(Side, PL[i].X, PL[i].Y, 0, 255, 0, 2);
					CalcMonitor.PrintPoint(Side, PL[next].X, PL[next].Y, 0, 255, 0, 2);
					FillG(ref GD, Side, X, PL[i].X, Y, PL[i].Y, aPl);
					FillG(ref GD, Side, X, PL[next].X, Y, PL[next].Y, aPl);
					FillG(ref GD, Side, PL[i].X, PL[next].X, PL[i].Y, PL[next].Y, aPl);
					// Cells filled by earlier triangles also count when a column's span is found,
					// so a span can reach past this triangle into area that is already filled.
					for (int j = minX; j <= maxX; j++)
					{
						int spanStart = minY;
						while (spanStart <= maxY)
						{
							if (GD[j, spanStart].Side[Side].Style != ParameterAddresses.DfEcode.Fit + aPl)
							{
								spanStart++;
								continue;
							}
							break;
						}
						int spanEnd = maxY;
						while (spanEnd >= minY)
						{
							if (GD[j, spanEnd].Side[Side].Style != ParameterAddresses.DfEcode.Fit + aPl)
							{
								spanEnd--;
								continue;
							}
							break;
						}
						if (spanEnd - spanStart > 1)
						{
							FillV(ref GD, Side, j, spanStart, spanEnd, aPl);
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
		/// Sets style Fit + aPl on every cell of column X from Y1 to Y2 inclusive, in either
		/// direction.
		/// </summary>
		private static void FillV(ref OffsetArray<Mill.GridValue> GD, byte Side, int X, int Y1, int Y2, short aPl)
		{
			short step;
			if (Y1 < Y2)
			{
				step = 1;
			}
			else
			{
				step = -1;
			}
			if (Y1 == Y2)
			{
				SetGV(ref GD, X, Y1, Side, aPl);
				return;
			}
			int y = Y1;
			while ((step >= 0) ? (y <= Y2) : (y >= Y2))
			{
				SetGV(ref GD, X, y, Side, aPl);
				y += step;
			}
		}

		/// <summary>
		/// Draws a line by sampling round(length) points from just past (X1, Y1) up to (X2, Y2).
		/// For example, (0,0) to (3,4) takes 5 samples ending at (3,4). The start cell itself is
		/// not set.
		/// </summary>
		private static void FillG(ref OffsetArray<Mill.GridValue> GD, byte Side, int X1, int X2, int Y1, int Y2, short aPl)
		{
			// When both ends are the same cell, steps is 0 and nothing is drawn.
			int steps = (int)Math.Round(Math.Pow(Math.Pow(X1 - X2, 2.0) + Math.Pow(Y1 - Y2, 2.0), 0.5));
			for (int i = 1; i <= steps; i++)
			{
				int X3 = (int)Math.Round(X1 + (double)((X2 - X1) * i) / steps);
				int Y3 = (int)Math.Round(Y1 + (double)((Y2 - Y1) * i) / steps);
				SetGV(ref GD, X3, Y3, Side, aPl);
			}
		}

		/// <summary>
		/// Any exception from the write is traced and the cell is skipped.
		/// </summary>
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
		/// Tests whether (X, Y) lies in a pocket: every ray, walked outward, must reach a cell more
		/// than Tmin above the seed's Z before its end. A ray fails if it leaves the grid, crosses
		/// a cell without a value, reaches a cell styled above Fit, or stays low to its end. On
		/// success, mX, mY is the center of the bounding box of the wall cells.
		/// </summary>
		private static byte CheckIfFit(ref OffsetArray<Mill.GridValue> GD, byte Side, ref CheckStraight[] RV, float Tmin, int X, int Y, ref int mX, ref int mY)
		{
			byte result = 0;
			int cellX = 0;
			int cellY = 0;
			int step = 0;
			int maxY = 0;
			int maxX = 0;
			int minX = 0;
			int minY = 0;
			try
			{
				float z = GD[X, Y].Side[Side].Z;
				for (short ray = 1; ray < RV.Length; ray = (short)(ray + 1))
				{
					for (step = 1; step < RV[ray].V.Length; step++)
					{
						cellX = X + RV[ray].V[step].dX;
						cellY = Y + RV[ray].V[step].dY;
						if (ToolCalc.InRange(ref GD, cellX, cellY) == 0)
						{
							CalcMonitor.PrintPoint(Side, cellX, cellY, 255, 0, 0, 3);
							return result;
						}
						if (GD[cellX, cellY].Side[Side].HasValue == 0 || GD[cellX, cellY].Side[Side].Style > ParameterAddresses.DfEcode.Fit)
						{
							CalcMonitor.PrintPoint(Side, cellX, cellY, 255, 0, 0, 3);
							return result;
						}
						CalcMonitor.PrintPoint(Side, cellX, cellY, 255, 255, 255);
						if (GD[cellX, cellY].Side[Side].Z > z + Tmin)
						{
							break;
						}
					}
					CalcMonitor.PrintPoint(Side, cellX, cellY, 255, 255, 255, 3);
					// step equals the ray length only when the inner loop ran out without meeting
					// a wall.
					if (step >= RV[ray].V.Length)
					{
						return result;
					}
					// ray == 1 seeds the box with the first wall cell, since the bounds start at
					// 0.
					if (ray == 1 || minX > cellX)
					{
						minX = cellX;
					}
					if (ray == 1 || minY > cellY)
					{
						minY = cellY;
					}
					if (ray == 1 || maxX < cellX)
					{
						maxX = cellX;
					}
					if (ray == 1 || maxY < cellY)
					{
						maxY = cellY;
					}
				}
				// Example: wall cells spanning x 10 to 21 give mX = round(15.5) = 16, because
				// Math.Round rounds halves to the even value.
				mX = (int)Math.Round((minX + maxX) / 2.0);
				mY = (int)Math.Round((minY + maxY) / 2.0);
				result = 1;
			}
			catch (Exception ex)
			{
				// Any exception returns 0 and leaves mX, mY unchanged.
				ExceptionHandler.TraceException(ex);
			}
			return result;
		}

		/// <summary>
		/// Builds NumDirections rays; ray d points at angle 2π·d/NumDirections, with sin giving dX
		/// and cos giving dY, so ray NumDirections points along +Y. Each ray holds points from
		/// FirstRad to Lmax in steps of GS, converted to cells. Example: GS 0.1, FirstRad 2 and
		/// Lmax 7 give about 51 points per ray, and float rounding of the summed radius decides the
		/// last one.
		/// </summary>
		public static void CreatePKS(float GS, ref CheckStraight[] RV, short NumDirections, float Lmax, float FirstRad)
		{
			RV = new CheckStraight[NumDirections + 1];
			short direction = 1;
			while (direction <= NumDirections)
			{
				RV[direction].V = new PassKritSet[1];
				float angle = (float)(2.0 * Calc.Pi() * direction / NumDirections);
				float radius = FirstRad;
				// A negative GS flips the comparison so the radius can count down.
				while ((GS >= 0f) ? (radius <= Lmax) : (radius >= Lmax))
				{
					int dX = (int)Math.Round(radius * Math.Sin(angle) / GS);
					int dY = (int)Math.Round(radius * Math.Cos(angle) / GS);
					Array.Resize(ref RV[direction].V, RV[direction].V.Length + 1);
					RV[direction].V[RV[direction].V.Length - 1].dX = dX;
					RV[direction].V[RV[direction].V.Length - 1].dY = dY;
					radius += GS;
				}
				direction = (short)(direction + 1);
			}
		}

		/// <summary>
		/// Locks column X from Y1 to Y2 inclusive. LockPoints only calls it with spans at least
		/// three rows long.
		/// </summary>
		private static void LockV(ref OffsetArray<byte> Lock, int X, int Y1, int Y2)
		{
			int i = 0;
			short step;
			if (Y1 < Y2)
			{
				step = 1;
			}
			else
			{
				step = -1;
			}
			if (Y1 == Y2)
			{
				Lock[X, i] = 1;
				CalcMonitor.PrintPoint(1, X, i, 255, 0, 0);
				return;
			}
			for (i = Y1; (step >= 0) ? (i <= Y2) : (i >= Y2); i += step)
			{
				Lock[X, i] = 1;
				CalcMonitor.PrintPoint(1, X, i, 255, 0, 0);
			}
		}

		/// <summary>
		/// Uses the same line sampling as FillG but marks Lock instead; the start cell is not
		/// marked.
		/// </summary>
		private static void LockG(ref OffsetArray<byte> Lock, int X1, int X2, int Y1, int Y2)
		{
			int steps = (int)Math.Round(Math.Pow(Math.Pow(X1 - X2, 2.0) + Math.Pow(Y1 - Y2, 2.0), 0.5));
			for (int i = 1; i <= steps; i++)
			{
				int x = (int)Math.Round(X1 + (double)((X2 - X1) * i) / steps);
				int y = (int)Math.Round(Y1 + (double)((Y2 - Y1) * i) / steps);
				Lock[x, y] = 1;
				CalcMonitor.PrintPoint(1, x, y, 255, 0, 0);
			}
		}
	}
}
