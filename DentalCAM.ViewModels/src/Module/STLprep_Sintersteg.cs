/*
 * Lets a user lay out sinter bars around a workpiece outline and saves them as STL meshes.
 * EditSinterbar rasterises the workspace outline into the grid GD with cell size GS and traces the
 * inner contour P. It then restores or estimates the bar endpoints PE[1] and PE[2], and
 * SetSSStrength widens the contour by the bar width to get the outer contour PA. PrintSS walks
 * both contours between the endpoints, and GenSB turns those walks into the triangle lists SB_H1,
 * SB_H2 and SB_H3, which SaveSinBarInFile writes after transforming them with TMR. Dragging and
 * the setters change endpoints, type, width or heights and rebuild or re-save the draft.
 * LeaveSinterbarEdit commits or deletes the result and resets the shared static state, and
 * EditSinterbar must run before any of the other methods, which read the grid, contours and
 * matrices it fills.
 */
using DentalCAM.Utils;
using MeldeRix;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels.Module
{
  public static class STLprep_Sintersteg
  {
    #region fields

    // Sinterstreben
    private const double GS = 0.1; // Gridsize (adaptiert)
    /// <summary>
    /// Margin in model units added to every side of the outline's bounding box before gridding;
    /// with GS 0.1 this gives 100 cells per side.
    /// </summary>
    private const short GridAddition = 10; //all 4 sides
    /// <summary>
    /// After EditSinterbar, Side[0].HasValue holds the dilated outline, and Side[0].Marker is a
    /// working copy that SetSSStrength widens and StampStraights adds to. Side[1].Marker flags only
    /// the cells StampStraights switched on, so that they can be cleared on its next call.
    /// </summary>
    private static Utils.OffsetArray<Mill.GridValue> GD;
    /// <summary>
    /// Bar end points in grid cells, used from index 1. Entries 1 and 2 lie on P and are the ones
    /// the user drags, while 3 and 4 are their nearest points on PA, set by PrintSS; index 0 is
    /// unused.
    /// </summary>
    private static PathSets[] PE = new PathSets[5];
    /// <summary>
    /// Contour traced around the dilated outline. Like every PathSets array here it is 1-based, so
    /// index 0 keeps its default value.
    /// </summary>
    private static PathSets[] P;
    /// <summary>
    /// Contour traced after a band of width SB has been stamped along every point of P; it forms
    /// the outer edge of the main bar.
    /// </summary>
    private static PathSets[] PA;
    /// <summary>
    /// Shortened connecting path that GenSB fans into triangles for the third bar.
    /// </summary>
    private static List<PathSets> Pin;
    /// <summary>
    /// Bar width in model units. H1, H2 and H3 below are the heights of the main, connecting and
    /// third bar, and each mesh is built at plus and minus half its height.
    /// </summary>
    private static float SB = 0;
    private static float H1 = 0;
    private static float H2 = 0;
    private static float H3 = 0;
    /// <summary>
    /// A value above 1 adds the connecting bar in SB_H2; the third bar additionally needs Type not
    /// equal to 3 and H3 above 0.
    /// </summary>
    private static byte Type = 0;
    public static Work W;
    /// <summary>
    /// Index of the endpoint being dragged: 1 or 2, or 0 when no endpoint is selected.
    /// </summary>
    private static byte Psel = 0;
    private static byte mEdit;
    /// <summary>
    /// Stamp offsets for a disc of width SB, filled by SetSSStrength.
    /// </summary>
    private static ToolCalc.ToolAreaSet[] TA;
    /// <summary>
    /// Triangle lists for the three bars, used from index 1. A length of 1 means empty, which is
    /// how SaveSinBarInFile counts the bar types present.
    /// </summary>
    private static tdFe[] SB_H1;
    private static tdFe[] SB_H2;
    private static tdFe[] SB_H3;
    /// <summary>
    /// Applied to triangles read from STL files to bring them into the editing frame, while TMR is
    /// applied to every triangle before saving. SB_mSP.stl therefore round-trips through TMR on
    /// save and TM on load.
    /// </summary>
    private static float[,] TM;
    private static float[,] TMR; // fuer Stl-Files im KS
    /// <summary>
    /// Set only when EditSinterbar derives default endpoints from the line intersections, and
    /// honoured by PrintSS only for Type above 1.
    /// </summary>
    private static bool swapPointsIfNecessary = false; // set to true, if it is necessary to swap the indexes of the connection points of sinterbars type 2 and 3 (for correct connecting sinterbar type 1 intersection point calculation)
    #endregion
    /// <summary>
    /// Compared in MouseClickSBE against a model-unit distance that has been rounded to an integer.
    /// </summary>
    private static float maxClickDistance = 20f;

    /// <summary>
    /// Closed outline of the main bar in model units, rebuilt on every GenSB call.
    /// </summary>
    private static Polyline2df sinterBarCurve;

    public static Polyline2df GetSinterBarCurve()
    {
      return sinterBarCurve;
    }

    /// <summary>
    /// Ok equal to 1 commits the edited bars, and any other value discards them. Ok is stored in
    /// Nest_SB_On, which EditSinterbar reads to decide whether to restore a saved layout.
    /// </summary>
    public static async Task LeaveSinterbarEdit(short Ok)
    {
      // Removes the two endpoint markers (ids 1 and 2, added by EditSinterbar) and the draft
      // layout.
      World3D.Instance.Remove3D((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, World3D.Instance.Typ3D.GraficElement, 1, 0);
      World3D.Instance.Remove3D((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, World3D.Instance.Typ3D.GraficElement, 2, 0);
      World3D.Instance.Remove3D((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, World3D.Instance.Typ3D.SinterbarLayout, 0, 0);
      mEdit = 0;
      W.SetParameter(WorkConstants.Nest_SB_On, Ok, true);
      if (Ok == 1)
      {
        var B = Nesting.GetBlank();

        // FE[0] stays unused. FE[1] stores both endpoints as one triangle with its third point
        // left at zero, so PE[1] at cell (123,-45) is saved as (12.3,-4.5) before TMR is applied;
        // EditSinterbar reads Point1 and Point2 back and undoes TMR with TM.
        var FE = new tdFe[2];
        FE[1].Point1X = (float)(PE[1].X * GS);
        FE[1].Point1Y = (float)(PE[1].Y * GS);
        FE[1].Point2X = (float)(PE[2].X * GS);
        FE[1].Point2Y = (float)(PE[2].Y * GS);
        FE[1].NormalZ = 1;
        FE[1].Color = 1;
        World3D.Instance.TransDfe3D(ref FE[1], ref TMR);
        MW_DataGen.SaveFieldInFile(ref FE, Nesting.GetWFolname(W)?.ToString() + "SB_mSP.stl");
        // Must run before the meshes are reset at the end of this method, and the flag also writes
        // the connecting-triangle file.
        SaveSinBarInFile(Nesting.GetWFolname(W) + "SB.stl", true);
        W.SetParameter(WorkConstants.Nest_SB_Typ, Type, true);
        W.SetParameter(WorkConstants.Nest_SB_H1, H1, true);
        W.SetParameter(WorkConstants.Nest_SB_H2, H2, true);
        W.SetParameter(WorkConstants.Nest_SB_H3, H3, true);
        W.SetParameter(WorkConstants.Nest_SB_S, SB, true);


        // The old bar is removed before the new file is added so each simulator holds one bar
        // element per work index.
        World3D.Instance.Remove3D((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, World3D.Instance.Typ3D.SInBar, Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);
        StegUtils.Remove3DS((Mediator.Instance.Send("MainGetSettingBarsSimulator")) as Simulator, World3D.Instance.Typ3D.SInBar, Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);
        World3D.Instance.Add3Delement((Mediator.Instance.Send("MainGetMainSimulator")) as MeldeRix.CNCSim.Simulator, Nesting.GetWFolname(W) + "SB.stl", World3D.Instance.Typ3D.SInBar, B.GetShape(0), Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);
        StegUtils.Add3DelementS(Nesting.GetWFolname(W) + "SB.stl", World3D.Instance.Typ3D.SInBar, Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);

        // The workspace is recalculated only after SB.stl exists, then redisplayed.
        Wimport.RecalcWorkspace(ref W, false);
        World3D.Instance.Remove3D((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, World3D.Instance.Typ3D.WorkSpace, Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);
        float axisPos;
        // If MinCClampPointX parses as a number, the collision-check blank is shown; otherwise
        // WS.stl is shown.
        if (float.TryParse(W.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out axisPos))
        {
          World3D.Instance.Add3Delement((Mediator.Instance.Send("MainGetMainSimulator")) as MeldeRix.CNCSim.Simulator, Nesting.GetWFolname(W) + "blank_collcheck_closed.stl", World3D.Instance.Typ3D.WorkSpace, B.GetShape(0), Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);
        }
        else
        {
          World3D.Instance.Add3Delement((Mediator.Instance.Send("MainGetMainSimulator")) as MeldeRix.CNCSim.Simulator, Nesting.GetWFolname(W) + "WS.stl", World3D.Instance.Typ3D.WorkSpace, B.GetShape(0), Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);
        }

        World3D.Instance.Remove3D((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, World3D.Instance.Typ3D.WorkSpaceSBhole, Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);
        if (System.IO.File.Exists(Nesting.GetWFolname(W) + "WSsbHole.stl"))
        {
          World3D.Instance.Add3Delement((Mediator.Instance.Send("MainGetMainSimulator")) as MeldeRix.CNCSim.Simulator, Nesting.GetWFolname(W) + "WSsbHole.stl", World3D.Instance.Typ3D.WorkSpaceSBhole, B.GetShape(0), Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);
        }

        // Pushes the committed values into the global settings, which EditSinterbar uses as
        // defaults for a work without saved bars.
        GlobalV.S[(int)HK.Set.SB_Typ].SetValue(Type, 0); //call setting refreshs
        GlobalV.S[(int)HK.Set.SB_H1].SetValue(H1, 0); //call setting refreshs
        GlobalV.S[(int)HK.Set.SB_H2].SetValue(H2, 0); //call setting refreshs
        GlobalV.S[(int)HK.Set.SB_H3].SetValue(H3, 0); //call setting refreshs
        GlobalV.S[(int)HK.Set.SB_S].SetValue(SB, 0);  //call setting refreshs


        //For collision check ich neu erstelle
        float[,] Matrix = null;
        // Any existing WST.stl is deleted first because File.Copy without overwrite throws when
        // the target exists, so the copy always comes from the current WS.stl.
        var WP = Nesting.GetWFolname(W).ToString();
        var F1 = WP + "WST.stl";
        var F2 = WP + "WS.stl";
        if (System.IO.File.Exists(F1)) { System.IO.File.Delete(F1); }
        System.IO.File.Copy(F2, F1);
        // SendTransMatrix fills Matrix, which TransSTL then applies to the copy.
        W.SendTransMatrix(ref Matrix, 0, 0, true);
        float XX = 0;
        float YY = 0;
        MW_DataGen.TransSTL(F1, ref Matrix, ref XX, ref YY); //Not given it delets the wafer
      }
      else
      {
        // Discard path: deletes every bar-related file so that no stale bar is reloaded later.
        Transfer.KillFile(Nesting.GetWFolname(W) + "SB.stl");
        Transfer.KillFile(Nesting.GetWFolname(W) + "WVsb.stl");
        Transfer.KillFile(Nesting.GetWFolname(W) + "WVsbHole.stl");
        Transfer.KillFile(Nesting.GetWFolname(W) + "WSsbHole.stl");
        Transfer.KillFile(Nesting.GetWFolname(W) + "SB_mSP.stl");

        World3D.Instance.Remove3D((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, World3D.Instance.Typ3D.SInBar, Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);
        StegUtils.Remove3DS((Mediator.Instance.Send("MainGetSettingBarsSimulator")) as Simulator, World3D.Instance.Typ3D.SInBar, Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);

        World3D.Instance.Remove3D((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, World3D.Instance.Typ3D.WorkSpace, Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);
        World3D.Instance.Remove3D((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, World3D.Instance.Typ3D.WorkSpaceSBhole, Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 0);
        Wimport.RecalcWorkspace(ref W, false);
      }

      // The draft layout file is deleted on both paths.
      Transfer.KillFile(Nesting.GetWFolname(W) + "SBLayout.stl");


      // Resets the grid, contours and meshes to length-1 placeholders, so later calls see empty
      // bars and SaveSinBarInFile would count zero types.
      GD = new Utils.OffsetArray<Mill.GridValue>(0, 0, 0, 0);
      SB_H1 = new tdFe[1];
      SB_H2 = new tdFe[1];
      SB_H3 = new tdFe[1];
      P = new PathSets[1];
      PA = new PathSets[1];
      Pin = new List<PathSets> { { default(PathSets) } };
      mEdit = 0;
      Mousecontrol.Instance.MouseAction = 0;
      World3D.Instance.ShowOnlyWork((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, Convert.ToInt16(W.GetParameter(WorkConstants.Nest_Windex)), 1, 0, 0);
      if (W.savedBars != null && W.savedBars.Count > 0)
      {
        W.savedBars = null;
      }
      Mediator.Instance.Send("STLEditIsEditSinterBarsExpandedReset");
      // Pinning is awaited last, after every file and display update above.
      if (Convert.ToBoolean((GlobalV.S[(int)HK.Set.AutomaticPinningEnabled].GetVal())))
      {
        var args = new Tuple<short, bool>(GlobalV.Mp.GetWorkIndex(W), false);
        await Mediator.Instance.SendTask("PropertiesCallAutomaticPinning", args);
      }
    }

    // Definiert den Anfang und das Ende der SB
    public static void EditSinterbar(Work cW)
    {
      // Enters edit mode for cW. It loads the matrices, restores or chooses endpoints, rasterises
      // the outline, traces P and builds the first draft.
      tdFe[] TDF = null;
      ColoredMeshf STLmesh;
      float Xmax = 0;
      float Ymax = 0;
      float Xmin = 0;
      float Ymin = 0;
      ToolCalc.ToolAreaSet[] TASet = null;

      swapPointsIfNecessary = false;
      mEdit = 1;
      W = cW;
      // Index 0 yields the matrix into the editing frame and index 1 the matrix back, used by
      // SaveSinBarInFile.
      W.SendTransMatrix(ref TM, 0, 0, false);
      W.SendTransMatrix(ref TMR, 1, 0, false);
      World3D.Instance.ShowOnlyWork((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, Convert.ToInt16(cW.GetParameter(WorkConstants.Nest_Windex)), 0, 1, 0);
      World3D.Instance.SetStandardPerspective((Mediator.Instance.Send("MainGetMainVisualizer")) as SimulatorVisualizer, 0, Nesting.GetMaterialID(-1), 0);
      World3D.Instance.SetMouseControl((Mediator.Instance.Send("MainGetMainVisualizer")) as SimulatorVisualizer, false);
      World3D.Instance.Set3DobVisibleTyp((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, World3D.Instance.Typ3D.SInBar, 0);

      // A layout committed earlier is restored from SB_mSP.stl and the stored work parameters.
      if (Convert.ToDouble(W.GetParameter(WorkConstants.Nest_SB_On)) == 1)
      {
        MW_DataGen.ReadSTL(Nesting.GetWFolname(W)?.ToString() + "SB_mSP.stl", out TDF, out STLmesh);
        for (int T = 1; T < TDF.GetLength(0); T++)
        {
          World3D.Instance.TransDfe3D(ref TDF[T], ref TM);
        }
        // Model coordinates are rounded to grid cells, so 12.34 becomes cell 123.
        PE[1].X = (int)Math.Round(TDF[1].Point1X / GS);
        PE[1].Y = (int)Math.Round(TDF[1].Point1Y / GS);
        PE[2].X = (int)Math.Round(TDF[1].Point2X / GS);
        PE[2].Y = (int)Math.Round(TDF[1].Point2Y / GS);
        Type = Convert.ToByte(W.GetParameter(WorkConstants.Nest_SB_Typ));
        H1 = Convert.ToSingle(W.GetParameter(WorkConstants.Nest_SB_H1));
        H2 = Convert.ToSingle(W.GetParameter(WorkConstants.Nest_SB_H2));
        H3 = Convert.ToSingle(W.GetParameter(WorkConstants.Nest_SB_H3));
        SB = Convert.ToSingle(W.GetParameter(WorkConstants.Nest_SB_S));
      }
      else
      {
        // Without saved bars, the global settings supply type, heights and width.
        Type = Convert.ToByte(GlobalV.S[(int)HK.Set.SB_Typ].GetVal());
        H1 = Convert.ToSingle(GlobalV.S[(int)HK.Set.SB_H1].GetVal());
        H2 = Convert.ToSingle(GlobalV.S[(int)HK.Set.SB_H2].GetVal());
        H3 = Convert.ToSingle(GlobalV.S[(int)HK.Set.SB_H3].GetVal());
        SB = Convert.ToSingle(GlobalV.S[(int)HK.Set.SB_S].GetVal());
      }

      // Sent to the properties panel in the order Type, SB, H1, H2, H3.
      var args = new object[] {Type, SB, H1, H2, H3};
      Minidiator.Send("Properties.SetIsEditingFunctionActive", true);
      Minidiator.Send("STLEditSinStegCallDefineSettings", args);

      // Finds the bounding box from Point1 of each transformed triangle. Ymin and Ymax track
      // Point1X, so they set the first grid dimension despite their names, and T equal to 1 seeds
      // all four values.
      MW_DataGen.ReadSTL(Nesting.GetWFolname(W) + "WSsb.stl", out TDF, out STLmesh);
      for (int T = 1; T < TDF.GetLength(0); T++)
      {
        World3D.Instance.TransDfe3D(ref TDF[T], ref TM);
        if (T == 1 || Ymin > TDF[T].Point1X)
        {
          Ymin = TDF[T].Point1X;
        }
        if (T == 1 || Xmin > TDF[T].Point1Y)
        {
          Xmin = TDF[T].Point1Y;
        }
        if (T == 1 || Ymax < TDF[T].Point1X)
        {
          Ymax = TDF[T].Point1X;
        }
        if (T == 1 || Xmax < TDF[T].Point1Y)
        {
          Xmax = TDF[T].Point1Y;
        }
      }

      // Example: a Point1X range of 2 to 18 becomes -8 to 28, giving first-index bounds of -80 to
      // 280.
      Ymin = Ymin - GridAddition;
      Xmin = Xmin - GridAddition;
      Ymax = Ymax + GridAddition;
      Xmax = Xmax + GridAddition;
      GD = new Utils.OffsetArray<Mill.GridValue>((int)Math.Round(Ymin / GS), (int)Math.Round(Ymax / GS), (int)Math.Round(Xmin / GS), (int)Math.Round(Xmax / GS));

      for (int T = 1; T < TDF.GetLength(0); T++)
      {
        Mill.SetDfeInGrid(ref TDF[T], ref GD, (float)GS, 1);
      }

      //Eine GD2 und 2x ToolArea anlegen
      ToolCalc.GetToolArea2D((float)GS, (float)GS, 1, ref TASet); //Set A2 Marker from Toolarea
      var GD2 = new Utils.OffsetArray<byte>(GD.GetLowerBound(0), GD.GetUpperBound(0), GD.GetLowerBound(1), GD.GetUpperBound(1));
      for (int X = GD.GetLowerBound(0); X <= GD.GetUpperBound(0); X++)
      {
        for (int Y = GD.GetLowerBound(1); Y <= GD.GetUpperBound(1); Y++)
        {
          if ((GD[X, Y].Side[0].HasValue) == 1)
          {
            for (short T = 1; T < TASet.GetLength(0); T++)
            {
              GD2[X + TASet[T].dX, Y + TASet[T].dY] = 1;
            }
          }
        }
      }

      for (int X = GD.GetLowerBound(0); X <= GD.GetUpperBound(0); X++)
      {
        for (int Y = GD.GetLowerBound(1); Y <= GD.GetUpperBound(1); Y++)
        {
          GD[X, Y].Side[0].Marker = GD2[X, Y];
          GD[X, Y].Side[0].HasValue = GD2[X, Y];
        }
      }

      // Traces P around the Side[0] markers.
      FBC.CPA(ref GD, 0, ref P, 0, 0); // Calc path around Werkstückoutline

      if (Convert.ToDouble(W.GetParameter(WorkConstants.Nest_SB_On)) == 0)
      {
        // Defaults are the first and middle contour points, which the intersection search below
        // may replace.
        PE[2] = P[1];
        PE[1] = P[(int)Math.Round((double)P.GetUpperBound(0) / 2)];

        // Neue Variante
        var pointList = new List<Point2d<float>>();
        List<PathSets> pps = new List<PathSets>();
        float alpha = 0;
        byte isClose = 0;
        float X = 0; float Y =0; 


        float[,] TMn = new float[4, 4];
        // Collects the points of path 2 that have isClose 2, transformed by TMn, keeping both
        // model and grid coordinates.
        W.SendTransMatrix(ref TMn, 0, 1);
        for (int T = 0; T < W.NumPathElements(2); T++)
        {
          W.SendPathPoint(2, T + 1, ref X, ref Y, ref alpha, ref isClose);
          if (isClose == 2)
          {
            World3D.Instance.TransformPoint(ref X, ref Y, ref alpha, ref TMn, TMn[0, 3], TMn[1, 3], TMn[2, 3]);
            pps.Add(new PathSets { Xm = X, Ym = Y, X = (int)Math.Round(X / GS), Y = (int)Math.Round(Y / GS) });
          }
        }

        // Samples the line through the endpoints from the one with the smaller X, stepping 0.05
        // rightwards. Sampling stops at rho 49 or once a sample lies more than 49 from the origin
        // (49 squared is 2401).
        float slope = (PE[2].Y - PE[1].Y) * 1f / (PE[2].X - PE[1].X);
        var lineParameters = new List<Point2d<float>>();
        if (PE[1].X < PE[2].X)
        {
          for (double rho = PE[1].X * GS; rho <= 49; rho = rho + 0.05)
          {
            double theta = slope * (rho - PE[1].X * GS) + PE[1].Y * GS;

            lineParameters.Add(new Point2d<float>((float)rho, (float)theta));
            if (rho * rho + theta * theta > 2401)
            {
              break;
            }
          }
        }
        else
        {
          for (double rho = PE[2].X * GS; rho <= 49; rho = rho + 0.05)
          {
            double theta = slope * (rho - PE[2].X * GS) + PE[2].Y * GS;
            lineParameters.Add(new Point2d<float>((float)rho, (float)theta));
            if (rho * rho + theta * theta > 2401)
            {
              break;
            }
          }
        }
        // Each polygon edge, including the closing edge from the last point back to the first via
        // the modulo, is intersected with every sample segment.
        for (int i = 0; i < pps.Count; i++)
        {
          var point1 = new Point2d<float>(pps[i].Xm, pps[i].Ym);
          var point2 = new Point2d<float>(pps[(i + 1) % pps.Count].Xm, pps[(i + 1) % pps.Count].Ym);
          for (int j = 0; j < lineParameters.Count - 1; j++)
          {
            var point3 = lineParameters[j];
            var point4 = lineParameters[j + 1];
            Nesting.FindIntersection(point1, point2, point3, point4, out var parallel, out var intersect, out Point2d<float> Intersection);
            if (intersect)
            {
              pointList.Add(Intersection);
            }
          }
        }
        // Intersections are sorted by X, and the second and second-to-last are used, which skips
        // the outermost one at each end; that needs at least four intersections.
        pointList = pointList.OrderBy(p => p.X).ToList();
        if (pointList.Count >= 4)
        {
          var IndexA = GetNextPathPoint( ref P, (int)Math.Round(pointList[1].X / GS), (int)Math.Round(pointList[1].Y / GS));
          var IndexE = GetNextPathPoint( ref P, (int)Math.Round(pointList[pointList.Count - 2].X / GS), (int)Math.Round(pointList[pointList.Count - 2].Y / GS));
          // When the two indices are within 100 of each other, the smaller one is reduced by 50 if
          // it exceeds 50, widening the span. Example: IndexA 120 and IndexE 180 make IndexA 70.
          if (Math.Abs(IndexE - IndexA) <= 100)
          {
            if (IndexE < IndexA && IndexE > 50)
            {
              IndexE -= 50;
            }
            else
            {
              if (IndexE > IndexA && IndexA > 50)
              {
                IndexA -= 50;
              }
            }
          }
          // PE[2] gets IndexA and PE[1] gets IndexE, and the flag lets PrintSS reorder them.
          PE[2] = P[IndexA];
          PE[1] = P[IndexE];
          swapPointsIfNecessary = true;
        }
      }

      var B = Nesting.GetBlank();
      // The two endpoint markers use ids 1 and 2, and ShowSBPoints positions them.
      World3D.Instance.Add3Delement((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, DentalCAM.Utils.ApplicationInfo.GetDentalCAMPath() + "\\GE\\GE_P4.stl", World3D.Instance.Typ3D.GraficElement, B.GetShape(0), 1, 0);
      World3D.Instance.Add3Delement((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, DentalCAM.Utils.ApplicationInfo.GetDentalCAMPath() + "\\GE\\GE_P4.stl", World3D.Instance.Typ3D.GraficElement, B.GetShape(0), 2, 0);
      // Builds PA and the first draft through PrintSS.
      SetSSStrength(SB); // Sinterstreben Width
      // Each argument is 0.01 below the height PrintSS just read, so every comparison in SetSBh
      // differs. All three meshes therefore get their Z re-applied and the layout is saved and
      // shown, with the stored heights ending 0.01 below the slider values.
      SetSBh(H1 - (float)0.01, H2 - (float)0.01, H3 - (float)0.01); //also setting first sinterbar geaneration
    }

    public static void ShowSBPoints(ref PathSets P1, ref PathSets P2)
    {
      float[,] TMG = null;
      // Moves markers 1 and 2 to the endpoints scaled to model units, at half the blank height.
      World3D.Instance.GetTransMatrix((float)(P1.X * GS), (float)(P1.Y * GS), Nesting.GetHeight() / 2f, 0, 0, 0, ref TMG, 0);
      World3D.Instance.TransFormGE((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, TMG, 1, 0);
      World3D.Instance.GetTransMatrix((float)(P2.X * GS), (float)(P2.Y * GS), Nesting.GetHeight() / 2f, 0, 0, 0, ref TMG, 0);
      World3D.Instance.TransFormGE((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, TMG, 2, 0);
    }

    public static void SetSSStrength(float SBS)
    {
      // Streben einzeichnen Basierend auf "P"
      SB = SBS;
      for (int X = GD.GetLowerBound(0); X <= GD.GetUpperBound(0); X++)
      {
        for (int Y = GD.GetLowerBound(1); Y <= GD.GetUpperBound(1); Y++)
        {
          GD[X, Y].Side[0].Marker = GD[X, Y].Side[0].HasValue;
        }
      }
      ToolCalc.GetToolArea2D(SB, (float)GS, 0, ref TA);
      for (int T = 1; T < P.GetLength(0); T++)
      {
        for (int T2 = 1; T2 < TA.GetLength(0); T2++)
        {
          GD[P[T].X + TA[T2].dX, P[T].Y + TA[T2].dY].Side[0].Marker = 1;
        }
      }

      // PA is traced around the outline plus the stamped band.
      FBC.CPA(ref GD, 0, ref PA, 0, 0);
      PrintSS();
    }

    public static void PrintSS()
    {
      // Keeps the previous meshes so a failed rebuild can restore them, while GenSB fills the
      // fresh length-1 arrays.
      var prevH1 = SB_H1;
      var prevH2 = SB_H2;
      var prevH3 = SB_H3;
      SB_H1 = new tdFe[1];
      SB_H2 = new tdFe[1];
      SB_H3 = new tdFe[1];
      // Heights are re-read from the sliders on every rebuild.
      H1 = Convert.ToSingle(Mediator.Instance.Send("HOneSliderValue"));
      H2 = Convert.ToSingle(Mediator.Instance.Send("HTwoSliderValue"));
      H3 = Convert.ToSingle(Mediator.Instance.Send("HThreeSliderValue"));
      ShowSBPoints(ref PE[1], ref PE[2]);

      // Endpoints snap to their nearest P indices, and the swap makes the walk run from the lower
      // index when the flag is set and Type is above 1.
      int IndexA = GetNextPathPoint( ref P, PE[1].X, PE[1].Y);
      int IndexE = GetNextPathPoint( ref P, PE[2].X, PE[2].Y);
      if (IndexA > IndexE && swapPointsIfNecessary && Type > 1)
      {
        int Temp = IndexA;
        IndexA = IndexE;
        IndexE = Temp;
      }
      var A1 = new PathSets[1];
      var A2 = new PathSets[1];

      //Sinterbar normal
      AddPoint(P[IndexA].X, P[IndexA].Y, ref A1);
      int IA = IndexA + 2;
      if (IA > P.GetUpperBound(0))
      {
        IA = 1;
      }
      try
      {
        do
        {
          AddPoint(P[IA].X, P[IA].Y, ref A1);
          IA = IA + 5;
          if (IA > P.GetUpperBound(0))
          {
            IA = 1;
          }
        } while (Math.Abs(IA - IndexE) >= 5);
        while (IA != IndexE)
        {
          IA = IA + 1;
          AddPoint(P[IA].X, P[IA].Y, ref A1);
        }

        //Sinterbar abgewinkelt
        IndexA = GetNextPathPoint(ref PA, PE[1].X, PE[1].Y);
        IndexE = GetNextPathPoint(ref PA, PE[2].X, PE[2].Y);
        if (IndexA > IndexE && swapPointsIfNecessary && Type > 1)
        {
          int Temp = IndexA;
          IndexA = IndexE;
          IndexE = Temp;
        }
        PE[3] = PA[IndexA];
        PE[4] = PA[IndexE];
        AddPoint(PA[IndexA].X, PA[IndexA].Y, ref A2);
        IA = IndexA + 5;
        if (IA > PA.GetUpperBound(0))
        {
          IA = 1;
        }
        do
        {
          AddPoint(PA[IA].X, PA[IA].Y, ref A2);
          IA = IA + 5;
          if (IA > PA.GetUpperBound(0))
          {
            IA = 1;
          }
        } while (Math.Abs(IA - IndexE) >= 5);
        while (IA != IndexE)
        {
          IA = IA + 1;
          AddPoint(PA[IA].X, PA[IA].Y, ref A2);
        }
        // Any exception in the walks or generation restores the previous three meshes and is only
        // traced, so the draft keeps its last built state.
        GenSB(ref A1, ref A2, Type);
        SaveSinBarInFile(Nesting.GetWFolname(W) + "SBLayout.stl");
        ShowSinterbarDraft();
      }
      catch (Exception E)
      {
        SB_H1 = prevH1;
        SB_H2 = prevH2;
        SB_H3 = prevH3;
        ExceptionHandler.TraceException(E);
      }
    }

    private static void ShowSinterbarDraft()
    {
      // The old layout is removed first so only one draft is shown.
      World3D.Instance.Remove3D((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, World3D.Instance.Typ3D.SinterbarLayout, 0, 0);
      World3D.Instance.ShowSBLayout((Mediator.Instance.Send("MainGetMainSimulator")) as Simulator, Nesting.GetWFolname(W) + "SBLayout.stl", ref TM); // Info: Eigenes 3D thats not deletet every Step
    }

    public static void SetSBh(float HB1, float HB2, float HB3)
    {
      // Only heights that changed get their mesh Z rewritten; geometry is not regenerated.
      // Example: H2 going from 1.0 to 1.6 sets every SB_H2 vertex Z to plus or minus 0.8, and the
      // file is saved and shown once if anything changed.
      byte FI = 0;
      if (HB1 != H1)
      {
        H1 = HB1;
        FI = 1;
        SetHtoD(H1 / 2, ref SB_H1);
      }
      if (HB2 != H2)
      {
        H2 = HB2;
        FI = 1;
        SetHtoD(H2 / 2, ref SB_H2);
      }
      if (HB3 != H3)
      {
        H3 = HB3;
        FI = 1;
        SetHtoD(H3 / 2, ref SB_H3);
      }
      if (FI == 1)
      {
        SaveSinBarInFile(Nesting.GetWFolname(W) + "SBLayout.stl"); // Info: Zu oft
      }
      if (FI == 1)
      {
        ShowSinterbarDraft();
      }
    }

    private static void SetHtoD(float Z, ref tdFe[] D)
    {
      // Keeps each vertex's Z sign and replaces its magnitude, so top and bottom faces stay on
      // their sides; a Z of exactly 0 becomes -Z.
      for (short T = 1; T < D.GetLength(0); T++)
      {
        if (D[T].Point1Z > 0)
        {
          D[T].Point1Z = Z;
        }
        else
        {
          D[T].Point1Z = -1 * Z;
        }
        if (D[T].Point2Z > 0)
        {
          D[T].Point2Z = Z;
        }
        else
        {
          D[T].Point2Z = -1 * Z;
        }
        if (D[T].Point3Z > 0)
        {
          D[T].Point3Z = Z;
        }
        else
        {
          D[T].Point3Z = -1 * Z;
        }
      }
    }


    private static void StampStraights(ref PathSets PS, ref PathSets PE, float R, short StepWide)
    {
      // Draws a stamped line from PS to PE into GD, where the parameter PE hides the field of that
      // name.
      ToolCalc.ToolAreaSet[] TA = null;
      try
      {
        int xI; int yI; int xT;
        ToolCalc.GetToolArea2D((float)GS, (float)GS, 0, ref TA);
        int DIS = Convert.ToInt32(CalcDist(PS.X, PS.Y, PE.X, PE.Y));

        // Clears only the cells the previous call switched on, so only the latest line remains.
        for (xI = GD.GetLowerBound(0); xI <= GD.GetUpperBound(0); xI++)
        {
          for (yI = GD.GetLowerBound(1); yI <= GD.GetUpperBound(1); yI++)
          {
            if (GD[xI, yI].Side[1].Marker == 1)
            {
              GD[xI, yI].Side[0].Marker = 0;
              GD[xI, yI].Side[1].Marker = 0;
            }
          }
        }

        // Steps along the segment every StepWide units of its integer length DIS. Example: from
        // (0,0) to (30,40) DIS is 50, and with step 2 the positions 1, 3, ..., 49 are used, the
        // first rounding to cell (1,1).
        for (int I1 = 1; I1 <= DIS; I1 = I1 + StepWide)
        {
          xI = (int)Math.Round(PS.X + (double)I1 / DIS * (PE.X - PS.X));
          yI = (int)Math.Round(PS.Y + (double)I1 / DIS * (PE.Y - PS.Y));
          for (xT = 1; xT <= TA.GetUpperBound(0); xT++)
          {
            // A stamp falling outside the grid ends the call and leaves the line partly drawn.
            if (xI + TA[xT].dX < GD.GetLowerBound(0) || xI + TA[xT].dX > GD.GetUpperBound(0) || yI + TA[xT].dY < GD.GetLowerBound(1) || yI + TA[xT].dY > GD.GetUpperBound(1))
            {
              return;
            }
            // Side[1] records only cells switched from 0 to 1, which the clearing step above
            // relies on.
            if (GD[xI + TA[xT].dX, yI + TA[xT].dY].Side[0].Marker == 0)
            {
              GD[xI + TA[xT].dX, yI + TA[xT].dY].Side[0].Marker = 1;
              GD[xI + TA[xT].dX, yI + TA[xT].dY].Side[1].Marker = 1;
            }
          }
        }
      }
      catch
      {
      }
    }


    private static void GenSB(ref PathSets[] f, ref PathSets[] Fr, byte Typ)
    {
      // Builds the main bar from inner walk f and outer walk Fr into SB_H1, then optionally the
      // connecting bar and the third bar.
      int X;
      P3D cutP = default(P3D);
      PathSets P = default(PathSets);
      int i2;
      PathSets dI;
      PathSets[] PConnect = null;
      // Maps every inner point to its nearest outer index for the tiles.
      int[] NextFr = new int[f.GetLength(0)];

      for (X = 1; X < f.GetLength(0); X++)
      {
        NextFr[X] = GetNextPathPoint( ref Fr, f[X].X, f[X].Y);
      }
      // Closed loop made of f forwards, Fr backwards, then f[1] again. With n inner and m outer
      // points the array has n+m+2 slots, and slots 1 to n+m+1 are filled.
      PathSets[] PI = new PathSets[f.GetLength(0) + Fr.GetLength(0)];
      for (X = 1; X < f.GetLength(0); X++)
      {
        PI[X] = f[X];
      }

      int L1 = X;
      for (X = Fr.GetUpperBound(0); X >= 1; X--)
      {
        PI[L1] = Fr[X];
        L1++;
      }
      PI[L1] = f[1];

      sinterBarCurve = new Polyline2df();
      for (int i = 1; i < PI.Length; i++)
      {
        sinterBarCurve.AddPoint(new Point2d<float>((float)(PI[i].X * GS), (float)(PI[i].Y * GS)));
      }

      MW_DataGen.GenWV(ref PI, H1 / 2, ref SB_H1, 0, (float)(0.1));

      // One quad for each consecutive inner pair and their nearest outer points.
      for (X = 1; X <= f.GetUpperBound(0) - 1; X++)
      {
        AddTile(ref f[X], ref f[X + 1], ref Fr[NextFr[X]], ref Fr[NextFr[X + 1]], ref SB_H1, H1 / 2);
      }
      // After the loop X equals f's upper bound, so X-1 is the last pair. Outer points past the
      // last inner point's nearest neighbour are tiled against that pair.
      X = X - 1;
      if (NextFr[X + 1] < Fr.GetLength(0) - 1)
      {
        for (int I = NextFr[X + 1]; I <= Fr.GetUpperBound(0) - 1; I++)
        {
          AddTile(ref f[X], ref f[X + 1], ref Fr[I], ref Fr[I + 1], ref SB_H1, H1 / 2);
        }
      }

      //------------------------------------------ Sinterstreben und Verbinder
      if (Typ > 1)
      {
        SB_H2 = new tdFe[1];
        PI = new PathSets[6];
        var rho = new List<PathSets>();
        double SLX = f[f.GetUpperBound(0)].X * GS;
        double SLY = f[1].Y * GS;
        double slope;
        double theta;
        bool uu = false;

        if (SLX < f[1].X * GS)
        {
          slope = (f[1].Y - f[f.GetUpperBound(0)].Y) * 1.0000000 / (f[1].X - f[f.GetUpperBound(0)].X);
          theta = f[f.GetUpperBound(0)].Y * GS - slope * f[f.GetUpperBound(0)].X * GS;
          for (; SLX < f[1].X * GS; SLX = SLX + 0.5)
          {
            SLY = slope * SLX + theta;
            rho.Add(new PathSets { X = (int)(SLX / GS), Y = (int)(SLY / GS) });
          }
          rho.Add(f[1]);
          uu = true;
        }
        else
        {
          SLX = f[1].X * GS;
          slope = (f[f.GetUpperBound(0)].Y - f[1].Y) * 1.0000000 / (f[f.GetUpperBound(0)].X - f[1].X);
          theta = f[1].Y * GS - slope * f[1].X * GS;
          for (; SLX < f[f.GetUpperBound(0)].X * GS; SLX = SLX + 0.5)
          {
            SLY = slope * SLX + theta;
            rho.Add(new PathSets { X = (int)(SLX / GS), Y = (int)(SLY / GS) });
          }
          rho.Add(f[f.GetUpperBound(0)]);
          uu = false;
        }
        SLX = Fr[1].X * GS;
        if (SLX > Fr[Fr.GetUpperBound(0)].X * GS)
        {
          rho.Add(Fr[1]);
          slope = (Fr[Fr.GetUpperBound(0)].Y - Fr[1].Y) * 1.0000000 / (Fr[Fr.GetUpperBound(0)].X - Fr[1].X);
          theta = Fr[1].Y * GS - slope * Fr[1].X * GS;
          for (; SLX > Fr[Fr.GetUpperBound(0)].X * GS; SLX = SLX - 0.5)
          {
            SLY = slope * SLX + theta;
            rho.Add(new PathSets { X = (int)(SLX / GS), Y = (int)(SLY / GS) });
          }
          rho.Add(Fr[Fr.GetUpperBound(0)]);
        }
        else
        {
          rho.Add(Fr[Fr.GetUpperBound(0)]);
          SLX = Fr[Fr.GetUpperBound(0)].X * GS;
          slope = (Fr[1].Y - Fr[Fr.GetUpperBound(0)].Y) * 1.0000000 / (Fr[1].X - Fr[Fr.GetUpperBound(0)].X);
          theta = Fr[Fr.GetUpperBound(0)].Y * GS - slope * Fr[Fr.GetUpperBound(0)].X * GS;
          for (; SLX > Fr[1].X * GS; SLX = SLX - 0.5)
          {
            SLY = slope * SLX + theta;
            rho.Add(new PathSets { X = (int)(SLX / GS), Y = (int)(SLY / GS) });
          }
          rho.Add(Fr[1]);
        }
        if (uu == true)
        {
          rho.Add(f[f.GetUpperBound(0)]);
        }
        else
        {
          rho.Add(f[1]);
        }
        PI = rho.ToArray();
        MW_DataGen.GenWV(ref PI, H2 / 2, ref SB_H2, 0, (float)0.1);
        // Top and bottom faces across the four bar ends.
        AddTile(ref f[1], ref Fr[1], ref f[f.GetUpperBound(0)], ref Fr[Fr.GetUpperBound(0)], ref SB_H2, H2 / 2);
        //----------------------------------------------------------- SB3
        if (H3 > 0 & Typ != 3)
        {
          // Stamps the segment between the outer ends PE[3] and PE[4] into GD before the trace
          // below.
          StampStraights(ref PE[3], ref PE[4], (float)(SB * 0.9), 2);

          // Seed point halfway between the midpoint of the inner ends and the middle outer point.
          // Example: ends at (100,0) and (200,0) with middle outer point (150,80) give (150,40).
          cutP.X = (PE[1].X + PE[2].X) / 2;
          cutP.Y = (PE[1].Y + PE[2].Y) / 2;
          // This local P hides the static contour field and serves as the fan centre.
          P.X = Fr[(int)Math.Round((double)(Fr.GetUpperBound(0) / 2))].X;
          P.Y = Fr[(int)Math.Round((double)(Fr.GetUpperBound(0) / 2))].Y;
          P.X = (int)Math.Round((double)((cutP.X + P.X) / 2));
          P.Y = (int)Math.Round((double)((cutP.Y + P.Y) / 2));
          int X1 = P.X; int Y1 = P.Y;
          // From an unmarked seed cell, steps in +Y until it reaches a marked cell. Leaving the
          // grid sets H3 to 0 and ends GenSB, and a seed that is already marked also sets H3 to 0.
          if (GD[X1, Y1].Side[0].Marker == 0) //If its in outlince no Sbh3 needed
          {
            do
            {
              Y1 = Y1 + 1;
              if (ToolCalc.InRange(ref GD, X1, Y1) == 0)
              {
                H3 = 0;
                return;
              }
            } while (GD[X1, Y1].Side[0].Marker != 1);
            FBC.CPA(ref GD, 0, ref PConnect, 1, X1, Y1); // verbindender Pfad Stability
            Wimport.ShortenPath(ref PConnect, 4, 1, ref Pin);
            PathSets[] Pb = Pin.ToArray();
            MW_DataGen.GenWV(ref Pb, H3 / 2, ref SB_H3, 0, (float)0.1);

            // Fans each consecutive Pin pair to P. Locals are used because list elements cannot be
            // passed by ref, and they are written back afterwards.
            for (i2 = 1; i2 < Pin.Count - 1; i2++)
            {
              PathSets d0 = Pin[i2];
              dI = Pin[i2 + 1];
              AddTriangle(ref d0, ref dI, ref P, ref SB_H3, H3 / 2);
              Pin[i2] = d0;
              Pin[i2 + 1] = dI;
            }
          }
          else
          {
            H3 = 0;
          }
        }
      }
    }

    private static void AddTile(ref PathSets P1, ref PathSets P2, ref PathSets N1, ref PathSets N2, ref tdFe[] D, float Z)
    {
      // D's upper bound plus 1 equals its length. The call appends four triangles: quad P1, P2,
      // N2, N1 split in two at +Z with normal 1, then copies at -Z with normal -1, so a length-1
      // array ends at length 5.
      short X = (short)(D.GetUpperBound(0) + 1);
      Array.Resize(ref D, X + 1 + 1);
      // unten eine Seite
      D[X].Point1X = (float)(P1.X * GS);
      D[X].Point1Y = (float)(P1.Y * GS);
      D[X].Point2X = (float)(P2.X * GS);
      D[X].Point2Y = (float)(P2.Y * GS);
      D[X].Point3X = (float)(N2.X * GS);
      D[X].Point3Y = (float)(N2.Y * GS);
      // unten 2. Seite
      D[X + 1].Point1X = (float)(P1.X * GS);
      D[X + 1].Point1Y = (float)(P1.Y * GS);
      D[X + 1].Point2X = (float)(N2.X * GS);
      D[X + 1].Point2Y = (float)(N2.Y * GS);
      D[X + 1].Point3X = (float)(N1.X * GS);
      D[X + 1].Point3Y = (float)(N1.Y * GS);
      D[X].NormalZ = 1;
      D[X].Color = 1;
      D[X + 1].NormalZ = 1;
      D[X + 1].Color = 1;
      D[X].Point1Z = Z;
      D[X].Point2Z = Z;
      D[X].Point3Z = Z;
      D[X + 1].Point1Z = Z;
      D[X + 1].Point2Z = Z;
      D[X + 1].Point3Z = Z;

      X = (short)D.GetLength(0);
      Array.Resize(ref D, X + 2);
      D[X] = D[X - 2];
      D[X + 1] = D[X - 1];
      // reverse
      D[X].Point1Z = -1 * Z;
      D[X].Point2Z = -1 * Z;
      D[X].Point3Z = -1 * Z;
      D[X + 1].Point1Z = -1 * Z;
      D[X + 1].Point2Z = -1 * Z;
      D[X + 1].Point3Z = -1 * Z;
      D[X].NormalZ = -1;
      D[X + 1].NormalZ = -1;
    }


    private static void AddTriangle(ref PathSets P1, ref PathSets P2, ref PathSets N2, ref tdFe[] D, float Z)
    {
      // Appends one triangle at +Z and its copy at -Z.
      short X = (short)D.GetLength(0);
      Array.Resize(ref D, X + 1);
      // unten
      D[X].Point1X = (float)(P1.X * GS);
      D[X].Point1Y = (float)(P1.Y * GS);
      D[X].Point2X = (float)(P2.X * GS);
      D[X].Point2Y = (float)(P2.Y * GS);
      D[X].Point3X = (float)(N2.X * GS);
      D[X].Point3Y = (float)(N2.Y * GS);
      D[X].NormalZ = 1;
      D[X].Color = 1;
      D[X].Point1Z = Z;
      D[X].Point2Z = Z;
      D[X].Point3Z = Z;

      X = (short)D.GetLength(0);
      Array.Resize(ref D, X + 1);
      D[X] = D[X - 1];
      // reverse
      D[X].Point1Z = Z * -1;
      D[X].Point2Z = Z * -1;
      D[X].Point3Z = Z * -1;
      D[X].NormalZ = -1;
    }

    public static void AddPoint(int X, int Y, ref PathSets[] f)
    {
      // Starting from a new length-1 array, the first point lands at index 1.
      Array.Resize(ref f, f.Length + 1);
      f[f.Length - 1].X = X;
      f[f.Length - 1].Y = Y;
    }

    public static int GetNextPathPoint( ref PathSets[] Path, int X, int Y)
    {
      // Linear search from index 1 using distances rounded to integers, where ties keep the
      // earlier index. Example: 2.4 and 1.6 both round to 2, so the first wins; a path with only
      // index 0 returns 0.
      int A = 0;
      int M = 0;
      int I;
      int Dis;
      for (I = 1; I < Path.Length; I++)
      {
        Dis = Convert.ToInt32(CalcDist(Path[I].X, Path[I].Y, X, Y));
        if (I == 1 || Dis < M)
        {
          A = I;
          M = Dis;
        }
      }
      return A;
    }

    //Too specific for Utils
    public static dynamic CalcDist(dynamic X1, dynamic Y1, dynamic X2, dynamic Y2)
    {
      // Dynamic binding lets int and float arguments share this method, and the result is a
      // double.
      return Math.Pow(Math.Pow(X1 - X2, 2) + Math.Pow(Y1 - Y2, 2), 0.5);
    }

    public static void MouseClickSBE(float X, float Y)
    {
      // Picks the closer endpoint using distances rounded to integers, where a tie keeps endpoint
      // 1. Example: 1.4 and 0.6 both round to 1, so endpoint 1 is chosen.
      float N;
      float minDistance = float.MaxValue;
      for (byte T = 1; T <= 2; T++)
      {
        N = Convert.ToInt32(CalcDist(X, Y, PE[T].X * GS, PE[T].Y * GS));
        if (N < minDistance)
        {
          minDistance = N;
          Psel = T;
        }
      }
      if (minDistance <= maxClickDistance)
      {
        // Notifies the view model with the selected index and the point before dragging starts.
        Mediator.Instance.Send("STLEditSinStegViewModel.SaveLastCornerValue", new object[] { Psel, PE[Psel] });
      }
      else
      {
        Psel = 0;
      }
    }

    public static void MouseMoveSBE(float X, float Y)
    {
      // X and y in Curve Point
      if (Psel == 0)
      {
        return;
      }
      if (Psel < 3) // in Contour
      {
        // Snaps the pointer to the nearest P point so endpoints stay on the inner contour, and
        // every move rebuilds the whole draft.
        int N = GetNextPathPoint( ref P, (int)Math.Round(X / GS), (int)Math.Round(Y / GS));
        SetCornerPoint(Psel, P[N]);
      }
    }

    public static void MouseUpSBE()
    {
      Psel = 0;
    }

    public static void SetSBtyp( byte T)
    {
      // Rebuilds only when the type actually changes.
      if (Type != T)
      {
        Type = T;
        PrintSS();
      }
    }

    public static void SetCornerPoint(int cornerPointIdx, PathSets pathPoint)
    {
      // PrintSS reads only PE[1] and PE[2] and recomputes PE[3] and PE[4].
      PE[cornerPointIdx] = pathPoint;
      PrintSS();
    }

    public static void SaveSinBarInFile(string FN, bool saveConnectingSinterBarIndexes = false)
    {
      int TriangleCount = 0;
      var tdfeList = new List<tdFe>();

      Transfer.KillFile(FN);
      // Triangles are transformed by TMR, and only those passing isValid are written.
      for (int T = 1; T < SB_H1.GetLength(0); T++)
      {
        var tDFE = SB_H1[T];
        World3D.Instance.TransDfe3D(ref tDFE, ref TMR);
        if (tdFe.isValid(tDFE)) {
          tdfeList.Add(tDFE);
          TriangleCount++;
        }
      }
      for (int T = 1; T < SB_H3.GetLength(0); T++)
      {
        var tDFE = SB_H3[T];
        World3D.Instance.TransDfe3D(ref tDFE, ref TMR);
        if (tdFe.isValid(tDFE)) {
          tdfeList.Add(tDFE);
          TriangleCount++;
        }
      }
      // Example of the index formula: with 40 triangles before, a valid SB_H2[1] gets index 40,
      // and if SB_H2[2] is invalid, SB_H2[3] gets 40+3-1, which is 42.
      int indexFirstConnectingSinBarPoint = tdfeList.Count - 1;
      List<int> connectingSinBarIndexes = new List<int>();
      int invalidCount = 0;

      for (int T = 1; T < SB_H2.GetLength(0); T++)
      {
        var tDFE = SB_H2[T];
        World3D.Instance.TransDfe3D(ref tDFE, ref TMR);
        if(tdFe.isValid(tDFE))
        {
          bool tDFEalreadyExists = false;
          //already exists due rounding tolerances
          for (int T2 = 0; T2 < tdfeList.Count; T2++)
          {
            if (tdFe.haveSamePoints(tDFE, tdfeList[T2]))
            {
              tDFEalreadyExists = true;
              break;
            }
          }
          // Duplicates are still written, but only triangles that do not match an earlier one have
          // their index recorded.
          if(!tDFEalreadyExists)
          {
            connectingSinBarIndexes.Add(indexFirstConnectingSinBarPoint + T - invalidCount);
          }
          tdfeList.Add(tDFE);
          TriangleCount++;
          
        }
        else
        {
          ++invalidCount;
        }
      }

      MW_DataGen.WriteSTL(FN, tdFeUtils.ToMesh(tdfeList));
      if (saveConnectingSinterBarIndexes)
      {
        //world store indexes of connection points of sinterbars type 2 & 3 for point comparison difference (unknown if world3d store changes without saving)
        StringBuilder sinterBarIndexBuilder = new StringBuilder();
        // Point strings of the recorded triangles are joined by newlines, the trailing newline is
        // removed, and the file is written only when at least one index exists.
        for (int j = 0; j < connectingSinBarIndexes.Count; j++)
        {
          //saving connecting sinterbar point
          sinterBarIndexBuilder.Append(tdFe.PointsToString(tdfeList[connectingSinBarIndexes[j]]) + "\n");
        }
        if (sinterBarIndexBuilder.Length > 0)
        {
          sinterBarIndexBuilder.Remove(sinterBarIndexBuilder.Length - 1, 1);
          System.IO.File.WriteAllText(ApplicationInfo.UserDataPath + "\\" + ".SBindexes.txt", sinterBarIndexBuilder.ToString());
        }
        

      }
      // Writes the count of non-empty meshes to a file in FN's folder. Example: SB_H1 and SB_H2
      // filled with SB_H3 empty gives 2.
      using (var IO = IOStreamHelper.CreateWriter(FN.Substring(0,FN.LastIndexOf("\\")) + "\\" + ".sinterBarType", System.IO.FileShare.None))
      {
        int numSinterBarTypes = SB_H1.Length > 1 ? 1 : 0;
        numSinterBarTypes = SB_H2.Length > 1 ? numSinterBarTypes += 1 : numSinterBarTypes;
        numSinterBarTypes = SB_H3.Length > 1 ? numSinterBarTypes += 1 : numSinterBarTypes;

        IO.WriteLine(numSinterBarTypes);
      }
    }

    
  }
}
