/*
 * Places one work (Wi above 0) or every work (Wi = 0, indices 1 to CountWorks) on a blank by
 * snapping it to one of the blank's reference nodes. autoPos gets the nodes and passes their X and
 * Y through the world transform. For each work it then picks either the node nearest to the X/Y
 * point or the first node not taken by a work whose Nest_MMill is below 2. It then writes the
 * position, the node parameters and, through AutoRot, the Z rotation. X and Y are in-out: the
 * point left by one work is the search target for the next, and the caller receives the last
 * work's point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Module: AutoPos
    /// 
    /// This module is responsible for automatically computing and setting the position 
    /// (and potentially rotation) of the works on the blank.
    /// 
    /// The main functions deal with:
    ///  - getting reference points (positions) of the blank
    ///  - deciding in which direction the blank is rotated
    ///  - selecting a reference point that is considered free
    ///  - adjusting rotation and translation data of each work
    ///  - ensuring that specific materials are placed correctly
    /// </summary>
    public static class AutoPos
    {
        /// <summary>
        /// Automatisches Setzen der Werkstückposition
        /// </summary>
        public static void autoPos(
            short Wi,
            ref float X,
            ref float Y,
            byte SkipAutopos = 0,
            byte GoOnFreePlace = 0,
            Blank blank = null,
            short machineIndex = 0)
        {
            // 'Referenzpunkte in die aktuelle Rstung transformieren
            P3D[] Node = null;
            short i;
            float[] Dist;
            // Ref is declared once for all works, so each work's nearest search starts from the
            // index chosen for the previous work; the minimum found is the same, only a tie can
            // keep the older index.
            short Ref = 0;
            Work W = null;
            short w_index;
            short w_end;
            // Offsets returned by GetPointForAutoplace for the chosen node; they are added to the
            // node's X and Y to give the work position.
            float X_tmpNodeCenter = 0;
            float Y_tmpNodeCenter = 0;
            // Holt die Welt Transformations Matrix
            float[,] RotMat = null;
     

            // Wi = 0 selects all works; indices are 1-based, so an empty project gives w_end 0 and
            // the loop below does not run.
            if (Wi == 0)
            {
        
                w_index = 1;
                w_end = GlobalV.Mp.CountWorks();
      
            }
            else
            {
          
                w_index = Wi;
                w_end = Wi;
            }
            System.Collections.Generic.List<Blank.Shape> shapes = null;
            // Get blankshapes or import-blank.
            if (blank == null)
            {
                // Without a given blank, the current nesting blank is used and its shapes are
                // requested from the mediator.
                blank = Nesting.GetBlank();
                shapes = DentalCAM.Utils.Mediator.Instance.Send("BlockWorkflowGetBlocks", null) as List<Blank.Shape>;
            }
            else
            {
                shapes = blank.Shapes;
            }
            // Fix bug #29357 (negative X-Ref-Points for custom bars)

            if ((DentalCAM.ViewModels.Module.Material.GetMaterialShape(blank.GetMaterialID()) == DentalCAM.ViewModels.Module.ParameterAddresses.CAMMaterialShape.Block) && (shapes.Count == 0))
            {
                // Block-shaped materials with an empty shape list fall back to the blank's own
                // shapes; every loop over the resulting nodes skips index 0.
                Material.GetRefPointsOfBlank(blank.GetShapes(), out Node, 1, 0, machineIndex, true);
            }
            else
            {
                Material.GetRefPointsOfBlank(shapes, out Node, 1, 0, machineIndex, true);
            }
            // The matrix is requested with all six arguments zero; each node's X and Y, not Z,
            // then go through TransDfe3D as the first point of a temporary triangle.
            World3D.Instance.GetTransMatrix(0, 0, 0, 0, 0, 0, ref RotMat);
            for (i = 1; i < Node.Length; i++)
            {
                var tmp = new tdFe
                {
                    Point1X = Node[i].X,
                    Point1Y = Node[i].Y
                };
                World3D.Instance.TransDfe3D(ref tmp, ref RotMat);
                Node[i].X = tmp.Point1X;
                Node[i].Y = tmp.Point1Y;
            }
            // Anpassung f fr CD/DVD/AD Tool -> ist der Anschlag auf der Blankvorderkante?
            if (EngineSets.GetEngineTyp(0) == 6 || EngineSets.GetEngineTyp(0) == 8)
            {
                for (i = 1; i < Node.Length; i++)
                {
                    // For engine types 6 and 8, no node X may lie below -18.5: -20 becomes -18.5,
                    // -10 stays.
                    Node[i].X = Math.Max(Node[i].X, -18.5F);
                }
            }
            // automatische Positionierung der Dateien
            for (short wind = w_index; wind <= w_end; wind++)
            {
                W = GlobalV.Mp.SendWork(wind);
                // if the material is prefabricated abutment we should calculate the negative x ref point.
                if (Material.MaterialIsPreFabAb(blank.GetMaterialID()) == 1)
                {
                    // Prefabricated-abutment materials rebuild the nodes for every work, using
                    // that work's Imp_AbutLBlank value and machine index 0; these nodes replace
                    // the transformed ones and are not passed through the transform or clamp
                    // above.
                    Material.GetRefPointsOfBlank(blank.GetShapes(), out Node, 1, Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.Imp_AbutLBlank)), 0, true);
                }
                // With no node past index 0, Ref keeps its earlier value and the writes after this
                // block still read Node[Ref].
                if (Node.Length > 1) // Wenn nein, dann passiert hier nichts mehr...
                {
                    // Allocated per work; holds either the distance to each node or, in the
                    // free-place branch, an occupied flag per node index.
                    Dist = new float[Node.Length];
                    if (SkipAutopos != 0)
                    // Bei SkipAutopos wird die aktuelle Position beibehalten
                    {
                        // Setzen der aktuellen Koordinaten in X und Y
                        X = (float)W.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationX);
                        // The current translation becomes the target of the nearest search, so the
                        // work snaps to the node closest to where it already is.
                        Y = (float)W.GetParameter(ParameterAddresses.WorkConstants.Nest_TranslationY);
                    }
                    if (GoOnFreePlace == 0)
                    // Der nchste Referenzpunkt wird ermittelt
                    {
                        for (i = 1; i < Node.Length; i++)
                        {
                            // Distance in the XY plane: node (3,4) against target (0,0) gives 5.
                            Dist[i] = (float)Math.Pow(Math.Pow((double)(Node[i].X - X), 2) + Math.Pow((double)(Node[i].Y - Y), 2), 0.5);
                        }
                        for (i = 1; i < Node.Length; i++)
                        {
                            // The comparison is strict, so when Ref starts at 0 the earliest of
                            // equally near nodes wins.
                            if (Ref == 0 || Dist[Ref] > Dist[i])
                            {
                                Ref = i;
                            }
                        }
                    }
                    else
                    {
                        if (Convert.ToInt32(W.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint)) == 0)
                        // Der erste freie Referenzpunkt wird ermittelt
                        {
                            // Marks the node index stored in Nest_NodeCountMXB of every work with
                            // Nest_MMill below 2, the current work included; works on nodes 1 and
                            // 3 out of five set Dist[1] and Dist[3], so Ref becomes 2.
                            for (i = 1; i <= GlobalV.Mp.CountWorks(); i++)
                            {
                                if (double.Parse(GlobalV.Mp.SendWork(i).GetParameter(ParameterAddresses.WorkConstants.Nest_MMill).ToString()) < (double)2)
                                {
                                    Dist[Convert.ToInt32(GlobalV.Mp.SendWork(i).GetParameter(ParameterAddresses.WorkConstants.Nest_NodeCountMXB))] = 1;
                                }
                            }
                            // Falls back to node 1 when every node is marked.
                            Ref = 1;
                            for (i = 1; i < Dist.Length; i++)
                            {
                                if (Dist[i] == 0)
                                {
                                    Ref = i;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // A preset ReferencePoint on the work is taken as the node index as it
                            // stands.
                            Ref = Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.ReferencePoint));
                        }
                    }
                    // The node's Z is passed as a byte code to get the work's offset; the result
                    // overwrites any X and Y loaded above.
                    W.GetPointForAutoplace((byte)Node[Ref].Z, ref X_tmpNodeCenter, ref Y_tmpNodeCenter, blank);
                    X = Node[Ref].X + X_tmpNodeCenter;
                    Y = Node[Ref].Y + Y_tmpNodeCenter;
                }
                // SkipAutopos 1 keeps rotation and position but still records the node below; any
                // other nonzero value loads the current position and then repositions.
                if (SkipAutopos != 1)
                {
                    AutoRot(Convert.ToInt16(blank.GetBlankID()), Node[Ref], ref W);
                    W.SetPosition(X, Y);
                }
                // The stored node index is what the free-place search reads back from the other
                // works.
                W.SetParameter(ParameterAddresses.WorkConstants.C_GrindBarNode, Node[Ref].Z);
                W.SetParameter(ParameterAddresses.WorkConstants.Nest_NodeCountMXB, (double)Ref);

                // Set up and down ref points
                if (Material.MaterialIsPreFabAb(blank.GetMaterialID()) == 1)
                {
                    // Only Z codes 2 and 4 set Nest_UserMarkVX, to 5 and -5; other codes leave it
                    // as it is.
                    if (Node[Ref].Z == 2)
                    {
                        W.SetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVX, 5);
                    }
                    else if (Node[Ref].Z == 4)
                    {
                        W.SetParameter(ParameterAddresses.WorkConstants.Nest_UserMarkVX, -5);
                    }
                }
            }
        }

        /// <summary>
        /// Anpassung der Drehung, falls F5-4-Achs benutzt wird
        /// </summary>
        public static void AutoRot(short BlankID, P3D ReferencePoints, ref Work W)
        {
            // Besides 2001 below, rotation applies only to IDs 1001–1199, 3001–3199 and the four
            // listed IDs; any other ID leaves the work unchanged.
            if ((BlankID > 1000 && BlankID < 1200) || (BlankID > 3000 && BlankID < 3200) ||
                (BlankID == 5001 || BlankID == 4001 || BlankID == 6001 || BlankID == 7001))
            {
                // Z code to Nest_RotationZ: 1 → -π/2, 3 → π/2, 2 → 0, 4 → -π; other codes keep the
                // stored angle, but RotateMe is still called.
                if (ReferencePoints.Z == 1)
                {
                    W.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ, -1F * Calc.Pi() / 2.0);
                }
                else if (ReferencePoints.Z == 3)
                {
                    W.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ, Calc.Pi() / 2.0);
                }
                else if (ReferencePoints.Z == 2)
                {
                    W.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ, 0);
                }
                else if (ReferencePoints.Z == 4)
                {
                    W.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ, -1F * Calc.Pi());
                }
                W.RotateMe();
            }
            else if (BlankID == 2001)
            {
                // Blank 2001 uses the mapping shifted by π: 1 → π/2, 3 → -π/2, 2 → π, 4 → 0.
                if (ReferencePoints.Z == 1)
                {
                    W.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ, Calc.Pi() / 2.0);
                }
                else if (ReferencePoints.Z == 3)
                {
                    W.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ, -1F * Calc.Pi() / 2.0);
                }
                else if (ReferencePoints.Z == 2)
                {
                    W.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ, Calc.Pi());
                }
                else if (ReferencePoints.Z == 4)
                {
                    W.SetParameter(ParameterAddresses.WorkConstants.Nest_RotationZ, 0);
                }
                W.RotateMe();
            }
        }
    }
}
