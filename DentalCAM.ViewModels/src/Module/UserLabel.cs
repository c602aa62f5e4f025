/*
 * Renders a label text of up to 16 characters as white-on-black bitmap and turns every non-black
 * pixel into a pair of unit triangles, saved as UserLabel.stl in the work folder. It also saves
 * UserLabel_MP.stl, with small marker triangles at the points traced from each region's edge and
 * tagged per region. Both meshes get the same centering offset, Y mirror and scale, so the label
 * height matches the material's engraving height. SetGravingDepth rereads UserLabel.stl, so it
 * must run after GenTextToSTL; it lifts each triangle onto the W.stl surface held in the grid that
 * ReadSTLs builds, plus the engraving depth. GenerateUserlabel steps a global counter through a
 * 35-character set and returns the matching character.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using DentalCAM.Utils;
using MeldeRix;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK.Set;
using static DentalCAM.ViewModels.Module.ParameterAddresses.WorkConstants;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    ///     Hier liegen die Funktionen für die Erzeugung der Userlabel-Gravur.
    /// </summary>
    static class UserLabel
    {
        /// <summary>
        /// Initial size of the scratch bitmap in DrawText; it only provides a Graphics for
        /// measuring, and the returned bitmap is sized to the measured text.
        /// </summary>
        private static int _userLabelImageWidth = 1161;
        private static int _userLabelImageHeight = 241;

        /// <summary>
        /// Returns early when no material ID is set or its material index is 0; otherwise it
        /// queries the engraving height of that material.
        /// </summary>
        public static void ReSetULHeight()
        {
            if (Nesting.GetMaterialID() == 0)
            {
                return;
            }

            if (Material.GetMaterialIndex(Nesting.GetMaterialID(), -1) == 0)
            {
                return;
            }
             Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(), -1),
                Set.MS.EngravingHeight);
        }

        /// <summary>
        /// Der Windows-Farbwert (gdi32.lib)
        /// </summary>
        /// <param name="HDC"></param>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <returns></returns>
        [DllImport("gdi32")]
        private static extern int GetPixel(int HDC, int X, int Y);

        /// <summary>
        /// Erstelle ein Bild anhand des Textes und der Schrift
        /// </summary>
        /// <param name="text"></param>
        /// <param name="font"></param>
        /// <param name="textColor"></param>
        /// <param name="backColor"></param>
        /// <returns></returns>
        private static Image DrawText(string text, Font font, Color textColor, Color backColor)
        {
            // Measuring text needs a Graphics, and that needs an image, so a scratch bitmap is
            // created, measured on and disposed before the real one is built.
            Image img = new Bitmap(_userLabelImageWidth, _userLabelImageHeight);
            Graphics drawing = Graphics.FromImage(img);


            // Messe die Zeichenkettengröße im Zeichenbereich des Bildes dd 8.14.1
            SizeF textSize = drawing.MeasureString(text, font);

            //Bild mit entsprechender Größe neu erstellen dd 8.14.2
            img.Dispose();
            drawing.Dispose();

            // Math.Max(1, …) keeps both sides at least 1 pixel, because Bitmap rejects a zero
            // width or height, e.g. when the text is empty.
            img = new Bitmap(Math.Max(1, (int)textSize.Width), Math.Max(1, (int)textSize.Height));
            drawing = Graphics.FromImage(img);

            //Hintergrund füllen dd 8.14.3
            drawing.Clear(backColor);
            Brush textBrush = new SolidBrush(textColor);

            //Zeichne Text auf das Bild dd 8.14.4
            drawing.DrawString(text, font, textBrush, 0, 0);
            drawing.Save();
            textBrush.Dispose();

            drawing.Dispose();
            return img;
        }

        /// <summary>
        /// Baut für einen Workpart die Userlabelgravur stl's zusammen dd 8.8 
        /// </summary>
        /// <param name="W"></param>
        /// <param name="Expression"></param>
        public static void GenTextToSTL(Work W, string Expression)
        {
            int PX, PY;
            // Index 0 holds a default placeholder; every loop over this list starts at 1, the same
            // 1-based layout the mesh loops in ReadSTLs and SetGravingDepth use.
            List<tdFe> tfe_list = new List<tdFe>(){default(tdFe)};
            PathSets[] PS = null;

            int a;
            short FillCounter = 0;

            float MINX = 0,
                MAXX = 0,
                MINY = 0,
                MAXY = 0,
                NMINX,
                NMINY,
                INT,
                DIF;

            var Path = Nesting.GetFolderName() + W.GetParameter(Nest_WorkFolderName) + "\\";

            // Longer input is cut to its first 16 characters, e.g. a 20-character text keeps
            // characters 0 to 15.
            if (Expression.Length > 16)
            {
                Expression = Expression.Substring(0, 16);
            }

            // White text on a black background, so any pixel that is not opaque black counts as
            // glyph in the scan below.
            Image image = DrawText(Expression, new Font("Lucida Sans Unicode", 72), Color.White, Color.Black);

            // The grid's index range comes from the bounds given here, and the scan loops read
            // GetLowerBound and GetLength from it, so those bounds decide which pixels are
            // sampled.
            OffsetArray<Mill.GridValue> GD = new OffsetArray<Mill.GridValue>(2, image.Width, 2, image.Height);

            // Marks cells already reached by a traced path, so the second pass starts at most one
            // trace from each of them.
            byte[,] GD1 = new byte[GD.GetLength(0), GD.GetLength(1)];

            Bitmap b = new Bitmap(image);
            Color RefColor = Color.Black;


            for (PX = GD.GetLowerBound(0); PX < GD.GetLength(0) - 1; PX++)
            {
                for (PY = GD.GetLowerBound(1); PY < GD.GetLength(1) - 1; PY++)
                {
                    // GetPixelColor returns black for coordinates outside the bitmap, so such
                    // cells stay unmarked.
                    Color pixelColor = GetPixelColor(b, PX, PY);
                    if (pixelColor.A != RefColor.A || pixelColor.R != RefColor.R || pixelColor.G != RefColor.G ||
                        pixelColor.B != RefColor.B)
                    {
                        GD[PX, PY].Side[0].Marker = 1;
                    }
                }
            }

            //Baue die Grafik in der X-Y-Ebene auf
            for (PX = GD.GetLowerBound(0);
                PX < GD.GetLength(0);
                PX++)
            {
                for (PY = GD.GetLowerBound(1);
                    PY < GD.GetLength(1) - 1;
                    PY++)
                {
                    if (GD[PX, PY].Side[0].Marker == 1)
                    {
                        // Each marked cell becomes two triangles that share the diagonal from
                        // (PX,PY) to (PX+1,PY+1); the third vertex switches from (PX,PY+1) to
                        // (PX+1,PY), so together they cover the unit square.
                        tdFe fe = new tdFe();
                        fe.Point1X = PX;
                        fe.Point1Y = PY;
                        fe.Point2X = fe.Point1X + 1;
                        fe.Point2Y = fe.Point1Y + 1;

                        fe.Point3X = fe.Point1X;
                        fe.Point3Y = fe.Point1Y + 1;
                        tfe_list.Add(fe);

                        fe.Point3X = fe.Point1X + 1;
                        fe.Point3Y = fe.Point1Y;
                        tfe_list.Add(fe);
                    }
                }
            }

            INT = 0;
            DIF = 0;
            tdFe[] Mesh = tfe_list.ToArray();

            // The bounds set here feed the centering offsets and the scale divisor below.
            MW_DataGen.GetMeshExpansion(ref Mesh, ref MINX, ref MAXX, ref MINY, ref MAXY, ref INT, ref DIF);

            //Verhältnis machen: H(vorher) / H(nachher)
            float Scale = Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(), -1),
                Set.MS.EngravingHeight);

            //Wurde kein Text eingestellt ...
            if (MAXY - MINY > 0)
            {
                // Scale is engraving height divided by label height in pixels, e.g. 2 / 80 =
                // 0.025, so the scaled text is exactly the engraving height tall.
                Scale /= MAXY - MINY;
            }
            else
            {
                // With a zero height, e.g. no pixel marked, the division is skipped and the mesh
                // keeps its pixel size.
                Scale = 1;
            }

            // The negated box center moves the label's middle to the origin, e.g. MINX 2 and MAXX
            // 102 give NMINX -52, so X 102 becomes 50 and X 2 becomes -50.
            NMINX = (MAXX + MINX) / -2;
            NMINY = (MAXY + MINY) / -2;

            //Skaliere das Object auf relevante Größe dd 8.8.11
            for (a = 1; a < tfe_list.Count(); a++)
            {
                tdFe f = tfe_list[a];

                //Schiebe das Object in den Nullpunkt dd 8.8.12
                f.Point1X = f.Point1X + NMINX;
                f.Point2X = f.Point2X + NMINX;
                f.Point3X = f.Point3X + NMINX;

                f.Point1Y = f.Point1Y + NMINY;
                f.Point2Y = f.Point2Y + NMINY;
                f.Point3Y = f.Point3Y + NMINY;

                //Spiegle das Object an der X-Achse dd 8.8.13
                f.Point1Y = f.Point1Y * -1;
                // Bitmap rows grow downward, so negating Y makes the text read upright in a Y-up
                // coordinate system.
                f.Point2Y = f.Point2Y * -1;
                f.Point3Y = f.Point3Y * -1;

                Import.ScaleDfE(ref f, Scale, Scale, 1, 0, 0, 0);

                // Writes the transformed triangle back at the same index, so tfe_list holds the
                // final coordinates when it is turned into Mesh.
                tfe_list[a] = f;
            }

            Mesh = tfe_list.ToArray();

            // Baue die Schrift in die Detaildatei
            MW_DataGen.SaveFieldInFile(ref Mesh, Path + "UserLabel.stl", false);
            // The second mesh restarts with the same placeholder at index 0.
            tfe_list = new List<tdFe>(){default(tdFe)};



            ///////////////////////////////////////////////////
            // Bereite die Daten für die Delta fräsen auf ...//
            ///////////////////////////////////////////////////
            for (PX = GD.GetLowerBound(0);
                PX < GD.GetLength(0);
                PX++)
            {
                // Starts one row above the lower bound so that PY - 1 stays inside the grid in the
                // neighbour test below.
                for (PY = GD.GetLowerBound(1) + 1;
                    PY < GD.GetLength(1);
                    PY++)
                {
                    // A trace starts at a marked cell whose neighbour at PY - 1 is unmarked and
                    // which no earlier path has reached, i.e. at a region edge not yet traced.
                    if (GD[PX, PY].Side[0].Marker == 1
                        && GD[PX, PY - 1].Side[0].Marker == 0
                        && GD1[PX, PY] == 0)
                    {
                        // FillCounter numbers the traced regions 1, 2, 3 … and becomes each marker
                        // triangle's Color.
                        FillCounter++;
                        FBC.CPA(ref GD, 0, ref PS, 1, PX, PY, 0);

                        for (a = 1; a < PS.Length; a++)
                        {
                            // For the first point of the first trace the a == 1 && FillCounter ==
                            // 1 clause seeds all four bounds, replacing the values from
                            // GetMeshExpansion; later points only widen them.
                            if (PS[a].X < MINX || a == 1 && FillCounter == 1)
                            {
                                MINX = PS[a].X;
                            }

                            if (PS[a].Y < MINY || a == 1 && FillCounter == 1)
                            {
                                MINY = PS[a].Y;
                            }

                            if (PS[a].X > MAXX || a == 1 && FillCounter == 1)
                            {
                                MAXX = PS[a].X;
                            }

                            if (PS[a].Y > MAXY || a == 1 && FillCounter == 1)
                            {
                                MAXY = PS[a].Y;
                            }

                            // Each path point becomes a triangle with 0.1-unit legs anchored at
                            // the point, tagged with its region number.
                            tdFe tdFe = new tdFe();
                            tdFe.Color = FillCounter;
                            tdFe.Point1X = PS[a].X;
                            tdFe.Point1Y = PS[a].Y;
                            tdFe.Point2X = tdFe.Point1X + 0.1f;
                            tdFe.Point2Y = tdFe.Point1Y + 0.1f;
                            tdFe.Point3X = tdFe.Point1X;
                            tdFe.Point3Y = tdFe.Point1Y + 0.1f;
                            tfe_list.Add(tdFe);
                            // Marking the point in GD1 keeps a later scan row that reaches it from
                            // starting another trace there.
                            GD1[PS[a].X, PS[a].Y] = 1;
                        }
                    }
                }
            }

            // Uses the same NMINX, NMINY, mirror and Scale as the first mesh, so both STL files
            // line up in the same frame.
            for (a = 1; a < tfe_list.Count(); a++)
            {
                tdFe f = tfe_list[a];

                //Schiebe das Object in den Nullpunkt dd 8.8.12
                f.Point1X = tfe_list[a].Point1X + NMINX;
                f.Point2X = tfe_list[a].Point2X + NMINX;
                f.Point3X = tfe_list[a].Point3X + NMINX;

                f.Point1Y = tfe_list[a].Point1Y + NMINY;
                f.Point2Y = tfe_list[a].Point2Y + NMINY;
                f.Point3Y = tfe_list[a].Point3Y + NMINY;

                //Spiegle das Object an der X-Achse dd 8.8.13
                f.Point1Y = f.Point1Y * -1;
                f.Point2Y = f.Point2Y * -1;
                f.Point3Y = f.Point3Y * -1;

                Import.ScaleDfE(ref f, Scale, Scale, 1, 0, 0, 0);

                tfe_list[a] = f;
            }

            // Rebuilt from the transformed list before saving; the array taken earlier holds the
            // first mesh.
            Mesh = tfe_list.ToArray();

            // Stelle den Userlabel in der Delta Fräsdatei dar
            MW_DataGen.SaveFieldInFile(ref Mesh, Path + "UserLabel_MP.stl", false);
        }

        /// <summary>
        /// Erfrägt die Farbe eines Pixels innerhalb einer Bitmap dd 8.17
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private static Color GetPixelColor(Bitmap bitmap, int x, int y)
        {
            //Existiert der Pixel am Punkte? dd 8.17.1
            try
            {
                // Only the upper bounds are checked here; a negative coordinate makes
                // Bitmap.GetPixel throw ArgumentOutOfRangeException, which the catch turns into
                // the black fallback.
                if (x < bitmap.Width && y < bitmap.Height)
                {
                    return bitmap.GetPixel(x, y);
                }
            }
            catch (Exception)
            {

            }
            //Nein: ein schwarzer Pixel wird zurückgegeben dd 8.17.2
            return Color.Black;
        }

        ///<summary>
        ///  Fügt die eingestellte Gravurtiefe der Gravur hinzu dd 8.9
        ///</summary>
        ///<param name="Path">Pfad zu den Dateien</param>  
        public static void SetGravingDepth(string Path)
        {
            // ReadSTLs replaces this null with a grid covering the label's footprint plus margin.
            OffsetArray<Mill.GridValue> GD = null;
            tdFe[] Mesh = null;

            int a;
            float z;
            // Engraving depth of the current material; only its absolute value is added below, so
            // a stored negative depth works the same as a positive one.
            float ED = Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(), -1),
                Set.MS.EngravingDepth);

            // Grid step used both to build the grid and to map mesh coordinates to cells.
            float MillStep = MW_DataGen.GetMW_GS(null);
            ReadSTLs(Path, ref MillStep, ref GD);

            MeldeRix.ColoredMeshf mi;
            MW_DataGen.ReadSTL(Path + "UserLabel.stl", out Mesh, out mi, false);

            for (a = 1; a < Mesh.Length; a++)
            {
                // Cell index is coordinate divided by step, rounded, e.g. X 1.26 with step 0.1
                // gives 12.6 and cell 13; only Point1 of each triangle picks the cell.
                int gx = (int)Math.Round(Mesh[a].Point1X / MillStep),
                    gy = (int)Math.Round(Mesh[a].Point1Y / MillStep);
                if (ToolCalc.InRange(ref GD, gx, gy) == 1)
                {
                    if (GD[gx, gy].Side[0].HasValue == 1)
                    {
                        // All three vertices get the workpiece surface height of that cell plus
                        // the engraving depth, so the triangle lies flat at one Z.
                        z = GD[gx, gy].Side[0].Z + Math.Abs(ED);
                    }
                    else
                    {
                        // A cell without a surface value, or one outside the grid, puts the
                        // triangle at Z -10.
                        z = -10;
                    }
                }
                else
                {
                    z = -10;
                }

                Mesh[a].Point1Z = z;
                Mesh[a].Point2Z = z;
                Mesh[a].Point3Z = z;
            }

            // Overwrites the flat UserLabel.stl written by GenTextToSTL with the version that has
            // the engraving heights.
            MW_DataGen.WriteSTL(Path + "UserLabel.stl", tdFeUtils.ToMesh(Mesh, false));
        }

        /// <summary>
        ///  Lies alle benötigten STL-Datein und berechne die Größenabmessungen dd 8.10
        /// </summary>
        /// <param name="Path">Pfad zu den Arbeitsdateien</param>    
        /// <param name="GS">Rastermaß</param>
        /// <param name="GD">Das Grid</param>
        private static void ReadSTLs(string Path, ref float GS, ref OffsetArray<Mill.GridValue> GD)
        {
            tdFe[] Mesh = null; //Mesh in dem die Mesh-Dreiecke der STL eingelesen werden dd 8.10.1
            int a, MinX, MaxX, MinY, MaxY; // Die BoundingBox in X und Y einschließlich Rand des Gridwürfels
            float MINX = 0, MAXX = 0, MINY = 0, MAXY = 0; //dd 8.10.2
            int x;
            // GS is only read; MillStep is a local copy of it.
            float MillStep = GS;
            float Margin = 1;

            //Ermittle die X-Y-Ausdehung. dd 8.10.3
            MeldeRix.ColoredMeshf mi;
            MW_DataGen.ReadSTL(Path + "UserLabel.stl", out Mesh, out mi, false);

            // The bounding box uses Point1 of each triangle from index 1; x == 1 seeds all four
            // bounds from the first entry.
            for (x = 1; x < Mesh.Length; x++)
            {
                if (x == 1 || Mesh[x].Point1X < MINX)
                {
                    MINX = Mesh[x].Point1X;
                }

                if (x == 1 || Mesh[x].Point1Y < MINY)
                {
                    MINY = Mesh[x].Point1Y;
                }

                if (x == 1 || Mesh[x].Point1X > MAXX)
                {
                    MAXX = Mesh[x].Point1X;
                }

                if (x == 1 || Mesh[x].Point1Y > MAXY)
                {
                    MAXY = Mesh[x].Point1Y;
                }
        }

            //Erweitere um den Rand. dd 8.10.4
            MAXX = MAXX + Margin;
            // Widens the box by 1 unit on every side so the grid reaches past the label's edge.
            MAXY = MAXY + Margin;
            MINX = MINX - Margin;
            MINY = MINY - Margin;

            //Berechne die Gridabmessungen. dd 8.10.5
            MinX = (int)Math.Round(MINX / MillStep);
            // Bounds turn into grid indices by dividing by the step and rounding, e.g. MINX -26
            // minus margin gives -27, and with step 0.1 MinX -270.
            MaxX = (int)Math.Round(MAXX / MillStep);
            MinY = (int)Math.Round(MINY / MillStep);
            MaxY = (int)Math.Round(MAXY / MillStep);

            //Erstelle das Grid in der angegebenen Größe dd 8.10.6
            GD = new OffsetArray<Mill.GridValue>(MinX, MaxX, MinY, MaxY);


            // Fills the grid with the workpiece mesh from W.stl, which gives SetGravingDepth its
            // surface heights.
            MW_DataGen.ReadSTL(Path + "W.stl", out Mesh, out mi, false);
            for (a = 1; a < Mesh.Length; a++)
            {
                Mill.SetDfeInGrid(ref Mesh[a], ref GD, MillStep);
            }
        }

        /// <summary>
        /// Funktion für die automatische Generierung des Userlabels dd 7.19
        /// </summary>
        /// <Parameter>-</Parameter>  
        public static string GenerateUserlabel()
        {
            // 35 characters: the digits 1 to 9 followed by A to Z.
            string Charset = "123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

            // Reads the stored counter and advances it by one.
            var userlc = (short)(Convert.ToInt32(GlobalV.S[(int)UserlabelCounter].GetVal()) + 1);
            if (userlc < 1) userlc = 1;
            // Values outside 1..35 restart at 1, e.g. a stored 35 becomes 36 and then 1, giving
            // "1"; a stored 9 becomes 10 and gives "A".
            if (userlc > Charset.Length) userlc = 1;
            var CSfen = Charset.Substring(userlc - 1, 1);

            // Stores the new value so the next call returns the following character.
            GlobalV.S[(int)UserlabelCounter].SetValue(userlc);
            return CSfen;
        }
    }
}
