/*
 * Builds intermediate STL meshes and XML scripts in a working folder for an external milling path
 * calculator. Meshes are read into 1-based triangle arrays whose slot 0 is left unused. The code
 * filters, moves or transforms those triangles, or stamps them into marker grids that FBC.CPA
 * traces into path points. The results are written back as STL files, often over their own source.
 * Several methods read files that earlier steps wrote (for example, W_S.stl is written, reread and
 * overwritten within PrepProteticData), so the order of calls and the contents of InDir matter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;

using MeldeRix;

using Newtonsoft.Json;

using DentalCAM.Localization;
using DentalCAM.Utils;

using Unclassified.TxLib;

using static DentalCAM.ViewModels.Module.ParameterAddresses;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK.FbMW;


namespace DentalCAM.ViewModels.Module
{
	/// <summary>
	/// Provides methods to prepare and write data for use in a MW code generator.
	/// </summary>
	public static partial class MW_DataGen
	{

		#region Methods

		/// <summary>
		/// Writes a flat material plane at +Zmat (Mat_0.stl) and its mirror at -Zmat (Mat_1.stl).
		/// It then has MW_Curves fill the path-set flags and runs stlpathcalc.exe once for each
		/// flagged set.
		/// </summary>
		private static void GenDFstl(ref Work W, ref string InDir, float Zmat, string cncFolder)
		{
			// Flags indexed 1..4 by path-set number. The launch loop below only starts a set whose
			// entry is 1, and it never reads index 0.
			byte[] CountPathSets = new byte[5];
			// Caldefen disks replace the passed material height with their rough-area height before
			// any plane is built.
			if(Caldefen.IsCaldefenDisk(Nesting.GetMaterialID(-1, true)) == 1)
			{
				Zmat = (float)Caldefen.GetIVZ_RoughArea();
			}
			// Two triangles in slots 1 and 2; slot 0 stays unused. Triangle 1 is (-100,-100),
			// (-100,100), (100,100).
			tdFe[] DFstl = new tdFe[2 + 1];
			DFstl[1].Point1X = -100.0F;
			DFstl[1].Point1Y = -100.0F;
			DFstl[1].Point1Z = Zmat;
			DFstl[1].NormalZ = 1.0F;
			DFstl[1].Point2X = -100.0F;
			DFstl[1].Point2Y = 100.0F;
			DFstl[1].Point2Z = Zmat;
			DFstl[1].Point3X = 100.0F;
			DFstl[1].Point3Y = 100.0F;
			DFstl[1].Point3Z = Zmat;
			// Triangle 2 copies triangle 1 and negates its second point, turning (-100,100) into
			// (100,-100). Together the two triangles cover the 200 x 200 square split along its
			// diagonal.
			DFstl[2] = DFstl[1];
			DFstl[2].Point2X *= -1.0F;
			DFstl[2].Point2Y *= -1.0F;
			SaveFieldInFile(ref DFstl, InDir + "Mat_0.stl", false);
			// Overwrites all three Z values in place, so Mat_1.stl is the same square at -Zmat.
			for(short i = 1; i <= DFstl.Length - 1; i++)
			{
				DFstl[(int)i].Point1Z = Zmat * -1.0F;
				DFstl[(int)i].Point2Z = Zmat * -1.0F;
				DFstl[(int)i].Point3Z = Zmat * -1.0F;
			}
			SaveFieldInFile(ref DFstl, InDir + "Mat_1.stl", false);
			MW_Curves.GenCurveFileDFstl(ref W, 1, ref CountPathSets);
			MW_Curves.GenCurveFileDFstl(ref W, 2, ref CountPathSets);
			// Path sets 3 and 4 are only generated when Nest_SB_On is 1 and Nest_SB_Typ is 3. Sets
			// 1 and 2 are requested in every case.
			if(Convert.ToDouble(W.GetParameter(WorkConstants.Nest_SB_On)) == 1.0 && Convert.ToDouble(W.GetParameter(WorkConstants.Nest_SB_Typ)) == 3.0)
			{
				MW_Curves.GenCurveFileDFstl(ref W, 3, ref CountPathSets);
				MW_Curves.GenCurveFileDFstl(ref W, 4, ref CountPathSets);
			}
			for(short i = 1; i <= CountPathSets.GetLength(0) - 1; i += 1)
			{
				if(CountPathSets[i] == 1)
				{
					// For i = 2, this gives "Script_D2.xml". The part definition name is requested
					// with the negated index, -2.
					string filename = "Script_D" + Convert.ToString(i) + ".xml";
					using(StreamWriter sw = IOStreamHelper.CreateWriter(Main.GetPathBS(InDir, 1) + filename, FileShare.None))
					{
						// The script file holds only an empty line. The command line passes
						// -variable:skipScriptReading=1 together with it.
						sw.WriteLine("");
					}
					string MWoptions = " -script:\"" + Main.GetPathBS(InDir, 1) + filename + "\" -part:\"" + Main.GetPathBS(InDir, 1) + MW_Shell.GetPartDefFileName((short)(i * -1), 0, 0) + "\" -outdir:\"" + Main.GetPathBS(InDir, 0) + "\" -cpuCount:4 -cpuPerCycleCount:4 -mode:debug -variable:CacheEnable=0 -variable:skipScriptReading=1";
					// The same command line is also stored in Start_D<i>.txt before the process is
					// started.
					using(StreamWriter sw = IOStreamHelper.CreateWriter(Main.GetPathBS(InDir, 1) + "Start_D" + Convert.ToString(i) + ".txt", FileShare.None))
					{
						sw.WriteLine("stlpathcalc.exe" + MWoptions);
					}
					MW_Shell.ShellWait(GetMWCoreDir(false) + "stlpathcalc.exe", MWoptions, Main.GetPathBS(InDir, 0), false, true, false, "", "", cncFolder, false);
				}
			}

		}

		/// <summary>
		/// Prepares the workpiece mesh W.stl for the path calculator. It flags faces outside the
		/// material slab, traces the remaining footprint into path points, and writes a wall mesh
		/// (WV_S.stl). It adjusts W_S.stl and writes a flat cover mesh of free grid areas (WSR0.stl
		/// and WS0.stl). Zmat is passed by ref but is only read.
		/// </summary>
		private static void PrepProteticData(ref Work W, ref float Zmat)
		{
			tdFe[] WSTL;
			int i, j;
			DentalCAM.Utils.OffsetArray<Mill.GridValue> Grid = null;
			ColoredMeshf mesh;

			{
				//Input .STL, delete all faces above the blank height and below the disk height
				ReadSTL(InDir + "W.stl", out WSTL, out mesh, false);
				// A face gets Color -1 if any vertex lies below -Zmat or above +Zmat, or if its
				// normal points upward (NormalZ > 0).
				i = 1;
				while(i <= WSTL.Length - 1)
				{
					if(WSTL[i].Point1Z < -1.0F * Zmat)
					{
						WSTL[i].Color = -1;
					}
					if(WSTL[i].Point2Z < -1.0F * Zmat)
					{
						WSTL[i].Color = -1;
					}
					if(WSTL[i].Point3Z < -1.0F * Zmat)
					{
						WSTL[i].Color = -1;
					}
					if(WSTL[i].Point1Z > 1.0F * Zmat)
					{
						WSTL[i].Color = -1;
					}
					if(WSTL[i].Point2Z > 1.0F * Zmat)
					{
						WSTL[i].Color = -1;
					}
					if(WSTL[i].Point3Z > 1.0F * Zmat)
					{
						WSTL[i].Color = -1;
					}
					if(WSTL[i].NormalZ > 0.0F)
					{
						WSTL[i].Color = -1;
					}
					i += 1;
				}
				SaveFieldInFile(ref WSTL, InDir + "W_S.stl", false);
				// Rasterises the filtered mesh into Grid. The loop below copies each cell's
				// HasValue into Marker, so that occupied cells are marked before tracing.
				ImportWorkMW(ref W, ref Grid, InDir + "W_S.stl");
				i = (int)Grid.GetLowerBound(0);
				while(i < Grid.GetLength(0))
				{
					j = (int)Grid.GetLowerBound(1);
					while(j < Grid.GetLength(1))
					{
						Grid[i, j].Side[0].Marker = Grid[i, j].Side[0].HasValue;
						j += 1;
					}
					i += 1;
				}
			}

			PathSets[] Pft = null;
			// Traces the marked cells into the path points Pft. GenWV then replaces WSTL with a
			// wall mesh built from them, which is why W_S.stl is read again afterwards.
			FBC.CPA(ref Grid, 0, ref Pft, 0, 0, 0, 0);
			GenWV(ref Pft, Zmat, ref WSTL, 0, 0.05F);
			SaveFieldInFile(ref WSTL, InDir + "WV_S.stl", false);

			//Per grid point at most one WSTL, keep the value that is closer to the path points
			{
				ReadSTL(InDir + "W_S.stl", out WSTL, out mesh, false);
				// For path point k, VIcnt[k] holds the index of the chosen face (0 means none
				// yet), and ZMax[k] holds that face's Point1Z.
				int[] VIcnt = new int[Pft.Length - 1 + 1];
				float[] ZMax = new float[Pft.Length - 1 + 1];
				i = 1;
				while(i <= Pft.Length - 1)
				{
					// Marker 2 flags the cells that carry a path point, so the inner search only
					// runs for faces whose first vertex falls on such a cell.
					Grid[Pft[i].X, Pft[i].Y].Side[0].Marker = 2;
					i += 1;
				}
				i = 1;
				while(i <= WSTL.Length - 1)
				{
					// A face is binned by its first vertex only. For example, with MW_GS 0.05, X =
					// 1.23 gives 24.6, which rounds to cell 25.
					j = unchecked((int)(Math.Round(WSTL[i].Point1X / MW_GS)));
					int k2 = unchecked((int)(Math.Round(WSTL[i].Point1Y / MW_GS)));
					if(Grid[j, k2].Side[0].Marker == 2)
					{
						int k = 1;
						while(k <= Pft.Length - 1)
						{
							if(Pft[k].X == j && Pft[k].Y == k2)
							{
								// Of all faces binned to a path point's cell, the one with the
								// largest Point1Z wins. Each face is compared against every path
								// point, so the cost grows with faces times points.
								if(VIcnt[k] == 0 || WSTL[i].Point1Z > ZMax[k])
								{
									VIcnt[k] = i;
									ZMax[k] = WSTL[i].Point1Z;
								}
							}
							k += 1;
						}
					}
					i += 1;
				}
				i = 1;
				while(i <= Pft.Length - 1)
				{
					if(VIcnt[i] > 0)
					{
						// Only the first vertex of each chosen face is raised to Zmat, and W_S.stl
						// is overwritten with the result.
						WSTL[VIcnt[i]].Point1Z = Zmat;
					}
					i += 1;
				}
				SaveFieldInFile(ref WSTL, InDir + "W_S.stl", false);
			}

			{
				//Generate a 2D Area around the path points
				ToolCalc.ToolAreaSet[] ExMill = null;
				// ExMill holds the cell offsets of a disc (radius 0.2, step 0.05). Stamping it at
				// every path point sets Marker 1 around the path and overwrites the earlier 2
				// flags there.
				ToolCalc.GetToolArea2D(0.2F, 0.05F, 1, ref ExMill);
				i = 1;
				while(i <= Pft.Length - 1)
				{
					j = 1;
					while(j <= ExMill.Length - 1)
					{
						int k = Pft[i].X + ExMill[j].dX;
						int k3 = Pft[i].Y + ExMill[j].dY;
						Grid[k, k3].Side[0].Marker = 1;
						j += 1;
					}
					i += 1;
				}
				//Copy the free space such that there are as few parts as possible
				WSTL = new tdFe[1];
				i = (int)Grid.GetLowerBound(0);
				while(i < Grid.GetLength(0) - 4)
				{
					j = (int)Grid.GetLowerBound(1);
					while(j < Grid.GetLength(1) - 4)
					{
						// A block counts as free when all four corner cells, four cells apart,
						// still have Marker 0. The scan advances two cells at a time, so
						// neighbouring tested blocks overlap.
						if(Grid[i, j].Side[0].Marker == 0 && Grid[i + 4, j].Side[0].Marker == 0 && Grid[i, j + 4].Side[0].Marker == 0 && Grid[i + 4, j + 4].Side[0].Marker == 0)
						{
							int k = WSTL.Length;
							Array.Resize<tdFe>(ref WSTL, k + 1);
							// Each free block adds one triangle at Zmat covering half of a 2 x 2
							// cell square. For example, i = 10, j = 20 and MW_GS 0.05 give
							// (0.5,1.0), (0.6,1.0), (0.6,1.1).
							WSTL[k].Point1X = (float)((double)i * MW_GS);
							WSTL[k].Point2X = (float)((double)(i + 2) * MW_GS);
							WSTL[k].Point3X = (float)((double)(i + 2) * MW_GS);
							WSTL[k].Point1Y = (float)((double)j * MW_GS);
							WSTL[k].Point2Y = (float)((double)j * MW_GS);
							WSTL[k].Point3Y = (float)((double)(j + 2) * MW_GS);
							WSTL[k].Point1Z = Zmat;
							WSTL[k].Point2Z = Zmat;
							WSTL[k].Point3Z = Zmat;
						}
						j += 2;
					}
					i += 2;
				}
				// The same cover mesh is written under both names.
				SaveFieldInFile(ref WSTL, InDir + "WSR0.stl", false);
				SaveFieldInFile(ref WSTL, InDir + "WS0.stl", false);
			}

		}

		/// <summary>
		/// Extends a WV bend by the passed bar extension value up to the bar entry.
		/// </summary>
		private static void ExtendWV(ref string InDir, string FNsource, string FNdest, float ToolDiameter, float ExtensionBar, ref MW_DataGen.BarMarker[] BarM)
		{
			// Builds a grid around the WV mesh by stamping tool-radius discs at face vertices. It
			// traces the outer contour, then clears a slightly smaller disc along it so a wall of
			// about one cell remains. Where bars are present, it stamps their meshes and widens
			// the contour at bar cells. Finally, it shortens the path and writes a new WV mesh of
			// height 10 to FNdest.
			tdFe[] WSTL = null;
			ToolCalc.ToolAreaSet[] ExMill = null;
			float whereMin = 0f;
			float whereMax = 0f;
			float wallMin = 0f;
			float wallMax = 0f;
			int x;
			int y;
			DentalCAM.Utils.OffsetArray<Mill.GridValue> Grid;
			PathSets[] Pfol = null;
			List<PathSets> Pft = null;
			ColoredMeshf mesh;

			// dG is the grid step used for every metre-to-cell conversion in this method.
			float dG = GetMW_GS((Blank)null);
			ToolCalc.GetToolArea2D(ToolDiameter / 2.0F, dG, 1, ref ExMill);
			ReadSTL(FNsource, out WSTL, out mesh, false);
			//Read in 2D WV and block grid.
			float p1 = 0.0F;
			float p2 = 0.0F;
			GetMeshExpansion(ref WSTL, ref whereMin, ref whereMax, ref wallMin, ref wallMax, ref p1, ref p2);
			// The bounding box grows by tool diameter plus bar extension plus 1 on each side, so
			// stamped discs stay inside the grid. For example, X 0..10 with a tool of 2 and a bar
			// of 1 becomes -4..14.
			whereMin -= ToolDiameter + ExtensionBar + 1;
			whereMax += ToolDiameter + ExtensionBar + 1;
			wallMin -= ToolDiameter + ExtensionBar + 1;
			wallMax += ToolDiameter + ExtensionBar + 1;
			Grid = new DentalCAM.Utils.OffsetArray<Mill.GridValue>(unchecked((int)(Math.Round(whereMin / dG))), unchecked((int)(Math.Round(whereMax / dG))), unchecked((int)(Math.Round(wallMin / dG))), unchecked((int)(Math.Round(wallMax / dG))));
			// Only the first half of the faces is stamped (rounded, e.g. 201 slots means 200
			// faces, of which 100 are stamped), and only at their first vertex.
			for(int i = 1; i <= Math.Round(((double)WSTL.Length - 1.0D) / 2.0D); i += 1)
			{
				x = unchecked((int)(Math.Round(WSTL[i].Point1X / dG)));
				y = unchecked((int)(Math.Round(WSTL[i].Point1Y / dG)));
				for(int j = 1; j <= ExMill.Length - 1; j += 1)
				{
					Grid[x + ExMill[j].dX, y + ExMill[j].dY].Side[0].Marker = 1;
				}
			}
			FBC.CPA(ref Grid, 0, ref Pfol, 0, 0, 0, 0);
			//Reinforce wall, cut out material area
			ToolCalc.GetToolArea2D(ToolDiameter / 2.0F - dG, dG, 1, ref ExMill);
			for(int i = 1; i <= Pfol.Length - 1; i += 1)
			{
				x = Pfol[i].X;
				y = Pfol[i].Y;
				for(int j = 1; j <= ExMill.Length - 1; j += 1)
				{
					Grid[x + ExMill[j].dX, y + ExMill[j].dY].Side[0].Marker = 0;
				}
			}
			FBC.CPA(ref Grid, 0, ref Pfol, 0, 0, 0, 0);
			//Add bars by setting the pixel around the wall points to 1
			if(ExtensionBar > 0.0D)
			{
				// Only bars with WI_BarTransMatrix > 0 have their Steg<i>.stl mesh set into the
				// grid. Bar numbering starts at 1, matching the file names.
				for(int i = 1; i <= BarM.Length - 1; i += 1)
				{
					if(BarM[i].WI_BarTransMatrix > 0)
					{
						ReadSTL(InDir + "Steg" + Convert.ToString(i) + ".stl", out WSTL, out mesh, false);
						for(int j = 1; j <= WSTL.Length - 1; j += 1)
						{
							Mill.SetDfeInGrid(ref WSTL[j], ref Grid, dG, 1, 0.0F, false);
						}
					}
				}
				ToolCalc.GetToolArea2D(ExtensionBar, dG, 1, ref ExMill);
				for(int i = 1; i <= Pfol.Length - 1; i += 1)
				{
					// A contour point lying on a cell that a bar mesh filled (HasValue 1) gets a
					// disc of radius ExtensionBar. This joins the wall to the bar before the last
					// trace.
					if(Grid[Pfol[i].X, Pfol[i].Y].Side[0].HasValue == 1)
					{
						for(int j = 1; j <= ExMill.Length - 1; j += 1)
						{
							Grid[Pfol[i].X + ExMill[j].dX, Pfol[i].Y + ExMill[j].dY].Side[0].Marker = 1;
						}
					}
				}
				FBC.CPA(ref Grid, 0, ref Pfol, 0, 0, 0, 0);
			}
			//Reduce the path length
			Wimport.ShortenPath(ref Pfol, 3, 1, ref Pft);
			PathSets[] arrPft = Pft.ToArray();
			// GenWV needs an array, so the shortened list is copied first. The resulting wall mesh
			// replaces WSTL and is written to FNdest.
			GenWV(ref arrPft, 10.0F, ref WSTL, 0, dG);
			SaveFieldInFile(ref WSTL, FNdest, false);
		}

		/// <summary>
		/// Defines the position of grind bar node.
		/// </summary>
		/// <param name="FNBar">The file name if the bar STL.</param>
		/// <param name="W">The work.</param>
		/// <param name="ZBar">The grind bar Z coordinate.</param>
		private static void DefineGrindBarPos(string FNBar, ref Work W, float ZBar)
		{
			// Places the grind-bar node from the bar mesh's bounding box and the blank reference
			// point nearest to the box centre in XY.
			ReadSTL(FNBar, out tdFe[] DFeStl, out ColoredMeshf mesh, false);

			//Calculate the bounding box and the center of the bar
			float WhereMin = 0, WhereMax = 0, WallMin = 0, WallMax = 0, p1 = 0, p2 = 0;
			GetMeshExpansion(ref DFeStl, ref WhereMin, ref WhereMax,
					ref WallMin, ref WallMax, 
					ref p1, ref p2);

			// The centre of the bounding box is used for the distance test only. The node itself
			// uses a box edge.
			float Xgrind = (WhereMin + WhereMax) / 2;
			float Ygrind = (WallMin + WallMax) / 2;

			//Get reference points and calculate the bar distance to these points.
			Material.GetRefPointsOfBlank(Nesting.GetShapes(), out P3D[] refPoints, 0, 0, 0, true);
			float minDist = 0;
			short minPointHeight = 0;

			// Reference points are 1-based. minPointHeight stays 0 until a non-zero point is
			// found, so 0 means "no point yet", and slot 0 is used when none exists.
			for(short s = 1; s <= refPoints.GetUpperBound(0); s += 1)
			{
				//skip default P3D of 0 || 0
				if(refPoints[s].X != 0 || refPoints[s].Y != 0 || refPoints[s].Z != 0)
				{
					double diffValX = Math.Pow((refPoints[s].X - Xgrind), 2);
					double diffValY = Math.Pow((refPoints[s].Y - Ygrind), 2);

					float distCalc = (float)(Math.Pow(diffValX + diffValY, 0.5));

					// The first non-zero reference point seeds the minimum.
					if(minPointHeight == 0 || minDist > distCalc)
					{
						minDist = distCalc;
						minPointHeight = s;
					}
				}
			}

			// Get the node position depending on the nearest reference point
			float xNode = 0;
			float yNode = 0;
			// The Z of the nearest reference point acts as a side code. For 2, the node goes to
			// the minimum X edge at the centre Y; for 4, it goes to the maximum X edge. For every
			// other value, the node stays at (0,0). The same code is also passed on to
			// SetGrindBarNode.
			switch(refPoints[minPointHeight].Z)
			{
				case 3:
					break;
				case 2:
					xNode = WhereMin;
					yNode = Ygrind;
					break;
				case 4:
					xNode = WhereMax;
					yNode = Ygrind;
					break;
				case 1:
					break;
				default:
					break;
			}

			float Zgrind = ZBar;

			W.SetGrindBarNode(xNode, yNode, Zgrind, refPoints[minPointHeight].Z);
		}

		/// <summary>
		/// Defines transformation of a file by a transformation matrix and scaling.
		/// </summary>
		/// <param name="referencePoint">Blank reference point, 0 = reference point by model height calculations</param>
		/// <param name="scaleMesh">If true, rescales the mesh to the blank shape</param>
		public static void TransSTL(string FN, ref float[,] TM, ref float ZWmin, ref float ZWmax, int referencePoint = 0, bool scaleMesh = true, Blank blank = null)
		{
			// Returns without touching ZWmin and ZWmax when the file is missing.
			tdFe[] RestDfE = null;
			if(!System.IO.File.Exists(FN))
			{
				return;
			}

			if(blank == null)
			{
				blank = Nesting.GetBlank();
			}

			ReadSTL(FN, out RestDfE, out ColoredMeshf mesh, false);

			// The blank's shape for the requested reference point is fetched once and used for
			// rescaling every face.
			var shapeInfo = blank.GetShape(referencePoint);

			//Make overwriteable as addressed e.g. for 45° test disk;
			if(!TransformationMatrixUtils.IsUnitMatrix(TM))
			{
				// The loop condition against RestDfE?.Length is false for a null array, so the
				// loop body is skipped.
				for(int i = 1; i < RestDfE?.Length; i++)
				{
					// The face colour is saved before TransDfe3D and ReScalDfE run, and written
					// back after them.
					short colTmp = RestDfE[i].Color;

					World3D.Instance.TransDfe3D(ref RestDfE[i], ref TM);
					if(scaleMesh)
					{
						Nesting.ReScalDfE(ref RestDfE[i], shapeInfo);
					}

					RestDfE[i].Color = colTmp;

					// Only Point1Z is checked, and ZWmin and ZWmax are only widened. The caller's
					// starting values therefore set the bounds when no face exceeds them.
					if(RestDfE[i].Point1Z > ZWmax)
					{
						ZWmax = RestDfE[i].Point1Z;
					}

					if(RestDfE[i].Point1Z < ZWmin)
					{
						ZWmin = RestDfE[i].Point1Z;
					}
				}
				if(RestDfE != null)
					WriteSTL(FN, tdFeUtils.ToMesh(RestDfE));
			}
			else
			{
				// With a unit matrix, the file is left unchanged and only the Z range is
				// collected.
				for(int i = 1; i <= RestDfE.Length - 1; i++)
				{
					if(RestDfE[i].Point1Z > ZWmax)
					{
						ZWmax = RestDfE[i].Point1Z;
					}

					if(RestDfE[i].Point1Z < ZWmin)
					{
						ZWmin = RestDfE[i].Point1Z;
					}
				}
			}


			// An array holding no slots at all causes the file to be deleted.
			if((RestDfE != null) && RestDfE.Length < 1)
			{
				Transfer.KillFile(FN);
			}
		}

		/// <summary>
		/// Transforms the passed mesh around the origin of the mesh.
		/// </summary>
		/// <param name="FN">Path of the file, overwrites the original file.</param>
		/// <param name="TM">The 4x4 transformation matrix</param>
		/// <param name="scaleMesh">Currently unused.</param>
		public static void TransformMeshAroundOrigin(string FN, float[,] TM, bool scaleMesh = true)
		{
			// Rotates the mesh about its bounding-box centre rather than the world origin, then
			// overwrites the file. A unit matrix leaves the file untouched.
			tdFe[] RestDfE = null;

			if(!System.IO.File.Exists(FN))
			{
				return;
			}

			ReadSTL(FN, out RestDfE, out ColoredMeshf mesh, false);

			if(!TransformationMatrixUtils.IsUnitMatrix(TM))
			{
				float minX = float.MaxValue;
				float minY = float.MaxValue;
				float minZ = float.MaxValue;
				float maxX = float.MinValue;
				float maxY = float.MinValue;
				float maxZ = float.MinValue;
				for(int i = 1; i < RestDfE?.Length; i++)
				{
					// The box is seeded from face 1's second vertex and then widened with every
					// face's first vertex. No other vertex enters the box.
					if(i == 1)
					{
						minX = RestDfE[i].Point2X;
						maxX = RestDfE[i].Point2X;
						minY = RestDfE[i].Point2Y;
						maxY = RestDfE[i].Point2Y;
						minZ = RestDfE[i].Point2Z;
						maxZ = RestDfE[i].Point2Z;
					}
					minX = Math.Min(RestDfE[i].Point1X, minX);
					maxX = Math.Max(RestDfE[i].Point1X, maxX);
					minY = Math.Min(RestDfE[i].Point1Y, minY);
					maxY = Math.Max(RestDfE[i].Point1Y, maxY);
					minZ = Math.Min(RestDfE[i].Point1Z, minZ);
					maxZ = Math.Max(RestDfE[i].Point1Z, maxZ);
				}
				var centerX = (maxX + minX) / 2;
				var centerY = (maxY + minY) / 2;
				var centerZ = (maxZ + minZ) / 2;
				// Moving to the origin, transforming, and moving back applies the matrix about the
				// centre. For example, with centre (5,0,0) and a 180 degree turn about Z, point
				// (6,0,0) becomes (1,0,0), then (-1,0,0), then (4,0,0).
				for(int i = 1; i < RestDfE?.Length; i++)
				{
					short colTmp = RestDfE[i].Color;
					World3D.Instance.MoveDfe(ref RestDfE[i], -centerX, -centerY, -centerZ);
					World3D.Instance.TransDfe3D(ref RestDfE[i], ref TM);
					World3D.Instance.MoveDfe(ref RestDfE[i], centerX, centerY, centerZ);
					RestDfE[i].Color = colTmp;
				}

				if(RestDfE != null)
					WriteSTL(FN, tdFeUtils.ToMesh(RestDfE));
			}
		}

		/// <summary>
		/// Calculate the mesh center of the passed mesh.
		/// </summary>
		public static Vectorf CalculateMeshCenter(tdFe[] DfE)
		{
			// Averages the triangle centroids without weighting them by area. For example, one
			// triangle (0,0,0), (3,0,0), (0,3,0) gives (1,1,0). With only slot 0 present, each
			// division is 0/0 and yields NaN.
			float xSum = 0;
			float ySum = 0;
			float zSum = 0;

			for(int i = 1; i < DfE.Length; i++)
			{
				var xCalc = (DfE[i].Point1X + DfE[i].Point2X + DfE[i].Point3X) / 3;
				var yCalc = (DfE[i].Point1Y + DfE[i].Point2Y + DfE[i].Point3Y) / 3;
				var zCalc = (DfE[i].Point1Z + DfE[i].Point2Z + DfE[i].Point3Z) / 3;

				xSum += xCalc;
				ySum += yCalc;
				zSum += zCalc;
			}

			return new Vectorf(xSum / (DfE.Length - 1), ySum / (DfE.Length - 1), zSum / (DfE.Length - 1));
		}

		/// <summary>
		/// Cleanups a STL-file of the sinter bar file
		/// </summary>
		private static void SplitSinBar()
		{
			// Splits W.stl by face colour into W.stl (colour 1) and SinSteg.stl (colour SInBar),
			// working through a temporary copy.
			tdFe[] WSTL = null;

			byte i = 0;

			//Return the W never changed
			System.IO.File.Copy(InDir + "W.stl", InDir + "Wtmp.stl", true);
			// W.stl is removed here and is written again later from the colour-1 faces.
			System.IO.File.Delete(InDir + "W.stl");

			//Define the lists to segregate Sinter and W before saving them
			var sepFiles = new List<List<tdFe>>();
			for(int s = 0; s < 3; s++)
			{
				sepFiles.Add(new List<tdFe>());
			}
			//WSTL.Color = SInBar => Sinter bar
			//WSTL.Color = 1 => W
			//Only save the three possible file-types [0] unchanged, [1] W and [2] Sinter
			ReadSTL(InDir + "Wtmp.stl", out WSTL, out ColoredMeshf mesh, false);

			for(int w = 1; w < WSTL.Length; w++)
			{
				// For any other colour, i keeps its previous value. The face then goes to the list
				// of the face before it, or to list 0 if no earlier face matched.
				if(WSTL[w].Color == DfEcode.SInBar)
					i = 2;
				else if(WSTL[w].Color == 1)
					i = 1;
				else
					//check if color of itcript gets lost
					Debugger.Break();

				sepFiles[i].Add(WSTL[w]);
			}

			//Write files
			for(int s = 0; s < 3; s++)
			{
				// List 0 goes to Wtmp.stl, which is deleted at the end, so only W.stl and
				// SinSteg.stl remain.
				if(s == 0)
					WriteSTL(InDir + "Wtmp.stl", tdFeUtils.ToMesh(sepFiles[s]));
				else if(s == 1)
					WriteSTL(InDir + "W.stl", tdFeUtils.ToMesh(sepFiles[s]));
				else
					WriteSTL(InDir + "SinSteg.stl", tdFeUtils.ToMesh(sepFiles[s]));
			}

			//Delete TMP
			System.IO.File.Delete(InDir + "Wtmp.stl");
		}

		/// <summary>
		/// Moves every vertex of RT.stl along one fixed direction onto the plane +ZM or -ZM,
		/// depending on which side of Z = 0 it lies. It then applies the material Z shift, if any.
		/// </summary>
		private static void TrimStock(ref float ZM)
		{
			int i;
			tdFe[] RT_STL = null;
			P3D V;
			V = default(P3D);
			P3D V0;
			V0 = default(P3D);
			short[] Dir = new short[3 + 1];

			// A ZM of 0 means "use half of the height plus tolerance". For example, height 20 and
			// tolerance 1 give 10.5. The new value is written back to the caller.
			if(ZM == 0.0F)
			{
				ZM = (Nesting.GetHeight() + FP.GetGeneralParameters(HK.FbGeneralMW.MaterialTolerance)) / 2.0F;
			}
			//Calc area for material outside of the rotary table
			string MakeSth = "HESV";
			// V and V0 are filled from the "HESV" entry. The three lines below turn V into the
			// difference V0 - V, which serves as the projection direction.
			MW_Curves.GetVector(ref MakeSth, ref V, ref V0);
			// Each component is subtracted from the matching component of V0.
			V.X = V0.X - V.X;
			V.Y = V0.Y - V.Y;
			V.Z = V0.Z - V.Z;

			ReadSTL(InDir + "RT.stl", out RT_STL, out ColoredMeshf mesh, false);
			i = 1;
			while(i <= RT_STL.Length - 1)
			{
				// A vertex exactly at Z = 0 is treated as below and is projected to -ZM.
				if(RT_STL[i].Point1Z > 0.0F)
				{
					Dir[1] = 1;
				}
				else
				{
					Dir[1] = -1;
				}
				if(RT_STL[i].Point2Z > 0.0F)
				{
					Dir[2] = 1;
				}
				else
				{
					Dir[2] = -1;
				}
				if(RT_STL[i].Point3Z > 0.0F)
				{
					Dir[3] = 1;
				}
				else
				{
					Dir[3] = -1;
				}
				TrimStockSTL(ref RT_STL[i], ref V, ZM, ref Dir);
				i += 1;
			}
			WriteSTL(InDir + "RT.stl", tdFeUtils.ToMesh(RT_STL));
			// The file is reread so the Z shift works on the trimmed mesh as saved.
			ReadSTL(InDir + "RT.stl", out RT_STL, out mesh, false);

			float zShift = Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
			if(zShift != 0)
			{
				for(i = 1; i <= RT_STL.Length - 1; i++)
				{
					Calc.TransDfE(ref RT_STL[i], 0.0D, 0.0D, zShift);
				}
				WriteSTL(InDir + "RT.stl", tdFeUtils.ToMesh(RT_STL));
			}
		}

		/// <summary>
		/// All passed normals are transformed to pierce with this ZM
		/// </summary>
		private static void TrimStockSTL(ref tdFe DfE, ref P3D V, float Z, ref short[] Dir)
		{
			// Slides each vertex along V until its Z equals Dir times Z. For example, Z = 10, a
			// vertex at z = 3, Dir = 1 and V = (1,0,2) give O = 3.5, so x grows by 3.5 and z
			// becomes 10. V.Z must be non-zero.
			float O = (Dir[1] * Z - DfE.Point1Z) / V.Z;
			DfE.Point1X += O * V.X;
			DfE.Point1Y += O * V.Y;
			DfE.Point1Z += O * V.Z;
			O = (Dir[2] * Z - DfE.Point2Z) / V.Z;
			DfE.Point2X += O * V.X;
			DfE.Point2Y += O * V.Y;
			DfE.Point2Z += O * V.Z;
			O = (Dir[3] * Z - DfE.Point3Z) / V.Z;
			DfE.Point3X += O * V.X;
			DfE.Point3Y += O * V.Y;
			DfE.Point3Z += O * V.Z;
		}

		/// <summary>
		/// Deletes the blank faces where the intersection area is larger than the blank (so they collide)
		/// </summary>
		private static void TrimRestBlank()
		{
			// Sets the WVColcheck.stl faces into a 0.1-step grid, with a 2.0 margin around their
			// first-vertex bounding box. It then keeps only the RestBlank.stl faces that CheckDfE
			// accepts and overwrites RestBlank.stl with them.
			DentalCAM.Utils.OffsetArray<Mill.GridValue> GD;
			tdFe[] WSTL = null;
			float minX = 0.0F;
			float maxX = 0.0F;
			float minY = 0.0F;
			float maxY = 0.0F;
			tdFe[] WSTLNew;
			float dG = 0.1F;
			float Margin = 2.0F;
			int xMin;
			int xMax;
			int yMin;
			int yMax;
			ReadSTL(InDir + "WVColcheck.stl", out WSTL, out ColoredMeshf mesh, false);
			for(int i = 1; i <= WSTL.Length - 1; i += 1)
			{
				if(i == 1)
				{
					minX = WSTL[i].Point1X;
					maxX = WSTL[i].Point1X;
					minY = WSTL[i].Point1Y;
					maxY = WSTL[i].Point1Y;
				}
				if(WSTL[i].Point1X < minX)
				{
					minX = WSTL[i].Point1X;
				}
				if(WSTL[i].Point1X > maxX)
				{
					maxX = WSTL[i].Point1X;
				}
				if(WSTL[i].Point1Y < minY)
				{
					minY = WSTL[i].Point1Y;
				}
				if(WSTL[i].Point1Y > maxY)
				{
					maxY = WSTL[i].Point1Y;
				}
			}
			maxX = maxX + Margin;
			maxY = maxY + Margin;
			minX = minX - Margin;
			minY = minY - Margin;
			// For example, minX -5.03 minus the margin is -7.03, which divides to -70.3 and rounds
			// to cell -70.
			xMin = unchecked((int)(Math.Round(minX / dG)));
			xMax = unchecked((int)(Math.Round(maxX / dG)));
			yMin = unchecked((int)(Math.Round(minY / dG)));
			yMax = unchecked((int)(Math.Round(maxY / dG)));
			GD = new DentalCAM.Utils.OffsetArray<Mill.GridValue>(xMin, xMax, yMin, yMax);
			for(int i = 1; i <= WSTL.Length - 1; i += 1)
			{
				Mill.SetDfeInGrid(ref WSTL[i], ref GD, dG, 1, 0.0F, false);
			}
			// The result starts with only the unused slot 0 and grows by one slot per kept face.
			WSTLNew = new tdFe[1];
			ReadSTL(InDir + "RestBlank.stl", out WSTL, out mesh, false);
			for(int i = 1; i <= WSTL.Length - 1; i += 1)
			{
				if(CheckDfE(ref WSTL[i], ref GD, ref dG) == 1)
				{
					Array.Resize<tdFe>(ref WSTLNew, WSTLNew.Length + 1);
					WSTLNew[WSTLNew.Length - 1] = WSTL[i];
				}
			}
			SaveFieldInFile(ref WSTLNew, InDir + "RestBlank.stl", false);
		}

		/// <summary>
		/// Returns 0 when any grid cell inside the triangle's rounded XY bounding box is within the
		/// grid and filled, and 1 otherwise. The box test also counts cells outside the triangle
		/// itself.
		/// </summary>
		private static byte CheckDfE(ref tdFe DfE, ref DentalCAM.Utils.OffsetArray<Mill.GridValue> GD, ref float GridStep)
		{
			byte CheckDfE = 1;
			try
			{
				int xMin;
				int xMax;
				int yMin;
				int yMax;
				int Px1 = unchecked((int)(Math.Round(DfE.Point1X / GridStep)));
				int Py1 = unchecked((int)(Math.Round(DfE.Point1Y / GridStep)));
				int Px2 = unchecked((int)(Math.Round(DfE.Point2X / GridStep)));
				int Py2 = unchecked((int)(Math.Round(DfE.Point2Y / GridStep)));
				int Px3 = unchecked((int)(Math.Round(DfE.Point3X / GridStep)));
				int Py3 = unchecked((int)(Math.Round(DfE.Point3Y / GridStep)));
				{
					xMin = Px1;
					xMax = Px1;
					if(Px2 < xMin)
					{
						xMin = Px2;
					}
					if(Px3 < xMin)
					{
						xMin = Px3;
					}
					if(Px2 > xMax)
					{
						xMax = Px2;
					}
					if(Px3 > xMax)
					{
						xMax = Px3;
					}
					yMin = Py1;
					yMax = Py1;
					if(Py2 < yMin)
					{
						yMin = Py2;
					}
					if(Py3 < yMin)
					{
						yMin = Py3;
					}
					if(Py2 > yMax)
					{
						yMax = Py2;
					}
					if(Py3 > yMax)
					{
						yMax = Py3;
					}
				}
				for(int xCurrent = xMin; xCurrent <= xMax; xCurrent += 1)
				{
					for(int yCurrent = yMin; yCurrent <= yMax; yCurrent += 1)
					{
						// InRange is checked first, so cells outside GD are skipped instead of
						// being indexed.
						if(ToolCalc.InRange(ref GD, xCurrent, yCurrent, 0, 0, 0, 0) == 1 && GD[xCurrent, yCurrent].Side[0].HasValue == 1)
						{
							CheckDfE = 0;
							return CheckDfE;
						}
					}
				}
			}
			catch(Exception Ex)
			{
				// After an exception the result stays 1, so the face is kept.
				ExceptionHandler.TraceException(Ex);
			}
			return CheckDfE;
		}

		/// <summary>
		/// Writes one XML script per run of each processing step. For every run, it first generates
		/// the curve files, then builds the script body through MWtemplate. RZE is corrected for
		/// clearance once, and MarkAir is shared by ref across all steps and runs.
		/// </summary>
		private static void GenScript(ref Work W, short Typ, short Quality, short WNr, [SuppressMessage("ReSharper", "ParameterTypeCanBeEnumerable.Local")] ref Mill.MillFileSet[] DLs, float RZE, ref MW_DataGen.BarMarker[] RMsteg, ref float ZWmin, ref float ZWmax, string dirCNCFolder = "")
		{
			if(dirCNCFolder == "")
			{
				dirCNCFolder = GlobalV.Mp.GetCNCFolder();
			}

			// The rough counter is reset so each script set starts counting from 0.
			Mill.mGS.RoughCounter = 0;

			FP.SetParaSets(Quality, Typ);

			// RZE may be changed here, before any run uses it.
			Material.CheckClearenceLevel(ref RZE);

			byte MarkAir = 1;

			object flipC = 0;

			for(short i = 1; i <= FP.NumProcessing(); i += 1)
			{
				flipC = 0;
				FB FPi = FP.SendFB(i);
				// Zaci is the number of runs for this step. The default is 1. Typ 17 uses one run
				// per PreMillM entry. The two CAV_180 variants, depending on indication type 13,
				// use MKC_Runs runs.
				short Zaci = 1;
				if(Convert.ToDouble(FPi.GetParameter(X_Typ)) == 17.0) // Kobalt Insulate disks (Wax-Insulation-SubMachine)
				{
					Zaci = (short)(Mill.mGS.PreMillM.Length - 1);
				}
				else if(Convert.ToDouble(W.GetParameter(WorkConstants.Imp_IndicationType)) == 13 && FPi.GetParameter(X_FBName).ToString() == "S10_CAV_180_SK")
				{
					// EMF518-E_KM / EMF518-F_KM / Splitting of MKC cut off runs for korridor specific variable milling (Imp_IndicationType)
					Zaci = (short)(Mill.mGS.MKC_Runs);
					if(Zaci > 1)
					{
						flipC = 1;
					}
				}
				else if(FPi.GetParameter(X_FBName).ToString() == "S10_CAV_180" && Convert.ToDouble(W.GetParameter(WorkConstants.Imp_IndicationType)) != 13.0)
				{
					// EMF518-E_KM / EMF518-F_KM / Splitting of MKC cut off runs for korridor specific variable milling (Imp_IndicationType)
					Zaci = (short)(Mill.mGS.MKC_Runs);
					if(Zaci > 1)
					{
						flipC = 1;
					}
				}
				// Steps for which MillCircle does not return 1 produce no script.
				if(MWtemplate.MillCircle(ref i, ref WNr, ref DLs) == 1)
				{
					if((FPi.GetParameter(X_Dummypath).ToString() != "") && Convert.ToDouble(FPi.GetParameter(X_Dummypath)) == 1.0 && Convert.ToDouble(FPi.GetParameter(X_Typ)) == 0.0)
					{
						Mill.mGS.BindexRegenerateRestblank = i;
					}
					for(short j = 1; j <= Zaci; j += 1)
					{
						// With several CAV runs, each run j gets its own fitting measurement. All
						// other runs use 0.
						if(Convert.ToDouble(flipC) == 1.0)
						{
							// EMF518-E_KM / EMF518-F_KM / Splitting of MKC cut off runs for korridor specific variable milling (Imp_IndicationType)
							Mill.mGS.FittingMeasurementManKon = Material.GetFitMeasurementCav(Nesting.GetMaterialID(-1, true), j, Zaci);
						}
						else
						{
							Mill.mGS.FittingMeasurementManKon = 0.0F;
						}
						FB FBi = FP.SendFB(i);
						// The stored tool number is zero-based here: a parameter value of 3
						// selects tool 4.
						Tool TLi = Tools.SendTool((short)(Convert.ToDouble(FP.SendFB(i).GetParameter(X_ToolNumber)) + 1.0));
						MW_Curves.GenCurveInFile(WNr, ref W, ref i, ref FBi, ref RMsteg, ref TLi, ref MarkAir, ref j, ref Zaci, dirCNCFolder);

						// The script name depends on the step, the run and the run count.
						string WritePath = GetInDir_MW() + MW_Shell.GetScriptFileName(i, j, Zaci);
						Main.DCCP(dirCNCFolder, "Create Script " + WritePath);
						using(XMLStreamWriter Xwriter = IOStreamHelper.CreateXMLWriter(WritePath, FileShare.None))
						{
							MWtemplate.CreateHeader(Xwriter);

							// A copy of RZE is shifted for every run, so the shift does not add up
							// over scripts.
							float RZErun = RZE;
							// Working on a copy means each run starts from the same corrected RZE.
							// Steps with X_Angle 1 subtract the material Z shift, and all others
							// add it.
							if(Convert.ToDouble(FP.SendFB(i).GetParameter(X_Angle)) == 1.0)
							{
								RZErun -= Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
							}
							else
							{
								RZErun += Material.GetMaterialZShift(Nesting.GetMaterialID(-1, true), Nesting.GetHeight());
							}
							// FBi and TLi were passed by ref to GenCurveInFile, so they are
							// fetched again here before CreateCircel.
							FBi = FP.SendFB(i);
							TLi = Tools.SendTool((short)(Convert.ToDouble(FP.SendFB(i).GetParameter(X_ToolNumber)) + 1.0));
							// A 0 result ends the whole method. The current script is left without
							// its closing tag, and later steps and the workspace recalculation are
							// skipped.
							if(MWtemplate.CreateCircel(Xwriter, ref FBi, ref TLi, ref W, ref RZErun, ref WNr, ref RMsteg, ref j, ref ZWmin, ref ZWmax) == 0)
							{
								return;
							}
							((TextWriter)Xwriter).WriteLine(MWtemplate.AddTab(0) + "</script>");
						}//end Using
						Main.DCCP(dirCNCFolder, "Script Done");
					}
				}
			}
			// Only a protected-disk job count of 2 triggers the workspace recalculation after all
			// scripts are written.
			if(Mill.mGS.ProtDiskJobCount == 2)
			{
				Wimport.RecalcWorkspace(ref W);
			}
		}

		#endregion

	}
}
