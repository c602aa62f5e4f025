/*
 * Writes one <tool> XML element to the given writer, built from values read out of the Tool and fB
 * parameter stores. It first settles the tool type, diameter and corner radius, then the flute and
 * shaft lengths. It then writes an <arbor> outline as numbered width/height points and closes with
 * fixed holder and name elements and the number from fB. Three arbor profiles exist: one for a
 * positive ConeStart, one for typ 3, and a default. In each, the closing points depend on the
 * Series setting and, if that is 10 or more, on EngineSets.GetEngineTyp(0). D is passed by ref, so
 * the caller gets back the diameter as adjusted here.
 */
using System;
using System.IO;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using Unclassified.TxLib;
using ObdaRa;

namespace DentalCAM.ViewModels.Module
{
    public static partial class MWtemplate
    {
        /// <summary>
        /// D == 0 makes the method read the diameter from the tool; any other value is used as
        /// given. In both cases the side supplement is then added, and for typ 3 D is later
        /// replaced by ConeStart. Because D is ref, a caller that reuses the same variable gets the
        /// enlarged value and skips the tool read next time. dH shortens the written flute and
        /// shaft lengths and offsets points 2 and 3 of the default arbor profile; for example,
        /// schaftLaenge 20 with dH 2 writes shaft_length 18.
        /// </summary>
        private static void DefineTool(StreamWriter writer, ref Tool Tool, ref FB fB, ref float D, float dH = 0)
        {
            float laenge;
            float schaftLaenge;
            float d;
            float radius;
            // VH stays 0 unless the station check below returns more than 2000. It only picks the
            // width of one arbor point: 8 when VH is 1, otherwise 5.5.
            byte VH = 0;
            
            // The station parameter goes through Convert.ToInt16, so a non-numeric value or one
            // outside the short range throws before anything is written.
            if (Material.CheckToolStationNumber(Convert.ToInt16(fB.GetParameter(ParameterAddresses.HK.FbMW.X_WZGStation))) > 2000)
            {
                VH = 1;
            }
            
            // Nesting is kept by the AddTab argument: 2 for <tool>, 3 for its children, 4 for
            // arbor points. The element is closed at the end of the method.
            writer.WriteLine(AddTab(2) + "<tool>");

            // typ may still change between 1 and 2 below; the final value picks the type text,
            // whether a corner radius is written, and the arbor profile (typ 3 has its own).
            byte typ = Convert.ToByte(Tool.GetParameter(ParameterAddresses.HK.T.Typ));

            // ToolRadius ends up holding either a double or the integer 0, so later code converts
            // it with Convert.ToSingle instead of casting.
            object ToolRadius = Tool.GetParameter(ParameterAddresses.HK.T.CornerRadius);

            double x;
            if (ToolRadius != null)
            {
                // The parse result in x is not used; TryParse only decides whether ChangeType can
                // convert the value without throwing. A non-numeric value falls back to 0.
                if (Double.TryParse(ToolRadius.ToString(), out x))
                {
                    ToolRadius = Convert.ChangeType(ToolRadius, typeof(double));
                }
                else
                {
                    ToolRadius = 0;
                }
            }
            else
            {
                ToolRadius = 0;
            }

            // A parsable radius from fB replaces the tool's own corner radius. If fB's value is
            // missing or cannot be parsed, the tool's radius stays. Example: tool 0.5 with fB
            // "0.3" gives 0.3.
            object tr = fB.GetParameter(ParameterAddresses.HK.FbMW.X_ToolRadius);
            double toolRadius;
            if (tr != null && Double.TryParse(tr.ToString(), out toolRadius))
            {
                ToolRadius = toolRadius;
            }

            // D is filled in only here; the caller's variable receives the tool diameter through
            // the ref.
            if (D == 0)
            {
                D = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.D));
            }

            // The supplement is added once per side, so twice in total. Example: D 2.0 with
            // supplement 0.1 gives 2.2. An empty string counts as 0, while a non-numeric string
            // makes Convert.ToSingle throw.
            if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement) != null)
            {
                float supplement;
                if (fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement) != null && fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement).ToString() != "")
                {
                    supplement = Convert.ToSingle(fB.GetParameter(ParameterAddresses.HK.FbMW.X_SideMeasurementSupplement));
                }
                else
                {
                    supplement = 0;
                }
                D += supplement * 2;
            }

            // radius is the float copy used only in the comparisons below. When clamping, only
            // ToolRadius is changed, so radius keeps the value read in.
            radius = Convert.ToSingle(ToolRadius);

            // The type is matched to the radius. Type 1 with a positive radius below half of D
            // becomes 2, and a radius above half of D is clamped to D / 2 while staying type 1.
            // Example with D 3: radius 0.5 turns type 1 into 2; radius 2 becomes 1.5 and the type
            // stays 1.
            if (typ == 1 && radius > 0)
            {
                if (radius < D / 2)
                {
                    typ = 2;
                }
                else if (radius > D / 2)
                {
                    ToolRadius = D / 2;
                }
            }
            else if (typ == 2)
            {
                if (radius > D / 2)
                {
                    ToolRadius = D / 2;
                }
                else if (radius == D / 2)
                {
                    typ = 1;
                }
            }


            // The type text is chosen from typ after the adjustments above, so it can differ from
            // the stored tool type.
            writer.WriteLine(AddTab(3) + "<type>" + GetToolTypTextMW(typ) + "</type>");
            float dShaft = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.DShaft));
            writer.WriteLine(AddTab(3) + "<diameter>" + SetDecPunkt(D) + "</diameter>");

            // corner_radius is written only for the final typ 2, using ToolRadius after any clamp
            // to D / 2.
            if (typ == 2)
            {
                writer.WriteLine(AddTab(3) + "<corner_radius>" + SetDecPunkt(ToolRadius) + "</corner_radius>");
            }

            // schaftLaenge is read from lS here. It may be capped below, and it feeds the flute
            // limit, the shaft length and the arbor heights.
            schaftLaenge = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.lS));
            d = dShaft / 2;


            // With X_Typ 4 and X_Angle 1, a D above 1.5 caps schaftLaenge at 14. For a smaller D,
            // only values strictly between 6 and 10 drop to 6; for example, 8 becomes 6, while 12
            // and 5 stay. In this case d is fixed at 1.55. With X_Typ 0, d is 1.5 and schaftLaenge
            // stays unchanged.
            if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 4 && Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Angle)) == 1)
            {
                if (D > 1.5)
                {
                    if (schaftLaenge > 14)
                    {
                         schaftLaenge = 14;
                    }
                }
                else
                {
                    if (schaftLaenge < 10 && schaftLaenge > 6)
                    {
                        schaftLaenge = 6;
                    }
                }

                d = 1.55f;
            }
            else if (Convert.ToInt32(fB.GetParameter(ParameterAddresses.HK.FbMW.X_Typ)) == 0)
            {
                d = 1.5f;
            }


            // The flute length is limited to the written shaft length. Example: LCuttingEdge 15,
            // schaftLaenge 14 and dH 2 give flute_length 12.
            laenge = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.LCuttingEdge));
            if (laenge > schaftLaenge - dH)
            {
                laenge = schaftLaenge - dH;
            }

            writer.WriteLine(AddTab(3) + "<flute_length>" + SetDecPunkt(laenge) + "</flute_length>");
            // dH is subtracted only in the written value; schaftLaenge itself stays unreduced for
            // the arbor heights that follow.
            writer.WriteLine(AddTab(3) + "<shaft_length>" + SetDecPunkt(schaftLaenge - dH) + "</shaft_length>");
            writer.WriteLine(AddTab(3) + "<arbor>");

            // For typ 3, D is replaced by ConeStart after <diameter> has been written. The typ 3
            // profile uses it as D / 2, and the caller also sees it through the ref.
            if (typ == 3)
            {
                D = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.ConeStart));
            }

            // Cone profile: point 1 is at D / 2 and height 0. Point 2 is at d and height ConeStart
            // minus schaftLaenge. Point 3 is at the collet height. Example: ConeStart 20,
            // schaftLaenge 14 and LCollet 30 give heights 6 and then 16.
            if (Convert.ToDouble(Tool.GetParameter(ParameterAddresses.HK.T.ConeStart)) > 0 && typ != 3)
            {
                laenge = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.ConeStart)) - schaftLaenge;

                writer.WriteLine(AddTab(4) + "<point num=\"1\" width=\"" + SetDecPunkt(D / 2) + "\"" + " height=\"0\"" + "/>");
                writer.WriteLine(AddTab(4) + "<point num=\"2\" width=\"" + SetDecPunkt(d) + "\"" + " height=\"" + SetDecPunkt(laenge) + "\"" + "/>");
                // Adding LCollet minus ConeStart to ConeStart minus schaftLaenge leaves LCollet
                // minus schaftLaenge. The following points build on this height.
                laenge += Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.LCollet)) - Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.ConeStart));
                writer.WriteLine(AddTab(4) + "<point num=\"3\" width=\"" + SetDecPunkt(d) + "\"" + " height=\"" + SetDecPunkt(laenge) + "\"" + "/>");

                // Point 4 sits at the same height as point 3, so the outline steps out
                // horizontally to a width of 8 or 5.5.
                if (VH == 1)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"4\" width=\"8" + "\"" + " height=\"" + SetDecPunkt(laenge) + "\"" + "/>");
                }
                else
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"4\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge) + "\"" + "/>");
                }


                // A Series value below 10 chooses the closing points on its own, whatever the
                // engine type; only at 10 or more is GetEngineTyp(0) checked. If no engine type
                // matches, including 2 in this profile, no closing points follow. Example with
                // laenge 16 and Series below 10: heights 33, 33, 36, 36 and 41.
                if (Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) < 10)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"5.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"8\" width=\"14\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"9\" width=\"14\" height=\"" + SetDecPunkt(laenge + 25) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 3)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"15\" height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"28\" height=\"" + SetDecPunkt(laenge + 11) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 4)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"15\" height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"28\" height=\"" + SetDecPunkt(laenge + 12) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 5)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"15\" height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"28\" height=\"" + SetDecPunkt(laenge + 12) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 6 || EngineSets.GetEngineTyp(0) == 8)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"15\" height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"28\" height=\"" + SetDecPunkt(laenge + 11) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 7)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"5.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"8\" width=\"14\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"9\" width=\"14\" height=\"" + SetDecPunkt(laenge + 25) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 9)
                {
                    if (VH == 0)
                    {
                        writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 15) + "\"" + "/>");
                        writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"15\" height=\"" + SetDecPunkt(laenge + 15) + "\"" + "/>");
                        writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"28\" height=\"" + SetDecPunkt(laenge + 30) + "\"" + "/>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"8" + "\"" + " height=\"" + SetDecPunkt(laenge + 15) + "\"" + "/>");
                        writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"15\" height=\"" + SetDecPunkt(laenge + 15) + "\"" + "/>");
                        writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"28\" height=\"" + SetDecPunkt(laenge + 30) + "\"" + "/>");
                    }
                }

            }
            else if (typ != 3)
            {
                laenge = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.LCollet)) - schaftLaenge;
                // These three tool names are compared exactly and case-sensitively. Each one
                // writes a fixed set of points that ignores D, d, dH and the collet height. The
                // closing points still use laenge from LCollet.
                if (Tool.GetParameter(ParameterAddresses.HK.T.ToolName).ToString() == "F05_CoCr")
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"1\" width=\"" + SetDecPunkt(0.25) + "\"" + " height=\"0\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"2\" width=\"" + SetDecPunkt(1.5) + "\"" + " height=\"" + SetDecPunkt(6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"3\" width=\"" + SetDecPunkt(1.5) + "\"" + " height=\"" + SetDecPunkt(17.55) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"3\" width=\"" + "5.5" + "\"" + " height=\"" + SetDecPunkt(17.55) + "\"" + "/>");
                }
                else if (Tool.GetParameter(ParameterAddresses.HK.T.ToolName).ToString() == "T10_CoCr")
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"1\" width=\"" + SetDecPunkt(0.5) + "\"" + " height=\"0\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"2\" width=\"" + SetDecPunkt(1.5) + "\"" + " height=\"" + SetDecPunkt(2.04) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"3\" width=\"" + SetDecPunkt(1.5) + "\"" + " height=\"" + SetDecPunkt(12.55) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"3\" width=\"" + "5.5" + "\"" + " height=\"" + SetDecPunkt(12.55) + "\"" + "/>");
                }
                else if (Tool.GetParameter(ParameterAddresses.HK.T.ToolName).ToString() == "T15_CoCr")
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"1\" width=\"" + SetDecPunkt(0.75) + "\"" + " height=\"0\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"2\" width=\"" + SetDecPunkt(1.5) + "\"" + " height=\"" + SetDecPunkt(1.86) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"3\" width=\"" + SetDecPunkt(1.5) + "\"" + " height=\"" + SetDecPunkt(8.55) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"3\" width=\"" + "5.5" + "\"" + " height=\"" + SetDecPunkt(8.55) + "\"" + "/>");
                }
                else
                {
                    
                    // Point 2 is at height dH and point 3 at laenge minus dH, followed by a step
                    // out at laenge. Example: LCollet 30, schaftLaenge 14 and dH 2 give laenge 16
                    // and heights 2, 14 and 16.
                    writer.WriteLine(AddTab(4) + "<point num=\"1\" width=\"" + SetDecPunkt(D / 2) + "\"" + " height=\"0\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"2\" width=\"" + SetDecPunkt(d) + "\"" + " height=\"" + SetDecPunkt(dH) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"3\" width=\"" + SetDecPunkt(d) + "\"" + " height=\"" + SetDecPunkt(laenge - dH) + "\"" + "/>");

                    if (VH == 1)
                    {
                        writer.WriteLine(AddTab(4) + "<point num=\"3\" width=\"8" + "\"" + " height=\"" + SetDecPunkt(laenge) + "\"" + "/>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(4) + "<point num=\"3\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge) + "\"" + "/>");
                    }
                }

                // The closing points follow the same rules as in the cone profile but are numbered
                // from 4. Engine type 2 is handled here together with type 9.
                if (Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) < 10)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"4\" width=\"5.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"14\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"8\" width=\"14\" height=\"" + SetDecPunkt(laenge + 25) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 3)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"4\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"15\" height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"28\" height=\"" + SetDecPunkt(laenge + 11) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 4)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"4\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"15\" height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"28\" height=\"" + SetDecPunkt(laenge + 12) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 5)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"4\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"15\" height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"28\" height=\"" + SetDecPunkt(laenge + 12) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 6 || EngineSets.GetEngineTyp(0) == 8)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"4\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"15\" height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"28\" height=\"" + SetDecPunkt(laenge + 11) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 7)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"4\" width=\"5.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"14\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"8\" width=\"14\" height=\"" + SetDecPunkt(laenge + 25) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 9 || EngineSets.GetEngineTyp(0) == 2)
                {
                    if (VH == 0)
                    {
                        writer.WriteLine(AddTab(4) + "<point num=\"4\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 15) + "\"" + "/>");
                        writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"17" + "\"" + " height=\"" + SetDecPunkt(laenge + 15) + "\"" + "/>");
                        writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"17" + "\"" + " height=\"" + SetDecPunkt(laenge + 30) + "\"" + "/>");
                    }
                    else
                    {
                        writer.WriteLine(AddTab(4) + "<point num=\"4\" width=\"8" + "\"" + " height=\"" + SetDecPunkt(laenge + 15) + "\"" + "/>");
                        writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"17" + "\"" + " height=\"" + SetDecPunkt(laenge + 15) + "\"" + "/>");
                        writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"17" + "\"" + " height=\"" + SetDecPunkt(laenge + 30) + "\"" + "/>");
                    }
                }
            }
            else
            {
                // In the typ 3 profile, laenge is the full LCollet, not LCollet minus
                // schaftLaenge. The outline keeps D / 2 (ConeStart / 2) up to schaftLaenge, steps
                // in to d, and rises to LCollet. Example: ConeStart 4 gives width 2.
                laenge = Convert.ToSingle(Tool.GetParameter(ParameterAddresses.HK.T.LCollet));
                writer.WriteLine(AddTab(4) + "<point num=\"1\" width=\"" + SetDecPunkt(D / 2) + "\"" + " height=\"0\"" + "/>");
                writer.WriteLine(AddTab(4) + "<point num=\"2\" width=\"" + SetDecPunkt(D / 2) + "\"" + " height=\"" + SetDecPunkt(schaftLaenge) + "\"" + "/>");
                writer.WriteLine(AddTab(4) + "<point num=\"3\" width=\"" + SetDecPunkt(d) + "\"" + " height=\"" + SetDecPunkt(schaftLaenge) + "\"" + "/>");
                writer.WriteLine(AddTab(4) + "<point num=\"4\" width=\"" + SetDecPunkt(d) + "\"" + " height=\"" + SetDecPunkt(laenge) + "\"" + "/>");

                if (VH == 1)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"8" + "\"" + " height=\"" + SetDecPunkt(laenge) + "\"" + "/>");
                }
                else
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"5\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge) + "\"" + "/>");
                }

                // The closing points here are numbered from 6. Engine type 9 uses offsets 7 and 12
                // with no VH split, and engine type 2 writes no closing points.
                if (Convert.ToInt32(GlobalV.S[(int)ParameterAddresses.HK.Set.Series].GetVal()) < 10)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"5.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"8\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"9\" width=\"14\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"10\" width=\"14\" height=\"" + SetDecPunkt(laenge + 25) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 3)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"15" + "\"" + " height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"8\" width=\"28" + "\"" + " height=\"" + SetDecPunkt(laenge + 11) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 4)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"15" + "\"" + " height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"8\" width=\"28" + "\"" + " height=\"" + SetDecPunkt(laenge + 12) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 5)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"15" + "\"" + " height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"8\" width=\"28" + "\"" + " height=\"" + SetDecPunkt(laenge + 12) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 6 || EngineSets.GetEngineTyp(0) == 8)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"15" + "\"" + " height=\"" + SetDecPunkt(laenge + 6) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"8\" width=\"28" + "\"" + " height=\"" + SetDecPunkt(laenge + 11) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 7)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"5.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 17) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"8\" width=\"6.5\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"9\" width=\"14\" height=\"" + SetDecPunkt(laenge + 20) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"10\" width=\"14\" height=\"" + SetDecPunkt(laenge + 25) + "\"" + "/>");
                }
                else if (EngineSets.GetEngineTyp(0) == 9)
                {
                    writer.WriteLine(AddTab(4) + "<point num=\"6\" width=\"5.5" + "\"" + " height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"7\" width=\"15\" height=\"" + SetDecPunkt(laenge + 7) + "\"" + "/>");
                    writer.WriteLine(AddTab(4) + "<point num=\"8\" width=\"28\" height=\"" + SetDecPunkt(laenge + 12) + "\"" + "/>");
                }
            }
            // The arbor is closed in every branch, even when no closing points were written.
            writer.WriteLine(AddTab(3) + "</arbor>");

            // The holder is always empty and the name text is fixed. Only the number comes from
            // fB.
            writer.WriteLine(AddTab(3) + "<holder/>");
            writer.WriteLine(AddTab(3) + "<name>Contoso TN</name>");
            // The number is written as the parameter's string form without SetDecPunkt; if the
            // parameter is null, string concatenation leaves the element empty.
            writer.WriteLine(AddTab(3) + "<number>" + fB.GetParameter(ParameterAddresses.HK.FbMW.X_Number) + "</number>");
            // This closes the <tool> element opened at the start, at the same AddTab(2) nesting.
            writer.WriteLine(AddTab(2) + "</tool>");
        }
    }
}
