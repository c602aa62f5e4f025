/*
 * Supplies blank and material rules for the CAM side. It builds simple 2D outlines for blank types
 * and filters which blanks, heights and materials the current OEM, machine series and dongle
 * allow. It also resolves display colours from material layer data and picks tool, measuring and
 * cooling settings per material ID. Most methods first map a material ID to an index into the
 * shared M table through GetMaterialIndex, then read that entry's colours, discs, blocks, tool
 * group or strategy. List builders leave element 0 as an empty slot and append matches after it,
 * and most results come back as byte flags or through ref parameters.
 */
#pragma warning restore 1591

namespace DentalCAM.ViewModels.Module
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Windows;
	using Utils;
	using static ViewModels.Module.ParameterAddresses;

	using Unclassified.TxLib;

	/// <summary>
	/// Materials
	/// </summary>
	public static partial class Material
	{
		#region Blank geo

		/// <summary>
		/// Builds a closed 2D outline: the last point repeats the first, and only X and Y are set.
		/// The ID ranges do not overlap, so at most one branch adds points. For IDs outside every
		/// range, V keeps only its default element.
		/// </summary>
		private static void CreateBlankVLG(short BlankID, float b, float L, ref P3D[] V)
		{
			// Element 0 stays a default point, so the outline points start at index 1.
			V = new P3D[1];
			// Rectangle of width b from y=0 down to -L, with a stem 8 wide and 6 deep below it.
			// For b=14 and L=12, the corners are at x=±7 and y=-12, and the stem runs from x=-4 to
			// 4 down to y=-18.
			if (BlankID > 1000 && BlankID < 1200)
			{
				AddPoint(ref V, (b / 2), 0);
				AddPoint(ref V, -(b / 2), 0);
				AddPoint(ref V, -(b / 2), -L);
				AddPoint(ref V, -4, -L);
				AddPoint(ref V, -4, -6 - L);
				AddPoint(ref V, +4, -6 - L);
				AddPoint(ref V, 4, -L);
				AddPoint(ref V, (b / 2), -L);
				AddPoint(ref V, (b / 2), 0);
			}
			// Rectangle from y=-L up to y=1, so it reaches 1 unit above the origin line.
			if (BlankID == 2001)
			{
				AddPoint(ref V, (b / 2), -L);
				AddPoint(ref V, (-b / 2), -L);
				AddPoint(ref V, (-b / 2), 1);
				AddPoint(ref V, (b / 2), 1);
				AddPoint(ref V, (b / 2), -L);
			}
			if (BlankID >= 100 && BlankID < 200)
			{
				AddPoint(ref V, (b / 2), -L);
				AddPoint(ref V, (-b / 2), -L);
				AddPoint(ref V, (-b / 2), 0);
				AddPoint(ref V, (b / 2), 0);
				AddPoint(ref V, (b / 2), -L);
			}
			if (BlankID > 3000 && BlankID < 3200)
			{
				AddPoint(ref V, (b / 2), 0);
				AddPoint(ref V, -(b / 2), 0);
				AddPoint(ref V, -(b / 2), (-L));
				AddPoint(ref V, -4, -L);
				AddPoint(ref V, -4, -6 - L);
				AddPoint(ref V, +4, -6 - L);
				AddPoint(ref V, 4, -L);
				AddPoint(ref V, (b / 2), -L);
				AddPoint(ref V, (b / 2), 0);
			}
		}

		/// <summary>
		/// Each call reallocates and copies the whole array to append one point, so building n
		/// points costs O(n²) copies.
		/// </summary>
		private static void AddPoint(ref P3D[] V, float x, float Y)
		{
			Array.Resize(ref V, V.GetLength(0) + 1);
			V[V.GetUpperBound(0)].X = x;
			V[V.GetUpperBound(0)].Y = Y;
		}

		/// <summary>
		/// Slot 0 of the result stays null, and blank names follow in the order of the blocks list.
		/// Only blocks for which MaterialHasBlank returns exactly 1 are included.
		/// </summary>
		public static void GetBlankList(int MatID, ref string[] L)
		{
			L = new string[1];

			for (short a = 0; a < blocks.Count; a++)
			{
				if (MaterialHasBlank(MatID, (short) blocks[a].code) == 1)
				{
					Array.Resize(ref L, L.GetLength(0) + 1);
					L[L.GetUpperBound(0)] = OEMBlankName((short) blocks[a].code, "", MatID);
				}
			}
		}

		/// <summary>
		/// Starts at index 1 of h, so h[0] is never offered. Each height is checked against the
		/// machine series read from the global settings, and accepted heights are formatted with
		/// one decimal place.
		/// </summary>
		public static void GetHList(int MatID, short BlankID, ref string[] L)
		{
			L = new string[1];

			for (short a = 1; a < h.GetLength(0); a++)
			{
				if (OEMHasHeight(MatID, BlankID, Convert.ToInt16(GlobalV.S[(int) HK.Set.Series].GetVal()),
					    h[a], "") == 1)
				{
					Array.Resize(ref L, L.GetLength(0) + 1);
					L[L.GetUpperBound(0)] = Format.GAS(h[a], 1);
				}
			}
		}

		public static string GetBlankGeoFile(short BlankID)
		{
			return "";
		}

		/// <summary>
		/// Returns layers numbered 1, 2, 3 and so on, paired with their percentages. Disc data
		/// takes priority: the block branch runs only when the matched colour has no discs.
		/// </summary>
		public static List<(int, float)> GetMaterialLayers(int id, string height, string blockSize, string colorValue)
		{
			List<(int, float)> layerPercentPairs = new List<(int, float)>();
			var m = GetMaterialIndex(id);

			// If no colour matches colorValue, this stays the default value, whose lists are null,
			// and an empty layer list is returned.
			Material.Color currentColor = default(Material.Color);

			for (int i = 0; i < M[m].materialColours.Count; i++)
			{
				Material.Color iColor = M[m].materialColours[i];
				if (iColor.Name == colorValue)
				{
					currentColor = M[m].materialColours[i];
					break;
				}
			}

			if (currentColor.Discs?.Count > 0)
			{
				for (int i = 0; i < currentColor.Discs.Count; i++)
				{
					// Expects a height text such as "18 mm". IndexOf gives 3, and Substring(0, 2)
					// yields "18". The number is parsed with the current culture, and the text is
					// re-parsed on every loop pass.
					float heightfloat = Convert.ToSingle(height.Substring(0, height.IndexOf("mm") - 1));
					// Disc heights are stored in thousandths, so 18000 becomes 18 mm. Comparing
					// floats exactly means the two values must match to the last bit.
					var discHeightMm = currentColor.Discs[i].Height / 1000f;
					if (heightfloat == discHeightMm)
					{
						var disc = currentColor.Discs[i];
						foreach (var layer in disc.MaterialLayers)
						{
							// The numbering continues across every disc that matches, not per
							// disc.
							layerPercentPairs.Add((layerPercentPairs.Count + 1, layer.Percent));
						}
					}
				}
			}

			else if (currentColor.Blocks?.Count > 0)
			{
				for (int i = 0; i < currentColor.Blocks.Count; i++)
				{
					// Blocks are matched by their display name, and every matching block appends
					// its layers.
					if (blockSize == currentColor.Blocks[i].Name)
					{
						foreach (var layer in currentColor.Blocks[i].MaterialLayers)
						{
							layerPercentPairs.Add((layerPercentPairs.Count + 1, layer.Percent));
						}
					}
				}
			}

			return layerPercentPairs;
		}

		/// <summary>
		/// Prüft die eingegebenen Session-Skalierungsfaktoren auf Gültigkeit.
		/// </summary>
		/// <param name="V">Eingegebener Skalierungsfaktor</param>
		/// <returns>1 bei korrektem Wert; sonst 0.</returns>
		public static byte CheckScalVal(float V)
		{
			// OEM 2 accepts only a factor of exactly 1. Every other OEM accepts 0.5 to 2
			// inclusive, so 2.1 shows the error and returns 0.
			byte Check = 0;
			int oemID = OEM.Instance.OEMID();
			switch (oemID)
			{
				case 2:
					if (V != 1)
					{
						MessageBox.Show(Tx.T("Material.Invalid scaling value"),
							Constants.Appl, MessageBoxButton.OK, MessageBoxImage.Hand);
						return Check;
					}

					break;
				default:
					if (V < 0.5 || V > 2)
					{
						MessageBox.Show(Tx.T("Material.Invalid scaling value"),
							Constants.Appl, MessageBoxButton.OK, MessageBoxImage.Hand);
						return Check;
					}

					break;
			}

			Check = 1;
			return Check;
		}

		/// <summary>
		/// For Status below 10, the result is 1 only when GlobalV.MyComputer is 1. Otherwise,
		/// MyComputer 1 or an empty filter gives 1. A non-empty filter gives 1 only if some entry
		/// parses as a short equal to the current OEM ID, and entries that fail to parse are
		/// skipped.
		/// </summary>
		public static byte OEMHasMaterial(byte Status, List<string> FilterOEM)
		{
			byte IsOk;
			if (Status < 10)
			{
				IsOk = 0;
				if (GlobalV.MyComputer == 1)
					IsOk = 1;
				return IsOk;
			}

			IsOk = 1;
			if (Status > 0 && GlobalV.MyComputer == 1)
				return IsOk;

			if (FilterOEM.Count == 0)
				return 1;

			if (IsOk > 0)
			{
				foreach (var oemFilter in FilterOEM)
				{
					if (Int16.TryParse(oemFilter, out var oem))
					{
						if (oem == OEM.Instance.OEMID())
							return 1;
					}
				}

				IsOk = 0;
			}

			return IsOk;
		}

		/// <summary>
		/// Resolves the colour for layer 0 using the first work item, or null when there are none.
		/// The result is written into the shared Grafic.ColBL blank colour.
		/// </summary>
		public static void DefineMaterialColor(int MatID, short BlankID, string color, float height, string blankName,
			List<Work> works)
		{
			World3D.ColSet colorValue;
			Work work = works == null || works.Count == 0 ? null : works[0];

			colorValue = GetBlankColor(MatID, BlankID, 0, color, height, blankName, work);

			Grafic.ColBL.R = colorValue.R;
			Grafic.ColBL.G = colorValue.G;
			Grafic.ColBL.b = colorValue.b;
		}

		/// <summary>
		/// Finds the layer list for the material's shape, chooses one layer's GUIColor as "#RRGGBB"
		/// text, and parses it into RGB bytes.
		/// </summary>
		public static World3D.ColSet GetBlankColor(int MatID, short BlankID, int Layer, string color,
			float height, string blankName, Work work, bool useFirstLayer = false, int numberOfColoredLayers = 0)
		{
			World3D.ColSet col = default;

			// A Layer of -1 is treated the same as layer 0.
			if (Layer == -1)
			{
				Layer = 0;
			}

			var m = GetMaterialIndex(MatID);
			var colVal = M[m].materialColours.FindIndex(matColour => matColour.Name == color);
			var shape = M[m].shape;

			List<Layers> layers = null;
			if (colVal == -1)
			{
				// An unknown colour name falls back to the first colour entry.
				colVal = 0;
			}

			string colorString;
			if (shape == CAMMaterialShape.Disc)
			{
				var discVal = M[m].materialColours[colVal].Discs.FindIndex(disc => disc.Height / 1000f == height);
				if (discVal != -1)
				{
					layers = M[m].materialColours[colVal].Discs[discVal].MaterialLayers;
				}
			}
			else if (shape == CAMMaterialShape.Block)
			{
				try
				{
					var compColor = M[m].materialColours[colVal];
					var blockVal = compColor.Blocks.FindIndex(block => block.Name == blankName);
					// If the selected colour has no block with this name, the search moves through
					// all colours. The first colour that has the block replaces compColor.
					if (blockVal == -1)
					{
						foreach (var matColor in M[m].materialColours)
						{
							blockVal = matColor.Blocks.FindIndex(block => block.Name == blankName);
							if (blockVal != -1)
							{
								compColor = matColor;
								break;
							}
						}
					}
					// If no colour has the block, blockVal is still -1. The indexer then throws,
					// the exception is traced, and layers stays null, so the fallback colour is
					// used.
					layers = compColor.Blocks[blockVal].MaterialLayers;
				}
				catch (Exception ex)
				{
					ExceptionHandler.TraceException(ex);
				}
			}
			else if (shape == CAMMaterialShape.Prefab)
			{
				// With a work item, the prefab is looked up from that work's blank designation. A
				// CAD xml type of 5 sets the second lookup flag.
				if (work != null)
				{
					var prefab = Praefab.GetPrefab(work.GetParameter(WorkConstants.Imp_BlankDesignation).ToString(),
						Convert.ToInt32(work.GetParameter(WorkConstants.Imp_CADxmlTyp)) == 5);
					if (prefab != null)
						layers = prefab.materialLayers;
				}
				else
				{
					var works2 = Mediator.Instance.Send("BlankTabSelectedSTLs", null) as List<PrefabViewModel>;
					if (works2 != null)
					{
						// Every selected STL is looked up in turn, so only the last one's layers
						// remain in layers.
						for (short j = 0; j < works2.Count; j++)
						{
							layers = Praefab.GetPrefab(works2[j].iP[(int) WorkConstants.Imp_BlankDesignation].ToString(),
								Convert.ToInt32(works2[j].iP[(int) WorkConstants.Imp_CADxmlTyp]) == 5).materialLayers;
						}
					}
				}
			}

			var subgroup = GetMaterialSubgroup(MatID);

			if (layers != null)
			{
				List<string> colorList = null;
				// The subgroup picks a ten-entry palette. It is used only when the requested layer
				// cannot be read directly from layers.
				if (subgroup == CAMMaterialSubgroup.Translucent || subgroup == CAMMaterialSubgroup.Opaque)
				{
					colorList = new List<string>()
						{
							"#FFFFFF", "#E6E6E6", "#CCCCCC", "#B3B3B3", "#999999", "#808080", "#666666", "#4D4D4D",
							"#333333",
							"#1A1A1A"
						};
				}
				else if (subgroup == CAMMaterialSubgroup.PMMA)
				{
					colorList = new List<string>()
						{
							"#FAEB87", "#E1D47A", "#C8BC6C", "#AFA55F", "#968D51", "#7D7644", "#645E36", "#4B4729",
							"#322F1B",
							"#19180E"
						};
				}
				else if (subgroup == CAMMaterialSubgroup.Composites)
				{
					colorList = new List<string>()
						{
							"#F5DEB3", "#DDC8A1", "#C4B28F", "#AC9B7D", "#93856B", "#7B6F5A", "#625948", "#4A4336",
							"#312C24",
							"#191612"
						};
				}

				if (useFirstLayer) // FirstLayerColor
					colorString = layers[0].GUIColor;
				else if (numberOfColoredLayers <= layers.Count && Layer < layers.Count)
					colorString = layers[layers.Count - 1 - Layer].GUIColor;
				else if (colorList != null)
				{
					// The palette's first entries are overwritten with the actual layer colours
					// before the index is computed. With 11 or more layers, this loop runs past
					// the palette's ten entries.
					for (int i = 0; i < layers.Count; i++)
					{
						colorList[i] = layers[i].GUIColor;
					}

					// For example, numberOfColoredLayers 5 and Layer 1 give palette index 3.
					if (numberOfColoredLayers - Layer - 1 >= 0)
						colorString = colorList[numberOfColoredLayers - Layer - 1];
					else
						colorString = colorList[numberOfColoredLayers - Layer];
				}
				else
				{
					colorString = layers[0].GUIColor;
				}
			}
			else
			{
				// Fixed fallback colour used when no layer data was found.
				colorString = "#7F7F7F";
			}

			// Characters 1-2, 3-4 and 5-6 after the '#' are read as the hex red, green and blue
			// bytes.
			col.R = (byte) int.Parse(colorString.Substring(1, 2), NumberStyles.HexNumber);
			col.G = (byte) int.Parse(colorString.Substring(3, 2), NumberStyles.HexNumber);
			col.b = (byte) int.Parse(colorString.Substring(5, 2), NumberStyles.HexNumber);

			return col;
		}

		/// <summary>
		/// Usability on the machine series decides the result. Two material IDs are also allowed
		/// for particular dongle serial numbers, one of them only on series 14.
		/// </summary>
		public static byte SeriesHasMaterial(int materialId, int seriesIndex, int grindingIndex = -1)
		{
			byte IsOk = 0;

			IsOk = 0;
			if (IsMaterialUsableOnMachine(materialId, seriesIndex.ToString()))
				IsOk = 1;

			if (materialId == 47 && OEM.Instance.GetDongleSNr() == 1702860)
				IsOk = 1;

			if (materialId == 24 && seriesIndex == 14)
			{
				if (OEM.Instance.GetDongleSNr() == 1514894 || OEM.Instance.GetDongleSNr() == 1589314)
					IsOk = 1;
			}

			return IsOk;
		}

		/// <summary>
		/// The first matching rule sets dIn, in this order: Zirconia tool group, block grinding,
		/// disc grinding, then material 35. dOut is always 0 here.
		/// </summary>
		public static void GetPPProtectiveBeltGeo(int MatID, ref float dIn, ref float dOut)
		{
			var categ = GetStrategieTyp(GetMaterialIndex(MatID));
			var toolTyp = M[GetMaterialIndex(MatID)].toolGroup;
			dOut = 0;
			dIn = 0;
			if (toolTyp == CAMToolGroup.Zirconia)
			{
				dIn = 0.500f;
			}
			else if (categ == CAMStrategyType.BlockGrinding)
			{
				dIn = 0.350f;
			}
			else if (categ == CAMStrategyType.DiscGrinding)
			{
				dIn = 0.350f;
			}
			else if (MatID == 35)
			{
				dIn = 0.500f;
			}
		}

		/// <summary>
		/// Because dOut is always 0, the result depends only on whether GetPPProtectiveBeltGeo gave
		/// a positive dIn.
		/// </summary>
		public static byte MaterialHasProtectiveBelt(int MatID)
		{
			byte HasBelt = 0;
			float dIn = 0;
			float dOut = 0;

			GetPPProtectiveBeltGeo(MatID, ref dIn, ref dOut);
			if (dIn > 0 || dOut > 0)
				HasBelt = 1;

			return HasBelt;
		}

		public static string OEMMaterialName(int MatID)
		{
			short NumID = GetMaterialIndex(MatID);
			return M[NumID].name;
		}

		public static CAMToolGroup GetToolGroup(int materialID)
		{
			return M[GetMaterialIndex(materialID)].toolGroup;
		}

		/// <summary>
		/// Every flag except Drill15 starts at 1, and later checks can only clear flags. The checks
		/// after the switch (grinding strategy, prefab, Zirconia, material 178) run last, so they
		/// override any 1 set in the switch cases. Drill15 is only written in the heavy-metal case;
		/// otherwise it keeps the caller's value.
		/// </summary>
		public static void MaterialHasAlternativeTools(int MatID, ref byte Flat25, ref byte Flat12, ref byte ModPass,
			ref byte MillingCutters06, ref byte MillingCutters03, ref byte Drill05, ref byte Drill15)
		{
			var Strg = GetMaterialIndex(MatID);

			Flat12 = 1;
			ModPass = 1;
			MillingCutters06 = 1;
			MillingCutters03 = 1;
			Drill05 = 1;
			Flat25 = 1;
			if (M[Strg].toolGroup == CAMToolGroup.CompositeCoated)
			{
				Flat25 = 0;
			}

			if (M[Strg].toolGroup == CAMToolGroup.Composite)
			{
				Flat25 = 0;
			}

			if (Caldefen.IsCaldefenDisk(MatID) == 1 || MaterialIsIOP((short) MatID) == 1)
			{
				Flat25 = 0;
			}

			switch (MatID)
			{
				case 1:
				case 6:
				case 8:
				case 20:
				case 22:
				case 25:
				case 26:
				case 53:
				case 54:
					Flat25 = 0;
					ModPass = 0;
					break;
				case 23: // PGUM plus
				case 338: // PGUMplus / ultra H40e1
				case 339: // PGUMplus / ultra H40e1.5
				case 340: // PGUMplus / ultra H40e2
				case 341: // PGUMplus / ultra H40e2.5
					Flat25 = 0;
					break;
				case 263: // PreciDisc - Disc
					Flat25 = 0;
					break;
				case 4:
					Flat25 = 0;
					ModPass = 0;
					MillingCutters03 = 0;
					break; // Mod-Pass,2.5mm-Flach
				case 12:
					// This 1 still goes back to 0 if a later check after the switch matches.
					Flat25 = 1;
					ModPass = 0;
					break;
				case 29:
					Flat25 = 1;
					ModPass = 0;
					break;
				default:
					if (MaterialIsHeavyMetal(MatID) == 1)
					{
						Flat25 = 0;
						ModPass = 0;
						MillingCutters03 = 0;
						Drill05 = 0;
						Drill15 = 1;
					}
					else if (MaterialIsBlockMill(MatID) == 1)
					{
						Flat25 = 0;
						ModPass = 0;
					}

					break;
			}

			if (MaterialUseGrindingStrategy(MatID))
			{
				Flat25 = 0;
				ModPass = 0;
				Drill05 = 0;
				MillingCutters03 = 0;
			}

			if (MaterialIsPreFabAb(MatID) == 1)
			{
				Flat25 = 0;
				ModPass = 0;
				Drill05 = 0;
				MillingCutters03 = 0;
			}

			if (M[Strg].toolGroup == CAMToolGroup.Zirconia)
			{
				Flat25 = 0;
			}

			if (MatID == 178)
			{
				Flat25 = 0;
			}
		}

		/// <summary>
		/// Returns 2 for an empty list and 0 if any shape uses a prefab strategy. It returns 2
		/// again if no shape uses block grinding or any uses block milling, and 1 otherwise.
		/// </summary>
		public static byte MaterialAllowsBarNBG(List<Blank.Shape> shapes)
		{
			if (!shapes.Any())
			{
				return 2;
			}

			var stratTypes = shapes.Select(shape => GetStrategieTyp(GetMaterialIndex(shape.MaterialID)))
				.ToHashSet();

			if (stratTypes.Contains(CAMStrategyType.Prefab))
			{
				return 0;
			}

			if (!stratTypes.Contains(CAMStrategyType.BlockGrinding) ||
			    stratTypes.Contains(CAMStrategyType.BlockMilling))
			{
				return 2;
			}

			return 1;
		}

		/// <summary>
		/// Stellt fest, ob ein Blank von einer Maschine verarbeitet werden kann.
		/// </summary>
		/// <param name="ID">Blank-ID: &#60;10: reiner Werkstoff ohne Blank; 
		/// &#62;=10: Blank, siehe auch "Series".</param>
		/// <param name="Series">Maschinen-Baureihe</param>
		/// <returns>0: Blank ist auf OEM-Maschine nicht verfügbar; 
		/// 1: Blank ist gültig.</returns>
		public static byte OEMHasBlank(short ID, short Series)
		{
			byte IsOk = 0;
			if (ID == 4)
				IsOk = 0;

			if (Series == 13)
			{
				IsOk = (byte)(ID == 4 ? 1 : 0);
				return IsOk;
			}

			// For OEM 36, IDs 2 and 3 are valid and other IDs below 100 are not. Outside series 6,
			// the check ends here for those IDs.
			if (OEM.Instance.OEMID() == 36)
			{
				if (ID == 3 || ID == 2)
				{
					IsOk = 1;
				}
				else if (ID < 100)
				{
					IsOk = 0;
				}

				if (Series != 6 && ID < 100)
				{
					return IsOk;
				}
			}

			if (Series == 1 && ID >= 10 && ID < 20)
				IsOk = 1;
			// For series 2-9 and 12 and up (except 6) with an ID below 10, only ID 1 is valid
			// below series 8 and only ID 2 from series 8 on. Series 10 and 11 skip this block and
			// continue.
			if (Series > 1 && Series != 6 && ID < 10)
			{
				if (Series < 10 || Series > 11)
				{
					if ((Series < 8) && (ID == 1))
						IsOk = 1;
					if ((Series > 7) && (ID == 2))
						IsOk = 1;
					return IsOk;
				}
			}

			// On series 6, only IDs 20-29 stay valid at this point, but the range rules below can
			// still set IsOk to 1.
			if ((Series == 6 && ID >= 20 && ID < 30))
				IsOk = 1;
			else if (Series == 6)
				IsOk = 0;

			if ((OEM.Instance.OEMID() == 10 && ID == 50)) // MB11 bzw. ID 50 für Bandgrinder
				IsOk = 1;

			if (ID >= 100 && ID < 200)
				IsOk = 1; // neue Blöcke (alle Hersteller) Dyna Filter
			if (ID >= 300)
				IsOk = 1; // .NET-Blöcke (alle Hersteller)
			// These two IDs are accepted only when engine type 0 is above 1.
			if (EngineSets.GetEngineTyp(0) > 1)
			{
				if (ID == 1001 || ID == 2001)
				{
					IsOk = 1; // neue MICRO-Blöcke (alle Hersteller)
				}
			}

			return IsOk;
		}

		/// <summary>
		/// Returns the position of the first block with this code. A missing code also returns 0,
		/// which cannot be told apart from a match at index 0.
		/// </summary>
		public static short GetBlankListIndex(short BlankID)
		{
			short idx = 0;

			for (short n = 0; n < blocks.Count; n++)
			{
				if (blocks[n].code == BlankID)
				{
					idx = n;
					return idx;
				}
			}

			return idx;
		}

		/// <summary>
		/// Liefert Blank-Namen nach Hersteller-Konvention
		/// (erforderlich, da OEM-Maschinen andere Blanks verwendet!).
		/// </summary>
		/// <param name="ID">Blank-ID (siehe auch "Series" bei "OEMHasBlank").<br/>
		/// &#60;10: reiner Werkstoff ohne Blank</param>
		/// <param name="DefaultName">Standardbezeichnung ("1mm", "2mm",..., 
		/// "Spezial", "Nstabil", "Ospen", "Schulung")</param>
		/// <param name="MatID">Material-ID; ist MatID &#8800;0, kann die Bezeichnung
		/// von der Materialliste beeinflußt werden.</param>
		/// <returns>Blank-Name (neue "geliehene" Bezeichnungen von Hersteller)</returns>
		public static string OEMBlankName(short ID, string DefaultName, int MatID = 0)
		{
			short Strg = GetMaterialIndex(MatID);
			string BlankName = DefaultName;

			// Blank IDs up to 3 get a single language text in place of the default name.
			if (ID <= 3)
				BlankName = Language.GEx(554).ToString();
			if (ID == 1102 || ID == 3001 || ID == 4001 || ID == 5001 || ID == 6001 || ID == 7001)
			{
				BlankName = Language.GEx(599).ToString();
				// Trailing spaces are added per ID, so each of these IDs yields a different string
				// from the same language text.
				if (ID == 3001)
					BlankName += " ";
				if (ID == 4001)
					BlankName += "  ";
				if (ID == 5001)
					BlankName += "   ";
				if (ID == 6001)
					BlankName += "    ";
				if (ID == 7001)
					BlankName += "     ";
			}
			else if (MatID >= 338 && MatID <= 341)
			{
				BlankName = M[Strg].materialHolderType.ToString();
			}

			if (ID == 5003) // wegen Nachdrehung auf feste Nutzdicke
				BlankName = "ProteticDisk";

			// For these materials, blank IDs 401 and 402 get fixed names. The method returns here,
			// so the block-name lookup below is skipped.
			if ((MatID == 254) || (MatID >= 342 && MatID <= 349))
			{
				if (ID == 401)
					BlankName = "OyaRicom D16";
				if (ID == 402)
					BlankName = "OyaRicom D20";

				return BlankName;
			}

			if (M[Strg].strategyType == CAMStrategyType.BlockGrinding || 
			    M[Strg].strategyType == CAMStrategyType.BlockMilling)
			{
				if (ID >= 100 && ID < 200)
				{
					// Scans every colour's blocks, and the last block whose size code equals ID
					// supplies the name.
					for (short j = 0; j < M[Strg].materialColours.Count; j++)
					{
						for (short i = 0; i < M[Strg].materialColours[j].Blocks.Count; i++)
						{
							if (M[Strg].materialColours[j].Blocks[i].BlockSizeCode == ID)
							{
								BlankName = M[Strg].materialColours[j].Blocks[i].Name;
							}
						}
					}
				}

				return BlankName;
			}

			return BlankName;
		}

		/// <summary>
		/// Some material IDs accept only a fixed set of heights. For the rest, a colour whose name
		/// matches is checked against its disc heights, and an unnamed colour is checked against
		/// its first prefab's blank diameter.
		/// </summary>
		public static byte OEMHasHeight(int MatID, short BlankID, short Series, float h, string Color = "")
		{
			byte IsOk = 0;

			short Strg = GetMaterialIndex(MatID);
			if ((MatID == 254) || (MatID >= 342 && MatID <= 349))
			{
				IsOk = 0;
				if (h == 18)
					IsOk = 1;
				if (h == 20)
					IsOk = 1;
				if (h == 22)
					IsOk = 1;
				if (h == 25)
					IsOk = 1;
				return IsOk;
			}

			if (MatID == 23 || (MatID >= 338 && MatID <= 341))
			{
				IsOk = 0;
				if (h == 40)
					IsOk = 1;
				return IsOk;
			}

			foreach (var item in M[Strg].materialColours)
			{
				if (item.Name == Color)
				{
					foreach (var subitem in item.Discs)
					{
						// Disc heights are stored in thousandths, so 25000 matches h=25.
						if (h == Convert.ToSingle(subitem.Height / 1000f))
						{
							IsOk = 1;
							break;
						}
					}

					break;
				}
				else if (item.Name == null)
				{
					if (h == Convert.ToSingle(item.Prefabs[0].blankDiameter / 1000))
					{
						IsOk = 1;
						break;
					}
				}
			}

			// Heights above 30 are rejected unless the series is one of those listed or the
			// material is 200. For example, 40 on series 3 gives 0, while the early fixed-height
			// branches have already returned.
			if (h > 30 && Series != 12 && Series != 13 && Series != 14 && Series != 18 && Series != 20 && MatID != 200)
			{
				IsOk = 0;
			}

			return IsOk;
		}

		/// <summary>
		/// Welches Material wird vermessen
		/// </summary>
		/// <param name="MatID">Nr. des Materials</param>
		/// <param name="BlankID">Blank-ID, bei Keramik z.B. Blank 12/14</param>
		/// <returns>1, wenn die Blank-Vermessung übersprungen wird; sonst 0.</returns>
		public static byte SkipBlm(int MatID, string BlankID)
		{
			// Every check can only set the flag to 1, so their order does not matter. Any single
			// match skips blank measurement.
			byte vk = 0;
			if (MaterialUseGrindingStrategy(MatID))
			{
				vk = 1;
			}

			if (MaterialIsPreFabAb(MatID) == 1)
			{
				vk = 1;
			}

			if (MaterialIsHeavyMetal(MatID) == 1)
			{
				vk = 1;
			}

			if (MaterialIsGrindingWheel(MatID) == 1)
			{
				vk = 1;
			}

			if (MaterialIsBlockMill(MatID) == 1)
			{
				vk = 1;
			}

			if ((MatID == 23) || (MatID >= 338 && MatID <= 341))
			{
				vk = 1;
			} // PGUM

			if (MaterialIsProteticDisk(MatID) == 1)
			{
				vk = 1;
			}

			if (MatID == 87)
			{
				vk = 1;
			} // Vita Rapid Layer

			if (MatID == 106)
			{
				vk = 1;
			} // Vita SMART CERAMIC 

			if (MatID == 254 || (MatID >= 342 && MatID <= 349))
			{
				vk = 1;
			}

			if (Caldefen.IsCaldefenDisk(MatID) == 1)
			{
				vk = 1;
			}

			var categ = GetStrategieID(GetMaterialIndex(MatID));
			if (categ == 2055)
			{
				vk = 1;
			} // Disk-Ab

			if (MatID == 203)
			{
				vk = 1;
			} // Wieland Meta

			return vk;
		}

		public static CAMCoolingType WetProcessing_DevIndex(int MatID)
		{
			var vk = CAMCoolingType.DryMachining; // trocken;
			var Strg = GetMaterialIndex(MatID);
			// Material index 0 is not read, so it yields DryMachining.
			if (Strg > 0)
				vk = M[Strg].coolingType;
			return vk;
		}

		/// <summary>
		/// Liefert Bearbeitungswerte für gewähltes Material.
		/// </summary>
		/// <param name="MatID">Material-Nr.</param>
		public static byte WetProcessing(int MatID)
		{
			// Starts from the material's own setting, then the engine type overrides it. Types 3,
			// 8 and 6 (except on series 25) force 1, and types 1, 4 and 7 force 0.
			byte wet = IsWetProcessingAONDisplayed(MatID);
			var Series = Convert.ToInt16(GlobalV.S[(int) HK.Set.Series].GetVal());
			var mType = EngineSets.GetEngineTyp(0);
			if (mType == 3 || (mType == 6 && Series != 25) || mType == 8)
			{
				wet = 1;
			} // trockene AON-Serien

			if (mType == 1 || mType == 4 || mType == 7)
			{
				wet = 0;
			}

			return wet;
		}

		/// <summary>
		/// An explicit dry or wet cooling type decides directly. Otherwise a negative stored
		/// parameter means the DefaultDry type gives 0 and anything else gives 1. Any other stored
		/// value is rounded, so 0.6 gives 1.
		/// </summary>
		private static byte IsWetProcessingAONDisplayed(int materialID)
		{
			byte wet = 0;
			var Strg = GetMaterialIndex(materialID);
			if (Strg > 0)
			{
				if (M[Strg].coolingType == CAMCoolingType.DryMachining)
				{
					wet = 0;
				} // trocken
				else if (M[Strg].coolingType == CAMCoolingType.WetMachining)
				{
					wet = 1;
				} // naß
				else if (GetMSP(Strg, HK.Set.MS.WetProcessing) < 0) // default
				{
					if (M[Strg].coolingType == CAMCoolingType.DefaultDry)
					{
						wet = 0;
					} // trocken
					else
					{
						wet = 1;
					} // naß
				}
				else
				{
					wet = (byte) Math.Round(GetMSP(Strg, HK.Set.MS.WetProcessing));
				}
			}

			return wet;
		}

		/// <summary>
		/// Materials not listed return 0. Each check is a separate if, so the last matching
		/// assignment decides the result.
		/// </summary>
		public static short GetMeasuringCycle(int MatID)
		{
			var MCyc = (short) 0;
			if (MatID == 39)
				MCyc = 2000;
			if (MatID == 31)
				MCyc = 1000; // Zirkon
			if (MatID == 48)
				MCyc = 1001;
			if (MatID == 64)
				MCyc = 1001;
			if (MatID == 51)
				MCyc = 1002;
			if (MatID == 58)
				MCyc = 1001;
			if (MatID == 70)
				MCyc = 1003;
			if (MatID == 80)
				MCyc = 1001;
			if (MatID == 69)
				MCyc = 1004;
			if (MatID == 84)
				MCyc = 1001;
			if (MatID == 96)
				MCyc = 1001;
			if (MatID == 89)
				MCyc = 1004;
			if (MatID == 98)
				MCyc = 1001;
			if (MatID == 102)
				MCyc = 1001;
			if (MatID == 103)
				MCyc = 1001;
			if (MatID == 172)
				MCyc = 1001;
			if (MatID == 189)
				MCyc = 1001;
			if (MatID == 226)
				MCyc = 1005;
			if (MatID == 261)
				MCyc = 1001;
			if (MatID == 319)
				MCyc = 1001;

			return MCyc;
		}

		/// <summary>
		/// Returns 0 for materials without an entry; otherwise it returns the value assigned to
		/// that material ID.
		/// </summary>
		public static short MaterialHasMeasuringTool(int MatID)
		{
			short HasTool = 0;
			
			if (MatID == 39)
				HasTool = 1000;
			if (MatID == 69)
				HasTool = 34;
			if (MatID == 70)
				HasTool = 50;
			if (MatID == 89)
				HasTool = 34;
			
			return HasTool;
		}

		#endregion
	}
}
