/*
 * Keeps the on/off state of fourteen optional machine attachments in one text file per machine
 * series value under the user data folder. ReadAON must run before AONcount, SaveAON or any state
 * access, because it allocates the slot array, fills display names from GetAONtext and loads the
 * states. SaveAON writes the states back as P<id>=<state> lines. GetAONmatEW and EngineHasAON
 * answer which attachments a material needs and which a series can carry, without touching the
 * stored states.
 */
using System;
using System.IO;
using Unclassified.TxLib;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module;

public class EquipmentOptions
{
	/// <summary>
	/// One attachment slot; its ID equals its index in AON.
	/// </summary>
	private struct Equipmentoption
	{
		public short ID;
		public string Plaintext;
		public byte State; //0:=deaktiviert, 1:=Aktiv
	}

	/// <summary>
	/// Attachment IDs, matching the slot indices in AON and the cases in GetAONtext.
	/// </summary>
	public struct AONK
	{
		public const short WetModule = 1;
		public const short BlockSpannUnit = 2;
		public const short PreVabAdapterMedentika = 3;
		public const short PreVabAdapterNTtrading = 4;
		public const short PreVabAdapterOrganical = 5;
		public const short PreVabAdapterMIT = 6;
		public const short PreVabAdapterDESS = 7;
		public const short PreVabAdapterDenracle = 8;
		public const short PreVabAdapterDentalDirect = 9;
		public const short PreVabAdapterGeoMedi = 10;
		public const short OyaRicom = 11;
		public const short Elos = 12;
		public const short dryTank = 13;
		public const short biodenta = 14;
	}

	/// <summary>
	/// Indexed 1..14 with slot 0 unused; null until ReadAON runs.
	/// </summary>
	private Equipmentoption[] AON;

	/// <summary>
	/// Created on first access and shared by all callers.
	/// </summary>
	public static EquipmentOptions Instance => _instance.Value;

	private static readonly Lazy<EquipmentOptions> _instance = new(() => new EquipmentOptions());

	public short AONcount()
	{
		short length = (short)AON.Length;
		// Subtracts the unused slot 0, giving 14 once ReadAON has allocated 15 slots.
		return (short)(length - 1);
	}

	public void ReadAON()
	{
		short key = 0;
		object theValue = null;
		AON = new Equipmentoption[15];
		for (short id = 1; id <= AONcount(); id++)
		{
			AON[id].ID = id;
			AON[id].Plaintext = GetAONtext(id);
		}

		try
		{
			// The file name embeds the series value; for example, series 19 reads AON19.txt.
			string fileName = ApplicationInfo.GetUserDataPath() + "\\AON\\AON" + GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()?.ToString() +
			                  ".txt";
			// Without a file for the series, slots 1 and 2 default to the wet-module-available
			// setting.
			if (!File.Exists(fileName))
			{
				AON[1].State = Convert.ToByte(GlobalV.S[(int)ParameterAddresses.HK.Set.WetModuleAvailable].GetVal());
				AON[2].State = Convert.ToByte(GlobalV.S[(int)ParameterAddresses.HK.Set.WetModuleAvailable].GetVal());
			}

			using var streamReader = IOStreamHelper.CreateReader(fileName);
			while (!streamReader.EndOfStream)
			{
				// CheckString splits each line into key and value, and keys outside 1..14 are
				// skipped. A value Convert.ToByte rejects throws and ends reading, with earlier
				// lines already applied.
				Main.CheckString(streamReader.ReadLine(), ref key, ref theValue);
				if (key < AON.Length && key > 0)
				{
					AON[key].State = Convert.ToByte(theValue);
				}
			}
		}
		catch (Exception ex)
		{
			// Errors are only traced, and slots keep whatever was set before the failure.
			ExceptionHandler.TraceException(ex);
		}
	}

	public void SaveAON()
	{
		try
		{
			// FileShare.None blocks other access to the file until the writer is disposed at the
			// end of the try.
			using var streamWriter = IOStreamHelper.CreateWriter(
				ApplicationInfo.GetUserDataPath() + "\\AON\\AON" + GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()?.ToString() + ".txt",
				FileShare.None);
			// Writes slots 1..14, skipping unused slot 0, to the same series-named file ReadAON
			// reads.
			for (int i = 1; i < AON.Length; i++)
			{
				streamWriter.WriteLine("P" + i + "=" + AON[i].State);
			}
		}
		catch (Exception ex)
		{
			ExceptionHandler.TraceException(ex);
		}
	}

	public string GetAONtext(short ID)
	{
		string result = null;
		// IDs outside 1..14 return null.
		switch (ID)
		{
			case 1:
				result = Language.GEx(567).ToString();
				break;
			case 2:
				result = Language.GEx(568).ToString();
				break;
			case 3:
				result = Language.GEx(569).ToString();
				break;
			case 4:
				result = Language.GEx(586).ToString();
				break;
			case 5:
				result = Language.GEx(721).ToString();
				break;
			case 6:
				result = Language.GEx(628).ToString();
				break;
			case 7:
				result = Language.GEx(670).ToString();
				break;
			case 8:
				result = Language.GEx(686).ToString();
				break;
			case 9:
				result = Language.GEx(704).ToString();
				break;
			case 10:
				result = Language.GEx(715).ToString();
				break;
			case 11:
				result = Language.GEx(722).ToString();
				break;
			case 12:
				result = Tx.T("SettingsWindow.ElosHolder").ToString();
				break;
			case 13:
				result = Tx.T("SettingsWindow.DryTank").ToString();
				break;
			case 14:
				result = Tx.T("SettingsWindow.BiodentaHolder").ToString();
				break;
		}

		return result;
	}

	/// <summary>
	/// Builds a list like "*1, *2" of the attachment IDs that material MatID needs on series BR.
	/// The cooling check can add one entry, and then at most one material-class branch adds
	/// another.
	/// </summary>
	public string GetAONmatEW(int MatID, short BR)
	{
		string text = "";
		float pNa = 0f;
		float pTa = 0f;
		short engineTyp = EngineSets.GetEngineTyp(BR);
		if (Material.WetProcessing_DevIndex(MatID) ==
		    ParameterAddresses.CAMCoolingType.WetMachining)
		{
			if (engineTyp == 2)
			{
				text = text + "*" + 1 + ", ";
			}
		}
		else if (
			Material.WetProcessing_DevIndex(MatID) == 0
		)
		{
			if (engineTyp == 10)
			{
				text = text + "*" + 13 + ", ";
			}
		}

		// IDs 254 and 342..349 get entry 11 and skip every other class test.
		if (MatID is 254 or >= 342 and <= 349)
		{
			text = text + "*" + 11 + ", ";
		}
		else if (Material.MaterialIsPreFabAb(MatID) == 1)
		{
			if (MatID is 31 or 48 or 64 or 103)
			{
				text = text + "*" + 3 + ", ";
			}
			else if (MatID == 69)
			{
				text = text + "*" + 6 + ", ";
			}
			else if (MatID is 51 or 261)
			{
				text = text + "*" + 4 + ", ";
			}
			else if (MatID is 70 or 80 or 98 or 102)
			{
				// Parallel-axis types 3, 6, 8 and 10 never get entry 2 (BlockSpannUnit); the same
				// exclusion repeats below for block-mill, grinding-strategy and matrix materials.
				switch (engineTyp)
				{
					case 3:
					case 6:
					case 8:
					case 10:
						break;
					default:
						text = text + "*" + 2 + ", ";
						break;
				}
			}
			else if (MatID == 58)
			{
				text = text + "*" + 12 + ", ";
			}
			else if (MatID is 84 or 96)
			{
				text = text + "*" + 7 + ", ";
			}
			else if (MatID == 89)
			{
				text = text + "*" + 8 + ", ";
			}
			else if (MatID == 172)
			{
				text = text + "*" + 9 + ", ";
			}
			else if (MatID == 189)
			{
				text = text + "*" + 10 + ", ";
			}
			else if (MatID == 226)
			{
				text = text + "*" + 5 + ", ";
			}
			else if (MatID == 319)
			{
				text = text + "*" + 14 + ", ";
			}
		}
		else if (Material.MaterialIsBlockMill(MatID) == 1)
		{
			switch (engineTyp)
			{
				case 3:
				case 6:
				case 8:
				case 10:
					break;
				default:
					text = text + "*" + 2 + ", ";
					break;
			}
		}
		else if (Material.MaterialIsGrindingWheel(MatID) == 1)
		{
		}
		else if (Material.MaterialUseGrindingStrategy(MatID))
		{
			switch (engineTyp)
			{
				case 3:
				case 6:
				case 8:
				case 10:
					break;
				default:
					text = text + "*" + 2 + ", ";
					break;
			}
		}
		else if (Convert.ToBoolean(Material.BlankIsMatrixBlank(MatID, 0, ref pNa, ref pTa)))
		{
			switch (engineTyp)
			{
				case 3:
				case 6:
				case 8:
				case 10:
					break;
				default:
					text = text + "*" + 2 + ", ";
					break;
			}
		}


		if (!string.IsNullOrEmpty(text))
		{
			// Drops the trailing ", "; for example, "*1, *2, " becomes "*1, *2".
			text = text.Substring(0, text.Length - 2);
		}

		return text;
	}

	/// <summary>
	/// Returns 1 when series Baureihe can carry attachment ID: the wet module only on series 8, 9,
	/// 19 and 23, the dry tank only on 21, the block clamp on every series except 21, and every
	/// other attachment everywhere. Series 0 is not resolved here.
	/// </summary>
	public byte EngineHasAON(short ID, short Baureihe)
	{
		if (ID == 1)
		{
			if (Baureihe == 8 || Baureihe == 9 || Baureihe == 19 || Baureihe == 23)
			{
				return 1;
			}

			return 0;
		}

		if (ID == 13)
		{
			if (Baureihe == 21)
			{
				return 1;
			}

			return 0;
		}

		if (ID == 2)
		{
			if (Baureihe == 21)
			{
				return 0;
			}

			return 1;
		}

		return 1;
	}
}
