/*
 * Keeps one process-wide set of externally supplied curves (cavity curves, drilling curves,
 * drilling insertion directions and one estimated direction) in the static ECD, fills it from
 * marker-delimited text files, and turns the drilling curves into STL meshes. All curve arrays and
 * point arrays are 1-based: ECD_Reset leaves a placeholder at index 0, and each parser appends
 * after it, so ECD_Reset must run before a parse. CheckExternDataFile reads cavity curves straight
 * from CAD.xml for import type 4. ReadCurveData handles type 2: it converts the CAD XML into
 * curves.mwd and then parses that file with ExtractCurvesFromFile. InitializeDrillings pairs
 * drillingCurve[d] with drillingInsertionDirection[d] to write per-drilling cone and fan meshes,
 * and CenterCurve recenters and scales curves against the work mesh W.stl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using DentalCAM.Utils;
using MeldeRix;


namespace DentalCAM.ViewModels.Module
{
  public static class ExternCurveData
  {
    /// <summary>
    /// The one shared store that every method reads or replaces in place, so callers anywhere see
    /// the same arrays. Its arrays stay null until ECD_Reset runs.
    /// </summary>
    private static ExternGeoData ECD;

    /// <summary>
    /// One curve as a point list; throughout this class P[0] is a P3D.Null placeholder and real
    /// points start at index 1.
    /// </summary>
    public struct ExternCurve
    {
      public P3D[] P;
      public P3D i;
    }

    /// <summary>
    /// Cav, drillingInsertionDirection and drillingCurve hold an empty curve at index 0 after
    /// ECD_Reset, and each parsed curve is appended at the next index in file order. IsRead is 1
    /// once a file has been read and 0 after a reset.
    /// </summary>
    public struct ExternGeoData
    {
      public Byte IsRead;
      public ExternCurve[] Cav;
      public ExternCurve[] drillingInsertionDirection; 
      public ExternCurve[] drillingCurve;
      public ExternCurve estimatedDirection;
    }
        
    /// <summary>
    /// The struct is returned as a copy, but its P field refers to the same array held in ECD, so
    /// edits to its elements reach the store.
    /// </summary>
    public static ExternCurve GetEstimatedDirection()
    {
      return ECD.estimatedDirection;
    }  

    /// <summary>
    /// Hands out the stored array reference rather than a copy, so later edits by the caller change
    /// ECD.Cav itself.
    /// </summary>
    public static void GetCavityCurve(ref ExternCurve[] cavityCurve)
    {
      cavityCurve = ECD.Cav;
    }

    public static void GetDrillingInsertionDirectionCurve(ref ExternCurve[] drillingInsertionDirectionCurve)
    {
      drillingInsertionDirectionCurve = ECD.drillingInsertionDirection;
    }

    public static void GetDrillingCurve(ref ExternCurve[] drillingCurve)
    {
      drillingCurve = ECD.drillingCurve;
    }

    /// <summary>
    /// Stores the caller's array reference as is; it must keep the 1-based layout with a
    /// placeholder at index 0, since ECD_NumCav subtracts one for it.
    /// </summary>
    public static void SetCavityCurve(ref ExternCurve[] cavityCurve)
    {
      ECD.Cav = cavityCurve;
    }

    public static void SetDrillingInsertionDirectionCurve(ref ExternCurve[] drillingInsertionDirectionCurve)
    {
      ECD.drillingInsertionDirection = drillingInsertionDirectionCurve;
    }

    public static void SetDrillingCurve(ref ExternCurve[] drillingCurve)
    {
      ECD.drillingCurve = drillingCurve;
    }

    /// <summary>
    /// Parses cavity curves from the work folder's CAD.xml as plain text, but only when the import
    /// type parameter is 4 and GlobalV.AutoCalc is 1; otherwise it returns and ECD is untouched. A
    /// block starts at a line "START_C&lt;n&gt;" and ends at a line beginning "END_C"; lines
    /// between them that GetPFromString accepts become points. Any exception while reading or
    /// parsing is traced and leaves ECD freshly reset with IsRead 0.
    /// </summary>
    public static void CheckExternDataFile(Work W)
    {
      var Payload = new string[1];

      var SL = P3D.Null;
      short i;

      var Typ = Convert.ToByte(W.GetParameter(ParameterAddresses.WorkConstants.Imp_CADxmlTyp));
      if (Typ != 4 || GlobalV.AutoCalc != 1) return;
      ECD_Reset();
      try
      {        
        using (var Datei = IOStreamHelper.CreateReader(Nesting.GetWFolname(W) + "CAD.xml"))
        {
          // Payload[0] stays null; file lines are stored from index 1, which is why the scan below
          // starts at j = 1.
          Payload = new string[1];

          while (!Datei.EndOfStream)
          {
            var Zeile = Datei.ReadLine();
            Array.Resize(ref Payload, Payload.Length + 1);
            Payload[Payload.Length - 1] = Zeile;
          }
        }

        if (Payload.Length > 2) ECD.IsRead = 1;
        if (Typ == 4)
        {
          //Cavity Curves reading:
          int j = 1, idx = 0;
          //Search for cavity curves
          while (j < Payload.Length)
          {
            if (Payload[j].Contains("START_C"))
            {
              // The curve number is the text after the seven-character "START_C", e.g. "START_C3"
              // gives 3. If it doesn't parse, i is 0, the block is skipped, and its lines are then
              // passed over as lines that match no marker.
              short.TryParse(Payload[j].Substring(7), out i);
              if (i > 0)
              {
                idx++;
                // After ECD_Reset, Cav has length 1, so each accepted block grows it by one: the
                // first block lands at idx 1, giving length 2. The value of n only decides whether
                // the block is read, not where it is stored.
                if (idx > ECD.Cav.Length - 1)
                {
                  //Add new curve:
                  Array.Resize(ref ECD.Cav, idx + 1);
                  ECD.Cav[idx].P = new[] { P3D.Null };
                }
                j++;
                // Every line inside a block must have at least five characters, and an END_C line
                // must come before the end of Payload; otherwise Substring or the index throws and
                // the catch resets everything.
                while (Payload[j].Substring(0, 5) != "END_C")
                {
                  if (GetPFromString(Payload[j], ref SL))
                  {
                    Array.Resize(ref ECD.Cav[idx].P, ECD.Cav[idx].P.Length + 1);
                    ECD.Cav[idx].P[ECD.Cav[idx].P.Length - 1] = SL;
                  }
                  j++;
                }
              }
            }
            // Steps past the END_C line after a block, or past any line outside one.
            j++;
          }
        }

                // Reached only when the whole scan finished. Together with the catch, this means
                // IsRead is 1 after a successful scan even if no curve was found.
                ECD.IsRead = 1;
      }
      catch (Exception ex)
      {
        ExceptionHandler.TraceException(ex);
        ECD_Reset();
      }
    }

    /// <summary>
    /// Reads the coordinates of curves and saves them in 
    /// the construction file curves.mwd in work folder
    /// </summary>
    public static void ReadCurveData(Work W, Blank blank)
    {
      // Only import type 2 is handled; any other value leaves ECD untouched. Conversion has two
      // stages: the CAD XML is written as marker-delimited text to curves.mwd, then
      // ExtractCurvesFromFile parses that file into ECD. So the file must be written and closed
      // before the extract runs.
      var Typ = Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.Imp_CADxmlTyp));
      if (Typ == 2)
      {
        ECD_Reset();

        var folder = blank.GetWFolname(W);
        var CADFilePath = W.GetParameter(ParameterAddresses.WorkConstants.Imp_CADxmlFile).ToString();
        // If the work folder doesn't exist, ECD stays reset with IsRead 0 and no file is written.
        if (Directory.Exists(folder))
        {
      
          XmlDocument xml = new XmlDocument();
          // With no resolver, external DTDs and entities referenced by the XML are not fetched
          // during Load.
          xml.XmlResolver = null;
          xml.Load(CADFilePath);
          var parser = new ConstructionInfoParser(xml);
          // The curves table is chosen by the STL file name alone, with its directory stripped.
          parser.ParseCurvesTable(Path.GetFileName(W.GetParameter(ParameterAddresses.WorkConstants.Imp_STLFileName).ToString()));

          // FileMode.Create overwrites any earlier curves.mwd; the using block closes it before it
          // is read back below.
          using (var Writer = new StreamWriter(File.Open(folder + "curves.mwd", FileMode.Create, FileAccess.Write, FileShare.None)))
          {
            Writer.WriteLine(parser.ToString());
          }
          
          // IsRead is set before parsing, and ExtractCurvesFromFile has no exception handling of
          // its own, so its exceptions reach the caller.
          ECD.IsRead = 1;
          ExtractCurvesFromFile(W);
        }
      }
    }

    /// <summary>
    /// Reads curves.mwd from the work folder and appends each marker block to the matching ECD
    /// array. C1 counts cavity curves, C2 drilling curves and head insertion-direction curves; each
    /// is advanced once per accepted block, which gives 1-based indices in file order. Which
    /// markers count depends on FP.UseDifferentDrillingCavityCurves. ECD_Reset must have run first,
    /// since the arrays are grown from their current length.
    /// </summary>
    private static void ExtractCurvesFromFile(Work W)
    {
      // Payload[0] is an empty string, so file lines start at index 1 and the scan begins at j =
      // 1.
      var Payload = new[] { "" };    // We'll read the file contents into an array first
      var SL = P3D.Null;
      short i;

      using (var Datei = new StreamReader(Nesting.GetWFolname(W) + "curves.mwd", Encoding.UTF8))
      {
        while (!Datei.EndOfStream)
        {
          var Zeile = Datei.ReadLine();
          Array.Resize(ref Payload, Payload.Length + 1);
          Payload[Payload.Length - 1] = Zeile;
        }
      }

      var j = 1;    // Line counter
      short C1 = 0, C2 = 0, C3 = 0, head = 0;      // Curve counters
      // Set after a START_DT or START_DB block. From then on, START_ST and START_SM blocks are
      // skipped in the first branch; their lines match no other marker and are passed over.
      bool head_found = false;
    
    
      // Search for cavity curves
      if (FP.UseDifferentDrillingCavityCurves(W)) {
        while (j < Payload.Length)
        {
          // In this branch "START_PM" blocks count as cavity curves along with "START_C" blocks,
          // and both share C1.
          if (Payload[j].Contains("START_PM"))
          {
            // Eight-character prefix, so "START_PM2" yields 2.
            short.TryParse(Payload[j].Substring(8), out i);
            if (i > 0)
            {
              C1++;
              if (C1 > ECD.Cav.Length - 1)
              {
                //Add new cavity curve:
                Array.Resize(ref ECD.Cav, C1 + 1);
                ECD.Cav[C1].P = new[] { P3D.Null };
              }
              j++;
              while (Payload[j].Substring(0, 6) != "END_PM")
              {
                // It is expected that each line contains values of x,y,z 
                // separated by space
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.Cav[C1].P, ECD.Cav[C1].P.Length + 1);
                  ECD.Cav[C1].P[ECD.Cav[C1].P.Length - 1] = SL;
                }
                
                j++;
              }
            }
          }
          else if (Payload[j].Contains("START_IS"))
          {
            // "START_IS" must be tested before "START_I" because every START_IS line also contains
            // "START_I". Under the START_I branch, Substring(7) would leave "S<n>", which fails to
            // parse, so these blocks would be skipped.
            short.TryParse(Payload[j].Substring(8), out i);
            if (i > 0)
            {
              head++;
              if (head > ECD.drillingInsertionDirection.Length - 1)
              {
                Array.Resize(ref ECD.drillingInsertionDirection, head + 1);
                ECD.drillingInsertionDirection[head].P = new[] { P3D.Null };
              }
              j++;
              while (Payload[j].Substring(0, 6) != "END_IS")
              {
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.drillingInsertionDirection[head].P, ECD.drillingInsertionDirection[head].P.Length + 1);
                  ECD.drillingInsertionDirection[head].P[ECD.drillingInsertionDirection[head].P.Length - 1] = SL;
                }
                j++;
              }

              // START_IS and START_I blocks share the head counter. Whenever head becomes even,
              // the curve just read swaps places with the one before it, so the later block of
              // each pair lands first. For example, blocks read as 1 and 2 end up with the second
              // at index 1 and the first at index 2.
              if (head % 2 == 0)
              {
                ExternCurve temp = ECD.drillingInsertionDirection[head];
                ECD.drillingInsertionDirection[head] = ECD.drillingInsertionDirection[head - 1];
                ECD.drillingInsertionDirection[head - 1] = temp;
              }
            }
          }
          else if (Payload[j].Contains("START_I"))
          {
            short.TryParse(Payload[j].Substring(7), out i);
            if (i > 0)
            {
              head++;
              if (head > ECD.drillingInsertionDirection.Length - 1)
              {
                Array.Resize(ref ECD.drillingInsertionDirection, head + 1);
                ECD.drillingInsertionDirection[head].P = new[] { P3D.Null };
              }
              j++;
              while (Payload[j].Substring(0, 5) != "END_I")
              {
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.drillingInsertionDirection[head].P, ECD.drillingInsertionDirection[head].P.Length + 1);
                  ECD.drillingInsertionDirection[head].P[ECD.drillingInsertionDirection[head].P.Length - 1] = SL;
                }
                j++;
              }
            }
          }
          else if (Payload[j].Contains("START_ST") && !head_found)
          {
            short.TryParse(Payload[j].Substring(8), out i);
            if (i > 0)
            {
              C2++;
              if (C2 > ECD.drillingCurve.Length - 1)
              {
                Array.Resize(ref ECD.drillingCurve, C2 + 1);
                ECD.drillingCurve[C2].P = new[] { P3D.Null };
              }
              j++;
              while (Payload[j].Substring(0, 6) != "END_ST")
              {
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.drillingCurve[C2].P, ECD.drillingCurve[C2].P.Length + 1);
                  ECD.drillingCurve[C2].P[ECD.drillingCurve[C2].P.Length - 1] = SL;
                }
                j++;
              }
            }
          }
          else if (Payload[j].Contains("START_SM") && !head_found)
          {
            short.TryParse(Payload[j].Substring(8), out i);
            if (i > 0)
            {
              C2++;
              if (C2 > ECD.drillingCurve.Length - 1)
              {
                Array.Resize(ref ECD.drillingCurve, C2 + 1);
                ECD.drillingCurve[C2].P = new[] { P3D.Null };
              }
              j++;
              while (Payload[j].Substring(0, 6) != "END_SM")
              {
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.drillingCurve[C2].P, ECD.drillingCurve[C2].P.Length + 1);
                  ECD.drillingCurve[C2].P[ECD.drillingCurve[C2].P.Length - 1] = SL;
                }
                j++;
              }
            }
          }
          else if (Payload[j].Contains("START_C"))
          {
            // "START_C" is tested after the drilling markers and is read as in
            // CheckExternDataFile, sharing C1 with START_PM.
            short.TryParse(Payload[j].Substring(7), out i);
            if (i > 0)
            {
              C1++;
              if (C1 > ECD.Cav.Length - 1)
              {
                //Add new curve:
                Array.Resize(ref ECD.Cav, C1 + 1);
                ECD.Cav[C1].P = new[] { P3D.Null };
              }
              j++;
              while (Payload[j].Substring(0, 5) != "END_C")
              {
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.Cav[C1].P, ECD.Cav[C1].P.Length + 1);
                  ECD.Cav[C1].P[ECD.Cav[C1].P.Length - 1] = SL;
                }
                j++;
              }
            }
          } 
          else if (Payload[j].Contains("START_DT"))
            {
              short.TryParse(Payload[j].Substring(8), out i);
              if (i > 0)
              {
                C2++;
                if (C2 > ECD.drillingCurve.Length - 1)
                {
                  Array.Resize(ref ECD.drillingCurve, C2 + 1);
                  ECD.drillingCurve[C2] = new ExternCurve();
                  ECD.drillingCurve[C2].P = new[] { P3D.Null };
                }
                j++;
                while (Payload[j].Substring(0, 6) != "END_DT")
                {
                  if (GetPFromString(Payload[j], ref SL))
                  {
                    Array.Resize(ref ECD.drillingCurve[C2].P, ECD.drillingCurve[C2].P.Length + 1);
                    ECD.drillingCurve[C2].P[ECD.drillingCurve[C2].P.Length - 1] = SL;
                  }
                  j++;
                }
                // Only ST and SM blocks that come after this one are skipped; any read earlier
                // stay in drillingCurve.
                head_found = true;
              }
            }
            else if (Payload[j].Contains("START_DB"))
            {
              short.TryParse(Payload[j].Substring(8), out i);
              if (i > 0)
              {
                C2++;
                if (C2 > ECD.drillingCurve.Length - 1)
                {
                  Array.Resize(ref ECD.drillingCurve, C2 + 1);
                  ECD.drillingCurve[C2].P = new[] { P3D.Null };
                }
                j++;
                while (Payload[j].Substring(0, 6) != "END_DB")
                {
                  if (GetPFromString(Payload[j], ref SL))
                  {
                    Array.Resize(ref ECD.drillingCurve[C2].P, ECD.drillingCurve[C2].P.Length + 1);
                    ECD.drillingCurve[C2].P[ECD.drillingCurve[C2].P.Length - 1] = SL;
                  }
                  j++;
                }
                head_found = true;
              }
            }
            else if (Payload[j].Contains("START_ED"))
            {
              // estimated direction curve
              short.TryParse(Payload[j].Substring(8), out i);
              // estimatedDirection holds one curve: each START_ED block replaces its points, so
              // the last block in the file wins.
              if (i > 0)
              {
                ECD.estimatedDirection.P = new[] { P3D.Null };
                j++;
                // Unlike the other block loops, short lines inside an ED block are allowed; the
                // Length test keeps Substring from throwing on them.
                while (Payload[j].Length < 6 || Payload[j].Substring(0, 6) != "END_ED")
                {
                  if (GetPFromString(Payload[j], ref SL))
                  {
                    Array.Resize(ref ECD.estimatedDirection.P, ECD.estimatedDirection.P.Length + 1);
                    ECD.estimatedDirection.P[ECD.estimatedDirection.P.Length - 1] = SL;
                  }
                  j++;
                }
              }
            }

          // Moves past the END line of a block, or past any line that matched no marker.
          j++;
                
    }
      }
      else
      {
        // When different drilling and cavity curves are not used, there is no START_PM, START_SM,
        // START_DT or START_DB handling and no head_found gating; drilling curves come from
        // START_ST and START_SB blocks.
        while (j < Payload.Length)
        {
          if (Payload[j].Contains("START_C"))
          {
            short.TryParse(Payload[j].Substring(7), out i);
            if (i > 0)
            {
              C1++;
              if (C1 > ECD.Cav.Length - 1)
              {
                //Add new curve:
                Array.Resize(ref ECD.Cav, C1 + 1);
                ECD.Cav[C1].P = new[] { P3D.Null };
              }
              j++;
              while (Payload[j].Substring(0, 5) != "END_C")
              {
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.Cav[C1].P, ECD.Cav[C1].P.Length + 1);
                  ECD.Cav[C1].P[ECD.Cav[C1].P.Length - 1] = SL;
                }
                j++;
              }
            }
          }
          else if (Payload[j].Contains("START_IS"))
          {
            short.TryParse(Payload[j].Substring(8), out i);
            if (i > 0)
            {
              head++;
              if (head > ECD.drillingInsertionDirection.Length - 1)
              {
                Array.Resize(ref ECD.drillingInsertionDirection, head + 1);
                ECD.drillingInsertionDirection[head].P = new[] { P3D.Null };
              }
              j++;
              while (Payload[j].Substring(0, 6) != "END_IS")
              {
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.drillingInsertionDirection[head].P, ECD.drillingInsertionDirection[head].P.Length + 1);
                  ECD.drillingInsertionDirection[head].P[ECD.drillingInsertionDirection[head].P.Length - 1] = SL;
                }
                j++;
              }

              // Same pairwise swap as in the first branch: the two curves of each pair of
              // insertion blocks trade places.
              if (head % 2 == 0)
              {
                ExternCurve temp = ECD.drillingInsertionDirection[head];
                ECD.drillingInsertionDirection[head] = ECD.drillingInsertionDirection[head - 1];
                ECD.drillingInsertionDirection[head - 1] = temp;
              }
            }
          }
          else if (Payload[j].Contains("START_I"))
          {
            short.TryParse(Payload[j].Substring(7), out i);
            if (i > 0)
            {
              head++;
              if (head > ECD.drillingInsertionDirection.Length - 1)
              {
                Array.Resize(ref ECD.drillingInsertionDirection, head + 1);
                ECD.drillingInsertionDirection[head].P = new[] { P3D.Null };
              }
              j++;
              while (Payload[j].Substring(0, 5) != "END_I")
              {
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.drillingInsertionDirection[head].P, ECD.drillingInsertionDirection[head].P.Length + 1);
                  ECD.drillingInsertionDirection[head].P[ECD.drillingInsertionDirection[head].P.Length - 1] = SL;
                }
                j++;
              }
            }
          }
          else if (Payload[j].Contains("START_ST"))
          {
            short.TryParse(Payload[j].Substring(8), out i);
            if (i > 0)
            {
              C2++;
              if (C2 > ECD.drillingCurve.Length - 1)
              {
                Array.Resize(ref ECD.drillingCurve, C2 + 1);
                ECD.drillingCurve[C2].P = new[] { P3D.Null };
              }
              j++;
              while (Payload[j].Substring(0, 6) != "END_ST")
              {
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.drillingCurve[C2].P, ECD.drillingCurve[C2].P.Length + 1);
                  ECD.drillingCurve[C2].P[ECD.drillingCurve[C2].P.Length - 1] = SL;
                }
                j++;
              }
            }
          }
          else if (Payload[j].Contains("START_SB"))
          {
            short.TryParse(Payload[j].Substring(8), out i);
            if (i > 0)
            {
              C2++;
              if (C2 > ECD.drillingCurve.Length - 1)
              {
                Array.Resize(ref ECD.drillingCurve, C2 + 1);
                ECD.drillingCurve[C2].P = new[] { P3D.Null };
              }
              j++;
              while (Payload[j].Substring(0, 6) != "END_SB")
              {
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.drillingCurve[C2].P, ECD.drillingCurve[C2].P.Length + 1);
                  ECD.drillingCurve[C2].P[ECD.drillingCurve[C2].P.Length - 1] = SL;
                }
                j++;
              }
            }
          }
          else if (Payload[j].Contains("START_ED"))
          {
            // estimated direction curve
            short.TryParse(Payload[j].Substring(8), out i);
            if (i > 0)
            {
              ECD.estimatedDirection.P = new[] { P3D.Null };
              j++;
              while (Payload[j].Length < 6 || Payload[j].Substring(0, 6) != "END_ED")
              {
                if (GetPFromString(Payload[j], ref SL))
                {
                  Array.Resize(ref ECD.estimatedDirection.P, ECD.estimatedDirection.P.Length + 1);
                  ECD.estimatedDirection.P[ECD.estimatedDirection.P.Length - 1] = SL;
                }
                j++;
              }
            }
          }

          j++;
        }
      }
    }

  /// <summary>
  /// Runs through all existing drilling curves, creates a mesh for
  /// each curve and places a double cone 0.3 mm beyond the curve,
  /// tilted to the insertion direction.
  /// </summary>
  public static void InitializeDrillings(Work W)
  {
    // Output meshes go to the work folder; origPath points at the template double-cone mesh BV.stl
    // in the application's GE folder.
    var folder = Nesting.GetWFolname(W);
    var origPath = ApplicationInfo.GetDentalCAMPath() + @"\GE\";
    tdFe[] DFE;
    ColoredMeshf coloredMeshf;

    // After the ECD has been filled with the curve information, insert
    // the double cone and create meshes for the drilling curves
    for (int d = 1; d < ECD.drillingCurve.Length; d++)
    {
      // Calculating bounding box from the x and y coords of drilling curves
      // for the center of the plane
      float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
      float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

      // A curve with no points beyond the placeholder leaves the float.MaxValue and MinValue seeds
      // in place. drillingInsertionDirection must also hold index d with at least two points,
      // since both TiltMesh calls read P[1] and P[2].
      GetCurveBoundingBox(ECD.drillingCurve[d], ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);

      // Center of the drilling curve, 0.3 mm above its highest point
      var Point1 = new P3D() {X = (minX + maxX) / 2, Y = (minY + maxY) / 2, Z = maxZ + (float)0.3};
      var Point2 = new P3D();
      byte normalDown;

      // Drillings alternate by index. Odd d use the downward vector (0,0,-1) with normalDown 0,
      // and even d the upward vector (0,0,1) with normalDown 1.
      if (d % 2 == 0)
      {
        Point2.X = 0;
        Point2.Y = 0;
        Point2.Z = 1;
        normalDown = 1;
      }
      else
      {
        Point2.X = 0;
        Point2.Y = 0;
        Point2.Z = -1;
        normalDown = 0;
      }

      // Save the insertion direction mesh for the drilling
      MW_DataGen.SaveInsertionDirection(folder + @"BV.stl", ref Point2, ref Point1, normalDown);

      // For even drillings the double cone is placed below the lowest point
      if (d % 2 == 0)
      {
        // Point1 has already been used for the insertion-direction mesh. From here on, even
        // drillings put the cone 0.3 mm below the curve's lowest point and odd ones keep it 0.3 mm
        // above the highest. For Z from 2 to 5, that is 5.3 for d = 1 and 1.7 for d = 2.
        Point1.Z = minZ - (float)0.3;
      }
          
      
      // IO File read
      MW_DataGen.ReadSTL(origPath + "BV.stl", out DFE, out coloredMeshf);

      // The template is read fresh for every drilling, and facet 0 is skipped. For even d the
      // vertex Z coordinates are mirrored before each facet is moved to Point1.
      for (var i = 1; i < DFE.Length; i++)
      {
        if (d % 2 == 0)
        {
          DFE[i].Point1Z = DFE[i].Point1Z * -1;
          DFE[i].Point2Z = DFE[i].Point2Z * -1;
          DFE[i].Point3Z = DFE[i].Point3Z * -1;
        }
          
        World3D.Instance.MoveDfe(ref DFE[i], Point1.X, Point1.Y, Point1.Z);
      }
        

          // BVV0.stl is rewritten for each drilling; TiltMesh below reads it back to produce
          // BVV<d>.stl.
          MW_DataGen.SaveFieldInFile(ref DFE, folder + @"BVV0.stl");

      
    
          // Trying to find an appropriate position for the .stl 
          // file relative to the drilling curve: z between top and bottom point
          Point1.Z = (maxZ + minZ) / 2;
         

          // Mesh for the drilling curve
          var planeTriangles = new List<tdFe>();
          
          // Normal for the flat plane model
          Vectorf BotNormal;
          // Point1 now sits at the mid-height of the curve's bounding box. It is the hub of the
          // triangle fan and the pivot for TiltMesh. The fan normal is -Z for even d and +Z for
          // odd d, opposite to Point2.
          if (d % 2 == 0)
          {
            BotNormal = new Vectorf(0, 0, -1);
          }
          else
          {
            BotNormal = new Vectorf(0, 0, 1);
          }


          // For every segment of the curve, create a triangle to the center point
          // and add it to the new mesh, setting the normals explicitly.
          for (int c = 1; c < ECD.drillingCurve[d].P.Length - 1; c++)
      {
            // Add triangle with normal 
            planeTriangles.Add(new tdFe
            {
              Point1X = ECD.drillingCurve[d].P[c].X, Point1Y = ECD.drillingCurve[d].P[c].Y,
              Point1Z = ECD.drillingCurve[d].P[c].Z,
              Point2X = ECD.drillingCurve[d].P[c+1].X, Point2Y = ECD.drillingCurve[d].P[c+1].Y,
              Point2Z = ECD.drillingCurve[d].P[c+1].Z,
              Point3X = Point1.X, Point3Y = Point1.Y, Point3Z = Point1.Z,
              NormalX = BotNormal.X, NormalY = BotNormal.Y, NormalZ = BotNormal.Z
            });
      }
          // planeTriangles[1] is the second triangle, so the curve needs at least three real
          // points (P.Length of 4 or more) or this index throws. With n points, the fan holds n -
          // 1 triangles joining consecutive points to Point1.
          var targetNormal = new Vectorf(planeTriangles[1].NormalX, planeTriangles[1].NormalY, planeTriangles[1].NormalZ);

          // Call function to tilt the double cone model due to the position of the drilling point.
          TiltMesh(targetNormal, folder + @"BV.stl", folder + "BV" + d + ".stl",
            new System.Numerics.Vector3(ECD.drillingInsertionDirection[d].P[1].X,
              ECD.drillingInsertionDirection[d].P[1].Y, ECD.drillingInsertionDirection[d].P[1].Z),
            new System.Numerics.Vector3(ECD.drillingInsertionDirection[d].P[2].X,
              ECD.drillingInsertionDirection[d].P[2].Y, ECD.drillingInsertionDirection[d].P[2].Z),
            Point1,
            Point2
            );
          
          // Both cone meshes get the same rotation about Point1, taken from insertion-direction
          // points 1 to 2, so BV<d>.stl and BVV<d>.stl stay aligned. The source for the first call
          // is the work-folder BV.stl path passed to SaveInsertionDirection above.
          TiltMesh(targetNormal, folder + @"BVV0.stl", folder + "BVV" + d + ".stl",
            new System.Numerics.Vector3(ECD.drillingInsertionDirection[d].P[1].X,
              ECD.drillingInsertionDirection[d].P[1].Y, ECD.drillingInsertionDirection[d].P[1].Z),
            new System.Numerics.Vector3(ECD.drillingInsertionDirection[d].P[2].X,
              ECD.drillingInsertionDirection[d].P[2].Y, ECD.drillingInsertionDirection[d].P[2].Z),
            Point1,
            Point2
          );
          // The fan is written as BD<d>.stl, using the same d as the cone files.
          MW_DataGen.WriteSTL(folder + @"BD" + d + ".stl", tdFeUtils.ToMesh(planeTriangles));
        }
        // Stores the drilling count without the placeholder, so a drillingCurve of length 3 gives
        // 2.
        W.SetParameter(ParameterAddresses.WorkConstants.C_NumDrillings, (ECD.drillingCurve.Length - 1), true);
  }

    /// <summary>
    /// Rotates every facet of the STL at FNS about centerPoint so that +Z maps onto the direction
    /// from pointA to pointB, then writes the result to FND. pointA and pointB must differ, because
    /// Normalize of a zero vector gives NaN components.
    /// </summary>
    private static void TiltMesh(Vectorf planeNormal, string FNS, string FND, System.Numerics.Vector3 pointA, System.Numerics.Vector3 pointB, P3D centerPoint, P3D V)
    { 
      // Direction of the line
      System.Numerics.Vector3 direction = pointB - pointA;
      direction = System.Numerics.Vector3.Normalize(direction);

      // Reference vector
      System.Numerics.Vector3 reference = System.Numerics.Vector3.UnitZ;

      // Calculate the rotation axis
      System.Numerics.Vector3 rotationAxis = System.Numerics.Vector3.Cross(reference, direction);
      // The rotation axis is UnitZ × direction and the angle is acos of their dot product. For
      // direction (1,0,0), the axis is (0,1,0) and the angle is π/2.
      float angle = (float)Math.Acos(System.Numerics.Vector3.Dot(reference, direction));
      // A near-zero cross product means the direction is parallel to ±Z. Then angle 0 gives the
      // identity, and angle π gives a half-turn about X that flips the mesh.
      if (rotationAxis.LengthSquared() > 0.0001f)
      {
        rotationAxis = System.Numerics.Vector3.Normalize(rotationAxis);
        // Negating the axis is the same as rotating by -angle about the original axis.
        rotationAxis = -rotationAxis;
      }
      else
      {
        //no rotation alignment needed 
        rotationAxis = new System.Numerics.Vector3(1, 0, 0);
      }

      // Read double cone mesh array
      MW_DataGen.ReadSTL(FNS, out var DFE_Org, out var coloredMeshfornothing);
      // DFE and DFE_Org refer to the same array, so the edits below change the loaded facets in
      // place.
      var DFE = DFE_Org;

      // Create quaternion representing the rotation
      System.Numerics.Quaternion quaternion = System.Numerics.Quaternion.CreateFromAxisAngle(rotationAxis, angle);
      System.Numerics.Matrix4x4 transform = System.Numerics.Matrix4x4.CreateFromQuaternion(quaternion);

      var rotated = new List<tdFe>();
      // Moving to the origin, rotating and moving back pivots each facet about centerPoint rather
      // than the world origin. Facet 0 is skipped and not written.
      for (var i = 1; i < DFE.Length; i++)
      {
        // Move to origin
        World3D.Instance.MoveDfe(ref DFE[i], -centerPoint.X, -centerPoint.Y, -centerPoint.Z);
        
        // Apply the rotation
        World3D.Instance.TransDfe3D(ref DFE[i], transform);
        
        // Move back to center point
        World3D.Instance.MoveDfe(ref DFE[i], centerPoint.X, centerPoint.Y, centerPoint.Z);

        // Now add to the new array
        rotated.Add(DFE[i]);
      }

      // Save double cone at the place for the drilling curve
     MW_DataGen.WriteSTL(FND, tdFeUtils.ToMesh(rotated));
    }

    /// <summary>
    /// Reads points 1 to Length-1. The first real point overwrites the incoming seeds, so the
    /// caller's values survive only when the curve has no real points. For example, Z values 2, 5
    /// and 3 give minZ 2 and maxZ 5.
    /// </summary>
    private static void GetCurveBoundingBox(ExternCurve curve, ref float minX, ref float minY, ref float minZ, ref float maxX, ref float maxY, ref float maxZ)
    {
      for (int c1 = 1; c1 < curve.P.Length; c1++)
      {
        if (c1 == 1)
        {
          minX = curve.P[c1].X;
          maxX = curve.P[c1].X;
          minY = curve.P[c1].Y;
          maxY = curve.P[c1].Y;
          minZ = curve.P[c1].Z;
          maxZ = curve.P[c1].Z;
        }

        minX = Math.Min(curve.P[c1].X, minX);
        maxX = Math.Max(curve.P[c1].X, maxX);

        minY = Math.Min(curve.P[c1].Y, minY);
        maxY = Math.Max(curve.P[c1].Y, maxY);

        minZ = Math.Min(curve.P[c1].Z, minZ);
        maxZ = Math.Max(curve.P[c1].Z, maxZ);
      }
     }

    /// <summary>
    /// Changes every curve from index 1 in place. Each point is transformed with TM, shifted by
    /// minus the centre of W.stl's bounding box, then multiplied by the blank shape's default scale
    /// factors. For example, a mesh X range of 10 to 30 gives TransX -20, and a transformed X of 25
    /// becomes 5 × scaleFactorX.
    /// </summary>
    public static void CenterCurve(Work W, ref ExternCurve[] curve, float[,] TM)
    {
      tdFe[] TFE;
      var FTS = Nesting.GetFolderName() + W.GetParameter(ParameterAddresses.WorkConstants.Nest_WorkFolderName) + "\\W.stl";

      MW_DataGen.ReadSTL(FTS, out TFE, out _);
      var scaleFactorX = 0F;
      var scaleFactorY = 0F;
      var scaleFactorZ = 0F;
      var Ury = Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
      // A positive ReferencePoint is lowered by one to get the shape index for GetShape, so 3
      // becomes 2; 0 stays 0.
      if (Ury > 0)
        Ury--;
      Nesting.GetDefaultScalFactors(ref scaleFactorX, ref scaleFactorY, ref scaleFactorZ,
        Nesting.GetBlank().GetShape(Ury));
      float tildeX1 = float.MaxValue, tildeY1 = float.MaxValue, tildeZ1 = float.MaxValue;
      float hatX2 = float.MinValue, hatY2 = float.MinValue, hatZ2 = float.MinValue;
      for (var i = 1; i < TFE.Length; i++)
      {
        // The box is seeded from the first facet's second vertex and then widened by each facet's
        // first vertex only, including facet 1's.
        if (i == 1)
        {
          tildeX1 = TFE[i].Point2X;
          hatX2 = TFE[i].Point2X;
          tildeY1 = TFE[i].Point2Y;
          hatY2 = TFE[i].Point2Y;
          tildeZ1 = TFE[i].Point2Z;
          hatZ2 = TFE[i].Point2Z;
        }

        tildeX1 = Math.Min(TFE[i].Point1X, tildeX1);
        hatX2 = Math.Max(TFE[i].Point1X, hatX2);

        tildeY1 = Math.Min(TFE[i].Point1Y, tildeY1);
        hatY2 = Math.Max(TFE[i].Point1Y, hatY2);

        tildeZ1 = Math.Min(TFE[i].Point1Z, tildeZ1);
        hatZ2 = Math.Max(TFE[i].Point1Z, hatZ2);
      }

      for (var i = 1; i < curve.Length; i++)
      {
        // These offsets don't depend on i, so every curve is shifted by the same amount.
        var TransX = (hatX2 + tildeX1) / -2;
        var TransY = (hatY2 + tildeY1) / -2;
        var TransZ = (hatZ2 + tildeZ1) / -2;
        for (var j = 1; j < curve[i].P.Length; j++)
        {
          World3D.Instance.TransformPoint(ref curve[i].P[j].X, ref curve[i].P[j].Y, ref curve[i].P[j].Z, ref TM);
          curve[i].P[j].X = (curve[i].P[j].X + TransX) * scaleFactorX;
          curve[i].P[j].Y = (curve[i].P[j].Y + TransY) * scaleFactorY;
          curve[i].P[j].Z = (curve[i].P[j].Z + TransZ) * scaleFactorZ;
        }
        }
    }

    /// <summary>
    /// Splits a line of three single-space-separated numbers into P and returns true only when X, Y
    /// and Z were all set. Trace for "1.5 2 3": Pos1 is 4 and X is read from "1.5 "; Pos2 is 6 and
    /// Y is read from " 2"; Z is read from " 3". When it returns false, X or Y may already be
    /// overwritten. Text that isn't numeric throws from Convert.ToSingle instead.
    /// </summary>
    private static bool GetPFromString(string S, ref P3D P)
    {
      var Success = false;

      // ", " is turned into the decimal separator, so a comma followed by a space counts as part
      // of a number, not as a field break.
      S = S.Replace(", ", GlobalV.DezTren);
      S = S.Replace(".", GlobalV.DezTren);
      S = S.Trim();
      // Positions are 1-based (IndexOf + 1), so 0 means no space was found.
      var Pos1 = (short) (S.IndexOf(" ") + 1);
      if (Pos1 == 0) return Success;
      P.X = GetDecimalNumFromTextfile(S.Substring(0, Pos1));
      var Pos2 = (short) (S.IndexOf(" ", Pos1) + 1);
      if (Pos2 <= Pos1) return Success;
      P.Y = GetDecimalNumFromTextfile(S.Substring(Pos1 - 1, Pos2 - Pos1));
      if (Pos2 >= S.Length) return Success;
      P.Z = GetDecimalNumFromTextfile(S.Substring(Pos2 - 1));
      Success = true;
      return Success;
    }

    /// <summary>
    /// Parses one number after turning both ',' and '.' into GlobalV.DezTren; Convert.ToSingle
    /// reads it with the current culture. An uppercase "E" splits mantissa from exponent, so
    /// "1.5E-2" gives 1.5 × 10^-2 = 0.015. Empty or non-numeric text throws FormatException.
    /// </summary>
    public static float GetDecimalNumFromTextfile(string Expression)
    {
      var S = Expression;
      S = S.Replace(",", GlobalV.DezTren);
      S = S.Replace(".", GlobalV.DezTren);
      S = S.Trim();
      var PosExp = (short) (S.IndexOf("E") + 1);
      float GetDecimalNumFromTextfileV;

      if (PosExp == 0)
      {
        GetDecimalNumFromTextfileV = Convert.ToSingle(S);
      }
      else
      {
        GetDecimalNumFromTextfileV = Convert.ToSingle(S.Substring(0, PosExp - 1)); 
        var VorzMantisse = Convert.ToDouble(S.Substring(PosExp));
        // The exponent is parsed as a double and applied through Math.Pow; a mantissa of 2 with
        // exponent 3 gives 2000.
        GetDecimalNumFromTextfileV *= (float) Math.Pow(10.0, VorzMantisse);
      }

      return GetDecimalNumFromTextfileV;
    }

    public static byte ECD_Read()
    {
      return ECD.IsRead;
    }

    /// <summary>
    /// Number of cavity curves without the placeholder. It needs ECD_Reset to have run, because Cav
    /// is null until then.
    /// </summary>
    public static short ECD_NumCav()
    {
      return (short) (ECD.Cav.Length - 1);
    }

    /// <summary>
    /// Restores the layout every parser relies on: each array holds only the empty placeholder at
    /// index 0, estimatedDirection has no points, and IsRead is 0. Arrays handed out earlier by
    /// getters are detached, not cleared.
    /// </summary>
    public static void ECD_Reset()
    {
      ECD = new ExternGeoData();
      ECD.Cav = new[] {new ExternCurve()};
      ECD.drillingCurve = new[] { new ExternCurve() };
      ECD.drillingInsertionDirection = new[] { new ExternCurve() }; 
      ECD.estimatedDirection = new ExternCurve();
      ECD.IsRead = 0;
    }

    /// <summary>
    /// Copies points 1 onward of cavity curve PNr into a new array of the same length, leaving P[0]
    /// at its default. PNr uses the same 1-based numbering, so valid values run from 1 to
    /// ECD_NumCav().
    /// </summary>
    public static void ECD_SendPrepCurve(int PNr, ref P3D[] P)
    {
      P = new P3D[ECD.Cav[PNr].P.Length];
      for (var i = 1; i < P.Length; i++) P[i] = ECD.Cav[PNr].P[i];
    }
  }
}
