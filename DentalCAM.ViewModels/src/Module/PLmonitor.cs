/*
 * Builds a height grid from an STL file. WImport reads the facets and takes their X/Y extent from
 * each facet's Point1, then pads that extent by 4 on every side. It widens the shorter side so the
 * area is square, and divides the bounds by the grid size from MW_DataGen to get the index ranges
 * of the OffsetArray returned through GD. Each facet is then entered into the grid and normals are
 * computed for both sides. Finally, the Z of side 1 is negated wherever side 0 does not have Style
 * 2.
 */
using DentalCAM.Utils;
using MeldeRix;
using System;

namespace DentalCAM.ViewModels.Module {
	/// <summary>
	/// Deklaration von diversen Prozeduren für WinPL
	/// </summary>
	internal static class PLmonitor {
        private static byte ShowGrafic;

        /// <summary>
        /// Zeigt die PLs am Moni an
        /// </summary>
        public static void ShowPLs(ref string FN) {
        }

        private static byte WImport(ref string FN, ref OffsetArray<Mill.GridValue> GD) {
            tdFe[] betr;
            int wbgo, wbgu, wlgo, wlgu;
            float maxX = 0;
            float maxY = 0;
            float minX = 0;
            float minY = 0;
            // Max-/MIn-Werte des  Modells 
            float mw_gs, wbo, wbu, wlo, wlu;
            float deltaX, deltaY;
            // Speicher Hilfsvariable 
            mw_gs = MW_DataGen.GetMW_GS(null);
            // Gridsize fuer Messwerreferenz bestimmen 
            wbo = 4.0F;
            wbu = 4.0F;
            wlo = 4.0F;
            wlu = 4.0F;
            MeldeRix.ColoredMeshf coloreddummy = default(MeldeRix.ColoredMeshf);
            // der Rand den das Modell + 4 mm haben soll 
            MW_DataGen.ReadSTL(FN, out betr, out coloreddummy, false);
            // The loop starts at index 1, so element 0 is never counted. The indexBetrag == 1 test
            // seeds all four bounds with the first counted point, so the zero starting values
            // cannot bias them. With fewer than two elements the bounds stay at 0, and the grid
            // covers only the padding around the origin.
            for (int indexBetrag = 1; indexBetrag < betr.Length; indexBetrag++) {
                if (indexBetrag == 1 || minX > betr[indexBetrag].Point1X)
                    minX = betr[indexBetrag].Point1X;
                if (indexBetrag == 1 || maxX < betr[indexBetrag].Point1X)
                    maxX = betr[indexBetrag].Point1X;
                if (indexBetrag == 1 || minY > betr[indexBetrag].Point1Y)
                    minY = betr[indexBetrag].Point1Y;
                if (indexBetrag == 1 || maxY < betr[indexBetrag].Point1Y)
                    maxY = betr[indexBetrag].Point1Y;
            }
            maxX = maxX + wlo;
            maxY = maxY + wbo;
            minX = minX - wlu;
            minY = minY - wbu;
            // Rand wird an den Modellabmessungen drangeschalten 
            deltaX = maxX - minX;
            deltaY = maxY - minY;

            // die kleinere Seite wird beidseitig erweitert, damit ein quadratisches Raster entsteht 
            if (deltaX > deltaY) {
                deltaY = (deltaX - deltaY) / 2.0F;
                minY = minY - deltaY;
                maxY = maxY + deltaY;
            } else {
                deltaX = (deltaY - deltaX) / 2.0F;
                minX = minX - deltaX;
                maxX = maxX + deltaX;
            }

            // Math.Round rounds halves to even. With a grid size of 0.5, the X bounds -4..24 give
            // indices -8..48.
            wlgu = (int)System.Math.Round((double)(minX / mw_gs));
            wlgo = (int)System.Math.Round((double)(maxX / mw_gs));
            wbgu = (int)System.Math.Round((double)(minY / mw_gs));
            wbgo = (int)System.Math.Round((double)(maxY / mw_gs));

            GD = new OffsetArray<Mill.GridValue>(wlgu, wlgo, wbgu, wbgo);
            // Toberspeicher 

            // Produktdatei in den Toberspeicher einlesen 

            int indexBetrag2 = 1;
            for (; indexBetrag2 < betr.Length; indexBetrag2++) {
                Mill.SetDfeInGrid(ref betr[indexBetrag2], ref GD, mw_gs, 1, 0.0F, false);
            }
            // ermittelt den Normalen-Vector für alle P-Felder
            FBC.CalcNV(ref GD, 0, mw_gs);
            FBC.CalcNV(ref GD, 1, mw_gs);
            int A = GD.GetLowerBound(0);
            // Vorzeichen von Z bei BOTTOM aendern

            for (; A < GD.GetLength(0); A++) {
                int D = GD.GetLowerBound(1);
                for (; D < GD.GetLength(1); D++) {
                    // Cells whose side 0 Style is 2 keep the sign of side 1 Z unchanged.
                    if (GD[A, D].Side[0].Style != 2) {
                        GD[A, D].Side[1].Z = GD[A, D].Side[1].Z * -1.0F;
                    }
                }
            }
            // The result is always 1, and the grid reaches the caller through the ref GD.
            return 1;
        }

        public static void ShowGD(ref OffsetArray<Mill.GridValue> GD) {
        }

        public static void ShowPoint(int X, int Y, byte R, byte G, byte b, short PSitze = 2) {
        }
    }

}
