/*
 * Imports a work-piece triangle mesh into a 2D grid of top and bottom heights, sorts each triangle
 * into a surface class, and turns the grid into the outline contours and side-wall meshes of the
 * work volume and the milling workspace. PrepDataForImport is the full path. It runs
 * ImportWorkInGrid to build the grid and the per-triangle class array, then the optional drill and
 * cavity checks, then SaveSplitSTL to write one file per class, then GenWorkSpace to trace the
 * contours, and finally SetWorkBlankAlignment to rotate the saved meshes and trim them to the
 * blank's planes. RecalcWorkspace and SetWorkAlignmentAbsolute rebuild the grid from the saved
 * W.stl and repeat the later steps. The static STLtyp codes must be set by IniSTLtypen before
 * classification or splitting, and every tdFe or path array is used from index 1, with slot 0 left
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DentalCAM.Utils;
using MeldeRix;
using Convert = System.Convert;
using GridValue = DentalCAM.ViewModels.Module.Mill.GridValue;
using WorkConstants = DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants;


namespace DentalCAM.ViewModels.Module
{
	public static class Wimport
	{
		/// <summary>
		/// Class codes read by CheckDfE, ImportWorkInGrid and SaveSplitSTL. They are all zero until
		/// IniSTLtypen runs.
		/// </summary>
		public static STLAdditionalTypes STLtyp;

		/// <summary>
		/// Side data for one triangle, kept in an array parallel to the tdFe array (same index).
		/// Typ holds an STLtyp code, and both bytes are written per triangle to WSTLi.bin by
		/// SaveSplitSTL.
		/// </summary>
		[Serializable]
		public struct STLAdditionalInfo
		{
			public byte Typ;
			public byte Index;
		}

		public struct STLAdditionalTypes
		{
			public byte OuterSurfaceS0; //Top surface of the GD-Array
			public byte OuterSurfaceS1; //Bottom surface of the GD-Array

			/// <summary>
			/// Default class given by CheckDfE when no neighbouring grid cell is close enough in
			/// height.
			/// </summary>
			public byte OuterSurfaceUndercut;
			public byte Cavity;
			public byte Drilling;
			public byte Attachement;
		}

		/// <summary>
		/// Assigns the codes 1 to 6. SaveSplitSTL uses Typ directly as an index into six buckets,
		/// and other code compares Typ with the literals 2 and 3, so these values must stay as they
		/// are.
		/// </summary>
		public static void IniSTLtypen()
		{
			STLtyp.OuterSurfaceS0 = 1;
			STLtyp.OuterSurfaceS1 = 2;
			STLtyp.OuterSurfaceUndercut = 3;
			STLtyp.Cavity = 4;
			STLtyp.Drilling = 5;
			STLtyp.Attachement = 6;
		}

		public static void PrepDataForImport(ref Work W, ref tdFe[] D, ref float minX, ref float maxX, ref float minY, ref float maxY,
		                                     ref float minZ, ref float maxZ, Blank blank)
		{
			OffsetArray<GridValue> GD = null;
			P3D V = new P3D();
			STLAdditionalInfo[] dZ = null;
			float[,] TM = null;
			tdFe DfE = new tdFe();
			float Ax = 0;
			float aX = 0, aY = 0, VZ = 0;
			tdFe[] D1 = null;
			short i;
			var wDir = blank.GetWFolname(W).ToString();
			// Stores the untilted Z axis (0,0,1) under "HESV" in the work folder before anything
			// is rotated.
			V.X = 0;
			V.Y = 0;
			V.Z = 1;
			MW_DataGen.SaveVector("HESV", ref V, wDir);
			//Elemente bauen 				
			W.SetParameter(WorkConstants.Imp_CAMVersion, Constants.Version);
			// Builds GD and dZ from D. It also widens minX/maxX/minY/maxY by the shaft allowance
			// through the ref parameters, so the caller's bounds grow. minZ and maxZ are left
			// unchanged.
			ImportWorkInGrid(ref W, ref D, ref dZ, ref GD, ref minX, ref maxX, ref minY, ref maxY, blank);

			// Each of the two detection flags needs all three conditions: the material allows the
			// feature, the work parameter switches it on, and the indication type supports it.
			bool detectCavitiesAndDrills = Material.CheckMaterialForDrilling(blank.GetMaterialID(-1)) == 1
			                               && Convert.ToBoolean(W.GetParameter(WorkConstants.Imp_IsDetectDrillingsActivated))
			                               && FP.CheckTypForBohrung(Convert.ToInt16(W.GetParameter(WorkConstants.Imp_IndicationType))) == 1;

			bool detectCavities = Material.CheckMaterialForFitting(blank.GetMaterialID(-1)) == 1
			                      && Convert.ToBoolean(W.GetParameter(WorkConstants.Imp_IsDetectCavitiesActivated))
			                      && FP.CheckTypForPassung(Convert.ToInt16(W.GetParameter(WorkConstants.Imp_IndicationType))) == 1;

			// Announces both flags in one event before either check runs. Listeners receive the
			// work and an object array of the two booleans.
			Minidiator.Send("Wimport.OnCheckingCavitiesAndDrills", new GenericEventArgs(W, new object[] { detectCavitiesAndDrills, detectCavities }));

			// The drill check runs before the cavity check here. SetWorkAlignmentAbsolute uses the
			// opposite order.
			if (detectCavitiesAndDrills)
			{
				Minidiator.Send("Wimport.OnCheckingDrills", null);
				DrillAx5.Ax5DrillCheck(ref W, wDir, blank);
				Minidiator.Send("Wimport.OnCheckedDrills", null);
			}

			if (detectCavities)
			{
				Minidiator.Send("Wimport.OnCheckingCavities", null);
				Preplines.CheckForPreplines(W, D, dZ, GD, blank);
				Minidiator.Send("Wimport.OnCheckedCavities", null);
			}

			if (Material.MaterialIsIOP(blank.GetMaterialID(-1)) == 1)
				IVOS.IVOS_ExtractKF(W, GD);
			//Bei IOT den Untergrund als Undercuts zuweisen. Erlaubt einen gewissen Freiraum (Modellreaktion) zwischen Untergrund und INT-Oberfläche, ohne das Kollisionsprobleme die Folge sind.
			if (((blank.GetMaterialID(-1) == 23) || ((blank.GetMaterialID(-1) >= 338) && (blank.GetMaterialID(-1) <= 341))))
			{
				// Starts at 1 because slot 0 of dZ is unused. Every Typ 2 (bottom surface) becomes
				// Typ 3 (undercut). This must happen before SaveSplitSTL so that the split files
				// reflect the change.
				for (i = 1; i < dZ.Length; i++)
				{
					if (dZ[i].Typ == 2) dZ[i].Typ = 3;
				}
			}

			// Writes the Wsplit_*.stl files. GenWorkSpace reads Wsplit_3.stl through
			// Expand5AxWorkspace, so this call must come before it.
			SaveSplitSTL(W, wDir, D, dZ);

			if (Material.MaterialIsProteticDisk(blank.GetMaterialID(-1)) == 1)
			{
				// The Z translation is half the work height plus half the blank height, minus the
				// adhesive belt and a fixed 3.5 (occlusal setting) or 1. Example: maxZ-minZ = 10,
				// BlankHeight = 20 and a belt of 2 give 5 + 10 - 2 - 3.5 = 9.5.
				if (Material.GetMSP(Material.GetMaterialIndex(blank.GetMaterialID(-1)), ParameterAddresses.HK.Set.MS.ProteticDiskOklusal) == 1)
				{
					W.SetParameter(WorkConstants.Nest_TranslationZ,
					               (maxZ - minZ) / 2 + blank.GetShape(0).BlankHeight / 2 - Material.ProteticDiskAdhesiveBelt() - 3.5);
				}
				else
					W.SetParameter(WorkConstants.Nest_TranslationZ,
					               (maxZ - minZ) / 2 + blank.GetShape(0).BlankHeight / 2 - Material.ProteticDiskAdhesiveBelt() - 1);
			}

			//Support structure for PC and TG (4-axis-outer-fitting)
			if (((blank.GetMaterialID(-1) == 23) || ((blank.GetMaterialID(-1) >= 338) && (blank.GetMaterialID(-1) <= 341))))
			{
				// Loads a template mesh from the program's BD folder. Each vertex X and Y is
				// scaled by 1.5 and each Z is set to 0, which gives a flat plate saved as WBP.stl.
				// The loop starts at 1, which skips the empty slot 0.
				MW_DataGen.ReadSTL(ApplicationInfo.GetDentalCAMPath() + "\\BD\\D98MLS.stl", out D1, out ColoredMeshf MShi, false);
				//We simply add 50% frame for the workspace
				Material.GetZLimitationsProfiCAD();
				for (i = 1; i <= D1.GetUpperBound(0); i++)
				{
					D1[i].Point1X = D1[i].Point1X * 1.5f;
					D1[i].Point2X = D1[i].Point2X * 1.5f;
					D1[i].Point3X = D1[i].Point3X * 1.5f;
					D1[i].Point1Y = D1[i].Point1Y * 1.5f;
					D1[i].Point2Y = D1[i].Point2Y * 1.5f;
					D1[i].Point3Y = D1[i].Point3Y * 1.5f;
					D1[i].Point1Z = 0.0f;
					D1[i].Point2Z = 0.0f;
					D1[i].Point3Z = 0.0f;
				}
				MW_DataGen.SaveFieldInFile(ref D1, wDir + "WBP.stl");
			}

			//Grobe Werkstückquader berechnen
			GenWorkSpace(ref W, ref GD, 0, Convert.ToByte(W.GetParameter(WorkConstants.Imp_IsWorkTilted)), blank);

			//BLO-Check für gekipptes Werkstck.
			if (Convert.ToDouble(W.GetParameter(WorkConstants.Imp_IsWorkTilted)) == 1)
			{
				// BLOcheck receives the path of the work's own file. It returns angles and an
				// offset through ref parameters, and the Z minimum is thrown away.
				float DummyMinZ = 0;
				BLO.BLOcheck(wDir + W.GetParameter(WorkConstants.Nest_WorkFileName)?.ToString(), ref DummyMinZ, ref aX, ref aY, ref VZ, ref Ax,
				             Convert.ToInt16(W.GetParameter(WorkConstants.Imp_IndicationType)));
				// The three results are stored exactly in this pairing: Ax goes to the Z
				// translation, aY to the X rotation and VZ to the Y rotation.
				W.SetParameter(WorkConstants.Nest_TranslationZ, Ax);
				W.SetParameter(WorkConstants.Nest_RotationX, aY);
				W.SetParameter(WorkConstants.Nest_RotationY, VZ);
				// When WS.stl exists, it is copied to WST.stl and transformed by the work's
				// transform matrix. WST.stl is deleted first because File.Copy without the
				// overwrite flag throws if the target exists.
				var SBFN = blank.GetWFolname(W) + "WS.stl";
				if (File.Exists(SBFN))
				{
					float[,] TRMT = null;
					var transFN = blank.GetWFolname(W) + "WST.stl";
					if (File.Exists(transFN)) File.Delete(transFN);
					File.Copy(SBFN, transFN);
					W.SendTransMatrix(ref TRMT, 0, 0, true);
					float minx = 0, miny = 0;
					MW_DataGen.TransSTL(transFN, ref TRMT, ref minx, ref miny, 0, true, blank);
				}
			}

			// Applies the stored rotations and Z translation to the workspace meshes. This reads
			// the values just set above when the work is tilted.
			SetWorkBlankAlignment(ref W, Convert.ToSingle(W.GetParameter(WorkConstants.Nest_RotationX)),
			                      Convert.ToSingle(W.GetParameter(WorkConstants.Nest_RotationY)), Convert.ToSingle(W.GetParameter(WorkConstants.Nest_TranslationZ)), blank);
			//Userlabel erzeugen
			if (W.GetParameter(WorkConstants.Nest_UserMark).ToString() != "")
			{
				UserLabel.GenTextToSTL(W, W.GetParameter(WorkConstants.Nest_UserMark).ToString());
			}

			//End
			W.SetParameter(WorkConstants.C_RotAngleStep, 0);

			if (Convert.ToDouble(W.GetParameter(WorkConstants.Imp_IsWorkTilted)) == 1)
			{
				// Only tilted work with a non-zero 4-axis mode gets a Z rotation. The point
				// (0,0,10) is transformed by the work matrix, and the angle is atan(x/y). Example:
				// a transformed point (5,5,…) gives atan(1) ≈ 0.785 rad, and mode 2 adds π/2 to
				// give ≈ 2.356 rad.
				i = Convert.ToInt16(EngineSets.GetParaAx4Ax());
				if (i != 0)
				{
					W.SendTransMatrix(ref TM, 0, 0, false);
					DfE.Point1X = 0;
					DfE.Point1Y = 0;
					DfE.Point1Z = 10;
					World3D.Instance.TransDfe3D(ref DfE, ref TM);
					// An x of 0 gives angle 0 directly instead of dividing.
					if (DfE.Point1X == 0) Ax = 0;
					else
					{
						Ax = DfE.Point1X / DfE.Point1Y;
						Ax = (float) Math.Atan(Ax);
					}

					if (i == 2) Ax += (float) (Calc.Pi() / 2.0);

					W.SetParameter(WorkConstants.Nest_RotationZ, Ax);
					// The angle step becomes 180 only on this path. Otherwise it stays 0 as set
					// above.
					W.SetParameter(WorkConstants.C_RotAngleStep, 180);
				}
			}

			ExternCurveData.ECD_Reset();
		}

		public static void RecalcWorkspace(ref Work W, bool isCaldefenOversizeEnabled = false)
		{
			OffsetArray<GridValue> GD;
			tdFe[] D = null, SBD = null;
			float MaxX = 0.0f, MaxY = 0.0f;
			float minX = 0.0f, minY = 0.0f;
			int x, Y, i, j;
			var GS = MW_DataGen.GetMW_GS();
			// The margin around the work is the shaft value plus 4.5, the same margin that
			// ImportWorkInGrid uses.
			var tf = FP.MWwvShaft(ref W) + 4.5f;
			string wDir = Nesting.GetWFolname(W).ToString();
			ColoredMeshf M;
			// The flag picks which saved work mesh is rebuilt. The sinter bar mesh SB.stl is
			// always read, with the reader option set to true.
			if (!isCaldefenOversizeEnabled)
			{
				MW_DataGen.ReadSTL(wDir + "W.stl", out D, out M, false);
			}
			else
			{
				MW_DataGen.ReadSTL(wDir + "STL_IOMB.stl", out D, out ColoredMeshf M2, false);
			}

			MW_DataGen.ReadSTL(wDir + "SB.stl", out SBD, out ColoredMeshf MS, true);

			// The bounds use only Point1 of every third triangle (1, 4, 7, …) and are seeded from
			// the first triangle at i == 1.
			for (i = 1; i < D.Length; i += 3)
			{
				if ((i == 1) || (minX > D[i].Point1X)) minX = D[i].Point1X;
				if ((i == 1) || (minY > D[i].Point1Y)) minY = D[i].Point1Y;
				if ((i == 1) || (MaxX < D[i].Point1X)) MaxX = D[i].Point1X;
				if ((i == 1) || (MaxY < D[i].Point1Y)) MaxY = D[i].Point1Y;
			}

			// When SBD is null, the lifted comparison i < null is false and the loop is skipped.
			// Otherwise the sinter bar triangles can only widen the bounds seeded by D.
			for (i = 1; i < SBD?.Length; i += 3)
			{
				if (minX > SBD[i].Point1X) minX = SBD[i].Point1X;
				if (minY > SBD[i].Point1Y) minY = SBD[i].Point1Y;
				if (MaxX < SBD[i].Point1X) MaxX = SBD[i].Point1X;
				if (MaxY < SBD[i].Point1Y) MaxY = SBD[i].Point1Y;
			}

			MaxX = MaxX + tf;
			MaxY = MaxY + tf;
			minX = minX - tf;
			minY = minY - tf;
			// Bounds in mm become grid indices by dividing by the grid size and rounding. Example:
			// -18.8 / 0.5 = -37.6 rounds to -38.
			GD = new OffsetArray<GridValue>((int) Math.Round(minX / GS), (int) Math.Round(MaxX / GS), (int) Math.Round(minY / GS),
			                                (int) Math.Round(MaxY / GS));

			for (j = 1; j < D.Length; j++)
			{
				// Work triangles are entered with flag 1, and sinter bar triangles below with flag
				// 0.
				Mill.SetDfeInGrid(ref D[j], ref GD, GS, 1, 0.0f, false);
			}

			var AllBlankFeaturesIndexes = new tdFe[0];
			if (File.Exists(ApplicationInfo.UserDataPath + "\\.SBindexes.txt"))
			{
				// Each line of the file holds nine semicolon-separated floats, the three vertices
				// of one triangle.
				var rawFile = IOStreamHelper.ReadAllText(ApplicationInfo.UserDataPath + "\\.SBindexes.txt");
				var allLines = rawFile.Split('\n');
				AllBlankFeaturesIndexes = new tdFe[allLines.Length];
				for (int k = 0; k < allLines.Length; k++)
				{
					tdFe line = new tdFe();
					string[] splitLine = allLines[k].Split(';');
					line.Point1X = float.Parse(splitLine[0]);
					line.Point1Y = float.Parse(splitLine[1]);
					line.Point1Z = float.Parse(splitLine[2]);
					line.Point2X = float.Parse(splitLine[3]);
					line.Point2Y = float.Parse(splitLine[4]);
					line.Point2Z = float.Parse(splitLine[5]);
					line.Point3X = float.Parse(splitLine[6]);
					line.Point3Y = float.Parse(splitLine[7]);
					line.Point3Z = float.Parse(splitLine[8]);
					AllBlankFeaturesIndexes[k] = line;
				}
			}

			// The index file is deleted after reading, so it applies to one recalculation only.
			// File.Delete does not throw when the file is missing.
			File.Delete(ApplicationInfo.UserDataPath + "\\.SBindexes.txt");
			for (j = 1; j < SBD?.Length; j++)
			{
				tdFe indexOfFeature = SBD[j];
				bool isPartOfNesting = false;
				// A sinter bar triangle whose three points match any listed triangle is entered as
				// part of the nesting.
				for (int k = 0; k < AllBlankFeaturesIndexes.Length; k++)
				{
					if (tdFe.haveSamePoints(indexOfFeature, AllBlankFeaturesIndexes[k]))
					{
						isPartOfNesting = true;
						break;
					}
				}

				Mill.SetDfeInGrid(ref SBD[j], ref GD, GS, 0, 0.0f, isPartOfNesting);
			}

			for (x = GD.GetLowerBound(0); x < GD.GetLength(0); x++)
			{
				for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
				{
					// Flips the sign of every cell's bottom-side Z. ImportWorkInGrid skips cells
					// with Style 2, but this loop does not.
					GD[x, Y].Side[1].Z = GD[x, Y].Side[1].Z * -1;
				}
			}

			// Nest_SB_On selects the sinter bar branch of GenWorkSpace. No blank is passed, so the
			// current nesting blank is used.
			GenWorkSpace(ref W, ref GD, Convert.ToByte(W.GetParameter(WorkConstants.Nest_SB_On)),
			             Convert.ToByte(W.GetParameter(WorkConstants.Imp_IsWorkTilted)));
			SetWorkBlankAlignment(ref W, Convert.ToSingle(W.GetParameter(WorkConstants.Nest_RotationX)),
			                      Convert.ToSingle(W.GetParameter(WorkConstants.Nest_RotationY)), Convert.ToSingle(W.GetParameter(WorkConstants.Nest_TranslationZ)));
			// Rebuilds the displayed workspace after the files have been rewritten.
			World3D.Instance.ReLoadWorkSpace(ref W);
		}

		public static void SetWorkAlignmentAbsolute(ref Work W, float rX, float rY)
		{
			OffsetArray<GridValue> GD = null;
			P3D V = new P3D();
			STLAdditionalInfo[] dZ = null;
			float[,] TM = null;
			tdFe[] D = null;
			float minX = 0, maxX = 0;
			float minY = 0, maxY = 0;
			float minZ = 0, maxZ = 0;

			{
				// Rotation, tilt and the drilling and fit counts are reset first. The rotation is
				// then applied directly to the mesh files, and the checks below recount features
				// from zero.
				W.SetParameter(WorkConstants.Nest_RotationX, 0);
				W.SetParameter(WorkConstants.Nest_RotationY, 0);
				W.SetParameter(WorkConstants.Imp_IsWorkTilted, 0);
				W.SetParameter(WorkConstants.C_NumDrillings, 0);
				W.SetParameter(WorkConstants.C_NumFits, 0);
			}

			;
			float tf = FP.MWwvShaft(ref W) + 4.5f;
			string wDir = Nesting.GetWFolname(W).ToString();
			ColoredMeshf M;
			// The optional Wo.stl gets the same rotation and is overwritten in place. Its bounds
			// are not used.
			if (File.Exists(wDir + "Wo.stl"))
			{
				{
					MW_DataGen.ReadSTL(wDir + "Wo.stl", out D, out ColoredMeshf MSB, false);
				}

				;
				// Angles arrive in degrees and are converted to radians. Example: rX = 90 becomes
				// π/2.
				World3D.Instance.GetTransMatrix(0, 0, 0, (float) (rX * Calc.Pi() / 180.0), (float) (rY * Calc.Pi() / 180.0), 0, ref TM);
				for (int i = 1; i < D.Length; i++)
				{
					World3D.Instance.TransDfe3D(ref D[i], ref TM);
				}

				{
					MW_DataGen.SaveFieldInFile(ref D, wDir + "Wo.stl", false);
				}

				;
			}

			{
				MW_DataGen.ReadSTL(wDir + "W.stl", out D, out M, false);
			}

			;
			World3D.Instance.GetTransMatrix(0, 0, 0, (float) (rX * Calc.Pi() / 180.0), (float) (rY * Calc.Pi() / 180.0), 0, ref TM);
			// Each triangle is rotated first, and the bounds are then taken from its rotated
			// Point1, so minX to maxZ describe the rotated work.
			for (int i = 1; i < D.Length; i++)
			{
				World3D.Instance.TransDfe3D(ref D[i], ref TM);
				if ((i == 1) || (D[i].Point1X < minX)) minX = D[i].Point1X;
				if ((i == 1) || (D[i].Point1Y < minY)) minY = D[i].Point1Y;
				if ((i == 1) || (D[i].Point1X > maxX)) maxX = D[i].Point1X;
				if ((i == 1) || (D[i].Point1Y > maxY)) maxY = D[i].Point1Y;
				if ((i == 1) || (D[i].Point1Z < minZ)) minZ = D[i].Point1Z;
				if ((i == 1) || (D[i].Point1Z > maxZ)) maxZ = D[i].Point1Z;
			}

			{
				MW_DataGen.SaveFieldInFile(ref D, wDir + "W.stl", false);
			}
			//IOB
			if ((Material.MaterialIsIOP(Nesting.GetMaterialID(-1)) == 1) || (Nesting.GetMaterialID(-1) == 202) ||
			    (Nesting.GetMaterialID(-1) == 204))
			{
				TransMesh(wDir + "STL_IOB0.stl", TM);
				TransMesh(wDir + "STL_IOB1.stl", TM);
				TransMesh(wDir + "STL_IOT0.stl", TM);
				TransMesh(wDir + "STL_IOT1.stl", TM);
				if (File.Exists(wDir + "STL_IOBKA.stl")) TransMesh(wDir + "STL_IOBKA.stl", TM);
			}

			{
				// Both height parameters get the rotated Z extent of the work.
				W.SetParameter(WorkConstants.Imp_ZheightBLO0, maxZ - minZ);
				W.SetParameter(WorkConstants.Imp_ZheightBLO1, maxZ - minZ);
			}

			;
			maxX = maxX + tf;
			maxY = maxY + tf;
			minX = minX - tf;
			minY = minY - tf;
			{
				V.X = 0;
				V.Y = 0;
				V.Z = 1;
				MW_DataGen.SaveVector("HESV", ref V, wDir);
			}

			;
			// Rebuilds the grid and the class array from the rotated mesh. minX to maxY are
			// widened again inside by the same allowance.
			ImportWorkInGrid(ref W, ref D, ref dZ, ref GD, ref minX, ref maxX, ref minY, ref maxY);

			if (Material.CheckMaterialForFitting(Nesting.GetMaterialID(-1)) == 1
			    && Convert.ToDouble(W.GetParameter(WorkConstants.Imp_IsDetectCavitiesActivated)) != 0
			    && FP.CheckTypForPassung(Convert.ToInt16(W.GetParameter(WorkConstants.Imp_IndicationType))) == 1)
				Preplines.CheckForPreplines(W, D, dZ, GD);
			if (Material.CheckMaterialForDrilling(Nesting.GetMaterialID(-1)) == 1
			    && Convert.ToDouble(W.GetParameter(WorkConstants.Imp_IsDetectDrillingsActivated)) != 0
			    && FP.CheckTypForBohrung(Convert.ToInt16(W.GetParameter(WorkConstants.Imp_IndicationType))) == 1)
				DrillAx5.Ax5DrillCheck(ref W, wDir);
			if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1)) == 1) IVOS.IVOS_ExtractKF(W, GD);

			SaveSplitSTL(W, wDir, D, dZ);
			// Passes the rotation parameters that were set to 0 at the start of this method,
			// together with the stored Z translation.
			SetWorkBlankAlignment(ref W, Convert.ToSingle(W.GetParameter(WorkConstants.Nest_RotationX)),
			                      Convert.ToSingle(W.GetParameter(WorkConstants.Nest_RotationY)), Convert.ToSingle(W.GetParameter(WorkConstants.Nest_TranslationZ)));
			W.SetParameter(WorkConstants.C_RotAngleStep, 0);
			// Refreshes the grow data for the work's index.
			GlobalV.Mp.FillFGrow(Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)));
		}

		/// <summary>
		/// Reads an STL, applies TM to every triangle from index 1 and overwrites the same file.
		/// </summary>
		private static void TransMesh(string FN, float[,] TM)
		{
			tdFe[] D = null;
			MeldeRix.ColoredMeshf m_mShowMesh2;
			MW_DataGen.ReadSTL(FN, out D, out m_mShowMesh2, false);
			long i;
			for (i = 1; i < D.Length; i++)
			{
				World3D.Instance.TransDfe3D(ref D[i], ref TM);
			}

			MW_DataGen.SaveFieldInFile(ref D, FN, false);
		}

		public static void SetWorkBlankAlignment(ref Work W, float Ax, float aY, float VZ, Blank blank = null)
		{
			string wDir;
			tdFe[] D = null;
			string DDir;
			int i;
			float[,] TM = null;
			float[,] TMB = null;
			P3D V;
			V = new P3D();
			// A null blank falls back to the current nesting blank.
			if (blank == null)
			{
				blank = Nesting.GetBlank();
			}

			var shapes = blank.GetShapes();
			byte j;
			// ReferencePoint is treated as a 1-based shape index, so 0 and 1 both select shape 0.
			// The Z shift of that shape's material moves both trim planes.
			var materialIndex = Convert.ToInt32(W.GetParameter(WorkConstants.ReferencePoint));
			if (materialIndex > 0)
				materialIndex--;
			float matZShift = Material.GetMaterialZShift(shapes[materialIndex].MaterialID,
			                                             shapes[materialIndex].BlankHeight);
			wDir = blank.GetWFolname(W).ToString();
			var BlankHalfHeight = blank.GetHeight() / 2;
			W.SetParameter(WorkConstants.Nest_RotationX, Ax);
			W.SetParameter(WorkConstants.Nest_RotationY, aY);
			W.SetParameter(WorkConstants.Nest_TranslationZ, VZ);
			V.X = 0;
			V.Y = 0;
			V.Z = 1;
			// TM holds only the rotation and is used to trim. TMB adds the Z translation VZ and is
			// applied after trimming. V is the Z axis turned by TM and serves as the direction
			// along which wall points are slid onto the planes.
			World3D.Instance.GetTransMatrix(0, 0, 0, Ax, aY, 0, ref TM);
			World3D.Instance.GetTransMatrix(0, 0, VZ, Ax, aY, 0, ref TMB, 1);
			World3D.Instance.TransformPoint(ref V.X, ref V.Y, ref V.Z, ref TM, 0, 0, 0);
			//HeSV=Werkstückausrichtung im NC-Code-Bezugssystem 
			if (((blank.GetMaterialID(-1) == 23) || ((blank.GetMaterialID(-1) >= 338) && (blank.GetMaterialID(-1) <= 341))))
			{
				// For these material IDs only the parameters above are stored. No mesh is rotated
				// or trimmed, and the collision points are not refreshed.
				return;
			}

			W.ClearColPoints();
			var fileNamesToAlign = new string[]
			{
				"WV.stl", "WS.stl", "OpenAreaMesh.stl", "WVsb.stl", "WVsbHole.stl", "WSsbHole.stl", "WSsb.stl"
			};
			// j runs from 2 to 6 and reads entry j-1, so the files processed are WS.stl,
			// OpenAreaMesh.stl (from the user data Edit folder for j == 3), WVsb.stl, WVsbHole.stl
			// and WSsbHole.stl.
			for (j = 2; j <= 6; j++)
			{
				string Fn;
				if (j != 3)
					Fn = wDir + fileNamesToAlign[j - 1];
				else
				{
					Fn = ApplicationInfo.UserDataPath + "\\Edit\\" + fileNamesToAlign[j - 1];
				}

				if (File.Exists(Fn))
				{
					MW_DataGen.ReadSTL(Fn, out D, out ColoredMeshf MWV, false);
					if ((j == 5) || (j == 6))
					{
						// A hole mesh of length 1 has only the empty slot 0 and no triangles, so
						// its file is deleted instead of aligned.
						if (D.Length == 1)
						{
							File.Delete(Fn);
							continue;
						}
					}

					for (i = 1; i < D.Length; i++)
					{
						World3D.Instance.TransDfe3D(ref D[i], ref TM);
						byte tmpj;
						// Triangles in the first half of the array are handled as the first
						// triangle of each AddToWV wall pair, and those in the second half as the
						// second. The trim then sends each vertex to the plane it was built on.
						// Example: blank height 20 and shift 0 give planes at +10 and -10.
						if (i <= (D.Length - 1) / 2d) tmpj = 0;
						else tmpj = 1;
						TrimWSDfe(ref D[i], ref V, BlankHalfHeight + matZShift, -1f * BlankHalfHeight + matZShift, tmpj);
					}

					for (i = 1; i < D.Length; i++)
					{
						World3D.Instance.TransDfe3D(ref D[i], ref TMB);
					}

					MW_DataGen.SaveFieldInFile(ref D, Fn, false);
				}
			}

			//CALDEFEN‐Zuschlag
			if (Caldefen.IsCaldefenDisk(blank.GetMaterialID(-1)) == 1)
			{
				DDir = wDir + "WS.stl";
				MW_DataGen.ReadSTL(DDir, out D, out ColoredMeshf MWvOp, false);

				for (i = 1; i < D.Length; i++)
				{
					if (D[i].Point1Z > 0)
						D[i].Point1Z = Caldefen.GetIVZ_RoughArea();
					if (D[i].Point1Z < 0)
						D[i].Point1Z = Caldefen.GetIVZ_RoughArea() * -1;
					if (D[i].Point2Z > 0)
						D[i].Point2Z = Caldefen.GetIVZ_RoughArea();
					if (D[i].Point2Z < 0)
						D[i].Point2Z = Caldefen.GetIVZ_RoughArea() * -1;
					if (D[i].Point3Z > 0)
						D[i].Point3Z = Caldefen.GetIVZ_RoughArea();
					if (D[i].Point3Z < 0)
						D[i].Point3Z = Caldefen.GetIVZ_RoughArea() * -1;
				}

				MW_DataGen.SaveFieldInFile(ref D, wDir + "WS_IV.stl", false);
			}

			// Collision points were cleared before the files were rewritten and are rebuilt here
			// from them.
			World3D.Instance.collisionGrid.RefreshWorkColPoints(ref W, null, blank);
		}

		/// <summary>
		/// Typ 0 matches AddToWV's first triangle (Z0, Z1, Z0), and Typ 1 matches its second
		/// triangle (Z1, Z1, Z0), so each vertex is moved back to the plane it was built on.
		/// </summary>
		private static void TrimWSDfe(ref tdFe DfE, ref P3D V, float Z0, float Z1, byte Typ)
		{
			if (Typ == 0)
			{
				TrimWSpoint(ref DfE.Point1X, ref DfE.Point1Y, ref DfE.Point1Z, ref V, Z0);
				TrimWSpoint(ref DfE.Point2X, ref DfE.Point2Y, ref DfE.Point2Z, ref V, Z1);
				TrimWSpoint(ref DfE.Point3X, ref DfE.Point3Y, ref DfE.Point3Z, ref V, Z0);
			}
			else
			{
				TrimWSpoint(ref DfE.Point1X, ref DfE.Point1Y, ref DfE.Point1Z, ref V, Z1);
				TrimWSpoint(ref DfE.Point2X, ref DfE.Point2Y, ref DfE.Point2Z, ref V, Z1);
				TrimWSpoint(ref DfE.Point3X, ref DfE.Point3Y, ref DfE.Point3Z, ref V, Z0);
			}
		}

		/// <summary>
		/// Slides the point along V until its Z equals ZM, with t = (ZM - Z) / V.Z. Example: Z = 8,
		/// ZM = 10 and V = (0.1, 0, 0.995) give t ≈ 2.01, so x grows by about 0.2.
		/// </summary>
		private static void TrimWSpoint(ref float x, ref float Y, ref float Z, ref P3D V, float ZM)
		{
			float t = (ZM - Z) / V.Z;
			x = x + t * V.X;
			Y = Y + t * V.Y;
			Z = Z + t * V.Z;
		}

		public static byte ImportWorkInGrid(ref Work W, ref tdFe[] D, ref STLAdditionalInfo[] dZ, ref OffsetArray<GridValue> GD,
		                                    ref float minX, ref float maxX, ref float minY, ref float maxY, Blank blank = null)
		{
			int hn;
			int Index3;

			var RotationIndex = new int[2];
			ToolCalc.ToolAreaSet[] TU = null;
			if (blank == null)
			{
				blank = Nesting.GetBlank();
			}

			// GS is the grid cell size. tf is the margin, the shaft value plus 4.5. This margin is
			// larger than the tf or tf+1 radius that GenWorkSpace later marks around the contour.
			var GS = MW_DataGen.GetMW_GS(blank);
			var tf = FP.MWwvShaft(ref W, blank) + 4.5f;
			//Ring um das Werkstück herum säubern								
			ToolCalc.GetToolArea2D((float) (GS * Math.Pow(2, 0.5)), GS, 1, ref TU);
			maxX = maxX + tf;
			maxY = maxY + tf;
			minX = minX - tf;
			minY = minY - tf;
			var minx = (int) Math.Round(minX / GS);
			var maxx = (int) Math.Round(maxX / GS);
			var miny = (int) Math.Round(minY / GS);
			var maxY2 = (int) Math.Round(maxY / GS);
			// Every cell is allocated before the triangles are entered, so later reads of Side
			// never find an empty cell.
			GD = new OffsetArray<GridValue>(minx, maxx, miny, maxY2);
			for (int i = minx; i <= maxx; i++)
			{
				for (int j = miny; j <= maxY2; j++)
				{
					GD[i, j] = new GridValue();
				}
			}


			for (int i = 1; i < D.Length; i++)
			{
				Mill.SetDfeInGrid(ref D[i], ref GD, GS, 1);
			}

			// dZ is parallel to D, with slot 0 unused.
			dZ = new STLAdditionalInfo[D.Length];
			if (Material.MaterialIsPreFabAb(blank.GetMaterialID(-1)) == 1)
			{
				//Keine Unterscheidung zwischen den beiden Seiten einer extruierten DRF notwendig						
				for (int i = 1; i < D.Length; i++)
				{
					dZ[i].Typ = STLtyp.OuterSurfaceS0;
				}
			}

			else
			{
				for (int i = 1; i < D.Length; i++)
				{
					// The cell is taken from Point1 by truncation toward zero, while the grid
					// bounds above use rounding.
					hn = (int) (D[i].Point1X / GS);
					Index3 = (int) (D[i].Point1Y / GS);
					CheckDfE(hn, Index3, D[i].Point1Z, ref GD, ref TU, ref dZ[i]);
				}
			}

			// Bottom-side Z is negated after classification. CheckDfE therefore compares against
			// the values as SetDfeInGrid stored them.
			for (int i = GD.GetLowerBound(0); i < GD.GetLength(0); i++)
			{
				for (int j = GD.GetLowerBound(1); j < GD.GetLength(1); j++)
				{
					//for IOT / IOJ Disk, we do not invert
					if (GD[i, j].Side[0].Style != 2)
						GD[i, j].Side[1].Z = GD[i, j].Side[1].Z * -1;
				}
			}

			// Always returns 1.
			return 1;
		}

		private static void CheckDfE(int x, int Y, float Z, ref OffsetArray<GridValue> GD, ref ToolCalc.ToolAreaSet[] TU,
		                             ref STLAdditionalInfo STLt)
		{
			// Undercut stays the result when no neighbour is close enough in height, when the cell
			// is out of range, or when an exception is traced.
			STLt.Typ = STLtyp.OuterSurfaceUndercut;
			try
			{
				for (int i = 1; i < TU.Length; i++)
				{
					if (ToolCalc.InRange(ref GD, x, Y, 0, 0, 0, 0) == 0) return;
					// The first neighbour whose top minus 0.6 lies below Z, or whose bottom plus
					// 0.6 lies above Z, decides the class. The triangle becomes top (S0) if it is
					// closer to its own cell's top than to that neighbour's bottom, and bottom
					// (S1) otherwise. Example: Z = 5, neighbour top 5.3, own top 5.2 and neighbour
					// bottom -3 give 4.7 < 5, then 0.2 < 8, so S0.
					if (((GD[x + TU[i].dX, Y + TU[i].dY].Side[0].Z - 0.6) < Z) || ((GD[x + TU[i].dX, Y + TU[i].dY].Side[1].Z + 0.6) > Z))
					{
						if (Math.Abs(GD[x, Y].Side[0].Z - Z) < Math.Abs(GD[x + TU[i].dX, Y + TU[i].dY].Side[1].Z - Z))
							STLt.Typ = STLtyp.OuterSurfaceS0;
						else
							STLt.Typ = STLtyp.OuterSurfaceS1;
						return;
					}
				}
			}
			catch (Exception e)
			{
				ExceptionHandler.TraceException(e);
			}
		}

		public static void GenWorkSpace(ref Work W, ref OffsetArray<GridValue> GD, byte HaveSinBar = 0, byte isWorkSpaceOffsetIncreased = 0,
		                                Blank blank = null)
		{
			PathSets[] P = null;
			int X, Y;
			int i;
			ToolCalc.ToolAreaSet[] TU = null;
			tdFe[] WV = null;
			int minX = 0;
			int maxX = 0;
			int minY = 0;
			int maxY = 0;
			OffsetArray<byte> GDBs;
			ToolCalc.ToolAreaSet[] T = null;
			string SourceFile = null;
			if (blank == null)
			{
				blank = Nesting.GetBlank();
			}

			// The material Z shift is passed as VZ to every GenWSgrafic call here, which moves the
			// generated walls up or down.
			var stripeUndercutSize = Material.GetMaterialZShift(blank.GetMaterialID(-1), blank.GetShape(0).BlankHeight);
			var wDir = blank.GetWFolname(W).ToString();
			PathSets[] SBP = new PathSets[1];
			var tf = FP.MWwvShaft(ref W, blank);
			var GS = MW_DataGen.GetMW_GS(blank);
			W.ResetWV(); //Reset Object, else carry contour
			FBC.MarkWorkVolume(ref GD, 0, 1);
			// Traces the marked work volume into the 1-based point list P. Every second point goes
			// into the work path with its mid height.
			FBC.CPA(ref GD, 0, ref P, 0, 0, 0);
			for (i = 1; i < P.Length; i += 2)
			{
				W.AddToPath(P[i].X * GS, P[i].Y * GS, P[i].Zmiddle, 1, 1);
			}

			// Builds the wall mesh of the work volume outline and saves it as WV.stl, and stores
			// the same sampled outline as ExternalContourWV.
			GenWSgrafic(ref P, blank.GetShape(0).BlankHeight / 2, ref WV, GS, stripeUndercutSize);
			MW_DataGen.SaveFieldInFile(ref WV, wDir + "WV.stl");
			UpdateContoursInWork(P, DeadArea.ContourType.WorkV, GS, W);
			// A user mark that still sits at (0,0) is placed 5 mm right of the first wall vertex.
			// This needs WV to contain at least one triangle.
			if ((Convert.ToDouble(W.GetParameter(WorkConstants.Nest_UserMarkVX)) == 0) &&
			    (Convert.ToDouble(W.GetParameter(WorkConstants.Nest_UserMarkVY)) == 0))
			{
				W.SetParameter(WorkConstants.Nest_UserMarkVX, WV[1].Point1X + 5);
				W.SetParameter(WorkConstants.Nest_UserMarkVY, WV[1].Point1Y);
			}

			// For these material IDs the workspace is not traced. A fixed template chosen by blank
			// ID, and by which side of 0 the work's centre X lies on, is copied over WS.stl. The
			// method then returns without the sinter bar or workspace contours.
			if (((blank.GetMaterialID(-1) == 23) || ((blank.GetMaterialID(-1) >= 338) && (blank.GetMaterialID(-1) <= 341))))
			{
				for (i = 1; i < P.Length; i += 2)
				{
					if ((i == 1) || (minX > P[i].X)) minX = P[i].X;
					if ((i == 1) || (maxX < P[i].X)) maxX = P[i].X;
				}

				X = (int) Math.Round((minX + maxX) / 2.0);
				if (Convert.ToDouble(blank.GetBlankID()) == 300)
				{
					if (X < 0)
					{
						SourceFile = "PC_WS_HL.stl";
					}
					else
					{
						SourceFile = "PC_WS_HR.stl";
					}
				}
				else if (Convert.ToDouble(blank.GetBlankID()) == 302)
				{
					if (X < 0)
					{
						SourceFile = "PC_WSMT_HL.stl";
					}
					else
					{
						SourceFile = "PC_WSMT_HR.stl";
					}
				}
				else if (Convert.ToDouble(blank.GetBlankID()) == 301)
				{
					SourceFile = "PC_WS_F.stl";
				}
				else if (Convert.ToDouble(blank.GetBlankID()) == 303)
				{
					SourceFile = "PC_WSMT_F.stl";
				}

				File.Copy(
				          ApplicationInfo.GetDentalCAMPath() + "\\BD\\" + SourceFile,
				          wDir + "WS.stl", true);
				return;
			}

			// Tilted work gets a dilation radius larger by 1.
			if (isWorkSpaceOffsetIncreased == 1)
			{
				tf++;
			}

			// Marks every cell within tf of each contour point. This dilates the work volume by
			// the shaft radius to form the workspace.
			ToolCalc.GetToolArea2D(tf, GS, 0, ref TU);
			for (i = 1; i < P.Length; i++)
			{
				for (int j = 1; j < TU.Length; j++)
				{
					X = P[i].X + TU[j].dX;
					Y = P[i].Y + TU[j].dY;
					GD[X, Y].Side[0].Marker = 1;
				}
			}

			//Stab Bereich freimachen holewise
			Transfer.KillFile(wDir + "WSsbHole.stl");
			Transfer.KillFile(wDir + "WVsbHole.stl");
			// Adds marked cells for cavities, drillings, attachments and 5-axis undercuts before
			// the workspace is traced.
			ExpandWS(ref W, wDir, ref GD, GS, blank.GetShape(0).BlankHeight / 2);

			//Produktionsstab entfärben
			if (HaveSinBar == 1)
			{
				// The sinter bar type is read from a one-time file that is deleted after parsing.
				var tmp = IOStreamHelper.ReadAllText(blank.GetWFolname(W) + ".sinterBarType");
				var sinterType = int.Parse(tmp);
				File.Delete(blank.GetWFolname(W) + ".sinterBarType");
				//Temporaere Backups fuer lokales Deaktivieren des Marker=1
				GDBs = new OffsetArray<byte>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
				var tempNegativeSinterbar = new OffsetArray<byte>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
				for (X = GD.GetLowerBound(0); X < GD.GetLength(0); X++)
				{
					for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
					{
						GDBs[X, Y] = GD[X, Y].Side[0].Marker;
						if ((GD[X, Y].Side[0].HasValue == 1) && (GD[X, Y].Side[0].NoBar == 0))
						{
							GD[X, Y].Side[0].Marker = 1;
						}
						else
						{
							GD[X, Y].Side[0].Marker = 0;
						}
						
						if (sinterType > 1)
						{
							tempNegativeSinterbar[X, Y] = Convert.ToByte((GD[X, Y].notSinterBarConnection) & Convert.ToBoolean(GD[X, Y].Side[0].Marker));
						}
					}
				}

				FBC.CPA(ref GD, 0, ref P, 0, 0, 0);
				ToolCalc.GetToolArea2D((float) 1.5, GS, 0, ref T);
				// Each point of the bar contour gets path type 2 only if the first hit within 1.5
				// is a backed-up workspace cell. A hit in tempNegativeSinterbar, or no hit at all,
				// gives type 1. The backup is checked first for each neighbour.
				for (i = 1; i < P.Length; i++)
				{
					byte isUndercut = 0;
					
					for (var tUndercut = 1; tUndercut < T.Length; tUndercut++)
					{
						if (GDBs[P[i].X + T[tUndercut].dX, P[i].Y + T[tUndercut].dY] == 1)
						{
							isUndercut = 1;
							break;
						}
						if (tempNegativeSinterbar[P[i].X + T[tUndercut].dX, P[i].Y + T[tUndercut].dY] == 1)
						{
							isUndercut = 2;
							break;
						}
						
					}
					if (isUndercut == 0)
					{
						W.AddToPath(P[i].X * GS, P[i].Y * GS, 0, 1, 10);
					}
					else if (isUndercut == 1)
					{
						W.AddToPath(P[i].X * GS, P[i].Y * GS, 0, 2, 10);
					}
					else if (isUndercut == 2)
					{
						W.AddToPath(P[i].X * GS, P[i].Y * GS, 0, 1, 10);
					}
				}

				GenWSgrafic(ref P, blank.GetShape(0).BlankHeight / 2, ref WV, GS, stripeUndercutSize);
				MW_DataGen.SaveFieldInFile(ref WV, wDir + "WVsb.stl");

				//Andere Stäbe holewise
				ToolCalc.GetToolArea2D(FP.GetSinBarDistance(), GS, 0, ref TU);


				//Wenn bisher HolewiseBar, dann wird der FBC-Hole Algo benutzt
				if (Convert.ToDouble(W.GetParameter(WorkConstants.Nest_SB_Typ)) == 3)
				{
					for (i = 1; i < P.Length; i++)
					{
						if ((i == 1) || (minX > P[i].X)) minX = P[i].X;
						if ((i == 1) || (maxX < P[i].X)) maxX = P[i].X;
						if ((i == 1) || (minY > P[i].Y)) minY = P[i].Y;
						if ((i == 1) || (maxY < P[i].Y)) maxY = P[i].Y;
						GD[P[i].X, P[i].Y].Side[1].Marker = 1;
					}

					X = (int) Math.Round((minX + maxX) / 2.0);
					Y = (int) Math.Round((minY + maxY) / 2.0);
					for (; Y < GD.GetLength(1); Y++)
					{
						if (GD[X, Y].Side[0].Marker == 1)
						{
							break;
						}
					}

					if (Y < GD.GetLength(1) - 1)
					{
						FBC.CPA(ref GD, 0, ref SBP, 1, X, Y);

						// A traced hole with fewer than 61 entries is too short, and the mode is
						// set to 2 instead.
						if (SBP.Length < 61)
						{
							W.SetParameter(WorkConstants.Nest_SB_Typ, 2);
						}
						else
						{
							for (i = 1; i < SBP.Length; i += 2)
							{
								W.AddToPath(SBP[i].X * GS, SBP[i].Y * GS, 0, 1, 11);
							}

							GenWSgrafic(ref SBP, blank.GetShape(0).BlankHeight / 2, ref WV, GS, stripeUndercutSize);
							MW_DataGen.SaveFieldInFile(ref WV, wDir + "WVsbHole.stl");
							for (i = 1; i < SBP.Length; i++)
							{
								for (int j = 1; j < TU.Length; j++)
								{
									X = SBP[i].X + TU[j].dX;
									Y = SBP[i].Y + TU[j].dY;
									GD[X, Y].Side[0].Marker = 1;
								}
							}

							X = (int) Math.Round((minX + maxX) / 2.0);
							Y = (int) Math.Round((minY + maxY) / 2.0);
							for (; Y < GD.GetLength(1); Y++)
							{
								if (GD[X, Y].Side[0].Marker == 1)
								{
									break;
								}
							}

							if (Y < GD.GetLength(1) - 1)
							{
								FBC.CPA(ref GD, 0, ref SBP, 1, X, Y);

								// The workspace hole contour is added in reverse order, from the
								// last point down in steps of 2, with type 2.
								for (i = SBP.Length - 1; i >= 1; i -= 2)
								{
									W.AddToPath(SBP[i].X * GS, SBP[i].Y * GS, 0, 2, 12);
								}

								GenWSgrafic(ref SBP, blank.GetShape(0).BlankHeight / 2, ref WV, GS, stripeUndercutSize);
								MW_DataGen.SaveFieldInFile(ref WV, wDir + "WSsbHole.stl");
								UpdateContoursInWork(SBP, DeadArea.ContourType.WorkSpaceHole, GS, W);
							}
						}
					}
					else
					{
						// No marked cell was found above the centre, so the mode falls back to 2.
						W.SetParameter(WorkConstants.Nest_SB_Typ, 2);
					}
				}

				//Werkstuckaußenkontur freimachen
				for (i = 1; i < P.Length; i++)
				{
					for (int j = 1; j < TU.Length; j++)
					{
						X = P[i].X + TU[j].dX;
						Y = P[i].Y + TU[j].dY;
						GD[X, Y].Side[0].Marker = 1;
					}
				}

				//Altestände wiederherstellen
				for (X = GD.GetLowerBound(0); X < GD.GetLength(0); X++)
				{
					for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
					{
						if (GDBs[X, Y] == 1)
						{
							GD[X, Y].Side[0].Marker = 1;
						}
					}
				}
			}

			//Am gesamten WV-Rand muss mark=0 ´sein
			for (X = GD.GetLowerBound(0); X < GD.GetLength(0); X++)
			{
				GD[X, GD.GetLowerBound(1)].Side[0].Marker = 0;
				GD[X, GD.GetLength(1) - 1].Side[0].Marker = 0;
			}

			for (Y = GD.GetLowerBound(1); Y < GD.GetLength(1); Y++)
			{
				GD[GD.GetLowerBound(0), Y].Side[0].Marker = 0;
				GD[GD.GetLength(0) - 1, Y].Side[0].Marker = 0;
			}

			// The final trace is the workspace outline. Every second point is added with type 2,
			// and the wall mesh is saved as WS.stl.
			FBC.CPA(ref GD, 0, ref P, 0, 0, 0);
			for (i = 1; i < P.Length; i += 2)
			{
				W.AddToPath(P[i].X * GS, P[i].Y * GS, 0, 2, 2);
			}


			GenWSgrafic(ref P, blank.GetShape(0).BlankHeight / 2, ref WV, GS, stripeUndercutSize);


			MW_DataGen.SaveFieldInFile(ref WV, wDir + "WS.stl");
			UpdateContoursInWork(P, DeadArea.ContourType.WorkSpace, GS, W);
			// Without a sinter bar, the same mesh is also saved as WSsb.stl.
			if (HaveSinBar == 0) MW_DataGen.SaveFieldInFile(ref WV, wDir + "WSsb.stl");
		}

		private static void ExpandWS(ref Work W, string DDir, ref OffsetArray<GridValue> GD, float GS, float ZM0)
		{
			float[,] TM = null;
			P3D V;
			V = new P3D();
			P3D E0;
			E0 = new P3D();
			P3D E1;
			E1 = new P3D();
			ToolCalc.ToolAreaSet[] TU = null;
			var L = new tLevel[2];
			W.SendTransMatrix(ref TM, 1, 0);
			//Hilfsebenen erzeugen
			GetBlankLevelHN(ref ZM0, ref TM, ref L[0]);
			ZM0 = ZM0 * -1;
			GetBlankLevelHN(ref ZM0, ref TM, ref L[1]);
			ToolCalc.GetToolArea2D((float) 1.60, GS, 1, ref TU);
			// For each cavity, the axis from CavI{i}.stl gives the projection direction, and
			// CavD{i}.stl is projected onto the lower plane using a 1.6 radius.
			for (var i = 1; i <= Convert.ToDouble(W.GetParameter(WorkConstants.C_NumFits)); i++)
			{
				var FNIn = DDir + "CavI" + i + ".stl";
				MW_Curves.GetVector(ref FNIn, ref E0, ref E1);
				V.X = E1.X - E0.X;
				V.Y = E1.Y - E0.Y;
				V.Z = E1.Z - E0.Z;
				ProjectMesh(DDir + "CavD" + i + ".stl", ref V, ref L[1], ref GD, GS, ref TU);
			}

			{
				for (var i = 1; i <= Convert.ToDouble(W.GetParameter(WorkConstants.C_NumDrillings)); i++)
				{
					var FNIn = DDir + "BV" + i + ".stl";
					MW_Curves.GetVector(ref FNIn, ref E0, ref E1);
					// A drilling's axis is reversed, and its direction picks the plane: positive Z
					// goes to the upper plane, otherwise the lower one.
					V.X = (E1.X - E0.X) * -1;
					V.Y = (E1.Y - E0.Y) * -1;
					V.Z = (E1.Z - E0.Z) * -1;
					byte tempCDir;
					if (V.Z > 0) tempCDir = 0;
					else tempCDir = 1;
					ProjectMesh(DDir + "BD" + i + ".stl", ref V, ref L[tempCDir], ref GD, GS, ref TU);
				}
			}

			{
				ToolCalc.GetToolArea2D((float) 2.0, GS, 1, ref TU);
				for (var i = 1; i <= Convert.ToDouble(W.GetParameter(WorkConstants.C_CountAttachments)); i++)
				{
					var FNIn = DDir + "GSV" + i + ".stl";
					MW_Curves.GetVector(ref FNIn, ref E0, ref E1);
					V.X = E1.X - E0.X;
					V.Y = E1.Y - E0.Y;
					V.Z = E1.Z - E0.Z;
					// Attachments use a 2.0 radius and are projected onto both planes.
					ProjectMesh(DDir + "GSC" + i + ".stl", ref V, ref L[0], ref GD, GS, ref TU);
					ProjectMesh(DDir + "GSC" + i + ".stl", ref V, ref L[1], ref GD, GS, ref TU);
				}
			}

			Expand5AxWorkspace(ref W, DDir, ref GD, GS);
		}

		private static void Expand5AxWorkspace(ref Work W, string DDir, ref OffsetArray<GridValue> GD, float GS)
		{
			tdFe[] D = null;
			ToolCalc.ToolAreaSet[] TU = null;
			try
			{
				// Nothing is marked unless the indication type, the engine, the material and a
				// readable Wsplit_3.stl (the undercut triangles) all allow it.
				if (FP.WorkTypHas5AxWSExtension(Convert.ToInt32(W.GetParameter(WorkConstants.Imp_IndicationType))) == 0) return;

				if (EngineSets.Is5AxEngine() && Material.MatAllow5AxSim(Nesting.GetMaterialID(-1)) == 1
				    && File.Exists(DDir + "Wsplit_3.stl")
				    && MW_DataGen.ReadSTL(DDir + "Wsplit_3.stl", out D, out ColoredMeshf MUndercut, false) == 1)
				{
					ToolCalc.GetToolArea2D(Material.Get5AxExpansionRadius(Nesting.GetMaterialID(-1), Nesting.GetHeight()), GS, 0, ref TU);
					for (int i = 1; i < D.Length; i++)
					{
						var x0 = (int) (D[i].Point1X / GS);
						var y0 = (int) (D[i].Point1Y / GS);
						for (int j = 1; j < TU.Length; j++)
						{
							var x = x0 + TU[j].dX;
							var y = y0 + TU[j].dY;
							// Only cells strictly inside the grid are marked, so the frame that
							// GenWorkSpace clears stays unmarked.
							if ((x > GD.GetLowerBound(0)) && (x < GD.GetLength(0) - 1) && (y > GD.GetLowerBound(1)) && (y < GD.GetLength(1) - 1))
								GD[x, y].Side[0].Marker = 1;
						}
					}
				}
			}
			catch (Exception e)
			{
				// Any exception is shown to the user, and the grid keeps the marks made so far.
				ExceptionHandler.ShowException(e);
			}
		}

		private static void ProjectMesh(string FN, ref P3D V, ref tLevel E, ref OffsetArray<GridValue> GD, float GS,
		                                ref ToolCalc.ToolAreaSet[] TA)
		{
			tdFe[] D = null;
			P3D P;
			P = new P3D();
			P3D SP;
			SP = new P3D();

			double[] L = new double[3];
			MW_DataGen.ReadSTL(FN, out D, out ColoredMeshf MShi, true); //Option hier wirksam		

			for (int i = 1; i < D?.Length; i++)
			{
				P.X = D[i].Point2X;
				P.Y = D[i].Point2Y;
				P.Z = D[i].Point2Z;
				// Point2 of each triangle is projected along V onto plane E. The cells between the
				// point and its projection are then walked.
				PointLevelSection(ref P, ref V, ref E, ref SP);
				var x0 = (int) (P.X / GS);
				var y0 = (int) (P.Y / GS);
				var x1 = (int) (SP.X / GS);
				var y1 = (int) (SP.Y / GS);
				L[1] = x1 - x0;
				L[2] = y1 - y0;
				L[0] = Math.Pow(Math.Pow(L[1], 2) + Math.Pow(L[2], 2), (float) 0.5) * GS;
				// The number of steps is the length in mm divided by 0.8, rounded, with at least
				// 1, and the last step is snapped to the end cell. Example: a (3,4) cell offset at
				// GS 0.5 gives 2.5 mm and 3 steps, reaching cells (+1,+1), (+2,+3) and (+3,+4).
				short FKinter = (short) Math.Round(L[0] / 0.8, 0);
				if (FKinter < 1) FKinter = 1;
				for (int j = 1; j <= FKinter; j++)
				{
					var x = (int) Math.Round(x0 + L[1] * j / FKinter);
					var y = (int) Math.Round(y0 + L[2] * j / FKinter);
					if (j == FKinter)
					{
						x = x1;
						y = y1;
					}

					for (int k = 1; k < TA.Length; k++)
					{
						// Cells outside the grid are skipped.
						if (ToolCalc.InRange(ref GD, x + TA[k].dX, y + TA[k].dY, 0, 0, 0, 0) == 1)
							GD[x + TA[k].dX, y + TA[k].dY].Side[0].Marker = 1;
					}
				}
			}
		}

		/// <summary>
		/// Intersects the line P + Q·V with the plane N·X = b, where Q = (b - N·P) / (N·V).
		/// Example: plane z = 10, P = (0,0,2) and V = (1,0,2) give Q = 4, so SP = (4,0,10).
		/// </summary>
		private static void PointLevelSection(ref P3D P, ref P3D V, ref tLevel E, ref P3D SP)
		{
			var Q = (E.b - P.X * E.NX - P.Y * E.NY - P.Z * E.NZ) / (V.X * E.NX + V.Y * E.NY + V.Z * E.NZ);
			SP.X = P.X + Q * V.X;
			SP.Y = P.Y + Q * V.Y;
			SP.Z = P.Z + Q * V.Z;
		}


		/// <summary>
		/// A plane in the form N·X = b, with N a unit normal.
		/// </summary>
		private struct tLevel
		{
			public float NX;
			public float NY;
			public float NZ;
			public float b;
		}

		private static void GetBlankLevelHN(ref float Z, ref float[,] TM, ref tLevel E)
		{
			P3D V;
			V = new P3D();
			P3D Pa;
			Pa = new P3D();
			P3D Pb;
			Pb = new P3D();
			Pb.X = 0;
			Pb.Y = 0;
			Pb.Z = 0;
			Pa.X = 0;
			Pa.Y = 0;
			Pa.Z = Z;
			// The translation column of TM is passed in, so the plane follows the moved work. b
			// makes the plane pass through the transformed (0,0,Z).
			World3D.Instance.TransformPoint(ref Pb.X, ref Pb.Y, ref Pb.Z, ref TM, TM[0, 3], TM[1, 3], TM[2, 3]);
			World3D.Instance.TransformPoint(ref Pa.X, ref Pa.Y, ref Pa.Z, ref TM, TM[0, 3], TM[1, 3], TM[2, 3]);
			V.X = Pa.X - Pb.X;
			V.Y = Pa.Y - Pb.Y;
			V.Z = Pa.Z - Pb.Z;
			MW_DataGen.NormaliseVector(ref V);
			E.NX = V.X;
			E.NY = V.Y;
			E.NZ = V.Z;
			E.b = Pa.X * E.NX + Pa.Y * E.NY + Pa.Z * E.NZ;
		}


		/// <summary>
		/// Turns a closed contour into vertical wall triangles from Zmat+VZ down to -Zmat+VZ.
		/// Example: P of length 10 gives the samples P1, P4, P7 and then P1 again, so there are 3
		/// segments and WV has length 7. Segment j is stored at j and j+3.
		/// </summary>
		public static void GenWSgrafic(ref PathSets[] P, float Zmat, ref tdFe[] WV, float GS, float VZ = 0)
		{
			List<PathSets> Pr = null;
			byte StepSize = 3;
			ShortenPath(ref P, StepSize, 1, ref Pr);

			// Pr starts with an empty slot 0 and ends with the closing point, so its segments
			// number Count - 2.
			var NumElements = Pr.Count - 2;
			WV = new tdFe[NumElements * 2 + 1];
			for (int j = 1; j < Pr.Count - 1; j++)
			{
				var x = j + 1; //PointNr für den CP0
				AddToWV(Pr[x - 1].X * GS, Pr[x - 1].Y * GS, Pr[x].X * GS, Pr[x].Y * GS, Zmat + VZ, -1f * Zmat + VZ, ref WV, j, NumElements);
			}
		}

		public static void ShortenPath(ref PathSets[] P, short StepSize, byte ClaspContour, ref List<PathSets> Pr)
		{
			Pr = new List<PathSets>();
			Pr.Add(new PathSets());
			// Takes every StepSize-th point from index 1. The last entry, P[Length-1], is never
			// sampled.
			for (int i = 1; i < P.Length - 1; i += StepSize)
			{
				{
					Pr.Add(P[i]);
				}

				;
			}

			// With ClaspContour 1, the first point is appended again to close the loop.
			if (ClaspContour == 1)
			{
				Pr.Add(P[1]);
			}
		}

		public static void AddToWV(float X1, float Y1, float X2, float Y2, float Z0, float Z1, ref tdFe[] WV, int i, int NumE)
		{
			// The first triangle is (X1,Y1,Z0), (X1,Y1,Z1), (X2,Y2,Z0), and the second at i+NumE
			// is (X2,Y2,Z1), (X1,Y1,Z1), (X2,Y2,Z0). SetWorkBlankAlignment depends on this layout
			// of halves.
			WV[i].Point1X = X1;
			WV[i].Point2X = X1;
			WV[i].Point3X = X2;

			WV[i].Point1Y = Y1;
			WV[i].Point2Y = Y1;
			WV[i].Point3Y = Y2;

			WV[i].Point1Z = Z0;
			WV[i].Point2Z = Z1;
			WV[i].Point3Z = Z0;
			{
				WV[i + NumE] = WV[i];
			}

			;
			WV[i + NumE].Point1X = WV[i].Point3X;
			WV[i + NumE].Point1Y = WV[i].Point3Y;
			WV[i + NumE].Point1Z = WV[i].Point2Z;
		}

		public static void SaveSplitSTL(Work W, string DDir, tdFe[] D, STLAdditionalInfo[] dZ)
		{
			short i;
			int j;
			short AT = 6;
			var SF = new string[AT + 1];
			var CC = new int[AT + 1];
			// File names come from the STLtyp codes, so IniSTLtypen must have run to give Wsplit_1
			// to Wsplit_6.
			SF[1] = DDir + "Wsplit_" + STLtyp.OuterSurfaceS0 + ".stl";
			SF[2] = DDir + "Wsplit_" + STLtyp.OuterSurfaceS1 + ".stl";
			SF[3] = DDir + "Wsplit_" + STLtyp.OuterSurfaceUndercut + ".stl";
			SF[4] = DDir + "Wsplit_" + STLtyp.Cavity + ".stl";
			SF[5] = DDir + "Wsplit_" + STLtyp.Drilling + ".stl";
			SF[6] = DDir + "Wsplit_" + STLtyp.Attachement + ".stl";
			var BF = DDir + "WSTLi.bin"; //File-Name for Eroding Data
			List<List<tdFe>> Ft = new List<List<tdFe>>();
			Ft.Add(new List<tdFe>());
			for (i = 1; i <= AT; i++)
			{
				Transfer.KillFile(SF[i]);
				Ft.Add(new List<tdFe>());
			}

			double hasAx5 = 0;
			for (j = 1; j < D.Length; j++)
			{
				// Typ is used directly as the bucket index. Codes 1 to 6 are written, a Typ of 0
				// lands in an unwritten bucket, and larger values throw. Undercut triangles (Typ
				// 3) add their CalcDRF values to hasAx5.
				i = dZ[j].Typ;
				if (i == 3) hasAx5 = hasAx5 + Calc.CalcDRF(D[j]);
				CC[i]++;
				Ft[i].Add(D[j]);
			}

			for (i = 1; i <= AT; i++)
			{
				// All six files are written, including empty ones, and the empty ones are deleted
				// after the index file below.
				MW_DataGen.WriteSTL(SF[i], tdFeUtils.ToMesh(Ft[i], false));
			}

			using (var bw = new BinaryWriter(File.Open(BF, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write)))
			{
				// Two bytes per triangle, Typ then Index, from triangle 1, in mesh order.
				for (j = 1; j < D.Length; j++)
				{
					bw.Write(dZ[j].Typ);
					bw.Write(dZ[j].Index);
				}

				//Damit bei der NT die korrekte Dateien geladen werden
				for (i = 1; i <= AT; i++)
				{
					if (CC[i] == 0)
					{
						MW_Shell.apiSleep(100);
						Transfer.KillFile(SF[i]);
					}
				}

				//End
				//WorkSpace: Parameter WorkConstants.Imp_HasAx5sf setzten 
				if (hasAx5 > 2)
					W.SetParameter(WorkConstants.Imp_HasAx5sf, 1);
				else
				{
					W.SetParameter(WorkConstants.Imp_HasAx5sf, 0);
				}
			}
		}

		private static void UpdateContoursInWork(PathSets[] P, DeadArea.ContourType ContourType, float GS, Work W)
		{
			PathSets[] PNew = new PathSets[P.Length];
			Array.Copy(P, PNew, P.Length); //Doppelter Code struktur mit GenWSgrafic benutzen
			List<PathSets> Pr = null;
			byte StepSize = 3;
			// Uses the same sampling as GenWSgrafic, so the stored contour points match the wall
			// vertices.
			ShortenPath(ref PNew, StepSize, 1, ref Pr);

			//Neues Punkte-Array erzeugen
			List<Work.PathPoint> PointDataList = new List<Work.PathPoint>();
			// Every entry of Pr becomes a point, including the leading default entry at index 0,
			// so the list indices match Pr. Grid X and Y are scaled to mm.
			foreach (PathSets item in Pr)
			{
				var points = new Work.PathPoint
				             {
					             X = item.X * GS,
					             Y = item.Y * GS,
					             Z = item.Zmiddle,
					             TypOfPathPoint = 1
				             };
				PointDataList.Add(points);
			}

			// The contour type picks which Work list is replaced. Any other type leaves the work
			// unchanged.
			if (ContourType == DeadArea.ContourType.WorkSpace)
			{
				W.ExternalContourWS = PointDataList;
			}
			else if (ContourType == DeadArea.ContourType.WorkV)
			{
				W.ExternalContourWV = PointDataList;
			}
			else if (ContourType == DeadArea.ContourType.WorkSpaceHole)
			{
				W.ContourWSHole = PointDataList;
			}
		}
	}
}
