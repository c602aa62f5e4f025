/*
 * Models a bar between two works: its start and end work numbers, point indexes and heights, plus
 * diameter, removal flag and file name, are held in the `BarSet` struct `SG`. The two public
 * constructors fill `SG` either from numeric arguments or by parsing a `key=value;` string. Both
 * constructors add the bar to its start work's `GetBars()` collection under its world id. Incoming
 * lengths are divided by 1000. `SetBarHeight` later edits the heights and passes each changed
 * height to `Material.CheckBarHeight`.
 */
using System;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module {
  public class Steg3D {
    public const string BarFileName = "Steg";
    public short WorldId {
      get;
      set;
    }

    public Work Work {
      get;
      private set;
    }
    public Work WieWork {
      get;
      set;
    }

    /// <summary>
    /// Kept as a field, not a property, so that `SetBarHeight` can pass `SG.Zs` and `SG.Ze` by
    /// `ref`.
    /// </summary>
    public BarSet SG;

    /// <summary>
    /// Takes a world id one above every existing bar, but neither fills `SG` nor registers the bar
    /// with `work`.
    /// </summary>
    internal Steg3D(Work work) {
      Work = work;
      WorldId = CalculateBarWorldId();
    }

    /// <summary>
    /// Scans works 1 to `CountWorks()` for the largest bar key; with keys 3 and 7 it returns 8, and
    /// with no bars it returns 1.
    /// </summary>
    private static short CalculateBarWorldId() {
      short worldId = 0;
      for (short i = 1; i <= GlobalV.Mp.CountWorks(); i++) {
        foreach (var kvp in GlobalV.Mp.SendWork(i).GetBars()) {
          worldId = Math.Max(worldId, kvp.Key);
        }
      }

      return (short)(worldId + 1);
    }


   


    /// <summary>
    /// A `RelAbs` of 1 shifts only the start height, so `Zs` 2 with `Z` 0.5 gives 2.5 before the
    /// check. Any other `RelAbs` sets the end chosen by `BarEnd`.
    /// </summary>
    public void SetBarHeight(float Z, byte RelAbs, byte BarEnd = 1) {
      if (RelAbs == 1) {
        SG.Zs += Z;
        Material.CheckBarHeight(ref SG.Zs);
      }
      else {
        if (BarEnd == 1) {
          SG.Zs = Z;
          Material.CheckBarHeight(ref SG.Zs);
        }
        else {
          SG.Ze = Z;
          Material.CheckBarHeight(ref SG.Ze);
        }
      }

      // With no end work, the end height always follows the start height.
      if (SG.Wie == 0) {
        SG.Ze = SG.Zs;
      }
    }

    public string GetBarFileName()
    {
      return SG.FileName;
    }
    /// <summary>
    /// Lengths are divided by 1000, so a `Z1` of 1500 gives 1.5. An empty `FN` with world id 4
    /// gives "Steg4.stl".
    /// </summary>
    public Steg3D(short worldId, short W1, int P1, float Z1, short W2, int P2, float Z2, float D0, float AK, byte RM, string FN, Blank blank, Work work = null){
      WorldId = worldId;
      SG.WIS = W1;
      if (work == null) {
        work = GlobalV.Mp.SendWork(SG.WIS);
      }

      Work = work;
      if (Work != null){Work.GetBars().Add(worldId, this);}
      SG.PiS = P1;
      SG.Zs = Z1 / 1000f;
      SG.Wie = W2;
      if (SG.Wie > 0) {
        // `Wie` is 1-based, while `ActualWorks` is indexed from 0.
        WieWork = blank.ActualWorks[SG.Wie-1];
      }
      SG.PiE = P2;
      SG.Ze = Z2 / 1000f;
      SG.D = D0 / 1000f;
      SG.a = AK / 1000f;
      SG.Remove = RM;
      SG.FileName = FN != "" ? FN : BarFileName + worldId + ".stl";
    }

    /// <summary>
    /// Each field is read from after its `=` up to the next `;`. For "W1=3;", `pos1` is 1, `pos2`
    /// is 5 and the substring is "3". The first `;` is searched from the string start, so `W1` must
    /// be the first field. Values that fail to parse become 0.
    /// </summary>
    public Steg3D(short worldId, string tmp, Work work = null){
      WorldId = worldId;
      int pos1 = tmp.IndexOf("W1=") + 1;
      var pos2 = (short)(tmp.IndexOf(";") + 1);
      SG.WIS = double.TryParse(tmp.Substring(pos1 + 2, pos2 - pos1 - 3), out var dummy) ? (short)Math.Round(dummy) : (short)0;
      if (work == null) {
        work = GlobalV.Mp.SendWork(SG.WIS);
      }

      Work = work;
      if (Work != null) {Work.GetBars().Add(worldId, this);}
      pos1 = tmp.IndexOf("P1=") + 1;
      pos2 = (short)(tmp.IndexOf(";", pos1 - 1) + 1);
      SG.PiS = double.TryParse(tmp.Substring(pos1 + 2, pos2 - pos1 - 3), out dummy) ? (int)Math.Round(dummy) : 0;
      pos1 = tmp.IndexOf("Z1=") + 1;
      pos2 = (short)(tmp.IndexOf(";", pos1 - 1) + 1);
      SG.Zs =  double.TryParse(tmp.Substring(pos1 + 2, pos2 - pos1 - 3), out dummy) ? (float)(dummy/1000.0) : 0;
      pos1 = tmp.IndexOf("W2=") + 1;
      pos2 = (short)(tmp.IndexOf(";", pos1 - 1) + 1);
      SG.Wie = double.TryParse(tmp.Substring(pos1 + 2, pos2 - pos1 - 3), out dummy) ? (short)Math.Round(dummy) : (short)0;
      // Unlike the other constructor, this looks the end work up through `SendWork`, and it does
      // so even when `Wie` is 0.
      WieWork = GlobalV.Mp.SendWork(SG.Wie);
      pos1 = tmp.IndexOf("P2=") + 1;
      pos2 = (short)(tmp.IndexOf(";", pos1 - 1) + 1);
      SG.PiE = double.TryParse(tmp.Substring(pos1 + 2, pos2 - pos1 - 3), out dummy) ? (int)Math.Round(dummy) : 0;
      pos1 = tmp.IndexOf("Z2=") + 1;
      pos2 = (short)(tmp.IndexOf(";", pos1 - 1) + 1);
      SG.Ze = double.TryParse(tmp.Substring(pos1 + 2, pos2 - pos1 - 3), out dummy) ? (float)(dummy/1000.0) : 0;
      pos1 = tmp.IndexOf("D0=") + 1;
      pos2 = (short)(tmp.IndexOf(";", pos1 - 1) + 1);
      SG.D = double.TryParse(tmp.Substring(pos1 + 2, pos2 - pos1 - 3), out dummy) ? (float)(dummy/1000.0) : 0;
      pos1 = tmp.IndexOf("AK=") + 1;
      pos2 = (short)(tmp.IndexOf(";", pos1 - 1) + 1);
      SG.a = double.TryParse(tmp.Substring(pos1 + 2, pos2 - pos1 - 3), out dummy) ? (float)(dummy / 1000.0) : 0;
      pos1 = tmp.IndexOf("RM=") + 1;
      pos2 = (short)(tmp.IndexOf(";", pos1 - 1) + 1);
      SG.Remove = double.TryParse(tmp.Substring(pos1 + 2, pos2 - pos1 - 3), out dummy) ? (byte)Math.Round(dummy) : (byte)0;
      pos1 = tmp.IndexOf("FN=") + 1;
      // `IndexOf` returns -1 when `FN=` is absent, so `pos1` becomes 0.
      if (pos1 > 0) {
        pos2 = (short)(tmp.IndexOf(";", pos1 - 1) + 1);
        SG.FileName = tmp.Substring(pos1 + 2, pos2 - pos1 - 3);
      }
      else
      {
        SG.FileName = BarFileName + worldId + ".stl";
      }


    }

    public byte GetBarRM() {
      byte b = 0;

      try {
        b = this.SG.Remove; 
      }
      catch (Exception ex) {
        ExceptionHandler.TraceException(ex);
      }

      return b;
    }

    public struct BarSet {
      public short WIS;
      public int PiS;
      /// <summary>
      /// A value of 0 means the bar has no end work.
      /// </summary>
      public short Wie;
      public int PiE;
      public float Zs;
      public float Ze;
      public byte Remove;
      public float D;
      public float a;
      public byte Deleted;
      public string FileName;
    }

  }
}
