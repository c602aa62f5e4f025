/*
 * Keeps shared lists for the material, blank-dimension and height selectors, rebuilds them on
 * request and publishes each one through the Mediator. It then turns a chosen list index back into
 * a message that carries the matching id and text. SubscribeMediator has to run first, because its
 * handlers write the selected material id, the selected blank id and any pushed lists into the
 * static fields that FillCombo and ComboAuswahl read. Rebuilding the material list also rebuilds a
 * map from material code to list position, which GetMaterialIndex reads. The indication helpers
 * filter a fixed ordering of indication ids by the OEM's work types and cache the resulting names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DentalCAM.Localization;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
  public static class Dialog
  {
    /// <summary>
    /// The order of this list is the index space used by ComboAuswahl type 10 and by
    /// materialsIdListIndexes.
    /// </summary>
    static List<Material.NewMaterialData> _listOfMaterials = new List<Material.NewMaterialData>();
    /// <summary>
    /// Maps a camMaterialCode that parses as an int to its position in _listOfMaterials; codes that
    /// do not parse are left out.
    /// </summary>
    static Dictionary<int, int> materialsIdListIndexes = new Dictionary<int, int>();
    static List<String> _dimensionList = new List<String>();
    static List<String> _heightList = new List<String>();

    /// <summary>
    /// Hold the last parameters of MaterialSetSelMatID and MaterialSetSelBlankID; Convert turns the
    /// initial null into 0 when FillCombo and ComboAuswahl read them.
    /// </summary>
    static Object _labelMATagZero = null;
    static Object _labelMATagOne = null;

    [DllImport("user32", EntryPoint="SetWindowPosition")]
    private static extern int SetWindowPosition(int hwnd, int hWndInsertAfter, int X, int Y, int cX, int cY, int wFlags);

    public static void SubscribeMediator()
    {
      // Each handler stores its parameter in a shared field and returns the assigned value.
      Mediator.Instance.Register("MaterialSetSelMatID", delegate(object parameter)
      {
        return _labelMATagZero = parameter;
      });
      Mediator.Instance.Register("MaterialSetSelBlankID", delegate(object parameter)
      {
        return _labelMATagOne = parameter;
      });
      Mediator.Instance.Register("DialogBlankHeightListUpdated", delegate(object parameter)
      {
        return _heightList = parameter as List<String>;
      });
      Mediator.Instance.Register("DialogBlankDimensionsListUpdated", delegate (object parameter)
      {
        return _dimensionList = parameter as List<String>;
      });
    }

    /// <summary>
    /// Typ 2 only forwards to the licensing tab, 10 and 3 reload materials, 11 loads dimensions for
    /// the selected material, and 12 loads heights for the selected material and blank; any other
    /// value throws.
    /// </summary>
    public static void FillCombo(short Typ, bool ignoreMachineType = false)
    {
      if (Typ == 2)
      {
        Mediator.Instance.Send("LicensingTabUpdateMachineTypeList", null);
        return;
      }

      if ((Typ == 10) || (Typ == 3))
      {
        if (materialsIdListIndexes.Any())
        {
          materialsIdListIndexes.Clear();
        }
        // The Series setting chooses which list GetMaterialList returns when the machine type is
        // not ignored.
        int actualSeries = Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal());

        if (ignoreMachineType)
        {
          // Only materials for which MaterialIsIOP returns 0 are kept.
          _listOfMaterials = Material.GetMaterials().Where(material => Material.MaterialIsIOP(Convert.ToInt16(material.camMaterialCode), null)==0).ToList();
        }
        else
        {
          _listOfMaterials = Material.GetMaterialList(actualSeries);
        }
        
        for (int i = 0; i < _listOfMaterials.Count; i++)
        {
          // When a code appears twice, the first index wins, so GetMaterialIndex reports the
          // earliest position.
          if (int.TryParse(_listOfMaterials[i].camMaterialCode, out int materialId) && !materialsIdListIndexes.ContainsKey(materialId))
          {
            materialsIdListIndexes.Add(materialId, i);
          }
        }

        Mediator.Instance.Send("MaterialListUpdated", _listOfMaterials);
        return;
      }

      if (Typ == 11)
      {
        if (_dimensionList.Any())
        {
          _dimensionList.Clear();
        }
        // GetBlankList replaces the array by ref; entry 0 is skipped below, so a returned array of
        // length 4 yields three dimensions.
        String[] BlankList = new String[1];
        Material.GetBlankList(Convert.ToInt32(_labelMATagZero), ref BlankList);

        for (short x = 1; x < BlankList.Length; x++)
        {
          _dimensionList.Add(BlankList[x]);
        }

        Mediator.Instance.Send("DimensionListUpdated", _dimensionList);
        return;
      }

      if (Typ == 12)
      {
        if (_heightList.Any())
        {
          _heightList.Clear();
        }
        String[] HList = new String[1];
        // Heights depend on both the selected material id and the selected blank id.
        Material.GetHList(Convert.ToInt32(_labelMATagZero), Convert.ToInt16(_labelMATagOne), ref HList);
        for (short x = 1; x < HList.Length; x++)
        {
          // Entries equal to the localized text Language.GEx(599) are not offered.
          if (HList[x] != Language.GEx(599))
          {
            _heightList.Add(HList[x]);
          }
        }
        Mediator.Instance.Send("HeightListUpdated", _heightList);
        return;
      }
      throw new Exception("Unsupported list type " + Typ);
    }

    /// <summary>
    /// Returns -1 for a code that was not in the material list FillCombo built most recently.
    /// </summary>
    public static int GetMaterialIndex(int materialId)
    {
      return materialsIdListIndexes.ContainsKey(materialId) ? materialsIdListIndexes[materialId] : -1;
    }

    /// <summary>
    /// Finds the first exact string match and returns -1 when there is none, for example after the
    /// list was rebuilt for another material.
    /// </summary>
    public static int GetDimensionIndex(string dimension)
    {
      for (int i = 0; i < _dimensionList.Count; i++)
      {
        if (_dimensionList[i] == dimension)
        {
          return i;
        }
      }
      return -1;
    }

    /// <summary>
    /// Sends NewBlankCallSetMaterialSet with {level, id, text}: level 0 carries the material code
    /// and name, level 1 the id from GetMaterialBlankID, level 2 an id of 0 and the height. Types 1
    /// to 3 and unknown types send nothing. selectedIndex must lie inside the list FillCombo last
    /// built for that type.
    /// </summary>
    public static void ComboAuswahl(int selectedIndex, short Typ)
    {
      Object[] parameters = new Object[3];
      if ((Typ == 1) || (Typ == 2) || (Typ == 3))
      {
        return;
      }
      if (Typ == 10)
      {
        parameters[0] = 0;
        parameters[1] = Convert.ToInt32(_listOfMaterials[selectedIndex].camMaterialCode);
        parameters[2] = _listOfMaterials[selectedIndex].name;
        Mediator.Instance.Send("NewBlankCallSetMaterialSet", parameters);
        return;
      }
      if (Typ == 11)
      {
        parameters[0] = 1;
        parameters[1] = Material.GetMaterialBlankID(Convert.ToInt32(_labelMATagZero), _dimensionList[selectedIndex]);
        parameters[2] = _dimensionList[selectedIndex];
        Mediator.Instance.Send("NewBlankCallSetMaterialSet", parameters);
        return;
      }
      if (Typ == 12)
      {
        parameters[0] = 2;
        parameters[1] = 0;
        parameters[2] = _heightList[selectedIndex];
        Mediator.Instance.Send("NewBlankCallSetMaterialSet", parameters);
      }
    }

    /// <summary>
    /// Keeps the display order of _sortedIndicationIds and drops ids that EngineSets.OEMHasWorkType
    /// rejects.
    /// </summary>
    public static short[] GetIndicationIds()
    {
      return _sortedIndicationIds.Where(id => EngineSets.OEMHasWorkType(id)).ToArray();
    }

    /// <summary>
    /// The result is a position in the filtered list, so it is -1 for an id that was filtered out.
    /// </summary>
    public static int GetIndicationIndex(short indicationId)
    {
      short[] ids = GetIndicationIds();
      for (int i = 0; i < ids.Length; i++)
      {
        if (indicationId == ids[i])
        {
          return i;
        }
      }
      return -1;
    }

    /// <summary>
    /// The display order of indication ids, which is not numeric order.
    /// </summary>
    private static readonly short[] _sortedIndicationIds = new short[] { 0, 1, 2, 10, 3, 9, 14, 4, 13, 6, 12, 7, 16, 11, 8, 5 };

    private static string[] _cachedIndicationNames = null;

    /// <summary>
    /// Names are built once from the filtered ids; if those ids or their names change,
    /// InvalidateIndicationNamesCache must be called first, or the stale array is returned.
    /// </summary>
    public static string[] GetIndicationNames()
    {
      if (_cachedIndicationNames == null)
        _cachedIndicationNames = GetIndicationIds().Select(id => FP.GetIndicationName(id)).ToArray();
      return _cachedIndicationNames;
    }

    /// <summary>
    /// Forces the cached indication names to be recomputed on the next call to
    /// <see cref="GetIndicationNames"/>.
    /// </summary>
    public static void InvalidateIndicationNamesCache()
    {
      _cachedIndicationNames = null;
    }

    public static short GetSelectedIndicationId()
    {
      short selectedIndication = Convert.ToInt16(GlobalV.S[(int)ParameterAddresses.HK.Set.STLImp_IndicationType].GetVal());
      // Falls back to 0 when the stored indication is not among the allowed ids.
      return GetIndicationIds().Contains(selectedIndication) ? selectedIndication : (short)0;
    }
  }
}
