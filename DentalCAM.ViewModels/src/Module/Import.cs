/*
 * Reads a work STL for a blank, drops triangles whose X coordinates are all zero, and shifts and
 * scales the rest. The shift either centres the bounding box on the origin or keeps the file's
 * zero point. CheckSTLInBlank drives the process: CenterSTL reads the file and finds the bounds
 * and offset, then ScaleFile applies the same offset and scale factors to the companion STL files
 * in the work folder so that all of them stay aligned. Triangle lists are 1-based, with index 0
 * holding a default placeholder that the loops skip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalCAM.ViewModels.Module
{
	public static class Import
	{
		/// <summary>
		/// Rewrites the work STL in place and returns its shifted, scaled bounding box through the
		/// min/max references. With isOriginalSTLUsed false it reads STL_IOMB.stl instead, stores
		/// only the surface value in iP and returns before writing any file, so the bounds stay
		/// unshifted and unscaled.
		/// </summary>
		public static void CheckSTLInBlank(ref object[] iP, int MatID, ref tdFe[] D, ref float minX, ref float maxX, ref float minY, ref float maxY, ref float minZ, ref float maxZ, bool isOriginalSTLUsed = true, Blank blank = null)
		{
			if (blank == null)
			{
				blank = Nesting.GetBlank();
			}
            
			string fn;
            if (isOriginalSTLUsed)
            {
                fn = blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\W.stl";
            }
            else
            {
                fn = blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\STL_IOMB.stl";
            }  

            // ReferencePoint is taken as 1-based here, so a value of 1 and a value of 0 both
            // select shape 0.
            int shapeIndex = Convert.ToInt32(iP[(int)ParameterAddresses.WorkConstants.ReferencePoint]);
			if (shapeIndex > 0)
			{
				shapeIndex--;
			}
			                        
            float m_proz_x = 0f;
			float m_proz_y = 0f;
			float m_proz_z = 0f;
			Nesting.GetDefaultScalFactors(ref m_proz_x, ref m_proz_y, ref m_proz_z, blank.GetShape(shapeIndex));
			// Both lists start with one placeholder so that CenterSTL's running count equals the
			// list index. list2 receives a shifted but unscaled copy only when some scale factor
			// differs from 1.
			List<tdFe> list = new List<tdFe>
			{
				default(tdFe)
			};
			List<tdFe> list2 = new List<tdFe>
			{
				default(tdFe)
			};
            
            double Surface = 0.0;
			float zVX = 0f;
			float zVY = 0f;
			float zVZ = 0f;
            
            // Fills list and list2, the raw bounds, the surface sum and the offsets zVX, zVY and
            // zVZ that every later file in this method is shifted by.
            CenterSTL(fn, MatID, Convert.ToInt32(blank.GetBlankID()), ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ, ref D, list, list2, ref Surface, ref zVX, ref zVY, ref zVZ, m_proz_x, m_proz_y, m_proz_z, isOriginalSTLUsed);
            World3D instance = World3D.Instance;
			float[,] zA = null;
			// zA stays null for materials other than these two, which is why the Wzs branch below
			// transforms with zA only for them.
			if (Material.MaterialIsProteticDisk(MatID) == 1)
			{
				instance.GetTransMatrix(0, 0, 0, (float)Calc.Pi(), 0, 0, ref zA, 0);
				for (int i = 1; i < Enumerable.Count<tdFe>(list); i++)
				{
					if (list[i].Color != 0)
					{
						tdFe DfE = list[i];
						instance.TransDfe3D(ref DfE, ref zA);
                        if (isOriginalSTLUsed)
                        {
                            if (m_proz_x != 1f || m_proz_y != 1f || m_proz_z != 1f)
                            {
                                tdFe dfe_2 = list2[i];
                                instance.TransDfe3D(ref dfe_2, ref zA);
                                list2[i] = dfe_2;
                            }
                        }
                        list[i] = DfE;
						Surface += Calc.CalcDRF(list[i]);
					}
				}
			}
			else if (Material.MaterialIsProteticDentsply(MatID) == 1)
			{
				instance.GetTransMatrix(0, 0, 0, 0, 0, 0, ref zA, 0);
			}
            if (!isOriginalSTLUsed)
            {
                iP[(int)ParameterAddresses.WorkConstants.C_Surface] = Surface;
                return;
            }
			// W.stl, the file just read, is overwritten with the processed triangles, so a later
			// call on the same folder starts from the already shifted and scaled mesh.
			D = list.ToArray();
			MW_DataGen.SaveFieldInFile(ref D, fn, false);
            if (isOriginalSTLUsed)
            {
                if (m_proz_x != 1f || m_proz_y != 1f || m_proz_z != 1f)
                {
                    // W_original.stl keeps the same placement without the scale and is written
                    // only when some factor differs from 1.
                    tdFe[] SFd = list2.ToArray();
                    MW_DataGen.SaveFieldInFile(ref SFd, blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\W_original.stl", false);
                }
            }
            // Companion files get the same offset and scale so they stay registered to W.stl, but
            // they do not receive the zA transform. ScaleFile skips any file that does not exist.
            ScaleFile(blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\Wo.stl", m_proz_x, m_proz_y, m_proz_z, zVX, zVY, zVZ);
            ScaleFile(blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\STL_IOB0.stl", m_proz_x, m_proz_y, m_proz_z, zVX, zVY, zVZ);
            ScaleFile(blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\STL_IOB1.stl", m_proz_x, m_proz_y, m_proz_z, zVX, zVY, zVZ);
            ScaleFile(blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\STL_IOT0.stl", m_proz_x, m_proz_y, m_proz_z, zVX, zVY, zVZ);
            ScaleFile(blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\STL_IOT1.stl", m_proz_x, m_proz_y, m_proz_z, zVX, zVY, zVZ);
            ScaleFile(blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\STL_IOBKA.stl", m_proz_x, m_proz_y, m_proz_z, zVX, zVY, zVZ);
            // For the disk and Dentsply materials, Wzs.stl is shifted, scaled and transformed like
            // W.stl and Imp_HasProteticStripCrown becomes 1. For any other material the file is
            // deleted and the flag is 0.
            if (System.IO.File.Exists(blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\Wzs.stl"))
			{
				if (Material.MaterialIsProteticDisk(MatID) == 1 || Material.MaterialIsProteticDentsply(MatID) == 1)
				{
					MeldeRix.ColoredMeshf colored;
					MW_DataGen.ReadSTL(blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\Wzs.stl", out var InD, out colored, false);
					for (int j = 1; j < InD.Length; j++)
					{
						InD[j].Color = ParameterAddresses.DfEcode.Default;
						Import.ScaleDfE(ref InD[j], m_proz_x, m_proz_y, m_proz_z, zVX, zVY, zVZ);
						instance.TransDfe3D(ref InD[j], ref zA);
					}
					MW_DataGen.SaveFieldInFile(ref InD, blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\Wzs.stl", false);
					iP[(int)ParameterAddresses.WorkConstants.Imp_HasProteticStripCrown] = 1;
				}
				else
				{
					Transfer.KillFile(blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\Wzs.stl");
					iP[(int)ParameterAddresses.WorkConstants.Imp_HasProteticStripCrown] = 0;
				}
            }
            else
            {
                Transfer.KillFile(blank.FolderName + iP[(int)ParameterAddresses.WorkConstants.Nest_WorkFolderName]?.ToString() + "\\Wzs.stl");
                iP[(int)ParameterAddresses.WorkConstants.Imp_HasProteticStripCrown] = 0;
            }
			iP[(int)ParameterAddresses.WorkConstants.C_Surface] = Surface;
			// The returned bounds use the same shift-then-scale as ScaleDfE but not the zA
			// transform. For example, with minX -5 and maxX 15 and centring, zVX is -5, and a
			// scale of 1.1 gives -11 and 11.
			minX = (minX + zVX) * m_proz_x;
			maxX = (maxX + zVX) * m_proz_x;
			minY = (minY + zVY) * m_proz_y;
			maxY = (maxY + zVY) * m_proz_y;
			minZ = (minZ + zVZ) * m_proz_z;
			maxZ = (maxZ + zVZ) * m_proz_z;
		}

		/// <summary>
		/// Precondition: tempD and tempDUnscaled each hold exactly one placeholder on entry, as
		/// CheckSTLInBlank sets up. Otherwise keptCount no longer points at the item just added and
		/// the two lists fall out of step.
		/// </summary>
		public static void CenterSTL(string FN, int MatID, int blankID, ref float minX, ref float maxX, ref float minY, ref float maxY, ref float minZ, ref float maxZ, ref tdFe[] D, List<tdFe> tempD, List<tdFe> tempDUnscaled, ref double Surface, ref float ZvX, ref float ZvY, ref float ZvZ, float ScalX, float ScalY, float ScalZ, bool isOriginalSTLUsed)
		{
			MW_DataGen.ReadSTL(FN, out var SFd, out var _, false);
			int keptCount = 0;
			// Triangles whose three X coordinates are all exactly 0 are dropped, and tempD grows
			// so that keptCount keeps matching the new index.
			for (int i = 1; i < SFd.Length; i++)
			{
				tdFe item = SFd[i];
				if (item.Point1X != 0f || item.Point2X != 0f || item.Point3X != 0f)
				{
					keptCount++;
					tempD.Add(item);
					tdFe value = tempD[keptCount];
					value.Color = ParameterAddresses.DfEcode.Default;
					tempD[keptCount] = value;
					tempDUnscaled.Add(value);
				}
			}
			keptCount = 0;
			// If no triangle was kept this loop does not run, and the min/max references keep
			// whatever the caller passed in.
			for (int j = 1; j < Enumerable.Count<tdFe>(tempD); j++)
			{
				keptCount++;
				tdFe value2 = tempD[j];
				value2.Color = ParameterAddresses.DfEcode.Default;
				tempD[j] = value2;
				// The first triangle seeds the bounds from its second vertex, and each later
				// triangle contributes only its first vertex.
				if (keptCount == 1)
				{
					maxX = tempD[j].Point2X;
					maxY = tempD[j].Point2Y;
					maxZ = tempD[j].Point2Z;
					minX = tempD[j].Point2X;
					minY = tempD[j].Point2Y;
					minZ = tempD[j].Point2Z;
					continue;
				}
				if (tempD[j].Point1X < minX)
				{
					minX = tempD[j].Point1X;
				}
				if (tempD[j].Point1Y < minY)
				{
					minY = tempD[j].Point1Y;
				}
				if (tempD[j].Point1Z < minZ)
				{
					minZ = tempD[j].Point1Z;
				}
				if (tempD[j].Point1X > maxX)
				{
					maxX = tempD[j].Point1X;
				}
				if (tempD[j].Point1Y > maxY)
				{
					maxY = tempD[j].Point1Y;
				}
				if (tempD[j].Point1Z > maxZ)
				{
					maxZ = tempD[j].Point1Z;
				}
			}
			// Centring example: minX -2 and maxX 8 give ZvX -3, so after the shift X runs from -5
			// to 5.
			if (Material.HoldSTLZeroPoint(MatID, blankID) == 0)
			{
				ZvX = (maxX + minX) / -2f;
				ZvY = (maxY + minY) / -2f;
				ZvZ = (maxZ + minZ) / -2f;
			}
			else
			{
				ZvX = 0f;
				ZvY = 0f;
				ZvZ = 0f;
				// For these materials the Z offset lifts the lowest point to the limit from
				// GetZLimitationsProfiCAD before scaling. For example, minZ -4 and a limit of 1
				// give ZvZ 5.
				if (MatID == 23 || (MatID >= 338 && MatID <= 341))
				{
					ZvZ = minZ * -1f + (float)Material.GetZLimitationsProfiCAD();
				}
			}
			// The NornefenSpezial setting overrides every offset and leaves the mesh in place.
			if (Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.NornefenSpezial].GetVal()) == 1.0)
			{
				ZvX = 0f;
				ZvY = 0f;
				ZvZ = 0f;
			}
			for (int k = 1; k < Enumerable.Count<tdFe>(tempD); k++)
			{
				// Triangles with Color 0 are left in place and add nothing to Surface.
				if (tempD[k].Color != 0)
				{
					tdFe DfE = tempD[k];
					ScaleDfE(ref DfE, ScalX, ScalY, ScalZ, ZvX, ZvY, ZvZ);
                    if (isOriginalSTLUsed)
                    {
                        // When every factor is 1 the unscaled list is not updated and keeps the
                        // unshifted coordinates from the first loop.
                        if (ScalX != 1f || ScalY != 1f || ScalZ != 1f)
                        {
                            tdFe DfE_2 = tempD[k];
                            ScaleDfE(ref DfE_2, 1f, 1f, 1f, ZvX, ZvY, ZvZ);
                            tempDUnscaled[k] = DfE_2;
                        }
                    }
                    tempD[k] = DfE;
					Surface += Calc.CalcDRF(tempD[k]);
				}
			}
			// D includes the placeholder at index 0.
			D = tempD.ToArray();
		}

		/// <summary>
		/// Rewrites FN in place and drops entries with negative Color. Index 0 is skipped in both
		/// loops, so the written mesh has no placeholder.
		/// </summary>
		private static void ScaleFile(string FN, float sX, float sY, float SZ, float VX, float VY, float VZ)
		{
			if (!System.IO.File.Exists(FN))
			{
				return;
			}
			MW_DataGen.ReadSTL(FN, out var SFd, out var _, false);
			for (int i = 1; i < SFd.Length; i++)
			{
				ScaleDfE(ref SFd[i], sX, sY, SZ, VX, VY, VZ);
			}
			List<tdFe> list = new List<tdFe>(SFd.Length);
			for (int j = 1; j < SFd.Length; j++)
			{
				if (SFd[j].Color >= 0)
				{
					list.Add(SFd[j]);
				}
			}
			MW_DataGen.WriteSTL(FN, tdFeUtils.ToMesh(list, false));
		}

		/// <summary>
		/// Moves every X coordinate below maxX away from maxX by (span + offset) / span, so maxX
		/// stays fixed and minX moves offset further out. For example, minX 0, maxX 10 and offset 2
		/// give a factor of 1.2 and move 0 to -2. This loop includes index 0, and span must be
		/// non-zero.
		/// </summary>
		public static void ScaleWorkBlankWithOffset(float minX, float maxX, tdFe[] meshPoints, float offset)
		{
			float span = maxX - minX;
			float stretchFactor = (span + offset) / span;
			for (int i = 0; i < meshPoints.Length; i++)
			{
				if (meshPoints[i].Point1X < maxX)
				{
					meshPoints[i].Point1X = maxX + (meshPoints[i].Point1X - maxX) * stretchFactor;
				}
				if (meshPoints[i].Point2X < maxX)
				{
					meshPoints[i].Point2X = maxX + (meshPoints[i].Point2X - maxX) * stretchFactor;
				}
				if (meshPoints[i].Point3X < maxX)
				{
					meshPoints[i].Point3X = maxX + (meshPoints[i].Point3X - maxX) * stretchFactor;
				}
			}
		}

		/// <summary>
		/// Shifts first, then scales: x 2 with VX 1 and sX 3 gives 9.
		/// </summary>
		public static void ScaleDfE(ref tdFe DfE, float sX, float sY, float SZ = 1, float VX = 0, float VY = 0, float VZ = 0)
		{
			DfE.Point1X = (DfE.Point1X + VX) * sX;
			DfE.Point2X = (DfE.Point2X + VX) * sX;
			DfE.Point3X = (DfE.Point3X + VX) * sX;
			DfE.Point1Y = (DfE.Point1Y + VY) * sY;
			DfE.Point2Y = (DfE.Point2Y + VY) * sY;
			DfE.Point3Y = (DfE.Point3Y + VY) * sY;
			DfE.Point1Z = (DfE.Point1Z + VZ) * SZ;
			DfE.Point2Z = (DfE.Point2Z + VZ) * SZ;
			DfE.Point3Z = (DfE.Point3Z + VZ) * SZ;
		}

		/// <summary>
		/// Scales first, then shifts: x 2 with sX 3 and VX 1 gives 7, where ScaleDfE would give 9.
		/// </summary>
		public static void ScaleTranslateDfE(ref tdFe DfE, float sX, float sY, float SZ, float VX, float VY, float VZ)
		{
			DfE.Point1X = DfE.Point1X * sX + VX;
			DfE.Point2X = DfE.Point2X * sX + VX;
			DfE.Point3X = DfE.Point3X * sX + VX;
			DfE.Point1Y = DfE.Point1Y * sY + VY;
			DfE.Point2Y = DfE.Point2Y * sY + VY;
			DfE.Point3Y = DfE.Point3Y * sY + VY;
			DfE.Point1Z = DfE.Point1Z * SZ + VZ;
			DfE.Point2Z = DfE.Point2Z * SZ + VZ;
			DfE.Point3Z = DfE.Point3Z * SZ + VZ;
		}
	}
}
