/*
 * Maps a machine series index to a numeric engine type and derives per-engine capabilities from
 * it: tilt limits, axis directions, post-processor names, supported blank shapes, holder layouts
 * and allowed indication types. Nearly every method starts from GetEngineTyp. Where a series
 * argument defaults to 0, it stands for the series read from the global settings table, so results
 * follow whatever that setting holds at call time. CheckDrillVectorAngle combines MaxAngle and
 * GetParaAx4Ax to colour a drilling green, yellow or red in the 3D view by its tilt. The class
 * holds no state of its own.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using Unclassified.TxLib;
using System;
using System.Linq;
using System.Collections.Generic;
using static DentalCAM.ViewModels.Module.Blank;
using System.Drawing;

namespace DentalCAM.ViewModels.Module;

public static class EngineSets
{
	/// <summary>
	/// Needs at least one shape, since First() is read for the disc check. The tests run in this
	/// order: the Z4CAM flag accepts everything; a disc blank higher than 30 is refused on series 9
	/// and 19; if every shape's material is listed for the series, the blank is accepted; otherwise
	/// engine type alone decides.
	/// </summary>
	public static bool BlankUsableOnMachine(IEnumerable<Shape> shapes, short seriesIndex, short blankEngineType = -1)
	{
		if (GlobalV.IsZ4CAM == 1)
		{
			return true;
		}

		if (Material.GetMaterialShape(shapes.First().MaterialID) == ParameterAddresses.CAMMaterialShape.Disc && shapes.First().BlankHeight > 30f && (seriesIndex == 9 || seriesIndex == 19))
		{
			return false;
		}

		//check engine type first through the material table then check material use grinding strategy
		if (shapes.All(shape => Material.SeriesHasMaterial(shape.MaterialID, seriesIndex, -1) == 1))
		{
			return true;
		}

		if (blankEngineType == -1)
		{
			blankEngineType = EngineSets.GetEngineTyp(seriesIndex);
		}
		// Without a caller-supplied type, the type is resolved from the series here. GetEngineTyp
		// yields 0 only for series indices of 29 and above, so this fallback accepts just those.
		return blankEngineType == 0;
	}

	/// <summary>
	/// Wraps the shape in a one-element array so the First() precondition of the main overload
	/// holds.
	/// </summary>
	public static bool BlankUsableOnMachine(Shape shape, short seriesIndex, short blankEngineType = -1)
	{
		return BlankUsableOnMachine(new[] { shape }, seriesIndex, blankEngineType);
	}

	public static bool EngineAllowWetSwitch()
	{
		byte engineType = (byte)GetEngineTyp();
		if (engineType == 2 || engineType == 5)
		{
			return true;
		}
		return false;
	}

	public static bool EngineHasCrescentHolder(short Baureihe = 0)
	{
		if (Baureihe == 0)
		{
			Baureihe = Convert.ToInt16(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal());

		}
		// && binds tighter than ||, so this reads (type 4 and OEM ID 35) or type 5 or type 9;
		// types 5 and 9 qualify for every OEM.
		if ((GetEngineTyp(Baureihe) == 4) && (OEM.Instance.OEMID() == 35) || (GetEngineTyp(Baureihe) == 5) || (GetEngineTyp(Baureihe) == 9))
		{
			return true;
		}
		else
		{
			return false;
		}
	}

	public static void CheckDrillVectorAngle(Work work, short drillingId, short id3d, ref float[,] transMatrix, Blank blank)
	{
		// A null blank or null folder name is passed on as null, so the string overload falls back
		// to the Nesting folder of the work.
		CheckDrillVectorAngle(work, drillingId, id3d, ref transMatrix, blank?.GetWFolname(work)?.ToString());
	}

	public static void CheckDrillVectorAngle(Work work, short drillingId, short id3d, ref float[,] transMatrix, string drillingsDir = null)
	{
		// The arrays are used 1-based: index 1 holds the X-Z tilt, index 2 the Y-Z tilt, and index
		// 0 is a spare slot. drillVector likewise holds x, y, z at indices 1..3.
		float[] maxAngles = new float[3];
		float[] vAngle = new float[3];
		P3D projected = default;
		P3D zAxis = default;
		byte colorState = 1;
		drillingsDir = drillingsDir ?? Nesting.GetWFolname(work).ToString();
		float[] drillVector = work.GetDrillVector(drillingId, drillingsDir); //get the value of the drilling vector
		// Flipping makes the vector point upward before the workpiece transform, so the measured
		// tilt does not depend on which end the drilling vector starts from.
		if (drillVector[3] < 0f)//if the z component is negative, turn the vector around
		{
			for (short i = 1; i <= 3; i++)
			{
				drillVector[i] = drillVector[i] * -1f;
			}
		}
		// The tilt is judged after the workpiece's current transformation is applied, not in the
		// drilling's own coordinates.
		World3D.Instance.TransformPoint(ref drillVector[1], ref drillVector[2], ref drillVector[3], ref transMatrix, 0f, 0f, 0f); //transform the drill vector with the current transformation matrix of the workpiece
		maxAngles[1] = EngineSets.MaxAngle();
		maxAngles[2] = maxAngles[1];
		// Convert.ToByte(bool) gives 1 for true and 0 for false. On parallel-axis engines the X-Z
		// allowance therefore becomes 0; otherwise only spare slot 0 is cleared and both planes
		// keep MaxAngle.
		maxAngles[Convert.ToByte(EngineSets.GetParaAx4Ax()) ] = 0f;
		zAxis.X = 0f;
		zAxis.Y = 0f;
		zAxis.Z = 1f;
		// Pass 1 projects onto the X-Z plane and pass 2 onto the Y-Z plane. Each projection is
		// normalised and its angle to +Z converted from radians to degrees.
		for (short j = 1; j <= 2; j++)
		{
			if (j == 1)
			{
				projected.X = drillVector[1];
				projected.Y = 0f;
				projected.Z = drillVector[3];
			}
			else
			{
				projected.X = 0f;
				projected.Y = drillVector[2];
				projected.Z = drillVector[3];
			}
			MW_DataGen.NormaliseVector(ref projected);
			// A zero return from CalcVectorAngle is treated as no tilt in this plane.
			if (DrillDetailAx5.CalcVectorAngle(ref zAxis, ref projected, ref vAngle[j]) == 0)
			{
				vAngle[j] = 0f;
			}
			vAngle[j] = (float)(vAngle[j] * 180f / Calc.Pi());
			// Tilts up to 0.8 degrees never change the colour. Example with a limit of 8: 8.05
			// rounds to 8.1, which is above 8.0, so yellow, but it is not above 8.1, so not red;
			// 8.2 is red. The colorState < 2 guard keeps a red from pass 1 from being lowered to
			// yellow in pass 2.
			if (Math.Abs(vAngle[j]) > 0.8)
			{
				if (Math.Round(vAngle[j], 1) > Math.Round(maxAngles[j], 1) && colorState < 2)
				{
					colorState = 2;
				}
				if (vAngle[j] > maxAngles[j] + 0.1)
				{
					colorState = 3;
				}
			}
		}
		// State 1 is green (within limits), 2 is yellow (at the rounding edge of the limit), and 3
		// is red (over the limit by more than 0.1 degree).
		if (colorState == 1)
		{
			World3D.Instance.SetColor3DID(id3d, Color.FromArgb(60, 200, 60).ToArgb());
		}
		else if (colorState == 2)
		{
			World3D.Instance.SetColor3DID(id3d, Color.FromArgb(255, 255, 0).ToArgb());
		}
		else
		{
			World3D.Instance.SetColor3DID(id3d, Color.FromArgb(255, 10, 10).ToArgb());
		}
	}

	/// <summary>
	/// True for engine types 1, 3, 6, 7, 8 and 10, which is exactly the set for which Is5AxEngine
	/// returns false.
	/// </summary>
	public static bool GetParaAx4Ax()
	{
		if (EngineSets.GetEngineTyp() == 1 || EngineSets.GetEngineTyp() == 3 || EngineSets.GetEngineTyp() == 6|| EngineSets.GetEngineTyp() == 7|| EngineSets.GetEngineTyp() == 8 || EngineSets.GetEngineTyp() == 10)
		{
			return true;
		}
		else
		{
			return false;
		}
	}

	//----------------------------------------------------------------------------
	public static byte GetParalellAxisTurn(short machineIndex = 0)
	{
		// machineIndex 0 is passed through, so GetEngineTyp reads the configured series. Types not
		// listed below, i.e. 0, 1 and 8, get 0.
		short engineType = GetEngineTyp(machineIndex);
		if (engineType == 2 || engineType == 4)
		{
			return 2;
		}

		if (engineType == 3 || engineType == 10 || engineType == 6 || engineType == 5 || engineType == 7 || engineType == 9)
		{
			return 1;
		}

		return 0;
	}

	/// <summary>
	/// Gives a sign per rotary axis, and only axes 1 and 2 get a nonzero value. Types 3, 6 and 8
	/// use +1 for axis 1 and -1 for axis 2, type 10 uses +1 for both, and every other type,
	/// including 0, uses -1 for both.
	/// </summary>
	public static short AxDir(byte Ax)
	{
		short direction = 0;
		if (EngineSets.GetEngineTyp() == 3 || EngineSets.GetEngineTyp() == 6|| EngineSets.GetEngineTyp() == 8) //90° kipp und auch momenteil 4+4 Ax (B-Achse)
		{
			if (Ax == 1)
			{
				direction = 1;
			}
			else if (Ax == 2)
			{
				direction = -1;
			}
		}
		else if (EngineSets.GetEngineTyp() == 10) //momentiles paralleles 4+4 Ax
		{
			if (Ax == 1 || Ax == 2)
			{
				direction = 1;
			}
		}
		else if (Ax == 1 || Ax == 2) //45°
		{
			direction = -1;
		}
		return direction;
	}

	/// <summary>
	/// Types 5 and 9 qualify except for material IDs 159 and 200, while type 4 qualifies for every
	/// material. The material comes from the given blank or, when none is given, from the current
	/// nesting.
	/// </summary>
	public static bool CanEngineHaveExtendedMillingRange(Blank blank = null)
	{
		bool crescentHolder5Active = EngineSets.GetEngineTyp() == 5;
		bool crescentHolder9Active = EngineSets.GetEngineTyp() == 9;
		bool crescentHolder4Active = EngineSets.GetEngineTyp() == 4;
		short matID = blank != null
			? blank.GetMaterialID()
			: Nesting.GetMaterialID();

		return crescentHolder5Active && matID != 159 && matID != 200 ||
		       crescentHolder9Active && matID != 159 && matID != 200 ||
		       crescentHolder4Active;

	}

	public static bool IsExtendedMillingRangeOn(Blank blank = null)
	{
		bool crescentHolder5 = EngineSets.GetEngineTyp() == 5;
		bool crescentHolder9 = EngineSets.GetEngineTyp() == 9;
		bool crescentHolder4 = EngineSets.GetEngineTyp() == 4;
		short matID = blank != null
			? blank.GetMaterialID()
			: Nesting.GetMaterialID();

		// Same rule as CanEngineHaveExtendedMillingRange, but each engine type also needs its own
		// setting to equal 1, so the range is on only when the engine is both capable and switched
		// on.
		return (GlobalV.S[(int)ParameterAddresses.HK.Set.CrescentHolder5].GetIntVal() == 1 && crescentHolder5 && matID != 159 && matID != 200) ||
		       (GlobalV.S[(int)ParameterAddresses.HK.Set.CrescentHolder9].GetIntVal() == 1 && crescentHolder9 && matID != 159 && matID != 200) ||
		       (GlobalV.S[(int)ParameterAddresses.HK.Set.CrescentHolder4].GetIntVal() == 1 && crescentHolder4);
	}
	/// <summary>
	/// Series 0 stands for the configured series; any series outside the twelve listed returns
	/// false.
	/// </summary>
	public static bool SupportsDisc(short BR = 0)
	{
		if (BR == 0)
		{
			BR = Convert.ToInt16(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal());
		}

		return BR == 8
			|| BR == 9
			|| BR == 12
			|| BR == 14
			|| BR == 16
			|| BR == 18
			|| BR == 19
			|| BR == 20
			|| BR == 23
			|| BR == 24
			|| BR == 27
			|| BR == 28;

	}

	public static bool SupportsBlocks(short BR = 0)
	{
		if (BR == 0)
		{
			BR = Convert.ToInt16(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal());
		}

		// Every disc series also takes blocks, so this set is a superset of SupportsDisc. The
		// already resolved BR is passed on.
		return SupportsDisc(BR) //if engine supports Discs also engine supports Blocks
		       || BR == 10
		       || BR == 11
		       || BR == 15
		       || BR == 21
		       || BR == 25
		       || BR == 26;

	}

	// Engine types GetEngineTyp returns. Nothing names iXMill1l's number; chosen: 7 (the 740i), since the A range
	// 262..278 written for it is 270 +- 8 degrees, the MaxAngle of types 1 and 7 only.
	public enum Typ : short
	{
		iXMill1l = 7
	}

	/// <summary>
	/// Branch order matters: 19 and 23 are caught by the type-2 test before the later lists, and 13
	/// and 14 reach type 5 only through the &lt; 15 test. Every series below 8, negatives included,
	/// is type 1, and 29 and above fall through to 0. Example: 22 gives 4 and 24 gives 5.
	/// </summary>
	public static short GetEngineTyp(short seriesIndex = 0)
	{
		short engineType = 0;

		if (seriesIndex == 0)
		{
			seriesIndex = Convert.ToInt16(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal());
		}

		if (seriesIndex < 8)
		{
			engineType = 1;
		}
		else if (seriesIndex < 10 || seriesIndex == 19 || seriesIndex == 23)
		{
			engineType = 2;
		}
		else if (seriesIndex < 12 || seriesIndex == 26)
		{
			engineType = 3;
		}
		else if (seriesIndex is 12 or 18 or 22 or 27)
		{
			engineType = 4;
		}
		else if (seriesIndex < 15 || seriesIndex == 24 || seriesIndex == 28)
		{
			engineType = 5;
		}
		else if (seriesIndex == 15 || seriesIndex == 25)
		{
			engineType = 6;
		}
		else if (seriesIndex == 16)
		{
			engineType = 7;
		}
		else if (seriesIndex == 17)
		{
			engineType = 8;
		}
		else if (seriesIndex == 20)
		{
			engineType = 9;
		}
		else if (seriesIndex == 21)
		{
			engineType = 10;
		}
		return engineType;
	}

	public static bool EngineAllowsSimultaneous()
	{
		bool result;
		// Series 1 and engine types 3, 6 and 8 cannot mill simultaneously; the sim-limit check
		// below can turn any other engine to false as well.
		if (Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) == 1.0 || EngineSets.GetEngineTyp() == 3 || EngineSets.GetEngineTyp() == 6|| EngineSets.GetEngineTyp() == 8)
		{
			result = false;
		}
		else
		{
			result = true;
		}

		// When the simultaneous-5-axis limit setting is 1 and the series is in the
		// EngineAllows5AxLimit list, the answer is false whatever the engine.
		if (Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.Ax5SimLimit].GetVal()) == 1.0 && EngineAllows5AxLimit()) //einstellen 5Ax gleichzeitig=ein
		{
			return false;
		}
		return result;
	}

	/// <summary>
	/// Unlike most members, this takes both values explicitly and does not resolve 0 to the
	/// configured series.
	/// </summary>
	public static bool DoesMachineSupportIonization(short engineType, int machineType)
	{
		if (engineType == 5 || machineType is 18 or 19 or 23 or 27)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Types 1, 4 and 7 share index 27, types 2 and 8 share 19, and 0 or any unknown type also
	/// yields 19.
	/// </summary>
	public static short GetDefaultMachinIndexFromEngineType(short engineType = 0)
	{
		switch (engineType)
		{
			case 1:
				return 27;

			case 2:
				return 19;

			case 3:
				return 26;

			case 4:
				return 27;

			case 5:
				return 14;

			case 6:
				return 15;

			case 7:
				return 27;

			case 8:
				return 19;

			case 9:
				return 20;

			case 10:
				return 21;

			default:
				return 19;

		}
	}
	public static string GetPostProcessName()
	{
		string result = null;
		// For engine type 0 no branch matches and result stays null, so callers must expect null.
		if (EngineSets.GetEngineTyp() == 1 || EngineSets.GetEngineTyp() == 7)
		{
			result = "taltetra4ax";
		}
		else if (EngineSets.GetEngineTyp() == 2)
		{
			result = "taltetra5ax";
		}
		else if (EngineSets.GetEngineTyp() == 3 || EngineSets.GetEngineTyp() == 6|| EngineSets.GetEngineTyp() == 8)
		{
			result = "taltetra4N";
		}
		else if (EngineSets.GetEngineTyp() == 4)
		{
			result = "taltetra5axT";
			// Type 4 switches to the TX variant under the same condition that makes
			// EngineAllowsSimultaneous return false.
			if (Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.Ax5SimLimit].GetVal()) == 1.0 && EngineAllows5AxLimit())//einstellen 5Ax gleichzeitig=ein
			{
				result = "taltetra5axTX";
			}
		}
		else if (EngineSets.GetEngineTyp() == 5)
		{
			
				result = "taltetra5axR";
			
		}
		else if (EngineSets.GetEngineTyp() == 9)
		{
			
			result = "taltetra5axE";
			
		}
		else if (EngineSets.GetEngineTyp() == 10)
		{
			
			result = "taltetra4axE";
			
		}
		else if (EngineSets.GetEngineTyp() == 11)
		{
			
			result = "taltetra3axE";
			
		}
		return result;
	}


	public static float GetBLO_Amax()
	{
		float result;
		// Every type not named in these tests, including 0, gets 6.
		if (EngineSets.GetEngineTyp() == 1 || EngineSets.GetEngineTyp() == 7)
		{
			result = 8f;
		}
		else if (EngineSets.GetEngineTyp() == 2 || EngineSets.GetEngineTyp() == 4 || EngineSets.GetEngineTyp() == 5)
		{
			result = 5f;
		}
		else
		{
			result = 6f;
		}
		return result;
	}

	public static bool OEMHasWorkType(short type)
	{
		// Any nonzero OEM answer counts as available.
		if (OEM.Instance.OEM_HasWorkTyp(type) == 0)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Checks run in order, and later ones can override earlier ones. The OEM and grinding gates
	/// return false at once; after that, engine type, material subgroup, IOP status and two special
	/// material IDs each reset result. MatID 0 skips the grinding gate.
	/// </summary>
	public static bool WorkTypeEnabled(short indicationType, int MatID = 0)
	{
		bool result = false;
		if (!OEMHasWorkType(indicationType))
		{
			return result;
		}
		if (MatID > 0 && Material.MaterialUseGrindingStrategy(MatID) && indicationType > 4 && indicationType != 10 && indicationType != 14)
		{
			return result;
		}
		result = true;
		// Four-axis engines (types 1, 3, 6, 7, 8, 10) allow indication types up to 3, plus 10.
		if (EngineSets.GetEngineTyp() == 1 || EngineSets.GetEngineTyp() == 7)
		{
			if (indicationType > 3 && indicationType != 10)
			{
				result = false;
			}
		}
		else if (EngineSets.GetEngineTyp() == 3 || EngineSets.GetEngineTyp() == 6|| EngineSets.GetEngineTyp() == 8 || EngineSets.GetEngineTyp() == 10)
		{
			if (indicationType > 3 && indicationType != 10)
			{
				result = false;
			}
		}

		ParameterAddresses.CAMMaterialSubgroup? materialSubgroup = Material.GetMaterialSubgroup(MatID);
		// This step sets result both ways, so for these subgroups it replaces the engine outcome
		// above; for example, indication 4 on engine type 1 ends true here.
		if (materialSubgroup is ParameterAddresses.CAMMaterialSubgroup.Composites or ParameterAddresses.CAMMaterialSubgroup.Ceramics or ParameterAddresses.CAMMaterialSubgroup.HybridCeramics)
		{
			//Process XXX no grinding for Ceramics and composites
			if (indicationType <= 4 || indicationType == 10 || indicationType == 14)
			{
				result = true;
			}
			else
			{
				result = false;
			}
		}
		if (materialSubgroup != null)
		{
			short[] twistedIndications =
			{
				5 //TowistedArea
				, 6 //Shaft
				, 7 //TwistedAreaShaft
				, 8 //DrillingShaft,
				, 10
				, 11
				, 12
				, 16 //TowistedAreaBridge
			};


			ParameterAddresses.CAMMaterialSubgroup[] foo = new [] { ParameterAddresses.CAMMaterialSubgroup.ThreeDPrinting, ParameterAddresses.CAMMaterialSubgroup.Ceramics, ParameterAddresses.CAMMaterialSubgroup.AluminiumTitaniumCorundum, ParameterAddresses.CAMMaterialSubgroup.Zirconia };
			// The listed subgroups lose every indication in twistedIndications, even ones the
			// subgroup step just allowed, such as 10 for Ceramics.
			if (foo.Contains(materialSubgroup.Value) &&
			   twistedIndications.Contains(indicationType))
			{ 
				result = false;
			}
		}

		//IOP materials only allow indication type 12
		if (Material.MaterialIsIOP((short)MatID) == 1)
		{
			result = false;
			if (indicationType == 12)
			{
				result = true;
			}
		}

		// Material IDs 202 and 204 override everything before and allow indication 1 only.
		if (MatID == 202 || MatID == 204)
		{
			result = false;
			if (indicationType == 1)
			{
				result = true;
			}
		}
		return result;
	}


	//----------------------Engine Settings----------------------

	public static float MaxAngle()
	{
		float result;
		// Series 1 and 2 are engine type 1 yet get 6 instead of 8, because this test comes first.
		if (Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) < 3.0) //all engines below this are 90° 4Axes     
		{
			result = 6f;
		}
		else if (EngineSets.GetEngineTyp() == 1 || EngineSets.GetEngineTyp() == 7) //4 Axes Engine with 45° and 0°    
		{
			result = 8f;
		}
		else if (EngineSets.GetEngineTyp() == 2) //5 Axes Engine - 30° swiveling and 360° rotary
		{
			result = 30f;
		}
		else if (EngineSets.GetEngineTyp() == 4 || EngineSets.GetEngineTyp() == 9) //Programill Engine - 35° swiveling and 360° Rotation
		{
			result = 35f;
		}
		else if (EngineSets.GetEngineTyp() == 5) //Crescent Engine
		{
			result = 35f;
			// Series 13 narrows the crescent limit to 20; the other type-5 series (14, 24, 28)
			// keep 35.
			if (Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) == 13) //VTP, 360 is large enough for the rotary axis and the blank can be clamped 
			{
				result = 20f;
			}
		}
		else if (EngineSets.GetEngineTyp() == 3 || EngineSets.GetEngineTyp() == 6|| EngineSets.GetEngineTyp() == 8 || EngineSets.GetEngineTyp() == 10)
		{
			result = 0f;
		}
		else
		{
			// Reached only for engine type 0, i.e. series 29 and above, since every other type is
			// handled by a branch above.
			result = 10f; //4 Axes   - 0° and 10°  90°
		}

		return result;
	}

	/// <summary>
	/// Negation of GetParaAx4Ax: types 2, 4, 5, 9 and type 0 count as 5-axis.
	/// </summary>
	public static bool Is5AxEngine()
	{
		bool result;
		if (EngineSets.GetEngineTyp() == 1 || EngineSets.GetEngineTyp() == 3|| EngineSets.GetEngineTyp() == 6 || EngineSets.GetEngineTyp() == 7 || EngineSets.GetEngineTyp() == 8 || EngineSets.GetEngineTyp() == 10)
		{
			result = false;
		}
		else
		{
			result = true;
		}

		return result;
	}

	public static bool EngineAllows5AxLimit(short Series = 0)
	{
		if (Series == 0)
		{
			Series = Convert.ToInt16(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal());
		}

		// Series 0 has already been replaced above, so the Series == 0 test holds only when the
		// configured series itself is 0.
		if (Series == 0
			|| Series == 9
			|| Series == 12
			|| Series == 18
			|| Series == 19
			|| Series == 27)
		{
			return true;
		}

		return false;
	}
	//Get simultaneous Setback Angle
	public static float MaxAngleSimultaneous()
	{
		float result = 0f;
		if (Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) < 3.0) //unimportant because multibridges are not possible for 2 axes and 3 axes, therfore implemented without code reduction	
		{
			result = 0f;
		}
		else if (EngineSets.GetEngineTyp() == 1 || EngineSets.GetEngineTyp() == 7)
		{
			result = 8f;
		}
		else if (EngineSets.GetEngineTyp() == 3 || EngineSets.GetEngineTyp() == 6|| EngineSets.GetEngineTyp() == 8 || EngineSets.GetEngineTyp() == 10) //Multibridges with simultaneous milling not possible
		{
			result = 0f;
		}
		else
		{
			result = 30f; //Multibridges with simultaneous milling 
			// This reads Main.PP.EngineTyp rather than GetEngineTyp, so the 35-degree case follows
			// that stored value. OEM ID 29 then resets the limit to 30.
			if ((Main.PP.EngineTyp == 4) || (Main.PP.EngineTyp == 5) || (Main.PP.EngineTyp == 9))
			{
				result = 35f;
			}   //Crescent Engine
			if ((OEM.Instance.OEMID() == 29))
			{
				result = 30;
			}
		}

		// Applied after all branches, so series 13 always ends at 20.
		if (Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) == 13) //VTP, 360 is large enough for the rotary axis and the blank can be clamped 
		{
			result = 20f;
		}

		return result;
	}



	//Get the image of a machine
	public static string GetMachineImage(string machineName)
	{
		//we have some individual images for the machines. If the machine is not identified, take the "generic I" image
		string startupPath = ApplicationInfo.GetDentalCAMPath();

		// If the OEM lookup yields 0, GetEngineTyp falls back to the configured series instead of
		// the named machine.
		var engineType = GetEngineTyp(OEM.Instance.GetSeriesIndex(machineName));

		if (engineType is 5 or 6)
		{
			return startupPath + "\\machines\\machineHighEnd.svg";
		}

		if (engineType is 9 or 10)
		{
			return startupPath + "\\machines\\machineEase.svg";
		}

		return startupPath + "\\machines\\machinePerformance.svg";
	}

	//The engines possibly have different block holders with different dimensions
	//Get the amount of blocks that can be put into the machine (need not to be the whole block holder if you only have the prograMill version)
	public static (int blanksInRow, int blanksInColumn) GetBlockHolderDimensions(in int engineType, bool isPrograMill)
	{
		// The result is (blanks per row, blanks per column). Example: engine type 5 gives 3 x 2
		// normally but 2 x 2 when isPrograMill is set, and type 3 with prograMill gives 2 x 1.
		if (!isPrograMill)
		{
			if (engineType == 5 || //high-end crescent holder
			    engineType == 9) //ease crescent holder
			{
				return (3, 2);
			}

			if (engineType == 6 || //high-end programill holder
			    engineType == 10) //ease programill holder
			{
				return (1, 1);
			}

			return (3, 1);
		}

		if (engineType == 3) //ease prograMill holder
		{
			return (2, 1);
		}

		if (engineType == 5) //high end prograMill holder
		{
			return (2, 2);
		}

		return (3, 2);
	}
}
